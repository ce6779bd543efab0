using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Animations;
using GTA;
using GTA.Math;
using GTA.UI;
using InteractV.Configuration;
using InteractV.DevTools;
using InteractV.Enums;
using InteractV.Models;
using Localization;
using Support;
using Xunit;

namespace InteractV.Tests.Script
{
    /// <summary>
    /// The main menu's jobs, driven through InteractionMenu on the LemonUI replacement with the
    /// host stand-in's menu controls: a Settings toggle written to the ini, the affiliation choice
    /// recorded, and the ped picker and developer submenus running the delegates they were given.
    /// </summary>
    public class InteractionMenuTests : IDisposable
    {
        private readonly List<string> calls = new List<string>();
        private readonly List<Ped> focused = new List<Ped>();
        private readonly List<Ped> confirmed = new List<Ped>();
        private readonly List<ActionRequest> requests = new List<ActionRequest>();
        private readonly List<Ped> nearbyPeds = new List<Ped>();
        private readonly AnimTestSpec spec = new AnimTestSpec();
        private readonly Dictionary<string, byte[]> savedFiles = new Dictionary<string, byte[]>();
        private InteractionMenu menu;

        public InteractionMenuTests()
        {
            World.Reset();
            // The menu writes the ini and the faction selection file; both are put back afterwards.
            Keep(PathConfig.GetIniPath());
            Keep(PathConfig.GetPlayerFactionSelectionPath());
        }

        public void Dispose()
        {
            menu?.CloseAllMenus();
            foreach (KeyValuePair<string, byte[]> file in savedFiles)
            {
                if (file.Value == null)
                {
                    if (File.Exists(file.Key)) File.Delete(file.Key);
                }
                else
                {
                    File.WriteAllBytes(file.Key, file.Value);
                }
            }
        }

        [Fact]
        public void TheModToggleInSettingsWritesTheIni()
        {
            Config config = NewConfig();
            bool before = config.ModEnabled;
            menu = Build(config);

            OpenRoot();
            // Root rows: affiliation, loadout, ped picker, overview, display, settings.
            Press(Control.FrontendDown, 5);
            Press(Control.FrontendAccept);
            // The first settings row is the mod toggle.
            Press(Control.FrontendAccept);

            Assert.Equal(!before, config.ModEnabled);
            bool written = ScriptSettings.Load(PathConfig.GetIniPath()).GetValue(StringTable.TextSlot3659(), StringTable.TextSlot3693(), before);
            Assert.Equal(!before, written);
        }

        [Fact]
        public void TheBugReportMenuStillOpensAfterTheMenusAreRebuilt()
        {
            Config config = NewConfig();
            config.BugReportEnabled = true;
            config.BugReportWebhookUrl = "https://example.invalid/hook";
            menu = Build(config);

            // A language change rebuilds every menu through ApplyConfig.
            menu.ApplyConfig(config);
            menu.ShowBugReportMenu();
            Frame();

            Assert.True(menu.AreMenusVisible());
        }

        [Fact]
        public void TheRecruitsSubmenuTogglesRecruitsJoiningInteractions()
        {
            Config config = NewConfig();
            Assert.True(config.RecruitsJoinInteractions);
            menu = Build(config);

            OpenRoot();
            // The recruits row follows settings, the last of the six rows above; its only row is the toggle.
            Press(Control.FrontendDown, 6);
            Press(Control.FrontendAccept, 2);
            Assert.False(config.RecruitsJoinInteractions);
        }

        [Fact]
        public void PickingAGangRecordsTheAffiliation()
        {
            Config config = NewConfig();
            config.PlayerGroupType = "GANG";
            config.PlayerGangAffiliations = new List<GangId>();
            config.PlayerLoadoutOnFactionChange = false;
            config.GangLoadouts[GangId.Ballas] = new GangProfile { RefName = "Ballas", GangId = GangId.Ballas, GroupType = StringTable.gr() };
            config.GangLoadouts[GangId.Vagos] = new GangProfile { RefName = "Vagos", GangId = GangId.Vagos, GroupType = StringTable.gr() };
            menu = Build(config);

            OpenRoot();
            Press(Control.FrontendAccept);
            // Affiliation rows: type, random gang, then the gangs by name (Ballas, Vagos).
            Press(Control.FrontendDown, 3);
            Press(Control.FrontendAccept);

            Assert.Equal(new[] { GangId.Vagos }, config.PlayerGangAffiliations);
            Assert.True(config.PlayerAffiliationExplicit);
            Assert.True(config.PlayerAffiliationChosenInGame);
            Assert.Equal(1, calls.Count(call => call == "affiliationChanged"));
            Assert.Contains(Protagonist.Franklin, config.CharacterAffiliations.Keys);
        }

        [Fact]
        public void ThePedPickerFocusesTheCursorPedAndConfirmsIt()
        {
            nearbyPeds.Add(World.CreatePed(new Model(PedHash.Franklin), new Vector3(3f, 0f, 0f), 0f));
            nearbyPeds.Add(World.CreatePed(new Model(PedHash.Franklin), new Vector3(6f, 0f, 0f), 0f));
            menu = Build(NewConfig());

            OpenRoot();
            Press(Control.FrontendDown, 2);
            Press(Control.FrontendAccept);
            Frame();
            Assert.Equal(nearbyPeds[0], focused.Last());

            Press(Control.FrontendRight);
            Assert.Equal(nearbyPeds[1], focused.Last());

            Press(Control.FrontendAccept);
            Assert.Equal(new[] { nearbyPeds[1] }, confirmed);
            Assert.Contains("clearFocus", calls);
            Assert.False(menu.AreMenusVisible());
        }

