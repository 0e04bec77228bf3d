// Stand-in for the UniVRM add-on: its VRMA animation bridge, which keeps the .vrma it is handed and records playback calls. Not the add-on's code.
using System;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Valsafen;

namespace UniVrmAddon
{
    /// <summary>
    /// Accepts any glTF binary: keeps its bytes and reads the clip length from the animation
    /// samplers' input accessors (their "max"). It does not pose the avatar; Play, Stop, Pause,
    /// Resume and the settings are only recorded.
    /// </summary>
    public sealed class VrmaAnimationBridge : IUniVrmAnimationBridge
    {
        private const uint GlbMagic = 0x46546C67;     // "glTF"
        private const uint JsonChunkType = 0x4E4F534A; // "JSON"

        private float duration;

        public VrmaAnimationBridge(VrmInstance vrmInstance)
        {
            IsInitialized = vrmInstance != null && vrmInstance.IsVrm;
        }

        public bool IsInitialized { get; }

        public bool IsLoaded => LoadedBytes != null;

        /// <summary>
        /// The .vrma bytes of the last successful load, or null.
        /// </summary>
        public byte[] LoadedBytes { get; private set; }

        public bool IsPlaying { get; private set; }

        public bool IsPaused { get; private set; }

        public bool Loop { get; private set; } = true;

        public float Speed { get; private set; } = 1f;

        public float BlendWeight { get; private set; } = 1f;

        public float GetDuration()
        {
            return duration;
        }

        public Task<bool> LoadFromBytesAsync(byte[] vrmaBytes, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            Unload();
            if (!IsInitialized || !TryReadDuration(vrmaBytes, out float seconds))
            {
                return Task.FromResult(false);
            }
            LoadedBytes = vrmaBytes;
            duration = seconds;
            return Task.FromResult(true);
        }

        public void Play()
        {
            IsPlaying = IsLoaded;
            IsPaused = false;
        }

        public void Stop()
        {
            IsPlaying = false;
            IsPaused = false;
        }

        public void Pause()
        {
            IsPaused = IsPlaying;
        }

        public void Resume()
        {
            IsPaused = false;
        }

        public void SetLoop(bool loop)
        {
            Loop = loop;
        }

        public void SetSpeed(float speed)
        {
            Speed = speed;
        }

        public void SetBlendWeight(float weight)
        {
            BlendWeight = weight;
        }

        public void Unload()
        {
            Stop();
            LoadedBytes = null;
            duration = 0f;
        }

        // False when the bytes are not a GLB with a JSON chunk; a GLB without animations loads
        // with length 0.
        private static bool TryReadDuration(byte[] glb, out float seconds)
        {
            seconds = 0f;
            if (glb == null || glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != GlbMagic
                || BitConverter.ToUInt32(glb, 16) != JsonChunkType)
            {
                return false;
            }
            int jsonLength = (int)BitConverter.ToUInt32(glb, 12);
            if (jsonLength < 0 || 20 + jsonLength > glb.Length)
            {
                return false;
            }
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(Encoding.UTF8.GetString(glb, 20, jsonLength)))
                {
                    JsonElement root = doc.RootElement;
                    if (!root.TryGetProperty("animations", out JsonElement animations)
                        || !root.TryGetProperty("accessors", out JsonElement accessors))
                    {
                        return true;
                    }
                    foreach (JsonElement animation in animations.EnumerateArray())
                    {
                        if (!animation.TryGetProperty("samplers", out JsonElement samplers)) continue;
                        foreach (JsonElement sampler in samplers.EnumerateArray())
                        {
                            if (!sampler.TryGetProperty("input", out JsonElement input)) continue;
                            int index = input.GetInt32();
                            if (index < 0 || index >= accessors.GetArrayLength()) continue;
                            if (accessors[index].TryGetProperty("max", out JsonElement max) && max.GetArrayLength() > 0)
                            {
                                seconds = Math.Max(seconds, max[0].GetSingle());
                            }
                        }
                    }
                }
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
