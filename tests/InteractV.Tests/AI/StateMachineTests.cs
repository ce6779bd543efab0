using System.Linq;
using InteractAI.Runtime;
using InteractAI.States.Generic;
using InteractAI.States.Social;
using Xunit;

namespace InteractV.Tests.AI
{
    public class StateMachineTests
    {
        [Fact]
        public void RunsAStateFromEnterToCompletion()
        {
            var clock = new FakeClock { CurrentTime = 1000 };
            var actor = new FakeAgent();
            var machine = new AgentStateMachine<InteractAI.Interfaces.IAgent>();
            var cower = new StateCower(actor, 2000, clock);

            machine.SetState(cower);
            Assert.Equal(new[] { "CLEAR_TASKS", "HOLSTER_WEAPON", "COWER" }, actor.Actions);

            clock.CurrentTime = 2500;
            machine.Update(clock);
            Assert.Same(cower, machine.CurrentState);

            clock.CurrentTime = 3001;
            machine.Update(clock);
            Assert.True(cower.IsDone);
            Assert.Null(machine.CurrentState);
        }

        [Fact]
        public void DelayedStateActivatesAtItsTimeAndDirectSetDiscardsIt()
        {
            var clock = new FakeClock { CurrentTime = 0 };
            var actor = new FakeAgent();
            var machine = new AgentStateMachine<InteractAI.Interfaces.IAgent>();
            var idle = new StateIdle(actor, 10000, clock);

            machine.SetStateDelayed(idle, 500);
            clock.CurrentTime = 499;
            machine.Update(clock);
            Assert.Null(machine.CurrentState);
            Assert.True(machine.HasPendingState);

            clock.CurrentTime = 500;
            machine.Update(clock);
            Assert.Same(idle, machine.CurrentState);
            Assert.Equal(500, idle.StartTime);
            Assert.StartsWith("Idle...", idle.Status);

            machine.SetStateDelayed(new StateIdle(actor, 10, clock), 600);
            machine.SetState(null);
            clock.CurrentTime = 700;
            machine.Update(clock);
            Assert.False(machine.HasPendingState);
            Assert.Null(machine.CurrentState);
        }

        [Fact]
        public void StareEndsWhenTargetDiesAndClearsItsLookOnExit()
        {
            var clock = new FakeClock();
            var actor = new FakeAgent();
            var target = new FakeAgent { AgentId = "B" };
            var machine = new AgentStateMachine<InteractAI.Interfaces.IAgent>();
            var stare = new StateStare(actor, 60000, target, clock);
            machine.SetState(stare);
            machine.Update(clock);
            Assert.Equal("Looking at B", stare.Status);

            target.IsAlive = false;
            machine.Update(clock);
            Assert.Null(machine.CurrentState);
            Assert.Equal("CLEAR_TASKS", actor.Actions.Last());
        }

        [Fact]
        public void ArgueTimelineIsAbsoluteFromEntryAndSureLinesPlay()
        {
            var clock = new FakeClock { CurrentTime = 10000 };
            var actor = new FakeAgent();
            var timeline = new[]
            {
                new StateArgue.SpeechEntry { Bank = "LATE", TriggerTime = 2500, Chance = 100 },
                new StateArgue.SpeechEntry { Bank = "NEVER", TriggerTime = 1000, Chance = 0 }
            };
            var argue = new StateArgue(actor, 20000, null, clock, timeline);
            argue.OnEnter();
            Assert.Equal(12500, timeline[0].TriggerTime);
            Assert.Equal("Scripted: 2 lines", argue.Status);

            clock.CurrentTime = 11000;
            argue.Process();
            Assert.True(timeline[1].Played);
            Assert.Equal("Skipped (chance)", argue.Status);

            clock.CurrentTime = 12500;
            argue.Process();
            Assert.Equal("Saying: LATE", argue.Status);
            Assert.Single(actor.Actions, "PLAY_SPEECH");

            clock.CurrentTime = 30001;
            argue.Process();
            Assert.True(argue.IsDone);
        }

        [Fact]
        public void OutroPlaysOnceHolstersAfterASecondAndEndsWhenTargetLeaves()
        {
            var clock = new FakeClock { CurrentTime = 0 };
            var actor = new FakeAgent();
            var target = new FakeAgent { Distance = 5f };
            var outro = new StateOutro(actor, 60000, "dict", "anim", "BYE", clock, target);
            outro.OnEnter();
            outro.Process();
            outro.Process();
            Assert.Equal(new[] { "CLEAR_TASKS", "REQUEST_ANIM", "PLAY_ANIM", "PLAY_SPEECH" }, actor.Actions);
            Assert.Equal("Playing", outro.Status);

            clock.CurrentTime = 1001;
            outro.Process();
            Assert.Equal("HOLSTER_WEAPON", actor.Actions.Last());
            Assert.False(outro.IsDone);

            target.Distance = 26f;
            clock.CurrentTime = 1500;
            outro.Process();
            Assert.False(outro.IsDone);
            clock.CurrentTime = 2002;
            outro.Process();
            Assert.True(outro.IsDone);
        }

        [Fact]
        public void BackDownApologisesThenFleesAndCapsTheFlee()
        {
            var clock = new FakeClock();
            var actor = new FakeAgent();
            var backDown = new StateBackDown(actor, 0, new FakeAgent(), clock);
            backDown.OnEnter();
            clock.CurrentTime = 1200;
            backDown.Process();
            Assert.DoesNotContain("FLEE_FROM", actor.Actions);
            clock.CurrentTime = 1201;
            backDown.Process();
            Assert.Contains("FLEE_FROM", actor.Actions);
            clock.CurrentTime = 31201;
            backDown.Process();
            Assert.False(backDown.IsDone);
            clock.CurrentTime = 31202;
            backDown.Process();
            Assert.True(backDown.IsDone);
        }
    }
}
