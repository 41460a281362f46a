/*
 * Binds the mod's BepInEx settings and exposes them through getters that read the entry each time,
 * so edits made through the config are seen on the next read. It also holds WorldPassword, a
 * runtime value set from outside that is separate from the configured Password. TryValidate
 * combines the configured password with the game's minimum length and the world's name and seed,
 * and leaves the rules to WorldPasswordPolicy.
 */
using System;
using BepInEx.Configuration;
using InvasionMod.Core.Domain.Password;
using UnityEngine;

namespace InvasionMod.Infrastructure.Config
{
    public sealed class ModSettings
    {
        /// <summary>
        /// Used as the bind default and again by the Password getter whenever the stored value is
        /// null or empty.
        /// </summary>
        public const string DefaultPassword = "invasiones";

        // Mínimo que se usa si FejdStartup aún no existe.
        public const int MinPasswordLength = 5;

        private readonly ConfigEntry<KeyCode> _pvpKey;
        private readonly ConfigEntry<KeyCode> _searchKey;
        private readonly ConfigEntry<int> _skillMargin;
        private readonly ConfigEntry<string> _password;
        private readonly ConfigEntry<bool> _forceCommunity;
        private readonly ConfigEntry<bool> _autoFill;
        private readonly ConfigEntry<bool> _adminWorldList;
        private readonly ConfigEntry<SearchRegion> _searchRegion;

        /// <summary>
        /// Starts empty, changes only through SetWorldPassword and is never null.
        /// </summary>
        public string WorldPassword { get; private set; } = string.Empty;

        public ModSettings(ConfigFile config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            _pvpKey = config.Bind("Keys", "PvpKey", KeyCode.F8,
                "Host only: forces PvP on for everyone, or leaves it free. During an invasion " +
                "the mod keeps it forced and it cannot be turned off.");

            _searchKey = config.Bind("Keys", "SearchKey", KeyCode.F7,
                "Anyone, inside a world: opens or closes the invasion panel. It does nothing in " +
                "the main menu. The panel has the button to allow or stop allowing invasions " +
                "of your world.");

            // The AcceptableValueRange lets BepInEx keep values within 0 to 100, so SkillMargin
            // never returns a negative margin.
            _skillMargin = config.Bind("Security", "SkillMargin", 10, new ConfigDescription(
                "Host only: how many levels above yours a visitor may use in each skill. With 10 " +
                "and your Swords at 30, a visitor with Swords 80 hits like one with 40. It does " +
                "not lower their saved level: only the one that counts while they are in your world.",
                new AcceptableValueRange<int>(0, 100)));

            // The description embeds the constant 5, which can differ from the minimum the game
            // actually enforces at validation time.
            _password = config.Bind("Server", "Password", DefaultPassword,
                "Password of the community world. Valheim requires one (at least " +
                MinPasswordLength + " characters) and it cannot be disabled, so the mod " +
                "types it for you. It is not a protection: it is published in the lobby so " +
                "the invader does not have to type it. Change it if you like, but it does " +
                "not need to be secret.");

            _forceCommunity = config.Bind("Server", "ForceCommunity", true,
                "With the mod installed, starting a world always opens it as a community " +
                "(public) server with crossplay and the password above. Set it to false to " +
                "open a private world and play alone: the mod stops touching the start-server " +
                "options.");

            _autoFill = config.Bind("Server", "AutoFillPassword", true,
                "Visitor side: when the world asks for a password, the mod types and sends it, " +
                "without showing the dialog to type it by hand.");

            _adminWorldList = config.Bind("Admin", "WorldList", false,
                "Shows the list of open worlds in the F7 panel, to choose which one to join, besides " +
                "the random invasion button. It is for testing the mod: a normal player invades at random " +
                "so nobody always picks the same host. It is not a permission: it lives in your own config " +
                "and nobody verifies it. Takes effect from the next world you load.");

            _searchRegion = config.Bind("Search", "Region", SearchRegion.Worldwide,
                "Which open worlds the invasion search asks Steam for. Worldwide finds hosts on any continent, " +
                "with more lag the farther they are. Nearby only finds hosts in your Steam region and the ones " +
                "next to it. Takes effect from the next search.");
        }

        public KeyCode PvpKey
        {
            get { return _pvpKey.Value; }
        }

        public KeyCode SearchKey
        {
            get { return _searchKey.Value; }
        }

        public int SkillMargin
        {
            get { return _skillMargin.Value; }
        }

        public string Password
        {
            // An emptied config entry falls back to DefaultPassword, so validation never receives
            // an empty password from here.
            get { return string.IsNullOrEmpty(_password.Value) ? DefaultPassword : _password.Value; }
        }

        public bool ForceCommunity
        {
            get { return _forceCommunity.Value; }
        }

        public bool AutoFill
        {
            get { return _autoFill.Value; }
        }

        public bool AdminWorldList
        {
            get { return _adminWorldList.Value; }
        }

        public SearchRegion SearchRegion
        {
            get { return _searchRegion.Value; }
        }

        public void SetWorldPassword(string password)
        {
            // Null is stored as an empty string so readers need no null check.
            WorldPassword = password ?? string.Empty;
        }

        public bool TryValidate(World world, out string error)
        {
            // A null world passes null name and seed; the policy receives the live minimum from
            // MinimumPasswordLength, not the constant.
            PasswordValidation validation = WorldPasswordPolicy.Validate(
                Password, MinimumPasswordLength(), world?.m_name, world?.m_seedName);

            // The error comes straight from the validation result and is assigned even when the
            // password is valid.
            error = validation.Error;
            return validation.IsValid;
        }

        // El mínimo lo decide el juego: se lee de FejdStartup cuando hace falta
        // y, si aún no existe, se usa el nuestro.
        private static int MinimumPasswordLength()
        {
            // Any exception while reaching the game's startup object is swallowed, and the
            // constant minimum is used instead.
            try
            {
                FejdStartup startup = FejdStartup.instance;
                if (startup != null)
                {
                    // Clamps to at least 1, so a game value of 0 or less still yields a minimum of
                    // 1.
                    return Mathf.Max(1, startup.m_minimumPasswordLength);
                }
            }
            catch (Exception)
            {
            }

            return MinPasswordLength;
        }
    }
}
