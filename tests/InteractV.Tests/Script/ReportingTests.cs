using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ActionDispatch;
using App.Reporting;
using GTA;
using GTA.Math;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Xunit;

namespace InteractV.Tests.Script
{
    /// <summary>
    /// App.Reporting on the host stand-in: the officer pool and target lock of an arrest, the
    /// step walk (ApproachState), the rally ring, the role table of a scene step, the crew's
    /// weapon reads, an operation's crew spawned and released, the conquest target's failure
    /// reasons and a step's transport completed.
    /// </summary>
    public class ReportingTests
    {
        private readonly Config config = new Config();

        public ReportingTests()
        {
            World.Reset();
        }

        private static Ped NewPed(float x, float y = 0f)
        {
            return World.CreatePed(new Model("a_m_y_skater_01"), new Vector3(x, y, 0f));
        }

        private static bool WasTasked(Ped ped, string taskName)
        {
            return ped.Task.History.Any(t => t.Name == taskName);
        }

        private static int CountTasks(Ped ped, string taskName)
        {
            return ped.Task.History.Count(t => t.Name == taskName);
        }

        // ---- the step walk ----

        [Fact]
        public void ApproachState_WalksThePed_AndEndsOnArrival()
        {
            Ped ped = NewPed(0f);
            var machine = new PedStateMachine(ped);
            var walk = new ApproachState(ped, new Vector3(10f, 0f, 0f), 1.5f, 2f);
            machine.SetState(walk);

            Assert.True(WasTasked(ped, "TASK_FOLLOW_NAV_MESH_TO_COORD"));
            Game.AdvanceFrame(100);
            machine.Update(false);
            Assert.False(walk.IsDone);

            ped.Position = new Vector3(9f, 0f, 0f);
            Game.AdvanceFrame(100);
            machine.Update(false);
            Assert.True(walk.IsDone);
            Assert.True(machine.IsStateDone());
        }

        [Fact]
        public void ApproachState_ANewDestinationSendsTheWalkAgain()
        {
            Ped ped = NewPed(0f);
            var machine = new PedStateMachine(ped);
            var walk = new ApproachState(ped, new Vector3(20f, 0f, 0f), 1.5f, 2f);
            machine.SetState(walk);
            int before = CountTasks(ped, "TASK_FOLLOW_NAV_MESH_TO_COORD");

            // A point moved by less than a metre keeps the walk as given.
            walk.Destination = new Vector3(20.5f, 0f, 0f);
            ped.Position = new Vector3(1f, 0f, 0f);
            Game.AdvanceFrame(100);
            machine.Update(false);
            Assert.Equal(before, CountTasks(ped, "TASK_FOLLOW_NAV_MESH_TO_COORD"));

            walk.Destination = new Vector3(0f, 20f, 0f);
            Game.AdvanceFrame(100);
            machine.Update(false);
            Assert.Equal(before + 1, CountTasks(ped, "TASK_FOLLOW_NAV_MESH_TO_COORD"));
            Assert.Equal(new Vector3(0f, 20f, 0f), walk.Destination);
        }

        // ---- the officer pool of an arrest ----

        [Fact]
        public void PedPool_RunsAssignedStates_AndDropsMembersLeftBehind()
        {
            Ped player = Game.Player.Character;
            Ped near = NewPed(5f);
            Ped far = NewPed(8f);
            var pool = new PedPool(config);

            Assert.True(pool.TryClaim(near, "test"));
            Assert.True(pool.TryClaim(far, "test"));
            Assert.False(pool.TryClaim(player, "the player is never a member"));
            Assert.Equal(2, pool.ActiveCount());

            var walk = new ApproachState(near, new Vector3(30f, 0f, 0f), 1f, 1f);
            pool.AssignState(near, walk);
            Assert.False(pool.IsStateDone(near));
            Assert.True(pool.IsStateDone(far));
            Assert.Contains("member", pool.GetTag(near));

            near.Position = new Vector3(29.5f, 0f, 0f);
            far.Position = new Vector3(500f, 0f, 0f);
            Game.AdvanceFrame(100);
            pool.Update(player, null, null, false, null);

            Assert.True(walk.IsDone);
            Assert.True(pool.IsStateDone(near));
            Assert.True(pool.Contains(near.Handle));
            Assert.False(pool.Contains(far.Handle));
        }

