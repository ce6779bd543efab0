using System;
using System.Collections.Generic;
using System.Linq;
using AmbulanceStates;
using GTA;
using GTA.Math;
using InteractAI.Models;
using InteractAI.Runtime;
using Interactions;
using Interactions2;
using InteractV.Configuration;
using InteractV.Models;
using InteractV.Runtime;
using Support;
using Xunit;
using ActorAction = InteractAI.Models.ActorAction;
using AllyReactionType = InteractAI.Enums.AllyReactionType;
using FsmState = InteractEngine.GTA.Fsm.StateBase;
using ScheduledSpeech = InteractAI.Models.ScheduledSpeech;

namespace InteractV.Tests.Script
{
    /// <summary>
    /// The states folders on the host stand-in: states the reaction factory builds, run through
    /// PedStateMachine from entry to end, the states written for the scene and patrol factories,
    /// and the helpers those states rest on (LanguageManager, ConfigurableBrain).
    /// </summary>
    public class StatesTests
    {
        private readonly Config config = new Config();

        public StatesTests()
        {
            World.Reset();
        }

        private static Ped NewPed(float x, float y = 0f)
        {
            return World.CreatePed(new Model("a_m_y_skater_01"), new Vector3(x, y, 0f));
        }

        private static SceneContext SceneWith(Interaction interaction)
        {
            return new SceneContext { Interaction = interaction };
        }

        private static void Tick(PedStateMachine machine, int ms)
        {
            Game.AdvanceFrame(ms);
            machine.Update(false);
        }

        private static bool WasTasked(Ped ped, string taskName)
        {
            return ped.Task.History.Any(t => t.Name == taskName);
        }

        // ---- helpers of the states ----

        [Fact]
        public void LanguageManager_AnswersTheFallbackOfEachKey()
        {
            Assert.Equal("STATE_FACE_TARGET_DISPLAY", LanguageManager.Get("STATE_FACE_TARGET_DISPLAY"));
            Assert.Equal("STP", LanguageManager.Get("STATE_COMBAT_STANDOFF_SPEECH", "STP"));
            Assert.Equal("KEY", LanguageManager.Get("KEY", null));
        }

        [Fact]
        public void ConfigurableBrain_ResolvesSituationTraitsSensorsAndScores()
        {
            var context = new SituationContext { DistanceToTarget = 7.5f, IsTargetArmed = true, AlliesCount = 3 };
            context.Sensors["Noise"] = 0.4f;
            var traits = new DecisionBrain.PersonalityTraits { Aggression = 0.8f, Fear = 0.1f };
            var interaction = new Interaction();
            interaction.SetScore("Tension", 42f);

            Assert.Equal(7.5f, ConfigurableBrain.ResolveParam("DistanceToTarget", context, traits, interaction));
            Assert.Equal(1f, ConfigurableBrain.ResolveParam("isTargetArmed", context, traits, interaction));
            Assert.Equal(3f, ConfigurableBrain.ResolveParam("AlliesCount", context, traits, interaction));
            Assert.Equal(0.8f, ConfigurableBrain.ResolveParam("Aggression", context, traits, interaction));
            Assert.Equal(0.4f, ConfigurableBrain.ResolveParam("noise", context, traits, interaction));
            Assert.Equal(42f, ConfigurableBrain.ResolveParam("Tension", context, traits, interaction));
            Assert.Equal(0f, ConfigurableBrain.ResolveParam("Unknown", context, traits, null));
        }

        [Fact]
        public void ConfigurableBrain_EvaluatesEachOp_AndFailsAnUnknownOne()
        {
            Assert.True(ConfigurableBrain.EvaluateCondition(">", 5f, 3f));
            Assert.False(ConfigurableBrain.EvaluateCondition("gt", 3f, 3f));
            Assert.True(ConfigurableBrain.EvaluateCondition(">=", 3f, 3f));
            Assert.True(ConfigurableBrain.EvaluateCondition("<", 1f, 3f));
            Assert.True(ConfigurableBrain.EvaluateCondition("LE", 3f, 3f));
            Assert.True(ConfigurableBrain.EvaluateCondition("==", 2f, 2f));
            Assert.True(ConfigurableBrain.EvaluateCondition("!=", 2f, 3f));
            Assert.False(ConfigurableBrain.EvaluateCondition("between", 2f, 2f));
        }

