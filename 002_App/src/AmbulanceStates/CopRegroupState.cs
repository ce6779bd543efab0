/*
 * Gets a police ped back into a seat of a nearby emergency vehicle. Reservations is static and
 * shared by all instances; keyed by vehicle handle and seat, it keeps two officers from claiming
 * the same seat, and entries expire when their owner is gone or after 25 s. From Idle, Process
 * moves to Boarding if a seat can be reserved, otherwise to Approach. Approach walks toward a
 * point near other officers and retries the reservation on every tick. Boarding tasks the ped into
 * the seat and returns to Idle when the vehicle is lost, the seat is taken, or 20 s pass; sitting
 * in any vehicle ends the state and frees the seat.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace AmbulanceStates
{
    [StateAction("COP_REGROUP_PICKUP"), EditorInfo("Cop Regroup / Pickup", "Police")]
    internal class CopRegroupState : StateBase
    {
        private readonly Config config;
        /// <summary>
        /// Radius, defaulting to 90, within which vehicles are searched for free seats.
        /// </summary>
        private readonly float searchRadius;
        /// <summary>
        /// Shared across instances. failedSeats, by contrast, belongs to each instance.
        /// </summary>
        private static readonly Dictionary<string, CopRegroupState.SeatReservation> Reservations = new Dictionary<string, CopRegroupState.SeatReservation>();
        private const int RetaskIntervalMs = 2000;
        private const float ArrivalDistance = 3f;
        private const int BoardingTimeoutMs = 20000;
        private const int ReservationLifetimeMs = 25000;
        private RegroupPhase phase = RegroupPhase.Idle;
        private Vehicle vehicle;
        private VehicleSeat seat = VehicleSeat.None;
        /// <summary>
        /// Computed once per instance; hasRegroupPoint is never cleared, so later Approach passes
        /// reuse the same point.
        /// </summary>
        private Vector3 regroupPoint;
        private bool hasRegroupPoint;
        /// <summary>
        /// 0 makes the next approach or boarding task go out on the first eligible tick.
        /// </summary>
        private int nextTaskTime;
        private int boardingStartTime;
        /// <summary>
        /// Keys of seats this instance timed out boarding. TryReserveSeat skips them for the rest
        /// of the instance's life.
        /// </summary>
        private readonly HashSet<string> failedSeats = new HashSet<string>();

        /// <summary>
        /// Set on the first Idle pass that finds no seat, so the search log is written once per
        /// search. Cleared when a seat is reserved.
        /// </summary>
        public bool PromptShown { get; private set; }

        public override string DisplayName
        {
            get
            {
                return StringTable.bWH();
            }
        }

        public override Color DebugColor
        {
            get
            {
                return Color.SteelBlue;
            }
        }

        public CopRegroupState(Ped ped, int duration, Config config, float searchRadius = 90f) : base(ped, duration)
        {
            this.config = config;
            this.searchRadius = searchRadius;
        }

        public override void OnEnter()
        {
            base.Status = StringTable.bWh();
        }

        public override void Process()
        {
            // A dead or missing cop ends the state without releasing here; OnExit releases, and
            // pruning also drops entries whose owner is dead or missing.
            if (base.Ped == null || !base.Ped.Exists() || base.Ped.IsDead)
            {
                this.IsDone = true;
                return;
            }
            // Any vehicle counts, not only the reserved one, and the reservation is freed for
            // others.
            if (base.Ped.IsInVehicle())
            {
                this.ReleaseReservation();
                this.IsDone = true;
                return;
            }
            switch (this.phase)
            {
                case RegroupPhase.Idle:
                    this.ProcessIdle();
                    return;
                case RegroupPhase.Approach:
                    this.ProcessApproach();
                    return;
                case RegroupPhase.Boarding:
                    this.ProcessBoarding();
                    return;
                default:
                    return;
            }
        }

        private void ProcessIdle()
        {
            // Stale entries are pruned only in Idle, before a fresh search.
            PruneReservations();
            if (this.TryReserveSeat())
            {
                this.phase = RegroupPhase.Boarding;
                this.boardingStartTime = Game.GameTime;
                this.nextTaskTime = 0;
                this.PromptShown = false;
                DebugUtils.Log(this.config, string.Format(StringTable.bWI(), base.Ped.Handle, this.vehicle.Handle, this.seat));
                return;
            }
            if (!this.PromptShown)
            {
                this.PromptShown = true;
                DebugUtils.Log(this.config, string.Format(StringTable.bWi(), base.Ped.Handle, this.searchRadius));
            }
            // Idle always lasts a single tick; without a seat it hands over to Approach.
            this.phase = RegroupPhase.Approach;
        }

        private void ProcessApproach()
        {
            if (this.TryReserveSeat())
            {
                this.phase = RegroupPhase.Boarding;
                this.boardingStartTime = Game.GameTime;
                this.nextTaskTime = 0;
                this.PromptShown = false;
                return;
            }
            if (!this.hasRegroupPoint)
            {
                this.regroupPoint = this.FindRegroupPoint();
                this.hasRegroupPoint = true;
            }
            float distance = base.Ped.Position.DistanceTo(this.regroupPoint);
            // Within 3 m the ped waits without new tasks, while the seat search above still runs
            // on every tick.
            if (distance <= ArrivalDistance)
            {
                base.Status = StringTable.bWJ();
                return;
            }
            // The go-to is re-issued every 2000 ms with speed 1.2 and stop distance 1.
            if (Game.GameTime >= this.nextTaskTime)
            {
                this.nextTaskTime = Game.GameTime + RetaskIntervalMs;
                Function.Call(Hash.TASK_GO_TO_COORD_ANY_MEANS, new InputArgument[]
                {
                    base.Ped.Handle,
                    this.regroupPoint.X,
                    this.regroupPoint.Y,
                    this.regroupPoint.Z,
                    1.2f,
                    -1,
                    1f,
                    true,
                    0f
                });
            }
            base.Status = string.Format(StringTable.bWj(), distance);
        }

        private void ProcessBoarding()
        {
            // A lost or undriveable vehicle frees the seat and restarts the search without marking
            // the seat failed.
            if (this.vehicle == null || !this.vehicle.Exists() || !this.vehicle.IsDriveable)
            {
                this.ReleaseReservation();
                this.phase = RegroupPhase.Idle;
                return;
            }
            if (base.Ped.IsInVehicle(this.vehicle))
            {
                this.ReleaseReservation();
                base.Status = StringTable.bWK();
                this.IsDone = true;
                return;
            }
            Ped pedOnSeat = this.vehicle.GetPedOnSeat(this.seat);
            // Another ped on the seat frees the reservation; the seat is not marked failed, so it
            // may be chosen again later.
            if (pedOnSeat != null && pedOnSeat.Exists() && pedOnSeat.Handle != base.Ped.Handle)
            {
                DebugUtils.Log(this.config, string.Format(StringTable.bWk(), base.Ped.Handle, this.seat, this.vehicle.Handle));
                this.ReleaseReservation();
                this.phase = RegroupPhase.Idle;
                return;
            }
            // After 20 s of boarding, the seat is added to failedSeats so this instance won't pick
            // it again.
            if (Game.GameTime - this.boardingStartTime > BoardingTimeoutMs)
            {
                DebugUtils.Log(this.config, string.Format(StringTable.bWL(), base.Ped.Handle, this.vehicle.Handle));
                this.failedSeats.Add(CopRegroupState.ReservationKey(this.vehicle.Handle, this.seat));
                this.ReleaseReservation();
                this.phase = RegroupPhase.Idle;
                return;
            }
            if (Game.GameTime >= this.nextTaskTime)
            {
                this.nextTaskTime = Game.GameTime + RetaskIntervalMs;
                // The vehicle is unlocked on every retask before the enter task, which gets the
                // seat as its integer index and speed 2.
                this.vehicle.LockStatus = VehicleLockStatus.Unlocked;
                Function.Call(Hash.TASK_ENTER_VEHICLE, new InputArgument[]
                {
                    base.Ped.Handle,
                    this.vehicle.Handle,
                    -1,
                    (int)this.seat,
                    2f,
                    1,
                    0
                });
            }
            base.Status = string.Format(StringTable.bWl(), this.seat, base.Ped.Position.DistanceTo(this.vehicle.Position));
        }

        /// <summary>
        /// Keeps the current seat while its vehicle exists. Otherwise it scans driveable emergency
        /// vehicles nearest first and seats in CandidateSeats order, taking the first free seat
        /// that no one has reserved and this instance hasn't failed. Rear seats also need
        /// TransportSeatRegistry.FreeRearSeats to be non-zero. For example, if the nearest car has
        /// its driver seat taken and its passenger seat free and unreserved, the passenger seat is
        /// chosen.
        /// </summary>
        private bool TryReserveSeat()
        {
            if (this.vehicle != null && this.vehicle.Exists() && this.seat != VehicleSeat.None)
            {
                return true;
            }
            IEnumerable<Vehicle> candidates = World.GetNearbyVehicles(base.Ped.Position, this.searchRadius, new Model[0])
                .Where(o => o != null && o.Exists() && !o.IsDead && o.IsDriveable)
                .Where(o => IsEligibleVehicle(o))
                .OrderBy(o => this.DistanceTo(o));
            foreach (Vehicle candidate in candidates)
            {
                foreach (VehicleSeat candidateSeat in CandidateSeats())
                {
                    if (candidate.IsSeatFree(candidateSeat))
                    {
                        string key = CopRegroupState.ReservationKey(candidate.Handle, candidateSeat);
                        if (!CopRegroupState.Reservations.ContainsKey(key) && !this.failedSeats.Contains(key) && (candidateSeat != VehicleSeat.LeftRear && candidateSeat != VehicleSeat.RightRear || InteractV.Runtime.Arrest.TransportSeatRegistry.FreeRearSeats(candidate) != 0))
                        {
                            CopRegroupState.Reservations[key] = new CopRegroupState.SeatReservation
                            {
                                PedHandle = base.Ped.Handle,
                                ReservedAt = Game.GameTime
                            };
                            this.vehicle = candidate;
                            this.seat = candidateSeat;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Order of preference: driver, front passenger, then the two rear seats.
        /// </summary>
        private static IEnumerable<VehicleSeat> CandidateSeats()
        {
            yield return VehicleSeat.Driver;
            yield return VehicleSeat.Passenger;
            yield return VehicleSeat.LeftRear;
            yield return VehicleSeat.RightRear;
            yield break;
        }

        /// <summary>
        /// Averages the positions of live, non-player, on-foot peds within 40 m whose GET_PED_TYPE
        /// is 6; the cop itself counts if it matches. Two such peds at (0,0,0) and (10,0,0) give
        /// (5,0,0), which is then snapped to the next sidewalk position if one is found.
        /// </summary>
        private Vector3 FindRegroupPoint()
        {
            List<Ped> officers = (from candidate in World.GetNearbyPeds(base.Ped.Position, 40f, new Model[0])
                              where candidate != null && candidate.Exists() && !candidate.IsDead && !candidate.IsPlayer && !candidate.IsInVehicle()
                              where Function.Call<int>(Hash.GET_PED_TYPE, new InputArgument[]
                              {
                                  candidate.Handle
                              }) == 6
                              select candidate).ToList<Ped>();
            // With no matching peds, the cop's own position is used, which is already within
            // ArrivalDistance, so Approach just waits.
            if (officers.Count == 0)
            {
                return base.Ped.Position;
            }
            Vector3 centroid = (officers.Aggregate(Vector3.Zero, (Vector3 sum, Ped officer) => sum + officer.Position) / (float)officers.Count);
            Vector3 nextPositionOnSidewalk = World.GetNextPositionOnSidewalk(centroid);
            // A Vector3.Zero result is treated as no sidewalk found, and the raw centroid is kept.
            if (!(nextPositionOnSidewalk == Vector3.Zero))
            {
                return nextPositionOnSidewalk;
            }
            return centroid;
        }

        private static bool IsEligibleVehicle(Vehicle vehicle)
        {
            return VehicleClassifier.IsEmergencyVehicle(vehicle);
        }

        /// <summary>
        /// Combines the vehicle handle and the seat's integer value with a separator, giving one
        /// key per seat of each vehicle.
        /// </summary>
        private static string ReservationKey(int vehicleHandle, VehicleSeat seat)
        {
            return vehicleHandle.ToString() + StringTable.FA() + ((int)seat).ToString();
        }

        /// <summary>
        /// Clears the fields even when no entry was held, so the next TryReserveSeat searches
        /// afresh.
        /// </summary>
        private void ReleaseReservation()
        {
            if (this.vehicle != null && this.seat != VehicleSeat.None)
            {
                CopRegroupState.Reservations.Remove(CopRegroupState.ReservationKey(this.vehicle.Handle, this.seat));
            }
            this.vehicle = null;
            this.seat = VehicleSeat.None;
        }

        /// <summary>
        /// The stale keys are copied to a list first, because removing from a Dictionary while
        /// enumerating it throws.
        /// </summary>
        private static void PruneReservations()
        {
            int now = Game.GameTime;
            foreach (string item in (from entry in CopRegroupState.Reservations
                                     where IsStale(entry.Value, now)
                                     select entry.Key).ToList<string>())
            {
                CopRegroupState.Reservations.Remove(item);
            }
        }

        /// <summary>
        /// Stale if the owner is gone, dead, or reserved more than 25 s ago. Because
        /// BoardingTimeoutMs (20 s) is below this lifetime, an owner still boarding normally keeps
        /// its entry.
        /// </summary>
        private static bool IsStale(SeatReservation reservation, int now)
        {
            Ped owner = (Ped)Entity.FromHandle(reservation.PedHandle);
            if (owner == null || !owner.Exists() || owner.IsDead)
            {
                return true;
            }
            return now - reservation.ReservedAt > ReservationLifetimeMs;
        }

        /// <summary>
        /// Frees any held seat however the state ends.
        /// </summary>
        public override void OnExit()
        {
            this.ReleaseReservation();
        }

        /// <summary>
        /// Used as the sort key, so nearer vehicles are tried first.
        /// </summary>
        private float DistanceTo(Vehicle candidate)
        {
            return candidate.Position.DistanceTo(base.Ped.Position);
        }

        private enum RegroupPhase
        {
            Idle,
            Approach,
            Boarding,
            Reposition
        }

        /// <summary>
        /// Holds the owner's ped handle and the GameTime of the reservation, which IsStale checks.
        /// </summary>
        private class SeatReservation
        {
            public int PedHandle;
            public int ReservedAt;
        }
    }
}
