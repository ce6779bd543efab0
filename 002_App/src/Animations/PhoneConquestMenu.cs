/*
 * Builds and runs LemonUI menus for a phone-driven crew-operation UI. There is a main menu for
 * ordinary calls, a conquest menu opened with callbacks, and an approval menu for pending
 * faction-economy requests. Choices for each operation (crew size, accuracy, armor, movement,
 * intensity, vehicle, payer) live in dictionaries keyed by operation kind, so they survive each
 * rebuild of a section. Each change produces a new GangLoadout and refreshes the cost, cooldown
 * and payer text in both sections. Initialize must run before any Open call, and Tick must run
 * every frame to process input and to open or leave menus as the phone and the approval flow
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using LemonUI;
using LemonUI.Menus;
using InteractV.Configuration;
using InteractV.Features.Economy;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Economy;
using InteractV.UI;
using ActionDispatch;
using App.PhoneSettings;
using App.Reporting;
using Localization;
using Support;

namespace Animations
{
    /// <summary>
    /// Holds the phone's native operation menus and hands the chosen requests to the operation controller.
    /// </summary>
    internal sealed class PhoneConquestMenu
    {
        /// <summary>
        /// Read for crew limits, language, gang vehicle profiles and the ask-before setting;
        /// several methods dereference it without a null check.
        /// </summary>
        private readonly Config settings;
        private readonly PhoneOperationController controller;
        /// <summary>
        /// Created in Initialize and holding all three menus, so the single Process call in Tick
        /// draws and handles input for every one of them.
        /// </summary>
        private ObjectPool pool;
        private NativeMenu mainMenu;
        private NativeMenu conquestMenu;
        /// <summary>
        /// Each section pairs a menu with the items BuildSection last created for it;
        /// RefreshSections updates both sections after any change.
        /// </summary>
        private MenuSection mainSection;
        private MenuSection conquestSection;
        /// <summary>
        /// Shared by the Conquest kind in both sections; UsesVehicle reads it only for Conquest,
        /// and the checkbox handler and ApplyPreset write it.
        /// </summary>
        private bool conquestUsesVehicle;
        /// <summary>
        /// Localized once in Initialize. GetPayer compares list selections to this exact string, so
        /// the payer lists must be built from these fields.
        /// </summary>
        private string factionPayerLabel;
        private string playerPayerLabel;
        private string defaultVehicleLabel;
        private NativeMenu approvalMenu;
        private NativeItem approvalDetails;
        private NativeListItem<string> approvalPayerSelector;
        /// <summary>
        /// True from OpenConquest until ResolveConquest, CloseConquest or Close. It changes what
        /// Tick opens, how Dispatch routes actions, whether payer items are enabled and which menu
        /// ReturnToMenu shows.
        /// </summary>
        private bool conquestMode;
        private Action<ConquestMethod, GangLoadout> conquestHandler;
        private Action cancelHandler;
        /// <summary>
        /// The clock is game time in milliseconds, and messages from the phone go to the on-screen
        /// notification helper.
        /// </summary>
        private readonly PhoneController phone;
        /// <summary>
        /// A missing key means "not chosen yet". GetSelection then falls back to GetDefaultCrew or
        /// the configured crew profile for that kind.
        /// </summary>
        private readonly Dictionary<OperationKind, int> crewSizes = new Dictionary<OperationKind, int>();
        private readonly Dictionary<OperationKind, bool> accuracySelections = new Dictionary<OperationKind, bool>();
        private readonly Dictionary<OperationKind, bool> armorSelections = new Dictionary<OperationKind, bool>();
        private readonly Dictionary<OperationKind, int> movementSelections = new Dictionary<OperationKind, int>();
        private readonly Dictionary<OperationKind, Mood> intensitySelections = new Dictionary<OperationKind, Mood>();
        /// <summary>
        /// Cleared on each OpenMenu and OpenConquest. BuildSection or ApplyPreset refills it, and
        /// Dispatch does nothing for a kind without an entry here.
        /// </summary>
        private readonly Dictionary<OperationKind, GangLoadout> loadouts = new Dictionary<OperationKind, GangLoadout>();
        private readonly Dictionary<OperationKind, bool> playerPaysSelections = new Dictionary<OperationKind, bool>();
        private readonly Dictionary<OperationKind, string> vehicleSelections = new Dictionary<OperationKind, string>();
        /// <summary>
        /// Maps a displayed list label to the spawn key that is stored in vehicleSelections. Both
        /// maps are cleared and rebuilt whenever their choice list is rebuilt.
        /// </summary>
        private readonly Dictionary<string, string> rideAlongVehicleNames = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> modelVehicleNames = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Starts true so that CloseConquest and ResolveConquest do nothing until OpenConquest arms
        /// them.
        /// </summary>
        private bool conquestResolved = true;

        public PhoneConquestMenu(Config settings, PhoneOperationController controller)
        {
            // The phone controller is given a clock and a message sink instead of calling the game
            // itself.
            phone = new PhoneController(() => Game.GameTime, (message, duration) => NotificationHelper.ShowMessage(message, duration));
            this.settings = settings;
            this.controller = controller;
        }

        public bool IsMainMenuVisible()
        {
            return mainMenu != null && mainMenu.Visible;
        }

        /// <summary>
        /// Counts the phone screen as a visible menu, so callers that block other input also block
        /// it while the phone is shown.
        /// </summary>
        public bool IsAnyMenuVisible()
        {
            if (phone.IsActive())
            {
                return true;
            }
            if (mainMenu != null && mainMenu.Visible)
            {
                return true;
            }
            if (conquestMenu != null && conquestMenu.Visible)
            {
                return true;
            }
            if (approvalMenu != null && approvalMenu.Visible)
            {
                return true;
            }
            return false;
        }

        public bool IsConquestActive()
        {
            return conquestMode && IsAnyMenuVisible();
        }

        /// <summary>
        /// Must be called once per frame. The main menu opens only when the phone reports it
        /// should, a call is active and no conquest is in progress.
        /// </summary>
        public void Tick()
        {
            if (phone.ShouldOpenMenu() && controller != null && controller.IsCallActive() && !conquestMode)
            {
                SetMenuVisible(mainMenu, true);
            }

            // Null until Initialize, so Tick is harmless before setup.
            if (pool != null)
            {
                pool.Process();
            }

            // Leaves the approval menu on its own once the economy service is gone or has nothing
            // pending, for example after another path approved the request.
            if (approvalMenu != null && approvalMenu.Visible)
            {
                if (!(FactionEconomyService.Active?.Approval.HasPending ?? false))
                {
                    ReturnToMenu();
                }
            }
        }

        /// <summary>
        /// Does not change conquestResolved and does not call the conquest cancel handler; it only
        /// clears the mode and hides everything.
        /// </summary>
        public void Close()
        {
            phone.Reset();
            HideAllMenus();
            conquestMode = false;
        }

        private void HideAllMenus()
        {
            SetMenuVisible(approvalMenu, false);
            SetMenuVisible(conquestMenu, false);
            SetMenuVisible(mainMenu, false);
        }

        private static void SetMenuVisible(NativeMenu menu, bool visible)
        {
            if (menu != null) { menu.Visible = visible; }
        }

        /// <summary>
        /// Does nothing before Initialize. A pending approval takes priority over the normal flow
        /// and is shown directly.
        /// </summary>
        public void OpenMenu()
        {
            if (mainMenu == null)
            {
                return;
            }

            conquestMode = false;
            conquestResolved = true;
            loadouts.Clear();
            if (FactionEconomyService.Active?.Approval.HasPending ?? false)
            {
                RefreshApprovalMenu();
                HideAllMenus();
                SetMenuVisible(approvalMenu, true);
                return;
            }

            // Resets the main section to its first operation. The main menu itself is not shown
            // here; the phone status screen appears, and Tick shows the menu later once a call is
            // active.
            SelectOperation(mainSection, mainSection.operations[0]);
            HideAllMenus();
            ShowPhoneStatus();
        }

        private void ShowPhoneStatus()
        {
            phone.Reset();
            phone.SetStatusText(Loc(StringTable.TextSlot1781(), StringTable.TextSlot1782()));
            phone.Show();
        }

        /// <summary>
        /// The handler receives the chosen method and loadout; onCancel runs if the player cancels.
        /// At most one of them is called per opening, through ResolveConquest.
        /// </summary>
        public void OpenConquest(Action<ConquestMethod, GangLoadout> handler, Action onCancel)
        {
            if (conquestMenu == null)
            {
                return;
            }

            conquestMode = true;
            conquestResolved = false;
            conquestHandler = handler;
            cancelHandler = onCancel;
            loadouts.Clear();

            SelectOperation(conquestSection, conquestSection.operations[0]);

            HideAllMenus();
            SetMenuVisible(conquestMenu, true);
        }

        /// <summary>
        /// Closes an open, unresolved conquest without calling either callback, and marks it
        /// resolved so later actions cannot fire them.
        /// </summary>
        public void CloseConquest()
        {
            if (!conquestMode || conquestResolved)
            {
                return;
            }

            conquestResolved = true;
            conquestMode = false;
            HideAllMenus();
        }

        /// <summary>
        /// The order matters here. The labels must exist before BuildApprovalMenu and BuildSection
        /// read them. The pool must exist before menus are added to it. The main menu must exist
        /// before the approval menu takes it as its parent.
        /// </summary>
        public void Initialize(string title)
        {
            factionPayerLabel = Loc(StringTable.TextSlot1783(), StringTable.TextSlot1784());
            playerPayerLabel = Loc(StringTable.TextSlot1785(), StringTable.TextSlot1786());
            defaultVehicleLabel = Loc(StringTable.TextSlot1787(), StringTable.TextSlot1788());
            pool = new ObjectPool();
            mainMenu = new NativeMenu(title, Loc(StringTable.TextSlot1789(), StringTable.TextSlot1790()));
            pool.Add(mainMenu);
            conquestMenu = new NativeMenu(title, Loc(StringTable.TextSlot1791(), StringTable.TextSlot1792()));
            pool.Add(conquestMenu);

            mainSection = new MenuSection
            {
                menu = mainMenu,
                isConquest = false,
                operations = new[] { OperationKind.Reinforce, OperationKind.RideAlong, OperationKind.DriveBy, OperationKind.Assault, OperationKind.Conquest }
            };
            conquestSection = new MenuSection
            {
                menu = conquestMenu,
                isConquest = true,
                operations = new[] { OperationKind.Assault, OperationKind.DriveBy, OperationKind.Conquest }
            };
            BuildApprovalMenu();
            SelectOperation(mainSection, mainSection.operations[0]);
            SelectOperation(conquestSection, conquestSection.operations[0]);
        }

        /// <summary>
        /// Chooses between the English and French text by the configured language; a null settings
        /// object passes a null language through.
        /// </summary>
        private string Loc(string en, string fr)
        {
            return LocalizationUtils.Pick(en, fr, settings?.Language);
        }

        /// <summary>
        /// Stops quietly if no territory can be resolved or the phone refuses the call. Otherwise
        /// it swaps the main menu for the phone screen.
        /// </summary>
        private void StartTerritoryCall()
        {
            string territory;
            if (controller == null || !controller.TryResolveTerritory(out territory))
            {
                return;
            }

            if (!phone.TryStartCall(territory))
            {
                return;
            }

            SetMenuVisible(mainMenu, false);
            phone.Show();
        }

        /// <summary>
        /// Merges stored choices with defaults. Reinforce gets a null vehicle and DriveBy or
        /// Assault get null too; RideAlong and Conquest get the stored spawn key or an empty
        /// string. Example: DriveBy with crew 6 and no named vehicle gives ceiling(6/4) = 2
        /// vehicles, and crew 3 gives 1. Conquest and Reinforce always get a count of 0.
        /// </summary>
        private void GetSelection(OperationKind kind, out int crewSize, out bool accuracy, out bool armor, out int movement, out string vehicle, out int vehicleCount)
        {
            int storedSize;
            crewSize = crewSizes.TryGetValue(kind, out storedSize) ? storedSize : GetDefaultCrew(kind);
            PhoneCrewProfile profile = GetCrewProfile(kind);
            bool storedAccuracy;
            accuracy = accuracySelections.TryGetValue(kind, out storedAccuracy) ? storedAccuracy : profile.Accuracy;
            bool storedArmor;
            armor = armorSelections.TryGetValue(kind, out storedArmor) ? storedArmor : profile.Armor;
            int storedMovement;
            movement = movementSelections.TryGetValue(kind, out storedMovement) ? storedMovement : profile.Movement;
            bool usesVehicle = UsesVehicle(kind);
            if (kind == OperationKind.RideAlong)
            {
                string storedVehicle;
                vehicle = vehicleSelections.TryGetValue(kind, out storedVehicle) ? storedVehicle : string.Empty;
            }
            else if (kind == OperationKind.Conquest)
            {
                string storedVehicle;
                // For Conquest, a stored vehicle counts only while the vehicle checkbox is on;
                // otherwise the kind gets an empty string.
                vehicle = usesVehicle && vehicleSelections.TryGetValue(kind, out storedVehicle) ? storedVehicle : string.Empty;
            }
            else
            {
                vehicle = null;
            }
            bool countsVehicles = kind == OperationKind.RideAlong || kind == OperationKind.DriveBy || kind == OperationKind.Assault;
            vehicleCount = countsVehicles && string.IsNullOrWhiteSpace(vehicle) ? Math.Max(1, (int)Math.Ceiling(crewSize / 4d)) : 0;
        }

        /// <summary>
        /// Acts only on a kind that already has a loadout. The existing loadout is cloned with the
        /// current choices rather than recreated, then the vehicle hint and all section texts are
        /// refreshed.
        /// </summary>
        private void UpdateLoadout(MenuSection section, OperationKind kind)
        {
            GangLoadout loadout;
            if (!loadouts.TryGetValue(kind, out loadout) || loadout == null)
            {
                return;
            }

            int crewSize;
            bool accuracy;
            bool armor;
            int movement;
            string vehicle;
            int vehicleCount;
            GetSelection(kind, out crewSize, out accuracy, out armor, out movement, out vehicle, out vehicleCount);
            loadouts[kind] = loadout.CloneWith(settings, crewSize, vehicle, vehicleCount, accuracy, armor, movement);
            if (section.vehicleItem != null)
            {
                section.vehicleItem.Description = kind == OperationKind.RideAlong
                    ? GetRideAlongDescription(vehicle, crewSize)
                    : GetVehicleDescription(vehicle, crewSize);
            }
            RefreshSections();
        }

        /// <summary>
        /// Rebuilds every item of a section for one kind. When createLoadout is false and no
        /// loadout exists, it returns before the menu is cleared, so the old items stay as they
        /// are.
        /// </summary>
        private void BuildSection(MenuSection section, OperationKind kind, bool createLoadout)
        {
            NativeMenu menu = section.menu;
            int crewSize;
            bool accuracy;
            bool armor;
            int movement;
            string vehicle;
            int vehicleCount;
            GetSelection(kind, out crewSize, out accuracy, out armor, out movement, out vehicle, out vehicleCount);
            bool usesVehicle = UsesVehicle(kind);
            // Only Conquest lets the player toggle the vehicle checkbox; for other kinds it just
            // shows whether a vehicle is used.
            bool optionLocked = kind != OperationKind.Conquest;
            bool showModelChoice = kind == OperationKind.RideAlong || kind == OperationKind.Conquest && usesVehicle;

            GangLoadout loadout;
            if (!loadouts.TryGetValue(kind, out loadout) || loadout == null)
            {
                if (!createLoadout)
                {
                    return;
                }
                Mood storedIntensity;
                // An intensity that was never chosen defaults to Aggressive for the new loadout.
                Mood intensity = intensitySelections.TryGetValue(kind, out storedIntensity) ? storedIntensity : Mood.Aggressive;
                loadout = GangLoadout.Create(settings, controller.GetPlayerGang(), crewSize, vehicle, vehicleCount, accuracy, armor, movement, intensity);
            }
            else
            {
                loadout = loadout.CloneWith(settings, crewSize, vehicle, vehicleCount, accuracy, armor, movement);
            }
            loadouts[kind] = loadout;

            // Records the cursor position before clearing so that it can be restored after the
            // rebuild.
            int previousIndex = menu.SelectedIndex;
            bool hadStaleItems = menu.Items.Count > 0;
            menu.Clear();

            string[] operationTitles = new string[section.operations.Length];
            for (int i = 0; i < section.operations.Length; i++)
            {
                operationTitles[i] = GetOperationTitle(section.operations[i]);
            }

            NativeListItem<string> operationItem = new NativeListItem<string>(Loc(StringTable.TextSlot1793(), StringTable.TextSlot1794()), operationTitles);
            // Keeps the operation list showing the kind being built; the section's operations must
            // contain that kind, or the index becomes -1.
            operationItem.SelectedIndex = Array.IndexOf(section.operations, kind);
            operationItem.Description = GetOperationDescription(kind, section.isConquest);
            // Changing the operation rebuilds the whole section for the new kind from inside this
            // handler, applying the default preset again through SelectOperation.
            operationItem.ItemChanged += delegate
            {
                OperationKind selectedKind = section.operations[operationItem.SelectedIndex];
                SelectOperation(section, selectedKind);
            };
            section.operationList = operationItem;
            menu.Add(operationItem);

            int minimumCrew = GetMinimumCrew(kind);
            // Lists every crew size from the minimum to the maximum; for example, a minimum of 2
            // and a maximum of 6 gives [2, 3, 4, 5, 6].
            int[] crewOptions = new int[GetMaximumCrew(kind) - minimumCrew + 1];
            for (int i = 0; i < crewOptions.Length; i++)
            {
                crewOptions[i] = minimumCrew + i;
            }

            NativeListItem<int> countItem = new NativeListItem<int>(Loc(StringTable.TextSlot1795(), StringTable.TextSlot1796()), crewOptions);
            // Clamps a stored size that is outside the current limits to the nearest end of the
            // list.
            countItem.SelectedIndex = Math.Max(0, Math.Min(crewOptions.Length - 1, crewSize - minimumCrew));
            countItem.ItemChanged += delegate
            {
                crewSizes[kind] = countItem.SelectedItem;
                UpdateLoadout(section, kind);
            };
            menu.Add(countItem);

            NativeCheckboxItem optionCheckbox = new NativeCheckboxItem(Loc(StringTable.TextSlot1797(), StringTable.TextSlot1798()), GetVehicleOptionDescription(kind, usesVehicle), usesVehicle);
            optionCheckbox.Enabled = !optionLocked;
            if (!optionLocked)
            {
                // Turning the vehicle option on with no stored vehicle picks the spawn key of the
                // first model. The section is then rebuilt with createLoadout false, so the
                // existing loadout is cloned with the new vehicle.
                optionCheckbox.CheckboxChanged += delegate
                {
                    conquestUsesVehicle = optionCheckbox.Checked;
                    string storedVehicle;
                    bool hasVehicle = vehicleSelections.TryGetValue(kind, out storedVehicle) && !string.IsNullOrEmpty(storedVehicle);
                    if (conquestUsesVehicle && !hasVehicle)
                    {
                        string[] models = GetModelVehicles(false);
                        string firstModel;
                        if (models.Length != 0 && modelVehicleNames.TryGetValue(models[0], out firstModel))
                        {
                            vehicleSelections[kind] = firstModel;
                        }
                    }
                    BuildSection(section, kind, false);
                };
            }
            menu.Add(optionCheckbox);

            // Cleared so that UpdateLoadout and RefreshSection never write to an item from the
            // previous build when the new kind has no vehicle list.
            section.vehicleItem = null;
            if (kind == OperationKind.RideAlong)
            {
                // The matching uses spawn keys, ignoring case. With nothing stored, index 0 is the
                // default label, which maps to an empty key.
                string[] vehicles = GetRideAlongVehicles();
                string storedVehicle;
                string selectedVehicle = vehicleSelections.TryGetValue(kind, out storedVehicle) ? storedVehicle : string.Empty;
                NativeListItem<string> vehicleChoiceItem = new NativeListItem<string>(Loc(StringTable.TextSlot1799(), StringTable.TextSlot1800()), vehicles);
                int selectedIndex = 0;
                for (int i = 0; i < vehicles.Length; i++)
                {
                    string vehicleName;
                    if (rideAlongVehicleNames.TryGetValue(vehicles[i], out vehicleName) && string.Equals(vehicleName, selectedVehicle, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = i;
                        break;
                    }
                }
                vehicleChoiceItem.SelectedIndex = selectedIndex;
                vehicleChoiceItem.Description = GetRideAlongDescription(selectedVehicle, crewSize);
                vehicleChoiceItem.ItemChanged += delegate
                {
                    string choice = vehicleChoiceItem.SelectedItem ?? string.Empty;
                    string vehicleName;
                    vehicleSelections[kind] = rideAlongVehicleNames.TryGetValue(choice, out vehicleName) ? vehicleName : string.Empty;
                    UpdateLoadout(section, kind);
                };
                section.vehicleItem = vehicleChoiceItem;
                menu.Add(vehicleChoiceItem);
            }
            else if (showModelChoice)
            {
                // Built without a default entry. When the stored key matches no model, the list
                // shows its first entry while the stored selection stays unchanged until the
                // player picks one.
                string[] models = GetModelVehicles(false);
                string storedModel;
                string selectedModel = vehicleSelections.TryGetValue(kind, out storedModel) ? storedModel : string.Empty;
                NativeListItem<string> modelChoiceItem = new NativeListItem<string>(Loc(StringTable.TextSlot1799(), StringTable.TextSlot1800()), models);
                int selectedIndex = 0;
                for (int i = 0; i < models.Length; i++)
                {
                    string modelName;
                    if (modelVehicleNames.TryGetValue(models[i], out modelName) && string.Equals(modelName, selectedModel, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = i;
                        break;
                    }
                }
                if (models.Length != 0)
                {
                    modelChoiceItem.SelectedIndex = selectedIndex;
                }
                modelChoiceItem.Description = GetVehicleDescription(selectedModel, crewSize);
                modelChoiceItem.ItemChanged += delegate
                {
                    string modelName;
                    vehicleSelections[kind] = modelVehicleNames.TryGetValue(modelChoiceItem.SelectedItem ?? string.Empty, out modelName) ? modelName : string.Empty;
                    UpdateLoadout(section, kind);
                };
                section.vehicleItem = modelChoiceItem;
                menu.Add(modelChoiceItem);
            }

            // Only Reinforce offers an intensity choice; the list order is Relaxed, Alert,
            // Aggressive.
            if (kind == OperationKind.Reinforce)
            {
                string[] intensities =
                {
                    Loc(StringTable.TextSlot1801(), StringTable.TextSlot1802()),
                    Loc(StringTable.TextSlot1803(), StringTable.TextSlot1804()),
                    Loc(StringTable.TextSlot1805(), StringTable.TextSlot1806())
                };
                NativeListItem<string> intensityItem = new NativeListItem<string>(Loc(StringTable.TextSlot1807(), StringTable.TextSlot1808()), intensities);
                Mood storedMood;
                Mood mood = intensitySelections.TryGetValue(kind, out storedMood) ? storedMood : Mood.Aggressive;
                int moodIndex;
                switch (mood)
                {
                    case Mood.Alert:
                        moodIndex = 1;
                        break;
                    case Mood.Relaxed:
                        moodIndex = 0;
                        break;
                    // Any mood other than Alert or Relaxed, including the Aggressive default,
                    // shows as the third entry.
                    default:
                        moodIndex = 2;
                        break;
                }
                intensityItem.SelectedIndex = moodIndex;
                intensityItem.Description = Loc(StringTable.TextSlot1809(), StringTable.TextSlot1810());
                intensityItem.ItemChanged += delegate
                {
                    Mood chosen = intensityItem.SelectedIndex == 0 ? Mood.Relaxed : intensityItem.SelectedIndex == 1 ? Mood.Alert : Mood.Aggressive;
                    intensitySelections[kind] = chosen;
                    GangLoadout current;
                    if (loadouts.TryGetValue(kind, out current) && current != null)
                    {
                        // Intensity is applied with WithKind on the current loadout; the other
                        // choices are not cloned again.
                        loadouts[kind] = current.WithKind(settings, chosen);
                    }
                    RefreshSections();
                };
                menu.Add(intensityItem);
            }

            // Index 0 is the faction label and index 1 the player label. The item is stored in the
            // section's modelItem field, which RefreshSection uses for payer text.
            NativeListItem<string> payerItem = new NativeListItem<string>(Loc(StringTable.TextSlot1811(), StringTable.TextSlot1812()), factionPayerLabel, playerPayerLabel);
            bool playerPays;
            payerItem.SelectedIndex = playerPaysSelections.TryGetValue(kind, out playerPays) && playerPays ? 1 : 0;
            payerItem.ItemChanged += delegate { playerPaysSelections[kind] = payerItem.SelectedIndex > 0; };
            section.modelItem = payerItem;
            menu.Add(payerItem);

            // A disabled row whose title RefreshSection fills with the cost.
            NativeItem titleItem = new NativeItem(string.Empty) { Enabled = false };
            section.titleItem = titleItem;
            menu.Add(titleItem);

            NativeItem actionItem = new NativeItem(GetActionLabel(kind));
            // Passes this build's payer item, so the payer in effect is whatever that list shows
            // when the action is activated.
            actionItem.Activated += delegate { Dispatch(kind, payerItem); };
            section.actionItem = actionItem;
            menu.Add(actionItem);

            // The main menu gets the ask-before toggle, call and hang-up items; the conquest menu
            // gets only a cancel item that resolves the conquest with the cancel callback.
            if (!section.isConquest)
            {
                NativeCheckboxItem autoDispatchItem = new NativeCheckboxItem(
                    Loc(StringTable.TextSlot1813(), StringTable.TextSlot1814()),
                    Loc(StringTable.TextSlot1815(), StringTable.TextSlot1816()),
                    GetAskBeforeOperations());
                autoDispatchItem.CheckboxChanged += delegate { SetAskBeforeOperations(autoDispatchItem.Checked); };
                menu.Add(autoDispatchItem);
                NativeItem callItem = new NativeItem(Loc(StringTable.TextSlot1817(), StringTable.TextSlot1818()), Loc(StringTable.TextSlot1819(), StringTable.TextSlot1820()));
                callItem.Activated += delegate { StartTerritoryCall(); };
                menu.Add(callItem);
                NativeItem hangUpItem = new NativeItem(Loc(StringTable.TextSlot1821(), StringTable.TextSlot1822()), Loc(StringTable.TextSlot1823(), StringTable.TextSlot1824()));
                hangUpItem.Activated += delegate
                {
                    if (controller != null) { controller.EndCallSession(); }
                    Close();
                };
                menu.Add(hangUpItem);
            }
            else
            {
                NativeItem cancelItem = new NativeItem(Loc(StringTable.TextSlot1771(), StringTable.TextSlot1772()), Loc(StringTable.TextSlot1825(), StringTable.TextSlot1826()));
                cancelItem.Activated += delegate { ResolveConquest(cancelHandler); };
                menu.Add(cancelItem);
            }

            RefreshSections();

            // The cursor is restored only when the menu had items before, clamped to the new item
            // count, since a different kind may have fewer rows.
            if (hadStaleItems && menu.Items.Count > 0)
            {
                menu.SelectedIndex = Math.Max(0, Math.Min(previousIndex, menu.Items.Count - 1));
            }
        }

        /// <summary>
        /// A default preset, when one exists, overwrites the stored choices and the loadout for
        /// this kind every time an operation is selected. BuildSection then only clones the loadout
        /// the preset produced.
        /// </summary>
        private void SelectOperation(MenuSection section, OperationKind kind)
        {
            CrewPreset preset = CrewPresetStore.GetDefaultPreset();
            bool createLoadout = true;
            if (preset != null)
            {
                ApplyPreset(kind, preset);
                createLoadout = false;
            }
            BuildSection(section, kind, createLoadout);
        }

        private void ApplyPreset(OperationKind kind, CrewPreset preset)
        {
            // Clamps the preset's Priority into the crew limits. Example: with a minimum of 2, a
            // maximum of 6 and Priority 0, Max(1, 0) = 1, Min(6, 1) = 1 and Max(2, 1) = 2.
            int crewSize = Math.Max(GetMinimumCrew(kind), Math.Min(GetMaximumCrew(kind), Math.Max(1, preset.Priority)));
            crewSizes[kind] = crewSize;
            // The preset fields map in order: IsLocked to accuracy, IsHidden to armor, Tier to
            // movement, Key to intensity and Label to vehicle.
            accuracySelections[kind] = preset.IsLocked;
            armorSelections[kind] = preset.IsHidden;
            movementSelections[kind] = preset.Tier;
            intensitySelections[kind] = LoadoutKindMapper.ParseKind(preset.Key);
            string presetVehicle = preset.Label ?? string.Empty;
            if (kind == OperationKind.RideAlong)
            {
                vehicleSelections[kind] = presetVehicle;
            }
            else if (kind == OperationKind.Conquest)
            {
                // Called only to refill modelVehicleNames, so that the preset vehicle can be
                // checked against the gang's current spawn keys. An unknown key is dropped and
                // turns the Conquest vehicle option off.
                GetModelVehicles(false);
                if (!string.IsNullOrEmpty(presetVehicle) && !modelVehicleNames.ContainsValue(presetVehicle))
                {
                    presetVehicle = string.Empty;
                }
                vehicleSelections[kind] = presetVehicle;
                conquestUsesVehicle = !string.IsNullOrEmpty(presetVehicle);
            }

            GangLoadout loadout = GangLoadout.CreateFromProfile(settings, controller.GetPlayerGang(), preset);
            string vehicle;
            if (kind == OperationKind.Conquest)
            {
                vehicle = conquestUsesVehicle ? presetVehicle : string.Empty;
            }
            else if (kind == OperationKind.RideAlong)
            {
                vehicle = presetVehicle;
            }
            else
            {
                vehicle = null;
            }
            // Uses the same vehicle-count rule as GetSelection; crew 5 with no named vehicle gives
            // 2.
            int vehicleCount = (kind == OperationKind.RideAlong || kind == OperationKind.DriveBy || kind == OperationKind.Assault) && string.IsNullOrWhiteSpace(vehicle)
                ? Math.Max(1, (int)Math.Ceiling(crewSize / 4d))
                : 0;
            loadouts[kind] = loadout.CloneWith(settings, crewSize, vehicle, vehicleCount, preset.IsLocked, preset.IsHidden, preset.Tier);
        }

        /// <summary>
        /// Kinds not listed fall back to the enum name.
        /// </summary>
        private string GetOperationTitle(OperationKind kind)
        {
            switch (kind)
            {
                case OperationKind.Reinforce:
                    return Loc(StringTable.TextSlot414(), StringTable.TextSlot415());
                case OperationKind.RideAlong:
                    return Loc(StringTable.TextSlot413(), StringTable.TextSlot413());
                case OperationKind.DriveBy:
                    return Loc(StringTable.TextSlot1827(), StringTable.TextSlot1827());
                case OperationKind.Assault:
                    return Loc(StringTable.TextSlot1828(), StringTable.TextSlot1829());
                case OperationKind.Conquest:
                    return Loc(StringTable.TextSlot1759(), StringTable.TextSlot1760());
                default:
                    return kind.ToString();
            }
        }

        /// <summary>
        /// The conquest section has its own text for its three kinds; any other kind falls through
        /// to the general descriptions.
        /// </summary>
        private string GetOperationDescription(OperationKind kind, bool conquest)
        {
            if (conquest)
            {
                switch (kind)
                {
                    case OperationKind.Assault:
                        return Loc(StringTable.TextSlot1830(), StringTable.TextSlot1831());
                    case OperationKind.DriveBy:
                        return Loc(StringTable.TextSlot1832(), StringTable.TextSlot1833());
                    case OperationKind.Conquest:
                        return Loc(StringTable.TextSlot1834(), StringTable.TextSlot1835());
                }
            }

            switch (kind)
            {
                case OperationKind.Reinforce:
                    return Loc(StringTable.TextSlot1836(), StringTable.TextSlot1837());
                case OperationKind.RideAlong:
                    return Loc(StringTable.TextSlot1838(), StringTable.TextSlot1839());
                case OperationKind.DriveBy:
                    return Loc(StringTable.TextSlot1840(), StringTable.TextSlot1841());
                case OperationKind.Assault:
                    return Loc(StringTable.TextSlot1842(), StringTable.TextSlot1843());
                case OperationKind.Conquest:
                    return Loc(StringTable.TextSlot1844(), StringTable.TextSlot1845());
                default:
                    return string.Empty;
            }
        }

        private string GetVehicleOptionDescription(OperationKind kind, bool enabled)
        {
            switch (kind)
            {
                case OperationKind.Reinforce:
                    return Loc(StringTable.TextSlot1846(), StringTable.TextSlot1847());
                case OperationKind.RideAlong:
                    return Loc(StringTable.TextSlot1848(), StringTable.TextSlot1849());
                case OperationKind.DriveBy:
                    return Loc(StringTable.TextSlot1850(), StringTable.TextSlot1851());
                case OperationKind.Assault:
                    return Loc(StringTable.TextSlot1852(), StringTable.TextSlot1853());
                case OperationKind.Conquest:
                    if (!enabled)
                    {
                        return Loc(StringTable.TextSlot1854(), StringTable.TextSlot1855());
                    }
                    return Loc(StringTable.TextSlot1856(), StringTable.TextSlot1857());
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Reinforce never uses a vehicle and Conquest follows the checkbox; RideAlong, DriveBy and
        /// Assault always do.
        /// </summary>
        private bool UsesVehicle(OperationKind kind)
        {
            switch (kind)
            {
                case OperationKind.Reinforce:
                    return false;
                case OperationKind.Conquest:
                    return conquestUsesVehicle;
                default:
                    return true;
            }
        }

        private string GetActionLabel(OperationKind kind)
        {
            if (kind != OperationKind.Conquest)
            {
                return Loc(StringTable.TextSlot1858(), StringTable.TextSlot1859());
            }
            return Loc(StringTable.TextSlot1860(), StringTable.TextSlot1861());
        }

        /// <summary>
        /// Without a loadout for the kind nothing happens. In conquest mode the choice goes back
        /// through the conquest handler; otherwise it goes to the controller with the payer taken
        /// from the list.
        /// </summary>
        private void Dispatch(OperationKind kind, NativeListItem<string> payerItem)
        {
            GangLoadout loadout;
            if (!loadouts.TryGetValue(kind, out loadout) || loadout == null)
            {
                return;
            }

            if (kind == OperationKind.Conquest)
            {
                if (conquestMode)
                {
                    // The loadout is captured before ResolveConquest hides the menus, so the
                    // handler receives the loadout that was shown.
                    ResolveConquest(delegate { conquestHandler?.Invoke(ConquestMethod.Conquest, loadout); });
                    return;
                }
                controller.TryExecuteConquest(loadout, GetPayer(payerItem), false);
                return;
            }

            LieutenantOperation operation = ToLieutenantOperation(kind);
            if (conquestMode)
            {
                // Reinforce and RideAlong are ignored during a conquest. The conquest section
                // lists neither, so this only applies when they are reached from the main section
                // while the mode is set.
                if (operation == LieutenantOperation.Reinforce || operation == LieutenantOperation.RideAlong)
                {
                    return;
                }
                ConquestMethod method = operation == LieutenantOperation.DriveBy ? ConquestMethod.DriveBy : ConquestMethod.Assault;
                ResolveConquest(delegate { conquestHandler?.Invoke(method, loadout); });
                return;
            }
            controller.TryStartOperation(operation, loadout, GetPayer(payerItem), false);
        }

        /// <summary>
        /// Only covers the four non-conquest kinds. Conquest throws, so Dispatch and RefreshSection
        /// handle it before calling this.
        /// </summary>
        private static LieutenantOperation ToLieutenantOperation(OperationKind kind)
        {
            switch (kind)
            {
                case OperationKind.Reinforce:
                    return LieutenantOperation.Reinforce;
                case OperationKind.RideAlong:
                    return LieutenantOperation.RideAlong;
                case OperationKind.DriveBy:
                    return LieutenantOperation.DriveBy;
                case OperationKind.Assault:
                    return LieutenantOperation.Assault;
                default:
                    throw new ArgumentOutOfRangeException(StringTable.TextSlot1862(), kind, null);
            }
        }

        /// <summary>
        /// Conquest uses the conquest limits and every other kind uses the reinforce limits; the
        /// result is never below 1.
        /// </summary>
        private int GetMinimumCrew(OperationKind kind)
        {
            return Math.Max(1, kind == OperationKind.Conquest ? settings.PhoneOpConquestMinMan : settings.PhoneOpReinforceMinMan);
        }

        /// <summary>
        /// Never below the minimum, so a configured maximum under the minimum gives a single crew
        /// option.
        /// </summary>
        private int GetMaximumCrew(OperationKind kind)
        {
            return Math.Max(GetMinimumCrew(kind), kind == OperationKind.Conquest ? settings.PhoneOpConquestMaxMan : settings.PhoneOpReinforceMaxMan);
        }

        /// <summary>
        /// RideAlong defaults to 3 within the limits, and Conquest to the minimum. Other kinds use
        /// the integer midpoint, for example a minimum of 2 and a maximum of 7 give 2 + 5/2 = 4.
        /// </summary>
        private int GetDefaultCrew(OperationKind kind)
        {
            int minimumCrew = GetMinimumCrew(kind);
            int maximumCrew = GetMaximumCrew(kind);
            if (kind == OperationKind.RideAlong)
            {
                return Math.Max(minimumCrew, Math.Min(maximumCrew, 3));
            }
            if (kind == OperationKind.Conquest)
            {
                return minimumCrew;
            }
            return minimumCrew + (maximumCrew - minimumCrew) / 2;
        }

        /// <summary>
        /// The default label comes first and maps to an empty key. The gang's drive-by pickup list
        /// is used when it is non-empty, otherwise its general vehicles.
        /// </summary>
        private string[] GetRideAlongVehicles()
        {
            rideAlongVehicleNames.Clear();
            List<string> choices = new List<string> { defaultVehicleLabel };
            rideAlongVehicleNames[defaultVehicleLabel] = string.Empty;

            GangProfile found;
            GangProfile profile = settings?.GangLoadouts != null && settings.GangLoadouts.TryGetValue(controller.GetPlayerGang(), out found) ? found : null;
            IReadOnlyList<string> vehicles = profile?.DriveByPickupVehicles != null && profile.DriveByPickupVehicles.Count > 0
                ? profile.DriveByPickupVehicles
                : profile?.Vehicles;
            if (vehicles != null)
            {
                // OrderByDescending on a boolean puts models with at least four seats first,
                // keeping their order otherwise. Names are trimmed and duplicate labels are
                // skipped.
                foreach (string requestedModel in vehicles
                    .Where(delegate (string modelName) { return !string.IsNullOrWhiteSpace(modelName); })
                    .OrderByDescending(delegate (string modelName) { return ReinforcementPlanner.GetModelSeats(modelName) >= 4; }))
                {
                    string model = (requestedModel ?? string.Empty).Trim();
                    if (model.Length != 0 && !rideAlongVehicleNames.ContainsKey(model))
                    {
                        rideAlongVehicleNames[model] = ReinforcementPlanner.FormatSpawnKey(model, true);
                        choices.Add(model);
                    }
                }
            }
            return choices.ToArray();
        }

        /// <summary>
        /// Without a vehicle, or with one that cannot be parsed, a fixed text is returned;
        /// otherwise the count of vehicles needed for the crew is shown.
        /// </summary>
        private string GetRideAlongDescription(string vehicle, int crewSize)
        {
            if (string.IsNullOrWhiteSpace(vehicle))
            {
                return Loc(StringTable.TextSlot1863(), StringTable.TextSlot1864());
            }
            string displayName;
            bool isClass;
            if (!ReinforcementPlanner.TryParseVehicleSpec(vehicle, out displayName, out isClass))
            {
                return Loc(StringTable.TextSlot1865(), StringTable.TextSlot1866());
            }
            int vehicles = ReinforcementPlanner.CountVehicles(settings, controller.GetPlayerGang(), crewSize, vehicle, 0);
            return Loc(string.Format(StringTable.TextSlot1867(), vehicles), string.Format(StringTable.TextSlot1868(), vehicles));
        }

        /// <summary>
        /// Collects the gang's vehicles and every model of its vehicle classes, trimmed and without
        /// duplicates. When nothing is found, it adds a fallback label mapped to a fixed key that
        /// GetVehicleDescription recognizes, so the list is never empty.
        /// </summary>
        private string[] GetModelVehicles(bool includeDefault = true)
        {
            modelVehicleNames.Clear();
            List<string> choices = new List<string>();
            if (includeDefault)
            {
                string defaultOption = Loc(StringTable.TextSlot416(), StringTable.TextSlot417());
                choices.Add(defaultOption);
                modelVehicleNames[defaultOption] = string.Empty;
            }

            GangProfile found;
            GangProfile profile = settings?.GangLoadouts != null && settings.GangLoadouts.TryGetValue(controller.GetPlayerGang(), out found) ? found : null;
            List<string> models = new List<string>();
            if (profile?.Vehicles != null)
            {
                models.AddRange(profile.Vehicles);
            }
            foreach (VehicleClassSpec vehicleClass in ReinforcementPlanner.GetGangVehicleClasses(settings, controller.GetPlayerGang()))
            {
                if (vehicleClass?.Models != null)
                {
                    models.AddRange(vehicleClass.Models);
                }
            }
            foreach (string requestedModel in models)
            {
                string model = (requestedModel ?? string.Empty).Trim();
                if (model.Length != 0 && !modelVehicleNames.ContainsKey(model))
                {
                    modelVehicleNames[model] = ReinforcementPlanner.FormatSpawnKey(model, false);
                    choices.Add(model);
                }
            }

            // With includeDefault, the default entry alone still counts as empty, so the fallback
            // is added as well.
            int baseCount = includeDefault ? 1 : 0;
            if (choices.Count == baseCount)
            {
                string fallback = Loc(StringTable.TextSlot1869(), StringTable.TextSlot1870());
                modelVehicleNames[fallback] = StringTable.TextSlot1871();
                choices.Add(fallback);
            }
            return choices.ToArray();
        }

        /// <summary>
        /// The checks run in order: the fallback key, then an empty key, then a parsable model
        /// spec, then a vehicle class matched by name ignoring case. Anything else gives an empty
        /// description.
        /// </summary>
        private string GetVehicleDescription(string vehicle, int crewSize)
        {
            if (string.Equals(vehicle, StringTable.TextSlot1871(), StringComparison.Ordinal))
            {
                return Loc(StringTable.TextSlot1872(), StringTable.TextSlot1873());
            }
            if (string.IsNullOrEmpty(vehicle))
            {
                return Loc(StringTable.TextSlot1854(), StringTable.TextSlot1855());
            }
            string displayName;
            bool isClass;
            if (ReinforcementPlanner.TryParseVehicleSpec(vehicle, out displayName, out isClass))
            {
                int seats = ReinforcementPlanner.GetModelSeats(displayName);
                int vehicles = ReinforcementPlanner.CountVehicles(settings, controller.GetPlayerGang(), crewSize, vehicle, 0);
                return Loc(string.Format(StringTable.TextSlot1874(), crewSize, vehicles, displayName, seats), string.Format(StringTable.TextSlot1875(), crewSize, vehicles, displayName, seats));
            }
            foreach (VehicleClassSpec vehicleClass in ReinforcementPlanner.GetGangVehicleClasses(settings, controller.GetPlayerGang()))
            {
                if (vehicleClass != null && string.Equals(vehicleClass.Name, vehicle, StringComparison.OrdinalIgnoreCase))
                {
                    // The vehicle count for a class comes from the class itself, not from the
                    // planner's per-model count.
                    int vehicles = vehicleClass.VehiclesFor(crewSize);
                    return Loc(string.Format(StringTable.TextSlot1876(), crewSize, vehicles, vehicleClass.Seats), string.Format(StringTable.TextSlot1877(), crewSize, vehicles, vehicleClass.Seats));
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The profile is looked up by the lowercase kind name, such as "ridealong"; without
        /// settings or a matching profile, a new default profile is used.
        /// </summary>
        private PhoneCrewProfile GetCrewProfile(OperationKind kind)
        {
            return settings?.PhoneCrewProfileFor(kind.ToString().ToLowerInvariant()) ?? new PhoneCrewProfile();
        }

        /// <summary>
        /// With the faction economy off, the faction always pays. Otherwise any selection other
        /// than the exact faction label means the player pays.
        /// </summary>
        private LieutenantPayer GetPayer(NativeListItem<string> payerItem)
        {
            if (!controller.IsFactionEconomyEnabled)
            {
                return LieutenantPayer.Faction;
            }
            if (!string.Equals(payerItem.SelectedItem, factionPayerLabel, StringComparison.Ordinal))
            {
                return LieutenantPayer.Player;
            }
            return LieutenantPayer.Faction;
        }

        /// <summary>
        /// Shows the conquest menu while a conquest is still open, otherwise the main menu.
        /// </summary>
        private void ReturnToMenu()
        {
            HideAllMenus();
            SetMenuVisible(conquestMode ? conquestMenu : mainMenu, true);
        }

        /// <summary>
        /// Marks the conquest resolved and hides the menus before running the action, so the action
        /// can open other menus and cannot run twice.
        /// </summary>
        private void ResolveConquest(Action action)
        {
            if (conquestResolved)
            {
                return;
            }
            conquestResolved = true;
            conquestMode = false;
            HideAllMenus();
            if (action != null)
            {
                action();
            }
        }

        /// <summary>
        /// When nothing is stored, the default is the opposite of the auto-dispatch setting.
        /// </summary>
        public bool GetAskBeforeOperations()
        {
            return PhoneSettingsStore.GetAskBeforeOperations(settings, !settings.PhoneConquestProposalAutoDispatch);
        }

        /// <summary>
        /// Saves the setting, keeps a running economy service in step (asking first means no
        /// auto-approval) and logs the new value.
        /// </summary>
        private void SetAskBeforeOperations(bool askFirst)
        {
            PhoneSettingsStore.SetAskBeforeOperations(settings, askFirst);
            if (FactionEconomyService.Active != null)
            {
                FactionEconomyService.Active.AutoApprovePlayerOperations = !askFirst;
            }
            DebugUtils.Log(settings, string.Format(StringTable.TextSlot1878(), askFirst));
        }

        private void BuildApprovalMenu()
        {
            approvalMenu = new NativeMenu(Loc(StringTable.TextSlot1879(), StringTable.TextSlot1880()), Loc(StringTable.TextSlot1881(), StringTable.TextSlot1882()));
            // With mainMenu as its parent, LemonUI goes back to the main menu when the player
            // backs out of the approval menu.
            approvalMenu.Parent = mainMenu;
            pool.Add(approvalMenu);

            approvalDetails = new NativeItem(Loc(StringTable.TextSlot1883(), StringTable.TextSlot1884()));
            approvalMenu.Add(approvalDetails);
            approvalPayerSelector = new NativeListItem<string>(Loc(StringTable.TextSlot1811(), StringTable.TextSlot1812()), factionPayerLabel, playerPayerLabel);
            approvalMenu.Add(approvalPayerSelector);

            NativeItem accept = new NativeItem(Loc(StringTable.TextSlot1885(), StringTable.TextSlot1886()), Loc(StringTable.TextSlot1887(), StringTable.TextSlot1888()));
            accept.Activated += OnApproveActivated;
            approvalMenu.Add(accept);
            NativeItem refuse = new NativeItem(Loc(StringTable.TextSlot1889(), StringTable.TextSlot1890()), Loc(StringTable.TextSlot1891(), StringTable.TextSlot1892()));
            refuse.Activated += OnRefuseActivated;
            approvalMenu.Add(refuse);
            NativeItem close = new NativeItem(Loc(StringTable.TextSlot1779(), StringTable.TextSlot1780()), Loc(StringTable.TextSlot1893(), StringTable.TextSlot1894()));
            close.Activated += OnApprovalCloseActivated;
            approvalMenu.Add(close);
        }

        /// <summary>
        /// Does nothing until the approval menu exists or while no economy service is running.
        /// Blank street or faction values are replaced by a placeholder text.
        /// </summary>
        private void RefreshApprovalMenu()
        {
            if (approvalDetails == null)
            {
                return;
            }

            ContestationApprovalFlow flow = FactionEconomyService.Active?.Approval;
            if (flow == null)
            {
                return;
            }

            string street = string.IsNullOrWhiteSpace(flow.PendingStreet) ? StringTable.TextSlot815() : flow.PendingStreet.Trim();
            string attacker = string.IsNullOrWhiteSpace(flow.PendingTargetFaction) ? StringTable.TextSlot815() : flow.PendingTargetFaction.Trim();
            approvalDetails.Title = street;
            approvalDetails.Description = Loc(
                StringTable.TextSlot1895() + attacker + StringTable.TextSlot1896() + FormatMoney(flow.PendingCost),
                StringTable.TextSlot1897() + attacker + StringTable.TextSlot1898() + FormatMoney(flow.PendingCost));
        }

        /// <summary>
        /// Refreshes both sections, because the shared selections and payer state affect each one.
        /// </summary>
        private void RefreshSections()
        {
            if (settings == null)
            {
                return;
            }
            RefreshSection(mainSection);
            RefreshSection(conquestSection);
        }

        /// <summary>
        /// The kind is read back from the operation list, so this must run after BuildSection has
        /// set that list. The cost shown is the loadout's LoadoutId, or 0 without a loadout.
        /// </summary>
        private void RefreshSection(MenuSection section)
        {
            if (section?.operationList == null)
            {
                return;
            }

            OperationKind kind = section.operations[section.operationList.SelectedIndex];
            bool economyEnabled = controller.IsFactionEconomyEnabled;
            GangLoadout loadout;
            int cost = loadouts.TryGetValue(kind, out loadout) && loadout != null ? loadout.LoadoutId : 0;
            string costText = FormatCost(cost, economyEnabled);
            if (section.titleItem != null)
            {
                section.titleItem.Title = Loc(StringTable.TextSlot1899(), StringTable.TextSlot1900()) + costText;
            }
            section.operationList.Description = GetOperationDescription(kind, section.isConquest)
                + StringTable.TextSlot1342()
                + Loc(StringTable.TextSlot1901(), StringTable.TextSlot1902())
                + StringTable.TextSlot763()
                + costText;
            if (section.actionItem != null)
            {
                // Cooldowns are checked only for non-conquest kinds in the main section. The
                // milliseconds are shown as whole seconds, for example 4500 shows 4.
                int cooldown = !section.isConquest && kind != OperationKind.Conquest ? controller.GetCooldownRemaining(ToLieutenantOperation(kind)) : 0;
                if (cooldown > 0)
                {
                    section.actionItem.Enabled = false;
                    section.actionItem.Description = Loc(
                        StringTable.TextSlot1903() + (cooldown / 1000).ToString() + StringTable.TextSlot1904(),
                        StringTable.TextSlot1905() + (cooldown / 1000).ToString() + StringTable.TextSlot1906());
                }
                else
                {
                    section.actionItem.Enabled = true;
                    section.actionItem.Description = costText;
                }
            }
            if (section.modelItem != null)
            {
                RefreshPayerItem(section.modelItem, economyEnabled);
            }
            // For Conquest the vehicle hint is rebuilt from the stored key and crew size, so it
            // follows crew changes.
            if (kind == OperationKind.Conquest && section.vehicleItem != null)
            {
                string storedVehicle;
                string vehicle = vehicleSelections.TryGetValue(kind, out storedVehicle) ? storedVehicle : string.Empty;
                int storedSize;
                int crewSize = crewSizes.TryGetValue(kind, out storedSize) ? storedSize : GetDefaultCrew(kind);
                section.vehicleItem.Description = GetVehicleDescription(vehicle, crewSize);
            }
        }

        /// <summary>
        /// While conquest mode is on, every payer item is disabled, including the one in the main
        /// section. Otherwise it shows the faction funds and the player's wallet when the economy
        /// is enabled.
        /// </summary>
        private void RefreshPayerItem(NativeListItem<string> payerItem, bool economyEnabled)
        {
            if (conquestMode)
            {
                payerItem.Enabled = false;
                payerItem.Description = economyEnabled
                    ? Loc(StringTable.TextSlot1909(), StringTable.TextSlot1910())
                    : Loc(StringTable.TextSlot1907(), StringTable.TextSlot1908());
                return;
            }
            payerItem.Enabled = true;
            payerItem.Description = economyEnabled
                ? Loc(
                    StringTable.TextSlot1911() + controller.GetFactionFunds().ToString() + StringTable.TextSlot1912() + controller.GetPlayerWallet().ToString(),
                    StringTable.TextSlot1913() + controller.GetFactionFunds().ToString() + StringTable.TextSlot1914() + controller.GetPlayerWallet().ToString())
                : Loc(StringTable.TextSlot1907(), StringTable.TextSlot1908());
        }

        /// <summary>
        /// With the economy disabled, a fixed text replaces the amount.
        /// </summary>
        private string FormatCost(int cost, bool economyEnabled)
        {
            if (!economyEnabled)
            {
                return Loc(StringTable.TextSlot1915(), StringTable.TextSlot1916());
            }
            return FormatMoney(cost);
        }

        private static string FormatMoney(int amount)
        {
            return StringTable.TextSlot644() + amount.ToString();
        }

        /// <summary>
        /// Stays on the approval menu when the approval does not succeed or no service is running.
        /// </summary>
        private void OnApproveActivated(object sender, EventArgs e)
        {
            if (FactionEconomyService.Active?.Approval.Approve(GetPayer(approvalPayerSelector)) ?? false)
            {
                ReturnToMenu();
            }
        }

        /// <summary>
        /// Returns to the menu whether or not a service was there to refuse.
        /// </summary>
        private void OnRefuseActivated(object sender, EventArgs e)
        {
            FactionEconomyService.Active?.Approval.Refuse();
            ReturnToMenu();
        }

        private void OnApprovalCloseActivated(object sender, EventArgs e)
        {
            ReturnToMenu();
        }

        /// <summary>
        /// Holds the items of one menu build; BuildSection replaces them every time it rebuilds the
        /// section.
        /// </summary>
        private sealed class MenuSection
        {
            public NativeMenu menu;
            public bool isConquest;
            public OperationKind[] operations;
            public NativeListItem<string> operationList;
            public NativeListItem<string> vehicleItem;
            public NativeListItem<string> modelItem;
            public NativeItem titleItem;
            public NativeItem actionItem;
        }

        /// <summary>
        /// The names matter as well as the values: GetCrewProfile looks up profiles by the
        /// lowercase name, and GetOperationTitle shows the name for unlisted kinds.
        /// </summary>
        private enum OperationKind
        {
            Reinforce = 0,
            RideAlong = 1,
            DriveBy = 2,
            Assault = 3,
            Conquest = 4,
        }
    }
}
