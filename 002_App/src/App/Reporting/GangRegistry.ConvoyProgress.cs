/*
 * Runs a conquest mission's vehicle convoy one phase at a time on each tick. Vehicles reach their
 * pickup points and board, then the group waits for the player. After that it either carries the
 * player as a passenger, follows the player, or drives to a target ped before the crew dismounts
 * and an encounter starts. UpdateConvoy is the per-tick entry point and branches on flags in the
 * mission's ConvoyContext (PickupArrived, WaitingForPlayer, Driving, FollowingPlayer,
 * FallingBackToMarch), which the other methods set. When a slot cannot reach its pickup or the
 * pickup deadline passes, BeginMarch tries to leave with the slots that already have crew; if that
 * fails, the convoy is cleared and the mission marches. StartFallbackToMarch queues leave-vehicle
 * machines that CompleteFallback runs on later ticks before it calls StartMarch, and phone-pickup
 * helpers let an on-foot player call the nearest arrived vehicle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using App.MilitaryPatrols;
using Support;
using Interactions2;

namespace App.Reporting
{
    internal sealed partial class GangRegistry
    {
        /// <summary>
        /// Called once per tick with the current game time in ms. Checks run in a fixed order:
        /// missing context, fallback in progress, player already riding as a passenger, pickup
        /// phase, boarding wait, player decision, then driving. Most phases return early, so one
        /// phase runs per call. The block that chooses ride-along or follow falls through into
        /// driving on the same call.
        /// </summary>
        private void UpdateConvoy(ConquestMission mission, int nowMs)
        {
            // Runs on every tick, including ticks where the context is missing and the mission is
            // reset right after.
            ReleaseMembers(mission);
            var context = mission.ConvoyContext;

            // A missing context, or one with no slots, leaves nothing to drive, so the conquest is
            // reset instead.
            if (context == null || context.Slots.Count == 0)
            {
                ResetConquest(mission);
                return;
            }

            // Once a fallback has started, each later tick only advances the exit machines until
            // CompleteFallback hands over to the march.
            if (context.FallingBackToMarch)
            {
                CompleteFallback(mission, context, nowMs);
                return;
            }

            // A player seated as a passenger, not driver, in any slot vehicle triggers a
            // completion attempt on each tick. If convoyFilter rejects, processing continues with
            // the normal phases below.
            if (context.PickupArrived && IsPlayerInConvoyVehicle(context) && CompleteConvoy(mission, context))
                return;

            if (!context.PickupArrived)
            {
                UpdateWaitMachines(context);

                bool allReady = true;
                // Holds the first slot that lost its vehicle or driver, or whose driver gave up.
                // The loop stops at that slot, so later slots are not checked on this tick.
                ConquestConvoyVehicleSlot unreachableSlot = null;

                foreach (var slot in context.Slots)
                {
                    if (slot.Vehicle == null || !slot.Vehicle.Exists() || slot.Driver == null || !slot.Driver.Exists() || slot.Driver.IsDead)
                    {
                        unreachableSlot = slot;
                        break;
                    }

                    if (!slot.HasArrived)
                    {
                        // A slot counts as arrived when its vehicle is within the event's stop
                        // distance of its pickup, or when CheckVehicleProgress reports it settled
                        // nearby after standing still. That progress check also reissues drive
                        // commands and may set GaveUp.
                        float stop = mission.Event.StopDistance;
                        if (IsVehicleNearTarget(slot.Vehicle, slot.PickupPosition, stop, false, default(float?)) || CheckVehicleProgress(mission, slot, stop, nowMs))
                        {
                            slot.HasArrived = true;
                            BeginBoarding(context, slot, nowMs);
                        }
                        else if (slot.GaveUp)
                        {
                            unreachableSlot = slot;
                            break;
                        }
                    }

                    if (slot.HasArrived)
                    {
                        // For arrived slots, BeginBoarding and readiness are refreshed on every
                        // tick, not only on the tick of arrival. IsReady, as left here, decides
                        // allReady.
                        BeginBoarding(context, slot, nowMs);
                        UpdateSlotReadiness(slot);
                    }

                    if (!slot.IsReady)
                        allReady = false;
                }

                // Computed before the phone checks so that a pickup attempt is made only while the
                // player is alive and on foot.
                bool playerIsOnFootForPickup = Game.Player.Character != null
                    && Game.Player.Character.Exists()
                    && !Game.Player.Character.IsDead
                    && !Game.Player.Character.IsInVehicle();
                // Phone contact starts as soon as any one slot has arrived, even while other slots
                // are still driving.
                if (context.Slots.Any(PredicateCache2.Instance.HasSlotArrived))
                {
                    UpdatePhonePickup(context, nowMs);
                    if (playerIsOnFootForPickup)
                        TryPhonePickup(context);
                }

                if (unreachableSlot != null)
                {
                    // The reason text only goes into log messages.
                    string reason = unreachableSlot.GaveUp
                        ? string.Format("slot driver {0} gave up when still far from pickup", unreachableSlot.Vehicle?.Handle)
                        : "slot became unreachable";
                    // A successful partial departure ends the tick. Otherwise the convoy is
                    // dropped, the fallback SMS is sent, IsDone is cleared and the mission goes
                    // back to marching.
                    if (BeginMarch(mission, context, nowMs, reason))
                        return;

                    DebugUtils.Log(config, $"{mission.Event.Name} convoy: waiting to recover after {reason}");
                    ClearConvoy(mission, context);
                    SendFallbackSms(mission);
                    mission.IsDone = false;
                    StartMarch(mission, nowMs);
                    return;
                }

                if (!allReady)
                {
                    // Slots still not ready at PickupDeadline get the same partial-departure
                    // attempt, and the same march fallback if it fails. Before the deadline the
                    // tick just ends.
                    if (nowMs >= context.PickupDeadline)
                    {
                        if (BeginMarch(mission, context, nowMs, "pickup timeout"))
                            return;

                        DebugUtils.Log(config, $"{mission.Event.Name} convoy pickup lost; weapons held and crew returning");
                        ClearConvoy(mission, context);
                        SendFallbackSms(mission);
                        mission.IsDone = false;
                        StartMarch(mission, nowMs);
                    }

                    return;
                }

                // All slots are ready, so the pickup phase ends and the convoy goes straight to
                // waiting for the player, skipping the boarding-wait branch below.
                context.PickupArrived = true;
                context.WaitingForPlayer = true;
                ClearWaitStates(mission, context);
                // Drivers cruise at speed 0, so the vehicles hold position while the player
                // approaches.
                CruiseAllDrivers(context);

                DebugUtils.Log(config, $"{mission.Event.Name} convoy arrived at pickup; waiting for player, all available slots grouped and braking");
                return;
            }

            if (!context.WaitingForPlayer)
            {
                // Reached after BeginMarch, which sets WaitingForPlayer to false. The branch waits
                // until every slot passes AllOccupantsPresent or BoardDeadline passes. BeginMarch
                // sets BoardDeadline to 0, so for any non-negative nowMs this wait ends on the
                // next tick.
                bool allBoarded = context.Slots.All(PredicateCache2.Instance.AllOccupantsPresent);
                if (!allBoarded && nowMs < context.BoardDeadline)
                    return;

                context.WaitingForPlayer = true;
                CruiseAllDrivers(context);

                DebugUtils.Log(config, $"{mission.Event.Name} convoy ready: player can board");
                return;
            }

            if (!context.Driving && !context.FollowingPlayer)
            {
                UpdatePhonePickup(context, nowMs);

                var player = Game.Player.Character;
                // While the player is not in a vehicle, the convoy keeps holding and the phone
                // pickup is offered. The fallback message is spoken only when TryPhonePickup
                // returns false.
                if (player == null || !player.Exists() || player.IsDead || !player.IsInVehicle())
                {
                    CruiseAllDrivers(context);
                    if (!TryPhonePickup(context))
                        SayPhoneMessage(LocalizationUtils.Pick(
                            "the player did not board the DC",
                            "Defeat them yourself",
                            config.Language));
                    return;
                }

                // Any vehicle the player sits in starts the drive. If it is one of the slot
                // vehicles, the convoy drives itself (ride-along); otherwise it follows the player
                // through SteerConvoy. This block is skipped after BeginMarch, which sets Driving.
                context.PlayerLeadVehicle = player.CurrentVehicle;
                context.PlayerRideAlong = context.Slots.Any(s => s.Vehicle == player.CurrentVehicle);
                context.Driving = context.PlayerRideAlong;
                context.FollowingPlayer = !context.PlayerRideAlong;
                // Score serves as the drive deadline, at least 15 s away. A ConquestMarchTimeoutMs
                // of 10000 gives nowMs + 15000; 40000 gives nowMs + 40000.
                mission.Score = nowMs + Math.Max(15000, config.ConquestMarchTimeoutMs);
                DebugUtils.Log(config, $"{mission.Event.Name} convoy driving starts: {(context.PlayerRideAlong ? "player ride-along" : "follow player to destination")}");
            }

            if (context.FollowingPlayer)
            {
                SteerConvoy(mission, context, nowMs);
                return;
            }

            // The lead vehicle's target is the mission's Driver ped if it is still alive.
            // Otherwise it is the nearest engage target near the destination, which is stored back
            // on the mission. With neither, the target is the destination point itself.
            var trackedPed = mission.Driver;
            if (trackedPed == null || !trackedPed.Exists() || trackedPed.IsDead)
            {
                trackedPed = FindNearestEngageTarget(mission, context.Destination, false);
                mission.Driver = trackedPed;
            }

            var followTarget = trackedPed != null
                ? trackedPed.Position
                : context.Destination;

            // The first slot whose vehicle exists leads, so slot order decides which vehicle
            // leads.
            var leadVehicle = context.Slots.Select(PredicateCache2.Instance.GetSlotVehicle).FirstOrDefault(PredicateCache2.Instance.IsExistingVehicle);
            if (leadVehicle == null)
            {
                StartFallbackToMarch(mission, context, "player vehicle not found in slots");
                return;
            }

            foreach (var slot in context.Slots)
            {
                if (slot.Vehicle == null || !slot.Vehicle.Exists() || slot.Driver == null || !slot.Driver.Exists() || slot.Driver.IsDead)
                    continue;

                // Commands go out only when TryDriveConvoyVehicle returns true for the slot. The
                // lead drives to the target with the event's stop distance, speed and style. Every
                // other vehicle is tasked to follow the lead vehicle at the same speed and style
                // with a follow distance of 8.
                if (TryDriveConvoyVehicle(slot, nowMs))
                {
                    if (slot.Vehicle.Handle == leadVehicle.Handle)
                    {
                        DriveTo(slot.Driver, slot.Vehicle, followTarget, mission.Event.StopDistance, mission.Event.DriveSpeed, mission.Event.DrivingStyle, 0f, false);
                    }
                    else
                    {
                        Function.Call(
                            Hash.TASK_VEHICLE_FOLLOW,
                            slot.Driver.Handle,
                            slot.Vehicle.Handle,
                            leadVehicle.Handle,
                            mission.Event.DriveSpeed,
                            mission.Event.DrivingStyle,
                            8f);
                    }
                }

                // The debug label shows whether a tracked ped or the bare destination is being
                // followed.
                if (DebugUtils.IsActive && slot.Vehicle.Handle == leadVehicle.Handle)
                {
                    DebugUtils.DrawDebugText(
                        slot.Driver,
                        $"DC LEAD: {(trackedPed != null ? "PHONE FOLLOW" : "DIRECT FOLLOW")} | {mission.Reason ?? "mission"} | {mission.GangTags.Count} vehicles",
                        Color.DeepSkyBlue,
                        0f);
                }
            }

            // The arrival radius is the stop distance, floored at 3, plus 5 m: stop 10 gives 15 m,
            // stop 1 gives 8 m.
            float arrivalDistance = Math.Max(3f, mission.Event.StopDistance) + 5f;
            float playerRecoveryDistance = leadVehicle.Position.DistanceTo(followTarget);
            bool expired = nowMs >= mission.Score;

            // Before the Score deadline, the convoy keeps driving until the lead vehicle is inside
            // that radius.
            if (playerRecoveryDistance > arrivalDistance && !expired)
                return;

            // After the deadline, the lead may still settle up to ConquestLateSettleSlack beyond
            // the radius, with a negative slack treated as 0. Radius 15 with slack 20 accepts up
            // to 35 m; anything farther falls back to marching.
            if (playerRecoveryDistance > arrivalDistance + Math.Max(0f, config.ConquestLateSettleSlack))
            {
                StartFallbackToMarch(mission, context, $"too far from player ({playerRecoveryDistance:F1}m)");
                return;
            }

            // With no tracked ped there is no target to dismount at, so RelocateRivalSpot gets a
            // chance to supply one before the fallback.
            if (trackedPed == null)
            {
                if (RelocateRivalSpot(mission))
                    return;

                StartFallbackToMarch(mission, context, "could not spawn hidden destination anchor");
                return;
            }

            // On arrival at a tracked ped, the ped becomes the mission's Driver and its gang the
            // rival gang, and the convoy blips are cleared. Every living driver and occupant still
            // in a vehicle is then told to leave it.
            mission.Driver = trackedPed;
            mission.RivalGang = PedQuery.GetGangId(config, trackedPed);
            ClearBlips(mission);

            foreach (var slot in context.Slots)
            {
                if (slot.Driver != null && slot.Driver.Exists() && !slot.Driver.IsDead && slot.Driver.IsInVehicle())
                {
                    Function.Call(
                        Hash.TASK_LEAVE_VEHICLE,
                        slot.Driver.Handle,
                        slot.Driver.CurrentVehicle.Handle,
                        0);
                }

                foreach (var occupant in slot.Occupants)
                {
                    if (occupant != null && occupant.Exists() && !occupant.IsDead && occupant.IsInVehicle())
                    {
                        Function.Call(
                            Hash.TASK_LEAVE_VEHICLE,
                            occupant.Handle,
                            occupant.CurrentVehicle.Handle,
                            0);
                    }
                }
            }

            // Called right after the exit tasks are issued, without waiting for them to finish.
            StartEncounter(mission);
        }

        /// <summary>
        /// Tries a partial departure with the slots that already have a seated driver. It returns
        /// false with nothing changed when mission or context is null, when no slot qualifies, or
        /// when no qualifying slot is nearby or occupied. On success it trims the convoy to those
        /// slots, rebuilds their crews from who is actually seated and switches the flags to
        /// driving. It returns true even when the final completion attempt is rejected.
        /// </summary>
        private bool BeginMarch(ConquestMission mission, ConquestVehicleConvoyContext context, int nowMs, string reason)
        {
            if (mission == null || context == null)
                return false;

            var readySlots = context.Slots.Where(PredicateCache2.Instance.IsDrivenBySeatedDriver).ToList();
            bool anyReachable = readySlots.Any(PredicateCache2.Instance.IsNearbyOrOccupied);
            if (readySlots.Count == 0 || !anyReachable)
                return false;

            // Crew is every non-player mission ped, deduplicated by the handle key so a ped listed
            // twice is handled once. It is captured before the slots are trimmed.
            var crew = mission.EnumeratePeds()
                .Where(PredicateCache2.Instance.IsNonPlayerPed)
                .GroupBy(PredicateCache2.Instance.GetPedHandleIndex)
                .Select(PredicateCache2.Instance.FirstPedOfGroupC)
                .ToList();

            ClearWaitStates(mission, context);

            // Boarding machines in every slot, including slots about to be discarded, are set to a
            // null state and removed, so no ped keeps a boarding task.
            foreach (var slot in context.Slots)
            {
                foreach (var machine in slot.BoardingMachines)
                    machine.SetState(null);
                slot.BoardingMachines.Clear();
            }

            var boardedPassengers = new List<Ped>();
            var acceptedPassengerHandles = new HashSet<int>();

            foreach (var slot in readySlots)
            {
                CollectSeatedPed(slot.Driver, slot.Vehicle, boardedPassengers, acceptedPassengerHandles);

                // Occupants are pruned to those alive and inside this slot's vehicle.
                // OccupantSeats is rebuilt from their current seats in the same order, so both
                // lists stay aligned by index.
                var acceptedPassengers = slot.Occupants
                    .Where(ped => ped != null && ped.Exists() && !ped.IsDead && ped.IsInVehicle(slot.Vehicle))
                    .ToList();
                slot.Occupants.Clear();
                slot.Occupants.AddRange(acceptedPassengers);
                slot.OccupantSeats.Clear();
                foreach (var passenger in acceptedPassengers)
                {
                    slot.OccupantSeats.Add(passenger.SeatIndex);
                    CollectSeatedPed(passenger, slot.Vehicle, boardedPassengers, acceptedPassengerHandles);
                }
                // Every kept slot counts as ready, whatever its earlier readiness.
                slot.IsReady = true;
            }

            // Mission peds not seated in a kept vehicle are handed to ManagePedBehaviour, with
            // their tasks cleared first if they are on foot.
            foreach (var ped in crew)
            {
                if (acceptedPassengerHandles.Contains(ped.Handle))
                    continue;

                if (!ped.IsInVehicle())
                    ped.Task.ClearAll();
                ManagePedBehaviour(ped, false, true, false);
            }

            // Discarded slots lose their pickup blip, which is also removed from mission.Blips.
            // Their vehicle is dropped from spawnedVehicleHandles and released through
            // PedQuery.ReleaseVehicle, the same cleanup CompleteFallback does.
            foreach (var leftover in context.Slots.Except(readySlots).ToList())
            {
                if (leftover.PickupBlip != null)
                {
                    if (leftover.PickupBlip.Exists())
                        leftover.PickupBlip.Delete();
                    mission.Blips.Remove(leftover.PickupBlip);
                    leftover.PickupBlip = null;
                }

                if (leftover.Vehicle != null && leftover.Vehicle.Exists())
                {
                    spawnedVehicleHandles.Remove(leftover.Vehicle.Handle);
                    PedQuery.ReleaseVehicle(leftover.Vehicle, config, null, false);
                }
            }

            context.Slots.Clear();
            context.Slots.AddRange(readySlots);

            var leader = mission.Leader;
            // The current leader stays only if it was accepted as seated; otherwise the first kept
            // slot's driver leads. readySlots has at least one entry because of the earlier count
            // check.
            var driver = leader != null && leader.Exists() && acceptedPassengerHandles.Contains(leader.Handle)
                ? leader
                : readySlots[0].Driver;

            mission.Leader = driver;
            mission.Members.Clear();
            // Members are rebuilt from every accepted seated ped except the leader, in collection
            // order.
            foreach (var ped in boardedPassengers)
            {
                if (ped != null && ped.Exists() && !ped.IsPlayer && ped.Handle != driver.Handle)
                    mission.Members.Add(ped);
            }

            // These flags route the next UpdateConvoy calls. The boarding wait passes at once
            // because BoardDeadline is 0, and driving toward the tracked ped follows because
            // FollowingPlayer is false.
            context.PickupArrived = true;
            context.WaitingForPlayer = false;
            context.Driving = true;
            context.FollowingPlayer = false;
            context.BoardDeadline = 0;
            // Uses the same deadline rule as the player-started drive, at least 15 s from now.
            mission.Score = nowMs + Math.Max(15000, config.ConquestMarchTimeoutMs);
            SendPartialDepartureSms(mission);

            DebugUtils.Log(config, $"Conquest vehicle convoy for {mission.Event.Name}: {reason}; all {readySlots.Count} slots boarded, {boardedPassengers.Count} support passengers accepted");
            // If the player is already a passenger in a kept vehicle, completion is tried straight
            // away.
            if (IsPlayerInConvoyVehicle(context))
                CompleteConvoy(mission, context);
            return true;
        }

        /// <summary>
        /// Adds a ped to both collections only when it is alive, not the player, and seated in the
        /// given vehicle. HashSet.Add returns false for a handle already present, so a ped reached
        /// through two slots is added once.
        /// </summary>
        private static void CollectSeatedPed(
            Ped ped,
            Vehicle vehicle,
            List<Ped> boardedPassengers,
            HashSet<int> acceptedPassengerHandles)
        {
            // Because of short-circuit evaluation, the handle is recorded only after every other
            // check has passed.
            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer
                || vehicle == null || !vehicle.Exists() || !ped.IsInVehicle(vehicle)
                || !acceptedPassengerHandles.Add(ped.Handle))
                return;

            boardedPassengers.Add(ped);
        }

        /// <summary>
        /// Starts an exit from the vehicles. Setting FallingBackToMarch sends later UpdateConvoy
        /// calls straight to CompleteFallback. ExitMachines gets one leave-vehicle machine per
        /// living driver or occupant found in any vehicle. Slots and vehicles are left for
        /// CompleteFallback to release.
        /// </summary>
        private void StartFallbackToMarch(ConquestMission mission, ConquestVehicleConvoyContext context, string reason)
        {
            DebugUtils.Log(config, $"Conquest vehicle convoy for {mission.Event.Name} fell back: {reason}");
            SendFallbackSms(mission);
            context.FallingBackToMarch = true;
            context.ExitMachines.Clear();

            foreach (var slot in context.Slots)
            {
                var boarded = new List<Ped> { slot.Driver };
                boarded.AddRange(slot.Occupants);
                foreach (var ped in boarded)
                {
                    if (ped == null || !ped.Exists() || ped.IsDead || !ped.IsInVehicle())
                        continue;
                    // Each ped gets its own machine labelled dc_escape, starting in the
                    // LeaveVehicle2 state.
                    var machine = new PedStateMachine(ped, null, "dc_escape");
                    machine.SetState(new LeaveVehicle2(ped, 10000, true));
                    context.ExitMachines.Add(machine);
                }
            }
        }

        /// <summary>
        /// Advances every exit machine once per call and waits until all of them report done; with
        /// an empty list it finishes on the first call. It then removes pickup blips, releases slot
        /// vehicles, clears the convoy context and starts the march.
        /// </summary>
        private void CompleteFallback(ConquestMission mission, ConquestVehicleConvoyContext context, int nowMs)
        {
            bool done = true;
            foreach (var machine in context.ExitMachines)
            {
                machine.Update(DebugUtils.IsActive);
                if (!machine.IsStateDone())
                    done = false;
            }

            // Every machine has already been updated before this check, so one slow exit does not
            // stop the others from advancing.
            if (!done)
                return;

            foreach (var slot in context.Slots)
            {
                if (slot.PickupBlip != null)
                {
                    if (slot.PickupBlip.Exists())
                        slot.PickupBlip.Delete();
                    mission.Blips.Remove(slot.PickupBlip);
                    slot.PickupBlip = null;
                }

                if (slot.Vehicle != null && slot.Vehicle.Exists())
                {
                    spawnedVehicleHandles.Remove(slot.Vehicle.Handle);
                    PedQuery.ReleaseVehicle(slot.Vehicle, config, null, false);
                }
            }

            mission.ConvoyContext = null;
            StartMarch(mission, nowMs);
        }

        /// <summary>
        /// Stall detector for a slot driving to its pickup. The timer restarts whenever the vehicle
        /// moves more than 1.5 m from the stored position. After more than 8000 ms without such
        /// movement, a vehicle within 2.5 times the stop distance counts as arrived and true is
        /// returned. Otherwise the vehicle is relocated and retasked up to 4 times, then GaveUp is
        /// set; every other outcome returns false.
        /// </summary>
        private bool CheckVehicleProgress(ConquestMission mission, ConquestConvoyVehicleSlot slot, float stop, int nowMs)
        {
            // A LastPosTime of 0 marks a slot that is not yet tracked, so the first call seeds the
            // position and time.
            if (slot.LastPosTime == 0)
            {
                slot.LastPos = slot.Vehicle.Position;
                slot.LastPosTime = nowMs;
            }

            if (slot.Vehicle.Position.DistanceTo(slot.LastPos) > 1.5f)
            {
                slot.LastPos = slot.Vehicle.Position;
                slot.LastPosTime = nowMs;
            }

            // The drive order is refreshed on every call that TryDriveConvoyVehicle allows,
            // whether the vehicle is moving or not.
            if (TryDriveConvoyVehicle(slot, nowMs))
                DriveTo(slot.Driver, slot.Vehicle, slot.PickupPosition, stop, mission.Event.DriveSpeed, mission.Event.DrivingStyle, 0f, true);

            if ((nowMs - slot.LastPosTime) <= 8000)
                return false;

            float distance = slot.Vehicle.Position.DistanceTo(slot.PickupPosition);
            // With stop 8, anything within 20 m settles once the stall is detected.
            if (distance <= stop * 2.5f)
            {
                DebugUtils.Log(config, $"{mission.Event.Name} convoy: {slot.Vehicle.Handle} settled near pickup ({distance:F1}m)");
                return true;
            }

            // Retries 1 to 4 each relocate the vehicle, then re-issue the drive or re-seat the
            // driver. They reset the stall timer, so the next check waits another 8 s.
            if (slot.StuckRetries < 4)
            {
                slot.StuckRetries++;
                DebugUtils.Log(config, $"{mission.Event.Name} convoy: {slot.Vehicle.Handle} stuck at {distance:F1}m (retry {slot.StuckRetries}/4)");

                // Remember driver state before clearAll
                bool wasDriving = slot.Driver.IsInVehicle() && slot.Driver.CurrentVehicle?.Handle == slot.Vehicle.Handle;
                TryRelocateVehicle(slot.Vehicle);
                slot.Driver.Task.ClearAll();
                if (wasDriving)
                {
                    DriveTo(slot.Driver, slot.Vehicle, slot.PickupPosition, stop, mission.Event.DriveSpeed, mission.Event.DrivingStyle, 0f, true);
                }
                else
                {
                    PedVehicleActions.SeatPedInVehicle(slot.Driver, slot.Vehicle, VehicleSeat.Driver, 10000, 1f);
                }
                slot.LastDriveCommandTime = nowMs;
                slot.LastPos = slot.Vehicle.Position;
                slot.LastPosTime = nowMs;
                return false;
            }

            // After the fourth retry has failed, GaveUp is set and false is returned; UpdateConvoy
            // reads GaveUp and treats the slot as unreachable.
            slot.GaveUp = true;
            return false;
        }

        /// <summary>
        /// True only when the living player sits in a seat other than the driver's in a vehicle
        /// that belongs to a slot. A player driving a slot vehicle gets false and goes through the
        /// ride-along path instead.
        /// </summary>
        private static bool IsPlayerInConvoyVehicle(ConquestVehicleConvoyContext context)
        {
            var player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead)
                return false;

            if (!player.IsInVehicle() || player.SeatIndex == VehicleSeat.Driver)
                return false;

            var playerVeh = player.CurrentVehicle;
            if (playerVeh == null || !playerVeh.Exists())
                return false;

            return context.Slots.Any(s => s.Vehicle != null && s.Vehicle == playerVeh);
        }

        /// <summary>
        /// Finishes the convoy once the player rides along. It returns false when convoyFilter is
        /// unset, when context is null, or when convoyFilter rejects the context. Only on
        /// acceptance are the blips, group, machines and vehicle tracking cleared, ConvoyContext
        /// set to null and CombatTask set to Slot.Step8Alt.
        /// </summary>
        private bool CompleteConvoy(ConquestMission mission, ConquestVehicleConvoyContext context)
        {
            if (convoyFilter == null || context == null)
                return false;

            // PedQuery.ReleaseHandle and the callback run on every attempt, even when convoyFilter then
            // rejects. Because UpdateConvoy retries each tick, they can run many times before
            // completion.
            foreach (var ped in mission.EnumeratePeds())
            {
                if (ped != null && ped.Exists())
                    PedQuery.ReleaseHandle(ped.Handle);
            }

            completionCallback?.Invoke();
            if (!convoyFilter(context))
                return false;

            ClearBlips(mission);
            GroupFormationUtils.SafeDelete(mission.Group);
            mission.Group = null;
            mission.Machines.Clear();
            // Here vehicles are only removed from spawnedVehicleHandles. Unlike the fallback
            // paths, they are not passed to PedQuery.ReleaseVehicle.
            foreach (var slot in context.Slots)
            {
                if (slot.Vehicle != null && slot.Vehicle.Exists())
                    spawnedVehicleHandles.Remove(slot.Vehicle.Handle);
            }
            mission.ConvoyContext = null;
            mission.CombatTask = Slot.Step8Alt;
            DebugUtils.Log(config, $"{mission.Event.Name} convoy arrival: opening systemic reaction");
            return true;
        }

        /// <summary>
        /// Picks the nearest slot passing IsSeatedAtArrival and checks it against a contact range
        /// of PhoneDriveByPickupDistance floored at 5 m (a configured 3 gives 5). It returns false
        /// when the player is absent, dead or in a vehicle, or no such slot is in range. Every
        /// in-range call returns true, whether it tasks the player or only shows a message, and
        /// that suppresses the caller's fallback message.
        /// </summary>
        private bool TryPhonePickup(ConquestVehicleConvoyContext context)
        {
            var player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead || player.IsInVehicle())
                return false;

            var targetSlot = context.Slots
                .Where(PredicateCache2.Instance.IsSeatedAtArrival)
                .OrderBy(s => s.Vehicle.Position.DistanceTo(player.Position))
                .FirstOrDefault();
            if (targetSlot == null)
                return false;

            float contactRange = Math.Max(5f, config.PhoneDriveByPickupDistance);
            if (targetSlot.Vehicle.Position.DistanceTo(player.Position) > contactRange)
                return false;

            // Control 19 is read on control groups 0 and 2, and a press on either counts.
            bool leftPhoneDown = Function.Call<bool>(Hash.IS_CONTROL_PRESSED, 0, 19)
                || Function.Call<bool>(Hash.IS_CONTROL_PRESSED, 2, 19);
            if (leftPhoneDown)
            {
                // The player is tasked into the slot's PlayerSeat with an 8000 ms timeout only
                // when IsPlayerSeatFree; if the seat is taken, a press shows a message instead.
                if (IsPlayerSeatFree(targetSlot))
                {
                    Function.Call(
                        Hash.TASK_ENTER_VEHICLE,
                        player.Handle,
                        targetSlot.Vehicle.Handle,
                        8000,
                        (int)targetSlot.PlayerSeat,
                        2f,
                        1,
                        0);
                }
                else
                {
                    SayPhoneMessage(LocalizationUtils.Pick(
                        "No safe seat for the player right now.",
                        "No hay un asiento seguro para el jugador ahora mismo.",
                        config.Language));
                }
                return true;
            }

            SayPhoneMessage(LocalizationUtils.Pick(
                "Get closer for pickup, then hold LEFT ALT to phone the convoy.",
                "Acercate al camioneto y manten ALT IZQ para llamarlo.",
                config.Language));
            return true;
        }

        /// <summary>
        /// A seat of None counts as not free. Otherwise the seat is free when nobody, or a ped that
        /// no longer exists, is on it.
        /// </summary>
        private static bool IsPlayerSeatFree(ConquestConvoyVehicleSlot slot)
        {
            if (slot?.Vehicle == null || !slot.Vehicle.Exists() || slot.PlayerSeat == VehicleSeat.None)
                return false;

            var seatPed = slot.Vehicle.GetPedOnSeat(slot.PlayerSeat);
            return seatPed == null || !seatPed.Exists();
        }

        /// <summary>
        /// Gives pickup feedback for the nearest slot passing HasArrivedWithDriver. Its driver
        /// speaks a greeting once per convoy when the player comes within contact range.
        /// ConfigureVehicleForPickup is repeated while the player stays within twice that range.
        /// </summary>
        private void UpdatePhonePickup(ConquestVehicleConvoyContext context, int nowMs)
        {
            var player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead)
                return;

            var targetSlot = context.Slots
                .Where(PredicateCache2.Instance.HasArrivedWithDriver)
                .OrderBy(s => s.Vehicle.Position.DistanceTo(player.Position))
                .FirstOrDefault();
            if (targetSlot == null)
                return;

            float contactRange = Math.Max(5f, config.PhoneDriveByPickupDistance);
            float distance = targetSlot.Vehicle.Position.DistanceTo(player.Position);
            if (!context.PickupGreetingPlayed && distance <= contactRange)
            {
                context.PickupGreetingPlayed = true;
                SpeakPickupLine(targetSlot.Driver, player);
            }

            if (distance <= contactRange * 2f && nowMs >= context.NextPickupHornTime)
            {
                ConfigureVehicleForPickup(targetSlot.Vehicle);
                // random.Next(900) yields 0 to 899, so the next repeat comes 2500 to 3399 ms
                // later.
                context.NextPickupHornTime = nowMs + 2500 + random.Next(900);
            }
        }

        /// <summary>
        /// A cruise at speed 0 keeps each driver tasked in the vehicle while holding it in place.
        /// Slots with a dead or missing driver or a missing vehicle are skipped.
        /// </summary>
        private static void CruiseAllDrivers(ConquestVehicleConvoyContext context)
        {
            foreach (var slot in context.Slots)
            {
                if (slot.Driver != null && slot.Driver.Exists() && !slot.Driver.IsDead && slot.Vehicle != null && slot.Vehicle.Exists())
                    slot.Driver.Task.CruiseWithVehicle(slot.Vehicle, 0.0f, VehicleDrivingFlags.FollowTraffic | VehicleDrivingFlags.YieldToPeds);
            }
        }
    }
}
