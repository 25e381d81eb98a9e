/*
 * Places 70 ground units per team in two-column formations on an obstacle-free map, for either a
 * combat or a static presentation benchmark. Setup gathers each team's living non-building ground
 * units and tops each team up with spawned "ranger" units. It then resets every unit onto its
 * formation slot. With combat set, each side is sent attack-moving towards facing columns.
 * Otherwise both sides are stopped. SetupResult records ids and reset positions, which ArmMovement
 * and HoldPosition do not change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ember.Presentation;
using Ember.Simulation;
using UnityEngine;

namespace Ember.Testing {
    public static class TankCombat70v70Test {
        public const int TanksPerSide = 70;
        private const float FormationSpacing = 2.8f;
        private const int BenchmarkHealthMultiplier = 10;
        private const int FormationColumns = 2;
        private const float FormationBaseZ = 20f;
        /// <summary>
        /// Captures each tank's id and its position at construction time. The dictionary is keyed
        /// by id.
        /// </summary>
        public sealed class SetupResult {
            public readonly int[] TankIds;
            public readonly Dictionary<int, Point> InitialPositions = new Dictionary<int, Point>();
            public SetupResult(List<Entity> tanks) {
                TankIds = tanks.ConvertAll(tank => tank.id).ToArray();
                foreach (var tank in tanks) InitialPositions[tank.id] = tank.position;
            }
        }
        public static SetupResult Setup(BattleSession session, bool combat) {
            var world = session.World;
            world.StressPresentationTest = true;
            ClearObstacles(world);
            // Existing units may exceed 70, in which case every one is kept, reset and returned;
            // ArmMovement then wraps round the shorter opponent list.
            var leftUnits = CombatTanks(world, 0);
            var rightUnits = CombatTanks(world, 1);
            // Spawned rangers fill only the slots after existing units. ResetTank then moves
            // everything, existing units included, onto formation slots by list index.
            for (var index = leftUnits.Count; index < TanksPerSide; index++) leftUnits.Add(world.Spawn("ranger", 0, FormationPosition(0, index), false));
            for (var index = rightUnits.Count; index < TanksPerSide; index++) rightUnits.Add(world.Spawn("ranger", 1, FormationPosition(1, index), false));
            for (var index = 0; index < leftUnits.Count; index++) ResetTank(leftUnits[index], FormationPosition(0, index));
            for (var index = 0; index < rightUnits.Count; index++) ResetTank(rightUnits[index], FormationPosition(1, index));
            world.RevealMap = true; world.Reveal();
            if (combat) { ArmMovement(leftUnits, rightUnits, 0); ArmMovement(rightUnits, leftUnits, 1); }
            else { HoldPosition(leftUnits); HoldPosition(rightUnits); }
            var all = new List<Entity>(leftUnits.Count + rightUnits.Count);
            all.AddRange(leftUnits); all.AddRange(rightUnits);
            return new SetupResult(all);
        }
        private static void ClearObstacles(World world) {
            // Marks every terrain cell as unblocked and removes all trees, so ground paths run
            // straight between formations.
            for (var index = 0; index < world.Nav.Terrain.Length; index++) world.Nav.Terrain[index] = false;
            world.Trees.Clear();
        }
        private static List<Entity> CombatTanks(World world, int team) => world.Entities.FindAll(entity =>
            entity.Alive && entity.team == team && !entity.definition.Building && !entity.definition.airborne);
        private static Point FormationPosition(int team, int ordinal) {
            // For example, ordinal 5 gives column 1 and row 2. The left slot is then (62.8, 25.6)
            // and the right slot is (96.3, 25.6).
            var column = ordinal % FormationColumns; var row = ordinal / FormationColumns;
            var baseX = team == 0 ? 60f : 93.5f;
            return new Point(baseX + column * FormationSpacing, FormationBaseZ + row * FormationSpacing);
        }
        private static Point CombatDestination(int team, int ordinal) {
            var column = ordinal % FormationColumns; var row = ordinal / FormationColumns;
            // Destinations shift the left side to columns at x 80.5 and 83.3, and the right side
            // to x 86.5 and 89.3, so the two formations halt 3.2 apart.
            var centreBase = team == 0 ? 80.5f : 86.5f;
            return new Point(centreBase + column * FormationSpacing, FormationBaseZ + row * FormationSpacing);
        }
        private static void ArmMovement(List<Entity> tanks, List<Entity> opponents, int team) {
            for (var index = 0; index < tanks.Count; index++) {
                var tank = tanks[index];
                tank.destination = tank.orderDestination = CombatDestination(team, index);
                tank.order = "attack_move"; tank.resumeOrder = "attack_move"; tank.target = opponents[index % opponents.Count].id;
                // The path is seeded with the destination as its only waypoint, and the repath
                // clock is set to 1000 alongside it.
                tank.forcedMove = false; tank.path.Clear(); tank.path.Add(tank.destination); tank.pathIndex = 0; tank.repathClock = 1000f;
                tank.moving = true;
            }
        }
        private static void HoldPosition(List<Entity> tanks) {
            foreach (var tank in tanks) {
                // Clearing the target together with the stop order leaves the unit with no target.
                tank.order = "stop"; tank.resumeOrder = "stop"; tank.target = 0; tank.forcedMove = true;
                tank.path.Clear(); tank.pathIndex = 0; tank.moving = false;
            }
        }
        private static void ResetTank(Entity tank, Point position) {
            tank.position = tank.previousPosition = tank.destination = tank.orderDestination = position;
            // Health is scaled by 10, and all order, path and wait state is cleared before
            // ArmMovement or HoldPosition assigns orders.
            tank.hp = tank.definition.hp * BenchmarkHealthMultiplier; tank.target = 0; tank.order = "idle"; tank.resumeOrder = "";
            tank.forcedMove = false; tank.path.Clear(); tank.pathIndex = 0; tank.moving = false; tank.waitTicks = tank.maxWaitTicks = 0;
        }
    }
}
