/*
 * Checks two self-healing paths in the plugin. A networked object destroyed outside the game has
 * its stale scene instance dropped within two frames. The heal is logged with the creature name,
 * at most once a minute. A peer already in an invasion that announces itself again on the same
 * connection is treated as having left first, which ends the invasion.
 */
using System.Linq;
using InvasionMod.Composition;
using InvasionMod.Core.Domain.Covenants;
using InvasionMod.Example;
using UnityEngine;
using Xunit;

namespace InvasionMod.Tests.Plugin
{
    [Collection(PluginCollection.Name)]
    public sealed class RobustnessTests
    {
        /// <summary>
        /// The heal's log line; the first heal is matched with the creature name appended in
        /// parentheses.
        /// </summary>
        private const string Healed = "ZNetScene: se quitaron objetos de red destruidos por fuera del juego";

        [Fact]
        public void InstancesDestroyedOutsideTheGameAreRemovedAndLoggedOnceAMinute()
        {
            try
            {
                Steps.HostWorld("Robust");
                // 61 × 60 frames run before the first removal, and the log count is taken only
                // afterwards.
                Start.Frames(61 * 60);
                int from = Jotunn.Logger.Lines.Count;
                Character boar = GameStandIn.SpawnCreature("Boar", Vector3.zero, false);
                ZDO zdo = boar.m_nview.GetZDO();
                Object.DestroyImmediate(boar.gameObject);
                Start.Frames(2);
                Assert.False(ZNetScene.instance.m_instances.ContainsKey(zdo));
                // The second removal within the same minute is healed but not logged: one line
                // names Boar and only one instance is left.
                Object.DestroyImmediate(GameStandIn.SpawnCreature("Neck", Vector3.zero, false).gameObject);
                Start.Frames(2);
                Assert.Single(Jotunn.Logger.Lines.Skip(from), l => l.Contains(Healed + " (Boar)"));
                Assert.Single(ZNetScene.instance.m_instances);

                // After another 60 × 60 frames the next removal is logged again, making two heal
                // lines and no errors.
                Start.Frames(60 * 60);
                Object.DestroyImmediate(GameStandIn.SpawnCreature("Greyling", Vector3.zero, false).gameObject);
                Start.Frames(2);
                Assert.Equal(2, Jotunn.Logger.Lines.Skip(from).Count(l => l.Contains(Healed)));
                Assert.DoesNotContain(Jotunn.Logger.Lines.Skip(from), l => l.StartsWith("[Error]"));
            }
            finally { Steps.LeaveWorld(); }
        }

        [Fact]
        public void APeerReannouncingOnItsConnectionIsTreatedAsHavingLeftFirst()
        {
            try
            {
                Steps.HostInvaded("Robust2", 801, "Bjorn", CovenantBadge.None);
                Assert.True(ModServices.StatusProvider.InvasionActive);
                int from = Jotunn.Logger.Lines.Count;
                // The reannounce comes from the same peer id and name on its open connection, with
                // the world password.
                Assert.NotNull(GameStandIn.PeerConnects(801, "Bjorn", ModServices.Settings.WorldPassword));
                Start.Frames(2);
                string log = Steps.LogSince(from);
                Assert.Contains("El peer 801 (Bjorn) volvio a entrar por la misma conexion", log);
                Assert.Contains("Invasion terminada: se fue el ultimo invasor (peer 801).", log);
                Assert.False(ModServices.StatusProvider.InvasionActive);
                // After the forced leave and the reannounce only one peer remains, so the peer
                // isn't listed twice.
                Assert.Single(ZNet.instance.GetPeers());
            }
            finally { Steps.LeaveWorld(); }
        }
    }
}
