using System;
using System.Collections.Generic;
using System.Linq;
using ActionDispatch;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;
using Xunit;
using ActorAction = InteractAI.Models.ActorAction;
using AllyReactionType = InteractAI.Enums.AllyReactionType;
using FsmState = InteractEngine.GTA.Fsm.StateBase;
using StepDefinition = InteractAI.Models.StepDefinition;

namespace InteractV.Tests.Script
{
    /// <summary>
    /// The dispatch and support helpers on the host stand-in: RivalryTable's hostility, score and
    /// source-key rules, DragLock, the combatant lists, the event cooldown, loadout pricing, the
    /// phone handset, the ownership report, the scripted conditions, and a state from each factory
    /// created and run through PedStateMachine.
    /// </summary>
    public class DispatchTests
    {
        private readonly Config config = new Config();

        public DispatchTests()
        {
            World.Reset();
        }

        private static Ped NewPed(float x, float y = 0f)
        {
            return World.CreatePed(new Model("a_m_y_skater_01"), new Vector3(x, y, 0f));
        }

        private static void Tick(PedStateMachine machine, int ms)
        {
            Game.AdvanceFrame(ms);
            machine.Update(false);
        }

        private sealed class HeatLog
        {
            public readonly List<(GangId, GangId, int)> Heat = new List<(GangId, GangId, int)>();
            public int Snapshots;
        }

        private RivalryTable NewTable(HeatLog log)
        {
            return new RivalryTable(config, gang => !gang.IsNone && gang != GangId.Civil,
                (a, b, delta) => log.Heat.Add((a, b, delta)), () => log.Snapshots++);
        }

        // ---- RivalryTable ----

        [Fact]
        public void Rivalry_HostilityIsCountedPerReference_HeatOnlyOnFirstBeginAndLastEnd()
        {
            var log = new HeatLog();
            RivalryTable table = NewTable(log);

            table.BeginHostility(GangId.Ballas, GangId.Vagos, "one");
            table.BeginHostility(GangId.Vagos, GangId.Ballas, "two");
            Assert.True(table.AreRivals(GangId.Ballas, GangId.Vagos));
            Assert.Equal(new[] { (GangId.Ballas, GangId.Vagos, 5) }, log.Heat);
            Assert.Equal(1, log.Snapshots);

            table.EndHostility(GangId.Ballas, GangId.Vagos, "one");
            Assert.True(table.AreRivals(GangId.Vagos, GangId.Ballas));
            Assert.Single(log.Heat);

            table.EndHostility(GangId.Vagos, GangId.Ballas, "two");
            Assert.False(table.AreRivals(GangId.Ballas, GangId.Vagos));
            Assert.Equal((GangId.Vagos, GangId.Ballas, 3), log.Heat[1]);
            Assert.Equal(2, log.Snapshots);

            // Ending a pair that holds no reference changes nothing.
            table.EndHostility(GangId.Ballas, GangId.Vagos, "again");
            Assert.Equal(2, log.Heat.Count);
        }

        [Fact]
        public void Rivalry_InvalidOrSameGangsNeverBecomeRivals()
        {
            var log = new HeatLog();
            RivalryTable table = NewTable(log);

            table.BeginHostility(GangId.Ballas, GangId.Ballas, "self");
            table.BeginHostility(GangId.Civil, GangId.Vagos, "civil");
            table.BeginHostility(GangId.None, GangId.Vagos, "none");

            Assert.False(table.AreRivals(GangId.Ballas, GangId.Ballas));
            Assert.False(table.AreRivals(GangId.Civil, GangId.Vagos));
            Assert.Empty(log.Heat);
        }

