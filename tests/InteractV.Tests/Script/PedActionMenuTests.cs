using System.IO;
using GTA;
using Xunit;

namespace InteractV.Tests.Script
{
    /// <summary>
    /// The ped action menu as the program joins it: the player's press of the recruit control, read by the
    /// squad update, finds the nearest ped and opens its menu; the first item turns that ped to talk.
    /// </summary>
    public class PedActionMenuTests
    {
        [Fact]
        public void TheRecruitControlOpensTheMenuOfTheNearbyPedAndItsFirstItemTurnsThePedToThePlayer()
        {
            var output = new StringWriter();
            Host.ScriptHost host = ScriptStart.Host(output, "[PLAYER_COMMAND]", "Enabled=true");
            Ped ped = ScriptStart.NearestPed();
            host.Execute("tick 600");
            host.Execute("face " + ped.Handle);
            host.Execute("control PhoneRight");
            host.Execute("tick 2");
            int screenStart = output.ToString().Length;
            host.Execute("screen");
            string screen = output.ToString().Substring(screenStart);
            Assert.Contains("[Menu]", screen);
            Assert.Contains("     > ", screen);

            host.Execute("control FrontendAccept");
            host.Execute("tick 5");
            Assert.Equal("TASK_TURN_PED_TO_FACE_ENTITY", ped.Task.Current?.Name);
            host.Execute("quit");
            Assert.DoesNotContain("!! exception", output.ToString());
        }
    }
}
