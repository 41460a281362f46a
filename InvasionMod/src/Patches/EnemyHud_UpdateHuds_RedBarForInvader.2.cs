using System.Collections.Generic;
using HarmonyLib;
using InvasionMod.Infrastructure.Valheim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InvasionMod.Patches;

// Appended to EnemyHud.UpdateHuds, the one place that owns every colour of the world
// bars. Running after it keeps the game's own passes from overwriting our paint, so
// an invader's bar and name always read as hostile.
[HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
internal static class EnemyHud_UpdateHuds_RedBarForInvader
{
    // The name colour is the read at a glance.
    private static readonly Color NameColor = Color.red;

    // The outline is what keeps a hunter readable against sky, water and foliage.
    // It is only written when it differs from the wanted value.
    private const float OutlineWidth = 0.25f;
    private static readonly Color OutlineColor = Color.black;

    private struct NameStyle
    {
        public Color Color;
        public float OutlineWidth;
        public Color32 OutlineColor;
    }

    // Which bars are currently ours, and the look the label wore before. A map rather than a flag
    // on the HudData: the hud belongs to the game and is recycled through a pool, so nothing of
    // ours may ride along on it.
    private static readonly Dictionary<EnemyHud.HudData, NameStyle> _painted
        = new Dictionary<EnemyHud.HudData, NameStyle>();
    private static readonly List<EnemyHud.HudData> _gone = new List<EnemyHud.HudData>();

    private static void Postfix(EnemyHud __instance)
    {
        // No hud map means there is nothing to paint or restore this frame.
        if (__instance.m_huds == null) return;

        Player local = Player.m_localPlayer;
        // Closed huds are dropped before painting, so a recycled HudData never restores an earlier
        // player's look.
        ForgetClosedHuds(__instance);

        foreach (KeyValuePair<Character, EnemyHud.HudData> entry in __instance.m_huds)
        {
            // Our own bar is never ours to paint, and the map mixes creatures and players.
            if (!(entry.Key is Player p) || p == local) continue;
            // A null value is skipped, because the patch has no bar or label to paint.
            if (entry.Value == null) continue;

            if (InvaderTag.IsInvader(p))
                Paint(entry.Value);
            else
                Unpaint(entry.Value);
        }
    }

    // The label's own look is recorded the first time this patch paints it, and
    // restored as soon as its player is no longer an invader.
    private static void Paint(EnemyHud.HudData hud)
    {
        if (hud.m_healthFastFriendly != null)
            hud.m_healthFastFriendly.SetColor(NameColor);
        if (hud.m_healthSlow != null)
            hud.m_healthSlow.SetColor(NameColor);

        TMP_Text name = hud.m_name;
        if (name == null) return;

        // Only the first paint records the style, so the red look is never recorded as the
        // original.
        if (!_painted.ContainsKey(hud))
            _painted[hud] = new NameStyle
            {
                Color = name.color,
                OutlineWidth = name.outlineWidth,
                OutlineColor = name.outlineColor
            };

        // Each property is only written when it differs, so an unchanged label is not touched
        // every frame.
        if (name.color != NameColor)
            name.color = NameColor;
        if (!Mathf.Approximately(name.outlineWidth, OutlineWidth))
            name.outlineWidth = OutlineWidth;
        if (!name.outlineColor.Equals((Color32)OutlineColor))
            name.outlineColor = OutlineColor;
    }

    private static void Unpaint(EnemyHud.HudData hud)
    {
        // The bars are reset on every non-invader each frame, while the label is restored only
        // when it was painted.
        if (hud.m_healthFastFriendly != null)
            hud.m_healthFastFriendly.ResetColor();
        if (hud.m_healthSlow != null)
            hud.m_healthSlow.ResetColor();

        // A label that was never painted keeps whatever style the game gave it.
        if (hud.m_name == null || !_painted.TryGetValue(hud, out NameStyle look)) return;

        _painted.Remove(hud);
        hud.m_name.color = look.Color;
        hud.m_name.outlineWidth = look.OutlineWidth;
        hud.m_name.outlineColor = look.OutlineColor;
    }

    // Entries whose bar the game has taken apart. Dropping them keeps the dictionary
    // from outgrowing the session.
    private static void ForgetClosedHuds(EnemyHud enemyHud)
    {
        // With nothing painted there is no need to walk the game's map.
        if (_painted.Count == 0) return;

        // Removal goes through _gone, because removing from a dictionary while enumerating it
        // throws.
        _gone.Clear();
        foreach (EnemyHud.HudData painted in _painted.Keys)
        {
            // A hud whose character is destroyed, or is no longer in the map, has been taken apart
            // or pooled.
            if (painted.m_character == null || !enemyHud.m_huds.ContainsKey(painted.m_character))
                _gone.Add(painted);
        }

        foreach (EnemyHud.HudData hud in _gone)
            _painted.Remove(hud);
    }
}
