// Stand-in for the Unity engine: Random, seedable through InitState.
namespace UnityEngine
{
    public static class Random
    {
        public struct State { internal int m_seed; internal int m_calls; }
        /// <summary>
        /// The starting seed is fixed, so every run repeats one sequence until InitState is called;
        /// Unity starts from an arbitrary seed.
        /// </summary>
        static System.Random s_rng = new System.Random(1234);
        static State s_state = new State { m_seed = 1234 };

        static double Next() { s_state.m_calls++; return s_rng.NextDouble(); }
        public static void InitState(int seed) { s_rng = new System.Random(seed); s_state = new State { m_seed = seed }; }
        public static State state
        {
            get => s_state;
            set { s_rng = new System.Random(value.m_seed); s_state = new State { m_seed = value.m_seed }; for (int i = 0; i < value.m_calls; i++) Next(); }
        }
        public static float value => (float)Next();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)Next() * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(Next() * (maxExclusive - minInclusive));
        public static Vector2 insideUnitCircle { get { float a = Range(0f, Mathf.PI * 2f), r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); } }
        public static Vector3 onUnitSphere { get { float z = Range(-1f, 1f), a = Range(0f, Mathf.PI * 2f), r = Mathf.Sqrt(1f - z * z); return new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, z); } }
        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
        /// <summary>
        /// This is just rotation here, which is not uniformly distributed as Unity's
        /// rotationUniform is.
        /// </summary>
        public static Quaternion rotationUniform => rotation;
        public static Color ColorHSV() => ColorHSV(0f, 1f, 0f, 1f, 0f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin = 0f, float saturationMax = 1f, float valueMin = 0f, float valueMax = 1f, float alphaMin = 1f, float alphaMax = 1f)
        {
            var c = Color.HSVToRGB(Range(hueMin, hueMax), Range(saturationMin, saturationMax), Range(valueMin, valueMax), true);
            c.a = Range(alphaMin, alphaMax);
            return c;
        }
    }
}
