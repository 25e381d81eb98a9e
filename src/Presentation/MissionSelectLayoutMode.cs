namespace Ember.Presentation
{
    /// Layout modes for the mission-selection board.
    public enum MissionSelectLayoutMode
    {
        Desktop,
        Tablet,
        Phone
    }
}
