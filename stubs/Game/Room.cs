// Stand-in for the host game: Room, one room of a generated dungeon.
using System;
using UnityEngine;

public class Room : MonoBehaviour
{
    public Vector3Int m_size = new Vector3Int(8, 4, 8);
    public DungeonGenerator.Theme m_theme = DungeonGenerator.Theme.Crypt;
    public bool m_entrance;
    public bool m_endCap;
    public int m_weight = 1;

    public RoomConnection[] GetConnections() => GetComponentsInChildren<RoomConnection>(false);
}
