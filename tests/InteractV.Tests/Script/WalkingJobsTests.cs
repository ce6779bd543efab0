using App.Reporting;
using GTA;
using GTA.Math;
using InteractV.Runtime;
using Xunit;

namespace InteractV.Tests.Script
{
    /// <summary>A job that waits for a ped to walk to a point, run frame by frame on the host stand-in.</summary>
    public class WalkingJobsTests
    {
        [Fact]
        public void ApproachState_EndsWhenThePedHasWalkedThere()
        {
            World.Reset();
            Ped ped = World.CreatePed(new Model("a_m_y_skater_01"), Vector3.Zero);
            var machine = new PedStateMachine(ped);
            var walk = new ApproachState(ped, new Vector3(10f, 0f, 0f), 1.5f, 1f);
            machine.SetState(walk);

            int frames = 0;
            while (!walk.IsDone && frames < 200)
            {
                Game.AdvanceFrame(100);
                machine.Update(false);
                frames++;
            }

            Assert.True(walk.IsDone);
            Assert.InRange(frames, 20, 150);
            Assert.InRange(ped.Position.X, 8.5f, 10f);
        }
    }
}
