/*
 * Gets a ped into a vehicle seat as part of an interaction. Peds coordinate through the static
 * SeatOwners and SeatOwnerTimes claim tables so that two of them do not head for the same seat.
 * OnEnter and each Process call resolve a target vehicle, reserve a seat and issue an enter task.
 * Once seated, HandleInVehicle decides whether to drive off, wait for passengers or finish. When
 * no vehicle resolves, the state runs an approach sequence instead: walk to a gather point, phone,
 * idle and spawn a backup car until a seat appears or time runs out. OnExit drops the claim.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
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

namespace Interactions
{
    /// <summary>
    /// Non-blocking state built on StateBase. OnEnter runs first, Process advances the work on each
    /// call until IsDone is set, and OnExit releases whatever seat claim this instance still holds.
    /// </summary>
    internal class BackupVehicleState : StateBase
    {
        public override string DisplayName => StringTable.CJe();
        public override Color DebugColor => Color.Teal;
        public override bool IsBlocking => false;

        private Interaction interaction;
        private readonly Config config;
        /// <summary>
        /// Vehicle currently aimed at. Many paths reassign it: ResolveTargetVehicle, the seat
        /// reservation methods, backup spawning and the approach scan. It can therefore drift away
        /// from assignedVehicle.
        /// </summary>
        private Vehicle targetVehicle;
        /// <summary>
        /// None means no seat is reserved. IssueEnterTask does nothing while it stays None.
        /// </summary>
        private VehicleSeat targetSeat = VehicleSeat.None;
        /// <summary>
        /// Game time of the last enter or shuffle task. Retries are throttled to one per
        /// EnterRetryMs (3000 ms).
        /// </summary>
        private int lastEnterTaskTime;
        /// <summary>
        /// Set on the first HandleInVehicle call in the driver seat. driverWaitStartTime then caps
        /// the wait for pending passengers at DriverWaitTimeoutMs.
        /// </summary>
        private bool driverWaitStarted;
        private int driverWaitStartTime;
        /// <summary>
        /// Zero means no seat-less period is being timed. Otherwise it holds the start of that
        /// period, which Process uses to space backup requests.
        /// </summary>
        private int noSeatSince;
        /// <summary>
        /// The key this instance actually wrote into SeatOwners. ReleaseClaim removes only this
        /// key, and only while this ped still owns it.
        /// </summary>
        private string claimedSeatKey;
        private int nextBackupRequestTime;
        /// <summary>
        /// Key of targetSeat on targetVehicle. Process compares it before and after a
        /// re-reservation to detect that the seat changed.
        /// </summary>
        private string targetSeatKey;
        /// <summary>
        /// Seat key of the last enter task. A repeat for the same key within EnterRetryMs is
        /// skipped by IssueEnterTask.
        /// </summary>
        private string lastEnterSeatKey;
        /// <summary>
        /// Counted from StartTime and again from each ResetApproach. Once it passes, a ped not in
        /// arrestDriverOnly mode releases its claim and wanders off.
        /// </summary>
        private const int EnterTimeoutMs = 25000;
        private const int DriverWaitTimeoutMs = 10000;
        private const int EnterRetryMs = 3000;
        private const int BackupCooldownMs = 6000;
        /// <summary>
        /// TryEnterAnyFreeSeat only targets non-assigned vehicles within this distance. The
        /// assigned vehicle is accepted at any distance.
        /// </summary>
        private const float DirectEntryRange = 4f;
        private const float EnterMoveSpeed = 1.5f;
        /// <summary>
        /// A claim older than this, or one whose owner entity no longer exists, is treated as free
        /// by IsSeatClaimedByOther, ClaimSeat and PruneStaleClaims.
        /// </summary>
        private const int ClaimExpiryMs = 10000;
        private const int BackupRequestIntervalMs = 6000;
        /// <summary>
        /// CheckVehicleLeftWithoutPed gives up on the ally vehicle when it is farther than
        /// LeftBehindDistance, or moving faster than DepartingSpeed while farther than
        /// DepartingDistance.
        /// </summary>
        private const float LeftBehindDistance = 45f;
        private const float DepartingSpeed = 8f;
        private const float DepartingDistance = 18f;
        /// <summary>
        /// ScoreVehicle adds 120 points at or below this speed.
        /// </summary>
        private const float StationarySpeed = 1.3f;
        /// <summary>
        /// During the approach, the backup patrol vehicle counts as reached once it is within this
        /// distance of gatherPoint.
        /// </summary>
        private const float BackupPatrolReach = 30f;
        private const float ApproachVehicleScanRadius = 25f;
        /// <summary>
        /// Dial, talk and hang-up durations handed to PhoneCallChoreography. PhoneTalkMs is also
        /// reused in Process to shorten the next no-seat wait.
        /// </summary>
        private const int PhoneDialMs = 1200;
        private const int PhoneTalkMs = 4500;
        private const int PhoneHangUpMs = 1000;
        private const int IdleScenarioDurationMs = 20000;
        /// <summary>
        /// Measured from approachStartTime. Past it the ped wanders off and the state ends.
        /// </summary>
        private const int ApproachTimeoutMs = 38000;
        /// <summary>
        /// How long a passenger must sit in the backup patrol vehicle before its spawned driver is
        /// released.
        /// </summary>
        private const int BackupDriverReleaseMs = 1500;
        private const int BackupRetryMs = 7000;
        /// <summary>
        /// UpdateBackupRequest spawns at most this many backups per approach. After that it only
        /// pushes the retry time forward.
        /// </summary>
        private const int MaxBackupAttempts = 4;
        private const int FirstBackupDelayMs = 1500;
        private const int MoveTaskIntervalMs = 2000;
        /// <summary>
        /// Static, so successive approachers from every instance get consecutive slots. Each slot
        /// is rotated 45 degrees from the previous one around the gather point.
        /// </summary>
        private static int approachSlotCounter;
        private static readonly Random random = new Random();
        private static readonly string[] idleScenarios = new string[] { StringTable.aeN(), StringTable.qF(), StringTable.aQU() };
        /// <summary>
        /// Shared by all instances. The key comes from BuildSeatKey (vehicle handle, separator,
        /// seat index) and the value is the owning ped's handle.
        /// </summary>
        public static readonly Dictionary<string, int> SeatOwners = new Dictionary<string, int>();
        /// <summary>
        /// Game time at which each claim in SeatOwners was granted, under the same key. An entry
        /// without a time never counts as expired.
        /// </summary>
        public static readonly Dictionary<string, int> SeatOwnerTimes = new Dictionary<string, int>();
        private const int SeatRecheckIntervalMs = 1000;
        private int nextSeatRecheckTime;
        /// <summary>
        /// Static per-interaction cooldowns, keyed by GetInteractionKey. The value is the game time
        /// before which no new backup is spawned for that interaction.
        /// </summary>
        private static readonly Dictionary<int, int> backupCooldowns = new Dictionary<int, int>();
        /// <summary>
        /// Idle means the normal seat-seeking path in Process. Any other phase makes Process
        /// delegate to ProcessApproach.
        /// </summary>
        private enum ApproachPhase
        {
            Idle,
            Approaching,
            PhoneCall,
            Waiting
        }
        private ApproachPhase approachPhase = ApproachPhase.Idle;
        /// <summary>
        /// Centroid of the nearby peds from GetNearbyOfficers, snapped to a sidewalk when possible.
        /// UpdateBackupRequest drives backups here, and BackupPatrolReach is measured from it.
        /// </summary>
        private Vector3 gatherPoint;
        private Vector3 approachPoint;
        /// <summary>
        /// Once true, later BeginBackupApproach calls reuse the same approach point. ResetApproach
        /// leaves it true.
        /// </summary>
        private bool approachPointChosen;
        private PhoneCallChoreography phoneCall;
        private string lastIdleScenario;
        private int nextIdleScenarioTime;
        private int approachStartTime;
        private int nextBackupAttemptTime;
        private int backupAttempts;
        /// <summary>
        /// Deadline for boarding in the normal path. It is compared with Game.GameTime in Process.
        /// </summary>
        private int enterDeadline;
        /// <summary>
        /// Zero until the ped is first seen seated in the backup patrol vehicle. HandleInVehicle
        /// then measures BackupDriverReleaseMs from it.
        /// </summary>
        private int backupSeatedTime;
        /// <summary>
        /// Set by TrySpawnBackup. While this vehicle still has a living driver, UpdateBackupRequest
        /// spawns no further backup.
        /// </summary>
        private Vehicle backupVehicle;
        private Ped backupDriver;
        private int nextMoveTaskTime;
        private readonly Vehicle assignedVehicle;
        private readonly int assignedVehicleHandle;
        /// <summary>
        /// When true, the ped only boards non-driver seats of the assigned vehicle. It never
        /// approaches or requests backup, and gives up if that vehicle is unusable.
        /// </summary>
        private readonly bool arrestDriverOnly;

        /// <summary>
        /// IsVehicleFull allows 4 other occupants in a model with at least 4 seats, and 2
        /// otherwise.
        /// </summary>
        private const int SmallVehicleCapacity = 2;
        private const int LargeVehicleCapacity = 4;
        private const int LargeVehicleSeatThreshold = 4;

        /// <summary>
        /// targetVehicle starts at the assigned vehicle. The enter deadline is counted from the
        /// base StartTime.
        /// </summary>
        public BackupVehicleState(
            Ped ped,
            int duration,
            Vehicle assigned,
            Interaction interaction,
            Config config = null,
            bool arrestDriverOnly = false) : base(ped, duration)
        {
            targetVehicle = assigned;
            assignedVehicle = assigned;
            // A handle of 0 marks "no assigned vehicle" for the handle comparisons throughout the
            // class.
            assignedVehicleHandle = assigned != null && assigned.Exists()
                ? assigned.Handle
                : 0;
            // Driver-only mode is dropped when no live assigned vehicle exists, so such a ped
            // follows the general search instead of giving up straight away.
            this.arrestDriverOnly = arrestDriverOnly && assignedVehicleHandle != 0;
            enterDeadline = StartTime + EnterTimeoutMs;
            this.interaction = interaction;
            this.config = config;
        }

        /// <summary>
        /// Used only by the arrestDriverOnly branch of ResolveTargetVehicle. It applies the same
        /// checks as the assigned-vehicle test in the general branch.
        /// </summary>
        private bool IsAssignedVehicleUsable()
        {
            return assignedVehicle != null &&
                   assignedVehicle.Exists() &&
                   assignedVehicle.IsDriveable &&
                   VehicleClassifier.IsVehicleOperational(assignedVehicle) &&
                   !IsTransportUnavailable(assignedVehicle);
        }

        /// <summary>
        /// One-off setup. It may finish at once, start the approach, leave an already seated ped
        /// for Process, or reserve a seat and issue the first enter task.
        /// </summary>
        public override void OnEnter()
        {
            string vehicleInfo = targetVehicle != null && targetVehicle.Exists()
                ? string.Format(StringTable.CJF(), targetVehicle.Handle, targetVehicle.Position.DistanceTo(Ped.Position), targetVehicle.IsDriveable, VehicleClassifier.IsVehicleOperational(targetVehicle))
                : StringTable.TextSlot104();

            DebugUtils.Log(
                config,
                string.Format(StringTable.CJf(), Ped.Handle, interaction?.ArrestState, vehicleInfo));

            // During departure, a ped that is already in the transport (or is its driver) has
            // nothing left to do.
            if (interaction != null && interaction.ArrestState == ArrestState.Departing && IsInTransport())
            {
                Status = StringTable.CJG();
                IsDone = true;
                return;
            }

            // No usable vehicle at all: driver-only peds give up, everyone else starts the backup
            // approach.
            if (!ResolveTargetVehicle())
            {
                if (arrestDriverOnly)
                {
                    GiveUpWithoutAssignedVehicle();
                    return;
                }

                Status = StringTable.CJg();
                BeginBackupApproach();
                return;
            }

            // Already seated in the target. Process picks this up and runs HandleInVehicle.
            if (Ped.IsInVehicle(targetVehicle))
            {
                return;
            }

            // A vehicle exists but no seat could be reserved. A backup is requested when due, and
            // the no-seat timer is started so Process can space later requests.
            if (!TryReserveSeat())
            {
                if (!arrestDriverOnly)
                {
                    RequestBackupIfDue();
                }

                noSeatSince = Game.GameTime;
                Status = StringTable.CJH();
                return;
            }

            IssueEnterTask();
        }

        /// <summary>
        /// Debug-only snapshot of the target, the seat, whether the ped is entering, seat
        /// availability, vehicle fullness and the approach phase.
        /// </summary>
        private void LogSeatState(bool enteringVehicle)
        {
            string vehicleHandle = targetVehicle != null && targetVehicle.Exists()
                ? targetVehicle.Handle.ToString()
                : StringTable.TextSlot104();

            bool vehicleFull = targetVehicle != null && targetVehicle.Exists() && IsVehicleFull(targetVehicle);
            bool seatAvailable = targetVehicle != null && targetVehicle.Exists() && targetSeat != VehicleSeat.None && IsSeatAvailable(targetVehicle, targetSeat);

            DebugUtils.LogState(
                config,
                string.Format(StringTable.CJh(), Ped.Handle),
                string.Format(StringTable.CJI(), Ped.Handle, vehicleHandle, targetSeat) +
                string.Format(StringTable.CJi(), enteringVehicle, seatAvailable, vehicleFull) +
                string.Format(StringTable.CJJ(), approachPhase));
        }

        /// <summary>
        /// Checks run in a fixed order: departure exit, approach phase, current vehicle, target
        /// resolution, left-behind check, deadline, then seat maintenance and enter tasks. Each
        /// early return skips everything after it for this call.
        /// </summary>
        public override void Process()
        {
            if (interaction != null && interaction.ArrestState == ArrestState.Departing && IsInTransport())
            {
                Status = StringTable.CJG();
                IsDone = true;
                return;
            }

            // While an approach phase is active, the normal seat logic is skipped entirely.
            if (approachPhase != ApproachPhase.Idle)
            {
                ProcessApproach();
                return;
            }

            if (Ped.IsInVehicle())
            {
                Vehicle currentVehicle = Ped.CurrentVehicle;

                // Any emergency vehicle or the assigned one is adopted as the target if the ped is
                // already inside it, even when a different vehicle was targeted.
                if (IsAcceptableCurrentVehicle(currentVehicle))
                {
                    targetVehicle = currentVehicle;
                    HandleInVehicle();

                    return;
                }
            }

            if (!ResolveTargetVehicle())
            {
                if (arrestDriverOnly)
                {
                    GiveUpWithoutAssignedVehicle();
                    return;
                }

                Status = StringTable.CJg();
                BeginBackupApproach();
                return;
            }

            if (Ped.IsInVehicle(targetVehicle))
            {
                HandleInVehicle();
                return;
            }

            // Checked before the deadline so a departed ally vehicle sends the ped into the
            // approach instead of wandering.
            if (!arrestDriverOnly && CheckVehicleLeftWithoutPed())
            {
                return;
            }

            if (!arrestDriverOnly && Game.GameTime > enterDeadline)
            {
                ReleaseClaim();
                Ped.Task.Wander(40000f, false);
                IsDone = true;
                return;
            }

            // Queries GET_IS_TASK_ACTIVE for task id 160. While it is active, only Status is
            // updated and no new task is issued.
            bool enteringVehicle = Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, Ped.Handle, 160);
            LogSeatState(enteringVehicle);

            // At most once per SeatRecheckIntervalMs (1000 ms), a lost reservation is replaced. If
            // the new key differs, current tasks are cleared so the ped heads for the new seat
            // immediately.
            if (Game.GameTime >= nextSeatRecheckTime)
            {
                nextSeatRecheckTime = Game.GameTime + SeatRecheckIntervalMs;

                if (!HasValidReservation())
                {
                    string previousKey = targetSeatKey;

                    // TryReserveSeat can succeed with the old key. That case falls through to the
                    // normal path without clearing tasks.
                    if (TryReserveSeat() && targetSeatKey != previousKey)
                    {
                        Ped.Task.ClearAll();
                        IssueEnterTask();

                        Status = string.Format(StringTable.CJj(), (int)targetSeat);
                        return;
                    }
                }
            }

            if (enteringVehicle)
            {
                Status = targetSeat == VehicleSeat.None
                    ? StringTable.CJk()
                    : string.Format(StringTable.CJK(), (int)targetSeat);
                return;
            }

            bool currentStateActive = HasValidReservation();

            // Without a reservation the ped keeps trying. After BackupRequestIntervalMs (6000 ms)
            // of failure it requests backup and tries again once.
            if (!currentStateActive)
            {
                if (!TryReserveSeat())
                {
                    if (noSeatSince == 0)
                    {
                        noSeatSince = Game.GameTime;
                    }

                    // Example: noSeatSince = 10000 at time 16001 gives 6001 > 6000, so the
                    // escalation branch runs.
                    if (Game.GameTime - noSeatSince > BackupRequestIntervalMs)
                    {
                        if (!arrestDriverOnly)
                        {
                            RequestBackupIfDue();
                        }

                        if (TryReserveSeat())
                        {
                            noSeatSince = 0;
                            IssueEnterTask();
                            return;
                        }

                        // Rewinds the timer by PhoneTalkMs instead of restarting it. With
                        // noSeatSince = now − 4500, the next escalation comes after 6000 − 4500 =
                        // 1500 ms more.
                        noSeatSince = Game.GameTime - PhoneTalkMs;
                        Status = arrestDriverOnly
                            ? StringTable.CJl()
                            : StringTable.CJL();

                        return;
                    }

                    Status = StringTable.CJH();
                    return;
                }

                noSeatSince = 0;
            }

            // Shortcut that grabs any open seat when the ped is close enough, before falling back
            // to re-issuing the enter task for targetSeat.
            if (TryEnterAnyFreeSeat())
            {
                return;
            }

            if (Game.GameTime - lastEnterTaskTime > EnterRetryMs)
            {
                IssueEnterTask();
            }

            Status = targetSeat == VehicleSeat.None
                ? StringTable.CJk()
                : string.Format(StringTable.CJK(), (int)targetSeat);
        }

        /// <summary>
        /// Picks the first available, allowed seat and sends the ped there, trying passenger first
        /// and driver last. It sets targetSeat and targetSeatKey without calling ClaimSeat, so no
        /// SeatOwners entry is written for that seat.
        /// </summary>
        private bool TryEnterAnyFreeSeat()
        {
            if (targetVehicle == null ||
                !targetVehicle.Exists())
            {
                return false;
            }

            // IsVehicleFull also returns true for a missing vehicle, but that case already
            // returned above.
            if (IsVehicleFull(targetVehicle))
            {
                return false;
            }

            // Only the assigned vehicle may be entered from afar. Other vehicles need the ped
            // within DirectEntryRange (4 units).
            if (targetVehicle.Handle != assignedVehicleHandle &&
                Ped.Position.DistanceTo(targetVehicle.Position) > DirectEntryRange)
            {
                return false;
            }

            // Shares the 3000 ms throttle with IssueEnterTask through lastEnterTaskTime.
            if (Game.GameTime - lastEnterTaskTime < EnterRetryMs)
            {
                return false;
            }

            VehicleSeat[] seats = new VehicleSeat[]
            {
                VehicleSeat.Passenger,
                VehicleSeat.LeftRear,
                VehicleSeat.RightRear,
                VehicleSeat.Driver
            };

            foreach (VehicleSeat seat in seats)
            {
                if (!IsSeatAvailable(targetVehicle, seat))
                {
                    continue;
                }

                if (!IsSeatAllowed(targetVehicle, seat))
                {
                    continue;
                }

                targetSeat = seat;
                targetSeatKey = GetSeatKey(targetVehicle, seat);
                lastEnterTaskTime = Game.GameTime;
                lastEnterSeatKey = targetSeatKey;
                noSeatSince = 0;

                UnlockVehicle(targetVehicle);

                // Sets ped config flags 184 and 429 before every enter task, the same as
                // IssueEnterTask.
                Function.Call(Hash.SET_PED_CONFIG_FLAG, Ped.Handle, 184, true);
                Function.Call(Hash.SET_PED_CONFIG_FLAG, Ped.Handle, 429, true);

                // Enter task with a -1 timeout and the seat cast to its integer index, at
                // EnterMoveSpeed.
                Function.Call(
                    Hash.TASK_ENTER_VEHICLE,
                    Ped.Handle,
                    targetVehicle.Handle,
                    -1,
                    (int)seat,
                    EnterMoveSpeed,
                    1,
                    0);

                Status = string.Format(StringTable.CJM(), (int)seat);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends the ped toward targetSeat on targetVehicle. If that seat is now occupied,
        /// TryReserveSeat may swap in another vehicle and seat before the key is computed.
        /// </summary>
        private void IssueEnterTask()
        {
            if (targetSeat == VehicleSeat.None)
            {
                return;
            }

            if (targetVehicle == null ||
                !targetVehicle.Exists())
            {
                return;
            }

            if (!IsSeatAvailable(targetVehicle, targetSeat) &&
                !TryReserveSeat())
            {
                return;
            }

            string seatKey = GetSeatKey(targetVehicle, targetSeat);

            // Identical requests within EnterRetryMs are dropped so the native task is not
            // restarted over and over. A different seat key goes through at once.
            if (seatKey == lastEnterSeatKey &&
                Game.GameTime - lastEnterTaskTime < EnterRetryMs)
            {
                return;
            }

            lastEnterTaskTime = Game.GameTime;
            lastEnterSeatKey = seatKey;

            // The vehicle is unlocked before every attempt so the enter task is not blocked by
            // locked doors.
            UnlockVehicle(targetVehicle);

            Function.Call(Hash.SET_PED_CONFIG_FLAG, Ped.Handle, 184, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, Ped.Handle, 429, true);

            Function.Call(
                Hash.TASK_ENTER_VEHICLE,
                Ped.Handle,
                targetVehicle.Handle,
                -1,
                (int)targetSeat,
                EnterMoveSpeed,
                1,
                0);

            DebugUtils.Log(
                config,
                string.Format(StringTable.CJm(), Ped.Handle, targetVehicle.Handle, targetSeat));
        }

        /// <summary>
        /// Runs while the ped is inside targetVehicle and decides the outcome. The checks run in
        /// order: driver-only exit, transport exit, driver behaviour, shuffle to the driver seat,
        /// the transport driver reaching its seat, backup patrol hand-off, then plain completion.
        /// </summary>
        private void HandleInVehicle()
        {
            // In driver-only mode, sitting in the assigned vehicle finishes the state regardless
            // of seat.
            if (arrestDriverOnly && targetVehicle != null && targetVehicle.Exists() && targetVehicle.Handle == assignedVehicleHandle)
            {
                Status = StringTable.CJN();
                IsDone = true;
                return;
            }

            if (interaction != null &&
                interaction.TransportVehicle != null &&
                interaction.TransportVehicle.Exists() &&
                targetVehicle != null &&
                targetVehicle.Exists() &&
                targetVehicle.Handle == interaction.TransportVehicle.Handle)
            {
                Status = StringTable.CJn();
                IsDone = true;
                return;
            }

            // As driver, the ped waits for peds that still hold claims on this vehicle, for at
            // most DriverWaitTimeoutMs (10 s). It then drives off.
            if (Ped.SeatIndex == VehicleSeat.Driver)
            {
                if (!driverWaitStarted)
                {
                    driverWaitStarted = true;
                    driverWaitStartTime = Game.GameTime;
                }

                bool passengersPending = HasPendingPassengers(targetVehicle);
                bool waitedTooLong = Game.GameTime - driverWaitStartTime > DriverWaitTimeoutMs;

                if (!passengersPending || waitedTooLong)
                {
                    // Siren off, then a wander drive at speed 12 with driving style 786468.
                    targetVehicle.IsSirenActive = false;

                    Function.Call(
                        Hash.TASK_VEHICLE_DRIVE_WANDER,
                        Ped.Handle,
                        targetVehicle.Handle,
                        12f,
                        786468);

                    IsDone = true;
                    return;
                }

                Status = StringTable.CJO();
                return;
            }

            // A passenger may move to an empty driver seat when ShouldTakeDriverSeat allows it.
            if (TryShuffleToDriverSeat())
            {
                return;
            }

            // The interaction's transport driver seated elsewhere is sent to seat -1 (driver). The
            // task is re-issued at most every EnterRetryMs.
            if (IsTransportDriver() &&
                targetVehicle != null &&
                targetVehicle.Exists() &&
                targetVehicle.IsSeatFree(VehicleSeat.Driver))
            {
                if (Game.GameTime - lastEnterTaskTime > EnterRetryMs)
                {
                    targetSeat = VehicleSeat.Driver;
                    lastEnterTaskTime = Game.GameTime;

                    Function.Call(
                        Hash.TASK_ENTER_VEHICLE,
                        Ped.Handle,
                        targetVehicle.Handle,
                        -1,
                        -1,
                        1f,
                        1,
                        0);
                }

                Status = StringTable.CJo();
                return;
            }

            // In the spawned backup car, the ped waits BackupDriverReleaseMs after first being
            // seen seated, and until no other claimant is pending, before the spawned driver is
            // sent off.
            if (IsBackupPatrolVehicle(targetVehicle))
            {
                if (backupSeatedTime == 0)
                {
                    backupSeatedTime = Game.GameTime;
                }

                bool releaseDelayPassed = Game.GameTime - backupSeatedTime > BackupDriverReleaseMs;

                if (!releaseDelayPassed || HasPendingPassengers(targetVehicle))
                {
                    Status = StringTable.CJP();
                    return;
                }

                ReleaseBackupDriver(targetVehicle);
            }

            Status = StringTable.CJp();
            IsDone = true;
        }

        /// <summary>
        /// True when another ped holds a live, unexpired claim on this vehicle and is neither dead
        /// or dying nor inside it yet. Claims are found by the vehicle-handle prefix of the seat
        /// key.
        /// </summary>
        private bool HasPendingPassengers(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return false;
            }

            string prefix = vehicle.Handle + StringTable.FA();

            // SeatOwners is only read here, so enumerating it directly is fine.
            foreach (KeyValuePair<string, int> claim in SeatOwners)
            {
                if (!claim.Key.StartsWith(prefix))
                {
                    continue;
                }

                int ownerHandle = claim.Value;

                if (ownerHandle == Ped.Handle)
                {
                    continue;
                }

                if (!Function.Call<bool>(Hash.DOES_ENTITY_EXIST, ownerHandle))
                {
                    continue;
                }

                int claimTime;
                bool hasClaimTime = SeatOwnerTimes.TryGetValue(claim.Key, out claimTime);

                // A claim without a recorded time is never treated as expired.
                if (hasClaimTime &&
                    Game.GameTime - claimTime > ClaimExpiryMs)
                {
                    continue;
                }

                if (!Function.Call<bool>(Hash.IS_PED_DEAD_OR_DYING, ownerHandle, true) &&
                    !Function.Call<bool>(Hash.IS_PED_IN_VEHICLE, ownerHandle, vehicle.Handle, false))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps a still-valid reservation. Otherwise it searches in order: the ally's own vehicle
        /// first, then candidate vehicles from CollectCandidateVehicles, nearest first. Each seat
        /// that passes the allowed, available and unclaimed checks is claimed, and the first
        /// success updates all target fields.
        /// </summary>
        private bool TryReserveSeat()
        {
            if (arrestDriverOnly)
            {
                return TryReserveAssignedSeat();
            }

            if (HasValidReservation() &&
                targetVehicle != null &&
                targetVehicle.Exists())
            {
                targetSeatKey = GetSeatKey(targetVehicle, targetSeat);
                return true;
            }

            // The old claim is dropped and stale entries are cleared before searching, so the
            // ped's previous seat does not block itself.
            ReleaseClaim();
            PruneStaleClaims();

            // A full current target ends the search for this call. Neither the ally vehicle nor
            // the other candidates are tried.
            if (targetVehicle != null &&
                targetVehicle.Exists() &&
                !Ped.IsInVehicle(targetVehicle) &&
                IsVehicleFull(targetVehicle))
            {
                DebugUtils.LogState(
                    config,
                    string.Format(StringTable.CJQ(), Ped.Handle),
                    string.Format(StringTable.CJq(), Ped.Handle, targetVehicle.Handle));

                targetSeat = VehicleSeat.None;
                return false;
            }

            Ally ownAlly = FindOwnAlly();
            Vehicle allyVehicle = ResolveAllyVehicle(ownAlly);

            if (IsAllyVehicleUsable(ownAlly, allyVehicle))
            {
                if (TryReserveAllyVehicleSeat(ownAlly, allyVehicle))
                {
                    return true;
                }

                // The ally vehicle was usable but had no seat, so the search falls through to the
                // wider candidate list.
                targetSeat = VehicleSeat.None;
                targetSeatKey = null;
            }

            List<Vehicle> candidates = CollectCandidateVehicles();

            if (candidates.Count == 0)
            {
                targetSeat = VehicleSeat.None;
                targetSeatKey = null;
                return false;
            }

            // Candidates try the driver seat first, whereas TryEnterAnyFreeSeat tries it last.
            VehicleSeat[] seats = new VehicleSeat[]
            {
                VehicleSeat.Driver,
                VehicleSeat.Passenger,
                VehicleSeat.LeftRear,
                VehicleSeat.RightRear
            };

            // This OrderBy re-sorts by distance. Being a stable sort, the score order from
            // CollectCandidateVehicles only decides ties.
            foreach (Vehicle candidate in candidates.OrderBy(DistanceToPed))
            {
                if (IsVehicleFull(candidate))
                {
                    continue;
                }

                foreach (VehicleSeat seat in seats)
                {
                    if (!IsSeatAllowed(candidate, seat))
                    {
                        continue;
                    }

                    if (!IsSeatAvailable(candidate, seat))
                    {
                        continue;
                    }

                    if (IsSeatClaimedByOther(Ped.Handle, candidate, seat))
                    {
                        continue;
                    }

                    if (!ClaimSeat(Ped.Handle, candidate, seat))
                    {
                        continue;
                    }

                    targetVehicle = candidate;
                    targetSeat = seat;
                    targetSeatKey = GetSeatKey(candidate, seat);
                    claimedSeatKey = targetSeatKey;

                    return true;
                }
            }

            targetSeat = VehicleSeat.None;
            targetSeatKey = null;

            return false;
        }

        /// <summary>
        /// Driver-only variant of TryReserveSeat. It considers the assigned vehicle alone and only
        /// its passenger and rear seats, never the driver seat.
        /// </summary>
        private bool TryReserveAssignedSeat()
        {
            if (HasValidReservation() &&
                targetVehicle != null &&
                targetVehicle.Exists())
            {
                targetSeatKey = GetSeatKey(targetVehicle, targetSeat);
                return true;
            }

            ReleaseClaim();
            PruneStaleClaims();

            Vehicle vehicle = assignedVehicle;

            if (vehicle == null ||
                !vehicle.Exists() ||
                !vehicle.IsDriveable ||
                !VehicleClassifier.IsVehicleOperational(vehicle))
            {
                targetSeat = VehicleSeat.None;
                targetSeatKey = null;
                return false;
            }

            targetVehicle = vehicle;

            // A full vehicle is rejected unless the ped is already inside it, because
            // IsVehicleFull ignores the ped itself.
            if (!Ped.IsInVehicle(vehicle) &&
                IsVehicleFull(vehicle))
            {
                DebugUtils.LogState(
                    config,
                    string.Format(StringTable.CJQ(), Ped.Handle),
                    string.Format(StringTable.CJR(), Ped.Handle, vehicle.Handle));

                targetSeat = VehicleSeat.None;
                return false;
            }

            VehicleSeat[] seats = new VehicleSeat[]
            {
                VehicleSeat.Passenger,
                VehicleSeat.LeftRear,
                VehicleSeat.RightRear
            };

            foreach (VehicleSeat seat in seats)
            {
                if (!IsSeatAllowed(vehicle, seat))
                {
                    continue;
                }

                if (!IsSeatAvailable(vehicle, seat))
                {
                    continue;
                }

                if (IsSeatClaimedByOther(Ped.Handle, vehicle, seat))
                {
                    continue;
                }

                if (!ClaimSeat(Ped.Handle, vehicle, seat))
                {
                    continue;
                }

                targetSeat = seat;
                targetSeatKey = GetSeatKey(vehicle, seat);
                claimedSeatKey = targetSeatKey;

                return true;
            }

            targetSeat = VehicleSeat.None;
            targetSeatKey = null;

            return false;
        }

        /// <summary>
        /// Ends the state for a driver-only ped whose assigned vehicle is gone or unusable. It
        /// drops the claim and, if the ped is on foot, holds it in place with an indefinite (-1)
        /// stand-still task.
        /// </summary>
        private void GiveUpWithoutAssignedVehicle()
        {
            ReleaseClaim();

            if (Ped != null &&
                Ped.Exists() &&
                !Ped.IsInVehicle())
            {
                Ped.Task.StandStill(-1);
            }

            DebugUtils.Log(
                config,
                string.Format(StringTable.CJr(), Ped.Handle, assignedVehicleHandle) +
                StringTable.CJS());

            Status = StringTable.CJs();
            IsDone = true;
        }

        /// <summary>
        /// Finds the ally entry whose ped is this ped, checking AlliesA before AlliesB. Returns
        /// null without an interaction.
        /// </summary>
        private Ally FindOwnAlly()
        {
            if (interaction == null ||
                Ped == null ||
                !Ped.Exists())
            {
                return null;
            }

            return interaction.AlliesA.FirstOrDefault(IsOwnAlly)
                   ?? interaction.AlliesB.FirstOrDefault(IsOwnAlly);
        }

        /// <summary>
        /// An ally entry is required, and the vehicle must be alive, driveable, operational and an
        /// emergency vehicle. A non-operational vehicle is also logged.
        /// </summary>
        private bool IsAllyVehicleUsable(Ally ally, Vehicle vehicle)
        {
            if (ally == null)
            {
                return false;
            }

            if (vehicle == null ||
                !vehicle.Exists() ||
                vehicle.IsDead ||
                !vehicle.IsDriveable)
            {
                return false;
            }

            if (!VehicleClassifier.IsVehicleOperational(vehicle))
            {
                DebugUtils.LogState(
                    config,
                    StringTable.CJT() + Ped.Handle.ToString(),
                    string.Format(StringTable.CJt(), Ped.Handle, vehicle.Handle));

                return false;
            }

            return VehicleClassifier.IsEmergencyVehicle(vehicle);
        }

        /// <summary>
        /// Seat order: the preferred seat first, then the driver seat if ShouldTakeDriverSeat
        /// allows it, then passenger, left rear and right rear. TryReserveSeatOn claims the first
        /// that passes.
        /// </summary>
        private bool TryReserveAllyVehicleSeat(Ally ally, Vehicle vehicle)
        {
            if (!IsAllyVehicleUsable(ally, vehicle))
            {
                return false;
            }

            VehicleSeat preferredSeat = GetPreferredSeat(ally, vehicle);

            if (preferredSeat != VehicleSeat.None &&
                TryReserveSeatOn(vehicle, preferredSeat))
            {
                return true;
            }

            if (ShouldTakeDriverSeat(ally, vehicle) &&
                TryReserveSeatOn(vehicle, VehicleSeat.Driver))
            {
                return true;
            }

            VehicleSeat[] seats =
            {
                VehicleSeat.Passenger,
                VehicleSeat.LeftRear,
                VehicleSeat.RightRear
            };

            foreach (VehicleSeat seat in seats)
            {
                if (TryReserveSeatOn(vehicle, seat))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks the vehicle treated as this ped's own. During departure a usable current target
        /// wins; otherwise the ally's vehicle, then the current target, then the interaction's
        /// entry vehicle when this ped is LeaderA. Returns null if none exists.
        /// </summary>
        private Vehicle ResolveAllyVehicle(Ally ally)
        {
            if (interaction != null &&
                interaction.ArrestState == ArrestState.Departing &&
                targetVehicle != null &&
                targetVehicle.Exists() &&
                !IsTransportUnavailable(targetVehicle))
            {
                return targetVehicle;
            }

            if (ally?.Vehicle != null &&
                ally.Vehicle.Exists())
            {
                return ally.Vehicle;
            }

            if (targetVehicle != null &&
                targetVehicle.Exists())
            {
                return targetVehicle;
            }

            if (interaction != null &&
                interaction.LeaderA != null &&
                interaction.LeaderA.Exists() &&
                Ped != null &&
                Ped.Exists() &&
                interaction.LeaderA.Handle == Ped.Handle &&
                interaction.CopEntryVehicle != null &&
                interaction.CopEntryVehicle.Exists())
            {
                return interaction.CopEntryVehicle;
            }

            return null;
        }

        /// <summary>
        /// The ally's original seat if known, otherwise the seat the ped already occupies in this
        /// vehicle. Returns None when neither applies.
        /// </summary>
        private VehicleSeat GetPreferredSeat(Ally ally, Vehicle vehicle)
        {
            if (ally != null &&
                ally.OriginalSeat != VehicleSeat.None)
            {
                return ally.OriginalSeat;
            }

            if (Ped != null &&
                Ped.Exists() &&
                Ped.IsInVehicle(vehicle))
            {
                return Ped.SeatIndex;
            }

            return VehicleSeat.None;
        }

        /// <summary>
        /// Applies the allowed, available and unclaimed checks to a single seat and claims it. On
        /// success targetVehicle, targetSeat and both keys are overwritten.
        /// </summary>
        private bool TryReserveSeatOn(Vehicle vehicle, VehicleSeat seat)
        {
            if (vehicle == null ||
                !vehicle.Exists() ||
                seat == VehicleSeat.None)
            {
                return false;
            }

            if (!IsSeatAllowed(vehicle, seat))
            {
                return false;
            }

            if (!IsSeatAvailable(vehicle, seat))
            {
                return false;
            }

            if (IsSeatClaimedByOther(Ped.Handle, vehicle, seat))
            {
                return false;
            }

            if (!ClaimSeat(Ped.Handle, vehicle, seat))
            {
                return false;
            }

            targetVehicle = vehicle;
            targetSeat = seat;
            targetSeatKey = GetSeatKey(vehicle, seat);
            claimedSeatKey = targetSeatKey;

            return true;
        }

        /// <summary>
        /// Lets a ped whose original seat was not the driver seat take the wheel. The driver seat
        /// must be empty and unclaimed, and no living ally linked to this vehicle may have been its
        /// original driver. Example: if that driver ally has died, a passenger ped qualifies.
        /// </summary>
        private bool ShouldTakeDriverSeat(Ally ally, Vehicle vehicle)
        {
            if (ally == null ||
                vehicle == null ||
                !vehicle.Exists())
            {
                return false;
            }

            // A ped whose own original seat is the driver seat gets false here. In
            // TryReserveAllyVehicleSeat that seat is already tried as the preferred seat.
            if (ally.OriginalSeat == VehicleSeat.Driver)
            {
                return false;
            }

            if (!IsSeatAvailable(vehicle, VehicleSeat.Driver))
            {
                return false;
            }

            if (IsSeatClaimedByOther(Ped.Handle, vehicle, VehicleSeat.Driver))
            {
                return false;
            }

            Ally driverAlly = FindDriverAlly(vehicle);

            if (driverAlly != null && IsAllyInVehicle(driverAlly, vehicle))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// First ally from AlliesA then AlliesB whose vehicle is this one and whose original seat
        /// is the driver seat.
        /// </summary>
        private Ally FindDriverAlly(Vehicle vehicle)
        {
            if (interaction == null ||
                vehicle == null ||
                !vehicle.Exists())
            {
                return null;
            }

            foreach (Ally ally in interaction.AlliesA
                .Concat(interaction.AlliesB))
            {
                if (ally?.Vehicle == null)
                {
                    continue;
                }

                if (!ally.Vehicle.Exists())
                {
                    continue;
                }

                if (ally.Vehicle.Handle != vehicle.Handle)
                {
                    continue;
                }

                if (ally.OriginalSeat != VehicleSeat.Driver)
                {
                    continue;
                }

                return ally;
            }

            return null;
        }

        /// <summary>
        /// Checks only that the ally's ped is alive and that ally.Vehicle is this vehicle. Whether
        /// the ped is actually seated is not checked.
        /// </summary>
        private bool IsAllyInVehicle(Ally ally, Vehicle vehicle)
        {
            Ped allyPed = ally?.Ped;

            if (allyPed == null ||
                !allyPed.Exists() ||
                allyPed.IsDead ||
                !allyPed.IsAlive)
            {
                return false;
            }

            if (ally.Vehicle == null ||
                !ally.Vehicle.Exists() ||
                ally.Vehicle.Handle != vehicle.Handle)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Switches to the backup approach when the ped's own ally vehicle left without it.
        /// Example: at 20 units and speed 10 it counts as driving away; at 50 units it counts as
        /// left behind; at 30 units and speed 5 neither applies.
        /// </summary>
        private bool CheckVehicleLeftWithoutPed()
        {
            Ally ownAlly = FindOwnAlly();
            Vehicle allyVehicle = ResolveAllyVehicle(ownAlly);

            if (!IsAllyVehicleUsable(ownAlly, allyVehicle))
            {
                return false;
            }

            if (targetVehicle == null ||
                !targetVehicle.Exists() ||
                targetVehicle.Handle != allyVehicle.Handle)
            {
                return false;
            }

            if (Ped == null ||
                !Ped.Exists() ||
                Ped.IsInVehicle(allyVehicle))
            {
                return false;
            }

            float distance = Ped.Position.DistanceTo(allyVehicle.Position);

            bool leftBehind = distance > LeftBehindDistance;
            bool drivingAway =
                allyVehicle.Speed > DepartingSpeed &&
                distance > DepartingDistance;

            if (!leftBehind && !drivingAway)
            {
                return false;
            }

            // The claim is released and tasks cleared first, so the approach starts from a clean
            // state.
            ReleaseClaim();
            Ped.Task.ClearAll();

            Status = StringTable.CJU();
            BeginBackupApproach();
            return true;
        }

        /// <summary>
        /// Moves a seated passenger into an empty driver seat. The current claim is released first
        /// so the driver seat can be claimed under this ped.
        /// </summary>
        private bool TryShuffleToDriverSeat()
        {
            if (targetVehicle == null ||
                !targetVehicle.Exists())
            {
                return false;
            }

            if (Ped == null ||
                !Ped.Exists() ||
                !Ped.IsInVehicle(targetVehicle))
            {
                return false;
            }

            Ally ownAlly = FindOwnAlly();

            if (!ShouldTakeDriverSeat(ownAlly, targetVehicle))
            {
                return false;
            }

            // If the driver-seat claim then fails, the old claim is not restored.
            ReleaseClaim();

            if (!TryReserveSeatOn(targetVehicle, VehicleSeat.Driver))
            {
                return false;
            }

            lastEnterTaskTime = Game.GameTime;

            Function.Call(
                Hash.TASK_SHUFFLE_TO_NEXT_VEHICLE_SEAT,
                Ped.Handle,
                targetVehicle.Handle);

            Status = StringTable.CJu();
            return true;
        }

        /// <summary>
        /// True only for the interaction's transport vehicle when this ped is not its driver.
        /// Outside departure that vehicle is always unavailable to such peds. During departure it
        /// becomes available while the passenger seat is free, or, in a model with 4+ seats, while
        /// a rear seat is free and not claimed by another ped.
        /// </summary>
        private bool IsTransportUnavailable(Vehicle vehicle)
        {
            if (vehicle == null ||
                !vehicle.Exists() ||
                interaction == null)
            {
                return false;
            }

            if (interaction.TransportVehicle == null ||
                !interaction.TransportVehicle.Exists())
            {
                return false;
            }

            if (interaction.TransportVehicle.Handle != vehicle.Handle)
            {
                return false;
            }

            if (IsTransportDriver())
            {
                return false;
            }

            if (interaction.ArrestState == ArrestState.Departing)
            {
                if (vehicle.IsSeatFree(VehicleSeat.Passenger))
                {
                    return false;
                }

                int seatCount = Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, vehicle.Model.Hash);

                if (seatCount >= LargeVehicleSeatThreshold)
                {
                    if (vehicle.IsSeatFree(VehicleSeat.LeftRear) &&
                        !IsSeatClaimedByOther(Ped.Handle, vehicle, VehicleSeat.LeftRear))
                    {
                        return false;
                    }

                    if (vehicle.IsSeatFree(VehicleSeat.RightRear) &&
                        !IsSeatClaimedByOther(Ped.Handle, vehicle, VehicleSeat.RightRear))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// True for the transport driver even when outside the vehicle, otherwise only when the ped
        /// sits in the transport vehicle.
        /// </summary>
        private bool IsInTransport()
        {
            if (interaction == null)
            {
                return false;
            }

            if (IsTransportDriver())
            {
                return true;
            }

            Vehicle transport = interaction.TransportVehicle;

            return transport != null &&
                   transport.Exists() &&
                   Ped != null &&
                   Ped.Exists() &&
                   Ped.IsInVehicle(transport);
        }

        private bool IsTransportDriver()
        {
            if (Ped == null ||
                !Ped.Exists())
            {
                return false;
            }

            if (interaction != null &&
                interaction.TransportDriver != null &&
                interaction.TransportDriver.Exists() &&
                interaction.TransportDriver.Handle == Ped.Handle)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Any emergency vehicle qualifies, or the assigned vehicle when one was given (handle
        /// nonzero).
        /// </summary>
        private bool IsAcceptableCurrentVehicle(Vehicle vehicle)
        {
            return vehicle != null
                   && vehicle.Exists()
                   && (
                   VehicleClassifier.IsEmergencyVehicle(vehicle)
                   || assignedVehicleHandle != 0 && vehicle.Handle == assignedVehicleHandle
                   );
        }

        /// <summary>
        /// Finds a vehicle to aim at; the first source that passes wins. Sources in order:
        /// assigned, current target, current emergency vehicle, own ally vehicle, last vehicle,
        /// LeaderA's entry vehicle, transport, backup patrol, then the nearest usable vehicle
        /// within 70 units. Only some of these steps require an emergency vehicle.
        /// </summary>
        private bool ResolveTargetVehicle()
        {
            if (arrestDriverOnly)
            {
                if (IsAssignedVehicleUsable())
                {
                    targetVehicle = assignedVehicle;
                    return true;
                }

                return false;
            }

            // The assigned vehicle wins whenever it is usable and not a blocked transport, even
            // after the target has moved elsewhere.
            if (assignedVehicle != null &&
                assignedVehicle.Exists() &&
                assignedVehicle.IsDriveable &&
                VehicleClassifier.IsVehicleOperational(assignedVehicle) &&
                !IsTransportUnavailable(assignedVehicle))
            {
                targetVehicle = assignedVehicle;
                return true;
            }

            if (targetVehicle != null &&
                targetVehicle.Exists() &&
                targetVehicle.IsDriveable &&
                VehicleClassifier.IsVehicleOperational(targetVehicle) &&
                !IsTransportUnavailable(targetVehicle))
            {
                return true;
            }

            // Logging only, for a current target that exists but is no longer operational.
            if (targetVehicle != null &&
                targetVehicle.Exists() &&
                !VehicleClassifier.IsVehicleOperational(targetVehicle))
            {
                DebugUtils.LogState(
                    config,
                    StringTable.CJV() + Ped.Handle.ToString(),
                    string.Format(StringTable.CJv(), Ped.Handle, targetVehicle.Handle));
            }

            if (Ped != null &&
                Ped.Exists() &&
                Ped.IsInVehicle() &&
                VehicleClassifier.IsEmergencyVehicle(Ped.CurrentVehicle))
            {
                targetVehicle = Ped.CurrentVehicle;
                return true;
            }

            if (interaction == null)
            {
                return false;
            }

            Ally ownAlly =
                interaction.AlliesA
                    .FirstOrDefault(IsOwnAlly)
                ?? interaction.AlliesB
                    .FirstOrDefault(IsOwnAlly);

            if (ownAlly?.Vehicle != null &&
                ownAlly.Vehicle.Exists() &&
                ownAlly.Vehicle.IsDriveable &&
                VehicleClassifier.IsVehicleOperational(ownAlly.Vehicle) &&
                VehicleClassifier.IsEmergencyVehicle(ownAlly.Vehicle) &&
                !IsTransportUnavailable(ownAlly.Vehicle))
            {
                targetVehicle = ownAlly.Vehicle;

                DebugUtils.LogState(
                    config,
                    StringTable.CJW() + Ped.Handle.ToString(),
                    string.Format(StringTable.CJw(), Ped.Handle, ownAlly.Vehicle.Handle, ownAlly.Vehicle.Position.DistanceTo(Ped.Position)));

                return true;
            }

            if (Ped != null &&
                Ped.Exists() &&
                Ped.LastVehicle != null &&
                Ped.LastVehicle.Exists() &&
                Ped.LastVehicle.IsDriveable &&
                VehicleClassifier.IsVehicleOperational(Ped.LastVehicle) &&
                VehicleClassifier.IsEmergencyVehicle(Ped.LastVehicle) &&
                !IsTransportUnavailable(Ped.LastVehicle))
            {
                targetVehicle = Ped.LastVehicle;

                DebugUtils.LogState(
                    config,
                    StringTable.CJW() + Ped.Handle.ToString(),
                    string.Format(StringTable.CJX(), Ped.Handle, Ped.LastVehicle.Handle, Ped.LastVehicle.Position.DistanceTo(Ped.Position)));

                return true;
            }

            if (interaction.LeaderA != null &&
                interaction.LeaderA.Exists() &&
                interaction.LeaderA.Handle == Ped.Handle &&
                interaction.CopEntryVehicle != null &&
                interaction.CopEntryVehicle.Exists() &&
                interaction.CopEntryVehicle.IsDriveable &&
                VehicleClassifier.IsVehicleOperational(interaction.CopEntryVehicle) &&
                VehicleClassifier.IsEmergencyVehicle(interaction.CopEntryVehicle) &&
                !IsTransportUnavailable(interaction.CopEntryVehicle))
            {
                targetVehicle = interaction.CopEntryVehicle;

                DebugUtils.LogState(
                    config,
                    StringTable.CJW() + Ped.Handle.ToString(),
                    string.Format(StringTable.CJx(), Ped.Handle, interaction.CopEntryVehicle.Handle, interaction.CopEntryVehicle.Position.DistanceTo(Ped.Position)));

                return true;
            }

            if (interaction.TransportVehicle != null &&
                interaction.TransportVehicle.Exists() &&
                interaction.TransportVehicle.IsDriveable &&
                VehicleClassifier.IsVehicleOperational(interaction.TransportVehicle) &&
                !IsTransportUnavailable(interaction.TransportVehicle))
            {
                targetVehicle = interaction.TransportVehicle;

                DebugUtils.LogState(
                    config,
                    StringTable.CJW() + Ped.Handle.ToString(),
                    string.Format(StringTable.CJY(), Ped.Handle, interaction.TransportVehicle.Handle, interaction.TransportVehicle.Position.DistanceTo(Ped.Position)));

                return true;
            }

            if (interaction.BackupPatrolVehicle != null &&
                interaction.BackupPatrolVehicle.Exists() &&
                interaction.BackupPatrolVehicle.IsDriveable &&
                VehicleClassifier.IsVehicleOperational(interaction.BackupPatrolVehicle) &&
                !IsTransportUnavailable(interaction.BackupPatrolVehicle))
            {
                targetVehicle = interaction.BackupPatrolVehicle;

                DebugUtils.LogState(
                    config,
                    StringTable.CJW() + Ped.Handle.ToString(),
                    string.Format(StringTable.CJy(), Ped.Handle, interaction.BackupPatrolVehicle.Handle, interaction.BackupPatrolVehicle.Position.DistanceTo(Ped.Position)));

                return true;
            }

            // Last resort: the nearest usable emergency vehicle within 70 units that has at least
            // one of the four seats free.
            foreach (Vehicle nearby in World
                .GetNearbyVehicles(Ped.Position, 70f)
                .Where(IsUsableNearbyVehicle)
                .OrderBy(DistanceToPed))
            {
                if (nearby.IsSeatFree(VehicleSeat.Driver) ||
                    nearby.IsSeatFree(VehicleSeat.Passenger) ||
                    nearby.IsSeatFree(VehicleSeat.LeftRear) ||
                    nearby.IsSeatFree(VehicleSeat.RightRear))
                {
                    targetVehicle = nearby;

                    DebugUtils.LogState(
                        config,
                        StringTable.CJW() + Ped.Handle.ToString(),
                        string.Format(StringTable.CJZ(), Ped.Handle, nearby.Handle, nearby.Position.DistanceTo(Ped.Position)));

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A reservation holds when the seat is still allowed, SeatOwners lists this ped as its
        /// owner, and the seat is empty or occupied by this ped. The ownership test does not look
        /// at claim age.
        /// </summary>
        private bool HasValidReservation()
        {
            if (targetSeat == VehicleSeat.None ||
                targetVehicle == null ||
                !targetVehicle.Exists())
            {
                return false;
            }

            if (!IsSeatAllowed(targetVehicle, targetSeat))
            {
                return false;
            }

            if (!IsSeatOwnedBy(Ped.Handle, targetVehicle, targetSeat))
            {
                return false;
            }

            Ped seatOccupant = targetVehicle.GetPedOnSeat(targetSeat);

            if (seatOccupant == null ||
                !seatOccupant.Exists())
            {
                return true;
            }

            return seatOccupant.Handle == Ped.Handle;
        }

        /// <summary>
        /// A missing vehicle counts as full so callers skip it. Example: a 4-seat model with 3
        /// living other occupants is not full (3 &lt; 4); a 2-seat model with 2 is full.
        /// </summary>
        private bool IsVehicleFull(Vehicle vehicle)
        {
            if (vehicle == null ||
                !vehicle.Exists())
            {
                return true;
            }

            int seatCount = Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, vehicle.Model.Hash);
            int capacity = seatCount >= LargeVehicleSeatThreshold ? LargeVehicleCapacity : SmallVehicleCapacity;

            int occupiedCount = 0;

            Ped[] occupants = vehicle.Occupants;

            if (occupants != null)
            {
                foreach (Ped occupant in occupants)
                {
                    if (occupant == null ||
                        !occupant.Exists() ||
                        occupant.IsDead ||
                        occupant.Handle == Ped.Handle)
                    {
                        continue;
                    }

                    occupiedCount++;
                }
            }

            return occupiedCount >= capacity;
        }

        /// <summary>
        /// A seat counts as available when it is empty or already occupied by this ped.
        /// </summary>
        private bool IsSeatAvailable(Vehicle vehicle, VehicleSeat seat)
        {
            if (vehicle == null ||
                !vehicle.Exists())
            {
                return false;
            }

            Ped seatOccupant = vehicle.GetPedOnSeat(seat);

            return seatOccupant == null ||
                   !seatOccupant.Exists() ||
                   seatOccupant.Handle == Ped.Handle;
        }

        /// <summary>
        /// Seat rules for transport and suspect cases. During departure, a non-driver using the
        /// transport may take the passenger seat, and the rear seats only once the front is taken
        /// in a 4+ seat model. Its driver seat is kept for the existing transport driver. With the
        /// suspect aboard, rear seats are barred and the transport driver may only use the driver
        /// seat.
        /// </summary>
        private bool IsSeatAllowed(Vehicle vehicle, VehicleSeat seat)
        {
            if (vehicle == null ||
                !vehicle.Exists())
            {
                return false;
            }

            if (interaction != null &&
                interaction.ArrestState == ArrestState.Departing &&
                interaction.TransportVehicle != null &&
                interaction.TransportVehicle.Exists() &&
                interaction.TransportVehicle.Handle == vehicle.Handle &&
                !IsTransportDriver())
            {
                if (seat == VehicleSeat.Passenger)
                {
                    return true;
                }

                Ped frontPassenger = vehicle.GetPedOnSeat(VehicleSeat.Passenger);

                // && binds tighter than ||: the front seat counts as taken if another ped sits in
                // it, another ped claims it, or IsSeatFree reports it not free.
                bool frontSeatTaken =
                    frontPassenger != null &&
                    frontPassenger.Exists() &&
                    frontPassenger.Handle != Ped.Handle ||
                    IsSeatClaimedByOther(Ped.Handle, vehicle, VehicleSeat.Passenger) ||
                    !vehicle.IsSeatFree(VehicleSeat.Passenger);

                int seatCount = Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, vehicle.Model.Hash);

                // The driver seat fails this test, so during departure a non-driver never gets the
                // transport's driver seat. Example: passenger occupied in a 4-seat model allows
                // LeftRear or RightRear.
                return frontSeatTaken &&
                       seatCount >= LargeVehicleSeatThreshold &&
                       (seat == VehicleSeat.LeftRear ||
                        seat == VehicleSeat.RightRear);
            }

            if (seat == VehicleSeat.Driver &&
                interaction != null &&
                interaction.TransportVehicle != null &&
                interaction.TransportVehicle.Exists() &&
                interaction.TransportVehicle.Handle == vehicle.Handle &&
                interaction.TransportDriver != null &&
                interaction.TransportDriver.Exists() &&
                !IsTransportDriver())
            {
                return false;
            }

            if (IsSuspectInTransport(vehicle) && IsTransportDriver())
            {
                return seat == VehicleSeat.Driver;
            }

            if (IsSuspectInTransport(vehicle))
            {
                if (seat == VehicleSeat.LeftRear ||
                    seat == VehicleSeat.RightRear)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True when LeaderB exists, is not dead and sits in this vehicle, which must be the
        /// interaction's transport.
        /// </summary>
        private bool IsSuspectInTransport(Vehicle vehicle)
        {
            if (interaction == null ||
                vehicle == null ||
                !vehicle.Exists())
            {
                return false;
            }

            if (interaction.TransportVehicle == null ||
                !interaction.TransportVehicle.Exists())
            {
                return false;
            }

            if (interaction.TransportVehicle.Handle != vehicle.Handle)
            {
                return false;
            }

            if (interaction.LeaderB == null ||
                !interaction.LeaderB.Exists() ||
                interaction.LeaderB.IsDead)
            {
                return false;
            }

            return interaction.LeaderB.IsInVehicle(vehicle);
        }

        /// <summary>
        /// True only for a live claim held by a different ped. Claims whose owner entity is gone,
        /// or that are older than ClaimExpiryMs, count as unclaimed.
        /// </summary>
        public static bool IsSeatClaimedByOther(
            int pedHandle,
            Vehicle vehicle,
            VehicleSeat seat)
        {
            string seatKey = BuildSeatKey(vehicle.Handle, seat);

            if (!SeatOwners.TryGetValue(seatKey, out int ownerHandle))
            {
                return false;
            }

            if (ownerHandle == pedHandle)
            {
                return false;
            }

            if (!Function.Call<bool>(Hash.DOES_ENTITY_EXIST, ownerHandle))
            {
                return false;
            }

            if (SeatOwnerTimes.TryGetValue(seatKey, out int claimTime) &&
                Game.GameTime - claimTime > ClaimExpiryMs)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes this ped as owner unless another ped's live claim blocks it, replacing stale
        /// claims. A re-claim by the same owner returns true without renewing the time, so a claim
        /// ages from its first grant.
        /// </summary>
        public static bool ClaimSeat(
            int pedHandle,
            Vehicle vehicle,
            VehicleSeat seat)
        {
            string seatKey = BuildSeatKey(vehicle.Handle, seat);

            if (SeatOwners.TryGetValue(seatKey, out int ownerHandle))
            {
                if (ownerHandle == pedHandle)
                {
                    return true;
                }

                if (!Function.Call<bool>(Hash.DOES_ENTITY_EXIST, ownerHandle) ||
                    (SeatOwnerTimes.TryGetValue(seatKey, out int claimTime) && Game.GameTime - claimTime > ClaimExpiryMs))
                {
                    SeatOwners.Remove(seatKey);
                    SeatOwnerTimes.Remove(seatKey);
                }
                else
                {
                    return false;
                }
            }

            SeatOwners[seatKey] = pedHandle;
            SeatOwnerTimes[seatKey] = Game.GameTime;

            return true;
        }

        /// <summary>
        /// Pure lookup. Owner existence and claim age are not checked.
        /// </summary>
        public static bool IsSeatOwnedBy(
            int pedHandle,
            Vehicle vehicle,
            VehicleSeat seat)
        {
            string seatKey = BuildSeatKey(vehicle.Handle, seat);

            return SeatOwners.TryGetValue(seatKey, out int ownerHandle) &&
                   ownerHandle == pedHandle;
        }

        /// <summary>
        /// Removes only the entry recorded in claimedSeatKey, and only if this ped still owns it.
        /// Both keys are cleared either way, while targetSeat is left as is.
        /// </summary>
        private void ReleaseClaim()
        {
            if (string.IsNullOrEmpty(claimedSeatKey))
            {
                return;
            }

            if (SeatOwners.TryGetValue(claimedSeatKey, out int ownerHandle) &&
                ownerHandle == Ped.Handle)
            {
                SeatOwners.Remove(claimedSeatKey);
                SeatOwnerTimes.Remove(claimedSeatKey);
            }

            claimedSeatKey = null;
            targetSeatKey = null;
        }

        /// <summary>
        /// Removes every claim whose owner is gone or whose age exceeds ClaimExpiryMs.
        /// </summary>
        private void PruneStaleClaims()
        {
            // Snapshot of the keys, because removing from a Dictionary while enumerating it
            // directly would throw.
            List<string> seatKeys = SeatOwners.Keys.ToList();

            foreach (string seatKey in seatKeys)
            {
                if (!SeatOwners.TryGetValue(seatKey, out int ownerHandle))
                {
                    continue;
                }

                bool ownerGone = !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, ownerHandle);

                bool expired =
                    SeatOwnerTimes.TryGetValue(seatKey, out int claimTime) &&
                    Game.GameTime - claimTime > ClaimExpiryMs;

                if (ownerGone || expired)
                {
                    SeatOwners.Remove(seatKey);
                    SeatOwnerTimes.Remove(seatKey);
                }
            }
        }

        /// <summary>
        /// Gathers candidate vehicles: the current target, the interaction's transport, entry and
        /// backup patrol vehicles, LeaderA's and every ally's vehicle, then all vehicles within 90
        /// units. AddCandidate filters and dedupes them, and the result is sorted by score, highest
        /// first, then by distance.
        /// </summary>
        private List<Vehicle> CollectCandidateVehicles()
        {
            List<Vehicle> candidates = new List<Vehicle>();
            HashSet<int> seenHandles = new HashSet<int>();

            void AddCandidate(Vehicle vehicle)
            {
                if (vehicle == null ||
                    !vehicle.Exists() ||
                    vehicle.IsDead ||
                    !vehicle.IsDriveable)
                {
                    return;
                }

                if (!VehicleClassifier.IsVehicleOperational(vehicle))
                {
                    return;
                }

                if (!VehicleClassifier.IsEmergencyVehicle(vehicle))
                {
                    return;
                }

                if (IsTransportUnavailable(vehicle))
                {
                    return;
                }

                // HashSet.Add returns false for a handle already seen, so each vehicle appears
                // once.
                if (!seenHandles.Add(vehicle.Handle))
                {
                    return;
                }

                candidates.Add(vehicle);
            }

            AddCandidate(targetVehicle);

            if (interaction != null)
            {
                AddCandidate(interaction.TransportVehicle);
                AddCandidate(interaction.CopEntryVehicle);
                AddCandidate(interaction.BackupPatrolVehicle);

                if (interaction.LeaderA != null &&
                    interaction.LeaderA.Exists() &&
                    interaction.LeaderA.IsInVehicle())
                {
                    AddCandidate(interaction.LeaderA.CurrentVehicle);
                }

                foreach (Ally ally in interaction.AlliesA.Concat(interaction.AlliesB))
                {
                    if (ally?.Vehicle != null)
                    {
                        AddCandidate(ally.Vehicle);
                    }

                    if (ally?.Ped != null &&
                        ally.Ped.Exists() &&
                        ally.Ped.IsInVehicle())
                    {
                        AddCandidate(ally.Ped.CurrentVehicle);
                    }
                }
            }

            foreach (Vehicle nearby in World.GetNearbyVehicles(Ped.Position, 90f))
            {
                AddCandidate(nearby);
            }

            return candidates
                .OrderByDescending(ScoreVehicle)
                .ThenBy(DistanceToPed)
                .ToList();
        }

        /// <summary>
        /// Ranks candidates. Example: a parked car (speed 0) gets 120 + 40; being the ally vehicle
        /// adds 200; 3 available seats add 60; one claim subtracts 25. Total: 395.
        /// </summary>
        private float ScoreVehicle(Vehicle vehicle)
        {
            if (vehicle == null ||
                !vehicle.Exists())
            {
                return float.MinValue;
            }

            float score = 0f;

            if (vehicle.Speed <= StationarySpeed)
            {
                score += 120f;
            }

            if (vehicle.Speed <= 0.4f)
            {
                score += 40f;
            }

            Vehicle allyVehicle = ResolveAllyVehicle(FindOwnAlly());

            if (allyVehicle != null &&
                allyVehicle.Exists() &&
                allyVehicle.Handle == vehicle.Handle)
            {
                score += 200f;
            }

            int freeSeats = 0;

            if (IsSeatAvailable(vehicle, VehicleSeat.Driver)) freeSeats++;
            if (IsSeatAvailable(vehicle, VehicleSeat.Passenger)) freeSeats++;
            if (IsSeatAvailable(vehicle, VehicleSeat.LeftRear)) freeSeats++;
            if (IsSeatAvailable(vehicle, VehicleSeat.RightRear)) freeSeats++;

            score += freeSeats * 20f;

            int activeClaims = CountActiveClaims(vehicle);

            score -= activeClaims * 25f;

            // Apart from the transport driver, a vehicle offering only its driver seat is pushed
            // down by 100.
            if (!IsTransportDriver())
            {
                bool hasPassengerSeat =
                    IsSeatAvailable(vehicle, VehicleSeat.Passenger) ||
                    IsSeatAvailable(vehicle, VehicleSeat.LeftRear) ||
                    IsSeatAvailable(vehicle, VehicleSeat.RightRear);

                if (!hasPassengerSeat)
                {
                    score -= 100f;
                }
            }

            return score;
        }

        /// <summary>
        /// Counts claims on this vehicle whose owner entity still exists. This includes this ped's
        /// own claim and claims past ClaimExpiryMs.
        /// </summary>
        private int CountActiveClaims(Vehicle vehicle)
        {
            if (vehicle == null ||
                !vehicle.Exists())
            {
                return 0;
            }

            string prefix = vehicle.Handle + StringTable.FA();
            int count = 0;

            foreach (KeyValuePair<string, int> claim in SeatOwners)
            {
                if (!claim.Key.StartsWith(prefix))
                {
                    continue;
                }

                if (!Function.Call<bool>(Hash.DOES_ENTITY_EXIST, claim.Value))
                {
                    continue;
                }

                count++;
            }

            return count;
        }

        /// <summary>
        /// Key format shared by all claim code. The prefix scans in HasPendingPassengers and
        /// CountActiveClaims depend on the handle and separator coming first.
        /// </summary>
        public static string BuildSeatKey(
            int vehicleHandle,
            VehicleSeat seat)
        {
            return vehicleHandle + StringTable.FA() + (int)seat;
        }

        /// <summary>
        /// Same format as BuildSeatKey, but returns null for a missing vehicle.
        /// </summary>
        private static string GetSeatKey(
            Vehicle vehicle,
            VehicleSeat seat)
        {
            if (vehicle == null ||
                !vehicle.Exists())
            {
                return null;
            }

            return vehicle.Handle + StringTable.FA() + (int)seat;
        }

        /// <summary>
        /// Unlocks through both the LockStatus property and the native door-lock call, and also
        /// clears the locked-for-all-players flag.
        /// </summary>
        private static void UnlockVehicle(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
                return;

            vehicle.LockStatus = VehicleLockStatus.Unlocked;

            Function.Call(
                Hash.SET_VEHICLE_DOORS_LOCKED,
                vehicle.Handle,
                (int)VehicleLockStatus.Unlocked
            );

            Function.Call(
                Hash.SET_VEHICLE_DOORS_LOCKED_FOR_ALL_PLAYERS,
                vehicle.Handle,
                false
            );
        }

        /// <summary>
        /// Starts the approach once. If a vehicle is reachable, the ped is instead handed to
        /// PedQuery.ReleasePed and the state ends. Otherwise the first backup attempt is scheduled
        /// FirstBackupDelayMs (1500 ms) ahead and the counters are reset.
        /// </summary>
        private void BeginBackupApproach()
        {
            if (approachPhase != ApproachPhase.Idle)
            {
                return;
            }

            if (HasReachableVehicle() && DispatchToVehicle())
            {
                IsDone = true;
                return;
            }

            approachPhase = ApproachPhase.Approaching;

            approachStartTime = Game.GameTime;
            nextBackupAttemptTime = Game.GameTime + FirstBackupDelayMs;

            backupAttempts = 0;
            nextBackupRequestTime = 0;

            backupSeatedTime = 0;

            if (!approachPointChosen)
            {
                ChooseApproachPoint();
            }

            Status = StringTable.CJz();
        }

        /// <summary>
        /// True when the ped's own vehicle is within 100 units with any seat free, or a non-blocked
        /// emergency vehicle within 15 units has one. Seat claims are not consulted.
        /// </summary>
        private bool HasReachableVehicle()
        {
            if (Ped == null ||
                !Ped.Exists())
            {
                return false;
            }

            Ally ownAlly = FindOwnAlly();
            Vehicle allyVehicle = ResolveAllyVehicle(ownAlly);

            if (allyVehicle != null &&
                allyVehicle.Exists() &&
                allyVehicle.IsDriveable &&
                !IsTransportUnavailable(allyVehicle))
            {
                if (Ped.Position.DistanceTo(allyVehicle.Position) < 100f &&
                    HasFreeSeat(allyVehicle))
                {
                    return true;
                }
            }

            foreach (Vehicle nearby in World.GetNearbyVehicles(Ped.Position, 15f))
            {
                if (nearby == null ||
                    !nearby.Exists() ||
                    nearby.IsDead ||
                    !nearby.IsDriveable ||
                    !VehicleClassifier.IsEmergencyVehicle(nearby))
                {
                    continue;
                }

                if (IsTransportUnavailable(nearby))
                {
                    continue;
                }

                if (!HasFreeSeat(nearby))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Expects an existing vehicle. Both callers check that before calling.
        /// </summary>
        private static bool HasFreeSeat(Vehicle vehicle)
        {
            return vehicle.IsSeatFree(VehicleSeat.Driver)
                   || vehicle.IsSeatFree(VehicleSeat.Passenger)
                   || vehicle.IsSeatFree(VehicleSeat.LeftRear)
                   || vehicle.IsSeatFree(VehicleSeat.RightRear);
        }

        /// <summary>
        /// Passes the ped, its ally vehicle and original seat to PedQuery.ReleasePed. It returns
        /// true whenever the ped is alive and on foot, whatever that call does.
        /// </summary>
        private bool DispatchToVehicle()
        {
            if (Ped == null ||
                !Ped.Exists() ||
                Ped.IsDead ||
                Ped.IsInVehicle())
            {
                return false;
            }

            Ally ownAlly = FindOwnAlly();
            Vehicle allyVehicle = ResolveAllyVehicle(ownAlly);

            PedQuery.ReleasePed(
                Ped,
                Ped.Position,
                false,
                false,
                null,
                allyVehicle,
                ownAlly != null
                    ? ownAlly.OriginalSeat
                    : VehicleSeat.None,
                false,
                false,
                false,
                false,
                false,
                false,
                null,
                false
            );

            return true;
        }

        /// <summary>
        /// Each call runs the backup request check, advances the current phase, scans for a usable
        /// vehicle and finally checks the approach timeout.
        /// </summary>
        private void ProcessApproach()
        {
            int now = Game.GameTime;
            UpdateBackupRequest(now);

            switch (approachPhase)
            {
                case ApproachPhase.Approaching:
                    // Within 1.3 units of the approach point, the walk ends and the phone call
                    // begins.
                    if (Ped.Position.DistanceTo(approachPoint) <= 1.3f)
                    {
                        approachPhase = ApproachPhase.PhoneCall;
                        phoneCall = new PhoneCallChoreography(Ped, null, 0, PhoneDialMs, PhoneTalkMs, PhoneHangUpMs, false);
                    }
                    else if (now >= nextMoveTaskTime)
                    {
                        // The nav-mesh walk is re-issued every MoveTaskIntervalMs (2000 ms) at
                        // speed 1.1 with no timeout (-1).
                        nextMoveTaskTime = now + MoveTaskIntervalMs;

                        Function.Call(
                            Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                            Ped.Handle,
                            approachPoint.X,
                            approachPoint.Y,
                            approachPoint.Z,
                            1.1f,
                            -1,
                            1f,
                            true,
                            0f);

                        Status = string.Format(StringTable.CjA(), Ped.Position.DistanceTo(approachPoint));
                    }
                    break;

                case ApproachPhase.PhoneCall:
                    // The call is over when it is missing, faulted or when Tick reports
                    // completion. The ped then moves to Waiting and starts an idle scenario.
                    if (phoneCall == null ||
                        phoneCall.Faulted ||
                        phoneCall.Tick(now))
                    {
                        phoneCall = null;
                        approachPhase = ApproachPhase.Waiting;

                        PlayIdleScenario();
                    }
                    break;

                case ApproachPhase.Waiting:
                    // A new idle scenario is picked every IdleScenarioDurationMs (20 s).
                    if (now >= nextIdleScenarioTime)
                    {
                        PlayIdleScenario();
                    }
                    break;
            }

            // Runs in every phase, so a vehicle that turns up mid-walk or mid-call ends the
            // approach at once.
            if (TryFindVehicleDuringApproach())
            {
                ResetApproach();
                return;
            }

            // Example: an approach started at 100000 gives up on the first call after 138000.
            if (now - approachStartTime > ApproachTimeoutMs)
            {
                ReleaseClaim();
                Ped.Task.Wander(40000f, false);
                IsDone = true;
            }
        }

        /// <summary>
        /// Spawns a backup toward gatherPoint when due. It is held back by the retry time, by the
        /// interaction cooldown and while the last backup still has a living driver, and it stops
        /// after MaxBackupAttempts. The attempt number rotates each spawn direction.
        /// </summary>
        private void UpdateBackupRequest(int now)
        {
            if (interaction == null)
            {
                return;
            }

            if (now < nextBackupAttemptTime)
            {
                return;
            }

            int interactionKey = GetInteractionKey();

            // The cooldown is keyed by interaction, so peds of the same interaction do not each
            // spawn a car within BackupCooldownMs.
            if (backupCooldowns.TryGetValue(interactionKey, out int cooldownUntil) && now < cooldownUntil)
            {
                return;
            }

            if (backupVehicle != null &&
                backupVehicle.Exists() &&
                backupVehicle.IsDriveable)
            {
                Ped currentBackupDriver = backupVehicle.GetPedOnSeat(VehicleSeat.Driver);

                if (currentBackupDriver != null &&
                    currentBackupDriver.Exists() &&
                    currentBackupDriver.IsAlive)
                {
                    Status = StringTable.Cja();
                    return;
                }
            }

            // Past the attempt limit, only the retry time is pushed forward and nothing more is
            // spawned.
            if (backupAttempts >= MaxBackupAttempts)
            {
                nextBackupAttemptTime = now + BackupRetryMs;
                return;
            }

            backupAttempts++;

            if (TrySpawnBackup(gatherPoint, backupAttempts))
            {
                backupCooldowns[interactionKey] = now + BackupCooldownMs;
                Status = StringTable.Cja();
                return;
            }

            nextBackupAttemptTime = now + BackupRetryMs;
            Status = StringTable.CjB();
        }

        /// <summary>
        /// Normal-path backup request. It is limited to once per BackupRequestIntervalMs per
        /// instance and blocked by the interaction cooldown, and it spawns toward the ped's own
        /// position as attempt 1.
        /// </summary>
        private void RequestBackupIfDue()
        {
            if (Game.GameTime < nextBackupRequestTime)
            {
                return;
            }

            nextBackupRequestTime = Game.GameTime + BackupRequestIntervalMs;

            int interactionKey = GetInteractionKey();

            if (backupCooldowns.TryGetValue(interactionKey, out int cooldownUntil) &&
                Game.GameTime < cooldownUntil)
            {
                return;
            }

            if (TrySpawnBackup(Ped.Position, 1))
            {
                backupCooldowns[interactionKey] = Game.GameTime + BackupRequestIntervalMs;
            }
        }

        /// <summary>
        /// Spawns a car with a driver on a road away from the destination and drives it there. The
        /// car is published as the interaction's BackupPatrolVehicle. Every failure path marks both
        /// models as no longer needed before returning false.
        /// </summary>
        internal static bool SpawnBackupUnit(
            Vector3 destination,
            int attempt,
            Interaction interaction,
            Config config,
            out Vehicle vehicle,
            out Ped driver,
            VehicleHash vehicleHash = VehicleHash.Police,
            PedHash pedHash = PedHash.Cop01SMY)
        {
            vehicle = null;
            driver = null;

            // A zero destination is treated as no destination.
            if (destination == Vector3.Zero)
            {
                return false;
            }

            Model vehicleModel = new Model(vehicleHash);
            Model pedModel = new Model(pedHash);

            // Each model gets up to 1500 ms to load.
            if (!vehicleModel.Request(1500) ||
                !pedModel.Request(1500))
            {
                vehicleModel.MarkAsNoLongerNeeded();
                pedModel.MarkAsNoLongerNeeded();
                return false;
            }

            // Flattened direction from the player to the destination. It is randomized when the
            // two are within 0.1 units, so normalizing does not divide by a near-zero length.
            Vector3 direction = destination - Game.Player.Character.Position;
            direction.Z = 0f;

            if (direction.Length() < 0.1f)
            {
                direction = Vector3.RandomXY();
            }
            else
            {
                direction.Normalize();
            }

            // Each attempt turns the direction 90 degrees. Example: direction (1,0) with attempt 1
            // becomes (0,1), placing the search point 180 units to that side of the destination;
            // attempt 4 turns it a full 360 degrees.
            float angle = attempt * 90f * (float)Math.PI / 180f;

            float cos = (float)Math.Cos(angle);
            float sin = (float)Math.Sin(angle);

            Vector3 rotated = new Vector3(
                direction.X * cos - direction.Y * sin,
                direction.X * sin + direction.Y * cos,
                0f);

            Vector3 spawnSearchPoint = destination + rotated * 180f;

            Vector3 spawnPosition = Vector3.Zero;

            OutputArgument nodePosition = new OutputArgument();
            OutputArgument nodeHeading = new OutputArgument();

            // Snaps the search point to the closest road node, falling back to the next street
            // position.
            if (Function.Call<bool>(
                    Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                    spawnSearchPoint.X,
                    spawnSearchPoint.Y,
                    spawnSearchPoint.Z,
                    nodePosition,
                    nodeHeading,
                    1,
                    3f,
                    0))
            {
                spawnPosition = nodePosition.GetResult<Vector3>();
            }
            else
            {
                spawnPosition = World.GetNextPositionOnStreet(spawnSearchPoint, true);
            }

            if (spawnPosition == Vector3.Zero)
            {
                vehicleModel.MarkAsNoLongerNeeded();
                pedModel.MarkAsNoLongerNeeded();
                return false;
            }

            Vehicle spawnedVehicle = World.CreateVehicle(vehicleModel, spawnPosition, 0f);

            if (spawnedVehicle == null ||
                !spawnedVehicle.Exists())
            {
                vehicleModel.MarkAsNoLongerNeeded();
                pedModel.MarkAsNoLongerNeeded();
                return false;
            }

            // Engine running and siren lights on, with the siren sound silenced.
            spawnedVehicle.IsEngineRunning = true;
            spawnedVehicle.IsSirenActive = true;
            spawnedVehicle.IsSirenSilent = true;

            // Marked as mission entities, then the driver is created in the car. If the driver
            // cannot be created, the car is deleted so no empty vehicle is left behind.
            Function.Call(
                Hash.SET_ENTITY_AS_MISSION_ENTITY,
                spawnedVehicle.Handle,
                true,
                true);

            Ped spawnedDriver = spawnedVehicle.CreatePedOnSeat(
                VehicleSeat.Driver,
                pedModel);

            if (spawnedDriver == null ||
                !spawnedDriver.Exists())
            {
                spawnedVehicle.Delete();
                vehicleModel.MarkAsNoLongerNeeded();
                pedModel.MarkAsNoLongerNeeded();
                return false;
            }

            Function.Call(
                Hash.SET_ENTITY_AS_MISSION_ENTITY,
                spawnedDriver.Handle,
                true,
                true);

            spawnedDriver.BlockPermanentEvents = true;

            Function.Call(
                (Hash)0x9F8AA94D6D97DBF4,
                spawnedDriver.Handle,
                true);

            PedUtils.SetupLawPed(spawnedDriver);

            Vector3 driveTarget = destination;

            Vector3 driveNode = driveTarget;

            OutputArgument targetNodePosition = new OutputArgument();
            OutputArgument targetNodeHeading = new OutputArgument();

            // The drive target is snapped to a road node when one is found, otherwise the raw
            // destination is used.
            if (Function.Call<bool>(
                    Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                    driveTarget.X,
                    driveTarget.Y,
                    driveTarget.Z,
                    targetNodePosition,
                    targetNodeHeading,
                    1,
                    3f,
                    0))
            {
                driveNode = targetNodePosition.GetResult<Vector3>();
            }

            // Drive task at speed 25 with driving style 786436.
            Function.Call(
                Hash.TASK_VEHICLE_DRIVE_TO_COORD,
                spawnedDriver.Handle,
                spawnedVehicle.Handle,
                driveNode.X,
                driveNode.Y,
                driveNode.Z,
                25f,
                0,
                spawnedVehicle.Model.Hash,
                786436,
                5f,
                true);

            // Publishing it here lets ResolveTargetVehicle, TryFindVehicleDuringApproach and
            // HandleInVehicle recognise the spawned car.
            if (interaction != null)
            {
                interaction.BackupPatrolVehicle = spawnedVehicle;
            }

            PedQuery.ReleaseVehicle(
                spawnedVehicle,
                config,
                spawnedDriver,
                false);

            vehicle = spawnedVehicle;
            driver = spawnedDriver;

            vehicleModel.MarkAsNoLongerNeeded();
            pedModel.MarkAsNoLongerNeeded();

            return true;
        }

        /// <summary>
        /// On success it records the spawned car and driver and retargets this ped at the new car.
        /// </summary>
        private bool TrySpawnBackup(Vector3 destination, int attempt)
        {
            if (SpawnBackupUnit(
                    destination,
                    attempt,
                    interaction,
                    config,
                    out Vehicle spawnedVehicle,
                    out Ped spawnedDriver))
            {
                backupVehicle = spawnedVehicle;
                backupDriver = spawnedDriver;

                targetVehicle = spawnedVehicle;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets gatherPoint to the centroid of nearby peds (or the ped itself), snapped to a
        /// sidewalk. A per-slot point on a ring around it becomes approachPoint. Example: 3 peds
        /// give radius min(2.2, 0.8 + 1.05) = 1.85; slot 2 sits at 90 degrees; the ring repeats
        /// after 8 slots.
        /// </summary>
        private void ChooseApproachPoint()
        {
            List<Ped> officers = GetNearbyOfficers();

            Vector3 center = officers.Count == 0
                ? Ped.Position
                : officers.Aggregate(
                      Vector3.Zero,
                      (sum, officer) => sum + officer.Position) / officers.Count;

            Vector3 sidewalkCenter = World.GetNextPositionOnSidewalk(center);

            gatherPoint = sidewalkCenter == Vector3.Zero
                ? center
                : sidewalkCenter;

            int slot = ++approachSlotCounter;

            float radius = Math.Min(
                2.2f,
                0.8f + 0.35f * officers.Count);

            float angle = slot * 45f * (float)Math.PI / 180f;

            Vector3 slotPosition = gatherPoint + new Vector3(
                (float)Math.Cos(angle),
                (float)Math.Sin(angle),
                0f) * radius;

            Vector3 sidewalkSlot = World.GetNextPositionOnSidewalk(slotPosition);

            approachPoint = sidewalkSlot == Vector3.Zero
                ? slotPosition
                : sidewalkSlot;

            approachPointChosen = true;
        }

        /// <summary>
        /// Living, non-player, on-foot peds within 40 units whose GET_PED_TYPE value is 6.
        /// </summary>
        private List<Ped> GetNearbyOfficers()
        {
            if (Ped == null ||
                !Ped.Exists())
            {
                return new List<Ped>();
            }

            return World.GetNearbyPeds(Ped.Position, 40f)
                .Where(nearby =>
                    nearby != null &&
                    nearby.Exists() &&
                    !nearby.IsDead &&
                    !nearby.IsPlayer &&
                    !nearby.IsInVehicle()
                )
                .Where(nearby =>
                    Function.Call<int>(
                        Hash.GET_PED_TYPE,
                        nearby.Handle
                    ) == 6
                )
                .ToList();
        }

        /// <summary>
        /// Looks for a seat during the approach: first among emergency vehicles within 25 units
        /// that have any free seat, nearest first, then the backup patrol car once it is within
        /// BackupPatrolReach of gatherPoint. TryReserveSeat may settle on a different vehicle than
        /// the one just targeted.
        /// </summary>
        private bool TryFindVehicleDuringApproach()
        {
            if (Ped == null ||
                !Ped.Exists() ||
                Ped.IsInVehicle())
            {
                return false;
            }

            foreach (Vehicle nearby in World
                .GetNearbyVehicles(Ped.Position, ApproachVehicleScanRadius)
                .Where(candidate =>
                    candidate != null &&
                    candidate.Exists() &&
                    !candidate.IsDead &&
                    candidate.IsDriveable &&
                    VehicleClassifier.IsEmergencyVehicle(candidate)
                )
                .OrderBy(DistanceToPed))
            {
                if (!nearby.IsSeatFree(VehicleSeat.Driver) &&
                    !nearby.IsSeatFree(VehicleSeat.Passenger) &&
                    !nearby.IsSeatFree(VehicleSeat.LeftRear) &&
                    !nearby.IsSeatFree(VehicleSeat.RightRear))
                {
                    continue;
                }

                targetVehicle = nearby;

                if (TryReserveSeat())
                {
                    return true;
                }
            }

            Vehicle patrolVehicle = interaction?.BackupPatrolVehicle;

            if (patrolVehicle != null &&
                patrolVehicle.Exists() &&
                patrolVehicle.IsDriveable)
            {
                if (patrolVehicle.Position.DistanceTo(gatherPoint) <= BackupPatrolReach)
                {
                    targetVehicle = patrolVehicle;

                    if (TryReserveSeat())
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns to the normal path with a fresh EnterTimeoutMs deadline and clears tasks so the
        /// walk or scenario stops. approachPointChosen stays true, so a later approach reuses the
        /// same point.
        /// </summary>
        private void ResetApproach()
        {
            phoneCall = null;
            lastIdleScenario = null;

            approachPointChosen = true;

            approachPhase = ApproachPhase.Idle;

            enterDeadline = Game.GameTime + EnterTimeoutMs;

            if (Ped != null &&
                Ped.Exists())
            {
                Ped.Task.ClearAll();
            }
        }

        /// <summary>
        /// Starts a random idle scenario in place and schedules the next one.
        /// </summary>
        private void PlayIdleScenario()
        {
            if (Ped == null ||
                !Ped.Exists())
            {
                return;
            }

            string scenario = idleScenarios[random.Next(idleScenarios.Length)];

            // A repeat of the last scenario is re-rolled once at (Next + 1) % Length. Example:
            // with 3 scenarios, a roll of 2 gives index 0.
            if (scenario == lastIdleScenario &&
                idleScenarios.Length > 1)
            {
                scenario = idleScenarios[(random.Next(idleScenarios.Length) + 1) % idleScenarios.Length];
            }

            lastIdleScenario = scenario;

            nextIdleScenarioTime = Game.GameTime + IdleScenarioDurationMs;

            Function.Call(
                Hash.TASK_START_SCENARIO_IN_PLACE,
                Ped.Handle,
                scenario,
                0,
                true);

            Status = StringTable.CJz();
        }

        /// <summary>
        /// Sends the car's driver off on a wander drive, provided the driver is not this ped, is
        /// alive and is inside the car.
        /// </summary>
        private void ReleaseBackupDriver(Vehicle vehicle)
        {
            if (vehicle == null ||
                !vehicle.Exists())
            {
                return;
            }

            Ped driver = vehicle.GetPedOnSeat(VehicleSeat.Driver);

            if (driver == null ||
                !driver.Exists() ||
                driver.IsDead ||
                driver.Handle == Ped.Handle)
            {
                return;
            }

            if (!driver.IsInVehicle(vehicle))
            {
                return;
            }

            Function.Call(
                Hash.TASK_VEHICLE_DRIVE_WANDER,
                driver.Handle,
                vehicle.Handle,
                12f,
                786468);
        }

        private bool IsBackupPatrolVehicle(Vehicle vehicle)
        {
            if (vehicle == null ||
                !vehicle.Exists() ||
                interaction == null)
            {
                return false;
            }

            if (interaction.BackupPatrolVehicle == null ||
                !interaction.BackupPatrolVehicle.Exists())
            {
                return false;
            }

            return interaction.BackupPatrolVehicle.Handle == vehicle.Handle;
        }

        /// <summary>
        /// Identifies the interaction by its two leaders' handles (0 for a missing leader), or by
        /// the ped handle without an interaction. Example: LeaderA 10 and LeaderB 3 give (10 × 397)
        /// ^ 3 = 3970 ^ 3 = 3969.
        /// </summary>
        private int GetInteractionKey()
        {
            if (interaction == null)
            {
                return Ped != null && Ped.Exists()
                    ? Ped.Handle
                    : 0;
            }

            int leaderAHandle = interaction.LeaderA != null && interaction.LeaderA.Exists()
                ? interaction.LeaderA.Handle
                : 0;

            int leaderBHandle = interaction.LeaderB != null && interaction.LeaderB.Exists()
                ? interaction.LeaderB.Handle
                : 0;

            return (leaderAHandle * 397) ^ leaderBHandle;
        }

        private float DistanceToPed(Vehicle vehicle)
        {
            return vehicle.Position.DistanceTo(Ped.Position);
        }

        private bool IsOwnAlly(Ally ally)
        {
            return ally?.Ped != null &&
                   ally.Ped.Exists() &&
                   ally.Ped.Handle == Ped.Handle;
        }

        /// <summary>
        /// Filter for the last-resort scan in ResolveTargetVehicle. It requires an existing,
        /// driveable, operational emergency vehicle that is not a blocked transport.
        /// </summary>
        private bool IsUsableNearbyVehicle(Vehicle vehicle)
        {
            return vehicle != null &&
                   vehicle.Exists() &&
                   vehicle.IsDriveable &&
                   VehicleClassifier.IsVehicleOperational(vehicle) &&
                   VehicleClassifier.IsEmergencyVehicle(vehicle) &&
                   !IsTransportUnavailable(vehicle);
        }

        /// <summary>
        /// Frees this ped's seat claim so other peds can take that seat.
        /// </summary>
        public override void OnExit()
        {
            ReleaseClaim();
        }
    }
}
