// Stand-in for the game's ZRoutedRpc: calls by name to one peer, the server or everybody. A
// handler is registered by name with its argument types; the arguments travel in a ZPackage. A
// call to this peer or to everybody is handled here at once; every call that goes to another peer
// is written down in m_sent. Calls from other peers come in through Deliver.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    /// <summary>Stand-in only: every call sent to another peer (or to everybody), oldest first.</summary>
    public static readonly List<RoutedCall> m_sent = new List<RoutedCall>();

    /// <summary>Raised with the uid of each peer that joins.</summary>
    public Action<long> m_onNewPeer;

    private readonly bool m_server;
    private readonly long m_id;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<string, (Type[] types, Action<long, object[]> call)> m_functions =
        new Dictionary<string, (Type[], Action<long, object[]>)>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        m_id = ZNet.GetUID();
        instance = this;
    }

    public sealed class RoutedCall
    {
        public long m_target;
        public string m_method;
        public object[] m_parameters;

        public override string ToString() =>
            "to " + (m_target == Everybody ? "everybody" : m_target.ToString()) + ": " + m_method + "(" +
            string.Join(", ", m_parameters.Select(p => p?.ToString() ?? "null")) + ")";
    }

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name] = (new[] { typeof(T) }, (sender, args) => f(sender, (T)args[0]));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name] = (new[] { typeof(T), typeof(U) }, (sender, args) => f(sender, (T)args[0], (U)args[1]));

    public long GetServerPeerID()
    {
        if (m_server) return m_id;
        return m_peers.Count > 0 ? m_peers[0].m_uid : 0L;
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var package = new ZPackage();
        foreach (object parameter in parameters) package.WriteObject(parameter);
        if (targetPeerID != m_id)
        {
            m_sent.Add(new RoutedCall { m_target = targetPeerID, m_method = methodName, m_parameters = parameters });
            Debug.Log("ZRoutedRpc " + m_sent[m_sent.Count - 1]);
        }
        if (targetPeerID == m_id || targetPeerID == Everybody) Handle(m_id, methodName, new ZPackage(package.GetArray()));
    }

    /// <summary>
    /// Stand-in only: a call from peer <paramref name="sender"/> arrives. Each argument is first
    /// converted to the type its handler takes (so "5" reaches an int parameter as 5).
    /// </summary>
    public void Deliver(long sender, string methodName, params object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName, out var function))
        {
            Debug.LogWarning("ZRoutedRpc: no handler for " + methodName);
            return;
        }
        var package = new ZPackage();
        for (int i = 0; i < parameters.Length && i < function.types.Length; i++)
        {
            object value = parameters[i];
            Type type = function.types[i];
            package.WriteObject(type.IsInstanceOfType(value) || !(value is IConvertible) ? value : Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture));
        }
        Handle(sender, methodName, new ZPackage(package.GetArray()));
    }

    internal void AddPeer(ZNetPeer peer)
    {
        if (!m_peers.Contains(peer)) m_peers.Add(peer);
        m_onNewPeer?.Invoke(peer.m_uid);
    }

    internal void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    private void Handle(long sender, string methodName, ZPackage package)
    {
        if (!m_functions.TryGetValue(methodName, out var function)) return;
        try
        {
            object[] args = function.types.Select(package.ReadObject).ToArray();
            function.call(sender, args);
        }
        catch (Exception e)
        {
            Debug.LogError("ZRoutedRpc: " + methodName + " from " + sender + " failed: " + e.Message);
        }
    }
}
