using System.Collections.Generic;
using App.Reporting;
using GTA;
using GTA.Math;
using InteractV.Configuration;
using Xunit;

namespace InteractV.Tests.Script
{
    /// <summary>A job that waits on natives the script calls by raw number: the arrest release and its fades.</summary>
    public class RawNativeJobsTests
    {
        [Fact]
        public void ArrestRelease_PassesTheFades_AndLeavesThePlayerAtTheStation()
        {
            World.Reset();
            var config = new Config();
            // Away from the origin, where peds that earlier tests left in the script's registries still stand.
            Ped player = Game.Player.Character;
            player.Position = new Vector3(3000f, 3000f, 0f);
            Ped target = World.CreatePed(new Model("a_m_y_skater_01"), new Vector3(3003f, 3000f, 0f));
            // The bundled stations are hidden data: one is added to the loaded list for this test.
            var station = new ArrestStation();
            station.SetName("test");
            station.SetDestination(new Vector3(3060f, 3010f, 0f));
            var stations = (List<ArrestStation>)ArrestStations.GetStations(config);
            stations.Add(station);
            try
            {
                var arrest = new InteractionController(config, new PedPool(config));
                Assert.True(arrest.TryStartInteraction(player, target));

                // The skip key starts the release: fade out, teleport, fade in.
                Game.PressControl(Control.MeleeAttackLight);
                for (int frame = 0; frame < 20 && arrest.IsActive; frame++)
                {
                    arrest.Tick(player);
                    Game.AdvanceFrame(100);
                }

                Assert.False(arrest.IsActive);
                Assert.Equal(new Vector3(3060f, 3010f, 0f), player.Position);
                Assert.False(player.IsPositionFrozen);
            }
            finally
            {
                stations.Remove(station);
            }
        }
    }
}
