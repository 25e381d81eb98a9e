using Ember.Simulation;
using UnityEngine;
using Xunit;

namespace Ember.Tests
{
    // Each test drives World as BattleSession does: Apply(Order) then Update() every 0.1 s tick.
    // Player HQ is id 1 at (14.5,14.5) with rangers 4 and 5 beside it; enemy HQ is id 6.
    public class SimulationTests
    {
        // Built as BattleSession.ResetMatch builds it, from the shipped catalogue.
        static World NewWorld(bool missionOne = false) =>
            new World(JsonUtility.FromJson<Catalog>(Resources.Load<TextAsset>("catalog").text), true, missionOne);

        // The enemy AI off, as the movement playtest does, so only the orders under test act.
        static World Calm() { var w = NewWorld(); w.AI = false; return w; }

        static void Run(World w, int ticks) { for (int i = 0; i < ticks; i++) w.Update(); }

        static bool Order(World w, string action, int entity = 0, string kind = null, float x = 0, float z = 0,
            int[] ids = null, int target = 0, int team = 0, int quantity = 1) =>
            w.Apply(new Order { team = team, action = action, entity = entity, kind = kind, x = x, z = z, ids = ids, target = target, quantity = quantity });

        static void Refused(World w, string message, string action, int entity = 0, string kind = null, float x = 0, float z = 0)
        {
            Assert.False(Order(w, action, entity, kind, x, z));
            Assert.Equal(message, w.LastMessage);
        }

        static Entity Spawn(World w, string type, int team, float x, float z) => w.Spawn(type, team, new Point(x, z));

        [Fact]
        public void BuildPaysBuildsAfterItsDurationAndRefusesOutOfRange()
        {
            var w = Calm();
            int credits = w.Teams[0].credits;
            Assert.True(Order(w, "build", kind: "foundry", x: 24.5f, z: 8.5f));
            var site = w.Entities[^1];
            Assert.Equal(credits - 600, w.Teams[0].credits);
            Run(w, 190);
            Assert.False(site.Ready);
            Run(w, 11);
            Assert.True(site.Ready);
            Assert.False(w.CanPlace(0, "relay", new Point(60.5f, 60.5f), out string reason));
            Refused(w, reason, "build", kind: "relay", x: 60.5f, z: 60.5f);
            Assert.Equal("Build within range of your Command Core or Construction Workshop.", reason);
        }

        [Fact]
        public void TrainProducesTheUnitAtItsFactory()
        {
            var w = Calm();
            var foundry = Spawn(w, "foundry", 0, 24.5f, 8.5f);
            Assert.True(Order(w, "train", foundry.id, "ranger"));
            Run(w, 85);
            Assert.Equal(3, w.Count(0, "ranger"));
        }

        [Theory]
        [InlineData("hq", "ranger", "Wrong production structure.")]
        [InlineData("foundry", "bulwark", "Research the required technology to unlock this unit.")]
        [InlineData("aircraft_factory", "helicopter", "Build an Airfield first.")]
        public void TrainIsRefusedByProducerResearchAndAirfieldRules(string producer, string unit, string message)
        {
            var w = Calm();
            var actor = producer == "hq" ? w.Get(1) : Spawn(w, producer, 0, 24.5f, 8.5f);
            Refused(w, message, "train", actor.id, unit);
        }

        [Fact]
        public void UpgradeNeedsAResearchCenterAndUnlocksBastionsFightersAndBombers()
        {
            var w = Calm();
            Refused(w, "Build a Research Center first.", "upgrade", kind: "heavy_armor");
            Spawn(w, "relay", 0, 8.5f, 22.5f);
            var foundry = Spawn(w, "foundry", 0, 24.5f, 8.5f);
            Spawn(w, "airfield", 0, 6.5f, 6.5f);
            var planes = Spawn(w, "aircraft_factory", 0, 26.5f, 22.5f);
            int credits = w.Teams[0].credits;
            Assert.True(Order(w, "upgrade", kind: "heavy_armor"));
            Assert.True(Order(w, "upgrade", kind: "aviation"));
            Assert.Equal(credits - 180 - 220, w.Teams[0].credits);
            Assert.True(Order(w, "train", foundry.id, "bulwark"));
            Assert.True(Order(w, "train", planes.id, "fighter"));
            Assert.True(w.ResearchUnlocked(0, w.Catalog.Get("bomber")));
        }

