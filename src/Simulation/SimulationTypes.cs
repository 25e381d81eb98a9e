/*
 * Holds plain simulation records (points, definitions, entities, projectiles, ore, factions,
 * orders, events) and Navigation, a 144×144 grid pathfinder. Navigation treats a cell as open only
 * when it is not terrain, has no structure count and is off the outer border ring. Find snaps both
 * endpoints to open cells and runs bounded A* over reusable stamped scratch arrays and a binary
 * heap. It then string-pulls the cell chain into waypoints. CanFit caches per-radius clearance
 * maps, and Structure discards them whenever occupancy changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Ember.Simulation
{
    [Serializable] public struct Point
    {
        public float x, z;
        public Point(float x, float z) { this.x = x; this.z = z; }
        /// <summary>
        /// Euclidean distance on the ground plane; height is not part of Point.
        /// </summary>
        public static float Distance(Point a, Point b) { float dx = a.x - b.x, dz = a.z - b.z; return (float)Math.Sqrt(dx * dx + dz * dz); }
        public static Point Towards(Point a, Point b, float distance)
        {
            float d = Distance(a, b);
            // Steps at most distance from a toward b, snapping to b when within reach or
            // coincident. For example, a=(0,0), b=(10,0), distance 4 gives (4,0); distance 12
            // gives (10,0).
            return d <= distance || d < 0.0001f ? b : new Point(a.x + (b.x - a.x) * distance / d, a.z + (b.z - a.z) * distance / d);
        }
    }

    /// <summary>Shared data-driven unit and structure definition.</summary>
    [Serializable] public sealed class Definition
    {
        public string id, name, producer, research;
        public bool airborne, antiAir, fixedWing, airOnly;
        public float fuelCapacity, altitude;
        public int ammunition;
        public int cost, hp, damage, tier;
        public float speed, range, cooldown, duration, radius, sight, buildRange;
        /// <summary>
        /// Anything with zero speed is treated as a structure.
        /// </summary>
        public bool Building => speed == 0;
    }

    [Serializable] public sealed class Catalog
    {
        public Definition[] units;
        /// <summary>
        /// Linear search by id; an unknown id throws instead of returning null.
        /// </summary>
        public Definition Get(string id) { foreach (var u in units) if (u.id == id) return u; throw new ArgumentException("Unknown type " + id); }
    }

    public sealed class Entity
    {
        public int id, team, hp, target, lastAttacker;
        public int lastDamagedTick = -100000;
        public int aggroTick = -100000;
        public Definition definition;
        public Point position, previousPosition, destination, orderDestination;
        public List<Point> path = new List<Point>();
        public int queueCount;
        public string order = "idle", queued = "";
        public string resumeOrder = "";
        public bool queueAuto;
        public bool queuePausedForFunds;
        public bool hasRally;
        public Point rallyPoint;
        public float cooldown, buildRemaining, queueRemaining, gatherClock, repathClock;
        public int pathIndex;
        public int stepTick, stepDuration;
        public int waitTicks, maxWaitTicks;
        public bool moving, forcedMove;
        public int movementPlanId;
        public Point movementSlot;
        public bool hasMovementSlot;
        public int movementNoProgressTicks, movementRepathAttempts;
        public bool movementSettled, hasLastMoveDestination;
        public Point lastMoveDestination;
        public bool deployed, holdPosition, manualHoldPosition, holdFire;
        public int stabilizerMode;
        public float deploymentClock, retractionClock, retractionStart;
        public float aimClock;
        public int aimedTarget;
        public Point aimedPosition;
        public bool hasAimedPosition;
        public int salvoRemaining, salvoTarget, salvoIndex;
        public float salvoClock;
        public bool repairing;
        public float repairClock;
        public float movementSpeed;
        public int orient, orientDestination;
        public float fuel, height, previousHeight, heading, previousHeading, serviceClock, flightClearance;
        public int ammo;
        public int homeAirfield;
        public int landingAirfield;
        public string crossMode = "ground";
        public int pad = -1;
        public int landingPad = -1;
        public string flight = "flying";
        public Point patrolCenter;
        public bool Alive => hp > 0;
        /// <summary>
        /// Ready also requires construction to have finished.
        /// </summary>
        public bool Ready => Alive && buildRemaining <= 0;
    }

    public sealed class Projectile
    {
        public int id, team, source, target, damage;
        public int launchTube;
        public bool artilleryShell, bomb, heavyMissile, helicopterMissile, fighterMissile, antiAirMissile;
        public bool rapidMissile;
        public Point position, previousPosition, aim, origin, aimOffset;
        public float height, previousHeight, originHeight;
        public float flightTime, arcHeight, age;
    }

    public sealed class Ore
    {
        public int id;
        public Point position;
        public int remaining = 3600;
    }

    public sealed class Faction
    {
        public int credits = 420, gathered, spent, kills, produced, constructed, tier;
        public bool weaponsTech, heavyArmorTech, aviationTech;
        public float incomeCarry;
    }

    [Serializable] public sealed class Order
    {
        public int tick, team, entity, target;
        public string action, kind;
        public float x, z;
        public int[] ids;
        public bool auto;
        public int quantity = 1;
        public int pad = -1;
        public MoveStyle moveStyle = MoveStyle.Forced;
        public SpeedMoveStyle speedMoveStyle = SpeedMoveStyle.DifferentSpeed;
        public ReachStyle reachStyle = ReachStyle.Default;
    }

    /// <summary>Record of an applied simulation event.</summary>
    public sealed class SimEvent
    {
        public string type;
        public int source, target, team;
        public Point from, to;
        public float fromHeight, toHeight;
        public float effectScale;
    }

    /// <summary>World grid and bounded A* pathfinding with cached clearance maps.</summary>
    public sealed class Navigation
    {
        public const int Size = 144;
        private const int CellCount = Size * Size;
        /// <summary>
        /// Costs are scaled by 10 so a diagonal of 14 approximates 10·√2 in integers.
        /// </summary>
        private const int DiagonalCost = 14, StraightCost = 10;
        private const int DefaultSearchBudget = 100000;
        /// <summary>
        /// True marks a blocked cell; index is z*Size+x.
        /// </summary>
        public readonly bool[] Terrain = new bool[CellCount];
        /// <summary>
        /// Per-cell count of overlapping structures; a cell is blocked while its count is above
        /// zero.
        /// </summary>
        private readonly int[] structures = new int[CellCount];
        /// <summary>
        /// Scratch arrays are valid for a cell only when its searchStamp equals the current search
        /// id, so they never need clearing between searches.
        /// </summary>
        private readonly int[] searchStamp = new int[CellCount], searchCost = new int[CellCount], searchParent = new int[CellCount];
        private readonly bool[] searchClosed = new bool[CellCount];
        /// <summary>
        /// Memoised availability callback result per cell: 1 means available, 2 means rejected, and
        /// a value counts only when availabilityStamp matches the current search.
        /// </summary>
        private readonly byte[] availability = new byte[CellCount];
        private readonly int[] availabilityStamp = new int[CellCount];
        /// <summary>
        /// Keyed by radius in hundredths, rounded up.
        /// </summary>
        private readonly Dictionary<int, bool[]> clearanceMaps = new Dictionary<int, bool[]>();
        private int searchId;
        private readonly MinHeap open = new MinHeap();
        /// <summary>
        /// Expansion and waypoint limits beyond which Find reports no route.
        /// </summary>
        public int MaxExpandedNodes = DefaultSearchBudget, MaxPathLength = 1024;
        public int LastExpandedNodes;
        public bool LastSearchBudgetExceeded;
        public int Requests, Unreachable;

        /// <summary>
        /// Floors and clamps into the grid: 7.9→7, -3.2→0, 150→143.
        /// </summary>
        public static int Cell(float value) { return Math.Max(0, Math.Min(Size - 1, (int)Math.Floor(value))); }
        /// <summary>
        /// The outer ring of cells is never open, so neighbour lookups at x±1 stay in bounds for
        /// interior cells.
        /// </summary>
        public bool Open(int x, int z) { return x >= 1 && z >= 1 && x < Size - 1 && z < Size - 1 && !Terrain[z * Size + x] && structures[z * Size + x] == 0; }
        public bool Open(Point p) { return Open(Cell(p.x), Cell(p.z)); }

        /// <summary>True when a centred disc overlaps no blocked cell; cell-centred checks use a cached clearance map.</summary>
        public bool CanFit(Point p, float radius)
        {
            // Only points exactly at a cell centre use the cache, since each map stores one result
            // per centre.
            radius = Math.Max(0f, radius);
            float cellCentreX = (float)Math.Floor(p.x) + .5f, cellCentreZ = (float)Math.Floor(p.z) + .5f;
            if (Math.Abs(p.x - cellCentreX) < .0001f && Math.Abs(p.z - cellCentreZ) < .0001f)
            {
                // Radii 0.451 and 0.46 share key 46, and the map stores results for whichever
                // radius built it first.
                int key = (int)Math.Ceiling(radius * 100);
                if (!clearanceMaps.TryGetValue(key, out bool[] clear)) { clear = BuildClearanceMap(radius); clearanceMaps[key] = clear; }
                return clear[Cell(p.z) * Size + Cell(p.x)];
            }
            return CanFitRaw(p, radius);
        }
        /// <summary>
        /// Clamps p into each blocked cell's unit square to find that cell's nearest point. The
        /// disc fails when that point is strictly inside the radius, so exact touching is allowed.
        /// Example: p=(5.5,5.5), r=0.6, blocked cell (6,5): nearest point (6,5.5) is 0.5 away, so
        /// the check fails.
        /// </summary>
        private bool CanFitRaw(Point p, float radius)
        {
            int minX = Math.Max(0, (int)Math.Floor(p.x - radius)), maxX = Math.Min(Size - 1, (int)Math.Floor(p.x + radius));
            int minZ = Math.Max(0, (int)Math.Floor(p.z - radius)), maxZ = Math.Min(Size - 1, (int)Math.Floor(p.z + radius));
            float r2 = radius * radius;
            for (int z = minZ; z <= maxZ; z++) for (int x = minX; x <= maxX; x++)
            {
                if (Open(x, z)) continue;
                float nx = Math.Max(x, Math.Min(p.x, x + 1)), nz = Math.Max(z, Math.Min(p.z, z + 1));
                float dx = p.x - nx, dz = p.z - nz;
                if (dx * dx + dz * dz < r2 - .0001f) return false;
            }
            return true;
        }

        /// <summary>Checks the full radius along a chamfered grid move, including the cell centre used after arrival.</summary>
        public bool CanTraverse(Point from, Point to, float radius)
        {
            // Centred moves sample once per grid step along the longer axis. Other moves sample
            // every 0.25 units; for example, a 1-unit move gives 4 steps and 5 samples.
            int fx = Cell(from.x), fz = Cell(from.z), tx = Cell(to.x), tz = Cell(to.z);
            bool centred = Math.Abs(from.x - (fx + .5f)) < .0001f && Math.Abs(from.z - (fz + .5f)) < .0001f && Math.Abs(to.x - (tx + .5f)) < .0001f && Math.Abs(to.z - (tz + .5f)) < .0001f;
            int steps = centred ? Math.Max(1, Math.Max(Math.Abs(tx - fx), Math.Abs(tz - fz))) : Math.Max(1, (int)Math.Ceiling(Point.Distance(from, to) / .25f));
            for (int step = 0; step <= steps; step++)
            {
                float t = (float)step / steps;
                // Centred samples are rounded to cell centres so they hit the cached clearance
                // maps.
                Point sample = centred ? Centre(fx + (int)Math.Round((tx - fx) * t), fz + (int)Math.Round((tz - fz) * t)) : new Point(from.x + (to.x - from.x) * t, from.z + (to.z - from.z) * t);
                if (!CanFit(sample, radius)) return false;
                // A midpoint check between consecutive samples catches corners the disc would clip
                // between centres. For a diagonal move from (2.5,2.5) to (3.5,3.5), the edge point
                // tested is (3,3).
                if (centred && step < steps)
                {
                    Point next = new Point(from.x + (to.x - from.x) * (step + 1f) / steps, from.z + (to.z - from.z) * (step + 1f) / steps);
                    Point edge = new Point((sample.x + next.x) * .5f, (sample.z + next.z) * .5f);
                    if (!CanFitRaw(edge, radius)) return false;
                }
            }
            return true;
        }

        private bool[] BuildClearanceMap(float radius)
        {
            bool[] clear = new bool[CellCount];
            // Border cells stay false, so nothing fits on the outer ring.
            for (int z = 1; z < Size - 1; z++) for (int x = 1; x < Size - 1; x++) clear[z * Size + x] = CanFitRaw(Centre(x, z), radius);
            return clear;
        }

        /// <summary>Open cells connected to the inner boundary ring of the grid.</summary>
        public bool[] ReachableFromBoundary()
        {
            // Breadth-first flood from every open cell on the inner ring. Each cell is enqueued at
            // most once, so a CellCount-sized queue cannot overflow.
            bool[] reachable = new bool[CellCount]; int[] queue = new int[CellCount]; int head = 0, tail = 0;
            for (int z = 1; z < Size - 1; z++) { EnqueueBoundary(1, z, reachable, queue, ref tail); EnqueueBoundary(Size - 2, z, reachable, queue, ref tail); }
            // Columns start at 2 and stop at Size-3 because the corners were already seeded by the
            // row loop.
            for (int x = 2; x < Size - 2; x++) { EnqueueBoundary(x, 1, reachable, queue, ref tail); EnqueueBoundary(x, Size - 2, reachable, queue, ref tail); }
            while (head < tail)
            {
                int cell = queue[head++], x = cell % Size, z = cell / Size;
                for (int dir = 0; dir < 8; dir++)
                {
                    int nx = x + DX[dir], nz = z + DZ[dir];
                    if (!Open(nx, nz) || reachable[nz * Size + nx]) continue;
                    // Odd directions are diagonals and are allowed only when both orthogonal cells
                    // beside the corner are open.
                    if (dir % 2 == 1 && (!Open(x, nz) || !Open(nx, z))) continue;
                    reachable[nz * Size + nx] = true; queue[tail++] = nz * Size + nx;
                }
            }
            return reachable;
        }
        private void EnqueueBoundary(int x, int z, bool[] reachable, int[] queue, ref int tail)
        {
            int cell = z * Size + x; if (!Open(x, z) || reachable[cell]) return;
            reachable[cell] = true; queue[tail++] = cell;
        }

        /// <summary>
        /// Adds delta to every cell whose centre lies within radius+0.4 of the entity, clamping
        /// counts at zero. Cached clearance maps are dropped first because they depend on
        /// occupancy. Example: radius 1 at (10.5,10.5) marks the centre and 4 orthogonal cells at
        /// distance 1, but not the diagonal ones at 1.414.
        /// </summary>
        public void Structure(Entity entity, int delta)
        {
            clearanceMaps.Clear();
            int r = (int)Math.Ceiling(entity.definition.radius);
            for (int z = Cell(entity.position.z) - r; z <= Cell(entity.position.z) + r; z++) for (int x = Cell(entity.position.x) - r; x <= Cell(entity.position.x) + r; x++)
                if (x >= 0 && z >= 0 && x < Size && z < Size && Point.Distance(new Point(x + .5f, z + .5f), entity.position) < entity.definition.radius + .4f) structures[z * Size + x] = Math.Max(0, structures[z * Size + x] + delta);
        }

        /// <summary>
        /// Searches expanding square rings around the point's cell, testing only each ring's
        /// perimeter. The original point is returned unchanged if no open, available cell exists.
        /// </summary>
        public Point Nearest(Point point, Func<Point, bool> available = null)
        {
            int tx = Cell(point.x), tz = Cell(point.z);
            if (Open(tx, tz) && (available == null || available(Centre(tx, tz)))) return Centre(tx, tz);
            for (int radius = 1; radius < Size; radius++)
                for (int z = tz - radius; z <= tz + radius; z++) for (int x = tx - radius; x <= tx + radius; x++)
                    if ((Math.Abs(x - tx) == radius || Math.Abs(z - tz) == radius) && Open(x, z) && (available == null || available(Centre(x, z)))) return Centre(x, z);
            return point;
        }

        /// <summary>A* is bounded and returns an empty path when no route exists.</summary>
        public List<Point> Find(Point start, Point end, Func<Point, bool> available = null, Func<Point, Point, bool> traversable = null) { return Find(start, end, available, traversable, null); }
        /// <summary>
        /// Requests counts every call and Unreachable counts every empty result, including budget
        /// failures.
        /// </summary>
        public List<Point> Find(Point start, Point end, Func<Point, bool> available, Func<Point, Point, bool> traversable, Func<Point, int> waitPenalty)
        {
            Requests++; LastExpandedNodes = 0; LastSearchBudgetExceeded = false;
            int id = BeginSearch();
            // Endpoints are snapped first, so a blocked target yields a route to the nearest open
            // cell rather than failure.
            start = Nearest(start, available); end = Nearest(end, available);
            int startCell = Cell(start.z) * Size + Cell(start.x), endCell = Cell(end.z) * Size + Cell(end.x);
            if (!OpenCell(startCell) || !OpenCell(endCell) || !IsAvailable(startCell, start, available, id) || !IsAvailable(endCell, end, available, id)) { Unreachable++; return new List<Point>(); }
            // The start cell's priority is just the heuristic; its order value 0 is only a
            // tiebreak.
            SetSearch(startCell, 0, -1, id); open.Clear(); int h=Heuristic(startCell,endCell); open.Push(startCell, h, h, 0);
            while (open.Count > 0)
            {
                HeapEntry entry = open.Pop();
                int cell = entry.Cell;
                // Improved costs push a new heap entry instead of updating the old one, so stale
                // or already-closed entries are skipped here.
                if (searchStamp[cell] != id || searchClosed[cell]) continue;
                searchClosed[cell] = true; LastExpandedNodes++;
                if (LastExpandedNodes > MaxExpandedNodes) { LastSearchBudgetExceeded = true; Unreachable++; return new List<Point>(); }
                if (cell == endCell)
                {
                    List<Point> raw = Reconstruct(startCell, endCell, id), smoothed = Smooth(raw, start, end, available, traversable);
                    if (smoothed.Count > MaxPathLength) { LastSearchBudgetExceeded = true; Unreachable++; return new List<Point>(); }
                    return smoothed;
                }
                int x = cell % Size, z = cell / Size;
                for (int dir = 0; dir < 8; dir++)
                {
                    int nx = x + DX[dir], nz = z + DZ[dir];
                    if (nx < 1 || nz < 1 || nx >= Size - 1 || nz >= Size - 1 || !Open(nx, nz)) continue;
                    if (dir % 2 == 1 && (!Open(x, nz) || !Open(nx, z))) continue;
                    int next = nz * Size + nx; if (!IsAvailable(next, Centre(nx, nz), available, id)) continue;
                    // The first edge starts from the actual start point rather than its cell
                    // centre, so traversable sees the real move.
                    Point from = cell == startCell ? start : Centre(x, z), to = Centre(nx, nz);
                    if (traversable != null && !traversable(from, to)) continue;
                    int cost = GetCost(cell, id) + (dir % 2 == 0 ? StraightCost : DiagonalCost);
                    // Neighbour blockage scoring biases the route away from obstacles.
                    cost += ClearanceCost(nx, nz);
                    // A waiting local blocker is soft; a blocked cell remains impassable.
                    if (waitPenalty != null) cost += Math.Max(0, waitPenalty(to));
                    // GetCost returns int.MaxValue for cells untouched in this search, so any
                    // reachable neighbour is relaxed on first visit.
                    if (cost < GetCost(next, id)) { SetSearch(next, cost, cell, id); int hv=Heuristic(next,endCell); open.Push(next, cost + hv, hv, dir); }
                }
            }
            Unreachable++; return new List<Point>();
        }

        private List<Point> Reconstruct(int start, int goal, int id)
        {
            List<Point> raw = new List<Point>();
            // Walks parent links from goal back to start, excluding the start cell. It gives up on
            // a broken chain or a chain longer than twice MaxPathLength.
            for (int c = goal; c != start; c = searchParent[c]) { if (c < 0 || searchStamp[c] != id) return new List<Point>(); raw.Add(Centre(c % Size, c / Size)); if (raw.Count > MaxPathLength * 2) return new List<Point>(); } raw.Reverse(); return raw;
        }

        /// <summary>String pulling: skip grid vertices whenever the segment from the last kept point is clear.</summary>
        private List<Point> Smooth(List<Point> raw, Point start, Point end, Func<Point, bool> available, Func<Point, Point, bool> traversable)
        {
            // Greedy pass: from the last kept point, advance to the furthest raw vertex reachable
            // by a clear segment, stopping at the first blocked one. For raw [A,B,C] with start→C
            // clear, the path becomes [start, C].
            if (raw.Count == 0) return raw;
            List<Point> path = new List<Point> { start };
            for (int i = 0; i < raw.Count; ) { int last = i; for (int j = i; j < raw.Count; j++) { if (!ClearSegment(path[path.Count - 1], raw[j], available, traversable)) break; last = j; } path.Add(raw[last]); i = last + 1; }
            // The exact end replaces the last vertex when reachable directly, otherwise it is
            // appended.
            if (Point.Distance(path[path.Count - 1], end) > .001f) { if (ClearSegment(path[path.Count - 1], end, available, traversable)) path[path.Count - 1] = end; else path.Add(end); }
            // Drops the start and any near-duplicate consecutive points, so callers get only
            // waypoints to travel to.
            List<Point> waypoints = new List<Point>(); for (int i = 1; i < path.Count; i++) if (Point.Distance(path[i - 1], path[i]) > .001f) waypoints.Add(path[i]); return waypoints;
        }
        private bool ClearSegment(Point from, Point to, Func<Point, bool> available, Func<Point, Point, bool> traversable)
        {
            int ox = Cell(from.x), oz = Cell(from.z), tx = Cell(to.x), tz = Cell(to.z);
            // One sample per cell along the longer axis; a segment within one cell is sampled
            // once.
            int steps = Math.Max(Math.Abs(tx - ox), Math.Abs(tz - oz));
            for (int step = 0; step <= steps; step++)
            {
                float t = steps == 0 ? 0 : (float)step / steps;
                int x = Cell(from.x + (to.x - from.x) * t), z = Cell(from.z + (to.z - from.z) * t);
                if (!Open(x, z)) return false;
                Point free = Centre(x, z);
                if (available != null && !available(free)) return false;
                if (step > 0)
                {
                    float previousT = (step - 1f) / Math.Max(1, steps);
                    int px = Cell(from.x + (to.x - from.x) * previousT), pz = Cell(from.z + (to.z - from.z) * previousT);
                    // Reject diagonal steps that cut past a blocked corner.
                    if (x != px && z != pz && (!Open(px, z) || !Open(x, pz))) return false;
                }
            }
            // The traversable callback, when given, judges the whole segment once after the grid
            // checks pass.
            return traversable == null || traversable(from, to);
        }
        /// <summary>
        /// Blocked orthogonal neighbours add 2 and blocked diagonals add 1, so the extra cost
        /// ranges from 0 to 12.
        /// </summary>
        private int ClearanceCost(int x, int z)
        {
            int blockedNeighbours = 0;
            for (int oz = -1; oz <= 1; oz++) for (int ox = -1; ox <= 1; ox++)
            {
                if (ox == 0 && oz == 0) continue;
                if (!Open(x + ox, z + oz)) blockedNeighbours += ox == 0 || oz == 0 ? 2 : 1;
            }
            return blockedNeighbours;
        }
        private int BeginSearch()
        {
            searchId++;
            // When the id would overflow, the stamp arrays are reset so no stale stamp can match a
            // reused id.
            if (searchId == int.MaxValue) { Array.Clear(searchStamp, 0, searchStamp.Length); Array.Clear(availabilityStamp, 0, availabilityStamp.Length); searchId = 1; }
            return searchId;
        }
        private void SetSearch(int cell, int cost, int parent, int id) { searchStamp[cell] = id; searchCost[cell] = cost; searchParent[cell] = parent; searchClosed[cell] = false; }
        private int GetCost(int cell, int id) { return searchStamp[cell] == id ? searchCost[cell] : int.MaxValue; }
        private bool IsAvailable(int cell, Point point, Func<Point, bool> callback, int id)
        {
            if (callback == null) return true;
            if (availabilityStamp[cell] != id) { availabilityStamp[cell] = id; availability[cell] = callback(point) ? (byte)1 : (byte)2; }
            return availability[cell] == 1;
        }
        private bool OpenCell(int cell) { return Open(cell % Size, cell / Size); }
        private static Point Centre(int x, int z) { return new Point(x + .5f, z + .5f); }
        /// <summary>
        /// Directions run east then counter-clockwise; even indices are straight moves and odd ones
        /// diagonal.
        /// </summary>
        private static readonly int[] DX = { 1, 1, 0, -1, -1, -1, 0, 1 }, DZ = { 0, 1, 1, 1, 0, -1, -1, -1 };
        private static int Heuristic(int from, int to)
        {
            int dx = Math.Abs(from % Size - to % Size), dz = Math.Abs(from / Size - to / Size);
            // Octile distance in cost units: with dx=3 and dz=5, the estimate is 10·5+4·3=62,
            // matching three diagonals plus two straights.
            return StraightCost * Math.Max(dx, dz) + 4 * Math.Min(dx, dz);
        }
        private struct HeapEntry { public readonly int Cell,Priority,Heuristic,Order; public HeapEntry(int cell,int priority,int heuristic,int order){Cell=cell;Priority=priority;Heuristic=heuristic;Order=order;} }
        private sealed class MinHeap
        {
            private readonly List<HeapEntry> entries = new List<HeapEntry>();
            public int Count => entries.Count;
            public void Clear() { entries.Clear(); }
            /// <summary>
            /// Push appends and sifts up; Pop moves the last entry to the root and sifts down. Pop
            /// on an empty heap throws, so callers check Count first.
            /// </summary>
            public void Push(int cell, int priority, int heuristic, int order)
            {
                entries.Add(new HeapEntry(cell, priority, heuristic, order));
                int child = entries.Count - 1;
                while (child > 0)
                {
                    int parent = (child - 1) / 2;
                    if (Compare(entries[parent], entries[child]) <= 0) break;
                    Swap(parent, child); child = parent;
                }
            }
            public HeapEntry Pop()
            {
                HeapEntry result = entries[0];
                int lastIndex = entries.Count - 1; entries[0] = entries[lastIndex]; entries.RemoveAt(lastIndex);
                int parent = 0;
                while (true)
                {
                    int left = parent * 2 + 1; if (left >= entries.Count) break;
                    int right = left + 1, child = right < entries.Count && Compare(entries[right], entries[left]) < 0 ? right : left;
                    if (Compare(entries[parent], entries[child]) <= 0) break;
                    Swap(parent, child); parent = child;
                }
                return result;
            }
            /// <summary>
            /// Ties on f-cost go to the entry nearer the goal, then to the lower direction index,
            /// which keeps results deterministic.
            /// </summary>
            private static int Compare(HeapEntry a, HeapEntry b) { int c=a.Priority.CompareTo(b.Priority); if(c!=0)return c; c=a.Heuristic.CompareTo(b.Heuristic); return c==0?a.Order.CompareTo(b.Order):c; }
            private void Swap(int a, int b) { HeapEntry value = entries[a]; entries[a] = entries[b]; entries[b] = value; }
        }
    }
}
