/*
 * Moves a restrained ped into a rear seat of a transport vehicle. OnEnter checks the given vehicle
 * or finds one, then loads the restraint animation, strips weapons, sets ped flags and picks a
 * seat. On each tick, Process rechecks the vehicle, gets the transport driver out to guard the
 * ped, and pauses nearby moving traffic. It then waits for the vehicle to stop, optionally
 * positions the vehicle at a boarding node, and issues one enter-vehicle task per attempt.
 * Progress is tracked through closestDistance and lastProgressTime. Stalls longer than
 * StuckTimeout go to HandleStuckState, and the third stall calls AbortTransport, which makes the
 * ped flee. The state finishes once the ped is found in the vehicle.
 */
using System;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Arrest;
using Localization;
using Support;
using Config = InteractV.Configuration.Config;

namespace Interactions
{
    /// <summary>
    /// State: Enter Transport Vehicle
    /// Ped walks to and enters the transport vehicle.
    /// </summary>
    internal class VehicleTransportState : StateBase
    {
        /// <summary>
        /// Can be replaced at any time by FindTransportVehicle or HandleStuckState. Null means no
        /// usable vehicle is currently known.
        /// </summary>
        private Vehicle transportVehicle;
        private string captorVoiceGroup;
        /// <summary>
        /// Optional. When it is null, the law-captor search path is used, and driver handling and
        /// participant checks are skipped.
        /// </summary>
        private Interaction interaction;
        private Config config;
        private bool voiceLinePlayed = false;
        private VehicleSeat targetSeat; // Seat being entered
        /// <summary>
        /// Game time of the last real approach or reset. The stuck watchdog compares it against
        /// StuckTimeout.
        /// </summary>
        private int lastProgressTime;
        /// <summary>
        /// Ensures TASK_ENTER_VEHICLE is issued only once per attempt. It is cleared when the
        /// vehicle moves, is swapped, or the attempt is reset.
        /// </summary>
        private bool entryTaskIssued;
        private int lastRetryTime;
        /// <summary>
        /// Counts HandleStuckState calls and is not reset within this class, so three stalls over
        /// the whole state cause an abort.
        /// </summary>
        private int reentryAttempts;
        /// <summary>
        /// Earliest game time at which the restraint animation may be replayed.
        /// </summary>
        private int nextAnimRefreshTime;
        /// <summary>
        /// Ensures the driver is told to leave the vehicle only once.
        /// </summary>
        private bool driverExited;
        private int nextDriverTaskTime;
        /// <summary>
        /// Latched once the ped is found in the transport vehicle. After that, animation upkeep and
        /// traffic holding stop.
        /// </summary>
        private bool seated;
        /// <summary>
        /// Earliest game time for the next traffic scan.
        /// </summary>
        private int nextTrafficHoldTime;
        private const float TrafficScanRadius = 25f; // Nearby traffic scan radius
        private const int TrafficHoldAction = 27; // Vehicle temp action used to hold traffic
        private const int TrafficHoldDuration = 2500; // Traffic hold duration (ms)
        private const int ScanInterval = 2000; // Traffic scan / driver re-task cadence (ms)
        private const int StuckTimeout = 8000; // Stuck detection timeout (ms)
        private const int MaxReentryAttempts = 3; // Max re-entry attempts before fleeing
        private const int AnimRefreshInterval = 500; // Restraint animation refresh cadence (ms)
        private const float LegDefenseRange = 2f; // Range at which the restraint animation is dropped (m)
        private const int BoardingNodeTimeout = 15000; // Give up boarding-node positioning after this long (ms)
        private const float EntrySpeed = 1f; // Vehicle entry move speed
        private const int EnterVehicleTaskIndex = 160; // Enter-vehicle task index
        /// <summary>
        /// Boarding node state: boardingNodeResolved means one resolve attempt was made, and
        /// hasBoardingNode records whether it succeeded. boardingState is passed by ref so
        /// EnsureAtBoardingNode keeps its progress across ticks.
        /// </summary>
        private Vector3 boardingNode;
        private bool boardingNodeResolved;
        private bool hasBoardingNode;
        private bool boardingComplete;
        private int boardingState;
        private readonly string animDict; // Animation dictionary
        private readonly string animName; // Animation name
        private readonly bool allowLegDefense; // Keep the restraint animation even near the vehicle
        public override string DisplayName => StringTable.GetString12026();

