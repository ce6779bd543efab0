using GTA;

namespace Support
{
    /// <summary>
    /// Distance checks between two peds.
    /// </summary>
    internal static class PedDistanceHelper
    {
        /// <summary>
        /// True when both peds exist and stand within range metres of each other.
        /// </summary>
        public static bool IsWithinRange(Ped ped, Ped target, float range)
        {
            if (ped == null || !ped.Exists() || target == null || !target.Exists())
            {
                return false;
            }

            return ped.Position.DistanceTo(target.Position) <= range;
        }
    }
}
