// Stand-in for the Unity engine: UnityEngine.Time, advanced by the frame loop.
namespace UnityEngine
{
    public static class Time
    {
        private static float s_TimeScale = 1f;

        public static float time { get; private set; }

        public static float deltaTime { get; private set; } = 1f / 30f;

        public static float unscaledTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; } = 1f / 30f;

        /// <summary>
        /// Unity reads this from the real clock, but here it only grows by the deltas given to
        /// BeginFrame, once per EndFrame, so it stays the same within a frame.
        /// </summary>
        public static float realtimeSinceStartup { get; private set; }

        public static int frameCount { get; private set; }

        public static float timeScale
        {
            get { return s_TimeScale; }
            set { s_TimeScale = value < 0f ? 0f : value; }
        }

        internal static void BeginFrame(float delta)
        {
            unscaledDeltaTime = delta;
            deltaTime = delta * s_TimeScale;
        }

        internal static void EndFrame()
        {
            time += deltaTime;
            unscaledTime += unscaledDeltaTime;
            realtimeSinceStartup += unscaledDeltaTime;
            frameCount++;
        }

        internal static void ResetAll()
        {
            s_TimeScale = 1f;
            time = 0f;
            unscaledTime = 0f;
            realtimeSinceStartup = 0f;
            frameCount = 0;
            deltaTime = 1f / 30f;
            unscaledDeltaTime = 1f / 30f;
        }
    }
}
