/*
 * Runs a two-faction real-time strategy match in fixed ticks of Step seconds: terrain, buildings,
 * ground units, aircraft, projectiles, fog of war, the economy and a built-in opponent for team 1
 * all live in this one class. Update is the per-tick driver. It clears events, accrues income and
 * snapshots previous positions, rebuilds the spatial grid, advances projectiles, refreshes vision
 * every fifth tick and runs the AI every twentieth tick. It then walks each entity through
 * construction, repair, production, flight or ground combat and movement, and ends by counting
 * overlaps. Player and AI commands both enter through Apply, which validates them and rewrites
 * entity orders; the AI builds Order objects and sends them through AIOrder as team 1. Shared
 * state includes the Entities list that Get scans linearly, the unit grid rebuilt at the start of
 * each tick, and one scratch list that every neighbour query overwrites. Fog arrays and remembered
 * enemy buildings decide what each side may target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ember.Simulation
{
    public sealed class World
    {
        /// <summary>
        /// Blast reach is measured from the shell's aim point to a unit's surface, not its centre.
        /// AIFormationPoint also uses this value as the inner radius of its spiral, so formation
        /// slots start just outside one artillery blast.
        /// </summary>
        public const float ArtilleryBlastRadius = 3.2f;

        /// <summary>
        /// With this value of 2, UpdateAircraft fires the first missile at once and the second
        /// HelicopterSalvoInterval seconds later, then applies a fixed 2-second cooldown. The salvo
        /// branches there handle exactly two missiles.
        /// </summary>
        const int HelicopterMissilesPerSalvo = 2;
        const float HelicopterSalvoInterval = .2f;
        /// <summary>
        /// These arcs are half-angles compared against the absolute wrapped bearing error. PI/3.6
        /// allows a helicopter to fire at a target up to 50 degrees either side of its heading;
        /// PI/3 gives fighters and spectres 60 degrees.
        /// </summary>
        const float HelicopterFiringArcRadians = MathF.PI / 3.6f;
        const float FighterFiringArcRadians = MathF.PI / 3f;
        /// <summary>
        /// A helicopter's standoff radius is max(2.5, range * 0.85). Inside it, the helicopter
        /// stops closing and only turns to face the target.
        /// </summary>
        const float HelicopterAttackStandoffFactor = .85f;
        /// <summary>
        /// A flying fixed-wing aircraft whose fuel falls to 30% of fuelCapacity or lower leaves
        /// combat and turns to "returning". With no airfield it turns to "emergency".
        /// </summary>
        const float FixedWingReturnFuelFraction = .3f;
        /// <summary>
        /// These are counters for statistics only. Each bomb and missile projectile adds one, each
        /// completed touchdown adds one, and each rearm on the pad adds one to RefuelCycles.
        /// </summary>
        public int MissilesLaunched, BombsDropped, AircraftLandings, RefuelCycles;
        /// <summary>
        /// This is the height of an aircraft parked on a pad and the floor for landing descent.
        /// BodyRadius shrinks fixed-wing bodies to 55% at this height, so parked aircraft fit
        /// beside each other on one airfield.
        /// </summary>
        public const float AirfieldDeckHeight = .85f;
        /// <summary>
        /// MovementMargin uses this edge margin for aircraft in the "flying" or "emergency" state,
        /// in place of the radius-based margin that ground units and landing aircraft use.
        /// </summary>
        public const float AirTrafficMargin = 3f;
        public const float AirTrafficRecoveryDepth = 6f;
        /// <summary>
        /// aiStage is where the current AI wave gathers. aiWaveObjective is the player building
        /// that the wave finally attack-moves on. AITactics switches a member's goal from the stage
        /// to the objective once it is within 10 of the stage or 180 ticks after the wave started.
        /// </summary>
        Point aiStage, aiWaveObjective;
        public int AIDefenses, AIRetreats;
        public readonly List<Projectile> Projectiles = new();
        int nextProjectile = 1;
        /// <summary>
        /// This holds the ids of AI units committed to the current wave. AITactics drops ids whose
        /// entity is gone, and it only forms a crisis counterattack while this set is empty.
        /// </summary>
        readonly HashSet<int> aiAssault = new();
        /// <summary>
        /// PruneDeadEntities adds the definition id of every team 1 building it removes. AIEconomy
        /// checks this set for "foundry" so that a lost tank factory is rebuilt before other
        /// projects.
        /// </summary>
        readonly HashSet<string> aiLostBuildings = new();
        /// <summary>
        /// This maps a retreating AI unit's id to the tick until which AITactics leaves it alone.
        /// The entry is Tick + 150 when a retreat is ordered.
        /// </summary>
        readonly Dictionary<int, int> aiRetreatUntil = new();
        /// <summary>
        /// nextAssault is the earliest tick for the next planned wave. aiWaveStarted starts at
        /// -10000 so that the 180-tick staging timeout already counts as expired. aiAircraftCycle
        /// is the round-robin counter that picks the next aircraft type in mission one.
        /// </summary>
        int nextAssault = 180, aiWaveStarted = -10000, aiAircraftCycle;
        public string AIPlan = "Develop economy";
        /// <summary>
        /// These three fields remember the last team 0 move: its tick, its target point and its
        /// selected ids. Apply treats a second move within RepeatedMoveWindowTicks, within
        /// RepeatedMoveTolerance of the anchor and with the same selection as an emergency retreat.
        /// The -1000 start makes the first move never match.
        /// </summary>
        int lastPlayerMoveTick = -1000;
        Point lastPlayerMoveAnchor;
        int[] lastPlayerMoveSelection = Array.Empty<int>();
        /// <summary>
        /// This is true only when both the missionOne and populate constructor arguments were true.
        /// It selects the scripted start, the mission-one AI economy, larger quorums and different
        /// income multipliers.
        /// </summary>
        public readonly bool MissionOne;
        /// <summary>
        /// These are test and diagnostic switches. The ones read in this class replace normal
        /// fighter flight with scripted patterns (grouped, direct orbit, steering only, straight
        /// flight, direct straight line) or let flying aircraft skip the bounds check in CanTravel.
        /// </summary>
        public bool RevealMap, UseDirectGroundShortcut, UseTrafficAwareCost, GroupedAirTest = false, DirectOrbitTest = false, SteeringOnlyTest = false,
            StraightFlightTest = false, DirectStraightLineTest = false, SkipCanTravelTest = false, CubeAircraftVisualTest = false, WideSpacingGroundTest,
            SkipAircraftTransformTest, ThrottleAircraftTransformTest, SkipAircraftModelsTest, SkipFogTest, FreezeAircraftSimulationTest,
            HideAircraftStatusBarsTest, StressPresentationTest;
        /// <summary>
        /// UseSpatialMovementQueries makes collision and corridor checks read the unit grid rather
        /// than scanning every entity. The other switches move reveal, target scanning or ground
        /// movement onto worker threads, or into the flat bucket layout.
        /// </summary>
        public bool UseSpatialMovementQueries = true, UseParallelRevealTest, UseAsyncRevealTest, UseParallelTargetScanTest, ForceTargetScanTest,
            UseParallelMovementTest, UseFlatMovementGridTest;
        /// <summary>
        /// A value of 0 lets Parallel.For choose its own degree of parallelism. A positive value
        /// caps the workers used by the target scan or the movement proposals.
        /// </summary>
        public int TargetScanWorkerCount, MovementWorkerCount;
        public GroundMovementMode CurrentGroundMovementMode = GroundMovementMode.Spatial;
        /// <summary>
        /// Nav is the ground navigation grid; Initialize writes terrain into it and Structure
        /// stamps buildings into it. airNav is a separate instance that none of this class's writes
        /// touch, and NavigationFor hands it to every airborne entity.
        /// </summary>
        public readonly Navigation Nav = new();
        readonly Navigation airNav = new();
        public readonly Catalog Catalog;
        public readonly List<Entity> Entities = new();
        /// <summary>
        /// The grid has 18 x 18 cells of 8 world units, covering 0..144 on each axis. The motion
        /// pad of 1 widens every query, because units keep moving after the grid is built from
        /// their positions at the start of the tick.
        /// </summary>
        const float UnitGridCellSize = 8f, UnitGridMotionPad = 1f;
        const int UnitGridDimension = 18;
        /// <summary>
        /// This array holds 324 buckets, which is UnitGridDimension squared, indexed z * 18 + x.
        /// Each list is allocated once in the constructor and only cleared and refilled afterwards.
        /// </summary>
        readonly List<Entity>[] unitGrid = new List<Entity>[324];
        /// <summary>
        /// Every NearbyEntities and NearbyEntitiesAlongSegment call returns this same list after
        /// clearing it. A caller must finish iterating before it issues another neighbour query, or
        /// its results are overwritten.
        /// </summary>
        readonly List<Entity> nearbyScratch = new(64);
        /// <summary>
        /// This stays false until the first RebuildUnitGrid inside Update. Until then neighbour
        /// queries return the whole Entities list, so spawns made during Initialize still see every
        /// entity.
        /// </summary>
        bool unitGridReady;
        /// <summary>
        /// This is the background vision computation started by the asynchronous Reveal mode. It is
        /// null when no computation is in flight.
        /// </summary>
        Task<RevealResult> pendingReveal;
        public readonly List<Point> Trees = new();
        public readonly List<Ore> Ores = new();
        public readonly List<SimEvent> Events = new();
        /// <summary>
        /// Index 1 is the faction the built-in AI controls (AIOrder forces team 1). Index 0 is the
        /// faction whose move repeats are tracked and whose vision feeds Explored.
        /// </summary>
        public readonly Faction[] Teams = { new(), new() };
        /// <summary>
        /// There is one row-major visibility mask per team, indexed cell z * Navigation.Size + cell
        /// x. ApplyReveal overwrites it wholesale with each new reveal result.
        /// </summary>
        public readonly bool[][] Visible = { new bool[Navigation.Size * Navigation.Size], new bool[Navigation.Size * Navigation.Size] };
        readonly HashSet<int>[] knownBuildings = { new(), new() };   // remembered enemy structures (buildings persist in fog)
        /// <summary>
        /// Only team 0 vision marks cells here, and cells are never unmarked. RevealMap marks every
        /// cell.
        /// </summary>
        public readonly bool[] Explored = new bool[Navigation.Size * Navigation.Size];
        /// <summary>
        /// Winner stays -1 while the match runs and becomes the killing team when an "hq" is
        /// destroyed. Update stops advancing, and Apply denies commands, once it is set.
        /// </summary>
        public int Tick, Winner = -1, Accepted, Rejected, DamageDealt, ShotsFired, CollisionViolations, Waves;
        /// <summary>
        /// These record the tick and the entity ids of the first overlap or blocked-terrain
        /// violation found by the end-of-tick check. FirstCollisionB is 0 when the violation was a
        /// unit inside blocked terrain.
        /// </summary>
        public int FirstCollisionTick = -1, FirstCollisionA, FirstCollisionB;
        /// <summary>
        /// These are profiling counters incremented by the movement queries, path planning and slot
        /// planning below; nothing in the simulation reads them back.
        /// </summary>
        public long MovementCandidateChecks, MovementBroadPhaseCandidates, MovementFullScanCandidates,
            DirectPathShortcuts, MovementRepaths, TrafficDensitySamples,
            MovementSlotAssignments, MovementSlotConflicts, MovementSlotPlans;
        public const string ResearchWeapons = "weapons", ResearchHeavyArmor = "heavy_armor", ResearchAviation = "aviation";
        /// <summary>
        /// This is part of every placement cache key. InvalidatePlacementTopologyCache bumps it
        /// whenever a structure is stamped or removed, so no key from before the change can match
        /// again.
        /// </summary>
        int placementCacheGeneration;
        public bool AI = true;
        public string LastMessage = "Establish a Tank Factory or Missile Factory. Secure the basin.";
        /// <summary>
        /// nextId hands out entity ids sequentially. Initialize overrides it twice so that the
        /// starting entities get fixed ids. nextMovementPlanId tags each group slot plan so that
        /// members can recognise each other.
        /// </summary>
        int nextId = 1, nextMovementPlanId = 1;
        /// <summary>
        /// This is the length of one tick in seconds. Update always passes it as dt, and tick
        /// counts convert to seconds by multiplying with it, so 100 ticks are 10 seconds.
        /// </summary>
        public const float Step = .1f;
        /// <summary>
        /// Count(team) counts every alive entity of a team, buildings included, so structures use
        /// up the 70-entity population as well. MaxResourceHubs limits hubs, counting ones still
        /// under construction.
        /// </summary>
        public const int MaxPopulation = 70, MaxResourceHubs = 7;
        /// <summary>
        /// MaxTrafficBodyRadius pads broad-phase queries so that the largest bodies are still
        /// found. It is also the height gap that separates air layers in SameLayer, and the height
        /// range over which BodyRadius grows. The slot constants set the default spacing of group
        /// slots and the gap kept from other plans' slots.
        /// </summary>
        const float MaxTrafficBodyRadius = 2.5f, MovementSlotSpacing = 3.1f, MovementSlotClearance = .18f;
        /// <summary>
        /// A planned unit settles in place once it has gone 15 ticks without progress and also made
        /// 5 repath attempts.
        /// </summary>
        const int MovementSettleNoProgressTicks = 15, MovementSettleRepathAttempts = 5;
        /// <summary>
        /// Structures may start repairing only 100 ticks (10 seconds) after the last damage, per
        /// RepairReady.
        /// </summary>
        public const int RepairDelayTicks = 100;
        /// <summary>
        /// After being hit, a unit treats its attacker as a reactive contact for 80 ticks (8
        /// seconds). During that time it may target the attacker even when fog hides it.
        /// </summary>
        const int ReactiveAggroMemoryTicks = 80;
        /// <summary>
        /// This is 6 degrees in radians. A missile launcher restarts its aim cycle only when the
        /// bearing to its target moves more than this since aiming began.
        /// </summary>
        const float LauncherAimResetRadians = .10471976f;
        /// <summary>
        /// BuildingClearance is the extra gap CanPlace demands between structure footprints.
        /// FactoryExitClearance keeps new structures this far, plus their radius, from a factory's
        /// exit point.
        /// </summary>
        public const float BuildingClearance = 1.25f, FactoryExitClearance = 3.5f;
        /// <summary>
        /// AITactics resends a wave member as a forced move when its waitTicks reach 50, meaning it
        /// has been blocked for 5 seconds.
        /// </summary>
        public const int TrafficStuckThresholdTicks = 50;
        /// <summary>
        /// Team 0 starts with 10000 credits in mission one and 5000 otherwise; team 1 always starts
        /// with 1600.
        /// </summary>
        public int StartingCredits => MissionOne ? 10000 : 5000;
        public int EnemyStartingCredits => 1600;
        /// <summary>
        /// PruneDeadEntities runs every 50 ticks, so dead entities stay in the list, and Get skips
        /// them, for up to 5 seconds.
        /// </summary>
        const int DeadEntityCleanupIntervalTicks = 50;
        /// <summary>
        /// These multiply team 1 income while AI is on. Mission one uses a flat x5. A standard
        /// battle uses x3 before 300 seconds, x4 before 900 seconds and x5 afterwards.
        /// </summary>
        const float MissionOneAiIncomeMultiplier = 5f;
        const float StandardBattleEarlyAiIncomeMultiplier = 3f;
        const float StandardBattleMidAiIncomeMultiplier = 4f;
        const float StandardBattleLateAiIncomeMultiplier = 5f;
        const float StandardBattleEarlyIncomeSeconds = 300f;
        const float StandardBattleMidIncomeSeconds = 900f;
        /// <summary>
        /// A repeat move counts as an emergency retreat when its point is within 3 units of the
        /// previous one and arrives within 15 ticks (1.5 seconds).
        /// </summary>
        const float RepeatedMoveTolerance = 3f;
        const int RepeatedMoveWindowTicks = 15;
        /// <summary>
        /// This maps a key of generation, team, type and rounded position to the topology check's
        /// result. An empty string means the site passed; any other string is the rejection reason.
        /// </summary>
        readonly Dictionary<string, string> placementTopologyCache = new();
        int placementCacheTick = -1, placementCacheEntityCount = -1;

        /// <summary>
        /// With populate false the world stays empty: there is no terrain, no entities and no
        /// credits, and MissionOne is forced off. The grid buckets are still allocated, so
        /// neighbour queries work on whatever is spawned later.
        /// </summary>
        public World(Catalog catalog, bool populate = true, bool missionOne = false)
        {
            Catalog = catalog;
            MissionOne = missionOne && populate;
            for (int i = 0; i < unitGrid.Length; i++) unitGrid[i] = new List<Entity>(8);
            if (populate)
            {
                // Initialize runs first, so mission one adds its base on top of the standard map,
                // HQs and forests.
                Initialize();
                if (MissionOne) InitializeMissionOne();
            }
        }

        /// <summary>
        /// Carves the fixed terrain walls, spawns the two HQs and two starting rangers, scatters
        /// forests onto the remaining open ground, sets starting credits and computes the first
        /// vision.
        /// </summary>
        void Initialize()
        {
            // Central ridge with three passes.
            for (int z = 6; z < 66; z++)
                for (int x = 33; x < 38; x++)
                {
                    // The ridge is five cells wide (x 33..37) from z 6 to 65. It stays open where
                    // z is 20..28, 33..38 or 44..53, which gives the three passes.
                    bool wall = (z < 20 || z > 28) && (z < 44 || z > 53) && (z <= 32 || z >= 39);
                    // Terrain is row-major with z * Navigation.Size + x, and true marks a blocked
                    // cell.
                    if (wall) Nav.Terrain[z * Navigation.Size + x] = true;
                }
            for (int z = 40; z < 46; z++) for (int x = 10; x < 16; x++) Nav.Terrain[z * Navigation.Size + x] = true;
            for (int z = 25; z < 31; z++) for (int x = 55; x < 62; x++) Nav.Terrain[z * Navigation.Size + x] = true;
            // This wall is six cells wide (x 69..74) from z 18 to 127, with gaps at z 42..58 and
            // 84..100.
            for (int z = 18; z < 128; z++)
                for (int x = 69; x < 75; x++)
                    if ((z < 42 || z > 58) && (z < 84 || z > 100)) Nav.Terrain[z * Navigation.Size + x] = true;
            // This horizontal wall (z 77..81, x 44..125) is open at x 60..78 and 100..116.
            for (int z = 77; z < 82; z++)
                for (int x = 44; x < 126; x++)
                    if ((x < 60 || x > 78) && (x < 100 || x > 116)) Nav.Terrain[z * Navigation.Size + x] = true;
            for (int z = 104; z < 112; z++) for (int x = 28; x < 36; x++) Nav.Terrain[z * Navigation.Size + x] = true;
            for (int z = 36; z < 44; z++) for (int x = 108; x < 117; x++) Nav.Terrain[z * Navigation.Size + x] = true;

            // Fixed ids result: the team 0 hq gets id 1, the rangers get 4 and 5, the team 1 hq
            // gets 6, and every later spawn starts at 10. ComputeTargetScan relies on id 1 when it
            // gives its hq bonus.
            Spawn("hq", 0, new(14.5f, 14.5f));
            nextId = 4;
            Spawn("ranger", 0, new(19.5f, 20.5f));
            Spawn("ranger", 0, new(22.5f, 20.5f));
            Spawn("hq", 1, new(129.5f, 129.5f));
            nextId = 10;

            Point home = new(14.5f, 14.5f);
            // These are the forest centres. Each centre grows up to 21 trees on a 2.5-unit
            // lattice.
            Point[] forests = { new(6, 34), new(44, 10), new(17, 57), new(50, 48), new(86, 23), new(98, 67),
                new(44, 116), new(110, 111), new(135, 71) };
            foreach (Point centre in forests)
                for (int dz = -2; dz <= 2; dz++)
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        // The 5 x 5 lattice keeps offsets with dx^2 + dz^2 <= 6, which drops only
                        // the four (+-2, +-2) corners, whose sum is 8.
                        if (dx * dx + dz * dz > 6) continue;
                        // The jitter comes from sin and cos of the lattice offsets and the centre,
                        // so it is bounded by 0.45 and identical on every run.
                        Point tree = new(centre.x + dx * 2.5f + .5f + (float)Math.Sin(dx * 13 + dz * 7 + centre.x) * .45f,
                            centre.z + dz * 2.5f + .5f + (float)Math.Cos(dx * 7 + dz * 11 + centre.z) * .45f);
                        // In mission one no tree may stand within 34 units of the player's home,
                        // which keeps the pre-built base clear.
                        if (MissionOne && Point.Distance(tree, home) < 34) continue;
                        bool open = Nav.Open(tree);
                        // A tree is skipped when it is within 6 of any ore or within radius + 5 of
                        // any entity already spawned.
                        foreach (Ore ore in Ores) if (Point.Distance(tree, ore.position) < 6) open = false;
                        foreach (Entity e in Entities) if (Point.Distance(tree, e.position) < e.definition.radius + 5) open = false;
                        if (!open) continue;
                        Trees.Add(tree);
                        // Each accepted tree blocks the terrain cell under it, so ground paths
                        // route around forests.
                        Nav.Terrain[Navigation.Cell(tree.z) * Navigation.Size + Navigation.Cell(tree.x)] = true;
                    }
            Teams[0].credits = StartingCredits;
            Teams[1].credits = EnemyStartingCredits;
            // Tick is still 0 here, so Reveal runs synchronously even in the asynchronous test
            // mode.
            Reveal();
        }

        /// <summary>
        /// Gives team 0 every research and a complete pre-built base with an army, then parks 20
        /// fighters on the airfields so they can launch on their first order.
        /// </summary>
        void InitializeMissionOne()
        {
            Teams[0].credits = StartingCredits;
            Teams[0].tier = 1;
            Teams[0].weaponsTech = true;
            Teams[0].heavyArmorTech = true;
            Teams[0].aviationTech = true;
            AI = true;
            Teams[1].credits = EnemyStartingCredits;
            // If team 1 has a foundry at this point, it is dropped to hp 0 and its footprint is
            // removed from the navigation grid.
            Entity enemyFoundry = Building(1, "foundry");
            if (enemyFoundry != null)
            {
                enemyFoundry.hp = 0;
                Nav.Structure(enemyFoundry, -1);
            }
            string[] kinds = { "airfield", "aircraft_factory", "foundry", "relay" };
            Point[] sites = { new(23.5f, 14.5f), new(17.5f, 25.5f), new(26.5f, 23.5f), new(8.5f, 13.5f) };
            for (int i = 0; i < kinds.Length; i++) Spawn(kinds[i], 0, sites[i]);
            Spawn("construction_yard", 0, new(20.5f, 31.5f));
            Point[] airfields = { new(5.5f, 5.5f), new(24.5f, 5.5f), new(42.5f, 23.5f), new(50.5f, 23.5f), new(50.5f, 35.5f) };
            foreach (Point p in airfields) Spawn("airfield", 0, p);
            Point[] hubs = { new(9.5f, 18.5f), new(6.5f, 25.5f), new(14.5f, 5.5f), new(44.5f, 7.5f), new(54.5f, 15.5f), new(42.5f, 43.5f) };
            foreach (Point p in hubs) Spawn("resource_hub", 0, p);
            Point[] aircraftFactories = { new(42.5f, 13.5f) };
            foreach (Point p in aircraftFactories) Spawn("aircraft_factory", 0, p);
            Spawn("construction_yard", 1, new(118.5f, 137.5f));
            Spawn("relay", 1, new(118.5f, 128.5f));
            Spawn("turret", 1, new(137.5f, 129.5f));
            Spawn("turret", 1, new(129.5f, 119.5f));
            // The four rangers stand in a 2 x 2 block with 4-unit spacing; i % 2 picks the column
            // and i / 2 picks the row.
            for (int i = 0; i < 4; i++) Spawn("ranger", 0, new(19.5f + i % 2 * 4, 31.5f + i / 2 * 4));
            Spawn("bulwark", 0, new(27.5f, 35.5f));
            Spawn("bulwark", 0, new(31.5f, 35.5f));
            // The fifteen missile trucks stand in 5 columns by 3 rows spaced 3.1 apart, for
            // example i = 7 lands at column 2, row 1.
            for (int i = 0; i < 15; i++) Spawn("missile_truck", 0, new(6.5f + i % 5 * 3.1f, 38.5f + i / 5 * 3.1f));
            Spawn("helicopter", 0, new(11.5f, 28.5f));
            Spawn("helicopter", 0, new(10.5f, 33.5f));
            var fields = new List<Entity>();
            // This collects team 0's Ready airfields in Entities order. Spawn gives these
            // airfields no build timer, because the building flag is left false.
            foreach (Entity e in Entities) if (e.team == 0 && e.Ready && e.definition.id == "airfield") fields.Add(e);
            for (int i = 0; i < 20; i++)
            {
                // Fighters are dealt round-robin across the collected airfields. With six fields,
                // i = 19 goes to field 1 on pad 3, so every pad index stays within 0..3.
                Entity field = fields[i % fields.Count];
                int pad = i / fields.Count;
                // Spawn first finds a free point near the field. The next statement overwrites
                // every position field with the exact pad position, so the fighter sits on its
                // stand.
                Entity fighter = Spawn("fighter", 0, field.position);
                fighter.position = fighter.previousPosition = fighter.destination = fighter.orderDestination
                    = fighter.patrolCenter = PadPosition(field, pad);
                // At the deck height the parked aircraft use the small
                // ground-level body radius.
                fighter.height = fighter.previousHeight = AirfieldDeckHeight;
                fighter.homeAirfield = field.id;
                fighter.pad = pad;
                fighter.flight = "parked";
                // serviceClock already equals the 5-second service time. A parked fighter
                // therefore passes the service gate in UpdateAircraft on the next tick and can
                // take off as soon as it has a move or attack order.
                fighter.serviceClock = 5;
            }
            Reveal();
        }

        /// <summary>
        /// Creates an entity from its catalog definition with full hp, fuel and ammunition. The
        /// building flag only starts a construction timer. Whether the entity is a structure comes
        /// from definition.Building: structures are stamped into Nav where requested, while units
        /// are moved to the nearest free spawn point and an exception is thrown when none exists.
        /// </summary>
        public Entity Spawn(string type, int team, Point position, bool building = false)
        {
            Definition definition = Catalog.Get(type);
            var e = new Entity
            {
                id = nextId++, team = team, definition = definition, hp = definition.hp, position = position,
                previousPosition = position, destination = position, orderDestination = position,
                height = definition.altitude, previousHeight = definition.altitude,
                buildRemaining = building ? definition.duration : 0
            };
            if (!definition.Building)
            {
                // Units search their own navigation layer for the closest point where SpawnSpace
                // holds, that is, the point must fit and must be clear of other units' recent
                // motion.
                position = NavigationFor(e).Nearest(position, q => SpawnSpace(e, q));
                // The chosen point is checked again, and a point that is not open or not
                // spawn-clear aborts the spawn with an exception.
                if (!NavigationFor(e).Open(position) || !SpawnSpace(e, position))
                    throw new InvalidOperationException("No free unit spawn site.");
                e.position = e.previousPosition = e.destination = e.orderDestination = position;
            }
            e.height = e.previousHeight = definition.altitude;
            e.fuel = definition.fuelCapacity;
            e.ammo = definition.ammunition;
            // The patrol centre takes the adjusted spawn point, so an aircraft without orders
            // orbits where it actually appeared.
            e.patrolCenter = position;
            Entities.Add(e);
            // Once the grid exists, the entity joins its bucket at once, so later queries in the
            // same tick can see it.
            if (unitGridReady) AddToUnitGrid(e);
            // A fixed-wing aircraft spawned while its team owns an airfield starts as "returning",
            // so UpdateAircraft reserves a pad and lands it.
            if (definition.fixedWing && Building(team, "airfield") != null) e.flight = "returning";
            if (definition.Building)
            {
                // Structures add their footprint to Nav and invalidate the placement cache,
                // because the terrain topology has changed.
                Nav.Structure(e, 1);
                InvalidatePlacementTopologyCache();
            }
            return e;
        }

        /// <summary>
        /// This converts a coordinate to a grid column or row, clamped to 0..17. For example x = 20
        /// gives 2, x = -3 gives 0 and x = 150 gives 17.
        /// </summary>
        static int UnitGridCell(float value)
            => Math.Max(0, Math.Min(UnitGridDimension - 1, (int)Math.Floor(value / UnitGridCellSize)));
        int UnitGridIndex(int x, int z) => z * UnitGridDimension + x;
        /// <summary>
        /// Entities are bucketed by their position when this is called. One that moves afterwards
        /// stays in its old bucket until the next rebuild.
        /// </summary>
        void AddToUnitGrid(Entity e)
            => unitGrid[UnitGridIndex(UnitGridCell(e.position.x), UnitGridCell(e.position.z))].Add(e);
        /// <summary>
        /// Only alive entities are bucketed, so neighbour queries after a rebuild never return
        /// entities that died before it.
        /// </summary>
        void RebuildUnitGrid()
        {
            for (int i = 0; i < unitGrid.Length; i++) unitGrid[i].Clear();
            foreach (Entity e in Entities) if (e.Alive) AddToUnitGrid(e);
            unitGridReady = true;
        }
        /// <summary>
        /// Returns everything in the grid cells covering a square of side 2 * (radius + 1) around
        /// center. This is a superset, and callers still apply their own distance test. For example
        /// center (20, 20) and radius 3 pad to 4 and read cells x 2..3 and z 2..3. The result is
        /// the shared scratch list, or the full Entities list before the first rebuild.
        /// </summary>
        List<Entity> NearbyEntities(Point center, float radius)
        {
            if (!unitGridReady) return Entities;
            nearbyScratch.Clear();
            radius += UnitGridMotionPad;
            int minX = Math.Max(0, UnitGridCell(center.x - radius));
            int maxX = Math.Min(UnitGridDimension - 1, UnitGridCell(center.x + radius));
            int minZ = Math.Max(0, UnitGridCell(center.z - radius));
            int maxZ = Math.Min(UnitGridDimension - 1, UnitGridCell(center.z + radius));
            for (int z = minZ; z <= maxZ; z++)
                for (int x = minX; x <= maxX; x++) nearbyScratch.AddRange(unitGrid[UnitGridIndex(x, z)]);
            return nearbyScratch;
        }
        /// <summary>
        /// This covers the segment's bounding box grown by radius plus the motion pad, so a long
        /// move reads every bucket its swept body could touch.
        /// </summary>
        List<Entity> NearbyEntitiesAlongSegment(Point from, Point to, float radius)
        {
            if (!unitGridReady) return Entities;
            nearbyScratch.Clear();
            radius += UnitGridMotionPad;
            int minX = Math.Max(0, UnitGridCell(Math.Min(from.x, to.x) - radius));
            int maxX = Math.Min(UnitGridDimension - 1, UnitGridCell(Math.Max(from.x, to.x) + radius));
            int minZ = Math.Max(0, UnitGridCell(Math.Min(from.z, to.z) - radius));
            int maxZ = Math.Min(UnitGridDimension - 1, UnitGridCell(Math.Max(from.z, to.z) + radius));
            for (int z = minZ; z <= maxZ; z++)
                for (int x = minX; x <= maxX; x++) nearbyScratch.AddRange(unitGrid[UnitGridIndex(x, z)]);
            return nearbyScratch;
        }
        /// <summary>
        /// The query radius is grown by MaxTrafficBodyRadius, so a neighbour whose centre lies
        /// outside the radius but whose body reaches in is still returned. The counters record how
        /// many candidates each strategy produced.
        /// </summary>
        IEnumerable<Entity> MovementCandidates(Point center, float radius)
        {
            if (!UseSpatialMovementQueries)
            {
                MovementFullScanCandidates += Entities.Count;
                return Entities;
            }
            List<Entity> nearby = NearbyEntities(center, radius + MaxTrafficBodyRadius);
            MovementBroadPhaseCandidates += nearby.Count;
            return nearby;
        }
        IEnumerable<Entity> MovementSegmentCandidates(Point from, Point to, float radius)
        {
            if (!UseSpatialMovementQueries)
            {
                MovementFullScanCandidates += Entities.Count;
                return Entities;
            }
            List<Entity> nearby = NearbyEntitiesAlongSegment(from, to, radius + MaxTrafficBodyRadius);
            MovementBroadPhaseCandidates += nearby.Count;
            return nearby;
        }
        void CountMovementCandidate() => MovementCandidateChecks++;

        /// <summary>
        /// Launches an unguided artillery shell at the target's current position. The shell starts
        /// 1.85 units toward the aim at a roof height of 2.62, takes max(0.65, d / 13) seconds and
        /// peaks 5 + 0.2d above its straight line. For example, d = 26 gives a 2-second flight with
        /// a 10.2 arc. The gun stops moving and its cooldown restarts.
        /// </summary>
        void FireArtillery(Entity gun, Entity target, int damage)
        {
            gun.target = target.id;
            gun.cooldown = gun.definition.cooldown;
            gun.moving = false;
            Point aim = target.position;
            // The distance is floored at 0.01 so the muzzle direction never divides by zero when
            // the aim lies on the gun.
            float distance = Math.Max(.01f, Point.Distance(gun.position, aim));
            const float muzzle = 1.85f, roofAt = 2.62f;
            Point origin = new(
                gun.position.x + (aim.x - gun.position.x) / distance * muzzle,
                gun.position.z + (aim.z - gun.position.z) / distance * muzzle);
            Projectiles.Add(new Projectile
            {
                id = nextProjectile++, source = gun.id, target = target.id, team = gun.team,
                damage = damage, artilleryShell = true, origin = origin, position = origin,
                previousPosition = origin, aim = aim, originHeight = roofAt, height = roofAt,
                previousHeight = roofAt,
                flightTime = Math.Max(.65f, distance / 13f), arcHeight = 5f + distance * .2f
            });
            ShotsFired++;
            Events.Add(new SimEvent { type = "artillery_shot", source = gun.id, target = target.id,
                team = gun.team, from = origin, to = aim, fromHeight = roofAt });
        }

        /// <summary>
        /// Applies splash to enemy ground units and parked aircraft whose surface lies within
        /// ArtilleryBlastRadius of the aim point, with linear falloff and at least 1 damage. For
        /// example, 60 damage and a surface distance of 1.6 give round(60 * 0.5) = 30. The search
        /// is padded by 3.25 because candidate radius is subtracted afterwards.
        /// </summary>
        void ArtilleryImpact(Projectile shell)
        {
            const float search = ArtilleryBlastRadius + 3.25f;
            foreach (Entity candidate in NearbyEntities(shell.aim, search))
            {
                if (!candidate.Alive || candidate.team == shell.team || IsAirborneTarget(candidate)) continue;
                float surface = Math.Max(0, Point.Distance(candidate.position, shell.aim)
                                                   - candidate.definition.radius);
                if (surface >= ArtilleryBlastRadius) continue;
                int damage = Math.Max(1, (int)Math.Round(
                    shell.damage * (1 - surface / ArtilleryBlastRadius)));
                Damage(candidate, damage, shell.team, shell.source);
            }
        }

        /// <summary>
        /// Fixed-wing bodies grow linearly from 55% of their radius at deck height to 100% at 2.5
        /// above it. For example, radius 2 at height 2.1 gives (2.1 - 0.85) / 2.5 = 0.5 and a
        /// radius of 2 * 0.775 = 1.55. Every other entity uses its catalog radius.
        /// </summary>
        public static float BodyRadius(Entity e) => e.definition.fixedWing
            ? e.definition.radius * (.55f + .45f * Math.Max(0, Math.Min(1, (e.height - AirfieldDeckHeight) / MaxTrafficBodyRadius))) : e.definition.radius;
        /// <summary>
        /// Decides when two fixed-wing aircraft may overlap during collision checks. An aircraft
        /// landing or taking off may pass through one that is "flying", in either direction. A
        /// landing or departing actor may also sit beside a non-flying aircraft reserved on a
        /// different valid pad of the same home airfield; this second rule looks only at the
        /// actor's state.
        /// </summary>
        public static bool HasDedicatedLandingStand(Entity actor, Entity other)
        {
            if (!actor.definition.fixedWing || !other.definition.fixedWing) return false;
            bool actorLanding = actor.flight is "landing" or "takeoff";
            bool otherLanding = other.flight is "landing" or "takeoff";
            // If one aircraft needs the runway that another just vacated, fast motion can make the
            // touchdown control point cross the departing aircraft before a geometric pad check.
            // Permit this one-cycle overlap; later updates keep the normal readiness and clearance gates.
            if ((actorLanding && other.flight == "flying") || (otherLanding && actor.flight == "flying")) return true;
            return actorLanding && other.flight != "flying" && actor.homeAirfield != 0
                && actor.homeAirfield == other.homeAirfield && actor.pad >= 0 && other.pad >= 0 && actor.pad != other.pad;
        }
        /// <summary>
        /// The four pads sit 1.65 units diagonally from the field centre: pad 0 at (-,-), 1 at
        /// (+,-), 2 at (-,+) and 3 at (+,+).
        /// </summary>
        public static Point PadPosition(Entity field, int pad)
            => new(field.position.x + (pad % 2 == 0 ? -1.65f : 1.65f), field.position.z + (pad < 2 ? -1.65f : 1.65f));
        /// <summary>
        /// Counts queued fixed-wing units, the whole batch, as occupying pads, so a new order of
        /// quantity units cannot overbook the hangars. Each ready airfield gives four pads.
        /// </summary>
        public bool HasHangarCapacity(int team, int quantity = 1)
        {
            // Aircraft already alive and whole queued batches (the one in production plus
            // queueCount) count against four pads per Ready airfield. For example, two airfields
            // (8 pads), 5 fighters and a factory building 1 with queueCount 1 give 7 planes:
            // quantity 1 fits and quantity 2 does not.
            int pads = 0, planes = 0;
            foreach (Entity e in Entities) if (e.Alive && e.team == team)
            {
                if (e.Ready && e.definition.id == "airfield") pads += 4;
                if (e.definition.fixedWing) planes++;
                if (e.queued != "" && Catalog.Get(e.queued).fixedWing) planes += 1 + e.queueCount;
            }
            return planes + quantity <= pads;
        }
        /// <summary>
        /// Ignores queued batches and asks only whether the aircraft already alive leave a free
        /// pad. Update calls it each tick before a fixed-wing unit finishes, and production stalls
        /// while this is false.
        /// </summary>
        bool HasFixedWingSlot(Entity queued)
        {
            int pads = 0, planes = 0;
            foreach (Entity e in Entities) if (e.Alive && e.team == queued.team)
            {
                if (e.Ready && e.definition.id == "airfield") pads += 4;
                if (e.definition.fixedWing) planes++;
            }
            return planes < pads;
        }
        /// <summary>
        /// Returns the aircraft's requested landing airfield while that airfield is still Ready and
        /// friendly. Otherwise it returns the straight-line nearest Ready airfield of the team, or
        /// null when the team has none.
        /// </summary>
        Entity NearestAirfield(Entity e)
        {
            Entity assigned = Get(e.landingAirfield);
            if (assigned != null && assigned.Ready && assigned.team == e.team
                && assigned.definition.id == "airfield") return assigned;
            Entity best = null; float bestD = float.MaxValue;
            foreach (Entity a in Entities) if (a.Ready && a.team == e.team && a.definition.id == "airfield")
            {
                float d = Point.Distance(e.position, a.position);
                if (d < bestD) { bestD = d; best = a; }
            }
            return best;
        }
        /// <summary>
        /// Gives the aircraft a home airfield and pad to land on. An existing reservation on a
        /// Ready field is kept. An explicit landing pad is taken only if it is free. Otherwise the
        /// nearest free pad is chosen, first on the requested field and then on any field. It
        /// returns false when nothing is free, and the aircraft then holds or orbits.
        /// </summary>
        bool ReservePad(Entity e)
        {
            Entity current = Get(e.homeAirfield);
            if (current != null && current.Ready && e.pad >= 0) return true;
            Entity landing = Get(e.landingAirfield);
            bool useLanding = landing != null && landing.Ready && landing.team == e.team
                && landing.definition.id == "airfield";
            // The aircraft's own reservation is cleared before the search, so its old pad does not
            // count as occupied when it looks again.
            if (!useLanding) { e.landingAirfield = 0; e.landingPad = -1; }
            e.homeAirfield = 0; e.pad = -1;
            if (useLanding && e.landingPad >= 0 && e.landingPad < 4)
            {
                // A direct right-click must reserve that specific parking stand. Do not send
                // the aircraft to another pad and leave it standing beside the selected stand.
                foreach (Entity other in Entities) if (other != e && other.Alive
                    && other.homeAirfield == landing.id && other.pad == e.landingPad) return false;
                e.homeAirfield = landing.id; e.pad = e.landingPad;
                return true;
            }
            Entity best = null; float bestD = float.MaxValue;
            int bestPad = -1;
            // Candidates are ranked by distance to each pad's own position, not to the field
            // centre, so the aircraft picks the stand nearest its approach.
            foreach (Entity a in Entities) if (a.Ready && a.team == e.team && a.definition.id == "airfield")
            {
                if (useLanding && a.id != landing.id) continue;
                for (int p = 0; p < 4; p++)
                {
                    bool occupied = false;
                    foreach (Entity other in Entities) if (other != e && other.Alive
                        && other.homeAirfield == a.id && other.pad == p) { occupied = true; break; }
                    float d = Point.Distance(e.position, PadPosition(a, p));
                    if (!occupied && d < bestD) { bestD = d; best = a; bestPad = p; }
                }
            }
            // When the requested base is full, the request is dropped entirely and the search
            // repeats over every base of the team.
            if (best == null && useLanding)
            {
                // No free pad on the requested base. Fall back to any base with a free stand.
                e.landingAirfield = 0; e.landingPad = -1; bestD = float.MaxValue;
                foreach (Entity a in Entities) if (a.Ready && a.team == e.team && a.definition.id == "airfield")
                    for (int p = 0; p < 4; p++)
                    {
                        bool occupied = false;
                        foreach (Entity other in Entities) if (other != e && other.Alive
                            && other.homeAirfield == a.id && other.pad == p) { occupied = true; break; }
                        float d = Point.Distance(e.position, PadPosition(a, p));
                        if (!occupied && d < bestD) { bestD = d; best = a; bestPad = p; }
                    }
            }
            if (best == null) return false;
            e.homeAirfield = best.id; e.pad = bestPad;
            return true;
        }
        /// <summary>
        /// Switches to climb-out and resets the service timer. The heading snaps toward the
        /// destination when that is more than one Step away. Only a relocation keeps its landing
        /// target, because relocation turns into "returning" at the top of the climb.
        /// </summary>
        void StartTakeoff(Entity e)
        {
            e.flight = "takeoff";
            e.serviceClock = 0;
            if (Point.Distance(e.position, e.destination) > Step)
                e.heading = (float)Math.Atan2(e.destination.x - e.position.x, e.destination.z - e.position.z);
            if (e.order != "relocate") { e.landingAirfield = 0; e.landingPad = -1; }
        }
        /// <summary>
        /// Normalises an angle into [-pi, pi] by whole turns; for example 4 becomes 4 - 2pi =
        /// -2.28.
        /// </summary>
        static float Wrapped(float a) { while (a > Math.PI) a -= 2 * MathF.PI; while (a < -Math.PI) a += 2 * MathF.PI; return a; }
        // Aircraft may turn quickly or slowly, but arcade fixed-wing steering must not
        // teleport the course vector.
        static float SteerHeading(float current, float target, float maxTurn)
        {
            // Turns toward the target by at most maxTurn along the shorter way round; for example
            // a current heading of 0, a target of 3 and a maxTurn of 0.17 yield 0.17.
            float diff = Wrapped(target - current);
            return current + Math.Max(-maxTurn, Math.Min(maxTurn, diff));
        }
        // Travel targets are inset from the terrain boundary so a command at the map edge
        // cannot leave the aircraft permanently outside the allowed flight volume.
        static Point FlightBounds(Point p) => new(Math.Max(3, Math.Min(141, p.x)), Math.Max(3, Math.Min(141, p.z)));
        // Automatic recovery steers back toward the inhabitable core of the playfield.
        // Relocation/move commands still clamp to the larger flight volume above.
        static Point BoundaryRecoveryTarget(Point p) => new(
            p.x <= 3.2f ? 9f : p.x >= 140.8f ? 135f : p.x,
            p.z <= 3.2f ? 9f : p.z >= 140.8f ? 135f : p.z);
        /// <summary>
        /// Moves an aircraft one tick toward goal. Straight-line helicopter flight is tried first.
        /// Next come seven heading offsets with a three-step look-ahead, then the same offsets
        /// without it. After three blocked ticks the aircraft climbs to a spare layer and tries
        /// wide turns. As a last resort it creeps toward the playfield core.
        /// </summary>
        void FlyToward(Entity e, Point goal, float dt, float speedFactor = 1)
        {
            // FlightBounds clamps the goal to 3..141 on each axis.
            goal = FlightBounds(goal);
            float margin = MovementMargin(e) + .05f;
            // BoundaryRecoveryTarget replaces an axis that is within 3.2 of either edge with 9 or
            // 135 and leaves the other axis alone, so (2, 70) becomes (9, 70).
            Point recover = BoundaryRecoveryTarget(e.position);
            // Never let a far-off patrol or stale course vector pull an aircraft near the
            // edge further out; aim first back into meaningful airspace.
            if (e.position.x <= margin && goal.x <= e.position.x) goal.x = recover.x;
            if (e.position.x >= Navigation.Size - margin && goal.x >= e.position.x) goal.x = recover.x;
            if (e.position.z <= margin && goal.z <= e.position.z) goal.z = recover.z;
            if (e.position.z >= Navigation.Size - margin && goal.z >= e.position.z) goal.z = recover.z;
            if (e.flightClearance > 0)
            {
                // Altitude changes for avoidance are temporary; return to cruise level afterwards.
                e.flightClearance = Math.Max(0, e.flightClearance - dt);
                // Once the temporary clearance timer runs out, the aircraft drops back to its
                // catalog cruise altitude.
                if (e.flightClearance <= 0) e.height = e.definition.altitude;
            }
            // Headings use Atan2(dx, dz): 0 points along +z and pi/2 along +x, which matches the
            // Sin for x and Cos for z used in the steps below.
            float desired = (float)Math.Atan2(goal.x - e.position.x, goal.z - e.position.z);
            // The turn rate is 1.7 rad/s, or 0.17 rad per 0.1-second tick. The offset passes below
            // allow at least 0.35 rad per tick.
            float heading = SteerHeading(e.heading, desired, 1.7f * dt);
            float distance = e.definition.speed * dt * speedFactor;
            // A helicopter whose step and triple-length preview are both clear flies exactly
            // toward the goal and takes the desired heading at once, without turn limits.
            if (e.definition.id == "helicopter")
            {
                Point ideal = Point.Towards(e.position, goal, distance);
                Point preview = Point.Towards(e.position, goal, distance * 3);
                if (CanTravel(e, ideal) && CanTravel(e, preview))
                {
                    e.position = ideal; e.heading = desired; e.waitTicks = 0; return;
                }
            }
            // Fixed-wing routes favor a small left/right turn; a second pass accepts a step
            // without the look-ahead check.
            float[] choices = { 0, .3f, -.3f, .65f, -.65f, 1.2f, -1.2f };
            foreach (float adjustment in choices)
            {
                float next = SteerHeading(e.heading, heading + adjustment, Math.Max(1.7f * dt, .35f));
                Point step = new(e.position.x + MathF.Sin(next) * distance, e.position.z + MathF.Cos(next) * distance);
                Point lookAhead = new(e.position.x + MathF.Sin(next) * distance * 3, e.position.z + MathF.Cos(next) * distance * 3);
                if (CanTravel(e, step) && CanTravel(e, lookAhead)) { e.position = step; e.heading = next; e.waitTicks = 0; return; }
            }
            foreach (float adjustment in choices)
            {
                float next = SteerHeading(e.heading, heading + adjustment, Math.Max(1.7f * dt, .35f));
                Point step = new(e.position.x + MathF.Sin(next) * distance, e.position.z + MathF.Cos(next) * distance);
                if (CanTravel(e, step)) { e.position = step; e.heading = next; e.waitTicks = 0; return; }
            }
            // When the current layer stays crowded, climb to a separate level and try a wide turn.
            e.waitTicks++;
            if (e.waitTicks < 3) return;
            // The id picks one of three extra layers, at 3, 6 or 9 above cruise; for example id 7
            // climbs to altitude + 6. SameLayer separates heights 2.5 or more apart, so aircraft
            // on different layers stop interacting.
            int offset = Math.Abs(e.id) % 3;
            e.height = e.definition.altitude + 3f + offset * 3f;
            // The climb lasts 1.5 seconds of flight before the clearance timer returns the
            // aircraft to cruise height.
            e.flightClearance = 1.5f;
            // Even ids try a quarter turn one way first and odd ids the other way, so two blocked
            // aircraft tend to split apart.
            float side = (Math.Abs(e.id) % 2 == 0 ? 1 : -1) * MathF.PI / 2;
            float[] avoid = { side, -side, side + MathF.PI, -side + MathF.PI, MathF.PI };
            foreach (float adjustment in avoid)
            {
                float next = SteerHeading(e.heading, heading + adjustment, Math.Max(1.7f * dt, .35f));
                Point step = new(e.position.x + MathF.Sin(next) * distance, e.position.z + MathF.Cos(next) * distance);
                if (CanTravel(e, step)) { e.position = step; e.heading = next; e.waitTicks = 0; return; }
            }
            // No clear corridor was found. Move onto the safe core rather than entering
            // the forbidden boundary band.
            Point hold = BoundaryRecoveryTarget(e.position);
            // If the aircraft already sits on its recovery point, the creep targets the original
            // goal.
            if (Point.Distance(hold, e.position) <= .001f) hold = goal;
            Point point = Point.Towards(e.position, hold, Math.Max(.15f, distance));
            point = ClampMovementPoint(e, point);
            if (Point.Distance(e.position, point) > .001f)
            {
                float desiredHeading = (float)Math.Atan2(point.x - e.position.x, point.z - e.position.z);
                e.position = point; e.heading = desiredHeading; e.waitTicks = 0;
            }
        }
        /// <summary>
        /// Circles center by aiming 0.65 rad or more ahead on a ring whose radius grows with id % 4
        /// by 2.2. The centre is pulled inward so the whole ring stays four units inside the map.
        /// For example, id 6 with radius 7 uses separation 11.4, a centre clamped to
        /// 15.4..Size-15.4 and a lead of 0.89 rad.
        /// </summary>
        void Orbit(Entity e, Point center, float dt, float radius = 7)
        {
            float separation = radius + Math.Abs(e.id) % 4 * 2.2f;
            center = FlightBounds(center);                        // keep identity-derived orbit offsets inside the field
            center = new(Math.Max(separation + 4, Math.Min(Navigation.Size - separation - 4, center.x)),
                         Math.Max(separation + 4, Math.Min(Navigation.Size - separation - 4, center.z)));
            // This angle uses Atan2(z, x), the mathematical convention, and the point on the next
            // line uses Cos for x and Sin for z to match it. It differs from the heading
            // convention used elsewhere.
            float currentAngle = (float)Math.Atan2(e.position.z - center.z, e.position.x - center.x);
            float targetAngle = currentAngle + .65f + Math.Abs(e.id) % 4 * .12f;
            FlyToward(e, new(center.x + MathF.Cos(targetAngle) * separation,
                             center.z + MathF.Sin(targetAngle) * separation), dt);
        }
        /// <summary>
        /// The aircraft only turns toward the target at up to 1.7 rad/s; its position is not
        /// changed.
        /// </summary>
        void HoldAttackPosition(Entity e, Entity target, float dt)
        {
            float desired = (float)Math.Atan2(target.position.x - e.position.x, target.position.z - e.position.z);
            float turn = Math.Max(-1.7f * dt, Math.Min(1.7f * dt, Wrapped(desired - e.heading)));
            e.heading += turn; e.waitTicks = 0;
        }
        void HoldHoverPosition(Entity e) { e.waitTicks = 0; }
        /// <summary>
        /// Advances one aircraft through its flight states, held as strings: crashing, parked,
        /// takeoff, flying, returning, landing and emergency. Fuel burns one unit per second aloft.
        /// Returning aircraft reserve a pad, descend and park, while parked ones refuel, repair and
        /// rearm over five seconds. The rest of the method chooses a target, fires within arc and
        /// range, and flies attack passes, orbits or orders.
        /// </summary>
        void UpdateAircraft(Entity e, float dt)
        {
            if (e.flight == "crashing")
            {
                // A crashing aircraft sinks 5 units per second down to 0.45. After 1.1 seconds it
                // takes damage equal to its hp, credited to the other team.
                e.height = Math.Max(.45f, e.height - dt * 5);
                e.serviceClock += dt;
                if (e.serviceClock >= 1.1f) Damage(e, e.hp, 1 - e.team);
                return;
            }
            if (GroupedAirTest && e.definition.id == "fighter" && e.flight == "flying")
            {
                UpdateGroupedAirTest(e, dt);
                return;
            }
            if (DirectOrbitTest && e.definition.id == "fighter" && e.flight == "flying")
            {
                UpdateDirectOrbitTest(e, dt);
                return;
            }
            if (SteeringOnlyTest && e.definition.id == "fighter" && e.flight == "flying")
            {
                // The scripted steering goal flips every 120 ticks (12 seconds) between two
                // corners.
                Point goal = (Tick / 120) % 2 == 0 ? new(118, 112) : new(16, 16);
                FlyToward(e, goal, dt);
                return;
            }
            if (DirectStraightLineTest && e.definition.id == "fighter" && e.flight == "flying")
            {
                float direction = e.heading >= 0 ? 1 : -1;
                float nextX = e.position.x + direction * e.definition.speed * dt;
                if (nextX >= 136) { nextX = 136; e.heading = -MathF.PI / 2; }
                else if (nextX <= 8) { nextX = 8; e.heading = MathF.PI / 2; }
                e.position = new(nextX, e.position.z);
                e.waitTicks = 0;
                return;
            }
            if (StraightFlightTest && e.definition.id == "fighter" && e.flight == "flying")
            {
                // Isolation harness: fly back and forth between the two ends of the same row.
                if (Point.Distance(e.position, e.destination) < 1.5f)
                {
                    // The straight-flight test bounces the fighter between x = 136 and x = 8 on
                    // its current row.
                    e.destination = e.orderDestination = new(e.destination.x < 72 ? 136
                        : 8, e.position.z);
                }
                FlyToward(e, e.destination, dt);
                return;
            }
            // If the home airfield is gone or not Ready, a parked or landing aircraft takes off
            // again. It is ordered to relocate when another airfield exists and to go idle
            // otherwise.
            if ((e.flight == "parked" || e.flight == "landing"))
            {
                Entity saved = Get(e.homeAirfield);
                if (saved == null || !saved.Ready)
                {
                    e.order = NearestAirfield(e) != null ? "relocate" : "idle";
                    StartTakeoff(e);
                    if (e.flight != "takeoff") return;
                }
            }
            if (e.flight == "parked")
            {
                // While parked, fuel refills at 12 per second and hp rises by 12 every tenth tick.
                // Ammunition is restored once at least 5 seconds have passed, provided fuel is not
                // empty.
                e.serviceClock += dt;
                e.fuel = Math.Min(e.definition.fuelCapacity, e.fuel + dt * 12);
                if (Tick % 10 == 0) e.hp = Math.Min(e.definition.hp, e.hp + 12);
                if (e.serviceClock >= 5 && e.fuel > 0)
                {
                    if (e.ammo < e.definition.ammunition) { e.ammo = e.definition.ammunition; RefuelCycles++; }
                    // A parked aircraft on hold position stays down even with a pending order.
                    if (e.holdPosition) return;
                    // An attack whose target has died becomes an attack-move, so the aircraft
                    // still launches and patrols.
                    if (e.order == "attack" && Get(e.target) == null) { e.order = "attack_move"; e.target = 0; }
                    if (e.order is "move" or "attack" or "attack_move" or "relocate") StartTakeoff(e);
                }
                return;
            }
            // Fuel drains one unit per second of flight, so fuelCapacity is measured in seconds
            // aloft.
            e.fuel = Math.Max(0, e.fuel - dt);
            if (e.fuel <= 0)
            {
                // An aircraft already in emergency, with no airfield, starts crashing when fuel
                // hits zero; any other flight state heads home.
                if (e.flight == "emergency") { e.flight = "crashing"; e.serviceClock = 0; return; }
                e.flight = "returning"; e.serviceClock = 0;
            }
            // Climb-out finishes before the aircraft takes any other order.
            if (e.flight == "takeoff")
            {
                // The climb rate is 2.8 per second, and a climb that would overlap another unit at
                // the new height is undone for this tick.
                float previous = e.height;
                e.height = Math.Min(e.definition.altitude, e.height + dt * 2.8f);
                if (!UnitSpace(e, e.position)) e.height = previous;
                if (e.height >= e.definition.altitude)
                { e.homeAirfield = 0; e.pad = -1;
                  // A relocating aircraft turns straight to "returning" at altitude, so it lands
                  // at its requested airfield instead of flying.
                  e.flight = e.order == "relocate" ? "returning" : "flying"; }
                return;
            }
            Entity nearestBase = NearestAirfield(e);
            if (e.flight == "returning" && nearestBase == null) e.flight = "emergency";
            if (e.flight == "flying" && e.definition.fixedWing && (e.ammo <= 0
                || e.fuel <= e.definition.fuelCapacity * FixedWingReturnFuelFraction))
                e.flight = nearestBase == null ? "emergency" : "returning";
            // Returning and landing aircraft need a pad. Without one, helicopters fly toward the
            // nearest base and fixed-wing aircraft orbit it at radius 10. With no base at all they
            // become "emergency" and fall through to the combat code below.
            if (e.flight == "returning" || e.flight == "landing")
            {
                if (!ReservePad(e))
                {
                    if (nearestBase == null) e.flight = "emergency";
                    else
                    {
                        e.flight = "returning";
                        if (e.definition.id == "helicopter")
                            FlyToward(e, nearestBase.position, dt);
                        else Orbit(e, nearestBase.position, dt, 10);
                        return;
                    }
                }
                if (e.flight != "emergency")
                {
                    Entity airfield = Get(e.homeAirfield);
                    Point pad = PadPosition(airfield, e.pad);
                    float distance = Point.Distance(e.position, pad);
                    if (e.flight == "returning")
                    {
                        // Once within 1.2 of the pad the aircraft switches to landing. While still
                        // farther out it flies there, slowing to 45% of its speed inside 8 units.
                        if (distance < 1.2f) { e.flight = "landing"; }
                        else
                        {
                            FlyToward(e, pad, dt, distance < 8 ? .45f : 1);
                            return;
                        }
                    }
                    // On final approach it slides toward the pad and descends at 2 units per
                    // second each. Each part is skipped for this tick when it would overlap
                    // another unit.
                    Point moved = Point.Towards(e.position, pad, dt * 2);
                    if (CanTravel(e, moved)) e.position = moved;
                    float descended = Math.Max(AirfieldDeckHeight, e.height - dt * 2);
                    float previous = e.height; e.height = descended;
                    if (!UnitSpace(e, e.position)) e.height = previous;
                    // Touchdown requires both deck height and a position within 0.05 of the pad.
                    // It then clears the relocation and landing request and counts a landing.
                    if (e.height <= AirfieldDeckHeight && Point.Distance(e.position, pad) < .05f)
                    {
                        e.flight = "parked"; e.serviceClock = 0;
                        if (e.order == "relocate") e.order = "idle";
                        e.landingAirfield = 0; e.landingPad = -1;
                        AircraftLandings++;
                    }
                    return;
                }
            }
            // Hold position picks the best enemy within weapon range each tick, and an attack
            // order keeps its ordered target; every other order starts with no target.
            Entity target = e.holdPosition ? ClosestEnemy(e, e.definition.range)
                : e.order == "attack" ? Get(e.target) : null;
            if (target != null && (!CanAttack(e, target) || !KnowsCombatTarget(e, target))) { e.target = 0; target = null; }
            Entity interruptTarget = ReactiveTarget(e);
            // An emergency retreat is a team 0 forced move. The aircraft keeps flying to its
            // destination and never switches to a reactive attacker, though it may still shoot at
            // enemies in sight.
            bool emergencyRetreat = e.team == 0 && e.forcedMove && e.order == "move";
            // A recent attacker pulls team 1 aircraft off any current target. Team 0 aircraft
            // switch to it only when they have no target.
            if (!e.holdPosition && !e.holdFire && interruptTarget != null && (target == null || e.team == 1) && !emergencyRetreat)
            {
                target = interruptTarget;
                e.target = target.id;
                e.resumeOrder = "attack_move";
                e.order = "attack";
                e.forcedMove = false;
            }
            if (target == null && !e.holdFire && emergencyRetreat && e.definition.damage > 0)
                target = ClosestEnemy(e, e.definition.sight);
            // Idle, moving and attack-moving aircraft auto-acquire the best enemy in sight range.
            // They remember a resume order: move and attack_move resume as themselves, anything
            // else as "stop".
            if (!e.holdPosition && !e.holdFire && target == null && !e.forcedMove && (
                e.order is "move" or "attack_move" or "idle" or "stop"))
            {
                string resume = e.order;
                target = ClosestEnemy(e, e.definition.sight);
                if (target != null)
                {
                    e.target = target.id;
                    e.resumeOrder = resume == "move" ? "move" : resume == "attack_move" ? "attack_move" : "stop";
                    e.order = "attack";
                }
            }
            // When the attack target vanished, the aircraft resumes its remembered order and, for
            // movement orders, its original destination.
            if (target == null && e.order == "attack")
            {
                e.order = string.IsNullOrEmpty(e.resumeOrder) ? "attack_move" : e.resumeOrder;
                if (e.order is "move" or "attack_move") e.destination = e.orderDestination;
            }
            if (target != null)
            {
                float distance = Point.Distance(e.position, target.position);
                bool helicopter = e.definition.id == "helicopter";
                bool fighter = e.definition.id is "fighter" or "spectre"; // fixed-wing straight-line shot
                // A fresh retarget must not inherit the previous target's salvo.
                if (helicopter && e.salvoRemaining > 0 && e.salvoTarget != target.id)
                {
                    e.salvoRemaining = 0; e.salvoTarget = 0; e.salvoIndex = 0; e.salvoClock = 0;
                }
                bool salvo = helicopter && e.salvoRemaining > 0 && e.salvoTarget == target.id;
                // A helicopter mid-salvo is gated by salvoClock, and otherwise by cooldown like
                // every other aircraft.
                bool payloadReady = helicopter ? salvo ? e.salvoClock <= 0
                    : e.cooldown <= 0
                    : e.cooldown <= 0;
                // The arc check compares the wrapped bearing to the target against the heading. It
                // always passes for aircraft the flag does not apply to.
                bool salvoAligned = !helicopter || Math.Abs(Wrapped(
                    (float)Math.Atan2(target.position.x - e.position.x,
                        target.position.z - e.position.z) - e.heading))
                        <= HelicopterFiringArcRadians;
                bool fighterAligned = !fighter || Math.Abs(Wrapped(
                    (float)Math.Atan2(target.position.x - e.position.x,
                        target.position.z - e.position.z) - e.heading))
                        <= FighterFiringArcRadians;
                // The shot requires the target's surface within range, that is range + target
                // radius from centre, plus a known target, readiness and alignment.
                if (!e.holdFire && KnowsCombatTarget(e, target) && payloadReady && salvoAligned && fighterAligned
                    && distance <= e.definition.range + target.definition.radius)
                {
                    LaunchPayload(e, target);
                    if (helicopter)
                    {
                        if (!salvo)
                        {
                            // The immediate shot is the first projectile; the second follows
                            // after the short salvo interval.
                            e.salvoRemaining = HelicopterMissilesPerSalvo - 1;
                            e.salvoTarget = target.id;
                            e.salvoIndex = 1;
                            e.salvoClock = HelicopterSalvoInterval;
                        }
                        else
                        {
                            // After the second missile the salvo state clears and a fixed 2-second
                            // cooldown applies, instead of the catalog cooldown.
                            e.salvoRemaining = 0;
                            e.salvoTarget = 0;
                            e.salvoIndex = 0;
                            e.salvoClock = 0;
                            e.cooldown = 2f;
                        }
                    }
                    else e.cooldown = e.definition.cooldown;
                    // LaunchPayload spends one ammunition per call for fixed-wing aircraft. An
                    // aircraft left with none leaves to rearm straight away.
                    if (e.definition.fixedWing && e.ammo == 0) e.flight = "returning";
                }
                // On hold position the aircraft only turns toward the target at 2 rad/s and never
                // leaves its spot.
                if (e.holdPosition)
                {
                    e.heading = SteerHeading(e.heading,
                         (float)Math.Atan2(target.position.x - e.position.x, target.position.z - e.position.z),
                         dt * 2);
                    return;
                }
                if (emergencyRetreat)
                {
                    FlyToward(e, e.destination, dt);
                    return;
                }
                // The standoff radius is max(2.5, 0.85 * range) for helicopters and 0.7 * range
                // for the rest; for example a range of 10 gives 8.5 and 7.
                float orbitRadius = helicopter ? Math.Max(2.5f, e.definition.range * HelicopterAttackStandoffFactor)
                    : e.definition.range * .7f;
                // A fighter passing through gun range without being aligned breaks the pass: it
                // flies on along its heading until out of range, then lines up again.
                bool fighterPass = fighter && distance <= e.definition.range + target.definition.radius
                    && !fighterAligned;
                // Bombers and attackers without a known target never orbit or hover. They fly
                // straight at the target's position.
                bool energeticAttack = KnowsCombatTarget(e, target) && e.definition.id != "bomber";
                if (fighterPass)
                    FlyToward(e, new Point(e.position.x + MathF.Sin(e.heading) * e.definition.range,
                        e.position.z + MathF.Cos(e.heading) * e.definition.range), dt);
                else if (!energeticAttack || distance > orbitRadius)
                        FlyToward(e, target.position, dt);
                else if (e.definition.fixedWing)
                    // Fixed-wing aircraft circle the target between passes.
                    Orbit(e, target.position, dt,
                        Math.Max(5f, e.definition.range * .52f));
                else HoldAttackPosition(e, target, dt);
                return;
            }
            if (e.holdPosition) return;
            // An attack order whose target died since the check above falls back to its resume
            // order and heads for the original order destination.
            if (e.order == "attack" && Get(e.target) == null)
            {
                e.order = string.IsNullOrEmpty(e.resumeOrder) ? "attack_move" : e.resumeOrder;
                e.target = 0;
                e.destination = e.orderDestination;
            }
            // A move finishes when within 0.75 of the destination. The aircraft snaps onto it,
            // makes it the patrol centre and goes idle.
            if (e.order == "move")
            {
                if (Point.Distance(e.position, e.destination) > .75f)
                    FlyToward(e, e.destination, dt);
                else
                {
                    e.position = e.destination; e.patrolCenter = e.destination; e.order = "idle"; e.forcedMove = false;
                }
            }
            else
            {
                // An attack-move keeps flying until within 6 of its destination, which then
                // becomes the patrol centre. Helicopters hover there and fixed-wing aircraft orbit
                // it.
                if (e.order == "attack_move")
                {
                    if (Point.Distance(e.position, e.destination) > 6) { FlyToward(e, e.destination, dt); return; }
                    e.patrolCenter = e.destination;
                }
                // Helicopters hover at their area, while fixed-wing aircraft orbit it.
                if (e.definition.id == "helicopter") HoldHoverPosition(e);
                else Orbit(e, e.patrolCenter, dt);
            }
        }
        /// <summary>
        /// Places the fighter directly on a circle around its patrol centre each tick, bypassing
        /// steering and collision. The angle advances 0.9 rad per second and is offset by id % 100,
        /// and the radius grows with id % 4. Fuel is refilled whenever it runs out.
        /// </summary>
        void UpdateDirectOrbitTest(Entity e, float dt)
        {
            e.fuel = Math.Max(0, e.fuel - dt);
            if (e.fuel <= 0) e.fuel = e.definition.fuelCapacity;
            float radius = 7 + Math.Abs(e.id) % 4 * 2.2f;
            float angle = Tick * dt * .9f + Math.Abs(e.id) % 100 * .0628f;
            Point center = e.patrolCenter;
            Point position = new(center.x + MathF.Cos(angle) * radius, center.z + MathF.Sin(angle) * radius);
            e.heading = (float)Math.Atan2(position.x - e.position.x, position.z - e.position.z);
            e.position = position; e.previousPosition = position; e.waitTicks = 0;
        }
        // Bounded swarm-level test: each fighter advances toward a steadily
        // moving squadron destination, without pair avoidance or repath work.
        void UpdateGroupedAirTest(Entity e, float dt)
        {
            // In this swarm test fuel never runs out, and the fighter fires at its stored target
            // whenever the cooldown allows, without arc or fog checks.
            e.fuel = Math.Max(0, e.fuel - dt);
            if (e.fuel <= 0) e.fuel = e.definition.fuelCapacity;
            if (e.cooldown > 0) e.cooldown = Math.Max(0, e.cooldown - dt);
            Entity ghostTarget = Get(e.target);
            if (!e.holdFire && ghostTarget != null && e.cooldown <= 0
                && Point.Distance(e.position, ghostTarget.position)
                <= e.definition.range + ghostTarget.definition.radius)
            {
                LaunchPayload(e, ghostTarget);
                e.cooldown = e.definition.cooldown;
            }
            // This is a 180-tick cycle. Ticks 0..27 gather at the patrol centre and ticks 28..121
            // at the order destination. The rest go to a fixed point for each team, (45, 50) or
            // (99, 50), each phase with its own ring radius.
            int phase = Tick % 180;
            Point center = phase < 28 ? e.patrolCenter : phase < 122 ? e.orderDestination
                : e.team == 0 ? new(45, 50) : new(99, 50);
            // The id picks a ring and an angle; for example id 37 gives ring 3, angle 37pi/50 +
            // 0.36 and a radius of 5.5 + 1.14 during the order phase.
            int j = Math.Abs(e.id) % 100;
            int ring = j / 10;
            float angle = j * MathF.PI / 50 + ring * .12f;
            float radius = phase < 28 ? 9f + ring * .55f : phase < 122 ? 5.5f + ring * .38f
                : 8 + ring * .42f;
            Point desired = new(center.x + MathF.Cos(angle) * radius,
                center.z + MathF.Sin(angle) * radius);
            float distance = Point.Distance(e.position, desired), move = e.definition.speed * dt;
            if (distance > .05f)
            {
                Point point = Point.Towards(e.position, desired, move);
                e.heading = (float)Math.Atan2(point.x - e.position.x, point.z - e.position.z);
                e.position = point; e.waitTicks = 0;
            }
            else { e.waitTicks = 0; }
        }
        /// <summary>
        /// Creates the projectiles of one aircraft attack: one missile, or three bombs from a
        /// bomber. Damage is the catalog value, multiplied by 1.2 when the team has weapons
        /// research and truncated to an integer. A fixed-wing aircraft loses one ammunition per
        /// call, even for three bombs. Each projectile also raises a launch event with origin and
        /// aim.
        /// </summary>
        void LaunchPayload(Entity e, Entity target)
        {
            RegisterAggro(target, e);
            bool bomb = e.definition.id == "bomber";
            bool helicopter = e.definition.id == "helicopter";
            // The helicopter's second salvo missile leaves from the other side.
            bool salvo = helicopter && e.salvoRemaining > 0;
            if (e.definition.fixedWing) e.ammo--;
            float dx = target.position.x - e.position.x, dz = target.position.z - e.position.z;
            float invDistance = 1 / Math.Max(.01f, MathF.Sqrt(dx * dx + dz * dz));
            float forwardX = dx * invDistance, forwardZ = dz * invDistance;
            // The heading vector is (sin h, cos h), so (cos h, -sin h) is perpendicular to it and
            // serves as the lateral axis for launch offsets.
            float sidewaysX = MathF.Cos(e.heading), sidewaysZ = -MathF.Sin(e.heading);
            // The sign of this dot product tells which side of the aircraft the target lies on.
            // Fighter missiles leave from the wing stub on that side.
            float forwardDot = forwardX * sidewaysX + forwardZ * sidewaysZ;
            const float stubs = .68f, lockedPayloadLateral = .8f;
            int count = bomb ? 3 : 1;
            for (int j = 0; j < count; j++)
            {
                // Aircraft payloads intentionally skip rotational prediction.
                Point aim = bomb ? new(target.position.x + (j - 1) * 1.1f,
                    target.position.z + (j - 1) * .8f) : target.position;
                // Bombs drop 0.25 behind the aircraft's centre, helicopter missiles leave 0.42
                // ahead and fighter missiles 0.3 ahead.
                float from = bomb ? -.25f : helicopter ? .42f : .3f;
                // Bombs spread at -0.72, 0 and 0.72 across the body. Helicopter missiles alternate
                // between -0.8 and 0.8, and fighter missiles use the target-side stub at 0.68.
                float side = bomb ? (j - 1) * .72f
                    : helicopter
                        ? salvo ? lockedPayloadLateral : -lockedPayloadLateral
                        : forwardDot >= 0 ? stubs : -stubs;
                float launchHeight = e.height + (bomb ? -.5f : helicopter ? .17f : -.16f);
                Point origin = new(e.position.x + MathF.Sin(e.heading) * from + sidewaysX * side,
                    e.position.z + MathF.Cos(e.heading) * from + sidewaysZ * side);
                Projectiles.Add(new Projectile
                {
                    id = nextProjectile++,source = e.id,target = target.id,team = e.team,
                    bomb = bomb,helicopterMissile = helicopter,
                    fighterMissile = e.definition.id is "fighter" or "spectre",
                    damage = (int)(e.definition.damage * (Teams[e.team].weaponsTech ? 1.2f : 1f)),
                    position = origin,previousPosition = origin,aim = aim,height = launchHeight,
                    previousHeight = launchHeight
                });
                if (bomb) BombsDropped++; else MissilesLaunched++;
                Events.Add(new SimEvent { type = bomb ? "bomb" : "missile", source = e.id,
                    target = target.id, team = e.team, from = origin, to = aim,
                    fromHeight = launchHeight, toHeight = target.height});
            }
        }
        /// <summary>
        /// Moves every projectile one tick and resolves arrivals. Timed projectiles (artillery,
        /// heavy and rapid missiles) follow a parametric arc over flightTime. All others home on
        /// the target's current position at a fixed speed. On arrival an event is raised and damage
        /// is applied by projectile type. The loop runs backwards so that RemoveAt never skips an
        /// element.
        /// </summary>
        void UpdateProjectiles(float dt)
        {
            for (int i = Projectiles.Count - 1; i >= 0; i--)
            {
                Projectile p = Projectiles[i];
                p.previousPosition = p.position; p.previousHeight = p.height; p.age += dt;
                Entity target = Get(p.target);
                float targetHeight = 0;
                // An anti-air missile whose target died or landed is removed without an impact
                // event, so it cannot hit a ground unit.
                if (p.antiAirMissile && (target?.Alive != true || !IsAirborneTarget(target)))
                {
                    // A surface-to-air missile cannot retarget a ground unit.
                    Projectiles.RemoveAt(i); continue;
                }
                // Guided projectiles re-aim at the target each tick, keeping their aim offset.
                // Bombs and artillery shells keep the point chosen at launch.
                if (!p.bomb && !p.artilleryShell && target != null)
                {
                    // Guided projectiles follow the target, keeping their aim offset.
                    p.aim = new(target.position.x + p.aimOffset.x, target.position.z + p.aimOffset.z);
                    targetHeight = target.height + .5f;
                }
                if (p.heavyMissile || p.rapidMissile || p.artilleryShell)
                {
                    // Progress is age / flightTime clamped to 1, with the divisor floored at Step.
                    // The height blends origin to destination linearly and adds an arc that peaks
                    // at the midpoint. Artillery uses 4t(1 - t) and missiles sin(pi t), so with t
                    // = 0.5 both add the full arcHeight.
                    float traveled = Math.Min(1, p.age / Math.Max(Step, p.flightTime));
                    p.position = new Point(p.origin.x + (p.aim.x - p.origin.x) * traveled,
                        p.origin.z + (p.aim.z - p.origin.z) * traveled);
                    float destinationHeight = p.artilleryShell ? 0
                        : target != null ? target.height + .5f : .5f;
                    p.height = p.originHeight + (destinationHeight - p.originHeight) * traveled
                        + (p.artilleryShell ? 4 * traveled * (1 - traveled)
                        : (float)Math.Sin(Math.PI * traveled)) * p.arcHeight;
                    if (traveled < 1) continue;
                }
                else
                {
                    // A homing projectile covers 22 units per second (bombs 10) along the
                    // remaining 3D distance. It arrives when that distance fits in one step, or
                    // after 12 seconds of flight.
                    float horizontal = Point.Distance(p.position, p.aim), vertical = targetHeight - p.height;
                    float remaining = (float)Math.Sqrt(horizontal * horizontal + vertical * vertical);
                    float speed = p.bomb ? 10 : 22, step = Math.Min(1, speed * dt / Math.Max(.01f, remaining));
                    p.position = new Point(p.position.x + (p.aim.x - p.position.x) * step,
                        p.position.z + (p.aim.z - p.position.z) * step);
                    p.height += vertical * step;
                    if (remaining > speed * dt && p.age < 12) continue;
                }
                // Ground-impact effects point from the impact toward the aim at height 20. Other
                // effects point back at the shooter, or at the projectile's last position when the
                // shooter is gone.
                Entity source = Get(p.source);
                bool groundImpact = p.heavyMissile || p.bomb || p.artilleryShell;
                Point sourcePosition = groundImpact ? p.aim : source != null ? source.position : p.previousPosition;
                float sourceHeight = groundImpact ? 20f : source != null ? source.height + 1f : p.previousHeight;
                Events.Add(new SimEvent { type = p.artilleryShell ? "artillery_impact" : "explosion",
                    source = p.source,
                    target = p.target, team = p.team, from = p.position, fromHeight = p.height,
                    to = sourcePosition, toHeight = sourceHeight,
                    effectScale = p.rapidMissile ? .55f : p.heavyMissile ? 1.8f
                        : p.bomb ? 1.25f : 1});
                if (p.artilleryShell)
                {
                    ArtilleryImpact(p);
                }
                else if (p.bomb)
                {
                    // A bomb deals its full damage to every enemy whose definition is not airborne
                    // within 3.5 plus that unit's radius of the impact point.
                    const float blast = 3.5f, search = 6.75f;
                    foreach (Entity candidate in NearbyEntities(p.position, search))
                        if (candidate.Alive && candidate.team != p.team && !candidate.definition.airborne
                            && Point.Distance(candidate.position,p.position)
                            < blast + candidate.definition.radius)
                            Damage(candidate, p.damage, p.team, p.source);
                }
                else if (p.heavyMissile)
                {
                    // The direct target takes full damage; ground units nearby take splash.
                    const float splashRadius = 4.6f, search = 7.85f;
                    foreach (Entity candidate in NearbyEntities(p.position, search))
                    {
                        if (!candidate.Alive || candidate.team == p.team || candidate.definition.airborne) continue;
                        float range = Point.Distance(candidate.position, p.position);
                        float affected = splashRadius + candidate.definition.radius;
                        if (range > affected) continue;
                        float falloff = Math.Max(.18f,
                            1 - range / Math.Max(.01f, affected));
                        int damage = candidate == target ? p.damage
                            : Math.Max(1, (int)Math.Round(p.damage * falloff));
                        Damage(candidate, damage, p.team, p.source);
                    }
                }
                else if (target != null && Point.Distance(target.position, p.position) < target.definition.radius + 1)
                    Damage(target, p.damage, p.team, p.source);
                Projectiles.RemoveAt(i);
            }
        }
        /// <summary>
        /// Applies damage to an alive target, capped at its remaining hp so DamageDealt counts only
        /// hp actually removed. The victim first registers aggro toward the source. On a kill the
        /// kill goes to the given team, a structure's footprint is removed from Nav, a "destroyed"
        /// event is raised, and an hq loss decides the winner.
        /// </summary>
        void Damage(Entity target, int amount, int team, int sourceId = 0)
        {
            if (!target.Alive) return;
            if (sourceId != 0) RegisterAggro(target, Get(sourceId));
            amount = Math.Min(amount, target.hp); target.hp -= amount; DamageDealt += amount;
            target.lastDamagedTick = Tick;
            if (target.Alive) return;
            Teams[team].kills++;
            if (target.definition.Building)
            {
                Nav.Structure(target, -1);
                InvalidatePlacementTopologyCache();
            }
            Events.Add(new SimEvent { type = "destroyed", source = target.id, team = target.team,
                from = target.position, fromHeight = target.height + .5f });
            if (target.definition.id == "hq") Winner = team;
        }
        /// <summary>
        /// Every AI command runs through the same Apply checks as the player's, with team 1 forced.
        /// </summary>
        bool AIOrder(Order order) { order.team = 1; return Apply(order); }
        /// <summary>
        /// Counts team 1 units alive plus those queued: each producer with this kind queued adds
        /// queueCount + 1, the one in production plus those waiting.
        /// </summary>
        int Planned(string kind) { int n = Count(1, kind); foreach (Entity e in Entities) if (e.Alive && e.team == 1 && e.queued == kind) n += Math.Max(1, e.queueCount + 1); return n; }
        /// <summary>
        /// Each gate is checked before the order is built, and the chain stops at the first
        /// failure. Team 1 must afford one unit, have the research, stay under population, own an
        /// airfield for aircraft and have hangar space for fixed-wing. The producer's queue must be
        /// empty, so AI training never stacks onto a running batch.
        /// </summary>
        bool AITrain(Entity producer, string kind, int quantity = 1, bool auto = false)
        {
            Definition d = Catalog.Get(kind);
            return producer != null && producer.Ready && producer.queued == "" && Teams[1].credits >= d.cost
                && ResearchUnlocked(1, d) && Count(1) < MaxPopulation
                && (!d.airborne || Building(1,"airfield") != null)
                && (!d.fixedWing || HasHangarCapacity(1))
                && AIOrder(new Order { action = "train", entity = producer.id, kind = kind, quantity = quantity, auto = auto });
        }
        /// <summary>
        /// Places a structure for team 1 near its hq or any Ready construction yard. A new
        /// construction yard first tries arcs 12..15 units out toward the map centre. All other
        /// structures score sites on rings at 8, 11, 14, 17, 20 and 23 with 20 angles each. Only
        /// the four best are given the full placement check and tried.
        /// </summary>
        bool AIBuild(Entity hq, string kind)
        {
            if (Teams[1].credits < Catalog.Get(kind).cost) return false;
            var construction = new List<Entity>();
            if (hq != null && hq.Ready) construction.Add(hq);
            foreach (Entity e in Entities) if (e.Alive && e.Ready && e.team == 1
                && e.definition.id == "construction_yard" && !construction.Contains(e)) construction.Add(e);

            // A Construction Workshop goes forward, toward the map centre.
            if (kind == "construction_yard" && hq != null)
            {
                Point mapCentre = new(72, 72);
                // The forward arc spans nine angles 0.18 rad apart around the bearing from the hq
                // to (72, 72), so plus or minus 0.72 rad.
                double baseDirection = Math.Atan2(mapCentre.z - hq.position.z, mapCentre.x - hq.position.x);
                for (int radius = 12; radius <= 15; radius++)
                for (int arc = -4; arc <= 4; arc++)
                {
                    double angle = baseDirection + arc * .18;
                    // Sites are snapped to cell centres, the floor plus 0.5, matching how the
                    // other placement code samples the grid.
                    Point p = new((float)Math.Floor(hq.position.x + Math.Cos(angle) * radius) + .5f,
                        (float)Math.Floor(hq.position.z + Math.Sin(angle) * radius) + .5f);
                    if (p.x<4 || p.z<4 || p.x>139 || p.z>139 || !CanPlace(1,kind,p,out _)) continue;
                    if (AIOrder(new Order { action=
                        "build", kind=kind, x=p.x, z=p.z })) return true;
                }
            }

            // Score candidate sites around every construction structure, then try the best few.
            var preferred = new List<KeyValuePair<float,Point>>();
            for (int source=0; source<construction.Count; source++)
                for (int radius = 8; radius <= 25; radius += 3)
                for (int arc = 0; arc < 20; arc++)
                {
                    Entity builder = construction[source];
                    // The first source's ring is rotated by -0.18 rad and every other source's by
                    // 0.27, so that nearby sources do not sample identical angles.
                    double angle = arc * Math.PI * 2 / 20 + (source == 0 ? -.18 : .27);
                    Point p = new((float)Math.Floor(builder.position.x + Math.Cos(angle) * radius) + .5f,
                        (float)Math.Floor(builder.position.z + Math.Sin(angle) * radius) + .5f);
                    if (p.x<4 || p.z<4 || p.x>139 || p.z>139 || !CanPlace(1,kind,p,out _,false)) continue;
                    preferred.Add(new(AIBuildSiteScore(hq, kind, p), p));
                }
            preferred.Sort((a,b) => b.Key.CompareTo(a.Key));
            int attempts = Math.Min(4, preferred.Count);
            for (int i=0; i<attempts; i++)
            {
                Point p = preferred[i].Value;
                if (!CanPlace(1, kind, p, out _)) continue;
                if (AIOrder(new Order { action="build", kind=kind, x=p.x,z=p.z })) return true;
            }
            return false;
        }
        /// <summary>
        /// Higher is better. Clearance from any structure weighs 12 per unit, nearness to team 1
        /// buildings subtracts 0.35 per unit of distance, and distance from the hq adds 0.08, plus
        /// 0.2 more for construction yards. For example, clearance 3, nearest friendly 10 and hq
        /// distance 15 give 36 - 3.5 + 1.2 = 33.7.
        /// </summary>
        float AIBuildSiteScore(Entity hq, string kind, Point p)
        {
            float nearestStructure = float.MaxValue, nearestFriendly = float.MaxValue;
            foreach (Entity e in Entities) if (e.Alive && e.definition.Building)
            {
                float d = Point.Distance(e.position,p)-e.definition.radius-Catalog.Get(kind).radius;
                nearestStructure = Math.Min(nearestStructure,d);
            }
            foreach (Entity e in Entities) if (e.Alive && e.team == 1 && e.definition.Building)
                nearestFriendly = Math.Min(nearestFriendly, Point.Distance(e.position,p));
            float coreDistance = hq == null ? 0 : Point.Distance(hq.position,p);
            // Workshops prefer sites further from the Command Core.
            return nearestStructure*12 - nearestFriendly*.35f + coreDistance*.08f
                + (kind == "construction_yard" ? coreDistance*.2f : 0);
        }
        /// <summary>
        /// Walks a fixed priority list: three hubs, a relay, the three researches, then one of each
        /// production building. It acts on the first unmet item and returns. Once all are met it
        /// expands airfields and factories by planned army size, then gives every idle Ready
        /// producer a unit.
        /// </summary>
        void AIEconomyMissionOne(Entity hq)
        {
            if (ResourceHubs(1,true)<3) { AIPlan="Build alloy economy"; AIBuild(hq,"resource_hub"); return; }
            if (Building(1,"relay")==null && Count(1,"relay")==0) { AIPlan="Build signal lab"; AIBuild(hq,"relay"); return; }
            if (!Teams[1].aviationTech)
            {
                AIPlan="Research aviation doctrine";
                if (Teams[1].credits >= ResearchCost(ResearchAviation))
                    AIOrder(new Order { action="upgrade", kind=ResearchAviation });
                return;
            }
            if (!Teams[1].heavyArmorTech)
            {
                AIPlan="Research heavy armor";
                if (Teams[1].credits >= ResearchCost(ResearchHeavyArmor))
                    AIOrder(new Order { action="upgrade", kind=ResearchHeavyArmor });
                return;
            }
            if (!Teams[1].weaponsTech)
            {
                AIPlan="Research weapons";
                if (Teams[1].credits >= ResearchCost(ResearchWeapons))
                    AIOrder(new Order { action="upgrade", kind=ResearchWeapons });
                return;
            }
            if (Count(1,"airfield")==0) { AIPlan="Build airfield"; AIBuild(hq,"airfield"); return; }
            if (Count(1,"aircraft_factory")==0)
            {
                AIPlan="Build aircraft factory"; AIBuild(hq,"aircraft_factory"); return;
            }
            if (Count(1,"foundry")==0) { AIPlan="Build tank factory"; AIBuild(hq,"foundry"); return; }
            if (Count(1,"missile_factory")==0) { AIPlan="Build missile factory"; AIBuild(hq,"missile_factory"); return; }

            // Planned counts include queued units, so these thresholds react to orders already
            // paid for.
            int plannedAir = Planned("fighter") + Planned("bomber") + Planned("helicopter");
            int plannedGround = Planned("ranger") + Planned("bulwark") + Planned("missile_truck");
            if (plannedAir < 8 && Count(1,"airfield") < 3)
            { AIPlan="Expand air operations"; AIBuild(hq,"airfield"); return; }
            if (plannedAir >= 8 && Count(1,"aircraft_factory") < 2)
            { AIPlan="Expand aircraft production"; AIBuild(hq,"aircraft_factory"); return; }
            if (plannedGround >= 8 && Count(1,"foundry") < 2)
            { AIPlan="Expand ground production"; AIBuild(hq,"foundry"); return; }

            foreach (Entity producer in Entities.ToArray())
                if (producer.Alive && producer.Ready && producer.team == 1 && producer.queued == "")
            {
                if (producer.definition.id == "aircraft_factory")
                {
                    // Aircraft factories cycle fighter, fighter, bomber, helicopter across AI ticks.
                    int slot = aiAircraftCycle++ % 4;
                    AITrain(producer, slot == 3 ? "helicopter" : slot == 2 ? "bomber" : "fighter", 1, true);
                }
                else if (producer.definition.id == "foundry")
                    AITrain(producer,Planned("bulwark") < Math.Max(3,Planned("ranger")/3)
                        ? "bulwark" : "ranger",1,true);
                else if (producer.definition.id == "missile_factory") AITrain(producer,"missile_truck",1,true);
            }
            AIPlan = "Mobilize mixed army";
        }
        /// <summary>
        /// Chooses team 1's next construction, research and training for a standard battle. Danger
        /// near the base comes first, with a turret near a visible enemy. Next come a lost foundry,
        /// then two Ready hubs, then a priority chain that picks at most one structure. After that
        /// it trains aircraft against visible air or up to a target count, and keeps every producer
        /// busy.
        /// </summary>
        void AIEconomy(Entity hq, bool danger)
        {
            if (MissionOne) { AIEconomyMissionOne(hq); return; }
            // Sites are sampled on rings of radius 6..14 step 2 with 16 angles around each armed
            // player unit team 1 can see. The first placeable one gets the turret; if none works
            // the turret is placed near the base.
            if (danger && Count(1, "turret") == 0)
            {
                AIPlan = "Defend base"; bool built = false;
                foreach (Entity e in Entities)
                {
                    if (!e.Alive || e.team != 0 || e.definition.damage <= 0 || !CanSee(1,e.position)) continue;
                    for (int radius=6; radius<=14 && !built; radius+=2)
                    for (int angle=0; angle<16 && !built; angle++)
                    {
                        double a = angle*Math.PI*2/16;
                        Point p = new(e.position.x+(float)Math.Cos(a)*radius, e.position.z+(float)Math.Sin(a)*radius);
                        if (p.x<4 || p.z<4 || p.x>139 || p.z>139 || !CanPlace(1,"turret",p,out _)) continue;
                        built = AIOrder(new Order { action="build", kind="turret",x=p.x,z=p.z });
                    }
                    if (built) break;
                }
                if (!built) AIBuild(hq,"turret");
                return;
            }
            if (aiLostBuildings.Contains("foundry") && Count(1,"foundry")==0 && Planned("foundry")==0)
            {
                AIPlan = "Rebuild tank factory";
                if (AIBuild(hq,"foundry")) return;
            }
            const int maxEconomyStructures = 7;
            // Under two Ready hubs, the only action is another hub. The hub is skipped when seven
            // already exist, counting unfinished ones.
            if (ResourceHubs(1, false) < 2) { AIPlan = "Expand alloy economy";
                if (ResourceHubs(1, true) < maxEconomyStructures) AIBuild(hq, "resource_hub");
                return; }
            string want = null;
            int groundUnits = Count(1,"ranger") + Count(1,"bulwark");
            int air = Count(1,"fighter")+Count(1,"bomber");
            // Extra missile factories and foundries become eligible only once team 1 fields 16 or
            // more fighters and bombers.
            bool justifiedMissiles = air >= 16;
            // The chain takes the first branch that applies. Branches that start research set no
            // want, so nothing is built on that call.
            if (Count(1,"foundry")==0) want="foundry";
            else if (Count(1,"relay")==0) want="relay";
            else if (!Teams[1].aviationTech)
            {
                AIPlan="Research aviation doctrine";
                if (Teams[1].credits >= ResearchCost(ResearchAviation))
                    AIOrder(new Order { action=
                        "upgrade", kind=ResearchAviation });
            }
            else if (!MissionOne && Count(1,"construction_yard")==0) want="construction_yard";
            else if (Teams[1].aviationTech && Count(1,"airfield")<1) want="airfield";
            else if (want == null && Building(1,"airfield")!=null && Count(1,"aircraft_factory") < 1) want="aircraft_factory";
            else if (want == null && Teams[1].aviationTech && Count(1,"airfield")<5) want="airfield";
            else if (want == null && Building(1,"airfield")!=null && Count(1,"aircraft_factory") < 3) want = "aircraft_factory";
            else if (want == null && danger && Count(1, "turret") < 5) want = "turret";
            else if (want == null && Count(1,"missile_factory")==0 && groundUnits>=4) want="missile_factory";
            else if (want == null && Building(1,"relay")!=null && !Teams[1].weaponsTech)
            { AIPlan="Research weapon technology";
                if (Teams[1].credits >= ResearchCost(ResearchWeapons))
                    AIOrder(new Order { action=
                        "upgrade", kind=ResearchWeapons }); }
            else if (want == null && Building(1,"relay")!=null && !Teams[1].heavyArmorTech)
            { AIPlan="Research heavy armor";
                if (Teams[1].credits >= ResearchCost(ResearchHeavyArmor))
                    AIOrder(new Order { action=
                        "upgrade", kind=ResearchHeavyArmor }); }
            else if (want == null && justifiedMissiles && Count(1,"missile_factory") < 2) want = "missile_factory";
            else if (want == null && justifiedMissiles && Teams[1].heavyArmorTech
                     && Count(1,"foundry") < 3) want = "foundry";
            else if (want == null && Count(1,"turret") < 7) want="turret";
            else if (want == null && Planned("fighter")+Planned("bomber") >= 8
                     && Count(1, "airfield") < 8) want = "airfield";
            if (want != null) { AIPlan = "Build " + want; AIBuild(hq, want); }

            // Only count enemy units that this faction has actually seen.
            int visibleAir = 0;
            int visibleGuards = 0;
            foreach (Entity e in Entities)
                if (e.Alive && e.team == 0 && CanSee(1,e.position))
                {
                    if (e.definition.airborne) visibleAir++;
                    if (e.definition.id is "bulwark" or "turret") visibleGuards++;
                }

            Entity air_factory = Building(1,"aircraft_factory");
            // Until the first wave has launched, the air target is 8 fighters and bombers;
            // afterwards it is 16, or half the ground units if larger.
            int expectedAir = Waves == 0 ? 8 : 16;
            if (air_factory!=null && air_factory.queued == ""
                && HasHangarCapacity(1)
                && Teams[1].aviationTech
                     && (visibleAir > 0 || Planned("fighter") + Planned("bomber")
                         < Math.Max(expectedAir, groundUnits / 2)))
            {
                // Bombers are chosen only when no player aircraft are visible and planned fighters
                // outnumber planned bombers.
                string kind = visibleAir <= 0 && Planned("fighter") > Planned("bomber") ? "bomber" : "fighter";
                AIPlan = "Prepare air strike"; AITrain(air_factory, kind);
            }

            foreach (Entity producer in Entities.ToArray())
                if (producer.Alive && producer.team == 1)
            {
                if (producer.definition.id == "foundry")
                {
                    // The bulwark target is groundUnits / 3, at least 4, and 2 more while in danger.
                    int modest = Math.Max(4, groundUnits / 3 + (danger ? 2 : 0));
                    AITrain(producer, Teams[1].heavyArmorTech
                                      && Planned("bulwark") < modest ? "bulwark" : "ranger");
                }
                if (producer.definition.id == "missile_factory"
                    && Planned("missile_truck") < Math.Max(8, groundUnits / 3 + 3))
                    AITrain(producer, "missile_truck");
                if (producer.definition.id == "aircraft_factory")
                {
                    // With full hangars the fixed-wing order fails. Helicopters are tried next, up
                    // to 5 planned, because HasHangarCapacity is not checked for them.
                    string production = !Teams[1].aviationTech ? "helicopter"
                        : visibleAir <= 0 && Planned("fighter") > Planned("bomber")
                            ? "bomber" : "fighter";
                    if (!AITrain(producer, production)
                        && !HasHangarCapacity(1) && Planned("helicopter") < 5)
                        AITrain(producer, "helicopter");
                }
            }
        }
        /// <summary>
        /// Keeps at most two team 1 structures repairing. Damaged ones are sorted by health
        /// fraction with the hq shifted 0.35 lower, so an hq at 80% (0.45) goes before a relay at
        /// 50%. Each start needs 6 or more credits and the repair delay to have passed.
        /// </summary>
        void AIRepairStructures()
        {
            // At most two structures repair at a time.
            var damaged = new List<Entity>();
            int active = 0;
            foreach (Entity e in Entities)
                if (e.Alive && e.team == 1 && e.definition.Building)
                {
                    if (e.repairing) { active++; continue; }
                    if (e.hp < e.definition.hp) damaged.Add(e);
                }
            if (active >= 2) return;
            damaged.Sort((a, b) =>
            {
                // Headquarters repairs first.
                float aHealth = (float)a.hp / Math.Max(1, a.definition.hp)
                    + (a.definition.id == "hq" ? -.35f : 0);
                float bHealth = (float)b.hp / Math.Max(1, b.definition.hp)
                    + (b.definition.id == "hq" ? -.35f : 0);
                return aHealth.CompareTo(bHealth);
            });
            foreach (Entity target in damaged)
            {
                if (active >= 2 || Teams[1].credits < 6) break;
                if (!RepairReady(target, 1)) continue;   // recent fire interrupts regeneration
                if (AIOrder(new Order { action = "repair", entity = target.id }))
                { active++; AIPlan = "Repair " + target.definition.name; }
            }
        }
        /// <summary>
        /// Picks the best player entity that team 1 can see and the unit can attack within radius
        /// of its surface. The base score depends on the unit's role, gets up to 38 more for
        /// damage, and loses 1.8 per unit of distance. For example, a fighter scores 300 - 9 = 291
        /// for a full-health aircraft 5 away.
        /// </summary>
        Entity AITarget(Entity unit, float radius)
        {
            Entity best = null; float bestScore = float.MinValue;
            foreach (Entity candidate in Entities)
            {
                if (!candidate.Alive || candidate.team != 0 || !CanSee(1, candidate.position)
                    || !CanAttack(unit, candidate)) continue;
                float d = Point.Distance(unit.position, candidate.position) - candidate.definition.radius;
                if (d > radius) continue;
                bool building = candidate.definition.Building;
                float score = candidate.definition.damage > 0 ? 48 : 12;
                if (unit.definition.id == "missile_truck") score = building
                    ? (candidate.definition.id == "hq"?260
                        : candidate.definition.id is "aircraft_factory" or "missile_factory"?230:165) : 85;
                else if (unit.definition.id == "bomber") score = building
                    ? (candidate.definition.id == "hq"?300:230) : 55;
                else if (unit.definition.id == "fighter") score = candidate.definition.airborne ? 300
                    : candidate.definition.id == "airfield" ? 170
                    : candidate.definition.damage > 0 ? 95 : 35;
                else if (unit.definition.id == "helicopter") score = building
                    ? (candidate.definition.id=="turret"?150:100)
                    : candidate.definition.damage>0?125:40;
                else if (building) score = candidate.definition.id == "hq" ? 95 : candidate.definition.damage > 0 ? 120 : 55;
                score += 38 * (1 - (float)candidate.hp / Math.Max(1, candidate.definition.hp));
                score -= d * 1.8f;
                if (score > bestScore) { bestScore = score; best = candidate; }
            }
            return best;
        }
        /// <summary>
        /// Scores the player buildings team 1 knows about: factories highest, the hq 75, which
        /// rises by 150 when three or fewer player entities remain. A visible building under 35% hp
        /// gets +50, and each visible armed guard within 13 costs 12. Without any, it aims at the
        /// hq's mirror point, Size - x and Size - z.
        /// </summary>
        Point AIObjective(Entity hq)
        {
            Entity best = null; float bestValue = float.MinValue;
            foreach (Entity b in Entities)
            {
                if (!b.Alive || b.team != 0 || !b.definition.Building || !IsKnown(1,b)) continue;
                float value = b.definition.id == "hq" ? 75
                    : b.definition.id == "aircraft_factory" ? 125
                    : b.definition.id == "missile_factory" ? 115
                    : b.definition.id == "foundry" ? 105 : 35;
                if (b.definition.id == "hq" && Count(0) <= 3) value += 150; // finish the core once few defenders remain
                if (CanSee(1,b.position) && b.hp < b.definition.hp * .35f) value += 50; // exploit a visible collapse

                foreach (Entity guard in Entities)
                    if (guard.Alive && guard.team == 0 && CanSee(1,guard.position) && guard.definition.damage > 0
                        && Point.Distance(guard.position, b.position) < 13) value -= 12;
                if (value > bestValue) { bestValue = value; best = b; }
            }
            return best != null ? best.position : new(Navigation.Size - hq.position.x, Navigation.Size - hq.position.z);
        }
        /// <summary>
        /// Tries six points 10 units around the hq and keeps the open, in-bounds one farthest from
        /// team buildings, scoring 10 per unit of clearance minus the distance to the hq. If none
        /// is open, the first anchor is returned unchecked.
        /// </summary>
        Point AIDefensiveRally(Entity hq)
        {
            // Hold at an open tile around the command structure, away from other buildings.
            Point[] anchors = { new(hq.position.x, hq.position.z + 10),
                new(hq.position.x + 10, hq.position.z + 10), new(hq.position.x - 10, hq.position.z + 10),
                new(hq.position.x + 10, hq.position.z), new(hq.position.x - 10, hq.position.z),
                new(hq.position.x, hq.position.z - 10) };
            Point best = anchors[0]; float bestScore = float.MinValue;
            foreach (Point candidate in anchors)
            {
                if (!Nav.Open(candidate) || candidate.x<4||candidate.z<4||candidate.x>140||candidate.z>140) continue;
                float nearest = 1000;
                foreach (Entity b in Entities) if (b.Alive && b.team == hq.team && b.definition.Building)
                    nearest = Math.Min(nearest, Point.Distance(candidate,b.position)-b.definition.radius);
                float score = nearest * 10 - Point.Distance(candidate, hq.position);
                if (score>bestScore) { bestScore=score; best=candidate; }
            }
            return best;
        }
        // Spread a squad around a rally point instead of sending every unit to the
        // same coordinate: slot 0 takes the point, later slots a spiral around it.
        Point AIFormationPoint(Point center, int slot)
        {
            // Slot 0 gets the centre. Slot n sits at the golden angle times n on a radius of 3.2 +
            // sqrt(n) * 2.35; for example slot 4 is 7.9 from the centre.
            if (slot <= 0) return center;
            double angle = slot * 2.399963229728653;              // golden angle
            float radius = ArtilleryBlastRadius + (float)Math.Sqrt(slot) * (MaxTrafficBodyRadius - .15f);
            return new(center.x + (float)Math.Cos(angle) * radius,
                       center.z + (float)Math.Sin(angle) * radius);
        }
        /// <summary>
        /// Takes the point `distance` along the hq-to-objective line if open. Otherwise it takes
        /// the first open in-bounds point on rings 3, 6, 9 and 12 with 16 angles each, and finally
        /// falls back to the defensive rally.
        /// </summary>
        Point AIForwardRally(Entity hq, Point objective, float distance)
        {
            Point preferred = Point.Towards(hq.position, objective, distance);
            if (Nav.Open(preferred)) return preferred;
            for (int radius=3; radius<=12; radius+=3)
            for (int angle=0; angle<16; angle++)
            {
                double a = angle*Math.PI*2/16;
                Point p = new(preferred.x+(float)Math.Cos(a)*radius, preferred.z+(float)Math.Sin(a)*radius);
                if (p.x<4||p.z<4||p.x>140||p.z>140||!Nav.Open(p)) continue;
                return p;
            }
            return AIDefensiveRally(hq);
        }
        /// <summary>
        /// Issues per-unit orders for team 1 every AI pass. It finds the worst visible threat near
        /// the base, may reserve a counterattack group, then sets each combat unit to fight nearby
        /// enemies, defend, follow the current wave, pull back or gather at the rally. Finally it
        /// may launch a counterattack or a planned assault wave.
        /// </summary>
        void AITactics(Entity hq)
        {
            Entity attack = null; float threat = float.MinValue;
            // Threat is damage * 2, plus 25 for aircraft, minus distance to the hq, counted only
            // within 34 units.
            foreach (Entity e in Entities)
                if (e.Alive && e.team == 0 && CanSee(1,e.position) && e.definition.damage > 0
                    && Point.Distance(e.position,hq.position) < 34
                    && e.definition.damage*2 + (e.definition.airborne?25:0)
                       - Point.Distance(e.position,hq.position) > threat)
                    { attack=e; threat=e.definition.damage*2 + (e.definition.airborne?25:0) - Point.Distance(e.position,hq.position); }

            var combat = new List<Entity>();
            var groupCandidates = new List<Entity>();
            foreach (Entity e in Entities) if (e.Alive && e.team == 1 && !e.definition.Building
                && e.definition.damage > 0) combat.Add(e);
            aiAssault.RemoveWhere(id => Get(id) == null);
            Point objective = AIObjective(hq);
            int quorum = MissionOne ? 8 : 5;
            var reservedGuards = new HashSet<int>();
            // A crisis counterattack is considered only while no wave is active.
            if (attack != null && aiAssault.Count == 0)
            {
                var crisisCandidates = new List<Entity>();
                foreach (Entity e in combat)
                    if ((!e.definition.fixedWing || e.flight == "parked" || e.flight == "flying")
                        && e.hp >= e.definition.hp * .5f) crisisCandidates.Add(e);
                if (crisisCandidates.Count >= quorum)
                {
                    crisisCandidates.Sort((a,b) => Point.Distance(a.position,hq.position).CompareTo(
                        Point.Distance(b.position,hq.position)));
                    // The closest units stay home; the rest form a counterattack group.
                    int count = Math.Min(crisisCandidates.Count - 3,
                        Math.Max(3, MissionOne ? crisisCandidates.Count / 4 : crisisCandidates.Count / 3));
                    for (int i=count; i<crisisCandidates.Count; i++) reservedGuards.Add(crisisCandidates[i].id);
                }
            }
            int waveMinimum = MissionOne ? 12 : 8;
            bool waveReady = combat.Count >= waveMinimum;
            Point rally = waveReady
                ? MissionOne ? AIForwardRally(hq, objective, 24) : AIForwardRally(hq, objective, 18)
                : AIDefensiveRally(hq);
            int groupSlot = 0;
            foreach (Entity e in combat)
            {
                // Slots count every combat unit, including skipped ones, so each unit keeps a
                // stable position in formation.
                int slot = groupSlot++;
                if (e.definition.fixedWing && (e.flight == "returning" || e.flight == "landing" || e.flight == "takeoff")) continue;
                if (reservedGuards.Contains(e.id)) { groupCandidates.Add(e); continue; }
                // A fixed-wing unit under 40% hp or without ammunition is sent home and leaves the
                // wave. A parked one just stays down.
                if (e.definition.fixedWing && (e.hp < e.definition.hp * .4f || e.ammo == 0))
                {
                    if (e.flight != "parked") { AIOrder(new Order { action = "return", entity = e.id }); AIRetreats++; aiAssault.Remove(e.id); }
                    continue;
                }
                if (aiRetreatUntil.TryGetValue(e.id, out int until) && Tick < until) continue;
                // The local search radius is max(range + 3, 12).
                Entity nearby = AITarget(e, Math.Max(e.definition.range + 3, 12));
                if (nearby != null)
                {
                    // Local power sums the hp of armed units within 15. Player units count only if
                    // visible and able to hit this unit.
                    float attackerPower=0, defenderPower=0;
                    foreach (Entity local in Entities) if (local.Alive
                        && local.definition.damage > 0 && Point.Distance(local.position,e.position)<15)
                        if (local.team==1) attackerPower += local.hp;
                        else if (CanSee(1,local.position) && CanAttack(local,e)) defenderPower += local.hp;
                    // Aircraft return for service instead of retreating.
                    if (!e.definition.fixedWing && e.hp < e.definition.hp * .35f
                        && defenderPower > attackerPower * 1.4f
                        && Point.Distance(e.position,hq.position) > 25)
                    {
                        AIOrder(new Order { action="move", entity=e.id, x=rally.x,z=rally.z });
                        aiRetreatUntil[e.id] = Tick + 150; aiAssault.Remove(e.id); AIRetreats++;
                    }
                    else if (e.target != nearby.id || e.order != "attack") AIOrder(new Order { action = "attack", entity = e.id, target = nearby.id });
                }
                else if (attack != null)
                {
                    if (!CanAttack(e, attack)) continue;
                    if (e.target != attack.id || e.order != "attack") { AIOrder(new Order { action = "attack", entity = e.id, target = attack.id }); AIDefenses++; }
                    aiAssault.Remove(e.id);
                }
                else if (aiAssault.Contains(e.id))
                {
                    // Members head for the stage until one is within 10 of it or 180 ticks pass,
                    // then for the objective.
                    Point destination = Point.Distance(e.position,aiStage)<10 || Tick-aiWaveStarted>180
                        ? aiWaveObjective : aiStage;
                    // After 50 blocked ticks away from its destination, a member is re-sent as a
                    // forced move to its own spiral spot around the stage.
                    if (e.waitTicks >= TrafficStuckThresholdTicks && Point.Distance(e.position, e.destination) > 3)
                    {
                        Point remote = AIFormationPoint(aiStage, slot);
                        AIOrder(new Order { action = "move", entity = e.id, x = remote.x, z = remote.z,
                            moveStyle = MoveStyle.Forced });
                    }
                    else if (e.order != "attack" && (e.order != "attack_move"
                        || Point.Distance(e.destination, destination) > 8))
                        AIOrder(new Order { action = "attack_move", entity = e.id,
                        x = destination.x, z = destination.z });
                }
                else if (e.hp < e.definition.hp * .5f)
                {
                    if (waveReady && !e.definition.fixedWing
                        && Point.Distance(e.position, rally) > 8 && e.order != "move")
                        AIOrder(new Order { action = "move", entity = e.id, x = rally.x, z = rally.z });
                }
                else
                {
                    groupCandidates.Add(e);
                    if (waveReady && !e.definition.fixedWing && Point.Distance(e.position,rally) > 8 && e.order != "move")
                    {
                        // Spiral around the rally, do not order the whole squad to one identical point.
                        Point formation = AIFormationPoint(rally, slot);
                        AIOrder(new Order { action = "move",
                            entity = e.id, x = formation.x, z = formation.z });
                    }
                }
            }
            // The reserved units attack-move to a forward stage as a new wave, and the next
            // planned assault is pushed back.
            if (attack != null && reservedGuards.Count >= quorum)
            {
                // A base attack launches the reserved group as a counterattack wave.
                int[] ids = new int[reservedGuards.Count]; reservedGuards.CopyTo(ids);
                aiWaveObjective = objective;
                aiStage = AIForwardRally(hq, objective,MissionOne?24:18);
                aiWaveStarted=Tick;
                if (AIOrder(new Order { action = "attack_move",
                    ids = ids, x = aiStage.x, z = aiStage.z }))
                {
                    foreach(int id in ids) aiAssault.Add(id); Waves++;
                    nextAssault = Tick + (MissionOne ? 180 : 320);
                    AIPlan = "Counterattack enemy base";
                }
            }
            else if (attack != null) AIPlan = "Defend base";
            else if (!waveReady || groupCandidates.Count<waveMinimum) AIPlan="Assemble assault group";
            else if (Tick >= nextAssault && groupCandidates.Count>=waveMinimum)
            {
                groupCandidates.Sort((a,b) => Point.Distance(a.position,hq.position).CompareTo(Point.Distance(b.position,hq.position)));
                // Keep the units closest to the base back for local defense.
                int count = MissionOne ? Math.Min(groupCandidates.Count-3, Math.Max(4, groupCandidates.Count/8))
                                       : Math.Min(groupCandidates.Count-3, Math.Max(3,groupCandidates.Count/3));
                var ids = new List<int>();
                for (int i=count; i<groupCandidates.Count; i++) ids.Add(groupCandidates[i].id);
                if (ids.Count >= waveMinimum)
                {
                    aiWaveObjective = objective;
                    // Planned waves stage 48 or 42 units along the hq-to-objective line, farther
                    // out than counterattacks.
                    aiStage = Point.Towards(hq.position,objective,MissionOne?48:42);
                    aiWaveStarted=Tick;
                    if (AIOrder(new Order { action="attack_move",
                    ids = ids.ToArray(), x = aiStage.x, z = aiStage.z }))
                    {
                        foreach(int id in ids) aiAssault.Add(id); Waves++;
                        nextAssault = Tick + (MissionOne ? 180 : 320);
                        AIPlan = MissionOne ? "Launch total-war assault" : "Stage combined assault";
                    }
                }
            }
        }
        /// <summary>
        /// Runs team 1's decisions every 20 ticks (2 seconds), and only while its hq is Ready.
        /// Repairs are handled first, then the economy, then tactics.
        /// </summary>
        void UpdateAI()
        {
            Entity hq = Building(1, "hq");
            if (hq == null || Tick % 20 != 0) return;
            AIRepairStructures();
            bool danger = false;
            // Danger means a visible armed player unit within 30 of the hq.
            foreach (Entity e in Entities)
                if (e.Alive && e.team == 0 && e.definition.damage > 0 && CanSee(1, e.position)
                    && Point.Distance(e.position, hq.position) < 30) { danger = true; break; }
            AIEconomy(hq, danger);
            AITactics(hq);
        }
        /// <summary>
        /// Airborne entities path and collide against airNav; every other entity uses Nav.
        /// </summary>
        Navigation NavigationFor(Entity e) => e.definition.airborne ? airNav : Nav;
        /// <summary>
        /// Ground pairs always share a layer. Air pairs share one only when their heights differ by
        /// less than 2.5. A ground and an air entity never do.
        /// </summary>
        static bool SameLayer(Entity a, Entity b) => a.definition.airborne == b.definition.airborne
            && (!a.definition.airborne || Math.Abs(a.height - b.height) < MaxTrafficBodyRadius);
        /// <summary>
        /// Parked aircraft count as ground targets. CanAttack below requires anti-air to hit any
        /// other airborne target, and air-only weapons can hit nothing else.
        /// </summary>
        static bool IsAirborneTarget(Entity e) => e.definition.airborne && e.flight != "parked";
        // Flying units can only be hit by anti-air weapons. Parked aircraft are
        // ground targets again.
        public static bool CanAttack(Entity a, Entity b) =>
            a.definition.damage > 0 && (!a.definition.airOnly || IsAirborneTarget(b))
            && (!IsAirborneTarget(b) || a.definition.antiAir);
        public static bool IsArtillery(Entity e) => e.definition.id == "sp_artillery";
        // Artillery and missile launchers brace before firing.
        public static bool UsesDeployment(Entity e) => IsArtillery(e) || e.definition.id == "skyguard"
            || e.definition.id=="missile_truck";
        /// <summary>
        /// Artillery braces in 1.5 seconds and the other launchers (skyguard, missile_truck) in 2.
        /// </summary>
        public static float DeploymentDuration(Entity e) => IsArtillery(e) ? 1.5f : 2f;
        /// <summary>
        /// Clears deployment, aim and salvo state. A launcher that was extended or extending starts
        /// a 0.8-second retraction from its current extension. For example, 1 second into a
        /// 2-second deploy gives retractionStart 0.5.
        /// </summary>
        static void ResetLauncherDeployment(Entity e)
        {
            if (UsesDeployment(e) && (e.deployed || e.deploymentClock>0))
            {
                // Start the retraction animation from wherever the launcher
                // actually is rather than snapping flat.
                e.retractionStart = e.deployed ? 1
                    : Math.Min(1, e.deploymentClock / DeploymentDuration(e));
                e.retractionClock = .8f;
            }
            e.deployed=false; e.deploymentClock=0; e.aimClock=0; e.aimedTarget=0;
            e.hasAimedPosition = false; e.salvoRemaining=0; e.salvoTarget=0; e.salvoIndex=0; e.salvoClock=0;
        }
        /// <summary>
        /// Two airborne entities with real ids never block each other. Only probe entities with id
        /// 0, such as spawn-site checks, still test air-to-air overlap.
        /// </summary>
        static bool FreeFlightTraffic(Entity a, Entity b)
            => a.id != 0 && b.id != 0 && a.definition.airborne && b.definition.airborne;
        /// <summary>
        /// An entity is known to a team if it is alive and either belongs to that team or stands on
        /// a visible cell. An enemy building seen earlier stays known while its id is remembered,
        /// even under fog.
        /// </summary>
        public bool IsKnown(int team, Entity e) => e != null
            && ((e.Alive && (e.team == team || CanSee(team,e.position)))
            || knownBuildings[team].Contains(e.id));
        /// <summary>
        /// Adds cost to congested path cells. It counts every alive ground unit listed in the grid
        /// cells that cover a padded square of 7.5 around the point; the grid itself applies no
        /// distance test. For example, four units give (4 - 1) * 3 = 9.
        /// </summary>
        int TrafficPenalty(Point p)
        {
            TrafficDensitySamples++;
            int congestion = 0;
            foreach (Entity e in NearbyEntities(p, 6.5f))
                if (e.Alive && !e.definition.Building && !e.definition.airborne) congestion++;
            return Math.Max(0, congestion - 1) * 3;
        }
        /// <summary>
        /// Drops the unit's group slot and resets the progress counters that decide settling.
        /// </summary>
        void ReleaseMovementSlot(Entity e)
        {
            if (e == null) return;
            e.movementPlanId = 0; e.movementSlot = default(Point); e.hasMovementSlot = false;
            e.movementNoProgressTicks = 0; e.movementRepathAttempts = 0; e.movementSettled = false;
        }
        // Slots reserved by other movement plans are kept free when planning a new one.
        bool ReservedMovementSlotFree(Point point, Entity actor, int planId, float radius)
        {
            // A point is rejected when it comes within radius + the other's body + 0.18 of a
            // ground slot reserved by a different plan. Slots of the plan being built are ignored.
            foreach (Entity other in Entities)
            {
                if (other == actor || !other.Alive || other.definition.Building
                    || other.definition.airborne || !other.hasMovementSlot) continue;
                if (other.movementPlanId == planId) continue;
                if (Point.Distance(point, other.movementSlot)
                    < radius + BodyRadius(other) + MovementSlotClearance)
                {
                    MovementSlotConflicts++; return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Points closer than 0.15 count as the same slot when removing duplicates.
        /// </summary>
        bool SamePoint(Point a, Point b) => Point.Distance(a, b) < .15f;
        /// <summary>
        /// Assigns each ground member of a multi-unit move its own reserved destination. Spacing is
        /// max(3.1, 2r + 0.65) for the largest body r, so r = 1.5 gives 3.65. Ring points are
        /// snapped to nearby free cells with duplicates removed, then wider rings fill any
        /// shortfall. Each unit, in id order, takes the nearest unused slot.
        /// </summary>
        Dictionary<int, Point> PlanMovementSlots(int[] ids, Point centre)
        {
            var actors = new List<Entity>();
            foreach (int id in ids)
            {
                Entity e = Get(id);
                if (e != null && !e.definition.Building && !e.definition.airborne) actors.Add(e);
            }
            // A lone unit or an all-aircraft selection gets no plan, and Apply falls back to its
            // own formation points.
            if (actors.Count <= 1) return null;
            foreach (Entity e in actors) ReleaseMovementSlot(e);
            int planId = nextMovementPlanId++;
            MovementSlotPlans++;
            // Slots are sized for the largest body in the group.
            Entity slotProbe = actors[0];
            float slotRadius = BodyRadius(slotProbe);
            foreach (Entity e in actors) { float r = BodyRadius(e); if (r > slotRadius) { slotRadius = r; slotProbe = e; } }
            float spacing = MovementSlotSpacing;
            spacing = Math.Max(spacing, slotRadius * 2 + .65f);
            var generated = new List<Point>();
            var seen = new List<Point>();
            int searchAttempts = Math.Max(256, actors.Count * 8);
            for (int attempt = 0; attempt < searchAttempts && generated.Count < actors.Count; attempt++)
            {
                // The attempt index walks CircularFormationPoint ring by ring outward, so slots
                // fill from the centre.
                Point probe = CircularFormationPoint(centre, spacing, attempt, actors.Count);
                Navigation nav = NavigationFor(slotProbe);
                if (!nav.Open(probe) || !nav.CanFit(probe, slotRadius + .04f)) continue;
                Point slot = nav.Nearest(probe, q => InsideMovementBounds(slotProbe, q)
                    && nav.Open(q) && nav.CanFit(q, slotRadius + .04f)
                    && ReservedMovementSlotFree(q, slotProbe, planId, slotRadius));
                if (!nav.Open(slot) || !nav.CanFit(slot, slotRadius + .04f)) continue;
                bool duplicate = false;
                foreach (Point p in seen) if (SamePoint(p, slot)) { duplicate = true; break; }
                if (duplicate) continue;
                seen.Add(slot); generated.Add(slot);
            }
            // Fall back to widening rings around the centre until every unit has a slot.
            if (generated.Count < actors.Count) for (int ring = 1; ring < 32 && generated.Count < actors.Count; ring++)
            {
                int cells = Math.Max(8, ring * 8);
                for (int i = 0; i < cells && generated.Count < actors.Count; i++)
                {
                    double a = 2 * Math.PI * i / cells;
                    Point p = new(centre.x + (float)Math.Sin(a) * spacing * ring,
                        centre.z + (float)Math.Cos(a) * spacing * ring);
                    Navigation nav = NavigationFor(slotProbe);
                    if (!nav.Open(p) || !nav.CanFit(p, slotRadius + .04f)
                        || !ReservedMovementSlotFree(p, slotProbe, planId, slotRadius)) continue;
                    bool duplicate = false;
                    foreach (Point s in seen) if (SamePoint(s, p)) { duplicate = true; break; }
                    if (duplicate) continue;
                    seen.Add(p); generated.Add(p);
                }
            }
            var result = new Dictionary<int, Point>();
            var used = new HashSet<int>();
            foreach (Entity actor in actors)
            {
                Point best = default(Point);
                float bestDistance = float.MaxValue;
                int bestIndex = -1;
                for (int i=0;i<generated.Count;i++)
                {
                    if (used.Contains(i)) continue;
                    float d=Point.Distance(actor.position,generated[i]);
                    if (d<bestDistance) { bestDistance=d; best=generated[i]; bestIndex=i; }
                }
                // A unit left without a generated slot gets the raw circular point for its index,
                // unchecked, and the shortfall is counted as a conflict.
                if (bestIndex<0) { best = CircularFormationPoint(centre, spacing, result.Count, actors.Count); MovementSlotConflicts++; }
                else used.Add(bestIndex);
                actor.movementPlanId = planId; actor.movementSlot = best; actor.hasMovementSlot = true;
                result[actor.id]=best; MovementSlotAssignments++;
            }
            return result;
        }
        /// <summary>
        /// A unit without a slot waits 0.5 seconds between repaths. A slotted unit waits 0.5 plus
        /// 0.1 for each blocked tick up to 25, capped at 3; for example 10 blocked ticks give 1.5
        /// seconds.
        /// </summary>
        float MovementRepathDelay(Entity e)
        {
            // A unit blocked while heading to its slot backs off a little longer each time.
            if (e == null || !e.hasMovementSlot) return 0.5f;
            return Math.Min(3f, .5f + Math.Min(25, e.waitTicks) * Step);
        }
        bool AtMovementDestination(Entity e)
        {
            if (e == null) return false;
            // A slotted unit counts as arrived within max(1.1, body + 0.25) of its destination, so
            // crowded slots settle without exact contact. Others must come within one Step.
            float arrival = e.hasMovementSlot ? Math.Max(1.1f, BodyRadius(e) + .25f) : Step;
            return Point.Distance(e.position, e.destination) <= arrival;
        }
        void SettleMovement(Entity e)
        {
            if (e == null) return;
            // Only a unit with a slot is marked settled, and Travel then skips it until a new
            // order clears the flag.
            e.movementSettled = e.hasMovementSlot;
            e.order = "idle";
            e.forcedMove = false;
            e.moving = false;
            e.path.Clear();
            e.pathIndex = 0;
            e.stepTick = 0;
            e.stepDuration = 0;
            e.waitTicks = 0;
        }
        /// <summary>
        /// A slotted unit settles when it is within max(1.1, body + 0.25) of its slot, or after 15
        /// ticks without progress and 5 repath attempts.
        /// </summary>
        bool ShouldSettleBlockedMovement(Entity e)
        {
            // A planned unit that reached its slot, or keeps failing to make progress,
            // stops there instead of retrying forever.
            if (e == null || !e.hasMovementSlot || e.movementSettled) return false;
            float arrival = Math.Max(1.1f, BodyRadius(e) + .25f);
            if (Point.Distance(e.position, e.movementSlot) <= arrival) return true;
            return e.movementNoProgressTicks >= MovementSettleNoProgressTicks
                && e.movementRepathAttempts >= MovementSettleRepathAttempts;
        }
        /// <summary>
        /// With the shortcut flag on, a ground unit whose straight route is terrain-clear,
        /// body-clear and free of units at the destination gets a single-waypoint path. Otherwise
        /// Navigation.Find plans with in-bounds, unit-free points and unit-free corridors, adding
        /// the traffic cost for ground units when enabled.
        /// </summary>
        List<Point> FindMovementPath(Entity e, Point destination)
        {
            Navigation navigation = NavigationFor(e);
            if (UseDirectGroundShortcut && !e.definition.airborne
                && navigation.CanTraverse(e.position, destination, BodyRadius(e) + .04f)
                && UnitSpace(e, destination) && UnitCorridor(e, e.position, destination))
            { DirectPathShortcuts++; return new List<Point> { destination }; }
            return navigation.Find(e.position, destination, p => InsideMovementBounds(e, p)
                    && UnitSpace(e, p),
                (a, b) => UnitCorridor(e, a, b),
                UseTrafficAwareCost && !e.definition.airborne ? new Func<Point, int>(TrafficPenalty) : null);
        }
        /// <summary>
        /// This is a linear scan, and a dead entity still waiting for pruning returns null just
        /// like an unknown id.
        /// </summary>
        public Entity Get(int id) { foreach (Entity e in Entities) if (e.id == id && e.Alive) return e; return null; }
        /// <summary>
        /// Returns the first Ready structure of the type in list order; it skips no dead check
        /// beyond what Ready covers.
        /// </summary>
        public Entity Building(int team, string type) { foreach (Entity e in Entities) if (e.team == team && e.Ready && e.definition.id == type) return e; return null; }
        /// <summary>
        /// Counts alive entities of the team, buildings included; this count is what MaxPopulation
        /// limits.
        /// </summary>
        public int Count(int team, string type = null) { int n = 0; foreach (Entity e in Entities) if (e.Alive && e.team == team && (type == null || e.definition.id == type)) n++; return n; }
        public bool HasResearch(int team, string research)
        {
            if (research == ResearchWeapons) return Teams[team].weaponsTech;
            if (research == ResearchHeavyArmor) return Teams[team].heavyArmorTech;
            if (research == ResearchAviation) return Teams[team].aviationTech;
            return false;
        }
        /// <summary>
        /// A definition with no research requirement is always unlocked, and a null definition
        /// counts as unlocked too.
        /// </summary>
        public bool ResearchUnlocked(int team, Definition definition)
            => definition == null || string.IsNullOrEmpty(definition.research) || HasResearch(team, definition.research);
        /// <summary>
        /// Weapons costs 160, heavy armor 180 and aviation 220. Any other name costs 0, which Apply
        /// treats as unknown research.
        /// </summary>
        public int ResearchCost(string research)
            => research == ResearchWeapons ? 160 : research == ResearchHeavyArmor ? 180
                : research == ResearchAviation ? 220 : 0;
        /// <summary>
        /// The team argument is not used; every team builds at the catalog duration.
        /// </summary>
        public float ProductionDuration(int team, Definition definition)
            => definition == null ? 0 : definition.duration;
        public int ResourceHubs(int team, bool includeUnderConstruction = false)
        { int n = 0; foreach (Entity e in Entities) if (e.Alive && e.team == team && e.definition.id == "resource_hub" && (includeUnderConstruction || e.Ready)) n++; return n; }
        /// <summary>
        /// Income is 4 per second plus 6 * 0.25^i for the i-th Ready hub: one hub gives 10, two
        /// give 11.5 and three 11.875, approaching 12. Team 1's income is multiplied while the AI
        /// is on, so three hubs at x4 give 47.5. A team without a Ready hq earns nothing.
        /// </summary>
        public float AlloyIncomePerSecond(int team)
        {
            // A faction without a command center earns nothing.
            if (Building(team, "hq") == null) return 0;
            float income = 4f; int hubs = ResourceHubs(team);
            for (int i = 0; i < hubs; i++) income += 6f * (float)Math.Pow(.25, i);
            if (team == 1 && AI) income *= CurrentAiIncomeMultiplier();
            return income;
        }
        float CurrentAiIncomeMultiplier()
        {
            if (MissionOne) return MissionOneAiIncomeMultiplier;
            float seconds = Tick * Step;
            if (seconds < StandardBattleEarlyIncomeSeconds) return StandardBattleEarlyAiIncomeMultiplier;
            if (seconds < StandardBattleMidIncomeSeconds) return StandardBattleMidAiIncomeMultiplier;
            return StandardBattleLateAiIncomeMultiplier;
        }
        /// <summary>
        /// Income arrives in whole credits with the fraction carried between ticks. For example,
        /// 11.5 per second adds 1.15 per tick, so every credit of the 0.15 carry eventually pays
        /// out as one extra credit.
        /// </summary>
        void AccrueIncome()
        {
            for (int team = 0; team < Teams.Length; team++)
            {
                Faction faction = Teams[team];
                faction.incomeCarry += AlloyIncomePerSecond(team) * Step;
                int whole = (int)Math.Floor(faction.incomeCarry);
                if (whole <= 0) continue;
                faction.incomeCarry -= whole;
                faction.credits += whole; faction.gathered += whole;
            }
        }
        public bool CanSee(int team, Point p) => Visible[team][Navigation.Cell(p.z)*Navigation.Size+Navigation.Cell(p.x)];
        /// <summary>
        /// Building is allowed within buildRange of any Ready structure of the team that has one,
        /// or within 20 of a Ready hq without one.
        /// </summary>
        bool HasConstructionAccess(int team, Point p)
        {
            foreach (Entity e in Entities) if (e.Alive && e.Ready && e.team == team
                && ((e.definition.id == "hq" || e.definition.buildRange > 0)
                    && Point.Distance(e.position, p) <= (e.definition.buildRange > 0 ? e.definition.buildRange : 20)))
                return true;
            return false;
        }
        /// <summary>
        /// Only deducts when affordable; spending is tracked separately for statistics.
        /// </summary>
        bool Spend(int team, int amount)
        {
            if (Teams[team].credits < amount) return false;
            Teams[team].credits -= amount; Teams[team].spent += amount; return true;
        }
        /// <summary>
        /// Records the rejection and its message, and always returns false, so callers can write
        /// `return Deny(...)`.
        /// </summary>
        bool Deny(string reason)
        {
            Rejected++; LastMessage = reason; return false;
        }
        /// <summary>
        /// Repair needs a finished, damaged structure of the team that has not been hit for
        /// RepairDelayTicks.
        /// </summary>
        public bool RepairReady(Entity e, int team)
            => e != null && e.Alive && e.team == team && e.definition.Building
               && e.buildRemaining <= 0 && e.hp < e.definition.hp
               && Tick-e.lastDamagedTick>=RepairDelayTicks;
        /// <summary>
        /// For example, damage taken at tick 950 and read at tick 1000 leaves (100 - 50) * 0.1 = 5
        /// seconds.
        /// </summary>
        public float RepairWaitSeconds(Entity e)
            => e == null ? 0 : Math.Max(0,(RepairDelayTicks-(Tick-e.lastDamagedTick))*Step);
        static bool IsCriticalGroundStructure(Entity e) => e!=null&&e.Alive&&e.definition.Building
            && (e.definition.id=="hq"||e.definition.id=="construction_yard"||e.definition.id=="foundry"||e.definition.id=="missile_factory");
        /// <summary>
        /// Looks for any boundary-reachable ground cell in a square of radius + 2 cells around the
        /// building, inside cells 1..142. For example, radius 2.5 scans 11 x 11 cells. An airborne
        /// definition never qualifies.
        /// </summary>
        static bool HasBoundaryAccess(Entity e, bool[] reachable)
        {
            int reach=(int)Math.Ceiling(e.definition.radius)+2;
            int cx=Navigation.Cell(e.position.x),cz=Navigation.Cell(e.position.z);
            for(int z=cz-reach;z<=cz+reach;z++) for(int x=cx-reach;x<=cx+reach;x++)
                if(x>=1&&z>=1&&x<143&&z<143&&!e.definition.airborne&&reachable[z*Navigation.Size+x]) return true;
            return false;
        }
        /// <summary>
        /// True when at least one ground unit this building produces has a spawn site, using the
        /// same search as real production.
        /// </summary>
        bool HasGroundProductionExit(Entity producer)
        {
            foreach(Definition d in Catalog.units) if(d.producer==producer.definition.id&&!d.Building&&!d.airborne)
            // Use the same spawn search as a real train command.
            { if(TryFindSpawnSite(producer,d,out _)) return true; }
            return false;
        }
        /// <summary>
        /// Rejects a site that blocks a factory exit, or that would cut off any critical structure
        /// or factory that still had access before. Exits must clear the site by radius + 3.5.
        /// Boundary reachability and spawn sites are recorded, the candidate footprint is stamped
        /// temporarily, both are measured again, and the footprint is always removed in finally.
        /// </summary>
        bool PlacementPreservesAccess(Definition definition,Point position,out string reason)
        {
            reason="";
            var critical=new List<Entity>(); var factories=new List<Entity>();
            var beforeCritical=new List<bool>(); var beforeFactory=new List<bool>();
            foreach(Entity e in Entities) if(e.Alive&&e.definition.Building)
            {
                if(IsCriticalGroundStructure(e)) critical.Add(e);
                if(e.definition.id=="foundry"||e.definition.id=="missile_factory") factories.Add(e);
            }
            // Keep every factory exit clear.
            foreach(Entity factory in factories)
            {
                Point exit=ProductionExit(factory);

                if(Point.Distance(exit,position)<definition.radius+FactoryExitClearance)
                { reason="Leave a clear exit beside your factory for produced units."; return false; }
            }
            bool[] reachable=Nav.ReachableFromBoundary();
            foreach(Entity c in critical) beforeCritical.Add(HasBoundaryAccess(c,reachable));
            foreach(Entity f in factories) beforeFactory.Add(HasGroundProductionExit(f));
            // This probe is never added to Entities; it only marks its footprint in Nav for the
            // duration of the check.
            Entity candidate=new Entity { definition=definition, position=position };
            Nav.Structure(candidate,1);
            try
            {
                bool[] after=Nav.ReachableFromBoundary();
                for(int i=0;i<critical.Count;i++) if(beforeCritical[i]&&!HasBoundaryAccess(critical[i],after))
                { reason="This site would seal the only ground route from your base."; return false; }
                for(int i=0;i<factories.Count;i++) if(beforeFactory[i]&&!HasGroundProductionExit(factories[i]))
                { reason="Leave a clear exit beside your factory for produced units."; return false; }
                return true;
            }
            finally { Nav.Structure(candidate,-1); }
        }
        /// <summary>
        /// Called whenever a footprint changes, so cached topology answers from before the change
        /// are never reused.
        /// </summary>
        void InvalidatePlacementTopologyCache()
        {
            placementCacheGeneration++;
            placementTopologyCache.Clear();
            placementCacheTick = -1;
            placementCacheEntityCount = -1;
        }
        /// <summary>
        /// The cache key is the generation, team, type and position in hundredths; for example
        /// "3|1|foundry|4050|2250" for (40.5, 22.5). An empty cached reason means success.
        /// </summary>
        bool CachedPlacementPreservesAccess(
            int team,string type,Definition definition,Point position,out string reason)
        {
            // Reuse one topology result per site within a tick; a new tick or a changed
            // entity count starts with an empty cache.
            if(placementCacheTick!=Tick || placementCacheEntityCount!=Entities.Count)
            {
                placementTopologyCache.Clear();
                placementCacheTick=Tick;
                placementCacheEntityCount=Entities.Count;
            }
            string key=placementCacheGeneration+"|"+team+"|"+type+"|"+
                (int)Math.Round(position.x*100)+"|"+(int)Math.Round(position.z*100);
            if(placementTopologyCache.TryGetValue(key,out string cachedReason))
            {
                reason=cachedReason;
                return cachedReason=="";
            }
            bool ok=PlacementPreservesAccess(definition,position,out reason);
            placementTopologyCache[key]=ok?"":reason;
            return ok;
        }
        public bool CanPlace(int team, string type, Point p, out string reason, bool validateTopology=true)
        {
            // The cheap rule checks run first and the topology check last. Each failure sets a
            // message that Apply shows to the player. The hq and non-structures are never
            // placeable.
            Definition d = Catalog.Get(type); reason = "";
            if (!d.Building || type == "hq") { reason = "Choose a constructible structure."; return false; }
            // Sites must lie within 1..143 on both axes.
            if (p.x < 1 || p.z < 1 || p.x >= 143 || p.z >= 143) { reason = "Outside the battlefield."; return false; }
            if (type == "aircraft_factory" && Building(team, "airfield") == null) { reason = "Build an Airfield first."; return false; }
            if (type == "resource_hub" && ResourceHubs(team, true) >= MaxResourceHubs)
            { reason = "Alloy supply is saturated at seven plants; expand existing plants instead."; return false; }
            if (!HasConstructionAccess(team,p)) { reason = "Build within range of your Command Core or Construction Workshop."; return false; }
            if (!CanSee(team, p)) { reason = "Explore this area before building."; return false; }
            // Footprints must stay radius + other radius + 1.25 apart so that ground units can
            // pass between structures.
            foreach (Entity e in Entities) if (e.Alive && e.definition.Building
                && Point.Distance(e.position, p) < e.definition.radius + d.radius + BuildingClearance)
            { reason = "Leave more space between structures so ground units can pass."; return false; }
            // Check the terrain cells under the footprint.
            int radius = (int)Math.Ceiling(d.radius + 1);
            for (int yy = (int)p.z - radius; yy <= (int)p.z + radius; yy++)
                for (int xx = (int)p.x - radius; xx <= (int)p.x + radius; xx++)
                    if (Point.Distance(new(xx + .5f, yy + .5f), p) < d.radius + .7f && !Nav.Open(xx, yy))
                    { reason = "Site obstructed. Leave space around structures."; return false; }
            // Ground units standing within the combined radii plus one Step block the site.
            foreach (Entity e in Entities) if (e.Alive && !e.definition.Building && !e.definition.airborne
                && Point.Distance(e.position, p) < d.radius + e.definition.radius + Step)
            { reason = "Move units clear of this site."; return false; }
            if (Teams[team].credits < d.cost) { reason = "Not enough alloy."; return false; }
            if(validateTopology
                && !CachedPlacementPreservesAccess(team,type,d,p,out reason)) return false;
            return true;
        }
        /// <summary>
        /// Validates and executes one command for a team. Every rejection goes through Deny and
        /// returns false, and every success counts in Accepted. Building, training, queue, repair,
        /// rally and research actions act on a single structure. Unit orders loop over the
        /// selection, plan group slots when more than one unit moves, and set paths, flight states
        /// and launcher bracing per unit.
        /// </summary>
        public bool Apply(Order command)
        {
            int team = command.team; Entity actor = Get(command.entity); bool forcedRetreat=false;
            if (team < 0 || team > 1 || Winner >= 0) return Deny("Match is over or faction is invalid.");
            if (team == 0 && command.action == "move")
            {
                int[] moved = command.ids ?? new[] { command.entity };
                // Only a default-style team 0 move can count as a repeat. The anchor and selection
                // are updated either way for the next comparison.
                forcedRetreat = command.moveStyle == default(MoveStyle) && Tick - lastPlayerMoveTick <= RepeatedMoveWindowTicks
                    && Point.Distance(lastPlayerMoveAnchor, new(command.x, command.z)) <= RepeatedMoveTolerance
                    && SameMoveSelection(lastPlayerMoveSelection, moved);
                lastPlayerMoveAnchor = new(command.x, command.z); lastPlayerMoveTick = Tick;
                lastPlayerMoveSelection = (int[])moved.Clone();
            }
            else if (team == 0) { lastPlayerMoveTick = -1000; lastPlayerMoveSelection = Array.Empty<int>(); }
            switch (command.action)
            {
                case "build":
                    Point p = new(command.x, command.z);
                    if (!CanPlace(team, command.kind, p, out string reason)) return Deny(reason);
                    // CanPlace already checked credits, so this Spend succeeds. The structure is
                    // spawned with its construction timer running.
                    Spend(team, Catalog.Get(command.kind).cost);
                    Spawn(command.kind, team, p, true);
                    LastMessage = Catalog.Get(command.kind).name + " construction started.";
                    break;
                case "train":
                    Definition def = Catalog.Get(command.kind);
                    if (actor == null || actor.team != team || !actor.Ready) return Deny("Select a production structure.");
                    if (def.Building || !ResearchUnlocked(team, def)) return Deny("Research the required technology to unlock this unit.");
                    if (def.producer != actor.definition.id) return Deny("Wrong production structure.");
                    // The quantity is clamped to 1..10, and the whole batch is paid for up front
                    // below.
                    int quantity = Math.Max(1, Math.Min(10, command.quantity));
                    if (def.airborne && Building(team,"airfield") == null) return Deny("Build an Airfield first.");
                    if (def.fixedWing && !HasHangarCapacity(team, quantity)) return Deny("Airfield full: build another Airfield (4 pads).");
                    if (Count(team) >= MaxPopulation) return Deny("Field population limit reached.");
                    // A queue holds one unit type at a time.
                    if (actor.queued != "" && actor.queued != command.kind)
                        return Deny("Finish the current production type first.");
                    // A single click on a busy queue is rejected so repeated clicks
                    // cannot buy many full-price units by accident.
                    if (actor.queued != "" && command.quantity <= 1 && !command.auto)
                        return Deny("Production queue is busy; choose a quantity or enable AUTO.");
                    if (!Spend(team, def.cost*quantity)) return Deny("Not enough alloy for that queue.");
                    // A new queue starts timing its first unit, and queueCount holds the units
                    // still waiting behind it. A matching queue just grows.
                    if (actor.queued == "") { actor.queued = command.kind; actor.queueRemaining = ProductionDuration(team,def); actor.queueCount = quantity-1; }
                    else actor.queueCount += quantity;
                    actor.queuePausedForFunds = false;
                    actor.queueAuto = command.auto;
                    LastMessage = def.name + " x" + quantity + " queued."; break;
                case "cancel_train":
                    if (actor == null || actor.team != team || !actor.definition.Building) return Deny("Select a production structure.");
                    if (actor.queued == "") return Deny("Production queue is empty.");
                    Definition queuedDefinition = Catalog.Get(actor.queued);
                    // Only waiting units are refunded, not the one in production. For example,
                    // cost 100 with queueCount 3 returns 300.
                    int gross = queuedDefinition.cost*actor.queueCount;
                    Teams[team].credits += gross; Teams[team].spent = Math.Max(0,Teams[team].spent-gross);
                    actor.queued = ""; actor.queueCount = 0; actor.queueRemaining = 0; actor.queueAuto = false;
                    actor.queuePausedForFunds = false;
                    LastMessage = gross > 0 ? "Pending production canceled; " + gross + " alloy refunded." : "Current production canceled."; break;
                case "demolish":
                    if (actor == null || actor.team != team || !actor.definition.Building) return Deny("Select one of your structures.");
                    if (actor.definition.id == "hq") return Deny("The Command Core cannot be demolished.");
                    // Demolition frees the footprint and sets hp to 0 directly. No kill is
                    // credited and no event is raised; the entity is pruned later.
                    Nav.Structure(actor, -1);
                    InvalidatePlacementTopologyCache();
                    actor.hp = 0; actor.target = 0; actor.queued = ""; actor.queueCount = 0; actor.queueRemaining = 0; actor.queueAuto = false;
                    actor.queuePausedForFunds = false;
                    LastMessage = actor.definition.name + " demolished."; break;
                case "repair":
                    if (actor == null || actor.team != team || !actor.definition.Building) return Deny("Select one of your structures.");
                    // A second repair command on a repairing structure stops the repair.
                    if (actor.repairing) {
                        actor.repairing = false;
                        actor.repairClock = 0;
                        LastMessage = "Repair stopped.";
                        break;
                    }
                    if (!RepairReady(actor,team))
                        return Deny(actor.hp>=actor.definition.hp
                            ?"This structure is already at full integrity."
                            :"Repair unlocks 10 seconds after the last attack.");
                    actor.repairing = true;
                    actor.repairClock = 0;
                    LastMessage = "Repair started: 1 alloy per repair pulse.";
                    break;
                case "rally":
                    if (actor == null || actor.team != team || !actor.definition.Building) return Deny("Select a production structure.");
                    // The rally point is snapped to the nearest point in Nav without any extra
                    // test.
                    actor.hasRally = true; actor.rallyPoint = Nav.Nearest(new(command.x, command.z), null);
                    LastMessage = "Rally point set."; break;
                case "upgrade":
                    string research = string.IsNullOrEmpty(command.kind) ? ResearchWeapons : command.kind;
                    int cost = ResearchCost(research);
                    if(cost<=0) return Deny("Unknown research project.");
                    if(Building(team,"relay")==null) return Deny("Build a Research Center first.");
                    if(HasResearch(team,research)) return Deny("This research is already complete.");
                    if(!Spend(team,cost)) return Deny("Not enough alloy for this research.");
                    if(research==ResearchWeapons)
                    {
                        Teams[team].weaponsTech=true;
                        Teams[team].tier=1;
                        LastMessage="Weapons Protocol online: all weapons deal +20% damage."; break;
                    }
                    if(research==ResearchHeavyArmor)
                    {
                        Teams[team].heavyArmorTech=true;
                        Teams[team].tier=1;
                        LastMessage="Heavy Armor online: Bastions unlocked."; break;
                    }
                    // cost > 0 leaves only the three known names, so reaching here means aviation.
                    Teams[team].aviationTech=true;
                    Teams[team].tier=1;
                    LastMessage="Aviation Doctrine online: Fighters and Bombers unlocked."; break;
                case "hold_fire":
                case "resume_fire":
                case "resume_hold":
                case "deploy":
                case "retract":
                case "move": case "attack_move": case "attack": case "stop": case "cancel": case "return": case "land":
                    int accepted = 0;
                    bool retreating = false;
                    // One command for the whole selected group.
                    int[] actors = command.ids ?? new[] { command.entity };
                    Dictionary<int, Point> moveSlots = null;
                    // Group slots are planned only for moves and attack-moves with more than one
                    // selected id.
                    if ((command.action == "move" || command.action == "attack_move") && actors.Length > 1)
                        moveSlots = PlanMovementSlots(actors, new Point(command.x, command.z));
                    // SameSpeed moves the whole group at the speed of its slowest member.
                    float limiting = float.MaxValue;
                    // SameSpeed caps every unit at the slowest selected mobile unit's speed.
                    if (command.speedMoveStyle == SpeedMoveStyle.SameSpeed)
                        foreach (int id in actors) {
                            Entity selected = Get(id);
                            if (selected != null && !selected.definition.Building && selected.definition.speed > 0)
                                limiting = Math.Min(limiting, selected.definition.speed);
                        }
                    foreach (int id in actors)
                    {
                        Entity unit = Get(id); if (unit == null || unit.team != team || unit.definition.Building) continue;
                        // A braced or bracing launcher ignores an ordinary move but still counts
                        // as accepted. A forced move or a repeat retreat does move it.
                        if (command.action == "move" && (unit.deployed || unit.deploymentClock>0) && command.moveStyle != MoveStyle.Forced && !forcedRetreat) { accepted++; continue; }
                        if (command.action == "deploy" || command.action == "retract")
                        {
                            // Deploying a launcher that is already extended, extending or
                            // retracting, or retracting one already flat, is accepted with no
                            // change. Otherwise the unit stops, holds position and starts manual
                            // bracing: stabilizerMode 1 deploys and -1 retracts.
                            if (!UsesDeployment(unit)) continue;
                            if (command.action=="deploy" && (unit.deployed || unit.deploymentClock>0 || unit.retractionClock>0)) accepted++;
                            else if (command.action=="retract" && !unit.deployed && unit.deploymentClock<=0 && unit.retractionClock<=0) accepted++;
                            else
                            {
                                InvalidateMovementPlan(unit); ReleaseMovementSlot(unit); unit.target=0; unit.order="stop"; unit.resumeOrder=""; unit.forcedMove=false;
                                unit.holdPosition=true; unit.manualHoldPosition=false; unit.holdFire=false; unit.orderDestination=unit.destination=unit.position;
                                ResetLauncherDeployment(unit); unit.stabilizerMode=command.action=="deploy"?1:-1; accepted++;
                            }
                            continue;
                        }
                        if (command.action == "hold_fire" || command.action == "resume_fire")
                        {
                            // Fire control and hold toggles skip fixed-wing aircraft.
                            if (unit.definition.fixedWing) continue;
                            unit.holdFire = command.action == "hold_fire";
                            if (unit.holdFire) { unit.target = 0; unit.aimedTarget = 0; unit.aimClock = 0;
                                unit.salvoRemaining = 0; unit.salvoTarget = 0; unit.salvoIndex = 0; unit.salvoClock = 0; }
                            // Holding fire ends hold position, so the unit is not left both frozen
                            // and silent.
                            if (unit.holdFire && unit.holdPosition)
                            { unit.holdPosition = false; unit.manualHoldPosition = false; unit.forcedMove = false; unit.resumeOrder = "";
                                if (unit.order == "stop") unit.order = "idle"; }
                            accepted++; continue;
                        }
                        if (command.action == "resume_hold")
                        {
                            if (unit.definition.fixedWing) continue;
                            unit.holdPosition = false; unit.manualHoldPosition = false;
                            if (unit.order == "stop")
                            {
                                unit.target = 0; unit.order = "idle"; unit.resumeOrder = "";
                                unit.forcedMove = false;
                                unit.orderDestination = unit.destination = unit.position;
                            }
                            accepted++;
                            continue;
                        }
                        // Stop and cancel also lift hold fire.
                        if (command.action == "cancel" || command.action == "stop") unit.holdFire = false;
                        // Stop is the order that turns on hold position; every other order here
                        // turns it off.
                        unit.holdPosition = command.action == "stop";
                        unit.manualHoldPosition = command.action == "stop";
                        // Any order other than stop clears a manual brace.
                        if (command.action != "stop") unit.stabilizerMode = 0;
                        if (command.action != "move") unit.hasLastMoveDestination = false;
                        // Only multi-unit moves and attack-moves keep the slot PlanMovementSlots
                        // just assigned.
                        if ((command.action != "move" && command.action != "attack_move") || actors.Length <= 1) ReleaseMovementSlot(unit);
                        if (command.action == "land")
                        {
                            Entity airfield = Get(command.target);
                            if (airfield==null||airfield.team!=team||airfield.definition.id!="airfield"
                                ||!airfield.Ready||!unit.definition.fixedWing) continue;
                            // Each accepted aircraft takes the next pad, so pad 2 with three
                            // aircraft gives pads 2, 3 and 0. A negative pad lets ReservePad
                            // choose.
                            int pad=command.pad<0?-1:(command.pad+accepted)%4;
                            // An aircraft already parked at the chosen airfield and pad simply
                            // goes idle.
                            if (unit.flight == "parked" && unit.homeAirfield == airfield.id
                                && (pad < 0 || pad == unit.pad))
                            { unit.order="idle"; unit.landingAirfield=0; unit.landingPad=-1; accepted++; continue; }
                            unit.target=0;unit.forcedMove=false;unit.resumeOrder="";
                            unit.order="relocate";unit.destination=unit.orderDestination=airfield.position;
                            unit.patrolCenter=airfield.position;unit.path.Clear();
                            unit.pathIndex=0;unit.moving=false;
                            unit.landingAirfield=airfield.id;
                            unit.landingPad=pad;
                            unit.homeAirfield=0; unit.pad=-1;
                            // A parked aircraft lifts off only with fuel and ammunition. A flying
                            // one turns home at once.
                            if (unit.flight=="parked"&&unit.fuel>0&&unit.ammo>0) StartTakeoff(unit);
                            else if (unit.flight=="flying") unit.flight="returning";
                            accepted++; continue;
                        }
                        if (command.action == "attack")
                        {
                            Entity t = Entities.Find(candidate => candidate.id == command.target);
                            // The target must be an enemy the team knows about and that this
                            // unit's weapon can hit.
                            if (t == null || t.team == team || !IsKnown(team, t) || !CanAttack(unit, t)) continue;
                            unit.target = t.id; unit.destination = t.position; unit.orderDestination = t.position; unit.forcedMove = false;
                            unit.resumeOrder = "attack_move";
                        } else unit.target = 0;
                        unit.landingAirfield = 0; unit.landingPad = -1;
                        // Return applies only to fixed-wing aircraft. Other units are skipped
                        // without counting as accepted.
                        if (command.action == "return" && !unit.definition.fixedWing) continue;
                        unit.order = command.action == "cancel" ? "idle" : command.action;
                        unit.path.Clear(); unit.pathIndex = 0; unit.moving = false;
                        unit.waitTicks = 0;
                        if (!unit.definition.airborne) InvalidateMovementPlan(unit);
                        // A movementSpeed of 0 means MoveSpeed uses the catalog speed.
                        unit.movementSpeed = command.speedMoveStyle==SpeedMoveStyle.SameSpeed && limiting < float.MaxValue ? limiting : 0f;
                        if (command.action == "move" || command.action == "attack_move") unit.resumeOrder = command.action;
                        bool repeatRetreat=false;
                        if (command.action == "move" || command.action=="attack_move")
                        {
                            // Ground units use planned slots or a circular formation;
                            // aircraft fly in a grid with wider spacing.
                            int slot=accepted;
                            float spacing=MovementSlotSpacing;
                            foreach(int selectedId in actors) { Entity selected=Get(selectedId); if (selected!=null&&selected.definition.airborne) spacing=4.5f; }
                            int aircraftColumns=actors.Length>16?(int)Math.Ceiling(Math.Sqrt(actors.Length)):4;
                            float lateralCenter=(aircraftColumns-1)*spacing*.5f;
                            if (moveSlots==null) moveSlots=new Dictionary<int,Point>();
                            bool plannedSlot=moveSlots.TryGetValue(unit.id,out Point plannedPoint);
                            Point formation=plannedSlot?plannedPoint : unit.definition.airborne
                                ? new(command.x + slot % aircraftColumns * spacing - lateralCenter,
                                      command.z + slot / aircraftColumns * spacing)
                                : CircularFormationPoint(new(command.x, command.z), spacing, slot, actors.Length);
                            // A single unit goes exactly where it was sent.
                            if (actors.Length == 1) formation = new(command.x, command.z);
                            if (plannedSlot) { unit.movementSlot=formation; unit.hasMovementSlot=true; }
                            if (command.action == "move") {
                                // A second move to the same point within a short window is an
                                // emergency retreat: the units keep moving while returning fire.
                                repeatRetreat=forcedRetreat || unit.hasLastMoveDestination
                                    && Point.Distance(unit.lastMoveDestination,formation)<=RepeatedMoveTolerance;
                                unit.lastMoveDestination=formation;unit.hasLastMoveDestination=true;retreating|=repeatRetreat;
                            }
                            // SetPath clamps and snaps the point to a free spot, so the order
                            // destination copies the snapped result.
                            SetPath(unit, formation, plannedSlot);
                            unit.orderDestination = unit.destination;
                        }
                        // && binds before ||, so a forced-style move or any repeat retreat sets
                        // forcedMove.
                        unit.forcedMove=command.action=="move"&&command.moveStyle==MoveStyle.Forced||repeatRetreat;
                        if (command.action == "stop" || command.action == "cancel")
                        {
                            unit.target = 0; unit.forcedMove = false; unit.resumeOrder = "";
                            unit.destination = unit.orderDestination = unit.position;
                        }
                        // Every order except attack and stop retracts a braced launcher.
                        if (UsesDeployment(unit) && command.action!="attack" && command.action!="stop")
                        {
                            // Movement and other orders retract a braced launcher.
                            ResetLauncherDeployment(unit);
                        }
                        if (unit.definition.fixedWing)
                        {
                            if (command.action == "stop")
                            { unit.patrolCenter = unit.position; unit.orderDestination = unit.destination = unit.position; }
                            if (command.action == "return" || command.action == "cancel")
                            {
                                if (unit.flight == "parked") unit.order = "idle";
                                else
                                {
                                    unit.order = "return";
                                    unit.flight = "returning"; unit.serviceClock = 0;
                                }
                            }
                            // A new order for a returning or landing aircraft clears the old landing target.
                            else if ((command.action == "move" || command.action == "attack_move" || command.action == "attack")
                                     && (unit.flight == "returning" || unit.flight == "landing"))
                            { unit.homeAirfield = 0; unit.pad=-1; unit.landingAirfield=0; unit.landingPad=-1; if (unit.fuel>0&&unit.ammo>0) StartTakeoff(unit); }
                            else if (unit.flight=="parked" && unit.fuel>0 && unit.ammo>0 && command.action!="stop") StartTakeoff(unit);
                            else if (unit.flight=="flying") unit.patrolCenter=unit.destination;
                        }
                        accepted++;
                    }
                    // A command that no selected unit accepted is denied, with a message specific
                    // to landing.
                    if (accepted==0) return Deny(command.action=="land"?"Select aircraft and a ready Airfield.":"No eligible units selected.");
                    LastMessage=retreating?"Emergency retreat: units keep moving while returning fire.":command.action=="cancel"?"Orders canceled.":command.action=="attack_move"?"Strike group advancing.":command.action=="land"?"Landing course set.":"Orders confirmed.";
                    break;
                default: throw new ArgumentException("Unsupported gameplay command: " + command.action);
            }
            Accepted++; return true;
        }
        /// <summary>
        /// Compares two selections regardless of order: they must be the same length and every id
        /// of a must appear in b.
        /// </summary>
        static bool SameMoveSelection(int[] a, int[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) { bool found = false; for (int j = 0; j < b.Length; j++) if (a[i] == b[j]) { found = true; break; } if (!found) return false; }
            return true;
        }
        /// <summary>
        /// Always a forced, same-speed group move, so launchers move and the group keeps pace.
        /// </summary>
        public void StartGroundMovement(int[] ids, int team, Point target)
        {
            // Test driver hook: issues the same move command the player would.
            Apply(new Order { team = team, action = "move", ids = ids ?? Array.Empty<int>(),
                x = target.x, z = target.z, moveStyle = MoveStyle.Forced,
                speedMoveStyle = SpeedMoveStyle.SameSpeed });
        }
        /// <summary>
        /// Clears the path and every progress counter, so the next movement starts fresh.
        /// </summary>
        void InvalidateMovementPlan(Entity e)
        {
            if (e == null) return;
            e.path.Clear(); e.pathIndex = 0; e.stepTick = 0; e.stepDuration = 0;
            e.waitTicks = 0; e.moving = false;
            e.movementNoProgressTicks = 0; e.movementRepathAttempts = 0; e.movementSettled = false;
        }
        /// <summary>
        /// The edge margin is 3 for flying or emergency aircraft and max(1.25, radius + 0.2) for
        /// everything else.
        /// </summary>
        static float MovementMargin(Entity e)
            => e.definition.airborne && (e.flight == "flying" || e.flight == "emergency")
                ? AirTrafficMargin : Math.Max(1.25f, e.definition.radius + .2f);
        /// <summary>
        /// Allowed points lie in [margin, 144 - margin] on both axes; for example radius 1.5 gives
        /// 1.7..142.3.
        /// </summary>
        static bool InsideMovementBounds(Entity e, Point p)
        {
            float margin = MovementMargin(e);
            float surface = 144f - margin;
            return p.x >= margin && p.z >= margin && p.x <= surface && p.z <= surface;
        }
        static Point ClampMovementPoint(Entity e, Point p)
        {
            float margin = MovementMargin(e);
            float surface = 144f - margin;
            return new(Math.Max(margin, Math.Min(surface, p.x)),
                       Math.Max(margin, Math.Min(surface, p.z)));
        }
        void SetPath(Entity e, Point point) => SetPath(e, point, false);
        /// <summary>
        /// Clamps the unit and its goal inside the movement bounds, snaps the goal to the nearest
        /// in-bounds point free of other units, and plans a path there. The repath clock is set to
        /// 1 second, so an exhausted path is not replanned at once. The slot is dropped unless the
        /// caller is moving a slotted group member.
        /// </summary>
        void SetPath(Entity e, Point point, bool preserveMovementSlot)
        {
            if (!preserveMovementSlot) ReleaseMovementSlot(e);
            Navigation nav = NavigationFor(e);
            point = ClampMovementPoint(e, point);
            e.position = ClampMovementPoint(e, e.position);
            e.destination = nav.Nearest(point, p => InsideMovementBounds(e, p) && UnitSpace(e, p));
            e.path = FindMovementPath(e, e.destination);
            e.pathIndex = 0; e.repathClock = 1f;
            e.waitTicks = 0;
            e.stepTick = 0;
            e.stepDuration = 0;
            e.moving = e.path.Count > 0;
        }
        /// <summary>
        /// Returns the fractional part of a scaled sine of the seed, a value in [0, 1) that is the
        /// same for the same seed on every run.
        /// </summary>
        static float MissileNoise(int seed)
        {
            double wave=Math.Sin(seed*12.9898)*43758.5453;
            return (float)(wave-Math.Floor(wave));
        }
        /// <summary>
        /// Picks a deterministic landing spot for one heavy missile from the shooter, target, tube
        /// and tick. About 16% land dead centre. The rest land 0.12r to 0.88r from the centre; for
        /// example hit = 0.58 gives 0.12 + 0.76 * 0.5 = 0.5r.
        /// </summary>
        static Point MissileAim(Point target,float radius,int sourceId,int targetId,int tube,int tick)
        {
            float angle=MissileNoise(sourceId*1009+targetId*9176+tube*37+tick*53)*MathF.PI*2;
            float hit=MissileNoise(sourceId*2027+targetId*3011+tube*71+tick*97);
            // About 16% of launches are direct hits; the remainder land within the target footprint.
            float offset=hit<.16f?0:radius*(.12f+.76f*((hit-.16f)/.84f));
            return new(target.x+(float)Math.Sin(angle)*offset,target.z+(float)Math.Cos(angle)*offset);
        }
        /// <summary>
        /// Reports a changed aim only when no aim was recorded, or when the bearing from the
        /// launcher has turned more than 6 degrees since aiming began. Zero-length bearings never
        /// count as a change.
        /// </summary>
        static bool LauncherAimChanged(Entity launcher,Entity target)
        {
            if (!launcher.hasAimedPosition) return true;
            float dx=target.position.x-launcher.position.x,dz=target.position.z-launcher.position.z;
            float ox=launcher.aimedPosition.x-launcher.position.x,oz=launcher.aimedPosition.z-launcher.position.z;
            float distance=(float)Math.Sqrt(dx*dx+dz*dz),oldDistance=(float)Math.Sqrt(ox*ox+oz*oz);
            // Only a bearing change beyond the reset angle cancels a confirmed launch cycle.
            if (distance<.01f||oldDistance<.01f) return false;
            float dot=(dx*ox+dz*oz)/(distance*oldDistance);
            return dot < (float)Math.Cos(LauncherAimResetRadians);
        }
        /// <summary>
        /// Places the attacker on a ring around the target at range + target radius - 0.65 (at
        /// least 1.35), on its current bearing from the target. The id shifts that bearing by
        /// -0.16, 0 or 0.16 rad via slot % 3. A unit exactly on the target uses a bearing of id %
        /// 12 times 30 degrees.
        /// </summary>
        Point CombatPosition(Entity actor, Entity target)
        {
            float fromTargetX=actor.position.x-target.position.x, fromTargetZ=actor.position.z-target.position.z;
            double current = fromTargetX*fromTargetX+fromTargetZ*fromTargetZ < .001f
                ? Math.Abs(actor.id) % 12 * Math.PI/6
                : Math.Atan2(fromTargetX, fromTargetZ);
            float distance = Math.Max(1.35f,
                actor.definition.range + target.definition.radius - .65f);
            int slot = Math.Abs(actor.id) % 12;
            current += (slot % 3 - 1) * .16;
            return new(target.position.x + (float)Math.Sin(current) * distance,
                target.position.z + (float)Math.Cos(current) * distance);
        }
        /// <summary>
        /// Like SetPath, but toward a firing position, with a shorter 0.5-second repath clock so
        /// the unit follows moving targets.
        /// </summary>
        void SetCombatPath(Entity e, Entity target)
        {
            ReleaseMovementSlot(e);
            Navigation nav = NavigationFor(e);
            Point desired = nav.Nearest(ClampMovementPoint(e, CombatPosition(e, target)),
                p => InsideMovementBounds(e, p) && UnitSpace(e, p));
            e.destination = desired;
            e.position = ClampMovementPoint(e, e.position);
            e.path = FindMovementPath(e, desired);
            e.pathIndex = 0; e.repathClock = .5f; e.waitTicks = 0;
            e.stepTick = 0; e.stepDuration = 0;
            e.moving = e.path.Count > 0;
        }
        /// <summary>
        /// Projects p onto segment ab with t clamped to [0, 1]; a zero-length segment measures from
        /// a.
        /// </summary>
        static float SegmentDistance(Point p, Point a, Point b)
        {
            float dx = b.x - a.x, dz = b.z - a.z, lengthSq = dx*dx+dz*dz;
            float t = lengthSq < 1e-6f ? 0 : Math.Max(0, Math.Min(1, ((p.x-a.x)*dx+(p.z-a.z)*dz)/lengthSq));
            return Point.Distance(p, new(a.x + t*dx, a.z + t*dz));
        }
        /// <summary>
        /// The sign tells which side of line ab the point c lies on.
        /// </summary>
        static float Cross(Point a, Point b, Point c) => (b.x-a.x)*(c.z-a.z) - (b.z-a.z)*(c.x-a.x);
        /// <summary>
        /// Returns 0 when the segments properly cross, and otherwise the smallest
        /// endpoint-to-segment distance. It compares whole paths, not positions at the same moment,
        /// so two movers whose paths cross at different times still count as touching.
        /// </summary>
        static float SweptDistance(Point a, Point b, Point c, Point d)
        {
            if (Cross(a,b,c)*Cross(a,b,d) < 0 && Cross(c,d,a)*Cross(c,d,b) < 0) return 0;
            return Math.Min(Math.Min(SegmentDistance(a,c,d), SegmentDistance(b,c,d)),
                   Math.Min(SegmentDistance(c,a,b), SegmentDistance(d,a,b)));
        }
        /// <summary>
        /// Tests a stationary body at p against other alive mobile entities on the same layer, with
        /// a 0.08 margin. Members of the same slot plan, free-flying aircraft pairs and
        /// landing-stand pairs are exempt.
        /// </summary>
        bool UnitSpace(Entity actor,Point p)
        {
            // Members of the same movement plan do not block each other.
            foreach (Entity e in MovementCandidates(p, BodyRadius(actor) + .08f))
            {
                CountMovementCandidate();
                if (e != actor && actor.hasMovementSlot && e.hasMovementSlot
                    && actor.movementPlanId == e.movementPlanId) continue;
                if (e != actor && e.Alive && !e.definition.Building && !FreeFlightTraffic(actor,e)
                    && SameLayer(actor,e)
                    && !HasDedicatedLandingStand(actor,e)
                    && Point.Distance(p,e.position)<BodyRadius(actor)+BodyRadius(e)+.08f) return false;
            }
            return true;
        }
        /// <summary>
        /// Ground probes must fit the terrain. Nearby units block the point if their last move
        /// segment, not just their current position, passes too close, which keeps spawns off units
        /// moving through.
        /// </summary>
        bool SpawnSpace(Entity actor,Point p)
        {
            if (!actor.definition.airborne && !NavigationFor(actor).CanFit(p,BodyRadius(actor)+.04f)) return false;
            // The swept check also covers units that just moved through the spawn point.
            foreach (Entity e in NearbyEntities(p, BodyRadius(actor) + 3.25f))
                if (e!=actor && e.Alive && !e.definition.Building && !FreeFlightTraffic(actor,e)
                    && SameLayer(actor,e)
                    && SegmentDistance(p,e.previousPosition,e.position) < BodyRadius(actor)+BodyRadius(e)+.08f) return false;
            return true;
        }
        /// <summary>
        /// Decides whether an entity may step to p this tick. Flying aircraft check only map
        /// bounds. Ground units sample every cell along the step. Other aircraft states sample
        /// every 0.2 units in airNav. Finally the swept step is tested against the other unit's
        /// last motion.
        /// </summary>
        bool CanTravel(Entity e,Point p)
        {
            if (e.definition.airborne && e.flight == "flying")
                return SkipCanTravelTest || InsideMovementBounds(e,p);
            if (!InsideMovementBounds(e,p)) return false;
            if (!e.definition.airborne)
            {
                int fromX = Navigation.Cell(e.position.x), fromZ = Navigation.Cell(e.position.z);
                int toX = Navigation.Cell(p.x), toZ = Navigation.Cell(p.z);
                // Ground sampling takes one point per cell of the larger axis change; for example,
                // moving from cell (10, 10) to (13, 11) checks 3 points.
                int steps = Math.Max(1, Math.Max(Math.Abs(toX - fromX), Math.Abs(toZ - fromZ)));
                for (int s=1; s<=steps; s++)
                    if (!NavigationFor(e).Open(new(e.position.x+(p.x-e.position.x)*s/steps,
                        e.position.z+(p.z-e.position.z)*s/steps))) return false;
            }
            else
            {
                // Check the terrain along the whole step, not only its final point.
                int steps = Math.Max(1, (int)Math.Ceiling(Point.Distance(e.position,p) / .2f));
                for (int s=1;s<=steps;s++) if (!NavigationFor(e).Open(new(e.position.x+(p.x-e.position.x)*s/steps,
                    e.position.z+(p.z-e.position.z)*s/steps))) return false;
            }
            foreach (Entity o in MovementCandidates(p, BodyRadius(e) + Point.Distance(e.position,p) + .04f))
            {
                CountMovementCandidate();
                if (o != e && o.Alive && !o.definition.Building && !FreeFlightTraffic(e,o)
                    && SameLayer(e,o)
                    && !HasDedicatedLandingStand(e,o)
                    && SweptDistance(e.position,p,o.previousPosition,o.position) < BodyRadius(e)+BodyRadius(o)+.04f) return false;
            }
            return true;
        }
        /// <summary>
        /// Checks that the corridor from `from` to `to` is wide enough for the actor's body. Every
        /// other mobile entity on the layer whose centre lies within body + its body + 0.04 of the
        /// segment blocks it, except members of the same slot plan.
        /// </summary>
        bool UnitCorridor(Entity actor, Point from, Point to)
        {
            float radius = BodyRadius(actor) + .04f;
            foreach (Entity e in MovementSegmentCandidates(from, to, radius))
            {
                CountMovementCandidate();
                if (e != actor && actor.hasMovementSlot && e.hasMovementSlot
                    && actor.movementPlanId == e.movementPlanId) continue;
                if (e == actor || !e.Alive || e.definition.Building || FreeFlightTraffic(actor,e)
                    || !SameLayer(actor,e)) continue;
                float objectClearance = BodyRadius(actor)+BodyRadius(e)+.04f;
                // A bounding-box test rules out most blockers before the exact distance check.
                if (e.position.x<Math.Min(from.x,to.x)-objectClearance
                    || e.position.x>Math.Max(from.x,to.x)+objectClearance
                    || e.position.z<Math.Min(from.z,to.z)-objectClearance
                    || e.position.z>Math.Max(from.z,to.z)+objectClearance) continue;
                if (SegmentDistance(e.position,from,to)<objectClearance) return false;
            }
            return true;
        }
        /// <summary>
        /// Tries four sidesteps perpendicular to the intended step, at 1x and 1.8x of max(0.45,
        /// 0.65 * body) on either side. For example, a body of 1 gives 0.65 and 1.17. The first
        /// in-bounds, open, travellable one is returned.
        /// </summary>
        bool TryLocalAvoidance(Entity e,Point before,Point desired,out Point result)
        {
            result=before;
            float dx=desired.x-before.x,dz=desired.z-before.z;
            float length=(float)Math.Sqrt(dx*dx+dz*dz);
            if(length<.001f) return false;
            // Try a short sidestep around an individual blocker before a full repath.
            float ux=-dz/length,uz=dx/length;
            float offset=Math.Max(.45f,BodyRadius(e)*.65f);
            Point[] candidates =
            {
                new(desired.x+ux*offset,desired.z+uz*offset),
                new(desired.x-ux*offset,desired.z-uz*offset),
                new(desired.x+ux*offset*1.8f,desired.z+uz*offset*1.8f),
                new(desired.x-ux*offset*1.8f,desired.z-uz*offset*1.8f)
            };
            foreach (Point c in candidates)
            {
                if (!InsideMovementBounds(e,c)||!NavigationFor(e).Open(c)) continue;
                if (CanTravel(e,c)) { result=c; return true; }
            }
            return false;
        }
        /// <summary>
        /// Moves a ground unit one step along its path. It settles on arrival, replans when the
        /// path ran out early or its next waypoint closed, and sidesteps blockers. When still
        /// blocked it repaths once the clock allows, and settles a slotted unit that keeps failing.
        /// </summary>
        void Travel(Entity e, float dt)
        {
            // Once a reserved formation point is reached, remain idle there.
            if (e.movementSettled) return;
            if ((e.order == "move" || e.order == "attack_move") && AtMovementDestination(e))
            {
                SettleMovement(e);
                return;
            }
            // An exhausted path short of the destination is replanned only when the repath clock
            // has expired, and each attempt counts toward settling.
            if (e.pathIndex >= e.path.Count)
            {
                if ((e.order == "move" || e.order == "attack_move") && !AtMovementDestination(e)
                    && e.repathClock <= 0)
                {
                    e.path = FindMovementPath(e, e.destination);
                    e.pathIndex = 0; e.repathClock = MovementRepathDelay(e); MovementRepaths++;
                    e.movementRepathAttempts++; e.movementNoProgressTicks++;
                }
                if (e.pathIndex >= e.path.Count)
                {
                    e.moving = false; e.stepTick = 0; e.stepDuration = 0;
                    return;
                }
            }
            Point target = e.path[e.pathIndex];
            // A waypoint that became blocked, for example by a new structure, triggers a full
            // replan while keeping any group slot.
            if (!NavigationFor(e).Open(target))
            {
                // The next waypoint has become blocked; plan again.
                SetPath(e,e.destination,e.hasMovementSlot); return;
            }
            Point before = e.position;
            float dx=target.x-before.x,dz=target.z-before.z;
            if (Math.Abs(dx)+Math.Abs(dz)>.001f)
            {
                e.orientDestination=Orientation(dx,dz);
                // stepDuration is the number of ticks this segment needs at current speed, fixed
                // when the segment starts; for example 2 units at 4 per second need 5 ticks.
                if (e.stepDuration==0) e.stepDuration=Math.Max(1,
                    (int)Math.Ceiling(Point.Distance(before,target)/Math.Max(.01f,MoveSpeed(e)*Step)));
            }
            Point ideal = Point.Towards(e.position, target, MoveSpeed(e) * dt);
            if (CanTravel(e, ideal)) {
                e.position = ideal; e.moving = true; e.stepTick++; e.orient = e.orientDestination;
                e.heading = MathF.Atan2(dx,dz);
                // The waypoint counts as reached within 0.02.
                if (Point.Distance(e.position, target) < .02f) e.pathIndex++;
                if (e.pathIndex >= e.path.Count) { e.moving=false; e.stepTick=0; e.stepDuration=0; }
                e.waitTicks = 0;
                e.movementNoProgressTicks = 0; e.movementRepathAttempts = 0;
                return;
            }
            if (TryLocalAvoidance(e,before,ideal,out Point avoided))
            {
                e.position=avoided; e.moving=true; e.stepTick++; e.waitTicks=0;
                e.movementNoProgressTicks = 0; e.movementRepathAttempts = 0;
                e.orientDestination=Orientation(avoided.x-before.x,avoided.z-before.z);
                e.orient=e.orientDestination; e.heading=MathF.Atan2(avoided.x-before.x,avoided.z-before.z);
            }
            else if (e.repathClock <= 0) {
                e.waitTicks++;
                e.movementNoProgressTicks++;
                var proposed = FindMovementPath(e, e.destination);
                MovementRepaths++;
                e.movementRepathAttempts++;
                // An empty replan keeps the old path, so the unit retries the same route after the
                // delay.
                if (proposed.Count > 0) { e.path = proposed; e.pathIndex = 0; }
                e.repathClock = MovementRepathDelay(e);
                // A planned unit that keeps failing settles rather than retrying forever.
                if (ShouldSettleBlockedMovement(e)) SettleMovement(e);
            }
        }
        /// <summary>
        /// A plain-data snapshot of one mover, so that worker threads never read Entity objects.
        /// </summary>
        struct MovementInput
        {
            public int id;
            public float x, z, previousX, previousZ, nextX, nextZ, speed, radius;
        }
        /// <summary>
        /// A proposed step. active marks a filled slot, and blocked marks a step that hit terrain,
        /// the map edge or another mover.
        /// </summary>
        struct MovementProposal
        {
            public int id;
            public bool active, blocked;
            public float x, z, fromX, fromZ, radius;
        }
        /// <summary>
        /// Maps an entity id to its approved step for this tick. It is read by
        /// ApplyParallelMovement during the main update loop.
        /// </summary>
        Dictionary<int,MovementProposal> parallelMovementProposals;
        // Compute ground-movement proposals on worker threads, then accept a collision-free set.
        void PrepareParallelMovement(float dt)
        {
            // Replanning runs on this thread first. Ground units that have finished their path but
            // not their move get a new one once their repath clock expires.
            for (int i = 0; i < Entities.Count; i++)
            {
                Entity e = Entities[i];
                if (!e.Alive || e.definition.Building || e.definition.airborne
                    ||e.pathIndex<e.path.Count
                    || (e.order != "move" && e.order != "attack_move")
                    || !(Point.Distance(e.position, e.destination) > Step)
                    || e.repathClock > 0) continue;
                e.path = FindMovementPath(e, e.destination);
                e.pathIndex = 0; e.repathClock = MovementRepathDelay(e); MovementRepaths++;
            }
            // Both arrays are indexed like Entities. An id of 0 marks an entry with no mover.
            var actors = new MovementInput[Entities.Count];
            var proposals = new MovementProposal[Entities.Count];
            for (int i = 0; i < Entities.Count; i++) {
                Entity e = Entities[i];
                if (!e.Alive || e.definition.Building || e.definition.airborne
                    ||e.pathIndex>=e.path.Count) continue;
                Point next = e.path[e.pathIndex];
                actors[i] = new() { id = e.id, x = e.position.x, z = e.position.z,
                    previousX = e.previousPosition.x, previousZ = e.previousPosition.z,
                    nextX = next.x, nextZ = next.z, speed = MoveSpeed(e), radius = BodyRadius(e) };
            }
            // The flat grid variant buckets movers by cell; both variants give the same result.
            int[] cellOffsets=null, cellEntries=null;
            // The flat grid is a counting sort into compressed rows: the entries for cell c lie at
            // cellOffsets[c] up to cellOffsets[c + 1]. For example, counts [2, 0, 3] give offsets
            // [0, 2, 2, 5].
            if(UseFlatMovementGridTest)
            {
                int cells=UnitGridDimension*UnitGridDimension;
                int[] counts=new int[cells];
                for(int i=0;i<actors.Length;i++) if(actors[i].id!=0)
                {
                    int cx=Math.Max(0,Math.Min(UnitGridDimension-1,(int)Math.Floor(actors[i].x/UnitGridCellSize)));
                    int cz=Math.Max(0,Math.Min(UnitGridDimension-1,(int)Math.Floor(actors[i].z/UnitGridCellSize)));
                    counts[cz*UnitGridDimension+cx]++;
                }
                cellOffsets=new int[cells+1];
                for(int i=0;i<cells;i++) cellOffsets[i+1]=cellOffsets[i]+counts[i];
                cellEntries=new int[cellOffsets[cells]];
                int[] next=(int[])cellOffsets.Clone();
                for(int i=0;i<actors.Length;i++) if(actors[i].id!=0)
                {
                    int cx=Math.Max(0,Math.Min(UnitGridDimension-1,(int)Math.Floor(actors[i].x/UnitGridCellSize)));
                    int cz=Math.Max(0,Math.Min(UnitGridDimension-1,(int)Math.Floor(actors[i].z/UnitGridCellSize)));
                    cellEntries[next[cz*UnitGridDimension+cx]++]=i;
                }
            }
            // Each worker writes only proposals[index]. The step goes toward the next waypoint by
            // speed * dt, snapping onto it when within reach. It is blocked by the map edge,
            // closed terrain, or another mover's current position within combined radius + 0.04 of
            // the step segment.
            Action<int> propose = index => { MovementInput a = actors[index]; if (a.id == 0) return;
                float gx = a.nextX-a.x, gz = a.nextZ-a.z, length = (float)Math.Sqrt(gx*gx+gz*gz);
                float move = a.speed*dt;
                float nx = length <= move || length < .0001f ? a.nextX : a.x+gx*move/length;
                float nz = length <= move || length < .0001f ? a.nextZ : a.z+gz*move/length;
                float edge=Math.Max(1.25f,a.radius+.2f);
                bool blocked = nx < edge || nz < edge || nx > 144f-edge || nz > 144f-edge;
                if (!blocked && !Nav.Open(new(nx,nz))) blocked=true;
                if (!blocked)
                {
                    // The search box reaches radius + 2.5 + 2 around the proposed point, enough to
                    // find the largest traffic bodies.
                    float maxBody=a.radius+MaxTrafficBodyRadius+2;
                    int minX=Math.Max(0,Math.Min(UnitGridDimension-1,(int)Math.Floor((nx-maxBody)/UnitGridCellSize)));
                    int maxX=Math.Max(0,Math.Min(UnitGridDimension-1,(int)Math.Floor((nx+maxBody)/UnitGridCellSize)));
                    int minZ=Math.Max(0,Math.Min(UnitGridDimension-1,(int)Math.Floor((nz-maxBody)/UnitGridCellSize)));
                    int maxZ=Math.Max(0,Math.Min(UnitGridDimension-1,(int)Math.Floor((nz+maxBody)/UnitGridCellSize)));
                    if(UseFlatMovementGridTest)
                    {
                        for(int cz=minZ;cz<=maxZ&&!blocked;cz++) for(int cx=minX;cx<=maxX&&!blocked;cx++)
                            for(int e=cellOffsets[cz*UnitGridDimension+cx];
                                e<cellOffsets[cz*UnitGridDimension+cx+1]; e++)
                            {
                                MovementInput b=actors[cellEntries[e]];
                                if(b.id==0||b.id==a.id) continue;
                                float objectClearance=a.radius+b.radius+.04f;
                                if (SegmentDistance(new(b.x,b.z), new(a.x,a.z), new(nx,nz))<objectClearance) blocked=true;
                            }
                    }
                    else for (int e=0; e<actors.Length&&!blocked; e++)
                    {
                        MovementInput b = actors[e]; if (b.id==0||b.id==a.id) continue;
                        float objectClearance=a.radius+b.radius+.04f;
                        if (SegmentDistance(new(b.x,b.z), new(a.x,a.z), new(nx,nz))<objectClearance) blocked=true;
                    }
                }
                proposals[index]=new() { id=a.id,active=true,blocked=blocked,x=nx,z=nz,fromX=a.x,fromZ=a.z,radius=a.radius }; };
            if (MovementWorkerCount > 0) Parallel.For(0, actors.Length, new ParallelOptions{ MaxDegreeOfParallelism=MovementWorkerCount }, propose);
            else Parallel.For(0, actors.Length, propose);
            // Accept proposals in order while they do not cross an already accepted one.
            parallelMovementProposals=new Dictionary<int,MovementProposal>(proposals.Length);
            var approved=new List<MovementProposal>(proposals.Length);
            foreach(MovementProposal candidate in proposals) if(candidate.active&&!candidate.blocked)
            {
                bool crosses=false;
                foreach(MovementProposal accepted in approved)
                {
                    float clearance=candidate.radius+accepted.radius+.001f;
                    if(SweptDistance(new(candidate.fromX,candidate.fromZ),new(candidate.x,candidate.z),
                        new(accepted.fromX,accepted.fromZ),new(accepted.x,accepted.z))<clearance) { crosses=true; break; }
                }
                if(!crosses) approved.Add(candidate);
            }
            foreach(MovementProposal p in approved) parallelMovementProposals[p.id]=p;
        }
        /// <summary>
        /// Applies this tick's approved step. It returns true when it handled the unit, either by
        /// moving it or by making it wait, and false when Travel should handle it instead.
        /// </summary>
        bool ApplyParallelMovement(Entity e)
        {
            if (parallelMovementProposals == null) return false;
            // A proposal is stale once combat handling has emptied the path it was made for.
            if (!parallelMovementProposals.TryGetValue(e.id, out MovementProposal p) || e.pathIndex >= e.path.Count) {
                // A unit with a path but no approved step waits this tick and records its longest
                // wait.
                if (e.pathIndex < e.path.Count) { e.waitTicks++; e.maxWaitTicks=Math.Max(e.maxWaitTicks,e.waitTicks); return true; }
                return false;
            }
            Point before=e.position, candidate=new(p.x,p.z);
            // The flat-grid mode re-checks the step against live positions, because earlier units
            // in this loop may already have moved.
            if(UseFlatMovementGridTest)
            {
                // Re-check the candidate against current positions before committing.
                foreach(Entity blocker in Entities)
                {
                    if (blocker == e||!blocker.Alive||blocker.definition.Building
                        ||blocker.definition.airborne||!SameLayer(e,blocker)) continue;
                    float clearance=BodyRadius(e)+BodyRadius(blocker)+.04f;
                    if(Point.Distance(candidate,blocker.position)<clearance
                        ||SegmentDistance(blocker.position,before,candidate)<clearance)
                    { e.waitTicks++; e.maxWaitTicks=Math.Max(e.maxWaitTicks,e.waitTicks); return true; }
                }
            }
            e.position=candidate; e.moving=true; e.stepTick++; e.waitTicks=0;
            float dx=e.position.x-before.x, dz=e.position.z-before.z;
            if(Math.Abs(dx)+Math.Abs(dz)>.001f)
            {
                e.heading=MathF.Atan2(dx,dz);
                e.orientDestination=Orientation(dx,dz);
                e.orient=e.orientDestination;
            }
            if(Point.Distance(e.position,e.path[e.pathIndex])<.02f) e.pathIndex++;
            if(e.pathIndex>=e.path.Count) { e.moving=false; e.stepTick=0; e.stepDuration=0; }
            return true;
        }
        /// <summary>
        /// Maps a direction to one of eight octants, counted from +z; for example (1, 0) gives
        /// pi/2, which is octant 2, and (-1, 0) gives octant 6.
        /// </summary>
        static int Orientation(float dx, float dz)
        {
            double angle = Math.Atan2(dx, dz);
            int octant = (int)Math.Round(angle / (Math.PI / 4));
            if (octant < 0) octant += 8; return octant % 8;
        }
        /// <summary>
        /// Index 0 is the centre. Ring r holds max(6, ceil(2 pi r)) points at radius spacing * r,
        /// so ring 1 holds 7 and ring 2 holds 13. For example, index 9 falls past ring 1's seven
        /// points to position 1 of 13 on ring 2.
        /// </summary>
        static Point CircularFormationPoint(Point centre, float spacing, int index, int count)
        {
            if (count <= 1 || index<=0) return centre;
            int remaining=index-1,ring=1;
            while(true)
            {
                int ringCount=Math.Max(6,(int)Math.Ceiling(2*Math.PI*ring));
                if (remaining<ringCount)
                {
                    double angle=2*Math.PI*remaining/ringCount;
                    float radius=spacing*ring;
                    return new(centre.x+(float)Math.Sin(angle)*radius,centre.z+(float)Math.Cos(angle)*radius);
                }
                remaining-=ringCount;
                ring++;
            }
        }
        /// <summary>
        /// A group speed set by a SameSpeed order overrides the catalog speed.
        /// </summary>
        static float MoveSpeed(Entity e) => e.movementSpeed > 0 ? e.movementSpeed : e.definition.speed;
        /// <summary>
        /// Samples the line at half-unit steps, excluding both ends, and fails on any blocked
        /// terrain cell. For example, a distance of 5 checks 9 points; under 1 unit nothing is
        /// checked.
        /// </summary>
        bool ClearShot(Point from, Point to)
        {
            float distance = Point.Distance(from, to);
            for (int i = (int)(distance*2), step = 1; step < i; step++)
            {
                float t = (float)step / i;
                int x = Navigation.Cell(from.x + (to.x-from.x)*t);
                int z = Navigation.Cell(from.z + (to.z-from.z)*t);
                if (Nav.Terrain[z*Navigation.Size+x]) return false;
            }
            return true;
        }
        bool SpawnSite(Entity producer, out Point site)
            => TryFindSpawnSite(producer, Catalog.Get(producer.queued), out site);
        /// <summary>
        /// The exit is radius + 2 toward -z from the producer's centre.
        /// </summary>
        static Point ProductionExit(Entity producer)
        {
            // Units leave just below the producer's footprint.
            float z = producer.position.z - producer.definition.radius - 2f;
            return new(producer.position.x, z);
        }
        /// <summary>
        /// Aircraft from an aircraft factory start on the factory itself. Everything else searches
        /// square rings 0..7 around the exit cell, in row order, for the first open cell where a
        /// probe of the unit passes SpawnSpace.
        /// </summary>
        bool TryFindSpawnSite(Entity producer, Definition queuedDefinition, out Point site)
        {
            // Aircraft start at the factory itself and then fly to an airfield.
            if (producer.definition.id=="aircraft_factory"
                && queuedDefinition.airborne) { site=producer.position; return true; }
            Entity probe = new Entity { definition = queuedDefinition };
            probe.height = probe.definition.altitude;
            // An airborne probe is treated as "returning", so it is checked against terrain like a
            // low aircraft, not as free flight.
            if (probe.definition.airborne) probe.flight = "returning";
            Point exit = ProductionExit(producer);
            for (int ring = 0; ring < 8; ring++)
                for (int dz = -ring; dz <= ring; dz++)
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        Point candidate = new((int)exit.x + dx + .5f, (int)exit.z + dz + .5f);
                        if (NavigationFor(probe).Open(candidate) && SpawnSpace(probe, candidate))
                        { site = candidate; return true; }
                    }
            site = default; return false;
        }
        /// <summary>
        /// Picks an enemy within radius of its surface that the unit can attack. Any target in
        /// weapon range beats any out of range. Among targets in range a unit beats a building, and
        /// otherwise the higher score wins. The score is 100 - distance, plus bonuses for armed,
        /// building, anti-air or aircraft, and damaged targets. Artillery adds 80 against missile
        /// trucks and artillery.
        /// </summary>
        Entity ClosestEnemy(Entity e, float radius)
        {
            Entity best = null; float bestScore = float.MinValue; bool bestInRange = false;
            foreach (Entity candidate in NearbyEntities(e.position,radius+3.25f)) {
                // Artillery may pick any target it knows about, including a remembered building or
                // a recent attacker. Other units need the candidate's cell to be visible to their
                // team.
                if (!candidate.Alive || candidate.team == e.team ||
                    (IsArtillery(e) ? !KnowsCombatTarget(e, candidate) : !CanSee(e.team, candidate.position))
                    || !CanAttack(e, candidate)) continue;
                float d = Math.Max(0,Point.Distance(e.position, candidate.position)-candidate.definition.radius);
                if (d > radius) continue;
                bool inRange = d <= e.definition.range;
                float score = 100 - d;
                if (IsArtillery(e) && (candidate.definition.id is "missile_truck" || IsArtillery(candidate))) score += 80;
                if (candidate.definition.damage > 0) score += 28;
                if (candidate.definition.Building) score += candidate.definition.id == "hq" ? 12 : 5;
                if (e.definition.antiAir && candidate.definition.airborne)
                    score += 35; // anti-air units prioritize aircraft
                if (e.definition.airborne && candidate.definition.antiAir) score += 18;
                score += 20 * (1 - (float)candidate.hp / Math.Max(1, candidate.definition.hp));
                if (best == null || inRange && !bestInRange || inRange == bestInRange && inRange
                    && candidate.definition.Building != best.definition.Building && !candidate.definition.Building
                    || inRange == bestInRange && (!inRange || candidate.definition.Building == best.definition.Building) && score > bestScore)
                    (bestScore, best, bestInRange) = (score, candidate, inRange);
            }
            return best;
        }

        /// <summary>
        /// Mirrors CanAttack on snapshot data; the airborne flag already excludes parked aircraft.
        /// </summary>
        static bool TargetCanAttack(TargetInput source, TargetInput target)
            => source.damage > 0 && (!source.airOnly || target.airborne)
                && (!target.airborne || source.antiAir);
        /// <summary>
        /// Runs the same ranking as ClosestEnemy for every armed snapshot entry within its sight
        /// range, on worker threads, writing only its own result slot. It has no artillery bonus.
        /// The 12-point hq bonus goes to the entity with id 1, the id Initialize gives team 0's hq.
        /// </summary>
        static int[] ComputeTargetScan(TargetInput[] inputs, bool[] playerVisible, bool[] enemyVisible, int workerCount)
        {
            var targets = new int[inputs.Length];
            Action<int> scan = index => {
                TargetInput e = inputs[index];
                if (e.damage <= 0) return;
                bool[] visible = e.team == 0 ? playerVisible : enemyVisible;
                float bestScore = float.MinValue; int bestId = 0;
                bool bestInRange = false, bestBuilding = false;
                for (int j = 0; j < inputs.Length; j++) {
                    TargetInput candidate = inputs[j];
                    if (!TargetCanAttack(e, candidate) || candidate.team == e.team || !visible[Navigation.Cell(candidate.z)*Navigation.Size+Navigation.Cell(candidate.x)]) continue;
                    float dx = e.x-candidate.x, dz = e.z-candidate.z;
                    float d = (float)Math.Sqrt(dx*dx+dz*dz);
                    d=Math.Max(0,d-candidate.radius);
                    if (d > e.sight) continue;
                    bool inRange = d <= e.range;
                    float score = 100 - d;
                    if (candidate.damage > 0) score += 28;
                    if (candidate.building) score += candidate.id == 1 ? 12 : 5;
                    if (e.antiAir && candidate.airborne) score += 35;
                    if (e.airborne && candidate.antiAir) score += 18;
                    score += 20 * (1 - (float)candidate.hp / Math.Max(1, candidate.maxHp));
                    if (bestId == 0 || inRange && !bestInRange || inRange == bestInRange && inRange
                        && candidate.building != bestBuilding && !candidate.building
                        || inRange == bestInRange && (!inRange || candidate.building == bestBuilding) && score > bestScore)
                        (bestScore, bestId, bestInRange, bestBuilding) = (score, candidate.id, inRange, candidate.building);
                }
                targets[index] = bestId;
            };
            if (workerCount > 0) Parallel.For(0, inputs.Length, new ParallelOptions{ MaxDegreeOfParallelism=workerCount }, scan);
            else Parallel.For(0, inputs.Length, scan);
            return targets;
        }

        // Test fixture: every armed unit stops and forgets its target each tick, so the
        // target scan runs against the full set of candidates.
        void ResetForcedTargetScanFixture()
        {
            // Every armed unit is set to stop with no target, path or destination each tick, which
            // forces a full rescan.
            foreach (Entity e in Entities) if (e.Alive && !e.definition.Building && e.definition.damage>0)
            {
                e.target=0; e.order="stop"; e.forcedMove=false; e.path.Clear(); e.pathIndex=0; e.moving=false;
                e.destination=e.orderDestination=e.position;
            }
        }
        // Snapshot all entities, scan for targets on worker threads, and apply the chosen
        // target IDs afterwards; the workers write no simulation state.
        void ApplyParallelTargetScan()
        {
            // Snapshots every entity and clones both visibility masks, so the workers read fixed
            // copies. A result is applied only when the entity at that index is still alive and
            // has the same id.
            var inputs = new TargetInput[Entities.Count];
            for (int i=0;i<Entities.Count;i++) { Entity e=Entities[i];
                inputs[i] = new() { id=e.id,team=e.team,damage=e.definition.damage,sight=e.definition.sight,range=e.definition.range,
                    radius=e.definition.radius,hp=e.hp,maxHp=e.definition.hp,airborne=IsAirborneTarget(e),airOnly=e.definition.airOnly,antiAir=e.definition.antiAir,
                    building=e.definition.Building,x=e.position.x,z=e.position.z }; }
            int[] scanned = ComputeTargetScan(inputs, (bool[])Visible[0].Clone(), (bool[])Visible[1].Clone(), TargetScanWorkerCount);
            for (int i=0;i<inputs.Length;i++) if (scanned[i]!=0) { Entity e=Entities[i]; if (e.Alive && e.id==inputs[i].id) e.target=scanned[i]; }
        }
        /// <summary>
        /// A contact lasts 80 ticks from the last hit, and only against the most recent attacker.
        /// </summary>
        bool IsReactiveContact(Entity victim, Entity attacker)
            => victim != null && attacker != null
               && victim.lastAttacker == attacker.id
               && Tick - victim.aggroTick <= ReactiveAggroMemoryTicks;
        bool KnowsCombatTarget(Entity unit, Entity target)
            => IsKnown(unit.team,target) || IsReactiveContact(unit,target);
        /// <summary>
        /// Returns the victim's last attacker while the contact is fresh and the victim's weapon
        /// can hit it.
        /// </summary>
        Entity ReactiveTarget(Entity unit)
        {
            Entity attacker=Get(unit.lastAttacker);
            return attacker!=null && CanAttack(unit,attacker)
                && IsReactiveContact(unit,attacker) ? attacker : null;
        }
        /// <summary>
        /// Records the attacker on the victim, and may turn the victim toward it, when the victim
        /// can fight back. Holding units, holding-fire units and team 0 forced movers only record
        /// it. Team 1 always switches targets, while team 0 switches only when it has no live
        /// target. The old order is kept as the resume order.
        /// </summary>
        void RegisterAggro(Entity victim,Entity attacker)
        {
            if (victim==null||attacker==null||!victim.Alive||!attacker.Alive
                ||victim.team==attacker.team || !CanAttack(victim,attacker)) return;
            victim.lastAttacker=attacker.id; victim.aggroTick=Tick;
            if (victim.holdPosition||victim.holdFire) return;
            if (victim.team==0 && victim.forcedMove && victim.order!="idle") return;
            Entity current=Get(victim.target);
            if (victim.target==0 || current==null || victim.team==1)
            {
                victim.resumeOrder=victim.order=="move"||victim.order=="attack_move"?victim.order:"stop"; victim.target=attacker.id;
                victim.order="attack"; victim.forcedMove=false;
            }
        }
        public void Update()
        {
            // Events are cleared at the start of each tick, so a reader sees one tick's events
            // after Update returns. After a winner is set the world stops advancing.
            Events.Clear(); if (Winner >= 0) return;
            Tick++;
            float dt = Step; AccrueIncome();
            // Positions are snapshotted before anything moves, so swept checks and interpolation
            // see this tick's motion.
            foreach (Entity e in Entities) { e.previousPosition=e.position; e.previousHeight=e.height; e.previousHeading=e.heading; }
            // The grid is rebuilt from start-of-tick positions and serves every neighbour query
            // during the tick.
            RebuildUnitGrid();
            UpdateProjectiles(dt);
            // Fog of war refreshes every five ticks.
            if (Tick % 5 == 0) Reveal();
            if (AI) UpdateAI();
            if (ForceTargetScanTest) {
                ResetForcedTargetScanFixture();
                if (UseParallelTargetScanTest) ApplyParallelTargetScan();
            }
            // Only entities present at the start are updated, so anything spawned this tick waits
            // until the next one.
            int initialCount = Entities.Count;
            if (UseParallelMovementTest) PrepareParallelMovement(dt);
            for (int n = 0; n < initialCount; n++)
            {
                Entity e = Entities[n];
                if (!e.Alive) continue;
                if (!e.definition.Building)
                {
                    // A unit found outside its movement bounds is snapped back inside and its path
                    // and orders' destinations are reset.
                    Point repaired=ClampMovementPoint(e,e.position);
                    if(Point.Distance(e.position,repaired)>.01f)
                    {
                        e.previousPosition=e.position=repaired;
                        e.orderDestination=e.destination=repaired;
                        e.path.Clear(); e.pathIndex=0; e.moving=false; e.waitTicks=0;
                    }
                }
                // Structures under construction do nothing until complete.
                if (e.buildRemaining > 0)
                {
                    e.buildRemaining -= dt;
                    if (e.buildRemaining <= 0) Teams[e.team].constructed++;
                    continue;
                }
                // Repair costs 1 credit per 0.5-second pulse for 6 hp, so 12 hp per second for 2
                // credits per second. It stops when credits run out.
                if (e.repairing)
                {
                    if (e.hp >= e.definition.hp)
                    {
                        e.hp=e.definition.hp;
                        e.repairing=false;
                        e.repairClock=0;
                    }
                    else
                    {
                        e.repairClock+=dt;
                        if (e.repairClock>=.5f)
                        {
                            if (!Spend(e.team,1)) { e.repairing=false; e.repairClock=0; }
                            else
                            {
                                e.hp=Math.Min(e.definition.hp,e.hp+6);
                                e.repairClock-=.5f;
                            }
                        }
                    }
                }
                // Timers count down unbounded below zero, and readiness tests accept any value at
                // or below zero.
                e.cooldown -= dt; e.repathClock -= dt; e.salvoClock -= dt;
                // Production stops while the faction is at its population limit.
                if (e.queued != "")
                {
                    Definition queued = Catalog.Get(e.queued);
                    // At the population limit the timer is pinned at one Step and production
                    // resumes the tick a slot frees up.
                    if (Count(e.team) >= MaxPopulation) { e.queueRemaining=Step; continue; }
                    // An automatic queue that could not pay for its next unit retries the purchase
                    // every tick. A non-automatic paused queue stays pinned.
                    if (e.queuePausedForFunds)
                    {
                        if (e.queueAuto && Spend(e.team,queued.cost)) {
                            e.queuePausedForFunds=false;
                            e.queueRemaining=ProductionDuration(e.team,queued);
                        }
                        else { e.queueRemaining=Step; continue; }
                    }
                    bool waitingForAirfield = queued.airborne && Building(e.team,"airfield") == null;
                    // Every fixed-wing aircraft needs a free airfield pad.
                    bool waitingForHangar = queued.fixedWing && !HasFixedWingSlot(e);
                    // Aircraft wait for an airfield, and fixed-wing aircraft for a free pad, with
                    // the timer held at no less than one Step.
                    if (waitingForAirfield || waitingForHangar)
                    { e.queueRemaining=Math.Max(Step,e.queueRemaining-dt); continue; }
                    e.queueRemaining -= dt;
                    // When the timer has run out but no spawn site is free, the unit waits and the
                    // spawn is retried on every later tick.
                    if (e.queueRemaining <= 0 && SpawnSite(e, out Point site))
                    {
                        Entity produced=Spawn(e.queued, e.team, site);
                        // New aircraft take off from the factory; fixed-wing aircraft
                        // then relocate to the nearest airfield.
                        if (e.definition.id=="aircraft_factory" && produced.definition.airborne)
                        {
                            produced.previousPosition=produced.position=e.position;
                            produced.patrolCenter=e.position; produced.previousHeight=produced.height=.55f; produced.previousHeading=produced.heading=0;
                            produced.homeAirfield=0; produced.pad=-1; produced.flight="takeoff";
                            if(produced.definition.fixedWing)
                            {
                                Entity airfield=NearestAirfield(produced);
                                if(airfield!=null)
                                {
                                    produced.order="relocate";
                                    produced.orderDestination=produced.destination=airfield.position;
                                    produced.landingAirfield=airfield.id;
                                }
                            }
                        }
                        if (e.hasRally)
                        {
                            produced.orderDestination = produced.destination=e.rallyPoint; produced.order="move"; SetPath(produced, e.rallyPoint);
                        }
                        Teams[e.team].produced++;
                        // After a spawn the next unit starts if units are still waiting. Otherwise
                        // an automatic queue buys another unit, pauses when it cannot pay, or the
                        // queue empties.
                        if (e.queueCount > 0)
                        { e.queueCount--; e.queueRemaining=ProductionDuration(e.team,Catalog.Get(e.queued)); }
                        else if (e.queueAuto && Spend(e.team,Catalog.Get(e.queued).cost)) e.queueRemaining=ProductionDuration(e.team,Catalog.Get(e.queued));
                        else if (e.queueAuto) { e.queuePausedForFunds=true; e.queueRemaining=Step; }
                        else { e.queued=""; e.queueAuto=false; e.queuePausedForFunds=false; }
                        Events.Add(new SimEvent { type = "produced", source = e.id, target = produced.id, team = e.team, from = site });
                    }
                }
                // Aircraft run their own flight, fuel and combat logic.
                if (e.definition.airborne) { if (!FreezeAircraftSimulationTest) UpdateAircraft(e, dt); continue; }
                // A retracting launcher does nothing else until the retraction ends.
                if (e.retractionClock>0)
                {
                    e.retractionClock=Math.Max(0,e.retractionClock-dt);
                    e.moving=false;
                    continue;
                }
                // Manual deploy (stabilizerMode 1) keeps extending even without a target until it
                // is fully braced.
                if (e.stabilizerMode==1 && !e.deployed)
                {
                    e.deploymentClock+=dt;
                    if(e.deploymentClock >= DeploymentDuration(e))
                    {
                        e.deployed=true;
                        e.deploymentClock=0;
                    }
                }
                Entity target = Get(e.target);
                // Holding position fires at whatever is in range.
                if (e.holdPosition) target = ClosestEnemy(e,e.definition.range);
                // Manual retract (stabilizerMode -1) suppresses all targeting.
                if(e.stabilizerMode<0) target=null;
                if (target != null && (!KnowsCombatTarget(e,target) || target.team == e.team || !CanAttack(e, target))) { e.target = 0; target = null; }
                // An idle launcher with no target retracts automatically, unless it was manually
                // braced.
                if((e.definition.id=="missile_truck" || e.definition.id=="skyguard") && e.stabilizerMode==0 && target==null
                    && (e.deployed || e.deploymentClock>0))
                {
                    // A launcher without a target retracts.
                    ResetLauncherDeployment(e);
                }
                if(e.retractionClock>0) continue;
                Entity reactiveTarget=ReactiveTarget(e);
                bool emergencyRetreat=e.team==0&&e.forcedMove&&e.order=="move";
                if(!e.holdPosition&&!e.holdFire&&reactiveTarget!=null
                    &&(target==null||e.team==1)&&!emergencyRetreat)
                { target=reactiveTarget; e.target=target.id; e.resumeOrder="attack_move"; e.order="attack"; e.forcedMove=false; }
                // A retreating unit may fire at the nearest enemy in sight range without stopping,
                // but launchers do not.
                if(target==null&&!e.holdFire&&e.definition.damage>0&&emergencyRetreat
                    &&!UsesDeployment(e))
                { target=ClosestEnemy(e,e.definition.sight); if(target!=null) e.target=target.id; }
                // Idle or moving units acquire targets on their own unless holding fire.
                if (!e.holdPosition && !e.holdFire && target == null && e.definition.damage>0
                    && !e.forcedMove && e.order is "move" or "attack_move" or "idle" or "stop")
                {
                    string resume = e.order;
                    target = ClosestEnemy(e, IsArtillery(e)?e.definition.range:e.definition.sight);
                    if (target != null) { e.target=target.id; e.resumeOrder=resume == "move" ? "move" : resume=="attack_move" ? "attack_move" : "stop"; e.order="attack";}
                }
                // The attack order ended without a target, so the unit resumes its old order and
                // replans toward its original destination.
                if (e.order == "attack" && target == null) {
                    e.target=0;
                    e.order = string.IsNullOrEmpty(e.resumeOrder) ? "attack_move" : e.resumeOrder;
                    if (e.order=="move"||e.order=="attack_move") SetPath(e, e.orderDestination);
                }
                // Artillery does not fire during an emergency retreat.
                if (!e.holdFire&&e.stabilizerMode>=0&&e.definition.damage > 0
                    && (!emergencyRetreat || !IsArtillery(e)))
                {
                    if (target==null && !e.forcedMove && !e.holdPosition)
                        target=ClosestEnemy(e, IsArtillery(e)?e.definition.range:e.definition.sight);
                    if (target != null) {
                    float distance = Point.Distance(e.position, target.position)
                        - target.definition.radius;
                    // Direct-fire ground weapons need a clear line of fire.
                    bool engage = KnowsCombatTarget(e,target)
                        && (IsArtillery(e) || e.definition.airborne || target.definition.airborne
                            || ClearShot(e.position, target.position));
                    // A launcher out of range or without a shot retracts.
                    if (e.stabilizerMode==0 && UsesDeployment(e)
                        && (!engage || distance > e.definition.range))
                    { ResetLauncherDeployment(e); }
                    if (e.retractionClock>0) continue;
                    if (engage && distance <= e.definition.range)
                    {
                        // Launchers must be fully braced before firing. The tick that completes
                        // bracing resets aim and salvo state and does not fire.
                        if(UsesDeployment(e) && !e.deployed)
                        {
                            e.moving=false;
                            if (e.stabilizerMode!=1) e.deploymentClock+=dt;
                            if(e.deploymentClock+.0001f < DeploymentDuration(e)) continue;
                            e.deployed=true; e.deploymentClock=0; e.aimClock=0; e.aimedTarget=0; e.salvoRemaining=0; e.salvoTarget=0; e.salvoIndex=0; e.salvoClock=0;
                            continue;
                        }
                        // Missile trucks and skyguards aim for 0.6 seconds at the same target.
                        // Aiming restarts if the target changes or its bearing drifts more than 6
                        // degrees.
                        bool multi=e.definition.id=="missile_truck"||e.definition.id=="skyguard";
                        if (multi)
                        {
                            if(e.aimedTarget!=target.id||!e.hasAimedPosition)
                            { e.aimedTarget=target.id; e.aimedPosition=target.position; e.hasAimedPosition=true; e.aimClock=0; }
                            else if(LauncherAimChanged(e,target)) { e.aimedPosition=target.position; e.aimClock=0; e.salvoRemaining=0; e.salvoTarget=0; e.salvoIndex=0; e.salvoClock=0; }
                            if ((multi||e.definition.id=="aegis_tower") && e.salvoRemaining>0 && e.salvoTarget!=target.id)
                            { e.salvoRemaining=0; e.salvoTarget=0; e.salvoIndex=0; e.salvoClock=0; }
                            e.aimClock+=dt;
                            if(e.aimClock<.6f) continue;
                        }
                        bool towerSalvo=e.definition.id=="aegis_tower";
                        bool salvo=(multi||towerSalvo)&&e.salvoRemaining>0&&e.salvoTarget==target.id;
                        // Salvo weapons fire salvo shots on salvoClock and start salvos on
                        // cooldown. Artillery and the rocket crawler accept a cooldown up to
                        // 0.0001 above zero.
                        bool ready=(multi||towerSalvo)?(salvo?e.salvoClock<=0:e.cooldown<=0)
                            :e.cooldown<=(IsArtillery(e)||e.definition.id=="rocket_crawler"?.0001f:0);
                        if(ready)
                        {
                            int damage = (int)(e.definition.damage * (Teams[e.team].weaponsTech ? 1.2f : 1));
                            if (IsArtillery(e))
                            {
                                FireArtillery(e,target,damage);
                            }
                            else if (e.definition.id == "rocket_crawler")
                            {
                                // Six tubes in two rows fire one after another.
                                e.target = target.id; e.cooldown = e.definition.cooldown; RegisterAggro(target, e);
                                float dx = target.position.x - e.position.x,
                                    dz = target.position.z - e.position.z;
                                float normal = Math.Max(.01f, (float)Math.Sqrt(dx * dx + dz * dz));
                                int tube = e.salvoIndex++ % 6;
                                float lateral = (tube % 3 - 1) * .225f;
                                float launchHeight = .9f + (.33f + tube / 3 * .25f) * .92f;
                                Point origin = new(e.position.x + dx / normal * .8964f + dz / normal * lateral,
                                    e.position.z + dz / normal * .8964f - dx / normal * lateral);
                                Projectiles.Add(new() { id = nextProjectile++, source = e.id, target = target.id, team = e.team, damage = damage, position=origin, previousPosition=origin, origin=origin, aim=target.position,
                                    height=launchHeight,previousHeight=launchHeight,originHeight=launchHeight,
                                    flightTime=Math.Max(.2f,normal/24f),arcHeight=.45f,launchTube=tube, rapidMissile = true });
                                MissilesLaunched++; Events.Add(new SimEvent { type = "missile", source = e.id, target = target.id, team = e.team, from = origin, to = target.position, fromHeight = launchHeight, toHeight = target.height + .5f,
                                    effectScale = .55f });
                            }
                            else if (e.definition.id=="skyguard" || e.definition.id=="aegis_tower")
                            {
                                // Interceptors leave from six deck positions; the tower fires from eight.
                                e.target=target.id;e.cooldown=e.definition.cooldown;RegisterAggro(target,e);
                                float dx=target.position.x-e.position.x,dz=target.position.z-e.position.z,normal=Math.Max(.01f,(float)Math.Sqrt(dx*dx+dz*dz));
                                float elevation=Math.Max(15,Math.Min(75,(float)(Math.Atan2(target.height+.5f-2.2f,normal)*180/Math.PI)))*MathF.PI/180;
                                int tube=e.salvoIndex++%6;
                                float side=tube<3?-.58f:.58f,rise=-.03f+tube%3*.25f;
                                float forwardUp=.725f*(float)Math.Cos(elevation)-rise*(float)Math.Sin(elevation);
                                float deckUp=1.42f+rise*(float)Math.Cos(elevation)+.725f*(float)Math.Sin(elevation);
                                Point launchOrigin=new(e.position.x+(float)Math.Sin(e.heading)*.35f+dx/normal*forwardUp+dz/normal*side,
                                    e.position.z+(float)Math.Cos(e.heading)*.35f+dz/normal*forwardUp-dx/normal*side);
                                if(e.definition.id=="aegis_tower")
                                {
                                    elevation=Math.Max(15,Math.Min(75,(float)(Math.Atan2(target.height+.5f-4.65f,normal)*180/Math.PI)))*MathF.PI/180;
                                    int slot=(e.salvoIndex-1)%8;
                                    side=(slot<4?-.864f:.864f)+(slot%2==0?-.165f:.165f);
                                    rise=slot%4/2==0?-.171f:.171f;
                                    forwardUp=.786f*(float)Math.Cos(elevation)-rise*(float)Math.Sin(elevation);
                                    deckUp=4.65f+rise*(float)Math.Cos(elevation)+.786f*(float)Math.Sin(elevation);
                                    launchOrigin=new(e.position.x+dx/normal*forwardUp+dz/normal*side,e.position.z+dz/normal*forwardUp-dx/normal*side);
                                }
                                Projectiles.Add(new() { id = nextProjectile++, source = e.id, target = target.id, team = e.team, damage = damage,position=launchOrigin,previousPosition=launchOrigin,aim=target.position,
                                    height=deckUp,previousHeight=deckUp,antiAirMissile=true});
                                MissilesLaunched++; Events.Add(new SimEvent { type = "missile", source = e.id, target = target.id, team = e.team, from = launchOrigin, to = target.position, fromHeight = deckUp, toHeight=target.height+.5f });
                                if(towerSalvo)
                                {
                                    // A tower salvo fires three missiles: the first sets two more,
                                    // each following 1/3 second apart, and the catalog cooldown
                                    // starts after the third.
                                    if(!salvo) { e.salvoRemaining=2; e.salvoTarget=target.id; e.salvoIndex=1; }
                                    else { e.salvoRemaining--; e.salvoIndex++; }
                                    if(e.salvoRemaining>0) e.salvoClock=1/3f; else { e.cooldown=e.definition.cooldown; e.salvoTarget=0; e.salvoIndex=0; }
                                }
                            }
                            else if (multi)
                            {
                                // Heavy missiles leave the rear rail and land spread over the target footprint.
                                RegisterAggro(target,e);
                                float dx=target.position.x-e.position.x,dz=target.position.z-e.position.z;
                                float reach=(float)Math.Sqrt(dx*dx+dz*dz);
                                float headingX=(float)Math.Sin(e.heading),headingZ=(float)Math.Cos(e.heading);
                                float rampX=e.position.x-headingX*.55f,rampZ=e.position.z-headingZ*.55f;
                                float toX=target.position.x-rampX,toZ=target.position.z-rampZ;
                                float toLength=Math.Max(.01f,(float)Math.Sqrt(toX*toX+toZ*toZ));
                                float forwardX=toX/toLength,forwardZ=toZ/toLength;
                                const float railPitch=.34906587f;
                                float railForward=.715f*(float)Math.Cos(railPitch)-.13f*(float)Math.Sin(railPitch);
                                float launchHeight=e.height+1.42f+.13f*(float)Math.Cos(railPitch)+.715f*(float)Math.Sin(railPitch);
                                int tube=salvo?e.salvoIndex:0;
                                float lateral=(tube-1)*.41f;
                                Point origin=new(rampX+forwardX*railForward+forwardZ*lateral,rampZ+forwardZ*railForward-forwardX*lateral);
                                float flightDistance=Math.Max(1f,reach);
                                Point aim=MissileAim(target.position,target.definition.radius,e.id,target.id,tube,Tick);
                                Point aimOffset=new(aim.x-target.position.x,aim.z-target.position.z);
                                Projectiles.Add(new() { id=nextProjectile++,source=e.id,target=target.id,team=e.team,damage=damage,position=origin,previousPosition=origin,aim=aim,aimOffset=aimOffset,origin=origin,launchTube=tube,height=launchHeight,previousHeight=launchHeight,originHeight=launchHeight,flightTime=Math.Max(.55f,flightDistance/18f),arcHeight=6f+flightDistance*.14f,heavyMissile=true }); MissilesLaunched++;
                                Events.Add(new SimEvent { type="missile",source=e.id,target=target.id,team=e.team,
                                    from=origin,to=target.position,fromHeight=launchHeight,toHeight=target.height + .7f });
                                if (!salvo) { e.salvoRemaining=2; e.salvoTarget=target.id; e.salvoIndex=1; }
                                else { e.salvoRemaining--; e.salvoIndex++; }
                                if (e.salvoRemaining>0) e.salvoClock=1/3f;
                                else { e.cooldown=e.definition.cooldown; e.salvoTarget=0; e.salvoIndex=0; }
                            }
                            else { e.cooldown = e.definition.cooldown; RegisterAggro(target,e);
                                int before = target.hp; target.hp = Math.Max(0, target.hp - damage);
                                DamageDealt += before - target.hp; target.lastDamagedTick=Tick;
                            Point attackFrom = e.position; float attackFromHeight = e.definition.altitude + 1f;
                            // Turret and hq shots start from the muzzle, 1.72 or 1.3 units toward
                            // the target, for the visual event only.
                            if (e.definition.id == "turret" || e.definition.id == "hq") {
                                float dx=target.position.x-e.position.x,dz=target.position.z-e.position.z;
                                float norm=(float)Math.Sqrt(dx*dx+dz*dz),inv=1f/Math.Max(.01f,norm);
                                float fromMuzzle=e.definition.id == "turret" ? 1.72f : 1.3f;
                                attackFrom = new(e.position.x+dx*inv*fromMuzzle,e.position.z+dz*inv*fromMuzzle);
                                attackFromHeight = e.definition.id == "turret" ? 1.45f : 2.05f;
                            }
                            ShotsFired++;
                            Events.Add(new SimEvent { type = "shot", source = e.id, target = target.id, team = e.team, from = attackFrom, to=target.position,
                                fromHeight = attackFromHeight, toHeight = target.height + .7f });
                            if (!target.Alive) {
                                Teams[e.team].kills++;
                                if (target.definition.Building) {
                                    Nav.Structure(target, -1);
                                    InvalidatePlacementTopologyCache();
                                }
                                Events.Add(new SimEvent { type = "destroyed", source = target.id, from = target.position, team = target.team,
                                    fromHeight = target.height + .7f });
                                if (target.definition.id == "hq") Winner = e.team;
                            }
                            }
                        }
                        // A unit that was in range and able to engage stays where it is this tick.
                        // Only an emergency retreat continues into movement.
                        if (!emergencyRetreat) continue;
                    }
                    // Out of range, an attacking unit replans toward a firing position whenever
                    // its repath clock has run out.
                    if (!e.holdPosition && e.order == "attack" && !e.definition.Building && e.repathClock <= 0)
                        SetCombatPath(e, target);
                    } }
                if (!e.definition.Building)
                {
                    // Artillery retracts when given a path and braces automatically when idle or
                    // stopped with no path.
                    if(IsArtillery(e))
                    {
                        if (e.pathIndex < e.path.Count && (e.deployed || e.deploymentClock>0))
                        { ResetLauncherDeployment(e); continue; }
                        if (e.stabilizerMode==0 && e.pathIndex>=e.path.Count && (e.order=="idle"||e.order=="stop")
                            && !e.deployed)
                        {
                            e.deploymentClock+=dt;
                            if(e.deploymentClock+.0001f>=DeploymentDuration(e)) { e.deployed=true; e.deploymentClock=0; }
                        }
                    }
                    // A braced launcher gives up its path and destination, unless the order is
                    // forced.
                    bool braced=UsesDeployment(e) && (e.deployed || e.deploymentClock>0) && !e.forcedMove;
                    if(braced)
                    {
                        e.moving=false; e.path.Clear(); e.pathIndex=0;
                        e.orderDestination=e.destination=e.position;
                    }
                    else if (!e.holdPosition)
                    {
                        // With parallel movement on, the approved step is used first and Travel
                        // only handles units it declined.
                        if(!UseParallelMovementTest || !ApplyParallelMovement(e)) Travel(e, dt);
                    }
                    if (e.pathIndex >= e.path.Count && e.order=="move"
                        && AtMovementDestination(e))
                    {
                        // Ordinary move completed.
                        e.order="idle"; e.forcedMove=false;
                    }
                }
            }
            // Every tenth tick, helicopters that are not attacking heal 8 hp when within 7 of any
            // Ready friendly airfield, once per tick even near several airfields.
            if (Tick % 10 == 0) foreach (Entity aircraft in Entities)
                if (aircraft.Alive && aircraft.definition.airborne
                    && !aircraft.definition.fixedWing && aircraft.order != "attack"
                    && aircraft.order != "attack_move" && aircraft.pathIndex >= aircraft.path.Count)
                    foreach (Entity pad in Entities) if (pad.team == aircraft.team && pad.Ready
                        && pad.definition.id == "airfield" && Point.Distance(pad.position,aircraft.position) <= 7)
                    { aircraft.hp=Math.Min(aircraft.definition.hp,aircraft.hp+8);break; }

            // Independent verification layer: count units standing in blocked terrain
            // or overlapping each other.
            RebuildUnitGrid();
            for (int i = 0; i < Entities.Count; i++) {
                Entity a = Entities[i]; if (!a.Alive || a.definition.Building) continue;
                if (!NavigationFor(a).Open(a.position)) { CollisionViolations++; if (FirstCollisionTick < 0) { FirstCollisionTick=Tick; FirstCollisionA=a.id; FirstCollisionB=0; } }
                foreach (Entity b in NearbyEntities(a.position,BodyRadius(a)+3.25f)) {
                    if (b.id <= a.id || !b.Alive || b.definition.Building || FreeFlightTraffic(a,b)
                        || !SameLayer(a,b)
                        || HasDedicatedLandingStand(a,b) || HasDedicatedLandingStand(b,a)) continue;
                    if (Point.Distance(a.position,b.position) < BodyRadius(a)+BodyRadius(b)-.001f)
                    { CollisionViolations++; if (FirstCollisionTick < 0) { FirstCollisionTick=Tick; FirstCollisionA=a.id; FirstCollisionB=b.id; } }
                }
            }
            if (Tick % DeadEntityCleanupIntervalTicks == 0) PruneDeadEntities();
        }
        // Remove dead entities after updates and forget destroyed buildings.
        void PruneDeadEntities() {
            // Dead team 1 buildings are remembered for rebuilding, and both teams forget them.
            for (int i = Entities.Count - 1; i >= 0; i--) {
                Entity e = Entities[i]; if (e.Alive) continue;
                if (e.definition.Building) { if (e.team==1) aiLostBuildings.Add(e.definition.id); knownBuildings[0].Remove(e.id); knownBuildings[1].Remove(e.id); }
                Entities.RemoveAt(i);
            }
        }
        /// <summary>
        /// Sight is truncated to whole cells here, so a sight of 7.9 reveals like 7.
        /// </summary>
        RevealInput[] CaptureRevealInputs()
        {
            var result=new List<RevealInput>(Entities.Count);
            foreach(Entity e in Entities) if(e.Alive)
                result.Add(new() { team=e.team,sight=(int)e.definition.sight,x=e.position.x,z=e.position.z });
            return result.ToArray();
        }
        /// <summary>
        /// Marks every cell whose centre lies within sight of an entity, for that entity's team.
        /// Only team 0 vision sets Explored, and RevealMap lights the whole map for team 0 only.
        /// For example, a unit at (10.2, 10.7) with sight 3 lights cell (12, 10), because 2.3^2 +
        /// 0.2^2 = 5.33 &lt;= 9.
        /// </summary>
        static RevealResult ComputeReveal(RevealInput[] inputs, bool revealMap, bool parallel)
        {
            const int size = Navigation.Size * Navigation.Size;
            bool[] player = new bool[size];
            bool[] enemy = new bool[size];
            bool[] explored = new bool[size];
            // Vision is a union of disks, so each entity can raster its own circle
            // independently into the shared buffers.
            Action<int> raster = index => {
                RevealInput e=inputs[index];
                int sight=e.sight,ex=(int)e.x,ez=(int)e.z;
                bool[] visible=e.team==0?player:enemy;
                // Scanning is limited to cell indexes 0..143.
                int minZ=Math.Max(0,ez-sight),maxZ=Math.Min(143,ez+sight);
                int minX=Math.Max(0,ex-sight),maxX=Math.Min(143,ex+sight);
                for(int z=minZ;z<=maxZ;z++) for(int x=minX;x<=maxX;x++)
                {
                    float dx=e.x-(x+.5f),dz=e.z-(z+.5f);
                    if(dx*dx+dz*dz<=sight*sight)
                    {
                        int i=z*Navigation.Size+x;
                        visible[i]=true;
                        if(e.team==0) explored[i]=true;
                    }
                }
            };
            // Writes from parallel workers only ever set cells to true, so overlapping disks
            // produce the same masks as the sequential loop.
            if(parallel) Parallel.For(0,inputs.Length,raster);
            else for(int i=0;i<inputs.Length;i++) raster(i);
            if(revealMap) for(int i=0;i<size;i++) { player[i]=true; explored[i]=true; }
            return new RevealResult(player,enemy,explored);
        }
        /// <summary>
        /// Replaces both visibility masks, adds to Explored, then updates each team's memory.
        /// Visible alive enemy buildings are remembered, and visible dead ones are forgotten.
        /// </summary>
        void ApplyReveal(RevealResult result)
        {
            Array.Copy(result.player,Visible[0],result.player.Length);
            Array.Copy(result.enemy,Visible[1],result.enemy.Length);
            for (int i=0; i<Explored.Length; i++) Explored[i] |= result.explored[i];
            for (int team=0; team<2; team++)
                foreach (Entity building in Entities)
                    if (building.definition.Building && building.team!=team && CanSee(team,building.position))
                    { if(building.Alive) knownBuildings[team].Add(building.id); else knownBuildings[team].Remove(building.id); }
        }
        /// <summary>
        /// In asynchronous mode after tick 0, each call applies a finished result, so vision lags
        /// one or more calls behind. A new snapshot starts only when nothing is in flight.
        /// Otherwise the result is computed and applied immediately.
        /// </summary>
        public void Reveal()
        {
            // The first reveal always runs synchronously.
            if (UseAsyncRevealTest && Tick>0)
            {
                // Apply a finished result once, then start the next snapshot.
                if(pendingReveal!=null && pendingReveal.IsCompleted)
                { try { ApplyReveal(pendingReveal.Result); } finally { pendingReveal=null; } }
                // RevealMap is read when the snapshot is taken, so a change applies from the next
                // started computation.
                if(pendingReveal==null) { RevealInput[] inputs=CaptureRevealInputs(); bool map=RevealMap;
                    pendingReveal=Task.Run(() => ComputeReveal(inputs,map,false)); }
            }
            else ApplyReveal(ComputeReveal(CaptureRevealInputs(),RevealMap,UseParallelRevealTest));
        }
        /// <summary>
        /// One entity's vision: team, whole-cell sight radius and position.
        /// </summary>
        struct RevealInput { public int team,sight; public float x,z; }
        /// <summary>
        /// The two visibility masks and the explored mask from one reveal computation, handed from
        /// the computing thread to ApplyReveal.
        /// </summary>
        sealed class RevealResult
        {
            public readonly bool[] player,enemy,explored;
            public RevealResult(bool[] player,bool[] enemy,bool[] explored)
            { this.player=player; this.enemy=enemy; this.explored=explored; }
        }
        /// <summary>
        /// A per-entity snapshot for the parallel target scan. airborne is already false for parked
        /// aircraft, matching IsAirborneTarget.
        /// </summary>
        struct TargetInput
        {
            public int id, team, damage, hp, maxHp;
            public bool airborne, antiAir, airOnly, building;
            public float sight, range, radius, x, z;
        }
    }
}
