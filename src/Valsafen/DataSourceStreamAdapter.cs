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

        public DataSourceStreamAdapter(IDataSource source)
        {
            this.source = source;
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
            set => position = value;
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            byte[] bytes = await source.DownloadRange(position, count, cancellationToken);
            Array.Copy(bytes, 0, buffer, offset, bytes.Length);
            position += bytes.Length;
            return bytes.Length;
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
