using System.Collections.Generic;
using GTA;
using GTA.Math;
using InteractEngine.GTA.Reactions;
using InteractEngine.GTA.States;
using Interactions;
using InteractV.Runtime;
using Xunit;

namespace InteractV.Tests.Script
{
    /// <summary>
    /// The script's state machine core on the host stand-in: PedStateMachine running the
    /// project's own states from entry to exit, with the reaction events it reports.
    /// </summary>
    public class StateMachineCoreTests
    {
        private sealed class ReactionRecorder : IStateReaction
        {
            public readonly List<StateReactionEvent> Events = new List<StateReactionEvent>();

            public void OnStateReaction(StateReactionEvent evt) => Events.Add(evt);
        }

        private static Ped NewPed(Vector3 position)
        {
            return World.CreatePed(new Model("a_m_y_skater_01"), position);
        }

        [Fact]
        public void CountdownRunsFromEntryToExitAndReportsEachMomentOnce()
        {
            World.Reset();
            Ped ped = NewPed(Vector3.Zero);
            var recorder = new ReactionRecorder();
            var machine = new PedStateMachine(ped) { Reaction = recorder };
            var countdown = new CountdownState(ped, 1000, true);

            machine.SetState(countdown);
            Assert.Same(countdown, machine.CurrentState);
            Assert.True(ped.BlockPermanentEvents);
            StateReactionEvent entered = Assert.Single(recorder.Events);
            Assert.Equal(StateReactionMoment.StateActivated, entered.Moment);
            Assert.Same(ped, entered.Actor);
            Assert.Null(entered.Outcome);
            Assert.True(machine.IsPassiveNow);

            int ticks = 0;
            while (!countdown.IsDone && ticks < 100)
            {
                Game.AdvanceFrame(100);
                machine.Update(false);
                ticks++;
            }
            Assert.Equal(11, ticks);
            Assert.True(machine.IsStateDone());
            Assert.Equal(2, recorder.Events.Count);
            StateReactionEvent ended = recorder.Events[1];
            Assert.Equal(StateReactionMoment.StateExpired, ended.Moment);
            Assert.Equal(StateOutcome.Success, ended.Outcome);
            Assert.Equal(entered.ActivationId, ended.ActivationId);

            // A done state is reported once, however often the machine looks at it again.
            machine.Update(false);
            machine.IsStateDone();
            machine.SetState(null);
            Assert.Equal(2, recorder.Events.Count);
            Assert.Null(machine.CurrentState);
            Assert.False(ped.BlockPermanentEvents);
        }

        [Fact]
        public void ReplacedStateIsReportedStoppedAndTheNextOneGetsANewActivation()
        {
            World.Reset();
            Ped ped = NewPed(Vector3.Zero);
            var recorder = new ReactionRecorder();
            var machine = new PedStateMachine(ped) { Reaction = recorder };

            machine.SetState(new CountdownState(ped, 5000));
            Game.AdvanceFrame(100);
            machine.Update(false);
            Assert.False(machine.IsStateDone());
            machine.SetState(new CountdownState(ped, 5000));

            Assert.Equal(3, recorder.Events.Count);
            Assert.Equal(StateReactionMoment.StateStopped, recorder.Events[1].Moment);
            Assert.Equal(StateOutcome.Interrupted, recorder.Events[1].Outcome);
            Assert.Equal(recorder.Events[0].ActivationId, recorder.Events[1].ActivationId);
            Assert.Equal(StateReactionMoment.StateActivated, recorder.Events[2].Moment);
            Assert.NotEqual(recorder.Events[0].ActivationId, recorder.Events[2].ActivationId);
        }

        [Fact]
        public void DelayedStateCountsItsDurationFromActivation()
        {
            World.Reset();
            Ped ped = NewPed(Vector3.Zero);
            var machine = new PedStateMachine(ped) { Reaction = new ReactionRecorder() };
            var queued = new CountdownState(ped, 1000);

            machine.SetStateDelayed(queued, 500);
            Game.AdvanceFrame(400);
            machine.Update(false);
            Assert.Null(machine.CurrentState);
            Assert.False(machine.IsStateDone());

            Game.AdvanceFrame(100);
            machine.Update(false);
            Assert.Same(queued, machine.CurrentState);
            Assert.Equal(500, queued.StartTime);

            Game.AdvanceFrame(900);
            machine.Update(false);
            Assert.False(queued.IsDone);
            Assert.False(machine.IsStateDone());

            Game.AdvanceFrame(200);
            machine.Update(false);
            Assert.True(queued.IsDone);
        }

        [Fact]
        public void FleeHoldsTheMachineUntilThePedIsClearOfTheThreat()
        {
            World.Reset();
            Ped ped = NewPed(Vector3.Zero);
            Ped threat = NewPed(new Vector3(5f, 0f, 0f));
            var recorder = new ReactionRecorder();
            var machine = new PedStateMachine(ped) { Reaction = recorder };
            var flee = new StateFlee(ped, threat, "", 150f, 80f, true);

            machine.SetState(flee);
            Assert.Same(threat, recorder.Events[0].Target);
            Assert.True(ped.BlockPermanentEvents);

            // Blocking and without a duration, the flee outlasts any timer until the ped is clear.
            Game.AdvanceFrame(60000);
            machine.Update(false);
            Assert.False(machine.IsStateDone());

            ped.Position = new Vector3(-80f, 0f, 0f);
            Game.AdvanceFrame(100);
            machine.Update(false);
            Assert.True(machine.IsStateDone());
            Assert.Equal(StateOutcome.Success, recorder.Events[1].Outcome);

            machine.SetState(null);
            Assert.False(ped.BlockPermanentEvents);
        }
    }
}
