/*
 * Runs the per-tick group-combat logic for ConquestMission objects inside GangRegistry.
 * UpdateInteraction reads the mission's arrival mode and hands the tick to a drive, follow,
 * attack, scenario or hold helper, recording the next phase in mission.CombatTask. Target choice
 * is spread over FindNearestEligiblePed, AcquireGroupTarget and ResolveTargetPosition, which write
 * the shared mission.Driver and mission.RallyPoint fields. UpdateStateMachines later pushes
 * RallyPoint into each ApproachState. StartInteraction builds a mission from outside the territory
 * scan, runs the same drive or follow setup, and adds it to activeEvents only if that setup
 * produced state machines.
 */
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.Linq;
using InteractV.Configuration;
using Support;
using ActionDispatch;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using App.MilitaryPatrols;
using Interactions2;
using GTA;
using DebugUtils = InteractV.Helpers.DebugUtils;
using Hash = GTA.Native.Hash;

namespace App.Reporting
{
    internal sealed partial class GangRegistry
    {
        /// <summary>
        /// Returns true when this tick was fully handled here for a leader who is off a two-wheeled
        /// GroupVehicle. Returns false when the caller should go on: no vehicle, not two-wheeled,
        /// no living leader, or the leader already seated. mission.Slot holds the time the leader
        /// was first seen off the vehicle, with 0 meaning "not off".
        /// </summary>
        private bool UpdateVehicleApproach(ConquestMission mission, int now, Vector3 destination)
        {
            Vehicle vehicle = mission.GroupVehicle;
            Ped leader = mission.Leader;

            if (vehicle == null || !vehicle.Exists())
            {
                return false;
            }

            if (!PedVehicleActions.IsTwoWheeled(vehicle))
            {
                return false;
            }

            if (leader == null || !leader.Exists() || leader.IsDead)
            {
                return false;
            }

            if (leader.IsInVehicle(vehicle))
            {
                // Clearing the timestamp makes the 12 s window start fresh the next time the
                // leader leaves the vehicle.
                mission.Slot = 0;
                return false;
            }

            if (mission.Slot == 0)
            {
                // This is the first tick with the leader off the vehicle, so the clock starts
                // here. Later ticks keep the original value so elapsed keeps growing.
                mission.Slot = now;
            }

            // Elapsed ms since the leader was first seen off the vehicle. For example, Slot 50000
            // and now 62500 give 12500, which is over the 12000 limit, so the squad gives up on the
            // vehicle.
            int elapsed = now - mission.Slot;
            // The vehicle only counts as usable while it is alive, driveable and within 15 m of
            // the leader. For example, a bike 16 m away fails at once, even if elapsed is still
            // small.
            bool vehicleReady = !vehicle.IsDead && vehicle.IsDriveable && vehicle.Position.DistanceTo(leader.Position) <= 15f;

            // After 12 s off the bike, or once the bike is dead, undriveable or more than 15 m
            // from the leader, the squad goes on foot to destination. This returns true because the tick
            // was handled here.
            if (elapsed > 12000 || !vehicleReady)
            {
                DebugUtils.Log(config, $"Leader {mission.Event.Name} left with their vehicle timeout={elapsed}ms vehicleReady={vehicleReady}");
                SendPedsToPoint(mission, destination);
                // Step1 is set after the on-foot order, so later ticks handle the squad through
                // the Step1 phase and not through this vehicle wait.
                mission.CombatTask = Slot.Step1;
                return true;
            }

            bool isRagdolling = PedVehicleActions.IsPedRagdolling(leader);
            // While the leader is still expected to remount, Anchor tracks the bike's position and
            // Stage records the time of this tick.
            mission.Anchor = vehicle.Position;
            mission.Stage = now;

            // A ragdolling leader gets no new task. Returning true still claims the tick, so the
            // caller issues nothing else either.
            if (isRagdolling)
            {
                return true;
            }

            // The enter order is only re-issued when the leader is not already entering. Otherwise
            // ClearAll on every tick would cancel the entry that is in progress.
            if (!PedVehicleActions.IsEnteringVehicle(leader))
            {
                leader.Task.ClearAll();
                PedVehicleActions.SeatPedInVehicle(leader, vehicle, VehicleSeat.Driver, 10000, 1f);
                DebugUtils.Log(config, $"Leader {mission.Event.Name} is walking back to their vehicle timeout={elapsed}ms");
            }

            return true;
        }

        /// <summary>
        /// Gives every living ped in the mission (dead, null or removed ones are skipped) a navmesh
        /// walk to destination. Any ped still in a vehicle first gets a leave-vehicle task through
        /// PedUtils.
        /// </summary>
        private void SendPedsToPoint(ConquestMission mission, Vector3 destination)
        {
            foreach (Ped ped in mission.EnumeratePeds())
            {
                if (ped == null || !ped.Exists() || ped.IsDead)
                {
                    continue;
                }

                // Blocking permanent events stops the ped from reacting to ambient world events,
                // which would otherwise pull it away from the walk order below.
                ped.BlockPermanentEvents = true;

                if (ped.IsInVehicle())
                {
                    PedUtils.TaskLeaveVehicle(config, ped, ped.CurrentVehicle, 0, "Leave for raid driver");
                }

                Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                    ped.Handle,
                    destination.X,
                    destination.Y,
                    destination.Z,
                    2f,
                    -1,
                    1.5f,
                    false,
                    0f);
            }
        }

