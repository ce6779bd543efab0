/*
 * Runs a phone-requested gang pickup, and the drive-by that can follow it. Then it hands the peds
 * involved back to ambient behaviour. StartDriveByVehicle stores game-time deadlines on the
 * ConquestMission and shows a flashing blip on the group vehicle. UpdateDriveByPickup is then
 * called repeatedly with the current time. It honks, speaks and helps the passenger board, and it
 * ends the event, completes the interaction or starts RunDriveByAttack. ManagePedBehaviour fills
 * three lists that the Prune and Release methods later drain: deadPeds, allyPeds and
 * leavingVehiclePeds. BuildStreetLabel separately turns a message and a position into a localized
 * location line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractEngine.GTA.Fsm;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Trace;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class GangRegistry
    {
        /// <summary>
        /// Adds each living, non-player ped to one side's ally list: LeaderA and AlliesA when sideA
        /// is true, otherwise LeaderB and AlliesB. Matches are by handle, so the side's leader and
        /// peds already listed are skipped. Calling it twice with overlapping lists therefore adds
        /// no duplicates. The immediate flag is copied onto every new Ally, and a ped already
        /// seated keeps its current vehicle on the Ally record.
        /// </summary>
        private void RecruitPedsIntoInteraction(Interaction interaction, List<Ped> peds, GangId gang, bool immediate = false, bool sideA = true)
        {
            // A null interaction or ped list returns before anything is logged.
            if (interaction == null || peds == null)
            {
                return;
            }

            Ped leader = sideA ? interaction.LeaderA : interaction.LeaderB;
            List<Ally> allies = sideA ? interaction.AlliesA : interaction.AlliesB;

            foreach (Ped ped in peds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                {
                    continue;
                }

                if (leader != null && leader.Exists() && leader.Handle == ped.Handle)
                {
                    continue;
                }

                if (allies.Any(existing => existing.Ped != null && existing.Ped.Handle == ped.Handle))
                {
                    continue;
                }

                // Tags the ped as recruited, then clears event blocking both through the property
                // and through the native call, so the ped reacts to events again.
                PedQuery.Tag(ped, TraceTokens.SigningRecruitTag);
                ped.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);

                var ally = new Ally(ped);
                ally.ImmediateActor = immediate;
                if (ped.IsInVehicle())
                {
                    ally.Vehicle = ped.CurrentVehicle;
                }

                allies.Add(ally);
            }

            // The logged count is the whole ally list after adding, including allies that were
            // already there, not just the peds added by this call.
            DebugUtils.Log(config, string.Format(TraceTokens.SigningRosterSummary, allies.Count, sideA ? TraceTokens.RoleLeaderA : TraceTokens.RoleLeaderB, gang));
        }

        /// <summary>
        /// Releases every ped the mission enumerates with resetTasks set and without leaving
        /// vehicles, then moves the mission to Step8Alt. UpdateDriveByPickup calls this once the
        /// passenger is inside the group vehicle.
        /// </summary>
        private void CompleteInteraction(ConquestMission mission)
        {
            foreach (Ped ped in mission.EnumeratePeds())
            {
                ManagePedBehaviour(ped, false, true, false);
            }

            mission.CombatTask = Slot.Step8Alt;
            DebugUtils.Log(config, TraceTokens.PhoneCallerComplete);
        }

        /// <summary>
        /// Decides what happens to one ped when a mission lets it go, and the order of the checks
        /// matters. Players are skipped. Living peds claimed by ambient code or by crowdTracker are
        /// left alone. A dead ped is queued once in deadPeds. With leaveVehicle set, a seated ped
        /// is told to get out and queued for PruneSeatedPeds. Any other ped is restored to ambient
        /// behaviour, drives or wanders, is made persistent and is queued once in allyPeds.
        /// </summary>
        private void ManagePedBehaviour(Ped ped, bool leaveVehicle, bool resetTasks = false, bool holdPosition = false)
        {
            if (ped == null || !ped.Exists())
            {
                return;
            }

            if (ped.IsPlayer)
            {
                return;
            }

            // The claim check only applies to living peds, so a dead claimed ped falls through to
            // the dead-ped queue below.
            if (!ped.IsDead && PedQuery.IsAmbientClaimed(ped))
            {
                ped.IsPersistent = true;
                DebugUtils.Log(config, string.Format(TraceTokens.MissionAmbientClaimLeaveAlone, ped.Handle));
                return;
            }

            if (crowdTracker != null && crowdTracker.IsClaimed(ped) && !ped.IsDead)
            {
                DebugUtils.LogDetailed(config, string.Format(TraceTokens.MissionStreetMemberBusyLeaveAlone, ped.Handle));
                return;
            }

            // The queue time is stored so that PruneDeadPeds can release the body 60000 ms later,
            // or earlier if the player moves more than 80 m away.
            if (ped.IsDead)
            {
                if (!deadPeds.Any(entry => entry.Item1 != null && entry.Item1.Handle == ped.Handle))
                {
                    deadPeds.Add((ped, Game.GameTime));
                }

                return;
            }

            bool inVehicle = ped.IsInVehicle();
            bool isDriver = inVehicle && ped.CurrentVehicle != null && ped.CurrentVehicle.Exists() && ped.CurrentVehicle.GetPedOnSeat(VehicleSeat.Driver) == ped;
            DebugUtils.Log(config, string.Format(TraceTokens.MissionEvacuationInspect, ped.Handle, leaveVehicle, inVehicle, isDriver, Function.Call<int>(Hash.GET_PED_TYPE, ped.Handle)));

            if (leaveVehicle && ped.IsInVehicle())
            {
                Vehicle vehicle = ped.CurrentVehicle;
                // The seat stays None if the vehicle no longer exists or the ped is not found on
                // any seat index from -1 through 8.
                var seat = VehicleSeat.None;
                if (vehicle != null && vehicle.Exists())
                {
                    for (int index = -1; index <= 8; index++)
                    {
                        if (vehicle.GetPedOnSeat((VehicleSeat)index) == ped)
                        {
                            seat = (VehicleSeat)index;
                            break;
                        }
                    }
                }

                // Returns before restoration and persistence. PruneSeatedPeds restores the ped
                // later, using the recorded vehicle and seat, once the ped is out of the car.
                PedUtils.TaskLeaveVehicle(config, ped, ped.CurrentVehicle, 0, TraceTokens.LeavingVehicle);
                leavingVehiclePeds.Add((ped, vehicle, seat));
                return;
            }

            // resetTasks is passed as the reset argument, and, when holdPosition is false, also as
            // a second flag further along the argument list.
            PedQuery.RestoreAmbient(ped, ped.Position, resetTasks, holdPosition, config, null, VehicleSeat.None, resetTasks && !holdPosition, false, false, false, false, false, null, false);
            ped.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);

            // Only the driver of a live vehicle is given a cruise task; a passenger keeps whatever
            // the restoration left it doing.
            if (ped.IsInVehicle())
            {
                Vehicle current = ped.CurrentVehicle;
                if (current != null && current.Exists() && !current.IsDead && current.GetPedOnSeat(VehicleSeat.Driver) == ped)
                {
                    ped.Task.CruiseWithVehicle(current, 20.0f, (VehicleDrivingFlags)786479);
                    DebugUtils.Log(config, string.Format(TraceTokens.MissionEvacuationCruise, ped.Handle, current.Handle));
                }
                else
                {
                    DebugUtils.Log(config, string.Format(TraceTokens.MissionEvacuationNotDriverSkip, ped.Handle));
                }
            }
            else if (!Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, ped.Handle, 2))
            {
                ped.Task.Wander(40000.0f, false);
                DebugUtils.Log(config, string.Format(TraceTokens.MissionEvacuationWander, ped.Handle));
            }

            // The ped is made persistent so that it stays in the world until PrunePersistentPeds
            // or ReleasePersistentPeds clears the flag; the handle check keeps it from being
            // queued twice.
            ped.IsPersistent = true;
            if (!allyPeds.Any(entry => entry.Item1 != null && entry.Item1.Handle == ped.Handle))
            {
                allyPeds.Add((ped, Game.GameTime));
            }
        }

        /// <summary>
        /// Starts the pickup, and ends the event at once if the group vehicle is missing or not
        /// drivable. SpawnCount becomes the pickup deadline and LossCount the earliest horn time.
        /// For example, at game time 100000 with a wait of 30000, the deadline is 130000 and the
        /// first honk may come at 101500. SpawnCount is set before ArmArrivalBlip runs, because
        /// ShowPickupBlip ends the call when the deadline has already passed.
        /// </summary>
        private void StartDriveByVehicle(ConquestMission mission)
        {
            Vehicle vehicle = mission.GroupVehicle;
            if (vehicle == null || !vehicle.Exists() || !vehicle.IsDriveable)
            {
                EndEvent(mission, TraceTokens.SailFallbackMissionVehicle);
                return;
            }

            vehicle.IsEngineRunning = true;
            if (mission.Leader != null && mission.Leader.Exists() && mission.Leader.IsInVehicle())
            {
                Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, mission.Leader.Handle, vehicle.Handle, 27, 1200);
            }

            mission.SpawnCount = Game.GameTime + config.PhoneDriveByPickupWaitMs;
            mission.KillCount = 0;
            mission.LossCount = Game.GameTime + 1500;
            mission.CombatTask = Slot.Step2;
            ArmArrivalBlip(mission);
            SayPhoneMessage(GetDriveByText(), DialogueQueue.MessagePriority.Urgent);
            DebugUtils.Log(config, string.Format(TraceTokens.PhoneSailStart, mission.SpawnCount));
        }

        /// <summary>
        /// Creates the vehicle blip at most once: while AmbushBlip exists, further calls return
        /// early. If pickup blips or blips in general are off, or the deadline has passed, it ends
        /// the phone call instead. A vehicle that cannot be driven gets no blip and no other
        /// change.
        /// </summary>
        private void ShowPickupBlip(ConquestMission mission)
        {
            if (mission == null)
            {
                return;
            }

            // Only an explicit false on PhoneRideAlongPickupBlipEnabled disables the blip through
            // the first test; the global blip setting is checked next.
            if (config?.PhoneRideAlongPickupBlipEnabled == false || !GangBlips.AreBlipsEnabled(config))
            {
                EndPhoneCall(mission);
                return;
            }

            // A SpawnCount of 0 or less means no deadline has been set, so the expiry test is
            // skipped.
            if (mission.SpawnCount > 0 && Game.GameTime > mission.SpawnCount)
            {
                EndPhoneCall(mission);
                return;
            }

            Vehicle vehicle = mission.GroupVehicle;
            if (vehicle == null || !vehicle.Exists() || !vehicle.IsDriveable)
            {
                return;
            }

            if (mission.AmbushBlip != null && mission.AmbushBlip.Exists())
            {
                return;
            }

            Blip blip = vehicle.AddBlip();
            blip.Sprite = BlipSprite.Standard;
            blip.Color = (BlipColor)66;
            blip.Scale = 1.1f;
            blip.IsShortRange = false;
            mission.AmbushBlip = blip;
            // Tick is cleared so that no flash deadline is pending until ArmArrivalBlip sets one;
            // the blip is also added to mission.Blips along with AmbushBlip.
            mission.Tick = 0;
            mission.Blips.Add(blip);
            DebugUtils.Log(config, string.Format(TraceTokens.PickupBlipSailVehicle, vehicle.Handle, mission.CombatTask));
        }

        /// <summary>
        /// Makes sure the blip exists, then makes it flash until now plus
        /// PhoneDriveByPickupArrivalBlipDurationMs. UpdateDriveByPickup turns the flashing off once
        /// that time is reached. If no blip could be created, Tick is left unchanged.
        /// </summary>
        private void ArmArrivalBlip(ConquestMission mission)
        {
            ShowPickupBlip(mission);
            Blip blip = mission?.AmbushBlip;
            if (blip == null || !blip.Exists())
            {
                return;
            }

            Function.Call(Hash.SET_BLIP_FLASHES, blip.Handle, true);
            mission.Tick = Game.GameTime + config.PhoneDriveByPickupArrivalBlipDurationMs;
        }

        /// <summary>
        /// Advances the pickup by one step. The passenger is mission.Target, or the player
        /// character when Target is null. If the passenger, the vehicle or the leader is missing or
        /// dead, the event ends. Boarding completes the interaction. When the deadline passes, a
        /// retreating mission switches to the drive-by attack and any other mission ends with the
        /// arrival text. Otherwise the method handles the blip flash, the speech, the horn and
        /// forced seat entry near the vehicle.
        /// </summary>
        private void UpdateDriveByPickup(ConquestMission mission, int now)
        {
            Ped passenger = mission.Target ?? Game.Player.Character;
            Vehicle vehicle = mission.GroupVehicle;
            if (passenger == null || !passenger.Exists() || passenger.IsDead || vehicle == null || !vehicle.Exists() || !vehicle.IsDriveable || mission.Leader == null || !mission.Leader.Exists() || mission.Leader.IsDead)
            {
                EndEvent(mission, TraceTokens.SailFallbackMissionVehicle);
                return;
            }

            // Runs each step, so a blip that disappeared is recreated while the deadline has not
            // passed.
            ShowPickupBlip(mission);
            if (passenger.IsInVehicle(vehicle))
            {
                EndPhoneCall(mission);
                CompleteInteraction(mission);
                return;
            }

            // The comparison is strict. With a deadline of 130000, a call at 130000 is still
            // waiting and a call at 130001 times out.
            if (now > mission.SpawnCount)
            {
                EndPhoneCall(mission);
                if (mission.IsRetreating)
                {
                    // IsAmbushing makes the declined message go out once, while RunDriveByAttack
                    // runs again on every later call.
                    if (!mission.IsAmbushing)
                    {
                        SayPhoneMessage(DeclinedSmsText(), DialogueQueue.MessagePriority.Normal);
                        mission.IsAmbushing = true;
                    }

                    RunDriveByAttack(mission);
                    return;
                }

                SayPhoneMessage(GetArrivalText(), DialogueQueue.MessagePriority.Normal);
                EndEvent(mission, TraceTokens.SailFallbackPickupTimeout);
                return;
            }

            // Stops the arrival flash once its time has come; setting Tick to 0 keeps this from
            // running again.
            if (mission.AmbushBlip != null && mission.AmbushBlip.Exists() && mission.Tick > 0 && now >= mission.Tick)
            {
                Function.Call(Hash.SET_BLIP_FLASHES, mission.AmbushBlip.Handle, false);
                mission.Tick = 0;
            }

            if (passenger.Position.DistanceTo(vehicle.Position) <= config.PhoneDriveByPickupDistance)
            {
                // IsBlipped limits the driver's pickup line to the first step in which the
                // passenger is within PhoneDriveByPickupDistance.
                if (!mission.IsBlipped)
                {
                    mission.IsBlipped = true;
                    SpeakPickupLine(mission.Leader, passenger);
                }

                // LossCount is the next allowed honk. random.Next(900) gives 0 to 899, so the
                // honks come 2500 to 3399 ms apart; a honk at 101500 schedules the next one
                // between 104000 and 104899.
                if (now >= mission.LossCount)
                {
                    ConfigureVehicleForPickup(vehicle);
                    mission.LossCount = now + 2500 + random.Next(900);
                }

                // The Enter control is checked on control groups 0 and 2, and a press on either
                // one counts.
                if (Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, (int)GTA.Control.Enter) ||
                    Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 2, (int)GTA.Control.Enter))
                {
                    // The passenger is only given the enter-vehicle task when FindFreeSeat returns
                    // a seat; a full car shows the GetDriverSmsText help text instead.
                    VehicleSeat seat = FindFreeSeat(vehicle);
                    if (seat != VehicleSeat.None)
                    {
                        Function.Call(Hash.TASK_ENTER_VEHICLE, passenger.Handle, vehicle.Handle, 8000, (int)seat, 2.0f, 1, 0);
                        DebugUtils.Log(config, string.Format(TraceTokens.SailPickupForceEntry, seat));
                    }
                    else
                    {
                        SayPhoneMessage(GetDriverSmsText());
                    }
                }
            }

            // Repeats the leader's temporary vehicle action with 1000 ms on every step, while
            // StartDriveByVehicle used 1200 ms.
            if (mission.Leader != null && mission.Leader.Exists() && mission.Leader.IsInVehicle())
            {
                Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, mission.Leader.Handle, vehicle.Handle, 27, 1000);
            }
        }

        /// <summary>
        /// Sounds the horn for 650 ms. The vehicle's existence is checked again here because this
        /// is called from more than one place in the pickup.
        /// </summary>
        private static void ConfigureVehicleForPickup(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return;
            }

            Function.Call(Hash.START_VEHICLE_HORN, vehicle.Handle, 650, 0, false);
        }

        /// <summary>
        /// Returns the Spanish mission-start text only when the normalized faction SMS language
        /// equals the Spanish token; every other value gets the English text.
        /// </summary>
        private string GetPickupSmsText()
        {
            return LocalizationUtils.Normalize(config?.EffectiveFactionSmsLanguage) == TraceTokens.LanguageSpanish
                ? TraceTokens.SmsMissionStartSpanish
                : TraceTokens.SmsMissionStartEnglish;
        }

        /// <summary>
        /// Returns what GangSmsUtils.GetFactionLanguageTag gives for the config;
        /// UpdateDriveByPickup shows it when no passenger seat is free.
        /// </summary>
        private string GetDriverSmsText()
        {
            return GangSmsUtils.GetFactionLanguageTag(config);
        }

        /// <summary>
        /// StartDriveByVehicle sends this text as an urgent phone message when the vehicle sets
        /// off.
        /// </summary>
        private string GetDriveByText()
        {
            return GangSmsUtils.PickupArrivedSms(config);
        }

        private string GetWaitingText()
        {
            return GangSmsUtils.PickupFailedSms(config);
        }

        /// <summary>
        /// Sent when the pickup deadline passes on a mission that is not retreating, just before
        /// the event ends.
        /// </summary>
        private string GetArrivalText()
        {
            return GangSmsUtils.DefaultSms(config);
        }

        private static bool CheckCallState(ConquestMission mission)
        {
            return GangSmsUtils.IsOccupantInVehicle(mission);
        }

        /// <summary>
        /// Called when the blip is disabled or expired, when the passenger has boarded, and when
        /// the deadline has passed.
        /// </summary>
        private static void EndPhoneCall(ConquestMission mission)
        {
            GangSmsUtils.ClearBlip(mission);
        }

        /// <summary>
        /// This helper and those down to IsTargetEligible only forward to PedTargeting, adding
        /// config where that method takes it; their results are whatever PedTargeting returns.
        /// </summary>
        private float GetTargetDistance(ConquestMission mission)
        {
            return PedTargeting.GetPickupStopDistance(config, mission);
        }

        private static bool IsCallReady(ConquestMission mission)
        {
            return PedTargeting.IsTargetReactive(mission);
        }

        private static bool CanJoinPickup(ConquestMission mission, Ped ped)
        {
            return PedTargeting.ContainsPed(mission, ped);
        }

        private bool IsPedWithinRange(Ped ped, float range)
        {
            return PedTargeting.IsAloneInGang(config, ped, range);
        }

        private static Vector3 GetPickupPosition(ConquestMission mission)
        {
            return PedTargeting.GetFocusPosition(mission);
        }

        private bool IsPickupDue(ConquestMission mission)
        {
            return PedTargeting.AreBothInSameGroupType(config, mission);
        }

        private static bool IsFsmStateActive(StateBase state)
        {
            return PedTargeting.RunStateCheck(state);
        }

        private Ped GetPickupPed(ConquestMission mission)
        {
            return PedTargeting.FindNearestRivalPed(config, mission);
        }

        private bool IsTargetEligible(Ped ped, TargetSpec target, GangId gang)
        {
            return PedTargeting.MatchesTargetSpec(config, ped, target, gang);
        }

        /// <summary>
        /// A missing or dead driver says nothing. For Franklin, random.Next(100) &lt; 35 covers 35
        /// of its 100 values, so the Franklin line plays about 35% of the time. Every other case,
        /// Franklin included, picks one of two lines evenly. The first roll only happens when the
        /// passenger is Franklin.
        /// </summary>
        private void SpeakPickupLine(Ped driver, Ped passenger)
        {
            if (driver == null || !driver.Exists() || driver.IsDead)
            {
                return;
            }

            string line = ProtagonistUtils.IsFranklin(passenger) && random.Next(100) < 35
                ? TraceTokens.BackupDispatchCallsoutFranklin
                : random.Next(2) == 0 ? TraceTokens.BackupDispatchCallsoutHere : TraceTokens.BackupDispatchCallsoutGoTime;
            PedSpeech.PlaySpeech(driver, line, TraceTokens.MissionBackupDriverSpeakContextEnRoute);
        }

        /// <summary>
        /// Sets up the drive-by. If the mission is not alerted and Backup holds no living ped, it
        /// searches for a target: it waits until Retries, then tries FindDriveByTarget. Each
        /// failure while Timer is below 3 increments Timer and waits another 2500 ms. With Timer
        /// starting at 0, searches at t, t+2500, t+5000 and t+7500 can all fail, and the fourth
        /// failure sends the no-target message and aborts. Once a target exists, or the mission is
        /// alerted, the leader and every squad are sent to the rally point.
        /// </summary>
        private void RunDriveByAttack(ConquestMission mission)
        {
            int now = Game.GameTime;
            Ped target = mission.Backup;
            if (!mission.IsAlerted)
            {
                if (target == null || !target.Exists() || target.IsDead)
                {
                    if (now < mission.Retries)
                    {
                        return;
                    }

                    Ped found = FindDriveByTarget(mission);
                    if (found != null && found.Exists() && !found.IsDead)
                    {
                        target = found;
                        mission.Backup = found;
                    }
                    else
                    {
                        if (mission.Timer < 3)
                        {
                            mission.Timer++;
                            mission.Retries = now + 2500;
                            return;
                        }

                        SayPhoneMessage(FindNoTargetSms(GetIntelGangProfile(), TraceTokens.MissionObjectiveNoSailbyTargetShort), DialogueQueue.MessagePriority.Normal);
                        AbortDriveBy(mission);
                        return;
                    }
                }
            }

            Ped playerPed = mission.Target ?? Game.Player.Character;
            // Adds the player to Members, once by handle, when the player is riding in the group
            // vehicle.
            if (playerPed != null && playerPed.Exists() && playerPed.IsInVehicle(mission.GroupVehicle) && !mission.Members.Any(member => member.Handle == playerPed.Handle))
            {
                mission.Members.Add(playerPed);
            }

            mission.Driver = target;
            // An alerted mission heads for its Destination and is flagged completed. Otherwise the
            // rally point is the target's position at this moment and does not move with the
            // target.
            mission.RallyPoint = mission.IsAlerted ? mission.Destination : target.Position;
            // AllyGang wins when it is set; otherwise the rival gang is read from the chosen
            // target.
            mission.RivalGang = mission.AllyGang != GangId.None ? mission.AllyGang : PedQuery.GetGang(config, target);
            mission.IsCompleted = mission.IsAlerted;
            mission.IsEngaged = false;
            mission.CombatTask = Slot.Step0;
            // Timer and Retries are cleared so that a later search starts with a fresh retry
            // budget.
            mission.Timer = 0;
            mission.Retries = 0;

            if (mission.Leader != null && mission.Leader.Exists())
            {
                mission.Leader.Task.ClearAll();
                // Driver ability and aggressiveness are both set to 1.0 after the leader's old
                // tasks are cleared.
                Function.Call(Hash.SET_DRIVER_ABILITY, mission.Leader.Handle, 1.0f);
                Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, mission.Leader.Handle, 1.0f);
            }

            if (mission.GroupVehicle != null && mission.GroupVehicle.Exists())
            {
                mission.GroupVehicle.LockStatus = VehicleLockStatus.Unlocked;
                mission.GroupVehicle.IsEngineRunning = true;
                // The vehicle is unlocked through the LockStatus property and also through the
                // native door-lock call with 1.
                Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED, mission.GroupVehicle.Handle, 1);
            }

            // The speed has a floor of 45: an event DriveSpeed of 30 drives at 45, while 60 stays
            // 60.
            float speed = Math.Max(mission.Event.DriveSpeed, 45f);
            DriveTo(mission.Leader, mission.GroupVehicle, mission.RallyPoint, mission.Event.StopDistance, speed, 786484, 0f, false);
            foreach (ConquestSquad member in mission.Squads)
            {
                // Each squad gets its own stop distance from GetMemberStopDistance and a last
                // float of (Index + 1) * 8, so index 0 passes 8 and index 2 passes 24.
                DriveTo(member.Driver, member.Vehicle, mission.RallyPoint, GetMemberStopDistance(mission, member.Index), speed, 786484, (member.Index + 1) * 8.0f, false);
            }

            // GroupSize is overwritten with the game time at which the drive started.
            mission.GroupSize = Game.GameTime;
            DebugUtils.Log(config, string.Format(TraceTokens.SailDriveStart, target != null ? target.Handle.ToString() : TraceTokens.BackupUnknownTarget, mission.RivalGang));
        }

        /// <summary>
        /// Returns the nearest gang ped within the radius around the passenger, or around the
        /// player when Target is null. The radius is PhoneDriveByTargetRadius when it is above 0,
        /// otherwise 120. Peds in the None, Cop, Civil or Commercial categories are skipped. Also
        /// skipped are peds outside AllyGang when one is set, peds in gangs listed in
        /// PlayerGangAffiliations, and peds with the reserved tag. Because the distance test is
        /// strict, the first of two equally near candidates is kept, and null means no candidate
        /// passed.
        /// </summary>
        private Ped FindDriveByTarget(ConquestMission mission)
        {
            Ped origin = mission.Target ?? Game.Player.Character;
            if (origin == null || !origin.Exists())
            {
                return null;
            }

            float radius = config != null && config.PhoneDriveByTargetRadius > 0f ? config.PhoneDriveByTargetRadius : 120f;
            GangId wantedGang = mission.AllyGang;
            Ped best = null;
            float bestDistance = float.MaxValue;

            foreach (Ped candidate in PedQuery.GetPedsNear(origin.Position, radius))
            {
                if (candidate == null || !candidate.Exists() || candidate.IsDead || candidate.IsPlayer)
                {
                    continue;
                }

                GangId gang = PedQuery.GetGang(config, candidate);
                if (gang == GangId.None || gang == GangId.Cop || gang == GangId.Civil || gang == GangId.Commercial)
                {
                    continue;
                }

                if (wantedGang != GangId.None && gang != wantedGang)
                {
                    continue;
                }

                if (config?.PlayerGangAffiliations != null && config.PlayerGangAffiliations.Contains(gang))
                {
                    continue;
                }

                if (PedQuery.HasTag(candidate, PedQuery.ReservedTag))
                {
                    continue;
                }

                float distance = origin.Position.DistanceTo(candidate.Position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// When the leader is seated and the vehicle exists, the leader's tasks are cleared, the
        /// car is unlocked and the leader drives off wandering at 45. CleanUpMission and the move
        /// to Step8Alt happen even when those conditions fail.
        /// </summary>
        private void AbortDriveBy(ConquestMission mission)
        {
            if (mission.Leader != null && mission.Leader.Exists() && mission.Leader.IsInVehicle() && mission.GroupVehicle != null && mission.GroupVehicle.Exists())
            {
                mission.Leader.Task.ClearAll();
                mission.GroupVehicle.LockStatus = VehicleLockStatus.Unlocked;
                mission.GroupVehicle.IsEngineRunning = true;
                Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, mission.Leader.Handle, mission.GroupVehicle.Handle, 45.0f, 786468);
            }

            CleanUpMission(mission);
            mission.CombatTask = Slot.Step8Alt;
            DebugUtils.Log(config, TraceTokens.SailAbortPrefix + mission.Event.Name + TraceTokens.SailAbortReturnBase);
        }

        /// <summary>
        /// Picks a passenger seat in this order: left rear (1), right rear (2), front passenger
        /// (0), then extra seats from index 3. Only seats with an index below the model's seat
        /// count minus one are used, and a count of 0 or less is treated as 4. With 4 seats the
        /// limit is 3, so both rear seats and the front passenger qualify but no extras. With 2
        /// seats the limit is 1, so only the front passenger seat can be returned.
        /// </summary>
        private static VehicleSeat FindFreeSeat(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return VehicleSeat.None;
            }

            int seatCount = Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, vehicle.Model.Hash);
            if (seatCount <= 0)
            {
                seatCount = 4;
            }

            int passengerLimit = seatCount - 1;
            foreach (VehicleSeat seat in new[] { VehicleSeat.LeftRear, VehicleSeat.RightRear, VehicleSeat.RightFront })
            {
                if ((int)seat < passengerLimit && vehicle.IsSeatFree(seat))
                {
                    return seat;
                }
            }

            for (int index = (int)VehicleSeat.ExtraSeat1; index < passengerLimit; index++)
            {
                var seat = (VehicleSeat)index;
                if (vehicle.IsSeatFree(seat))
                {
                    return seat;
                }
            }

            return VehicleSeat.None;
        }

        /// <summary>
        /// Shows the message as a help text. The format comes from StringTable.TextSlot117, and the
        /// message is inserted into it as a player-name substring component.
        /// </summary>
        private static void SayPhoneMessage(string message)
        {
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP, StringTable.TextSlot117());
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, message);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_HELP, 0, false, true, 1000);
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not skip entries. Entries whose ped is gone are
        /// dropped. A ped more than 80 m from the player, or queued more than 60000 ms ago, is
        /// released and dropped: queued at 100000, it is still kept at 160000 and released at
        /// 160001.
        /// </summary>
        private void PruneDeadPeds()
        {
            if (deadPeds.Count == 0)
            {
                return;
            }

            int now = Game.GameTime;
            Vector3 playerPosition = Game.Player.Character.Position;
            for (int index = deadPeds.Count - 1; index >= 0; index--)
            {
                (Ped ped, int queuedAt) entry = deadPeds[index];
                Ped ped = entry.ped;
                if (ped == null || !ped.Exists())
                {
                    deadPeds.RemoveAt(index);
                    continue;
                }

                bool tooFar = ped.Position.DistanceTo(playerPosition) > 80f;
                bool expired = now - entry.queuedAt > 60000;
                if (tooFar || expired)
                {
                    ped.IsPersistent = false;
                    ped.MarkAsNoLongerNeeded();
                    deadPeds.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Releases every remaining dead ped, regardless of distance or age, then empties the list.
        /// </summary>
        private void ReleaseDeadPeds()
        {
            foreach ((Ped ped, int _) in deadPeds)
            {
                if (ped == null || !ped.Exists())
                {
                    continue;
                }

                ped.IsPersistent = false;
                ped.MarkAsNoLongerNeeded();
            }

            deadPeds.Clear();
        }

        /// <summary>
        /// Uses the same 80 m and 60000 ms rules as PruneDeadPeds, applied to the allyPeds queue
        /// that ManagePedBehaviour fills.
        /// </summary>
        private void PrunePersistentPeds()
        {
            if (allyPeds.Count == 0)
            {
                return;
            }

            int now = Game.GameTime;
            Vector3 playerPosition = Game.Player.Character.Position;
            for (int index = allyPeds.Count - 1; index >= 0; index--)
            {
                (Ped ped, int queuedAt) entry = allyPeds[index];
                Ped ped = entry.ped;
                if (ped == null || !ped.Exists())
                {
                    allyPeds.RemoveAt(index);
                    continue;
                }

                bool tooFar = ped.Position.DistanceTo(playerPosition) > 80f;
                bool expired = now - entry.queuedAt > 60000;
                if (tooFar || expired)
                {
                    ped.IsPersistent = false;
                    ped.MarkAsNoLongerNeeded();
                    allyPeds.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Releases every remaining ally ped, regardless of distance or age, then empties the list.
        /// </summary>
        private void ReleasePersistentPeds()
        {
            foreach ((Ped ped, int _) in allyPeds)
            {
                if (ped == null || !ped.Exists())
                {
                    continue;
                }

                ped.IsPersistent = false;
                ped.MarkAsNoLongerNeeded();
            }

            allyPeds.Clear();
        }

        /// <summary>
        /// Finishes the vehicle exits started by ManagePedBehaviour. Peds that are gone or dead are
        /// dropped without restoration. A ped that is out of the vehicle, with task 2 not active,
        /// is restored using its original vehicle and seat and then removed. A ped still seated
        /// stays queued for a later call.
        /// </summary>
        private void PruneSeatedPeds()
        {
            for (int index = leavingVehiclePeds.Count - 1; index >= 0; index--)
            {
                (Ped ped, Vehicle vehicle, VehicleSeat seat) entry = leavingVehiclePeds[index];
                Ped ped = entry.ped;
                Vehicle vehicle = entry.vehicle;
                VehicleSeat seat = entry.seat;
                if (ped == null || !ped.Exists() || ped.IsDead)
                {
                    leavingVehiclePeds.RemoveAt(index);
                    continue;
                }

                if (!ped.IsInVehicle() && !Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, ped.Handle, 2))
                {
                    PedQuery.RestoreAmbient(ped, ped.Position, false, false, config, vehicle, seat, false, false, false, false, false, false, null, false);
                    leavingVehiclePeds.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Appends a location line to a message. Any leading time prefix is stripped from the
        /// message first. The street name is used when there is one; otherwise a description of the
        /// area is used, with an unknown-area fallback. If both are blank, only the stripped body
        /// is returned. The mode picks one of three English and Spanish line pairs, each with a
        /// street and an area form, and the configured language picks between English and Spanish.
        /// </summary>
        private string BuildStreetLabel(string message, Vector3 position, ResponseMode mode)
        {
            string body = StripLocationPrefix(message, out bool hadPrefix);
            string street = PlaceNameUtils.GetStreetName(position);
            bool hasStreet = !string.IsNullOrWhiteSpace(street);
            string place = hasStreet ? street : PlaceNameUtils.Describe(position, TraceTokens.BackupUnknownArea);

            if (string.IsNullOrWhiteSpace(place))
            {
                DebugUtils.Log(config,
                    string.Format(TraceTokens.BackupCalloutAreaMissing, mode) +
                    string.Format(TraceTokens.BackupCalloutIncludeTime, hadPrefix) +
                    string.Format(TraceTokens.BackupCalloutCoordFormat, position.X, position.Y, position.Z));
                return body;
            }

            string englishLine;
            string spanishLine;
            switch (mode)
            {
                case ResponseMode.PassiveLocked:
                    englishLine = hasStreet ? TraceTokens.BackupSmsGroupaStreet + place + TraceTokens.SmsColonTail : TraceTokens.BackupSmsGroupaArea + place + TraceTokens.SmsColonTail;
                    spanishLine = hasStreet ? TraceTokens.BackupSmsGroupbStreet + place + TraceTokens.SmsColonTail : TraceTokens.BackupSmsGroupbArea + place + TraceTokens.SmsColonTail;
                    break;
                case ResponseMode.Aggressive:
                    englishLine = hasStreet ? TraceTokens.BackupSmsGroupcStreet + place + TraceTokens.SmsColonTail : TraceTokens.BackupSmsGroupcArea + place + TraceTokens.SmsColonTail;
                    spanishLine = hasStreet ? TraceTokens.BackupSmsGroupdStreet + place + TraceTokens.SmsColonTail : TraceTokens.BackupSmsGroupdArea + place + TraceTokens.SmsColonTail;
                    break;
                default:
                    englishLine = hasStreet ? TraceTokens.BackupSmsGroupeStreet + place + TraceTokens.SmsColonTail : TraceTokens.BackupSmsGroupeArea + place + TraceTokens.SmsColonTail;
                    spanishLine = hasStreet ? TraceTokens.BackupSmsGroupfStreet + place + TraceTokens.SmsColonTail : TraceTokens.BackupSmsGroupfArea + place + TraceTokens.SmsColonTail;
                    break;
            }

            string line = LocalizationUtils.Pick(englishLine, spanishLine, config?.EffectiveFactionSmsLanguage);
            DebugUtils.Log(config,
                string.Format(TraceTokens.BackupCalloutArea, mode, place) +
                string.Format(TraceTokens.BackupCalloutClock, hasStreet ? TraceTokens.MissionBackupWhereStreet : TraceTokens.MissionBackupWhereArea, hadPrefix) +
                string.Format(TraceTokens.BackupCalloutCoordFormat, position.X, position.Y, position.Z));

            // A blank body returns the location line alone; otherwise the trimmed body and the
            // line are joined with the TextSlot51 separator.
            if (!string.IsNullOrWhiteSpace(body))
            {
                return body.TrimEnd() + StringTable.TextSlot51() + line;
            }

            return line;
        }

        /// <summary>
        /// A null message is treated as empty and the text is trimmed. The prefixes are tried in
        /// array order, ignoring case, and only the first match is removed along with the
        /// whitespace after it. If one prefix begins another, the one listed first wins. hadPrefix
        /// reports whether anything was removed.
        /// </summary>
        private static string StripLocationPrefix(string message, out bool hadPrefix)
        {
            hadPrefix = false;
            string text = (message ?? string.Empty).Trim();
            string[] prefixes =
            {
                TraceTokens.PrefixClockPm,
                TraceTokens.PrefixClockPmAlt,
                TraceTokens.PrefixClockAm,
                TraceTokens.PrefixClockAmAlt,
                TraceTokens.PrefixTimeline00,
                TraceTokens.PrefixTimeline00Space,
                TraceTokens.PrefixTimeline00Full,
                TraceTokens.PrefixTimeline00FullSpace
            };

            foreach (string prefix in prefixes)
            {
                if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    hadPrefix = true;
                    return text.Substring(prefix.Length).TrimStart();
                }
            }

            return text;
        }
    }
}
