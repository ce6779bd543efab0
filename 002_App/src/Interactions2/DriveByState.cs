/*
 * Drives a crew vehicle toward a target ped with the passengers in combat, then drives it away, as
 * a state that runs once per tick. OnEnter checks that the driver is seated, picks a target,
 * prepares the crew and starts the approach drive. Process then moves from Approach to Waiting
 * (within 16 m, or after 25 s) and then to Cruising (after 1.2 s, or on RequestStop). It ends when
 * the vehicle is 130 m from the chase point, the duration runs out, or the driver or vehicle is
 * lost. Every drive order goes through CruiseTo, which records the destination and any speed
 * override so later ticks can reissue it. OnExit removes the blips, frees the seat locks and hands
 * the peds back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Animations;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace Interactions2
{
    [StateAction("DRIVE_BY")]
    [EditorInfo("Drive-by (véhicule)", "Vehicles")]
    internal class DriveByState : StateBase
    {
        public override string DisplayName => StringTable.PooledText12872();
        public override Color DebugColor => Color.OrangeRed;

        /// <summary>
        /// Phases run in declared order: Approach drives at the target, Waiting holds briefly while
        /// the crew shoots, and Cruising drives away until far enough from _chaseDest.
        /// </summary>
        private enum DriveByPhase
        {
            Approach,
            Waiting,
            Cruising
        }

        private const VehicleDrivingFlags CruiseDriveFlags = (VehicleDrivingFlags)786478;
        private const uint FiringPatternFullAuto = 3337513804u;
        private const uint FiringPatternBurstDriveBy = 3541198322u;
        private const ulong PreferredTargetNative = 16598549118451140683UL;
        private const int LeaveVehicleAttribute = 3;
        private const int PassengerAttackAttribute = 52;
        /// <summary>
        /// All millisecond values are compared against Game.GameTime differences, and all ranges
        /// are in world metres.
        /// </summary>
        private const int ReplanIntervalMs = 1000;
        private const int ShootRate = 1000;
        private const float ApproachCruiseSpeed = 18f;
        private const float CruiseSpeed = 80f;
        private const float ApproachCruiseRange = 12f;
        private const float RetreatStopRange = 45f;
        private const float RetreatReissueStopRange = 5f;
        private const float ApproachDoneRange = 16f;
        private const int WaitPhaseMs = 1200;
        private const int ApproachTimeoutMs = 25000;
        private const int ReissueMs = 2500;
        private const float RetreatDoneDistance = 130f;
        private const int StuckCheckMs = 3000;
        private const float DetectRange = 60f;
        private const float MinMoveDistance = 8f;
        private const float DriveRadius = 250f;
        private const float RetreatDistance = 320f;
        private const int RemountBudgetMs = 18000;

        private static readonly Random Random = new Random();
        private static readonly string[] Insults = new string[]
        {
            StringTable.TauntLine1(),
            StringTable.TauntLine2(),
            StringTable.TauntLine3(),
            StringTable.TauntLine4()
        };
        /// <summary>
        /// Every value here is set to true for each living, non-player crew member in PrepareCrew;
        /// the numbers are passed to the native as they stand.
        /// </summary>
        private static readonly int[] CrewCombatAttributes = new int[] { 46, 5, 2, 1, 78, 58, 13, 80, 83, 15, 50 };

        /// <summary>
        /// The crew list includes the driver (Ped); loops tell the driver apart by comparing
        /// handles with Ped.Handle.
        /// </summary>
        private readonly List<Ped> _peds;
        private readonly Config _config;
        private readonly GangId _gangId;
        private readonly Func<bool> _ownershipGuard;
        private readonly Func<(float, VehicleDrivingFlags)> _speedOverride;
        /// <summary>
        /// Holds the suspension result from the previous tick, so the stop or resume drive order is
        /// sent only when that result changes.
        /// </summary>
        private bool _suspendedBySpeed;
        /// <summary>
        /// Set by CruiseTo whenever a speed override was applied; Process compares it with a fresh
        /// override each tick and reissues the drive order on any difference. It stays null if no
        /// override is given.
        /// </summary>
        private (float speed, VehicleDrivingFlags flags)? _lastRequestedSpeedState = null;
        private bool _exitRequested;
        private Ped _target;
        private int _replanAt;
        /// <summary>
        /// The destination of the last CruiseTo call. Replan uses it to skip reissuing when the
        /// target has moved 8 m or less, and Vector3.Zero means no order has been sent yet.
        /// </summary>
        private Vector3 _lastCruiseAnchor = Vector3.Zero;
        /// <summary>
        /// Ride destination: taken from the constructor, or filled in by OnEnter when that was
        /// Vector3.Zero, then replaced by the retreat point in BeginRetreat.
        /// </summary>
        private Vector3 _rideDest;
        /// <summary>
        /// Fixed in OnEnter as the target's position, or the vehicle's position when there is no
        /// target. It stands in for the target position and is the origin for the 130 m
        /// retreat-done distance.
        /// </summary>
        private Vector3 _chaseDest;
        private Vehicle _vehicle;
        private Blip _phoneTargetBlip;
        /// <summary>
        /// Handle of the ped the phone blip belongs to. It lets RefreshTargetBlip keep an existing
        /// blip for the same target instead of recreating it, and 0 means no blip.
        /// </summary>
        private int _phoneBlipPedHandle;
        private readonly DestinationBlipController _destinationBlip = new DestinationBlipController();
        private bool _announced;
        private bool _tauntsSeeded;
        /// <summary>
        /// Maps a crew ped handle to the game time at which that ped shouts a taunt; entries are
        /// removed once played.
        /// </summary>
        private readonly Dictionary<int, int> _tauntAtByPed = new Dictionary<int, int>();
        private DriveByPhase _phase;
        private int _phaseStartedAt;
        private int _nextCombatIssueAt;
        private int _nextStuckCheckAt;
        private int _lastMovedAt;
        private Vector3 _lastVehiclePos = Vector3.Zero;
        /// <summary>
        /// A value of 0 means no remount has started yet. Only the first dismount sets it, so later
        /// dismounts share the same 18 s budget.
        /// </summary>
        private int _remountStartedAt;
        private int _nextRemountAt;
        private VehicleSeatGuard _seatGuard;
        /// <summary>
        /// Set by ReleaseCrew so that OnExit does not clear the flee tasks already given to
        /// passengers.
        /// </summary>
        private bool _crewReleased;

        /// <summary>
        /// Set to true when Approach hands over to Waiting, and never cleared by this class.
        /// </summary>
        public bool IsSuppressed { get; private set; }

        public override IReadOnlyCollection<int> OwnedCrewHandles
        {
            get { return LiveHandles(_peds); }
        }

        public DriveByState(Ped ped, int duration, List<Ped> crew, Entity target, Vector3 vehicleDest, Config config, GangId gang, Func<bool> ownershipGuard = null, Func<(float, VehicleDrivingFlags)> speedOverride = null) : base(ped, duration)
        {
            // A null crew becomes an empty list, so every crew loop can run without null checks on
            // the list itself.
            _peds = crew ?? new List<Ped>();
            // A target entity that is not a Ped becomes null, and OnEnter then tries to find one
            // through ResolveTarget.
            _target = target as Ped;
            _gangId = gang;
            _rideDest = vehicleDest;
            _config = config;
            _ownershipGuard = ownershipGuard;
            _speedOverride = speedOverride;
        }

        /// <summary>
        /// The flag is acted on only in Approach or Waiting, and only while the state is not
        /// suspended. In Cruising it stays set and has no further effect.
        /// </summary>
        public void RequestStop()
        {
            _exitRequested = true;
        }

        public override void OnEnter()
        {
            // The state refuses player drivers and drivers on foot, finishing at once with IsDone
            // so Process never runs against a missing vehicle.
            if (Ped == null || !Ped.Exists() || !Ped.IsInVehicle() || Ped.IsPlayer)
            {
                DebugUtils.Log(_config, string.Format(StringTable.PooledText12873(), (Ped != null && Ped.Exists()), (Ped != null && Ped.Exists() && Ped.IsInVehicle())));
                IsDone = true;
                return;
            }

            _vehicle = Ped.CurrentVehicle;
            if (_vehicle == null || !_vehicle.Exists())
            {
                DebugUtils.Log(_config, StringTable.PooledText12874());
                IsDone = true;
                return;
            }

            // ResolveTarget runs before _chaseDest is computed, so the chase point is the newly
            // chosen target's position when one is found.
            ResolveTarget();
            Announce();
            RefreshTargetBlip();

            _replanAt = Game.GameTime + ReplanIntervalMs;

            _chaseDest = (_target != null && _target.Exists()) ? _target.Position : _vehicle.Position;
            // With no given destination, the ride point lies 250 m from the target, away from it
            // through the vehicle. For example, a vehicle at (100,0) and a target at (0,0) give
            // the direction (1,0) and the point (250,0). If the two are closer than 0.1 m, a
            // random flat direction is used.
            if (_rideDest == Vector3.Zero)
            {
                Vector3 driveDir = _vehicle.Position - _chaseDest;
                driveDir.Z = 0f;
                driveDir = driveDir.Length() > 0.1f ? driveDir.Normalized : Vector3.RandomXY();
                _rideDest = _chaseDest + (driveDir * DriveRadius);
            }

            // The crew is prepared before the seat guard is built, and the seat lock is applied
            // before the first drive order goes out.
            PrepareCrew();
            _seatGuard = new VehicleSeatGuard(_vehicle, _peds, _config.DriveByBikeRagdollLowHealthFraction);
            _seatGuard.EnforceSeatLock();

            CruiseTo(TargetPosition(), ApproachCruiseSpeed, ApproachCruiseRange);
            _phase = DriveByPhase.Approach;
            _phaseStartedAt = Game.GameTime;
            _nextCombatIssueAt = 0;
            Status = StringTable.PooledText12818();
            DebugUtils.Log(_config, string.Format(StringTable.PooledText12875(), Ped.Handle, _peds.Count, _gangId, _target != null && _target.Exists() ? _target.Handle.ToString() : StringTable.TextSlot104(), _vehicle.Position.DistanceTo(TargetPosition())));
        }

        public override void Process()
        {
            int now = Game.GameTime;
            _seatGuard?.EnforceSeatLock();

            // Suspension needs a guard that returns true, and only applies in Approach or
            // Cruising, so Waiting always runs through to retreat.
            bool suspended = _ownershipGuard != null && _ownershipGuard.Invoke() && (_phase == DriveByPhase.Approach || _phase == DriveByPhase.Cruising);
            if (suspended != _suspendedBySpeed)
            {
                _suspendedBySpeed = suspended;
                if (suspended)
                {
                    // On suspension the driver is given a cruise at speed 0, which holds the
                    // vehicle in place until the guard releases it.
                    if (Ped != null && Ped.Exists() && Ped.IsInVehicle() && _vehicle != null && _vehicle.Exists())
                    {
                        Ped.Task.CruiseWithVehicle(_vehicle, 0f, CruiseDriveFlags);
                    }
                }
                else
                {
                    // On resuming, the drive order that fits the current phase is reissued,
                    // because the zero-speed cruise replaced it.
                    if (_phase == DriveByPhase.Approach) CruiseTo(TargetPosition(), ApproachCruiseSpeed, ApproachCruiseRange);
                    else if (_phase == DriveByPhase.Cruising) CruiseTo(_rideDest, CruiseSpeed, RetreatStopRange);
                }
            }

            if (!suspended)
            {
                // A changed override, such as speed 18 becoming 30, triggers a new drive order.
                // Approach reuses the last anchor, and Cruising uses the tighter 5 m stop range.
                if (_speedOverride != null && _lastRequestedSpeedState != null)
                {
                    var currentSpeedState = _speedOverride();
                    if (_lastRequestedSpeedState.Value.speed != currentSpeedState.Item1 || _lastRequestedSpeedState.Value.flags != currentSpeedState.Item2)
                    {
                        DebugUtils.Log(_config, string.Format(StringTable.PooledText12876(), _lastRequestedSpeedState.Value.speed, currentSpeedState.Item1, _phase));
                        if (_phase == DriveByPhase.Approach)
                        {
                            CruiseTo(_lastCruiseAnchor, ApproachCruiseSpeed, ApproachCruiseRange);
                        }
                        else if (_phase == DriveByPhase.Cruising)
                        {
                            CruiseTo(_rideDest, CruiseSpeed, RetreatReissueStopRange);
                        }
                    }
                }
            }

            // While suspended, only Approach crew combat and the duration limit are handled. Exit
            // requests, remounting, the loss checks and the phase changes all wait.
            if (suspended)
            {
                if (_phase == DriveByPhase.Approach)
                {
                    IssueCrewCombat(now);
                }
                if (now - StartTime > Duration)
                {
                    HidePhoneBlip();
                    IsDone = true;
                    Status = StringTable.PooledText12877();
                }
                return;
            }

            if (_exitRequested)
            {
                if (_phase == DriveByPhase.Approach || _phase == DriveByPhase.Waiting)
                {
                    _exitRequested = false;
                    BeginRetreat();
                }
            }

            // A driver off a driveable two-wheeler is given a remount attempt. While TryRemount
            // returns true, the tick ends here and the loss check below is skipped.
            if (_vehicle != null && _vehicle.Exists() && _vehicle.IsDriveable
                && Ped != null && Ped.Exists()
                && !Ped.IsDead && !Ped.IsInVehicle()
                && TryRemount(now))
            {
                return;
            }

            // Reached once the remount budget is spent, or at once for other vehicles. The
            // passengers are released and the state finishes.
            if ((_vehicle == null || !_vehicle.Exists() || !_vehicle.IsDriveable
                || Ped == null || !Ped.Exists() || Ped.IsDead || !Ped.IsInVehicle()))
            {
                DebugUtils.Log(_config, string.Format(StringTable.PooledText12878(), _phase, _vehicle != null && _vehicle.Exists() && _vehicle.IsDriveable, Ped != null && Ped.Exists() && Ped.IsInVehicle(), Ped != null && Ped.Exists() && Ped.IsDead));
                ReleaseCrew();
                HidePhoneBlip();
                IsDone = true;
                return;
            }

            // Target tracking only matters before the retreat, so Cruising never replans.
            if (_phase == DriveByPhase.Approach || _phase == DriveByPhase.Waiting) Replan(now);

            switch (_phase)
            {
                case DriveByPhase.Approach:
                    IssueCrewCombat(now);
                    float driveDist = _vehicle.Position.DistanceTo(TargetPosition());
                    // Approach ends when the vehicle is within 16 m of the target position or
                    // after 25 s in the phase, whichever comes first.
                    if (driveDist <= ApproachDoneRange || now - _phaseStartedAt > ApproachTimeoutMs)
                    {
                        DebugUtils.Log(_config, string.Format(StringTable.PooledText12879(), driveDist, now - _phaseStartedAt > ApproachTimeoutMs));
                        _phase = DriveByPhase.Waiting;
                        _phaseStartedAt = now;
                        IsSuppressed = true;
                        Status = StringTable.PooledText12880();
                    }
                    break;
                case DriveByPhase.Waiting:
                    IssueCrewCombat(now);
                    // The crew keeps getting combat orders for 1.2 s before the retreat starts.
                    if (now - _phaseStartedAt > WaitPhaseMs)
                    {
                        BeginRetreat();
                    }
                    break;
                case DriveByPhase.Cruising:
                    CheckStuck(now);
                    PlayScheduledTaunts(now);
                    // The retreat ends when the vehicle is more than 130 m from the fixed chase
                    // point, not from the target's current position.
                    if (_vehicle.Position.DistanceTo(_chaseDest) > RetreatDoneDistance)
                    {
                        HidePhoneBlip();
                        IsDone = true;
                        Status = StringTable.RetreatDoneStatus();
                        return;
                    }
                    break;
            }

            // Every phase shares the overall Duration limit, counted from the base StartTime.
            if (now - StartTime > Duration)
            {
                HidePhoneBlip();
                IsDone = true;
                Status = StringTable.PooledText12877();
            }
        }

        /// <summary>
        /// Falls back to the fixed chase point when the target is null or gone.
        /// </summary>
        private Vector3 TargetPosition()
        {
            if (_target != null && _target.Exists())
            {
                return _target.Position;
            }
            return _chaseDest;
        }

        private void Replan(int now)
        {
            bool targetGone = _target == null || !_target.Exists() || _target.IsDead;
            // Replanning is throttled to once a second unless the target is null, missing or dead;
            // in that case it runs on every tick until a new target is found.
            if (now < _replanAt && !targetGone)
            {
                return;
            }

            _replanAt = now + ReplanIntervalMs;
            ResolveTarget();
            Announce();
            RefreshTargetBlip();

            if (_phase == DriveByPhase.Approach && _target != null)
            {
                Vector3 targetPos = TargetPosition();
                // The approach order is reissued only when the target has moved more than 8 m from
                // the last anchor, which avoids resetting the drive task each second.
                if (_lastCruiseAnchor == Vector3.Zero || targetPos.DistanceTo(_lastCruiseAnchor) > MinMoveDistance)
                {
                    CruiseTo(targetPos, ApproachCruiseSpeed, ApproachCruiseRange);
                }
            }
        }

        private bool TryRemount(int now)
        {
            // Only two-wheeled vehicles get remount attempts; any other vehicle ends the state
            // through the loss check in Process.
            if (!PedVehicleActions.IsTwoWheeled(_vehicle))
            {
                return false;
            }

            if (_remountStartedAt == 0)
            {
                _remountStartedAt = now;
                _nextRemountAt = now;
                Status = StringTable.PooledText12883();
                DebugUtils.Log(_config, string.Format(StringTable.PooledText12884(), Ped.Handle, _vehicle.Handle));
            }

            // For example, with a dismount at 10000 ms, attempts stop after 28000 ms and the state
            // then ends through the loss check.
            if (now - _remountStartedAt > RemountBudgetMs)
            {
                return false;
            }

            // The seat order is resent at most every 2.5 s, and never while the ped is already
            // entering or is ragdolling, so an attempt in progress is not interrupted.
            if (now >= _nextRemountAt && !PedVehicleActions.IsEnteringVehicle(Ped) && !PedVehicleActions.IsPedRagdolling(Ped))
            {
                _nextRemountAt = now + ReissueMs;
                PedVehicleActions.SeatPedInVehicle(Ped, _vehicle, VehicleSeat.Driver, 60000, 2f);
                DebugUtils.Log(_config, string.Format(StringTable.PooledText12885(), Ped.Handle, _vehicle.Handle));
            }

            return true;
        }

        private void ResolveTarget()
        {
            // With no gang set, the target given to the constructor is kept unchanged.
            if (_gangId == GangId.None)
            {
                return;
            }

            Ped player = Game.Player.Character;
            if (player == null || !player.Exists())
            {
                return;
            }

            // The scan is centred on the player, not on the vehicle, so candidates and distances
            // are measured from the player.
            Ped[] nearbyPeds = PedQuery.Scan(player.Position, DetectRange);
            if (nearbyPeds == null)
            {
                return;
            }

            Ped hostNearest = null;
            float nearestHostDist = float.MaxValue;
            Ped rivalNearest = null;
            float nearestRivalDist = float.MaxValue;

            foreach (Ped p in nearbyPeds)
            {
                if (p == null || !p.Exists() || p.IsDead || p.IsPlayer || p.IsInVehicle()) continue;

                GangId pGang = PedQuery.Of(_config, p);
                // Only on-foot, living, non-player peds whose gang matches _gangId count. The
                // nearest one that also passes the native check wins; otherwise the nearest match
                // wins.
                if (pGang == _gangId)
                {
                    float d = player.Position.DistanceTo(p.Position);
                    if (d < nearestRivalDist)
                    {
                        nearestRivalDist = d;
                        rivalNearest = p;
                    }
                    if (Function.Call<bool>((Hash)PreferredTargetNative, p.Handle) && d < nearestHostDist)
                    {
                        nearestHostDist = d;
                        hostNearest = p;
                    }
                }
            }

            Ped selected = hostNearest ?? rivalNearest;
            // When no candidate is found, the previous target is kept, even if it has died.
            if (selected != null)
            {
                _target = selected;
            }
        }

        private void Announce()
        {
            // The announcement plays at most once per state, the first time a living target and a
            // usable crew member both exist.
            if (_announced) return;

            if (_target == null || !_target.Exists() || _target.IsDead)
            {
                return;
            }

            Ped announcer = IssuerDrivebyPassenger();
            if (announcer == null)
            {
                return;
            }

            _announced = true;
            PedSpeech.PlaySpeech(announcer, StringTable.DriveByAnnounceSpeech(), StringTable.ShoutedSpeechParams());
        }

        private Ped IssuerDrivebyPassenger()
        {
            // Returns the first living, non-player crew member in list order, which may be the
            // driver.
            foreach (Ped p in _peds)
            {
                if (p != null && p.Exists() && !p.IsDead && !p.IsPlayer)
                {
                    return p;
                }
            }
            return null;
        }

        private void RefreshTargetBlip()
        {
            // When a guard is given, the phone blip is never used. A destination blip on the
            // target is shown during Approach and cleared in the later phases.
            if (_ownershipGuard != null)
            {
                HidePhoneBlip();
                if (_phase == DriveByPhase.Approach)
                {
                    _destinationBlip.ShowPedDestination(_target, _config, StringTable.PooledText12881(), StringTable.PooledText12882());
                    return;
                }
                _destinationBlip.ClearDestination();
                return;
            }

            _destinationBlip.ClearDestination();
            if (_config == null || !_config.PhoneDriveByTargetBlipEnabled)
            {
                HidePhoneBlip();
                return;
            }

            if (_target == null || !_target.Exists() || _target.IsDead)
            {
                HidePhoneBlip();
                return;
            }

            // An existing blip on the same target is kept, so the once-a-second replans do not
            // recreate it.
            if (_phoneTargetBlip != null && _phoneTargetBlip.Exists() && _phoneBlipPedHandle == _target.Handle)
            {
                return;
            }

            HidePhoneBlip();
            _phoneTargetBlip = _target.AddBlip();
            _phoneBlipPedHandle = _target.Handle;
            if (_phoneTargetBlip != null && _phoneTargetBlip.Exists())
            {
                _phoneTargetBlip.Sprite = (BlipSprite)270;
                _phoneTargetBlip.Color = (BlipColor)1;
                _phoneTargetBlip.Scale = 0.75f;

                if (_config.PhoneDriveByTargetBlipFlashes)
                {
                    Function.Call(Hash.SET_BLIP_FLASHES, _phoneTargetBlip.Handle, true);
                }
            }
        }

        private void HidePhoneBlip()
        {
            if (_phoneTargetBlip != null && _phoneTargetBlip.Exists())
            {
                _phoneTargetBlip.Delete();
            }
            _phoneTargetBlip = null;
            _phoneBlipPedHandle = 0;
        }

        private void PrepareCrew()
        {
            foreach (Ped otherP in _peds)
            {
                if (otherP == null || !otherP.Exists() || otherP.IsDead || otherP.IsPlayer) continue;
                // The driver is the crew member whose handle matches Ped; every other member is
                // treated as a passenger.
                bool isOwner = otherP.Handle == Ped.Handle;

                Function.Call(Hash.SET_PED_FIRING_PATTERN, otherP.Handle, isOwner ? FiringPatternFullAuto : FiringPatternBurstDriveBy);
                foreach (int attribute in CrewCombatAttributes) Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, otherP.Handle, attribute, true);
                RestoreWeapon(otherP);
                Function.Call(Hash.SET_PED_SHOOT_RATE, otherP.Handle, ShootRate);

                if (isOwner)
                {
                    // The driver blocks permanent events and has LeaveVehicleAttribute turned off,
                    // so events do not pull it away from driving. Passengers stay reactive and get
                    // PassengerAttackAttribute.
                    otherP.BlockPermanentEvents = true;
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, otherP.Handle, LeaveVehicleAttribute, false);
                    Function.Call(Hash.SET_DRIVER_ABILITY, otherP.Handle, 1f);
                    Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, otherP.Handle, 1f);
                }
                else
                {
                    otherP.BlockPermanentEvents = false;
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, otherP.Handle, PassengerAttackAttribute, true);
                }
            }
        }

        private void IssueCrewCombat(int now)
        {
            // Combat orders go out at most every 2.5 s, sharing one timer across all phases.
            if (now < _nextCombatIssueAt)
            {
                return;
            }

            _nextCombatIssueAt = now + ReissueMs;
            Ped target = _target != null && _target.Exists() && !_target.IsDead ? _target : null;
            int issued = 0;
            foreach (Ped p in _peds)
            {
                // The driver is skipped so its drive task is not replaced by a combat task.
                if (p == null || !p.Exists() || p.IsDead || p.IsPlayer || p.Handle == Ped.Handle) continue;

                RestoreWeapon(p);
                issued++;
                if (target != null)
                {
                    PedUtils.TaskCombatPed(_config, p, target, 16, null, StringTable.PooledText12886());
                }
                else
                {
                    // With no living target, each passenger registers hated targets within 35 m
                    // and starts combat within 25 m, unless the native reports task 1 as already
                    // active.
                    Function.Call(Hash.REGISTER_HATED_TARGETS_AROUND_PED, p.Handle, 35f);
                    if (!Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, p.Handle, 1))
                    {
                        p.Task.CombatHatedTargetsAroundPed(25f, TaskCombatFlags.None);
                    }
                }
            }

            DebugUtils.Log(_config, string.Format(StringTable.PooledText12887(), _phase, issued, target != null ? target.Handle.ToString() : StringTable.PooledText12888()));
        }

        private void RestoreWeapon(Ped p)
        {
            PedWeaponRestore.RestoreWeapon(_config, p);
        }

        private void BeginRetreat()
        {
            // The phase, stuck tracking and taunt schedule all restart from the same timestamp,
            // and only then is the retreat drive issued.
            _phase = DriveByPhase.Cruising;
            _phaseStartedAt = Game.GameTime;
            _rideDest = ComputeRetreatPoint();
            _nextStuckCheckAt = _phaseStartedAt + StuckCheckMs;
            _lastVehiclePos = _vehicle != null && _vehicle.Exists() ? _vehicle.Position : Vector3.Zero;
            _lastMovedAt = _phaseStartedAt;
            SeedTaunts(_phaseStartedAt);
            CruiseTo(_rideDest, CruiseSpeed, RetreatStopRange);
            Status = StringTable.RetreatingStatus();
            DebugUtils.Log(_config, StringTable.PooledText12889());
        }

        private Vector3 ComputeRetreatPoint()
        {
            if (_vehicle == null || !_vehicle.Exists())
            {
                // Without a vehicle, the existing ride point is returned if one is set, and the
                // chase point otherwise.
                return _rideDest != Vector3.Zero ? _rideDest : _chaseDest;
            }

            Vector3 direction = _vehicle.ForwardVector;
            direction.Z = 0f;
            // The vehicle keeps driving along its flattened forward direction. For example, facing
            // (0,1) at (10,0) gives the point (10,320). Only a near-vertical forward vector falls
            // back to the direction away from the chase point.
            if (direction.Length() < 0.1f)
            {
                direction = _vehicle.Position - _chaseDest;
                direction.Z = 0f;
                direction = direction.Length() > 0.1f ? direction.Normalized : Vector3.RandomXY();
            }
            else
            {
                direction = direction.Normalized;
            }
            return _vehicle.Position + direction * RetreatDistance;
        }

        private void CheckStuck(int now)
        {
            if (now < _nextStuckCheckAt)
            {
                return;
            }

            _nextStuckCheckAt = now + StuckCheckMs;
            if (_vehicle == null || !_vehicle.Exists())
            {
                return;
            }

            // A position counts as moved only beyond 8 m from the last recorded spot. The first
            // check simply records the position.
            if (_lastVehiclePos == Vector3.Zero || _vehicle.Position.DistanceTo(_lastVehiclePos) > MinMoveDistance)
            {
                _lastVehiclePos = _vehicle.Position;
                _lastMovedAt = now;
            }

            // Checks run every 3 s, so a vehicle that last moved at check T gets its drive
            // reissued at check T+6000 (6000 > 4500), provided its speed is below 7.
            if (_vehicle.Speed < 7f && now - _lastMovedAt > 4500)
            {
                CruiseTo(_rideDest, CruiseSpeed, RetreatStopRange);
            }
        }

        private void SeedTaunts(int now)
        {
            // Seeding happens once per state, so a second BeginRetreat call keeps the first
            // schedule.
            if (_tauntsSeeded)
            {
                return;
            }

            _tauntsSeeded = true;
            _tauntAtByPed.Clear();
            int offset = 0;
            foreach (Ped p in _peds)
            {
                if (p == null || !p.Exists() || p.IsDead || p.IsPlayer) continue;
                // Offsets add up, so the taunts are staggered. For example, draws of 500, 800 and
                // 400 put three peds at +500, +1300 and +1700 ms.
                offset += Random.Next(350, 1300);
                _tauntAtByPed[p.Handle] = now + offset;
            }
        }

        private void PlayScheduledTaunts(int now)
        {
            if (_tauntAtByPed.Count == 0)
            {
                return;
            }

            foreach (Ped p in _peds)
            {
                int dueAt;
                if (p == null || !p.Exists() || p.IsDead || p.IsPlayer) continue;
                // Peds without an entry, or whose time has not come, are skipped. Each ped taunts
                // at most once.
                if (!_tauntAtByPed.TryGetValue(p.Handle, out dueAt) || now < dueAt) continue;

                _tauntAtByPed.Remove(p.Handle);
                PedSpeech.PlaySpeech(p, Insults[Random.Next(Insults.Length)], StringTable.ShoutedSpeechParams());
            }
        }

        private void CruiseTo(Vector3 destination, float speed, float stopRange)
        {
            // Orders are dropped silently when the driver is not seated or is the player, so the
            // callers need no checks of their own.
            if (Ped == null || !Ped.Exists() || !Ped.IsInVehicle() || Ped.IsPlayer || _vehicle == null || !_vehicle.Exists())
            {
                return;
            }

            int drivingFlags = (int)CruiseDriveFlags;
            // An override replaces both the speed and the flags given by the caller; the stop
            // range always comes from the caller.
            if (_speedOverride != null)
            {
                var requested = _speedOverride.Invoke();
                speed = requested.Item1;
                drivingFlags = (int)requested.Item2;
                _lastRequestedSpeedState = (requested.Item1, requested.Item2);
            }

            Function.Call(Hash.SET_DRIVER_ABILITY, Ped.Handle, 1f);
            Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, Ped.Handle, 1f);
            _vehicle.IsEngineRunning = true;
            Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, Ped.Handle, _vehicle.Handle, destination.X, destination.Y, destination.Z, speed, 0, _vehicle.Model.Hash, drivingFlags, stopRange, true);
            // The anchor is recorded even when the override changed the speed, so later reissues
            // target the same point.
            _lastCruiseAnchor = destination;
        }

        private void ReleaseCrew()
        {
            // The driver is skipped below and keeps its current task. Only passengers leave the
            // vehicle, flee the player for up to 20 s and are marked as no longer needed.
            _crewReleased = true;
            _seatGuard?.ReleaseLocks();
            Ped player = Game.Player.Character;
            foreach (Ped p in _peds)
            {
                if (p == null || !p.Exists() || p.IsDead || p.IsPlayer || p.Handle == Ped.Handle) continue;
                p.BlockPermanentEvents = false;

                if (p.IsInVehicle())
                    PedUtils.TaskLeaveVehicle(_config, p, p.CurrentVehicle, 4096, StringTable.PooledText12866());

                if (player != null && player.Exists())
                    Function.Call(Hash.TASK_SMART_FLEE_PED, p.Handle, player.Handle, 150f, 20000, false, false);

                p.MarkAsNoLongerNeeded();
            }
        }

        public override void OnExit()
        {
            HidePhoneBlip();
            _destinationBlip.ClearDestination();
            _seatGuard?.ReleaseLocks();

            // If the whole crew is dead, remaining bodies and the car are handed back; otherwise
            // the living have their tasks cleared, except passengers already sent fleeing.
            bool anyCrewAlive = _peds.Any(PedQuery.IsAlive);

            foreach (Ped p in _peds)
            {
                if (p == null || !p.Exists() || p.IsPlayer) continue;
                p.BlockPermanentEvents = false;
                if (anyCrewAlive && PedQuery.IsAlive(p))
                {
                    // The driver always has its tasks cleared, while released passengers keep
                    // their flee task.
                    if (!_crewReleased || (Ped != null && p.Handle == Ped.Handle)) p.Task.ClearAll();
                }
                else
                {
                    p.MarkAsNoLongerNeeded();
                }
            }

            if (!anyCrewAlive && _vehicle != null && _vehicle.Exists())
            {
                _vehicle.MarkAsNoLongerNeeded();
            }
        }
    }
}
