using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using Support;

namespace App.Reporting
{
    /// <summary>
    /// What a ped carries, read from its weapon inventory: the weapons, their ammo and which of
    /// them are firearms.
    /// </summary>
    internal static class WeaponCatalog
    {
        /// <summary>
        /// The weapons the ped carries, in inventory order, without Unarmed. A null or missing
        /// ped gives an empty list.
        /// </summary>
        public static List<WeaponHash> GetWeapons(Ped ped)
        {
            return PedWeaponUtils.GetWeaponInventory(ped).Select(entry => entry.Weapon).Distinct().ToList();
        }

        /// <summary>Rounds the ped holds for the weapon; 0 when it does not carry it.</summary>
        public static int GetAmmo(Ped ped, WeaponHash weapon)
        {
            if (ped == null || !ped.Exists() || !ped.Weapons.HasWeapon(weapon))
            {
                return 0;
            }

            return ped.Weapons[weapon].Ammo;
        }

        /// <summary>
        /// True for weapons that fire ammunition: neither Unarmed nor a melee weapon.
        /// </summary>
        public static bool UsesAmmo(WeaponHash weapon)
        {
            if (weapon == WeaponHash.Unarmed)
            {
                return false;
            }

            WeaponGroup group = (WeaponGroup)Function.Call<uint>(Hash.GET_WEAPONTYPE_GROUP, (uint)weapon);
            return group != WeaponGroup.Melee && group != WeaponGroup.Unarmed;
        }

        /// <summary>
        /// True when the ped carries the weapon and it is a gun: not melee, thrown or Unarmed.
        /// </summary>
        public static bool IsFirearm(Ped ped, WeaponHash weapon)
        {
            if (ped == null || !ped.Exists() || weapon == WeaponHash.Unarmed || !ped.Weapons.HasWeapon(weapon))
            {
                return false;
            }

            WeaponGroup group = ped.Weapons[weapon].Group;
            return group != WeaponGroup.Melee && group != WeaponGroup.Thrown && group != WeaponGroup.Unarmed;
        }
    }
}
