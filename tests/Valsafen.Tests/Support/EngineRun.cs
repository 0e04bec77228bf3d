using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Valsafen.Tests.Support
{
    /// <summary>
    /// Starts async work on the engine's main thread and runs frames until it has finished (its
    /// continuations are posted to the main thread), then gives its result; fails when it has not
    /// finished within maxFrames.
    ///
    /// The work is started after EngineHost.Start, so its continuations go to the engine's
    /// context, and the test thread's own SynchronizationContext is put back at the end. Work
    /// started under xunit's context while the engine's is left installed can hang xunit: xunit
    /// then awaits its own pending operations under the engine's context, which no frame runs.
    /// Prefer the overloads that take a function; those that take a started task only put the
    /// test thread's context back.
    /// </summary>
    internal static class EngineRun
    {
        public static T Await<T>(Func<Task<T>> start, int maxFrames = 2000)
        {
            Task<T> task = null;
            Await((Func<Task>)(() => task = start()), maxFrames);
            return task.GetAwaiter().GetResult();
        }

        public static T Await<T>(Task<T> task, int maxFrames = 2000)
        {
            return Await(() => task, maxFrames);
        }

        public static void Await(Task task, int maxFrames = 2000)
        {
            Await(() => task, maxFrames);
        }

        public static void Await(Func<Task> start, int maxFrames = 2000)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            try
            {
                EngineHost.Start();
                Task task = start();
                if (!EngineHost.RunUntil(() => task.IsCompleted, maxFrames))
                {
                    throw new TimeoutException("The task did not finish within " + maxFrames + " frames.");
                }
                task.GetAwaiter().GetResult();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }
    }
}
