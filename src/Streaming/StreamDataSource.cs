using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Streaming
{
    internal partial class StreamDataSource : Valsafen.IDataSource, System.IDisposable, System.IAsyncDisposable
    {
        /// <summary>
        /// The stream is taken as given. Disposing this source disposes the stream too.
        /// </summary>
        public StreamDataSource(System.IO.Stream stream)
        {
            this.stream = stream ?? throw new System.ArgumentNullException(TextCatalog.dA());
        }

        public int ReadBytes
            (byte[] buffer, int offset, int count)
        {
            return stream.Read(buffer, offset, count);
        }

        internal System.IO.Stream Stream
        {
            get { return this.stream; }
        }

        public long Length
        {
            get { return this.stream.Length; }
        }

        public long Position
        {
            get { return this.stream.Position; }
            set { this.stream.Position = value; }
        }

        public override async System.Threading.Tasks.Task<byte[]>
        DownloadRange(long position, long numBytes, System.Threading.CancellationToken ct)
        {
            // ReadAsync reads from the current position, which this method shares with ReadBytes
            // and the Position setter, so concurrent ranges take turns.
            await this.gate.WaitAsync(ct);
            try
            {
                // A non-seekable stream is read on from where it stands.
                if (this.stream.CanSeek)
                {
                    this.stream.Seek(position, SeekOrigin.Begin);
                    numBytes = System.Math.Max(0, System.Math.Min(numBytes, this.stream.Length - position));
                }

                var bytes = new byte[numBytes];
                // A single read may return fewer bytes, so reading goes on until the range is
                // full or the stream ends; the array is then trimmed to what was actually read.
                int ret = 0;
                while (ret < numBytes)
                {
                    int n = await this.stream.ReadAsync(bytes, ret, (int)(numBytes - ret), ct);
                    if (n == 0)
                    {
                        break;
                    }
                    ret += n;
                }
                if (ret < numBytes)
                {
                    System.Array.Resize(ref bytes, ret);
                }
                return bytes;
            }
            finally
            {
                this.gate.Release();
            }
        }

        public void Dispose()
        {
            stream?.Dispose();
        }

        public override void CleanUp()
        {
            Dispose();
        }

        public async System.Threading.Tasks.ValueTask DisposeAsync()
        {
            if (stream != null)
            {
                await this.stream.DisposeAsync();
            }
        }
    }
}
