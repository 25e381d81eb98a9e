using Ember.Presentation;
using UnityEngine;
using Xunit;

// The stand-in's loop and objects are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ember.Tests
{
    // Runs the game as the example does: the scene object with BattleSession, the stand-in's frame
    // loop and an input script (one event a line, as in example/start.txt).
    static class Play
    {
        // PlayerPrefs of the test runs stay apart from a player's, from the first test on.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void KeepPrefsApart()
        {
            string data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ember-tests")).FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }

        public static int ExitCode { get; private set; }

        // What the game logged as errors (exceptions in its messages) during the last run.
        public static string Errors { get; private set; }

        // hook(frame, session) is called after each frame's Update, with the script's frame number: to
        // read state mid-run and to set up what a short run cannot reach (damage, an enemy close by).
        // A hook only records; asserting in it would be logged, not fail.
        public static BattleSession Run(int frames, string script, Action<int, BattleSession> hook = null, params string[] args)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, script);
            var errors = new StringWriter();
            TextWriter old = Console.Error;
            Console.SetError(errors);
            try
            {
                ExitCode = Player.Run(args.Concat(new[] { "-frames", frames.ToString(), "-input", file }).ToArray(), () =>
                {
                    var session = new GameObject("Battle Session").AddComponent<BattleSession>();
                    if (hook != null) new GameObject("Hook").AddComponent<Hook>().Act = frame => hook(frame, session);
                });
            }
            finally { Console.SetError(old); File.Delete(file); Errors = errors.ToString(); }
            return UnityEngine.Object.FindFirstObjectByType<BattleSession>();
        }

        // English captions, as a player who chose EN sees them.
        public static BattleSession RunEnglish(int frames, string script, Action<int, BattleSession> hook = null, params string[] args)
        {
            PlayerPrefs.SetString("ember.language", "en");
            return Run(frames, script, hook, args);
        }

        // Plays in the language a player chose before and notes look(session) at the listed frames
        // (after that frame's world input, before its GUI pass: the screen then is the one drawn the
        // frame before).
        public static Dictionary<int, T> Watch<T>(int frames, string script, Func<BattleSession, T> look, IEnumerable<int> at, string language = "en")
        {
            PlayerPrefs.SetString("ember.language", language);
            var frameSet = new HashSet<int>(at);
            var seen = new Dictionary<int, T>();
            Run(frames, script, (f, s) => { if (frameSet.Contains(f)) seen[f] = look(s); });
            return seen;
        }

        // The Cinder Basin battle, started from its mission card; the battle is on by frame 120.
        public const string StartBattle = "5 click 1366 717\n";

        public static string Screen => string.Join("\n", InputDevice.Drawn);

        sealed class Hook : MonoBehaviour
        {
            public Action<int> Act;
            void LateUpdate() { Act(Time.frameCount - 1); }
        }
    }
}
