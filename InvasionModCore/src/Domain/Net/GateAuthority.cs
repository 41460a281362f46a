namespace InvasionMod.Core.Domain.Net
{
    /// <summary>
    /// Decide si un mensaje del tope de progresion sale de la fuente que manda.
    /// Pura: recibe los hechos que en el juego salen de ZNet y ZRoutedRpc.
    /// </summary>
    public static class GateAuthority
    {
        /// <summary>El tope solo se acepta si lo manda el peer del servidor.</summary>
        public static GateAuthorityVerdict Decide(bool localIsHost, long sender, long serverPeer)
        {
            // The host owns the cap, so it ignores any cap message, even one it receives from
            // itself.
            if (localIsHost) return GateAuthorityVerdict.LocalIsHost;
            // Peer ids are compared as plain values. When the sender is unknown, it is accepted
            // only if it equals the server peer.
            return sender == serverPeer
                ? GateAuthorityVerdict.Accepted
                : GateAuthorityVerdict.NotFromServer;
        }

        /// <summary>Razon para el log.</summary>
        public static string DescribeRejection(GateAuthorityVerdict verdict, long sender, long serverPeer)
        {
            // Any verdict other than NotFromServer gets the host text, including Accepted if it is
            // passed in by mistake.
            return verdict == GateAuthorityVerdict.NotFromServer
                ? $"Tope de progresion ignorado: vino del peer {sender} y el host de este mundo es {serverPeer}."
                : "Tope de progresion ignorado: esta maquina es el host, el tope lo decide el y no lo recibe.";
        }
    }
}
