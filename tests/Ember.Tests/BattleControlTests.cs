/*
 * Drives whole battles through Play.Watch, which replays a script of "frame action arguments"
 * lines and records the selector's tuple at each listed frame, keyed by frame number. The tests
 * check pause, sound, help, restart and menu flow, every way of selecting units, unit and air
 * orders, the minimap, Escape layering, HUD click blocking and control-group rules. Every click
 * lands on a screen point from the fixed-camera table in the class comment, so a change to a map,
 * the camera start or the HUD layout changes which unit or button each click hits. A trailing 1 on
 * a click marks a right-click, as the group test's comment shows.
 */
using Ember.Presentation;
using Ember.Simulation;
using UnityEngine;
using Xunit;

namespace Ember.Tests
{
    // Ashen Dawn (card button 554,717) on 1920x1080; its camera does not move on its own, so these
    // screen points hold: ranger 31 at 742,395, ranger 33 at 821,297, missile trucks 37-51 inside
    // 480,70-880,255, Bastions 35-36 inside 980,280-1130,320, fighter 54 parked at 860,797,
    // airfield 17 at 1407,542, airfield 19's free pad 3 at 1588,273. HUD: SOUND 1670,50, PAUSE
    // 1820,50, match settings 336,53 (REVEAL MAP 605,402, CLOSE 960,953); rail GROUP 1 1850,290, GROUP 2 1850,399, BOX-SELECT 1850,509,
    // ALL UNITS 1850,618, ON-SCREEN 1850,727, AIR UNITS 1850,837, clear 1840,973; unit commands
    // HOLD 735,1010, HOLD FIRE 847, DEPLOY 959, RETRACT 1071, CANCEL 1183; minimap 19-280 square.
    public class BattleControlTests
    {
        /// <summary>
        /// Picks Ashen Dawn by clicking its card at frame 5; tests put it in front of their own
        /// script instead of Play.StartBattle.
        /// </summary>
        const string AshenDawn = "5 click 554 717\n";

        [Fact]
        public void LoadingTopBarSoundPauseHelpRestartAndMenu()
        {
            // The pause menu buttons sit 76 px apart at x 960: the clicks at 511, 587 and 663 give
            // RESUME, RESTART OPERATION and MAIN MENU in that order, as the later assertions show.
            var seen = Play.Watch(160, Play.StartBattle + "60 click 1670 50\n63 click 1820 50\n72 click 960 511\n84 key F1\n87 key F1\n90 click 1820 50\n93 click 960 587\n150 click 1820 50\n153 click 960 663\n",
                s => (s.Loading, s.Playing, s.Paused, s.ShowHelp, s.Muted, s.World, s.World.Tick, Play.Screen),
                new[] { 8, 58, 62, 65, 71, 74, 83, 86, 89, 95, 149, 156 });
            Assert.True(seen[8].Loading);
            Assert.Contains("PREPARING BATTLEFIELD", seen[8].Screen);
            Assert.Contains("%", seen[8].Screen);
            Assert.True(seen[58].Playing);
            foreach (string stat in new[] { "  ALLOY", "3 / 70", "TIME  00:0", "TECH  0 / 3", "+4.0/s", "SOUND ON" }) Assert.Contains(stat, seen[58].Screen);
            Assert.True(seen[62].Muted);
            Assert.Contains("SOUND OFF", seen[62].Screen);
            Assert.True(seen[65].Paused);
            foreach (string caption in new[] { "TACTICAL PAUSE", "RESUME", "RESTART OPERATION", "MAIN MENU" }) Assert.Contains(caption, seen[71].Screen);
            // Ticks are read at 65 and 71, both while paused, so equal values show the simulation
            // is frozen and not just slowed.
            Assert.Equal(seen[65].Tick, seen[71].Tick);
            Assert.False(seen[74].Paused);
            Assert.True(seen[83].Tick > seen[71].Tick);
            Assert.True(seen[86].ShowHelp);
            Assert.Contains("FIELD MANUAL", seen[86].Screen);
            Assert.False(seen[89].ShowHelp);
            // RESTART OPERATION at 93 builds a new World: it is loading at 95, and at 149 it is a
            // different instance whose tick is behind the one seen at 89.
            Assert.True(seen[95].Loading && !seen[95].Playing);
            Assert.True(seen[149].Playing);
            Assert.NotSame(seen[89].World, seen[149].World);
            Assert.True(seen[149].Tick < seen[89].Tick);
            Assert.False(seen[156].Playing);
            Assert.Contains("SELECT OPERATION", seen[156].Screen);
        }

