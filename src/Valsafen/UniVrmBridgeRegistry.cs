using UnityEngine;
using Strings;

namespace Valsafen
{
    /// <summary>
    /// Static registry that holds the IUniVrmBridge instance.
    /// </summary>
    public static class UniVrmBridgeRegistry
    {
        private static IUniVrmBridge _bridge;
        private static bool _autoDetectionAttempted;

        /// <summary>
        /// Whether UniVRM is available.
        /// </summary>
        public static bool IsAvailable
        {
            get
            {
                EnsureBridgeAutoDetected();
                // A registered bridge can still report itself unavailable, so this is not the same
                // as GetBridge() != null.
                return _bridge?.IsAvailable ?? false;
            }
        }

        /// <summary>
        /// Register the bridge implementation.
        /// </summary>
        public static void Register(IUniVrmBridge bridge)
        {
            _bridge = bridge;
        }

        /// <summary>
        /// Retrieve the registered bridge.
        /// </summary>
        public static IUniVrmBridge GetBridge()
        {
            EnsureBridgeAutoDetected();
            return _bridge;
        }

        // When no bridge is registered, scan the loaded assemblies once for the bridge
        // implementation type and register an instance of it.
        private static void EnsureBridgeAutoDetected()
        {
            // Detection runs at most once per domain. If it failed, a later Register is the only
            // way to set a bridge; if it succeeded, Register can still replace the bridge.
            if (_bridge != null || _autoDetectionAttempted) return;
            _autoDetectionAttempted = true;
            try
            {
                System.Type instanceType = null;
                var assemblies = System.AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    // Assemblies are searched in load order and the first one defining the type
                    // wins.
                    instanceType = assemblies[i].GetType(StringTable.Text387());
                    if (instanceType != null) break;
                }
                // A found type that does not implement IUniVrmBridge is ignored silently, and no
                // bridge is set.
                if (instanceType != null
                    && System.Activator.CreateInstance(instanceType) is IUniVrmBridge instance)
                {
                    _bridge = instance;
                    Debug.Log(StringTable.Text388());
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning(StringTable.Text389() + ex.Message);
            }
        }

        private const string InstallHint =
            "To enable VRMA animation playback, install UniVRM v0.130.1 via Package Manager → Add package from git URL:\n" +
            "  https://github.com/vrm-c/UniVRM.git?path=/Assets/UniGLTF#v0.130.1\n" +
            "  https://github.com/vrm-c/UniVRM.git?path=/Assets/VRM10#v0.130.1";

        /// <summary>
        /// Create a LookAt bridge.
        /// </summary>
        public static IUniVrmLookAtBridge CreateLookAtBridge(VrmInstance vrmInstance, MonoBehaviour owner)
        {
            EnsureBridgeAutoDetected();
            return _bridge?.CreateLookAtBridge(vrmInstance, owner);
        }

        /// <summary>
        /// Create an Expression bridge.
        /// </summary>
        public static IUniVrmExpressionBridge CreateExpressionBridge(VrmInstance vrmInstance, MonoBehaviour owner)
        {
            EnsureBridgeAutoDetected();
            return _bridge?.CreateExpressionBridge(vrmInstance, owner);
        }

        /// <summary>
        /// Create a SpringBone bridge.
        /// </summary>
        public static IUniVrmSpringBoneBridge CreateSpringBoneBridge(VrmInstance vrmInstance, MonoBehaviour owner)
        {
            EnsureBridgeAutoDetected();
            return _bridge?.CreateSpringBoneBridge(vrmInstance, owner);
        }

        /// <summary>
        /// Create a Humanoid bridge.
        /// </summary>
        public static IUniVrmHumanoidBridge CreateHumanoidBridge(VrmInstance vrmInstance, MonoBehaviour owner)
        {
            EnsureBridgeAutoDetected();
            return _bridge?.CreateHumanoidBridge(vrmInstance, owner);
        }

        /// <summary>
        /// Create an Animation bridge (for VRMA playback).
        /// </summary>
        public static IUniVrmAnimationBridge CreateAnimationBridge(VrmInstance vrmInstance, MonoBehaviour owner)
        {
            EnsureBridgeAutoDetected();
            // Unlike the other factories, a missing bridge is logged here, because VRMA playback
            // has no fallback.
            if (_bridge == null)
            {
                Debug.LogWarning(StringTable.Text390());
                return null;
            }
            return _bridge.CreateAnimationBridge(vrmInstance, owner);
        }

        /// <summary>
        /// Create a Constraint bridge (for VRM 1.0 NodeConstraint drivers).
        /// </summary>
        public static IUniVrmConstraintBridge CreateConstraintBridge(VrmInstance vrmInstance, MonoBehaviour owner)
        {
            EnsureBridgeAutoDetected();
            return _bridge?.CreateConstraintBridge(vrmInstance, owner);
        }

        /// <summary>
        /// Enable/disable VRM ControlRig solver.
        /// </summary>
        public static void SetControlRigEnabled(bool enabled, MonoBehaviour owner)
        {
            EnsureBridgeAutoDetected();
            // With no bridge this call does nothing.
            _bridge?.SetControlRigEnabled(enabled, owner);
        }
    }
}
