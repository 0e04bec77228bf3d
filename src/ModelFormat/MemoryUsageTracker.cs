/*
 * Keeps per-model reference counts of the texture and atlas ids that streamed nodes use at a
 * chosen level, plus a running byte total for each kind. A size is read and added only when an
 * id's count for a model goes from zero to one. The size recorded at that point is subtracted when
 * the count drops back to zero. Separate per-node tables remember which id each node last counted,
 * so RemoveEntry without an index and UpdateEntry know what to release. Every table is a
 * ConditionalWeakTable, so models and nodes are held weakly, while the byte totals change only
 * through the methods below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using App.Materials;

namespace ModelFormat
{
    internal class MemoryUsageTracker
    {
        /// <summary>
        /// Per model, the number of node entries that currently refer to each texture id.
        /// </summary>
        readonly ConditionalWeakTable<object, Dictionary<string, int>> textureCountsByModel = new ConditionalWeakTable<object, Dictionary<string, int>>();
        /// <summary>
        /// The size read when each texture id was first counted. On the last release, this stored
        /// value is subtracted, rather than a freshly queried size, so the total goes back down by
        /// exactly what was added.
        /// </summary>
        readonly ConditionalWeakTable<object, Dictionary<string, long>> textureSizesByModel = new ConditionalWeakTable<object, Dictionary<string, long>>();
        /// <summary>
        /// The texture id, with its level index, that each node last counted. This is the record
        /// that RemoveEntry falls back to and that UpdateEntry releases.
        /// </summary>
        readonly ConditionalWeakTable<StreamedNode, TextureEntry> nodeTextures = new ConditionalWeakTable<StreamedNode, TextureEntry>();
        /// <summary>
        /// Atlas counterparts of the three texture tables, keyed by the atlas bin map uid.
        /// </summary>
        readonly ConditionalWeakTable<object, Dictionary<string, int>> atlasCountsByModel = new ConditionalWeakTable<object, Dictionary<string, int>>();
        readonly ConditionalWeakTable<object, Dictionary<string, long>> atlasSizesByModel = new ConditionalWeakTable<object, Dictionary<string, long>>();
        readonly ConditionalWeakTable<StreamedNode, AtlasEntry> nodeAtlases = new ConditionalWeakTable<StreamedNode, AtlasEntry>();
        /// <summary>
        /// Counts each id once per model, so the same id used under two models adds its size twice.
        /// </summary>
        long textureBytes;
        long atlasBytes;

        /// <summary>
        /// Each of these four accessors creates and registers an empty dictionary on first lookup.
        /// The TryGetValue check comes first because ConditionalWeakTable.Add throws on an existing
        /// key. As a result, even read-only queries leave a table entry behind for the model.
        /// </summary>
        private Dictionary<string, int> TextureCounts(object model)
        {
            if (!textureCountsByModel.TryGetValue(model, out var d))
            {
                d = new Dictionary<string, int>();
                textureCountsByModel.Add(model, d);
            }
            return d;
        }

        private Dictionary<string, long> TextureSizes(object model)
        {
            if (!textureSizesByModel.TryGetValue(model, out var d))
            {
                d = new Dictionary<string, long>();
                textureSizesByModel.Add(model, d);
            }
            return d;
        }

        private Dictionary<string, int> AtlasCounts(object model)
        {
            if (!atlasCountsByModel.TryGetValue(model, out var d))
            {
                d = new Dictionary<string, int>();
                atlasCountsByModel.Add(model, d);
            }
            return d;
        }

        private Dictionary<string, long> AtlasSizes(object model)
        {
            if (!atlasSizesByModel.TryGetValue(model, out var d))
            {
                d = new Dictionary<string, long>();
                atlasSizesByModel.Add(model, d);
            }
            return d;
        }

        /// <summary>
        /// Ordinal comparison in which two nulls are equal but null and an empty string are not.
        /// </summary>
        static bool StringEq(string a, string b)
        {
            return StringComparer.Ordinal.Equals(a, b);
        }

        /// <summary>
        /// Counts the texture and atlas of level index for the node's model. Only null or empty
        /// LodLevels is guarded, so index must be valid. For example, if two nodes of one model use
        /// texture "A" of 4096 bytes, the first call sets the count to 1 and adds 4096, and the
        /// second sets it to 2 and adds nothing.
        /// </summary>
        public void AddEntry(StreamedNode request, int index)
        {
            if (request.LodLevels == null || request.LodLevels.Count <= 0)
                return;

            var model = request.model;
            // A level without a texture gives a null id and skips the texture half.
            var texUid = request.LodLevels[index].texture?.GetID();
            if (!string.IsNullOrEmpty(texUid))
            {
                var counts = TextureCounts(model);
                int count = (counts.TryGetValue(texUid, out var current) ? current : 0) + 1;
                counts[texUid] = count;
                if (count == 1)
                {
                    long size = request.LodLevels[index].texture.GetSize();
                    TextureSizes(model)[texUid] = size;
                    textureBytes += size;
                }
                // The Remove is needed before Add, which throws on an existing key. This replaces
                // the node's earlier record without decrementing the id it named; UpdateEntry is
                // the method that releases the old id when switching.
                nodeTextures.Remove(request);
                nodeTextures.Add(request, new TextureEntry { Owner = model, Name = texUid, Index = index });
            }

            // The atlas half follows the same steps, keyed by the bin map uid.
            var atlasUid = request.LodLevels[index].atlas?.binMap.uid;
            if (!string.IsNullOrEmpty(atlasUid))
            {
                var counts = AtlasCounts(model);
                int count = (counts.TryGetValue(atlasUid, out var current) ? current : 0) + 1;
                counts[atlasUid] = count;
                if (count == 1)
                {
                    long size = request.LodLevels[index].atlas.GetSize();
                    AtlasSizes(model)[atlasUid] = size;
                    atlasBytes += size;
                }
                nodeAtlases.Remove(request);
                nodeAtlases.Add(request, new AtlasEntry { Owner = model, Name = atlasUid, Index = index });
            }
        }

        /// <summary>
        /// With unloadIndex, releases the ids of that level. Without it, releases the ids this node
        /// last cached.
        /// </summary>
        public void RemoveEntry(StreamedNode request, int? unloadIndex = null)
        {
            if (request.LodLevels == null || request.LodLevels.Count <= 0)
                return;

            // An id missing from the counts is ignored. At count 1, the id is dropped and its
            // recorded size is subtracted, with the total clamped at zero.
            var model = request.model;
            nodeTextures.TryGetValue(request, out var cachedTex);
            // For example, if a node recorded "A" from level 2, RemoveEntry(node, 0) with level 0
            // using "B" decrements "B" and keeps the node's record of "A".
            string texId = unloadIndex != null ? request.LodLevels[unloadIndex.Value].texture?.GetID() : cachedTex?.Name;
            if (!string.IsNullOrEmpty(texId))
            {
                var counts = TextureCounts(model);
                if (counts.TryGetValue(texId, out var count))
                {
                    if (count > 1)
                        counts[texId] = count - 1;
                    else
                    {
                        counts.Remove(texId);
                        var sizes = TextureSizes(model);
                        if (sizes.TryGetValue(texId, out var size))
                        {
                            textureBytes = Math.Max(0, textureBytes - size);
                            sizes.Remove(texId);
                        }
                    }
                }
                // The node's record is cleared only when it names the id just released.
                if (cachedTex != null && cachedTex.Name == texId)
                    nodeTextures.Remove(request);
            }

            nodeAtlases.TryGetValue(request, out var cachedAtlas);
            string atlasId = unloadIndex != null ? request.LodLevels[unloadIndex.Value].atlas?.binMap.uid : cachedAtlas?.Name;
            if (!string.IsNullOrEmpty(atlasId))
            {
                var counts = AtlasCounts(model);
                if (counts.TryGetValue(atlasId, out var count))
                {
                    if (count > 1)
                        counts[atlasId] = count - 1;
                    else
                    {
                        counts.Remove(atlasId);
                        var sizes = AtlasSizes(model);
                        if (sizes.TryGetValue(atlasId, out var size))
                        {
                            atlasBytes = Math.Max(0, atlasBytes - size);
                            sizes.Remove(atlasId);
                        }
                    }
                }
                if (cachedAtlas != null && cachedAtlas.Name == atlasId)
                    nodeAtlases.Remove(request);
            }
        }

        /// <summary>
        /// Moves the node from its recorded ids to those of level index. Unlike AddEntry, it does
        /// not return early. A null LodLevels or an out-of-range index gives null new ids, which
        /// releases the old ids and clears the records. For example, switching from "A" (count 1,
        /// 4096 bytes) to "B" (1024 bytes) removes "A", lowers textureBytes by 4096, sets "B" to 1,
        /// and adds 1024.
        /// </summary>
        public void UpdateEntry(StreamedNode request, int index)
        {
            var model = request.model;
            nodeTextures.TryGetValue(request, out var cachedTex);
            nodeAtlases.TryGetValue(request, out var cachedAtlas);

            var oldTexId = cachedTex?.Name;
            var oldAtlasId = cachedAtlas?.Name;
            var newTexId = (request.LodLevels != null && index >= 0 && index < request.LodLevels.Count) ? request.LodLevels[index].texture?.GetID() : null;
            var newAtlasId = (request.LodLevels != null && index >= 0 && index < request.LodLevels.Count) ? request.LodLevels[index].atlas?.binMap.uid : null;

            // When the ids are equal, counts stay as they are.
            if (!StringEq(oldTexId, newTexId))
            {
                if (!string.IsNullOrEmpty(oldTexId))
                {
                    var counts = TextureCounts(model);
                    // An old id that is no longer counted reads as 0 and changes nothing.
                    int count = counts.TryGetValue(oldTexId, out var current) ? current : 0;
                    if (count > 1) counts[oldTexId] = count - 1;
                    else if (count == 1)
                    {
                        counts.Remove(oldTexId);
                        var sizes = TextureSizes(model);
                        if (sizes.TryGetValue(oldTexId, out var size))
                        {
                            textureBytes = Math.Max(0, textureBytes - size);
                            sizes.Remove(oldTexId);
                        }
                    }
                }
                if (!string.IsNullOrEmpty(newTexId))
                {
                    var counts = TextureCounts(model);
                    int count = (counts.TryGetValue(newTexId, out var current) ? current : 0) + 1;
                    counts[newTexId] = count;
                    if (count == 1)
                    {
                        // Indexing is in range here, because a non-empty newTexId could only come
                        // from a valid index.
                        long size = request.LodLevels[index].texture.GetSize();
                        TextureSizes(model)[newTexId] = size;
                        textureBytes += size;
                    }
                    nodeTextures.Remove(request);
                    nodeTextures.Add(request, new TextureEntry { Owner = model, Name = newTexId, Index = index });
                }
                else
                {
                    nodeTextures.Remove(request);
                }
            }
            else if (!string.IsNullOrEmpty(newTexId))
            {
                nodeTextures.Remove(request);
                nodeTextures.Add(request, new TextureEntry { Owner = model, Name = newTexId, Index = index });
            }

            // The same switch is applied to the atlas id.
            if (!StringEq(oldAtlasId, newAtlasId))
            {
                if (!string.IsNullOrEmpty(oldAtlasId))
                {
                    var counts = AtlasCounts(model);
                    int count = counts.TryGetValue(oldAtlasId, out var current) ? current : 0;
                    if (count > 1) counts[oldAtlasId] = count - 1;
                    else if (count == 1)
                    {
                        counts.Remove(oldAtlasId);
                        var sizes = AtlasSizes(model);
                        if (sizes.TryGetValue(oldAtlasId, out var size))
                        {
                            atlasBytes = Math.Max(0, atlasBytes - size);
                            sizes.Remove(oldAtlasId);
                        }
                    }
                }
                if (!string.IsNullOrEmpty(newAtlasId))
                {
                    var counts = AtlasCounts(model);
                    int count = (counts.TryGetValue(newAtlasId, out var current) ? current : 0) + 1;
                    counts[newAtlasId] = count;
                    if (count == 1)
                    {
                        long size = request.LodLevels[index].atlas.GetSize();
                        AtlasSizes(model)[newAtlasId] = size;
                        atlasBytes += size;
                    }
                    nodeAtlases.Remove(request);
                    nodeAtlases.Add(request, new AtlasEntry { Owner = model, Name = newAtlasId, Index = index });
                }
                else
                {
                    nodeAtlases.Remove(request);
                }
            }
            else if (!string.IsNullOrEmpty(newAtlasId))
            {
                nodeAtlases.Remove(request);
                nodeAtlases.Add(request, new AtlasEntry { Owner = model, Name = newAtlasId, Index = index });
            }
        }

        /// <summary>
        /// This and the next two queries read texture counts only, not atlas counts, and they
        /// register an empty dictionary for an unseen model.
        /// </summary>
        public bool ContainsName(object model, string uid)
        {
            return TextureCounts(model).ContainsKey(uid);
        }

        public int GetCount(object model, string uid)
        {
            return TextureCounts(model).TryGetValue(uid, out var n) ? n : 0;
        }

        public string[] GetNames(object model)
        {
            // Returns a snapshot copy of the keys, in no defined order.
            return TextureCounts(model).Keys.ToArray();
        }

        /// <summary>
        /// Primary is the texture total and secondary the atlas total, each divided by 1024 twice;
        /// for example, 3145728 bytes gives 3.0.
        /// </summary>
        public double GetPrimaryMegabytes()
        {
            return GetMegaByte(textureBytes);
        }

        public double GetSecondaryMegabytes()
        {
            return GetMegaByte(atlasBytes);
        }

        public double GetTotalMegabytes()
        {
            return GetMegaByte(textureBytes + atlasBytes);
        }

        /// <summary>
        /// Raw bytes, returned as a double with no unit conversion.
        /// </summary>
        public double GetTotalBytes()
        {
            return textureBytes + atlasBytes;
        }

        static double GetMegaByte(long size)
        {
            return size / 1024d / 1024d;
        }

        /// <summary>
        /// One node's last counted id, as looked up by node.
        /// </summary>
        private sealed class TextureEntry
        {
            public object Owner { get; set; }
            public string Name { get; set; }
            public int Index { get; set; }
        }

        private sealed class AtlasEntry
        {
            public object Owner { get; set; }
            public string Name { get; set; }
            public int Index { get; set; }
        }
    }
}
