using System;
using System.Collections.Generic;
using System.Linq;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class GangRegistry
    {
        /// <summary>
        /// Radius around a conquest spot within which living defenders are counted.
        /// </summary>
        private const float DefenderCountRadius = 40f;

        /// <summary>
        /// A spot the player's gang can take over: where it is, what it is called, who holds it
        /// and how many of the holders stand around it.
        /// </summary>
        public sealed class ConquestTarget
        {
            public string SpotId;
            public string SpotName;
            public string OwnerName;
            public GangId OwnerGang = GangId.None;
            public int DefenderCount;
            public Vector3 Location;
            public string Name;
            public string Detail;
            public string Area;
            public Vector3 Position;
        }

        /// <summary>
        /// Why no conquest target is offered; None when the reason is none of the others.
        /// </summary>
        public enum ConquestFailure
        {
            None,
            NoTerritory,
            AlreadyOwned,
            OnCooldown,
            Busy
        }

        /// <summary>Same as CheckProposalCooldown.</summary>
        public bool IsProposalBlocked(int now, out string reason) => CheckProposalCooldown(now, out reason);

        /// <summary>Same as BeginPhoneProposal.</summary>
        public void ClaimProposal() => BeginPhoneProposal();

        /// <summary>Same as EndPhoneProposal: closes the claim and starts the cooldown.</summary>
        public void ReleaseProposal(string reason) => EndPhoneProposal(reason);

        /// <summary>Same as TryStartEvent.</summary>
        internal bool TryStartAssignment(GangAssignment assignment, out Priority result) => TryStartEvent(assignment, out result);

        /// <summary>Same as StartEvent: reinforcements of the gang near the position.</summary>
        public bool SpawnReinforcements(GangId gang, Vector3 position, int pedCount, GangLoadout loadout) => StartEvent(gang, position, pedCount, loadout);

        /// <summary>Same as StartDriveBy.</summary>
        public bool DispatchDriveBy(GangId gang, Vector3 position, bool pickup, bool quiet, GangLoadout loadout) => StartDriveBy(gang, position, pickup, quiet, loadout);

        /// <summary>Same as StartPhoneAssault.</summary>
        public bool DispatchAssault(GangId gang, Vector3 position, GangLoadout loadout) => StartPhoneAssault(gang, position, loadout);

        /// <summary>
        /// A drive-by vehicle model of the gang, or null when it has none. With checkOnly the
        /// first suitable model is returned instead of a random one.
        /// </summary>
        public string FindDriveByVehicle(GangProfile profile, bool checkOnly)
        {
            if (!checkOnly)
            {
                return PickDriveByVehicle(profile);
            }

            List<string> models = (profile?.DriveByPickupVehicles != null && profile.DriveByPickupVehicles.Count > 0) ? profile.DriveByPickupVehicles : profile?.Vehicles;
            return models?.Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => m.Trim()).FirstOrDefault(PredicateCache2.Instance.HasCodeAtLeastFour);
        }

        /// <summary>Sends the gang's assault on the holder of the spot.</summary>
        public bool LaunchAssault(GangId gang, string spotId, Vector3 location, GangLoadout loadout)
        {
            return SendAssaultProposal(gang, location, GetSpotOwner(spotId), loadout);
        }

        /// <summary>Sends the gang's drive-by on the holder of the spot.</summary>
        public bool LaunchDriveBy(GangId gang, string spotId, Vector3 location, GangLoadout loadout)
        {
            return SendDriveByProposal(gang, location, GetSpotOwner(spotId), loadout);
        }

        /// <summary>Sends the gang's conquest of the spot with the given crew size and vehicle.</summary>
        public bool LaunchConquest(GangId gang, string spotId, Vector3 location, int budget, string vehicleModel, GangLoadout loadout)
        {
            return SendConquestProposal(gang, location, GetSpotOwner(spotId), budget, vehicleModel, loadout);
        }

        /// <summary>Same as LaunchConquest; area is the spot id of the target.</summary>
        public bool TryBeginConquest(GangId gang, string area, Vector3 position, int budget, string vehicleModel, GangLoadout loadout)
        {
            return LaunchConquest(gang, area, position, budget, vehicleModel, loadout);
        }

        /// <summary>The current conquest target, as TryFindConquestTarget gives it.</summary>
        public bool TryGetConquestTarget(out ConquestTarget target)
        {
            return TryFindConquestTarget(out target, out ConquestFailure _, true);
        }

        /// <summary>
        /// The rival spot nearest the player that the player's gang could take, built from the
        /// conquest proposal. A proposal still open counts as Busy and a running proposal
        /// cooldown as OnCooldown; the proposal's own refusals map onto the other reasons.
        /// </summary>
        public bool TryFindConquestTarget(out ConquestTarget target, out ConquestFailure failure, bool requireMoney)
        {
            target = null;
            if (canSpawn)
            {
                failure = ConquestFailure.Busy;
                return false;
            }

            if (Game.GameTime < conquestTick)
            {
                failure = ConquestFailure.OnCooldown;
                return false;
            }

            if (!TryGetProposal(out ConquestProposal proposal, out ConquestProposalDetails details, requireMoney))
            {
                failure = ToFailure(details);
                return false;
            }

            failure = ConquestFailure.None;
            target = new ConquestTarget
            {
                SpotId = proposal.Tag,
                Area = proposal.Tag,
                SpotName = proposal.Title,
                Name = proposal.Title,
                OwnerName = proposal.Label,
                OwnerGang = proposal.Gang,
                Detail = proposal.Notes,
                Location = proposal.SpawnPosition,
                Position = proposal.SpawnPosition,
                DefenderCount = CountDefenders(proposal.Gang, proposal.SpawnPosition)
            };
            return true;
        }

        private static ConquestFailure ToFailure(ConquestProposalDetails details)
        {
            switch (details)
            {
                case ConquestProposalDetails.Approach:
                    return ConquestFailure.Busy;
                case ConquestProposalDetails.ApproachLocked:
                case ConquestProposalDetails.EngageLocked:
                    return ConquestFailure.NoTerritory;
                case ConquestProposalDetails.Engage:
                    return ConquestFailure.AlreadyOwned;
                default:
                    return ConquestFailure.None;
            }
        }

        private int CountDefenders(GangId gang, Vector3 position)
        {
            if (gang == GangId.None)
            {
                return 0;
            }

            return PedQuery.GetNearbyPeds(position, DefenderCountRadius).Count(p => IsValidPed(p) && PedQuery.GetPedGangId(config, p) == gang);
        }

        private GangId GetSpotOwner(string spotId)
        {
            return territory != null && !string.IsNullOrEmpty(spotId) ? territory.GetSpotOwner(spotId) : GangId.None;
        }

        /// <summary>
        /// Missions that can be listed and aborted: still running and with someone alive.
        /// </summary>
        private bool IsSituationValid(ConquestMission mission)
        {
            return mission != null && mission.Event != null && mission.CombatTask != Slot.Step8Alt && HasLivingMembers(mission);
        }

        private sealed partial class ConvoyVehicleMatcher
        {
            public Ped Driver;
        }

        /// <summary>
        /// Reused predicates and selectors over missions, peds, allies, convoy slots and spots.
        /// </summary>
        private sealed class PredicateCache2
        {
            public static readonly PredicateCache2 Instance = new PredicateCache2();
            public static Func<Ped, bool> CachedPedFilterE;
            public static Func<Ped, int> CachedPedHandleSelectorH;
            public static Func<ConquestMission, bool> CachedLiveEntryFilter;
            public static Func<ConquestMission, bool> CachedPersistentEntryFilter;
            public static Func<Ped, bool> CachedValidTargetFilter;

            internal bool IsPedAlive(Ped ped) => GangRegistry.IsPedAlive(ped);
            internal bool IsLivingHostilePed(Ped ped) => IsValidPed(ped);
            internal bool IsAliveUnstated(Ped ped) => GangRegistry.IsPedAlive(ped);
            internal bool IsAliveNotFlagged(Ped ped) => GangRegistry.IsPedAlive(ped);
            internal bool IsWanderingPed(Ped ped) => GangRegistry.IsPedAlive(ped);
            internal bool IsLivingNonPlayerQ(Ped ped) => IsValidPed(ped);
            internal bool IsNonPlayerPed(Ped ped) => ped != null && !ped.IsPlayer;
            internal bool IsValidTarget(Ped ped) => IsValidPed(ped);
            internal bool IsInCombat(Ped ped) => ped.IsInCombat || ped.IsInMeleeCombat || ped.IsShooting;
            internal bool IsFreeOnFoot(Ped ped) => !ped.IsInVehicle() && !ped.IsInCombat && !ped.IsInMeleeCombat;
            internal Ped GetMachinePed(PedStateMachine machine) => machine?.Ped;
            internal Ped GetMachinePedAlt(PedStateMachine machine) => machine?.Ped;
            internal Ped GetMachinePedB(PedStateMachine machine) => machine?.Ped;
            internal int GetPedHandleJ(Ped ped) => ped.Handle;
            internal int GetPedHandleO(Ped ped) => ped.Handle;
            internal int GetPedHandleP(Ped ped) => ped.Handle;
            internal int GetPedHandleQ(Ped ped) => ped.Handle;
            internal int GetPedHandleIndex(Ped ped) => ped.Handle;
            internal Ped FirstPedOfGroupC(IGrouping<int, Ped> group) => group.First();
            internal Ped FirstPedOfGroupF(IGrouping<int, Ped> group) => group.First();
            internal bool HasAllyPed(Ally ally) => ally?.Ped != null && ally.Ped.Exists();
            internal bool HasAllyPedC(Ally ally) => ally?.Ped != null && ally.Ped.Exists();
            internal bool HasLivingAllyPed(Ally ally) => ally?.Ped != null && ally.Ped.Exists() && !ally.Ped.IsDead;
            internal Ped GetAllyPed(Ally ally) => ally.Ped;
            internal Ped GetAllyPedB(Ally ally) => ally.Ped;
            internal Ped GetAllyPedC(Ally ally) => ally.Ped;

            /// <summary>
            /// A conquest still assembling or marching.
            /// </summary>
            internal bool IsLiveEntry(ConquestMission mission) => mission != null && (mission.AssembleSession != null || mission.MarchContext != null);

            /// <summary>
            /// An assembling conquest with a hug running or asked for.
            /// </summary>
            internal bool IsPersistentEntry(ConquestMission mission) => mission?.AssembleSession != null && (mission.AssembleSession.HugInProgress || mission.AssembleSession.PendingHugger != null);

            internal bool CountsTowardCap(ConquestMission mission) => mission?.Event != null && mission.Event.CountsTowardCap;
            internal string GetEntryName(ConquestMission mission) => mission.Event?.Name ?? string.Empty;
            internal string BuildGroupLabel(IGrouping<string, ConquestMission> group) => group.Count() > 1 ? group.Key + " x" + group.Count() : group.Key;

            /// <summary>
            /// The police event TrySpawnEvent creates; only one may be active.
            /// </summary>
            internal bool HasNamedOwner(ConquestMission mission) => mission?.Event != null && string.Equals(mission.Event.Name, StringTable.BTc(), StringComparison.OrdinalIgnoreCase);
            internal bool IsNamedEvent(EventDefinition definition) => definition != null && string.Equals(definition.Name, StringTable.BTc(), StringComparison.OrdinalIgnoreCase);
            internal bool IsNamedEventB(EventDefinition definition) => definition != null && string.Equals(definition.Name, StringTable.BTQ(), StringComparison.OrdinalIgnoreCase);
            /// <summary>
            /// The names of the events the ped trigger and the reinforcements look up are hidden strings
            /// whose text is missing data; blank placeholders stand in for them.
            /// </summary>
            private static readonly string PedEventName = "", ReinforcementEventName = "", ReinforcementFallbackEventName = "";

            internal bool IsNamedEventAlt(EventDefinition definition) => definition != null && string.Equals(definition.Name, PedEventName, StringComparison.OrdinalIgnoreCase);
            internal bool IsNamedEventC(EventDefinition definition) => definition != null && string.Equals(definition.Name, ReinforcementEventName, StringComparison.OrdinalIgnoreCase);
            internal bool IsNamedEventD(EventDefinition definition) => definition != null && string.Equals(definition.Name, ReinforcementEventName, StringComparison.OrdinalIgnoreCase);
            internal bool IsNamedEventE(EventDefinition definition) => definition != null && string.Equals(definition.Name, ReinforcementFallbackEventName, StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// A cancel condition that names its type.
            /// </summary>
            internal bool IsNamedCondition(ConditionDef condition) => !string.IsNullOrWhiteSpace(condition?.Type);

            /// <summary>Models with exactly four seats.</summary>
            internal bool HasCodeFour(string model) => GetVehicleSeats(model) == 4;

            /// <summary>Models with more than four seats.</summary>
            internal bool HasCodeFourAlt(string model) => GetVehicleSeats(model) > 4;

            /// <summary>Models with at least two seats.</summary>
            internal bool HasCodeTwo(string model) => IsVehicleSuitable(model, 2);

            /// <summary>Models with at least four seats.</summary>
            internal bool HasCodeAtLeastFour(string model) => IsVehicleSuitable(model, 4);

            internal IEnumerable<SpotZoneBinding> GetZonePositionsForSpot(GangSpot spot) =>
                (spot?.Positions ?? new List<GangZonePosition>()).Select(position => new SpotZoneBinding { Spot = spot, ZonePosition = position });
            internal bool IsSpotInScenario(SpotZoneBinding binding) => binding.ZonePosition.InScenario;

            internal bool HasSlotArrived(ConquestConvoyVehicleSlot slot) => slot != null && slot.HasArrived;

            /// <summary>
            /// Every living occupant of the slot sits in its vehicle.
            /// </summary>
            internal bool AllOccupantsPresent(ConquestConvoyVehicleSlot slot) =>
                slot?.Vehicle != null && slot.Vehicle.Exists() && slot.Occupants.All(o => o == null || !o.Exists() || o.IsDead || o.IsInVehicle(slot.Vehicle));
            internal Vehicle GetSlotVehicle(ConquestConvoyVehicleSlot slot) => slot?.Vehicle;
            internal bool IsExistingVehicle(Vehicle vehicle) => vehicle != null && vehicle.Exists();
            internal bool IsDrivenBySeatedDriver(ConquestConvoyVehicleSlot slot) =>
                slot?.Vehicle != null && slot.Vehicle.Exists() && slot.Driver != null && slot.Driver.Exists() && !slot.Driver.IsDead && slot.Driver.IsInVehicle(slot.Vehicle) && slot.Driver.SeatIndex == VehicleSeat.Driver;

            /// <summary>
            /// A vehicle found near the gathering, or one somebody already sits in.
            /// </summary>
            internal bool IsNearbyOrOccupied(ConquestConvoyVehicleSlot slot) =>
                slot.IsNearbyVehicle || slot.Occupants.Any(o => o != null && o.Exists() && !o.IsDead && o.IsInVehicle(slot.Vehicle));
            internal bool IsSeatedAtArrival(ConquestConvoyVehicleSlot slot) => slot.HasArrived && IsDrivenBySeatedDriver(slot);
            internal bool HasArrivedWithDriver(ConquestConvoyVehicleSlot slot) =>
                slot.HasArrived && slot.Vehicle != null && slot.Vehicle.Exists() && slot.Driver != null && slot.Driver.Exists() && !slot.Driver.IsDead;

            /// <summary>Handles whose entity no longer exists.</summary>
            internal bool IsNotNativeFlagged(int handle) => !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle);
            internal bool IsNotNativeFlaggedAlt(int handle) => !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle);
            internal bool IsNotNativeFlaggedB(int handle) => !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle);

            internal Ped[] FindPedsNear(Vector3 position, float radius) => PedQuery.GetNearbyPeds(position, radius);
            internal void LogMessage(string message) => DebugUtils.Log(GangRegistry.Instance?.config, message);
        }
    }
}
