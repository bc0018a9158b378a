// Stand-in for the host game: ZNet, the network session (here always a local server with a world and a clock).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword, ErrorAlreadyConnected, ErrorBanned, ErrorFull }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance;
    public static World World;
    public static OnlineBackendType m_onlineBackend;
    public static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    public static bool m_isServer = true;
    private static long s_uid = 1L;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    private double m_netTime = 2040.0;
    private Vector3 m_referencePosition;
    private string m_worldName = "World";

    /// <summary>
    /// The world, world generator, ZDOMan and routed RPC are created here, each only if it is
    /// missing, so the rest of the stubs have them after this runs.
    /// </summary>
    public void Awake()
    {
        instance = this;
        if (World == null) World = new World(m_worldName, "");
        if (WorldGenerator.instance == null) new WorldGenerator(World);
        if (ZDOMan.instance == null) new ZDOMan(0);
        if (ZRoutedRpc.instance == null) new ZRoutedRpc(true);
    }

    public void Update() { }
    public void Shutdown() { }
    public void OnNewConnection(ZNetPeer peer) { }
    public void SaveWorld(bool sync) { }
    public void LoadWorld() { }
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false) { }

    public static long GetUID() => s_uid;
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world = null)
    {
        m_isServer = server;
        if (world != null) World = world;
    }
    public static void SetServerHost(string host, int port, OnlineBackendType backend) => m_onlineBackend = backend;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => false;
    public bool IsCurrentServerDedicated() => false;
    public bool LocalPlayerIsAdminOrHost() => true;
    public bool IsAdmin(string hostName) => true;

    public string GetWorldName() => World != null ? World.m_name : m_worldName;
    public long GetWorldUID() => World != null ? World.m_uid : 0L;
    /// <summary>
    /// Net time is derived from Time.time rather than counted up frame by frame. For example,
    /// SetNetTime(5000) at Time.time 10 stores 4990, so two seconds later this returns 5002.
    /// </summary>
    public double GetTimeSeconds() => m_netTime + Time.time;
    public DateTime GetTime() => new DateTime(2040, 1, 1).AddSeconds(GetTimeSeconds());
    public void SetNetTime(double time) => m_netTime = time - Time.time;

    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => null;
    public ZRpc GetServerRPC() => null;
    public List<PlayerInfo> GetPlayerList() => m_players;
    public int GetNrOfPlayers() => Math.Max(1, m_players.Count);
    public void GetOtherPublicPlayers(List<PlayerInfo> playerList) { }
    public List<ZDO> GetAllCharacterZDOS() => new List<ZDO>();
    public Vector3 GetReferencePosition() => m_referencePosition;
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;
}
