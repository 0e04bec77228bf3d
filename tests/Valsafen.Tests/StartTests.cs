/*
 * Tests loading a generated container into a scene through the test host. BuildContainer assembles
 * a container with a plain quad node, an instanced triangle node, two materials and a 2x2 texture.
 * WriteTemp and LoadController then load it, and the tests inspect the child objects, meshes,
 * materials and recorded draw calls that result. Near and AssertMesh compare loaded data within
 * tolerances, and AssertMesh maps mesh vertices back to the input through the order MeshEncoder
 * reports. Some tests read GlobalMeshCount before and after, running a frame first, to show that a
 * failed load or a discard leaves no meshes behind. The last test runs the example program as a
 * separate dotnet process and checks what it prints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Materials;
using Strings;
using UnityEngine;
using Valsafen.Tests.Support;
using Xunit;

namespace Valsafen.Tests
{
    /// <summary>
    /// Issue 4: a GameObject with StreamControllerImplementation streams a container into the
    /// scene (plain and instanced nodes, their meshes and materials), draws the instances, follows
    /// a camera change and is discarded.
    /// </summary>
    public class StartTests : SceneTest
    {
        /// <summary>
        /// View names are a per-node prefix plus a suffix from the string table. The same string
        /// goes into the config and into ContainerWriter.Add, so the loader finds each node's bytes
        /// by that name.
        /// </summary>
        private static readonly string MeshView0 = "n0" + StringTable.Text69();
        private static readonly string MeshView1 = "n1" + StringTable.Text69();
        /// <summary>
        /// The instance matrices of node 1, stored as a MatrixTrackEncoder stream and named by the
        /// node's instances array.
        /// </summary>
        private static readonly string MatrixView1 = "i1" + StringTable.Text671();
        /// <summary>
        /// The texture's only LOD file. textures[0] in the config names it, and mat0 reaches it
        /// through albedoMap 0.
        /// </summary>
        private static readonly string TextureView0 = "t0" + StringTable.Text261();

        // A quad facing -Z (the plain node) and a triangle (the instanced node), in Unity space.
        private static readonly MeshInput Quad = new MeshInput
        {
            Vertices = new[] { new Vector3(-1f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(-1f, 2f, 0f), new Vector3(1f, 2f, 0f) },
            Normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back },
            Uvs = new List<Vector2[]> { new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) } },
            Triangles = new[] { 0, 2, 1, 1, 2, 3 },
        };

        private static readonly MeshInput Triangle = new MeshInput
        {
            Vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(0.5f, 0f, 0f), new Vector3(0f, 0.5f, 0.25f) },
            Normals = new[] { Vector3.up, Vector3.up, Vector3.right },
            Uvs = new List<Vector2[]> { new[] { new Vector2(0.25f, 0.5f), new Vector2(0.75f, 0.5f), new Vector2(0.5f, 1f) } },
            Triangles = new[] { 0, 2, 1 },
        };

        /// <summary>
        /// The albedo of mat0. The loaded material is expected to hold the gamma-space form of this
        /// value.
        /// </summary>
        private static readonly Color Albedo = new Color(0.8f, 0.4f, 0.2f, 1f);

        /// <summary>
        /// Instance i is moved to (i*0.5, 0, -(i%7)), turned i*10 degrees about Y and scaled by 1 +
        /// i%3. For example, i = 8 gives position (4, 0, -1), 80 degrees and scale 3. Neighbouring
        /// matrices differ, so a swapped or dropped instance shows up.
        /// </summary>
        private static Matrix4x4[] Instances(int count)
        {
            return Enumerable.Range(0, count)
                .Select(i => Matrix4x4.TRS(new Vector3(i * 0.5f, 0f, -(i % 7)), Quaternion.Euler(0f, i * 10f, 0f), Vector3.one * (1f + i % 3)))
                .ToArray();
        }

        /// <summary>
        /// A container of format 0.0.6: a plain node (the quad, with one material whose albedo
        /// map is a 2x2 PNG) and an instanced node (the triangle at each matrix); with a GLB,
        /// also the primary model view (a VRM model).
        /// </summary>
        internal static byte[] BuildContainer(Matrix4x4[] instances, byte[] vrmGlb = null, byte[] quadMesh = null)
        {
            // The anonymous objects serialise to the config JSON, and their property names are the
            // keys the loader reads. Renaming a property changes the file.
            var config = new
            {
                version = "0.0.6",
                boundingBox = ContainerWriter.Box(-1f, 0f, -7f, 400f, 4f, 1f),
                children = new object[]
                {
                    new
                    {
                        boundingBox = ContainerWriter.Box(-1f, 0f, 0f, 1f, 2f, 0f),
                        geometry = new[] { MeshView0 },
                        material = new[] { "mat0" },
                        triangleCounts = new[] { 2 },
                    },
                    new
                    {
                        boundingBox = ContainerWriter.Box(-400f, 0f, -7f, 0f, 4f, 1f),
                        geometry = new[] { MeshView1 },
                        material = new[] { "mat1" },
                        instances = new[] { MatrixView1 },
                        triangleCounts = new[] { 1 },
                        instanceCounts = new[] { instances.Length },
                    },
                },
                materials = new Dictionary<string, object>
                {
                    ["mat0"] = new { albedo = new { x = Albedo.r, y = Albedo.g, z = Albedo.b, w = Albedo.a }, albedoMap = 0, metalness = 0.25f, roughness = 0.75f },
                    ["mat1"] = new { albedo = new { x = 0.1f, y = 0.9f, z = 0.3f, w = 1f } },
                },
                textures = new[] { new { index = 0, lods = new[] { new { file = TextureView0, width = 2, height = 2 } } } },
            };
            // A non-null quadMesh replaces the quad's encoded bytes, so a test can put a broken
            // mesh view into an otherwise valid container.
            var writer = new ContainerWriter()
                .AddConfig(config)
                .Add(MeshView0, quadMesh ?? MeshEncoder.Encode(Quad, 7, out _))
                .Add(MeshView1, MeshEncoder.Encode(Triangle, 7, out _))
                .Add(MatrixView1, MatrixTrackEncoder.Encode(instances))
                .Add(TextureView0, ContainerWriter.SolidPng(2, 2, 255, 128, 0));
            if (vrmGlb != null)
            {
                // The VRM model view is added only when a GLB is given. The other tests therefore
                // load containers without one.
                writer.Add(StringTable.Text673(), vrmGlb);
            }
            return writer.ToBytes();
        }

        private static void Near(Vector3 expected, Vector3 actual, float tolerance)
        {
            Assert.True((expected - actual).magnitude <= tolerance, $"expected {expected}, got {actual}");
        }

        /// <summary>
        /// Walks all 16 elements through Matrix4x4's flat indexer and requires each to be within
        /// 1e-3.
        /// </summary>
        private static void Near(Matrix4x4 expected, Matrix4x4 actual)
        {
            for (int i = 0; i < 16; i++)
            {
                Assert.True(Math.Abs(expected[i] - actual[i]) < 1e-3f, $"element {i}: expected {expected[i]}, got {actual[i]}");
            }
        }

        /// <summary>
        /// Checks vertex count, triangle order and each vertex's position, normal and first UV set
        /// against the input. Normals get a looser tolerance than positions and UVs.
        /// </summary>
        private static void AssertMesh(MeshInput input, Mesh mesh)
        {
            // The format lists vertices in first use; order[i] is the input vertex at position i.
            MeshEncoder.Encode(input, 7, out int[] order);
            Assert.Equal(input.Vertices.Length, mesh.vertexCount);
            // mesh.triangles holds indices into the loaded vertex order. Mapping each through
            // order turns them back into input indices, so equality shows the same triangles in
            // the same order and winding.
            Assert.Equal(input.Triangles, mesh.triangles.Select(i => order[i]));
            for (int i = 0; i < order.Length; i++)
            {
                Near(input.Vertices[order[i]], mesh.vertices[i], 1e-3f);
                Near(input.Normals[order[i]], mesh.normals[i], 0.02f);
                Near(input.Uvs[0][order[i]], mesh.uv[i], 1e-3f);
            }
        }

        [Fact]
        public void Controller_LoadsContainer_BuildsNodesWithMeshesAndMaterials()
        {
            Matrix4x4[] instances = Instances(3);
            // Three instances keep the instanced node within one draw group; the config's
            // instanceCounts follows instances.Length.
            Loaded loaded = LoadController(WriteTemp(BuildContainer(instances)));

            Assert.Null(loaded.Failure);
            Assert.True(loaded.Succeeded);
            Transform root = loaded.Controller.transform;

            // Only the plain node gets a MeshFilter and a MeshRenderer. Both must sit on one
            // GameObject directly under the controller.
            MeshFilter filter = Assert.Single(root.GetComponentsInChildren<MeshFilter>());
            MeshRenderer renderer = Assert.Single(root.GetComponentsInChildren<MeshRenderer>());
            Assert.Same(filter.gameObject, renderer.gameObject);
            Assert.Same(root, filter.transform.parent);
            AssertMesh(Quad, filter.sharedMesh);

            Material material = renderer.sharedMaterial;
            Color albedo = material.GetColor(StringTable.Text74());
            // Only r, g and b are compared, against the gamma-space form of the config's albedo.
            Color expected = Albedo.gamma;
            Assert.True(Math.Abs(albedo.r - expected.r) < 1e-4f && Math.Abs(albedo.g - expected.g) < 1e-4f && Math.Abs(albedo.b - expected.b) < 1e-4f, albedo.ToString());
            var texture = Assert.IsType<Texture2D>(material.GetTexture(StringTable.Text106()));
            Assert.Equal(2, texture.width);
            Color32 pixel = texture.GetPixels32()[0];
            // The first pixel must carry the colour SolidPng wrote for the texture view.
            Assert.Equal((255, 128, 0), (pixel.r, pixel.g, pixel.b));

            InstancedMeshRenderer instanced = Assert.Single(root.GetComponentsInChildren<InstancedMeshRenderer>());
            Assert.Same(root, instanced.transform.parent);
            // The instanced node must draw through InstancedMeshRenderer alone, with no
            // MeshRenderer on the same object.
            Assert.Null(instanced.GetComponent<MeshRenderer>());
            AssertMesh(Triangle, instanced.mesh);
            Assert.Equal(instances.Length, instanced.instances.Length);
            for (int i = 0; i < instances.Length; i++)
            {
                Near(instances[i], instanced.instances[i]);
            }
            Color tint = instanced.material.GetColor(StringTable.Text74());
            // Only the green channel of mat1's tint is checked, in gamma space. The material must
            // also have GPU instancing enabled.
            Assert.True(Math.Abs(tint.g - new Color(0.1f, 0.9f, 0.3f).gamma.g) < 1e-4f, tint.ToString());
            Assert.True(instanced.material.enableInstancing);
        }

        [Fact]
        public void Controller_FirstLodOfANode_IsFinerNearTheCamera_CoarserFarAway()
        {
            // One node, LOD 0 the quad (2 triangles), LOD 1 the triangle; surface radius 2.
            var config = new
            {
                version = "0.0.6",
                boundingBox = ContainerWriter.Box(-1f, 0f, 0f, 1f, 2f, 0f),
                children = new[]
                {
                    new
                    {
                        boundingBox = ContainerWriter.Box(-1f, 0f, 0f, 1f, 2f, 0f),
                        surfaceArea = 4d,
                        geometry = new[] { MeshView0, MeshView1 },
                        material = new[] { "mat0", "mat0" },
                        triangleCounts = new[] { 2, 1 },
                    },
                },
                materials = new Dictionary<string, object> { ["mat0"] = new { albedo = new { x = 1f, y = 1f, z = 1f, w = 1f } } },
                textures = new object[0],
            };
            string path = WriteTemp(new ContainerWriter().AddConfig(config)
                .Add(MeshView0, MeshEncoder.Encode(Quad, 7, out _))
                .Add(MeshView1, MeshEncoder.Encode(Triangle, 7, out _))
                .ToBytes());

            // At quality 4 the metric 2 / 3 picks LOD 0 and 2 / 100 picks LOD 1.
            foreach ((float distance, int vertices) in new[] { (3f, Quad.Vertices.Length), (100f, Triangle.Vertices.Length) })
            {
                // Each pass loads the same file anew. The callback passed to LoadController places
                // the main camera at height 1 on the Z axis, at the given distance in front of the
                // node's face.
                Loaded loaded = LoadController(path, c => Camera.main.transform.position = new Vector3(0f, 1f, -distance));
                Assert.True(loaded.Succeeded, distance + " " + loaded.Failure);
                Assert.Equal(4d, loaded.Controller.Model.Quality);
                MeshFilter filter = Assert.Single(loaded.Controller.GetComponentsInChildren<MeshFilter>());
                // The vertex count shows which LOD was chosen: 4 means the quad, 3 means the
                // triangle.
                Assert.Equal(vertices, filter.sharedMesh.vertexCount);
            }
        }

        [Theory]
        [InlineData("missing")]
        [InlineData("not a container")]
        [InlineData("broken mesh view")]
        public void Controller_MissingOrBrokenFile_RaisesOnLoadFail(string fault)
        {
            // Meshes are counted before the load so the test can show that the failed load leaves
            // none behind.
            int meshesBefore = GlobalMeshCount.Count;
            byte[] garbage = new byte[4096];
            // Seed 4 makes the garbage bytes the same on every run.
            new System.Random(4).NextBytes(garbage);
            // There are three cases. "missing" uses a temp path with no file, "not a container"
            // writes the garbage as the whole file, and "broken mesh view" builds a valid
            // container with garbage in the quad's view.
            string path = fault == "missing" ? TempPath()
                : WriteTemp(fault == "not a container" ? garbage : BuildContainer(Instances(3), quadMesh: garbage));

            Loaded loaded = LoadController(path);
            // One frame is run before the checks, so work the failure leaves for the next frame
            // has finished.
            EngineHost.RunFrame();

            Assert.False(loaded.Succeeded);
            Assert.NotNull(loaded.Failure);
            // A failed load must leave the controller with no child nodes.
            Assert.Equal(0, loaded.Controller.transform.childCount);
            Assert.Equal(meshesBefore, GlobalMeshCount.Count);
        }

        [Fact]
        public void InstancedMeshRenderer_DrawsEveryInstanceEachFrame()
        {
            // More than one group of 511.
            Matrix4x4[] instances = Instances(600);
            Loaded loaded = LoadController(WriteTemp(BuildContainer(instances)));
            Assert.True(loaded.Succeeded);
            InstancedMeshRenderer instanced = loaded.Controller.GetComponentInChildren<InstancedMeshRenderer>();
            // The controller is moved and turned before any frame runs. This shows the instances
            // are drawn through the renderer's current world transform.
            loaded.Controller.transform.position = new Vector3(3f, -1f, 2f);
            loaded.Controller.transform.rotation = Quaternion.Euler(0f, 90f, 0f);

            // Frames 0 and 1 expect the same draws, which shows the instances are drawn again
            // every frame rather than issued once.
            for (int frame = 0; frame < 3; frame++)
            {
                if (frame == 2)
                {
                    // Instances set anew at an unchanged transform, with light probes turned off.
                    instances = Instances(5).Select(m => Matrix4x4.Translate(new Vector3(0f, 4f, 0f)) * m).ToArray();
                    instanced.SetInstances(instanced.mesh, instanced.material, instances, new MaterialFlags { lightProbeUsage = false });
                }
                EngineHost.RunFrame();
                Graphics.DrawRecord[] draws;
                // Graphics.Recorded is locked while it is read. Draws are filtered by the
                // instanced mesh so that other draws in the frame don't count.
                lock (Graphics.Recorded)
                {
                    draws = Graphics.Recorded.Where(d => d.mesh == instanced.mesh).ToArray();
                }
                // Instances go out in groups of at most 511, so 600 instances give two draws (600
                // = 511 + 89). After the reset, all 5 fit in one draw.
                Assert.Equal(frame < 2 ? new[] { 511, 89 } : new[] { 5 }, draws.Select(d => d.matrices.Length));
                Assert.All(draws, d => Assert.Same(instanced.material, d.material));
                Assert.All(draws, d => Assert.Equal(frame < 2 ? UnityEngine.Rendering.LightProbeUsage.BlendProbes : UnityEngine.Rendering.LightProbeUsage.Off, d.lightProbeUsage));
                Matrix4x4[] drawn = draws.SelectMany(d => d.matrices).ToArray();
                // The renderer is a child of the controller, so its localToWorldMatrix includes
                // the controller's position and rotation.
                Matrix4x4 toWorld = instanced.transform.localToWorldMatrix;
                // Every 37th instance is compared with the drawn matrix at the same index. This
                // works because the groups are drawn in order and concatenated here.
                for (int i = 0; i < instances.Length; i += 37)
                {
                    Near(toWorld * instances[i], drawn[i]);
                }
            }
        }

        [Fact]
        public void ViewerCameraChange_ResetsNodes_AndDiscardReleasesTheModel()
        {
            int meshesBefore = GlobalMeshCount.Count;
            Loaded loaded = LoadController(WriteTemp(BuildContainer(Instances(3))));
            Assert.True(loaded.Succeeded);
            ModelImplementation model = loaded.Controller.Model;
            Camera near = model.ViewerCamera;
            Assert.Same(Camera.main, near);
            // The load added exactly two meshes: the quad and the triangle.
            Assert.Equal(meshesBefore + 2, GlobalMeshCount.Count);

            // Distances are cached per frame, so the moved camera is measured in a new frame; a new
            // camera within the same frame is measured anew.
            StreamedNode plain = model.GetRootNode().children[0];
            near.transform.position = new Vector3(0f, 1f, -3f);
            EngineHost.RunFrame();
            // The camera at (0, 1, -3) is 3 units from (0, 1, 0), the nearest point of the quad's
            // flat box.
            Assert.Equal(3d, plain.GetDistanceToViewer(), 3);
            var far = Make("far").AddComponent<Camera>();
            far.transform.position = new Vector3(0f, 1f, -10f);
            var changes = new List<(Camera, Camera)>();
            model.CameraChanged += (oldCamera, newCamera) => changes.Add((oldCamera, newCamera));

            model.ViewerCamera = far;
            // Setting the same camera a second time must not raise CameraChanged again.
            model.ViewerCamera = far;

            Assert.Equal(new[] { (near, far) }, changes);
            // The camera was swapped within the same frame, and (0, 1, -10) is measured anew as
            // 10.
            Assert.Equal(10d, plain.GetDistanceToViewer(), 3);

            // Node objects and meshes are captured before Discard, because Discard empties the
            // hierarchy.
            GameObject[] nodeObjects = Enumerable.Range(0, loaded.Controller.transform.childCount)
                .Select(i => loaded.Controller.transform.GetChild(i).gameObject).ToArray();
            Mesh[] meshes = loaded.Controller.GetComponentsInChildren<MeshFilter>().Select(f => f.sharedMesh)
                .Concat(loaded.Controller.GetComponentsInChildren<InstancedMeshRenderer>().Select(r => r.mesh)).ToArray();
            Assert.Equal(2, nodeObjects.Length);

            model.Discard();
            EngineHost.RunFrame();

            Assert.True(model.IsDiscarded);
            // A destroyed Unity object compares equal to null through the overloaded ==, so these
            // checks show each object and mesh was destroyed.
            Assert.All(nodeObjects, o => Assert.True(o == null));
            Assert.All(meshes, m => Assert.True(m == null));
            Assert.Equal(0, loaded.Controller.transform.childCount);
            Assert.Equal(meshesBefore, GlobalMeshCount.Count);
        }

        /// <summary>
        /// The example, run as its own process as the README says, loads the sample that ships
        /// with it (written here first when VALSAFEN_WRITE_SAMPLE is set) and prints the
        /// scene and what the VRM components changed; a wrong path prints the failure.
        /// </summary>
        [Fact]
        public void Example_PrintsTheSampleScene_AndAWrongPathsFailure()
        {
            // The test's compile-time source folder lies two levels below the root that holds
            // example/.
            string root = Path.GetFullPath(Path.Combine(SourceFolder(), "..", ".."));
            string sample = Path.Combine(root, "example", "sample.vsf");
            // When VALSAFEN_WRITE_SAMPLE is set, example/sample.vsf is rewritten with three
            // instances and a VRM GLB before the run.
            if (Environment.GetEnvironmentVariable("VALSAFEN_WRITE_SAMPLE") != null)
            {
                File.WriteAllBytes(sample, BuildContainer(Instances(3), VrmGlbBuilder.Build()));
            }

            (int code, string output) = RunExample(sample);
            Assert.Equal(0, code);
            Assert.Contains("[InstancedMeshRenderer] 3 instances", output);
            Assert.Contains("[MeshRenderer]", output);
            Assert.Contains("[SkinnedMeshRenderer] mesh 8 vertices, 6 triangles, 2 blend shapes, 5 bones", output);
            Assert.Contains("blend shape 0 weight 100", output);

            (code, output) = RunExample(Path.Combine(root, "example", "missing.vsf"));
            Assert.Equal(1, code);
            Assert.Contains("missing.vsf failed: Exception: " + StringTable.Text621(), output);
        }

        /// <summary>
        /// CallerFilePath fills in the path of this source file at compile time.
        /// </summary>
        private static string SourceFolder([System.Runtime.CompilerServices.CallerFilePath] string file = null) => Path.GetDirectoryName(file);

        private static (int, string) RunExample(string path)
        {
            string exampleDll = Path.Combine(AppContext.BaseDirectory, "Valsafen.Example.dll");
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(exampleDll);
            start.ArgumentList.Add(path);
            using var process = System.Diagnostics.Process.Start(start);
            // Standard error is read asynchronously while standard output is read to the end. This
            // way a full error pipe can't stall the child while the test waits on output.
            System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            // Waits at most 120 seconds. Output and error are joined so the assertions search
            // both.
            Assert.True(process.WaitForExit(120000));
            return (process.ExitCode, output + error.Result);
        }
    }
}
