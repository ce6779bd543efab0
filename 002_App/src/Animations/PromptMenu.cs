/*
 * Shows a two-item prompt menu held in its own LemonUI pool. Show stores the accept and decline
 * callbacks and opens the menu, and Tick must be called each frame for the pool to process it.
 * Each item routes through Choose, which hides the menu before running its callback. The closing
 * flag links Hide, Choose and OnClosing, so any close not started by Hide or Choose is cancelled
 * and the menu stays up.
 */
using System;
using System.ComponentModel;
using LemonUI.Menus;

namespace Animations
{
    /// <summary>
    /// LemonUI menu with two choices. The menu stays open until one of the
    /// choices is taken or it is hidden.
    /// </summary>
    internal sealed class PromptMenu
    {
        private readonly InteractV.Configuration.Config config;
        private readonly LemonUI.ObjectPool pool = new LemonUI.ObjectPool();
        private readonly NativeMenu menu;
        private Action onAccept;
        private Action onDecline;
        /// <summary>
        /// Set only while Hide or Choose is hiding the menu, and read by OnClosing to allow those
        /// closes.
        /// </summary>
        private bool closing;

        public PromptMenu(InteractV.Configuration.Config config)
        {
            this.config = config;
            menu = new NativeMenu(Localize(Localization.StringTable.aAB(), Localization.StringTable.aAb()),
                Localize(Localization.StringTable.aAC(), Localization.StringTable.aAc()));
            pool.Add(menu);

            NativeItem acceptItem = new NativeItem(Localize(Localization.StringTable.aAD(), Localization.StringTable.aAd()),
                Localize(Localization.StringTable.aAE(), Localization.StringTable.aAe()));
            acceptItem.Activated += OnAcceptActivated;
            menu.Add(acceptItem);

            NativeItem declineItem = new NativeItem(Localize(Localization.StringTable.Si(), Localization.StringTable.SJ()),
                Localize(Localization.StringTable.aAF(), Localization.StringTable.aAf()));
            declineItem.Activated += OnDeclineActivated;
            menu.Add(declineItem);

            menu.Closing += OnClosing;
        }

        public bool IsVisible() => menu.Visible;

        public void Show(Action onAccept, Action onDecline)
        {
            this.onAccept = onAccept;
            this.onDecline = onDecline;
            // Cleared on every Show so the first activation is not dropped by the guard in Choose.
            closing = false;
            menu.Visible = true;
        }

        public void Tick()
        {
            pool.Process();
        }

        public void Hide()
        {
            // The flag must be set before Visible changes, or OnClosing would cancel the hide.
            closing = true;
            menu.Visible = false;
            closing = false;
        }

        private void Choose(Action action)
        {
            // Drops a repeated activation while a choice is already running, including one raised
            // from within the callback.
            if (closing) return;
            closing = true;
            // Hidden first, so when the callback runs the menu is closed and Show can reopen it.
            menu.Visible = false;
            if (action != null) action();
            closing = false;
        }

        private string Localize(string first, string second)
        {
            // Hands both strings and the configured language to LocalizationUtils.Pick; without a
            // config the language is null.
            return InteractV.Helpers.LocalizationUtils.Pick(first, second, config?.Language);
        }

        private void OnAcceptActivated(object sender, EventArgs e)
        {
            Choose(onAccept);
        }

        private void OnDeclineActivated(object sender, EventArgs e)
        {
            Choose(onDecline);
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Cancels every close except those made while closing is set.
            if (!closing) e.Cancel = true;
        }
    }
}
