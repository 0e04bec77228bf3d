/*
 * Tests each VRM component by adding it to the test model's controller object, initialising it
 * with the model's VrmInstance, then driving it directly or by running engine frames and checking
 * the transforms, blend shapes, materials and layers it changes. The constructor and Dispose each
 * register a new UniVrmAddonBridge, so a ReadyBridge one test registers in the static registry
 * does not reach later tests. ReadyBridge lets a test put the expression, spring-bone and look-at
 * components on their bridge path. The Near overloads compare floats, vectors, rotations and
 * colours within tolerances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Strings;
using UniVrmAddon;
using UnityEngine;
using Valsafen.Tests.Support;
using Xunit;
using B = Valsafen.Tests.Support.VrmGlbBuilder;

namespace Valsafen.Tests
{
    /// <summary>
    /// Issue 6: the VRM components, added to the streamed test VRM as a game adds them and
    /// initialised with the model's VrmInstance. The UniVRM add-on stand-in is registered: its
    /// look-at, expression, spring-bone and humanoid bridges report UniVRM absent, so those
    /// components take their own paths; constraints and VRMA go through its bridges.
    /// </summary>
    public class VrmComponentTests : IDisposable
    {
        /// <summary>
        /// xUnit constructs the class once per fact, so each test gets its own freshly streamed
        /// model; Dispose releases it.
        /// </summary>
        private readonly VrmTestModel model;

        public VrmComponentTests()
        {
            // Resets the static registry before the model and its components exist, since an
            // earlier test may have left a ReadyBridge or other bridge registered there.
            UniVrmBridgeRegistry.Register(new UniVrmAddonBridge());
            model = new VrmTestModel();
        }

        public void Dispose()
        {
            model.Dispose();
            // Re-registered after disposal so a bridge this test registered does not stay in the
            // static registry for tests that run later.
            UniVrmBridgeRegistry.Register(new UniVrmAddonBridge());
        }

        /// <summary>
        /// An add-on whose expression, spring-bone and look-at bridges initialise while Ready is
        /// set; they do nothing.
        /// </summary>
        private sealed class ReadyBridge : IUniVrmBridge, IUniVrmExpressionBridge, IUniVrmSpringBoneBridge, IUniVrmLookAtBridge
        {
            /// <summary>
            /// Cleared by a test to make IsInitialized false, so components initialised afterwards
            /// find the bridge not ready and take their own paths.
            /// </summary>
            public bool Ready = true;
            public bool IsAvailable => true;
            public bool IsInitialized => Ready;
            /// <summary>
            /// The one object serves as the look-at, expression and spring-bone bridge, so every
            /// component sharing it sees the same Ready flag.
            /// </summary>
            public IUniVrmLookAtBridge CreateLookAtBridge(VrmInstance vrmInstance, MonoBehaviour owner) => this;
            public IUniVrmExpressionBridge CreateExpressionBridge(VrmInstance vrmInstance, MonoBehaviour owner) => this;
            public IUniVrmSpringBoneBridge CreateSpringBoneBridge(VrmInstance vrmInstance, MonoBehaviour owner) => this;
            /// <summary>
            /// Null for the humanoid, animation and constraint bridges, so those components get no
            /// bridge from this add-on.
            /// </summary>
            public IUniVrmHumanoidBridge CreateHumanoidBridge(VrmInstance vrmInstance, MonoBehaviour owner) => null;
            public IUniVrmAnimationBridge CreateAnimationBridge(VrmInstance vrmInstance, MonoBehaviour owner) => null;
            public IUniVrmConstraintBridge CreateConstraintBridge(VrmInstance vrmInstance, MonoBehaviour owner) => null;
            public void SetControlRigEnabled(bool enabled, MonoBehaviour owner) { }
            public Transform LookAtTarget { set { } }
            public void SetYawPitch(float yawDeg, float pitchDeg) { }
            public void ResetLookAt() { }
            public void SetExpression(string expressionName, float weight) { }
            public float GetExpression(string expressionName) => 0f;
            public void ResetAll() { }
            public bool SetEnabled(bool enabled) => true;
            public void Reset() { }
            public void SetGravityPower(float gravityPower) { }
            public void ApplyPhysicsMultipliers(float stiffnessMultiplier, float gravityMultiplier, float dragMultiplier, Vector3 externalForce) { }
            public void RevertToOriginalPhysics() { }
            public void LateUpdateOverride() { }
        }

        /// <summary>
        /// Adds the component to the controller's own game object, the object every component test
        /// works on.
        /// </summary>
        private T Add<T>() where T : Component => model.Controller.gameObject.AddComponent<T>();

        /// <summary>
        /// Absolute difference, default 0.001; used for blend-shape weights (0–100) and degrees
        /// alike.
        /// </summary>
        private static void Near(float expected, float actual, float tolerance = 1e-3f)
        {
            Assert.True(Math.Abs(expected - actual) <= tolerance, $"expected {expected}, got {actual}");
        }

        private static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-4f)
        {
            Assert.True((expected - actual).magnitude <= tolerance, $"expected {expected}, got {actual}");
        }

        /// <summary>
        /// Compares by the angle between the two rotations, so a quaternion and its negation count
        /// as equal; default 0.05°.
        /// </summary>
        private static void Near(Quaternion expected, Quaternion actual, float degrees = 0.05f)
        {
            Assert.True(Quaternion.Angle(expected, actual) <= degrees, $"expected {expected.eulerAngles}, got {actual.eulerAngles}");
        }

        /// <summary>
        /// Each channel, alpha included, must lie within 0.0001.
        /// </summary>
        private static void Near(Color expected, Color actual)
        {
            Assert.True(Math.Abs(expected.r - actual.r) < 1e-4f && Math.Abs(expected.g - actual.g) < 1e-4f
                && Math.Abs(expected.b - actual.b) < 1e-4f && Math.Abs(expected.a - actual.a) < 1e-4f, $"expected {expected}, got {actual}");
        }

        [Fact]
        public void ExpressionController_SetsBoundBlendShapesColoursAndUvs()
        {
            var expressions = Add<VrmExpressionController>();
            // Initialised with the geometry root rather than a renderer list, so the controller
            // finds the renderers and material under it.
            expressions.Initialize(model.Vrm, model.Model.GeometryTransform);
            SkinnedMeshRenderer body = model.Node(B.Body).GetComponent<SkinnedMeshRenderer>();
            // The model holds exactly one MeshRenderer (Single throws otherwise); its material is
            // the one the expressions drive.
            Material material = model.Controller.GetComponentsInChildren<MeshRenderer>().Single().sharedMaterial;
            Assert.Equal(VrmTestModel.MaterialName, material.name);
            // Read before any expression is set, so later checks can interpolate from the
            // material's rest colour.
            Color restColor = material.GetColor(StringTable.Text415());
            string happy = StringTable.Text396(), blink = StringTable.Text402();

            // Custom names are offered lower-cased.
            Assert.Equal(new[] { blink, happy, "wink" }.OrderBy(n => n), expressions.GetAvailableExpressions().OrderBy(n => n));

            // At weight 0.5 each bind moves halfway: blend shape 0 to 50 on the 0–100 scale, the
            // colour halfway to HappyColor, and the texture scale and offset halfway from their
            // rest values (1, 1) and (0, 0).
            expressions.SetExpression(happy, 0.5f);
            Assert.Equal(0.5f, expressions.GetExpression(happy));
            Near(50f, body.GetBlendShapeWeight(0));
            Near(Color.Lerp(restColor, VrmTestModel.HappyColor, 0.5f), material.GetColor(StringTable.Text415()));
            Assert.Equal(new Vector2(1.5f, 1f), material.GetTextureScale(StringTable.Text162()));
            Assert.Equal(VrmTestModel.HappyUvOffset * 0.5f, material.GetTextureOffset(StringTable.Text162()));
            // A weight of 2 is treated as full: shape 0 reaches 100, not 200, and the colour is
            // exactly HappyColor.
            expressions.SetExpression(happy, 2f);
            Near(100f, body.GetBlendShapeWeight(0));
            Near(VrmTestModel.HappyColor, material.GetColor(StringTable.Text415()));

            // Blink is binary: above 0.5 it is fully on, otherwise off.
            expressions.SetExpression(blink, 0.4f);
            // 0.4 is below the blink threshold, so shape 1 stays at 0.
            Near(0f, body.GetBlendShapeWeight(1));
            expressions.SetExpression(blink, 0.6f);
            Near(100f, body.GetBlendShapeWeight(1));
            // Blink cleared first so the following check reads shape 1 as set by wink alone; wink
            // at weight 1 gives 50.
            expressions.SetExpression(blink, 0f);
            expressions.SetExpression("wink", 1f);
            Near(50f, body.GetBlendShapeWeight(1));

            // An unknown name changes no weight: shapes 0 and 1 keep 100 and 50, and a warning
            // naming it is logged.
            expressions.SetExpression("no-such-expression", 1f);
            Assert.Equal(0f, expressions.GetExpression("no-such-expression"));
            Assert.Equal(new[] { 100f, 50f }, new[] { body.GetBlendShapeWeight(0), body.GetBlendShapeWeight(1) });
            // Debug.Messages is searched under its lock so no log write changes it while it is
            // enumerated.
            lock (Debug.Messages)
            {
                Assert.Contains(Debug.Messages, m => m.type == LogType.Warning && m.message.Contains("no-such-expression"));
            }

            // Reset zeroes every offered expression and returns shapes, colour and both texture
            // transforms to their rest values.
            expressions.ResetAllExpressions();
            Assert.All(expressions.GetAvailableExpressions(), n => Assert.Equal(0f, expressions.GetExpression(n)));
            Assert.Equal(new[] { 0f, 0f }, new[] { body.GetBlendShapeWeight(0), body.GetBlendShapeWeight(1) });
            Near(restColor, material.GetColor(StringTable.Text415()));
            Assert.Equal(Vector2.one, material.GetTextureScale(StringTable.Text162()));
            Assert.Equal(Vector2.zero, material.GetTextureOffset(StringTable.Text162()));
        }

        [Fact]
        public void ExpressionController_GivenRenderers_DrivesTheirBlendShapesAndMaterials()
        {
            SkinnedMeshRenderer body = model.Node(B.Body).GetComponent<SkinnedMeshRenderer>();
            Material skin = body.sharedMaterial;
            // Renamed so the expression's material binds, matched by material name, apply to the
            // body's own material.
            skin.name = VrmTestModel.MaterialName;
            Color restColor = skin.GetColor(StringTable.Text415());
            string happy = StringTable.Text396();

            var expressions = Add<VrmExpressionController>();
            // Given an explicit renderer list instead of a geometry root.
            expressions.Initialize(model.Vrm, new[] { body });
            expressions.SetExpression(happy, 1f);
            Near(100f, body.GetBlendShapeWeight(0));
            Near(VrmTestModel.HappyColor, skin.GetColor(StringTable.Text415()));
            expressions.SetExpression(happy, 0f);
            Near(restColor, skin.GetColor(StringTable.Text415()));

            // Started on the bridge, the fallback path also caches the given renderers' materials.
            UniVrmBridgeRegistry.Register(new ReadyBridge());
            // A second controller initialised while ReadyBridge is registered and ready, so it
            // starts on the bridge path.
            var bridged = Add<VrmExpressionController>();
            bridged.Initialize(model.Vrm, new[] { body });
            Assert.True(bridged.IsUsingUniVrm);
            // Switched to the fallback after initialisation; the halfway colour below shows it
            // still reaches the body's material.
            bridged.UseFallbackPath();
            bridged.SetExpression(happy, 0.5f);
            Near(Color.Lerp(restColor, VrmTestModel.HappyColor, 0.5f), skin.GetColor(StringTable.Text415()));
        }

        [Fact]
        public void FirstPersonController_PutsAnnotatedRenderersOnTheirLayers()
        {
            var firstPerson = Add<VrmFirstPersonController>();
            firstPerson.Initialize(model.Vrm);
            Renderer body = model.Node(B.Body).GetComponent<Renderer>();
            Renderer quad = model.Controller.GetComponentsInChildren<MeshRenderer>().Single();
            int bodyLayer = body.gameObject.layer, quadLayer = quad.gameObject.layer;
            // Camera sees layers 0 and 10 (mask 1025) before Setup.
            model.Camera.cullingMask = 1 | 1 << 10;

            // The body is annotated third-person-only.
            firstPerson.Setup(model.Camera, 9, 10);

            // Setup's last argument is the third-person-only layer: the body moves there, and the
            // quad, which is not annotated, keeps its layer.
            Assert.Equal(10, body.gameObject.layer);
            Assert.Equal(quadLayer, quad.gameObject.layer);
            // Mask becomes 513: layer 10 is hidden from the camera and layer 9 shown, with layer 0
            // untouched.
            Assert.Equal(1 | 1 << 9, model.Camera.cullingMask);

            firstPerson.Teardown();
            // Teardown returns the body to the layer it had before Setup.
            Assert.Equal(bodyLayer, body.gameObject.layer);
        }

        /// <summary>
        /// Each humanoid bone paired with its node index in the test VRM; lower limbs and hands or
        /// feet follow their upper bone at +1 and +2. Nineteen pairs.
        /// </summary>
        private static readonly (HumanBodyBones bone, int node)[] HumanNodes =
        {
            (HumanBodyBones.Hips, B.Hips), (HumanBodyBones.Spine, B.Spine), (HumanBodyBones.Chest, B.Chest),
            (HumanBodyBones.Neck, B.Neck), (HumanBodyBones.Head, B.Head), (HumanBodyBones.LeftEye, B.LeftEye),
            (HumanBodyBones.RightEye, B.RightEye), (HumanBodyBones.LeftUpperArm, B.LeftUpperArm),
            (HumanBodyBones.LeftLowerArm, B.LeftUpperArm + 1), (HumanBodyBones.LeftHand, B.LeftUpperArm + 2),
            (HumanBodyBones.RightUpperArm, B.RightUpperArm), (HumanBodyBones.RightLowerArm, B.RightUpperArm + 1),
            (HumanBodyBones.RightHand, B.RightUpperArm + 2), (HumanBodyBones.LeftUpperLeg, B.LeftUpperLeg),
            (HumanBodyBones.LeftLowerLeg, B.LeftUpperLeg + 1), (HumanBodyBones.LeftFoot, B.LeftUpperLeg + 2),
            (HumanBodyBones.RightUpperLeg, B.RightUpperLeg), (HumanBodyBones.RightLowerLeg, B.RightUpperLeg + 1),
            (HumanBodyBones.RightFoot, B.RightUpperLeg + 2),
        };

        [Fact]
        public void HumanoidMapper_MapsTheVrmBones_AndBuildsAHumanAvatar()
        {
            var mapper = Add<VrmHumanoidMapper>();
            mapper.Initialize(model.Vrm);

            // Equal counts mean the mapper maps no bone outside this table.
            Assert.Equal(HumanNodes.Length, mapper.GetBoneMapping().Count);
            foreach (var (bone, node) in HumanNodes)
            {
                Assert.Same(model.Node(node), mapper.GetBone(bone));
            }

            // Builds the avatar on the controller's object, taking the Animator there, and names
            // the avatar with the given string.
            Assert.True(mapper.CreateHumanoidAvatar("TestAvatar"));
            Animator animator = model.Controller.GetComponent<Animator>();
            Assert.Same(animator, mapper.Animator);
            Assert.Same(mapper.Avatar, animator.avatar);
            Assert.Equal("TestAvatar", animator.avatar.name);
            Assert.True(animator.isHuman);
        }

        [Fact]
        public void HumanoidMapper_MapsAPlainSkeletonByBoneNames()
        {
            // Records each created bone under the humanoid bone it should map to, so the mapper's
            // result can be compared whole.
            var bones = new Dictionary<HumanBodyBones, Transform>();
            // Creates a child 0.1 above its parent so every bone in the chain has a non-zero
            // length, and records it in bones.
            Transform Bone(HumanBodyBones bone, string name, Transform parent)
            {
                var t = new GameObject(name).transform;
                t.SetParent(parent, false);
                t.localPosition = Vector3.up * 0.1f;
                bones[bone] = t;
                return t;
            }
            GameObject root = model.Make("Armature");
            // Names are mixed on purpose: a prefixed name, a plain one and a lower-case one must
            // all map.
            Transform hips = Bone(HumanBodyBones.Hips, "J_Bip_C_Hips", root.transform);
            Transform chest = Bone(HumanBodyBones.Chest, "Chest", Bone(HumanBodyBones.Spine, "J_Bip_C_Spine", hips));
            Bone(HumanBodyBones.Head, "head", Bone(HumanBodyBones.Neck, "Neck", chest));
            foreach (string side in new[] { "Left", "Right" })
            {
                // Builds the enum name from side and part, e.g. "Left" + "Hand" gives
                // HumanBodyBones.LeftHand.
                HumanBodyBones Of(string part) => Enum.Parse<HumanBodyBones>(side + part);
                Transform arm = Bone(Of("UpperArm"), side + "UpperArm", chest);
                Bone(Of("Hand"), side + "Hand", Bone(Of("LowerArm"), side + "LowerArm", arm));
                Transform leg = Bone(Of("UpperLeg"), side + "UpperLeg", hips);
                Bone(Of("Toes"), side + "Toes", Bone(Of("Foot"), side + "Foot", Bone(Of("LowerLeg"), side + "LowerLeg", leg)));
            }
            // An extra child under the head whose name matches no bone; the mapping comparison
            // shows it is not mapped.
            new GameObject("Hat").transform.SetParent(bones[HumanBodyBones.Head], false);

            var mapper = root.AddComponent<VrmHumanoidMapper>();
            mapper.InitializeFromSkeleton(root.transform);

            Assert.True(mapper.IsInitialized);
            // Compared as sorted key/value pairs, so the mapping must hold exactly these bones,
            // toes included, each to the created transform.
            Assert.Equal(bones.OrderBy(p => p.Key), mapper.GetBoneMapping().OrderBy(p => p.Key));
            Assert.True(mapper.CreateHumanoidAvatar());
            Assert.True(root.GetComponent<Animator>().isHuman);
        }

        [Fact]
        public void HumanoidMapper_UnderAParent_BuildsTheAvatarOnItsOwnObject()
        {
            // The stage also holds another avatar's hips, ahead of this model.
            GameObject stage = model.Make("Stage");
            // Added before the model is parented, so a node carrying the model's hips name is the
            // stage's first child and comes ahead of the model.
            new GameObject(B.Nodes[B.Hips].name).transform.SetParent(stage.transform, false);
            // The model becomes the stage's last child; the avatar must still build on its own
            // object from its own bones.
            model.Controller.transform.SetParent(stage.transform, false);
            var mapper = Add<VrmHumanoidMapper>();
            mapper.Initialize(model.Vrm);

            Assert.True(mapper.CreateHumanoidAvatar());
            Assert.True(model.Controller.GetComponent<Animator>().isHuman);
        }

        /// <summary>The world direction an eye looks along as (yaw to the right, pitch up), in degrees.</summary>
        private static (float yaw, float pitch) Gaze(Transform eye)
        {
            // Forward axis in world space. Example: f = (0, -0.707, 0.707) gives yaw 0 and pitch
            // -45.
            Vector3 f = eye.rotation * Vector3.forward;
            return (Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, Mathf.Asin(f.y) * Mathf.Rad2Deg);
        }

        [Fact]
        public void LookAtController_TurnsTheEyesWithinTheRangeMaps()
        {
            var lookAt = Add<VrmLookAtController>();
            lookAt.Initialize(model.Vrm);
            Transform left = model.Node(B.LeftEye), right = model.Node(B.RightEye), head = model.Node(B.Head);
            Quaternion leftRest = left.localRotation, rightRest = right.localRotation;
            // The model's four range maps, each giving the eye rotation (scale) reached at its
            // input limit (max).
            var (inner, outer, down, up) = (VrmTestModel.HorizontalInner, VrmTestModel.HorizontalOuter, VrmTestModel.VerticalDown, VrmTestModel.VerticalUp);
            void Eyes(float leftYaw, float rightYaw, float pitch)
            {
                var (ly, lp) = Gaze(left);
                var (ry, rp) = Gaze(right);
                Near(leftYaw, ly, 0.01f);
                Near(rightYaw, ry, 0.01f);
                Near(pitch, lp, 0.01f);
                Near(pitch, rp, 0.01f);
            }

            // To the avatar's right the left eye turns inward and the right eye outward (VRM 1.0).
            lookAt.SetYawPitch(45f, 0f);
            // At 45° to the right each eye turns half its map's scale: the left eye by the inner
            // map, the right by the outer.
            Eyes(inner.scale / 2f, outer.scale / 2f, 0f);
            // -120° lies beyond the yaw range, so both eyes clamp to their full scale; to the left
            // the maps swap, outer on the left eye. Pitch 30 gives half the up scale.
            lookAt.SetYawPitch(-120f, 30f);
            Eyes(-outer.scale, -inner.scale, up.scale / 2f);
            // Direction (0, -1, 1) is straight ahead and 45° down, so only pitch moves, by the
            // down map's scale times 45 over its max.
            lookAt.LookAtDirection(new Vector3(0f, -1f, 1f));
            Eyes(0f, 0f, -down.scale * 45f / down.max);

            // A target is followed each frame, measured from the look-at origin above the head.
            Vector3 origin = head.TransformPoint(new Vector3(0f, 0.06f, 0.02f));
            var target = model.Make("target").transform;
            // Target 2 left and 2 forward of the origin at its height: 45° to the left, level, so
            // the eyes mirror the 45° right case.
            target.position = origin + new Vector3(-2f, 0f, 2f);
            lookAt.LookAtTarget = target;
            // The target is applied during a frame, so the eyes stay put until one runs.
            EngineHost.RunFrame();
            Eyes(-outer.scale / 2f, -inner.scale / 2f, 0f);

            // Cleared first so no later frame turns the eyes back toward the old target after the
            // reset.
            lookAt.LookAtTarget = null;
            lookAt.ResetLookAt();
            // Reset restores the eyes' exact rest local rotations.
            Assert.Equal(leftRest, left.localRotation);
            Assert.Equal(rightRest, right.localRotation);
        }

        [Fact]
        public void SpringBoneController_SwingsTheHairUnderGravity_OutsideTheColliders()
        {
            var springs = Add<VrmSpringBoneController>();
            springs.Initialize(model.Vrm);
            Transform hair = model.Node(B.Hair), tip = model.Node(B.HairTip), head = model.Node(B.Head);
            Quaternion rest = hair.localRotation;
            Vector3 restTip = tip.position;
            // Collider centres are taken in world space from offsets in the head's frame, matching
            // where the tip is measured.
            Vector3 sphere = head.TransformPoint(VrmTestModel.SphereOffset);
            Vector3 capsuleHead = head.TransformPoint(VrmTestModel.CapsuleOffset), capsuleTail = head.TransformPoint(VrmTestModel.CapsuleTail);
            // The smallest tip-to-capsule distance over all frames, used after the loop to show
            // the tip reached the capsule.
            float closestToCapsule = float.MaxValue;

            // At rest the tip is inside the sphere (radius 0.1 plus the joint's 0.02). It is pushed
            // out, then drawn back to the bone's length (as VRM 1.0 does), which may leave it a
            // few millimetres in.
            for (int frame = 0; frame < 90; frame++)
            {
                EngineHost.RunFrame();
                // Distance to the sphere centre must stay at least 0.12 minus the 0.005 allowance.
                Assert.True((tip.position - sphere).magnitude >= 0.1f + 0.02f - 0.005f, $"frame {frame}: tip {tip.position} at {(tip.position - sphere).magnitude:F4} from the sphere");
                Vector3 axis = capsuleTail - capsuleHead;
                // Projection of the tip onto the capsule's segment, clamped to 0..1 so a tip
                // beyond either end is measured to that end's centre.
                float along = Mathf.Clamp01(Vector3.Dot(tip.position - capsuleHead, axis) / axis.sqrMagnitude);
                float toCapsule = (tip.position - (capsuleHead + axis * along)).magnitude;
                closestToCapsule = Math.Min(closestToCapsule, toCapsule);
                Assert.True(toCapsule >= VrmTestModel.CapsuleRadius + 0.02f - 0.005f, $"frame {frame}: tip {tip.position} at {toCapsule:F4} from the capsule");
            }
            // More than 5° from rest shows the simulation moved the hair over 90 frames.
            Assert.True(Quaternion.Angle(rest, hair.localRotation) > 5f, "hair turned " + Quaternion.Angle(rest, hair.localRotation));
            // Gravity draws the tip to the avatar's left (-X), against the capsule; the sphere below
            // keeps it from falling.
            Assert.True(closestToCapsule < VrmTestModel.CapsuleRadius + 0.02f + 0.005f, "the tip came no nearer the capsule than " + closestToCapsule);
            // The tip ended more than 3 cm to -X of its rest position.
            Assert.True(tip.position.x < restTip.x - 0.03f, $"tip {tip.position}, at rest {restTip}");

            // Paused, the hair stays where it is put: reset to rest, it stays there until resumed.
            springs.SetPause(true);
            springs.ResetSpringBones();
            Assert.Equal(rest, hair.localRotation);
            EngineHost.RunFrames(10);
            Assert.Equal(rest, hair.localRotation);
            springs.SetPause(false);
            EngineHost.RunFrames(10);
            // Within 10 frames of resuming the hair moves off rest again by more than 1°.
            Assert.True(Quaternion.Angle(rest, hair.localRotation) > 1f);

            // Disabled, it snaps back to rest and stays there.
            springs.SetEnabled(false);
            Assert.Equal(rest, hair.localRotation);
            EngineHost.RunFrames(10);
            Assert.Equal(rest, hair.localRotation);
        }

        [Fact]
        public void Components_InitialisedAgainWithoutTheBridge_TakeTheirOwnPaths()
        {
            // ReadyBridge is ready, so all three components first initialise onto the bridge.
            var bridge = new ReadyBridge();
            UniVrmBridgeRegistry.Register(bridge);
            var springs = Add<VrmSpringBoneController>();
            var expressions = Add<VrmExpressionController>();
            var lookAt = Add<VrmLookAtController>();
            springs.Initialize(model.Vrm);
            expressions.Initialize(model.Vrm, model.Model.GeometryTransform);
            lookAt.Initialize(model.Vrm);
            Assert.True(springs.IsUsingUniVrm && expressions.IsUsingUniVrm && lookAt.IsUsingUniVrm);

            // With IsInitialized false, initialising the same components again moves each off the
            // bridge onto its own path.
            bridge.Ready = false;
            springs.Initialize(model.Vrm);
            expressions.Initialize(model.Vrm, model.Model.GeometryTransform);
            lookAt.Initialize(model.Vrm);
            Assert.False(springs.IsUsingUniVrm || expressions.IsUsingUniVrm || lookAt.IsUsingUniVrm);

            // The newly parsed chains simulate: the hair swings under gravity.
            Transform hair = model.Node(B.Hair);
            Quaternion rest = hair.localRotation;
            // 30 frames are enough to move the hair more than 1° on the spring-bone component's
            // own path.
            EngineHost.RunFrames(30);
            Assert.True(Quaternion.Angle(rest, hair.localRotation) > 1f);
        }

        [Fact]
        public void RootMotionLock_HoldsTheHipsHeightWithinItsThreshold()
        {
            Transform hips = model.Vrm.HipsBone;
            Vector3 rest = hips.localPosition;
            var rootLock = Add<VrmRootMotionLock>();
            // Locks the given hips transform; the lock is applied each frame.
            rootLock.Initialize(hips);

            hips.localPosition = rest + new Vector3(0.2f, 0.05f, -0.1f);
            EngineHost.RunFrame();
            // The 0.05 rise is removed while the X and Z moves are kept, so only height is held.
            Near(rest + new Vector3(0.2f, 0f, -0.1f), hips.localPosition);

            // A larger rise (a jump) is left alone.
            hips.localPosition = rest + new Vector3(0f, 0.3f, 0f);
            EngineHost.RunFrame();
            Near(rest + new Vector3(0f, 0.3f, 0f), hips.localPosition);
        }

        [Fact]
        public void ConstraintController_RollsTheConstrainedNode()
        {
            var constraints = Add<VrmConstraintController>();
            constraints.Initialize(model.Vrm);
            Transform neck = model.Node(B.Neck), twist = model.Node(B.Twist);
            Quaternion twistRest = twist.localRotation;

            // Twist takes half of the neck's roll about Y.
            neck.localRotation = Quaternion.Euler(0f, 40f, 0f);
            // The constraint is applied during a frame, so the twist node only follows once one
            // runs.
            EngineHost.RunFrame();

            Assert.True(constraints.IsInitialized);
            // 20° is half of the neck's 40° turn about Y, applied on top of the twist's rest
            // rotation.
            Near(twistRest * Quaternion.Euler(0f, 20f, 0f), twist.localRotation);
        }

        [Fact]
        public void VrmaController_LoadsAndPlaysAVrmaThroughTheBridge()
        {
            var player = Add<VrmaController>();
            player.Initialize(model.Vrm);
            Transform hips = model.Node(B.Hips), arm = model.Node(B.LeftUpperArm);
            Vector3 hipsRest = hips.localPosition;
            Quaternion armRest = arm.localRotation;

            // Runs engine frames until the load task finishes; the parsed clip lasts 0.8 s.
            Assert.True(EngineRun.Await(player.LoadFromBytesAsync(B.BuildVrma())));
            Assert.True(player.IsUsingUniVrm);
            Near(0.8f, player.Duration);
            // Without looping, playback stops at the clip's last keys instead of wrapping.
            player.Loop = false;
            player.Play();
            EngineHost.RunFrames(24);

            // Halfway the hips have risen and the arm has turned part of the way; Pause holds it.
            float rise = hips.localPosition.y - hipsRest.y, turn = Quaternion.Angle(armRest, arm.localRotation);
            // Bounds are loose: the pose is checked only as partway between rest and the final
            // keys.
            Assert.True(rise > 0.05f && rise < 0.15f, rise.ToString());
            Assert.True(turn > 20f && turn < 70f, turn.ToString());
            player.Pause();
            // Pose captured on pause; ten later frames must leave it unchanged.
            Vector3 held = hips.localPosition;
            EngineHost.RunFrames(10);
            Near(held, hips.localPosition);

            // Resumed past the end: the last keys relative to the VRMA's rest, on the avatar's rest,
            // mirrored on X; without Loop the pose stays there.
            player.Resume();
            // 40 more frames carry playback past the clip's end.
            EngineHost.RunFrames(40);
            // Final keys mirrored on X: the hips end 0.1 toward -X and 0.2 up from rest, and the
            // arm -90° about Z.
            Near(hipsRest + new Vector3(-0.1f, 0.2f, 0f), hips.localPosition);
            Near(armRest * Quaternion.Euler(0f, 0f, -90f), arm.localRotation);

            // Stop ends playback.
            player.Loop = true;
            // Restarted with looping on, so the pose holding still below shows Stop ends playback
            // rather than reaching the end.
            player.Play();
            EngineHost.RunFrames(6);
            player.Stop();
            held = hips.localPosition;
            EngineHost.RunFrames(10);
            Near(held, hips.localPosition);

            // Bytes that are not a glTF binary, or a glTF without VRMC_vrm_animation, are refused
            // and unload the clip before.
            Assert.False(EngineRun.Await(player.LoadFromBytesAsync(new byte[] { 1, 2, 3, 4 })));
            Assert.False(player.IsLoaded);
            // A valid glTF binary without the VRMA extension is refused too.
            Assert.False(EngineRun.Await(player.LoadFromBytesAsync(B.BuildPlain())));
        }
    }
}
