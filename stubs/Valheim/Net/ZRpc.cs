// Stand-in for the game's ZRpc and ZNetPeer: the connection to one other peer and what is known of
// him. No socket is opened: what this peer sends over a connection is written down in
// ZRpc.m_sent, where the host program can show it, and what the other side sends arrives through
// ZNet's RPC_ methods, called by the host program (see GameStandIn).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZRpc
{
    /// <summary>Stand-in only: every message sent to another peer, oldest first.</summary>
    public static readonly List<string> m_sent = new List<string>();

    /// <summary>Who is at the other end, as shown in m_sent.</summary>
    public string m_remote;

    public ZRpc(string remote)
    {
        m_remote = remote;
    }

    public void Invoke(string method, params object[] parameters)
    {
        string line = "to " + m_remote + ": " + method + "(" + string.Join(", ", parameters.Select(p => p?.ToString() ?? "null")) + ")";
        m_sent.Add(line);
        Debug.Log("ZRpc " + line);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = string.Empty;
    public ZDOID m_characterID = ZDOID.None;

    /// <summary>Whether the server asked this peer for the world password.</summary>
    public bool m_passwordAsked;

    public ZNetPeer(ZRpc rpc)
    {
        m_rpc = rpc;
    }

    public bool IsReady() => m_uid != 0L;
}
