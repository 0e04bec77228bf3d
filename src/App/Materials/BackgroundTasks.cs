/*
 * Loads a chunked model file into memory and turns it into material bindings, a streamed node
 * tree, skeleton and animation data and an optional face mesh, with helpers for node trees,
 * version numbers, hashes and screen metrics. LoadModelAsync drives the main path. It fills a
 * MemoryStream from the source, reads the header and buffer views, grows the buffer to cover the
 * views it needs, then passes byte slices to the glTF import in LoadAnimationAsync and to the face
 * mesh builders. The face mesh is either built at once or packed into a FaceMeshContext so that
 * ApplyFaceMeshAsync can build it later. The class also keeps shared static state: a StringBuilder
 * pool, the thread recorded by EnsureSingleThread and the per-frame budget.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using KtxUnity;
using ModelFormat;
using Valsafen;
using Valsafen.GLTFast;
using Valsafen.GLTFast.Materials;
using Strings;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace App.Materials
{
    /// <summary>
    /// Static helper class with no instance state. Its static fields are shared by every caller and
    /// are not locked, so a caller on another thread reads or writes them without synchronisation.
    /// </summary>
    internal static class BackgroundTasks
    {
        /// <summary>
        /// SetFrameBudget multiplies an incoming budget by BudgetScale, then raises the product to
        /// at least MinBudget.
        /// </summary>
        private const float BudgetScale = 1.2f;
        private const float MinBudget = 0.5f;

        /// <summary>
        /// Only used in the error message shown when a file's configuration version reaches
        /// FirstUnsupportedVersion or above.
        /// </summary>
        private static readonly Vector3Int NewestSupportedVersion = new Vector3Int(0, 0, 6);
        private static readonly Vector3Int FirstUnsupportedVersion = new Vector3Int(0, 0, 7);

        /// <summary>
        /// Pool for StringBuilder instances to reduce allocations
        /// </summary>
        private static readonly StringBuilderPool stringBuilderPool = new StringBuilderPool(5, 32);

        /// <summary>
        /// Stays null until the first EnsureSingleThread call, which records the calling thread.
        /// Later calls compare against it.
        /// </summary>
        private static int? mainThreadId;

        /// <summary>
        /// Holds 3 until SetFrameBudget is first called, then always at least MinBudget.
        /// </summary>
        private static float frameBudget = 3f;

        /// <summary>
        /// Starts loading the selected LOD of every node with one shared range request and collects the results.
        /// </summary>
        public static async Task<List<RenderResources>> LoadNodesAsync(List<NodeRef> nodes, CancellationToken cancellationToken)
        {
            // A null or empty list returns an empty list without touching any data source.
            if (nodes == null || nodes.Count == 0)
                return new List<RenderResources>();

            cancellationToken.ThrowIfCancellationRequested();

            // A single request is built from the data source of the first node's model, so every
            // node in the list must belong to a model that serves its ranges from the same source.
            var request = new LoadRequest(nodes[0].Node.model.GetDataSource());
            var tasks = new List<Task<RenderResources>>();
            var loaded = new List<RenderResources>();

            // The loads are only started in this loop. Each one is handed the same request, and
            // the request is executed after every load has been started.
            foreach (NodeRef nodeRef in nodes)
            {
                // A LOD of -1 means nothing is selected for this node, so no load starts and no
                // warning is logged.
                if (nodeRef.Lod == -1)
                    continue;

                if (!nodeRef.Node.IsValidLod(nodeRef.Lod))
                {
                    Debug.LogWarning(StringTable.Text667());
                    continue;
                }

                // The part is updated on the LOD level before that level's load starts.
                nodeRef.Node.LodLevels[nodeRef.Lod].UpdatePart(nodeRef.Part);
                tasks.Add(nodeRef.Node.LodLevels[nodeRef.Lod].LoadAsync(request, cancellationToken));
            }

            // A cancellation is rethrown at once. Any other failure of the shared request is only
            // logged, and the outcome then depends on how each per-node task ends.
            try
            {
                await request.ExecuteAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Once execution has failed, the loads may still fault or return null; the
                // per-task checks below decide.
                Debug.LogError(StringTable.Text668() + ex.Message);
            }

            // Cleared when any task faults or is cancelled. Once cleared, every loaded result is
            // disposed and nothing is returned.
            bool succeeded = true;

            // Task.WhenAll throws when any task faults or is cancelled, so it is only used here to
            // wait for all of them to finish.
            try
            {
                // The aggregated exception is dropped because every task is examined one by one
                // below; a cancellation is rethrown there, after the finished results are disposed.
                await Task.WhenAll(tasks);
            }
            catch
            {
            }

            // Faulted and cancelled tasks are recorded as failures. Completed results, including
            // null ones, are gathered into loaded so that they can be disposed together if the
            // batch fails.
            foreach (Task<RenderResources> task in tasks)
            {
                if (task.IsFaulted)
                {
                    Debug.LogError(StringTable.Text669() + task.Exception?.InnerException?.Message);
                    succeeded = false;
                }
                else
                {
                    // A cancelled task has no result, and reading Result would throw, so it is
                    // skipped before the Add.
                    if (task.IsCanceled)
                    {
                        succeeded = false;
                        continue;
                    }
                    loaded.Add(task.Result);
                }
            }

            // The batch counts as a failure even when every task succeeded, if the token was
            // cancelled meanwhile. The results are disposed before either exception is thrown.
            if (!succeeded || cancellationToken.IsCancellationRequested)
            {
                foreach (RenderResources resource in loaded)
                {
                    resource?.Dispose();
                }
                // When the token is cancelled this throws OperationCanceledException. Otherwise
                // control reaches the generic exception that reports the failed batch.
                cancellationToken.ThrowIfCancellationRequested();
                throw new Exception(StringTable.Text670());
            }

            // A new list is built so that null results, which were kept in loaded for disposal,
            // are left out of the returned list.
            var result = new List<RenderResources>();
            foreach (Task<RenderResources> task in tasks)
            {
                // By now every task has completed without a fault or a cancellation, so reading
                // Result does not throw.
                if (task.IsCompleted && task.Result != null)
                    result.Add(task.Result);
            }
            return result;
        }

        /// <summary>
        /// Tests whether the point lies inside the box grown by spacing on all six sides, with the
        /// bounds included. For example, with spacing 0.5 and minX 0, an x of -0.5 passes and an x
        /// of -0.6 fails. The float components are widened to double for each comparison.
        /// </summary>
        public static bool IsWithinBounds(Vector3 pos, double spacing, Valsafen.BoundingBox box)
        {
            return pos.x >= box.minX - spacing && pos.x <= box.maxX + spacing &&
                   pos.y >= box.minY - spacing && pos.y <= box.maxY + spacing &&
                   pos.z >= box.minZ - spacing && pos.z <= box.maxZ + spacing;
        }

        /// <summary>
        /// Runs the function on the thread pool, or inline on WebGL where no threads are available.
        /// </summary>
        public static Task<T> RunAsync<T>(Func<T> func, CancellationToken cancellationToken = default)
        {
            // A token that is already cancelled returns a cancelled task without calling func.
            if (cancellationToken.IsCancellationRequested)
                return Task.FromCanceled<T>(cancellationToken);

            // WebGL builds have no worker threads, so func runs synchronously on the calling
            // thread and its result is wrapped in a completed task.
            if (Application.platform == RuntimePlatform.WebGLPlayer)
            {
                try
                {
                    // On this path any exception other than OperationCanceledException leaves
                    // RunAsync directly, instead of coming back as a faulted task.
                    return Task.FromResult(func.Invoke());
                }
                catch (OperationCanceledException)
                {
                    return Task.FromCanceled<T>(cancellationToken);
                }
            }

            // On other platforms the token only keeps func from starting if it is cancelled before
            // Task.Run schedules it. Once func is running, it has to observe the token itself.
            return Task.Run(func, cancellationToken);
        }

        /// <summary>
        /// Returns true when s ends with the five-character suffix or with either four-character
        /// suffix. SequenceEqual also compares lengths, so each suffix only matches when its real
        /// length equals the window it is compared against.
        /// </summary>
        private static bool EndsWithSuffix(string s, string suffix4A, string suffix4B, string suffix5)
        {
            // Null strings and strings shorter than four characters never match, which also keeps
            // the slicing below within range.
            if (s == null || s.Length < 4) return false;

            // The five-character window is only taken when the string is long enough. A
            // four-character string skips straight to the shorter suffixes.
            if (s.Length >= 5 && s.AsSpan(s.Length - 5).SequenceEqual(suffix5.AsSpan()))
                return true;

            ReadOnlySpan<char> suffix4 = s.AsSpan(s.Length - 4);
            return suffix4.SequenceEqual(suffix4A.AsSpan()) || suffix4.SequenceEqual(suffix4B.AsSpan());
        }

        /// <summary>
        /// Wraps the data source in a stream so that LoadModelAsync can read it sequentially. The
        /// same data source is also passed on, so LoadModelAsync can download ranges that the
        /// stream has not yet reached.
        /// </summary>
        public static async Task<ModelData> LoadFromDataSourceAsync(IDataSource dataSource, ModelImplementation modelImpl, MaterialFlags materialFlags, CancellationToken cancellationToken, bool deferFaceMesh = false, bool skeletonAndAnimationOnly = false)
        {
            // The adapter is disposed asynchronously only after LoadModelAsync has finished.
            await using var dataSourceAdapter = new DataSourceStreamAdapter(dataSource);
            return await LoadModelAsync(dataSourceAdapter, modelImpl, materialFlags, cancellationToken, deferFaceMesh, skeletonAndAnimationOnly, dataSource);
        }

        /// <summary>
        /// LoadModelAsync calls this first when it classifies a buffer view. A name that matches
        /// here never reaches the mesh or matrix tests.
        /// </summary>
        internal static bool IsTextureName(string name)
        {
            return EndsWithSuffix(name, StringTable.Text261(), StringTable.Text262(), StringTable.Text263());
        }

        /// <summary>
        /// Throws on a null name, because Length is read before any check. Names shorter than five
        /// characters never match.
        /// </summary>
        internal static bool IsMeshName(string name)
        {
            return name.Length >= 5 && name.AsSpan(name.Length - 5).SequenceEqual(StringTable.Text69().AsSpan());
        }

        /// <summary>
        /// Loads skeleton and animation from glTF binary data onto the given transform.
        /// </summary>
        /// <param name="data">glTF binary data</param>
        /// <param name="isCompressed">Determines if data has to be decompressed first.</param>
        /// <param name="geometryTransform">geometryTransform of the targetModel.</param>
        public static async Task<AnimationData> LoadAnimationAsync(byte[] data, bool isCompressed, Transform geometryTransform, CancellationToken cancellationToken, bool skeletonAndAnimationOnly = false)
        {
            // In edit mode, failing to add the defer agent component is tolerated, and the import
            // then goes on without that agent.
            bool isEditMode = !Application.isPlaying;

            if (geometryTransform == null)
            {
                Debug.LogError(StringTable.Text683());
                return null;
            }
            if (data == null)
            {
                Debug.LogError(StringTable.Text684());
                return null;
            }

            // Decompression runs on the thread pool, except on WebGL, where it runs on the calling
            // thread.
            if (isCompressed)
            {
                if (Application.platform == RuntimePlatform.WebGLPlayer)
                {
                    data = DeflateUtility.DecompressBytes(data);
                }
                else
                {
                    data = await Task.Run(() => DeflateUtility.DecompressBytes(data));
                }
            }

            if (data == null)
            {
                Debug.LogError(StringTable.Text685());
                return null;
            }

            // The Legacy animation method is used for every import, including the skeleton-only
            // case.
            var gltfImportSettings = new ImportSettings();
            gltfImportSettings.AnimationMethod = AnimationMethod.Legacy;
            if (skeletonAndAnimationOnly)
                gltfImportSettings.SkeletonAndAnimationOnly = true;

            // A skeleton-only import uses an uninterrupted agent and no material generator. A full
            // import spreads its work over frames with a budget agent on the target transform.
            IDeferAgent uninterruptedAgent = null;
            TimeBudgetPerFrameDeferAgent budgetAgent = null;
            if (skeletonAndAnimationOnly)
            {
                uninterruptedAgent = new UninterruptedDeferAgent();
            }
            else
            {
                // GetComponent and AddComponent act on a Unity object and can throw, for example
                // when the transform's object has been destroyed.
                try
                {
                    // An agent left on the transform by an earlier load is reused.
                    budgetAgent = geometryTransform.GetComponent<TimeBudgetPerFrameDeferAgent>();
                    if (budgetAgent == null)
                        budgetAgent = geometryTransform.gameObject.AddComponent<TimeBudgetPerFrameDeferAgent>();
                }
                catch (Exception ex)
                {
                    // Outside edit mode this failure aborts the load. In edit mode it is only
                    // logged, and budgetAgent stays null.
                    if (!isEditMode)
                    {
                        Debug.LogError(StringTable.Text686() + ex.Message);
                        return null;
                    }
                    Debug.Log(StringTable.Text687());
                }
            }

            // The material generator is only created for full imports. Skeleton-only imports pass
            // null.
            BuiltInMaterialGenerator materialGenerator = skeletonAndAnimationOnly ? null : new BuiltInMaterialGenerator();
            IDeferAgent deferAgent = skeletonAndAnimationOnly ? uninterruptedAgent : budgetAgent;
            // Every exit from here on that returns null or throws first disposes gltf. The
            // successful path only releases its volatile data.
            var gltf = new GltfImport(null, deferAgent, materialGenerator, null);

            bool success;
            // Exceptions from the binary load are logged with their stack trace and turned into a
            // null result. A cancellation raised inside the load is therefore also returned as
            // null.
            try
            {
                success = await gltf.LoadGltfBinary(data, null, gltfImportSettings, cancellationToken);
            }
            catch (Exception ex)
            {
                Debug.LogError(StringTable.Text688() + ex.Message + StringTable.Text51() + ex.StackTrace);
                gltf.Dispose();
                return null;
            }
            if (!success)
            {
                Debug.LogError(StringTable.Text689());
                gltf.Dispose();
                return null;
            }

            // A cancellation that arrives after a successful load disposes the import and then
            // throws, unlike the null returned for load errors.
            if (cancellationToken.IsCancellationRequested)
            {
                gltf.Dispose();
                cancellationToken.ThrowIfCancellationRequested();
            }

            // The transform is checked again after the await. Unity's overloaded equality reports
            // a destroyed object as null, and the transform may have been destroyed while loading
            // ran.
            if (geometryTransform == null)
            {
                gltf.Dispose();
                return null;
            }

            // The source root supplies the skins and animation channels that the bone tables below
            // are built from.
            Valsafen.GLTFast.Schema.Root sourceRoot = gltf.GetSourceRoot();
            if (sourceRoot == null)
            {
                Debug.LogError(StringTable.Text690());
                gltf.Dispose();
                return null;
            }
            // Holds null when the document defines no skins, and the skin loop below then runs
            // zero times.
            IReadOnlyList<Valsafen.GLTFast.Schema.Skin> sourceSkins = sourceRoot.Skins;

            // Any Animation component already on the target is removed before the nodes are
            // instantiated, so the one set up by the new import does not sit beside the old one.
            UnityEngine.Animation animation = geometryTransform.GetComponent<UnityEngine.Animation>();

            // Destroy original animation to avoid conflicts
            if (animation != null)
            {
                UnityEngine.Object.DestroyImmediate(animation, true);
            }

            // InstantiateNodes returns one transform per glTF node index, which is how the joint
            // and skeleton indices below are resolved.
            Transform[] nodeTransforms;
            try
            {
                nodeTransforms = await Gltf.InstantiateNodes(gltf, geometryTransform, cancellationToken, skeletonAndAnimationOnly);
            }
            catch (Exception ex)
            {
                Debug.LogError(StringTable.Text691() + ex.Message + StringTable.Text51() + ex.StackTrace);
                gltf.Dispose();
                return null;
            }

            // A null node list is logged as an error only when it was not caused by cancellation.
            // In both cases the import is disposed and null is returned.
            if (nodeTransforms == null)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    Debug.LogError(StringTable.Text692());
                }
                gltf.Dispose();
                return null;
            }

            // Get Bones
            var animationData = new AnimationData();
            // bindposes, bones and rootBones each receive one entry per skin, in skin order, so
            // index i in any of them refers to the same skin.
            animationData.bindposes = new List<Matrix4x4[]>();
            animationData.bones = new List<Transform[]>();
            animationData.rootBones = new List<Transform>();
            animationData.allBones = nodeTransforms;
            // The component is read after instantiation, so this is whatever Animation component
            // the import left on the transform, or null when it left none.
            animationData.animationComponent = geometryTransform.GetComponent<UnityEngine.Animation>();
            animationData.morphProxyNodes = new HashSet<int>();

            // Collects the node indices that are the target of a morph-weight channel in any
            // animation. A HashSet keeps each index once, even when several channels animate the
            // same node.
            if (sourceRoot.Animations != null)
            {
                foreach (var animationBase in sourceRoot.Animations)
                {
                    if (animationBase?.Channels != null)
                    {
                        foreach (var channel in animationBase.Channels)
                        {
                            if (channel?.Target != null && channel.Target.GetPath() == Valsafen.GLTFast.Schema.AnimationChannelBase.Path.Weights)
                            {
                                animationData.morphProxyNodes.Add(channel.Target.node);
                            }
                        }
                    }
                }
            }

            // When sourceSkins is null, the lifted comparison with a null count is false, so the
            // loop does not run.
            for (int skinIndex = 0; skinIndex < sourceSkins?.Count; skinIndex++)
            {
                // The instantiated skeleton is mirrored into left-handed space, and so are the
                // meshes bound to it, so the document's bind poses are mirrored to match.
                var bindPoses = gltf.GetBindPoses(skinIndex)?.Select(GltfInstantiator.MirrorMatrix).ToArray();
                animationData.bindposes.Add(bindPoses);

                // Bone index transform
                animationData.bones.Add(new Transform[sourceSkins[skinIndex].joints.Length]);
                // Joints whose node index lies outside the instantiated transforms leave a null
                // slot in the bone array. They are counted here so that one warning per skin
                // reports them.
                int invalidBoneRefCount = 0;
                for (int boneIndex = 0; boneIndex < sourceSkins[skinIndex].joints.Length; boneIndex++)
                {
                    uint jointNodeIndex = sourceSkins[skinIndex].joints[boneIndex];
                    // jointNodeIndex is unsigned, so this single comparison also rules out
                    // negative indices.
                    if (jointNodeIndex < nodeTransforms.Length)
                    {
                        animationData.bones[skinIndex][boneIndex] = nodeTransforms[jointNodeIndex];
                    }
                    else
                    {
                        invalidBoneRefCount++;
                    }
                }

                // The warning is formatted with the skin index and the number of joints left
                // unbound.
                if (invalidBoneRefCount > 0)
                {
                    Debug.LogWarning(string.Format(StringTable.Text693(), skinIndex, invalidBoneRefCount));
                }

                // Set RootBone
                int skeletonGltfIndex = sourceSkins[skinIndex].skeleton;
                // A skeleton index of -1, or one outside the node list, cannot be resolved to a
                // transform.
                if (skeletonGltfIndex >= 0 && skeletonGltfIndex < nodeTransforms.Length)
                    animationData.rootBones.Add(nodeTransforms[skeletonGltfIndex]);
                else
                {
                    // A null placeholder is added so that rootBones keeps the same index as bones
                    // and bindposes for every skin.
                    animationData.rootBones.Add(null);
                    Debug.LogWarning(string.Format(StringTable.Text694(), skinIndex, skeletonGltfIndex, nodeTransforms.Length));
                }
            }

            // On success only the volatile data is released. Full disposal is left out on this
            // path.
            gltf.DisposeVolatileData();

            return animationData;
        }

        /// <summary>
        /// Picks the builder that matches the shape of the context. A context with renderers reuses
        /// the renderers already in the model; otherwise the face mesh glTF bytes are imported
        /// under geometryTransform with the given bones.
        /// </summary>
        public static async Task<LoadedModel> ApplyFaceMeshAsync(FaceMeshContext context, Transform geometryTransform, Transform[] bones, CancellationToken cancellationToken)
        {
            if (context.HasRenderers)
            {
                return await BuildFaceMeshFromRenderersAsync(context.Renderers, context.FaceTextures, context.FaceMaterials, cancellationToken);
            }

            return await BuildFaceMeshAsync(
                context.ModelBytes,
                context.IsCompressed,
                geometryTransform,
                bones,
                context.FaceTextures,
                context.FaceMaterials,
                cancellationToken);
        }

        /// <summary>
        /// A null root returns an empty array rather than null.
        /// </summary>
        private static SkinnedMeshRenderer[] GetBlendShapeRenderers(Transform root)
        {
            if (root == null)
                return Array.Empty<SkinnedMeshRenderer>();

            // Keeps only renderers whose shared mesh exists and has at least one blend shape. The
            // parameterless GetComponentsInChildren also skips inactive children.
            return root.GetComponentsInChildren<SkinnedMeshRenderer>()
                .Where(smr => smr.sharedMesh != null && smr.sharedMesh.blendShapeCount > 0)
                .ToArray();
        }

        /// <summary>
        /// Builds no new geometry. The given renderers keep their meshes and bones, and only their
        /// materials are replaced, so the result has no Root of its own.
        /// </summary>
        private static async Task<LoadedModel> BuildFaceMeshFromRenderersAsync(
            SkinnedMeshRenderer[] skinnedMeshRenderers,
            byte[][] textureBuffers,
            VrmGltfParser.FaceMeshMaterial[] materialsInfo,
            CancellationToken cancellationToken)
        {
            if (skinnedMeshRenderers == null || skinnedMeshRenderers.Length == 0)
            {
                Debug.LogWarning(StringTable.Text666());
                return null;
            }

            // Blend shapes are summed over all renderers, and null renderers or meshes count as
            // zero. For example, meshes with 52 and 0 shapes give 52.
            int totalBlendShapes = skinnedMeshRenderers.Sum(smr => smr?.sharedMesh?.blendShapeCount ?? 0);

            // LoadTexturesAsync returns null for a null or empty buffer list. The existing
            // materials are then left untouched.
            Texture2D[] textures = await LoadTexturesAsync(textureBuffers);
            if (textures != null)
            {
                ApplyFaceMeshMaterials(skinnedMeshRenderers, textures, materialsInfo);
            }

            // Root is null because the renderers belong to the model that was already loaded.
            // Disposing a result must not destroy them through Root.
            return new LoadedModel
            {
                Root = null,
                Renderers = skinnedMeshRenderers,
                BlendShapeCount = totalBlendShapes
            };
        }

        /// <summary>
        /// Reads the face mesh image buffers, by texture name when names are given, otherwise by texture index.
        /// </summary>
        private static async Task<byte[][]> ReadFaceMeshImageBuffersAsync(
            string[] textureNames,
            VrmGltfParser.FaceMeshMaterial[] materialsInfo,
            Dictionary<string, ResourceHandle> bufferViews,
            Stream source,
            MemoryStream buffer,
            CancellationToken cancellationToken)
        {
            // On the name path the result lines up with textureNames: slot i holds the bytes for
            // name i, or null when the name is empty or has no view.
            if (textureNames != null && textureNames.Length != 0)
            {
                // Any textureNames array with at least one entry selects this path, even when none
                // of its names resolve to a view.
                var result = new byte[textureNames.Length][];

                for (int i = 0; i < textureNames.Length; i++)
                {
                    var texName = textureNames[i];
                    if (string.IsNullOrEmpty(texName)) continue;

                    // The buffer is only grown by reading further from source, so source must be
                    // positioned at buffer.Length. If the stream ends early, the buffer stays
                    // short and the copy below throws.
                    if (bufferViews.TryGetValue(texName, out ResourceHandle view))
                    {
                        // Ensure the buffer is large enough for this view's data
                        if (view.GetEnd() > buffer.Length)
                        {
                            // For example, with 4000 bytes loaded and a view ending at 6500, 2500
                            // more bytes are requested.
                            await ReadIntoBufferAsync(source, buffer, (int)(view.GetEnd() - buffer.Length), cancellationToken);
                        }
                        // The view bytes are copied out of the shared buffer into their own array,
                        // so later growth of the buffer cannot affect them.
                        byte[] bytes = new byte[view.Length];
                        Array.Copy(buffer.GetBuffer(), view.Offset, bytes, 0, (int)view.Length);
                        if (view.IsCompressed) bytes = DeflateUtility.DecompressBytes(bytes);
                        result[i] = bytes;
                    }
                }
                return result;
            }

            // Without names or material info there is nothing to look up, and the caller receives
            // null instead of an array.
            if (materialsInfo == null) return null;

            // Collect all unique texture indices needed
            var textureIndicesNeeded = new HashSet<int>();
            foreach (var mat in materialsInfo)
            {
                if (mat != null && mat.textureIndex >= 0)
                {
                    textureIndicesNeeded.Add(mat.textureIndex);
                }
            }

            // The array is sized by the largest index needed, not by the count. Indices {0, 3}
            // give length 4, and slots 1 and 2 stay null.
            int maxIndex = textureIndicesNeeded.Count > 0 ? textureIndicesNeeded.Max() + 1 : 0;
            var buffers = new byte[maxIndex][];

            foreach (int texIndex in textureIndicesNeeded)
            {
                // Two key patterns are tried in order. The second is only used when the first does
                // not name an existing view.
                string texNameKey = string.Format(StringTable.Text713(), texIndex);

                // When neither key exists, TryGetValue below fails and the slot for this index
                // stays null.
                if (!bufferViews.ContainsKey(texNameKey))
                {
                    texNameKey = string.Format(StringTable.Text714(), texIndex);
                }

                if (bufferViews.TryGetValue(texNameKey, out ResourceHandle view))
                {
                    // The same growth and copy rules as on the name path apply here.
                    if (view.GetEnd() > buffer.Length)
                    {
                        await ReadIntoBufferAsync(source, buffer, (int)(view.GetEnd() - buffer.Length), cancellationToken);
                    }
                    byte[] bytes = new byte[view.Length];
                    Array.Copy(buffer.GetBuffer(), view.Offset, bytes, 0, (int)view.Length);
                    if (view.IsCompressed) bytes = DeflateUtility.DecompressBytes(bytes);
                    buffers[texIndex] = bytes;
                }
            }

            // The array is indexed by texture index, which is what ApplyFaceMeshMaterials expects
            // when it reads textureIndex from the material info.
            return buffers;
        }

        /// <summary>
        /// Decodes each buffer into a texture at the same index. Null or empty buffers, and buffers
        /// that fail to decode, leave a null slot, so the output always has the input's length
        /// whenever it is not null.
        /// </summary>
        internal static async Task<Texture2D[]> LoadTexturesAsync(byte[][] textureBuffers)
        {
            if (textureBuffers == null || textureBuffers.Length == 0) return null;

            // The array is created at full length up front, so a buffer that fails keeps its index
            // empty instead of shifting later textures forward.
            Texture2D[] textures = new Texture2D[textureBuffers.Length];
            for (int i = 0; i < textureBuffers.Length; i++)
            {
                var bytes = textureBuffers[i];
                if (bytes == null || bytes.Length == 0) continue;

                // Buffers starting with this four-byte signature, and at least 12 bytes long, go
                // to the KTX loader. Everything else goes to Unity's image decoder.
                bool isKTX = bytes.Length >= 12 && bytes[0] == 0xAB && bytes[1] == 0x4B && bytes[2] == 0x54 && bytes[3] == 0x58;
                if (isKTX)
                {
                    try
                    {
                        var ktx = new KtxTexture();
                        // A persistent native copy is needed because the KTX loader reads from a
                        // NativeArray across the await below.
                        var dataArray = new NativeArray<byte>(bytes, Allocator.Persistent);
                        try
                        {
                            if (ktx.Open(dataArray) == KtxUnity.ErrorCode.Success)
                            {
                                // A null texture in the result leaves this slot null without any
                                // error being logged.
                                var ktxResult = await ktx.LoadTexture2D(false, 0u, 0u, 0u, true);
                                if (ktxResult.texture != null)
                                {
                                    textures[i] = ktxResult.texture;
                                    // When the Y_UP flag is missing, the texture name carries the
                                    // marker that ApplyFaceMeshMaterials looks for before flipping
                                    // the texture vertically.
                                    bool isYDown = (ktxResult.orientation & KtxUnity.TextureOrientation.Y_UP) == 0;
                                    textures[i].name = string.Format(StringTable.Text711(), i, isYDown ? StringTable.Text269() : StringTable.Text26());
                                }
                            }
                        }
                        finally
                        {
                            // The native copy and the KTX texture are freed even when loading
                            // throws. Any exception only leaves this texture null.
                            dataArray.Dispose();
                            ktx.Dispose();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    // The 2x2 size is only a placeholder. LoadImage replaces the size and format
                    // with those of the decoded image.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (ImageConversion.LoadImage(tex, bytes))
                    {
                        textures[i] = tex;
                        textures[i].name = string.Format(StringTable.Text712(), i);
                    }
                    else
                    {
                        // A texture that failed to decode is destroyed at once. Destroy is only
                        // allowed in play mode, so DestroyImmediate is used in the editor.
                        if (Application.isPlaying)
                            UnityEngine.Object.Destroy(tex);
                        else
                            UnityEngine.Object.DestroyImmediate(tex);
                    }
                }
            }
            return textures;
        }

        /// <summary>
        /// Assigns the face mesh textures to the already loaded face mesh renderers.
        /// </summary>
        private static void ApplyFaceMeshMaterials(SkinnedMeshRenderer[] faceMeshRenderers, Texture2D[] faceTextures, VrmGltfParser.FaceMeshMaterial[] materialsInfo)
        {
            // Each material slot i on every renderer reads material info entry i. Material info is
            // matched by slot position, not by material name.
            if (faceMeshRenderers == null || faceTextures == null) return;
            foreach (var smr in faceMeshRenderers)
            {
                if (smr == null) continue;
                // sharedMaterials returns a copy of the array, which is why the finished array has
                // to be assigned back to the renderer at the end.
                Material[] mats = smr.sharedMaterials;
                Material[] newMats = new Material[mats.Length];

                for (int i = 0; i < mats.Length; i++)
                {
                    // Defaults for slots without material info: texture 0, the unlit shader and
                    // alpha mode 0, which is not Blend, so the slot is opaque.
                    int texIndex = 0;
                    bool useUnlitShader = true;

                    int alphaMode = 0;
                    // Material info must have an entry for this slot and that entry must not be
                    // null; otherwise the defaults above stay.
                    if (materialsInfo != null && i < materialsInfo.Length && materialsInfo[i] != null)
                    {
                        // A negative texture index is turned into 0, so texIndex is never negative
                        // once this runs.
                        texIndex = materialsInfo[i].textureIndex >= 0 ? materialsInfo[i].textureIndex : 0;
                        useUnlitShader = materialsInfo[i].unlit;
                        alphaMode = materialsInfo[i].alphaMode;
                    }

                    Texture2D albedo = null;
                    // A texture index outside the array falls back to the first non-null texture.
                    // An index inside the array whose slot is null leaves albedo null, with no
                    // fallback.
                    if (texIndex >= 0 && texIndex < faceTextures.Length)
                    {
                        albedo = faceTextures[texIndex];
                    }
                    else if (faceTextures.Length > 0)
                    {
                        for (int t = 0; t < faceTextures.Length; t++)
                        {
                            if (faceTextures[t] != null)
                            {
                                albedo = faceTextures[t];
                                break;
                            }
                        }
                    }

                    // Only the blend alpha mode is rendered as transparent.
                    bool treatAsTransparent = alphaMode == (int)AlphaMode.Blend;
                    Shader shader;
                    // An unlit slot tries its own shaders first and then the lit shader. A lit
                    // slot only uses the lit shader. The transparent unlit case tries two shader
                    // names in turn.
                    if (useUnlitShader)
                    {
                        shader = treatAsTransparent
                            ? (Shader.Find(StringTable.Text265()) ?? Shader.Find(StringTable.Text266()))
                            : Shader.Find(StringTable.Text264());
                        shader = shader ?? Shader.Find(StringTable.Text267());
                    }
                    else
                    {
                        shader = Shader.Find(StringTable.Text267());
                    }

                    // When no shader is found, the slot keeps its original material instead of
                    // getting an unusable one.
                    if (shader == null) { newMats[i] = mats[i]; continue; }

                    var newMat = new Material(shader) { name = string.Format(StringTable.Text268(), i) };
                    // A material without an albedo keeps its shader defaults and only gets the
                    // colour and transparency settings below.
                    if (albedo != null)
                    {
                        newMat.mainTexture = albedo;
                        // The name marker comes from LoadTexturesAsync. A scale of -1 with an
                        // offset of 1 maps v to 1 - v, which flips a texture stored top-down.
                        if (albedo.name.Contains(StringTable.Text269()))
                        {
                            newMat.SetTextureScale(StringTable.Text162(), new Vector2(1f, -1f));
                            newMat.SetTextureOffset(StringTable.Text162(), new Vector2(0f, 1f));
                        }
                    }

                    // These settings only apply to the lit shader. Unlit materials only have their
                    // render queue raised when they are transparent.
                    if (!useUnlitShader)
                    {
                        newMat.SetFloat(StringTable.Text169(), 0f);
                        newMat.SetFloat(StringTable.Text167(), 0f);
                        if (treatAsTransparent)
                        {
                            // Blend alpha mode switches the lit material to alpha blending:
                            // factors 5 and 10 for source and destination, and operation 0.
                            newMat.SetFloat(StringTable.Text270(), 3f);
                            newMat.SetInt(StringTable.Text271(), 5); // SrcAlpha
                            newMat.SetInt(StringTable.Text272(), 10); // OneMinusSrcAlpha
                            newMat.SetInt(StringTable.Text273(), 0); // Add
                            newMat.DisableKeyword(StringTable.Text222());
                            newMat.EnableKeyword(StringTable.Text221());
                            newMat.DisableKeyword(StringTable.Text274());
                            // 3000 is Unity's Transparent queue, so these materials draw after
                            // opaque geometry.
                            newMat.renderQueue = 3000;
                        }
                    }
                    else if (treatAsTransparent)
                    {
                        // Transparent unlit materials only change queue. Their blending comes from
                        // the transparent shader chosen above.
                        newMat.renderQueue = 3000;
                    }

                    if (materialsInfo != null && i < materialsInfo.Length)
                    {
                        if (materialsInfo[i]?.baseColorFactor != null)
                        {
                            var col = materialsInfo[i].baseColorFactor;
                            // Arrays with fewer than three components are ignored. With exactly
                            // three components the alpha is 1.
                            if (col.Length >= 3)
                            {
                                newMat.color = new Color(col[0], col[1], col[2], col.Length >= 4 ? col[3] : 1f);
                            }
                        }
                    }

                    newMats[i] = newMat;
                }

                // The whole array is written back once per renderer, even when some slots kept
                // their old materials.
                smr.sharedMaterials = newMats;
            }
        }

        /// <summary>
        /// Loads the face mesh from glTF binary data, binds it to the existing skeleton and applies its textures.
        /// </summary>
        public static async Task<LoadedModel> BuildFaceMeshAsync(
            byte[] faceMeshData,
            bool isCompressed,
            Transform geometryTransform,
            Transform[] facemeshAllBones,
            byte[][] textureBuffers,
            VrmGltfParser.FaceMeshMaterial[] materialsInfo,
            CancellationToken cancellationToken)
        {
            // Both null checks return null with a warning and never throw. A cancellation after
            // the binary load is the only path that throws.
            if (geometryTransform == null)
            {
                Debug.LogWarning(StringTable.Text695());
                return null;
            }
            if (faceMeshData == null || faceMeshData.Length == 0)
            {
                Debug.LogWarning(StringTable.Text696());
                return null;
            }

            // A decompression error is logged and turned into a null result, and the exception is
            // not rethrown.
            if (isCompressed)
            {
                try
                {
                    if (Application.platform == RuntimePlatform.WebGLPlayer)
                        faceMeshData = DeflateUtility.DecompressBytes(faceMeshData);
                    else
                        faceMeshData = await Task.Run(() => DeflateUtility.DecompressBytes(faceMeshData));
                }
                catch (Exception)
                {
                    Debug.LogError(StringTable.Text697());
                    return null;
                }
            }

            if (faceMeshData == null || faceMeshData.Length == 0)
            {
                Debug.LogWarning(StringTable.Text698());
                return null;
            }
            // A GLB file starts with a 12-byte header, so shorter data cannot hold the magic,
            // version and length fields.
            if (faceMeshData.Length < 12)
            {
                Debug.LogWarning(StringTable.Text699());
                return null;
            }

            // "glTF" magic
            uint magic = BitConverter.ToUInt32(faceMeshData, 0);
            // BitConverter reads with the machine's byte order, which matches the little-endian
            // GLB layout on little-endian hosts.
            if (magic != 0x46546C67u)
            {
                Debug.LogWarning(string.Format(StringTable.Text700(), magic));
                return null;
            }

            // Unlike LoadAnimationAsync, a face mesh import is never skeleton-only, so it always
            // has a material generator and a budget agent when one can be added.
            var gltfImportSettings = new ImportSettings();
            gltfImportSettings.AnimationMethod = AnimationMethod.Legacy;

            // A failure to get or add the agent is ignored in both play and edit mode, and the
            // import then runs with a null agent.
            TimeBudgetPerFrameDeferAgent deferAgent = null;
            try
            {
                // An agent left on the transform by an earlier load is reused.
                deferAgent = geometryTransform.GetComponent<TimeBudgetPerFrameDeferAgent>();
                if (deferAgent == null)
                    deferAgent = geometryTransform.gameObject.AddComponent<TimeBudgetPerFrameDeferAgent>();
            }
            catch (Exception)
            {
            }

            // The face mesh always uses a material generator here, even though
            // ApplyFaceMeshMaterials later replaces every slot for which it finds a shader.
            var materialGenerator = new BuiltInMaterialGenerator();
            var gltf = new GltfImport(null, deferAgent, materialGenerator, null);

            bool success;
            try
            {
                // A fixed URI is passed as the base address for the binary load.
                Uri url = new Uri(StringTable.Text701());
                success = await gltf.LoadGltfBinary(faceMeshData, url, gltfImportSettings, cancellationToken);
            }
            catch (Exception ex)
            {
                gltf.Dispose();
                Debug.LogError(StringTable.Text702() + ex.GetType().Name + StringTable.Text50() + ex.Message + StringTable.Text51() + ex.StackTrace);
                // An aggregate exception is flattened so that each nested failure is logged on its
                // own. Otherwise only one inner exception, if there is one, is logged in addition
                // to the outer message.
                if (ex is AggregateException aggregate)
                {
                    foreach (Exception inner in aggregate.Flatten().InnerExceptions)
                    {
                        Debug.LogError(StringTable.Text703() + inner.GetType().Name + StringTable.Text50() + inner.Message + StringTable.Text51() + inner.StackTrace);
                    }
                }
                else if (ex.InnerException != null)
                {
                    Debug.LogError(StringTable.Text703() + ex.InnerException.GetType().Name + StringTable.Text50() + ex.InnerException.Message + StringTable.Text51() + ex.InnerException.StackTrace);
                }
                return null;
            }

            if (!success)
            {
                gltf.Dispose();
                Debug.LogError(StringTable.Text704());
                return null;
            }

            // As in LoadAnimationAsync, a cancellation after a successful load disposes the import
            // and throws, instead of returning null.
            if (cancellationToken.IsCancellationRequested)
            {
                gltf.Dispose();
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Checked again because the transform may have been destroyed while the binary load
            // was awaited.
            if (geometryTransform == null)
            {
                gltf.Dispose();
                return null;
            }

            Valsafen.GLTFast.Schema.Root sourceRoot = gltf.GetSourceRoot();
            if (sourceRoot == null)
            {
                gltf.Dispose();
                Debug.LogError(StringTable.Text705());
                return null;
            }

            // A new child of geometryTransform holds the face mesh nodes. Every failure from here
            // on destroys it along with disposing the import.
            GameObject faceMeshParent = new GameObject(StringTable.Text706());
            faceMeshParent.transform.SetParent(geometryTransform, false);

            Transform[] nodeTransforms;
            try
            {
                // The last argument is false, so the full node tree, including meshes, is
                // instantiated under the new parent.
                nodeTransforms = await Gltf.InstantiateNodes(gltf, faceMeshParent.transform, cancellationToken, false);
            }
            catch (Exception)
            {
                gltf.Dispose();
                Debug.LogError(StringTable.Text707());
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(faceMeshParent);
                else
                    UnityEngine.Object.DestroyImmediate(faceMeshParent);
                return null;
            }

            // A null node list is always logged here, including when it came from cancellation.
            if (nodeTransforms == null)
            {
                gltf.Dispose();
                Debug.LogError(StringTable.Text708());
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(faceMeshParent);
                else
                    UnityEngine.Object.DestroyImmediate(faceMeshParent);
                return null;
            }

            // A face mesh import that produced no skinned renderer is treated as a failure, and
            // its parent object is destroyed.
            SkinnedMeshRenderer[] skinnedMeshRenderers = faceMeshParent.GetComponentsInChildren<SkinnedMeshRenderer>();
            if (skinnedMeshRenderers.Length == 0)
            {
                gltf.Dispose();
                Debug.LogError(StringTable.Text709());
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(faceMeshParent);
                else
                    UnityEngine.Object.DestroyImmediate(faceMeshParent);
                return null;
            }

            // Every face mesh renderer gets a full vertex colour array before the meshes are
            // cloned below.
            for (int i = 0; i < skinnedMeshRenderers.Length; i++)
            {
                var smr = skinnedMeshRenderers[i];
                if (smr?.sharedMesh != null)
                {
                    EnsureVertexColors(smr.sharedMesh);
                }
            }

            var sourceSkins = sourceRoot.Skins;
            // Bones are only remapped when the document has a skin and bones from the main model
            // were given. Without them, the renderers keep the skeleton instantiated from the face
            // mesh document.
            if (sourceSkins != null && sourceSkins.Count > 0 && facemeshAllBones != null && facemeshAllBones.Length != 0)
            {
                // Bones are matched by name. When two given bones share a name, the later one in
                // the array wins. Nameless and null bones are skipped.
                var bonesByName = new Dictionary<string, Transform>();
                foreach (Transform bone in facemeshAllBones)
                {
                    if (bone != null && !string.IsNullOrEmpty(bone.name))
                    {
                        bonesByName[bone.name] = bone;
                    }
                }

                // Only the first skin is remapped. Every renderer below is bound with this skin's
                // joints.
                var skin0 = sourceSkins[0];
                if (skin0?.joints != null)
                {
                    var mappedTransforms = new Transform[skin0.joints.Length];
                    int mappedBones = 0;

                    for (var j = 0; j < skin0.joints.Length; j++)
                    {
                        // The joint index is the glTF node index, which also indexes
                        // nodeTransforms. A joint whose name is not among the target bones leaves
                        // a null slot in mappedTransforms.
                        int boneNodeIndex = (int)skin0.joints[j];
                        if (boneNodeIndex >= 0 && boneNodeIndex < nodeTransforms.Length)
                        {
                            Transform instantiatedBone = nodeTransforms[boneNodeIndex];
                            // The name comes from the source node when it has one, and otherwise
                            // from the instantiated transform.
                            string boneName = gltf.GetSourceNode(boneNodeIndex)?.name ?? instantiatedBone?.name;
                            if (instantiatedBone != null && !string.IsNullOrEmpty(boneName) && bonesByName.TryGetValue(boneName, out Transform targetBone))
                            {
                                mappedTransforms[j] = targetBone;
                                mappedBones++;
                            }
                        }
                    }

                    // The root bone is only replaced when the skeleton node's name matches a
                    // target bone. Otherwise each renderer keeps its current root bone.
                    Transform rootBone = null;
                    int skeletonRootIndex = skin0.skeleton;
                    if (skeletonRootIndex >= 0 && skeletonRootIndex < nodeTransforms.Length)
                    {
                        Transform skeletonRoot = nodeTransforms[skeletonRootIndex];
                        string skeletonName = gltf.GetSourceNode(skeletonRootIndex)?.name ?? skeletonRoot?.name;
                        if (skeletonRoot != null && !string.IsNullOrEmpty(skeletonName) && bonesByName.TryGetValue(skeletonName, out Transform targetRoot))
                            rootBone = targetRoot;
                    }

                    // When no joint maps, every renderer stays bound to the instantiated face mesh
                    // skeleton with its imported bind poses.
                    if (mappedBones > 0)
                    {
                        for (int r = 0; r < skinnedMeshRenderers.Length; r++)
                        {
                            var skinnedMesh = skinnedMeshRenderers[r];
                            if (skinnedMesh == null)
                                continue;

                            // Each renderer gets its own copy of the mesh, so changing its bind
                            // poses does not change the imported shared mesh.
                            var instantiatedMesh = UnityEngine.Object.Instantiate(skinnedMesh.sharedMesh);
                            instantiatedMesh.name = skinnedMesh.sharedMesh.name + StringTable.Text710();
                            skinnedMesh.sharedMesh = instantiatedMesh;
                            // All renderers receive the same mappedTransforms array instance,
                            // including its null slots for unmatched joints.
                            skinnedMesh.bones = mappedTransforms;
                            if (rootBone != null)
                                skinnedMesh.rootBone = rootBone;
                            Matrix4x4[] bindposes = new Matrix4x4[mappedTransforms.Length];

                            // In play mode the document's bind poses are mirrored, as in
                            // LoadAnimationAsync, when their count matches the joints. A mismatch
                            // uses identity for every bone.
                            if (Application.isPlaying)
                            {
                                var gltfBindPoses = gltf.GetBindPoses(0);

                                if (gltfBindPoses != null && gltfBindPoses.Length == mappedTransforms.Length)
                                {
                                    for (int b = 0; b < mappedTransforms.Length; b++)
                                    {
                                        bindposes[b] = GltfInstantiator.MirrorMatrix(gltfBindPoses[b]);
                                    }
                                }
                                else
                                {
                                    for (int b = 0; b < mappedTransforms.Length; b++)
                                    {
                                        bindposes[b] = Matrix4x4.identity;
                                    }
                                }
                            }
                            else
                            {
                                // In edit mode the bind poses are computed from where the target
                                // bones are now: each is the bone's world-to-local matrix times
                                // the geometry transform's local-to-world matrix. A null bone gets
                                // identity.
                                var geometryTransformMatrix = geometryTransform.localToWorldMatrix;

                                for (int k = 0; k < mappedTransforms.Length; k++)
                                {
                                    if (mappedTransforms[k] != null)
                                    {
                                        bindposes[k] = mappedTransforms[k].worldToLocalMatrix *
                                                       geometryTransformMatrix;
                                    }
                                    else
                                    {
                                        bindposes[k] = Matrix4x4.identity;
                                    }
                                }
                            }

                            // Bounds are recalculated on the copied mesh, and the new bind poses
                            // are written after that.
                            instantiatedMesh.RecalculateBounds();
                            instantiatedMesh.bindposes = bindposes;
                        }
                    }
                }
            }

            // Blend shapes are counted after remapping. Cloning a mesh keeps its blend shapes, so
            // the total is the same either way.
            int totalBlendShapes = 0;
            foreach (var smr in skinnedMeshRenderers)
            {
                if (smr != null && smr.sharedMesh != null)
                    totalBlendShapes += smr.sharedMesh.blendShapeCount;
            }

            // Textures and materials are applied last, to the same renderers that were just
            // rebound.
            Texture2D[] textures = await LoadTexturesAsync(textureBuffers);
            if (textures != null)
            {
                ApplyFaceMeshMaterials(skinnedMeshRenderers, textures, materialsInfo);
            }

            // As in LoadAnimationAsync, success only releases volatile data and leaves the import
            // otherwise undisposed.
            gltf.DisposeVolatileData();

            // Root is the new parent object, so the whole face mesh hierarchy can be removed by
            // destroying it.
            return new LoadedModel
            {
                Root = faceMeshParent,
                Renderers = skinnedMeshRenderers,
                BlendShapeCount = totalBlendShapes
            };
        }

        /// <summary>
        /// Gives a mesh white vertex colours when it has none, or when its colour count differs
        /// from its vertex count. A mesh that already has one colour per vertex is left as it is.
        /// </summary>
        private static void EnsureVertexColors(UnityEngine.Mesh mesh)
        {
            // Reading colors returns a copy, and a mesh without colours reports an empty array, so
            // its length does not match a non-zero vertex count.
            if (mesh.colors == null || mesh.colors.Length != mesh.vertexCount)
            {
                var whiteColors = new Color[mesh.vertexCount];
                for (int i = 0; i < whiteColors.Length; i++)
                {
                    whiteColors[i] = Color.white;
                }
                mesh.colors = whiteColors;
            }
        }

        /// <summary>
        /// Loads model, materials, animation and face mesh data from a stream of the chunked model format.
        /// </summary>
        /// <param name="source">Input stream. Must be positioned at the beginning.</param>
        /// <param name="modelImpl">The model implementation the data is loaded for.</param>
        /// <param name="materialFlags">Material usage flags.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="deferFaceMesh">If true, the face mesh is only prepared and built later.</param>
        /// <param name="skeletonAndAnimationOnly">If true, only skeleton and animation are imported.</param>
        /// <param name="dataSource">Optional source used to download missing ranges.</param>
        public static async Task<ModelData> LoadModelAsync(Stream source, ModelImplementation modelImpl, MaterialFlags materialFlags, CancellationToken cancellationToken, bool deferFaceMesh = false, bool skeletonAndAnimationOnly = false, IDataSource dataSource = null)
        {
            // ModelData is a struct filled in step by step. Every early return hands back whatever
            // has been set so far, so callers have to check fields such as RootNode for null
            // rather than expect an exception.
            ModelData result = default;

            try
            {
                // The MemoryStream collects the file from offset 0, so a view's Offset can be used
                // directly as an index into GetBuffer().
                using (MemoryStream buffer = new MemoryStream())
                {
                    // 1. stream → MemoryStream
                    await ReadIntoBufferAsync(source, buffer, 256, cancellationToken);

                    if (cancellationToken.IsCancellationRequested)
                        return result;
                    // An empty source gives a result whose fields all hold their default values.
                    if (buffer.Length == 0)
                        return result;

                    // 2. read header
                    buffer.Position = 0;
                    // The header is parsed from a copy of the bytes loaded so far. At this point
                    // that is at most the first 256 bytes.
                    result.Header = HeaderReader.ReadHeader(
                        new ReadOnlySpan<byte>(buffer.GetBuffer(), 0, (int)buffer.Length).ToArray());

                    // The expected version is the MD5 hex string of the implementation's cache
                    // hash, shortened by CompactHash.
                    string expectedVersion = CompactHash(HashToHex(modelImpl.GetCacheHash()));

                    // A file stamped with a different version returns with only Header set. A
                    // header without a version skips this check.
                    if (result.Header.Version != null && !result.Header.Version.Equals(expectedVersion))
                    {
                        return result;
                    }

                    // 3. read buffer views
                    long headerEnd = result.Header.HeaderSize + result.Header.MetadataSize;
                    // The buffer is grown until it covers the header and metadata, so the view
                    // entries can be read from memory.
                    if (buffer.Length < headerEnd)
                    {
                        await ReadIntoBufferAsync(source, buffer, (int)(headerEnd - buffer.Length), cancellationToken);
                    }

                    if (cancellationToken.IsCancellationRequested)
                        return result;

                    buffer.Position = 0;
                    // Entries are read from the buffer, not from the source, which is why it was
                    // rewound to 0 first.
                    result.BufferViews = await HeaderReader.ReadEntriesAsync(result.Header, buffer, cancellationToken);

                    if (cancellationToken.IsCancellationRequested)
                        return result;

                    // Each view is indexed by name, and in at most one of the three source tables,
                    // chosen by its suffix.
                    result.BufferViewsByName = new Dictionary<string, ResourceHandle>();
                    result.TextureSources = new Dictionary<string, GeometryData>();
                    result.MeshSources = new Dictionary<string, MeshLoader>();
                    result.MatrixSources = new Dictionary<string, MatrixLoader>();
                    foreach (ResourceHandle view in result.BufferViews)
                    {
                        // The by-name indexer overwrites, so a duplicate view name keeps the last
                        // view here. A duplicate name that also goes to a source table throws from
                        // Add, and the outer handler then ends the load.
                        result.BufferViewsByName[view.Name] = view;
                        string name = view.Name;

                        // The suffix tests are exclusive. A name matching the texture suffixes
                        // is never also treated as a mesh or matrix view.
                        if (IsTextureName(name))
                        {
                            result.TextureSources.Add(name, new GeometryData(modelImpl.CachePrefix, view));
                        }
                        else if (IsMeshName(name))
                        {
                            result.MeshSources.Add(name, new MeshLoader(modelImpl.CachePrefix, view));
                        }
                        else if (name.EndsWith(StringTable.Text671()))
                        {
                            result.MatrixSources.Add(name, new MatrixLoader(modelImpl.CachePrefix, view));
                        }
                    }

                    // 4. determine which views to load
                    ResourceHandle configView = result.BufferViewsByName[StringTable.Text672()];
                    // The configuration view fetched just before must exist; otherwise the indexer
                    // throws and the outer handler returns the partial result. Only one model view
                    // is chosen, with the primary model first, then the alternative model, then
                    // the geometry view.
                    bool hasPrimaryModel = result.BufferViewsByName.ContainsKey(StringTable.Text673());
                    bool hasAlternativeModel = !hasPrimaryModel && result.BufferViewsByName.ContainsKey(StringTable.Text674());
                    bool hasGeometry = result.BufferViewsByName.ContainsKey(StringTable.Text675());

                    // modelView stays null only when none of the three model views exist, and then
                    // only the configuration is parsed.
                    ResourceHandle? modelView;
                    if (hasPrimaryModel)
                        modelView = result.BufferViewsByName[StringTable.Text673()];
                    else if (hasAlternativeModel)
                        modelView = result.BufferViewsByName[StringTable.Text674()];
                    else if (hasGeometry)
                        modelView = result.BufferViewsByName[StringTable.Text675()];
                    else
                        modelView = null;

                    // A separate face mesh view is only used when neither model view exists. Files
                    // with a model view take their face mesh from its renderers instead.
                    ResourceHandle? faceMeshView;
                    if (!(hasPrimaryModel || hasAlternativeModel) && result.BufferViewsByName.ContainsKey(StringTable.Text676()))
                        faceMeshView = result.BufferViewsByName[StringTable.Text676()];
                    else
                        faceMeshView = null;

                    bool hasModelView = modelView.HasValue;
                    // The ends of the configuration view and of the chosen model view are
                    // required. The face mesh view extends this when it ends later.
                    long requiredLength = hasModelView ? Math.Max(modelView.Value.GetEnd(), configView.GetEnd()) : configView.GetEnd();

                    // For example, a configuration view ending at 1000, a model view ending at
                    // 5000 and a face mesh view ending at 7000 give a required length of 7000.
                    if (faceMeshView.HasValue && faceMeshView.Value.GetEnd() > requiredLength)
                    {
                        requiredLength = faceMeshView.Value.GetEnd();
                    }

                    // 5. ensure all data needed is in memory
                    if (requiredLength > buffer.Length)
                    {
                        long loadedLength = buffer.Length;
                        long missing = requiredLength - loadedLength;

                        // With a data source, the missing range is downloaded and appended, and
                        // the source stream skips past it so later reads meet their offsets.
                        // Without one, the stream is read further. Either way the buffer may still
                        // be shorter than required afterwards.
                        if (dataSource != null)
                        {
                            // The range is requested from loadedLength for the missing number of
                            // bytes. A null or empty answer leaves the buffer short, and the
                            // copies that read past its end then fail.
                            byte[] extraData = await dataSource.DownloadRange(loadedLength, missing, cancellationToken);
                            if (extraData != null && extraData.Length > 0)
                            {
                                buffer.Position = buffer.Length;
                                await buffer.WriteAsync(extraData, 0, extraData.Length, cancellationToken);
                            }
                            // The source stream is moved to the new end of the buffer.
                            // ReadFaceMeshImageBuffersAsync later continues reading from there.
                            source.Position = buffer.Length;
                        }
                        else
                        {
                            // Here the stream is read further. If it ends early, the buffer is
                            // simply shorter than required.
                            await ReadIntoBufferAsync(source, buffer, (int)missing, cancellationToken);
                        }
                    }

                    if (cancellationToken.IsCancellationRequested)
                        return result;

                    // 6. parse configuration
                    MemoryStream configStream = new MemoryStream(buffer.GetBuffer(), (int)configView.Offset, (int)configView.Length, false);
                    // The configuration is parsed from a read-only view of the shared buffer
                    // without copying. The task is started now and awaited after the model work,
                    // so the two can run at the same time.
                    Task<VrmGltfParser.RootNode> rootNodeTask = VrmGltfParser.Parse(configStream, configView.IsCompressed, cancellationToken);

                    AnimationData animationData = null;
                    VrmGltfParser.VrmData vrmData = null;

                    if (hasModelView)
                    {
                        // The model bytes are copied into their own array, because decompression
                        // and the glTF import keep working on them across awaits.
                        byte[] modelBytes = new byte[modelView.Value.Length];
                        try
                        {
                            // A copy failure, for example from a buffer shorter than the view, is
                            // only logged. The zero-filled array is still passed on, and the
                            // parsers below then fail on it.
                            Array.Copy(buffer.GetBuffer(), modelView.Value.Offset, modelBytes, 0, (int)modelView.Value.Length);
                        }
                        catch (Exception ex)
                        {
                            Debug.LogError(StringTable.Text677() + ex.Message);
                        }

                        // Extra data for the model is only read from the primary model view, and
                        // only after decompression when the view is compressed. A failure other
                        // than cancellation leaves vrmData null.
                        if (hasPrimaryModel && modelBytes != null)
                        {
                            try
                            {
                                byte[] vrmBytes = modelView.Value.IsCompressed
                                    ? await RunAsync(() => DeflateUtility.DecompressBytes(modelBytes), cancellationToken)
                                    : modelBytes;

                                // Both the decompression and the parse go through RunAsync, so
                                // they stay on the calling thread on WebGL.
                                vrmData = await RunAsync(() => VrmGltfParser.ParseVrmDataFromGlbBytes(vrmBytes), cancellationToken);
                            }
                            catch (OperationCanceledException)
                            {
                                return result;
                            }
                            catch (Exception ex)
                            {
                                Debug.LogError(StringTable.Text678() + ex.Message);
                            }
                        }

                        // The model view is imported for its skeleton and animation in every case,
                        // including when it is the geometry view.
                        try
                        {
                            animationData = await LoadAnimationAsync(modelBytes,
                                modelView.Value.IsCompressed,
                                modelImpl.GeometryTransform,
                                cancellationToken,
                                skeletonAndAnimationOnly);
                        }
                        catch (OperationCanceledException)
                        {
                            return result;
                        }
                        catch (Exception ex)
                        {
                            Debug.LogError(StringTable.Text679() + ex.Message);
                        }
                    }

                    if (cancellationToken.IsCancellationRequested)
                        return result;

                    // The configuration parse started earlier is awaited only now. An exception
                    // from it is caught by the outer handler.
                    VrmGltfParser.RootNode rootNode = await rootNodeTask;

                    // The configuration's version string decides which material binding scheme is
                    // used below.
                    Vector3Int version = ParseVersion(rootNode.version);

                    // With a primary model, the extra data comes from the model bytes, and may be
                    // null when parsing failed. Otherwise it comes from the configuration.
                    result.Vrm = hasPrimaryModel
                        ? vrmData
                        : rootNode.vrm;

                    if (animationData != null)
                    {
                        result.Bones = animationData.allBones;
                        result.Animation = animationData;
                    }

                    // The bindings dictionary exists in every result that gets past the
                    // configuration parse, even when the version is rejected.
                    result.MaterialBindings = new Dictionary<string, List<MaterialBinding>>();

                    // Version check
                    if (IsVersionAtLeast(version, FirstUnsupportedVersion))
                    {
                        Debug.LogError(string.Format(StringTable.Text681(), version, NewestSupportedVersion));
                        return result;
                    }
                    else if (IsVersionAtLeast(version, new Vector3Int(0, 0, 6)))
                    {
                        // For version 0.0.6, each material gets one binding per LOD slot. With
                        // more than one texture, the slot count is the LOD count of the first
                        // texture. For example, three textures with four LODs each give four
                        // bindings per material; otherwise there is one.
                        int lodSlots = (rootNode.textures.Length > 1) ? rootNode.textures[0].lods.Length : 1;
                        // The materials dictionary is enumerated through tuple deconstruction, so
                        // each pair gives a name and its material.
                        foreach ((string materialName, XrgcMaterial material) in rootNode.materials)
                        {
                            List<MaterialBinding> bindings = new List<MaterialBinding>();
                            for (int i = 0; i < lodSlots; i++)
                            {
                                MaterialBinding binding = new MaterialBinding(materialName, i, material, rootNode.textures, result.TextureSources, modelImpl.material, modelImpl.transparentMaterial, materialFlags);
                                bindings.Add(binding);
                            }

                            result.MaterialBindings[materialName] = bindings;
                        }
                        // Reported VRAM usage is copied from the configuration meshes onto the
                        // matching mesh loaders.
                        if (rootNode.meshes != null)
                        {
                            foreach ((string name, VrmGltfParser.Mesh mesh) in rootNode.meshes)
                            {
                                // Each mesh name in the configuration must have a mesh
                                // view. Otherwise the indexer throws, the outer handler logs it,
                                // and the node tree is never built.
                                result.MeshSources[name].UpdateVramUsage(mesh.vramUsage);
                            }
                        }
                    }
                    else if (IsVersionAtLeast(version, new Vector3Int(0, 0, 4)))
                    {
                        // Versions 0.0.4 and 0.0.5 bind each material to the first node that names
                        // it. A material that no node references gets no entry at all.
                        if (rootNode.materials != null)
                        {
                            foreach ((string materialName, XrgcMaterial material) in rootNode.materials)
                            {
                                // The search is depth first and returns the node together with the
                                // slot index that names the material.
                                var (node, index) = FindNodeByMaterial(rootNode, materialName);
                                if (node != null)
                                {
                                    result.MaterialBindings[materialName] = new List<MaterialBinding>
                                    {
                                        new MaterialBinding(materialName, material, node, index,
                                            result.TextureSources, modelImpl.material, modelImpl.transparentMaterial, materialFlags)
                                    };
                                }
                            }
                        }
                    }
                    else
                    {
                        // Versions below 0.0.4, including a version that failed to parse and
                        // became 0.0.0, derive their bindings from the geometry lists of the node
                        // tree.
                        CollectGeometryNodes(rootNode, result.MaterialBindings, result.TextureSources, modelImpl);
                    }

                    if (cancellationToken.IsCancellationRequested)
                        return result;

                    // 7. node tree
                    try
                    {
                        // A failure while building the node tree is only logged. RootNode then
                        // stays null, and the face mesh steps still run.
                        result.Materials = rootNode.materials;
                        result.RootNode = new StreamedNode(null, modelImpl, StringTable.Text26(), rootNode, result.TextureSources, result.MeshSources, result.Materials, result.MaterialBindings, result.MatrixSources, animationData, materialFlags);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError(StringTable.Text682() + ex.Message);
                    }

                    // 8. face mesh from the renderers already in the model
                    if (result.Vrm != null && hasAlternativeModel && animationData != null)
                    {
                        byte[][] faceTextureBuffers = await ReadFaceMeshImageBuffersAsync(
                            rootNode.vrm?.faceMeshTextures,
                            rootNode.vrm?.faceMeshMaterials,
                            result.BufferViewsByName,
                            source, buffer, cancellationToken);
                        // In files with the alternative model, the face mesh consists of the
                        // renderers that carry blend shapes under the geometry transform, as
                        // instantiated by LoadAnimationAsync.
                        SkinnedMeshRenderer[] faceMeshSkinnedRenderers = GetBlendShapeRenderers(modelImpl.GeometryTransform);
                        // When deferred, only the inputs are kept, and ApplyFaceMeshAsync builds
                        // the face mesh later. Otherwise it is built now and stored in
                        // FaceMeshResult.
                        if (deferFaceMesh)
                        {
                            result.FaceMeshInput = new FaceMeshContext
                            {
                                HasRenderers = true,
                                Renderers = faceMeshSkinnedRenderers,
                                FaceTextures = faceTextureBuffers,
                                FaceMaterials = rootNode.vrm.faceMeshMaterials
                            };
                        }
                        else
                        {
                            result.FaceMeshResult = await BuildFaceMeshFromRenderersAsync(
                                faceMeshSkinnedRenderers,
                                faceTextureBuffers,
                                rootNode.vrm.faceMeshMaterials,
                                cancellationToken);
                        }
                    }
                    // 9. face mesh from its own glTF chunk
                    else if (result.Vrm != null && faceMeshView.HasValue && animationData?.allBones != null)
                    {
                        // The face mesh bytes are copied out before the image buffers are read,
                        // because reading those can grow the shared buffer.
                        byte[] faceMeshBytes = new byte[faceMeshView.Value.Length];
                        Array.Copy(buffer.GetBuffer(), faceMeshView.Value.Offset, faceMeshBytes, 0, (int)faceMeshView.Value.Length);

                        byte[][] faceTextureBuffers = await ReadFaceMeshImageBuffersAsync(
                            rootNode.vrm?.faceMeshTextures,
                            rootNode.vrm?.faceMeshMaterials,
                            result.BufferViewsByName,
                            source, buffer, cancellationToken);
                        if (deferFaceMesh)
                        {
                            result.FaceMeshInput = new FaceMeshContext
                            {
                                ModelBytes = faceMeshBytes,
                                IsCompressed = faceMeshView.Value.IsCompressed,
                                FaceTextures = faceTextureBuffers,
                                FaceMaterials = rootNode.vrm.faceMeshMaterials
                            };
                        }
                        else
                        {
                            result.FaceMeshResult = await BuildFaceMeshAsync(
                                faceMeshBytes,
                                faceMeshView.Value.IsCompressed,
                                modelImpl.GeometryTransform,
                                animationData.allBones,
                                faceTextureBuffers,
                                rootNode.vrm.faceMeshMaterials,
                                cancellationToken);
                        }
                    }

                    // The finished result still holds the buffers and sources. The MemoryStream
                    // itself is disposed when the using block exits.
                    return result;
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation that reaches the outer handler also returns the partial result
                // instead of propagating.
                return result;
            }
            catch (Exception ex)
            {
                // Any other failure is logged with its stack trace and returns the partial result.
                Debug.LogException(ex);
                return result;
            }
        }

        /// <summary>
        /// Appends up to size bytes from source to the end of buffer, in pieces of at most 81920
        /// bytes. It stops early, without error, when the stream ends, so callers have to check the
        /// buffer length themselves. A size of zero or less reads nothing.
        /// </summary>
        private static async Task ReadIntoBufferAsync(Stream source, MemoryStream buffer, int size, CancellationToken cancellationToken)
        {
            int bytesToRead = size;

            // Move the buffer position to the end of the data
            buffer.Position = buffer.Length;

            // Read from the source into a pooled array and write into the buffer
            while (bytesToRead > 0)
            {
                // For example, a size of 200000 reads 81920, 81920 and then 36160 bytes, when each
                // read returns all it was asked for.
                var readSize = Math.Min(81920, bytesToRead);

                // The rented array may be larger than readSize, so only its first readSize bytes
                // are used.
                byte[] chunk = ArrayPool<byte>.Shared.Rent(readSize);
                try
                {
                    int bytesRead = await source.ReadAsync(chunk, 0, readSize, cancellationToken);
                    // A read of zero bytes means the stream has ended, and the loop stops with the
                    // buffer shorter than requested.
                    if (bytesRead == 0)
                        break; // End of data — might be insufficient

                    await buffer.WriteAsync(chunk, 0, bytesRead, cancellationToken);
                    bytesToRead -= bytesRead;
                }
                catch (TaskCanceledException)
                {
                    // A TaskCanceledException ends the loop quietly, and callers see the
                    // cancellation through their own token checks. Other
                    // OperationCanceledException types are not caught here and propagate.
                    break;
                }
                finally
                {
                    // Always return rented chunk to the pool
                    ArrayPool<byte>.Shared.Return(chunk);
                }
            }
        }

        /// <summary>
        /// True when a scriptable render pipeline asset is set as the default in the graphics
        /// settings.
        /// </summary>
        public static bool IsRenderPipelineActive()
        {
            return GraphicsSettings.defaultRenderPipeline != null;
        }

        /// <summary>
        /// Returns a new set with the members of nodes that are not in excluded. Neither input set
        /// is changed.
        /// </summary>
        public static HashSet<StreamedNode> ExceptNodes(HashSet<StreamedNode> nodes, HashSet<StreamedNode> excluded)
        {
            HashSet<StreamedNode> mismatch = new HashSet<StreamedNode>();

            foreach (StreamedNode node in nodes)
            {
                if (!excluded.Contains(node))
                {
                    mismatch.Add(node);
                }
            }
            return mismatch;
        }

        /// <summary>
        /// Copies the rest of source into destination, from the stream's current position, using
        /// bufferSize as the copy buffer size.
        /// </summary>
        public static async Task CopyStreamToAsync(Stream source, MemoryStream destination, int bufferSize, CancellationToken cancellationToken)
        {
            await source.CopyToAsync(destination, bufferSize, cancellationToken);
        }

        /// <summary>
        /// Reads exactly the specified number of bytes from the stream into the buffer.
        /// Throws if EOF occurs before the required size is met.
        /// </summary>
        public static async Task ReadExactAsync(Stream source, byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // attempts counts successful reads. More than 1000 reads for one call throws, which
            // bounds loops over a stream that returns only a few bytes each time. A count of 0
            // returns without reading.
            int totalRead = 0;
            int attempts = 0;

            while (totalRead < count)
            {
                int read = await source.ReadAsync(buffer, offset + totalRead, count - totalRead, cancellationToken);

                // If 0 is returned, the stream has ended before reaching count
                if (read == 0)
                {
                    throw new EndOfStreamException(string.Format(StringTable.Text715(), totalRead, count, attempts));
                }

                totalRead += read;
                attempts++;

                // For example, a stream that returns 1 byte per read fails on the 1001st read when
                // count is above 1000.
                if (attempts > 1000)
                {
                    throw new Exception(string.Format(StringTable.Text716(), attempts, totalRead, count));
                }
            }
        }

        /// <summary>
        /// Each character is drawn independently and uniformly from the string-table alphabet with
        /// a cryptographic random generator. A length of 0 gives an empty string, and a negative
        /// length throws when the array is created.
        /// </summary>
        public static string GenerateRandomString(int length)
        {
            string chars = StringTable.Text275();
            char[] result = new char[length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
            }
            return new string(result);
        }

        /// <summary>
        /// Returns the area of a circle with the projected radius, divided by the screen aspect
        /// ratio. For example, a radius of 0.5 gives an area of 0.785, and with a 16:9 screen the
        /// result is 0.785 / 1.778 = 0.442.
        /// </summary>
        public static float ComputeScreenCoverage(AbsoluteBoundingBox boundingBox, Camera cam)
        {
            double radius = ComputeProjectedRadius(boundingBox, cam);
            double circleArea = Math.PI * Math.Pow(radius, 2);
            // Width is cast to float before the division, so the ratio is not truncated to an
            // integer.
            float aspect = (float)Screen.width / Screen.height;
            return (float)(circleArea / aspect);
        }

        /// <summary>
        /// Works in half-screen units based on the vertical field of view. The result is 0 when the
        /// camera is inside the bounding sphere.
        /// </summary>
        public static double ComputeProjectedRadius(AbsoluteBoundingBox boundingBox, Camera camera)
        {
            // Vertical field of view divided by 2 and converted to radians
            var halfFov = camera.fieldOfView / 2 * Math.PI / 180;

            // Distance from camera position to bounding sphere center
            var distance = Vector3.Distance(boundingBox.Center, camera.transform.position);

            // Camera inside the bounding sphere
            if (boundingBox.Radius > distance)
            {
                return 0;
            }
            // For example, a 60° field of view gives 1/tan(30°) = 1.732. With Radius 1 and
            // distance 2, sqrt(4 - 1) = 1.732, so the result is 1.732 · 1 / 1.732 · 0.5 = 0.5.
            return 1 / Math.Tan(halfFov) * boundingBox.Radius / Math.Sqrt(Math.Pow(distance, 2) - Math.Pow(boundingBox.Radius, 2)) * 0.5;
        }

        /// <summary>
        /// Clamps x between two bounds that may come in either order. For example, with min 5 and
        /// max 1, x = 7 gives Max(Min(7, 5), 1) = 5, and x = 0 gives 1.
        /// </summary>
        public static float ClampBetween(float x, float min, float max)
        {
            // Equal bounds take the second branch and return that value for any x.
            if (min < max)
                return Mathf.Min(Mathf.Max(x, min), max);
            else
                return Mathf.Max(Mathf.Min(x, min), max);
        }

        /// <summary>
        /// Maps value linearly from one range to another without clamping. For example, 5 in 0..10
        /// mapped to 0..100 gives 50, and 15 gives 150. fromMin and fromMax must differ.
        /// </summary>
        public static float RemapRange(float value, float fromMin, float fromMax, float toMin, float toMax)
        {
            return (value - fromMin) / (fromMax - fromMin) * (toMax - toMin) + toMin;
        }

        /// <summary>
        /// Walks the node tree depth first and gives every geometry id its own single binding. When
        /// an id comes up more than once, only its first occurrence is bound.
        /// </summary>
        public static void CollectGeometryNodes(VrmGltfParser.ModelNode node, Dictionary<string, List<MaterialBinding>> materialBindings, Dictionary<string, GeometryData> textureSources, ModelImplementation modelImpl)
        {
            for (int i = 0; i < node.geometry.Length; i++)
            {
                string id = node.geometry[i];
                // The id is rewritten with two string replacements before it is used as the
                // binding key, so the key differs from the raw geometry entry.
                id = id.Replace(StringTable.Text69(), StringTable.Text26());
                id = id.Replace(StringTable.Text70(), StringTable.Text71());

                // The geometry index i stored with the binding refers to this node's geometry
                // list, which is the node where the id first appeared.
                if (!materialBindings.ContainsKey(id))
                {
                    materialBindings[id] = new List<MaterialBinding>
                    {
                        new MaterialBinding(id, node, i, textureSources, modelImpl.material, modelImpl.transparentMaterial, modelImpl.materialFlags)
                    };
                }
            }
            // node.geometry must not be null, but a null children list simply ends the recursion.
            if (node.children != null)
            {
                foreach (VrmGltfParser.ModelNode child in node.children)
                {
                    CollectGeometryNodes(child, materialBindings, textureSources, modelImpl);
                }
            }
        }

        /// <summary>
        /// Checks the node's own material slots in order, then searches its children depth first in
        /// list order, and returns the first match. (null, -1) means no node in the subtree names
        /// the material.
        /// </summary>
        public static (VrmGltfParser.ModelNode node, int index) FindNodeByMaterial(VrmGltfParser.ModelNode node, string materialName)
        {
            // Slot comparison is by string equality, so the material name has to match exactly.
            if (node.material != null)
            {
                for (int i = 0; i < node.material.Length; i++)
                {
                    if (node.material[i] == materialName)
                    {
                        return (node, i);
                    }
                }
            }
            if (node.children != null)
            {
                foreach (VrmGltfParser.ModelNode child in node.children)
                {
                    var (foundNode, index) = FindNodeByMaterial(child, materialName);
                    if (foundNode != null)
                    {
                        return (foundNode, index);
                    }
                }
            }
            return (null, -1);
        }

        /// <summary>
        /// Returns the given nodes together with all of their ancestors up to the root, each
        /// counted once.
        /// </summary>
        public static HashSet<StreamedNode> CollectNodeSet(List<StreamedNode> nodes)
        {
            HashSet<StreamedNode> result = new HashSet<StreamedNode>();
            foreach (StreamedNode node in nodes)
            {
                CollectAncestors(node, result);
            }
            return result;
        }

        /// <summary>
        /// Climbs the parent chain. The climb stops at the root or at the first parent that is
        /// already in the set, because that parent's ancestors were added when it was.
        /// </summary>
        private static void CollectAncestors(StreamedNode current, HashSet<StreamedNode> result)
        {
            result.Add(current);

            // This check keeps shared ancestors from being walked again for every descendant.
            if (current.parent != null && !result.Contains(current.parent))
            {
                CollectAncestors(current.parent, result);
            }
        }

        /// <summary>
        /// Returns the nodes that lie the given number of levels below the node.
        /// </summary>
        /// <param name="node">Start node.</param>
        /// <param name="level">Number of levels to descend.</param>
        /// <param name="success">False if any visited node had no children.</param>
        public static List<StreamedNode> GetDescendantsAtDepth(StreamedNode node, uint level, out bool success)
        {
            // A level of 0 returns a list holding only the start node, with success true.
            success = true;

            List<StreamedNode> currentNodes = new List<StreamedNode>();
            currentNodes.Add(node);
            for (uint i = 0; i < level; i++)
            {
                List<StreamedNode> nextNodes = new List<StreamedNode>();
                foreach (var currentNode in currentNodes)
                {
                    // A node without children sets success to false and adds nothing to the next
                    // level. Its siblings' children are still collected.
                    success &= currentNode.children.Count > 0;

                    foreach (StreamedNode child in currentNode.children)
                    {
                        nextNodes.Add(child);
                    }
                }

                // The list is replaced level by level, so the result only holds nodes at exactly
                // the requested depth.
                currentNodes = nextNodes;
            }

            return currentNodes;
        }

        /// <summary>
        /// Collects the topmost nodes whose first LOD is valid and already holds its resource.
        /// </summary>
        public static void CollectMatchingNodes(StreamedNode node, List<StreamedNode> currentNodes)
        {
            // A matching node ends the search down its branch, so none of its descendants are
            // added even when they match too.
            if (node.IsValidLod(0) && node.LodLevels[0].Resource != null)
            {
                currentNodes.Add(node);
                return;
            }
            // Nodes that do not match are searched through their children in order, so the list
            // holds the matches in depth-first order.
            foreach (StreamedNode child in node.children)
            {
                CollectMatchingNodes(child, currentNodes);
            }
        }

        /// <summary>
        /// Appends the node and then its whole subtree in pre-order, so every parent comes before
        /// its children.
        /// </summary>
        private static void FetchDescendants(StreamedNode node, List<StreamedNode> currentNodes)
        {
            currentNodes.Add(node);

            foreach (var element in node.children)
            {
                FetchDescendants(element, currentNodes);
            }
        }

        /// <summary>
        /// The returned list starts with the given node, followed by all its descendants in
        /// pre-order.
        /// </summary>
        public static List<StreamedNode> FlattenNodes(StreamedNode node)
        {
            List<StreamedNode> currentNodes = new List<StreamedNode>();
            FetchDescendants(node, currentNodes);
            return currentNodes;
        }

        /// <summary>
        /// Counts the node itself plus all its descendants, so a leaf gives 1.
        /// </summary>
        public static int CountNodes(StreamedNode node)
        {
            int count = 1;
            foreach (StreamedNode child in node.children)
            {
                count += CountNodes(child);
            }
            return count;
        }

        /// <summary>
        /// Parses up to three dot-separated integer parts. A part that fails to parse keeps 0,
        /// along with every later part. For example, "1.2" gives (1, 2, 0), "1.x.3" gives (1, 0,
        /// 0), and a null string gives (0, 0, 0).
        /// </summary>
        public static Vector3Int ParseVersion(string version)
        {
            int major = 0;
            int minor = 0;
            int patch = 0;
            try
            {
                // Version like 1.0.4
                string[] parts = version.Split('.');
                major = int.Parse(parts[0]);
                minor = int.Parse(parts[1]);
                patch = int.Parse(parts[2]);
            }
            catch
            {
            }
            // Since any parse error ends in zeros, an unreadable version sorts below every real
            // version in IsVersionAtLeast.
            return new Vector3Int(major, minor, patch);
        }

        /// <summary>
        /// Compares versions part by part and returns whether versionA is greater than or equal to
        /// versionB. For example, (0, 0, 6) against (0, 0, 7) gives false, and (1, 0, 0) against
        /// (0, 0, 7) gives true, because the first parts differ.
        /// </summary>
        public static bool IsVersionAtLeast(Vector3Int versionA, Vector3Int versionB)
        {
            if (versionA.x != versionB.x) return versionA.x > versionB.x;
            if (versionA.y != versionB.y) return versionA.y > versionB.y;
            // Only the last part uses greater-or-equal, so equal versions count as at least each
            // other.
            return versionA.z >= versionB.z;
        }

        /// <summary>
        /// Returns the MD5 hash of the UTF-8 bytes of value, with each of its 16 bytes formatted
        /// using the string-table format and joined in order. CompactHash later takes fixed
        /// character ranges from this string.
        /// </summary>
        public static string HashToHex(string value)
        {
            using (MD5 md5 = MD5.Create())
            {
                // A null value throws from GetBytes.
                byte[] input = Encoding.UTF8.GetBytes(value);
                byte[] hash = md5.ComputeHash(input);

                // The builder comes from the shared pool, and the string is produced before the
                // builder goes back to the pool in the finally block.
                StringBuilder hex = stringBuilderPool.Rent();
                try
                {
                    for (int i = 0; i < hash.Length; i++)
                    {
                        hex.Append(hash[i].ToString(StringTable.Text276()));
                    }

                    return hex.ToString();
                }
                finally
                {
                    stringBuilderPool.Return(hex);
                }
            }
        }

        /// <summary>
        /// The first caller's thread becomes the only one allowed. Any later call from a different
        /// thread logs an error and throws. Nothing ever resets the recorded thread.
        /// </summary>
        public static void EnsureSingleThread()
        {
            int currentThreadId = Thread.CurrentThread.ManagedThreadId;
            if (mainThreadId.HasValue)
            {
                // After mainThreadId is set, calls from other threads are errors
                if (currentThreadId != mainThreadId.Value)
                {
                    Debug.LogError(StringTable.Text277());
                    throw new InvalidOperationException(StringTable.Text277());
                }
            }
            else
            {
                // The check and the assignment are not atomic, so two threads calling for the
                // first time together can both pass.
                mainThreadId = currentThreadId;
            }
        }

        /// <summary>
        /// For example, a budget of 2 gives 2.4, and a budget of 0.3 gives 0.36, which is raised to
        /// 0.5.
        /// </summary>
        public static void SetFrameBudget(float budget)
        {
            frameBudget = Mathf.Max(budget * BudgetScale, MinBudget);
        }

        /// <summary>
        /// Returns the last value computed by SetFrameBudget, or 3 if it has never been called.
        /// </summary>
        public static float GetFrameBudget()
        {
            return frameBudget;
        }

        /// <summary>
        /// Joins five fixed character ranges of the hash into a 16-character key: 0 to 3, 6 to 7,
        /// 10 to 13, 18 to 21 and 24 to 25. The input must be at least 26 characters long, or
        /// Append throws.
        /// </summary>
        internal static string CompactHash(string hash)
        {
            StringBuilder cacheKeySb = stringBuilderPool.Rent();
            try
            {
                // Each call appends count characters starting at the given index. For example, the
                // first call copies characters 0, 1, 2 and 3.
                cacheKeySb.Append(hash, 0, 4);
                cacheKeySb.Append(hash, 6, 2);
                cacheKeySb.Append(hash, 10, 4);
                cacheKeySb.Append(hash, 18, 4);
                cacheKeySb.Append(hash, 24, 2);

                return cacheKeySb.ToString();
            }
            finally
            {
                stringBuilderPool.Return(cacheKeySb);
            }
        }

        /// <summary>
        /// Inputs kept for a deferred face mesh build. HasRenderers selects the shape: when it is
        /// true, Renderers is used; otherwise ModelBytes and IsCompressed are used. FaceTextures
        /// and FaceMaterials are used in both cases.
        /// </summary>
        internal class FaceMeshContext
        {
            /// <summary>
            /// Raw, possibly compressed, GLB bytes of the face mesh view. They are only read when
            /// HasRenderers is false.
            /// </summary>
            public byte[] ModelBytes;
            public bool IsCompressed;
            public byte[][] FaceTextures;
            public VrmGltfParser.FaceMeshMaterial[] FaceMaterials;
            /// <summary>
            /// When true, ApplyFaceMeshAsync reuses Renderers and ignores ModelBytes.
            /// </summary>
            public bool HasRenderers;
            public SkinnedMeshRenderer[] Renderers;
        }

        /// <summary>
        /// Result of a face mesh build. Renderers holds the face renderers, and BlendShapeCount is
        /// the total number of blend shapes across their meshes.
        /// </summary>
        internal class LoadedModel
        {
            /// <summary>
            /// Null when existing model renderers were reused. Otherwise it is the parent object
            /// created for the imported face mesh.
            /// </summary>
            public GameObject Root;
            public SkinnedMeshRenderer[] Renderers;
            public int BlendShapeCount;
        }

        /// <summary>
        /// Result of LoadModelAsync. It is filled in the order of the loading steps, so an early
        /// return leaves the later fields at their default values.
        /// </summary>
        internal struct ModelData
        {
            /// <summary>
            /// Null when loading stopped early or when building the node tree failed.
            /// </summary>
            public StreamedNode RootNode;
            public FileHeader Header;
            public List<ResourceHandle> BufferViews;
            public Dictionary<string, ResourceHandle> BufferViewsByName;
            public Dictionary<string, GeometryData> TextureSources;
            public Dictionary<string, MeshLoader> MeshSources;
            public Dictionary<string, XrgcMaterial> Materials;
            public Dictionary<string, List<MaterialBinding>> MaterialBindings;
            public Dictionary<string, MatrixLoader> MatrixSources;
            public VrmGltfParser.VrmData Vrm;
            public Transform[] Bones;
            public AnimationData Animation;
            public LoadedModel FaceMeshResult;
            public FaceMeshContext FaceMeshInput;
        }
    }
}
