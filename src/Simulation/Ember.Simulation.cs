namespace Ember.Simulation
{
    /// How a ground unit searches for enemies and moves.
    public enum GroundMovementMode
    {
        FullScan,
        Spatial,
        DirectFirst,
        TrafficAware
    }

    public enum MoveStyle { Assault, Forced }
    public enum ReachStyle { Default, ToSiegeMode }
    public enum SpeedMoveStyle { DifferentSpeed, SameSpeed }
}
