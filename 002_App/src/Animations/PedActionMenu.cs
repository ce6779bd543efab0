using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.UI;
using InteractV;
using InteractV.Configuration;
using InteractV.Helpers;
using LemonUI;
using LemonUI.Elements;
using LemonUI.Menus;
using System.ComponentModel;

namespace Animations
{
    internal sealed class PedActionMenu
    {
        /// <summary>
        /// Distance between the menu's anchor and the container's edges (Pixels).
        /// </summary>
        private const float ContainerOffset = 20f;

        /// <summary>
        /// Vertical inset between the menu and the Y edge (Pixels).
        /// </summary>
        private const float ContainerV_Top = 20f;

        /// <summary>
        /// Gap between the menu and the animation preview panel (Pixels).
        /// </summary>
        private const float BlockGap = 12;

        /// <summary>
        /// Default side length for square animation image previews – width=height (Pixels).
        /// </summary>
        private static readonly SizeF BlockSize = new SizeF(90f, 90f);

        // Configuration reference.
        private readonly Config config;
        
        // Object pool for the menu.
        private ObjectPool pool;
        
        // The scripted menu instance.
        private NativeMenu menu;
        
        // The currently bound `Ped` for the menu or `null` when targets diverge.
        private Ped associatedPed;

        // Currently shown animation preview image id; `null` or empty hides the panel.
        private string previewImageId;
        
        // Background rectangle for the animation preview panel.
        private ScaledRectangle previewRectangle;

        // Image preview for the currently available animation options.
        private ScaledTexture previewImage;     
        
        // Track the ped for each menu item so we can DETERMINE the common 'Ped' target.
        private readonly Dictionary<NativeItem, Ped> itemPeds = new Dictionary<NativeItem, Ped>();

        // Callback run when the menu is closed; the close is cancelled.
        private Action choiceOnSelect;

        // Callback run when the menu closes and no cancelling callback is set.
        private Action choiceOnEscape;

        // Suppress the outer `Closing` hook while a menu option is applying.
        private bool suppressCloseCallback;

        private string pendingMenuTitle;

        /// <summary>
        /// Provide a value for the shared peek target when every active
        /// option targets the same `Ped`.
        /// </summary>
        private Ped targetPed;

        /// <summary>
        /// Initialize the menu with the default title and navigation behavior.
        /// </summary>
        public PedActionMenu(Config config)
        {
            this.config = config;
            pool = new ObjectPool();

            menu = new NativeMenu(Txt(UiText.PedMenuBanner, UiText.PedMenuBannerSp), Txt(UiText.PedMenuTitle, UiText.Options));

            // Menu should not have any offset added for display safezones.
            menu.SafeZoneAware = false;

            // Pin the menu to the left edge, so like other native menus such as the pause menu.
            menu.Alignment = Alignment.Left;

            // Offset menu by 20px. from top-left margin
            menu.Offset = new PointF(ContainerOffset, ContainerV_Top);

            // The menu is registered with the pool so that Process2 drives its drawing and input.
            pool.Add(menu);

            // Rebind when the selection changes.
            menu.SelectedIndexChanged += OnSelectedIndexChanged;

            // Run the close callbacks when the menu closes.
            menu.Closing += OnClosing;
        }

        /// <summary>
        /// Hide the menu and drop the close callbacks without running them.
        /// </summary>
        public void Hide()
        {
            // Setting the flag around the visibility change stops OnClosing from running either
            // callback. The callbacks are then dropped, so a later Show() followed by a close runs
            // nothing.
            suppressCloseCallback = true;
            menu.Visible = false;
            suppressCloseCallback = false;
            choiceOnSelect = null;
            choiceOnEscape = null;
        }
        
        /// <summary>
        /// Hide the current menu without destroying its bound state.
        /// </summary>
        public void HideSilently()
        {
            if (menu == null || !menu.Visible) return;

            // Hide without firing close callbacks.
            suppressCloseCallback = true;
            // Unlike Hide(), this keeps choiceOnSelect and choiceOnEscape, so a later Show()
            // followed by a close still runs them.
            menu.Visible = false;
            suppressCloseCallback = false;
        }
        
