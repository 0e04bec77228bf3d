using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Valsafen;

namespace App.Materials
{
    /// <summary>
    /// A batched range reader over one data source. Loaders register the views they need with
    /// ReadAsync / ReadBytesAsync (their tasks stay pending); ExecuteAsync then fetches all
    /// registered ranges, adjacent or overlapping ones merged into one DownloadRange, and
    /// completes the pending tasks with the views' contents (decompressed where the view is
    /// compressed). A read registered after ExecuteAsync has started is fetched on its own at
    /// once.
    /// </summary>
    internal class LoadRequest
    {
        /// <summary>
        /// Merged ranges stop growing at this length; a longer single view is one range.
        /// </summary>
        private const long MaxMergedLength = 16L * 1024 * 1024;

        private readonly IDataSource dataSource;
        private readonly List<PendingRead> pending = new List<PendingRead>();
        private bool executing;

        private sealed class PendingRead
        {
            public ResourceHandle View;
            public TaskCompletionSource<byte[]> Completion;
        }

        public LoadRequest(IDataSource dataSource)
        {
            this.dataSource = dataSource ?? throw new ArgumentNullException(nameof(dataSource));
        }

        /// <summary>
        /// The view's contents. cachePrefix names the model the view belongs to.
        /// </summary>
        public async Task<byte[]> ReadAsync(ResourceHandle view, string cachePrefix, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            byte[] stored;
            bool now;
            var read = new PendingRead
            {
                View = view,
                Completion = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously),
            };
            lock (pending)
            {
                now = executing;
                if (!now)
                {
                    pending.Add(read);
                }
            }

            if (now)
            {
                stored = await FetchAsync(view.Offset, view.Length, cancellationToken);
                if (stored.Length < view.Length)
                {
                    throw new EndOfStreamException();
                }
            }
            else
            {
                using (cancellationToken.Register(() => read.Completion.TrySetCanceled(cancellationToken)))
                {
                    stored = await read.Completion.Task;
                }
            }

            if (!view.IsCompressed)
            {
                return stored;
            }
            byte[] contents = await BackgroundTasks.RunAsync(() => DeflateUtility.DecompressBytes(stored), cancellationToken);
            if (contents == null)
            {
                throw new InvalidDataException();
            }
            return contents;
        }

        /// <summary>
        /// The same operation as ReadAsync.
        /// </summary>
        public Task<byte[]> ReadBytesAsync(ResourceHandle view, string cachePrefix, CancellationToken cancellationToken)
        {
            return ReadAsync(view, cachePrefix, cancellationToken);
        }

        /// <summary>
        /// Fetches every registered range and completes the pending reads. On failure the reads
        /// of the failed ranges fail with the same exception, and it is rethrown.
        /// </summary>
        public async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            List<PendingRead> reads;
            lock (pending)
            {
                executing = true;
                reads = new List<PendingRead>(pending);
                pending.Clear();
            }
            reads.RemoveAll(r => r.Completion.Task.IsCompleted);
            if (reads.Count == 0)
            {
                return;
            }

            reads.Sort((a, b) => a.View.Offset.CompareTo(b.View.Offset));
            var groups = new List<List<PendingRead>>();
            var ranges = new List<(long Start, long End)>();
            foreach (PendingRead read in reads)
            {
                int last = ranges.Count - 1;
                if (last >= 0 && read.View.Offset <= ranges[last].End
                    && Math.Max(ranges[last].End, read.View.GetEnd()) - ranges[last].Start <= MaxMergedLength)
                {
                    ranges[last] = (ranges[last].Start, Math.Max(ranges[last].End, read.View.GetEnd()));
                    groups[last].Add(read);
                }
                else
                {
                    ranges.Add((read.View.Offset, read.View.GetEnd()));
                    groups.Add(new List<PendingRead> { read });
                }
            }

            var fetches = new Task[ranges.Count];
            for (int i = 0; i < ranges.Count; i++)
            {
                fetches[i] = FetchGroupAsync(ranges[i].Start, ranges[i].End, groups[i], cancellationToken);
            }
            await Task.WhenAll(fetches);
        }

        private async Task FetchGroupAsync(long start, long end, List<PendingRead> group, CancellationToken cancellationToken)
        {
            byte[] bytes;
            try
            {
                bytes = await FetchAsync(start, end - start, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                foreach (PendingRead read in group)
                {
                    read.Completion.TrySetCanceled(cancellationToken);
                }
                throw;
            }
            catch (Exception ex)
            {
                foreach (PendingRead read in group)
                {
                    read.Completion.TrySetException(ex);
                }
                throw;
            }

            foreach (PendingRead read in group)
            {
                long from = read.View.Offset - start;
                if (from + read.View.Length > bytes.Length)
                {
                    read.Completion.TrySetException(new EndOfStreamException());
                    continue;
                }
                byte[] stored = new byte[read.View.Length];
                Array.Copy(bytes, from, stored, 0, read.View.Length);
                read.Completion.TrySetResult(stored);
            }
        }

        private async Task<byte[]> FetchAsync(long position, long length, CancellationToken cancellationToken)
        {
            if (length == 0)
            {
                return Array.Empty<byte>();
            }
            return await dataSource.DownloadRange(position, length, cancellationToken) ?? Array.Empty<byte>();
        }
    }
}
