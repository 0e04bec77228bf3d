/*
 * Splits a flat instance matrix array into groups of at most 511 and keeps two lists per group:
 * local matrices and a world-space copy. Update rebuilds the copies only when the object's
 * localToWorldMatrix changes, then draws each group with Graphics.RenderMeshInstanced.
 * SetInstances must run first, or Update returns without drawing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

public class InstancedMeshRenderer : MonoBehaviour
{
    public Mesh mesh;
    public Material material;
    public Matrix4x4[] instances;

    private List<List<Matrix4x4>> matrices;
    private List<List<Matrix4x4>> instanceGroups;

    private Matrix4x4 previousTransformation = Matrix4x4.identity;

    private RenderParams renderParams;

    internal void SetInstances(Mesh mesh, Material material, Matrix4x4[] instances, Valsafen.MaterialFlags materialFlags)
    {
        // On invalid input the method returns early and keeps any earlier instances, groups and
        // render settings.
        if (mesh == null ||
            material == null ||
            instances == null || instances.Length == 0)
        {
            return;
        }

        this.instances = instances;
        // The new groups hold local matrices, so the next Update recomputes them.
        this.previousTransformation = Matrix4x4.identity;
        // Capacity example: 1200 instances gives 1200 / 511 + 1 = 3 groups, sized 511, 511 and
        // 178.
        this.matrices = new List<List<Matrix4x4>>(instances.Length / 511 + 1);
        this.mesh = mesh;
        this.material = material;

        this.instanceGroups = new List<List<Matrix4x4>>(instances.Length / 511 + 1);
        for (int i = 0; i < instances.Length; i += 511)
        {
            // The last group takes the remainder, for example 1200 - 1022 = 178.
            int groupSize = Mathf.Min(511, instances.Length - i);

            var group = instances.Skip(i).Take(groupSize).ToList();
            // The copy is a separate list, so writing world matrices into it leaves the local
            // matrices in matrices unchanged.
            var copy = new List<Matrix4x4>(groupSize);
            for (int j = 0; j < groupSize; j++)
            {
                copy.Add(group[j]);
            }

            this.matrices.Add(group);
            this.instanceGroups.Add(copy);
        }

        this.renderParams = new RenderParams(this.material);
        this.renderParams.material = this.material;
        // Light probes are switched off only when the flag is false; otherwise the RenderParams
        // default stays.
        if (!materialFlags.lightProbeUsage)
        {
            this.renderParams.lightProbeUsage = LightProbeUsage.Off;
        }
    }

    public void Update()
    {
        if (this.mesh == null ||
            this.material == null ||
            this.instanceGroups == null || this.instanceGroups.Count == 0)
        {
            return;
        }

        var localToWorldMatrix = gameObject.transform.localToWorldMatrix;

        // Matrices are rebuilt only after a transform change, so a static object skips the
        // per-instance multiply each frame.
        if (this.previousTransformation != localToWorldMatrix)
        {
            for (var groupIndex = 0; groupIndex < this.matrices.Count; groupIndex++)
            {
                for (var instanceIndex = 0; instanceIndex < this.matrices[groupIndex].Count; instanceIndex++)
                {
                    // The object's transform is applied after each instance's local matrix.
                    this.instanceGroups[groupIndex][instanceIndex] = localToWorldMatrix * this.matrices[groupIndex][instanceIndex];
                }
            }

            this.previousTransformation = localToWorldMatrix;
        }

        foreach (var instanceGroup in this.instanceGroups)
        {
            Graphics.RenderMeshInstanced(this.renderParams, this.mesh, 0, instanceGroup);
        }
    }
}
