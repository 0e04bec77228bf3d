/*
 * Decides once which render pipeline the project uses, and holds the shaders, cache and material
 * constants that depend on it. Init reads the active render pipeline asset. No asset means the
 * built-in pipeline. An asset whose type name contains a catalog string means Universal. Any other
 * asset logs an error and leaves CurrentPipeline at None. The shader handles are looked up by name
 * when the class is initialized, not inside Init.
 */
using Streaming;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valsafen.Materials
{
    public static class MaterialManager
    {
        public static void Init()
        {
            if (initialized)
                return;

            // The flag is set before detection, so a call that ends in the error branch is not
            // retried by later calls.
            initialized = true;

            var pipe = GraphicsSettings.renderPipelineAsset;

            if (pipe) {
                if (pipe.GetType().Name.Contains(TextCatalog.Dr()))
                    CurrentPipeline = PipelineKind.Universal;
                else {
                    Debug.LogError(TextCatalog.DS());
                    return;
                }
            }
            else
                CurrentPipeline = PipelineKind.BuiltIn;
        }

        public static class ShaderNames
        {
            public const string PolygonStreamingBRPUnlit                            = "Polygon Streaming/Built-in Render Pipeline/Unlit";
            public const string PolygonStreamingBRPStandard                         = "Polygon Streaming/Built-in Render Pipeline/Standard";
            public const string PolygonStreamingBRPStandardSpecular                 = "Polygon Streaming/Built-in Render Pipeline/Standard (Specular setup)";
            public const string PolygonStreamingURPStandardDoubleSidedTransparency  = "Polygon Streaming/Universal Render Pipeline/Standard-DoubleSided-transparency";
            public const string PolygonStreamingURPStandardDoubleSided              = "Polygon Streaming/Universal Render Pipeline/Standard-DoubleSided";
            public const string PolygonStreamingURPStandardTransparency             = "Polygon Streaming/Universal Render Pipeline/Standard-transparency";
            public const string PolygonStreamingURPStandard                         = "Polygon Streaming/Universal Render Pipeline/Standard";
            public const string GlTFPbrMetallicRoughness                            = "glTF/PbrMetallicRoughness";
            public const string PolygonStreamingURPUnlit                            = "Polygon Streaming/Universal Render Pipeline/Unlit";
            public const string PolygonStreamingURPUnlitTransparency                = "Polygon Streaming/Universal Render Pipeline/Unlit-transparency";
        }

        /// <summary>
        /// Each handle calls Shader.Find during type initialization, and a shader that is missing
        /// from the build leaves the handle holding null.
        /// </summary>
        internal static ShaderHandle DefaultShader          = new ShaderHandle(TextCatalog.Z());
        internal static ShaderHandle CutoutShader           = new ShaderHandle(TextCatalog.Ds());
        internal static ShaderHandle TransparentShader      = new ShaderHandle(TextCatalog.z());
        internal static ShaderHandle DoubleSidedShader      = new ShaderHandle(TextCatalog.x());
        internal static ShaderHandle UnlitShader            = new ShaderHandle(TextCatalog.X());
        internal static ShaderHandle SpecularShader         = new ShaderHandle(TextCatalog.w());
        internal static ShaderHandle FadeShader             = new ShaderHandle(TextCatalog.W());

        internal static MaterialCache Cache = new MaterialCache();

        private static bool initialized = false;

        /// <summary>
        /// None stays the value when an unsupported pipeline asset is found, so callers can tell
        /// that case apart from the two supported ones.
        /// </summary>
        internal enum PipelineKind
        {
            None = 0,
            BuiltIn = 1,
            Universal = 2
        }

        internal static PipelineKind CurrentPipeline = PipelineKind.None;

        /// <summary>
        /// Resolves a shader once by name and keeps the result, so later uses do not search again.
        /// </summary>
        internal class ShaderHandle
        {
            public Shader Shader { get; private set; }

            public ShaderHandle(string name)
            {
                Shader = Shader.Find(name);
            }

            /// <summary>
            /// Lets a handle be passed wherever a Shader is expected, and the result may be null if
            /// Find failed.
            /// </summary>
            public static implicit operator Shader(ShaderHandle shaderWrapper) => shaderWrapper.Shader;
        }

        /// <summary>
        /// Names of the RenderType tag, its values and the alpha keywords are kept as constants so
        /// that each use shares one spelling.
        /// </summary>
        internal const string RenderTypeTag = "RenderType";
        internal const string OpaqueValue = "Opaque";
        internal const string FadeMode = "Fade";
        internal const string TransparentCutoutValue = "TransparentCutout";
        internal const string KeywordAlphaBlend = "_ALPHABLEND_ON";
        internal const string KeywordAlphaTest = "_ALPHATEST_ON";
        internal const string KeywordAlphaPremultiply = "_ALPHAPREMULTIPLY_ON";
    }
}
