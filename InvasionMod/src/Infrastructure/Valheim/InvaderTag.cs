using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>
    /// Marca al jugador que invade en el ZDO de su personaje: la bandera de
    /// invasor, la racha con la que selló el pacto y el segundo del reloj de
    /// ZNet en que llegó. Va en el jugador, no en una pieza, y viaja con él.
    /// La racha guardada del jugador local vive en su custom data.
    /// </summary>
    public sealed class InvaderTag : IStreakStore
    {
        /// <summary>
        /// The flag and the two keys below live in the character's ZDO, which other peers read
        /// through IsInvader, so every side must use the same strings.
        /// </summary>
        private const string Key = "InvasionMod_Invader";
        private const string ArrivedAtKey = "InvasionMod_InvaderAt";

        /// <summary>La racha en el ZDO. La custom data del jugador la guarda
        /// con ese mismo nombre, a proposito.</summary>
        private const string StreakKey = "InvasionMod_Streak";

        /// <summary>
        /// Same text as StreakKey, but this one is a key in m_customData on the local player, not
        /// in the ZDO.
        /// </summary>
        private const string SavedStreakKey = "InvasionMod_Streak";

        private readonly VisitSession _visit;

        public InvaderTag(VisitSession visit)
        {
            _visit = visit ?? throw new ArgumentNullException(nameof(visit));
        }

        /// <summary>Lectura del tag de invasor sin conocer la partida.</summary>
        internal static bool IsInvader(Player player)
        {
            var zdo = ZdoOf(player);
            // No player, no view or no ZDO reads the same as an absent flag: not an invader.
            return zdo != null && zdo.GetBool(Key, false);
        }

        /// <summary>¿El peer es un invasor?</summary>
        internal static bool IsInvaderPeer(long peer)
            => IsInvader(CovenantTag.FindPlayer(peer));

        /// <summary>El segundo del reloj de ZNet en el que la visita empezo,
        /// segun el tag. 0 si ese jugador no es invasor o aun no ha llegado
        /// su tag.</summary>
        internal static double ArrivedAt(Player player)
        {
            var zdo = ZdoOf(player);
            // Stored as whole seconds, so a clock at 1234.7 comes back as 1234.
            return zdo == null ? 0.0 : zdo.GetLong(ArrivedAtKey, 0);
        }

        /// <summary>La racha que SELLO el pacto de ese jugador. 0 si no hay tag.</summary>
        internal static int Streak(Player player)
        {
            var zdo = ZdoOf(player);
            return zdo == null ? 0 : zdo.GetInt(StreakKey, 0);
        }

        private static ZDO ZdoOf(Player player)
            => player != null && player.m_nview != null ? player.m_nview.GetZDO() : null;

        /// <summary>Reescribe la marca si se ha perdido, mientras la visita
        /// sea de invasor.</summary>
        public void Tick()
        {
            // Cheap once marked: Mark sees the flag and writes nothing.
            if (!_visit.IsInvader) return;
            MarkLocalPlayer();
        }

        /// <summary>Asienta la marca en el jugador local con la racha guardada.</summary>
        internal bool MarkLocalPlayer()
            => Mark(Player.m_localPlayer, Read());

        /// <summary>Asienta la marca en un jugador cuyo ZDO nos pertenece. Solo
        /// la primera vez se escriben la racha y la hora de llegada; despues
        /// no se retocan. false si no hay ZDO propio.</summary>
        internal static bool Mark(Player player, int streak = 0)
        {
            var nview = player != null ? player.m_nview : null;
            // Only the owner may write the ZDO; a non-owner gets false and nothing is set.
            var zdo = nview != null && nview.IsOwner() ? nview.GetZDO() : null;
            if (zdo == null) return false;
            // The flag gates the block, so streak and arrival time are set once. Later calls with
            // another streak change nothing until the flag is gone.
            if (!zdo.GetBool(Key, false))
            {
                zdo.Set(Key, true);
                zdo.Set(StreakKey, streak);
                // El reloj de ZNet existe en los dos lados.
                zdo.Set(ArrivedAtKey, ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L);
            }
            return true;
        }

        /// <summary>La racha guardada en el jugador local. 0 si no hay.</summary>
        public int Read()
        {
            var player = Player.m_localPlayer;
            // A missing key and unparsable text both give 0.
            if (player != null && player.m_customData.TryGetValue(SavedStreakKey, out var raw)
                && int.TryParse(raw, out var streak))
                return streak;
            return 0;
        }

        public void Write(int streak)
        {
            var player = Player.m_localPlayer;
            // Kept as decimal text; Read turns it back into a number with int.TryParse.
            if (player != null) player.m_customData[SavedStreakKey] = streak.ToString();
        }
    }
}
