namespace App.Materials
{
    /// <summary>
    /// A request to show one node at one LOD: the node, the LOD index (-1 for none) and the
    /// material part (texture level) to load, which BackgroundTasks.LoadNodesAsync hands to
    /// ModelBatch.UpdateRevision.
    /// </summary>
    internal readonly struct NodeRef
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
    }
}