        /// <summary>
        /// Refreshes mission.RallyPoint, lets the mission try for a target, then ticks every state
        /// machine. While the mission is not completed and Driver exists, the point follows the
        /// Driver every tick. Otherwise, with a FollowTarget set, it is re-resolved at most every
        /// 2000 ms, using mission.Priority as the next due time. For example, now 40000 sets
        /// Priority to 42000, and a call at 41000 keeps the old point.
        /// </summary>
        private void UpdateStateMachines(ConquestMission mission, int now)
        {
            if (!mission.IsCompleted && mission.Driver != null && mission.Driver.Exists())
            {
                mission.RallyPoint = mission.Driver.Position;
            }
            else if (mission.FollowTarget.HasValue && now >= mission.Priority)
            {
                mission.RallyPoint = ResolveTargetPosition(mission);
                mission.Priority = now + 2000;
            }

            // Target acquisition runs after the rally point update and before the machines tick,
            // so this tick's machines see any newly acquired target.
            TryAcquireTarget(mission, now);

            bool anyDone = false;
            foreach (PedStateMachine machine in mission.Machines)
            {
                // Only an ApproachState receives the refreshed rally point. Other states keep their own
                // destinations.
                if (machine.CurrentState is ApproachState moveState)
                {
                    moveState.Destination = mission.RallyPoint;
                }

                // The debug flag is passed so each machine can log its transitions while debugging
                // is active.
                machine.Update(DebugUtils.IsActive);

                if (machine.CurrentState?.IsDone == true)
                {
                    anyDone = true;
                }
            }

            // A single finished machine is enough to move the whole mission to Step1. The other
            // machines are not waited for.
            if (anyDone)
            {
                mission.CombatTask = Slot.Step1;
            }
        }

