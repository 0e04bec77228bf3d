/*
 * Lets any thread queue actions and UnityEngine objects that are later handled by whichever thread
 * calls the drain methods, which PlayerLoopUpdater calls from the Update phase. Both drains loop
 * until Count reaches zero, so items queued while draining are handled in the same call.
 */
using System;
using System.Collections.Concurrent;
using Object = UnityEngine.Object;

namespace Valsafen
{
    public class MainThreadFunctionCallbacks
    {
        private readonly ConcurrentQueue<Action> _functionCalls = new ConcurrentQueue<Action>();
        private readonly ConcurrentQueue<Object> _objectsToDestroy = new ConcurrentQueue<Object>();

        public void QueueMainThreadFunctionCall(Action action)
        {
            _functionCalls.Enqueue(action);
        }

        public void QueueMainThreadObjectDestroy(Object obj)
        {
            // ReferenceEquals tests for an actual null reference rather than using Unity's
            // overloaded equality, so objects Unity already reports as destroyed are still queued.
            if (ReferenceEquals(obj, null))
                return;
            _objectsToDestroy.Enqueue(obj);
        }

        public void HandleQueuedMainThreadObjectDestroyCalls()
        {
            while (_objectsToDestroy.Count > 0)
            {
                if (_objectsToDestroy.TryDequeue(out var obj))
                {
                    // Any exception from DestroyImmediate is discarded and draining goes on with
                    // the next object.
                    try
                    {
                        if (!ReferenceEquals(obj, null))
                            Object.DestroyImmediate(obj);
                    }
                    catch
                    {
                    }
                }
            }
        }

        internal void RunQueuedFunctionCalls()
        {
            while (_functionCalls.Count > 0)
            {
                if (_functionCalls.TryDequeue(out var action))
                {
                    try
                    {
                        action.Invoke();
                    }
                    catch (Exception e)
                    {
                        UnityEngine.Debug.LogException(e);
                    }
                }
            }
        }
    }
}
