// Stand-in for the host game: Floating, what keeps an object on the water, and the water level query.
using UnityEngine;

public enum LiquidType { Water, Tar, All }

public class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) => -10000f;
}
