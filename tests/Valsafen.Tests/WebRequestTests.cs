/*
 * Tests WebRequestService and WebDataSource against a LocalHttpServer, with range requests built
 * as the streaming loader builds them and each task awaited by running engine frames.
 * RunningService starts the engine host, builds a service over the requested number of
 * UnityWebRequestHttpProvider instances and starts its queue loop before any request is sent;
 * disposing it cancels the loop, runs frames until the loop ends, then disposes the service. The
 * tests cover ranged reads, concurrency across providers, retries, cancellation, a server that
 * ignores the project's range header, VRMA download through a bridge and fetching a collider mesh.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Strings;
using UnityEngine;
using Valsafen.Tests.Support;
using Xunit;

namespace Valsafen.Tests
{
    /// <summary>
    /// Issue 8: web requests against a local HTTP server. The project asks for a range with the
    /// header StringTable.Text623() and the value StringTable.Text624(); a server made with those
    /// honours it, a default server (standard range header only) ignores it as a real server does.
    /// </summary>
    public class WebRequestTests
    {
        private static byte[] MakeFile(int length)
        {
            // The i >> 8 term shifts the pattern every 256 bytes, so bytes 256 apart differ (byte
            // 0 is 0, byte 256 is 1) and a range cut at the wrong offset fails the comparison.
            return Enumerable.Range(0, length).Select(i => (byte)(i * 31 + (i >> 8))).ToArray();
        }

        private static byte[] Part(byte[] data, long first, long count)
        {
            // Expected slice, counted in bytes from first; the int casts suffice for these file
            // sizes.
            return data.Skip((int)first).Take((int)count).ToArray();
        }

        private static LocalHttpServer ProjectRangeServer()
        {
            // A server made with the project's header name and value format answers ranged
            // requests with 206 and the slice.
            return new LocalHttpServer(StringTable.Text623(), StringTable.Text624());
        }

        /// <summary>
        /// Runs up to maxFrames engine frames until the task completes and returns its result.
        /// </summary>
        private static T Await<T>(Task<T> task, int maxFrames = 30000)
        {
            return EngineRun.Await(task, maxFrames);
        }

        // The request StreamingAssetsLoader.DownloadRangeFromRequest sends.
        private static WebRequestInfo RangeRequest(string url, long first, long last, bool skipRetries = false)
        {
            // first and last are inclusive: 1000 to 1499 asks for 500 bytes. The same bounds go
            // into the range header and XRGWebRequestInfo, with a second header pair beside the
            // range.
            return new WebRequestInfo
            {
                Url = url,
                Method = WebRequestInfo.MethodEnum.GET,
                SkipRetries = skipRetries,
                XRGWebRequestInfo = new XRGWebRequestInfo { isXRGRequest = true, StartPosition = first, EndPosition = last },
                Headers = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>(StringTable.Text623(), string.Format(StringTable.Text624(), first, last)),
                    new KeyValuePair<string, string>(StringTable.Text738(), StringTable.Text739())
                }
            };
        }

        /// <summary>
        /// A WebRequestService with its queue running on the main thread, as StreamingAssetsLoader
        /// sets it up; Dispose stops the queue and the service.
        /// </summary>
        private sealed class RunningService : IDisposable
        {
            private readonly CancellationTokenSource stop = new CancellationTokenSource();
            private readonly Task queue;
            public readonly WebRequestService Service;

            public RunningService(int providers)
            {
                EngineHost.Start();
                Service = new WebRequestService(Enumerable.Range(0, providers).Select(_ => (IHttpProvider)new UnityWebRequestHttpProvider()).ToList());
                // Kept so Dispose can wait for the loop to end after cancelling it.
                queue = Service.ProcessWebRequestQueue(stop.Token);
            }

            public void Dispose()
            {
                stop.Cancel();
                // The loop runs on the main thread's frames, so frames must run for it to see the
                // cancellation and finish; the wait is bounded.
                EngineHost.RunUntil(() => queue.IsCompleted, 10000);
                Service.Dispose();
            }
        }

        [Fact]
        public void SendRequestAsync_FetchesAByteRangeThroughTheHttpProvider()
        {
            byte[] file = MakeFile(3000);
            using var server = ProjectRangeServer();
            string url = server.Serve("model.bin", file);
            using var running = new RunningService(4);

            // Bytes 1000–1499 of the 3000-byte file.
            WebRequestResponse response = Await(running.Service.SendRequestAsync(RangeRequest(url, 1000, 1499), CancellationToken.None));

            Assert.True(response.success);
            Assert.Equal(HttpStatusCode.PartialContent, response.statusCode);
            Assert.Equal(Part(file, 1000, 500), response.attachment);
            // Exactly one GET reached the server, so a successful read is not retried.
            LocalHttpServer.Request seen = Assert.Single(server.Requests);
            Assert.Equal("GET", seen.Method);
        }

        [Fact]
        public void SendRequestAsync_RequestsQueuedWhileOthersRunStartOnIdleProviders()
        {
            byte[] file = MakeFile(4000);
            using var server = ProjectRangeServer();
            // Each answer is delayed one second, keeping the first request in flight while the
            // others are queued.
            string url = server.Serve("slow.bin", file, TimeSpan.FromSeconds(1));
            using var running = new RunningService(4);

            var first = running.Service.SendRequestAsync(RangeRequest(url, 0, 999), CancellationToken.None);
            // Waits until the first request has reached the server, so the three below queue while
            // it is still running.
            Assert.True(EngineHost.RunUntil(() => server.Requests.Count == 1, 20000));
            var later = new[] { 1000, 2000, 3000 }
                .Select(start => running.Service.SendRequestAsync(RangeRequest(url, start, start + 999), CancellationToken.None))
                .ToArray();
            // First is put at the front, so responses[i] holds bytes i*1000 to i*1000+999.
            WebRequestResponse[] responses = Await(Task.WhenAll(later.Prepend(first)));

            for (int i = 0; i < 4; i++)
            {
                Assert.True(responses[i].success);
                Assert.Equal(Part(file, i * 1000, 1000), responses[i].attachment);
            }
            // The three later requests went out while the first was still being answered.
            Assert.Equal(4, server.MaxConcurrentRequests);
        }

        [Fact]
        public void SendRequestAsync_FailuresAreRetriedThenReported()
        {
            using var server = ProjectRangeServer();
            server.Serve("empty.bin", Array.Empty<byte>());
            using var running = new RunningService(2);

            // missing.bin is not served, so it fails with 404; the server's count below shows
            // three attempts in total.
            WebRequestResponse missing = Await(running.Service.SendRequestAsync(RangeRequest(server.BaseUrl + "missing.bin", 0, 99), CancellationToken.None));
            // With SkipRetries the failure is reported after its single attempt.
            WebRequestResponse missingOnce = Await(running.Service.SendRequestAsync(RangeRequest(server.BaseUrl + "missing-once.bin", 0, 99, skipRetries: true), CancellationToken.None));
            // A ranged read that comes back empty is retried on its own budget.
            var emptyRequest = new WebRequestInfo
            {
                Url = server.BaseUrl + "empty.bin",
                Method = WebRequestInfo.MethodEnum.GET,
                XRGWebRequestInfo = new XRGWebRequestInfo { isXRGRequest = true, StartPosition = 0, EndPosition = 99 }
            };
            // This request carries no range header; the empty file makes the ranged read come back
            // with no bytes.
            WebRequestResponse empty = Await(running.Service.SendRequestAsync(emptyRequest, CancellationToken.None));

            Assert.False(missing.success);
            Assert.Equal((HttpStatusCode)404, missing.statusCode);
            Assert.Equal(3, server.Requests.Count(r => r.Path == "/missing.bin"));
            Assert.False(missingOnce.success);
            Assert.Equal(1, server.Requests.Count(r => r.Path == "/missing-once.bin"));
            Assert.False(empty.success);
            Assert.Equal(HttpStatusCode.VALSAFEN_EMPTY_RESPONSE_SUSPECTED, empty.statusCode);
            // Two attempts: the empty answer is retried once before it is reported as a suspected
            // empty response.
            Assert.Equal(2, server.Requests.Count(r => r.Path == "/empty.bin"));
        }

        [Fact]
        public void SendRequestAsync_CancelWhileWaitingForTheServerAbortsAndFreesTheProvider()
        {
            byte[] file = MakeFile(100);
            using var server = ProjectRangeServer();
            // A five-second delay keeps the single provider busy on this request until it is
            // cancelled.
            string slowUrl = server.Serve("slow.bin", file, TimeSpan.FromSeconds(5));
            string fastUrl = server.Serve("fast.bin", file);
            using var running = new RunningService(1);
            using var cancel = new CancellationTokenSource();

            Task<WebRequestResponse> slow = running.Service.SendRequestAsync(RangeRequest(slowUrl, 0, 49), cancel.Token);
            // Cancelled only once the server has the request, so the cancellation hits a request
            // already waiting for its answer.
            Assert.True(EngineHost.RunUntil(() => server.Requests.Count == 1, 20000));
            var clock = Stopwatch.StartNew();
            cancel.Cancel();
            // Queued behind the cancelled one; it can only run once the single provider is freed.
            WebRequestResponse fast = Await(running.Service.SendRequestAsync(RangeRequest(fastUrl, 0, 49), CancellationToken.None));

            Assert.True(slow.IsCanceled);
            Assert.True(fast.success);
            // Under 3 s, less than the 5 s delay, so the provider was released without waiting for
            // the slow answer.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(3), "the only provider waited for the cancelled request: " + clock.Elapsed);
        }

        /// <summary>Holds what is posted to it until the test runs it.</summary>
        private sealed class HeldContext : SynchronizationContext
        {
            /// <summary>
            /// Callbacks collect here and run only when the test takes and invokes them, which lets
            /// it order the loop's steps.
            /// </summary>
            public readonly BlockingCollection<Action> Posted = new BlockingCollection<Action>();
            public override void Post(SendOrPostCallback d, object state) => Posted.Add(() => d(state));
        }

        [Fact]
        public void ProcessWebRequestQueue_StoppedBetweenPasses_CancelsTheRequestsNeverSent()
        {
            // No provider, so the request stays queued. The loop's idle pause has ended when the
            // queue is stopped, so the loop ends through its condition.
            var service = new WebRequestService(new IHttpProvider[0]);
            using var stop = new CancellationTokenSource();
            var context = new HeldContext();
            SynchronizationContext previous = SynchronizationContext.Current;
            // Installed before the loop starts so the loop's continuations are posted here instead
            // of running on their own.
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                // Not awaited: the loop advances only as the test runs the callbacks posted to the
                // context.
                service.ProcessWebRequestQueue(stop.Token);
                Task<WebRequestResponse> waiting = service.SendRequestAsync(RangeRequest("http://localhost/none.bin", 0, 9), CancellationToken.None);
                // The first posted callback is taken as the end of the loop's idle pause, held
                // until the stop is cancelled.
                Assert.True(context.Posted.TryTake(out Action pauseEnded, 5000));
                stop.Cancel();
                // Resumed after cancellation, so the loop finds the stop at its condition check.
                pauseEnded();
                // Runs posted callbacks until the request completes or nothing is posted for two
                // seconds.
                while (!waiting.IsCompleted && context.Posted.TryTake(out Action next, 2000))
                    next();

                Assert.True(waiting.IsCanceled);
            }
            finally
            {
                // Restores the thread's previous context so later code on this thread does not
                // post into HeldContext.
                SynchronizationContext.SetSynchronizationContext(previous);
                service.Dispose();
            }
        }

        [Fact]
        public void WebDataSource_DownloadRange_ReturnsTheRequestedRange()
        {
            byte[] file = MakeFile(3000);
            using var server = ProjectRangeServer();
            string url = server.Serve("model.bin", file);
            using var running = new RunningService(4);
            // As StreamingAssetsLoader.DownloadRangeOnInstance makes it: no bytes in memory yet.
            var source = new WebDataSource(url, running.Service, null);

            // 500 bytes from offset 1000; with no bytes held the source must fetch them.
            byte[] data = Await(source.DownloadRange(1000, 500, CancellationToken.None));

            Assert.Equal(Part(file, 1000, 500), data);
            // One request answered 206, so the server sent only the range.
            Assert.Equal(206, Assert.Single(server.Requests).Status);
        }

        [Fact]
        public void WebDataSource_ServerIgnoringTheRangeHeader_CutsTheRangeFromTheWholeFileAndKeepsIt()
        {
            // A source as StreamingAssetsLoader.OpenDataSourceAsync makes it for a file larger than
            // its 16 MiB opening read; the server knows only the standard range header.
            const int opening = 16 * 1024 * 1024;
            // 4096 bytes longer than the opening read, so some reads need data the source does not
            // hold.
            byte[] file = MakeFile(opening + 4096);
            // Default server: it ignores the project's range header and answers with the whole
            // file.
            using var server = new LocalHttpServer();
            string url = server.Serve("big.bin", file);
            using var running = new RunningService(4);
            var source = new WebDataSource(url, running.Service, Part(file, 0, opening));

            // Spans the boundary: the first 96 bytes are held, the other 96 lie beyond them.
            byte[] across = Await(source.DownloadRange(opening - 96, 192, CancellationToken.None));
            // Served from the whole file kept after the first download, with no second request.
            byte[] after = Await(source.DownloadRange(opening + 1000, 100, CancellationToken.None));

            Assert.Equal(Part(file, opening - 96, 192), across);
            Assert.Equal(Part(file, opening + 1000, 100), after);
            // One request answered 200 for both reads, showing the full file was kept and each
            // range cut from it.
            Assert.Equal(200, Assert.Single(server.Requests).Status);
        }

        [Fact]
        public void WebDataSource_RangePastTheEndIsEmpty_MissingFileThrows()
        {
            using var server = ProjectRangeServer();
            string url = server.Serve("model.bin", MakeFile(3000));
            using var running = new RunningService(2);

            // 5000 is past the 3000-byte file, so the read yields an empty array rather than
            // failing.
            byte[] past = Await(new WebDataSource(url, running.Service, null).DownloadRange(5000, 100, CancellationToken.None));
            Task<byte[]> missing = new WebDataSource(server.BaseUrl + "missing.bin", running.Service, null).DownloadRange(0, 100, CancellationToken.None);
            // Runs frames until completion instead of awaiting, so the fault can be inspected
            // rather than thrown.
            EngineHost.RunUntil(() => missing.IsCompleted, 30000);

            Assert.Empty(past);
            // Task.Exception is an AggregateException; the HttpRequestException is its inner
            // exception.
            Assert.IsType<HttpRequestException>(missing.Exception?.InnerException);
        }

        private sealed class RecordingAnimationBridge : IUniVrmAnimationBridge
        {
            /// <summary>
            /// The bytes the controller handed to LoadFromBytesAsync; Unload clears it.
            /// </summary>
            public byte[] Loaded;

            public bool IsInitialized => true;
            public bool IsLoaded => Loaded != null;
            public float GetDuration() => 1f;

            public Task<bool> LoadFromBytesAsync(byte[] vrmaBytes, CancellationToken ct)
            {
                Loaded = vrmaBytes;
                return Task.FromResult(true);
            }

            public void Play() { }
            public void Stop() { }
            public void Pause() { }
            public void Resume() { }
            public void SetLoop(bool loop) { }
            public void SetSpeed(float speed) { }
            public void SetBlendWeight(float weight) { }
            public void Unload() => Loaded = null;
        }

        private sealed class RecordingBridge : IUniVrmBridge
        {
            /// <summary>
            /// The only bridge this add-on creates, so the controller's load goes through it and
            /// the test can read what it received.
            /// </summary>
            public readonly RecordingAnimationBridge Animation = new RecordingAnimationBridge();

            public bool IsAvailable => true;
            public IUniVrmLookAtBridge CreateLookAtBridge(VrmInstance vrmInstance, MonoBehaviour owner) => null;
            public IUniVrmExpressionBridge CreateExpressionBridge(VrmInstance vrmInstance, MonoBehaviour owner) => null;
            public IUniVrmSpringBoneBridge CreateSpringBoneBridge(VrmInstance vrmInstance, MonoBehaviour owner) => null;
            public IUniVrmHumanoidBridge CreateHumanoidBridge(VrmInstance vrmInstance, MonoBehaviour owner) => null;
            public IUniVrmAnimationBridge CreateAnimationBridge(VrmInstance vrmInstance, MonoBehaviour owner) => Animation;
            public IUniVrmConstraintBridge CreateConstraintBridge(VrmInstance vrmInstance, MonoBehaviour owner) => null;
            public void SetControlRigEnabled(bool enabled, MonoBehaviour owner) { }
        }

        [Fact]
        public void VrmaController_LoadFromUrlAsync_HandsTheDownloadedBytesToTheAnimationBridge()
        {
            byte[] vrma = MakeFile(700);
            using var server = new LocalHttpServer();
            string url = server.Serve("dance.vrma", vrma);
            // Saved so the finally block restores the registry as it was before this test.
            IUniVrmBridge previous = UniVrmBridgeRegistry.GetBridge();
            var bridge = new RecordingBridge();
            UniVrmBridgeRegistry.Register(bridge);
            var gameObject = new GameObject();
            try
            {
                EngineHost.Start();
                var controller = gameObject.AddComponent<VrmaController>();
                // Empty VRM data and no nodes suffice, as the controller only passes the
                // downloaded bytes to the bridge.
                controller.Initialize(new VrmInstance(new VrmGltfParser.VrmData(), new Transform[0]));

                // VrmaController polls its request once a frame, so frames run without waiting:
                // the budget covers a first request that waits for a thread-pool thread.
                bool loaded = Await(controller.LoadFromUrlAsync(url), 3000000);
                // Read before the second load, which fails and may unload the clip, clearing
                // Loaded.
                byte[] afterLoad = bridge.Animation.Loaded;
                bool missing = Await(controller.LoadFromUrlAsync(server.BaseUrl + "missing.vrma"));

                Assert.True(loaded);
                Assert.Equal(vrma, afterLoad);
                // A 404 download makes the load return false.
                Assert.False(missing);
            }
            finally
            {
                UnityEngine.Object.Destroy(gameObject);
                UniVrmBridgeRegistry.Register(previous);
            }
        }

        [Fact]
        public void FetchColliderMesh_ReturnsTheEncodedMesh_AFailedUrlGivesItsError()
        {
            var input = new MeshInput
            {
                Vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(1f, 2f, 0f), new Vector3(0f, 2f, 0.5f) },
                Triangles = new[] { 0, 1, 2, 0, 2, 3 }
            };
            using var server = new LocalHttpServer();
            // Served as the encoder's output for the four-vertex, two-triangle input.
            string url = server.Serve("collider.bin", MeshEncoder.Encode(input, 7, out _));

            Mesh mesh = Await(ModelImplementation.FetchColliderMesh(url));
            Task<Mesh> failed = ModelImplementation.FetchColliderMesh(server.BaseUrl + "missing.bin");
            // Runs frames until completion so the fault is inspected, not thrown.
            EngineHost.RunUntil(() => failed.IsCompleted, 30000);

            Assert.Equal(4, mesh.vertices.Length);
            Assert.Equal(input.Triangles.Length, mesh.triangles.Length);
            // Corners are compared through each mesh's own triangle indices, so the decoded vertex
            // order need not match the input's; each corner must lie within 0.001.
            for (int i = 0; i < input.Triangles.Length; i++)
            {
                Vector3 expected = input.Vertices[input.Triangles[i]];
                Vector3 actual = mesh.vertices[mesh.triangles[i]];
                Assert.True((expected - actual).magnitude < 1e-3f, "corner " + i + ": " + actual + " instead of " + expected);
            }
            var error = Assert.IsType<HttpRequestException>(failed.Exception?.InnerException);
            // The error message carries the 404 status the server returned.
            Assert.Contains("404", error.Message);
        }
    }
}
