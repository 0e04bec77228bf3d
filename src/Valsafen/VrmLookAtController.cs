using UnityEngine;
using static Valsafen.VrmGltfParser;

namespace Valsafen
{
    /// <summary>
    /// Controls VRM look-at functionality (head and eye movement)
    /// </summary>
    public class VrmLookAtController : MonoBehaviour
    {
        private VrmInstance vrmInstance;
        private Transform headBone;
        private Transform leftEyeBone;
        private Transform rightEyeBone;
        private Transform lookAtTarget;
        private Vector3 lookAtOffset;
        private string lookAtType;
        /// <summary>
        /// Set only when the bridge initializes; in that case the eye bones and range maps stay
        /// unset.
        /// </summary>
        private bool isUsingUniVrm;
        private IUniVrmLookAtBridge univrmBridge;
        
        // Range maps for look-at angles
        private VrmRangeMap rangeMapHorizontalInner;
        private VrmRangeMap rangeMapHorizontalOuter;
        private VrmRangeMap rangeMapVerticalDown;
        private VrmRangeMap rangeMapVerticalUp;
        
        // Default eye rotations
        private Quaternion defaultLeftEyeRotation;
        private Quaternion defaultRightEyeRotation;
        
        public bool IsInitialized { get; private set; }
        public bool IsUsingUniVrm => isUsingUniVrm;
        public Transform LookAtTarget 
        { 
            get => lookAtTarget; 
            // The target is also passed to the bridge, so the bridge keeps the same target.
            set 
            { 
                lookAtTarget = value;
                if (univrmBridge != null)
                {
                    univrmBridge.LookAtTarget = value;
                }
            }
        }

        /// <summary>
        /// Initializes the look-at controller with a VrmInstance
        /// </summary>
        public void Initialize(VrmInstance vrmInstance)
        {
            this.vrmInstance = vrmInstance;

            if (this.vrmInstance == null || !this.vrmInstance.IsVrm)
            {
                return;
            }

            isUsingUniVrm = false;
            // Try to use UniVRM if available
            univrmBridge = UniVrmBridgeRegistry.CreateLookAtBridge(this.vrmInstance, this);
            
            if (univrmBridge != null && univrmBridge.IsInitialized)
            {
                isUsingUniVrm = true;
                headBone = this.vrmInstance.HeadBone;
                lookAtOffset = this.vrmInstance.LookAtOffset;
                IsInitialized = true;
                return;
            }

            // Fallback: manual initialization
            var lookAt = this.vrmInstance.LookAt;
            if (lookAt == null)
            {
                return;
            }

            // Get bones
            headBone = this.vrmInstance.HeadBone;
            leftEyeBone = this.vrmInstance.LeftEyeBone;
            rightEyeBone = this.vrmInstance.RightEyeBone;
            lookAtOffset = this.vrmInstance.LookAtOffset;
            lookAtType = lookAt.type;

            // Store range maps
            rangeMapHorizontalInner = lookAt.rangeMapHorizontalInner;
            rangeMapHorizontalOuter = lookAt.rangeMapHorizontalOuter;
            rangeMapVerticalDown = lookAt.rangeMapVerticalDown;
            rangeMapVerticalUp = lookAt.rangeMapVerticalUp;

            // Store default rotations
            if (leftEyeBone != null)
            {
                defaultLeftEyeRotation = leftEyeBone.localRotation;
            }

            if (rightEyeBone != null)
            {
                defaultRightEyeRotation = rightEyeBone.localRotation;
            }

            IsInitialized = headBone != null;
        }

