/*
 * Answers yes-or-no questions about an interaction between two leaders, their allies and nearby
 * vehicles. Scene and config are read afresh through the two factory delegates on every call. Most
 * public checks return false when no context or interaction is available, so callers can poll them
 * at any time. Vehicle demand works in three steps: ResolveRelevantVehicles gathers emergency
 * vehicles, filtering scanned ones with IsVehicleRelevant, and TryAddRelevantVehicle drops
 * duplicates by handle; the seat total is then compared with the A-side headcount. The other
 * checks compare ally counts, the distance between leaders, seating and group type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractAI;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace ActionDispatch
{
    internal sealed class InteractionConditions
    {
        /// <summary>
        /// Invoked on each access rather than cached, so a replaced scene context is seen by the
        /// next check.
        /// </summary>
        private readonly Func<SceneContext> getContext;
        private readonly Func<Config> getConfig;

        /// <summary>
        /// Both factories are required; a null one throws here rather than at the first check.
        /// </summary>
        public InteractionConditions(Func<SceneContext> contextFactory, Func<Config> configFactory)
        {
            getContext = contextFactory ?? throw new ArgumentNullException(StringTable.ContextFactoryParameter());
            getConfig  = configFactory ?? throw new ArgumentNullException(StringTable.ConfigFactoryParameter());
        }

        /// <summary>
        /// Each call invokes the factory again; nothing is cached between or within checks.
        /// </summary>
        private SceneContext CurrentContext() => getContext();
        private Config CurrentConfig() => getConfig();
        /// <summary>
        /// Uses LeaderA as the anchor and falls back to LeaderB only when LeaderA is null or no
        /// longer exists; the arson search radius is 45 units.
        /// </summary>
        public bool CanArsonNearLeader()
        {
            if (CurrentContext()?.Interaction == null)
                return false;

            var leader = CurrentContext().Interaction.LeaderA;
            if (leader == null || !leader.Exists())
                leader = CurrentContext().Interaction.LeaderB;

            if (leader == null || !leader.Exists())
                return false;

            return VehicleArsonUtils.FindArsonTarget(leader.Position, 45.0f, CurrentConfig()) != null;
        }

        /// <summary>
        /// True when LeaderB sits in a driveable, intact vehicle, or when any driveable, intact
        /// vehicle within 15 units has a living driver.
        /// </summary>
        public bool LeaderBHasDriveableVehicle()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            var leaderB = CurrentContext().Interaction.LeaderB;

            if (leaderB != null && leaderB.Exists())
            {
                if (leaderB.IsInVehicle())
                {
                    var vehicle = leaderB.CurrentVehicle;
                    if (vehicle != null && vehicle.Exists() && vehicle.IsDriveable && !vehicle.IsDead)
                        return true;
                }

                foreach (var nearbyVehicle in PedQuery.GetNearbyVehicles(leaderB.Position, 15.0f))
                {
                    if (nearbyVehicle != null && nearbyVehicle.Exists() && nearbyVehicle.IsDriveable && !nearbyVehicle.IsDead &&
                        nearbyVehicle.Driver != null && nearbyVehicle.Driver.Exists() && nearbyVehicle.Driver.IsAlive)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// False when LeaderB is missing, so a missing leader counts as neither on foot nor in a
        /// vehicle.
        /// </summary>
        public bool IsLeaderBOnFoot()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            var leaderB = CurrentContext().Interaction.LeaderB;

            return leaderB != null && leaderB.Exists() && !leaderB.IsInVehicle();
        }

        public bool IsLeaderAInVehicle()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            var leaderA = CurrentContext().Interaction.LeaderA;
            if (leaderA == null || !leaderA.Exists())
                return false;

            return leaderA.IsInVehicle();
        }

        /// <summary>
        /// Strictly more than 20 units apart; between 10 and 20 units neither this check nor
        /// AreLeadersClose is true.
        /// </summary>
        public bool AreLeadersApart()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            var leaderA = CurrentContext().Interaction.LeaderA;
            var leaderB = CurrentContext().Interaction.LeaderB;

            if (leaderA == null || leaderB == null)
                return false;

            return leaderA.Position.DistanceTo(leaderB.Position) > 20.0f;
        }

        public bool AreLeadersClose()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            var leaderA = CurrentContext().Interaction.LeaderA;
            var leaderB = CurrentContext().Interaction.LeaderB;

            if (leaderA == null || leaderB == null)
                return false;

            return leaderA.Position.DistanceTo(leaderB.Position) <= 10.0f;
        }

        /// <summary>
        /// Passes the current interaction and a 35-unit radius to the gang-target query.
        /// </summary>
        public bool IsGangTargetNearby()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            return PedQuery.HasGangTargetNearby(CurrentConfig(), CurrentContext().Interaction, 35.0f);
        }

        /// <summary>
        /// Prefers the interaction's LeaderB and falls back to the actor registered under the
        /// LeaderB key when that reference is null or no longer exists.
        /// </summary>
        private Ped ResolveTargetPed()
        {
            var leaderB = CurrentContext()?.Interaction?.LeaderB;
            if (leaderB == null || !leaderB.Exists())
                leaderB = CurrentContext()?.GetActor(StringTable.LeaderBKey());

            return leaderB;
        }

        /// <summary>
        /// IsTargetDead and IsTargetAlive are both false when no target resolves, so they are not
        /// exact opposites.
        /// </summary>
        public bool IsTargetDead()
        {
            var target = ResolveTargetPed();
            return target != null && target.Exists() && target.IsDead;
        }

        public bool IsTargetAlive()
        {
            var target = ResolveTargetPed();
            return target != null && target.Exists() && !target.IsDead;
        }

        /// <summary>
        /// Only the front passenger and the two rear seats count; a driver returns false.
        /// </summary>
        public bool IsActorInSeat(string actorKey)
        {
            if (CurrentContext() == null)
                return false;

            var actor = CurrentContext().GetActor(actorKey);
            if (actor == null || !actor.Exists())
                return false;

            if (!actor.IsInVehicle())
                return false;

            var seat = actor.SeatIndex;

            return seat == VehicleSeat.Passenger ||
                   seat == VehicleSeat.LeftRear ||
                   seat == VehicleSeat.RightRear;
        }
        /// <summary>
        /// Each side counts its leader as one plus its living allies, whether or not the leader is
        /// alive. Example: two living A allies and one living B ally give 3 against 2, so
        /// LeaderAKey returns true and LeaderBKey false. Any other key returns false.
        /// </summary>
        public bool HasAllyAdvantage(string actorKey)
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            int countA =
                1 + CurrentContext().Interaction.AlliesA.Count(ally => ally.Ped != null && ally.Ped.Exists() && ally.Ped.IsAlive);
            int countB =
                1 + CurrentContext().Interaction.AlliesB.Count(ally => ally.Ped != null && ally.Ped.Exists() && ally.Ped.IsAlive);

            if (actorKey == StringTable.LeaderAKey())
                return countA > countB;

            if (actorKey == StringTable.LeaderBKey())
                return countB > countA;

            return false;
        }
        /// <summary>
        /// The counts include each leader, so with no living allies on either side they are 1 and 1
        /// and this returns true.
        /// </summary>
        public bool HaveEqualAllies()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            int countA =
                1 + CurrentContext().Interaction.AlliesA.Count(ally => ally.Ped != null && ally.Ped.Exists() && ally.Ped.IsAlive);
            int countB =
                1 + CurrentContext().Interaction.AlliesB.Count(ally => ally.Ped != null && ally.Ped.Exists() && ally.Ped.IsAlive);

            return countA == countB;
        }

        /// <summary>
        /// Unlike the other ally checks, this counts living allies without the leader, so an empty
        /// AlliesA list returns true.
        /// </summary>
        public bool HasNoAlliesA()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            return CurrentContext().Interaction.AlliesA.Count(
                ally => ally.Ped != null && ally.Ped.Exists() && ally.Ped.IsAlive) == 0;
        }

        /// <summary>
        /// Uses the same leader-plus-living-allies counts as HasAllyAdvantage.
        /// </summary>
        public bool HasFewerAlliesA()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            int countA =
                1 + CurrentContext().Interaction.AlliesA.Count(ally => ally.Ped != null && ally.Ped.Exists() && ally.Ped.IsAlive);
            int countB =
                1 + CurrentContext().Interaction.AlliesB.Count(ally => ally.Ped != null && ally.Ped.Exists() && ally.Ped.IsAlive);

            return countA < countB;
        }
        /// <summary>
        /// The headcount is LeaderA when alive, placed first, plus living A-side allies; with
        /// nobody on that side no vehicles are requested.
        /// </summary>
        public bool NeedsMoreVehicles()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            var interaction = CurrentContext().Interaction;

            var people = interaction.AlliesA
                .Where(ally => ally.Ped != null && ally.Ped.Exists() && ally.Ped.IsAlive)
                .Select(ally => ally.Ped)
                .ToList();

            if (interaction.LeaderA != null && interaction.LeaderA.Exists() && interaction.LeaderA.IsAlive)
                people.Insert(0, interaction.LeaderA);

            if (people.Count == 0)
                return false;

            var vehicles = ResolveRelevantVehicles(interaction);

            int vehicleCount = vehicles.Count;
            bool hasSuspectCapableVehicle = vehicles.Any(HasSuspectCapableBackSeat);
            // Each vehicle is taken as four seats, and one seat is needed beyond the headcount;
            // any leftover people need one extra vehicle per three. Example: five people and one
            // vehicle give 5 + 1 - 4 = 2 unseated, and Ceiling(2 / 3.0) = 1 extra vehicle. With
            // two vehicles the unseated count is -2 and none is needed.
            int unseated = people.Count + 1 - 4 * vehicleCount;
            int extraVehicles = unseated > 0 ? (int)Math.Ceiling(unseated / 3.0) : 0;

            DebugUtils.Log(CurrentConfig(), string.Format(StringTable.VehicleDemandLogFormat(),
                people.Count, vehicleCount, unseated, extraVehicles, hasSuspectCapableVehicle));

            // More vehicles are also requested when no gathered vehicle has a back seat free for a
            // suspect, even if the seat total suffices.
            return extraVehicles > 0 || !hasSuspectCapableVehicle;
        }

        /// <summary>
        /// Reads an integer from LeaderB through a native call and compares it with a fixed value;
        /// returns false when LeaderB is missing.
        /// </summary>
        public bool IsLeaderBStateMatched()
        {
            var leaderB = CurrentContext()?.Interaction?.LeaderB;
            if (leaderB == null || !leaderB.Exists())
                return false;

            var result = new OutputArgument();
            Function.Call((Hash)0xD7594EC620B9649C, leaderB.Handle, result);
            return result.GetResult<int>() == 31086;
        }

        private List<Vehicle> ResolveRelevantVehicles(Interaction interaction)
        {
            var vehicles = new List<Vehicle>();
            var seen = new HashSet<int>();
            // The nearby scan is centred on LeaderB, else LeaderA; when neither exists the
            // position stays at zero and the scan below is skipped.
            Vector3 primaryPosition =
                interaction.LeaderB != null && interaction.LeaderB.Exists() ? interaction.LeaderB.Position
                : interaction.LeaderA != null && interaction.LeaderA.Exists() ? interaction.LeaderA.Position
                : Vector3.Zero;

            // Directly known vehicles are added before the scan, so they keep their place in the
            // list even if the scan finds them again.
            if (interaction.LeaderA != null && interaction.LeaderA.Exists() && interaction.LeaderA.IsInVehicle())
                TryAddRelevantVehicle(interaction.LeaderA.CurrentVehicle, vehicles, seen);

            TryAddRelevantVehicle(interaction.TransportVehicle, vehicles, seen);
            TryAddRelevantVehicle(interaction.BackupPatrolVehicle, vehicles, seen);

            // An ally can contribute both its assigned vehicle and the one it currently sits in;
            // the seen set keeps a shared vehicle from counting twice.
            foreach (var ally in interaction.AlliesA)
            {
                if (ally?.Vehicle != null)
                    TryAddRelevantVehicle(ally.Vehicle, vehicles, seen);
                if (ally?.Ped != null && ally.Ped.Exists() && ally.Ped.IsInVehicle())
                    TryAddRelevantVehicle(ally.Ped.CurrentVehicle, vehicles, seen);
            }

            if (primaryPosition != Vector3.Zero)
            {
                foreach (var nearby in PedQuery.GetNearbyVehicles(primaryPosition, 45.0f))
                {
                    if (nearby == null || !nearby.Exists())
                        continue;
                    if (!IsVehicleRelevant(nearby, interaction, primaryPosition))
                        continue;
                    TryAddRelevantVehicle(nearby, vehicles, seen);
                }
            }

            return vehicles;
        }

        /// <summary>
        /// Candidates must be intact, driveable emergency vehicles. The interaction's transport or
        /// backup vehicle qualifies at once. Otherwise a living occupant who is LeaderA, an A-side
        /// ally or a ped with the patrol group type qualifies it. Failing those, the vehicle must
        /// be within 18 units of the anchor and moving at no more than 3.
        /// </summary>
        public bool IsVehicleRelevant(Vehicle veh, Interaction interaction, Vector3 anchor)
        {
            if (veh == null || !veh.Exists() || veh.IsDead || !veh.IsDriveable)
                return false;

            if (!VehicleClassifier.IsEmergencyVehicle(veh))
                return false;

            if (interaction.TransportVehicle != null && interaction.TransportVehicle.Exists() &&
                interaction.TransportVehicle.Handle == veh.Handle)
                return true;

            if (interaction.BackupPatrolVehicle != null && interaction.BackupPatrolVehicle.Exists() &&
                interaction.BackupPatrolVehicle.Handle == veh.Handle)
                return true;

            // Seat -1 is the driver in this library's seat numbering, so the loop covers the
            // driver and then each passenger index below PassengerCapacity.
            for (int seat = -1; seat < veh.PassengerCapacity; seat++)
            {
                var occupant = veh.GetPedOnSeat((VehicleSeat)seat);
                if (occupant == null || !occupant.Exists() || occupant.IsDead)
                    continue;

                bool isPlayerSide =
                    (interaction.LeaderA != null && interaction.LeaderA.Exists() && interaction.LeaderA.Handle == occupant.Handle) ||
                    interaction.AlliesA.Any(ally => ally.Ped != null && ally.Ped.Exists() && ally.Ped.Handle == occupant.Handle);
                if (isPlayerSide)
                    return true;

                var profile = PedQuery.GetGangProfile(CurrentConfig(), occupant);
                if (profile != null &&
                    string.Equals(profile.GroupType, StringTable.PatrolGroupType(), StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return anchor.DistanceTo(veh.Position) <= 18.0f && veh.Speed <= 3.0f;
        }

        /// <summary>
        /// Asks the transport seat registry whether the vehicle has a seat for a suspect, passing 0
        /// as its second argument.
        /// </summary>
        private static bool HasSuspectCapableBackSeat(Vehicle vehicle)
        {
            return InteractV.Runtime.Arrest.TransportSeatRegistry.HasSeatForSuspect(vehicle, 0);
        }
        /// <summary>
        /// Looks within 50 units of LeaderA for an intact, driveable vehicle moving at no more than
        /// 5 with a free rear seat. Unlike the vehicle-demand checks, emergency-class vehicles are
        /// skipped here.
        /// </summary>
        public bool HasFreeVehicleNearLeader()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            var leaderA = CurrentContext().Interaction.LeaderA;
            if (leaderA == null || !leaderA.Exists())
                return false;

            var nearbyVehicles = PedQuery.GetNearbyVehicles(leaderA.Position, 50.0f);

            foreach (var vehicle in nearbyVehicles)
            {
                if (vehicle == null || !vehicle.Exists() || vehicle.IsDead)
                    continue;
                if (!vehicle.IsDriveable)
                    continue;
                if (vehicle.ClassType == VehicleClass.Emergency)
                    continue;
                if (vehicle.Speed > 5.0f)
                    continue;

                if (vehicle.IsSeatFree(VehicleSeat.LeftRear) || vehicle.IsSeatFree(VehicleSeat.RightRear))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The group type is compared ignoring case; a LeaderB without a gang profile never
        /// matches.
        /// </summary>
        public bool IsLeaderBInGroup(string groupType)
        {
            var leaderB = CurrentContext()?.Interaction?.LeaderB;
            if (leaderB == null || !leaderB.Exists())
                return false;

            var profile = PedQuery.GetGangProfile(CurrentConfig(), leaderB);

            return profile != null && string.Equals(profile.GroupType, groupType, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike LeaderBHasDriveableVehicle, this does not check whether the vehicle is dead and
        /// ignores nearby vehicles.
        /// </summary>
        public bool IsLeaderBInDriveableVehicle()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            var leaderB = CurrentContext().Interaction.LeaderB;
            if (leaderB == null || !leaderB.Exists())
                return false;

            if (!leaderB.IsInVehicle())
                return false;

            var vehicle = leaderB.CurrentVehicle;
            return vehicle != null && vehicle.Exists() && vehicle.IsDriveable;
        }
        /// <summary>
        /// Repeats the validity and emergency-class checks, so vehicles added directly, such as the
        /// transport or LeaderA's car, are filtered like scanned ones. HashSet.Add returns false
        /// for a handle already seen, which drops duplicates.
        /// </summary>
        private static void TryAddRelevantVehicle(
            Vehicle veh,
            List<Vehicle> vehicles,
            HashSet<int> seen)
        {
            if (veh == null || !veh.Exists() || veh.IsDead || !veh.IsDriveable)
                return;

            if (!VehicleClassifier.IsEmergencyVehicle(veh))
                return;

            if (!seen.Add(veh.Handle))
                return;

            vehicles.Add(veh);
        }
    }
}
