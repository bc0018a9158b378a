// Stand-in for the host game: Cinder (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Cinder : MonoBehaviour
{
    public static bool CanBurn(Collider collider, Vector3 point, out bool inWater, float radius) { inWater = false; return false; }
}
