using System; using System.Collections.Generic; using Ember.Simulation;
namespace Ember.Testing {
public sealed class GroundMovementSlotBenchmark {
    private readonly World world; private readonly List<Entity> units=new List<Entity>();
    private readonly Point[] targets; private readonly int intervalTicks; private readonly int unitCount;
    private int targetIndex, lastTargetTick=-1, reachedAtLastTarget;
    public int OrdersIssued{get;private set;} public int OrderRejections{get;private set;}
    public int TargetsIssued{get;private set;} public int TargetsReached{get;private set;}
    public int SlotsReached{get;private set;}
    public int LastTargetReachedUnits{get{return reachedAtLastTarget;}}
    public int TargetCount{get{return targets.Length;}}
    private GroundMovementSlotBenchmark(World world,int unitCount,int intervalTicks,bool obstacleCourse){
        // The unit count is kept between 20 and 200, and the interval is at least one tick because
        // BeforeTick divides the tick by it.
        this.world=world;this.unitCount=Math.Max(20,Math.Min(200,unitCount));this.intervalTicks=Math.Max(1,intervalTicks);
        if(obstacleCourse)BuildObstacleCourse();
        PrepareUnits();
        // These are reachable shared destinations, not per-unit random targets.
        // The interval gives the order controller runway to apply slots while the
        // previous target is still several seconds of movement away.
        targets=new[]{SafeTarget(18.5f,18.5f),SafeTarget(48.5f,18.5f),SafeTarget(88.5f,18.5f),
            SafeTarget(118.5f,34.5f),SafeTarget(118.5f,68.5f),SafeTarget(108.5f,102.5f),
            SafeTarget(78.5f,120.5f),SafeTarget(42.5f,120.5f),SafeTarget(18.5f,94.5f),
            SafeTarget(28.5f,58.5f)};
        // Reveal the whole map for the harness.
        world.RevealMap=true;world.Reveal();
    }
    public static GroundMovementSlotBenchmark Setup(World world,int unitCount,int intervalTicks=60,bool obstacleCourse=true){
        return new GroundMovementSlotBenchmark(world,unitCount,intervalTicks,obstacleCourse);
    }
    private Point SafeTarget(float x,float z){
        Point p=new Point(x,z);
        return world.Nav.Nearest(p,delegate(Point q){return world.Nav.Open(q)&&world.Nav.CanFit(q,1.25f);});
    }
    private void BuildObstacleCourse(){
        // A broken C/U course keeps every target reachable while forcing units
        // through different local topology. Destinations remain in the open,
        // so benchmark failures are about movement topology, not impossible orders.
        for(int x=42;x<=100;x++) if(x<64||x>72) world.Nav.Terrain[64*Navigation.Size+x]=true;
        for(int z=65;z<=106;z++) if(z<84||z>92) world.Nav.Terrain[z*Navigation.Size+104]=true;
        for(int x=36;x<=94;x++) if(x<54||x>62) world.Nav.Terrain[92*Navigation.Size+x]=true;
        for(int z=42;z<=92;z++) if(z<60||z>70) world.Nav.Terrain[z*Navigation.Size+55]=true;
        // A central divider with one gap forces units crossing the middle
        // through a shared opening.
        for(int z=24;z<=112;z++) if(z<38||z>48) world.Nav.Terrain[z*Navigation.Size+76]=true;
    }
    private void PrepareUnits(){
        foreach(Entity e in world.Entities){
            if(!e.Alive||e.team!=1)continue;
            if(e.definition.Building)world.Nav.Structure(e,-1);
            e.hp=0;
        }
        List<Entity> live=world.Entities.FindAll(delegate(Entity e){return e.Alive&&e.team==0&&!e.definition.Building&&!e.definition.airborne;});
        for(int i=live.Count;i<unitCount;i++)world.Spawn("ranger",0,new Point(8+i%10*4f,8+i/10*4f),false);
        List<Entity> candidates=world.Entities.FindAll(delegate(Entity e){return e.Alive&&e.team==0&&!e.definition.Building&&!e.definition.airborne;});
        List<Point> placed=new List<Point>();
        for(int i=0;i<unitCount;i++){
            // Indexing assumes spawning produced at least unitCount candidates; this method has no
            // count check of its own.
            Entity u=candidates[i];
            Point p=FindFreeCell(placed,u.definition.radius+.05f);placed.Add(p);
            u.position=u.previousPosition=u.destination=u.orderDestination=p;
            u.target=0;u.order="stop";u.resumeOrder="stop";u.forcedMove=false;
            u.path.Clear();u.pathIndex=0;u.moving=false;u.waitTicks=0;
            // Slot state is cleared so that slot statistics only reflect plans made by this
            // benchmark's orders.
            u.hasMovementSlot=false;u.movementPlanId=0;
            units.Add(u);
        }
    }
    private Point FindFreeCell(List<Point> placed,float radius){
        for(int row=5;row<139;row+=3)for(int col=5;col<139;col+=3){
            Point p=new Point(col+.5f,row+.5f);if(!world.Nav.Open(p)||!world.Nav.CanFit(p,radius))continue;
            bool crowded=false;foreach(Point q in placed)if(Point.Distance(p,q)<radius+1.5f){crowded=true;break;}
            if(!crowded)return p;
        }
        throw new InvalidOperationException("Slot benchmark ran out of free fixture cells.");
    }
    private void RecordPreviousTarget(){
        // Nothing is recorded before the first target, because no order has been issued yet.
        if(targetIndex<=0)return;
        int reached=0;
        foreach(Entity u in units){
            if(!u.Alive||!u.hasMovementSlot)continue;
            // Only units that received a movement slot are counted, and they are measured against
            // their own slot, not the shared target.
            if(Point.Distance(u.position,u.movementSlot)<=1.2f){reached++;SlotsReached++;}
        }
        reachedAtLastTarget=reached;
        // Eighty percent allows a unit or two to remain stopped at the final
        // body-fit boundary without discarding the whole formation result.
        if(reached>=Math.Ceiling(units.Count*.8))TargetsReached++;
    }
    public void BeforeTick(int tick){
        if(tick%intervalTicks!=0)return;
        // The final target's arrivals are recorded once, one interval after it was issued.
        if(targetIndex>=targets.Length){if(tick==lastTargetTick+intervalTicks)RecordPreviousTarget();return;}
        RecordPreviousTarget();
        // The index moves on even when the order is rejected, so a rejected target is not retried.
        Point target=targets[targetIndex++];
        lastTargetTick=tick;
        // Intentionally pass every selected id in one command. That is the
        // stress case: without a shared formation all units route to the same
        // exact cell and spend much of the next second in local resolution.
        int[] ids=units.FindAll(delegate(Entity e){return e.Alive;}).ConvertAll(delegate(Entity e){return e.id;}).ToArray();
        bool ok=world.Apply(new Order{team=0,action="move",ids=ids,x=target.x,z=target.z,
            moveStyle=MoveStyle.Forced,speedMoveStyle=SpeedMoveStyle.DifferentSpeed});
        if(ok){OrdersIssued++;TargetsIssued++;}else OrderRejections++;
    }
    public double AverageDistanceToSlots(){
        double sum=0;int n=0;
        foreach(Entity u in units){ if(!u.Alive||!u.hasMovementSlot)continue;sum+=Point.Distance(u.position,u.movementSlot);n++; }
        // Returns zero when no living unit holds a slot.
        return n==0?0:sum/n;
    }
}}
