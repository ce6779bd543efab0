/*
 * Draws one frame of the radial menu from a controller's state, using a theme asset loader for
 * sprites and GTA native calls for text. Draw is the entry point: it computes an open-time scale
 * and alpha ramp, draws the ring decoration, then each slot's hover wedge and icon, then the hub
 * background, hub image, label, variant arrows and pagination markers, and optionally a debug
 * line. Every helper reads the same controller and falls back to the GtaWeapons theme when the
 * controller has none. Sprite layers use fixed base priorities, and per-slot or per-variant
 * sprites add their index to the base.
 */
using System;
using Animations;
using GTA;
using GTA.Native;

namespace RadialMenuUI
{
    /// <summary>
    /// GTA native drawing for the radial menu. Coordinates are normalized asset-space:
    /// center (0.5, 0.5), vertical distances multiplied by RadialMenuConfig.AspectRatio.
    /// </summary>
    public sealed class RadialMenuView
    {
        /// <summary>
        /// Dividing the configured diameter by this ratio enlarges the drawn ring sprite; with a
        /// SegmentOuterRadiusW of 0.2 at full scale the sprite is 0.4 / 0.9278 ≈ 0.431 wide.
        /// </summary>
        private const float VisibleRadiusRatio = 0.9278f;
        /// <summary>
        /// Same enlargement as above, applied to the hub sprite diameter.
        /// </summary>
        private const float HubVisibleRadiusRatio = 0.9163f;
        /// <summary>
        /// Base priorities per layer; hover adds the slot index, icons add the slot index and
        /// pagination adds the variant index (0 to 9).
        /// </summary>
        private const int SpritePriorityWheel = 1;
        private const int SpritePriorityHover = 2;
        private const int SpritePriorityCenter = 14;
        private const int SpritePriorityRingPrev = 15;
        private const int SpritePriorityRingNext = 16;
        private const int SpritePriorityPagination0 = 17;
        private const int SpritePriorityCursor = 31;

        /// <summary>
        /// Every sprite and runtime texture in this view is drawn through this loader.
        /// </summary>
        private readonly ThemeAssetLoader _assets;

        internal RadialMenuView(ThemeAssetLoader assets)
        {
            _assets = assets;
        }

        public void Draw(RadialMenuController controller)
        {
            // Nothing is drawn without a current menu, and every helper below dereferences
            // controller.Current without checking it again.
            if (controller == null || controller.Current == null)
            {
                return;
            }

            // Simple open-time pop-in animation; idle rendering stays stable.
            float visualScale = 1f;
            float meterAlphaScale = 1f;
            if (RadialMenuConfig.AnimationsEnabled)
            {
                // t rises from 0 to 1 over the first 120 ms after opening and is clamped at 1
                // afterwards; at 60 ms t = 0.5, so scale is 0.96 and alpha is half.
                float t = Math.Min((Game.GameTime - controller.OpenedAtGameTime) / 120f, 1f);
                visualScale = 0.92f + (1f - 0.92f) * t;
                meterAlphaScale = t;
            }

            float cx = RadialMenuConfig.WheelCenterX;
            float cy = RadialMenuConfig.WheelCenterY;

            // A controller without a theme draws with GtaWeapons, and each helper repeats this
            // fallback.
            RadialMenuTheme activeTheme = controller.CurrentTheme ?? RadialMenuThemes.GtaWeapons;
            // This one value is passed as both width and height, so the ring scales uniformly with
            // the pop-in.
            float outerRadiusNorm = GetVisualRingRadiusNorm(visualScale);
            // The ring art is picked by slot count, and its alpha multiplies tint alpha, base
            // alpha and ramp; with tint A 255, base alpha 0.8 and t 0.5 the result is 0.4.
            _assets.DrawLoadedTexture(
                activeTheme.GetRingDecorationKey(controller.Current.SlotCount),
                SpritePriorityWheel,
                cx, cy, outerRadiusNorm, outerRadiusNorm, 0f,
                (activeTheme.WheelTint.R / 255f),
                (activeTheme.WheelTint.G / 255f),
                (activeTheme.WheelTint.B / 255f),
                (activeTheme.WheelTint.A / 255f) * (activeTheme.WheelBaseAlpha ?? RadialMenuConfig.WheelBaseAlpha) * meterAlphaScale);

            // Every slot is visited, including empty ones, so an empty slot can still show its
            // hover wedge.
            for (int s = 0; s < controller.Current.SlotCount; s++)
            {
                DrawSegment(controller, s, cx, cy, outerRadiusNorm, visualScale, meterAlphaScale);
            }

            DrawCenterText(controller, cx, cy, visualScale, meterAlphaScale);

            if (RadialMenuConfig.DebugShowInputInfo)
            {
                DrawDebugInfo(controller);
            }
        }

