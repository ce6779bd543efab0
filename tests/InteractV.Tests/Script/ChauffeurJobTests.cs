using System.IO;
using System.Linq;
using GTA;
using Xunit;

namespace InteractV.Tests.Script
{
    /// <summary>
    /// The chauffeur with the crew's HUD cards on: the player, as the cop taken over from the wheel, recruits
    /// the police car's driver, stops the car and takes the bike; the driver, a follower with no state, boards it.
    /// </summary>
    public class ChauffeurJobTests
    {
        [Fact]
        public void TheRecruitedDriverBoardsThePlayersBike()
        {
            var output = new StringWriter();
            Host.ScriptHost host = ScriptStart.Host(output, "[PLAYER_COMMAND]", "Enabled=true");
            Ped cop = ScriptStart.NearestPed();
            Vehicle car = World.GetAllVehicles().Single(v => v.Driver != null);
            Vehicle bike = World.GetAllVehicles().Single(v => v != car);
            Ped driver = car.Driver;
            // Out of every ped's 5 m (no crowd menu), the cop still nearest: the nearby-peds slice (slot 3,
            // down right) lists it first (up).
            foreach (string line in new[] { "tick 300", "place " + Game.Player.Character.Handle + " 250.5 -1001.5",
                "control PhoneDown", "tick 2", "hold SelectWeapon", "axis ScriptRightAxisX 0.7", "axis ScriptRightAxisY 0.7",
                "tick 3", "release SelectWeapon", "tick 2", "axis ScriptRightAxisX 0", "axis ScriptRightAxisY -1", "tick 2",
                "hold SelectWeapon", "tick 2", "release SelectWeapon", "tick 2", "axis ScriptRightAxisY 0", "tick 30",
                "place " + cop.Handle + " 239.5 -992 180", "tick 2", "control Enter", "tick 60",
                "control VehicleHorn", "tick 2", "control PhoneRight", "tick 30",
                "seat " + cop.Handle + " " + bike.Handle + " Driver", "tick 90" })
                host.Execute(line);
            Assert.Equal(cop, Game.Player.Character);
            Assert.Equal(bike, driver.CurrentVehicle);
            host.Execute("quit");
            Assert.DoesNotContain("Object reference", output.ToString());
            Assert.DoesNotContain("!! exception", output.ToString());
        }
    }
}