        /// <summary>
        /// Sets the look-at target to a world position
        /// </summary>
        public void LookAt(Vector3 worldPosition)
        {
            if (isUsingUniVrm && univrmBridge != null)
            {
                // The transform target is cleared on the bridge so it does not override the angles
                // sent next.
                univrmBridge.LookAtTarget = null; // Clear transform target
                // Calculate yaw/pitch and use those
                univrmBridge.SetYawPitch(CalculateYaw(worldPosition), CalculatePitch(worldPosition));
                return;
            }

            // A null headBone also covers the bridge path when the head was not found.
            if (!IsInitialized || headBone == null)
            {
                return;
            }

            // Calculate direction to target
            Vector3 headPosition = headBone.TransformPoint(lookAtOffset);
            Vector3 directionToTarget = worldPosition - headPosition;

            // Convert to local space
            Vector3 localDirection = headBone.InverseTransformDirection(directionToTarget);

            // Calculate yaw (horizontal) and pitch (vertical) angles
            float yaw = Mathf.Atan2(localDirection.x, localDirection.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Atan2(localDirection.y, new Vector2(localDirection.x, localDirection.z).magnitude) * Mathf.Rad2Deg;

            // Apply look-at based on type
            ApplyLookAt(yaw, pitch);
        }

        /// <summary>
        /// Sets the look-at direction (relative to head)
        /// </summary>
        public void LookAtDirection(Vector3 worldDirection)
        {
            // With UniVRM the angles go to the bridge through SetYawPitch.
            if (!IsInitialized || headBone == null)
            {
                return;
            }

            // Convert to local space
            Vector3 localDirection = headBone.InverseTransformDirection(worldDirection);

            // Calculate yaw and pitch
            float yaw = Mathf.Atan2(localDirection.x, localDirection.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Atan2(localDirection.y, new Vector2(localDirection.x, localDirection.z).magnitude) * Mathf.Rad2Deg;

            SetYawPitch(yaw, pitch);
        }

        /// <summary>
        /// Sets look-at angles directly (yaw and pitch in degrees)
        /// </summary>
        public void SetYawPitch(float yaw, float pitch)
        {
            if (isUsingUniVrm && univrmBridge != null)
            {
                univrmBridge.SetYawPitch(yaw, pitch);
                return;
            }

            ApplyLookAt(yaw, pitch);
        }

        /// <summary>
        /// Resets look-at to default (center)
        /// </summary>
        public void ResetLookAt()
        {
            if (isUsingUniVrm && univrmBridge != null)
            {
                univrmBridge.ResetLookAt();
                return;
            }

            if (leftEyeBone != null)
            {
                leftEyeBone.localRotation = defaultLeftEyeRotation;
            }

            if (rightEyeBone != null)
            {
                rightEyeBone.localRotation = defaultRightEyeRotation;
            }
        }

        private void LateUpdate()
        {
            // With the bridge, the bridge follows the target itself, so this frame's update is
            // skipped.
            if (!IsInitialized || isUsingUniVrm)
            {
                return;
            }

            // Automatically look at target if set
            if (lookAtTarget != null)
            {
                LookAt(lookAtTarget.position);
            }
        }

        #region Private Methods

        private float CalculateYaw(Vector3 worldPosition)
        {
            if (headBone == null) return 0f;
            
            Vector3 headPosition = headBone.TransformPoint(lookAtOffset);
            Vector3 directionToTarget = worldPosition - headPosition;
            Vector3 localDirection = headBone.InverseTransformDirection(directionToTarget);
            return Mathf.Atan2(localDirection.x, localDirection.z) * Mathf.Rad2Deg;
        }

        private float CalculatePitch(Vector3 worldPosition)
        {
            if (headBone == null) return 0f;
            
            Vector3 headPosition = headBone.TransformPoint(lookAtOffset);
            Vector3 directionToTarget = worldPosition - headPosition;
            Vector3 localDirection = headBone.InverseTransformDirection(directionToTarget);
            return Mathf.Atan2(localDirection.y, new Vector2(localDirection.x, localDirection.z).magnitude) * Mathf.Rad2Deg;
        }

        private void ApplyLookAt(float yaw, float pitch)
        {
            // Only the bone type rotates anything; any other type leaves the eyes untouched. VRM 1.0
            // writes the type in lower case ("bone"), so the test ignores case.
            if (string.Equals(lookAtType, "Bone", System.StringComparison.OrdinalIgnoreCase))
            {
                ApplyBoneLookAt(yaw, pitch);
            }
        }

        private void ApplyBoneLookAt(float yaw, float pitch)
        {
            // Calculate horizontal angles for each eye. Positive yaw is to the avatar's right
            // (Unity +X), where the left eye turns inward and the right eye outward.
            float leftYaw = ApplyRangeMap(yaw, yaw > 0 ? rangeMapHorizontalInner : rangeMapHorizontalOuter);
            float rightYaw = ApplyRangeMap(yaw, yaw < 0 ? rangeMapHorizontalInner : rangeMapHorizontalOuter);
            
            // Calculate vertical angle (same for both eyes)
            float verticalPitch = ApplyRangeMap(pitch, pitch > 0 ? rangeMapVerticalUp : rangeMapVerticalDown);

            // Apply to left eye
            if (leftEyeBone != null)
            {
                // Pitch is negated because a positive rotation about X tips the eye downward in
                // Unity.
                Quaternion leftRotation = Quaternion.Euler(-verticalPitch, leftYaw, 0);
                leftEyeBone.localRotation = defaultLeftEyeRotation * leftRotation;
            }

            // Apply to right eye
            if (rightEyeBone != null)
            {
                Quaternion rightRotation = Quaternion.Euler(-verticalPitch, rightYaw, 0);
                rightEyeBone.localRotation = defaultRightEyeRotation * rightRotation;
            }
        }

        private float ApplyRangeMap(float angle, VrmRangeMap rangeMap)
        {
            // A missing map or a nonpositive input range yields 0, keeping the eye still instead
            // of dividing by zero.
            if (rangeMap == null || rangeMap.inputMaxValue <= 0)
            {
                return 0f;
            }

            // Clamp input to range
            float clampedInput = Mathf.Clamp(Mathf.Abs(angle), 0f, rangeMap.inputMaxValue);
            
            // Map to output range
            float normalizedInput = clampedInput / rangeMap.inputMaxValue;
            float output = normalizedInput * rangeMap.outputScale;

            // Preserve sign
            return Mathf.Sign(angle) * output;
        }

        #endregion
    }
}
