using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using GTA.UI;
using InteractV.Configuration;

namespace Support
{
    /// <summary>
    /// Vehicles the script holds: holding and tagging, seat claims, law marks, release, and the
    /// small driver cues (lights, indicators, lines).
    /// </summary>
    public static partial class PedQuery
    {
        private const float SayFromVehicleRange = 20f;
        private const int MinTransportSeats = 4;
        private const int VehicleHoldBrakeAction = 27;

        private static readonly HashSet<int> heldVehicles = new HashSet<int>();
        private static readonly Dictionary<int, string> vehicleTags = new Dictionary<int, string>();
        private static readonly HashSet<int> lawVehicles = new HashSet<int>();

        /// <summary>Claimed seats per vehicle, with the handle of the claiming ped (0 when none was named).</summary>
        private static readonly Dictionary<int, Dictionary<VehicleSeat, int>> reservedSeats = new Dictionary<int, Dictionary<VehicleSeat, int>>();

        /// <summary>Vehicles showing a signal and the game time it ends.</summary>
        private static readonly Dictionary<int, int> signals = new Dictionary<int, int>();

        /// <summary>Holds the vehicle for the script and keeps it from despawning.</summary>
        public static void HoldVehicle(Vehicle vehicle)
        {
            if (IsValid(vehicle))
            {
                heldVehicles.Add(vehicle.Handle);
                vehicle.IsPersistent = true;
            }
        }

        /// <summary>Same as HoldVehicle.</summary>
        public static void ClaimVehicle(Vehicle vehicle) => HoldVehicle(vehicle);

        /// <summary>Same as HoldVehicle.</summary>
        public static void ReserveVehicle(Vehicle vehicle) => HoldVehicle(vehicle);

        /// <summary>Same as HoldVehicle.</summary>
        public static void RegisterVehicle(Vehicle vehicle) => HoldVehicle(vehicle);

        /// <summary>Same as HoldVehicle.</summary>
        public static void TrackSpawnedVehicle(Vehicle vehicle) => HoldVehicle(vehicle);

        /// <summary>Same as HoldVehicle.</summary>
        public static void PrepareVehicle(Vehicle vehicle) => HoldVehicle(vehicle);

        /// <summary>Holds the vehicle and tags it with its owner.</summary>
        public static void TagVehicle(Vehicle vehicle, Config config, string tag)
        {
            if (IsValid(vehicle))
            {
                HoldVehicle(vehicle);
                vehicleTags[vehicle.Handle] = tag ?? string.Empty;
            }
        }

        /// <summary>Same as TagVehicle.</summary>
        public static void PrepareVehicle(Vehicle vehicle, Config config, string tag) => TagVehicle(vehicle, config, tag);

        /// <summary>True when the script holds the vehicle.</summary>
        public static bool IsVehicleHeld(Vehicle vehicle) => IsValid(vehicle) && heldVehicles.Contains(vehicle.Handle);

        /// <summary>Marks the vehicle as a law vehicle and holds it.</summary>
        public static void MarkAsLaw(Vehicle vehicle)
        {
            if (IsValid(vehicle))
            {
                lawVehicles.Add(vehicle.Handle);
                HoldVehicle(vehicle);
            }
        }

        /// <summary>
        /// Hands the vehicle back to the game: the holds, tag, seat claims and law mark go, the
        /// named driver (and with releaseOccupants every other non-player occupant) is released to
        /// drive or walk off, and the vehicle may despawn.
        /// </summary>
        public static void ReleaseVehicle(Vehicle vehicle, Config config, Ped driver, bool releaseOccupants)
        {
            if (!IsValid(vehicle))
            {
                return;
            }

            List<Ped> peds = new List<Ped>();
            if (IsValid(driver))
            {
                peds.Add(driver);
            }

            if (releaseOccupants)
            {
                peds.AddRange(vehicle.Occupants.Where(p => IsValid(p) && (driver == null || p.Handle != driver.Handle)));
            }

            foreach (Ped ped in peds.Where(p => !p.IsPlayer))
            {
                ReleasePed(ped, ped.Position, false, false, config, ped.IsInVehicle(vehicle) ? vehicle : null, ped.SeatIndex,
                    false, false, true, false, true, false, null, true);
            }

            ForgetVehicle(vehicle.Handle);
            vehicle.IsPersistent = false;
            vehicle.MarkAsNoLongerNeeded();
        }

