using System;
using System.Collections.Generic;
using System.Linq;
using App.Reporting;
using InteractV.Configuration;
using InteractV.DevTools;
using InteractV.Helpers;
using InteractV.Models;
using LemonUI;
using LemonUI.Menus;
using Support;

namespace Animations
{
    /// <summary>
    /// Developer submenu of the main menu (developer mode only). It runs the token catalogue's
    /// scenes through the request delegate, offers the scene, cleanup and tool actions the script
    /// hands over, triggers configured events, and holds the anim-test submenu over the test spec.
    /// An action that was handed over as null gets no item.
    /// </summary>
    internal sealed class DeveloperMenu
    {
        private readonly Config config;
        private readonly Action<string, string> triggerEvent;
        private readonly Action<string, string> triggerEventAtPed;
        private readonly Action<ActionRequest> runRequest;
        private readonly Action cancelScene;
        private readonly Func<bool> togglePair;
        private readonly Func<bool> toggleVehicle;
        private readonly Action saveTuning;
        private readonly Action stopScene;
        private readonly Action removeVehicle;
        private readonly Action clearWeaponDrops;
        private readonly Func<int> runCleanup;
        private readonly Action resetDownState;
        private readonly Action stopAllInteractions;
        private readonly Action teleportToOwnedSpot;
        private readonly Action toolsAction;
        private readonly Action reloadScenes;
        private readonly DevProfiler profiler;
        private readonly AnimTestSpec testSpec;
        private readonly Action startTest;
        private readonly Action stopTest;
        private readonly Action realignPeds;
        private readonly Action clearNearbyPeds;

        private static readonly AnimTestMode[] TestModes = { AnimTestMode.Sync, AnimTestMode.Normal };
        private static readonly AnimTestAnchor[] TestAnchors = (AnimTestAnchor[])Enum.GetValues(typeof(AnimTestAnchor));

        private ObjectPool pool;
        private readonly NativeMenu root;
        private NativeMenu animTestMenu;
        private NativeListItem<string> modeItem;
        private NativeListItem<string> anchorItem;
        /// <summary>Set while Update() aligns the spec items, so their change handlers do not write back.</summary>
        private bool syncingSpec;

        public DeveloperMenu(Config config, Action<string, string> triggerEvent, Action<string, string> triggerEventAtPed, Action<ActionRequest> runRequest,
            Action cancelScene, Func<bool> togglePair, Func<bool> toggleVehicle, Action saveTuning, Action stopScene, Action removeVehicle,
            Action clearWeaponDrops, Func<int> runCleanup, Action resetDownState, Action stopAllInteractions, Action teleportToOwnedSpot,
            Action toolsAction, Action reloadScenes, DevProfiler profiler, AnimTestSpec testSpec, Action startTest, Action stopTest,
            Action realignPeds, Action clearNearbyPeds)
        {
            this.config = config;
            this.triggerEvent = triggerEvent;
            this.triggerEventAtPed = triggerEventAtPed;
            this.runRequest = runRequest;
            this.cancelScene = cancelScene;
            this.togglePair = togglePair;
            this.toggleVehicle = toggleVehicle;
            this.saveTuning = saveTuning;
            this.stopScene = stopScene;
            this.removeVehicle = removeVehicle;
            this.clearWeaponDrops = clearWeaponDrops;
            this.runCleanup = runCleanup;
            this.resetDownState = resetDownState;
            this.stopAllInteractions = stopAllInteractions;
            this.teleportToOwnedSpot = teleportToOwnedSpot;
            this.toolsAction = toolsAction;
            this.reloadScenes = reloadScenes;
            this.profiler = profiler;
            this.testSpec = testSpec;
            this.startTest = startTest;
            this.stopTest = stopTest;
            this.realignPeds = realignPeds;
            this.clearNearbyPeds = clearNearbyPeds;
            root = MenuFactory.CreateMenu("Developer", string.Empty);
        }

        /// <summary>Builds the menus and adds them to <paramref name="menuPool"/>.</summary>
        public void Build(ObjectPool menuPool)
        {
            pool = menuPool;
            root.Clear();
            pool.Add(root);
            BuildScenes();
            BuildSceneActions();
            BuildEvents();
            BuildAnimTest();
            BuildTools();
        }

