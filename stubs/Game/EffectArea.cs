// Stand-in for the host game: EffectArea (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    public static int s_characterMask;
    public Type m_type;
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f) { return null; }

    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, Burning = 4 }
}
