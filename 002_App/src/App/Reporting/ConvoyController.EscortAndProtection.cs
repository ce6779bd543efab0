/*
 * Runs the hijack side of the convoy controller. It keeps a driver's road task current, staggers
 * crowd speech, holds short PedQuery reservations on protected peds, steps a target driver through
 * a staged approach, and plays a timed weapon-handover animation. The escort fields (SeatTarget,
 * DriveSettings, ExitTarget, SeatIndex, ExitIndex) record when the drive task was last issued and
 * when the vehicle last moved. The staged sequence goes BeginTargetSequence, then repeated
 * AdvanceSequence polls, then EndSequence, and keeps its progress in BoardIndex, Seats,
 * OccupiedSeats, CurrentState and IsBoarded. The weapon drop is stored in CaseState by
 * OfferWeaponDrop and finished by polling UpdatePendingWeaponDrop until the animation completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Interactions2;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class ConvoyController
    {
        /// <summary>
        /// Re-issues the drive task only when the road target moved, the speed/style profile
        /// changed, or the vehicle stalled. Stalled means more than arrivalRadius + 2 m from the
        /// target, no 2 m of movement for 4000 ms, and no re-issue for 4000 ms. Example:
        /// arrivalRadius 10, vehicle 15 m away, last moved at t=1000, last issued at t=2000; at
        /// t=6000 both gaps reach 4000 and the task is sent again.
        /// </summary>
        private void UpdateVehicleEscort(Ped driver, Vehicle vehicle, Vector3 destination, float arrivalRadius)
        {
            if (driver == null || !driver.Exists() || vehicle == null || !vehicle.Exists())
            {
                return;
            }

            // The destination is snapped to a road once, so the change check and the issued task
            // use the same point.
            Vector3 roadTarget = RoadPositioning.SnapToRoad(destination, false);
            int now = Game.GameTime;
            // ExitTarget is the last position where the vehicle counted as moving, and SeatIndex
            // is that time; only a shift of 2 m or more restarts the stall clock.
            if (!ExitTarget.HasValue || ExitTarget.Value.DistanceTo(vehicle.Position) >= 2f)
            {
                ExitTarget = vehicle.Position;
                SeatIndex = now;
            }

            var profile = GetDrivingStyle(convoyRole);
            // The 5 m threshold keeps small shifts of the destination from re-issuing the task
            // every tick.
            bool targetMoved = !SeatTarget.HasValue || SeatTarget.Value.DistanceTo(roadTarget) >= 5f;
            bool profileChanged = !DriveSettings.HasValue || DriveSettings.Value.Item1 != profile.Item1 || DriveSettings.Value.Item2 != profile.Item2;
            bool stalled = vehicle.Position.DistanceTo(roadTarget) > arrivalRadius + 2f
                && now - SeatIndex >= 4000
                && now - ExitIndex >= 4000;

            if (!targetMoved && !profileChanged && !stalled)
            {
                return;
            }

            DebugUtils.Log(config, string.Format("正在转换劫持驾驶员状态：{0}，速度：{1}，目标：{2}", convoyRole, profile.Item1, roadTarget)
                + string.Format("，车型路线：{0}，停滞补偿：{1}", profileChanged, stalled));
            // After issuing, every tracking field is reset to this moment, so the next call
            // compares against this issue and the stall clock starts again.
            RoadPositioning.SeatPedAtRoadNode(driver, vehicle, roadTarget, arrivalRadius, profile.Item1, (int)profile.Item2, true);
            ShowSellerMenu(roadTarget);
            SeatTarget = roadTarget;
            DriveSettings = (profile.Item1, profile.Item2);
            ExitIndex = now;
            ExitTarget = vehicle.Position;
            SeatIndex = now;
        }

        /// <summary>
        /// Null SeatTarget and DriveSettings force the next UpdateVehicleEscort to issue a task.
        /// SeatIndex starts at now, so a stall is judged only from this point, and ExitIndex 0
        /// leaves no re-issue cooldown pending.
        /// </summary>
        private void ResetTracking()
        {
            SeatTarget = null;
            ExitTarget = null;
            SeatIndex = Game.GameTime;
            ExitIndex = 0;
            DriveSettings = null;
        }

        /// <summary>
        /// A set RallyLeader is the only candidate: if it is dead, the player or in a vehicle, the
        /// result is null with no fallback. When it is usable, Rally is moved to its position,
        /// which FindNearestRecruit and FindNearbyRecruits use as their search centre.
        /// </summary>
        private Ped GetTargetPed(Vehicle vehicle)
        {
            if (RallyLeader != null)
            {
                if (RallyLeader.Exists() && !RallyLeader.IsDead && !RallyLeader.IsPlayer && !RallyLeader.IsInVehicle())
                {
                    Rally = RallyLeader.Position;
                    return RallyLeader;
                }

                return null;
            }

            return FindNearestRecruit(vehicle);
        }

        /// <summary>
        /// Shuffles the eligible on-foot peds with a Fisher–Yates pass, then gives each one a line
        /// and a start delay of index × 900 ms. For three speakers the delays are 0, 900 and 1800
        /// ms.
        /// </summary>
        private void ScheduleSpeech(IReadOnlyList<Ped> peds)
        {
            List<Ped> speakers = peds.Where(ped => ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer && !ped.IsInVehicle()).ToList();
            for (int i = speakers.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                Ped swap = speakers[i];
                speakers[i] = speakers[j];
                speakers[j] = swap;
            }

            // Lines are drawn without replacement and the pool is refilled only when empty, so no
            // line repeats until every key has been used once.
            List<string> lines = messageKeysExtended.ToList();
            int delay = 0;
            for (int index = 0; index < speakers.Count; index++)
            {
                if (lines.Count == 0)
                {
                    lines.AddRange(messageKeysExtended);
                }

                int pick = random.Next(lines.Count);
                string line = lines[pick];
                lines.RemoveAt(pick);
                delay = index * 900;
                // The ped's old queue is cleared first, so speech scheduled earlier does not stack
                // ahead of the new line.
                GetOrCreateStateMachine(speakers[index]).ClearSpeechQueue();
                GetOrCreateStateMachine(speakers[index]).AddSpeech(delay, line);
                DebugUtils.Log(config, string.Format("为被劫持驾驶 NPC 计划搭话：{0}，搭话：{1}，延迟：{2}ms", speakers[index].Handle, line, delay));
            }

            IsRallying = true;
            // RallyTicks marks when the last speaker starts, which is now + 0 when there are no
            // speakers. RallyCount keeps the largest value seen, so it never moves backwards.
            RallyTicks = Game.GameTime + delay;
            RallyCount = Math.Max(RallyCount, RallyTicks);
        }

        /// <summary>
        /// A live ped counts as speaking if its state machine still has queued speech or the game
        /// reports speech playing. Peds without a state machine are still checked through the
        /// native call.
        /// </summary>
        private bool AnyPedSpeaking(IReadOnlyList<Ped> peds)
        {
            foreach (Ped ped in peds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead)
                {
                    continue;
                }

                if (stateMachines.TryGetValue(ped.Handle, out var machine) && machine.HasPendingSpeech)
                {
                    return true;
                }

                if (Function.Call<bool>(Hash.IS_ANY_SPEECH_PLAYING, ped.Handle))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Speech queues are cleared only while a rally is active, but the rally flag and deadline
        /// are always reset.
        /// </summary>
        private void StopSpeech()
        {
            if (IsRallying)
            {
                foreach (Ped ped in ambushCrew)
                {
                    if (ped != null && stateMachines.TryGetValue(ped.Handle, out PedStateMachine machine))
                    {
                        machine.ClearSpeechQueue();
                    }
                }
            }

            IsRallying = false;
            RallyTicks = 0;
        }

        /// <summary>
        /// For each crew member still in a vehicle, the ped leaves combatPedHandles, gets a combat
        /// attribute set, and has its state machine state cleared before the leave-vehicle task.
        /// This stops a running state from giving it another task right away.
        /// </summary>
        private void EjectPedsFromVehicles()
        {
            foreach (Ped ped in ambushCrew)
            {
                if (ped != null && ped.Exists() && ped.IsInVehicle())
                {
                    combatPedHandles.Remove(ped.Handle);
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, 3, true);
                    if (stateMachines.TryGetValue(ped.Handle, out PedStateMachine machine))
                    {
                        machine.SetState(null);
                    }
                    ped.Task.LeaveVehicle(LeaveVehicleFlags.None);
                }
            }
        }

        /// <summary>
        /// Appends each convoy slot's driver and occupants to the caller's list, skipping dead peds
        /// and the player. knownHandles is seeded from the list's current contents, so a ped
        /// already present, or listed in two slots, is added only once.
        /// </summary>
        private void CollectConvoyOccupants(List<Ped> occupants)
        {
            if (occupants == null)
            {
                return;
            }

            var knownHandles = new HashSet<int>(occupants.Where(ped => ped != null).Select(ped => ped.Handle));
            foreach (ConvoySlotContext slotContext in convoySlots)
            {
                var slot = slotContext?.Slot;
                if (slot == null)
                {
                    continue;
                }

                var slotPeds = new List<Ped>();
                if (slot.Driver != null)
                {
                    slotPeds.Add(slot.Driver);
                }
                if (slot.Occupants != null)
                {
                    slotPeds.AddRange(slot.Occupants);
                }

                foreach (Ped ped in slotPeds)
                {
                    if (ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer && knownHandles.Add(ped.Handle))
                    {
                        occupants.Add(ped);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the handle to doneHandles and reserves it for 5000 ms. The reservation lapses
        /// unless RefreshProtection renews it within that window.
        /// </summary>
        private void ProtectPed(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
            {
                return;
            }

            doneHandles.Add(ped.Handle);
            PedQuery.Reserve(ped.Handle, 5000);
        }

        private void ProtectPeds(IEnumerable<Ped> peds)
        {
            if (peds == null)
            {
                return;
            }

            foreach (Ped ped in peds)
            {
                ProtectPed(ped);
            }
        }

        /// <summary>
        /// Renews every handle in doneHandles for another 5000 ms; meant to be called more often
        /// than that.
        /// </summary>
        private void RefreshProtection()
        {
            foreach (int handle in doneHandles)
            {
                PedQuery.Reserve(handle, 5000);
            }
        }

        /// <summary>
        /// Releases every reservation, then empties doneHandles so later refreshes do not renew
        /// released peds.
        /// </summary>
        private void ReleaseProtection()
        {
            foreach (int handle in doneHandles)
            {
                PedQuery.Release(handle);
            }
            doneHandles.Clear();
        }

        /// <summary>
        /// Candidates are searched within 40 m of Rally but ranked by distance from the vehicle, or
        /// from Rally when there is no vehicle. Peds already in nearbyPeds, in a vehicle, or in a
        /// gang other than RallyGang are skipped. The strict comparison keeps the first one found
        /// on a tie.
        /// </summary>
        private Ped FindNearestRecruit(Vehicle vehicle)
        {
            Ped nearest = null;
            Vector3 origin = vehicle != null && vehicle.Exists() ? vehicle.Position : Rally;
            float nearestDistance = float.MaxValue;
            foreach (Ped candidate in PedQuery.GetNearbyPeds(Rally, 40f))
            {
                if (candidate == null || !candidate.Exists() || candidate.IsDead || candidate.IsPlayer || candidate.IsInVehicle() || nearbyPeds.Contains(candidate))
                {
                    continue;
                }

                if (PedQuery.GetGang(config, candidate) != RallyGang)
                {
                    continue;
                }

                float distance = candidate.Position.DistanceTo(origin);
                if (distance >= nearestDistance)
                {
                    continue;
                }

                nearestDistance = distance;
                nearest = candidate;
            }

            return nearest;
        }

        /// <summary>
        /// Applies the same filters as FindNearestRecruit, also drops the excluded ped by handle,
        /// and returns every match in query order without sorting.
        /// </summary>
        private List<Ped> FindNearbyRecruits(Vehicle vehicle, Ped excluded)
        {
            var recruits = new List<Ped>();
            foreach (Ped candidate in PedQuery.GetNearbyPeds(Rally, 40f))
            {
                if (candidate == null || !candidate.Exists() || candidate.IsDead || candidate.IsPlayer || candidate.IsInVehicle() || nearbyPeds.Contains(candidate))
                {
                    continue;
                }

                if (excluded != null && candidate.Handle == excluded.Handle)
                {
                    continue;
                }

                if (PedQuery.GetGang(config, candidate) != RallyGang)
                {
                    continue;
                }

                recruits.Add(candidate);
            }

            return recruits;
        }

        /// <summary>
        /// Drops the ped's state machine and follower flag; nearbyPeds is left as it is.
        /// </summary>
        private void ForgetPed(Ped ped)
        {
            if (ped == null)
            {
                return;
            }

            stateMachines.Remove(ped.Handle);
            FollowerActive.Remove(ped.Handle);
        }

        /// <summary>
        /// In ApproachMode.Zero the text depends on whether the convoy driver is running an
        /// unfinished BoardAndCruiseState; in any other mode the mode title is used.
        /// </summary>
        private string GetStatusText(bool entangled)
        {
            if (PendingCommand == ApproachMode.Zero)
            {
                if (convoyDriver != null && convoyDriver.Exists())
                {
                    global::InteractEngine.GTA.Fsm.StateBase state = GetOrCreateStateMachine(convoyDriver).CurrentState;
                    if (state is BoardAndCruiseState && !state.IsDone)
                    {
                        return entangled ? "纠缠劫持并抢劫行动进行中" : "劫持并抢劫行动进行中";
                    }
                }

                return "准备抢劫";
            }

            return GetModeTitle(PendingCommand, entangled);
        }

        /// <summary>
        /// A missing config counts as enabled.
        /// </summary>
        private bool IsVendorEnabled()
        {
            return config == null || config.RobberyVendorActorEnabled;
        }

        /// <summary>
        /// BoardIndex 0 means no sequence is running, so no ped matches then.
        /// </summary>
        private bool IsActiveTarget(Ped ped)
        {
            return ped != null && BoardIndex != 0 && ped.Handle == BoardIndex;
        }

        /// <summary>
        /// The plan always has three stages: Low and LowAlt in random order, then High, e.g.
        /// [LowAlt, Low, High]. The counters are reset and the first stage starts at once;
        /// AdvanceSequence then moves through the rest.
        /// </summary>
        private void BeginTargetSequence(Ped driver, Ped gunman)
        {
            alertedPedHandles.Remove(driver.Handle);

            BoardIndex = driver.Handle;
            OccupiedSeats = 0;
            CurrentState = null;
            IsBoarded = false;

            List<AlertLevel> stages = new List<AlertLevel>
            {
                AlertLevel.Low,
                AlertLevel.LowAlt
            };
            if (random.Next(2) == 1)
            {
                stages.Reverse();
            }
            stages.Add(AlertLevel.High);
            Seats = stages.ToArray();

            FollowerActive[driver.Handle] = false;
            DebugUtils.Log(config,
                string.Format("准备劫持驾驶员接近，车手：{0}，计划：[ ", driver.Handle)
                + string.Join("，", Seats)
                + string.Format(" ]，持枪照射优先级：{0}", gunman.Handle));
            RunStage(driver, gunman, Seats[0]);
        }

        /// <summary>
        /// Polled while a sequence runs. The gunman is found again on each call as the ped nearest
        /// RecruitCenter, and losing the driver, the gunman or the driver's state machine ends the
        /// sequence with following. Once boarded, stage tracking stops and only MaxRetries reaching
        /// 0 ends it.
        /// </summary>
        private void AdvanceSequence(Ped player)
        {
            if (BoardIndex == 0)
            {
                return;
            }

            Ped driver = Entity.FromHandle(BoardIndex) as Ped;
            Ped gunman = FindNearestPedAt(RecruitCenter);
            if (driver == null || !driver.Exists() || driver.IsDead || gunman == null || !gunman.Exists() || gunman.IsDead)
            {
                DebugUtils.Log(config,
                    string.Format("驾驶员无法继续转换劫持状态，车手：{0}", BoardIndex)
                    + string.Format("，车手有效：{0}", driver != null && driver.Exists() && !driver.IsDead)
                    + string.Format("，枪手有效：{0}", gunman != null && gunman.Exists() && !gunman.IsDead));
                EndSequence(player, true);
                return;
            }

            if (!stateMachines.TryGetValue(driver.Handle, out PedStateMachine machine))
            {
                EndSequence(player, true);
                return;
            }

            if (IsBoarded)
            {
                if (MaxRetries == 0)
                {
                    EndSequence(player, true);
                }
                return;
            }

            if (CurrentState != null)
            {
                // If anything replaced the stage state on the driver's machine, the sequence ends
                // without following, because the driver is already doing something else.
                if (!ReferenceEquals(machine.CurrentState, CurrentState))
                {
                    DebugUtils.Log(config,
                        string.Format("劫持状态转换提前结束，车手：{0}", driver.Handle)
                        + (machine.CurrentState?.DisplayName ?? "状态关闭")
                        + "，进入下一步骤");
                    EndSequence(player, false);
                    return;
                }

                if (!CurrentState.IsDone)
                {
                    return;
                }
            }

            // With three stages OccupiedSeats goes 0→1→2, and the next increment to 3 ends the
            // sequence.
            OccupiedSeats++;
            if (OccupiedSeats >= Seats.Length)
            {
                EndSequence(player, true);
                return;
            }

            RunStage(driver, gunman, Seats[OccupiedSeats]);
        }

        /// <summary>
        /// Low builds a melee approach whose interaction kind comes from Category0 with a random
        /// mirror, falling back to Kind03 when none can be picked. LowAlt uses a bystander
        /// reaction. High starts the hostage hold, points CurrentState at PathDirector and sets
        /// IsBoarded, so AdvanceSequence stops checking stage completion.
        /// </summary>
        private void RunStage(Ped driver, Ped gunman, AlertLevel stage)
        {
            switch (stage)
            {
                case AlertLevel.Low:
                    bool mirrored = random.Next(2) == 1;
                    MeleeApproachState.InteractionKind kind;
                    if (!MeleeApproachState.TryPickKind(MeleeApproachState.ProfileKind.Category0, mirrored, random, out kind))
                    {
                        kind = MeleeApproachState.InteractionKind.Kind03;
                    }

                    CurrentState = new MeleeApproachState(driver, 0, gunman, config, kind);
                    GetOrCreateStateMachine(driver).SetState(CurrentState);
                    DebugUtils.Log(config,
                        string.Format("驾驶员半途设伏监视，车手：{0}", driver.Handle)
                        + string.Format("，停车朝向：{0}，枪手：{1}", kind, gunman.Handle));
                    break;

                case AlertLevel.LowAlt:
                    CurrentState = new BystanderReaction(driver, 0, gunman, config, false);
                    GetOrCreateStateMachine(driver).SetState(CurrentState);
                    DebugUtils.Log(config,
                        string.Format("驾驶员停车接近劫来，车手：{0}，目标枪手：{1}", driver.Handle, gunman.Handle));
                    break;

                case AlertLevel.High:
                    BeginHostageHold(driver, gunman);
                    CurrentState = PathDirector;
                    IsBoarded = true;
                    DebugUtils.Log(config,
                        string.Format("驾驶员开车追体，车手：{0}", driver.Handle)
                        + "，只读座位，不跟踪目标");
                    break;
            }
        }

        /// <summary>
        /// All sequence fields are cleared before any early return, so the sequence is over
        /// whichever path is taken. Nothing more is done to the driver if it was boarded or no
        /// stage had started.
        /// </summary>
        private void EndSequence(Ped player, bool followPlayer)
        {
            global::InteractV.Runtime.StateBase previousState = CurrentState;
            int driverHandle = BoardIndex;
            bool wasBoarded = IsBoarded;

            BoardIndex = 0;
            Seats = null;
            OccupiedSeats = 0;
            CurrentState = null;
            IsBoarded = false;

            if (driverHandle == 0 || wasBoarded || previousState == null)
            {
                return;
            }

            Ped driver = Entity.FromHandle(driverHandle) as Ped;
            if (driver == null || !driver.Exists() || driver.IsDead || !stateMachines.TryGetValue(driverHandle, out PedStateMachine machine))
            {
                return;
            }

            // The driver's state is cleared only if it still holds this sequence's stage, so a
            // state set by other code is kept.
            if (ReferenceEquals(machine.CurrentState, previousState))
            {
                machine.SetState(null);
            }

            // Following resumes only for a driver on foot and not fighting, so combat or driving
            // is not interrupted.
            if (followPlayer && player != null && player.Exists() && !driver.IsInVehicle() && !driver.IsInCombat && !driver.IsInMeleeCombat)
            {
                StartFollowing(driver, player);
            }

            DebugUtils.Log(config,
                string.Format("劫持驾驶员阶段结束，车手：{0}，可能：{1}", driverHandle, followPlayer));
        }

        /// <summary>
        /// Returns the nearest live, on-foot, non-player ped within radius of the reference, or
        /// null for a missing reference or a radius of zero or less.
        /// </summary>
        private Ped FindClosestPedTo(Ped reference, float radius)
        {
            if (reference == null || !reference.Exists() || radius <= 0f)
            {
                return null;
            }

            return PedQuery.GetNearbyPeds(reference.Position, radius)
                .Where(candidate => candidate != null && candidate.Exists() && !candidate.IsDead && !candidate.IsPlayer && !candidate.IsInVehicle())
                .OrderBy(candidate => candidate.Position.DistanceTo(reference.Position))
                .FirstOrDefault();
        }

        /// <summary>
        /// Nothing is queued if the target's weapons are already protected; a ticker explains why
        /// instead. Otherwise the animation dictionary is requested and a pending record replaces
        /// any earlier one, and the animation runs later in UpdatePendingWeaponDrop.
        /// </summary>
        private void OfferWeaponDrop(Ped receiver, Ped target)
        {
            if (receiver == null || !receiver.Exists() || target == null || !target.Exists())
            {
                return;
            }

            if (PedWeaponUtils.IsWeaponProtected(target))
            {
                GTA.UI.Notification.PostTicker(LocalizationUtils.Pick("驾驶员已被清空火力", "¡El conductor está indefenso!", config?.Language), false, true);
                return;
            }

            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.TextSlot6561());
            CaseState = new PedRecord2
            {
                Passenger = receiver,
                IsArmed = true,
                Target = target,
                Label = StringTable.TextSlot6561(),
                Message = StringTable.TextSlot6562()
            };
        }

        /// <summary>
        /// Polled each tick. It waits for the dictionary, then starts the animation and stores the
        /// start time in Attempts. It finishes when playback passes 95% or duration + 3000 ms have
        /// passed: 7500 ms for an armed record, 5000 ms otherwise.
        /// </summary>
        private void UpdatePendingWeaponDrop()
        {
            if (!CaseState.HasValue)
            {
                return;
            }

            PedRecord2 record = CaseState.Value;
            if (record.Passenger == null || !record.Passenger.Exists())
            {
                if (!record.IsArmed)
                {
                    WeaponDropRegistry.ReleaseClaim(record.Passenger);
                }
                CaseState = null;
                return;
            }

            if (!record.IsReady)
            {
                if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, record.Label))
                {
                    return;
                }

                Function.Call(Hash.TASK_PLAY_ANIM, record.Passenger.Handle, record.Label, record.Message, 8f, -8f, -1, 0, 0f, false, false, false);
                record.IsReady = true;
                record.Attempts = Game.GameTime;
                // CaseState is a nullable value type, so record is a copy; the changes take effect
                // only once written back here.
                CaseState = record;
                return;
            }

            float progress = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, record.Passenger.Handle, record.Label, record.Message);
            int duration = record.IsArmed ? 4500 : 2000;
            if (progress < 0.95f && Game.GameTime - record.Attempts < duration + 3000)
            {
                return;
            }

            CompleteWeaponDrop(record);
            CaseState = null;
        }

        /// <summary>
        /// The animation is stopped first. An armed record moves the target's weapons to the
        /// passenger; otherwise the passenger gets record.Weapon with 60 rounds, the claim is
        /// completed, and nearby peds are alerted.
        /// </summary>
        private void CompleteWeaponDrop(PedRecord2 record)
        {
            Function.Call(Hash.STOP_ANIM_TASK, record.Passenger.Handle, record.Label, record.Message, -4f);
            if (record.IsArmed)
            {
                TransferAmmo(record.Passenger, record.Target);
                return;
            }

            PedWeaponUtils.GiveWeapon(record.Passenger, record.Weapon, 60);
            WeaponDropRegistry.CompleteClaim(record.Passenger);
            GTA.UI.Notification.PostTicker(LocalizationUtils.Pick("已索取武器并过透弹药", "Armas confiscadas: munición +60", config?.Language), false, true);
            AlertNearbyPeds(record.Passenger);
        }

        /// <summary>
        /// Adds a shocking event at the ped for 9000 ms and has at most 5 bystanders within 25 m
        /// react to it. Peds that block events, are persistent, are in vehicles or have ped type 28
        /// are skipped and do not count toward the 5.
        /// </summary>
        private void AlertNearbyPeds(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return;
            }

            int shockingEvent = PedQuery.AddShockingEvent(116, ped, 9000);
            Ped[] bystanders = PedQuery.GetNearbyPeds(ped.Position, 25f);
            if (bystanders == null)
            {
                return;
            }
            int alerted = 0;
            foreach (Ped bystander in bystanders)
            {
                if (alerted >= 5)
                {
                    break;
                }

                if (bystander == null || !bystander.Exists() || bystander.IsDead || bystander.IsPlayer || bystander.Handle == ped.Handle)
                {
                    continue;
                }

                if (bystander.BlockPermanentEvents || bystander.IsPersistent || bystander.IsInVehicle() || Function.Call<int>(Hash.GET_PED_TYPE, bystander.Handle) == 28)
                {
                    continue;
                }

                Function.Call(Hash.TASK_SHOCKING_EVENT_REACT, bystander.Handle, shockingEvent);
                alerted++;
            }
        }

        /// <summary>
        /// The target's weapons are marked protected before anything is taken, so a second call for
        /// the same target returns early and nothing is handed over twice.
        /// </summary>
        private void TransferAmmo(Ped receiver, Ped target)
        {
            if (target == null || !target.Exists() || PedWeaponUtils.IsWeaponProtected(target))
            {
                return;
            }

            PedWeaponUtils.ProtectWeapons(target);
            List<ValueTuple<WeaponHash, int>> taken = PedWeaponUtils.GiveAvailableWeapons(receiver, PedWeaponUtils.GetWeaponInventory(target));
            int totalAmmo = 0;
            // Adds up the ammo of every weapon given, for the log line only.
            foreach (ValueTuple<WeaponHash, int> entry in taken)
            {
                totalAmmo += entry.Item2;
            }
            DebugUtils.Log(config,
                string.Format("被劫持驾驶员掠夺枪手装备，车手：{0}，枪手：{1}", receiver.Handle, target.Handle)
                + string.Format("，枪支类型：{0}，总弹药量：{1}", taken.Count, totalAmmo));
            if (taken.Count == 0)
            {
                GTA.UI.Notification.PostTicker(LocalizationUtils.Pick("驾驶员已经劫走枪手，但未获得任何武器弹药", "El conductor le quitó el arma al tirador, pero no obtuvo ninguna arma ni munición.", config?.Language), false, true);
                return;
            }

            GTA.UI.Notification.PostTicker("枪手：" + BuildAmmoSummary(receiver, taken), false, true);
        }

        /// <summary>
        /// Only the first three entries are formatted. 0 entries gives "无", 1 gives the first
        /// entry, and 2 gives both joined. With more, the first two are shown plus a count of the
        /// rest: 5 entries show two and "等3种".
        /// </summary>
        private string BuildAmmoSummary(Ped receiver, List<ValueTuple<WeaponHash, int>> ammo)
        {
            var parts = new List<string>();
            int shown = Math.Min(3, ammo.Count);
            for (int i = 0; i < shown; i++)
            {
                parts.Add(string.Format("{0}发 {1}", ammo[i].Item2, GetWeaponName(receiver, ammo[i].Item1)));
            }

            string summary = ammo.Count == 0
                ? "无"
                : ammo.Count == 1
                    ? parts[0]
                    : ammo.Count == 2
                        ? (parts[0] + "和" + parts[1])
                        : string.Format("{0}、{1}等{2}种", parts[0], parts[1], ammo.Count - 2);
            return LocalizationUtils.Pick("已从枪手手中拿走" + summary + "，你只可拿好一种",
                "Te quitaste del tirador " + summary + ". Solo puedes llevarte uno.",
                config?.Language);
        }

        /// <summary>
        /// Fires on 60 of 100 rolls (0–59). The speaker is the live, on-foot member of nearbyPeds
        /// nearest the player; it is released from following and given an approach state with a
        /// random identity flag.
        /// </summary>
        public void TriggerPedEvent(string line)
        {
            var player = Game.Player?.Character;
            if (player == null || !player.Exists() || string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            if (random.Next(100) >= 60)
            {
                return;
            }

            Ped speaker = nearbyPeds
                .Where(candidate => candidate != null && candidate.Exists() && !candidate.IsDead && !candidate.IsInVehicle())
                .OrderBy(candidate => candidate.Position.DistanceTo(player.Position))
                .FirstOrDefault();
            if (speaker == null)
            {
                return;
            }

            ReleaseHeldFollower(speaker.Handle);
            FollowerActive[speaker.Handle] = false;
            bool explainIdentity = random.Next(2) == 0;
            GetOrCreateStateMachine(speaker).SetState(new ApproachPedState(speaker, player, line, explainIdentity));
            DebugUtils.Log(config,
                string.Format("额外增援搭话，搭话 NPC：{0}，语句：{1}", speaker.Handle, line)
                + "，解释身份：" + (explainIdentity ? "是" : "否"));
        }

        public void ResetEscapeStates()
        {
            Ped player = Game.Player?.Character;
            // Loops over a snapshot, so changes to nearbyPeds during the loop do not break
            // enumeration. Only peds in ApproachPedState are reset, and those alive and on foot go
            // back to following the player.
            foreach (Ped ped in nearbyPeds.ToList())
            {
                if (ped == null || !ped.Exists())
                {
                    continue;
                }

                PedStateMachine machine = GetOrCreateStateMachine(ped);
                if (!(machine.CurrentState is ApproachPedState))
                {
                    continue;
                }

                machine.SetState(null);
                if (!ped.IsDead && !ped.IsInVehicle() && player != null && player.Exists())
                {
                    StartFollowing(ped, player);
                }
            }
        }

        /// <summary>
        /// A ped qualifies only if it is alive and on foot, not tracked or busy, not allied or in
        /// an ambush, and not fighting or shooting.
        /// </summary>
        private bool CanRecruit(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsInVehicle())
            {
                return false;
            }

            if (TrackedHandles.Contains(ped.Handle) || IsPedBusy(ped))
            {
                return false;
            }

            if (IsAlreadyAllied(ped) || IsPedInvolvedInAmbush(ped))
            {
                return false;
            }

            return !(ped.IsInCombat || ped.IsInMeleeCombat || ped.IsShooting);
        }

        /// <summary>
        /// Uses at most 4 specs with a non-blank model. It returns false if the player cannot take
        /// recruits or the ring gives fewer points than specs, and true otherwise even when no ped
        /// spawned; spawned holds the real count.
        /// </summary>
        public bool SpawnGangRecruits(GangProfile profile, out int spawned)
        {
            spawned = 0;
            Ped player = Game.Player?.Character;
            List<StartingRecruitSpec> specs = profile?.StartingRecruits?.Where(spec => !string.IsNullOrWhiteSpace(spec.Model)).Take(4).ToList();
            if (player == null || !player.Exists() || player.IsDead || player.IsInVehicle() || specs == null || specs.Count == 0)
            {
                return false;
            }

            List<Vector3> spawnPoints = FindRingSpawnPoints(player, specs.Count);
            if (spawnPoints.Count < specs.Count)
            {
                return false;
            }

            // Spec i spawns at ring point i. The loop also stops once nearbyPeds holds 4 peds.
            for (int i = 0; i < specs.Count && nearbyPeds.Count < 4; i++)
            {
                StartingRecruitSpec spec = specs[i];
                var model = new Model(PedLookup.ParseHash(spec.Model));
                // A model that is invalid, not a human ped, or not loaded within 1500 ms is
                // released and its spec skipped.
                if (!model.IsValid || !model.IsHumanPed || !model.Request(1500))
                {
                    model.MarkAsNoLongerNeeded();
                    DebugUtils.Log(config, "开局增援模型请求失败，模型：" + spec.Model + "，已跳过");
                    continue;
                }

                Ped recruit = World.CreatePed(model, spawnPoints[i], player.Heading);
                // The model is released right after creation; the created ped keeps its own
                // reference to the model.
                model.MarkAsNoLongerNeeded();
                if (recruit == null || !recruit.Exists())
                {
                    continue;
                }

                PedUtils.ApplyGangRelationship(recruit, profile);
                AddFollower(recruit, player, true, false, false);
                GiveWeapon(recruit, spec.Weapon);
                spawned++;
            }

            DebugUtils.Log(config, string.Format("劫持开局 NPC 已生成，帮派：{0}，成功：{1}/{2}", profile.RefName, spawned, specs.Count));
            return true;
        }
    }
}