        /// <summary>
        /// Doubles the configured radius into a diameter, enlarges it by VisibleRadiusRatio, then
        /// applies the pop-in scale.
        /// </summary>
        private static float GetVisualRingRadiusNorm(float visualScale)
        {
            return RadialMenuConfig.SegmentOuterRadiusW * 2f / VisibleRadiusRatio * visualScale;
        }

        /// <summary>
        /// Draws one slot: an optional hover wedge, then either the entry's runtime icon or an icon
        /// file resolved through the theme, placed on a circle around the wheel center.
        /// </summary>
        private void DrawSegment(
            RadialMenuController controller, int slot, float cx, float cy, float outerRadiusNorm,
            float visualScale, float meterAlphaScale)
        {
            RadialEntryDef entry = controller.Current.GetEntryAtSlot(slot);
            bool hovered = slot == controller.HoveredSlot;
            float midDeg = GetSegmentMidDegrees(controller.Current.SlotCount, slot);
            RadialMenuTheme activeTheme = controller.CurrentTheme ?? RadialMenuThemes.GtaWeapons;
            // entry is null for an empty slot, which leaves icon null as well.
            RadialRuntimeTexture icon = entry?.GetRuntimeIcon();
            if (entry != null && entry.Variants.Count > 0)
            {
                // Clamps the controller's index into range, so 5 with three variants becomes 2 and
                // -1 becomes 0; the variant icon replaces the entry icon only when it is non-null.
                int selectedVariant = Math.Max(0, Math.Min(controller.GetSelectedVariantIndex(entry), entry.Variants.Count - 1));
                RadialRuntimeTexture variantIcon = entry.Variants[selectedVariant].RuntimeIcon;
                if (variantIcon != null)
                {
                    icon = variantIcon;
                }
            }

            if (hovered)
            {
                System.Drawing.Color tint = activeTheme.HoverTint;
                // A runtime icon gets the theme's hover background art; otherwise the plain
                // segment art is used as the wedge.
                string wedgeKey = icon != null
                    ? activeTheme.GetHoverBackgroundKey(controller.Current.SlotCount, slot)
                    : activeTheme.GetSegmentKey(controller.Current.SlotCount, slot);
                _assets.DrawLoadedTexture(
                    wedgeKey,
                    SpritePriorityHover + slot,
                    cx, cy, outerRadiusNorm, outerRadiusNorm, 0f,
                    tint.R / 255f, tint.G / 255f, tint.B / 255f, (tint.A / 255f) * meterAlphaScale);
            }

            // An empty slot shows at most its hover wedge.
            if (entry == null)
            {
                return;
            }

            // This tint only applies to the file-icon path; runtime icons below are drawn white
            // with only their alpha reduced.
            System.Drawing.Color iconTint = !entry.Enabled
                ? activeTheme.IconDisabledTint
                : (hovered ? activeTheme.IconHoverTint : activeTheme.IconNormalTint);
            // Angles run clockwise from straight up, since x uses sine and y subtracts cosine;
            // with four slots and no ring offset, slot 1 sits at 90°, giving iconX = cx + radius
            // and iconY = cy.
            float midRad = midDeg * ((float)Math.PI / 180f);
            float iconRadiusNorm = (activeTheme.IconRadiusW ?? RadialMenuConfig.IconRadiusW) * visualScale;
            float iconX = cx + (float)Math.Sin(midRad) * iconRadiusNorm;
            // The vertical offset is multiplied by AspectRatio, so the icons lie on a circle in
            // asset space.
            float iconY = cy - (float)Math.Cos(midRad) * iconRadiusNorm * RadialMenuConfig.AspectRatio;
            // The per-entry IconScale multiplies the theme or config width.
            float iconWidthNorm = (activeTheme.IconWidthW ?? RadialMenuConfig.IconWidthW) * visualScale * entry.IconScale;

            if (icon != null)
            {
                // A disabled runtime icon takes only the alpha of IconDisabledTint; the return
                // skips the file-icon path.
                _assets.DrawRuntimeTexture(icon, iconX, iconY, iconWidthNorm, iconWidthNorm, 0f, 1f, 1f, 1f, (entry.Enabled ? 1f : activeTheme.IconDisabledTint.A / 255f) * meterAlphaScale, true);
                return;
            }

            string resolvedIconFile;
            // The theme's mapping for IconKey wins, and the entry's own IconFile is the fallback;
            // if neither yields a name, the slot shows no icon.
            if (!activeTheme.TryResolveIcon(entry.IconKey, out resolvedIconFile))
            {
                resolvedIconFile = entry.IconFile;
            }

            if (string.IsNullOrEmpty(resolvedIconFile))
            {
                return;
            }

            float iconAspect;
            float iconHeight;
            // Its two outputs are used as the drawn width and height of the icon file at the
            // requested width.
            _assets.TryGetScaledSize(
                resolvedIconFile,
                iconWidthNorm,
                out iconAspect,
                out iconHeight);
            // Icon priorities start at 31 and add the slot index, placing them above the hub and
            // pagination bases.
            _assets.DrawLoadedTexture(
                resolvedIconFile,
                SpritePriorityCursor + slot,
                iconX, iconY, iconAspect, iconHeight, 0f,
                iconTint.R / 255f, iconTint.G / 255f, iconTint.B / 255f, (iconTint.A / 255f) * meterAlphaScale);
        }

