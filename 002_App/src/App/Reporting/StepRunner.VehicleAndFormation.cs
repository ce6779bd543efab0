/*
 * Runs the backup-vehicle lifecycle, the line-up formation geometry and the player surrender flow
 * for a StepRunner, all from per-tick updates that share fields such as focusPoint,
 * facingDirection, leadPed and a set of phase flags. UpdateVehicleSpawn spawns a backup unit,
 * waits for it to park near the focus point, then gives each on-foot candidate a
 * BackupVehicleState, while ResetOperation and ReleaseAll tear the operation down and hand peds
 * and vehicles back to the game. UpdateTargetPosition sets focusPoint and facingDirection, and
 * every slot helper offsets from those two values, so it has to run before them. The surrender
 * flow advances across ticks through flags (hasEscaped, isPaused, isEscalated, canSpawnBackup,
 * abandoned, finished), and EnterCaptureMode and RestorePlayerControl switch player control and
 * the static TakedownActive flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Arrest;
using ActionDispatch;
using App.PhoneSettings;
using Interactions;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class StepRunner : IDisposable
    {
        // -------------------------------------------------------------------
        // Backup vehicle lifecycle
        // -------------------------------------------------------------------

        private void UpdateVehicleSpawn(bool spawnVehicle, bool allowFallback)
        {
            // Only living candidates on foot count. When none remain, the operation is reset if
            // fallback is allowed; otherwise the tick just ends.
            List<Ped> pending = GetCandidatePeds()
                .Where(PredicateCache.Shared.IsOnFootAlive)
                .ToList();

            if (pending.Count == 0)
            {
                if (allowFallback)
                {
                    ResetOperation();
                }
                return;
            }

            // The three branches are exclusive stages keyed on hasVehicle and isInVehicle: spawn a
            // unit, wait for it to arrive, then watch the boarded peds.
            if (spawnVehicle && !hasVehicle)
            {
                // A focusPoint of Vector3.Zero is treated as unset, so origin is used instead. The
                // arrival check below follows the same rule.
                Vector3 searchPos = focusPoint != Vector3.Zero ? focusPoint : origin;

                VehicleHash chosenCopCar = VehicleHash.Police;
                PedHash chosenPedHash = PedHash.Cop01SMY;
                // When the first job has a formation profile, its first preferred vehicle replaces
                // the default car and its primary ped model replaces the default cop model.
                GangProfile2 profile = jobs.Count > 0 ? jobs[0].formation : null;
                if (profile != null && profile.PreferredVehicles != null && profile.PreferredVehicles.Length != 0)
                {
                    chosenCopCar = profile.PreferredVehicles[0];
                }
                if (profile != null)
                {
                    chosenPedHash = profile.PrimaryPedModel;
                }

                // spawnCount is passed to the spawner and goes up only on success. bystanderCount
                // is set to a deadline 35000 ms past the current game time, and the wait branch
                // reads it.
                if (BackupVehicleState.SpawnBackupUnit(searchPos, spawnCount, interaction, config, out spawnedVehicle, out driverPed, chosenCopCar, chosenPedHash))
                {
                    hasVehicle = true;
                    spawnCount++;
                    bystanderCount = Game.GameTime + 35000;
                    PedQuery.TagVehicle(spawnedVehicle, config, StringTable.BPE());
                    float distance = spawnedVehicle.Position.DistanceTo(Game.Player.Character.Position);
                    DebugUtils.Log(config, string.Format(StringTable.BPe(), spawnedVehicle.Handle) + string.Format(StringTable.BPF(), spawnedVehicle.DisplayName, distance) + string.Format(StringTable.BPf(), pending.Count));
                    return;
                }
            }
            else if (hasVehicle && !isInVehicle)
            {
                // A missing, destroyed or undriveable vehicle is given up only after the spawn
                // deadline has passed. Before that the tick falls through and keeps waiting.
                // Clearing hasVehicle lets a later tick with spawnVehicle set spawn a new unit.
                if (spawnedVehicle == null || !spawnedVehicle.Exists() || !spawnedVehicle.IsDriveable)
                {
                    if (Game.GameTime > bystanderCount)
                    {
                        if (spawnedVehicle != null && spawnedVehicle.Exists())
                        {
                            PedQuery.ReleaseVehicle(spawnedVehicle, config, driverPed, false);
                        }
                        DebugUtils.Log(config, StringTable.BPG());
                        hasVehicle = false;
                        return;
                    }
                }

                if (spawnedVehicle != null && spawnedVehicle.Exists() && spawnedVehicle.IsDriveable)
                {
                    Vector3 target = focusPoint != Vector3.Zero ? focusPoint : origin;
                    float distance = spawnedVehicle.Position.DistanceTo(target);
                    float speed = spawnedVehicle.Speed;
                    // Arrival means within 25 m of the target and slower than 1 m/s. For example,
                    // 18 m at 0.4 m/s boards everyone, while 18 m at 3 m/s keeps waiting.
                    if (distance <= 25f && speed < 1f)
                    {
                        isInVehicle = true;
                        DebugUtils.Log(config, string.Format(StringTable.BPg(), spawnedVehicle.Handle, distance, speed, pending.Count));
                        // The pending peds are registered as allies before their states change.
                        // Each one gets a 120000 ms BackupVehicleState bound to the spawned
                        // vehicle, and a ped with no state machine is skipped by the
                        // null-conditional call.
                        RegisterPedAllies(pending);
                        foreach (Ped ped in pending)
                        {
                            BackupVehicleState state = new BackupVehicleState(ped, 120000, spawnedVehicle, interaction, config, true);
                            GetStateMachine(ped)?.SetState(state);
                        }
                    }
                }
            }
            else if (isInVehicle)
            {
                // Once boarding has started, the operation is reset only when no pending ped
                // passes IsOnFoot and fallback is allowed.
                if (!pending.Any(PredicateCache.Shared.IsOnFoot) && allowFallback)
                {
                    DebugUtils.Log(config, StringTable.BPH());
                    ResetOperation();
                }
            }
        }

        private void AssignPrimaryTarget(VehicleGroup group)
        {
            // Among the members following a sequence, the primary is the first whose sequence is
            // done, or else the first in the list. Only the primary keeps transport enabled.
            List<PedTask> tasks = group.Members
                .Where(PredicateCache.Shared.IsFollowingSequence)
                .ToList();
            if (tasks.Count == 0)
            {
                return;
            }

            PedTask primary = tasks.FirstOrDefault(PredicateCache.Shared.IsSequenceDone) ?? tasks[0];
            foreach (PedTask task in tasks)
            {
                // The object casts make this a reference comparison, so exactly one task, the
                // chosen primary, receives true.
                task.sequence.SetTransportEnabled((object)task == (object)primary);
            }

            // group.count holds the target handle that was last logged, so an unchanged assignment
            // returns here without logging again.
            if (group.count == primary.targetPed.Handle)
            {
                return;
            }

            group.count = primary.targetPed.Handle;
            DebugUtils.Log(config, string.Format(StringTable.BPh(), group.vehicle?.Handle ?? 0) + string.Format(StringTable.BPI(), primary.GetActivePed().Handle, primary.targetPed.Handle) + (tasks.Count > 1 ? string.Format(StringTable.BPi(), tasks.Count - 1) : string.Empty));
        }

        private void LogPassengerAssignment(VehicleGroup group, PedTask task, int extraCount)
        {
            // The suffix with the number of extra passengers is appended only when extraCount is
            // positive.
            DebugUtils.Log(config, string.Format(StringTable.BPJ(), group.vehicle?.Handle ?? 0) + string.Format(StringTable.BPj(), task.GetActivePed().Handle, task.targetPed.Handle) + (extraCount > 0 ? string.Format(StringTable.BPK(), extraCount) : string.Empty));
        }

        private bool IsPedLinkedToSuspect(Ped ped, PedTask task)
        {
            // Returns true when any suspect task other than the given one matches the ped through
            // IsOtherPedFState. A null or nonexistent ped returns false before the scan.
            PedStateFilter filter = new PedStateFilter();
            filter.ExcludedState = task;
            filter.TargetPed = ped;
            if (filter.TargetPed == null || !filter.TargetPed.Exists())
            {
                return false;
            }

            return suspects.Any(filter.IsOtherPedFState);
        }

        private void ReleaseAll()
        {
            // Teardown order: allies are first detached from the job vehicles, temporary allies
            // are cleared, and then the job drivers and vehicles, the scene groups' occupants and
            // vehicles, and finally the single backup unit are released. Only entities that still
            // existed are counted.
            int releasedVehicles = 0;
            int releasedPeds = 0;

            foreach (VehicleGroup job in jobs)
            {
                foreach (PedTask task in job.Members)
                {
                    ReleaseAllyFromVehicle(task.targetPed);
                }
            }

            ClearTemporaryAllies();

            foreach (VehicleGroup job in jobs)
            {
                if (ReleasePed(job.interaction?.TransportDriver))
                {
                    releasedPeds++;
                }
                if (ReleaseVehicle(job.vehicle))
                {
                    releasedVehicles++;
                }
            }

            foreach (global::App.Reporting.VehicleGroup group in groups)
            {
                foreach (Ped occupant in group.Occupants)
                {
                    if (ReleasePed(occupant))
                    {
                        releasedPeds++;
                    }
                }
                if (ReleaseVehicle(group.Vehicle))
                {
                    releasedVehicles++;
                }
            }

            if (ReleasePed(driverPed))
            {
                releasedPeds++;
            }
            if (ReleaseVehicle(spawnedVehicle))
            {
                releasedVehicles++;
            }

            // These fields are cleared whether or not anything was released, so the next
            // UpdateVehicleSpawn starts again from the spawn stage.
            driverPed = null;
            spawnedVehicle = null;
            crowdSpawner?.ClearSlots();
            crowdSpawner = null;
            orderedHandles.Clear();
            hasVehicle = false;
            isInVehicle = false;

            // Nothing is logged when no vehicle or ped was actually released.
            if (releasedVehicles == 0 && releasedPeds == 0)
            {
                return;
            }

            DebugUtils.Log(config, string.Format(StringTable.BPk(), releasedVehicles, releasedPeds) + string.Format(StringTable.BPL(), jobs.Count, groups.Count));
        }

        private static VehicleHash PickVehicleModel(VehicleHash[] models, int requiredSuspects, int seed)
        {
            // With no model list, the choice depends on the suspect count: Police for zero or one
            // suspect, PoliceT for more.
            if (models == null || models.Length == 0)
            {
                if (requiredSuspects <= 1)
                {
                    return VehicleHash.Police;
                }
                return VehicleHash.PoliceT;
            }

            // For more than one suspect, the ten standard car models are filtered out and a
            // remaining model is picked by seed. For example, {Police, Riot, PoliceT} with seed 7
            // leaves {Riot, PoliceT}, and 7 % 2 = 1 picks PoliceT. If no model remains, PoliceT is
            // returned.
            if (requiredSuspects > 1)
            {
                List<VehicleHash> largeModels = new List<VehicleHash>();
                foreach (VehicleHash model in models)
                {
                    if (model != VehicleHash.Police && model != VehicleHash.Police2 && model != VehicleHash.Police3 && model != VehicleHash.Police4 && model != VehicleHash.PoliceOld1 && model != VehicleHash.PoliceOld2 && model != VehicleHash.Sheriff && model != VehicleHash.Sheriff2 && model != VehicleHash.FBI && model != VehicleHash.FBI2)
                    {
                        largeModels.Add(model);
                    }
                }

                if (largeModels.Count > 0)
                {
                    return largeModels[Math.Abs(seed) % largeModels.Count];
                }
                return VehicleHash.PoliceT;
            }

            // A single suspect takes models[seed % length]. For example, three models with seed 4
            // give index 1.
            return models[seed % models.Length];
        }

        private Vehicle FindTransportVehicle(
            Vector3 center,
            int requiredSuspects,
            HashSet<int> reserved,
            GangProfile2 profile,
            out Ped driver)
        {
            // Scans usable vehicles within 120 m, preferred models first and then nearest first,
            // and returns the first one that passes every check, together with its driver. If none
            // passes it returns null, and driver stays null.
            NearbyVehicleFilter filter = new NearbyVehicleFilter();
            filter.Origin = center;
            driver = null;

            // A null profile or a null preferred list becomes an empty array, so the filter always
            // gets a non-null model list.
            VehicleHash[] models = profile != null ? profile.PreferredVehicles : null;
            if (models == null)
            {
                models = new VehicleHash[0];
            }
            filter.VehicleModels = models;

            foreach (Vehicle vehicle in PedQuery.GetNearbyVehicles(filter.Origin, 120f)
                                        .Where(PredicateCache.Shared.IsUsableVehicle)
                                        .OrderByDescending(filter.IsInModelList)
                                        .ThenBy(filter.DistanceToOrigin))
            {
                // Handles in the reserved set are skipped, so vehicles already claimed are not
                // picked twice.
                if (reserved != null && reserved.Contains(vehicle.Handle)) continue;

                // TransportSeatRegistry.MaxSuspects sets the capacity limit; a vehicle smaller
                // than the requested suspect count is skipped before the seats are checked.
                if (TransportSeatRegistry.MaxSuspects(vehicle) < requiredSuspects) continue;

                // Two or more suspects need both rear seats free; a single suspect only needs the
                // check made by PedQuery.IsRearSeatFree.
                if (requiredSuspects >= 2)
                {
                    if (!PedQuery.IsSeatFree(vehicle, VehicleSeat.LeftRear) || !PedQuery.IsSeatFree(vehicle, VehicleSeat.RightRear))
                        continue;
                }
                else if (!PedQuery.IsRearSeatFree(vehicle))
                {
                    continue;
                }

                Ped driverPedCandidate = vehicle.Driver;
                string stateName;
                // A vehicle needs a living, non-player driver, and that driver becomes the out
                // value.
                if (driverPedCandidate == null || !driverPedCandidate.Exists() || driverPedCandidate.IsDead || driverPedCandidate.IsPlayer)
                    continue;

                // A driver that already has a registered state in PedStateRegistry is skipped.
                if (PedStateRegistry.TryGetStateName(driverPedCandidate, out stateName, null))
                    continue;

                driver = driverPedCandidate;
                return vehicle;
            }

            return null;
        }

        private static bool ReleasePed(Ped ped)
        {
            // Returns false for a null or vanished ped, so callers count only real releases.
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            // Event blocking is turned off both through the property and through the native. The
            // ped also stops keeping its task and stops being persistent before it is handed back
            // to the game.
            ped.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);

            ped.KeepTaskWhenMarkedAsNoLongerNeeded = false;
            ped.IsPersistent = false;
            ped.MarkAsNoLongerNeeded();
            return true;
        }

        private static bool ReleaseVehicle(Vehicle vehicle)
        {
            // Vehicles are handled like ReleasePed: nothing happens for null or nonexistent, and
            // otherwise persistence is dropped and the vehicle is marked as no longer needed.
            if (vehicle == null || !vehicle.Exists())
            {
                return false;
            }

            vehicle.IsPersistent = false;
            vehicle.MarkAsNoLongerNeeded();
            return true;
        }

        private void ResetOperation()
        {
            // The phase is set to CompleteAlt before tasks are stopped and player control is
            // restored. The log then summarises the candidate, suspect, assigned-handle and
            // finished counts.
            phase = TaskPhase.CompleteAlt;
            StopAllTasks();
            RestorePlayerControl();
            DebugUtils.Log(config, string.Format(StringTable.BPl(), candidatePeds.Count) + string.Format(StringTable.BPM(), suspects.Count(PredicateCache.Shared.IsActiveFlag), suspects.Count(PredicateCache.Shared.IsFinishedState)) + string.Format(StringTable.BPm(), suspects.Count(PredicateCache.Shared.IsGroupStateFlag), assignedHandles.Count) + string.Format(StringTable.BPN(), finished));
        }

        public static bool TakedownActive
        {
            // Backed by the static sceneLocked, so the flag is shared by all StepRunner instances.
            // EnterCaptureMode sets it, and RestorePlayerControl, FinishCapture and
            // ResetPlayerState clear it.
            get { return sceneLocked; }
            private set { sceneLocked = value; }
        }

        // -------------------------------------------------------------------
        // Line-up placement
        // -------------------------------------------------------------------

        private void UpdateTargetPosition()
        {
            // The placement finder is tried first. If it fails, the nearest sidewalk point is
            // used, or origin when there is none. A point on the road is then moved sideways where
            // possible, with origin as the last resort, and reason records which fallback was
            // taken for the log.
            Ped firstCandidate = candidatePeds.FirstOrDefault();
            Vector3 leaderPosition = interaction.LeaderA != null && interaction.LeaderA.Exists() ? interaction.LeaderA.Position : origin;
            string reason;
            bool onRoad;

            if (!PedPlacementFinder.TryFindStandPosition(origin, leaderPosition, firstCandidate, out focusPoint, out reason))
            {
                string failure = reason;
                focusPoint = World.GetNextPositionOnSidewalk(origin);
                // A sidewalk result of Vector3.Zero is treated as no result.
                if (focusPoint == Vector3.Zero)
                {
                    focusPoint = origin;
                }

                // On-road points count as blocked. If the side search also ends on the road, the
                // line-up falls back to origin.
                if (IsPositionBlocked(focusPoint))
                {
                    Vector3 clearSpot = FindClearSpot(focusPoint);
                    if (!IsPositionBlocked(clearSpot))
                    {
                        focusPoint = clearSpot;
                        reason = StringTable.BPn() + failure + StringTable.TextSlot7();
                    }
                    else
                    {
                        focusPoint = origin;
                        reason = StringTable.BPO() + failure + StringTable.TextSlot7();
                    }
                }
                else
                {
                    reason = StringTable.BPo() + failure + StringTable.TextSlot7();
                }
            }

            // The facing direction is flattened to the horizontal plane. If it is shorter than 0.1
            // it becomes RelativeRight; otherwise it is normalized, so the slot math never scales
            // by a tiny or zero vector.
            facingDirection = PedPlacementFinder.ResolveNavPoint(focusPoint);
            facingDirection.Z = 0f;
            if (facingDirection.Length() < 0.1f)
            {
                facingDirection = Vector3.RelativeRight;
            }
            else
            {
                facingDirection.Normalize();
            }

            // The on-road result here is only used for the log line.
            onRoad = Function.Call<bool>(Hash.IS_POINT_ON_ROAD, focusPoint.X, focusPoint.Y, focusPoint.Z, 0);
            DebugUtils.Log(config, string.Format(StringTable.BPP(), focusPoint, facingDirection, reason) + string.Format(StringTable.BPp(), onRoad, focusPoint.DistanceTo(origin)));
        }

        private Vector3 GetLineSlot(int index)
        {
            // Slots sit on a line through focusPoint along facingDirection, centred on the middle
            // candidate, with a default spacing of 1.6 m. With three candidates the offsets are
            // -1, 0 and 1, giving -1.6, 0 and +1.6 m; with four they are ±0.8 and ±2.4 m.
            float spacing = StepDefinitionLookup.GetFloatParameter(stepDefinition, StringTable.BOj(), 1.6f);
            float offset = index - Math.Max(0, candidatePeds.Count - 1) * 0.5f;
            return focusPoint + facingDirection * (offset * spacing);
        }

        private Vector3 GetOffsetSlot(int index)
        {
            // Offset slots start half the line's count past focusPoint along facingDirection and
            // are pushed a depth (default 4 m) along the formation direction. For example, three
            // candidates at index 0 give (1.5 + 0) * 1.6 = 2.4 m along facing plus 4 m of depth.
            float spacing = StepDefinitionLookup.GetFloatParameter(stepDefinition, StringTable.BOj(), 1.6f);
            float depth = StepDefinitionLookup.GetFloatParameter(stepDefinition, StringTable.BPQ(), 4f);
            return focusPoint + facingDirection * ((candidatePeds.Count * 0.5f + index) * spacing) + GetFormationDirection() * depth;
        }

        private static bool IsPositionBlocked(Vector3 position)
        {
            // IS_POINT_ON_ROAD is called with the point's three coordinates and 0 as its last
            // argument.
            return Function.Call<bool>(Hash.IS_POINT_ON_ROAD, position.X, position.Y, position.Z, 0);
        }

        private Vector3 FindClearSpot(Vector3 position)
        {
            // The search axis is perpendicular to the nav direction at the point. If that axis is
            // degenerate, the input position comes back unchanged.
            Vector3 side = Vector3.Cross(PedPlacementFinder.ResolveNavPoint(position), Vector3.WorldUp);
            side.Z = 0f;
            if (side.Length() < 0.1f)
            {
                return position;
            }

            side.Normalize();
            // Tries 2, 4, and so on up to 12 m, each distance first on one side and then on the
            // other. The first off-road point is snapped to the ground height when one is found.
            // If every try is on the road the input is returned, and the caller checks it again.
            for (float step = 2f; step <= 12f; step += 2f)
            {
                foreach (Vector3 direction in new Vector3[] { side, -side })
                {
                    Vector3 candidate = position + direction * step;
                    if (!IsPositionBlocked(candidate))
                    {
                        float groundHeight;
                        if (World.GetGroundHeight(candidate, out groundHeight, GetGroundHeightMode.Normal))
                        {
                            candidate.Z = groundHeight;
                        }
                        return candidate;
                    }
                }
            }

            return position;
        }

        private float GetHeadingToTarget()
        {
            // The heading comes from the horizontal formation direction through the native 2D
            // heading call.
            Vector3 direction = GetFormationDirection();
            return Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, direction.X, direction.Y);
        }

        private Vector3 GetFormationDirection()
        {
            // Normally the horizontal unit vector from origin to focusPoint. When the two are
            // under 0.1 m apart, the axis perpendicular to facingDirection is used, and
            // RelativeRight is the last fallback.
            Vector3 direction = focusPoint - origin;
            direction.Z = 0f;
            if (direction.Length() >= 0.1f)
            {
                return direction.Normalized;
            }

            Vector3 side = Vector3.Cross(facingDirection, Vector3.WorldUp);
            side.Z = 0f;
            if (!(side.Length() >= 0.1f))
            {
                return Vector3.RelativeRight;
            }
            return side.Normalized;
        }

        private Vector3 GetFormationCenter()
        {
            // With no candidates the centre is focusPoint. Otherwise it is the average of all
            // offset slots; for example, two candidates at 1.6 m spacing sit 1.6 and 3.2 m along
            // facing, so the centre is at 2.4 m plus the depth.
            if (candidatePeds.Count == 0)
            {
                return focusPoint;
            }

            Vector3 sum = Vector3.Zero;
            for (int i = 0; i < candidatePeds.Count; i++)
            {
                sum += GetOffsetSlot(i);
            }
            return sum * (1f / candidatePeds.Count);
        }

        private Vector3 GetFollowerPosition(Ped ped)
        {
            // The index comes from IndexOf, so a ped not in the list gets -1. With three
            // candidates that gives an offset of -2, which is 3.2 m before the centre.
            int index = candidatePeds.IndexOf(ped);
            float spacing = StepDefinitionLookup.GetFloatParameter(stepDefinition, StringTable.BOj(), 1.6f);
            float offset = index - Math.Max(0, candidatePeds.Count - 1) * 0.5f;
            return GetFormationCenter() + facingDirection * (offset * spacing);
        }

        private void RepositionFollowers()
        {
            // Each candidate is sent to its line slot through ApplySurrenderState, with all three
            // flags false.
            for (int i = 0; i < candidatePeds.Count; i++)
            {
                Ped ped = candidatePeds[i];
                ApplySurrenderState(ped, GetLineSlot(i), false, false, false);
            }
        }

        // -------------------------------------------------------------------
        // Player surrender flow
        // -------------------------------------------------------------------

        private void UpdatePlayerAllyState()
        {
            // Once capture, abandonment or finish has begun, hasReservedPed is no longer
            // recomputed. It is true only for a living player, with PlayerVirtualAllyB set, within
            // range of origin (default 8 m).
            if (canSpawnBackup || abandoned || finished)
            {
                return;
            }

            Ped player = Game.Player?.Character;
            float range = StepDefinitionLookup.GetFloatParameter(stepDefinition, StringTable.BPq(), 8f);
            hasReservedPed = player != null && player.Exists() && !player.IsDead && interaction.PlayerVirtualAllyB && player.Position.DistanceTo(origin) <= range;
        }

        private void UpdateState2()
        {
            // Per-tick dispatch. Nothing happens once finished. Capture mode is applied again on
            // every tick while canSpawnBackup is set, and the abandoned branch goes to monitoring.
            // Otherwise a reserved ped is needed before the staged flow continues.
            if (finished)
            {
                return;
            }

            if (canSpawnBackup)
            {
                EnterCaptureMode();
                return;
            }

            if (abandoned)
            {
                MonitorDistressTarget();
                return;
            }

            if (!hasReservedPed)
            {
                return;
            }

            SelectTargetPed();
            if (leadPed == null || !leadPed.Exists())
            {
                return;
            }

            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists())
            {
                return;
            }

            // Stages run once each across ticks: follow state (given again to a new lead) until
            // hasEscaped, then notify and engage (isPaused), then the menu (isEscalated).
            if (!hasEscaped)
            {
                // A new follow state with the OnPedEscaped callback is created only when none
                // exists or it tracks a different ped. The method returns early if the lead has no
                // state machine.
                if (secondaryAgent == null || secondaryAgent.Ped != leadPed)
                {
                    secondaryAgent = new AllyFollowState(leadPed, 120000, interaction, config, player, new Action<Ped, int>(OnPedEscaped), false);
                    PedStateMachine machine = GetStateMachine(leadPed);
                    if (machine == null)
                    {
                        return;
                    }
                    machine.SetState(secondaryAgent);
                }
                return;
            }

            // isPaused makes the notification and StartEngagement happen once per surrender
            // attempt.
            if (!isPaused)
            {
                isPaused = true;
                NotificationHelper.ShowLocalizedMessage(config, StringTable.BPR(), StringTable.BPr(), 3200);
                StartEngagement(leadPed, player);
                DebugUtils.Log(config, string.Format(StringTable.BPS(), leadPed.Handle));
                return;
            }

            // The menu waits until no message is on screen, so the notification from the previous
            // stage is not overlapped. isEscalated keeps the menu from being shown twice.
            if (!isEscalated && !Function.Call<bool>(Hash.IS_MESSAGE_BEING_DISPLAYED))
            {
                isEscalated = true;
                attackerTracker.Show(new Action(OnSurrenderAccepted), new Action(OnSurrenderFailed));
            }
        }

        private void SelectTargetPed()
        {
            // The current lead is kept while it exists and is alive. Otherwise the active peds
            // already tracked in suspects are excluded and the first remaining candidate becomes
            // the lead.
            ExcludedPedFilter filter = new ExcludedPedFilter();
            if (leadPed != null && leadPed.Exists() && !leadPed.IsDead)
            {
                return;
            }

            filter.ExcludedHandles = new HashSet<int>(suspects
                .Where(PredicateCache.Shared.HasActivePedLive)
                .Select<PedTask, int>(PredicateCache.Shared.GetActivePedHandleLive));
            List<Ped> candidates = GetCandidatePeds()
                .Where(filter.IsNotExcluded)
                .ToList();

            leadPed = candidates.FirstOrDefault();
            if (leadPed != null)
            {
                DebugUtils.Log(config, string.Format(StringTable.BPs(), leadPed.Handle) + StringTable.BPT() + (isPlayerTarget ? StringTable.BPU() : StringTable.BPt()));
                // Every other candidate whose state machine has finished its state is given a
                // fresh follow state.
                foreach (Ped other in candidates.Skip(1))
                {
                    PedStateMachine machine = GetStateMachine(other);
                    if (machine != null && machine.IsStateDone())
                    {
                        machine.SetState(new AllyFollowState(other, 120000, interaction, config, true));
                    }
                }
                return;
            }

            // When no candidate is left, one backup group is spawned. isPlayerTarget makes sure
            // this happens only once.
            if (isPlayerTarget)
            {
                return;
            }

            isPlayerTarget = true;
            DebugUtils.Log(config, StringTable.BPu());
            SpawnBackupGroups(1);
        }

        private void OnSurrenderAccepted()
        {
            // Menu accept callback. It enters capture mode and records a completed task that pairs
            // the lead with the player as target. The task's destination is the next offset slot,
            // indexed by suspects.Count.
            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists() || leadPed == null || !leadPed.Exists())
            {
                return;
            }

            canSpawnBackup = true;
            attackerTracker.Hide();
            EnterCaptureMode();

            PedTask task = new PedTask
            {
                owner = leadPed,
                primaryPed = leadPed,
                targetPed = player,
                isCompleted = true,
                state = AllyStance.Idle,
                startPosition = player.Position,
                destination = GetOffsetSlot(suspects.Count)
            };
            // The task's condition is the result of applying surrender state to the player at
            // their current position.
            task.condition = ApplySurrenderState(player, player.Position, false, true, false);
            suspects.Add(task);

            pedAssignments.Assign(leadPed, Mode2.Rank0, player.Handle);
            DebugUtils.Log(config, string.Format(StringTable.BPV(), leadPed.Handle, player.Handle));
        }

        private void OnSurrenderFailed()
        {
            // Setting abandoned sends later UpdateState2 ticks to MonitorDistressTarget. Control
            // is then restored, and the lead starts approaching the player.
            abandoned = true;
            attackerTracker.Hide();
            RestorePlayerControl();
            NotificationHelper.ShowLocalizedMessage(config, StringTable.BPv(), StringTable.BPW(), 3200);
            DebugUtils.Log(config, string.Format(StringTable.BPw(), leadPed?.Handle ?? 0));
            StartApproach();
        }

        private void MonitorDistressTarget()
        {
            // While the approach state is still running, nothing happens. A player beyond range
            // (default 8 m, read under its own parameter key) gets pursued once the lead is idle
            // or following. Within range, a count of 2 or more finishes the capture; otherwise the
            // approach restarts.
            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists() || player.IsDead || leadPed == null || !leadPed.Exists())
            {
                return;
            }

            PedStateMachine machine = GetStateMachine(leadPed);
            if (approachState != null && machine != null && !machine.IsStateDone())
            {
                return;
            }

            float range = StepDefinitionLookup.GetFloatParameter(stepDefinition, StringTable.BnS(), 8f);
            if (!(player.Position.DistanceTo(origin) <= range))
            {
                if (machine != null)
                {
                    if (machine.IsStateDone() || machine.CurrentState is AllyFollowState)
                    {
                        StartPursuit(leadPed);
                    }
                }
                return;
            }

            if (count >= 2)
            {
                FinishCapture(null, StringTable.BPX());
                return;
            }

            StartApproach();
        }

        private void StartApproach()
        {
            // The lead's state is replaced by a follow state with the OnPedCounted callback, and
            // it is stored in approachState so MonitorDistressTarget can tell whether it is still
            // running.
            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists() || leadPed == null || !leadPed.Exists())
            {
                return;
            }

            approachState = new AllyFollowState(leadPed, 120000, interaction, config, player, new Action<Ped, int>(OnPedCounted), false);
            GetStateMachine(leadPed)?.SetState(approachState);
        }

        private void FinishCapture(PedTask task, string reason)
        {
            if (finished)
            {
                return;
            }

            // The target is the task's active ped or, when task is null, the lead.
            Ped target = task?.GetActivePed() ?? leadPed;
            Ped player = Game.Player?.Character;
            if (target == null || !target.Exists() || player == null || !player.Exists())
            {
                return;
            }

            // Control is returned and both state machines are removed before the target is
            // checked. A target that fails PedFilter.Passes goes back to a follow state and
            // finished stays false, so a later tick can try again.
            Function.Call(Hash.SET_PLAYER_CONTROL, Game.Player.Handle, true, 0);
            TakedownActive = false;
            RemovePedStateMachine(target);
            RemovePedStateMachine(player);

            bool passed = PedFilter.Passes(target);
            DebugUtils.Log(config, string.Format(StringTable.BPx(), reason, target.Handle, passed));
            if (!passed)
            {
                GetStateMachine(target)?.SetState(new AllyFollowState(target, 120000, interaction, config, true));
                return;
            }

            // On success the capture is marked finished and both on-screen elements are hidden.
            // The task's state is updated only when a task was passed in.
            finished = true;
            attackerTracker.Hide();
            completionHandle.Hide();
            if (task != null)
            {
                task.state = AllyStance.SittingAlt;
            }
        }

        private void RemovePedStateMachine(Ped ped)
        {
            // Finds the first state machine entry that matches the ped. Its state is cleared
            // before it is unregistered and removed from the scene dictionary. A missing ped or no
            // matching entry returns without changes.
            StateEntryFilter filter = new StateEntryFilter();
            filter.TargetPed = ped;
            if (filter.TargetPed == null || !filter.TargetPed.Exists())
            {
                return;
            }

            string key = sceneContext.StateMachines
                .Where(filter.MatchesStateEntry)
                .Select<KeyValuePair<string, PedStateMachine>, string>(PredicateCache.Shared.GetPedKey)
                .FirstOrDefault();
            if (key == null)
            {
                return;
            }

            PedStateMachine machine = sceneContext.StateMachines[key];
            machine.SetState(null);
            PedStateRegistry.UnregisterState(filter.TargetPed, machine);
            sceneContext.StateMachines.Remove(key);
        }

        // -------------------------------------------------------------------
        // Player control
        // -------------------------------------------------------------------

        private void EnterCaptureMode()
        {
            // Sets the shared takedown flag, disables player control and disables four control
            // actions in control group 0. Disabled control actions last only for the current
            // frame, so UpdateState2 calls this on every tick while canSpawnBackup is set.
            TakedownActive = true;
            Function.Call(Hash.SET_PLAYER_CONTROL, Game.Player.Handle, false, 0);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 24, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 25, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 30, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 31, true);
        }

        private void RestorePlayerControl()
        {
            // The takedown flag is always cleared, but the rest is skipped once finished, because
            // FinishCapture has already returned control by then.
            TakedownActive = false;
            if (finished)
            {
                return;
            }

            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists())
            {
                return;
            }

            // Control, handcuff state and event blocking are all undone together, so the player is
            // not left partly restrained.
            Function.Call(Hash.SET_PLAYER_CONTROL, Game.Player.Handle, true, 0);
            Function.Call(Hash.SET_ENABLE_HANDCUFFS, player.Handle, false);
            HandcuffService.Release(player);
            player.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, player.Handle, false);
        }

        public static void ResetPlayerState()
        {
            // Uses no instance state. Unlike RestorePlayerControl it is never skipped because a
            // capture finished, and it returns player control even when no player ped exists.
            TakedownActive = false;
            Ped player = Game.Player?.Character;
            if (player != null && player.Exists())
            {
                Function.Call(Hash.SET_ENABLE_HANDCUFFS, player.Handle, false);
                HandcuffService.Release(player);
                player.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, player.Handle, false);
            }

            Function.Call(Hash.SET_PLAYER_CONTROL, Game.Player.Handle, true, 0);
        }
    }
}
