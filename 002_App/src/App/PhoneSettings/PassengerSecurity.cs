using GTA.Native;

namespace App.PhoneSettings
{
    /// <summary>
    /// Keeps a partner ped seated in their vehicle: blocks event reactions and being dragged out.
    /// </summary>
    internal static class PassengerSecurity
    {
        public static void SecurePassenger(GTA.Ped partner)
        {
            // Does nothing unless the partner exists and is already seated in a vehicle.
            if (partner == null || !partner.Exists() || !partner.IsInVehicle())
            {
                return;
            }

            // These five settings are reverted one by one in OccupantController.RestoreEjected.
            // Keep the two lists in step.
            partner.BlockPermanentEvents = true;
            GTA.Native.Function.Call(GTA.Native.Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, partner.Handle, true);
            GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_CONFIG_FLAG, partner.Handle, 184, true);
            GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_CONFIG_FLAG, partner.Handle, 429, true);
            GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_CAN_BE_DRAGGED_OUT, partner.Handle, false);
        }
    }
}
