/*
 * Drives base-building interface flows end to end: each test feeds a text script of frame-stamped
 * clicks and moves to Play.RunEnglish. It also passes a callback that gets a frame number and the
 * battle state, which it uses to seed state (spawning units, cutting hp) or capture values at
 * chosen frames. Assertions then check the returned state, the screen text from Play.Screen, and
 * Play.Errors.
 */
using Ember.Presentation;
using Ember.Simulation;
using UnityEngine;
using Xunit;

namespace Ember.Tests
{
    public class BaseTests
    {
        /// <summary>
        /// Takes the first living entity of the given team and definition id, or null when none
        /// matches; the demolish test relies on that null.
        /// </summary>
        static Entity First(World w, int team, string id) => w.Entities.Find(e => e.Alive && e.team == team && e.definition.id == id);

        // Ashen Dawn (ready base, 10,000 alloy), from its mission card; the battle is on by frame 200.
        const string AshenDawn = "5 click 554 717\n";

        [Fact]
        public void DockRefusesAnOccupiedSiteThenBuildsAndCloses()
        {
            // These are captured at frame 165, after the click on the Command Core at 161 and
            // before the click on the open site at 171, so they show the refused state.
            bool refusedPreviewRed = false; string refusal = null, placingAfterRefusal = null;
            var s = Play.RunEnglish(190, Play.StartBattle +
                "130 click 50 1040\n140 click 745 824\n150 click 591 960\n" + // dock, SUPPORT tab, Research Center card
                "160 move 674 620\n161 click 674 620\n" +                      // on the Command Core
                "170 move 964 644\n171 click 964 644\n180 click 1840 1000\n",  // an open site; close the dock
                (f, b) =>
                {
                    if (f != 165) return;
                    refusal = b.Notice; placingAfterRefusal = b.Placing;
                    // The preview counts as red when the ghost's shared material is the factory's
                    // Coral material.
                    refusedPreviewRed = b.View.Ghost.GetComponent<Renderer>().sharedMaterial == b.View.Factory.Material(Art.Coral);
                });
            Assert.Equal("Leave more space between structures so ground units can pass.", refusal);
            // A refusal keeps placement mode, so the later click on an open site can still place
            // the relay.
            Assert.Equal("relay", placingAfterRefusal);
            Assert.True(refusedPreviewRed);
            Entity relay = First(s.World, 0, "relay");
            // A positive buildRemaining at frame 190 shows the relay was placed and is still under
            // construction.
            Assert.True(relay.buildRemaining > 0f);
            Assert.InRange(relay.position.x, 24f, 27f);
            Assert.Null(s.Placing);
            Assert.False(s.ShowCommands);
            Assert.DoesNotContain("Exception", Play.Errors);
        }

        [Fact]
        public void FactoryPanelQueuesABatchCancelsItAndSetsARally()
        {
            int queuedCount = 0; bool auto = false; string queued = null, cancelled = null; int creditsQueued = 0;
            var s = Play.RunEnglish(350, AshenDawn +
                "200 click 1128 717\n220 click 990 551\n" +                 // clear the selection, the Tank Factory
                "230 click 1227 696\n235 click 1422 696\n240 click 1220 560\n" + // x5, AUTO, Ranger
                "300 click 1592 696\n" +                                    // CANCEL
                "310 click 1231 412\n314 click 1128 717 1\n" +             // SET RALLY, right-click cancels it
                "320 click 1231 412\n330 move 1128 717\n335 click 1128 717\n",   // SET RALLY, a destination
                (f, b) =>
                {
                    // Frame 317 follows the right-click at 314 that cancels rally selection.
                    if (f == 317) cancelled = b.Notice;
                    // Frame 290 falls after the x5, AUTO and Ranger clicks and before CANCEL at
                    // 300.
                    if (f != 290) return;
                    Entity factory = First(b.World, 0, "foundry");
                    queued = factory.queued; queuedCount = factory.queueCount; auto = factory.queueAuto; creditsQueued = b.World.Teams[0].credits;
                });
            Assert.Equal(("ranger", 4, true), (queued, queuedCount, auto));
            Entity foundry = First(s.World, 0, "foundry");
            Assert.Equal("", foundry.queued);
            // The difference is taken from the frame-290 snapshot, so the range covers the refund
            // plus any other credit change up to the end.
            Assert.InRange(s.World.Teams[0].credits - creditsQueued, 600, 620); // the four pending Rangers refunded
            Assert.Equal("Rally point selection cancelled.", cancelled);
            Assert.True(foundry.hasRally);
            Assert.InRange(foundry.rallyPoint.x, 29f, 34f);
            Assert.DoesNotContain("Exception", Play.Errors);
        }

