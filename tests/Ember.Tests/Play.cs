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
        static Play()
        {
            // PlayerPrefs of the test runs stay apart from a player's.
            string data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ember-tests")).FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }

        public static int ExitCode { get; private set; }

        public static BattleSession Run(int frames, string script, params string[] args)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, script);
            ExitCode = Player.Run(args.Concat(new[] { "-frames", frames.ToString(), "-input", file }).ToArray(),
                () => new GameObject("Battle Session").AddComponent<BattleSession>());
            File.Delete(file);
            return UnityEngine.Object.FindFirstObjectByType<BattleSession>();
        }

        // English captions, as a player who chose EN sees them.
        public static BattleSession RunEnglish(int frames, string script, params string[] args)
        {
            PlayerPrefs.SetString("ember.language", "en");
            return Run(frames, script, args);
        }

        // The Cinder Basin battle, started from its mission card; the battle is on by frame 120.
        public const string StartBattle = "5 click 1366 717\n";

        public static string Screen => string.Join("\n", InputDevice.Drawn);
    }
}
