using System.IO;
using System.Linq;
using GTA;
using Xunit;

namespace InteractV.Tests.Script
{
    /// <summary>The arrest of the player, reached from the start: a non-protagonist player who is wanted.</summary>
    public class PlayerArrestJobTests
    {
        [Fact]
        public void AWantedNonProtagonistPlayerHasTheNearestOfficerWalkUp()
        {
            var output = new StringWriter();
            Host.ScriptHost host = ScriptStart.Host(output);
            // The host's world: the player, then the cop and the sheriff; the cop waits 20 m off, the sheriff farther.
            int cop = Game.Player.Character.Handle + 1;
            host.Execute("tick 100");
            host.Execute("model Cop01SMY");
            host.Execute("place " + cop + " 230 -1000 90");
            host.Execute("place " + (cop + 1) + " 215 -1010 90");
            host.Execute("wanted 2");
            host.Execute("tick 3");
            int worldStart = output.ToString().Length;
            host.Execute("world");
            string officerLine = output.ToString().Substring(worldStart).Split('\n').First(l => l.StartsWith("ped #" + cop + " "));
            Assert.Contains("task TASK_GO_TO_ENTITY(" + (cop - 1) + ",", officerLine);

            // 20 m at a brisk walk: the officer stops by the player, where the lock is ready.
            host.Execute("tick 300");
            Ped officer = (Ped)Entity.FromHandle(cop);
            Assert.InRange(officer.Position.DistanceTo(Game.Player.Character.Position), 0f, 3f);
            host.Execute("quit");
            Assert.DoesNotContain("!! exception", output.ToString());
        }
    }
}
