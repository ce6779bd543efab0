using System.Drawing;
using GTA;
using GTA.Native;
using GTA.UI;
using LemonUI;
using LemonUI.Menus;

namespace RadialMenuUI
{
    public static class RadialMenuConfig
    {
        public const int OpenAnimMs = 120;
        public const float OpenScaleFrom = 0.92f;

        // ============================================================
        // CONFIGURATION
        // ============================================================

        public static bool DebugOverlayActive;
        public static bool DebugShowInputInfo;

        public static bool HoldToOpen = true;
        // Radial stick: below this magnitude → neutral (no hover).
        public static float StickDeadzone = 0.25f;
        // Radial mouse: center dead zone in screen pixels.
        public static float CursorDeadzonePx = 50f;
        /// <summary>
        /// Converts sizes given in fractions of screen width into screen-height fractions. It has
        /// to match the real display, or drawn shapes stretch.
        /// </summary>
        public static float AspectRatio = 16f / 9f;

        // Wheel layout, in fractions of screen width
        public static float WheelCenterX = 0.5f;
        /// <summary>
        /// Also a fraction of width, so 0.4 places the center at 0.4 of the width below the top
        /// edge, not at 0.4 of the height.
        /// </summary>
        public static float WheelCenterY = 0.4f;

        /// <summary>
        /// Ring geometry. Inner &lt; icon &lt; outer should hold so the icons sit inside their
        /// segments, and the hub should stay within the inner radius.
        /// </summary>
        public static float SegmentOuterRadiusW = 0.146f;
        public static float SegmentInnerRadiusW = 0.0663f;
        public static float IconRadiusW = 0.106f;
        public static float HubRadiusW = 0.058f;

        public static float WheelBaseAlpha = 0.65f;

        public static float RingRotationOffsetDeg = 0f;
        public static float IconWidthW = 0.044f;

        /// <summary>
        /// Vertical offsets from the wheel center in width fractions. A negative value moves
        /// upward.
        /// </summary>
        public static float CenterTitleDyW = -0.035f;
        public static float CenterVariantDyW = 0.005f;
        public static float CenterPaginationDyW = 0.045f;

        // Icon tint colors.
        public static Color TintIconNormal = Color.FromArgb(255, 170, 170, 170);
        public static Color TintIconHover = Color.FromArgb(255, 240, 240, 240);
        public static Color TintIconDisabled = Color.FromArgb(255, 90, 90, 90);

        public static float CenterLabelScale = 0.46f;
        public static float CenterVariantScale = 0.37f;
        public static float HubBgAlpha = 0.22f;
        
        // Animation settings
        public static bool AnimationsEnabled = true;

        // Input blocked while the radial menu is visible.
        public static bool BlockCamera = true;
        public static bool BlockFire = true;
        public static bool BlockWeaponWheel = true;

        // Gameplay "Slow Motion": slows the simulation while the wheel is open.
        public static bool SlowMotion = true;

        // Multiplier applied to the time scale while the wheel is open.
        public static float SlowMotionScale = 0.25f;
    }
}
