using System;
using System.Reflection;
using Animations;
using App.Reporting;
using GTA;
using GTA.Math;
using InteractV.Configuration;
using Xunit;
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;
using Keys = System.Windows.Forms.Keys;

namespace InteractV.Tests.Script
{
    /// <summary>
    /// InteractVScript driven as the host drives it: keys raised through KeyDown and frames through
    /// Tick on the host stand-in. Covered: the key handler (the menu key toggles the main menu, the
    /// bug-report key opens its menu only while reports are on) and the tick's hand-off to the
    /// player's crew.
    /// </summary>
    public class ScriptTests : IDisposable
    {
        private InteractVScript script;

        public ScriptTests()
        {
            World.Reset();
        }

        public void Dispose()
        {
            script?.RaiseAborted();
            DiscordReporter.Configure(false, string.Empty, null, null);
        }

        [Fact]
        public void TheMenuKeyTogglesTheMainMenu()
        {
            script = ScriptStart.New();
            InteractionMenu menu = Field<InteractionMenu>("combatTracker2");
            Config config = Field<Config>("config");
            Assert.Equal(Keys.F5, config.MenuKey);
            Assert.False(menu.AreMenusVisible());

            script.RaiseKeyDown(new KeyEventArgs(Keys.F5));
            Assert.True(menu.AreMenusVisible());
            GTA.UI.Screen.TakeEntries();
            script.RaiseTick();
            Assert.Contains(GTA.UI.Screen.TakeEntries(), entry => entry.Kind == GTA.UI.ScreenEntryKind.Menu);

            script.RaiseKeyDown(new KeyEventArgs(Keys.F5));
            Assert.False(menu.AreMenusVisible());
        }

        [Fact]
        public void TheBugReportKeyOpensItsMenuOnlyWhileReportsAreOn()
        {
            script = ScriptStart.New();
            InteractionMenu menu = Field<InteractionMenu>("combatTracker2");
            Config config = Field<Config>("config");
            config.BugReportEnabled = true;
            config.BugReportWebhookUrl = "https://example.invalid/report";
            menu.ApplyConfig(config);

            DiscordReporter.Configure(false, config.BugReportWebhookUrl, null, null);
            script.RaiseKeyDown(new KeyEventArgs(config.BugReportKey));
            Assert.False(menu.AreMenusVisible());

            DiscordReporter.Configure(true, config.BugReportWebhookUrl, null, null);
            script.RaiseKeyDown(new KeyEventArgs(config.BugReportKey));
            Assert.True(menu.AreMenusVisible());
        }

        [Fact]
        public void TheTickRunsTheCrewLoopForThePlayersFollowers()
        {
            script = ScriptStart.New();
            Ped player = Game.Player.Character;
            Ped first = World.CreatePed(new Model("g_m_y_famca_01"), player.Position + new Vector3(2f, 0f, 0f));
            Ped second = World.CreatePed(new Model("g_m_y_famca_01"), player.Position + new Vector3(-2f, 0f, 0f));
            ConvoyController crew = Field<ConvoyController>("ambientDirector2");
            crew.AdoptFollowers(new[] { first, second }, null, player);
            Assert.Equal(2, crew.FollowerCount());
            Assert.Null(first.AttachedBlip);

            script.RaiseTick();

            // Follower blips come only from the crew loop.
            Assert.NotNull(first.AttachedBlip);
            Assert.NotNull(second.AttachedBlip);
            Assert.Equal(2, crew.FollowerCount());
        }

        private T Field<T>(string name)
        {
            return (T)typeof(InteractVScript).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(script);
        }
    }
}
