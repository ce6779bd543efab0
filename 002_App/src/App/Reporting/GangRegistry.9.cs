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
        /// Returns true while this method owns the tick, either by walking the leader back to a
        /// two-wheeled vehicle or by abandoning it. Returns false when there is no usable bike, no
        /// live leader, or the leader is already riding.
        /// </summary>
        private bool UpdateVehicleApproach(ConquestMission ao, int ap, Vector3 aq)
        {
            Vehicle ar = ao.GroupVehicle;
            Ped @as = ao.Leader;

            if (ar == null || !ar.Exists())
            {
                return false;
            }

            if (!PedVehicleActions.IsTwoWheeled(ar))
            {
                return false;
            }

            if (@as == null || !@as.Exists() || @as.IsDead)
            {
                return false;
            }

            if (@as.IsInVehicle(ar))
            {
                // Clearing the timer here lets a later dismount start a fresh 12 s window.
                // Returning false hands control back to the caller while the leader is aboard.
                ao.Slot = 0;
                return false;
            }

            // Slot holds the game time the leader was first found off the vehicle, and 0 means no
            // timer is running. It is set only on the first such tick, so the 12 s window is not
            // restarted.
            if (ao.Slot == 0)
            {
                ao.Slot = ap;
            }

            // Elapsed ms since the leader was first seen off the vehicle. For example, Slot 50000
            // and ap 62500 give 12500, which is over the 12000 limit, so the squad gives up on the
            // vehicle.
            int at = ap - ao.Slot;
            bool au = !ar.IsDead && ar.IsDriveable && ar.Position.DistanceTo(@as.Position) <= 15f;

            // After 12 s off the bike, or once the bike is dead, undriveable or more than 15 m
            // from the leader, the squad goes on foot to aq. This returns true because the tick
            // was handled here.
            if (at > 12000 || !au)
            {
                DebugUtils.Log(config, $"Leader {ao.Event.Name} left with their vehicle timeout={at}ms vehicleReady={au}");
                SendPedsToPoint(ao, aq);
                ao.CombatTask = Slot.Step1;
                return true;
            }

            bool ax = PedVehicleActions.IsPedRagdolling(@as);
            // Anchor and Stage track the bike on every tick, even while the leader is ragdolling.
            ao.Anchor = ar.Position;
            ao.Stage = ap;

            // A ragdolling ped cannot take a seating task, so this waits for a later tick.
            if (ax)
            {
                return true;
            }

            if (!PedVehicleActions.IsEnteringVehicle(@as))
            {
                @as.Task.ClearAll();
                PedVehicleActions.SeatPedInVehicle(@as, ar, VehicleSeat.Driver, 10000, 1f);
                DebugUtils.Log(config, $"Leader {ao.Event.Name} is walking back to their vehicle timeout={at}ms");
            }

            return true;
        }

        private void SendPedsToPoint(ConquestMission ao, Vector3 ap)
        {
            foreach (Ped ar in ao.EnumeratePeds())
            {
                if (ar == null || !ar.Exists() || ar.IsDead)
                {
                    continue;
                }

                // Blocking permanent events keeps ambient reactions from overriding the nav task.
                ar.BlockPermanentEvents = true;

                // The ped leaves the vehicle before the nav task is issued, so it walks on foot.
                if (ar.IsInVehicle())
                {
                    PedUtils.TaskLeaveVehicle(config, ar, ar.CurrentVehicle, 0, "Leave for raid driver");
                }

                // Move blend ratio 2 is a run, -1 sets no time limit, and 1.5 is the arrival
                // radius in metres.
                Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                    ar.Handle,
                    ap.X,
                    ap.Y,
                    ap.Z,
                    2f,
                    -1,
                    1.5f,
                    false,
                    0f);
            }
        }

        private void UpdateStateMachines(ConquestMission ao, int ap)
        {
            // While the mission is not completed, the rally point tracks the live target every
            // tick.
            if (!ao.IsCompleted && ao.Driver != null && ao.Driver.Exists())
            {
                ao.RallyPoint = ao.Driver.Position;
            }
            else if (ao.FollowTarget.HasValue && ap >= ao.Priority)
            {
                ao.RallyPoint = ResolveTargetPosition(ao);
                ao.Priority = ap + 2000;
            }

            TryAcquireTarget(ao, ap);

            bool aq = false;
            foreach (PedStateMachine ct in ao.Machines)
            {
                // Only an ApproachState receives the refreshed rally point. Other states keep their own
                // destinations.
                if (ct.CurrentState is ApproachState moveState)
                {
                    moveState.Destination = ao.RallyPoint;
                }

                ct.Update(DebugUtils.IsActive);

                // A single finished machine is enough to move the whole mission to Step1.
                if (ct.CurrentState?.IsDone == true)
                {
                    aq = true;
                }
            }

            if (aq)
            {
                ao.CombatTask = Slot.Step1;
            }
        }

        private Vector3 ResolveTargetPosition(ConquestMission ao)
        {
            Ped ap = Game.Player.Character;
            if (ap == null || !ap.Exists() || ap.IsDead)
            {
                // With no live player the current rally point is kept unchanged.
                return ao.RallyPoint;
            }

            GangId aq = ao.Profile?.GangId ?? GangId.None;
            float ar = GetDetectRadius(ao);
            if (aq != GangId.None)
            {
                bool injured;
                Interaction @as = FindNearestInteraction(aq, ap.Position, ar, out injured);
                // The injured flag selects which leader of the interaction to follow: LeaderA when
                // set, LeaderB otherwise.
                Ped au = @as == null ? null : (injured ? @as.LeaderA : @as.LeaderB);
                if (au != null && au.Exists() && !au.IsDead)
                {
                    return au.Position;
                }
            }

            return ap.Position;
        }

        private static float GetDetectRadius(ConquestMission ao)
        {
            // The negated comparison also sends NaN to the 60 m default. Set radii are raised to
            // at least 30, so 20 becomes 30 and 80 stays 80.
            if (ao.Event == null || !(ao.Event.DetectRadius > 0f))
            {
                return 60f;
            }

            return Math.Max(30f, ao.Event.DetectRadius);
        }

        private void HandleFleeCheck(ConquestMission ao)
        {
            // A null pedFilter counts as failure. Both branches end in Step8Alt, and only success
            // sets IsRunning.
            if (pedFilter != null && pedFilter(ao.Leader))
            {
                DebugUtils.Log(config, $"Ambush approach complete: {ao.Event.Name} ped={ao.Leader.Handle} - spawning ambusher mission ped");
                ao.IsRunning = true;
                ao.CombatTask = Slot.Step8Alt;
            }
            else
            {
                DebugUtils.Log(config, $"Ambush approach failed for {ao.Event.Name}: ped={ao.Leader.Handle} - setting BlockPermanentEvents and dropping approach state");
                ManagePedBehaviour(ao.Leader, false, true, false);
                ao.CombatTask = Slot.Step8Alt;
            }
        }

        private Ped FindNearestEligiblePed(ConquestMission ao)
        {
            TargetSpec ap = ao.Event.Target;
            // A positive target-spec radius wins. Otherwise the radius is DetectRadius with a 15 m
            // floor.
            float aq = ap != null && ap.Radius > 0f ? ap.Radius : Math.Max(15f, ao.Event.DetectRadius);
            Vector3 ar = ao.RallyPoint;
            GangId @as = string.IsNullOrEmpty(ao.Event.InitiatorGangRef) ? GangId.None : new GangId(ao.Event.InitiatorGangRef);

            // Handles of the mission's own peds, so none of them can be picked as the target.
            HashSet<int> at = new HashSet<int>();
            foreach (Ped ax in ao.EnumeratePeds())
            {
                if (ax != null && ax.Exists())
                {
                    at.Add(ax.Handle);
                }
            }

            Ped au = null;
            float av = float.MaxValue;

            foreach (Ped ba in PedQuery.GetNearbyPeds(ar, aq))
            {
                if (ba == null || !ba.Exists() || ba.IsDead || ba.IsPlayer || at.Contains(ba.Handle) || !PedQuery.IsEligiblePed(ba, config, false, false) || PedQuery.HasDecorator(ba, PedQuery.ExcludeDecorator))
                {
                    continue;
                }

                if (ap != null)
                {
                    if (!IsTargetEligible(ba, ap, @as))
                    {
                        continue;
                    }
                    // Solo targets must also pass the 12 m IsPedWithinRange check.
                    if (ap.Solo && !IsPedWithinRange(ba, 12f))
                    {
                        continue;
                    }
                }
                else
                {
                    // With no target spec, candidates must instead match the event's ped group.
                    if (!MatchesPedGroup(ao.Event, ba))
                    {
                        continue;
                    }
                }

                float bb = ba.Position.DistanceTo(ar);
                if (bb < av)
                {
                    av = bb;
                    au = ba;
                }
            }

            return au;
        }

        private void UpdateInteraction(ConquestMission ao)
        {
            string ap = GetArrivalMode(ao);
            bool aq;
            bool ar;
            bool @as;
            bool at;
            bool harvestDone = false;

            if (!ao.IsStarted)
            {
                RemoveBlip(ao, ref ao.MapBlip);

                string au = !string.IsNullOrWhiteSpace(ao.ProfileName)
                    ? (ao.Strategy != null
                        ? $"{ao.Strategy.Arrival} window {ao.Strategy.HourStart}:00-{ao.Strategy.HourEnd}:00"
                        : "schedule present")
                    : "unscheduled (" + (ao.Event?.ArrivalMode ?? "no arrival mode") + ")";

                DebugUtils.Log(config, $"Territory event {ao.Event.Name}: type={ap} scheduled={au} now={Function.Call<int>(Hash.GET_CLOCK_HOURS)}");
                TriggerBystanderReaction(ao);
                ao.IsStarted = true;
            }

            if (ao.IsEngaged)
            {
                StartDriveByVehicle(ao);
                return;
            }

            if (string.Equals(ap, "None", StringComparison.OrdinalIgnoreCase))
            {
                ao.CombatTask = Slot.Step6Alt;
                ProcessSpawnedEvent(ao, Game.GameTime);
                return;
            }

            // Pending or aborted interactions wait in Step4Alt until every member is ready, then
            // start the group interaction.
            if (ao.PendingInteraction != null || ao.IsAborted)
            {
                if (!AllGroupMembersReady(ao))
                {
                    ao.CombatTask = Slot.Step4Alt;
                    return;
                }

                StartGroupInteraction(ao);
                return;
            }

            aq = string.Equals(ap, "Escape", StringComparison.OrdinalIgnoreCase) || string.Equals(ap, "Attack", StringComparison.OrdinalIgnoreCase);
            ar = string.Equals(ap, "Approach", StringComparison.OrdinalIgnoreCase) && string.Equals(ao.Event.TriggerMode, "CombatProximity", StringComparison.OrdinalIgnoreCase);
            // In CombatProximity approach mode a dead target still counts as held, so no new one
            // is searched for.
            @as = ao.Driver != null && ao.Driver.Exists() && (!ao.Driver.IsDead || ar);

            // If this event has no specific target, try to find one now (escape, attack or approach)
            if (ao.IsCompleted && (aq || string.Equals(ap, "Approach", StringComparison.OrdinalIgnoreCase)))
            {
                if (!@as)
                {
                    // A pickup ped is preferred over the nearest eligible ped.
                    ao.Driver = GetPickupPed(ao) ?? FindNearestEligiblePed(ao);

                    if (ao.Driver != null)
                    {
                        DebugUtils.Log(config, $"Territory event {ao.Event.Name} acquired target {ao.Driver.Handle}");
                    }
                    else if (aq)
                    {
                        DebugUtils.Log(config, $"Territory event {ao.Event.Name}: no enemy found within range for {ao.RivalGang}");
                    }
                }
            }

            if (string.Equals(ap, "Flee", StringComparison.OrdinalIgnoreCase))
            {
                ProcessEncounterSpawn(ao);
                return;
            }
            if (string.Equals(ap, "Attack", StringComparison.OrdinalIgnoreCase))
            {
                RunDriveTask(ao);
                return;
            }
            if (string.Equals(ap, "Escape", StringComparison.OrdinalIgnoreCase))
            {
                RunFollowTask(ao, false);
                return;
            }
            if (string.Equals(ap, "Shoot", StringComparison.OrdinalIgnoreCase))
            {
                StartAttack(ao);
                return;
            }
            if (string.Equals(ap, "Talk", StringComparison.OrdinalIgnoreCase))
            {
                ResetEncounter(ao);
                return;
            }
            if (string.Equals(ap, "Gather", StringComparison.OrdinalIgnoreCase))
            {
                ExecuteCombatOrder(ao);
                return;
            }
            if (string.Equals(ap, "Sniper", StringComparison.OrdinalIgnoreCase))
            {
                ExecuteCombatHold(ao);
                return;
            }
            if (string.Equals(ap, "Stationary", StringComparison.OrdinalIgnoreCase))
            {
                ExecuteCombatFlank(ao);
                return;
            }
            if (string.Equals(ap, "Mounted", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ap, "Mobile", StringComparison.OrdinalIgnoreCase))
            {
                RunFollowTask(ao, true);
                return;
            }
            if (string.Equals(ap, "Announce", StringComparison.OrdinalIgnoreCase))
            {
                RunFleeTask(ao);
                return;
            }
            if (string.Equals(ap, "Investigate", StringComparison.OrdinalIgnoreCase))
            {
                HandleArrival(ao);
                return;
            }
            // Approach does not return here. It falls through to the raid block and the shared
            // cleanup below.
            if (string.Equals(ap, "Approach", StringComparison.OrdinalIgnoreCase))
            {
                AcquireGroupTarget(ao);
            }

            // The raid needs a scenario file, a live leader and an existing target.
            // GetStatusReason reports which of these failed.
            if (string.Equals(ap, "Approach", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(GetScenarioFile(ao)) && ao.Leader != null && ao.Leader.Exists() && !ao.Leader.IsDead && ao.Driver != null && ao.Driver.Exists())
            {
                if (!ao.Driver.IsDead || string.Equals(ao.Event.TriggerMode, "CombatProximity", StringComparison.OrdinalIgnoreCase))
                {
                    if (ao.IsFleeing)
                    {
                        HandleFleeCheck(ao);
                        return;
                    }

                    if (IsPickupDue(ao))
                    {
                        DebugUtils.Log(config, $"Harvest event {ao.Event.Name}: target {ao.Driver.Handle} is no longer DriveAll-reachable - ending raid");
                        foreach (Ped ovs in ao.EnumeratePeds())
                        {
                            ManagePedBehaviour(ovs, false, false, false);
                        }
                        ao.CombatTask = Slot.Step1;
                        return;
                    }

                    // ExitVehicle brakes first while the vehicle moves faster than 1 m/s. The
                    // leader is asked to exit only once it has slowed, and at most every 2500 ms.
                    if (ao.Event.ExitVehicle && ao.Leader.IsInVehicle())
                    {
                        Vehicle ax = ao.Leader.CurrentVehicle;
                        if (ax != null && ax.Exists())
                        {
                            if (ax.Speed > 1f)
                            {
                                Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, 
                                    ao.Leader.Handle, 
                                    ax.Handle, 
                                    27, 
                                    1200);
                            }
                            else if (ao.Wave == 0 || Game.GameTime - ao.Wave > 2500)
                            {
                                // Wave is 0 only before the first exit request, so the arrival
                                // speech plays once.
                                if (ao.Wave == 0 && ao.Event.AnnounceArrival)
                                {
                                    CopArrivalSpeech.ArriveWithSiren(ao.Leader, ax, config);
                                }

                                ao.Leader.Task.LeaveVehicle(ax, LeaveVehicleFlags.None);
                                ao.Wave = Game.GameTime;
                                DebugUtils.Log(config, $"Territory event {ao.Event.Name} asking leader to exit vehicle before attacking.");
                            }
                        }

                        // Step1Alt marks waiting to dismount. The next tick with the leader on
                        // foot sees it below and plays the group speech once.
                        ao.CombatTask = Slot.Step1Alt;
                        return;
                    }

                    if (ao.CombatTask == Slot.Step1Alt)
                    {
                        ao.CombatTask = Slot.Step1;
                        if (ao.Event.AnnounceArrival)
                        {
                            CopArrivalSpeech.PlayGroupSpeech(ao.EnumeratePeds(), config);
                        }
                    }

                    if (TryCreateInteraction(ao, GetScenarioFile(ao)))
                    {
                        // Step3Alt means the interaction took over this tick, so the shared
                        // cleanup is skipped.
                        if (ao.CombatTask == Slot.Step3Alt) return; 
                    }
                    else
                    {
                        // A failed interaction releases members and every squad's peds.
                        // harvestDone still becomes true, so the ready check below is skipped.
                        DebugUtils.Log(config, $"Territory event {ao.Event.Name} ended: squad failed to reach target.");
                        foreach (Ped ovs in ao.Members)
                        {
                            ManagePedBehaviour(ovs, false, false, false);
                        }
                        foreach (ConquestSquad ovr in ao.Squads)
                        {
                            foreach (Ped ovs in ovr.EnumeratePeds())
                            {
                                ManagePedBehaviour(ovs, false, false, false);
                            }
                        }
                    }

                    harvestDone = true;
                }
            }

            // Every mode that reaches here without the raid block completing lands in this
            // readiness check.
            if (!harvestDone)
            {
                bool ovt = AllGroupMembersReady(ao);
                if (string.Equals(ap, "Approach", StringComparison.OrdinalIgnoreCase))
                {
                    DebugUtils.Log(config, $"Territory event {ao.Event.Name}: skipping attack logic because {GetStatusReason(ao)} or canReachPlayer={(ovt ? "true" : "false")}");
                }

                if (!ovt)
                {
                    // Not all members are ready yet, so this waits in Step4 and vehicles keep
                    // their state.
                    ao.CombatTask = Slot.Step4;
                    return;
                }

                foreach (Ped oui in ao.EnumeratePeds())
                {
                    ManagePedBehaviour(oui, false, false, false);
                }
                ao.CombatTask = Slot.Step1;
            }

            // Sirens are switched off and vehicles reset in every mode except Approach.
            at = string.Equals(ap, "Approach", StringComparison.OrdinalIgnoreCase);
            foreach (Vehicle ouk in ao.EnumerateVehicles())
            {
                if (ouk != null && ouk.Exists() && !at)
                {
                    ouk.IsSirenActive = false;
                    PedQuery.ResetVehicle(ouk, null, null, false);
                }
            }
        }

        /// <summary>
        /// Checks run in the same order as the raid-block condition, so the first failing
        /// requirement is the one reported.
        /// </summary>
        private static string GetStatusReason(ConquestMission ao)
        {
            if (string.IsNullOrEmpty(GetScenarioFile(ao)))
            {
                return "missing initiator gang";
            }

            if (ao.Leader == null || !ao.Leader.Exists())
            {
                return "missing leader";
            }

            if (ao.Leader.IsDead)
            {
                return "leader is dead";
            }

            if (ao.Driver == null)
            {
                return "missing target";
            }

            if (!ao.Driver.Exists())
            {
                return "target missing";
            }

            if (ao.Driver.IsDead)
            {
                return "target is dead";
            }

            return "unknown";
        }

        private void AcquireGroupTarget(ConquestMission ao)
        {
            if (ao?.Event == null)
            {
                return;
            }

            bool combatProximity = string.Equals(ao.Event.TriggerMode, "CombatProximity", StringComparison.OrdinalIgnoreCase);
            // An existing target is kept. A dead one is kept as well in CombatProximity mode.
            if (ao.Driver != null && ao.Driver.Exists() && (!ao.Driver.IsDead || combatProximity))
            {
                return;
            }

            // With neither a group ref nor a group type there is nothing to match, so no search is
            // made.
            if (string.IsNullOrEmpty(ao.Event.DetectGroupType) && string.IsNullOrEmpty(ao.Event.DetectGroupRef))
            {
                return;
            }

            Vector3 searchCenter = ao.GroupVehicle != null && ao.GroupVehicle.Exists() ? ao.GroupVehicle.Position : ao.RallyPoint;
            // Search radius has a 20 m floor and is centred on the group vehicle when present.
            float searchRadius = Math.Max(20f, ao.Event.DetectRadius);
            Ped best = null;
            float bestDistance = float.MaxValue;

            foreach (Ped candidate in PedQuery.GetNearbyPeds(searchCenter, searchRadius))
            {
                if (candidate == null || !candidate.Exists() || candidate.IsPlayer)
                {
                    continue;
                }

                if (candidate.IsDead && !combatProximity)
                {
                    continue;
                }

                // Peds for which CanJoinPickup returns true are never chosen as group targets.
                if (CanJoinPickup(ao, candidate))
                {
                    continue;
                }

                GangProfile profile = PedQuery.GetGangProfile(config, candidate);
                if (profile == null)
                {
                    continue;
                }

                // When both ref and type are set, a candidate must match both, compared
                // case-insensitively.
                if (!string.IsNullOrEmpty(ao.Event.DetectGroupRef) && !string.Equals(profile.RefName, ao.Event.DetectGroupRef, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(ao.Event.DetectGroupType) && !string.Equals(profile.GroupType, ao.Event.DetectGroupType, StringComparison.OrdinalIgnoreCase))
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

            ao.Driver = best;
            DebugUtils.Log(config, $"Territory event {ao.Event.Name} locked onto group target {best.Handle} at distance {bestDistance}");
        }

        private void TriggerBystanderReaction(ConquestMission ao)
        {
            if (ao == null || ao.Event == null || !ao.Event.BystanderReactionEnabled)
            {
                return;
            }

            // Radius floor of 1 m. The filter is applied only for reacting missions; otherwise
            // null is passed.
            float reactionRadius = Math.Max(1f, ao.Event.BystanderReactionRadius);
            Vector3 reactionCenter = ao.GroupVehicle != null && ao.GroupVehicle.Exists() ? ao.GroupVehicle.Position : ao.RallyPoint;
            Ped reactionSource = ao.Leader != null && ao.Leader.Exists() ? ao.Leader : null;

            if (ao.Bystanders == null)
            {
                ao.Bystanders = new BystanderReactionHelper();
            }

            HashSet<int> excludeHandles = new HashSet<int>();
            Func<Ped, bool> reactionFilter = ao.IsReacting ? new Func<Ped, bool>(ped => IsPedRelevant(ao, ped)) : null;

            ao.Bystanders.TriggerReactionAt(reactionCenter, reactionSource, ao.Event.BystanderReactionEventType, reactionRadius, excludeHandles, reactionFilter);

            // Optional secondary reaction around the raided gang member if they are still around.
            if (ao.IsReacting && ao.Driver != null && ao.Driver.Exists() && !ao.Driver.IsDead)
            {
                ao.Bystanders.TriggerReactionAt(ao.Driver.Position, reactionSource, ao.Event.BystanderReactionEventType, reactionRadius, excludeHandles, reactionFilter);
            }

            DebugUtils.Log(config, $"Territory event {ao.Event.Name} alerted nearby bystanders with eventType={ao.Event.BystanderReactionEventType} radius={reactionRadius}");
        }

        private bool IsPedRelevant(ConquestMission ao, GTA.Ped ap)
        {
            if (ao == null || ap == null || !ap.Exists())
            {
                return false;
            }

            if (ao.Driver != null && ao.Driver.Exists() && ap.Handle == ao.Driver.Handle)
            {
                return true;
            }

            // Also accept members of the target gang.
            return ao.RivalGang != GangId.None
                && PedQuery.GetPedGang(config, ap) == ao.RivalGang;
        }

        /// <summary>
        /// External entry point: creates an attack event without a territory scan.
        /// Returns true if the event was created.
        /// </summary>
        public bool StartInteraction(string ao, Ped ap, IReadOnlyList<Ped> aq, Ped ar, GangId @as)
        {
            // The initiator must be alive and in a driveable vehicle. The target may be null, in
            // which case the rally point falls back to the initiator's position.
            if (ap == null || !ap.Exists() || ap.IsDead)
            {
                DebugUtils.Log(config, $"TriggerGangEngagement: {ao}: initiator invalid — aborting");
                return false;
            }

            Vehicle at = ap.CurrentVehicle;
            if (at == null || !at.Exists() || at.IsDead || !at.IsDriveable)
            {
                DebugUtils.Log(config, $"TriggerGangEngagement: {ao} initiator {ap.Handle} has no usable vehicle ({(at != null && at.Exists() ? at.Handle.ToString() : "none")}) — aborting");
                return false;
            }

            ConquestMission au = new ConquestMission
            {
                Event = new EventDefinition
                {
                    Name = "GangAttack",
                    BystanderReactionEnabled = true,
                    BystanderReactionEventType = 116,
                    BystanderReactionRadius = 25f
                },
                Leader = ap,
                GroupVehicle = at,
                Driver = ar,
                RivalGang = @as,
                RallyPoint = (ar != null && ar.Exists()) ? ar.Position : ap.Position,
                LastPosition = ap.Position,
                ProfileName = ao,
                IsReacting = string.Equals(ao, "Attack", StringComparison.OrdinalIgnoreCase) || string.Equals(ao, "Escape", StringComparison.OrdinalIgnoreCase),
                CombatTask = Slot.Step1,
                Cooldown = Game.GameTime
            };

            if (aq != null)
            {
                foreach (Ped her in aq)
                {
                    // Members exclude the initiator, the player and dead peds, so Members.Count
                    // never includes the leader.
                    if (her != null && her.Exists()
                        && !her.IsDead && !her.IsPlayer
                        && her.Handle != ap.Handle)
                    {
                        au.Members.Add(her);
                    }
                }
            }

            if (string.Equals(ao, "Attack", StringComparison.OrdinalIgnoreCase))
            {
                RunDriveTask(au);
            }
            else
            {
                RunFollowTask(au, false);
            }

            // A mission whose task setup produced no state machine is dropped before it is
            // registered.
            if (au.Machines.Count == 0)
            {
                // The +1 counts the leader alongside the members.
                DebugUtils.Log(config, $"TriggerGangEngagement: {ao} squad position resolution failed ({au.Members.Count + 1} peds) — aborting");
                return false;
            }

            TriggerBystanderReaction(au);
            au.IsStarted = true;
            // The mission is added to activeEvents only after setup and bystander alerts have
            // succeeded.
            activeEvents.Add(au);
            DebugUtils.Log(config, $"TriggerGangEngagement: {ao} by {ap.Handle} with {au.Members.Count} member(s) targeting {(ar != null && ar.Exists() ? ar.Handle.ToString() : "none")}");
            return true;
        }

        private static Ped PickClosestPed(Ped ao, List<Ped> ap)
        {
            return PedListUtils.FirstAliveOrFallback(ao, ap);
        }

        private static List<Ped> FilterPedsAround(Ped ao, List<Ped> ap, Ped aq)
        {
            return PedListUtils.BuildPedList(ao, ap, aq);
        }

        private static void TrackPedInList(List<Ped> ao, Ped ap)
        {
            PedListUtils.AddUniquePed(ao, ap);
        }

        private void ExecuteCombatOrder(ConquestMission ao)
        {
            combatTasks.AssignGroundTasks(ao);
        }
        private void ExecuteCombatHold(ConquestMission ao)
        {
            combatTasks.AssignMountedTasks(ao);
        }
        private void ExecuteCombatFlank(ConquestMission ao)
        {
            combatTasks.AssignVehicleTasks(ao);
        }
      
        private void TryAddBlip(ConquestMission ao)
        {
            if (ao == null || ao.Event == null || !ao.Event.BlipEnabled)
            {
                return;
            }

            if (!IsSpecialMission(ao))
            {
                return;
            }

            if (ao.Driver == null || !ao.Driver.Exists())
            {
                return;
            }

            Blip ap = CreateBlip(ao.Driver, ao.Event);
            if (ap != null)
            {
                ao.Blips.Add(ap);
                DebugUtils.Log(config, $"Added event blip for {ao.Event.Name} on target {ao.Driver.Handle} because current event state is BloodyWalk.");
            }
        }

        private Vector3 ChooseEscapeDestination(ConquestMission ao)
        {
            if (ao != null && ao.Event?.EscapeDestinations != null && ao.Event.EscapeDestinations.Count > 0)
            {
                // Weighted pick. With weights 3 and 1 the sum is 4 and rand is 0..3: values 0-2
                // pick the first entry and 3 picks the second.
                int weight = ao.Event.EscapeDestinations.Sum(ep => ep.Weight);
                int rand = random.Next(weight);
                foreach (EscapeDestinationSpec destination in ao.Event.EscapeDestinations)
                {
                    rand -= Math.Max(1, destination.Weight);
                    if (rand < 0)
                    {
                        return SnapToGround(destination.Position);
                    }
                }
                // Fallback to the first entry if the loop returns nothing.
                return SnapToGround(ao.Event.EscapeDestinations[0].Position);
            }

            // Without configured destinations, the point is 150 m from origin on the side away
            // from the player, flattened to the horizontal plane.
            Vector3 origin = ao?.RallyPoint ?? Game.Player.Character.Position;
            Vector3 vector30 = origin - Game.Player.Character.Position;
            vector30.Z = 0f;
            // When origin and player are within 0.1 m there is no usable direction, so a random
            // horizontal one is used instead.
            if (vector30.Length() > 0.1f)
            {
                vector30 = vector30.Normalized;
            }
            else
            {
                vector30 = Vector3.RandomXY();
            }

            return SnapToGround(origin + vector30 * 150f);
        }

        private void RunDriveTask(ConquestMission ao)
        {
            driveTasks.AttackAll(ao);
        }

        private void RunFollowTask(ConquestMission ao, bool ap = false)
        {
            driveTasks.StartAttack(ao, ap);
        }

        private void StartAttack(ConquestMission ao)
        {
            if (ao == null || ao.Leader == null || !ao.Leader.Exists())
            {
                return;
            }

            Ped ap = ao.Driver;
            if (ap == null || !ap.Exists() || ap.IsDead)
            {
                // A missing or dead target is replaced locally. If none is found, the mission is
                // cleaned up and moved to Step8Alt.
                ap = FindNearestGangPed(ao);
                if (ap == null)
                {
                    DebugUtils.Log(config, $"Territory event {ao.Event.Name} could not find an ambush target locally.");
                    CleanUpMission(ao);
                    ao.CombatTask = Slot.Step8Alt;
                    return;
                }
            }

            // Attackers: leader plus members
            List<Ped> aq = new List<Ped> { ao.Leader };
            if (ao.Members != null)
            {
                aq.AddRange(ao.Members);
            }

            Vector3 ar = ChooseEscapeDestination(ao);
            float @as = ao.Strategy?.DriveSpeed ?? ao.Event.DismountDriveSpeed;
            float at = ao.Strategy?.EscapeSpeed ?? ao.Event.DismountEscapeSpeed;
            float au = ao.Strategy?.ShootDistance ?? 10.0f; // Aggressive standoff distance

            int av = 120000; // 2 minute escape window

            PedStateMachine aw = new PedStateMachine(ao.Leader, null, "GangEngage");
            aw.SetState(new GangKidnappingState(
                ao.Leader,
                av,
                aq,
                ap,
                ao.GroupVehicle,
                ar,
                config,
                @as,
                at,
                au
            ));

            // Any earlier machines are replaced by this single kidnapping machine.
            ao.Machines.Clear();
            ao.Machines.Add(aw);
            ao.CombatTask = Slot.Step3;
            ao.Cooldown = Game.GameTime;

            // The attack context lasts 150000 ms, which is 30 s past the 120 s escape window.
            territory?.RegisterActiveAttackContext(ao.Profile?.GangId ?? GangId.None, ao.RivalGang, ao.RallyPoint, av + 30000, ao.Event.Name);

            DebugUtils.Log(config, $"Territory event {ao.Event.Name} started mobile shooting fallback with {aq.Count} attackers vs {ap.Handle} (leader {ao.GroupVehicle?.Handle}).");
        }

        private void RunFleeTask(ConquestMission ao)
        {
            encounterRunner.StartSearch(ao);
        }


        /// <summary>
        /// Moves the point to the closest vehicle node, not to terrain height. The input is
        /// returned unchanged when the native finds no node.
        /// </summary>
        private static Vector3 SnapToGround(Vector3 ao)
        {
            OutputArgument oScrRefPosition = new OutputArgument();
            if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE, ao.X, ao.Y, ao.Z, oScrRefPosition, 1, 3f, 0))
            {
                return oScrRefPosition.GetResult<Vector3>();
            }

            return ao;
        }
    }
}
