/*
 * Applies VRM expression weights to an avatar and switches renderer layers for first-person views.
 * VrmExpressionController first asks UniVrmBridgeRegistry for a bridge. When that bridge reports
 * itself initialised, every set, get and reset goes to it. Otherwise the controller builds its own
 * name-to-weight table, a glTF-node-to-SkinnedMeshRenderer cache, a list of blend-shape renderers
 * and per-material snapshots, and turns each weight into blend-shape weights, colour lerps and UV
 * scale/offset changes; UseFallbackPath and RestoreBridgePath switch paths later.
 * VrmFirstPersonController records renderers under each first-person mesh annotation in
 * Initialize, moves them to caller-given layers and edits a camera's culling mask in Setup, and
 * restores the recorded layers in Teardown or OnDestroy.
 */
using System.Collections.Generic;
using System.Linq;
using Strings;
using UnityEngine;

namespace Valsafen
{
    /// <summary>
    /// VRM Expression (表情) のモーフ/マテリアル色/テクスチャ変換を適用するためのコントローラ.
    ///
    ///   優先経路は Bridge (IUniVrmExpressionBridge)。Bridge が利用不能な時は本クラスの
    ///   native 経路 (Dictionary{string,float} + skinnedMeshRenderer.SetBlendShapeWeight
    ///   ループ等) に fallback する。
    /// </summary>
    public class VrmExpressionController : MonoBehaviour
    {
        /// <summary>
        /// Source of expressions, glTF-indexed bones and expression renderers; when it is null, the
        /// fallback lookups below find nothing.
        /// </summary>
        private VrmInstance vrmInstance;
        /// <summary>
        /// Current weight per expression name on the fallback path, each in 0..1. Preset entries
        /// use the preset dictionary's keys unchanged, while custom entries use the lower-cased
        /// custom name. Because SetExpression and GetExpression match names exactly, a custom
        /// expression must be addressed in lower case. Membership here decides which names
        /// SetExpression accepts.
        /// </summary>
        private Dictionary<string, float> expressionWeights;
        /// <summary>
        /// Holds only custom expressions, keyed like expressionWeights; presets are read straight
        /// from vrmInstance.Expressions.preset each time a weight is applied.
        /// </summary>
        private Dictionary<string, VrmGltfParser.VrmExpressionPreset> expressionPresets;
        /// <summary>
        /// Maps a glTF node index named by a morph target bind to its renderer. A null value
        /// records that the node was looked up but has no usable blend shapes, which sends
        /// ApplyMorphTargetBind to fallbackSkinnedMeshRenderers instead.
        /// </summary>
        private Dictionary<int, SkinnedMeshRenderer> expressionSmrCache;
        /// <summary>
        /// Renderers whose mesh has at least one blend shape, gathered by CacheRenderers;
        /// ApplyMorphTargetBind uses them when a node has no usable cached renderer.
        /// </summary>
        private List<SkinnedMeshRenderer> fallbackSkinnedMeshRenderers;
        private bool isInitialized;

        // ─── Bridge path ───
        private bool _useUniVrmBridge;
        /// <summary>
        /// Kept even while the fallback path is active, so RestoreBridgePath can switch back to it
        /// without creating a new bridge.
        /// </summary>
        private IUniVrmExpressionBridge _bridge;

        /// <summary>
        /// Root passed to Initialize, or null when the renderer-array overload is used; with null,
        /// SetExpression never re-scans renderers.
        /// </summary>
        private Transform cachedGeometryRoot;
        /// <summary>
        /// Set only by the array overload of Initialize; CacheRenderers and CacheMaterials read it
        /// when no root is present.
        /// </summary>
        private SkinnedMeshRenderer[] givenSkinnedMeshRenderers;
        /// <summary>
        /// Materials keyed by the integer parsed from their name in CacheMaterials; the material
        /// index in each colour or texture bind is looked up here.
        /// </summary>
        private Dictionary<int, Material> cachedMaterials;
        /// <summary>
        /// Colours, UV scales and offsets captured when materials are cached. Binds always blend
        /// from these snapshots rather than from the material's current value, so applying the same
        /// weight twice gives the same result and weights do not accumulate.
        /// </summary>
        private Dictionary<int, Color> cachedBaseColors;
        private Dictionary<int, Color> cachedEmissionColors;
        private Dictionary<int, Vector2> cachedUvScales;
        private Dictionary<int, Vector2> cachedUvOffsets;

        public bool IsInitialized
        {
            get => isInitialized;
            private set => isInitialized = value;
        }

        /// <summary>
        /// 現在 Bridge を使用しているか。
        /// false の場合は native fallback 経路で動作中。
        /// </summary>
        public bool IsUsingUniVrm => _useUniVrmBridge;

        /// <summary>
        /// Exposes the fallback table only; SetExpression does not update it while the bridge path
        /// is active.
        /// </summary>
        public IReadOnlyDictionary<string, float> ExpressionWeights => expressionWeights;