        [Fact]
        public void MoveTakesAUnitToThePoint()
        {
            var w = Calm();
            Assert.True(Order(w, "move", 4, x: 20.5f, z: 32.5f));
            Run(w, 60);
            var ranger = w.Get(4);
            Assert.True(Point.Distance(ranger.position, new Point(20.5f, 32.5f)) < .5f);
            Assert.Equal("idle", ranger.order);
        }

        // An enemy ranger holding its fire stands on the route; the rangers fight it, then go on.
        [Fact]
        public void AttackMoveDestroysAnEnemyOnTheWayAndReachesThePoint()
        {
            var w = Calm();
            var enemy = Spawn(w, "ranger", 1, 21.5f, 34.5f);
            Assert.True(Order(w, "hold_fire", enemy.id, team: 1));
            Assert.True(Order(w, "attack_move", ids: new[] { 4, 5 }, x: 21.5f, z: 50.5f));
            Run(w, 200);
            Assert.False(enemy.Alive);
            Assert.True(Point.Distance(w.Get(4).position, new Point(21.5f, 50.5f)) < 5);
        }

        // The target is beyond the rangers' own sight (seen by an unarmed Research Center) and a
        // decoy stands nearer: the rangers go for the ordered target and leave the decoy alone.
        [Fact]
        public void AttackDestroysTheOrderedTargetFirst()
        {
            var w = Calm();
            var enemy = Spawn(w, "ranger", 1, 24.5f, 36.5f);
            var decoy = Spawn(w, "ranger", 1, 16.5f, 30.5f);
            Order(w, "hold_fire", ids: new[] { enemy.id, decoy.id }, team: 1);
            Spawn(w, "relay", 0, 26.5f, 44.5f);
            w.Reveal();
            Assert.True(Order(w, "attack", ids: new[] { 4, 5 }, target: enemy.id));
            for (int i = 0; i < 250 && enemy.Alive; i++) { Assert.Equal(decoy.definition.hp, decoy.hp); w.Update(); }
            Assert.False(enemy.Alive);
        }

        [Fact]
        public void StopHaltsAMoveAndHoldsPosition()
        {
            var w = Calm();
            Order(w, "move", 4, x: 20.5f, z: 40.5f);
            Run(w, 10);
            Assert.True(Order(w, "stop", 4));
            var ranger = w.Get(4); var at = ranger.position;
            Run(w, 30);
            Assert.True(Point.Distance(at, ranger.position) < .3f);
            Assert.True(ranger.holdPosition);
        }

        // Rangers beside an enemy Research Center: hold_fire spares it, resume_fire opens fire.
        [Fact]
        public void HoldFireStopsShootingAndResumeFireRestartsIt()
        {
            var w = Calm();
            var relay = Spawn(w, "relay", 1, 21.5f, 27.5f);
            w.Reveal();
            Assert.True(Order(w, "hold_fire", ids: new[] { 4, 5 }));
            Run(w, 30);
            Assert.Equal(relay.definition.hp, relay.hp);
            Assert.True(Order(w, "resume_fire", ids: new[] { 4, 5 }));
            Run(w, 30);
            Assert.True(relay.hp < relay.definition.hp);
        }

