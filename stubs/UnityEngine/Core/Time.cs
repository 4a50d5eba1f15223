// Stand-in for Unity (UnityEngine): Time, advanced by the player loop (simulated time, not the wall clock).
namespace UnityEngine
{
    public static class Time
    {
        static float scale = 1f;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        public static bool inFixedTimeStep { get; internal set; }
        public static float timeScale { get { return scale; } set { scale = value < 0 ? 0 : value; } }

        internal static void Advance(float seconds)
        {
            if (seconds < 0) seconds = 0;
            frameCount++;
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
            // No cap is applied to deltaTime, while Unity limits deltaTime to
            // Time.maximumDeltaTime.
            deltaTime = seconds * scale;
            time += deltaTime;
        }
        internal static void Reset()
        {
            scale = 1f; time = 0; deltaTime = 0; unscaledTime = 0; unscaledDeltaTime = 0; frameCount = 0;
            fixedDeltaTime = 0.02f;
        }
    }
}