        [Fact]
        public void DestinationBlip_APointMovedInSmallStepsMovesTheBlipOnceTheStepsAddUpToAMeter()
        {
            var blips = new DestinationBlipController();
            blips.ShowPointDestination(new Vector3(10f, 0f, 0f), config, "near", "far");
            for (int i = 1; i <= 4; i++)
            {
                blips.ShowPointDestination(new Vector3(10f + i * 0.5f, 0f, 0f), config, "near", "far");
            }

            Assert.True(World.GetAllBlips().Single().Position.X >= 11f, "the blip stayed at the first point");
        }

        // ---- states of the reaction factory ----

        [Fact]
        public void Wander_FromTheReactionFactory_WandersWithoutBlockingAndEndsWithItsDuration()
        {
            Ped leader = NewPed(0f);
            Ped ally = NewPed(1f);
            var interaction = new Interaction { LeaderA = leader, LeaderB = NewPed(20f) };
            interaction.AlliesA.Add(new Ally(ally));

            FsmState state = ReactionStateFactory.CreateReactionState(AllyReactionType.WANDER, ally, SceneWith(interaction), config);
            Assert.IsType<WanderState>(state);
            Assert.False(state.IsBlocking);

            var machine = new PedStateMachine(ally);
            machine.SetState(state);
            Assert.True(WasTasked(ally, "TASK_WANDER_STANDARD"));

            Tick(machine, 5000);
            Assert.False(machine.IsStateDone());
            Tick(machine, 5100);
            Assert.True(machine.IsStateDone());
        }

        [Fact]
        public void ReturnVehicle_FromTheReactionFactory_SeatsTheLeaderInItsOriginalSeat()
        {
            Ped leader = NewPed(0f);
            Vehicle car = World.CreateVehicle(new Model("baller"), new Vector3(8f, 0f, 0f));
            var interaction = new Interaction
            {
                LeaderA = leader,
                LeaderB = NewPed(20f),
                LeaderAOriginalVehicle = car,
                LeaderAOriginalSeat = VehicleSeat.Driver
            };

            FsmState state = ReactionStateFactory.CreateReactionState(AllyReactionType.RETURN_VEHICLE, leader, SceneWith(interaction), config);
            Assert.IsType<ReturnVehicleState>(state);

            var machine = new PedStateMachine(leader);
            machine.SetState(state);
            Tick(machine, 100);

            Assert.True(state.IsDone);
            Assert.Same(car, leader.CurrentVehicle);
            Assert.Equal(VehicleSeat.Driver, leader.SeatIndex);
        }

        [Fact]
        public void ReturnVehicle_EndsAtOnceWithoutAVehicle()
        {
            Ped ped = NewPed(0f);
            var state = new ReturnVehicleState(ped, 10000, new Interaction { LeaderA = ped }, config, true);
            var machine = new PedStateMachine(ped);
            machine.SetState(state);
            Assert.True(state.IsDone);
        }

        [Fact]
        public void Argue_FromTheReactionFactory_RunsTheLibraryArgumentUntilItsDuration()
        {
            Ped leaderA = NewPed(0f);
            Ped leaderB = NewPed(3f);
            Ped ally = NewPed(1f);
            var interaction = new Interaction { LeaderA = leaderA, LeaderB = leaderB };
            interaction.AlliesA.Add(new Ally(ally));

            FsmState state = ReactionStateFactory.CreateReactionState(AllyReactionType.ARGUE, ally, SceneWith(interaction), config);
            Assert.IsType<ArgueState>(state);
            Assert.Same(leaderB, state.CurrentTarget);

            var machine = new PedStateMachine(ally);
            machine.SetState(state);
            Tick(machine, 4000);
            Assert.False(state.IsDone);
            Tick(machine, 6100);
            Assert.True(state.IsDone);
        }

        [Fact]
        public void Argue_SaysTheScheduledLinesOfTheAction()
        {
            Ped ped = NewPed(0f);
            Ped target = NewPed(2f);
            var action = new ActorAction { Type = "ARGUE" };
            action.SpeechSchedule.Add(new ScheduledSpeech { BankName = "Verbal", Delay = 1000, Chance = 100 });
            var state = new ArgueState(ped, 8000, target, config, null, action);
            var machine = new PedStateMachine(ped);

            machine.SetState(state);
            Assert.StartsWith("Scripted: 1", state.Status);
            Tick(machine, 1100);
            Assert.Equal("Saying: Verbal", state.Status);
        }