        [Fact]
        public void SelectionByClickShiftBoxDoubleClickTabRailGroupsAndKeys()
        {
            // The clicks at 90 and 96 land on rangers 31 and 33, and the click at 100 falls
            // between the two LeftShift events and takes 31 out. The drags at 106-109 and 118-120
            // box-select, the second only after the BOX-SELECT rail button armed it.
            var seen = Play.Watch(205, AshenDawn + @"90 click 742 395
96 click 821 297
97 key LeftShift
100 click 742 395
101 key LeftShift
106 down 480 70
107 move 700 200
108 move 880 255
109 up 880 255
114 click 1850 509
118 down 980 280
119 move 1130 320
120 up 1130 320
124 click 742 395
128 click 742 395
134 key Tab
138 click 1850 290
144 click 1840 973
150 key Alpha1
156 click 742 395
160 key Alpha2 ctrl
166 click 1850 837
172 click 1850 399
178 move 1250 430
179 scroll 5
180 scroll 5
190 click 1850 618
196 click 1850 727
", s => (string.Join(",", s.Selection()), s.Selected.Count, s.BoxSelectionArmed, s.GroupUnitCount(1)),
                new[] { 93, 99, 103, 111, 117, 122, 131, 136, 141, 147, 153, 159, 163, 169, 175, 193, 199 });
            Assert.Equal("31", seen[93].Item1);
            Assert.Equal("31,33", seen[99].Item1);
            Assert.Equal("33", seen[103].Item1);
            // Enumerable.Range(37, 15) yields 37 through 51, every missile truck inside the first
            // drag rectangle.
            Assert.Equal(string.Join(",", Enumerable.Range(37, 15)), seen[111].Item1);
            Assert.True(seen[117].BoxSelectionArmed);
            Assert.Equal("35,36", seen[122].Item1);
            Assert.False(seen[122].BoxSelectionArmed);
            // Two clicks on ranger 31 four frames apart select its visible kind, which brings in
            // rangers 4, 5, 32 and 34 as well.
            Assert.Equal("4,5,31,32,33,34", seen[131].Item1);
            // Tab at 134 selects 45 units. GROUP 1 at 138 leaves group 1 holding all 45, the clear
            // button at 144 empties the selection, and Alpha1 at 150 brings the 45 back.
            Assert.Equal(45, seen[136].Count);
            Assert.Equal(45, seen[141].Item4);
            Assert.Equal(0, seen[147].Count);
            Assert.Equal(45, seen[153].Count);
            // Ctrl+Alpha2 at 160 stores ranger 31 as group 2, so after AIR UNITS selects 22 units
            // the GROUP 2 button at 172 brings back only 31.
            Assert.Equal("31", seen[159].Item1);
            Assert.Equal(22, seen[169].Count);
            Assert.Equal("31", seen[175].Item1);
            Assert.Equal(45, seen[193].Count);
            // After the wheel turns at 179 and 180, ON-SCREEN selects some but not all of the 45
            // units that ALL UNITS selects.
            Assert.InRange(seen[199].Count, 1, 44);
        }

        /// <summary>
        /// Flattens an entity's order state into one space-separated string: order, target, the
        /// hold and holdfire flags when set, "brace" plus stabilizerMode, flight and
        /// landingAirfield. A fighter just ordered to move reads "move 0 brace0 takeoff 0", so the
        /// tests can match on prefixes and suffixes.
        /// </summary>
        static string State(World w, int id)
        {
            Entity e = w.Get(id);
            return e.order + " " + e.target + (e.holdPosition ? " hold" : "") + (e.holdFire ? " holdfire" : "") + " brace" + e.stabilizerMode + " " + e.flight + " " + e.landingAirfield;
        }

