using System;
using GTA;
using GTA.Native;
using RadialMenuUI;

namespace Animations
{
    /// <summary>
    /// Wheel input read from the game's controls: the direction from the right stick axes (which
    /// the mouse drives too), variants, submenus and confirmation from the frontend controls, and
    /// the weapon wheel control as the hold key. The disabled-control reads are used because the
    /// wheel disables these controls while it is open.
    /// </summary>
    internal sealed class GtaRadialMenuInput : IRadialMenuInput
    {
        const Control HoldControl = Control.SelectWeapon;

        float axisX;
        float axisY;
        bool holdDown;
        bool holdWasDown;

        /// <summary>Samples the axes and the hold key once per frame.</summary>
        public void BeginFrame()
        {
            axisX = Function.Call<float>(Hash.GET_DISABLED_CONTROL_NORMAL, 0, (int)Control.ScriptRightAxisX);
            axisY = Function.Call<float>(Hash.GET_DISABLED_CONTROL_NORMAL, 0, (int)Control.ScriptRightAxisY);
            holdWasDown = holdDown;
            holdDown = IsDown(HoldControl);
        }

        /// <summary>Forgets the last frame, so a key already held when the wheel opens is no release.</summary>
        public void ResetForOpen()
        {
            axisX = 0f;
            axisY = 0f;
            holdDown = IsDown(HoldControl);
            holdWasDown = holdDown;
        }

        /// <summary>
        /// Angle clockwise from the top (right is 90; the axis y grows downward) and deflection,
        /// capped at 1. Below RadialMenuConfig.StickDeadzone there is no direction.
        /// </summary>
        public bool TryGetDirection(out float angleDegTopBased, out float magnitude)
        {
            magnitude = Math.Min(1f, (float)Math.Sqrt(axisX * axisX + axisY * axisY));
            angleDegTopBased = (float)(Math.Atan2(axisX, -axisY) * 180.0 / Math.PI);
            if (angleDegTopBased < 0f)
            {
                angleDegTopBased += 360f;
            }
            return magnitude >= RadialMenuConfig.StickDeadzone;
        }

        public bool NextVariantPressed() => JustPressed(Control.FrontendRight);

        public bool PrevVariantPressed() => JustPressed(Control.FrontendLeft);

        public bool OpenSubmenuPressed() => JustPressed(Control.FrontendAccept);

        public bool BackToParentPressed() => JustPressed(Control.FrontendCancel);

        public bool ConfirmPressed() => JustPressed(Control.FrontendAccept);

        public bool HoldPressed() => holdDown;

        public bool ConfirmReleased() => holdWasDown && !holdDown;

        /// <summary>No control of its own closes the wheel; backing out goes through BackToParentPressed.</summary>
        public bool CancelPressed() => false;

        static bool JustPressed(Control control)
        {
            return Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, (int)control);
        }

        static bool IsDown(Control control)
        {
            return Function.Call<bool>(Hash.IS_DISABLED_CONTROL_PRESSED, 0, (int)control);
        }
    }
}
