// Stand-in for the game's Player: the local player (m_localPlayer) or another peer's character.
// It keeps its name, PvP flag (in its ZDO), known materials, custom data, skills, foods and guardian
// power. Its death leaves a tombstone with what it carried (equipment aside), tells every peer
// through RPC_OnDeath, and asks Game for a respawn.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    private const float BaseHealth = 25f;
    private const float BaseStamina = 50f;
    private const float GuardianPowerCooldown = 1200f;
    private static readonly List<Player> s_players = new List<Player>();

    public static Player m_localPlayer;

    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public List<Food> m_foods = new List<Food>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public GameObject m_tombstone;
    public float m_maxHealth = BaseHealth;
    public float m_maxStamina = BaseStamina;
    public float m_maxEitr;

    private string m_playerName = string.Empty;
    private Skills m_skills;
    private string m_guardianPower = string.Empty;
    private float m_guardianPowerReadyAt;
    private GameObject m_hovering;

    public override void Awake()
    {
        base.Awake();
        m_skills = new Skills(this);
        s_players.Add(this);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public string GetPlayerName() => m_playerName;

    public void SetPlayerName(string name) => m_playerName = name ?? string.Empty;

    public Skills GetSkills() => m_skills;

    /// <summary>
    /// Only death blocks input in this stub. The game also refuses input while menus, chat or other
    /// windows are open.
    /// </summary>
    public bool TakeInput() => !IsDead();

    public GameObject GetHoverObject() => m_hovering;

    public bool InInterior() => false;

    public bool IsPVPEnabled() => m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().GetBool("pvp");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPVP(bool enabled)
    {
        if (m_nview == null || !m_nview.IsOwner() || IsPVPEnabled() == enabled) return;
        m_nview.GetZDO().Set("pvp", enabled);
        Message(MessageHud.MessageType.Center, enabled ? "$msg_pvpon" : "$msg_pvpoff");
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showAlways = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, showAlways);
    }

    protected override void ItemPicked(ItemDrop.ItemData item)
    {
        AddKnownItem(item);
        base.ItemPicked(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (m_knownMaterial.Add(item.m_shared.m_name)) Message(MessageHud.MessageType.TopLeft, "$msg_newitem " + item.m_shared.m_name);
    }

    /// <summary>Eats an item with food values; at most three foods at once.</summary>
    public bool EatFood(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (shared.m_food <= 0f && shared.m_foodStamina <= 0f && shared.m_foodEitr <= 0f) return false;
        if (m_foods.Count >= 3 || m_foods.Any(f => f.m_name == shared.m_name)) return false;
        m_foods.Add(new Food { m_name = shared.m_name, m_item = item, m_health = shared.m_food, m_stamina = shared.m_foodStamina, m_eitr = shared.m_foodEitr });
        if (item.m_stack > 1) item.m_stack--;
        else m_inventory.RemoveItem(item);
        UpdateFood();
        return true;
    }

    /// <summary>Each frame the local player's maxima follow the foods he has eaten.</summary>
    private void Update()
    {
        if (this == m_localPlayer) UpdateFood();
    }

    private void UpdateFood()
    {
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        m_maxHealth = hp;
        m_maxStamina = stamina;
        m_maxEitr = eitr;
        m_health = Mathf.Min(m_health, m_maxHealth);
    }

    /// <summary>Base values plus every food eaten.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        // Every food counts in full until death clears the list. In the game a food's values fade
        // as it is digested.
        hp = BaseHealth + m_foods.Sum(f => f.m_health);
        stamina = BaseStamina + m_foods.Sum(f => f.m_stamina);
        eitr = m_foods.Sum(f => f.m_eitr);
    }

    public void SetGuardianPower(string name) => m_guardianPower = name ?? string.Empty;

    public string GetGuardianPowerName() => m_guardianPower;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower()
    {
        if (string.IsNullOrEmpty(m_guardianPower)) return false;
        if (Time.time < m_guardianPowerReadyAt)
        {
            Message(MessageHud.MessageType.Center, "$msg_powernotready");
            return false;
        }
        return ActivateGuardianPower();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ActivateGuardianPower()
    {
        m_guardianPowerReadyAt = Time.time + GuardianPowerCooldown;
        Message(MessageHud.MessageType.TopLeft, "$msg_poweractivated " + m_guardianPower);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSkillLevelup(Skills.SkillType skill, float level)
    {
        Message(MessageHud.MessageType.TopLeft, "$msg_skillup " + skill + " " + (int)level);
    }

    /// <summary>The character is in the world: it may act.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        // The spawnValkyrie flag is ignored here. When it is true, the game brings the player down
        // with a valkyrie.
        m_health = m_maxHealth;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        CreateTombStone();
        // Death clears the foods but leaves the skills untouched in this stub. In the game, death
        // also lowers the player's skills.
        m_foods.Clear();
        m_nview.GetZDO().Set("dead", true);
        RPC_OnDeath(ZNet.GetUID());
        Message(MessageHud.MessageType.Center, "$msg_youdied");
        if (this == m_localPlayer && Game.instance != null) Game.instance.RequestRespawn(10f);
    }

    /// <summary>What every peer does when this character dies: the body falls.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OnDeath(long sender)
    {
        m_health = 0f;
    }

    /// <summary>A tombstone takes everything the player carries but what is equipped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        if (m_inventory.GetAllItems().Count == 0) return;
        UnequipAllItems();
        GameObject grave = Object.Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
        Inventory into = grave.GetComponent<Container>().GetInventory();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().Where(i => !i.m_equipped).ToList())
        {
            m_inventory.RemoveItem(item);
            into.AddItem(item);
        }
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        grave.GetComponent<TombStone>().Setup(m_playerName, profile != null ? profile.GetPlayerID() : 0L);
    }
}
