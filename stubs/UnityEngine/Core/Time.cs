// Stand-in for the Unity engine: UnityEngine.Time (simulated clock advanced by EngineHost, 1/60 s a frame). Not Unity's code.
namespace UnityEngine
{
    public static class Time
    {
        internal const float FrameDuration = 1f / 60f;

        public static int frameCount { get; private set; }

        /// <summary>
        /// In this stub timeScale is fixed at 1 and has no setter; Unity's can be set, which scales
        /// deltaTime.
        /// </summary>
        public static float timeScale { get; } = 1f;

        public static float deltaTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static double timeAsDouble { get; private set; }

        public static double unscaledTimeAsDouble { get; private set; }

        public static float time
        {
            get { return (float)timeAsDouble; }
        }

        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = FrameDuration;
            deltaTime = FrameDuration * timeScale;
            timeAsDouble += deltaTime;
            unscaledTimeAsDouble += unscaledDeltaTime;
        }
    }
}
