using System.IO;
using GTA;
using Xunit;

namespace InteractV.Tests.Script
{
    /// <summary>
    /// The body drag from the start: the recruit control next to a corpse opens the corpse menu, its
    /// first entry has the player take the body (the drag controller's pick-up mode; the ground drag
    /// needs a prop whose model name is a hidden string), and FrontendCancel puts it down.
    /// </summary>
    public class DragJobTests
    {
        [Fact]
        public void TheCorpseMenuStartsTheDragAndFrontendCancelReleasesTheBody()
        {
            var output = new StringWriter();
            Host.ScriptHost host = ScriptStart.Host(output, "[PLAYER_COMMAND]", "Enabled=true");
            host.Execute("tick 300");
            // The cop comes next after the player (handles go on across world resets).
            var body = (Ped)Entity.FromHandle(Game.Player.Character.Handle + 1);
            host.Execute("kill " + body.Handle);
            host.Execute("place " + body.Handle + " 249 -1000");
            host.Execute("tick 30");
            host.Execute("control PhoneRight");
            host.Execute("tick 3");
            int screenStart = output.ToString().Length;
            host.Execute("screen");
            Assert.Contains("[Menu]", output.ToString().Substring(screenStart));

            host.Execute("control FrontendAccept");
            host.Execute("tick 120");
            Ped player = Game.Player.Character;
            Assert.True(body.IsPersistent);
            var ahead = player.Position + player.ForwardVector * 0.5f;
            Assert.InRange(System.Math.Abs(body.Position.X - ahead.X) + System.Math.Abs(body.Position.Y - ahead.Y), 0f, 0.05f);

            host.Execute("control FrontendCancel");
            host.Execute("tick 100");
            Assert.True(body.IsDead);
            Assert.False(body.IsPersistent);
            Assert.Null(player.Task.Current);
            host.Execute("quit");
            Assert.DoesNotContain("!! exception", output.ToString());
        }
    }
}
