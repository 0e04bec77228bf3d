using Better.StreamingAssets;
using Streaming;

namespace Valsafen
{
    /// <summary>
    /// A model file bundled in the streaming assets, given by its path relative to them.
    /// </summary>
    internal class StreamingAssetsDataSource : StreamDataSource
    {
        private static bool initialized;

        /// <summary>
        /// Sets up the streaming assets lookup once; later calls do nothing.
        /// </summary>
        public static void Initialize()
        {
            if (initialized)
            {
                return;
            }
            BetterStreamingAssets.Initialize();
            initialized = true;
        }

        public StreamingAssetsDataSource(string relativePath)
            : base(BetterStreamingAssets.OpenRead(relativePath))
        {
            ID = relativePath;
        }
    }
}
