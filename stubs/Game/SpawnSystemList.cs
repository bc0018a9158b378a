// Stand-in for the host game: SpawnSystemList, one list of spawn rows a spawner reads.
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
