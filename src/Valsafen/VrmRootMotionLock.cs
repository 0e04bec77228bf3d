using UnityEngine;

namespace Valsafen
{
    /// <summary>
    /// Handles Root Motion locking for VRM models
    /// Prevents unwanted Y-axis movement while allowing root motion
    /// </summary>
    public class VrmRootMotionLock : MonoBehaviour
    {
        /// <summary>
        /// Whether to lock Y-axis movement (prevent model from floating or sinking)
        /// </summary>
        public bool EnableYAxisLock { get; set; } = true;

        /// <summary>
        /// Threshold for Y-axis lock (movement below this value is locked)
        /// </summary>
        public float YAxisThreshold { get; set; } = 0.1f;

        private Transform hipsTransform;
        private Vector3 initialHipsLocalPosition;
        private bool isInitialized;

        /// <summary>
        /// Initializes the root motion lock controller
        /// </summary>
        public void Initialize(Transform hipsTransform)
        {
            if (hipsTransform == null)
            {
                Debug.LogError("[ROOTMOTION] Hips transform is null");
                return;
            }

            this.hipsTransform = hipsTransform;
            // The pose captured here is the baseline for every later check, so initialize while
            // the hips are at rest.
            initialHipsLocalPosition = hipsTransform.localPosition;
            isInitialized = true;
        }

        /// <summary>
        /// Called after animations are applied to lock Y-axis
        /// </summary>
        private void LateUpdate()
        {
            if (!isInitialized || hipsTransform == null || !EnableYAxisLock)
            {
                return;
            }

            Vector3 currentLocalPosition = hipsTransform.localPosition;
            float deltaY = Mathf.Abs(currentLocalPosition.y - initialHipsLocalPosition.y);
            
            // Only lock if movement is small (likely accumulated root motion jitter)
            if (deltaY <= YAxisThreshold && deltaY > 0.001f)
            {
                // Keep Y position constant
                currentLocalPosition.y = initialHipsLocalPosition.y;
                hipsTransform.localPosition = currentLocalPosition;
            }
        }
    }
}
