using GTA;
using GTA.Math;

namespace App.Reporting
{
    /// <summary>
    /// Weapon pickups lying near a ped, for a ped that looks for a gun to grab.
    /// </summary>
    internal static class PickupLocator
    {
        private const float SearchRadius = 15f;

        /// <summary>
        /// Finds the pickup nearest the ped within 15 m. Gives its model name and handle, or null
        /// and 0 with false when none lies there.
        /// </summary>
        public static bool TryFindPickupNear(Ped ped, out string modelName, out int handle)
        {
            modelName = null;
            handle = 0;
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            Vector3 origin = ped.Position;
            foreach (Prop pickup in World.GetNearbyPickupObjects(origin, SearchRadius))
            {
                if (pickup == null || !pickup.Exists())
                {
                    continue;
                }

                modelName = pickup.Model.ToString();
                handle = pickup.Handle;
                return true;
            }

            return false;
        }
    }
}
