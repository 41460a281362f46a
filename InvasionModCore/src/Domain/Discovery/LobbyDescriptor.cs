// What a world announces about itself while browsing, without entering it. That is what decides whether an entry is offered: version, mods, item filter and world tier, all read from the lobby data before anyone enters, because entering a foreign world to find the answer writes in it.

namespace InvasionMod.Core.Domain.Discovery
{
    public sealed class LobbyDescriptor
    {
        public ulong LobbyId { get; set; }

        public ulong OwnerId { get; set; }

        public string Label { get; set; }

        public string WorldName { get; set; }

        public bool NeedsPassword { get; set; }

        public string WorldPassword { get; set; }

        /// <summary>
        /// Starts at -1, so a lobby that never set its rank is not read as rank 0.
        /// </summary>
        public int Tier { get; set; } = -1;

        public string TierText { get; set; }

        public string OwnerName { get; set; }

        public string OwnerVersion { get; set; }

        public string ModsFingerprint { get; set; }

        public bool CreativeUsed { get; set; }
    }
}
