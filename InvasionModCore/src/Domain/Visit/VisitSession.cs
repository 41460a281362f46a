using System.Collections.Generic;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Tiers;

namespace InvasionMod.Core.Domain.Visit
{
    /// <summary>
    /// The local player's part in the current session: the gate of the foreign world he stands
    /// in, whether he came as an invader, and, on the host, which peers invade. One instance lives
    /// for the whole game; leaving a world resets it.
    /// </summary>
    public sealed class VisitSession
    {
        private readonly HashSet<long> _invaders = new HashSet<long>();
        private HostSkills _hostSkills = HostSkills.Unknown;

        /// <summary>
        /// The tier cap of the visited world. Outside a foreign world it is TierScale.Max, which
        /// caps nothing.
        /// </summary>
        public int Tier { get; private set; } = TierScale.Max;

        /// <summary>True once the host of a foreign world has sent its gate.</summary>
        public bool InForeignWorld { get; private set; }

        /// <summary>The host's skills sent with the gate; Unknown until then.</summary>
        public HostSkills HostSkills => _hostSkills;

        /// <summary>True when this player arrived in the foreign world through an invasion.</summary>
        public bool IsInvader { get; private set; }

        /// <summary>Host side: this world is open to invasions.</summary>
        public bool WorldOpen { get; set; }

        /// <summary>PvP switched on by hand (the PvP key), kept on until switched off.</summary>
        public bool PvpManual { get; set; }

        /// <summary>Client side: the host said that his world is being invaded.</summary>
        public bool WorldInvaded { get; private set; }

        /// <summary>Host side: how many peers are in the world as invaders.</summary>
        public int InvaderCount => _invaders.Count;

        /// <summary>
        /// The host's gate arrived. The tier is taken as given (the caller clamps it); a null
        /// skill snapshot counts as Unknown.
        /// </summary>
        public void EnterForeignWorld(int tier, HostSkills hostSkills)
        {
            InForeignWorld = true;
            Tier = tier;
            _hostSkills = hostSkills ?? HostSkills.Unknown;
        }

        /// <summary>The traveller arrived as an invader with this character tier.</summary>
        public void MarkInvader(int characterTier)
        {
            IsInvader = true;
        }

        public void SetWorldInvaded(bool invaded)
        {
            WorldInvaded = invaded;
        }

        /// <summary>False when the peer was already counted.</summary>
        public bool AddInvader(long peer)
        {
            return _invaders.Add(peer);
        }

        /// <summary>False when the peer was not an invader.</summary>
        public bool RemoveInvader(long peer)
        {
            return _invaders.Remove(peer);
        }

        public void ClearInvaders()
        {
            _invaders.Clear();
        }

        public bool IsInvaderPeer(long peer)
        {
            return _invaders.Contains(peer);
        }

        /// <summary>PvP must be on: switched on by hand, or an invasion forces it.</summary>
        public bool IsPvpForced(InvasionStatus status)
        {
            return PvpManual || (status != null && status.ForcesPvp);
        }

        /// <summary>Back to the constructed state, on leaving a world.</summary>
        public void Reset()
        {
            _invaders.Clear();
            _hostSkills = HostSkills.Unknown;
            Tier = TierScale.Max;
            InForeignWorld = false;
            IsInvader = false;
            WorldOpen = false;
            PvpManual = false;
            WorldInvaded = false;
        }
    }
}
