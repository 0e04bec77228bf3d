using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Valsafen.Tests.Support
{
    /// <summary>
    /// Waits for a task by running engine frames (the task's continuations may need the main
    /// thread), then gives its result; fails when it has not finished within maxFrames.
    /// </summary>
    internal static class EngineRun
    {
        public static T Await<T>(Task<T> task, int maxFrames = 2000)
        {
            Await((Task)task, maxFrames);
            return task.GetAwaiter().GetResult();
        }

        public static void Await(Task task, int maxFrames = 2000)
        {
            EngineHost.Start();
            if (!EngineHost.RunUntil(() => task.IsCompleted, maxFrames))
            {
                throw new TimeoutException("The task did not finish within " + maxFrames + " frames.");
            }
            task.GetAwaiter().GetResult();
        }
    }
}