        /// <summary>
        /// geometryRoot から注入を受け取る版。
        /// 優先: Bridge を試行 → 使えれば hot path を bridge に切り替え。
        /// fallback: native 経路 (Dictionary/SMR cache) を使用。
        /// </summary>
        public void Initialize(VrmInstance vrmInstance, Transform geometryRoot)
        {
            this.vrmInstance = vrmInstance;
            cachedGeometryRoot = geometryRoot;
            // Every call rebuilds the weight, custom-preset, renderer-list and SMR tables from
            // scratch, so calling Initialize again discards earlier fallback weights.
            expressionWeights = new Dictionary<string, float>();
            expressionPresets = new Dictionary<string, VrmGltfParser.VrmExpressionPreset>();
            fallbackSkinnedMeshRenderers = new List<SkinnedMeshRenderer>();
            expressionSmrCache = new Dictionary<int, SkinnedMeshRenderer>();
            // The bridge flag is cleared before any early return, so a re-initialisation that
            // fails never leaves calls routed to an earlier bridge.
            _useUniVrmBridge = false;

            // Null or non-VRM input returns here with empty tables; this path does not set
            // IsInitialized.
            if (vrmInstance == null || !vrmInstance.IsVrm)
            {
                return;
            }

            // ━━━ Bridge 経路 ━━━
            _bridge = UniVrmBridgeRegistry.CreateExpressionBridge(vrmInstance, this);
            // The bridge path is chosen only if the registry returned a bridge that reports itself
            // initialised. In that case the fallback tables stay empty until UseFallbackPath fills
            // them.
            if (_bridge != null && _bridge.IsInitialized)
            {
                _useUniVrmBridge = true;
                IsInitialized = true;
                return;
            }

            // ━━━ Fallback: native 経路 ━━━
            Debug.LogWarning(StringTable.Text393());

            // Every preset starts at weight 0 under its dictionary key; custom expressions without
            // a name are skipped below.
            VrmGltfParser.VrmExpressions expressions = vrmInstance.Expressions;
            if (expressions?.preset != null)
            {
                foreach (var kvp in expressions.preset)
                {
                    expressionWeights[kvp.Key] = 0f;
                }
            }

            if (expressions?.custom != null)
            {
                foreach (VrmGltfParser.VrmExpressionPreset custom in expressions.custom)
                {
                    if (string.IsNullOrEmpty(custom?.name))
                    {
                        continue;
                    }

                    // Keys are lower-cased with the invariant culture, so a custom named Wink is
                    // stored as wink. If two customs lower-case to the same key, the later one
                    // replaces the earlier in expressionPresets.
                    string key = custom.name.ToLowerInvariant();
                    expressionWeights[key] = 0f;
                    expressionPresets[key] = custom;
                }
            }

            // The SMR cache is built before CacheRenderers because RefreshExpressionSmrByIndex
            // only revisits nodes already in it. All weights are still 0 here, so the re-apply
            // step inside CacheRenderers writes nothing before the material snapshots are taken.
            EnsureExpressionSmrCache(expressions);
            CacheRenderers(geometryRoot);
            CacheMaterials(geometryRoot);
            // Set on the fallback path even if no expression or renderer was found, so later calls
            // proceed and simply find nothing to change.
            IsInitialized = true;
        }

        /// <summary>
        /// A later call to the Transform overload keeps this array, but a non-null root takes
        /// precedence over it in both renderer and material caching.
        /// </summary>
        public void Initialize(VrmInstance vrmInstance, SkinnedMeshRenderer[] skinnedMeshRenderers)
        {
            // With a null root, the fallback renderer and material caches are built from this array.
            givenSkinnedMeshRenderers = skinnedMeshRenderers;
            Initialize(vrmInstance, (Transform)null);
        }

        /// <summary>
        /// Clamps the weight to 0..1 before either path, so 1.7 becomes 1 and -0.2 becomes 0. On
        /// the fallback path the stored weight is updated before the binds are applied, and unknown
        /// names only log a warning.
        /// </summary>
        public void SetExpression(string expressionName, float weight)
        {
            if (!IsInitialized)
            {
                return;
            }

            weight = Mathf.Clamp01(weight);

            // 優先: Bridge 経路
            if (_useUniVrmBridge && _bridge != null)
            {
                _bridge.SetExpression(expressionName, weight);
                return;
            }

            // ── fallback: Renderer 構成が変わっていれば再キャッシュする ──
            if (cachedGeometryRoot != null && NeedsRendererRefresh())
            {
                // CacheRenderers also re-applies every non-zero stored weight, so newly found
                // renderers show the current expressions before this call's weight is applied.
                CacheRenderers(cachedGeometryRoot);
            }

            // Names not already in the table, including preset keys given in another case, are
            // reported and not added.
            if (expressionWeights.ContainsKey(expressionName))
            {
                expressionWeights[expressionName] = weight;
                ApplyExpressionToSkinnedMeshRenderers(expressionName, weight);
            }
            else
            {
                Debug.LogWarning(StringTable.Text394() + expressionName + StringTable.Text395());
            }
        }

