/*
 * Records the screen's safe area in pixels and raises Changed when the screen size, orientation or
 * safe area differs from the last recorded state. Awake records the first state, and callers poll
 * Refresh for later changes.
 */
using System;

using UnityEngine;

namespace Ember.Presentation
{
    public sealed class SafeAreaController : MonoBehaviour
    {
        public event Action Changed;

        public Rect SafeAreaPixels { get; private set; }

        private Vector2Int lastScreenSize;
        private ScreenOrientation lastOrientation;

        private void Awake()
        {
            Refresh();
        }

        public bool Refresh()
        {
            Vector2Int screenSize = new(Screen.width, Screen.height);
            ScreenOrientation orientation = Screen.orientation;
            Rect safeArea = Screen.safeArea;
            bool changed = screenSize != lastScreenSize
                || orientation != lastOrientation
                || safeArea != SafeAreaPixels;

            if (!changed)
            {
                return false;
            }

            lastScreenSize = screenSize;
            lastOrientation = orientation;
            // A safe area with zero width or height falls back to the whole screen, so a 1920x1080
            // screen gives (0, 0, 1920, 1080).
            SafeAreaPixels = safeArea.width > 0f && safeArea.height > 0f
                ? safeArea
                : new Rect(0f, 0f, Screen.width, Screen.height);
            // Handlers run after the new state is stored.
            Changed?.Invoke();
            return true;
        }
    }
}
