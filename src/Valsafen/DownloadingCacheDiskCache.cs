/*
 * Keeps downloaded entries on disk by batching them into shared files, and reads a whole batch
 * back at once. QueueChunk gathers entries in memory until a size threshold, then WriteChunkAsync
 * writes the batch as one file and registers it in three maps: URL hash to file name, file name to
 * ordered chunk list, and file name to a read count. DiskRetrieve slices a file back into its
 * entries by those lengths. EvictAsync deletes files from a queue while the total exceeds the
 * limit. DiskIndex persists the maps across runs, so InitDiskCache must load it before anything
 * else touches the cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Materials;
using Strings;
using UnityEngine;
using UnityEngine.Pool;

namespace Valsafen
{
    public class DownloadingCacheDiskCache : IDisposable
    {
        /// <summary>
        /// One entry inside a batch file: Key holds the raw URL and Length its byte count. Entries
        /// sit in the file in list order with no separators, so the lengths alone give each entry's
        /// offset.
        /// </summary>
        [System.Serializable]
        internal class ChunkInfo { public string Key; public int Length; }

        /// <summary>
        /// Static, so every cache instance shares it. It caps concurrent batch writes at 2 on iOS
        /// and Android, 1 on WebGL and 4 elsewhere.
        /// </summary>
        private static readonly SemaphoreSlim WriteSemaphore = CreateWriteSemaphore();
        private static SemaphoreSlim CreateWriteSemaphore()
        {
            var count = Application.platform switch
            {
                RuntimePlatform.IPhonePlayer => 2,
                RuntimePlatform.Android => 2,
                RuntimePlatform.WebGLPlayer => 1,
                _ => 4,
            };
            return new SemaphoreSlim(count, count);
        }

        private volatile bool isEvicting, isInitialized;
        /// <summary>
        /// 20 MiB buffer used for both reading and writing batch files.
        /// </summary>
        private const int FileBufferSize = 20971520;
        private readonly SemaphoreSlim chunkLock = new SemaphoreSlim(1, 1), indexSemaphore = new SemaphoreSlim(1, 1);
        private readonly SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
        private bool metaWritten, diskCacheEnabled;
        /// <summary>
        /// pendingBytes and pendingChunks hold the batch not yet written. Both are guarded by
        /// chunkLock and are cleared together when a batch is flushed.
        /// </summary>
        private readonly List<byte> pendingBytes = new List<byte>();
        private readonly List<ChunkInfo> pendingChunks = new List<ChunkInfo>();
        /// <summary>
        /// Keyed by the hashed URL. The value is the batch file that holds that URL's bytes.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> urlToDiskFile = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// For each batch file, its entries in file order. DiskRetrieve needs this order to find
        /// each entry's offset.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<ChunkInfo>> diskFileChunks = new ConcurrentDictionary<string, List<ChunkInfo>>();
        private readonly ConcurrentDictionary<string, int> diskFileRefCounts = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// May hold the same name several times, because each read enqueues the file again.
        /// </summary>
        private readonly ConcurrentQueue<string> evictionQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Guards changes that must touch several maps together, so lookups never see half of an
        /// update.
        /// </summary>
        private object syncRoot = new object();
        /// <summary>
        /// Streams are truncated to zero on both get and release. At most 10 idle streams are kept.
        /// </summary>
        private readonly ObjectPool<MemoryStream> streamPool = new ObjectPool<MemoryStream>(() => new MemoryStream(), stream => stream.SetLength(0), stream => stream.SetLength(0), stream => stream.Dispose(), true, 4, 10);
        /// <summary>
        /// Sum of the lengths of all registered entries. Writes and eviction change it through
        /// Interlocked.
        /// </summary>
        private long diskCacheSize;
        private readonly DiskIndex diskIndex;
        private readonly string cacheFolder;
        private readonly IDateTimeProvider dateTimeProvider;
        private readonly DownloadingCacheConfig config;
        public DownloadingCacheDiskCache(string cacheFolder, IDateTimeProvider dateTimeProvider, DownloadingCacheConfig cacheConfig)
        {
            // Every argument is required; a null one throws. The index works over the same folder
            // and clock.
            this.cacheFolder = cacheFolder ?? throw new ArgumentNullException(StringTable.Text31()); this.dateTimeProvider = dateTimeProvider ?? throw new ArgumentNullException(StringTable.Text32()); config = cacheConfig ?? throw new ArgumentNullException(StringTable.Text36()); diskIndex = new DiskIndex(this.cacheFolder, this.dateTimeProvider);
        }

        public virtual void InitDiskCache(int memoryCacheSizeInMB, bool enableDiskCache, int diskCacheSizeInMB)
        {
            // The flag is set before any work, so a second call does nothing even if the first one
            // failed.
            if (isInitialized) return;
            isInitialized = true;
            try
            {
                if (Application.platform != RuntimePlatform.WebGLPlayer) config.MaxMemoryCacheSize = memoryCacheSizeInMB * 1024 * 1024;
                if (!(diskCacheEnabled = enableDiskCache)) return;
                // The 1024L multiplication keeps the product in long; for example, 4096 MB gives
                // 4294967296, which would overflow int.
                config.MaxDiskCacheSize = diskCacheSizeInMB * 1024L * 1024;
                // A new folder starts empty. For an existing folder, a failed index load wipes the
                // cache, and otherwise files the index does not list are removed.
                if (!Directory.Exists(cacheFolder)) Directory.CreateDirectory(cacheFolder); else
                { try { LoadIndex(); } catch (Exception) { ClearDiskCache(); return; } DeleteOrphanedFiles(); }
            }
            catch (Exception) { ClearDiskCache(); }
        }

        private void DeleteOrphanedFiles()
        {
            var orphans = new List<string>();
            foreach (var file in Directory.EnumerateFiles(cacheFolder))
            {
                var name = Path.GetFileName(file);
                // A file is kept only if it is an index file or appears in the chunk map just
                // loaded from the index.
                if (!string.IsNullOrEmpty(name) && !diskIndex.IsIndexFile(name) && !diskFileChunks.ContainsKey(name)) orphans.Add(file);
            }
            foreach (var orphan in orphans) { try { File.Delete(orphan); } catch (Exception) { } }
        }

        public virtual void ClearDiskCache()
        {
            if (!diskCacheEnabled) return;
            lock (syncRoot)
            {
                // Deletes every file in the folder, index files included, and ignores files that
                // cannot be deleted. The in-memory state is then reset to match.
                foreach (var file in Directory.EnumerateFiles(cacheFolder)) { try { File.Delete(file); } catch (Exception) { } }
                urlToDiskFile.Clear(); diskFileChunks.Clear(); diskFileRefCounts.Clear(); evictionQueue.Clear(); diskCacheSize = 0; pendingBytes.Clear(); pendingChunks.Clear();
            }
        }

        internal virtual void QueueChunk(Models.CacheEntry entry)
        {
            if (!entry.IsCacheable || !diskCacheEnabled) return;
            // A URL whose hash is already mapped to a disk file is not queued again.
            var encodedName = GetEncodedFileName(entry.Url);
            if (urlToDiskFile.ContainsKey(encodedName)) return;
            var chunk = new ChunkInfo { Key = entry.Url, Length = entry.Data.Length };
            var flush = false; byte[] data = null; ChunkInfo[] chunks = null;
            lock (chunkLock)
            {
                // Within the pending batch, a URL is matched by its raw key, so an entry is added
                // only once.
                if (!pendingChunks.Any(pending => pending.Key == chunk.Key))
                {
                    pendingChunks.Add(chunk); pendingBytes.AddRange(entry.Data);
                    // With a threshold of 1 MB, three 400 KB entries flush on the third, and all
                    // 1.2 MB goes into one file. The batch is snapshotted and cleared inside the
                    // lock so the write runs outside it.
                    if (pendingBytes.Count >= config.MaxDiskChunkSize) { flush = true; data = pendingBytes.ToArray(); chunks = pendingChunks.ToArray(); pendingBytes.Clear(); pendingChunks.Clear(); }
                }
            }
            // If the write throws, mappings for the batch's URLs are dropped so no lookup points
            // at the failed batch.
            if (flush && data != null && chunks != null) RunInBackground(async () => { try { await WriteChunkAsync(data, chunks); } catch (Exception) { foreach (var failed in chunks) { if (failed != null && !string.IsNullOrEmpty(failed.Key)) { var name = GetEncodedFileName(failed.Key); urlToDiskFile.TryRemove(name, out _); } } } });
        }

        public virtual async Task<Dictionary<string, byte[]>> DiskRetrieve(string diskFileName, CancellationToken ct)
        {
            var path = GetDiskFilePath(diskFileName);
            var result = new Dictionary<string, byte[]>();

            // The file is gone but may still be listed. Its chunk list and count are dropped,
            // along with only those URL mappings that point at this file, and an empty result is
            // returned.
            if (!File.Exists(path))
            {
                lock (syncRoot) { if (diskFileChunks.TryRemove(diskFileName, out var removed)) { foreach (var chunk in removed) { var name = GetEncodedFileName(chunk.Key); ((ICollection<KeyValuePair<string, string>>)urlToDiskFile).Remove(new KeyValuePair<string, string>(name, diskFileName)); } diskFileRefCounts.TryRemove(diskFileName, out _); } }
                return result;
            }
            // Raises the count that eviction decrements before deleting, and re-queues the name so
            // a file that was just read is passed over once more. The compare-and-swap loses no
            // count to a concurrent decrement, and skips a file eviction has just removed.
            while (diskFileRefCounts.TryGetValue(diskFileName, out var readCount) && !diskFileRefCounts.TryUpdate(diskFileName, readCount + 1, readCount)) { }
            evictionQueue.Enqueue(diskFileName);
            MemoryStream ms = null;
            try
            {
                ms = streamPool.Get();
                await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, FileBufferSize, true);
                // MemoryStream capacity is an int, so larger files are rejected before reading.
                if (fs.Length > int.MaxValue) throw new InvalidOperationException(string.Format(StringTable.Text634(), fs.Length));
                ms.Capacity = (int)fs.Length;
                await fs.CopyToAsync(ms, FileBufferSize, ct);
                // Throws if eviction removed the entry meanwhile; the general catch then returns
                // what has been collected.
                var chunks = diskFileChunks[diskFileName];
                var buffer = ms.GetBuffer();
                var offset = 0;
                foreach (var chunk in chunks)
                {
                    // Offsets accumulate in list order; for example, lengths 100 and 50 give byte
                    // ranges 0 to 100 and 100 to 150. GetBuffer exposes the pooled array, so each
                    // slice is copied out.
                    var bytes = new ReadOnlySpan<byte>(buffer, offset, chunk.Length).ToArray();
                    result.Add(chunk.Key, bytes);
                    offset += chunk.Length;
                }
                return result;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Debug.LogError(string.Format(StringTable.Text635(), ex)); return result; }
            finally { if (ms != null) streamPool.Release(ms); }
        }

        private async Task WriteChunkAsync(byte[] data, ChunkInfo[] chunks)
        {
            // A batch larger than the whole disk limit is never written.
            if (data.Length > config.MaxDiskCacheSize) return;
            var id = Guid.NewGuid();
            // The name is derived from a fresh GUID through the same hashing used for URLs, so it
            // has the same format as other cache names.
            var fileName = GetEncodedFileName(id.ToString(StringTable.Text636()));
            var path = GetDiskFilePath(fileName);
            await WriteSemaphore.WaitAsync();
            try
            {
                try
                {
                    await using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, FileBufferSize, true))
                    {
                        await fs.WriteAsync(data, 0, data.Length);
                        await fs.FlushAsync();
                    }
                    // A missing file or a length mismatch means the file is not registered, so the
                    // batch's URLs stay unmapped.
                    if (!File.Exists(path)) return;
                    var fi = new FileInfo(path);
                    if (fi.Length != data.Length) { try { File.Delete(path); } catch { } return; }
                }
                catch (IOException) { try { File.Delete(path); } catch { } throw; }
            }
            finally { WriteSemaphore.Release(); }
            lock (syncRoot)
            {
                // A URL already mapped to an earlier file keeps that mapping.
                foreach (var chunk in chunks) { var name = GetEncodedFileName(chunk.Key); if (!urlToDiskFile.ContainsKey(name)) urlToDiskFile.TryAdd(name, fileName); }
                // A new file starts with a count of 1 and one place in the eviction queue.
                diskFileChunks.TryAdd(fileName, chunks.ToList()); diskFileRefCounts.TryAdd(fileName, 1); evictionQueue.Enqueue(fileName); Interlocked.Add(ref diskCacheSize, data.Length);
                // Going over the limit starts eviction. Otherwise the index is saved only when
                // DiskIndex reports it is due.
                if (diskCacheSize > config.MaxDiskCacheSize) RunInBackground(EvictAsync);
                else if (diskIndex.NeedsSave()) RunInBackground(SaveIndexAsync);
            }
        }

        private async Task SaveIndexAsync()
        {
            if (!diskCacheEnabled) return;
            // Shares its semaphore with eviction, so a save never overlaps an eviction pass.
            await indexSemaphore.WaitAsync();
            try { await diskIndex.SaveAsync(diskFileChunks, urlToDiskFile); } finally { indexSemaphore.Release(); }
        }

        private void LoadIndex()
        {
            lock (syncRoot)
            {
                try
                {
                    diskIndex.Load(diskFileChunks, urlToDiskFile, out var size); diskCacheSize = size;
                    // Each loaded file starts with a count of 1. Eviction order after a restart
                    // follows the dictionary's key enumeration, not write order.
                    foreach (var fileName in diskFileChunks.Keys) { diskFileRefCounts.TryAdd(fileName, 1); evictionQueue.Enqueue(fileName); }
                }
                catch (Exception) { ClearDiskCache(); }
            }
        }
        private async Task EvictAsync()
        {
            // Returns at once while another eviction pass is marked as running.
            if (isEvicting) return; isEvicting = true;
            await indexSemaphore.WaitAsync();
            try
            {
                while (diskCacheSize > config.MaxDiskCacheSize)
                {
                    // An empty queue ends the pass even if the total is still over the limit.
                    if (!evictionQueue.TryDequeue(out var fileName)) break;

                    // A file is deleted only when its count drops to zero. Reads raise the count
                    // and enqueue the name again, so a recently read file survives that many extra
                    // passes over the queue. Only mappings to this file are removed, so a URL that
                    // an earlier file kept stays reachable.
                    if (diskFileRefCounts.TryGetValue(fileName, out var refCount) && diskFileRefCounts.TryUpdate(fileName, refCount - 1, refCount) && refCount - 1 <= 0 && diskFileChunks.TryGetValue(fileName, out var chunks))
                    {
                        // The size is lowered per entry before the file is deleted, and a failed
                        // delete is ignored.
                        foreach (var chunk in chunks) { Interlocked.Add(ref diskCacheSize, -chunk.Length); ((ICollection<KeyValuePair<string, string>>)urlToDiskFile).Remove(new KeyValuePair<string, string>(GetEncodedFileName(chunk.Key), fileName)); }
                        diskFileChunks.TryRemove(fileName, out _); diskFileRefCounts.TryRemove(fileName, out _);
                        var path = GetDiskFilePath(fileName);
                        try
                        {
                            if (File.Exists(path)) await Task.Run(() => File.Delete(path));
                        }
                        catch (Exception) { }
                    }
                }
            }
            finally { isEvicting = false; indexSemaphore.Release(); }
        }

        public virtual void CheckAndWriteMeta()
        {
            // Runs at most once per instance. The flag is set even when disk caching is off.
            if (metaWritten) return; metaWritten = true;
            if (!diskCacheEnabled) return;
            RunInBackground(SaveIndexAsync);
        }

        public virtual bool DiskContains(string fileName)
        {
            lock (syncRoot)
            {
                if (!diskCacheEnabled) return false;
                var name = GetEncodedFileName(fileName);
                // True only when the URL hash is mapped and that file still has a chunk list.
                return urlToDiskFile.TryGetValue(name, out var diskFile) && diskFileChunks.ContainsKey(diskFile);
            }
        }

        public virtual string GetDiskFileName(string fileName)
        {
            // Returns null when the URL hash has no mapping.
            lock (syncRoot) { var name = GetEncodedFileName(fileName); return urlToDiskFile.TryGetValue(name, out var diskFile) ? diskFile : null; }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void RunInBackground(Func<Task> work) { _ = Task.Run(async () => { try { await work(); } catch (Exception) { } }); }

        /// <summary>
        /// URLs are hashed to fixed-length names. Base64 '/' is replaced because it would act as a
        /// path separator. The same hashing keys urlToDiskFile, so every lookup must go through it.
        /// The hasher is shared by every thread, so it is used under its own lock.
        /// </summary>
        public virtual string GetEncodedFileName(string url) { var bytes = Encoding.Default.GetBytes(url); lock (sha1) return Convert.ToBase64String(sha1.ComputeHash(bytes)).Replace('/', '_'); }
        /// <summary>
        /// The folder string and the name are joined with no separator added.
        /// </summary>
        private string GetDiskFilePath(string fileName) => cacheFolder + fileName;
        /// <summary>
        /// Releases the hasher and pooled streams. The static write semaphore is shared and left
        /// alone.
        /// </summary>
        public virtual void Dispose() { sha1?.Dispose(); streamPool.Clear(); }
    }
}
