// Stand-in for the host game: StationExtension, an add-on that raises a crafting station's level.
using UnityEngine;

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public GameObject m_connectionPrefab;
}
