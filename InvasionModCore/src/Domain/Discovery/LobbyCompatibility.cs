// Why one world can or cannot be entered, decided in code instead of strewn across the screen: the reason is the same in the list, in the button and in the world gate.

namespace InvasionMod.Core.Domain.Discovery
{
    /// <summary>
    /// Reason is null only for Ok. Every Blocked verdict carries whatever text its caller passed.
    /// </summary>
    public sealed class LobbyCompatibility
    {
        private LobbyCompatibility(bool compatible, string reason)
        {
            Compatible = compatible;
            Reason = reason;
        }

        public bool Compatible { get; }

        public string Reason { get; }

        public static LobbyCompatibility Blocked(string reason)
        {
            return new LobbyCompatibility(false, reason);
        }

        public static readonly LobbyCompatibility Ok = new LobbyCompatibility(true, null);
    }
}
