using System;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>La sesion de Valheim, de solo lectura: si somos host, cuantos
    /// peers hay y si hay un viaje pendiente (lo da quien crea el contexto).</summary>
    internal sealed class ValheimSessionContext : ISessionContext
    {
        private readonly Func<bool> _travelPending;

        public ValheimSessionContext(Func<bool> travelPending)
        {
            _travelPending = travelPending ?? throw new ArgumentNullException(nameof(travelPending));
        }

        public bool IsHost
        {
            // No ZNet reads as not host.
            get { var znet = ZNet.instance; return znet != null && znet.IsServer(); }
        }

        public int RemotePeerCount
        {
            get
            {
                var znet = ZNet.instance;
                if (znet == null) return 0;

                var peers = znet.GetPeers();
                // The count of peers ZNet lists; 0 without ZNet or without a list.
                return peers != null ? peers.Count : 0;
            }
        }

        /// <summary>
        /// Called on every read, never cached.
        /// </summary>
        public bool TravelPending => _travelPending();
    }
}