        [Fact]
        public void PedPool_KeepsTrackedAndPinnedPeds_AndReleaseAllSparesTheKeptHandle()
        {
            Ped player = Game.Player.Character;
            Ped target = NewPed(400f);
            Ped pinned = NewPed(-400f);
            Ped other = NewPed(3f);
            var pool = new PedPool(config);
            pool.TryClaim(target, "test");
            pool.Track(pinned);
            pool.TryClaim(other, "test");
            pool.SetTrackedHandle(target.Handle);

            pool.Update(player, null, null, false, null);
            Assert.Equal(3, pool.ActiveCount());
            Assert.Contains("target", pool.GetTag(target));

            pool.ReleaseAll(true, other.Handle);
            Assert.True(pool.Contains(other.Handle));
            Assert.False(pool.Contains(target.Handle));
            Assert.False(pool.Contains(pinned.Handle));

            other.Kill();
            pool.Update(player, null, null, false, null);
            Assert.Equal(0, pool.ActiveCount());
        }

        [Fact]
        public void PedPool_HoldsBackMembersWithoutAState_AndLetsThemGo()
        {
            Ped player = Game.Player.Character;
            Ped officer = NewPed(6f);
            var pool = new PedPool(config);
            pool.TryClaim(officer, "test");

            pool.Update(player, null, handle => true, false, null);
            Assert.True(officer.BlockPermanentEvents);
            Assert.Contains("held", pool.GetTag(officer));

            pool.Update(player, null, null, false, null);
            Assert.False(officer.BlockPermanentEvents);
        }

        // ---- the officer walking up to arrest the player ----

        [Fact]
        public void ArrestTargetLock_SendsTheNearestMember_AndIsReadyOnceItStandsClose()
        {
            Ped player = Game.Player.Character;
            Ped near = NewPed(10f);
            Ped farther = NewPed(20f);
            var pool = new PedPool(config);
            pool.TryClaim(farther, "test");
            pool.TryClaim(near, "test");
            var targetLock = new ArrestTargetLock(config, pool);

            Assert.True(targetLock.TryArm(player));
            Assert.True(targetLock.IsArmed);
            Assert.True(targetLock.IsTarget(near.Handle));
            Assert.True(WasTasked(near, "TASK_GO_TO_ENTITY"));
            Assert.Equal(ArrestTargetLock.LockStatus.Pending, targetLock.GetStatus());

            near.Position = new Vector3(2f, 0f, 0f);
            Assert.Equal(ArrestTargetLock.LockStatus.Ready, targetLock.GetStatus());

            targetLock.Disarm(false);
            Assert.False(targetLock.IsArmed);
            Assert.Same(near, targetLock.Target);
            targetLock.Disarm(true);
            Assert.Null(targetLock.Target);
        }

        [Fact]
        public void ArrestTargetLock_FailsWhenTheOfficerIsLostOrTooSlow()
        {
            Ped player = Game.Player.Character;
            Ped officer = NewPed(10f);
            // Held in place, the officer can't walk up in time.
            officer.IsPositionFrozen = true;
            var pool = new PedPool(config);
            pool.TryClaim(officer, "test");
            var targetLock = new ArrestTargetLock(config, pool);

            Assert.True(targetLock.TryArm(player));
            Game.AdvanceFrame(31000);
            Assert.Equal(ArrestTargetLock.LockStatus.Failed, targetLock.GetStatus());
            Assert.NotNull(targetLock.FailureReason);

            targetLock.Disarm(true);
            Assert.True(targetLock.TryArm(player));
            officer.Kill();
            Assert.Equal(ArrestTargetLock.LockStatus.Failed, targetLock.GetStatus());

            // No member within 40 m: nothing is armed.
            targetLock.Disarm(true);
            Ped distant = NewPed(70f);
            var lonePool = new PedPool(config);
            lonePool.TryClaim(distant, "test");
            Assert.False(new ArrestTargetLock(config, lonePool).TryArm(player));
        }

        // ---- the rally ring and the role table of a scene step ----

        [Fact]
        public void CrowdSpawner_CountsWhoHoldsTheirSlot_AndDropsGonePeds()
        {
            Ped first = NewPed(1f);
            Ped second = NewPed(2f);
            var ring = new CrowdSpawner(config);
            ring.ClaimSlot(first, 0);
            ring.ClaimSlot(second, 1);
            ring.SetHolding(first, true);

            Assert.Equal("Rally 1 (1/2 in place, 0s)", ring.GetHoldingStatus(first));
            Game.AdvanceFrame(3000);
            Assert.Equal("Rally 1 (1/2 in place, 3s)", ring.GetHoldingStatus(first));

            second.Delete();
            ring.TickHolding(first);
            Assert.Equal("Rally 1 (1/1 in place, 3s)", ring.GetHoldingStatus(first));
            Assert.Equal(string.Empty, ring.GetHoldingStatus(second));

            ring.ClearSlots();
            Assert.Equal(string.Empty, ring.GetHoldingStatus(first));
        }

