// Stand-in for the host game: LocationProxy, the networked stand-in that spawns a location's prefab.
using UnityEngine;

public class LocationProxy : MonoBehaviour
{
    public ZNetView m_nview;
    public GameObject m_instance;

    public void Awake() => m_nview = GetComponent<ZNetView>();
}