        [Fact]
        public void AutoReact_FromTheReactionFactory_HoldsOffUntilHurt_ThenFightsTheTarget()
        {
            Ped leaderA = NewPed(0f);
            Ped leaderB = NewPed(3f);
            Ped ally = NewPed(1f);
            var interaction = new Interaction { LeaderA = leaderA, LeaderB = leaderB };
            interaction.AlliesA.Add(new Ally(ally));

            FsmState state = ReactionStateFactory.CreateReactionState(AllyReactionType.AUTO_REACT, ally, SceneWith(interaction), config);
            StateReactiveAI ai = Assert.IsType<StateReactiveAI>(state);

            var machine = new PedStateMachine(ally);
            machine.SetState(ai);
            Tick(machine, 100);
            Assert.True(ai.IsHoldingOffFight());
            Assert.False(ai.RequestHostageReflexExecute());

            ally.Health -= 20;
            Tick(machine, 100);
            Assert.False(ai.IsHoldingOffFight());
            Assert.True(ally.IsInCombatAgainst(leaderB));

            // The ped's target gone ends the reaction.
            leaderB.Delete();
            Tick(machine, 100);
            Assert.True(ai.IsDone);
        }

        // ---- states of the scene and patrol factories ----

        [Fact]
        public void SpotApproach_WalksToTheSpot_SettlesIntoItsScenario_AndLeavesItOnlyWhenNotKept()
        {
            Ped ped = NewPed(0f);
            var spot = new Vector3(10f, 0f, 0f);
            var state = new SpotApproachState(ped, spot, 90f, "WORLD_HUMAN_SMOKING", false, 1f, 1.25f, false, "slot 1");
            var machine = new PedStateMachine(ped);

            machine.SetState(state);
            Assert.True(WasTasked(ped, "TASK_FOLLOW_NAV_MESH_TO_COORD"));
            Tick(machine, 500);
            Assert.False(state.IsDone);
            Assert.StartsWith("slot 1: ", state.Status);

            ped.Position = new Vector3(9.5f, 0f, 0f);
            Tick(machine, 100);
            Assert.True(state.IsDone);
            Assert.Equal("TASK_START_SCENARIO_AT_POSITION", ped.Task.Current?.Name);

            machine.SetState(null);
            Assert.Null(ped.Task.Current);
        }

        [Fact]
        public void SpotApproach_KeptScenarioStaysAfterTheStateIsLeft()
        {
            Ped ped = NewPed(0f);
            var state = new SpotApproachState(ped, new Vector3(0.5f, 0f, 0f), 0f, "WORLD_HUMAN_HANG_OUT_STREET", false, 1f, 1.25f, true, null);
            var machine = new PedStateMachine(ped);

            machine.SetState(state);
            Tick(machine, 100);
            Assert.True(state.IsDone);
            machine.SetState(null);
            Assert.Equal("TASK_START_SCENARIO_AT_POSITION", ped.Task.Current?.Name);
        }

        [Fact]
        public void SpotApproach_WithoutScenarioFacesTheHeading()
        {
            Ped ped = NewPed(0f);
            var state = new SpotApproachState(ped, new Vector3(0.5f, 0f, 0f), 135f, null, true, 1f, 1.25f, true, null);
            var machine = new PedStateMachine(ped);

            machine.SetState(state);
            Tick(machine, 100);
            Assert.True(state.IsDone);
            Assert.Equal(135f, ped.Heading, 3);
        }

        [Fact]
        public void CombatApproach_OnceInCombat_EndsWhenItsTargetDies()
        {
            Ped dog = NewPed(0f);
            Ped rival = NewPed(10f);
            var interaction = new Interaction { LeaderA = NewPed(1f), LeaderB = rival, Phase = InteractV.Enums.Phase.Combat };
            var state = new CombatApproachState(dog, interaction, true, config, new Random(1));
            var machine = new PedStateMachine(dog);
            machine.SetState(state);
            Tick(machine, 100);
            Assert.True(dog.IsInCombatAgainst(rival));

            rival.Health = 0;
            Tick(machine, 100);
            Assert.True(state.IsDone);
        }

