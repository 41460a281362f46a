// Stand-in for the game's Game: the running world on this peer. Once ZNet is ready it looks each
// frame for a spawn point (FindSpawnPoint) and spawns the local player there (OnSpawned); after a
// death it respawns him. The selected character profile carries him from world to world; Logout
// saves it and goes back to the start menu.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    private static readonly Dictionary<string, PlayerProfile> s_profiles = new Dictionary<string, PlayerProfile>();

    public static Game instance;

    /// <summary>The selected character profile's file name.</summary>
    public static string m_profileFilename;

    public bool m_firstSpawn = true;
    public bool m_respawnAfterDeath;
    public string m_StartLocation = "StartTemple";

    private float m_respawnAt = -1f;
    private bool m_shuttingDown;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    internal static PlayerProfile Profile(string filename)
    {
        if (!s_profiles.TryGetValue(filename, out PlayerProfile profile))
        {
            s_profiles[filename] = profile = new PlayerProfile(filename, 1000000L + new System.Random().Next(0, int.MaxValue));
        }
        return profile;
    }

    public PlayerProfile GetPlayerProfile() => Profile(m_profileFilename ?? string.Empty);

    private void Update()
    {
        if (m_shuttingDown || ZNet.instance == null || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return;
        if (m_respawnAt >= 0f)
        {
            if (Time.time < m_respawnAt) return;
            m_respawnAt = -1f;
            m_respawnAfterDeath = true;
            if (Player.m_localPlayer == null) return;
            // What the dead player kept (his equipment, skills, knowledge) comes back with him.
            SavePlayerProfile(false, false);
            ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
            return;
        }
        if (Player.m_localPlayer == null && FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, Time.deltaTime)) SpawnPlayer(point);
    }

    /// <summary>
    /// Where the player comes in: where he last left this world, or else (and after a death) at
    /// the start location, once its area is loaded. False while there is no such point yet.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        point = Vector3.zero;
        usedLogoutPoint = !m_respawnAfterDeath && GetPlayerProfile().TryGetLogoutPoint(ZNet.instance.WorldName, out point);
        if (!usedLogoutPoint && !ZoneSystem.instance.GetLocationIcon(m_StartLocation, out point)) return false;
        ZNet.instance.SetReferencePosition(point);
        return ZNetScene.instance.IsAreaReady(point);
    }

    private void SpawnPlayer(Vector3 point)
    {
        Player player = GameStandIn.CreatePlayer(ZNet.GetUID(), GetPlayerProfile().GetName(), point);
        Player.m_localPlayer = player;
        player.gameObject.AddComponent<PlayerController>();
        GetPlayerProfile().LoadPlayerData(player);
        player.OnSpawned(m_firstSpawn);
        m_firstSpawn = false;
        m_respawnAfterDeath = false;
    }

    /// <summary>The dead player gets up again after <paramref name="delay"/> seconds.</summary>
    public void RequestRespawn(float delay)
    {
        m_respawnAt = Time.time + delay;
    }

    public void SavePlayerProfile(bool setLogoutPoint, bool logoutAfterSave)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        GetPlayerProfile().SavePlayerData(player);
        if (setLogoutPoint && !player.IsDead()) GetPlayerProfile().SetLogoutPoint(ZNet.instance.WorldName, player.transform.position);
    }

    /// <summary>Leaves the world: the profile is saved, the world closed and, by default, the start menu shown.</summary>
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        if (save) SavePlayerProfile(true, true);
        GameStandIn.UnloadWorld(changeToStartScene);
    }
}
