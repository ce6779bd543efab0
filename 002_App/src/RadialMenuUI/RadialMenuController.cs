using System;
using System.Collections.Generic;
using Animations;
using GTA;

namespace RadialMenuUI
{
    /// <summary>
    /// The open wheel: which menu shows, which slot the input points at and which variant each
    /// entry has selected. Update reads the input, moves the highlight, cycles variants, opens
    /// submenus, steps back and draws; confirming runs the hovered entry's handler.
    /// </summary>
    public sealed class RadialMenuController
    {
        private readonly IRadialMenuInput input;
        private readonly ThemeAssetLoader assets = new ThemeAssetLoader();
        private readonly RadialMenuView view;
        private readonly Stack<RadialMenuDef> parents = new Stack<RadialMenuDef>();
        private readonly Dictionary<RadialEntryDef, int> selectedVariants = new Dictionary<RadialEntryDef, int>();
        private bool stayOpenRequested;

        public RadialMenuController(IRadialMenuInput input)
        {
            this.input = input;
            view = new RadialMenuView(assets);
        }

        /// <summary>Raised when the hovered entry or its selected variant changes.</summary>
        public event RadialMenuSelectionChangedHandler SelectionChanged;

        /// <summary>
        /// Raised when the wheel itself moves to another menu (into a submenu or back out of one).
        /// Open and ReplaceCurrent leave announcing the menu to their caller.
        /// </summary>
        public event Action<RadialMenuDef> MenuChanged;

        public bool IsOpen { get; private set; }

        public RadialMenuDef Current { get; private set; }

        /// <summary>Slot the input points at, or -1 before the input has pointed anywhere.</summary>
        public int HoveredSlot { get; private set; } = -1;

        /// <summary>The current menu's theme, or the nearest parent menu's when it names none.</summary>
        public RadialMenuTheme CurrentTheme
        {
            get
            {
                if (Current?.Theme != null)
                {
                    return Current.Theme;
                }
                foreach (RadialMenuDef parent in parents)
                {
                    if (parent.Theme != null)
                    {
                        return parent.Theme;
                    }
                }
                return null;
            }
        }

        public int OpenedAtGameTime { get; private set; }

        public float LastInputAngleDeg { get; private set; }

        public float LastInputMagnitude { get; private set; }

        /// <summary>Whether Update saw the confirm control on a slot without a submenu to open.</summary>
        public bool PressedThisFrame { get; private set; }

        public void Open(RadialMenuDef menu)
        {
            parents.Clear();
            selectedVariants.Clear();
            IsOpen = true;
            PressedThisFrame = false;
            OpenedAtGameTime = Game.GameTime;
            LastInputAngleDeg = 0f;
            LastInputMagnitude = 0f;
            input.ResetForOpen();
            ShowMenu(menu);
        }

        /// <summary>Shows another menu in place of the current one; the parents stay.</summary>
        public void ReplaceCurrent(RadialMenuDef menu)
        {
            if (!IsOpen || menu == null)
            {
                return;
            }
            ShowMenu(menu);
        }

        /// <summary>
        /// Returns to the parent menu, or to the current menu's back menu when it has no parent.
        /// False when there is nowhere to go.
        /// </summary>
        public bool GoBack()
        {
            if (!IsOpen || Current == null)
            {
                return false;
            }
            if (parents.Count > 0)
            {
                ShowMenu(parents.Pop());
            }
            else if (Current.BackMenu != null)
            {
                ShowMenu(Current.BackMenu);
            }
            else
            {
                return false;
            }
            MenuChanged?.Invoke(Current);
            return true;
        }

        /// <summary>Closes the wheel without running any handler.</summary>
        public void CancelAndClose()
        {
            IsOpen = false;
            PressedThisFrame = false;
            Current = null;
            parents.Clear();
            HoveredSlot = -1;
        }

        /// <summary>
        /// Confirms the hovered entry: an entry with a submenu opens it, any other has its handler
        /// run (when <paramref name="invokeHandler"/>) and then closes the wheel. False when no
        /// enabled entry is hovered, leaving the wheel as it was.
        /// </summary>
        public bool ConfirmAndClose(bool invokeHandler)
        {
            if (!IsOpen || Current == null)
            {
                return false;
            }
            RadialMenuDef menu = Current;
            RadialEntryDef entry = menu.GetEntryAtSlot(HoveredSlot);
            if (entry == null || !entry.Enabled)
            {
                return false;
            }
            if (entry.Submenu != null)
            {
                EnterSubmenu(entry);
                return true;
            }
            stayOpenRequested = false;
            if (invokeHandler)
            {
                entry.Confirmed?.Invoke(BuildResult(menu, entry));
            }
            // The handler runs while the wheel is still open, so it can replace the menu, step
            // back or ask to stay open (a hand-over to the weapon wheel); the wheel closes only
            // when it did none of these and the entry does not keep it open.
            if (IsOpen && Current == menu && !entry.KeepsOpen && !stayOpenRequested)
            {
                CancelAndClose();
            }
            return true;
        }

