// Stand-in for the game's ZNet: this peer's session, as the server of its world or as a client of
// another's. No socket is opened. A server lists the peers that connect (the host program plays
// their side through GameStandIn); a client has one peer, the server, whose answers the host
// program plays too. The handshake goes: the client sends ServerHandshake; the server answers
// ClientHandshake (asking the world password or not); the client answers PeerInfo (with the
// password, typed in the password dialog if the game has none to give); the server checks it and
// answers PeerInfo. Peer info packages hold: uid, version, position, player name, then the
// password (from a client) or the world name and seed (from the server).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected,
        ErrorConnectFailed,
        ErrorPassword,
        ErrorKicked,
    }

    /// <summary>This peer's uid: the setting ZNET_STANDIN_UID, or a random number.</summary>
    private static readonly long s_uid =
        long.TryParse(Environment.GetEnvironmentVariable("ZNET_STANDIN_UID"), out long uid) && uid != 0L
            ? uid
            : 1000000000L + new System.Random().Next(0, int.MaxValue);
    private static bool s_startAsServer;
    private static bool s_openServer;
    private static bool s_publicServer;
    private static string s_serverPassword = string.Empty;
    private static World s_world;
    private static ServerJoinData s_joinServer;

    /// <summary>The error that ended the last connection, shown by the start menu.</summary>
    internal static ConnectionStatus s_lastError;

    public static ZNet instance;

    public RectTransform m_passwordDialog;

    /// <summary>Stand-in only: set by the host program to make the link to the server count as bad.</summary>
    public bool m_badConnection;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZRoutedRpc m_routedRpc;
    private World m_world;
    private bool m_isServer;
    private ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    private Vector3 m_referencePosition;
    private bool m_publicReferencePosition;
    private double m_netTime = 2300.0;
    private ZRpc m_tempPasswordRPC;

    internal static void SetServer(bool openServer, bool publicServer, string password, World world)
    {
        s_startAsServer = true;
        s_openServer = openServer;
        s_publicServer = publicServer;
        s_serverPassword = password ?? string.Empty;
        s_world = world;
    }

    internal static void SetServerHost(ServerJoinData joinData)
    {
        s_startAsServer = false;
        s_joinServer = joinData;
        s_world = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        s_lastError = ConnectionStatus.None;
        m_isServer = s_startAsServer;
        m_routedRpc = new ZRoutedRpc(m_isServer);
        BuildPasswordDialog();
        if (m_isServer)
        {
            m_world = s_world;
            m_connectionStatus = ConnectionStatus.Connected;
            WorldGenerator.Initialize(m_world);
            if (s_openServer && ZSteamMatchmaking.instance != null)
            {
                ZSteamMatchmaking.instance.RegisterServer(m_world.m_name, s_serverPassword.Length > 0, s_publicServer);
            }
        }
        else
        {
            ulong host = s_joinServer != null ? s_joinServer.m_steamUser : 0UL;
            var peer = new ZNetPeer(new ZRpc("server " + host));
            m_peers.Add(peer);
            m_connectionStatus = ConnectionStatus.Connecting;
            peer.m_rpc.Invoke("ServerHandshake");
        }
    }

    private void BuildPasswordDialog()
    {
        var dialog = new GameObject("PasswordDialog", typeof(RectTransform));
        dialog.transform.SetParent(transform, false);
        var field = new GameObject("PasswordInput", typeof(RectTransform));
        field.transform.SetParent(dialog.transform, false);
        field.AddComponent<TMP_InputField>().onSubmit.AddListener(OnPasswordEntered);
        dialog.SetActive(false);
        m_passwordDialog = (RectTransform)dialog.transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_netTime += Time.deltaTime;
        if (Player.m_localPlayer != null) m_referencePosition = Player.m_localPlayer.transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_rpc.Invoke("Disconnect");
        if (m_isServer && ZSteamMatchmaking.instance != null) ZSteamMatchmaking.instance.UnregisterServer();
        if (instance == this) instance = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
    }

    public static long GetUID() => s_uid;

    public static World GetWorldIfIsHost() => instance != null && instance.m_isServer ? instance.m_world : null;

    public static ConnectionStatus GetConnectionStatus() => instance != null ? instance.m_connectionStatus : s_lastError;

    public static bool IsPasswordDialogShowing() =>
        instance != null && instance.m_passwordDialog != null && instance.m_passwordDialog.gameObject.activeSelf;

    public bool IsServer() => m_isServer;

    internal string WorldName => m_world != null ? m_world.m_name : string.Empty;

    public List<ZNetPeer> GetPeers() => m_peers.Where(p => p.IsReady()).ToList();

    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);

    public bool HasBadConnection() => m_badConnection;

    public double GetTimeSeconds() => m_netTime;

    public Vector3 GetReferencePosition() => m_referencePosition;

    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;

    public bool IsReferencePositionPublic() => m_publicReferencePosition;

    public void SetPublicReferencePosition(bool pub) => m_publicReferencePosition = pub;

    /// <summary>Server: a client says hello. The world password is asked unless the platform handed it over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ServerHandshake(ZRpc rpc, string platformPassword)
    {
        ZNetPeer peer = PeerOf(rpc);
        if (peer == null || !m_isServer) return;
        peer.m_passwordAsked = s_serverPassword.Length > 0 && platformPassword != s_serverPassword;
        rpc.Invoke("ClientHandshake", peer.m_passwordAsked);
    }

    /// <summary>
    /// Client: the server's answer. A password the game already has (FejdStartup.ServerPassword)
    /// is sent at once; otherwise the password dialog opens.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ClientHandshake(ZRpc rpc, bool needPassword, string serverPasswordSalt)
    {
        if (!needPassword)
        {
            SendPeerInfo(rpc, string.Empty);
        }
        else if (!string.IsNullOrEmpty(FejdStartup.ServerPassword))
        {
            SendPeerInfo(rpc, FejdStartup.ServerPassword);
        }
        else
        {
            m_tempPasswordRPC = rpc;
            m_passwordDialog.GetComponentInChildren<TMP_InputField>(true).text = string.Empty;
            m_passwordDialog.gameObject.SetActive(true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPasswordEntered(string pwd)
    {
        if (m_tempPasswordRPC == null) return;
        m_passwordDialog.gameObject.SetActive(false);
        SendPeerInfo(m_tempPasswordRPC, pwd);
        m_tempPasswordRPC = null;
    }

    private void SendPeerInfo(ZRpc rpc, string password)
    {
        string name = Game.instance != null ? Game.instance.GetPlayerProfile().GetName() : string.Empty;
        rpc.Invoke("PeerInfo", GetUID(), global::Version.GetVersionString(), m_referencePosition, name, password);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = PeerOf(rpc);
        if (peer == null) return;
        long uid = pkg.ReadLong();
        string version = pkg.ReadString();
        Vector3 position = pkg.ReadVector3();
        string name = pkg.ReadString();
        if (m_isServer)
        {
            string password = pkg.ReadString();
            if (version != global::Version.GetVersionString()) { Refuse(peer, ConnectionStatus.ErrorVersion); return; }
            if (peer.m_passwordAsked && password != s_serverPassword) { Refuse(peer, ConnectionStatus.ErrorPassword); return; }
            Accept(peer, uid, name, position);
            rpc.Invoke("PeerInfo", GetUID(), global::Version.GetVersionString(), m_referencePosition, Game.instance.GetPlayerProfile().GetName(), m_world.m_name, m_world.m_seedName);
        }
        else
        {
            m_world = new World(pkg.ReadString(), pkg.ReadString());
            WorldGenerator.Initialize(m_world);
            m_connectionStatus = ConnectionStatus.Connected;
            Accept(peer, uid, name, position);
        }
    }

    private void Accept(ZNetPeer peer, long uid, string name, Vector3 position)
    {
        peer.m_uid = uid;
        peer.m_playerName = name;
        m_routedRpc.AddPeer(peer);
    }

    private void Refuse(ZNetPeer peer, ConnectionStatus error)
    {
        peer.m_rpc.Invoke("Error", error);
        Disconnect(peer);
    }

    /// <summary>Sends the peer away.</summary>
    public void InternalKick(ZNetPeer peer)
    {
        if (peer == null || !m_isServer) return;
        Refuse(peer, ConnectionStatus.ErrorKicked);
    }

    /// <summary>
    /// Drops a peer and his objects. A client that loses the server keeps the error and goes back
    /// to the start menu, which shows it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        m_routedRpc.RemovePeer(peer);
        if (ZNetScene.instance != null && peer.m_uid != 0L)
        {
            foreach (ZDO zdo in ZNetScene.instance.m_instances.Keys.Where(z => z.GetOwner() == peer.m_uid)) zdo.m_valid = false;
        }
        if (m_isServer) return;
        if (m_connectionStatus == ConnectionStatus.Connected || m_connectionStatus == ConnectionStatus.Connecting)
        {
            m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        }
        s_lastError = m_connectionStatus;
        if (Game.instance != null) Game.instance.Logout(true, true);
    }

    /// <summary>Stand-in only: the server's end of a client's connection, or null on a server.</summary>
    internal ZNetPeer ServerPeer => m_isServer ? null : m_peers.FirstOrDefault();

    /// <summary>Stand-in only: a peer opens a connection to this server.</summary>
    internal ZNetPeer AddConnection(string remote)
    {
        var peer = new ZNetPeer(new ZRpc(remote));
        m_peers.Add(peer);
        return peer;
    }

    /// <summary>Stand-in only: the server ends this client's connection with an error.</summary>
    internal void LoseServer(ConnectionStatus status)
    {
        m_connectionStatus = status;
        if (ServerPeer != null) Disconnect(ServerPeer);
    }

    private ZNetPeer PeerOf(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);
}
