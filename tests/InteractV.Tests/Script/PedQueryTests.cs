using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using Support;
using Xunit;

namespace InteractV.Tests.Script
{
    /// <summary>
    /// Rules of Support.PedQuery that the script's jobs rest on, checked on the host stand-in's
    /// in-memory world: a ped's gang, registering and releasing an interaction's peds, and the
    /// nearby scans.
    /// </summary>
    public class PedQueryTests : IDisposable
    {
        private const string BallasGroup = "TEST_GROUP_BALLAS";
        private const string VagosModel = "test_vagos_member";
        private const string CivilianModel = "test_civilian";

        private readonly Config config;
        private readonly Dictionary<int, GangId> keptPopGroupCache = PedUtils.PopGroupCache;
        private readonly Config keptActiveConfig = PedUtils.ActiveConfig;

        public PedQueryTests()
        {
            World.Reset();
            PedQuery.Shutdown();
            PedQuery.ActiveInteractions.Clear();
            PedUtils.PopGroupCache = new Dictionary<int, GangId> { [new Model(VagosModel).Hash] = GangId.Vagos };
            config = new Config();
            config.GangLoadouts[GangId.Ballas] = new GangProfile { GangId = GangId.Ballas, RelationshipGroup = BallasGroup };
            config.GangLoadouts[GangId.Vagos] = new GangProfile { GangId = GangId.Vagos, RelationshipGroup = "" };
            PedUtils.ActiveConfig = config;
        }

        /// <summary>PedQuery and PedUtils are static: what a test registered or set is put back.</summary>
        public void Dispose()
        {
            PedQuery.Shutdown();
            PedQuery.ActiveInteractions.Clear();
            PedUtils.PopGroupCache = keptPopGroupCache;
            PedUtils.ActiveConfig = keptActiveConfig;
        }

        private static Ped Spawn(string model, float x, float y = 0f) => World.CreatePed(new Model(model), new Vector3(x, y, 0f));

        [Fact]
        public void GangOfPed_ComesFromRelationshipGroupThenModel()
        {
            Ped grouped = Spawn(CivilianModel, 1f);
            PedQuery.SetRelationshipGroup(grouped, BallasGroup);
            Ped vagos = Spawn(VagosModel, 2f);
            Ped civilian = Spawn(CivilianModel, 3f);

            Assert.Equal(GangId.Ballas, PedQuery.GetGangId(config, grouped));
            Assert.Same(config.GangLoadouts[GangId.Ballas], PedQuery.GetGangProfile(config, grouped));
            Assert.Equal(GangId.Vagos, PedQuery.GetPedGang(config, vagos));
            Assert.Equal(GangId.None, PedQuery.GetGangId(config, civilian));
            Assert.Null(PedQuery.GetGangProfile(config, civilian));
        }

        [Fact]
        public void GangOfPed_RelationshipGroupWinsOverModel_AndAssignedGangWinsOverBoth()
        {
            Ped ped = Spawn(VagosModel, 1f);
            PedQuery.SetRelationshipGroup(ped, BallasGroup);
            Assert.Equal(GangId.Ballas, PedQuery.GetGangId(config, ped));

            PedQuery.AssignPedToGang(ped, GangId.Vagos);
            Assert.Equal(GangId.Vagos, PedQuery.GetGangId(config, ped));

            PedQuery.ForgetPed(ped);
            Assert.Equal(GangId.Ballas, PedQuery.GetGangId(config, ped));
        }

        [Fact]
        public void GangOfPed_IsNoneForMissingPeds_AndGangsWithProfilesAreActive()
        {
            Assert.Equal(GangId.None, PedQuery.GetGangId(config, null));
            Assert.True(PedQuery.IsGangActive(config, GangId.Ballas));
            Assert.False(PedQuery.IsGangActive(config, GangId.Lost));
            Assert.False(PedQuery.IsGangActive(config, GangId.None));
            Assert.Equal(new[] { GangId.Ballas, GangId.Vagos }, PedQuery.GetEnabledGangs(config).OrderBy(g => g.Ref).ToArray());
        }

