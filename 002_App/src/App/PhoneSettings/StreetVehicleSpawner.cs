/*
 * Places a law vehicle with a driver on a road near a suspect, out of the player's view.
 * SpawnVehicle delegates to SpawnVehicleOnStreet, which returns the interaction's existing
 * drivable transport if there is one. Otherwise it loads the models, searches for a street point
 * in the direction running from the player through the suspect, and falls back to two fixed
 * probes. A found point is snapped to the nearest vehicle node to get its heading, the vehicle and
 * driver are created, and the pair is stored on the interaction and reserved in the transport seat
 * registry. Both models are marked as no longer needed on every path after they are requested.
 */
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
    /// Spawns a police unit on a street near the suspect, away from the player and out of view.
    /// </summary>
    internal static class StreetVehicleSpawner
    {
        /// <summary>
        /// Wait per model request; RequestModel may spend up to twice this.
        /// </summary>
        private const int ModelRequestTimeoutMs = 3000;
        /// <summary>
        /// Lower bound for the distance from the player; a smaller configured minimum is raised to
        /// this.
        /// </summary>
        private const float MinSpawnDistance = 60f;

        private static bool RequestModel(GTA.Model model)
        {
            if (!model.IsValid)
                return false;
            // A second request gives a slow load one more timeout window before giving up.
            if (model.Request(ModelRequestTimeoutMs))
                return true;
            return model.Request(ModelRequestTimeoutMs);
        }

        /// <summary>
        /// Spawns a unit for <paramref name="interaction"/> unless it already has a drivable transport vehicle.
        /// </summary>
        public static GTA.Vehicle SpawnVehicle(
            Interaction interaction, GTA.Ped suspect, GTA.VehicleHash? vehicleHash = null, GTA.PedHash? pedHash = null)
        {
            GTA.Math.Vector3 spawnPosition;
            // Discards the reported spawn point and avoids no positions.
            return SpawnVehicleOnStreet(interaction, suspect, vehicleHash, pedHash, null, out spawnPosition);
        }

        /// <summary>
        /// Same as <see cref="SpawnVehicle"/>, but skips points near <paramref name="avoidPositions"/>
        /// (e.g. other unit spawns) and reports the spawn point.
        /// </summary>
        public static GTA.Vehicle SpawnVehicleOnStreet(
            Interaction interaction,
            GTA.Ped suspect,
            GTA.VehicleHash? vehicleHash,
            GTA.PedHash? pedHash,
            IReadOnlyList<GTA.Math.Vector3> avoidPositions,
            out GTA.Math.Vector3 spawnPosition)
        {
            // Stays Zero unless a new vehicle is created, which includes the case where an
            // existing transport is returned.
            spawnPosition = GTA.Math.Vector3.Zero;
            Config config = PedUtils.ActiveConfig;
            if (interaction == null || suspect == null || !suspect.Exists())
            {
                return null;
            }

            // Reuses a still-drivable transport, so repeated calls do not stack vehicles on one
            // interaction.
            GTA.Vehicle existing = interaction.TransportVehicle;
            if (existing != null && existing.Exists() && existing.IsDriveable)
            {
                return existing;
            }

            GTA.VehicleHash vehicleType = vehicleHash ?? GTA.VehicleHash.PoliceT;
            GTA.PedHash driverType = pedHash ?? GTA.PedHash.Cop01SMY;
            GTA.Model vehicleModel = new GTA.Model(vehicleType);
            GTA.Model driverModel = new GTA.Model(driverType);
            if (!RequestModel(vehicleModel) || !RequestModel(driverModel))
            {
                DebugUtils.Log(config, string.Format(StringTable.StreetModelLoadFailedFormat(), vehicleModel.IsLoaded, driverModel.IsLoaded));
                vehicleModel.MarkAsNoLongerNeeded();
                driverModel.MarkAsNoLongerNeeded();
                return null;
            }

            GTA.Math.Vector3 origin = suspect.Position;
            GTA.Ped player = GTA.Game.Player?.Character;
            // Takes the larger of the configured minimum (25 when there is no config) and 60, so
            // it is never below 60; a configured 90 stays 90.
            float minDistance = System.Math.Max(config != null ? config.EventMinDistFromPlayer : 25f, MinSpawnDistance);
            GTA.Math.Vector3 chosen = GTA.Math.Vector3.Zero;
            float heading = 0f;
            GTA.Math.Vector3 awayDirection = GTA.Math.Vector3.Zero;
            // Without a player, awayDirection stays zero, so every base point is the suspect's own
            // position and only the jitter spreads the candidates.
            if (player != null && player.Exists())
            {
                awayDirection = origin - player.Position;
                awayDirection.Z = 0f;
                // A player standing within 0.1 m horizontally of the suspect gives no usable
                // direction, so a random one is used instead of normalizing a near-zero vector.
                if (awayDirection.Length() < 0.1f)
                {
                    awayDirection = GTA.Math.Vector3.RandomXY();
                }
                else
                {
                    awayDirection.Normalize();
                }
            }

            // Tried in this order, so a point 60 m out is preferred over one at 45 m, and 45 m
            // over 80 m.
            float[] distances = new float[]
            {
                60f,
                45f,
                80f
            };
            float[] jitters = new float[]
            {
                0f,
                20f,
                -20f
            };
            // Up to 3 distances times 3 jitters times 3 attempts gives at most 27 candidates. The
            // break below only exits the attempt loop; these loop conditions stop the outer levels
            // once a point is chosen.
            for (int d = 0; d < distances.Length && chosen == GTA.Math.Vector3.Zero; d++)
            {
                for (int j = 0; j < jitters.Length && chosen == GTA.Math.Vector3.Zero; j++)
                {
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        GTA.Math.Vector3 basePoint = origin + awayDirection * distances[d];
                        // Each attempt draws a fresh random XY direction scaled by the jitter, so
                        // repeated attempts at one setting probe different spots.
                        GTA.Math.Vector3 jitter = GTA.Math.Vector3.RandomXY() * jitters[j];
                        GTA.Math.Vector3 candidate = GTA.World.GetNextPositionOnStreet(basePoint + jitter, true);
                        // Zero is treated as "no street found", here and throughout this method.
                        if (candidate == GTA.Math.Vector3.Zero)
                        {
                            continue;
                        }

                        GTA.Native.OutputArgument nodePosition = new GTA.Native.OutputArgument();
                        GTA.Native.OutputArgument nodeHeading = new GTA.Native.OutputArgument();
                        // Snaps the candidate onto a vehicle node and takes its heading. If the
                        // query fails, the street point is kept and heading holds whatever an
                        // earlier attempt set, or 0.
                        if (GTA.Native.Function.Call<bool>(GTA.Native.Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                                candidate.X, candidate.Y, candidate.Z, nodePosition, nodeHeading, 1, 10f, 0))
                        {
                            candidate = nodePosition.GetResult<GTA.Math.Vector3>();
                            heading = nodeHeading.GetResult<float>();
                        }

                        if (candidate == GTA.Math.Vector3.Zero)
                        {
                            continue;
                        }

                        // Visibility is tested only when a player exists; otherwise the point
                        // counts as hidden.
                        bool visible = player != null && player.Exists()
                                       && GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_SPHERE_VISIBLE,
                                           candidate.X, candidate.Y, candidate.Z, 8f);
                        // With no player the distance is set one above the minimum, so the
                        // distance test passes.
                        float playerDistance = player != null && player.Exists() ? player.Position.DistanceTo(candidate) : minDistance + 1f;
                        // A candidate must be unseen, at least minDistance from the player and
                        // more than 12 m from every avoided position.
                        if (!visible && playerDistance >= minDistance && !IsNearAvoided(candidate, avoidPositions))
                        {
                            chosen = candidate;
                            DebugUtils.Log(config,
                                string.Format(StringTable.StreetSpawnFoundFormat(), distances[d], jitters[j], attempt, playerDistance, visible));
                            break;
                        }
                    }
                }
            }

            if (chosen == GTA.Math.Vector3.Zero)
            {
                DebugUtils.Log(config, StringTable.StreetFallbackSearch());
                // The first fallback is a street point straight out at 60 m; unlike the main
                // search, the fallbacks do not test visibility.
                chosen = GTA.World.GetNextPositionOnStreet(origin + awayDirection * 60f, true);
                if (chosen == GTA.Math.Vector3.Zero || IsNearAvoided(chosen, avoidPositions) || !IsFarEnoughFromPlayer(chosen, player, minDistance))
                {
                    // The second fallback probes 80 m to the side, rotating awayDirection 90
                    // degrees to (-y, x).
                    chosen = GTA.World.GetNextPositionOnStreet(origin
                                                               + new GTA.Math.Vector3(-awayDirection.Y, awayDirection.X, 0f) * 80f, true);
                }

                GTA.Native.OutputArgument nodePosition = new GTA.Native.OutputArgument();
                GTA.Native.OutputArgument nodeHeading = new GTA.Native.OutputArgument();
                if (GTA.Native.Function.Call<bool>(GTA.Native.Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                        chosen.X, chosen.Y, chosen.Z, nodePosition, nodeHeading, 1, 10f, 0))
                {
                    chosen = nodePosition.GetResult<GTA.Math.Vector3>();
                    heading = nodeHeading.GetResult<float>();
                }

                // The fallback result is checked again after snapping, since the node can lie
                // closer to an avoided point or to the player than the raw street point did.
                if (IsNearAvoided(chosen, avoidPositions))
                {
                    chosen = GTA.Math.Vector3.Zero;
                }

                if (!IsFarEnoughFromPlayer(chosen, player, minDistance))
                {
                    DebugUtils.Log(config, string.Format(StringTable.StreetFallbackTooCloseFormat(),
                        chosen.DistanceTo(player != null ? player.Position : chosen), minDistance));
                    chosen = GTA.Math.Vector3.Zero;
                }
            }

            if (chosen == GTA.Math.Vector3.Zero)
            {
                DebugUtils.Log(config, string.Format(StringTable.StreetNoSpawnFormat(), origin));
                vehicleModel.MarkAsNoLongerNeeded();
                driverModel.MarkAsNoLongerNeeded();
                return null;
            }

            // heading comes from the last successful node query, or 0 if none succeeded.
            GTA.Vehicle vehicle = GTA.World.CreateVehicle(vehicleModel, chosen, heading);
            if (vehicle == null || !vehicle.Exists())
            {
                DebugUtils.Log(config, string.Format(StringTable.StreetVehicleCreateFailedFormat(), chosen));
                vehicleModel.MarkAsNoLongerNeeded();
                driverModel.MarkAsNoLongerNeeded();
                return null;
            }

            vehicle.LockStatus = GTA.VehicleLockStatus.Unlocked;
            vehicle.IsEngineRunning = true;
            vehicle.IsSirenActive = false;
            // Reported only once the vehicle exists, so a caller that sees Zero knows no new
            // vehicle was made.
            spawnPosition = chosen;
            GTA.Ped driver = vehicle.CreatePedOnSeat(GTA.VehicleSeat.Driver, driverModel);
            // The interaction and the seat registry are updated only when the driver is alive.
            // Otherwise the driverless vehicle is still returned but is not attached to the
            // interaction.
            if (driver != null && driver.Exists() && driver.IsAlive)
            {
                interaction.TransportVehicle = vehicle;
                interaction.TransportDriver = driver;
                global::InteractV.Runtime.Arrest.TransportSeatRegistry.Reserve(vehicle, suspect, null);
                TransportAssigner.PrepareLawPed(driver);
                TransportAssigner.MoveDriverNearVehicle(interaction, vehicle);
                DebugUtils.Log(config,
                    string.Format(StringTable.StreetUnitSpawnedFormat(), vehicle.Handle, driver.Handle, chosen, heading, origin));
            }
            else
            {
                DebugUtils.Log(config, string.Format(StringTable.StreetDriverFailedFormat(), vehicle.Handle));
            }

            vehicleModel.MarkAsNoLongerNeeded();
            driverModel.MarkAsNoLongerNeeded();
            return vehicle;
        }

        private static bool IsNearAvoided(GTA.Math.Vector3 position, IReadOnlyList<GTA.Math.Vector3> avoidPositions)
        {
            if (avoidPositions == null)
                return false;
            for (int i = 0; i < avoidPositions.Count; i++)
            {
                // Inclusive 12 m radius; a null list avoids nothing.
                if (avoidPositions[i].DistanceTo(position) <= 12f)
                    return true;
            }

            return false;
        }

        private static bool IsFarEnoughFromPlayer(GTA.Math.Vector3 position, GTA.Ped player, float minDistance)
        {
            // With no player there is no distance to keep, so any position passes.
            if (player == null || !player.Exists())
                return true;
            return player.Position.DistanceTo(position) >= minDistance;
        }
    }
}
