using System.IO;
using GTA;
using Xunit;

namespace InteractV.Tests.Script
{
    /// <summary>
    /// The hostage hold from the ped action menu: the armed player picks the hostage item on a ped beside
    /// them, walks into place and holds the ped; the aim control lets the ped go, the attack control shoots it.
    /// </summary>
    public class HostageJobTests
    {
        [Fact]
        public void TheHostageItemStartsTheHoldAndTheAimControlReleasesIt()
        {
            var output = new StringWriter();
            Host.ScriptHost host = StartHold(output, out Ped victim);
            Assert.True(victim.IsAttached());

            host.Execute("control Aim");
            host.Execute("tick 100");
            Assert.False(victim.IsAttached());
            host.Execute("quit");
            Assert.DoesNotContain("!! exception", output.ToString());
        }

        [Fact]
        public void TheAttackControlShootsTheHostageAndEndsTheHold()
        {
            var output = new StringWriter();
            Host.ScriptHost host = StartHold(output, out Ped victim);

            host.Execute("control Attack");
            host.Execute("tick 100");
            Assert.True(victim.IsDead);
            Assert.False(victim.IsAttached());
            Assert.Null(Game.Player.Character.Task.Current);
            host.Execute("quit");
            Assert.DoesNotContain("!! exception", output.ToString());
        }

        [Fact]
        public void APedHurtBeforeTheHoldIsStillHeld()
        {
            var output = new StringWriter();
            Host.ScriptHost host = StartHold(output, out Ped victim, 150);
            Assert.True(victim.IsAttached());
            host.Execute("quit");
            Assert.DoesNotContain("!! exception", output.ToString());
        }

        /// <summary>The start with the ped menu on, the player armed, and the hostage item picked on the nearest ped.</summary>
        private static Host.ScriptHost StartHold(StringWriter output, out Ped victim, int victimHealth = 0)
        {
            Host.ScriptHost host = ScriptStart.Host(output, "[PLAYER_COMMAND]", "Enabled=true");
            Ped player = Game.Player.Character;
            victim = ScriptStart.NearestPed();
            if (victimHealth > 0) host.Execute("health " + victim.Handle + " " + victimHealth);
            host.Execute("weapon " + player.Handle + " Pistol");
            host.Execute("tick 600");
            host.Execute("place " + player.Handle + " 248.5 -999.5");
            host.Execute("face " + victim.Handle);
            host.Execute("control PhoneRight");
            host.Execute("tick 2");
            host.Execute("control FrontendDown");
            host.Execute("tick");
            host.Execute("control FrontendDown");
            host.Execute("tick");
            host.Execute("control FrontendAccept");
            host.Execute("tick 100");
            return host;
        }
    }
}