        public override Color DebugColor => Color.Red;

        /// <summary>
        /// Starts at MaxValue, so the first measured distance always counts as progress.
        /// </summary>
        private float closestDistance = float.MaxValue; // Closest distance to transport vehicle so far

        public VehicleTransportState(Ped ped, int duration, Vehicle transportVehicle, string captorVoiceGroup = null, Interaction interaction = null, Config config = null, string dict = null, string name = null, bool allowLegDefense = false)
            : base(ped, duration)
        {
            this.transportVehicle = transportVehicle;
            this.captorVoiceGroup = captorVoiceGroup;
            this.interaction = interaction;
            this.config = config;
            // Empty or null dictionary and clip names fall back to the default restraint
            // animation.
            animDict = string.IsNullOrEmpty(dict) ? StringTable.CHy() : dict;
            animName = string.IsNullOrEmpty(name) ? StringTable.aLe() : name;
            this.allowLegDefense = allowLegDefense;
        }

        public override void OnEnter()
        {
            Status = StringTable.GetString12027();

            if (interaction != null)
            {
                // Computed once on entry. FindTransportVehicle chooses its search strategy from
                // this value.
                interaction.CaptorIsLaw = PedQuery.IsCaptorLaw(config, interaction);
            }

            // Validate transport vehicle
            if (transportVehicle != null && transportVehicle.Exists() && !ReactionStateFactory.IsTransportVehicleUsable(interaction, config, transportVehicle))
            {
                // A vehicle that fails the usability check is dropped, so the search below can
                // replace it.
                transportVehicle = null;
            }

            if (transportVehicle == null || !transportVehicle.Exists())
            {
                transportVehicle = FindTransportVehicle();
                if (transportVehicle == null || !transportVehicle.Exists())
                {
                    // With no vehicle found, the state ends at once without touching the ped's
                    // weapons or flags.
                    Status = StringTable.GetString12028();
                    IsDone = true;
                    return;
                }
            }

            Function.Call(Hash.REQUEST_ANIM_DICT, animDict);
            // Script.Yield hands control back on each iteration, so OnEnter does not return until
            // the dictionary has loaded.
            while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, animDict))
            {
                Script.Yield();
            }

