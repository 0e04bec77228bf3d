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
        public Texture BaseColor;
        /// <summary>Metallic-roughness (metalRoughnessMap).</summary>
        public Texture MetalRoughness;
        /// <summary>Emissive (emissiveMap).</summary>
        public Texture Emissive;
        /// <summary>Normal (normalMap).</summary>
        public Texture Normal;
        /// <summary>Occlusion (occlusionMap).</summary>
        public Texture Occlusion;
        /// <summary>Diffuse of the specular-glossiness workflow (diffuseMap).</summary>
        public Texture Diffuse;
        /// <summary>Specular-glossiness (specularGlossinessMap).</summary>
        public Texture SpecularGlossiness;
        /// <summary>MToon shade multiply (mtoonShadeMultiplyMap).</summary>
        public Texture ShadeMultiply;
        /// <summary>MToon shading shift (mtoonShadingShiftMap).</summary>
        public Texture ShadingShift;
        /// <summary>MToon matcap (mtoonMatcapMap).</summary>
        public Texture Matcap;
        /// <summary>MToon rim multiply (mtoonRimMultiplyMap).</summary>
        public Texture RimMultiply;
        /// <summary>MToon outline width multiply (mtoonOutlineWidthMultiplyMap).</summary>
        public Texture OutlineWidthMultiply;
        /// <summary>MToon UV animation mask (mtoonUvAnimationMaskMap).</summary>
        public Texture UvAnimationMask;
    }
}
