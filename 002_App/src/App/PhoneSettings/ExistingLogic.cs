/*
 * Remembers which weapons a ped last used and offers them back as an ordered list of slots.
 * UpdateWeaponTracking polls the selected weapon at most every 100 ms. Like TryGiveWeapon, it
 * passes any change to SetPreferredWeapon, which sorts the weapon into the recent, ranged or melee
 * memory. GetWeaponSlots turns those memories into WeaponSlot entries, keeping only weapons the
 * ped still holds and always ending with an unarmed fallback.
 */
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using iFruitAddon2;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using Animations;

namespace App.PhoneSettings
{
    internal readonly struct WeaponSlot
    {
        private readonly Pose kind;
        private readonly WeaponHash weaponHash;

        public WeaponSlot(Pose source, WeaponHash weapon)
        {
            kind = source;
            weaponHash = weapon;
        }

        public Pose GetKind()
        {
            return kind;
        }

        public WeaponHash GetWeapon()
        {
            return weaponHash;
        }
    }

    internal sealed class WeaponTracker
    {
        private const int InteractionIntervalMs = 100;
        /// <summary>
        /// SetPreferredWeapon compares this with the result of GET_WEAPONTYPE_GROUP. A match stores
        /// the weapon in the melee memory.
        /// </summary>
        private const uint PedWeaponHash = 3566412244u;
        private int cachedPedHandle;
        private int nextCheckTime;
        private uint refreshedWeapon;
        private bool weaponCaptured;
        /// <summary>
        /// The three memories start Unarmed and are never set back to Unarmed, because
        /// SetPreferredWeapon ignores it.
        /// </summary>
        private WeaponHash mostRecentPedWeapon = WeaponHash.Unarmed;
        private WeaponHash restoredPedWeapon = WeaponHash.Unarmed;
        private WeaponHash savedPedWeapon = WeaponHash.Unarmed;

        public void UpdateWeaponTracking(Ped ped, bool animationOnly)
        {
            if (animationOnly || ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }

            int gameTime = Game.GameTime;
            if (gameTime < nextCheckTime)
            {
                return;
            }

            nextCheckTime = gameTime + InteractionIntervalMs;
            // A different ped handle clears the captured flag, so the first poll for that ped is
            // always processed.
            if (cachedPedHandle != ped.Handle)
            {
                cachedPedHandle = ped.Handle;
                weaponCaptured = false;
            }

            uint weapon = Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, ped.Handle);
            // The selection is unchanged since the last processed value, so there is nothing to
            // update.
            if (weaponCaptured && weapon == refreshedWeapon)
            {
                return;
            }

            weaponCaptured = true;
            refreshedWeapon = weapon;
            SetPreferredWeapon((WeaponHash)weapon);
        }

        /// <summary>
        /// Slot order is Recent, then Ranged and Melee only when they differ from Recent, then
        /// Fallback. Example: recent and ranged are both a pistol and melee is a knife, all still
        /// owned. The result is Recent pistol, Melee knife, Fallback unarmed.
        /// </summary>
        public IReadOnlyList<WeaponSlot> GetWeaponSlots(Ped ped)
        {
            List<WeaponSlot> list = new List<WeaponSlot>(3);
            AddFirstWeapon(list, ped, Pose.Recent, mostRecentPedWeapon);
            if (restoredPedWeapon != mostRecentPedWeapon)
            {
                AddFirstWeapon(list, ped, Pose.Ranged, restoredPedWeapon);
            }

            if (savedPedWeapon != mostRecentPedWeapon)
            {
                AddFirstWeapon(list, ped, Pose.Melee, savedPedWeapon);
            }

            list.Add(new WeaponSlot(Pose.Fallback, WeaponHash.Unarmed));
            return list;
        }

        public bool TryGiveWeapon(Ped ped, WeaponHash weapon)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return false;
            }

            // Unarmed is always allowed. Any other weapon must already be owned, so this method
            // only switches between weapons the ped has.
            if (weapon != WeaponHash.Unarmed && !Function.Call<bool>(Hash.DOES_PED_HAVE_WEAPON, ped.Handle, (uint)weapon, false))
            {
                return false;
            }

            Function.Call(Hash.SET_CURRENT_PED_WEAPON, ped.Handle, (uint)weapon, true);

            // Marking the given weapon as already seen stops the next poll from treating the
            // switch as a new selection.
            refreshedWeapon = (uint)weapon;
            weaponCaptured = true;
            SetPreferredWeapon(weapon);
            return true;
        }

        private void SetPreferredWeapon(WeaponHash weapon)
        {
            if (weapon == WeaponHash.Unarmed)
            {
                return;
            }

            // Weapons in the PedWeaponHash group fill the melee and recent memories. Other weapons
            // count only if WeaponClassifier accepts them as firearms.
            uint weaponGroup = Function.Call<uint>(Hash.GET_WEAPONTYPE_GROUP, (uint)weapon);
            if (weaponGroup == PedWeaponHash)
            {
                savedPedWeapon = weapon;
                mostRecentPedWeapon = weapon;
                return;
            }

            if (!WeaponClassifier.IsFirearm(weapon)) return;

            // Reached only when IsFirearm returns true for this weapon.
            mostRecentPedWeapon = weapon;
            restoredPedWeapon = weapon;
        }

        /// <summary>
        /// Skips Unarmed candidates, missing peds and weapons the ped no longer has, so a slot
        /// appears only for a weapon that can be selected now.
        /// </summary>
        private static void AddFirstWeapon(List<WeaponSlot> weapons, Ped ped, Pose source, WeaponHash candidate)
        {
            if (candidate == WeaponHash.Unarmed || ped == null || !ped.Exists())
            {
                return;
            }

            int pedHandle = ped.Handle;
            if (!Function.Call<bool>(Hash.DOES_PED_HAVE_WEAPON, pedHandle, (uint)candidate, false))
            {
                return;
            }

            weapons.Add(new WeaponSlot(source, candidate));
        }
    }
}
