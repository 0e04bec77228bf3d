/*
 * Checks, frame by frame on the test engine host, when work queued from worker threads through
 * PlayerLoopUpdater.MainThreadFunctionCallbacks actually runs, and that the frame time checker
 * restarts each frame. Each test starts the host, then queues from Task.Run and waits for that
 * task. The queue is therefore filled before any frame runs. A queued call or destroy shows up
 * only after the next RunFrame, or after Quit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace Valsafen.Tests
{
    /// <summary>
    /// PlayerLoopUpdater installs itself through [RuntimeInitializeOnLoadMethod] when the engine
    /// starts; its two systems then run in every frame's Update phase.
    /// </summary>
    public class FrameServicesTests
    {
        [Fact]
        public void FunctionQueuedFromWorkerRunsOnMainThreadInNextFrame()
        {
            EngineHost.Start();
            int mainThread = Environment.CurrentManagedThreadId;
            // -1 is no managed thread id, so it marks that the callback has not run yet.
            int ranOn = -1;

            Task.Run(() => PlayerLoopUpdater.MainThreadFunctionCallbacks.QueueMainThreadFunctionCall(
                () => ranOn = Environment.CurrentManagedThreadId)).Wait();
            // The queue call has returned, but nothing ran inline on the worker.
            Assert.Equal(-1, ranOn);

            EngineHost.RunFrame();
            Assert.Equal(mainThread, ranOn);
        }

        [Fact]
        public void ObjectQueuedForDestroyIsDestroyedInNextFrame()
        {
            EngineHost.Start();
            var doomed = new GameObject("doomed");

            Task.Run(() => PlayerLoopUpdater.MainThreadFunctionCallbacks.QueueMainThreadObjectDestroy(doomed)).Wait();
            // Unity's overloaded == reports a destroyed object as null, so this checks that the
            // object still lives before the frame.
            Assert.False(doomed == null);

            EngineHost.RunFrame();
            Assert.True(doomed == null);
        }

        [Fact]
        public void QueuedCallsAndDestroysRunWhenTheApplicationQuits()
        {
            EngineHost.Start();
            bool ran = false;
            var doomed = new GameObject("doomed at quit");

            Task.Run(() =>
            {
                PlayerLoopUpdater.MainThreadFunctionCallbacks.QueueMainThreadFunctionCall(() => ran = true);
                PlayerLoopUpdater.MainThreadFunctionCallbacks.QueueMainThreadObjectDestroy(doomed);
            }).Wait();

            // No frame runs between queueing and Quit, so both pieces of queued work can only have
            // run as part of quitting.
            Assert.True(EngineHost.Quit());
            Assert.True(ran);
            Assert.True(doomed == null);
        }

        [Fact]
        public void FrameTimeCheckerRestartsEachFrame()
        {
            EngineHost.Start();
            EngineHost.RunFrame();
            // The 150 ms sleep against a 140 ms bound leaves 10 ms of slack for timer resolution.
            Thread.Sleep(150);
            Assert.True(PlayerLoopUpdater.FrameTimeChecker.MillisecondsSinceLastFrame >= 140);

            EngineHost.RunFrame();
            Assert.True(PlayerLoopUpdater.FrameTimeChecker.MillisecondsSinceLastFrame < 140);
        }
    }
}
