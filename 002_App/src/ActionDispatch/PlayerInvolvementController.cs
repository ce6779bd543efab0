/*
 * Tracks whether the player has toggled involvement on for the current interaction id, flipping
 * the state on each fresh press of one control. Any change of interaction id, or disabling the
 * feature, switches involvement off again.
 */
using System;
using GTA;
using GTA.Native;
using Localization;

namespace ActionDispatch
{
    /// <summary>Lets the player toggle involvement in the current interaction with a control.</summary>
    internal sealed class PlayerInvolvementController
    {
        private readonly Control _toggleControl;
        private readonly Action<string> _log;
        private int _interactionId;
        private bool _active;

        public PlayerInvolvementController(Control toggleControl, Action<string> log)
        {
            _toggleControl = toggleControl;
            _log = log;
        }

        public bool IsActive => _active;

        /// <summary>
        /// Call once per tick; involvement can only be active while enabled and tied to the id
        /// passed in.
        /// </summary>
        public void Update(bool enabled, int interactionId)
        {
            if (!enabled)
            {
                Stop(StringTable.bbm());
                return;
            }

            // A new id switches involvement off before adopting the id, so the player has to
            // toggle again for each interaction.
            if (interactionId != _interactionId)
            {
                Stop(StringTable.bbN());
                _interactionId = interactionId;
            }

            if (!IsTogglePressed())
                return;

            _active = !_active;
            _log?.Invoke(StringTable.bbn() + (_active ? StringTable.bbo() : StringTable.bbO()) + StringTable.TextSlot51() + string.Format(StringTable.bbP(), _toggleControl, _interactionId));
        }

        /// <summary>
        /// Logs only when involvement was active and a reason is given. It also resets the id to 0,
        /// so the next enabled Update adopts its id as a new one.
        /// </summary>
        public void Stop(string reason = null)
        {
            if (_active && reason != null)
                _log?.Invoke(StringTable.bbp() + reason + StringTable.aTj());

            _active = false;
            _interactionId = 0;
        }

        /// <summary>
        /// Checks both the enabled and disabled just-pressed states in control group 0, so a press
        /// still counts while the control is disabled.
        /// </summary>
        private bool IsTogglePressed()
        {
            return Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, (int)_toggleControl)
                || Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, (int)_toggleControl);
        }
    }
}
