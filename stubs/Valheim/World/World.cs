// Stand-in for the game's World, SaveSystem, PlatformPrefs, PlayerProfile and Version: the saved
// worlds and character, kept in memory for the life of the process (the host program adds the
// worlds), the preferences, and the game's version.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class World
{
    public string m_name;
    public string m_seedName;

    /// <summary>The world's global keys (bosses defeated, modifiers), saved with it.</summary>
    internal HashSet<string> m_globalKeys = new HashSet<string>();

    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
    }

    public override string ToString() => m_name;

    /// <summary>Stand-in only: the world as read from its save, a new object at each read, as the game reads it.</summary>
    internal World Read() => new World(m_name, m_seedName) { m_globalKeys = m_globalKeys };
}

public static class SaveSystem
{
    private static readonly List<World> s_worlds = new List<World>();

    public static List<World> GetWorldList() => s_worlds.Select(w => w.Read()).ToList();

    /// <summary>Stand-in only: the saved world of that name, made if there is none.</summary>
    public static World AddWorld(string name, string seed)
    {
        World world = s_worlds.FirstOrDefault(w => w.m_name == name);
        if (world == null) s_worlds.Add(world = new World(name, seed));
        return world.Read();
    }
}

public static class PlatformPrefs
{
    private static readonly Dictionary<string, string> s_values = new Dictionary<string, string>();

    public static string GetString(string key, string defaultValue = "") =>
        s_values.TryGetValue(key, out string value) ? value : defaultValue;

    public static void SetString(string key, string value) => s_values[key] = value;
}

/// <summary>A character as saved between worlds: what it carries, knows and has eaten, and where it left each world.</summary>
public class PlayerProfile
{
    private readonly string m_playerName;
    private readonly long m_playerID;
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private readonly Dictionary<Skills.SkillType, float> m_skills = new Dictionary<Skills.SkillType, float>();
    private readonly List<Player.Food> m_foods = new List<Player.Food>();
    private readonly Dictionary<string, Vector3> m_logoutPoints = new Dictionary<string, Vector3>();
    private string m_guardianPower = string.Empty;

    public PlayerProfile(string playerName, long playerID)
    {
        m_playerName = playerName;
        m_playerID = playerID;
    }

    public string GetName() => m_playerName;

    public long GetPlayerID() => m_playerID;

    public void SavePlayerData(Player player)
    {
        m_items.Clear();
        m_items.AddRange(player.GetInventory().GetAllItems().Select(i => i.Clone()));
        m_knownMaterial.Clear();
        m_knownMaterial.UnionWith(player.m_knownMaterial);
        m_customData.Clear();
        foreach (var pair in player.m_customData) m_customData[pair.Key] = pair.Value;
        m_skills.Clear();
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList()) m_skills[skill.m_info.m_skill] = skill.m_level;
        m_guardianPower = player.GetGuardianPowerName();
        m_foods.Clear();
        m_foods.AddRange(player.m_foods);
    }

    internal void LoadPlayerData(Player player)
    {
        player.SetPlayerName(m_playerName);
        foreach (ItemDrop.ItemData item in m_items)
        {
            ItemDrop.ItemData copy = item.Clone();
            player.GetInventory().GetAllItems().Add(copy);
            if (copy.m_equipped) player.GetComponent<VisEquipment>()?.Show(copy);
        }
        player.m_knownMaterial.UnionWith(m_knownMaterial);
        foreach (var pair in m_customData) player.m_customData[pair.Key] = pair.Value;
        foreach (var pair in m_skills) player.GetSkills().SetLevel(pair.Key, pair.Value);
        player.SetGuardianPower(m_guardianPower);
        player.m_foods.AddRange(m_foods);
    }

    internal void SetLogoutPoint(string world, Vector3 point) => m_logoutPoints[world] = point;

    internal bool TryGetLogoutPoint(string world, out Vector3 point) => m_logoutPoints.TryGetValue(world, out point);
}

public static class Version
{
    /// <summary>Peers with another network version cannot play together.</summary>
    public const uint m_networkVersion = 41;

    public static string GetVersionString() => "1.0.0";
}
