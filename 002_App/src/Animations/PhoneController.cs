using System;

namespace Animations
{
    /// <summary>
    /// The phone screen in front of the operation menus: it shows a status text while a call is
    /// dialled, and once the dial time has passed it asks, one time, for the menu to open.
    /// </summary>
    internal sealed class PhoneController
    {
        /// <summary>How long a call is shown as dialling before the menu may open.</summary>
        private const int DialMs = 2000;

        private readonly Func<int> clock;
        private readonly Action<string, int> showMessage;
        private string statusText;
        private bool active;
        private int openAt;

        public PhoneController(Func<int> clock, Action<string, int> showMessage)
        {
            this.clock = clock;
            this.showMessage = showMessage;
        }

        /// <summary>Drops the status text and any call in progress.</summary>
        public void Reset()
        {
            statusText = null;
            active = false;
            openAt = 0;
        }

        public void SetStatusText(string text)
        {
            statusText = text;
        }

        /// <summary>Shows the status text and starts the dial time.</summary>
        public void Show()
        {
            active = true;
            openAt = clock() + DialMs;
            if (!string.IsNullOrWhiteSpace(statusText))
            {
                showMessage?.Invoke(statusText, DialMs);
            }
        }

        /// <summary>True from Show until the menu was asked for or the phone reset.</summary>
        public bool IsActive()
        {
            return active;
        }

        /// <summary>True once the dial time has passed; the phone is then done, so it asks only once.</summary>
        public bool ShouldOpenMenu()
        {
            if (!active || clock() < openAt)
            {
                return false;
            }
            active = false;
            return true;
        }

        /// <summary>Starts a call to <paramref name="territory"/>, whose name becomes the status; refused while a call is shown.</summary>
        public bool TryStartCall(string territory)
        {
            if (active || string.IsNullOrWhiteSpace(territory))
            {
                return false;
            }
            statusText = territory;
            return true;
        }
    }
}
