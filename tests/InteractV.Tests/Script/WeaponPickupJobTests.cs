using System.IO;
using GTA;
using Xunit;

namespace InteractV.Tests.Script
{
    /// <summary>
    /// The world upkeep's weapon pickups: a ped killed holding a weapon drops it beside the body, and the unarmed
    /// soldier nearby walks over and takes it.
    /// </summary>
    public class WeaponPickupJobTests
    {
        [Fact]
        public void TheSoldierCollectsTheWeaponADeadPedDropped()
        {
            var output = new StringWriter();
            Host.ScriptHost host = ScriptStart.Host(output, "[GANG_BEHAVIOUR]", "GangAmbientWeaponPickup=true");
            // The host's world: the player, then the cop, the sheriff and the soldier.
            int player = Game.Player.Character.Handle;
            var soldier = (Ped)Entity.FromHandle(player + 3);
            host.Execute("weapon " + (player + 2) + " Pistol");
            host.Execute("kill " + (player + 2) + " " + player);
            host.Execute("tick 1800");

            Assert.Equal(WeaponHash.Pistol, soldier.Weapons.Current.Hash);
            Assert.Empty(World.GetNearbyPickupObjects(soldier.Position, 20f));
            host.Execute("quit");
            Assert.DoesNotContain("!! exception", output.ToString());
        }
    }
}
