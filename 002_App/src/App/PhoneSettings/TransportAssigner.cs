/*
 * Chooses the ped that drives an interaction's transport vehicle, prepares it, and records it in
 * TransportDriver. AssignTransportDriver keeps a usable ped already at the wheel, and otherwise
 * takes a free ally or LeaderA. AssignFallbackDriver prefers LeaderA, then the current driver,
 * then a side A ally, and skips LeaderB for the last two. A chosen ped on foot is told to enter
 * the driver seat only when that seat is free. MoveDriverNearVehicle then sends the recorded
 * driver toward a road node near LeaderB.
 */
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Helpers;
using InteractV.Models;
using Support;

namespace App.PhoneSettings
{
    internal static class TransportAssigner
    {
        public static void AssignTransportDriver(Interaction interaction, Vehicle vehicle)
        {
            if (interaction == null || vehicle == null || !vehicle.Exists())
                return;

            Ped driver = vehicle.Driver;
            // A living non-player driver already in the seat is kept and prepared. No enter task
            // is needed because it is already seated.
            if (driver != null && driver.Exists() && driver.IsAlive && !driver.IsPlayer)
            {
                interaction.TransportDriver = driver;
                PrepareLawPed(driver);
                return;
            }

            // Null means no ally and no LeaderA were usable, and in that case TransportDriver is
            // left untouched.
            Ped chosenDriver = FindAvailableAlly(interaction);
            if (chosenDriver == null)
                return;

            interaction.TransportDriver = chosenDriver;

            // When the fallback returned LeaderA, it is recorded as driver but not prepared and
            // not sent to the vehicle.
            if (interaction.LeaderA != null && interaction.LeaderA.Exists() && chosenDriver.Handle == interaction.LeaderA.Handle)
                return;

            PrepareLawPed(chosenDriver);

            // The enter task is issued only when the seat is empty and the ped is on foot.
            // Otherwise only the assignment is recorded.
            if (vehicle.IsSeatFree(VehicleSeat.Driver) && !chosenDriver.IsInVehicle())
                chosenDriver.Task.EnterVehicle(vehicle, VehicleSeat.Driver, -1, 2f, EnterVehicleFlags.None);
        }

        /// <summary>
        /// Side A allies are checked before side B, and the first that exists, is alive, is not the
        /// player and is on foot wins. LeaderA is the fallback whether or not it is in a vehicle.
        /// Null is returned when nobody qualifies.
        /// </summary>
        public static Ped FindAvailableAlly(Interaction interaction)
        {
            if (interaction == null)
                return null;

            foreach (Ally ally in interaction.AlliesA.Concat(interaction.AlliesB))
            {
                if (ally?.Ped == null || !ally.Ped.Exists())
                    continue;

                if (!ally.Ped.IsAlive || ally.Ped.IsPlayer || ally.Ped.IsInVehicle())
                    continue;

                return ally.Ped;
            }

            if (interaction.LeaderA != null && interaction.LeaderA.Exists() && interaction.LeaderA.IsAlive)
                return interaction.LeaderA;

            return null;
        }

