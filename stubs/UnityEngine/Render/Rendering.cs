// Stand-in for the Unity engine: UnityEngine.Rendering (index formats, cull modes, light probes,
// graphics settings, local keywords). Not Unity's code.
namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum CullMode
    {
        Off = 0,
        Back = 2
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    /// <summary>
    /// A render pipeline asset. The stand-in has none set, so the built-in pipeline is in use.
    /// </summary>
    public abstract class RenderPipelineAsset : Object
    {
    }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; }
    }

    /// <summary>
    /// A shader keyword as Material.enabledKeywords reports it.
    /// </summary>
    public readonly struct LocalKeyword
    {
        public LocalKeyword(Shader shader, string name)
        {
            this.name = name;
        }

        public string name { get; }

        public override string ToString()
        {
            return name;
        }
    }
}
