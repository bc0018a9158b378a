// Stand-in for the host game: PlayerProfile, the saved character (name, id, spawn points, statistics).
using System;
using System.Collections.Generic;
using UnityEngine;

public class PlayerProfile
{
    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
        public Dictionary<string, float>[] m_enemyStats = { new Dictionary<string, float>() };
        public float m_playTime;
    }

    public static bool s_bypassCheatChecks;
    public class WorldPlayerData
    {
        public bool m_haveCustomSpawnPoint;
        public Vector3 m_spawnPoint;
        public bool m_haveLogoutPoint;
        public Vector3 m_logoutPoint;
    }

    public bool m_firstSpawn = true;
    public Dictionary<long, WorldPlayerData> m_worldData = new Dictionary<long, WorldPlayerData>();
    public PlayerStats[] m_playerStats = { new PlayerStats() };
    private string m_playerName = "Player";
    private long m_playerID = 1L;
    private Vector3? m_customSpawnPoint;
    private Vector3 m_homePoint;

    public static bool HaveProfile(string name) => false;
    public PlayerProfile() { }
    public PlayerProfile(string filename, FileHelpers.FileSource fileSource) { m_playerName = filename; }

    public bool Load() => true;
    public bool LoadPlayerData(Player player) => true;
    public bool Save() => true;
    public void SetName(string name) => m_playerName = name;
    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public PlayerStats GetPlayerStats() => m_playerStats[0];
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;
    public Vector3 GetHomePoint() => m_homePoint;
}