        [Fact]
        public void Rivalry_ScoresAreDirected_ClampedAndDroppedAtZero()
        {
            RivalryTable table = NewTable(new HeatLog());

            Assert.Equal(1, table.AddScore(GangId.Ballas, GangId.Vagos));
            Assert.Equal(2, table.AddScore(GangId.Ballas, GangId.Vagos));
            table.SetScore(GangId.Vagos, GangId.Ballas, 3);
            Assert.Equal(5, table.ScoreBetween(GangId.Ballas, GangId.Vagos));
            Assert.Equal(2, table.CountScores());

            // The cap is 10 and the floor -10 by default.
            table.ApplyScoreDelta(GangId.Ballas, GangId.Vagos, 50);
            Assert.Equal(10, table.Scores.Single(s => s.Key == (GangId.Ballas, GangId.Vagos)).Value);
            table.ApplyScoreDelta(GangId.Vagos, GangId.Ballas, -50);
            Assert.Equal(-10, table.Scores.Single(s => s.Key == (GangId.Vagos, GangId.Ballas)).Value);

            table.ApplyScoreDelta(GangId.Vagos, GangId.Ballas, 10);
            Assert.Equal(1, table.CountScores());

            table.ClearScores();
            Assert.Equal(0, table.CountScores());
        }

        [Fact]
        public void Rivalry_StrongestRivalIsTheHighestPositiveScore_GloballyAndPerRegion()
        {
            RivalryTable table = NewTable(new HeatLog());
            table.SetScore(GangId.Ballas, GangId.Family, 2);
            table.SetScore(GangId.Vagos, GangId.Family, 4);
            table.SetScore(GangId.Lost, GangId.Family, -3);

            Assert.Equal(GangId.Vagos, table.StrongestRivalOf(GangId.Family));
            Assert.Equal(GangId.None, table.StrongestRivalOf(GangId.Lost));

            table.ApplyLabelScore("DAVIS", GangId.Family, GangId.Ballas, 2);
            Assert.Equal(GangId.Ballas, table.StrongestRivalForLabel("DAVIS", GangId.Family));
            Assert.Equal(GangId.Family, table.StrongestRivalForLabel("DAVIS", GangId.Ballas));
            Assert.Equal(GangId.None, table.StrongestRivalForLabel("VESPUCCI", GangId.Family));
        }

        [Fact]
        public void Rivalry_SourceKeysCarryTheGroupIdBeforeTheBar_SoPruningCanMatchTheSpot()
        {
            var log = new HeatLog();
            RivalryTable table = NewTable(log);
            table.TrackSource("spot-1", GangId.Ballas, GangId.Vagos);
            table.TrackSource("spot-2", GangId.Lost, GangId.Family);
            Assert.True(table.AreRivals(GangId.Ballas, GangId.Vagos));

            // Keep the sources whose spot part still has a recent kill: only spot-1.
            table.PruneSources((key, pair) => key.Substring(0, key.IndexOf('|')) == "spot-1",
                (key, pair) => table.UntrackSource(key, "expired"));

            Assert.True(table.AreRivals(GangId.Ballas, GangId.Vagos));
            Assert.False(table.AreRivals(GangId.Lost, GangId.Family));

            // The conquest feud ends by spot id and pair, in either gang order.
            table.EndSourceFeud("spot-1", GangId.Vagos, GangId.Ballas, "done");
            Assert.False(table.AreRivals(GangId.Ballas, GangId.Vagos));
        }

        [Fact]
        public void Rivalry_LabelsAndInteractionsOwnOneReferenceEach_AndClearingDropsAll()
        {
            var log = new HeatLog();
            RivalryTable table = NewTable(log);
            var interaction = new Interaction();

            table.TrackLabel("spot-9", GangId.Ballas, GangId.Vagos);
            table.TrackLabel("spot-9", GangId.Ballas, GangId.Vagos);
            table.TrackInteraction(interaction, GangId.Vagos, GangId.Ballas);
            table.TrackInteraction(interaction, GangId.Vagos, GangId.Ballas);

            table.UntrackLabel("spot-9", "gone");
            Assert.True(table.AreRivals(GangId.Ballas, GangId.Vagos));
            table.UntrackInteraction(interaction, "ended");
            Assert.False(table.AreRivals(GangId.Ballas, GangId.Vagos));

            table.BeginHostility(GangId.Lost, GangId.Family, "x");
            table.BeginHostility(GangId.Lost, GangId.Family, "y");
            int heatBefore = log.Heat.Count;
            table.ClearAllHostilities("reset");
            Assert.False(table.AreRivals(GangId.Lost, GangId.Family));
            Assert.Equal(heatBefore + 1, log.Heat.Count);
        }

        // ---- DragLock ----

