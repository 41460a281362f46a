// Stand-in only (the game has no such class): where the game itself would act, for the program
// that hosts the stand-ins (the start). Boot starts the game at its start menu. The other peers
// of a session are not here, so their side is played through the entry points below: on a server,
// a peer connecting (handshake and peer info) and his character appearing; on a client, the
// server's answers and its end of the connection; on either side, a hit from one character on
// another and a creature (a boss) appearing. Routed calls from another peer come in through
// ZRoutedRpc.instance.Deliver; what this peer sends is in ZRoutedRpc.m_sent and ZRpc.m_sent.
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameStandIn
{
    private static GameObject s_systems;
    private static GameObject s_tombstone;
    private static GameObject s_menu;
    private static GameObject s_world;

    /// <summary>
    /// Starts the game: the lasting systems (Steam matchmaking, messages, popups, audio, music and
    /// the item database, which the host then fills) and the start menu.
    /// </summary>
    public static void Boot()
    {
        if (s_systems != null) return;
        ZSteamMatchmaking.Initialize();
        s_systems = new GameObject("_GameSystems");
        s_systems.AddComponent<MessageHud>();
        s_systems.AddComponent<UnifiedPopup>();
        s_systems.AddComponent<AudioMan>();
        s_systems.AddComponent<MusicMan>();
        s_systems.AddComponent<ObjectDB>();
        s_tombstone = new GameObject("Player_tombstone");
        s_tombstone.transform.SetParent(s_systems.transform, false);
        s_tombstone.AddComponent<Container>();
        s_tombstone.AddComponent<TombStone>();
        ShowMenu();
    }

    /// <summary>
    /// A server: peer <paramref name="uid"/> connects and answers the handshake with
    /// <paramref name="password"/> (and the platform's password, if any). A known uid reconnects
    /// over his old connection. Gives the peer, or null if the server refused him.
    /// </summary>
    public static ZNetPeer PeerConnects(long uid, string name, string password, string platformPassword = "")
    {
        ZNet net = ZNet.instance;
        ZNetPeer peer = net.GetPeer(uid) ?? net.AddConnection("peer " + uid);
        net.RPC_ServerHandshake(peer.m_rpc, platformPassword);
        var info = new ZPackage();
        info.Write(uid);
        info.Write(global::Version.GetVersionString());
        info.Write(Vector3.zero);
        info.Write(name);
        info.Write(password ?? string.Empty);
        net.RPC_PeerInfo(peer.m_rpc, new ZPackage(info.GetArray()));
        return net.GetPeer(uid);
    }

    /// <summary>
    /// Another peer's character appears here, owned by <paramref name="owner"/>; on a server it
    /// becomes that peer's character.
    /// </summary>
    public static Player SpawnRemotePlayer(long owner, string name, Vector3 position)
    {
        Player player = CreatePlayer(owner, name, position);
        ZNetPeer peer = ZNet.instance.GetPeer(owner);
        if (peer != null) peer.m_characterID = player.m_nview.GetZDO().m_uid;
        return player;
    }

    /// <summary>A client: the server answers the handshake, asking the world password or not.</summary>
    public static void ServerAnswersHandshake(bool needPassword)
    {
        ZNet.instance.RPC_ClientHandshake(ZNet.instance.ServerPeer.m_rpc, needPassword, string.Empty);
    }

    /// <summary>A client: the server accepts him and tells its uid, its player's name and its world.</summary>
    public static void ServerAccepts(long hostUid, string hostName, string worldName, string worldSeed)
    {
        var info = new ZPackage();
        info.Write(hostUid);
        info.Write(global::Version.GetVersionString());
        info.Write(Vector3.zero);
        info.Write(hostName);
        info.Write(worldName);
        info.Write(worldSeed);
        ZNet.instance.RPC_PeerInfo(ZNet.instance.ServerPeer.m_rpc, new ZPackage(info.GetArray()));
    }

    /// <summary>A client: the server ends the connection (a wrong password, a kick, the host gone).</summary>
    public static void ServerDrops(ZNet.ConnectionStatus error)
    {
        ZNet.instance.LoseServer(error);
    }

    /// <summary>
    /// <paramref name="attacker"/> (null for the world) hits <paramref name="victim"/> for
    /// <paramref name="damage"/>; enough damage kills.
    /// </summary>
    public static HitData Hit(Character victim, Character attacker, float damage)
    {
        ZDO by = attacker != null && attacker.m_nview != null ? attacker.m_nview.GetZDO() : null;
        var hit = new HitData
        {
            m_damage = damage,
            m_attacker = by != null ? by.m_uid : ZDOID.None,
            m_hitType = attacker is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
        };
        victim.Damage(hit);
        return hit;
    }

    /// <summary>A creature of the prefab <paramref name="prefabName"/> (such as a boss), one of the scene's prefabs, appears, owned here.</summary>
    public static Character SpawnCreature(string prefabName, Vector3 position, bool boss)
    {
        if (ZNetScene.instance.GetPrefab(Utils.StableHash(prefabName)) == null) ZNetScene.instance.m_prefabs.Add(Prefab(prefabName));
        GameObject go = WorldObject(prefabName, position);
        go.AddComponent<ZNetView>();
        Character creature = go.AddComponent<Character>();
        creature.m_name = prefabName;
        creature.m_boss = boss;
        return creature;
    }

    internal static Player CreatePlayer(long owner, string name, Vector3 position)
    {
        GameObject go = WorldObject("Player", position);
        ZDO zdo = go.AddComponent<ZNetView>().GetZDO();
        if (owner != ZNet.GetUID())
        {
            zdo.m_uid = new ZDOID(owner, zdo.m_uid.ID);
            zdo.SetOwner(owner);
        }
        go.AddComponent<VisEquipment>();
        Player player = go.AddComponent<Player>();
        player.SetPlayerName(name);
        player.m_tombstone = s_tombstone;
        return player;
    }

    private static GameObject WorldObject(string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_world.transform, false);
        go.transform.position = position;
        return go;
    }

    private static void ShowMenu()
    {
        s_menu = new GameObject("_Menu");
        s_menu.AddComponent<FejdStartup>();
        SceneManager.LoadScene("start");
    }

    /// <summary>The world scene: ZNet (server or client, as the menu set it) and the world's systems.</summary>
    internal static void LoadWorld()
    {
        Object.Destroy(s_menu);
        s_world = new GameObject("_GameMain");
        s_world.AddComponent<ZNet>();
        ZNetScene scene = s_world.AddComponent<ZNetScene>();
        scene.m_prefabs.Add(Prefab("Player"));
        scene.m_prefabs.Add(Incinerator());
        s_world.AddComponent<ZoneSystem>();
        s_world.AddComponent<EnvMan>();
        s_world.AddComponent<Game>();
        s_world.AddComponent<EnemyHud>();
        s_world.AddComponent<GameCamera>();
        SceneManager.LoadScene("main");
    }

    internal static void UnloadWorld(bool showMenu)
    {
        foreach (TombStone grave in TombStone.m_graves.ToArray()) Object.Destroy(grave.gameObject);
        Object.Destroy(s_world);
        s_world = null;
        if (showMenu) ShowMenu();
    }

    private static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(s_world.transform, false);
        return prefab;
    }

    /// <summary>A placeholder of the incinerator: its lightning strike holds a harmful area and a collider.</summary>
    private static GameObject Incinerator()
    {
        GameObject incinerator = Prefab("incinerator");
        GameObject lightning = Prefab("lightningAOE");
        var area = new GameObject("aoe");
        area.transform.SetParent(lightning.transform, false);
        ZNetView.m_forceDisableInit = true;
        area.AddComponent<ZNetView>();
        ZNetView.m_forceDisableInit = false;
        area.AddComponent<Aoe>();
        area.AddComponent<Collider>();
        incinerator.AddComponent<Incinerator>().m_lightingAOEs = lightning;
        return incinerator;
    }
}
