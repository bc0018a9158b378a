// Stand-in for the host game: DUtils, its small math helpers.
public static class DUtils
{
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;
    public static float SmoothStep(float p_Min, float p_Max, float p_X) { float t = UnityEngine.Mathf.Clamp01((p_X - p_Min) / (p_Max - p_Min)); return t * t * (3f - 2f * t); }
}
