/*
 * Loads a format 0.0.6 container through ScenePreview and checks its bounds, the hidden skeleton
 * object, what one Draw() per frame records in Graphics.Recorded, and the lifetime of the cache
 * entry that previews of one path share. Container holds a plain two-LOD quad, a triangle placed
 * by a matrix track, a strip skinned to the VRM skin, and a GLB whose Chest node has been moved.
 * The expected draws are worked out from the inputs: Shows matches a drawn mesh to an input mesh
 * by its vertices, and Encapsulate rebuilds the expected bounds. The tests dispose previews in
 * various orders and check, through mesh nulls, child counts and GlobalMeshCount, which meshes
 * survive each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Strings;
using UnityEngine;
using Valsafen.Tests.Support;
using Xunit;

namespace Valsafen.Tests
{
    /// <summary>
    /// Issue 7: ScenePreview loads a container's skeleton and LODs without the GameObject tree,
    /// bakes its skinned meshes once, gives Bounds and IsLoaded, draws through Graphics on each
    /// Draw(), and shares one cache entry between previews of the same url, hash and quality.
    /// </summary>
    public class ScenePreviewTests : SceneTest
    {
        /// <summary>
        /// Each view name must match between a node's geometry or instances list and the Add call
        /// that stores its bytes.
        /// </summary>
        private static readonly string QuadView = "n0" + StringTable.Text69();
        private static readonly string QuadFarView = "n0far" + StringTable.Text69();
        private static readonly string TriangleView = "n1" + StringTable.Text69();
        private static readonly string BodyView = "body" + StringTable.Text69();
        private static readonly string MatrixView = "i1" + StringTable.Text671();

        /// <summary>
        /// The plain node's first LOD: a 2 by 2 quad in the z = 0 plane.
        /// </summary>
        private static readonly MeshInput Quad = new MeshInput
        {
            Vertices = new[] { new Vector3(-1f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(-1f, 2f, 0f), new Vector3(1f, 2f, 0f) },
            Triangles = new[] { 0, 2, 1, 1, 2, 3 },
        };

        // The plain node's second LOD, which quality level 0 must not load.
        private static readonly MeshInput QuadFar = new MeshInput
        {
            Vertices = new[] { new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f), new Vector3(-0.5f, 1f, 0f), new Vector3(0.5f, 1f, 0f) },
            Triangles = new[] { 0, 2, 1, 1, 2, 3 },
        };

        /// <summary>
        /// A single triangle, drawn once for each instance matrix.
        /// </summary>
        private static readonly MeshInput Triangle = new MeshInput
        {
            Vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(0.5f, 0f, 0f), new Vector3(0f, 0.5f, 0.25f) },
            Triangles = new[] { 0, 2, 1 },
        };

        // A strip in front of the GLB's spine as bound, each row bound to one joint of skin 0
        // (Hips, Chest, Neck).
        private static readonly MeshInput Body = Strip(1f, 1.25f, 1.45f);

        // The strip as the preview shows it: the container's GLB has Chest (and Neck with it)
        // raised by 0.2 since binding, and the first clip at time 0 leaves Hips at rest.
        private static readonly MeshInput BodyPosed = Strip(1f, 1.45f, 1.65f);

        /// <summary>
        /// Each row adds two vertices at height y. The fixed triangle list joins rows 0-1 and 1-2,
        /// so it fits exactly three rows (six vertices, four triangles). The weights {0,0,2,2,3,3}
        /// put each row's pair on one joint.
        /// </summary>
        private static MeshInput Strip(params float[] rows)
        {
            return new MeshInput
            {
                Vertices = rows.SelectMany(y => new[] { new Vector3(-0.1f, y, 0.1f), new Vector3(0.1f, y, 0.1f) }).ToArray(),
                Triangles = new[] { 0, 2, 1, 1, 2, 3, 2, 4, 3, 3, 4, 5 },
                BoneWeights = new[] { 0, 0, 2, 2, 3, 3 }.Select(b => new BoneWeight { boneIndex0 = b, weight0 = 1f }).ToArray(),
            };
        }

        /// <summary>
        /// Three placements with different offsets, rotations and scales, so each instance matrix
        /// can be told apart in the draw records.
        /// </summary>
        private static readonly Matrix4x4[] Instances =
        {
            Matrix4x4.TRS(new Vector3(3f, 0f, 0f), Quaternion.identity, Vector3.one),
            Matrix4x4.TRS(new Vector3(0f, 1f, -4f), Quaternion.Euler(0f, 90f, 0f), Vector3.one * 2f),
            Matrix4x4.TRS(new Vector3(-2f, 0f, 1f), Quaternion.Euler(30f, 0f, 0f), Vector3.one),
        };

        /// <summary>
        /// Format 0.0.6: a plain node with two LODs, an instanced node, a node skinned to the
        /// VRM model's skin 0, and the VRM model (Chest moved off its bind pose) as the primary
        /// model view.
        /// </summary>
        private string Container()
        {
            // triangleCounts and instanceCounts match the meshes and the three instance matrices.
            // The skinned node names VrmGlbBuilder.Body as its GLB parent.
            var config = new
            {
                version = "0.0.6",
                boundingBox = ContainerWriter.Box(-5f, -1f, -6f, 5f, 4f, 3f),
                children = new object[]
                {
                    new { boundingBox = ContainerWriter.Box(-1f, 0f, 0f, 1f, 2f, 0f), geometry = new[] { QuadView, QuadFarView }, material = new[] { "mat0", "mat0" }, triangleCounts = new[] { 2, 2 } },
                    new { boundingBox = ContainerWriter.Box(-3f, -1f, -6f, 4f, 2f, 2f), geometry = new[] { TriangleView }, material = new[] { "mat1" }, instances = new[] { MatrixView }, triangleCounts = new[] { 1 }, instanceCounts = new[] { Instances.Length } },
                    new { boundingBox = ContainerWriter.Box(-0.1f, 1f, 0.1f, 0.1f, 1.45f, 0.1f), skin = 0, glbParentNode = VrmGlbBuilder.Body, geometry = new[] { BodyView }, material = new[] { "mat2" }, triangleCounts = new[] { 4 } },
                },
                materials = new Dictionary<string, object>
                {
                    ["mat0"] = new { albedo = new { x = 0.8f, y = 0.4f, z = 0.2f, w = 1f } },
                    ["mat1"] = new { albedo = new { x = 0.1f, y = 0.9f, z = 0.3f, w = 1f } },
                    ["mat2"] = new { albedo = new { x = 1f, y = 1f, z = 1f, w = 1f } },
                },
                textures = new object[0],
            };
            return WriteTemp(new ContainerWriter()
                .AddConfig(config)
                .Add(QuadView, MeshEncoder.Encode(Quad, 7, out _))
                .Add(QuadFarView, MeshEncoder.Encode(QuadFar, 7, out _))
                .Add(TriangleView, MeshEncoder.Encode(Triangle, 7, out _))
                .Add(BodyView, MeshEncoder.Encode(Body, 7, out _))
                .Add(MatrixView, MatrixTrackEncoder.Encode(Instances))
                .Add(StringTable.Text673(), VrmGlbBuilder.Build(json => json["nodes"][VrmGlbBuilder.Chest]["translation"] = new JsonArray(0f, 0.35f, 0f)))
                .ToBytes());
        }

        /// <summary>
        /// Places the object in world space, so the owner's localToWorldMatrix carries both the
        /// offset and the rotation.
        /// </summary>
        private Transform Make(string name, Vector3 position, Quaternion rotation)
        {
            Transform transform = Make(name).transform;
            transform.position = position;
            transform.rotation = rotation;
            return transform;
        }

        /// <summary>
        /// Every preview here uses hash "h1" and quality 0. The Assert fails if loading takes
        /// longer than 3000 ms of frames.
        /// </summary>
        private static ScenePreview Load(string path, Transform transform)
        {
            EngineHost.Start();
            var preview = new ScenePreview(path, "h1", transform, 0, CancellationToken.None);
            EngineHost.RunUntil(() => preview.IsLoaded, 3000);
            Assert.True(preview.IsLoaded);
            return preview;
        }

        /// <summary>What the engine was asked to draw by one Draw() in a new frame.</summary>
        private static Graphics.DrawRecord[] DrawFrame(ScenePreview preview)
        {
            EngineHost.RunFrame();
            preview.Draw();
            lock (Graphics.Recorded)
            {
                return Graphics.Recorded.ToArray();
            }
        }

        /// <summary>
        /// Vertex order is not compared, only the count and each vertex lying within 2e-3 of some
        /// input vertex. This lets decoded and baked meshes match despite renumbering.
        /// </summary>
        private static bool Shows(Mesh mesh, MeshInput input)
        {
            return mesh.vertexCount == input.Vertices.Length
                && mesh.vertices.All(v => input.Vertices.Any(e => (e - v).magnitude < 2e-3f));
        }

        private static Graphics.DrawRecord Single(Graphics.DrawRecord[] draws, MeshInput input)
        {
            // Fails unless exactly one draw shows the given mesh.
            return Assert.Single(draws, d => Shows(d.mesh, input));
        }

        private static void Near(Matrix4x4 expected, Matrix4x4 actual)
        {
            // Element-wise matrix comparison within 1e-3, naming the first element that differs.
            for (int i = 0; i < 16; i++)
                Assert.True(Math.Abs(expected[i] - actual[i]) < 1e-3f, $"element {i}: expected {expected[i]}, got {actual[i]}");
        }

        private static void Encapsulate(ref Bounds? bounds, Vector3 point)
        {
            // The first point starts a zero-size box. Starting from a default Bounds would wrongly
            // include the origin.
            if (bounds == null)
            {
                bounds = new Bounds(point, Vector3.zero);
                return;
            }
            Bounds b = bounds.Value;
            b.Encapsulate(point);
            bounds = b;
        }

        /// <summary>The box around the mesh's own box placed by the matrix.</summary>
        private static void Encapsulate(ref Bounds? bounds, MeshInput input, Matrix4x4 matrix)
        {
            var box = new Bounds(input.Vertices[0], Vector3.zero);
            foreach (Vector3 v in input.Vertices)
                box.Encapsulate(v);
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 1, 2 and 4 choose max over min for x, y and z. For example, corner 5 is
                // (max.x, min.y, max.z).
                var p = new Vector3((corner & 1) == 0 ? box.min.x : box.max.x, (corner & 2) == 0 ? box.min.y : box.max.y, (corner & 4) == 0 ? box.min.z : box.max.z);
                Encapsulate(ref bounds, matrix.MultiplyPoint(p));
            }
        }

        [Fact]
        public void Preview_LoadsContainer_GivesBounds_AndDrawsEveryMeshAndInstance()
        {
            // The owner is offset and turned 90° about Y, so draw matrices that left out the
            // owner's transform would fail the checks.
            Transform owner = Make("preview", new Vector3(2f, 0f, 1f), Quaternion.Euler(0f, 90f, 0f));
            ScenePreview preview = Load(Container(), owner);

            // Bounds, in the preview's own space, cover the plain mesh, each instance and the baked
            // skinned mesh.
            Bounds? expected = null;
            // The quad and the posed strip use identity, and each triangle uses its instance
            // matrix. Everything is in the preview's own space.
            Encapsulate(ref expected, Quad, Matrix4x4.identity);
            foreach (Matrix4x4 instance in Instances)
                Encapsulate(ref expected, Triangle, instance);
            Encapsulate(ref expected, BodyPosed, Matrix4x4.identity);
            Assert.True((expected.Value.min - preview.Bounds.min).magnitude < 1e-2f, $"expected {expected.Value.min}, got {preview.Bounds.min}");
            Assert.True((expected.Value.max - preview.Bounds.max).magnitude < 1e-2f, $"expected {expected.Value.max}, got {preview.Bounds.max}");

            // The skeleton sits under one hidden object of the preview's; no node objects are made.
            Transform hidden = Assert.Single(Enumerable.Range(0, owner.childCount).Select(owner.GetChild));
            Assert.Equal(HideFlags.HideAndDontSave, hidden.gameObject.hideFlags);
            Assert.Empty(owner.GetComponentsInChildren<MeshRenderer>());

            Mesh baked = null;
            // Two frames: the second shows the same baked mesh drawn again, not a new bake.
            for (int frame = 0; frame < 2; frame++)
            {
                Graphics.DrawRecord[] draws = DrawFrame(preview);
                // One draw each for the quad, the instanced triangle and the posed strip. The far
                // LOD never appears at quality 0.
                Assert.Equal(3, draws.Length);
                Assert.DoesNotContain(draws, d => Shows(d.mesh, QuadFar));

                Near(owner.localToWorldMatrix, Assert.Single(Single(draws, Quad).matrices));

                Graphics.DrawRecord instanced = Single(draws, Triangle);
                Assert.Equal(Instances.Length, instanced.matrices.Length);
                for (int i = 0; i < Instances.Length; i++)
                    Near(owner.localToWorldMatrix * Instances[i], instanced.matrices[i]);

                // The skinned mesh is drawn as baked once, in the skeleton's pose.
                Assert.DoesNotContain(draws, d => Shows(d.mesh, Body));
                Graphics.DrawRecord body = Single(draws, BodyPosed);
                Near(owner.localToWorldMatrix, Assert.Single(body.matrices));
                // On the second frame, the body mesh must be the same object as on the first.
                Assert.True(baked == null || ReferenceEquals(baked, body.mesh));
                baked = body.mesh;
            }

            preview.Dispose();
        }

        [Fact]
        public void Preview_OfMissingFile_StaysNotLoaded_AndSaysSo()
        {
            EngineHost.Start();
            Transform owner = Make("preview", Vector3.zero, Quaternion.identity);
            string path = TempPath();
            string error = StringTable.Text620() + path;
            // Waits for the exact error line, which is StringTable.Text620() followed by the path.
            bool Logged()
            {
                lock (Debug.Messages)
                    return Debug.Messages.Contains((LogType.Error, error));
            }

            var preview = new ScenePreview(path, "h1", owner, 0, CancellationToken.None);
            Assert.True(EngineHost.RunUntil(Logged, 500));
            // Five more frames let any late load show up before the checks.
            EngineHost.RunFrames(5);

            Assert.False(preview.IsLoaded);
            Assert.Equal(0, owner.childCount);
            Assert.Empty(DrawFrame(preview));
            preview.Dispose();
        }

        [Fact]
        public void Previews_OfOneModel_ShareOneEntry_UntilTheLastIsDisposed()
        {
            string path = Container();
            // The count is taken before either preview exists, so the checks below measure only
            // what these previews add and free.
            int meshesBefore = GlobalMeshCount.Count;
            Transform ownerA = Make("a", Vector3.zero, Quaternion.identity);
            Transform ownerB = Make("b", new Vector3(5f, 0f, 0f), Quaternion.identity);
            ScenePreview a = Load(path, ownerA);
            ScenePreview b = Load(path, ownerB);

            // B loads nothing of its own: it draws A's meshes (three built, one baked).
            Assert.Equal(meshesBefore + 3, GlobalMeshCount.Count);
            Mesh[] meshes = DrawFrame(a).Select(d => d.mesh).ToArray();
            Assert.Equal(meshes, DrawFrame(b).Select(d => d.mesh));
            Assert.Equal(b.Bounds, a.Bounds);
            Transform hidden = ownerA.GetChild(0);

            // After A is disposed and a frame runs, B still draws the very same meshes, and they
            // are alive.
            a.Dispose();
            EngineHost.RunFrame();
            Graphics.DrawRecord[] draws = DrawFrame(b);
            Assert.Equal(meshes, draws.Select(d => d.mesh));
            Assert.All(meshes, m => Assert.True(m != null));

            b.Dispose();
            EngineHost.RunFrame();
            // Once the last preview is disposed and a frame runs, the meshes and the hidden
            // skeleton object are destroyed and the global mesh count is back to its start.
            Assert.All(meshes, m => Assert.True(m == null));
            Assert.True(hidden == null);
            Assert.Equal(0, ownerA.childCount + ownerB.childCount);
            Assert.Equal(meshesBefore, GlobalMeshCount.Count);
            // A disposed preview records no draws.
            Assert.Empty(DrawFrame(b));
        }

        [Fact]
        public void Preview_DisposedTwice_LeavesTheSharedEntryToTheOthers()
        {
            string path = Container();
            ScenePreview a = Load(path, Make("a", Vector3.zero, Quaternion.identity));
            ScenePreview b = Load(path, Make("b", Vector3.zero, Quaternion.identity));
            Mesh[] meshes = DrawFrame(b).Select(d => d.mesh).ToArray();

            a.Dispose();
            // The second Dispose of A must not release B's share of the entry.
            a.Dispose();
            EngineHost.RunFrame();

            Assert.Equal(meshes, DrawFrame(b).Select(d => d.mesh));
            Assert.All(meshes, m => Assert.True(m != null));
            b.Dispose();
        }

        [Fact]
        public void Previews_LoadingTogether_EachFreeWhatTheyHold()
        {
            // Two previews of one model start in the same frame, so both load; a third, made
            // after, joins the entry one of them registered.
            EngineHost.Start();
            string path = Container();
            int meshesBefore = GlobalMeshCount.Count;
            Transform[] owners = Enumerable.Range(0, 3).Select(i => Make("p" + i, Vector3.zero, Quaternion.identity)).ToArray();
            var a = new ScenePreview(path, "h1", owners[0], 0, CancellationToken.None);
            var b = new ScenePreview(path, "h1", owners[1], 0, CancellationToken.None);
            Assert.True(EngineHost.RunUntil(() => a.IsLoaded && b.IsLoaded, 3000));
            ScenePreview c = Load(path, owners[2]);

            Mesh[] meshesA = DrawFrame(a).Select(d => d.mesh).ToArray();
            Mesh[] meshesB = DrawFrame(b).Select(d => d.mesh).ToArray();
            Mesh[] meshesC = DrawFrame(c).Select(d => d.mesh).ToArray();
            // A and B each loaded their own copy, so no mesh appears in both.
            Assert.Empty(meshesA.Intersect(meshesB));
            bool sharesA = meshesC.SequenceEqual(meshesA);
            // C must draw exactly one of the two sets, whichever entry was registered.
            Assert.True(sharesA || meshesC.SequenceEqual(meshesB));
            ScenePreview shared = sharesA ? a : b, lone = sharesA ? b : a;
            Mesh[] loneMeshes = sharesA ? meshesB : meshesA;

            lone.Dispose();
            EngineHost.RunFrame();
            // Disposing the preview that holds an unshared entry frees its meshes at once, while
            // the shared set survives.
            Assert.All(loneMeshes, m => Assert.True(m == null));
            Assert.All(meshesC, m => Assert.True(m != null));

            shared.Dispose();
            EngineHost.RunFrame();
            // C keeps the shared meshes after their loader is disposed, until C itself is
            // disposed.
            Assert.Equal(meshesC, DrawFrame(c).Select(d => d.mesh));
            Assert.All(meshesC, m => Assert.True(m != null));

            c.Dispose();
            EngineHost.RunFrame();
            Assert.All(meshesC, m => Assert.True(m == null));
            Assert.All(owners, o => Assert.Equal(0, o.childCount));
            // The final checks: no owner keeps a child, and the global mesh count is back to where
            // it started.
            Assert.Equal(meshesBefore, GlobalMeshCount.Count);
        }
    }
}