        /// <summary>
        /// Show the retained top-level menu without repopulating its items.
        /// </summary>
        public void Show()
        {
            // An empty menu is never shown. Show() reuses the existing items and callbacks.
            if (menu == null || menu.Items.Count == 0) return;

            menu.Visible = true;
            RefreshSelection();
        }

        /// <summary>
        /// Localize a UI string.
        /// </summary>
        private string Txt(string en, string fr) => LocalizationUtils.Pick(en, fr, config?.Language);

        /// <summary>
        /// Override the next popped top-level title.
        /// </summary>
        public void SetPendingTitle(string title)
        {
            pendingMenuTitle = title;
        }

        /// <summary>
        /// Reset the top-level menu title; use a one-shot title if present.
        /// </summary>
        private void ResetTitle(string overrideTitle = null)
        {
            if (menu == null) return;
            string title = overrideTitle ?? pendingMenuTitle;
            menu.Name = string.IsNullOrEmpty(title) ? Txt(UiText.PedMenuTitle, UiText.Options) : title;
            // The pending title is cleared even when an override title was used, so it never
            // carries over to a later push.
            pendingMenuTitle = null;
        }
        
        /// <summary>
        /// Process the menu pool and keep the selection valid.
        /// </summary>
        public void Process2()
        {
            // This is checked both before and after pool processing, because processing can change
            // the items or the selection. The second pass keeps the binding aligned within the
            // same tick.
            RefreshSelection();
            pool?.Process();
            RefreshSelection();
        }

        /// <summary>
        /// Report whether the menu is currently visible.
        /// </summary>
        public bool IsMenuVisible => menu != null && menu.Visible;

        /// <summary>
        /// Expose the current `Ped` binding for uses such as hierarchy navigation.
        /// </summary>
        public Ped GetCurrentPed => associatedPed;

        /// <summary>
        /// Push a set of action menu choices as an option-only list.
        /// </summary>
        public void ShowOptions(IReadOnlyList<(
            string Text, string Description, Ped Ped, Action OnSelect)> options,
            Action onSelect = null, Action onEscape = null)
        {
            // Ignore null/empty push requests.
            if (options == null || options.Count == 0) return;
            // The title is applied before the items are rebuilt, and a pending one-shot title is
            // consumed here.
            ResetTitle();

            // Start fresh by clearing prior menu items.
            menu.Clear();
            // itemPeds must be cleared together with the menu, otherwise stale items would keep
            // influencing the shared target.
            itemPeds.Clear();

            // Store the close callbacks.
            choiceOnSelect = onSelect;
            choiceOnEscape = onEscape;

            // Build a simple option-only choice list.
            foreach ((string text, string description, Ped ped, Action handler)
                in options)
            {
                NativeItem item = new NativeItem(text, description ?? UiText.Empty);
                // The handler is copied into a local so each item's lambda invokes its own choice.
                Action invoke = handler;
                item.Activated += (sender, _) => 
                {
                    // Stop if no trigger was attached (defensive guard).
                    if (invoke == null)
                    {
                        DebugUtils.Log(config, UiText.PedMenuNoCallback(text));
                        return;
                    }

                    // Execute this specific choice callback.
                    invoke();
                };
                menu.Add(item);

                // Guard against null ped entries.
                if (ped != null) itemPeds[item] = ped;
            }

            // Reset to first item
            menu.SelectedIndex = 0;

            // Show it.
            menu.Visible = true;

            // Recompute the shared target from current items.
            RefreshTargetState();

            // Ensure the shared peek target is refreshed immediately.
            RefreshBinding();
        }