        [Fact]
        public void RegisteredInteraction_ListsItsLeadersAndAllies()
        {
            Interaction interaction = NewInteraction(out Ped leaderA, out Ped leaderB, out Ped ally);
            Ped outsider = Spawn(CivilianModel, 30f);
            PedQuery.ActiveInteractions.Add(interaction);

            Assert.True(PedQuery.IsInInteraction(leaderA, PedQuery.ActiveInteractions));
            Assert.True(PedQuery.IsInAnyInteraction(leaderB, PedQuery.gyi));
            Assert.Same(interaction, PedQuery.FindInteraction(ally));
            Assert.Null(PedQuery.FindInteraction(outsider));
            Assert.True(PedQuery.IsPedFree(outsider, PedQuery.ActiveInteractions));
            Assert.True(PedQuery.IsRegisteredLeader(config, leaderB));
            Assert.False(PedQuery.IsRegisteredLeader(config, ally));
            Assert.Equal(1, PedQuery.CountInteractions(false));
            Assert.Equal(1, PedQuery.CountInteractionsNamed("test"));

            interaction.ExitedActors.Add(ally.Handle);
            Assert.Null(PedQuery.FindInteraction(ally));
        }

        [Fact]
        public void EndInteraction_HandsItsPedsBack_AndLeavesTheListToTheScript()
        {
            Interaction interaction = NewInteraction(out Ped leaderA, out Ped leaderB, out Ped ally);
            PedQuery.ActiveInteractions.Add(interaction);
            PedQuery.Reserve(leaderA.Handle, 60000);
            PedQuery.TagPed(ally, "test-tag");
            leaderA.Position = new Vector3(40f, 0f, 0f);

            PedQuery.EndInteraction(interaction, false, config);

            Assert.Contains(interaction, PedQuery.ActiveInteractions);
            foreach (Ped ped in new[] { leaderA, leaderB, ally })
            {
                Assert.False(ped.IsPersistent);
                Assert.False(ped.BlockPermanentEvents);
                Assert.False(PedQuery.IsPedReserved(ped));
                Assert.False(PedQuery.HasTag(ped, "test-tag"));
            }

            // Leader A stood 40 m from where it started, so it walks back there and keeps that task.
            Assert.Equal("TASK_FOLLOW_NAV_MESH_TO_COORD", leaderA.Task.Current?.Name);
            Assert.True(leaderA.KeepTaskWhenMarkedAsNoLongerNeeded);
        }

        [Fact]
        public void ReleasePed_DefersAGetawayWhileAFightGoesOnNearby()
        {
            Ped ped = Spawn(CivilianModel, 0f);
            ped.IsPersistent = true;
            PedQuery.AssignPedToGang(ped, GangId.Ballas);
            Ped shooter = Spawn(CivilianModel, 10f);
            shooter.IsShooting = true;
            var sentHome = new List<GangId>();
            PedQuery.gxu = (p, gang) => { sentHome.Add(gang); return true; };

            PedQuery.ReleasePed(ped, ped.Position, false, false, config, null, VehicleSeat.None, false, false, false, true, false, false, null, false);
            Assert.True(PedQuery.IsHandleLocked(ped.Handle));
            Assert.True(ped.IsPersistent);

            shooter.IsShooting = false;
            Game.AdvanceFrame(600);
            PedQuery.ProcessPending();

            Assert.False(PedQuery.IsHandleLocked(ped.Handle));
            Assert.False(ped.IsPersistent);
            Assert.Equal(new[] { GangId.Ballas }, sentHome.ToArray());
        }

        [Fact]
        public void Reservation_HoldsUntilItsTimeRunsOut()
        {
            Ped ped = Spawn(CivilianModel, 0f);
            PedQuery.Reserve(ped.Handle, 1000);
            Assert.True(PedQuery.IsPedReserved(ped));

            Game.AdvanceFrame(1000);
            PedQuery.Update(config);
            Assert.False(PedQuery.IsPedReserved(ped));
        }

