/*
 * Drives the script's radial menu. Initialize loads control bindings from config and, when they
 * are enabled, creates the activation mode, weapon tracker, vehicle link controller, theme and
 * RadialMenuManager, and registers HandleMenuResult and OpenMenu with the manager. Tick2 does
 * nothing until that setup exists. Each frame it checks for a vehicle session cancel and the
 * hold-mode prompt, then hands CanOpenMenu, BuildMainMenu and ToggleRadialMenu to the manager.
 * BuildMainMenu chooses a ped menu, a crowd menu around an interaction partner, or a fallback menu
 * of fixed-slot entries. The builders share activeMenu, currentPed, pedsByHandle, trackedPeds and
 * localizedStrings with the hover and confirm callbacks that read them later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GTA;
using GTA.Native;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Created in Initialize only when the bindings are enabled. Every use in this file goes
        /// through a null check or a null-conditional call, so disabled bindings leave it null
        /// without harm.
        /// </summary>
        private Animations.RadialMenuManager radialMenuManager;
        /// <summary>
        /// Loaded from config in Initialize. Tick2 and UpdatePrompt treat a null value the same as
        /// disabled bindings.
        /// </summary>
        private App.PhoneSettings.ControlBindings controlBindings;
        /// <summary>
        /// Built once in Initialize and applied to every menu and submenu built in this file.
        /// </summary>
        private RadialMenuUI.RadialMenuTheme menuTheme;
        private bool greetingPending;
        private bool animationActive;
        private bool animationPending;
        private bool isSceneActive;
        private bool hasTarget;
        private GTA.Math.Vector3 anchorPosition;
        private Dictionary<string, App.Reporting.GangLoadout> actionsByKey;
        private Dictionary<string, App.Reporting.GangLoadout> secondaryOperations;
        private Dictionary<string, Support.GangAssignment> entryHandlers;
        private Action onMenuClosed;
        private string lastPrompt;
        private List<string> debugLines;
        private int lineIndex;
        private string currentLocation;
        private string currentFactionKey;
        private string customLabel;
        /// <summary>
        /// Mode from ModeResolver. Tick2 and BuildFallbackMenu ask ModeResolver whether it is
        /// strict or active instead of comparing it directly.
        /// </summary>
        private App.PhoneSettings.Seat activation;
        private App.PhoneSettings.WeaponTracker weaponTracker;
        private ActionDispatch.PlayerInvolvementController vehicleSync;
        /// <summary>
        /// Game time in ms before which UpdatePrompt returns without checking.
        /// </summary>
        private int nextStateCheckTime;
        /// <summary>
        /// Set to true once the hold-mode help text is shown. It is cleared only when neither
        /// combat nor nearby hostiles hold, so the text appears once per stretch of danger.
        /// </summary>
        private bool isPromptShown;
        private const float SearchRadius = 30f;
        private const int StateCheckIntervalMs = 500;
        private const int MaxMenuEntries = 8;
        /// <summary>
        /// These mode constants serve as slot indices in the fallback menu and its submenus.
        /// ModeNone is also the value logged for the ped or exit entry.
        /// </summary>
        private const int ModeNone = 0;
        private const int ModeOne = 1;
        private const int ModeTwo = 2;
        private const int ModeThree = 3;
        private const int ModeSix = 6;
        private const int ModeSeven = 7;
        private const int ModeFive = 5;
        private const int ModeTwelve = 12;
        /// <summary>
        /// Both are set to the partner whenever BuildCrowdMenu builds a menu. OnCrowdPedHovered
        /// then moves currentPed to the hovered ped, while lastTargetPed keeps the partner.
        /// </summary>
        private GTA.Ped lastTargetPed;
        private GTA.Ped currentPed;
        /// <summary>
        /// The crowd menu most recently returned by BuildCrowdMenu. OnCrowdPedHovered rewrites its
        /// center icon and does nothing while it is null.
        /// </summary>
        private RadialMenuUI.RadialMenuDef activeMenu;
        /// <summary>
        /// MenuSlotsA is the size of the fallback menu and of the followers submenu. MenuSlotsB is
        /// the size of the abilities submenu and the slot of the followers exit entry. MenuSlotsC
        /// caps the follower list and is the slot of the followers entry.
        /// </summary>
        private const int MenuSlotsA = 8;
        private const int MenuSlotsB = 4;
        private const int MenuSlotsC = 7;
        private const int MenuSlotsD = 8;
        private const int MenuSlotsE = 4;
        private const int MenuSlotsF = 7;
        private const int MenuSlotsG = 8;
        private const int MenuSlotsH = 4;
        private const int MenuSlotsI = 7;
        private bool intervalsCached;
        private int baseScanIntervalMs;
        private int actionCounter;
        private const float AimThreshold = 0.06f;
        private bool AnchorCached;
        private int CachedPedAHandle;
        private int CachedPedBHandle;
        private InteractV.DevTools.AnimTestAnchor CachedAnchor;
        private GTA.Math.Vector3 AnchorPosition;
        private float AnchorHeading;
        private InteractV.Configuration.Config config;
        private bool isInitialized;
        private bool isMenuLocked;
        private InteractV.Runtime.FactionBrain factionBrain;
        private InteractV.Runtime.Economy.FactionEconomyService economyService;
        private App.MilitaryPatrols.MilitaryPatrolManager crowdSpawner;
        private App.MilitaryPatrols.RaidSpawner raidSpawner;
        private App.MilitaryPatrols.MilitaryPatrolManager2 ambientDirector;
        private ActionDispatch.InteractionDispatcher combatTracker;
        private App.Reporting.DevProfiler devProfiler;
        private InteractV.Runtime.Economy.StreetCrowdTracker streetCrowd;
        private Animations.StreetCashHud streetCashHud;
        private Support.BystanderCallManager bystanderCalls;
        private Support.PhoneOperationController phoneOperations;
        private Support.ConquestProposalController conquestProposals;
        private InteractV.Runtime.DogAllyManager dogAllies;
        private Animations.InteractionMenu combatTracker2;
        private Animations.AmbientScene ambientScene;
        private Animations.CombatDirector combatDirector;
        private Animations.PhoneHandler phoneHandler;
        private InteractV.UI.ConquestLeadershipMenuController leadershipMenu;
        private Animations.PedActionMenu pedActionMenu;
        private App.MilitaryPatrols.HostageController hostageController;
        private App.MilitaryPatrols.PedDragController dragController;
        private ActionDispatch.PedDiveAssist diveAssist;
        private App.Reporting.MissionTracker missionTracker;
        private int nextTerritoryScanTime;
        private int nextPedScanTime;
        private int nextScanTick;
        private int nextGangRefreshTime;
        private const int SpawnTimeoutMs = 5000;
        private int lastGreetingTime;
        private bool isSpawnPending;
        private int lastProtagonistModelHash;
        private bool affiliationPrompted;
        private bool explicitAffiliation;
        private bool audioPaused;
        private bool isConquestRunning;
        private bool isRaidActive;
        private int missionPauseStart;
        private const int RaidWaveDelayMs = 1500;
        private int conquestProgress;
        private bool isConquestWon;
        private bool isConquestLost;
        private int recruitNoticeTime;
        private bool isTerritoryContested;
        private int gangStrength;
        private bool isGangAlerted;
        private int nextRecruitCheck;
        private bool isReinforcementsCalled;
        private const int TimeoutA = 1400;
        private const int TimeoutB = 6000;
        private const int ControlIdA = 174;
        private const int ControlIdB = 175;
        private GTA.Ped leaderA;
        private InteractV.Runtime.PedStateMachine stateMachine;
        private InteractV.Runtime.TerritoryEngine territory;
        private App.Reporting.GangRegistry gangRegistry;
        private ActionDispatch.PedVehicleScanner pedVehicleScanner;
        private const int ModeTwoAlt = 2;
        private const int ModeOneAlt = 1;
        private const float ReachDistance = 6f;
        private const float InteractDistance = 1.5f;
        private const float FollowDistance = 12f;
        private const float StopDistance = 2.5f;
        private const float EscortDistance = 15f;
        private const float TurnAngleLimit = 180f;
        private const float FacingAngle = 90f;
        private const float SpeedFactor = 0.95f;
        private const float CoverDistance = 7f;
        private const float FleeAngle = 45f;
        private InteractV.Runtime.SceneExecutor sceneExecutor;
        private InteractV.Runtime.SceneContext sceneContext;
        private InteractV.Models.Interaction sceneInteraction;
        private const int GangSpawnTimeoutMs = 5000;
        private bool isGangSpawned;
        private int gangMemberCount;
        private List<InteractV.Models.GangProfile> gangProfiles;
        private int gangRespawnCount;
        private GTA.Ped leaderB;
        private GTA.Vehicle transportVehicle;
        private GTA.Ped ally;
        private InteractV.Runtime.PedStateMachine allyStateMachine;
        private bool ResetPending;
        private bool finishedNaturally;
        private const int GangPatrolRadius = 700;
        internal const int GangAlertRadius = 9000;
        private const int GangDespawnMs = 45000;
        private int nextPickupScanTime;
        private const float GangFleeDistance = 12f;
        private const int GangReturnMs = 60000;
        private const int GangChaseMaxRange = 700;
        private const float GangSightRange = 50f;
        internal const int GangSpawnRadius = 15000;
        private const float GangMinDistance = 5f;
        private const int CrowdSpawnMaxMs = 10000;
        private const int CrowdDespawnMs = 10000;
        private int nextWeaponSwapTime;
        private const float CrowdRadius = 25f;
        private const float CrowdMinDistance = 15f;
        private const int CrowdTimeoutMs = 3000;
        private bool isPlayerSpeeding;
        private const float CrowdAlertDistance = 35f;
        private const int CrowdMaxCount = 3;
        private const float CrowdMaxRange = 80f;
        private const float CrowdSightRange = 25f;
        private const int CrowdRetreatMs = 3000;
        private const float CrowdFleeDistance = 30f;
        private const int CrowdWaveCount = 4;
        private const float CrowdSpreadDistance = 30f;
        private const float CrowdHoldDistance = 12f;
        private const float CrowdTrackDistance = 70f;
        private const int CrowdMoneyReward = 200;
        private const int CrowdCooldownMs = 3000;
        private const int CrowdRespawnMs = 10000;
        private const int CrowdLifetimeMs = 10000;
        private int crowdSpawnedCount;
        private int crowdKilledCount;
        private int crowdFledCount;
        private int crowdRecruitedCount;
        private int crowdArrestedCount;
        private int crowdWaveIndex;
        private string lastCrowdLabel;
        private int crowdPedLimit;
        private const int PoliceBackupMs = 15000;
        private const int PoliceSpawnMs = 5000;
        private const int PoliceSpawnCode = 183;
        private const int PoliceTimeoutMs = 3000;
        private string lastPlayerGroup;
        private string lastPedGroup;
        private bool hasUnrestrictedRule;
        private float unrestrictedRange;
        private int policeUnitCount;
        private int policeWaveIndex;
        private int policeKillCount;
        private int policeArrestCount;
        private int policeEscapeCount;
        private int nextGangRelationTime;
        private const float PolicePursuitRange = 80f;
        private const int PolicePursuitMs = 3000;
        private int nextGangScanTime;
        private const int PoliceRetreatMs = 500;
        private const float PoliceSightRange = 60f;
        private const float PoliceFleeDistance = 35f;
        private const int PoliceMaxUnits = 7;
        private const int PoliceCooldownMs = 4000;
        private const float PoliceAccuracy = 0.3f;
        private const int PoliceWaveSize = 5;
        private const float PoliceHoldDistance = 40f;
        private const int PoliceMaxLifetimeMs = 20000;
        private const float PoliceSpreadDistance = 30f;
        private const int PoliceDespawnMs = 6000;
        private const float PoliceTrackDistance = 30f;
        private App.Reporting.ArrestController arrestController;
        private const int HospitalTimeoutMs = 3000;
        private const int HospitalMinMs = 100;
        private const int HospitalMaxPeds = 150;
        private const float HospitalHealRate = 0.5f;
        private const int HospitalBedCount = 200;
        private const int HospitalWaitMs = 1500;
        private const float HospitalDoorAngle = 90f;
        private const int HospitalTransportMs = 1500;
        private const int HospitalRecoveryMs = 2000;
        private Animations.PlayerDownMenu downMenu;
        private bool isDownActive;
        private InteractV.Models.HospitalSpawnDefinition hospitalSpawn;
        private int hospitalPatientCount;
        private int hospitalBedIndex;
        private bool downHandled;
        private GTA.Ped hospitalDoctorPed;
        private bool isHospitalAlarm;
        private const int ConquestTimeoutA = 6500;
        private const int ConquestTimeoutB = 8000;
        private const int ConquestTimeoutC = 30000;
        private const int ConquestTimeoutD = 8000;
        private const int ConquestTickMs = 1000;
        private const int ConquestDurationMs = 45000;
        private const float ConquestRate = 0.5f;
        private bool isConquestActive;
        private bool isInitialized2;
        private bool isConquestPaused;
        private int conquestStage;
        private const string PoliceStreetControlScenario = "police_street_control";
        private const float StreetControlRadius = 50f;
        private const float StreetControlRate = 0.65f;
        private const float StreetControlThreshold = 0.55f;
        private bool isControlHeld;
        private const int StreetControlTimeoutMs = 4000;
        private const int StreetControlMinMs = 250;
        private GTA.Ped streetControlPed;
        private string lastStreetControlKey;
        private int streetControlStage;
        private bool hasCheckedTrack;
        private const int MaxFactionMembers = 6;
        private int nextDisarmScanTime;
        private const float FactionRespawnDelay = 6f;
        private const int FactionSpawnTimeoutMs = 7000;
        private ActionDispatch.StatusReporter statusReporter;
        /// <summary>
        /// The menu code relies on it for follower counts, vehicle sessions, interaction partners
        /// and ped icons. Many steps skip themselves while it is null.
        /// </summary>
        private App.Reporting.ConvoyController ambientDirector2;

        void Initialize()
        {
            // Bindings come from config, so config must already be set when Initialize runs.
            controlBindings = App.PhoneSettings.ControlBindings.Load(config);
            // Set before the enabled check, so it is true even when the method returns early.
            isInitialized2 = true;
            // When the bindings are disabled, every object below stays null and Tick2 returns at
            // its first check each frame.
            if (!controlBindings.GetEnabled())
            {
                Helpers.DebugUtils.Log(config, global::Localization.StringTable.TextSlot118());
                return;
            }
            activation = App.PhoneSettings.ModeResolver.GetDefaultMode(config);
            weaponTracker = new App.PhoneSettings.WeaponTracker();

            // The link controller gets the horn control from the bindings and reports through
            // LogMessage2.
            vehicleSync = new ActionDispatch.PlayerInvolvementController(controlBindings.GetHornControl(), new System.Action<string>(this.LogMessage2));

            // Lets ambientDirector2 ask this script whether the flow is running and which label
            // text to use. This is skipped while ambientDirector2 is null.
            ambientDirector2?.SetFlowCallbacks(new System.Func<bool>(this.IsFlowRunning), new System.Func<string>(this.GetLabelText));
            menuTheme = CreateRadialTheme(0.06f);
            radialMenuManager = new Animations.RadialMenuManager(config, menuTheme, controlBindings);
            // Two handler overloads are registered: one receives a nullable menu result, the other
            // a menu definition, which goes to OpenMenu.
            radialMenuManager.AddMenuChangedHandler(new System.Action<RadialMenuUI.RadialMenuResult?>(this.HandleMenuResult));
            radialMenuManager.AddMenuChangedHandler(new System.Action<RadialMenuUI.RadialMenuDef>(this.OpenMenu));
            Helpers.DebugUtils.Log(config, string.Format(global::Localization.StringTable.TextSlot119(), activation));
        }


        void Tick2()
        {
            // A null bindings object compares unequal to true, so missing setup and disabled
            // bindings both end the frame here.
            if (controlBindings?.GetEnabled() != true) return;

            // Runs before the scene check, so greetings still proceed while a scene is active.
            TryGreeting();

            // During a scene only targeting is updated. The vehicle link, the prompt and the menu
            // are left alone until the scene ends.
            if (isSceneActive)
            {
                UpdateTargeting();
                return;
            }

            // Focus and link state are refreshed before HasVehicleLink is read below, so this
            // frame's driver vehicle decides the cancel check.
            ValidateFocus();
            SyncVehicleLink();

            if (HasVehicleLink() && (ambientDirector2?.HasSessionTarget() ?? false) && controlBindings != null)
            {
                // Both the normal query and the disabled-control query are checked, because a
                // control the game has disabled reports presses only through
                // IS_DISABLED_CONTROL_JUST_PRESSED.
                if (GTA.Game.IsControlJustPressed(controlBindings.GetPrimaryControl())
                    || Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, (int)controlBindings.GetPrimaryControl()))
                {
                    // Returning here keeps the same press from reaching ProcessFrame in this
                    // frame. CanOpenMenu also refuses the menu while a session target exists.
                    ambientDirector2.CancelSession();
                    return;
                }
            }

            Ped player = GTA.Game.Player?.Character;
            // Weapon tracking runs only in strict mode, and the tracker is told whether the menu
            // is open.
            if (App.PhoneSettings.ModeResolver.IsStrictMode(activation))
            {
                weaponTracker?.UpdateWeaponTracking(player, radialMenuManager?.IsMenuOpen() ?? false);
            }

            UpdatePrompt(player);

            // The manager gets the gate, the builder and the toggle as callbacks. The flag is true
            // only in active mode while the player is fighting.
            radialMenuManager?.ProcessFrame(CanOpenMenu, BuildMainMenu, ToggleRadialMenu,
                     App.PhoneSettings.ModeResolver.IsActiveMode(activation) && IsPedInCombat(player));
        }

        bool HasVehicleLink()
        {
            // Returns false when the link controller was never created, as happens when the
            // bindings are disabled.
            return vehicleSync?.IsActive ?? false;
        }

        void SyncVehicleLink()
        {
            if (vehicleSync == null) return;
            GTA.Vehicle vehicle = ambientDirector2?.GetPlayerDriverVehicle();
            bool hasVehicle = vehicle != null && vehicle.Exists();
            // With no existing driver vehicle the controller receives false and handle 0, so a
            // vehicle that stopped existing is reported the same as having none.
            vehicleSync.Update(hasVehicle, hasVehicle ? vehicle.Handle : 0);
        }

        static bool IsPedInCombat(GTA.Ped ped)
        {
            // Null, removed and dead peds count as not fighting. Otherwise combat, melee or
            // shooting alone is enough.
            return
                        ped != null &&
                        ped.Exists() &&
                        !ped.IsDead &&
                        (ped.IsInCombat || ped.IsInMeleeCombat || ped.IsShooting);
        }

        void UpdatePrompt(GTA.Ped player)
        {
            var menu = radialMenuManager;
            // Only hold-mode bindings use this prompt.
            if (menu == null || controlBindings?.GetHoldMode() != true) return;

            int now = GTA.Game.GameTime;
            // Throttled by game time: a check at 10000 ms sets the next one to 10500, and any call
            // in between returns at once.
            if (now < nextStateCheckTime) return;
            nextStateCheckTime = now + 500;

            bool inCombat = IsPedInCombat(player);
            // Danger means the player is fighting, or is present and alive while PedQuery reports
            // hostiles within 30 units of the player's position.
            bool shouldPrompt =
                (inCombat ||
                 (player != null &&
                  player.Exists() &&
                  !player.IsDead &&
                  global::Support.PedQuery.HasHostilesNear(player.Position, 30f))
                );

            if (!shouldPrompt)
            {
                // Clearing the flag here lets the next spell of danger show the help text again.
                isPromptShown = false;
                return;
            }
            if (isPromptShown) return;
            isPromptShown = true;

            string reason = inCombat ? global::Localization.StringTable.TextSlot121() : global::Localization.StringTable.TextSlot120();
            // If the manager declines to close with this message, the method stops with the flag
            // already set. The help text then waits until danger clears and comes back.
            if (!menu.CloseWithMessage(reason)) return;
            // Command mode is switched off before the help text is shown. The primary control
            // label is spliced into both strings passed to Localize.
            ambientDirector2?.SetCommandMode(false);
            string keyLabel = controlBindings?.GetPrimaryLabel() ?? string.Empty;
            ShowHelpText(Localize(global::Localization.StringTable.TextSlot122() + keyLabel + global::Localization.StringTable.TextSlot123(), global::Localization.StringTable.TextSlot124() + keyLabel + global::Localization.StringTable.TextSlot125()));
        }

        /// <summary>
        /// The menu stays shut while the mod is off, the player is busy or lacks control,
        /// arrestController is active, or a vehicle session has a target. That last case is the one
        /// where Tick2 uses the primary control to cancel the session.
        /// </summary>
        bool CanOpenMenu()
        {
            if (!isInitialized || config == null || !config.ModEnabled) return false;
            if (IsPlayerBusy()) return false;
            if (arrestController?.IsActive() ?? false) return false;
            if (HasVehicleLink() && (ambientDirector2?.HasSessionTarget() ?? false)) return false;
            GTA.Ped player = GTA.Game.Player?.Character;
            return
                        player != null &&
                        player.Exists() &&
                        !player.IsDead &&
                        GTA.Game.Player.CanControlCharacter;
        }

        RadialMenuUI.RadialMenuDef? BuildMainMenu()
        {
            // A live vehicle link with driver and passenger seated takes precedence and gets the
            // ped menu before the player is even looked up.
            if (HasVehicleLink() && (ambientDirector2?.IsDriverAndPassengerSeated() ?? false)) return BuildPedMenu();
            GTA.Ped player = GTA.Game.Player?.Character;
            // With no player there is no menu.
            if (player == null || !player.Exists()) return null;

            // The crowd menu wins whenever an interaction partner with options exists. It builds
            // the fallback menu internally as its back menu.
            RadialMenuUI.RadialMenuDef crowdMenu = BuildCrowdMenu(player);
            if (crowdMenu != null) return crowdMenu;

            return BuildFallbackMenu(player);
        }

        RadialMenuUI.RadialMenuDef? BuildFallbackMenu(GTA.Ped player)
        {
            // Eight-slot menu. Each block below adds at most one entry at a fixed slot, counts it
            // in entryCount and notes it in entryLog.
            var menu = new RadialMenuUI.RadialMenuDef(global::Localization.StringTable.TextSlot126(), MenuSlotsA).WithTheme(menuTheme);
            int entryCount = 0;
            List<string> entryLog = new List<string>();



            // Strict mode offers the player's ped entry and any other mode offers the exit entry.
            // This entry keeps the slot its builder gives it.
            RadialMenuUI.RadialEntryDef? pedEntry = App.PhoneSettings.ModeResolver.IsStrictMode(activation)
                ? BuildPedMenu(player)
                : BuildExitEntry();
            if (pedEntry != null)
            {
                menu.AddEntry(pedEntry);
                entryCount++; entryLog.Add(string.Format(global::Localization.StringTable.TextSlot127(), ModeNone));
            }

            // The two conditions exclude each other. Abilities need the player outside a vehicle
            // and not fighting. Follower commands need the player outside a vehicle, fighting, and
            // at least one idle follower. Both use slot ModeSix.
            bool canUseAbilities = !player.IsInVehicle()
                      && !player.IsInCombat && !player.IsInMeleeCombat && !player.IsShooting;
            bool canCommandFollowers = !player.IsInVehicle()
                      && (ambientDirector2 != null)
                      && (ambientDirector2.IdleFollowerCount() > 0)
                      && (player.IsInCombat || player.IsInMeleeCombat || player.IsShooting);
            RadialMenuUI.RadialEntryDef? actionEntry = canUseAbilities ? BuildAbilitiesSubmenu()
                : (canCommandFollowers ? BuildVariantEntry() : null);
            if (actionEntry != null)
            {
                menu.AddEntry(actionEntry.AtSlot(ModeSix));
                entryCount++;
                entryLog.Add(string.Format(global::Localization.StringTable.TextSlot128(), canUseAbilities ? global::Localization.StringTable.TextSlot130() : global::Localization.StringTable.TextSlot129(), ModeSix));
            }


            // The orders entry and the followers submenu both need at least one follower. The
            // submenu is still left out when none of the followers exists and is alive.
            if (ambientDirector2 != null && ambientDirector2.FollowerCount() > 0)
            {
                menu.AddEntry(BuildOrdersEntry().AtSlot(1));
                entryCount++;
                entryLog.Add(string.Format(global::Localization.StringTable.TextSlot131(), ModeOne));
                RadialMenuUI.RadialEntryDef? followersEntry = BuildNearbyPedsSubmenu();
                if (followersEntry != null)
                {
                    menu.AddEntry(followersEntry.AtSlot(ModeSeven));
                    entryCount++;
                    entryLog.Add(string.Format(global::Localization.StringTable.TextSlot132(), ModeSeven));
                }
            }


            // The faction menu takes precedence. The lieutenant entry is tried only when the
            // faction menu is off or gangRegistry is missing, and both use slot 2.
            if (ShouldUseFactionMenu() && gangRegistry != null)
            {
                menu.AddEntry(BuildMainMenu2().AtSlot(ModeTwo));
                entryCount++; entryLog.Add(string.Format(global::Localization.StringTable.TextSlot133(), ModeTwo));
            }
            else if (HasGangLoadout() && phoneOperations != null)
            {
                RadialMenuUI.RadialEntryDef? lieutenantEntry = BuildLieutenantMenu();
                if (lieutenantEntry != null)
                {
                    menu.AddEntry(lieutenantEntry.AtSlot(ModeTwo));
                    entryCount++;
                    entryLog.Add(string.Format(global::Localization.StringTable.TextSlot134(), ModeTwo));
                }
            }

            // Slot ModeThree holds the nearby ped entry whenever BuildNearbyPedMenu returns one,
            // regardless of followers or faction.
            RadialMenuUI.RadialEntryDef? nearbyEntry = BuildNearbyPedMenu(player);
            if (nearbyEntry != null)
            {
                menu.AddEntry(nearbyEntry.AtSlot(ModeThree));
                entryCount++;
                entryLog.Add(string.Format(global::Localization.StringTable.TextSlot135(), ModeThree));
            }

            // The per-step messages are dropped and the log is rebuilt from the menu itself, so it
            // shows each entry's real id and slot.
            entryLog.Clear();
            foreach (var entry in menu.Entries)
                entryLog.Add(string.Format(global::Localization.StringTable.TextSlot128(), entry.Id, entry.SlotIndex));

            // The state is logged even when the menu comes out empty.
            LogMenuState(entryCount, entryLog);

            // An empty menu yields null instead of an eight-slot ring with no entries.
            if (entryCount == 0) return null;

            return menu;
        }

        void LogMenuState(int entryCount, List<string>? entryLog)
        {

            // Counts peds within 50 units, only for the log line.
            int nearbyCount = GetNearbyPeds(50f).Count;

            // This local is always false, so the last flag in the log always reads as the false
            // text.
            bool pending = false;

            // The follower count is logged as -1 while ambientDirector2 is null. A null entryLog
            // is joined as an empty list.
            string state = string.Format(global::Localization.StringTable.TextSlot136(), entryCount, string.Join(global::Localization.StringTable.TextSlot137(), entryLog ?? new List<string>())) +
                         string.Format(global::Localization.StringTable.TextSlot138(), ambientDirector2?.FollowerCount() ?? -1) +
                         global::Localization.StringTable.TextSlot139() + (ShouldUseFactionMenu() ? global::Localization.StringTable.TextSlot141() : global::Localization.StringTable.TextSlot140()) +
                         string.Format(global::Localization.StringTable.TextSlot142(), nearbyCount) +
                         global::Localization.StringTable.TextSlot143() + ((config?.DeveloperMode ?? false) ? global::Localization.StringTable.TextSlot141() : global::Localization.StringTable.TextSlot140()) +
                         global::Localization.StringTable.TextSlot144() + (pending ? global::Localization.StringTable.TextSlot141() : global::Localization.StringTable.TextSlot140());
            // LogState receives two messages built around the same state text.
            Helpers.DebugUtils.LogState(config,
                global::Localization.StringTable.TextSlot145() + state,
                global::Localization.StringTable.TextSlot146() + state + global::Localization.StringTable.TextSlot147());
        }

        bool ShouldUseFactionMenu()
        {
            // The decision rests entirely on WitnessDetector.IsPlayerInGang reading config.
            // BuildFallbackMenu and LogMenuState both use it.
            return global::ActionDispatch.WitnessDetector.IsPlayerInGang(config);
        }

        RadialMenuUI.RadialMenuDef? BuildCrowdMenu(GTA.Ped player, GTA.Ped? target = null)
        {
            if (ambientDirector2 == null) return null;

            // A nearby seller suppresses the crowd menu entirely and logs the reason, so
            // BuildMainMenu falls back.
            if (ambientDirector2.HasNearbySeller(player))
            {
                Helpers.DebugUtils.LogState(config, global::Localization.StringTable.TextSlot148(), global::Localization.StringTable.TextSlot149());
                return null;
            }

            // An explicit target, such as the one OnCrowdPedConfirmed passes, skips partner
            // resolution.
            GTA.Ped? partner = target ?? ambientDirector2.ResolveInteractionPartner(player);
            if (partner == null || !partner.Exists()) return null;


            List<(string, string, GTA.Ped, Action)> options;
            string label;
            // Each option is a tuple of text, key, ped and action. The label output is stored in
            // customLabel once the menu is being built.
            options = ambientDirector2.BuildInteractionOptions(player, partner, false, out label);
            // No options means no crowd menu, and none of the shared state below is touched.
            if (options.Count == 0) return null;


            // From here on a menu will be built, so the shared target fields and the id-to-key map
            // are reset for it.
            lastTargetPed = partner;
            currentPed = partner;
            localizedStrings.Clear();


            // Only candidates that exist and are alive are kept.
            List<GTA.Ped> candidates = ambientDirector2.GetNearbyCandidates(player).Where(static (_) => _.Exists() && !_.IsDead).ToList();

            // When no candidate survives, the partner alone is tracked.
            ambientDirector2.TrackCandidates(candidates.Count > 0 ? (IEnumerable<GTA.Ped>)candidates : new[] { partner });
            // Built before the slot math because a back entry is reserved only when a back menu
            // exists.
            var backMenu = BuildFallbackMenu(player);
            // Worked example with five options and three candidates: pickSlots is 1, optionCount 5
            // and usedSlots 6. Six is even, so with a back menu addBack is true and slotCount is
            // 7. ClampSlotCount gives 8, and BuildSlotIndices skips the middle slot 4, yielding
            // 0,1,2,3,5,6,7. Options take 0 to 3 and 5, the picker takes 6, and back takes 7.
            int pickSlots = candidates.Count > 1 ? 1 : 0;
            // Options are capped so that options plus picker never exceed 11, which still fits a
            // 12-slot ring when a back entry is added.
            int optionCount = Math.Min(options.Count, 11 - pickSlots);
            int usedSlots = optionCount + pickSlots;
            // When a back menu exists, the back entry is added only for an even count, so the ring
            // always holds an odd number of entries.
            bool addBack = (backMenu != null && usedSlots % 2 == 0);
            int slotCount = usedSlots + (addBack ? 1 : 0);
            int menuSize = ClampSlotCount(slotCount);
            List<int> slots = BuildSlotIndices(slotCount, menuSize);
            Helpers.DebugUtils.LogState(config,
                                                     string.Format(global::Localization.StringTable.TextSlot150(), partner.Handle),
                                                     string.Format(global::Localization.StringTable.TextSlot151(), partner.Handle, optionCount, options.Count) +
                                                     string.Format(global::Localization.StringTable.TextSlot152(), slotCount, menuSize, string.Join(global::Localization.StringTable.TextSlot153(), slots)) +
                                                     string.Format(global::Localization.StringTable.TextSlot154(), menuSize / 2, addBack) +
                                                     global::Localization.StringTable.TextSlot155());


            var menu = new RadialMenuUI.RadialMenuDef(global::Localization.StringTable.TextSlot156(), menuSize).WithTheme(menuTheme);

            if (backMenu != null)
            {
                // Attached only when the fallback menu had entries, because BuildFallbackMenu
                // returns null otherwise.
                menu.WithBackMenu(backMenu);
            }
            // The partner's icon, when ambientDirector2 has one, fills the menu center.
            if (ambientDirector2.TryGetPedIcon(partner, out var centerIcon))
            {

                menu.WithCenterRuntimeIcon(centerIcon, centerIcon);
            }
            customLabel = label;

            int index = 0;
            // The back icon is reserved up front, and so is the picker icon when a picker exists.
            // MakeUniqueLabel therefore never gives either icon to an option, and comparison
            // ignores case.
            System.Collections.Generic.HashSet<string> usedIcons = new(StringComparer.OrdinalIgnoreCase)
            {

                global::Localization.StringTable.TextSlot157(),
            };
            if (candidates.Count > 1) usedIcons.Add(global::Localization.StringTable.TextSlot158());
            foreach ((string text, string key, _, Action action) in options.Take(optionCount))

            {

                string icon = MakeUniqueLabel(text, usedIcons);
                // Entry ids are a fixed prefix plus the option index in invariant culture.
                // localizedStrings maps each id to its key when the key is not blank.
                string entryId = global::Localization.StringTable.TextSlot159() + index.ToString(CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(key)) localizedStrings[entryId] = key;
                // slots[index] stays in range because BuildSlotIndices returns slotCount indices,
                // and index never passes options plus picker plus back.
                var entry = new RadialMenuUI.RadialEntryDef(entryId, slots[index])
                    {
                        Label = text,
                    }.WithIcon(icon)

                    .OnConfirmed((_) => action());
                menu.AddEntry(entry);
                index++;
            }
            // Cleared on every build, even without a picker, so handles from an earlier crowd menu
            // no longer resolve in the picker callbacks.
            pedsByHandle.Clear();
            if (candidates.Count > 1)
            {
                var pickEntry = new RadialMenuUI.RadialEntryDef(global::Localization.StringTable.TextSlot158(), slots[index])
                    {
                        Label = Localize(global::Localization.StringTable.TextSlot160(), global::Localization.StringTable.TextSlot161()),
                    }.WithIcon(global::Localization.StringTable.TextSlot158());
                foreach (GTA.Ped candidate in candidates)
                {
                    pedsByHandle[candidate.Handle] = candidate;
                    // Variant values are ped handles written in invariant culture.
                    // OnCrowdPedConfirmed and OnCrowdPedHovered parse them back the same way and
                    // look them up here.
                    pickEntry.AddVariant(candidate.Handle.ToString(CultureInfo.InvariantCulture), GetPedLabel(candidate));
                }
                menu.AddEntry(pickEntry.OnConfirmed(OnRadialVariantSelected));
                index++;
            }







            if (addBack)
            {
                // The back entry runs OnRadialMenuAction and keeps the menu open after confirm.
                // Its icon is the one reserved in usedIcons.
                var backEntry = new RadialMenuUI.RadialEntryDef(global::Localization.StringTable.TextSlot162(),
                        slots[index])
                    {
                        Label = Localize(global::Localization.StringTable.TextSlot163(), global::Localization.StringTable.TextSlot164()),
                    }.WithIcon(global::Localization.StringTable.TextSlot157())
                    .OnConfirmed(OnRadialMenuAction)
                    .KeepOpenAfterConfirm();
                menu.AddEntry(backEntry);
            }

            // Stored so the hover callback can later change this menu's center icon.
            activeMenu = menu;
            return menu;
        }

        static int ClampSlotCount(int slotCount)
        {
            // Ring size is one more than the entry count, at least 4 and at most 12, with 11
            // bumped to 12. For example, 1 entry gives 4, 7 give 8, and 10 or 11 give 12.
            int size = Math.Max(4, slotCount + 1);
            if (size == 11) size++;
            return Math.Min(12, size);
        }

        static List<int> BuildSlotIndices(int count, int size)
        {
            // Returns the first count indices of 0 to size-1 with size/2 left out, so count 3 with
            // size 4 gives 0,1,3. ClampSlotCount keeps size at least count+1 or at 12 for 11
            // entries, so enough indices always remain.
            int middle = size / 2;
            return Enumerable.Range(0, size)
                .Where(_ => _ != middle)
                .Take(count)
                .ToList();
        }

        void OnCrowdPedConfirmed(string? value)
        {
            GTA.Ped player = GTA.Game.Player?.Character;
            if (player == null || !player.Exists()) return;
            int handle;
            // Silently ignores values that are not integers, handles missing from pedsByHandle,
            // and peds that are gone or dead.
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out handle)
                || !pedsByHandle.TryGetValue(handle, out GTA.Ped ped)
                || ped == null || !ped.Exists() || ped.IsDead)
                return;

            // Rebuilding with this ped as the explicit target also resets pedsByHandle, currentPed
            // and activeMenu. The new menu then replaces the open one.
            var menu = BuildCrowdMenu(player, ped);
            if (menu != null)
            {
                radialMenuManager?.ReplaceMenu(menu);
            }
        }

        void OnCrowdPedHovered(string? value)
        {
            if (activeMenu == null || ambientDirector2 == null) return;
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int handle)
                || !pedsByHandle.TryGetValue(handle, out GTA.Ped ped))
                return;

            // currentPed follows the hovered ped with no existence check, unlike the confirm path.
            currentPed = ped;
            if (ambientDirector2.TryGetPedIcon(ped, out string icon))
            {
                activeMenu.WithCenterRuntimeIcon(icon, icon);
                return;
            }
            // A ped with no icon clears the center instead of leaving the previous ped's icon.
            activeMenu.WithCenterRuntimeIcon(null, null);
        }

        string GetPedCategoryLabel(string? name)
        {


            // Null is treated as empty, and the name is matched in its invariant lower-case form.
            string lower = (name ?? string.Empty).ToLowerInvariant();
            // Groups are tried from top to bottom and the first substring hit decides, so a name
            // matching two groups gets the earlier group's label.
            if (lower.Contains(global::Localization.StringTable.TextSlot165()) || lower.Contains(global::Localization.StringTable.TextSlot166()) || lower.Contains(global::Localization.StringTable.TextSlot167()))
                return global::Localization.StringTable.TextSlot168();
            if (lower.Contains(global::Localization.StringTable.TextSlot169()) || lower.Contains(global::Localization.StringTable.TextSlot170()))
                return global::Localization.StringTable.TextSlot171();
            if (lower.Contains(global::Localization.StringTable.TextSlot172()) || lower.Contains(global::Localization.StringTable.TextSlot173()))
                return global::Localization.StringTable.TextSlot174();
            if (lower.Contains(global::Localization.StringTable.TextSlot175()) || lower.Contains(global::Localization.StringTable.TextSlot176()))
                return global::Localization.StringTable.TextSlot177();
            if (lower.Contains(global::Localization.StringTable.TextSlot178()) || lower.Contains(global::Localization.StringTable.TextSlot179()))
                return global::Localization.StringTable.TextSlot180();
            if (lower.Contains(global::Localization.StringTable.TextSlot181()) || lower.Contains(global::Localization.StringTable.TextSlot182()))
                return global::Localization.StringTable.TextSlot183();
            if (lower.Contains(global::Localization.StringTable.TextSlot184()) || lower.Contains(global::Localization.StringTable.TextSlot185()))
                return global::Localization.StringTable.TextSlot186();
            if (lower.Contains(global::Localization.StringTable.TextSlot187()) || lower.Contains(global::Localization.StringTable.TextSlot188()) || lower.Contains(global::Localization.StringTable.TextSlot189()) || lower.Contains(global::Localization.StringTable.TextSlot190()) || lower.Contains(global::Localization.StringTable.TextSlot191()))
                return global::Localization.StringTable.TextSlot192();
            if (lower.Contains(global::Localization.StringTable.TextSlot193()) || lower.Contains(global::Localization.StringTable.TextSlot194()))
                return global::Localization.StringTable.TextSlot195();
            if (lower.Contains(global::Localization.StringTable.TextSlot196()) || lower.Contains(global::Localization.StringTable.TextSlot197()) || lower.Contains(global::Localization.StringTable.TextSlot198()))
                return global::Localization.StringTable.TextSlot199();
            if (lower.Contains(global::Localization.StringTable.TextSlot200()) || lower.Contains(global::Localization.StringTable.TextSlot201()))
                return global::Localization.StringTable.TextSlot202();
            if (lower.Contains(global::Localization.StringTable.TextSlot203()) || lower.Contains(global::Localization.StringTable.TextSlot204()))
                return global::Localization.StringTable.TextSlot205();
            if (lower.Contains(global::Localization.StringTable.TextSlot206()) || lower.Contains(global::Localization.StringTable.TextSlot207()) || lower.Contains(global::Localization.StringTable.TextSlot208()) || lower.Contains(global::Localization.StringTable.TextSlot209()))
                return global::Localization.StringTable.TextSlot210();
            if (lower.Contains(global::Localization.StringTable.TextSlot211()) || lower.Contains(global::Localization.StringTable.TextSlot212()))
                return global::Localization.StringTable.TextSlot213();
            // A name that matches nothing gets the same label as the TextSlot193 group.
            return global::Localization.StringTable.TextSlot195();
        }

        string MakeUniqueLabel(string? name, HashSet<string>? used)
        {
            string label = GetPedCategoryLabel(name);
            // HashSet.Add returns false for a label already taken. BuildCrowdMenu's set compares
            // without case.
            if (used.Add(label))
                return label;





            // FirstOrDefault with used.Add as its predicate claims the first fallback not yet in
            // the set, adding it while testing. If every fallback is taken, the category label is
            // returned again even though it is already used.
            string fallback = fallbackLabels.FirstOrDefault(used.Add) ?? label;
            // Every substitution is logged with the name, the wanted label and the chosen one.
            Helpers.DebugUtils.LogDetailed(
                config,
                global::Localization.StringTable.TextSlot214() + name +
                global::Localization.StringTable.TextSlot215() + label +
                global::Localization.StringTable.TextSlot216() + fallback);
            return fallback;
        }

        RadialMenuUI.RadialEntryDef BuildAbilitiesSubmenu()
        {


            // Four-slot submenu with one entry in each of slots 0 to 3, each wired to its own
            // handler.
            var submenu = new RadialMenuUI.RadialMenuDef(global::Localization.StringTable.TextSlot217(), MenuSlotsB).WithTheme(menuTheme);
            submenu.AddEntry(CreateEntryWithAction(global::Localization.StringTable.TextSlot218(), ModeNone, Localize(global::Localization.StringTable.TextSlot219(), global::Localization.StringTable.TextSlot220()),
                global::Localization.StringTable.TextSlot218(), HandlePrimaryRadialOption));
            submenu.AddEntry(CreateEntryWithAction(global::Localization.StringTable.TextSlot221(), ModeOne, Localize(global::Localization.StringTable.TextSlot222(), global::Localization.StringTable.TextSlot223()),
                global::Localization.StringTable.TextSlot221(), HandleSecondaryRadialOption));
            submenu.AddEntry(CreateEntryWithAction(global::Localization.StringTable.TextSlot224(), ModeTwo, Localize(global::Localization.StringTable.TextSlot225(), global::Localization.StringTable.TextSlot226()),
                global::Localization.StringTable.TextSlot224(), HandleTertiaryRadialOption));
            submenu.AddEntry(CreateEntryWithAction(global::Localization.StringTable.TextSlot227(), ModeThree, Localize(global::Localization.StringTable.TextSlot228(), global::Localization.StringTable.TextSlot229()),
                global::Localization.StringTable.TextSlot227(), HandleQuaternaryRadialOption));
            // The parent entry sits at slot ModeSix, the same slot BuildFallbackMenu pins with
            // AtSlot.
            return new RadialMenuUI.RadialEntryDef(global::Localization.StringTable.TextSlot230(), ModeSix)
                {
                    Label = Localize(global::Localization.StringTable.TextSlot231(), global::Localization.StringTable.TextSlot232()),
                }
                .WithIcon(global::Localization.StringTable.TextSlot233())
                .WithSubmenu(submenu);
        }

        RadialMenuUI.RadialEntryDef BuildVariantEntry()
        {
            // A single entry at slot ModeSix whose four variants all confirm through
            // HandleConvoyRadialOption.
            return new RadialMenuUI.RadialEntryDef(global::Localization.StringTable.TextSlot234(), ModeSix)
                {
                    Label = Localize(global::Localization.StringTable.TextSlot235(), global::Localization.StringTable.TextSlot236()),
                }
                .WithIcon(global::Localization.StringTable.TextSlot237())
                .AddVariant(global::Localization.StringTable.TextSlot238(), Localize(global::Localization.StringTable.TextSlot239(), global::Localization.StringTable.TextSlot240()))
                .AddVariant(global::Localization.StringTable.TextSlot241(), Localize(global::Localization.StringTable.TextSlot242(), global::Localization.StringTable.TextSlot243()))
                .AddVariant(global::Localization.StringTable.TextSlot244(), Localize(global::Localization.StringTable.TextSlot245(), global::Localization.StringTable.TextSlot246()))
                .AddVariant(global::Localization.StringTable.TextSlot247(), Localize(global::Localization.StringTable.TextSlot248(), global::Localization.StringTable.TextSlot249()))
                .OnConfirmed(HandleConvoyRadialOption);
        }

        RadialMenuUI.RadialEntryDef BuildOrdersEntry()
        {
            // ambientDirector2 is used here with no null check. BuildFallbackMenu calls this only
            // after confirming it is non-null and has followers.
            bool hasIdleFollowers = ambientDirector2.IdleFollowerCount() > 0;
            // One variant is always present.
            var entry = new RadialMenuUI.RadialEntryDef(global::Localization.StringTable.TextSlot250(), ModeOne)
                {
                    Label = Localize(global::Localization.StringTable.TextSlot251(), global::Localization.StringTable.TextSlot252()),
                }
                .WithIcon(global::Localization.StringTable.TextSlot253())
                .AddVariant(global::Localization.StringTable.TextSlot98(), Localize(global::Localization.StringTable.TextSlot254(), global::Localization.StringTable.TextSlot255()));
            // Five more variants appear only when at least one follower is idle.
            if (hasIdleFollowers)
            {
                entry.AddVariant(global::Localization.StringTable.TextSlot96(), Localize(global::Localization.StringTable.TextSlot256(), global::Localization.StringTable.TextSlot257()))
                    .AddVariant(global::Localization.StringTable.TextSlot258(), Localize(global::Localization.StringTable.TextSlot259(), global::Localization.StringTable.TextSlot260()))
                    .AddVariant(global::Localization.StringTable.TextSlot261(), Localize(global::Localization.StringTable.TextSlot262(), global::Localization.StringTable.TextSlot263()))
                    .AddVariant(global::Localization.StringTable.TextSlot94(), Localize(global::Localization.StringTable.TextSlot264(), global::Localization.StringTable.TextSlot265()))
                    .AddVariant(global::Localization.StringTable.TextSlot179(), Localize(global::Localization.StringTable.TextSlot266(), global::Localization.StringTable.TextSlot267()));
            }
            // The last variant needs at least one follower, idle or not.
            if (ambientDirector2.FollowerCount() > 0)
            {
                entry.AddVariant(global::Localization.StringTable.TextSlot268(), Localize(global::Localization.StringTable.TextSlot269(), global::Localization.StringTable.TextSlot270()));
            }
            // Every variant confirms through HandleMainRadialMenu.
            return entry.OnConfirmed(HandleMainRadialMenu);
        }

        RadialMenuUI.RadialEntryDef? BuildNearbyPedsSubmenu()
        {
            // At most MenuSlotsC (7) living followers are shown. Together with the exit entry they
            // fill all eight slots.
            var followers = ambientDirector2.GetFollowers()
                .Where(_ => _.Exists() && !_.IsDead)
                .Take(MenuSlotsC)
                .ToList();
            // With no living follower there is no submenu, and trackedPeds keeps its previous
            // contents.
            if (followers.Count == 0) return null;
            // trackedPeds is rebuilt to hold exactly the followers shown.
            trackedPeds.Clear();
            foreach (GTA.Ped follower in followers) trackedPeds[follower.Handle] = follower;
            ambientDirector2?.TrackCandidates(followers);
            var submenu = new RadialMenuUI.RadialMenuDef(global::Localization.StringTable.TextSlot271(), MenuSlotsA).WithTheme(menuTheme);
            int slot = 0;
            foreach (GTA.Ped follower in followers)
            {
                // Each follower gets its own context object. Its GetPrompt supplies the entry's
                // runtime icon and its HandleSelection runs on confirm, so each callback keeps its
                // own target.
                var context = new PromptMenuContext();
                context.Owner = this;
                // Slot 4 is skipped because the exit entry takes slot MenuSlotsB (4). Three
                // followers take 0,1,2, and seven take 0 to 3 and 5 to 7.
                if (slot == 4) slot++;
                context.Target = follower;
                // Entry ids combine a fixed prefix with the follower's handle in invariant
                // culture.
                var entry = new RadialMenuUI.RadialEntryDef(global::Localization.StringTable.TextSlot272() + context.Target.Handle.ToString(CultureInfo.InvariantCulture), slot)
                {
                    Label = GetPedLabel(context.Target),
                };
                entry.WithIcon(global::Localization.StringTable.TextSlot171())
                    .WithRuntimeIconProvider(context.GetPrompt);
                submenu.AddEntry(entry.OnConfirmed(context.HandleSelection));
                slot++;
            }
            submenu.AddEntry(new RadialMenuUI.RadialEntryDef(global::Localization.StringTable.TextSlot273(), MenuSlotsB)
                {
                    Label = Localize(global::Localization.StringTable.TextSlot274(), global::Localization.StringTable.TextSlot275()),
                }
                .WithIcon(global::Localization.StringTable.TextSlot276())
                .OnConfirmed(HandleExitRadialOption));
            // The returned entry sits at slot MenuSlotsC, the same slot BuildFallbackMenu pins
            // with ModeSeven.
            return new RadialMenuUI.RadialEntryDef(global::Localization.StringTable.TextSlot277(), MenuSlotsC)
                {
                    Label = Localize(global::Localization.StringTable.TextSlot278(), global::Localization.StringTable.TextSlot279()),
                }
                .WithIcon(global::Localization.StringTable.TextSlot280())
                .WithSubmenu(submenu);
        }
    }
}
