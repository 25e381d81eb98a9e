/*
 * Fits a 1920x1080 reference frame inside the screen's safe area for the immediate-mode GUI and
 * picks a layout mode. Refresh recomputes scale, size in reference units, pixel origin and mode
 * only when the screen size, safe area or orientation has changed, and its return value tells
 * callers to rearrange. ApplyToGUI and ContentRect then read those stored values, so Refresh must
 * run before them.
 */
using UnityEngine;

namespace Ember.Presentation
{
    //Reference-fit 1920x1080 for canvas hit testing and pointer coordinates
    public sealed class MissionSelectResponsiveLayout : MonoBehaviour
    {
        public const float ReferenceWidth = 1920f, ReferenceHeight = 1080f;
        public const float MaxContentWidth = 1600f, DesktopMinWidth = 1750f, TabletMinWidth = 1350f;
        public MissionSelectLayoutMode Mode { get; private set; } = MissionSelectLayoutMode.Desktop;
        public float Scale { get; private set; } = 1f;
        public float Width { get; private set; } = ReferenceWidth;
        public float Height { get; private set; } = ReferenceHeight;
        public Rect SafeAreaPixels { get; private set; }
        public Vector2 ViewportOriginPixels { get; private set; }
        private Vector2Int lastScreenSize;
        private Rect lastSafeArea;
        private ScreenOrientation lastOrientation;

        //Returns true when callers need to re-arrange controls
        public bool Refresh(Rect safeAreaPixels)
        {
            var screenSize = new Vector2Int(Screen.width, Screen.height);
            // On the first call the stored values are zero and default, so any real screen counts
            // as a change.
            bool changed = screenSize != lastScreenSize || safeAreaPixels != lastSafeArea || Screen.orientation != lastOrientation;
            if (!changed) return false;
            lastScreenSize = screenSize; lastSafeArea = safeAreaPixels; lastOrientation = Screen.orientation;
            SafeAreaPixels = safeAreaPixels;
            // A floor of 1 pixel keeps the divisions below finite for an empty safe area.
            float availableWidth = Mathf.Max(1f, safeAreaPixels.width), availableHeight = Mathf.Max(1f, safeAreaPixels.height);
            //Never crop with the larger of the two ratios. Contain the reference frame, centered in both dimensions.
            Scale = Mathf.Min(availableWidth / ReferenceWidth, availableHeight / ReferenceHeight);
            // Tiny windows are clamped to a scale of .1.
            Scale = Mathf.Max(0.1f, Scale);
            // Width and Height are in reference units. A 2560x1080 safe area gives Scale min(1.33,
            // 1) = 1, so Width is 2560 and Height is 1080.
            Width = availableWidth / Scale; Height = availableHeight / Scale;
            // Screen safe areas are measured from the bottom, while GUI coordinates start at the
            // top, so this converts the safe area's top edge.
            float topInSafeArea = Screen.height - safeAreaPixels.y - safeAreaPixels.height;
            // Centers the scaled reference frame in the leftover space. For the 2560x1080 example,
            // x is offset by (2560 - 1920) * .5 = 320.
            ViewportOriginPixels = new Vector2(safeAreaPixels.x + (availableWidth - ReferenceWidth * Scale) * 0.5f,
                                               topInSafeArea + (availableHeight - ReferenceHeight * Scale) * 0.5f);
            Mode = ResolveMode(availableWidth, availableHeight);
            return true;
        }

        //A centered content column that leaves side rails at wide widths
        public Rect ContentRect(float horizontalPadding = 48f)
        {
            // At a Width of 1920 with the default padding, the width is min(1600, 1824) = 1600 and
            // x is 160, leaving 160-unit rails on each side.
            float contentWidth = Mathf.Min(MaxContentWidth, Width - horizontalPadding * 2f);
            float x = (Width - contentWidth) * 0.5f;
            return new Rect(x, 0f, Mathf.Max(320f, contentWidth), Height);
        }

        public void ApplyToGUI()
        {
            // Translation and scale are combined into the global GUI matrix, so anything drawn
            // afterward in reference coordinates maps to safe-area pixels.
            GUI.matrix = Matrix4x4.TRS(ViewportOriginPixels, Quaternion.identity, new Vector3(Scale, Scale, 1f));
        }

        private static MissionSelectLayoutMode ResolveMode(float width, float height)
        {
            // The mode is decided from the pixel size of the safe area, not from reference units.
            float aspect = width / Mathf.Max(1f, height);
            if (width >= DesktopMinWidth && height >= 900f && aspect < 2.25f) return MissionSelectLayoutMode.Desktop;
            // Reached only if the desktop test fails. Tablet needs 1350 pixels of width and either
            // 800 pixels of height or an aspect below 2.
            if (width >= TabletMinWidth && (height >= 800f || aspect < 2f)) return MissionSelectLayoutMode.Tablet;
            return MissionSelectLayoutMode.Phone;
        }
    }
}