        [Fact]
        public void PedAssignmentTable_HoldsOneTargetPerRank_AndDropsHolds()
        {
            Ped officer = NewPed(0f);
            var table = new PedAssignmentTable(config);
            Assert.False(table.IsAssigned(officer));

            table.Assign(officer, Mode2.Rank0, 11);
            table.Assign(officer, Mode2.Rank1, 12);
            Assert.True(table.IsAssigned(officer));

            table.Release(officer, Mode2.Rank0);
            Assert.True(table.IsAssigned(officer));
            table.SetMode(officer, null);
            Assert.False(table.IsAssigned(officer));

            table.Assign(officer, Mode2.Rank0, 0);
            table.Clear();
            Assert.False(table.IsAssigned(officer));
        }

        // ---- the crew's weapons and names ----

        [Fact]
        public void WeaponCatalog_ListsWeaponsAndAmmo_AndTellsFirearms()
        {
            Ped ped = NewPed(0f);
            ped.Weapons.Give(WeaponHash.Pistol, 40, true, true);
            ped.Weapons.Give(WeaponHash.Knife, 1, false, true);

            List<WeaponHash> weapons = WeaponCatalog.GetWeapons(ped);
            Assert.Contains(WeaponHash.Pistol, weapons);
            Assert.Contains(WeaponHash.Knife, weapons);
            Assert.DoesNotContain(WeaponHash.Unarmed, weapons);
            Assert.Equal(40, WeaponCatalog.GetAmmo(ped, WeaponHash.Pistol));
            Assert.Equal(0, WeaponCatalog.GetAmmo(ped, WeaponHash.SMG));

            Assert.True(WeaponCatalog.UsesAmmo(WeaponHash.Pistol));
            Assert.False(WeaponCatalog.UsesAmmo(WeaponHash.Knife));
            Assert.False(WeaponCatalog.UsesAmmo(WeaponHash.Unarmed));
            Assert.True(WeaponCatalog.IsFirearm(ped, WeaponHash.Pistol));
            Assert.False(WeaponCatalog.IsFirearm(ped, WeaponHash.Knife));
            Assert.False(WeaponCatalog.IsFirearm(ped, WeaponHash.SMG));
            Assert.Empty(WeaponCatalog.GetWeapons(null));
        }

        // ---- step parameters, profiler and mission flag ----

        // ---- the conquest target ----

        [Fact]
        public void GangRegistry_ConquestTarget_ReportsBusyCooldownAndNoTerritory()
        {
            config.PlayerGroupType = Localization.StringTable.GangGroupType();
            config.PlayerGangAffiliations = new List<GangId> { GangId.Ballas };
            config.PhoneConquestProposalCooldownMs = 30000;
            Game.Player.Character.Position = Vector3.Zero;
            var registry = new GangRegistry(config, new Random(7), new TerritoryEngine(config), null, null, null, null);

            // An open phone proposal blocks a second one.
            registry.ClaimProposal();
            Assert.False(registry.TryFindConquestTarget(out GangRegistry.ConquestTarget target, out GangRegistry.ConquestFailure failure, false));
            Assert.Null(target);
            Assert.Equal(GangRegistry.ConquestFailure.Busy, failure);

            // Closing it starts the cooldown.
            registry.ReleaseProposal("test");
            Assert.False(registry.TryFindConquestTarget(out target, out failure, false));
            Assert.Equal(GangRegistry.ConquestFailure.OnCooldown, failure);

            // After the cooldown, with no rival gang ped around the player, there is no territory
            // to take.
            Game.AdvanceFrame(30001);
            Assert.False(registry.TryFindConquestTarget(out target, out failure, false));
            Assert.Equal(GangRegistry.ConquestFailure.NoTerritory, failure);
            Assert.False(registry.TryGetConquestTarget(out target));
        }

        // ---- an operation's crew ----

