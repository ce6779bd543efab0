/*
 * Runs one state of a state machine that drives an arrested passenger away in a transport vehicle.
 * Each Process tick re-reads the leader, passenger, driver and vehicle from the shared
 * Interaction, then moves through boarding, a one-time departure setup, monitored driving and
 * arrival, with boolean fields recording which phase has been reached. ResolveDestination fills
 * the station, exit and parking fields that IssueDriveTask, BeginParkingIfClose and the arrival
 * test then read. MonitorDriving, VerifyDriveTask and CheckDriveStarted share timestamps and start
 * positions to detect a stalled or unstarted drive and retask the driver. At a station the state
 * hands the passenger off through a nested VehicleEntryState; off a station it finishes on
 * distance travelled or elapsed time.
 */
#nullable disable

using AmbulanceStates;
using App.Reporting;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using iFruitAddon2;
using LemonUI.Elements;
using Localization;
using Support;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Media;

namespace Interactions
{
    /// <summary>
    /// Two nested helper states may be owned at a time: backupState for a leader who cannot board,
    /// and handoffState for the station handoff. Each is created lazily, driven from Process and
    /// torn down before being cleared.
    /// </summary>
    internal class ArrestTransportState : StateBase
    {
        /// <summary>
        /// Builds a short text label for where a point lies relative to a vehicle. Only the
        /// diagnostics log uses it, to describe nearby vehicles.
        /// </summary>
        private static string DescribeRelativePosition(GTA.Vehicle vehicle, GTA.Math.Vector3 point)
        {
            // The offset is projected onto the vehicle's forward and right axes, giving a signed
            // along-axis value for each. For example, a point 3 units ahead and 0.5 to the right
            // gives forward 3 and right 0.5.
            GTA.Math.Vector3 offset = point - vehicle.Position;
            float forward = GTA.Math.Vector3.Dot(offset, vehicle.ForwardVector);
            float right = GTA.Math.Vector3.Dot(offset, vehicle.RightVector);
            // Each axis with an absolute value under 1.0 counts as centred and gets the neutral
            // string; otherwise the sign picks one of two labels. In the example, forward 3 takes
            // the positive label and right 0.5 takes the neutral one.
            string longitudinal = System.Math.Abs(forward) < 1.0 ? StringTable.GetString864() : ((double)forward > 0.0 ? StringTable.GetString11975() : StringTable.GetString11974());
            string lateral = System.Math.Abs(right) < 1.0 ? StringTable.GetString864() : ((double)right > 0.0 ? StringTable.GetString4379() : StringTable.GetString4378());
            // The two labels are concatenated. When the result has zero length, a separate
            // fallback label is returned so the log never shows a blank position.
            string description = longitudinal + lateral;
            return description.Length != 0 ? description : StringTable.GetString7250();
        }