        /// <summary>Same as ReleaseVehicle, without a driver.</summary>
        public static void ReleaseVehicle(Vehicle vehicle, Config config) => ReleaseVehicle(vehicle, config, null, false);

        /// <summary>Same as ReleaseVehicle.</summary>
        public static void DismissVehicle(Vehicle vehicle, Config config, Ped driver, bool releaseOccupants) => ReleaseVehicle(vehicle, config, driver, releaseOccupants);

        /// <summary>Same as ReleaseVehicle: the vehicle stops being the script's mission vehicle.</summary>
        public static void MarkMissionEntity(Vehicle vehicle, Config config, Ped driver, bool releaseOccupants) => ReleaseVehicle(vehicle, config, driver, releaseOccupants);

        /// <summary>Releases the vehicle when it is untagged or tagged by this owner; another owner's vehicle stays.</summary>
        public static void ReleaseVehicle(Vehicle vehicle, Config config, string ownerTag)
        {
            if (!IsValid(vehicle))
            {
                return;
            }

            if (vehicleTags.TryGetValue(vehicle.Handle, out string tag) && !string.Equals(tag, ownerTag ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ReleaseVehicle(vehicle, config, null, false);
        }

        /// <summary>Deletes every non-player occupant, then releases the vehicle.</summary>
        public static void DeleteAllVehiclePeds(Vehicle vehicle, Config config, Ped driver, bool releaseOccupants)
        {
            if (!IsValid(vehicle))
            {
                return;
            }

            foreach (Ped ped in vehicle.Occupants.Where(p => IsValid(p) && !p.IsPlayer).ToList())
            {
                int handle = ped.Handle;
                ped.Delete();
                ForgetHandle(handle);
            }

            ReleaseVehicle(vehicle, config, null, false);
        }

        /// <summary>Clears the vehicle's hold, tag and seat claims so a new owner can take it; the law mark stays.</summary>
        public static void ResetVehicle(Vehicle vehicle)
        {
            if (IsValid(vehicle))
            {
                heldVehicles.Remove(vehicle.Handle);
                vehicleTags.Remove(vehicle.Handle);
                reservedSeats.Remove(vehicle.Handle);
            }
        }

        /// <summary>Resets the vehicle; the named driver, and with releaseOccupants the other occupants, are released.</summary>
        public static void ResetVehicle(Vehicle vehicle, Config config, Ped driver, bool releaseOccupants)
        {
            if (!IsValid(vehicle))
            {
                return;
            }

            ResetVehicle(vehicle);
            foreach (Ped ped in vehicle.Occupants.Where(p => IsValid(p) && !p.IsPlayer && (p == driver || releaseOccupants)).ToList())
            {
                ReleasePed(ped, ped.Position, false, false, config, vehicle, ped.SeatIndex, false, false, true, false, true, false, null, true);
            }
        }

        /// <summary>True when the vehicle can carry prisoners: driveable, not a bike and with rear seats.</summary>
        public static bool IsValidTransportVehicle(Vehicle vehicle)
        {
            if (!IsValid(vehicle) || vehicle.IsDead || !vehicle.IsDriveable)
            {
                return false;
            }

            if (vehicle.ClassType == VehicleClass.Motorcycles || vehicle.ClassType == VehicleClass.Cycles
                || Function.Call<bool>(Hash.IS_THIS_MODEL_A_BICYCLE, vehicle.Model.Hash))
            {
                return false;
            }

            return Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, vehicle.Model.Hash) >= MinTransportSeats;
        }

        /// <summary>True when the vehicle exists, can drive, is not held by the script and is not the player's.</summary>
        public static bool IsUsableVehicle(Vehicle vehicle)
        {
            Ped player = Game.Player.Character;
            return IsValid(vehicle) && !vehicle.IsDead && vehicle.IsDriveable && !heldVehicles.Contains(vehicle.Handle)
                && !(IsValid(player) && player.IsInVehicle(vehicle));
        }

        /// <summary>True when nobody sits in the seat and nobody claimed it.</summary>
        public static bool IsSeatFree(Vehicle vehicle, VehicleSeat seat)
        {
            return IsValid(vehicle) && vehicle.IsSeatFree(seat)
                && !(reservedSeats.TryGetValue(vehicle.Handle, out var seats) && seats.ContainsKey(seat));
        }

        /// <summary>Same as IsSeatFree.</summary>
        public static bool IsSeatAvailable(Vehicle vehicle, VehicleSeat seat) => IsSeatFree(vehicle, seat);

        /// <summary>Same as IsSeatFree.</summary>
        public static bool IsSeatClear(Vehicle vehicle, VehicleSeat seat) => IsSeatFree(vehicle, seat);

        /// <summary>True when either rear seat is free.</summary>
        public static bool IsRearSeatFree(Vehicle vehicle) => IsSeatFree(vehicle, VehicleSeat.LeftRear) || IsSeatFree(vehicle, VehicleSeat.RightRear);

        /// <summary>Claims the seat when it is free; false when taken or claimed.</summary>
        public static bool TryReserveSeat(Vehicle vehicle, VehicleSeat seat) => ClaimSeat(vehicle, seat, 0);

        /// <summary>Same as TryReserveSeat.</summary>
        public static bool TryClaimSeat(Vehicle vehicle, VehicleSeat seat) => TryReserveSeat(vehicle, seat);

        /// <summary>Gives up the claim on the seat.</summary>
        public static void ReleaseSeat(Vehicle vehicle, VehicleSeat seat)
        {
            if (vehicle != null && reservedSeats.TryGetValue(vehicle.Handle, out var seats))
            {
                seats.Remove(seat);
                if (seats.Count == 0)
                {
                    reservedSeats.Remove(vehicle.Handle);
                }
            }
        }

        /// <summary>
        /// Gives up the seats the ped claimed: in the given vehicle or any, and only the given seat
        /// unless it is None.
        /// </summary>
        public static void ReleasePedSeat(Ped ped, Vehicle vehicle, VehicleSeat seat)
        {
            if (ped == null)
            {
                return;
            }

            foreach (int vehicleHandle in reservedSeats.Keys.Where(h => vehicle == null || h == vehicle.Handle).ToList())
            {
                Dictionary<VehicleSeat, int> seats = reservedSeats[vehicleHandle];
                foreach (VehicleSeat claimed in seats.Where(kv => kv.Value == ped.Handle && (seat == VehicleSeat.None || kv.Key == seat)).Select(kv => kv.Key).ToList())
                {
                    seats.Remove(claimed);
                }

                if (seats.Count == 0)
                {
                    reservedSeats.Remove(vehicleHandle);
                }
            }
        }

        /// <summary>Claims the seat for the ped and sends it there; false when the seat is taken or claimed.</summary>
        public static bool TryEnterSeat(Ped ped, Vehicle vehicle, VehicleSeat seat, Config config)
        {
            if (!IsValid(ped) || ped.IsDead || !IsValid(vehicle) || vehicle.IsDead || !ClaimSeat(vehicle, seat, ped.Handle))
            {
                return false;
            }

            ped.Task.EnterVehicle(vehicle, seat);
            return true;
        }

        /// <summary>
        /// Keeps the driver in the stopped vehicle for durationMs: the driver is held, brakes, and
        /// optionally ignores events and keeps its task; the vehicle is held.
        /// </summary>
        public static void HoldDriverInVehicle(Ped driver, Vehicle vehicle, int durationMs, bool blockEvents, bool keepTask)
        {
            if (!IsValid(driver) || driver.IsDead || !IsValid(vehicle))
            {
                return;
            }

            Reserve(driver.Handle, durationMs);
            HoldVehicle(vehicle);
            if (blockEvents)
            {
                driver.BlockPermanentEvents = true;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, driver.Handle, true);
            }

            if (keepTask)
            {
                Function.Call(Hash.SET_PED_KEEP_TASK, driver.Handle, true);
            }

            if (driver.IsInVehicle(vehicle))
            {
                Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, driver.Handle, vehicle.Handle, VehicleHoldBrakeAction, durationMs);
            }
        }

