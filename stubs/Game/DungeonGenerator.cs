// Stand-in for the host game: DungeonGenerator, which lays out a dungeon's rooms.
using System;
using System.Collections.Generic;
using UnityEngine;

public class DungeonGenerator : MonoBehaviour
{
    public enum Algorithm { Dungeon, CampGrid, CampRadial }

    [Flags]
    public enum Theme
    {
        None = 0, Crypt = 1, SunkenCrypt = 2, Cave = 4, ForestCrypt = 8, GoblinCamp = 0x10, MeadowsVillage = 0x20, MeadowsFarm = 0x40,
        DvergerTown = 0x80, DvergerBoss = 0x100, ForestCryptHildir = 0x200, CaveHildir = 0x400, PlainsFortHildir = 0x800,
        AshlandRuins = 0x1000, FortressRuins = 0x2000
    }

    [Serializable]
    public class DoorDef
    {
        public GameObject m_prefab;
        public string m_connectionType = "";
        public float m_chance;
    }

    public static List<Room> m_placedRooms = new List<Room>();
    public static List<RoomConnection> m_openConnections = new List<RoomConnection>();
    public static List<RoomConnection> m_doorConnections = new List<RoomConnection>();

    public ZNetView m_nview;
    public Algorithm m_algorithm;
    public int m_maxRooms = 3;
    public int m_minRooms = 20;
    public Vector3 m_zoneSize = new Vector3(64f, 64f, 64f);
    public Theme m_themes = Theme.Crypt;
    public List<DoorDef> m_doorTypes = new List<DoorDef>();
    public bool m_useCustomInteriorTransform;
    public bool m_addBaseSeedToRandomSpawn;
    public int m_generatedSeed;
    public bool m_hasGeneratedSeed;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    /// <summary>
    /// Generate does nothing here; the game picks a seed and places rooms, then doors.
    /// </summary>
    public void Generate(ZoneSystem.SpawnMode mode) { }
    public void Generate(int seed, ZoneSystem.SpawnMode mode) { }
    /// <summary>
    /// Fixed at 0 here; the game derives the seed from the world seed and the generator's position.
    /// </summary>
    public int GetSeed() => 0;
    public void Clear() { }
    public void PlaceDoors(ZoneSystem.SpawnMode mode) { }
    public bool PlaceRoom(DungeonDB.RoomData roomData, Vector3 pos, Quaternion rot, RoomConnection fromConnection, ZoneSystem.SpawnMode mode) => false;
}
