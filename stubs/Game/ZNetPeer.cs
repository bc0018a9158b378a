// Stand-in for the host game: ZNetPeer, one connected peer.
using UnityEngine;

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_server;

    public bool IsReady() => true;
    public Vector3 GetRefPos() => m_refPos;
}
