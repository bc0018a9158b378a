// Stand-in for the Unity engine: Time, advanced by Stub.Frame.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime => deltaTime;
        public static float fixedTime { get; private set; }
        public static float fixedUnscaledTime => fixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float realtimeSinceStartup { get; private set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static double timeAsDouble => time;
        public static float timeSinceLevelLoad => time;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 0.3333f;

        /// <summary>
        /// Unlike Unity, deltaTime is not capped by maximumDeltaTime, and fixedTime simply follows
        /// time instead of stepping by fixedDeltaTime.
        /// </summary>
        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            fixedTime = time;
            frameCount++;
        }
    }
}