        internal sealed class MenuOption
        {
            public string Text;
            public int ValueCount;
            public Ped Target;
            public Func<int, string> GetDescription = EmptyDescription;
            public Action<int> OnValueChanged;
            public string Description;
            public int StartIndex = 1;
            private static readonly Func<int, string> EmptyDescription = (_ => UiText.Empty);
        }
        
        /// <summary>
        /// Push a choice screen onto the menu.
        /// </summary>
        public void ShowOptionsWithLists(string title, IReadOnlyList<MenuOption> choices, Action onSelect)
        {
            if (choices == null || choices.Count == 0) return;
            ResetTitle(title);
            menu.Clear();
            itemPeds.Clear();
            // Store the callbacks.
            choiceOnSelect = onSelect;
            // The list screen has no escape callback. Closing with no select callback pending runs
            // nothing.
            choiceOnEscape = null;
            
            // Bind each choice to current menu.
            foreach (MenuOption choice in choices)
            {
                // Options without values are shown as disabled items.
                if (choice.ValueCount <= 0)
                {
                    // A disabled item still takes part in the shared-target computation through
                    // itemPeds.
                    NativeItem item = new NativeItem(choice.Text, choice.Description ?? UiText.Empty)
                    { Enabled = false };
                    menu.Add(item);
                    // Track this choice option to its player ped.
                    if (choice.Target != null) itemPeds[item] = choice.Target;
                    continue;
                }
                // Build a list of available choices.
                List<int> range = new List<int>();
                // The values run from 1 to ValueCount inclusive, so the selected item is a count
                // and never zero.
                for (int i = 1; i <= choice.ValueCount; i++) range.Add(i);
                
                // Select default list item from desired selection count.
                NativeListItem<int> list = new NativeListItem<int>(choice.Text, range.ToArray());
                // StartIndex is 1-based and capped at ValueCount. For example, with ValueCount 3
                // and StartIndex 5, index 2 is selected (value 3). A StartIndex of 0 or less gives
                // a negative index.
                list.SelectedIndex = Math.Min(choice.ValueCount, choice.StartIndex) - 1;
                
                // Update drop-down description.
                list.Description = choice.GetDescription(list.SelectedItem);
                list.ItemChanged += (sender, args) => 
                {
                    list.Description = choice.GetDescription(list.SelectedItem);
                };
                
                // Forward final selection to drop-down `Activated`.
                list.Activated += (sender, args) => 
                {
                    // OnValueChanged fires only when the list item is activated, not on every
                    // left/right change. Only the description follows ItemChanged.
                    choice.OnValueChanged?.Invoke(list.SelectedItem);
                };

                menu.Add(list);
                
                // Bind `NativeListItem<int>` as targeting ped.
                if (choice.Target != null) itemPeds[list] = choice.Target;
            }
            // Add a `Done` entry to commit selected counts and complete the flow.
            if (onSelect != null)
            {
                NativeItem done = new NativeItem(Txt(UiText.PedMenuChoicesDone, UiText.PedMenuChoicesDoneSp),
                UiText.Empty);
                done.Activated += (sender, args) => onSelect();
                menu.Add(done);
            }
            // Reset to first item. 
            menu.SelectedIndex = 0;
            menu.Visible = true;

            // Recompute the shared target from the items.
            RefreshTargetState();
            // Ensure the shared peek target is refreshed immediately.
            RefreshBinding();
        }

        /// <summary>
        /// Compute a single shared `Ped` from menu items only.
        /// </summary>
        private void RefreshTargetState()
        {
            // A ped is kept only when every existing, non-null item target has the same Handle.
            // Items without a ped are skipped, so a single ped among untargeted items still
            // becomes the shared target.
            targetPed = null;
            foreach (Ped ped in itemPeds.Values)
            {
                if (ped == null || !ped.Exists()) continue;
                if (targetPed == null) { targetPed = ped; continue; }
                // Leave `null` when multiple targets are present.
                if (targetPed.Handle != ped.Handle) { targetPed = null; return; }
            }
        }