        /// <summary>
        /// Picks the point the squad should head for, in order of preference. If there is no living
        /// player, the current RallyPoint is kept. If the mission has a gang, the living leader of
        /// the nearest interaction around the player is used: LeaderA when the injured out-flag is
        /// true, otherwise LeaderB. In every other case the player's own position is used.
        /// </summary>
        private Vector3 ResolveTargetPosition(ConquestMission mission)
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead)
            {
                return mission.RallyPoint;
            }

            GangId gang = mission.Profile?.GangId ?? GangId.None;
            // The search radius comes from GetDetectRadius, so it is never below 30 m.
            float radius = GetDetectRadius(mission);
            if (gang != GangId.None)
            {
                bool injured;
                Interaction interaction = FindNearestInteraction(gang, player.Position, radius, out injured);
                Ped leader = interaction == null ? null : (injured ? interaction.LeaderA : interaction.LeaderB);
                if (leader != null && leader.Exists() && !leader.IsDead)
                {
                    return leader.Position;
                }
            }

            return player.Position;
        }

        /// <summary>
        /// Gives the interaction search radius. A missing Event, or a DetectRadius that is zero,
        /// negative or NaN (the negated comparison catches NaN too), gives 60. Otherwise the value
        /// is clamped up to 30. For example, 20 gives 30 and 45 stays 45.
        /// </summary>
        private static float GetDetectRadius(ConquestMission mission)
        {
            if (mission.Event == null || !(mission.Event.DetectRadius > 0f))
            {
                return 60f;
            }

            return Math.Max(30f, mission.Event.DetectRadius);
        }

        /// <summary>
        /// Both branches end in Step8Alt. They differ only in what happens to the leader: it is
        /// marked as running when pedFilter accepts it, or has its behaviour reset through
        /// ManagePedBehaviour when it does not. A null pedFilter always takes the failure branch.
        /// </summary>
        private void HandleFleeCheck(ConquestMission mission)
        {
            if (pedFilter != null && pedFilter(mission.Leader))
            {
                DebugUtils.Log(config, $"Ambush approach complete: {mission.Event.Name} ped={mission.Leader.Handle} - spawning ambusher mission ped");
                mission.IsRunning = true;
                mission.CombatTask = Slot.Step8Alt;
            }
            else
            {
                DebugUtils.Log(config, $"Ambush approach failed for {mission.Event.Name}: ped={mission.Leader.Handle} - setting BlockPermanentEvents and dropping approach state");
                ManagePedBehaviour(mission.Leader, false, true, false);
                mission.CombatTask = Slot.Step8Alt;
            }
        }

        /// <summary>
        /// Returns the living, non-player ped nearest to RallyPoint that the mission may target, or
        /// null if there is none. With a TargetSpec, the spec's radius and eligibility rules apply,
        /// and Solo specs also need IsPedWithinRange(candidate, 12f). Without a TargetSpec, the ped
        /// must match the event's ped group.
        /// </summary>
        private Ped FindNearestEligiblePed(ConquestMission mission)
        {
            TargetSpec targetSpec = mission.Event.Target;
            // The radius falls back to at least 15 m. For example, with no spec and DetectRadius
            // 10, the search uses 15. With a spec whose Radius is 0, it uses max(15,
            // DetectRadius).
            float radius = targetSpec != null && targetSpec.Radius > 0f ? targetSpec.Radius : Math.Max(15f, mission.Event.DetectRadius);
            Vector3 center = mission.RallyPoint;
            // An empty InitiatorGangRef gives GangId.None, which is passed to IsTargetEligible as
            // is.
            GangId initiatorGang = string.IsNullOrEmpty(mission.Event.InitiatorGangRef) ? GangId.None : new GangId(mission.Event.InitiatorGangRef);

            // The mission's own handles are collected first, so squad members are never chosen as
            // their own target.
            HashSet<int> ownHandles = new HashSet<int>();
            foreach (Ped ped in mission.EnumeratePeds())
            {
                if (ped != null && ped.Exists())
                {
                    ownHandles.Add(ped.Handle);
                }
            }

            Ped nearest = null;
            float nearestDistance = float.MaxValue;

            foreach (Ped candidate in PedQuery.GetNearbyPeds(center, radius))
            {
                if (candidate == null || !candidate.Exists() || candidate.IsDead || candidate.IsPlayer || ownHandles.Contains(candidate.Handle) || !PedQuery.IsEligiblePed(candidate, config, false, false) || PedQuery.HasDecorator(candidate, PedQuery.ExcludeDecorator))
                {
                    continue;
                }

                if (targetSpec != null)
                {
                    if (!IsTargetEligible(candidate, targetSpec, initiatorGang))
                    {
                        continue;
                    }
                    if (targetSpec.Solo && !IsPedWithinRange(candidate, 12f))
                    {
                        continue;
                    }
                }
                else
                {
                    if (!MatchesPedGroup(mission.Event, candidate))
                    {
                        continue;
                    }
                }

                float distance = candidate.Position.DistanceTo(center);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = candidate;
                }
            }

            return nearest;
        }

        /// <summary>
        /// Per-tick dispatcher for a mission, checked in priority order. First a one-time start
        /// block runs. Then an engaged mission is handed to drive-by. Then mode "None" goes to
        /// spawned-event handling, and a pending or aborted interaction waits for the group. After
        /// that, targets are acquired and each named mode goes to its own helper. Approach falls
        /// through to the scenario logic, and anything unhandled reaches the fallback. Mode strings
        /// are compared case-insensitively.
        /// </summary>
        private void UpdateInteraction(ConquestMission mission)
        {
            string arrivalMode = GetArrivalMode(mission);
            bool needsEnemyTarget;
            bool deadTargetCounts;
            bool hasTarget;
            bool isApproach;
            bool harvestDone = false;

            // IsStarted guards this block, so the blip removal, the schedule log and the bystander
            // reaction happen only once per mission.
            if (!mission.IsStarted)
            {
                RemoveBlip(mission, ref mission.MapBlip);

                string scheduleText = !string.IsNullOrWhiteSpace(mission.ProfileName)
                    ? (mission.Strategy != null
                        ? $"{mission.Strategy.Arrival} window {mission.Strategy.HourStart}:00-{mission.Strategy.HourEnd}:00"
                        : "schedule present")
                    : "unscheduled (" + (mission.Event?.ArrivalMode ?? "no arrival mode") + ")";

                DebugUtils.Log(config, $"Territory event {mission.Event.Name}: type={arrivalMode} scheduled={scheduleText} now={Function.Call<int>(Hash.GET_CLOCK_HOURS)}");
                TriggerBystanderReaction(mission);
                mission.IsStarted = true;
            }

            if (mission.IsEngaged)
            {
                StartDriveByVehicle(mission);
                return;
            }

            if (string.Equals(arrivalMode, "None", StringComparison.OrdinalIgnoreCase))
            {
                mission.CombatTask = Slot.Step6Alt;
                ProcessSpawnedEvent(mission, Game.GameTime);
                return;
            }

            // A pending or aborted interaction parks the mission in Step4Alt until
            // AllGroupMembersReady is true, and then starts the group interaction instead of the
            // mode logic.
            if (mission.PendingInteraction != null || mission.IsAborted)
            {
                if (!AllGroupMembersReady(mission))
                {
                    mission.CombatTask = Slot.Step4Alt;
                    return;
                }

                StartGroupInteraction(mission);
                return;
            }

            needsEnemyTarget = string.Equals(arrivalMode, "Escape", StringComparison.OrdinalIgnoreCase) || string.Equals(arrivalMode, "Attack", StringComparison.OrdinalIgnoreCase);
            // In Approach mode with the CombatProximity trigger, a dead Driver still counts as a
            // target. In every other case only a living Driver counts.
            deadTargetCounts = string.Equals(arrivalMode, "Approach", StringComparison.OrdinalIgnoreCase) && string.Equals(mission.Event.TriggerMode, "CombatProximity", StringComparison.OrdinalIgnoreCase);
            hasTarget = mission.Driver != null && mission.Driver.Exists() && (!mission.Driver.IsDead || deadTargetCounts);

            // If this event has no specific target, try to find one now (escape, attack or approach)
            if (mission.IsCompleted && (needsEnemyTarget || string.Equals(arrivalMode, "Approach", StringComparison.OrdinalIgnoreCase)))
            {
                if (!hasTarget)
                {
                    // A pickup ped, when GetPickupPed returns one, is preferred over a nearest-ped
                    // search.
                    mission.Driver = GetPickupPed(mission) ?? FindNearestEligiblePed(mission);

                    if (mission.Driver != null)
                    {
                        DebugUtils.Log(config, $"Territory event {mission.Event.Name} acquired target {mission.Driver.Handle}");
                    }
                    else if (needsEnemyTarget)
                    {
                        DebugUtils.Log(config, $"Territory event {mission.Event.Name}: no enemy found within range for {mission.RivalGang}");
                    }
                }
            }

            // Each named mode from here on hands the whole tick to its helper and returns.
            // Approach and any unrecognised mode fall through to the code below.
            if (string.Equals(arrivalMode, "Flee", StringComparison.OrdinalIgnoreCase))
            {
                ProcessEncounterSpawn(mission);
                return;
            }
            if (string.Equals(arrivalMode, "Attack", StringComparison.OrdinalIgnoreCase))
            {
                RunDriveTask(mission);
                return;
            }
            if (string.Equals(arrivalMode, "Escape", StringComparison.OrdinalIgnoreCase))
            {
                RunFollowTask(mission, false);
                return;
            }
            if (string.Equals(arrivalMode, "Shoot", StringComparison.OrdinalIgnoreCase))
            {
                StartAttack(mission);
                return;
            }
            if (string.Equals(arrivalMode, "Talk", StringComparison.OrdinalIgnoreCase))
            {
                ResetEncounter(mission);
                return;
            }
            if (string.Equals(arrivalMode, "Gather", StringComparison.OrdinalIgnoreCase))
            {
                ExecuteCombatOrder(mission);
                return;
            }
            if (string.Equals(arrivalMode, "Sniper", StringComparison.OrdinalIgnoreCase))
            {
                ExecuteCombatHold(mission);
                return;
            }
            if (string.Equals(arrivalMode, "Stationary", StringComparison.OrdinalIgnoreCase))
            {
                ExecuteCombatFlank(mission);
                return;
            }
            // Mounted and Mobile use the same follow task as Escape, but with forceDismount set to
            // true.
            if (string.Equals(arrivalMode, "Mounted", StringComparison.OrdinalIgnoreCase)
                || string.Equals(arrivalMode, "Mobile", StringComparison.OrdinalIgnoreCase))
            {
                RunFollowTask(mission, true);
                return;
            }
            if (string.Equals(arrivalMode, "Announce", StringComparison.OrdinalIgnoreCase))
            {
                RunFleeTask(mission);
                return;
            }
            if (string.Equals(arrivalMode, "Investigate", StringComparison.OrdinalIgnoreCase))
            {
                HandleArrival(mission);
                return;
            }
            // Approach is the only mode that goes on past this point. It first tries to lock onto
            // a group target.
            if (string.Equals(arrivalMode, "Approach", StringComparison.OrdinalIgnoreCase))
            {
                AcquireGroupTarget(mission);
            }

            // The scenario path needs a scenario file, a living leader and an existing Driver. If
            // any of these fail, GetStatusReason names the first one that failed in the fallback
            // log below.
            if (string.Equals(arrivalMode, "Approach", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(GetScenarioFile(mission)) && mission.Leader != null && mission.Leader.Exists() && !mission.Leader.IsDead && mission.Driver != null && mission.Driver.Exists())
            {
                // A dead Driver is only accepted when the trigger mode is CombatProximity, the
                // same rule as deadTargetCounts.
                if (!mission.Driver.IsDead || string.Equals(mission.Event.TriggerMode, "CombatProximity", StringComparison.OrdinalIgnoreCase))
                {
                    if (mission.IsFleeing)
                    {
                        HandleFleeCheck(mission);
                        return;
                    }

                    // Once IsPickupDue reports true, the raid ends: every mission ped has its
                    // behaviour reset and the mission goes back to Step1.
                    if (IsPickupDue(mission))
                    {
                        DebugUtils.Log(config, $"Harvest event {mission.Event.Name}: target {mission.Driver.Handle} is no longer DriveAll-reachable - ending raid");
                        foreach (Ped ovs in mission.EnumeratePeds())
                        {
                            ManagePedBehaviour(ovs, false, false, false);
                        }
                        mission.CombatTask = Slot.Step1;
                        return;
                    }

                    // While the leader is in a vehicle, each tick does one of two things. If the
                    // vehicle moves faster than 1, a temporary vehicle action is issued.
                    // Otherwise, at most every 2500 ms, the leader is asked to leave. mission.Wave
                    // holds the time of the last leave request. For example, with Wave 30000 a
                    // tick at 32000 does nothing, and one at 33000 asks again. Step1Alt marks that
                    // this wait is going on.
                    if (mission.Event.ExitVehicle && mission.Leader.IsInVehicle())
                    {
                        Vehicle leaderVehicle = mission.Leader.CurrentVehicle;
                        if (leaderVehicle != null && leaderVehicle.Exists())
                        {
                            if (leaderVehicle.Speed > 1f)
                            {
                                Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, 
                                    mission.Leader.Handle, 
                                    leaderVehicle.Handle, 
                                    27, 
                                    1200);
                            }
                            else if (mission.Wave == 0 || Game.GameTime - mission.Wave > 2500)
                            {
                                // Arrival speech only plays with the first leave request, while
                                // Wave is still 0.
                                if (mission.Wave == 0 && mission.Event.AnnounceArrival)
                                {
                                    CopArrivalSpeech.ArriveWithSiren(mission.Leader, leaderVehicle, config);
                                }

                                mission.Leader.Task.LeaveVehicle(leaderVehicle, LeaveVehicleFlags.None);
                                mission.Wave = Game.GameTime;
                                DebugUtils.Log(config, $"Territory event {mission.Event.Name} asking leader to exit vehicle before attacking.");
                            }
                        }

                        mission.CombatTask = Slot.Step1Alt;
                        return;
                    }

                    // Step1Alt here means the leader has just got out. Switching to Step1 makes
                    // the group speech play once and not on every later tick.
                    if (mission.CombatTask == Slot.Step1Alt)
                    {
                        mission.CombatTask = Slot.Step1;
                        if (mission.Event.AnnounceArrival)
                        {
                            CopArrivalSpeech.PlayGroupSpeech(mission.EnumeratePeds(), config);
                        }
                    }

                    // On success, the tick ends here only if TryCreateInteraction set Step3Alt.
                    // Otherwise it goes on to the vehicle reset. On failure, the members and every
                    // squad's peds have their behaviour reset.
                    if (TryCreateInteraction(mission, GetScenarioFile(mission)))
                    {
                        if (mission.CombatTask == Slot.Step3Alt) return; 
                    }
                    else
                    {
                        DebugUtils.Log(config, $"Territory event {mission.Event.Name} ended: squad failed to reach target.");
                        foreach (Ped ovs in mission.Members)
                        {
                            ManagePedBehaviour(ovs, false, false, false);
                        }
                        foreach (ConquestSquad ovr in mission.Squads)
                        {
                            foreach (Ped ovs in ovr.EnumeratePeds())
                            {
                                ManagePedBehaviour(ovs, false, false, false);
                            }
                        }
                    }

                    // harvestDone is set on both success and failure, so the fallback below is
                    // skipped for any mission that reached the scenario attempt.
                    harvestDone = true;
                }
            }

            // Fallback for missions that did not reach the scenario attempt. If the group is not
            // ready, the mission waits in Step4 and returns before the vehicle reset. Otherwise
            // every ped is released and the mission returns to Step1.
            if (!harvestDone)
            {
                bool ovt = AllGroupMembersReady(mission);
                if (string.Equals(arrivalMode, "Approach", StringComparison.OrdinalIgnoreCase))
                {
                    DebugUtils.Log(config, $"Territory event {mission.Event.Name}: skipping attack logic because {GetStatusReason(mission)} or canReachPlayer={(ovt ? "true" : "false")}");
                }

                if (!ovt)
                {
                    mission.CombatTask = Slot.Step4;
                    return;
                }

                foreach (Ped oui in mission.EnumeratePeds())
                {
                    ManagePedBehaviour(oui, false, false, false);
                }
                mission.CombatTask = Slot.Step1;
            }

            // Only non-Approach missions have their vehicles' sirens turned off and their vehicles
            // reset. For Approach this loop changes nothing.
            isApproach = string.Equals(arrivalMode, "Approach", StringComparison.OrdinalIgnoreCase);
            foreach (Vehicle vehicle in mission.EnumerateVehicles())
            {
                if (vehicle != null && vehicle.Exists() && !isApproach)
                {
                    vehicle.IsSirenActive = false;
                    PedQuery.ResetVehicle(vehicle, null, null, false);
                }
            }
        }

        /// <summary>
        /// Checks the same conditions as the scenario gate in UpdateInteraction, in the same order,
        /// and returns the first one that fails. "unknown" means all of them passed. The "missing
        /// initiator gang" text is returned when GetScenarioFile gives null or empty.
        /// </summary>
        private static string GetStatusReason(ConquestMission mission)
        {
            if (string.IsNullOrEmpty(GetScenarioFile(mission)))
            {
                return "missing initiator gang";
            }

            if (mission.Leader == null || !mission.Leader.Exists())
            {
                return "missing leader";
            }

            if (mission.Leader.IsDead)
            {
                return "leader is dead";
            }

            if (mission.Driver == null)
            {
                return "missing target";
            }

            if (!mission.Driver.Exists())
            {
                return "target missing";
            }

            if (mission.Driver.IsDead)
            {
                return "target is dead";
            }

            return "unknown";
        }

        /// <summary>
        /// Sets mission.Driver to the nearest ped whose gang profile matches the event's
        /// DetectGroupRef and/or DetectGroupType. When both are set, both must match. It does
        /// nothing if a usable Driver already exists, if neither filter is set, or if no candidate
        /// is found.
        /// </summary>
        private void AcquireGroupTarget(ConquestMission mission)
        {
            if (mission?.Event == null)
            {
                return;
            }

            bool combatProximity = string.Equals(mission.Event.TriggerMode, "CombatProximity", StringComparison.OrdinalIgnoreCase);
            if (mission.Driver != null && mission.Driver.Exists() && (!mission.Driver.IsDead || combatProximity))
            {
                return;
            }

            if (string.IsNullOrEmpty(mission.Event.DetectGroupType) && string.IsNullOrEmpty(mission.Event.DetectGroupRef))
            {
                return;
            }

            // The search is centred on GroupVehicle when it exists, else on RallyPoint, with a
            // radius of at least 20 m. For example, DetectRadius 0 searches 20 m and DetectRadius
            // 35 searches 35 m.
            Vector3 searchCenter = mission.GroupVehicle != null && mission.GroupVehicle.Exists() ? mission.GroupVehicle.Position : mission.RallyPoint;
            float searchRadius = Math.Max(20f, mission.Event.DetectRadius);
            Ped best = null;
            float bestDistance = float.MaxValue;

            foreach (Ped candidate in PedQuery.GetNearbyPeds(searchCenter, searchRadius))
            {
                if (candidate == null || !candidate.Exists() || candidate.IsPlayer)
                {
                    continue;
                }

                // Dead peds are only kept under CombatProximity, which matches the rule for
                // keeping an existing dead Driver.
                if (candidate.IsDead && !combatProximity)
                {
                    continue;
                }

                // Peds for which CanJoinPickup returns true are skipped as targets.
                if (CanJoinPickup(mission, candidate))
                {
                    continue;
                }

                GangProfile profile = PedQuery.GetGangProfile(config, candidate);
                if (profile == null)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(mission.Event.DetectGroupRef) && !string.Equals(profile.RefName, mission.Event.DetectGroupRef, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(mission.Event.DetectGroupType) && !string.Equals(profile.GroupType, mission.Event.DetectGroupType, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                float distance = candidate.Position.DistanceTo(searchCenter);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }

            if (best == null)
            {
                return;
            }

            mission.Driver = best;
            DebugUtils.Log(config, $"Territory event {mission.Event.Name} locked onto group target {best.Handle} at distance {bestDistance}");
        }

        /// <summary>
        /// Sends a bystander reaction event around GroupVehicle, or around RallyPoint if there is
        /// no vehicle. The radius is at least 1, and the reaction helper is created on first use.
        /// For reacting missions, the reaction is limited to peds that pass IsPedRelevant, and a
        /// second burst is sent at the Driver's position.
        /// </summary>
        private void TriggerBystanderReaction(ConquestMission mission)
        {
            if (mission == null || mission.Event == null || !mission.Event.BystanderReactionEnabled)
            {
                return;
            }

            float reactionRadius = Math.Max(1f, mission.Event.BystanderReactionRadius);
            Vector3 reactionCenter = mission.GroupVehicle != null && mission.GroupVehicle.Exists() ? mission.GroupVehicle.Position : mission.RallyPoint;
            // The source is null when the leader no longer exists, and the reaction is still
            // triggered.
            Ped reactionSource = mission.Leader != null && mission.Leader.Exists() ? mission.Leader : null;

            if (mission.Bystanders == null)
            {
                mission.Bystanders = new BystanderReactionHelper();
            }

            HashSet<int> excludeHandles = new HashSet<int>();
            // The same filter and the same excludeHandles set are passed to both TriggerReactionAt
            // calls.
            Func<Ped, bool> reactionFilter = mission.IsReacting ? new Func<Ped, bool>(ped => IsPedRelevant(mission, ped)) : null;

            mission.Bystanders.TriggerReactionAt(reactionCenter, reactionSource, mission.Event.BystanderReactionEventType, reactionRadius, excludeHandles, reactionFilter);

            // Optional secondary reaction around the raided gang member if they are still around.
            if (mission.IsReacting && mission.Driver != null && mission.Driver.Exists() && !mission.Driver.IsDead)
            {
                mission.Bystanders.TriggerReactionAt(mission.Driver.Position, reactionSource, mission.Event.BystanderReactionEventType, reactionRadius, excludeHandles, reactionFilter);
            }

            DebugUtils.Log(config, $"Territory event {mission.Event.Name} alerted nearby bystanders with eventType={mission.Event.BystanderReactionEventType} radius={reactionRadius}");
        }

        /// <summary>
        /// True for the Driver itself, or for any ped whose gang equals RivalGang. When RivalGang
        /// is None, only the Driver qualifies.
        /// </summary>
        private bool IsPedRelevant(ConquestMission mission, GTA.Ped ped)
        {
            if (mission == null || ped == null || !ped.Exists())
            {
                return false;
            }

            if (mission.Driver != null && mission.Driver.Exists() && ped.Handle == mission.Driver.Handle)
            {
                return true;
            }

            // Also accept members of the target gang.
            return mission.RivalGang != GangId.None
                && PedQuery.GetPedGang(config, ped) == mission.RivalGang;
        }

        /// <summary>
        /// External entry point: creates an attack event without a territory scan.
        /// Returns true if the event was created.
        /// </summary>
        public bool StartInteraction(string mode, Ped initiator, IReadOnlyList<Ped> members, Ped target, GangId targetGang)
        {
            // The initiator must be alive and sitting in a driveable, living vehicle. Either check
            // failing returns false before any mission is built.
            if (initiator == null || !initiator.Exists() || initiator.IsDead)
            {
                DebugUtils.Log(config, $"TriggerGangEngagement: {mode}: initiator invalid — aborting");
                return false;
            }

            Vehicle vehicle = initiator.CurrentVehicle;
            if (vehicle == null || !vehicle.Exists() || vehicle.IsDead || !vehicle.IsDriveable)
            {
                DebugUtils.Log(config, $"TriggerGangEngagement: {mode} initiator {initiator.Handle} has no usable vehicle ({(vehicle != null && vehicle.Exists() ? vehicle.Handle.ToString() : "none")}) — aborting");
                return false;
            }

            // The event is fixed in code with bystander reactions enabled. RallyPoint starts at
            // the target, or at the initiator when there is no target. IsReacting is true only for
            // the Attack and Escape modes.
            ConquestMission mission = new ConquestMission
            {
                Event = new EventDefinition
                {
                    Name = "GangAttack",
                    BystanderReactionEnabled = true,
                    BystanderReactionEventType = 116,
                    BystanderReactionRadius = 25f
                },
                Leader = initiator,
                GroupVehicle = vehicle,
                Driver = target,
                RivalGang = targetGang,
                RallyPoint = (target != null && target.Exists()) ? target.Position : initiator.Position,
                LastPosition = initiator.Position,
                ProfileName = mode,
                IsReacting = string.Equals(mode, "Attack", StringComparison.OrdinalIgnoreCase) || string.Equals(mode, "Escape", StringComparison.OrdinalIgnoreCase),
                CombatTask = Slot.Step1,
                Cooldown = Game.GameTime
            };

            // Members that are dead, removed or the player are dropped, and so is the initiator,
            // so the leader is never counted twice. The abort log adds 1 to the member count for
            // the leader.
            if (members != null)
            {
                foreach (Ped member in members)
                {
                    if (member != null && member.Exists()
                        && !member.IsDead && !member.IsPlayer
                        && member.Handle != initiator.Handle)
                    {
                        mission.Members.Add(member);
                    }
                }
            }

            // "Attack" uses the drive task. Every other mode uses the follow task without forced
            // dismount.
            if (string.Equals(mode, "Attack", StringComparison.OrdinalIgnoreCase))
            {
                RunDriveTask(mission);
            }
            else
            {
                RunFollowTask(mission, false);
            }

            // If no state machine was created, the squad could not be positioned. The mission is
            // dropped and never added to activeEvents.
            if (mission.Machines.Count == 0)
            {
                DebugUtils.Log(config, $"TriggerGangEngagement: {mode} squad position resolution failed ({mission.Members.Count + 1} peds) — aborting");
                return false;
            }

            // Setting IsStarted here keeps UpdateInteraction's one-time start block from firing a
            // second bystander reaction for this mission.
            TriggerBystanderReaction(mission);
            mission.IsStarted = true;
            activeEvents.Add(mission);
            DebugUtils.Log(config, $"TriggerGangEngagement: {mode} by {initiator.Handle} with {mission.Members.Count} member(s) targeting {(target != null && target.Exists() ? target.Handle.ToString() : "none")}");
            return true;
        }

        /// <summary>
        /// Thin wrappers over PedListUtils. Each one passes its arguments straight through
        /// unchanged.
        /// </summary>
        private static Ped PickClosestPed(Ped fallback, List<Ped> peds)
        {
            return PedListUtils.FirstAliveOrFallback(fallback, peds);
        }

        private static List<Ped> FilterPedsAround(Ped leader, List<Ped> others, Ped first)
        {
            return PedListUtils.BuildPedList(leader, others, first);
        }

        private static void TrackPedInList(List<Ped> peds, Ped ped)
        {
            PedListUtils.AddUniquePed(peds, ped);
        }

        /// <summary>
        /// These three forward to combatTasks. Gather maps to ground tasks, Sniper to mounted tasks
        /// and Stationary to vehicle tasks.
        /// </summary>
        private void ExecuteCombatOrder(ConquestMission mission)
        {
            combatTasks.AssignGroundTasks(mission);
        }
        private void ExecuteCombatHold(ConquestMission mission)
        {
            combatTasks.AssignMountedTasks(mission);
        }
        private void ExecuteCombatFlank(ConquestMission mission)
        {
            combatTasks.AssignVehicleTasks(mission);
        }
      
        /// <summary>
        /// Adds a blip on the Driver only when blips are enabled, IsSpecialMission is true and the
        /// Driver exists. Each successful call appends another blip to mission.Blips.
        /// </summary>
        private void TryAddBlip(ConquestMission mission)
        {
            if (mission == null || mission.Event == null || !mission.Event.BlipEnabled)
            {
                return;
            }

            if (!IsSpecialMission(mission))
            {
                return;
            }

            if (mission.Driver == null || !mission.Driver.Exists())
            {
                return;
            }

            Blip blip = CreateBlip(mission.Driver, mission.Event);
            if (blip != null)
            {
                mission.Blips.Add(blip);
                DebugUtils.Log(config, $"Added event blip for {mission.Event.Name} on target {mission.Driver.Handle} because current event state is BloodyWalk.");
            }
        }

        /// <summary>
        /// With configured destinations, one is picked by weight. For example, weights 3 and 1 sum
        /// to 4. A rand of 0–2 drops below 0 on the first entry, and a rand of 3 reaches 0 and then
        /// -1 on the second. The loop subtracts at least 1 per entry, and the final return gives
        /// the first entry if the loop ends without a pick.
        /// </summary>
        private Vector3 ChooseEscapeDestination(ConquestMission mission)
        {
            if (mission != null && mission.Event?.EscapeDestinations != null && mission.Event.EscapeDestinations.Count > 0)
            {
                int weight = mission.Event.EscapeDestinations.Sum(ep => ep.Weight);
                int rand = random.Next(weight);
                foreach (EscapeDestinationSpec destination in mission.Event.EscapeDestinations)
                {
                    rand -= Math.Max(1, destination.Weight);
                    if (rand < 0)
                    {
                        return SnapToGround(destination.Position);
                    }
                }
                return SnapToGround(mission.Event.EscapeDestinations[0].Position);
            }

            // With no destinations, the point is 150 m from the origin, horizontally straight away
            // from the player. When the origin is within 0.1 m of the player (always the case for
            // a null mission), a random horizontal direction is used instead.
            Vector3 origin = mission?.RallyPoint ?? Game.Player.Character.Position;
            Vector3 awayFromPlayer = origin - Game.Player.Character.Position;
            awayFromPlayer.Z = 0f;
            if (awayFromPlayer.Length() > 0.1f)
            {
                awayFromPlayer = awayFromPlayer.Normalized;
            }
            else
            {
                awayFromPlayer = Vector3.RandomXY();
            }

            return SnapToGround(origin + awayFromPlayer * 150f);
        }

        /// <summary>
        /// Both forward to driveTasks. forceDismount only matters for the follow task.
        /// </summary>
        private void RunDriveTask(ConquestMission mission)
        {
            driveTasks.AttackAll(mission);
        }

        private void RunFollowTask(ConquestMission mission, bool forceDismount = false)
        {
            driveTasks.StartAttack(mission, forceDismount);
        }

        /// <summary>
        /// Shoot mode: the leader and members hunt a target, then escape. A missing or dead Driver
        /// is replaced by the nearest gang ped. If there is none, the mission is cleaned up and set
        /// to Step8Alt. Otherwise all existing state machines are replaced by one
        /// GangKidnappingState machine, and the mission moves to Step3.
        /// </summary>
        private void StartAttack(ConquestMission mission)
        {
            if (mission == null || mission.Leader == null || !mission.Leader.Exists())
            {
                return;
            }

            Ped target = mission.Driver;
            if (target == null || !target.Exists() || target.IsDead)
            {
                target = FindNearestGangPed(mission);
                if (target == null)
                {
                    DebugUtils.Log(config, $"Territory event {mission.Event.Name} could not find an ambush target locally.");
                    CleanUpMission(mission);
                    mission.CombatTask = Slot.Step8Alt;
                    return;
                }
            }

            // Attackers: leader plus members
            List<Ped> attackers = new List<Ped> { mission.Leader };
            if (mission.Members != null)
            {
                attackers.AddRange(mission.Members);
            }

            Vector3 escapePoint = ChooseEscapeDestination(mission);
            // Speeds come from the Strategy when present, else from the event's dismount defaults.
            // The standoff distance falls back to 10.
            float driveSpeed = mission.Strategy?.DriveSpeed ?? mission.Event.DismountDriveSpeed;
            float escapeSpeed = mission.Strategy?.EscapeSpeed ?? mission.Event.DismountEscapeSpeed;
            float shootDistance = mission.Strategy?.ShootDistance ?? 10.0f; // Aggressive standoff distance

            int escapeWindowMs = 120000; // 2 minute escape window

            PedStateMachine machine = new PedStateMachine(mission.Leader, null, "GangEngage");
            machine.SetState(new GangKidnappingState(
                mission.Leader,
                escapeWindowMs,
                attackers,
                target,
                mission.GroupVehicle,
                escapePoint,
                config,
                driveSpeed,
                escapeSpeed,
                shootDistance
            ));

            mission.Machines.Clear();
            mission.Machines.Add(machine);
            mission.CombatTask = Slot.Step3;
            mission.Cooldown = Game.GameTime;

            // The attack context is kept 30 s longer than the escape window: 120000 + 30000 =
            // 150000 ms.
            territory?.RegisterActiveAttackContext(mission.Profile?.GangId ?? GangId.None, mission.RivalGang, mission.RallyPoint, escapeWindowMs + 30000, mission.Event.Name);

            DebugUtils.Log(config, $"Territory event {mission.Event.Name} started mobile shooting fallback with {attackers.Count} attackers vs {target.Handle} (leader {mission.GroupVehicle?.Handle}).");
        }

        /// <summary>
        /// Announce mode forwards to encounterRunner.StartSearch.
        /// </summary>
        private void RunFleeTask(ConquestMission mission)
        {
            encounterRunner.StartSearch(mission);
        }


        /// <summary>
        /// Moves the point onto the nearest vehicle node that GET_CLOSEST_VEHICLE_NODE finds. When
        /// the native returns false, the point is returned unchanged.
        /// </summary>
        private static Vector3 SnapToGround(Vector3 point)
        {
            OutputArgument oScrRefPosition = new OutputArgument();
            if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE, point.X, point.Y, point.Z, oScrRefPosition, 1, 3f, 0))
            {
                return oScrRefPosition.GetResult<Vector3>();
            }

            return point;
        }
    }
}
