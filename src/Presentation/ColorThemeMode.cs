namespace Ember.Presentation
{
    /// Color mode of the presentation.
    public enum ColorThemeMode { Military, Cartoon, AnimeFantasy }
}
