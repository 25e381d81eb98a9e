/*
 * Runs the example program as a child process with a scenario file, waits for it, then parses what
 * it wrote: events.jsonl and telemetry.jsonl, one JSON document per line, and state.json. Each
 * test checks the exit code first, then the event sequence, counters or entity positions. Output
 * goes to a per-scenario folder under the temp directory, cleared before every run, so a file's
 * presence shows that run wrote it.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace Ember.Tests
{
    // Scripted scenario runs: the example started as the README starts it, with -harnessScenario and
    // -harnessOutput (HarnessDriver reads the process's command line, so it runs as a child process),
    // then the files it wrote read back.
    public class HarnessTests
    {
        static int Run(string scenario, out string output)
        {
            // The folder is named after the scenario without its extension and deleted first, so
            // existence checks never see files from an earlier run.
            output = Path.Combine(Path.GetTempPath(), "ember-harness", Path.GetFileNameWithoutExtension(scenario));
            if (Directory.Exists(output)) Directory.Delete(output, true);
            // DOTNET_HOST_PATH names the dotnet executable when it is set; otherwise "dotnet" is
            // resolved from the path.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            // ArgumentList passes each path as one argument, so spaces in the build or temp
            // folders need no quoting.
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), "-harnessScenario",
                Path.Combine(AppContext.BaseDirectory, "Scenarios", scenario), "-harnessOutput", output })
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            // Both pipes are read asynchronously before the wait, so a child that fills one pipe
            // cannot stall while the test waits for it to exit.
            Task<string> log = process.StandardOutput.ReadToEndAsync(), errors = process.StandardError.ReadToEndAsync();
            // After 90 seconds the child and its descendants are killed and the test fails instead
            // of hanging.
            if (!process.WaitForExit(90000)) { process.Kill(true); Assert.Fail(scenario + " did not finish"); }
            Task.WaitAll(log, errors);
            return process.ExitCode;
        }

        /// <summary>
        /// Each line of a .jsonl file is parsed as its own JSON document.
        /// </summary>
        static List<JsonElement> Lines(string output, string file) =>
            File.ReadAllLines(Path.Combine(output, file)).Select(line => JsonDocument.Parse(line).RootElement).ToList();

        static JsonElement State(string output) => JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "state.json"))).RootElement;

        static int Int(JsonElement e, string name) => e.GetProperty(name).GetInt32();

        [Fact]
        public void FunctionalRunPlaysItsCommands()
        {
            Assert.Equal(0, Run("functional.json", out string output));
            List<JsonElement> events = Lines(output, "events.jsonl");
            Assert.Equal("game_started", events[0].GetProperty("type").GetString());
            // The events between game_started and game_completed, given as action, status and
            // detail, must match the scenario's six commands in order.
            Assert.Equal(new[]
            {
                "build ok Tank Factory construction started.",
                "build rejected Leave more space between structures so ground units can pass.",
                "train rejected Select a production structure.",
                "move ok Orders confirmed.",
                "select_building ok Orders confirmed.",
                "train ok Ranger x2 queued."
            }, events.Skip(1).SkipLast(1).Select(e => e.GetProperty("action").GetString() + " " + e.GetProperty("status").GetString() + " " + e.GetProperty("detail").GetString()));
            Assert.Equal("game_completed", events[^1].GetProperty("type").GetString());
            Assert.Equal(400, Int(events[^1], "tick"));
            // One telemetry line a frame, 50 ticks a frame.
            Assert.Equal(new[] { 50, 100, 150, 200, 250, 300, 350, 400 }, Lines(output, "telemetry.jsonl").Select(t => Int(t, "simulation_tick")));
            JsonElement state = State(output);
            Assert.Equal(900, Int(state, "spent"));
            // Credits must equal the starting 5000 plus what was gathered minus the 900 spent.
            Assert.Equal(5000 + Int(state, "gathered") - 900, Int(state, "credits"));
            Assert.True(state.GetProperty("economy_conserved").GetBoolean());
            Assert.Equal((1, 1, 3, 2), (Int(state, "constructed"), Int(state, "produced"), Int(state, "commands_accepted"), Int(state, "commands_rejected")));
            JsonElement[] rangers = state.GetProperty("entities").EnumerateArray().Where(e => e.GetProperty("kind").GetString() == "ranger").ToArray();
            Assert.Equal(3, rangers.Length);
            // Rangers with ids up to 5 must end past 27 on both x and z.
            Assert.All(rangers.Where(r => Int(r, "id") <= 5), r => Assert.True(r.GetProperty("x").GetSingle() > 27 && r.GetProperty("z").GetSingle() > 27));
        }

        // A bad tick limit is refused before the output is opened; a command outside [0, ticks) after
        // game_started is written.
        [Theory]
        [InlineData("bad-schema.json", false)]
        [InlineData("bad-command-tick.json", true)]
        public void RefusedScenarioExitsWithCode1(string scenario, bool started)
        {
            // Exit code 1 is expected either way. Only the started case may write events.jsonl,
            // and that file must hold exactly the game_started line.
            Assert.Equal(1, Run(scenario, out string output));
            Assert.Equal(started, File.Exists(Path.Combine(output, "events.jsonl")));
            if (started) Assert.Equal("game_started", Assert.Single(Lines(output, "events.jsonl")).GetProperty("type").GetString());
            Assert.False(File.Exists(Path.Combine(output, "state.json")));
        }

        [Fact]
        public void StaticCombatFixtureFightsInPlace()
        {
            Assert.Equal(0, Run("combat-static.json", out string output));
            JsonElement state = State(output);
            Assert.Equal((50, 50), (Int(state, "player_tanks"), Int(state, "enemy_tanks")));
            Assert.True(Int(state, "shots_fired") > 0 && Int(state, "damage_dealt") > 0);
            // Both sides hold their checkerboard cells (2.7 apart from 80, 42).
            Assert.All(state.GetProperty("entities").EnumerateArray().Where(e => e.GetProperty("kind").GetString() == "ranger"), r =>
            {
                float x = r.GetProperty("x").GetSingle(), z = r.GetProperty("z").GetSingle();
                // With 100 rangers, a 10 by 10 grid at spacing 2.7 from (80, 42) ends at 80 + 9 ×
                // 2.7 = 104.3 and 42 + 9 × 2.7 = 66.3. The bounds add 0.1 on each side.
                Assert.True(x >= 79.9f && x <= 104.4f && z >= 41.9f && z <= 66.4f, $"ranger {Int(r, "id")} at {x}, {z}");
            });
        }

        // The moving fixture attack-moves both sides to (72, 50), here with parallel movement; the
        // suppressed stationary one, on Ashen Dawn (whose base has unarmed structures), orders nothing.
        [Theory]
        [InlineData("combat-moving.json", 2)]
        [InlineData("combat-suppressed.json", 0)]
        public void CombatFixtureAttackMovesOnlyTheMovingFight(string scenario, int orders)
        {
            Assert.Equal(0, Run(scenario, out string output));
            JsonElement state = State(output);
            // Two accepted commands are the two sides' attack-moves. Shots must be fired exactly
            // when orders were given.
            Assert.Equal(orders, Int(state, "commands_accepted"));
            Assert.Equal(orders > 0, Int(state, "shots_fired") > 0);
        }

        [Fact]
        public void RandomMovementBenchmarkOrdersEveryUnit()
        {
            Assert.Equal(0, Run("random-movement.json", out string output));
            JsonElement state = State(output);
            // 20 units, an order each at ticks 0, 30, 60 and 90; the enemy is removed.
            Assert.Equal((20, 0, 80, 0), (Int(state, "player_units"), Int(state, "enemy_units"), Int(state, "random_orders_issued"), Int(state, "random_order_rejections")));
            // Path requests and a positive average distance show that the random orders led to
            // movement planning.
            Assert.True(Int(state, "path_requests") > 0 && state.GetProperty("random_average_distance").GetDouble() > 0);
        }
    }
}
