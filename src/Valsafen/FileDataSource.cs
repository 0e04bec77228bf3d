using System.IO;
using Streaming;

namespace Valsafen
{
    /// <summary>
    /// A model file on the local disk, read through a StreamDataSource over the open file.
    /// </summary>
    internal class FileDataSource : StreamDataSource
    {
        public FileDataSource(string path)
            : base(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true))
        {
            ID = path;
        }
    }
}
