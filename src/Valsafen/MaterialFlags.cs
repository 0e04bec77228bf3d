using System;

namespace Valsafen
{
    /// <summary>
    /// Where a node's mesh normals come from.
    /// </summary>
    public enum NormalsMode
    {
        /// <summary>The normals stored in the model file.</summary>
        OriginalVertexNormals = 0,
        /// <summary>Normals recalculated from the triangles after loading.</summary>
        GeneratedVertexNormals = 1,
        /// <summary>The mesh keeps no normals.</summary>
        None = 2,
    }

    /// <summary>
    /// Settings applied to every mesh and material of a model.
    /// </summary>
    [Serializable]
    public class MaterialFlags
    {
        public NormalsMode normals = NormalsMode.OriginalVertexNormals;

        /// <summary>
        /// False turns light probes off on the model's renderers.
        /// </summary>
        public bool lightProbeUsage = true;
    }
}
