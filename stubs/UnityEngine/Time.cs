// Stand-in for the Unity engine's Time (game time advanced by EngineLoop.Step).
using System.Diagnostics;

namespace UnityEngine
{
    /// <summary>
    /// Time moves only when Advance is called, by the step it is given; captureFramerate is stored
    /// but, unlike Unity, never fixes that step.
    /// </summary>
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static float m_DeltaTime;
        internal static bool inFixedTimeStep;

        public static float time { get; private set; }
        public static float deltaTime { get { return inFixedTimeStep ? fixedDeltaTime : m_DeltaTime; } }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int captureFramerate { get; set; }
        public static float timeSinceLevelLoad { get; internal set; }
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            m_DeltaTime = dt * timeScale;
            time += m_DeltaTime;
            timeSinceLevelLoad += m_DeltaTime;
        }

        internal static void ResetTime()
        {
            time = unscaledTime = unscaledDeltaTime = m_DeltaTime = fixedTime = timeSinceLevelLoad = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            captureFramerate = 0;
            inFixedTimeStep = false;
        }
    }
}
