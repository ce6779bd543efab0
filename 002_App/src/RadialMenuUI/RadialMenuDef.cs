using System.Collections.Generic;

namespace RadialMenuUI
{
    /// <summary>
    /// A ring of SlotCount slots holding entries by slot, with the theme it is drawn in, an
    /// optional hub image and an optional menu that backing out of it leads to.
    /// </summary>
    public sealed class RadialMenuDef
    {
        private readonly List<RadialEntryDef> entries = new List<RadialEntryDef>();

        public RadialMenuDef(string id, int slotCount)
        {
            Id = id;
            SlotCount = slotCount;
        }

        public string Id { get; }

        public int SlotCount { get; }

        /// <summary>Entries in the order they were added.</summary>
        public IReadOnlyList<RadialEntryDef> Entries => entries;

        /// <summary>Theme the menu is drawn in; null draws it in the parent menu's theme.</summary>
        public RadialMenuTheme Theme { get; private set; }

        /// <summary>Image shown in the hub, or null for none.</summary>
        public RadialRuntimeTexture CenterRuntimeIcon { get; private set; }

        /// <summary>Menu shown when backing out of this one while it has no parent menu.</summary>
        public RadialMenuDef BackMenu { get; private set; }

        public void AddEntry(RadialEntryDef entry)
        {
            entries.Add(entry);
        }

        /// <summary>
        /// The entry at a slot, or null for an empty or out-of-range slot. When two entries share a
        /// slot, the one added last wins.
        /// </summary>
        public RadialEntryDef GetEntryAtSlot(int slot)
        {
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                if (entries[i].SlotIndex == slot)
                {
                    return entries[i];
                }
            }
            return null;
        }

        public RadialMenuDef WithTheme(RadialMenuTheme theme)
        {
            Theme = theme;
            return this;
        }

        public RadialMenuDef WithBackMenu(RadialMenuDef backMenu)
        {
            BackMenu = backMenu;
            return this;
        }

        /// <summary>
        /// Sets the hub image from a native texture dictionary and name; a null or empty name clears
        /// it.
        /// </summary>
        public void WithCenterRuntimeIcon(string dictionaryName, string textureName)
        {
            if (string.IsNullOrEmpty(dictionaryName) || string.IsNullOrEmpty(textureName))
            {
                CenterRuntimeIcon = null;
                return;
            }
            // Called every frame while a ped is focused, so the same texture is not rebuilt.
            if (CenterRuntimeIcon != null && CenterRuntimeIcon.DictionaryName == dictionaryName && CenterRuntimeIcon.TextureName == textureName)
            {
                return;
            }
            CenterRuntimeIcon = new RadialRuntimeTexture(dictionaryName, textureName);
        }
    }
}
