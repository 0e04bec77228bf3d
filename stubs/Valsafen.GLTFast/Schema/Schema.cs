// Stand-in for glTFast's Valsafen.GLTFast.Schema: the parts of the glTF 2.0 document the project reads
// (nodes, skins, animation channel targets) and what the material generator needs. Written from its
// callers and the glTF 2.0 specification; not glTFast's code.
using System.Collections.Generic;
using UnityEngine;

namespace Valsafen.GLTFast.Schema
{
    /// <summary>
    /// The glTF document as the importer read it.
    /// </summary>
    public class Root
    {
        public Node[] Nodes { get; internal set; }
        public IReadOnlyList<Skin> Skins { get; internal set; }
        public IReadOnlyList<Animation> Animations { get; internal set; }
        public Material[] Materials { get; internal set; }
    }

    public class Node
    {
        /// <summary>
        /// The node's name in the document, null when it has none.
        /// </summary>
        public string name;
    }

    public class Skin
    {
        /// <summary>
        /// Node indices of the joints.
        /// </summary>
        public uint[] joints;

        /// <summary>
        /// Node index of the skeleton root, -1 when the document gives none.
        /// </summary>
        public int skeleton = -1;
    }

    public class Animation
    {
        public IReadOnlyList<AnimationChannel> Channels { get; internal set; }
    }

    public abstract class AnimationChannelBase
    {
        public enum Path
        {
            Unknown,
            Translation,
            Rotation,
            Scale,
            Weights,
            Pointer
        }
    }

    public class AnimationChannel : AnimationChannelBase
    {
        public AnimationChannelTarget Target { get; internal set; }
    }

    public class AnimationChannelTarget
    {
        /// <summary>
        /// Index of the target node, -1 when the channel has none.
        /// </summary>
        public int node = -1;

        internal AnimationChannelBase.Path path;

        public AnimationChannelBase.Path GetPath()
        {
            return path;
        }
    }

    public enum AlphaMode
    {
        Opaque,
        Mask,
        Blend
    }

    /// <summary>
    /// A material's metallic-roughness base colour and alpha settings.
    /// </summary>
    public class Material
    {
        public string name;
        public Color baseColorFactor = Color.white;

        /// <summary>
        /// Index of the base colour texture, -1 when there is none.
        /// </summary>
        public int baseColorTexture = -1;
        public AlphaMode alphaMode;
        public float alphaCutoff = 0.5f;
        public bool doubleSided;
        public bool unlit;
    }
}
