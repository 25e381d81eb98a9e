namespace Ember.Presentation
{
    /// The type of mission.
    public enum MissionType
    {
        FirstBattle,
        StandardBattle
    }
}
