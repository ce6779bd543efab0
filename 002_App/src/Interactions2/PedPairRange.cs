using GTA;

namespace Interactions2
{
    /// <summary>
    /// Range test of a ped pair.
    /// </summary>
    internal static class PedPairRange
    {
        /// <summary>
        /// True when the pair has come apart: either ped is missing or dead, or they stand more
        /// than maxDistance apart.
        /// </summary>
        public static bool IsApart(Ped ped, Ped other, float maxDistance)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || other == null || !other.Exists() || other.IsDead)
            {
                return true;
            }
            return ped.Position.DistanceTo(other.Position) > maxDistance;
        }
    }
}
