/*
 * Runs the convoy for each tick. A companion ped drives the convoy vehicle, and two control
 * presses toggle driving and cycle a four-entry style table of speed, flags and labels. Extra
 * convoy slot vehicles chase the player using the same style. Nearby peds are seated in the
 * player's vehicle, in vehicles claimed earlier in the same pass, or in free vehicles they then
 * drive, and any left over are held as followers. Per-ped state machines carry these tasks, while
 * temporaryVehicleLocks, followerData and FollowerActive keep per-handle state between calls.
 * EndConvoy tears the convoy down and resets its fields, and a throttled pass picks each
 * follower's combat mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractEngine.GTA.Fsm;
using StateBase = InteractEngine.GTA.Fsm.StateBase;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class ConvoyController
    {
        /// <summary>
        /// The order of steps matters. Participant checks come first, then chatter, then hand-offs
        /// to UpdateModeProgress for mode Two in the Busy phase and for an engaged mode Three. Key
        /// handling, status text and the waypoint-arrival check follow, in that order.
        /// </summary>
        private void ProcessDriverTick(Ped player)
        {
            // IsReadyCheck is optional. When it is set and returns true, nothing below runs, not
            // even the chatter or the status text.
            if (IsReadyCheck != null && IsReadyCheck())
            {
                return;
            }

            Vehicle vehicle = convoyVehicle;
            Ped driver = convoyDriver;

            // The snapshot of player, vehicle and driver is checked as a whole. A missing, dead or
            // undriveable participant makes this tick do nothing, and this method does not end the
            // convoy in that case.
            if (player == null || !player.Exists() || player.IsDead || vehicle == null || !vehicle.Exists() || !vehicle.IsDriveable
                || driver == null || !driver.Exists() || driver.IsDead)
            {
                return;
            }

            UpdateVehicleChatter(player, vehicle);

            // While command Two is in the Busy phase, the tick hands off to UpdateModeProgress and skips all key
            // handling and status text.
            if (PendingCommand == ApproachMode.Two && convoyPhase == ConvoyPhase.Busy)
            {
                UpdateModeProgress(player, vehicle, driver);
                return;
            }

            // Mode Three hands off only while the driver's machine is currently in a ShopRobbery
            // state that reports IsEngaged.
            if (PendingCommand == ApproachMode.Three && GetOrCreateStateMachine(driver).CurrentState is global::Interactions2.ShopRobbery conquestMissionState && conquestMissionState.IsEngaged)
            {
                UpdateModeProgress(player, vehicle, driver);
                return;
            }

            // Key handling needs the player in a non-driver seat and the companion in the driver
            // seat of the convoy vehicle. Otherwise the tick ends before any status text is shown.
            if (player.SeatIndex == VehicleSeat.Driver || !driver.IsInVehicle(vehicle) || driver.SeatIndex != VehicleSeat.Driver)
            {
                return;
            }

            // These values are read once, before the key presses below change IsDriving or
            // convoyRole. The ambush test and the later hand-off therefore use the state from the
            // start of the tick.
            bool available = IsAvailable();
            bool inAmbush = IsInAmbushState(driver);
            bool handOver = IsExtendedMode(PendingCommand);

            // The first control toggles IsDriving. Turning it on clears ArrivalTicks and the
            // waiting flag, marks an unfinished BoardAndCruiseState done unless the command is
            // OneAlt, and plays a speech line from the player.
            if (available && Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, 175))
            {
                IsDriving = !IsDriving;
                if (IsDriving)
                {
                    ArrivalTicks = 0;
                    IsWaitingDriver = false;
                    if (PendingCommand != ApproachMode.OneAlt)
                    {
                        CompleteCurrentState(driver);
                    }

                    Function.Call(Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE, player.Handle, StringTable.Blw(), StringTable.aLn());
                }
                else if (PendingCommand == ApproachMode.TwoAlt)
                {
                    // For TwoAlt, switching driving off means heading for the waypoint blip. If no
                    // blip exists, IsDriving is forced back on and a localized ticker is posted,
                    // so the press has no net effect.
                    if (!TrySetWaypointFromMarker())
                    {
                        IsDriving = true;
                        Notification.PostTicker(LocalizationUtils.Pick(StringTable.BKh(), StringTable.BKI(), config?.Language), false, true);
                    }
                }
                else
                {
                    // With the wait flag cleared, ApplyDrivingTask below falls through to plain
                    // cruising at the style speed, unless its ThreeAlt pickup branch applies.
                    IsWaitingDriver = false;
                }

                // No new task is issued while the driver is in an ambush state. Mode Two issues a
                // task only when driving was just turned on, and resets tracking either way. Other
                // modes always reapply the task so that the new IsDriving value takes effect.
                if (!inAmbush)
                {
                    if (PendingCommand == ApproachMode.Two)
                    {
                        if (IsDriving)
                        {
                            ApplyDrivingTask(driver, vehicle);
                        }

                        ResetTracking();
                    }
                    else
                    {
                        ApplyDrivingTask(driver, vehicle);
                    }
                }
            }

            // The second control cycles convoyRole as ((int)role + 1) % 4, so role 3 wraps to 0.
            // The new style is applied at once only when not ambushed, not driving and not in mode
            // Two. Otherwise it is used at the next ApplyDrivingTask call.
            if (available && Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, 174))
            {
                convoyRole = (DrivingStyle2)(((int)convoyRole + 1) % 4);
                if (!inAmbush && !IsDriving && PendingCommand != ApproachMode.Two)
                {
                    ApplyDrivingTask(driver, vehicle);
                }
            }

            // LocalizationUtils.Pick chooses between the two variants by config.Language. When not
            // available, only the status text with a suffix is shown. Otherwise the line combines
            // the style label (Item3 or Item4), the title, the mode text and an on/off marker for
            // IsDriving.
            if (!available)
            {
                string instructionLabel = GetStatusText();
                ShowNotification(LocalizationUtils.Pick(instructionLabel + StringTable.BlX(), instructionLabel + StringTable.Blx(), config?.Language));
            }
            else
            {
                var drivingStyle = GetDrivingStyle(convoyRole);
                // The flag passed to GetStatusText is true for any normalized language other than
                // the one StringTable.LH() returns.
                bool showEnglishMode = LocalizationUtils.Normalize(config?.Language) != StringTable.LH();
                string driveMode = GetStatusText(showEnglishMode);
                string driverActionLabel = GetTitle();
                ShowNotification(LocalizationUtils.Pick(
                    StringTable.BlY() + drivingStyle.Item3 + StringTable.Bly() + driverActionLabel + StringTable.TextSlot51() + driveMode + StringTable.BlZ() + (IsDriving ? StringTable.BMA() : StringTable.Blz()),
                    StringTable.BlY() + drivingStyle.Item4 + StringTable.Bly() + driverActionLabel + StringTable.TextSlot51() + driveMode + StringTable.BlZ() + (IsDriving ? StringTable.BMa() : StringTable.BJu()),
                    config?.Language));
            }

            // The status text is still shown on the tick that hands off to UpdateModeProgress.
            if (handOver)
            {
                // This hand-off comes after the status text, so the text still updates on these
                // ticks, but the arrival check below is skipped.
                UpdateModeProgress(player, vehicle, driver);
                return;
            }

            // Arrival at the waypoint: once the vehicle is within 10 m of DriveDestination,
            // waiting ends and driving resumes, so the driver's DriveTo task is replaced by
            // cruising.
            if (IsWaitingDriver && vehicle.Position.DistanceTo(DriveDestination) <= 10f)
            {
                IsWaitingDriver = false;
                IsDriving = true;
                ApplyDrivingTask(driver, vehicle);
            }
        }

        /// <summary>
        /// Picks one task by priority. While IsDriving, it cruises with speed 0 and the style's
        /// flags. For ThreeAlt with a DefaultAlt config and a Coordinator, it drives to the pickup
        /// point. While waiting, it drives to DriveDestination. In any other case it cruises at the
        /// style's speed.
        /// </summary>
        private void ApplyDrivingTask(Ped driver, Vehicle vehicle)
        {
            if (driver == null || !driver.Exists() || vehicle == null || !vehicle.Exists())
            {
                return;
            }

            var drivingStyle = GetDrivingStyle(convoyRole);
            if (IsDriving)
            {
                // Speed 0 is passed here, not the style speed that the final cruising call uses.
                driver.Task.CruiseWithVehicle(vehicle, 0f, drivingStyle.Item2);
                return;
            }

            if (PendingCommand == ApproachMode.ThreeAlt && ConfigState == PedRole.DefaultAlt && Coordinator != null)
            {
                DebugUtils.Log(config, string.Format(StringTable.BMB(), convoyRole, drivingStyle.Item1));
                driver.Task.DriveTo(vehicle, Coordinator.PickupPoint.Position, 8f, drivingStyle.Item2, drivingStyle.Item1);
                return;
            }

            DebugUtils.Log(config, string.Format(StringTable.BMb(), convoyRole, drivingStyle.Item1, IsWaitingDriver));

            if (IsWaitingDriver)
            {
                driver.Task.DriveTo(vehicle, DriveDestination, 8f, drivingStyle.Item2, drivingStyle.Item1);
                return;
            }

            driver.Task.CruiseWithVehicle(vehicle, drivingStyle.Item1, drivingStyle.Item2);
        }

        /// <summary>
        /// Maps a style to (speed, driving flags, label, label). Standard gives 10, Extended 32 and
        /// ExtendedAlt 42. Any other value falls to the default of 20 with the same flags as
        /// Standard.
        /// </summary>
        private static global::System.ValueTuple<float, VehicleDrivingFlags, string, string> GetDrivingStyle(DrivingStyle2 style)
        {
            return style switch
            {
                DrivingStyle2.Standard => new global::System.ValueTuple<float, VehicleDrivingFlags, string, string>(10f, (VehicleDrivingFlags)35, StringTable.BMC(), StringTable.BMc()),
                DrivingStyle2.Extended => new global::System.ValueTuple<float, VehicleDrivingFlags, string, string>(32f, (VehicleDrivingFlags)786599, StringTable.BMD(), StringTable.BMd()),
                DrivingStyle2.ExtendedAlt => new global::System.ValueTuple<float, VehicleDrivingFlags, string, string>(42f, (VehicleDrivingFlags)786484, StringTable.BME(), StringTable.BMe()),
                _ => new global::System.ValueTuple<float, VehicleDrivingFlags, string, string>(20f, (VehicleDrivingFlags)35, StringTable.BMF(), StringTable.BMf())
            };
        }

        /// <summary>
        /// Only an unfinished BoardAndCruiseState is marked done. Any other current state is left
        /// untouched.
        /// </summary>
        private void CompleteCurrentState(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return;
            }

            if (GetOrCreateStateMachine(ped).CurrentState is global::Interactions2.BoardAndCruiseState state && !state.IsDone)
            {
                state.IsDone = true;
            }
        }

        /// <summary>
        /// Both outcomes write IsWaitingDriver, so a missing blip also clears an earlier wait. When
        /// the first blip with info id 8 exists, its coordinates become DriveDestination.
        /// </summary>
        private bool TrySetWaypointFromMarker()
        {
            int waypoint = Function.Call<int>(Hash.GET_FIRST_BLIP_INFO_ID, 8);
            if (Function.Call<bool>(Hash.DOES_BLIP_EXIST, waypoint))
            {
                DriveDestination = Function.Call<Vector3>(Hash.GET_BLIP_INFO_ID_COORD, waypoint);
                IsWaitingDriver = true;
                return true;
            }

            IsWaitingDriver = false;
            return false;
        }

        /// <summary>
        /// TryGetValue is used, so no machine is created for this check. A ped counts as busy only
        /// while its machine runs an unfinished EnterVehicleState or ChaseByVehicleState.
        /// </summary>
        private bool IsPedBusy(Ped ped)
        {
            StateBase state = stateMachines.TryGetValue(ped.Handle, out PedStateMachine machine) ? machine.CurrentState : null;
            return state != null && !state.IsDone && (state is global::Interactions2.EnterVehicleState || state is global::Interactions2.ChaseByVehicleState);
        }

        /// <summary>
        /// Each ped is tried in order: a free seat in the player's vehicle, a seat in a vehicle
        /// claimed earlier in this pass, then a free vehicle within 25 m that the ped drives after
        /// the player. reservedVehicles starts with the player's vehicle and is passed to
        /// FindFreeVehicle to exclude taken vehicles. Peds left without a seat go to
        /// ReleaseUnseatedPeds.
        /// </summary>
        private void AssignNearbyPedsToSeats(Ped player)
        {
            // The assignment is skipped entirely while DriveSource.IsHoldingPlayer() holds.
            if (DriveSource != null && DriveSource.IsHoldingPlayer())
            {
                // While DriveSource.IsHoldingPlayer() is true, no seat work is done.
                return;
            }

            Vehicle playerVehicle = player.CurrentVehicle;
            HashSet<int> reservedVehicles = new HashSet<int>();
            if (playerVehicle != null && playerVehicle.Exists())
            {
                reservedVehicles.Add(playerVehicle.Handle);
            }

            // The companion driver is chosen first, so the driver seat is claimed before
            // passengers fill seats. That ped is then skipped in the loop.
            Ped companionDriver = AssignCompanionDriver(player, playerVehicle);
            bool playerDrives = player.SeatIndex == VehicleSeat.Driver;
            List<Ped> unseatedPeds = new List<Ped>();
            List<Vehicle> claimedVehicles = new List<Vehicle>();

            foreach (Ped ped in nearbyPeds)
            {
                // Skips peds that are gone, dead, seated, allied, tracked or the companion. By
                // operator precedence, engaged peds are skipped only while the player is not
                // driving.
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsInVehicle() || IsAlreadyAllied(ped)
                    || TrackedHandles.Contains(ped.Handle) || IsEngaged(ped) && !playerDrives
                    || companionDriver != null && ped.Handle == companionDriver.Handle)
                {
                    continue;
                }

                // For example, with the player in a model reporting four seats, peds take
                // whichever of seats 0, 1 and 2 are still free. The next ped falls through to
                // claimed vehicles, then to a new free vehicle.
                VehicleSeat seat = playerVehicle != null && playerVehicle.Exists() ? FindFreeSeat(playerVehicle) : VehicleSeat.None;
                if (seat != VehicleSeat.None)
                {
                    GetOrCreateStateMachine(ped).SetState(new global::Interactions2.EnterVehicleState(ped, playerVehicle, seat));
                    continue;
                }

                // A vehicle claimed earlier in this pass is tried before a new search, so later
                // peds ride as passengers of an earlier chaser.
                if (TryFindSeatInVehicles(claimedVehicles, out Vehicle claimedVehicle, out VehicleSeat claimedSeat))
                {
                    GetOrCreateStateMachine(ped).SetState(new global::Interactions2.EnterVehicleState(ped, claimedVehicle, claimedSeat));
                    DebugUtils.Log(config, string.Format(StringTable.BMG(), ped.Handle, claimedVehicle.Handle));
                    continue;
                }

                Vehicle freeVehicle = FindFreeVehicle(ped.Position, 25f, reservedVehicles);
                if (freeVehicle != null)
                {
                    reservedVehicles.Add(freeVehicle.Handle);
                    claimedVehicles.Add(freeVehicle);
                    // The claimant chases the player with no driving-parameter delegate, unlike
                    // convoy slots, which pass GetDrivingParameters.
                    GetOrCreateStateMachine(ped).SetState(new global::Interactions2.ChaseByVehicleState(ped, freeVehicle, player, null, null));
                    DebugUtils.Log(config, string.Format(StringTable.BMg(), ped.Handle, freeVehicle.Handle));
                    continue;
                }

                unseatedPeds.Add(ped);
            }

            if (unseatedPeds.Count > 0)
            {
                ReleaseUnseatedPeds(unseatedPeds, player);
            }
        }

        /// <summary>
        /// Runs only when the player is not driving and the driver seat is free. The seat is
        /// reserved before any state is set, and if reservation fails, null is returned and nobody
        /// is assigned. FollowerActive for the chosen passenger is set to false before its
        /// EnterVehicleState is installed.
        /// </summary>
        private Ped AssignCompanionDriver(Ped player, Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists() || player.SeatIndex == VehicleSeat.Driver
                || !PedQuery.IsSeatFree(vehicle, VehicleSeat.Driver))
            {
                return null;
            }

            Ped passenger = FindPassengerFor(vehicle);
            if (passenger == null)
            {
                return null;
            }

            if (!PedQuery.TryReserveSeat(vehicle, VehicleSeat.Driver))
            {
                return null;
            }

            FollowerActive[passenger.Handle] = false;
            GetOrCreateStateMachine(passenger).SetState(new global::Interactions2.EnterVehicleState(passenger, vehicle, VehicleSeat.Driver));
            DebugUtils.Log(config, string.Format(StringTable.BMH(), passenger.Handle));
            return passenger;
        }

        /// <summary>
        /// Uses the skip filters of AssignNearbyPedsToSeats plus busy and ambush checks, and
        /// returns true at the first ped that passes. It does not exclude the companion driver, and
        /// it treats a missing player as not driving.
        /// </summary>
        private bool HasPedsToAssign(Ped player)
        {
            bool playerDrives = player != null && player.Exists() && player.SeatIndex == VehicleSeat.Driver;

            foreach (Ped ped in nearbyPeds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsInVehicle()
                    || IsPedBusy(ped) || IsAlreadyAllied(ped) || IsPedInvolvedInAmbush(ped) || TrackedHandles.Contains(ped.Handle)
                    || IsEngaged(ped) && !playerDrives)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Without DriveSource, every unseated ped is held as a follower and IsDropped is set at
        /// once. With DriveSource the choice is handed to AskAboutSeatlessCrew: one callback holds
        /// the peds, the other only sets IsDropped.
        /// </summary>
        private void ReleaseUnseatedPeds(List<Ped> peds, Ped player)
        {
            if (DriveSource == null)
            {
                foreach (Ped ped in peds)
                {
                    HoldFollower(ped);
                }

                IsDropped = true;
                return;
            }

            DriveSource.AskAboutSeatlessCrew(() =>
            {
                foreach (Ped ped in peds)
                {
                    HoldFollower(ped);
                }
            }, () =>
            {
                IsDropped = true;
            });
        }

        /// <summary>
        /// Speech, a localized message with duration argument 5000, holding as a follower and
        /// setting IsDropped run in that order. A missing or dead ped skips all of them.
        /// </summary>
        private void AnnounceConvoyStart(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }

            PedSpeech.PlaySpeech(ped, StringTable.aSv(), StringTable.kF());
            NotificationHelper.ShowLocalizedMessage(
                config,
                StringTable.BMh(),
                StringTable.BMI(),
                5000);

            HoldFollower(ped);
            IsDropped = true;
        }

        /// <summary>
        /// Runs ReassignPed for every nearby ped. CheckConvoyValidity calls it right after ending
        /// the convoy.
        /// </summary>
        private void NotifyAllPeds(Ped player)
        {
            foreach (Ped ped in nearbyPeds)
            {
                ReassignPed(ped, player);
            }
        }

        /// <summary>
        /// Peds already chasing or leaving are left alone. A seated ped is made to leave through
        /// LeaveVehicle2. If it is the convoy driver and IsParking is false, the whole convoy ends
        /// first, and a ped in the driver seat also gets a 12000 ms lock on its vehicle. A ped on
        /// foot that was entering a vehicle switches to following the player.
        /// </summary>
        private void ReassignPed(Ped ped, Ped player)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }

            StateBase state = stateMachines.TryGetValue(ped.Handle, out PedStateMachine machine)
                ? machine.CurrentState
                : null;
            if (state is global::Interactions2.ChaseByVehicleState or global::Interactions2.LeaveVehicle2)
            {
                return;
            }

            if (ped.IsInVehicle())
            {
                // EndConvoy nulls convoyDriver, so the steps after this use the ped directly.
                if (IsConvoyDriver(ped) && !IsParking)
                {
                    EndConvoy(false);
                }

                if (ped.SeatIndex == VehicleSeat.Driver)
                {
                    LockVehicleTemporarily(ped, ped.CurrentVehicle);
                }

                FollowerActive[ped.Handle] = false;
                GetOrCreateStateMachine(ped).SetState(new global::Interactions2.LeaveVehicle2(ped, 8000, true));
                DebugUtils.Log(config, string.Format(StringTable.BMi(), ped.Handle, ped.SeatIndex));
                return;
            }

            if (state is global::Interactions2.EnterVehicleState)
            {
                FollowerActive[ped.Handle] = false;
                StartFollowing(ped, player);
            }
        }

        private bool IsConvoyDriver(Ped ped)
        {
            return convoyDriver != null && convoyDriver.Exists() && ped != null && ped.Handle == convoyDriver.Handle;
        }

        /// <summary>
        /// Iterates from last to first so that RemoveAt does not skip entries. Slots whose driver
        /// or vehicle is gone are dropped and occupied slots are skipped. Every other slot gets its
        /// own machine on demand, a fresh ChaseByVehicleState whenever its state is empty or done,
        /// and one Update. Losing the main convoy vehicle releases every slot.
        /// </summary>
        private void UpdateConvoySlots(Ped player)
        {
            if (convoySlots.Count == 0)
            {
                return;
            }

            if (convoyVehicle == null || !convoyVehicle.Exists())
            {
                ReleaseConvoySlots(false);
                return;
            }

            // Mode Two in the Busy phase pauses the slots without releasing them, as
            // ProcessDriverTick does for the main driver.
            if (PendingCommand == ApproachMode.Two && convoyPhase == ConvoyPhase.Busy)
            {
                return;
            }

            for (int index = convoySlots.Count - 1; index >= 0; index--)
            {
                ConvoySlotContext slotContext = convoySlots[index];
                Ped driver = slotContext?.Slot?.Driver;
                Vehicle vehicle = slotContext?.Slot?.Vehicle;
                if (driver == null || !driver.Exists() || driver.IsDead || vehicle == null || !vehicle.Exists() || !vehicle.IsDriveable)
                {
                    convoySlots.RemoveAt(index);
                    continue;
                }

                if (slotContext.IsOccupied)
                {
                    continue;
                }

                if (slotContext.Machine == null)
                {
                    slotContext.Machine = new PedStateMachine(driver, null, StringTable.BgA());
                }

                StateBase state = slotContext.Machine.CurrentState;
                if (state == null || state.IsDone)
                {
                    // The delegate returns speed and flags for convoyRole at the time it is
                    // called, not the role at creation.
                    slotContext.Machine.SetState(new global::Interactions2.ChaseByVehicleState(driver, vehicle, player, GetDrivingParameters, null));
                }

                slotContext.Machine.Update(DebugUtils.IsActive);
            }
        }

        /// <summary>
        /// Returns the first two members of the current style, for example (32, its flags) for
        /// Extended.
        /// </summary>
        private global::System.ValueTuple<float, VehicleDrivingFlags> GetDrivingParameters()
        {
            var drivingStyle = GetDrivingStyle(convoyRole);
            return new global::System.ValueTuple<float, VehicleDrivingFlags>(drivingStyle.Item1, drivingStyle.Item2);
        }

        /// <summary>
        /// The list is cleared in every case. Unoccupied slots have their machine state set to
        /// null. With keepOccupants false, the driver and occupants not in nearbyPeds are told to
        /// leave any vehicle and are released where they stand. Each slot vehicle still present is
        /// released with false as its last argument, while EndConvoy passes true for the main
        /// vehicle.
        /// </summary>
        private void ReleaseConvoySlots(bool keepOccupants)
        {
            foreach (var slotContext in convoySlots)
            {
                ConquestConvoyVehicleSlot slot = slotContext?.Slot;
                if (slot == null)
                {
                    continue;
                }

                if (!slotContext.IsOccupied)
                {
                    slotContext.Machine?.SetState(null);
                }

                if (!keepOccupants)
                {
                    List<Ped> npcsToReleaseList = new List<Ped>();
                    if (slot.Driver != null)
                    {
                        npcsToReleaseList.Add(slot.Driver);
                    }

                    if (slot.Occupants != null)
                    {
                        npcsToReleaseList.AddRange(slot.Occupants);
                    }

                    foreach (Ped ped in npcsToReleaseList)
                    {
                        // Peds that also appear in nearbyPeds are not released here.
                        if (ped == null || !ped.Exists() || ped.IsDead || nearbyPeds.Contains(ped))
                        {
                            continue;
                        }

                        if (ped.IsInVehicle())
                        {
                            ped.Task.LeaveVehicle(LeaveVehicleFlags.None);
                        }
                        PedQuery.ReleasePed(ped, ped.Position, false, false, config, null, VehicleSeat.None, true, false, false, false, false, false, null, false);
                    }
                }

                if (slot.Vehicle != null && slot.Vehicle.Exists())
                {
                    PedQuery.ReleaseVehicle(slot.Vehicle, config, null, false);
                }
            }

            convoySlots.Clear();
        }

        /// <summary>
        /// Slots are released first, then the main vehicle, then the convoy fields are reset to
        /// defaults, followed by ResetAmbush and ResetState(true). keepVehicle true leaves the
        /// vehicle unreleased but still drops the reference.
        /// </summary>
        private void EndConvoy(bool keepVehicle = false)
        {
            ReleaseConvoySlots(false);

            bool driverHasOwner = convoyDriver != null && convoyDriver.Exists() && PedQuery.FindInteraction(convoyDriver) != null;
            // The convoy vehicle is handed back only when the driver, if present, has no result
            // from PedQuery.FindInteraction.
            if (!keepVehicle && !driverHasOwner && convoyVehicle != null && convoyVehicle.Exists())
            {
                PedQuery.ReleaseVehicle(convoyVehicle, config, null, true);
            }

            convoyVehicle = null;
            convoyDriver = null;
            DriverSeat = 0;
            IsDropped = false;
            IsDriving = false;
            IsParking = false;
            ArrivalTicks = 0;
            IsWaitingDriver = false;
            PendingCommand = ApproachMode.Zero;
            ResetAmbush();
            ResetState(true);
        }

        /// <summary>
        /// The expiry is 12000 ms of game time ahead; for example, at GameTime 50000 the lock lasts
        /// until 62000. Event blocking is turned on here, and ReleaseExpiredLocks turns it off.
        /// </summary>
        private void LockVehicleTemporarily(Ped ped, Vehicle vehicle)
        {
            if (ped == null || !ped.Exists())
            {
                return;
            }

            temporaryVehicleLocks[ped.Handle] = (vehicle, Game.GameTime + 12000);
            ped.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);
        }

        /// <summary>
        /// True only before the expiry. A stale entry stops counting even before
        /// ReleaseExpiredLocks removes it.
        /// </summary>
        private bool IsPedLocked(Ped ped)
        {
            return ped != null
                && temporaryVehicleLocks.TryGetValue(ped.Handle, out var lockEntry)
                && Game.GameTime < lockEntry.Item2;
        }

        /// <summary>
        /// Each handle is looked up only in nearbyPeds, so a locked ped that is no longer nearby
        /// counts as gone and its lock expires. Live locks have event blocking reapplied on every
        /// call. Removals are gathered and done after the loop because a Dictionary cannot be
        /// changed while it is enumerated.
        /// </summary>
        private void ReleaseExpiredLocks(Ped player)
        {
            if (temporaryVehicleLocks.Count == 0)
            {
                return;
            }

            List<int> expiredHandles = null;
            foreach (var lockEntry in temporaryVehicleLocks)
            {
                Ped ped = nearbyPeds.FirstOrDefault(p => p != null && p.Exists() && p.Handle == lockEntry.Key);
                Vehicle vehicle = lockEntry.Value.Item1;
                // A lock ends when the ped is gone, dead or seated in another vehicle, when time
                // runs out, or when the player is on foot more than 7 m from the locked vehicle.
                if (ped == null
                    || !ped.Exists()
                    || ped.IsDead
                    || ped.IsInVehicle() && !ped.IsInVehicle(vehicle)
                    || Game.GameTime >= lockEntry.Value.Item2
                    || player != null && player.Exists() && !player.IsInVehicle() && vehicle != null && vehicle.Exists() && player.Position.DistanceTo(vehicle.Position) > 7f)
                {
                    (expiredHandles ??= new List<int>()).Add(lockEntry.Key);
                    // Event blocking is lifted only for a ped standing or still in the locked
                    // vehicle. A ped seated in another vehicle keeps it.
                    if (ped != null && ped.Exists() && !ped.IsDead && (!ped.IsInVehicle() || ped.IsInVehicle(vehicle)))
                    {
                        ped.BlockPermanentEvents = false;
                        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);
                    }
                    continue;
                }

                ped.BlockPermanentEvents = true;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);
            }

            if (expiredHandles != null)
            {
                foreach (int handle in expiredHandles)
                {
                    temporaryVehicleLocks.Remove(handle);
                }
            }
        }

        /// <summary>
        /// Steps in order: no convoy vehicle does nothing; a vanished vehicle ends the convoy;
        /// extended mode with a missing or dead driver goes to UpdateModeProgress; a player inside
        /// clears DriverSeat; extended mode or an encounter keeps the convoy. Otherwise the player
        /// is outside, and the convoy ends and peds are reassigned unless DriverSeat is a GameTime
        /// deadline still ahead (e.g. 70000 at time 69000).
        /// </summary>
        private void CheckConvoyValidity(Ped player)
        {
            if (convoyVehicle == null)
            {
                return;
            }

            if (!convoyVehicle.Exists())
            {
                EndConvoy(false);
                return;
            }

            if (IsExtendedMode(PendingCommand)
                && (convoyDriver == null || !convoyDriver.Exists() || convoyDriver.IsDead))
            {
                UpdateModeProgress(player, convoyVehicle, convoyDriver);
                return;
            }

            if (player != null && player.Exists() && player.IsInVehicle(convoyVehicle))
            {
                DriverSeat = 0;
                return;
            }

            if (IsExtendedMode(PendingCommand) || HasEncounterState)
            {
                return;
            }

            if (DriverSeat > 0 && Game.GameTime < DriverSeat)
            {
                return;
            }

            DebugUtils.Log(config, StringTable.BMJ());
            EndConvoy(false);
            NotifyAllPeds(player);
        }

        /// <summary>
        /// Seated peds outside both the convoy vehicles and the player's vehicle are pulled out
        /// through ReassignPed. Peds on foot that are not busy, not active followers, not tracked
        /// and have no running state start following the player.
        /// </summary>
        private void RecruitNearbyDrivers(Ped player)
        {
            foreach (Ped ped in nearbyPeds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead || IsAlreadyAllied(ped) || IsEngaged(ped) || IsPedInvolvedInAmbush(ped)
                    || IsTrackedAttacker(ped))
                {
                    continue;
                }

                if (ped.IsInVehicle())
                {
                    if (IsConvoyVehicle(ped.CurrentVehicle) || AreInSameVehicle(player, ped))
                    {
                        continue;
                    }

                    ReassignPed(ped, player);
                    continue;
                }

                if (IsPedBusy(ped) ||
                    (FollowerActive.TryGetValue(ped.Handle, out bool isActive) && isActive) ||
                    TrackedHandles.Contains(ped.Handle))
                {
                    continue;
                }

                StateBase state = stateMachines.TryGetValue(ped.Handle, out PedStateMachine machine)
                    ? machine.CurrentState
                    : null;
                if (state == null || state.IsDone)
                {
                    StartFollowing(ped, player);
                }
            }
        }

        /// <summary>
        /// Compares handles. Returns false when the player is on foot or either vehicle is gone.
        /// </summary>
        private static bool AreInSameVehicle(Ped player, Ped ped)
        {
            if (player == null || !player.Exists() || !player.IsInVehicle())
            {
                return false;
            }

            Vehicle playerVehicle = player.CurrentVehicle;
            Vehicle pedVehicle = ped.CurrentVehicle;

            return playerVehicle != null && playerVehicle.Exists() && pedVehicle != null && pedVehicle.Exists() && playerVehicle.Handle == pedVehicle.Handle;
        }

        /// <summary>
        /// Casts indices 0 to seatCount − 2 to seats, so a model reporting 4 seats tries 0, 1 and
        /// 2. The first seat that is free and accepted by TryReserveSeat is returned, so that call
        /// has already run for it.
        /// </summary>
        private static VehicleSeat FindFreeSeat(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return VehicleSeat.None;
            }

            int seatCount = Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, vehicle.Model.Hash);
            for (int seatIndex = 0; seatIndex < seatCount - 1; seatIndex++)
            {
                VehicleSeat seat = (VehicleSeat)seatIndex;
                if (PedQuery.IsSeatFree(vehicle, seat) && PedQuery.TryReserveSeat(vehicle, seat))
                {
                    return seat;
                }
            }

            return VehicleSeat.None;
        }

        /// <summary>
        /// Returns the first vehicle in list order that has a seat FindFreeSeat accepts.
        /// </summary>
        private static bool TryFindSeatInVehicles(List<Vehicle> vehicles, out Vehicle foundVehicle, out VehicleSeat foundSeat)
        {
            foreach (Vehicle vehicle in vehicles)
            {
                VehicleSeat seat = FindFreeSeat(vehicle);
                if (seat != VehicleSeat.None)
                {
                    foundVehicle = vehicle;
                    foundSeat = seat;
                    return true;
                }
            }

            foundVehicle = null;
            foundSeat = VehicleSeat.None;
            return false;
        }

        /// <summary>
        /// ExitCount and TaskCount hold GameTime deadlines. The pass runs at most every 400 ms, and
        /// weapon restoring for unchanged Open peds at most every 2000 ms. A mode is applied only
        /// when it differs from the one stored in followerData.
        /// </summary>
        private void UpdateCombatModes(Ped player)
        {
            if (nearbyPeds.Count == 0 || Game.GameTime < ExitCount)
            {
                return;
            }

            ExitCount = Game.GameTime + 400;
            bool refreshWeapons = Game.GameTime >= TaskCount;
            if (refreshWeapons)
            {
                TaskCount = Game.GameTime + 2000;
            }

            foreach (Ped ped in nearbyPeds)
            {
                // The convoy driver is skipped only while seated; on foot it gets a mode like any
                // other follower.
                if (ped == null || !ped.Exists() || ped.IsDead || IsConvoyDriver(ped) && ped.IsInVehicle() || IsPedInvolvedInAmbush(ped) || IsAlreadyAllied(ped))
                {
                    continue;
                }

                CombatMode mode = GetCombatModeFor(player, ped);
                if (followerData.TryGetValue(ped.Handle, out CombatMode previousMode) && previousMode == mode)
                {
                    if (mode == CombatMode.Open && refreshWeapons && !IsEngaged(ped))
                    {
                        RestoreWeapon(ped);
                    }
                    continue;
                }

                followerData[ped.Handle] = mode;
                ApplyCombatMode(ped, mode);
                DebugUtils.Log(config, string.Format(StringTable.BMj(), ped.Handle, mode)
                    + string.Format(StringTable.BMK(), IsUnarmedCombatant(player))
                    + string.Format(StringTable.BMk(), Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, player.Handle))
                    + string.Format(StringTable.BML(), IsFocused) + StringTable.BMl() + (lastSeenTimes.TryGetValue(ped.Handle, out uint lastSeen) ? lastSeen.ToString() : StringTable.TextSlot104()) + StringTable.TextSlot51() + string.Format(StringTable.BMM(), Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, ped.Handle)));
            }
        }

        /// <summary>
        /// A GoToPositionState, or an engaged ped without a command, gives Open. Otherwise, when
        /// CanUseCombatAi is true, peds with a command get ClosedAlt and the rest get Closed; when
        /// it is false, they get Open.
        /// </summary>
        private CombatMode GetCombatModeFor(Ped player, Ped ped)
        {
            if (stateMachines.TryGetValue(ped.Handle, out PedStateMachine machine) && machine.CurrentState is global::Interactions2.GoToPositionState)
            {
                return CombatMode.Open;
            }

            if (IsEngaged(ped) && !HasCommand(ped))
            {
                return CombatMode.Open;
            }

            return CanUseCombatAi(player)
                ? HasCommand(ped) ? CombatMode.ClosedAlt : CombatMode.Closed
                : CombatMode.Open;
        }

        /// <summary>
        /// False while IsFocused is set or while IsUnarmedCombatant returns true for the player.
        /// </summary>
        private bool CanUseCombatAi(Ped player)
        {
            return !IsFocused && !IsUnarmedCombatant(player);
        }

        private void ApplyCombatModeFor(Ped ped, Ped player)
        {
            ApplyCombatMode(ped, GetCombatModeFor(player, ped));
        }

        /// <summary>
        /// Open restores the ped's weapon. Closed and ClosedAlt force a weapon and turn off weapon
        /// switching. ClosedAlt uses GetPreferredWeapon when that is nonzero, otherwise the same
        /// constant hash as Closed, and also sets combat attribute 20.
        /// </summary>
        private void ApplyCombatMode(Ped ped, CombatMode mode)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }

            if (mode == CombatMode.Open)
            {
                RestoreWeapon(ped);
                return;
            }

            uint weaponHash = mode == CombatMode.ClosedAlt ? GetPreferredWeapon(ped) : 0u;
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, ped.Handle, weaponHash != 0u ? weaponHash : 2725352035u, true);
            Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, ped.Handle, false);
            if (mode == CombatMode.ClosedAlt)
            {
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, 20, true);
            }
        }

        private bool IsPassive(Ped player, Ped ped)
        {
            return GetCombatModeFor(player, ped) == CombatMode.Open;
        }

        /// <summary>
        /// Armed means the native reports a nonzero weapon entity index for the ped.
        /// </summary>
        private static bool HasArmedWeapon(Ped ped)
        {
            return ped != null && ped.Exists() && Function.Call<int>(Hash.GET_CURRENT_PED_WEAPON_ENTITY_INDEX, ped.Handle) != 0;
        }

        /// <summary>
        /// True while shooting, or when the ped holds a weapon entity whose selected hash passes
        /// IsCombatWeapon.
        /// </summary>
        internal static bool IsPedInCombat(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            if (ped.IsShooting)
            {
                return true;
            }

            return HasArmedWeapon(ped)
                && IsCombatWeapon(Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, ped.Handle));
        }

        /// <summary>
        /// Zero and the constant hash return false. Any other hash counts unless its weapon group
        /// equals the constant group hash.
        /// </summary>
        private static bool IsCombatWeapon(uint weaponHash)
        {
            if (weaponHash == 0 || weaponHash == 2725352035u)
            {
                return false;
            }

            return Function.Call<uint>(Hash.GET_WEAPONTYPE_GROUP, weaponHash) != 3566389204u;
        }

        /// <summary>
        /// Same test as IsPedInCombat without the shooting shortcut, and false while the ped is
        /// reloading.
        /// </summary>
        private static bool IsUnarmedCombatant(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            if (Function.Call<bool>(Hash.IS_PED_RELOADING, ped.Handle))
            {
                return false;
            }

            return HasArmedWeapon(ped)
                && IsCombatWeapon(Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, ped.Handle));
        }

        /// <summary>
        /// Returns the value stored for the ped in lastHitTimes, or 0 if there is none, in which
        /// case ApplyCombatMode falls back to its constant weapon hash.
        /// </summary>
        private uint GetPreferredWeapon(Ped ped)
        {
            return ped != null && lastHitTimes.TryGetValue(ped.Handle, out uint weaponHash) ? weaponHash : 0u;
        }
    }
}
