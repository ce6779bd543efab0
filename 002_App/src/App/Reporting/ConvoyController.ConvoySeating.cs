/*
 * Boards the player and a driver into a shared vehicle and keeps the passengers' combat settings
 * in step with that ride. One path has the player take a passenger seat in the current convoy
 * vehicle; another recruits a gang-affiliated driver of a nearby car; a third takes over the
 * driver of the vehicle the player already sits in, which StartConquestConvoy also uses before
 * turning the other conquest slots into chasing vehicles. Each recruiting path stores
 * convoyVehicle and convoyDriver, clears the driver's state machine, applies the driving task and
 * sends on-foot followers to free seats. nearbyPeds is capped at four members throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Animations;
using GTA;
using GTA.Math;
using GTA.Native;
using Interactions2;
using InteractV.Enums;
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
        /// Returns false when the player should not be seated here: no convoy vehicle, ZeroAlt
        /// pending, player dead, vehicle undriveable, farther than 4.5 units, or the driver seat is
        /// nearest. Once past those checks it returns true even when no seat ends up assigned.
        /// </summary>
        private bool TryEnterPlayerVehicle(Ped player)
        {
            Vehicle vehicle = convoyVehicle;
            if (vehicle == null || !vehicle.Exists() || PendingCommand == ApproachMode.ZeroAlt)
            {
                return false;
            }
            if (player == null || !player.Exists() || player.IsDead)
            {
                return false;
            }
            if (!vehicle.IsDriveable)
            {
                return false;
            }
            if (vehicle.Position.DistanceTo(player.Position) > 4.5f)
            {
                return false;
            }
            // If the player stands closer to the driver-side point than to any passenger point,
            // the request is declined so the driver seat is left to the player.
            if (IsDriverSeatClosest(vehicle, player))
            {
                return false;
            }
            ShowNotification(LocalizationUtils.Pick("Sits down", "お座りなさいまし", config?.Language));
            // Both native calls take the same arguments except the first (0, then 2), and the
            // check below queries the same pair. Boarding goes ahead only if at least one of the
            // two checks passes.
            Function.Call(unchecked((Hash)(-100848937243707716L)), 0, 23, true);
            Function.Call(unchecked((Hash)(-100848937243707716L)), 2, 23, true);
            if (!Function.Call<bool>(unchecked((Hash)(-7949142484932065161L)), 0, 23) && !Function.Call<bool>(unchecked((Hash)(-7949142484932065161L)), 2, 23))
            {
                // Neither check passed: the request counts as handled, but nobody is seated.
                return true;
            }
            // FindBestFreeSeat picks the nearest free front-right or rear seat. Any other free
            // passenger index is used only when those three are taken.
            VehicleSeat seat = FindBestFreeSeat(vehicle, player);
            if (seat == VehicleSeat.None)
            {
                return true;
            }
            // Sends the player toward the chosen seat. The same call with seat -1 is used below to
            // send the driver back behind the wheel.
            Function.Call(unchecked((Hash)(-4463541488414843736L)), player.Handle, vehicle.Handle, 8000, (int)seat, 2f, 1, 0);
            Ped driver = convoyDriver;
            if (driver != null && driver.Exists())
            {
                // A driver who is still inside gets a stop, replan or abort request, depending on
                // which of these three states its machine is in. Any other state is left running.
                if (driver.IsInVehicle())
                {
                    InteractEngine.GTA.Fsm.StateBase currentState = GetOrCreateStateMachine(driver).CurrentState;
                    DriveByState driveByState = currentState as DriveByState;
                    if (driveByState != null)
                    {
                        driveByState.RequestStop();
                    }
                    else
                    {
                        DismountAssaultState assaultState = currentState as DismountAssaultState;
                        if (assaultState != null)
                        {
                            assaultState.RequestReplan();
                        }
                        else
                        {
                            ShopRobbery robbery = currentState as ShopRobbery;
                            if (robbery != null)
                            {
                                robbery.RequestAbort();
                            }
                        }
                    }
                }
                else if (PedQuery.IsSeatFree(vehicle, VehicleSeat.Driver))
                {
                    // The driver has left the vehicle, and the driver seat is free. The driver is
                    // tasked back in, and the machine is switched to EnterVehicleState so other
                    // states don't take over on the way.
                    Function.Call(unchecked((Hash)(-4463541488414843736L)), driver.Handle, vehicle.Handle, 8000, -1, 2f, 1, 0);
                    GetOrCreateStateMachine(driver).SetState(new EnterVehicleState(driver, vehicle, VehicleSeat.Driver));
                }
            }
            // Parking is cancelled, idle followers are sent to free seats, and DropCount is set
            // two seconds ahead.
            IsParking = false;
            OrderConvoyPedsToVehicle(vehicle, driver);
            DropCount = Game.GameTime + 2000;
            DebugUtils.Log(config, $"Vehicle: entered (current={PendingCommand})");
            return true;
        }

        /// <summary>
        /// Used only while no convoy vehicle exists and player commands are enabled in config. Like
        /// TryEnterPlayerVehicle, it returns true once the request gets past its checks, even when
        /// the native gate below stops the recruitment.
        /// </summary>
        private bool TryRecruitNearbyDriver(Ped player)
        {
            if (config == null || !config.PlayerCommandEnabled)
            {
                return false;
            }
            if (player == null || !player.Exists() || player.IsDead)
            {
                return false;
            }
            if (convoyVehicle != null)
            {
                return false;
            }
            // Only a vehicle with a live, unreserved, gang-affiliated NPC driver within 4.5 units
            // qualifies, and that driver must not be allied already or engaged.
            Vehicle vehicle = FindNearestDrivableVehicle(player);
            if (vehicle == null)
            {
                return false;
            }
            if (IsDriverSeatClosest(vehicle, player))
            {
                return false;
            }
            ShowNotification(LocalizationUtils.Pick("Gets in the vehicle", "乗ってくだされ", config?.Language));
            Function.Call(unchecked((Hash)(-100848937243707716L)), 0, 23, true);
            Function.Call(unchecked((Hash)(-100848937243707716L)), 2, 23, true);
            if (!Function.Call<bool>(unchecked((Hash)(-7949142484932065161L)), 0, 23) && !Function.Call<bool>(unchecked((Hash)(-7949142484932065161L)), 2, 23))
            {
                return true;
            }
            // Seats the player and makes this vehicle the convoy vehicle.
            AssignDriverToVehicle(player, vehicle);
            return true;
        }

        /// <summary>
        /// Nearest-match search whose starting limit is the 4.5 search radius, so only vehicles
        /// strictly closer than 4.5 are taken. On equal distances the first vehicle found wins.
        /// Returns null when nothing qualifies or when the query returns null.
        /// </summary>
        private Vehicle FindNearestDrivableVehicle(Ped player)
        {
            Vehicle nearestVehicle = null;
            float nearestDistance = 4.5f;
            Vehicle[] vehicles = PedQuery.GetVehiclesNear(player.Position, 4.5f);
            if (vehicles == null)
            {
                return null;
            }
            foreach (Vehicle vehicle in vehicles)
            {
                if (vehicle == null || !vehicle.Exists() || !vehicle.IsDriveable)
                {
                    continue;
                }
                Ped driver = vehicle.Driver;
                // HasOccupiedSeat is true when at least one passenger index is available. A full
                // car is skipped, since the player would have nowhere to sit.
                if (driver == null || !driver.Exists() || driver.IsDead || driver.IsPlayer || PedQuery.IsHandleReserved(driver.Handle) || !IsGangAffiliated(driver) || IsAlreadyAllied(driver) || IsEngaged(driver) || !HasOccupiedSeat(vehicle))
                {
                    continue;
                }
                float distance = vehicle.Position.DistanceTo(player.Position);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestVehicle = vehicle;
                }
            }
            return nearestVehicle;
        }

        /// <summary>
        /// True only when the ped's GangId is listed in config.PlayerGangAffiliations. A null
        /// config or null list yields false.
        /// </summary>
        private bool IsGangAffiliated(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }
            GangId gangId = PedQuery.GetGangId(config, ped);
            return config?.PlayerGangAffiliations != null && config.PlayerGangAffiliations.Contains(gangId);
        }

        /// <summary>
        /// Scans passenger indices from 0 up to, but not including, the native seat count minus
        /// one, and returns true at the first one PedQuery.IsSeatAvailable accepts.
        /// </summary>
        private static bool HasOccupiedSeat(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return false;
            }
            // The same seat-count native and the same minus-one bound are used by FindBestFreeSeat
            // and IsDriverSeatClosest, so all three scan the same index range.
            int seatCount = Function.Call<int>((Hash)3087559591220014500L, vehicle.Model.Hash);
            for (int seatIndex = 0; seatIndex < seatCount - 1; seatIndex++)
            {
                if (PedQuery.IsSeatAvailable(vehicle, (VehicleSeat)seatIndex))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Recruits the vehicle's current driver into the convoy and puts the player in a passenger
        /// seat. It returns without changing anything if the driver is missing or dead, or no
        /// passenger seat is free.
        /// </summary>
        private void AssignDriverToVehicle(Ped player, Vehicle vehicle)
        {
            Ped driver = vehicle?.Driver;
            if (driver == null || !driver.Exists() || driver.IsDead)
            {
                return;
            }
            VehicleSeat seat = FindBestFreeSeat(vehicle, player);
            if (seat == VehicleSeat.None)
            {
                return;
            }
            // The driver becomes a full follower only if it isn't one yet and nearbyPeds has fewer
            // than four members. Otherwise it is only joined to the player's group, and its
            // loadout is refreshed.
            if (!nearbyPeds.Contains(driver) && nearbyPeds.Count < 4)
            {
                AddFollower(driver, player, false, true, false);
            }
            else
            {
                JoinPlayerGroup(driver);
                RefreshFollowerLoadout(driver);
            }
            // Vacant seats are filled, and the machine is cleared with SetState(null), before
            // ApplyDrivingTask so no earlier state overrides the driving task.
            FollowerActive[driver.Handle] = false;
            FillVacantSeats(vehicle, player, driver);
            GetOrCreateStateMachine(driver).SetState(null);
            Function.Call(unchecked((Hash)(-4463541488414843736L)), player.Handle, vehicle.Handle, 8000, (int)seat, 2f, 1, 0);
            PedQuery.SayFromVehicle(vehicle, config, "Please stay with me.");
            convoyVehicle = vehicle;
            convoyDriver = driver;
            // Unlike TakeOverVehicleDriver, which sets DriverSeat to 0, this path sets it 8000 ms
            // ahead, because the player still has to walk to the car.
            DriverSeat = Game.GameTime + 8000;
            IsDropped = true;
            IsDriving = false;
            IsWaitingDriver = false;
            // Every recruit path resets the convoy to the StandardAlt style before
            // ApplyDrivingTask reads it.
            convoyRole = DrivingStyle2.StandardAlt;
            ApplyDrivingTask(driver, vehicle);
            OrderConvoyPedsToVehicle(vehicle, driver);
            DropCount = Game.GameTime + 2000;
            DebugUtils.Log(config, $"Vehicle: driver selected (handle={driver.Handle})");
            // A BoardCount still in the future is consumed here, once: it is cleared and mode Two
            // starts with the new vehicle and driver.
            if (BoardCount > 0 && Game.GameTime < BoardCount)
            {
                BoardCount = 0;
                StartMode(ApproachMode.Two, player, vehicle, driver);
            }
        }

        /// <summary>
        /// Used when the player already sits in a passenger seat. The NPC driver of that vehicle is
        /// taken over in place, so no walking or seat choice is needed. maxRecruits caps how many
        /// new followers this call may add, the driver included.
        /// </summary>
        private bool TakeOverVehicleDriver(Ped player, int maxRecruits = int.MaxValue)
        {
            if (config == null || !config.PlayerCommandEnabled || player == null || !player.Exists() || !player.IsInVehicle() || player.SeatIndex == VehicleSeat.Driver)
            {
                return false;
            }
            Vehicle vehicle = player.CurrentVehicle;
            Ped driver = vehicle?.Driver;
            if (vehicle == null || !vehicle.Exists() || !vehicle.IsDriveable || driver == null || !driver.Exists() || driver.IsDead || driver.IsPlayer || PedQuery.IsHandleReserved(driver.Handle) || !IsGangAffiliated(driver) || IsAlreadyAllied(driver) || IsEngaged(driver))
            {
                return false;
            }
            // Example with maxRecruits 2: the driver is added (recruited 1), and FillVacantSeats
            // gets a budget of 1. With maxRecruits 0, the driver only joins the group, and
            // FillVacantSeats gets 0 and adds nobody.
            int recruited = 0;
            if (!nearbyPeds.Contains(driver) && nearbyPeds.Count < 4 && recruited < maxRecruits)
            {
                AddFollower(driver, player, false, true, false);
                recruited++;
            }
            else
            {
                JoinPlayerGroup(driver);
                RefreshFollowerLoadout(driver);
            }
            FollowerActive[driver.Handle] = false;
            recruited += FillVacantSeats(vehicle, player, driver, Math.Max(0, maxRecruits - recruited));
            GetOrCreateStateMachine(driver).SetState(null);
            PedQuery.SayFromVehicle(vehicle, config, "Remember my directions.");
            convoyVehicle = vehicle;
            convoyDriver = driver;
            // DriverSeat is 0 here because the player is already seated, so no boarding wait is
            // set.
            DriverSeat = 0;
            IsDropped = true;
            IsDriving = false;
            IsWaitingDriver = false;
            convoyRole = DrivingStyle2.StandardAlt;
            ApplyDrivingTask(driver, vehicle);
            OrderConvoyPedsToVehicle(vehicle, driver);
            DropCount = Game.GameTime + 2000;
            DebugUtils.Log(config, $"Vehicle: player-slot driver selected (handle={driver.Handle})");
            // Same one-time BoardCount handoff to mode Two as in AssignDriverToVehicle.
            if (BoardCount > 0 && Game.GameTime < BoardCount)
            {
                BoardCount = 0;
                StartMode(ApproachMode.Two, player, vehicle, driver);
            }
            return true;
        }

        /// <summary>
        /// Turns a conquest vehicle group into a convoy led by the player's own vehicle. It fails
        /// when the player isn't a passenger, a convoy already exists, or the player's vehicle has
        /// no live slot driver. The player's slot is taken over through TakeOverVehicleDriver, and
        /// every other live slot gets a driver that chases the player.
        /// </summary>
        public bool StartConquestConvoy(ConquestVehicleConvoyContext context)
        {
            if (context == null)
            {
                return false;
            }
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead || !player.IsInVehicle() || player.SeatIndex == VehicleSeat.Driver)
            {
                return false;
            }
            if (convoyVehicle != null)
            {
                return false;
            }
            // Finds the slot whose vehicle handle matches the player's current vehicle,
            // considering only slots with an existing driver.
            ConquestConvoyVehicleSlot playerSlot = context.Slots.FirstOrDefault((ConquestConvoyVehicleSlot e) => ((e != null && e.Driver != null && e.Driver.Exists()) ? e.Vehicle : null) != null && e.Vehicle.Handle == player.CurrentVehicle.Handle);
            if (playerSlot == null || playerSlot.Driver == null || !playerSlot.Driver.Exists() || playerSlot.Driver.IsDead)
            {
                return false;
            }
            // Reserved handles are released first because TakeOverVehicleDriver rejects drivers
            // whose handle is still reserved.
            foreach (ConquestConvoyVehicleSlot slot in context.Slots)
            {
                if (slot != null && slot.Driver != null && slot.Driver.Exists())
                {
                    PedQuery.ReleaseHandle(slot.Driver.Handle);
                }
                if (slot?.Occupants == null)
                {
                    continue;
                }
                foreach (Ped occupant in slot.Occupants)
                {
                    if (occupant != null && occupant.Exists())
                    {
                        PedQuery.ReleaseHandle(occupant.Handle);
                    }
                }
            }
            // Snapshot of follower handles from before the takeover, used below to compute
            // extraMembers.
            HashSet<int> existingHandles = new HashSet<int>(from e in nearbyPeds
                where e != null && e.Exists()
                select e.Handle);
            // If the takeover fails, the handles stay released and nothing is protected.
            if (!TakeOverVehicleDriver(player))
            {
                return false;
            }
            foreach (ConquestConvoyVehicleSlot slot in context.Slots)
            {
                ProtectPed(slot?.Driver);
                ProtectPeds(slot?.Occupants);
            }
            // extraMembers starts as the number of current followers that were already followers
            // before the takeover.
            int extraMembers = nearbyPeds.Count((Ped e) => existingHandles.Contains(e.Handle));
            RefreshFollowerGroup(false);
            foreach (ConquestConvoyVehicleSlot convoySlot in context.Slots)
            {
                if (convoySlot == null || convoySlot == playerSlot || convoySlot.Vehicle == null || !convoySlot.Vehicle.Exists() || convoySlot.Driver == null || !convoySlot.Driver.Exists() || convoySlot.Driver.IsDead)
                {
                    continue;
                }
                Ped slotDriver = convoySlot.Driver;
                bool isFollower = nearbyPeds.Contains(slotDriver);
                // Example: one prior follower, and the takeover adds the driver and one occupant.
                // That gives nearbyPeds 3 and extraMembers 1. The next slot driver makes them 4
                // and 2, and every later slot driver only joins the group.
                if (!isFollower && extraMembers < 3 && nearbyPeds.Count < 4)
                {
                    AddFollower(slotDriver, player, false, true, false);
                    FollowerActive[slotDriver.Handle] = false;
                    extraMembers++;
                    isFollower = true;
                }
                else
                {
                    JoinPlayerGroup(slotDriver);
                    RefreshFollowerLoadout(slotDriver);
                }
                // Followers use their shared machine. Other slot drivers get a separate machine
                // named "ConvoyFollower", which is kept only in the convoySlots entry.
                PedStateMachine stateMachine = (isFollower ? GetOrCreateStateMachine(slotDriver) : new PedStateMachine(slotDriver, null, "ConvoyFollower"));
                stateMachine.SetState(new ChaseByVehicleState(slotDriver, convoySlot.Vehicle, player, GetDrivingParameters, null));
                // IsOccupied records whether this slot driver counts as a follower.
                convoySlots.Add(new ConvoySlotContext
                {
                    Slot = convoySlot,
                    Machine = stateMachine,
                    IsOccupied = isFollower
                });
            }
            DebugUtils.Log(config, $"Vehicle: player-slot convoy selected (driverHandle={playerSlot.Vehicle.Handle}) extraMembers={extraMembers} followers={convoySlots.Count}");
            return true;
        }

        /// <summary>
        /// Shows a notification through three native calls, with the text passed in the middle one
        /// and a StringTable text slot passed to the first.
        /// </summary>
        private static void ShowNotification(string text)
        {
            Function.Call(unchecked((Hash)(-8860350453193909743L)), StringTable.TextSlot117());
            Function.Call((Hash)7789129354908300458L, text);
            Function.Call((Hash)2562546386151446694L, 0, false, true, 1000);
        }

        /// <summary>
        /// Matches by handle and returns false when either vehicle is missing.
        /// </summary>
        private bool IsConvoyVehicle(Vehicle vehicle)
        {
            if (vehicle != null && vehicle.Exists() && convoyVehicle != null && convoyVehicle.Exists())
            {
                return vehicle.Handle == convoyVehicle.Handle;
            }
            return false;
        }

        /// <summary>
        /// True only when the player is in the driver seat of this vehicle and at least one live
        /// follower is inside it too.
        /// </summary>
        private bool IsDriverSeatTakenByConvoy(Ped player, Vehicle vehicle)
        {
            if (player == null || !player.Exists() || !player.IsInVehicle(vehicle) || player.SeatIndex != VehicleSeat.Driver)
            {
                return false;
            }
            foreach (Ped follower in nearbyPeds)
            {
                if (follower != null && follower.Exists() && !follower.IsDead && follower.IsInVehicle(vehicle))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs for every follower and switches its combat settings between riding with the player
        /// and being released. combatPedHandles marks peds whose released or combat setup has
        /// already been applied, so the one-time work in the final branch doesn't repeat.
        /// </summary>
        private void UpdateConvoyPedCombatState(Ped player, bool inVehicle)
        {
            Vehicle vehicle = (inVehicle ? player.CurrentVehicle : null);
            // Riding together means the player is in the convoy vehicle, or is driving a vehicle
            // that holds a follower.
            bool ridingTogether = vehicle != null && vehicle.Exists() && (IsConvoyVehicle(vehicle) || IsDriverSeatTakenByConvoy(player, vehicle));
            // While mode Two is pending and the convoy phase is Busy, nobody counts as riding
            // together, so followers drop into the branches below.
            if (PendingCommand == ApproachMode.Two && convoyPhase == ConvoyPhase.Busy)
            {
                ridingTogether = false;
            }
            foreach (Ped follower in nearbyPeds)
            {
                if (follower == null || !follower.Exists() || follower.IsDead)
                {
                    continue;
                }
                // A follower sitting with the player leaves the combat set. The native is called
                // with 3 and true only on the removal, so it runs once per boarding.
                if (ridingTogether && follower.IsInVehicle() && follower.CurrentVehicle != null && follower.CurrentVehicle.Exists() && follower.CurrentVehicle.Handle == vehicle.Handle)
                {
                    if (combatPedHandles.Remove(follower.Handle))
                    {
                        Function.Call(unchecked((Hash)(-6955927877681029095L)), follower.Handle, 3, true);
                    }
                }
                else if (PendingCommand == ApproachMode.ThreeAlt && ManagedPeds.Any((Ped e) => e != null && e.Handle == follower.Handle))
                {
                    // ThreeAlt followers that are also in ManagedPeds have permanent events
                    // blocked and are added to the set.
                    Function.Call(unchecked((Hash)(-6955927877681029095L)), follower.Handle, 3, false);
                    Function.Call(unchecked((Hash)(-6955927877681029095L)), follower.Handle, 52, false);
                    follower.BlockPermanentEvents = true;
                    Function.Call(unchecked((Hash)(-6950556924876694540L)), follower.Handle, true);
                    combatPedHandles.Add(follower.Handle);
                }
                else if (convoyDriver != null && convoyDriver.Exists() && follower.Handle == convoyDriver.Handle)
                {
                    // The convoy driver gets both native arguments set to false and is added to
                    // the set without being unblocked, so it stays on its driving task.
                    Function.Call(unchecked((Hash)(-6955927877681029095L)), follower.Handle, 3, false);
                    Function.Call(unchecked((Hash)(-6955927877681029095L)), follower.Handle, 52, false);
                    combatPedHandles.Add(follower.Handle);
                }
                else
                {
                    // Every other follower gets argument 3 false and 52 true on each pass.
                    Function.Call(unchecked((Hash)(-6955927877681029095L)), follower.Handle, 3, false);
                    Function.Call(unchecked((Hash)(-6955927877681029095L)), follower.Handle, 52, true);
                    // First time only: events are unblocked, its weapon is restored, and the
                    // handle is recorded so this runs again only after the ped has boarded and
                    // left the set.
                    if (!combatPedHandles.Contains(follower.Handle))
                    {
                        follower.BlockPermanentEvents = false;
                        Function.Call(unchecked((Hash)(-6950556924876694540L)), follower.Handle, false);
                        Function.Call((Hash)7011436265342456540L, follower.Handle, 800);
                        ConfigureConvoyPed(follower);
                        combatPedHandles.Add(follower.Handle);
                        DebugUtils.Log(config, $"Vehicle: released follower ped (handle={follower.Handle})");
                    }
                }
            }
        }

        private void ConfigureConvoyPed(Ped ped)
        {
            PedWeaponRestore.RestoreWeapon(config, ped);
        }

        /// <summary>
        /// Adds gang-affiliated occupants of the vehicle as followers and returns how many were
        /// added. It stops at four followers or at maxRecruits, and returns 0 right away when the
        /// vehicle or player is missing or the budget is zero or less.
        /// </summary>
        private int FillVacantSeats(Vehicle vehicle, Ped player, Ped driver, int maxRecruits = int.MaxValue)
        {
            if (vehicle == null || !vehicle.Exists() || player == null || maxRecruits <= 0)
            {
                return 0;
            }
            int recruited = 0;
            foreach (Ped occupant in vehicle.Occupants)
            {
                if (nearbyPeds.Count >= 4 || recruited >= maxRecruits)
                {
                    break;
                }
                // Skips the player, the driver (handled by the caller), existing followers, and
                // anyone unaffiliated, already allied or engaged.
                if (occupant == null || !occupant.Exists() || occupant.IsDead || occupant.IsPlayer || ((driver != null) && occupant.Handle == driver.Handle) || nearbyPeds.Contains(occupant) || !IsGangAffiliated(occupant) || IsAlreadyAllied(occupant) || IsEngaged(occupant))
                {
                    continue;
                }
                AddFollower(occupant, player, false, true, false);
                FollowerActive[occupant.Handle] = false;
                recruited++;
                DebugUtils.Log(config, $"Vehicle: occupant follower added (handle={occupant.Handle})");
            }
            return recruited;
        }

        /// <summary>
        /// Sends followers who are on foot and idle into free seats of the vehicle. The driver is
        /// excluded, as are peds that are busy, allied, engaged or part of an ambush.
        /// </summary>
        private void OrderConvoyPedsToVehicle(Vehicle vehicle, Ped driver)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return;
            }
            foreach (Ped follower in nearbyPeds)
            {
                if (follower == null || !follower.Exists() || follower.IsDead || ((driver != null) && driver.Exists() && follower.Handle == driver.Handle) || follower.IsInVehicle() || IsPedBusy(follower) || IsAlreadyAllied(follower) || IsEngaged(follower) || IsPedInvolvedInAmbush(follower))
                {
                    continue;
                }
                VehicleSeat seat = FindFreeSeat(vehicle);
                if (seat == VehicleSeat.None)
                {
                    // With no free seat left, no later follower can board either, so the loop
                    // ends.
                    break;
                }
                // FollowerActive is cleared before the state change so the follower is treated as
                // inactive while it boards.
                FollowerActive[follower.Handle] = false;
                GetOrCreateStateMachine(follower).SetState(new EnterVehicleState(follower, vehicle, seat));
            }
        }

        /// <summary>
        /// Expects a non-null vehicle, because the model is read before any check. It never returns
        /// the driver seat, since every index tried is 0 or higher.
        /// </summary>
        private static VehicleSeat FindBestFreeSeat(Vehicle vehicle, Ped ped)
        {
            int seatCount = Function.Call<int>((Hash)3087559591220014500L, vehicle.Model.Hash);
            List<(VehicleSeat, float)> seatDistances = new List<(VehicleSeat, float)>();
            // Preferred seats are ranked by the ped's distance to each seat's side point. The
            // nearest free one wins.
            VehicleSeat[] preferredSeats = new VehicleSeat[3]
            {
                VehicleSeat.RightFront,
                VehicleSeat.LeftRear,
                VehicleSeat.RightRear
            };
            for (int i = 0; i < preferredSeats.Length; i++)
            {
                VehicleSeat seat = preferredSeats[i];
                // Example: a seat count of 2 allows only index 0 (RightFront). A count of 4 allows
                // all three preferred seats.
                if ((int)seat < seatCount - 1)
                {
                    seatDistances.Add((seat, GetSeatDistance(vehicle, ped, seat)));
                }
            }
            foreach (var entry in from e in seatDistances
                orderby e.Item2
                select e)
            {
                if (PedQuery.IsSeatFree(vehicle, entry.Item1))
                {
                    return entry.Item1;
                }
            }
            // Fallback for larger vehicles: the first free index that isn't one of the preferred
            // three.
            for (int seatIndex = 0; seatIndex < seatCount - 1; seatIndex++)
            {
                VehicleSeat seat = (VehicleSeat)seatIndex;
                if (seat != VehicleSeat.RightFront && seat != VehicleSeat.LeftRear && seat != VehicleSeat.RightRear && PedQuery.IsSeatFree(vehicle, seat))
                {
                    return seat;
                }
            }
            return VehicleSeat.None;
        }

        /// <summary>
        /// Compares the ped's distance to the driver-side point with the nearest passenger point.
        /// On a tie the driver seat counts as closest. Example: driver 1.0, nearest passenger 1.2
        /// gives true.
        /// </summary>
        private static bool IsDriverSeatClosest(Vehicle vehicle, Ped ped)
        {
            if (vehicle == null || !vehicle.Exists() || ped == null || !ped.Exists())
            {
                return false;
            }
            float driverDistance = GetSeatDistance(vehicle, ped, VehicleSeat.Driver);
            int seatCount = Function.Call<int>((Hash)3087559591220014500L, vehicle.Model.Hash);
            float nearestPassengerDistance = float.MaxValue;
            // Indices above 2 have no offset of their own, so they are measured to the vehicle's
            // centre point.
            for (int i = 0; i < seatCount - 1; i++)
            {
                float distance = GetSeatDistance(vehicle, ped, (VehicleSeat)i);
                if (distance < nearestPassengerDistance)
                {
                    nearestPassengerDistance = distance;
                }
            }
            return driverDistance <= nearestPassengerDistance;
        }

        /// <summary>
        /// Distance from the ped to a seat point. Returns float.MaxValue when the vehicle or ped is
        /// missing.
        /// </summary>
        private static float GetSeatDistance(Vehicle vehicle, Ped ped, VehicleSeat seat)
        {
            if (vehicle == null || !vehicle.Exists() || ped == null || !ped.Exists())
            {
                return float.MaxValue;
            }
            // Offsets: X -0.9 for left seats and +0.9 for right. Y is 0.45 for front seats and
            // -0.65 for rear. Any other seat uses the zero offset.
            Vector3 offset = (seat == VehicleSeat.Driver) ? new Vector3(-0.9f, 0.45f, 0f) : ((seat == VehicleSeat.RightFront) ? new Vector3(0.9f, 0.45f, 0f) : ((seat == VehicleSeat.LeftRear) ? new Vector3(-0.9f, -0.65f, 0f) : ((seat != VehicleSeat.RightRear) ? Vector3.Zero : new Vector3(0.9f, -0.65f, 0f))));
            Vector3 position = Function.Call<Vector3>((Hash)1772715284438788168L, vehicle.Handle, offset.X, offset.Y, offset.Z);
            return ped.Position.DistanceTo(position);
        }

        /// <summary>
        /// Re-issues the convoy driver's drive task while ZeroAlt is pending and IsDriving is off.
        /// PassengerCount works as a timestamp that limits this to once per 1000 ms, and
        /// ArrivalTicks is the deadline after which it stops.
        /// </summary>
        private void KeepDriverDriving(Ped player)
        {
            if (PendingCommand != ApproachMode.ZeroAlt || IsDriving || Game.GameTime < PassengerCount || player == null || !player.Exists() || player.IsDead)
            {
                return;
            }
            // Each time the player shoots, the deadline moves 60 seconds ahead, so the driver
            // keeps moving while shooting goes on.
            if (player.IsShooting)
            {
                ArrivalTicks = Game.GameTime + 60000;
            }
            if (Game.GameTime >= ArrivalTicks)
            {
                return;
            }
            Vehicle vehicle = convoyVehicle;
            Ped driver = convoyDriver;
            if (vehicle != null && vehicle.Exists() && vehicle.IsDriveable && driver != null && driver.Exists() && !driver.IsDead && driver.IsInVehicle(vehicle) && driver.SeatIndex == VehicleSeat.Driver)
            {
                PassengerCount = Game.GameTime + 1000;
                // The target is taken from the native with an offset of 0, 90, 0 from the vehicle,
                // so each refresh moves it again.
                Vector3 destination = Function.Call<Vector3>((Hash)1772715284438788168L, vehicle.Handle, 0f, 90f, 0f);
                ValueTuple<float, VehicleDrivingFlags, string, string> drivingStyle = GetDrivingStyle(convoyRole);
                // Speed 12, using the flags and the float value from the style tuple of the
                // current convoyRole.
                driver.Task.DriveTo(vehicle, destination, 12f, drivingStyle.Item2, drivingStyle.Item1);
            }
        }
    }
}
