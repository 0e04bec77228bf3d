/*
 * Describes one drawable batch of a streamed model node and loads its render resources. The
 * constructor takes one index of the model node and uses it to look up, in shared name-keyed
 * dictionaries, the batch's material parts, geometry, material and instance matrices. It also sums
 * the byte cost of the distinct resource views those lookups use. LoadAsync starts the mesh,
 * material-part and matrix loads together and awaits each one. It then either bundles them as
 * RenderResources or disposes whatever it obtained and throws. The selected part index chooses
 * which part loads, and the current index records which part last loaded successfully.
 */
using ModelFormat;
using Valsafen;
using Strings;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace App.Materials
{
    internal class ModelBatch
    {
        /// <summary>
        /// Shared by all batches, so the constructor rents its set of seen views from the pool and
        /// returns it in a finally block.
        /// </summary>
        private static HashSetPool<ResourceHandle> handlePool = new HashSetPool<ResourceHandle>(5, 1024);
        /// <summary>
        /// Stays -1 until LoadAsync loads a material part successfully, then holds that part's
        /// index.
        /// </summary>
        private int currentIndex = -1;
        public int GetCurrentIndex() => this.currentIndex;
        private void SetCurrentIndex(int index) => this.currentIndex = index;

        public StreamedNode Source;
        /// <summary>
        /// True only for more than one instance, so a count of 0 or 1 is not instanced.
        /// </summary>
        public bool IsInstanced() => this.InstanceCount > 1;

        /// <summary>
        /// An index at or past the part count is ignored and the previous selection is kept;
        /// LoadAsync clamps the stored value again before using it.
        /// </summary>
        public void SelectPart(int index)
        {
            if (index < this.Parts.Count)
                this.selectedIndex = index;
        }

        public MaterialBinding GetSelectedPart()
        {
            // A selection outside the list yields null instead of throwing.
            if (this.selectedIndex < 0 || this.selectedIndex >= this.Parts.Count)
                return null;

            return this.Parts[this.selectedIndex];
        }

        /// <summary>
        /// Chooses the material part the next load uses; NodeRef carries it as its Part.
        /// </summary>
        public void UpdatePart(int part) => this.SelectPart(part);

        /// <summary>
        /// The material part the next load uses: 0 until UpdatePart chooses another.
        /// </summary>
        public int GetSelectedPartIndex() => this.selectedIndex;

        /// <summary>
        /// The batch's geometry, or null when the model has no view for it.
        /// </summary>
        public MeshLoader Resource => this.Geometry;

        public int SourceIndex;
        public int TriangleCount;
        public int InstanceTriangleCount;
        public int InstanceCount;
        public MeshLoader Geometry;
        public XrgcMaterial Material;
        public List<MaterialBinding> Parts;
        /// <summary>
        /// Gives -1 when Parts is empty.
        /// </summary>
        public int GetLastPartIndex() => this.Parts.Count - 1;

        public MatrixLoader Instances;
        public Matrix4x4[] Bindposes;
        public long ResourceCost;
        private int selectedIndex;

        /// <summary>
        /// Every lookup is keyed by the name at the same index in the model node's arrays. The
        /// parts dictionary is indexed directly, so a missing key throws KeyNotFoundException,
        /// while the Find helpers return null for missing or blank names.
        /// </summary>
        public ModelBatch(StreamedNode node, VrmGltfParser.ModelNode modelNode, int index, Dictionary<string, GeometryData> textureSources, Dictionary<string, MeshLoader> geometries, Dictionary<string, XrgcMaterial> materials, Dictionary<string, List<MaterialBinding>> parts, Dictionary<string, MatrixLoader> matrixSources, Matrix4x4[] bindposes)
        {
            this.Source = node;
            this.SourceIndex = index;

            // When the node lists materials, the material name at this index selects the parts;
            // otherwise the geometry name, after two string replacements, is the key.
            if (modelNode.material != null)
                this.Parts = parts[modelNode.material[index]];
            else
            {
                string geomAppearanceRef = modelNode.geometry[index];
                geomAppearanceRef = geomAppearanceRef.Replace(StringTable.Text69(), StringTable.Text26());
                geomAppearanceRef = geomAppearanceRef.Replace(StringTable.Text70(), StringTable.Text71());
                this.Parts = parts[geomAppearanceRef];
            }

            this.TriangleCount = modelNode.triangleCounts[index];

            // A missing or too-short per-instance array falls back to the plain value; for
            // example, with an instanceCounts array of length 2, index 3 gets an InstanceCount of
            // 1.
            if (modelNode.instanceTriangleCounts != null && modelNode.instanceTriangleCounts.Length > index)
                this.InstanceTriangleCount = modelNode.instanceTriangleCounts[index];
            else
                this.InstanceTriangleCount = this.TriangleCount;

            if (modelNode.instanceCounts != null && modelNode.instanceCounts.Length > index)
                this.InstanceCount = modelNode.instanceCounts[index];
            else
                this.InstanceCount = 1;

            this.Geometry = FindGeometry(modelNode, index, geometries);
            this.Material = FindMaterial(modelNode, index, materials);
            this.Instances = FindInstances(modelNode, index, matrixSources);
            this.Bindposes = bindposes;
            ResourceCost = 0;
            // Geometry and instances may share a view, and the set makes a shared view count once:
            // two references to a 4096-byte view add 4096, not 8192.
            var seenViews = handlePool.Rent();

            try
            {
                ResourceCost += AddResourceCost(seenViews, this.Geometry?.GetView());
                ResourceCost += AddResourceCost(seenViews, this.Instances?.GetView());
            }
            finally
            {
                handlePool.Return(seenViews);
            }
        }

        /// <summary>
        /// Returns an empty string for a null array or an out-of-range index, which the Find
        /// helpers treat as no match.
        /// </summary>
        internal static string GetAt(string[] values, int index)
        {
            if (values == null || index < 0 || index >= values.Length)
                return string.Empty;

            return values[index];
        }

        private static MeshLoader FindGeometry(VrmGltfParser.ModelNode modelNode, int index, Dictionary<string, MeshLoader> geometries)
        {
            var geomName = GetAt(modelNode.geometry, index);

            if (!string.IsNullOrWhiteSpace(geomName) && geometries.TryGetValue(geomName, out MeshLoader geometry))
            {
                // Writes the node's bounding box into the dictionary's loader, so a loader shared
                // between nodes keeps the bounds of the last batch built for it.
                geometry.SetBounds(modelNode.boundingBox);
                return geometry;
            }
            return null;
        }

        private static XrgcMaterial FindMaterial(VrmGltfParser.ModelNode modelNode, int index, Dictionary<string, XrgcMaterial> materials)
        {
            var mtlName = GetAt(modelNode.material, index);

            // The materials dictionary may be null; any miss gives null.
            if (!string.IsNullOrWhiteSpace(mtlName) && materials != null && materials.TryGetValue(mtlName, out var material))
                return material;

            return null;
        }

        private static MatrixLoader FindInstances(VrmGltfParser.ModelNode modelNode, int index, Dictionary<string, MatrixLoader> matrixSources)
        {
            var name = GetAt(modelNode.instances, index);

            if (!string.IsNullOrWhiteSpace(name) && matrixSources != null && matrixSources.TryGetValue(name, out var instance))
                return instance;

            return null;
        }

        /// <summary>
        /// Returns the view's byte cost the first time a handle is added to this set, and 0 for a
        /// null handle or a repeat.
        /// </summary>
        private long AddResourceCost(HashSet<ResourceHandle> seen, ResourceHandle? handle)
        {
            if (!handle.HasValue)
                return 0;

            var view = handle.Value;
            if (!seen.Add(view))
                return 0;

            return view.ByteCost;
        }

        /// <summary>
        /// Starts all three loads before awaiting any, so they run concurrently. Each await logs
        /// its own failure, unless cancellation is requested, and leaves that result null. Whether
        /// to return or throw is decided only after every started load has been awaited.
        /// </summary>
        public async Task<RenderResources> LoadAsync(LoadRequest request, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked before the mesh load starts, so no mesh reference is left behind.
            if (this.Parts == null || this.Parts.Count == 0)
                throw new InvalidOperationException(StringTable.Text647() + (this.Parts == null ? StringTable.Text568() : StringTable.Text648()) + StringTable.Text649() + (this.Source?.NodeName ?? StringTable.Text650()) + StringTable.Text651());

            // Bind poses are handed to the geometry before its load starts, so the mesh request can
            // use them.
            this.Geometry?.SetBindposes(this.Bindposes);

            // A batch without geometry gets no mesh and is rejected by the combined check below.
            var meshTask = this.Geometry?.GetAsync(request, cancellationToken) ?? Task.FromResult<ReferenceHandle<LoadedMesh>>(null);

            // Clamps the selection into the parts range: with 3 parts, a selection of 5 loads part
            // 2 and a selection of -1 loads part 0.
            var highestDetailIndex = Math.Max(0, Math.Min(this.selectedIndex, this.Parts.Count - 1));
            var materialTask = this.Parts[highestDetailIndex].GetAsync(request, cancellationToken);
            // Null when the batch has no instance source, in which case the matrix await below is
            // skipped.
            var matricesTask = this.Instances?.GetAsync(request, cancellationToken);
            ReferenceHandle<LoadedMesh> mesh = null; ReferenceHandle<Material> material = null; ReferenceHandle<Matrix4x4[]> matrices = null;

            // A mesh that carries its own material hands it to the chosen part before the part's
            // load is awaited.
            try { mesh = await meshTask; if (mesh == null || !mesh.HasValue) Debug.LogWarning(StringTable.Text652()); else if (mesh.Value.Material != null) this.Parts[highestDetailIndex].SetEmbeddedMaterial(mesh.Value.Material); }
            catch (Exception ex) { if (!cancellationToken.IsCancellationRequested) Debug.LogWarning(StringTable.Text653() + ex.Message); }

            if (matricesTask != null)
                try { matrices = await matricesTask; if (matrices == null || !matrices.HasValue) Debug.LogWarning(StringTable.Text654()); }
                catch (Exception ex) { if (!cancellationToken.IsCancellationRequested) Debug.LogWarning(StringTable.Text653() + ex.Message); }

            // The current index moves only when the part loads, so after a failed load it still
            // names the last successful part.
            try { material = await materialTask; if (material == null || !material.HasValue) Debug.LogWarning(StringTable.Text655()); else this.SetCurrentIndex(highestDetailIndex); }
            catch (Exception ex) { if (!cancellationToken.IsCancellationRequested) Debug.LogWarning(StringTable.Text656() + ex.Message); }

            // On cancellation, every handle already obtained is released before rethrowing,
            // because the caller receives none of them.
            if (cancellationToken.IsCancellationRequested)
            {
                mesh?.Dispose();
                matrices?.Dispose();
                material?.Dispose();
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Matrices are required only when the batch has an instance source, whereas a missing
            // mesh or material always fails the load.
            if (mesh == null || !mesh.HasValue || material == null || !material.HasValue || (this.Instances != null && (matrices == null || !matrices.HasValue)))
            {
                mesh?.Dispose();
                matrices?.Dispose();
                material?.Dispose();
                throw new Exception(StringTable.Text657());
            }

            // Ownership of the three handles passes to the result. The mesh's own material takes
            // precedence over the batch's looked-up material.
            return new RenderResources
            {
                sourceNode = this.Source,
                lod = this.SourceIndex,
                meshes = mesh,
                materials = material,
                instanceMatrices = matrices,
                shaderMaterial = mesh.Value.Material != null ? mesh.Value.Material : this.Material,
            };
        }
    }
}
