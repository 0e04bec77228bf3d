using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valsafen
{
    /// <summary>
    /// Controls runtime behavior of VRM SpringBone components.
    /// Implements VRM SpringBone standard for physics-based secondary motion.
    /// </summary>
    [DefaultExecutionOrder(11001)]
    public class VrmSpringBoneController : MonoBehaviour
    {
        private VrmInstance vrmInstance;
        private List<SpringChain> springBoneChains;
        private List<SpringCollider> colliders;
        private List<ColliderGroup> colliderGroups;

        // UniVRM bridge integration
        private bool usingUniVrm = false;
        private IUniVrmSpringBoneBridge springBoneBridge = null;
        
        private bool isInitialized = false;
        
        /// <summary>
        /// Is the SpringBone controller initialized?
        /// </summary>
        public bool IsInitialized
        {
            get { return isInitialized; }
            private set { isInitialized = value; }
        }
        
        /// <summary>
        /// Is UniVRM being used for native SpringBone?
        /// </summary>
        public bool IsUsingUniVrm
        {
            get { return usingUniVrm; }
        }
        
        /// <summary>
        /// Multiplier for SpringBone stiffness (VRM 1.0 compliance).
        /// 1.0 = Use original stiffness from VRM model.
        /// </summary>
        [Header("Global Spring Bone Settings")]
        [SerializeField]
        private float stiffnessMultiplier = 1.0f;
        public float StiffnessMultiplier 
        { 
            get { return stiffnessMultiplier; } 
            set { stiffnessMultiplier = value; } 
        }
        
        /// <summary>
        /// Multiplier for gravity effect on SpringBones (VRM 1.0 compliance).
        /// 1.0 = Use original gravity from VRM model.
        /// </summary>
        [SerializeField]
        private float gravityMultiplier = 1.0f;
        public float GravityMultiplier 
        { 
            get { return gravityMultiplier; } 
            set { gravityMultiplier = value; } 
        }
        
        /// <summary>
        /// Multiplier for drag force on SpringBones (VRM 1.0 compliance).
        /// 1.0 = Use original drag values from VRM model.
        /// </summary>
        [SerializeField]
        private float dragMultiplier = 1.0f;
        public float DragMultiplier 
        { 
            get { return dragMultiplier; } 
            set { dragMultiplier = value; } 
        }

        /// <summary>
        /// Global external force applied to all SpringBones (e.g. wind, turbulence).
        /// </summary>
        [Header("External Forces")]
        [SerializeField]
        private Vector3 externalForce = Vector3.zero;
        public Vector3 ExternalForce
        {
            get { return externalForce; }
            set { externalForce = value; }
        }
        
        /// <summary>
        /// Initializes the SpringBone controller with a VRM instance.
        /// </summary>
        /// <param name="vrmInstance">VRM instance containing SpringBone data</param>
        public void Initialize(VrmInstance vrmInstance)
        {
            // Each call starts with fresh empty lists and without the bridge, so a failed or
            // repeated Initialize never leaves chains or bridge use from an earlier model behind.
            this.vrmInstance = vrmInstance;
            springBoneChains = new List<SpringChain>();
            colliders = new List<SpringCollider>();
            colliderGroups = new List<ColliderGroup>();
            usingUniVrm = false;
            
            // A null or non-VRM instance leaves IsInitialized false, and LateUpdate then does
            // nothing.
            if (this.vrmInstance == null || !this.vrmInstance.IsVrm)
            {
                IsInitialized = false;
                return;
            }
            
            // Try to use UniVRM's native SpringBone first
            springBoneBridge = UniVrmBridgeRegistry.CreateSpringBoneBridge(this.vrmInstance, this);
            // A bridge that was created but did not initialize is still kept in springBoneBridge,
            // but usingUniVrm stays false, so every call takes the manual path.
            if (springBoneBridge != null && springBoneBridge.IsInitialized)
            {
                usingUniVrm = true;
                IsInitialized = true;
                return;
            }
            
            // Fallback to manual SpringBone implementation
            ParseSpringBoneData();
            
            IsInitialized = true;
        }

        /// <summary>
        /// Enables or disables SpringBone simulation.
        /// </summary>
        public bool SetEnabled(bool enabled)
        {
            // If using UniVRM's native bridge, delegate the call
            if (usingUniVrm && springBoneBridge != null)
            {
                // The bridge's result is returned and the component's own enabled flag is left
                // untouched.
                return springBoneBridge.SetEnabled(enabled);
            }

            // Fallback: manual simulation for bone chains
            this.enabled = enabled;
            // Disabling snaps the manual chains back to their bind pose, so re-enabling starts
            // from rest instead of a frozen deflection.
            if (!enabled && springBoneChains != null)
            {
                foreach (var chain in springBoneChains)
                {
                    chain.ResetPose();
                }
            }
            return true;
        }
        
        /// <summary>
        /// Resets all SpringBone chains to their initial bind pose.
        /// Uses UniVRM's Reset if available, otherwise fallback implementation.
        /// </summary>
        public void ResetSpringBones()
        {
            if (usingUniVrm && springBoneBridge != null)
            {
                springBoneBridge.Reset();
            }
            else if (springBoneChains != null)
            {
                // Fallback: Reset all custom chains to bind pose
                foreach (var chain in springBoneChains)
                {
                    chain.ResetPose();
                }
            }
        }
        
        /// <summary>
        /// Pauses or unpauses SpringBone simulation.
        /// Uses the bridge's SetEnabled when the bridge is in use, otherwise fallback implementation.
        /// </summary>
        public void SetPause(bool pause)
        {
            if (usingUniVrm && springBoneBridge != null)
            {
                // Pausing is the inverse of enabling, so pause=true sends SetEnabled(false).
                springBoneBridge.SetEnabled(!pause);
            }
            else
            {
                // Fallback: Enable/disable the component itself for custom chains
                this.enabled = !pause;
            }
        }
        
        /// <summary>
        /// Sets the gravity power parameter for all SpringBones.
        /// </summary>
        /// <param name="gravityPower">Gravity power value</param>
        public void SetGravityPower(float gravityPower)
        {
            if (usingUniVrm && springBoneBridge != null)
            {
                springBoneBridge.SetGravityPower(gravityPower);
            }
            else
            {
                // Fallback: Set gravity for custom chains
                if (springBoneChains != null)
                {
                    foreach (var chain in springBoneChains)
                    {
                        // This overwrites each joint's own gravity power from the model with one
                        // shared value. The gravity multiplier is still applied on top of it.
                        chain.SetGravityPower(gravityPower);
                    }
                }
            }
        }

        /// <summary>
        /// Applies global physics multipliers to all SpringBones.
        /// </summary>
        public void ApplyPhysicsMultipliers(float stiffnessMultiplier, float gravityMultiplier, float dragMultiplier, Vector3 externalForce)
        {
            if (usingUniVrm && springBoneBridge != null)
            {
                springBoneBridge.ApplyPhysicsMultipliers(stiffnessMultiplier, gravityMultiplier, dragMultiplier, externalForce);
            }
            else
            {
                // In manual mode these fields feed every Simulate call in LateUpdate, so the new
                // values take effect on the next frame.
                this.stiffnessMultiplier = stiffnessMultiplier;
                this.gravityMultiplier = gravityMultiplier;
                this.dragMultiplier = dragMultiplier;
                this.externalForce = externalForce;
            }
        }

        /// <summary>
        /// Reverts all physics parameters to original VRM values.
        /// </summary>
        public void RevertToOriginalPhysics()
        {
            if (usingUniVrm && springBoneBridge != null)
            {
                springBoneBridge.RevertToOriginalPhysics();
            }
            else
            {
                // A multiplier of 1 and zero force make Simulate use the per-joint values from the
                // model unchanged.
                this.stiffnessMultiplier = 1.0f;
                this.gravityMultiplier = 1.0f;
                this.dragMultiplier = 1.0f;
                this.externalForce = Vector3.zero;
            }
        }

        // Legacy compatibility properties
        [Obsolete("Use StiffnessMultiplier instead")]
        public float Stiffness
        {
            get { return stiffnessMultiplier; }
            set { stiffnessMultiplier = value; }
        }
        
        /// <summary>
        /// Setting this legacy property writes the gravity multiplier, not the per-joint gravity
        /// power that SetGravityPower changes.
        /// </summary>
        [Obsolete("Use GravityMultiplier instead")]
        public float GravityPower
        {
            get { return gravityMultiplier; }
            set { gravityMultiplier = value; }
        }

        [Obsolete("Use ExternalForce instead")]
        public Vector3 GravityDirection
        {
            // Reads back the normalized external force, and falls back to straight down when that
            // force is zero. The setter stores the raw vector, so a value written here can read
            // back with a different length.
            get { return externalForce.sqrMagnitude > 0f ? externalForce.normalized : Vector3.down; }
            set { externalForce = value; }
        }
        
        [Obsolete("Use DragMultiplier instead")]
        public float DragForce
        {
            get { return dragMultiplier; }
            set { dragMultiplier = value; }
        }

        /// <summary>
        /// Updates SpringBone physics simulation.
        /// Uses UniVRM when available, otherwise fallback to manual implementation.
        /// </summary>
        void LateUpdate()
        {
            if (!IsInitialized)
            {
                return;
            }
            
            // Use UniVRM if bridge exists
            if (usingUniVrm)
            {
                // The bridge's override runs here instead of the manual simulation.
                // DefaultExecutionOrder(11001) places this after most other LateUpdate scripts.
                springBoneBridge?.LateUpdateOverride();
                return;
            }
            
            // Manual Fallback
            float deltaTime = Time.deltaTime;
            // A zero delta, for example when the game is paused with timeScale 0, would make all
            // forces zero while the verlet velocity kept moving, so the step is skipped.
            if (deltaTime <= 0)
            {
                return;
            }

            // Update collider world positions
            foreach (var collider in colliders)
            {
                collider?.UpdateWorldPoints();
            }

            // Update all manual spring bone chains with multipliers
            foreach (var chain in springBoneChains)
            {
                chain.Simulate(deltaTime, stiffnessMultiplier, gravityMultiplier, dragMultiplier, externalForce);
            }
        }
        
        /// <summary>
        /// Parses SpringBone data from VRM extensions.
        /// </summary>
        private void ParseSpringBoneData()
        {
            var vrmSpringBone = vrmInstance?.SpringBone;
            if (vrmSpringBone == null)
            {
                return;
            }
            
            // The order matters here: groups refer to colliders by index into the colliders list,
            // and springs refer to groups by index into colliderGroups.
            ParseColliders(vrmSpringBone);
            ParseColliderGroups(vrmSpringBone);
            ParseSpringBonesSettings(vrmSpringBone);
        }

        private void ParseColliders(VrmGltfParser.VrmSpringBone vrmSpringBone)
        {
            if (vrmSpringBone.colliders == null)
            {
                return;
            }

            foreach (var vrmCollider in vrmSpringBone.colliders)
            {
                // A collider that cannot be resolved keeps its slot as null, so group indices in
                // the source data still point at the collider listed at that position.
                if (vrmCollider?.node == null)
                {
                    colliders.Add(null);
                    continue;
                }

                var boneTransform = vrmInstance.GetBoneByGltfIndex(vrmCollider.node.gltfNode);
                if (boneTransform == null)
                {
                    Debug.LogWarning($"[SpringBoneController] Collider bone not found at index {vrmCollider.node.gltfNode}");
                    colliders.Add(null);
                    continue;
                }

                var colliderInfo = new SpringCollider(boneTransform, vrmCollider.shape);
                colliders.Add(colliderInfo);
            }
        }

        private void ParseColliderGroups(VrmGltfParser.VrmSpringBone vrmSpringBone)
        {
            if (vrmSpringBone.colliderGroups == null)
            {
                return;
            }

            foreach (var colliderGroup in vrmSpringBone.colliderGroups)
            {
                var group = new ColliderGroup(colliderGroup.name);
                if (colliderGroup.colliderIndices != null)
                {
                    foreach (int colliderIdx in colliderGroup.colliderIndices)
                    {
                        // Indices out of range or of unresolved colliders are dropped silently, and
                        // the group is still added so that group indices stay aligned.
                        if (colliderIdx >= 0 && colliderIdx < colliders.Count && colliders[colliderIdx] != null)
                        {
                            group.memberColliders.Add(colliders[colliderIdx]);
                        }
                    }
                }
                colliderGroups.Add(group);
            }
        }

        private void ParseSpringBonesSettings(VrmGltfParser.VrmSpringBone vrmSpringBone)
        {
            if (vrmSpringBone.springs == null)
            {
                return;
            }

            foreach (var vrmSpring in vrmSpringBone.springs)
            {
                // A spring needs at least two joints to form one head-to-tail segment.
                if (vrmSpring?.joints == null || vrmSpring.joints.Length < 2)
                {
                    continue;
                }

                // Determine center transform
                Transform centerTransform = null;
                if (vrmSpring.center != null)
                {
                    // An unresolved center node leaves this null, which makes the joints simulate
                    // in world space.
                    centerTransform = vrmInstance.GetBoneByGltfIndex(vrmSpring.center.gltfNode);
                }

                // Collect Collider Groups for this Spring
                List<SpringCollider> springColliders = new List<SpringCollider>();
                if (vrmSpring.colliderGroupIndices != null)
                {
                    foreach (int groupIdx in vrmSpring.colliderGroupIndices)
                    {
                        if (groupIdx >= 0 && groupIdx < colliderGroups.Count)
                        {
                            springColliders.AddRange(colliderGroups[groupIdx].memberColliders);
                        }
                    }
                }

                // Create SpringBone segments for this spring

                var segments = new List<SpringJoint>();
                // Each segment pairs joint i with joint i+1 and takes its physics parameters from
                // the head joint. Four joints give three segments, and the last joint only serves
                // as a tail.
                for (int i = 0; i < vrmSpring.joints.Length - 1; i++)
                {
                    var headJoint = vrmSpring.joints[i];
                    var tailJoint = vrmSpring.joints[i + 1];

                    if (headJoint?.node == null || tailJoint?.node == null)
                    {
                        continue;
                    }

                    var headTransform = vrmInstance.GetBoneByGltfIndex(headJoint.node.gltfNode);
                    var tailTransform = vrmInstance.GetBoneByGltfIndex(tailJoint.node.gltfNode);

                    if (headTransform == null || tailTransform == null)
                    {
                        Debug.LogWarning($"[SpringBoneController] Joint bones not found at indices {headJoint.node.gltfNode} and {tailJoint.node.gltfNode}");
                        continue;
                    }

                    Vector3 gravityDirection = Vector3.down;
                    if (headJoint.gravityDir != null && headJoint.gravityDir.Length >= 3)
                    {
                        // glTF space; the importer mirrors X into Unity space.
                        gravityDirection = new Vector3(-headJoint.gravityDir[0], headJoint.gravityDir[1], headJoint.gravityDir[2]);
                    }

                    var segment = new SpringJoint(
                        headTransform,
                        tailTransform,
                        headJoint.stiffness,
                        headJoint.gravityPower,
                        gravityDirection,
                        headJoint.dragForce,
                        headJoint.hitRadius,
                        springColliders,
                        centerTransform
                    );

                    segments.Add(segment);
                }

                // Springs whose segments all failed to resolve are dropped, not added as empty
                // chains.
                if (segments.Count > 0)
                {
                    var chain = new SpringChain(vrmSpring.name ?? "SpringBone", segments);
                    springBoneChains.Add(chain);
                }
            }
        }

        /// <summary>
        /// Represents a chain of SpringBone segments that simulate physics-based motion.
        /// </summary>
        private class SpringChain
        {
            public readonly string name;
            public readonly List<SpringJoint> joints;
            
            public SpringChain(string name, List<SpringJoint> joints)
            {
                this.name = name;
                this.joints = joints;
            }
            
            public void ResetPose()
            {
                foreach (var segment in joints)
                {
                    segment.ResetJoint();
                }
            }
            
            /// <summary>
            /// Updates all segments in the chain with external force parameters.
            /// </summary>
            public void Simulate(float deltaTime, float stiffnessMultiplier, float gravityMultiplier, float dragMultiplier, Vector3 externalForce)
            {
                foreach (var segment in joints)
                {
                    segment.Simulate(deltaTime, stiffnessMultiplier, gravityMultiplier, dragMultiplier, externalForce);
                }
            }
            
            public void SetGravityPower(float gravityPower)
            {
                foreach (var segment in joints)
                {
                    segment.SetGravityPower(gravityPower);
                }
            }
        }

        /// <summary>
        /// Represents runtime information for a SpringBone collider.
        /// </summary>
        private class SpringCollider
        {
            public readonly Transform Bone;
            public readonly bool isCapsule;
            public readonly Vector3 localOffset;
            public readonly float radius;
            /// <summary>
            /// Only set for capsules. Spheres keep it at zero.
            /// </summary>
            public readonly Vector3 localTail; // For capsule shape: local offset to tail end
            
            // Cached world transformed positions for physics calculation
            private Vector3 worldHead;
            private Vector3 worldTail;
            
            /// <summary>
            /// The collider's head and tail points in world space, as of the last UpdateWorldPoints.
            /// </summary>
            public Vector3 GetWorldHead() => worldHead;
            public Vector3 GetWorldTail() => worldTail;
            
            public SpringCollider(Transform boneTransform, VrmGltfParser.VrmColliderShape shape)
            {
                this.Bone = boneTransform;
                
                if (shape != null)
                {
                    // Any type other than the capsule type the parser writes (compared without
                    // regard to case), including a missing type, is treated as a sphere.
                    if (string.Equals(shape.type, Strings.StringTable.Text559(), StringComparison.OrdinalIgnoreCase))
                    {
                        isCapsule = true;
                        if (shape.tail != null && shape.tail.Length >= 3)
                        {
                            localTail = new Vector3(-shape.tail[0], shape.tail[1], shape.tail[2]);
                        }
                        else
                        {
                            localTail = Vector3.zero;
                        }
                    }
                    else
                    {
                        isCapsule = false;
                        localTail = Vector3.zero;
                    }
                    
                    radius = shape.radius;
                    
                    if (shape.offset != null && shape.offset.Length >= 3)
                    {
                        // glTF space, like the tail; the importer mirrors X into Unity space.
                        localOffset = new Vector3(-shape.offset[0], shape.offset[1], shape.offset[2]);
                    }
                    else
                    {
                        localOffset = Vector3.zero;
                    }
                }
                else
                {
                    isCapsule = false;
                    localOffset = Vector3.zero;
                    // With no shape data, the collider becomes a sphere at the bone origin with a
                    // radius of 0.05.
                    radius = 0.05f;
                    localTail = Vector3.zero;
                }
            }

            public void UpdateWorldPoints()
            {
                if (Bone == null)
                {
                    return;
                }

                worldHead = Bone.TransformPoint(localOffset);
                if (isCapsule)
                {
                    // For spheres worldTail is never written, so it stays at its default.
                    worldTail = Bone.TransformPoint(localTail);
                }
            }
            
            /// <summary>
            /// Calculates the normal and penetration depth for a sphere against this collider.
            /// </summary>
            public (Vector3 normal, float penetration) SampleSignedDistance(Vector3 spherePos, float sphereRadius)
            {
                if (isCapsule)
                {
                    return CalculateCapsuleNormalAndPenetration(spherePos, sphereRadius);
                }
                else
                {
                    return CalculateSphereNormalAndPenetration(spherePos, sphereRadius);
                }
            }
            
            private (Vector3 normal, float penetration) CalculateSphereNormalAndPenetration(Vector3 spherePos, float sphereRadius)
            {
                Vector3 diff = spherePos - GetWorldHead(); // Use the head point as the sphere center
                float distance = diff.magnitude;
                // A negative value means the spheres overlap. For example, a distance of 0.1 with
                // radii 0.05 and 0.08 gives -0.03.
                float penetration = distance - radius - sphereRadius;
                // When the centers nearly coincide, the push-out direction falls back to up.
                Vector3 normal = diff.sqrMagnitude > 0.0001f ? diff.normalized : Vector3.up;
                return (normal, penetration);
            }
            
            private (Vector3 normal, float penetration) CalculateCapsuleNormalAndPenetration(Vector3 spherePos, float sphereRadius)
            {
                Vector3 segment = GetWorldTail() - GetWorldHead();
                Vector3 dir = spherePos - GetWorldHead();
                float dot = Vector3.Dot(segment, dir);
                float segmentLenSqr = segment.sqrMagnitude;
                
                // Clamp closest point to segment endpoints
                if (dot > 0f && segmentLenSqr > 0.0001f)
                {
                    if (dot > segmentLenSqr)
                    {
                        dir -= segment; // At or past tail
                    }
                    else
                    {
                        dir -= segment * (dot / segmentLenSqr); // Along segment
                    }
                }
                
                float distance = dir.magnitude;
                float penetration = distance - radius - sphereRadius;
                Vector3 normal = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.up;
                
                return (normal, penetration);
            }
        }

        /// <summary>
        /// Internal representation of a VRM Collider Group.
        /// </summary>
        private class ColliderGroup
        {
            public readonly string name;
            public readonly List<SpringCollider> memberColliders;
            
            public ColliderGroup(string name)
            {
                this.name = name ?? "";
                memberColliders = new List<SpringCollider>();
            }
        }

        /// <summary>
        /// Represents a single segment of a SpringBone chain.
        /// Handles physics simulation for one bone-to-bone connection.
        /// </summary>
        private class SpringJoint
        {
            private readonly Transform headBone;
            private readonly Transform tailBone;
            private readonly Transform centerSpaceBone; // VRM 1.0 simulation space center
            private readonly Quaternion initialLocalRotation;
            private readonly Vector3 boneAxis; // Local rest direction (pointing at tail in rest pose)
            private readonly float boneLength; // Rest length
            private readonly float stiffnessForce;
            private float gravityPower;
            private readonly Vector3 gravityDirection;
            private readonly float dragForce;
            private readonly float hitRadius;
            private readonly List<SpringCollider> localColliders;
            
            // Verlet integration state in simulation space
            private Vector3 currentTailPos;
            private Vector3 prevTailPos;

            // Convert world coordinates to physics simulation space (and vice versa)
            private Vector3 WorldToSim(Vector3 worldPos)
            {
                if (centerSpaceBone == null) return worldPos;
                return centerSpaceBone.InverseTransformPoint(worldPos);
            }
            
            private Vector3 SimToWorld(Vector3 simPos)
            {
                if (centerSpaceBone == null) return simPos;
                return centerSpaceBone.TransformPoint(simPos);
            }
            
            public SpringJoint(Transform headBone, Transform tailBone, float stiffness, float gravityPower, 
                Vector3 gravityDirection, float dragForce, float hitRadius, List<SpringCollider> colliders, Transform centerSpaceBone)
            {
                this.headBone = headBone;
                this.tailBone = tailBone;
                this.centerSpaceBone = centerSpaceBone;
                this.stiffnessForce = stiffness;
                this.gravityPower = gravityPower;
                // A zero gravity vector from the model falls back to down, so the direction always
                // has unit length.
                this.gravityDirection = gravityDirection.sqrMagnitude > 0.0001f ? gravityDirection.normalized : Vector3.down;
                this.dragForce = Mathf.Clamp01(dragForce);
                
                // VRM 1.0: Ensure hit radius is non-negative
                this.hitRadius = Mathf.Max(0f, hitRadius);
                this.localColliders = colliders ?? new List<SpringCollider>();
                
                // Cache initial local rotation
                initialLocalRotation = headBone.localRotation;
                
                // Determine bone length and axis
                Vector3 worldTailPos = tailBone.position;
                Vector3 headPos = headBone.position;
                boneLength = Vector3.Distance(headPos, worldTailPos);
                // Bones that nearly coincide fall back to a 0.07 rest length pointing down, so the
                // length constraint never divides by zero.
                if (boneLength > 0.0001f)
                {
                    boneAxis = headBone.InverseTransformPoint(worldTailPos).normalized;
                }
                else
                {
                    boneAxis = Vector3.down;
                    boneLength = 0.07f; // Default fallback
                }
                
                // Initialize verlet state
                currentTailPos = WorldToSim(worldTailPos);
                prevTailPos = currentTailPos;
            }

            /// <summary>
            /// Resets this segment to its original bind pose.
            /// </summary>
            public void ResetJoint()
            {
                headBone.localRotation = initialLocalRotation;
                
                // Reset verlet state tracking in simulation space
                Vector3 worldTailPos = tailBone.position;
                // Current and previous are set equal, which clears the stored velocity.
                currentTailPos = WorldToSim(worldTailPos);
                prevTailPos = currentTailPos;
            }
            
            public void SetGravityPower(float newGravityPower)
            {
                gravityPower = newGravityPower;
            }

            public void Simulate(float deltaTime, float stiffnessMultiplier, float gravityMultiplier, float dragMultiplier, Vector3 externalForce)
            {
                if (headBone == null) return;
                
                Vector3 head = headBone.position;
                // Uses the parent's current rotation, so the rest direction follows the animated
                // parent every frame.
                Quaternion parentRotation = headBone.parent != null ? headBone.parent.rotation : Quaternion.identity;

                // Bring the verlet state back into world space
                Vector3 currentTail = SimToWorld(currentTailPos);
                Vector3 prevTail = SimToWorld(prevTailPos);
                
                // Calculate step force parameters
                float stiffness = stiffnessForce * stiffnessMultiplier;
                // The clamp keeps the damping factor (1 - drag) between 0 and 1, so a multiplier
                // above 1 cannot make the velocity reverse or grow.
                float actualDrag = Mathf.Clamp01(dragForce * dragMultiplier);
                float actualGravityPower = gravityPower * gravityMultiplier;

                // Apply auto-scale compensation to retain standard physical behavior on humanoid scale model changes.
                Vector3 lossyScale = headBone.lossyScale;
                // Forces scale with the largest absolute axis of lossyScale. For example, with a
                // scale of 2, each step moves twice as far so the motion matches the bone's larger
                // length. A scale near zero is treated as 1.
                float scaleFactor = Mathf.Max(Mathf.Abs(lossyScale.x), Mathf.Max(Mathf.Abs(lossyScale.y), Mathf.Abs(lossyScale.z)));
                if (scaleFactor < 0.001f) scaleFactor = 1.0f;

                // Compute gravity and external force acceleration
                Vector3 totalExternalAccel = (gravityDirection * actualGravityPower + externalForce) * deltaTime * scaleFactor;
                
                // Stiffness pulls the tail along the rest direction of the bone
                Vector3 stiffnessForceVec = parentRotation * initialLocalRotation * boneAxis * stiffness * deltaTime * scaleFactor;
                
                // Damped verlet velocity (current minus previous tail position)
                Vector3 dampingVel = (currentTail - prevTail) * (1.0f - actualDrag);
                
                // Compute target tail position in world space
                Vector3 nextTailPos = currentTail + dampingVel + stiffnessForceVec + totalExternalAccel;
                
                // Constrain to bone length around the head
                Vector3 deltaToTail = nextTailPos - head;
                // After forces are applied, the tail is projected back onto the rest length, which
                // keeps the bone from stretching. The step is skipped when the tail lands on the
                // head.
                if (deltaToTail.sqrMagnitude > 0.0001f)
                {
                    nextTailPos = head + deltaToTail.normalized * boneLength;
                }
                
                // Apply SphereCollider resolutions in world space
                nextTailPos = ApplySphereColliders(nextTailPos, head);
                
                // Save new coordinates for verlet next frame
                prevTailPos = currentTailPos;
                currentTailPos = WorldToSim(nextTailPos);
                
                // Calculate final rotation to direct head towards target tail
                UpdateHeadBoneRotation(parentRotation, nextTailPos);
            }
            
            private Vector3 ApplySphereColliders(Vector3 worldPos, Vector3 originPos)
            {
                if (localColliders.Count == 0)
                {
                    return worldPos;
                }
                
                // VRM Specification: Sphere is effectively (Radius + HitRadius)
                float effectiveRadius = hitRadius;
                
                foreach (var collider in localColliders)
                {
                    // Test the current bone tail head coordinate against the collider volume
                    var (normal, penetration) = collider.SampleSignedDistance(worldPos, effectiveRadius);
                    
                    // Colliders are resolved one after another in list order, so a later push can
                    // move the tail back into an earlier collider.
                    if (penetration < 0)
                    {
                        // Extrude position out to the exact boundary surface
                        worldPos -= normal * penetration;
                        
                        // Re-constrain to rest bone length
                        Vector3 diff = worldPos - originPos;
                        if (diff.sqrMagnitude > 0.0001f)
                        {
                            worldPos = originPos + diff.normalized * boneLength;
                        }
                    }
                }
                
                return worldPos;
            }
            
            private void UpdateHeadBoneRotation(Quaternion parentRotation, Vector3 targetWorldPos)
            {
                if (headBone == null)
                {
                    return;
                }
                
                // Calculate the direction from head to target
                Vector3 headPos = headBone.position;
                Vector3 headToTailDir = targetWorldPos - headPos;
                if (headToTailDir.sqrMagnitude < 0.0001f)
                {
                    return;
                }
                
                // World space rotation chain from local rest space
                Quaternion worldRotationNoInertia = parentRotation * initialLocalRotation;
                
                // Calculate rotation that transforms current boneAxis -> target direction
                Quaternion rotation = Quaternion.FromToRotation(
                    worldRotationNoInertia * boneAxis,
                    headToTailDir.normalized);
                    
                // Set world rotation
                headBone.rotation = rotation * worldRotationNoInertia;
            }
        }
    }
}
