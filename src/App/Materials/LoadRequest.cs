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
    /// compressed). Every read must be registered before ExecuteAsync runs.
    /// </summary>
    internal class LoadRequest
    {
        private readonly IDataSource dataSource;
        private readonly List<PendingRead> pending = new List<PendingRead>();

        private sealed class PendingRead
        {
            public ResourceHandle View;
            public TaskCompletionSource<byte[]> Completion;
        }

        public LoadRequest(IDataSource dataSource)
        {
            this.dataSource = dataSource;
        }

        /// <summary>
        /// The view's contents. cachePrefix names the model the view belongs to.
        /// </summary>
        public async Task<byte[]> ReadAsync(ResourceHandle view, string cachePrefix, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = new PendingRead
            {
                View = view,
                Completion = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously),
            };
            pending.Add(read);

            byte[] stored;
            using (cancellationToken.Register(() => read.Completion.TrySetCanceled(cancellationToken)))
            {
                stored = await read.Completion.Task;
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
            var reads = new List<PendingRead>(pending);
            pending.Clear();
            reads.RemoveAll(r => r.Completion.Task.IsCompleted);

            reads.Sort((a, b) => a.View.Offset.CompareTo(b.View.Offset));
            var groups = new List<List<PendingRead>>();
            var ranges = new List<(long Start, long End)>();
            foreach (PendingRead read in reads)
            {
                int last = ranges.Count - 1;
                if (last >= 0 && read.View.Offset <= ranges[last].End)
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
            return await dataSource.DownloadRange(position, length, cancellationToken);
        }
    }
}
