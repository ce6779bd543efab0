/*
 * Creates a persistent transport vehicle with a law driver at a hidden point on a ring around the
 * player, and reserves rear seats for up to two passengers. SpawnTransport checks its inputs,
 * loads both models and requires a vehicle model with at least four seats. It then finds a spawn
 * point with FindSpawnPosition, creates and prepares the vehicle, confirms both rear seats are
 * free, creates the driver, and attaches vehicle and driver to the interaction. Each failure
 * returns null with a reason in spawnFailureReason and releases whatever models or vehicle were
 * taken so far.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using Localization;

namespace App.PhoneSettings
{
    /// <summary>
    /// Spawns a dedicated transport vehicle with a law driver for up to two passengers.
    /// </summary>
    internal static class TransportVehicleSpawner
    {
        private const Int32 ModelRequestTimeoutMs = 3000;
        /// <summary>
        /// Ring radius around the player position; with the 65 m height offset, each probe lies
        /// about 229.4 m (the square root of 220² + 65²) from playerWorldPosition.
        /// </summary>
        private const float SpawnRadius = 220f;
        private const float SpawnHeightOffset = 65f;
        private const float MinPlayerDistance = 60f;

        public static GTA.Vehicle SpawnTransport(
            Interaction arrestInteraction,
            IReadOnlyList<GTA.Ped> passengerCivilians,
            GTA.VehicleHash transportModel,
            GTA.PedHash driverModel,
            GTA.Math.Vector3 playerWorldPosition,
            Config cfg,
            IReadOnlyList<GTA.Math.Vector3> avoidWorldPositions,
            out GTA.Ped transportDriver,
            out GTA.Math.Vector3 spawnLocation,
            out string spawnFailureReason)
        {
            transportDriver = null;
            spawnLocation = GTA.Math.Vector3.Zero;
            spawnFailureReason = null;
            // At least one passenger is required; an empty list fails with the no-passengers
            // reason.
            if (arrestInteraction == null || passengerCivilians == null || passengerCivilians.Count == 0)
            {
                spawnFailureReason = StringTable.TransportNoPassengers();
                return null;
            }

            GTA.Model vModel = new GTA.Model(transportModel);
            GTA.Model dModel = new GTA.Model(driverModel);
            if (!RequestModel(vModel) || !RequestModel(dModel))
            {
                spawnFailureReason = StringTable.TransportModelLoadFailed();
                vModel.MarkAsNoLongerNeeded();
                dModel.MarkAsNoLongerNeeded();
                return null;
            }

            Int32 maxSeats = GTA.Native.Function.Call<Int32>(GTA.Native.Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS,
                vModel.Hash);
            // Models with fewer than 4 seats are rejected before any spawn point is searched for.
            if (maxSeats < 4)
            {
                spawnFailureReason = string.Format(StringTable.TransportTooFewSeatsFormat(), maxSeats);
                vModel.MarkAsNoLongerNeeded();
                dModel.MarkAsNoLongerNeeded();
                return null;
            }

            spawnLocation = FindSpawnPosition(playerWorldPosition, avoidWorldPositions);
            if (spawnLocation == GTA.Math.Vector3.Zero)
            {
                spawnFailureReason = StringTable.TransportNoSpawnPoint();
                vModel.MarkAsNoLongerNeeded();
                dModel.MarkAsNoLongerNeeded();
                return null;
            }

            var v = GTA.World.CreateVehicle(vModel, spawnLocation, 0f);
            // The vehicle model is released right after creation, whether or not it succeeded, so
            // the failure branch below releases only the driver model.
            vModel.MarkAsNoLongerNeeded();
            if (v == null || !v.Exists())
            {
                spawnFailureReason = StringTable.TransportVehicleCreateFailed();
                dModel.MarkAsNoLongerNeeded();
                return null;
            }

            // Persistent and mission-entity status keep the game from cleaning the vehicle up; the
            // later failure paths undo persistence before releasing it.
            v.IsPersistent = true;
            v.IsEngineRunning = true;
            v.LockStatus = GTA.VehicleLockStatus.Unlocked;
            GTA.Native.Function.Call(GTA.Native.Hash.SET_ENTITY_AS_MISSION_ENTITY, v.Handle, true, true);
            global::Animations.PedVehicleTasks.PrepareVehicle(v);
            // Checked after PrepareVehicle, so the rear seats are judged in their prepared state;
            // either rear seat being occupied fails the spawn.
            if (!global::Support.PedQuery.IsSeatFree(v, VehicleSeat.LeftRear) || !global::Support.PedQuery.IsSeatFree(v, VehicleSeat.RightRear))
            {
                spawnFailureReason = StringTable.TransportRearSeatsBusy();
                v.IsPersistent = false;
                v.MarkAsNoLongerNeeded();
                dModel.MarkAsNoLongerNeeded();
                return null;
            }

            Ped driver = v.CreatePedOnSeat(VehicleSeat.Driver, dModel);
            // Assigned before validation, so on the failure below the caller still receives
            // whatever CreatePedOnSeat returned.
            transportDriver = driver;
            dModel.MarkAsNoLongerNeeded();
            if (driver == null || !driver.Exists() || driver.IsDead)
            {
                spawnFailureReason = StringTable.TransportDriverCreateFailed();
                v.IsPersistent = false;
                v.MarkAsNoLongerNeeded();
                return null;
            }

            PedUtils.SetupLawPed(driver);
            TransportAssigner.PrepareLawPed(driver);
            arrestInteraction.TransportVehicle = v;
            arrestInteraction.TransportDriver = driver;
            // Only the first two list entries are considered, and a null or missing entry uses up
            // its slot, so [null, A, B] reserves only A.
            for (Int32 i = 0; i < passengerCivilians.Count && i < 2; i++)
            {
                if (passengerCivilians[i] != null && passengerCivilians[i].Exists())
                {
                    global::InteractV.Runtime.Arrest.TransportSeatRegistry.Reserve(v, passengerCivilians[i], cfg);
                }
            }

            DebugUtils.Log(cfg,
                string.Format(StringTable.TransportSpawnedFormat(), transportModel, v.Handle) + string.Format(StringTable.TransportDriverFormat(),
                    driver.Handle, spawnLocation.X, spawnLocation.Y, spawnLocation.Z) + string.Format(StringTable.TransportPlayerFormat(),
                    playerWorldPosition.X, playerWorldPosition.Y, playerWorldPosition.Z, maxSeats));
            return v;
        }

        private static Boolean RequestModel(GTA.Model model)
        {
            // Two timed attempts, as in StreetVehicleSpawner.
            return model.IsValid && (model.Request(ModelRequestTimeoutMs) || model.Request(ModelRequestTimeoutMs));
        }

        private static GTA.Math.Vector3 FindSpawnPosition(GTA.Math.Vector3 playerWorldPosition,
            IReadOnlyList<GTA.Math.Vector3> avoidWorldPositions)
        {
            Ped player = GTA.Game.Player?.Character;
            // Probes 12 points 30 degrees apart, counter-clockwise from +X; step 3 is 90 degrees,
            // giving an offset of about (0, 220, 65).
            for (Int32 step = 0; step < 12; step++)
            {
                Single angle = step * 30f * 3.1415927f / 180f;
                GTA.Math.Vector3 offsetPosition = playerWorldPosition + new GTA.Math.Vector3((Single)System.Math.Cos(angle) * SpawnRadius,
                    (Single)System.Math.Sin(angle) * SpawnRadius, SpawnHeightOffset);
                if (IsNearAvoided(offsetPosition, avoidWorldPositions))
                {
                    continue;
                }

                // Without a player, only the avoid check applies and the first point that passes
                // it is returned.
                if (player != null && player.Exists())
                {
                    // The distance test uses the player's current position, not
                    // playerWorldPosition. A candidate is skipped when it is under 60 m away or
                    // when a 12 m sphere at it is visible.
                    if (!(player.Position.DistanceTo(offsetPosition) >= MinPlayerDistance) || GTA.Native.Function.Call<Boolean>(
                            GTA.Native.Hash.IS_SPHERE_VISIBLE,
                            offsetPosition.X, offsetPosition.Y, offsetPosition.Z, 12f))
                    {
                        continue;
                    }
                }

                return offsetPosition;
            }

            // Zero signals that all 12 points were rejected; SpawnTransport treats it as no spawn
            // point.
            return GTA.Math.Vector3.Zero;
        }

        private static Boolean IsNearAvoided(
            GTA.Math.Vector3 worldPosition, IReadOnlyList<GTA.Math.Vector3> avoidWorldPositions)
        {
            if (avoidWorldPositions == null)
            {
                return false;
            }

            for (Int32 i = 0; i < avoidWorldPositions.Count; i++)
            {
                // Exclusive 30 m radius, wider than the 12 m that StreetVehicleSpawner uses.
                if (avoidWorldPositions[i].DistanceTo(worldPosition) < 30f)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
