using UnityEngine;

namespace App.Materials
{
    /// <summary>
    /// The textures resolved for one material, one field per texture slot of XrgcMaterial. A
    /// null field means the material has no texture in that slot. MaterialApplier reads them.
    /// </summary>
    internal class MaterialTextures
    {
        /// <summary>Base colour (albedoMap, or the node's colour map).</summary>
        public Texture dh;
        /// <summary>Metallic-roughness (metalRoughnessMap).</summary>
        public Texture di;
        /// <summary>Emissive (emissiveMap).</summary>
        public Texture dI;
        /// <summary>Normal (normalMap).</summary>
        public Texture dj;
        /// <summary>Occlusion (occlusionMap).</summary>
        public Texture dJ;
        /// <summary>Diffuse of the specular-glossiness workflow (diffuseMap).</summary>
        public Texture dK;
        /// <summary>Specular-glossiness (specularGlossinessMap).</summary>
        public Texture dk;
        /// <summary>MToon shade multiply (mtoonShadeMultiplyMap).</summary>
        public Texture dm;
        /// <summary>MToon shading shift (mtoonShadingShiftMap).</summary>
        public Texture dN;
        /// <summary>MToon matcap (mtoonMatcapMap).</summary>
        public Texture dn;
        /// <summary>MToon rim multiply (mtoonRimMultiplyMap).</summary>
        public Texture dO;
        /// <summary>MToon outline width multiply (mtoonOutlineWidthMultiplyMap).</summary>
        public Texture @do;
        /// <summary>MToon UV animation mask (mtoonUvAnimationMaskMap).</summary>
        public Texture dP;
    }
}
