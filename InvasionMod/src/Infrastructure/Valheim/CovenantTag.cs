/*
 * Publishes the local player's covenant badge as an integer in that player's ZDO so every machine
 * can read it. Tick marks the local player with the badge from CovenantProgress; Mark writes only
 * on the owning machine and only when the stored code differs. Read decodes any player's code,
 * falling back to None when there is no view or ZDO. FindPlayer maps a peer id to a loaded Player,
 * and TitledName builds the titled display name from the read badge.
 */
using InvasionMod.Core.Application.UseCases;
using InvasionMod.Core.Domain.Covenants;
using UnityEngine;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>Marca en la red el pacto de quien lleva placa.</summary>
    public sealed class CovenantTag
    {
        /// <summary>
        /// ZDO key of the badge code; a player who never wrote it reads as 0, which Read hands to
        /// FromCode.
        /// </summary>
        private const string Key = "InvasionMod_PactBadge";
        private readonly CovenantProgress _progress;

        public CovenantTag(CovenantProgress progress)
        {
            // A null progress fails at construction, not on the first Tick.
            _progress = progress ?? throw new System.ArgumentNullException(nameof(progress));
        }

        public void Tick()
        {
            // Before the local player spawns nothing is written.
            if (Player.m_localPlayer != null)
            {
                Mark(Player.m_localPlayer, _progress.Badge);
            }
        }

        /// <summary>La marca de cualquier jugador, leida de su ZDO.</summary>
        internal static CovenantBadge Read(Player player)
        {
            // Any null link from player to view to ZDO yields None instead of throwing.
            var zdo = player == null || player.m_nview == null ? null : player.m_nview.GetZDO();
            return zdo == null
                ? CovenantBadge.None
                : CovenantBadge.FromCode(zdo.GetInt(Key, 0));
        }

        /// <summary>El ZDO solo se escribe desde donde se es owner.</summary>
        internal static void Mark(Player player, CovenantBadge badge)
        {
            // Only the owner's ZDO is written; comparing first means an unchanged badge does not
            // set the value again on every Tick.
            var zdo = player != null && player.m_nview != null && player.m_nview.IsOwner() ? player.m_nview.GetZDO() : null;
            if (zdo != null && zdo.GetInt(Key, 0) != badge.Code)
            {
                zdo.Set(Key, badge.Code);
            }
        }

        internal static Player FindPlayer(long peer)
        {
            // Peer 0 is treated as no peer at all.
            if (peer == 0L)
            {
                return null;
            }
            // The local peer resolves straight to the local player; any other peer is found by
            // scanning loaded players by owner.
            if (ZNet.instance != null && peer == ZNet.GetUID())
            {
                return Player.m_localPlayer;
            }
            foreach (var candidate in Player.GetAllPlayers())
            {
                if (candidate != null && candidate.GetOwner() == peer)
                {
                    return candidate;
                }
            }
            // Null when no loaded player is owned by that peer.
            return null;
        }

        /// <summary>El nombre con el titulo de su placa, o null si la placa no lleva titulo.</summary>
        internal static string TitledName(Player player)
        {
            if (player == null)
            {
                return null;
            }
            var badge = Read(player);
            // A badge without a title gives null, so callers keep the plain name.
            return badge.Title == null
                ? null
                : CovenantTable.TitledName(player.GetPlayerName(), badge);
        }
    }
}
