using System;
using System.Collections.Generic;
using GTA;

namespace AmbulanceStates
{
    /// <summary>
    /// What a ped carries: its weapons and their ammo.
    /// </summary>
    internal static class PedWeaponInventory
    {
        /// <summary>
        /// Every weapon the ped holds, unarmed left out; empty for a missing ped. The list is a
        /// copy, so callers may take weapons away while going through it.
        /// </summary>
        public static List<WeaponHash> GetWeapons(Ped ped)
        {
            List<WeaponHash> weapons = new List<WeaponHash>();
            if (ped == null || !ped.Exists())
            {
                return weapons;
            }

            foreach (WeaponHash weapon in Enum.GetValues(typeof(WeaponHash)))
            {
                if (weapon != WeaponHash.Unarmed && !weapons.Contains(weapon) && ped.Weapons.HasWeapon(weapon))
                {
                    weapons.Add(weapon);
                }
            }
            return weapons;
        }

        /// <summary>The ammo the ped has for the weapon; 0 when it lacks the weapon or is missing.</summary>
        public static int GetAmmo(Ped ped, WeaponHash weapon)
        {
            if (ped == null || !ped.Exists() || !ped.Weapons.HasWeapon(weapon))
            {
                return 0;
            }
            return ped.Weapons[weapon].Ammo;
        }
    }
}
