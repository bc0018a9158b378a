// Stand-in for the host game: ShieldDomeImageEffect, the camera effect that draws shield domes.
using UnityEngine;

public class ShieldDomeImageEffect : MonoBehaviour
{
    public void SetShieldData(ShieldGenerator shield, Vector3 position, float radius, float fuelFactor, float lastHitTime) { }
    public void RemoveShield(ShieldGenerator shield) { }
}
