using System;

namespace App.Materials
{
    /// <summary>
    /// A request to show one node at one LOD: the node, the LOD index (-1 for none) and the
    /// material part (texture level) to load, which BackgroundTasks.LoadNodesAsync hands to
    /// ModelBatch.UpdateRevision. Two refs are equal when all three values are.
    /// </summary>
    internal readonly struct NodeRef : IEquatable<NodeRef>
    {
        public readonly StreamedNode Node;
        public readonly int Lod;
        public readonly int Revision;

        public NodeRef(StreamedNode node, int lod, int revision)
        {
            Node = node;
            Lod = lod;
            Revision = revision;
        }

        public bool Equals(NodeRef other)
        {
            return ReferenceEquals(Node, other.Node) && Lod == other.Lod && Revision == other.Revision;
        }

        public override bool Equals(object obj)
        {
            return obj is NodeRef other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Node, Lod, Revision);
        }
    }
}
