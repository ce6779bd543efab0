/*
 * Gathers a batch of gang peds on foot into vehicles that drive to a rally point, take the peds
 * aboard as passengers, and are then released. StartGangOperation either merges the peds into a
 * nearby unfinished mission of the same gang or builds a new mission. That mission's squads come
 * first from nearby vehicles already driven by gang members and then from spawned vehicles, both
 * through FillSquads. UpdateOperation registers each squad vehicle as a snapshot in the mission's
 * CarjackTracker and marks the mission Driving; TickOperation is then called repeatedly to detect
 * arrival, board passengers, and finish once every vehicle has arrived or been given up. The
 * tracker's handle sets (driver, passenger, escort, blocked, reserved) carry the per-ped
 * bookkeeping between ticks, while spawning, blips, stop distances and driving are supplied by the
 * owner as delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Reporting;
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
using GangSpawnResult = App.MilitaryPatrols.ConquestSquad;

namespace App.MilitaryPatrols
{
    /// <summary>
    /// Keeps no per-mission state of its own: every mission lives in the shared _missions list and
    /// its Director tracker, so one instance serves any number of concurrent operations. The states
    /// the code sets give the order of use: StartGangOperation creates a Pending mission,
    /// UpdateOperation tracks its vehicles and sets Driving, and TickOperation is called with the
    /// current game time until the mission is Finished.
    /// </summary>
    internal sealed class GangOperationManager
    {
        private readonly Config _cfg;
        private readonly Random _rng;
        /// <summary>
        /// Shared with the owner. Missions are appended here on creation and searched both for
        /// merging and for handles already busy in other unfinished missions. The constructor
        /// throws if it is null.
        /// </summary>
        private readonly List<ConquestMission> _missions;
        /// <summary>
        /// Callbacks supplied by the owner for squad registration, blips, cleanup, spawn placement,
        /// per-squad stop distance, cross-mission vehicle tracking, driving, vehicle preparation
        /// and spawning. The private wrappers below only forward to them, so how null input is
        /// handled is up to the callbacks.
        /// </summary>
        private readonly Action<ConquestMission, GangSpawnResult> _addSquad;
        private readonly Func<Entity, EventDefinition, Blip> _createBlip;
        private readonly Action<ConquestMission> _cleanupMission;
        private readonly Func<Vector3, Vector3, Vector3, float, int, List<Vector3>, Vector3> _selectSpawnPosition;
        private readonly Func<ConquestMission, int, float> _getStopDistance;
        private readonly Func<int, bool> _isVehicleTracked;
        private readonly PedIntoVehicleAction _driveTo;
        private readonly VehicleReadyCheck _prepareVehicle;
        private readonly SpawnVehicleFunc _spawnSquad;
        /// <summary>
        /// Minimum gap between reissued drive orders for a snapshot that has not yet arrived; the
        /// next allowed time is stored in VehicleSnapshot.Attempts.
        /// </summary>
        private const int RetryIntervalMs = 2000;
        /// <summary>
        /// Hold length in milliseconds passed to PedQuery.ExtendPedHold for recruited drivers, and
        /// renewed for every tracked driver on each tick.
        /// </summary>
        private const int DriverHoldMs = 120000;
        /// <summary>
        /// Number of stall recoveries a vehicle gets, counted in VehicleSnapshot.TimeoutTime,
        /// before it is blocked and sent away.
        /// </summary>
        private const int MaxRetryAttempts = 4;
        /// <summary>
        /// Multiplier on the per-squad stop distance that defines the arrival circle: with a stop
        /// distance of 10 m, a vehicle counts as arrived within 25 m.
        /// </summary>
        private const float ArrivalRadiusFactor = 2.5f;
        /// <summary>
        /// Vertical tolerance in metres, used only when accepting a stalled vehicle as arrived. A
        /// vehicle stuck more than 6 m above or below the rally point is retried instead.
        /// </summary>
        private const float MaxHeightDifference = 6f;
        /// <summary>
        /// How long a driver that has just arrived is held in the vehicle through
        /// PedQuery.HoldDriverInVehicle.
        /// </summary>
        private const int ArrivalHoldMs = 15000;
        /// <summary>
        /// Lower bound on the boarding radius; the event's DetectRadius is used when it is larger.
        /// </summary>
        private const float MinBoardingRadius = 50f;
        /// <summary>
        /// Floor on spawn attempts; otherwise SpawnVehicles tries twice per missing seat.
        /// </summary>
        private const int MinSpawnAttempts = 2;
        private const int SpawnRetryLimit = 3;

        /// <summary>
        /// Final gate before FinishOperation. It returns false while any arrived, locked vehicle is
        /// still held, which defers finishing until the loop in TickOperation's complete phase has
        /// released that vehicle. Otherwise, every ped in a SeatOccupants map that is gone, dead or
        /// not inside that vehicle counts as unseated. Those not already reserved are moved from
        /// escorts to reserved, one of them speaks, and all are released. A null tracker counts as
        /// nothing to wait for.
        /// </summary>
        private bool TryReleaseUnseatedPeds(CarjackTracker tracker)
        {
            if (tracker == null)
            {
                return true;
            }

            foreach (var snapshot in tracker.Vehicles)
            {
                if (snapshot.IsLocked && PedQuery.IsVehicleHeld(snapshot.TargetVehicle))
                {
                    return false;
                }
            }

            // A set, because one ped handle can appear in the occupant maps of several snapshots.
            var unseatedHandles = new HashSet<int>();
            foreach (var snapshot in tracker.Vehicles)
            {
                foreach (var handle in snapshot.SeatOccupants.Keys)
                {
                    var ped = GetPed(handle);
                    var isSeated = ped != null &&
                        ped.Exists() &&
                        !ped.IsDead &&
                        snapshot.TargetVehicle != null &&
                        snapshot.TargetVehicle.Exists() &&
                        ped.IsInVehicle(snapshot.TargetVehicle);
                    if (!isSeated)
                    {
                        unseatedHandles.Add(handle);
                    }
                }
            }

            // Reserved peds were already released earlier, so subtracting them stops a ped from
            // being released or logged twice across ticks.
            unseatedHandles.ExceptWith(tracker.ReservedHandles);
            if (unseatedHandles.Count > 0)
            {
                foreach (var handle in unseatedHandles)
                {
                    DebugUtils.Log(_cfg, string.Format(StringTable.bIK(), handle));
                }

                // Reserving these peds and removing them from escorts makes later counts and
                // passes treat them as handled rather than as seated passengers.
                tracker.ReservedHandles.UnionWith(unseatedHandles);
                tracker.EscortHandles.ExceptWith(unseatedHandles);
                PlayReleaseSpeech(unseatedHandles);
                ReleasePeds(unseatedHandles, false);
            }

            return true;
        }

        /// <summary>
        /// Plays the release line on only the first handle that resolves to a living non-player
        /// ped, then stops. A released group therefore produces a single voice line, not one per
        /// member.
        /// </summary>
        private static void PlayReleaseSpeech(IEnumerable<int> pedHandles)
        {
            if (pedHandles == null)
            {
                return;
            }

            foreach (var handle in pedHandles)
            {
                var ped = GetPed(handle);
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                {
                    continue;
                }

                PedSpeech.PlaySpeech(ped, StringTable.kd(), StringTable.kF());
                return;
            }
        }

        /// <summary>
        /// Ends a mission. It logs the tracker's vehicle and handle counts, forgets each surviving
        /// driver in PedQuery, empties the driver and passenger sets, and marks the mission
        /// Finished. Peds are not released here, and because the sets are cleared, a later
        /// ClearOperationState on this mission finds no driver or passenger handles to release. A
        /// mission with no tracker is still marked Finished.
        /// </summary>
        private void FinishOperation(ConquestMission mission)
        {
            var tracker = mission?.Director;
            if (tracker == null)
            {
                if (mission != null)
                {
                    mission.CombatTask = Slot.Finished;
                }
                return;
            }

            DebugUtils.Log(_cfg,
                string.Format(StringTable.bIk(), tracker.Vehicles.Count) +
                string.Format(StringTable.bIL(), tracker.Vehicles.Count(snapshot => snapshot.HasEscort)) +
                string.Format(StringTable.bIl(), tracker.Vehicles.Count(snapshot => snapshot.IsBlocked)) +
                string.Format(StringTable.bIM(), tracker.EscortHandles.Count) +
                string.Format(StringTable.bIm(), tracker.BlockedHandles.Count) +
                string.Format(StringTable.bIN(), tracker.ReservedHandles.Count));

            foreach (var snapshot in tracker.Vehicles)
            {
                if (snapshot.Driver != null && snapshot.Driver.Exists())
                {
                    PedQuery.ForgetPed(snapshot.Driver.Handle);
                }
            }

            tracker.DriverHandles.Clear();
            tracker.PassengerHandles.Clear();
            mission.CombatTask = Slot.Finished;
        }

        /// <summary>
        /// Undoes a mission's hold on the world. Every tracked vehicle is released and every
        /// surviving driver forgotten; then all driver and passenger handles except blocked ones
        /// are released, and permanently is passed on to the registries. Blocked peds are left out
        /// because ReleaseStragglers marked them assigned while they sat in a vehicle. The handle
        /// set is copied before the tracker's sets are cleared, so the release still sees it.
        /// </summary>
        public void ClearOperationState(ConquestMission mission, bool permanently)
        {
            var tracker = mission?.Director;
            if (tracker == null)
            {
                return;
            }

            var handles = new HashSet<int>(tracker.DriverHandles);
            handles.UnionWith(tracker.PassengerHandles);
            handles.ExceptWith(tracker.BlockedHandles);
            foreach (var snapshot in tracker.Vehicles)
            {
                PedQuery.ReleaseVehicle(snapshot.TargetVehicle, _cfg, StringTable.bIn());
                if (snapshot.Driver != null && snapshot.Driver.Exists())
                {
                    PedQuery.ForgetPed(snapshot.Driver.Handle);
                }
            }

            tracker.DriverHandles.Clear();
            tracker.PassengerHandles.Clear();
            ReleasePeds(handles, permanently);
        }

        /// <summary>
        /// Drops non-positive and duplicate handles first; if none remain, nothing is called. Each
        /// handle that still resolves to a living, non-player, non-excluded ped gets
        /// PedQuery.ReleasePed at its current position. The registry-level releases that follow
        /// receive the whole filtered list, so dead or vanished peds are also cleared from PedQuery
        /// and from the battle-actor holds.
        /// </summary>
        private void ReleasePeds(IEnumerable<int> pedHandles, bool permanently)
        {
            if (pedHandles == null)
            {
                return;
            }

            var handles = pedHandles.Where(handle => handle > 0).Distinct().ToList();
            if (handles.Count == 0)
            {
                return;
            }

            foreach (var handle in handles)
            {
                var ped = GetPed(handle);
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer || PedQuery.IsExcludedPed(ped))
                {
                    continue;
                }

                PedQuery.ReleasePed(ped, ped.Position, false, true, _cfg, null, VehicleSeat.None, false, false, false, true, true, false, null, false);
            }

            PedQuery.ReleasePedHandles(handles, _cfg, permanently);
            CombatRelationshipUtils.ReleaseHeldBattleActors(handles, _cfg, permanently);
        }

        /// <summary>
        /// Stores the configuration, random source, shared mission list and callbacks. Only
        /// missions is checked here; a null callback shows up only when its wrapper is invoked.
        /// </summary>
        public GangOperationManager(
            Config cfg,
            Random rng,
            List<ConquestMission> missions,
            Action<ConquestMission, GangSpawnResult> addSquad,
            Func<Entity, EventDefinition, Blip> createBlip,
            Action<ConquestMission> cleanupMission,
            Func<Vector3, Vector3, Vector3, float, int, List<Vector3>, Vector3> selectSpawnPosition,
            Func<ConquestMission, int, float> getStopDistance,
            Func<int, bool> isVehicleTracked,
            PedIntoVehicleAction driveTo,
            VehicleReadyCheck prepareVehicle,
            SpawnVehicleFunc spawnSquad)
        {
            _cfg = cfg;
            _rng = rng;
            _missions = missions ?? throw new ArgumentNullException(StringTable.bHl());
            _addSquad = addSquad;
            _createBlip = createBlip;
            _cleanupMission = cleanupMission;
            _selectSpawnPosition = selectSpawnPosition;
            _getStopDistance = getStopDistance;
            _isVehicleTracked = isVehicleTracked;
            _driveTo = driveTo;
            _prepareVehicle = prepareVehicle;
            _spawnSquad = spawnSquad;
        }

        /// <summary>
        /// The private methods from here to TryFindGround forward to the injected callbacks and to
        /// SpawnGeometry, so the rest of the class calls them like ordinary members, with default
        /// arguments where given.
        /// </summary>
        private void AddSquad(ConquestMission mission, GangSpawnResult result)
        {
            _addSquad(mission, result);
        }

        private Blip CreateBlip(Entity entity, EventDefinition eventDefinition)
        {
            return _createBlip(entity, eventDefinition);
        }

        private void CleanupMission(ConquestMission mission)
        {
            _cleanupMission(mission);
        }

        private Vector3 SelectSpawnPosition(Vector3 center, Vector3 direction, Vector3 side, float distance, int squadIndex, List<Vector3> usedPositions = null)
        {
            return _selectSpawnPosition(center, direction, side, distance, squadIndex, usedPositions);
        }

        private float GetStopDistance(ConquestMission mission, int squadIndex)
        {
            return _getStopDistance(mission, squadIndex);
        }

        private bool IsVehicleTracked(int vehicleHandle)
        {
            return _isVehicleTracked(vehicleHandle);
        }

        /// <summary>
        /// Every call in this class passes speed, style, spread and the flag explicitly, so these
        /// defaults never take effect within it.
        /// </summary>
        private void DriveTo(Ped driver, Vehicle vehicle, Vector3 destination, float stopDistance, float speed = 25f, int drivingStyle = 786603, float spread = 0f, bool ignoreSpeedLimit = false)
        {
            _driveTo(driver, vehicle, destination, stopDistance, speed, drivingStyle, spread, ignoreSpeedLimit);
        }

        /// <summary>
        /// Records a chosen spawn point, via SpawnGeometry.AddIfSet, in the list that is later
        /// handed to the position selector.
        /// </summary>
        private static void RememberSpawnPoint(List<Vector3> usedPositions, Vector3 position)
        {
            SpawnGeometry.AddIfSet(usedPositions, position);
        }

        private GangSpawnResult SpawnSquad(SpawnVehicleSpec vehicleSpec, GangProfile profile, List<int> modelHashes, Vector3 position, int pedCount, bool isPartner = false, bool isEnemy = false, LoadoutCursor loadout = null)
        {
            return _spawnSquad(vehicleSpec, profile, modelHashes, position, pedCount, isPartner, isEnemy, loadout);
        }

        /// <summary>
        /// Returns false when SpawnGeometry finds no ground; TickOperation then keeps the raw rally
        /// point as its destination.
        /// </summary>
        private static bool TryFindGround(Vector3 position, out Vector3 groundPosition)
        {
            return SpawnGeometry.TryFindGroundPosition(position, out groundPosition);
        }

        /// <summary>
        /// Entry point for a new batch of gang peds. Handles in releasedHandles are released up
        /// front, whatever the outcome. The remaining handles are filtered to positive distinct
        /// values; if there is no gang, no handle or a zero origin, they are released and nothing
        /// starts. When TryStartOperation reports failure, one ped speaks and all are released, so
        /// no supplied ped stays held by a mission that never formed.
        /// </summary>
        public void StartGangOperation(GangId gang, GangId rivalGang, Vector3 origin, IReadOnlyCollection<int> pedHandles, IReadOnlyCollection<int> releasedHandles)
        {
            ReleasePeds(releasedHandles, false);
            var handles = pedHandles?.Where(handle => handle > 0).Distinct().ToList() ?? new List<int>();
            DebugUtils.Log(_cfg,
                string.Format(StringTable.bIO(), gang, rivalGang) +
                string.Format(StringTable.bIo(), handles.Count, releasedHandles != null ? releasedHandles.Count : 0));
            if (gang == GangId.None || handles.Count == 0 || origin == Vector3.Zero)
            {
                ReleasePeds(handles, false);
                DebugUtils.Log(_cfg, StringTable.bIP() + string.Format(StringTable.bIp(), gang, handles.Count, origin != Vector3.Zero));
                return;
            }

            var request = new GangOperationRequest
            {
                Gang = gang,
                Origin = origin,
                PedHandles = handles
            };
            if (!TryStartOperation(request))
            {
                PlayReleaseSpeech(handles);
                ReleasePeds(handles, false);
            }
        }

        /// <summary>
        /// Looks up the operation's event definition by name and the gang's loadout profile; if
        /// either is missing, the start fails. A nearby unfinished mission of the same gang absorbs
        /// the handles instead of a new mission being built. Otherwise, handles owned by another
        /// unfinished mission are removed, and a new Pending mission is built and filled with
        /// squads. It joins _missions only when FillSquads produced a live group vehicle and a
        /// leader; otherwise it is cleaned up and false is returned.
        /// </summary>
        private bool TryStartOperation(GangOperationRequest request)
        {
            var eventDefinition = _cfg.Events.Find(definition => string.Equals(definition.Name, StringTable.CXq(), StringComparison.OrdinalIgnoreCase));
            if (eventDefinition == null)
            {
                DebugUtils.Log(_cfg, StringTable.bIQ());
                return false;
            }

            if (!_cfg.GangLoadouts.TryGetValue(request.Gang, out var profile) || profile == null)
            {
                DebugUtils.Log(_cfg, string.Format(StringTable.bIq(), request.Gang));
                return false;
            }

            var existing = FindExistingMission(request.Gang, request.Origin, eventDefinition, request.PedHandles);
            if (existing != null)
            {
                // Counts only handles that were not already members. The mission is refilled and
                // Cooldown refreshed only when it actually grew, so repeating a request with the
                // same peds changes nothing.
                var added = 0;
                foreach (var handle in request.PedHandles)
                {
                    if (existing.Director.DriverHandles.Add(handle))
                    {
                        added++;
                    }
                }

                if (added > 0)
                {
                    existing.Cooldown = Game.GameTime;
                    FillSquads(existing, profile);
                }

                DebugUtils.Log(_cfg,
                    string.Format(StringTable.bIR(), request.Gang) +
                    string.Format(StringTable.bIr(), added, existing.Director.DriverHandles.Count) +
                    string.Format(StringTable.bIS(), existing.EnumerateVehicles().Count()));
                // A merged request reports success even when nothing was added, so the caller does
                // not release peds that now belong, or already belonged, to the existing mission.
                return true;
            }

            var busyHandles = new HashSet<int>(_missions
                .Where(mission => mission.CombatTask != Slot.Finished && mission.Director != null)
                .SelectMany(mission => mission.Director.DriverHandles));
            // Changes the request's list in place, so a ped owned by a live mission elsewhere is
            // never moved into a second one. If every handle was busy, true is returned and the
            // caller leaves those peds with their current mission.
            request.PedHandles.RemoveAll(busyHandles.Contains);
            if (request.PedHandles.Count == 0)
            {
                DebugUtils.Log(_cfg, string.Format(StringTable.bIs(), request.Gang) + StringTable.bIT());
                return true;
            }

            var gameTime = Game.GameTime;
            // Starts as Pending; UpdateOperation moves it to Driving once its vehicles are
            // tracked. Every requested handle starts as a member in DriverHandles, even though
            // these are the peds that BoardPassengers later seats as passengers.
            var newMission = new ConquestMission
            {
                Event = eventDefinition,
                CombatTask = Slot.Pending,
                Profile = profile,
                RallyPoint = request.Origin,
                LastPosition = request.Origin,
                RivalGang = request.Gang,
                Cooldown = gameTime,
                IsCompleted = true,
                HasArrived = true,
                Director = new CarjackTracker
                {
                    Gang = request.Gang,
                    DriverHandles = new HashSet<int>(request.PedHandles)
                }
            };
            FillSquads(newMission, profile);
            // FillSquads can end with no vehicle, for example when the gang has no ped models or
            // no vehicle model with more than one seat. Without a group vehicle the mission cannot
            // drive, so it is discarded.
            if (newMission.GroupVehicle == null || !newMission.GroupVehicle.Exists() || newMission.Leader == null)
            {
                DebugUtils.Log(_cfg, StringTable.bIt() + string.Format(StringTable.bIU(), request.Gang));
                CleanupMission(newMission);
                return false;
            }

            _missions.Add(newMission);
            DebugUtils.Log(_cfg,
                string.Format(StringTable.bIu(), request.Gang) +
                string.Format(StringTable.bIV(), newMission.EnumerateVehicles().Count()) +
                string.Format(StringTable.bIv(), request.PedHandles.Count));
            return true;
        }

        /// <summary>
        /// Returns the first unfinished, incomplete mission of the same gang whose last position is
        /// either within the search radius of the new origin, or within the wider max reach while
        /// already sharing at least one member. The search radius is the larger of DetectRadius and
        /// 2.5 times StopDistance, each floored at 1: DetectRadius 30 and StopDistance 20 give
        /// max(30, 50) = 50. Without an event definition it is 2.5.
        /// </summary>
        private ConquestMission FindExistingMission(GangId gang, Vector3 center, EventDefinition eventDefinition, IReadOnlyCollection<int> extraPeds)
        {
            var searchRadius = Math.Max(
                Math.Max(1f, eventDefinition != null ? eventDefinition.DetectRadius : 0f),
                Math.Max(1f, eventDefinition != null ? eventDefinition.StopDistance : 0f) * 2.5f);
            var maxReach = GetMaxReach(eventDefinition);
            return _missions.FirstOrDefault(mission =>
                mission != null &&
                mission.CombatTask != Slot.Finished &&
                mission.Director != null &&
                !mission.Director.IsComplete &&
                mission.Director.Gang == gang &&
                (mission.LastPosition.DistanceTo(center) <= searchRadius ||
                 mission.LastPosition.DistanceTo(center) <= maxReach && SharesAnyHandle(mission.Director, extraPeds)));
        }

        /// <summary>
        /// True when any positive handle in the list is already a member of the tracker; null or
        /// empty input gives false.
        /// </summary>
        private static bool SharesAnyHandle(CarjackTracker tracker, IReadOnlyCollection<int> pedHandles)
        {
            if (tracker == null || pedHandles == null || pedHandles.Count == 0)
            {
                return false;
            }

            foreach (var handle in pedHandles)
            {
                if (handle > 0 && tracker.DriverHandles.Contains(handle))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sizes the convoy to the members that still need a seat, capped at 6 seats. Free
        /// passenger seats on existing vehicles count first. Any shortfall is covered by taking
        /// over nearby vehicles driven by gang members within the event's max reach, and any seats
        /// still missing by spawning. Example: 8 available members and 2 free seats give a target
        /// of 6, so recruitment looks for 4 seats; if it finds only one car with 3 free seats,
        /// spawning is asked for 1 more.
        /// </summary>
        private void FillSquads(ConquestMission mission, GangProfile profile)
        {
            if (mission?.Director == null || profile == null)
            {
                return;
            }

            var maxSeats = 6;
            var targetSeats = Math.Min(CountAvailableMembers(mission.Director), maxSeats);
            var freeSeats = CountFreeSeats(mission);
            if (freeSeats < targetSeats)
            {
                RecruitNearbyVehicles(mission, GetMaxReach(mission.Event), targetSeats - freeSeats);
                freeSeats = CountFreeSeats(mission);
            }

            if (freeSeats < targetSeats)
            {
                SpawnVehicles(mission, profile, targetSeats - freeSeats);
            }
        }

        /// <summary>
        /// Counts members that are not yet seated, blocked or reserved and that IsAvailableMember
        /// accepts. The result is both the seat target for FillSquads and the gate for the periodic
        /// boarding pass in TickOperation.
        /// </summary>
        private int CountAvailableMembers(CarjackTracker tracker)
        {
            if (tracker == null)
            {
                return 0;
            }

            var count = 0;
            foreach (var handle in tracker.DriverHandles)
            {
                if (tracker.EscortHandles.Contains(handle) ||
                    tracker.BlockedHandles.Contains(handle) ||
                    tracker.ReservedHandles.Contains(handle))
                {
                    continue;
                }

                var ped = GetPed(handle);
                if (IsAvailableMember(ped, tracker.Gang))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Radius used both to search for vehicles to recruit and as the spawn distance. It is the
        /// larger of DetectRadius (floored at 1) and the largest SpawnDistance among the event's
        /// vehicle specs: DetectRadius 40 with specs at 90 and 150 gives 150. With no event or no
        /// vehicle specs it is 120, and if every spec is null the spawn side also defaults to 120.
        /// </summary>
        private static float GetMaxReach(EventDefinition eventDefinition)
        {
            if (eventDefinition?.Vehicles == null || eventDefinition.Vehicles.Count == 0)
            {
                return 120f;
            }

            return Math.Max(
                Math.Max(1f, eventDefinition.DetectRadius),
                eventDefinition.Vehicles
                    .Where(spec => spec != null)
                    .Select(spec => spec.SpawnDistance)
                    .DefaultIfEmpty(120f)
                    .Max());
        }

        /// <summary>
        /// Accepts only existing, intact, driveable vehicles outside the excluded classes; cycles,
        /// boats, helicopters, planes, emergency vehicles and trains are never recruited.
        /// </summary>
        private static bool IsUsableVehicle(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists() || vehicle.IsDead || !vehicle.IsDriveable)
            {
                return false;
            }

            switch (vehicle.ClassType)
            {
                case VehicleClass.Cycles:
                case VehicleClass.Boats:
                case VehicleClass.Helicopters:
                case VehicleClass.Planes:
                case VehicleClass.Emergency:
                case VehicleClass.Trains:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Adds up the free passenger seats of all the mission's vehicles, using GetFreeSeats; a
        /// null mission has none.
        /// </summary>
        private int CountFreeSeats(ConquestMission mission)
        {
            if (mission == null)
            {
                return 0;
            }

            var count = 0;
            foreach (var vehicle in mission.EnumerateVehicles())
            {
                count += GetFreeSeats(vehicle).Count;
            }

            return count;
        }

        /// <summary>
        /// Takes over vehicles already driven by members of the mission's gang near its last
        /// position. A vehicle qualifies only if it is usable, not already part of this or any
        /// tracked operation, not held, and has a free passenger seat. Its driver must be a living,
        /// human, non-player gang ped that is not claimed, excluded, fighting, shooting or aiming.
        /// Candidates are taken nearest first, with ties going to more seats, until the seats
        /// gained reach seatsNeeded, so the last pick can overshoot.
        /// </summary>
        private void RecruitNearbyVehicles(ConquestMission mission, float radius, int seatsNeeded)
        {
            if (mission?.Director == null || seatsNeeded <= 0)
            {
                return;
            }

            // Handles of vehicles this mission already has, so none of its own squads is recruited
            // a second time.
            var ownedVehicles = new HashSet<int>(mission.EnumerateVehicles()
                .Where(vehicle => vehicle != null && vehicle.Exists())
                .Select(vehicle => vehicle.Handle));
            var candidates = new List<(Vehicle Vehicle, Ped Driver, int Seats, float Distance)>();
            foreach (var vehicle in PedQuery.GetNearbyVehicles(mission.LastPosition, radius))
            {
                if (!IsUsableVehicle(vehicle) ||
                    ownedVehicles.Contains(vehicle.Handle) ||
                    IsVehicleTracked(vehicle.Handle) ||
                    PedQuery.IsVehicleHeld(vehicle))
                {
                    continue;
                }

                var driver = vehicle.GetPedOnSeat(VehicleSeat.Driver);
                if (driver == null ||
                    !driver.Exists() ||
                    driver.IsDead ||
                    driver.IsPlayer ||
                    !driver.IsHuman ||
                    !driver.IsInVehicle(vehicle) ||
                    PedQuery.IsExcludedPed(driver) ||
                    driver.IsInCombat ||
                    driver.IsShooting ||
                    driver.IsAiming ||
                    PedQuery.GetPedGang(_cfg, driver) != mission.Director.Gang ||
                    PedQuery.IsPedClaimed(driver.Handle))
                {
                    continue;
                }

                // A driver that already has an assignment is accepted only when it is a member of
                // this very mission.
                if (PedQuery.GetPedAssignment(driver) != null && !mission.Director.DriverHandles.Contains(driver.Handle))
                {
                    continue;
                }

                var seats = GetFreeSeats(vehicle).Count;
                if (seats > 0)
                {
                    candidates.Add((vehicle, driver, seats, vehicle.Position.DistanceTo(mission.LastPosition)));
                }
            }

            var addedSeats = 0;
            foreach (var candidate in candidates.OrderBy(item => item.Distance).ThenByDescending(item => item.Seats))
            {
                var result = new GangSpawnResult
                {
                    SpawnedVehicle = candidate.Vehicle,
                    SpawnedPed = candidate.Driver,
                    Members = GetGangOccupants(candidate.Vehicle, mission.Director.Gang)
                };
                // The vehicle is unlocked, the driver keeps its task if the game marks it no
                // longer needed and is held for DriverHoldMs, and the vehicle is reset in
                // PedQuery. All of this happens before AssignSquad issues the drive order.
                candidate.Vehicle.LockStatus = VehicleLockStatus.Unlocked;
                candidate.Driver.KeepTaskWhenMarkedAsNoLongerNeeded = true;
                PedQuery.ExtendPedHold(candidate.Driver.Handle, DriverHoldMs);
                PedQuery.ResetVehicle(candidate.Vehicle);
                // Passing true records the vehicle in AttackedHandles, so later tracking creates
                // its snapshot with the reused flag set.
                AssignSquad(mission, result, true);
                addedSeats += candidate.Seats;
                DebugUtils.Log(_cfg,
                    string.Format(StringTable.bIW(), candidate.Vehicle.Handle) +
                    string.Format(StringTable.bIw(), candidate.Driver.Handle, candidate.Seats) +
                    string.Format(StringTable.bIX(), candidate.Distance, mission.Director.Gang));
                if (addedSeats >= seatsNeeded)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Lists the living passengers of the given gang. The model's seat count includes the
        /// driver, and VehicleSeat numbers passenger seats from 0, so indices 0 to seatCount-2
        /// cover the passenger seats; a four-seat model checks seats 0, 1 and 2. The driver is
        /// stored separately as the squad's SpawnedPed.
        /// </summary>
        private List<Ped> GetGangOccupants(Vehicle vehicle, GangId gang)
        {
            var occupants = new List<Ped>();
            if (vehicle == null || !vehicle.Exists())
            {
                return occupants;
            }

            var seatCount = Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, vehicle.Model.Hash);
            for (var seatIndex = 0; seatIndex < Math.Max(0, seatCount - 1); seatIndex++)
            {
                var ped = vehicle.GetPedOnSeat((VehicleSeat)seatIndex);
                if (ped != null && ped.Exists() && !ped.IsDead && PedQuery.GetPedGang(_cfg, ped) == gang)
                {
                    occupants.Add(ped);
                }
            }

            return occupants;
        }

        /// <summary>
        /// Spawns gang vehicles, each with one driver, until seatsNeeded passenger seats exist or
        /// the attempts run out. Only models with more than one seat are used, since a one-seat
        /// model cannot carry a passenger. If the gang has no ped models or no such vehicle model,
        /// nothing is spawned. Attempts are twice the seats needed, with a minimum of 2: needing 3
        /// seats allows 6 tries, each with a randomly chosen model.
        /// </summary>
        private void SpawnVehicles(ConquestMission mission, GangProfile profile, int seatsNeeded)
        {
            if (mission == null || seatsNeeded <= 0)
            {
                return;
            }

            var modelHashes = PedUtils.GetModelHashesForGang(_cfg, profile.GangId);
            if (modelHashes.Count == 0)
            {
                return;
            }

            var vehicleModels = (profile.Vehicles ?? new List<string>())
                .Where(model => !string.IsNullOrWhiteSpace(model))
                .Where(model =>
                {
                    var modelHash = Function.Call<int>(Hash.GET_HASH_KEY, model);
                    return Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, modelHash) > 1;
                })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (vehicleModels.Count == 0)
            {
                DebugUtils.Log(_cfg, string.Format(StringTable.bIx(), profile.GangId));
                return;
            }

            // Spawns are placed relative to the direction from the player to the rally point,
            // flattened to the horizontal plane. If the player stands on the rally point, the
            // reverse of the player's facing is used; if that is also near zero, a random
            // horizontal direction is used.
            var direction = mission.RallyPoint - Game.Player.Character.Position;
            direction.Z = 0f;
            if (direction.Length() < 0.1f)
            {
                direction = Game.Player.Character.ForwardVector * -1f;
            }

            if (direction.Length() < 0.1f)
            {
                direction = Vector3.RandomXY();
            }

            direction.Z = 0f;
            direction.Normalize();
            // Perpendicular in the horizontal plane, turned 90 degrees counterclockwise: a
            // direction of (1, 0) gives a side of (0, 1).
            var side = new Vector3(-direction.Y, direction.X, 0f);
            var spawnDistance = GetMaxReach(mission.Event);
            // Positions of existing squads seed the used list, and each chosen point is added even
            // when its spawn fails, so every attempt passes the selector a different set.
            var usedPositions = mission.EnumerateVehicles()
                .Where(vehicle => vehicle != null && vehicle.Exists())
                .Select(vehicle => vehicle.Position)
                .ToList();
            var spawnedSeats = 0;
            for (int attempts = Math.Max(MinSpawnAttempts, seatsNeeded * 2), attempt = 0; attempt < attempts && spawnedSeats < seatsNeeded; attempt++)
            {
                var model = vehicleModels[_rng.Next(vehicleModels.Count)];
                var vehicleSpec = new SpawnVehicleSpec
                {
                    Model = model,
                    Count = 1,
                    SpawnDistance = spawnDistance,
                    PedCount = 1
                };
                // Index 0 for the mission's first vehicle; later vehicles use the mission's
                // Strength value as their index.
                var squadIndex = mission.GroupVehicle == null ? 0 : mission.Strength;
                var position = SelectSpawnPosition(mission.RallyPoint, direction, side, spawnDistance, squadIndex, usedPositions);
                RememberSpawnPoint(usedPositions, position);
                var result = SpawnSquad(vehicleSpec, profile, modelHashes, position, 1, false, false, null);
                if (result == null)
                {
                    continue;
                }

                // Free seats are counted before AssignSquad runs, and the spec is recorded on the
                // mission only for successful spawns.
                var seats = GetFreeSeats(result.SpawnedVehicle).Count;
                AssignSquad(mission, result, false);
                mission.SpawnSpecs.Add(vehicleSpec);
                spawnedSeats += seats;
                DebugUtils.Log(_cfg,
                    string.Format(StringTable.bIY(), result.SpawnedVehicle.Handle) +
                    string.Format(StringTable.bIy(), model, seats) +
                    string.Format(StringTable.iS(), Math.Max(0, seatsNeeded - spawnedSeats)));
            }
        }

        /// <summary>
        /// Attaches a squad to the mission and sends its driver toward the rally point. The first
        /// squad becomes the mission's group vehicle and leader, with index 0 and the event's own
        /// StopDistance. Later squads go through the add-squad callback and use the index it leaves
        /// on the result, together with the per-squad stop distance. Results without a vehicle or a
        /// driver are ignored.
        /// </summary>
        private void AssignSquad(ConquestMission mission, GangSpawnResult result, bool reusedVehicle)
        {
            if (mission == null || result?.SpawnedVehicle == null || result.SpawnedPed == null)
            {
                return;
            }

            int squadIndex;
            if (mission.GroupVehicle == null)
            {
                mission.GroupVehicle = result.SpawnedVehicle;
                mission.Leader = result.SpawnedPed;
                mission.Members = result.Members;
                mission.Anchor = result.SpawnedVehicle.Position;
                mission.Stage = Game.GameTime;
                squadIndex = 0;
            }
            else
            {
                AddSquad(mission, result);
                squadIndex = result.SquadIndex;
            }

            var stopDistance = squadIndex == 0 ? mission.Event.StopDistance : GetStopDistance(mission, squadIndex);
            // Squads after the first get a spread that grows with their index, (index + 1) × 8:
            // index 1 uses 16 and index 2 uses 24. The first squad gets no spread.
            DriveTo(result.SpawnedPed, result.SpawnedVehicle, mission.RallyPoint, stopDistance, mission.Event.DriveSpeed, mission.Event.DrivingStyle, squadIndex > 0 ? (squadIndex + 1) * 8f : 0f, false);
            mission.GroupSize = Game.GameTime;
            if (mission.Event.BlipEnabled)
            {
                var blip = CreateBlip(result.SpawnedVehicle, mission.Event);
                if (blip != null)
                {
                    mission.Blips.Add(blip);
                }
            }

            // Squads that join a mission already in Driving are tracked at once; earlier ones are
            // tracked when UpdateOperation runs. TrackVehicle ignores a vehicle it already holds,
            // so the two paths never add the same vehicle twice.
            if (mission.CombatTask == Slot.Driving)
            {
                TrackVehicle(mission.Director, result.SpawnedVehicle, result.SpawnedPed, squadIndex, mission.RallyPoint, reusedVehicle);
            }

            // AttackedHandles marks recruited vehicles, so UpdateOperation passes the reused flag
            // into their snapshots.
            if (reusedVehicle)
            {
                mission.Director.AttackedHandles.Add(result.SpawnedVehicle.Handle);
            }
        }

        /// <summary>
        /// Registers the group vehicle as squad 0 and each further squad in the tracker, then marks
        /// the mission Driving. If no vehicle could be tracked, the mission is wound down at once:
        /// stragglers are released and the mission is finished. A missing tracker clears whatever
        /// state exists and finishes the mission.
        /// </summary>
        public void UpdateOperation(ConquestMission mission)
        {
            var tracker = mission?.Director;
            if (tracker == null)
            {
                DebugUtils.Log(_cfg, StringTable.bIZ());
                ClearOperationState(mission, false);
                if (mission != null)
                {
                    mission.CombatTask = Slot.Finished;
                }
                return;
            }

            TrackVehicle(tracker, mission.GroupVehicle, mission.Leader, 0, mission.RallyPoint, tracker.AttackedHandles.Contains(mission.GroupVehicle.Handle));
            foreach (var squad in mission.Squads)
            {
                TrackVehicle(tracker, squad.SpawnedVehicle, squad.SpawnedPed, squad.SquadIndex, mission.RallyPoint, tracker.AttackedHandles.Contains(squad.SpawnedVehicle.Handle));
            }

            if (tracker.Vehicles.Count == 0)
            {
                DebugUtils.Log(_cfg, StringTable.bIz() + mission.Event.Name + StringTable.biA());
                ReleaseStragglers(mission);
                FinishOperation(mission);
                return;
            }

            mission.CombatTask = Slot.Driving;
            DebugUtils.Log(_cfg,
                string.Format(StringTable.bia(), tracker.Vehicles.Count) +
                string.Format(StringTable.biB(), tracker.DriverHandles.Count, mission.Event.DetectRadius));
        }

        /// <summary>
        /// Adds a snapshot for a live vehicle unless one with the same handle already exists.
        /// SeatCount receives the squad index and IsMoving the reused flag. DestinationPosition
        /// starts at the vehicle's current position and is the stall reference in TickOperation.
        /// VehiclePosition is the drive target: the rally point itself for squad 0; for other
        /// squads it is moved in a random horizontal direction by (index + 1) × 8, e.g. 16 m for
        /// index 1.
        /// </summary>
        private static void TrackVehicle(CarjackTracker tracker, Vehicle vehicle, Ped driver, int squadIndex, Vector3 destination, bool reusedVehicle = false)
        {
            if (tracker == null || vehicle == null || !vehicle.Exists())
            {
                return;
            }

            if (tracker.Vehicles.Any(snapshot =>
                snapshot.TargetVehicle != null &&
                snapshot.TargetVehicle.Exists() &&
                snapshot.TargetVehicle.Handle == vehicle.Handle))
            {
                return;
            }

            tracker.Vehicles.Add(new VehicleSnapshot
            {
                TargetVehicle = vehicle,
                Driver = driver,
                SeatCount = squadIndex,
                IsMoving = reusedVehicle,
                DestinationPosition = vehicle.Position,
                StartTime = Game.GameTime,
                VehiclePosition = squadIndex > 0 ? destination + Vector3.RandomXY() * ((squadIndex + 1) * 8f) : destination
            });
        }

        /// <summary>
        /// Advances a driving mission by one step at gameTime, in milliseconds. Each snapshot not
        /// yet arrived or blocked is either blocked (vehicle or driver lost), recognised as
        /// arrived, or handled for stalls and reissued drive orders. Arrived vehicles are halted,
        /// held and locked; rival or hostile peds near them are released, and members are boarded.
        /// Every 750 ms, while members still wait, all vehicles are held again and boarding is
        /// retried. Once every snapshot is arrived or blocked, stragglers are released, and the
        /// mission finishes when no locked vehicle is still held.
        /// </summary>
        public void TickOperation(ConquestMission mission, int gameTime)
        {
            var tracker = mission?.Director;
            if (tracker == null)
            {
                var missionName = mission?.Event?.Name ?? StringTable.hr();
                DebugUtils.Log(_cfg, StringTable.bib() + missionName + StringTable.TextSlot51() + string.Format(StringTable.biC(), mission != null ? mission.InstanceId : 0));
                ClearOperationState(mission, false);
                if (mission != null)
                {
                    mission.CombatTask = Slot.Finished;
                }
                return;
            }

            // Renews the hold on every tracked driver by DriverHoldMs on each tick, before
            // anything else runs.
            ExtendDriverHolds(tracker);
            var destination = mission.RallyPoint;
            // Arrival is measured against the ground found under the rally point, or against the
            // rally point itself when no ground is found.
            if (TryFindGround(mission.RallyPoint, out var groundPosition))
            {
                destination = groundPosition;
            }

            var arrived = new List<VehicleSnapshot>();
            foreach (var snapshot in tracker.Vehicles)
            {
                if (snapshot.HasEscort || snapshot.IsBlocked)
                {
                    continue;
                }

                // A vehicle that is gone, wrecked or undriveable, or a driver that is gone, dead
                // or out of the vehicle, blocks the snapshot for good. It is skipped on later
                // ticks and counts as done in the finishing check.
                var vehicleLost = snapshot.TargetVehicle == null || !snapshot.TargetVehicle.Exists() || snapshot.TargetVehicle.IsDead || !snapshot.TargetVehicle.IsDriveable;
                var driverLost = snapshot.Driver == null || !snapshot.Driver.Exists() || snapshot.Driver.IsDead || !snapshot.Driver.IsInVehicle(snapshot.TargetVehicle);
                if (vehicleLost || driverLost)
                {
                    snapshot.IsBlocked = true;
                    DebugUtils.Log(_cfg, StringTable.bic() + (snapshot.TargetVehicle != null ? snapshot.TargetVehicle.Handle.ToString() : StringTable.TextSlot104()) + StringTable.TextSlot51() + string.Format(StringTable.biD(), vehicleLost, driverLost));
                    continue;
                }

                var stopDistance = GetStopDistance(mission, snapshot.SeatCount);
                var distance = snapshot.TargetVehicle.Position.DistanceTo(destination);
                // Arrival needs both low speed and nearness: under 2.5 metres per second and
                // within stopDistance × 2.5. A stop distance of 8 gives a 20 m circle.
                var hasArrived = snapshot.TargetVehicle.Speed < 2.5f && distance <= stopDistance * ArrivalRadiusFactor;
                if (!hasArrived)
                {
                    // Any movement of more than 1.5 m resets the stall reference and its clock, so
                    // a vehicle counts as stalled only after staying within 1.5 m of one spot for
                    // more than 8 seconds.
                    if (snapshot.TargetVehicle.Position.DistanceTo(snapshot.DestinationPosition) > 1.5f)
                    {
                        snapshot.DestinationPosition = snapshot.TargetVehicle.Position;
                        snapshot.StartTime = gameTime;
                    }

                    if (gameTime - snapshot.StartTime > 8000)
                    {
                        // A stalled vehicle already inside the arrival circle and within 6 m of
                        // the rally point's height is accepted as arrived, even though the speed
                        // test failed.
                        var closeInHeight = Math.Abs(snapshot.TargetVehicle.Position.Z - mission.RallyPoint.Z) <= MaxHeightDifference;
                        if (distance <= stopDistance * ArrivalRadiusFactor && closeInHeight)
                        {
                            hasArrived = true;
                            DebugUtils.Log(_cfg, string.Format(StringTable.bid(), snapshot.TargetVehicle.Handle, distance));
                        }
                        else
                        {
                            // Each stall retry prepares the vehicle and clears the driver's tasks.
                            // The drive order is then reissued, or, if the driver has left the
                            // vehicle, the driver is put back into the driver seat. The stall
                            // clock restarts, and the next regular reissue is pushed 2 seconds
                            // ahead.
                            if (snapshot.TimeoutTime < MaxRetryAttempts)
                            {
                                snapshot.TimeoutTime++;
                                DebugUtils.Log(_cfg, string.Format(StringTable.biE(), snapshot.TargetVehicle.Handle, distance, snapshot.TimeoutTime, MaxRetryAttempts));
                                _prepareVehicle(snapshot.TargetVehicle);
                                snapshot.Driver.Task.ClearAll();
                                if (snapshot.Driver.IsInVehicle(snapshot.TargetVehicle))
                                {
                                    DriveTo(snapshot.Driver, snapshot.TargetVehicle, snapshot.VehiclePosition, stopDistance, mission.Event.DriveSpeed, mission.Event.DrivingStyle, 0f, false);
                                }
                                else
                                {
                                    PedVehicleActions.SeatPedInVehicle(snapshot.Driver, snapshot.TargetVehicle, VehicleSeat.Driver, 10000, 1f);
                                }

                                snapshot.DestinationPosition = snapshot.TargetVehicle.Position;
                                snapshot.StartTime = gameTime;
                                snapshot.Attempts = gameTime + RetryIntervalMs;
                                continue;
                            }

                            // After MaxRetryAttempts retries the vehicle is blocked and given up;
                            // its driver cruises away instead of taking part in boarding.
                            snapshot.IsBlocked = true;
                            DebugUtils.Log(_cfg, string.Format(StringTable.bie(), snapshot.TargetVehicle.Handle) + string.Format(StringTable.biF(), distance));
                            GiveUpVehicle(snapshot);
                            continue;
                        }
                    }

                    if (!hasArrived)
                    {
                        // Until the stored retry time, a vehicle still on its way is left alone;
                        // after that the drive order is re-sent at most once per RetryIntervalMs.
                        if (gameTime < snapshot.Attempts)
                        {
                            continue;
                        }

                        DriveTo(snapshot.Driver, snapshot.TargetVehicle, snapshot.VehiclePosition, stopDistance, mission.Event.DriveSpeed, mission.Event.DrivingStyle, 0f, false);
                        snapshot.Attempts = gameTime + RetryIntervalMs;
                        continue;
                    }
                }

                // Arrival steps: mark the snapshot escorted, unlock the vehicle so members can
                // enter, halt it through the native, hold the driver in it for ArrivalHoldMs, then
                // set IsLocked and hold the vehicle. IsLocked together with the vehicle hold is
                // what TryReleaseUnseatedPeds waits on.
                snapshot.HasEscort = true;
                snapshot.TargetVehicle.LockStatus = VehicleLockStatus.Unlocked;
                Function.Call(Hash.BRING_VEHICLE_TO_HALT, snapshot.TargetVehicle.Handle, 2f, 1500, false);
                PedQuery.HoldDriverInVehicle(snapshot.Driver, snapshot.TargetVehicle, ArrivalHoldMs, true, true);
                snapshot.IsLocked = true;
                PedQuery.HoldVehicle(snapshot.TargetVehicle);
                arrived.Add(snapshot);
                DebugUtils.Log(_cfg, string.Format(StringTable.bif(), snapshot.TargetVehicle.Handle) + string.Format(StringTable.biG(), snapshot.Driver.Handle, distance, snapshot.TargetVehicle.Speed));
            }

            // Rivals are cleared around each newly arrived vehicle before boarding, within
            // DetectRadius floored at 0.
            if (arrived.Count > 0)
            {
                foreach (var snapshot in arrived)
                {
                    ScatterRivalsNear(tracker, snapshot.TargetVehicle, Math.Max(0f, mission.Event.DetectRadius));
                }

                BoardPassengers(mission, arrived);
            }

            // Tracker.Timestamp limits this retry to once per 750 ms of game time, and it runs
            // only while some member is still on foot and available.
            if (CountAvailableMembers(tracker) > 0 && gameTime >= tracker.Timestamp)
            {
                tracker.Timestamp = gameTime + 750;
                HoldVehicles(tracker);
                var readyVehicles = tracker.Vehicles.Where(HasFreeSeatsAfterArrival).ToList();
                if (readyVehicles.Count > 0)
                {
                    BoardPassengers(mission, readyVehicles);
                }
            }

            // After stragglers have been handled, a held vehicle is released once it has recorded
            // occupants and every one of them is inside. Vehicles with no recorded occupants are
            // not released by this loop.
            if (tracker.IsComplete)
            {
                foreach (var snapshot in tracker.Vehicles)
                {
                    if (snapshot.HasEscort &&
                        !snapshot.IsBlocked &&
                        snapshot.IsLocked &&
                        snapshot.SeatOccupants.Count != 0 &&
                        PedQuery.IsVehicleHeld(snapshot.TargetVehicle) &&
                        AreAllOccupantsSeated(snapshot))
                    {
                        PedQuery.ReleaseVehicle(snapshot.TargetVehicle, _cfg, StringTable.big());
                        DebugUtils.Log(_cfg, string.Format(StringTable.biH(), snapshot.TargetVehicle.Handle));
                    }
                }
            }

            // Nothing more happens until every snapshot is escorted or blocked; an empty vehicle
            // list passes this check.
            if (!tracker.Vehicles.All(snapshot => snapshot.HasEscort || snapshot.IsBlocked))
            {
                return;
            }

            // ReleaseStragglers sets IsComplete, so this branch runs at most once per mission.
            if (!tracker.IsComplete)
            {
                ReleaseStragglers(mission);
            }

            // FinishOperation waits until TryReleaseUnseatedPeds finds no locked vehicle still
            // held; until then this check repeats on later ticks.
            if (tracker.IsComplete && TryReleaseUnseatedPeds(tracker))
            {
                FinishOperation(mission);
            }
        }

        /// <summary>
        /// Picks arrived, unblocked, existing vehicles that still have a free passenger seat, for
        /// the periodic and straggler boarding passes.
        /// </summary>
        private static bool HasFreeSeatsAfterArrival(VehicleSnapshot snapshot)
        {
            return snapshot.HasEscort &&
                !snapshot.IsBlocked &&
                snapshot.TargetVehicle != null &&
                snapshot.TargetVehicle.Exists() &&
                GetFreeSeats(snapshot.TargetVehicle).Count > 0;
        }

        /// <summary>
        /// True when each ped recorded as an occupant still exists, is alive and sits in the
        /// vehicle. An empty occupant map gives true, so callers check its count separately.
        /// </summary>
        private static bool AreAllOccupantsSeated(VehicleSnapshot snapshot)
        {
            if (snapshot == null || snapshot.TargetVehicle == null || !snapshot.TargetVehicle.Exists())
            {
                return false;
            }

            foreach (var handle in snapshot.SeatOccupants.Keys)
            {
                var ped = GetPed(handle);
                if (ped == null || !ped.Exists() || ped.IsDead || !ped.IsInVehicle(snapshot.TargetVehicle))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sends a driver still in its seat off cruising with the vehicle, marks the driver no
        /// longer needed and resets the vehicle in PedQuery. In every case the driver's handle is
        /// forgotten, or 0 when there is no driver.
        /// </summary>
        private void GiveUpVehicle(VehicleSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            if (snapshot.Driver != null &&
                snapshot.Driver.Exists() &&
                !snapshot.Driver.IsDead &&
                snapshot.TargetVehicle != null &&
                snapshot.TargetVehicle.Exists() &&
                snapshot.Driver.IsInVehicle(snapshot.TargetVehicle))
            {
                snapshot.Driver.Task.ClearAll();
                snapshot.Driver.Task.CruiseWithVehicle(snapshot.TargetVehicle, 22f, (VehicleDrivingFlags)786477);
                snapshot.Driver.MarkAsNoLongerNeeded();
                PedQuery.ResetVehicle(snapshot.TargetVehicle);
            }

            PedQuery.ForgetPed(snapshot.Driver != null ? snapshot.Driver.Handle : 0);
        }

        /// <summary>
        /// Fills the free passenger seats of the given vehicles in three stages. First, members on
        /// foot within the boarding radius of any of these vehicles become boarders and passengers.
        /// Second, if seats remain beyond the number of boarders, untracked available gang peds
        /// near the vehicles are recruited nearest first, up to that surplus, and added as members.
        /// Third, every boarder–vehicle pair within the radius is tried shortest distance first,
        /// and each ped takes the first seat that PedQuery.TryEnterSeat accepts.
        /// </summary>
        private void BoardPassengers(ConquestMission mission, List<VehicleSnapshot> vehicles)
        {
            var tracker = mission.Director;
            // The radius is DetectRadius, but at least 50: DetectRadius 30 gives 50, and
            // DetectRadius 80 gives 80.
            var radius = Math.Max(MinBoardingRadius, mission.Event.DetectRadius);
            var boarders = new Dictionary<int, Ped>();
            var freeSeats = new Dictionary<int, List<VehicleSeat>>();
            foreach (var snapshot in vehicles)
            {
                // One seat list per vehicle handle. Seats are removed from it as they are tried,
                // so it is the shared budget for all the pairs below.
                freeSeats[snapshot.TargetVehicle.Handle] = GetFreeSeats(snapshot.TargetVehicle);
            }

            foreach (var handle in tracker.DriverHandles)
            {
                if (tracker.EscortHandles.Contains(handle) ||
                    tracker.BlockedHandles.Contains(handle) ||
                    tracker.ReservedHandles.Contains(handle))
                {
                    continue;
                }

                var ped = GetPed(handle);
                if (IsAvailableMember(ped, tracker.Gang) &&
                    vehicles.Any(snapshot => ped.Position.DistanceTo(snapshot.TargetVehicle.Position) <= radius))
                {
                    boarders[handle] = ped;
                    tracker.PassengerHandles.Add(handle);
                }
            }

            // Seats left over after one per boarder: 5 free seats and 3 boarders leave 2 to
            // recruit, and more boarders than seats gives 0.
            var seatsLeft = Math.Max(0, freeSeats.Values.Sum(seats => seats.Count) - boarders.Count);
            if (seatsLeft > 0)
            {
                var nearby = new Dictionary<int, (Ped Ped, float Distance)>();
                foreach (var snapshot in vehicles)
                {
                    foreach (var ped in PedQuery.GetNearbyPeds(snapshot.TargetVehicle.Position, radius))
                    {
                        if (!IsAvailableMember(ped, tracker.Gang) ||
                            tracker.DriverHandles.Contains(ped.Handle) ||
                            tracker.EscortHandles.Contains(ped.Handle) ||
                            tracker.BlockedHandles.Contains(ped.Handle) ||
                            tracker.ReservedHandles.Contains(ped.Handle))
                        {
                            continue;
                        }

                        var distance = ped.Position.DistanceTo(snapshot.TargetVehicle.Position);
                        // A ped near several vehicles is kept once, at its smallest distance to
                        // any of them.
                        if (!nearby.TryGetValue(ped.Handle, out var known) || distance < known.Distance)
                        {
                            nearby[ped.Handle] = (ped, distance);
                        }
                    }
                }

                var recruits = nearby.Values.OrderBy(candidate => candidate.Distance).Take(seatsLeft).ToList();
                foreach (var recruit in recruits)
                {
                    tracker.DriverHandles.Add(recruit.Ped.Handle);
                    tracker.PassengerHandles.Add(recruit.Ped.Handle);
                    boarders[recruit.Ped.Handle] = recruit.Ped;
                }

                if (recruits.Count > 0)
                {
                    DebugUtils.Log(_cfg,
                        string.Format(StringTable.bih(), recruits.Count) +
                        string.Format(StringTable.biI(), tracker.Gang, seatsLeft) +
                        string.Format(StringTable.bii(), recruits[0].Ped.Handle, recruits[0].Distance));
                }
            }

            // A boarder can appear in several pairs, one per vehicle in range; after sorting by
            // distance, its nearest vehicle is tried first.
            var pairs = new List<(Ped Ped, VehicleSnapshot Snapshot, float Distance)>();
            foreach (var ped in boarders.Values)
            {
                foreach (var snapshot in vehicles)
                {
                    var distance = ped.Position.DistanceTo(snapshot.TargetVehicle.Position);
                    if (distance <= radius &&
                        freeSeats.TryGetValue(snapshot.TargetVehicle.Handle, out var seats) &&
                        seats.Count > 0)
                    {
                        pairs.Add((ped, snapshot, distance));
                    }
                }
            }

            foreach (var pair in pairs.OrderBy(item => item.Distance))
            {
                // A seated ped is in EscortHandles, so its remaining pairs are skipped.
                if (tracker.EscortHandles.Contains(pair.Ped.Handle))
                {
                    continue;
                }

                var seats = freeSeats[pair.Snapshot.TargetVehicle.Handle];
                // Seats are used in order and dropped even when entry fails, so a seat that failed
                // for one ped is not offered to the next ped in this pass. A ped whose attempts
                // use up the vehicle's list stays unseated for now.
                while (seats.Count > 0)
                {
                    var seat = seats[0];
                    seats.RemoveAt(0);
                    if (PedQuery.TryEnterSeat(pair.Ped, pair.Snapshot.TargetVehicle, seat, _cfg))
                    {
                        // A successful entry records the ped as escorted, maps it to its seat in
                        // the vehicle's snapshot, and marks it assigned in the registries.
                        tracker.EscortHandles.Add(pair.Ped.Handle);
                        pair.Snapshot.SeatOccupants[pair.Ped.Handle] = seat;
                        PedQuery.MarkPedAssigned(pair.Ped.Handle);
                        CombatRelationshipUtils.ClaimBattleActorsForAssignedGetaway(new[] { pair.Ped.Handle });
                        break;
                    }
                }
            }

            foreach (var snapshot in vehicles)
            {
                var remainingSeats = freeSeats.TryGetValue(snapshot.TargetVehicle.Handle, out var seats) ? seats.Count : 0;
                DebugUtils.Log(_cfg,
                    string.Format(StringTable.biJ(), snapshot.TargetVehicle.Handle, radius) +
                    string.Format(StringTable.bij(), boarders.Values.Count(ped => ped.Position.DistanceTo(snapshot.TargetVehicle.Position) <= radius)) +
                    string.Format(StringTable.biK(), snapshot.SeatOccupants.Count, remainingSeats));
            }
        }

        /// <summary>
        /// Renews the PedQuery hold by DriverHoldMs for the living driver of every existing tracked
        /// vehicle; runs at the start of each tick.
        /// </summary>
        private void ExtendDriverHolds(CarjackTracker tracker)
        {
            if (tracker == null)
            {
                return;
            }

            foreach (var snapshot in tracker.Vehicles)
            {
                if (snapshot?.TargetVehicle == null || !snapshot.TargetVehicle.Exists())
                {
                    continue;
                }

                var driver = snapshot.Driver;
                if (driver != null && driver.Exists() && !driver.IsDead)
                {
                    PedQuery.ExtendPedHold(driver.Handle, DriverHoldMs);
                }
            }
        }

        /// <summary>
        /// Applies PedQuery.HoldVehicle again to every existing tracked vehicle, whatever its
        /// arrival state, before each boarding pass.
        /// </summary>
        private void HoldVehicles(CarjackTracker tracker)
        {
            if (tracker == null)
            {
                return;
            }

            foreach (var snapshot in tracker.Vehicles)
            {
                if (snapshot.TargetVehicle != null && snapshot.TargetVehicle.Exists())
                {
                    PedQuery.HoldVehicle(snapshot.TargetVehicle);
                }
            }
        }

        /// <summary>
        /// Lists the passenger seats that PedQuery reports as available, in ascending index order.
        /// The driver seat is never included, by the same seat range as GetGangOccupants: a
        /// two-seat model checks only seat 0, and a one-seat model yields none.
        /// </summary>
        private static List<VehicleSeat> GetFreeSeats(Vehicle vehicle)
        {
            var seats = new List<VehicleSeat>();
            if (vehicle == null || !vehicle.Exists())
            {
                return seats;
            }

            var seatCount = Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, vehicle.Model.Hash);
            for (var seatIndex = 0; seatIndex < Math.Max(0, seatCount - 1); seatIndex++)
            {
                var seat = (VehicleSeat)seatIndex;
                if (PedQuery.IsSeatAvailable(vehicle, seat))
                {
                    seats.Add(seat);
                }
            }

            return seats;
        }

        /// <summary>
        /// A ped can board only if it is alive, human, not the player, on foot, not excluded, not
        /// in any state tracked by PedStateRegistry, and belongs to the given gang.
        /// </summary>
        private bool IsAvailableMember(Ped ped, GangId gang)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || !ped.IsHuman || ped.IsPlayer || ped.IsInVehicle() || PedQuery.IsExcludedPed(ped))
            {
                return false;
            }

            if (PedStateRegistry.TryGetStateName(ped, out _, (PedStateMachine)null))
            {
                return false;
            }

            return PedQuery.GetPedGang(_cfg, ped) == gang;
        }

        /// <summary>
        /// Checks existence through the native first, so a stale or non-positive handle gives null;
        /// a handle of an entity that is not a ped also gives null through the as cast.
        /// </summary>
        private static Ped GetPed(int handle)
        {
            if (handle <= 0 || !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle))
            {
                return null;
            }

            return Entity.FromHandle(handle) as Ped;
        }

        /// <summary>
        /// Releases peds on foot near an arrived vehicle that are outside the operation's gang and
        /// either have a profile whose GroupType matches a fixed group type string, or are
        /// fighting, shooting, aiming, or pass the extra native check. Members of the operation's
        /// own gang are never touched.
        /// </summary>
        private void ScatterRivalsNear(CarjackTracker tracker, Vehicle vehicle, float radius)
        {
            foreach (var ped in PedQuery.GetNearbyPeds(vehicle.Position, radius))
            {
                if (ped == null || !ped.Exists() || ped.IsDead || !ped.IsHuman || ped.IsPlayer || ped.IsInVehicle() || PedQuery.IsExcludedPed(ped))
                {
                    continue;
                }

                var pedGang = PedQuery.GetPedGang(_cfg, ped);
                var pedProfile = PedQuery.GetPedProfile(_cfg, ped);
                var isRivalGroup = pedGang != tracker.Gang && pedProfile != null && string.Equals(pedProfile.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase);
                var isHostile = pedGang != tracker.Gang && (ped.IsInCombat || ped.IsShooting || ped.IsAiming || Function.Call<bool>((Hash)0x475768A975D5AD17, ped.Handle, 7));
                if (isRivalGroup || isHostile)
                {
                    PedQuery.ReleasePed(ped, ped.Position, false, true, _cfg, null, VehicleSeat.None, false, false, false, true, true, false, null, false);
                    DebugUtils.Log(_cfg,
                        string.Format(StringTable.bik(), ped.Handle, vehicle.Handle) +
                        StringTable.biL() +
                        (isRivalGroup ? StringTable.Bqs() : StringTable.bil()) +
                        StringTable.TextSlot51() +
                        string.Format(StringTable.QB(), ped.Position.DistanceTo(vehicle.Position)));
                }
            }
        }

        /// <summary>
        /// Runs once: on the tick when every vehicle has arrived or been blocked, or when no
        /// vehicle could be tracked. It holds the vehicles again and makes a last boarding pass,
        /// then sorts every member not seated, blocked or reserved. Missing, dead, player or
        /// excluded peds are released. Peds already sitting in some vehicle are moved to blocked
        /// and marked assigned instead of released. Peds in another PedStateRegistry state are left
        /// alone. The rest are released, with a logged reason that depends on whether they were
        /// near an arrived vehicle. Finally IsComplete is set.
        /// </summary>
        private void ReleaseStragglers(ConquestMission mission)
        {
            var tracker = mission?.Director;
            if (tracker == null || tracker.IsComplete)
            {
                return;
            }

            HoldVehicles(tracker);
            var readyVehicles = tracker.Vehicles.Where(HasFreeSeatsAfterArrival).ToList();
            if (readyVehicles.Count > 0)
            {
                BoardPassengers(mission, readyVehicles);
            }

            var pendingHandles = new HashSet<int>(tracker.DriverHandles);
            pendingHandles.ExceptWith(tracker.EscortHandles);
            pendingHandles.ExceptWith(tracker.BlockedHandles);
            pendingHandles.ExceptWith(tracker.ReservedHandles);
            var releasedHandles = new HashSet<int>();
            foreach (var handle in pendingHandles.ToList())
            {
                var ped = GetPed(handle);
                string reason;
                if (ped == null || !ped.Exists())
                {
                    reason = StringTable.biM();
                }
                else if (ped.IsDead)
                {
                    reason = StringTable.lq();
                }
                else if (ped.IsPlayer || PedQuery.IsExcludedPed(ped))
                {
                    reason = StringTable.bim();
                }
                else
                {
                    if (ped.IsInVehicle())
                    {
                        tracker.BlockedHandles.Add(handle);
                        PedQuery.MarkPedAssigned(handle);
                        CombatRelationshipUtils.ClaimBattleActorsForAssignedGetaway(new[] { handle });
                        DebugUtils.Log(_cfg, string.Concat(
                            string.Format(StringTable.biN(), handle),
                            StringTable.amH(),
                            ped.CurrentVehicle?.Handle.ToString() ?? StringTable.TextSlot104()));
                        continue;
                    }

                    // Such peds are neither released nor blocked here; they stay members in
                    // DriverHandles.
                    if (PedStateRegistry.TryGetStateName(ped, out var stateName, (PedStateMachine)null))
                    {
                        DebugUtils.Log(_cfg, string.Format(StringTable.bin(), handle, stateName ?? StringTable.Jl()));
                        continue;
                    }

                    reason = tracker.Vehicles.Any(snapshot =>
                        snapshot.HasEscort &&
                        snapshot.TargetVehicle != null &&
                        snapshot.TargetVehicle.Exists() &&
                        ped.Position.DistanceTo(snapshot.TargetVehicle.Position) <= Math.Max(MinBoardingRadius, mission.Event.DetectRadius))
                        ? StringTable.bio()
                        : StringTable.biO();
                }

                DebugUtils.Log(_cfg, string.Format(StringTable.biP(), handle, reason));
                releasedHandles.Add(handle);
            }

            // Reserved marks these peds as already released, so TryReleaseUnseatedPeds and later
            // counts skip them.
            tracker.ReservedHandles.UnionWith(releasedHandles);
            PlayReleaseSpeech(releasedHandles);
            ReleasePeds(releasedHandles, false);
            tracker.IsComplete = true;
            DebugUtils.Log(_cfg, string.Concat(
                string.Format(StringTable.bip(), tracker.Vehicles.Count),
                string.Format(StringTable.biQ(), tracker.EscortHandles.Count),
                string.Format(StringTable.bIm(), tracker.BlockedHandles.Count),
                string.Format(StringTable.bIN(), tracker.ReservedHandles.Count)));
        }

        /// <summary>
        /// Carries one start request from StartGangOperation to TryStartOperation. PedHandles is a
        /// list owned by the request and is trimmed in place when busy handles are removed.
        /// </summary>
        private sealed class GangOperationRequest
        {
            public GangId Gang;
            public Vector3 Origin;
            public List<int> PedHandles;
        }

        internal delegate void PedIntoVehicleAction(Ped driver, Vehicle vehicle, Vector3 destination, float stopDistance, float speed, int drivingStyle, float spread, bool ignoreSpeedLimit);

        /// <summary>
        /// Spawn callback; SpawnVehicles treats a null result as a failed attempt and moves on to
        /// the next one.
        /// </summary>
        internal delegate GangSpawnResult SpawnVehicleFunc(SpawnVehicleSpec vehicleSpec, GangProfile profile, List<int> modelHashes, Vector3 position, int pedCount, bool isPartner, bool isEnemy, LoadoutCursor loadout);

        /// <summary>
        /// Callback run on a stalled vehicle before its driver is given new tasks; its return value
        /// is ignored here.
        /// </summary>
        internal delegate bool VehicleReadyCheck(Vehicle vehicle);
    }
}
