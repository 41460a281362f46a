/*
 * Every half second, decides for each loaded player which covenant aura rank to show and keeps
 * that player's child objects in step with it. The rank is nonzero only while an invasion is
 * active, for a Blue badge read from the player's network tag, and for players not tagged as
 * invaders. Refresh removes any aura of another rank and builds the missing one, so a player
 * carries at most one aura, named by its rank. Build assembles a pulsing light and particle
 * layers, larger at the top rank, which also adds a gold spiral. OnInvaderSlain is separate and
 * fires a beam from a top-rank Blue killer.
 */
using InvasionMod.Composition;
using InvasionMod.Core.Domain.Covenants;
using InvasionMod.Core.Domain.Visit;
using InvasionMod.Infrastructure.Fx;
using UnityEngine;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>
    /// El resguardo del Custodio -- rango 1 y rango 2.
    ///
    /// El del invasor vive en su propia clase (InvaderAura).</summary>
    public sealed class CovenantAura
    {
        /// <summary>
        /// Minimum gap between two passes over all players; Tick returns early until _nextRepaint
        /// is reached.
        /// </summary>
        private const float RepaintSeconds = .5f;
        private const string AuraPrefix = "invasionmod_pacto_";
        /// <summary>
        /// Starts at 0, so the first Tick with a network session runs a pass at once.
        /// </summary>
        private float _nextRepaint;

        public void Tick()
        {
            var now = Time.time;
            // The timer is not advanced on an early return, so with no ZNet the next frame checks
            // again.
            if (now < this._nextRepaint || ZNet.instance == null)
            {
                return;
            }
            this._nextRepaint = now + RepaintSeconds;

            // Read once per pass, so every player in the same pass is judged against the same
            // invasion state.
            var invading = ModServices.StatusProvider.InvasionActive;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null)
                {
                    continue;
                }
                var badge = CovenantTag.Read(player);
                // Example: a Blue rank 2 player with no invasion active gets 0, and Refresh then
                // removes the aura that player had.
                var rank = invading
                    && badge.Covenant == Covenant.Blue
                    && !InvaderTag.IsInvader(player)
                    ? badge.Rank : 0; // Fuera de casa el Custodio es uno mas: el resguardo
                                      // es una defensa, no un adorno que viaje.
                Refresh(player, rank);
            }
        }

        /// <summary>El Custodio de rango 2 que mata al invasor lanza su rayo
        /// desde donde esta.</summary>
        internal static void OnInvaderSlain(long killerPeer)
        {
            // FindPlayer returns null for peer 0 or an unknown peer, and Read turns a null player
            // into None, so the check below still works.
            var player = CovenantTag.FindPlayer(killerPeer);
            var badge = CovenantTag.Read(player);
            if (player != null && badge.Covenant == Covenant.Blue && badge.Rank >= CovenantTable.MaxRank)
            {
                WorldFx.GuardianBeam(player.transform.position);
            }
        }

        /// <summary>
        /// Scans every rank from 1 to MaxRank and keeps only the aura matching rank. Example: going
        /// from 1 to 2 destroys the rank 1 aura and builds rank 2; rank 0 destroys all and builds
        /// nothing.
        /// </summary>
        private static void Refresh(Player player, int rank)
        {
            for (var i = 1; i <= CovenantTable.MaxRank; i++)
            {
                var prior = player.transform.Find(AuraPrefix + i);
                if (prior != null && i != rank)
                {
                    Object.Destroy(prior.gameObject); // Solo al cambiar de rango; no pagamos un destroy en cada pasada
                }
            }

            if (rank > 0 && player.transform.Find(AuraPrefix + rank) == null)
            {
                Build(player, rank);
            }
        }

        /// <summary>
        /// Blue tones are used at every rank; the gold pair appears only in the top-rank spiral.
        /// </summary>
        private static readonly Color Blue = new Color(0.25f, 0.55f, 1f, 1f);
        private static readonly Color PaleBlue = new Color(0.55f, 0.8f, 1f, 1f);
        private static readonly Color Gold = new Color(1f, 0.75f, 0.25f, 1f);
        private static readonly Color PaleGold = new Color(1f, 0.92f, 0.6f, 1f);

        /// <summary>
        /// The root's name, prefix plus rank, is what Refresh looks up later; parenting with false
        /// keeps local coordinates, so the aura sits at the player's origin.
        /// </summary>
        private static void Build(Player player, int rank)
        {
            var root = new GameObject(AuraPrefix + rank);
            root.transform.SetParent(player.transform, false);
            // At MaxRank the factor is 1.6: light range 9.6 instead of 6, embers 48 per second
            // instead of 30, ring 64 instead of 40, and a stronger pulse.
            var scale = rank >= CovenantTable.MaxRank ? 1.6f : 1f;

            var glowObject = new GameObject("luz");
            glowObject.transform.SetParent(root.transform, false);
            // The light hangs 1.2 units above the player's origin.
            glowObject.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            var glow = glowObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = Blue;
            glow.range = 6f * scale;
            glow.shadows = LightShadows.None;
            // AuraPulse sets the intensity every frame, so no intensity is set here.
            var pulse = glowObject.AddComponent<AuraPulse>();
            pulse.Light = glow;
            pulse.Strength = scale;

            // Embers rise from a box around the body.
            ParticleFx.Add(root, "brasas", new ParticleSpec
            {
                Rate = 30f * scale, Additive = true,
                MinLife = 1.2f, MaxLife = 2.4f, MinSize = .03f, MaxSize = .09f,
                ColorA = Blue, ColorB = PaleBlue,
                BoxSize = new Vector3(.7f, 1.7f, .7f), MinRise = 1f, MaxRise = 2.8f,
                Spread = .5f, MaxParticles = 160
            });
            // A shrinking ring orbits at radius 0.9 just above the base.
            ParticleFx.Add(root, "anillo", new ParticleSpec
            {
                Rate = 40f * scale, Additive = true, Shrink = true,
                RingRadius = .9f, Orbit = 2.2f,
                MinLife = .9f, MaxLife = 1.5f, MinSize = .12f, MaxSize = .26f,
                ColorA = Blue, ColorB = PaleBlue,
                MinRise = .05f, MaxRise = .35f, Spread = .02f, MaxParticles = 140
            });

            if (rank >= CovenantTable.MaxRank) // Rango 2: luz y particulas mayores y una espiral dorada que sube
            {
                ParticleFx.Add(root, "espiral", new ParticleSpec
                {
                    Rate = 26f, Additive = true, Shrink = true,
                    RingRadius = .55f, Orbit = -3f, // Orbita negativa: a contrapie del anillo normal
                    MinLife = 1.4f, MaxLife = 2.2f, MinSize = .1f, MaxSize = .2f,
                    ColorA = Gold, ColorB = PaleGold,
                    MinRise = .9f, MaxRise = 1.5f, Spread = .02f, MaxParticles = 80
                });
            }
        }
    }
}
