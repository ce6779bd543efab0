using System.IO;
using GTA;
using Xunit;

namespace InteractV.Tests.Script
{
    /// <summary>The player-down menu, reached from the start: the player is hurt into the down window.</summary>
    public class PlayerDownJobTests
    {
        [Fact]
        public void TheInjuredPlayerGetsTheDownMenuWithTheNearbyPedsListed()
        {
            var output = new StringWriter();
            Host.ScriptHost host = ScriptStart.Host(output, "[PLAYER_DOWN]", "Enabled=true");
            // The host's world: the player, then the cop, the sheriff and the soldier.
            int player = Game.Player.Character.Handle;
            host.Execute("tick 100");
            host.Execute("health " + player + " 140");
            host.Execute("tick 5");
            int screenStart = output.ToString().Length;
            host.Execute("screen");
            string screen = output.ToString().Substring(screenStart);

            Assert.Contains("[Menu]", screen);
            // The soldier, 5 m away, is listed; the police are left out.
            Assert.Contains("#" + (player + 3) + " (5 m)", screen);
            Assert.DoesNotContain("#" + (player + 1) + " (", screen);
            host.Execute("quit");
            Assert.DoesNotContain("!! exception", output.ToString());
        }

        [Fact]
        public void TheFirstRowStandsThePlayerUpAboveTheDownWindowAndTheMenuStaysClosed()
        {
            var output = new StringWriter();
            Host.ScriptHost host = ScriptStart.Host(output);
            Ped player = Game.Player.Character;
            host.Execute("tick 100");
            host.Execute("health " + player.Handle + " 140");
            host.Execute("tick 5");
            host.Execute("control FrontendAccept");
            host.Execute("tick 300");
            int screenStart = output.ToString().Length;
            host.Execute("screen");

            Assert.DoesNotContain("[Menu]", output.ToString().Substring(screenStart));
            // Max health 200 puts the down window at 101..150.
            Assert.True(!player.IsDead && player.Health > 150, "health " + player.Health);
            Assert.False(Game.Player.IsInvincible);
            host.Execute("quit");
            Assert.DoesNotContain("!! exception", output.ToString());
        }
    }
}