        [Fact]
        public void ResearchCenterUnlocksItsThreeTechnologies()
        {
            int before = 0;
            var s = Play.RunEnglish(230, Play.StartBattle + "150 click 964 644\n200 click 1394 432\n205 click 1394 528\n210 click 1394 624\n",
                (f, b) =>
                {
                    // The relay is spawned directly at frame 125 instead of placed through the
                    // dock, so the click at 150 selects an existing building.
                    if (f == 125) b.World.Spawn("relay", 0, new Point(25.5f, 13.5f));
                    // Frame 199 is just before the first technology click at 200, so the later
                    // difference is the cost of all three unlocks.
                    if (f == 199) before = b.World.Teams[0].credits;
                });
            Faction team = s.World.Teams[0];
            Assert.True(team.weaponsTech && team.heavyArmorTech && team.aviationTech);
            Assert.InRange(before - team.credits, 555, 560);
            Assert.Contains("3 / 3 TECHNOLOGIES UNLOCKED", Play.Screen);
        }

        [Fact]
        public void RepairStartsAndDemolishWaitsForAConfirmingPressWithinItsWindow()
        {
            bool repairing = false, aliveAfterLatePress = false;
            string labelAfterFirst = null;
            var s = Play.RunEnglish(560, AshenDawn +
                "200 click 1128 717\n220 click 842 382\n" +      // clear the selection, the Construction Workshop
                "300 click 1170 412\n" +                          // REPAIR
                "310 click 1437 412\n" +                          // DEMOLISH
                "530 click 1437 412\n540 click 1437 412\n",       // after the 3.5 s window, then again
                (f, b) =>
                {
                    // The lookup runs every frame, so it yields null once the yard is demolished.
                    Entity yard = First(b.World, 0, "construction_yard");
                    // Damage at frame 250 gives REPAIR something to do at 300.
                    if (f == 250) yard.hp -= 400;
                    if (f == 305) repairing = yard.repairing;
                    if (f == 315) labelAfterFirst = Play.Screen;
                    // The press at 530 lands outside the confirmation window opened at 310, so the
                    // yard must survive it; only the press at 540 demolishes.
                    if (f == 535) aliveAfterLatePress = yard != null;
                });
            Assert.True(repairing);
            Assert.Contains("CONFIRM?", labelAfterFirst);
            Assert.True(aliveAfterLatePress);
            Assert.Null(First(s.World, 0, "construction_yard"));
            Assert.Equal("Construction Workshop demolished.", s.Notice);
        }

        [Theory]
        [InlineData(0, "BASIN SECURED", "Music_Victory")]
        [InlineData(1, "COMMAND CORE LOST", "Music_Intense")]
        public void DestroyingACommandCoreEndsTheMatch(int winner, string title, string track)
        {
            string screen = null, music = null;
            var s = Music.With(() => Play.RunEnglish(400, Play.StartBattle + "390 click 960 663\n", // MAIN MENU
                (f, b) =>
                {
                    if (f == 130)
                    {
                        // The losing side's core belongs to team 1 - winner.
                        Entity core = First(b.World, 1 - winner, "hq");
                        core.hp = 1;
                        // Three bulwarks are placed 4.5 units from the one-hp core, on the
                        // negative-x side when team 0 wins and the positive side otherwise, at z
                        // offsets of -2, 0 and +2.
                        for (int i = 0; i < 3; i++) b.World.Spawn("bulwark", winner, new Point(core.position.x + 4.5f * (winner == 0 ? -1 : 1), core.position.z - 2f + 2f * i));
                    }
                    // Frame 385 is before the MAIN MENU click at 390, so the end screen and its
                    // music are still showing.
                    if (f == 385) { screen = Play.Screen; music = Music.Playing(b); }
                }));
            Assert.Equal(winner, s.World.Winner);
            Assert.Contains(title, screen);
            Assert.Contains("MAIN MENU", screen);
            Assert.Equal(track, music);
            Assert.False(s.Playing);
            Assert.Contains("SELECT OPERATION", Play.Screen);
        }
    }
}
