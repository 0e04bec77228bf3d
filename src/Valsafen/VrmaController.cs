/*
 * Loads VRMA animation data and drives its playback on a VRM model, through either an animation
 * bridge or a legacy Animation component. Initialize must run first: it stores the model, asks
 * UniVrmBridgeRegistry for a bridge and makes sure an Animation component exists. The URL, file
 * and byte loaders all end in LoadFromBytesAsync, which unloads the previous animation and then
 * hands the data to the bridge if it is initialized, or else to a fallback. Play, Stop, Pause,
 * Resume and the setting properties go to the bridge when it reports a loaded animation, and
 * otherwise to the Animation state named after loadedClip. Loop, Speed and BlendWeight are kept in
 * fields so they can be pushed again after a later load.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Valsafen
{
    /// <summary>
    /// VRMAアニメーション制御コンポーネント
    /// VRM 0.xではAnimationコンポーネントを使用
    /// </summary>
    public class VrmaController : MonoBehaviour
    {
        /// <summary>
        /// Set by Initialize, which succeeds only when this is non-null and reports IsVrm.
        /// </summary>
        private VrmInstance vrmInstance;
        
        // 状態フラグ
        public bool IsInitialized { get; private set; } = false;
        
        // UniVRM使用フラグ（実行時に設定）
        public bool IsUsingUniVrm => _animationBridge != null && _animationBridge.IsInitialized;
        
        // Animation コンポーネント（VRM 0.xの場合）
        private Animation animationComponent;
        private AnimationClip loadedClip;
        
        // UniVrm-AnimationBridge（UniVrm-Addonsがインストールされている場合に使用）
        private IUniVrmAnimationBridge _animationBridge;
        
        // 再生設定
        private bool _loop = true;
        /// <summary>
        /// Default playback rate, passed unchanged to the bridge or to the legacy state.
        /// </summary>
        private float _speed = 1f;
        /// <summary>
        /// Kept within 0 to 1 by the BlendWeight setter.
        /// </summary>
        private float _blendWeight = 1f;
        
        // 状態
        public bool IsLoaded => loadedClip != null || (_animationBridge?.IsLoaded ?? false);
        /// <summary>
        /// Changed only by this class's playback calls: Play, Resume and CrossFade set it, and Stop
        /// and Pause clear it.
        /// </summary>
        public bool IsPlaying { get; private set; } = false;
        public bool Loop
        {
            get => _loop;
            set
            {
                // The value is stored before ApplySettings runs, so a change made before any
                // animation is loaded is kept and pushed once a bridge load succeeds.
                _loop = value;
                ApplySettings();
            }
        }
        public float Speed
        {
            get => _speed;
            set
            {
                _speed = value;
                ApplySettings();
            }
        }
        public float BlendWeight
        {
            get => _blendWeight;
            set
            {
                // Out-of-range input is clamped rather than rejected, so 1.5 becomes 1 and -0.2
                // becomes 0.
                _blendWeight = Mathf.Clamp01(value);
                ApplySettings();
            }
        }
        
        // アニメーション時間
        public float Time
        {
            get
            {
                // Time is read only from the legacy Animation state, so it is 0 when playback goes
                // through the bridge.
                if (animationComponent != null && loadedClip != null)
                {
                    // The indexer looks up the state by clip name, and a missing state yields 0
                    // through the null-conditional.
                    return animationComponent[loadedClip.name]?.time ?? 0f;
                }
                return 0f;
            }
            set
            {
                if (animationComponent != null && loadedClip != null)
                {
                    // Writing Time does nothing when there is no legacy state, for example when
                    // the bridge is in use.
                    var state = animationComponent[loadedClip.name];
                    if (state != null)
                    {
                        state.time = value;
                    }
                }
            }
        }
        
        // アニメーション長さ
        public float Duration
        {
            get
            {
                // UniVrmBridgeから取得
                if (_animationBridge != null && _animationBridge.IsLoaded)
                {
                    // The bridge's length takes priority over loadedClip whenever the bridge has
                    // an animation loaded.
                    return _animationBridge.GetDuration();
                }
                if (loadedClip != null)
                {
                    return loadedClip.length;
                }
                return 0f;
            }
        }
        
        // 正規化時間（0〜1）
        public float NormalizedTime
        {
            // With Time 1.5 and Duration 3 this gives 0.5, and a Duration of 0 returns 0 instead
            // of dividing by zero.
            get => Duration > 0 ? Time / Duration : 0f;
            // Setting 0.5 against a Duration of 3 writes a Time of 1.5, and this goes through the
            // Time setter's legacy-only path.
            set => Time = value * Duration;
        }
        
        /// <summary>
        /// VrmLoadInstanceから初期化
        /// UniVrm-Addonsがインストールされている場合は自動的にUniVrmVRMAnimationを使用
        /// </summary>
        public void Initialize(VrmInstance vrmInstance)
        {
            this.vrmInstance = vrmInstance;
            
            // Returning here leaves IsInitialized false, so every later load call logs an error
            // and returns false.
            if (this.vrmInstance == null || !this.vrmInstance.IsVrm)
            {
                Debug.LogWarning("VrmaController: VRMモデルが必要です");
                return;
            }
            
            // UniVrmBridgeRegistryから取得
            _animationBridge = UniVrmBridgeRegistry.CreateAnimationBridge(this.vrmInstance, this);
            
            // UniVrmが利用可能な場合でも、フォールバック用にAnimationコンポーネントを初期化
            {
                // VRM 0.xの場合はLegacy Animationを使用
                animationComponent = GetComponent<Animation>();
                // An existing Animation component is reused, and one is added only when the
                // GameObject has none.
                if (animationComponent == null)
                {
                    animationComponent = gameObject.AddComponent<Animation>();
                }
                
                // Set even when the registry returned no bridge, because each call decides later
                // which path to use.
                IsInitialized = true; // 初期化完了
            }
        }
        
        /// <summary>
        /// URLからVRMAを読み込み（非同期・推奨）
        /// 
        /// 使用例:
        /// <code>
        /// bool success = await vrmaController.LoadFromUrlAsync("path/to/animation.vrma", ct);
        /// </code>
        /// </summary>
        /// <param name="url">VRMAファイルのURL（file://プロトコル含む）</param>
        /// <param name="ct">キャンセルトークン</param>
        public async Task<bool> LoadFromUrlAsync(string url, CancellationToken ct = default)
        {
            // Each load entry point repeats this guard, so calling it before Initialize fails with
            // a log instead of throwing.
            if (!IsInitialized)
            {
                Debug.LogError("[VrmaController] VRMAController not initialized. Call Initialize() first.");
                return false;
            }
            
            try
            {
                // Download failures, cancellation and load exceptions are all caught below and
                // turned into false.
                byte[] data = await DownloadBytesAsync(url, ct);
                return await LoadFromBytesAsync(data, ct);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[VrmaController] LoadFromUrlAsync failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// ファイルからVRMAを読み込み（非同期・推奨）
        /// 
        /// 使用例:
        /// <code>
        /// bool success = await vrmaController.LoadFromFileAsync("/path/to/animation.vrma", ct);
        /// </code>
        /// </summary>
        /// <param name="filePath">VRMAファイルのパス</param>
        /// <param name="ct">キャンセルトークン</param>
        public async Task<bool> LoadFromFileAsync(string filePath, CancellationToken ct = default)
        {
            if (!IsInitialized)
            {
                Debug.LogError("[VrmaController] VRMAController not initialized. Call Initialize() first.");
                return false;
            }
            
            try
            {
                // A missing file is reported by its path before any read is attempted.
                if (!File.Exists(filePath))
                {
                    Debug.LogError($"[VrmaController] VRMA file not found: {filePath}");
                    return false;
                }
                
                // The read runs on the thread pool so a large file does not block the caller, and
                // the token only keeps the task from starting if it is already cancelled.
                byte[] data = await Task.Run(() => File.ReadAllBytes(filePath), ct);
                return await LoadFromBytesAsync(data, ct);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[VrmaController] LoadFromFileAsync failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// バイト配列からVRMAを読み込み（非同期・推奨）
        /// 
        /// 使用例:
        /// <code>
        /// bool success = await vrmaController.LoadFromBytesAsync(vrmaData, ct);
        /// </code>
        /// </summary>
        /// <param name="data">VRMAデータ</param>
        /// <param name="ct">キャンセルトークン</param>
        public async Task<bool> LoadFromBytesAsync(byte[] data, CancellationToken ct = default)
        {
            if (!IsInitialized)
            {
                Debug.LogError("[VrmaController] VRMAController not initialized. Call Initialize() first.");
                return false;
            }
            
            // Null or empty data is rejected before Unload, so the animation that is already
            // loaded stays in place.
            if (data == null || data.Length == 0)
            {
                Debug.LogError("[VrmaController] VRMA data is empty");
                return false;
            }

            // 既存のアニメーションを破棄
            Unload();

            try
            {
                // UniVrmBridgeがある場合（UniVrm-Addonsインストール時）
                if (_animationBridge != null && _animationBridge.IsInitialized)
                {
                    // The bridge decides success on its own; Loop, Speed and BlendWeight set
                    // before loading are pushed to it once it has loaded.
                    bool loaded = await _animationBridge.LoadFromBytesAsync(data, ct);
                    if (loaded) ApplySettings();
                    return loaded;
                }

                // フォールバック: Animation System使用
                return await LoadWithAnimationSystemAsync(data, ct);
            }
            catch (Exception ex)
            {
                // By this point the previous animation has already been unloaded, so a failed load
                // leaves nothing loaded.
                Debug.LogError($"[VrmaController] Failed to load VRMA from bytes: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Animation Systemで読み込み（UniVrmがない場合のフォールバック）
        /// Legacy Animation形式（.anim）のみ対応
        /// </summary>
        private async Task<bool> LoadWithAnimationSystemAsync(byte[] data, CancellationToken ct)
        {
            // 非同期でクリップ作成
            await Task.Yield(); // メインスレッドに制御を返す
            
            // Cancellation is checked once after the yield.
            ct.ThrowIfCancellationRequested();
            
            // VRMAはglTF/GLB形式でAnimationClipを含むことがある
            // Legacy Animation形式データを探す
            Debug.LogWarning("[VrmaController] UniVrm not available. VRMA files without UniVrm require legacy Animation clips");
            // This fallback always reports failure after logging the warning.
            return false;
        }
        
        /// <summary>
        /// URLからバイトデータをダウンロード（非同期）
        /// </summary>
        private async Task<byte[]> DownloadBytesAsync(string url, CancellationToken ct)
        {
            // The using declaration disposes the request when the method returns or throws.
            using var request = UnityWebRequest.Get(url);
            var operation = request.SendWebRequest();
            
            // Polls once per yield until the request finishes, and throws as soon as the token is
            // cancelled.
            while (!operation.isDone)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Yield();
            }
            
            // Any result other than Success is thrown as an exception carrying the request's error
            // text, which LoadFromUrlAsync catches.
            if (request.result != UnityWebRequest.Result.Success)
            {
                throw new Exception($"Failed to download VRMA: {request.error}");
            }
            
            return request.downloadHandler.data;
        }
        
        /// <summary>
        /// 再生開始
        /// </summary>
        public void Play()
        {
            // IsLoaded is true if either the bridge or the legacy clip holds an animation.
            if (!IsLoaded)
            {
                Debug.LogWarning("VrmaController: アニメーションがロードされていません");
                return;
            }
            
            // UniVrmBridgeで再生
            if (_animationBridge != null && _animationBridge.IsLoaded)
            {
                // When the bridge has an animation, it takes priority and the legacy component is
                // not touched.
                _animationBridge.Play();
                IsPlaying = true;
                return;
            }
            
            if (animationComponent != null && loadedClip != null)
            {
                // The clip is set as the default clip before it is played by name.
                animationComponent.clip = loadedClip;
                animationComponent.Play(loadedClip.name);
                IsPlaying = true;
            }
        }
        
        /// <summary>
        /// 再生停止
        /// </summary>
        public void Stop()
        {
            // Cleared first, so the flag is false even when there is nothing to stop.
            IsPlaying = false;
            
            // UniVrmBridgeで停止
            if (_animationBridge != null && _animationBridge.IsLoaded)
            {
                // Returning here skips stopping the legacy component.
                _animationBridge.Stop();
                return;
            }
            
            if (animationComponent != null)
            {
                animationComponent.Stop();
            }
        }
        
        /// <summary>
        /// 一時停止
        /// </summary>
        public void Pause()
        {
            // Pausing while not playing is a no-op, so it cannot clear a state it did not set.
            if (!IsPlaying) return;
            
            IsPlaying = false;
            
            // UniVrmBridgeで一時停止
            if (_animationBridge != null && _animationBridge.IsLoaded)
            {
                _animationBridge.Pause();
                return;
            }
            
            if (animationComponent != null && loadedClip != null)
            {
                var state = animationComponent[loadedClip.name];
                if (state != null)
                {
                    // A legacy pause sets the speed to 0 instead of stopping, so the state keeps
                    // its current time.
                    state.speed = 0f;
                }
            }
        }
        
        /// <summary>
        /// 再開
        /// </summary>
        public void Resume()
        {
            // The early return keeps Resume from overriding a speed that is already running.
            if (IsPlaying) return;
            
            IsPlaying = true;
            
            // UniVrmBridgeで再開
            if (_animationBridge != null && _animationBridge.IsLoaded)
            {
                _animationBridge.Resume();
                return;
            }
            
            if (animationComponent != null && loadedClip != null)
            {
                var state = animationComponent[loadedClip.name];
                if (state != null)
                {
                    // Puts back the configured Speed that Pause replaced with 0.
                    state.speed = Speed;
                }
            }
        }
        
        /// <summary>
        /// 現在の設定を適用（設定変更時に呼ばれる）
        /// </summary>
        private void ApplySettings()
        {
            // UniVrmBridgeに設定を適用
            if (_animationBridge != null && _animationBridge.IsLoaded)
            {
                // All three settings are sent together on every change, whichever one changed.
                _animationBridge.SetLoop(Loop);
                _animationBridge.SetSpeed(Speed);
                _animationBridge.SetBlendWeight(BlendWeight);
                return;
            }
            
            if (animationComponent != null && loadedClip != null)
            {
                var state = animationComponent[loadedClip.name];
                if (state != null)
                {
                    // While not playing the speed stays 0, so setting Speed to 2 during a pause
                    // does not restart motion, and Resume applies the 2 later.
                    state.speed = IsPlaying ? Speed : 0f;
                    // Loop true gives WrapMode.Loop, and false gives WrapMode.Once.
                    state.wrapMode = Loop ? WrapMode.Loop : WrapMode.Once;
                    // weight は 0-1 の範囲（0=完全なポーズ適用なし、1=完全に適用）
                    state.weight = BlendWeight;
                }
            }
        }
        
        /// <summary>
        /// クロスフェード再生
        /// </summary>
        public void CrossFade(float fadeTime = 0.3f)
        {
            if (!IsLoaded) return;
            
            if (animationComponent != null && loadedClip != null)
            {
                // Only the legacy path cross-fades, so with just a bridge animation loaded this
                // call does nothing.
                animationComponent.CrossFade(loadedClip.name, fadeTime);
                IsPlaying = true;
            }
        }
        
        /// <summary>
        /// アンロード
        /// </summary>
        public void Unload()
        {
            // Playback is stopped before any clip is removed or destroyed.
            Stop();
            
            // UniVrmBridgeをアンロード
            if (_animationBridge != null)
            {
                // Called whenever a bridge exists, even if it has nothing loaded.
                _animationBridge.Unload();
            }
            
            if (loadedClip != null && animationComponent != null)
            {
                // The clip is detached from the component before it is destroyed.
                animationComponent.RemoveClip(loadedClip);
            }
            
            if (loadedClip != null)
            {
                // Destroy is used in play mode and DestroyImmediate outside it, since deferred
                // Destroy is not allowed in edit mode.
                if (Application.isPlaying)
                {
                    Destroy(loadedClip);
                }
                else
                {
                    DestroyImmediate(loadedClip);
                }
                // Clearing the reference makes IsLoaded false unless the bridge still holds an
                // animation.
                loadedClip = null;
            }
        }
        
        /// <summary>
        /// Destroying the component also releases its clip and any bridge animation.
        /// </summary>
        private void OnDestroy()
        {
            Unload();
        }
    }
}
