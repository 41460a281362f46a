// The one place where the rules of faith live: thresholds, titles, what counts and every message the player reads. The rest of the mod asks here and moves nothing, which is what makes this testable without a game running: no wait, no titles and no vanity must ever be decidable in two places at once.

using System;
using System.Globalization;

namespace InvasionMod.Core.Domain.Covenants
{
    public static class CovenantTable
    {
        public const int MaxRank = 2;

        public const int TokensForRank1 = 3;
        public const int TokensForRank2 = 10;

        // A day between changes: long enough that swearing is a decision, short enough that realising you chose wrong is not the end of the game.
        public const long ChangeWaitSeconds = 24L * 60L * 60L;

        // Where the decision is taken. The teaching lives here instead of in a panel any server could forget to announce.
        public const string StonesHint = "[E] Swear a pact";
        public const string GoToStones = "Go to the Sacrificial Stones to change your pact.";
        public const string AlreadySworn = "You already follow this pact.";
        public const string NoPactToRenounce = "You follow no pact.";

        /// <summary>
        /// 0–2 tokens is rank 0, 3–9 is rank 1, and 10 or more is MaxRank.
        /// </summary>
        public static int RankOf(int tokens)
        {
            if (tokens >= TokensForRank2)
            {
                return MaxRank;
            }

            return tokens >= TokensForRank1 ? 1 : 0;
        }

        /// <summary>
        /// How many tokens the rank after the given one asks for, or null when there is not one.
        /// </summary>
        public static int? NextRankTokens(int rank)
        {
            switch (rank)
            {
                case 0: return TokensForRank1;
                case 1: return TokensForRank2;
                default: return null;
            }
        }

        public static bool Earns(Covenant covenant, CovenantDeed deed)
        {
            return (covenant == Covenant.Red && deed == CovenantDeed.SlewHost) ||
                   (covenant == Covenant.Blue && deed == CovenantDeed.SlewInvader);
        }

