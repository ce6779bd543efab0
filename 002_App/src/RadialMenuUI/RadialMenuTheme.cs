using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace RadialMenuUI
{
    /// <summary>
    /// Look of a radial menu: tints, optional layout overrides, the icon registry and the paths of
    /// the theme's textures. Layout values left null fall back to <see cref="RadialMenuConfig"/>,
    /// and the icon tints start from its Tint* colours.
    /// </summary>
    public sealed class RadialMenuTheme
    {
        // Names of the theme's art files. The textures are not part of the tree, so each name is a
        // blank placeholder; the ring size and segment numbers appended still tell the keys apart.
        private const string ThemeFileName = "";
        private const string RingArt = "";
        private const string SegmentArt = "";
        private const string HoverArt = "";
        private const string CenterArt = "";
        private const string PrevArrowArt = "";
        private const string NextArrowArt = "";
        private const string PageActiveArt = "";
        private const string PageInactiveArt = "";

        private readonly Dictionary<string, string> icons = new Dictionary<string, string>();
        private readonly List<string> warmupKeys = new List<string>();

        public RadialMenuTheme(string id)
        {
            Id = id;
        }

        public string Id { get; }

        /// <summary>Theme directory; a relative one is taken from the default theme directory.</summary>
        public string BaseDirectory { get; set; }

        /// <summary>Folder of the ring, hub and arrow textures, relative to the theme directory.</summary>
        public string AssetRoot { get; set; }

        /// <summary>Folder of the registered icons, relative to the theme directory.</summary>
        public string IconRoot { get; set; }

        public Color WheelTint { get; set; } = Color.White;
        public Color HoverTint { get; set; } = Color.White;
        public Color IconNormalTint { get; set; } = RadialMenuConfig.TintIconNormal;
        public Color IconHoverTint { get; set; } = RadialMenuConfig.TintIconHover;
        public Color IconDisabledTint { get; set; } = RadialMenuConfig.TintIconDisabled;
        public Color CenterTextTint { get; set; } = Color.White;
        public Color CenterDisabledTextTint { get; set; } = RadialMenuConfig.TintIconDisabled;
        public Color HubBackgroundTint { get; set; } = Color.Black;

        public float? WheelBaseAlpha { get; set; }
        public float? IconRadiusW { get; set; }
        public float? IconWidthW { get; set; }
        public float? HubBackgroundAlpha { get; set; }
        public float? CenterLabelScale { get; set; }
        public float? CenterVariantScale { get; set; }

        /// <summary>Hub image size as a share of the hub radius (0.6 when null).</summary>
        public float? CenterRuntimeIconScale { get; set; }

        /// <summary>Horizontal offset of the hub image from the centre, in hub radii.</summary>
        public float? CenterRuntimeIconOffsetRatio { get; set; }

        /// <summary>Horizontal offset of the hub text from the centre, in hub radii.</summary>
        public float? CenterTextOffsetRatio { get; set; }

        /// <summary>Fixed screen place of the hub image; used only when all three are set.</summary>
        public float? RuntimeIconOverlayX { get; set; }
        public float? RuntimeIconOverlayY { get; set; }
        public float? RuntimeIconOverlayWidthW { get; set; }

        /// <summary>Maps an icon key to an icon file under IconRoot; a later call for a key replaces it.</summary>
        public void RegisterIcon(string key, string file)
        {
            icons[key] = file;
        }

        /// <summary>Resolves an icon key to its file path relative to the theme directory.</summary>
        public bool TryResolveIcon(string key, out string file)
        {
            file = null;
            if (key == null || !icons.TryGetValue(key, out string name) || string.IsNullOrEmpty(name))
            {
                return false;
            }
            file = Path.Combine(IconRoot ?? string.Empty, name);
            return true;
        }

        /// <summary>Icon keys whose files are loaded before the other icons.</summary>
        public void PrioritizeWarmupIcons(string[] keys)
        {
            warmupKeys.Clear();
            warmupKeys.AddRange(keys ?? new string[0]);
        }

        public string GetRingDecorationKey(int slotCount) => Art(RingArt, slotCount);

        /// <summary>Wedge of one segment, also drawn as the hover of an icon-less slot.</summary>
        public string GetSegmentKey(int slotCount, int slot) => Art(SegmentArt, slotCount, slot);

        /// <summary>Hover background behind a slot that has an icon.</summary>
        public string GetHoverBackgroundKey(int slotCount, int slot) => Art(HoverArt, slotCount, slot);

        public string GetCenterKey() => Art(CenterArt);

        public string GetPrevArrowKey() => Art(PrevArrowArt);

        public string GetNextArrowKey() => Art(NextArrowArt);

        public string GetCenterPageActiveKey() => Art(PageActiveArt);

        public string GetCenterPageInactiveKey() => Art(PageInactiveArt);

        /// <summary>The theme's own file, relative to the theme directory.</summary>
        public string GetThemeFilePath() => Path.Combine(AssetRoot ?? string.Empty, ThemeFileName);

        /// <summary>Ring texture for a ring size (see <see cref="GetRingDecorationKey"/>).</summary>
        public string GetRingTexture(int slotCount) => GetRingDecorationKey(slotCount);

        /// <summary>Default segment texture (see <see cref="GetSegmentKey"/>).</summary>
        public string GetSegmentTexture(int slotCount, int slot) => GetSegmentKey(slotCount, slot);

        /// <summary>Custom hover texture of a segment, which a theme may leave out (see <see cref="GetHoverBackgroundKey"/>).</summary>
        public string GetCustomHoverTexture(int slotCount, int slot) => GetHoverBackgroundKey(slotCount, slot);

        public string GetCenterTexture() => GetCenterKey();

        public string GetPrevArrowTexture() => GetPrevArrowKey();

        public string GetNextArrowTexture() => GetNextArrowKey();

        public string GetPageActiveTexture() => GetCenterPageActiveKey();

        public string GetPageInactiveTexture() => GetCenterPageInactiveKey();

        /// <summary>Files of the prioritised icons, in the order they were given.</summary>
        public IEnumerable<string> GetWarmupIconFiles()
        {
            foreach (string key in warmupKeys)
            {
                if (TryResolveIcon(key, out string file))
                {
                    yield return file;
                }
            }
        }

        /// <summary>Files of the other registered icons.</summary>
        public IEnumerable<string> GetOtherIconFiles()
        {
            foreach (string key in icons.Keys)
            {
                if (!warmupKeys.Contains(key) && TryResolveIcon(key, out string file))
                {
                    yield return file;
                }
            }
        }

        private string Art(string name, params int[] numbers)
        {
            return Path.Combine(AssetRoot ?? string.Empty, name + string.Concat(numbers));
        }
    }

    /// <summary>Themes the wheel falls back to when a menu names none.</summary>
    public static class RadialMenuThemes
    {
        /// <summary>The plain look of the game's own weapon wheel: every value at its default.</summary>
        public static RadialMenuTheme GtaWeapons { get; } = new RadialMenuTheme(nameof(GtaWeapons));
    }
}
