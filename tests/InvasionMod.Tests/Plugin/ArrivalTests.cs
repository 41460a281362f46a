/*
 * Drives the loaded plugin through the Steps helpers to check what happens when the local player
 * arrives in a host's world as an invader. Before acting, each test records how long the
 * routed-RPC and HUD logs are. Later assertions then look only at entries added since. The lambda
 * passed to ArriveAsInvader runs at home before departure, so gear, food, skills and covenants set
 * there are what the gate on arrival has to deal with. Every test ends its visit in a finally
 * block, so a failed assertion does not leave the next test in the shared collection inside the
 * host's world.
 */
using System.IO;
using System.Linq;
using BepInEx;
using InvasionMod.Composition;
using InvasionMod.Core.Domain.Covenants;
using InvasionMod.Core.Domain.Stash;
using InvasionMod.Infrastructure.Persistence;
using UnityEngine;
using Xunit;

namespace InvasionMod.Tests.Plugin
{
    /// <summary>Job 8: arriving in another player's world as an invader.</summary>
    [Collection(PluginCollection.Name)]
    public sealed class ArrivalTests
    {
        [Fact]
        public void AnInvaderSpawnsNearTheHostSetsAsideGearAboveTheGateAndAnnouncesHimself()
        {
            // SentSince(sent) later returns only the calls made after this count, so calls from
            // earlier tests in the collection are ignored.
            int sent = ZRoutedRpc.m_sent.Count;
            try
            {
                // Both weapons are equipped at home, but only the iron sword is above the host
                // world's rank 1. The sword must therefore be set aside into the stash, and the
                // stone axe stays carried and equipped.
                Steps.ArriveAsInvader(1, () =>
                {
                    Steps.Give("SwordIron", equip: true);
                    Steps.Give("AxeStone", equip: true);
                    // Swearing at the stones is what makes the pact call appear first among the
                    // calls to the host asserted below.
                    ModServices.Covenants.Swear(Covenant.Red, atStones: true);
                });
                Steps.Wait(1f);

                Vector3 at = Player.m_localPlayer.transform.position;
                // Only the horizontal distance to HostSpot is measured, since height is zeroed.
                // The range 1 to 400 requires a spawn near the host but not on the exact spot.
                Assert.InRange(new Vector3(at.x - Steps.HostSpot.x, 0f, at.z - Steps.HostSpot.z).magnitude, 1f, 400f);
                var carried = Player.m_localPlayer.GetInventory().GetAllItems();
                Assert.Equal(new[] { "$item_axe_stone" }, carried.Select(i => i.m_shared.m_name));
                Assert.True(carried[0].m_equipped);
                // The stash is one file per character profile, under the InvasionMod folder of the
                // BepInEx config path.
                string stash = Path.Combine(Paths.ConfigPath, "InvasionMod", Game.m_profileFilename + ".stash");
                Assert.Equal(stash, FileStash.FilePath);
                Assert.True(File.Exists(stash));
                // The sword that was set aside must be persisted in the stash, not dropped or
                // lost.
                Assert.Equal("SwordIron", Assert.Single(ModServices.Stash.Load()).Name);
                // Assert.Equal compares the sequences in order, so pact, arrival and visitor
                // report must be sent to the host in exactly this order. Calls to other targets
                // are filtered out first.
                Assert.Equal(new[]
                {
                    "to " + Steps.HostUid + ": InvasionMod_InvaderPact(10)",
                    "to " + Steps.HostUid + ": InvasionMod_InvaderArrived2(0)",
                    "to " + Steps.HostUid + ": InvasionMod_VisitorReport(ZPackage(23 bytes))",
                }, Steps.SentSince(sent).Where(c => c.StartsWith("to " + Steps.HostUid)));
            }
            finally
            {
                Steps.EndVisit();
            }
        }

