using System;

namespace InteractV.Runtime.Economy
{
    /// <summary>
    /// Unit values of products and weapons: the tuning's base price times the item's multiplier,
    /// scaled by the wealth of the zone (0 to 100) from half price in the poorest zone to one and a
    /// half times in the richest, rounded and never below 1.
    /// </summary>
    public static class PriceCalculator
    {
        /// <summary>A null product is valued at the base price.</summary>
        public static int ProductUnitValue(EconomyTuning tuning, float zoneWealth, EconomyProduct product)
        {
            return UnitValue(tuning, zoneWealth, product?.PriceMult ?? 1f);
        }

        /// <summary>The weapon's multiplier, or the tuning's WeaponPriceMult for an unlisted weapon.</summary>
        public static int WeaponUnitValue(EconomyTuning tuning, float zoneWealth, string weapon)
        {
            return UnitValue(tuning, zoneWealth, tuning?.GetWeaponPriceMult(weapon) ?? 1f);
        }

        private static int UnitValue(EconomyTuning tuning, float zoneWealth, float multiplier)
        {
            int basePrice = tuning?.BasePrice ?? 1;
            float wealthFactor = 0.5f + Math.Max(0f, Math.Min(100f, zoneWealth)) / 100f;
            return Math.Max(1, (int)Math.Round(basePrice * Math.Max(0f, multiplier) * wealthFactor, MidpointRounding.AwayFromZero));
        }
    }
}
