namespace App.Materials
{
    /// <summary>
    /// A request to show one node at one LOD: the node, the LOD index (-1 for none) and the
    /// material part (texture level) to load, which BackgroundTasks.LoadNodesAsync hands to
    /// ModelBatch.UpdatePart.
    /// </summary>
    internal readonly struct NodeRef
    {
        public readonly StreamedNode Node;
        public readonly int Lod;
        public readonly int Part;

        public NodeRef(StreamedNode node, int lod, int part)
        {
            Node = node;
            Lod = lod;
            Part = part;
        }
    }
}
