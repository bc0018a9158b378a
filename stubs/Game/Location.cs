// Stand-in for the host game: Location, a placed location (dungeon entrance, altar, village) and its no-build area.
using System.Collections.Generic;
using UnityEngine;

public class Location : MonoBehaviour
{
    public static List<Location> s_allLocations = new List<Location>();
    public static Vector3 m_position;

    public string m_prefabName = "";
    public bool m_hasInterior;
    public GameObject m_interiorPrefab;
    public float m_interiorRadius = 20f;
    public float m_exteriorRadius = 20f;
    public bool m_noBuild = true;
    public float m_noBuildRadiusOverride;
    public int m_enemyMaxLevelOverride = -1;

    public void Awake() => s_allLocations.Add(this);
    public void OnDestroy() => s_allLocations.Remove(this);

    public static bool IsInsideNoBuildLocation(Vector3 point) => false;
    public static Location GetLocation(Vector3 point, bool checkDungeons = true) => null;
}
