using System.IO;
using GTA;
using Xunit;

namespace InteractV.Tests.Script
{
    /// <summary>The radial wheel through the host: the hold key opens it, the stick picks a slice, the release confirms.</summary>
    public class RadialJobTests
    {
        [Fact]
        public void HoldStickAndReleaseOpenTheAbilitiesSubmenuAndRunTheChosenAbility()
        {
            var output = new StringWriter();
            Host.ScriptHost host = ScriptStart.Host(output);
            Ped player = Game.Player.Character;
            // Away from every ped the wheel is the main one (no crowd menu); PhoneDown switches the wheel on.
            foreach (string line in new[] { "tick 300", "place " + player.Handle + " 400 -1000", "control PhoneDown", "tick 2",
                "hold SelectWeapon", "axis ScriptRightAxisY 1", "tick 3" })
                host.Execute(line);
            Assert.Equal(0.25f, Game.TimeScale);   // open: the wheel's slow motion

            // Slot 4 (stick down) is empty: the release closes the wheel and nothing runs.
            foreach (string line in new[] { "release SelectWeapon", "tick 2" })
                host.Execute(line);
            Assert.Equal(1f, Game.TimeScale);
            Assert.Null(player.Task.Current);

            // Slot 6 (stick left) is the abilities entry: the release opens its submenu, which stays open;
            // there slot 2 (stick down) and another hold and release run that ability.
            foreach (string line in new[] { "hold SelectWeapon", "axis ScriptRightAxisY 0", "axis ScriptRightAxisX -1", "tick 3",
                "release SelectWeapon", "tick 2", "axis ScriptRightAxisX 0", "axis ScriptRightAxisY 1" })
                host.Execute(line);
            Assert.Equal(0.25f, Game.TimeScale);
            Assert.Null(player.Task.Current);
            foreach (string line in new[] { "hold SelectWeapon", "tick 2", "release SelectWeapon", "tick 2" })
                host.Execute(line);
            Assert.Equal("TASK_START_SCENARIO_IN_PLACE", player.Task.Current?.Name);
            Assert.Equal(1f, Game.TimeScale);
            host.Execute("quit");
            Assert.DoesNotContain("!! exception", output.ToString());
        }
    }
}
