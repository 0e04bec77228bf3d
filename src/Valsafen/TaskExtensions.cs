/*
 * Lets a caller stop waiting on a task when a token is cancelled, while the task itself keeps
 * running. A token registration completes a helper task, and whichever task finishes first decides
 * between throwing OperationCanceledException and awaiting the original.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valsafen
{
    public static class TaskExtensions
    {
        public static async Task WithCancellation(this Task task, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            await using (cancellationToken.Register(static t => ((TaskCompletionSource<bool>) t).TrySetResult(true),
                tcs))
            {
                if (await Task.WhenAny(task, tcs.Task) != task) throw new OperationCanceledException(cancellationToken);
            }

            // The task has already finished here, so awaiting it only rethrows its exception or
            // its own cancellation.
            await task;
        }

        public static async Task WaitAsync(this Task task, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            await using (cancellationToken.Register(static t => ((TaskCompletionSource<bool>) t).TrySetResult(true),
                tcs))
            {
                if (await Task.WhenAny(task, tcs.Task) == tcs.Task) throw new OperationCanceledException(cancellationToken);
            }

            await task;
        }

        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            // Reuses the non-generic wait, then reads the result of the finished task.
            await ((Task) task).WithCancellation(cancellationToken);

            return await task;
        }
    }
}