        // Cancel drops the move and the fire hold, so the ranger halts and engages what it sees.
        [Fact]
        public void CancelDropsTheMoveAndTheFireHold()
        {
            var w = Calm();
            var relay = Spawn(w, "relay", 1, 21.5f, 27.5f);
            w.Reveal();
            Order(w, "hold_fire", ids: new[] { 4, 5 });
            Order(w, "move", ids: new[] { 4, 5 }, x: 60.5f, z: 22.5f);
            Run(w, 5);
            Assert.True(Order(w, "cancel", ids: new[] { 4, 5 }));
            Assert.Equal("idle", w.Get(4).order);
            Run(w, 30);
            Assert.True(relay.hp < relay.definition.hp);
            Assert.True(w.Get(4).position.x < 30);
        }

        // Artillery has its own branch: it braces by itself when idle, so retract must keep it
        // stowed. The missile truck braces only on order.
        [Theory]
        [InlineData("sp_artillery")]
        [InlineData("missile_truck")]
        public void DeployBracesALauncherAndRetractStowsIt(string kind)
        {
            var w = Calm();
            var unit = Spawn(w, kind, 0, 24.5f, 24.5f);
            Assert.True(Order(w, "deploy", unit.id));
            Run(w, 21);
            Assert.True(unit.deployed);
            Assert.True(Order(w, "retract", unit.id));
            Run(w, 30);
            Assert.False(unit.deployed);
            Assert.Equal(0, unit.deploymentClock);
        }

        [Fact]
        public void RepairRestoresAStructureForAlloy()
        {
            var w = Calm();
            var hq = w.Get(1);
            Refused(w, "This structure is already at full integrity.", "repair", 1);
            hq.hp -= 10;
            int spent = w.Teams[0].spent;
            Assert.True(Order(w, "repair", 1));
            Run(w, 12);
            Assert.Equal(hq.definition.hp, hq.hp);
            Assert.Equal(spent + 2, w.Teams[0].spent);
            Assert.False(hq.repairing);
        }

        [Fact]
        public void DemolishRemovesAStructureButNotTheCommandCore()
        {
            var w = Calm();
            var relay = Spawn(w, "relay", 0, 8.5f, 22.5f);
            Assert.False(w.Nav.Open(relay.position));
            Assert.True(Order(w, "demolish", relay.id));
            Assert.Null(w.Get(relay.id));
            Assert.True(w.Nav.Open(relay.position));
            Refused(w, "The Command Core cannot be demolished.", "demolish", 1);
            Assert.NotNull(w.Get(1));
        }

        [Fact]
        public void NewUnitsDriveToTheRallyPoint()
        {
            var w = Calm();
            var foundry = Spawn(w, "foundry", 0, 24.5f, 8.5f);
            Assert.True(Order(w, "rally", foundry.id, x: 30.5f, z: 22.5f));
            Order(w, "train", foundry.id, "ranger");
            Run(w, 140);
            var made = w.Entities[^1];
            Assert.Equal("ranger", made.definition.id);
            Assert.True(Point.Distance(made.position, new Point(30.5f, 22.5f)) < 1);
        }

        // The unit in progress is forfeited; the pending ones are refunded and never made.
        [Fact]
        public void CancelTrainRefundsThePendingUnits()
        {
            var w = Calm();
            var foundry = Spawn(w, "foundry", 0, 24.5f, 8.5f);
            Order(w, "train", foundry.id, "ranger", quantity: 3);
            int credits = w.Teams[0].credits;
            Assert.True(Order(w, "cancel_train", foundry.id));
            Assert.Equal(credits + 300, w.Teams[0].credits);
            Run(w, 200);
            Assert.Equal(2, w.Count(0, "ranger"));
            Refused(w, "Production queue is empty.", "cancel_train", foundry.id);
        }