        /// <summary>
        /// Unlike AssignTransportDriver, a seated driver is kept only when LeaderA is unusable.
        /// That path returns without preparing the driver or issuing any task.
        /// </summary>
        public static void AssignFallbackDriver(Interaction interaction, Vehicle vehicle)
        {
            if (interaction == null || vehicle == null || !vehicle.Exists())
                return;

            Ped target = interaction.LeaderB;
            Ped chosenDriver = null;

            if (interaction.LeaderA != null && interaction.LeaderA.Exists() && interaction.LeaderA.IsAlive && !interaction.LeaderA.IsPlayer)
                chosenDriver = interaction.LeaderA;

            if (chosenDriver == null)
            {
                Ped currentDriver = vehicle.Driver;
                if (currentDriver != null && currentDriver.Exists() && currentDriver.IsAlive && !currentDriver.IsPlayer &&
                    (target == null || currentDriver.Handle != target.Handle))
                {
                    interaction.TransportDriver = currentDriver;
                    return;
                }
            }

            // An ally who is LeaderB is skipped, so the captive is never picked from the ally
            // list.
            if (chosenDriver == null && interaction.AlliesA != null)
            {
                foreach (Ally ally in interaction.AlliesA)
                {
                    Ped allyPed = ally?.Ped;
                    if (allyPed == null || !allyPed.Exists() || !allyPed.IsAlive || allyPed.IsPlayer)
                        continue;

                    if (target != null && allyPed.Handle == target.Handle)
                        continue;

                    chosenDriver = allyPed;
                    break;
                }
            }

            if (chosenDriver == null)
                return;

            interaction.TransportDriver = chosenDriver;

            if (vehicle.IsSeatFree(VehicleSeat.Driver) && !chosenDriver.IsInVehicle())
                chosenDriver.Task.EnterVehicle(vehicle, VehicleSeat.Driver, -1, 2f, EnterVehicleFlags.None);
        }

        public static void MoveDriverNearVehicle(Interaction interaction, Vehicle vehicle)
        {
            // LeaderB is the reference point. Nothing happens unless LeaderB, the vehicle and a
            // living driver all exist.
            Ped backupDriver = interaction != null ? interaction.LeaderB : null;
            if (backupDriver == null || !backupDriver.Exists())
                return;

            if (vehicle == null || !vehicle.Exists())
                return;

            // The recorded TransportDriver takes precedence over whoever is at the wheel.
            Ped cruiserDriver = interaction != null && interaction.TransportDriver != null
                ? interaction.TransportDriver
                : vehicle.Driver;

            if (cruiserDriver == null || !cruiserDriver.Exists() || !cruiserDriver.IsAlive)
                return;

            Vector3 backupPos = backupDriver.Position;
            Vector3 toCruiser = vehicle.Position - backupPos;
            // The direction is flattened to the XY plane. If the vehicle is within 0.1 units of
            // LeaderB horizontally, a random horizontal direction replaces it, so a near-zero
            // vector is never normalized.
            toCruiser.Z = 0f;

            if (toCruiser.Length() > 0.1f)
                toCruiser.Normalize();
            else
                toCruiser = Vector3.RandomXY();

            // The goal is 9 units from LeaderB toward the vehicle. With LeaderB at (0,0,0) and the
            // vehicle at (30,40,5), the direction is (0.6,0.8,0) and the goal is (5.4,7.2,0). The
            // goal is moved to the closest vehicle node whenever the native finds one.
            Vector3 raw = backupPos + (toCruiser * 9f);
            Vector3 safeFollowPos = raw;
            OutputArgument outPos = new OutputArgument();
            OutputArgument outHeading = new OutputArgument();
            if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, raw.X, raw.Y, raw.Z, outPos, outHeading, 1, 3f, 0))
                safeFollowPos = outPos.GetResult<Vector3>();

            int drivingStyle = 786468;

            RoadPositioning.ApplyPedStability(cruiserDriver);
            // The driving style value is passed to the native unchanged, with speed 20 and the
            // vehicle's own model.
            Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, cruiserDriver.Handle, vehicle.Handle, safeFollowPos.X, safeFollowPos.Y, safeFollowPos.Z, 20f, 0, vehicle.Model.Hash, drivingStyle, 10f, true);
        }

        public static void PrepareLawPed(Ped driver)
        {
            if (driver == null || !driver.Exists() || driver.IsDead || driver.IsPlayer)
                return;

            // The managed property and the native both block non-temporary events. Keep-task makes
            // the assigned task persist.
            driver.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, driver.Handle, true);
            PedUtils.SetupLawPed(driver);
            // This combat attribute is set after SetupLawPed, so it is the last write to that
            // attribute.
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, driver.Handle, 5, false);
            Function.Call(Hash.SET_PED_KEEP_TASK, driver.Handle, true);
        }
    }
}
