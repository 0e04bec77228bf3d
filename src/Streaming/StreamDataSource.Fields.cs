namespace Streaming
{
    internal partial class StreamDataSource
    {
        /// <summary>
        /// The stream read by this source; set once by the constructor.
        /// </summary>
        private readonly System.IO.Stream stream;

        /// <summary>
        /// DownloadRange seeks and reads the shared stream, so concurrent ranges take turns.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim gate = new System.Threading.SemaphoreSlim(1, 1);
    }
}