        // A fighter with fuel and a missile left (so it would stay out) is sent home; it lands on
        // a pad and is refuelled and rearmed after the 5 s service.
        [Fact]
        public void AircraftReturnsLandsRefuelsAndRearms()
        {
            var w = Calm();
            var fighter = Spawn(w, "fighter", 0, 30.5f, 30.5f);
            var field = Spawn(w, "airfield", 0, 26.5f, 12.5f);
            fighter.fuel = 40; fighter.ammo = 1;
            Assert.True(Order(w, "return", ids: new[] { fighter.id }));
            Run(w, 150);
            Assert.Equal("parked", fighter.flight);
            Assert.Equal(field.id, fighter.homeAirfield);
            Assert.True(Point.Distance(fighter.position, World.PadPosition(field, fighter.pad)) < .05f);
            Run(w, 60);
            Assert.Equal(fighter.definition.ammunition, fighter.ammo);
            Assert.Equal(fighter.definition.fuelCapacity, fighter.fuel);
        }

        // A fighter that is not lined up when it reaches the target flies on out of range and comes
        // back for another pass, so it spends all its missiles on a structure.
        [Fact]
        public void FighterAttackingAStructureSpendsItsAmmunition()
        {
            var w = Calm();
            var fighter = Spawn(w, "fighter", 0, 30.5f, 30.5f);
            Spawn(w, "airfield", 0, 26.5f, 12.5f);
            var plant = w.Spawn("resource_hub", 1, new Point(40.5f, 38.5f), false);
            w.Reveal();
            Assert.True(Order(w, "attack", ids: new[] { fighter.id }, target: plant.id));
            for (int i = 0; i < 400 && fighter.flight == "flying"; i++) w.Update();
            Assert.Equal(("returning", 0), (fighter.flight, fighter.ammo));
        }

        // A scout (ranger 4, moved there) shows cells and enemies; once it leaves, the cells stay explored and the enemy
        // building stays known, but the enemy unit does not.
        [Fact]
        public void FogKeepsExploredCellsAndRemembersEnemyBuildings()
        {
            var w = Calm();
            var far = new Point(90.5f, 60.5f);
            var building = Spawn(w, "turret", 1, 92.5f, 62.5f);
            var unit = Spawn(w, "ranger", 1, 88.5f, 62.5f);
            var scout = w.Get(4);
            Assert.False(w.Explored[60 * 144 + 90]);
            Assert.False(w.IsKnown(0, building));
            scout.position = far; w.Reveal();
            Assert.True(w.CanSee(0, far));
            Assert.True(w.IsKnown(0, building) && w.IsKnown(0, unit));
            scout.position = new Point(19.5f, 20.5f); w.Reveal();
            Assert.False(w.CanSee(0, far));
            Assert.True(w.Explored[60 * 144 + 90]);
            Assert.True(w.IsKnown(0, building));
            Assert.False(w.IsKnown(0, unit));
        }

        // The AI (on by default) lays down Alloy Supply Plants first, then a Tank Factory.
        [Fact]
        public void EnemyAIBuildsItsEconomyThenAFactory()
        {
            var w = NewWorld();
            float income = w.AlloyIncomePerSecond(1);
            Run(w, 400);
            Assert.True(w.ResourceHubs(1) > 0 && w.AlloyIncomePerSecond(1) > income);
            Assert.Equal(1, w.Count(1, "foundry"));
        }

        // A ranger beside the enemy Command Core (set to 1 hp) destroys it.
        [Fact]
        public void DestroyingACommandCoreWinsAndEndsTheMatch()
        {
            var w = Calm();
            w.Get(6).hp = 1;
            Spawn(w, "ranger", 0, 129.5f, 122.5f);
            Run(w, 30);
            Assert.Equal(0, w.Winner);
            int tick = w.Tick;
            Refused(w, "Match is over or faction is invalid.", "move", 4, x: 30, z: 30);
            Refused(w, "Match is over or faction is invalid.", "build", kind: "relay", x: 8.5f, z: 22.5f);
            Refused(w, "Match is over or faction is invalid.", "dance");
            Run(w, 5);
            Assert.Equal(tick, w.Tick);
        }

