/*
 * Checks camera control and the match settings panel by running scripted battles through
 * Play.RunEnglish, whose callback gets the frame number and the session every frame, then reading
 * the camera, world or screen text. Several settings persist through PlayerPrefs, so a second run
 * in the same test confirms what the first stored. The finally blocks write defaults back so later
 * tests start from them. Clicks are fixed screen points of panel buttons, named in the trailing
 * comments.
 */
using Ember.Presentation;
using UnityEngine;
using Xunit;

namespace Ember.Tests
{
    public class CameraSettingsTests
    {
        // The match settings button in the top bar, and a point over its scrolling content.
        const string OpenSettings = "click 336 53\n", OverSettings = "move 900 600\n";

        /// <summary>
        /// Emits one script line per frame from from to to inclusive, holding a key down that long:
        /// Lines(130, 145, "key D") gives 16 lines.
        /// </summary>
        static string Lines(int from, int to, string line) => string.Concat(Enumerable.Range(from, to - from + 1).Select(f => f + " " + line + "\n"));

        [Fact]
        public void CameraPansWithKeysAndMiddleDragZoomsWithTheWheelAndSpaceGoesHome()
        {
            var focus = new Dictionary<int, Vector3>(); float zoomBefore = 0;
            // D is held for frames 130-145 and UpArrow for 150-159. The middle button (2) drags 50
            // px right, from 960 to 1010. The wheel turns at 176 over the Command Core's panel and
            // again at 180 after moving away, and Space at 190 goes home.
            var s = Play.RunEnglish(195, Play.StartBattle + Lines(130, 145, "key D") + Lines(150, 159, "key UpArrow") +
                "165 move 960 540\n166 down 960 540 2\n" + string.Concat(Enumerable.Range(1, 5).Select(i => (166 + i) + " move " + (960 + 10 * i) + " 540\n")) + "172 up 1010 540 2\n" +
                "176 scroll 2\n178 move 600 800\n180 scroll 2\n190 key Space\n",
                (f, b) =>
                {
                    if (f == 129 || f == 147 || f == 161 || f == 174) focus[f] = b.View.Focus;
                    if (f == 175) zoomBefore = b.View.Zoom;
                });
            Assert.InRange(focus[147].x - focus[129].x, 6f, 8.5f);   // D: at least 23 units a second
            Assert.InRange(focus[161].z - focus[147].z, 3.5f, 5.5f); // up arrow
            // 50 px of drag moving the focus 5.5 works out to 0.11 world units a pixel at this
            // zoom.
            Assert.Equal(focus[161].x - 5.5f, focus[174].x, 1);      // dragging right pulls the view left
            Assert.Equal(zoomBefore - 4.4f, s.View.Zoom, 1);        // once: the first turn is over the Command Core's panel
            // Space puts the focus back on the home point (19, 0, 18) after all the panning and
            // dragging.
            Assert.Equal(new Vector3(19f, 0f, 18f), s.View.Focus);
        }

        [Fact]
        public void CameraTunerAndViewModesAdjustTheCameraAndKeepItForTheNextRun()
        {
            var seen = new Dictionary<int, string>();
            // Joins view mode, tuner state, pitch, yaw, zoom, field of view and the orthographic
            // flag, so one string compares the whole camera.
            string Camera(BattleView v) => v.ViewMode + " " + v.CameraTunerOpen + " " + v.Pitch + " " + v.Yaw + " " + v.Zoom + " " + v.FieldOfView + " " + v.Camera.orthographic;
            try
            {
                Play.RunEnglish(200, Play.StartBattle +
                    "130 key F10\n135 click 97 372\n140 click 209 420\n145 click 209 468\n150 click 209 516\n" + // PITCH -, YAW +, ZOOM +, FOV +
                    "160 key F9\n165 click 209 372\n170 click 327 579\n" +                                     // reset, PITCH +, DONE
                    "180 " + OpenSettings + "185 click 605 541\n190 click 605 733\n",                           // FIXED RTS, AERIAL PERSPECTIVE
                    (f, b) => { if (f == 155 || f == 162 || f == 172 || f == 188 || f == 193) seen[f] = Camera(b.View); });
                // From the defaults 60 0 21 35, one press each moves pitch by -2, yaw by +3, zoom
                // by +1 and field of view by +2.
                Assert.Equal("AerialPerspective True 58 3 22 37 False", seen[155]);
                // F9 restores the defaults while the tuner stays open. PITCH + then gives 62, and
                // DONE closes the tuner.
                Assert.Equal("AerialPerspective True 60 0 21 35 False", seen[162]);
                Assert.Equal("AerialPerspective False 62 0 21 35 False", seen[172]);
                // Each view mode keeps its own camera. FIXED RTS is orthographic at zoom 18, and
                // switching back to AERIAL PERSPECTIVE brings back the pitch of 62.
                Assert.Equal("FixedRts False 60 0 18 35 True", seen[188]);
                Assert.Equal("AerialPerspective False 62 0 21 35 False", seen[193]);

                // The second run reads pitch at frame 125, before any of its own input, so 62 is
                // the value the first run stored.
                float kept = 0;
                var s = Play.RunEnglish(150, Play.StartBattle + "130 " + OpenSettings + "135 click 605 637\n140 click 142 579\n145 click 327 579\n", // CAMERA TUNER, RESET CAMERA, DONE
                    (f, b) => { if (f == 125) kept = b.View.Pitch; });
                Assert.Equal(62f, kept);
                Assert.Equal(60f, s.View.Pitch);
                Assert.False(s.View.CameraTunerOpen);
            }
            finally { PlayerPrefs.SetFloat("Ember.Camera.Aerial.Pitch", 60f); PlayerPrefs.SetFloat("Ember.Camera.Fixed.Pitch", 60f); }
        }