        /// <summary>
        /// Only the saved strings "1" and "2" yield a covenant. Empty, null, other numbers or
        /// non-numeric text all give None.
        /// </summary>
        public static Covenant Parse(string saved)
        {
            int number;
            if (!int.TryParse(saved, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ||
                (number != 1 && number != 2))
            {
                return Covenant.None;
            }

            return (Covenant)number;
        }

        public static string ShortName(Covenant covenant)
        {
            switch (covenant)
            {
                case Covenant.Red: return "Red";
                case Covenant.Blue: return "Blue";
                default: return "None";
            }
        }

        public static string TokenName(Covenant covenant)
        {
            switch (covenant)
            {
                case Covenant.Red: return "Raider's Mark";
                case Covenant.Blue: return "Shield Oath";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// The title, or null when the rank has none. Only Rank 1 and 2 have one: rank 0 is what a character arrives with and announcing it on every plate would be noise, and a code above two names a title that does not exist. A null must mean no title in every place that asks, because an empty string is not safe in all of them.
        /// </summary>
        public static string Title(Covenant covenant, int rank)
        {
            if (covenant == Covenant.Red)
            {
                if (rank >= MaxRank)
                {
                    return "Jarl of Ruin";
                }

                return rank == 1 ? "Raider" : null;
            }

            if (covenant == Covenant.Blue)
            {
                if (rank >= MaxRank)
                {
                    return "Shield of Midgard";
                }

                return rank == 1 ? "Shieldbearer" : null;
            }

            return null;
        }

        /// <summary>
        /// The default title for a plate: the covenant's own deed — imposing defeat for Red, slaying an invader for Blue — is what flies its banner. But only when fighting is allowed: a name takes seconds to retitle, and an invader dropped by one second too early is a character whose gear should never have reached it.
        /// </summary>
        public static string PlateTitle(CovenantBadge badge, bool isInvader, bool invasionActive)
        {
            // An invader shows only a Red title. A non-invader shows only a Blue title, and only
            // while an invasion is active.
            if (isInvader)
            {
                return badge.Covenant == Covenant.Red ? badge.Title : null;
            }

            return invasionActive && badge.Covenant == Covenant.Blue ? badge.Title : null;
        }

        /// <summary>
        /// "Name, Title": the ranked covenant's banner on the way to the game's own world name, this mod's collation of rank onto the line it already carries. Without a title the name is untouched, so no character is dressed in a charge it did not earn.
        /// </summary>
        public static string TitledName(string name, CovenantBadge badge)
        {
            string title = badge.Title;
            // With a rank-1 Red badge, "Alpha" becomes "Alpha, Raider". An empty or null name is
            // returned unchanged.
            return string.IsNullOrEmpty(title) || string.IsNullOrEmpty(name) ? name : name + ", " + title;
        }

        /// <summary>
        /// Where a character stands: the fastest line of the Judicator HUD.
        /// </summary>
        public static string Progress(Covenant covenant, int tokens)
        {
            if (covenant == Covenant.None)
            {
                return "No pact: you earn no tokens.";
            }

            int rank = RankOf(tokens);
            string title = Title(covenant, rank) ?? "Unranked";
            int? needed = NextRankTokens(rank);

            // For example, Red with 4 tokens gives "Raider  ·  4/10 Raider's Mark". With 12 tokens
            // it gives "Jarl of Ruin  ·  12 Raider's Mark  ·  Highest rank".
            return needed.HasValue
                ? title + "  ·  " + tokens.ToString() + "/" + needed.Value.ToString() + " " + TokenName(covenant)
                : title + "  ·  " + tokens.ToString() + " " + TokenName(covenant) + "  ·  Highest rank";
        }

        /// <summary>
        /// Where a character stands plus the way to change it, on one line: the Judicator card is 620 units wide and two spent in wrapping one line are two lines of text over the world.
        /// </summary>
        public static string PanelLine(Covenant covenant, int tokens)
        {
            if (covenant == Covenant.None)
            {
                return "No pact: swear one at the Sacrificial Stones.";
            }

            return Progress(covenant, tokens) + "  ·  Change it at the Sacrificial Stones";
        }

        /// <summary>
        /// What the covenant asks of its followers, in one plain line, so nobody has to know a source file: a pact that cannot be read in a corner is a pact kept at random.
        /// </summary>
        public static string Duty(Covenant covenant)
        {
            switch (covenant)
            {
                case Covenant.Red:
                    return "Slay the host of the world you invade.";

                case Covenant.Blue:
                    return "Slay invaders without invading.";

                default:
                    return string.Empty;
            }
        }

        public static string WaitText(long seconds)
        {
            // Hours round up: 3600 s is "1 h" and 3601 s is "2 h". ChangeWaitSeconds therefore
            // reads "24 h".
            if (seconds >= 3600L)
            {
                long hours = (seconds + 3599L) / 3600L;
                return hours.ToString(CultureInfo.InvariantCulture) + " h";
            }

            // Minutes also round up, with a floor of one. 61 s is "2 min", and 0 or negative
            // seconds still say "1 min".
            long minutes = Math.Max(1L, (seconds + 59L) / 60L);
            return minutes.ToString(CultureInfo.InvariantCulture) + " min";
        }

        public static string WaitMessage(long seconds)
        {
            return "You can change your pact again in " + WaitText(seconds) + ".";
        }

        /// <summary>
        /// The confirmation panel's prose, decided here so the panel only asks in Yes/No.
        /// </summary>
        public static string ConfirmSwear(Covenant current, int currentTokens, Covenant target)
        {
            // Renouncing is expressed as target None. It names the current pact, so current is
            // expected not to be None here.
            string question = target == Covenant.None
                ? "Renounce the " + ShortName(current) + " pact?"
                : "Swear the " + ShortName(target) + " pact?";

            if (current == Covenant.None)
            {
                return question;
            }

            string leaving = target == Covenant.None
                ? string.Empty
                : " You will leave the " + ShortName(current) + " pact.";

            // Tokens are described as kept across a change, and the wait quoted is always the full
            // ChangeWaitSeconds.
            return question + leaving + " You keep your " + currentTokens.ToString() + " " +
                   TokenName(current) + ", and you cannot change again for " + WaitText(ChangeWaitSeconds) + ".";
        }

        public static string Sworn(Covenant covenant)
        {
            return covenant == Covenant.None
                ? "You renounced your pact."
                : "You swore the " + ShortName(covenant) + " pact.";
        }

        /// <summary>
        /// The line that makes earning a game: the token and, the moment it crosses a threshold, the title.
        /// </summary>
        public static string TokenEarned(Covenant covenant, int tokens, bool rankUp)
        {
            int rank = RankOf(tokens);
            int? needed = NextRankTokens(rank);

            // The count is shown against the next threshold while one exists, and alone at the
            // highest rank.
            string mark = "+1 " + TokenName(covenant) + (needed.HasValue
                ? " (" + tokens.ToString() + "/" + needed.Value.ToString() + ")."
                : " (" + tokens.ToString() + ").");

            return rankUp ? mark + " You are now " + Title(covenant, rank) + "!" : mark;
        }

        /// <summary>
        /// Why a duty done was known about and yet no token came.
        /// </summary>
        public static string TokenCooling(Covenant covenant, string victim)
        {
            return "No " + TokenName(covenant) + ": you defeated " +
                   (string.IsNullOrEmpty(victim) ? "this player" : victim) + " too recently.";
        }
    }
}
