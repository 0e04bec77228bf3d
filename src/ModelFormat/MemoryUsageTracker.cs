using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using App.Materials;

namespace ModelFormat
{
    /// <summary>
    /// Reference-counts texture and atlas ids per model. A resource's bytes join the running total
    /// on its first reference and leave it on its last. The weak tables compare keys by reference
    /// and drop an entry once its model or node is collected.
    /// </summary>
    internal class MemoryUsageTracker
    {
        /// <summary>
        /// Texture id to reference count, per model.
        /// </summary>
        readonly ConditionalWeakTable<object, Dictionary<string, int>> memoryDict = new ConditionalWeakTable<object, Dictionary<string, int>>();
        /// <summary>
        /// Texture id to the byte size recorded on its first reference, per model.
        /// </summary>
        readonly ConditionalWeakTable<object, Dictionary<string, long>> memorySizeInt = new ConditionalWeakTable<object, Dictionary<string, long>>();
        /// <summary>
        /// The texture id each node last counted, so a later release knows what to decrement.
        /// </summary>
        readonly ConditionalWeakTable<StreamedNode, PrimaryEntry> reqTexIndex = new ConditionalWeakTable<StreamedNode, PrimaryEntry>();
        /// <summary>
        /// The atlas counterparts of the three texture tables above.
        /// </summary>
        readonly ConditionalWeakTable<object, Dictionary<string, int>> reqMemoryDict = new ConditionalWeakTable<object, Dictionary<string, int>>();
        readonly ConditionalWeakTable<object, Dictionary<string, long>> reqMemorySizeInt = new ConditionalWeakTable<object, Dictionary<string, long>>();
        readonly ConditionalWeakTable<StreamedNode, SecondaryEntry> reqAtlasIndex = new ConditionalWeakTable<StreamedNode, SecondaryEntry>();
        long textureSizeInt;
        long atlasSizeInt;

        /// <summary>
        /// Creates the per-model map on first use. ConditionalWeakTable.Add throws on an existing
        /// key, so the lookup must come first. A null model throws.
        /// </summary>
        private Dictionary<string, int> Counts(object model)
        {
            if (!memoryDict.TryGetValue(model, out var d))
            {
                d = new Dictionary<string, int>();
                memoryDict.Add(model, d);
            }
            return d;
        }

        private Dictionary<string, long> Sizes(object model)
        {
            if (!memorySizeInt.TryGetValue(model, out var d))
            {
                d = new Dictionary<string, long>();
                memorySizeInt.Add(model, d);
            }
            return d;
        }

        private Dictionary<string, int> ReqCounts(object model)
        {
            if (!reqMemoryDict.TryGetValue(model, out var d))
            {
                d = new Dictionary<string, int>();
                reqMemoryDict.Add(model, d);
            }
            return d;
        }

        private Dictionary<string, long> ReqSizes(object model)
        {
            if (!reqMemorySizeInt.TryGetValue(model, out var d))
            {
                d = new Dictionary<string, long>();
                reqMemorySizeInt.Add(model, d);
            }
            return d;
        }

        /// <summary>
        /// Ordinal comparison, where two nulls are equal and null never equals a string.
        /// </summary>
        static bool StringEq(string a, string b)
        {
            return StringComparer.Ordinal.Equals(a, b);
        }

        /// <summary>
        /// Does nothing when there are no LOD levels. Otherwise it counts the texture and atlas of
        /// the given level, skipping null or empty ids.
        /// </summary>
        public void AddEntry(StreamedNode request, int index)
        {
            if (request.LodLevels == null || request.LodLevels.Count <= 0)
                return;

            var model = request.model;
            var texUid = request.LodLevels[index].texture?.GetID();
            if (!string.IsNullOrEmpty(texUid))
            {
                var tc = Counts(model);
                int rc = (tc.TryGetValue(texUid, out var rr) ? rr : 0) + 1;
                tc[texUid] = rc;
                // Size is read only on the first reference. For example, two nodes sharing a 4 MB
                // texture give count 2 but add 4 MB once.
                if (rc == 1)
                {
                    long b = request.LodLevels[index].texture.GetSize();
                    Sizes(model)[texUid] = b;
                    textureSizeInt += b;
                }
                // Remove before Add, because ConditionalWeakTable.Add throws when the node already
                // has an entry.
                reqTexIndex.Remove(request);
                reqTexIndex.Add(request, new PrimaryEntry { Owner = model, Name = texUid, Index = index });
            }

            var atlasUid = request.LodLevels[index].atlas?.binMap.uid;
            if (!string.IsNullOrEmpty(atlasUid))
            {
                var ac = ReqCounts(model);
                int rc = (ac.TryGetValue(atlasUid, out var rr2) ? rr2 : 0) + 1;
                ac[atlasUid] = rc;
                if (rc == 1)
                {
                    long b = request.LodLevels[index].atlas.GetSize();
                    ReqSizes(model)[atlasUid] = b;
                    atlasSizeInt += b;
                }
                reqAtlasIndex.Remove(request);
                reqAtlasIndex.Add(request, new SecondaryEntry { Owner = model, Name = atlasUid, Index = index });
            }
        }