            // AbortTransport later reverts config flag 17 and event blocking. The weapon removal
            // and the other flags set here are not reverted there.
            Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, Ped.Handle, true);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, Ped.Handle, 3, false);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, Ped.Handle, 184, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, Ped.Handle, 429, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, Ped.Handle, 17, true);
            Ped.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);

            // A ped already in any vehicle ends the state right away, after logging which vehicle
            // and seat it is in.
            if (Ped.IsInVehicle())
            {
                DebugUtils.Log(config, string.Format(StringTable.GetString12029(), Ped.Handle, Ped.CurrentVehicle?.Handle, Ped.SeatIndex, Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, Ped.Handle, EnterVehicleTaskIndex)));
                IsDone = true;
                return;
            }

            // Select appropriate seat (back seats preferred for prisoner transport)
            targetSeat = SelectTransportSeat(transportVehicle);
            // Both timers start here, so the stuck watchdog measures time from entry into the
            // state.
            lastProgressTime = Game.GameTime;
            lastRetryTime = Game.GameTime;
            // Starts the restraint animation unless the ped is already within LegDefenseRange of
            // the vehicle.
            MaintainRestraintAnimation(Ped.Position.DistanceTo(transportVehicle.Position), false);
        }

        public override void Process()
        {
            // Once the ped is seated or the transport is aborted, later ticks do nothing.
            if (IsDone) return;

            // Re-scan for transport vehicle if needed
            if (transportVehicle != null && transportVehicle.Exists() && !ReactionStateFactory.IsTransportVehicleUsable(interaction, config, transportVehicle))
            {
                // The same usability recheck as OnEnter, repeated on every tick because vehicle
                // conditions can change.
                transportVehicle = null;
            }

            if (transportVehicle == null || !transportVehicle.Exists())
            {
                transportVehicle = FindTransportVehicle();
                if (transportVehicle != null && transportVehicle.Exists() && ReactionStateFactory.IsTransportVehicleUsable(interaction, config, transportVehicle))
                {
                    targetSeat = SelectTransportSeat(transportVehicle);
                    // A replacement vehicle restarts the attempt and returns, so the next tick
                    // works against the new vehicle with fresh timers.
                    ResetEntryAttempt(StringTable.GetString12030(), false);
                    return; // Retry next frame
                }

                // No transport vehicle available
                transportVehicle = null;
                // Without a vehicle the state neither finishes nor reaches the stuck watchdog; it
                // keeps searching on later ticks.
                Status = StringTable.GetString12031();
                return;
            }

            // Runs before the seating check, so the driver and traffic are handled on every tick
            // until the ped is seated.
            MaintainTransportDriverDrive();
            HoldNearbyTraffic();

            bool entering = Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, Ped.Handle, EnterVehicleTaskIndex);

            // If the ped is in the vehicle but not on targetSeat, or the seat reads empty, it is
            // placed into targetSeat directly before the state completes.
            if (!seated && Ped.IsInVehicle(transportVehicle))
            {
                seated = true;
                Ped seatOccupant = transportVehicle.GetPedOnSeat(targetSeat);
                if (seatOccupant == null || !seatOccupant.Exists() || seatOccupant.Handle != Ped.Handle)
                {
                    Function.Call(Hash.SET_PED_INTO_VEHICLE, Ped.Handle, transportVehicle.Handle, (int)targetSeat);
                }

                // Dragging out is disabled, weapons are stripped again and the restraint animation
                // is stopped before marking the state done.
                Ped.CanBeDraggedOutOfVehicle = false;
                Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, Ped.Handle, true);
                Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, animDict, animName, -4f);
                DebugUtils.Log(config, string.Format(StringTable.GetString12032(), Ped.Handle, transportVehicle.Handle, targetSeat));
                IsDone = true;
                return;
            }

            if (!voiceLinePlayed && !string.IsNullOrEmpty(captorVoiceGroup))
            {
                // Played once, on the first tick where a vehicle exists and the ped is not yet
                // seated.
                PedSpeech.PlaySpeech(Ped, captorVoiceGroup, StringTable.kF());
                voiceLinePlayed = true;
            }

            // Get fresh distance
            float distance = Ped.Position.DistanceTo(transportVehicle.Position);
            float vehicleSpeed = transportVehicle.Speed;
            bool vehicleMoving = vehicleSpeed > 0.5f;
            MaintainRestraintAnimation(distance, entering);

            // Track progress towards the transport vehicle
            if (distance < closestDistance - 0.4f)
            {
                closestDistance = distance;
                lastProgressTime = Game.GameTime;
            }

            bool enterTaskActive = Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, Ped.Handle, EnterVehicleTaskIndex);
            // While the vehicle moves and no entry task is running, the state waits and clears
            // entryTaskIssued so a fresh task is issued after it stops. Because this returns
            // before the watchdog, stall time still builds up and is checked on the first tick
            // after stopping.
            if (vehicleMoving && !enterTaskActive)
            {
                Status = StringTable.GetString12033();
                entryTaskIssued = false;
                lastRetryTime = Game.GameTime;
                return;
            }

            if (!entering && !boardingComplete)
            {
                // The node is resolved only once for the whole state, even if transportVehicle is
                // later replaced.
                if (!boardingNodeResolved)
                {
                    boardingNodeResolved = true;
                    hasBoardingNode = TransportPositioning.TryResolveBoardingNode(Ped.Position, transportVehicle.Position, transportVehicle, out boardingNode);
                    if (!hasBoardingNode)
                    {
                        DebugUtils.Log(config, string.Format(StringTable.GetString12034(), Ped.Handle));
                    }
                }

                if (hasBoardingNode)
                {
                    // Returns true once the vehicle is in place. Until then the state waits,
                    // limited by BoardingNodeTimeout counted from StartTime. For example, if
                    // boarding begins 12 s in, only 3 s of waiting remain.
                    if (TransportPositioning.EnsureAtBoardingNode(transportVehicle, boardingNode, ref boardingState, config))
                    {
                        boardingComplete = true;
                    }
                    else
                    {
                        if (Game.GameTime - StartTime < BoardingNodeTimeout)
                        {
                            Status = string.Format(StringTable.GetString12035(), transportVehicle.Position.DistanceTo(boardingNode));
                            return;
                        }

                        // After the timeout, boarding is treated as complete and entry goes ahead
                        // from wherever the vehicle is.
                        boardingComplete = true;
                        DebugUtils.Log(config, string.Format(StringTable.GetString12036(), Ped.Handle));
                    }
                }
                else
                {
                    boardingComplete = true;
                }
            }

            // A stricter speed limit than above. A vehicle creeping between 0.1 and 0.5 m/s holds
            // entry here without clearing entryTaskIssued.
            if (vehicleSpeed > 0.1f && !entering)
            {
                Status = StringTable.GetString12033();
                return;
            }

            // SelectTransportSeat only returns LeftRear, RightRear or None, so Any can only come
            // from elsewhere. A seat taken by another ped is re-picked, but only while no entry
            // task is running.
            if (targetSeat == VehicleSeat.None || targetSeat == VehicleSeat.Any)
            {
                targetSeat = SelectTransportSeat(transportVehicle);
            }
            else if (!entering && !transportVehicle.IsSeatFree(targetSeat))
            {
                Ped seatOccupant = transportVehicle.GetPedOnSeat(targetSeat);
                if (seatOccupant != null && seatOccupant.Exists() && seatOccupant.Handle != Ped.Handle)
                {
                    targetSeat = SelectTransportSeat(transportVehicle);
                }
            }

            if (targetSeat == VehicleSeat.None)
            {
                // With no free rear seat, another vehicle is tried. Switching resets the timers
                // but not closestDistance.
                Vehicle alternative = FindTransportVehicle();
                if (alternative != null && alternative.Exists() && alternative.Handle != transportVehicle.Handle)
                {
                    transportVehicle = alternative;
                    targetSeat = SelectTransportSeat(transportVehicle);
                    entryTaskIssued = false;
                    lastRetryTime = Game.GameTime;
                    lastProgressTime = Game.GameTime;
                }

                if (targetSeat == VehicleSeat.None)
                {
                    // Still no seat: the state waits, and only the stall timer can move it on.
                    Status = StringTable.GetString12037();
                    if (Game.GameTime - lastProgressTime > StuckTimeout)
                    {
                        HandleStuckState();
                    }

                    return;
                }
            }

            Status = string.Format(StringTable.GetString12038(), distance);
            if (!entering && !entryTaskIssued && !Ped.IsInVehicle(transportVehicle))
            {
                // The vehicle is unlocked before the entry task is issued. The task itself is
                // issued once per attempt.
                transportVehicle.LockStatus = VehicleLockStatus.Unlocked;
                Function.Call(Hash.TASK_ENTER_VEHICLE, Ped.Handle, transportVehicle.Handle, -1, (int)targetSeat, EntrySpeed, 1, 0);
                DebugUtils.Log(config, string.Format(StringTable.GetString12039(), Ped.Handle, transportVehicle.Handle, targetSeat, distance));
                entryTaskIssued = true;
                MaintainRestraintAnimation(distance, true);
            }

            // Watchdog: fallback if stuck too long
            if (Game.GameTime - lastProgressTime > StuckTimeout)
            {
                HandleStuckState();
            }
        }

        private void MaintainRestraintAnimation(float distanceToTransport, bool entering)
        {
            // No upkeep happens once the ped is seated, dead or in any vehicle.
            if (seated || Ped == null || !Ped.Exists() || Ped.IsDead || Ped.IsInVehicle())
                return;

            bool animPlaying = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, animDict, animName, 3);

            // Within 2 m of the vehicle, unless allowLegDefense is set, the animation is stopped
            // and not replayed. For example, at 1.8 m it stops, and at 2.5 m it is replayed if it
            // is not playing.
            if (!allowLegDefense && distanceToTransport <= LegDefenseRange)
            {
                if (animPlaying)
                {
                    Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, animDict, animName, -4f);
                }

                return;
            }

            // A missing animation is reissued at most once per AnimRefreshInterval.
            if (animPlaying || Game.GameTime < nextAnimRefreshTime)
                return;

            nextAnimRefreshTime = Game.GameTime + AnimRefreshInterval;
            Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, animDict, animName, 8f, -8f, -1, 49, 0f, false, false, false);
            DebugUtils.Log(config, string.Format(StringTable.GetString12040(), Ped.Handle, animName) + string.Format(StringTable.GetString12041(), entering, distanceToTransport));
        }

        private void HandleStuckState()
        {
            reentryAttempts++;
            // 0 stands for no previous vehicle, both in the comparison and in the log.
            int previousHandle = transportVehicle != null && transportVehicle.Exists() ? transportVehicle.Handle : 0;
            Vehicle candidate = FindTransportVehicle();
            // The current vehicle is kept, even if it is null, when the search finds nothing.
            if (candidate != null && candidate.Exists())
            {
                transportVehicle = candidate;
            }

            targetSeat = SelectTransportSeat(transportVehicle);
            // Clears the entry flag, timers and closestDistance so the watchdog restarts, but
            // leaves the ped's tasks in place.
            ResetEntryAttempt(StringTable.GetString12042(), false);
            bool sameVehicle = transportVehicle != null && transportVehicle.Exists() && transportVehicle.Handle == previousHandle;
            Status = string.Format(StringTable.GetString12043(), reentryAttempts, MaxReentryAttempts) + (sameVehicle ? StringTable.GetString12045() : StringTable.GetString12044());
            DebugUtils.Log(config, string.Format(StringTable.GetString12046(), Ped.Handle, reentryAttempts, MaxReentryAttempts) + string.Format(StringTable.GetString12047(), previousHandle, transportVehicle != null && transportVehicle.Exists() ? transportVehicle.Handle : 0) + string.Format(StringTable.GetString12048(), sameVehicle, targetSeat));

            // Attempts 1 and 2 retry; attempt 3 aborts.
            if (reentryAttempts >= MaxReentryAttempts)
            {
                AbortTransport(StringTable.GetString12049());
            }
        }

        private void ResetEntryAttempt(string reason, bool clearTasks)
        {
            // Every call in this class passes false, so running tasks are never cleared here.
            if (clearTasks)
            {
                Ped.Task.ClearAll();
            }

            entryTaskIssued = false;
            lastRetryTime = Game.GameTime;
            lastProgressTime = Game.GameTime;
            closestDistance = float.MaxValue;
            DebugUtils.LogDetailed(config, string.Format(StringTable.GetString12050(), Ped.Handle, reason));
        }

        public override void OnExit()
        {
            // A ped in a vehicle keeps its tasks; otherwise all tasks are cleared on exit.
            if (!Ped.IsInVehicle())
            {
                Ped.Task.ClearAll();
            }
        }

        private void AbortTransport(string reason)
        {
            // Undoes the animation, config flag 17 and event blocking set in OnEnter, so the ped
            // can react again before fleeing.
            Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, animDict, animName, -4f);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, Ped.Handle, 17, false);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, false);
            Ped.BlockPermanentEvents = false;
            Ped.Task.ClearAll();

            if (interaction != null && interaction.LeaderA != null && interaction.LeaderA.Exists())
            {
                // Flees from the captor leader when one exists.
                Function.Call(Hash.TASK_SMART_FLEE_PED, Ped.Handle, interaction.LeaderA.Handle, 180f, 30000, false, false);
            }
            else
            {
                // Without a leader, the ped flees from a point 5 m behind itself.
                Ped.Task.FleeFrom(Ped.Position - Ped.ForwardVector * 5f, -1);
            }

            // Sets both RequestEnd and IsDone, so the state ends and an end is requested.
            RequestEnd = true;
            IsDone = true;
            Status = StringTable.GetString12051();
            DebugUtils.Log(config, string.Format(StringTable.GetString12052(), Ped.Handle, reason));
        }

        private void MaintainTransportDriverDrive()
        {
            // Skipped when there is no interaction or vehicle, or when the driver is missing,
            // dead, the player or the leader himself.
            if (interaction == null || transportVehicle == null || !transportVehicle.Exists())
            {
                return;
            }

            Ped driver = interaction.TransportDriver;
            if (driver == null || !driver.Exists() || driver.IsDead || driver.IsPlayer)
            {
                return;
            }

            if (interaction.LeaderA != null && interaction.LeaderA.Exists() && driver.Handle == interaction.LeaderA.Handle)
            {
                return;
            }

            // Event blocking is reapplied to the driver on every tick.
            driver.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, driver.Handle, true);

            // The driver is left alone while the vehicle moves faster than 1.5 m/s.
            if (transportVehicle.Speed > 1.5f)
            {
                return;
            }

            if (driver.IsInVehicle(transportVehicle) && !driverExited)
            {
                // The driver is ordered out once. The next driver task waits at least 1500 ms.
                PedUtils.TaskLeaveVehicle(null, driver, transportVehicle, 0, StringTable.GetString12053());
                driverExited = true;
                nextDriverTaskTime = Game.GameTime + 1500;
                return;
            }

            // Once out, the driver is positioned tactically when a config exists, or otherwise
            // aims at the ped, re-tasked every ScanInterval. If the driver gets back in, nothing
            // further is done because driverExited stays true.
            if (driverExited && !driver.IsInVehicle())
            {
                if (config != null)
                {
                    CombatUtils.ApplyTacticalPositioning(config, driver, Ped, false, true, ref nextDriverTaskTime, StringTable.GetString12054(), TacticalConfig.CopAggressive);
                    return;
                }

                if (Game.GameTime >= nextDriverTaskTime)
                {
                    nextDriverTaskTime = Game.GameTime + ScanInterval;
                    Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, driver.Handle, Ped.Handle, ScanInterval, false);
                }
            }
        }

        private void HoldNearbyTraffic()
        {
            // Traffic is held only before seating, while the transport is nearly stopped, and at
            // most once per ScanInterval.
            if (seated)
            {
                return;
            }

            if (transportVehicle == null || !transportVehicle.Exists())
            {
                return;
            }

            if (transportVehicle.Speed > 0.5f)
            {
                return;
            }

            if (Game.GameTime < nextTrafficHoldTime)
            {
                return;
            }

            nextTrafficHoldTime = Game.GameTime + ScanInterval;
            Vehicle[] nearby = World.GetNearbyVehicles(transportVehicle.Position, TrafficScanRadius);
            int held = 0;
            foreach (Vehicle other in nearby)
            {
                // Skips the transport itself, other vehicles that pass the transport usability
                // check, and vehicles already slower than 0.5 m/s.
                if (other == null || !other.Exists() || other.Handle == transportVehicle.Handle || ReactionStateFactory.IsTransportVehicleUsable(interaction, config, other) || other.Speed < 0.5f)
                {
                    continue;
                }

                Ped otherDriver = other.Driver;
                // Player-driven vehicles and vehicles driven by interaction participants are never
                // held.
                if (otherDriver == null || !otherDriver.Exists() || otherDriver.IsPlayer || IsInteractionParticipant(otherDriver))
                {
                    continue;
                }

                // Holds last 2500 ms against a 2000 ms scan, so stopped drivers are re-held before
                // their hold expires.
                Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, otherDriver.Handle, other.Handle, TrafficHoldAction, TrafficHoldDuration);
                held++;
            }

            if (held > 0)
            {
                // Logs only when at least one vehicle was held.
                DebugUtils.Log(config, string.Format(StringTable.GetString12055(), held, nearby.Length) + string.Format(StringTable.GetString12056(), transportVehicle.Speed, transportVehicle.Handle));
            }
        }

        private bool IsInteractionParticipant(Ped candidate)
        {
            if (interaction == null)
            {
                return false;
            }

            int pedHandle = candidate.Handle;
            // Matches by handle against both leaders and both ally lists. Null lists and null ally
            // peds are skipped rather than thrown on.
            if (interaction.LeaderA?.Handle == pedHandle || interaction.LeaderB?.Handle == pedHandle)
            {
                return true;
            }

            if (interaction.AlliesA?.Any(ally => ally != null && ally.Ped?.Handle == pedHandle) == true)
            {
                return true;
            }

            if (interaction.AlliesB?.Any(ally => ally != null && ally.Ped?.Handle == pedHandle) == true)
            {
                return true;
            }

            return false;
        }

        private Vehicle FindTransportVehicle()
        {
            // A captor that is not law uses only the interaction's assigned vehicle. It must be
            // alive, driveable and have a registry seat for this ped; otherwise the result is null
            // with no search.
            if (interaction != null && !interaction.CaptorIsLaw)
            {
                Vehicle assigned = interaction.TransportVehicle;
                if (assigned != null && assigned.Exists() && !assigned.IsDead && assigned.IsDriveable
                    && HasTransportSeat(assigned, Ped.Handle))
                {
                    return assigned;
                }

                return null;
            }

            // Nearest alive, driveable emergency vehicle within 120 m that has a registry seat for
            // this ped.
            Vehicle cop = World.GetNearbyVehicles(Ped.Position, 120f)
                .Where(vehicle => vehicle != null && vehicle.Exists() && !vehicle.IsDead && vehicle.IsDriveable)
                .Where(VehicleClassifier.IsEmergencyVehicle)
                .Where(HasTransportSeatForPed)
                .OrderBy<Vehicle, float>(DistanceToPed)
                .FirstOrDefault();

            Vehicle uhaulVeh = interaction != null ? interaction.TransportVehicle : null;
            // The interaction's vehicle is preferred when it is an emergency vehicle with a seat
            // for this ped.
            bool rescan = uhaulVeh != null
                && uhaulVeh.Exists()
                && uhaulVeh.IsDriveable
                && VehicleClassifier.IsEmergencyVehicle(uhaulVeh)
                && HasTransportSeat(uhaulVeh, Ped.Handle);

            if (rescan)
            {
                float uhaulDistance = uhaulVeh.Position.DistanceTo(Ped.Position);

                // It is kept if no alternative was found or it is within 80 m.
                if (cop == null || uhaulDistance <= 80f)
                {
                    TransportSeatRegistry.Reserve(uhaulVeh, Ped, config);
                    return uhaulVeh;
                }

                // Beyond 80 m, the search result wins only if it is more than 15 m closer. For
                // example, with the assigned vehicle at 100 m, a vehicle at 90 m loses (105 is not
                // below 100) and one at 80 m wins (95 is below 100).
                if (cop.Position.DistanceTo(Ped.Position) + 15f < uhaulDistance)
                {
                    // The chosen vehicle is written back to the interaction, and every vehicle
                    // returned from this branch is reserved for the ped in the registry.
                    if (interaction != null) interaction.TransportVehicle = cop;
                    TransportSeatRegistry.Reserve(cop, Ped, config);
                    return cop;
                }

                TransportSeatRegistry.Reserve(uhaulVeh, Ped, config);
                return uhaulVeh;
            }
            else if (cop != null)
            {
                if (interaction != null) interaction.TransportVehicle = cop;
                TransportSeatRegistry.Reserve(cop, Ped, config);
                return cop;
            }

            return null;
        }

        private static VehicleSeat SelectTransportSeat(Vehicle vehicle)
        {
            // Only rear seats are considered, left before right. Front seats are never chosen, and
            // None signals no free rear seat.
            if (vehicle == null || !vehicle.Exists()) return VehicleSeat.None;

            if (Function.Call<bool>(Hash.IS_VEHICLE_SEAT_FREE, vehicle.Handle, (int)VehicleSeat.LeftRear))
                return VehicleSeat.LeftRear;

            if (Function.Call<bool>(Hash.IS_VEHICLE_SEAT_FREE, vehicle.Handle, (int)VehicleSeat.RightRear))
                return VehicleSeat.RightRear;

            return VehicleSeat.None;
        }

        private static bool HasTransportSeat(Vehicle vehicle, int pedHandle)
        {
            // Seat availability comes from TransportSeatRegistry, keyed by the ped's handle.
            return TransportSeatRegistry.HasSeatForSuspect(vehicle, pedHandle);
        }

        /// <summary>
        /// Method-group adapter so the LINQ filter in FindTransportVehicle can use the current ped.
        /// </summary>
        private bool HasTransportSeatForPed(Vehicle vehicle)
        {
            return HasTransportSeat(vehicle, Ped.Handle);
        }

        /// <summary>
        /// Sort key for the nearest-vehicle search in FindTransportVehicle.
        /// </summary>
        private float DistanceToPed(Vehicle vehicle)
        {
            return vehicle.Position.DistanceTo(Ped.Position);
        }
    }
}
