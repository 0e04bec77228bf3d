/*
 * Loads a model from the command line and reports the result on the console. Main registers the
 * UniVrm bridge, creates a camera and a controller object, and gives the controller two callbacks
 * that only set local variables. EngineHost.RunUntil runs frames until one of those variables is
 * set or the limit is reached. Print then walks the built hierarchy depth-first, using the
 * Describe overloads to summarise each component's mesh, material and textures. For VRM models,
 * RunAvatar adds five controllers, records a State snapshot, applies inputs, runs 60 frames and
 * prints a second snapshot to compare against the first.
 */
using System;
using System.Linq;
using Strings;
using UnityEngine;
using Valsafen;

namespace Valsafen.Example
{
    /// <summary>
    /// Plays Unity's part: starts the stand-in engine, makes a main camera and a GameObject with
    /// StreamControllerImplementation pointed at the container named by the first argument, runs
    /// frames until the model reports success or failure and prints the scene it built. For a VRM
    /// model it then does a game's part: adds the VRM components, runs frames and prints what
    /// they changed.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Without an argument, the sample container path is used.
            string path = args.Length > 0 ? args[0] : "example/sample.vsf";
            EngineHost.Start();
            // The bridge is registered before the controller is created and before any frame runs.
            UniVrmBridgeRegistry.Register(new UniVrmAddon.UniVrmAddonBridge());

            var camera = new GameObject("Main Camera").AddComponent<Camera>();
            // Unity's Camera.main finds the main camera by this tag.
            camera.gameObject.tag = "MainCamera";
            camera.transform.position = new Vector3(0f, 1.5f, -4f);

            var controller = new GameObject("Model").AddComponent<StreamControllerImplementation>();
            controller.modelAddress = path;
            bool succeeded = false;
            Exception failure = null;
            // The callbacks only set these locals. RunUntil's condition reads them to decide when
            // to stop.
            controller.OnLoadSuccess = () => succeeded = true;
            controller.OnLoadFail = e => failure = e;
            // If the limit of 10000 is reached with neither callback fired, both locals stay unset
            // and the message below reports "no answer".
            EngineHost.RunUntil(() => succeeded || failure != null, 10000);

            if (!succeeded)
            {
                // failure is null when no callback fired, so the type name falls back to "no
                // answer" and the message part is empty.
                Console.WriteLine($"Loading {path} failed: {failure?.GetType().Name ?? "no answer"}: {failure?.Message}");
                return 1;
            }
            Console.WriteLine($"Loaded {path}; the scene:");
            Print(controller.transform, "  ");