        /// <summary>The developer menu, for the item of the main menu that opens it.</summary>
        public NativeMenu GetMenu()
        {
            return root;
        }

        /// <summary>Call every frame: keeps the anim-test items in step with the spec, which a reload can change.</summary>
        public void Update()
        {
            if (animTestMenu == null || !animTestMenu.Visible || testSpec == null)
            {
                return;
            }
            syncingSpec = true;
            try
            {
                modeItem.SelectedIndex = Math.Max(0, Array.IndexOf(TestModes, testSpec.Mode));
                anchorItem.SelectedIndex = Math.Max(0, Array.IndexOf(TestAnchors, testSpec.Anchor));
            }
            finally
            {
                syncingSpec = false;
            }
        }

        /// <summary>One submenu per catalogue category; an entry with several variants is a list of them.</summary>
        private void BuildScenes()
        {
            if (runRequest == null)
            {
                return;
            }
            EndpointRules.Validate(config);
            NativeMenu scenesMenu = AddSubmenu(root, "Scenes");
            var categories = new Dictionary<string, NativeMenu>(StringComparer.OrdinalIgnoreCase);
            foreach (TokenDefinition definition in EndpointRules.Definitions)
            {
                if (definition.Variants.Count == 0)
                {
                    continue;
                }
                NativeMenu categoryMenu;
                if (!categories.TryGetValue(definition.Category, out categoryMenu))
                {
                    categoryMenu = AddSubmenu(scenesMenu, definition.Category);
                    categories[definition.Category] = categoryMenu;
                }
                string description = LocalizationUtils.Pick(definition.DescriptionEn, definition.DescriptionFr, config?.Language);
                if (definition.Variants.Count == 1)
                {
                    TokenConditional only = definition.Variants[0];
                    var item = new NativeItem(definition.Name, string.IsNullOrEmpty(description) ? only.Description : description);
                    item.Activated += delegate { Run(only); };
                    categoryMenu.Add(item);
                    continue;
                }
                List<TokenConditional> variants = definition.Variants;
                var listItem = new NativeListItem<string>(definition.Name, description, variants.Select(variant => variant.Name).ToArray());
                listItem.Activated += delegate
                {
                    if (listItem.SelectedIndex >= 0)
                    {
                        Run(variants[listItem.SelectedIndex]);
                    }
                };
                categoryMenu.Add(listItem);
            }
        }

        private void Run(TokenConditional variant)
        {
            Dictionary<string, string> parameters = variant.BuildParameters();
            runRequest(new ActionRequest
            {
                Rule = variant.Rule,
                Source = variant.Slot,
                Layer = variant.Layer,
                SpawnCommand = string.IsNullOrEmpty(variant.SpawnCommand) ? null : variant.SpawnCommand,
                TimeoutMs = variant.TimeoutMs,
                // RunAction adds its target key only to parameters the caller supplied, so a
                // variant without parameters passes none.
                Parameters = parameters.Count > 0 ? parameters : null
            });
        }

        private void BuildSceneActions()
        {
            AddToggle("Spawn or remove the test pair", togglePair);
            AddToggle("Spawn or remove the test vehicle", toggleVehicle);
            AddAction(root, "Cancel scene", cancelScene);
            AddAction(root, "Stop scene and remove the pair", stopScene);
            AddAction(root, "Remove vehicle", removeVehicle);
            AddAction(root, "Clear weapon drops", clearWeaponDrops);
            AddAction(root, "Clear nearby peds", clearNearbyPeds);
            AddAction(root, "Save tuning", saveTuning);
            AddAction(root, "Reload scenes", reloadScenes);
        }

        /// <summary>The toggle runs the delegate and shows the state it reports back.</summary>
        private void AddToggle(string title, Func<bool> toggle)
        {
            if (toggle == null)
            {
                return;
            }
            var item = new NativeCheckboxItem(title, string.Empty, false);
            item.Activated += delegate { item.Checked = toggle(); };
            root.Add(item);
        }

