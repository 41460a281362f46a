using System;

namespace InvasionMod.Core.Domain.Visit
{
    /// <summary>How a banner's title is coloured.</summary>
    public enum BannerStyle
    {
        Threat,
        Triumph,
        Somber
    }

    /// <summary>The generated sound that goes with a banner.</summary>
    public enum BannerSound
    {
        None,
        Thunder,
        Triumph
    }

    /// <summary>
    /// The full-width card shown at the turning points of an invasion. Its texts are decided here,
    /// so the screen only draws them.
    /// </summary>
    public sealed class Banner
    {
        public Banner(string title, string subtitle, BannerStyle style, BannerSound sound)
        {
            Title = title ?? string.Empty;
            Subtitle = subtitle ?? string.Empty;
            Style = style;
            Sound = sound;
        }

        public string Title { get; }

        public string Subtitle { get; }

        public BannerStyle Style { get; }

        public BannerSound Sound { get; }

        /// <summary>The invader arrived in the host's world.</summary>
        public static Banner Invading(string worldShortName)
        {
            return new Banner("Invading", "You arrived at '" + worldShortName + "'.", BannerStyle.Threat, BannerSound.Thunder);
        }

        /// <summary>
        /// The invader slew the host. The reward and the pact's line are added when there is one.
        /// </summary>
        public static Banner HostSlain(string reward, string covenantLine)
        {
            string subtitle = "You killed the host.";
            if (!string.IsNullOrEmpty(reward))
            {
                subtitle += " Reward: " + reward + ", delivered when you arrive at your world.";
            }

            if (!string.IsNullOrEmpty(covenantLine))
            {
                subtitle += " " + covenantLine;
            }

            return new Banner("Victory", subtitle, BannerStyle.Triumph, BannerSound.Triumph);
        }

        /// <summary>The host of the invaded world died at another's hand.</summary>
        public static Banner HostFallen(string hostName, bool goingHome)
        {
            string notice = (string.IsNullOrEmpty(hostName) ? "The host" : "The host " + hostName) +
                            " has died. The invasion is over.";
            return new Banner("Host fallen", goingHome ? notice + " Returning to your world..." : notice,
                BannerStyle.Somber, BannerSound.None);
        }

        /// <summary>Host side: he died, which ends the invasion. An empty killer name names nobody.</summary>
        public static Banner HostDied(string killerName)
        {
            return new Banner("Defeated",
                (string.IsNullOrEmpty(killerName) ? "You died" : killerName + " killed you") +
                ". The invasion is over: the invaders return to their worlds.",
                BannerStyle.Somber, BannerSound.None);
        }

        /// <summary>The invader died in the host's world and goes home.</summary>
        public static Banner InvaderDied(string slainBy)
        {
            return new Banner("You died",
                (string.IsNullOrEmpty(slainBy) ? string.Empty : "Slain by " + slainBy + ". ") + "Returning to your world...",
                BannerStyle.Somber, BannerSound.None);
        }
    }

    /// <summary>A banner's opacity over its life: fade in, hold, fade out.</summary>
    public static class BannerTimeline
    {
        public const float Life = 3.9f;
        public const float FadeIn = 0.4f;
        public const float FadeOut = 0.8f;

        /// <summary>0 before the start and from Life on; 1 while held.</summary>
        public static float Alpha(float elapsed)
        {
            if (elapsed <= 0f || elapsed >= Life)
            {
                return 0f;
            }

            if (elapsed < FadeIn)
            {
                return elapsed / FadeIn;
            }

            return Math.Min(1f, (Life - elapsed) / FadeOut);
        }
    }
}