        [Fact]
        public void TheDeveloperMenuRunsItsDelegates()
        {
            Config config = NewConfig();
            config.DeveloperMode = true;
            menu = Build(config);

            OpenRoot();
            // The developer row is the last one of the root.
            Press(Control.FrontendUp);
            Press(Control.FrontendAccept);

            Activate("Cancel scene");
            Activate("Stop scene and remove the pair");
            Activate("Remove vehicle");
            Activate("Clear weapon drops");
            Activate("Clear nearby peds");
            Activate("Save tuning");
            Activate("Stop all interactions and events");
            Activate("Spawn or remove the test pair");
            Assert.Equal(new[] { "cancelScene", "stopScene", "removeVehicle", "clearDrops", "clearPeds", "saveTuning", "stopAll", "pair" }, calls);
            Assert.Contains("[x]", SelectedLine());

            // Scenes, then the first category, then its first entry: a request for the
            // catalogue's first variant.
            Select("Scenes");
            Press(Control.FrontendAccept);
            Press(Control.FrontendAccept);
            Press(Control.FrontendAccept);
            TokenConditional first = EndpointRules.Definitions.First(definition => definition.Variants.Count > 0).Variants[0];
            ActionRequest request = Assert.Single(requests);
            Assert.Equal(first.Rule, request.Rule);
            Assert.Equal(first.Slot, request.Source);
            Assert.Equal(first.Layer, request.Layer);
            Assert.Equal(first.TimeoutMs, request.TimeoutMs);
        }

        [Fact]
        public void TheAnimTestSubmenuEditsTheSpecAndRunsTheTest()
        {
            Config config = NewConfig();
            config.DeveloperMode = true;
            spec.Mode = AnimTestMode.Sync;
            menu = Build(config);

            OpenRoot();
            Press(Control.FrontendUp);
            Press(Control.FrontendAccept);
            Activate("Anim test");

            Select("Mode");
            Press(Control.FrontendRight);
            Assert.Equal(AnimTestMode.Normal, spec.Mode);
            Activate("Start test");
            Activate("Realign peds");
            Activate("Stop test");
            Assert.Equal(new[] { "startTest", "realign", "stopTest" }, calls);
        }

        private Config NewConfig()
        {
            var config = new Config();
            config.BugReportEnabled = false;
            config.DeveloperMode = false;
            return config;
        }

        private InteractionMenu Build(Config config)
        {
            return new InteractionMenu(config,
                () => calls.Add("affiliationChanged"), () => { }, () => { },
                (gang, model, notify) => { }, (first, second) => calls.Add("commandA"), (first, second) => calls.Add("commandB"),
                () => calls.Add("tools"), () => new List<(int, string)>(), id => { }, () => calls.Add("stopAll"),
                () => new List<Ped>(), () => 0, () => nearbyPeds, ped => focused.Add(ped), () => calls.Add("clearFocus"),
                ped => { confirmed.Add(ped); return true; }, request => requests.Add(request), () => calls.Add("cancelScene"),
                () => { calls.Add("pair"); return true; }, () => { calls.Add("vehicle"); return true; },
                () => calls.Add("saveTuning"), () => calls.Add("stopScene"), () => calls.Add("removeVehicle"), () => calls.Add("clearDrops"),
                () => calls.Add("clearPeds"), null, spec, () => calls.Add("startTest"), () => calls.Add("stopTest"), () => calls.Add("realign"));
        }

        private void OpenRoot()
        {
            menu.ToggleMainMenu();
            Frame();
            Assert.True(menu.AreMenusVisible());
        }

        /// <summary>One frame of the script: the menus read the controls pressed for it, then the clock moves on.</summary>
        private void Frame()
        {
            Screen.TakeEntries();
            menu.UpdateMenus();
            Game.AdvanceFrame(33);
        }

        private void Press(Control control, int times = 1)
        {
            for (int index = 0; index < times; index++)
            {
                Game.PressControl(control);
                Frame();
                Game.ReleaseControl(control);
            }
        }

        /// <summary>The selected line of the menu drawn last.</summary>
        private string SelectedLine()
        {
            Frame();
            ScreenEntry drawn = Screen.Entries.LastOrDefault(entry => entry.Kind == ScreenEntryKind.Menu);
            Assert.NotNull(drawn);
            return drawn.Text.Split('\n').Select(line => line.TrimEnd('\r')).FirstOrDefault(line => line.StartsWith(" > ")) ?? string.Empty;
        }

        /// <summary>Moves the cursor of the shown menu down to the row with this title.</summary>
        private void Select(string title)
        {
            for (int step = 0; step < 40; step++)
            {
                if (SelectedLine().StartsWith(" > " + title))
                {
                    return;
                }
                Press(Control.FrontendDown);
            }
            Assert.Fail("No row titled " + title);
        }

        private void Activate(string title)
        {
            Select(title);
            Press(Control.FrontendAccept);
        }

        private void Keep(string path)
        {
            savedFiles[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
    }
}
