namespace App.Materials
{
    /// <summary>
    /// The fixed header of a model file (layout in HeaderReader.cs).
    /// </summary>
    internal class FileHeader
    {
        /// <summary>
        /// The header's length in bytes: where the entry table starts.
        /// </summary>
        public int HeaderSize;

        /// <summary>
        /// The entry table's length in bytes.
        /// </summary>
        public int MetadataSize;

        public int EntryCount;

        /// <summary>
        /// The model's 16-character cache key, or null when the file carries none.
        /// </summary>
        public string Version;
    }
}