        [Fact]
        public void DragLock_IsGrantedOnlyOnceTheDragAnimationsAreLoaded()
        {
            Assert.False(DragLock.IsReady());
            Assert.False(DragLock.IsGranted());

            DragLock.Request();

            Assert.True(DragLock.IsReady());
            Assert.True(DragLock.IsGranted());
        }

        // ---- combatants ----

        [Fact]
        public void Combatants_AnInteractionListsItsLeadersAndBothSidesAllies()
        {
            Ped a = NewPed(0f);
            Ped b = NewPed(5f);
            Ped allyA = NewPed(1f);
            Ped allyB = NewPed(6f);
            Ped stranger = NewPed(9f);
            var interaction = new Interaction { LeaderA = a, LeaderB = b };
            interaction.AlliesA.Add(new Ally(allyA));
            interaction.AlliesB.Add(new Ally(allyB));

            Assert.True(CombatantList.Contains(interaction, b.Handle));
            Assert.True(CombatantList.ContainsActor(interaction, allyA.Handle));
            Assert.True(CombatantList.IsInInteraction(interaction, allyB));
            Assert.False(CombatantList.IsInInteraction(interaction, stranger));
            Assert.False(CombatantList.Contains(null, a.Handle));
        }

        [Fact]
        public void Combatants_CollectMergeAndFilterKeepOrderAndDropDuplicatesAndTheDead()
        {
            Ped first = NewPed(0f);
            Ped second = NewPed(1f);
            Ped dead = NewPed(2f);
            dead.Kill();

            List<Ped> peds = CombatantList.FilterValidPeds(new[] { second, null, dead, first, second });
            Assert.Equal(new[] { second.Handle, first.Handle }, peds.Select(p => p.Handle));

            var target = new List<Ped> { first };
            CombatantList.AddPedsFrom(target, new List<Ped> { first, dead, second });
            Assert.Equal(new[] { first.Handle, second.Handle }, target.Select(p => p.Handle));

            // A side's combatants: its leader first, then its living allies, each once.
            List<Ped> side = CombatantList.Collect(second, new List<Ally> { new Ally(first), new Ally(dead), new Ally(second) });
            Assert.Equal(new[] { second.Handle, first.Handle }, side.Select(p => p.Handle));
        }

        // ---- squads and missions ----

        [Fact]
        public void EventCooldown_AnswersThroughItsInterfaceOnlyWhileTheUnpaidCooldownRuns()
        {
            var tracker = new EventCooldownTracker(_ => { });
            IEventCooldownCheck cooldowns = tracker;
            var definition = new EventDefinition { Name = "raid", Cooldown = 1000 };
            var strategy = new StrategySpec { Cost = 1000 };

            Assert.False(cooldowns.TryGetRemainingCooldown(definition, GangId.Ballas, 0, out int none));
            Assert.Equal(0, none);

            // A quarter paid leaves three quarters of 4000 ms extra: 1000 + 3000.
            tracker.ApplyCooldown(definition, GangId.Ballas, strategy, 0, 250, 4000);
            Assert.True(cooldowns.TryGetRemainingCooldown(definition, GangId.Ballas, 1500, out int remaining));
            Assert.Equal(2500, remaining);
            Assert.False(cooldowns.TryGetRemainingCooldown(definition, GangId.Vagos, 1500, out _));
            Assert.False(cooldowns.TryGetRemainingCooldown(definition, GangId.Ballas, 4000, out _));
        }

        // ---- pricing, phone and naming helpers ----

        [Fact]
        public void Pricing_VehicleClassCostWins_OtherwiseTheFallback_AndNoEconomyChargesNoLoadout()
        {
            Assert.Equal(7000, LoadoutPricing.GetVehicleCost(new VehicleClassSpec { Cost = 7000 }, 45000));
            Assert.Equal(45000, LoadoutPricing.GetVehicleCost(new VehicleClassSpec(), 45000));
            Assert.Equal(0, LoadoutPricing.GetVehicleCost(null, -5));

            var profile = new GangProfile();
            profile.Loadout.Add(new LoadoutItem { Weapon = "WEAPON_PISTOL", Ammo = 24 });
            Assert.Equal(0L, LoadoutPricing.GetLoadoutCost(profile, 4, null));
        }

