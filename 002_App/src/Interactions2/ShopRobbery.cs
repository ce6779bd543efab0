/*
 * Drives the leader's vehicle to a configured shop, waits there for a target ped, then gets the
 * crew out and walks everyone to that target. Process is called every tick and runs one handler
 * per phase, in the order Driving, Fleeing, GatheringCrew, Handover, Finalizing; Fail moves to
 * Done from any of them. A target from the provider is reserved through PedQuery and is released
 * on failure, abandonment, cancellation and OnExit. When a stop yields no target, the state moves
 * on to the nearest unvisited shop. Finalizing lasts until the caller ends it with CancelRobbery
 * or AbandonWithReason, or until the overall duration runs out.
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

namespace Interactions2
{
    /// <summary>
    /// Porta la crew in auto fino a un negozio configurato, attende un bersaglio vicino al negozio,
    /// fa scendere la crew e la accompagna a piedi fino al bersaglio.
    /// </summary>
    sealed class ShopRobbery : StateBase
    {
        private const float DriveNodeOffset = 2.5f;
        private const float HandoverDistance = 3f;
        private const float CrewGatherDistance = 6f;
        private const float MaxHandoverDistance = 70f;
        /// <summary>
        /// The drive command is sent again only when the road-snapped parking target is at least
        /// this far from the last drive target.
        /// </summary>
        private const float DriveTargetRetargetDistance = 5f;
        /// <summary>
        /// Stuck detection counts the vehicle as moving only after it covers at least 2 units from
        /// the last recorded position; StuckTimeoutMs is how long it may go without doing so.
        /// </summary>
        private const float MovementThreshold = 2f;
        private const int StuckTimeoutMs = 4500;
        private const int DriveTimeoutMs = 120000;
        private const int GatherTimeoutMs = 9000;
        private const int HandoverTimeoutMs = 30000;
        private const int CrewOrderIntervalMs = 2500;
        /// <summary>
        /// Paces the arrival-phase decisions and the early target scans while driving.
        /// </summary>
        private const int DecisionIntervalMs = 750;
        /// <summary>
        /// The early target scan runs only while the vehicle is within 25 units of the shop.
        /// </summary>
        private const float EarlyScanRadius = 25f;
        private const float ArrivalRadius = 8f;

        /// <summary>
        /// PlayFailureLine speaks one of these at random, at most once per instance.
        /// </summary>
        private static readonly string[] FailureLines = new string[] { StringTable.BFp(), StringTable.bfc(), StringTable.kd() };

        /// <summary>
        /// Deduplicated by handle in the constructor; it may include the leader, whom
        /// MoveCrewToTarget gives a shorter stop distance.
        /// </summary>
        private readonly List<Ped> _crewMembers;
        private Ped _target;
        private readonly Vehicle _ukamVehicle;
        private readonly Config _config;
        private string _selectedShopName;
        private Vector3 _shopPosition;
        private Vector3 _parkingPosition;
        private float _searchRadius;
        private float _entryRadius;
        private int _shopkeeperDefenseChance;
        private readonly Func<Vector3, float, Ped> _targetProvider;
        private readonly Func<bool> _targetProviderActive;
        private readonly Func<(float speed, VehicleDrivingFlags flags)> _speedOverride;
        /// <summary>
        /// Filled once in OnEnter with each crew member's seat in the vehicle, keyed by ped handle,
        /// and exposed through GetSeatsByHandle.
        /// </summary>
        private readonly Dictionary<int, VehicleSeat> _crewVehicleSeats = new Dictionary<int, VehicleSeat>();
        private readonly DestinationBlipController _destinationBlip = new DestinationBlipController();
        private ShopRobberyState _phase;
        /// <summary>
        /// Game time at which the current phase began; the drive, gather and handover timeouts are
        /// measured from it.
        /// </summary>
        private int _phaseTimer;
        /// <summary>
        /// Game time before which repeated orders and decisions are skipped; setting it to 0 makes
        /// the next tick act at once.
        /// </summary>
        private int _nextPhaseDecision;
        private int _lastDriveCommandTime;
        private Vector3 _driveTarget;
        private Vector3 _lastKnownUkamPosition;
        private int _lastUkamMovementTime;
        /// <summary>
        /// Null until the first drive command, so the first comparison in ProcessDriving always
        /// counts as a settings change.
        /// </summary>
        private (float speed, VehicleDrivingFlags flags)? _lastDriveSettings;
        /// <summary>
        /// Holds the last value returned by _targetProviderActive, so ProcessDriving acts only when
        /// that value changes.
        /// </summary>
        private bool _parkingScenarioMode;
        private bool _abortRequested;
        /// <summary>
        /// True while a PedQuery reservation on _target is held; ReleaseTarget checks it so the
        /// handle is released only once.
        /// </summary>
        private bool _targetReserved;
        private bool _failureLinePlayed;
        /// <summary>
        /// Shop names compared case-insensitively; TrySwitchToNextShop skips every name stored
        /// here.
        /// </summary>
        private readonly HashSet<string> _visitedShops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _earlyScanStarted;
        /// <summary>
        /// Set once an early scan finds a target, which stops further scans until a shop switch
        /// clears it.
        /// </summary>
        private bool _earlyTargetFound;
        private int _nextEarlyScanTime;

        public override string DisplayName => StringTable.CWH();
        public override Color DebugColor => Color.DarkGoldenrod;
        public override IReadOnlyCollection<int> OwnedCrewHandles => global::InteractEngine.GTA.Fsm.StateBase.LiveHandles(_crewMembers);

        /// <summary>
        /// Finalizing is entered by ProcessHandover without finishing the state, so this stays
        /// true until the caller ends it through CancelRobbery or AbandonWithReason, or it fails.
        /// </summary>
        public bool IsReadyToFinish => !IsDone && _phase == ShopRobberyState.Finalizing;
        /// <summary>
        /// True from the wait at the shop through Finalizing; false while driving and after Fail
        /// has set Done.
        /// </summary>
        public bool IsEngaged => _phase == ShopRobberyState.Fleeing || _phase == ShopRobberyState.GatheringCrew || _phase == ShopRobberyState.Handover || _phase == ShopRobberyState.Finalizing;

        public bool IsCancelled { get; private set; }
        public bool IsSucceeded { get; private set; }
        public bool IsEscaped { get; private set; }
        /// <summary>
        /// Set only by Fail and Abandon; it stays null on success and on CancelRobbery.
        /// </summary>
        public string GetFailureReason { get; private set; }

        public Ped GetTargetPed => _target;
        public Vehicle GetGetawayVehicle => _ukamVehicle;
        public Vector3 GetShopPosition => _shopPosition;
        public float GetSearchRadius => _searchRadius;
        public float GetEntryRadius => _entryRadius;
        public int GetDefenseChance => _shopkeeperDefenseChance;
        public IReadOnlyList<Ped> GetCrewPeds => _crewMembers;
        public IReadOnlyDictionary<int, VehicleSeat> GetSeatsByHandle => _crewVehicleSeats;

        public ShopRobbery(
            Ped leader,
            int duration,
            List<Ped> crewMembers,
            RobberyShop preferredShop,
            Vehicle ukamVehicle,
            Config config,
            Func<Vector3, float, Ped> targetProvider,
            Func<bool> targetProviderActive,
            Func<(float speed, VehicleDrivingFlags flags)> speedOverride = null)
            : base(leader, duration)
        {
            // Nulls are dropped, and duplicates by handle collapse to their first occurrence; a
            // null list becomes an empty crew.
            _crewMembers = (crewMembers ?? new List<Ped>())
                .Where(p => p != null)
                .GroupBy(p => p.Handle)
                .Select(g => g.First())
                .ToList();
            _ukamVehicle = ukamVehicle;
            _config = config;
            _targetProvider = targetProvider;
            _targetProviderActive = targetProviderActive;
            _speedOverride = speedOverride;

            // With no vehicle the origin is the zero vector.
            var origin = _ukamVehicle != null ? _ukamVehicle.Position : Vector3.Zero;
            // The nearest store shop wins, and preferredShop is used only if no store shop has a
            // non-zero position. If both are missing, SelectShop leaves a zero shop position and
            // OnEnter abandons.
            SelectShop(FindNearestShop(origin) ?? preferredShop, origin);
        }

        public override void OnEnter()
        {
            // Needs a living driver, a usable vehicle, a shop position, a target provider and the
            // leader in the driver's seat; otherwise the state ends at once, marked as escaped.
            if (!HasDriverAndVehicle() || _shopPosition == Vector3.Zero || _targetProvider == null || !Ped.IsInVehicle(_ukamVehicle) || Ped.SeatIndex != VehicleSeat.Driver)
            {
                Abandon(StringTable.CWh(), true);
                return;
            }

            // Seats are recorded before any crew member is ordered out, so they reflect the
            // seating at the start.
            CaptureCurrentCrewVehicleSeats();
            // Marks the first shop visited so that a later switch never returns to it.
            _visitedShops.Add(_selectedShopName);
            SetCrewPermanentTasks(true);
            _destinationBlip.ShowPointDestination(_parkingPosition, _config, StringTable.CWI(), StringTable.CWi());
            _phase = ShopRobberyState.Driving;
            _phaseTimer = Game.GameTime;
            // Resets the movement baseline so that stuck detection starts fresh from this
            // position.
            _lastKnownUkamPosition = _ukamVehicle.Position;
            _lastUkamMovementTime = Game.GameTime;
            IssueDriveCommand(true);

            Status = StringTable.bBs() + _selectedShopName;
        }

        public override void Process()
        {
            if (IsDone) return;

            if (!IsDriverAlive())
            {
                Abandon(StringTable.CWJ(), false);
                return;
            }

            // A lost target during Driving or Fleeing is dropped and searched for again; once the
            // crew is committed, losing it fails the robbery.
            if (_target != null && _phase != ShopRobberyState.Done && !IsTargetValid())
            {
                if (_phase == ShopRobberyState.Driving || _phase == ShopRobberyState.Fleeing)
                {
                    DropTarget();
                }
                else
                {
                    Fail(StringTable.CWj());
                    return;
                }
            }

            // An abort request is ignored in Finalizing, which only the caller's own methods or
            // the duration timeout can end.
            if (_abortRequested && _phase != ShopRobberyState.Finalizing && _phase != ShopRobberyState.Done)
            {
                Fail(StringTable.CWK());
                return;
            }

            switch (_phase)
            {
                case ShopRobberyState.Driving: ProcessDriving(); break;
                case ShopRobberyState.Fleeing: ProcessArrival(); break;
                case ShopRobberyState.GatheringCrew: ProcessGatheringCrew(); break;
                case ShopRobberyState.Handover: ProcessHandover(); break;
                case ShopRobberyState.Finalizing: ProcessFinalizing(); break;
                case ShopRobberyState.Done: break;
            }

            // The overall limit counts from StartTime across every phase and shop switch,
            // Finalizing included; handlers that already ended the state are skipped by the IsDone
            // check.
            if (!IsDone && Game.GameTime - StartTime > Duration)
            {
                Fail(StringTable.CWk());
            }
        }

        /// <summary>
        /// Only sets a flag; the next Process call turns it into a failure.
        /// </summary>
        public void RequestAbort()
        {
            _abortRequested = true;
        }

        /// <summary>
        /// Works only in Finalizing. It ends the state without a failure reason or a spoken line,
        /// and IsSucceeded stays true.
        /// </summary>
        public void CancelRobbery()
        {
            if (!IsReadyToFinish) return;

            IsCancelled = true;
            ReleaseTarget();
            _destinationBlip.ClearDestination();
            Status = StringTable.bBx();
            IsDone = true;
        }

        /// <summary>
        /// Works only in Finalizing; ends through Abandon, so the reason is recorded and the
        /// failure line is spoken.
        /// </summary>
        public void AbandonWithReason(string reason)
        {
            if (!IsReadyToFinish) return;
            Abandon(reason, false);
        }

        public override void OnExit()
        {
            _destinationBlip.ClearDestination();
            ReleaseTarget();
            // Undoes the event blocking set in OnEnter, for the crew members alive at exit.
            SetCrewPermanentTasks(false);
        }

        private void ProcessDriving()
        {
            if (!HasDriverAndVehicle() || !Ped.IsInVehicle(_ukamVehicle))
            {
                Fail(StringTable.CWL());
                return;
            }

            // While the provider reports active, the driver is given a zero-speed cruise and the
            // rest of this phase, drive timeout included, is skipped; when it turns inactive, a
            // fresh drive command resumes the trip.
            bool parkingScenarioActive = _targetProviderActive != null && _targetProviderActive();
            if (parkingScenarioActive != _parkingScenarioMode)
            {
                _parkingScenarioMode = parkingScenarioActive;
                if (parkingScenarioActive)
                {
                    var holdSettings = GetDriveSettings();
                    Ped.Task.CruiseWithVehicle(_ukamVehicle, 0f, holdSettings.flags);
                    Status = StringTable.CWl();
                }
                else
                {
                    IssueDriveCommand(true);
                    Status = StringTable.bBs() + _selectedShopName;
                }
            }

            if (parkingScenarioActive) return;

            float distToShop = _ukamVehicle.Position.DistanceTo(_shopPosition);
            // The scan always returns false; it only acquires the target early, and driving goes
            // on either way.
            if (ScanForTargetNearShop(distToShop)) return;

            Vector3 roadTarget = RoadPositioning.SnapToRoad(_parkingPosition, true);
            // A zero drive target means no command has produced one yet, so a command is sent.
            bool driveTargetMoved = _driveTarget == Vector3.Zero || _driveTarget.DistanceTo(roadTarget) >= DriveTargetRetargetDistance;
            var settings = GetDriveSettings();
            bool settingsChanged = !_lastDriveSettings.HasValue
                || _lastDriveSettings.Value.speed != settings.speed
                || _lastDriveSettings.Value.flags != settings.flags;

            if (_lastKnownUkamPosition.DistanceTo(_ukamVehicle.Position) >= MovementThreshold)
            {
                _lastKnownUkamPosition = _ukamVehicle.Position;
                _lastUkamMovementTime = Game.GameTime;
            }

            float distToDriveTarget = _ukamVehicle.Position.DistanceTo(_driveTarget);
            float distToParking = _ukamVehicle.Position.DistanceTo(_parkingPosition);
            // Any of the three distances within 8 units counts as arrived, because the
            // road-snapped drive target can lie away from the parking spot.
            bool nearDestination = distToParking <= ArrivalRadius || distToDriveTarget <= ArrivalRadius || distToShop <= ArrivalRadius;

            if (!nearDestination)
            {
                // Stuck needs all three: more than 3.5 from the road target, no 2-unit movement
                // for 4500 ms, and the last command at least 4500 ms old. Example: a command at
                // 10000 with no movement after it makes stuck true at 14500.
                bool stuck = _ukamVehicle.Position.DistanceTo(roadTarget) > 3.5f
                    && Game.GameTime - _lastUkamMovementTime >= StuckTimeoutMs
                    && !(Game.GameTime - _lastDriveCommandTime < StuckTimeoutMs);
                // The non-short-circuit OR evaluates all three flags; any one of them sends the
                // drive command again.
                if (driveTargetMoved | settingsChanged | stuck)
                {
                    IssueDriveCommand(true);
                }

                // The 120 second budget restarts with each shop switch.
                if (Game.GameTime - _phaseTimer >= DriveTimeoutMs)
                {
                    Fail(StringTable.CWM());
                }
                return;
            }

            // Inside the arrival radius, arrival completes once the speed is 1.5 or less;
            // otherwise the vehicle keeps rolling in and only the drive timeout is checked.
            if ((distToDriveTarget <= 3.5f || distToParking <= 3.5f) && _ukamVehicle.Speed <= 1.5f || _ukamVehicle.Speed <= 1.5f)
            {
                // Here IsSucceeded marks reaching the shop; TrySwitchToNextShop clears it, and
                // ProcessHandover sets it again on contact.
                IsSucceeded = true;
                _destinationBlip.ClearDestination();
                DebugUtils.Log(_config, string.Format(StringTable.CWm(), _selectedShopName, _driveTarget)
                    + string.Format(StringTable.CWN(), distToDriveTarget, distToParking)
                    + string.Format(StringTable.CWn(), _ukamVehicle.Speed, distToShop)
                    + string.Format(StringTable.CWO(), nearDestination));
                BeginArrival();
                return;
            }

            if (Game.GameTime - _phaseTimer >= DriveTimeoutMs)
            {
                Fail(StringTable.CWM());
            }
        }

        private bool ScanForTargetNearShop(float distToShop)
        {
            if (!IsVehicleUsable()) return false;
            if (_earlyTargetFound) return false;
            if (distToShop > EarlyScanRadius) return false;

            if (!_earlyScanStarted)
            {
                _earlyScanStarted = true;
                // The first tick inside the radius scans at once, and later scans follow every
                // DecisionIntervalMs.
                _nextEarlyScanTime = Game.GameTime;
                DebugUtils.Log(_config, StringTable.CWo() + _selectedShopName + StringTable.TextSlot51()
                    + string.Format(StringTable.CWP(), distToShop, EarlyScanRadius));
            }

            if (Game.GameTime < _nextEarlyScanTime) return false;
            _nextEarlyScanTime = Game.GameTime + DecisionIntervalMs;

            if (TryAcquireTarget())
            {
                _earlyTargetFound = true;
                DebugUtils.Log(_config, StringTable.CWp() + _selectedShopName + StringTable.TextSlot51()
                    + string.Format(StringTable.CWQ(), _target.Handle, distToShop));
                return false;
            }

            int nearbyCount = CountNearbyShopPeds();
            DebugUtils.LogState(_config, StringTable.CWq() + _selectedShopName,
                StringTable.CWR() + _selectedShopName + StringTable.TextSlot51()
                + string.Format(StringTable.CWr(), distToShop, nearbyCount) + StringTable.CWS());
            return false;
        }

        private void BeginArrival()
        {
            _phase = ShopRobberyState.Fleeing;
            _phaseTimer = Game.GameTime;
            // A zero decision time makes the first ProcessArrival tick decide at once.
            _nextPhaseDecision = 0;
            HoldVehicle();
            Status = StringTable.CWs() + _selectedShopName;
            DebugUtils.Log(_config, string.Format(StringTable.CWT(), _selectedShopName, _shopPosition));
        }

        private void ProcessArrival()
        {
            if (!HasDriverAndVehicle() || !Ped.IsInVehicle(_ukamVehicle) || Ped.SeatIndex != VehicleSeat.Driver)
            {
                Fail(StringTable.CWL());
                return;
            }

            // Sent every tick so the timed vehicle action never lapses while waiting.
            HoldVehicle();

            if (Game.GameTime < _nextPhaseDecision) return;
            _nextPhaseDecision = Game.GameTime + DecisionIntervalMs;

            // A target found by the early scan is still valid here, so the crew gathers on the
            // first decision.
            if (TryAcquireTarget())
            {
                BeginGatheringCrew();
                return;
            }

            float distToShop = _ukamVehicle.Position.DistanceTo(_shopPosition);
            // A stop farther than the search radius from the shop cannot find targets there, so
            // the next unvisited shop is tried, or the state is abandoned if none is left.
            if (distToShop > _searchRadius)
            {
                DebugUtils.Log(_config, StringTable.CWt() + _selectedShopName + StringTable.TextSlot51()
                    + string.Format(StringTable.CWU(), distToShop, _searchRadius) + StringTable.CWu());
                if (!TrySwitchToNextShop())
                {
                    Abandon(_selectedShopName + StringTable.CWV(), false);
                }
                return;
            }

            int nearbyCount = CountNearbyShopPeds();
            // With nobody near the shop, the state keeps waiting; only the overall duration ends
            // that wait.
            if (nearbyCount == 0)
            {
                DebugUtils.LogState(_config, StringTable.CWv(), StringTable.CWW() + _selectedShopName + StringTable.CWw());
                return;
            }

            DebugUtils.Log(_config, string.Format(StringTable.CWX(), _selectedShopName, distToShop)
                + string.Format(StringTable.CWx(), _searchRadius, nearbyCount));
            // Peds are nearby but the provider returned none of them, so the state moves on to
            // another shop.
            if (!TrySwitchToNextShop())
            {
                Abandon(StringTable.CWY() + _selectedShopName, false);
            }
        }

        private int CountNearbyShopPeds()
        {
            int count = 0;
            // A null query result is treated as no peds.
            Ped[] nearbyPeds = PedQuery.GetNearbyPeds(_shopPosition, _searchRadius) ?? new Ped[0];

            for (int i = 0; i < nearbyPeds.Length; i++)
            {
                var candidate = nearbyPeds[i];
                // Players, crew members and the leader are not counted.
                if (candidate == null || !candidate.Exists() || candidate.IsPlayer) continue;
                if (_crewMembers.Any(p => p != null && p.Handle == candidate.Handle)) continue;
                if (candidate.Handle == Ped.Handle) continue;

                count++;
            }

            return count;
        }

        private void BeginGatheringCrew()
        {
            _phase = ShopRobberyState.GatheringCrew;
            _phaseTimer = Game.GameTime;
            _nextPhaseDecision = 0;
            // Clears the ped blip that TryAcquireTarget showed.
            _destinationBlip.ClearDestination();
            Status = StringTable.CWy();
            HoldVehicle();
            // Orders the crew out at once and sets the time for the next repeat.
            OrderCrewOut();
        }

        private void ProcessGatheringCrew()
        {
            if (!IsVehicleUsable())
            {
                Abandon(StringTable.CWZ(), false);
                return;
            }

            HoldVehicle();

            // Advances once no living crew member is in any vehicle; an empty crew passes at once.
            if (GetLivingCrew().All(p => !p.IsInVehicle()))
            {
                _phase = ShopRobberyState.Handover;
                _phaseTimer = Game.GameTime;
                _nextPhaseDecision = 0;
                // The handover starts with the walk order already sent.
                MoveCrewToTarget();
                Status = StringTable.bBW();
                return;
            }

            if (Game.GameTime >= _nextPhaseDecision)
            {
                OrderCrewOut();
            }

            // Fails after 9 seconds if anyone is still seated.
            if (Game.GameTime - _phaseTimer >= GatherTimeoutMs)
            {
                Fail(StringTable.CWz());
            }
        }

        private void ProcessHandover()
        {
            List<Ped> crew = GetLivingCrew();
            // A crew member back in a vehicle fails the handover.
            if (crew.Any(p => p.IsInVehicle()))
            {
                Fail(StringTable.CwA());
                return;
            }

            // _target is non-null here, because Process fails this phase before this point when
            // the target is invalid.
            float leaderDistance = Ped.Position.DistanceTo(_target.Position);
            bool crewClose = crew.All(IsNearTarget);
            // Needs the leader within 3 units of the target and every living crew member within 6;
            // the non-short-circuit AND evaluates both.
            if (leaderDistance <= HandoverDistance & crewClose)
            {
                _phase = ShopRobberyState.Finalizing;
                _phaseTimer = Game.GameTime;
                IsSucceeded = true;
                Status = StringTable.Cwa();
                DebugUtils.Log(_config, string.Format(StringTable.CwB(), crew.Count, Ped.Handle)
                    + string.Format(StringTable.Cwb(), _target.Handle, leaderDistance));
                return;
            }

            // Fails if the leader falls more than 70 units behind or after 30 seconds in this
            // phase.
            if (leaderDistance > MaxHandoverDistance || Game.GameTime - _phaseTimer >= HandoverTimeoutMs)
            {
                Fail(StringTable.CwC());
                return;
            }

            if (Game.GameTime >= _nextPhaseDecision)
            {
                MoveCrewToTarget();
            }
        }

        private void ProcessFinalizing()
        {
            if (_targetReserved)
            {
                // Each tick renews a 5 second reservation, so the target stays held until the
                // caller ends the state.
                PedQuery.Reserve(_target.Handle, 5000);
            }

            if (Game.GameTime >= _nextPhaseDecision)
            {
                // HoldCrew runs once a second, and each 1500 ms standstill overlaps the next.
                HoldCrew();
                _nextPhaseDecision = Game.GameTime + 1000;
            }
        }

        /// <summary>
        /// Unlike Abandon, Fail sets the phase to Done and a fixed status, and plays no line.
        /// </summary>
        private void Fail(string reason)
        {
            GetFailureReason = reason;
            IsEscaped = false;
            ReleaseTarget();
            _destinationBlip.ClearDestination();
            _phase = ShopRobberyState.Done;
            Status = StringTable.Cwc();
            IsDone = true;
            DebugUtils.Log(_config, string.Format(StringTable.CwD(), reason, GetLivingCrew().Count));
        }

        private void Abandon(string reason, bool escaped)
        {
            // Abandon leaves the phase unchanged and uses the reason as the status.
            GetFailureReason = reason;
            IsEscaped = escaped;
            ReleaseTarget();
            _destinationBlip.ClearDestination();
            Status = reason;
            PlayFailureLine();
            IsDone = true;
            DebugUtils.Log(_config, string.Format(StringTable.CwI(), reason, escaped));
        }

        private void IssueDriveCommand(bool force)
        {
            // A call with force false does nothing; every call in this class passes true.
            if (!force || !HasDriverAndVehicle() || _shopPosition == Vector3.Zero) return;

            var settings = GetDriveSettings();
            // The helper returns the road point actually driven to, which becomes the reference
            // for retargeting and the distance checks.
            _driveTarget = RoadPositioning.SeatPedAtRoadNode(Ped, _ukamVehicle, _parkingPosition, DriveNodeOffset, settings.speed, (int)settings.flags, true);
            _lastDriveSettings = settings;
            _lastDriveCommandTime = Game.GameTime;
            _lastKnownUkamPosition = _ukamVehicle.Position;
            // A new command counts as movement, which restarts the stuck timer.
            _lastUkamMovementTime = Game.GameTime;
            DebugUtils.Log(_config, string.Format(StringTable.Cwd(), _selectedShopName, _driveTarget, settings.speed));
        }

        private void SelectShop(RobberyShop shop, Vector3 origin)
        {
            // Without a shop, the defaults are a zero position, search radius 35, entry radius 12
            // and defense chance 20; the parking spot falls back to the shop position.
            _selectedShopName = shop?.Name ?? StringTable.CwE();
            _shopPosition = shop?.Position ?? Vector3.Zero;
            _parkingPosition = shop?.SelectParkingPosition(origin) ?? _shopPosition;
            _searchRadius = shop != null ? shop.SearchRadius : 35f;
            _entryRadius = shop != null ? shop.EntryRadius : 12f;
            _shopkeeperDefenseChance = shop != null ? shop.ShopkeeperDefenseChance : 20;
        }

        /// <summary>
        /// Ranks shops by the distance from origin to the parking spot each shop picks for that
        /// origin, not to the shop itself.
        /// </summary>
        private static RobberyShop FindNearestShop(Vector3 origin)
        {
            return RobberyShopStore.All
                .Where(s => s != null && s.Position != Vector3.Zero)
                .OrderBy(s => s.SelectParkingPosition(origin).DistanceTo(origin))
                .FirstOrDefault();
        }

        private bool TrySwitchToNextShop()
        {
            if (!IsVehicleUsable()) return false;

            // Picks the unvisited shop whose parking spot, chosen for the vehicle's position, is
            // closest to the vehicle.
            RobberyShop next = RobberyShopStore.All
                .Where(IsUnvisitedShop)
                .OrderBy(DistanceFromVehicle)
                .FirstOrDefault();
            if (next == null) return false;

            string previousShop = _selectedShopName;
            SelectShop(next, _ukamVehicle.Position);
            _visitedShops.Add(_selectedShopName);
            // Releases any target and points the blip back at the new parking spot.
            DropTarget();
            IsSucceeded = false;
            // Clears the early scan state so that scanning can run again near the new shop.
            _earlyScanStarted = false;
            _earlyTargetFound = false;
            _nextEarlyScanTime = 0;
            _phase = ShopRobberyState.Driving;
            _phaseTimer = Game.GameTime;
            _lastKnownUkamPosition = _ukamVehicle.Position;
            _lastUkamMovementTime = Game.GameTime;
            _destinationBlip.ShowPointDestination(_parkingPosition, _config, StringTable.CWI(), StringTable.CWi());
            IssueDriveCommand(true);
            Status = StringTable.bBs() + _selectedShopName;
            DebugUtils.Log(_config, StringTable.Cwe() + previousShop + StringTable.TextSlot51()
                + string.Format(StringTable.CwF(), _selectedShopName, _parkingPosition));
            return true;
        }

        private bool TryAcquireTarget()
        {
            // A still-valid current target is reused without asking the provider again.
            if (IsTargetValid()) return true;

            Ped found = _targetProvider?.Invoke(_shopPosition, _searchRadius);
            if (found == null || !found.Exists() || found.IsDead) return false;

            _target = found;
            CurrentTarget = found;
            // Reserves the target for the full duration plus 5 seconds; Finalizing keeps renewing
            // it after that.
            PedQuery.Reserve(_target.Handle, Duration + 5000);
            _targetReserved = true;
            _destinationBlip.ShowPedDestination(_target, _config, StringTable.Cwf(), StringTable.CwG());
            DebugUtils.Log(_config, string.Format(StringTable.Cwg(), _selectedShopName, _target.Handle)
                + string.Format(StringTable.CwH(), _target.Position.DistanceTo(_shopPosition)));
            return true;
        }

        private void OrderCrewOut()
        {
            foreach (Ped member in GetLivingCrew())
            {
                // Only members seated in this vehicle are ordered out; the repeat in
                // ProcessGatheringCrew covers any that have not left yet.
                if (member.IsInVehicle(_ukamVehicle))
                {
                    PedUtils.TaskLeaveVehicle(_config, member, _ukamVehicle, 0, StringTable.Cwh());
                }
            }

            _nextPhaseDecision = Game.GameTime + CrewOrderIntervalMs;
        }

        private void MoveCrewToTarget()
        {
            int followerIndex = 0;
            foreach (Ped member in GetLivingCrew())
            {
                // The leader stops at 2.5, and followers stop at 3.2 plus 0.35 per earlier
                // follower, so the third follower stops at 3.2 + 0.7 = 3.9 to avoid crowding.
                float stopDistance = member.Handle == Ped.Handle ? 2.5f : 3.2f + 0.35f * followerIndex++;
                Function.Call(Hash.TASK_GO_TO_ENTITY, member.Handle, _target.Handle, -1, stopDistance, 2f, 1073741824, 0);
            }

            _nextPhaseDecision = Game.GameTime + CrewOrderIntervalMs;
        }

        private void HoldCrew()
        {
            foreach (Ped member in GetLivingCrew())
            {
                member.Task.ClearAll();
                member.Task.StandStill(1500);
            }
        }

        private List<Ped> GetLivingCrew()
        {
            // Excludes the player and builds a new list on each call.
            return _crewMembers.Where(p => p != null && p.Exists() && !p.IsDead && !p.IsPlayer).ToList();
        }

        private void SetCrewPermanentTasks(bool enable)
        {
            foreach (Ped member in GetLivingCrew())
            {
                // Sets both the property and the native so that the crew ignore non-temporary
                // events during the robbery.
                member.BlockPermanentEvents = enable;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, member.Handle, enable);
            }
        }

        private void HoldVehicle()
        {
            if (!HasDriverAndVehicle() || !Ped.IsInVehicle(_ukamVehicle)) return;

            // Lasts 1800 ms, which is why the waiting phases send it again every tick.
            Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, Ped.Handle, _ukamVehicle.Handle, 27, 1800);
        }

        private void CaptureCurrentCrewVehicleSeats()
        {
            // Seats run from -1, the driver seat, up to PassengerCapacity minus 1; a capacity of 3
            // checks -1, 0, 1 and 2.
            for (int seatIndex = -1; seatIndex < _ukamVehicle.PassengerCapacity; seatIndex++)
            {
                VehicleSeat seat = (VehicleSeat)seatIndex;
                Ped occupant = _ukamVehicle.GetPedOnSeat(seat);
                if (occupant == null || !occupant.Exists() || occupant.IsPlayer) continue;
                // Only crew members are recorded; other occupants are skipped.
                if (!_crewMembers.Any(p => p != null && p.Handle == occupant.Handle)) continue;

                _crewVehicleSeats[occupant.Handle] = seat;
            }
        }

        private (float speed, VehicleDrivingFlags flags) GetDriveSettings()
        {
            if (_speedOverride != null)
            {
                return _speedOverride();
            }

            // Used when no override is given: speed 18 with the normal driving style.
            return (18f, (VehicleDrivingFlags)DrivingStyle.Normal);
        }

        private bool IsDriverAlive()
        {
            return Ped != null && Ped.Exists() && !Ped.IsDead;
        }

        private bool IsVehicleUsable()
        {
            return _ukamVehicle != null && _ukamVehicle.Exists() && !_ukamVehicle.IsDead && _ukamVehicle.IsDriveable;
        }

        private bool HasDriverAndVehicle()
        {
            return IsDriverAlive() && IsVehicleUsable();
        }

        private bool IsTargetValid()
        {
            // A target inside any vehicle counts as invalid.
            return _target != null && _target.Exists() && !_target.IsDead && !_target.IsPlayer && !_target.IsInVehicle();
        }

        private void PlayFailureLine()
        {
            if (_failureLinePlayed || !IsDriverAlive()) return;

            _failureLinePlayed = true;
            // A new Random is created on each call; _failureLinePlayed keeps this to one call
            // anyway.
            PedSpeech.PlaySpeech(Ped, FailureLines[new Random().Next(FailureLines.Length)], StringTable.kF());
        }

        private void ReleaseTarget()
        {
            // Does nothing when nothing is reserved, so repeated calls from Fail, Abandon and
            // OnExit are harmless.
            if (!_targetReserved || _target == null) return;

            PedQuery.ReleaseHandle(_target.Handle);
            _targetReserved = false;
        }

        private void DropTarget()
        {
            ReleaseTarget();
            _target = null;
            CurrentTarget = null;
            // With no target, the blip goes back to the parking point.
            _destinationBlip.ShowPointDestination(_parkingPosition, _config, StringTable.CWI(), StringTable.CWi());
        }

        private bool IsNearTarget(Ped member)
        {
            return member.Position.DistanceTo(_target.Position) <= CrewGatherDistance;
        }

        private bool IsUnvisitedShop(RobberyShop shop)
        {
            if (shop != null && shop.Position != Vector3.Zero)
            {
                // A shop with a null name is looked up under the empty string.
                return !_visitedShops.Contains(shop.Name ?? string.Empty);
            }

            return false;
        }

        private float DistanceFromVehicle(RobberyShop shop)
        {
            // Uses the same parking-spot distance as FindNearestShop, measured from the vehicle.
            return shop.SelectParkingPosition(_ukamVehicle.Position).DistanceTo(_ukamVehicle.Position);
        }

        private enum ShopRobberyState
        {
            Driving = 0,
            /// <summary>
            /// The waiting-at-the-shop phase, handled by ProcessArrival.
            /// </summary>
            Fleeing = 1,
            GatheringCrew = 2,
            Handover = 3,
            Finalizing = 4,
            /// <summary>
            /// Only Fail sets this; the other endings leave the phase as it was.
            /// </summary>
            Done = 5,
        }
    }
}
