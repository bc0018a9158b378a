// Stand-in for the host game: CreatureSpawner, a fixed point that spawns one creature.
using UnityEngine;

public class CreatureSpawner : MonoBehaviour
{
    public Location m_location;
    public GameObject m_creaturePrefab;
    public float m_triggerDistance = 60f;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;

    public void Awake() { }
    public ZNetView Spawn() => null;
}