        /// <summary>
        /// On the bridge path the bridge's value is returned as is; on the fallback path, unknown
        /// names or an uninitialised controller give 0.
        /// </summary>
        public float GetExpression(string expressionName)
        {
            // 優先: Bridge 経路
            if (_useUniVrmBridge && _bridge != null)
            {
                return _bridge.GetExpression(expressionName);
            }

            if (!IsInitialized || !expressionWeights.ContainsKey(expressionName))
            {
                return 0f;
            }

            return expressionWeights[expressionName];
        }

        public void ResetAllExpressions()
        {
            if (_useUniVrmBridge && _bridge != null)
            {
                _bridge.ResetAll();
                return;
            }

            if (!IsInitialized)
            {
                return;
            }

            // Keys are copied first because assigning values while enumerating the dictionary
            // itself would invalidate the enumerator. Applying 0 sets morphs to 0, colours back to
            // their cached base, and UV scale and offset back to their cached values.
            List<string> keys = new List<string>(expressionWeights.Keys);
            foreach (string key in keys)
            {
                expressionWeights[key] = 0f;
                ApplyExpressionToSkinnedMeshRenderers(key, 0f);
            }
        }

        /// <summary>
        /// Each named setter forwards a fixed table string to SetExpression; on the fallback path
        /// it takes effect only when that string is an existing key, and otherwise logs the same
        /// warning as any unknown name.
        /// </summary>
        public void SetHappy(float weight) => SetExpression(StringTable.Text396(), weight);
        public void SetAngry(float weight) => SetExpression(StringTable.Text397(), weight);
        public void SetSad(float weight) => SetExpression(StringTable.Text398(), weight);
        public void SetRelaxed(float weight) => SetExpression(StringTable.Text399(), weight);
        public void SetSurprised(float weight) => SetExpression(StringTable.Text400(), weight);
        public void SetNeutral(float weight) => SetExpression(StringTable.Text401(), weight);
        public void SetBlink(float weight) => SetExpression(StringTable.Text402(), weight);
        public void SetBlinkLeft(float weight) => SetExpression(StringTable.Text403(), weight);
        public void SetBlinkRight(float weight) => SetExpression(StringTable.Text404(), weight);
        public void SetAa(float weight) => SetExpression(StringTable.Text405(), weight);
        public void SetIh(float weight) => SetExpression(StringTable.Text406(), weight);
        public void SetOu(float weight) => SetExpression(StringTable.Text407(), weight);
        public void SetEe(float weight) => SetExpression(StringTable.Text408(), weight);
        public void SetOh(float weight) => SetExpression(StringTable.Text409(), weight);
        public void SetLookUp(float weight) => SetExpression(StringTable.Text410(), weight);
        public void SetLookDown(float weight) => SetExpression(StringTable.Text411(), weight);
        public void SetLookLeft(float weight) => SetExpression(StringTable.Text412(), weight);
        public void SetLookRight(float weight) => SetExpression(StringTable.Text413(), weight);

        /// <summary>
        /// An iterator, so the IsInitialized check runs at first enumeration rather than at call
        /// time; while the bridge is active the table may be empty.
        /// </summary>
        public IEnumerable<string> GetAvailableExpressions()
        {
            if (!IsInitialized)
            {
                yield break;
            }

            foreach (string name in expressionWeights.Keys)
            {
                yield return name;
            }
        }

        /// <summary>
        /// Bridge 経路を解除して native fallback 経路へ切り替える.
        /// fallback 経路の表情テーブルと SMR キャッシュを再構築する。
        /// </summary>
        public void UseFallbackPath()
        {
            // Only acts when leaving an active bridge; if the fallback path is already in use,
            // nothing is rebuilt.
            if (!_useUniVrmBridge)
            {
                return;
            }

            _useUniVrmBridge = false;

            // fallback 経路の状態を再初期化
            VrmGltfParser.VrmExpressions expressions = vrmInstance?.Expressions;
            // Unlike Initialize, existing entries keep their weights and only missing keys are
            // added, while custom presets are always refreshed.
            if (expressions?.preset != null)
            {
                foreach (var kvp in expressions.preset)
                {
                    if (!expressionWeights.ContainsKey(kvp.Key))
                    {
                        expressionWeights[kvp.Key] = 0f;
                    }
                }
            }
            if (expressions?.custom != null)
            {
                foreach (VrmGltfParser.VrmExpressionPreset custom in expressions.custom)
                {
                    if (string.IsNullOrEmpty(custom?.name))
                    {
                        continue;
                    }
                    string key = custom.name.ToLowerInvariant();
                    if (!expressionWeights.ContainsKey(key))
                    {
                        expressionWeights[key] = 0f;
                    }
                    expressionPresets[key] = custom;
                }
            }
            // When neither a geometry root nor renderers were given, only the SMR cache is rebuilt,
            // and morphs rely on it alone.
            EnsureExpressionSmrCache(expressions);
            // CacheRenderers ends by re-applying every non-zero weight, so weights kept in the
            // table show up on the renderers again.
            if (cachedGeometryRoot != null || givenSkinnedMeshRenderers != null)
            {
                CacheRenderers(cachedGeometryRoot);
            }
            // Runs even without a root or array, in which case it just leaves empty snapshot
            // tables.
            CacheMaterials(cachedGeometryRoot);
        }

