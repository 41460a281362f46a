using System;
using System.Globalization;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Covenants;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>The pact you have sworn, and the work of winning it.
    /// It lives in the save of the character playing, because the deeds
    /// happen in a foreign world whose host you read nothing from, and
    /// because switching characters has to switch the pact too.</summary>
    public sealed class CovenantProgress
    {
        /// <summary>The one place a pact can be sworn or changed.</summary>
        public const string BlockedMessage =
            "You can only change your pact in your own world, outside an invasion.";

        // The chosen pact. Numeric, so changing the set is not a save migration.
        const string PactKey = "InvasionMod_Pact";

        // Tokens, one key per pact (the key names itself).
        const string TokensKeyPrefix = "InvasionMod_PactTokens_";

        // "victim|ticks" pairs: the no-farming memory of this personality.
        const string CooldownsKey = "InvasionMod_PactCooldowns";

        // When the pact was thrown away, in UTC seconds: starts the day.
        const string LeftAtKey = "InvasionMod_PactLeftAt";

        /// <summary>
        /// Kept across frames but never cached: every value below is read from the store when
        /// asked, so it follows whichever character the store is on.
        /// </summary>
        readonly VisitSession _visit;
        readonly ISessionContext _session;
        readonly InvasionStatusProvider _status;
        readonly ICovenantStore _store;
        readonly Func<long> _utcSeconds;
        readonly IModLogger _log;
        readonly ITelemetry _telemetry;

        /// <param name="visit">Where you are. An invader who kills a player is not
        /// earning that pact.</param>
        public CovenantProgress(VisitSession visit, ISessionContext session,
            InvasionStatusProvider status, ICovenantStore store, Func<long> utcSeconds,
            IModLogger log, ITelemetry telemetry = null)
        {
            _visit = visit ?? throw new ArgumentNullException("visit");
            _session = session ?? throw new ArgumentNullException("session");
            _status = status ?? throw new ArgumentNullException("status");
            _store = store ?? throw new ArgumentNullException("store");
            _utcSeconds = utcSeconds ?? throw new ArgumentNullException("utcSeconds");
            _log = log ?? throw new ArgumentNullException("log");
            _telemetry = telemetry ?? NullTelemetry.Instance;
        }

        /// <summary>The pact you have sworn, or <see cref="Covenant.None"/>.</summary>
        public Covenant Current
        {
            // Read from the store on every access, so the pact changes as soon as the stored
            // number does.
            get { return CovenantTable.Parse(_store.Read(PactKey)); }
        }

        /// <summary>The pact and your rank in it, for the title and the stash.</summary>
        public CovenantBadge Badge
        {
            get
            {
                Covenant covenant = Current;
                return new CovenantBadge(covenant, CovenantTable.RankOf(Tokens(covenant)));
            }
        }

        /// <summary>Tokens and the next rank, for the panel.</summary>
        public string ProgressText
        {
            get
            {
                Covenant covenant = Current;
                return CovenantTable.Progress(covenant, Tokens(covenant));
            }
        }

        /// <summary>The whole answer for the ping, in the pact's own voice.</summary>
        public string PanelText
        {
            get
            {
                Covenant covenant = Current;
                return CovenantTable.PanelLine(covenant, Tokens(covenant));
            }
        }

        /// <summary>Why changing the pact is not allowed right now, or null when it is.</summary>
        public string ChangeBlockReason
        {
            get
            {
                // The pact can be changed only by the host in their own world, with no invasion
                // running, no travel pending and a character to write to.
                bool allowed = _session.IsHost && !_visit.InForeignWorld
                            && !_status.InvasionActive && !_session.TravelPending
                            && _store.Available;
                return allowed ? null : BlockedMessage;
            }
        }

        /// <summary>Seconds left to choose again after throwing the last pact away; 0 = free.</summary>
        public long ChangeWaitSeconds
        {
            get
            {
                long left;
                if (!long.TryParse(_store.Read(LeftAtKey), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out left))
                {
                    // With no stored time, or one that does not parse (as after ClearChangeWait),
                    // there is no wait.
                    return 0;
                }

                // For example, left at 1000 and now 50000: 1000 + 86400 - 50000 = 37400 seconds to
                // go.
                long remaining = left + CovenantTable.ChangeWaitSeconds - _utcSeconds();
                // Clamped to 0..86400, so a past deadline reads 0 and a clock set backwards never
                // asks for more than a day.
                return Math.Max(0, Math.Min(remaining, CovenantTable.ChangeWaitSeconds));
            }
        }

        /// <summary>Why swearing <paramref name="target"/> is not allowed right now, or null
        /// when it is. World rules first, then the stones, then the once-a-day wait.</summary>
        public string SwearBlockReason(Covenant target, bool atStones)
        {
            if (ChangeBlockReason != null)
            {
                return ChangeBlockReason;
            }

            // Checked before the stones, so asking for the pact you already follow, or None when
            // you follow none, says that instead of sending you to the stones.
            if (target == Current)
            {
                return target == Covenant.None ? CovenantTable.NoPactToRenounce : CovenantTable.AlreadySworn;
            }

            if (!atStones)
            {
                return CovenantTable.GoToStones;
            }

            long wait = ChangeWaitSeconds;
            return wait <= 0 ? null : CovenantTable.WaitMessage(wait);
        }

        /// <summary>Swears <paramref name="target"/>; leaving a pact starts a day's wait.
        /// False when not allowed right now.</summary>
        public bool Swear(Covenant target, bool atStones)
        {
            if (SwearBlockReason(target, atStones) != null)
            {
                return false;
            }

            // Only leaving a real pact starts the day's wait; swearing from None leaves the last
            // time as it was. This runs before Choose because Current must still be the old pact
            // here.
            if (Current != Covenant.None)
            {
                _store.Write(LeftAtKey,
                    _utcSeconds().ToString(CultureInfo.InvariantCulture));
            }

            Choose(target);
            return true;
        }

        /// <summary>Lets you choose again, now.</summary>
        public void ClearChangeWait()
        {
            _store.Write(LeftAtKey, string.Empty);
        }

        /// <summary>Tokens you carry in <paramref name="covenant"/>.</summary>
        public int Tokens(Covenant covenant)
        {
            if (covenant == Covenant.None)
            {
                return 0;
            }

            int tokens;
            // A missing, unparsable, zero or negative count reads as 0.
            return int.TryParse(_store.Read(TokensKey(covenant)), NumberStyles.Integer,
                       CultureInfo.InvariantCulture, out tokens) && tokens > 0
                ? tokens
                : 0;
        }

        /// <summary>Swears the pact.</summary>
        public void Choose(Covenant covenant)
        {
            // Stored as the enum's number. Nothing is checked here; Swear is the guarded path.
            _store.Write(PactKey, ((int)covenant).ToString(CultureInfo.InvariantCulture));
            _log.Info("Pacto: " + CovenantTable.ShortName(covenant) + ".");
        }

        public void SetTokens(Covenant covenant, int tokens)
        {
            if (covenant != Covenant.None)
            {
                // Negative counts are stored as 0. None never gets a token key.
                _store.Write(TokensKey(covenant),
                    Math.Max(0, tokens).ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>Forgives every recently slain player.</summary>
        public void ClearCooldowns()
        {
            _store.Write(CooldownsKey, string.Empty);
        }

        /// <summary>The host was slain. Returns the line for the screen, or null when
        /// the pact you follow does not reward it.</summary>
        public string OnHostSlain(string hostName)
        {
            return Earn(CovenantDeed.SlewHost, hostName);
        }

        /// <summary>A player just died, somewhere. Earns only when the victim was an
        /// invader, the killer is you and you are not invading.</summary>
        public string OnPlayerDied(long victimPeer, long localPeer, long killerPeer,
            string victimName, bool victimWasInvader)
        {
            // A killerPeer of 0 means there was no player killer. Your own death, and kills made
            // while you invade, earn nothing here.
            if (killerPeer == 0 || killerPeer != localPeer || victimPeer == localPeer
                || !victimWasInvader || _visit.IsInvader)
            {
                return null;
            }

            return Earn(CovenantDeed.SlewInvader, victimName);
        }

        /// <summary>First message, then second, joined by a space when neither is empty.</summary>
        public static string Join(string first, string second)
        {
            if (string.IsNullOrEmpty(first))
            {
                return second;
            }

            // For example, Join(null, "b") is "b", and Join("a", "") is "a".
            return string.IsNullOrEmpty(second) ? first : first + " " + second;
        }

        string Earn(CovenantDeed deed, string victim)
        {
            Covenant covenant = Current;
            if (!CovenantTable.Earns(covenant, deed))
            {
                return null;
            }

            // This check comes after Earns, so a pact that does not reward the deed returns null
            // without a warning.
            if (!_store.Available)
            {
                // No character to write the token to.
                _log.Warning("Pacto: no hay personaje donde guardar el token.");
                return null;
            }

            long now = _utcSeconds();
            TokenCooldowns cooldowns =
                TokenCooldowns.Parse(_store.Read(CooldownsKey));
            // If this victim already earned you a token within the cooldown, you get no token. The
            // pact's cooling line is returned instead of null, so the screen still says why.
            if (cooldowns.IsCooling(victim, now))
            {
                _log.Info("Pacto: sin token, ya se le gano uno a esta victima hace menos de una hora.");
                return CovenantTable.TokenCooling(covenant, victim);
            }

            int before = Tokens(covenant);
            int total = before + 1;
            // Ranks are compared before writing, so the line can announce the rank-up on the one
            // token that crosses a threshold.
            bool ranked = CovenantTable.RankOf(total) > CovenantTable.RankOf(before);
            SetTokens(covenant, total);
            // The victim is marked only once the token is written, so a refused deed never starts
            // a cooldown.
            cooldowns.Mark(victim, now);
            _store.Write(CooldownsKey, cooldowns.Serialize(now));
            _telemetry.Event("covenant_token", CovenantTable.ShortName(covenant) + ", tokens "
                + total + ", rango " + CovenantTable.RankOf(total));

            _log.Info("Pacto " + CovenantTable.ShortName(covenant) + ": token ganado, lleva "
                + total + ".");
            return CovenantTable.TokenEarned(covenant, total, ranked);
        }

        static string TokensKey(Covenant covenant)
        {
            // For example, a pact whose value is 3 is kept under "InvasionMod_PactTokens_3".
            return TokensKeyPrefix + ((int)covenant).ToString(CultureInfo.InvariantCulture);
        }
    }
}