        [Fact]
        public void MatchSettingsTurnOffTheEnemyRevealTheMapAndKeepTheHudSliders()
        {
            try
            {
                // ENEMY AI and REVEAL MAP are toggled. The panel is then scrolled down with the
                // pointer over its content and four HUD slider points are clicked.
                var s = Play.RunEnglish(170, Play.StartBattle + "130 " + OpenSettings + "135 click 605 327\n140 click 605 402\n" + // ENEMY AI, REVEAL MAP
                    "144 " + OverSettings + "145 scroll -10\n150 click 1259 589\n155 click 1259 664\n160 click 1205 739\n165 click 672 813\n", (f, b) => { });
                Assert.False(s.World.AI);
                Assert.True(s.World.RevealMap);

                string kept = null;
                // A fresh run shows the four slider values the previous run stored, read at 140.
                // RESET TO DEFAULTS at 150 then brings opacity back to 48%, both on screen and in
                // PlayerPrefs.
                Play.RunEnglish(160, Play.StartBattle + "130 " + OpenSettings + "134 " + OverSettings + "135 scroll -10\n150 click 570 860\n", // RESET TO DEFAULTS
                    (f, b) => { if (f == 140) kept = Play.Screen; });
                Assert.Contains("76%", kept);
                Assert.Contains("114%", kept);
                Assert.Contains("80 px", kept);
                Assert.Contains("-55 px", kept);
                Assert.Contains("48%", Play.Screen);
                Assert.Equal(.48f, PlayerPrefs.GetFloat("ashen.hud.tactical.opacity", 0f));
            }
            finally
            {
                // Written back every time, so later runs start from the default HUD placement
                // whatever the asserts above did.
                PlayerPrefs.SetFloat("ashen.hud.tactical.opacity", .48f); PlayerPrefs.SetFloat("ashen.hud.tactical.size", 1f);
                PlayerPrefs.SetFloat("ashen.hud.tactical.offsetX", 0f); PlayerPrefs.SetFloat("ashen.hud.tactical.offsetY", 0f);
            }
        }

        [Fact]
        public void MovementTestStartedFromTheSettingsRunsUntilStopped()
        {
            string overlay = null, mode = null; int units = 0; bool manual = true, stopped = false;
            // Three visits to the panel: START AUTO after DIRECT-FIRST, CORNERS and 50; the same
            // button point as STOP + RESET at 151; then MANUAL INSPECT and START MANUAL.
            var s = Play.RunEnglish(193, Play.StartBattle +
                "130 " + OpenSettings + "132 " + OverSettings + "133 scroll -30\n135 click 1037 560\n137 click 811 627\n139 click 709 704\n141 click 589 799\n" + // DIRECT-FIRST, CORNERS, 50, START AUTO
                "146 " + OpenSettings + "148 " + OverSettings + "149 scroll -30\n151 click 589 799\n" +                                                           // STOP + RESET
                "182 " + OpenSettings + "184 " + OverSettings + "185 scroll -30\n187 click 1311 704\n189 click 589 799\n",                                       // MANUAL INSPECT, START MANUAL
                (f, b) =>
                {
                    // MovementBenchmark is null while no movement test runs, which the check at
                    // frame 180 relies on after the stop.
                    var test = b.MovementBenchmark;
                    if (f == 145 && test != null)
                    {
                        overlay = Play.Screen; manual = test.ManualInspect;
                        mode = b.World.CurrentGroundMovementMode + " " + b.World.UseDirectGroundShortcut + " " + b.World.UseTrafficAwareCost;
                        // Counts living team-0 units that are not buildings; the assert accepts 50
                        // to 52, not just the 50 chosen.
                        units = b.World.Entities.Count(e => e.Alive && e.team == 0 && !e.definition.Building);
                    }
                    if (f == 180) stopped = test == null && b.Playing;
                });
            Assert.Contains("MOVEMENT TEST RUNNING", overlay);
            Assert.Equal("DirectFirst True False", mode);
            Assert.False(manual);
            Assert.InRange(units, 50, 52);
            Assert.True(stopped);
            Assert.True(s.MovementBenchmark.ManualInspect);
            Assert.Contains("MANUAL INSPECT", Play.Screen);
        }
    }
}
