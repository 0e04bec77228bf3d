// Stand-in for the UniVRM add-on: its look-at, expression, spring-bone and humanoid bridges, here without UniVRM's run-time. Not the add-on's code.
using UnityEngine;
using Valsafen;

namespace UniVrmAddon
{
    /// <summary>
    /// Reports that UniVRM's look-at is not there; VrmLookAtController then turns the eye bones itself.
    /// </summary>
    public sealed class UnavailableLookAtBridge : IUniVrmLookAtBridge
    {
        public bool IsInitialized => false;

        public Transform LookAtTarget
        {
            set { }
        }

        public void SetYawPitch(float yawDeg, float pitchDeg)
        {
        }

        public void ResetLookAt()
        {
        }
    }

    /// <summary>
    /// Reports that UniVRM's expressions are not there; VrmExpressionController then sets the blend
    /// shapes and materials itself.
    /// </summary>
    public sealed class UnavailableExpressionBridge : IUniVrmExpressionBridge
    {
        public bool IsInitialized => false;

        public void SetExpression(string expressionName, float weight)
        {
        }

        public float GetExpression(string expressionName)
        {
            return 0f;
        }

        public void ResetAll()
        {
        }
    }

    /// <summary>
    /// Reports that UniVRM's spring bones are not there; VrmSpringBoneController then simulates the
    /// chains itself.
    /// </summary>
    public sealed class UnavailableSpringBoneBridge : IUniVrmSpringBoneBridge
    {
        public bool IsInitialized => false;

        public bool SetEnabled(bool enabled)
        {
            return false;
        }

        public void Reset()
        {
        }

        public void SetGravityPower(float gravityPower)
        {
        }

        public void ApplyPhysicsMultipliers(float stiffnessMultiplier, float gravityMultiplier, float dragMultiplier, Vector3 externalForce)
        {
        }

        public void RevertToOriginalPhysics()
        {
        }

        public void LateUpdateOverride()
        {
        }
    }

    /// <summary>
    /// Reports that UniVRM's humanoid is not there; VrmHumanoidMapper then maps the bones and builds
    /// the Avatar itself.
    /// </summary>
    public sealed class UnavailableHumanoidBridge : IUniVrmHumanoidBridge
    {
        public bool IsInitialized => false;

        public Animator Animator => null;

        public Avatar Avatar => null;

        public Transform GetBone(HumanBodyBones bone)
        {
            return null;
        }
    }
}