        /// <summary>
        /// Draws the hub background, optional hub image, hovered entry label, variant label with
        /// arrows, and pagination markers.
        /// </summary>
        private void DrawCenterText(RadialMenuController controller, float cx, float cy, float visualScale, float meterAlphaScale)
        {
            RadialMenuTheme activeTheme = controller.CurrentTheme ?? RadialMenuThemes.GtaWeapons;
            // Same diameter-and-enlarge calculation as the ring, using HubRadiusW and the hub
            // ratio.
            float hubRadiusNorm = RadialMenuConfig.HubRadiusW * 2f / HubVisibleRadiusRatio * visualScale;
            float hubBgAlpha = activeTheme.HubBackgroundAlpha ?? RadialMenuConfig.HubBgAlpha;
            System.Drawing.Color hubTint = activeTheme.HubBackgroundTint;
            _assets.DrawLoadedTexture(
                activeTheme.GetCenterKey(),
                SpritePriorityCenter,
                cx, cy, hubRadiusNorm, hubRadiusNorm, 0f,
                hubTint.R / 255f, hubTint.G / 255f, hubTint.B / 255f,
                (hubTint.A / 255f) * hubBgAlpha * meterAlphaScale);

            RadialRuntimeTexture hubImage = controller.Current.CenterRuntimeIcon;
            float textX = cx;
            if (hubImage != null)
            {
                // The overlay is placed at the theme's absolute coordinates only when all three
                // values are set, and only its size follows the pop-in scale.
                if (activeTheme.RuntimeIconOverlayX.HasValue &&
                    activeTheme.RuntimeIconOverlayY.HasValue &&
                    activeTheme.RuntimeIconOverlayWidthW.HasValue)
                {
                    float size = activeTheme.RuntimeIconOverlayWidthW.Value * visualScale;
                    _assets.DrawRuntimeTexture(
                        hubImage,
                        activeTheme.RuntimeIconOverlayX.Value,
                        activeTheme.RuntimeIconOverlayY.Value,
                        size,
                        size,
                        0f,
                        1f,
                        1f,
                        1f,
                        meterAlphaScale,
                        false);
                }
                else
                {
                    // Place the hub image and the text side by side within the hub.
                    float overlaySize = hubRadiusNorm * (activeTheme.CenterRuntimeIconScale ?? 0.60f);
                    // With the default ratios of 0, the image and text both sit at cx, and the
                    // image is 0.6 hub radius wide.
                    float overlayX = cx + hubRadiusNorm * (activeTheme.CenterRuntimeIconOffsetRatio ?? 0f);
                    // textX changes only in this branch, and the arrows and pagination below
                    // follow it.
                    textX = cx + hubRadiusNorm * (activeTheme.CenterTextOffsetRatio ?? 0f);
                    _assets.DrawRuntimeTexture(
                        hubImage,
                        overlayX,
                        cy,
                        overlaySize,
                        overlaySize,
                        0f,
                        1f,
                        1f,
                        1f,
                        meterAlphaScale,
                        false);
                }
            }

            // No hovered entry, whether from no hover or an empty slot, shows a fixed placeholder
            // string in the disabled tint.
            RadialEntryDef entry = controller.Current.GetEntryAtSlot(controller.HoveredSlot);

            if (entry == null)
            {
                DrawText(
                    Localization.StringTable.TextSlot112(), textX, cy + RadialMenuConfig.CenterTitleDyW,
                    activeTheme.CenterLabelScale ?? RadialMenuConfig.CenterLabelScale,
                    activeTheme.CenterDisabledTextTint, meterAlphaScale);
                return;
            }

            // Label + optional variant lines below the icon.
            string displayLabel = entry.Label ?? entry.Id;
            bool disabled = !entry.Enabled;
            int variantCount = entry.Variants.Count;
            // Negative indexes become 0 here; the upper bound is applied when the variant label is
            // read below.
            int selectedVariant = variantCount > 0 ? Math.Max(controller.GetSelectedVariantIndex(entry), 0) : 0;
            System.Drawing.Color labelColor = disabled
                ? activeTheme.CenterDisabledTextTint
                : activeTheme.CenterTextTint;

            DrawText(displayLabel, textX, cy + RadialMenuConfig.CenterTitleDyW, activeTheme.CenterLabelScale ?? RadialMenuConfig.CenterLabelScale, labelColor, meterAlphaScale);

            if (variantCount == 0)
            {
                return;
            }

            string variantLabel = entry.Variants[Math.Min(selectedVariant, variantCount - 1)].Label;
            float variantY = cy + RadialMenuConfig.CenterVariantDyW;

            if (variantCount >= 2)
            {
                // The arrows sit 0.8 hub radius left and right of textX on the variant line, each
                // 0.22 hub radius wide.
                float arrowRingOffset = RadialMenuConfig.HubRadiusW * 0.80f * visualScale;
                float arrowSize = RadialMenuConfig.HubRadiusW * 0.22f * visualScale;
                _assets.DrawLoadedTexture(
                    activeTheme.GetPrevArrowKey(), SpritePriorityRingPrev,
                    textX - arrowRingOffset, variantY,
                    arrowSize, arrowSize, 0f,
                    1f, 1f, 1f, meterAlphaScale);
                _assets.DrawLoadedTexture(
                    activeTheme.GetNextArrowKey(), SpritePriorityRingNext,
                    textX + arrowRingOffset, variantY,
                    arrowSize, arrowSize, 0f,
                    1f, 1f, 1f, meterAlphaScale);
            }

            float variantScale = activeTheme.CenterVariantScale ?? RadialMenuConfig.CenterVariantScale;
            DrawText(variantLabel, textX, variantY, variantScale, labelColor, meterAlphaScale);

            // Pagination: one marker per variant, at most ten, moved down for
            // each extra line of the variant label.
            if (variantCount >= 2)
            {
                float paginationButtonSize = RadialMenuConfig.HubRadiusW * 0.13f * visualScale;
                float paginationSpan = paginationButtonSize * 1.7f;
                // The markers are centered on textX; with three variants, HubRadiusW 0.1 and full
                // scale, size is 0.013 and span is 0.0221, so markers sit at textX − 0.0221, textX
                // and textX + 0.0221.
                float paginationStartX = textX - (Math.Min(variantCount, 10) - 1) * paginationSpan * 0.5f;
                int variantLines = 1;
                // Each newline in the variant label adds one line, and each extra line moves the
                // markers 0.024 lower.
                for (int i = 0; i < variantLabel.Length; i++)
                {
                    if (variantLabel[i] == '\n') variantLines++;
                }
                float paginationY = cy + RadialMenuConfig.CenterPaginationDyW
                    + (variantLines - 1) * 0.024f;
                // Only the first ten variants get a marker, matching the width used for centering.
                for (int i = 0; i < variantCount && i < 10; i++)
                {
                    // The selected index uses the active marker art, and every other index uses
                    // the inactive art.
                    string pageKey = i == selectedVariant
                        ? activeTheme.GetCenterPageActiveKey()
                        : activeTheme.GetCenterPageInactiveKey();
                    _assets.DrawLoadedTexture(
                        pageKey, SpritePriorityPagination0 + i,
                        paginationStartX + i * paginationSpan, paginationY,
                        paginationButtonSize, paginationButtonSize, 0f,
                        1f, 1f, 1f, meterAlphaScale);
                }
            }
        }