            ModelImplementation model = controller.Model;
            // Models that are not VRM end after the scene printout, still returning 0.
            if (model.IsVrm)
            {
                RunAvatar(model.VrmInstance, controller.transform, camera);
            }
            return 0;
        }

        private static void Print(Transform transform, string indent)
        {
            Vector3 p = transform.localPosition;
            Console.WriteLine($"{indent}{transform.name} ({p.x:0.##}, {p.y:0.##}, {p.z:0.##})");
            // Transform is skipped because every GameObject has one and its position is already on
            // the header line.
            foreach (Component component in transform.GetComponents<Component>().Where(c => !(c is Transform)))
            {
                Console.WriteLine($"{indent}  [{component.GetType().Name}]{Describe(component)}");
            }
            // Children print depth-first, each level indented two more spaces. For example, a
            // child of Model prints with four spaces.
            for (int i = 0; i < transform.childCount; i++)
            {
                Print(transform.GetChild(i), indent + "  ");
            }
        }

        private static string Describe(Component component)
        {
            // SkinnedMeshRenderer is a Renderer, so its case must come first or bone counts would
            // never print.
            switch (component)
            {
                case MeshFilter filter:
                    return Describe(filter.sharedMesh);
                case SkinnedMeshRenderer skinned:
                    return Describe(skinned.sharedMesh) + $", {skinned.bones?.Length ?? 0} bones" + Describe(skinned.sharedMaterial);
                case Renderer renderer:
                    return Describe(renderer.sharedMaterial);
                case InstancedMeshRenderer instanced:
                    return $" {instanced.instances?.Length ?? 0} instances of" + Describe(instanced.mesh) + Describe(instanced.material);
                default:
                    return "";
            }
        }

        private static string Describe(Mesh mesh)
        {
            // The triangle count is the index count divided by three, so 36 indices give 12
            // triangles.
            return mesh == null ? " no mesh" : $" mesh {mesh.vertexCount} vertices, {mesh.triangles.Length / 3} triangles, {mesh.blendShapeCount} blend shapes";
        }

        private static string Describe(Material material)
        {
            if (material == null)
            {
                return ", no material";
            }
            // The project's materials carry their colour under its own property; glTF ones as color.
            Color c = material.GetColor(StringTable.Text74());
            // A colour equal to default, with all four channels zero, is treated as unset and
            // replaced by material.color.
            c = c == default ? material.color : c;
            // Only assigned textures are listed, each as width x height.
            string textures = string.Join(", ", material.GetTexturePropertyNames()
                .Select(name => material.GetTexture(name))
                .Where(t => t != null)
                .Select(t => $"{t.width}x{t.height}"));
            return $", material {material.name} (shader {material.shader.name}, colour {c.r:0.###} {c.g:0.###} {c.b:0.###} {c.a:0.###}, textures [{textures}])";
        }

        /// <summary>A game's part for a VRM model.</summary>
        private static void RunAvatar(VrmInstance vrm, Transform avatar, Camera camera)
        {
            // A null Meta prints an empty name.
            Console.WriteLine($"VRM {vrm.SpecVersion} \"{vrm.Meta?.name}\": {vrm.GetAllHumanBones().Count} human bones");
            var expressions = avatar.gameObject.AddComponent<VrmExpressionController>();
            expressions.Initialize(vrm, avatar);
            var lookAt = avatar.gameObject.AddComponent<VrmLookAtController>();
            lookAt.Initialize(vrm);
            var springs = avatar.gameObject.AddComponent<VrmSpringBoneController>();
            springs.Initialize(vrm);
            var firstPerson = avatar.gameObject.AddComponent<VrmFirstPersonController>();
            firstPerson.Initialize(vrm);
            var constraints = avatar.gameObject.AddComponent<VrmConstraintController>();
            constraints.Initialize(vrm);

            // The face is the first skinned renderer whose mesh has blend shapes. When there is
            // none, State reports weight 0.
            SkinnedMeshRenderer face = avatar.GetComponentsInChildren<SkinnedMeshRenderer>().FirstOrDefault(r => r.sharedMesh != null && r.sharedMesh.blendShapeCount > 0);
            Transform eye = vrm.LeftEyeBone;
            // The last joint of the first spring, resolved to its transform; a missing spring
            // bone, joint list or joint gives null.
            Transform springTip = vrm.SpringBone?.springs?[0].joints?.Last() is VrmGltfParser.VrmSpringJoint joint ? vrm.GetBoneByGltfIndex(joint.node.gltfNode) : null;
            // The node of the first node constraint, or null when the model has none.
            Transform constrained = vrm.NodeConstraints?.Length > 0 ? vrm.GetBoneByGltfIndex(vrm.NodeConstraints[0].nodeIndex) : null;
            Transform neck = vrm.GetHumanBone(HumanBodyBones.Neck);
            // Taken before any input is set and before any frame runs, so it shows the state right
            // after loading.
            string before = State(face, eye, springTip, constrained, camera);

            expressions.SetHappy(1f);
            lookAt.SetYawPitch(20f, -10f);
            firstPerson.Setup(camera, 9, 10);
            if (neck != null)
            {
                neck.localRotation = Quaternion.Euler(0f, 40f, 0f);
            }
            // All inputs are set first, so the controllers can act on them during these 60 frames.
            EngineHost.RunFrames(60);

            Console.WriteLine("The VRM components (happy 1, look 20/-10 degrees, first-person layers 9/10, neck turned 40 degrees, 60 frames):");
            Console.WriteLine("  before: " + before);
            Console.WriteLine("  after:  " + State(face, eye, springTip, constrained, camera));
        }

        private static string State(SkinnedMeshRenderer face, Transform eye, Transform springTip, Transform constrained, Camera camera)
        {
            // Formats each component to at most three decimals.
            string F(Vector3 v) => $"({v.x:0.###}, {v.y:0.###}, {v.z:0.###})";
            // Any missing part prints a zero value instead of failing. The culling mask prints in
            // hex so layer bits can be read: layer 9 alone is 200.
            return $"blend shape 0 weight {(face != null ? face.GetBlendShapeWeight(0) : 0f):0.#}"
                + $", layer of {face?.name} {face?.gameObject.layer}, camera mask {camera.cullingMask:X}"
                + $", left eye {F(eye != null ? eye.localEulerAngles : Vector3.zero)}"
                + $", spring tip {F(springTip != null ? springTip.position : Vector3.zero)}"
                + $", constrained node {F(constrained != null ? constrained.localEulerAngles : Vector3.zero)}";
        }
    }
}
