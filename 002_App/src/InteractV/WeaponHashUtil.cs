using GTA;
using InteractV.Data;
using Support;

namespace InteractV
{
    /// <summary>
    /// Weapon helpers of the weapon-recovery jobs: how much a weapon is worth to a ped, whether a
    /// dropped one is worth picking up, what a ped holds and a weapon's name for the log.
    /// </summary>
    internal static class WeaponHashUtil
    {
        /// <summary>
        /// Worth of a weapon: 0 unarmed, 1 any other weapon that is no firearm (melee, thrown),
        /// 2 a pistol, 3 any other firearm.
        /// </summary>
        public static int GetWeaponScore(WeaponHash weapon)
        {
            if (weapon == WeaponHash.Unarmed)
            {
                return 0;
            }
            if (WeaponData.Pistols.Contains(weapon))
            {
                return 2;
            }
            return WeaponData.AllWeapons.Contains(weapon) ? 3 : 1;
        }

        /// <summary>True when the offered weapon is worth more than the one held.</summary>
        public static bool IsBetterWeapon(WeaponHash held, WeaponHash offered)
        {
            return GetWeaponScore(offered) > GetWeaponScore(held);
        }

        /// <summary>The weapon the ped holds; Unarmed for a missing ped.</summary>
        public static WeaponHash GetCurrentWeapon(Ped ped)
        {
            return PedWeaponUtils.GetCurrentWeapon(ped);
        }

        /// <summary>The weapon's name for the log, or its number when it has none.</summary>
        public static string GetWeaponName(WeaponHash weapon)
        {
            return weapon.ToString();
        }
    }
}
