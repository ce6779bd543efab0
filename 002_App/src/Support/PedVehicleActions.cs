using GTA;
using GTA.Math;
using GTA.Native;

namespace Support
{
    /// <summary>
    /// Each helper returns false or does nothing when the ped or vehicle is null or no longer
    /// exists.
    /// </summary>
    internal static class PedVehicleActions
    {
        /// <summary>True for bikes and quad bikes.</summary>
        public static bool IsTwoWheeled(Vehicle vehicle)
        {
            return vehicle != null && vehicle.Exists() && (vehicle.Model.IsBike || vehicle.Model.IsQuadBike);
        }

        public static bool IsEnteringVehicle(Ped ped)
        {
            return ped != null && ped.Exists() && Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, ped.Handle, 160);
        }

        public static bool IsPedRagdolling(Ped ped)
        {
            // Counts as ragdolling if either the wrapper property or the native check says so.
            return ped != null && ped.Exists() && (ped.IsRagdoll || Function.Call<bool>(Hash.IS_PED_RAGDOLL, ped.Handle));
        }

        /// <summary>
        /// Unlocks <paramref name="vehicle"/> and tasks the ped to enter it at <paramref name="seat"/>.
        /// <paramref name="timeout"/> = task timeout, <paramref name="speed"/> = movement speed.
        /// </summary>
        public static void SeatPedInVehicle(Ped ped, Vehicle vehicle, VehicleSeat seat, int timeout, float speed)
        {
            if (ped == null || !ped.Exists() || vehicle == null || !vehicle.Exists())
                return;

            // Unlocked first so the lock cannot block the enter task. The vehicle stays unlocked
            // afterwards.
            vehicle.LockStatus = VehicleLockStatus.Unlocked;
            Function.Call(
                Hash.TASK_ENTER_VEHICLE,
                ped.Handle,
                vehicle.Handle,
                timeout,
                (int)seat,
                speed,
                1,
                0);
        }

        /// <summary>
        /// Unblocks the ped's events and marks it as no longer needed, returning it to the game's AI.
        /// </summary>
        public static void ReleasePedControl(Ped ped)
        {
            if (ped == null || !ped.Exists())
                return;

            // Both the property and the native flag are cleared before release, so the game AI can
            // react to events again.
            ped.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);
            ped.MarkAsNoLongerNeeded();
        }
    }
}
