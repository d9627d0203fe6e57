// Stand-in for UnityEngine.Time: scaled, unscaled and fixed clocks advanced by the frame loop.
namespace UnityEngine
{
    public static class Time
    {
        static float scale = 1f, dt, udt, t, ut, ft, real, sinceLevel;
        static bool inFixed;

        public static float timeScale { get => scale; set => scale = value < 0f ? 0f : value; }
        public static float deltaTime => inFixed ? fixedDeltaTime : dt;
        public static float unscaledDeltaTime => inFixed ? fixedUnscaledDeltaTime : udt;
        public static float time => inFixed ? ft : t;
        public static float unscaledTime => ut;
        /// <summary>
        /// Moves only when BeginFrame adds the frame's step, so two reads in one frame agree;
        /// Unity's realtimeSinceStartup reads the real clock and can differ between them.
        /// </summary>
        public static float realtimeSinceStartup => real;
        public static double realtimeSinceStartupAsDouble => real;
        public static float fixedTime => ft;
        static float fixedDt = 0.02f;
        /// <summary>As Unity's time manager, kept at 0.0001 s at least (a zero step would never end a frame).</summary>
        public static float fixedDeltaTime { get => fixedDt; set => fixedDt = value < 0.0001f ? 0.0001f : value; }
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int frameCount { get; private set; }

        internal static void BeginFrame(float realDt)
        {
            frameCount++;
            udt = realDt;
            ut += realDt;
            real += realDt;
            dt = System.Math.Min(realDt, maximumDeltaTime) * scale;
            t += dt;
        }
        internal static void BeginFixedStep() { inFixed = true; ft += fixedDeltaTime; }
        internal static void EndFixedStep() { inFixed = false; }
        internal static void LevelLoaded() { sinceLevel = t; }
        internal static void ResetClock() { scale = 1f; dt = udt = t = ut = ft = real = sinceLevel = 0f; frameCount = 0; inFixed = false; fixedDeltaTime = 0.02f; }
    }
}
