/*
 * Shows a LemonUI menu offering an on-foot attack, a vehicle attack or a decline, and runs at most
 * one caller callback per Show. Show stores the three callbacks, sets a deadline and makes the
 * menu visible. Process must run every frame to drive the pool and, while the menu is visible,
 * fire the decline callback once the deadline passes. Selection, timeout and Cancel share the
 * finished flag, so whichever comes first wins and the others do nothing.
 */
using System;
using GTA;
using InteractV.Configuration;
using InteractV.Helpers;
using LemonUI;
using LemonUI.Menus;
using Localization;

namespace InteractV.UI
{
    /// <summary>
    /// Timed popup with three options: attack on foot, attack in a vehicle, or decline.
    /// Declines on its own once the timeout has passed.
    /// </summary>
    public sealed class ConquestLeadershipMenuController
    {
        const int TimeoutMs = 7000; // 7 seconds, then auto-decline.

        readonly Configuration.Config colorConfig;
        ObjectPool pool;
        NativeMenu menu;
        NativeItem vehicleItem;
        Action onSelectOnFoot;
        Action onSelectVehicle;
        Action onDecline;
        int openUntilMs;
        /// <summary>
        /// Starts true, so Process and IsPending stay idle until the first Show.
        /// </summary>
        bool finished = true;

        public ConquestLeadershipMenuController(Configuration.Config config)
        {
            colorConfig = config;
            Build();
        }

        void Build()
        {
            // The menu and its items are built once, and each Show reuses them.
            pool = new ObjectPool();
            menu = new NativeMenu(
                Pick(StringTable.qv(), StringTable.qW()),
                Pick(StringTable.qw(), StringTable.qX()));
            pool.Add(menu);

            var onFootItem = new NativeItem(
                Pick(StringTable.qx(), StringTable.qY()),
                Pick(StringTable.qy(), StringTable.qZ()));
            onFootItem.Activated += OnFootSelected;
            menu.Add(onFootItem);

            vehicleItem = new NativeItem(
                Pick(StringTable.qz(), StringTable.RA()),
                Pick(StringTable.Ra(), StringTable.RB()));
            vehicleItem.Activated += OnVehicleSelected;
            menu.Add(vehicleItem);

            var declineItem = new NativeItem(
                Pick(StringTable.Rb(), StringTable.RC()),
                Pick(StringTable.Rc(), StringTable.RD()));
            declineItem.Activated += OnDeclined;
            menu.Add(declineItem);
        }

        /// <summary>
        /// Passes both texts and the configured language, which is null when there is no config, to
        /// LocalizationUtils.Pick.
        /// </summary>
        string Pick(string en, string fr)
        {
            return LocalizationUtils.Pick(en, fr, colorConfig?.Language);
        }

        public void Process()
        {
            if (pool != null) pool.Process();

            // The timeout is checked only while the menu is visible, so if the menu is hidden some
            // other way, no decline fires.
            if (!finished && menu != null && menu.Visible)
            {
                int now = Game.GameTime;
                if (now >= openUntilMs)
                {
                    Invoke(onDecline);
                }
            }
        }

        public bool IsPending
        {
            get { return !finished && menu != null && menu.Visible; }
        }

        /// <summary>Opens the popup for one cycle. Caller passes callbacks that fire when the player picks.</summary>
        public void Show(bool vehicleAvailable, Action onFoot, Action onVehicle, Action onDecline)
        {
            onSelectOnFoot = onFoot;
            onSelectVehicle = onVehicle;
            this.onDecline = onDecline;
            finished = false;
            // Deadline in game time: a menu shown at GameTime 120000 declines on the first Process
            // at or after 127000. Calling Show again replaces both the callbacks and the deadline.
            openUntilMs = Game.GameTime + TimeoutMs;

            // The vehicle option is enabled only when vehicleAvailable is true.
            if (vehicleItem != null)
            {
                vehicleItem.Enabled = vehicleAvailable;
            }

            if (menu != null)
            {
                menu.Visible = true;
            }
        }

        public void Cancel()
        {
            // Hides the menu without calling any callback.
            if (finished) return;
            finished = true;
            if (menu != null) menu.Visible = false;
        }

        void Invoke(Action callback)
        {
            // finished is set and the menu hidden before the callback runs, so a callback can call
            // Show again and start a new round.
            if (finished) return;
            finished = true;
            if (menu != null) menu.Visible = false;
            if (callback != null) callback();
        }

        void OnFootSelected(object s, EventArgs e) { Invoke(onSelectOnFoot); }
        void OnVehicleSelected(object s, EventArgs e) { Invoke(onSelectVehicle); }
        void OnDeclined(object s, EventArgs e) { Invoke(onDecline); }
    }
}
