/*
 * Tests that open model files and read their containers: a path resolves to a local file or a
 * streaming asset, a generated two-node container loads into a StreamedNode tree with LODs, bounds
 * and shared materials, and byte ranges are read from files and from slow streams. Each test
 * writes its input through TempFile, which records the path so that Dispose deletes it after the
 * test. Loading goes through Load, which builds a FileDataSource and a ModelImplementation under
 * the fixed hash, then waits on BackgroundTasks.LoadFromDataSourceAsync with EngineRun.Await. A
 * container is written with the version ContainerWriter.VersionFor(Hash); containers with any
 * other version load with no tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Materials;
using Strings;
using UnityEngine;
using Valsafen.Tests.Support;
using Xunit;

namespace Valsafen.Tests
{
    /// <summary>
    /// Opening a model file and reading its container: the header, the entry table, the
    /// configuration that becomes the StreamedNode tree, and the shared loader behind its views.
    /// </summary>
    public class ContainerTests : IDisposable
    {
        /// <summary>
        /// Model hash given to ModelImplementation in Load; ContainerWriter.VersionFor(Hash) is the
        /// one container version that loads into a tree, as the version test shows.
        /// </summary>
        private const string Hash = "tf-model-hash";
        /// <summary>
        /// Paths written by TempFile. xUnit makes a new instance for each test and calls Dispose
        /// after it, so each test removes only its own files.
        /// </summary>
        private readonly List<string> files = new List<string>();

        public void Dispose()
        {
            foreach (string file in files)
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Writes the bytes under a fresh GUID name in folder, or in the temp folder when folder is
        /// null, and creates the folder first if needed. Tests therefore never collide on a name,
        /// and the path is recorded for Dispose.
        /// </summary>
        private string TempFile(byte[] bytes, string folder = null)
        {
            folder = folder ?? Path.GetTempPath();
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "tf-" + Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(path, bytes);
            files.Add(path);
            return path;
        }

        /// <summary>
        /// Entry name of one LOD mesh: node 1, LOD 0 gives n1l0 followed by a fixed suffix from
        /// StringTable. The same name is used for the entry, the meshes table and the node's
        /// geometry list, so all three match.
        /// </summary>
        private static string MeshName(int node, int lod) => "n" + node + "l" + lod + StringTable.Text69();

        /// <summary>
        /// Root with two nodes, each with two LODs of one material; one texture with one level.
        /// Without the second triangle count, each node's second LOD fails to build.
        /// </summary>
        private static byte[] TwoNodeContainer(string version, bool secondLodCounted = true)
        {
            var writer = new ContainerWriter();
            var meshes = new Dictionary<string, object>();
            var nodes = new List<object>();
            for (int node = 0; node < 2; node++)
            {
                for (int lod = 0; lod < 2; lod++)
                {
                    byte[] mesh = MeshEncoder.Encode(new MeshInput
                    {
                        Vertices = new[] { new Vector3(node, 0f, 0f), new Vector3(node + 1f, 0f, 0f), new Vector3(node, 1f, lod) },
                        Triangles = new[] { 0, 1, 2 },
                    }, 6, out _);
                    // LOD 1 entries are stored compressed and LOD 0 entries uncompressed; the tree
                    // test checks this through IsCompressed.
                    writer.Add(MeshName(node, lod), mesh, compressed: lod == 1);
                    // The meshes table gives a triangleCount of 1, yet the tree test expects each
                    // batch's TriangleCount to come from the node's triangleCounts (40 + node, 10
                    // + node).
                    meshes[MeshName(node, lod)] = new { file = MeshName(node, lod), triangleCount = 1, vramUsage = 100 };
                }
                nodes.Add(new
                {
                    boundingBox = ContainerWriter.Box(node, 0f, 0f, node + 1f, 1f, 1f),
                    geometry = new[] { MeshName(node, 0), MeshName(node, 1) },
                    material = new[] { "mat0", "mat0" },
                    triangleCounts = secondLodCounted ? new[] { 40 + node, 10 + node } : new[] { 40 + node },
                });
            }
            string texture = "tex0" + StringTable.Text261();
            writer.Add(texture, ContainerWriter.SolidPng(2, 2, 255, 0, 0));
            // The config is stored compressed. Its version field is fixed here, while the
            // container version passed to ToBytes decides whether a tree is built.
            writer.AddConfig(new
            {
                version = "0.0.6",
                boundingBox = ContainerWriter.Box(0f, 0f, 0f, 2f, 1f, 1f),
                children = nodes,
                materials = new Dictionary<string, object> { ["mat0"] = new { albedoMap = 0, metalness = 0.25f } },
                textures = new[] { new { index = 0, lods = new[] { new { file = texture, width = 2, height = 2 } } } },
                meshes,
            }, compressed: true);
            return writer.ToBytes(version);
        }

        private static BackgroundTasks.ModelData Load(string path)
        {
            var dataSource = new FileDataSource(path);
            try
            {
                var model = new ModelImplementation(dataSource, Hash, dataSource.ID, CancellationToken.None);
                return EngineRun.Await(() => BackgroundTasks.LoadFromDataSourceAsync(dataSource, model, default, CancellationToken.None));
            }
            finally
            {
                // CleanUp runs in finally, so the file source is released even when the load
                // throws.
                dataSource.CleanUp();
            }
        }

        private static float[] Values(Valsafen.BoundingBox box)
        {
            // Min corner first, then max corner, the order the bounds assertions use.
            return new[] { box.minX, box.minY, box.minZ, box.maxX, box.maxY, box.maxZ };
        }

        [Fact]
        public void OpenDataSourceOpensLocalFileAndStreamingAsset()
        {
            byte[] local = { 1, 2, 3, 4 };
            byte[] bundled = { 9, 8, 7 };
            string localPath = TempFile(local);
            string bundledPath = TempFile(bundled, Application.streamingAssetsPath);
            string bundledName = Path.GetFileName(bundledPath);

            // A full path opens the local file and keeps that path as its ID. A bare name is
            // looked up in streamingAssetsPath and keeps the name as its ID.
            IDataSource localSource = EngineRun.Await(() => StreamingAssetsLoader.OpenDataSourceAsync(localPath, CancellationToken.None));
            IDataSource bundledSource = EngineRun.Await(() => StreamingAssetsLoader.OpenDataSourceAsync(bundledName, CancellationToken.None));
            try
            {
                Assert.Equal(localPath, localSource.ID);
                // Asking for 100 bytes of a 4-byte file gives back just those 4 bytes, so a read
                // stops at the source's end.
                Assert.Equal(local, EngineRun.Await(() => localSource.DownloadRange(0, 100, CancellationToken.None)));
                Assert.Equal(bundledName, bundledSource.ID);
                Assert.Equal(bundled, EngineRun.Await(() => bundledSource.DownloadRange(0, 100, CancellationToken.None)));
            }
            finally
            {
                localSource.CleanUp();
                bundledSource.CleanUp();
            }
        }

        [Fact]
        public void OpenDataSourceFailsOnPathThatIsNeitherFileNorStreamingAsset()
        {
            // A fresh GUID folder that is never created, so the path exists neither as a local
            // file nor as a streaming asset.
            string path = Path.Combine(Path.GetTempPath(), "tf-missing-" + Guid.NewGuid().ToString("N"), "model.bin");

            Exception error = Assert.ThrowsAny<Exception>(() => EngineRun.Await(() => StreamingAssetsLoader.OpenDataSourceAsync(path, CancellationToken.None)));

            // The thrown message and the logged error, which ends with the path, both come from
            // StringTable entries.
            Assert.Equal(StringTable.Text621(), error.Message);
            // Debug.Messages is a shared list, so it is read under its own lock.
            lock (UnityEngine.Debug.Messages)
            {
                Assert.Contains((LogType.Error, StringTable.Text620() + path), UnityEngine.Debug.Messages);
            }
        }

        [Fact]
        public void LoadFromDataSourceBuildsNodeTreeFromConfig()
        {
            string path = TempFile(TwoNodeContainer(ContainerWriter.VersionFor(Hash)));

            BackgroundTasks.ModelData data = Load(path);

            Assert.NotNull(data.RootNode);
            Assert.Equal(2, data.RootNode.children.Count);
            for (int node = 0; node < 2; node++)
            {
                StreamedNode child = data.RootNode.children[node];
                Assert.Equal(node.ToString(), child.NodeName);
                Assert.Same(data.RootNode, child.parent);
                // Mirrored bounds equal the config box, while local bounds are mirrored on X: node
                // 1's X range 1..2 becomes -2..-1, with Y and Z unchanged.
                Assert.Equal(new[] { node, 0f, 0f, node + 1f, 1f, 1f }, Values(child.GetMirroredBounds()));
                Assert.Equal(new[] { -node - 1f, 0f, 0f, -node, 1f, 1f }, Values(child.GetLocalBounds()));
                Assert.Equal(2, child.LodLevels.Count);
                for (int lod = 0; lod < 2; lod++)
                {
                    ModelBatch batch = child.LodLevels[lod];
                    Assert.Equal(MeshName(node, lod), batch.Geometry.GetView().Name);
                    // Each view keeps the compression flag its entry was written with.
                    Assert.Equal(lod == 1, batch.Geometry.GetView().IsCompressed);
                    Assert.Equal(lod == 0 ? 40 + node : 10 + node, batch.TriangleCount);
                    // Each LOD's single part is the very object bound to mat0, so every LOD of
                    // both nodes shares one binding rather than holding a copy.
                    Assert.Same(data.MaterialBindings["mat0"][0], Assert.Single(batch.Parts));
                    // 0.25 is the metalness that the config sets for mat0.
                    Assert.Equal(0.25f, batch.Material.metalness);
                }
            }
        }

        [Fact]
        public void NodeWithAFailedLod_ChoosesABuiltLod_AndReportsTheFailedOneNotRenderable()
        {
            string path = TempFile(TwoNodeContainer(ContainerWriter.VersionFor(Hash), secondLodCounted: false));

            StreamedNode child = Load(path).RootNode.children[0];

            // The uncounted LOD 1 is null, so selection falls back to the built LOD 0, and only
            // LOD 0 is reported renderable.
            Assert.Null(child.LodLevels[1]);
            Assert.Equal(0, child.SelectLodLevel());
            Assert.True(child.IsLodRenderable(0));
            Assert.False(child.IsLodRenderable(1));
        }

        private sealed class FailsOnceLoader : AsyncResourceLoader<string>
        {
            /// <summary>
            /// Counts LoadAsync calls: the first throws an IOException and every later call returns
            /// "loaded".
            /// </summary>
            private int loads;

            protected override async Task<string> LoadAsync(LoadRequest request, CancellationToken ct)
            {
                // Yield makes the method complete asynchronously, so the failure reaches GetAsync
                // through the task instead of being thrown before a task exists.
                await Task.Yield();
                return ++loads == 1 ? throw new IOException("missing") : "loaded";
            }
        }

        [Fact]
        public void ResourceLoader_LoadsAgainAfterAFailedLoad()
        {
            var loader = new FailsOnceLoader();

            // A failed load gives null rather than throwing, and the failure is not kept: the
            // second GetAsync loads again and succeeds.
            Assert.Null(EngineRun.Await(() => loader.GetAsync(null, CancellationToken.None)));
            ReferenceHandle<string> handle = EngineRun.Await(() => loader.GetAsync(null, CancellationToken.None));

            Assert.Equal("loaded", handle?.Value);
            handle.Dispose();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LoadFromDataSourceGivesNoTreeForOtherVersionOrNonContainer(bool container)
        {
            // Any version other than VersionFor(Hash); the assert guards that the two really
            // differ.
            string other = "0123456789abcdef";
            Assert.NotEqual(ContainerWriter.VersionFor(Hash), other);
            // The non-container input is 600 bytes counting 0 to 255 and wrapping back to 0, which
            // is not a valid header.
            string path = TempFile(container ? TwoNodeContainer(other) : Enumerable.Range(0, 600).Select(i => (byte)i).ToArray());

            BackgroundTasks.ModelData data = Load(path);

            Assert.Null(data.RootNode);
            // A container of the wrong version still gives its header, so its version can be read.
            // Bytes that are not a container give no header version.
            Assert.Equal(container ? other : null, data.Header?.Version);
        }

        [Fact]
        public void DownloadRangeReturnsRequestedRange()
        {
            byte[] bytes = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            var source = new FileDataSource(TempFile(bytes));
            try
            {
                // The second call asks for 50 bytes at offset 280 of a 300-byte file and gets only
                // the last 20.
                Assert.Equal(bytes.Skip(100).Take(50), EngineRun.Await(() => source.DownloadRange(100, 50, CancellationToken.None)));
                Assert.Equal(bytes.Skip(280), EngineRun.Await(() => source.DownloadRange(280, 50, CancellationToken.None)));
            }
            finally
            {
                source.CleanUp();
            }

            // A stream that gives at most 7 bytes a read is read on until the range is full.
            var trickle = new Streaming.StreamDataSource(new TrickleStream(bytes));
            // At 7 bytes a read, 50 bytes take eight reads: seven full reads reach 49 bytes and an
            // eighth supplies the last byte.
            Assert.Equal(bytes.Skip(100).Take(50), EngineRun.Await(() => trickle.DownloadRange(100, 50, CancellationToken.None)));
        }

        private sealed class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] bytes) : base(bytes)
            {
            }

            public override System.Threading.Tasks.Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                // Caps every byte-array ReadAsync at 7 bytes, whatever count the caller asks for.
                return base.ReadAsync(buffer, offset, Math.Min(count, 7), cancellationToken);
            }
        }
    }
}