        /// <summary>
        /// Bridge が初期化済みなら Bridge 経路を再有効化する.
        /// </summary>
        public void RestoreBridgePath()
        {
            // Fallback tables are left untouched; switching back does not copy fallback weights
            // into the bridge.
            if (_bridge != null && _bridge.IsInitialized)
            {
                _useUniVrmBridge = true;
            }
        }

        #region Private Methods

        /// <summary>
        /// Collects every glTF node referenced by a morph bind in presets and customs, then
        /// resolves each one. The lookup order is the instance's expression renderer, then a
        /// SkinnedMeshRenderer on the node's bone, then the first one among its children.
        /// Referenced nodes are overwritten, while nodes that are no longer referenced stay in the
        /// cache.
        /// </summary>
        private void EnsureExpressionSmrCache(VrmGltfParser.VrmExpressions expressions)
        {
            if (vrmInstance == null || expressions == null)
            {
                return;
            }

            // The set removes duplicates, so a node shared by several binds is resolved once.
            HashSet<int> targetGltfNodes = new HashSet<int>();
            CollectExpressionTargetGltfNodes(expressions.preset, targetGltfNodes);

            if (expressions.custom != null)
            {
                foreach (VrmGltfParser.VrmExpressionPreset custom in expressions.custom)
                {
                    if (custom?.morphTargetBinds == null)
                    {
                        continue;
                    }

                    foreach (VrmGltfParser.VrmMorphTargetBind bind in custom.morphTargetBinds)
                    {
                        if (bind?.node != null)
                        {
                            targetGltfNodes.Add(bind.node.gltfNode);
                        }
                    }
                }
            }

            foreach (int gltfNode in targetGltfNodes)
            {
                SkinnedMeshRenderer smr = vrmInstance.GetExpressionSmr(gltfNode);
                if (smr == null)
                {
                    Transform boneTransform = vrmInstance.GetBoneByGltfIndex(gltfNode);
                    if (boneTransform != null)
                    {
                        smr = boneTransform.GetComponent<SkinnedMeshRenderer>();
                        if (smr == null)
                        {
                            smr = boneTransform.GetComponentInChildren<SkinnedMeshRenderer>();
                        }
                    }
                }
                // A renderer without a mesh or blend shapes is stored as null rather than skipped,
                // marking the node as looked up but unusable.
                if (smr != null && smr.sharedMesh != null && smr.sharedMesh.blendShapeCount > 0)
                {
                    expressionSmrCache[gltfNode] = smr;
                }
                else
                {
                    expressionSmrCache[gltfNode] = null;
                }
            }
        }

        /// <summary>
        /// Fills the set from the preset dictionary, skipping null presets, null bind arrays and
        /// binds without a node.
        /// </summary>
        private static void CollectExpressionTargetGltfNodes(Dictionary<string, VrmGltfParser.VrmExpressionPreset> presets, HashSet<int> targetGltfNodes)
        {
            if (presets == null)
            {
                return;
            }

            foreach (var kvp in presets)
            {
                if (kvp.Value?.morphTargetBinds == null)
                {
                    continue;
                }

                foreach (VrmGltfParser.VrmMorphTargetBind bind in kvp.Value.morphTargetBinds)
                {
                    if (bind?.node != null)
                    {
                        targetGltfNodes.Add(bind.node.gltfNode);
                    }
                }
            }
        }