        /// <summary>
        /// Reports whether any of door indices 0 through 5 has a native float reading above 0.05.
        /// The loop stops at the first door over that threshold. Only LogStuckState calls it.
        /// </summary>
        private static bool HasOpenDoor(GTA.Vehicle vehicle)
        {
            for (int door = 0; door < 6; ++door)
            {
                if ((double)GTA.Native.Function.Call<float>(unchecked((GTA.Native.Hash)(-126210560479777835L)), new GTA.Native.InputArgument[2] {
                    (GTA.Native.InputArgument)vehicle.Handle,
                    (GTA.Native.InputArgument)door
                }) > 0.050000000745058060)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true as soon as one existing occupant answers the native per-ped check with code
        /// 160. That same code-160 query is what Process, HandleLeaderBoarding, IsStillBoarding and
        /// MonitorDriving use to avoid re-sending a seat-entry task. A null or missing vehicle
        /// yields false.
        /// </summary>
        private static bool IsAnyoneEntering(GTA.Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists()) return false;
            foreach (GTA.Ped occupant in vehicle.Occupants)
            {
                if (occupant != null && occupant.Exists() && GTA.Native.Function.Call<bool>(unchecked((GTA.Native.Hash)(-5731389963444272811L)), new GTA.Native.InputArgument[2] {
                        (GTA.Native.InputArgument)occupant.Handle,
                        (GTA.Native.InputArgument)160,
                }))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Starts the engine and then applies four native vehicle settings with fixed arguments. It
        /// does nothing when the vehicle is missing. Process calls it once at departure and
        /// MonitorDriving calls it again on every retask, so the settings are re-applied each time
        /// the driver is retasked.
        /// </summary>
        private static void PrepareVehicle(GTA.Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists()) return;
            vehicle.IsEngineRunning = true;
            GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-8450324149039780971L)), new GTA.Native.InputArgument[2] {
                (GTA.Native.InputArgument)vehicle.Handle,
                (GTA.Native.InputArgument)false
            });
            GTA.Native.Function.Call((GTA.Native.Hash)2636792098548582430L, new GTA.Native.InputArgument[4] {
                (GTA.Native.InputArgument)vehicle.Handle,
                (GTA.Native.InputArgument)true,
                (GTA.Native.InputArgument)true,
                (GTA.Native.InputArgument)false
            });
            GTA.Native.Function.Call((GTA.Native.Hash)7514121110102895138L, new GTA.Native.InputArgument[2] {
                (GTA.Native.InputArgument)vehicle.Handle,
                (GTA.Native.InputArgument)false
            });
            GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-1953720896238348708L)), new GTA.Native.InputArgument[2] {
                (GTA.Native.InputArgument)vehicle.Handle,
                (GTA.Native.InputArgument)false
            });
            GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-7875862800294989978L)), new GTA.Native.InputArgument[2] {
                (GTA.Native.InputArgument)vehicle.Handle,
                (GTA.Native.InputArgument)false
            });
        }

        /// <summary>
        /// Sets the lock status to Unlocked through the managed property and then makes two further
        /// native calls on the handle. Every caller runs it right before issuing a seat-entry
        /// native, for the passenger, the driver and the leader alike.
        /// </summary>
        private static void UnlockVehicle(GTA.Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists()) return;
            vehicle.LockStatus = GTA.VehicleLockStatus.Unlocked;
            GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-5304069180657533018L)), new GTA.Native.InputArgument[2] {
                (GTA.Native.InputArgument)vehicle.Handle,
                (GTA.Native.InputArgument)1
            });
            GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-6703595345055111220L)), new GTA.Native.InputArgument[2] {
                (GTA.Native.InputArgument)vehicle.Handle,
                (GTA.Native.InputArgument)false
            });
        }

        /// <summary>
        /// The label comes from the localized string table, not from a literal.
        /// </summary>
        public override string DisplayName
        {
            get { return StringTable.GetString11876(); }
        }

        /// <summary>
        /// This is the shared record of leader, allies, passenger, transport vehicle, driver,
        /// arrest state and law flag. Process and MonitorDriving write TransportDriver back into it
        /// whenever the occupant of the driver seat changes.
        /// </summary>
        private Interaction interaction;
        private readonly Config config;
        /// <summary>
        /// Latches once the departure block in Process has run. From then on MonitorDriving is
        /// allowed to act.
        /// </summary>
        private bool departureStarted;
        /// <summary>
        /// Once set, the whole boarding phase is skipped for the rest of the state, even if someone
        /// later leaves the vehicle.
        /// </summary>
        private bool boardingComplete = false;
        /// <summary>
        /// Throttles MonitorDriving to one pass every 1200 ms of game time.
        /// </summary>
        private int nextDriverCheckTime = 0;
        /// <summary>
        /// Enforces a minimum of 5000 ms between stall retasks in MonitorDriving.
        /// </summary>
        private int nextRetaskTime = 0;
        /// <summary>
        /// Holds the game time of the last movement of more than 0.7 units. Stall detection
        /// measures elapsed time from here.
        /// </summary>
        private int lastMoveTime = 0;
        /// <summary>
        /// Set only by the main drive branch of IssueDriveTask and cleared by its road-recovery and
        /// parking branches. While it is true and driveStartConfirmed is false, CheckDriveStarted
        /// keeps watching for the vehicle to start moving.
        /// </summary>
        private bool driveTaskIssued = false;
        private bool driveStartConfirmed = false;
        /// <summary>
        /// Holds the distance from the vehicle to driveTarget at the moment the main drive task was
        /// issued. The logs subtract the current distance from it to report progress.
        /// </summary>
        private float driveStartDistance = 0f;
        /// <summary>
        /// Arms a single delayed check in VerifyDriveTask. It is set together with
        /// driveVerifyStartTime and with driveRetried reset to false.
        /// </summary>
        private bool driveVerifyPending = false;
        private int driveVerifyStartTime;
        private bool driveRetried = false;
        private const int DriveVerifyDelayMs = 250;
        /// <summary>
        /// Set by ResolveDestination whenever a forced or station destination exists. It selects
        /// the 8-unit stop range and is required for the arrival and retreat transition.
        /// </summary>
        private bool hasStationDestination;
        /// <summary>
        /// While true, arrival is measured against parkingPosition with an 8-unit radius instead of
        /// driveTarget with 35 units. MonitorDriving clears it after three failed parking retasks.
        /// </summary>
        private bool hasParkingSpot;
        private float parkingHeading;
        private string parkingSource;
        /// <summary>
        /// Becomes true once IssueDriveTask has sent the parking native. It stops
        /// BeginParkingIfClose from reissuing the task and gates arrival while a spot exists.
        /// </summary>
        private bool parkingApproach;
        private const int MaxParkAttempts = 3;
        /// <summary>
        /// Counts stall retasks made during a parking approach. Any movement resets it to zero, and
        /// reaching MaxParkAttempts abandons the spot.
        /// </summary>
        private int parkAttempts;
        private BackupVehicleState backupState;
        private const int TimeoutMs = 50_000;
        private const float BoardingRange = 25f;
        private const int BoardingStallMs = 8_000;
        private const float BoardingProgressEpsilon = 0.25f;
        private const int EnterRetryMs = 1_500;
        private int nextLeaderEnterTime = 0;
        private const int ShuffleRetryMs = 2_000;
        private const int DriverEnterRetryMs = 2_500;
        private int nextDriverEnterTime = 0;
        private int nextShuffleTime = 0;
        /// <summary>
        /// When this has a value it replaces the station lookup in ResolveDestination. It also
        /// keeps the hasStation branch of Process active even if no station exit is known.
        /// </summary>
        private readonly System.Nullable<GTA.Math.Vector3> forcedDestination;
        /// <summary>
        /// Once set, Process stops driving logic for good and only runs the handoff or the
        /// leader-boarding upkeep.
        /// </summary>
        private bool isRetreating;
        private const float ArrivalRadius = 35f;
        private const float ArrivalSpeed = 1.5f;
        private const int HandoffTimeoutMs = 120_000;
        private const float PlayerRange = 220.0f;
        private float stationHeading;
        /// <summary>
        /// This is the nested handoff state for the arrived passenger. It stays null until
        /// ProcessHandoff first runs and is cleared again after it finishes.
        /// </summary>
        private VehicleEntryState handoffState;
        private const float DriveStartDistance = 3.0f;
        private const float RoadSnapDistance = 15.0f;
        /// <summary>
        /// Allows the off-road recovery branch in IssueDriveTask only once per stretch without
        /// movement. MonitorDriving clears it when the vehicle moves more than 0.7 units.
        /// </summary>
        private bool roadRecoveryUsed;
        private const float ParkingArrivalRadius = 8.0f;
        private const int RoadDrivingStyle = 572;
        private const float RoadStopRange = 4.0f;
        private const float CruiseSpeed = 20.0f;
        private const int DrivingStyle = 786_686;
        private const float FreeStopRange = 60.0f;
        private const float StationStopRange = 8.0f;
        private const float ParkingApproachRange = 80.0f;
        private const float ParkingSearchRadius = 25f;
        private const float ParkingTaskRadius = 20f;
        /// <summary>
        /// Latches after LogStuckDiagnostics has produced its single detailed dump for this state
        /// instance.
        /// </summary>
        private bool diagnosticsLogged;

        public bool IsRetreating
        {
            get { return isRetreating; }
            private set { isRetreating = value; }
        }

        public override System.Drawing.Color DebugColor
        {
            get { return System.Drawing.Color.Green; }
        }

        /// <summary>
        /// lastMovePosition is the reference point for the 0.7-unit movement test in
        /// MonitorDriving. Zero vectors stand for "not yet set" across these position fields.
        /// </summary>
        private Vector3 lastMovePosition = Vector3.Zero;
        /// <summary>
        /// driveTarget is set once at departure by ResolveDestination. It can be a parking approach
        /// point, a road node, a station position or a point far ahead.
        /// </summary>
        private Vector3 driveTarget = Vector3.Zero;
        private Vector3 departurePosition = Vector3.Zero;
        private Vector3 driveStartPosition = Vector3.Zero;
        private Vector3 parkingPosition = Vector3.Zero;
        /// <summary>
        /// These three collections are keyed by ped handle. They hold each boarder's best distance
        /// so far, the time of its last 0.25-unit improvement, and the handles given up on as
        /// stalled, which are never removed.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, float> bestBoardingDistance = new System.Collections.Generic.Dictionary<int, float>();
        private readonly System.Collections.Generic.Dictionary<int, int> boardingProgressTime = new System.Collections.Generic.Dictionary<int, int>();
        private readonly System.Collections.Generic.HashSet<int> stalledBoarders = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// stationExit stays Vector3.Zero unless a station is resolved. A non-zero value is what
        /// enables the handoff and the hasStation branch in Process.
        /// </summary>
        private Vector3 stationExit = Vector3.Zero;

        /// <summary>
        /// Only stores its arguments; no game calls happen here. stateConfig may be null and is
        /// passed through to logging and the station and parking helpers. A non-null destination
        /// makes ResolveDestination skip FindStationDestination.
        /// </summary>
        public ArrestTransportState(Ped ped, int duration, Interaction transportInteraction, Config stateConfig = null, System.Nullable<GTA.Math.Vector3> destination = null)
            : base(ped, duration)
        {
            interaction = transportInteraction;
            config = stateConfig;
            forcedDestination = destination;
        }

        /// <summary>
        /// Marks the interaction as Departing so that OnExit can later tell whether anything else
        /// changed the arrest state. It then blocks events for the state's own ped and applies one
        /// native flag to that ped's handle.
        /// </summary>
        public override void OnEnter()
        {
            if (interaction != null)
                interaction.ArrestState = ArrestState.Departing;

            BlockPermanentEventsForState();

            GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-6950556924876694540L)), new GTA.Native.InputArgument[2]
            {
                (GTA.Native.InputArgument)base.Ped.Handle,
                (GTA.Native.InputArgument)true
            });
        }

        /// <summary>
        /// Ends the backup helper if one is running and tells ParkingSpotFinder to drop this
        /// vehicle. The null-conditional means a null vehicle is passed when there is no
        /// interaction.
        /// </summary>
        public override void OnExit()
        {
            if (backupState != null)
            {
                backupState.ExitState();
                backupState = null;
            }

            ParkingSpotFinder.ForgetVehicle(interaction?.TransportVehicle);

            // The arrest state is reset only while it still reads Departing, so a value set
            // elsewhere during the state is left untouched.
            if (interaction != null && interaction.ArrestState == ArrestState.Departing)
                interaction.ArrestState = ArrestState.None;
        }

        /// <summary>
        /// Called each tick. Every early return leaves the state in its current phase, to be
        /// retried on the next tick. The order is: validate roles, fix the driver, verify the drive
        /// task, finish boarding, run departure once, then handle arrival or monitored driving.
        /// </summary>
        public override void Process()
        {
            // The roles are read fresh each tick because other code can change the interaction.
            // Any of them may be null.
            GTA.Ped leader = interaction?.LeaderA;
            GTA.Ped driver = interaction?.TransportDriver;
            GTA.Ped passenger = interaction?.LeaderB;
            GTA.Vehicle vehicle = interaction?.TransportVehicle;

            // A missing or dead leader, a missing passenger, or a missing or undriveable vehicle
            // ends the state immediately. The passenger is only checked for existence, not for
            // being alive.
            if (leader == null || !leader.Exists() || leader.IsDead)
            {
                IsDone = true;
                return;
            }

            if (passenger == null || !passenger.Exists())
            {
                IsDone = true;
                return;
            }

            if (vehicle == null || !vehicle.Exists() || !vehicle.IsDriveable)
            {
                IsDone = true;
                return;
            }

            // The driver role follows whoever actually sits alive in the driver seat. If nobody
            // does, the leader becomes the driver, and the choice is written back to the
            // interaction.
            GTA.Ped seatedDriver = vehicle.GetPedOnSeat(VehicleSeat.Driver);

            if (seatedDriver != null && seatedDriver.Exists() && seatedDriver.IsAlive)
            {
                driver = seatedDriver;
                interaction.TransportDriver = seatedDriver;
            }
            else
            {
                driver = leader;
                interaction.TransportDriver = leader;
            }

            // This runs before the phase logic every tick but does nothing until a drive task has
            // been armed for verification.
            VerifyDriveTask(driver, vehicle);

            // Boarding is ordered: passenger aboard first, then a driver on the driver seat, then
            // the leader and allies, then nobody mid-entry. Only when every gate passes is
            // boardingComplete latched.
            if (!boardingComplete)
            {
                // The leader is handled on every boarding tick, even while the passenger is still
                // outside.
                HandleLeaderBoarding(leader, driver, vehicle);

                if (!passenger.IsInVehicle())
                {
                    Status = StringTable.GetString11877();

                    // The entry native is only sent when the passenger does not already answer the
                    // code-160 check, so an entry already under way is not re-sent every tick.
                    if (!GTA.Native.Function.Call<bool>(unchecked((GTA.Native.Hash)(-5731389963444272811L)), new GTA.Native.InputArgument[2] {
                        (GTA.Native.InputArgument)passenger.Handle,
                        (GTA.Native.InputArgument)160
                    }))
                    {
                        UnlockVehicle(vehicle);

                        // The left rear seat is preferred. Otherwise the right rear is requested
                        // without checking whether it is free.
                        VehicleSeat seat = (vehicle.IsSeatFree(VehicleSeat.LeftRear) ? VehicleSeat.LeftRear : VehicleSeat.RightRear);

                        // Every seat-entry native in this class uses the same argument layout:
                        // ped, vehicle, 20000, seat index, 1.0, 1, 0. Only the seat differs: a
                        // rear seat here, -1 for the driver and 0 for the leader.
                        GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-4463541488414843736L)), new GTA.Native.InputArgument[7] {
                            (GTA.Native.InputArgument)passenger.Handle,
                            (GTA.Native.InputArgument)vehicle.Handle,
                            (GTA.Native.InputArgument)20000,
                            (GTA.Native.InputArgument)(int)seat,
                            (GTA.Native.InputArgument)1.0f,
                            (GTA.Native.InputArgument)1,
                            (GTA.Native.InputArgument)0
                        });
                    }

                    return;
                }

                // The driver counts as seated only when they are in this exact vehicle and in the
                // driver seat.
                if (!(driver != null && driver.IsInVehicle() && driver.CurrentVehicle == vehicle &&
                    driver.SeatIndex == VehicleSeat.Driver))
                {
                    Status = StringTable.GetString11878();
                    // A driver who is inside the vehicle but on the wrong seat gets a native call
                    // with the driver and vehicle handles, at most once per 2000 ms. For example,
                    // if it fires at game time 10000, the next attempt comes no earlier than
                    // 12000. This path always returns, so it never also sends an entry task.
                    if (driver != null && driver.IsInVehicle(vehicle))
                    {
                        if (GTA.Game.GameTime >= nextShuffleTime)
                        {
                            nextShuffleTime = GTA.Game.GameTime + 2000;
                            Function.Call((Hash)8838316509574349803L, driver.Handle, vehicle.Handle);
                            DebugUtils.Log(config,
                                string.Format(StringTable.GetString11879(), (object)(driver.Handle),
                                    driver.SeatIndex));
                        }
                        Status = StringTable.GetString11880();
                        return;
                    }
                    // Here the driver is not inside this vehicle. The driver-seat entry is retried
                    // every 2500 ms, and only when the driver is not already answering the
                    // code-160 check. The -1 seat passed is the value VehicleSeat.Driver has.
                    bool driverSeated = driver != null && driver.IsInVehicle(vehicle) && driver.SeatIndex == VehicleSeat.Driver;
                    if (driver != null && !driverSeated && GTA.Game.GameTime >= nextDriverEnterTime && !Function.Call<bool>(unchecked((Hash)(-5731389963444272811L)), driver.Handle, 160))
                    {
                        nextDriverEnterTime = GTA.Game.GameTime + 2500;
                        UnlockVehicle(vehicle);
                        Function.Call(unchecked((Hash)(-4463541488414843736L)), driver.Handle, vehicle.Handle, 20000, -1, 1.0f, 1, 0);
                        DebugUtils.Log(config, string.Format(StringTable.GetString11881(), driver.Handle, vehicle.Handle));
                    }
                    return;
                }

                // This waits for the leader and any allies who are close by and still making
                // progress toward the vehicle.
                if (!IsBoardingFinished(vehicle))
                {
                    Status = StringTable.GetString11882();

                    return;
                }

                // Even with every seat filled, departure waits until no occupant answers the
                // code-160 check.
                if (IsAnyoneEntering(vehicle))
                {
                    Status = StringTable.GetString11883();

                    return;
                }

                boardingComplete = true;
            }

            // A missing interaction is treated as a law captor. The siren is switched off and
            // silenced on every tick after boarding for law captors.
            bool captorIsLaw = (interaction == null || interaction.CaptorIsLaw);

            if (captorIsLaw)
            {
                vehicle.IsSirenActive = false;
                vehicle.IsSirenSilent = true;
            }

            // The departure block runs exactly once. Its order matters: the destination must be
            // resolved before IssueDriveTask reads driveTarget, hasStationDestination and the
            // parking fields.
            if (!departureStarted)
            {
                if (captorIsLaw)
                    PedSpeech.PlaySpeech(leader, StringTable.GetString4614(), StringTable.GetString1102());

                // The vehicle is prepared and the driver's tasks are cleared before the
                // destination is chosen, so the drive native starts from an empty task list.
                PrepareVehicle(vehicle);
                driver.Task.ClearAll();
                driveTarget = ResolveDestination(passenger, vehicle);

                // This native flag on the vehicle is also re-applied on every stall retask in
                // MonitorDriving.
                GTA.Native.Function.Call((GTA.Native.Hash)8654578603176050421L, new GTA.Native.InputArgument[2] {
                    (GTA.Native.InputArgument)vehicle.Handle,
                    (GTA.Native.InputArgument)true
                });

                // Verification is armed right after issuing the task. VerifyDriveTask checks once,
                // 250 ms later.
                IssueDriveTask(driver, vehicle);

                driveVerifyPending = true;
                driveVerifyStartTime = GTA.Game.GameTime;
                driveRetried = false;
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.GetString11884(), (object)driver.Handle, (object)vehicle.Handle) + string.Format(StringTable.GetString11885(), (object)this.driveTarget.X, (object)this.driveTarget.Y, (object)this.driveTarget.Z) + string.Format(StringTable.GetString11886(), (object)vehicle.Position.DistanceTo(this.driveTarget)));

                // The following natives on the passenger handle use fixed arguments and are
                // applied only here, at departure. Retasks do not repeat them.
                GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-6955927877681029095L)), new GTA.Native.InputArgument[3] {
                    (GTA.Native.InputArgument)passenger.Handle,
                    (GTA.Native.InputArgument)3,
                    (GTA.Native.InputArgument)false
                });

                GTA.Native.Function.Call((GTA.Native.Hash)1807067481085428835L, new GTA.Native.InputArgument[3] {
                    (GTA.Native.InputArgument)passenger.Handle,
                    (GTA.Native.InputArgument)184,
                    (GTA.Native.InputArgument)true
                });
                GTA.Native.Function.Call((GTA.Native.Hash)1807067481085428835L, new GTA.Native.InputArgument[3] {
                    (GTA.Native.InputArgument)passenger.Handle,
                    (GTA.Native.InputArgument)429,
                    (GTA.Native.InputArgument)true
                });
                GTA.Native.Function.Call((GTA.Native.Hash)1807067481085428835L, new GTA.Native.InputArgument[3] {
                    (GTA.Native.InputArgument)passenger.Handle,
                    (GTA.Native.InputArgument)17,
                    (GTA.Native.InputArgument)true
                });

                GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-4510620466277374747L)), new GTA.Native.InputArgument[2] {
                    (GTA.Native.InputArgument)passenger.Handle,
                    (GTA.Native.InputArgument)false
                });
                // Events are blocked for the passenger and, when the driver is someone other than
                // the leader, for the driver as well.
                passenger.BlockPermanentEvents = true;

                if (driver != leader)
                    driver.BlockPermanentEvents = true;

                // departurePosition feeds the 60-unit leave test and the logs. Seeding
                // lastMovePosition and lastMoveTime here means stall detection measures from the
                // moment of departure, not from zero.
                departureStarted = true;
                departurePosition = vehicle.Position;
                lastMovePosition = vehicle.Position;
                lastMoveTime = GTA.Game.GameTime;
            }

            // This runs every tick. It switches to the parking task once the vehicle comes within
            // 80 units of a found spot.
            BeginParkingIfClose(driver, vehicle);

            float distanceToGoal;

            // With a parking spot, arrival means within 8 units of the spot. Without one, it means
            // within 35 units of driveTarget.
            if (hasParkingSpot)
            {
                distanceToGoal = vehicle.Position.DistanceTo(this.parkingPosition);
            }
            else
            {
                distanceToGoal = vehicle.Position.DistanceTo(this.driveTarget);
            }

            float arrivalRadius;

            if (hasParkingSpot)
            {
                arrivalRadius = 8f;
            }
            else
            {
                arrivalRadius = 35f;
            }

            bool approachReady;

            // When a spot exists, arrival only counts after the parking native has been issued.
            // Coasting close to the spot while still on the main drive task does not trigger it.
            if (!hasParkingSpot)
            {
                approachReady = true;
            }
            else
            {
                approachReady = parkingApproach;
            }

            // Only station destinations can enter retreat. The vehicle must also be slower than
            // 1.5. For example, a car parked 6 units from its spot at speed 1.0 with
            // parkingApproach set qualifies, while the same car at speed 2.0 waits.
            if (hasStationDestination && !IsRetreating && approachReady && distanceToGoal <= arrivalRadius && vehicle.Speed < 1.5f)
            {
                IsRetreating = true;

                Status = StringTable.GetString11887();

                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.GetString11888(), (object)vehicle.Handle) + string.Format(StringTable.GetString11889(), (object)distanceToGoal, (object)(hasParkingSpot ? StringTable.GetString11891() : StringTable.GetString11890())));
            }

            // After retreat starts, MonitorDriving no longer runs. This branch itself never sets
            // IsDone except through ProcessHandoff.
            if (IsRetreating)
            {
                // The handoff needs a non-player passenger and a known station exit. Otherwise
                // only leader-boarding upkeep continues.
                if (passenger != null && !passenger.IsPlayer && stationExit != Vector3.Zero)
                    ProcessHandoff(vehicle, driver, passenger);
                else
                    HandleLeaderBoarding(leader, driver, vehicle);

                return;
            }

            // Stall monitoring runs before leader boarding, so a retask decision is made before
            // the backup helper is advanced.
            MonitorDriving(vehicle, leader, driver, passenger);
            HandleLeaderBoarding(leader, driver, vehicle);

            // Any known station exit or forced destination keeps the state running until arrival.
            // This test differs from hasStationDestination, which ResolveDestination sets.
            bool hasStation =
                stationExit != Vector3.Zero ||
                forcedDestination != null;

            if (hasStation)
            {
                Ped player = Game.Player?.Character;

                // For a non-player passenger, the state gives up if the player is more than 220
                // units from the vehicle.
                if (passenger != null && !passenger.IsPlayer && player != null && player.Exists())
                {
                    if (player.Position.DistanceTo(vehicle.Position) > PlayerRange)
                    {
                        IsDone = true;

                        Status = StringTable.GetString11892();

                        DebugUtils.Log(
                            config,
                            string.Format(StringTable.GetString11893(), (object)vehicle.Handle) + string.Format(StringTable.GetString11894(), (object)(player.Position.DistanceTo(vehicle.Position)))
                        );

                        return;
                    }
                }

                Status = StringTable.GetString11895();
                return;
            }

            // Free drives end once the vehicle is more than 60 units from where it departed and
            // the leader is settled, or once 50 seconds have passed since StartTime. For example,
            // with StartTime 1000, game time 51001 gives an elapsed 50001 and ends the state.
            bool leftDeparture =
                departurePosition != Vector3.Zero &&
                vehicle.Position.DistanceTo(departurePosition) > 60f;

            // The leader counts as settled when they are the driver, sit in any vehicle, or the
            // backup helper has finished.
            bool leaderSettled =
                leader == driver ||
                leader.IsInVehicle() ||
                (backupState != null && backupState.IsDone);

            bool timedOut =
                (GTA.Game.GameTime - StartTime) > 50_000;

            if ((leftDeparture && leaderSettled) || timedOut)
            {
                IsDone = true;
                return;
            }

            Status = StringTable.GetString11896();
        }

        /// <summary>
        /// Runs over several ticks. The first call creates and enters the VehicleEntryState and
        /// returns, later calls process it until it reports done, and the last call exits it,
        /// deletes the passenger and ends this state.
        /// </summary>
        private void ProcessHandoff(GTA.Vehicle vehicle, GTA.Ped driver, GTA.Ped passenger)
        {
            if (handoffState == null)
            {
                // The handoff is driven by the current driver when alive, otherwise by this
                // state's own ped.
                GTA.Ped handoffPed = (driver != null && driver.Exists() && driver.IsAlive)
                    ? driver
                    : Ped;

                handoffState = new VehicleEntryState(
                    handoffPed,
                    HandoffTimeoutMs,
                    passenger,
                    vehicle,
                    stationExit,
                    stationHeading,
                    config
                );

                handoffState.OnEnter();

                Status = StringTable.GetString11897();
                return;
            }

            if (!handoffState.IsDone)
            {
                handoffState.Process();
                return;
            }

            // The nested state is exited before the passenger is deleted, whether the handoff
            // succeeded or timed out after 120000 ms.
            handoffState.ExitState();
            handoffState = null;

            if (passenger != null && passenger.Exists())
            {
                DebugUtils.Log(
                    config,
                    string.Format(StringTable.GetString11898(), (object)passenger.Handle, (object)stationExit)
                );

                // Persistence is cleared and the ped marked unneeded before Delete. Passengers
                // that no longer exist are skipped.
                passenger.IsPersistent = false;
                passenger.MarkAsNoLongerNeeded();
                passenger.Delete();
            }

            IsDone = true;
        }

        /// <summary>
        /// Returns true when departure may proceed. That holds for a missing vehicle, for a vehicle
        /// whose front passenger and both rear seats are all occupied, or when neither the leader
        /// nor any ally is still boarding. One still-boarding ped is enough to return false.
        /// </summary>
        private bool IsBoardingFinished(GTA.Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
                return true;

            if (!vehicle.IsSeatFree(VehicleSeat.Passenger) &&
                !vehicle.IsSeatFree(VehicleSeat.LeftRear) &&
                !vehicle.IsSeatFree(VehicleSeat.RightRear))
            {
                return true;
            }

            if (IsStillBoarding(vehicle, interaction?.LeaderA))
                return false;

            if (interaction?.AlliesA != null)
            {
                foreach (Ally ally in interaction.AlliesA)
                    if (IsStillBoarding(vehicle, ally?.Ped))
                        return false;
            }

            return true;
        }

        /// <summary>
        /// Decides whether departure should keep waiting for a ped. Dead or missing peds, peds in
        /// any vehicle, peds farther than 25 units away and peds already marked stalled all return
        /// false.
        /// </summary>
        private bool IsStillBoarding(GTA.Vehicle vehicle, GTA.Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
                return false;

            if (ped.IsInVehicle(vehicle))
                return false;

            if (ped.IsInVehicle())
                return false;

            if (ped.Position.DistanceTo(vehicle.Position) > BoardingRange)
                return false;

            if (stalledBoarders.Contains(ped.Handle))
                return false;

            // A ped answering the code-160 check is always waited for, without any progress
            // tracking.
            if (GTA.Native.Function.Call<bool>(unchecked((GTA.Native.Hash)(-5731389963444272811L)), new GTA.Native.InputArgument[2] {
                (GTA.Native.InputArgument)ped.Handle,
                (GTA.Native.InputArgument)160
            }))
            {
                return true;
            }

            int now = Game.GameTime;
            float dist = ped.Position.DistanceTo(vehicle.Position);

            // The first observation always records a best distance, because any finite distance is
            // below float.MaxValue minus 0.25. Later observations only count as progress when they
            // beat the best by more than 0.25.
            if (!bestBoardingDistance.TryGetValue(ped.Handle, out float best))
                best = float.MaxValue;

            // Worked example: a ped first seen 10 units away records best 10 at time 0. At 9.8
            // units that is no progress, since 9.8 is not below 9.75. At 9.7 units best becomes
            // 9.7 and the clock restarts.
            if (dist < (best - BoardingProgressEpsilon))
            {
                bestBoardingDistance[ped.Handle] = dist;
                boardingProgressTime[ped.Handle] = now;
                return true;
            }

            if (!boardingProgressTime.TryGetValue(ped.Handle, out int lastProgress))
                lastProgress = now;

            // After 8000 ms without such progress the ped is added to stalledBoarders for good and
            // no longer delays departure.
            if ((now - lastProgress) >= BoardingStallMs)
            {
                stalledBoarders.Add(ped.Handle);

                DebugUtils.Log(
                    config,
                    string.Format(StringTable.GetString11899(), (object)ped.Handle) +
                    string.Format(StringTable.GetString11900(), (object)BoardingStallMs, (object)dist)
                );

                return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps the leader moving toward the vehicle. Nothing happens when the leader is dead,
        /// missing or is the driver.
        /// </summary>
        private void HandleLeaderBoarding(GTA.Ped leader, GTA.Ped driver, GTA.Vehicle vehicle)
        {
            if (leader == null || !leader.Exists() || !leader.IsAlive)
                return;

            if (leader == driver)
                return;

            // A leader inside this vehicle ends any backup helper. If the leader still answers the
            // code-160 check, a state log entry is written.
            if (vehicle != null && vehicle.Exists() && leader.IsInVehicle(vehicle))
            {
                if (backupState != null)
                {
                    backupState.ExitState();
                    backupState = null;
                }

                if (GTA.Native.Function.Call<bool>(unchecked((GTA.Native.Hash)(-5731389963444272811L)), new GTA.Native.InputArgument[2] {
                    (GTA.Native.InputArgument)leader.Handle,
                    (GTA.Native.InputArgument)160
                }))
                {
                    DebugUtils.LogState(
                        config,
                        string.Format(StringTable.GetString11901(), (object)leader.Handle),
                        string.Format(StringTable.GetString11902(), (object)leader.Handle) + string.Format(StringTable.GetString11903(), (object)vehicle.Handle)
                    );
                }

                return;
            }

            // When the front passenger seat is free and the leader is on foot, seat 0 is requested
            // at most every 1500 ms. The entry is skipped while the leader already answers the
            // code-160 check.
            if (vehicle != null && vehicle.Exists() && vehicle.IsSeatFree(VehicleSeat.Passenger) && !leader.IsInVehicle())
            {
                if (GTA.Game.GameTime >= nextLeaderEnterTime &&
                    !GTA.Native.Function.Call<bool>(unchecked((GTA.Native.Hash)(-5731389963444272811L)), new GTA.Native.InputArgument[2] {
                        (GTA.Native.InputArgument)leader.Handle,
                        (GTA.Native.InputArgument)160
                    }))
                {
                    nextLeaderEnterTime = GTA.Game.GameTime + 1_500;

                    UnlockVehicle(vehicle);

                    Function.Call(
                        unchecked((Hash)(-4463541488414843736L)),
                        leader.Handle,
                        vehicle.Handle,
                        20000,
                        0,
                        1.0f,
                        1,
                        0
                    );

                    DebugUtils.Log(
                        config,
                        string.Format(StringTable.GetString11904(), leader.Handle, vehicle.Handle)
                    );
                }

                // This status is set on every tick of this branch, including ticks where the retry
                // timer blocks a new entry.
                Status = StringTable.GetString11905();
                return;
            }

            // With the front seat taken, or the leader in another vehicle, the leader falls back
            // to a BackupVehicleState limited to 60000 ms. A finished backup is kept instead of
            // being recreated, so Process can read its IsDone as leader settled.
            if (backupState == null)
            {
                DebugUtils.Log(
                    config,
                    string.Format(StringTable.GetString11906(), (object)leader.Handle)
                );

                backupState = new BackupVehicleState(
                    leader,
                    60_000,
                    null,
                    interaction,
                    config,
                    false
                );
                backupState.OnEnter();
            }
            else
            {
                if (!backupState.IsDone)
                    backupState.Process();
            }
        }

        /// <summary>
        /// Chooses driveTarget and, as side effects, sets hasStationDestination, the parking fields
        /// and possibly stationExit and stationHeading. The preference order is: a parking spot
        /// near the station exit, a parking spot near the station, a road node near the station,
        /// the raw station position, and for non-station drives a road node 2500 units ahead of the
        /// passenger.
        /// </summary>
        private Vector3 ResolveDestination(GTA.Ped passenger, GTA.Vehicle vehicle)
        {
            // FindStationDestination already fills stationExit and stationHeading when it finds a
            // station.
            System.Nullable<GTA.Math.Vector3> destination =
                forcedDestination != null
                    ? forcedDestination
                    : FindStationDestination(passenger);

            if (destination != null)
            {
                hasStationDestination = true;

                Vector3 stationPosition = destination.Value;
                Vector3 exitPosition = Vector3.Zero;

                // A forced destination is mapped to the nearest arrest station to take that
                // station's position, exit and heading. If none is found, the forced point serves
                // as the exit and stationExit stays zero, which rules out the handoff.
                if (forcedDestination != null)
                {
                    ArrestStation station =
                        ArrestStations.FindNearest(
                            destination.Value,
                            config
                        );

                    if (station != null)
                    {
                        stationPosition = station.GetPosition();
                        exitPosition = station.GetExitPosition();
                        stationExit = exitPosition;
                        stationHeading = station.GetHeading();
                    }
                    else
                    {
                        exitPosition = destination.Value;
                    }
                }
                else
                {
                    exitPosition = stationExit;
                }

                // A spot found within 25 units of the exit makes the drive head for the returned
                // approach point, not the spot itself. The spot is reached later by the parking
                // task.
                if (exitPosition != Vector3.Zero &&
                    ParkingSpotFinder.FindParkingSpotDetailed(
                        exitPosition,
                        ParkingSearchRadius,
                        vehicle,
                        config,
                        out Vector3 exitSpot,
                        out float exitSpotHeading,
                        out Vector3 exitApproach,
                        out string exitSource
                    ))
                {
                    hasParkingSpot = true;
                    parkingPosition = exitSpot;
                    parkingHeading = exitSpotHeading;
                    parkingSource = exitSource;

                    DebugUtils.Log(
                        config,
                        StringTable.GetString11907() + exitSource + StringTable.GetString11908() + string.Format(StringTable.GetString11909(), (object)exitApproach.X, (object)exitApproach.Y, (object)exitApproach.Z) +
                        string.Format(StringTable.GetString11910(), (object)parkingPosition.X, (object)parkingPosition.Y, (object)parkingPosition.Z) +
                        string.Format(StringTable.GetString11911(), (object)parkingHeading, (object)parkingPosition.DistanceTo(exitPosition)) +
                        string.Format(StringTable.GetString11912(), (object)parkingPosition.DistanceTo(stationPosition))
                    );

                    return exitApproach;
                }

                // This fallback searches around the station position itself, using the same
                // 25-unit radius.
                if (ParkingSpotFinder.FindParkingSpotDetailed(
                    stationPosition,
                    ParkingSearchRadius,
                    vehicle,
                    config,
                    out Vector3 stationSpot,
                    out float stationSpotHeading,
                    out Vector3 stationApproach,
                    out string stationSource))
                {
                    hasParkingSpot = true;
                    parkingPosition = stationSpot;
                    parkingHeading = stationSpotHeading;
                    parkingSource = stationSource;

                    DebugUtils.Log(
                        config,
                        StringTable.GetString11907() + stationSource + StringTable.GetString11913() + string.Format(StringTable.GetString11909(), (object)stationApproach.X, (object)stationApproach.Y, (object)stationApproach.Z) +
                        string.Format(StringTable.GetString11910(), (object)parkingPosition.X, (object)parkingPosition.Y, (object)parkingPosition.Z) +
                        string.Format(StringTable.GetString11914(), (object)parkingHeading, (object)parkingPosition.DistanceTo(stationPosition))
                    );

                    return stationApproach;
                }

                // When no parking spot exists, a nearby road node is preferred over the raw
                // station position.
                if (RoadPositioning.TryFindNearbyRoadNode(stationPosition, out Vector3 roadNode, 4.5f, 0f))
                {
                    DebugUtils.Log(
                        config,
                        string.Format(StringTable.GetString11915(), (object)stationPosition.X, (object)stationPosition.Y) + string.Format(StringTable.GetString11916(), (object)roadNode.X, (object)roadNode.Y, (object)roadNode.DistanceTo(stationPosition))
                    );

                    return roadNode;
                }

                DebugUtils.Log(
                    config,
                    string.Format(StringTable.GetString11917(), (object)stationPosition.X, (object)stationPosition.Y)
                );

                return stationPosition;
            }

            // Non-station drives aim at a point 2500 units straight ahead of the passenger and ask
            // a native for a nearby node and heading through output arguments.
            Vector3 farPoint = passenger.Position + passenger.ForwardVector * 2500f;

            OutputArgument nodePosition = new OutputArgument();
            OutputArgument nodeHeading = new OutputArgument();

            if (Function.Call<bool>(unchecked((Hash)(-70052395799280720L)), farPoint.X, farPoint.Y, farPoint.Z, nodePosition, nodeHeading, 1, 3.0f, 0))
            {
                Vector3 node = nodePosition.GetResult<Vector3>();

                // The node is accepted only when it is non-zero, has no NaN component and lies
                // within 20000 on each axis. Otherwise the far point itself becomes the target.
                if (node != Vector3.Zero &&
                    !float.IsNaN(node.X) &&
                    !float.IsNaN(node.Y) &&
                    !float.IsNaN(node.Z) &&
                    Math.Abs(node.X) < 20000f &&
                    Math.Abs(node.Y) < 20000f &&
                    Math.Abs(node.Z) < 20000f)
                {
                    return node;
                }
            }

            global::InteractV.Helpers.DebugUtils.Log(
                config,
                StringTable.GetString11918()
            );

            return farPoint;
        }

        /// <summary>
        /// Returns a station position only for a law captor, a non-player passenger, an existing
        /// player within 220 units of the passenger, and a station found near the passenger. Any
        /// failed condition returns null, which sends ResolveDestination down its non-station path.
        /// </summary>
        private System.Nullable<GTA.Math.Vector3> FindStationDestination(GTA.Ped passenger)
        {
            if (interaction == null || !interaction.CaptorIsLaw)
                return null;

            if (passenger == null || !passenger.Exists() || passenger.IsPlayer)
                return null;

            Ped player = Game.Player?.Character;

            if (player == null || !player.Exists())
                return null;

            if (player.Position.DistanceTo(passenger.Position) > PlayerRange)
                return null;

            ArrestStation station = ArrestStations.FindNearest(passenger.Position, config);

            if (station == null)
                return null;

            // Setting the exit and heading here is what later enables the handoff and the
            // hasStation branch.
            stationExit = station.GetExitPosition();

            stationHeading = station.GetHeading();

            return station.GetPosition();
        }

        /// <summary>
        /// Called every tick. It makes the switch to the parking task once, when a seated driver
        /// comes within 80 units of the spot.
        /// </summary>
        private void BeginParkingIfClose(GTA.Ped driver, GTA.Vehicle vehicle)
        {
            // After parkingApproach is set, this returns early. If IssueDriveTask takes its
            // road-recovery branch instead, parkingApproach stays false and the check repeats on
            // the next tick.
            if (!hasParkingSpot || this.parkingApproach) return;

            if (driver == null || !driver.Exists() || driver.IsDead) return;
            if (!driver.IsInVehicle(vehicle) || driver.SeatIndex != VehicleSeat.Driver) return;

            if (vehicle.Position.DistanceTo(this.parkingPosition) > ParkingApproachRange)
                return;

            driver.Task.ClearAll();

            IssueDriveTask(driver, vehicle);
        }

        /// <summary>
        /// Throttled to once every 1200 ms after departure. It re-adopts the seated driver, sends a
        /// driver on foot back to the driver seat, logs a stuck snapshot, confirms that the drive
        /// started, and retasks when the vehicle has not moved for 3500 ms.
        /// </summary>
        private void MonitorDriving(GTA.Vehicle vehicle, GTA.Ped leader, GTA.Ped driver, GTA.Ped passenger)
        {
            if (!departureStarted)
                return;

            if (vehicle == null || !vehicle.Exists() || !vehicle.IsDriveable)
                return;

            if (GTA.Game.GameTime < nextDriverCheckTime)
                return;

            nextDriverCheckTime = GTA.Game.GameTime + 1_200;

            GTA.Ped seatedDriver = vehicle.GetPedOnSeat(VehicleSeat.Driver);

            if (seatedDriver != null &&
                seatedDriver.Exists() &&
                seatedDriver.IsAlive)
            {
                interaction.TransportDriver = seatedDriver;
                driver = seatedDriver;

                // The event block and native flag are applied to a newly seated non-player driver
                // only once, since the BlockPermanentEvents check prevents repeats.
                if (seatedDriver.Exists() &&
                    !seatedDriver.IsPlayer &&
                    !seatedDriver.BlockPermanentEvents)
                {
                    seatedDriver.BlockPermanentEvents = true;

                    GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-6950556924876694540L)), new GTA.Native.InputArgument[2]
                    {
                        (GTA.Native.InputArgument)seatedDriver.Handle,
                        (GTA.Native.InputArgument)true
                    });
                }
            }
            else
            {
                // A driver on foot and not already answering the code-160 check is sent to the
                // driver seat. The early return skips stall detection for this pass.
                if (driver != null &&
                    driver.Exists() &&
                    driver.IsAlive &&
                    !driver.IsInVehicle() &&
                    !GTA.Native.Function.Call<bool>(unchecked((GTA.Native.Hash)(-5731389963444272811L)), new GTA.Native.InputArgument[2] {
                        (GTA.Native.InputArgument)driver.Handle,
                        (GTA.Native.InputArgument)(160)
                    }))
                {
                    driver.BlockPermanentEvents = true;

                    GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-6950556924876694540L)), new GTA.Native.InputArgument[2]
                    {
                        (GTA.Native.InputArgument)driver.Handle,
                        (GTA.Native.InputArgument)true
                    });

                    driver.Task.EnterVehicle(
                        vehicle,
                        VehicleSeat.Driver,
                        -1,
                        1.0f,
                        EnterVehicleFlags.None
                    );

                    DebugUtils.Log(
                        config,
                        string.Format(StringTable.GetString11919(), (object)driver.Handle, (object)vehicle.Handle)
                    );

                    Status = StringTable.GetString11920();
                    return;
                }
            }

            // The stuck snapshot is logged on every monitoring pass, not only when stalled.
            LogStuckState(vehicle, driver, passenger);
            CheckDriveStarted(vehicle, driver);

            // Movement of more than 0.7 units since the last reference point resets the stall
            // clock, re-enables road recovery and clears the parking attempt count.
            if (vehicle.Position.DistanceTo(this.lastMovePosition) > 0.70000f)
            {
                this.lastMovePosition = vehicle.Position;

                this.lastMoveTime = GTA.Game.GameTime;
                this.roadRecoveryUsed = false;
                this.parkAttempts = 0;
            }

            // For example, with the last movement at game time 20000, the vehicle counts as
            // stalled from 23501. A retask there pushes nextRetaskTime to 28501 and resets
            // lastMoveTime, so the next stall needs another 3500 ms.
            bool stalled =
                (GTA.Game.GameTime - lastMoveTime) > 3_500;

            // A retask needs a live driver sitting in this vehicle's driver seat. A driver
            // elsewhere is handled by the on-foot branch above.
            bool shouldRetask =
                driver != null &&
                driver.Exists() &&
                driver.IsAlive &&
                driver.IsInVehicle() &&
                driver.CurrentVehicle == vehicle &&
                driver.SeatIndex == VehicleSeat.Driver &&
                stalled &&
                GTA.Game.GameTime >= nextRetaskTime;

            if (!shouldRetask)
                return;

            nextRetaskTime = GTA.Game.GameTime + 5000;

            // Only the first retask of the state produces the detailed dump.
            LogStuckDiagnostics(vehicle, driver, passenger);
            PrepareVehicle(vehicle);

            GTA.Native.Function.Call((GTA.Native.Hash)8654578603176050421L, new GTA.Native.InputArgument[2] {
                (GTA.Native.InputArgument)vehicle.Handle,
                (GTA.Native.InputArgument)true
            });

            driver.Task.ClearAll();

            // Each stall during a parking approach counts as an attempt. On the third, the spot is
            // abandoned: hasParkingSpot and parkingApproach are cleared, and the following
            // IssueDriveTask drives to driveTarget, which arrival then measures with the 35-unit
            // radius.
            if (hasParkingSpot && this.parkingApproach)
            {
                this.parkAttempts += 1;
                if (this.parkAttempts >= MaxParkAttempts)
                {
                    this.hasParkingSpot = false;
                    this.parkingApproach = false;
                    this.parkAttempts = 0;

                    DebugUtils.Log(config, StringTable.GetString11921());
                    Status = StringTable.GetString11922();
                }
            }

            // This uses the same three-branch IssueDriveTask and arms verification again, exactly
            // as the departure block does.
            IssueDriveTask(driver, vehicle);

            driveVerifyPending = true;
            driveVerifyStartTime = GTA.Game.GameTime;
            driveRetried = false;

            DebugUtils.Log(
                config,
                string.Format(StringTable.GetString11923(), (object)(driver.Handle), (object)(vehicle.Handle)) + string.Format(StringTable.GetString11924(), (object)(vehicle.Position.DistanceTo(this.driveTarget)))
            );

            // Resetting the move time gives the new task a full 3500 ms before another stall can
            // be declared.
            lastMoveTime = GTA.Game.GameTime;

            Status = StringTable.GetString11925();
        }

        /// <summary>
        /// A single delayed check, armed by departure or a retask, run 250 ms after arming. If the
        /// driver answers the native check with code 246, nothing more happens. Otherwise the drive
        /// task is cleared and issued once more, or, if driveRetried was already set, a drive to
        /// the nearest road is attempted.
        /// </summary>
        private void VerifyDriveTask(GTA.Ped driver, GTA.Vehicle vehicle)
        {
            if (!driveVerifyPending)
                return;

            if (driver == null ||
                !driver.Exists() ||
                vehicle == null ||
                !vehicle.Exists())
                return;

            // Returning without clearing driveVerifyPending keeps the check armed until 250 ms
            // have passed.
            if ((GTA.Game.GameTime - driveVerifyStartTime) < 250)
                return;

            // The flag is cleared before the outcome is known, so each arming yields exactly one
            // evaluation.
            driveVerifyPending = false;

            if (GTA.Native.Function.Call<bool>(unchecked((GTA.Native.Hash)(-5731389963444272811L)), new GTA.Native.InputArgument[2] {
                (GTA.Native.InputArgument)driver.Handle,
                (GTA.Native.InputArgument)246
            }))
            {
                DebugUtils.Log(
                    config,
                    string.Format(StringTable.GetString11926(), (object)driver.Handle)
                );

                return;
            }

            if (driveRetried)
            {
                DebugUtils.Log(
                    config,
                    string.Format(StringTable.GetString11927(), (object)driver.Handle) +
                    StringTable.GetString11928()
                );

                DriveToNearestRoad(driver, vehicle);
                return;
            }

            driveRetried = true;

            DebugUtils.Log(
                config,
                string.Format(StringTable.GetString11929(), (object)driver.Handle)
            );

            // The reissue goes through IssueDriveTask and does not re-arm verification.
            driver.Task.ClearAll();
            IssueDriveTask(driver, vehicle);
        }

        /// <summary>
        /// Sends the driver to a road node near the vehicle. It does nothing when no node is found
        /// or the node is less than 5 units away.
        /// </summary>
        private void DriveToNearestRoad(GTA.Ped driver, GTA.Vehicle vehicle)
        {
            if (!RoadPositioning.TryFindNearbyRoadNode(vehicle.Position, out Vector3 roadNode, 4.5f, 0f))
                return;

            float roadDistance =
                roadNode.DistanceTo(vehicle.Position);

            if (roadDistance < 5f)
                return;

            // This native uses the same layout as the recovery branch of IssueDriveTask, but with
            // 10.0 where that branch passes 8.0. The 572 is the value RoadDrivingStyle holds.
            GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-2115941754365708377L)), new GTA.Native.InputArgument[11] {
                (GTA.Native.InputArgument)driver.Handle,
                (GTA.Native.InputArgument)vehicle.Handle,
                (GTA.Native.InputArgument)roadNode.X,
                (GTA.Native.InputArgument)roadNode.Y,
                (GTA.Native.InputArgument)roadNode.Z,
                (GTA.Native.InputArgument)10.0f,
                (GTA.Native.InputArgument)0,
                (GTA.Native.InputArgument)vehicle.Model.Hash,
                (GTA.Native.InputArgument)572,
                (GTA.Native.InputArgument)4.0f,
                (GTA.Native.InputArgument)1
            });

            DebugUtils.Log(
                config,
                StringTable.GetString11930() + string.Format(StringTable.GetString11931(), (object)roadNode.X, roadNode.Y, roadNode.Z, roadDistance)
            );
        }

        /// <summary>
        /// Issues one of three mutually exclusive tasks: road recovery, parking, or the main drive
        /// to driveTarget. Only the main branch sets driveTaskIssued and records the start position
        /// and distance that CheckDriveStarted and the logs rely on.
        /// </summary>
        private void IssueDriveTask(GTA.Ped driver, GTA.Vehicle vehicle)
        {
            RoadPositioning.ApplyPedStability(driver);

            // The node lookup runs on every call. Its distance decides recovery and is also
            // written to the main-branch log.
            bool foundNode =
                RoadPositioning.TryFindNearbyRoadNode(
                    vehicle.Position,
                    out Vector3 roadNode,
                    4.5f,
                    0f
                );

            float nodeDistance =
                foundNode
                    ? roadNode.DistanceTo(vehicle.Position)
                    : float.MaxValue;

            bool onRoad = GTA.Native.Function.Call<bool>(
                (GTA.Native.Hash)1322919935073282825L,
                vehicle.Position.X,
                vehicle.Position.Y,
                vehicle.Position.Z,
                vehicle.Handle
            );

            // This is true when a previous main task never moved the vehicle 3 units. In that case
            // recovery is allowed even when the node is closer than 15.
            bool awaitingStart =
                driveTaskIssued
                    && !driveStartConfirmed;

            // Recovery runs when the native check returns false for the vehicle's position, a node
            // exists, and either the node is more than 15 units away or the start is unconfirmed,
            // with recovery still unused since the last movement. For example, a vehicle 20 units
            // from its node triggers recovery, while one 10 units away triggers it only while
            // awaitingStart is true.
            if (!onRoad && foundNode
                && (nodeDistance > 15.0f || awaitingStart)
                && !roadRecoveryUsed)
            {
                // Clearing driveTaskIssued stops CheckDriveStarted from confirming the recovery
                // drive as if it were the main task.
                driveTaskIssued = false;
                roadRecoveryUsed = true;

                GTA.Native.Function.Call(
                    unchecked((Hash)(-2115941754365708377L)),
                    driver.Handle,
                    vehicle.Handle,
                    roadNode.X,
                    roadNode.Y,
                    roadNode.Z,
                    8.0f,
                    0,
                    vehicle.Model.Hash,
                    RoadDrivingStyle,
                    4.0f,
                    1
                );

                DebugUtils.Log(
                    config,
                    string.Format(StringTable.GetString11932(), nodeDistance) + string.Format(StringTable.GetString11933(), roadNode.X, roadNode.Y, roadNode.Z) + StringTable.GetString11934()
                );

                Status = StringTable.GetString11935();
                return;
            }
            if (hasParkingSpot)
            {
                // Within 80 units of the spot, the parking native is sent with the spot position
                // and heading. Setting parkingApproach makes the 8-unit arrival test active.
                if (vehicle.Position.DistanceTo(this.parkingPosition) <= 80f)
                {
                    this.driveTaskIssued = false;
                    this.parkingApproach = true;

                    GTA.Native.Function.Call((GTA.Native.Hash)1098373536217184078L, new GTA.Native.InputArgument[9] {
                        (GTA.Native.InputArgument)driver.Handle,
                        (GTA.Native.InputArgument)vehicle.Handle,
                        (GTA.Native.InputArgument)this.parkingPosition.X,
                        (GTA.Native.InputArgument)this.parkingPosition.Y,
                        (GTA.Native.InputArgument)this.parkingPosition.Z,
                        (GTA.Native.InputArgument)this.parkingHeading,
                        (GTA.Native.InputArgument)1,
                        (GTA.Native.InputArgument)20f,
                        (GTA.Native.InputArgument)true
                    });

                    DebugUtils.Log(
                        config,
                        string.Format(StringTable.GetString11936(), driver.Handle) + string.Format(StringTable.GetString10646(), vehicle.Handle, this.parkingPosition.X, this.parkingPosition.Y, this.parkingPosition.Z) + string.Format(StringTable.GetString10647(), this.parkingHeading, 20f) + string.Format(StringTable.GetString10648(), this.parkingSource, vehicle.Position.DistanceTo(this.parkingPosition))
                    );

                    Status = StringTable.GetString11937();
                    return;
                }
            }

            // Station trips use a stop range of 8, free drives 60.
            float stopRange =
                this.hasStationDestination
                    ? 8f
                    : 60f;

            // The start position and distance are captured at the moment of issue, so
            // CheckDriveStarted measures movement from here.
            driveTaskIssued = true;
            driveStartConfirmed = false;
            driveStartPosition = vehicle.Position;
            driveStartDistance = vehicle.Position.DistanceTo(driveTarget);

            GTA.Native.Function.Call((GTA.Native.Hash)1552531582173918732L, new GTA.Native.InputArgument[8] {
                (GTA.Native.InputArgument)driver.Handle,
                (GTA.Native.InputArgument)vehicle.Handle,
                (GTA.Native.InputArgument)driveTarget.X,
                (GTA.Native.InputArgument)driveTarget.Y,
                (GTA.Native.InputArgument)driveTarget.Z,
                (GTA.Native.InputArgument)20f,
                (GTA.Native.InputArgument)DrivingStyle,
                (GTA.Native.InputArgument)stopRange
            });

            DebugUtils.Log(
                config,
                StringTable.GetString11938() + string.Format(StringTable.GetString11939(), (object)(driver.Handle), (object)(vehicle.Handle)) + string.Format(StringTable.GetString11940(), (object)driveTarget.X, (object)driveTarget.Y, (object)driveTarget.Z) + string.Format(StringTable.GetString11941(), (object)20f, (object)DrivingStyle, (object)stopRange) + string.Format(StringTable.GetString11942(), (object)driveStartDistance) + StringTable.GetString11943() + (foundNode ? roadNode.DistanceTo(vehicle.Position).ToString(StringTable.GetString10541()) : StringTable.TextSlot104()) + StringTable.GetString4992()
            );
        }

        /// <summary>
        /// Confirms the main drive task once the vehicle has moved at least 3 units from where it
        /// was issued. It logs the moved distance, the progress made toward the target and the
        /// remaining distance. For example, a start distance of 400 with 397 remaining logs
        /// progress 3.
        /// </summary>
        private void CheckDriveStarted(GTA.Vehicle vehicle, GTA.Ped driver)
        {
            // It does nothing after confirmation or when the last task came from a recovery or
            // parking branch.
            if (!driveTaskIssued || driveStartConfirmed)
                return;

            if (vehicle == null ||
                !vehicle.Exists() ||
                driver == null ||
                !driver.Exists())
                return;

            float moved =
                vehicle.Position.DistanceTo(driveStartPosition);

            if (moved < 3f)
                return;

            float remaining =
                vehicle.Position.DistanceTo(driveTarget);

            driveStartConfirmed = true;

            DebugUtils.Log(
                config,
                StringTable.GetString11944() + string.Format(StringTable.GetString11945(), (object)driver.Handle, (object)vehicle.Handle, (object)moved) + string.Format(StringTable.GetString11946(), (object)(driveStartDistance - remaining)) + string.Format(StringTable.GetString11947(), (object)remaining, (object)vehicle.Speed)
            );
        }

        /// <summary>
        /// Builds a one-line snapshot of the vehicle, driver and passenger and writes it through
        /// LogState. MonitorDriving calls it on each 1200 ms pass.
        /// </summary>
        private void LogStuckState(GTA.Vehicle vehicle, GTA.Ped driver, GTA.Ped passenger)
        {
            if (vehicle == null || !vehicle.Exists())
                return;

            float speed =
                vehicle.Speed;

            string speedBand;

            // Speed bands: below 0.3, below 1.5, below 6, and 6 or more. For example, speed 4.2
            // falls in the third band.
            if (speed < 0.3f)
                speedBand = StringTable.GetString1020();
            else if (speed < 1.5f)
                speedBand = StringTable.GetString11950();
            else if (speed < 6f)
                speedBand = StringTable.GetString11949();
            else
                speedBand = StringTable.GetString11948();

            bool driverSeated =
                driver != null &&
                driver.Exists() &&
                driver.IsInVehicle() &&
                driver.CurrentVehicle == vehicle &&
                driver.SeatIndex == VehicleSeat.Driver;

            // A probe point 4.5 units ahead of the vehicle looks for blockers: peds on foot within
            // 3 units and other vehicles within 3.5. A ped found there is reported ahead of a
            // vehicle.
            Vector3 probePoint = vehicle.Position + vehicle.ForwardVector * 4.5f;

            Ped blockingPed = World.GetNearbyPeds(probePoint, 3f).FirstOrDefault(p => p != null && p.Exists() && p.IsAlive && !p.IsInVehicle());
            Vehicle blockingVehicle = World.GetNearbyVehicles(probePoint, 3.5f).FirstOrDefault(v => v != null && v.Exists() && v.Handle != vehicle.Handle);

            string blocker =
                blockingPed != null ? string.Format(StringTable.GetString11952(), (object)blockingPed.Handle) :
                blockingVehicle != null ? string.Format(StringTable.GetString11951(), (object)blockingVehicle.Handle) :
                StringTable.TextSlot104();

            bool vehicleFrozen = vehicle.IsPositionFrozen;
            bool passengerFrozen = passenger != null && passenger.Exists() && passenger.IsPositionFrozen;

            // The native integer result for the passenger is shown as one label when it is 0,
            // another when it equals the vehicle handle, and otherwise as the raw number.
            int passengerAttachedTo =
                passenger != null && passenger.Exists()
                    ? Function.Call<int>((Hash)5242962755833553187L, passenger.Handle)
                    : 0;

            string passengerAttachment =
                passengerAttachedTo == 0 ? StringTable.TextSlot104() :
                passengerAttachedTo == vehicle.Handle ? StringTable.GetString11953() :
                passengerAttachedTo.ToString();

            bool passengerInside =
                passenger != null && passenger.Exists() && passenger.IsInVehicle(vehicle);

            bool engineRunning = vehicle.IsEngineRunning;
            bool notDriveable = !vehicle.IsDriveable;

            bool stopped =
                Function.Call<bool>(
                    unchecked((Hash)(-5691198510356823326L)),
                    vehicle.Handle
                );

            float heading = vehicle.Heading;

            float distanceToTarget =
                vehicle.Position.DistanceTo(driveTarget);

            float distanceFromDeparture =
                vehicle.Position.DistanceTo(departurePosition);

            // The driver is sampled with the native check for codes 160, 246 and 50. A missing
            // driver reports false for all three.
            bool entering =
                driver != null &&
                driver.Exists() &&
                Function.Call<bool>(
                    unchecked((Hash)(-5731389963444272811L)),
                    driver.Handle,
                    160
                );

            bool driving =
                driver != null &&
                driver.Exists() &&
                Function.Call<bool>(
                    unchecked((Hash)(-5731389963444272811L)),
                    driver.Handle,
                    246
                );

            bool task50 =
                driver != null &&
                driver.Exists() &&
                Function.Call<bool>(
                    unchecked((Hash)(-5731389963444272811L)),
                    driver.Handle,
                    50
                );

            // Lists up to three other vehicles within 6 units of a point 8 ahead, skipping any
            // within 1 unit of the vehicle itself.
            var vehiclesAhead = World.GetNearbyVehicles(
                vehicle.Position + vehicle.ForwardVector * 8f,
                6f
            ).Where(v => v != null && v.Exists() && v.Handle != vehicle.Handle && v.Position.DistanceTo(vehicle.Position) > 1f).Take(3).ToArray();

            string aheadText =
                vehiclesAhead.Length == 0
                    ? StringTable.TextSlot104()
                    : string.Join(StringTable.TextSlot153(), vehiclesAhead.Select(v => string.Format(StringTable.GetText5(), (object)v.Handle, (object)v.Position.DistanceTo(vehicle.Position))).ToArray());

            DebugUtils.LogState(
                config,
                StringTable.GetString11954(),
                string.Format(StringTable.GetString11955(), vehicle.Handle, speedBand, speed, driverSeated) +
                string.Format(StringTable.GetString11956(), engineRunning, notDriveable, stopped) +
                string.Format(StringTable.GetString11957(), HasOpenDoor(vehicle), blocker, aheadText) +
                string.Format(StringTable.GetString11958(), (object)(driveTarget != Vector3.Zero), (object)heading) +
                string.Format(StringTable.GetString11959(), (object)vehicleFrozen, (object)passengerInside) +
                string.Format(StringTable.GetString11960(), (object)passengerFrozen, (object)passengerAttachment) +
                string.Format(StringTable.GetString11961(), (object)distanceToTarget, (object)distanceFromDeparture) +
                string.Format(StringTable.GetString11962(), (object)entering, (object)driving, (object)task50)
            );
        }

        /// <summary>
        /// Writes one detailed dump per state instance, on the first stall retask. Later calls
        /// return immediately because of diagnosticsLogged.
        /// </summary>
        private void LogStuckDiagnostics(GTA.Vehicle vehicle, GTA.Ped driver, GTA.Ped passenger)
        {
            if (diagnosticsLogged)
                return;

            if (vehicle == null || !vehicle.Exists())
                return;

            diagnosticsLogged = true;

            Vector3 vehiclePosition =
                vehicle.Position;

            // The vehicle's native Vector3 result, the on-road native at both the vehicle and
            // driveTarget, and the door natives for indices 2 and 3 are all sampled for the log
            // only.
            Vector3 velocity =
                Function.Call<Vector3>(
                    unchecked((Hash)(-7310063430528173299L)),
                    vehicle.Handle,
                    true
                );

            bool onRoad =
                Function.Call<bool>(
                    (Hash)1322919935073282825L,
                    vehiclePosition.X,
                    vehiclePosition.Y,
                    vehiclePosition.Z,
                    vehicle.Handle
                );

            bool rearLeftDoor =
                Function.Call<bool>(
                    (Hash)7465809137861765236L,
                    vehicle.Handle,
                    2,
                    200
                );

            bool rearRightDoor =
                Function.Call<bool>(
                    (Hash)7465809137861765236L,
                    vehicle.Handle,
                    3,
                    200
                );

            string roadNodeText =
                RoadPositioning.TryFindNearbyRoadNode(
                    vehiclePosition,
                    out Vector3 roadNode,
                    4.5f,
                    0f
                )
                    ? string.Format(StringTable.GetString11931(), roadNode.X, roadNode.Y, roadNode.Z, roadNode.DistanceTo(vehiclePosition))
                    : StringTable.GetString11963();

            bool targetOnRoad =
                Function.Call<bool>(
                    (Hash)1322919935073282825L,
                    driveTarget.X,
                    driveTarget.Y,
                    driveTarget.Z,
                    vehicle.Handle
                );

            int attachedTo =
                Function.Call<int>(
                    (Hash)5242962755833553187L,
                    vehicle.Handle
                );

            string activeTasks =
                StringTable.TextSlot104();

            if (driver != null && driver.Exists())
            {
                System.Collections.Generic.List<int> tasks =
                    new System.Collections.Generic.List<int>();

                // Queries codes 0 through 450 inclusive on the driver, which is 451 native calls,
                // and collects every code that answers true.
                for (
                    int task = 0;
                    task <= 450;
                    task++
                )
                {
                    if (Function.Call<bool>(
                        unchecked((Hash)(-5731389963444272811L)),
                        driver.Handle,
                        task
                    ))
                    {
                        tasks.Add(task);
                    }
                }

                if (tasks.Count > 0)
                {
                    activeTasks = string.Join(StringTable.TextSlot153(), tasks.Select(t => t.ToString()).ToArray());
                }
            }

            string occupants = string.Join(
                StringTable.GetString2083(),
                vehicle.Occupants
                    .Where(p => p != null && p.Exists())
                    .Select(p =>
                        string.Format(StringTable.GetText1(), (object)p.Handle, (object)p.SeatIndex, (object)(p.IsPlayer ? StringTable.GetText2() : StringTable.GetString864())) +
                        string.Format(StringTable.GetText3(), (object)p.IsPositionFrozen) +
                        string.Format(StringTable.GetText4(), (object)Function.Call<int>((Hash)5242962755833553187L, p.Handle)))
                    .ToArray());

            // A zero handle never matches below, because results of 0 are excluded before the
            // handle comparison.
            int captorHandle =
                passenger != null && passenger.Exists()
                    ? passenger.Handle
                    : 0;

            // Lists peds within 12 units whose native integer result equals the vehicle's handle
            // or the passenger's handle.
            string nearbyPeds =
                string.Join(
                    StringTable.TextSlot153(),
                    World.GetNearbyPeds(
                        vehiclePosition,
                        12f
                    )
                    .Where(p => p != null && p.Exists())
                    .Where(p =>
                    {
                        int pedAttachedTo = Function.Call<int>((Hash)5242962755833553187L, p.Handle);
                        return pedAttachedTo != 0 && (pedAttachedTo == vehicle.Handle || pedAttachedTo == captorHandle);
                    })
                    .Select(p => p.Handle.ToString())
                    .ToArray()
                );

            if (string.IsNullOrEmpty(nearbyPeds))
                nearbyPeds = StringTable.TextSlot104();

            // Lists up to six other vehicles within 10 units, each with its relative position from
            // DescribeRelativePosition and its distance.
            string nearbyVehicles =
                string.Join(
                    StringTable.TextSlot51(),
                    World.GetNearbyVehicles(
                        vehiclePosition,
                        10f
                    )
                    .Where(v => v != null && v.Exists() && v.Handle != vehicle.Handle)
                    .Select(v => string.Format(StringTable.GetText6(), (object)v.Handle, (object)DescribeRelativePosition(vehicle, v.Position), (object)v.Position.DistanceTo(vehiclePosition)))
                    .Take(6)
                    .ToArray()
                );

            if (string.IsNullOrEmpty(nearbyVehicles))
                nearbyVehicles = StringTable.GetString7652();

            // Both movement figures are zero unless the last task came from the main drive branch.
            float movedSinceTask =
                driveTaskIssued
                    ? vehiclePosition.DistanceTo(driveStartPosition)
                    : 0f;

            float progress =
                driveTaskIssued
                    ? driveStartDistance - vehiclePosition.DistanceTo(driveTarget)
                    : 0f;

            DebugUtils.Log(
                config,
                string.Format(StringTable.GetString11964(), vehicle.Handle, vehiclePosition.X, vehiclePosition.Y, vehiclePosition.Z)
                + string.Format(StringTable.GetString11965(), vehicle.CurrentRPM, velocity.X, velocity.Y, velocity.Z)
                + string.Format(StringTable.GetString11966(), onRoad, roadNodeText, targetOnRoad)
                + string.Format(StringTable.GetString11967(), rearLeftDoor, rearRightDoor, attachedTo)
                + string.Format(StringTable.GetString11968(), driveTaskIssued, driveStartConfirmed)
                + string.Format(StringTable.GetString11969(), movedSinceTask, progress)
                + StringTable.GetString11970()
                + activeTasks
                + StringTable.GetString11971()
                + occupants
                + StringTable.GetString11972()
                + nearbyPeds
                + StringTable.GetString11973()
                + nearbyVehicles
                + StringTable.GetString739()
            );
        }
    }
}
