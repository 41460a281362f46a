/*
 * Wraps BepInEx ConfigFile entries for the plugin. The constructor binds each entry once under its
 * section and key, and the properties read the entry's current Value on every access, so changes
 * made in the configuration manager reach callers without rebuilding this object. Password falls
 * back to a constant when its entry is empty. TryValidate hands that password to the domain
 * password policy, together with a minimum length taken from the running game when it can be read.
 * WorldPassword is separate state: it stays empty until SetWorldPassword stores the password of
 * the current session.
 */
using System;
using BepInEx.Configuration;
using InvasionMod.Core.Domain.Password;
using UnityEngine;

namespace InvasionMod.Infrastructure.Config
{
    /// <summary>
    /// Opciones del plugin, expuestas a BepInEx.ConfigurationManager.
    /// </summary>
    public sealed class ModSettings
    {
        /// <summary>
        /// This is the bound default of the Password entry, and also the value the Password getter
        /// returns when the entry is empty.
        /// </summary>
        public const string DefaultPassword = "invasiones";
        /// <summary>
        /// Used only when the game's own minimum length cannot be read; see MinimumPasswordLength.
        /// </summary>
        public const int MinPasswordLength = 5;

        /// <summary>
        /// Each field keeps the ConfigEntry handle rather than a copied value, so the properties
        /// below always see the latest setting.
        /// </summary>
        private readonly ConfigEntry<KeyCode> _pvpKey;
        private readonly ConfigEntry<KeyCode> _searchKey;
        private readonly ConfigEntry<int> _skillMargin;
        private readonly ConfigEntry<string> _password;
        private readonly ConfigEntry<bool> _forceCommunity;
        private readonly ConfigEntry<bool> _autoFill;
        private readonly ConfigEntry<SearchRegion> _searchRegion;
        private readonly ConfigEntry<bool> _telemetry;
        private readonly ConfigEntry<bool> _invadedWorld;

        public ModSettings(ConfigFile config)
        {
            // A null config fails here, at construction, instead of at the first Bind call.
            if (config == null) throw new ArgumentNullException("config");

            _pvpKey = config.Bind(
                "Keys",
                "PvpKey",
                KeyCode.F8,
                "Host only: forces PvP on for everyone, or leaves it free. During an invasion the mod keeps it forced and it cannot be turned off.");

            _searchKey = config.Bind(
                "Keys",
                "SearchKey",
                KeyCode.F7,
                "Anyone, inside a world: opens or closes the invasion panel. It does nothing in the main menu. The panel has the button to allow or stop allowing invasions of your world.");

            // The AcceptableValueRange keeps the margin between 0 and 100, and the configuration
            // manager uses it to bound the setting.
            _skillMargin = config.Bind(
                "Security",
                "SkillMargin",
                10,
                new ConfigDescription(
                    "Host only: how many levels above yours a visitor may use in each skill. "
                        + "With 10 and your Swords at 30, a visitor with Swords 80 hits like one with 40. "
                        + "It does not lower their saved level: only the one that counts while they are in your world.",
                    new AcceptableValueRange<int>(0, 100)));

            // Bound with DefaultPassword as its default, but the user can still clear it; the
            // Password getter covers that case.
            _password = config.Bind(
                "Server",
                "Password",
                DefaultPassword,
                "Password of the community world. Valheim requires one (at least 5 characters) and it cannot be disabled, so the mod types it for you. It is not a protection: it is published in the lobby so the invader does not have to type it. Change it if you like, but it does not need to be secret.");

            _forceCommunity = config.Bind(
                "Server",
                "ForceCommunity",
                true,
                "With the mod installed, starting a world always opens it as a community (public) server with crossplay and the password above. Set it to false to open a private world and play alone: the mod stops touching the start-server options.");

            _autoFill = config.Bind(
                "Server",
                "AutoFillPassword",
                true,
                "Visitor side: when the world asks for a password, the mod types and sends it, without showing the dialog to type it by hand.");

            _invadedWorld = config.Bind(
                "Visuals",
                "InvadedWorld",
                true,
                "During an invasion the sky turns red and the combat music plays. Takes effect at once.");

            _searchRegion = config.Bind(
                "Search",
                "Region",
                SearchRegion.Worldwide,
                "Which open worlds the invasion search asks Steam for. Worldwide finds hosts on any continent, with more lag the farther they are. Nearby only finds hosts in your Steam region and the ones next to it. Takes effect from the next search.");

            _telemetry = config.Bind(
                "Telemetry",
                "Enabled",
                true,
                "Sends the mod's errors and key events (world loaded, invasions allowed, invasions started and ended, expulsions) to the developer, to find bugs without asking for your log. It uses an anonymous ID per installation: no Steam name, no IP, and folder paths with your user name are removed. Set it to false to send nothing. Takes effect at once.");
        }