        /// <summary>
        /// With unloadI, releases the ids of that level. Without it, releases the ids this node
        /// last cached.
        /// </summary>
        public void RemoveEntry(StreamedNode request, int? unloadI = null)
        {
            if (request.LodLevels == null || request.LodLevels.Count <= 0)
                return;

            var model = request.model;
            reqTexIndex.TryGetValue(request, out var cachedTex);
            string texId = unloadI != null ? request.LodLevels[unloadI.Value].texture?.GetID() : cachedTex?.Name;
            if (!string.IsNullOrEmpty(texId))
            {
                var tc = Counts(model);
                if (tc.TryGetValue(texId, out var count))
                {
                    // Only the last reference subtracts the stored size.
                    if (count > 1)
                        tc[texId] = count - 1;
                    else
                    {
                        tc.Remove(texId);
                        var ts = Sizes(model);
                        if (ts.TryGetValue(texId, out var b))
                        {
                            // Clamped so the running total never goes below zero.
                            textureSizeInt = Math.Max(0, textureSizeInt - b);
                            ts.Remove(texId);
                        }
                    }
                }
                // The cache is cleared only when it names the released id, so releasing some other
                // level keeps the node's cached id.
                if (cachedTex != null && cachedTex.Name == texId)
                    reqTexIndex.Remove(request);
            }

            reqAtlasIndex.TryGetValue(request, out var cachedAtlas);
            string atlasId = unloadI != null ? request.LodLevels[unloadI.Value].atlas?.binMap.uid : cachedAtlas?.Name;
            if (!string.IsNullOrEmpty(atlasId))
            {
                var ac = ReqCounts(model);
                if (ac.TryGetValue(atlasId, out var count))
                {
                    if (count > 1)
                        ac[atlasId] = count - 1;
                    else
                    {
                        ac.Remove(atlasId);
                        var rs = ReqSizes(model);
                        if (rs.TryGetValue(atlasId, out var b))
                        {
                            atlasSizeInt = Math.Max(0, atlasSizeInt - b);
                            rs.Remove(atlasId);
                        }
                    }
                }
                if (cachedAtlas != null && cachedAtlas.Name == atlasId)
                    reqAtlasIndex.Remove(request);
            }
        }