        [Theory]
        [InlineData("dance", null, "Unsupported gameplay command: dance")]
        [InlineData("build", "tank", "Unknown type tank")]
        public void UnknownActionOrTypeThrows(string action, string kind, string message)
        {
            var w = Calm();
            var ex = Assert.Throws<System.ArgumentException>(() => Order(w, action, kind: kind, x: 20.5f, z: 8.5f));
            Assert.Equal(message, ex.Message);
        }

        // Mission One starts at 63 of 70, structures included. At the cap a train order is
        // refused and a queue already running holds its unit.
        [Fact]
        public void PopulationCapStopsTraining()
        {
            var w = NewWorld(missionOne: true); w.AI = false;
            var foundry = w.Building(0, "foundry");
            Assert.True(Order(w, "train", foundry.id, "ranger"));
            for (int i = 0; i < 7; i++) Spawn(w, "ranger", 0, 60.5f + i * 3, 20.5f);
            Refused(w, "Field population limit reached.", "train", foundry.id, "ranger");
            Run(w, 100);
            Assert.Equal(World.MaxPopulation, w.Count(0));
        }

        // The Ashen Dawn AI's first aircraft factory is short of alloy at ticks 700, 720 and 740,
        // so its cycle moves on from fighter, fighter and bomber and it trains helicopters.
        [Fact]
        public void MissionOneAICyclesItsAircraftKinds()
        {
            var w = NewWorld(missionOne: true);
            Run(w, 800);
            Assert.Equal("helicopter", w.Building(1, "aircraft_factory").queued);
        }

        // The harness's slot benchmark, driven as HarnessDriver drives it: one interval after the
        // final target it scores the arrivals there too.
        [Fact]
        public void SlotBenchmarkScoresTheFinalTarget()
        {
            var w = Calm();
            var bench = Ember.Testing.GroundMovementSlotBenchmark.Setup(w, 20, 300, false);
            int last = 300 * bench.TargetCount, scored = 0;
            while (w.Tick <= last) { if (w.Tick == last) scored = bench.SlotsReached; bench.BeforeTick(w.Tick); w.Update(); }
            Assert.True(bench.SlotsReached > scored);
        }

        [Theory]
        [InlineData("hq", 24.5f, 8.5f, "Choose a constructible structure.")]
        [InlineData("aircraft_factory", 24.5f, 8.5f, "Build an Airfield first.")]
        [InlineData("relay", 17.5f, 10.5f, "Leave more space between structures so ground units can pass.")]
        [InlineData("turret", 19.5f, 20.5f, "Move units clear of this site.")]
        [InlineData("turret", 14.5f, 32.5f, "Explore this area before building.")]
        public void PlacementRulesRefuseBuilding(string kind, float x, float z, string message)
        {
            var w = Calm();
            Refused(w, message, "build", kind: kind, x: x, z: z);
        }

        [Fact]
        public void BuildingNeedsTheAlloy()
        {
            var w = Calm();
            w.Teams[0].credits = 599;
            Refused(w, "Not enough alloy.", "build", kind: "foundry", x: 24.5f, z: 8.5f);
        }

        // An airborne attacker that is not anti-air (helicopter) sees an enemy ranger and a
        // Skyguard 5 cells farther: the +18 for anti-air candidates makes both scans pick the
        // Skyguard. FreezeAircraftSimulationTest keeps the parallel pick from being overwritten.
        [Fact]
        public void ParallelTargetScanPicksTheSequentialTarget()
        {
            bool PicksSkyguard(bool parallel)
            {
                var w = Calm();
                var heli = Spawn(w, "helicopter", 0, 40.5f, 90.5f);
                Spawn(w, "ranger", 1, 40.5f, 93.5f);
                var skyguard = Spawn(w, "skyguard", 1, 40.5f, 98.5f);
                w.ForceTargetScanTest = true;
                w.UseParallelTargetScanTest = w.FreezeAircraftSimulationTest = parallel;
                w.Reveal(); w.Update();
                return heli.target == skyguard.id;
            }
            Assert.True(PicksSkyguard(false));
            Assert.True(PicksSkyguard(true));
        }
    }
}
