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
            // and the Position setter.
            this.HP.Seek(position, SeekOrigin.Begin);

            var bytes = new byte[numBytes];
            // numBytes is cast to int here, while the array above is sized by the long value.
            var ret = await this.HP.ReadAsync(bytes, 0, (int)numBytes, ct);

            // A single read may return fewer bytes, so the array is trimmed to what was actually
            // read.
            if (ret < numBytes)
            {
                System.Array.Resize(ref bytes, ret);
            }
            return bytes;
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