        /// <summary>
        /// Moves the node's counts from its cached ids to those at index. A null LodLevels or an
        /// out-of-range index gives null new ids, which releases the old ones and clears the cache.
        /// </summary>
        public void UpdateEntry(StreamedNode request, int index)
        {
            var model = request.model;
            reqTexIndex.TryGetValue(request, out var cachedTex);
            reqAtlasIndex.TryGetValue(request, out var cachedAtlas);

            var oldTexId = cachedTex?.Name;
            var oldAtlasId = cachedAtlas?.Name;
            var newTexId = (request.LodLevels != null && index >= 0 && index < request.LodLevels.Count) ? request.LodLevels[index].texture?.GetID() : null;
            var newAtlasId = (request.LodLevels != null && index >= 0 && index < request.LodLevels.Count) ? request.LodLevels[index].atlas?.binMap.uid : null;

            if (!StringEq(oldTexId, newTexId))
            {
                if (!string.IsNullOrEmpty(oldTexId))
                {
                    var tc = Counts(model);
                    // An old id with no count here has nothing to release.
                    int rc = tc.TryGetValue(oldTexId, out var rr) ? rr : 0;
                    if (rc > 1) tc[oldTexId] = rc - 1;
                    else if (rc == 1)
                    {
                        tc.Remove(oldTexId);
                        var ts = Sizes(model);
                        if (ts.TryGetValue(oldTexId, out var b))
                        {
                            textureSizeInt = Math.Max(0, textureSizeInt - b);
                            ts.Remove(oldTexId);
                        }
                    }
                }
                if (!string.IsNullOrEmpty(newTexId))
                {
                    var tc = Counts(model);
                    int rc = (tc.TryGetValue(newTexId, out var rr) ? rr : 0) + 1;
                    tc[newTexId] = rc;
                    if (rc == 1)
                    {
                        long b = request.LodLevels[index].texture.GetSize();
                        Sizes(model)[newTexId] = b;
                        textureSizeInt += b;
                    }
                    reqTexIndex.Remove(request);
                    reqTexIndex.Add(request, new PrimaryEntry { Owner = model, Name = newTexId, Index = index });
                }
                else
                {
                    reqTexIndex.Remove(request);
                }
            }
            else if (!string.IsNullOrEmpty(newTexId))
            {
                reqTexIndex.Remove(request);
                reqTexIndex.Add(request, new PrimaryEntry { Owner = model, Name = newTexId, Index = index });
            }

            if (!StringEq(oldAtlasId, newAtlasId))
            {
                if (!string.IsNullOrEmpty(oldAtlasId))
                {
                    var ac = ReqCounts(model);
                    int rc = ac.TryGetValue(oldAtlasId, out var rr) ? rr : 0;
                    if (rc > 1) ac[oldAtlasId] = rc - 1;
                    else if (rc == 1)
                    {
                        ac.Remove(oldAtlasId);
                        var rs = ReqSizes(model);
                        if (rs.TryGetValue(oldAtlasId, out var b))
                        {
                            atlasSizeInt = Math.Max(0, atlasSizeInt - b);
                            rs.Remove(oldAtlasId);
                        }
                    }
                }
                if (!string.IsNullOrEmpty(newAtlasId))
                {
                    var ac = ReqCounts(model);
                    int rc = (ac.TryGetValue(newAtlasId, out var rr) ? rr : 0) + 1;
                    ac[newAtlasId] = rc;
                    if (rc == 1)
                    {
                        long b = request.LodLevels[index].atlas.GetSize();
                        ReqSizes(model)[newAtlasId] = b;
                        atlasSizeInt += b;
                    }
                    reqAtlasIndex.Remove(request);
                    reqAtlasIndex.Add(request, new SecondaryEntry { Owner = model, Name = newAtlasId, Index = index });
                }
                else
                {
                    reqAtlasIndex.Remove(request);
                }
            }
            else if (!string.IsNullOrEmpty(newAtlasId))
            {
                reqAtlasIndex.Remove(request);
                reqAtlasIndex.Add(request, new SecondaryEntry { Owner = model, Name = newAtlasId, Index = index });
            }
        }

        /// <summary>
        /// Texture ids only. Querying an unseen model creates an empty map for it.
        /// </summary>
        public bool ContainsName(object model, string uid)
        {
            return Counts(model).ContainsKey(uid);
        }

        public int GetCount(object model, string uid)
        {
            return Counts(model).TryGetValue(uid, out var n) ? n : 0;
        }

        /// <summary>
        /// Returns a copy, so later count changes do not affect it.
        /// </summary>
        public string[] GetNames(object model)
        {
            return Counts(model).Keys.ToArray();
        }

        public double GetPrimaryMegabytes()
        {
            return GetMegaByte(textureSizeInt);
        }

        public double GetSecondaryMegabytes()
        {
            return GetMegaByte(atlasSizeInt);
        }

        public double GetTotalMegabytes()
        {
            return GetMegaByte(textureSizeInt + atlasSizeInt);
        }

        /// <summary>
        /// The long sum is returned as a double.
        /// </summary>
        public double GetTotalBytes()
        {
            return textureSizeInt + atlasSizeInt;
        }

        /// <summary>
        /// Binary megabytes: 5,242,880 bytes gives 5.0.
        /// </summary>
        static double GetMegaByte(long size)
        {
            return size / 1024d / 1024d;
        }

        private sealed class PrimaryEntry
        {
            public object Owner { get; set; }
            public string Name { get; set; }
            public int Index { get; set; }
        }

        private sealed class SecondaryEntry
        {
            public object Owner { get; set; }
            public string Name { get; set; }
            public int Index { get; set; }
        }
    }
}