        [Fact]
        public void TheGateCapsSkillsFoodAndPowersAndRefusesGearAboveItComingIn()
        {
            // Both the HUD log and the RPC log are snapshotted, because the test asserts on
            // messages shown and on a call that must never be sent.
            int hud = MessageHud.m_shown.Count, sent = ZRoutedRpc.m_sent.Count;
            try
            {
                // The invader raises Swords to 50 at home while the host has 10. After arrival the
                // skill must read 15, so the cap is not simply the host's level.
                Steps.ArriveAsInvader(1, () =>
                {
                    Player.m_localPlayer.GetSkills().RaiseSkill(Skills.SkillType.Swords, 50f);
                    Player.m_localPlayer.SetGuardianPower("GP_Bonemass");
                    Assert.True(Player.m_localPlayer.EatFood(Steps.Give("BloodPudding")));
                }, hostSkills: (Skills.SkillType.Swords, 10f));
                Player invader = Player.m_localPlayer;
                // This chest is a separate inventory, so moving the sword from it checks the
                // inventory-transfer path as well as the ground pickup below.
                var chest = new Inventory("chest", 2, 2);
                ItemDrop.ItemData sword = chest.AddItem("SwordIron", 1, 1, 0, 0L, string.Empty, false, true);
                // Pressing the PvP key during the visit must not produce any SetPvp call, which
                // the last assertion checks.
                EngineLoop.Press(ModServices.Settings.PvpKey);
                Steps.Wait(1f);

                Assert.Equal(15f, invader.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
                // A max health of 25 shows that the blood pudding eaten at home no longer counts.
                Assert.Equal(25f, invader.m_maxHealth);
                Assert.False(invader.StartGuardianPower());
                // Picking a freshly instantiated iron sword off the ground is refused, because it
                // is above the gate.
                Assert.False(invader.Pickup(Object.Instantiate(ObjectDB.instance.GetItemPrefab("SwordIron"))));
                // The transfer from the chest is refused too, so the inventory must stay empty.
                invader.GetInventory().MoveItemToThis(chest, sword);
                Assert.Empty(invader.GetInventory().GetAllItems());
                Assert.Contains("Center: $item_sword_iron cannot be brought into a world of rank Black Forest.", Steps.HudSince(hud));
                Assert.Contains(Steps.HudSince(hud), m => m.Contains("Your boss power cannot be used in this world"));
                Assert.Contains(Steps.HudSince(hud), m => m.Contains("A food you brought does not count in this world"));
                Assert.DoesNotContain(Steps.SentSince(sent), c => c.Contains("SetPvp"));
            }
            finally
            {
                Steps.EndVisit();
            }
        }

        [Fact]
        public void AStashFileThatCannotBeReadIsNeverWrittenOver()
        {
            // These are bytes the stash reader cannot parse. They are written over the stash file
            // before departure.
            byte[] otherFormat = { 2, 0, 0, 0, 1, 0, 0, 0, 3, 65, 120, 101 };
            try
            {
                // With an unreadable stash in place, the equipped sword is not set aside. The two
                // assertions after the wait check that it stays in the inventory and that the file
                // is left byte for byte.
                Steps.ArriveAsInvader(1, () =>
                {
                    Steps.Give("SwordIron", equip: true);
                    Directory.CreateDirectory(Path.GetDirectoryName(FileStash.FilePath));
                    File.WriteAllBytes(FileStash.FilePath, otherFormat);
                });
                Steps.Wait(1f);

                Assert.Equal(new[] { "$item_sword_iron" }, Player.m_localPlayer.GetInventory().GetAllItems().Select(i => i.m_shared.m_name));
                Assert.Equal(otherFormat, File.ReadAllBytes(FileStash.FilePath));

                // Replace writes a fresh, readable stash holding the same item twice. The file is
                // then cut to produce a truncated one.
                var sword = new StashedItem { Name = "SwordIron", Stack = 1, Quality = 1 };
                Assert.True(ModServices.Stash.Replace(new[] { sword, sword }));
                // The range [..^4] keeps every byte except the last four.
                byte[] cut = File.ReadAllBytes(FileStash.FilePath)[..^4];
                File.WriteAllBytes(FileStash.FilePath, cut);
                // A truncated stash loads as empty. Append then returns false instead of writing,
                // and the file keeps the truncated bytes.
                Assert.Empty(ModServices.Stash.Load());
                Assert.False(ModServices.Stash.Append(new[] { sword }));
                Assert.Equal(cut, File.ReadAllBytes(FileStash.FilePath));
            }
            finally
            {
                Steps.EndVisit();
            }
        }

        [Fact]
        public void WithoutTheHostsAnchorTheInvaderComesInWhereTheGameSays()
        {
            try
            {
                // With anchor set to false the host sends no spawn anchor, so no close-to-host
                // placement can happen.
                Steps.ArriveAsInvader(1, anchor: false, world: "Jotunheim");

                Vector3 at = Player.m_localPlayer.transform.position;
                // The horizontal position must lie within 0.01 of the origin, which is where the
                // game places the player without the mod's anchor.
                Assert.InRange(new Vector3(at.x, 0f, at.z).magnitude, 0f, 0.01f);
            }
            finally
            {
                Steps.EndVisit();
            }
        }
    }
}
