// Stand-in for the game's Character and HitData: a networked creature with health. Damage reaches
// RPC_Damage, which only the owner of the character applies; at no health OnDeath runs. A dead
// creature leaves the scene (a player's own death is Player's).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = string.Empty;
    public bool m_boss;
    public float m_health = 100f;
    public ZNetView m_nview;
    public HitData m_lastHit;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public long GetOwner() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetOwner() : 0L;

    public bool IsDead() => m_health <= 0f;

    public Vector3 GetCenterPoint() => transform.position + new Vector3(0f, 1f, 0f);

    /// <summary>A hit on this character: it goes to RPC_Damage, sent by the attacker's peer.</summary>
    public void Damage(HitData hit)
    {
        Character attacker = hit.GetAttacker();
        RPC_Damage(attacker != null ? attacker.GetOwner() : ZNet.GetUID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner() || IsDead()) return;
        m_lastHit = hit;
        m_health -= hit.m_damage;
        if (m_health > 0f) return;
        m_health = 0f;
        OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>Shows a message to this character's player; other characters have no screen.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showAlways = false)
    {
    }
}

public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
    }

    public float m_damage;
    public ZDOID m_attacker = ZDOID.None;
    public HitType m_hitType;

    /// <summary>The attacking character, when it is loaded here.</summary>
    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}
