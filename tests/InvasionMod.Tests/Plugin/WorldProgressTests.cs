/*
 * Checks boss progress records. Killing a boss listed in the boss table sets a global key. On the
 * next load the plugin logs the world tier, the defeated bosses and an audit of its boss and item
 * tables. A boss missing from the table, or a creature not flagged as a boss, sets no key.
 */
using InvasionMod.Example;
using UnityEngine;
using Xunit;

namespace InvasionMod.Tests.Plugin
{
    [Collection(PluginCollection.Name)]
    public sealed class WorldProgressTests
    {
        [Fact]
        public void ABossKilledIsRecordedAndTheNextLoadLogsTheTierTheBossesAndTheTableAudit()
        {
            try
            {
                Steps.HostWorld("Progress");
                // The last argument flags the spawn as a boss, and 10000 damage kills it.
                GameStandIn.Hit(GameStandIn.SpawnCreature("Eikthyr", Vector3.zero, true), null, 10000f);
                Assert.True(ZoneSystem.instance.GetGlobalKey("invasionmod_defeated_eikthyr"));
                Steps.LeaveWorld();

                int from = Jotunn.Logger.Lines.Count;
                // Hosting the same world again reloads it, and that load writes the tier and audit
                // lines.
                Steps.HostWorld("Progress");
                string log = Steps.LogSince(from);
                Assert.Contains("rango Black Forest (1). Jefes derrotados: Eikthyr", log);
                Assert.Contains("el juego no publica clave para SeekerQueen, Fader", log);
                Assert.Contains("NO existen en el juego, revisar el mapeo material->jefe: HardAntler,", log);
                Assert.Contains("Items con rango por tabla: 13, por receta: 9", log);
            }
            finally { Steps.LeaveWorld(); }
        }

        [Fact]
        public void ABossOutsideTheTableAndACreatureThatIsNoBossRecordNothing()
        {
            try
            {
                Steps.HostWorld("Progress2");
                int from = Jotunn.Logger.Lines.Count;
                // Troll is flagged as a boss but isn't in the table, so only a log line results.
                GameStandIn.Hit(GameStandIn.SpawnCreature("Troll", Vector3.zero, true), null, 10000f);
                // Bonemass is spawned without the boss flag, so its death sets no key.
                GameStandIn.Hit(GameStandIn.SpawnCreature("Bonemass", Vector3.zero, false), null, 10000f);
                Assert.Contains("el jefe 'Troll' murio pero no esta en la tabla de jefes", Steps.LogSince(from));
                Assert.False(ZoneSystem.instance.GetGlobalKey("invasionmod_defeated_troll"));
                Assert.False(ZoneSystem.instance.GetGlobalKey("invasionmod_defeated_bonemass"));
            }
            finally { Steps.LeaveWorld(); }
        }
    }
}
