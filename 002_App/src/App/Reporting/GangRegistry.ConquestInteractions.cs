/*
 * These methods move a conquest mission through its phases by reading and setting
 * mission.CombatTask. Squads drive to the rally point, which is snapped to a nearby road node when
 * one is found. The group then joins or starts an interaction, gets per-ped state machines,
 * switches to a chase once an enemy gang is resolved near the player, and finally releases its
 * members. Several mission fields act as game-time timers: GroupSize holds the last drive-order
 * refresh, FormationIndex the next progress log, Priority the next conquest attempt, and Attempts
 * the deadline for repeating an enemy label. TryStartConquest only proceeds while CombatTask is
 * Step5Alt, which AssignPedStateMachines sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Hostage;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using Interactions;
using Interactions2;
using InteractV.Enums;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class GangRegistry
    {
        /// <summary>
        /// Ticks every ped state machine, then handles three things: a one-off reinforcement
        /// reaction, a one-shot replan when the mission is flagged as dispersed, and a throttled
        /// progress log. Once no machine is still running, it cleans up the mission, sends one
        /// qualifying pursuer off to park and leave, and ends the mission with Step8Alt.
        /// </summary>
        private void UpdateStateMachines2(ConquestMission mission, int gameTime)
        {
            bool allDone = true;
            // Computed once per call, so at most one machine can trigger reactions per call;
            // IsReinforcing then also blocks later calls.
            bool canReact = !mission.IsReinforcing && IsCallReady(mission);
            foreach (PedStateMachine machine in mission.Machines)
            {
                machine.Update(InteractV.Helpers.DebugUtils.IsActive);
                // A machine with no current state counts as done, so a mission whose machines all
                // have null states is finished on the first pass.
                if (machine.CurrentState != null && !machine.CurrentState.IsDone)
                {
                    allDone = false;
                }

                // The reaction is fired from the first machine found in an active state, and both
                // flags are flipped before the call so no later machine repeats it.
                if (canReact && IsFsmStateActive(machine.CurrentState))
                {
                    mission.IsReinforcing = true;
                    canReact = false;
                    // The ambush helper is created lazily and then reused by later reinforcement
                    // rounds of the same mission.
                    if (mission.Ambush == null)
                    {
                        mission.Ambush = new InteractV.Helpers.AmbushReactionHelper();
                    }
                    mission.Ambush.TriggerReactions(this.config, mission.RivalGang, mission.Leader, mission.RallyPoint);
                }
            }
            // The flag is cleared before iterating, so each time it is set, unfinished dismount
            // assaults are asked to replan exactly once.
            if (mission.IsDispersed)
            {
                mission.IsDispersed = false;
                foreach (PedStateMachine machine in mission.Machines)
                {
                    DismountAssaultState assault = machine.CurrentState as DismountAssaultState;
                    if (assault != null && !assault.IsDone)
                    {
                        assault.RequestReplan();
                    }
                }
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.BSm(), mission.Event.Name, mission.Machines.Count));
            }
            // FormationIndex holds the next game time at which progress is logged; a log at 10000
            // schedules the next for 13000. Logging stops once every machine is done.
            if (!allDone && gameTime >= mission.FormationIndex)
            {
                mission.FormationIndex = gameTime + 3000;
                int total = mission.Machines.Count;
                int finished = 0;
                foreach (PedStateMachine machine in mission.Machines)
                {
                    // Uses the same null-or-done rule as allDone, so the finished count equals
                    // total only when allDone would be true.
                    if (machine.CurrentState == null || machine.CurrentState.IsDone)
                    {
                        finished++;
                    }
                }
                InteractV.Helpers.DebugUtils.LogState(this.config, DebugTag(mission.Event.Name), string.Format(StringTable.BSN(), new object[] { mission.Event.Name, finished, total, mission.EnumerateVehicles().Count() }));
            }
            if (allDone)
            {
                // Only the first pursuit state with a valid task and an existing vehicle is kept;
                // any others are left as they are.
                PursuitState pursuit = null;
                foreach (PedStateMachine machine in mission.Machines)
                {
                    PursuitState candidate = machine.CurrentState as PursuitState;
                    if (candidate != null && candidate.HasValidTask() && candidate.CurrentVehicle() != null && candidate.CurrentVehicle().Exists())
                    {
                        pursuit = candidate;
                        break;
                    }
                }
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.BSn(), mission.Event.Name, mission.Machines.Count, mission.EnumerateVehicles().Count()));
                // Cleanup runs before ParkAndLeave, and the pursuer is held in a local so it can
                // still be told to leave after the mission's own references are cleaned up.
                this.CleanUpMission(mission);
                pursuit?.ParkAndLeave();
                mission.CombatTask = Slot.Step8Alt;
            }
        }

        /// <summary>
        /// Drives each squad that has not yet arrived toward the rally point while the mission's
        /// current interaction is still active. Squads whose vehicle or driver is gone or dead, and
        /// squads that reach the event's stop distance, are recruited into the interaction on
        /// GangA's side. Ends with Step8Alt when all squads have arrived or when the interaction
        /// has vanished.
        /// </summary>
        private void DriveGroupToTarget(ConquestMission mission, int gameTime)
        {
            Interaction interaction = mission.CurrentInteraction;
            // If the interaction is null or no longer active, peds of squads that never arrived
            // get their behaviour reset, and the mission ends without recruiting anyone.
            if (interaction == null || !PedQuery.ActiveInteractions.Contains(interaction))
            {
                foreach (ConquestSquad squad in mission.Squads)
                {
                    if (!squad.IsArrived)
                    {
                        foreach (Ped ped in squad.EnumeratePeds())
                        {
                            this.ManagePedBehaviour(ped, false, false, false);
                        }
                    }
                }
                mission.CombatTask = Slot.Step8Alt;
                return;
            }
            // While the mission is not completed, the rally point follows the interaction driver's
            // current position, so squads chase a moving target.
            if (!mission.IsCompleted && mission.Driver != null && mission.Driver.Exists())
            {
                mission.RallyPoint = mission.Driver.Position;
            }
            Vector3 target = mission.RallyPoint;
            if (TryFindRoadNode(mission.RallyPoint, out Vector3 roadNode))
            {
                target = roadNode;
            }
            GangId gang = interaction.GangA;
            // GroupSize stores the game time of the last drive order; with the last order at 5000,
            // a tick at 6999 sends none and a tick at 7000 re-issues orders.
            bool refresh = gameTime - mission.GroupSize >= 2000;
            bool allArrived = true;
            foreach (ConquestSquad squad in mission.Squads)
            {
                if (squad.IsArrived)
                {
                    continue;
                }
                // A squad without a usable vehicle or driver is recruited on foot and marked
                // arrived, so it never holds back allArrived.
                if (squad.Vehicle == null || !squad.Vehicle.Exists() || squad.Vehicle.IsDead || squad.Driver == null || !squad.Driver.Exists() || squad.Driver.IsDead)
                {
                    RemoveBlip(mission, ref squad.Blip);
                    this.RecruitPedsIntoInteraction(interaction, squad.EnumeratePeds().ToList(), gang, true, true);
                    squad.IsArrived = true;
                    continue;
                }
                // Two distances are in play: followDistance comes from the squad's member stop
                // distance, and stopDistance is the event-wide distance that counts as arrival.
                float followDistance = this.GetMemberStopDistance(mission, squad.Index);
                float stopDistance = mission.Event.StopDistance;
                if (this.IsVehicleNearTarget(squad.Vehicle, target, stopDistance, false, null))
                {
                    RemoveBlip(mission, ref squad.Blip);
                    this.RecruitPedsIntoInteraction(interaction, squad.EnumeratePeds().ToList(), gang, true, true);
                    squad.IsArrived = true;
                }
                else
                {
                    allArrived = false;
                    if (refresh && squad.Driver.IsInVehicle())
                    {
                        // A squad outside followDistance is driven with followDistance, and once
                        // inside it the order tightens to stopDistance. With follow 30 and stop
                        // 10, a vehicle 50 away gets 30 and one 25 away gets 10.
                        float driveDistance = this.IsVehicleNearTarget(squad.Vehicle, target, followDistance, false, null) ? stopDistance : followDistance;
                        this.DriveTo(squad.Driver, squad.Vehicle, target, driveDistance, mission.Event.DriveSpeed, mission.Event.DrivingStyle, 0f, true);
                    }
                }
            }
            // The timestamp is updated once after the loop, so all squads share a single
            // two-second refresh cadence.
            if (refresh)
            {
                mission.GroupSize = gameTime;
            }
            if (allArrived)
            {
                mission.CombatTask = Slot.Step8Alt;
            }
        }

        /// <summary>
        /// Reports whether every live squad vehicle is within its own member stop distance of the
        /// rally point, or of its road node when one is found. Squads with a missing or dead
        /// vehicle or driver are skipped, so an empty squad list or a list of only broken squads
        /// returns true. Returns false on the first live squad that is still too far away.
        /// </summary>
        private bool AllGroupMembersReady(ConquestMission mission)
        {
            if (mission.Squads.Count == 0)
            {
                return true;
            }
            Vector3 target = mission.RallyPoint;
            if (TryFindRoadNode(mission.RallyPoint, out Vector3 roadNode))
            {
                target = roadNode;
            }
            foreach (ConquestSquad squad in mission.Squads)
            {
                if (squad.Vehicle == null || !squad.Vehicle.Exists() || squad.Vehicle.IsDead || squad.Driver == null || !squad.Driver.Exists() || squad.Driver.IsDead)
                {
                    continue;
                }
                if (!this.IsVehicleNearTarget(squad.Vehicle, target, this.GetMemberStopDistance(mission, squad.Index), false, null))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Drives squads to the rally point, re-issuing drive orders every 2000 ms and removing
        /// each squad's blip once its vehicle is within that squad's stop distance. Arrival is not
        /// stored on the squad, so it is re-checked every tick. When all live squads are near,
        /// every mission ped has its behaviour reset with the event's ExitVehicle flag, and each
        /// vehicle gets its siren turned off and is released. The mission then ends with Step8Alt.
        /// </summary>
        private void HandleVehicleArrival(ConquestMission mission, int gameTime)
        {
            Vector3 target = mission.RallyPoint;
            if (TryFindRoadNode(mission.RallyPoint, out Vector3 roadNode))
            {
                target = roadNode;
            }
            bool refresh = gameTime - mission.GroupSize >= 2000;
            bool allArrived = true;
            foreach (ConquestSquad squad in mission.Squads)
            {
                // Broken squads are skipped rather than counted as unarrived, so a mission whose
                // every squad is broken passes straight to the release step.
                if (squad.Vehicle == null || !squad.Vehicle.Exists() || squad.Vehicle.IsDead || squad.Driver == null || !squad.Driver.Exists() || squad.Driver.IsDead)
                {
                    continue;
                }
                float stopDistance = this.GetMemberStopDistance(mission, squad.Index);
                if (this.IsVehicleNearTarget(squad.Vehicle, target, stopDistance, false, null))
                {
                    RemoveBlip(mission, ref squad.Blip);
                    continue;
                }
                allArrived = false;
                // Drive orders go only to drivers still seated, so a driver who has left the
                // vehicle is not re-tasked.
                if (refresh && squad.Driver.IsInVehicle())
                {
                    this.DriveTo(squad.Driver, squad.Vehicle, target, stopDistance, mission.Event.DriveSpeed, mission.Event.DrivingStyle, 0f, true);
                }
            }
            if (refresh)
            {
                mission.GroupSize = gameTime;
            }
            if (!allArrived)
            {
                return;
            }
            foreach (Ped ped in mission.EnumeratePeds())
            {
                this.ManagePedBehaviour(ped, mission.Event.ExitVehicle, false, false);
            }
            foreach (Vehicle vehicle in mission.EnumerateVehicles())
            {
                if (vehicle != null && vehicle.Exists())
                {
                    vehicle.IsSirenActive = false;
                    PedQuery.ReleaseVehicle(vehicle, null, null, false);
                }
            }
            mission.CombatTask = Slot.Step8Alt;
        }

        /// <summary>
        /// Uses the same arrival loop as HandleVehicleArrival. Once every live squad is within its
        /// stop distance, it hands the group to StartGroupInteraction instead of releasing it, then
        /// sets Step8Alt.
        /// </summary>
        private void HandleMountedGroup(ConquestMission mission, int gameTime)
        {
            Vector3 target = mission.RallyPoint;
            if (TryFindRoadNode(mission.RallyPoint, out Vector3 roadNode))
            {
                target = roadNode;
            }
            bool refresh = gameTime - mission.GroupSize >= 2000;
            bool allArrived = true;
            foreach (ConquestSquad squad in mission.Squads)
            {
                if (squad.Vehicle == null || !squad.Vehicle.Exists() || squad.Vehicle.IsDead || squad.Driver == null || !squad.Driver.Exists() || squad.Driver.IsDead)
                {
                    continue;
                }
                float stopDistance = this.GetMemberStopDistance(mission, squad.Index);
                if (this.IsVehicleNearTarget(squad.Vehicle, target, stopDistance, false, null))
                {
                    RemoveBlip(mission, ref squad.Blip);
                    continue;
                }
                allArrived = false;
                if (refresh && squad.Driver.IsInVehicle())
                {
                    this.DriveTo(squad.Driver, squad.Vehicle, target, stopDistance, mission.Event.DriveSpeed, mission.Event.DrivingStyle, 0f, true);
                }
            }
            if (refresh)
            {
                mission.GroupSize = gameTime;
            }
            if (!allArrived)
            {
                return;
            }
            // StartGroupInteraction may itself set CombatTask (for example to Step5Alt or Step6),
            // but the assignment below overwrites whatever it set.
            this.StartGroupInteraction(mission);
            mission.CombatTask = Slot.Step8Alt;
        }

        /// <summary>
        /// Decides how the mission's living hostile peds are used after arrival. If an active
        /// interaction is found near the player, the peds join it. Otherwise, if the squad mood is
        /// Secondary, they get state machines and a conquest attempt. Otherwise they are handed to
        /// pursuers, and their behaviour is reset if that setup fails.
        /// </summary>
        private void StartGroupInteraction(ConquestMission mission)
        {
            UntrackedPedFilter untracked = new UntrackedPedFilter();
            Interaction interaction = mission.PendingInteraction;
            // For spawned missions with a profile, a missing or inactive pending interaction is
            // replaced by a search around the living player. The search result, possibly null, and
            // its side flag are stored on the mission.
            if (mission.IsSpawned && (interaction == null || !PedQuery.ActiveInteractions.Contains(interaction)) && mission.Profile != null)
            {
                Ped player = Game.Player.Character;
                if (player != null && player.Exists() && !player.IsDead)
                {
                    float radius = GetDetectRadius(mission);
                    interaction = this.FindNearestInteraction(mission.Profile.GangId, player.Position, radius, out bool isSideB);
                    mission.PendingInteraction = interaction;
                    mission.IsPaused = isSideB;
                }
            }
            // Candidates are deduplicated by handle, so a ped reached through several squads is
            // handled once.
            List<Ped> candidates = PedExtensions.DistinctByHandle(mission.EnumeratePeds().Where(PredicateCache2.Instance.IsLivingHostilePed)).ToList();
            // Only spawned missions ask the ally collector for handles; when the collector is
            // absent or the mission is not spawned, the set is empty. Candidates are then filtered
            // through untracked.IsNotTracked against this set.
            untracked.Handles = mission.IsSpawned
                ? this.allyPedCollector?.Invoke(candidates, interaction) ?? new HashSet<int>()
                : new HashSet<int>();
            List<Ped> recruits = candidates.Where(untracked.IsNotTracked).ToList();
            if (interaction != null && PedQuery.ActiveInteractions.Contains(interaction))
            {
                // IsPaused holds the side flag from the search: when it is true the peds join
                // GangA, otherwise GangB. The same flag is passed as the last recruit argument.
                GangId side = mission.IsPaused ? interaction.GangA : interaction.GangB;
                this.RecruitPedsIntoInteraction(interaction, recruits, side, true, mission.IsPaused);
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.BSO(), side));
                return;
            }
            if (mission.SquadMood == Mood.Secondary && recruits.Count > 0)
            {
                // AssignPedStateMachines sets Step5Alt only when it creates at least one machine.
                // If none are created, TryStartConquest returns false immediately.
                this.AssignPedStateMachines(mission, recruits);
                this.TryStartConquest(mission, recruits);
                return;
            }
            // Because of short-circuiting, SetupPursuers is only called when there is at least one
            // recruit, and behaviour is reset only when it reports failure.
            if (recruits.Count > 0 && !this.SetupPursuers(mission, untracked.Handles))
            {
                foreach (Ped ped in recruits)
                {
                    this.ManagePedBehaviour(ped, false, false, false);
                }
                InteractV.Helpers.DebugUtils.Log(this.config, StringTable.BSo());
            }
        }

        /// <summary>
        /// Replaces the mission's machines with one guard-position machine per live, non-player
        /// ped. If none qualify, every ped passed in has its behaviour reset, including the ones
        /// skipped here, and CombatTask is left unchanged. Otherwise the mission moves to Step5Alt.
        /// </summary>
        private void AssignPedStateMachines(ConquestMission mission, List<Ped> peds)
        {
            mission.Machines.Clear();
            foreach (Ped ped in peds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                {
                    continue;
                }
                PedStateMachine machine = new PedStateMachine(ped, null, StringTable.Bpj());
                machine.SetState(new GuardPositionState(ped));
                mission.Machines.Add(machine);
            }
            if (mission.Machines.Count == 0)
            {
                foreach (Ped ped in peds)
                {
                    this.ManagePedBehaviour(ped, false, false, false);
                }
                InteractV.Helpers.DebugUtils.Log(this.config, StringTable.BSP());
                return;
            }
            mission.CombatTask = Slot.Step5Alt;
            InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.BSp(), mission.Machines.Count));
        }

        /// <summary>
        /// Runs the guard phase. It ticks every machine, ends the mission with Step8Alt when no
        /// qualifying member is left, and tries every 2000 ms to start a conquest, logging the
        /// nearest enemy when that attempt fails. When no member is fighting, it checks whether the
        /// group has lost the player and re-targets pursuers if so.
        /// </summary>
        private void UpdateApproach(ConquestMission mission, int gameTime)
        {
            PedPointDistance distance = new PedPointDistance();
            foreach (PedStateMachine machine in mission.Machines)
            {
                machine.Update(InteractV.Helpers.DebugUtils.IsActive);
            }
            List<Ped> members = PedExtensions.DistinctByHandle(mission.Machines.Select(PredicateCache2.Instance.GetMachinePed).Where(PredicateCache2.Instance.IsAliveUnstated)).ToList();
            if (members.Count == 0)
            {
                mission.CombatTask = Slot.Step8Alt;
                return;
            }
            // Priority holds the next attempt time; an attempt at 20000 schedules the next for
            // 22000. A successful start returns immediately, since the machines have just been
            // replaced.
            if (gameTime >= mission.Priority)
            {
                mission.Priority = gameTime + 2000;
                if (this.TryStartConquest(mission, members))
                {
                    return;
                }
                this.AnnounceNearestEnemy(mission);
            }
            // While any member is in combat, the distance and loss checks are skipped entirely.
            if (members.Any(PredicateCache2.Instance.IsInCombat))
            {
                return;
            }
            Ped player = Game.Player.Character;
            // The distance origin is the player's position when the player exists, otherwise the
            // current rally point.
            distance.Point = (player != null && player.Exists()) ? player.Position : mission.RallyPoint;
            bool playerGone = player == null || !player.Exists() || player.IsDead;
            // members is known to be non-empty here, so Max always has a value. A member 50 m from
            // the player exceeds the 45 m limit and triggers the re-target.
            float farthest = members.Max(distance.DistanceToPoint);
            if (playerGone || farthest > 45f)
            {
                mission.RallyPoint = distance.Point;
                InteractV.Helpers.DebugUtils.Log(this.config, StringTable.BSQ() + (playerGone ? StringTable.BSR() : string.Format(StringTable.BSq(), farthest)) + StringTable.BSr());
                // If SetupPursuers succeeds, the mission stays in its current phase; otherwise the
                // members are released and the mission ends with Step8Alt.
                if (!this.SetupPursuers(mission, null))
                {
                    foreach (Ped ped in members)
                    {
                        this.ManagePedBehaviour(ped, false, false, false);
                    }
                    mission.CombatTask = Slot.Step8Alt;
                }
            }
        }

        /// <summary>
        /// Finds the gang to fight near a position. The nearest active interaction within the
        /// detect radius takes precedence: GangA is returned when the side flag is false, GangB
        /// when it is true. Otherwise the gang of the nearest rival ped is used. Returns None when
        /// the mission has no profile gang or nothing qualifies.
        /// </summary>
        private GangId ResolveGangAtPosition(ConquestMission mission, Vector3 position)
        {
            GangId ownGang = mission.Profile?.GangId ?? GangId.None;
            if (ownGang == GangId.None)
            {
                return GangId.None;
            }
            Interaction interaction = this.FindNearestInteraction(ownGang, position, GetDetectRadius(mission), out bool isSideB);
            if (interaction != null && PedQuery.ActiveInteractions.Contains(interaction))
            {
                return !isSideB ? interaction.GangA : interaction.GangB;
            }
            // The rival search radius never drops below 20: a configured 15 becomes 20, while 35
            // stays 35.
            Ped rival = this.FindNearestRival(ownGang, position, Math.Max(20f, this.config.PhoneConquestProposalEnemyRadius));
            return rival != null ? PedQuery.GetPedGang(this.config, rival) : GangId.None;
        }

        /// <summary>
        /// Scans peds near the position for the closest living, non-player human who is not
        /// excluded and whose handle is not reserved. That ped's gang must be set, non-civil,
        /// different from and not allied with the given gang, and either have positive rivalry with
        /// it or be declared hostile. With equal distances the first ped found is kept, because the
        /// comparison is strict.
        /// </summary>
        private Ped FindNearestRival(GangId gang, Vector3 position, float radius)
        {
            Ped nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (Ped ped in PedQuery.GetPedsNear(position, radius))
            {
                if (ped == null || !ped.Exists() || ped.IsDead || !ped.IsAlive || ped.IsPlayer || !Function.Call<bool>(Hash.IS_PED_HUMAN, ped.Handle) || PedQuery.IsExcluded(ped) || PedQuery.IsHandleReserved(ped.Handle))
                {
                    continue;
                }
                GangId pedGang = PedQuery.GetPedGang(this.config, ped);
                if (pedGang == GangId.None || pedGang == GangId.Civil || pedGang == gang || this.territory.AreAllied(gang, pedGang))
                {
                    continue;
                }
                if (this.territory.GetRivalry(gang, pedGang) <= 0 && !this.territory.IsDeclaredHostile(gang, pedGang))
                {
                    continue;
                }
                float distance = ped.Position.DistanceTo(position);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = ped;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Logs the nearest non-player human of another non-civil gang around the player, or around
        /// the rally point when there is no player. Unlike FindNearestRival, this search ignores
        /// alliance, rivalry and reserved handles, and it changes no game state beyond the two
        /// de-duplication fields.
        /// </summary>
        private void AnnounceNearestEnemy(ConquestMission mission)
        {
            GangId ownGang = mission.Profile?.GangId ?? GangId.None;
            if (ownGang == GangId.None)
            {
                return;
            }
            Ped player = Game.Player.Character;
            Vector3 origin = (player != null && player.Exists()) ? player.Position : mission.RallyPoint;
            Ped nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (Ped ped in PedQuery.GetPedsNear(origin, Math.Max(20f, this.config.PhoneConquestProposalEnemyRadius)))
            {
                if (ped == null || !ped.Exists() || ped.IsDead || !ped.IsAlive || ped.IsPlayer || !Function.Call<bool>(Hash.IS_PED_HUMAN, ped.Handle) || PedQuery.IsExcluded(ped))
                {
                    continue;
                }
                GangId pedGang = PedQuery.GetPedGang(this.config, ped);
                if (pedGang == GangId.None || pedGang == GangId.Civil || pedGang == ownGang)
                {
                    continue;
                }
                float distance = ped.Position.DistanceTo(origin);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = ped;
                }
            }
            string label = (nearest == null) ? StringTable.BSS() : string.Format(StringTable.iS(), PedQuery.GetPedGang(this.config, nearest));
            // The same label is logged at most once per 30 seconds: a log at 40000 suppresses
            // repeats until 70000, while a different label logs at once.
            if (string.Equals(label, mission.Label, StringComparison.Ordinal) && Game.GameTime < mission.Attempts)
            {
                return;
            }
            if (nearest == null)
            {
                InteractV.Helpers.DebugUtils.Log(this.config, StringTable.BSs());
            }
            else
            {
                GangId enemyGang = PedQuery.GetPedGang(this.config, nearest);
                int rivalry = this.territory.GetRivalry(ownGang, enemyGang);
                bool declaredHostile = this.territory.IsDeclaredHostile(ownGang, enemyGang);
                // Alliance is checked first, so an allied gang is labelled allied even when
                // rivalry is positive; otherwise positive rivalry or a declared hostility selects
                // the hostile label.
                string relation = this.territory.AreAllied(ownGang, enemyGang) ? StringTable.BSU() : ((rivalry > 0 || declaredHostile) ? StringTable.BSt() : StringTable.BST());
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.BSu(), enemyGang, nearestDistance) + string.Format(StringTable.BSV(), rivalry, declaredHostile, relation));
            }
            mission.Label = label;
            // Attempts is used here as the game-time deadline for repeating the same label.
            mission.Attempts = Game.GameTime + 30000;
        }

        /// <summary>
        /// Turns guarding members into a chase. It requires Step5Alt, a profile gang and at least
        /// one member, then resolves an enemy gang at the player's or rally position and runs
        /// ResolveCombat. It succeeds only if the active-blip entry for the mission then exists
        /// with occupants. On success it records both gangs, begins a temporary hostility that
        /// ReleaseTemporaryHostility ends, replaces every machine with a chase task, and moves to
        /// Step6.
        /// </summary>
        private bool TryStartConquest(ConquestMission mission, List<Ped> members)
        {
            if (mission.CombatTask != Slot.Step5Alt)
            {
                return false;
            }
            GangId ownGang = mission.Profile?.GangId ?? GangId.None;
            if (ownGang == GangId.None || members.Count == 0)
            {
                return false;
            }
            Ped player = Game.Player.Character;
            Vector3 position = (player != null && player.Exists()) ? player.Position : mission.RallyPoint;
            GangId enemyGang = this.ResolveGangAtPosition(mission, position);
            if (enemyGang == GangId.None)
            {
                return false;
            }
            this.ResolveCombat(mission, ownGang, enemyGang, position, StringTable.BSv());
            // The entry is read right after ResolveCombat. A missing or empty entry is removed, so
            // no stale target survives a failed attempt.
            CarjackTarget target = this.activeBlip.GetEntry(mission);
            if (target == null || target.Occupants.Count == 0)
            {
                this.activeBlip.RemoveEntry(mission);
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.BSW(), enemyGang));
                return false;
            }
            mission.OwnerGang = ownGang;
            mission.EnemyGang = enemyGang;
            this.territory.BeginTemporaryHostility(ownGang, enemyGang, StringTable.BSv());
            // One finder instance is shared by every chase task and kept on the mission, so
            // CompleteConquest resolves occupants through the same finder.
            NearestPedFinder finder = new NearestPedFinder(target.Occupants);
            mission.TargetFinder = finder;
            float radius = Math.Max(20f, this.config.PhoneConquestProposalEnemyRadius);
            mission.Machines.Clear();
            foreach (Ped ped in members)
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                {
                    continue;
                }
                PedStateMachine machine = new PedStateMachine(ped, null, StringTable.Bpj());
                machine.SetState(new ChaseAndEngageTask(ped, target.Occupants, radius, finder));
                mission.Machines.Add(machine);
            }
            // The rally point is moved to where the enemy was resolved, which EndConquest later
            // passes on with the convoy.
            mission.RallyPoint = position;
            mission.CombatTask = Slot.Step6;
            InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.BSw(), mission.InstanceId, enemyGang) + string.Format(StringTable.BSX(), target.Occupants.Count, target.Priority) + string.Format(StringTable.BSx(), mission.Machines.Count));
            return true;
        }

        /// <summary>
        /// Ticks the chase machines and decides when the conquest ends. A missing target entry ends
        /// it at once. Having no living, unflagged members ends the mission with Step8Alt and skips
        /// EndConquest. Otherwise the conquest ends only when OccupantHandles.Count is below
        /// Priority and every occupant is out of range.
        /// </summary>
        private void CompleteConquest(ConquestMission mission)
        {
            PedOutOfRangeFilter outOfRange = new PedOutOfRangeFilter();
            outOfRange.Zone = mission;
            foreach (PedStateMachine machine in mission.Machines)
            {
                machine.Update(InteractV.Helpers.DebugUtils.IsActive);
            }
            CarjackTarget target = this.activeBlip.GetEntry(mission);
            if (target == null)
            {
                this.EndConquest(mission, StringTable.BSY());
                return;
            }
            List<Ped> members = PedExtensions.DistinctByHandle(mission.Machines.Select(PredicateCache2.Instance.GetMachinePedAlt).Where(PredicateCache2.Instance.IsAliveNotFlagged)).ToList();
            if (members.Count == 0)
            {
                mission.CombatTask = Slot.Step8Alt;
                return;
            }
            // With Priority 3, three or more occupant handles return here and keep the conquest
            // running; two handles go on to the range check.
            if (target.OccupantHandles.Count >= target.Priority)
            {
                return;
            }
            outOfRange.Resolver = mission.TargetFinder;
            // The filter needs both the mission zone and the shared finder set before use; one
            // occupant still in range keeps the conquest going.
            if (!target.Occupants.All(outOfRange.IsOutOfRange))
            {
                return;
            }
            // The counts are read before the entry is removed, so the log reports the values the
            // decision was based on.
            int captured = target.OccupantHandles.Count;
            int required = target.Priority;
            this.activeBlip.RemoveEntry(mission);
            InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.BSy(), mission.InstanceId) + string.Format(StringTable.BSZ(), captured, required));
            this.EndConquest(mission, StringTable.BSz());
        }

        /// <summary>
        /// Releases the conquest's members. Wandering member peds are collected, every machine
        /// state is cleared, and the registry states owned by the mission are dropped. Their seats
        /// and handles are then released, they are held as battle getaway actors, and they are
        /// registered as a convoy for the owner and enemy gangs at the rally point. Temporary
        /// hostility is not ended here.
        /// </summary>
        private void EndConquest(ConquestMission mission, string reason)
        {
            // Members must be gathered before the machines are cleared, because they are read
            // through the machines.
            List<Ped> members = PedExtensions.DistinctByHandle(mission.Machines.Select(PredicateCache2.Instance.GetMachinePedB).Where(PredicateCache2.Instance.IsWanderingPed)).ToList();
            foreach (PedStateMachine machine in mission.Machines)
            {
                machine?.SetState(null);
            }
            mission.Machines.Clear();
            PedStateRegistry.ClearStatesForOwner(mission);
            // The handle list is built once and reused for the release, the getaway hold, the
            // convoy and the logged count.
            List<int> handles = members.Select(PredicateCache2.Instance.GetPedHandleO).ToList();
            foreach (Ped ped in members)
            {
                PedQuery.ReleasePedSeat(ped, null, VehicleSeat.None);
            }
            PedQuery.ReleaseHandles(handles);
            InteractV.Helpers.CombatRelationshipUtils.HoldBattleGetawayActors(handles);
            this.RegisterConvoy(mission.OwnerGang, mission.EnemyGang, mission.RallyPoint, handles, Array.Empty<int>());
            InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.BsA(), mission.InstanceId, reason) + string.Format(StringTable.Bsa(), handles.Count));
            mission.CombatTask = Slot.Step8Alt;
        }

        /// <summary>
        /// Ends the temporary hostility begun by TryStartConquest and resets both gang fields and
        /// the shared finder. A second call returns early, because EnemyGang is then None.
        /// </summary>
        private void ReleaseTemporaryHostility(ConquestMission mission)
        {
            if (mission.EnemyGang == GangId.None)
            {
                return;
            }
            this.territory.EndTemporaryHostility(mission.OwnerGang, mission.EnemyGang, StringTable.BSv());
            InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.BsB(), mission.InstanceId) + string.Format(StringTable.Bsb(), mission.OwnerGang, mission.EnemyGang));
            mission.OwnerGang = GangId.None;
            mission.EnemyGang = GangId.None;
            mission.TargetFinder = null;
        }

        /// <summary>
        /// Builds a single-instance interaction definition between the mission leader and driver
        /// and creates it through the factory. It then marks the virtual ally side, joins the
        /// mission members on the leader's side and resets squad arrival. A live squad driver sends
        /// the mission to Step3Alt with this interaction as current; otherwise true is returned
        /// with CombatTask unchanged.
        /// </summary>
        private bool TryCreateInteraction(ConquestMission mission, string scenarioFile)
        {
            // The leader must be alive, but the driver only has to exist; a dead driver is allowed
            // through, and its dead flag is logged below.
            if (mission == null || string.IsNullOrWhiteSpace(scenarioFile) || mission.Leader == null || !mission.Leader.Exists() || mission.Leader.IsDead || mission.Driver == null || !mission.Driver.Exists())
            {
                return false;
            }
            // Max 1 with Cooldown 0 gives one instance and no wait, and 999 is used as the
            // early-cancel distance. AllowDeadLeaderB is set by either of two event-string matches
            // or when active combat is allowed.
            InteractionDefinition definition = new InteractionDefinition
            {
                Name = mission.Event.Name + StringTable.Op(),
                ScenarioFile = scenarioFile,
                Max = 1,
                Cooldown = 0,
                EarlyCancelDistance = 999f,
                AllowDeadLeaderB = string.Equals(mission.Event.TriggerMode, StringTable.BrW(), StringComparison.OrdinalIgnoreCase) || mission.Event.AllowActiveCombat || string.Equals(mission.Event.Name, StringTable.BsC(), StringComparison.OrdinalIgnoreCase),
                AllowActiveCombat = mission.Event.AllowActiveCombat,
                CountsTowardCap = mission.Event.CountsTowardCap,
                CancelConditions = mission.Event.CancelConditions ?? new List<ConditionDef>()
            };
            GangId leaderGang = PedQuery.GetPedGang(this.config, mission.Leader);
            // When the driver is the player, the player's gang stands in for the driver's ped
            // gang.
            GangId otherGang = mission.Driver.IsPlayer
                ? PedQuery.GetPlayerGang(this.config)
                : PedQuery.GetPedGang(this.config, mission.Driver);
            // For one named event, the crowd tracker can take over the arrival; when it does, no
            // interaction is created and false is returned.
            if (this.crowdTracker != null
                && string.Equals(mission.Event.Name, StringTable.LA(), StringComparison.OrdinalIgnoreCase)
                && this.crowdTracker.HandleArrival(mission.Leader, mission.Driver.Position, otherGang.Ref))
            {
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.Bsc(), mission.Event.Name, mission.Leader.Handle));
                return false;
            }

            // Both peds have their tasks cleared and permanent-event blocking turned off before
            // the factory call; a player driver is left untouched.
            mission.Leader.Task.ClearAll();
            mission.Leader.BlockPermanentEvents = false;
            Function.Call(unchecked((Hash)0x9F8AA94D6D97DBF4), mission.Leader.Handle, false);
            if (!mission.Driver.IsPlayer)
            {
                mission.Driver.Task.ClearAll();
                mission.Driver.BlockPermanentEvents = false;
                Function.Call(unchecked((Hash)0x9F8AA94D6D97DBF4), mission.Driver.Handle, false);
            }
            InteractV.Helpers.DebugUtils.Log(
                this.config,
                string.Format(
                    StringTable.BsD(),
                    mission.Event.Name,
                    scenarioFile,
                    mission.Leader.Handle,
                    mission.Driver.Handle,
                    mission.Driver.IsDead));

            // A null result from the factory returns false without setting IsRunning or touching
            // the squads.
            Interaction interaction = this.interactionFactory(mission.Leader, mission.Driver, leaderGang, otherGang, definition);
            if (interaction == null)
            {
                return false;
            }
            mission.IsRunning = true;
            // Only while holding, the virtual-ally flag goes to whichever side's gang equals
            // TargetGang, with side A checked first, so at most one side is marked.
            if (mission.IsHolding)
            {
                if (leaderGang == mission.TargetGang)
                {
                    interaction.PlayerVirtualAllyA = true;
                }
                else if (otherGang == mission.TargetGang)
                {
                    interaction.PlayerVirtualAllyB = true;
                }
            }
            if (mission.GroupVehicle != null && mission.GroupVehicle.Exists() && !mission.GroupVehicle.IsDead)
            {
                interaction.LeaderAOriginalVehicle = mission.GroupVehicle;
                interaction.LeaderAOriginalSeat = VehicleSeat.Driver;
            }
            this.RecruitPedsIntoInteraction(interaction, mission.Members, leaderGang, true, true);
            bool hasDriver = false;
            // Every squad's arrival flag is reset so DriveGroupToTarget re-evaluates all squads
            // against this new interaction.
            foreach (ConquestSquad squad in mission.Squads)
            {
                squad.IsArrived = false;
                if (squad.Driver != null && squad.Driver.Exists() && !squad.Driver.IsDead)
                {
                    hasDriver = true;
                }
            }
            if (hasDriver)
            {
                mission.CurrentInteraction = interaction;
                mission.CombatTask = Slot.Step3Alt;
            }
            return true;
        }
    }
}
