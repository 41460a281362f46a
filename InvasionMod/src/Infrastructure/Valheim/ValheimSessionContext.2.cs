/*
 * Reports whether this instance hosts the session, how many remote peers are connected and whether
 * a travel is pending. Each value is computed when it is read.
 */
using InvasionMod.Core.Domain.Visit;
using System;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>
    /// Live reads only — connections can change at any time, so nothing
    /// here is cached.
    /// </summary>
    internal sealed class ValheimSessionContext : ISessionContext
    {
        private readonly Func<bool> _travelPending;

        public ValheimSessionContext(Func<bool> travelPending)
        {
            _travelPending = travelPending ?? throw new ArgumentNullException("travelPending");
        }

        public bool IsHost
        {
            get
            {
                ZNet net = ZNet.instance;
                return net != null && net.IsServer();
            }
        }

        public int RemotePeerCount
        {
            get
            {
                ZNet net = ZNet.instance;
                if (net == null)
                {
                    // With no ZNet there is no session, so the count is 0, just as IsHost is
                    // false.
                    return 0;
                }

                System.Collections.Generic.List<ZNetPeer> peers = net.GetPeers();
                return peers == null ? 0 : peers.Count;
            }
        }

        public bool TravelPending
        {
            // The constructor delegate is called on every read.
            get { return _travelPending(); }
        }
    }
}
