/*
 * Marks the local player's networked object with a boolean flag while the visit session says this
 * client is an invader, and lets other code test any player for that flag. Tick is meant to be
 * called repeatedly: it writes the flag once, and only from the client that owns the player's
 * object.
 */
using InvasionMod.Core.Domain.Visit;
using System;

namespace InvasionMod.Infrastructure.Valheim
{
    public sealed class InvaderTag
    {
        private const string Key = "InvasionMod_Invader";
        private readonly VisitSession _visit;

        public InvaderTag(VisitSession visit)
        {
            _visit = visit ?? throw new ArgumentNullException(nameof(visit));
        }

        /// <summary>
        /// A player with no network view or no ZDO counts as not an invader rather than throwing.
        /// </summary>
        internal static bool IsInvader(Player player) => player != null && player.m_nview != null && player.m_nview.GetZDO()?.GetBool(Key, false) == true;

        public void Tick()
        {
            if (!_visit.IsInvader) return;

            Player player = Player.m_localPlayer;
            ZDO zdo = player != null && player.m_nview != null && player.m_nview.IsOwner() ? player.m_nview.GetZDO() : null;
            // Returning when the flag is already set keeps later ticks from writing the ZDO again.
            if (zdo == null || zdo.GetBool(Key, false)) return;

            zdo.Set(Key, true);
        }
    }
}
