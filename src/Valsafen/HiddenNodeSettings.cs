/*
 * Serializable settings for hidden-node removal: an enable switch, two frustum padding factors and
 * a triangle budget override flag. OnValidate keeps the paddings consistent.
 */
using UnityEngine;

namespace Valsafen
{
    [System.Serializable]
    public class HiddenNodeSettings
    {
        /// <summary>
        /// This class is not a MonoBehaviour, so it runs only when its owner calls it. It clamps
        /// both paddings to 1–1.5 and then raises removal to at least creation.
        /// </summary>
        public void OnValidate()
        {
            // Ensure values stay in valid range
            creationPadding = Mathf.Clamp(creationPadding, 1f, 1.5f);
            removalPadding = Mathf.Clamp(removalPadding, 1f, 1.5f);

            // Ensure removal padding is always larger than or equal to creation padding
            if (removalPadding < creationPadding)
            {
                // For example, creation 1.3 and removal 1.1 raises removal to 1.3 and logs a
                // warning.
                removalPadding = creationPadding;
                Debug.LogWarning($"Removal padding adjusted to {removalPadding} to ensure it's not smaller than creation padding.");
            }
        }

        public bool IsEnabled => enabled;
        [Header("Hidden Node Feature")]
        [Tooltip("Enable hidden node removal to reduce draw calls and improve performance")]
        public bool enabled = true;

        
        [Header("Stability Settings")]
        [Tooltip("Frustum padding for node creation (1.02 = 2% outside frustum). Larger values create nodes earlier.")]
        [Range(1f, 1.5f)]
        public float creationPadding = 1.02f;
        
        [Tooltip("Frustum padding for node removal (1.05 = 5% outside frustum). Should be greater than creationPadding to prevent flickering.")]
        [Range(1f, 1.5f)]
        public float removalPadding = 1.05f;

        [Tooltip("Allow the triangle budget to be temporarily over budget when loading subtrees, important for use with occlusion culling")]
        public bool allowHighPriorityBudgetOverride = true;
    }
}
