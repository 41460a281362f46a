// When each known player was last counted for a duty done in this world, keyed before asking: Valheim name-matches every PlayerInfo, so "kill the invader, win a token" would otherwise be a token-and-kick mill — two accounts trading the same death.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace InvasionMod.Core.Domain.Covenants
{
    public sealed class TokenCooldowns
    {
        public const long CooldownSeconds = 60L * 60L;

        /// <summary>
        /// Values are Unix-style "until" timestamps in seconds. Keys are name hashes, not names.
        /// </summary>
        private readonly Dictionary<uint, long> _until = new Dictionary<uint, long>();

        /// <summary>
        /// The saved form is "hash:until" pairs joined by commas. Malformed pairs are skipped
        /// silently, and for a repeated hash the last pair wins.
        /// </summary>
        public static TokenCooldowns Parse(string saved)
        {
            TokenCooldowns cooldowns = new TokenCooldowns();
            if (string.IsNullOrEmpty(saved))
            {
                return cooldowns;
            }

            foreach (string item in saved.Split(','))
            {
                string[] pair = item.Split(':');
                uint key;
                long until;
                if (pair.Length == 2 &&
                    uint.TryParse(pair[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out key) &&
                    long.TryParse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out until))
                {
                    cooldowns._until[key] = until;
                }
            }

            return cooldowns;
        }

        public bool IsCooling(string victim, long now)
        {
            long until;
            // Cooling ends exactly at until: at now == until a token is granted again.
            return _until.TryGetValue(Hash(victim), out until) && now < until;
        }

        public void Mark(string victim, long now)
        {
            // Marking again restarts the full hour from now. It does not extend the remaining
            // time.
            _until[Hash(victim)] = now + CooldownSeconds;
        }

        public string Serialize(long now)
        {
            StringBuilder saved = new StringBuilder();
            foreach (KeyValuePair<uint, long> pair in _until)
            {
                // Expired entries are dropped on save, so the saved string only holds cooldowns
                // still running.
                if (pair.Value <= now)
                {
                    continue;
                }

                if (saved.Length > 0)
                {
                    saved.Append(',');
                }

                saved.Append(pair.Key.ToString(CultureInfo.InvariantCulture)).Append(':').Append(pair.Value.ToString(CultureInfo.InvariantCulture));
            }

            return saved.ToString();
        }

        /// <summary>
        /// Case-insensitive: the same character playing from another client must not shed the cooldown by typing its own name.
        /// </summary>
        private static uint Hash(string victim)
        {
            // Names are lower-cased and hashed into 32 bits. Two names with the same hash share
            // one cooldown, and null counts as an empty name.
            unchecked
            {
                uint hash = 2166136261u;
                string name = (victim ?? string.Empty).ToLowerInvariant();
                for (int i = 0; i < name.Length; i++)
                {
                    hash = (hash ^ name[i]) * 16777619u;
                }

                return hash;
            }
        }
    }
}