        /// <summary>After occupants were ordered out: the seat claims go and the doors unlock.</summary>
        public static void OnVehicleExitOrdered(Vehicle vehicle)
        {
            if (IsValid(vehicle))
            {
                reservedSeats.Remove(vehicle.Handle);
                vehicle.LockStatus = VehicleLockStatus.Unlocked;
            }
        }

        /// <summary>Lights on with silent sirens, for a patrol car cruising with its lights.</summary>
        public static void SetVehicleLightsForCruise(Vehicle vehicle)
        {
            if (IsValid(vehicle))
            {
                vehicle.AreLightsOn = true;
                Function.Call(Hash.SET_VEHICLE_HAS_MUTED_SIRENS, vehicle.Handle, true);
            }
        }

        /// <summary>Shows the line as a subtitle when the player rides in or stands near the vehicle and RP messages are on.</summary>
        public static void SayFromVehicle(Vehicle vehicle, Config config, string line)
        {
            Ped player = Game.Player.Character;
            config = config ?? ActiveConfig;
            if (!IsValid(vehicle) || !IsValid(player) || string.IsNullOrEmpty(line) || (config != null && !config.RpMessagesEnabled))
            {
                return;
            }

            if (player.IsInVehicle(vehicle) || player.Position.DistanceTo(vehicle.Position) <= SayFromVehicleRange)
            {
                Screen.ShowSubtitle(line);
            }
        }