        [Fact]
        public void GangRegistry_AnOperationsCrewWalksToThePoint_AndIsHandedBackWhenItEnds()
        {
            config.GangLoadouts[GangId.Ballas] = new GangProfile { GangId = GangId.Ballas, GroupType = StringTable.CriminalGroupType(), Models = new List<string> { "g_m_y_ballaorig_01" } };
            // The reinforcement operation's event: its name is a hidden string, blank here.
            config.Events.Add(new EventDefinition { Name = string.Empty, StopDistance = 2f });
            config.FactionSmsEnabled = false;
            var registry = new GangRegistry(config, new Random(7), new TerritoryEngine(config), null, null, null, null);

            Assert.True(registry.SpawnReinforcements(GangId.Ballas, new Vector3(40f, 0f, 0f), 3, null));
            (int id, string _) = Assert.Single(registry.ListActiveMissions());
            Ped[] crew = World.Entities.OfType<Ped>().Where(ped => !ped.IsPlayer).ToArray();
            Assert.Equal(3, crew.Length);
            Assert.All(crew, ped => Assert.Equal("TASK_FOLLOW_NAV_MESH_TO_COORD", ped.Task.Current?.Name));

            // Ended, the crew is let go: it wanders off and stays only until the registry releases it.
            Assert.True(registry.AbortMissionByHandle(id));
            registry.Tick(false);
            Assert.Empty(registry.ListActiveMissions());
            Assert.All(crew, ped => Assert.Contains("WANDER", ped.Task.Current?.Name.ToUpperInvariant()));
            Assert.All(crew, ped => Assert.True(ped.IsPersistent));
            Game.AdvanceFrame(60001);
            registry.Tick(false);
            Assert.All(crew, ped => Assert.False(ped.IsPersistent));
        }

