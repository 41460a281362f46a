using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Infrastructure.Travel
{
    /// <summary>
    /// Vuelta del invasor a su mundo propio.
    /// </summary>
    public sealed class ValheimHomeWorldGateway : IHomeWorldGateway
    {
        private readonly IModLogger _log;

        /// <summary>
        /// Until Remember has run, TryStartHome leaves the start panel's server options as they
        /// are.
        /// </summary>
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
        /// Snapshot of the start panel's server options. A missing toggle reads as off, and a
        /// missing password field reads as empty.
        /// </summary>
        public void Remember(FejdStartup startup)
        {
            _remembered = true;
            _open = startup.m_openServerToggle != null && startup.m_openServerToggle.isOn;
            _public = startup.m_publicServerToggle != null && startup.m_publicServerToggle.isOn;
            _crossplay = startup.m_crossplayServerToggle != null
                && startup.m_crossplayServerToggle.isOn;
            _password = startup.m_serverPassword != null
                ? startup.m_serverPassword.text ?? string.Empty
                : string.Empty;
        }

        /// <summary>
        /// Arranca de nuevo el mundo propio guardado en las preferencias.
        /// </summary>
        /// <remarks>
        /// Repone antes las opciones de servidor recordadas y avisa si el juego
        /// no llego a arrancar el mundo.
        /// </remarks>
        public HomeStartResult TryStartHome()
        {
            FejdStartup startup = FejdStartup.instance;
            if (startup == null || startup.m_profiles == null)
            {
                // MenuNotReady means the start menu isn't ready yet. NoHomeWorld is returned when the
                // preferred world name is empty or no saved world has that name.
                return HomeStartResult.MenuNotReady;
            }

            string wanted = PlatformPrefs.GetString("world", "");
            global::World? world = FindWorld(wanted);
            if (world == null)
            {
                _log.Warning($"No se encontro el mundo propio '{wanted}' para volver.");
                return HomeStartResult.NoHomeWorld;
            }

            if (_remembered)
            {
                RestoreOptions(startup);
            }

            _log.Info($"Volviendo al mundo propio '{world.m_name}'.");

            startup.m_world = world;
            startup.OnWorldStart();
            // Started is still returned when the game hasn't begun the world. Only a warning is
            // logged.
            if (!startup.m_startingWorld)
            {
                _log.Warning("El juego no arranco el mundo propio todavia: puede estar"
                    + " esperando el login o mostrando un aviso.");
            }

            return HomeStartResult.Started;
        }

        private static global::World? FindWorld(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            System.Collections.Generic.List<global::World>? worlds = SaveSystem.GetWorldList();
            if (worlds == null)
            {
                return null;
            }

            foreach (global::World world in worlds)
            {
                // Returns the first world whose name matches exactly.
                if (world.m_name == name)
                {
                    return world;
                }
            }

            return null;
        }

        /// <summary>
        /// Repone las opciones de servidor recordadas en el panel de arranque.
        /// </summary>
        /// <remarks>
        /// Un servidor publico o crossplay sin contraseña no se abre.
        /// </remarks>
        private void RestoreOptions(FejdStartup startup)
        {
            bool shared = _public || _crossplay;
            // A public or crossplay server needs a password to stay open. For example, open +
            // public + empty password turns open off, while open + private + empty password stays
            // open. Public and crossplay are restored as remembered either way.
            bool enabled = _open && (!shared || !string.IsNullOrEmpty(_password));

            if (startup.m_openServerToggle != null)
            {
                startup.m_openServerToggle.isOn = enabled;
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