        /// <summary>Keeps the wheel open after the confirm whose handler is running.</summary>
        public void StayOpenAfterConfirm()
        {
            stayOpenRequested = true;
        }

        /// <summary>Per-frame step while open: input, highlight, variants, navigation, drawing.</summary>
        public void Update()
        {
            PressedThisFrame = false;
            if (!IsOpen || Current == null)
            {
                return;
            }

            UpdateHover();
            RadialEntryDef hovered = Current.GetEntryAtSlot(HoveredSlot);
            if (hovered != null && hovered.Variants.Count > 1)
            {
                int step = input.NextVariantPressed() ? 1 : (input.PrevVariantPressed() ? -1 : 0);
                if (step != 0)
                {
                    int count = hovered.Variants.Count;
                    selectedVariants[hovered] = (GetSelectedVariantIndex(hovered) + step + count) % count;
                    SelectionChanged?.Invoke(BuildResult(Current, hovered));
                }
            }

            if (input.CancelPressed())
            {
                CancelAndClose();
                return;
            }
            // Backing out of the top menu, with no back menu, closes the wheel.
            if (input.BackToParentPressed())
            {
                if (!GoBack())
                {
                    CancelAndClose();
                }
                return;
            }
            if (hovered != null && hovered.Enabled && hovered.Submenu != null && input.OpenSubmenuPressed())
            {
                EnterSubmenu(hovered);
            }
            else if (input.ConfirmPressed())
            {
                PressedThisFrame = true;
            }

            view.Draw(this);
        }

        /// <summary>Selected variant of an entry; 0 until the player cycles it.</summary>
        public int GetSelectedVariantIndex(RadialEntryDef entry)
        {
            return entry != null && selectedVariants.TryGetValue(entry, out int index) ? index : 0;
        }

        /// <summary>Queues a theme's textures so they load a frame at a time.</summary>
        public void QueueWarmup(RadialMenuTheme theme)
        {
            assets.QueueTheme(theme);
        }

        /// <summary>Loads the next queued texture; call once per frame.</summary>
        public void WarmupOneTexture()
        {
            assets.ProcessQueue();
        }

        /// <summary>
        /// Slot whose segment holds an angle (degrees clockwise from the top). Slot 0 is centred on
        /// RingRotationOffsetDeg, so each slot spans half a segment either side of its middle: with
        /// 4 slots, 44 degrees is slot 0 and 46 degrees slot 1.
        /// </summary>
        internal static int SlotAt(float angleDegTopBased, int slotCount)
        {
            if (slotCount <= 0)
            {
                return -1;
            }
            float segment = 360f / slotCount;
            float rel = (angleDegTopBased - RadialMenuConfig.RingRotationOffsetDeg + segment / 2f) % 360f;
            if (rel < 0f)
            {
                rel += 360f;
            }
            return Math.Min(slotCount - 1, (int)(rel / segment));
        }

        private void UpdateHover()
        {
            bool pointing = input.TryGetDirection(out float angle, out float magnitude);
            LastInputAngleDeg = angle;
            LastInputMagnitude = magnitude;
            // Without a direction the highlight stays where it was, so letting the stick go back
            // to the centre before confirming keeps the choice.
            if (!pointing)
            {
                return;
            }
            int slot = SlotAt(angle, Current.SlotCount);
            if (slot == HoveredSlot)
            {
                return;
            }
            HoveredSlot = slot;
            RadialEntryDef entry = Current.GetEntryAtSlot(slot);
            if (entry != null)
            {
                SelectionChanged?.Invoke(BuildResult(Current, entry));
            }
        }

        private void EnterSubmenu(RadialEntryDef entry)
        {
            parents.Push(Current);
            ShowMenu(entry.Submenu);
            MenuChanged?.Invoke(Current);
        }

        private void ShowMenu(RadialMenuDef menu)
        {
            Current = menu;
            HoveredSlot = -1;
            assets.RegisterTheme(CurrentTheme);
        }

        private RadialMenuResult BuildResult(RadialMenuDef menu, RadialEntryDef entry)
        {
            int count = entry.Variants.Count;
            int variantIndex = count > 0 ? Math.Max(0, Math.Min(GetSelectedVariantIndex(entry), count - 1)) : -1;
            RadialEntryVariant variant = variantIndex >= 0 ? entry.Variants[variantIndex] : null;
            return new RadialMenuResult
            {
                MenuId = menu.Id,
                EntryId = entry.Id,
                EntryLabel = entry.Label ?? entry.Id,
                SlotIndex = entry.SlotIndex,
                VariantId = variant?.Id,
                VariantLabel = variant?.Label,
                VariantIndex = variantIndex
            };
        }
    }
}
