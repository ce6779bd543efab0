/*
 * Runs an AI operation in which crews in pursuit vehicles close on a target vehicle, get out, take
 * it over with one crew member, and drive it away while the other vehicles escort it, optionally
 * ending in an arrest of the cuffed player. Process runs once per tick and dispatches on a phase
 * field that moves from Approach to Pursue, Exit and Ramming, with Surrender entered from Ramming
 * only when opponents were supplied and the player is cuffed. The class creates the child states
 * (VehicleApproachState, CarJackState, SeatEntry, CombatTask, ArrestState4), steps them with
 * Process and disposes of them with ExitState. Timers compared against Game.GameTime throttle how
 * often driving, exit and seating orders are re-issued. Finish and OnExit share one cleanup
 * sequence covering combat tasks, the arrest, the suspect reservation, the blip and the seat
 * trackers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using App.Hostage;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Interactions;
using Localization;
using Support;
using PursuitTarget = Support.VehicleOccupancy;

namespace Interactions2
{
    /// <summary>
    /// Crew handles come from crewPeds, which is captured once in the constructor. A crew member
    /// who dies later is filtered out by LiveHandles rather than removed from the list.
    /// </summary>
    internal sealed class PursuitState : StateBase
    {
        /// <summary>
        /// Each phase is entered from one place only: Approach from OnEnter, Pursue from
        /// BeginPursue, Exit from BeginExitPhase, Ramming from BeginDriveAway and Surrender from
        /// BeginSurrender. No code path sets an earlier phase again.
        /// </summary>
        private enum PursuitPhase
        {
            Approach,
            Pursue,
            Exit,
            Ramming,
            Surrender
        }

        /// <summary>
        /// Holds the result of FindNearestFreeSeat. Distance is measured from the ped to the seat's
        /// world entry point, and it is the value compared to keep the closest seat.
        /// </summary>
        private sealed class SeatCandidate
        {
            public Vehicle Vehicle;
            public VehicleSeat Seat;
            public float Distance;
            public string Reason;
        }

        /// <summary>
        /// Holds the boarding bookkeeping for one pursuer vehicle during Ramming. It is stored in
        /// trackers under the vehicle handle. SeatEntries and NextEntryTimes are keyed by the
        /// boarding ped's handle. NextDriverOrderTime throttles re-seat orders for a driver who has
        /// left the vehicle.
        /// </summary>
        private sealed class VehicleTracker
        {
            public PursuitTarget Target;
            public int NextDriverOrderTime;
            public Dictionary<int, SeatEntry> SeatEntries = new Dictionary<int, SeatEntry>();
            public Dictionary<int, int> NextEntryTimes = new Dictionary<int, int>();
        }

        /// <summary>
        /// Values ending in Ms are compared against Game.GameTime. Distance constants are compared
        /// against Vector3.DistanceTo results, and speed constants against Vehicle.Speed.
        /// </summary>
        private const int FollowDrivingStyle = 786492;
        private const int DriveAwayDrivingStyle = 786492;
        private const float DriveAwayAggressiveness = 0.6f;
        private const int SeatEntryTimeoutMs = 14000;
        private const int RefreshIntervalMs = 2500;
        private const int ApproachDrivingStyle = 786480;
        private const int MaxApproachAttempts = 3;
        private const int ApproachCheckIntervalMs = 2000;
        /// <summary>
        /// A change in the lead distance of 4 or less counts neither as falling behind nor as
        /// closing in. This keeps small jitter in positions from moving the counters.
        /// </summary>
        private const float DistanceTolerance = 4f;
        /// <summary>
        /// This is the number of consecutive progress samples, taken at least
        /// ApproachCheckIntervalMs apart, in which the gap grew while the target was moving. With
        /// the 2000 ms interval, the limit takes at least about 4 seconds of steady loss to reach.
        /// </summary>
        private const int FallingBehindLimit = 2;
        private const float MovingSpeedThreshold = 8f;
        private const float StoppedSpeed = 0.5f;
        /// <summary>
        /// This is the number of consecutive samples in which the nearest pursuer sat stopped
        /// outside follow range while the target was not moving fast. After that many,
        /// CheckApproachProgress ends the pursuit.
        /// </summary>
        private const int StallLimit = 3;
        /// <summary>
        /// A jacker stays viable while within its start distance plus this slack and never beyond
        /// JackerMaxDistance. Starting 30 away allows up to 45. Starting 70 away is capped at 80.
        /// </summary>
        private const float JackerDistanceSlack = 15f;
        private const float JackerMaxDistance = 80f;
        private const float PursuerStoppedSpeed = 0.5f;
        private const int DriveRefreshIntervalMs = 2000;
        private const float NearbyRange = 20f;
        private const BlipSprite TargetBlipSprite = (BlipSprite)270;

        /// <summary>
        /// The list is built with nulls removed, and its order matters: GetEscortMode assigns modes
        /// by position.
        /// </summary>
        private readonly List<PursuitTarget> pursuers;
        /// <summary>
        /// This list holds the drivers and passengers of every pursuer, de-duplicated by handle and
        /// filtered to existing peds at construction time.
        /// </summary>
        private readonly List<Ped> crewPeds;
        private readonly Ped suspect;
        private readonly Config config;
        private readonly Vector3 destination;
        private readonly float followSpeed;
        private readonly float followDistance;
        private readonly int jackTimeoutMs;
        private readonly float escortDistance;
        private readonly float driveSpeed;
        private readonly float escapeDistance;
        /// <summary>
        /// The opponents list is filtered to living peds once, in the constructor. hasOpponents is
        /// frozen from its size, so it stays true after every opponent dies, while
        /// HasOpponentsAlive reflects the current state.
        /// </summary>
        private readonly List<Ped> opponents;
        private readonly bool hasOpponents;

        /// <summary>
        /// combatTasks and combatHandles are only filled when there are no opponents (see
        /// EngagePed). combatTargets tracks on-foot targets when there are opponents.
        /// crewCombatTargets tracks targets for crew shooting from inside vehicles.
        /// </summary>
        private readonly List<CombatTask> combatTasks = new List<CombatTask>();
        private readonly Dictionary<int, int> nextExitOrderTimes = new Dictionary<int, int>();
        private readonly HashSet<int> combatHandles = new HashSet<int>();
        private readonly Dictionary<int, Ped> combatTargets = new Dictionary<int, Ped>();
        private readonly Dictionary<int, Ped> crewCombatTargets = new Dictionary<int, Ped>();
        /// <summary>
        /// Handles of jackers that died or whose jack failed while opponents exist. FindNextJacker
        /// and CountRemainingCandidates exclude them.
        /// </summary>
        private readonly HashSet<int> failedJackers = new HashSet<int>();
        /// <summary>
        /// Holds vehicles already logged as held back, so each vehicle logs that message once.
        /// HashSet.Add returns false on repeats.
        /// </summary>
        private readonly HashSet<int> loggedHeldBack = new HashSet<int>();
        private readonly HashSet<int> failedArresters = new HashSet<int>();
        /// <summary>
        /// Holds passengers who must be back in their own pursuer vehicle before that vehicle may
        /// escort. MarkPassengersToBoard fills it, and UpdateBoarding and IsReadyToEscort read it.
        /// </summary>
        private readonly HashSet<int> boardingPassengers = new HashSet<int>();
        private readonly Dictionary<int, VehicleTracker> trackers = new Dictionary<int, VehicleTracker>();

        private PursuitPhase phase;
        private bool loggedWaitingForCandidates;
        private int lastJackerHandle;
        private string lastJackFailure;
        private int nextFollowRefreshTime;
        private int nextDriveRefreshTime;
        private int nextApproachLogTime;
        private Vector3 startPosition;
        private Vehicle targetVehicle;
        private Ped jacker;
        private CarJackState carJack;
        private PursuitTarget leadPursuer;
        private VehicleApproachState approach;
        private Blip vehicleBlip;
        private ArrestState4 arrest;
        private PursuitTarget arrestPursuer;
        private Ped arrestingPed;
        private bool loggedArrestWait;
        private bool loggedArrestExit;
        private bool approachAbandoned;
        private int approachAttempts;
        private int lastApproachCheckTime;
        /// <summary>
        /// float.MaxValue is the "no previous sample" marker. The falling-behind test skips the
        /// comparison while it is still set.
        /// </summary>
        private float lastLeadDistance = float.MaxValue;
        private int fallingBehindCount;
        /// <summary>
        /// This is the jacker's distance to the target vehicle when StartCarJack ran.
        /// IsJackerViable measures drift from it.
        /// </summary>
        private float jackStartDistance;
        private float lastStallDistance = float.MaxValue;
        private int stallCount;

        public override string DisplayName => StringTable.PursuitDisplayName();
        public override Color DebugColor => Color.DarkRed;
        public override IReadOnlyCollection<int> OwnedCrewHandles => LiveHandles(crewPeds);

        /// <summary>
        /// True only once the car-jack child state has reported success. Failure paths set carJack
        /// to null, so this returns false after a failed attempt until a later one succeeds.
        /// </summary>
        public bool HasValidTask()
        {
            return carJack != null && carJack.Succeeded();
        }

        public Vehicle CurrentVehicle()
        {
            if (!HasValidTask())
            {
                return null;
            }

            return targetVehicle;
        }

        /// <summary>
        /// Tuning arguments are raised to fixed minimums below. For example, a followSpeed of 3
        /// becomes 5, a followDistance of 2 becomes 6 and a jackTimeoutMs of 5000 becomes 8000.
        /// </summary>
        public PursuitState(Ped owner, int duration, IEnumerable<PursuitTarget> pursuers, Ped suspect, Vehicle targetVehicle, Vector3 destination, Config config, float followSpeed, float followDistance, int legacyTimeoutMs, int jackTimeoutMs, float escortDistance, float driveSpeed, float escapeDistance, int legacyOption, IEnumerable<Ped> opponents = null) : base(owner, duration)
        {
            this.pursuers = (pursuers ?? Enumerable.Empty<PursuitTarget>())
                .Where(pursuer => pursuer != null)
                .ToList();
            // Enumerable.Repeat puts each driver ahead of its passengers. GroupBy followed by
            // First keeps the first occurrence, so a ped listed in two vehicles appears once.
            crewPeds = this.pursuers
                .SelectMany(pursuer => Enumerable.Repeat(pursuer.Driver, 1).Concat(pursuer.Passengers ?? Enumerable.Empty<Ped>()))
                .Where(ped => ped != null && ped.Exists())
                .GroupBy(ped => ped.Handle)
                .Select(group => group.First())
                .ToList();
            this.suspect = suspect;
            this.targetVehicle = targetVehicle;
            this.destination = destination;
            this.config = config;
            this.followSpeed = Math.Max(5f, followSpeed);
            this.followDistance = Math.Max(6f, followDistance);
            this.jackTimeoutMs = Math.Max(8000, jackTimeoutMs);
            this.escortDistance = Math.Max(3f, escortDistance);
            this.driveSpeed = Math.Max(10f, driveSpeed);
            this.escapeDistance = Math.Max(50f, escapeDistance);
            this.opponents = (opponents ?? Enumerable.Empty<Ped>())
                .Where(ped => ped != null && ped.Exists() && !ped.IsDead)
                .GroupBy(ped => ped.Handle)
                .Select(group => group.First())
                .ToList();
            // hasOpponents switches several behaviours: approach driving style, the attempt limit,
            // abandoning versus finishing when outpaced, retrying jacks and the Surrender phase.
            hasOpponents = this.opponents.Count > 0;
            CurrentTarget = suspect;
        }

        public override void OnEnter()
        {
            // When no usable vehicle was passed in, the suspect's current vehicle is used, or the
            // last vehicle the suspect occupied.
            if (!IsVehicleUsable(targetVehicle) && suspect != null && suspect.Exists())
            {
                targetVehicle = suspect.IsInVehicle() ? suspect.CurrentVehicle : suspect.LastVehicle;
            }

            if (!IsVehicleUsable(targetVehicle) || pursuers.Count == 0)
            {
                Finish(StringTable.PursuitNoVehicleOrPursuers());
                return;
            }

            // startPosition is the origin for the escapeDistance check in ProcessRamming. That
            // check is a straight-line distance, not a distance driven.
            startPosition = targetVehicle.Position;
            if (suspect != null && suspect.Exists())
            {
                // The suspect is reserved for 5 seconds longer than the state's duration. Finish
                // and OnExit release the reservation.
                PedQuery.ReservePed(suspect.Handle, Duration + 5000);
            }

            foreach (PursuitTarget pursuer in pursuers)
            {
                if (pursuer.Vehicle != null && pursuer.Vehicle.Exists())
                {
                    pursuer.Vehicle.IsEngineRunning = true;
                }

                if (pursuer.Driver != null && pursuer.Driver.Exists())
                {
                    // Drivers and passengers are set to BlockPermanentEvents so that the game's
                    // ambient reactions do not override the scripted orders issued throughout the
                    // pursuit.
                    pursuer.Driver.BlockPermanentEvents = true;
                }

                if (pursuer.Passengers != null)
                {
                    foreach (Ped passenger in pursuer.Passengers)
                    {
                        if (passenger != null && passenger.Exists())
                        {
                            passenger.BlockPermanentEvents = true;
                        }
                    }
                }
            }

            CreateVehicleBlip();
            SetPhase(PursuitPhase.Approach, StringTable.PursuitApproachStatus());
            DebugUtils.Log(config, string.Format(StringTable.PursuitStartedLog(), targetVehicle.Handle) + string.Format(StringTable.PursuitFollowDistanceLog(), followDistance + 3f));
            // SelectLeadPursuer starts the first approach when a lead qualifies. RefreshPursuers
            // then issues follow or halt orders to every other pursuer. If no lead qualifies yet,
            // ProcessApproach tries again each tick.
            SelectLeadPursuer();
            RefreshPursuers();
            if (!hasOpponents)
            {
                EngageOpponentsFromVehicles();
            }
        }

        public override void Process()
        {
            if (IsDone)
            {
                return;
            }

            // The target vehicle is re-checked every tick. Its destruction or loss of driveability
            // ends the state in any phase.
            if (!IsVehicleUsable(targetVehicle))
            {
                Finish(StringTable.PooledText12799());
                return;
            }

            switch (phase)
            {
                case PursuitPhase.Approach:
                    ProcessApproach();
                    return;
                case PursuitPhase.Pursue:
                    ProcessPursue();
                    return;
                case PursuitPhase.Exit:
                    ProcessExit();
                    return;
                case PursuitPhase.Ramming:
                    ProcessRamming();
                    return;
                case PursuitPhase.Surrender:
                    ProcessSurrender();
                    return;
            }
        }

        /// <summary>
        /// Once the approach has been abandoned, no new approach is started and nothing in this
        /// method advances the phase. Only in-vehicle shooting at nearby opponents and the periodic
        /// follow refresh continue.
        /// </summary>
        private void ProcessApproach()
        {
            if (approachAbandoned)
            {
                EngageOpponentsFromVehicles();
            }
            else
            {
                CheckApproachProgress();
                if (leadPursuer == null)
                {
                    SelectLeadPursuer();
                }
            }

            if (!approachAbandoned)
            {
                if (approach != null && !approach.IsDone)
                {
                    approach.Process();
                    Status = StringTable.PursuitApproachStatusPrefix() + approach.Status;
                }

                // Arrival alone is not enough: the lead's driver must still be seated in the lead
                // vehicle, because BeginPursue halts that vehicle and unloads it.
                bool arrived = approach != null
                    && approach.GetArrived()
                    && IsPursuerValid(leadPursuer)
                    && leadPursuer.Driver.IsInVehicle(leadPursuer.Vehicle);
                if (arrived)
                {
                    DebugUtils.Log(config, string.Format(StringTable.PursuitArrivedLog(), targetVehicle.Speed));
                    BeginPursue();
                    return;
                }

                // When the approach ends without arriving, the lead is cleared and reselected.
                // That can start a new attempt, which increments approachAttempts toward
                // MaxApproachAttempts.
                if (approach != null && approach.IsDone)
                {
                    string vehicleHandle = leadPursuer?.Vehicle?.Handle.ToString() ?? StringTable.TextSlot104();
                    DebugUtils.Log(config, StringTable.PursuitApproachEndedLog() + vehicleHandle + StringTable.PursuitApproachEndedSuffix());
                    approach.ExitState();
                    approach = null;
                    leadPursuer = null;
                    SelectLeadPursuer();
                }
            }

            // Non-lead pursuers get fresh follow or halt orders at most once every
            // RefreshIntervalMs. RefreshPursuers sets the next due time.
            if (Game.GameTime >= nextFollowRefreshTime)
            {
                RefreshPursuers();
            }
        }

        /// <summary>
        /// This runs only between approach attempts and at most every 2000 ms. It samples the
        /// nearest valid pursuer's distance to the target. For example, a previous distance of 40
        /// and a current one of 45 counts as falling behind, because 45 is more than 40 + 4. If the
        /// target's speed is also above 8, fallingBehindCount rises, and at 2 the approach is
        /// abandoned (with opponents) or the pursuit finishes (without).
        /// </summary>
        private void CheckApproachProgress()
        {
            if (approachAbandoned)
            {
                return;
            }

            // The attempt limit applies only with opponents. It is checked before the "approach
            // still running" early return, so it takes effect as soon as the third attempt ends.
            if (hasOpponents && approachAttempts >= MaxApproachAttempts)
            {
                if (approach == null || approach.IsDone)
                {
                    AbandonApproach(string.Format(StringTable.PursuitApproachLimitReached(), approachAttempts));
                    return;
                }
            }

            if (approach != null && !approach.IsDone)
            {
                return;
            }

            if (Game.GameTime < lastApproachCheckTime + ApproachCheckIntervalMs)
            {
                return;
            }

            lastApproachCheckTime = Game.GameTime;
            PursuitTarget nearest = pursuers
                .Where(pursuer => IsPursuerValid(pursuer))
                .OrderBy(pursuer => DistanceToTarget(pursuer))
                .FirstOrDefault();
            if (nearest == null)
            {
                return;
            }

            float distance = nearest.Vehicle.Position.DistanceTo(targetVehicle.Position);
            bool fallingBehind = lastLeadDistance != float.MaxValue && distance > lastLeadDistance + DistanceTolerance;
            bool targetMoving = IsVehicleUsable(targetVehicle) && targetVehicle.Speed > MovingSpeedThreshold;
            // Any sample that is not both losing ground and chasing a moving target resets the
            // count to zero, so the limit requires consecutive losses.
            fallingBehindCount = fallingBehind && targetMoving ? fallingBehindCount + 1 : 0;
            if (fallingBehindCount > 0)
            {
                DebugUtils.Log(config, string.Format(StringTable.PursuitFallingBehindLog(), hasOpponents ? StringTable.PursuitModeDefended() : StringTable.PursuitModeUndefended(), fallingBehindCount, FallingBehindLimit, distance, distance - lastLeadDistance, targetVehicle.Speed));
            }
            else
            {
                LogStalledPursuer(nearest, distance);
            }

            lastLeadDistance = distance;
            // Stall detection runs only without opponents and while the target's speed is at most
            // MovingSpeedThreshold. It counts samples where the nearest pursuer is stopped (speed
            // at most 0.5) outside followDistance + 3, unless the gap shrank by more than 4 since
            // the last sample. With followDistance 10, a stopped pursuer 20 away for three samples
            // ends the pursuit.
            if (!hasOpponents && !targetMoving)
            {
                if (IsVehicleUsable(nearest.Vehicle) && nearest.Vehicle.Speed <= PursuerStoppedSpeed && distance > followDistance + 3f)
                {
                    bool closing = lastStallDistance != float.MaxValue && distance < lastStallDistance - DistanceTolerance;
                    stallCount = closing ? 0 : stallCount + 1;
                    if (stallCount >= StallLimit)
                    {
                        DebugUtils.Log(config, string.Format(StringTable.PursuitStalledLog(), distance, stallCount));
                        Finish(string.Format(StringTable.PursuitStalledStatus(), distance));
                        return;
                    }
                }
                else
                {
                    stallCount = 0;
                }

                // The stall baseline is updated on every sample in this branch, including samples
                // where the pursuer was moving, so closing is always judged against the previous
                // sample.
                lastStallDistance = distance;
            }

            if (fallingBehindCount < FallingBehindLimit)
            {
                return;
            }

            if (hasOpponents)
            {
                AbandonApproach(StringTable.PursuitOutpacedReason());
                return;
            }

            Finish(string.Format(StringTable.PursuitOutpacedStatus(), distance));
        }

        /// <summary>
        /// This only records state for a stopped pursuer outside follow range. The distance is
        /// floored to tens, so 57.3 is logged as 50, and the log key is per vehicle.
        /// </summary>
        private void LogStalledPursuer(PursuitTarget pursuer, float distance)
        {
            if (pursuer?.Vehicle == null || !pursuer.Vehicle.Exists())
            {
                return;
            }

            if (distance <= followDistance + 3f)
            {
                return;
            }

            if (pursuer.Vehicle.Speed > PursuerStoppedSpeed)
            {
                return;
            }

            bool targetMoving = IsVehicleUsable(targetVehicle) && targetVehicle.Speed > StoppedSpeed;
            bool driverSeated = pursuer.Driver != null && pursuer.Driver.IsInVehicle(pursuer.Vehicle);
            DebugUtils.LogState(
                config,
                string.Format(StringTable.PursuitStuckStateKey(), pursuer.Vehicle.Handle),
                string.Format(StringTable.PursuitStuckStateTitle(), pursuer.Vehicle.Handle) + string.Format(StringTable.PursuitStuckStateDetail(), (int)(distance / 10f) * 10, driverSeated, targetMoving));
        }

        /// <summary>
        /// This stops the running approach and clears the lead. The approachAbandoned flag makes
        /// CheckApproachProgress and SelectLeadPursuer stop being called from ProcessApproach.
        /// </summary>
        private void AbandonApproach(string reason)
        {
            approachAbandoned = true;
            approach?.ExitState();
            approach = null;
            leadPursuer = null;
            DebugUtils.Log(config, StringTable.PursuitApproachAbandonedLog() + reason + StringTable.PursuitApproachAbandonedSuffix());
        }

        /// <summary>
        /// This picks the seated pursuer nearest a point 4 units ahead of the target's nose. The
        /// pick is accepted if it is within followDistance + 3 of that point or of the target's
        /// centre, and otherwise the method waits. With followDistance 10 the limit is 13, so a
        /// candidate 20 from the point but 12 from the centre is accepted for the "near" reason.
        /// </summary>
        private void SelectLeadPursuer()
        {
            PursuitTarget candidate = pursuers
                .Where(pursuer => IsPursuerValid(pursuer) && pursuer.Driver.IsInVehicle(pursuer.Vehicle))
                .OrderBy(pursuer => DistanceAheadOfTarget(pursuer))
                .FirstOrDefault();
            if (candidate == null)
            {
                return;
            }

            float maxDistance = followDistance + 3f;
            float aheadDistance = DistanceAheadOfTarget(candidate);
            string reason = StringTable.PursuitLeadReasonAhead();
            if (aheadDistance > maxDistance && IsVehicleUsable(targetVehicle))
            {
                if (candidate.Vehicle.Position.DistanceTo(targetVehicle.Position) <= maxDistance)
                {
                    reason = StringTable.PursuitLeadReasonNear();
                }
            }

            // The reason strings are compared by value. Waiting logs are throttled to one per
            // RefreshIntervalMs through nextApproachLogTime.
            if (reason != StringTable.PursuitLeadReasonNear() && aheadDistance > maxDistance)
            {
                if (Game.GameTime >= nextApproachLogTime)
                {
                    nextApproachLogTime = Game.GameTime + RefreshIntervalMs;
                    DebugUtils.Log(config, string.Format(
                        StringTable.PursuitLeadWaitingLog(),
                        candidate.Vehicle.Handle,
                        aheadDistance,
                        IsVehicleUsable(targetVehicle) ? candidate.Vehicle.Position.DistanceTo(targetVehicle.Position) : -1f,
                        maxDistance,
                        IsVehicleUsable(targetVehicle) ? targetVehicle.Speed : -1f));
                }

                return;
            }

            leadPursuer = candidate;
            StartApproach();
            DebugUtils.Log(config, string.Format(StringTable.PursuitLeadSelectedLog(), candidate.Vehicle.Handle, candidate.Driver.Handle, reason, aheadDistance));
        }

        /// <summary>
        /// The forward vector is flattened to the ground plane. If the flattened length is under
        /// 0.1 (the vehicle is pointing nearly straight up or down), world +Y is used instead. A
        /// missing pursuer or unusable target returns float.MaxValue, which sorts it last in
        /// OrderBy.
        /// </summary>
        private float DistanceAheadOfTarget(PursuitTarget pursuer)
        {
            if (pursuer?.Vehicle == null || !pursuer.Vehicle.Exists() || !IsVehicleUsable(targetVehicle))
            {
                return float.MaxValue;
            }

            Vector3 forward = targetVehicle.ForwardVector;
            forward.Z = 0f;
            if (forward.Length() < 0.1f)
            {
                forward = new Vector3(0f, 1f, 0f);
            }
            else
            {
                forward.Normalize();
            }

            Vector3 aheadPoint = targetVehicle.Position + forward * 4f;
            return pursuer.Vehicle.Position.DistanceTo(aheadPoint);
        }

        /// <summary>
        /// Any previous approach is exited before the new one replaces it. The counter is
        /// incremented for each start, including restarts after a failed attempt. The custom
        /// driving style is passed only with opponents; otherwise the argument is null.
        /// </summary>
        private void StartApproach()
        {
            approach?.ExitState();
            approachAttempts++;
            int? drivingStyle = null;
            if (hasOpponents)
            {
                drivingStyle = ApproachDrivingStyle;
            }

            approach = new VehicleApproachState(
                leadPursuer.Driver,
                Duration,
                suspect,
                config,
                leadPursuer.Vehicle,
                targetVehicle,
                followSpeed,
                3f,
                true,
                false,
                hasOpponents,
                drivingStyle);
            approach.OnEnter();
            DebugUtils.Log(config, string.Format(StringTable.PursuitApproachStartedLog(), approachAttempts, leadPursuer.Vehicle.Handle, targetVehicle.Handle, hasOpponents));
        }

        /// <summary>
        /// The lead pursuer is skipped here. A driver standing outside his vehicle is sent back to
        /// it. A pursuer within followDistance + 3 of a target moving at 0.5 or less is halted.
        /// Every other pursuer is told to follow.
        /// </summary>
        private void RefreshPursuers()
        {
            foreach (PursuitTarget pursuer in pursuers)
            {
                if (!IsPursuerValid(pursuer) || pursuer == leadPursuer)
                {
                    continue;
                }

                if (!pursuer.Driver.IsInVehicle(pursuer.Vehicle))
                {
                    ReturnDriverToVehicle(pursuer);
                    continue;
                }

                float distance = pursuer.Vehicle.Position.DistanceTo(targetVehicle.Position);
                bool targetMoving = IsVehicleUsable(targetVehicle) && targetVehicle.Speed > StoppedSpeed;
                if (distance <= followDistance + 3f && !targetMoving)
                {
                    HaltPursuer(pursuer);
                }
                else
                {
                    FollowTarget(pursuer);
                }
            }

            nextFollowRefreshTime = Game.GameTime + RefreshIntervalMs;
        }

        /// <summary>
        /// Used in Pursue and Exit. Unlike RefreshPursuers, it includes the lead, which is halted
        /// every tick. Halts run every tick, but follow orders are sent only when the refresh is
        /// due. With allowExit, the lead's passengers are always unloaded, and other vehicles
        /// unload only while opponents are alive. Otherwise they are held back and each one is
        /// logged once.
        /// </summary>
        private void UpdatePursuers(bool allowExit)
        {
            bool refreshDue = Game.GameTime >= nextFollowRefreshTime;
            foreach (PursuitTarget pursuer in pursuers)
            {
                if (!IsPursuerValid(pursuer))
                {
                    continue;
                }

                bool isLead = pursuer == leadPursuer;
                // Passengers already on foot are engaged only once the phase is Pursue or Exit.
                // BeginPursue calls this before switching phase, so on that first call they are
                // skipped.
                if ((phase == PursuitPhase.Pursue || phase == PursuitPhase.Exit) && pursuer.Passengers != null)
                {
                    foreach (Ped passenger in pursuer.Passengers)
                    {
                        if (passenger != null && passenger.Exists() && !passenger.IsDead && !passenger.IsInVehicle())
                        {
                            EngagePed(passenger, false);
                        }
                    }
                }

                if (!pursuer.Driver.IsInVehicle(pursuer.Vehicle))
                {
                    ReturnDriverToVehicle(pursuer);
                    continue;
                }

                float distance = pursuer.Vehicle.Position.DistanceTo(targetVehicle.Position);
                bool targetStopped = !IsVehicleUsable(targetVehicle) || targetVehicle.Speed <= StoppedSpeed;
                if (isLead || (distance <= followDistance + 3f && targetStopped))
                {
                    HaltPursuer(pursuer);
                    bool opponentsAlive = HasOpponentsAlive();
                    if (allowExit && (isLead || opponentsAlive))
                    {
                        OrderPassengersOut(pursuer);
                    }
                    else if (allowExit && !isLead && !opponentsAlive && loggedHeldBack.Add(pursuer.Vehicle.Handle))
                    {
                        DebugUtils.Log(config, string.Format(StringTable.PursuitHeldBackLog(), pursuer.Vehicle.Handle) + StringTable.PursuitHeldBackSuffix());
                    }
                }
                else if (refreshDue)
                {
                    FollowTarget(pursuer);
                }
            }

            // The refresh timer advances only when a refresh was due, so between refreshes halts
            // are sent every tick without delaying the next follow order.
            if (refreshDue)
            {
                nextFollowRefreshTime = Game.GameTime + RefreshIntervalMs;
            }
        }

        /// <summary>
        /// Sets driving skill to full and aggressiveness to 0.8 before the follow task.
        /// TASK_VEHICLE_FOLLOW keeps the pursuer trailing the target at followSpeed and about
        /// followDistance behind.
        /// </summary>
        private void FollowTarget(PursuitTarget pursuer)
        {
            Function.Call(Hash.SET_DRIVER_ABILITY, pursuer.Driver.Handle, 1f);
            Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, pursuer.Driver.Handle, 0.8f);
            Function.Call(Hash.TASK_VEHICLE_FOLLOW, pursuer.Driver.Handle, pursuer.Vehicle.Handle, targetVehicle.Handle, followSpeed, FollowDrivingStyle, followDistance);
        }

        /// <summary>
        /// A pursuer whose driver is not seated is left alone, because the temporary action and
        /// halt are vehicle orders given through the driver.
        /// </summary>
        private void HaltPursuer(PursuitTarget pursuer)
        {
            if (!pursuer.Driver.IsInVehicle(pursuer.Vehicle))
            {
                return;
            }

            Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, pursuer.Driver.Handle, pursuer.Vehicle.Handle, 27, 2500);
            Function.Call(Hash.BRING_VEHICLE_TO_HALT, pursuer.Vehicle.Handle, 1f, 2, false);
        }

        /// <summary>
        /// Only passengers still inside this pursuer's vehicle are ordered out. Each passenger is
        /// throttled to one order per RefreshIntervalMs through nextExitOrderTimes, so calling this
        /// every tick does not restart a leave task in progress. Each passenger is armed first, so
        /// they step out with a firearm equipped.
        /// </summary>
        private void OrderPassengersOut(PursuitTarget pursuer)
        {
            if (pursuer?.Passengers == null)
            {
                return;
            }

            foreach (Ped passenger in pursuer.Passengers)
            {
                if (passenger == null || !passenger.Exists() || passenger.IsDead || !passenger.IsInVehicle(pursuer.Vehicle))
                {
                    continue;
                }

                if (nextExitOrderTimes.TryGetValue(passenger.Handle, out int nextOrderTime) && Game.GameTime < nextOrderTime)
                {
                    continue;
                }

                ArmPed(passenger);
                passenger.Task.ClearAll();
                PedUtils.TaskLeaveVehicle(config, passenger, pursuer.Vehicle, 0, StringTable.PursuitExitReason());
                nextExitOrderTimes[passenger.Handle] = Game.GameTime + RefreshIntervalMs;
                DebugUtils.Log(config, string.Format(StringTable.PursuitPassengerExitLog(), passenger.Handle, pursuer.Vehicle.Handle));
            }
        }

        /// <summary>
        /// Callers pass pursuers that already passed IsPursuerValid, so the vehicle exists here. A
        /// driver who is already entering a vehicle, is ragdolling or is more than NearbyRange from
        /// the vehicle gets no new order.
        /// </summary>
        private static void ReturnDriverToVehicle(PursuitTarget pursuer)
        {
            if (pursuer?.Driver == null
                || !pursuer.Driver.Exists()
                || pursuer.Driver.IsDead
                || PedVehicleActions.IsEnteringVehicle(pursuer.Driver)
                || PedVehicleActions.IsPedRagdolling(pursuer.Driver)
                || pursuer.Driver.Position.DistanceTo(pursuer.Vehicle.Position) > NearbyRange)
            {
                return;
            }

            PedVehicleActions.SeatPedInVehicle(pursuer.Driver, pursuer.Vehicle, VehicleSeat.Driver, 10000, 2f);
        }

        /// <summary>
        /// The lead's first living passenger becomes the provisional jacker. UpdatePursuers(false)
        /// halts everyone without unloading, and only the lead's passengers are ordered out before
        /// the phase changes.
        /// </summary>
        private void BeginPursue()
        {
            approach?.ExitState();
            crewCombatTargets.Clear();
            jacker = GetFirstPassenger(leadPursuer);
            UpdatePursuers(false);
            OrderPassengersOut(leadPursuer);
            SetPhase(PursuitPhase.Pursue, StringTable.PursuitPursueStatus());
        }

        /// <summary>
        /// If the jacker is gone, any living passenger of any pursuer who is on foot takes the
        /// role. Once the jacker is on foot, he is armed and engaged. With opponents the Exit phase
        /// then starts at once. Without opponents, HasOpponentsAlive is false, so the condition
        /// reduces to every pursuer being valid and near the target.
        /// </summary>
        private void ProcessPursue()
        {
            UpdatePursuers(true);
            OrderPassengersOut(leadPursuer);
            if (jacker == null || !jacker.Exists() || jacker.IsDead)
            {
                jacker = pursuers
                    .SelectMany(pursuer => pursuer.Passengers ?? Enumerable.Empty<Ped>())
                    .FirstOrDefault(ped => ped != null && ped.Exists() && !ped.IsDead && !ped.IsInVehicle());
            }

            bool jackerOnFoot = jacker != null && jacker.Exists() && !jacker.IsDead && !jacker.IsInVehicle();
            if (jackerOnFoot)
            {
                ArmPed(jacker);
                EngagePed(jacker, true);
                ProcessCombat();

                if (hasOpponents || (AllPursuersNearby() && (!HasOpponentsAlive() || AllPassengersOut())))
                {
                    DebugUtils.Log(config, string.Format(StringTable.PursuitReadyToExitLog(), CountOpponentsAlive()) + string.Format(StringTable.PursuitReadyToExitDetail(), AllPassengersOut(), AllPursuersNearby()));
                    BeginExitPhase();
                }
            }
        }

        private bool HasOpponentsAlive()
        {
            return CountOpponentsAlive() > 0;
        }

        private int CountOpponentsAlive()
        {
            return opponents.Count(ped => ped != null && ped.Exists() && !ped.IsDead);
        }

        /// <summary>
        /// Any pursuer that fails IsPursuerValid makes this false. The lead is exempt from the
        /// distance test because it is halted beside the target after the approach.
        /// </summary>
        private bool AllPursuersNearby()
        {
            foreach (PursuitTarget pursuer in pursuers)
            {
                if (!IsPursuerValid(pursuer))
                {
                    return false;
                }

                if (pursuer != leadPursuer && pursuer.Vehicle.Position.DistanceTo(targetVehicle.Position) > followDistance + 3f)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// IsInVehicle with no argument is true for any vehicle, so a passenger seated in some
        /// unrelated vehicle also counts as not out.
        /// </summary>
        private bool AllPassengersOut()
        {
            foreach (Ped passenger in GetPassengers())
            {
                if (passenger.IsInVehicle())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The lead's first passenger is preferred if on foot and not ragdolling. Otherwise the
        /// nearest eligible passenger is used. If none qualifies yet but some passengers are not
        /// marked failed, for example because they are still seated, the phase stays Pursue and the
        /// choice is retried next tick.
        /// </summary>
        private void BeginExitPhase()
        {
            Ped firstPassenger = GetFirstPassenger(leadPursuer);
            Ped candidate = firstPassenger != null
                && firstPassenger.Exists()
                && !firstPassenger.IsDead
                && !firstPassenger.IsInVehicle()
                && !PedVehicleActions.IsPedRagdolling(firstPassenger)
                    ? firstPassenger
                    : FindNextJacker();
            if (candidate == null)
            {
                if (CountRemainingCandidates() > 0)
                {
                    return;
                }

                Finish(StringTable.PursuitNoJackerStatus());
                return;
            }

            StartCarJack(candidate, 0, null);
            SetPhase(PursuitPhase.Exit, StringTable.PursuitExitStatus());
        }

        /// <summary>
        /// Combat is cleared first so the new jacker's combat task stops, then the other on-foot
        /// crew are re-engaged without a second reset. The jacker is excluded through
        /// IsOnFootCrewMember. jackStartDistance sets the baseline that IsJackerViable measures
        /// drift from. A previousHandle of 0 marks a first jack rather than a replacement.
        /// </summary>
        private void StartCarJack(Ped ped, int previousHandle, string previousReason)
        {
            jacker = ped;
            loggedWaitingForCandidates = false;
            ClearCombatTasks();
            ArmPed(jacker);
            EngageOnFootCrew(false);
            carJack = new CarJackState(jacker, jackTimeoutMs, suspect, targetVehicle, config, true);
            carJack.OnEnter();
            float distance = ped.Position.DistanceTo(targetVehicle.Position);
            jackStartDistance = distance;
            if (previousHandle != 0)
            {
                DebugUtils.Log(config, string.Format(StringTable.PursuitJackerReplacedLog(), previousHandle, ped.Handle) + string.Format(StringTable.PursuitJackerReplacedDetail(), distance, previousReason ?? StringTable.ReasonUnknown()));
                return;
            }

            DebugUtils.Log(config, string.Format(StringTable.PursuitJackerStartedLog(), ped.Handle, distance));
        }

        private void ProcessExit()
        {
            UpdatePursuers(true);
            ProcessCombat();
            // A running jack is aborted only with opponents. A dead or missing jacker is marked
            // failed. A jacker who is merely out of range is not marked, so FindNextJacker can
            // pick the same ped again if he is still the nearest.
            if (hasOpponents && carJack != null && !carJack.IsDone && !IsJackerViable(jacker))
            {
                int handle = jacker?.Handle ?? 0;
                bool jackerDown = jacker == null || !jacker.Exists() || jacker.IsDead;
                if (jackerDown && handle != 0)
                {
                    failedJackers.Add(handle);
                }

                carJack.ExitState();
                carJack = null;
                lastJackerHandle = handle;
                lastJackFailure = jackerDown ? StringTable.PursuitJackerDownReason() : StringTable.PursuitJackerOutOfRangeReason();
                DebugUtils.Log(config, string.Format(StringTable.PursuitJackerAbortedLog(), handle, lastJackFailure));
                RetryCarJack(handle, lastJackFailure);
                return;
            }

            // carJack is null here after an abort or failure. With opponents the retry is repeated
            // every tick, which covers the case where RetryCarJack was left waiting. Without
            // opponents the state finishes.
            if (carJack == null)
            {
                if (opponents.Count > 0)
                {
                    RetryCarJack(lastJackerHandle, lastJackFailure);
                    return;
                }

                Finish(StringTable.PursuitNoJackStatus());
                return;
            }

            if (!carJack.IsDone)
            {
                carJack.Process();
            }

            // The IsDone check is repeated after Process, so a jack that completes on this tick is
            // handled on the same tick.
            if (!carJack.IsDone)
            {
                return;
            }

            string jackStatus = carJack.Status;
            carJack.ExitState();
            // The child state's success is accepted only when the jacker is also alive and sitting
            // in the driver's seat of the target vehicle, because BeginDriveAway gives its driving
            // orders through him.
            bool jackSucceeded = carJack.Succeeded()
                && jacker != null
                && jacker.Exists()
                && !jacker.IsDead
                && jacker.IsInVehicle(targetVehicle)
                && jacker.SeatIndex == VehicleSeat.Driver;
            if (!jackSucceeded)
            {
                // With opponents, a failed jacker is marked and another is tried. Without
                // opponents, a failed jack ends the pursuit after a shouted line from the jacker
                // if he is still alive.
                if (opponents.Count > 0)
                {
                    int failedHandle = jacker?.Handle ?? 0;
                    bool exists = jacker != null && jacker.Exists();
                    bool dead = exists && jacker.IsDead;
                    if (failedHandle != 0)
                    {
                        failedJackers.Add(failedHandle);
                    }

                    lastJackerHandle = failedHandle;
                    lastJackFailure = jackStatus;
                    DebugUtils.Log(config, string.Format(StringTable.PursuitJackFailedLog(), failedHandle, jackStatus) + string.Format(StringTable.PursuitJackFailedDetail(), exists, dead));
                    carJack = null;
                    RetryCarJack(failedHandle, jackStatus);
                    return;
                }

                if (jacker != null && jacker.Exists() && !jacker.IsDead)
                {
                    PedSpeech.PlaySpeech(jacker, StringTable.SpeechJackFailed(), StringTable.SpeechParamsShouted());
                }

                Finish(StringTable.PursuitJackFailedStatus());
                return;
            }

            BeginDriveAway();
        }

        /// <summary>
        /// If the target is no longer usable, the state finishes at once. If no jacker can be
        /// picked now but unmarked passengers remain (seated or ragdolling), the method waits and
        /// logs once per wait. StartCarJack resets that flag. The state finishes only when every
        /// passenger has been marked failed.
        /// </summary>
        private void RetryCarJack(int previousHandle, string reason)
        {
            if (!IsVehicleUsable(targetVehicle))
            {
                DebugUtils.Log(config, string.Format(StringTable.PursuitVehicleLostLog(), previousHandle));
                Finish(StringTable.PursuitVehicleLostStatus());
                return;
            }

            Ped next = FindNextJacker();
            if (next != null)
            {
                StartCarJack(next, previousHandle, reason);
                return;
            }

            int remaining = CountRemainingCandidates();
            if (remaining > 0)
            {
                if (!loggedWaitingForCandidates)
                {
                    loggedWaitingForCandidates = true;
                    DebugUtils.Log(config, string.Format(StringTable.PursuitWaitingForCandidatesLog(), remaining) + StringTable.PursuitWaitingForCandidatesSuffix());
                }

                return;
            }

            DebugUtils.Log(config, string.Format(StringTable.PursuitCandidatesExhaustedLog(), failedJackers.Count) + StringTable.PursuitCandidatesExhaustedSuffix());
            Finish(StringTable.PursuitCandidatesExhaustedStatus());
        }

        /// <summary>
        /// Returns the eligible passenger nearest the target vehicle, or null when none is
        /// eligible.
        /// </summary>
        private Ped FindNextJacker()
        {
            return GetPassengers()
                .Where(ped => IsJackCandidate(ped))
                .OrderBy(ped => DistanceToTargetVehicle(ped))
                .FirstOrDefault();
        }

        /// <summary>
        /// Sitting inside the target vehicle keeps a jacker viable. Sitting in any other vehicle,
        /// ragdolling, or drifting past the distance limits from JackerDistanceSlack makes him not
        /// viable.
        /// </summary>
        private bool IsJackerViable(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return false;
            }

            if (PedVehicleActions.IsPedRagdolling(ped))
            {
                return false;
            }

            if (ped.IsInVehicle() && !ped.IsInVehicle(targetVehicle))
            {
                return false;
            }

            float distance = ped.Position.DistanceTo(targetVehicle.Position);
            return distance <= jackStartDistance + JackerDistanceSlack && distance <= JackerMaxDistance;
        }

        /// <summary>
        /// Counts living passengers not marked failed, whether seated or on foot, so passengers
        /// still in vehicles keep the retry loop waiting.
        /// </summary>
        private int CountRemainingCandidates()
        {
            return GetPassengers().Count(ped => !failedJackers.Contains(ped.Handle));
        }

        /// <summary>
        /// The query is lazy: each enumeration re-reads the passenger lists and alive state at that
        /// moment.
        /// </summary>
        private IEnumerable<Ped> GetPassengers()
        {
            return pursuers
                .SelectMany(pursuer => pursuer.Passengers ?? Enumerable.Empty<Ped>())
                .Where(ped => ped != null && ped.Exists() && !ped.IsDead)
                .GroupBy(ped => ped.Handle)
                .Select(group => group.First());
        }

        /// <summary>
        /// The reset parameter lets StartCarJack clear the combat state itself and then engage
        /// without clearing twice.
        /// </summary>
        private void EngageOnFootCrew(bool reset = true)
        {
            if (reset)
            {
                ClearCombatTasks();
            }

            foreach (Ped ped in pursuers
                .SelectMany(pursuer => pursuer.Passengers ?? Enumerable.Empty<Ped>())
                .Where(ped => IsOnFootCrewMember(ped))
                .GroupBy(ped => ped.Handle)
                .Select(group => group.First()))
            {
                EngagePed(ped, false);
            }
        }

        /// <summary>
        /// With opponents, each call goes to EngageNearestOpponent, which itself skips peds that
        /// still have a living target. Without opponents, a ped gets one CombatTask against the
        /// suspect, guarded by combatHandles until ClearCombatTasks runs. The jacker is skipped
        /// unless includeJacker is set.
        /// </summary>
        private void EngagePed(Ped ped, bool includeJacker = false)
        {
            if (ped == null
                || !ped.Exists()
                || ped.IsDead
                || ped.IsInVehicle()
                || (!includeJacker && jacker != null && ped.Handle == jacker.Handle))
            {
                return;
            }

            if (opponents.Count > 0)
            {
                EngageNearestOpponent(ped);
                return;
            }

            if (!combatHandles.Add(ped.Handle))
            {
                return;
            }

            ArmPed(ped);
            ActorAction action = new ActorAction
            {
                Type = StringTable.ActionTypeCombat()
            };
            action.Parameters[StringTable.ActionParamMode()] = StringTable.ActionParamModeValue();
            CombatTask task = new CombatTask(ped, jackTimeoutMs, suspect, config, action, null);
            task.OnEnter();
            combatTasks.Add(task);
            DebugUtils.Log(config, string.Format(StringTable.PursuitCombatStartedLog(), ped.Handle));
        }

        /// <summary>
        /// With opponents, on-foot crew are re-targeted when their current opponent has died. The
        /// ArmedCombatState is entered and not stepped afterwards. Without opponents, the stored
        /// CombatTasks are stepped until each reports done.
        /// </summary>
        private void ProcessCombat()
        {
            if (opponents.Count > 0)
            {
                foreach (Ped ped in pursuers
                    .SelectMany(pursuer => pursuer.Passengers ?? Enumerable.Empty<Ped>())
                    .Where(ped => IsOnFootCrewMember(ped))
                    .GroupBy(ped => ped.Handle)
                    .Select(group => group.First()))
                {
                    EngageNearestOpponent(ped);
                }

                return;
            }

            foreach (CombatTask task in combatTasks)
            {
                if (!task.IsDone)
                {
                    task.Process();
                }
            }
        }

        /// <summary>
        /// A ped keeps his current opponent while that opponent is alive. Otherwise he is given the
        /// nearest living opponent. When none remain, the stored target is removed.
        /// </summary>
        private void EngageNearestOpponent(Ped ped)
        {
            if (combatTargets.TryGetValue(ped.Handle, out Ped currentTarget) && currentTarget != null && currentTarget.Exists() && !currentTarget.IsDead)
            {
                return;
            }

            Ped opponent = opponents
                .Where(other => other != null && other.Exists() && !other.IsDead)
                .OrderBy(other => other.Position.DistanceTo(ped.Position))
                .FirstOrDefault();
            if (opponent == null)
            {
                combatTargets.Remove(ped.Handle);
                return;
            }

            ArmPed(ped);
            new ArmedCombatState(ped, 0, opponent, new ActorAction { Type = StringTable.ActionTypeArmedCombat() }, config, null).OnEnter();
            combatTargets[ped.Handle] = opponent;
            DebugUtils.Log(config, string.Format(StringTable.PursuitOpponentEngagedLog(), ped.Handle, opponent.Handle));
        }

        /// <summary>
        /// Clearing combatTargets makes the next EngageNearestOpponent call issue fresh orders even
        /// to peds whose previous target is still alive.
        /// </summary>
        private void ClearCombatTasks()
        {
            foreach (CombatTask task in combatTasks)
            {
                task.ExitState();
            }

            combatTasks.Clear();
            combatHandles.Clear();
            combatTargets.Clear();
        }

        /// <summary>
        /// The driver check is repeated because Finish is the only safe outcome if the jacker left
        /// the seat after the success check. Boarding flags are set before the escort, so
        /// EscortReadyPursuers skips vehicles still waiting for passengers. Setting
        /// nextDriveRefreshTime to 0 makes the first Ramming tick re-check at once.
        /// </summary>
        private void BeginDriveAway()
        {
            ClearCombatTasks();
            if (jacker == null || !jacker.Exists() || jacker.IsDead || !jacker.IsInVehicle(targetVehicle) || jacker.SeatIndex != VehicleSeat.Driver)
            {
                Finish(StringTable.PursuitDriverMissingStatus());
                return;
            }

            MarkPassengersToBoard();
            DriveToDestination();
            EscortReadyPursuers();
            nextDriveRefreshTime = 0;
            DebugUtils.Log(config, StringTable.PursuitDriveAwayLog());
            SetPhase(PursuitPhase.Ramming, StringTable.PursuitRammingStatus());
        }

        /// <summary>
        /// Seat indices 0 to capacity - 1 are tried, and the free seat whose entry point is closest
        /// to the ped is returned. Null means no free seat or an unusable vehicle, and the caller
        /// then falls back to VehicleSeat.Passenger.
        /// </summary>
        private static SeatCandidate FindNearestFreeSeat(Ped ped, Vehicle vehicle, string reason)
        {
            if (ped == null || !ped.Exists() || vehicle == null || !vehicle.Exists() || vehicle.IsDead || !vehicle.IsDriveable)
            {
                return null;
            }

            int capacity = vehicle.PassengerCapacity;
            if (capacity <= 0)
            {
                return null;
            }

            SeatCandidate best = null;
            for (int index = 0; index < capacity; index++)
            {
                VehicleSeat seat = (VehicleSeat)index;
                if (!PedQuery.IsSeatFree(vehicle, seat))
                {
                    continue;
                }

                float distance = ped.Position.DistanceTo(GetSeatEntryPoint(vehicle, seat));
                if (best == null || distance < best.Distance)
                {
                    best = new SeatCandidate
                    {
                        Vehicle = vehicle,
                        Seat = seat,
                        Distance = distance,
                        Reason = reason
                    };
                }
            }

            return best;
        }

        /// <summary>
        /// The offsets are in the vehicle's local frame and are converted to world coordinates by
        /// GET_OFFSET_FROM_ENTITY_IN_WORLD_COORDS. Two-wheeled vehicles use a single point behind
        /// the centre. Seats without their own case use the default point.
        /// </summary>
        private static Vector3 GetSeatEntryPoint(Vehicle vehicle, VehicleSeat seat)
        {
            Vector3 offset;
            if (PedVehicleActions.IsTwoWheeled(vehicle))
            {
                offset = new Vector3(0f, -0.65f, 0f);
            }
            else
            {
                switch (seat)
                {
                    case VehicleSeat.Passenger:
                        offset = new Vector3(0.9f, 0.45f, 0f);
                        break;
                    case VehicleSeat.LeftRear:
                        offset = new Vector3(-0.9f, -0.65f, 0f);
                        break;
                    case VehicleSeat.RightRear:
                        offset = new Vector3(0.9f, -0.65f, 0f);
                        break;
                    default:
                        offset = new Vector3(0f, -0.8f, 0f);
                        break;
                }
            }

            return Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_IN_WORLD_COORDS, vehicle.Handle, offset.X, offset.Y, offset.Z);
        }

        /// <summary>
        /// Every living passenger except the jacker who is not inside the target vehicle is flagged
        /// to board. Passengers already seated in their own pursuer vehicle are also flagged, and
        /// UpdateBoarding counts them as aboard immediately.
        /// </summary>
        private void MarkPassengersToBoard()
        {
            foreach (PursuitTarget pursuer in pursuers)
            {
                if (pursuer?.Passengers == null)
                {
                    continue;
                }

                foreach (Ped passenger in pursuer.Passengers)
                {
                    if (passenger == null || !passenger.Exists() || passenger.IsDead)
                    {
                        continue;
                    }

                    if (jacker != null && passenger.Handle == jacker.Handle)
                    {
                        continue;
                    }

                    if (passenger.IsInVehicle(targetVehicle))
                    {
                        boardingPassengers.Remove(passenger.Handle);
                    }
                    else
                    {
                        boardingPassengers.Add(passenger.Handle);
                    }
                }
            }
        }

        /// <summary>
        /// The pursuit finishes once the target is escapeDistance in a straight line from
        /// startPosition and no vehicle is waiting for boarders. With escapeDistance 200, boarding
        /// at 250 delays the finish until boarding completes. Surrender replaces the finish only
        /// with opponents and a cuffed player.
        /// </summary>
        private void ProcessRamming()
        {
            bool boarding = UpdateBoarding();
            if (targetVehicle.Position.DistanceTo(startPosition) >= escapeDistance && !boarding)
            {
                if (hasOpponents && IsPlayerCuffed())
                {
                    BeginSurrender();
                    return;
                }

                Finish(StringTable.PursuitEscapedStatus());
                return;
            }

            if (Game.GameTime < nextDriveRefreshTime)
            {
                return;
            }

            nextDriveRefreshTime = Game.GameTime + DriveRefreshIntervalMs;
            // Every DriveRefreshIntervalMs, a jacker-driven target moving slower than 2 is given
            // the drive order again. A ready pursuer sitting nearly still while the target moves
            // faster than 2 gets its escort order again.
            if (jacker != null && jacker.Exists() && jacker.IsInVehicle(targetVehicle) && jacker.SeatIndex == VehicleSeat.Driver && targetVehicle.Speed < 2f)
            {
                DriveToDestination();
            }

            foreach (PursuitTarget pursuer in pursuers)
            {
                if (IsPursuerValid(pursuer)
                    && pursuer.Driver.IsInVehicle(pursuer.Vehicle)
                    && IsReadyToEscort(pursuer)
                    && pursuer.Vehicle.Speed < 1f
                    && targetVehicle.Speed > 2f)
                {
                    EscortTarget(pursuer);
                }
            }
        }

        /// <summary>
        /// Returns true while any valid pursuer is still waiting for its driver or boarders.
        /// Trackers of pursuers that became invalid are released. A flagged passenger found in some
        /// other vehicle is dropped from boarding instead of being pulled out.
        /// </summary>
        private bool UpdateBoarding()
        {
            bool anyBoarding = false;
            foreach (PursuitTarget pursuer in pursuers)
            {
                if (!IsPursuerValid(pursuer))
                {
                    ReleaseTracker(pursuer);
                    continue;
                }

                List<Ped> boarders = new List<Ped>();
                if (pursuer.Passengers != null)
                {
                    foreach (Ped passenger in pursuer.Passengers)
                    {
                        if (passenger == null || !passenger.Exists() || passenger.IsDead)
                        {
                            continue;
                        }

                        bool mustBoard = boardingPassengers.Contains(passenger.Handle);
                        if (mustBoard && passenger.IsInVehicle() && !passenger.IsInVehicle(pursuer.Vehicle))
                        {
                            boardingPassengers.Remove(passenger.Handle);
                            mustBoard = false;
                        }

                        if (mustBoard)
                        {
                            boarders.Add(passenger);
                        }
                    }
                }

                bool driverSeated = pursuer.Driver.IsInVehicle(pursuer.Vehicle) && pursuer.Driver.SeatIndex == VehicleSeat.Driver;
                // All returns true for an empty list, so a vehicle with no boarders counts as
                // ready as soon as its driver is seated.
                bool allAboard = boarders.All(ped => ped.IsInVehicle(pursuer.Vehicle) && ped.SeatIndex != VehicleSeat.Driver);
                if (driverSeated && allAboard)
                {
                    // A tracker exists only if the vehicle waited for boarding on an earlier tick.
                    // Releasing it and starting the escort happens once, when that wait ends.
                    // Vehicles that never waited were already escorted by BeginDriveAway.
                    if (trackers.ContainsKey(pursuer.Vehicle.Handle))
                    {
                        ReleaseTracker(pursuer);
                        EscortTarget(pursuer);
                        DebugUtils.Log(config, string.Format(StringTable.PursuitBoardedLog(), pursuer.Vehicle.Handle, pursuer.Driver.Handle, boarders.Count));
                    }

                    continue;
                }

                anyBoarding = true;
                VehicleTracker tracker = GetTracker(pursuer);
                // The vehicle is held in place on every tick until boarding completes, so the
                // driver's escort task does not pull away from boarders.
                Function.Call(Hash.BRING_VEHICLE_TO_HALT, pursuer.Vehicle.Handle, 1f, 2, false);
                // While the driver is out, all seat entries are cancelled and only the driver is
                // sent back, at most once per RefreshIntervalMs. Boarders resume once he is
                // seated.
                if (!driverSeated)
                {
                    foreach (SeatEntry entry in tracker.SeatEntries.Values)
                    {
                        entry?.ExitState();
                    }

                    tracker.SeatEntries.Clear();
                    if (Game.GameTime >= tracker.NextDriverOrderTime
                        && !PedVehicleActions.IsEnteringVehicle(pursuer.Driver)
                        && !PedVehicleActions.IsPedRagdolling(pursuer.Driver))
                    {
                        PedVehicleActions.SeatPedInVehicle(pursuer.Driver, pursuer.Vehicle, VehicleSeat.Driver, 60000, 3f);
                        tracker.NextDriverOrderTime = Game.GameTime + RefreshIntervalMs;
                        DebugUtils.Log(config, string.Format(StringTable.PursuitDriverReturnLog(), pursuer.Driver.Handle, pursuer.Vehicle.Handle, pursuer.Driver.Position.DistanceTo(pursuer.Vehicle.Position)));
                    }

                    continue;
                }

                Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, pursuer.Driver.Handle, pursuer.Vehicle.Handle, 27, 2500);
                foreach (Ped boarder in boarders)
                {
                    if (boarder.IsInVehicle(pursuer.Vehicle) && boarder.SeatIndex != VehicleSeat.Driver)
                    {
                        if (tracker.SeatEntries.TryGetValue(boarder.Handle, out SeatEntry finishedEntry))
                        {
                            finishedEntry?.ExitState();
                            tracker.SeatEntries.Remove(boarder.Handle);
                        }

                        continue;
                    }

                    // A finished entry, whether it succeeded or timed out, is disposed and the
                    // boarder must wait 1200 ms before a new attempt.
                    if (tracker.SeatEntries.TryGetValue(boarder.Handle, out SeatEntry activeEntry) && activeEntry != null)
                    {
                        if (!activeEntry.IsDone)
                        {
                            activeEntry.Process();
                        }

                        if (activeEntry.IsDone)
                        {
                            activeEntry.ExitState();
                            tracker.SeatEntries.Remove(boarder.Handle);
                            tracker.NextEntryTimes[boarder.Handle] = Game.GameTime + 1200;
                        }
                    }

                    // A boarder with no stored time gets 0, so his first entry attempt starts at
                    // once.
                    tracker.NextEntryTimes.TryGetValue(boarder.Handle, out int nextEntryTime);
                    if (!tracker.SeatEntries.ContainsKey(boarder.Handle)
                        && Game.GameTime >= nextEntryTime
                        && !PedVehicleActions.IsPedRagdolling(boarder))
                    {
                        // Each new attempt re-picks the nearest free seat, because seats may have
                        // been taken since the last attempt. It is followed by a shout, a horn and
                        // a signal from the driver. The 2500 ms entry time also throttles the horn
                        // and speech.
                        SeatCandidate candidate = FindNearestFreeSeat(boarder, pursuer.Vehicle, StringTable.PursuitBoardReason());
                        VehicleSeat seat = candidate?.Seat ?? VehicleSeat.Passenger;
                        SeatEntry newEntry = new SeatEntry(boarder, SeatEntryTimeoutMs, pursuer.Vehicle, seat);
                        newEntry.OnEnter();
                        tracker.SeatEntries[boarder.Handle] = newEntry;
                        tracker.NextEntryTimes[boarder.Handle] = Game.GameTime + RefreshIntervalMs;
                        PedSpeech.PlaySpeech(pursuer.Driver, StringTable.SpeechHurryUp(), StringTable.SpeechParamsShouted());
                        pursuer.Vehicle.SoundHorn(600);
                        PedQuery.SignalFromVehicle(pursuer.Driver, pursuer.Vehicle, 2500, false, false);
                        DebugUtils.Log(config, string.Format(StringTable.PursuitPassengerBoardLog(), boarder.Handle, pursuer.Vehicle.Handle, boarder.Position.DistanceTo(pursuer.Vehicle.Position)));
                    }
                }
            }

            return anyBoarding;
        }

        /// <summary>
        /// Creates the tracker on first use. Its existence is what UpdateBoarding later checks to
        /// detect the end of a boarding wait.
        /// </summary>
        private VehicleTracker GetTracker(PursuitTarget pursuer)
        {
            if (trackers.TryGetValue(pursuer.Vehicle.Handle, out VehicleTracker tracker))
            {
                return tracker;
            }

            tracker = new VehicleTracker
            {
                Target = pursuer,
                NextDriverOrderTime = 0
            };
            trackers[pursuer.Vehicle.Handle] = tracker;
            return tracker;
        }

        /// <summary>
        /// Active seat entries are exited before removal so no boarder is left with a running entry
        /// task.
        /// </summary>
        private void ReleaseTracker(PursuitTarget pursuer)
        {
            if (pursuer?.Vehicle == null)
            {
                return;
            }

            if (!trackers.TryGetValue(pursuer.Vehicle.Handle, out VehicleTracker tracker))
            {
                return;
            }

            foreach (SeatEntry entry in tracker.SeatEntries.Values)
            {
                entry?.ExitState();
            }

            tracker.SeatEntries.Clear();
            trackers.Remove(pursuer.Vehicle.Handle);
        }

        /// <summary>
        /// Disposes of every tracker's seat entries. It is called from both Finish and OnExit.
        /// </summary>
        private void ClearTrackers()
        {
            foreach (VehicleTracker tracker in trackers.Values)
            {
                foreach (SeatEntry entry in tracker.SeatEntries.Values)
                {
                    entry?.ExitState();
                }

                tracker.SeatEntries.Clear();
            }

            trackers.Clear();
        }

        /// <summary>
        /// Callers confirm the jacker is seated as driver before calling, since jacker is
        /// dereferenced without checks. SET_PED_KEEP_TASK keeps the long-range drive running
        /// without being re-issued every tick.
        /// </summary>
        private void DriveToDestination()
        {
            targetVehicle.IsEngineRunning = true;
            Function.Call(Hash.SET_DRIVER_ABILITY, jacker.Handle, 1f);
            Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, jacker.Handle, DriveAwayAggressiveness);
            Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, jacker.Handle, targetVehicle.Handle, destination.X, destination.Y, destination.Z, driveSpeed, DriveAwayDrivingStyle, 15f);
            Function.Call(Hash.SET_DRIVE_TASK_DRIVING_STYLE, jacker.Handle, DriveAwayDrivingStyle);
            Function.Call(Hash.SET_PED_KEEP_TASK, jacker.Handle, true);
        }

        /// <summary>
        /// Escorts every valid pursuer with a seated driver and ignores boarding state.
        /// ParkAndLeave uses it.
        /// </summary>
        private void EscortWithAllPursuers()
        {
            foreach (PursuitTarget pursuer in pursuers)
            {
                if (IsPursuerValid(pursuer) && pursuer.Driver.IsInVehicle(pursuer.Vehicle))
                {
                    EscortTarget(pursuer);
                }
            }
        }

        private void EscortReadyPursuers()
        {
            foreach (PursuitTarget pursuer in pursuers)
            {
                if (IsReadyToEscort(pursuer))
                {
                    EscortTarget(pursuer);
                }
            }
        }

        /// <summary>
        /// False while any flagged passenger of this vehicle is not yet in a non-driver seat of it.
        /// Passengers not flagged for boarding are ignored.
        /// </summary>
        private bool IsReadyToEscort(PursuitTarget pursuer)
        {
            if (!IsPursuerValid(pursuer) || !pursuer.Driver.IsInVehicle(pursuer.Vehicle) || pursuer.Driver.SeatIndex != VehicleSeat.Driver)
            {
                return false;
            }

            if (pursuer.Passengers == null)
            {
                return true;
            }

            foreach (Ped passenger in pursuer.Passengers)
            {
                if (passenger == null || !passenger.Exists() || passenger.IsDead || !boardingPassengers.Contains(passenger.Handle))
                {
                    continue;
                }

                if (!passenger.IsInVehicle(pursuer.Vehicle) || passenger.SeatIndex == VehicleSeat.Driver)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The last argument is at least 20 and otherwise twice escortDistance: an escortDistance
        /// of 3 gives 20, and 15 gives 30.
        /// </summary>
        private void EscortTarget(PursuitTarget pursuer)
        {
            int mode = GetEscortMode(pursuer);
            pursuer.Vehicle.IsEngineRunning = true;
            Function.Call(Hash.SET_DRIVER_ABILITY, pursuer.Driver.Handle, 1f);
            Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, pursuer.Driver.Handle, 0.9f);
            Function.Call(Hash.TASK_VEHICLE_ESCORT, pursuer.Driver.Handle, pursuer.Vehicle.Handle, targetVehicle.Handle, mode, driveSpeed, FollowDrivingStyle, escortDistance, 0, Math.Max(20f, escortDistance * 2f));
            Function.Call(Hash.SET_DRIVE_TASK_DRIVING_STYLE, pursuer.Driver.Handle, FollowDrivingStyle);
            Function.Call(Hash.SET_PED_KEEP_TASK, pursuer.Driver.Handle, true);
        }

        /// <summary>
        /// The lead gets 0, the first non-lead pursuer in list order gets 1, and the rest get 2.
        /// With pursuers [A, B, C] and B as lead, A gets 1 and C gets 2.
        /// </summary>
        private int GetEscortMode(PursuitTarget pursuer)
        {
            if (pursuer == leadPursuer)
            {
                return 0;
            }

            int index = 0;
            foreach (PursuitTarget other in pursuers)
            {
                if (other == leadPursuer)
                {
                    continue;
                }

                if (other == pursuer)
                {
                    return index == 0 ? 1 : 2;
                }

                index++;
            }

            return 2;
        }

        /// <summary>
        /// Does nothing unless the jacker is alive and inside the usable target vehicle. It
        /// replaces the destination drive with wandering and has every pursuer escort.
        /// KeepTaskWhenMarkedAsNoLongerNeeded lets these orders persist after the peds are
        /// released.
        /// </summary>
        public void ParkAndLeave()
        {
            if (jacker == null || !jacker.Exists() || jacker.IsDead || !IsVehicleUsable(targetVehicle) || !jacker.IsInVehicle(targetVehicle))
            {
                return;
            }

            targetVehicle.IsEngineRunning = true;
            Function.Call(Hash.SET_DRIVER_ABILITY, jacker.Handle, 1f);
            Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, jacker.Handle, DriveAwayAggressiveness);
            Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, jacker.Handle, targetVehicle.Handle, driveSpeed, DriveAwayDrivingStyle);
            Function.Call(Hash.SET_DRIVE_TASK_DRIVING_STYLE, jacker.Handle, DriveAwayDrivingStyle);
            Function.Call(Hash.SET_PED_KEEP_TASK, jacker.Handle, true);
            jacker.KeepTaskWhenMarkedAsNoLongerNeeded = true;
            EscortWithAllPursuers();
            foreach (PursuitTarget pursuer in pursuers)
            {
                if (pursuer?.Driver != null && pursuer.Driver.Exists() && !pursuer.Driver.IsDead)
                {
                    pursuer.Driver.KeepTaskWhenMarkedAsNoLongerNeeded = true;
                }
            }

            DebugUtils.Log(config, StringTable.PursuitParkAndLeaveLog());
        }

        private void BeginSurrender()
        {
            SetPhase(PursuitPhase.Surrender, StringTable.PursuitSurrenderStatus());
            DebugUtils.Log(config, StringTable.PursuitSurrenderLog());
        }

        /// <summary>
        /// Each tick this runs in order. It ends if the player is gone or no longer cuffed, and
        /// waits while the player is in a vehicle. It then picks an arrester and halts his vehicle.
        /// Next it gets him out once the vehicle is slower than 1.5, and waits until the player is
        /// still. Finally it runs the arrest. A failed arrest marks the arrester, and the next tick
        /// picks another.
        /// </summary>
        private void ProcessSurrender()
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead)
            {
                Finish(StringTable.PursuitPlayerGoneStatus());
                return;
            }

            if (!IsPlayerCuffed())
            {
                Finish(StringTable.PursuitPlayerFreedStatus());
                return;
            }

            if (player.IsInVehicle())
            {
                Status = StringTable.PursuitPlayerInVehicleStatus();
                if (!loggedArrestWait)
                {
                    loggedArrestWait = true;
                    string vehicleHandle = player.CurrentVehicle?.Handle.ToString() ?? StringTable.TextSlot104();
                    DebugUtils.Log(config, string.Format(StringTable.PursuitPlayerInVehicleLog(), player.Handle, vehicleHandle));
                }

                return;
            }

            // A new arrester is chosen only when there is none or the current one has died. If no
            // candidate is left, the state finishes.
            if (arrestingPed == null || !arrestingPed.Exists() || arrestingPed.IsDead)
            {
                FindArrester(player);
                if (arrestingPed == null)
                {
                    DebugUtils.Log(config, StringTable.PursuitNoArresterLog());
                    Finish(StringTable.PursuitNoArresterStatus());
                    return;
                }
            }

            if (arrestPursuer?.Vehicle != null
                && arrestPursuer.Vehicle.Exists()
                && arrestPursuer.Driver != null
                && arrestPursuer.Driver.Exists()
                && arrestPursuer.Driver.IsInVehicle(arrestPursuer.Vehicle))
            {
                HaltPursuer(arrestPursuer);
            }

            if (arrestingPed.IsInVehicle())
            {
                Vehicle vehicle = arrestingPed.CurrentVehicle;
                if (vehicle == null || !vehicle.Exists())
                {
                    AbandonArrester(StringTable.PursuitArresterVehicleGone());
                    return;
                }

                if (vehicle.Speed > 1.5f)
                {
                    Status = string.Format(StringTable.PursuitArresterStoppingStatus(), vehicle.Speed);
                    return;
                }

                // The leave order is sent only while GET_IS_TASK_ACTIVE reports false for the
                // queried task, so it is not sent again on every tick.
                if (!Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, arrestingPed.Handle, 162))
                {
                    PedUtils.TaskLeaveVehicle(config, arrestingPed, vehicle, 0, StringTable.PursuitArresterExitReason());
                }

                if (!loggedArrestExit)
                {
                    loggedArrestExit = true;
                    DebugUtils.Log(config, string.Format(StringTable.PursuitArresterExitLog(), arrestingPed.Handle, vehicle.Handle));
                }

                Status = StringTable.PursuitArresterExitStatus();
                return;
            }

            // The player counts as still only when the native reports it, velocity is at most 0.15
            // and he is neither ragdolling nor getting up.
            bool playerStill = Function.Call<bool>(Hash.IS_PED_STILL, player.Handle)
                && player.Velocity.Length() <= 0.15f
                && !player.IsRagdoll
                && !player.IsGettingUp;
            if (!playerStill)
            {
                Status = StringTable.PursuitWaitForStillStatus();
                if (!loggedArrestWait)
                {
                    loggedArrestWait = true;
                    DebugUtils.Log(config, string.Format(StringTable.PursuitWaitForStillLog(), player.Handle) + string.Format(StringTable.PursuitWaitForStillDetail(), player.Velocity.Length(), player.IsRagdoll, player.IsGettingUp));
                }

                return;
            }

            // One ArrestState4 is created per arrester and kept across ticks until it reports
            // done.
            if (arrest == null)
            {
                loggedArrestWait = false;
                arrest = new ArrestState4(arrestingPed, player, config);
                arrest.OnEnter();
            }

            if (!arrest.IsDone)
            {
                arrest.Process();
            }

            Status = arrest.Status;
            if (!arrest.IsDone)
            {
                return;
            }

            bool restrained = arrest.GetRestraintDone();
            arrest.ExitState();
            arrest = null;
            if (restrained)
            {
                Finish(StringTable.PursuitArrestDoneStatus());
                return;
            }

            AbandonArrester(StringTable.PursuitArrestFailedReason());
        }

        /// <summary>
        /// Living passengers of all pursuers are ranked first by distance to the player, excluding
        /// failed arresters. Drivers are considered only when no passenger qualifies, and the
        /// jacker is excluded from them. The log flags are reset so a new arrester's waits are
        /// logged again.
        /// </summary>
        private void FindArrester(Ped player)
        {
            arrestPursuer = null;
            arrestingPed = null;
            float bestDistance = float.MaxValue;
            foreach (PursuitTarget pursuer in pursuers)
            {
                foreach (Ped passenger in pursuer.Passengers ?? Enumerable.Empty<Ped>())
                {
                    if (passenger == null || !passenger.Exists() || passenger.IsDead || failedArresters.Contains(passenger.Handle))
                    {
                        continue;
                    }

                    float distance = passenger.Position.DistanceTo(player.Position);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        arrestPursuer = pursuer;
                        arrestingPed = passenger;
                    }
                }
            }

            if (arrestingPed == null)
            {
                foreach (PursuitTarget pursuer in pursuers)
                {
                    Ped driver = pursuer?.Driver;
                    if (driver == null || !driver.Exists() || driver.IsDead || driver == jacker || failedArresters.Contains(driver.Handle))
                    {
                        continue;
                    }

                    float distance = driver.Position.DistanceTo(player.Position);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        arrestPursuer = pursuer;
                        arrestingPed = driver;
                    }
                }
            }

            if (arrestingPed == null)
            {
                return;
            }

            loggedArrestExit = false;
            loggedArrestWait = false;
            string vehicleHandle = arrestPursuer?.Vehicle?.Handle.ToString() ?? StringTable.TextSlot104();
            DebugUtils.Log(config, string.Format(StringTable.PursuitArresterChosenLog(), arrestingPed.Handle) + string.Format(StringTable.PursuitArresterChosenDetail(), vehicleHandle, bestDistance, arrestingPed.IsInVehicle()));
        }

        /// <summary>
        /// The arrester is marked so FindArrester skips him. The arrest and the selection are then
        /// cleared, so ProcessSurrender chooses again on the next tick.
        /// </summary>
        private void AbandonArrester(string reason)
        {
            if (arrestingPed != null && arrestingPed.Exists())
            {
                failedArresters.Add(arrestingPed.Handle);
            }

            string pedHandle = arrestingPed?.Handle.ToString() ?? StringTable.TextSlot104();
            DebugUtils.Log(config, StringTable.PursuitArresterDroppedLog() + pedHandle + StringTable.PursuitArresterDroppedMiddle() + reason + StringTable.PursuitArresterDroppedSuffix());
            arrest?.ExitState();
            arrest = null;
            arrestingPed = null;
            arrestPursuer = null;
            loggedArrestExit = false;
            loggedArrestWait = false;
        }

        private static bool IsPlayerCuffed()
        {
            Ped player = Game.Player.Character;
            return player != null && player.Exists() && Function.Call<bool>(Hash.IS_PED_CUFFED, player.Handle);
        }

        /// <summary>
        /// The blip is added only for a usable target. Its appearance is set only if AddBlip
        /// returned an existing blip.
        /// </summary>
        private void CreateVehicleBlip()
        {
            if (!IsVehicleUsable(targetVehicle))
            {
                return;
            }

            vehicleBlip = targetVehicle.AddBlip();
            if (vehicleBlip == null || !vehicleBlip.Exists())
            {
                return;
            }

            vehicleBlip.Sprite = TargetBlipSprite;
            vehicleBlip.Color = BlipColor.Red;
            vehicleBlip.Scale = 0.85f;
            Function.Call(Hash.SET_BLIP_FLASHES, vehicleBlip.Handle, true);
        }

        private void RemoveVehicleBlip()
        {
            if (vehicleBlip != null && vehicleBlip.Exists())
            {
                vehicleBlip.Delete();
            }

            vehicleBlip = null;
        }

        /// <summary>
        /// Only passengers still inside a vehicle are handled here. A passenger keeps his current
        /// target while it is alive. Otherwise he targets the nearest living opponent within
        /// NearbyRange. A passenger with no opponent in range, or who could not be given a firearm,
        /// gets no order this call.
        /// </summary>
        private void EngageOpponentsFromVehicles()
        {
            if (opponents.Count == 0)
            {
                return;
            }

            foreach (Ped crewPed in pursuers
                .SelectMany(pursuer => pursuer.Passengers ?? Enumerable.Empty<Ped>())
                .Where(ped => ped != null && ped.Exists() && !ped.IsDead && ped.IsInVehicle())
                .GroupBy(ped => ped.Handle)
                .Select(group => group.First()))
            {
                if (crewCombatTargets.TryGetValue(crewPed.Handle, out Ped currentTarget) && currentTarget != null && currentTarget.Exists() && !currentTarget.IsDead)
                {
                    continue;
                }

                Ped nearest = null;
                float nearestDistance = float.MaxValue;
                foreach (Ped opponent in opponents)
                {
                    if (opponent == null || !opponent.Exists() || opponent.IsDead)
                    {
                        continue;
                    }

                    float distance = opponent.Position.DistanceTo(crewPed.Position);
                    if (distance <= NearbyRange && distance < nearestDistance)
                    {
                        nearest = opponent;
                        nearestDistance = distance;
                    }
                }

                if (nearest == null || !ArmPed(crewPed))
                {
                    continue;
                }

                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, crewPed.Handle, 52, true);
                Function.Call(Hash.SET_PED_SHOOT_RATE, crewPed.Handle, 1000);
                PedUtils.TaskCombatPed(config, crewPed, nearest, 16, StringTable.PursuitCrewCombatReason(), StringTable.PursuitCrewCombatSource());
                crewCombatTargets[crewPed.Handle] = nearest;
                DebugUtils.Log(config, string.Format(StringTable.PursuitCrewCombatLog(), crewPed.Handle, nearest.Handle));
            }
        }

        /// <summary>
        /// If the ped holds no firearm, the equip helper is tried and the check is repeated. An
        /// empty weapon is given 24 rounds. Returns false when no firearm can be found.
        /// </summary>
        private bool ArmPed(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return false;
            }

            Weapon weapon = GetFirearm(ped);
            if (weapon == null)
            {
                PedUtils.EquipWeapon(config, ped, false);
                weapon = GetFirearm(ped);
            }

            if (weapon == null)
            {
                DebugUtils.Log(config, string.Format(StringTable.PursuitNoFirearmLog(), ped.Handle));
                return false;
            }

            if (Function.Call<int>(Hash.GET_AMMO_IN_PED_WEAPON, ped.Handle, (uint)weapon.Hash) <= 0)
            {
                Function.Call(Hash.SET_PED_AMMO, ped.Handle, (uint)weapon.Hash, 24);
            }

            Function.Call(Hash.SET_CURRENT_PED_WEAPON, ped.Handle, (uint)weapon.Hash, true);
            return true;
        }

        /// <summary>
        /// Returns the first present weapon, in enumeration order, that is not unarmed, melee or
        /// thrown.
        /// </summary>
        private static Weapon GetFirearm(Ped ped)
        {
            foreach (Weapon weapon in ped.Weapons)
            {
                if (weapon != null
                    && weapon.IsPresent
                    && weapon.Hash != WeaponHash.Unarmed
                    && weapon.Group != WeaponGroup.Unarmed
                    && weapon.Group != WeaponGroup.Melee
                    && weapon.Group != WeaponGroup.Thrown)
                {
                    return weapon;
                }
            }

            return null;
        }

        /// <summary>
        /// Requires an existing, alive and driveable vehicle and an existing, living driver. It
        /// does not check that the driver is seated; callers test that separately.
        /// </summary>
        private static bool IsPursuerValid(PursuitTarget pursuer)
        {
            return pursuer != null
                && pursuer.Vehicle != null
                && pursuer.Vehicle.Exists()
                && !pursuer.Vehicle.IsDead
                && pursuer.Vehicle.IsDriveable
                && pursuer.Driver != null
                && pursuer.Driver.Exists()
                && !pursuer.Driver.IsDead;
        }

        /// <summary>
        /// Returns the first living passenger in list order. The seat he occupies is not
        /// considered.
        /// </summary>
        private static Ped GetFirstPassenger(PursuitTarget pursuer)
        {
            if (pursuer == null)
            {
                return null;
            }

            List<Ped> passengers = pursuer.Passengers;
            if (passengers == null)
            {
                return null;
            }

            return passengers.FirstOrDefault(ped => ped != null && ped.Exists() && !ped.IsDead);
        }

        private static bool IsVehicleUsable(Vehicle vehicle)
        {
            return vehicle != null && vehicle.Exists() && !vehicle.IsDead && vehicle.IsDriveable;
        }

        /// <summary>
        /// Assigns both the phase and the status, then logs the change.
        /// </summary>
        private void SetPhase(PursuitPhase newPhase, string status)
        {
            phase = newPhase;
            Status = status;
            string suspectHandle = suspect?.Handle.ToString() ?? StringTable.TextSlot104();
            DebugUtils.Log(config, string.Format(StringTable.PursuitPhaseChangedLog(), newPhase, suspectHandle, pursuers.Count));
        }

        /// <summary>
        /// IsDone makes repeated calls harmless, so any failure path can call this. The suspect is
        /// released both from event blocking and from the PedQuery reservation made in OnEnter.
        /// </summary>
        private void Finish(string status)
        {
            if (IsDone)
            {
                return;
            }

            Status = status;
            ClearCombatTasks();
            arrest?.ExitState();
            arrest = null;
            ReleaseSuspect();
            PedQuery.ReleasePed(suspect?.Handle ?? 0);
            RemoveVehicleBlip();
            ClearTrackers();
            IsDone = true;
            DebugUtils.Log(config, StringTable.PursuitFinishedLog() + status);
        }

        /// <summary>
        /// Performs the same cleanup as Finish but leaves IsDone and Status unchanged.
        /// </summary>
        public override void OnExit()
        {
            ClearCombatTasks();
            arrest?.ExitState();
            arrest = null;
            ReleaseSuspect();
            PedQuery.ReleasePed(suspect?.Handle ?? 0);
            RemoveVehicleBlip();
            ClearTrackers();
        }

        /// <summary>
        /// Only a living suspect is reset. Both the property and the native are set back to allow
        /// events again.
        /// </summary>
        private void ReleaseSuspect()
        {
            if (suspect == null || !suspect.Exists() || suspect.IsDead)
            {
                return;
            }

            suspect.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, suspect.Handle, false);
        }

        private float DistanceToTarget(PursuitTarget pursuer)
        {
            return pursuer.Vehicle.Position.DistanceTo(targetVehicle.Position);
        }

        /// <summary>
        /// A candidate must not be marked failed, must be on foot and must not be ragdolling. It is
        /// used by FindNextJacker.
        /// </summary>
        private bool IsJackCandidate(Ped ped)
        {
            return !failedJackers.Contains(ped.Handle) && !ped.IsInVehicle() && !PedVehicleActions.IsPedRagdolling(ped);
        }

        private float DistanceToTargetVehicle(Ped ped)
        {
            return ped.Position.DistanceTo(targetVehicle.Position);
        }

        /// <summary>
        /// True for a living on-foot ped who is not the current jacker. A null jacker excludes no
        /// one.
        /// </summary>
        private bool IsOnFootCrewMember(Ped ped)
        {
            if (ped != null && ped.Exists() && !ped.IsDead)
            {
                if (jacker == null || ped.Handle != jacker.Handle)
                {
                    return !ped.IsInVehicle();
                }
            }

            return false;
        }
    }
}
