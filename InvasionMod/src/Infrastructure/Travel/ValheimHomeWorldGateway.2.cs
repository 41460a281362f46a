/*
 * Returns the player to their own world from the main menu. Remember snapshots the open, public
 * and crossplay toggles and the password field of a start screen. TryStartHome later looks up the
 * last world name saved in the platform preferences, writes the snapshot back onto the current
 * start screen if one was taken, selects the world and asks the menu to start it. The snapshot is
 * the only shared state, so Remember has to run before TryStartHome for any options to be
 * restored.
 */
using InvasionMod.Core.Application.Ports;
using TMPro;
using UnityEngine;

namespace InvasionMod.Infrastructure.Travel
{
    /// <summary>
    /// Vuelve al mundo propio desde el menu principal, restaurando las opciones de servidor
    /// (abierto/publico/crossplay y password) que tenia la pantalla de inicio.
    /// </summary>
    public sealed class ValheimHomeWorldGateway : IHomeWorldGateway
    {
        private readonly IModLogger _log;

        private bool _remembered;
        private bool _open;
        private bool _public;
        private bool _crossplay;
        private string _password = string.Empty;

        public ValheimHomeWorldGateway(IModLogger log)
        {
            _log = log;
        }

        /// <summary>
        /// A missing toggle reads as off, and a missing password field or null text reads as an
        /// empty password, so the snapshot never holds null.
        /// </summary>
        public void Remember(FejdStartup startup)
        {
            _remembered = true;
            _open = startup.m_openServerToggle != null && startup.m_openServerToggle.isOn;
            _public = startup.m_publicServerToggle != null && startup.m_publicServerToggle.isOn;
            _crossplay = startup.m_crossplayServerToggle != null && startup.m_crossplayServerToggle.isOn;
            _password = startup.m_serverPassword != null ? startup.m_serverPassword.text ?? string.Empty : string.Empty;
        }

        public HomeStartResult TryStartHome()
        {
            FejdStartup startup = FejdStartup.instance;
            if (startup == null || startup.m_profiles == null)
            {
                return HomeStartResult.MenuNotFound;
            }

            // An absent preference yields an empty name, which FindWorld rejects, so the call ends
            // as WorldSaveNotFound without touching the menu.
            string lastWorld = PlatformPrefs.GetString("world", string.Empty);
            World world = FindWorld(lastWorld);
            if (world == null)
            {
                _log.Warning($"No se encontro el mundo propio '{lastWorld}' para volver.");
                return HomeStartResult.WorldSaveNotFound;
            }

            if (_remembered)
            {
                RestoreOptions(startup);
            }

            _log.Info($"Volviendo al mundo propio '{world.m_name}'.");
            startup.m_world = world;
            startup.OnWorldStart();

            // OnWorldStart puede no arrancar el mundo en el acto (esperando el login o un aviso):
            // se deja constancia en el log.
            if (!startup.m_startingWorld)
            {
                _log.Warning("El juego no arranco el mundo propio todavia: puede estar esperando el login o mostrando un aviso.");
            }

            // Started is returned even when the world has not begun yet; only the warning above
            // records that case.
            return HomeStartResult.Started;
        }

        private static World FindWorld(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            var worlds = SaveSystem.GetWorldList();
            if (worlds == null)
            {
                return null;
            }
            // The first save whose name matches exactly, case included, is the one used.
            foreach (World world in worlds)
            {
                if (world.m_name == name)
                {
                    return world;
                }
            }
            return null;
        }

        private void RestoreOptions(FejdStartup startup)
        {
            bool wasDedicated = _public || _crossplay;
            // Public or crossplay servers are reopened only when a password was remembered. Open
            // and public with an empty password gives isOpen false, while open and private stays
            // open with or without a password.
            bool isOpen = _open && (!wasDedicated || !string.IsNullOrEmpty(_password));

            if (startup.m_openServerToggle != null)
            {
                startup.m_openServerToggle.isOn = isOpen;
            }
            if (startup.m_publicServerToggle != null)
            {
                startup.m_publicServerToggle.isOn = _public;
            }
            if (startup.m_crossplayServerToggle != null)
            {
                startup.m_crossplayServerToggle.isOn = _crossplay;
            }
            if (startup.m_serverPassword != null)
            {
                startup.m_serverPassword.text = _password;
            }
        }
    }
}
