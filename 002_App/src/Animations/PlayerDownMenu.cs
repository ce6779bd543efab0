/*
 * Runs the menu shown while the player is down: a primary action, a list of target peds, a filter
 * for that list and, when the config lists hospitals, a hospital picker. The owner calls Show,
 * then Tick each frame. Tick processes the pool, refreshes the target list every 500 ms and
 * reports focus changes through onTargetFocused. Activating an item hands its value to the
 * matching callback. The list of targets comes from targetsProvider for the selected filter and is
 * trimmed by IsValidTarget, and the menu can only be closed through Hide, because OnClosing
 * cancels every other close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using GTA;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using LemonUI;
using LemonUI.Menus;

namespace Animations
{
    /// <summary>
    /// LemonUI menu shown while the player is down: pick a hospital, or pick a target ped
    /// from a filtered list.
    /// </summary>
    internal sealed class PlayerDownMenu
    {
        private readonly InteractV.Configuration.Config config;
        private readonly Action onPrimaryAction;
        private readonly Action<HospitalSpawnDefinition> onHospitalSelected;
        private readonly Action<Ped> onTargetFocused;
        private readonly Action<Ped> onTargetConfirmed;
        /// <summary>
        /// Optional; when null, RefreshTargets treats every filter as giving an empty list.
        /// </summary>
        private readonly Func<PlayerDownTargetFilter, IReadOnlyList<Ped>> targetsProvider;
        /// <summary>
        /// Optional extra check run only when a target is confirmed; when null, any target that
        /// passes IsValidTarget is accepted.
        /// </summary>
        private readonly Func<Ped, bool> targetValidator;
        /// <summary>
        /// The index of each name is cast straight to PlayerDownTargetFilter in GetSelectedFilter,
        /// so the order must match the enum values.
        /// </summary>
        private readonly string[] filterNames;

        private ObjectPool pool;
        private NativeMenu menu;
        private NativeListItem<string> hospitalItem;
        private NativeListItem<string> targetItem;
        private NativeListItem<string> filterItem;

        /// <summary>
        /// Kept in the same order as the hospital item's aliases, so the selected index maps
        /// directly to an entry.
        /// </summary>
        private List<HospitalSpawnDefinition> hospitals = new List<HospitalSpawnDefinition>();
        /// <summary>
        /// Kept parallel to the target item's labels; index i in the list item is targets[i].
        /// </summary>
        private List<Ped> targets = new List<Ped>();

        /// <summary>
        /// Handle of the ped last passed to onTargetFocused, or -1 when nothing is focused.
        /// </summary>
        private int focusedHandle = -1;
        /// <summary>
        /// Set only inside Hide, so OnClosing lets that HideAll through.
        /// </summary>
        private bool allowClose;
        private const int RefreshIntervalMs = 500;
        /// <summary>
        /// Game time in milliseconds at which Tick next rebuilds the target list.
        /// </summary>
        private int nextRefreshTime;

        public PlayerDownMenu(InteractV.Configuration.Config config, Action onPrimaryAction, Action<HospitalSpawnDefinition> onHospitalSelected,
            Action<Ped> onTargetFocused, Action<Ped> onTargetConfirmed,
            Func<PlayerDownTargetFilter, IReadOnlyList<Ped>> targetsProvider = null,
            Func<Ped, bool> targetValidator = null)
        {
            this.config = config;
            this.onPrimaryAction = onPrimaryAction;
            this.onHospitalSelected = onHospitalSelected;
            this.onTargetFocused = onTargetFocused;
            this.onTargetConfirmed = onTargetConfirmed;
            this.targetsProvider = targetsProvider;
            this.targetValidator = targetValidator;
            filterNames = new string[]
            {
                Localize(Localization.StringTable.ZZ(), Localization.StringTable.Zz()),
                Localize(Localization.StringTable.zA(), Localization.StringTable.zA()),
                Localize(Localization.StringTable.za(), Localization.StringTable.zB()),
                Localize(Localization.StringTable.zb(), Localization.StringTable.zC())
            };
            BuildMenu();
        }

        public bool AnyVisible() => pool?.AreAnyVisible ?? false;

        public Ped GetSelectedTarget()
        {
            // A missing list item or an empty selection gives -1, which returns null below.
            int index = targetItem?.SelectedIndex ?? -1;
            if (index < 0 || index >= targets.Count) return null;
            Ped ped = targets[index];
            // The ped may have died or despawned since the list was built, so it is checked again.
            if (!IsValidTarget(ped)) return null;
            return ped;
        }

        private PlayerDownTargetFilter GetSelectedFilter()
        {
            int index = filterItem?.SelectedIndex ?? 0;
            // An out-of-range index falls back to All; otherwise index 0 maps to enum value 0, and
            // so on.
            if (index < 0 || index >= filterNames.Length) return PlayerDownTargetFilter.All;
            return (PlayerDownTargetFilter)index;
        }

        private string Localize(string first, string second)
        {
            return LocalizationUtils.Pick(first, second, config?.Language);
        }

        private void BuildMenu()
        {
            pool = new ObjectPool();

            menu = MenuFactory.CreateMenu(Localize(Localization.StringTable.zc(), Localization.StringTable.zD()), Localize(Localization.StringTable.zd(), Localization.StringTable.zE()));
            pool.Add(menu);

            NativeItem primaryItem = new NativeItem(Localize(Localization.StringTable.ze(), Localization.StringTable.zF()),
                Localize(Localization.StringTable.zf(), Localization.StringTable.zG()));
            primaryItem.Activated += OnPrimaryActivated;
            menu.Add(primaryItem);

            targetItem = new NativeListItem<string>(Localize(Localization.StringTable.zg(), Localization.StringTable.zH()),
                Localize(Localization.StringTable.zh(), Localization.StringTable.zI()));
            targetItem.ItemChanged += OnTargetChanged;
            targetItem.Activated += OnTargetActivated;
            menu.Add(targetItem);

            filterItem = new NativeListItem<string>(Localize(Localization.StringTable.zi(), Localization.StringTable.zJ()),
                Localize(Localization.StringTable.zj(), Localization.StringTable.zK()), filterNames);
            filterItem.SelectedIndex = 0;
            filterItem.ItemChanged += OnFilterChanged;
            menu.Add(filterItem);

            // The hospital item is added only when the config lists at least one hospital, so
            // hospitalItem stays null otherwise.
            if (config?.PlayerDownHospitals != null && config.PlayerDownHospitals.Count > 0)
            {
                // Copies the configured list, so later changes to the config do not shift the
                // indices used in OnHospitalActivated.
                hospitals = new List<HospitalSpawnDefinition>(config.PlayerDownHospitals);
                string[] aliases = new string[hospitals.Count];
                for (int index = 0; index < hospitals.Count; index++) aliases[index] = hospitals[index].Alias;

                hospitalItem = new NativeListItem<string>(
                    Localize(Localization.StringTable.zk(), Localization.StringTable.zL()),
                    Localize(Localization.StringTable.zl(), Localization.StringTable.zM()),
                    aliases);
                hospitalItem.SelectedIndex = 0;
                hospitalItem.Activated += OnHospitalActivated;
                menu.Add(hospitalItem);
            }

            menu.Closing += OnClosing;
        }

        public void Show()
        {
            // Clears any focus left from a previous showing, telling onTargetFocused null if a ped
            // was focused.
            ClearFocus();
            if (hospitalItem != null && hospitals.Count > 0) hospitalItem.SelectedIndex = 0;
            RefreshTargets();
            // Starts the refresh timer; for example, at game time 10000 the next rebuild happens
            // at 10500 or later.
            nextRefreshTime = Game.GameTime + RefreshIntervalMs;
            pool.HideAll();
            menu.Visible = true;
        }

        private void RefreshTargets()
        {
            // Read before the list is replaced, so the same ped can be selected again afterwards.
            Ped previousTarget = GetSelectedTarget();
            PlayerDownTargetFilter filter = GetSelectedFilter();

            // The provider's result is passed through IsValidTarget, so dead, missing or player
            // peds never reach the list.
            targets = (targetsProvider?.Invoke(filter) ?? new List<Ped>())
                .Where(IsValidTarget)
                .ToList();

            List<string> labels = targets.Select(ped => PedPickerMenu.GetPedLabel(config, ped)).ToList();
            // Edits the list item's own item collection in place, keeping it in step with targets.
            List<string> items = targetItem.Items;
            items.Clear();
            foreach (string label in labels) items.Add(label);
            bool hasTargets = targets.Count > 0;
            // With no targets the row is disabled, and its description explains which filter came
            // up empty.
            targetItem.Enabled = hasTargets;
            targetItem.Description = hasTargets
                ? Localize(Localization.StringTable.zh(), Localization.StringTable.zI())
                : DescribeEmptyFilter(filter);
            if (!hasTargets)
            {
                targetItem.Items = items;
                DebugUtils.LogState(config, Localization.StringTable.zm(), string.Format(Localization.StringTable.zN(), filter));
                return;
            }

            int selectedIndex = 0;
            if (previousTarget != null)
            {
                // Matches by handle, so if the previous ped moved from index 2 to index 0 the
                // selection follows it; a ped no longer listed resets the selection to 0.
                int previousIndex = targets.FindIndex(ped => ped.Handle == previousTarget.Handle);
                if (previousIndex >= 0) selectedIndex = previousIndex;
            }

            targetItem.SelectedIndex = selectedIndex;
            // Reaching this point means targets is not empty, so targets[selectedIndex] exists.
            DebugUtils.LogState(config, Localization.StringTable.zm(), string.Format(Localization.StringTable.zn(), targets.Count, filter) +
                string.Format(Localization.StringTable.zO(), targets[selectedIndex].Handle));
        }

        private string DescribeEmptyFilter(PlayerDownTargetFilter filter)
        {
            switch (filter)
            {
                case PlayerDownTargetFilter.Killer:
                    return Localize(Localization.StringTable.zo(), Localization.StringTable.zP());
                case PlayerDownTargetFilter.Hostiles:
                    return Localize(Localization.StringTable.zp(), Localization.StringTable.zQ());
                case PlayerDownTargetFilter.Faction:
                    return Localize(Localization.StringTable.zq(), Localization.StringTable.zR());
                default:
                    return Localize(Localization.StringTable.zr(), Localization.StringTable.zS());
            }
        }

        public void Hide()
        {
            // Lets the HideAll below pass OnClosing; the finally block resets the flag even if
            // hiding throws.
            allowClose = true;
            try
            {
                if (pool != null) pool.HideAll();
            }
            finally
            {
                allowClose = false;
            }

            // Tells onTargetFocused the focus is gone once the menu is hidden.
            ClearFocus();
        }

        public void Tick()
        {
            pool?.Process();
            // Rebuilds only while the menu is visible, and at most once per RefreshIntervalMs.
            if ((menu?.Visible ?? false) && Game.GameTime >= nextRefreshTime)
            {
                nextRefreshTime = Game.GameTime + RefreshIntervalMs;
                RefreshTargets();
            }
            Ped target = GetSelectedTarget();
            // A ped counts as focused only while the menu is visible, the target row is selected
            // and the selected ped is still valid; onTargetFocused fires once for each new handle,
            // not on every frame.
            if ((menu?.Visible ?? false) && menu.SelectedItem == targetItem && target != null)
            {
                if (focusedHandle != target.Handle)
                {
                    focusedHandle = target.Handle;
                    if (onTargetFocused != null) onTargetFocused(target);
                }
            }
            else if (focusedHandle != -1)
            {
                // Focus was lost because the menu closed, another row was selected or the ped
                // became invalid, so null is reported once and the handle is reset.
                if (onTargetFocused != null) onTargetFocused(null);
                focusedHandle = -1;
            }
        }

        private void FocusSelectedTarget()
        {
            Ped target = GetSelectedTarget();
            // Same test as in Tick, run at once when the list selection changes instead of waiting
            // for the next frame.
            if ((menu?.Visible ?? false) && menu.SelectedItem == targetItem && target != null && focusedHandle != target.Handle)
            {
                focusedHandle = target.Handle;
                if (onTargetFocused != null) onTargetFocused(target);
            }
        }

        private void ConfirmSelectedTarget()
        {
            Ped target = GetSelectedTarget();
            if (target == null)
            {
                // The selected ped is gone, so the row is disabled and shows a notice until the
                // next RefreshTargets re-enables it.
                targetItem.Enabled = false;
                targetItem.Description = Localize(Localization.StringTable.zs(), Localization.StringTable.zT());
                ClearFocus();
                return;
            }
            if (targetValidator != null && !targetValidator(target))
            {
                DebugUtils.Log(config, string.Format(Localization.StringTable.zt(), target.Handle) +
                    Localization.StringTable.zU());
                // After a rejection the list is rebuilt from the provider instead of confirming
                // the ped.
                RefreshTargets();
                return;
            }
            DebugUtils.Log(config, string.Format(Localization.StringTable.zu(), target.Handle));
            if (onTargetConfirmed != null) onTargetConfirmed(target);
        }

        private void ClearFocus()
        {
            // Only reports null if something was focused, so repeated calls do not produce
            // repeated callbacks.
            if (focusedHandle != -1 && onTargetFocused != null) onTargetFocused(null);
            focusedHandle = -1;
        }

        private static bool IsValidTarget(Ped ped)
        {
            if (ped == null) return false;
            if (!ped.Exists()) return false;
            if (ped.IsDead) return false;
            if (ped.IsPlayer) return false;
            Ped player = Game.Player?.Character;
            // If the player's character is missing or gone, the handle check is skipped and the
            // ped is accepted.
            return player == null || !player.Exists() || ped.Handle != player.Handle;
        }

        private void OnPrimaryActivated(object sender, EventArgs e)
        {
            if (onPrimaryAction != null) onPrimaryAction();
        }

        private void OnTargetChanged(object sender, ItemChangedEventArgs<string> e)
        {
            if ((menu?.Visible ?? false) && menu.SelectedItem == targetItem) FocusSelectedTarget();
        }

        private void OnTargetActivated(object sender, EventArgs e)
        {
            ConfirmSelectedTarget();
        }

        private void OnFilterChanged(object sender, ItemChangedEventArgs<string> e)
        {
            RefreshTargets();
        }

        private void OnHospitalActivated(object sender, EventArgs e)
        {
            int index = hospitalItem.SelectedIndex;
            // Checked against the copied hospital list, so an empty or stale selection calls
            // nothing.
            if (index >= 0 && index < hospitals.Count && onHospitalSelected != null) onHospitalSelected(hospitals[index]);
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Any close not started by Hide is cancelled, which keeps the menu open until the
            // owner hides it.
            e.Cancel = !allowClose;
        }
    }
}
