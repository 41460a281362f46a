// One world as the search sees it: the room data (what it announces) together with the verdict on whether it can be entered. Building it from the room data never asks the room itself.

namespace InvasionMod.Core.Domain.Discovery
{
    public sealed class WorldListing
    {
        /// <summary>
        /// Neither lobby nor compatibility may be null: both are read unconditionally.
        /// </summary>
        public WorldListing(LobbyDescriptor lobby, LobbyCompatibility compatibility)
        {
            LobbyId = lobby.LobbyId;
            OwnerId = lobby.OwnerId;
            WorldName = lobby.WorldName;
            TierText = lobby.TierText;
            Tier = lobby.Tier;
            // Only the owner name and owner version are turned into empty strings here. The other
            // texts are copied as they arrive and may be null.
            OwnerName = lobby.OwnerName ?? string.Empty;
            OwnerVersion = lobby.OwnerVersion ?? string.Empty;
            NeedsPassword = lobby.NeedsPassword;
            WorldPassword = lobby.WorldPassword;
            Compatible = compatibility.Compatible;
            Reason = compatibility.Reason;
        }

        public ulong LobbyId { get; }

        public ulong OwnerId { get; }

        public string WorldName { get; }

        public string TierText { get; }

        public int Tier { get; }

        public string OwnerName { get; }

        public string OwnerVersion { get; }

        public bool NeedsPassword { get; }

        public string WorldPassword { get; }

        public bool Compatible { get; }

        public string Reason { get; }

        public string Label
        {
            get
            {
                // For example, "Alpha  [Meadows]  -  Owner". The owner part is dropped when
                // OwnerName is empty.
                string label = WorldName + "  [" + TierText + "]";
                return string.IsNullOrEmpty(OwnerName) ? label : label + "  -  " + OwnerName;
            }
        }
    }
}
