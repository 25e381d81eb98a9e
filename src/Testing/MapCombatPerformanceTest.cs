/*
 * Builds a mirrored, AI-free combat fixture of 100 identical units per team for measuring map
 * combat cost. Setup first removes every entity except those with the "hq" definition. It then
 * computes positions per side and spawns onto them. Prepare and Arm then overwrite each spawned
 * unit's movement, health and order state. Arm runs last because it needs both sides' entity ids,
 * and it pairs unit i on one side with unit i on the other.
 */
using System;
using System.Collections.Generic;
using Ember.Presentation;
using Ember.Simulation;

namespace Ember.Testing {
    public static class MapCombatPerformanceTest {
        private static readonly string[] SupportedUnits = { "ranger", "bulwark", "missile_truck", "helicopter", "fighter", "bomber" };
        public const int UnitsPerSide = 100;
        private const int HealthMultiplier = 1000;
        public static void Setup(BattleSession session, string requestedUnit) {
            var world = session.World;
            world.AI = false;
            // An unrecognised unit name falls back to "ranger", so BuildPositions and SpawnSide
            // always receive a name from the supported list.
            var unit = Array.IndexOf(SupportedUnits, requestedUnit) >= 0 ? requestedUnit : "ranger";
            // Sets the range on whatever object the catalog returns for ranger, bulwark and
            // bomber. The other three supported units keep their catalog range.
            if (unit == "ranger" || unit == "bulwark" || unit == "bomber") world.Catalog.Get(unit).range = 16f;
            ClearAuthoredForces(world);
            var left = BuildPositions(world, 0, unit);
            var right = BuildPositions(world, 1, unit);
            var leftUnits = SpawnSide(world, 0, unit, left);
            var rightUnits = SpawnSide(world, 1, unit, right);
            world.RevealMap = true;
            world.Reveal();
            for (var index = 0; index < UnitsPerSide; index++) { Prepare(leftUnits[index], left[index]); Prepare(rightUnits[index], right[index]); }
            Arm(leftUnits, rightUnits, 0); Arm(rightUnits, leftUnits, 1);
        }
        private static void ClearAuthoredForces(World world) {
            // Walks backwards so RemoveAt does not shift entities that have not been visited yet.
            for (var index = world.Entities.Count - 1; index >= 0; index--) {
                var entity = world.Entities[index]; if (entity.definition.id == "hq") continue;
                // Buildings are passed to the navigation structure call with -1 before removal, so
                // their footprint is handled there rather than left behind.
                if (entity.definition.Building) world.Nav.Structure(entity, -1);
                entity.hp = 0; world.Entities.RemoveAt(index);
            }
        }
        private static List<Entity> SpawnSide(World world, int team, string unit, List<Point> positions) {
            var units = new List<Entity>(UnitsPerSide);
            for (var index = 0; index < UnitsPerSide; index++) units.Add(world.Spawn(unit, team, positions[index], false));
            return units;
        }
        private static List<Point> BuildPositions(World world, int team, string unit) {
            var result = new List<Point>(UnitsPerSide);
            var airborne = unit == "helicopter" || unit == "fighter" || unit == "bomber";
            // Air units skip the walkability scan and use the fixed grid from FormationPosition.
            if (airborne) { for (var index = 0; index < UnitsPerSide; index++) result.Add(FormationPosition(team, index, unit)); return result; }
            var baseX = team == 0 ? 10f : 80f;
            // Ground slots come from a 12 by 19 grid of 228 candidates, spaced 3.4 apart and
            // starting at x 10 or 80 and z 70. Candidates on closed nav cells or within 3.4 of an
            // accepted slot are skipped, and the scan stops at 100.
            for (var row = 0; row < 12 && result.Count < UnitsPerSide; row++)
                for (var col = 0; col < 19 && result.Count < UnitsPerSide; col++) {
                    var point = new Point(baseX + col * 3.4f, 70f + row * 3.4f);
                    if (!world.Nav.Open(point)) continue;
                    var clear = true;
                    foreach (var existing in result) if (Point.Distance(existing, point) < 3.4f) { clear = false; break; }
                    if (clear) result.Add(point);
                }
            // Fewer than 100 open cells on the map aborts setup rather than spawning a short side.
            if (result.Count != UnitsPerSide) throw new InvalidOperationException("Map combat fixture could not find 100 valid ground spawn cells.");
            return result;
        }
        private static Point FormationPosition(int team, int ordinal, string unit) {
            var airborne = unit == "helicopter" || unit == "fighter" || unit == "bomber";
            var columns = 10;
            var spacing = airborne ? 5f : 3.4f;
            // For example, team 1, ordinal 23, airborne gives col 3 and row 2. That yields x = 95
            // + 3 × 5 = 110 and z = 35 + 2 × 5 = 45.
            var col = ordinal % columns; var row = ordinal / columns;
            var z = airborne ? 35f : 90f;
            var x = airborne ? (team == 0 ? 10f : 95f) : (team == 0 ? 10f : 78f);
            return new Point(x + col * spacing, z + row * spacing);
        }
        private static void Prepare(Entity unit, Point position) {
            // Setting the previous position and destinations to the spawn point as well leaves the
            // unit nothing to move towards or interpolate from.
            unit.position = unit.previousPosition = unit.destination = unit.orderDestination = position;
            if (unit.definition.airborne) { unit.height = unit.previousHeight = unit.definition.altitude; unit.flight = "flying"; }
            // Health is scaled by 1000 so the fight lasts long enough to measure.
            unit.hp = unit.definition.hp * HealthMultiplier; unit.target = 0; unit.order = "idle"; unit.resumeOrder = "";
            unit.path.Clear(); unit.pathIndex = 0; unit.moving = false; unit.waitTicks = unit.maxWaitTicks = 0;
        }
        private static void Arm(List<Entity> side, List<Entity> opponents, int team) {
            for (var index = 0; index < side.Count; index++) {
                var unit = side[index]; unit.destination = unit.orderDestination = unit.position;
                // Each unit targets the opponent with the same index. The forced move flag, the
                // cleared path and the repath clock of 999 are applied together with the attack
                // order.
                unit.target = opponents[index].id; unit.order = "attack"; unit.resumeOrder = "attack"; unit.forcedMove = true;
                unit.path.Clear(); unit.pathIndex = 0; unit.repathClock = 999f; unit.moving = false;
            }
        }
    }
}
