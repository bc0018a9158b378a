// Stand-in for the host game: Game, the running session (world rates, player profile, pause, respawn).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_playerDamageRate = 1f;
    public static float m_enemyDamageRate = 1f;
    public static float m_enemySpeedSize = 1f;
    public static float m_localDamgeTakenRate = 1f;
    public static float m_staminaRate = 1f;
    public static float m_moveStaminaRate = 1f;
    public static float m_eitrRate = 1f;
    public static float m_skillGainRate = 1f;
    public static float m_durabilityRate = 1f;
    public static float m_adrenalineRate = 1f;
    public static bool m_noMap;
    private static bool s_paused;

    public GameObject m_playerPrefab;
    public string m_StartLocation = "StartTemple";
    public PlayerProfile m_playerProfile = new PlayerProfile();
    public float m_saveTimer;
    public float m_respawnWait;
    public float m_respawnLoadDuration = 8f;
    public float m_worldLevelEnemyBaseAC = 5f;
    public float m_worldLevelEnemyMoveSpeedMultiplier = 0.05f;
    public float m_worldLevelGearBaseAC = 10f;
    public float m_worldLevelGearBaseDamage = 5f;
    public HashSet<int> PortalPrefabHash = new HashSet<int>();
    private int m_forcePlayerDifficulty;

    public void Awake() => instance = this;
    public void Start() { }
    public void Update() { }
    public void Shutdown() { }

    public static bool CanPause() => true;
    public static void Pause() => s_paused = true;
    public static void Unpause() => s_paused = false;
    public static bool IsPaused() => s_paused;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void SavePlayerProfile(bool setLogoutPoint = false, bool isShutdown = false) { }
    public void Logout(bool save = true, bool changeToStartScene = true) { }
    public Player SpawnPlayer(Vector3 spawnPoint) => null;
    /// <summary>
    /// Succeeds at once at the origin here; the game searches for a point and can return false
    /// while the area is not yet loaded.
    /// </summary>
    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        point = Vector3.zero;
        usedLogoutPoint = false;
        return true;
    }
    public void RequestRespawn(float delay, bool afterDeath = false) { }
    public bool WaitingForRespawn() => false;
    public void ConnectPortals() { }
    public void SetConnection(ZDO portal, ZDOID target, bool updateVersion) => portal?.SetConnection(ZDOExtraData.ConnectionType.Portal, target);
    public void DiscoverClosestLocation(string name, Vector3 point, string pinName, int pinType, bool showMap = true, bool discoverAll = false) { }
    public void RPC_RegisterKill(long sender, string enemyName) { }
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f, bool isLocalPlayer = false) { }
    public void SetForcePlayerDifficulty(int players) => m_forcePlayerDifficulty = players;
    /// <summary>
    /// Only the forced count or 1 here; the game counts players near the position when nothing is
    /// forced.
    /// </summary>
    public int GetPlayerDifficulty(Vector3 pos) => m_forcePlayerDifficulty > 0 ? m_forcePlayerDifficulty : 1;
    public float GetDifficultyDamageScalePlayer(Vector3 pos) => 1f;
    public float GetDifficultyDamageScaleEnemy(Vector3 pos) => 1f;
    public int ScaleDrops(GameObject drop, int amountMin, int amountMax) => UnityEngine.Random.Range(amountMin, amountMax + 1);
}
