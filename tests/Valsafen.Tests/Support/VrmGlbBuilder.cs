/*
 * Produces test GLB bytes from static tables, which tests can also read to know what to expect.
 * BuildPlain turns the Nodes table into a SharpGLTF model with a skinned, morphing mesh and one
 * animation, then writes it as GLB. Build and BuildVrma never rebuild the model through SharpGLTF
 * to add VRM data; they hand finished GLB bytes to Pack, which parses the JSON chunk, lets a
 * callback edit it and writes a new GLB around the unchanged binary chunk. Build first adds the
 * VRM extensions with AddVrm and only then runs the caller's edit, so the edit sees and may
 * override them. All the JSON written here refers to nodes by their position in Nodes, which only
 * works because BuildPlain creates the nodes in table order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json.Nodes;
using SharpGLTF.Schema2;
using Strings;

namespace Valsafen.Tests.Support
{
    /// <summary>
    /// Builds a small VRM 1.0 GLB with SharpGLTF: a humanoid skeleton (the node table below, glTF
    /// space, facing +Z), a hair chain, a constrained node and a skinned "Body" quad strip with two
    /// morph targets; one looping-friendly animation "Idle" (hips move up and back, spine turns
    /// about Z, keys at 0, 0.5 and 1 s); and the extensions VRMC_vrm (humanoid keyed with the
    /// StringTable bone keys VrmInstance uses, expressions, lookAt, firstPerson, meta),
    /// VRMC_springBone (a sphere and a capsule collider in one group, a two-joint spring) and
    /// VRMC_node_constraint (a roll constraint on Twist). Node names are the StringTable names
    /// VrmInstance's name fallback looks for.
    /// </summary>
    internal static class VrmGlbBuilder
    {
        /// <summary>
        /// Each constant is a position in Nodes and is also used as a glTF node index in the JSON
        /// (humanBones, binds, colliders, constraint). Entries in between, such as 9 and 10 below
        /// LeftUpperArm, have no name here and are reached by number.
        /// </summary>
        public const int Root = 0, Hips = 1, Spine = 2, Chest = 3, Neck = 4, Head = 5, LeftEye = 6, RightEye = 7,
            LeftUpperArm = 8, RightUpperArm = 11, LeftUpperLeg = 14, RightUpperLeg = 17, Hair = 20, HairTip = 21, Twist = 22, Body = 23;

        /// <summary>The glTF nodes: (node name, VRM human bone key or null, parent, translation).</summary>
        public static readonly (string name, string bone, int parent, Vector3 t)[] Nodes =
        {
            ("Root", null, -1, Vector3.Zero),
            (StringTable.Text332(), StringTable.Text279(), Root, new Vector3(0f, 1f, 0f)),
            (StringTable.Text333(), StringTable.Text283(), Hips, new Vector3(0f, 0.1f, 0f)),
            (StringTable.Text334(), StringTable.Text284(), Spine, new Vector3(0f, 0.15f, 0f)),
            (StringTable.Text336(), StringTable.Text282(), Chest, new Vector3(0f, 0.2f, 0f)),
            (StringTable.Text337(), StringTable.Text278(), Neck, new Vector3(0f, 0.1f, 0f)),
            (StringTable.Text338(), StringTable.Text280(), Head, new Vector3(0.03f, 0.06f, 0.05f)),
            (StringTable.Text339(), StringTable.Text281(), Head, new Vector3(-0.03f, 0.06f, 0.05f)),
            (StringTable.Text341(), StringTable.Text290(), Chest, new Vector3(0.15f, 0.15f, 0f)),
            (StringTable.Text342(), StringTable.Text292(), 8, new Vector3(0.25f, 0f, 0f)),
            (StringTable.Text343(), StringTable.Text286(), 9, new Vector3(0.25f, 0f, 0f)),
            (StringTable.Text360(), StringTable.Text323(), Chest, new Vector3(-0.15f, 0.15f, 0f)),
            (StringTable.Text361(), StringTable.Text325(), 11, new Vector3(-0.25f, 0f, 0f)),
            (StringTable.Text362(), StringTable.Text327(), 12, new Vector3(-0.25f, 0f, 0f)),
            (StringTable.Text378(), StringTable.Text291(), Hips, new Vector3(0.1f, -0.05f, 0f)),
            (StringTable.Text379(), StringTable.Text293(), 14, new Vector3(0f, -0.45f, 0f)),
            (StringTable.Text380(), StringTable.Text287(), 15, new Vector3(0f, -0.45f, 0.05f)),
            (StringTable.Text382(), StringTable.Text324(), Hips, new Vector3(-0.1f, -0.05f, 0f)),
            (StringTable.Text383(), StringTable.Text326(), 17, new Vector3(0f, -0.45f, 0f)),
            (StringTable.Text384(), StringTable.Text328(), 18, new Vector3(0f, -0.45f, 0.05f)),
            ("Hair", null, Head, new Vector3(0f, 0.15f, -0.05f)),
            ("HairTip", null, Hair, new Vector3(0f, -0.1f, -0.05f)),
            ("Twist", null, Chest, new Vector3(0f, 0.1f, 0f)),
            ("Body", null, Root, Vector3.Zero),
        };

        /// <summary>Twist's rest rotation (glTF x, y, z, w).</summary>
        public static readonly Quaternion TwistRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.3f);

        /// <summary>The skin's joints (glTF node indices), bound at rest; its skeleton is Hips.</summary>
        public static readonly int[] Joints = { Hips, Spine, Chest, Neck, Head };

        /// <summary>Body's blend shapes, in order.</summary>
        public static readonly string[] MorphNames = { "Smile", "Blink" };

        /// <summary>Hips' translation at 0.5 s of "Idle" (at 0 and 1 s it rests).</summary>
        public static readonly Vector3 HipsAtHalf = new Vector3(0f, 1.1f, -0.1f);

        /// <summary>
        /// The VRM GLB. edit, when given, may change the glTF JSON (with the VRM extensions in
        /// place) before it is packed.
        /// </summary>
        public static byte[] Build(Action<JsonObject> edit = null)
        {
            // The callback runs on BuildPlain's JSON chunk, so the SharpGLTF model and the VRM
            // data never meet in one object model.
            return Pack(BuildPlain(), json =>
            {
                // AddVrm runs before edit so that an edit, like VrmTestModel.Glb, can find and
                // change the VRM objects rather than have them overwritten.
                AddVrm(json);
                edit?.Invoke(json);
            });
        }

        /// <summary>The same model without any VRM extension.</summary>
        public static byte[] BuildPlain()
        {
            var model = ModelRoot.CreateModel();
            var scene = model.UseScene("Scene");
            var nodes = new Node[Nodes.Length];
            // A parent must come earlier in Nodes than its children, because nodes[parent] is read
            // while building the child; a parent of -1 puts the node directly in the scene.
            for (int i = 0; i < Nodes.Length; i++)
            {
                var (name, _, parent, t) = Nodes[i];
                nodes[i] = parent < 0 ? scene.CreateNode(name) : nodes[parent].CreateNode(name);
                // Only Twist gets a rest rotation; every other node keeps just its translation
                // from the table.
                nodes[i].LocalTransform = new SharpGLTF.Transforms.AffineTransform(null, i == Twist ? TwistRotation : null, t);
            }

            var material = model.CreateMaterial("Skin");
            material.InitializePBRMetallicRoughness();
            // InitializePBRMetallicRoughness has to run first, since it sets up the channel whose
            // value is taken here.
            var baseColor = material.FindChannel("BaseColor").Value;
            baseColor.Color = new Vector4(1f, 0.8f, 0.7f, 1f);

            // A quad strip in front of the spine: rows at the heights of Hips, Chest, Neck and Head,
            // each row weighted fully to that joint.
            float[] rows = { 1f, 1.25f, 1.45f, 1.55f };
            // These are indices into the skin's Joints list, not glTF node indices: 0, 2, 3 and 4
            // are Hips, Chest, Neck and Head. Their world heights are 1, 1.25, 1.45 and 1.55,
            // matching rows.
            int[] rowJoint = { 0, 2, 3, 4 };
            var positions = new List<Vector3>();
            var joints = new List<byte>();
            // Row r adds vertex 2r on the left (x -0.1) and 2r+1 on the right (x 0.1). It gives
            // both vertices four joint slots, with only the first used; WEIGHTS_0 puts the full
            // weight on it.
            for (int r = 0; r < rows.Length; r++)
            {
                positions.Add(new Vector3(-0.1f, rows[r], 0.1f));
                positions.Add(new Vector3(0.1f, rows[r], 0.1f));
                joints.AddRange(new byte[] { (byte)rowJoint[r], 0, 0, 0, (byte)rowJoint[r], 0, 0, 0 });
            }
            var indices = new List<int>();
            // Each pair of rows makes one quad from two triangles: for r = 0 the indices are 0, 1,
            // 3 and 0, 3, 2. Four rows give three quads and 18 indices.
            for (int r = 0; r + 1 < rows.Length; r++)
            {
                int a = r * 2;
                indices.AddRange(new[] { a, a + 1, a + 3, a, a + 3, a + 2 });
            }
            // n is 8 here, four rows of two vertices.
            int n = positions.Count;
            var mesh = model.CreateMesh("BodyMesh");
            var primitive = mesh.CreatePrimitive();
            primitive.SetVertexAccessor("POSITION", Accessor(model, positions.SelectMany(v => new[] { v.X, v.Y, v.Z }), DimensionType.VEC3));
            primitive.SetVertexAccessor("NORMAL", Accessor(model, Enumerable.Repeat(new[] { 0f, 0f, 1f }, n).SelectMany(v => v), DimensionType.VEC3));
            // u is 0 or 1 by side; v is the row index divided by 3. For vertex 5: u = 1, and 5 / 2
            // = 2 in integer division, so v = 2/3.
            primitive.SetVertexAccessor("TEXCOORD_0", Accessor(model, Enumerable.Range(0, n).SelectMany(i => new[] { i % 2f, i / 2 / 3f }), DimensionType.VEC2));
            var jointsAccessor = model.CreateAccessor();
            // Joint indices are stored as four unsigned bytes per vertex, not normalized, so the
            // accessor gets its own byte buffer instead of the float helper.
            jointsAccessor.SetVertexData(model.UseBufferView(joints.ToArray()), 0, n, DimensionType.VEC4, EncodingType.UNSIGNED_BYTE, false);
            primitive.SetVertexAccessor("JOINTS_0", jointsAccessor);
            primitive.SetVertexAccessor("WEIGHTS_0", Accessor(model, Enumerable.Repeat(new[] { 1f, 0f, 0f, 0f }, n).SelectMany(v => v), DimensionType.VEC4));
            var indexAccessor = model.CreateAccessor();
            // Each index is written as a four-byte unsigned int to match UNSIGNED_INT.
            indexAccessor.SetIndexData(model.UseBufferView(indices.SelectMany(i => BitConverter.GetBytes((uint)i)).ToArray()), 0, indices.Count, IndexEncodingType.UNSIGNED_INT);
            primitive.SetIndexAccessor(indexAccessor);
            primitive.Material = material;
            // Smile moves the top row forward, Blink moves it up.
            for (int t = 0; t < 2; t++)
            {
                var delta = new float[n * 3];
                // Only the two top-row vertices (6 and 7 when n is 8) move. Target 0 sets their z
                // component (delta[20] and delta[23]), and target 1 sets their y (delta[19] and
                // delta[22]), each by 0.05.
                delta[(n - 2) * 3 + 2 - t] = delta[(n - 1) * 3 + 2 - t] = 0.05f;
                primitive.SetMorphTargetAccessors(t, new Dictionary<string, SharpGLTF.Schema2.Accessor> { ["POSITION"] = Accessor(model, delta, DimensionType.VEC3) });
            }
            mesh.SetMorphWeights(new[] { 0f, 0f });
            // The morph names go in the mesh extras in target index order, so index 0 is Smile and
            // 1 is Blink, the same indices AddVrm's binds use.
            mesh.Extras = new JsonObject { ["targetNames"] = new JsonArray(MorphNames.Select(m => (JsonNode)m).ToArray()) };
            nodes[Body].Mesh = mesh;

            var skin = model.CreateSkin("Skin");
            // BindJoints uses the nodes' current transforms, which are still their rest
            // transforms. The identity argument fits because Body sits at Root's origin with no
            // offset.
            skin.BindJoints(Matrix4x4.Identity, Joints.Select(j => nodes[j]).ToArray());
            skin.Skeleton = nodes[Hips];
            nodes[Body].Skin = skin;

            var animation = model.CreateAnimation("Idle");
            // The first and last keys equal the rest translation (0, 1, 0), so a loop has no jump.
            // At 0.5 s Hips rises 0.1 and moves 0.1 toward -Z, which is back for a model facing
            // +Z.
            animation.CreateTranslationChannel(nodes[Hips], new Dictionary<float, Vector3>
            {
                [0f] = Nodes[Hips].t, [0.5f] = HipsAtHalf, [1f] = Nodes[Hips].t
            });
            // The spine turns 0.5 radians about Z at the midpoint and back to identity at 1 s.
            animation.CreateRotationChannel(nodes[Spine], new Dictionary<float, Quaternion>
            {
                [0f] = Quaternion.Identity, [0.5f] = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0.5f), [1f] = Quaternion.Identity
            });

            return model.WriteGLB().ToArray();
        }

        private static SharpGLTF.Schema2.Accessor Accessor(ModelRoot model, IEnumerable<float> values, DimensionType type)
        {
            float[] array = values.ToArray();
            var accessor = model.CreateAccessor();
            // Any type other than VEC2 or VEC3 is taken as four wide. The count is floats divided
            // by width: 24 position floats give 8 vertices.
            int width = type == DimensionType.VEC2 ? 2 : type == DimensionType.VEC3 ? 3 : 4;
            accessor.SetVertexData(model.UseBufferView(array.SelectMany(BitConverter.GetBytes).ToArray()), 0, array.Length / width, type, EncodingType.FLOAT, false);
            return accessor;
        }

        private static void AddVrm(JsonObject json)
        {
            // Each bind drives morph target index on the Body node's mesh at weight.
            JsonObject Bind(int index, float weight) => new JsonObject { ["node"] = Body, ["index"] = index, ["weight"] = weight };
            var humanBones = new JsonObject();
            // Only entries with a bone key become human bones: Root, Hair, HairTip, Twist and Body
            // are left out, giving 19 bones.
            for (int i = 0; i < Nodes.Length; i++)
            {
                if (Nodes[i].bone != null)
                    humanBones[Nodes[i].bone] = new JsonObject { ["node"] = i };
            }
            JsonObject Range(float max, float scale) => new JsonObject { ["inputMaxValue"] = max, ["outputScale"] = scale };
            // This replaces any extensionsUsed and extensions the plain GLB had, rather than
            // merging into them.
            json["extensionsUsed"] = new JsonArray("VRMC_vrm", "VRMC_springBone", "VRMC_node_constraint");
            json["extensions"] = new JsonObject
            {
                ["VRMC_vrm"] = new JsonObject
                {
                    ["specVersion"] = "1.0",
                    ["meta"] = new JsonObject { ["name"] = "TestAvatar", ["authors"] = new JsonArray("tests"), ["licenseUrl"] = "" },
                    ["humanoid"] = new JsonObject { ["humanBones"] = humanBones },
                    ["expressions"] = new JsonObject
                    {
                        ["preset"] = new JsonObject
                        {
                            [StringTable.Text396()] = new JsonObject { ["morphTargetBinds"] = new JsonArray(Bind(0, 1f)) },
                            [StringTable.Text402()] = new JsonObject { ["morphTargetBinds"] = new JsonArray(Bind(1, 1f)), ["isBinary"] = true },
                        },
                        ["custom"] = new JsonObject { ["Wink"] = new JsonObject { ["morphTargetBinds"] = new JsonArray(Bind(1, 0.5f)) } },
                    },
                    ["lookAt"] = new JsonObject
                    {
                        ["offsetFromHeadBone"] = new JsonArray(0f, 0.06f, 0.02f),
                        ["type"] = "bone",
                        ["rangeMapHorizontalInner"] = Range(90f, 10f),
                        ["rangeMapHorizontalOuter"] = Range(90f, 10f),
                        ["rangeMapVerticalDown"] = Range(90f, 10f),
                        ["rangeMapVerticalUp"] = Range(90f, 10f),
                    },
                    ["firstPerson"] = new JsonObject
                    {
                        ["meshAnnotations"] = new JsonArray(new JsonObject { ["node"] = Body, ["type"] = StringTable.Text420() })
                    },
                },
                ["VRMC_springBone"] = new JsonObject
                {
                    ["specVersion"] = "1.0",
                    ["colliders"] = new JsonArray(
                        new JsonObject { ["node"] = Head, ["shape"] = new JsonObject { ["sphere"] = new JsonObject { ["offset"] = new JsonArray(0f, 0.05f, 0f), ["radius"] = 0.1f } } },
                        new JsonObject { ["node"] = Chest, ["shape"] = new JsonObject { ["capsule"] = new JsonObject { ["offset"] = new JsonArray(0f, 0f, 0f), ["radius"] = 0.08f, ["tail"] = new JsonArray(0f, 0.2f, 0f) } } }),
                    ["colliderGroups"] = new JsonArray(new JsonObject { ["name"] = "Body", ["colliders"] = new JsonArray(0, 1) }),
                    ["springs"] = new JsonArray(new JsonObject
                    {
                        ["name"] = "Hair",
                        ["joints"] = new JsonArray(
                            new JsonObject { ["node"] = Hair, ["hitRadius"] = 0.02f, ["stiffness"] = 1f, ["gravityPower"] = 0.5f, ["gravityDir"] = new JsonArray(0f, -1f, 0f), ["dragForce"] = 0.4f },
                            new JsonObject { ["node"] = HairTip, ["hitRadius"] = 0.02f, ["stiffness"] = 1f, ["gravityPower"] = 0.5f, ["gravityDir"] = new JsonArray(0f, -1f, 0f), ["dragForce"] = 0.4f }),
                        ["colliderGroups"] = new JsonArray(0),
                    }),
                },
            };
            // This reaches into the JSON node array by Twist's index, which relies on node order
            // matching Nodes.
            var twist = (JsonObject)json["nodes"][Twist];
            twist["extensions"] = new JsonObject
            {
                ["VRMC_node_constraint"] = new JsonObject
                {
                    ["specVersion"] = "1.0",
                    ["constraint"] = new JsonObject { ["roll"] = new JsonObject { ["source"] = Neck, ["rollAxis"] = "Y", ["weight"] = 0.5f } }
                }
            };
        }

        /// <summary>
        /// A 0.8 s VRMA whose rest differs from the test VRM's: its hips (rest 0, 0.9, 0) move by
        /// (0.1, 0.2, 0) and its left upper arm (rest turned 30 degrees about Y) turns 90 degrees
        /// about Z from its rest. Its humanoid keys are the test VRM's.
        /// </summary>
        public static byte[] BuildVrma()
        {
            var model = ModelRoot.CreateModel();
            Vector3 hipsRest = new Vector3(0f, 0.9f, 0f);
            // The arm's rest is 30 degrees (pi/6) about Y, unlike the test VRM's arm, so a player
            // must account for different rests.
            Quaternion armRest = Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 6f);
            var hips = model.UseScene("Scene").CreateNode("VrmaHips");
            hips.LocalTransform = new SharpGLTF.Transforms.AffineTransform(null, null, hipsRest);
            var arm = hips.CreateNode("VrmaArm");
            arm.LocalTransform = new SharpGLTF.Transforms.AffineTransform(null, armRest, new Vector3(0.2f, 0.3f, 0f));
            var animation = model.CreateAnimation("Vrma");
            animation.CreateTranslationChannel(hips, new Dictionary<float, Vector3> { [0f] = hipsRest, [0.8f] = hipsRest + new Vector3(0.1f, 0.2f, 0f) });
            // The quarter turn about Z is multiplied on the right of the rest rotation, so it is
            // taken about the arm's own rested axes.
            animation.CreateRotationChannel(arm, new Dictionary<float, Quaternion>
            {
                [0f] = armRest, [0.8f] = armRest * Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI / 2f)
            });
            return Pack(model.WriteGLB().ToArray(), json =>
            {
                json["extensionsUsed"] = new JsonArray("VRMC_vrm_animation");
                // Node 0 is VrmaHips and node 1 is VrmaArm, the order they were created. They are
                // keyed with the test VRM's Hips and LeftUpperArm bone keys.
                var humanBones = new JsonObject { [Nodes[Hips].bone] = new JsonObject { ["node"] = 0 }, [Nodes[LeftUpperArm].bone] = new JsonObject { ["node"] = 1 } };
                json["extensions"] = new JsonObject
                {
                    ["VRMC_vrm_animation"] = new JsonObject { ["specVersion"] = "1.0", ["humanoid"] = new JsonObject { ["humanBones"] = humanBones } }
                };
            });
        }

        /// <summary>Rewrites a GLB's JSON chunk through edit and packs it again with its BIN chunk.</summary>
        public static byte[] Pack(byte[] glb, Action<JsonObject> edit)
        {
            // A GLB has a 12-byte header, then the JSON chunk's length at offset 12, its type at
            // 16 and its text from 20. The trailing padding spaces parse as whitespace.
            int jsonLength = BitConverter.ToInt32(glb, 12);
            var json = (JsonObject)JsonNode.Parse(Encoding.UTF8.GetString(glb, 20, jsonLength));
            edit(json);
            byte[] text = Encoding.UTF8.GetBytes(json.ToJsonString());
            // This rounds up to a multiple of four; for example 1001 bytes becomes 1004.
            int padded = (text.Length + 3) & ~3;
            // Everything after the JSON chunk, including the BIN chunk's own length and type, is
            // copied unchanged. This holds only if the input's stated JSON length already includes
            // its padding.
            byte[] bin = glb.AsSpan(20 + jsonLength).ToArray();
            using var output = new MemoryStream();
            using var writer = new BinaryWriter(output);
            // BinaryWriter writes little-endian, as GLB needs. This is the header: magic, version
            // 2, and the total length of header, JSON chunk header, padded text and the copied
            // rest.
            writer.Write(0x46546C67u);
            writer.Write(2u);
            writer.Write(12 + 8 + padded + bin.Length);
            // JSON chunk header: its padded length, then its chunk type.
            writer.Write(padded);
            writer.Write(0x4E4F534Au);
            writer.Write(text);
            // GLB pads the JSON chunk with spaces, so the text stays valid JSON.
            for (int i = text.Length; i < padded; i++)
                writer.Write((byte)' ');
            writer.Write(bin);
            return output.ToArray();
        }
    }
}
