// Stand-in for the host game: RandomSpawn, a part of a prefab that appears only by chance.
using UnityEngine;

public class RandomSpawn : MonoBehaviour
{
    public float m_chance = 50f;

    public void Prepare() { }
    public void Randomize(Vector3 pos, ZoneSystem.LocationInstance? location = null, DungeonGenerator dg = null) { }
}
