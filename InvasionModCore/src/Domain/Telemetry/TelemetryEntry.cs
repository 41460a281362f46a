using System;
using System.Collections.Generic;

namespace InvasionMod.Core.Domain.Telemetry
{
    /// <summary>One line waiting to be shipped: an event (EventName set) or a log line.</summary>
    public sealed class TelemetryEntry
    {
        public TelemetryEntry(DateTime utc, string level, string eventName, string message)
        {
            Utc = utc;
            Level = level;
            EventName = eventName;
            Message = message;
        }

        public DateTime Utc { get; }

        public string Level { get; }

        /// <summary>Null for a plain log line.</summary>
        public string EventName { get; }

        public string Message { get; }
    }

    /// <summary>Keeps the user's own names (profile folder, account name) out of what is shipped.</summary>
    public static class TelemetryText
    {
        public const string Redacted = "<user>";

        /// <summary>Every secret in the text, in any case, becomes Redacted. Null stays null.</summary>
        public static string Scrub(string message, IReadOnlyList<string> secrets)
        {
            if (string.IsNullOrEmpty(message) || secrets == null)
            {
                return message;
            }

            string text = message;
            foreach (string secret in secrets)
            {
                if (!string.IsNullOrEmpty(secret))
                {
                    text = text.Replace(secret, Redacted, StringComparison.OrdinalIgnoreCase);
                }
            }

            return text;
        }
    }
}
