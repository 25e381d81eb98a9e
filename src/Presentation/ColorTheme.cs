/*
 * Holds a persisted choice among three colour themes and derives the game's named palette from it.
 * Mode is read from PlayerPrefs the first time the class is used. Select or Toggle change the mode
 * and save it, and every palette property is recomputed on each read, so callers see a new theme
 * at once. Adapt brightens other colours for the two vibrant themes and passes palette colours
 * through unchanged.
 */
using UnityEngine;

namespace Ember.Presentation
{
    public static class ColorTheme
    {
        /// <summary>
        /// Set once from PlayerPrefs when the class is first accessed; after that only Select
        /// changes it.
        /// </summary>
        public static ColorThemeMode Mode { get; private set; } = LoadMode();

        public static bool Cartoon => Mode == ColorThemeMode.Cartoon;
        public static bool AnimeFantasy => Mode == ColorThemeMode.AnimeFantasy;
        public static bool Vibrant => Cartoon || AnimeFantasy;
        /// <summary>
        /// Each palette entry picks the AnimeFantasy colour first, then the Cartoon colour, and
        /// otherwise the third theme's colour. A new Color is built on every read.
        /// </summary>
        public static Color Friendly => AnimeFantasy ? new Color(0.20f, 0.82f, 1.00f) : Cartoon ? new Color(0.12f, 0.95f, 0.78f) : new Color(0.19f, 0.84f, 0.79f);
        public static Color Hostile => AnimeFantasy ? new Color(1.00f, 0.30f, 0.48f) : Cartoon ? new Color(1.00f, 0.22f, 0.25f) : new Color(0.96f, 0.38f, 0.23f);
        public static Color Steel => AnimeFantasy ? new Color(0.38f, 0.60f, 0.86f) : Cartoon ? new Color(0.28f, 0.52f, 0.72f) : new Color(0.58f, 0.65f, 0.66f);
        public static Color Dark => AnimeFantasy ? new Color(0.12f, 0.15f, 0.32f) : Cartoon ? new Color(0.08f, 0.12f, 0.22f) : new Color(0.10f, 0.17f, 0.20f);
        public static Color Ivory => AnimeFantasy ? new Color(1.00f, 0.90f, 0.76f) : Cartoon ? new Color(1.00f, 0.94f, 0.66f) : new Color(0.93f, 0.95f, 0.90f);
        public static Color Ore => AnimeFantasy ? new Color(1.00f, 0.70f, 0.18f) : Cartoon ? new Color(1.00f, 0.56f, 0.08f) : new Color(0.99f, 0.70f, 0.29f);
        public static Color Background => AnimeFantasy ? new Color(0.28f, 0.55f, 0.82f) : Cartoon ? new Color(0.18f, 0.48f, 0.68f) : new Color(0.07f, 0.11f, 0.14f);
        public static Color Ambient => AnimeFantasy ? new Color(0.62f, 0.68f, 0.88f) : Cartoon ? new Color(0.42f, 0.48f, 0.34f) : new Color(0.22f, 0.29f, 0.20f);
        public static Color Fog => AnimeFantasy ? new Color(0.48f, 0.68f, 0.82f) : Cartoon ? new Color(0.16f, 0.34f, 0.42f) : new Color(0.08f, 0.13f, 0.15f);
        public static Color TerrainSoil => AnimeFantasy ? new Color(0.78f, 0.52f, 0.28f) : Cartoon ? new Color(0.72f, 0.48f, 0.22f) : new Color(0.64f, 0.46f, 0.22f);
        public static Color TerrainMeadow => AnimeFantasy ? new Color(0.34f, 0.78f, 0.34f) : Cartoon ? new Color(0.30f, 0.72f, 0.24f) : new Color(0.28f, 0.58f, 0.22f);
        public static Color TerrainGolden => AnimeFantasy ? new Color(1.00f, 0.84f, 0.28f) : Cartoon ? new Color(0.96f, 0.78f, 0.22f) : new Color(0.82f, 0.65f, 0.23f);
        public static Color TerrainDry => AnimeFantasy ? new Color(1.00f, 0.66f, 0.28f) : Cartoon ? new Color(0.92f, 0.60f, 0.22f) : new Color(0.76f, 0.53f, 0.24f);
        public static Color TerrainObstacle => AnimeFantasy ? new Color(0.24f, 0.42f, 0.30f) : Cartoon ? new Color(0.18f, 0.35f, 0.24f) : new Color(0.13f, 0.25f, 0.18f);
        const string Preference = "ashen_vector_color_theme";

        /// <summary>
        /// A missing key reads as 0, and stored values outside 0..2 are clamped to the nearest
        /// valid mode.
        /// </summary>
        static ColorThemeMode LoadMode() => (ColorThemeMode)Mathf.Clamp(PlayerPrefs.GetInt(Preference, 0), 0, 2);

        public static void Select(ColorThemeMode mode)
        {
            // Clamping keeps the saved integer and Toggle's arithmetic inside 0..2. Save writes
            // the preference to disk immediately.
            Mode = (ColorThemeMode)Mathf.Clamp((int)mode, 0, 2);
            PlayerPrefs.SetInt(Preference, (int)Mode);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Cycles through the three modes and wraps the last one back, e.g. 2 becomes (2+1)%3 = 0.
        /// </summary>
        public static void Toggle() => Select((ColorThemeMode)(((int)Mode + 1) % 3));

        /// <summary>
        /// Compares RGB only, with a tolerance of 0.01 per channel, so palette colours still match
        /// when their alpha differs.
        /// </summary>
        static bool Same(Color a, Color b)
            => Mathf.Abs(a.r - b.r) < 0.01f &&
               Mathf.Abs(a.g - b.g) < 0.01f &&
               Mathf.Abs(a.b - b.b) < 0.01f;

        public static Color Adapt(Color color)
        {
            // Exact palette colours already have themed values, so only other colours get boosted.
            if (!Vibrant ||
                Same(color, Friendly) || Same(color, Hostile) || Same(color, Steel) ||
                Same(color, Dark) || Same(color, Ivory) || Same(color, Ore))
                return color;

            Color.RGBToHSV(color, out var h, out var s, out var v);
            if (s < 0.08f && v > 0.90f) return color; // Leave near-white colours unchanged.
            // With AnimeFantasy, a saturation of 0.5 becomes 0.5*1.28+0.07 = 0.71. Cartoon uses
            // the smaller gains.
            s = Mathf.Clamp01(s * (AnimeFantasy ? 1.28f : 1.18f) + (AnimeFantasy ? 0.07f : 0.04f));
            // With Cartoon, a value of 0.1 becomes 0.1*1.10+0.035 = 0.145, which the floor below
            // then raises to 0.18.
            v = Mathf.Clamp01(v * (AnimeFantasy ? 1.16f : 1.10f) + (AnimeFantasy ? 0.045f : 0.035f));
            if (v < 0.18f) v = 0.18f; // Keep very dark colours from turning fully black.
            var adapted = Color.HSVToRGB(h, s, v);
            // HSVToRGB returns an opaque colour, so the source alpha is copied back.
            adapted.a = color.a;
            return adapted;
        }
    }
}
