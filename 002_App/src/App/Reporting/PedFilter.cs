using System;
using GTA;

namespace App.Reporting
{
    internal static class PedFilter
    {
        public static Func<Ped, bool> Filter { get; set; }

        /// <summary>Sets the filter; null clears it, so every ped then fails.</summary>
        public static void SetPredicate(Func<Ped, bool> predicate)
        {
            Filter = predicate;
        }

        /// <summary>
        /// Returns false for a null or deleted ped, and when no Filter is set.
        /// </summary>
        public static bool Passes(Ped ped)
        {
            if (ped != null && ped.Exists())
            {
                return Filter?.Invoke(ped) ?? false;
            }
            return false;
        }
    }
}
