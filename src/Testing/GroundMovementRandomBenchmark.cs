/*
 * Sets up and drives a ground-movement stress run on an existing World. Construction optionally
 * draws interior walls, removes every team-1 entity, pins the requested number of team-0 ground
 * units onto spaced free cells, reveals the map, and builds a fixed grid of reachable targets
 * plus, for the obstacle course, a short list of corner targets. Afterwards the caller invokes
 * BeforeTick each tick; on every commandIntervalTicks-th tick it sends each unit its own forced
 * move through world.Apply, tallying accepted orders, rejections and arrivals.
 * AverageDistanceToAssignedTarget reads the same per-unit target map to report progress.
 */
using System; using System.Collections.Generic; using Ember.Simulation;
namespace Ember.Testing { public sealed class GroundMovementRandomBenchmark {
    /// <summary>
    /// units is filled once during construction and its order fixes the order in which BeforeTick
    /// visits units.
    /// </summary>
    private readonly World world; private readonly List<Entity> units=new List<Entity>(); private readonly List<Point> targets=new List<Point>(); private readonly List<Point> cornerTargets=new List<Point>();
    /// <summary>
    /// Both dictionaries are keyed by entity id and hold each unit's latest accepted target and
    /// whether that target came from the corner pool.
    /// </summary>
    private readonly Dictionary<int,Point> assignedTargets=new Dictionary<int,Point>();
    private readonly Dictionary<int,bool> assignedCornerTargets=new Dictionary<int,bool>();
    private readonly Random random; private readonly int commandIntervalTicks; private readonly int maxCommandsPerBurst;
    /// <summary>
    /// cornerOrder is a single counter shared by all units, advanced on every corner pick.
    /// </summary>
    private readonly bool obstacleCourse; private readonly bool autoIssueOrders; private int cornerOrder;
    public int OrdersIssued{get;private set;} public int OrderRejections{get;private set;} public int TargetsReached{get;private set;}
    public int CornerOrdersIssued{get;private set;} public int CornerTargetsReached{get;private set;}
    public bool ManualInspect{get{return !autoIssueOrders;}}
    private GroundMovementRandomBenchmark(World world,int unitCount,int seed,int commandIntervalTicks,int maxCommandsPerBurst,bool obstacleCourse,bool autoIssueOrders){
        // Clamping the interval to at least 1 keeps the tick % interval test in BeforeTick from
        // dividing by zero.
        this.world=world; random=new Random(seed); this.commandIntervalTicks=Math.Max(1,commandIntervalTicks); this.maxCommandsPerBurst=maxCommandsPerBurst;
        this.obstacleCourse=obstacleCourse; this.autoIssueOrders=autoIssueOrders;
        // Walls are drawn before units are placed and targets are gathered, so the Open and CanFit
        // checks in those steps already exclude wall cells.
        if(obstacleCourse)BuildCornerObstacleCourse(); PrepareUnits(unitCount); BuildTargetPool();
        if(obstacleCourse)BuildCornerTargetPool();
        if(targets.Count==0)throw new InvalidOperationException("Random ground benchmark has no traversable targets.");
    }
    public static GroundMovementRandomBenchmark Setup(World world,int unitCount,int seed,int commandIntervalTicks,int maxCommandsPerBurst,bool obstacleCourse=false,bool autoIssueOrders=true){
        // unitCount is clamped to at least 1 before construction.
        return new GroundMovementRandomBenchmark(world,Math.Max(1,unitCount),seed,commandIntervalTicks,maxCommandsPerBurst,obstacleCourse,autoIssueOrders);
    }
    private void BuildCornerObstacleCourse(){
        // Low interior walls create several pockets while leaving the
        // perimeter and passable gaps free.
        for(int x=46;x<=98;x++)if(x<70||x>76)world.Nav.Terrain[64*Navigation.Size+x]=true;
        // A wall along x=104 for z 65..100, open at z 84..90.
        for(int z=65;z<=100;z++)if(z<84||z>90)world.Nav.Terrain[z*Navigation.Size+104]=true;
        for(int x=55;x<=92;x++)if(x<73||x>80)world.Nav.Terrain[92*Navigation.Size+x]=true;
        for(int z=75;z<=92;z++)if(z<84||z>90)world.Nav.Terrain[z*Navigation.Size+55]=true;
    }
    private void PrepareUnits(int unitCount){
        // Remove the opposing force. This keeps
        // hundreds of unrelated attackers from converting the movement stress
        // into a combat benchmark while preserving the requested friendly
        // unit count exactly.
        foreach(Entity e in world.Entities){if(!e.Alive||e.team!=1)continue;if(e.definition.Building)world.Nav.Structure(e,-1);e.hp=0;}
        // Spawning only tops up: if 30 matching units already exist and 100 are wanted, indexes
        // 30..99 are spawned, laid out ten per row 4 apart, so i=23 lands at (20,16).
        List<Entity> live=world.Entities.FindAll(delegate(Entity e){return e.Alive&&e.team==0&&!e.definition.Building&&!e.definition.airborne;});
        for(int i=live.Count;i<unitCount;i++)world.Spawn("ranger",0,new Point(8+i%10*4f,8+i/10*4f),false);
        List<Entity> candidates=world.Entities.FindAll(delegate(Entity e){return e.Alive&&e.team==0&&!e.definition.Building&&!e.definition.airborne;});
        // GetRange keeps the first unitCount matches in list order; any extra existing units stay
        // in the world untouched.
        if(candidates.Count<unitCount)throw new InvalidOperationException("Random ground benchmark could not create the requested unit count.");
        units.AddRange(candidates.GetRange(0,unitCount));
        // Put every randomized unit on a distinct free spawn cell so the
        // benchmark isolates destination pressure instead of the start pocket.
        List<Point> occupied=new List<Point>();
        foreach(Entity u in units){
            Point p=FindFreeFixtureCell(occupied,u.definition.radius+0.05f);
            occupied.Add(p);
            // previousPosition and both destinations are reset along with position so no unit
            // keeps moving toward, or blends from, its old location.
            u.position=u.previousPosition=u.destination=u.orderDestination=p;
            u.target=0;u.order="stop";u.resumeOrder="stop";u.forcedMove=true;
            u.path.Clear();u.pathIndex=0;u.moving=false;u.waitTicks=0;
        }
        world.RevealMap=true;world.Reveal();
    }
    private Point FindFreeFixtureCell(List<Point> placed,float radius){
        // The scan is first-fit over a 3-cell lattice from 5 to 137, so placement is deterministic
        // for a given map. Each point is a cell centre and must be open, fit the radius and lie at
        // least radius+1.5 from every placed unit.
        for(int row=5;row<139;row+=3)for(int col=5;col<139;col+=3){
            Point p=new Point(col+.5f,row+.5f);if(!world.Nav.Open(p)||!world.Nav.CanFit(p,radius))continue;
            bool crowded=false;foreach(Point q in placed)if(Point.Distance(p,q)<radius+1.5f){crowded=true;break;}
            if(!crowded)return p;
        }
        throw new InvalidOperationException("Random ground benchmark ran out of free fixture cells.");
    }
    private void BuildTargetPool(){
        // A coarse deterministic target pool gives an independent random draw
        // for each unit while remaining identical for the off/on A/B runs.
        for(int z=7;z<137;z+=5)for(int x=7;x<137;x+=5){
            Point p=new Point(x+.5f,z+.5f);if(world.Nav.Open(p)&&world.Nav.CanFit(p,1.2f))targets.Add(p);
        }
    }
    private void AddCornerTarget(Point requested){
        Point p=world.Nav.Nearest(requested,delegate(Point q){return world.Nav.Open(q)&&world.Nav.CanFit(q,1.2f);});
        // The nearest point is tested again and dropped if it still fails, so an unsuitable
        // fallback never enters the pool.
        if(!world.Nav.Open(p)||!world.Nav.CanFit(p,1.2f))return;
        // Points within 3 of an existing corner target are discarded, so nearby requests collapse
        // to one entry.
        foreach(Point q in cornerTargets)if(Point.Distance(q,p)<3f)return;
        cornerTargets.Add(p);
    }
    private void BuildCornerTargetPool(){
        AddCornerTarget(new Point(38.5f,58.5f));AddCornerTarget(new Point(38.5f,70.5f));
        AddCornerTarget(new Point(101.5f,58.5f));AddCornerTarget(new Point(101.5f,70.5f));
        AddCornerTarget(new Point(111.5f,78.5f));AddCornerTarget(new Point(111.5f,97.5f));
        AddCornerTarget(new Point(48.5f,99.5f));AddCornerTarget(new Point(72.5f,99.5f));
        AddCornerTarget(new Point(96.5f,99.5f));AddCornerTarget(new Point(48.5f,82.5f));
        AddCornerTarget(new Point(64.5f,82.5f));AddCornerTarget(new Point(84.5f,82.5f));
        AddCornerTarget(new Point(99.5f,82.5f));
    }
    private Point NextTarget(Entity unit){
        // Corner targets rotate by the shared counter plus the unit id and consume no random draw;
        // with 13 targets, cornerOrder 5 and id 12, index (5+12)%13 = 4.
        if(obstacleCourse&&cornerTargets.Count>0)return cornerTargets[(cornerOrder++ + unit.id)%cornerTargets.Count];
        Point p=targets[random.Next(targets.Count)];
        Point previous;
        // Prefer a different point for this issue. If the random draw repeats
        // the previous target, it does not create a meaningful movement change.
        if(assignedTargets.TryGetValue(unit.id,out previous)&&targets.Count>1){int tries=0;while(Point.Distance(p,previous)<8&&tries++<8)p=targets[random.Next(targets.Count)];}
        return p;
    }
    public void BeforeTick(int tick){
        if(!autoIssueOrders)return;
        if(tick%commandIntervalTicks!=0)return;
        int issued=0;
        foreach(Entity u in units){
            if(!u.Alive)continue;
            Point previous;
            // Arrival is checked only on issue ticks, and only within 2 of the last accepted
            // target.
            bool reachedPrevious=assignedTargets.TryGetValue(u.id,out previous)&&Point.Distance(u.position,previous)<=2f;
            if(reachedPrevious){TargetsReached++;bool cornerTarget;if(assignedCornerTargets.TryGetValue(u.id,out cornerTarget)&&cornerTarget)CornerTargetsReached++;}
            // A positive burst cap leaves pressure for later observations,
            // which is useful for inspecting a rolling stream of new orders.
            if(maxCommandsPerBurst>0&&issued>=maxCommandsPerBurst)break;
            Point target=NextTarget(u);
            if(world.Apply(new Order{team=u.team,action="move",ids=new int[]{u.id},x=target.x,z=target.z,
                moveStyle=MoveStyle.Forced,speedMoveStyle=SpeedMoveStyle.DifferentSpeed})){
                OrdersIssued++;issued++;
                assignedTargets[u.id]=target;
                // The corner flag is taken from the target itself, so a later order from the grid
                // pool clears it.
                assignedCornerTargets[u.id]=obstacleCourse&&cornerTargets.Contains(target);
                if(assignedCornerTargets[u.id])CornerOrdersIssued++;
            } else OrderRejections++;
        }
    }
    /// <summary>
    /// Units with no accepted target are left out of the mean, and the result is 0 when none
    /// qualify.
    /// </summary>
    public double AverageDistanceToAssignedTarget(){
        double sum=0;int n=0;
        foreach(Entity u in units){
            if(!u.Alive)continue;
            Point target;
            if(!assignedTargets.TryGetValue(u.id,out target))continue;
            sum+=Point.Distance(u.position,target);n++;
        }
        return n==0?0:sum/n;
    }
}}
