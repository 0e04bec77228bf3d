using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Strings;
using UnityEngine;

namespace Valsafen.Tests.Support
{
    /// <summary>
    /// The test VRM (VrmGlbBuilder) as a game meets it: in a container with one streamed node (a
    /// quad whose material is the VRM's material 0, named as VrmExpressionController looks it up),
    /// loaded by a StreamControllerImplementation next to a main camera. The VRM's "Happy" preset
    /// also gets a material colour bind and a texture transform bind on material 0; the look-at
    /// range maps differ per direction; the spring-bone colliders and the hair's gravity sit off
    /// the middle (see the constants).
    /// </summary>
    internal sealed class VrmTestModel : SceneTest
    {
        public static readonly string MaterialName = StringTable.Text414() + "0";
        public static readonly Color Albedo = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static readonly Color HappyColor = new Color(1f, 0f, 0f, 1f);
        public static readonly Vector2 HappyUvScale = new Vector2(2f, 1f);
        public static readonly Vector2 HappyUvOffset = new Vector2(0.5f, 0f);

        /// <summary>
        /// The spring-bone sphere collider's offset from the head and the hair's gravity direction,
        /// in Unity space (the file holds them in glTF space, X negated): the sphere sits to the
        /// avatar's right, gravity pulls down and to its left.
        /// </summary>
        public static readonly Vector3 SphereOffset = new Vector3(0.04f, 0.05f, 0f), Gravity = new Vector3(-0.5f, -1f, 0f);

        /// <summary>
        /// The capsule collider, moved onto the head to the avatar's left, where gravity swings the
        /// hair: its ends in Unity space and its radius.
        /// </summary>
        public static readonly Vector3 CapsuleOffset = new Vector3(-0.06f, 0f, -0.06f), CapsuleTail = new Vector3(-0.06f, 0.1f, -0.06f);
        public const float CapsuleRadius = 0.01f;

        /// <summary>The hair's gravity power, above its stiffness (1).</summary>
        public const float GravityPower = 2f;

        /// <summary>Look-at range maps: (inputMaxValue, outputScale).</summary>
        public static readonly (float max, float scale) HorizontalInner = (90f, 8f), HorizontalOuter = (90f, 12f),
            VerticalDown = (60f, 6f), VerticalUp = (60f, 9f);

        private static readonly string QuadView = "q" + StringTable.Text69();

        public StreamControllerImplementation Controller { get; }
        public ModelImplementation Model => Controller.Model;
        public VrmInstance Vrm => Controller.Model.VrmInstance;
        public Camera Camera { get; }

        public VrmTestModel()
        {
            // The avatar stays in its rest pose unless a test plays "Idle".
            Loaded loaded = LoadController(WriteTemp(Container(Glb())), controller => controller.animationControl.autoPlayLoop = false);
            Controller = loaded.Controller;
            Camera = loaded.Camera;
            if (!loaded.Succeeded || !Controller.Model.IsVrm)
            {
                throw new InvalidOperationException("The test VRM did not load: " + loaded.Failure);
            }
        }

        /// <summary>The model's Transform named name (a glTF node name from VrmGlbBuilder.Nodes).</summary>
        public Transform Find(string name)
        {
            foreach (Transform t in Controller.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name)
                {
                    return t;
                }
            }
            return null;
        }

        public Transform Node(int gltfNode) => Find(VrmGlbBuilder.Nodes[gltfNode].name);

        public static byte[] Glb()
        {
            static JsonArray Values(params float[] v)
            {
                var array = new JsonArray();
                foreach (float f in v)
                {
                    array.Add(f);
                }
                return array;
            }
            static JsonObject Range((float max, float scale) r) => new JsonObject { ["inputMaxValue"] = r.max, ["outputScale"] = r.scale };

            return VrmGlbBuilder.Build(json =>
            {
                JsonObject vrm = json["extensions"]["VRMC_vrm"].AsObject();
                JsonObject happy = vrm["expressions"]["preset"][StringTable.Text396()].AsObject();
                happy["materialColorBinds"] = new JsonArray(new JsonObject
                {
                    ["material"] = 0, ["type"] = StringTable.Text417(), ["targetValue"] = Values(HappyColor.r, HappyColor.g, HappyColor.b, HappyColor.a)
                });
                happy["textureTransformBinds"] = new JsonArray(new JsonObject
                {
                    ["material"] = 0, ["scale"] = Values(HappyUvScale.x, HappyUvScale.y), ["offset"] = Values(HappyUvOffset.x, HappyUvOffset.y)
                });
                JsonObject lookAt = vrm["lookAt"].AsObject();
                lookAt["rangeMapHorizontalInner"] = Range(HorizontalInner);
                lookAt["rangeMapHorizontalOuter"] = Range(HorizontalOuter);
                lookAt["rangeMapVerticalDown"] = Range(VerticalDown);
                lookAt["rangeMapVerticalUp"] = Range(VerticalUp);
                JsonNode springBone = json["extensions"]["VRMC_springBone"];
                springBone["colliders"][0]["shape"]["sphere"]["offset"] = Values(-SphereOffset.x, SphereOffset.y, SphereOffset.z);
                springBone["colliders"][1] = new JsonObject
                {
                    ["node"] = VrmGlbBuilder.Head,
                    ["shape"] = new JsonObject
                    {
                        ["capsule"] = new JsonObject
                        {
                            ["offset"] = Values(-CapsuleOffset.x, CapsuleOffset.y, CapsuleOffset.z),
                            ["radius"] = CapsuleRadius,
                            ["tail"] = Values(-CapsuleTail.x, CapsuleTail.y, CapsuleTail.z),
                        }
                    }
                };
                foreach (JsonNode joint in springBone["springs"][0]["joints"].AsArray())
                {
                    joint["gravityDir"] = Values(-Gravity.x, Gravity.y, Gravity.z);
                    joint["gravityPower"] = GravityPower;
                }
            });
        }

        private static byte[] Container(byte[] glb)
        {
            var quad = new MeshInput
            {
                Vertices = new[] { new Vector3(-0.2f, 0f, 0.3f), new Vector3(0.2f, 0f, 0.3f), new Vector3(-0.2f, 0.4f, 0.3f), new Vector3(0.2f, 0.4f, 0.3f) },
                Uvs = new List<Vector2[]> { new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) } },
                Triangles = new[] { 0, 2, 1, 1, 2, 3 },
            };
            return new ContainerWriter().AddConfig(new
            {
                version = "0.0.6",
                boundingBox = ContainerWriter.Box(-1f, 0f, -1f, 1f, 2f, 1f),
                children = new[] { new { boundingBox = ContainerWriter.Box(-0.2f, 0f, 0.3f, 0.2f, 0.4f, 0.3f), geometry = new[] { QuadView }, material = new[] { MaterialName }, triangleCounts = new[] { 2 } } },
                materials = new Dictionary<string, object> { [MaterialName] = new { albedo = new { x = Albedo.r, y = Albedo.g, z = Albedo.b, w = Albedo.a } } },
                textures = new object[0],
            })
            .Add(QuadView, MeshEncoder.Encode(quad, 7, out _))
            .Add(StringTable.Text673(), glb)
            .ToBytes();
        }
    }
}
