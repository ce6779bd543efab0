using System.Collections.Generic;
using App.Reporting;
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
        public static List<WeaponHash> GetWeapons(Ped ped) => WeaponCatalog.GetWeapons(ped);

        /// <summary>The ammo the ped has for the weapon; 0 when it lacks the weapon or is missing.</summary>
        public static int GetAmmo(Ped ped, WeaponHash weapon) => WeaponCatalog.GetAmmo(ped, weapon);
    }
}
