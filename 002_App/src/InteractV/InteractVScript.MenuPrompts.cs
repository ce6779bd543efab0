/*
 * Builds the radial-menu prompts for the script: a weapon menu per ped, localized titles and entry
 * labels, and help text that shows control glyphs. HandleMenuResult is the main path. It updates
 * the focused ped, passes any registered operation to RunOperation, and then shows the entry's
 * label through ShowPrompt, which keeps the last prompt in currentFactionKey so the same text is
 * not shown twice. A null result either returns to the open menu's title or clears all per-menu
 * state. Targeting is a separate mode: BeginTargeting sets isSceneActive, UpdateTargeting must run
 * on each frame while it is set, and StopTargeting ends it. Gang loadouts, player scenarios and
 * the delayed greeting use the same help-text and Localize helpers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using App.PhoneSettings;
using App.Reporting;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;
using GangId = InteractV.Enums.GangId;
using Config = InteractV.Configuration.Config;
using PhoneCrewProfile = InteractV.Configuration.PhoneCrewProfile;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Adds one variant per weapon slot of the ped. If weaponTracker is null or returns no
        /// slots, the entry has no variants. The id of each variant is the weapon hash written as
        /// text, and GiveWeapon parses it back.
        /// </summary>
        private RadialMenuUI.RadialEntryDef BuildPedMenu(Ped ped)
        {
            var pedMenu = new RadialMenuUI.RadialEntryDef(StringTable.Eh(), 0)
            {
                Label = Localize(StringTable.Eg(), StringTable.EH())
            }.WithIcon(StringTable.EI());

            var weaponSlots = weaponTracker?.GetWeaponSlots(ped);
            if (weaponSlots != null)
                foreach (var slot in weaponSlots)
                {
                    // The hash is written as an unsigned decimal in the invariant culture, so it
                    // matches the uint.TryParse with InvariantCulture in GiveWeapon.
                    pedMenu.AddVariant(((uint)slot.GetWeapon()).ToString(CultureInfo.InvariantCulture), LabelFor(slot.GetKind()));
                }

            // The callback captures this ped, so confirming a variant always gives the weapon to
            // the ped the menu was built for.
            return pedMenu.OnConfirmed(r => GiveWeapon(ped, r.VariantId));
        }

        private string LabelFor(Pose pose)
        {
            // Zone0 and Zone0Alt get separate labels. Any Pose not listed here, including later
            // values, gets the default label.
            switch (pose)
            {
                case Pose.Zone0:
                    return Localize(StringTable.Ei(), StringTable.EJ());
                case Pose.Zone0Alt:
                    return Localize(StringTable.Ej(), StringTable.EK());
                case Pose.Zone1:
                    return Localize(StringTable.Ek(), StringTable.EL());
                default:
                    return Localize(StringTable.El(), StringTable.EM());
            }
        }

        private void GiveWeapon(Ped ped, string weaponHashText)
        {
            // Text that is not numeric or falls outside the uint range returns silently, with no
            // notice and no log.
            if (!uint.TryParse(weaponHashText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var weaponHashValue))
                return;

            // A null weaponTracker becomes false through ?? and follows the failure path below.
            if (weaponTracker?.TryGiveWeapon(ped, (WeaponHash)weaponHashValue) ?? false)
            {
                DebugUtils.Log(config, string.Format(StringTable.Em(), weaponHashValue));
                return;
            }

            // On failure, the player sees a ticker notice and the log records the hash that could
            // not be given.
            Notification.PostTicker(Localize(StringTable.EN(), StringTable.En()), false, true);
            DebugUtils.Log(config, string.Format(StringTable.EO(), weaponHashValue));
        }

        private void HandleMenuResult(RadialMenuUI.RadialMenuResult? result)
        {
            // A null result means nothing was chosen. What follows depends on whether the radial
            // menu is still open.
            if (!result.HasValue)
            {
                ClearFocus();

                // If no manager exists or the menu has closed, all per-menu state is cleared:
                // tracked peds, ambush and ambient lists, and the stored entry texts that
                // GetEntryLabel reads.
                if (radialMenuManager == null || !radialMenuManager.IsMenuOpen())
                {
                    ambientDirector2?.ClearTrackedPeds();
                    trackedPeds.Clear();
                    ambushPeds.Clear();
                    ambientPeds.Clear();
                    localizedStrings.Clear();
                    // Resetting the cached prompt lets ShowPrompt show the next prompt even if its
                    // text matches the last one.
                    currentFactionKey = null;
                    // Prompts from ShowPrompt use duration -1 and stay on screen, so they must be
                    // cleared here.
                    Function.Call(Hash.CLEAR_ALL_HELP_MESSAGES);
                    return;
                }

                // The menu is still open, for example after backing out of a submenu, so the title
                // of currentLocation is shown again with the back hint.
                ShowPrompt(string.Concat(GetMenuLabel(currentLocation), StringTable.TextSlot63(), BuildBackHint()));
                return;
            }

            var value = result.Value;
            // Focus follows the chosen entry. An entry id that parses to a ped focuses it, and any
            // other entry clears the focus.
            if (TryParsePed(value.EntryId, out var focusedPed))
                SetFocusedPed(focusedPed);
            else
                ClearFocus();

            // This entry id passes its variant to the crowd-hover handler. Entries from the menu
            // with id TextSlot156 restore currentPed from lastTargetPed instead.
            if (value.EntryId == StringTable.TextSlot158())
                OnCrowdPedHovered(value.VariantId);
            else if (value.MenuId == StringTable.TextSlot156())
                currentPed = lastTargetPed;

            // An entry counts as an operation if any of the three registries holds its id. A null
            // registry counts as not holding it.
            var isOperation = (actionsByKey?.ContainsKey(value.EntryId) ?? false)
                || (secondaryOperations?.ContainsKey(value.EntryId) ?? false)
                || (entryHandlers?.ContainsKey(value.EntryId) ?? false);
            // The operation runs first, and its label is shown afterwards. TextSlot304 is
            // dispatched even when it is not registered.
            if (isOperation || value.EntryId == StringTable.TextSlot304())
                RunOperation(value.EntryId, value.VariantId);

            var message = GetEntryLabel(value.EntryId, value.VariantId);
            // A blank label leaves the current prompt as it is.
            if (string.IsNullOrWhiteSpace(message))
                return;

            ShowPrompt(string.Concat(message, StringTable.TextSlot63(), BuildHelpText()));
        }

        /// <summary>
        /// currentLocation is stored here so that a later null result in HandleMenuResult can show
        /// this menu's title again.
        /// </summary>
        private void OpenMenu(RadialMenuUI.RadialMenuDef definition)
        {
            if (definition == null)
                return;

            currentLocation = definition.Id;
            var title = GetMenuLabel(definition.Id);
            ShowPrompt(title + StringTable.TextSlot63() + BuildBackHint());
        }

        private void ShowPrompt(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            // Compares with ordinal rules against the last shown prompt. Since prompts stay up
            // indefinitely, showing the same text again is skipped. Blank text is ignored and does
            // not reset the cache.
            if (string.Equals(message, currentFactionKey, StringComparison.Ordinal))
                return;

            currentFactionKey = message;
            DisplayHelpText(message, -1, false);
        }

        /// <summary>
        /// Shows text as help at the top left. A duration of -1 keeps it up until it is replaced
        /// or cleared; any other duration is in milliseconds. beep plays the help sound.
        /// </summary>
        private void DisplayHelpText(string text, int duration, bool beep)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;

            // The text is added as a single substring component of a fixed help format, so the
            // message is passed in as given.
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP, StringTable.TextSlot117());
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_HELP, 0, false, beep, duration);
        }

        /// <summary>
        /// A one-off notice as help text: it stays 4000 ms and beeps.
        /// </summary>
        private void ShowHelpText(string text)
        {
            DisplayHelpText(text, 4000, true);
        }

        /// <summary>Same as ShowHelpText.</summary>
        private void ShowNotice(string text)
        {
            ShowHelpText(text);
        }

        /// <summary>
        /// Records when the greeting was shown. The starting recruits are offered 3500 ms after
        /// this time.
        /// </summary>
        private void RecordGreetingTime(int now)
        {
            lastGreetingTime = now;
        }

        private string BuildHelpText()
        {
            // Forms the accept glyph, its text, then the cancel glyph and its text. BuildBackHint
            // ends with the same cancel part.
            return ControlButton(Control.FrontendAccept) + StringTable.Eo() + ControlButton(Control.FrontendCancel) + StringTable.EP();
        }

        private string BuildBackHint()
        {
            return ControlButton(Control.FrontendCancel) + StringTable.EP();
        }

        private static string ControlButton(Control control)
        {
            string label;
            // Only these six controls have glyphs. Any other control returns an empty string with
            // no wrapping, so a hint built from it shows only its literal text.
            switch (control)
            {
                case Control.SelectWeapon:
                    label = StringTable.Ep();
                    break;
                case Control.FrontendAccept:
                    label = StringTable.EQ();
                    break;
                case Control.FrontendCancel:
                    label = StringTable.Eq();
                    break;
                case Control.VehicleAim:
                    label = StringTable.ER();
                    break;
                case Control.PhoneLeft:
                    label = StringTable.Er();
                    break;
                case Control.PhoneRight:
                    label = StringTable.ES();
                    break;
                default:
                    return string.Empty;
            }

            // Each glyph label is wrapped between the same fixed prefix and suffix strings.
            return StringTable.Es() + label + StringTable.ET();
        }

        private string GetMenuLabel(string menuId)
        {
            // A null id is treated as empty, so it matches none of the ids below and gets the
            // generic label.
            var id = menuId ?? string.Empty;
            if (id == StringTable.TextSlot126())
                return Localize(StringTable.EV(), StringTable.Ev());
            if (id == StringTable.TextSlot217())
                return Localize(StringTable.EW(), StringTable.Ew());
            if (id == StringTable.Et())
                return Localize(StringTable.EX(), StringTable.Ex());
            if (id == StringTable.TextSlot156())
            {
                // Only this menu can have a caller-set title. A blank customLabel falls back to
                // the localized default.
                if (!string.IsNullOrWhiteSpace(customLabel))
                    return customLabel;
                return Localize(StringTable.EY(), StringTable.Ey());
            }
            if (id == StringTable.TextSlot271())
                return Localize(StringTable.EZ(), StringTable.Ez());
            if (id == StringTable.TextSlot350())
                return Localize(StringTable.eA(), StringTable.ea());
            if (id == StringTable.TextSlot322())
                return Localize(StringTable.eB(), StringTable.eb());
            // Two menu ids share one title.
            if (id == StringTable.EU() || id == StringTable.Eu())
                return Localize(StringTable.eC(), StringTable.ec());
            if (id == StringTable.dQ())
                return Localize(StringTable.eD(), StringTable.ed());
            if (id == StringTable.TextSlot319())
                return Localize(StringTable.eE(), StringTable.ee());

            // Unknown menus get the same generic text that GetEntryLabel uses for unknown
            // non-blank entries.
            return Localize(StringTable.eF(), StringTable.ef());
        }

        private string GetEntryLabel(string entryId, string variantId)
        {
            // The checks run in a fixed order: fixed ids, then stored per-entry texts, a suffix
            // rule, entry-plus-variant keys, entry-only ids, prefix rules, and finally a generic
            // fallback. The first match wins, so moving a check can change which label an entry
            // gets.
            if (entryId == StringTable.dT())
                return Localize(StringTable.eG(), StringTable.eg());
            if (entryId == StringTable.EG())
                return Localize(StringTable.eH(), StringTable.eh());
            if (entryId == StringTable.Eh())
                return Localize(StringTable.eI(), StringTable.ei());
            if (entryId == StringTable.TextSlot356())
                return Localize(StringTable.eJ(), StringTable.ej());
            if (entryId == StringTable.TextSlot335())
                return Localize(StringTable.eK(), StringTable.ek());
            if (entryId == StringTable.TextSlot327())
                return Localize(StringTable.eL(), StringTable.el());
            if (entryId == StringTable.TextSlot331())
                return Localize(StringTable.eM(), StringTable.em());
            if (entryId == StringTable.eN())
                return Localize(StringTable.en(), StringTable.eO());
            if (entryId == StringTable.eo())
                return Localize(StringTable.eP(), StringTable.ep());
            if (entryId == StringTable.eQ())
                return Localize(StringTable.eq(), StringTable.eR());
            if (entryId == StringTable.er())
            {
                // The text for this entry depends on whether DiscordReporter is enabled when the
                // label is built.
                if (!DiscordReporter.IsEnabled)
                    return Localize(StringTable.eS(), StringTable.es());
                return Localize(StringTable.eT(), StringTable.et());
            }
            if (entryId == StringTable.eU())
                return Localize(StringTable.eu(), StringTable.eV());
            if (entryId == StringTable.ev())
                return Localize(StringTable.eW(), StringTable.ew());

            string actionMessage;
            // Texts stored in localizedStrings are checked only after the fixed ids above, so a
            // fixed id always keeps its built-in label. The dictionary is emptied when the menu
            // closes.
            if (!string.IsNullOrWhiteSpace(entryId) && localizedStrings.TryGetValue(entryId, out actionMessage))
                return actionMessage;
            if (entryId == StringTable.TextSlot158())
                return Localize(StringTable.eX(), StringTable.ex());
            if (entryId == StringTable.TextSlot162())
                return Localize(StringTable.eY(), StringTable.ey());

            var entryKey = entryId ?? string.Empty;
            // Any entry whose id ends with this suffix shares one label, whatever its variant.
            if (entryKey.EndsWith(StringTable.TextSlot340(), StringComparison.Ordinal))
                return Localize(StringTable.eZ(), StringTable.ez());

            // The key is the entry id, a separator and the variant id. For entry "a" and variant
            // "b" it is "a" + separator + "b". A null variant leaves the entry id followed by the
            // separator only.
            var variantKey = entryKey + StringTable.FA() + (variantId ?? string.Empty);
            if (variantKey == StringTable.Fa())
                return Localize(StringTable.Fk(), StringTable.FL());
            if (variantKey == StringTable.FC())
                return Localize(StringTable.Fl(), StringTable.FM());
            if (variantKey == StringTable.FD())
                return Localize(StringTable.Fm(), StringTable.FN());
            if (variantKey == StringTable.FB())
                return Localize(StringTable.Fn(), StringTable.FO());
            if (variantKey == StringTable.Fd())
                return Localize(StringTable.Fo(), StringTable.FP());
            if (variantKey == StringTable.Fb())
                return Localize(StringTable.Fp(), StringTable.FQ());
            if (variantKey == StringTable.Fe())
                return Localize(StringTable.Fq(), StringTable.FR());
            if (variantKey == StringTable.Ff())
                return Localize(StringTable.Fr(), StringTable.FS());
            if (variantKey == StringTable.FG())
                return Localize(StringTable.Fs(), StringTable.FT());
            if (variantKey == StringTable.FH())
                return Localize(StringTable.Ft(), StringTable.FU());
            if (variantKey == StringTable.FF())
                return Localize(StringTable.Fu(), StringTable.FV());
            if (variantKey == StringTable.Fh())
                return Localize(StringTable.Fv(), StringTable.FW());
            if (variantKey == StringTable.Fg())
                return Localize(StringTable.Fw(), StringTable.FX());
            if (variantKey == StringTable.FE())
                return Localize(StringTable.Fx(), StringTable.FY());
            if (variantKey == StringTable.Fi())
                return Localize(StringTable.Fy(), StringTable.FZ());
            if (variantKey == StringTable.Fc())
                return Localize(StringTable.Fz(), StringTable.fA());
            if (variantKey == StringTable.FJ())
                return Localize(StringTable.fa(), StringTable.fB());
            if (variantKey == StringTable.Fj())
                return Localize(StringTable.fb(), StringTable.fC());
            if (variantKey == StringTable.FK())
                return Localize(StringTable.fc(), StringTable.fD());
            if (variantKey == StringTable.FI())
                return Localize(StringTable.fd(), StringTable.fE());

            // Entry-only matches come after the composite keys, so a specific variant label takes
            // precedence over its entry's general label.
            if (entryKey == StringTable.TextSlot230())
                return Localize(StringTable.fe(), StringTable.fF());
            if (entryKey == StringTable.TextSlot218())
                return Localize(StringTable.ff(), StringTable.fG());
            if (entryKey == StringTable.TextSlot221())
                return Localize(StringTable.fg(), StringTable.fH());
            if (entryKey == StringTable.TextSlot224())
                return Localize(StringTable.fh(), StringTable.fI());
            if (entryKey == StringTable.TextSlot227())
                return Localize(StringTable.fi(), StringTable.fJ());
            if (entryKey == StringTable.TextSlot343())
                return Localize(StringTable.fj(), StringTable.fK());
            if (entryKey == StringTable.TextSlot323())
                return Localize(StringTable.fk(), StringTable.fL());
            if (entryKey == StringTable.TextSlot346())
                return Localize(StringTable.fl(), StringTable.fM());
            if (entryKey == StringTable.TextSlot308())
                return Localize(StringTable.fm(), StringTable.fN());
            if (entryKey == StringTable.TextSlot310())
                return Localize(StringTable.fn(), StringTable.fO());
            if (entryKey == StringTable.dG())
                return Localize(StringTable.fo(), StringTable.fP());
            if (entryKey == StringTable.dH())
                return Localize(StringTable.fp(), StringTable.fQ());
            if (entryKey == StringTable.dI())
                return Localize(StringTable.fq(), StringTable.fR());
            // This entry reuses the English text of the FI variant label, paired with its own
            // second text.
            if (entryKey == StringTable.TextSlot316())
                return Localize(StringTable.fd(), StringTable.fr());
            if (entryKey == StringTable.df())
                return Localize(StringTable.fS(), StringTable.fs());
            if (entryKey == StringTable.TextSlot358())
                return Localize(StringTable.fT(), StringTable.ft());

            if (entryId == StringTable.TextSlot277())
                return Localize(StringTable.fU(), StringTable.fu());
            if (entryId == StringTable.TextSlot286())
                return Localize(StringTable.fV(), StringTable.fv());
            if (entryId == StringTable.TextSlot273())
                return Localize(StringTable.fW(), StringTable.fw());
            // Prefix rules come after the exact ids above, so an exact id keeps its own label even
            // when it also starts with one of these prefixes.
            if (entryKey.StartsWith(StringTable.TextSlot272(), StringComparison.Ordinal))
                return Localize(StringTable.fX(), StringTable.fx());
            if (entryKey.StartsWith(StringTable.TextSlot284(), StringComparison.Ordinal))
                return Localize(StringTable.fY(), StringTable.fy());
            if (entryId == StringTable.TextSlot168())
                return Localize(StringTable.fZ(), StringTable.fz());

            // Any other non-blank id gets the generic label. Only a blank id returns empty, which
            // makes HandleMenuResult show nothing.
            if (!string.IsNullOrWhiteSpace(entryId))
                return Localize(StringTable.eF(), StringTable.ef());

            return string.Empty;
        }

        private GangLoadout CreateDriveByOperation(out string vehicleLabel)
        {
            // A default vehicle label is set before any return, so the out value always holds text
            // even when null is returned.
            vehicleLabel = Localize(StringTable.GA(), StringTable.Ga());
            var gang = phoneOperations?.GetPlayerGang() ?? GangId.None;
            if (gang == GangId.None || gang == GangId.Civil)
                return null;

            GangProfile profile = config?.GangLoadouts != null && config.GangLoadouts.TryGetValue(gang, out var found) ? found : null;
            // DriveByPickupVehicles is used when it has entries. Otherwise the gang's general
            // Vehicles list is used, and a missing profile gives an empty candidate list.
            IEnumerable<string> candidates = profile?.DriveByPickupVehicles != null && profile.DriveByPickupVehicles.Count > 0
                ? profile.DriveByPickupVehicles
                : profile?.Vehicles;

            // Blank names are dropped, duplicates are removed case-insensitively, names are
            // trimmed, and only names that pass HasMultipleMatches remain.
            var vehicles = (candidates ?? Enumerable.Empty<string>())
                .Where(PredicateCache.Instance.IsNotBlank)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(PredicateCache.Instance.TrimInput)
                .Where(PredicateCache.Instance.HasMultipleMatches)
                .ToList();

            // With no usable model, this falls back to a ride-along with 3 members, no spawn key
            // and one vehicle.
            if (vehicles.Count == 0)
                return CreateOperation(LieutenantOperation.RideAlong, false, 3, null, 1, Mood.Secondary);

            var model = vehicles[random.Next(vehicles.Count)];
            vehicleLabel = model.ToUpperInvariant();
            // The member limit from config is raised to at least 1, then capped at the model's
            // seats minus one. For example, a limit of 6 with a 4-seat model gives min(6, 3) = 3.
            // A limit of 0 gives 1. A 1-seat model gives 0.
            var memberCount = Math.Min(Math.Max(1, config.PhoneOpReinforceMaxMan), ReinforcementPlanner.GetModelSeats(model) - 1);
            // Exactly one model spawns through the spawn key, so the extra vehicle count is given
            // as 0.
            return CreateOperation(LieutenantOperation.RideAlong, false, memberCount, ReinforcementPlanner.FormatSpawnKey(model, true), 0, Mood.Secondary);
        }

        private GangLoadout CreateOperation(LieutenantOperation operation, bool isSpecial, int memberCount, string spawnKey = null, int? vehicleCount = null, Mood mood = Mood.Secondary)
        {
            var gang = phoneOperations?.GetPlayerGang() ?? GangId.None;
            // No loadout is made when the player has no gang or is civil. Callers receive null.
            if (gang == GangId.None || gang == GangId.Civil)
                return null;

            // An explicit count is used as given. Otherwise the default operation gets 0, and any
            // other operation gets one vehicle per four members, rounded up, with a minimum of 1.
            // For example, 9 members gives ceil(2.25) = 3, and 0 members gives 1.
            var vehicles = vehicleCount.HasValue
                ? vehicleCount.GetValueOrDefault()
                : operation == default(LieutenantOperation) ? 0 : Math.Max(1, (int)Math.Ceiling(memberCount / 4d));
            // Special operations share one crew profile key. Other operations use their enum name
            // in lower case. A missing profile falls back to a new PhoneCrewProfile with default
            // settings.
            var profileKey = isSpecial ? StringTable.TextSlot316() : operation.ToString().ToLowerInvariant();
            var crew = config.PhoneCrewProfileFor(profileKey) ?? new PhoneCrewProfile();
            return GangLoadout.Create(config, gang, memberCount, spawnKey, vehicles, crew.Accuracy, crew.Armor, crew.Movement, mood);
        }

        private void BeginTargeting()
        {
            var player = Game.Player?.Character;
            // Targeting does not start if the player is missing, dead or in a vehicle.
            if (player == null || !player.Exists() || player.IsDead || player.IsInVehicle())
                return;

            isSceneActive = true;
            // An initial raycast sets hasTarget and anchorPosition before the first update.
            hasTarget = RaycastFromCamera(player, out anchorPosition);
            DisplayHelpText(Localize(StringTable.GB(), StringTable.Gb()), -1, false);
            DebugUtils.Log(config, StringTable.GC());
        }

        private void UpdateTargeting()
        {
            var player = Game.Player?.Character;
            // Targeting stops as soon as the player can no longer act on foot, including when
            // player control is taken away.
            if (player == null || !player.Exists() || player.IsDead || player.IsInVehicle() || !Game.Player.CanControlCharacter)
            {
                StopTargeting(false);
                return;
            }

            // These disables last only for the current frame, so this method must run on each
            // frame that targeting is active.
            Game.DisableControlThisFrame(Control.Attack);
            Game.DisableControlThisFrame(Control.Attack2);
            Game.DisableControlThisFrame(Control.SelectWeapon);

            hasTarget = RaycastFromCamera(player, out anchorPosition);
            if (hasTarget)
            {
                // The marker is drawn 0.05 units above the hit point and only while the ray hits
                // something.
                World.DrawMarker(MarkerType.VerticalCylinder, anchorPosition + new Vector3(0f, 0f, 0.05f), Vector3.Zero, Vector3.Zero, new Vector3(1.4f, 1.4f, 0.35f), Color.FromArgb(190, 225, 230, 232));
            }

            // Cancel is checked before confirm, so if both are pressed in the same frame,
            // targeting is cancelled.
            if (Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, (int)Control.FrontendCancel))
            {
                StopTargeting(false);
                return;
            }

            // Attack is disabled above, so its press must be read through the disabled-control
            // query.
            if (hasTarget && Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, (int)Control.Attack))
            {
                // The follower line is formed at the last hit point, after targeting has ended and
                // the help text has been cleared.
                var targetPosition = anchorPosition;
                StopTargeting(true);
                ambientDirector2?.FormFollowerLine(targetPosition);
            }
        }

        private static bool RaycastFromCamera(Ped player, out Vector3 position)
        {
            // Casts a 200-unit ray along the camera direction and ignores the player. On a miss it
            // returns false and sets position to Vector3.Zero.
            var origin = GameplayCamera.Position;
            var end = origin + (GameplayCamera.Direction * 200f);
            var result = World.Raycast(origin, end, IntersectFlags.Everything, player);
            position = result.DidHit ? result.HitPosition : Vector3.Zero;
            return result.DidHit;
        }

        private void StopTargeting(bool confirmed)
        {
            // The guard means a second call does nothing, so the help text is cleared and the log
            // written only once per session.
            if (!isSceneActive)
                return;

            isSceneActive = false;
            hasTarget = false;
            // This clears every help message on screen, including prompts from ShowPrompt.
            Function.Call(Hash.CLEAR_ALL_HELP_MESSAGES);
            DebugUtils.Log(config, string.Format(StringTable.Gc(), confirmed));
        }

        private void RunOperation(LieutenantOperation operation, bool isSpecial, GangLoadout loadout)
        {
            var controller = phoneOperations;
            // The operation request is dropped if no phone operations controller exists.
            if (controller == null)
                return;

            controller.RequestOperationCall(operation, isSpecial, loadout);
        }

        private string GetReinforcementText(int cost)
        {
            // A fixed text is returned when the faction economy is off or the cost is zero or
            // less. Otherwise the formatted cost is returned, for example 250 becomes the prefix
            // followed by 250.
            if (!(phoneOperations?.IsFactionEconomyEnabled ?? false) || cost <= 0)
                return Localize(StringTable.GD(), StringTable.Gd());

            return FormatCountdown(cost);
        }

        private void PlayAnimation(string scenario)
        {
            var player = Game.Player?.Character;
            // The scenario is refused with a ticker notice while the player is in a vehicle, in
            // combat, in melee or shooting.
            if (player == null || !player.Exists() || player.IsDead || player.IsInVehicle() || player.IsInCombat || player.IsInMeleeCombat || player.IsShooting)
            {
                Notification.PostTicker(Localize(StringTable.GE(), StringTable.Ge()), false, true);
                return;
            }

            // Starts the named scenario in place, marks the animation as active and no longer
            // pending, then tells the ambient director about it.
            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, player.Handle, scenario, 0, true);
            animationActive = true;
            animationPending = false;
            ambientDirector2?.TriggerPedEvent(scenario);
            DebugUtils.Log(config, StringTable.GF() + scenario);
        }

        private void CancelAnimation()
        {
            var player = Game.Player?.Character;
            if (player == null || !player.Exists())
                return;

            // This clears all of the player's tasks, not only the scenario, and also resets the
            // ambient director's escape states.
            Function.Call(Hash.CLEAR_PED_TASKS, player.Handle);
            ambientDirector2?.ResetEscapeStates();
            animationActive = false;
            animationPending = false;
            DebugUtils.Log(config, StringTable.Gf());
        }

        private void ToggleRadialMenu(bool enabled)
        {
            ambientDirector2?.SetCommandHudVisible(enabled);
            // Each toggle gives a beeping notice that lasts 4000 ms.
            ShowNotice(enabled ? Localize(StringTable.GH(), StringTable.Gh()) : Localize(StringTable.GG(), StringTable.Gg()));
        }

        private void TryGreeting()
        {
            // Once greetingPending is set, this returns at once. Nothing here clears it again.
            if (greetingPending || !isInitialized || config == null || controlBindings == null)
                return;

            var now = Game.GameTime;
            // The greeting needs at least 8000 ms since lastGreetingTime, and the game time must
            // have reached conquestStage. For example, with lastGreetingTime at 0, a time of 7000
            // is skipped and a time of 9000 passes this check.
            if (now - lastGreetingTime < 8000 || now < conquestStage)
                return;

            greetingPending = true;
            // The notice text joins the primary and secondary control labels with fixed text, and
            // the configured language chooses between the two versions.
            ShowNotice(LocalizationUtils.Pick(
                controlBindings.GetPrimaryLabel() + StringTable.GI() + controlBindings.GetSecondaryLabel() + StringTable.Gi(),
                controlBindings.GetPrimaryLabel() + StringTable.GJ() + controlBindings.GetSecondaryLabel() + StringTable.Gj(),
                config.Language));
            RecordGreetingTime(now);
        }

        private RadialMenuUI.RadialEntryDef CreateEntry(string id, int order, string label, string icon)
        {
            // The context holds this script and the entry id. Its OnMenuSelected handler is the
            // entry's confirmation callback.
            var context = new EntryContext();
            context.Owner = this;
            context.Label = id;
            return CreateEntryWithAction(context.Label, order, label, icon, context.OnMenuSelected);
        }

        private static RadialMenuUI.RadialEntryDef CreateEntryWithAction(string id, int order, string label, string icon, Action<RadialMenuUI.RadialMenuResult> onConfirmed)
        {
            // Combines the id, order, label, icon and callback into a single entry definition.
            return new RadialMenuUI.RadialEntryDef(id, order) { Label = label }.WithIcon(icon).OnConfirmed(onConfirmed);
        }

        private string Localize(string english, string other)
        {
            // The first argument is the English text and the second the other language. Choosing
            // between them is left to LocalizationUtils.Pick with the configured language, which
            // is null when config is null.
            return LocalizationUtils.Pick(english, other, config?.Language);
        }

        private static string FormatCountdown(int value)
        {
            // Negative values are shown as 0. The number is formatted with a fixed format string
            // in the invariant culture, after a fixed prefix.
            return StringTable.GK() + Math.Max(0, value).ToString(StringTable.Gk(), CultureInfo.InvariantCulture);
        }
    }
}
