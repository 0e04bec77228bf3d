// Stand-in for the UniVRM add-on: its entry type, the IUniVrmBridge that UniVrmBridgeRegistry is handed. Not the add-on's code.
using UnityEngine;
using Valsafen;

namespace UniVrmAddon
{
    /// <summary>
    /// The add-on is present (IsAvailable is true), but UniVRM's run-time is not: the look-at,
    /// expression, spring-bone and humanoid bridges report IsInitialized false, so the components
    /// take their own paths. The animation and constraint bridges, which the components can only
    /// use through a bridge, do plain work of their own.
    /// Hand it in with <c>UniVrmBridgeRegistry.Register(new UniVrmAddonBridge())</c>.
    /// </summary>
    public sealed class UniVrmAddonBridge : IUniVrmBridge
    {
        public bool IsAvailable => true;

        /// <summary>
        /// The last value passed to SetControlRigEnabled (there is no control rig to switch).
        /// </summary>
        public bool ControlRigEnabled { get; private set; }

        public IUniVrmLookAtBridge CreateLookAtBridge(VrmInstance vrmInstance, MonoBehaviour owner)
        {
            return new UnavailableLookAtBridge();
        }

        public IUniVrmExpressionBridge CreateExpressionBridge(VrmInstance vrmInstance, MonoBehaviour owner)
        {
            return new UnavailableExpressionBridge();
        }

        public IUniVrmSpringBoneBridge CreateSpringBoneBridge(VrmInstance vrmInstance, MonoBehaviour owner)
        {
            return new UnavailableSpringBoneBridge();
        }

        public IUniVrmHumanoidBridge CreateHumanoidBridge(VrmInstance vrmInstance, MonoBehaviour owner)
        {
            return new UnavailableHumanoidBridge();
        }

        public IUniVrmAnimationBridge CreateAnimationBridge(VrmInstance vrmInstance, MonoBehaviour owner)
        {
            return new VrmaAnimationBridge(vrmInstance, owner);
        }

        public IUniVrmConstraintBridge CreateConstraintBridge(VrmInstance vrmInstance, MonoBehaviour owner)
        {
            return new NodeConstraintBridge(vrmInstance);
        }

        public void SetControlRigEnabled(bool enabled, MonoBehaviour owner)
        {
            ControlRigEnabled = enabled;
        }
    }
}
