/*
 * Chooses a stationary, unoccupied, drivable vehicle near a point and has a ped throw a projectile
 * weapon at it. FindArsonTarget filters the nearby vehicles through IsBurnableParkedVehicle and
 * skips the player's current vehicle. It can also prefer vehicles with no live ped on foot close
 * by. ThrowMolotovAt gives the thrower the named weapon, selects it and issues the throw task
 * aimed at the chosen vehicle.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using Support;

namespace InteractV.Helpers
{
    /// <summary>Picks parked vehicles and sets them alight with a thrown molotov.</summary>
    public static class VehicleArsonUtils
    {
        public static void ThrowMolotovAt(Ped thrower, Vehicle target, string weapon)
        {
            // Returns without effect for a missing or dead thrower or a missing target.
            if (thrower == null || !thrower.Exists() || thrower.IsDead)
                return;

            if (target == null || !target.Exists())
                return;

            // A null, empty or whitespace weapon name falls back to the default name; any other
            // name is trimmed.
            string weaponName = string.IsNullOrWhiteSpace(weapon)
                ? Ignite.ArsonConstants.DefaultMolotovWeaponName
                : weapon.Trim();

            int weaponHash = Function.Call<int>(Hash.GET_HASH_KEY, weaponName);

            // A zero hash skips giving and selecting the weapon, but the throw task below is still
            // issued.
            if (weaponHash != 0)
            {
                Function.Call(Hash.GIVE_WEAPON_TO_PED, thrower.Handle, weaponHash, 2, false, true);

                Function.Call(
                    Hash.SET_CURRENT_PED_WEAPON,
                    thrower.Handle,
                    weaponHash,
                    true);
            }

            // Aims 0.9 units above the vehicle's position rather than at the position itself.
            Vector3 aim = target.Position + new Vector3(0f, 0f, 0.9f);

            Function.Call(
                Hash.TASK_THROW_PROJECTILE,
                thrower.Handle,
                aim.X,
                aim.Y,
                aim.Z,
                0,
                0);
        }

        /// <summary>
        /// Picks the nearest burnable parked vehicle near <paramref name="from"/>, skipping the player's vehicle.
        /// <paramref name="preferredPedClearRadius"/> prefers vehicles without live pedestrians on foot within that radius.
        /// </summary>
        public static Vehicle FindArsonTarget(
            Vector3 from,
            float radius,
            Config config,
            float preferredPedClearRadius = 0f,
            ISet<int> ignoredPedHandles = null)
        {
            // A null vehicle array yields null.
            Vehicle[] vehicles = PedQuery.GetNearbyVehicles(from, radius);
            if (vehicles == null) return null;

            Ped player = Game.Player.Character;

            Vehicle playerVehicle =
                player != null &&
                player.Exists() &&
                player.IsInVehicle()
                    ? player.CurrentVehicle
                    : null;

            // Two candidates are tracked: the nearest qualifying vehicle overall, and the nearest
            // one with no live on-foot ped within preferredPedClearRadius.
            Vehicle farTarget = null;
            float farDistance = float.MaxValue;

            Vehicle nearClearTarget = null;
            float nearClearDistance = float.MaxValue;

            foreach (Vehicle vehicle in vehicles)
            {
                if (!IsBurnableParkedVehicle(vehicle))
                    continue;

                // The player's vehicle is matched by handle.
                if (playerVehicle != null &&
                    vehicle.Handle == playerVehicle.Handle)
                {
                    continue;
                }

                float distance = from.DistanceTo(vehicle.Position);

                if (distance < farDistance)
                {
                    farDistance = distance;
                    farTarget = vehicle;
                }

                // With the default radius of 0 the clearance check is skipped, so only the nearest
                // qualifying vehicle is found.
                if (preferredPedClearRadius <= 0f)
                    continue;

                if (HasLivePedestrianNear(vehicle, preferredPedClearRadius, ignoredPedHandles))
                    continue;

                if (distance < nearClearDistance)
                {
                    nearClearDistance = distance;
                    nearClearTarget = vehicle;
                }
            }

            // Example: vehicle A at 10 m has a ped beside it and B at 15 m is clear, so B is
            // returned; if neither is clear, A is. The result is null when nothing qualifies.
            return nearClearTarget ?? farTarget;
        }

        /// <summary>
        /// Counts only living peds on foot whose handle is not in ignored, and rechecks each one's
        /// distance from the vehicle against radius before treating it as near.
        /// </summary>
        private static bool HasLivePedestrianNear(Vehicle vehicle, float radius, ISet<int> ignored)
        {
            Ped[] peds = PedQuery.GetNearbyPeds(vehicle.Position, radius);
            if (peds == null)
                return false;

            foreach (Ped ped in peds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsInVehicle())
                    continue;

                if (ignored != null && ignored.Contains(ped.Handle))
                    continue;

                if (ped.Position.DistanceTo(vehicle.Position) <= radius)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A vehicle qualifies only if it exists, is not dead, is drivable, is not emergency class,
        /// moves at 1.5 or less, has its searchlight off, and has no living ped in any seat.
        /// </summary>
        public static bool IsBurnableParkedVehicle(Vehicle v)
        {
            if (v == null || !v.Exists() || v.IsDead)
                return false;

            if (!v.IsDriveable)
                return false;

            if (v.ClassType == VehicleClass.Emergency)
                return false;

            if (v.Speed > 1.5f)
                return false;

            if (Function.Call<bool>(Hash.IS_VEHICLE_SEARCHLIGHT_ON, v.Handle))
                return false;

            // Starts at -1, the driver seat in VehicleSeat, and then covers each passenger seat up
            // to PassengerCapacity.
            for (int seat = -1; seat < v.PassengerCapacity; seat++)
            {
                Ped ped = v.GetPedOnSeat((VehicleSeat)seat);

                if (ped != null && ped.Exists() && !ped.IsDead)
                    return false;
            }

            return true;
        }
    }
}
