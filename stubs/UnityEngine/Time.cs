// Stand-in for UnityEngine.Time (Unity can't be had here): clocks advanced by StandIn.Frame.
namespace UnityEngine
{
    public static partial class Time
    {
        private static double now, unscaledNow, fixedNow, realNow, levelLoadAt;
        private static float delta, unscaledDelta;
        private static int frames;

        public static float timeScale { get; set; } = 1f;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static bool inFixedTimeStep { get; private set; }

        public static float time => (float)timeAsDouble;

        public static double timeAsDouble => inFixedTimeStep ? fixedNow : now;

        public static float deltaTime => inFixedTimeStep ? fixedDeltaTime : delta;

        public static float unscaledTime => (float)unscaledNow;

        public static double unscaledTimeAsDouble => unscaledNow;

        public static float unscaledDeltaTime => unscaledDelta;

        public static double fixedTimeAsDouble => fixedNow;

        public static float realtimeSinceStartup => (float)realNow;

        public static float timeSinceLevelLoad => (float)(now - levelLoadAt);

        public static int frameCount => frames;

        internal static void BeginFrame(float dt)
        {
            frames++;
            unscaledDelta = dt;
            delta = dt * timeScale;
            now += delta;
            unscaledNow += dt;
            // realNow advances only by the dt handed to BeginFrame, unlike Unity, whose
            // realtimeSinceStartup follows the wall clock.
            realNow += dt;
        }

        internal static bool NextFixedStep()
        {
            if (fixedDeltaTime <= 0f || fixedNow + fixedDeltaTime > now + 1e-7) return false;
            fixedNow += fixedDeltaTime;
            inFixedTimeStep = true;
            return true;
        }

        internal static void EndFixedStep() => inFixedTimeStep = false;

        internal static void Reset()
        {
            now = unscaledNow = fixedNow = realNow = levelLoadAt = 0;
            delta = unscaledDelta = 0f;
            frames = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            inFixedTimeStep = false;
        }
    }
}
