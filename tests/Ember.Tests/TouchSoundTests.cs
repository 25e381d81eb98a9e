/*
 * Covers touch input and battle audio. Music.With writes five short silent .wav files under the
 * music resource folder, runs a battle and removes the folder; Playing and Volume read the music
 * sources found on the session. The touch test replays began, moved and ended events with -mobile.
 * The sound test spawns enemies to start a fight, then mutes and checks that shots go on while
 * voices stay in place and music stays silent.
 */
using Ember.Presentation;
using Ember.Simulation;
using UnityEngine;
using Xunit;

namespace Ember.Tests
{
    // The music player plays what Resources/Audio/Music holds; the repository has no music, so a run
    // is silent. For a run, short silent .wav files stand in for the five tracks.
    static class Music
    {
        static readonly string[] Tracks = { "Music_Menu", "Music_Exploration", "Music_Combat", "Music_Intense", "Music_Victory" };

        public static T With<T>(Func<T> run)
        {
            // Created here and deleted in finally, so the music folder only exists during the run.
            string folder = Path.Combine(UnityEngine.Resources.Folder, "Audio", "Music");
            Directory.CreateDirectory(folder);
            var wav = new MemoryStream();
            var w = new BinaryWriter(wav);
            // A standard PCM WAV header. The RIFF size 236 is 4 for "WAVE", plus 24 for the fmt
            // chunk, plus 208 for the data chunk. Mono, 22050 Hz and 16-bit give 44100 bytes a
            // second and 2 bytes a frame, so the 200 zero bytes are 100 silent samples.
            w.Write("RIFF"u8); w.Write(236); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(22050); w.Write(44100); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(200); w.Write(new byte[200]);
            // Every track gets the same bytes.
            foreach (string track in Tracks) File.WriteAllBytes(Path.Combine(folder, track + ".wav"), wav.ToArray());
            try { return run(); }
            finally { Directory.Delete(folder, true); }
        }

        /// <summary>
        /// Among playing sources whose names start with Music, the loudest one wins; with none, the
        /// result is null.
        /// </summary>
        static AudioSource Active(BattleSession s) =>
            s.GetComponentsInChildren<AudioSource>().Where(a => a.name.StartsWith("Music") && a.isPlaying).OrderByDescending(a => a.volume).FirstOrDefault();

        // The track the music player is playing (the louder one while it crossfades).
        public static string Playing(BattleSession s) => Active(s)?.clip.name;
        /// <summary>
        /// -1 means no music source is playing, so 0 means a source still plays at zero volume.
        /// </summary>
        public static float Volume(BattleSession s) => Active(s)?.volume ?? -1f;
    }