        /// <summary>
        /// Selection-changed handler: recompute `Ped` and refresh the animation preview.
        /// </summary>
        private void OnSelectedIndexChanged(object sender, SelectedEventArgs e)
        {
            // Refresh the binding.
            RefreshBinding();
        }

        /// <summary>
        /// Keep `Ped` aligned when the selection falls back to the first item.
        /// </summary>
        private void RefreshSelection()
        {
            if (menu == null || !menu.Visible || menu.Items.Count == 0) return;
            // Recover from invalid selection state.
            NativeItem item = menu.SelectedItem;
            // A selected item that is no longer in the list means the selection is stale. Only
            // then is the selection reset to 0 and rebound.
            if (item != null && menu.Items.Contains(item)) return;
            menu.SelectedIndex = 0;
            // Rebind from the corrected selection.
            RefreshBinding();
        }

        /// <summary>
        /// Update the exported `Ped` value and retarget/detarget the animation preview.
        /// </summary>
        private void RefreshBinding()
        {
            // Deleted or dead peds are treated as no target. If the value is unchanged, the
            // preview is left as it is, so a cached texture is not rebuilt every tick.
            Ped newPed = targetPed;
            // `Exists()` returns `false` after the entity has been deleted.
            if (newPed != null) if (!newPed.Exists() || newPed.IsDead) newPed = null;
            // Both values may be null; in that case this returns early and nothing is cleared.
            if (newPed == associatedPed) return;
            // ClearPreview also nulls associatedPed, so the assignment after it must stay second.
            ClearPreview();
            associatedPed = newPed;
        }

        /// <summary>
        /// Reset the `Ped` binding but preserve activation callbacks.
        /// </summary>
        private void ClearPreview()
        {
            associatedPed = null;
            previewImageId = null;
            previewRectangle = null;
            previewImage = null;
        }

        /// <summary>
        /// Draw the preview image that should appear beside the menu.
        /// </summary>
        public void DrawPreview(string imageId)
        {
            // Nothing is drawn without a bound ped. The rectangle and texture are rebuilt only
            // after ClearPreview nulls them or the image id changes.
            if (associatedPed == null) return;
            if (imageId != previewImageId) 
            {
                previewImageId = imageId;
                // A null or empty id still draws the background panel, but with no image.
                previewImage = string.IsNullOrEmpty(imageId) ? 
                    null : new ScaledTexture(PreviewPoint, BlockSize, imageId, imageId);
            }
            // Create panel once.
            if (previewRectangle == null) previewRectangle = 
                    new ScaledRectangle(PreviewPoint, BlockSize)
                { Color = Color.FromArgb(210, 35, 35, 35) };
            previewRectangle.Draw();
            previewImage?.Draw();
        }

        /// <summary>
        /// Calculate the upper-left anchor/corner for the animation-preview panel.
        /// </summary>
        private PointF PreviewPoint
        {
            get
            {
                // Anchor the preview immediately to the right of the native menu panel
                // by using menu width, block gap, and half of block size.
                float xAxis = ContainerOffset + menu.Width + BlockGap + BlockSize.Width / 2f;
                float yAxis = ContainerOffset + BlockSize.Height / 2f;
                return new PointF(xAxis, yAxis);
            }
        }

        /// <summary>
        /// Run the close callbacks when the menu closes.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (suppressCloseCallback) return;
            if (choiceOnSelect != null)
            {
                // Cancelling keeps the menu open. The select callback runs only once per push,
                // because it is cleared before it is invoked, so a re-entrant close from inside it
                // falls through to the escape path.
                e.Cancel = true; 
                Action accept = choiceOnSelect; 
                choiceOnSelect = null; 
                accept();
                return;
            }
            // The escape callback runs only when no select callback is pending. It is also cleared
            // before running, so it fires at most once per push.
            Action reject = choiceOnEscape;
            choiceOnEscape = null;
            reject?.Invoke();
        }
    }
}