        [Fact]
        public void Handset_IsHeldInTheHandUntilReleased()
        {
            Ped caller = NewPed(0f);
            var handset = new PhoneHandset();
            handset.Attach(caller);
            Prop prop = World.Entities.OfType<Prop>().Single();
            Assert.True(prop.IsAttached());

            handset.Attach(caller);
            Assert.Single(World.Entities.OfType<Prop>());

            handset.Remove();
            Assert.Empty(World.Entities.OfType<Prop>());
        }

        [Fact]
        public void Ownership_NamesTheHoldOfScriptPedsAndVehicles()
        {
            Ped tagged = NewPed(0f);
            Ped stranger = NewPed(1f);
            Vehicle held = World.CreateVehicle(new Model("baller"), Vector3.Zero);
            Vehicle parked = World.CreateVehicle(new Model("sultan"), new Vector3(5f, 0f, 0f));
            PedQuery.TagPed(tagged, "escort");
            PedQuery.HoldVehicle(held);
            try
            {
                Assert.True(ScriptOwnership.IsOwned(tagged, out string type));
                Assert.Equal("escort", type);
                Assert.False(ScriptOwnership.IsOwned(stranger, out _));
                Assert.True(ScriptOwnership.IsOwned(held, out string vehicleType));
                Assert.Equal("held", vehicleType);
                Assert.False(ScriptOwnership.IsOwned(parked, out _));
            }
            finally
            {
                PedQuery.Shutdown();
            }
        }

        // ---- scripted conditions ----

        [Fact]
        public void Conditions_ScoreComparisonsPassAndTheFirstFailingItemIsReported()
        {
            var interaction = new Interaction();
            interaction.SetScore("A", 55f);
            var scene = new SceneContext { Interaction = interaction };
            var conditions = new InteractionConditions2(() => scene, () => config);

            Assert.True(conditions.TryValidateConditions("A > 50, A <= 55,, A = 55", out string failed));
            Assert.Null(failed);
            Assert.False(conditions.TryValidateConditions("A > 50, A < 40", out failed));
            Assert.Equal("A < 40", failed);
            Assert.False(conditions.TryValidateConditions("NOT_A_CONDITION", out failed));
            Assert.True(conditions.TryValidateConditions(null, out _));
        }

        // ---- a state from each factory ----

        [Fact]
        public void StateFactory_ReactiveStep_BuildsTheReactiveStateAndRunsIt()
        {
            Ped actor = NewPed(0f);
            Ped target = NewPed(3f);
            var interaction = new Interaction { LeaderA = actor, LeaderB = target };
            var action = new ActorAction { Type = StringTable.aVA() };
            var step = new StepDefinition { Duration = 4000 };

            FsmState state = StateFactory.CreateState(actor, target, action, step, new SceneContext { Interaction = interaction }, config, "test", 4000);

            Assert.IsType<StateReactiveAI>(state);
            var machine = new PedStateMachine(actor);
            machine.SetState(state);
            Tick(machine, 100);
            Assert.False(machine.IsStateDone());
            Assert.Same(target, state.CurrentTarget);
            Tick(machine, 5000);
            Assert.True(machine.IsStateDone());
        }

        [Fact]
        public void ActionStateFactory_PursuitOfAnExitedTarget_FollowsItAndMarksThePursuit()
        {
            Ped ped = NewPed(0f);
            Ped target = NewPed(15f);
            var interaction = new Interaction { LeaderA = ped, LeaderB = target };
            interaction.ExitedActors.Add(target.Handle);
            var action = new ActorAction { Type = StringTable.TextSlot3117() };
            var step = new StepDefinition { Duration = 3000 };

            FsmState state = ActionStateFactory.CreateState(ped, target, action, step, new SceneContext { Interaction = interaction }, config, "step", 3000);

            Assert.IsType<Interactions.FollowState>(state);
            Assert.True(interaction.IsPursuit);
            var machine = new PedStateMachine(ped);
            machine.SetState(state);
            Tick(machine, 100);
            Assert.NotEmpty(ped.Task.History);
        }

