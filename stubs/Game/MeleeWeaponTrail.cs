// Stand-in for the host game: MeleeWeaponTrail, the streak a swung weapon leaves.
using System.Collections.Generic;
using UnityEngine;

public class MeleeWeaponTrail : MonoBehaviour
{
    private Transform _tip;
    private Color[] _colors = new Color[0];
    private Material _material;
    private Vector3 m_lastPosition;
    private Mesh m_trailMesh;
    private List<Vector3> m_points = new List<Vector3>();
    private List<Vector3> m_smoothedPoints = new List<Vector3>();
}
