// Stand-in for the host game: DungeonDB, the catalogue of dungeon rooms.
using System;
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

public class DungeonDB : MonoBehaviour
{
    public class RoomData
    {
        public SoftReference<GameObject> m_prefab;
        public bool m_enabled = true;
        public DungeonGenerator.Theme m_theme;
        public int Hash => m_prefab.Name.GetStableHashCode();
    }

    public static DungeonDB instance;
    /// <summary>
    /// Nothing here fills this list; the game loads its rooms into it.
    /// </summary>
    private static readonly List<RoomData> s_rooms = new List<RoomData>();

    public static List<RoomData> GetRooms() => s_rooms;
    public RoomData GetRoom(int hash) => s_rooms.Find(r => r.Hash == hash);
}