        [Fact]
        public void NearbyScan_ReturnsThePedsAndVehiclesWithinTheRadius()
        {
            Ped near = Spawn(CivilianModel, 5f);
            Ped edge = Spawn(CivilianModel, 0f, 20f);
            Ped far = Spawn(CivilianModel, 60f);
            Vehicle car = World.CreateVehicle(new Model(VehicleHash.Akuma), new Vector3(10f, 0f, 0f));
            Vehicle farCar = World.CreateVehicle(new Model(VehicleHash.Akuma), new Vector3(0f, 80f, 0f));

            Ped[] peds = PedQuery.GetNearbyPeds(Vector3.Zero, 25f);
            Assert.Contains(near, peds);
            Assert.Contains(edge, peds);
            Assert.DoesNotContain(far, peds);

            Vehicle[] vehicles = PedQuery.GetNearbyVehicles(Vector3.Zero, 25f);
            Assert.Contains(car, vehicles);
            Assert.DoesNotContain(farCar, vehicles);

            near.Delete();
            Assert.DoesNotContain(near, PedQuery.GetNearbyPeds(Vector3.Zero, 25f));
        }

        [Fact]
        public void AmbientScan_SkipsHeldPedsAndInteractionPeds()
        {
            Interaction interaction = NewInteraction(out Ped leaderA, out Ped leaderB, out Ped ally);
            PedQuery.ActiveInteractions.Add(interaction);
            Ped held = Spawn(CivilianModel, 4f);
            PedQuery.Reserve(held.Handle, 5000);
            Ped free = Spawn(CivilianModel, 6f);

            Ped[] ambient = PedQuery.GetAmbientPedsInRange(Vector3.Zero, 30f);
            Assert.Contains(free, ambient);
            Assert.DoesNotContain(held, ambient);
            Assert.DoesNotContain(leaderA, ambient);
            Assert.DoesNotContain(ally, ambient);
        }

        [Fact]
        public void CachedScan_KeepsItsAnswerForTheTick()
        {
            Ped first = Spawn(CivilianModel, 1f);
            Assert.Contains(first, PedQuery.GetCachedPeds(Vector3.Zero, 10f));

            Ped second = Spawn(CivilianModel, 2f);
            Assert.DoesNotContain(second, PedQuery.GetNearbyPeds_FAST(Vector3.Zero, 10f));

            Game.AdvanceFrame(33);
            Assert.Contains(second, PedQuery.GetCachedPeds(Vector3.Zero, 10f));
        }

        [Fact]
        public void SeatClaim_MakesTheSeatTakenUntilReleased()
        {
            Vehicle car = World.CreateVehicle(new Model(VehicleHash.Akuma), Vector3.Zero);
            Assert.True(PedQuery.IsSeatFree(car, VehicleSeat.Driver));
            Assert.True(PedQuery.TryReserveSeat(car, VehicleSeat.Driver));
            Assert.False(PedQuery.IsSeatFree(car, VehicleSeat.Driver));
            Assert.False(PedQuery.TryClaimSeat(car, VehicleSeat.Driver));

            PedQuery.ReleaseSeat(car, VehicleSeat.Driver);
            Assert.True(PedQuery.IsSeatFree(car, VehicleSeat.Driver));
        }

        private Interaction NewInteraction(out Ped leaderA, out Ped leaderB, out Ped ally)
        {
            leaderA = Spawn(CivilianModel, 0f, 1f);
            leaderB = Spawn(CivilianModel, 0f, -1f);
            ally = Spawn(CivilianModel, 1f, 1f);
            foreach (Ped ped in new[] { leaderA, leaderB, ally })
            {
                ped.IsPersistent = true;
                ped.BlockPermanentEvents = true;
            }

            var interaction = new Interaction
            {
                InteractionName = "test",
                LeaderA = leaderA,
                LeaderB = leaderB,
                GangA = GangId.Ballas,
                GangB = GangId.Vagos,
                PosA = leaderA.Position,
                PosB = leaderB.Position,
            };
            interaction.AlliesA.Add(new Ally(ally));
            return interaction;
        }
    }
}
