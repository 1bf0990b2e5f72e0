// Stand-in for Unity's Time: one clock, stepped by the host's frames (real elapsed time when running, the given delta when stepping).
namespace UnityEngine
{
    public static class Time
    {
        static double clock, unscaledClock, realTime, fixedTimeValue, levelLoadTime;
        static float delta, unscaledDelta, smoothDelta;
        static bool inFixedStep;

        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        public static int frameCount { get; private set; }
        public static float time => inFixedStep ? (float)fixedTimeValue : (float)clock;
        public static double timeAsDouble => inFixedStep ? fixedTimeValue : clock;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : delta;
        public static float unscaledTime => (float)unscaledClock;
        public static double unscaledTimeAsDouble => unscaledClock;
        public static float unscaledDeltaTime => unscaledDelta;
        public static float smoothDeltaTime => smoothDelta;
        public static float fixedTime => (float)fixedTimeValue;
        public static float realtimeSinceStartup => (float)realTime;
        public static double realtimeSinceStartupAsDouble => realTime;
        public static float timeSinceLevelLoad => (float)(clock - levelLoadTime);
        public static bool inFixedTimeStep => inFixedStep;

        internal static void Reset()
        {
            clock = unscaledClock = realTime = fixedTimeValue = levelLoadTime = 0;
            delta = unscaledDelta = smoothDelta = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            maximumDeltaTime = 1f / 3f;
            inFixedStep = false;
        }

        /// <summary>Starts a frame that lasted <paramref name="realDelta"/> seconds of real time.</summary>
        internal static void BeginFrame(float realDelta)
        {
            frameCount++;
            realTime += realDelta;
            unscaledDelta = realDelta;
            unscaledClock += realDelta;
            delta = realDelta * timeScale;
            clock += delta;
            smoothDelta = frameCount == 1 ? delta : smoothDelta + (delta - smoothDelta) * 0.2f;
        }

        /// <summary>The next fixed step when one is due; the fixed clock trails the frame clock.</summary>
        internal static bool BeginFixedStep()
        {
            if (fixedDeltaTime <= 0f || fixedTimeValue + fixedDeltaTime > clock + 1e-7) return false;
            fixedTimeValue += fixedDeltaTime;
            inFixedStep = true;
            return true;
        }

        internal static void EndFixedStep() => inFixedStep = false;

        /// <summary>Jumps the fixed clock forward so a long frame runs at most a few fixed steps.</summary>
        internal static void LimitFixedBacklog(int maxSteps)
        {
            if (clock - fixedTimeValue > maxSteps * fixedDeltaTime) fixedTimeValue = clock - maxSteps * fixedDeltaTime;
        }

        internal static void LevelLoaded() => levelLoadTime = clock;
    }
}
