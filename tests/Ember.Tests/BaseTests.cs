using Ember.Presentation;
using Ember.Simulation;
using UnityEngine;
using Xunit;

namespace Ember.Tests
{
    // Runs the game as Play.RunEnglish does and calls `hook` after each frame's Update with the
    // script's frame number: to read state mid-run and to set up what a short run cannot reach
    // (damage, an enemy close by). A hook only records; asserting in it would be logged, not fail.
    // Errors the game logs (exceptions in its messages) are kept in Errors.
    static class Probe
    {
        public static string Errors { get; private set; }

        public static BattleSession Run(int frames, string script, Action<int, BattleSession> hook, params string[] args)
        {
            _ = Play.ExitCode; // Play's set-up: the test runs' PlayerPrefs stay apart from a player's.
            PlayerPrefs.SetString("ember.language", "en");
            string file = Path.GetTempFileName();
            File.WriteAllText(file, script);
            var errors = new StringWriter();
            TextWriter old = Console.Error;
            Console.SetError(errors);
            try
            {
                Player.Run(args.Concat(new[] { "-frames", frames.ToString(), "-input", file }).ToArray(), () =>
                {
                    var session = new GameObject("Battle Session").AddComponent<BattleSession>();
                    new GameObject("Probe").AddComponent<Hook>().Act = frame => hook(frame, session);
                });
            }
            finally { Console.SetError(old); File.Delete(file); Errors = errors.ToString(); }
            return UnityEngine.Object.FindFirstObjectByType<BattleSession>();
        }

        public static Entity First(World w, int team, string id) => w.Entities.Find(e => e.Alive && e.team == team && e.definition.id == id);

        sealed class Hook : MonoBehaviour
        {
            public Action<int> Act;
            void LateUpdate() { Act(Time.frameCount - 1); }
        }
    }

    public class BaseTests
    {
        // Ashen Dawn (ready base, 10,000 alloy), from its mission card; the battle is on by frame 200.
        const string AshenDawn = "5 click 554 717\n";

        [Fact]
        public void DockRefusesAnOccupiedSiteThenBuildsAndCloses()
        {
            bool refusedPreviewRed = false; string refusal = null, placingAfterRefusal = null;
            var s = Probe.Run(190, Play.StartBattle +
                "130 click 50 1040\n140 click 745 824\n150 click 591 960\n" + // dock, SUPPORT tab, Research Center card
                "160 move 674 620\n161 click 674 620\n" +                      // on the Command Core
                "170 move 964 644\n171 click 964 644\n180 click 1840 1000\n",  // an open site; close the dock
                (f, b) =>
                {
                    if (f != 165) return;
                    refusal = b.Notice; placingAfterRefusal = b.Placing;
                    refusedPreviewRed = b.View.Ghost.GetComponent<Renderer>().sharedMaterial == b.View.Factory.Material(Art.Coral);
                });
            Assert.Equal("Leave more space between structures so ground units can pass.", refusal);
            Assert.Equal("relay", placingAfterRefusal);
            Assert.True(refusedPreviewRed);
            Entity relay = Probe.First(s.World, 0, "relay");
            Assert.True(relay.buildRemaining > 0f);
            Assert.InRange(relay.position.x, 24f, 27f);
            Assert.Null(s.Placing);
            Assert.False(s.ShowCommands);
            Assert.DoesNotContain("Exception", Probe.Errors);
        }

        [Fact]
        public void FactoryPanelQueuesABatchCancelsItAndSetsARally()
        {
            int queuedCount = 0; bool auto = false; string queued = null; int creditsQueued = 0;
            var s = Probe.Run(350, AshenDawn +
                "200 click 1128 717\n220 click 990 551\n" +                 // clear the selection, the Tank Factory
                "230 click 1227 696\n235 click 1422 696\n240 click 1220 560\n" + // x5, AUTO, Ranger
                "300 click 1592 696\n" +                                    // CANCEL
                "320 click 1231 412\n330 move 1128 717\n335 click 1128 717\n",   // SET RALLY, a destination
                (f, b) =>
                {
                    if (f != 290) return;
                    Entity factory = Probe.First(b.World, 0, "foundry");
                    queued = factory.queued; queuedCount = factory.queueCount; auto = factory.queueAuto; creditsQueued = b.World.Teams[0].credits;
                });
            Assert.Equal(("ranger", 4, true), (queued, queuedCount, auto));
            Entity foundry = Probe.First(s.World, 0, "foundry");
            Assert.Equal("", foundry.queued);
            Assert.InRange(s.World.Teams[0].credits - creditsQueued, 600, 620); // the four pending Rangers refunded
            Assert.True(foundry.hasRally);
            Assert.InRange(foundry.rallyPoint.x, 29f, 34f);
            Assert.DoesNotContain("Exception", Probe.Errors);
        }

        [Fact]
        public void ResearchCenterUnlocksItsThreeTechnologies()
        {
            int before = 0;
            var s = Probe.Run(230, Play.StartBattle + "150 click 964 644\n200 click 1394 432\n205 click 1394 528\n210 click 1394 624\n",
                (f, b) =>
                {
                    if (f == 125) b.World.Spawn("relay", 0, new Point(25.5f, 13.5f));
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
            var s = Probe.Run(560, AshenDawn +
                "200 click 1128 717\n220 click 842 382\n" +      // clear the selection, the Construction Workshop
                "300 click 1170 412\n" +                          // REPAIR
                "310 click 1437 412\n" +                          // DEMOLISH
                "530 click 1437 412\n540 click 1437 412\n",       // after the 3.5 s window, then again
                (f, b) =>
                {
                    Entity yard = Probe.First(b.World, 0, "construction_yard");
                    if (f == 250) yard.hp -= 400;
                    if (f == 305) repairing = yard.repairing;
                    if (f == 315) labelAfterFirst = Play.Screen;
                    if (f == 535) aliveAfterLatePress = yard != null;
                });
            Assert.True(repairing);
            Assert.Contains("CONFIRM?", labelAfterFirst);
            Assert.True(aliveAfterLatePress);
            Assert.Null(Probe.First(s.World, 0, "construction_yard"));
            Assert.Equal("Construction Workshop demolished.", s.Notice);
        }

        [Theory]
        [InlineData(0, "BASIN SECURED", "Music_Victory")]
        [InlineData(1, "COMMAND CORE LOST", "Music_Intense")]
        public void DestroyingACommandCoreEndsTheMatch(int winner, string title, string track)
        {
            string screen = null, music = null;
            var s = Music.With(() => Probe.Run(400, Play.StartBattle + "390 click 960 663\n", // MAIN MENU
                (f, b) =>
                {
                    if (f == 130)
                    {
                        Entity core = Probe.First(b.World, 1 - winner, "hq");
                        core.hp = 1;
                        for (int i = 0; i < 3; i++) b.World.Spawn("bulwark", winner, new Point(core.position.x + 4.5f * (winner == 0 ? -1 : 1), core.position.z - 2f + 2f * i));
                    }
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