        /// <summary>
        /// Builds one line from the last input angle and magnitude, the hovered slot, the slot
        /// count, the entry id or a placeholder, and the variant index when the entry has variants.
        /// </summary>
        private void DrawDebugInfo(RadialMenuController controller)
        {
            RadialEntryDef entry = controller.Current.GetEntryAtSlot(controller.HoveredSlot);
            string variant = entry != null && entry.Variants.Count > 0
                ? string.Format(Localization.StringTable.TextSlot113(), controller.GetSelectedVariantIndex(entry))
                : string.Empty;
            string info = string.Format(
                Localization.StringTable.TextSlot114(),
                controller.LastInputAngleDeg,
                controller.LastInputMagnitude)
                + string.Format(
                    Localization.StringTable.TextSlot115(),
                    controller.HoveredSlot, controller.Current.SlotCount, entry != null ? entry.Id : Localization.StringTable.TextSlot116(), variant);
            // Fixed position near the bottom left of the screen, drawn with the uncentered debug
            // overload.
            DrawText(info, 0.012f, 0.94f, 0.3f);
        }

        // --- Text primitives ---

        private static void DrawText(string text, float cx, float cy, float scale, System.Drawing.Color color, float alphaScale)
        {
            // Colour alpha comes only from alphaScale, and the colour's own alpha is not used, so
            // alphaScale 0.5 gives 127.
            Function.Call(Hash.SET_TEXT_FONT, 0);
            Function.Call(Hash.SET_TEXT_SCALE, 0.0f, scale);
            Function.Call(Hash.SET_TEXT_COLOUR, color.R, color.G, color.B, (int)(alphaScale * 255f));
            Function.Call(Hash.SET_TEXT_OUTLINE, true);
            Function.Call(Hash.SET_TEXT_CENTRE, true);
            // The text entry label comes from the string table, and the actual text is added as a
            // substring component before drawing at (cx, cy).
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, Localization.StringTable.TextSlot117());
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, cx, cy);
        }

        private static void DrawText(string text, float cx, float cy, float scale)
        {
            // Left-aligned light grey text for the debug overlay.
            Function.Call(Hash.SET_TEXT_FONT, 0);
            Function.Call(Hash.SET_TEXT_SCALE, 0.0f, scale);
            Function.Call(Hash.SET_TEXT_COLOUR, 200, 200, 200, 220);
            Function.Call(Hash.SET_TEXT_OUTLINE, true);
            // With centering off, cx is the left edge of the debug text rather than its middle.
            Function.Call(Hash.SET_TEXT_CENTRE, false);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, Localization.StringTable.TextSlot117());
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, cx, cy);
        }

        private static float GetSegmentMidDegrees(int slotCount, int slot)
        {
            // Each slot takes an equal share of the circle, shifted by the ring offset; with eight
            // slots and no offset, slot 3 is at 135°.
            return slot * (360f / slotCount) + RadialMenuConfig.RingRotationOffsetDeg;
        }
    }
}
