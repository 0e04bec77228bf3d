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
            this.HP = stream ?? throw new System.ArgumentNullException(TextCatalog.dA());
        }

        public int ReadBytes
            (byte[] buffer, int offset, int count)
        {
            return HP.Read(buffer, offset, count);
        }

        internal System.IO.Stream Stream
        {
            get { return this.HP; }
        }

        public long Length
        {
            get { return this.HP.Length; }
        }

        public long Position
        {
            get { return this.HP.Position; }
            set { this.HP.Position = value; }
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
                if (this.HP.CanSeek)
                {
                    this.HP.Seek(position, SeekOrigin.Begin);
                    numBytes = System.Math.Max(0, System.Math.Min(numBytes, this.HP.Length - position));
                }

                var bytes = new byte[numBytes];
                // A single read may return fewer bytes, so reading goes on until the range is
                // full or the stream ends; the array is then trimmed to what was actually read.
                int ret = 0;
                while (ret < numBytes)
                {
                    int n = await this.HP.ReadAsync(bytes, ret, (int)(numBytes - ret), ct);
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
            HP?.Dispose();
        }

        public override void CleanUp()
        {
            Dispose();
        }

        public async System.Threading.Tasks.ValueTask DisposeAsync()
        {
            if (HP != null)
            {
                await this.HP.DisposeAsync();
            }
        }
    }
}
