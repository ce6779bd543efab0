/*
 * Builds and connects the script's subsystems when the script starts, and tracks which faction the
 * player belongs to as the player character changes. The constructor subscribes to Tick, Aborted
 * and KeyDown, and loads the config. It then creates the territory, economy, gang, convoy, menu
 * and phone services and binds each one's callbacks to methods of this class or of the other
 * services, so construction order matters. OnProtagonistChanged, EnsureAffiliationSet and
 * ResolveGangFromModel rewrite the player group type and gang list stored in the config, then
 * rebuild relationships and phone reinforcement. IsPlayerBusy and IsControlBlocked combine the
 * state of the subsystems into single yes/no gates that other code receives as delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Animations;
using App.MilitaryPatrols;
using App.PhoneSettings;
using App.Reporting;
using ActionDispatch;
using GTA;
using GTA.Native;
using GTA.UI;
using InteractV.Configuration;
using InteractV.Data;
using InteractV.DevTools;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.LLM;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Economy;
using InteractV.UI;
using Localization;
using Support;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Looked up with ordinal comparison, so keys match only when case and characters are
        /// exactly equal.
        /// </summary>
        private readonly Dictionary<string, string> localizedStrings = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<int, Ped> pedsByHandle = new Dictionary<int, Ped>();
        private readonly Dictionary<int, Ped> trackedPeds = new Dictionary<int, Ped>();
        private readonly Dictionary<int, Ped> ambushPeds = new Dictionary<int, Ped>();
        private readonly Dictionary<int, Ped> ambientPeds = new Dictionary<int, Ped>();
        private int focusedHandle = -1;
        private readonly AnimTestSpec TestSpec = new AnimTestSpec();
        private Random random = new Random();
        private int nextSlowScanTime = 250;
        private int nextSlowTickTime = 500;
        private int currentModelHash = 225514697;
        /// <summary>
        /// Default group type and gang list, replaced by the config values during construction.
        /// OnProtagonistChanged falls back to them for a protagonist that has no
        /// CharacterAffiliations entry.
        /// </summary>
        private string playerGroupType = StringTable.gr();
        private List<GangId> playerGangs = new List<GangId> { GangId.Family };
        private readonly Dictionary<int, int> copCallCooldowns = new Dictionary<int, int>();
        private Dictionary<string, SceneDefinition> loadedScenes = new Dictionary<string, SceneDefinition>();
        private Dictionary<int, int> beefCooldowns = new Dictionary<int, int>();
        private Dictionary<int, int> cooldownEnds = new Dictionary<int, int>();
        private Dictionary<string, int> cooldowns = new Dictionary<string, int>();
        private readonly Dictionary<int, int> cooldownTicks = new Dictionary<int, int>();
        private readonly Dictionary<int, int> pairCooldowns = new Dictionary<int, int>();
        private readonly Dictionary<int, int> allyCooldowns = new Dictionary<int, int>();
        private readonly Dictionary<int, int> ConfrontPedHandles = new Dictionary<int, int>();
        private readonly Dictionary<int, int> ConfrontExpiry = new Dictionary<int, int>();
        private readonly Dictionary<string, GangLimit> pendingSmsBatches = new Dictionary<string, GangLimit>();
        /// <summary>
        /// Case-insensitive set that RegisterNativeName uses to request each model name only once.
        /// "Name" and "NAME" count as the same entry.
        /// </summary>
        private readonly HashSet<string> registeredNatives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Ped> alliesA = new List<Ped>();
        private readonly List<Ped> alliesB = new List<Ped>();
        private readonly List<Ped> bystanderPeds = new List<Ped>();
        private readonly Dictionary<int, PedStateMachine> _weaponPickupMachines = new Dictionary<int, PedStateMachine>();
        private int lastFailLogTime = -1500;
        private readonly HashSet<int> blipPedIds = new HashSet<int>();
        private readonly HashSet<int> dismissedPedIds = new HashSet<int>();
        private readonly Dictionary<int, PedBehaviorState> pedBehaviors = new Dictionary<int, PedBehaviorState>();
        private readonly Dictionary<int, int> pedCooldowns = new Dictionary<int, int>();
        private readonly Dictionary<int, PedOwnerContext> activeTasks = new Dictionary<int, PedOwnerContext>();
        private readonly Dictionary<int, int> fallMarkers = new Dictionary<int, int>();
        private readonly Dictionary<int, int> disarmCooldowns = new Dictionary<int, int>();
        private readonly Dictionary<int, int> claimCooldowns = new Dictionary<int, int>();
        private readonly HashSet<int> flaggedPeds = new HashSet<int>();
        private readonly Dictionary<int, WeaponHash> intendedWeapons = new Dictionary<int, WeaponHash>();
        private int slowdownStartTime = -1;
        private readonly Dictionary<int, DebugTextEntry> debugTexts = new Dictionary<int, DebugTextEntry>();
        private readonly Dictionary<int, int> cooldownUntil = new Dictionary<int, int>();
        private readonly Dictionary<int, int> combatStartTimes = new Dictionary<int, int>();
        private readonly Dictionary<int, string> pedDialogueKeys = new Dictionary<int, string>();
        private readonly Dictionary<int, MovementContext> pedMoodStates = new Dictionary<int, MovementContext>();
        /// <summary>
        /// The range tables match keys regardless of case.
        /// </summary>
        private readonly Dictionary<string, float> anyGroupRanges = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, float> sameGroupRanges = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, float> differentGroupRanges = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, float> openSideARanges = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, float> openSideBRanges = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Compares case-insensitively, like the range tables above it.
        /// </summary>
        private readonly HashSet<string> involvedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private int ruleCacheInteractionCount = -1;
        private readonly HashSet<int> activeTargetIds = new HashSet<int>();
        private readonly HashSet<int> lockedPedIds = new HashSet<int>();
        private readonly Dictionary<int, int> lastInteractionTime = new Dictionary<int, int>();
        private readonly Dictionary<int, PedStateMachine> fallbackStateMachines = new Dictionary<int, PedStateMachine>();
        private readonly Dictionary<string, int> logTimestamps = new Dictionary<string, int>();
        private readonly Dictionary<int, (string Text, int UntilMs)> debugTexts2 = new Dictionary<int, (string, int)>();
        private readonly Dictionary<int, int> copCheckTimes = new Dictionary<int, int>();
        private int lastHealth = -1;
        private readonly HashSet<int> handledActorHandles = new HashSet<int>();
        private List<(Interaction Interaction, int Priority)> pendingInteractions = new List<(Interaction, int)>();
        private readonly CooldownGate eventBus = new CooldownGate();
        private int lastInteractionId = -1;
        private readonly Dictionary<int, FleeingPedState> fleeingPeds = new Dictionary<int, FleeingPedState>();
        private readonly HashSet<Interaction> blockedInteractions = new HashSet<Interaction>();
        private readonly Dictionary<int, ConvoyContext> convoyContexts = new Dictionary<int, ConvoyContext>();
        /// <summary>
        /// Runs the setup in dependency order. Any service whose method is bound as a callback must
        /// exist before the line that binds it. The config can be null; only the block at 113
        /// checks for that, and every later constructor still receives it.
        /// </summary>
        public InteractVScript()
        {
            lastGreetingTime = Game.GameTime;

            // The logger is started, the feed cleared and PedQuery reset before the event handlers
            // are attached and before anything is loaded.
            FileLogger.Start2();
            ClearFeed();
            PedQuery.ResetAll();
            Tick += OnTick2;
            Aborted += OnAborted;
            KeyDown += InternalOnKeyDown;
            // When this returns null, isInitialized is not set, no territory is created, and the
            // faction fields keep their defaults.
            config = ConfigPersistence.LoadConfig();
            pedVehicleScanner = new PedVehicleScanner(LogDebugMessage);
            if (config != null)
            {
                DiscordReporter.Configure(config.BugReportEnabled, config.BugReportWebhookUrl, GetLanguage, ShowNotification);
                // Applies the faction first, so the group type and gangs copied into the fields
                // just below already reflect the current player.
                new PlayerAffiliationManager(config).ApplyFactionForCurrentPlayer();
                isInitialized = true;
                StateTuning.Enabled = config.DeveloperMode;
                TestSpec.Load(StateTuning.Enabled);
                if (config.DeveloperMode)
                {
                    devProfiler = new DevProfiler();
                }
                PedUtils.ActiveConfig = config;
                PedStateRegistry.ActiveConfig = config;
                playerGroupType = config.PlayerGroupType;
                // Copies the list, so the fallback stays the same when the config's list is later
                // replaced or changed. A null list in the config becomes an empty one.
                playerGangs = new List<GangId>(config.PlayerGangAffiliations ?? new List<GangId>());
                explicitAffiliation = config.PlayerAffiliationExplicit;

                // With territory disabled, the territory and dog ally managers are not created
                // here. Every later block guarded by `territory != null` is then skipped.
                if (config.EnableTerritory)
                {
                    territory = new TerritoryEngine(config);
                    PedQuery.gxu = territory.TrySendReleasedPedToFactionSpot;
                    dogAllies = new DogAllyManager(config);
                }
                if (config.EnableLogs)
                {
                    DebugUtils.Log(config, string.Format(StringTable.gS(), RestrictionGate.GetRestrictionLabel(), config.PlayerInvolvement) +
                      string.Format(StringTable.gs(), config.EffectivePlayerInvolvement));
                }
            }
            LoadScenes();
            // Receives territory even when it was not created. The services below then take the
            // config, the shared Random and the earlier services as constructor arguments.
            factionBrain = new FactionBrain(config, territory, this);
            PlayerWalletUtils.LogConfig = config;
            streetCashHud = new StreetCashHud(config);
            economyService = new FactionEconomyService(config, territory);
            crowdSpawner = new MilitaryPatrolManager(config, random);
            raidSpawner = new RaidSpawner(config, random);
            ambientDirector = new MilitaryPatrolManager2(config, random);
            raidSpawner.RaidStarted = ReportPlayerPosition;
            combatTracker = new InteractionDispatcher(config);
            if (territory != null)
            {
                territory.FactionBrain = factionBrain;
                // The explicit delegate types select which overload of each setter is bound.
                // Dropping them can make a call ambiguous or bind a different overload. The same
                // applies to the three SetAllyPedCollector calls.
                territory.SetOnSpotFlipped(new Action<GangId, GangId, string>(NotifySpotFlipped));
                territory.SetOnSpotChanged(new Action<GangId, GangId, string>(NotifySpotDefended));
                territory.SetPedContestHandler(new Func<Ped, Ped, GangId, GangId, bool>(TryBeginInteraction));
            }
            // Created before gangRegistry, because the GangRegistry constructor takes streetCrowd.
            streetCrowd = new StreetCrowdTracker(config, economyService, TryStartInteraction);
            gangRegistry = new GangRegistry(config, random, territory, factionBrain, economyService, streetCrowd, TryStartInteraction, GetActiveConquestCount);
            if (territory != null)
            {
                territory.SetOnPedsContested(new Action<IReadOnlyCollection<int>>(PredicateCache.Instance.HoldBattleGetaway));
                territory.SetOnBattleFought(new Action<GangId, GangId, GTA.Math.Vector3, IReadOnlyCollection<int>, IReadOnlyCollection<int>>(RegisterGangEncounter));
            }
            // This must come after gangRegistry is constructed, since its method is bound here.
            SceneArrivalHandoff.Handler = gangRegistry.StartInteraction;
            // Bystander calls start ped tasks through the same TryStartPedTask that
            // CallRespondersOnPed uses.
            bystanderCalls = new BystanderCallManager(config, TryStartPedTask);
            Ped playerPed = Game.Player?.Character;
            // For a model that ProtagonistUtils does not resolve to a named protagonist, the
            // faction is taken from the gang loadouts. With fallbackToDefault set, a player with
            // no matching loadout still gets a group type.
            if (playerPed != null && playerPed.Exists())
            {
                if (ProtagonistUtils.Resolve(playerPed.Model.Hash) == Protagonist.Other)
                {
                    ResolveGangFromModel(true);
                }
            }
            RebuildPhoneReinforcement();
            ContextRuleRegistry.RegisterDefaults(config, territory, factionBrain);
            LoadBehaviorProfiles();
            PluginLoader.LoadPlugins();
            LlmDialogueManager.Instance.Initialize();
            LlmDialogueManager.Instance.Initialize();
            VoiceConfig.Load(PathConfig.GetVoicesPath());
            DebugUtils.Log(config, string.Format(StringTable.gT(), VoiceConfig.Count));
            // Both localized labels are picked once and reused in every row of the startup ticker.
            string protagonistNotificationLanguagePack = LocalizationUtils.Pick(StringTable.gt(), StringTable.gU(), config.Language);
            string localLocalizationSourceSummary = LocalizationUtils.Pick(StringTable.gu(), StringTable.gV(), config.Language);
            // Posts one startup ticker with the embedded and local counts for scenarios, groups,
            // behaviors, interactions and events, plus the plugin count. Each row is built from
            // the same format arguments.
            Notification.PostTicker(
                StringTable.gv() +
                LocalizationUtils.Pick(StringTable.gW(), StringTable.gw(), config.Language) +
                StringTable.gX() +
                string.Format(StringTable.gx(), new object[] {
                    LocalizationUtils.Pick(StringTable.gY(), StringTable.gy(), config.Language),
                    ResourceLoader.EmbeddedScenarios,
                    protagonistNotificationLanguagePack,
                    ResourceLoader.LocalScenarios,
                    localLocalizationSourceSummary
                }) +
                string.Format(StringTable.gx(), new object[] {
                    LocalizationUtils.Pick(StringTable.gZ(), StringTable.gz(), config.Language),
                    ResourceLoader.EmbeddedGroups,
                    protagonistNotificationLanguagePack,
                    ResourceLoader.LocalGroups,
                    localLocalizationSourceSummary
                }) +
                string.Format(StringTable.gx(), new object[] {
                    LocalizationUtils.Pick(StringTable.HA(), StringTable.Ha(), config.Language),
                    ResourceLoader.EmbeddedBehaviors,
                    protagonistNotificationLanguagePack,
                    ResourceLoader.LocalBehaviors,
                    localLocalizationSourceSummary
                }) +
                string.Format(StringTable.gx(), new object[] {
                    LocalizationUtils.Pick(StringTable.HB(), StringTable.HB(), config.Language),
                    ResourceLoader.EmbeddedInteractions,
                    protagonistNotificationLanguagePack,
                    ResourceLoader.LocalInteractions,
                    localLocalizationSourceSummary
                }) +
                string.Format(StringTable.gx(), new object[] {
                    LocalizationUtils.Pick(StringTable.Hb(), StringTable.HC(), config.Language),
                    ResourceLoader.EmbeddedEvents,
                    protagonistNotificationLanguagePack,
                    ResourceLoader.LocalEvents,
                    localLocalizationSourceSummary
                }) +
                string.Format(StringTable.Hc(), new object[] {
                    LocalizationUtils.Pick(StringTable.HD(), StringTable.Hd(), config.Language),
                    protagonistNotificationLanguagePack,
                    PluginLoader.Count,
                    localLocalizationSourceSummary
                }),
                true,
                true
            );
            Function.Call((Hash)0x9FD90732F56403CE, StringTable.HE(), 3);
            Function.Call((Hash)0x9FD90732F56403CE, PedQuery.gxj, 3);
            Function.Call((Hash)0x9FD90732F56403CE, PedWeaponUtils.WeaponProtectionKey, 2);
            RemoveStrayBlips();
            // Runs after the startup notice. It re-resolves the faction from the model only when
            // the affiliation is not explicit and holds at most one gang.
            EnsureAffiliationSet();
            // The menu reaches the script only through these delegates. devProfiler is null unless
            // developer mode was on.
            combatTracker2 = new InteractionMenu(config, RefreshMenusAndState, RebuildPhoneReinforcement, RefreshTerritoryBlips, ApplyGangStatus, TriggerEvent, TriggerWeather, RefreshTerritoriesAndRivalries,
                                                 GetGangRosterEntries, RemoveGangMember, ClearGangRoster, GetNearbyPeds, GetGangMemberCount, GetPedsWithinRange,
                                                 ApplyCombatTask, StopCombatTask, IsPedEligibleForGang, RunAction, CancelScene, SpawnIfNeeded, SpawnVehicle,
                                                 ReportTuningSaved, StopScene, RemoveVehicle, ClearWeaponDrops, ClearNearbyPeds, devProfiler, TestSpec,
                                                 StartTest, StopTest, RealignPeds);
            combatTracker2.SetCloseHandler(ResetDownState);
            combatTracker2.SetReturnHandler(ResetEncounter);
            // IsPlayerBusy is handed over here even though ambientScene and combatDirector are
            // only created on the next lines. IsPlayerBusy checks each one for null, so a call
            // made before they exist still works.
            ambientDirector2 = new ConvoyController(config, PredicateCache.Instance.PedIsNonPlayerExisting, IsPlayerBusy);
            ambientScene = new AmbientScene(config);
            ambientDirector2.SetStateListener(ambientScene);
            combatDirector = new CombatDirector(config);
            ambientDirector2.AssignTaskRunner(combatDirector);
            // This is the first of three SetAllyPedCollector calls. Each passes a different
            // delegate type: RecruitGroup here, then TryStartConvoy and IsConquestParticipant
            // further down.
            gangRegistry?.SetAllyPedCollector(new Func<List<Ped>, Interaction, HashSet<int>>(ambientDirector2.RecruitGroup));
            if (gangRegistry != null)
            {
                ambientDirector2.SetGangSearchCallback(new GangSearchCallback(gangRegistry.TryFindTarget));
            }
            ambientDirector2.SetVehicleSeatCallback(new VehicleSeatCallback(StartVehicleInteraction));
            ambientDirector2.SetPedGangCallback(new PedGangCallback(StartPairInteraction));
            ambientDirector2.SetPedCheckCallback(new PedCheckCallback(gangRegistry.TryTriggerPedEvent));
            ambientDirector2.SetPedGroupCallback(new PedGroupCallback(StartGroupInteraction));
            if (territory != null)
            {
                // Without gangRegistry, the second callback is passed as null.
                ambientDirector2.SetTargetCallbacks(new PedTargetCallback(territory.TryGetNearestRivalConquestSpot), gangRegistry == null ? null : new GangSearchCallback(gangRegistry.TryFindDriveByTarget));
            }
            phoneHandler = new PhoneHandler(config);
            ambientDirector2.AttachPhoneHandler(phoneHandler, new Func<string>(PredicateCache.Instance.GetNullString));
            // Runs after the convoy controller and phone handler are wired. The leadership menu,
            // ped action menu, hostage, drag, mission and dive services are only created after it
            // returns.
            Initialize();
            leadershipMenu = new ConquestLeadershipMenuController(config);
            gangRegistry?.SetLeadershipMenu(leadershipMenu);
            gangRegistry?.SetCompletionCallback(ClearConquestState);
            gangRegistry?.SetAllyPedCollector(new Func<ConquestVehicleConvoyContext, bool>(TryStartConvoy));
            pedActionMenu = new PedActionMenu(config);
            // Hands the convoy controller the ped action menu and the gating and interaction
            // callbacks. CallRespondersOnPed is among them and reports a ped through
            // TryStartPedTask.
            ambientDirector2.Initialize(pedActionMenu, TryStartAmbientInteraction, IsHostileGangPed, IsPedEligibleForInteraction, economyService, streetCrowd,
                                        TryAssignCopInteraction, IsRivalGangPed, CallRespondersOnPed);
            hostageController = new App.MilitaryPatrols.HostageController(config);
            ambientDirector2.SetConversationCheck(CanInteractWith, new ConvoyController.PedPairMatcher(TryConquestInteract));
            dragController = new PedDragController(config, IsInteractionGateOpen);
            ambientDirector2.SetConversationFilter(TryCombatInteract, new ConvoyController.PedPairValidator(TryCombatInteractWithReason));
            missionTracker = new MissionTracker(config);
            diveAssist = new PedDiveAssist(config, null, IsAnyGateBlocking, null);
            // PedQuery is given IsPlayerHeldByScript, so it can query the script's hold state.
            PedQuery.gxx = IsPlayerHeldByScript;
            gangRegistry?.SetAllyPedCollector(new Func<Ped, bool>(IsConquestParticipant));
        }
        /// <summary>
        /// Returns true at the first active condition: the pause menu, visible interaction menus,
        /// the scene or combat director holding the player, a pending leadership choice, an engaged
        /// conquest proposal, an active convoy session or open menu, an open radial menu, or a
        /// phone call or proposal in progress. Returns false only when none of them applies. Each
        /// service is checked for null, so the result is valid before everything is built.
        /// </summary>
        private bool IsPlayerBusy()
        {
            if (Function.Call<bool>(Hash.IS_PAUSE_MENU_ACTIVE))
            {
                return true;
            }
            if (combatTracker2 != null && combatTracker2.AreMenusVisible())
            {
                return true;
            }
            if (ambientScene != null && ambientScene.IsHoldingPlayer())
            {
                return true;
            }
            if (combatDirector != null && combatDirector.IsHoldingPlayer())
            {
                return true;
            }
            if (leadershipMenu != null && leadershipMenu.IsPending)
            {
                return true;
            }
            if (conquestProposals != null && conquestProposals.IsEngaged())
            {
                return true;
            }
            if (ambientDirector2 != null && ambientDirector2.IsSessionActive())
            {
                return true;
            }
            if (ambientDirector2 != null && ambientDirector2.IsMenuOpen)
            {
                return true;
            }
            if (radialMenuManager != null && radialMenuManager.IsMenuOpen())
            {
                return true;
            }
            if (phoneOperations != null)
            {
                if (phoneOperations.IsCallActive() || phoneOperations.IsProposalActive())
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The native check comes first and blocks on its own. During an active takedown the method
        /// returns false even when the player cannot control the character. For example, with the
        /// native false, TakedownActive true and CanControlCharacter false, the result is false.
        /// With TakedownActive false, the same state gives true.
        /// </summary>
        private bool IsControlBlocked()
        {
            if (Function.Call<bool>((Hash)0xA33CDCCDA663159E))
                return true;
            if (StepRunner.TakedownActive)
                return false;
            if (!Game.Player.CanControlCharacter)
                return true;
            return false;
        }
        /// <summary>
        /// Re-resolves from the model only when HasSingleAffiliation holds, and never uses the
        /// fallback group. Relationships are refreshed in either case.
        /// </summary>
        private void EnsureAffiliationSet()
        {
            if (HasSingleAffiliation())
            {
                ResolveGangFromModel(false);
            }
            RefreshGangRelationships();
        }
        /// <summary>
        /// Brings the config's faction in line with the current player model. It stops early when
        /// the config or the player ped is missing, or when the model has not changed since the
        /// last call.
        /// </summary>
        private void OnProtagonistChanged()
        {
            if (config == null)
            {
                return;
            }
            Ped protagonistPed = Game.Player?.Character;
            if (protagonistPed == null || !protagonistPed.Exists())
            {
                return;
            }
            int modelHash = protagonistPed.Model.Hash;
            // lastProtagonistModelHash holds the last model hash handled here. The rest of the method runs
            // once per model change, not on every call.
            if (modelHash == lastProtagonistModelHash)
            {
                return;
            }
            // Stored before the branch below, so a model that returns early in that branch is not
            // processed again until the model changes.
            lastProtagonistModelHash = modelHash;
            Protagonist protagonist = ProtagonistUtils.Resolve(modelHash);
            if (protagonist == Protagonist.Other)
            {
                // An unnamed protagonist is handled at most once per script run through
                // affiliationPrompted. It is skipped entirely once the affiliation was chosen in
                // game.
                if (affiliationPrompted || config.PlayerAffiliationChosenInGame)
                {
                    return;
                }
                affiliationPrompted = true;
                string previousGroupType = config.PlayerGroupType;
                List<GangId> previousAffiliations = new List<GangId>(config.PlayerGangAffiliations ?? new List<GangId>());
                new PlayerAffiliationManager(config).ApplyFactionForCurrentPlayer();
                // The group type is compared without regard to case, and the gang lists by element
                // and order. For example, [Family] against [Family] counts as unchanged and stops
                // here. A change in order, such as [A, B] against [B, A], counts as a change.
                if (string.Equals(previousGroupType, config.PlayerGroupType, StringComparison.OrdinalIgnoreCase) &&
                    previousAffiliations.SequenceEqual(config.PlayerGangAffiliations ?? new List<GangId>()))
                {
                    return;
                }
                RefreshGangRelationships();
                RebuildPhoneReinforcement();
                combatTracker2?.RefreshFactionUi();
                FlagNotification();
                DebugUtils.Log(
                    config,
                    StringTable.He() + config.PlayerGroupType + StringTable.HF() + string.Join(", ", config.PlayerGangAffiliations) + StringTable.Hf()
                );
                return;
            }
            // Only named protagonists update currentModelHash. The unnamed case above leaves it
            // alone.
            currentModelHash = modelHash;
            string groupType;
            List<GangId> affiliations;
            bool fallbackExplicit;
            CharacterAffiliation characterAffiliation;
            // A per-character entry wins and is marked explicit. Without one, the method uses the
            // faction captured in the constructor, along with its explicit flag.
            if (config.CharacterAffiliations.TryGetValue(protagonist, out characterAffiliation) && characterAffiliation != null)
            {
                groupType = characterAffiliation.GroupType;
                affiliations = new List<GangId>(characterAffiliation.Affiliations ?? new List<GangId>());
                fallbackExplicit = true;
            }
            else
            {
                groupType = playerGroupType;
                affiliations = new List<GangId>(playerGangs);
                fallbackExplicit = explicitAffiliation;
            }
            config.PlayerGroupType = groupType;
            config.PlayerGangAffiliations = affiliations;
            config.PlayerAffiliationExplicit = fallbackExplicit;
            RefreshGangRelationships();
            RebuildPhoneReinforcement();
            combatTracker2?.RefreshFactionUi();
            FlagNotification();
            DebugUtils.Log(
                config,
                string.Format(StringTable.HG(), protagonist, groupType, string.Join(", ", affiliations))
            );
        }
        /// <summary>
        /// Only sets the flag. FlushNotification posts the notice later, so several changes in a
        /// row produce a single notice.
        /// </summary>
        private void FlagNotification()
        {
            isReinforcementsCalled = true;
        }
        private void FlushNotification()
        {
            if (!isReinforcementsCalled)
            {
                return;
            }
            // The flag is cleared before posting, so each raised flag leads to at most one
            // PostActiveNotice call.
            isReinforcementsCalled = false;
            PostActiveNotice();
        }
        /// <summary>
        /// Posts nothing while the config or the interaction menu is missing, or when the current
        /// gang label is blank.
        /// </summary>
        private void PostActiveNotice()
        {
            if (config == null || combatTracker2 == null)
            {
                return;
            }
            string name = combatTracker2.GetCurrentGangLabel();
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            Notification.PostTicker(LocalizationUtils.Pick(
                StringTable.Hg() + name,
                StringTable.HH() + name,
                config.Language),
                false,
                true);
        }
        private void RefreshMenusAndState()
        {
            RefreshGangRelationships();
            RebuildPhoneReinforcement();
        }
        /// <summary>
        /// True only when the player's group type matches the same default group value used
        /// elsewhere in this file (compared without case), loadouts are configured, and at least
        /// one affiliated gang passes IsHostileGang. A null gang list gives false.
        /// </summary>
        private bool HasGangLoadout()
        {
            if (config == null)
            {
                return false;
            }
            if (!string.Equals(config.PlayerGroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (config.GangLoadouts == null)
            {
                return false;
            }
            return (config.PlayerGangAffiliations ?? new List<GangId>()).Any(IsHostileGang);
        }
        /// <summary>
        /// False when the config is null or the affiliation was set explicitly. Otherwise true for
        /// a null list or one with zero or one gang. For example, [Family] gives true and [Family,
        /// X] gives false.
        /// </summary>
        private bool HasSingleAffiliation()
        {
            if (config == null)
            {
                return false;
            }
            if (config.PlayerAffiliationExplicit)
            {
                return false;
            }
            List<GangId> currentAffiliations = config.PlayerGangAffiliations;
            return currentAffiliations == null || currentAffiliations.Count <= 1;
        }
        /// <summary>
        /// Finds the first gang loadout, in dictionary order, that lists the player's current
        /// model, and writes its group type and gang to the config. With no match and no fallback
        /// requested, the config is left unchanged.
        /// </summary>
        private void ResolveGangFromModel(bool fallbackToDefault = false)
        {
            ModelFilter context = new ModelFilter();
            if (config?.GangLoadouts == null)
            {
                return;
            }
            Ped playerPed = Game.Player?.Character;
            if (playerPed == null || !playerPed.Exists())
            {
                return;
            }
            context.Model = playerPed.Model;
            if (!context.Model.IsValid)
            {
                return;
            }
            foreach (KeyValuePair<GangId, GangProfile> entry in config.GangLoadouts)
            {
                GangProfile profile = entry.Value;
                // None and Civil entries are never matched, nor are profiles with no model list.
                if (profile == null || entry.Key == GangId.None || entry.Key == GangId.Civil || profile.Models == null)
                {
                    continue;
                }
                if (!profile.Models.Any(context.IsValidModelName))
                {
                    continue;
                }
                // A blank profile group type becomes the default value. Any other value is trimmed
                // and lower-cased before it is stored.
                string groupType = string.IsNullOrWhiteSpace(profile.GroupType)
                    ? StringTable.gr()
                    : profile.GroupType.Trim().ToLowerInvariant();
                config.PlayerGroupType = groupType;
                // Only the default group type carries the gang itself as an affiliation. Any other
                // group type gets an empty list.
                config.PlayerGangAffiliations = string.Equals(groupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase)
                    ? new List<GangId> { entry.Key }
                    : new List<GangId>();
                DebugUtils.Log(
                    config,
                    string.Format(StringTable.Hh(), context.Model.Hash)
                    + string.Format(StringTable.HI(), groupType, entry.Key)
                );
                return;
            }
            if (fallbackToDefault)
            {
                // Used only when the caller asks for a fallback. It sets a different group type
                // with no gangs, so an unmatched model does not keep a stale faction.
                config.PlayerGroupType = StringTable.Hi();
                config.PlayerGangAffiliations = new List<GangId>();
                DebugUtils.Log(
                    config,
                    string.Format(StringTable.HJ(), context.Model.Hash)
                );
            }
        }
        /// <summary>
        /// Requests a model by name at most once. Blank names, names in excludedNames and names
        /// already in registeredNatives return before the native call.
        /// </summary>
        private void RegisterNativeName(string modelName)
        {
            if (string.IsNullOrWhiteSpace(modelName))
            {
                return;
            }
            if (excludedNames.Contains(modelName))
            {
                return;
            }
            // Add returns false for a name that is already present, ignoring case. Because the
            // name is recorded before the request is made, it is not requested a second time.
            if (!registeredNatives.Add(modelName))
            {
                return;
            }
            OutputArgument outArg = new OutputArgument();
            Function.Call((Hash)0xF372BC22FCB88606, modelName, outArg);
            DebugUtils.Log(config, "\u23F3 ambient preload: requested \"" + modelName + "\"");
        }

        /// <summary>
        /// Calls the responders of the group reference in on the ped, reported like a call made
        /// with a suspect. A ped that is gone or dead is ignored.
        /// </summary>
        private void CallRespondersOnPed(Ped ped, string groupRef)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }
            // Uses the ped's position at the moment of the call, and passes the ped itself as the
            // subject of the call.
            TryStartPedTask(StringTable.TextSlot338(), ped.Position, groupRef, ped);
        }

        /// <summary>
        /// True while the script holds the player in something of its own: the down state, a
        /// hostage hold or a drag.
        /// </summary>
        private bool IsPlayerHeldByScript()
        {
            // isDownActive is checked first. IsAnyGateBlocking runs only when the player is not
            // down.
            return isDownActive || IsAnyGateBlocking();
        }

        /// <summary>Matches model names against the player model ResolveGangFromModel checks.</summary>
        private sealed class ModelFilter
        {
            /// <summary>
            /// Set by ResolveGangFromModel before the filter is used. Every name is compared
            /// against this model's hash.
            /// </summary>
            public Model Model;

            /// <summary>True for a non-blank name that resolves to the same model hash.</summary>
            internal bool IsValidModelName(string name)
            {
                // Blank names are rejected before any parsing. Other names are trimmed first, so "
                // name " and "name" give the same hash.
                return !string.IsNullOrWhiteSpace(name) && PedLookup.ParseHash(name.Trim()) == Model.Hash;
            }
        }
    }
}
