using System;
using System.Threading;
using System.Threading.Tasks;

namespace App.Materials
{
    /// <summary>
    /// Base class for loader classes.
    /// The specified instance is cached while the LoadAsync method is still running. The same instance can be assigned repeatedly without unnecessary reloading.
    /// Also supports loading while a previous load is still running (ongoing load).
    /// </summary>
    /// <typeparam name="T0">Loaded resource type.</typeparam>
    internal abstract class AsyncResourceLoader<T0> where T0 : class
    {
        /// <summary>
        /// A single shared load per loader. Every caller awaits this task, and it is cleared once
        /// no handles and no waiters remain.
        /// </summary>
        private Task<T0> _loadingTask;
        private CancellationTokenSource _loadCancellationTokenSource;
        /// <summary>
        /// _loadCount is the number of handles that are still live. _waitingCount is the number of
        /// callers still awaiting an unfinished load.
        /// </summary>
        private int _loadCount;
        private int _waitingCount;

        /// <summary>
        /// Loads the resource for the request.
        /// </summary>
        /// <param name="request">Load request.</param>
        /// <param name="ct">Cancellation Token used to cancel loading in progress.</param>
        /// <returns>Loaded result.</returns>
        protected abstract Task<T0> LoadAsync(LoadRequest request, CancellationToken ct);

        /// <summary>
        /// Invoked when the _loadCount reaches zero after a successful load.
        /// </summary>
        protected virtual void OnLastRelease()
        {
        }

        /// <summary>
        /// Load the specified resource. 
        /// </summary>
        /// <param name="request">Request of the resource to load.</param>
        /// <param name="ct">Cancellation Token used to cancel loading in progress.</param>
        /// <returns>Cached resource that has been loaded.</returns>
        public async Task<ReferenceHandle<T0>> GetAsync(LoadRequest request, CancellationToken ct)
        {
            // The counters are not synchronised, so every call has to come from the main thread.
            BackgroundTasks.EnsureSingleThread();

            ct.ThrowIfCancellationRequested();

            // If the load task is not yet started, start the load task.
            if (_loadingTask == null)
            {
                _loadCancellationTokenSource = new CancellationTokenSource();
                _loadingTask = LoadAsync(request, _loadCancellationTokenSource.Token);
            }

            // Waiting for load task.
            if (!_loadingTask.IsCompleted)
            {
                ++_waitingCount;
                try
                {
                    // Returns when either the load finishes or this caller's token is cancelled.
                    // Cancelling one caller does not cancel the shared load.
                    await Task.WhenAny(_loadingTask, CancelAsync(ct));
                }
                catch (Exception e)
                {
                    if (_loadCancellationTokenSource.IsCancellationRequested)
                        UnityEngine.Debug.LogError("An exception is thrown in the loading process after cancellation");
                }

                // If it is canceled, cancel the load process, reset and request cancellation.
                if (ct.IsCancellationRequested && _waitingCount == 1 && _loadCount == 0)
                {
                    _loadCancellationTokenSource.Cancel();
                    try
                    {
                        await _loadingTask;
                        if (_loadingTask.IsCompletedSuccessfully)
                            OnLastRelease();
                    }
                    catch (Exception e)
                    {
                    }

                    _waitingCount = 0;
                    _loadCount = 0;
                    _loadCancellationTokenSource = null;
                    _loadingTask = null;
                    ct.ThrowIfCancellationRequested();
                }
                else
                {
                    if (ct.IsCancellationRequested)
                    {
                        if (_waitingCount > 1 || _loadCount > 0)
                        {
                            // Other users still need the load, so this caller leaves without
                            // touching it. The decrement here and the one below are only reached
                            // on separate paths.
                            --_waitingCount;
                            ct.ThrowIfCancellationRequested();
                        }
                    }

                    if (ct.IsCancellationRequested)
                    {
                        UnityEngine.Debug.LogError("If you get this error then canceling is not well implemented in a child classes.");
                    }
                }

                --_waitingCount;
            }

            if (_loadingTask != null && _loadingTask.IsCompletedSuccessfully)
            {
                ++_loadCount;
                return new ReferenceHandle<T0>(this, _loadingTask.Result);
            }

            // A failed load is observed and dropped once no caller waits on it, so a later request
            // loads again.
            if (_loadingTask != null && _loadingTask.IsCompleted && _waitingCount == 0)
            {
                _ = _loadingTask.Exception;
                _loadingTask = null;
                _loadCancellationTokenSource = null;
            }

            UnityEngine.Debug.LogWarning("You are seeing this message because load was not successful ex) The file is not found");
            return null;
        }

        private static Task CancelAsync(CancellationToken ct)
        {
            // A token that can never be cancelled gets a delay that never ends, so WhenAny waits
            // for the load alone.
            if (!ct.CanBeCanceled) 
                return Task.Delay(-1);
            if (ct.IsCancellationRequested) 
                return Task.CompletedTask;
            
            var tcs = new TaskCompletionSource<bool>();
            ct.Register(() => tcs.SetResult(true));
            return tcs.Task;
        }

        /// <summary>
        /// Discard with a count.
        /// Query cache only when 0 count
        /// </summary>
        public void Release()
        {
            BackgroundTasks.EnsureSingleThread();
            // A release while the load is still running is ignored, so the count is left
            // unchanged.
            if (_loadingTask == null || !_loadingTask.IsCompleted)
            {
                UnityEngine.Debug.LogWarning("WARN 2");
                return;
            }
            if (_loadCount <= 0)
                UnityEngine.Debug.LogWarning("WARN 1");
            --_loadCount;
            if (_loadCount < 0)
            {
                UnityEngine.Debug.LogError("ERROR 1");
                _loadCount = 0;
            }

            if (_loadCount == 0 && _waitingCount == 0)
            {
                if (_loadingTask.IsCompletedSuccessfully)
                    OnLastRelease();
                _loadingTask = null;
                _loadCancellationTokenSource = null;
            }
        }
    }
}
