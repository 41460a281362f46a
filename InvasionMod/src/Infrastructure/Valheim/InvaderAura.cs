/*
 * Every half second, gives each loaded player tagged as invader a visible aura, built once, and
 * switches that aura's beacon on or off. Build sizes the light and particles by the invader's
 * streak, turns the flames dark and opaque for a Red badge at the top rank, and dims the smoke on
 * the local player's own aura. When the invader has just arrived, Build also plays the arrival
 * effects and sounds, so each machine plays them at most once per built aura. UpdateBeacon sets
 * the beacon from world time, so machines that share that time agree on it.
 */
using UnityEngine;
using InvasionMod.Composition;
using InvasionMod.Core.Domain.Covenants;
using InvasionMod.Core.Domain.Visit;
using InvasionMod.Infrastructure.Fx;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>
    /// Aura visible del invasor.
    ///
    /// No toca el color ni añade miembros: son particulas y una luz colgadas del jugador.</summary>
    public sealed class InvaderAura
    {
        private const float RepaintSeconds = 0.5f;
        /// <summary>
        /// Child name used to find an existing aura; its presence is what stops Build running a
        /// second time for the same player.
        /// </summary>
        private const string AuraName = "invasionmod_aura";
        /// <summary>
        /// UpdateBeacon looks the beacon up under this name inside the aura.
        /// </summary>
        private const string BeaconName = "senal";

        private float _nextRepaint;

        public void Tick()
        {
            var now = UnityEngine.Time.time;
            if (now < _nextRepaint || ZNet.instance == null)
            {
                return;
            }

            _nextRepaint = now + RepaintSeconds;

            // Read once per pass and shared by Build and UpdateBeacon.
            var worldTime = ZNet.instance.GetTimeSeconds();
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || !InvaderTag.IsInvader(player))
                {
                    continue;
                }

                var aura = player.transform.Find(AuraName);
                if (aura == null)
                {
                    aura = Build(player, worldTime);
                }

                // Runs on every pass, including right after Build, so a new aura gets its correct
                // beacon state immediately.
                UpdateBeacon(player, aura, worldTime);
            }
        }

        /// <summary>La baliza se enciende en cada maquina segun el reloj del mundo,
        /// y nunca sobre el propio jugador local.</summary>
        private static void UpdateBeacon(Player player, Transform aura, double worldTime)
        {
            // An aura without a beacon child or particle system is left untouched.
            var beaconTransform = aura.Find(BeaconName);
            var beacon = beaconTransform != null ? beaconTransform.GetComponent<ParticleSystem>() : null;
            if (beacon == null)
            {
                return;
            }

            // The emission module is a handle, so setting enabled on this local copy changes the
            // particle system itself.
            var emission = beacon.emission;
            // The local player's own beacon is always off; for others it follows IsBeaconLit at
            // the given world time.
            emission.enabled = player != Player.m_localPlayer
                && InvasionFxRules.IsBeaconLit(worldTime);
        }

        private static Transform Build(Player player, double worldTime)
        {
            var root = new GameObject(AuraName);
            root.transform.SetParent(player.transform, false);

            // Strength scales the light range and most particle rates; with strength 1.5 the light
            // reaches 10.5 and the flames emit 82.5 per second.
            var strength = InvasionFxRules.StreakIntensity(InvaderTag.Streak(player));
            var badge = CovenantTag.Read(player);
            // True only for a Red badge at MaxRank; it switches the flame colors and blending and
            // adds the war horn on arrival.
            var touched = badge.Covenant == Covenant.Red
                && badge.Rank >= CovenantTable.MaxRank;

            // --- Luz roja en el pecho (es una bola que respira, por AuraPulse).
            var lightObj = new GameObject("luz");
            lightObj.transform.SetParent(root.transform, false);
            lightObj.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            var light = lightObj.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.12f, 0.08f, 1f);
            light.range = 7f * strength;
            light.shadows = LightShadows.None;
            var pulse = lightObj.AddComponent<AuraPulse>();
            pulse.Light = light;
            pulse.Strength = strength;

            // Marks the aura on the local player's own character.
            var own = player == Player.m_localPlayer;

            // --- Humo que se eleva desde los pies; mas tenue para el propio jugador.
            ParticleFx.Add(root, "humo", new ParticleSpec
            {
                Rate = 24f * strength * (own ? 0.4f : 1f),
                MinLife = 1.2f, MaxLife = 2.2f, MinSize = 0.5f, MaxSize = 1.1f,
                ColorA = new Color(0.03f, 0f, 0f, 0.55f),
                ColorB = new Color(0.22f, 0.01f, 0.01f, 0.4f),
                MinRise = 0.5f, MaxRise = 1.4f, Spread = 0.25f, MaxParticles = 160
            });

            // --- Llamas de cuerpo entero: rojas, o negras y opacas con rango 2 del pacto.
            ParticleFx.Add(root, "llamas", new ParticleSpec
            {
                Rate = 55f * strength, Additive = !touched, Shrink = true,
                MinLife = .45f, MaxLife = .9f, MinSize = .25f, MaxSize = .55f,
                ColorA = touched ? new Color(.02f, .0f, .0f, .95f) : new Color(1f, .08f, .03f, .9f),
                ColorB = touched ? new Color(.2f, .01f, .02f, .9f) : new Color(1f, .32f, .06f, .9f),
                BoxSize = new Vector3(.4f, 1.6f, .4f),
                MinRise = 1f, MaxRise = 2.4f, Spread = 0.15f, MaxParticles = 160
            });

            // --- Brasas subiendo dentro de la silueta.
            ParticleFx.Add(root, "brasas", new ParticleSpec
            {
                Rate = 40f * strength, Additive = true,
                MinLife = 1.2f, MaxLife = 2.4f, MinSize = 0.03f, MaxSize = 0.09f,
                ColorA = new Color(1f, 0.2f, 0.05f, 1f),
                ColorB = new Color(1f, 0.55f, 0.12f, 1f),
                BoxSize = new Vector3(0.7f, 1.7f, 0.7f),
                MinRise = 1.2f, MaxRise = 3.5f, Spread = 0.6f, MaxParticles = 200
            });

            // --- Anillo de energía alrededor del pecho, girando.
            ParticleFx.Add(root, "anillo", new ParticleSpec
            {
                Rate = 45f * strength, Additive = true, Shrink = true,
                RingRadius = 0.9f, Orbit = 2.2f,
                MinLife = 0.9f, MaxLife = 1.5f, MinSize = 0.12f, MaxSize = 0.28f,
                ColorA = new Color(1f, 0.06f, 0.03f, 0.9f),
                ColorB = new Color(0.9f, 0.18f, 0.05f, 0.9f),
                MinRise = 0.05f, MaxRise = 0.35f, Spread = 0.02f, MaxParticles = 140
            });

            // --- Baliza. Cuelga del aura y la enciende UpdateBeacon.
            var beacon = ParticleFx.Add(root, BeaconName, WorldFx.Beacon());
            // When Add yields no particle system there is no beacon, and UpdateBeacon then skips
            // this aura on every pass.
            if (beacon != null)
            {
                var emission = beacon.emission;
                // Arranca apagada siempre.
                emission.enabled = false;
            }

            // An invader first seen after the fresh-arrival window gets the aura without any
            // arrival effect or sound.
            if (InvasionFxRules.IsFreshArrival(worldTime, InvaderTag.ArrivedAt(player)))
            {
                // Recien llegado: efecto de llegada y destello a sus pies, igual para todos.
                WorldFx.Arrival(player.transform.position);
                ArrivalStrike.Fall(player.transform.position);
                if (touched)
                {
                    // Rango 2 del pacto: su llegada suena a cuerno de guerra.
                    SynthAudio.PlayWarHorn();
                }
                if (!ModServices.Session.IsHost
                    && !ModServices.Visit.IsInvader)
                {
                    // Quien no es anfitrion ni invasor oye el trueno al llegar el invasor.
                    SynthAudio.PlayThunder();
                }
            }

            // Returned so Tick can hand it straight to UpdateBeacon without another lookup.
            return root.transform;
        }
    }
}
