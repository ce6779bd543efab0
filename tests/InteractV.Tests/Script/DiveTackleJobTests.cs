using System.IO;
using GTA;
using Xunit;

namespace InteractV.Tests.Script
{
    /// <summary>The dive/tackle from the start: a Jump press next to a ped tackles it.</summary>
    public class DiveTackleJobTests
    {
        [Fact]
        public void AJumpPressNextToAPedTacklesIt()
        {
            var output = new StringWriter();
            Host.ScriptHost host = ScriptStart.Host(output);
            host.Execute("tick 300");
            // The cop comes next after the player (handles go on across world resets).
            var cop = (Ped)Entity.FromHandle(Game.Player.Character.Handle + 1);
            // The player at (250,-1000) heading 90 faces -X: the cop 0.8 m ahead.
            host.Execute("place " + cop.Handle + " 249.2 -1000");
            host.Execute("tick");
            Assert.False(cop.IsRagdoll);

            host.Execute("control Jump");
            host.Execute("tick 3");

            Assert.True(cop.IsRagdoll);
            Assert.Equal("TASK_PLAY_ANIM", Game.Player.Character.Task.Current?.Name);
            host.Execute("quit");
            Assert.DoesNotContain("!! exception", output.ToString());
        }
    }
}
