/*
 * Builds and drives a tree of LemonUI menus over one shared Config: faction choice and outfit
 * models, per-event and per-interaction switches, a live list of running interactions and events
 * that can be stopped, display and gameplay toggles with presets, a spot teleport, an optional
 * bug-report menu and, in developer mode, a developer submenu. ApplyConfig creates a fresh
 * ObjectPool and every menu each time it runs, first from the constructor and again after a
 * language change. Menu items either write to the config directly or call the delegates handed to
 * the constructor, and some of those changes are saved through ConfigPersistence. The owner must
 * call UpdateMenus repeatedly so the pool handles input and the live lists stay current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using LemonUI;
using LemonUI.Menus;
using InteractV.Configuration;
using InteractV.DevTools;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using Localization;
using App.Reporting;
using App.PhoneSettings;
using Support;

namespace Animations
{
    /// <summary>
    /// In-game LemonUI menu: affiliation, loadouts, events/interactions, display and gameplay settings.
    /// </summary>
    internal sealed class InteractionMenu
    {
        /// <summary>
        /// Maximum number of characters the game keyboard accepts for an optional bug-report
        /// comment.
        /// </summary>
        private const int MaxUserInputLength = 120;

        private NativeMenu _bugReportMenu;
        private NativeItem _bugReportContextItem;
        /// <summary>
        /// Set once the bug-report menu exists for the current pool. ApplyConfig clears it so that
        /// each rebuilt pool gets its own copy of the menu.
        /// </summary>
        private bool _bugReportMenuBuilt;

        private readonly Action _onAffiliationChanged;
        private readonly Action _onPhoneReinforceChanged;
        private readonly Action _onTerritoryBlipsChanged;
        private readonly Action<GangId, string, bool> _applyGangModel;
        private readonly Action<string, string> _devCommandA;
        private readonly Action<string, string> _devCommandB;
        private readonly Action<ActionRequest> _devRequestAction;
        private readonly Action _devAction;
        private readonly Func<bool> _devToggleA;
        private readonly Func<bool> _devToggleB;
        private readonly Action _devActionA;
        private readonly Action _devActionB;
        private readonly Action _devActionC;
        private readonly Action _devActionD;
        private readonly Action _extraAction;
        private readonly Action _toolsAction;
        private readonly Func<List<(int, string)>> _getActiveEvents;
        private readonly Action<int> _stopEvent;
        private readonly Action _onStopAllInteractions;
        private readonly Func<IReadOnlyList<Ped>> _getFollowers;
        private readonly Func<int> _runCleanup;
        private readonly Func<IReadOnlyList<Ped>> _getAnimTestPeds;
        private readonly Action<Ped> _animTestPedAction;
        private readonly Action _animTestReset;
        private readonly Func<Ped, bool> _animTestPedFilter;

        /// <summary>
        /// Joined ids of the owned spots that TeleportToOwnedSpot saw last time. When the joined
        /// list changes, the visited set is cleared.
        /// </summary>
        private string _lastSpotSignature;
        private ObjectPool _pool;
        private NativeMenu _root;
        private NativeMenu _affiliationRoot;
        private NativeMenu _loadoutMenu;
        private NativeMenu _settingsMenu;
        private NativeMenu _toolsMenu;
        private NativeMenu _overviewMenu;
        private NativeMenu _recruitsMenu;
        private NativeMenu _eventsMenu;
        private NativeMenu _interactionsMenu;
        private NativeMenu _interactionControlMenu;
        /// <summary>
        /// The interactions and events the control menu was last built from, in string form. Null
        /// forces the next check to rebuild.
        /// </summary>
        private string _activeInteractionsSignature;
        private DeveloperMenu _developerMenu;
        private readonly AnimTestSpec _testAnimation;
        private readonly Action _gotoSpotAction;
        private readonly Action _debugSpawnPedsAction;
        private readonly Action _debugGiveItemAction;
        private readonly DevProfiler _profiler;
        private Config _config;
        private NativeListItem<string> _affiliationTypeItem;
        private PedPickerMenu _animTestMenu;
        /// <summary>
        /// True only while the anim-test picker was opened through OpenAnimTest. UpdateMenus uses
        /// it to close every menu once that picker is no longer visible.
        /// </summary>
        private bool _animTestActive;
        private PlayerAffiliationManager _affiliationManager;
        /// <summary>
        /// Raised around code-driven changes to the affiliation selector so that its ItemChanged
        /// handler does not apply an affiliation in reply.
        /// </summary>
        private bool _ignoreAffiliationTypeChanged;
        private NativeMenu _displayMenu;
        private NativeListItem<string> _displayPresetItem;
        /// <summary>
        /// True while ApplyDisplayPreset flips toggles. Their handlers then skip saving, and the
        /// preset saves a single time at the end.
        /// </summary>
        private bool _applyingPreset;
        /// <summary>
        /// Raised while SyncDisplayPresetItem moves the preset selector, so that matching the
        /// selector to the toggles does not apply a preset back onto them.
        /// </summary>
        private bool _suppressPresetChanged;
        private NativeCheckboxItem _streetCashHudToggle;
        private NativeCheckboxItem _streetCashFactionTreasuryToggle;
        private NativeCheckboxItem _helpTextToggle;
        private NativeCheckboxItem _rpMessagesToggle;
        private NativeCheckboxItem _factionSmsToggle;
        private NativeCheckboxItem _interactionBlipsToggle;
        private NativeCheckboxItem _gameplayBlipsToggle;
        private NativeCheckboxItem _territoryBlipsToggle;
        /// <summary>
        /// Set from outside after construction. AddCloseItem reads it when its item is activated,
        /// while DeveloperMenu receives whatever value it holds at the moment ApplyConfig runs.
        /// </summary>
        private Action _closeHandler;
        private Action _returnHandler;

        private readonly Random _rng = new Random();
        /// <summary>
        /// Spot ids that TeleportToOwnedSpot has already used. They are compared without regard to
        /// case, matching the spot filter.
        /// </summary>
        private readonly HashSet<string> _visitedSpotIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Selectable gangs sorted by display name. Rebuilt by BuildAffiliationMenu and also used
        /// for display-name lookups and as the fallback gang.
        /// </summary>
        private List<GangEntry> _gangEntries = new List<GangEntry>();
        /// <summary>
        /// Affiliation rows keyed by gang, so that RefreshAffiliationGangRows can mark the current
        /// gang without rebuilding the menu.
        /// </summary>
        private readonly Dictionary<GangId, NativeItem> _affiliationGangRows = new Dictionary<GangId, NativeItem>();

        // Display presets, in toggle order: street cash HUD, faction treasury, help text, RP messages,
        // faction SMS, interaction blips, gameplay blips, territory blips.
        private static readonly bool[][] DisplayPresets = new bool[][]
        {
            new bool[8],
            new bool[] { true, false, true, true, true, false, false, false },
            new bool[] { true, false, true, true, true, true, true, true },
            new bool[] { true, true, true, true, true, true, true, true }
        };

        /// <summary>
        /// Needs a loaded config, the enable flag and a non-blank webhook URL. If any is missing,
        /// the bug-report menu is not built and both send items return early.
        /// </summary>
        private bool BugReportFeatureEnabled() { return _config != null && _config.BugReportEnabled && !string.IsNullOrWhiteSpace(_config.BugReportWebhookUrl); }

        private void BuildBugReportMenu()
        {
            // The menu is built at most once per ApplyConfig, and only while the feature is
            // enabled. The flag is set before building.
            if (_bugReportMenuBuilt || !BugReportFeatureEnabled()) return;
            // Raised before the items are added, so a repeated call in the same ApplyConfig
            // returns at once.
            _bugReportMenuBuilt = true;

            _bugReportMenu = MenuFactory.CreateMenu(Pick(StringTable.aAG(), StringTable.aAg()), Pick(StringTable.aAH(), StringTable.aAh()));

            // Disabled row that only shows the report context. RefreshBugReportContext later swaps
            // its title and description.
            _bugReportContextItem = new NativeItem(Pick(StringTable.aAI(), StringTable.yu()), StringTable.IQ());
            _bugReportContextItem.Enabled = false;
            _bugReportMenu.Add(_bugReportContextItem);

            var commentSendItem = new NativeItem(Pick(StringTable.aAi(), StringTable.aAJ()), StringTable.IQ());
            // This send item first asks for a comment. The next item sends without asking.
            commentSendItem.Activated += (_, __) => OnBugReportSend(true);
            _bugReportMenu.Add(commentSendItem);

            var plainSendItem = new NativeItem(Pick(StringTable.aAj(), StringTable.aAK()), StringTable.IQ());
            plainSendItem.Activated += (_, __) => OnBugReportSend(false);
            _bugReportMenu.Add(plainSendItem);

            var closeItem = new NativeItem(Pick(StringTable.Rf(), StringTable.RG()), StringTable.IQ());
            // Hides the whole pool rather than only this menu.
            closeItem.Activated += (_, __) => _pool?.HideAll();
            _bugReportMenu.Add(closeItem);

            _pool.Add(_bugReportMenu);
            // Linked after the seven main submenus, so its row comes after theirs in the root
            // menu.
            MenuFactory.LinkSubmenu(_root, _bugReportMenu, Pick(StringTable.aAG(), StringTable.aAg()));
            RefreshBugReportContext();
        }

        /// <summary>Opens the bug-report menu. Only available once the webhook is configured.</summary>
        public void ShowBugReportMenu()
        {
            // Does nothing until BuildBugReportMenu has run for the current pool, which happens
            // only while the feature is enabled.
            if (!_bugReportMenuBuilt) return;
            RefreshBugReportContext();
            // Hides every other menu first, so the bug-report menu is shown on its own.
            _pool?.HideAll();
            _bugReportMenu.Visible = true;
        }

        private void RefreshBugReportContextIfVisible()
        {
            // Called from each UpdateMenus, so the context row follows the reporter's pending
            // state while this menu is open.
            if (_bugReportMenu != null && _bugReportMenu.Visible)
            {
                RefreshBugReportContext();
            }
        }

        private void RefreshBugReportContext()
        {
            if (_bugReportContextItem == null) return;
            // A non-null summary means a report is waiting. Its text becomes the row description
            // and the title switches to its second form. Otherwise both return to their defaults.
            string ctx = DiscordReporter.GetPendingSummary();
            if (ctx != null)
            {
                _bugReportContextItem.Title = Pick(StringTable.aAk(), StringTable.aAL());
                _bugReportContextItem.Description = ctx;
                return;
            }
            _bugReportContextItem.Title = Pick(StringTable.aAI(), StringTable.yu());
            _bugReportContextItem.Description = StringTable.IQ();
        }

        private void OnBugReportSend(bool withComment)
        {
            // Checked again at send time because the config can change after the menu was built.
            if (!BugReportFeatureEnabled()) return;

            // Optional comment entered through the game keyboard.
            string comment = null;
            if (withComment)
            {
                // A null or blank keyboard result is treated as no comment, so the reporter
                // receives either trimmed text or null.
                comment = Game.GetUserInput(WindowTitle.CellEmashSod, StringTable.IQ(), MaxUserInputLength)?.Trim();
                if (string.IsNullOrWhiteSpace(comment)) comment = null;
            }

            // The order matters here. A waiting report is submitted with the comment even during a
            // cooldown; the cooldown only blocks starting a new report, and only then is the
            // ticker shown.
            if (DiscordReporter.HasPendingReport)
            {
                DiscordReporter.Submit(comment);
                return;
            }

            if (DiscordReporter.IsCoolingDown)
            {
                Notification.PostTicker(LocalizationUtils.Pick(StringTable.aAl(), StringTable.aAM(), _config.Language), false, true);
                return;
            }

            DiscordReporter.TryStartReport(comment);
        }

        /// <summary>
        /// Only stores the delegates. The ApplyConfig call at the end builds every menu, before any
        /// close or return handler can have been set.
        /// </summary>
        public InteractionMenu(Config config, Action onAffiliationChanged, Action onPhoneReinforceChanged, Action onTerritoryBlipsChanged,
            Action<GangId, string, bool> applyGangModel, Action<string, string> devCommandA, Action<string, string> devCommandB,
            Action toolsAction, Func<List<(int, string)>> getActiveEvents, Action<int> stopEvent, Action onStopAllInteractions,
            Func<IReadOnlyList<Ped>> getFollowers, Func<int> runCleanup, Func<IReadOnlyList<Ped>> getAnimTestPeds,
            Action<Ped> animTestPedAction, Action animTestReset, Func<Ped, bool> animTestPedFilter, Action<ActionRequest> devRequestAction,
            Action devAction, Func<bool> devToggleA, Func<bool> devToggleB, Action devActionA, Action devActionB, Action devActionC,
            Action devActionD, Action extraAction, DevProfiler profiler, AnimTestSpec testAnimation, Action gotoSpotAction,
            Action debugSpawnPedsAction, Action debugGiveItemAction)
        {
            _runCleanup = runCleanup;
            _onAffiliationChanged = onAffiliationChanged;
            _onPhoneReinforceChanged = onPhoneReinforceChanged;
            _onTerritoryBlipsChanged = onTerritoryBlipsChanged;
            _applyGangModel = applyGangModel;
            _devCommandA = devCommandA;
            _devCommandB = devCommandB;
            _toolsAction = toolsAction;
            _getActiveEvents = getActiveEvents;
            _stopEvent = stopEvent;
            _onStopAllInteractions = onStopAllInteractions;
            _getFollowers = getFollowers;
            _getAnimTestPeds = getAnimTestPeds;
            _animTestPedAction = animTestPedAction;
            _animTestReset = animTestReset;
            _animTestPedFilter = animTestPedFilter;
            _devRequestAction = devRequestAction;
            _devAction = devAction;
            _devToggleA = devToggleA;
            _devToggleB = devToggleB;
            _devActionA = devActionA;
            _devActionB = devActionB;
            _devActionC = devActionC;
            _devActionD = devActionD;
            _extraAction = extraAction;
            _testAnimation = testAnimation;
            _gotoSpotAction = gotoSpotAction;
            _debugSpawnPedsAction = debugSpawnPedsAction;
            _debugGiveItemAction = debugGiveItemAction;
            _profiler = profiler;
            ApplyConfig(config);
        }

        /// <summary>
        /// Processes the pool's input and drawing, then refreshes the live menus. Each part is
        /// null-tolerant, so the call is harmless before or between builds.
        /// </summary>
        public void UpdateMenus()
        {
            _pool?.Process();
            RefreshInteractionControlMenuIfChanged();
            RefreshBugReportContextIfVisible();
            _developerMenu?.Update();
            _animTestMenu?.Update();
            // The picker may have been closed by backing out or by its own actions. Once it is
            // hidden, the rest of the pool is hidden too and focus is cleared, so no parent menu
            // is left open.
            if (_animTestActive)
            {
                if (!(_animTestMenu?.GetMenu().Visible ?? false))
                {
                    _animTestActive = false;
                    _pool?.HideAll();
                    _animTestMenu?.ClearFocus();
                }
            }
        }

        /// <summary>True if any menu of the pool is currently visible.</summary>
        public bool AreMenusVisible()
        {
            return _pool?.AreAnyVisible ?? false;
        }

        public void ToggleMainMenu()
        {
            if (_root == null) return;
            // Clearing the flag stops UpdateMenus from treating the picker's closing as a reason
            // to hide everything.
            _animTestActive = false;
            // Works as a toggle: any visible menu, not only the root, makes this call close the
            // whole pool.
            if (_pool?.AreAnyVisible ?? false)
            {
                _pool.HideAll();
                _animTestMenu?.ClearFocus();
                return;
            }
            // The ped list is refreshed before the root is shown, so the picker submenu lists
            // current peds.
            _animTestMenu?.RefreshPeds();
            _root.Visible = true;
        }

        public void OpenAnimTest()
        {
            // Needs a built pool and picker. Everything else is hidden so the picker is the only
            // visible menu.
            if (_pool == null || _animTestMenu == null) return;
            _pool.HideAll();
            _animTestMenu.ClearFocus();
            _animTestMenu.RefreshPeds();
            // Raised before showing, so the next UpdateMenus sees the picker as open and watches
            // for it to close.
            _animTestActive = true;
            _animTestMenu.GetMenu().Visible = true;
        }

        public void CloseAllMenus()
        {
            _pool?.HideAll();
            _animTestMenu?.ClearFocus();
        }

        public void CloseMenusAndCancelAnimTest()
        {
            // Clears the flag first so that the next UpdateMenus does not run its own close path
            // for the anim test.
            _animTestActive = false;
            CloseAllMenus();
        }

        /// <summary>Rebuilds every menu from the given configuration.</summary>
        public void ApplyConfig(Config config)
        {
            // Focus is cleared on the old picker before it is replaced below.
            _animTestMenu?.ClearFocus();
            _config = config;
            _affiliationManager = new PlayerAffiliationManager(config);
            // A new pool replaces the old one, and menus of the previous pool are no longer
            // processed. The language picker therefore hides them before calling in here.
            _pool = new ObjectPool();
            // BuildRootSubtitle runs before BuildAffiliationMenu refreshes _gangEntries. Gang
            // names then come from the previous list, or from the profile lookup in
            // GetGangDisplayName.
            _root = MenuFactory.CreateMenu(StringTable.Gl(), BuildRootSubtitle());
            _affiliationRoot = MenuFactory.CreateMenu(Pick(StringTable.aAm(), StringTable.aAN()), StringTable.IQ());
            _loadoutMenu = MenuFactory.CreateMenu(Pick(StringTable.aAn(), StringTable.aAO()), StringTable.IQ());
            _animTestMenu = new PedPickerMenu(_config, _getAnimTestPeds, _animTestPedAction, _animTestReset, _animTestPedFilter, () => _pool?.HideAll());
            _settingsMenu = MenuFactory.CreateMenu(Pick(StringTable.aAo(), StringTable.aAo()), StringTable.IQ());
            _displayMenu = MenuFactory.CreateMenu(Pick(StringTable.aAP(), StringTable.aAp()), Pick(StringTable.aAQ(), StringTable.aAq()));
            _overviewMenu = MenuFactory.CreateMenu(Pick(StringTable.Hb(), StringTable.Tr()), StringTable.IQ());
            _recruitsMenu = MenuFactory.CreateMenu(Pick(StringTable.aAR(), StringTable.aAr()), StringTable.IQ());
            _pool.Add(_root);
            _pool.Add(_affiliationRoot);
            _pool.Add(_loadoutMenu);
            _pool.Add(_animTestMenu.GetMenu());
            _pool.Add(_settingsMenu);
            _pool.Add(_displayMenu);
            _pool.Add(_overviewMenu);
            _pool.Add(_recruitsMenu);
            // The link order sets the row order in the root menu. The bug-report and developer
            // rows are added after these.
            MenuFactory.LinkSubmenu(_root, _affiliationRoot, Pick(StringTable.aAm(), StringTable.aAN()));
            MenuFactory.LinkSubmenu(_root, _loadoutMenu, Pick(StringTable.aAn(), StringTable.aAO()));
            MenuFactory.LinkSubmenu(_root, _animTestMenu.GetMenu(), Pick(StringTable.aAS(), StringTable.aAs())).Description = Pick(StringTable.aAT(), StringTable.aAt());
            MenuFactory.LinkSubmenu(_root, _overviewMenu, Pick(StringTable.Hb(), StringTable.Tr()));
            MenuFactory.LinkSubmenu(_root, _displayMenu, Pick(StringTable.aAP(), StringTable.aAp()));
            MenuFactory.LinkSubmenu(_root, _settingsMenu, Pick(StringTable.aAo(), StringTable.aAo()));
            MenuFactory.LinkSubmenu(_root, _recruitsMenu, Pick(StringTable.aAR(), StringTable.aAr()));
            // Reset so that BuildBugReportMenu builds again into the new pool.
            _bugReportMenuBuilt = false;
            BuildBugReportMenu();
            BuildAffiliationMenu();
            BuildLoadoutMenu();
            _animTestMenu.RefreshPeds();
            BuildDisplayMenu();
            BuildSettingsMenu();
            BuildOverviewMenu();
            BuildRecruitsMenu();
            // The developer submenu is built only in developer mode and is linked last. It
            // receives the close and return handlers current at this point.
            if (_config != null && _config.DeveloperMode)
            {
                _developerMenu = new DeveloperMenu(_config, _devCommandA, _devCommandB, _devRequestAction, _devAction, _devToggleA, _devToggleB,
                    _devActionA, _devActionB, _devActionC, _devActionD, _runCleanup, GetCloseHandler(), _onStopAllInteractions,
                    TeleportToOwnedSpot, _toolsAction, GetReturnHandler(), _profiler, _testAnimation, _gotoSpotAction,
                    _debugSpawnPedsAction, _debugGiveItemAction, _extraAction);
                _developerMenu.Build(_pool);
                MenuFactory.LinkSubmenu(_root, _developerMenu.GetMenu(), Pick(StringTable.TO(), StringTable.To()));
            }
        }

        /// <summary>
        /// Chooses between the two strings according to the configured language. A null config
        /// passes a null language to LocalizationUtils.Pick.
        /// </summary>
        private string Pick(string english, string french)
        {
            return LocalizationUtils.Pick(english, french, _config?.Language);
        }

        private void BuildOverviewMenu()
        {
            // The three submenus are created anew each time, because clearing this menu removes
            // the links to the previous ones.
            _overviewMenu.Clear();
            // Each checkbox shows the inverse of its Disabled flag, so checked means enabled.
            var eventsToggle = new NativeCheckboxItem(Pick(StringTable.aAU(), StringTable.aAu()), StringTable.IQ(), !_config.AllEventsDisabled);
            eventsToggle.CheckboxChanged += delegate { _config.AllEventsDisabled = !eventsToggle.Checked; };
            _overviewMenu.Add(eventsToggle);
            var interactionsToggle = new NativeCheckboxItem(Pick(StringTable.aAV(), StringTable.aAv()), StringTable.IQ(), !_config.AllInteractionsDisabled);
            interactionsToggle.CheckboxChanged += delegate { _config.AllInteractionsDisabled = !interactionsToggle.Checked; };
            _overviewMenu.Add(interactionsToggle);

            _eventsMenu = MenuFactory.CreateMenu(Pick(StringTable.Hb(), StringTable.Hb()), Pick(StringTable.aAW(), StringTable.aAw()));
            _pool.Add(_eventsMenu);
            MenuFactory.LinkSubmenu(_overviewMenu, _eventsMenu, Pick(StringTable.Hb(), StringTable.Hb()));
            RebuildEventsMenu();

            _interactionsMenu = MenuFactory.CreateMenu(Pick(StringTable.HB(), StringTable.aAX()), Pick(StringTable.aAx(), StringTable.aAY()));
            _pool.Add(_interactionsMenu);
            MenuFactory.LinkSubmenu(_overviewMenu, _interactionsMenu, Pick(StringTable.HB(), StringTable.aAX()));
            RebuildInteractionsMenu();

            _interactionControlMenu = MenuFactory.CreateMenu(Pick(StringTable.aAy(), StringTable.aAZ()), Pick(StringTable.aAz(), StringTable.aaA()));
            _pool.Add(_interactionControlMenu);
            MenuFactory.LinkSubmenu(_overviewMenu, _interactionControlMenu, Pick(StringTable.aAy(), StringTable.aAZ()));
            // Null ensures the first refresh check compares against a real snapshot taken by the
            // rebuild below.
            _activeInteractionsSignature = null;
            RebuildInteractionControlMenu();
        }

        /// <summary>Rebuilds the running-interactions menu while it is open and its content changed.</summary>
        private void RefreshInteractionControlMenuIfChanged()
        {
            // Only checks while the control menu is open. Comparing signatures avoids rebuilding
            // the menu on every UpdateMenus call.
            if (_interactionControlMenu == null || !_interactionControlMenu.Visible) return;
            if (GetActiveInteractionsSignature() == _activeInteractionsSignature) return;
            RebuildInteractionControlMenu();
        }

        private string GetActiveInteractionsSignature()
        {
            // Each running interaction becomes the handles of its two leaders, with 0 for a
            // missing leader. Each event becomes a prefix plus its id. Two interactions between
            // the same leaders give the same key.
            IEnumerable<string> interactionKeys = PedQuery.gyi
                .Where(interaction => interaction != null)
                .Select(interaction => (interaction.LeaderA?.Handle ?? 0).ToString() + StringTable.TextSlot116() + (interaction.LeaderB?.Handle ?? 0).ToString());
            // A missing events delegate counts as no events.
            IEnumerable<string> eventKeys = (_getActiveEvents?.Invoke() ?? new List<(int, string)>())
                .Select(activeEvent => StringTable.bqe() + activeEvent.Item1.ToString());
            return string.Join(StringTable.TextSlot153(), interactionKeys.Concat(eventKeys));
        }

        private void RebuildInteractionControlMenu()
        {
            _interactionControlMenu.Clear();
            // The signature is taken before the items are added, so the refresh check compares
            // against what is on screen.
            _activeInteractionsSignature = GetActiveInteractionsSignature();
            List<Interaction> runningInteractions = PedQuery.gyi.Where(interaction => interaction != null).ToList();
            List<(int, string)> activeEvents = _getActiveEvents?.Invoke() ?? new List<(int, string)>();
            // With nothing running, a single disabled row is shown and no stop items are added.
            if (runningInteractions.Count == 0 && activeEvents.Count == 0)
            {
                var nativeItem = new NativeItem(Pick(StringTable.aaa(), StringTable.aaB()), StringTable.IQ());
                nativeItem.Enabled = false;
                _interactionControlMenu.Add(nativeItem);
                return;
            }
            var stopAllItem = new NativeItem(Pick(StringTable.aab(), StringTable.aaC()), Pick(StringTable.aac(), StringTable.aaD()));
            // Flags every running interaction for a forced stop, lets the owner stop the rest
            // through its delegate, then rebuilds at once.
            stopAllItem.Activated += delegate
            {
                foreach (Interaction running in PedQuery.gyi.Where(candidate => candidate != null))
                {
                    running.ForceStopRequested = true;
                }
                _onStopAllInteractions?.Invoke();
                RebuildInteractionControlMenu();
            };
            _interactionControlMenu.Add(stopAllItem);
            foreach (Interaction interaction in runningInteractions)
            {
                string title = string.IsNullOrWhiteSpace(interaction.InteractionName) ? StringTable.hr() : interaction.InteractionName;
                string description = GetGangDisplayName(interaction.GangA) + StringTable.aad() + GetGangDisplayName(interaction.GangB);
                var stopItem = new NativeItem(title, description);
                // Each item captures its own Interaction, so activating it flags only that one.
                stopItem.Activated += delegate
                {
                    interaction.ForceStopRequested = true;
                    RebuildInteractionControlMenu();
                };
                _interactionControlMenu.Add(stopItem);
            }
            foreach ((int, string) activeEvent in activeEvents)
            {
                var eventItem = new NativeItem(activeEvent.Item2, StringTable.IQ());
                // Captures just the id, so the handler stops this event no matter how the list
                // looks later.
                int eventId = activeEvent.Item1;
                eventItem.Activated += delegate
                {
                    _stopEvent?.Invoke(eventId);
                    RebuildInteractionControlMenu();
                };
                _interactionControlMenu.Add(eventItem);
            }
        }

        /// <summary>Rebuilds the per-event enable toggles from the config.</summary>
        private void RebuildEventsMenu()
        {
            _eventsMenu.Clear();
            // Unnamed or null definitions are dropped. Sorting is by Operation, with Name used
            // when Operation is null, then by Name. Example: (Op "B", "x"), (null, "A"), (Op "B",
            // "a") sort as "A", then "a", then "x".
            List<EventDefinition> events = (_config.Events ?? new List<EventDefinition>())
                .Where(eventDefinition => eventDefinition != null && !string.IsNullOrWhiteSpace(eventDefinition.Name))
                .OrderBy(eventDefinition => eventDefinition.Operation ?? eventDefinition.Name)
                .ThenBy(eventDefinition => eventDefinition.Name)
                .ToList();
            // An empty list shows one disabled row so the menu is never blank.
            if (events.Count == 0)
            {
                var nativeItem = new NativeItem(Pick(StringTable.aaE(), StringTable.aae()), StringTable.IQ());
                nativeItem.Enabled = false;
                _eventsMenu.Add(nativeItem);
                return;
            }
            foreach (EventDefinition eventDefinition in events)
            {
                string eventName = eventDefinition.Name;
                // Checked unless the name is in DisabledEventNames. The description picks between
                // the two description fields by language.
                var toggle = new NativeCheckboxItem(GetFormattedEventName(eventDefinition), Pick(eventDefinition.Description, eventDefinition.DescriptionFr), !_config.DisabledEventNames.Contains(eventName));
                // Ticking removes the name from the disabled set and unticking adds it. The config
                // changes at once, without saving here.
                toggle.CheckboxChanged += delegate
                {
                    if (toggle.Checked)
                    {
                        _config.DisabledEventNames.Remove(eventName);
                        return;
                    }
                    _config.DisabledEventNames.Add(eventName);
                };
                _eventsMenu.Add(toggle);
            }
        }

        private void RebuildInteractionsMenu()
        {
            _interactionsMenu.Clear();
            // Same filtering as the events menu, but sorted only by Name.
            List<InteractionDefinition> interactions = (_config.Interactions ?? new List<InteractionDefinition>())
                .Where(interactionDefinition => interactionDefinition != null && !string.IsNullOrWhiteSpace(interactionDefinition.Name))
                .OrderBy(interactionDefinition => interactionDefinition.Name)
                .ToList();
            if (interactions.Count == 0)
            {
                var nativeItem = new NativeItem(Pick(StringTable.aaE(), StringTable.aaF()), StringTable.IQ());
                nativeItem.Enabled = false;
                _interactionsMenu.Add(nativeItem);
                return;
            }
            foreach (InteractionDefinition interactionDefinition in interactions)
            {
                string interactionName = interactionDefinition.Name;
                // Checked unless the name is in DisabledInteractionNames. Toggling adds or removes
                // the name, just as in the events menu.
                var toggle = new NativeCheckboxItem(interactionName, Pick(interactionDefinition.Description, interactionDefinition.DescriptionFr), !_config.DisabledInteractionNames.Contains(interactionName));
                toggle.CheckboxChanged += delegate
                {
                    if (toggle.Checked)
                    {
                        _config.DisabledInteractionNames.Remove(interactionName);
                        return;
                    }
                    _config.DisabledInteractionNames.Add(interactionName);
                };
                _interactionsMenu.Add(toggle);
            }
        }

        private void BuildAffiliationMenu()
        {
            // Both the menu and the row dictionary are cleared, so rows from the previous build
            // are no longer marked.
            _affiliationRoot.Clear();
            _affiliationGangRows.Clear();
            _gangEntries = BuildGangEntries();
            // Index 0 is gang and index 1 is civilian. IsCivilianAffiliationActive and
            // ApplyAffiliationType both rely on that order.
            _affiliationTypeItem = new NativeListItem<string>(
                Pick(StringTable.aaf(), StringTable.aaf()),
                Pick(StringTable.aaG(), StringTable.aag()),
                new string[2] { Pick(StringTable.Zq(), StringTable.Zq()), Pick(StringTable.aaH(), StringTable.aah()) });
            // Set before the handler below is attached, so the initial value never applies an
            // affiliation.
            _affiliationTypeItem.SelectedIndex = IsCivilianAffiliationActive() ? 1 : 0;
            _affiliationTypeItem.ItemChanged += delegate
            {
                // Skipped while code moves the selector, for example in
                // RefreshAffiliationGangRows.
                if (_ignoreAffiliationTypeChanged) return;
                ApplyAffiliationType(_affiliationTypeItem.SelectedIndex == 1);
            };
            _affiliationRoot.Add(_affiliationTypeItem);

            // In civilian mode only a disabled summary row follows the selector. The gang list and
            // the random item are not shown.
            if (IsCivilianAffiliationActive())
            {
                var civilSummary = new NativeItem(Pick(StringTable.aaI(), StringTable.aai()), Pick(StringTable.aaJ(), StringTable.aaj()));
                civilSummary.Enabled = false;
                _affiliationRoot.Add(civilSummary);
                return;
            }
            // With no selectable gang profiles, a disabled row explains that the list is empty.
            if (_gangEntries.Count == 0)
            {
                var emptyItem = new NativeItem(Pick(StringTable.aaK(), StringTable.aak()), Pick(StringTable.aaL(), StringTable.aal()));
                emptyItem.Enabled = false;
                _affiliationRoot.Add(emptyItem);
                return;
            }
            var randomGangItem = new NativeItem(Pick(StringTable.aaM(), StringTable.aam()), Pick(StringTable.aaN(), StringTable.aan()));
            // SelectRandomGang dresses the current gang, or picks a gang when none is set.
            randomGangItem.Activated += delegate { SelectRandomGang(); };
            _affiliationRoot.Add(randomGangItem);
            foreach (GangEntry entry in _gangEntries)
            {
                var gangItem = new NativeItem(entry.GetDisplayName(), Pick(StringTable.aaO(), StringTable.aao()));
                GangId gang = entry.GetGang();
                gangItem.Activated += delegate { SelectGang(gang); };
                // Keyed by gang, so a later duplicate key would replace the earlier row in the
                // dictionary while both rows stay in the menu.
                _affiliationGangRows[gang] = gangItem;
                _affiliationRoot.Add(gangItem);
            }
            // Marks the current gang and syncs the selector once all rows exist.
            RefreshAffiliationGangRows();
        }

        private void BuildLoadoutMenu()
        {
            _loadoutMenu.Clear();
            // Models are listed for the primary gang. Civilian mode or no gang gives an empty
            // list, hence the disabled row.
            GangId gang = GetPrimaryAffiliationGangId();
            List<string> models = GetLoadoutModels(gang);
            if (models.Count == 0)
            {
                var emptyItem = new NativeItem(Pick(StringTable.aaP(), StringTable.aap()), Pick(StringTable.aaQ(), StringTable.aaq()));
                emptyItem.Enabled = false;
                _loadoutMenu.Add(emptyItem);
                return;
            }
            var randomItem = new NativeItem(Pick(StringTable.aaR(), StringTable.aar()), Pick(StringTable.aaS(), StringTable.aas()));
            // The gang is captured when the menu is built. SelectGang rebuilds this menu so the
            // captured gang stays current.
            randomItem.Activated += delegate { ApplyRandomLoadout(gang); };
            _loadoutMenu.Add(randomItem);
            foreach (string model in models)
            {
                var modelItem = new NativeItem(model, Pick(StringTable.aaT(), StringTable.aat()));
                // Passes false so that a choice made by hand is applied without the notification a
                // random pick sends.
                modelItem.Activated += delegate { AcceptModelSelection(gang, model, false); };
                _loadoutMenu.Add(modelItem);
            }
        }

        private void BuildRecruitsMenu()
        {
            _recruitsMenu.Clear();
            // With no config nothing is added, leaving the menu empty.
            if (_config == null) return;
            AddToggle(_recruitsMenu, Pick(StringTable.aaU(), StringTable.aau()), Pick(StringTable.aaV(), StringTable.aav()),
                () => _config.RecruitsJoinInteractions,
                delegate (bool e) { _config.RecruitsJoinInteractions = e; });
        }

        private void BuildSettingsMenu()
        {
            _settingsMenu.Clear();
            // Changing the master switch is saved at once and also refreshes the root subtitle
            // through AddToggle.
            AddSettingsToggle(Pick(StringTable.aaW(), StringTable.aaw()), Pick(StringTable.aaX(), StringTable.aax()),
                () => _config.ModEnabled,
                delegate (bool e)
                {
                    _config.ModEnabled = e;
                    ConfigPersistence.SaveIniFlagWithLog(e, _config);
                });
            // The cleanup item appears only when a cleanup delegate was supplied. Its returned
            // count is shown by ShowCleanupResult.
            if (_runCleanup != null)
            {
                var cleanupItem = new NativeItem(Pick(StringTable.aaY(), StringTable.aay()), Pick(StringTable.aaZ(), StringTable.aaz()));
                cleanupItem.Activated += delegate { ShowCleanupResult(_runCleanup()); };
                _settingsMenu.Add(cleanupItem);
            }
            // Read by ApplyAffiliationType and SelectGang to decide whether the player is dressed
            // in the new gang's outfit.
            AddSettingsToggle(Pick(StringTable.aBA(), StringTable.aBa()), Pick(StringTable.aBB(), StringTable.aBb()),
                () => _config.PlayerLoadoutOnFactionChange,
                delegate (bool e) { _config.PlayerLoadoutOnFactionChange = e; });
            AddGameplaySettings();
            AddCloseItem();
        }

        private void AddGameplaySettings()
        {
            // Needs a config because the toggles read it while being built.
            if (_config == null) return;
            AddToggle(_settingsMenu, Pick(StringTable.aBC(), StringTable.aBc()), Pick(StringTable.aBD(), StringTable.aBd()),
                () => _config.PlayerInvolvement,
                delegate (bool e) { _config.PlayerInvolvement = e; });
            AddToggle(_settingsMenu, Pick(StringTable.aBE(), StringTable.aBe()), Pick(StringTable.aBF(), StringTable.aBf()),
                () => _config.PlayerDiveEnabled,
                delegate (bool e)
                {
                    _config.PlayerDiveEnabled = e;
                    // The dive setting is saved through its own persistence call right after the
                    // config change.
                    ConfigPersistence.SavePatrolAltFlag(e);
                });
            // Everything below, including the teleport item and the tools submenu, is added only
            // while RestrictionGate reports an active restriction.
            if (!RestrictionGate.IsRestrictionActive()) return;
            AddToggle(_settingsMenu, Pick(StringTable.aBG(), StringTable.aBg()), Pick(StringTable.aBH(), StringTable.aBh()),
                () => _config.EnableFactionEconomy,
                delegate (bool e)
                {
                    _config.EnableFactionEconomy = e;
                    ConfigPersistence.SaveMainFlag(e);
                    // Each of these switches is saved at once, and the ticker text depends on the
                    // new value.
                    Notification.PostTicker(e ? Pick(StringTable.acI(), StringTable.aci()) : Pick(StringTable.acH(), StringTable.ach()), false, true);
                });
            AddToggle(_settingsMenu, Pick(StringTable.aBI(), StringTable.aBi()), Pick(StringTable.aBJ(), StringTable.aBj()),
                () => _config.MilitaryPatrolsEnabled,
                delegate (bool e)
                {
                    _config.MilitaryPatrolsEnabled = e;
                    ConfigPersistence.SaveMilitaryPatrolsEnabled(e);
                    Notification.PostTicker(e ? Pick(StringTable.acK(), StringTable.ack()) : Pick(StringTable.acJ(), StringTable.acj()), false, true);
                });
            AddToggle(_settingsMenu, Pick(StringTable.aBK(), StringTable.aBk()), Pick(StringTable.aBL(), StringTable.aBl()),
                () => _config.MilitaryAttacksEnabled,
                delegate (bool e)
                {
                    _config.MilitaryAttacksEnabled = e;
                    ConfigPersistence.SaveMilitarySubFlag(e);
                    Notification.PostTicker(e ? Pick(StringTable.acM(), StringTable.acm()) : Pick(StringTable.acL(), StringTable.acl()), false, true);
                });
            AddToggle(_settingsMenu, Pick(StringTable.aBM(), StringTable.aBm()), Pick(StringTable.aBN(), StringTable.aBn()),
                () => _config.PhoneReinforceEnabled,
                delegate (bool e)
                {
                    _config.PhoneReinforceEnabled = e;
                    // Not saved here. The owner is told through its delegate to act on the new
                    // value.
                    _onPhoneReinforceChanged?.Invoke();
                });
            var gotoSpotItem = new NativeItem(Pick(StringTable.xP(), StringTable.xp()), Pick(StringTable.aBO(), StringTable.aBo()));
            // TeleportToOwnedSpot is also handed to the developer menu, so both entries share one
            // visited-spot rotation.
            gotoSpotItem.Activated += delegate { TeleportToOwnedSpot(); };
            _settingsMenu.Add(gotoSpotItem);
            // The tools submenu is created here, so it exists only while the restriction gate is
            // active.
            _toolsMenu = MenuFactory.CreateMenu(Pick(StringTable.aBP(), StringTable.aBp()), Pick(StringTable.aBQ(), StringTable.aBq()));
            _pool.Add(_toolsMenu);
            MenuFactory.LinkSubmenu(_settingsMenu, _toolsMenu, Pick(StringTable.aBP(), StringTable.aBp()));
            BuildToolsMenu();
        }

        private void BuildToolsMenu()
        {
            // Guards against a call before AddGameplaySettings created the submenu.
            if (_toolsMenu == null) return;
            _toolsMenu.Clear();
            var toolsItem = new NativeItem(Pick(StringTable.aBR(), StringTable.aBr()), Pick(StringTable.aBS(), StringTable.aBs()));
            toolsItem.Activated += delegate
            {
                // Runs the owner's tools action, then hides the whole pool.
                _toolsAction?.Invoke();
                _pool?.HideAll();
            };
            _toolsMenu.Add(toolsItem);
            var backItem = new NativeItem(Pick(StringTable.aBT(), StringTable.aBt()), Pick(StringTable.aBU(), StringTable.aBu()));
            // Goes back by hand: hides this submenu and shows the settings menu.
            backItem.Activated += delegate
            {
                _toolsMenu.Visible = false;
                if (_settingsMenu != null) _settingsMenu.Visible = true;
            };
            _toolsMenu.Add(backItem);
        }

        private void AddLanguagePicker()
        {
            if (_config == null) return;
            var languageItem = new NativeListItem<string>(
                Pick(StringTable.aBV(), StringTable.aBv()),
                Pick(StringTable.aBW(), StringTable.aBw()),
                new string[2] { StringTable.aBX(), StringTable.aBx() });
            // Index 1 is chosen when the normalized language equals the second language code,
            // otherwise index 0.
            languageItem.SelectedIndex = LocalizationUtils.Normalize(_config.Language) == StringTable.LH() ? 1 : 0;
            languageItem.ItemChanged += delegate (object sender, ItemChangedEventArgs<string> e)
            {
                // The chosen option text is mapped back to one of two language codes, ignoring
                // case, and the general settings are saved before the rebuild.
                _config.Language = string.Equals(e.Object, StringTable.aBx(), StringComparison.OrdinalIgnoreCase) ? StringTable.LH() : StringTable.lH();
                ConfigPersistence.SaveGeneralSettings(_config);
                // Read before hiding, because HideAll clears the visibility this step needs.
                bool displayWasVisible = _displayMenu != null && _displayMenu.Visible;
                // The old pool is hidden before ApplyConfig replaces it, so no stale menu stays on
                // screen.
                _pool?.HideAll();
                // A full rebuild is needed because every label was resolved through Pick when its
                // menu was built.
                ApplyConfig(_config);
                // _displayMenu now refers to the rebuilt menu, so the user lands on the new
                // display menu in the new language.
                if (displayWasVisible) _displayMenu.Visible = true;
            };
            _displayMenu.Add(languageItem);
        }

        private void AddSettingsToggle(string title, string description, Func<bool> getter, Action<bool> setter)
        {
            AddToggle(_settingsMenu, title, description, getter, setter);
        }

        private void ShowCleanupResult(int count)
        {
            // A positive count is formatted into a template; zero or less shows a separate
            // message.
            Notification.PostTicker(count > 0
                ? Pick(string.Format(StringTable.aBY(), count), string.Format(StringTable.aBy(), count))
                : Pick(StringTable.TY(), StringTable.Ty()), false, true);
        }

        /// <summary>Adds a checkbox bound to a config value to <paramref name="menu"/>.</summary>
        private void AddToggle(NativeMenu menu, string title, string description, Func<bool> getter, Action<bool> setter)
        {
            // With no config the toggle is skipped, since the getter reads the config.
            if (_config == null) return;
            // The checkbox starts from the getter's value when built and is not re-read
            // afterwards.
            var toggle = new NativeCheckboxItem(title, description, getter());
            toggle.CheckboxChanged += delegate
            {
                setter(toggle.Checked);
                // Every toggle refreshes the root subtitle, since the subtitle depends on
                // ModEnabled and the affiliation.
                RefreshRootTitle();
            };
            menu?.Add(toggle);
        }

        private bool IsCivilianAffiliationActive()
        {
            // Civilian mode is a case-insensitive match of PlayerGroupType against the civilian
            // group value, which is the same value ApplyAffiliationType writes.
            return string.Equals(_config?.PlayerGroupType, StringTable.Hi(), StringComparison.OrdinalIgnoreCase);
        }

        private void ApplyAffiliationType(bool civilian)
        {
            if (_config == null) return;
            // Civilian: the gang list is emptied and the choice is marked as explicit and made in
            // game.
            if (civilian)
            {
                _config.PlayerGroupType = StringTable.Hi();
                _config.PlayerGangAffiliations = new List<GangId>();
                _config.PlayerAffiliationExplicit = true;
                _config.PlayerAffiliationChosenInGame = true;
                Notification.PostTicker(Pick(StringTable.aBZ(), StringTable.aBz()), false, true);
            }
            else
            {
                // Gang: the current primary gang is kept when there is one. Otherwise the first
                // entry, the lowest by display name, is used.
                GangId gang = GetPrimaryAffiliationGangId();
                if (gang == GangId.None)
                {
                    gang = _gangEntries.Count > 0 ? _gangEntries[0].GetGang() : GangId.None;
                }
                // With no gang available, the selector is moved back to civilian without calling
                // its handler, a ticker is shown, and the config stays unchanged.
                if (gang == GangId.None)
                {
                    _ignoreAffiliationTypeChanged = true;
                    if (_affiliationTypeItem != null) _affiliationTypeItem.SelectedIndex = 1;
                    _ignoreAffiliationTypeChanged = false;
                    Notification.PostTicker(Pick(StringTable.abA(), StringTable.aba()), false, true);
                    return;
                }
                _config.PlayerGroupType = StringTable.gr();
                _config.PlayerGangAffiliations = new List<GangId>() { gang };
                _config.PlayerAffiliationExplicit = true;
                _config.PlayerAffiliationChosenInGame = true;
                // The outfit is applied only to a living, existing player whose gang has a loadout
                // profile.
                if (_config.PlayerLoadoutOnFactionChange)
                {
                    Ped character = Game.Player.Character;
                    GangProfile gangProfile;
                    if (character != null && character.Exists() && !character.IsDead && _config.GangLoadouts.TryGetValue(gang, out gangProfile))
                    {
                        PedUtils.ApplyLoadout(character, gangProfile, false, null);
                    }
                }
                Notification.PostTicker(Pick(StringTable.abB(), StringTable.abb()) + GetGangDisplayName(gang), false, true);
            }
            // Both paths end by recording the faction, notifying the owner and rebuilding the
            // affiliation and loadout menus.
            _affiliationManager?.RecordCurrentPlayerFaction();
            _onAffiliationChanged?.Invoke();
            RefreshFactionUi();
        }

        private void SelectGang(GangId gangId)
        {
            // None and Civil are not gangs, so they are rejected without any change.
            if (_config == null || gangId == GangId.None || gangId == GangId.Civil) return;
            _config.PlayerGroupType = StringTable.gr();
            _config.PlayerGangAffiliations = new List<GangId>() { gangId };
            _config.PlayerAffiliationExplicit = true;
            _config.PlayerAffiliationChosenInGame = true;
            // The faction is recorded and the owner notified before the optional outfit is
            // applied.
            _affiliationManager?.RecordCurrentPlayerFaction();
            _onAffiliationChanged?.Invoke();
            if (_config.PlayerLoadoutOnFactionChange)
            {
                Ped character = Game.Player.Character;
                GangProfile gangProfile;
                if (character != null && character.Exists() && !character.IsDead && _config.GangLoadouts.TryGetValue(gangId, out gangProfile))
                {
                    PedUtils.ApplyLoadout(character, gangProfile, false, null);
                }
            }
            // Unlike ApplyAffiliationType, this refreshes the existing rows in place and rebuilds
            // only the loadout menu.
            RefreshRootTitle();
            RefreshAffiliationGangRows();
            BuildLoadoutMenu();
            Notification.PostTicker(Pick(StringTable.abB(), StringTable.abb()) + GetGangDisplayName(gangId), false, true);
        }

        /// <summary>
        /// Applies a random outfit of the current gang, or picks a random gang with outfits when none is set.
        /// </summary>
        private void SelectRandomGang()
        {
            // With a gang already set, only a random outfit of that gang is applied and the
            // affiliation stays the same.
            GangId current = GetPrimaryAffiliationGangId();
            if (current != GangId.None && current != GangId.Civil)
            {
                ApplyRandomLoadout(current);
                return;
            }
            // Only gangs that have at least one model are candidates, so the outfit step that
            // follows cannot come up empty.
            List<GangEntry> candidates = _gangEntries.Where(entry => GetLoadoutModels(entry.GetGang()).Count > 0).ToList();
            if (candidates.Count == 0)
            {
                Notification.PostTicker(Pick(StringTable.abC(), StringTable.abc()), false, true);
                return;
            }
            // Next(count) returns 0 to count minus 1. With 3 candidates any of indexes 0, 1 or 2
            // can be picked.
            GangEntry picked = candidates[_rng.Next(candidates.Count)];
            SelectGang(picked.GetGang());
            // Selecting first makes the random outfit apply to the newly chosen gang.
            ApplyRandomLoadout(picked.GetGang());
        }

        private void ApplyRandomLoadout(GangId gang)
        {
            List<string> models = GetLoadoutModels(gang);
            if (models.Count == 0)
            {
                Notification.PostTicker(Pick(StringTable.abD(), StringTable.abd()) + GetGangDisplayName(gang), false, true);
                return;
            }
            // A random model from the cleaned list. Passing true asks the owner to notify.
            AcceptModelSelection(gang, models[_rng.Next(models.Count)], true);
        }

        private void AcceptModelSelection(GangId gid, string modelName, bool notify)
        {
            // Blank model names are ignored before the owner's delegate is called.
            if (string.IsNullOrWhiteSpace(modelName)) return;
            _applyGangModel?.Invoke(gid, modelName, notify);
        }

        private void RefreshRootTitle()
        {
            if (_root != null)
            {
                // Writes the rebuilt subtitle text into the root's Name.
                _root.Name = BuildRootSubtitle();
            }
        }

        private void RefreshAffiliationGangRows()
        {
            // The current gang's row gets a marker in its AltTitle and every other row gets the
            // blank table value.
            GangId current = GetPrimaryAffiliationGangId();
            foreach (KeyValuePair<GangId, NativeItem> row in _affiliationGangRows)
            {
                row.Value.AltTitle = row.Key == current ? Pick(StringTable.abE(), StringTable.abe()) : StringTable.IQ();
            }
            if (_affiliationTypeItem != null)
            {
                // The selector is synced under the guard so that this refresh cannot apply an
                // affiliation.
                _ignoreAffiliationTypeChanged = true;
                _affiliationTypeItem.SelectedIndex = IsCivilianAffiliationActive() ? 1 : 0;
                _ignoreAffiliationTypeChanged = false;
            }
        }

        /// <summary>
        /// Public so the owner can refresh after changing the affiliation outside the menu. It
        /// rebuilds the affiliation and loadout menus from the config.
        /// </summary>
        public void RefreshFactionUi()
        {
            if (_config == null) return;
            RefreshRootTitle();
            BuildAffiliationMenu();
            BuildLoadoutMenu();
        }

        public string GetCurrentGangLabel()
        {
            // Gang mode shows the primary gang's display name; civilian mode shows the civilian
            // label.
            if (!IsCivilianAffiliationActive())
            {
                return GetGangDisplayName(GetPrimaryAffiliationGangId());
            }
            return Pick(StringTable.aaH(), StringTable.aah());
        }

        private string BuildRootSubtitle()
        {
            // Civilian mode has one fixed label; gang mode is a prefix plus the gang label.
            string subtitle = IsCivilianAffiliationActive() ? Pick(StringTable.abG(), StringTable.abg()) : Pick(StringTable.abF(), StringTable.abf()) + GetCurrentGangLabel();
            // While the mod is disabled, another prefix is added in front.
            if (_config != null && !_config.ModEnabled)
            {
                return Pick(StringTable.abH(), StringTable.abH()) + subtitle;
            }
            return subtitle;
        }

        private GangId GetPrimaryAffiliationGangId()
        {
            // The first entry that is neither None nor Civil. With none, the result is
            // default(GangId).
            return (_config?.PlayerGangAffiliations ?? new List<GangId>())
                .FirstOrDefault(gang => gang != GangId.None && gang != GangId.Civil);
        }

        private string GetGangDisplayName(GangId gang)
        {
            // Looks first in the sorted entries, then in the loadout profile's RefName, then uses
            // the gang's own ToString, and for None falls back to a localized label.
            GangEntry entry = _gangEntries.FirstOrDefault(candidate => candidate.GetGang() == gang);
            if (entry != null)
            {
                return entry.GetDisplayName();
            }
            GangProfile profile;
            if (_config?.GangLoadouts != null && _config.GangLoadouts.TryGetValue(gang, out profile))
            {
                if (string.IsNullOrWhiteSpace(profile.RefName))
                {
                    return gang.ToString();
                }
                return profile.RefName;
            }
            if (gang != GangId.None)
            {
                return gang.ToString();
            }
            return Pick(StringTable.abh(), StringTable.abI());
        }

        private List<GangEntry> BuildGangEntries()
        {
            // No config or no loadouts gives an empty list.
            if (_config?.GangLoadouts == null)
            {
                return new List<GangEntry>();
            }
            // Keeps profiles whose group type equals the gang value that SelectGang writes. The
            // display name is RefName, or the gang's ToString when RefName is blank, and entries
            // are sorted by that name.
            return _config.GangLoadouts
                .Where(pair => pair.Key != GangId.None && pair.Key != GangId.Civil)
                .Where(pair => string.Equals(pair.Value.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
                .Select(pair => new GangEntry(pair.Key, string.IsNullOrWhiteSpace(pair.Value.RefName) ? pair.Key.ToString() : pair.Value.RefName))
                .OrderBy(entry => entry.GetDisplayName())
                .ToList();
        }

        private List<string> GetLoadoutModels(GangId gang)
        {
            GangProfile profile;
            // A gang without a profile has no models.
            if (_config?.GangLoadouts == null || !_config.GangLoadouts.TryGetValue(gang, out profile))
            {
                return new List<string>();
            }
            // Blank names are dropped, case-only duplicates are merged keeping the first one, and
            // the rest are sorted. For example "b", "A", "a", " " gives "A", "b".
            return profile.Models
                .Where(model => !string.IsNullOrWhiteSpace(model))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(model => model)
                .ToList();
        }

        private string GetFormattedEventName(EventDefinition eventDefinition)
        {
            // The operation is prefixed only when it is set and differs from the name, ignoring
            // case. Otherwise only the name is shown.
            if (!string.IsNullOrWhiteSpace(eventDefinition.Operation) && !string.Equals(eventDefinition.Operation, eventDefinition.Name, StringComparison.OrdinalIgnoreCase))
            {
                return eventDefinition.Operation + StringTable.UA() + eventDefinition.Name;
            }
            return eventDefinition.Name;
        }

        /// <summary>
        /// Teleports the player, and the followers on foot, to the nearest spot owned by the player's gang
        /// that was not visited yet; the visited set resets once all spots were used.
        /// </summary>
        private void TeleportToOwnedSpot()
        {
            // A missing or dead player gets a ticker and no teleport.
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead)
            {
                Notification.PostTicker(Pick(StringTable.abk(), StringTable.abL()), false, true);
                return;
            }
            // Both an empty affiliation list and a blank reference name give the same message.
            if (_config?.PlayerGangAffiliations == null || _config.PlayerGangAffiliations.Count == 0)
            {
                Notification.PostTicker(Pick(StringTable.abl(), StringTable.abM()), false, true);
                return;
            }
            // Uses the first affiliation entry as it stands, not the filtered primary gang.
            string ownerName = _config.PlayerGangAffiliations[0].Ref;
            if (string.IsNullOrEmpty(ownerName))
            {
                Notification.PostTicker(Pick(StringTable.abl(), StringTable.abM()), false, true);
                return;
            }
            // Spots owned by that reference, matched without regard to case and sorted by id, so
            // the joined id list below is stable.
            List<GangSpot> spots = GangSpotStore.GetAllSpots()
                .Where(spot => string.Equals(spot.OwnerRefName, ownerName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(spot => spot.SpotId, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (spots.Count == 0)
            {
                Notification.PostTicker(Pick(StringTable.abm(), StringTable.abN()), false, true);
                return;
            }
            // If the set of owned spots has changed since the last call, earlier visits no longer
            // count.
            string signature = string.Join(StringTable.TextSlot2(), spots.Select(spot => spot.SpotId));
            if (!string.Equals(signature, _lastSpotSignature, StringComparison.Ordinal))
            {
                _lastSpotSignature = signature;
                _visitedSpotIds.Clear();
            }
            // Each call moves to the nearest spot not yet visited. Once all are used, the set is
            // cleared and the nearest spot overall is chosen, so every spot comes up before any
            // repeats.
            GangSpot target = FindNearestUnvisitedSpot(spots, player.Position);
            if (target == null)
            {
                _visitedSpotIds.Clear();
                target = FindNearestUnvisitedSpot(spots, player.Position);
            }
            // Reached only if the spot list is empty after the reset, which the earlier count
            // check already rules out.
            if (target == null) return;
            _visitedSpotIds.Add(target.SpotId);
            Vector3 center = target.GetCenter();
            // The distance is measured before the move and is shown in the ticker.
            float distance = center.DistanceTo(player.Position);
            // The player is placed one unit above the spot centre.
            Function.Call(Hash.SET_ENTITY_COORDS, player.Handle, center.X, center.Y, center.Z + 1f, false, false, false, false);
            IReadOnlyList<Ped> followers = _getFollowers?.Invoke();
            if (followers != null)
            {
                for (int index = 0; index < followers.Count; index++)
                {
                    Ped follower = followers[index];
                    if (follower != null && follower.Exists() && !follower.IsDead && !follower.IsInVehicle())
                    {
                        // Followers on foot are lined up along Y at 1.5 units apart: index 0 at
                        // +1.5, index 1 at +3.0. Followers in vehicles stay where they are.
                        Function.Call(Hash.SET_ENTITY_COORDS, follower.Handle, center.X, center.Y + (index + 1) * 1.5f, center.Z + 1f, false, false, false, false);
                    }
                }
            }
            Notification.PostTicker(Pick(string.Format(StringTable.abn(), target.SpotId, distance), string.Format(StringTable.abO(), target.SpotId, distance)), false, true);
        }

        /// <summary>
        /// Returns null when every spot has been visited or the list is empty.
        /// </summary>
        private GangSpot FindNearestUnvisitedSpot(List<GangSpot> spots, Vector3 position)
        {
            GangSpot nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (GangSpot spot in spots)
            {
                if (!_visitedSpotIds.Contains(spot.SpotId))
                {
                    float distance = spot.GetCenter().DistanceTo(position);
                    // The strict comparison keeps the earlier spot, in id order, when two
                    // distances are equal.
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = spot;
                    }
                }
            }
            return nearest;
        }

        private void BuildDisplayMenu()
        {
            _displayMenu.Clear();
            // Read once, so that every gated toggle in this build agrees.
            bool restrictionActive = RestrictionGate.IsRestrictionActive();
            // Options 0 to 3 match the rows of DisplayPresets; option 4 is custom and has no row.
            _displayPresetItem = new NativeListItem<string>(
                Pick(StringTable.abo(), StringTable.abP()),
                Pick(StringTable.abp(), StringTable.abQ()),
                new string[5]
                {
                    Pick(StringTable.abh(), StringTable.abI()),
                    Pick(StringTable.abq(), StringTable.abR()),
                    Pick(StringTable.abr(), StringTable.abS()),
                    Pick(StringTable.abs(), StringTable.abT()),
                    Pick(StringTable.abt(), StringTable.abU())
                });
            // The description follows every change, but the preset is applied only when a user
            // changed the selection, not when SyncDisplayPresetItem did.
            _displayPresetItem.ItemChanged += delegate
            {
                _displayPresetItem.Description = GetPresetDescription(_displayPresetItem.SelectedIndex);
                if (!_suppressPresetChanged)
                {
                    ApplyDisplayPreset(_displayPresetItem.SelectedIndex);
                }
            };
            // The description is set once here; SyncDisplayPresetItem replaces it after the
            // toggles exist.
            _displayPresetItem.Description = GetPresetDescription(_displayPresetItem.SelectedIndex);
            _displayMenu.Add(_displayPresetItem);
            // The language picker sits directly below the preset selector.
            AddLanguagePicker();

            AddDisplayHeader(Pick(StringTable.abu(), StringTable.abu()));
            _streetCashHudToggle = AddDisplayToggle(_displayMenu, Pick(StringTable.abV(), StringTable.abv()), Pick(StringTable.abW(), StringTable.abw()),
                () => _config.StreetCashHudEnabled,
                delegate (bool e) { _config.StreetCashHudEnabled = e; });
            // Gated toggles are stored as null when the restriction is off. DetectDisplayPreset
            // then ignores their slot and ApplyDisplayPreset skips them.
            _streetCashFactionTreasuryToggle = restrictionActive
                ? AddDisplayToggle(_displayMenu, Pick(StringTable.Rh(), StringTable.abX()), Pick(StringTable.abx(), StringTable.abY()),
                    () => _config.StreetCashFactionTreasuryEnabled,
                    delegate (bool e) { _config.StreetCashFactionTreasuryEnabled = e; })
                : null;
            _helpTextToggle = AddDisplayToggle(_displayMenu, Pick(StringTable.aby(), StringTable.abZ()), Pick(StringTable.abz(), StringTable.aCA()),
                () => _config.HelpTextEnabled,
                delegate (bool e) { _config.HelpTextEnabled = e; });
            // Toggles not stored in fields are outside the presets: they are saved on change but
            // never set by a preset.
            AddDisplayToggle(_displayMenu, Pick(StringTable.aCa(), StringTable.aCB()), Pick(StringTable.aCb(), StringTable.aCC()),
                () => _config.PlayerCommandHudEnabled,
                delegate (bool e) { _config.PlayerCommandHudEnabled = e; });

            AddDisplayHeader(Pick(StringTable.aCc(), StringTable.aCc()));
            _rpMessagesToggle = AddDisplayToggle(_displayMenu, Pick(StringTable.aCD(), StringTable.aCd()), Pick(StringTable.aCE(), StringTable.aCe()),
                () => _config.RpMessagesEnabled,
                delegate (bool e) { _config.RpMessagesEnabled = e; });
            _factionSmsToggle = restrictionActive
                ? AddDisplayToggle(_displayMenu, Pick(StringTable.aCF(), StringTable.aCf()), Pick(StringTable.aCG(), StringTable.aCg()),
                    () => _config.FactionSmsEnabled,
                    delegate (bool e) { _config.FactionSmsEnabled = e; })
                : null;

            AddDisplayHeader(Pick(StringTable.aCH(), StringTable.aCh()));
            _interactionBlipsToggle = AddDisplayToggle(_displayMenu, Pick(StringTable.aCI(), StringTable.aCi()), Pick(StringTable.aCJ(), StringTable.aCj()),
                () => _config.ShowInteractionBlips,
                delegate (bool e) { _config.ShowInteractionBlips = e; });
            _gameplayBlipsToggle = AddDisplayToggle(_displayMenu, Pick(StringTable.aCK(), StringTable.aCk()), Pick(StringTable.aCL(), StringTable.aCl()),
                () => _config.ShowGameplayBlips,
                delegate (bool e) { _config.ShowGameplayBlips = e; });
            _territoryBlipsToggle = restrictionActive
                ? AddDisplayToggle(_displayMenu, Pick(StringTable.aCM(), StringTable.aCm()), Pick(StringTable.aCN(), StringTable.aCn()),
                    () => _config.Territory != null && _config.Territory.ShowTerritoryBlips,
                    delegate (bool e)
                    {
                        if (_config.Territory != null)
                        {
                            _config.Territory.ShowTerritoryBlips = e;
                            _onTerritoryBlipsChanged?.Invoke();
                        }
                    })
                : null;
            AddDisplayToggle(_displayMenu, Pick(StringTable.aCO(), StringTable.aCo()), Pick(StringTable.aCP(), StringTable.aCp()),
                () => _config.PlayerCommandBlipsEnabled,
                delegate (bool e) { _config.PlayerCommandBlipsEnabled = e; });
            AddDisplayToggle(_displayMenu, Pick(StringTable.aCQ(), StringTable.aCq()), Pick(StringTable.aCR(), StringTable.aCr()),
                () => _config.PlayerCommandDestinationBlipEnabled,
                delegate (bool e) { _config.PlayerCommandDestinationBlipEnabled = e; });
            if (restrictionActive)
            {
                AddDisplayToggle(_displayMenu, Pick(StringTable.aCS(), StringTable.aCs()), Pick(StringTable.aCT(), StringTable.aCt()),
                    () => _config.PhoneRideAlongPickupBlipEnabled,
                    delegate (bool e) { _config.PhoneRideAlongPickupBlipEnabled = e; });
                AddDisplayToggle(_displayMenu, Pick(StringTable.aCU(), StringTable.aCu()), Pick(StringTable.aCV(), StringTable.aCv()),
                    () => _config.PhoneDriveByTargetBlipEnabled,
                    delegate (bool e) { _config.PhoneDriveByTargetBlipEnabled = e; });
            }
            // Runs last, after every tracked toggle field has its final value.
            SyncDisplayPresetItem();
        }

        private string GetPresetDescription(int index)
        {
            switch (index)
            {
                case 0:
                    return Pick(StringTable.aCW(), StringTable.aCw());
                case 1:
                    return Pick(StringTable.aCX(), StringTable.aCx());
                case 2:
                    return Pick(StringTable.aCY(), StringTable.aCy());
                case 3:
                    return Pick(StringTable.aCZ(), StringTable.aCz());
                case 4:
                    return Pick(StringTable.acA(), StringTable.aca());
                // Any index outside 0 to 4 gets the blank table value.
                default:
                    return StringTable.IQ();
            }
        }

        /// <summary>Returns the preset matching the current toggles, or 4 (custom) when none matches.</summary>
        private int DetectDisplayPreset()
        {
            // Without a config, custom is reported.
            if (_config == null) return 4;
            bool[] current = new bool[]
            {
                _config.StreetCashHudEnabled,
                _config.StreetCashFactionTreasuryEnabled,
                _config.HelpTextEnabled,
                _config.RpMessagesEnabled,
                _config.FactionSmsEnabled,
                _config.ShowInteractionBlips,
                _config.ShowGameplayBlips,
                _config.Territory != null && _config.Territory.ShowTerritoryBlips
            };
            // A slot is compared only when its toggle exists in the current menu.
            bool[] present = new bool[]
            {
                _streetCashHudToggle != null,
                _streetCashFactionTreasuryToggle != null,
                _helpTextToggle != null,
                _rpMessagesToggle != null,
                _factionSmsToggle != null,
                _interactionBlipsToggle != null,
                _gameplayBlipsToggle != null,
                _territoryBlipsToggle != null
            };
            // The first matching row wins. With the restriction off, only slots 0, 2, 3, 5 and 6
            // are compared; if all of those are on, row 2 matches before row 3.
            for (int presetIndex = 0; presetIndex < DisplayPresets.Length; presetIndex++)
            {
                bool[] preset = DisplayPresets[presetIndex];
                bool matches = true;
                for (int slot = 0; slot < preset.Length; slot++)
                {
                    if (present[slot] && current[slot] != preset[slot])
                    {
                        matches = false;
                        break;
                    }
                }
                if (matches) return presetIndex;
            }
            // No row matched, so the selector shows custom.
            return 4;
        }

        private void SyncDisplayPresetItem()
        {
            if (_displayPresetItem == null) return;
            int index = DetectDisplayPreset();
            // The guard is released in finally, so an exception while updating the item cannot
            // leave presets blocked.
            _suppressPresetChanged = true;
            try
            {
                _displayPresetItem.SelectedIndex = index;
                _displayPresetItem.Description = GetPresetDescription(index);
            }
            finally
            {
                _suppressPresetChanged = false;
            }
        }

        private void ApplyDisplayPreset(int index)
        {
            if (_config == null) return;
            // Index 4, custom, is outside the table and changes nothing.
            if (index < 0 || index >= DisplayPresets.Length) return;
            bool[] preset = DisplayPresets[index];
            // Each toggle's own change handler writes the config. With this flag raised they skip
            // saving, and the save happens once below.
            _applyingPreset = true;
            SetCheckedIfDifferent(_streetCashHudToggle, preset[0]);
            SetCheckedIfDifferent(_streetCashFactionTreasuryToggle, preset[1]);
            SetCheckedIfDifferent(_helpTextToggle, preset[2]);
            SetCheckedIfDifferent(_rpMessagesToggle, preset[3]);
            SetCheckedIfDifferent(_factionSmsToggle, preset[4]);
            SetCheckedIfDifferent(_interactionBlipsToggle, preset[5]);
            SetCheckedIfDifferent(_gameplayBlipsToggle, preset[6]);
            SetCheckedIfDifferent(_territoryBlipsToggle, preset[7]);
            _applyingPreset = false;
            // Saves and announces even when no toggle actually changed.
            ConfigPersistence.SaveGeneralSettings(_config);
            Notification.PostTicker(Pick(StringTable.acB() + _displayPresetItem?.SelectedItem, StringTable.acb() + _displayPresetItem?.SelectedItem), false, true);
        }

        private static void SetCheckedIfDifferent(NativeCheckboxItem toggle, bool value)
        {
            // Absent toggles and those already at the target value are left untouched, so they
            // raise no change and run no handler.
            if (toggle == null || toggle.Checked == value) return;
            toggle.Checked = value;
        }

        /// <summary>Adds a display checkbox; each change is saved unless a preset is being applied.</summary>
        private NativeCheckboxItem AddDisplayToggle(NativeMenu menu, string title, string description, Func<bool> getter, Action<bool> setter)
        {
            // Returns null when there is nothing to add to. Callers store that null as an absent
            // toggle.
            if (_config == null || menu == null) return null;
            var toggle = new NativeCheckboxItem(title, description, getter());
            toggle.CheckboxChanged += delegate
            {
                setter(toggle.Checked);
                RefreshRootTitle();
                // Each change is saved on its own, except while a preset is being applied.
                if (!_applyingPreset)
                {
                    ConfigPersistence.SaveGeneralSettings(_config);
                }
            };
            menu.Add(toggle);
            return toggle;
        }

        private void AddDisplayHeader(string title)
        {
            var header = new NativeItem(title, StringTable.IQ());
            // Disabled so that it works as a section label and cannot be activated.
            header.Enabled = false;
            _displayMenu.Add(header);
        }

        public Action GetCloseHandler()
        {
            return _closeHandler;
        }

        public void SetCloseHandler(Action handler)
        {
            _closeHandler = handler;
        }

        public Action GetReturnHandler()
        {
            return _returnHandler;
        }

        public void SetReturnHandler(Action handler)
        {
            _returnHandler = handler;
        }

        private void AddCloseItem()
        {
            var closeItem = new NativeItem(Pick(StringTable.yB(), StringTable.acC()), Pick(StringTable.acc(), StringTable.acD()));
            // The handler is read when the item is activated, so one set after the menus were
            // built is still used.
            closeItem.Activated += delegate { GetCloseHandler()?.Invoke(); };
            _settingsMenu.Add(closeItem);
        }
    }
}
