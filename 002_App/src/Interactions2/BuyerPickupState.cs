/*
 * Spawns a crewed gang car, and an escort car if it can, on a road near the state's ped. It drives
 * the car up to the ped, waits for the ped to climb in, then sends both cars cruising while the
 * state ends. OnEnter does the spawning and either finishes at once or starts the Approach phase.
 * Process first checks for combat involving the player, the ped or either crew, which overrides
 * the phase, and otherwise dispatches on _phase from Approach to Board. Stalls and spawn or
 * vehicle failures go through FinishWithFallback and FinishWithFailure, which may replace this
 * state with GangDriveByState on the ped's state machine, and OnExit hands the spawned peds and
 * vehicles back to the game once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Animations;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;
using GTA;
using GTA.Math;
using GTA.Native;

namespace Interactions2
{
    /// <summary>
    /// Buyer pickup cycle: spawns a gang car and an escort car that drive to the buyer,
    /// wait for the buyer to board, then drive off.
    /// </summary>
    [StateAction("BUYER_PICKUP")]
    [EditorInfo("Buyer pickup (convoi)", "Vehicles")]
    internal class BuyerPickupState : StateBase
    {
        /// <summary>
        /// The three millisecond intervals are compared against Game.GameTime deltas: the
        /// destination is re-snapped at most every 2500 ms, both stall checks give up after a 15000
        /// ms window without enough movement, and combat orders are reissued at most every 2500 ms.
        /// </summary>
        private const int DestinationRefreshMs = 2500;
        private const int NoProgressTimeoutMs = 15000;
        private const int CombatInstructionIntervalMs = 2500;
        /// <summary>
        /// Speeds are passed straight to the driving tasks: approach and escort-follow during
        /// pickup use 15, cruising away after boarding uses 20, and every fight-time drive or
        /// follow order uses 80.
        /// </summary>
        private const float PursuitSpeed = 15f;
        private const float CruiseSpeed = 20f;
        private const float CombatSpeed = 80f;
        /// <summary>
        /// Minimum distance the ped must move during boarding for TickCleanup to restart the idle
        /// timer.
        /// </summary>
        private const float ProgressThreshold = 0.25f;
        /// <summary>
        /// Raw driving-flag values passed as ints or cast; the first is used for pickup, follow and
        /// cruise tasks, the second only for fight-time drive and follow orders.
        /// </summary>
        private const int DriverDrillRampageDrivingFlags = 786477;
        private const int CombatDrivingFlags = 786478;
        /// <summary>
        /// Combat attribute ids given to SET_PED_COMBAT_ATTRIBUTES in CleanupPedsForCombat: the two
        /// drivers have the first switched off, every other rider has the second switched on.
        /// </summary>
        private const int LeaveVehicleAttribute = 3;
        private const int VehicleAttackAttribute = 52;
        private const int DrivebyFiringPattern = -753768974;
        /// <summary>
        /// Native called through its raw hash in TickCombatCleanup, with a ped handle and 35f, for
        /// seated riders when there is no player to assist.
        /// </summary>
        private const ulong VehicleCombatRangeNative = 0x9222F300BF8354FE;

        /// <summary>
        /// Combat attribute ids, each set to true on every live crew member in
        /// CleanupPedsForCombat.
        /// </summary>
        private static readonly int[] CombatAwareRelations = new int[] { 46, 5, 2, 1, 78, 58, 13, 80, 83, 15, 50 };
        /// <summary>
        /// Shared by every instance; only SelectRandomModelIndex draws from it.
        /// </summary>
        private static readonly Random _random = new Random();

        private readonly Interaction _interaction;
        private readonly Config _config;
        /// <summary>
        /// Both counts are clamped to at least 2, and each car is requested with count + 1 seats,
        /// of which count seats are filled, capped by the model's seat count.
        /// </summary>
        private readonly int _driverCount;
        private readonly int _escortDriverCount;
        /// <summary>
        /// Clamped to at least 30; it sets the ring radius for spawn candidates and the bounds
        /// (0.5x to 1.8x, then 2.5x) for accepting a road node.
        /// </summary>
        private readonly float _routeDistance;
        /// <summary>
        /// Clamped to at least 4; the car counts as arrived within this plus 3 metres of the
        /// destination and is re-tasked if it drifts past this plus 6 metres while waiting.
        /// </summary>
        private readonly float _stopDistance;

        /// <summary>
        /// Main car the ped boards; the rider on its driver seat is _driver, and all its spawned
        /// riders are in _driverPeds.
        /// </summary>
        private Vehicle _targetVehicle;
        /// <summary>
        /// Null when the escort spawn failed; every use checks it together with _escortDriver.
        /// </summary>
        private Vehicle _escortVehicle;
        private Ped _driver;
        private Ped _escortDriver;
        private readonly List<Ped> _driverPeds = new List<Ped>();
        private readonly List<Ped> _escortPeds = new List<Ped>();

        /// <summary>
        /// Next GameTime at which TickCombatCleanup may issue orders; 0 lets the first pass act at
        /// once.
        /// </summary>
        private int _nextInstructionAt;
        /// <summary>
        /// GameTime at which the current stall window started; reset by the approach check when the
        /// car moved and by TickCleanup when the ped moves.
        /// </summary>
        private int _watchStartedAt;
        /// <summary>
        /// GameTime of the last destination refresh in TickPursuit; 0 forces a refresh on the first
        /// approach tick once GameTime exceeds 2500.
        /// </summary>
        private int _handleTasksAfter;
        private PickupPhase _phase;
        /// <summary>
        /// Makes OnExit run its release work only on the first call.
        /// </summary>
        private bool _cleanupCompleted;
        /// <summary>
        /// This flag and _waitingForPlayer only gate one-time debug logs.
        /// </summary>
        private bool _announcedSeated;
        private bool _waitingForPlayer;
        /// <summary>
        /// Set while the ped is seen entering a vehicle; if the ped is later in no vehicle, the
        /// entry counts as abandoned in _playerLikelyExitedCount, which is only logged.
        /// </summary>
        private bool _sawPlayerInVehicle;
        private int _playerLikelyExitedCount;
        /// <summary>
        /// Cached result of FindReservedDriverSeat; it stays None until a free seat is found, and
        /// after that the same seat is used for every seating order.
        /// </summary>
        private VehicleSeat _preferredDriverSeat = VehicleSeat.None;
        /// <summary>
        /// Holds the main car's position during Approach but the ped's position once TickCleanup
        /// runs during Board, so the first boarding tick usually restarts the idle timer.
        /// </summary>
        private Vector3 _lastObservedTargetPosition = Vector3.Zero;
        /// <summary>
        /// Road-snapped point near the ped that the main car drives to; Zero means not yet set.
        /// </summary>
        private Vector3 _currentRouteDestination = Vector3.Zero;

        public override string DisplayName => StringTable.PooledText12741();
        public override Color DebugColor => Color.Yellow;
        public override bool IsBlocking => true;
        /// <summary>
        /// Handles of both crews, main car first, built from Peds() each time the property is read.
        /// </summary>
        public override IReadOnlyCollection<int> OwnedCrewHandles => LiveHandles(Peds());

        public BuyerPickupState(
            Ped ped,
            int duration,
            Interaction interaction,
            Config config,
            int driverCount = 3,
            int escortDriverCount = 2,
            float routeDistance = 80f,
            float stopDistance = 9f)
            : base(ped, duration)
        {
            // Example clamps: driverCount 1 becomes 2, routeDistance 20 becomes 30, stopDistance 3
            // becomes 4; larger values pass through unchanged.
            _interaction = interaction;
            _config = config;
            _driverCount = Math.Max(2, driverCount);
            _escortDriverCount = Math.Max(2, escortDriverCount);
            _routeDistance = Math.Max(30f, routeDistance);
            _stopDistance = Math.Max(4f, stopDistance);
        }

        /// <summary>
        /// Spawns the crews and starts the approach; a spawn failure ends the state through
        /// FinishWithFailure before any phase is set.
        /// </summary>
        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            if (!TrySpawnBuyerGroup())
            {
                DebugUtils.Log(_config, string.Format(StringTable.PooledText12742(), Ped.Handle));
                FinishWithFailure(StringTable.PooledText12743());
                return;
            }

            // If the ped is already inside the freshly spawned main car, boarding is skipped and
            // the cars are sent off at once.
            if (Ped.IsInVehicle(_targetVehicle))
            {
                BeginReturnToGangArea();
                return;
            }

            // The first destination is the road point nearest the ped, and the watch timer and
            // stall baseline start here, so the first 15 s window counts from the start of the
            // approach.
            _currentRouteDestination = RoadPositioning.SnapToRoad(Ped.Position, false);
            StartDriverPursuit();
            _lastObservedTargetPosition = _targetVehicle != null && _targetVehicle.Exists()
                ? _targetVehicle.Position
                : Ped.Position;
            _watchStartedAt = Game.GameTime;
            _handleTasksAfter = 0;
            _phase = PickupPhase.Approach;
            Status = StringTable.PooledText12744();

            DebugUtils.Log(_config, string.Format(StringTable.PooledText12745(), Ped.Handle, _driverPeds.Count, _escortPeds.Count, _currentRouteDestination));
        }

        /// <summary>
        /// The combat check runs before the phase switch on each tick, so a fight triggers
        /// EnterCombatPhase from Approach or Board; during Depart and Fight the check returns
        /// false.
        /// </summary>
        public override void Process()
        {
            if (IsDone) return;

            if (IsPlayerCombatInterruptActive())
            {
                EnterCombatPhase();
                return;
            }

            // Depart has no per-tick work here, and EnterCombatPhase marks the state done in the
            // same call that sets Fight.
            switch (_phase)
            {
                case PickupPhase.Approach:
                    TickPursuit();
                    break;
                case PickupPhase.Board:
                    TickEntryWait();
                    break;
                case PickupPhase.Depart:
                    TickEscort();
                    break;
                case PickupPhase.Fight:
                    TickCombatCleanup();
                    break;
            }
        }

        /// <summary>
        /// Runs the approach: it aborts on a lost car or driver, detects a stalled car, follows the
        /// ped as it moves, and switches to Board once the car has stopped near the destination.
        /// </summary>
        private void TickPursuit()
        {
            if (!IsVehicleUsable(_targetVehicle) || _driver == null || !_driver.Exists())
            {
                FinishWithFallback(StringTable.PooledText12746());
                return;
            }

            int now = Game.GameTime;
            // The stall check runs once per 15 s window. If the car moved less than 5 m since the
            // window began, the pickup falls back; otherwise the baseline and window restart.
            // Example: a car that crawled 3 m in 15 s ends the pickup, while one that moved 40 m
            // starts a fresh window.
            if (now - _watchStartedAt > NoProgressTimeoutMs)
            {
                if (_targetVehicle.Position.DistanceTo(_lastObservedTargetPosition) < 5f)
                {
                    FinishWithFallback(string.Format(StringTable.PooledText12747(), _targetVehicle.Position.DistanceTo(_currentRouteDestination)));
                    return;
                }
                _lastObservedTargetPosition = _targetVehicle.Position;
                _watchStartedAt = now;
            }

            // Every 2.5 s the ped's position is re-snapped to the road, and the driver is
            // re-tasked only when that point moved more than 2 m, so a ped standing still does not
            // keep restarting the drive task.
            if (now - _handleTasksAfter > DestinationRefreshMs)
            {
                Vector3 destination = RoadPositioning.SnapToRoad(Ped.Position, false);
                if (_currentRouteDestination == Vector3.Zero || destination.DistanceTo(_currentRouteDestination) > 2f)
                {
                    _currentRouteDestination = destination;
                    StartDriverPursuit();
                }
                _handleTasksAfter = now;
            }

            float distanceToCurrentDestination = _targetVehicle.Position.DistanceTo(_currentRouteDestination);
            // Arrival needs both closeness and near standstill. With the default stop distance of
            // 9, the car must be within 12 m of the destination and slower than 2, so a car
            // passing at speed does not count.
            if (distanceToCurrentDestination <= _stopDistance + 3f && _targetVehicle.Speed < 2f)
            {
                _phase = PickupPhase.Board;
                Status = StringTable.PooledText12748();
                DebugUtils.Log(_config, string.Format(StringTable.PooledText12749(), distanceToCurrentDestination, _targetVehicle.Handle));
                return;
            }
        }

        /// <summary>
        /// Re-issues the seat-and-drive order for the driver toward the ped's current position; it
        /// does nothing if either the driver or the car is gone.
        /// </summary>
        private void StartDriverPursuit()
        {
            if (_driver == null || !_driver.Exists() || _targetVehicle == null || !_targetVehicle.Exists()) return;

            RoadPositioning.SeatPedAtRoadNode(
                _driver,
                _targetVehicle,
                Ped.Position,
                _stopDistance,
                PursuitSpeed,
                DriverDrillRampageDrivingFlags,
                false);
        }

        /// <summary>
        /// Boarding tick. The checks are ordered so a wrecked car takes precedence over boarding,
        /// and a completed boarding takes precedence over a dead ped.
        /// </summary>
        private void TickEntryWait()
        {
            if (!IsVehicleUsable(_targetVehicle)) FinishWithFallback(StringTable.PooledText12750());
            else if (Ped.IsInVehicle(_targetVehicle)) BeginReturnToGangArea();
            else if (Ped.IsDead) EnterCombatPhase();
            else
            {
                // With the default stop distance of 9, the driver is sent back toward the ped if
                // the car is more than 15 m from the destination.
                if (_targetVehicle.Position.DistanceTo(_currentRouteDestination) > _stopDistance + 6f) StartDriverPursuit();
                // The seat lookup repeats every tick until it finds a free passenger seat, so a
                // car that is full on arrival can still be boarded once a seat frees.
                if (_preferredDriverSeat == VehicleSeat.None) _preferredDriverSeat = FindReservedDriverSeat();
                if (!_announcedSeated && _preferredDriverSeat != VehicleSeat.None)
                {
                    _announcedSeated = true;
                    DebugUtils.Log(_config, string.Format(StringTable.PooledText12751(), _preferredDriverSeat, _targetVehicle.Handle, Ped.Position.DistanceTo(_targetVehicle.Position)));
                }
                else if (!_waitingForPlayer && _preferredDriverSeat == VehicleSeat.None)
                {
                    _waitingForPlayer = true;
                    DebugUtils.Log(_config, string.Format(StringTable.PooledText12752(), _targetVehicle.Handle, _targetVehicle.PassengerCapacity));
                }
                // Despite the variable name, this reflects the ped entering a vehicle, not sitting
                // in this car; the exit counter only advances after an entry was seen and the ped
                // is in no vehicle.
                bool playerInThisVehicle = PedVehicleActions.IsEnteringVehicle(Ped);
                if (playerInThisVehicle) _sawPlayerInVehicle = true;
                else if (_sawPlayerInVehicle && !Ped.IsInVehicle())
                {
                    _playerLikelyExitedCount++;
                    DebugUtils.Log(_config, string.Format(StringTable.PooledText12753(), _playerLikelyExitedCount, Ped.Position.DistanceTo(_targetVehicle.Position)));
                    _sawPlayerInVehicle = false;
                }

                // The seating order is re-issued on every tick while the ped is neither entering
                // nor inside a vehicle, with a 20000 ms timeout and movement speed 2.0.
                if (_preferredDriverSeat != VehicleSeat.None && !playerInThisVehicle && !Ped.IsInVehicle())
                {
                    PedVehicleActions.SeatPedInVehicle(Ped, _targetVehicle, _preferredDriverSeat, 20000, 2.0f);
                }
                // Moving more than 0.25 m restarts the idle window, so the fallback below fires
                // only after the ped has stood still outside a vehicle for 15 s.
                TickCleanup(Ped);
                if ((Game.GameTime - _watchStartedAt) > NoProgressTimeoutMs && !Ped.IsInVehicle())
                {
                    FinishWithFallback(StringTable.PooledText12754());
                }
            }
        }

        /// <summary>
        /// Returns the first usable passenger seat, or None when every passenger seat holds a live
        /// ped or the capacity is 0.
        /// </summary>
        private VehicleSeat FindReservedDriverSeat()
        {
            if (_targetVehicle == null || !_targetVehicle.Exists()) return VehicleSeat.None;

            int capacity = _targetVehicle.PassengerCapacity;
            // The driver seat is not checked. The first passenger seat that is empty, or holds a
            // ped that no longer exists, is returned.
            for (int i = 0; i < capacity; i++)
            {
                VehicleSeat seat = (VehicleSeat)i;
                Ped pedInSeat = _targetVehicle.GetPedOnSeat(seat);
                if (pedInSeat == null || !pedInSeat.Exists()) return seat;
            }
            return VehicleSeat.None;
        }

        /// <summary>
        /// Ends the pickup after boarding: the cars are sent off and the state is marked done, and
        /// the Depart guard stops a second call from re-tasking the drivers.
        /// </summary>
        private void BeginReturnToGangArea()
        {
            if (_phase == PickupPhase.Depart) return;

            ReleaseDriverGroup();
            DebugUtils.Log(_config, string.Format(StringTable.PooledText12755(), _targetVehicle?.Handle ?? 0));
            IsDone = true;
        }

        /// <summary>
        /// Sets Depart first, which also turns off IsPlayerCombatInterruptActive; then the main
        /// driver cruises and the escort driver follows the main car. FinishWithFallback also calls
        /// this, so a failed pickup sends the cars away too.
        /// </summary>
        private void ReleaseDriverGroup()
        {
            _phase = PickupPhase.Depart;
            Status = StringTable.BuyerPickupReturningHome();

            if (_driver != null && _driver.Exists() && _targetVehicle != null && _targetVehicle.Exists())
            {
                _driver.Task.CruiseWithVehicle(_targetVehicle, CruiseSpeed, (VehicleDrivingFlags)DriverDrillRampageDrivingFlags);
            }

            if (_escortDriver != null && _escortDriver.Exists() && _escortVehicle != null && _escortVehicle.Exists() && _targetVehicle != null && _targetVehicle.Exists())
            {
                Function.Call(Hash.TASK_VEHICLE_FOLLOW, _escortDriver.Handle, _escortVehicle.Handle, _targetVehicle.Handle, CruiseSpeed, DriverDrillRampageDrivingFlags, 8f);
            }
        }

        private void TickEscort()
        {
        }

        /// <summary>
        /// True when the player is in the main car, shooting or in combat, when the interaction
        /// reports EverInCombat, or when the ped or any spawned crew member is dead, shooting or in
        /// combat. Because dead counts, a crew member killed by any cause starts the fight
        /// reaction.
        /// </summary>
        private bool IsPlayerCombatInterruptActive()
        {
            if (_phase == PickupPhase.Depart || _phase == PickupPhase.Fight) return false;

            Ped player = Game.Player.Character;
            if (player != null && player.Exists())
            {
                if (_targetVehicle != null && _targetVehicle.Exists() && player.IsInVehicle(_targetVehicle))
                    return true;
                if (player.IsShooting || player.IsInCombat)
                    return true;
            }

            if (_interaction != null && _interaction.EverInCombat) return true;

            if (Ped.IsDead || Ped.IsInCombat || Ped.IsShooting) return true;

            foreach (Ped gangster in Peds())
            {
                if (gangster == null || !gangster.Exists()) continue;
                if (gangster.IsInCombat || gangster.IsShooting || gangster.IsDead) return true;
            }

            return false;
        }

        /// <summary>
        /// Picks one of three reactions, then ends the state in the same call by setting RequestEnd
        /// and IsDone.
        /// </summary>
        private void EnterCombatPhase()
        {
            _phase = PickupPhase.Fight;
            Status = StringTable.BuyerPickupCombatAfter();
            DebugUtils.Log(_config, string.Format(StringTable.PooledText12756(), Ped.Handle, IsVehicleUsable(_targetVehicle) ? _targetVehicle.Handle : 0));

            Ped player = Game.Player.Character;
            bool playerInVehicle = player != null && player.Exists() && _targetVehicle != null && _targetVehicle.Exists() && player.IsInVehicle(_targetVehicle);
            // The player has taken the main car: its crew bails out and flees, and the escort
            // drives 320 m ahead along its own heading.
            if (playerInVehicle)
            {
                BailOutDriverGroup();
                if (_escortDriver != null && _escortDriver.Exists() && _escortVehicle != null && _escortVehicle.Exists())
                {
                    Vector3 escapePoint = ResolveEscapePoint(_escortVehicle);
                    Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, _escortDriver.Handle, _escortVehicle.Handle, escapePoint.X, escapePoint.Y, escapePoint.Z, CombatSpeed, 0, _escortVehicle.Model.Hash, CombatDrivingFlags, 45f, true);
                }
            }
            else if (_driver != null && _driver.Exists() && IsVehicleUsable(_targetVehicle) && !_driver.IsDead)
            {
                // The main car is still drivable with a live driver: every crew member is armed
                // for combat, the main car drives 320 m along its heading, and the escort follows
                // it at fight speed.
                CleanupPedsForCombat();

                Vector3 escortPoint = ResolveEscapePoint(_targetVehicle);
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, _driver.Handle, _targetVehicle.Handle, escortPoint.X, escortPoint.Y, escortPoint.Z, CombatSpeed, 0, _targetVehicle.Model.Hash, CombatDrivingFlags, 45f, true);
                if (_escortDriver != null && _escortDriver.Exists() && _escortVehicle != null && _escortVehicle.Exists())
                    Function.Call(Hash.TASK_VEHICLE_FOLLOW, _escortDriver.Handle, _escortVehicle.Handle, _targetVehicle.Handle, CombatSpeed, CombatDrivingFlags, 12f);
            }
            else
            {
                // Otherwise the car is lost or the driver is dead: the main crew bails out and the
                // escort drives away alone.
                BailOutDriverGroup();
                if (_escortDriver != null && _escortDriver.Exists() && _escortVehicle != null && _escortVehicle.Exists())
                {
                    Vector3 escapePoint = ResolveEscapePoint(_escortVehicle);
                    Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, _escortDriver.Handle, _escortVehicle.Handle, escapePoint.X, escapePoint.Y, escapePoint.Z, CombatSpeed, 0, _escortVehicle.Model.Hash, CombatDrivingFlags, 45f, true);
                }
            }

            _nextInstructionAt = 0;
            RequestEnd = true;
            IsDone = true;
        }

        /// <summary>
        /// Throttled to one pass per 2500 ms. It skips both drivers and any crew member on foot, so
        /// only seated passengers get orders.
        /// </summary>
        private void TickCombatCleanup()
        {
            int now = Game.GameTime;
            if (now < _nextInstructionAt) return;

            _nextInstructionAt = now + CombatInstructionIntervalMs;

            Ped player = Game.Player.Character;
            Ped assistTarget = null;
            // The player counts as a target to assist only while shooting, in combat or aiming.
            if (player != null
                && player.Exists()
                && (player.IsShooting || player.IsInCombat || player.IsAiming)
                )
            {
                assistTarget = player;
            }

            foreach (Ped ped in Peds())
            {
                if (ped == null || !ped.Exists() || ped.IsDead) continue;
                // These handle comparisons skip the two drivers, so they keep their drive and
                // follow orders.
                if (ped.Handle == _driver?.Handle && _driver != null) continue;
                if (ped.Handle == _escortDriver?.Handle && _escortDriver != null) continue;

                if (ped.IsInVehicle())
                {
                    if (assistTarget != null)
                    {
                        PedUtils.TaskCombatPed(_config, ped, assistTarget, 16, null, StringTable.PooledText12757());
                    }
                    else
                    {
                        Function.Call((Hash)VehicleCombatRangeNative, ped.Handle, 35f);
                        // The hated-targets task is only started when task id 1 is reported
                        // inactive, so it is not restarted on every pass.
                        if (!Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, ped.Handle, 1))
                            ped.Task.CombatHatedTargetsAroundPed(25f);
                    }
                }
            }
        }

        /// <summary>
        /// Gives every live crew member the same firing pattern and attribute list, then splits by
        /// role so drivers and passengers get different vehicle attributes.
        /// </summary>
        private void CleanupPedsForCombat()
        {
            foreach (Ped ped in Peds())
            {
                if (ped == null || !ped.Exists() || ped.IsDead) continue;

                Function.Call(Hash.SET_PED_FIRING_PATTERN, ped.Handle, DrivebyFiringPattern);
                foreach (int relationship in CombatAwareRelations)
                {
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, relationship, true);
                }
                if (ped.Handle == _driver?.Handle || ped.Handle == _escortDriver?.Handle)
                {
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, LeaveVehicleAttribute, false);
                }
                else
                {
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, VehicleAttackAttribute, true);
                }
            }
        }

        /// <summary>
        /// Only the main car's crew is affected; escort riders keep their tasks. Each live rider is
        /// told to leave its vehicle and flee the player for up to 150 m and 20000 ms.
        /// </summary>
        private void BailOutDriverGroup()
        {
            foreach (Ped ped in _driverPeds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead) continue;

                ped.BlockPermanentEvents = false;
                if (ped.IsInVehicle() && ped.CurrentVehicle != null && ped.CurrentVehicle.Exists())
                {
                    PedUtils.TaskLeaveVehicle(_config, ped, ped.CurrentVehicle, 4096, StringTable.PooledText12758());
                }

                Ped player = Game.Player.Character;
                if (player != null && player.Exists())
                {
                    Function.Call(Hash.TASK_SMART_FLEE_PED, ped.Handle, player.Handle, 150f, 20000, false, false);
                }
                // OnExit later sets this flag back to true before marking the ped as no longer
                // needed.
                ped.KeepTaskWhenMarkedAsNoLongerNeeded = false;
            }
        }

        /// <summary>
        /// Projects 320 m along the vehicle's heading, flattened to the ground. Example: forward
        /// (0, 0.6, 0.8) flattens to (0, 0.6, 0), length 0.6, normalised to (0, 1, 0), giving a
        /// point 320 m along +Y; a flattened forward shorter than 0.1 falls back to +X.
        /// </summary>
        private Vector3 ResolveEscapePoint(Vehicle vehicle)
        {
            Vector3 forward = vehicle.ForwardVector;
            forward.Z = 0f;
            if (forward.Length() < 0.1f)
            {
                forward = new Vector3(1f, 0f, 0f);
            }
            else
            {
                forward = forward.Normalized;
            }
            return vehicle.Position + forward * 320f;
        }

        /// <summary>
        /// Releases the cars before the failure handling, so the main car cruises away and the
        /// escort follows even when the ped is handed to another state.
        /// </summary>
        private void FinishWithFallback(string reason)
        {
            DebugUtils.Log(_config, StringTable.PooledText12759() + reason);
            Status = StringTable.PooledText12760() + reason;
            ReleaseDriverGroup();
            FinishWithFailure(reason);
        }

        /// <summary>
        /// If the ped's state machine is currently running this state, the ped is switched to
        /// GangDriveByState; a missing or dead ped, or a machine running another state, just ends
        /// this one.
        /// </summary>
        private void FinishWithFailure(string reason)
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            PedStateMachine brain = PedStateRegistry.GetStateMachine(Ped);
            bool ownsBrain = brain != null && brain.CurrentState == this;

            DebugUtils.Log(_config, string.Format(StringTable.PooledText12761(), reason, Ped.Handle, ownsBrain));

            if (ownsBrain)
            {
                brain.SetState(new GangDriveByState(Ped, 0, _interaction, _config));
                IsDone = true;
                return;
            }

            IsDone = true;
        }

        /// <summary>
        /// Spawns the main car first and aborts if that fails. The escort is optional, and a failed
        /// escort spawn leaves its fields cleared so later checks skip it.
        /// </summary>
        private bool TrySpawnBuyerGroup()
        {
            GangProfile profile = PedQuery.GetGangProfile(_config, Ped);
            if (profile == null || profile.Vehicles == null || profile.Vehicles.Count == 0)
            {
                DebugUtils.Log(_config, string.Format(StringTable.PooledText12762(), Ped.Handle));
                return false;
            }

            Vector3 reference;
            float referenceHeading;
            if (!TryFindGroundedSpawnReference(out reference, out referenceHeading))
            {
                DebugUtils.Log(_config, string.Format(StringTable.PooledText12763(), Ped.Handle));
                return false;
            }

            // One seat more than the crew count is requested; with the default 3 drivers that is 4
            // seats and 3 riders.
            int requiredSeats = _driverCount + 1;
            List<Ped> driverPeds;
            if (!TrySpawnRoleVehicle(profile, reference, referenceHeading, requiredSeats, out _targetVehicle, out driverPeds, out _driver))
            {
                DebugUtils.Log(_config, string.Format(StringTable.PooledText12764(), reference));
                return false;
            }

            // The field is readonly, so the spawned riders are copied into the existing list.
            _driverPeds.Clear();
            foreach (Ped ped in driverPeds) _driverPeds.Add(ped);

            // The escort starts 10 m behind the main car along its heading, snapped to a nearby
            // road node when one is found, otherwise at the raw point.
            Vector3 escortReference = reference - RoadPositioning.HeadingToDirection(referenceHeading) * 10f;
            Vector3 escortGround;
            if (!RoadPositioning.TryFindNearbyRoadNode(escortReference, out escortGround, 4.5f, 18f))
                escortGround = escortReference;

            int escortSeats = _escortDriverCount + 1;
            List<Ped> spawnedEscortPeds;
            if (!TrySpawnRoleVehicle(profile, escortGround, referenceHeading, escortSeats, out _escortVehicle, out spawnedEscortPeds, out _escortDriver))
            {
                DebugUtils.Log(_config, StringTable.PooledText12765());
                _escortVehicle = null;
                _escortPeds.Clear();
                _escortDriver = null;
            }
            else
            {
                _escortPeds.Clear();
                foreach (Ped ped in spawnedEscortPeds) _escortPeds.Add(ped);
            }

            // Starts the escort following the main car at pursuit speed straight after spawning;
            // the main driver gets its own order later in OnEnter.
            if (_escortDriver != null && _escortDriver.Exists() && _escortVehicle != null && _escortVehicle.Exists())
            {
                Function.Call(Hash.TASK_VEHICLE_FOLLOW, _escortDriver.Handle, _escortVehicle.Handle, _targetVehicle.Handle, PursuitSpeed, DriverDrillRampageDrivingFlags, 8f);
            }

            return true;
        }

        /// <summary>
        /// Tries 8 points on a ring around the ped, then widens the search, then takes the nearest
        /// road node.
        /// </summary>
        private bool TryFindGroundedSpawnReference(out Vector3 position, out float heading)
        {
            position = Vector3.Zero;
            heading = 0f;

            for (int attempt = 0; attempt < 8; attempt++)
            {
                // Example with the default 80 m: candidates sit 80 m away at 0, 45, ..., 315
                // degrees, and a found node is kept only if it lies 40 to 144 m from the ped.
                float angle = attempt * 45f * 0.017453292f;
                Vector3 candidate = Ped.Position + new Vector3((float)Math.Cos(angle), (float)Math.Sin(angle), 0f) * _routeDistance;
                Vector3 grounded;
                float candidateHeading;
                if (RoadPositioning.TryFindRoadNodeFacing(candidate, Ped.Position, _routeDistance * 1.8f, out grounded, out candidateHeading))
                {
                    float distance = grounded.DistanceTo(Ped.Position);
                    if (distance < _routeDistance * 0.5f || distance > _routeDistance * 1.8f) continue;
                    position = grounded;
                    heading = candidateHeading;
                    return true;
                }
            }

            // Fallbacks: a facing road node within 2.5x the route distance (200 m by default),
            // then any nearby node with its heading set toward the ped.
            if (RoadPositioning.TryFindRoadNodeFacing(Ped.Position, Ped.Position, _routeDistance * 2.5f, out position, out heading))
                return true;

            if (!RoadPositioning.TryFindNearbyRoadNode(Ped.Position, out position, 4.5f, 0f))
                return false;
            heading = VectorMath.BearingBetween(position, Ped.Position);
            DebugUtils.Log(_config, string.Format(StringTable.PooledText12766(), heading));
            return true;
        }

        /// <summary>
        /// Picks a vehicle model from the gang profile, creates it, and fills it with riders of
        /// random gang models; the spawn succeeds only if a rider was created on the driver seat.
        /// </summary>
        private bool TrySpawnRoleVehicle(GangProfile profile, Vector3 position, float heading, int requiredSeats, out Vehicle vehicle, out List<Ped> riders, out Ped leader)
        {
            vehicle = null;
            riders = new List<Ped>();
            leader = null;

            List<int> hashes = PedUtils.GetModelHashesForGang(_config, profile.GangId);
            if (hashes.Count == 0)
            {
                DebugUtils.Log(_config, string.Format(StringTable.PooledText12767(), profile.GangId));
                return false;
            }

            Model model = default(Model);
            int capacity = 0;
            // The first loaded model with enough seats wins; if none has enough, the first loaded
            // model is kept. Example with 4 required: [A with 2 seats, B with 4] keeps A as a
            // fallback, then takes B and stops; [A with 2, C with 3] keeps A.
            foreach (string vehicleName in profile.Vehicles)
            {
                if (string.IsNullOrWhiteSpace(vehicleName)) continue;

                Model candidate = new Model(Function.Call<int>(Hash.GET_HASH_KEY, vehicleName));
                bool loaded = false;
                // Each model gets up to 3 load requests of 2000 ms each.
                for (int attempt = 0; attempt < 3 && !loaded; attempt++) loaded = candidate.Request(2000);
                if (!loaded)
                {
                    candidate.MarkAsNoLongerNeeded();
                    continue;
                }

                int candidateCapacity = Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, candidate.Hash);
                // A non-positive seat count is treated as 4.
                if (candidateCapacity <= 0) candidateCapacity = 4;
                if (candidateCapacity >= requiredSeats || capacity == 0)
                {
                    model = candidate;
                    capacity = candidateCapacity;
                    if (candidateCapacity >= requiredSeats) break;
                }
            }

            if (!model.IsValid)
            {
                DebugUtils.Log(_config, string.Format(StringTable.PooledText12768(), profile.GangId));
                return false;
            }

            // Vehicle creation is retried up to 3 times while it returns null.
            for (int attempt = 0; attempt < 3 && vehicle == null; attempt++)
            {
                vehicle = World.CreateVehicle(model, position, heading);
            }

            // The model is released on both paths, whether the vehicle exists or creation gave up.
            model.MarkAsNoLongerNeeded();
            if (vehicle == null)
            {
                DebugUtils.Log(_config, string.Format(StringTable.PooledText12769(), model));
                return false;
            }

            vehicle.IsEngineRunning = true;
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, vehicle.Handle, true, true);
            PedQuery.PrepareVehicle(vehicle);

            // A negative resolved color leaves the model's default paint.
            int profileColor = profile.ResolveVehicleColor();
            if (profileColor >= 0)
            {
                Function.Call(Hash.SET_VEHICLE_COLOURS, vehicle.Handle, profileColor, profileColor);
            }

            // Seats are the loop index minus one, so index 0 is the driver seat and the rest are
            // passenger seats. One requested seat is left empty, and the crew is capped at the
            // model's capacity, so a small fallback car spawns fewer riders than asked for.
            int seatsToFill = Math.Min(requiredSeats - 1, capacity);
            for (int i = 0; i < seatsToFill; i++)
            {
                VehicleSeat seat = (VehicleSeat)(i - 1);
                int hashIndex = SelectRandomModelIndex(hashes.Count);
                Model riderModel = new Model(hashes[hashIndex]);
                if (!riderModel.Request(1500))
                {
                    riderModel.MarkAsNoLongerNeeded();
                    continue;
                }

                // Any ped already on the seat is deleted so the rider can be created there.
                if (!vehicle.IsSeatFree(seat))
                {
                    Ped occupant = vehicle.GetPedOnSeat(seat);
                    if (occupant != null && occupant.Exists()) occupant.Delete();
                }

                Ped rider;
                // A throwing CreatePedOnSeat skips only that seat, so the crew may end up smaller.
                try
                {
                    rider = vehicle.CreatePedOnSeat(seat, riderModel);
                }
                catch (ArgumentException)
                {
                    riderModel.MarkAsNoLongerNeeded();
                    continue;
                }
                riderModel.MarkAsNoLongerNeeded();
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, rider.Handle, true, true);
                // Riders ignore ambient events and keep their tasks until OnExit lifts both
                // settings.
                rider.BlockPermanentEvents = true;
                Function.Call(Hash.SET_PED_KEEP_TASK, rider.Handle, true);
                PedUtils.ApplyGangRelationship(rider, profile);
                PedUtils.ApplyLoadout(rider, profile, false, null);
                riders.Add(rider);
                // Only the rider on the driver seat becomes leader. If that rider's model fails to
                // load or seat creation throws, there is no leader and the whole spawn reports
                // failure even though other riders exist.
                if (i == 0) leader = rider;
            }

            return leader != null;
        }

        /// <summary>
        /// With one or zero models no random number is drawn; the caller already rejects an empty
        /// list.
        /// </summary>
        private static int SelectRandomModelIndex(int count)
        {
            if (count <= 1) return 0;
            return _random.Next(count);
        }

        /// <summary>
        /// Usable means existing, not destroyed and still drivable.
        /// </summary>
        private static bool IsVehicleUsable(Vehicle vehicle)
        {
            return vehicle != null && vehicle.Exists() && !vehicle.IsDead && vehicle.IsDriveable;
        }

        /// <summary>
        /// Lazy sequence over the current list contents, main crew first, then escort. Entries may
        /// be null or deleted, so callers check each one.
        /// </summary>
        private IEnumerable<Ped> Peds()
        {
            foreach (Ped ped in _driverPeds) yield return ped;
            foreach (Ped ped in _escortPeds) yield return ped;
        }

        /// <summary>
        /// Restarts the boarding idle window whenever the given ped has moved more than 0.25 m from
        /// the last stored position.
        /// </summary>
        private void TickCleanup(Ped ped)
        {
            if (ped.Position.DistanceTo(_lastObservedTargetPosition) > ProgressThreshold)
            {
                _lastObservedTargetPosition = ped.Position;
                _watchStartedAt = Game.GameTime;
            }
        }

        /// <summary>
        /// Hands both crews and both cars back to the game; the flag makes a second call do
        /// nothing.
        /// </summary>
        public override void OnExit()
        {
            if (_cleanupCompleted) return;

            _cleanupCompleted = true;

            foreach (Ped ped in Peds())
            {
                if (ped == null || !ped.Exists()) continue;
                ped.BlockPermanentEvents = false;
                Function.Call(Hash.SET_PED_KEEP_TASK, ped.Handle, false);
                // Set so the peds keep their current tasks after they are marked as no longer
                // needed.
                ped.KeepTaskWhenMarkedAsNoLongerNeeded = true;
                ped.MarkAsNoLongerNeeded();
            }

            if (_targetVehicle != null && _targetVehicle.Exists()) PedQuery.ReleaseVehicle(_targetVehicle, _config, null, false);
            if (_escortVehicle != null && _escortVehicle.Exists()) PedQuery.ReleaseVehicle(_escortVehicle, _config, null, false);
        }

        /// <summary>
        /// A normal pickup runs Approach, Board, Depart; Fight is entered from Approach or Board
        /// when combat is detected.
        /// </summary>
        private enum PickupPhase
        {
            Approach = 0,
            Board = 1,
            Depart = 2,
            Fight = 3,
        }
    }
}
