using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using LemonUI.Menus;
using Support;

namespace Animations
{
    /// <summary>
    /// Submenu of the main menu listing the peds around the player: the ped under the cursor is
    /// focused through the focus callback, and activating the row hands it to the confirm callback;
    /// a confirmed ped closes the menus.
    /// </summary>
    internal sealed class PedPickerMenu
    {
        /// <summary>The list is rebuilt at most this often while the menu is shown.</summary>
        private const int RefreshIntervalMs = 500;

        private readonly Config config;
        private readonly Func<IReadOnlyList<Ped>> pedsProvider;
        private readonly Action<Ped> onFocus;
        private readonly Action onClearFocus;
        private readonly Func<Ped, bool> onConfirm;
        private readonly Action onClose;
        private readonly NativeMenu menu;
        private readonly NativeListItem<string> pedItem;
        private List<Ped> peds = new List<Ped>();

        /// <summary>-1 means nothing is focused; any other value is the handle last passed to onFocus.</summary>
        private int focusedHandle = -1;
        private int nextRefreshTime;

        public PedPickerMenu(Config config, Func<IReadOnlyList<Ped>> pedsProvider, Action<Ped> onFocus, Action onClearFocus, Func<Ped, bool> onConfirm, Action onClose)
        {
            this.config = config;
            this.pedsProvider = pedsProvider;
            this.onFocus = onFocus;
            this.onClearFocus = onClearFocus;
            this.onConfirm = onConfirm;
            this.onClose = onClose;
            menu = MenuFactory.CreateMenu(Localize("Nearby peds", "Passants proches"), Localize("Pick a ped", "Choisir un passant"));
            pedItem = new NativeListItem<string>(Localize("Ped", "Passant"), string.Empty);
            pedItem.ItemChanged += delegate { FocusSelected(); };
            pedItem.Activated += delegate { ConfirmSelected(); };
            menu.Add(pedItem);
        }

        /// <summary>The menu, for the pool and for the item that opens it.</summary>
        public NativeMenu GetMenu()
        {
            return menu;
        }

        /// <summary>Rebuilds the ped list, keeping the cursor on the same ped when it is still listed.</summary>
        public void RefreshPeds()
        {
            Ped previous = GetSelected();
            peds = (pedsProvider?.Invoke() ?? new List<Ped>()).Where(IsValid).ToList();
            List<string> items = pedItem.Items;
            items.Clear();
            foreach (Ped ped in peds)
            {
                items.Add(GetPedLabel(config, ped));
            }
            pedItem.Enabled = peds.Count > 0;
            nextRefreshTime = Game.GameTime + RefreshIntervalMs;
            if (peds.Count == 0)
            {
                return;
            }
            int index = previous == null ? 0 : Math.Max(0, peds.FindIndex(ped => ped.Handle == previous.Handle));
            pedItem.SelectedIndex = index;
        }

        /// <summary>Releases the focused ped, if any.</summary>
        public void ClearFocus()
        {
            if (focusedHandle != -1)
            {
                onClearFocus?.Invoke();
            }
            focusedHandle = -1;
        }

        /// <summary>
        /// Call every frame: while the menu is shown it refreshes the list every 500 ms and keeps the
        /// focus on the ped under the cursor; once the menu is hidden the focus is released.
        /// </summary>
        public void Update()
        {
            if (!menu.Visible)
            {
                ClearFocus();
                return;
            }
            if (Game.GameTime >= nextRefreshTime)
            {
                RefreshPeds();
            }
            FocusSelected();
        }

        /// <summary>Row label of a ped: its gang's name, its handle and its distance to the player.</summary>
        public static string GetPedLabel(Config config, Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return string.Empty;
            }
            GangId gang = PedQuery.GetPedGangId(config, ped);
            GangProfile profile;
            string name = config?.GangLoadouts != null && config.GangLoadouts.TryGetValue(gang, out profile) && !string.IsNullOrWhiteSpace(profile.RefName)
                ? profile.RefName
                : gang.ToString();
            Ped player = Game.Player?.Character;
            string distance = player != null && player.Exists() ? string.Format(" ({0:0} m)", player.Position.DistanceTo(ped.Position)) : string.Empty;
            return name + " #" + ped.Handle + distance;
        }

        private Ped GetSelected()
        {
            int index = pedItem.SelectedIndex;
            if (index < 0 || index >= peds.Count)
            {
                return null;
            }
            Ped ped = peds[index];
            return IsValid(ped) ? ped : null;
        }

        private void FocusSelected()
        {
            Ped ped = menu.Visible ? GetSelected() : null;
            if (ped == null)
            {
                ClearFocus();
                return;
            }
            if (ped.Handle != focusedHandle)
            {
                focusedHandle = ped.Handle;
                onFocus?.Invoke(ped);
            }
        }

        /// <summary>A ped the confirm callback refuses only refreshes the list; an accepted one closes the menus.</summary>
        private void ConfirmSelected()
        {
            Ped ped = GetSelected();
            if (ped == null || onConfirm == null || !onConfirm(ped))
            {
                RefreshPeds();
                return;
            }
            ClearFocus();
            onClose?.Invoke();
        }

        private string Localize(string english, string french)
        {
            return LocalizationUtils.Pick(english, french, config?.Language);
        }

        /// <summary>Null, despawned, dead and player peds are never listed.</summary>
        private static bool IsValid(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
            {
                return false;
            }
            Ped player = Game.Player?.Character;
            return player == null || !player.Exists() || ped.Handle != player.Handle;
        }
    }
}
