/*
 * Reads and changes a ped's weapons and keeps a protection mark on peds. The mark lives in two
 * places, an in-memory set of handles and a bool decorator on the ped, and IsWeaponProtected
 * accepts either. The give helpers either top up ammo for weapons already held or hand over new
 * ones.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;

namespace Support
{
    internal static class PedWeaponUtils
    {
        private const int ProtectionFlag = 1;

        /// <summary>
        /// Handles marked by ProtectWeapons; entries are never removed in this class.
        /// </summary>
        private static readonly HashSet<int> ProtectedPeds = new HashSet<int>();

        public static readonly string WeaponProtectionKey = "WEAPON_UNARMED";

        public static bool IsWeaponProtected(Ped ped)
        {
            if (ped == null || !ped.Exists())
                return false;

            if (ProtectedPeds.Contains(ped.Handle))
                return true;

            // Used when the handle is not in the set: the decorator must both exist and be true.
            return Function.Call<bool>(Hash.DECOR_EXIST_ON, ped.Handle, WeaponProtectionKey) &&
                   Function.Call<bool>(Hash.DECOR_GET_BOOL, ped.Handle, WeaponProtectionKey);
        }

        public static void ProtectWeapons(Ped ped)
        {
            if (ped == null || !ped.Exists())
                return;

            ProtectedPeds.Add(ped.Handle);
            Function.Call(Hash.DECOR_SET_BOOL, ped.Handle, WeaponProtectionKey, true);
        }

        public static WeaponHash GetCurrentWeapon(Ped ped)
        {
            if (ped == null || !ped.Exists())
                return WeaponHash.Unarmed;

            uint hash = Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, ped.Handle);
            // A zero hash and the unarmed hash both map to Unarmed.
            if (hash == 0u || hash == unchecked((uint)WeaponHash.Unarmed))
                return WeaponHash.Unarmed;

            return (WeaponHash)hash;
        }

        public static List<(WeaponHash Weapon, int Ammo)> GetWeaponInventory(Ped ped)
        {
            List<(WeaponHash, int)> list = new List<(WeaponHash, int)>();
            if (ped == null || !ped.Exists())
                return list;

            foreach (Weapon weapon in ped.Weapons)
            {
                // Unarmed and slots the ped does not hold are left out, so an empty list means no
                // real weapons.
                if (weapon != null && weapon.IsPresent && weapon.Hash != WeaponHash.Unarmed)
                    list.Add((weapon.Hash, weapon.Ammo));
            }

            return list;
        }

        public static void GiveWeapon(Ped ped, WeaponHash weapon, int ammo = 60)
        {
            if (ped == null || !ped.Exists() || weapon == WeaponHash.Unarmed)
                return;

            // Ammo is at least 1; e.g. 0 or −5 becomes 1.
            int amount = Math.Max(1, ammo);
            if (Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON, ped.Handle, (uint)weapon, false))
            {
                Function.Call(Hash.ADD_AMMO_TO_PED, ped.Handle, (uint)weapon, amount);
                return;
            }

            // New weapons are given loaded but not equipped, so the ped's current weapon stays as
            // it was.
            ped.Weapons.Give(weapon, amount, equipNow: false, isAmmoLoaded: true);
        }

        public static void GiveWeapons(Ped ped, IEnumerable<(WeaponHash Weapon, int Ammo)> weapons)
        {
            if (ped == null || !ped.Exists() || weapons == null)
                return;

            foreach (var (weapon, ammo) in weapons)
                GiveWeapon(ped, weapon, ammo);
        }

        public static List<(WeaponHash Weapon, int Ammo)> GiveAvailableWeapons(Ped ped, IEnumerable<(WeaponHash Weapon, int Ammo)> weapons)
        {
            var list = new List<(WeaponHash, int)>();
            if (ped == null || !ped.Exists() || weapons == null)
                return list;

            foreach (var (weapon, ammo) in weapons)
            {
                // Only weapons the ped already has get ammo back. The returned list holds exactly
                // what was restored, so callers can compare it with the input.
                if (weapon == WeaponHash.Unarmed || ammo <= 0)
                    continue;

                if (!Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON, ped.Handle, (uint)weapon, false))
                    continue;

                int restored = Math.Max(1, ammo);
                Function.Call(Hash.ADD_AMMO_TO_PED, ped.Handle, (uint)weapon, restored);
                list.Add((weapon, restored));
            }

            return list;
        }
    }
}