        /// <summary>
        /// Compares the number of blend-shape renderers under the root, inactive ones included,
        /// with the cached list; for example, 3 cached and 4 found returns true. Any destroyed or
        /// mesh-less cached renderer also forces a refresh.
        /// </summary>
        private bool NeedsRendererRefresh()
        {
            if (fallbackSkinnedMeshRenderers == null)
            {
                return true;
            }

            // The null-conditional chain makes a missing renderer or mesh compare as false, so it
            // is not counted.
            int count = cachedGeometryRoot != null
                ? cachedGeometryRoot
                    .GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Count(r => r?.sharedMesh?.blendShapeCount > 0)
                : 0;

            if (count != fallbackSkinnedMeshRenderers.Count)
            {
                return true;
            }

            foreach (SkinnedMeshRenderer r in fallbackSkinnedMeshRenderers)
            {
                if (r == null || r.sharedMesh == null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Always replaces the list, so with neither root nor array it ends empty. A root wins over
        /// the given array, and inactive children are included. After the rebuild, unusable SMR
        /// cache entries are resolved again and every non-zero weight is re-applied.
        /// </summary>
        private void CacheRenderers(Transform root)
        {
            // BlendShape を持つ SkinnedMeshRenderer のみ。
            fallbackSkinnedMeshRenderers = new List<SkinnedMeshRenderer>();
            if (root == null && givenSkinnedMeshRenderers == null)
            {
                return;
            }

            var renderers = root != null ? root.GetComponentsInChildren<SkinnedMeshRenderer>(true) : givenSkinnedMeshRenderers;
            foreach (var r in renderers)
            {
                if (r != null && r.sharedMesh != null && r.sharedMesh.blendShapeCount > 0)
                {
                    fallbackSkinnedMeshRenderers.Add(r);
                }
            }

            RefreshExpressionSmrByIndex();
            ReapplyAllExpressionsToRenderers();
        }

        /// <summary>
        /// Only entries whose renderer is null, destroyed or without blend shapes are resolved
        /// again, with the same lookup order as EnsureExpressionSmrCache. Valid entries are kept,
        /// and a failed lookup leaves the old value.
        /// </summary>
        private void RefreshExpressionSmrByIndex()
        {
            if (expressionSmrCache == null || expressionSmrCache.Count == 0)
            {
                return;
            }

            // Keys are copied because the loop writes into the same dictionary.
            foreach (int gltfNode in new System.Collections.Generic.List<int>(expressionSmrCache.Keys))
            {
                SkinnedMeshRenderer current = expressionSmrCache[gltfNode];
                if (current != null && current.sharedMesh != null && current.sharedMesh.blendShapeCount > 0)
                {
                    continue;
                }

                SkinnedMeshRenderer smr = vrmInstance?.GetExpressionSmr(gltfNode);
                if (smr == null)
                {
                    Transform boneTransform = vrmInstance?.GetBoneByGltfIndex(gltfNode);
                    if (boneTransform != null)
                    {
                        smr = boneTransform.GetComponent<SkinnedMeshRenderer>();
                        if (smr == null)
                        {
                            smr = boneTransform.GetComponentInChildren<SkinnedMeshRenderer>();
                        }
                    }
                }
                if (smr != null && smr.sharedMesh != null && smr.sharedMesh.blendShapeCount > 0)
                {
                    expressionSmrCache[gltfNode] = smr;
                }
            }
        }

        /// <summary>
        /// Skips weights equal to 0, so only active expressions are pushed to newly cached
        /// renderers.
        /// </summary>
        private void ReapplyAllExpressionsToRenderers()
        {
            if (expressionWeights == null)
            {
                return;
            }

            foreach (var kvp in expressionWeights)
            {
                if (kvp.Value == 0f)
                {
                    continue;
                }

                ApplyExpressionToSkinnedMeshRenderers(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Looks the name up in the model's preset dictionary first and in the custom table only if
        /// that fails, so a preset key hides a custom of the same name. Unknown names return
        /// silently. Morph, colour and UV binds are then applied in that order with the same
        /// effective weight.
        /// </summary>
        private void ApplyExpressionToSkinnedMeshRenderers(string expressionName, float weight)
        {
            VrmGltfParser.VrmExpressionPreset targetExpression = null;
            if (vrmInstance?.Expressions?.preset == null ||
                !vrmInstance.Expressions.preset.TryGetValue(expressionName, out targetExpression))
            {
                if (expressionPresets != null)
                {
                    expressionPresets.TryGetValue(expressionName, out targetExpression);
                }
            }

            if (targetExpression == null)
            {
                return;
            }

            // VRM 1.0 isBinary: a weight above 0.5 counts as 1, any other as 0.
            if (targetExpression.isBinary)
            {
                // For example, 0.5 gives 0 and 0.51 gives 1.
                weight = weight > 0.5f ? 1f : 0f;
            }

            if (targetExpression.morphTargetBinds != null)
            {
                foreach (VrmGltfParser.VrmMorphTargetBind bind in targetExpression.morphTargetBinds)
                {
                    ApplyMorphTargetBind(bind, weight);
                }
            }

            if (targetExpression.materialColorBinds != null)
            {
                foreach (VrmGltfParser.VrmMaterialColorBind bind in targetExpression.materialColorBinds)
                {
                    ApplyMaterialColorBind(bind, weight);
                }
            }

            if (targetExpression.textureTransformBinds != null)
            {
                foreach (VrmGltfParser.VrmTextureTransformBind bind in targetExpression.textureTransformBinds)
                {
                    ApplyTextureTransformBind(bind, weight);
                }
            }
        }

        private void ApplyMorphTargetBind(VrmGltfParser.VrmMorphTargetBind bind, float weight)
        {
            if (bind?.node == null)
            {
                return;
            }

            int blendShapeIndex = bind.targetIndex;
            // Negative target indices are ignored; an index past a renderer's blend shape count is
            // checked per renderer below.
            if (blendShapeIndex < 0)
            {
                return;
            }

            // Unity blend-shape weights run 0..100, so an expression weight of 0.6 with a bind
            // weight of 0.5 gives 0.6 * 0.5 * 100 = 30.
            float unityWeight = weight * bind.weight * 100f;

            // gltfNode キーで cache 済みの SMR があればそれを優先。
            // null が入っていたら (BlendShape なし) fallback 経路へ進む。
            if (expressionSmrCache != null && expressionSmrCache.TryGetValue(bind.node.gltfNode, out SkinnedMeshRenderer cachedSmr))
            {
                if (cachedSmr != null && cachedSmr.sharedMesh != null && blendShapeIndex < cachedSmr.sharedMesh.blendShapeCount)
                {
                    cachedSmr.SetBlendShapeWeight(blendShapeIndex, unityWeight);
                    return;
                }
                else if (cachedSmr != null)
                {
                    // cache 済み SMR に該当 index が無い場合は適用しない
                    return;
                }
            }

            // fallback: 該当 index を持つ最初の SMR に適用
            if (fallbackSkinnedMeshRenderers == null)
            {
                return;
            }

            // Reached when the node is absent from the cache or cached as null. At most one
            // renderer is written: the first in list order whose mesh has more blend shapes than
            // the index.
            foreach (SkinnedMeshRenderer smr in fallbackSkinnedMeshRenderers)
            {
                if (smr == null || smr.sharedMesh == null)
                {
                    continue;
                }
                if (blendShapeIndex >= smr.sharedMesh.blendShapeCount)
                {
                    continue;
                }
                smr.SetBlendShapeWeight(blendShapeIndex, unityWeight);
                break;
            }
        }

        /// <summary>
        /// Each material is visited once even when shared by several renderers. Only materials
        /// whose name begins with the table prefix, and whose name from the fifth character on
        /// parses as an integer, are cached under that integer. A later material with the same
        /// integer overwrites the earlier one.
        /// </summary>
        private void CacheMaterials(Transform root)
        {
            cachedMaterials = new Dictionary<int, Material>();
            cachedBaseColors = new Dictionary<int, Color>();
            cachedEmissionColors = new Dictionary<int, Color>();
            cachedUvScales = new Dictionary<int, Vector2>();
            cachedUvOffsets = new Dictionary<int, Vector2>();

            if (root == null && givenSkinnedMeshRenderers == null)
            {
                return;
            }

            // With a root, every Renderer type under it is scanned, not only skinned ones; the
            // given array is used as Renderer[] through array covariance.
            Renderer[] renderers = root != null ? root.GetComponentsInChildren<Renderer>(true) : givenSkinnedMeshRenderers;
            HashSet<Material> processedMats = new HashSet<Material>();

            foreach (Renderer r in renderers)
            {
                if (r == null)
                {
                    continue;
                }

                foreach (Material mat in r.sharedMaterials)
                {
                    if (mat == null || processedMats.Contains(mat))
                    {
                        continue;
                    }

                    processedMats.Add(mat);

                    string matName = mat.name;
                    if (matName.StartsWith(StringTable.Text414()) && int.TryParse(matName.Substring(4), out int matIndex))
                    {
                        cachedMaterials[matIndex] = mat;
                        CacheMaterialProperties(matIndex, mat);
                    }
                }
            }
        }

        /// <summary>
        /// Base colour is read from the first of two table properties the material has, emission
        /// from one property, and UV scale and offset from the first of two texture properties. A
        /// property the material lacks leaves no entry, and binds then start from white, a scale of
        /// one or an offset of zero.
        /// </summary>
        private void CacheMaterialProperties(int matIndex, Material mat)
        {
            if (mat.HasProperty(StringTable.Text415()))
            {
                cachedBaseColors[matIndex] = mat.GetColor(StringTable.Text415());
            }
            else if (mat.HasProperty(StringTable.Text160()))
            {
                cachedBaseColors[matIndex] = mat.GetColor(StringTable.Text160());
            }

            if (mat.HasProperty(StringTable.Text178()))
            {
                cachedEmissionColors[matIndex] = mat.GetColor(StringTable.Text178());
            }

            if (mat.HasProperty(StringTable.Text162()))
            {
                cachedUvScales[matIndex] = mat.GetTextureScale(StringTable.Text162());
                cachedUvOffsets[matIndex] = mat.GetTextureOffset(StringTable.Text162());
            }
            else if (mat.HasProperty(StringTable.Text416()))
            {
                cachedUvScales[matIndex] = mat.GetTextureScale(StringTable.Text416());
                cachedUvOffsets[matIndex] = mat.GetTextureOffset(StringTable.Text416());
            }
        }

        /// <summary>
        /// Maps two VRM colour type strings to Unity property names; ApplyMaterialColorBind uses
        /// any other type as a property name directly.
        /// </summary>
        private static readonly Dictionary<string, string> VrmColorTypeToUnityProperty = new Dictionary<string, string>
        {
            { StringTable.Text417(), StringTable.Text415() },
            { StringTable.Text418(), StringTable.Text178() }
        };

        private void ApplyMaterialColorBind(VrmGltfParser.VrmMaterialColorBind bind, float weight)
        {
            // Four components are required to build an RGBA colour, and a type to map.
            if (bind == null || bind.type == null || bind.targetValue == null || bind.targetValue.Length < 4 || cachedMaterials == null)
            {
                return;
            }

            // Binds naming a material index that CacheMaterials did not find are ignored.
            if (!cachedMaterials.TryGetValue(bind.material, out Material mat))
            {
                return;
            }

            Color targetColor = new Color(bind.targetValue[0], bind.targetValue[1], bind.targetValue[2], bind.targetValue[3]);

            string unityProperty;
            if (!VrmColorTypeToUnityProperty.TryGetValue(bind.type, out unityProperty))
            {
                unityProperty = bind.type;
            }

            // If the mapped property is missing, only the base-colour mapping gets a second try,
            // with the alternate property CacheMaterialProperties also reads; any other missing
            // property skips the bind.
            if (!mat.HasProperty(unityProperty))
            {
                if (unityProperty == StringTable.Text415() && mat.HasProperty(StringTable.Text160()))
                {
                    unityProperty = StringTable.Text160();
                }
                else
                {
                    return;
                }
            }

            // The start colour is the cached original for the two mapped types and white
            // otherwise. For example, base (1,1,1,1), target (1,0,0,1) and weight 0.5 give
            // (1,0.5,0.5,1). Several binds on the same material property do not mix: the last one
            // applied wins.
            Color baseColor = Color.white;
            if (bind.type == StringTable.Text417() &&
                cachedBaseColors.TryGetValue(bind.material, out Color cachedBase))
            {
                baseColor = cachedBase;
            }
            else if (bind.type == StringTable.Text418() &&
                     cachedEmissionColors.TryGetValue(bind.material, out Color cachedEmission))
            {
                baseColor = cachedEmission;
            }

            Color resultColor = Color.Lerp(baseColor, targetColor, weight);
            mat.SetColor(unityProperty, resultColor);
        }

        private void ApplyTextureTransformBind(VrmGltfParser.VrmTextureTransformBind bind, float weight)
        {
            if (bind == null || cachedMaterials == null)
            {
                return;
            }

            if (!cachedMaterials.TryGetValue(bind.material, out Material mat))
            {
                return;
            }

            // Uses the same property preference as CacheMaterialProperties, so the snapshot and
            // the property written here match.
            string texProperty = mat.HasProperty(StringTable.Text162()) ? StringTable.Text162()
                               : mat.HasProperty(StringTable.Text416()) ? StringTable.Text416()
                               : null;

            if (texProperty == null)
            {
                return;
            }

            Vector2 baseScale = cachedUvScales.TryGetValue(bind.material, out Vector2 cachedScale) ? cachedScale : Vector2.one;
            Vector2 baseOffset = cachedUvOffsets.TryGetValue(bind.material, out Vector2 cachedOffset) ? cachedOffset : Vector2.zero;

            // Scale or offset arrays that are null or shorter than 2 count as identity: a scale of
            // one and an offset of zero.
            Vector2 targetScale = bind.scale != null && bind.scale.Length >= 2
                ? new Vector2(bind.scale[0], bind.scale[1])
                : Vector2.one;

            Vector2 targetOffset = bind.offset != null && bind.offset.Length >= 2
                ? new Vector2(bind.offset[0], bind.offset[1])
                : Vector2.zero;

            // Scale blends from the cached scale toward the target, while the offset is added on
            // top of the cached offset. For example, base scale (1,1), target (2,2) and weight 0.5
            // give (1.5,1.5), and base offset (0,0) with target (0.2,0) gives (0.1,0).
            Vector2 resultScale = Vector2.Lerp(baseScale, targetScale, weight);
            Vector2 resultOffset = baseOffset + (targetOffset * weight);

            mat.SetTextureScale(texProperty, resultScale);
            mat.SetTextureOffset(texProperty, resultOffset);
        }

        #endregion
    }

    /// <summary>
    /// VRM 0.x の firstPerson メタ情報に従い、Renderer の Unity レイヤを切り替えるコントローラ.
    /// <para>
    /// 設計指針:
    /// <list type="bullet">
    ///   <item><see cref="Renderer"/> 配下だけをレイヤ切替の対象とする。</item>
    ///   <item>カメラ側は <see cref="Camera.cullingMask"/> の bit clear/set のみで切り替える。</item>
    ///   <item>first と third の専用 Unity layer を呼出側から受け取る。</item>
    /// </list>
    /// </para>
    /// </summary>
    public class VrmFirstPersonController : MonoBehaviour
    {
        /// <summary>
        /// Holds one entry per renderer found under each annotated node; a renderer under two
        /// annotated nodes gets two entries, and the later one is applied last in Setup.
        /// </summary>
        private readonly System.Collections.Generic.List<RendererEntry> firstPersonRenderers = new System.Collections.Generic.List<RendererEntry>();
        private VrmInstance vrmInstance;
        private bool isInitialized;
        /// <summary>
        /// Set by Setup and cleared by Teardown, so layers are restored at most once per Setup.
        /// </summary>
        private bool isSetUp;
        private int firstPersonLayer = -1;
        private int thirdPersonLayer = -1;

        public bool IsInitialized
        {
            get => isInitialized;
            private set => isInitialized = value;
        }

        /// <summary>
        /// VrmInstance の <c>firstPerson.meshAnnotations</c> を Renderer に bind する.
        /// bone が見つからない annotation は skip する。
        /// </summary>
        public void Initialize(VrmInstance vrmInstance)
        {
            this.vrmInstance = vrmInstance;
            if (vrmInstance == null || !vrmInstance.IsVrm)
            {
                return;
            }

            VrmGltfParser.VrmFirstPerson firstPerson = vrmInstance.FirstPerson;
            if (firstPerson?.meshAnnotations == null || firstPerson.meshAnnotations.Length == 0)
            {
                return;
            }

            foreach (VrmGltfParser.VrmFirstPersonMeshAnnotation annotation in firstPerson.meshAnnotations)
            {
                Transform bone = vrmInstance.GetBoneByGltfIndex(annotation.node);
                if (bone == null)
                {
                    continue;
                }

                Renderer[] renderers = bone.GetComponentsInChildren<Renderer>(true);
                // The type is parsed once per annotation and shared by every renderer under that
                // node.
                VrmFirstPersonType type = ParseType(annotation.type);

                foreach (Renderer r in renderers)
                {
                    if (r == null)
                    {
                        continue;
                    }

                    firstPersonRenderers.Add(new RendererEntry
                    {
                        renderer = r,
                        firstPersonType = type,
                        originalLayer = r.gameObject.layer,
                    });
                }
            }

            IsInitialized = firstPersonRenderers.Count > 0;
        }

        /// <summary>
        /// 各 Renderer を指定レイヤへ移し、FirstPerson <see cref="Camera"/> の <see cref="Camera.cullingMask"/> を
        /// `bit OR / bit ANDNOT` で更新する。
        /// </summary>
        /// <param name="firstPersonCamera">一人称カメラ.</param>
        /// <param name="firstPersonLayer">一人称専用レイヤ.</param>
        /// <param name="thirdPersonLayer">三人称専用レイヤ.</param>
        public void Setup(Camera firstPersonCamera, int firstPersonLayer, int thirdPersonLayer)
        {
            // Nothing happens, not even a mask change, unless Initialize recorded renderers; Auto
            // and Both entries keep their layer below.
            if (!IsInitialized)
            {
                return;
            }

            this.firstPersonLayer = firstPersonLayer;
            this.thirdPersonLayer = thirdPersonLayer;

            foreach (RendererEntry entry in firstPersonRenderers)
            {
                if (entry.renderer == null)
                {
                    continue;
                }
                switch (entry.firstPersonType)
                {
                    case VrmFirstPersonType.Auto:
                    case VrmFirstPersonType.Both:
                        // layer は元のまま (両カメラから可視)
                        break;
                    case VrmFirstPersonType.FirstPersonOnly:
                        entry.renderer.gameObject.layer = firstPersonLayer;
                        break;
                    case VrmFirstPersonType.ThirdPersonOnly:
                        entry.renderer.gameObject.layer = thirdPersonLayer;
                        break;
                }
            }

            // FirstPerson カメラから: third only を外し first only を加える。
            firstPersonCamera.cullingMask &= ~(1 << thirdPersonLayer);
            firstPersonCamera.cullingMask |= (1 << firstPersonLayer);

            isSetUp = true;
        }

        /// <summary>
        /// Layer を元に戻す。cullingMask には触れない。
        /// </summary>
        public void Teardown()
        {
            if (!isSetUp)
            {
                return;
            }

            foreach (RendererEntry entry in firstPersonRenderers)
            {
                if (entry.renderer != null)
                {
                    entry.renderer.gameObject.layer = entry.originalLayer;
                }
            }

            isSetUp = false;
        }

        /// <summary>
        /// Destroying the component restores the moved renderers to their recorded layers.
        /// </summary>
        private void OnDestroy()
        {
            Teardown();
        }

        /// <summary>
        /// Compares the lower-cased type with three table strings; null, empty or unmatched input
        /// becomes Auto, which Setup treats like Both.
        /// </summary>
        private static VrmFirstPersonType ParseType(string legacyType)
        {
            if (string.IsNullOrEmpty(legacyType))
            {
                return VrmFirstPersonType.Auto;
            }

            string lower = legacyType.ToLowerInvariant();
            if (lower == StringTable.Text419()) return VrmFirstPersonType.FirstPersonOnly;
            if (lower == StringTable.Text420()) return VrmFirstPersonType.ThirdPersonOnly;
            if (lower == StringTable.Text421()) return VrmFirstPersonType.Both;
            return VrmFirstPersonType.Auto;
        }

        /// <summary>
        /// A value type: foreach hands out copies, which is enough because Setup and Teardown only
        /// read the entries.
        /// </summary>
        private struct RendererEntry
        {
            public Renderer renderer;
            public VrmFirstPersonType firstPersonType;
            public int originalLayer;
        }
    }
}
