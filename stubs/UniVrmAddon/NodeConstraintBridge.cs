// Stand-in for the UniVRM add-on: its VRMC_node_constraint bridge, applying roll, aim and rotation constraints in a plain form. Not the add-on's code.
using System.Collections.Generic;
using UnityEngine;
using Valsafen;
using static Valsafen.VrmGltfParser;

namespace UniVrmAddon
{
    /// <summary>
    /// Evaluates VrmInstance.NodeConstraints after the VRMC_node_constraint 1.0 pseudocode, in node
    /// order and without dependency sorting. Rest rotations are the bones' local rotations when the
    /// VrmInstance was made. The glTF importer mirrors X, so an aim axis's X is negated.
    /// </summary>
    public sealed class NodeConstraintBridge : IUniVrmConstraintBridge
    {
        private readonly List<Entry> entries = new List<Entry>();

        public NodeConstraintBridge(VrmInstance vrmInstance)
        {
            IsInitialized = vrmInstance != null && vrmInstance.IsVrm;
            if (!IsInitialized || vrmInstance.NodeConstraints == null)
            {
                return;
            }

            foreach (VrmNodeConstraint constraint in vrmInstance.NodeConstraints)
            {
                if (constraint == null) continue;
                Transform destination = vrmInstance.GetBoneByGltfIndex(constraint.nodeIndex);
                Transform source = vrmInstance.GetBoneByGltfIndex(constraint.source);
                if (destination == null || source == null || destination == source) continue;

                Vector3 axis = Vector3.zero;
                if (constraint.type == VrmConstraintType.Aim)
                {
                    axis = AimAxis(constraint.aimAxis);
                }
                else if (constraint.type == VrmConstraintType.Roll)
                {
                    axis = RollAxis(constraint.rollAxis);
                }
                if (constraint.type != VrmConstraintType.Rotation && axis == Vector3.zero) continue;

                entries.Add(new Entry
                {
                    type = constraint.type,
                    destination = destination,
                    source = source,
                    axis = axis,
                    weight = Mathf.Clamp01(constraint.weight),
                    destinationRest = vrmInstance.GetInitialLocalRotation(destination),
                    sourceRest = vrmInstance.GetInitialLocalRotation(source)
                });
            }
        }

        public bool IsInitialized { get; }

        public void Process()
        {
            foreach (Entry e in entries)
            {
                if (e.destination == null || e.source == null) continue;
                Quaternion target;
                switch (e.type)
                {
                    case VrmConstraintType.Rotation:
                    {
                        Quaternion sourceDelta = Quaternion.Inverse(e.sourceRest) * e.source.localRotation;
                        target = e.destinationRest * sourceDelta;
                        break;
                    }
                    case VrmConstraintType.Roll:
                    {
                        Quaternion sourceDelta = Quaternion.Inverse(e.sourceRest) * e.source.localRotation;
                        Quaternion deltaInParent = e.sourceRest * sourceDelta * Quaternion.Inverse(e.sourceRest);
                        Quaternion deltaInDestination = Quaternion.Inverse(e.destinationRest) * deltaInParent * e.destinationRest;
                        Quaternion fromTo = Quaternion.FromToRotation(e.axis, deltaInDestination * e.axis);
                        target = e.destinationRest * Quaternion.Inverse(fromTo) * deltaInDestination;
                        break;
                    }
                    default:
                    {
                        Vector3 toSource = e.source.position - e.destination.position;
                        if (toSource.sqrMagnitude < 1e-12f) continue;
                        Quaternion parentWorld = e.destination.parent != null ? e.destination.parent.rotation : Quaternion.identity;
                        Vector3 fromVector = parentWorld * e.destinationRest * e.axis;
                        Quaternion fromTo = Quaternion.FromToRotation(fromVector, toSource.normalized);
                        target = Quaternion.Inverse(parentWorld) * fromTo * parentWorld * e.destinationRest;
                        break;
                    }
                }
                e.destination.localRotation = Quaternion.Slerp(e.destinationRest, target, e.weight);
            }
        }

        // VRM's aim axes are in glTF space; the importer mirrors X into Unity space.
        private static Vector3 AimAxis(string aimAxis)
        {
            switch (aimAxis)
            {
                case "PositiveX": return new Vector3(-1f, 0f, 0f);
                case "NegativeX": return new Vector3(1f, 0f, 0f);
                case "PositiveY": return Vector3.up;
                case "NegativeY": return Vector3.down;
                case "PositiveZ": return Vector3.forward;
                case "NegativeZ": return Vector3.back;
                default: return Vector3.zero;
            }
        }

        // The sign of a roll axis does not change the roll, so X needs no mirroring here.
        private static Vector3 RollAxis(string rollAxis)
        {
            switch (rollAxis)
            {
                case "X": return Vector3.right;
                case "Y": return Vector3.up;
                case "Z": return Vector3.forward;
                default: return Vector3.zero;
            }
        }

        private sealed class Entry
        {
            public VrmConstraintType type;
            public Transform destination;
            public Transform source;
            public Vector3 axis;
            public float weight;
            public Quaternion destinationRest;
            public Quaternion sourceRest;
        }
    }
}
