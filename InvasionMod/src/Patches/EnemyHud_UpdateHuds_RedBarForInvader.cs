/*
 * Recolours the enemy HUD entries of other players after each EnemyHud.UpdateHuds. Invaders get
 * red health bars and a red, outlined name. Blue-covenant players get a blue name while an
 * invasion is active, and everyone else is restored. A covenant title line, cloned from the name
 * text, appears above the name whenever CovenantTable.PlateTitle returns one. Two static
 * dictionaries keyed by HudData keep each name's style from before its first paint and each title
 * line, so Unpaint can restore and ShowTitle can reuse. ForgetClosedHuds prunes both dictionaries
 * first on every pass.
 */
using HarmonyLib;
using InvasionMod.Composition;
using InvasionMod.Core.Domain.Covenants;
using InvasionMod.Infrastructure.Valheim;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace InvasionMod.Patches
{
    // La barra de vida y el nombre van rojos para el invasor; durante una invasion el defensor lleva el nombre en azul.
    // Arriba del nombre va el titulo del pacto, sin tocar el nombre propio.
    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
    internal static class EnemyHud_UpdateHuds_RedBarForInvader
    {
        private static readonly Color InvaderNameColor = Color.red;
        private static readonly Color DefenderNameColor = new Color(0.35f, 0.65f, 1f, 1f);
        private const float OutlineWidth = 0.25f;
        private static readonly Color OutlineColor = Color.black;
        /// <summary>
        /// The name's own colour and outline, recorded only on the first PaintName for that HUD, so
        /// later frames never overwrite the original with the painted style.
        /// </summary>
        private static readonly Dictionary<EnemyHud.HudData, NameStyle> _painted = new Dictionary<EnemyHud.HudData, NameStyle>();

        private const string TitleObjectName = "invasionmod_titulo";
        private const float TitleSizeFactor = 0.75f;
        private const float TitleLineHeight = 1.15f;
        private static readonly Color RedTitleColor = new Color(0.9f, 0.4f, 0.35f, 1f);
        private static readonly Color BlueTitleColor = new Color(0.6f, 0.82f, 1f, 1f);
        private static readonly Color HighestTitleColor = new Color(1f, 0.8f, 0.3f, 1f);
        /// <summary>
        /// The cloned text objects sit under the name's parent in the scene; this only keeps a
        /// reference to each one and the name's original position.
        /// </summary>
        private static readonly Dictionary<EnemyHud.HudData, TitleLine> _titles = new Dictionary<EnemyHud.HudData, TitleLine>();

        private static void Postfix(EnemyHud __instance)
        {
            if (__instance.m_huds == null) return;
            Player local = Player.m_localPlayer;

            // Pruning runs before the loop because the loop only visits HUDs that still exist, so
            // entries for closed HUDs would otherwise never be removed.
            ForgetClosedHuds(__instance);

            foreach (KeyValuePair<Character, EnemyHud.HudData> pair in __instance.m_huds)
            {
                // Only other players are handled: the local player's own HUD and non-player
                // characters are left as the game drew them.
                if (!(pair.Key is Player player) || player == local || pair.Value == null) continue;

                bool isInvader = InvaderTag.IsInvader(player);
                bool underInvasion = ModServices.StatusProvider.InvasionActive;
                CovenantBadge badge = CovenantTag.Read(player);
                // The invader check comes first, so an invader whose badge is Blue still gets red;
                // Blue defenders have their bars reset in case they were painted red earlier.
                if (isInvader) Paint(pair.Value);
                else if (underInvasion && badge.Covenant == Covenant.Blue)
                {
                    ResetBars(pair.Value);
                    PaintName(pair.Value, DefenderNameColor);
                }
                else Unpaint(pair.Value);

                // Runs for every case, including after Unpaint; a null title hides the line and
                // puts the name back.
                ShowTitle(pair.Value, CovenantTable.PlateTitle(badge, isInvader, underInvasion), badge);
            }
        }

        private sealed class TitleLine
        {
            public TMP_Text Text;
            /// <summary>
            /// Where the name sat when the title was built, used as the base for both the raised
            /// and the restored position.
            /// </summary>
            public Vector2 NameHome;
        }

        private struct NameStyle
        {
            public Color Color;
            public float OutlineWidth;
            public Color32 OutlineColor;
        }

        // El titulo ocupa una linea arriba del nombre, que sube para dejarle lugar y vuelve a su sitio al ocultarlo.
        private static void ShowTitle(EnemyHud.HudData hud, string title, CovenantBadge badge)
        {
            TMP_Text name = hud.m_name;
            if (name == null) return;

            _titles.TryGetValue(hud, out TitleLine line);
            if (title == null)
            {
                // Restores only when the title is currently shown, so the name isn't repositioned
                // every frame while no title is needed.
                if (line != null && line.Text != null && line.Text.gameObject.activeSelf)
                {
                    line.Text.gameObject.SetActive(false);
                    name.rectTransform.anchoredPosition = line.NameHome;
                }
                return;
            }

            // Also rebuilds when the cloned text was destroyed, since Unity's overloaded equality
            // reports a destroyed object as null.
            if (line == null || line.Text == null) line = BuildTitle(hud);

            // Assigns only on change, so the same text and colour aren't reassigned every frame.
            if (line.Text.text != title) line.Text.text = title;
            // Rank 2 or above is gold regardless of covenant. Otherwise Red is red and
            // anything else is blue.
            Color color = badge.Rank >= CovenantTable.MaxRank ? HighestTitleColor
                : badge.Covenant == Covenant.Red ? RedTitleColor
                : BlueTitleColor;
            if (line.Text.color != color) line.Text.color = color;
            if (!line.Text.gameObject.activeSelf)
            {
                line.Text.gameObject.SetActive(true);
                // The name rises by the title's font size times 1.15; for a name at size 20 the
                // title is 15, so the name moves up 17.25 units.
                name.rectTransform.anchoredPosition = line.NameHome + (Vector2.up * (line.Text.fontSize * TitleLineHeight));
            }
        }

        private static TitleLine BuildTitle(EnemyHud.HudData hud)
        {
            TMP_Text name = hud.m_name;
            // The clone keeps the name's font, alignment and material, and shares its parent so it
            // follows the HUD.
            TMP_Text text = UnityEngine.Object.Instantiate(name, name.transform.parent);
            text.gameObject.name = TitleObjectName;
            // Starting inactive matters: ShowTitle's activation branch is what raises the name,
            // and it only runs for an inactive title.
            text.gameObject.SetActive(false);
            text.fontSize = name.fontSize * TitleSizeFactor;
            // No wrapping and overflow allowed, so a long title stays on the single line above the
            // name.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            TitleLine line = new TitleLine { Text = text, NameHome = name.rectTransform.anchoredPosition };
            _titles[hud] = line;
            return line;
        }

        private static void Paint(EnemyHud.HudData hud)
        {
            // Only the friendly fast bar and the slow bar are recoloured; ResetBars undoes exactly
            // these two.
            if (hud.m_healthFastFriendly != null) hud.m_healthFastFriendly.SetColor(Color.red);
            if (hud.m_healthSlow != null) hud.m_healthSlow.SetColor(Color.red);
            PaintName(hud, InvaderNameColor);
        }

        private static void PaintName(EnemyHud.HudData hud, Color color)
        {
            TMP_Text name = hud.m_name;
            if (name == null) return;
            // Captured only if absent, because after the first frame name.color already holds the
            // painted colour.
            if (!_painted.ContainsKey(hud))
                _painted[hud] = new NameStyle { Color = name.color, OutlineWidth = name.outlineWidth, OutlineColor = name.outlineColor };

            if (name.color != color) name.color = color;
            if (!Mathf.Approximately(name.outlineWidth, OutlineWidth)) name.outlineWidth = OutlineWidth;
            // The outline colour is stored as Color32, so the constant is converted before
            // comparing and assigning.
            if (!name.outlineColor.Equals((Color32)OutlineColor)) name.outlineColor = (Color32)OutlineColor;
        }

        // Devuelve las barras de vida a su color original.
        private static void ResetBars(EnemyHud.HudData hud)
        {
            if (hud.m_healthFastFriendly != null) hud.m_healthFastFriendly.ResetColor();
            if (hud.m_healthSlow != null) hud.m_healthSlow.ResetColor();
        }

        private static void Unpaint(EnemyHud.HudData hud)
        {
            ResetBars(hud);

            // A name that was never painted has nothing to restore; removing the entry lets the
            // next PaintName capture a fresh original.
            if (hud.m_name == null || !_painted.TryGetValue(hud, out NameStyle before)) return;
            _painted.Remove(hud);
            hud.m_name.color = before.Color;
            hud.m_name.outlineWidth = before.OutlineWidth;
            hud.m_name.outlineColor = before.OutlineColor;
        }

        // Olvida los huds cuyo personaje ya no esta; si no hay nada guardado no hace nada.
        private static readonly List<EnemyHud.HudData> _gone = new List<EnemyHud.HudData>();

        private static void ForgetClosedHuds(EnemyHud enemyHud)
        {
            // Skips all work on the common frames where nothing has been painted or titled.
            if (_painted.Count == 0 && _titles.Count == 0) return;

            _gone.Clear();
            // Keys are collected into _gone first because removing from a dictionary while
            // enumerating its Keys would throw; a HUD present in both dictionaries is listed
            // twice, and the repeated Remove does nothing.
            CollectClosed(enemyHud, _painted.Keys);
            CollectClosed(enemyHud, _titles.Keys);
            foreach (EnemyHud.HudData hud in _gone)
            {
                _painted.Remove(hud);
                _titles.Remove(hud);
            }
        }

        private static void CollectClosed(EnemyHud enemyHud, IEnumerable<EnemyHud.HudData> huds)
        {
            // A HUD is gone when its character is null, which includes a destroyed one, or when
            // EnemyHud no longer lists that character.
            foreach (EnemyHud.HudData hud in huds)
                if (hud.m_character == null || !enemyHud.m_huds.ContainsKey(hud.m_character)) _gone.Add(hud);
        }
    }
}
