using GTA;
using Support;

namespace ActionDispatch
{
    /// <summary>
    /// Tells whether the script owns an entity, and names the kind of ownership for the stuck
    /// entity report.
    /// </summary>
    internal static class ScriptOwnership
    {
        /// <summary>
        /// True for a ped the script tags, manages, has on a mission or has reserved; type is the
        /// ped's tag when it has one, otherwise the kind of hold.
        /// </summary>
        public static bool IsOwned(Ped ped, out string type)
        {
            type = null;
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            int handle = ped.Handle;
            string tag = PedQuery.GetPedTag(handle);
            if (!string.IsNullOrEmpty(tag))
            {
                type = tag;
            }
            else if (PedQuery.IsManagedHandle(handle))
            {
                type = "managed";
            }
            else if (PedQuery.OnMission(handle))
            {
                type = "mission";
            }
            else if (PedQuery.IsHandleReserved(handle))
            {
                type = "reserved";
            }

            return type != null;
        }

        /// <summary>
        /// True for a vehicle the script holds.
        /// </summary>
        public static bool IsOwned(Vehicle vehicle, out string type)
        {
            type = PedQuery.IsVehicleHeld(vehicle) ? "held" : null;
            return type != null;
        }
    }
}
