/*
 * Sends HTTP requests through UnityWebRequest and lets async code await them. The GetAwaiter
 * extensions make a UnityWebRequestAsyncOperation awaitable: the awaiter subscribes to the
 * operation's completed event and runs the stored continuation when it fires. The token overload
 * also aborts the request on cancel. SendRequestAsync builds a buffered request with the caller's
 * headers and lengthens the timeout for large XRG ranges. It sends the request unless cancellation
 * came first, then turns the outcome into a WebRequestResponse: exception, preemption or cancel,
 * transport error, empty XRG body, or success with the downloaded bytes.
 */
using UnityEngine;
using UnityEngine.Networking;
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace Valsafen{
    
    public class UnityWebRequestAwaiter : INotifyCompletion
    {
        UnityWebRequestAsyncOperation asyncOp;
        Action continuation;
        public UnityWebRequestAwaiter(UnityWebRequestAsyncOperation asyncOp)
        {
            this.asyncOp = asyncOp;
            // A null operation gets no subscription, so its continuation is never run.
            if(asyncOp is not null) asyncOp.completed += OnRequestCompleted;
        }

        public bool IsCompleted { get { return asyncOp.isDone; } }

        /// <summary>
        /// Nothing is returned or thrown here; callers read the outcome from the request's error,
        /// responseCode and download handler after the await.
        /// </summary>
        public void GetResult() { }

        public void OnCompleted(Action continuation)
        {
            // Only the latest continuation is kept; OnRequestCompleted runs it once the completed
            // event fires.
            this.continuation = continuation;
        }

        void OnRequestCompleted(AsyncOperation _)
        {
            continuation?.Invoke();
        }
    }
    public static class ExtensionMethods
    {
        public static UnityWebRequestAwaiter GetAwaiter(this UnityWebRequestAsyncOperation asyncOp)
        {
            return new UnityWebRequestAwaiter(asyncOp);
        }

        public static UnityWebRequestAwaiter GetAwaiter(this UnityWebRequestAsyncOperation asyncOp, CancellationToken ct)
        {
            // The registration is disposed when the request completes, so a later cancel does not
            // abort a finished or disposed request.
            CancellationTokenRegistration registration = ct.Register(() => asyncOp.webRequest.Abort());
            asyncOp.completed += _ => registration.Dispose();
            return new UnityWebRequestAwaiter(asyncOp);
        }
    }

    public class UnityWebRequestHttpProvider : IHttpProvider, IDisposable
    {
        internal static readonly int DefaultTimeoutSeconds = 40;
        internal static readonly int RetryDelaySeconds = 10;
        internal static readonly int MaxConcurrentRequests = 1000;
        internal static readonly int ProgressIntervalSeconds = 20;

        public async Task<WebRequestResponse> SendRequestAsync(WebRequestInfo requestInfo, CancellationToken ct){
            using UnityWebRequest unityWebRequest = new UnityWebRequest(requestInfo.Url, requestInfo.Method.ToString(), new DownloadHandlerBuffer(), null);

            if(requestInfo.Headers != null){
                foreach(var kv in requestInfo.Headers){
                    unityWebRequest.SetRequestHeader(kv.Key, kv.Value);
                }
            }

            unityWebRequest.timeout = DefaultTimeoutSeconds;
            // The range is inclusive, hence the +1. Integer division sets the timeout: a 100 MiB
            // range (0 to 104857599) gives 100 + 30 = 130 seconds. A 2 MiB range gives 32, so the
            // 40-second default stays; the timeout only rises above 40 for ranges from 11 MiB.
            if(requestInfo.XRGWebRequestInfo.isXRGRequest) {
                long expectedSize = requestInfo.XRGWebRequestInfo.EndPosition -
                    requestInfo.XRGWebRequestInfo.StartPosition + 1;
                if(expectedSize > 1048576) { // 1MB 이상
                    unityWebRequest.timeout = (int)Math.Max(
                        DefaultTimeoutSeconds,
                        expectedSize / 1048576 + 30); // 1MB당 1초 추가
                }
            }

            // lib2077105c1c: 외부 프리엠션 감지용 (iOS 백그라운드 진입 시 Dispose 경로에서 Abort() 실행 시 취소된 것으로 보이는 문제가 있으므로 별도 감지)
            bool preempted = false;

            // Disposed before the request is, so a late cancel cannot reach a disposed request.
            using CancellationTokenRegistration registration = ct.Register(() => {
                try {
                    // Aborts whether or not a response has arrived yet (responseCode stays -1
                    // until one does), so a cancel while waiting for the server ends the request.
                    if (unityWebRequest is not null) {
                        // Set before Abort so the code after the await can tell an abort by this
                        // registration from a request that failed on its own.
                        preempted = true;
                        unityWebRequest?.Abort();
                    }
                } catch { /* Dispose된 객체에 접근 시 무시 */ }
            });

            Exception caughtException = null;
            // When the token is already cancelled, no request is sent and the checks below return
            // an unsuccessful result.
            if(!preempted && !ct.IsCancellationRequested)
            {
                try
                {
                    await unityWebRequest.SendWebRequest();
                }
                catch(Exception ex)
                {
                    caughtException = ex;
                }
            }

            // A thrown send is reported with its exception unless a cancel aborted the request.
            if(!preempted && caughtException != null)
            {
                return new WebRequestResponse{
                    success = false,
                    statusCode = HttpStatusCode.HTTP_REQUEST_EXCEPTION,
                    exception = caughtException
                };
            }

            // success defaults to false, so every early return below reports failure with whatever
            // response code the request has.
            WebRequestResponse result = new();
            result.statusCode = (HttpStatusCode)unityWebRequest.responseCode;

            if(preempted){
                return result; // success=false unknownError를 반환.
            }

            if(ct.IsCancellationRequested){
                return result;
            }

            // Any transport or HTTP error that UnityWebRequest reports ends here, and the body is
            // not attached.
            if(unityWebRequest.error != null){
                return result;
            }

            var rawData = unityWebRequest.downloadHandler.data;
            // Valsafen XRG: 빈 응답 감지 — success=true인데 데이터가 0바이트면 서버 Valsafen 실패
            if(requestInfo.XRGWebRequestInfo.isXRGRequest && rawData.Length == 0)
            {
                result.success = false;
                result.statusCode = HttpStatusCode.VALSAFEN_EMPTY_RESPONSE_SUSPECTED;
                return result;
            }
            result.attachment = rawData;
            result.success = true;
            return result;
        }

        // XRG Request 헤더 크기 검증 함수
        private void ValidateXrgRequestSize(XRGWebRequestInfo xrgInfo, IEnumerable<byte> attachments)
        {
            if (!xrgInfo.isXRGRequest) return;
            
            long expectedSize = xrgInfo.EndPosition - xrgInfo.StartPosition + 1;
            if (attachments == null) {
                UnityEngine.Debug.LogError("attachment is not " + expectedSize);
                return;
            }

            int actualSize = 0;
            if (attachments is byte[] byteArray) {
                actualSize = byteArray.Length;
            } else if (attachments is System.Collections.Generic.ICollection<byte> collection) {
                actualSize = collection.Count;
            } else {
                actualSize = attachments.Count();
            }
        
            if (expectedSize != actualSize) {
                UnityEngine.Debug.LogError($"Size mismatch! Expected {expectedSize} bytes but got {actualSize} bytes " +
                                        $"between {xrgInfo.StartPosition} and {xrgInfo.EndPosition}");
            }
        }

        public void Dispose()
        {
        }
    }
}
