// Stand-in for the host game: TerrainOp, a terrain change (raise, level, smooth, paint) placed in the world.
using System;
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
    }

    public static bool m_forceDisableTerrainOps;
    public Settings m_settings = new Settings();

    public void Awake() { }
    /// <summary>
    /// Level radius only; the game takes the largest enabled radius of level, raise, smooth and
    /// paint.
    /// </summary>
    public float GetRadius() => m_settings.m_levelRadius;
}