        [Fact]
        public void OrdersAirMinimapHealthBarsAndMissileExhausts()
        {
            // Ranger 31 gets a right-click move, X then a left-click attack-move, H for hold, and
            // HOLD and HOLD FIRE each pressed twice. The boxed trucks get DEPLOY, RETRACT and
            // CANCEL. Aircraft get a move, R to return, a right-click on airfield 17 and a click
            // on airfield 19's pad. The minimap is then clicked and right-clicked around REVEAL
            // MAP.
            var seen = Play.Watch(1200, AshenDawn + @"90 click 742 395
94 click 1250 430 1
100 key X
102 click 1250 460
106 key H
110 click 735 1010
114 click 847 1010
118 click 847 1010
124 down 480 70
125 move 700 200
126 move 880 255
127 up 880 255
130 click 959 1010
136 click 1071 1010
140 click 1183 1010
146 click 1850 837
150 click 1250 430 1
160 key R
166 click 860 797
170 click 1407 542 1
176 click 1588 273
180 click 254 45
186 key Tab
190 click 336 53
194 click 605 402
198 click 960 953
202 click 1259 511 1
208 click 150 150 1
214 click 1850 837
218 click 254 45 1
", s =>
            {
                Entity ranger = s.World.Get(31);
                var exhaust = UnityEngine.Object.FindFirstObjectByType<MissileExhaust>();
                // Watches ranger 31, truck 37, fighter 54 and entity 57, the unit that takes the
                // last minimap right-click.
                return (s.Notice, Ranger: State(s.World, 31), Truck: State(s.World, 37), Fighter: State(s.World, 54), Other: State(s.World, 57),
                    Moved: Point.Distance(ranger.destination, s.View.Ground(new Vector3(1250, 650, 0))) < 1.5f, s.View.Focus,
                    EnemyCoreBar: s.View.GetComponentsInChildren<UnitStatusAnchor>(true).Any(a => Vector3.Distance(a.transform.position, new Vector3(129.5f, 0, 129.5f)) < 1f),
                    Flame: exhaust != null && exhaust.transform.Find("Missile flame").GetComponent<ParticleSystem>().isPlaying);
            }, new[] { 97, 105, 109, 113, 117, 121, 133, 139, 143, 155, 163, 173, 179, 184, 203, 205, 211, 221 }.Concat(Enumerable.Range(1000, 200)));
            Assert.StartsWith("move ", seen[97].Ranger);
            Assert.True(seen[97].Moved);
            Assert.StartsWith("attack_move ", seen[105].Ranger);
            Assert.StartsWith("stop 0 hold ", seen[109].Ranger);
            Assert.DoesNotContain("hold ", seen[113].Ranger);
            Assert.Contains("holdfire", seen[117].Ranger);
            Assert.DoesNotContain("holdfire", seen[121].Ranger);
            Assert.Contains("brace1", seen[133].Truck);
            Assert.Contains("brace-1", seen[139].Truck);
            Assert.StartsWith("idle ", seen[143].Truck);
            Assert.Equal("move 0 brace0 takeoff 0", seen[155].Fighter);
            Assert.Equal("return 0 brace0 returning 0", seen[163].Fighter);
            Assert.StartsWith("relocate 0 brace0 ", seen[173].Fighter);
            Assert.EndsWith(" 17", seen[173].Fighter);
            Assert.EndsWith(" 19", seen[179].Fighter);
            Assert.Equal("Landing course set.", seen[179].Notice);
            // The left-click at 254,45 inside the minimap square moves the view beyond 100 on both
            // axes, toward the core at 129.5.
            Assert.True(seen[184].Focus.x > 100 && seen[184].Focus.z > 100);
            Assert.False(seen[184].EnemyCoreBar);
            Assert.True(seen[203].EnemyCoreBar);
            // A right-click on ground near the revealed core gives an attack on entity 6. A
            // right-click at minimap 150,150 gives a plain move, and the air selection's
            // right-click at minimap 254,45 attacks 6.
            Assert.StartsWith("attack 6 ", seen[205].Ranger);
            Assert.StartsWith("move 0 ", seen[211].Ranger);
            Assert.StartsWith("attack 6 ", seen[221].Other);
            Assert.Contains(seen, pair => pair.Key >= 1000 && pair.Value.Flame);
        }

        // Under the harness's cube aircraft test a helicopter is drawn as a cube, which has no rotor.
        [Fact]
        public void CubeAircraftTestDrawsAHelicopterWithoutErrors()
        {
            // Turns on CubeAircraftVisualTest and spawns a helicopter at frame 120, so it is drawn
            // in the last ten frames. The only check is that no exception was logged.
            Play.RunEnglish(130, Play.StartBattle, (f, s) => { if (f == 120) { s.World.CubeAircraftVisualTest = true; s.World.Spawn("helicopter", 0, new Point(30f, 30f)); } });
            Assert.DoesNotContain("Exception", Play.Errors);
        }

