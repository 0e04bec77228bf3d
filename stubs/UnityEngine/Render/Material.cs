// Stand-in for the Unity engine: Material (a property bag), Shader, MaterialGlobalIlluminationFlags.
// Not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        RealtimeEmissive = 1,
        EmissiveIsBlack = 4
    }

    /// <summary>
    /// A stand-in shader: it has a name and reports every property as present.
    /// </summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        private Shader(string shaderName)
        {
            name = shaderName;
        }

        /// <summary>
        /// Gives the shader of that name (one object per name); null only for an empty name.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            lock (s_Shaders)
            {
                // Any non-empty name gets a shader here, made on its first request, while Unity's
                // Shader.Find returns null for a name it has no shader for.
                if (!s_Shaders.TryGetValue(name, out Shader shader) || shader == null)
                {
                    shader = new Shader(name);
                    s_Shaders[name] = shader;
                }
                return shader;
            }
        }
    }

    /// <summary>
    /// A material as a bag of properties. Colours and vectors share one store, as in Unity.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        private readonly Dictionary<string, int> m_Ints = new Dictionary<string, int>();
        private readonly Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector4> m_TextureST = new Dictionary<string, Vector4>();
        private readonly List<string> m_Keywords = new List<string>();
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            if (shader == null)
            {
                throw new ArgumentNullException(nameof(shader));
            }
            this.shader = shader;
            name = string.Empty;
        }

        public Material(Material source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        public bool enableInstancing { get; set; }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        /// <summary>
        /// Write-only in this stub, while Unity's renderQueue can also be read and gives the
        /// shader's queue while the stored value is -1.
        /// </summary>
        public int renderQueue
        {
            set { m_RenderQueue = value; }
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        /// <summary>
        /// The stand-in shader has every property.
        /// </summary>
        public bool HasProperty(string name)
        {
            return shader != null;
        }

        public void SetFloat(string name, float value)
        {
            m_Floats[name] = value;
        }

        /// <summary>
        /// Stored as a float, as Unity's SetInt does.
        /// </summary>
        public void SetInt(string name, int value)
        {
            m_Floats[name] = value;
        }

        public void SetColor(string name, Color value)
        {
            m_Vectors[name] = new Vector4(value.r, value.g, value.b, value.a);
        }

        public Color GetColor(string name)
        {
            Vector4 v = GetVector(name);
            return new Color(v.x, v.y, v.z, v.w);
        }

        public void SetVector(string name, Vector4 value)
        {
            m_Vectors[name] = value;
        }

        public Vector4 GetVector(string name)
        {
            return m_Vectors.TryGetValue(name, out Vector4 value) ? value : new Vector4(0f, 0f, 0f, 0f);
        }

        public void SetTexture(string name, Texture value)
        {
            m_Textures[name] = value;
        }

        public Texture GetTexture(string name)
        {
            return m_Textures.TryGetValue(name, out Texture value) ? value : null;
        }

        /// <summary>
        /// Only names set through SetTexture or mainTexture come back here, while Unity lists every
        /// texture property the shader declares, set or not.
        /// </summary>
        public string[] GetTexturePropertyNames()
        {
            return new List<string>(m_Textures.Keys).ToArray();
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            Vector4 st = GetTextureST(name);
            m_TextureST[name] = new Vector4(value.x, value.y, st.z, st.w);
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector4 st = GetTextureST(name);
            m_TextureST[name] = new Vector4(st.x, st.y, value.x, value.y);
        }

        public Vector2 GetTextureScale(string name)
        {
            Vector4 st = GetTextureST(name);
            return new Vector2(st.x, st.y);
        }

        public Vector2 GetTextureOffset(string name)
        {
            Vector4 st = GetTextureST(name);
            return new Vector2(st.z, st.w);
        }

        private Vector4 GetTextureST(string name)
        {
            return m_TextureST.TryGetValue(name, out Vector4 st) ? st : new Vector4(1f, 1f, 0f, 0f);
        }

        public void EnableKeyword(string keyword)
        {
            if (!m_Keywords.Contains(keyword))
            {
                m_Keywords.Add(keyword);
            }
        }

        public void DisableKeyword(string keyword)
        {
            m_Keywords.Remove(keyword);
        }

        public LocalKeyword[] enabledKeywords
        {
            get
            {
                var result = new LocalKeyword[m_Keywords.Count];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = new LocalKeyword(shader, m_Keywords[i]);
                }
                return result;
            }
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null)
            {
                throw new ArgumentNullException(nameof(mat));
            }
            Copy(mat.m_Floats, m_Floats);
            Copy(mat.m_Ints, m_Ints);
            Copy(mat.m_Vectors, m_Vectors);
            Copy(mat.m_Textures, m_Textures);
            Copy(mat.m_TextureST, m_TextureST);
            m_Keywords.Clear();
            m_Keywords.AddRange(mat.m_Keywords);
            m_RenderQueue = mat.m_RenderQueue;
            enableInstancing = mat.enableInstancing;
            globalIlluminationFlags = mat.globalIlluminationFlags;
        }

        private static void Copy<T>(Dictionary<string, T> from, Dictionary<string, T> to)
        {
            to.Clear();
            foreach (var pair in from)
            {
                to[pair.Key] = pair.Value;
            }
        }

        internal override Object CloneObject()
        {
            return new Material(this);
        }
    }
}
