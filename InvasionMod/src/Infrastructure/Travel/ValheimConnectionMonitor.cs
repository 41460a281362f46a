using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Infrastructure.Travel
{
    /// <summary>
    /// Conexión del cliente reducida a lo que le importa al invasor: degradado o no.
    /// </summary>
    internal sealed class ValheimConnectionMonitor : IConnectionMonitor
    {
        /// <summary>True si el juego marca la conexión actual como mala.</summary>
        public bool IsDegraded
        {
            get
            {
                // Outside a session there is no ZNet instance, which reads as not degraded.
                ZNet net = ZNet.instance;
                return net != null && net.HasBadConnection();
            }
        }

        /// <summary>Estado de la conexión del juego, como texto.</summary>
        public string StatusText => ZNet.GetConnectionStatus().ToString();
    }
}
