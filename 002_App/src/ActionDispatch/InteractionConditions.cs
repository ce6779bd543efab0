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
        private readonly Func<SceneContext> getContext;
        private readonly Func<Config> getConfig;

        public InteractionConditions(Func<SceneContext> contextFactory, Func<Config> configFactory)
        {
            getContext = contextFactory ?? throw new ArgumentNullException(StringTable.ContextFactoryParameter());
            getConfig  = configFactory ?? throw new ArgumentNullException(StringTable.ConfigFactoryParameter());
        }

        private SceneContext CurrentContext() => getContext();
        private Config CurrentConfig() => getConfig();
        public bool CanArsonNearLeader()
        {
            if (CurrentContext()?.Interaction == null)
                return false;

            // Arson is checked around leader A, or around leader B when A is missing, within 45
            // units.
            var jp = CurrentContext().Interaction.LeaderA;
            if (jp == null || !jp.Exists())
                jp = CurrentContext().Interaction.LeaderB;

            if (jp == null || !jp.Exists())
                return false;

            return VehicleArsonUtils.FindArsonTarget(jp.Position, 45.0f, CurrentConfig()) != null;
        }

        public bool LeaderBHasDriveableVehicle()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            var kb = CurrentContext().Interaction.LeaderB;

            if (kb != null && kb.Exists())
            {
                if (kb.IsInVehicle())
                {
                    var ny = kb.CurrentVehicle;
                    if (ny != null && ny.Exists() && ny.IsDriveable && !ny.IsDead)
                        return true;
                }

                // With no usable own vehicle, leader B still counts as having one if a driveable
                // vehicle with a living driver is within 15 units.
                foreach (var nz in PedQuery.GetNearbyVehicles(kb.Position, 15.0f))
                {
                    if (nz != null && nz.Exists() && nz.IsDriveable && !nz.IsDead &&
                        nz.Driver != null && nz.Driver.Exists() && nz.Driver.IsAlive)
                        return true;
                }
            }

            return false;
        }

        public bool IsLeaderBOnFoot()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            var kc = CurrentContext().Interaction.LeaderB;

            return kc != null && kc.Exists() && !kc.IsInVehicle();
        }

        public bool IsLeaderAInVehicle()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            var ld = CurrentContext().Interaction.LeaderA;
            if (ld == null || !ld.Exists())
                return false;

            return ld.IsInVehicle();
        }

        public bool AreLeadersApart()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            var ld = CurrentContext().Interaction.LeaderA;
            var le = CurrentContext().Interaction.LeaderB;

            // Leaders that no longer exist are not rejected here, only null ones.
            if (ld == null || le == null)
                return false;

            // Distances between 10 and 20 units count as neither apart nor close.
            return ld.Position.DistanceTo(le.Position) > 20.0f;
        }

        public bool AreLeadersClose()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            var ld = CurrentContext().Interaction.LeaderA;
            var le = CurrentContext().Interaction.LeaderB;

            if (ld == null || le == null)
                return false;

            return ld.Position.DistanceTo(le.Position) <= 10.0f;
        }

        public bool IsGangTargetNearby()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            return PedQuery.HasGangTargetNearby(CurrentConfig(), CurrentContext().Interaction, 35.0f);
        }

        private Ped ResolveTargetPed()
        {
            // The interaction's leader B is preferred; the actor registered under the leader B key
            // is the fallback.
            var lg = CurrentContext()?.Interaction?.LeaderB;
            if (lg == null || !lg.Exists())
                lg = CurrentContext()?.GetActor(StringTable.LeaderBKey());

            return lg;
        }

        public bool IsTargetDead()
        {
            var lh = ResolveTargetPed();
            // A missing target is neither dead nor alive, so both checks can be false at once.
            return lh != null && lh.Exists() && lh.IsDead;
        }

        public bool IsTargetAlive()
        {
            var lh = ResolveTargetPed();
            return lh != null && lh.Exists() && !lh.IsDead;
        }

        public bool IsActorInSeat(string lj)
        {
            if (CurrentContext() == null)
                return false;

            var lk = CurrentContext().GetActor(lj);
            if (lk == null || !lk.Exists())
                return false;

            if (!lk.IsInVehicle())
                return false;

            var ll = lk.SeatIndex;

            // Only the front passenger and the two rear seats count; the driver's seat and any
            // extra seats do not.
            return ll == VehicleSeat.Passenger ||
                   ll == VehicleSeat.LeftRear ||
                   ll == VehicleSeat.RightRear;
        }
        public bool HasAllyAdvantage(string lj)
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            // Each side's strength is its leader plus its living allies, so the leader counts even
            // when dead or absent.
            int lp =
                1 + CurrentContext().Interaction.AlliesA.Count(lm => lm.Ped != null && lm.Ped.Exists() && lm.Ped.IsAlive);
            int lq =
                1 + CurrentContext().Interaction.AlliesB.Count(lm => lm.Ped != null && lm.Ped.Exists() && lm.Ped.IsAlive);

            // Only the two leader keys are recognised; any other key returns false.
            if (lj == StringTable.LeaderAKey())
                return lp > lq;

            if (lj == StringTable.LeaderBKey())
                return lq > lp;

            return false;
        }
        public bool HaveEqualAllies()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            int lp =
                1 + CurrentContext().Interaction.AlliesA.Count(lm => lm.Ped != null && lm.Ped.Exists() && lm.Ped.IsAlive);
            int lq =
                1 + CurrentContext().Interaction.AlliesB.Count(lm => lm.Ped != null && lm.Ped.Exists() && lm.Ped.IsAlive);

            return lp == lq;
        }

        public bool HasNoAlliesA()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            // Unlike the strength counts, this tests the allies alone, without the leader.
            return CurrentContext().Interaction.AlliesA.Count(
                lm => lm.Ped != null && lm.Ped.Exists() && lm.Ped.IsAlive) == 0;
        }

        public bool HasFewerAlliesA()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            int lp =
                1 + CurrentContext().Interaction.AlliesA.Count(lm => lm.Ped != null && lm.Ped.Exists() && lm.Ped.IsAlive);
            int lq =
                1 + CurrentContext().Interaction.AlliesB.Count(lm => lm.Ped != null && lm.Ped.Exists() && lm.Ped.IsAlive);

            return lp < lq;
        }
        public bool NeedsMoreVehicles()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            var lr = CurrentContext().Interaction;

            var ls = lr.AlliesA
                .Where(lm => lm.Ped != null && lm.Ped.Exists() && lm.Ped.IsAlive)
                .Select(lm => lm.Ped)
                .ToList();

            // Leader A is counted at the front of the list only while alive, alongside the living
            // A allies.
            if (lr.LeaderA != null && lr.LeaderA.Exists() && lr.LeaderA.IsAlive)
                ls.Insert(0, lr.LeaderA);

            // With no living leader A and no living allies A there is nobody to seat, so no
            // vehicles are requested.
            if (ls.Count == 0)
                return false;

            var vehicles = ResolveRelevantVehicles(lr);

            int lt = vehicles.Count;
            bool hasSuspectCapableVehicle = vehicles.Any(HasSuspectCapableBackSeat);
            // Demand counts the relevant side plus one extra seat, at four seats per vehicle; e.g.
            // 6 people and 1 vehicle give 6 + 1 - 4 = 3 unseated.
            int lu = ls.Count + 1 - 4 * lt;
            // Unseated people are spread three to a new vehicle and rounded up, so 3 unseated
            // gives 1 and 4 gives 2; zero or negative demand means no extra vehicles.
            int lv = lu > 0 ? (int)Math.Ceiling(lu / 3.0) : 0;

            DebugUtils.Log(CurrentConfig(), string.Format(StringTable.VehicleDemandLogFormat(),
                ls.Count, lt, lu, lv, hasSuspectCapableVehicle));

            // More vehicles are wanted even when seats suffice if no vehicle in the list has a
            // back seat that can take a suspect.
            return lv > 0 || !hasSuspectCapableVehicle;
        }

        public bool IsLeaderBStateMatched()
        {
            var lw = CurrentContext()?.Interaction?.LeaderB;
            if (lw == null || !lw.Exists())
                return false;

            var lx = new OutputArgument();
            // The native call fills the output argument for leader B's handle; the result is
            // compared with a fixed value.
            Function.Call((Hash)0xD7594EC620B9649C, lw.Handle, lx);
            // Only an exact match counts; any other result, or a missing leader B, gives false.
            return lx.GetResult<int>() == 31086;
        }

        /// <summary>
        /// Builds a list of emergency vehicles with no duplicates: leader A's current vehicle, the
        /// transport and backup patrol vehicles, the A allies' own and current vehicles, then
        /// qualifying vehicles near the anchor.
        /// </summary>
        private List<Vehicle> ResolveRelevantVehicles(Interaction ley)
        {
            var vehicles = new List<Vehicle>();
            var seen = new HashSet<int>();
            // The anchor is leader B's position, falling back to leader A's; with neither present
            // it stays at the zero vector and the nearby scan is skipped.
            Vector3 primaryPosition =
                ley.LeaderB != null && ley.LeaderB.Exists() ? ley.LeaderB.Position
                : ley.LeaderA != null && ley.LeaderA.Exists() ? ley.LeaderA.Position
                : Vector3.Zero;

            if (ley.LeaderA != null && ley.LeaderA.Exists() && ley.LeaderA.IsInVehicle())
                TryAddRelevantVehicle(ley.LeaderA.CurrentVehicle, vehicles, seen);

            TryAddRelevantVehicle(ley.TransportVehicle, vehicles, seen);
            TryAddRelevantVehicle(ley.BackupPatrolVehicle, vehicles, seen);

            foreach (var ally in ley.AlliesA)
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
                    if (!IsVehicleRelevant(nearby, ley, primaryPosition))
                        continue;
                    TryAddRelevantVehicle(nearby, vehicles, seen);
                }
            }

            return vehicles;
        }

        /// <summary>
        /// A vehicle must be live, driveable and an emergency vehicle; after that, the
        /// interaction's own vehicles always qualify.
        /// </summary>
        public bool IsVehicleRelevant(Vehicle veh, Interaction ley, Vector3 anchor)
        {
            if (veh == null || !veh.Exists() || veh.IsDead || !veh.IsDriveable)
                return false;

            if (!VehicleClassifier.IsEmergencyVehicle(veh))
                return false;

            if (ley.TransportVehicle != null && ley.TransportVehicle.Exists() &&
                ley.TransportVehicle.Handle == veh.Handle)
                return true;

            if (ley.BackupPatrolVehicle != null && ley.BackupPatrolVehicle.Exists() &&
                ley.BackupPatrolVehicle.Handle == veh.Handle)
                return true;

            // Seat -1 is the driver's seat, so the loop covers the driver and every passenger
            // seat.
            for (int seat = -1; seat < veh.PassengerCapacity; seat++)
            {
                var occupant = veh.GetPedOnSeat((VehicleSeat)seat);
                if (occupant == null || !occupant.Exists() || occupant.IsDead)
                    continue;

                bool isPlayerSide =
                    (ley.LeaderA != null && ley.LeaderA.Exists() && ley.LeaderA.Handle == occupant.Handle) ||
                    ley.AlliesA.Any(ally => ally.Ped != null && ally.Ped.Exists() && ally.Ped.Handle == occupant.Handle);
                // A vehicle holding leader A or any living A ally belongs to that side.
                if (isPlayerSide)
                    return true;

                var profile = PedQuery.GetGangProfile(CurrentConfig(), occupant);
                if (profile != null &&
                    string.Equals(profile.GroupType, StringTable.PatrolGroupType(), StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            // With no claimed occupant, an emergency vehicle counts only when parked near the
            // anchor: within 18 units and moving at 3 or less.
            return anchor.DistanceTo(veh.Position) <= 18.0f && veh.Speed <= 3.0f;
        }

        private static bool HasSuspectCapableBackSeat(Vehicle vehicle)
        {
            // Seat index 0 is passed on to the transport seat registry as it stands.
            return InteractV.Runtime.Arrest.TransportSeatRegistry.HasSeatForSuspect(vehicle, 0);
        }
        public bool HasFreeVehicleNearLeader()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            var ld = CurrentContext().Interaction.LeaderA;
            if (ld == null || !ld.Exists())
                return false;

            var nb = PedQuery.GetNearbyVehicles(ld.Position, 50.0f);

            foreach (var nz in nb)
            {
                if (nz == null || !nz.Exists() || nz.IsDead)
                    continue;
                if (!nz.IsDriveable)
                    continue;
                // Emergency vehicles are excluded here, so this looks for ordinary stopped
                // vehicles within 50 units with a free rear seat.
                if (nz.ClassType == VehicleClass.Emergency)
                    continue;
                // Vehicles moving faster than 5 are skipped as not free to use.
                if (nz.Speed > 5.0f)
                    continue;

                if (nz.IsSeatFree(VehicleSeat.LeftRear) || nz.IsSeatFree(VehicleSeat.RightRear))
                    return true;
            }

            return false;
        }

        public bool IsLeaderBInGroup(string nc)
        {
            var kb = CurrentContext()?.Interaction?.LeaderB;
            if (kb == null || !kb.Exists())
                return false;

            var nd = PedQuery.GetGangProfile(CurrentConfig(), kb);

            // The group name is matched without regard to case.
            return nd != null && string.Equals(nd.GroupType, nc, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsLeaderBInDriveableVehicle()
        {
            if (CurrentContext() == null || CurrentContext().Interaction == null)
                return false;

            var kc = CurrentContext().Interaction.LeaderB;
            if (kc == null || !kc.Exists())
                return false;

            if (!kc.IsInVehicle())
                return false;

            var ny = kc.CurrentVehicle;
            return ny != null && ny.Exists() && ny.IsDriveable;
        }
        private static void TryAddRelevantVehicle(
            Vehicle veh,
            List<Vehicle> vehicles,
            HashSet<int> seen)
        {
            if (veh == null || !veh.Exists() || veh.IsDead || !veh.IsDriveable)
                return;

            if (!VehicleClassifier.IsEmergencyVehicle(veh))
                return;

            // The handle set keeps a vehicle reached by several routes from being counted twice in
            // the demand sum.
            if (!seen.Add(veh.Handle))
                return;

            vehicles.Add(veh);
        }
    }
}
