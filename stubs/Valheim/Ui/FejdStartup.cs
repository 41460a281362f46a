// Stand-in for the game's start menu (FejdStartup): the character profiles, the world start panel
// (the world, the open / public / crossplay toggles and the server password) and the join of a
// server, with the panel that tells why a connection failed. Starting or joining loads the world
// on the next frame, as the game loads its main scene.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    /// <summary>The password the game answers a server with without asking (as a join dialog sets it).</summary>
    public static string ServerPassword { get; set; } = string.Empty;

    public World m_world;
    public Toggle m_openServerToggle;
    public Toggle m_publicServerToggle;
    public Toggle m_crossplayServerToggle;
    public TMP_InputField m_serverPassword;
    public int m_minimumPasswordLength = 5;
    public bool m_startingWorld;
    public ServerJoinData m_joinServer = ServerJoinData.None;
    public GameObject m_connectionFailedPanel;
    public TMP_Text m_connectionFailedError;
    public List<PlayerProfile> m_profiles;

    private bool m_joining;

    private void Awake()
    {
        instance = this;
        m_openServerToggle = Ui<Toggle>("Open server");
        m_publicServerToggle = Ui<Toggle>("Public server");
        m_crossplayServerToggle = Ui<Toggle>("Crossplay");
        m_serverPassword = Ui<TMP_InputField>("Server password");
        m_connectionFailedPanel = new GameObject("ConnectionFailed", typeof(RectTransform));
        m_connectionFailedPanel.transform.SetParent(transform, false);
        m_connectionFailedError = Ui<TMP_Text>("Error", m_connectionFailedPanel.transform);
        m_connectionFailedPanel.SetActive(false);
        if (string.IsNullOrEmpty(Game.m_profileFilename)) Game.m_profileFilename = SteamFriends.GetPersonaName();
        m_profiles = new List<PlayerProfile> { Game.Profile(Game.m_profileFilename) };
        if (ZNet.s_lastError != ZNet.ConnectionStatus.None) ShowConnectionError("$error_" + ZNet.s_lastError.ToString().Replace("Error", "").ToLowerInvariant());
        ZNet.s_lastError = ZNet.ConnectionStatus.None;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private T Ui<T>(string label, Transform parent = null) where T : Component
    {
        var go = new GameObject(label, typeof(RectTransform));
        go.transform.SetParent(parent ?? transform, false);
        return go.AddComponent<T>();
    }

    /// <summary>Each frame: a world started or joined is loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_startingWorld || m_joining) GameStandIn.LoadWorld();
    }

    /// <summary>
    /// Starts the chosen world as its host. An open public world needs a password of the minimum
    /// length, or it does not start.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWorldStart()
    {
        if (m_world == null || m_startingWorld) return;
        bool open = m_openServerToggle.isOn;
        string password = m_serverPassword.text ?? string.Empty;
        if (open && m_publicServerToggle.isOn && password.Length < m_minimumPasswordLength)
        {
            ShowConnectionError("$menu_passwordtooshort");
            return;
        }
        PlatformPrefs.SetString("world", m_world.m_name);
        ZNet.SetServer(open, m_publicServerToggle.isOn, open ? password : string.Empty, m_world);
        m_startingWorld = true;
    }

    /// <summary>Joins the server m_joinServer names.</summary>
    public void JoinServer()
    {
        if (m_joinServer == null || m_joinServer.m_type == ServerJoinData.JoinType.None)
        {
            ShowConnectionError("$error_connectfailed");
            return;
        }
        ZNet.SetServerHost(m_joinServer);
        m_joining = true;
    }

    private void ShowConnectionError(string error)
    {
        m_connectionFailedPanel.SetActive(true);
        m_connectionFailedError.text = error;
    }
}