        public KeyCode PvpKey { get { return _pvpKey.Value; } }
        public KeyCode SearchKey { get { return _searchKey.Value; } }
        public int SkillMargin { get { return _skillMargin.Value; } }

        /// <summary>Contraseña configurada; si está vacía, la de por defecto.</summary>
        public string Password
        {
            // Null or empty counts as unset, so a cleared entry returns the default and Password
            // itself is never empty.
            get { return string.IsNullOrEmpty(_password.Value) ? DefaultPassword : _password.Value; }
        }

        public bool ForceCommunity { get { return _forceCommunity.Value; } }
        public bool AutoFill { get { return _autoFill.Value; } }

        /// <summary>
        /// La lista administrativa de mundos comunitarios: siempre desactivada.
        /// </summary>
        public bool AdminWorldList { get { return false; } }

        public SearchRegion SearchRegion { get { return _searchRegion.Value; } }

        /// <summary>Telemetría de errores y eventos. En <c>false</c> el mod no envía nada.</summary>
        public bool TelemetryEnabled { get { return _telemetry.Value; } }

        /// <summary>Si durante una invasión se usa la imagen del mundo invadido: cielo rojo y música de
        /// combate.</summary>
        public bool InvadedWorld { get { return _invadedWorld.Value; } }

        /// <summary>
        /// La contraseña de ESTA sesión del mundo comunitario.
        /// </summary>
        public string WorldPassword { get; private set; } = string.Empty;

        /// <summary>
        /// Called once per session. It does not touch the Password setting, so the two values can
        /// differ.
        /// </summary>
        public void SetWorldPassword(string password)
        {
            // Null is stored as an empty string, so WorldPassword is never null.
            WorldPassword = password ?? string.Empty;
        }

        /// <summary>
        /// Valida la contraseña con la política ÚNICA del dominio. <paramref name="error"/> lleva el
        /// texto de la razón para dejar la acción explicada.
        ///
        /// La longitud viene del propio juego (<c>m_minimumPasswordLength</c>) cuando está disponible,
        /// para no depender de un número que cambie entre versiones.
        /// </summary>
        public bool TryValidate(global::World world, out string error)
        {
            // A null world passes a null name and seed to the policy. The password checked is the
            // getter's value, never the raw entry, and the minimum length comes from the game when
            // it is loaded.
            PasswordValidation result = WorldPasswordPolicy.Validate(Password, MinimumPasswordLength(), world?.m_name, world?.m_seedName);
            error = result.Error;
            return result.IsValid;
        }

        private static int MinimumPasswordLength()
        {
            try
            {
                // FejdStartup.instance may be null before the start screen exists, and the try
                // also covers reading it while the game is not ready.
                FejdStartup startup = FejdStartup.instance;
                if (startup != null)
                {
                    // Mathf.Max keeps the length at least 1: a game value of 0 or below yields 1,
                    // while a value of 8 is returned as 8.
                    return Mathf.Max(1, startup.m_minimumPasswordLength);
                }
            }
            catch (Exception)
            {
                // El juego puede no estar listo; se usa la longitud por defecto.
            }

            // Reached when the instance is null or reading it threw, and gives 5.
            return MinPasswordLength;
        }
    }
}
