using System.Threading;
using System.Threading.Tasks;

namespace Valsafen
{
    /// <summary>
    /// A readable model file: a local file, a bundled asset or a web address. In spite of its
    /// name an abstract class, because the sources override its members.
    /// </summary>
    public abstract class IDataSource
    {
        /// <summary>
        /// Names the source (its path or address); it becomes the model's cache prefix.
        /// </summary>
        public string ID { get; protected set; }

        /// <summary>
        /// Reads numBytes from position. The result is shorter only where the data ends.
        /// </summary>
        public abstract Task<byte[]> DownloadRange(long position, long numBytes, CancellationToken ct);

        /// <summary>
        /// Releases the file, stream or connection behind the source.
        /// </summary>
        public abstract void CleanUp();

        /// <summary>
        /// The part of data from position, at most numBytes long (empty past the end).
        /// </summary>
        protected static byte[] Slice(byte[] data, long position, long numBytes)
        {
            long count = System.Math.Max(0, System.Math.Min(numBytes, data.Length - position));
            byte[] result = new byte[count];
            if (count > 0)
            {
                System.Array.Copy(data, position, result, 0, count);
            }
            return result;
        }
    }
}
