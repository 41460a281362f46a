/*
 * Drives the invasion's look and sound each frame. Tick advances the atmosphere's intensity, keeps
 * combat music going and passes that intensity to the red dome. Blend is called with the current
 * sky and returns a setup mixed toward Mistlands rain and reddened by the same intensity. The rain
 * setup is looked up once and cached, and the last blend is reused until the current sky or the
 * intensity changes. Any failure to find or mix the sky sets a flag. From then on, for the life of
 * this object, the blend and the red dome are off and the normal sky remains.
 */
using InvasionMod.Composition;
using InvasionMod.Core.Domain.Visit;
using UnityEngine;

namespace InvasionMod.Infrastructure.Fx
{
    internal sealed class InvadedWorld
    {
        private readonly InvasionAtmosphere _atmosphere = new InvasionAtmosphere();
        private readonly RedSky _redSky = new RedSky();
        private const string CombatMusic = "combat";
        private const float MusicCheckSeconds = 5f;
        private const float FogRedness = 0.7f;
        private bool _musicOn;
        private float _nextMusicCheck;
        private EnvSetup _sky;
        /// <summary>
        /// Set once the sky cannot be resolved or mixed, and never cleared. It stops Blend and
        /// gives the red dome zero intensity.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// Together with the next two fields this is a one-entry cache: the mixed setup, plus the
        /// current sky and intensity it was built from.
        /// </summary>
        private EnvSetup _blend;
        private EnvSetup _blendSource;
        private float _blendAmount;

        public void Tick(bool active, bool enabled)
        {
            // A disabled effect is treated as inactive for both the atmosphere and the music.
            active &= enabled;
            _atmosphere.Tick(active, Time.deltaTime);
            TickMusic(active);
            var local = Player.m_localPlayer;
            // After a failure the dome gets zero intensity, which makes it tear itself down;
            // indoors it is only hidden.
            _redSky.Tick(_failed ? 0f : _atmosphere.Intensity, local != null && local.InInterior());
        }

        // During an invasion the sky blends toward the Mistlands rain setup, by intensity, under a
        // reddened fog. From half strength on, the rain's own objects and particles take over.
        // Indoors the current sky stays.
        public EnvSetup Blend(EnvMan env, EnvSetup current)
        {
            float intensity = _atmosphere.Intensity;
            if (intensity <= 0f || current == null || _failed || (Player.m_localPlayer != null && Player.m_localPlayer.InInterior()))
            {
                return current;
            }
            try
            {
                var sky = Sky(env);
                if (sky == null) { return current; }
                // The mix is rebuilt only when the caller's sky object or the intensity differs
                // from the last call, so a steady intensity returns the same blended setup without
                // mixing again.
                if (_blend == null || _blendSource != current || _blendAmount != intensity)
                {
                    _blend = env.InterpolateEnvironment(current, sky, intensity);
                    var dominant = intensity >= 0.5f ? sky : current;
                    _blend.m_envObject = dominant.m_envObject;
                    _blend.m_psystems = dominant.m_psystems;
                    _blend.m_psystemsOutsideOnly = dominant.m_psystemsOutsideOnly;
                    _blend.m_isWet = dominant.m_isWet;
                    Redden(_blend, intensity);
                    _blendSource = current;
                    _blendAmount = intensity;
                }
                return _blend;
            }
            catch (System.Exception ex)
            {
                // Any exception disables the blend for good, so a broken mix is not retried every
                // frame.
                _failed = true;
                ModServices.Log.Error("InvadedWorld: no se pudo mezclar el cielo, queda el normal: " + ex);
                return current;
            }
        }

        // Every day and night fog colour of the blend, pulled toward red with intensity.
        private static void Redden(EnvSetup setup, float intensity)
        {
            setup.m_fogColorDay = Reddened(setup.m_fogColorDay, intensity);
            setup.m_fogColorMorning = Reddened(setup.m_fogColorMorning, intensity);
            setup.m_fogColorEvening = Reddened(setup.m_fogColorEvening, intensity);
            setup.m_fogColorNight = Reddened(setup.m_fogColorNight, intensity);
            setup.m_fogColorSunDay = Reddened(setup.m_fogColorSunDay, intensity);
            setup.m_fogColorSunMorning = Reddened(setup.m_fogColorSunMorning, intensity);
            setup.m_fogColorSunEvening = Reddened(setup.m_fogColorSunEvening, intensity);
            setup.m_fogColorSunNight = Reddened(setup.m_fogColorSunNight, intensity);
        }

        // Keeps the fog's brightness and pulls it toward red.
        private static Color Reddened(Color color, float intensity)
        {
            float gray = color.grayscale;
            // The target keeps the grey level but shifts it to red, and alpha is left as it was.
            // At full intensity the lerp goes 70% of the way, so a mid grey (0.5, 0.5, 0.5)
            // becomes about (0.68, 0.22, 0.20).
            return Color.Lerp(color, new Color(gray * 1.5f, gray * 0.2f, gray * 0.15f, color.a), intensity * FogRedness);
        }

        // The Mistlands rain setup, resolved once and kept. Without one the sky stays as it is for good.
        private EnvSetup Sky(EnvMan env)
        {
            if (_sky != null) { return _sky; }
            var biome = env.GetBiomeEnvSetup(Heightmap.Biome.Mistlands);
            // A missing biome setup returns null without setting the failure flag, so the lookup
            // is tried again on the next call.
            if (biome == null) { return null; }
            EnvSetup rain = null;
            foreach (var entry in biome.m_environments)
            {
                // An entry may carry the setup itself or only its name, which is then looked up
                // through EnvMan.
                var setup = entry.m_env ?? env.GetEnv(entry.m_environment);
                if (setup == null || !setup.m_isWet) { continue; }
                // A wet setup whose name contains "rain" wins at once; otherwise the first wet one
                // seen is kept.
                if (setup.m_name.IndexOf("rain", System.StringComparison.OrdinalIgnoreCase) >= 0) { rain = setup; break; }
                rain = rain ?? setup;
            }
            if (rain == null)
            {
                // Unlike a missing biome, finding no wet setup at all is final: the flag stops
                // further lookups and blending.
                _failed = true;
                ModServices.Log.Warning("InvadedWorld: Mistlands no tiene un clima de lluvia, queda el cielo normal.");
                return null;
            }
            _sky = rain;
            ModServices.Log.Info("Cielo de la invasion: " + Describe(rain) + ".");
            return _sky;
        }

        private static string Describe(EnvSetup setup)
        {
            return setup.m_name + " (objeto " + (setup.m_envObject != null ? setup.m_envObject.name : "ninguno")
                + ", particulas " + (setup.m_psystems != null ? setup.m_psystems.Length : 0)
                + ", nubes de lluvia " + setup.m_rainCloudAlpha + ", niebla de dia " + setup.m_fogColorDay + ")";
        }

        private void TickMusic(bool active)
        {
            var music = MusicMan.instance;
            if (music == null) { _musicOn = false; return; }
            if (!active)
            {
                // The triggered music is cleared only if this class set it, so other music is left
                // alone when the invasion music never started.
                if (_musicOn) { _musicOn = false; music.m_triggeredMusic = null; }
                return;
            }
            // The deadline starts at zero, so the first active frame triggers at once. After the
            // invasion ends the old deadline still stands, so a new invasion within five seconds
            // waits until it passes.
            if (Time.time >= _nextMusicCheck)
            {
                // Triggered again at intervals so the music keeps playing while the invasion lasts.
                _nextMusicCheck = Time.time + MusicCheckSeconds;
                _musicOn = true;
                music.TriggerMusic(CombatMusic);
            }
        }
    }
}
