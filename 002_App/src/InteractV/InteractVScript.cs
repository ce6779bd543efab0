/*
 * Builds the radial menus for peds and gang operations, and tracks which ped is focused while a
 * menu is open. The nearby-ped list and the operation entries record the peds they show in
 * ambushPeds and ambientPeds. TryParsePed and TryGetTrackedPed later resolve entry ids and handles
 * through those maps, after trackedPeds. BuildLieutenantMenu and BuildStrategyEntries fill
 * actionsByKey, secondaryOperations and entryHandlers, which RunOperation and ResolveEntryText
 * then read, so the lieutenant menu has to be built before those lookups can succeed. RunOperation
 * splits the prompt into debugLines, and GetPromptText cycles through them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Reporting;
using GTA;
using GTA.UI;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using RadialMenuUI;
using Support;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Builds the text shown on a ped's menu entry: a gang name or a generic label, plus the
        /// ped's distance from the player.
        /// </summary>
        private string GetPedLabel(Ped target)
        {
            // Gangs None and Civil share one generic label. Any other gang uses the configured
            // RefName when it is not blank, and falls back to the enum name.
            GangId    gangId  = PedQuery.DetermineGangForTurf(config, target);
            string    display = gangId == GangId.None || gangId == GangId.Civil
                ? Localize(StringTable.TextSlot281(), StringTable.TextSlot282())
                : (config?.GangLoadouts != null && config.GangLoadouts.TryGetValue(gangId, out var profile) && !string.IsNullOrWhiteSpace(profile.RefName)
                    ? profile.RefName
                    : gangId.ToString());
            // With no live player character the label has no distance part, so the method still
            // returns something usable.
            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists()) { return display; }
            // Distance is rounded to whole units before formatting, so 12.6 becomes 13 and 12.4
            // becomes 12.
            int dist = (int)Math.Round(target.Position.DistanceTo(player.Position));
            return string.Format(StringTable.TextSlot283(), display, dist);
        }
        /// <summary>
        /// Turns an entry id back into a ped. The id is one of the two prefixes used by
        /// BuildNearbyPedMenu and BuildOperationEntry, followed by the ped handle as an
        /// invariant-culture integer.
        /// </summary>
        private bool TryParsePed(string targetRef, out Ped target)
        {
            target = null;
            if (string.IsNullOrEmpty(targetRef)) { return false; }
            // Prefixes are checked with ordinal comparison in a fixed order. An id that starts
            // with neither prefix fails at once with target null.
            string prefix = targetRef.StartsWith(StringTable.TextSlot272(), StringComparison.Ordinal) ? StringTable.TextSlot272()
                : targetRef.StartsWith(StringTable.TextSlot284(), StringComparison.Ordinal) ? StringTable.TextSlot284()
                : (string)null;
            if (prefix == null) { return false; }
            if (int.TryParse(targetRef.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var handle))
            {
                // The maps are searched in the same order as TryGetTrackedPed: trackedPeds, then
                // ambushPeds, then ambientPeds. The first map that holds the handle wins.
                if (trackedPeds.TryGetValue(handle, out target)) { return true; }
                if (ambushPeds.TryGetValue(handle, out target))  { return true; }
                if (ambientPeds.TryGetValue(handle, out target)) { return true; }
            }
            return false;
        }
        /// <summary>
        /// Returns null when no ped is in range. Otherwise it returns a slot-3 entry whose submenu
        /// lists up to seven nearby peds plus a close entry.
        /// </summary>
        private RadialEntryDef BuildNearbyPedMenu(Ped origin)
        {
            // At most seven peds within 50 units are taken. Together with the close entry that
            // makes eight entries.
            var scanPeds = GetNearbyPeds(50f).Take(7).ToList();
            if (scanPeds.Count == 0) { return null; }
            // ambushPeds is replaced rather than added to, so only the peds in the latest list can
            // be resolved through it.
            ambushPeds.Clear();
            foreach (var scanPed in scanPeds) { ambushPeds[scanPed.Handle] = scanPed; }
            ambientDirector2?.ApplyAttributesToPeds(scanPeds);
            var pedListMenu = new RadialMenuDef(StringTable.TextSlot285(), 8).WithTheme(menuTheme);
            int pedSlot = 0;
            foreach (var scanPed in scanPeds)
            {
                var pedContext = new PedEntryContext();
                pedContext.Owner = this;
                // Slot 4 is kept for the close entry. Seven peds land in slots 0–3 and 5–7, and
                // three peds land in 0–2.
                if (pedSlot == 4) { pedSlot++; }
                pedContext.Target = scanPed;
                // The entry id is the prefix plus the invariant handle, which is the form
                // TryParsePed expects when it reads the id back.
                var pedEntry = new RadialEntryDef(StringTable.TextSlot272() + pedContext.Target.Handle.ToString(CultureInfo.InvariantCulture), pedSlot) { Label = GetPedLabel(pedContext.Target) };
                // Each entry gets its own PedEntryContext, so the icon provider and the confirm
                // handler are bound to that entry's ped.
                pedEntry.WithIcon(StringTable.TextSlot171()).WithRuntimeIconProvider(pedContext.GetPrompt);
                pedListMenu.AddEntry(pedEntry.OnConfirmed(pedContext.HandleSelection));
                pedSlot++;
            }
            pedListMenu.AddEntry(new RadialEntryDef(StringTable.TextSlot273(), 4) { Label = Localize(StringTable.TextSlot274(), StringTable.TextSlot275()) }
                .WithIcon(StringTable.TextSlot276()).OnConfirmed(HandleCloseRadialOption));
            return new RadialEntryDef(StringTable.TextSlot286(), 3) { Label = Localize(StringTable.TextSlot287(), StringTable.TextSlot288()) }
                .WithIcon(StringTable.TextSlot289()).WithSubmenu(pedListMenu);
        }
        /// <summary>
        /// Clears any focus first, so the focus is dropped even when the target turns out to be
        /// invalid.
        /// </summary>
        private void HandlePedTargeted(Ped ped)
        {
            ClearFocus();
            // A missing, removed or dead ped only produces a ticker notification. No takeover is
            // tried.
            if (ped == null || !ped.Exists() || ped.IsDead) { Notification.PostTicker(Localize(StringTable.TextSlot290(), StringTable.TextSlot291()), false, true); return; }
            TryTakeOverPed(ped, false);
        }
        /// <summary>
        /// Making a ped focused starts the combat task on it. An invalid ped clears the focus
        /// instead.
        /// </summary>
        private void SetFocusedPed(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead) { ClearFocus(); return; }
            // Re-focusing the same handle returns early, so the combat task is not applied again
            // on repeated calls.
            if (focusedHandle == ped.Handle) { return; }
            focusedHandle = ped.Handle;
            ApplyCombatTask(ped);
        }
        /// <summary>
        /// focusedHandle is -1 when nothing is focused. StopCombatTask runs only when a focus
        /// actually existed.
        /// </summary>
        private void ClearFocus()
        {
            if (focusedHandle == -1) { return; }
            focusedHandle = -1;
            StopCombatTask();
        }
        /// <summary>
        /// Keeps the focus only while the radial menu is open and the focused handle still resolves
        /// to a live ped in one of the three maps. Otherwise the focus is cleared.
        /// </summary>
        private void ValidateFocus()
        {
            // The center icon is refreshed on every call, whether or not a ped is focused.
            RefreshCenterIcon();
            if (focusedHandle == -1) { return; }
            Ped previewPed;
            if (radialMenuManager != null && radialMenuManager.IsMenuOpen() && TryGetTrackedPed(focusedHandle, out previewPed)
                && previewPed != null && previewPed.Exists() && !previewPed.IsDead)
            {
                return;
            }
            ClearFocus();
        }
        private bool TryGetTrackedPed(int handle, out Ped ped)
        {
            return trackedPeds.TryGetValue(handle, out ped)
                || ambushPeds.TryGetValue(handle, out ped)
                || ambientPeds.TryGetValue(handle, out ped);
        }
        /// <summary>
        /// Shows the current ped's resolved icon in the middle of the active menu. It does nothing
        /// unless the menu is open, activeMenu and ambientDirector2 exist, and currentPed is alive.
        /// </summary>
        private void RefreshCenterIcon()
        {
            if (radialMenuManager == null || !radialMenuManager.IsMenuOpen() || activeMenu == null || currentPed == null
                || !currentPed.Exists() || currentPed.IsDead || ambientDirector2 == null)
            {
                return;
            }
            if (ambientDirector2.TryResolveCurrentIcon(currentPed, out var currentIcon))
            {
                // The same icon is passed for both parameters of WithCenterRuntimeIcon.
                activeMenu.WithCenterRuntimeIcon(currentIcon, currentIcon);
            }
        }
        /// <summary>
        /// Builds the per-ped menu with three entries: the conquest entry at slot 0, an operation
        /// entry at slot 1 and the operations entry at slot 3.
        /// </summary>
        private RadialMenuDef BuildPedMenu()
        {
            var conquest = new RadialEntryDef(StringTable.TextSlot292(), 0) { Label = Localize(StringTable.TextSlot293(), StringTable.TextSlot294()) }
                .WithIcon(StringTable.TextSlot295())
                .AddVariant(StringTable.TextSlot296(), Localize(StringTable.TextSlot297(), StringTable.TextSlot298()))
                .AddVariant(StringTable.TextSlot299(), Localize(StringTable.TextSlot300(), StringTable.TextSlot300()))
                .AddVariant(StringTable.TextSlot301(), Localize(StringTable.TextSlot302(), StringTable.TextSlot303()))
                .OnConfirmed(HandleConquestRadialOption);
            var operations = new RadialEntryDef(StringTable.TextSlot304(), 3) { Label = Localize(StringTable.TextSlot305(), StringTable.TextSlot306()) }
                .WithIcon(StringTable.TextSlot307())
                .AddVariant(StringTable.TextSlot308(), Localize(StringTable.TextSlot309(), StringTable.TextSlot309()))
                .AddVariant(StringTable.TextSlot310(), Localize(StringTable.TextSlot311(), StringTable.TextSlot312()))
                .AddVariant(StringTable.TextSlot313(), Localize(StringTable.TextSlot314(), StringTable.TextSlot315()));
            // The fourth operations variant is offered only while ambientDirector2 reports itself
            // active.
            if (ambientDirector2.IsActive())
                operations.AddVariant(StringTable.TextSlot316(), Localize(StringTable.TextSlot317(), StringTable.TextSlot318()));
            // With a null prefix, the operations submenu's shared handler has no ActionKey.
            operations.WithSubmenu(BuildOperationsMenu(null));
            var pedMenu = new RadialMenuDef(StringTable.TextSlot319(), 4).WithTheme(menuTheme);
            pedMenu.AddEntry(conquest);
            pedMenu.AddEntry(BuildOperationEntry(StringTable.TextSlot168(), 1,
                Localize(StringTable.TextSlot320(), StringTable.TextSlot321()),
                StringTable.TextSlot168()));
            pedMenu.AddEntry(operations);
            return pedMenu;
        }
        /// <summary>
        /// Wraps a help entry and up to two operation entries in a submenu at slot 2. Each
        /// operation entry is added only when BuildOperationEntry returns one.
        /// </summary>
        private RadialEntryDef BuildMainMenu2()
        {
            var mainMenu = new RadialMenuDef(StringTable.TextSlot322(), 4).WithTheme(menuTheme);
            mainMenu.AddEntry(new RadialEntryDef(StringTable.TextSlot323(), 0) { Label = Localize(StringTable.TextSlot324(), StringTable.TextSlot325()) }
                .WithIcon(StringTable.TextSlot326()).OnConfirmed(HandleHelpRadialOption));
            var firstEntry = BuildOperationEntry(StringTable.TextSlot327(), 1,
                Localize(StringTable.TextSlot328(), StringTable.TextSlot329()), StringTable.TextSlot327(), StringTable.TextSlot330());
            if (firstEntry != null) { mainMenu.AddEntry(firstEntry); }
            var secondEntry = BuildOperationEntry(StringTable.TextSlot331(), 3,
                Localize(StringTable.TextSlot332(), StringTable.TextSlot333()), StringTable.TextSlot331(), StringTable.TextSlot334());
            if (secondEntry != null) { mainMenu.AddEntry(secondEntry); }
            var mainEntry = new RadialEntryDef(StringTable.TextSlot335(), 2) { Label = Localize(StringTable.TextSlot336(), StringTable.TextSlot336()) }.WithIcon(StringTable.TextSlot337()).WithSubmenu(mainMenu);
            return mainEntry;
        }
        /// <summary>
        /// Returns null when there is no gang registry or no live player. Candidates skip slot 4:
        /// six candidates take slots 0–3, 5 and 6, which leaves 7 for the start-scene entry.
        /// </summary>
        private RadialEntryDef BuildOperationEntry(string entryKey, int slot, string label, string leafIcon, string sceneName = null)
        {
            // One PoolEntryContext carries the scene name. Every candidate's PedVariantContext and
            // the start-scene entry share it.
            var sceneContext = new PoolEntryContext();
            sceneContext.Owner = this;
            sceneContext.SceneName = sceneName;
            if (gangRegistry == null) { return null; }
            var player = Game.Player?.Character;
            if (player == null || !player.Exists()) { return null; }
            // ApplyAttributesToPeds sees the candidates before their entries are built.
            var candidates = gangRegistry.FindEventTargets(StringTable.TextSlot338(), player.Position, 6);
            ambientDirector2?.ApplyAttributesToPeds(candidates);
            // ambientPeds is added to and never cleared here, so peds from earlier builds can
            // still be resolved by handle.
            foreach (var candidate in candidates)
                ambientPeds[candidate.Handle] = candidate;
            var entryMenu = new RadialMenuDef(StringTable.TextSlot339() + entryKey, 8).WithTheme(menuTheme);
            int entrySlot = 0;
            foreach (var candidate in candidates)
            {
                var variantContext = new PedVariantContext();
                variantContext.Starter = sceneContext;
                if (entrySlot == 4) { entrySlot++; }
                variantContext.Target = candidate;
                // Uses the second prefix that TryParsePed accepts, followed by the invariant
                // handle.
                var pedEntry = new RadialEntryDef(StringTable.TextSlot284() + variantContext.Target.Handle.ToString(CultureInfo.InvariantCulture), entrySlot) { Label = GetPedLabel(variantContext.Target) };
                pedEntry.WithIcon(leafIcon).WithRuntimeIconProvider(variantContext.GetPrompt);
                entryMenu.AddEntry(pedEntry.OnConfirmed(variantContext.HandleSelection));
                entrySlot++;
            }
            // The start-scene entry uses the key plus a fixed suffix as its id. It runs StartScene
            // on the shared context.
            entryMenu.AddEntry(new RadialEntryDef(entryKey + StringTable.TextSlot340(), 7) { Label = Localize(StringTable.TextSlot341(), StringTable.TextSlot342()) }
                .WithIcon(leafIcon).OnConfirmed(sceneContext.StartScene));
            return new RadialEntryDef(entryKey, slot) { Label = label }.WithIcon(leafIcon).WithSubmenu(entryMenu);
        }
        /// <summary>
        /// Gathers lieutenant actions and fixes their order, then places as many as the computed
        /// slot set allows. Returns null when no action other than the primary entry exists.
        /// </summary>
        private RadialEntryDef BuildLieutenantMenu()
        {
            var subActions = new List<RadialEntryDef>();
            var lieVariants = new Dictionary<string, GangLoadout>(StringComparer.Ordinal);
            // A null result from CreateOperation means the action is left out. Its key and entry
            // are added only when an operation came back.
            var reinforceOp = CreateOperation(LieutenantOperation.Reinforce, false, 3, null, null, Mood.Primary);
            if (reinforceOp != null)
            {
                lieVariants[StringTable.TextSlot343()] = reinforceOp;
                subActions.Add(BuildSubmenuEntry(StringTable.TextSlot343(), StringTable.TextSlot326(), Localize(StringTable.TextSlot344(), StringTable.TextSlot345())));
            }
            var nearOp = CreateDriveByOperation(out string driveByNote);
            if (nearOp != null)
            {
                lieVariants[StringTable.TextSlot346()] = nearOp;
                subActions.Add(BuildSubmenuEntry(StringTable.TextSlot346(), StringTable.TextSlot347(), Localize(StringTable.TextSlot348(), StringTable.TextSlot349())));
            }
            // actionsByKey is replaced with only the operations found in this build, which are the
            // ones RunOperation and ResolveEntryText look up first.
            actionsByKey = lieVariants;
            BuildStrategyEntries(subActions);
            // The primary entry is added after this check, so a menu holding only the primary
            // entry is never built.
            if (subActions.Count == 0) { return null; }
            subActions.Add(BuildPrimaryEntry());
            subActions = PickWeightedReaction(subActions);
            int lieRadius  = ClampSlotCount(subActions.Count);
            var slotPool   = BuildSlotIndices(subActions.Count, lieRadius);
            var lieMenu    = new RadialMenuDef(StringTable.TextSlot350(), lieRadius).WithTheme(menuTheme);
            // When there are more actions than slot indices, the actions at the end of the ordered
            // list are left off the menu. The log records both counts.
            int pickedN = Math.Min(subActions.Count, slotPool.Count);
            // Entries are created at slot 0 by BuildSubmenuEntry and are only placed here through
            // AtSlot.
            for (int i = 0; i < pickedN; i++) { lieMenu.AddEntry(subActions[i].AtSlot(slotPool[i])); }
            DebugUtils.LogState(config, StringTable.TextSlot351(), string.Format(StringTable.TextSlot352(), subActions.Count, pickedN) + string.Format(StringTable.TextSlot353(), lieRadius, string.Join(StringTable.TextSlot153(), slotPool), lieRadius / 2) + StringTable.TextSlot354() + string.Join(StringTable.TextSlot355(), subActions.Take(pickedN).Select(PredicateCache.Instance.GetRadialEntryId)));
            return new RadialEntryDef(StringTable.TextSlot356(), 4) { Label = Localize(StringTable.TextSlot357(), StringTable.TextSlot357()) }.WithIcon(StringTable.TextSlot307()).WithSubmenu(lieMenu);
        }
        /// <summary>
        /// Returns a fixed order with no randomness: primary first, then drive-by, then the rest in
        /// their original order, then reinforce last. For example, [reinforce, near, drive-by,
        /// assault, primary] becomes [primary, drive-by, near, assault, reinforce].
        /// </summary>
        private static List<RadialEntryDef> PickWeightedReaction(List<RadialEntryDef> entries)
        {
            // A copy is taken so that the caller's list is not changed by the removals in
            // ExtractEntry.
            var ordered = new List<RadialEntryDef>(entries);
            var primary = ExtractEntry(ordered, StringTable.TextSlot358());
            var driveBy = ExtractEntry(ordered, StringTable.TextSlot308());
            var reinforce = ExtractEntry(ordered, StringTable.TextSlot343());
            var final = new List<RadialEntryDef>(entries.Count);
            if (primary != null) { final.Add(primary); }
            if (driveBy != null) { final.Add(driveBy); }
            final.AddRange(ordered);
            if (reinforce != null) { final.Add(reinforce); }
            return final;
        }
        /// <summary>
        /// Removes and returns the first entry whose id equals nameKey, or null if none matches.
        /// Only one match is removed.
        /// </summary>
        private static RadialEntryDef ExtractEntry(List<RadialEntryDef> list, string nameKey)
        {
            var finder = new EntryFinder();
            finder.EntryId = nameKey;
            var entry = list.Find(finder.MatchesEntryId);
            if (entry != null) { list.Remove(entry); }
            return entry;
        }
        /// <summary>
        /// Every submenu entry starts at slot 0. Its submenu's handler uses nameKey as its
        /// ActionKey.
        /// </summary>
        private RadialEntryDef BuildSubmenuEntry(string nameKey, string icon, string label)
        {
            return new RadialEntryDef(nameKey, 0) { Label = label }.WithIcon(icon).WithSubmenu(BuildOperationsMenu(nameKey));
        }
        /// <summary>
        /// The primary entry's three variant keys include the two that ApplyConquestProposalScale
        /// treats as doubling and halving.
        /// </summary>
        private RadialEntryDef BuildPrimaryEntry()
        {
            return new RadialEntryDef(StringTable.TextSlot358(), 0) { Label = Localize(StringTable.TextSlot359(), StringTable.TextSlot359()) }.WithIcon(StringTable.TextSlot360()).AddVariant(StringTable.TextSlot361(), Localize(StringTable.TextSlot362(), StringTable.TextSlot363())).AddVariant(StringTable.TextSlot364(), Localize(StringTable.TextSlot365(), StringTable.TextSlot366())).AddVariant(StringTable.TextSlot367(), Localize(StringTable.TextSlot368(), StringTable.TextSlot369())).OnConfirmed(HandleTargetRadialOption);
        }
        /// <summary>
        /// Scales the conquest-proposal scan interval and cooldown from the values first read from
        /// config. Repeated calls therefore replace each other and do not compound.
        /// </summary>
        private void ApplyConquestProposalScale(string value)
        {
            if (config == null) { return; }
            // The base values are captured only once. baseScanIntervalMs holds the scan interval
            // and actionCounter holds the cooldown.
            if (!intervalsCached)
            {
                intervalsCached     = true;
                baseScanIntervalMs  = config.PhoneConquestProposalScanIntervalMs;
                actionCounter       = config.PhoneConquestProposalCooldownMs;
            }
            double msFactor;
            double cdFactor;
            // A null value is treated like an empty string, so it falls through to factor 1.0 and
            // restores the base values.
            string scale = value ?? string.Empty;
            if (scale == StringTable.TextSlot364())
            {
                msFactor = 2.0;
                cdFactor = 2.0;
            }
            else if (scale == StringTable.TextSlot367())
            {
                msFactor = 0.5;
                cdFactor = 0.5;
            }
            else
            {
                msFactor = 1.0;
                cdFactor = 1.0;
            }
            // The interval has a floor of 1000 ms. A 1500 ms base halved gives 750, which is
            // raised to 1000, while a 30000 ms base doubled gives 60000.
            config.PhoneConquestProposalScanIntervalMs = Math.Max(1000, (int)Math.Round(baseScanIntervalMs * msFactor));
            // The cooldown is only kept from going below zero, so halving a 5000 ms base gives
            // 2500.
            config.PhoneConquestProposalCooldownMs     = Math.Max(0, (int)Math.Round(actionCounter      * cdFactor));
            DebugUtils.LogState(config, StringTable.TextSlot370(), StringTable.TextSlot371() + (value ?? StringTable.TextSlot361()) + StringTable.TextSlot51() + string.Format(StringTable.TextSlot372(), config.PhoneConquestProposalScanIntervalMs) + string.Format(StringTable.TextSlot373(), config.PhoneConquestProposalCooldownMs));
        }
        /// <summary>
        /// Adds the player's gang operations and strategy entries to subActions. It also replaces
        /// secondaryOperations and entryHandlers with what it found.
        /// </summary>
        private void BuildStrategyEntries(List<RadialEntryDef> subActions)
        {
            var lieOps = new Dictionary<string, GangLoadout>(StringComparer.Ordinal);
            var lieStrategies = new Dictionary<string, GangAssignment>(StringComparer.Ordinal);
            // With no phoneOperations the gang is None, so no profile is found and selSpecs stays
            // empty.
            var activeGangId = phoneOperations?.GetPlayerGang() ?? GangId.None;
            GangProfile gp = null;
            if (activeGangId != GangId.None && activeGangId != GangId.Civil && config?.GangLoadouts != null && config.GangLoadouts.TryGetValue(activeGangId, out var found))
            {
                gp = found;
            }
            // Only specs under this one strategy key that pass HasStrategy are used for the
            // drive-by, assault and first two strategy checks.
            List<StrategySpec> selSpecs = gp?.Strategies != null && gp.Strategies.TryGetValue(StringTable.TextSlot374(), out var listedSpecs)
                ? listedSpecs.Where(PredicateCache.Instance.HasStrategy).ToList()
                : new List<StrategySpec>();
            bool hasDb = selSpecs.Any(PredicateCache.Instance.HasArrivalTg);
            bool hasAs = selSpecs.Any(PredicateCache.Instance.HasArrivalDgNotFiring);
            var lieDrivebyOp = hasDb ? CreateOperation(LieutenantOperation.DriveBy, false, 4, null, null, Mood.Secondary) : null;
            if (lieDrivebyOp != null) { lieOps[StringTable.TextSlot308()] = lieDrivebyOp; }
            var lieAssaultOp = hasAs ? CreateOperation(LieutenantOperation.Assault, false, 4, null, null, Mood.Secondary) : null;
            if (lieAssaultOp != null) { lieOps[StringTable.TextSlot310()] = lieAssaultOp; }
            // The defensive assault needs both a territory and at least one selected spec.
            var defOp = territory == null || selSpecs.Count == 0
                ? null
                : CreateOperation(LieutenantOperation.Assault, true, 10, null, null, Mood.Secondary);
            if (defOp != null) { lieOps[StringTable.TextSlot316()] = defOp; }
            // Reinforcement with 20 is tried regardless of the gang's specs. It is kept only if
            // CreateOperation returns an operation.
            var reinOp = CreateOperation(LieutenantOperation.Reinforce, false, 20, null, null, Mood.Secondary);
            if (reinOp != null) { lieOps[StringTable.TextSlot375()] = reinOp; }
            RegisterStrategy(lieStrategies, activeGangId, selSpecs, StringTable.TextSlot376(), Strategy.SmallAlt, StringTable.TextSlot377(), PredicateCache.Instance.HasFiring);
            RegisterStrategy(lieStrategies, activeGangId, selSpecs, StringTable.TextSlot378(), Strategy.Medium, StringTable.TextSlot379(), PredicateCache.Instance.HasArrivalDh);
            // The third strategy reads its own key's specs directly, without the HasStrategy
            // filter.
            if (gp?.Strategies != null && gp.Strategies.TryGetValue(StringTable.TextSlot380(), out var extraSpecs))
            {
                RegisterStrategy(lieStrategies, activeGangId, extraSpecs, StringTable.TextSlot380(), Strategy.Small, StringTable.TextSlot381(), PredicateCache.Instance.HasArrivalDi);
            }
            // Entries are appended in a fixed order: drive-by, assault, the three strategies,
            // defense, reinforcement. PickWeightedReaction then moves drive-by to the front.
            if (lieDrivebyOp != null)
            {
                subActions.Add(BuildSubmenuEntry(StringTable.TextSlot308(), StringTable.TextSlot382(), Localize(StringTable.TextSlot309(), StringTable.TextSlot309())));
            }
            if (lieAssaultOp != null)
            {
                subActions.Add(BuildSubmenuEntry(StringTable.TextSlot310(), StringTable.TextSlot383(), Localize(StringTable.TextSlot311(), StringTable.TextSlot312())));
            }
            // A strategy entry appears only if RegisterStrategy found a matching spec for its key.
            if (lieStrategies.TryGetValue(StringTable.TextSlot376(), out _)) { subActions.Add(BuildSubmenuEntry(StringTable.TextSlot376(), StringTable.TextSlot384(), Localize(StringTable.TextSlot385(), StringTable.TextSlot386()))); }
            if (lieStrategies.TryGetValue(StringTable.TextSlot378(), out _)) { subActions.Add(BuildSubmenuEntry(StringTable.TextSlot378(), StringTable.TextSlot387(), Localize(StringTable.TextSlot388(), StringTable.TextSlot389()))); }
            if (lieStrategies.TryGetValue(StringTable.TextSlot380(), out _)) { subActions.Add(BuildSubmenuEntry(StringTable.TextSlot380(), StringTable.TextSlot390(), Localize(StringTable.TextSlot391(), StringTable.TextSlot392()))); }
            if (defOp != null)
            {
                subActions.Add(BuildSubmenuEntry(StringTable.TextSlot316(), StringTable.TextSlot393(), Localize(StringTable.TextSlot317(), StringTable.TextSlot318())));
            }
            if (reinOp != null)
            {
                subActions.Add(BuildSubmenuEntry(StringTable.TextSlot375(), StringTable.TextSlot307(), Localize(StringTable.TextSlot394(), StringTable.TextSlot395())));
            }
            secondaryOperations = lieOps;
            entryHandlers       = lieStrategies;
        }
        /// <summary>
        /// Builds a three-entry submenu at slots 0, 1 and 3. All three entries share one handler
        /// whose ActionKey is prefix, and the entries at slots 1 and 3 stay open after confirm.
        /// </summary>
        private RadialMenuDef BuildOperationsMenu(string prefix = null)
        {
            var handler = new MenuActionHandler();
            handler.ActionKey = prefix;
            handler.Owner = this;
            var lieMenu = new RadialMenuDef(StringTable.TextSlot396(), 4).WithTheme(menuTheme);
            lieMenu.AddEntry(new RadialEntryDef(StringTable.TextSlot397(), 0) { Label = Localize(StringTable.TextSlot398(), StringTable.TextSlot399()) }.WithIcon(StringTable.TextSlot307()).AddVariant(StringTable.TextSlot397(), Localize(StringTable.TextSlot400(), StringTable.TextSlot401())).OnConfirmed(handler.RunActionCallback));
            lieMenu.AddEntry(new RadialEntryDef(StringTable.TextSlot402(), 1) { Label = Localize(StringTable.TextSlot403(), StringTable.TextSlot404()) }.WithIcon(StringTable.TextSlot337()).AddVariant(StringTable.TextSlot402(), Localize(StringTable.TextSlot405(), StringTable.TextSlot406())).OnConfirmed(handler.ExecuteAction).KeepOpenAfterConfirm());
            lieMenu.AddEntry(new RadialEntryDef(StringTable.TextSlot407(), 3) { Label = Localize(StringTable.TextSlot408(), StringTable.TextSlot409()) }.WithIcon(StringTable.TextSlot233()).AddVariant(StringTable.TextSlot407(), Localize(StringTable.TextSlot408(), StringTable.TextSlot409())).OnConfirmed(handler.CancelAction).KeepOpenAfterConfirm());
            return lieMenu;
        }
        /// <summary>
        /// Prepares the prompt text and sets onMenuClosed to the action to run when the menu
        /// closes. The handler is chosen by the first map that holds optionName.
        /// </summary>
        private void RunOperation(string optionName, string checkableLabel)
        {
            var choice = new ChoiceContext();
            choice.Owner      = this;
            choice.ActionName = optionName;
            choice.Label      = checkableLabel ?? string.Empty;
            // The prompt is split into pairs and lineIndex is reset, so GetPromptText starts from
            // the first pair of the new prompt.
            lastPrompt   = ResolveEntryText(choice.ActionName, choice.Label);
            debugLines   = SplitIntoPairs(lastPrompt);
            lineIndex    = 0;
            // onMenuClosed is cleared first. If no branch matches, closing the menu runs nothing.
            onMenuClosed = null;
            // Lookups go in order actionsByKey, entryHandlers, secondaryOperations. A key found in
            // an earlier map hides any same key in a later one.
            if (actionsByKey != null && actionsByKey.TryGetValue(choice.ActionName, out choice.Target))
            {
                onMenuClosed = choice.ApplyToggle;
                return;
            }
            var tokenContext = new SecondChoiceContext();
            tokenContext.Context = choice;
            if (entryHandlers != null && entryHandlers.TryGetValue(tokenContext.Context.ActionName, out tokenContext.Token))
            {
                onMenuClosed = tokenContext.InvokeToken;
                return;
            }
            // Each context wraps the previous one, so the pending and token handlers can reach the
            // original ChoiceContext and its action name.
            var pending = new PendingOperation();
            pending.Outer = tokenContext;
            if (secondaryOperations != null && secondaryOperations.TryGetValue(pending.Outer.Context.ActionName, out pending.Target))
            {
                onMenuClosed = pending.ApplyPending;
                return;
            }
            // The last fallback only applies to the operations entry's key, and it just shows the
            // label.
            if (pending.Outer.Context.ActionName == StringTable.TextSlot304()) { onMenuClosed = pending.Outer.Context.NotifyLabel; }
        }
        /// <summary>
        /// Returns the next stored pair and advances the index with wrap-around. For three pairs,
        /// the call at index 2 returns pair 2 and resets the index to 0.
        /// </summary>
        private string GetPromptText(string fallback)
        {
            if (debugLines == null || debugLines.Count == 0) { return fallback; }
            string line = debugLines[lineIndex];
            lineIndex = (lineIndex + 1) % debugLines.Count;
            // A single pair is returned as is. With more pairs, a hint for the accept control is
            // appended.
            if (debugLines.Count <= 1) { return line; }
            return line + StringTable.TextSlot63() + Localize(ControlButton(Control.FrontendAccept) + StringTable.TextSlot410(), ControlButton(Control.FrontendAccept) + StringTable.TextSlot411());
        }
        /// <summary>
        /// Splits on newlines, drops empty entries, trims each line and groups the lines in twos.
        /// Five lines give three items holding 2, 2 and 1 lines.
        /// </summary>
        private static List<string> SplitIntoPairs(string text)
        {
            var pairs = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) { return pairs; }
            // Lines holding only whitespace are not removed by RemoveEmptyEntries. After Trim they
            // are kept as empty strings.
            string[] lines = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var current = new List<string>();
            foreach (string line in lines)
            {
                if (current.Count == 2)
                {
                    pairs.Add(string.Join(StringTable.TextSlot63(), current));
                    current.Clear();
                }
                current.Add(line.Trim());
            }
            if (current.Count > 0) { pairs.Add(string.Join(StringTable.TextSlot63(), current)); }
            return pairs;
        }
        /// <summary>
        /// Builds the prompt for an option. A loadout from actionsByKey, or failing that from
        /// secondaryOperations, gives the detailed form. A strategy assignment gives the label plus
        /// priority. Anything else gives the plain label.
        /// </summary>
        private string ResolveEntryText(string optionName, string label)
        {
            GangLoadout loadout = null;
            if (actionsByKey == null || !actionsByKey.TryGetValue(optionName, out loadout))
            {
                secondaryOperations?.TryGetValue(optionName, out loadout);
            }
            if (loadout != null)
            {
                // The two lieutenant keys have fixed titles. Every other key uses its entry label.
                string title = optionName == StringTable.TextSlot343()
                    ? Localize(StringTable.TextSlot414(), StringTable.TextSlot415())
                    : optionName == StringTable.TextSlot346()
                        ? Localize(StringTable.TextSlot412(), StringTable.TextSlot413())
                        : GetEntryLabel(optionName, label);
                int vehicleCount = ReinforcementPlanner.CountVehicles(config, loadout.Gang, loadout.ItemCount, loadout.Label, loadout.Tier);
                string vehicleText;
                // A label that parses as a vehicle spec shows the model in upper case. A blank
                // label shows a fallback text, and any other label is shown unchanged.
                if (ReinforcementPlanner.TryParseVehicleSpec(loadout.Label, out string model, out bool _))
                {
                    vehicleText = model.ToUpperInvariant();
                }
                else if (string.IsNullOrWhiteSpace(loadout.Label))
                {
                    vehicleText = Localize(StringTable.TextSlot416(), StringTable.TextSlot417());
                }
                else
                {
                    vehicleText = loadout.Label;
                }
                string kindText = loadout.IsPrimaryKind ? Localize(StringTable.TextSlot420(), StringTable.TextSlot421()) : Localize(StringTable.TextSlot418(), StringTable.TextSlot419());
                return Localize(
                    string.Format(StringTable.TextSlot422(), title, loadout.ItemCount, vehicleCount, vehicleText, GetReinforcementText(loadout.LoadoutId), kindText),
                    string.Format(StringTable.TextSlot423(), title, loadout.ItemCount, vehicleCount, vehicleText, GetReinforcementText(loadout.LoadoutId), kindText));
            }
            // Only reached when no loadout exists for the option. The strategy's Priority, which
            // is the clamped cost, goes into the text.
            if (entryHandlers != null && entryHandlers.TryGetValue(optionName, out var assignment))
            {
                string entryLabel = GetEntryLabel(optionName, label);
                return Localize(entryLabel + StringTable.TextSlot424() + GetReinforcementText(assignment.Priority) + StringTable.TextSlot425(),
                    entryLabel + StringTable.TextSlot426() + GetReinforcementText(assignment.Priority) + StringTable.TextSlot427());
            }
            return GetEntryLabel(optionName, label);
        }
        /// <summary>
        /// Stores an assignment under key for the cheapest spec that passes filter. When no spec
        /// matches, nothing is stored, and the matching menu entry is then not offered.
        /// </summary>
        private static void RegisterStrategy(IDictionary<string, GangAssignment> assignments, GangId gangId, IEnumerable<StrategySpec> specs, string key, Strategy strategy, string label, Func<StrategySpec, bool> filter)
        {
            var filterHolder = new FilterHolder();
            filterHolder.Filter = filter;
            // A null specs sequence counts as empty. OrderBy is stable, so specs with equal cost
            // keep their input order and the first one wins.
            StrategySpec best = (specs ?? Enumerable.Empty<StrategySpec>())
                .Where(filterHolder.Matches)
                .OrderBy(PredicateCache.Instance.GetStrategyCost)
                .FirstOrDefault();
            if (best == null) { return; }
            // An existing assignment under the same key is overwritten.
            assignments[key] = new GangAssignment
            {
                Gang     = gangId,
                Strategy = strategy,
                Label    = label,
                Priority = Math.Max(0, best.Cost)
            };
        }
        /// <summary>
        /// The exit entry is created at slot 0. Its confirm goes to HandleDismissRadialOption.
        /// </summary>
        private RadialEntryDef BuildExitEntry()
        {
            return new RadialEntryDef(StringTable.TextSlot428(), 0) { Label = Localize(StringTable.TextSlot429(), StringTable.TextSlot430()) }.WithIcon(StringTable.TextSlot213()).OnConfirmed(HandleDismissRadialOption);
        }

        /// <summary>The filter RegisterStrategy applies to each spec.</summary>
        private sealed class FilterHolder
        {
            /// <summary>
            /// Set by RegisterStrategy before the query runs. It may be null.
            /// </summary>
            public Func<StrategySpec, bool> Filter;

            /// <summary>Null specs never match; without a filter every other spec does.</summary>
            internal bool Matches(StrategySpec spec)
            {
                return spec != null && (Filter == null || Filter(spec));
            }
        }
    }
}