    public class TouchSoundTests
    {
        [Fact]
        public void TouchSelectsOrdersPansAndZooms()
        {
            int[] boxed = null, tapped = null; string order = null, landing = null; Vector3 focusBefore = default, focusAfter = default; float zoomBefore = 0;
            Entity airfield = null, fighter = null;
            // Touch 0 taps START BATTLE. A 30-frame hold at 700,400 followed by a drag
            // box-selects, then taps pick ranger 4 and open ground. One finger drags 120 px left,
            // and two fingers spread from 300 to 500 px apart.
            var s = Play.RunEnglish(240,
                "5 touch 0 began 1366 717\n6 touch 0 ended 1366 717\n" +                          // START BATTLE, Cinder Basin
                "150 touch 0 began 700 400\n180 touch 0 moved 850 480\n181 touch 0 moved 1000 560\n183 touch 0 ended 1000 560\n" + // long press, drag
                "190 touch 0 began 813 485\n192 touch 0 ended 813 485\n" +                        // tap a Ranger
                "200 touch 0 began 1128 717\n202 touch 0 ended 1128 717\n" +                      // tap open ground
                "210 touch 0 began 1080 600\n211 touch 0 moved 1040 600\n212 touch 0 moved 1000 600\n213 touch 0 moved 960 600\n214 touch 0 ended 960 600\n" +
                "219 touch 0 began 800 540\n219 touch 1 began 1100 540\n221 touch 0 moved 750 540\n221 touch 1 moved 1150 540\n" +
                "222 touch 0 moved 700 540\n222 touch 1 moved 1200 540\n224 touch 0 ended 700 540\n224 touch 1 ended 1200 540\n" +
                "228 touch 0 began 899 431\n229 touch 0 ended 899 431\n" +                        // tap the Fighter
                "232 touch 0 began 1219 382\n233 touch 0 ended 1219 382\n",                       // tap the airfield's pad 3
                (f, b) =>
                {
                    if (f == 186) boxed = b.Selection();
                    if (f == 195) tapped = b.Selection();
                    if (f == 205) order = b.World.Get(4).order;
                    if (f == 209) focusBefore = b.View.Focus;
                    if (f == 216) { focusAfter = b.View.Focus; zoomBefore = b.View.Zoom; }
                    // Spawned at 226, so the tap at 228 can select the fighter and the tap at 232
                    // can pick pad 3 of this airfield.
                    if (f == 226) { airfield = b.World.Spawn("airfield", 0, new Point(35.5f, 21.5f)); fighter = b.World.Spawn("fighter", 0, new Point(28f, 16f)); }
                    if (f == 235) landing = b.Notice;
                }, "-mobile");
            Assert.Equal(new[] { 4, 5 }, boxed);
            Assert.Equal(new[] { 4 }, tapped);
            Assert.Equal("move", order);
            // Dragging left moves the focus right by 3 to 6 units.
            Assert.InRange(focusAfter.x - focusBefore.x, 3f, 6f);
            // The two-finger spread leaves the zoom 7 lower than before it.
            Assert.Equal(zoomBefore - 7f, s.View.Zoom, 1);
            Assert.Equal("Landing course set.", landing);
            Assert.Equal(airfield.id, fighter.landingAirfield);
        }

        [Fact]
        public void CombatSoundsAndMusicFollowTheBattleUntilSoundIsMuted()
        {
            string calm = null, fighting = null; bool enemyShotHeard = false; int shotsAtMute = 0;
            // SOUND is clicked at 210, after the fight has started.
            var s = Music.With(() => Play.RunEnglish(280, Play.StartBattle + "210 click 1670 50\n", // SOUND
                (f, b) =>
                {
                    // Rebuilt every frame, so the list at 215 holds every battle voice that exists
                    // then.
                    var voices = b.GetComponentsInChildren<AudioSource>().Where(a => a.name.StartsWith("Battle voice")).ToList();
                    if (f == 140) calm = Music.Playing(b);
                    // Two team-1 rangers at (20, 25) and (23, 25) give the battle an enemy force
                    // to fight.
                    if (f == 150) for (int i = 0; i < 2; i++) b.World.Spawn("ranger", 1, new Point(20f + 3f * i, 25f));
                    if (f == 205)
                    {
                        fighting = Music.Playing(b);
                        // An enemy shot is picked out by its voice settings: spatial blend 0.25,
                        // pitch below 0.975 and a position beyond z 15.
                        enemyShotHeard = voices.Any(a => a.spatialBlend == .25f && a.pitch < .975f && a.transform.position.z > 15f);
                    }
                    // Moving every voice to the origin at 215 lets the final check show that no
                    // voice was repositioned after muting, even while ShotsFired keeps climbing.
                    if (f == 215) { shotsAtMute = b.World.ShotsFired; foreach (var a in voices) a.transform.position = Vector3.zero; }
                }));
            Assert.Equal("Music_Exploration", calm);
            Assert.Contains(fighting, new[] { "Music_Combat", "Music_Intense" });
            Assert.True(enemyShotHeard);
            Assert.True(s.Muted);
            Assert.Contains("SOUND OFF", Play.Screen);
            Assert.True(s.World.ShotsFired > shotsAtMute);
            Assert.All(s.GetComponentsInChildren<AudioSource>().Where(a => a.name.StartsWith("Battle voice")), a => Assert.Equal(Vector3.zero, a.transform.position));
            // Muting leaves a music source playing at zero volume, not stopped.
            Assert.Equal(0f, Music.Volume(s));
        }
    }
}
