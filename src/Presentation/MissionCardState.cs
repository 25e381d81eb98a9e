namespace Ember.Presentation
{
    /// Represents the interactive state of a mission board card.
    public enum MissionCardState
    {
        Normal,
        Hovered,
        Selected,
        Pressed,
        Disabled
    }
}
