/*
 * Reads the game's network state for the connection port. The connection counts as degraded only
 * while a network instance exists and reports a bad connection.
 */
using InvasionMod.Core.Application.Ports;
using UnityEngine;

namespace InvasionMod.Infrastructure.Travel
{
    internal sealed class ValheimConnectionMonitor : IConnectionMonitor
    {
        public bool IsDegraded
        {
            get
            {
                ZNet net = ZNet.instance;
                return net != null && net.HasBadConnection();
            }
        }

        public string StatusText
        {
            get { return ZNet.GetConnectionStatus().ToString(); }
        }
    }
}
