using System;
using System.Collections.Generic;
using InteractV.Models;
using InteractV.Runtime.Economy;

namespace Support
{
    /// <summary>
    /// Prices of a crew's weapons and of its vehicles for phone-ordered operations.
    /// </summary>
    internal static class LoadoutPricing
    {
        /// <summary>
        /// What the weapons cost for the whole crew: each item's unit value plus its rounds, sold in
        /// boxes of AmmoBoxRounds, times the number of men. The items default to the gang's own
        /// loadout. Nothing is charged without an active economy or for an empty crew.
        /// </summary>
        public static long GetLoadoutCost(GangProfile profile, int crew, IReadOnlyList<LoadoutItem> items)
        {
            EconomyTuning tuning = FactionEconomyService.Active?.Tuning;
            IEnumerable<LoadoutItem> loadout = (IEnumerable<LoadoutItem>)items ?? profile?.Loadout;
            if (tuning == null || loadout == null || crew <= 0)
            {
                return 0L;
            }

            long perMan = 0L;
            foreach (LoadoutItem item in loadout)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Weapon))
                {
                    continue;
                }

                perMan += PriceCalculator.WeaponUnitValue(tuning, tuning.DefaultZoneWealth, item.Weapon);
                // Melee weapons and infinite ammo carry no rounds to pay for. 25 rounds fill 3
                // boxes.
                if (!item.Melee && !item.InfiniteAmmo && item.Ammo > 0)
                {
                    int boxes = (item.Ammo + EconomyTuning.AmmoBoxRounds - 1) / EconomyTuning.AmmoBoxRounds;
                    perMan += (long)boxes * tuning.GetWeaponAmmoPrice(item.Weapon);
                }
            }

            return perMan * crew;
        }

        /// <summary>
        /// The class's own cost when it has one, otherwise the fallback; never below 0.
        /// </summary>
        public static int GetVehicleCost(VehicleClassSpec vehicleClass, int fallbackCost)
        {
            if (vehicleClass != null && vehicleClass.Cost > 0)
            {
                return vehicleClass.Cost;
            }

            return Math.Max(0, fallbackCost);
        }
    }
}
