// Stand-in for the Unity engine: UnityEngine.Networking (UnityWebRequest, its handlers and async
// operation). Requests are real: http(s) through System.Net.Http, file:// from disk. The outcome is
// applied and `completed` raised on the main thread, as in Unity. Not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; }
    }

    public abstract class UploadHandler : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }

    public abstract class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;

        public virtual byte[] data
        {
            get { return m_Data; }
        }

        internal virtual void Receive(byte[] body)
        {
            m_Data = body;
        }

        public virtual void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer()
        {
            m_Data = Array.Empty<byte>();
        }
    }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Unity's enum also has DataProcessingError, but this one stops at ProtocolError, so no
        /// request here ends with a download handler error.
        /// </summary>
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3
        }

        public const string kHttpVerbGET = "GET";

        private static readonly HttpClient s_Client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 32
        })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        private readonly List<KeyValuePair<string, string>> m_Headers = new List<KeyValuePair<string, string>>();
        private readonly object m_Lock = new object();
        private CancellationTokenSource m_Cancel;
        private UnityWebRequestAsyncOperation m_Operation;
        private long m_ResponseCode = -1;
        private bool m_Aborted;
        private bool m_TimedOut;
        private bool m_Disposed;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        }

        public string url { get; set; }

        public string method { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public UploadHandler uploadHandler { get; set; }

        /// <summary>
        /// Fixed to true and read-only here, while Unity lets both of these flags be set, so
        /// handlers are always disposed with the request.
        /// </summary>
        public bool disposeDownloadHandlerOnDispose { get; } = true;

        public bool disposeUploadHandlerOnDispose { get; } = true;

        /// <summary>
        /// Seconds before the request is aborted; 0 means no limit.
        /// </summary>
        public int timeout { get; set; }

        public bool isDone { get; private set; }

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        /// <summary>
        /// The HTTP status code; -1 until a response has arrived.
        /// </summary>
        public long responseCode
        {
            get { return Interlocked.Read(ref m_ResponseCode); }
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Cannot set a request header with a null or empty name.");
            }
            if (value == null)
            {
                throw new ArgumentException("Cannot set a request header with a null value.");
            }
            m_Headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            m_Headers.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>
        /// Starts the request on a worker; the returned operation completes on the main thread.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Disposed)
            {
                throw new ObjectDisposedException(nameof(UnityWebRequest));
            }
            if (m_Operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its instance cannot be reused.");
            }
            m_Operation = new UnityWebRequestAsyncOperation(this);
            lock (m_Lock)
            {
                m_Cancel = new CancellationTokenSource();
                if (timeout > 0)
                {
                    m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                }
                if (m_Aborted)
                {
                    m_Cancel.Cancel();
                }
            }
            CancellationToken token = m_Cancel.Token;
            string requestUrl = url;
            string requestMethod = method;
            var headers = new List<KeyValuePair<string, string>>(m_Headers);
            Task.Run(() => Run(requestUrl, requestMethod, headers, token));
            return m_Operation;
        }

        /// <summary>
        /// Stops a request in flight; it then ends with "Request aborted". A finished request is
        /// left as it is.
        /// </summary>
        public void Abort()
        {
            lock (m_Lock)
            {
                if (isDone || m_Disposed)
                {
                    return;
                }
                m_Aborted = true;
                m_Cancel?.Cancel();
            }
        }

        public void Dispose()
        {
            lock (m_Lock)
            {
                if (m_Disposed)
                {
                    return;
                }
                m_Disposed = true;
                if (!isDone)
                {
                    m_Cancel?.Cancel();
                }
            }
            if (disposeDownloadHandlerOnDispose)
            {
                downloadHandler?.Dispose();
            }
            if (disposeUploadHandlerOnDispose)
            {
                uploadHandler?.Dispose();
            }
        }

        private sealed class Outcome
        {
            public Result result;
            public string error;
            public byte[] body;
        }

        private async Task Run(string requestUrl, string requestMethod, List<KeyValuePair<string, string>> headers, CancellationToken token)
        {
            Outcome outcome;
            try
            {
                token.ThrowIfCancellationRequested();
                if (TryGetFilePath(requestUrl, out string path))
                {
                    outcome = await ReadFile(path, headers, token).ConfigureAwait(false);
                }
                else
                {
                    outcome = await SendHttp(requestUrl, requestMethod, headers, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                bool aborted;
                lock (m_Lock)
                {
                    aborted = m_Aborted || m_Disposed;
                    m_TimedOut = !aborted;
                }
                outcome = new Outcome { result = Result.ConnectionError, error = m_TimedOut ? "Request timeout" : "Request aborted" };
            }
            catch (HttpRequestException e)
            {
                outcome = new Outcome { result = Result.ConnectionError, error = e.HttpRequestError == HttpRequestError.NameResolutionError ? "Cannot resolve destination host" : "Cannot connect to destination host" };
            }
            catch (Exception e) when (e is UriFormatException || e is InvalidOperationException || e is ArgumentException || e is NotSupportedException)
            {
                outcome = new Outcome { result = Result.ConnectionError, error = "Invalid URL" };
            }
            catch (IOException)
            {
                outcome = new Outcome { result = Result.ConnectionError, error = "Cannot connect to destination host" };
            }
            EngineHost.PostToMainThread(() => Complete(outcome));
        }

        private void Complete(Outcome outcome)
        {
            if (outcome.body != null)
            {
                downloadHandler?.Receive(outcome.body);
            }
            error = outcome.error;
            result = outcome.result;
            lock (m_Lock)
            {
                isDone = true;
                m_Cancel?.Dispose();
            }
            m_Operation.InvokeCompletionEvent();
        }

        /// <summary>
        /// The uploadHandler is never read, so no request body is sent, whereas Unity sends the
        /// upload handler's data; a content object is made only to carry headers that the request
        /// headers refuse.
        /// </summary>
        private async Task<Outcome> SendHttp(string requestUrl, string requestMethod, List<KeyValuePair<string, string>> headers, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(requestMethod) ? kHttpVerbGET : requestMethod), new Uri(requestUrl, UriKind.Absolute)))
            {
                foreach (var header in headers)
                {
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        request.Content = request.Content ?? new ByteArrayContent(Array.Empty<byte>());
                        request.Content.Headers.Remove(header.Key);
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                using (HttpResponseMessage response = await s_Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    int status = (int)response.StatusCode;
                    Interlocked.Exchange(ref m_ResponseCode, status);
                    byte[] data = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    if (status >= 400)
                    {
                        return new Outcome { result = Result.ProtocolError, error = "HTTP/1.1 " + status + " " + response.ReasonPhrase, body = data };
                    }
                    return new Outcome { result = Result.Success, body = data };
                }
            }
        }

        /// <summary>
        /// Reads a file:// URL. A "Range: bytes=a-b" header is honoured (status 206), otherwise
        /// the whole file is read (status 200).
        /// </summary>
        private async Task<Outcome> ReadFile(string path, List<KeyValuePair<string, string>> headers, CancellationToken token)
        {
            if (!File.Exists(path))
            {
                return new Outcome { result = Result.ConnectionError, error = "Cannot connect to destination host" };
            }
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, true))
            {
                long length = stream.Length;
                long start = 0;
                long end = length - 1;
                int status = 200;
                string range = null;
                foreach (var header in headers)
                {
                    if (string.Equals(header.Key, "Range", StringComparison.OrdinalIgnoreCase))
                    {
                        range = header.Value;
                    }
                }
                if (range != null && TryParseRange(range, length, out long rangeStart, out long rangeEnd))
                {
                    start = rangeStart;
                    end = rangeEnd;
                    status = 206;
                }
                long count = Math.Max(0, end - start + 1);
                var data = new byte[count];
                stream.Position = start;
                int read = 0;
                while (read < count)
                {
                    int n = await stream.ReadAsync(data, read, (int)Math.Min(count - read, 1 << 20), token).ConfigureAwait(false);
                    if (n <= 0)
                    {
                        break;
                    }
                    read += n;
                }
                Interlocked.Exchange(ref m_ResponseCode, status);
                return new Outcome { result = Result.Success, body = data };
            }
        }

        private static bool TryParseRange(string range, long length, out long start, out long end)
        {
            start = 0;
            end = length - 1;
            const string prefix = "bytes=";
            if (!range.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string spec = range.Substring(prefix.Length).Split(',')[0].Trim();
            int dash = spec.IndexOf('-');
            if (dash < 0)
            {
                return false;
            }
            string first = spec.Substring(0, dash).Trim();
            string last = spec.Substring(dash + 1).Trim();
            if (first.Length == 0)
            {
                if (!long.TryParse(last, out long suffix))
                {
                    return false;
                }
                start = Math.Max(0, length - suffix);
                return true;
            }
            if (!long.TryParse(first, out start) || start >= length)
            {
                return false;
            }
            if (last.Length > 0 && long.TryParse(last, out long parsedEnd))
            {
                end = Math.Min(parsedEnd, length - 1);
            }
            return end >= start;
        }

        private static bool TryGetFilePath(string requestUrl, out string path)
        {
            path = null;
            if (string.IsNullOrEmpty(requestUrl))
            {
                return false;
            }
            if (Uri.TryCreate(requestUrl, UriKind.Absolute, out Uri uri) && uri.IsFile)
            {
                path = uri.LocalPath;
                return true;
            }
            return false;
        }
    }
}