        /// <summary>
        /// The driver signals for durationMs: the left, the right or (neither chosen) both
        /// indicators blink; Update switches them off again.
        /// </summary>
        public static void SignalFromVehicle(Ped driver, Vehicle vehicle, int durationMs, bool leftOnly, bool rightOnly)
        {
            if (!IsValid(vehicle) || vehicle.IsDead || (driver != null && !vehicle.IsSeatFree(VehicleSeat.Driver) && vehicle.Driver != driver))
            {
                return;
            }

            bool both = !leftOnly && !rightOnly;
            vehicle.IsLeftIndicatorLightOn = leftOnly || both;
            vehicle.IsRightIndicatorLightOn = rightOnly || both;
            signals[vehicle.Handle] = Game.GameTime + Math.Max(0, durationMs);
        }

        private static bool ClaimSeat(Vehicle vehicle, VehicleSeat seat, int pedHandle)
        {
            if (!IsSeatFree(vehicle, seat))
            {
                return false;
            }

            if (!reservedSeats.TryGetValue(vehicle.Handle, out var seats))
            {
                seats = new Dictionary<VehicleSeat, int>();
                reservedSeats[vehicle.Handle] = seats;
            }

            seats[seat] = pedHandle;
            return true;
        }

        private static void UpdateSignals(int now)
        {
            foreach (int handle in signals.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
            {
                signals.Remove(handle);
                if (Entity.FromHandle(handle) is Vehicle vehicle && vehicle.Exists())
                {
                    vehicle.IsLeftIndicatorLightOn = false;
                    vehicle.IsRightIndicatorLightOn = false;
                }
            }
        }

        private static void ForgetVehicle(int handle)
        {
            heldVehicles.Remove(handle);
            vehicleTags.Remove(handle);
            lawVehicles.Remove(handle);
            reservedSeats.Remove(handle);
            signals.Remove(handle);
        }
    }
}
