/*
 * Runs outgoing web requests through a fixed pool of http providers. SendRequestAsync records a
 * shared state per WebRequestInfo, puts the info on a pending queue and waits, while one loop
 * started by ProcessWebRequestQueue pairs each pending request with a free provider and runs it in
 * the background. Each background handler sends with retries, completes the shared state's task
 * and hands its provider back, so no more requests run at once than there are providers. Callers
 * passing an equal WebRequestInfo share one state, counted and removed when the last of them
 * leaves. Requests run only while the loop is active, and disposing cancels the loop, the pending
 * and in-flight states and every waiting caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Strings;
using UnityEngine;

namespace Valsafen
{
    public class WebRequestService : IWebRequestService
    {
        /// <summary>
        /// One shared instance, returned when the service is disposed or when the retry loop ends
        /// without a response, so callers get a failed result instead of an exception.
        /// </summary>
        private static readonly WebRequestResponse EmptyResponse = new WebRequestResponse
        {
            success = false,
            statusCode = HttpStatusCode.VALSAFEN_WEBSERVICE_CANCELLED,
            attachment = Array.Empty<byte>(),
        };

        /// <summary>
        /// Cancelled by Dispose; it is linked into every caller's token and into the processing
        /// loop's token, so one cancel reaches all of them.
        /// </summary>
        private readonly CancellationTokenSource m_disposedSignal = new CancellationTokenSource();

        /// <summary>
        /// Read once in the constructor and used to choose between the plain and the concurrent
        /// collections in every method below.
        /// </summary>
        private readonly bool m_isWebGlPlatform;

        /// <summary>
        /// Only one of the two collection sets is created, depending on the platform; the other
        /// stays null and is never touched.
        /// </summary>
        protected readonly Queue<IHttpProvider> m_providersWebGL;

        /// <summary>
        /// The same WebRequestInfo may sit in this queue more than once, because each
        /// SendRequestAsync call enqueues it, while the states map below holds a single entry per
        /// key.
        /// </summary>
        private readonly Queue<WebRequestInfo> m_queuedRequestsWebGL;
        private readonly Dictionary<WebRequestInfo, RequestState> m_queuedRequestStatesWebGL;

        /// <summary>
        /// Free providers; a provider is taken out while a handler uses it and put back in that
        /// handler's finally block.
        /// </summary>
        protected readonly ConcurrentQueue<IHttpProvider> m_providersNonWebGL;

        private readonly ConcurrentQueue<WebRequestInfo> m_queuedRequestsNonWebGL;
        private readonly ConcurrentDictionary<WebRequestInfo, RequestState> m_queuedRequestStatesNonWebGL;

        private bool m_isDisposed;

        /// <summary>
        /// Guards against a second concurrent processing loop; reset in the loop's finally block.
        /// </summary>
        private bool m_isProcessingQueue;

        /// <summary>
        /// Created per processing run and disposed either when the loop ends or by Dispose, which
        /// is why both sites use the null-conditional call.
        /// </summary>
        private CancellationTokenSource m_linkedProcessCancellationTokenSource;
        /// <summary>
        /// A request with SkipRetries gets a single attempt; otherwise up to three failed attempts
        /// are counted.
        /// </summary>
        private const int c_maximumAttemptsWithSkipRetries = 1;
        private const int c_maximumAttempts = 3;
        /// <summary>
        /// Suspected empty responses are counted separately, so two of them end the loop even if
        /// ordinary failures have not reached their limit.
        /// </summary>
        private const int c_maximumEmptyResponseAttempts = 2;

        public WebRequestService(IEnumerable<IHttpProvider> httpProviders)
        {
            m_isWebGlPlatform = Application.platform == RuntimePlatform.WebGLPlayer;
            if (m_isWebGlPlatform)
            {
                m_providersWebGL = new Queue<IHttpProvider>(httpProviders);
                m_queuedRequestsWebGL = new Queue<WebRequestInfo>();
                m_queuedRequestStatesWebGL = new Dictionary<WebRequestInfo, RequestState>();
            }
            else
            {
                m_providersNonWebGL = new ConcurrentQueue<IHttpProvider>(httpProviders);
                m_queuedRequestsNonWebGL = new ConcurrentQueue<WebRequestInfo>();
                m_queuedRequestStatesNonWebGL = new ConcurrentDictionary<WebRequestInfo, RequestState>();
            }
        }

        /// <summary>
        /// The finalizer only sets the disposed flag, since the managed token sources and
        /// collections may already be finalized.
        /// </summary>
        ~WebRequestService()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (m_isDisposed)
            {
                return;
            }

            // Set before anything is cancelled, so code that runs inline during the cancels below
            // already sees the service disposed. When called from the finalizer, only the flag is
            // set and no managed objects are touched.
            m_isDisposed = true;

            // Unnecessary to call any Dispose() or Close() in case this is false.
            if (disposing)
            {
                try
                {
                    // Cancelling this first wakes every caller waiting in SendRequestAsync and
                    // ends the processing loop's linked token.
                    m_disposedSignal.Cancel();

                    m_linkedProcessCancellationTokenSource?.Cancel();
                    m_linkedProcessCancellationTokenSource?.Dispose();
                    m_linkedProcessCancellationTokenSource = null;

                    if (m_isWebGlPlatform)
                    {
                        // Requests never handed to a provider are cancelled first; a key that was
                        // queued twice is found in the map only once, so its second copy is just
                        // dropped.
                        while (m_queuedRequestsWebGL.Count > 0)
                        {
                            WebRequestInfo webRequestInfo = m_queuedRequestsWebGL.Dequeue();

                            if (m_queuedRequestStatesWebGL.Remove(webRequestInfo, out RequestState requestState))
                            {
                                requestState.TaskCompletionSource.TrySetCanceled();
                                requestState.Dispose();
                            }
                        }

                        // States still left belong to requests already running on a provider; a
                        // snapshot is iterated so entries can be removed during the loop.
                        foreach (KeyValuePair<WebRequestInfo, RequestState> kvp in m_queuedRequestStatesWebGL.ToArray())
                        {
                            if (m_queuedRequestStatesWebGL.Remove(kvp.Key, out RequestState requestState))
                            {
                                requestState.TaskCompletionSource.TrySetCanceled();
                                requestState.Dispose();
                            }
                        }

                        m_providersWebGL.Clear();
                    }
                    else
                    {
                        while (m_queuedRequestsNonWebGL.TryDequeue(out WebRequestInfo webRequestInfo))
                        {
                            if (m_queuedRequestStatesNonWebGL.TryRemove(webRequestInfo, out RequestState requestState))
                            {
                                requestState.TaskCompletionSource.TrySetCanceled();
                                requestState.Dispose();
                            }
                        }

                        foreach (KeyValuePair<WebRequestInfo, RequestState> kvp in m_queuedRequestStatesNonWebGL.ToArray())
                        {
                            if (m_queuedRequestStatesNonWebGL.TryRemove(kvp.Key, out RequestState requestState))
                            {
                                requestState.TaskCompletionSource.TrySetCanceled();
                                requestState.Dispose();
                            }
                        }

                        // ConcurrentQueue has no Clear in every runtime, so it is emptied by
                        // dequeuing until nothing is left.
                        while (m_providersNonWebGL.TryDequeue(out _))
                        {
                        }
                    }

                    m_disposedSignal.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }

        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns false only when not disposed; a disposed service throws instead, so a caller
        /// never sees true.
        /// </summary>
        private bool IsDisposedOrThrow()
        {
            if (m_isDisposed)
            {
                throw new ObjectDisposedException(StringTable.Text625());
            }

            // Nothing thrown.
            return false;
        }

        /// <summary>
        ///     Starts handing queued requests to free http providers until cancelled.
        ///     Runs the same number of tasks in parallel as the number of http providers.
        /// </summary>
        public Task ProcessWebRequestQueue(CancellationToken ct)
        {
            if (m_isDisposed)
            {
                throw new ObjectDisposedException(StringTable.Text625());
            }

            // Only one loop may run at a time, since the loop owns the linked token source stored
            // in the field.
            if (m_isProcessingQueue)
            {
                throw new InvalidOperationException(StringTable.Text626());
            }

            m_isProcessingQueue = true;
            // The loop stops either when the caller's token fires or when the service is disposed.
            m_linkedProcessCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ct, m_disposedSignal.Token);

            return ProcessQueueInternal(m_linkedProcessCancellationTokenSource.Token);
        }

        /// <summary>
        /// Each pass starts handlers for as many free provider and pending request pairs as exist,
        /// then waits briefly before looking again.
        /// </summary>
        private async Task ProcessQueueInternal(CancellationToken queueCt)
        {
            HashSet<Task> requestQueueHandlingTasks = new HashSet<Task>();

            try
            {
                while (!queueCt.IsCancellationRequested)
                {
                    await StartProcessQueue(requestQueueHandlingTasks, queueCt);

                    // Task.Delay is cancelled with the loop token, so when cancellation arrives
                    // WhenAny returns the cancelled delay, and awaiting it below throws
                    // OperationCanceledException into the catch; removing the delay from the set
                    // is a no-op.
                    if (requestQueueHandlingTasks.Count > 0)
                    {
                        // Waits for a finished task or a 1 ms tick, so requests queued meanwhile
                        // reach the idle providers. A finished task is removed, and awaiting it
                        // surfaces any exception it did not handle itself.
                        Task completedTask = await Task.WhenAny(requestQueueHandlingTasks.Append(Task.Delay(1, queueCt)));
                        requestQueueHandlingTasks.Remove(completedTask);
                        await completedTask.ConfigureAwait(false);
                    }
                    else if (m_isWebGlPlatform)
                    {
                        await Task.Yield();
                    }
                    else
                    {
                        await Task.Delay(1, queueCt);
                    }
                }

                // The loop also ends through its condition, which throws nothing, so the
                // cancellation is raised here for the cleanup below.
                queueCt.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException oce)
            {
                // Pending requests are cancelled and running handlers get up to five seconds to
                // finish before the cancellation is rethrown with its original stack trace.
                await WaitFinishOrTimeout(requestQueueHandlingTasks);

                ExceptionDispatchInfo.Capture(oce)
                                     .Throw();
            }
            finally
            {
                m_isProcessingQueue = false;
                m_linkedProcessCancellationTokenSource?.Dispose();
                m_linkedProcessCancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Starts one background handler per available provider and pending request; the handler
        /// tasks are not awaited here but collected in the set the loop waits on.
        /// </summary>
        private async Task StartProcessQueue(HashSet<Task> requestQueueHandlingTasks, CancellationToken queueCt)
        {
            if (m_isWebGlPlatform)
            {
                while (!queueCt.IsCancellationRequested &&
                       m_providersWebGL.Count > 0 &&
                       m_queuedRequestsWebGL.Count > 0)
                {
                    // The provider leaves the pool until ProcessSingleRequestAsync returns it,
                    // which bounds how many requests run in parallel.
                    IHttpProvider httpProvider = m_providersWebGL.Dequeue();
                    WebRequestInfo requestInfo = m_queuedRequestsWebGL.Dequeue();

                    requestQueueHandlingTasks.Add(ProcessSingleRequestAsync(requestInfo,
                        httpProvider,
                        queueCt));

                    await Task.Yield();
                }
            }
            else
            {
                // The provider check and the request dequeue are not atomic, so another thread may
                // take the last provider between them; the branch below handles that case.
                while (!queueCt.IsCancellationRequested &&
                       !m_providersNonWebGL.IsEmpty &&
                       m_queuedRequestsNonWebGL.TryDequeue(out WebRequestInfo requestInfo))
                {
                    // The request goes back to the tail of the queue, so it may now run after
                    // requests queued later than it.
                    if (!m_providersNonWebGL.TryDequeue(out IHttpProvider httpProvider))
                    {
                        // Put the request back to the queue if no provider is available
                        m_queuedRequestsNonWebGL.Enqueue(requestInfo);

                        if (queueCt.IsCancellationRequested)
                        {
                            break;
                        }

                        // Waits a tick before the next loop pass so the loop does not spin while
                        // every provider is busy.
                        await Task.Delay(1, queueCt);
                        break;
                    }

                    requestQueueHandlingTasks.Add(ProcessSingleRequestAsync(requestInfo,
                        httpProvider,
                        queueCt));

                    await Task.Yield();
                }
            }
        }

        /// <summary>
        /// Runs one request on one provider and settles the shared state's task; the provider is
        /// returned in every case, including the early return.
        /// </summary>
        protected virtual async Task ProcessSingleRequestAsync(WebRequestInfo requestInfo,
            IHttpProvider httpProvider,
            CancellationToken queueCt)
        {
            try
            {
                // A missing or disposed state means every caller for this request has already
                // left, so nothing is sent.
                if (!TryGetRequestState(requestInfo, out RequestState requestState) || requestState.IsDisposed)
                {
                    return;
                }

                using CancellationTokenSource linkedRequestCts =
                    CancellationTokenSource.CreateLinkedTokenSource(queueCt, requestState.LinkedCancellation.Token);

                try
                {
                    // The send stops when the loop is cancelled or when a caller cancels the
                    // state's LinkedCancellation.
                    WebRequestResponse webRequestResponse = await SendRequestInternalAsync(requestInfo, httpProvider, linkedRequestCts.Token);

                    // TrySet is used because several handlers may process the same key; only the
                    // first outcome reaches the callers.
                    if (!m_isDisposed && !requestState.IsDisposed)
                    {
                        requestState.TaskCompletionSource.TrySetResult(webRequestResponse);
                    }
                }
                catch (OperationCanceledException) when (m_isDisposed)
                {
                    // Completely ignore this exception to prevent any unobserved exceptions
                    // This is expected behavior during service disposal
                }
                catch (OperationCanceledException)
                {
                    // The state is looked up again because it may have been removed and disposed
                    // while the send was running.
                    if (TryGetRequestState(requestInfo, out RequestState state) && !state.IsDisposed)
                    {
                        state.TaskCompletionSource.TrySetCanceled();
                    }
                }
                catch (Exception e)
                {
                    // Any other failure from the provider is passed to the waiting callers through
                    // the task instead of failing the loop.
                    if (TryGetRequestState(requestInfo, out RequestState state) && !state.IsDisposed)
                    {
                        state.TaskCompletionSource.TrySetException(e);
                    }
                }
            }
            finally
            {
                // Returning the provider makes it available to the next StartProcessQueue pass.
                EnqueueHttpProvider(httpProvider);
            }
        }

        /// <summary>
        /// Repeats the send until it succeeds, cancellation is requested, or a retry limit is
        /// reached, and returns the last response. Example without SkipRetries: responses of empty
        /// suspected, a plain failure, then empty suspected again leave counts of one and two, so
        /// the loop ends after three attempts and returns the third response.
        /// </summary>
        private async Task<WebRequestResponse> SendRequestInternalAsync(WebRequestInfo requestInfo, IHttpProvider httpProvider, CancellationToken ct)
        {
            int retryCounter = 0;
            int emptyResponseRetryCounter = 0;
            int maximumRetry = requestInfo.SkipRetries ? c_maximumAttemptsWithSkipRetries : c_maximumAttempts;

            WebRequestResponse webRequestResponse = default;

            while (!ct.IsCancellationRequested && retryCounter < maximumRetry && emptyResponseRetryCounter < c_maximumEmptyResponseAttempts)
            {
                webRequestResponse = await httpProvider.SendRequestAsync(requestInfo, ct);

                // A disposal during the send discards whatever the provider returned.
                if (m_isDisposed)
                {
                    return EmptyResponse;
                }

                if (webRequestResponse.success)
                {
                    return webRequestResponse;
                }

                if (webRequestResponse.statusCode == HttpStatusCode.VALSAFEN_EMPTY_RESPONSE_SUSPECTED)
                {
                    emptyResponseRetryCounter++;
                }
                else
                {
                    retryCounter++;
                }
            }

            // A response still equal to its default value is replaced by the shared EmptyResponse.
            return webRequestResponse.Equals(default) ? EmptyResponse : webRequestResponse;
        }

        /// <summary>
        /// Queues the request and waits until a handler settles the shared state or the caller's
        /// token or disposal cancels the wait; a disposed service yields EmptyResponse rather than
        /// an exception.
        /// </summary>
        public async Task<WebRequestResponse> SendRequestAsync(WebRequestInfo requestInfo, CancellationToken ct)
        {
            RequestState requestState = null;
            CancellationTokenSource linkedCancellationTokenSource = null;
            CancellationToken linkedCancellationToken = default;
            try
            {
                if (m_isDisposed)
                {
                    return EmptyResponse;
                }

                linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ct, m_disposedSignal.Token);
                linkedCancellationToken = linkedCancellationTokenSource.Token;

                // Concurrent calls with an equal WebRequestInfo get the same state and therefore
                // the same result task.
                requestState = GetOrCreateRequestState(requestInfo);

                // Multiple SendRequest() can re-use the requestState and its taskCompletionSource for the same WebRequestInfo
                if (m_isWebGlPlatform)
                {
                    requestState.ActiveTokenCount++;
                }
                else
                {
                    Interlocked.Increment(ref requestState.ActiveTokenCount);
                }

                // Each call enqueues the info, even when an equal one is already waiting or
                // running.
                EnqueueNewRequest(requestInfo);

                // Completed by the registration below, so the wait can end on cancellation without
                // cancelling the shared result task itself.
                TaskCompletionSource<bool> cancelledSignal = new TaskCompletionSource<bool>();

                using CancellationTokenRegistration cancelRegistration = linkedCancellationToken.Register(() =>
                {
                    // Cancelling the shared state stops the in-flight send for every caller that
                    // shares this state, not only for this one.
                    requestState.LinkedCancellation.Cancel();
                    cancelledSignal.TrySetResult(true);
                });

                // Whichever finishes first decides whether this call returns a result or throws.
                Task completedTask = await Task.WhenAny(requestState.TaskCompletionSource.Task, cancelledSignal.Task);

                if (completedTask == cancelledSignal.Task)
                {
                    // Throws OperationCanceledException; when the cause is disposal, the catch
                    // below turns it into EmptyResponse.
                    linkedCancellationToken.ThrowIfCancellationRequested();
                }

                // Awaiting rethrows a cancellation or exception set by the handler; the task is
                // already complete at this point unless it just raced with the cancel signal.
                return await requestState.TaskCompletionSource.Task;
            }
            catch (OperationCanceledException) when (m_isDisposed)
            {
                return EmptyResponse;
            }
            finally
            {
                if (requestState != null)
                {
                    // Only the last caller leaving removes and disposes the state. Example: two
                    // callers share a state and the count reaches 2; the first leaving brings it
                    // to 1 and keeps the state, the second brings it to 0 and removes it.
                    bool removeState = false;
                    if (m_isWebGlPlatform)
                    {
                        requestState.ActiveTokenCount--;
                        removeState = requestState.ActiveTokenCount == 0;
                    }
                    else
                    {
                        removeState = Interlocked.Decrement(ref requestState.ActiveTokenCount) == 0;
                    }
                    if (removeState && TryRemoveRequestState(requestInfo, out RequestState removed))
                    {
                        removed.Dispose();
                    }
                }
                linkedCancellationTokenSource?.Dispose();
            }
        }

        // This must be safe when no request states exist.
        private bool TryGetRequestState(WebRequestInfo requestInfo, out RequestState requestState)
        {
            if (m_isWebGlPlatform)
            {
                return m_queuedRequestStatesWebGL.TryGetValue(requestInfo, out requestState);
            }

            return m_queuedRequestStatesNonWebGL.TryGetValue(requestInfo, out requestState);
        }

        /// <summary>
        /// On the concurrent path GetOrAdd may run the factory more than once in a race, but all
        /// racing callers receive the single stored instance.
        /// </summary>
        private RequestState GetOrCreateRequestState(WebRequestInfo requestInfo)
        {
            if (m_isWebGlPlatform)
            {
                if (!m_queuedRequestStatesWebGL.TryGetValue(requestInfo, out RequestState state))
                {
                    state = new RequestState();
                    m_queuedRequestStatesWebGL.Add(requestInfo, state);
                }
                return state;
            }

            return m_queuedRequestStatesNonWebGL.GetOrAdd(requestInfo, _ => new RequestState());
        }

        /// <summary>
        /// On WebGL the lookup and removal are two steps, which is only correct because that path
        /// is not used from several threads.
        /// </summary>
        private bool TryRemoveRequestState(WebRequestInfo requestInfo, out RequestState requestState)
        {
            if (m_isWebGlPlatform)
            {
                if (m_queuedRequestStatesWebGL.TryGetValue(requestInfo, out requestState))
                {
                    m_queuedRequestStatesWebGL.Remove(requestInfo);
                    return true;
                }
                return false;
            }

            return m_queuedRequestStatesNonWebGL.TryRemove(requestInfo, out requestState);
        }
        
        private void EnqueueNewRequest(WebRequestInfo requestInfo)
        {
            if (m_isWebGlPlatform)
            {
                m_queuedRequestsWebGL.Enqueue(requestInfo);
                return;
            }

            m_queuedRequestsNonWebGL.Enqueue(requestInfo);
        }
        
        /// <summary>
        /// On WebGL nothing runs in parallel here, so the plain queue is used without locking.
        /// </summary>
        private void EnqueueHttpProvider(IHttpProvider httpProvider)
        {
            if (m_isWebGlPlatform)
            {
                m_providersWebGL.Enqueue(httpProvider);
                return;
            }

            m_providersNonWebGL.Enqueue(httpProvider);
            
        }

        #region Queue management

        /// <summary>
        /// Cancels the waiting callers of every request that was queued but never handed to a
        /// provider; states of requests already running are left to their handlers.
        /// </summary>
        private void CleanUpNotYetSentRequests()
        {
            if (m_isWebGlPlatform)
            {
                while (m_queuedRequestsWebGL.Count > 0)
                {
                    WebRequestInfo request = m_queuedRequestsWebGL.Dequeue();

                    // Clean up any request states for canceled requests
                    if (m_queuedRequestStatesWebGL.Remove(request, out RequestState requestState))
                    {
                        requestState.TaskCompletionSource.TrySetCanceled();
                        requestState.Dispose();
                    }
                }
                return;
            }

            while (m_queuedRequestsNonWebGL.TryDequeue(out WebRequestInfo request))
            {
                // Clean up any request states for canceled requests
                if (m_queuedRequestStatesNonWebGL.TryRemove(request, out RequestState requestState))
                {
                    requestState.TaskCompletionSource.TrySetCanceled();
                    requestState.Dispose();
                }
            }
        }

        // This must not be canceled to wait for finish of the tasks.
        private async Task WaitFinishOrTimeout(IEnumerable<Task> httpHandlers)
        {
            // Pending requests are cancelled first, so only handlers already holding a provider
            // are waited for.
            CleanUpNotYetSentRequests();

            // Add a 5-second timeout for WhenAll to prevent indefinite waiting on tasks that might not respond to cancellation.
            Task timeoutTask = Task.Delay(TimeSpan.FromSeconds(5));
            // WhenAny returns without throwing even if a handler faulted, so handler exceptions
            // are not rethrown from here.
            await Task.WhenAny(Task.WhenAll(httpHandlers), timeoutTask);
        }
        #endregion

        #region Private/protected classes

        /// <summary>
        /// Shared by all callers that pass an equal WebRequestInfo: one result task, one cancel
        /// source and a count of active callers.
        /// </summary>
        public class RequestState : IDisposable
        {
            /// <summary>
            /// A public field rather than a property, so Interlocked.Increment and
            /// Interlocked.Decrement can take it by reference.
            /// </summary>
            public int ActiveTokenCount;

            private readonly TaskCompletionSource<WebRequestResponse> m_taskCompletionSource =
                new TaskCompletionSource<WebRequestResponse>();

            /// <summary>
            /// Cancelled by a caller's token registration and linked into the handler's send token,
            /// so one caller's cancel reaches the provider call.
            /// </summary>
            private readonly CancellationTokenSource m_linkedCancellation = new CancellationTokenSource();

            /// <summary>
            /// Set by Dispose; handlers check it before settling the result task.
            /// </summary>
            public bool IsDisposed;

            public TaskCompletionSource<WebRequestResponse> TaskCompletionSource => m_taskCompletionSource;
            public CancellationTokenSource LinkedCancellation => m_linkedCancellation;

            /// <summary>
            /// Only the cancel source is disposed; the result task is left as it is, so callers
            /// already holding it still observe its outcome.
            /// </summary>
            public void Dispose()
            {
                if (IsDisposed)
                {
                    return;
                }

                IsDisposed = true;
                LinkedCancellation.Dispose();
            }
        }
        #endregion
    }
}