        [Fact]
        public void VehiclePatrol_DrivesTheColumnAndFinishesWhenAMemberFights()
        {
            Vehicle lead = World.CreateVehicle(new Model("crusader"), new Vector3(0f, 0f, 0f));
            Vehicle second = World.CreateVehicle(new Model("crusader"), new Vector3(0f, -12f, 0f));
            Ped leader = lead.CreatePedOnSeat(VehicleSeat.Driver, new Model("s_m_y_marine_01"));
            Ped driver2 = second.CreatePedOnSeat(VehicleSeat.Driver, new Model("s_m_y_marine_01"));
            Ped passenger = second.CreatePedOnSeat(VehicleSeat.RightFront, new Model("s_m_y_marine_01"));
            var pairs = new List<Tuple<Ped, Vehicle>> { Tuple.Create(leader, lead), Tuple.Create(driver2, second) };
            var waypoints = new List<Vector3> { new Vector3(0f, 200f, 0f), new Vector3(200f, 200f, 0f) };

            var patrol = new Interactions2.VehiclePatrolState(leader, pairs, new[] { leader, driver2, passenger }, waypoints, 12f, 15f, 15f);
            var machine = new PedStateMachine(leader);
            machine.SetState(patrol);

            Assert.False(patrol.IsFinished());
            Assert.True(WasTasked(leader, "TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE"));
            Assert.True(WasTasked(driver2, "TASK_VEHICLE_ESCORT"));
            Assert.Equal(new[] { driver2.Handle, passenger.Handle }.OrderBy(h => h), patrol.OwnedCrewHandles.OrderBy(h => h));

            // Reaching a waypoint sends the leader on to the next one.
            lead.Position = new Vector3(0f, 195f, 0f);
            Tick(machine, 100);
            Assert.StartsWith("Waypoint 2/2", patrol.Status);

            passenger.Task.Combat(NewPed(50f));
            Tick(machine, 600);
            Assert.True(patrol.IsFinished());
            Assert.True(patrol.IsDone);
        }

        [Fact]
        public void MedicTreat_WithNoCorpses_BoardsAndDrives_WithoutEndingAsStuckOnTheNextTick()
        {
            Ped leader = NewPed(0f);
            Vehicle ambulance = World.CreateVehicle(new Model("ambulance"), new Vector3(5f, 0f, 0f));
            var interaction = new Interaction { LeaderA = leader, LeaderB = NewPed(20f), LeaderAOriginalVehicle = ambulance };
            var state = new MedicTreatState(leader, 600000, null, interaction, config);
            var machine = new PedStateMachine(leader);
            machine.SetState(state);

            for (int i = 0; i < 10 && !WasTasked(leader, "TASK_VEHICLE_DRIVE_TO_COORD"); i++)
            {
                Tick(machine, 100);
            }
            Assert.True(WasTasked(leader, "TASK_VEHICLE_DRIVE_TO_COORD"));

            Tick(machine, 100);
            Assert.False(state.IsDone, "the state ended as stuck on the tick after the drive task");
        }

        [Fact]
        public void VehiclePatrol_FinishesWhenTheLeaderLosesItsVehicle()
        {
            Vehicle lead = World.CreateVehicle(new Model("crusader"), Vector3.Zero);
            Ped leader = lead.CreatePedOnSeat(VehicleSeat.Driver, new Model("s_m_y_marine_01"));
            var patrol = new Interactions2.VehiclePatrolState(leader, new[] { Tuple.Create(leader, lead) }, Enumerable.Empty<Ped>(), new[] { new Vector3(0f, 100f, 0f) }, 12f, 15f, 15f);
            var machine = new PedStateMachine(leader);
            machine.SetState(patrol);

            lead.Delete();
            Tick(machine, 100);
            Assert.True(patrol.IsFinished());
        }

        [Fact]
        public void ItemExchange_AGiverFacingTheReceiverPlaysTheExchange()
        {
            Ped giver = NewPed(0f);
            Ped receiver = NewPed(0f, 1f);
            var machine = new PedStateMachine(giver);
            machine.SetState(new ItemExchangeState(giver, receiver, "dict", "give", "take", config));

            Assert.False(machine.IsStateDone());
            Assert.True(WasTasked(receiver, "TASK_PLAY_ANIM"));
        }
    }
}
