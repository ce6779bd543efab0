/*
 * Drives a vehicle crew toward a target ped, puts them out on foot to fight, then reboards them
 * and drives to an escape point. Process runs one phase per tick in the order Driving,
 * Dismounting, Combat, Remounting, Departing. Assault mode gives the crew combat orders against
 * one target. Sniper mode spreads a single-shot weapon over a few peds near that target. Per-ped
 * dictionaries keyed by handle hold retry times and attempt counts, and a ped over the limit is
 * abandoned for the rest of the state. A hold callback can park the vehicle, and a speed callback
 * can override the speed of every drive task. OnEnter captures the vehicle, the seats, the anchor
 * and the escape point that every later phase relies on, so it must run before Process; OnExit
 * hands the crew and vehicle back to the game.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Native;
using GTA.Math;
using InteractV;
using InteractV.Runtime;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using Localization;
using Support;

namespace Interactions2
{
    /// <summary>
    /// Etat conducteur : amène l'équipage près de la cible, le fait descendre,
    /// combat à pied (ou tir de précision sur les membres du gang proches),
    /// puis fait remonter l'équipage et repart.
    /// </summary>
    [StateAction("DISMOUNT_ASSAULT")]
    [EditorInfo("Descente à pied (véhicule)", "Vehicles")]
    internal class DismountAssaultState : StateBase
    {
        /// <summary>
        /// Assault issues repeated combat orders against _target. Sniper arms each crew member with
        /// _weaponModel and spreads them over up to MaxSniperTargets peds near the target.
        /// </summary>
        public enum DismountMode { Assault, Sniper }

        /// <summary>
        /// Modes by the scene's crew kind: a neutral crew snipes with the step's weapon, a gang
        /// crew dismounts and fights the target gang.
        /// </summary>
        public static class AssaultMode
        {
            public const DismountMode Neutral = DismountMode.Sniper;
            public const DismountMode Gang = DismountMode.Assault;
        }

        /// <summary>Mode of an ambush crew: the default assault.</summary>
        public static class AmbushStance
        {
            public const DismountMode Default = DismountMode.Assault;
        }

        /// <summary>
        /// Modes of a gang response crew: Sniper snipes with the strategy's weapon (no target gang), Assault
        /// assaults the rival gang.
        /// </summary>
        public static class GangResponseStance
        {
            public const DismountMode Sniper = DismountMode.Sniper;
            public const DismountMode Assault = DismountMode.Assault;
        }
        /// <summary>
        /// TryDismountOnFoot jumps straight from Driving to Combat. BeginRemount can be entered
        /// from Driving, Dismounting or Combat through a recall, a lost target, a finished fight or
        /// a replacement driver.
        /// </summary>
        private enum Phase { Driving, Dismounting, Combat, Remounting, Departing }

        /// <summary>
        /// Firing-pattern hashes passed straight to SET_PED_FIRING_PATTERN and
        /// TASK_SHOOT_AT_ENTITY: the first is used for assault crews, the second for sniper crews.
        /// </summary>
        private const uint FullAutoPattern = 3337513804u;
        private const uint SingleShotPattern = 1566631136u;
        /// <summary>
        /// Driving-style flags used for every drive and zero-speed cruise task unless
        /// _speedOverride supplies its own style.
        /// </summary>
        private const int DriveStyle = 786478;
        private const int ShootRate = 1000;
        /// <summary>
        /// Stop distance for assault crews when the constructor receives a stop distance of zero or
        /// less.
        /// </summary>
        private const float DefaultStopDistance = 14f;
        private const float EscapeArrivalRadius = 25f;
        /// <summary>
        /// TryDismountOnFoot refuses to start combat when the first usable crew member is farther
        /// than this from the target.
        /// </summary>
        private const float MaxDismountRange = 80f;
        private const int CombatMovement = 3;
        /// <summary>
        /// All *Ms values are milliseconds compared against Game.GameTime.
        /// </summary>
        private const int ReportIntervalMs = 2500;
        /// <summary>
        /// While Departing, the state ends once the vehicle is farther than this from _anchor.
        /// </summary>
        private const float LeashDistance = 130f;
        private const float GangSearchRadius = 60f;
        private const int TargetRefreshMs = 1000;
        /// <summary>
        /// RefreshTarget issues a new drive task only when the target has moved more than this from
        /// the last issued destination.
        /// </summary>
        private const float RedirectDistance = 8f;
        private const int RetryIntervalMs = 2500;
        private const int StaleLogIntervalMs = 15000;
        /// <summary>
        /// StillDistance, ProgressEpsilon and StillSpeed are the thresholds ReportDriveProgress
        /// uses to classify movement between two reports.
        /// </summary>
        private const float StillDistance = 0.75f;
        private const float ProgressEpsilon = 1f;
        private const float StillSpeed = 0.5f;
        /// <summary>
        /// Departure stuck check: every 2500 ms, a move under StuckDistance counts as stuck; more
        /// than MaxStuckChecks stuck checks in a row end the state.
        /// </summary>
        private const int StuckCheckIntervalMs = 2500;
        private const int MaxStuckChecks = 4;
        private const float StuckDistance = 3f;
        /// <summary>
        /// Exit and board retries: attempts 1 to 4 reissue the order, and the fifth due attempt
        /// abandons the ped.
        /// </summary>
        private const int MaxAttempts = 4;
        /// <summary>
        /// On a two-wheeled vehicle, a driver farther than this from the vehicle during remount
        /// makes the crew abandon it.
        /// </summary>
        private const float DriverReachDistance = 15f;
        private const int HeadBone = 31086;
        private const int SniperIntervalMs = 900;
        private const int GoToEntityTask = 178;
        /// <summary>
        /// Sniper settings: peds without line of sight walk to within SniperApproachDistance at
        /// SniperApproachSpeed, and targets are gathered within SniperTargetRadius of the main
        /// target.
        /// </summary>
        private const float SniperApproachDistance = 8f;
        private const float SniperApproachSpeed = 2f;
        private const float SniperTargetRadius = 15f;
        private const int MaxSniperTargets = 4;
        /// <summary>
        /// A sniper target farther than this from the reference position, with no on-foot crew
        /// member able to see it, is dropped for good.
        /// </summary>
        private const float EngagementRange = 90f;

        /// <summary>
        /// Combat attribute ids, each enabled with SET_PED_COMBAT_ATTRIBUTES for assault crews in
        /// PrepareCrew.
        /// </summary>
        private static readonly int[] CombatAttributes = new int[] { 46, 5, 2, 1, 78, 58, 13, 80, 83, 15, 50 };

        /// <summary>
        /// The caller's crew list, which may include the driver; a null list becomes empty. Every
        /// phase loops over it and skips null, missing or dead entries.
        /// </summary>
        private readonly List<Ped> _crew;
        private readonly Config _config;
        private readonly GangId _targetGang;
        /// <summary>
        /// Polled every tick. While it returns true in Driving or Departing, the vehicle cruises at
        /// zero speed and the rest of Process is skipped.
        /// </summary>
        private readonly Func<bool> _holdDriving;
        /// <summary>
        /// When set, its speed and driving style replace the ones passed to each drive task.
        /// _appliedSpeedOverride keeps the last pair issued, so Process can reissue the task when
        /// the callback's answer changes.
        /// </summary>
        private readonly Func<(float Speed, VehicleDrivingFlags DrivingStyle)> _speedOverride;
        private bool _holding;
        private (float Speed, VehicleDrivingFlags DrivingStyle)? _appliedSpeedOverride;
        /// <summary>
        /// Set by RequestReplan and consumed only in Driving, Dismounting or Combat; in later
        /// phases it stays pending.
        /// </summary>
        private bool _recallRequested;
        private readonly DismountMode _mode;
        private readonly string _weaponModel;
        private readonly float _stopDistance;
        private readonly float _approachSpeed;
        private readonly float _escapeSpeed;
        /// <summary>
        /// Starts as the given entity (null when it is not a ped), and FindGangTarget may replace
        /// it or set it to null.
        /// </summary>
        private Ped _target;
        private bool _calloutPlayed;
        private Vector3 _escapePoint;
        /// <summary>
        /// The initial target position, or the vehicle position when there is no target. It stays
        /// fixed and centres gang searches, fleeing, the leash check and the escape direction.
        /// </summary>
        private Vector3 _anchor;
        private Vehicle _vehicle;
        private Ped _driver;

        /// <summary>
        /// Diagnostics for the approach drive, updated only by ReportDriveProgress and DriveTo.
        /// </summary>
        private int _nextProgressReport;
        private int _nextStaleLog;
        private Vector3 _lastProgressPosition;
        /// <summary>
        /// float.MaxValue means no earlier measurement, so the first report counts as zero
        /// progress.
        /// </summary>
        private float _lastProgressDistance = float.MaxValue;
        private string _lastMovementState;
        /// <summary>
        /// Text of the last DriveTo outcome, shown in logs together with the count of drive tasks
        /// actually issued.
        /// </summary>
        private string _driveTaskStatus = StringTable.PooledText12817();
        private int _driveTaskCount;

        private Phase _phase;
        private int _phaseStartTime;
        private int _nextCombatOrder;
        private int _nextTargetRefresh;
        /// <summary>
        /// Zero means no drive task has been issued yet, so RefreshTarget always issues one.
        /// </summary>
        private Vector3 _driveDestination = Vector3.Zero;
        private bool _departureStarted;
        /// <summary>
        /// Zero means the position is unknown, so the first departure check counts as moved.
        /// </summary>
        private Vector3 _departureLastPosition;
        private int _nextDepartureCheck;
        private int _departureStuckCount;
        private bool _departureRerouted;

        private int _nextSniperTick;
        private int _sniperShots;
        /// <summary>
        /// Assignment happens once, on the first sniper tick. Until then AllSniperTargetsGone
        /// reports false, so Combat cannot end before targets exist.
        /// </summary>
        private bool _sniperTargetsAssigned;
        /// <summary>
        /// Shooter handle → the ped that shooter fires at.
        /// </summary>
        private readonly Dictionary<int, Ped> _sniperTargets = new Dictionary<int, Ped>();
        /// <summary>
        /// Targets dropped by IsTargetAbandoned; entries are never removed, so a dropped target
        /// stays dropped.
        /// </summary>
        private readonly HashSet<int> _abandonedTargets = new HashSet<int>();
        /// <summary>
        /// Searcher handle → the weapon-pickup sub-state that UpdatePickupSearches drives by hand.
        /// </summary>
        private readonly Dictionary<int, StateSearchBody> _pickupSearches = new Dictionary<int, StateSearchBody>();

        private readonly DestinationBlipController _destinationBlip = new DestinationBlipController();
        /// <summary>
        /// Seat each crew member held in OnEnter, so the remount puts them back there; peds without
        /// an entry board any seat.
        /// </summary>
        private readonly Dictionary<int, VehicleSeat> _originalSeats = new Dictionary<int, VehicleSeat>();
        /// <summary>
        /// Next retry time and attempt count per ped handle. Board and exit use separate
        /// dictionaries, and each is cleared when its phase begins.
        /// </summary>
        private readonly Dictionary<int, int> _boardRetryAt = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _exitRetryAt = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _exitAttempts = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _boardAttempts = new Dictionary<int, int>();
        /// <summary>
        /// Peds that failed MaxAttempts exits or boards. Dismount, remount and AllCrewAboard skip
        /// them, and the set is never cleared.
        /// </summary>
        private readonly HashSet<int> _abandonedPeds = new HashSet<int>();
        /// <summary>
        /// Starts true and changes only in FindGangTarget. With no target gang it stays true, so a
        /// dead given target does not end Driving.
        /// </summary>
        private bool _targetFound = true;

        public override string DisplayName => StringTable.PooledText12816();

        public override Color DebugColor => Color.DarkOrange;

        /// <summary>
        /// Becomes true when combat on foot starts; nothing in this class sets it back.
        /// </summary>
        public bool IsExiting { get; private set; }

        /// <summary>
        /// True once any sniper shot order has been issued.
        /// </summary>
        public bool HasActivePeds => _sniperShots > 0;

        public void RequestReplan() => _recallRequested = true;

        /// <summary>
        /// Owned handles are the live members of _crew as reported by StateBase.LiveHandles.
        /// </summary>
        public override IReadOnlyCollection<int> OwnedCrewHandles => InteractEngine.GTA.Fsm.StateBase.LiveHandles(_crew);

        /// <summary>
        /// Sniper mode takes at least 20 as stop distance, with 50 when none is given: 0 → 50, 10 →
        /// 20, 60 → 60. Assault uses the given value, or DefaultStopDistance for 0 or less. A blank
        /// weapon model falls back to a default name; otherwise it is trimmed.
        /// </summary>
        public DismountAssaultState(Ped driver, int duration, List<Ped> crew, Entity target,
            Vector3 escapePoint, Config config, GangId targetGang, float approachSpeed = 25f, float escapeSpeed = 50f,
            DismountMode mode = DismountMode.Assault, string weaponModel = "WEAPON_SNIPERRIFLE", float stopDistance = 0f,
            Func<bool> holdDriving = null, Func<(float Speed, VehicleDrivingFlags DrivingStyle)> speedOverride = null)
            : base(driver, duration)
        {
            _holdDriving = holdDriving;
            _speedOverride = speedOverride;
            _crew = crew ?? new List<Ped>();
            _target = target as Ped;
            _targetGang = targetGang;
            _escapePoint = escapePoint;
            _config = config;
            _approachSpeed = approachSpeed;
            _escapeSpeed = escapeSpeed;
            _mode = mode;
            _weaponModel = string.IsNullOrWhiteSpace(weaponModel) ? StringTable.PooledText6487() : weaponModel.Trim();
            _stopDistance = mode == DismountMode.Sniper
                ? Math.Max(20f, stopDistance > 0f ? stopDistance : 50f)
                : stopDistance > 0f ? stopDistance : DefaultStopDistance;
        }

        public override void OnEnter()
        {
            // The state's ped must already be seated in a vehicle, and that vehicle becomes the
            // one the whole state works with.
            if (Ped == null || !Ped.Exists() || !Ped.IsInVehicle())
            {
                IsDone = true;
                return;
            }

            _vehicle = Ped.CurrentVehicle;
            if (_vehicle == null || !_vehicle.Exists())
            {
                IsDone = true;
                return;
            }

            _driver = Ped;
            // Seat -1 is the driver seat, so the loop covers the driver seat plus passenger seats
            // 0 to PassengerCapacity - 1, and records only peds that are in _crew.
            for (int seat = -1; seat < _vehicle.PassengerCapacity; seat++)
            {
                Ped occupant = _vehicle.GetPedOnSeat((VehicleSeat)seat);
                if (occupant != null && occupant.Exists() && _crew.Contains(occupant))
                {
                    _originalSeats[occupant.Handle] = (VehicleSeat)seat;
                }
            }

            _anchor = _target != null && _target.Exists() ? _target.Position : _vehicle.Position;
            // May swap the given target for a gang member near the anchor before the first drive
            // task is aimed.
            FindGangTarget();
            UpdateDestinationBlip();
            _nextTargetRefresh = Game.GameTime + TargetRefreshMs;

            // With no escape point, it is placed 250 units from the anchor on the horizontal line
            // from anchor to vehicle. Example: anchor (0,0), vehicle (100,0) → escape (250,0). A
            // vehicle within 0.1 of the anchor gets a random direction.
            if (_escapePoint == Vector3.Zero)
            {
                Vector3 away = _vehicle.Position - _anchor;
                away.Z = 0f;
                away = away.Length() > 0.1f ? away.Normalized : Vector3.RandomXY();
                _escapePoint = _anchor + away * 250f;
            }

            // Loadouts and combat settings are applied while still driving, so the crew is armed
            // before anyone steps out.
            PrepareCrew();
            DriveTo(GetTargetPosition(), _approachSpeed, _stopDistance);
            _phase = Phase.Driving;
            _phaseStartTime = Game.GameTime;
            _lastProgressPosition = _vehicle.Position;
            _lastProgressDistance = _vehicle.Position.DistanceTo(GetTargetPosition());
            _nextProgressReport = Game.GameTime + ReportIntervalMs;
            // Setting the stale-log time to now lets the first non-progress report log at once.
            _nextStaleLog = Game.GameTime;
            Status = StringTable.PooledText12818();
            DebugUtils.Log(_config,
                string.Format(StringTable.PooledText12819(), Ped.Handle, _vehicle.Handle) +
                string.Format(StringTable.PooledText12820(), _crew.Count, DescribeTarget()) +
                string.Format(StringTable.PooledText12821(), _lastProgressDistance, _stopDistance) +
                string.Format(StringTable.PooledText12822(), _driveTaskStatus, _driveTaskCount, _vehicle.Speed));
        }

        public override void Process()
        {
            int now = Game.GameTime;
            // Evaluated once per tick and shared by the hold logic and the phase branches below.
            bool vehicleUsable = _vehicle != null && _vehicle.Exists() && _vehicle.IsDriveable;

            // Losing the driver ends the state unless TryReplaceDriver finds a live crew member,
            // which also starts the remount.
            if ((_driver == null || !_driver.Exists() || _driver.IsDead) && !TryReplaceDriver(now))
            {
                ReleaseCrew();
                IsDone = true;
                return;
            }

            // Targets are re-searched only while approaching or fighting; remount and departure
            // keep the last one.
            if (_phase == Phase.Driving || _phase == Phase.Combat)
            {
                RefreshTarget(now);
            }

            // Handled only when the hold value changes. Starting a hold parks the vehicle with a
            // zero-speed cruise, and ending one reissues the current phase's drive task.
            bool holding = _holdDriving != null && _holdDriving() && (_phase == Phase.Driving || _phase == Phase.Departing);
            if (holding != _holding)
            {
                _holding = holding;
                if (holding)
                {
                    if (_driver != null && _driver.Exists() && _driver.IsInVehicle() && vehicleUsable)
                    {
                        _driver.Task.CruiseWithVehicle(_vehicle, 0f, (VehicleDrivingFlags)DriveStyle);
                    }
                }
                else if (_phase == Phase.Driving)
                {
                    DriveTo(GetTargetPosition(), _approachSpeed, _stopDistance);
                }
                else if (_phase == Phase.Departing)
                {
                    DriveTo(_escapePoint, _escapeSpeed, EscapeArrivalRadius);
                }
            }

            // Runs only after an override has been applied once. Driving reuses _driveDestination
            // instead of the target's live position.
            if (!holding && _speedOverride != null && _appliedSpeedOverride.HasValue)
            {
                if (_phase == Phase.Driving || _phase == Phase.Departing)
                {
                    var current = _speedOverride();
                    var applied = _appliedSpeedOverride.Value;
                    if (applied.Speed != current.Speed || applied.DrivingStyle != current.DrivingStyle)
                    {
                        DebugUtils.Log(_config, string.Format(StringTable.PooledText12823(), applied.Speed, current.Speed, _phase));
                        if (_phase == Phase.Driving)
                        {
                            DriveTo(_driveDestination, _approachSpeed, _stopDistance);
                        }
                        else
                        {
                            DriveTo(_escapePoint, _escapeSpeed, EscapeArrivalRadius);
                        }
                    }
                }
            }

            // While holding, recall requests and all phase logic wait.
            if (holding)
            {
                return;
            }

            if (_recallRequested)
            {
                if (_phase == Phase.Driving || _phase == Phase.Dismounting || _phase == Phase.Combat)
                {
                    _recallRequested = false;
                    BeginRemount(now);
                }
            }

            switch (_phase)
            {
                case Phase.Driving:
                    // If the vehicle is lost on the approach, the crew may continue on foot;
                    // otherwise the state ends.
                    if (!vehicleUsable || !Ped.IsInVehicle())
                    {
                        if (!TryDismountOnFoot(now))
                        {
                            IsDone = true;
                            return;
                        }
                    }
                    else
                    {
                        // Remounting starts only when the target is unusable and the last gang
                        // search found nobody.
                        if (!(_target != null && _target.Exists() && !_target.IsDead) && !_targetFound)
                        {
                            DebugUtils.Log(_config, StringTable.PooledText12824());
                            Status = StringTable.PooledText12825();
                            BeginRemount(now);
                            return;
                        }

                        float distance = _vehicle.Position.DistanceTo(GetTargetPosition());
                        ReportDriveProgress(now, distance);
                        // Dismounting starts 4 units beyond the stop distance, so an assault crew
                        // with the default 14 dismounts at 18 or closer.
                        if (distance <= _stopDistance + 4f)
                        {
                            BeginDismount(now);
                            return;
                        }
                    }
                    break;

                case Phase.Dismounting:
                    // True once no tracked, non-abandoned crew member is left in a vehicle; it
                    // then switches to Combat, applies combat movement and plays the callout.
                    bool allOut = UpdateDismount(now);
                    if (allOut)
                    {
                        _phase = Phase.Combat;
                        _phaseStartTime = now;
                        _nextCombatOrder = 0;
                        IsExiting = true;
                        Status = StringTable.PooledText12826();
                        MovementControl.ApplyCombatMovement(_crew, CombatMovement);
                        PlayCallout();
                        if (_mode == DismountMode.Sniper)
                        {
                            string targetText = _target == null || !_target.Exists()
                                ? StringTable.PooledText4579()
                                : _target.Handle.ToString();
                            DebugUtils.Log(_config, string.Format(StringTable.PooledText12827(), targetText,
                                _target != null && _target.Exists() && !_target.IsDead, allOut));
                            return;
                        }
                    }
                    break;

                case Phase.Combat:
                    // Sniper combat ends when every assigned target is gone or abandoned; assault
                    // ends when _target is no longer alive by IsAlive.
                    if (_mode == DismountMode.Sniper ? AllSniperTargetsGone() : IsTargetDown())
                    {
                        if (_mode == DismountMode.Sniper)
                        {
                            DebugUtils.Log(_config, string.Format(StringTable.PooledText12828(), HasActivePeds ? 1 : 0, now - _phaseStartTime));
                        }
                        else
                        {
                            DebugUtils.Log(_config, StringTable.PooledText12829() + string.Format(StringTable.PooledText12830(), _anchor.X, _anchor.Y));
                        }
                        BeginRemount(now);
                        return;
                    }
                    // Pickup searches run before combat orders, so UpdateCombat skips peds that
                    // have just started a search.
                    UpdatePickupSearches();
                    UpdateCombat(now);
                    return;

                case Phase.Remounting:
                {
                    if (!vehicleUsable)
                    {
                        IsDone = true;
                        return;
                    }

                    Ped skip = null;
                    // On two-wheeled vehicles the driver is handled by UpdateDriverReturn, which
                    // may abandon the vehicle and end the state, and UpdateRemount then skips that
                    // driver.
                    if (PedVehicleActions.IsTwoWheeled(_vehicle))
                    {
                        if (UpdateDriverReturn())
                        {
                            skip = _driver;
                        }
                        if (IsDone)
                        {
                            return;
                        }
                    }

                    UpdateRemount(now, skip);
                    // Departure needs the driver seated in this vehicle and every live,
                    // non-abandoned crew member aboard it.
                    bool driverSeated = _driver != null && _driver.Exists() && _driver.IsInVehicle()
                        && _driver.CurrentVehicle?.Handle == _vehicle.Handle;
                    if (driverSeated && AllCrewAboard())
                    {
                        BeginDeparture();
                        return;
                    }
                    break;
                }

                case Phase.Departing:
                {
                    bool driverAboard = _driver != null && _driver.Exists() && _driver.IsInVehicle();
                    if (!vehicleUsable || !driverAboard)
                    {
                        IsDone = true;
                        return;
                    }

                    if (!_departureStarted)
                    {
                        BeginDeparture();
                    }

                    UpdateDeparture(now);
                    if (IsDone)
                    {
                        return;
                    }

                    // Leash: a departure that ends up more than LeashDistance from the anchor
                    // finishes the state.
                    if (_vehicle.Position.DistanceTo(_anchor) > LeashDistance)
                    {
                        IsDone = true;
                        Status = StringTable.PooledText8271();
                        return;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// A missing target falls back to the anchor; a dead target that still exists still gives
        /// its own position.
        /// </summary>
        private Vector3 GetTargetPosition()
        {
            if (_target == null || !_target.Exists())
            {
                return _anchor;
            }
            return _target.Position;
        }

        /// <summary>
        /// Short target description used only in log lines.
        /// </summary>
        private string DescribeTarget()
        {
            if (_target == null)
            {
                return StringTable.TextSlot104();
            }
            if (!_target.Exists())
            {
                return StringTable.PooledText10540();
            }
            return string.Format(StringTable.PooledText12831(), _target.Handle, _target.IsInVehicle(), _target.IsDead);
        }

        /// <summary>
        /// Runs every ReportIntervalMs and classifies movement in order. The driver may be out of
        /// the vehicle, or the vehicle still (speed ≤ 0.5 and moved &lt; 0.75). Otherwise it is
        /// closing in (distance cut by ≥ 1), moving without closing in, or none of these. Example:
        /// last distance 60, now 55 → progress 5 → closing in.
        /// </summary>
        private void ReportDriveProgress(int now, float distance)
        {
            if (now < _nextProgressReport) return;
            _nextProgressReport = now + ReportIntervalMs;

            float moved = _vehicle.Position.DistanceTo(_lastProgressPosition);
            float progress = _lastProgressDistance == float.MaxValue ? 0f : _lastProgressDistance - distance;
            string movementState;
            if (_driver == null || !_driver.Exists() || !_driver.IsInVehicle(_vehicle)) movementState = StringTable.PooledText12832();
            else if (_vehicle.Speed <= StillSpeed && moved < StillDistance) movementState = StringTable.PooledText11630();
            else if (progress >= ProgressEpsilon) movementState = StringTable.PooledText12833();
            else if (moved >= StillDistance) movementState = StringTable.PooledText12834();
            else movementState = StringTable.PooledText12835();

            Status = string.Format(StringTable.PooledText12836(), distance, _vehicle.Speed, movementState);
            bool stateChanged = !string.Equals(movementState, _lastMovementState, StringComparison.Ordinal);
            // Any state other than closing in is logged again every StaleLogIntervalMs even when
            // unchanged; a change of state always logs.
            bool staleProgress = !string.Equals(movementState, StringTable.PooledText12833(), StringComparison.Ordinal) && now >= _nextStaleLog;
            if (stateChanged || staleProgress)
            {
                string driverText = _driver?.Handle.ToString() ?? StringTable.TextSlot104();
                DebugUtils.Log(_config, string.Concat(
                    StringTable.PooledText12837(),
                    movementState,
                    StringTable.PooledText12838(),
                    driverText,
                    StringTable.TextSlot51(),
                    string.Format(StringTable.PooledText12839(), _vehicle.Handle, DescribeTarget(), distance),
                    string.Format(StringTable.PooledText12840(), moved, progress, _vehicle.Speed),
                    string.Format(StringTable.PooledText12841(), _driveTaskStatus, _driveTaskCount)));
                _nextStaleLog = now + StaleLogIntervalMs;
            }

            // The baseline moves on every report, so progress and moved always cover one report
            // interval.
            _lastMovementState = movementState;
            _lastProgressPosition = _vehicle.Position;
            _lastProgressDistance = distance;
        }

        /// <summary>
        /// Played at most once per state instance, by the first live non-player crew member.
        /// </summary>
        private void PlayCallout()
        {
            if (_calloutPlayed) return;
            _calloutPlayed = true;
            foreach (Ped member in _crew)
            {
                if (member != null && member.Exists() && !member.IsDead && !member.IsPlayer)
                {
                    PedSpeech.PlaySpeech(member, StringTable.PooledText6531(), StringTable.TextSlot1102());
                    return;
                }
            }
        }

        /// <summary>
        /// Used when the vehicle fails during Driving. It needs a live target and the first live
        /// non-player crew member within MaxDismountRange of it. Crew still in any vehicle are told
        /// to leave, and the phase jumps to Combat without Dismounting.
        /// </summary>
        private bool TryDismountOnFoot(int now)
        {
            if (_target == null || !_target.Exists() || _target.IsDead)
            {
                return false;
            }

            Ped first = null;
            foreach (Ped member in _crew)
            {
                if (member != null && member.Exists() && !member.IsDead && !member.IsPlayer)
                {
                    first = member;
                    break;
                }
            }

            if (first == null)
            {
                return false;
            }

            float distance = first.Position.DistanceTo(_target.Position);
            if (distance > MaxDismountRange)
            {
                return false;
            }

            foreach (Ped member in _crew)
            {
                if (member != null && member.Exists() && !member.IsDead && member.IsInVehicle())
                {
                    PedUtils.TaskLeaveVehicle(_config, member, member.CurrentVehicle, 0, StringTable.PooledText12842());
                }
            }

            _phase = Phase.Combat;
            _phaseStartTime = now;
            _nextCombatOrder = 0;
            IsExiting = true;
            Status = StringTable.PooledText12843();
            MovementControl.ApplyCombatMovement(_crew, CombatMovement);
            PlayCallout();
            DebugUtils.Log(_config, string.Format(StringTable.PooledText12844(), distance));
            return true;
        }

        /// <summary>
        /// Clears the exit retry data, so the first UpdateDismount tick reissues the exit at once
        /// as attempt 1.
        /// </summary>
        private void BeginDismount(int now)
        {
            _destinationBlip.ClearDestination();
            _phase = Phase.Dismounting;
            _phaseStartTime = now;
            Status = StringTable.PooledText11710();
            _exitRetryAt.Clear();
            _exitAttempts.Clear();
            foreach (Ped member in _crew)
            {
                if (member != null && member.Exists() && !member.IsDead && member.IsInVehicle())
                {
                    PedUtils.TaskLeaveVehicle(_config, member, _vehicle, 0, StringTable.PooledText12845());
                }
            }
        }

        /// <summary>
        /// Each ped still inside retries every RetryIntervalMs. Timeline from BeginDismount:
        /// attempts at 0, 2.5, 5 and 7.5 s reissue the exit, and the due check at 10 s abandons the
        /// ped. Dead, missing and abandoned peds never block the result.
        /// </summary>
        private bool UpdateDismount(int now)
        {
            bool allOut = true;
            foreach (Ped member in _crew)
            {
                if (member == null || !member.Exists() || member.IsDead || !member.IsInVehicle() || _abandonedPeds.Contains(member.Handle))
                {
                    continue;
                }

                allOut = false;
                if (_exitRetryAt.TryGetValue(member.Handle, out int retryAt) && now < retryAt)
                {
                    continue;
                }

                _exitRetryAt[member.Handle] = now + RetryIntervalMs;
                int attempts = _exitAttempts.TryGetValue(member.Handle, out int previous) ? previous + 1 : 1;
                _exitAttempts[member.Handle] = attempts;
                if (attempts > MaxAttempts)
                {
                    _abandonedPeds.Add(member.Handle);
                    DebugUtils.Log(_config, string.Format(StringTable.PooledText12846(), MaxAttempts, member.Handle));
                    allOut = true;
                }
                else
                {
                    PedUtils.TaskLeaveVehicle(_config, member, member.CurrentVehicle, 0, StringTable.PooledText12847());
                }
            }
            return allOut;
        }

        /// <summary>
        /// Stops pickup searches and sends each live, non-abandoned ped on foot back to its
        /// recorded seat with a 60000 ms timeout. Only peds given a retry time here are retried
        /// later by UpdateRemount.
        /// </summary>
        private void BeginRemount(int now)
        {
            StopPickupSearches();
            _phase = Phase.Remounting;
            _phaseStartTime = now;
            _boardRetryAt.Clear();
            _boardAttempts.Clear();
            Status = StringTable.PooledText6178();
            foreach (Ped member in _crew)
            {
                if (member == null || !member.Exists() || member.IsDead || _abandonedPeds.Contains(member.Handle) || member.IsInVehicle())
                {
                    continue;
                }

                VehicleSeat seat = _originalSeats.TryGetValue(member.Handle, out VehicleSeat saved) ? saved : VehicleSeat.Any;
                member.Task.ClearAll();
                member.BlockPermanentEvents = true;
                PedVehicleActions.SeatPedInVehicle(member, _vehicle, seat, 60000, 2f);
                _boardRetryAt[member.Handle] = now + RetryIntervalMs;
            }
        }

        /// <summary>
        /// Each ped not in _vehicle with a due retry gets a new retry time. Peds entering or
        /// ragdolling have their counter reset to 0, because that counts as progress. Others count
        /// an attempt and are reseated, or abandoned after MaxAttempts.
        /// </summary>
        private void UpdateRemount(int now, Ped skip = null)
        {
            foreach (Ped member in _crew)
            {
                if (member == null || !member.Exists() || member.IsDead || member.IsInVehicle(_vehicle))
                {
                    continue;
                }
                if (skip != null && member.Handle == skip.Handle)
                {
                    continue;
                }
                if (_abandonedPeds.Contains(member.Handle) || !_boardRetryAt.TryGetValue(member.Handle, out int retryAt) || now < retryAt)
                {
                    continue;
                }

                _boardRetryAt[member.Handle] = now + RetryIntervalMs;
                if (PedVehicleActions.IsEnteringVehicle(member) || PedVehicleActions.IsPedRagdolling(member))
                {
                    _boardAttempts[member.Handle] = 0;
                    continue;
                }

                int attempts = _boardAttempts.TryGetValue(member.Handle, out int previous) ? previous + 1 : 1;
                _boardAttempts[member.Handle] = attempts;
                if (attempts > MaxAttempts)
                {
                    _abandonedPeds.Add(member.Handle);
                    DebugUtils.Log(_config, string.Format(StringTable.PooledText12848(), MaxAttempts, member.Handle));
                }
                else
                {
                    VehicleSeat seat = _originalSeats.TryGetValue(member.Handle, out VehicleSeat saved) ? saved : VehicleSeat.Any;
                    PedVehicleActions.SeatPedInVehicle(member, _vehicle, seat, 60000, 2f);
                    DebugUtils.Log(_config, string.Format(StringTable.PooledText12849(), member.Handle, _vehicle.Handle, attempts));
                }
            }
        }

        /// <summary>
        /// Returns true when this method handles the driver this tick; it returns false when the
        /// driver is missing or dead, or already in the vehicle. A wrecked or undriveable vehicle,
        /// or a driver beyond DriverReachDistance, makes the crew abandon the vehicle and ends the
        /// state.
        /// </summary>
        private bool UpdateDriverReturn()
        {
            Ped driver = _driver;
            if (driver == null || !driver.Exists() || driver.IsDead)
            {
                return false;
            }
            if (driver.IsInVehicle(_vehicle))
            {
                return false;
            }

            if (_vehicle.IsDead || !_vehicle.IsDriveable || !(_vehicle.Position.DistanceTo(driver.Position) <= DriverReachDistance))
            {
                DebugUtils.Log(_config, string.Format(StringTable.PooledText12850(), driver.Handle, _vehicle.Handle) +
                    string.Format(StringTable.PooledText12851(), _vehicle.IsDead, _vehicle.IsDriveable));
                AbandonVehicle();
                IsDone = true;
                return true;
            }

            // A ragdolling driver is left alone until they recover, but still counts as handled.
            if (PedVehicleActions.IsPedRagdolling(driver))
            {
                return true;
            }

            if (!PedVehicleActions.IsEnteringVehicle(driver))
            {
                driver.Task.ClearAll();
                PedVehicleActions.SeatPedInVehicle(driver, _vehicle, VehicleSeat.Driver, 60000, 1f);
                DebugUtils.Log(_config, string.Format(StringTable.PooledText12852(), driver.Handle));
            }
            return true;
        }

        /// <summary>
        /// Frees each live crew member, makes them leave any vehicle and flee 150 units from the
        /// anchor for 20000 ms.
        /// </summary>
        private void AbandonVehicle()
        {
            foreach (Ped member in _crew)
            {
                if (member == null || !member.Exists() || member.IsDead) continue;
                member.BlockPermanentEvents = false;
                if (member.IsInVehicle())
                {
                    PedUtils.TaskLeaveVehicle(_config, member, member.CurrentVehicle, 0, StringTable.PooledText12853());
                }
                Function.Call(Hash.TASK_SMART_FLEE_COORD, member.Handle, _anchor.X, _anchor.Y, _anchor.Z, 150f, 20000, false, false);
            }
        }

        /// <summary>
        /// Dead, missing and abandoned members are ignored, so an empty or fully abandoned crew
        /// counts as aboard.
        /// </summary>
        private bool AllCrewAboard()
        {
            foreach (Ped member in _crew)
            {
                if (member == null || !member.Exists() || member.IsDead || _abandonedPeds.Contains(member.Handle)) continue;
                bool aboard = member.IsInVehicle() && member.CurrentVehicle?.Handle == _vehicle.Handle;
                if (!aboard)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Resets stuck tracking and sends the driver to the escape point; Process calls it only
        /// once the driver and crew are seated.
        /// </summary>
        private void BeginDeparture()
        {
            _phase = Phase.Departing;
            _departureStarted = true;
            _phaseStartTime = Game.GameTime;
            _departureLastPosition = _vehicle != null && _vehicle.Exists() ? _vehicle.Position : Vector3.Zero;
            _nextDepartureCheck = Game.GameTime + StuckCheckIntervalMs;
            _departureStuckCount = 0;
            _departureRerouted = false;
            DriveTo(_escapePoint, _escapeSpeed, EscapeArrivalRadius);
            Status = StringTable.PooledText8230();
            DebugUtils.Log(_config, StringTable.PooledText12854());
        }

        /// <summary>
        /// Checks every StuckCheckIntervalMs. A move of StuckDistance or more resets the stuck
        /// count. On the 2nd stuck check in a row the escape point is moved once to a road node 250
        /// units from the anchor in the current direction. On the 5th the driver cruises on and the
        /// state ends, about 12.5 s after stalling.
        /// </summary>
        private void UpdateDeparture(int now)
        {
            if (now < _nextDepartureCheck) return;
            _nextDepartureCheck = now + StuckCheckIntervalMs;

            float moved = _departureLastPosition == Vector3.Zero ? float.MaxValue : _vehicle.Position.DistanceTo(_departureLastPosition);
            _departureLastPosition = _vehicle.Position;
            if (moved >= StuckDistance)
            {
                _departureStuckCount = 0;
                return;
            }

            _departureStuckCount++;
            if (_departureStuckCount > MaxStuckChecks)
            {
                DebugUtils.Log(_config, string.Format(StringTable.PooledText12855(), _departureStuckCount, _vehicle.Handle));
                if (_driver != null && _driver.Exists())
                {
                    _driver.Task.CruiseWithVehicle(_vehicle, _escapeSpeed, (VehicleDrivingFlags)DriveStyle);
                }
                IsDone = true;
                Status = StringTable.PooledText12856();
                return;
            }

            if (!_departureRerouted && _departureStuckCount >= 2)
            {
                _departureRerouted = true;
                Vector3 away = _vehicle.Position - _anchor;
                away.Z = 0f;
                away = away.Length() > 0.1f ? away.Normalized : Vector3.RandomXY();
                _escapePoint = SnapToRoad(_anchor + away * 250f);
                DebugUtils.Log(_config, string.Format(StringTable.PooledText12857(), _escapePoint.X, _escapePoint.Y, _escapePoint.Z));
            }

            // Every check that neither resets nor ends reissues the drive task toward the current
            // escape point.
            DriveTo(_escapePoint, _escapeSpeed, EscapeArrivalRadius);
        }

        /// <summary>
        /// Returns the closest vehicle node to the position, or the position unchanged when the
        /// native finds none.
        /// </summary>
        private static Vector3 SnapToRoad(Vector3 position)
        {
            var node = new OutputArgument();
            if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE, position.X, position.Y, position.Z, node, 1, 3f, 0))
            {
                return node.GetResult<Vector3>();
            }
            return position;
        }

        /// <summary>
        /// Re-searches every TargetRefreshMs, or at once when the target is no longer alive. While
        /// driving, it redirects only when the new position is more than RedirectDistance from the
        /// last destination.
        /// </summary>
        private void RefreshTarget(int now)
        {
            bool targetLost = !IsAlive(_target);
            if (now < _nextTargetRefresh && !targetLost)
            {
                return;
            }

            _nextTargetRefresh = now + TargetRefreshMs;
            FindGangTarget();
            UpdateDestinationBlip();
            if (_phase == Phase.Driving && _target != null && _vehicle != null && _vehicle.Exists() && Ped.IsInVehicle())
            {
                Vector3 destination = GetTargetPosition();
                if (_driveDestination == Vector3.Zero || destination.DistanceTo(_driveDestination) > RedirectDistance)
                {
                    DriveTo(destination, _approachSpeed, _stopDistance);
                }
            }
        }

        /// <summary>
        /// With GangId.None the given target is kept. Otherwise, of live non-player peds on foot in
        /// the target gang within GangSearchRadius of the anchor, the nearest one passing the
        /// native check below wins, else the nearest overall. If nobody matches, _target becomes
        /// null and _targetFound false.
        /// </summary>
        private void FindGangTarget()
        {
            if (_targetGang == GangId.None)
            {
                return;
            }

            Vector3 center = GetSearchCenter();
            Ped[] nearby = PedQuery.GetPedsNear(center, GangSearchRadius);
            _targetFound = false;
            // A null query result marks the search as failed but keeps the current target.
            if (nearby == null)
            {
                return;
            }

            Ped preferred = null;
            float preferredDistance = float.MaxValue;
            Ped closest = null;
            float closestDistance = float.MaxValue;
            foreach (Ped candidate in nearby)
            {
                if (!IsAlive(candidate) || candidate.IsPlayer || candidate.IsInVehicle() || PedQuery.GetGang(_config, candidate) != _targetGang)
                {
                    continue;
                }

                float distance = center.DistanceTo(candidate.Position);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closest = candidate;
                }
                // Candidates passing this native check are preferred even over closer candidates
                // that fail it.
                if (Function.Call<bool>(unchecked((Hash)(-1848194955258410933L)), candidate.Handle) && distance < preferredDistance)
                {
                    preferredDistance = distance;
                    preferred = candidate;
                }
            }

            Ped chosen = preferred ?? closest;
            _targetFound = chosen != null;
            _target = chosen;
        }

        /// <summary>
        /// The destination blip is shown only for callers that supplied a hold callback, and only
        /// while Driving.
        /// </summary>
        private void UpdateDestinationBlip()
        {
            if (_holdDriving == null || _phase != Phase.Driving)
            {
                _destinationBlip.ClearDestination();
                return;
            }
            _destinationBlip.ShowPedDestination(_target, _config, StringTable.PooledText12858(), StringTable.PooledText12859());
        }

        /// <summary>
        /// Gang searches are centred on the fixed anchor, not on the vehicle's current position.
        /// </summary>
        private Vector3 GetSearchCenter()
        {
            return _anchor;
        }

        /// <summary>
        /// Stricter than IsDead: the ped must exist, report alive, have health above zero and not
        /// be fatally injured.
        /// </summary>
        private static bool IsAlive(Ped ped)
        {
            return ped != null && ped.Exists() && ped.IsAlive && ped.Health > 0
                && !Function.Call<bool>(Hash.IS_PED_FATALLY_INJURED, ped.Handle);
        }

        /// <summary>
        /// Position used for engagement-range checks: the vehicle, else the driver, else the target
        /// position.
        /// </summary>
        private Vector3 GetReferencePosition()
        {
            if (_vehicle != null && _vehicle.Exists())
            {
                return _vehicle.Position;
            }
            if (_driver != null && _driver.Exists())
            {
                return _driver.Position;
            }
            return GetTargetPosition();
        }

        private bool IsTargetDown()
        {
            return !IsAlive(_target);
        }

        /// <summary>
        /// For each live member: profile loadout first, then a pistol with 120 rounds if still
        /// unarmed or melee-only, then mode settings. Sniper arming runs after the pistol fallback,
        /// so the sniper weapon ends up current. The state's own ped also gets full driver ability
        /// and aggressiveness.
        /// </summary>
        private void PrepareCrew()
        {
            foreach (Ped member in _crew)
            {
                if (member == null || !member.Exists() || member.IsDead) continue;

                GangProfile profile = PedQuery.GetGangProfile(_config, member);
                if (profile != null)
                {
                    PedUtils.ApplyLoadout(member, profile, false, null);
                }

                if (member.Weapons.Current == null || member.Weapons.Current.Group == WeaponGroup.Unarmed || member.Weapons.Current.Group == WeaponGroup.Melee)
                {
                    Function.Call(Hash.GIVE_WEAPON_TO_PED, member.Handle, (uint)WeaponHash.Pistol, 120, false, true);
                    Function.Call(Hash.SET_CURRENT_PED_WEAPON, member.Handle, (uint)WeaponHash.Pistol, true);
                }

                member.BlockPermanentEvents = true;
                if (_mode == DismountMode.Sniper)
                {
                    ArmSniper(member);
                }
                else
                {
                    Function.Call(Hash.SET_PED_FIRING_PATTERN, member.Handle, FullAutoPattern);
                    foreach (int attribute in CombatAttributes)
                    {
                        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, member.Handle, attribute, true);
                    }
                    Function.Call(Hash.SET_PED_SHOOT_RATE, member.Handle, ShootRate);
                }

                if (member.Handle == Ped.Handle)
                {
                    Function.Call(Hash.SET_DRIVER_ABILITY, member.Handle, 1f);
                    Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, member.Handle, 1f);
                }
            }
        }

        /// <summary>
        /// Sniper mode has its own timer; assault orders repeat every RetryIntervalMs.
        /// </summary>
        private void UpdateCombat(int now)
        {
            if (_mode == DismountMode.Sniper)
            {
                UpdateSniper(now);
                return;
            }

            if (now < _nextCombatOrder) return;
            _nextCombatOrder = now + RetryIntervalMs;

            // A target that is no longer alive leaves members to a nearby-hostiles fallback
            // instead of a combat task.
            Ped target = IsAlive(_target) ? _target : null;
            foreach (Ped member in _crew)
            {
                if (member == null || !member.Exists() || member.IsDead || IsSearchingPickup(member)) continue;

                // Members still in a vehicle, including ones abandoned during the dismount, are
                // told again to get out.
                if (member.IsInVehicle())
                {
                    PedUtils.TaskLeaveVehicle(_config, member, member.CurrentVehicle, 0, StringTable.PooledText12860());
                }
                else if (target != null)
                {
                    if (!member.IsInCombatAgainst(target))
                    {
                        PedUtils.TaskCombatPed(_config, member, target, 16, null, StringTable.PooledText12860());
                    }
                }
                else
                {
                    // Calls a native with the member and 35, then starts combat against hated
                    // targets within 25 when task 1 is not active.
                    Function.Call(unchecked((Hash)(-7916498010425305858L)), member.Handle, 35f);
                    if (!Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, member.Handle, 1))
                    {
                        member.Task.CombatHatedTargetsAroundPed(25f, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Records the destination and bumps the task count only when a task is actually issued;
        /// otherwise it notes why in _driveTaskStatus.
        /// </summary>
        private void DriveTo(Vector3 destination, float speed, float stopRange)
        {
            if (_driver == null || !_driver.Exists())
            {
                _driveTaskStatus = StringTable.PooledText12861();
                return;
            }
            if (!_driver.IsInVehicle())
            {
                _driveTaskStatus = StringTable.PooledText12862();
                return;
            }
            if (_vehicle == null || !_vehicle.Exists())
            {
                _driveTaskStatus = StringTable.PooledText12863();
                return;
            }

            IssueDriveTask(_driver, destination, speed, stopRange);
            _driveDestination = destination;
            _driveTaskStatus = StringTable.PooledText12864();
            _driveTaskCount++;
        }

        /// <summary>
        /// With an override, its speed and style replace the arguments, and the applied pair is
        /// stored for the change check in Process. stopRange is the arrival distance for the native
        /// drive task.
        /// </summary>
        private void IssueDriveTask(Ped driver, Vector3 destination, float speed, float stopRange)
        {
            if (driver == null || !driver.Exists() || _vehicle == null || !_vehicle.Exists())
            {
                return;
            }

            int drivingStyle = DriveStyle;
            if (_speedOverride != null)
            {
                var current = _speedOverride();
                speed = current.Speed;
                drivingStyle = (int)current.DrivingStyle;
                _appliedSpeedOverride = (current.Speed, current.DrivingStyle);
            }

            Function.Call(Hash.SET_DRIVER_ABILITY, driver.Handle, 1f);
            Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, driver.Handle, 1f);
            _vehicle.IsEngineRunning = true;
            Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, driver.Handle, _vehicle.Handle, destination.X, destination.Y, destination.Z,
                speed, 0, _vehicle.Model.Hash, drivingStyle, stopRange, true);
        }

        /// <summary>
        /// Takes the last live non-player crew member, but stops at the first one seated in
        /// _vehicle. Example: [A on foot, B in vehicle, C] → B; with nobody inside, the last live
        /// member. A passenger inside is moved to the driver seat. That seat is recorded for
        /// remounting, and a remount starts unless one is already running.
        /// </summary>
        private bool TryReplaceDriver(int now)
        {
            if (_vehicle == null || !_vehicle.Exists() || !_vehicle.IsDriveable)
            {
                return false;
            }

            Ped replacement = null;
            foreach (Ped member in _crew)
            {
                if (member == null || !member.Exists() || member.IsDead || member.IsPlayer) continue;
                replacement = member;
                if (member.IsInVehicle() && member.CurrentVehicle != null && member.CurrentVehicle.Handle == _vehicle.Handle)
                {
                    break;
                }
            }

            if (replacement == null)
            {
                return false;
            }

            _driver = replacement;
            replacement.Task.ClearAll();
            if (replacement.IsInVehicle(_vehicle) && replacement.SeatIndex != VehicleSeat.Driver)
            {
                Function.Call(Hash.SET_PED_INTO_VEHICLE, replacement.Handle, _vehicle.Handle, (int)VehicleSeat.Driver);
            }
            VehicleSeat previousSeat = _originalSeats.TryGetValue(replacement.Handle, out VehicleSeat seat) ? seat : VehicleSeat.Any;
            _originalSeats[replacement.Handle] = VehicleSeat.Driver;
            if (_phase != Phase.Remounting)
            {
                BeginRemount(now);
            }
            DebugUtils.Log(_config, string.Format(StringTable.PooledText12865(), replacement.Handle, previousSeat));
            return true;
        }

        /// <summary>
        /// Used when the driver is lost for good. Every live member except the state's ped is
        /// freed, leaves its vehicle, flees 150 units from the player for 20000 ms and is released
        /// to the game.
        /// </summary>
        private void ReleaseCrew()
        {
            Ped player = Game.Player.Character;
            foreach (Ped member in _crew)
            {
                if (member == null || !member.Exists() || member.IsDead || member.Handle == Ped.Handle) continue;

                member.BlockPermanentEvents = false;
                if (member.IsInVehicle())
                {
                    PedUtils.TaskLeaveVehicle(_config, member, member.CurrentVehicle, 4096, StringTable.PooledText12866());
                }
                if (player != null && player.Exists())
                {
                    Function.Call(Hash.TASK_SMART_FLEE_PED, member.Handle, player.Handle, 150f, 20000, false, false);
                }
                member.MarkAsNoLongerNeeded();
            }
        }

        /// <summary>
        /// Stops pickup searches and clears the blip. Every existing member is unblocked, and an
        /// idle one on foot is sent wandering before all crew and the vehicle are released.
        /// </summary>
        public override void OnExit()
        {
            StopPickupSearches();
            _destinationBlip.ClearDestination();
            foreach (Ped member in _crew)
            {
                if (member == null || !member.Exists()) continue;

                member.BlockPermanentEvents = false;
                if (!member.IsDead && !member.IsInVehicle() && !member.IsInCombat && !member.IsShooting && !member.IsFleeing && !member.IsWalking && !member.IsRunning)
                {
                    member.Task.ClearAll();
                    member.Task.Wander(40000f, false);
                }
                member.MarkAsNoLongerNeeded();
            }

            if (_vehicle != null && _vehicle.Exists())
            {
                _vehicle.MarkAsNoLongerNeeded();
            }
        }

        /// <summary>
        /// Hashes _weaponModel. A zero hash falls back to the default weapon name. It gives 60
        /// rounds with infinite ammo, full accuracy and the single-shot pattern.
        /// </summary>
        private void ArmSniper(Ped ped)
        {
            int weapon = Function.Call<int>(Hash.GET_HASH_KEY, _weaponModel);
            if (weapon == 0)
            {
                weapon = Function.Call<int>(Hash.GET_HASH_KEY, StringTable.PooledText6487());
            }
            Function.Call(Hash.GIVE_WEAPON_TO_PED, ped.Handle, weapon, 60, false, true);
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, ped.Handle, weapon, true);
            Function.Call(Hash.SET_PED_INFINITE_AMMO, ped.Handle, true, weapon);
            Function.Call(Hash.SET_PED_ACCURACY, ped.Handle, 100);
            Function.Call(Hash.SET_PED_FIRING_PATTERN, ped.Handle, SingleShotPattern);
        }

        /// <summary>
        /// Runs every SniperIntervalMs and assigns targets on the first run. Members on foot
        /// without line of sight walk toward their target unless the go-to task is already active.
        /// Those with line of sight get the head coordinates and a shoot task for one interval.
        /// </summary>
        private void UpdateSniper(int now)
        {
            if (now < _nextSniperTick) return;
            _nextSniperTick = now + SniperIntervalMs;

            if (!_sniperTargetsAssigned)
            {
                AssignSniperTargets();
            }

            foreach (Ped member in _crew)
            {
                if (member == null || !member.Exists() || member.IsDead || member.IsInVehicle()) continue;

                Ped target = GetSniperTarget(member);
                if (target == null) continue;

                if (!Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, member.Handle, target.Handle, 17))
                {
                    if (!Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, member.Handle, GoToEntityTask))
                    {
                        Function.Call(Hash.TASK_GO_TO_ENTITY, member.Handle, target.Handle, -1, SniperApproachDistance, SniperApproachSpeed, 1073741824, 0);
                    }
                }
                else
                {
                    Vector3 head = Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS, target.Handle, HeadBone, 0f, 0f, 0f);
                    // Passes the target's head bone coordinates and the interval to a native for
                    // this shooter before the shoot task.
                    Function.Call((Hash)2151193443362375025L, member.Handle, head.X, head.Y, head.Z, SniperIntervalMs);
                    Function.Call(Hash.TASK_SHOOT_AT_ENTITY, member.Handle, target.Handle, SniperIntervalMs, SingleShotPattern);
                    if (_sniperShots == 0)
                    {
                        DebugUtils.Log(_config, string.Format(StringTable.PooledText12867(), member.Handle, target.Handle, member.Position.DistanceTo(target.Position)));
                    }
                    _sniperShots++;
                }
            }
        }

        /// <summary>
        /// The flag is set before any check, so an empty crew or empty target list still counts as
        /// assigned, and AllSniperTargetsGone then reports true. Shooters include members still in
        /// vehicles. Targets go round-robin: 3 shooters, 2 targets → t0, t1, t0.
        /// </summary>
        private void AssignSniperTargets()
        {
            _sniperTargetsAssigned = true;
            _sniperTargets.Clear();

            List<Ped> shooters = _crew.Where(p => p != null && p.Exists() && !p.IsDead).ToList();
            if (shooters.Count == 0)
            {
                return;
            }

            List<Ped> targets = SelectSniperTargets(shooters.Count);
            if (targets.Count == 0)
            {
                return;
            }

            for (int i = 0; i < shooters.Count; i++)
            {
                _sniperTargets[shooters[i].Handle] = targets[i % targets.Count];
            }

            DebugUtils.Log(_config, string.Format(StringTable.PooledText12868(), targets.Count, shooters.Count) + StringTable.PooledText3759()
                + string.Join(StringTable.TextSlot153(), targets.Select(p => p.Handle)) + StringTable.TextSlot739());
        }

        /// <summary>
        /// The centre is the live target, else the state's ped, else the origin. Candidates are
        /// peds within SniperTargetRadius that are not crew, dead or players, limited to the
        /// target's gang when it has one. Peds using a scenario are preferred, and the target is
        /// always included. The nearest min(needed, MaxSniperTargets, candidates) are returned:
        /// needed 6 with 3 candidates → 3.
        /// </summary>
        private List<Ped> SelectSniperTargets(int needed)
        {
            var result = new List<Ped>();
            Ped target = _target != null && _target.Exists() && !_target.IsDead ? _target : null;
            Vector3 center = target != null ? target.Position : Ped != null && Ped.Exists() ? Ped.Position : Vector3.Zero;
            GangId gang = target != null ? PedQuery.GetGang(_config, target) : GangId.None;
            var crewHandles = new HashSet<int>(_crew.Where(p => p != null && p.Exists()).Select(p => p.Handle));

            var nearby = new List<Ped>();
            foreach (Ped ped in World.GetNearbyPeds(center, SniperTargetRadius))
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer || crewHandles.Contains(ped.Handle)) continue;
                if (gang == GangId.None || PedQuery.GetGang(_config, ped) == gang)
                {
                    nearby.Add(ped);
                }
            }

            List<Ped> idle = nearby.Where(IsUsingScenario).ToList();
            // When any candidate is using a scenario, only those are kept; otherwise every nearby
            // candidate counts.
            List<Ped> candidates = idle.Count > 0 ? idle : nearby;
            if (target != null && !candidates.Any(p => p.Handle == target.Handle))
            {
                candidates.Insert(0, target);
            }

            int count = Math.Min(Math.Min(needed, MaxSniperTargets), candidates.Count);
            foreach (Ped ped in candidates.OrderBy(p => p.Position.DistanceTo(center)).Take(count))
            {
                result.Add(ped);
            }
            return result;
        }

        private static bool IsUsingScenario(Ped ped)
        {
            return ped != null && ped.Exists() && Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, ped.Handle);
        }

        /// <summary>
        /// Keeps the shooter's own target while it is valid; otherwise it takes the first valid
        /// target in the dictionary and records it for that shooter. It returns null when none is
        /// left.
        /// </summary>
        private Ped GetSniperTarget(Ped shooter)
        {
            if (_sniperTargets.TryGetValue(shooter.Handle, out Ped assigned) && assigned != null && assigned.Exists() && !assigned.IsDead && !IsTargetAbandoned(assigned))
            {
                return assigned;
            }

            foreach (Ped candidate in _sniperTargets.Values)
            {
                if (candidate != null && candidate.Exists() && !candidate.IsDead && !IsTargetAbandoned(candidate))
                {
                    _sniperTargets[shooter.Handle] = candidate;
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// False before assignment. After it, true only when no assigned target is alive, existing
        /// and not abandoned.
        /// </summary>
        private bool AllSniperTargetsGone()
        {
            if (!_sniperTargetsAssigned)
            {
                return false;
            }

            foreach (Ped candidate in _sniperTargets.Values)
            {
                if (candidate != null && candidate.Exists() && !candidate.IsDead && !IsTargetAbandoned(candidate))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A target within EngagementRange is kept. Beyond it, the target is kept only if some
        /// on-foot crew member has line of sight; otherwise it is added to _abandonedTargets for
        /// good. Calling this therefore changes state.
        /// </summary>
        private bool IsTargetAbandoned(Ped ped)
        {
            if (ped == null || !ped.Exists() || _abandonedTargets.Contains(ped.Handle))
            {
                return true;
            }

            float distance = GetReferencePosition().DistanceTo(ped.Position);
            if (distance <= EngagementRange)
            {
                return false;
            }

            bool seen = false;
            foreach (Ped member in _crew)
            {
                if (member != null && member.Exists() && !member.IsDead && !member.IsInVehicle()
                    && Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, member.Handle, ped.Handle, 17))
                {
                    seen = true;
                    break;
                }
            }

            if (!seen)
            {
                _abandonedTargets.Add(ped.Handle);
                DebugUtils.Log(_config, string.Format(StringTable.PooledText12869(), ped.Handle, distance));
            }
            return !seen;
        }

        /// <summary>
        /// First drives each running search and drops those that finished or whose searcher died.
        /// Then it starts searches for on-foot crew without a usable weapon that are not already
        /// searching and fail the native check. A claimed drop without a prop falls back to a
        /// pickup within 3 units, else the claim is released.
        /// </summary>
        private void UpdatePickupSearches()
        {
            // The keys are copied, so entries can be removed while looping.
            foreach (int handle in _pickupSearches.Keys.ToList())
            {
                StateSearchBody search = _pickupSearches[handle];
                Ped searcher = Entity.FromHandle(handle) as Ped;
                if (searcher == null || !searcher.Exists() || searcher.IsDead)
                {
                    search?.ExitState();
                    _pickupSearches.Remove(handle);
                }
                else
                {
                    search.Process();
                    if (search.IsDone)
                    {
                        search.ExitState();
                        _pickupSearches.Remove(handle);
                    }
                }
            }

            foreach (Ped member in _crew)
            {
                if (member == null || !member.Exists() || member.IsDead || member.IsPlayer || member.IsInVehicle()
                    || _pickupSearches.ContainsKey(member.Handle)
                    || Function.Call<bool>((Hash)5180522170171546453L, member.Handle)
                    || InteractVScript.HasUsableWeapon(InteractVScript.GetWeaponState(member)))
                {
                    continue;
                }

                Predicate<WeaponHash> filter = InteractVScript.GetPickupFilter(member);
                if (!WeaponDropRegistry.TryClaimNearest(member, filter, out Vector3 position, out WeaponHash weapon, out Prop pickup))
                {
                    continue;
                }

                if (pickup == null || !pickup.Exists())
                {
                    pickup = StateSearchBody.FindNearestPickup(position, 3f);
                    if (pickup == null || !pickup.Exists())
                    {
                        WeaponDropRegistry.ReleaseClaim(member);
                        continue;
                    }
                    position = pickup.Position;
                }

                // The sub-state is not run by the state machine: this class calls OnEnter, Process
                // and ExitState on it directly.
                StateSearchBody search = StateSearchBody.ForGroundPickup(member, 0, position, weapon, _config, true, true, pickup, 5f, true);
                search.OnEnter();
                _pickupSearches[member.Handle] = search;
                DebugUtils.Log(_config, string.Format(StringTable.PooledText12870(), member.Handle, weapon)
                    + string.Format(StringTable.PooledText12871(), member.Position.DistanceTo(position)));
            }
        }

        /// <summary>
        /// UpdateCombat leaves these peds alone while their search runs.
        /// </summary>
        private bool IsSearchingPickup(Ped ped)
        {
            return ped != null && _pickupSearches.ContainsKey(ped.Handle);
        }

        /// <summary>
        /// Called from BeginRemount and OnExit, so no search outlives combat.
        /// </summary>
        private void StopPickupSearches()
        {
            foreach (StateSearchBody search in _pickupSearches.Values)
            {
                search?.ExitState();
            }
            _pickupSearches.Clear();
        }
    }
}
