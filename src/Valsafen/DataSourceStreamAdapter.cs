using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Valsafen
{
    /// <summary>
    /// Reads a data source from its start as a forward-only stream, one DownloadRange per read.
    /// Disposing the adapter leaves the data source open.
    /// </summary>
    internal class DataSourceStreamAdapter : Stream
    {
        private readonly IDataSource source;
        private long position;
        private bool ended;

        public DataSourceStreamAdapter(IDataSource source)
        {
            this.source = source ?? throw new ArgumentNullException(nameof(source));
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;

        public override long Length => throw new NotSupportedException();

        /// <summary>
        /// The offset of the next read. Setting it moves the read cursor (for a caller that
        /// fetched bytes from the data source directly and skips past them).
        /// </summary>
        public override long Position
        {
            get => position;
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }
                position = value;
                ended = false;
            }
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }
            if (offset < 0 || count < 0 || offset + count > buffer.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            if (count == 0 || ended)
            {
                return 0;
            }

            byte[] bytes = await source.DownloadRange(position, count, cancellationToken);
            int read = bytes == null ? 0 : Math.Min(bytes.Length, count);
            if (read == 0)
            {
                ended = true;
                return 0;
            }
            Array.Copy(bytes, 0, buffer, offset, read);
            position += read;
            return read;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            byte[] bytes = new byte[buffer.Length];
            int read = await ReadAsync(bytes, 0, bytes.Length, cancellationToken);
            bytes.AsMemory(0, read).CopyTo(buffer);
            return read;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
