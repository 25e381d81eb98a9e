/*
 * Runs the game session through a scripted scenario read from a JSON file named on the command
 * line. It writes per-frame telemetry, command acknowledgements, screenshots and a final state
 * snapshot into an output directory. Start checks the scenario, copies its switches onto the world
 * and view, and calls fixture builders that spawn and place units. Update waits for the splash and
 * HUD, then advances a fixed number of ticks per frame and applies the commands scheduled for each
 * tick. At the tick limit or a win it writes state.json and captures a gameplay frame; any
 * exception goes through Fail, which quits with code 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;
using Ember.Presentation;
using Ember.Simulation;
using Debug = UnityEngine.Debug;
using SplashScreen = UnityEngine.Rendering.SplashScreen;

namespace Ember.Testing {
  /// <summary>
  /// Update and the capture coroutines call Session.GetComponent&lt;BattleHud&gt;() when they draw
  /// or check the HUD, so the BattleHud must sit on the same GameObject as the assigned session.
  /// </summary>
  public sealed class HarnessDriver : MonoBehaviour {
    /// <summary>
    /// Start and Update dereference this from the first frame, so it must be assigned before the
    /// component starts.
    /// </summary>
    public BattleSession Session;
    Scenario scenario;
    /// <summary>
    /// Absolute path built from -harnessOutput; every file the harness writes goes here or into its
    /// frames subfolder.
    /// </summary>
    string output;
    /// <summary>
    /// Both writers are opened in Start and closed and nulled when the run completes; Fail and
    /// OnDestroy dispose whichever are still non-null.
    /// </summary>
    StreamWriter telemetry, events;
    /// <summary>
    /// frame numbers the telemetry rows from 0; lastCapture is the world tick of the last progress
    /// screenshot; finishFrame stays -1 until the final capture succeeds and then holds
    /// Time.frameCount, which Update uses to quit eight frames later.
    /// </summary>
    int frame, lastCapture, finishFrame = -1;
    /// <summary>
    /// failed makes Update return at once; capturing blocks simulation while a screenshot coroutine
    /// waits for end of frame; reactiveAttackArmed keeps the reactive attack from being armed
    /// twice.
    /// </summary>
    bool failed, initialHidden, capturing, reactiveAttackArmed;
    /// <summary>
    /// Processor time in TimeSpan ticks (100 ns each); the start value gives total CPU use and the
    /// last sample gives each frame's share.
    /// </summary>
    long cpuStartTicks, lastCpuSampleTicks;
    double wallStartSeconds, lastWallSampleSeconds;
    /// <summary>
    /// One-element buffer reused every frame by FrameTimingManager.GetLatestTimings.
    /// </summary>
    FrameTiming[] frameTimings = new FrameTiming[1];
    /// <summary>
    /// Unit ids recorded at setup and resolved again at arming time, so units that died in between
    /// are skipped.
    /// </summary>
    int[] reactivePlayerIds, reactiveEnemyIds;
    /// <summary>
    /// Each of these three is set only by its own scenario and stays null otherwise; Capture checks
    /// for null before reading them.
    /// </summary>
    TankCombat70v70Test.SetupResult tankCombat70v70;
    GroundMovementRandomBenchmark randomGroundBenchmark;
    GroundMovementSlotBenchmark slotMovementBenchmark;

    /// <summary>
    /// Returns the value after the first exact match of name. The loop stops one short of the end,
    /// so a flag given as the last argument yields null. Example: with arguments {"game",
    /// "-harnessOutput", "out"}, asking for "-harnessOutput" returns "out".
    /// </summary>
    public static string Argument(string name) {
      var args = Environment.GetCommandLineArgs();
      for (int a = 0; a < args.Length - 1; a++) if (args[a] == name) return args[a + 1];
      return null;
    }

    /// <summary>
    /// All setup runs inside one try block, so a missing argument, a bad file or a fixture error
    /// ends in Fail and a non-zero exit rather than a partial run.
    /// </summary>
    void Start() {
      try {
        scenario = JsonUtility.FromJson<Scenario>(File.ReadAllText(Argument("-harnessScenario")));
        // Accepted ranges are schema 1, ticks 1 to 36000 and ticks_per_frame 1 to 100; a scenario
        // with ticks 0 or ticks_per_frame 150 throws here.
        if (scenario.schema_version != 1 || scenario.ticks < 1 || scenario.ticks > 36000 || scenario.ticks_per_frame < 1 || scenario.ticks_per_frame > 100) throw new InvalidDataException("Invalid scenario tick limits");
        // With vsync off and no frame cap, frames run as fast as the machine allows, and
        // ticks_per_frame alone sets how many simulation ticks each frame carries.
        QualitySettings.vSyncCount = 0; Application.targetFrameRate = -1;
        // CreateDirectory does nothing when the folder already exists, so a rerun into the same
        // output folder overwrites the earlier files.
        output = Path.GetFullPath(Argument("-harnessOutput")); Directory.CreateDirectory(output); Directory.CreateDirectory(Path.Combine(output, "frames"));
        // The CPU and wall-clock baselines are taken before the fixtures are built, so
        // process_cpu_ms in telemetry includes setup time.
        cpuStartTicks = Process.GetCurrentProcess().TotalProcessorTime.Ticks; lastCpuSampleTicks = cpuStartTicks; wallStartSeconds = Time.realtimeSinceStartup; lastWallSampleSeconds = wallStartSeconds;
        // The reset runs before any world setting below, so those settings are made on the world
        // as it stands after the reset.
        if (scenario.mission_one) Session.ResetMatch(true);
        Session.World.AI = !scenario.disable_ai;
        // The mode is clamped to 0..3 before the cast, so 7 becomes 3 and -2 becomes 0.
        Session.World.CurrentGroundMovementMode = (GroundMovementMode)Math.Max(0, Math.Min(3, scenario.movement_mode));
        // Spatial queries are only allowed when the mode is not FullScan. The baseline
        // therefore always runs without them, whatever the scenario asks for.
        Session.World.UseSpatialMovementQueries = scenario.movement_spatial_queries && Session.World.CurrentGroundMovementMode != GroundMovementMode.FullScan;
        // The shortcut and traffic-cost flags follow from the clamped mode, so at most one of the
        // two is true.
        Session.World.UseDirectGroundShortcut = Session.World.CurrentGroundMovementMode == GroundMovementMode.DirectFirst;
        Session.World.UseTrafficAwareCost = Session.World.CurrentGroundMovementMode == GroundMovementMode.TrafficAware;
        Session.World.UseParallelRevealTest = scenario.parallel_reveal;
        Session.World.UseAsyncRevealTest = scenario.async_reveal;
        Session.World.UseParallelTargetScanTest = scenario.parallel_target_scan;
        // Worker counts are passed on exactly as the scenario gives them.
        Session.World.TargetScanWorkerCount = scenario.parallel_target_scan_workers;
        Session.World.UseParallelMovementTest = scenario.parallel_movement;
        Session.World.MovementWorkerCount = scenario.parallel_movement_workers;
        Session.World.UseFlatMovementGridTest = scenario.flat_movement_grid;
        Session.View.SuppressCombatEffects = scenario.suppress_combat_effects;
        // Only the first true flag in this else-if chain builds a combat fixture, so
        // map_combat_performance wins over every later combat flag. The two 70v70 variants share
        // one fixture and differ only in the boolean passed to it.
        if (scenario.map_combat_performance) MapCombatPerformanceTest.Setup(Session, scenario.combat_unit);
        else if (scenario.combat_static_mechanized_reactive) SetupMechanizedReactiveCombat();
        else if (scenario.combat_static_200v200) SetupCombatStress(stationary: true, perSide: 200);
        else if (scenario.combat_70v70) tankCombat70v70 = TankCombat70v70Test.Setup(Session, true);
        else if (scenario.graphics_70v70) tankCombat70v70 = TankCombat70v70Test.Setup(Session, false);
        else if (scenario.target_scan_70v70) SetupCombatStress(stationary: true, perSide: 70);
        else if (scenario.combat_50v50 || scenario.combat_static_50v50) SetupCombatStress(scenario.combat_static_50v50);
        // After the stationary 70v70 fixture, every live armed non-building unit gets a thousand
        // times its base hp and a full stop. Target scanning then keeps running over many ticks
        // without units dying or moving.
        if (scenario.target_scan_70v70) {
          Session.World.ForceTargetScanTest = true;
          foreach (Entity e in Session.World.Entities) if (e.Alive && !e.definition.Building && e.definition.damage > 0) {
            e.hp = e.definition.hp * 1000; e.target = 0; e.order = "stop"; e.forcedMove = false;
            e.path.Clear(); e.pathIndex = 0; e.moving = false; e.destination = e.orderDestination = e.position;
          }
        }
        // Writes false into the terrain entry under each tree, indexed row-major as cell z times
        // Navigation.Size plus cell x, then empties the tree list.
        if (scenario.ground_movement_zts_200) {
          Session.World.WideSpacingGroundTest = true;
          foreach (Point tree in Session.World.Trees) Session.World.Nav.Terrain[Navigation.Cell(tree.z) * Navigation.Size + Navigation.Cell(tree.x)] = false;
          Session.World.Trees.Clear();
        }
        // The point-B run repeats the same tree clearing and wide-spacing switch, then builds a
        // 50-unit single-team march.
        if (scenario.ground_movement_50_point_b) {
          Session.World.WideSpacingGroundTest = true;
          foreach (Point tree in Session.World.Trees) Session.World.Nav.Terrain[Navigation.Cell(tree.z) * Navigation.Size + Navigation.Cell(tree.x)] = false;
          Session.World.Trees.Clear();
          SetupGroundMovementPointB(50);
        }
        if (scenario.ground_movement_200 || scenario.ground_movement_zts_200) SetupGroundMovementStress(100);
        // The benchmark object is kept and called before every tick in Update; its counters are
        // read back by Capture.
        if (scenario.random_ground_movement_stress || scenario.random_ground_obstacle_course) randomGroundBenchmark = GroundMovementRandomBenchmark.Setup(Session.World, scenario.random_ground_unit_count, scenario.seed, scenario.random_ground_command_interval_ticks, scenario.random_ground_max_commands_per_burst, scenario.random_ground_obstacle_course);
        if (scenario.slot_movement_benchmark) slotMovementBenchmark = GroundMovementSlotBenchmark.Setup(Session.World, scenario.slot_movement_unit_count, scenario.slot_movement_interval_ticks, scenario.slot_movement_obstacle_course);
        // The _50 and _200 air flags pass half the total because these fixtures spawn that many on
        // each side.
        if (scenario.air_combat_50) SetupAirCombatStress(25);
        if (scenario.air_combat_200) SetupAirCombatStress(100);
        if (scenario.air_flight_50) SetupAirFlightStress(25);
        if (scenario.air_flight_200) SetupAirFlightStress(100);
        if (scenario.air_orbit_200) SetupAirOrbitStress(100);
        if (scenario.air_orbit_one_side_200) SetupAirOrbitOneSideStress(200);
        // Both the two-aircraft flag and the two-aircraft no-CanTravel flag use the same fixture.
        if (scenario.air_orbit_two || scenario.air_orbit_no_cantravel_2) SetupAirOrbitOneSideStress(2);
        if (scenario.air_orbit_no_cantravel_200) SetupAirOrbitOneSideStress(200);
        // Assigned after the fixtures and unconditionally, so the switch is false unless a
        // no-CanTravel variant was requested.
        Session.World.SkipCanTravelTest = scenario.air_orbit_no_cantravel_2 || scenario.air_orbit_no_cantravel_200;
        if (scenario.air_direct_orbit_200) SetupAirControllerStress(200, true);
        if (scenario.air_steering_only_200) SetupAirControllerStress(200, false);
        if (scenario.air_straight_line_200) SetupAirStraightLineStress(200);
        if (scenario.air_direct_straight_line_200) SetupAirStraightLineStress(200);
        if (scenario.air_cube_straight_line_200 || scenario.air_cube_straight_line_no_bars_200) SetupAirStraightLineStress(200);
        Session.World.DirectStraightLineTest = scenario.air_direct_straight_line_200 || scenario.air_cube_straight_line_200 || scenario.air_cube_straight_line_no_bars_200;
        Session.World.CubeAircraftVisualTest = scenario.air_cube_straight_line_200 || scenario.air_cube_straight_line_no_bars_200;
        Session.World.HideAircraftStatusBarsTest = scenario.air_cube_straight_line_no_bars_200;
        // Each skip, throttle or freeze variant builds the same 200-aircraft one-side orbit; only
        // the world switch set for it below differs.
        if (scenario.air_skip_transform_200 || scenario.air_throttled_transform_200 || scenario.air_skip_aircraft_models_200 || scenario.air_skip_fog_200 || scenario.air_simulation_only_200 || scenario.air_freeze_simulation_200) SetupAirOrbitOneSideStress(200);
        Session.World.SkipAircraftTransformTest = scenario.air_skip_transform_200;
        Session.World.ThrottleAircraftTransformTest = scenario.air_throttled_transform_200;
        Session.World.SkipAircraftModelsTest = scenario.air_skip_aircraft_models_200;
        Session.World.SkipFogTest = scenario.air_skip_fog_200;
        Session.World.FreezeAircraftSimulationTest = scenario.air_freeze_simulation_200;
        // Simulation-only runs force skip_presentation, which Update checks before syncing the
        // view each frame.
        scenario.skip_presentation = scenario.skip_presentation || scenario.air_simulation_only_200;
        if (scenario.air_grouped_200) SetupGroupedAirStress(100);
        if (scenario.air_grouped_flight_200) SetupGroupedAirStress(100, combat:false);
        Session.View.Focus = new Vector3(scenario.camera_x, 0, scenario.camera_z); Session.View.Zoom = scenario.zoom;
        // Both writers truncate any earlier file and write UTF-8 without a byte-order mark, one
        // JSON object per line.
        telemetry = new StreamWriter(Path.Combine(output, "telemetry.jsonl"), false, new UTF8Encoding(false));
        events = new StreamWriter(Path.Combine(output, "events.jsonl"), false, new UTF8Encoding(false));
        events.WriteLine(JsonUtility.ToJson(new Ack { tick = 0, type = "game_started" }));
        // Read after the fixtures have run, so fixtures that reveal the map affect it. It is false
        // when team 1 has no hq.
        Entity hq = Session.World.Building(1, "hq"); initialHidden = hq != null && !Session.World.CanSee(0, hq.position);
        // Command ticks must lie in 0..ticks-1, because simulation stops when Tick reaches ticks.
        // With ticks 600, a command at tick 600 throws here before the run begins.
        foreach (Order order in scenario.commands ?? Array.Empty<Order>()) if (order.tick < 0 || order.tick >= scenario.ticks) throw new InvalidDataException("Command tick outside scenario");
        // In other runs the match starts later in CaptureMenu, after the main-menu screenshot has
        // been taken.
        if (scenario.functional_only || scenario.capture_every_ticks > 0) Session.StartMatch();
      } catch (Exception exception) { Fail(exception); }
    }

    /// <summary>
    /// Tops each side up to perSide rangers, counting the live non-building units already present,
    /// then places them and either locks targets, stops them, or sends both sides at each other. A
    /// side that already has perSide or more units gets no spawns.
    /// </summary>
    void SetupCombatStress(bool stationary = false, int perSide = 50) {
      var players = Session.World.Entities.FindAll(e => e.Alive && e.team == 0 && !e.definition.Building);
      var enemies = Session.World.Entities.FindAll(e => e.Alive && e.team == 1 && !e.definition.Building);
      // Moving layout uses ten columns 1.7 apart; the player unit with i = 23 spawns at (44 + 3 ×
      // 1.7, 46 + 2 × 1.7) = (49.1, 49.4).
      for (int i = players.Count; i < perSide; i++) Session.World.Spawn("ranger", 0, stationary ? StationaryCombatPosition(0, i, perSide) : new Point(44 + i % 10 * 1.7f, 46 + i / 10 * 1.7f), false);
      for (int i = enemies.Count; i < perSide; i++) Session.World.Spawn("ranger", 1, stationary ? StationaryCombatPosition(1, i, perSide) : new Point(83 + i % 10 * 1.7f, 46 + i / 10 * 1.7f), false);
      // Each pass re-queries both lists and snaps the i-th live unit of each side onto its
      // checkerboard slot, including units that existed before spawning, and clears any path it
      // had.
      if (stationary) for (int i = 0; i < perSide; i++) {
        Entity pl = Session.World.Entities.FindAll(e => e.Alive && e.team == 0 && !e.definition.Building)[i], er = Session.World.Entities.FindAll(e => e.Alive && e.team == 1 && !e.definition.Building)[i];
        pl.orderDestination = pl.destination = pl.previousPosition = pl.position = StationaryCombatPosition(0, i, perSide); pl.path.Clear(); pl.pathIndex = 0; pl.moving = false;
        er.orderDestination = er.destination = er.previousPosition = er.position = StationaryCombatPosition(1, i, perSide); er.path.Clear(); er.pathIndex = 0; er.moving = false;
      }
      Session.World.RevealMap = true; Session.World.Reveal();
      int[] playerIds = Session.World.Entities.FindAll(e => e.Alive && e.team == 0 && !e.definition.Building).ConvertAll(e => e.id).ToArray();
      int[] enemyIds = Session.World.Entities.FindAll(e => e.Alive && e.team == 1 && !e.definition.Building).ConvertAll(e => e.id).ToArray();
      // Three outcomes: stationary with combat locks targets; stationary with combat suppressed
      // stops every armed unit with no target; otherwise both sides attack-move to (72, 50).
      if (stationary && !scenario.suppress_combat_simulation) LockStationaryTargets(playerIds, enemyIds);
      else if (stationary) { foreach (Entity e in Session.World.Entities) if (e.Alive && e.definition.damage > 0) { e.target = 0; e.order = "stop"; e.forcedMove = true; e.path.Clear(); e.pathIndex = 0; e.moving = false; e.orderDestination = e.destination = e.position; } }
      else {
        Session.World.Apply(new Order { team = 0, action = "attack_move", ids = playerIds, x = 72, z = 50 });
        Session.World.Apply(new Order { team = 1, action = "attack_move", ids = enemyIds, x = 72, z = 50 });
      }
    }

    /// <summary>
    /// Keeps team 0's ground units, spawns the enemy side, and parks every player unit on a free,
    /// non-overlapping spot near its grid slot. Enemies are held still until
    /// ArmMechanizedReactiveAttack sends them in.
    /// </summary>
    void SetupMechanizedReactiveCombat() {
      var players = Session.World.Entities.FindAll(e => e.Alive && e.team == 0 && !e.definition.Building && !e.definition.airborne);
      reactivePlayerIds = players.ConvertAll(e => e.id).ToArray();
      // The loop bound of 1 makes the enemy side a single ranger.
      var enemies = new List<Entity>(); for (int i = 0; i < 1; i++) enemies.Add(Session.World.Spawn("ranger", 1, ReactiveEnemyPosition(i), false));
      reactiveEnemyIds = enemies.ConvertAll(e => e.id).ToArray();
      var startCells = new HashSet<int>(); var startUnits = new List<Entity>(); var startPositions = new List<Point>();
      foreach (Entity unit in players) {
        Point start = ReactivePlayerStartPosition(players.IndexOf(unit));
        // A candidate point must fit the unit's radius plus 0.04, lie in a navigation cell no
        // earlier unit took, and keep clear of every unit already placed.
        Point clear = Session.World.Nav.Nearest(start, q => Session.World.Nav.CanFit(q, unit.definition.radius + 0.04f) && !startCells.Contains(Navigation.Cell(q.z) * Navigation.Size + Navigation.Cell(q.x)) && ReactiveSlotAvailable(unit, q, startUnits, startPositions));
        startCells.Add(Navigation.Cell(clear.z) * Navigation.Size + Navigation.Cell(clear.x));
        startUnits.Add(unit); startPositions.Add(clear);
        unit.orderDestination = unit.destination = unit.previousPosition = unit.position = clear;
        unit.target = 0; unit.order = "stop"; unit.forcedMove = true; unit.path.Clear(); unit.pathIndex = 0; unit.moving = false;
      }
      Session.World.RevealMap = true; Session.World.Reveal();
      foreach (Entity enemy in enemies) {
        enemy.target = 0; enemy.order = "stop"; enemy.forcedMove = true; enemy.repathClock = 999;
        enemy.path.Clear(); enemy.pathIndex = 0; enemy.moving = false; enemy.orderDestination = enemy.destination = enemy.position;
      }
    }

    /// <summary>
    /// Five columns 3.5 apart; ordinal 7 maps to (25 + 2 × 3.5, 60 + 1 × 3.5) = (32, 63.5).
    /// </summary>
    Point ReactivePlayerStartPosition(int ordinal) { return new Point(25 + ordinal % 5 * 3.5f, 60 + ordinal / 5 * 3.5f); }

    /// <summary>
    /// Two columns 3.5 apart; ordinal 0 maps to (82, 58).
    /// </summary>
    Point ReactiveEnemyPosition(int ordinal) { return new Point(82 + ordinal % 2 * 3.5f, 58 + ordinal / 2 * 3.5f); }

    /// <summary>
    /// placed and positions are parallel lists with the same indexes. A point is rejected when it
    /// is closer than the two radii plus 0.08 to any earlier unit; two units of radius 0.5 must be
    /// at least 1.08 apart.
    /// </summary>
    static bool ReactiveSlotAvailable(Entity unit, Point point, List<Entity> placed, List<Point> positions) {
      for (int i = 0; i < positions.Count; i++) if (Point.Distance(point, positions[i]) < unit.definition.radius + placed[i].definition.radius + .08f) return false;
      return true;
    }

    /// <summary>
    /// Runs once, from Update, at tick 1400 of the reactive scenario. It idles the surviving player
    /// units in place, gives team 1 full visibility, and moves each enemy half a unit east of a
    /// player with an attack order on it.
    /// </summary>
    void ArmMechanizedReactiveAttack() {
      var players = new List<Entity>();
      foreach (int id in reactivePlayerIds ?? Array.Empty<int>()) {
        Entity unit = Session.World.Get(id);
        if (unit != null && unit.Alive) players.Add(unit);
      }
      foreach (Entity unit in players) {
        unit.target = 0; unit.order = "idle"; unit.forcedMove = true;
        unit.path.Clear(); unit.pathIndex = 0; unit.moving = false;
        unit.orderDestination = unit.destination = unit.position;
        unit.repairing = false; unit.repairClock = 0;
      }
      // Sets every entry of team 1's visibility array, so the enemy can see every player unit when
      // it attacks.
      for (int orderRevealIndex = 0; orderRevealIndex < Session.World.Visible[1].Length; orderRevealIndex++) Session.World.Visible[1][orderRevealIndex] = true;
      int ordinal = 0;
      foreach (int id in reactiveEnemyIds ?? Array.Empty<int>()) {
        Entity enemy = Session.World.Get(id);
        if (enemy == null || !enemy.Alive) continue;
        // Enemy k attacks players[min(k, count - 1)], so surplus enemies share the last player;
        // with no players left every enemy is skipped.
        Entity unit = players.Count == 0 ? null : players[Math.Min(ordinal, players.Count - 1)];
        ordinal++;
        if (unit == null) continue;
        Point initial = unit.position;
        enemy.orderDestination = enemy.destination = enemy.previousPosition = enemy.position = new Point(initial.x + .5f, initial.z);
        enemy.path.Clear(); enemy.pathIndex = 0; enemy.moving = false;
        enemy.target = unit.id; enemy.order = "attack"; enemy.forcedMove = false; enemy.repathClock = 999;
      }
      // Set even when nothing was armed, so Update never calls this again.
      reactiveAttackArmed = true;
    }

    /// <summary>
    /// Tops each side up to perSide ground units. In wide-spacing mode it moves every unit back
    /// onto the grid and onto open ground. It then clears targets and paths and sends the two sides
    /// across the map.
    /// </summary>
    void SetupGroundMovementStress(int perSide) {
      var players = Session.World.Entities.FindAll(e => e.Alive && e.team == 0 && !e.definition.Building && !e.definition.airborne);
      var enemies = Session.World.Entities.FindAll(e => e.Alive && e.team == 1 && !e.definition.Building && !e.definition.airborne);
      // Spawn indexes start at each side's existing count, so pre-existing units keep the first
      // grid slots.
      for (int i = players.Count; i < perSide; i++) Session.World.Spawn("ranger", 0, GroundMovementPosition(0, i, perSide, Session.World.WideSpacingGroundTest), false);
      for (int i = enemies.Count; i < perSide; i++) Session.World.Spawn("ranger", 1, GroundMovementPosition(1, i, perSide, Session.World.WideSpacingGroundTest), false);
      if (Session.World.WideSpacingGroundTest) {
        players = Session.World.Entities.FindAll(e => e.Alive && e.team == 0 && !e.definition.Building && !e.definition.airborne);
        enemies = Session.World.Entities.FindAll(e => e.Alive && e.team == 1 && !e.definition.Building && !e.definition.airborne);
        // Positions follow list order; on a side with more than perSide units, the extra units go
        // on rows beyond the usual grid.
        for (int i = 0; i < players.Count; i++) {
          Entity unit = players[i];
          unit.previousPosition = unit.position = GroundMovementPosition(0, i, perSide, true);
          // A grid point that is not open is replaced by the nearest open point Nav.Nearest finds.
          if (!Session.World.Nav.Open(unit.position)) unit.previousPosition = unit.position = Session.World.Nav.Nearest(unit.position, q => Session.World.Nav.Open(q));
          unit.orderDestination = unit.destination = unit.position;
          unit.path.Clear(); unit.pathIndex = 0; unit.moving = false;
        }
        for (int i = 0; i < enemies.Count; i++) {
          Entity unit = enemies[i];
          unit.previousPosition = unit.position = GroundMovementPosition(1, i, perSide, true);
          if (!Session.World.Nav.Open(unit.position)) unit.previousPosition = unit.position = Session.World.Nav.Nearest(unit.position, q => Session.World.Nav.Open(q));
          unit.orderDestination = unit.destination = unit.position;
          unit.path.Clear(); unit.pathIndex = 0; unit.moving = false;
        }
      }
      Session.World.RevealMap = true; Session.World.Reveal();
      // Only buildings get a stop order here; mobile units get their movement orders below.
      foreach (Entity unit in Session.World.Entities) {
        if (!unit.Alive || unit.definition.airborne) continue;
        unit.target = 0; unit.forcedMove = true; unit.path.Clear(); unit.pathIndex = 0; unit.moving = false;
        if (unit.definition.Building) unit.order = "stop";
      }
      int[] playerIds = Session.World.Entities.FindAll(e => e.Alive && e.team == 0 && !e.definition.Building && !e.definition.airborne).ConvertAll(e => e.id).ToArray();
      int[] enemyIds = Session.World.Entities.FindAll(e => e.Alive && e.team == 1 && !e.definition.Building && !e.definition.airborne).ConvertAll(e => e.id).ToArray();
      // Wide spacing sends team 0 to (117, 106) and team 1 to (117, 29) through
      // StartGroundMovement; otherwise each side gets a forced, same-speed move order to the
      // opposite corner.
      if (Session.World.WideSpacingGroundTest) {
        Session.World.StartGroundMovement(playerIds, 0, new Point(117, 106));
        Session.World.StartGroundMovement(enemyIds, 1, new Point(117, 29));
      } else {
        Session.World.Apply(new Order { team = 0, action = "move", ids = playerIds, x = 118, z = 92, moveStyle = MoveStyle.Forced, speedMoveStyle = SpeedMoveStyle.SameSpeed });
        Session.World.Apply(new Order { team = 1, action = "move", ids = enemyIds, x = 26, z = 30, moveStyle = MoveStyle.Forced, speedMoveStyle = SpeedMoveStyle.SameSpeed });
      }
    }

    /// <summary>
    /// Clears team 1 by zeroing its hp and giving each of its buildings to Nav.Structure with -1.
    /// It then fills team 0 to exactly count ground units and sends them all to one point.
    /// </summary>
    void SetupGroundMovementPointB(int count) {
      foreach (Entity unit in Session.World.Entities) if (unit.Alive && unit.team == 1) {
        unit.hp = 0;
        if (unit.definition.Building) Session.World.Nav.Structure(unit, -1);
      }
      var players = Session.World.Entities.FindAll(e => e.Alive && e.team == 0 && !e.definition.Building && !e.definition.airborne);
      for (int i = players.Count; i < count; i++) Session.World.Spawn("ranger", 0, GroundMovementPosition(0, i, count, true), false);
      players = Session.World.Entities.FindAll(e => e.Alive && e.team == 0 && !e.definition.Building && !e.definition.airborne);
      // Throws when team 0 ends up with more or fewer than count ground units, for example when it
      // already had more before spawning.
      if (players.Count != count) throw new InvalidDataException("Ground point-B fixture did not create the requested unit count");
      for (int i = 0; i < players.Count; i++) {
        Entity unit = players[i];
        unit.previousPosition = unit.position = GroundMovementPosition(0, i, count, true);
        if (!Session.World.Nav.Open(unit.position)) unit.previousPosition = unit.position = Session.World.Nav.Nearest(unit.position, q => Session.World.Nav.Open(q));
        // order and resumeOrder are both "move".
        unit.target = 0; unit.forcedMove = true; unit.order = "move"; unit.resumeOrder = "move";
        unit.orderDestination = unit.destination = unit.position;
        unit.path.Clear(); unit.pathIndex = 0; unit.moving = false;
      }
      Session.World.RevealMap = true; Session.World.Reveal();
      int[] ids = players.ConvertAll(e => e.id).ToArray();
      Session.World.StartGroundMovement(ids, 0, new Point(117, 106));
    }

    /// <summary>
    /// Spawns perSide fighters per side, puts them in flight at staggered heights with fuel 90 and
    /// ammo 4, and gives each an attack order on a fixed enemy.
    /// </summary>
    void SetupAirCombatStress(int perSide) {
      var left = new List<Entity>(); var right = new List<Entity>();
      for (int i = 0; i < perSide; i++) left.Add(Session.World.Spawn("fighter", 0, AirCombatPosition(0, i, perSide), false));
      for (int i = 0; i < perSide; i++) right.Add(Session.World.Spawn("fighter", 1, AirCombatPosition(1, i, perSide), false));
      Session.World.RevealMap = true; Session.World.Reveal();
      for (int i = 0; i < perSide; i++) {
        // Heights step by 0.35 around 7.5 over five levels, from 6.8 at i % 5 = 0 to 8.2 at i % 5
        // = 4; the right side uses i * 3 % 5, so facing pairs differ in height.
        Entity a = left[i], b = right[i]; a.flight = b.flight = "flying"; a.previousHeight = a.height = 7.5f + (i % 5 - 2) * 0.35f; b.previousHeight = b.height = 7.5f + (i * 3 % 5 - 2) * 0.35f;
        a.fuel = b.fuel = 90; a.ammo = b.ammo = 4; a.orderDestination = a.destination = a.previousPosition = a.position; b.orderDestination = b.destination = b.previousPosition = b.position;
        a.order = b.order = "attack"; a.forcedMove = b.forcedMove = false; a.resumeOrder = b.resumeOrder = "attack_move";
        // Fixed target spread: for perSide 25, fighter 0 takes enemy 17 and fighter 1 takes enemy
        // 54 % 25 = 4. For the counts passed here, 25 and 100, both multipliers share no factor
        // with perSide, so each enemy is picked by exactly one attacker.
        int aTarget = (i * 37 + 17) % perSide, bTarget = (i * 53 + 29) % perSide;
        a.target = right[aTarget].id; b.target = left[bTarget].id;
        a.patrolCenter = a.position; b.patrolCenter = b.position; a.path.Clear(); b.path.Clear(); a.pathIndex = b.pathIndex = 0; a.moving = b.moving = false; a.repathClock = b.repathClock = 999;
      }
    }

    /// <summary>
    /// Same spawning as the combat fixture, but with no targets: each fighter attack-moves toward
    /// its own point from AirFlightTarget, and every live ground unit is stopped.
    /// </summary>
    void SetupAirFlightStress(int perSide) {
      var left = new List<Entity>(); var right = new List<Entity>();
      for (int i = 0; i < perSide; i++) left.Add(Session.World.Spawn("fighter", 0, AirCombatPosition(0, i, perSide), false));
      for (int i = 0; i < perSide; i++) right.Add(Session.World.Spawn("fighter", 1, AirCombatPosition(1, i, perSide), false));
      Session.World.RevealMap = true; Session.World.Reveal();
      foreach (Entity unit in Session.World.Entities) {
        if (!unit.Alive || unit.definition.Building || unit.definition.airborne) continue;
        unit.target = 0; unit.forcedMove = true; unit.order = "stop"; unit.path.Clear(); unit.pathIndex = 0; unit.moving = false;
      }
      for (int i = 0; i < perSide; i++) {
        Entity a = left[i], b = right[i]; a.flight = b.flight = "flying"; a.previousHeight = a.height = 7.5f + (i % 5 - 2) * 0.35f;
        b.previousHeight = b.height = 7.5f + (i * 3 % 5 - 2) * 0.35f; a.fuel = b.fuel = 90; a.ammo = b.ammo = 4; a.target = b.target = 0;
        a.forcedMove = b.forcedMove = true; a.order = b.order = "attack_move"; a.resumeOrder = b.resumeOrder = "attack_move";
        a.orderDestination = a.destination = AirFlightTarget(0, i, perSide); b.orderDestination = b.destination = AirFlightTarget(1, i, perSide);
        a.patrolCenter = a.destination; b.patrolCenter = b.destination; a.path.Clear(); b.path.Clear(); a.pathIndex = b.pathIndex = 0;
        a.moving = b.moving = false; a.repathClock = b.repathClock = 999;
      }
    }

    /// <summary>
    /// Two flying groups with no targets idle around patrol centres (59, 50) and (85, 50); heights
    /// come from each unit's id rather than its spawn index.
    /// </summary>
    void SetupAirOrbitStress(int perSide) {
      var left = new List<Entity>(); var right = new List<Entity>();
      for (int i = 0; i < perSide; i++) left.Add(Session.World.Spawn("fighter", 0, AirCombatPosition(0, i, perSide), false));
      for (int i = 0; i < perSide; i++) right.Add(Session.World.Spawn("fighter", 1, AirCombatPosition(1, i, perSide), false));
      Session.World.RevealMap = true; Session.World.Reveal();
      foreach (Entity unit in Session.World.Entities) {
        if (!unit.Alive || unit.definition.Building || unit.definition.airborne) continue;
        unit.target = 0; unit.forcedMove = true; unit.order = "stop"; unit.path.Clear(); unit.pathIndex = 0; unit.moving = false;
      }
      foreach (Entity unit in left) { unit.flight = "flying"; unit.previousHeight = unit.height = 7.5f + (Math.Abs(unit.id) % 5 - 2) * .35f; unit.fuel = 90; unit.ammo = 4; unit.target = 0; unit.forcedMove = true; unit.order = "idle"; unit.patrolCenter = new Point(59, 50); unit.path.Clear(); unit.pathIndex = 0; unit.moving = false; }
      foreach (Entity unit in right) { unit.flight = "flying"; unit.previousHeight = unit.height = 7.5f + (Math.Abs(unit.id) % 5 - 2) * .35f; unit.fuel = 90; unit.ammo = 4; unit.target = 0; unit.forcedMove = true; unit.order = "idle"; unit.patrolCenter = new Point(85, 50); unit.path.Clear(); unit.pathIndex = 0; unit.moving = false; }
    }

    /// <summary>
    /// Zeroes hp on every team 1 entity, including buildings, then spawns total team 0 fighters
    /// that idle around (59, 50) while team 0 ground units are stopped.
    /// </summary>
    void SetupAirOrbitOneSideStress(int total) {
      foreach (Entity unit in Session.World.Entities) if (unit.team == 1) unit.hp = 0;
      var aircraft = new List<Entity>();
      for (int i = 0; i < total; i++) aircraft.Add(Session.World.Spawn("fighter", 0, AirCombatPosition(0, i, total), false));
      Session.World.RevealMap = true; Session.World.Reveal();
      foreach (Entity unit in Session.World.Entities) {
        if (!unit.Alive || unit.definition.Building || unit.definition.airborne || unit.team != 0) continue;
        unit.target = 0; unit.forcedMove = true; unit.order = "stop"; unit.path.Clear(); unit.pathIndex = 0; unit.moving = false;
      }
      foreach (Entity unit in aircraft) { unit.flight = "flying"; unit.height = unit.previousHeight = 7.5f + (Math.Abs(unit.id) % 5 - 2) * .35f; unit.fuel = 90; unit.ammo = 4; unit.target = 0; unit.forcedMove = true; unit.order = "idle"; unit.patrolCenter = new Point(59, 50); unit.path.Clear(); unit.pathIndex = 0; unit.moving = false; }
    }

    /// <summary>
    /// Same lone-side setup, but the flag turns on either direct orbit or steering-only control,
    /// and every fighter gets the destination (118, 112).
    /// </summary>
    void SetupAirControllerStress(int total, bool directOrbit) {
      foreach (Entity unit in Session.World.Entities) if (unit.team == 1) unit.hp = 0;
      if (directOrbit) Session.World.DirectOrbitTest = true; else Session.World.SteeringOnlyTest = true;
      var aircraft = new List<Entity>();
      for (int i = 0; i < total; i++) aircraft.Add(Session.World.Spawn("fighter", 0, AirCombatPosition(0, i, total), false));
      Session.World.RevealMap = true; Session.World.Reveal();
      foreach (Entity unit in aircraft) { unit.flight = "flying"; unit.height = unit.previousHeight = 7.5f + (Math.Abs(unit.id) % 5 - 2) * .35f; unit.fuel = 90; unit.ammo = 4; unit.target = 0; unit.forcedMove = true; unit.order = "idle"; unit.patrolCenter = new Point(59, 50); unit.destination = unit.orderDestination = new Point(118, 112); unit.path.Clear(); unit.pathIndex = 0; unit.moving = false; }
    }

    /// <summary>
    /// Lays total fighters out ten per lane, lanes 6.1 apart. Each lane flies due +x from x near 8
    /// to x = 136 at fixed height 7.5.
    /// </summary>
    void SetupAirStraightLineStress(int total) {
      foreach (Entity unit in Session.World.Entities) if (unit.team == 1) unit.hp = 0;
      Session.World.StraightFlightTest = true;
      var aircraft = new List<Entity>();
      for (int i = 0; i < total; i++) { int lane = i / 10, ordinal = i % 10; aircraft.Add(Session.World.Spawn("fighter", 0, new Point(8 + ordinal * 1.6f, 8 + lane * 6.1f), false)); }
      Session.World.RevealMap = true; Session.World.Reveal();
      foreach (Entity unit in aircraft) {
        // Lane and column are recomputed from the id with integer division: id 37 gives lane (37 -
        // 10) / 10 = 2, so z = 8 + 2 × 6.1 = 20.2, and column 37 % 10 = 7, so x = 8 + 7 × 1.6 =
        // 19.2.
        float z = 8 + (Math.Abs(unit.id) - 10) / 10 * 6.1f;
        unit.flight = "flying"; unit.previousHeight = unit.height = 7.5f; unit.fuel = 90; unit.ammo = 4; unit.target = 0; unit.forcedMove = true; unit.order = "attack_move"; unit.patrolCenter = new Point(72, z);
        unit.previousPosition = unit.position = new Point(8 + Math.Abs(unit.id) % 10 * 1.6f, z);
        unit.orderDestination = unit.destination = new Point(136, z);
        // Heading and previous heading are both set to π/2.
        unit.previousHeading = unit.heading = (float)(Math.PI / 2);
        unit.path.Clear(); unit.pathIndex = 0; unit.moving = false;
      }
    }

    /// <summary>
    /// Turns on the grouped-air switch and builds two 100-a-side groups. combat true gives each
    /// fighter a fixed enemy target as in SetupAirCombatStress; false gives target-less
    /// attack-moves. orderDestination is (72, 50) for both sides, while destination is left as set
    /// at spawn.
    /// </summary>
    void SetupGroupedAirStress(int perSide, bool combat = true) {
      Session.World.GroupedAirTest = true;
      var left = new List<Entity>(); var right = new List<Entity>();
      for (int i = 0; i < perSide; i++) left.Add(Session.World.Spawn("fighter", 0, AirCombatPosition(0, i, perSide), false));
      for (int i = 0; i < perSide; i++) right.Add(Session.World.Spawn("fighter", 1, AirCombatPosition(1, i, perSide), false));
      Session.World.RevealMap = true; Session.World.Reveal();
      for (int i = 0; i < perSide; i++) {
        Entity a = left[i], b = right[i]; a.flight = b.flight = "flying"; a.previousHeight = a.height = 7.5f + (i % 5 - 2) * 0.35f;
        b.previousHeight = b.height = 7.5f + (i * 3 % 5 - 2) * 0.35f; a.fuel = b.fuel = 90; a.ammo = b.ammo = 4;
        if (combat) {
          int aTarget = (i * 37 + 17) % perSide, bTarget = (i * 53 + 29) % perSide;
          a.target = right[aTarget].id; b.target = left[bTarget].id;
          a.order = b.order = "attack"; a.forcedMove = b.forcedMove = false;
          a.resumeOrder = b.resumeOrder = "attack_move";
        } else {
          a.target = b.target = 0; a.order = b.order = "attack_move";
          a.forcedMove = b.forcedMove = true; a.resumeOrder = b.resumeOrder = "attack_move";
        }
        a.patrolCenter = new Point(59, 50); b.patrolCenter = new Point(85, 50);
        a.orderDestination = b.orderDestination = new Point(72, 50);
        a.path.Clear(); b.path.Clear(); a.pathIndex = b.pathIndex = 0; a.moving = b.moving = false; a.repathClock = b.repathClock = 999;
      }
    }

    /// <summary>
    /// Lays targets on a square grid whose side is ceil(sqrt(perSide)). Team 0's grid grows toward
    /// smaller x and z from (103, 69), team 1's toward larger values from (41, 31). Each point is
    /// then pushed 3.5 along a circle by a phase of ordinal % 11 × 0.37. Example: perSide 25, team
    /// 0, ordinal 7 gives column 2, row 1 and phase 2.59, so (98.6, 66.8) moves to about (100.4,
    /// 63.8).
    /// </summary>
    Point AirFlightTarget(int team, int ordinal, int perSide) {
      int side = (int)Math.Ceiling(Math.Sqrt(perSide));
      int column = ordinal % side, row = ordinal / side;
      float phase = ordinal % 11 * .37f;
      float x = team == 0 ? 103 - column * 2.2f : 41 + column * 2.2f;
      float z = team == 0 ? 69 - row * 2.2f : 31 + row * 2.2f;
      x += (float)Math.Sin(phase) * 3.5f;
      z += (float)Math.Cos(phase) * 3.5f;
      return new Point(x, z);
    }

    /// <summary>
    /// Square grid 4.4 apart. More than 25 per side starts at x 27 or 77, z 25, with each axis
    /// jittered by a whole step from -3 to 3 of 0.18; otherwise it starts at x 52 or 88, z 43, with
    /// no jitter. Example: perSide 100, team 0, ordinal 13 gives column 3, row 1, jitter (0.18,
    /// 0.54), point (40.38, 29.94).
    /// </summary>
    Point AirCombatPosition(int team, int ordinal, int perSide) {
      int side = (int)Math.Ceiling(Math.Sqrt(perSide));
      int column = ordinal % side, row = ordinal / side;
      float spacing = 4.4f;
      float startX = perSide > 25 ? (team == 0 ? 27 : 77) : (team == 0 ? 52 : 88);
      float startZ = perSide > 25 ? 25 : 43;
      float jitterX = perSide > 25 ? ((ordinal * 17 % 7 - 3) * .18f) : 0;
      float jitterZ = perSide > 25 ? ((ordinal * 29 % 7 - 3) * .18f) : 0;
      return new Point(startX + column * spacing + jitterX, startZ + row * spacing + jitterZ);
    }

    /// <summary>
    /// Checkerboard slots: + binds tighter than &amp;, so team 0 takes cells where row + column is
    /// even and team 1 the odd ones, counted in row-major order. The 10×10 board holds 50 per team
    /// and the 20×20 board 200. Team 1, ordinal 0, perSide 50 gives row 0, column 1, at (82.7, 42);
    /// an ordinal past capacity falls back to the board corner.
    /// </summary>
    Point StationaryCombatPosition(int team, int ordinal, int perSide = 50) {
      int placed = 0, side = perSide > 50 ? 20 : 10; float startX = perSide > 50 ? 75 : 80, startZ = perSide > 50 ? 82.5f : 42, spacing = perSide > 50 ? 2.5f : 2.7f;
      for (int row = 0; row < side; row++) for (int column = 0; column < side; column++) {
          if ((row + column & 1) != team) continue;
          if (placed++ == ordinal) return new Point(startX + column * spacing, startZ + row * spacing);
        }
      return new Point(startX, startZ);
    }

    /// <summary>
    /// Ten columns per row. Wide spacing for team 1, ordinal 23 gives (115 + 3 × 2.8, 100 + 2 ×
    /// 2.8) = (123.4, 105.6); normal spacing starts each team at (18, 18) or (106, 70) with a step
    /// of 3.
    /// </summary>
    Point GroundMovementPosition(int team, int ordinal, int perSide, bool wideSpacing = false) {
      int column = ordinal % 10, row = ordinal / 10;
      float startX = wideSpacing ? (team == 0 ? 100 : 115) : (team == 0 ? 18 : 106);
      float startZ = wideSpacing ? (team == 0 ? 10 : 100) : (team == 0 ? 18 : 70);
      float spacing = wideSpacing ? 2.8f : 3f;
      return new Point(startX + column * spacing, startZ + row * spacing);
    }

    /// <summary>
    /// Per side, an attacker keeps a live enemy target already within range; otherwise it takes the
    /// nearest live enemy in range, and the strict &lt; keeps the earlier id on ties. With none in
    /// range it gets target 0 and "stop". Every attacker is frozen in place either way, so Update's
    /// per-tick call replaces targets that die.
    /// </summary>
    void LockStationaryTargets(int[] playerIds, int[] enemyIds) {
      for (int side = 0; side < 2; side++) {
        int[] friends = side == 0 ? playerIds : enemyIds, enemies = side == 0 ? enemyIds : playerIds;
        foreach (int id in friends) {
          Entity attacker = Session.World.Get(id); if (attacker == null || !attacker.Alive) continue;
          int bestId = 0; float best = float.MaxValue;
          Entity current = Session.World.Get(attacker.target);
          if (current != null && current.Alive && current.team != attacker.team && Point.Distance(attacker.position, current.position) <= attacker.definition.range) {
            attacker.order = "attack"; attacker.forcedMove = true; attacker.repathClock = 999;
            attacker.path.Clear(); attacker.pathIndex = 0; attacker.moving = false;
            attacker.orderDestination = attacker.destination = attacker.position;
            continue;
          }
          foreach (int eid in enemies) {
            Entity target = Session.World.Get(eid); if (target == null || !target.Alive) continue;
            float d = Point.Distance(attacker.position, target.position);
            if (d <= attacker.definition.range && d < best) { best = d; bestId = target.id; }
          }
          attacker.target = bestId; attacker.order = bestId == 0 ? "stop" : "attack"; attacker.forcedMove = true; attacker.repathClock = 999;
          attacker.path.Clear(); attacker.pathIndex = 0; attacker.moving = false;
          attacker.orderDestination = attacker.destination = attacker.position;
        }
      }
    }

    /// <summary>
    /// One frame of the run: gate checks, up to ticks_per_frame simulation ticks, one telemetry
    /// row, then a progress or final capture when due. Every exception inside reaches Fail.
    /// </summary>
    void Update() {
      if (failed) return;
      // Nothing runs until the splash has finished, five real seconds have passed and no capture
      // coroutine is pending.
      if (!SplashScreen.isFinished || Time.realtimeSinceStartup < 5 || capturing) return;
      try {
      // Non-functional runs need the HUD to have drawn at least once; past 20 real seconds without
      // a draw the run fails.
      if (!scenario.functional_only && Session.GetComponent<BattleHud>().DrawCount == 0) {
        if (Time.realtimeSinceStartup > 20) throw new IOException("HUD never rendered. Keep the graphical desktop available during acceptance.");
        return;
      }
      // While no match is playing, the menu is captured; CaptureMenu starts the match and clears
      // capturing.
      if (!Session.Playing) { capturing = true; StartCoroutine(CaptureMenu()); return; }
      // After the final capture, the harness waits eight more frames, checks that gameplay.png
      // exists, then quits.
      if (finishFrame >= 0) { if (Time.frameCount >= finishFrame + 8) { if (!File.Exists(Path.Combine(output, "frames", "gameplay.png"))) throw new IOException("Game screenshot was not written"); Application.Quit(); } return; }
      var world = Session.World;
      // Each tick runs the benchmark hooks, reactive arming, target relocking and that tick's
      // commands before AdvanceOneTick, so a command for tick T acts on the world before it leaves
      // T. The loop ends early at the tick limit or once Winner is 0 or more.
      for (int n = 0; n < scenario.ticks_per_frame && world.Tick < scenario.ticks && world.Winner < 0; n++) {
        if (randomGroundBenchmark != null) randomGroundBenchmark.BeforeTick(world.Tick);
        if (slotMovementBenchmark != null) slotMovementBenchmark.BeforeTick(world.Tick);
        if (scenario.combat_static_mechanized_reactive && !reactiveAttackArmed && world.Tick >= 1400) ArmMechanizedReactiveAttack();
        // Static combat scenarios relock targets every tick, unless combat simulation is
        // suppressed.
        if ((scenario.map_combat_performance || scenario.combat_static_50v50 || scenario.combat_static_200v200) && !scenario.suppress_combat_simulation) {
          int[] playerIds = world.Entities.FindAll(e => e.Alive && e.team == 0 && !e.definition.Building).ConvertAll(e => e.id).ToArray();
          int[] enemyIds = world.Entities.FindAll(e => e.Alive && e.team == 1 && !e.definition.Building).ConvertAll(e => e.id).ToArray();
          LockStationaryTargets(playerIds, enemyIds);
        }
        // Commands run in list order when their tick equals the world tick; the four harness-only
        // actions are handled here, and the rest go to Session.Issue, with each result logged as
        // an ack.
        foreach (Order o in scenario.commands ?? Array.Empty<Order>()) if (o.tick == world.Tick) {
            bool ok;
            if (o.action == "select_army") { Session.SelectArmy(); ok = true; }
            else if (o.action == "select_building") { Entity b = world.Building(0, o.kind); ok = b != null; if (ok) { Session.Selected.Clear(); Session.Selected.Add(b.id); Session.ShowCommands = false; Session.ShowProduction = true; Session.GetComponent<BattleHud>().ShowProductionPanel(b); } }
            else if (o.action == "camera") { Session.View.Focus = new Vector3(o.x, 0, o.z); ok = true; }
            else if (o.action == "placement") { Session.ShowCommands = true; Session.GetComponent<BattleHud>().SetConstructionPanel(true); Session.BeginPlacement(o.kind); ok = true; }
            else ok = Session.Issue(o);
            events.WriteLine(JsonUtility.ToJson(new Ack { tick = o.tick, action = o.action, status = ok ? "ok" : "rejected", detail = world.LastMessage }));
          }
        Session.AdvanceOneTick();
      }
      if (!scenario.skip_presentation) Session.View.Sync(Session.Selected, 1, 1);
      // The using block disposes the Process object after its processor time is read.
      long processTicks; using (Process process = Process.GetCurrentProcess()) processTicks = process.TotalProcessorTime.Ticks;
      double wallSeconds = Time.realtimeSinceStartup;
      // Wall time is floored at 0.0001 ms, so fps and the CPU percentage never divide by zero.
      double wallFrameMs = Math.Max(.0001, (wallSeconds - lastWallSampleSeconds) * 1000);
      // TimeSpan ticks are 100 ns, so dividing by 10,000 gives milliseconds.
      double cpuFrameMs = (processTicks - lastCpuSampleTicks) / 10000.0;
      // CPU is shared across cores: 40 ms of process CPU over a 20 ms frame on 8 cores gives 40 /
      // 20 / 8 × 100 = 25%.
      double cpuPercent = cpuFrameMs / wallFrameMs / Math.Max(1, SystemInfo.processorCount) * 100;
      double totalCpuMs = (processTicks - cpuStartTicks) / 10000.0;
      int trafficStuckUnits = world.Entities.FindAll(e => e.Alive && !e.definition.Building && !e.definition.airborne && e.maxWaitTicks >= World.TrafficStuckThresholdTicks).Count;
      FrameTimingManager.CaptureFrameTimings();
      uint latest = FrameTimingManager.GetLatestTimings(1, frameTimings);
      // GPU time is reported as 0 with the flag false when no timing was returned or its value is
      // not positive.
      bool gpuFrameTimingAvailable = latest > 0 && frameTimings[0].gpuFrameTime > 0;
      double gpuMs = gpuFrameTimingAvailable ? frameTimings[0].gpuFrameTime : 0;
      // tick holds the render frame index, starting at 0; the world tick goes in simulation_tick.
      telemetry.WriteLine(JsonUtility.ToJson(new Telemetry {
        tick = frame++,
        simulation_tick = world.Tick,
        frame_ms = Time.unscaledDeltaTime * 1000d,
        wall_frame_ms = wallFrameMs,
        fps = 1000.0 / wallFrameMs,
        cpu_frame_ms = cpuFrameMs,
        cpu_percent = cpuPercent,
        memory_mb = Session.ProjectMemoryMb,
        available_memory_mb = Session.AvailableMemoryMb,
        process_cpu_ms = totalCpuMs,
        gpu_frame_ms = gpuMs,
        gpu_timing_available = gpuFrameTimingAvailable,
        path_requests = world.Nav.Requests,
        path_failures = world.Nav.Unreachable,
        movement_repaths = world.MovementRepaths,
        traffic_stuck_units = trafficStuckUnits,
        unit_count = world.Count(0) + world.Count(1)
      }));
      // The baselines move only after the row is written, so the next row measures just the next
      // frame.
      lastCpuSampleTicks = processTicks;
      lastWallSampleSeconds = wallSeconds;
      // lastCapture starts at 0. With an interval of 300 and 7 ticks per frame, captures fall at
      // tick 301 and then 602.
      if (scenario.capture_every_ticks > 0 && world.Tick - lastCapture >= scenario.capture_every_ticks && world.Tick < scenario.ticks && world.Winner < 0) { lastCapture = world.Tick; capturing = true; StartCoroutine(CaptureProgress()); }
      // The final snapshot and the completion event come first, then both streams close, so
      // telemetry stops at this frame.
      if (world.Tick >= scenario.ticks || world.Winner >= 0) {
        File.WriteAllText(Path.Combine(output, "state.json"), JsonUtility.ToJson(Capture(), true), new UTF8Encoding(false));
        events.WriteLine(JsonUtility.ToJson(new Ack { tick = world.Tick, type = "game_completed" }));
        events.Dispose(); events = null; telemetry.Dispose(); telemetry = null;
        // Functional-only runs without progress captures quit here, with no gameplay screenshot.
        if (scenario.functional_only && scenario.capture_every_ticks <= 0) { Application.Quit(); return; }
        capturing = true; StartCoroutine(CaptureFrame());
      }
      } catch (Exception exception) { Fail(exception); }
    }

    /// <summary>
    /// Waiting for end of frame makes the screenshot include this frame's rendering. capturing is
    /// cleared only after a successful write; on failure, failed stops Update. The texture is
    /// destroyed in every case.
    /// </summary>
    IEnumerator CaptureProgress() {
      yield return new WaitForEndOfFrame();
      Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
      try {
        File.WriteAllBytes(Path.Combine(output, "frames", "flight-" + Session.World.Tick + ".png"), image.EncodeToPNG());
        capturing = false;
      } catch (Exception exception) { Fail(exception); }
      finally { if (image != null) Destroy(image); }
    }

    /// <summary>
    /// Saves the menu screenshot, then starts the match and optionally opens the air command panel;
    /// Update resumes once capturing is cleared.
    /// </summary>
    IEnumerator CaptureMenu() {
      yield return new WaitForEndOfFrame();
      Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
      try {
        File.WriteAllBytes(Path.Combine(output, "frames", "main-menu.png"), image.EncodeToPNG());
        Session.StartMatch();
        if (scenario.air_panel) { Session.ShowCommands = true; Session.GetComponent<BattleHud>().AirCommands = true; }
        capturing = false;
      }
      catch (Exception exception) { Fail(exception); }
      finally { if (image != null) Destroy(image); }
    }

    /// <summary>
    /// Saves the final frame and checks it is not blank before marking the run complete. A
    /// near-uniform frame writes diagnostics and a direct camera render, then fails the run.
    /// </summary>
    IEnumerator CaptureFrame() {
      yield return new WaitForEndOfFrame();
      Texture2D image = null;
      try {
        image = ScreenCapture.CaptureScreenshotAsTexture();
        if (image == null) throw new IOException("Screenshot readback returned no image");
        File.WriteAllBytes(Path.Combine(output, "frames", "gameplay.png"), image.EncodeToPNG());
        // Samples about 4096 pixels at an even stride. Each colour goes into a bin keyed on the
        // top four bits of each channel, while the lowest and highest channel averages are
        // tracked. Pixel (200, 100, 50) falls in bin 12 × 256 + 6 × 16 + 3 = 3171 with brightness
        // 116.
        Color32[] colors = image.GetPixels32(); var distinct = new HashSet<int>(); int low = 255, high = 0;
        for (int index = 0; index < colors.Length; index += Math.Max(1, colors.Length / 4096)) { var color = colors[index]; distinct.Add((color.r >> 4) * 256 + (color.g >> 4) * 16 + (color.b >> 4)); int light = (color.r + color.g + color.b) / 3; low = Math.Min(low, light); high = Math.Max(high, light); }
        // The frame counts as blank when it shows fewer than 8 colour bins or less than 40 levels
        // between its darkest and brightest sample.
        if (distinct.Count < 8 || high - low < 40) {
          Camera cam = Session.View.Camera;
          File.WriteAllText(Path.Combine(output, "capture-diagnostics.txt"), "Cameras=" + Camera.allCamerasCount + " enabled=" + cam.enabled + " active=" + cam.gameObject.activeInHierarchy + " focused=" + Application.isFocused + " batch=" + Application.isBatchMode + " display=" + Display.main.active + " GUI=" + Session.GetComponent<BattleHud>().DrawCount + " position=" + cam.transform.position + " rect=" + cam.pixelRect + " splash=" + SplashScreen.isFinished + " models=" + Session.View.transform.childCount + " time=" + Time.realtimeSinceStartup);
          // Present_d3d11's fullscreen surface can intermittently read as uniform
          // on WARP; render the same Game camera to an isolated texture so the
          // acceptance record still distinguishes world pixels from command state.
          RenderTexture target = new RenderTexture(1440, 900, 24); cam.targetTexture = target; cam.Render();
          RenderTexture.active = target;
          Texture2D probe = new Texture2D(1440, 900, TextureFormat.RGB24, false); probe.ReadPixels(new Rect(0, 0, 1440, 900), 0, 0); probe.Apply();
          File.WriteAllBytes(Path.Combine(output, "frames", "camera-diagnostic.png"), probe.EncodeToPNG());
          // The camera and active render target are restored before the texture is released, so
          // later rendering goes to the screen again; the throw then routes through Fail.
          cam.targetTexture = null; RenderTexture.active = null; target.Release(); Destroy(target); Destroy(probe);
          throw new IOException("Captured frame is blank or near-uniform");
        }
        File.WriteAllBytes(Path.Combine(output, "frames", "gameplay.png"), image.EncodeToPNG());
        // The JSON is assembled by string concatenation from the bin count and brightness range.
        File.WriteAllText(Path.Combine(output, "visual-check.json"), "{\"nonblank\":true,\"sampled_color_bins\":" + distinct.Count + ",\"luminance_range\":" + (high - low) + "}");
        // Setting finishFrame lets Update quit eight frames later; the log line marks a completed
        // run together with its output path.
        finishFrame = Time.frameCount; capturing = false; Debug.Log("HARNESS_GAME_COMPLETED " + output);
      } catch (Exception exception) { Fail(exception); }
      finally { if (image != null) Destroy(image); }
    }

    /// <summary>
    /// Walks every live entity once to build per-entity rows and the stuck, tank, visibility and
    /// moved counters, then packs them with world, team and benchmark counters into one snapshot.
    /// </summary>
    Snapshot Capture() {
      var world = Session.World; var player = world.Teams[0];
      var entities = new List<EntityState>();
      int playerBuildings = 0, visibleEnemies = 0, unseenEnemies = 0, maxWait = 0, stuck = 0, playerStuck = 0, enemyStuck = 0, movedUnits = 0, playerTanks = 0, enemyTanks = 0;
      foreach (Entity entity in world.Entities) if (entity.Alive) {
        Point path0 = entity.path.Count > 0 ? entity.path[0] : entity.position;
        // Only 70v70 scenarios count moved units: units whose start position was recorded and that
        // now stand more than 1 unit from it.
        if (tankCombat70v70 != null && tankCombat70v70.InitialPositions.TryGetValue(entity.id, out Point startPosition) && Point.Distance(startPosition, entity.position) > 1) movedUnits++;
        // Rangers of each team are reported as tanks.
        if (entity.definition.id == "ranger") { if (entity.team == 0) playerTanks++; else enemyTanks++; }
        float distanceToDestination = Point.Distance(entity.position, entity.destination);
        // reached_destination means within 2 units; path0 falls back to the current position when
        // the path is empty.
        entities.Add(new EntityState { id = entity.id, team = entity.team, hp = entity.hp, max_wait_ticks = entity.maxWaitTicks, kind = entity.definition.id, order = entity.order, x = entity.position.x, z = entity.position.z, destination_x = entity.destination.x, destination_z = entity.destination.z, distance_to_destination = distanceToDestination, reached_destination = distanceToDestination <= 2, path0_x = path0.x, path0_z = path0.z, path_index = entity.pathIndex, path_count = entity.path.Count, wait_ticks = entity.waitTicks, moving = entity.moving, fuel = entity.fuel, height = entity.height, ammo = entity.ammo, pad = entity.pad, flight = entity.flight });
        if (!entity.definition.Building && !entity.definition.airborne) {
          int wait = entity.maxWaitTicks; maxWait = Math.Max(maxWait, wait);
          // Stuck counts cover live ground units whose longest wait reached
          // World.TrafficStuckThresholdTicks.
          if (wait >= World.TrafficStuckThresholdTicks) { stuck++; if (entity.team == 0) playerStuck++; else enemyStuck++; }
        }
        if (entity.team == 0 && entity.definition.Building) playerBuildings++;
        // Every live team 1 entity, buildings included, is counted as either visible or unseen
        // from team 0.
        if (entity.team == 1) { if (world.CanSee(0, entity.position)) visibleEnemies++; else unseenEnemies++; }
      }
      Entity playerHq = world.Building(0, "hq");
      // Counts buildings of other teams that team 0 knows about but cannot currently see; this
      // loop does not check Alive.
      int remembered = 0; foreach (Entity entity in world.Entities) if (entity.team != 0 && entity.definition.Building && world.IsKnown(0, entity) && !world.CanSee(0, entity.position)) remembered++;
      // Each economy_conserved flag holds when credits equal starting credits plus gathered minus
      // spent for that team.
      return new Snapshot { enemy_credits = world.Teams[1].credits, enemy_gathered = world.Teams[1].gathered, enemy_spent = world.Teams[1].spent, enemy_produced = world.Teams[1].produced, enemy_constructed = world.Teams[1].constructed, enemy_tier = world.Teams[1].tier, enemy_economy_conserved = world.Teams[1].credits == world.EnemyStartingCredits + world.Teams[1].gathered - world.Teams[1].spent, ai_defenses = world.AIDefenses, ai_retreats = world.AIRetreats, ai_plan = world.AIPlan, remembered_enemy_buildings = remembered, mission_one = world.MissionOne, missiles_launched = world.MissilesLaunched, bombs_dropped = world.BombsDropped, aircraft_landings = world.AircraftLandings, refuel_cycles = world.RefuelCycles, scenario = scenario.name, tick = world.Tick, winner = world.Winner, unit_count = world.Count(0) + world.Count(1), player_units = world.Count(0) - playerBuildings, enemy_units = world.Count(1), player_tanks = playerTanks, enemy_tanks = enemyTanks, player_buildings = playerBuildings, credits = player.credits, gathered = player.gathered, spent = player.spent, produced = player.produced, constructed = player.constructed, tier = player.tier, kills = player.kills, path_requests = world.Nav.Requests, path_failures = world.Nav.Unreachable, collision_violations = world.CollisionViolations, first_collision_tick = world.FirstCollisionTick, first_collision_a = world.FirstCollisionA, first_collision_b = world.FirstCollisionB, damage_dealt = world.DamageDealt, shots_fired = world.ShotsFired, moved_units = movedUnits, waves = world.Waves, commands_accepted = world.Accepted, commands_rejected = world.Rejected, economy_conserved = player.credits == world.StartingCredits + player.gathered - player.spent, enemy_hidden_initially = initialHidden, visible_enemies = visibleEnemies, unseen_enemies = unseenEnemies, max_ground_wait_ticks = maxWait, traffic_stuck_units = stuck, player_traffic_stuck_units = playerStuck, enemy_traffic_stuck_units = enemyStuck, movement_candidate_checks = world.MovementCandidateChecks, movement_broadphase_candidates = world.MovementBroadPhaseCandidates, movement_full_scan_candidates = world.MovementFullScanCandidates, direct_path_shortcuts = world.DirectPathShortcuts, movement_repaths = world.MovementRepaths, traffic_density_samples = world.TrafficDensitySamples, movement_slot_assignments = world.MovementSlotAssignments, movement_slot_conflicts = world.MovementSlotConflicts, movement_slot_plans = world.MovementSlotPlans, random_orders_issued = randomGroundBenchmark == null ? 0 : randomGroundBenchmark.OrdersIssued, random_order_rejections = randomGroundBenchmark == null ? 0 : randomGroundBenchmark.OrderRejections, random_targets_reached = randomGroundBenchmark == null ? 0 : randomGroundBenchmark.TargetsReached, corner_orders_issued = randomGroundBenchmark == null ? 0 : randomGroundBenchmark.CornerOrdersIssued, corner_targets_reached = randomGroundBenchmark == null ? 0 : randomGroundBenchmark.CornerTargetsReached, random_average_distance = randomGroundBenchmark == null ? 0 : randomGroundBenchmark.AverageDistanceToAssignedTarget(), slot_orders_issued = slotMovementBenchmark == null ? 0 : slotMovementBenchmark.OrdersIssued, slot_order_rejections = slotMovementBenchmark == null ? 0 : slotMovementBenchmark.OrderRejections, slot_targets_issued = slotMovementBenchmark == null ? 0 : slotMovementBenchmark.TargetsIssued, slot_targets_reached = slotMovementBenchmark == null ? 0 : slotMovementBenchmark.TargetsReached, slot_slots_reached = slotMovementBenchmark == null ? 0 : slotMovementBenchmark.SlotsReached, player_hq_hp = playerHq == null ? 0 : playerHq.hp, entities = entities.ToArray() };
    }

    /// <summary>
    /// Setting failed first stops Update on the next frame; the writers are disposed, and the
    /// process exits with code 1.
    /// </summary>
    void Fail(Exception exception) { failed = true; Debug.LogException(exception); if (events != null) events.Dispose(); if (telemetry != null) telemetry.Dispose(); Application.Quit(1); }
    /// <summary>
    /// Closes any stream still open when the object is destroyed before the run completes.
    /// </summary>
    void OnDestroy() { if (events != null) events.Dispose(); if (telemetry != null) telemetry.Dispose(); }
  }
}
