/*
 * Loads containers built in memory and checks what import makes of their VRM/GLB model: the node
 * tree, skin binding, looping clip and human bones, and a face mesh built either while the model
 * loads or later from kept inputs. Container writes a format 0.0.6 config with one skinned
 * streamed node, plus whatever views the caller adds. WriteTemp puts it on disk, and Load reads it
 * through LoadController, failing the test on any load failure. VrmGltfParser is also checked
 * directly on GLB bytes. B (VrmGlbBuilder) provides both the GLB and the node indices the results
 * are compared against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using App.Materials;
using Strings;
using UnityEngine;
using Valsafen.Tests.Support;
using Xunit;
using B = Valsafen.Tests.Support.VrmGlbBuilder;

namespace Valsafen.Tests
{
    /// <summary>
    /// Issue 5: a VRM/GLB model in a container (skeleton, skin, animation, VRM data) and its face
    /// mesh.
    /// </summary>
    public class GltfImportTests : SceneTest
    {
        /// <summary>
        /// The config's geometry list and the added view use this same name, which is how the
        /// streamed node finds its encoded mesh.
        /// </summary>
        private static readonly string BodyView = "body" + StringTable.Text69();

        /// <summary>
        /// A container of format 0.0.6 with one streamed node skinned to skin 0 (a quad whose
        /// lower edge follows the first joint, the upper the second) and the given extra views.
        /// </summary>
        private string Container(object vrm, params (string name, byte[] bytes)[] views)
        {
            // Bone weights {0,0,1,1} put the y = 1 pair of vertices fully on joint 0 and the y =
            // 1.25 pair fully on joint 1.
            var quad = new MeshInput
            {
                Vertices = new[] { new Vector3(-0.1f, 1f, 0.1f), new Vector3(0.1f, 1f, 0.1f), new Vector3(-0.1f, 1.25f, 0.1f), new Vector3(0.1f, 1.25f, 0.1f) },
                Triangles = new[] { 0, 2, 1, 1, 2, 3 },
                BoneWeights = new[] { 0, 0, 1, 1 }.Select(b => new BoneWeight { boneIndex0 = b, weight0 = 1f }).ToArray(),
            };
            // The node's box encloses the quad exactly, and triangleCounts 2 matches its two
            // triangles. The vrm object is passed through as given, so the plain model gets null.
            var writer = new ContainerWriter().AddConfig(new
            {
                version = "0.0.6",
                boundingBox = ContainerWriter.Box(-1f, 0f, -1f, 1f, 2f, 1f),
                children = new[] { new { boundingBox = ContainerWriter.Box(-0.1f, 1f, 0.1f, 0.1f, 1.25f, 0.1f), skin = 0, geometry = new[] { BodyView }, material = new[] { "mat0" }, triangleCounts = new[] { 2 } } },
                materials = new Dictionary<string, object> { ["mat0"] = new { albedo = new { x = 1f, y = 1f, z = 1f, w = 1f } } },
                textures = new object[0],
                vrm,
            }).Add(BodyView, MeshEncoder.Encode(quad, 7, out _));
            // Extra views go in after the config and mesh, so each test picks which GLB and
            // textures the container carries.
            foreach (var (name, bytes) in views)
                writer.Add(name, bytes);
            return WriteTemp(writer.ToBytes());
        }

        private StreamControllerImplementation Load(string path)
        {
            Loaded loaded = LoadController(path);
            Assert.Null(loaded.Failure);
            Assert.True(loaded.Succeeded);
            return loaded.Controller;
        }

        /// <summary>
        /// Single fails when the name is missing or repeated, so node names in the built model must
        /// be unique.
        /// </summary>
        private static Transform Find(Transform root, string name) => root.GetComponentsInChildren<Transform>().Single(t => t.name == name);

        /// <summary>
        /// Vectors are compared by the length of their difference, within 1e-4.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-4f, $"expected {expected}, got {actual}");

        [Fact]
        public void Controller_LoadsVrmModel_SkinsAnimatesAndFindsHumanBones()
        {
            // The plain test passes no VRM config and stores B's GLB under the
            // StringTable.Text673() view name.
            StreamControllerImplementation controller = Load(Container(null, (StringTable.Text673(), B.Build())));
            Transform root = controller.transform;
            // joints follows B.Joints order, so joints[i] lines up with bone index i of skin 0 and
            // with bindposes[i].
            Transform[] joints = B.Joints.Select(j => Find(root, B.Nodes[j].name)).ToArray();
            Transform hips = joints[0], head = joints[4], leftEye = Find(root, B.Nodes[B.LeftEye].name);

            // The glTF tree under the model, mirrored on X into Unity's handedness.
            Assert.Same(root, Find(root, "Root").parent);
            Assert.Same(head, leftEye.parent);
            Near(new Vector3(-0.03f, 0.06f, 0.05f), leftEye.localPosition);

            // The streamed node's skinned renderer is bound to the glTF joints, its bind poses
            // matching them at rest (clip time 0).
            SkinnedMeshRenderer streamed = root.GetComponentsInChildren<SkinnedMeshRenderer>().Single(r => r.transform.parent == root);
            Assert.Equal(joints, streamed.bones);
            Assert.Same(hips, streamed.rootBone);
            Animation animation = root.GetComponent<Animation>();
            animation.clip.SampleAnimation(root.gameObject, 0f);
            for (int i = 0; i < joints.Length; i++)
            {
                // At rest, a joint's world matrix times its bind pose maps the origin back to the
                // origin. A wrong bone order or bind pose moves the point.
                Matrix4x4 m = joints[i].localToWorldMatrix * streamed.sharedMesh.bindposes[i];
                Near(Vector3.zero, m.MultiplyPoint(Vector3.zero));
            }

            // The clip loops: past its 1 s end the hips rise again towards 1.1.
            Assert.True(animation.isPlaying);
            Assert.Equal(WrapMode.Loop, animation["Idle"].wrapMode);
            // The first 60 frames carry playback past the clip's end. The highest hips height over
            // the next 60 then shows whether the clip wrapped or stopped.
            EngineHost.RunFrames(60);
            float highest = 0f;
            for (int frame = 0; frame < 60; frame++)
            {
                EngineHost.RunFrame();
                highest = Math.Max(highest, hips.localPosition.y);
            }
            Assert.True(highest > 1.08f, "hips reached " + highest);

            ModelImplementation model = controller.Model;
            Assert.True(model.IsVrm);
            Assert.Same(head, model.VrmInstance.HeadBone);
            Assert.Same(leftEye, model.VrmInstance.GetHumanBone(HumanBodyBones.LeftEye));
            Assert.Same(hips, model.VrmInstance.GetHumanBone(HumanBodyBones.Hips));
        }

        /// <summary>
        /// One face material: texture 0, unlit, with the base colour that AssertFace expects.
        /// </summary>
        private static readonly object FaceVrm = new
        {
            faceMeshMaterials = new[] { new { textureIndex = 0, unlit = true, baseColorFactor = new[] { 1f, 0.5f, 0.25f, 1f } } },
        };

        /// <summary>
        /// A face mesh built onto the model: one skinned renderer under the geometry transform
        /// whose bones are the model's own joints (bind poses matching them at rest), with the
        /// 4x2 face texture and the base colour.
        /// </summary>
        private static void AssertFace(BackgroundTasks.LoadedModel face, Transform geometry, Transform[] bones)
        {
            Assert.Same(geometry, face.Root.transform.parent);
            // The face carries one blend shape per morph name in B.
            Assert.Equal(B.MorphNames.Length, face.BlendShapeCount);
            SkinnedMeshRenderer renderer = Assert.Single(face.Renderers);
            // The renderer's bones are the caller's bone transforms picked in B.Joints order, so
            // the face shares the model's skeleton and does not copy it.
            Assert.Equal(B.Joints.Select(j => bones[j]), renderer.bones);
            Assert.Same(bones[B.Hips], renderer.rootBone);
            // The null-conditional skips sampling when the geometry has no Animation, as with the
            // bare preview transform.
            geometry.GetComponent<Animation>()?.clip.SampleAnimation(geometry.gameObject, 0f);
            for (int i = 0; i < B.Joints.Length; i++)
                Near(Vector3.zero, (renderer.bones[i].localToWorldMatrix * renderer.sharedMesh.bindposes[i]).MultiplyPoint(Vector3.zero));
            Material material = Assert.Single(renderer.sharedMaterials);
            // The 4x2 size matches the SolidPng stored as texture 0.
            Assert.Equal((4, 2), (material.mainTexture.width, material.mainTexture.height));
            Assert.Equal(new Color(1f, 0.5f, 0.25f, 1f), material.color);
        }

        [Fact]
        public void FaceMesh_BuiltOntoModelBones_NowOrDeferred()
        {
            // The container holds B's VRM GLB, its plain GLB, and one 4x2 PNG under the Text713
            // name formatted with index 0.
            string path = Container(FaceVrm, (StringTable.Text675(), B.Build()), (StringTable.Text676(), B.BuildPlain()),
                (string.Format(StringTable.Text713(), 0), ContainerWriter.SolidPng(4, 2, 200, 100, 50)));

            // As the model loads it.
            ModelImplementation model = Load(path).Model;
            // bones is indexed by glTF node index, so bones[B.Hips] and the B.Joints lookups in
            // AssertFace refer to the same nodes as in the GLB.
            Transform[] bones = Enumerable.Range(0, B.Nodes.Length).Select(model.VrmInstance.GetBoneByGltfIndex).ToArray();
            AssertFace(model.GetRenderData(), model.GeometryTransform, bones);

            // As the scene preview loads it: the inputs are kept, and the face is built later.
            var dataSource = new FileDataSource(path);
            // The preview model is built directly with its own GeometryTransform, not through
            // LoadController.
            var preview = new ModelImplementation(dataSource, string.Empty, path, CancellationToken.None) { GeometryTransform = Make("preview").transform };
            var data = EngineRun.Await(BackgroundTasks.LoadFromDataSourceAsync(dataSource, preview, default, CancellationToken.None, true, true));
            dataSource.CleanUp();
            // No face result and no skinned renderers show that the face was left unbuilt.
            Assert.Null(data.FaceMeshResult);
            Assert.Empty(preview.GeometryTransform.GetComponentsInChildren<SkinnedMeshRenderer>());
            // The face is built later from the kept input, onto the preview transform with the
            // bones the load returned.
            var face = EngineRun.Await(BackgroundTasks.ApplyFaceMeshAsync(data.FaceMeshInput, preview.GeometryTransform, data.Bones, CancellationToken.None));
            AssertFace(face, preview.GeometryTransform, data.Bones);
        }

        [Fact]
        public void ParseVrmDataFromGlbBytes_ReadsTheVrmExtensions()
        {
            // The parser reads B's GLB bytes directly; no container is involved.
            VrmGltfParser.VrmData vrm = VrmGltfParser.ParseVrmDataFromGlbBytes(B.Build());

            Assert.Equal("1.0", vrm.specVersion);
            // The human bone count must equal the number of B's nodes that carry a bone name, so
            // no bone is dropped or added.
            Assert.Equal(B.Nodes.Count(n => n.bone != null), vrm.humanoid.humanBones.Count);
            Assert.Equal(B.Head, vrm.humanoid.humanBones[StringTable.Text278()].node);
            Assert.Equal(B.LeftEye, vrm.humanoid.humanBones[StringTable.Text280()].node);
            var happy = vrm.expressions.preset[StringTable.Text396()].morphTargetBinds.Single();
            // The happy preset binds morph target 0 of the body node at full weight.
            Assert.Equal((B.Body, 0, 1f), (happy.node.gltfNode, happy.targetIndex, happy.weight));
            Assert.True(vrm.expressions.preset[StringTable.Text402()].isBinary);
            var wink = vrm.expressions.custom.Single();
            Assert.Equal(("Wink", 1, 0.5f), (wink.name, wink.morphTargetBinds[0].targetIndex, wink.morphTargetBinds[0].weight));
            Assert.Equal(new[] { 0f, 0.06f, 0.02f }, vrm.lookAt.offsetFromHeadBone);
            Assert.Equal(B.Body, vrm.firstPerson.meshAnnotations.Single().node);

            var spring = vrm.springBone.springs.Single();
            // The spring's joint chain keeps GLB order: hair, then hair tip.
            Assert.Equal(new[] { B.Hair, B.HairTip }, spring.joints.Select(j => j.node.gltfNode));
            Assert.Equal(new[] { 0f, -1f, 0f }, spring.joints[0].gravityDir);
            Assert.Equal(new[] { 0 }, spring.colliderGroupIndices);
            Assert.Equal(new[] { 0, 1 }, vrm.springBone.colliderGroups.Single().colliderIndices);
            Assert.Equal(new[] { StringTable.Text558(), StringTable.Text559() }, vrm.springBone.colliders.Select(c => c.shape.type));
            Assert.Equal(new[] { 0f, 0.2f, 0f }, vrm.springBone.colliders[1].shape.tail);

            var constraint = vrm.nodeConstraints.Single();
            Assert.Equal((B.Twist, VrmGltfParser.VrmConstraintType.Roll, B.Neck, 0.5f), (constraint.nodeIndex, constraint.type, constraint.source, constraint.weight));
            Assert.Equal(new[] { B.TwistRotation.X, B.TwistRotation.Y, B.TwistRotation.Z, B.TwistRotation.W }, constraint.targetRestRotation);

            // A GLB with no VRM extension gives null, not an empty VrmData.
            Assert.Null(VrmGltfParser.ParseVrmDataFromGlbBytes(B.BuildPlain()));
        }
    }
}