        /// <summary>Two event triggers over the configured events and the loaded gangs.</summary>
        private void BuildEvents()
        {
            if (triggerEvent == null && triggerEventAtPed == null)
            {
                return;
            }
            List<EventDefinition> events = (config?.Events ?? new List<EventDefinition>())
                .Where(eventDefinition => eventDefinition != null && !string.IsNullOrWhiteSpace(eventDefinition.Name))
                .OrderBy(eventDefinition => eventDefinition.Name)
                .ToList();
            List<string> gangs = (config?.GangLoadouts?.Values ?? Enumerable.Empty<GangProfile>())
                .Where(profile => profile != null && !string.IsNullOrWhiteSpace(profile.RefName))
                .Select(profile => profile.RefName)
                .OrderBy(name => name)
                .ToList();
            NativeMenu eventsMenu = AddSubmenu(root, "Events");
            if (events.Count == 0)
            {
                eventsMenu.Add(new NativeItem("No events loaded") { Enabled = false });
                return;
            }
            var eventItem = new NativeListItem<string>("Event", events.Select(eventDefinition => eventDefinition.Name).ToArray());
            var gangItem = new NativeListItem<string>("Gang", gangs.ToArray());
            eventsMenu.Add(eventItem);
            eventsMenu.Add(gangItem);
            AddAction(eventsMenu, "Trigger near the player", triggerEvent == null ? (Action)null : delegate
            {
                triggerEvent(events[eventItem.SelectedIndex].Name, gangItem.SelectedItem);
            });
            AddAction(eventsMenu, "Trigger at the nearest gang or police ped", triggerEventAtPed == null ? (Action)null : delegate
            {
                triggerEventAtPed(events[eventItem.SelectedIndex].ArrivalMode, gangItem.SelectedItem);
            });
        }

        /// <summary>Edits the test spec's mode and anchor, reloads or saves it, and starts, stops or realigns the test.</summary>
        private void BuildAnimTest()
        {
            if (testSpec == null)
            {
                return;
            }
            animTestMenu = AddSubmenu(root, "Anim test");
            modeItem = new NativeListItem<string>("Mode", TestModes.Select(mode => mode.ToString()).ToArray());
            modeItem.SelectedIndex = Math.Max(0, Array.IndexOf(TestModes, testSpec.Mode));
            modeItem.ItemChanged += delegate
            {
                if (!syncingSpec)
                {
                    testSpec.Mode = TestModes[modeItem.SelectedIndex];
                }
            };
            animTestMenu.Add(modeItem);
            anchorItem = new NativeListItem<string>("Anchor", TestAnchors.Select(anchor => anchor.ToString()).ToArray());
            anchorItem.SelectedIndex = Math.Max(0, Array.IndexOf(TestAnchors, testSpec.Anchor));
            anchorItem.ItemChanged += delegate
            {
                if (!syncingSpec)
                {
                    testSpec.Anchor = TestAnchors[anchorItem.SelectedIndex];
                }
            };
            animTestMenu.Add(anchorItem);
            AddAction(animTestMenu, "Start test", startTest);
            AddAction(animTestMenu, "Stop test", stopTest);
            AddAction(animTestMenu, "Realign peds", realignPeds);
            AddAction(animTestMenu, "Reload spec file", delegate { testSpec.Load(true); });
            AddAction(animTestMenu, "Save spec file", delegate { testSpec.Save(true); });
        }

        private void BuildTools()
        {
            if (runCleanup != null)
            {
                // The count of what was cleaned up is shown on the item itself.
                var cleanupItem = new NativeItem("Clean up area");
                cleanupItem.Activated += delegate { cleanupItem.AltTitle = runCleanup().ToString(); };
                root.Add(cleanupItem);
            }
            AddAction(root, "Stop all interactions and events", stopAllInteractions);
            AddAction(root, "Teleport to an owned spot", teleportToOwnedSpot);
            AddAction(root, "Reset player-down state", resetDownState);
            AddAction(root, "Profiler report", profiler == null ? (Action)null : delegate { profiler.Report(config); });
            AddAction(root, "Tools", toolsAction == null ? (Action)null : delegate
            {
                toolsAction();
                pool?.HideAll();
            });
        }

        private NativeMenu AddSubmenu(NativeMenu parent, string title)
        {
            NativeMenu submenu = MenuFactory.CreateMenu(title, string.Empty);
            pool.Add(submenu);
            MenuFactory.LinkSubmenu(parent, submenu, title);
            return submenu;
        }

        private static void AddAction(NativeMenu menu, string title, Action action)
        {
            if (action == null)
            {
                return;
            }
            var item = new NativeItem(title);
            item.Activated += delegate { action(); };
            menu.Add(item);
        }
    }
}
