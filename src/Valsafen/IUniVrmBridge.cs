using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Valsafen
{
    /// <summary>
    /// Entry point of an optional add-on built on UniVRM. UniVrmBridgeRegistry holds one instance,
    /// handed in through Register or found by type name and created with its public parameterless
    /// constructor. Each factory returns a per-avatar bridge for the component that asks (owner).
    /// </summary>
    public interface IUniVrmBridge
    {
        bool IsAvailable { get; }

        IUniVrmLookAtBridge CreateLookAtBridge(VrmInstance vrmInstance, MonoBehaviour owner);

        IUniVrmExpressionBridge CreateExpressionBridge(VrmInstance vrmInstance, MonoBehaviour owner);

        IUniVrmSpringBoneBridge CreateSpringBoneBridge(VrmInstance vrmInstance, MonoBehaviour owner);

        IUniVrmHumanoidBridge CreateHumanoidBridge(VrmInstance vrmInstance, MonoBehaviour owner);

        IUniVrmAnimationBridge CreateAnimationBridge(VrmInstance vrmInstance, MonoBehaviour owner);

        IUniVrmConstraintBridge CreateConstraintBridge(VrmInstance vrmInstance, MonoBehaviour owner);

        void SetControlRigEnabled(bool enabled, MonoBehaviour owner);
    }

    /// <summary>
    /// Eye gaze through UniVRM (used by VrmLookAtController).
    /// </summary>
    public interface IUniVrmLookAtBridge
    {
        bool IsInitialized { get; }

        /// <summary>
        /// The Transform to follow; null stops following.
        /// </summary>
        Transform LookAtTarget { set; }

        void SetYawPitch(float yawDeg, float pitchDeg);

        void ResetLookAt();
    }

    /// <summary>
    /// VRM 1.0 expressions through UniVRM (used by VrmExpressionController).
    /// </summary>
    public interface IUniVrmExpressionBridge
    {
        bool IsInitialized { get; }

        void SetExpression(string expressionName, float weight);

        float GetExpression(string expressionName);

        void ResetAll();
    }

    /// <summary>
    /// Spring-bone simulation through UniVRM (used by VrmSpringBoneController).
    /// </summary>
    public interface IUniVrmSpringBoneBridge
    {
        bool IsInitialized { get; }

        bool SetEnabled(bool enabled);

        void Reset();

        void SetGravityPower(float gravityPower);

        void ApplyPhysicsMultipliers(float stiffnessMultiplier, float gravityMultiplier, float dragMultiplier, Vector3 externalForce);

        void RevertToOriginalPhysics();

        /// <summary>
        /// Runs one spring-bone step; called from the controller's LateUpdate.
        /// </summary>
        void LateUpdateOverride();
    }

    /// <summary>
    /// Humanoid Animator and Avatar through UniVRM (used by VrmHumanoidMapper).
    /// </summary>
    public interface IUniVrmHumanoidBridge
    {
        bool IsInitialized { get; }

        Animator Animator { get; }

        Avatar Avatar { get; }

        Transform GetBone(HumanBodyBones bone);
    }

    /// <summary>
    /// VRMA playback through UniVRM (used by VrmaController).
    /// </summary>
    public interface IUniVrmAnimationBridge
    {
        bool IsInitialized { get; }

        bool IsLoaded { get; }

        float GetDuration();

        /// <summary>
        /// Reads a .vrma (glTF binary with VRMC_vrm_animation) and binds it to the avatar.
        /// </summary>
        Task<bool> LoadFromBytesAsync(byte[] vrmaBytes, CancellationToken ct);

        void Play();

        void Stop();

        void Pause();

        void Resume();

        void SetLoop(bool loop);

        void SetSpeed(float speed);

        void SetBlendWeight(float weight);

        void Unload();
    }

    /// <summary>
    /// VRMC_node_constraint evaluation through UniVRM (used by VrmConstraintController).
    /// </summary>
    public interface IUniVrmConstraintBridge
    {
        bool IsInitialized { get; }

        /// <summary>
        /// Evaluates every constraint once; called each frame from LateUpdate.
        /// </summary>
        void Process();
    }
}
