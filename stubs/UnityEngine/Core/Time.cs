// Stand-in for UnityEngine.Time: real time measured from the start of the process, advanced once
// per frame by the frame loop.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch sClock = Stopwatch.StartNew();
        static double sLastFrame;
        static double sScaledTime;

        public static float time => (float)sScaledTime;
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)sClock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => sClock.Elapsed.TotalSeconds;

        internal static void BeginFrame()
        {
            double now = sClock.Elapsed.TotalSeconds;
            double delta = frameCount == 0 ? 0.0 : now - sLastFrame;
            sLastFrame = now;
            frameCount++;
            unscaledDeltaTime = (float)delta;
            unscaledTime = (float)now;
            // deltaTime is not capped here, unlike Unity, which limits it to
            // Time.maximumDeltaTime.
            deltaTime = (float)(delta * timeScale);
            sScaledTime += delta * timeScale;
        }
    }
}