        [Fact]
        public void GangRegistry_ConvoyBoardingGivesEachOccupantItsOwnSeat()
        {
            var registry = new GangRegistry(config, new Random(7), new TerritoryEngine(config), null, null, null, null);
            Vehicle car = World.CreateVehicle(new Model("baller"), new Vector3(10f, 0f, 0f));
            var slot = new ConquestConvoyVehicleSlot { Vehicle = car, Occupants = { NewPed(14f), NewPed(16f) } };

            typeof(GangRegistry).GetMethod("BeginBoarding", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(registry, new object[] { new ConquestVehicleConvoyContext(), slot, 0 });

            Assert.Equal(2, slot.OccupantSeats.Where(seat => seat != VehicleSeat.None).Distinct().Count());
        }

        // ---- the crew's recruit options and vehicle locks ----

        [Fact]
        public void ConvoyController_TheTwoExtraRecruitOptionsCallRespondersOnTheTarget()
        {
            config.PlayerGroupType = StringTable.PrimaryGroupType();
            var called = new List<Ped>();
            var crew = new ConvoyController(config, ped => true);
            crew.Initialize(null, null, null, null, canFire: ped => true, log: (ped, group) => called.Add(ped));
            Ped target = NewPed(2f);
            var options = new List<(string, string, Ped, Action)>();

            typeof(ConvoyController).GetMethod("AddRecruitOptions", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(crew, new object[] { Game.Player.Character, target, options });

            Assert.Equal(4, options.Count);
            options[2].Item4();
            options[3].Item4();
            Assert.Equal(new[] { target.Handle, target.Handle }, called.Select(ped => ped.Handle));
        }

        [Fact]
        public void ConvoyController_ADriverLockedWhileGettingOutHoldsItsLock_AndRegainsItsEventsAfterwards()
        {
            var crew = new ConvoyController(config, ped => true);
            Vehicle car = World.CreateVehicle(new Model("baller"), Game.Player.Character.Position + new Vector3(3f, 0f, 0f));
            Ped driver = car.CreatePedOnSeat(VehicleSeat.Driver, new Model("g_m_y_famca_01"));
            ((List<Ped>)typeof(ConvoyController).GetField("nearbyPeds", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(crew)).Add(driver);
            MethodInfo releaseLocks = typeof(ConvoyController).GetMethod("ReleaseExpiredLocks", BindingFlags.Instance | BindingFlags.NonPublic);

            // ReassignPed locks a driver as it starts to get out, so the next pass finds it still seated.
            typeof(ConvoyController).GetMethod("LockVehicleTemporarily", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(crew, new object[] { driver, car });
            releaseLocks.Invoke(crew, new object[] { Game.Player.Character });
            Assert.True((bool)typeof(ConvoyController).GetMethod("IsPedLocked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(crew, new object[] { driver }));

            driver.Task.LeaveVehicle(LeaveVehicleFlags.None);
            Game.AdvanceFrame(12001);
            releaseLocks.Invoke(crew, new object[] { Game.Player.Character });
            Assert.False(driver.BlockPermanentEvents);
        }

        // ---- a step's transport ----

        /// <summary>A transport controller that has given up, as a lost driver or vehicle leaves it.</summary>
        private sealed class EndedTransport : App.PhoneSettings.IVehicleState
        {
            public Vehicle GetVehicle() => null;
            public bool IsStoppedOrDetaining() => true;
            public bool IsCrewReleased() => false;
            public void SetCrewReleased(bool released) { }
            public bool IsCompleted() => false;
            public bool IsEnding() => true;
            public string GetLastStatus() => "driver lost";
            public bool HasFinished() => true;
            public bool TryAddCrewPed(Ped ped) => false;
        }

        [Fact]
        public void StepRunner_AnEndedTransportLetsItsSuspectOut_AndReleasesItsVehicleAndDriver()
        {
            Ped officer = NewPed(0f);
            Ped suspect = NewPed(3f);
            var interaction = new Interaction { LeaderA = officer, LeaderB = suspect };
            var runner = new StepRunner(new SceneContext { Interaction = interaction }, new InteractAI.Models.StepDefinition(), config);
            Vehicle car = World.CreateVehicle(new Model("police"), new Vector3(10f, 0f, 0f));
            Ped driver = car.CreatePedOnSeat(VehicleSeat.Driver, new Model("s_m_y_cop_01"));
            suspect.Task.EnterVehicle(car, VehicleSeat.LeftRear);
            driver.IsPersistent = car.IsPersistent = true;
            interaction.AlliesA.Add(new Ally(driver) { Vehicle = car, StayInVehicle = true });
            var route = new App.PhoneSettings.EncounterTracker();

            // The transport job as AssignTransports and AttachJobVehicle leave it (private to the runner).
            object task = NewNested("PedTask", ("owner", officer), ("targetPed", suspect));
            var members = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(task.GetType()));
            members.Add(task);
            var transport = new Interaction { LeaderA = officer, LeaderB = suspect, TransportVehicle = car, TransportDriver = driver };
            object job = NewNested("VehicleGroup", ("Members", members), ("interaction", transport), ("vehicle", car), ("controller", new EndedTransport()), ("route", route));
            ((IList)typeof(StepRunner).GetField("jobs", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(runner)).Add(job);

            typeof(StepRunner).GetMethod("UpdateTransports", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(runner, null);

            Assert.False(suspect.IsInVehicle());
            Assert.Null(job.GetType().GetField("vehicle").GetValue(job));
            Assert.Null(job.GetType().GetField("controller").GetValue(job));
            Assert.Null(transport.TransportVehicle);
            Assert.Null(transport.TransportDriver);
            Assert.False(driver.IsPersistent);
            Assert.False(car.IsPersistent);
            Assert.DoesNotContain(interaction.AlliesA, ally => ally.Ped == driver);
            // The route keeps the vehicle, so the job's next search passes it over.
            Assert.Contains(car.Handle, route.GetVehicleHandles());
            runner.Dispose();
        }

        [Fact]
        public void StepRunner_PlayerSurrender_ALeadKilledBeforeTheEscapeHandsTheFollowStateToTheNextLead()
        {
            Ped first = NewPed(0f);
            Ped second = NewPed(1f);
            var interaction = new Interaction { LeaderA = first, LeaderB = NewPed(3f) };
            interaction.AlliesA.Add(new Ally(second));
            var runner = new StepRunner(new SceneContext { Interaction = interaction }, new InteractAI.Models.StepDefinition(), config);
            const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
            typeof(StepRunner).GetField("hasReservedPed", Private).SetValue(runner, true);
            MethodInfo update = typeof(StepRunner).GetMethod("UpdateState2", Private);

            update.Invoke(runner, null);
            first.Kill();
            update.Invoke(runner, null);

            var follow = (Interactions.AllyFollowState)typeof(StepRunner).GetField("secondaryAgent", Private).GetValue(runner);
            Assert.Same(second, follow.Ped);
            Assert.Same(follow, ((PedStateMachine)typeof(StepRunner).GetMethod("GetStateMachine", Private).Invoke(runner, new object[] { second })).CurrentState);
            runner.Dispose();
        }

        private static object NewNested(string typeName, params (string Field, object Value)[] fields)
        {
            Type type = typeof(StepRunner).GetNestedType(typeName, BindingFlags.NonPublic);
            object instance = Activator.CreateInstance(type, true);
            foreach ((string field, object value) in fields)
            {
                type.GetField(field).SetValue(instance, value);
            }
            return instance;
        }
    }
}