        // Each Escape closes only the topmost layer: help, match settings, camera tuner, then the
        // armed attack-move; with nothing left it pauses.
        [Fact]
        public void EscapeClosesOneLayerAPress()
        {
            // Opens four layers in order: attack-move (X), camera tuner (F10), match settings and
            // help (F1). Each later Escape is read one frame after it lands.
            var seen = Play.Watch(80, Play.StartBattle + "60 key X\n62 key F10\n64 click 336 53\n67 key F1\n70 key Escape\n72 key Escape\n74 key Escape\n76 key Escape\n78 key Escape\n",
                s => (s.ShowHelp, s.ShowMatchSettings, s.View.CameraTunerOpen, s.AttackOrder, s.Paused), new[] { 69, 71, 73, 75, 77, 79 });
            Assert.Equal((true, true, true, true, false), seen[69]);
            Assert.Equal((false, true, true, true, false), seen[71]);
            Assert.Equal((false, false, true, true, false), seen[73]);
            Assert.Equal((false, false, false, true, false), seen[75]);
            Assert.Equal((false, false, false, false, false), seen[77]);
            Assert.Equal((false, false, false, false, true), seen[79]);
        }

        // Clicks on HUD controls (OverUI true) act on the HUD only: the selected rangers stay
        // selected and get no order. A click on open ground (OverUI false) reaches the world and
        // clears the selection.
        [Fact]
        public void HudClicksDoNotReachTheWorld()
        {
            // Tab selects rangers 4 and 5. SOUND and the right-clicks on the ALL UNITS rail and
            // the HOLD button must leave them selected and idle. The click at 100,150 lies inside
            // the minimap square, so it moves the view and keeps the selection; 1250,300 is open
            // ground.
            var seen = Play.Watch(80, Play.StartBattle + "60 key Tab\n63 click 1670 50\n66 click 1850 618 1\n69 click 735 1010 1\n72 click 100 150\n76 click 1250 300\n",
                s => (Selection: string.Join(",", s.Selection()), s.Muted, Orders: s.World.Get(4).order + " " + s.World.Get(5).order, s.View.Focus),
                new[] { 62, 71, 75, 78 });
            Assert.Equal("4,5", seen[62].Selection);
            Assert.True(seen[71].Muted);
            Assert.Equal(("4,5", "idle idle"), (seen[71].Selection, seen[71].Orders));
            Assert.NotEqual(seen[71].Focus, seen[75].Focus);
            Assert.Equal("4,5", seen[75].Selection);
            Assert.Equal("", seen[78].Selection);
        }

        // Cinder Basin: rangers 4 and 5, ranger 4 at 812,479. Ctrl+1 with nothing selected keeps
        // group 1; a right-click while attack-move is armed only disarms it; two clicks on a
        // unit select its visible kind only within 0.35 s.
        [Fact]
        public void GroupAttackMoveAndDoubleClickRules()
        {
            // Ctrl+Alpha1 stores 4 and 5 at 62. After the clear button empties the selection,
            // Ctrl+Alpha1 at 67 stores nothing, so Alpha1 at 69 still brings both back.
            var seen = Play.Watch(118, Play.StartBattle + "60 key Tab\n62 key Alpha1 ctrl\n64 click 1840 973\n67 key Alpha1 ctrl\n69 key Alpha1\n73 key X\n75 click 1250 300 1\n78 click 812 479\n110 click 812 479\n114 click 812 479\n",
                s => (Selection: string.Join(",", s.Selection()), s.AttackOrder, Orders: s.World.Get(4).order + " " + s.World.Get(5).order),
                new[] { 61, 66, 71, 74, 77, 80, 112, 116 });
            Assert.Equal("4,5", seen[61].Selection);
            Assert.Equal("", seen[66].Selection);
            Assert.Equal("4,5", seen[71].Selection);
            Assert.True(seen[74].AttackOrder);
            Assert.Equal((false, "idle idle"), (seen[77].AttackOrder, seen[77].Orders));
            // Ranger 4 is clicked at 78, 110 and 114. The 32-frame gap selects only 4, while the
            // 4-frame gap falls inside the double-click window and adds ranger 5 of the same kind.
            Assert.Equal("4", seen[80].Selection);
            Assert.Equal("4", seen[112].Selection);
            Assert.Equal("4,5", seen[116].Selection);
        }
    }
}
