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

    // Saved characters are kept in memory for the process, by file name.
    internal static readonly List<PlayerProfile> s_saved = new List<PlayerProfile>();
    private string m_filename = "";
    public static bool HaveProfile(string name) => s_saved.Exists(p => p.m_filename == name);
    public PlayerProfile() { }
    public PlayerProfile(string filename, FileHelpers.FileSource fileSource) { m_playerName = m_filename = filename; }

    /// <summary>
    /// Always gives true without reading anything in this stub, unlike the game, which loads the
    /// saved character from storage and gives false when that fails.
    /// </summary>
    public bool Load() => true;
    public bool LoadPlayerData(Player player) => true;
    /// <summary>
    /// Keeps the profile only in the in-memory list, matched by file name, unlike the game, which
    /// writes the character to a file.
    /// </summary>
    public bool Save() { if (!HaveProfile(m_filename)) s_saved.Add(this); return true; }
    public string GetFilename() => m_filename;
    public void SetName(string name) => m_playerName = name;
    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public PlayerStats GetPlayerStats() => m_playerStats[0];
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;
    public Vector3 GetHomePoint() => m_homePoint;
}
