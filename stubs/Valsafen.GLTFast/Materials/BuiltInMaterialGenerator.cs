// Stand-in for glTFast's material generators (Valsafen.GLTFast.Materials): turns a glTF material into
// a Unity material of the built-in pipeline. Written from its callers and the glTF 2.0 specification;
// not glTFast's code.
using UnityEngine;

namespace Valsafen.GLTFast.Materials
{
    public interface IMaterialGenerator
    {
        Material GetDefaultMaterial();

        Material GenerateMaterial(Schema.Material gltfMaterial, IGltfReadable gltf);
    }

    /// <summary>
    /// Base colour factor to _Color, base colour texture to _MainTex; MASK sets _Cutoff and
    /// alpha testing, BLEND the transparent queue.
    /// </summary>
    public class BuiltInMaterialGenerator : IMaterialGenerator
    {
        const string StandardShader = "Standard";
        const string UnlitShader = "Unlit/Texture";

        Material m_DefaultMaterial;

        public Material GetDefaultMaterial()
        {
            if (m_DefaultMaterial == null)
            {
                m_DefaultMaterial = new Material(Shader.Find(StandardShader));
                m_DefaultMaterial.name = "glTF-Default-Material";
            }
            return m_DefaultMaterial;
        }

        public Material GenerateMaterial(Schema.Material gltfMaterial, IGltfReadable gltf)
        {
            var material = new Material(Shader.Find(gltfMaterial.unlit ? UnlitShader : StandardShader));
            material.name = gltfMaterial.name;
            material.color = gltfMaterial.baseColorFactor;
            if (gltfMaterial.baseColorTexture >= 0 && gltf != null)
            {
                material.mainTexture = gltf.GetTexture(gltfMaterial.baseColorTexture);
            }
            switch (gltfMaterial.alphaMode)
            {
                case Schema.AlphaMode.Mask:
                    material.SetFloat("_Cutoff", gltfMaterial.alphaCutoff);
                    material.EnableKeyword("_ALPHATEST_ON");
                    material.renderQueue = 2450;
                    break;
                case Schema.AlphaMode.Blend:
                    material.EnableKeyword("_ALPHABLEND_ON");
                    material.renderQueue = 3000;
                    break;
            }
            if (gltfMaterial.doubleSided)
            {
                material.SetFloat("_Cull", 0f);
            }
            return material;
        }
    }
}