        [Fact]
        public void ActionStateFactory2_VehicleApproach_IsBuiltForTheActorAndRuns()
        {
            Ped actor = NewPed(0f);
            Ped partner = NewPed(20f);
            var interaction = new Interaction { LeaderA = actor, LeaderB = partner };
            var action = new ActorAction { Type = StringTable.VehicleApproachAction() };
            var step = new StepDefinition { Duration = 3000 };

            FsmState state = ActionStateFactory2.CreateState(actor, partner, action, step, new SceneContext { Interaction = interaction }, config, null, 0);

            Assert.IsType<Interactions2.VehicleApproachState>(state);
            var machine = new PedStateMachine(actor);
            machine.SetState(state);
            Tick(machine, 100);
            Tick(machine, 4000);
            Assert.True(machine.IsStateDone());
        }

        [Fact]
        public void PullOver_AStopAtOnce_EndsWhenTheCarStandsStill()
        {
            Vehicle car = World.CreateVehicle(new Model("baller"), Vector3.Zero);
            Ped driver = car.CreatePedOnSeat(VehicleSeat.Driver, new Model("a_m_y_skater_01"));
            var machine = new PedStateMachine(driver);
            machine.SetState(new Interactions2.PullOverState(driver, 3000, config, null, true));
            Tick(machine, 100);
            Tick(machine, 100);
            Assert.True(machine.IsStateDone());
        }

        [Fact]
        public void ShopRobbery_AfterTheHandover_WaitsForTheCallerWhoCancelsIt()
        {
            Vehicle car = World.CreateVehicle(new Model("baller"), new Vector3(0f, 0f, 0f));
            Ped driver = car.CreatePedOnSeat(VehicleSeat.Driver, new Model("a_m_y_skater_01"));
            Ped mate = car.CreatePedOnSeat(VehicleSeat.Passenger, new Model("a_m_y_skater_01"));
            Ped target = NewPed(1f, 1f);
            var shop = new RobberyShop { Name = "shop", X = 1f, Y = 0f };
            var robbery = new Interactions2.ShopRobbery(driver, 240000, new List<Ped> { driver, mate }, shop, car, config, (at, radius) => target, () => false);
            var machine = new PedStateMachine(driver);
            machine.SetState(robbery);
            for (int i = 0; i < 20 && !robbery.IsReadyToFinish && !robbery.IsDone; i++)
            {
                Tick(machine, 1000);
            }

            Assert.True(robbery.IsReadyToFinish);
            robbery.CancelRobbery();
            Assert.True(robbery.IsCancelled && robbery.IsDone);
        }

        [Fact]
        public void GangKidnapping_ARearSeatTakenFromTheVictim_AbortsTheSceneAndReleasesTheVictim()
        {
            Vehicle car = World.CreateVehicle(new Model("baller"), Vector3.Zero);
            car.CreatePedOnSeat(VehicleSeat.LeftRear, new Model("a_m_y_skater_01"));
            Ped leader = NewPed(2f);
            Ped victim = NewPed(3f, 1f);
            var state = new Interactions2.GangKidnappingState(leader, 600000, new List<Ped> { leader, NewPed(2f, 1f), NewPed(2f, 2f) }, victim, car, new Vector3(500f, 0f, 0f), config);
            var machine = new PedStateMachine(leader);
            machine.SetState(state);
            for (int i = 0; i < 700; i++)
            {
                Tick(machine, 100);
            }

            Assert.DoesNotContain(victim.Handle, state.OwnedCrewHandles);
            Assert.True(victim.IsFleeing);
        }

        [Fact]
        public void ReactionStateFactory_Pursue_FollowsALeaderWhoLeftTheScene()
        {
            Ped leaderA = NewPed(0f);
            Ped leaderB = NewPed(25f);
            Ped ally = NewPed(1f);
            var interaction = new Interaction { LeaderA = leaderA, LeaderB = leaderB };
            interaction.AlliesA.Add(new Ally(ally));
            interaction.ExitedActors.Add(leaderB.Handle);

            FsmState state = ReactionStateFactory.CreateReactionState(AllyReactionType.PURSUE, ally, new SceneContext { Interaction = interaction }, config);

            Assert.IsType<Interactions.FollowState>(state);
            Assert.True(interaction.IsPursuit);
            var machine = new PedStateMachine(ally);
            machine.SetState(state);
            Tick(machine, 1000);
            Assert.NotEmpty(ally.Task.History);
        }
    }
}
