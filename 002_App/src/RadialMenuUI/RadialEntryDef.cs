using System;
using System.Collections.Generic;

namespace RadialMenuUI
{
    /// <summary>
    /// One entry of a radial menu: its id and slot, the label and icon shown for it, optional
    /// variants cycled in the hub, and either a submenu or a handler run when it is confirmed.
    /// The With/On/At methods return the entry itself so a definition reads as one chain.
    /// </summary>
    public sealed class RadialEntryDef
    {
        private readonly List<RadialEntryVariant> variants = new List<RadialEntryVariant>();
        private Func<RadialRuntimeTexture> runtimeIconProvider;

        public RadialEntryDef(string id, int slotIndex)
        {
            Id = id;
            SlotIndex = slotIndex;
        }

        public string Id { get; }

        /// <summary>Slot on the ring, 0 at the top and counting clockwise.</summary>
        public int SlotIndex { get; private set; }

        /// <summary>Text shown in the hub while the entry is hovered; the id stands in when null.</summary>
        public string Label { get; set; }

        public bool Enabled { get; set; } = true;

        /// <summary>Multiplier on the theme's icon width.</summary>
        public float IconScale { get; set; } = 1f;

        /// <summary>Key looked up in the theme's icon registry.</summary>
        public string IconKey { get; private set; }

        /// <summary>
        /// The icon key taken as a file path relative to the theme directory, used when the theme
        /// has no icon registered under the key.
        /// </summary>
        public string IconFile => IconKey;

        public IReadOnlyList<RadialEntryVariant> Variants => variants;

        /// <summary>Menu opened when the entry is confirmed; null for an entry with a handler.</summary>
        public RadialMenuDef Submenu { get; private set; }

        public Action<RadialMenuResult> Confirmed { get; private set; }

        /// <summary>Whether the wheel stays open after the entry's handler ran.</summary>
        public bool KeepsOpen { get; private set; }

        public RadialEntryDef WithIcon(string iconKey)
        {
            IconKey = iconKey;
            return this;
        }

        public RadialEntryDef AtSlot(int slotIndex)
        {
            SlotIndex = slotIndex;
            return this;
        }

        public RadialEntryDef AddVariant(string id, string label, RadialRuntimeTexture runtimeIcon = null)
        {
            variants.Add(new RadialEntryVariant(id, label, runtimeIcon));
            return this;
        }

        public RadialEntryDef OnConfirmed(Action<RadialMenuResult> handler)
        {
            Confirmed = handler;
            return this;
        }

        public RadialEntryDef WithSubmenu(RadialMenuDef submenu)
        {
            Submenu = submenu;
            return this;
        }

        public RadialEntryDef KeepOpenAfterConfirm()
        {
            KeepsOpen = true;
            return this;
        }

        /// <summary>
        /// Sets a provider asked for the entry's icon each time it is drawn, so the icon can follow
        /// a texture that only becomes ready later (a headshot). Its icon wins over theme icons.
        /// </summary>
        public RadialEntryDef WithRuntimeIconProvider(Func<RadialRuntimeTexture> provider)
        {
            runtimeIconProvider = provider;
            return this;
        }

        /// <summary>The provider's current icon, or null without a provider.</summary>
        public RadialRuntimeTexture GetRuntimeIcon()
        {
            return runtimeIconProvider?.Invoke();
        }
    }

    /// <summary>One choice of an entry's variants, cycled with the variant controls while hovered.</summary>
    public sealed class RadialEntryVariant
    {
        public RadialEntryVariant(string id, string label, RadialRuntimeTexture runtimeIcon)
        {
            Id = id;
            Label = label;
            RuntimeIcon = runtimeIcon;
        }

        public string Id { get; }

        /// <summary>Text shown under the entry label; may hold several lines.</summary>
        public string Label { get; }

        /// <summary>Replaces the entry's icon while this variant is selected.</summary>
        public RadialRuntimeTexture RuntimeIcon { get; }
    }
}
