/*
 * Picks the vehicle that transports LeaderB in an interaction and decides which vehicles an
 * interaction may use. GetTransportVehicle recomputes whether the captor is law. A non-law captor
 * goes to GetFallbackVehicle, while a law captor walks a fixed priority list of emergency
 * vehicles. The winner is stored in TransportVehicle, usually with a TransportDriver set directly
 * or through TransportAssigner. FindClosestVehicle and FindNearestAllyVehicle collect candidates
 * from the interaction's peds, de-duplicate them by handle and return the one nearest a position.
 * A static bounded queue filled by MarkVehicleUsed makes CanUseVehicle reject recently used
 * vehicles for every interaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using Support;

namespace App.PhoneSettings
{
    internal static class VehicleSelector
    {
        /// <summary>
        /// With 12 entries, marking a 13th distinct vehicle evicts the earliest one, which becomes
        /// usable again.
        /// </summary>
        private const int RecentTargetLimit = 12;
        /// <summary>
        /// Shared by all interactions for the life of the process. It stores handles, not vehicle
        /// objects.
        /// </summary>
        private static readonly Queue<int> recentTargetVehicles = new Queue<int>();

        public static Vehicle GetTransportVehicle(Interaction interaction, Config config)
        {
            if (interaction == null)
                return null;

            Ped captor = interaction.LeaderA;
            Ped target = interaction.LeaderB;
            if (target == null || !target.Exists())
                return null;

            // CaptorIsLaw is recomputed and stored on every call, so callers reading it afterwards
            // see the current result.
            interaction.CaptorIsLaw = PedQuery.IsCaptorLaw(config, interaction);
            if (!interaction.CaptorIsLaw)
                return GetFallbackVehicle(interaction, config);

            // Priority 1 keeps the existing transport only if it is alive, drivable, operational
            // and an emergency vehicle. This path does not touch the driver.
            if (interaction.TransportVehicle != null &&
                interaction.TransportVehicle.Exists() &&
                !interaction.TransportVehicle.IsDead &&
                interaction.TransportVehicle.IsDriveable &&
                VehicleClassifier.IsVehicleOperational(interaction.TransportVehicle) &&
                VehicleClassifier.IsEmergencyVehicle(interaction.TransportVehicle))
            {
                PedQuery.MarkAsLaw(interaction.TransportVehicle);
                return interaction.TransportVehicle;
            }

            // Priority 2 takes the nearest interaction-linked emergency vehicle, measured from
            // LeaderB. TransportAssigner then keeps its seated driver or picks an ally or LeaderA.
            Vehicle entryVehicle = FindClosestVehicle(interaction, target.Position);
            if (entryVehicle != null && entryVehicle.Exists())
            {
                interaction.TransportVehicle = entryVehicle;
                TransportAssigner.AssignTransportDriver(interaction, entryVehicle);
                PedQuery.MarkAsLaw(entryVehicle);
                DebugUtils.Log(config, "Using cruiser entry vehicle as transport.");
                return entryVehicle;
            }

            // Priority 3 uses the captor's own operational emergency vehicle, with the captor
            // recorded as driver.
            if (captor != null && captor.Exists() && captor.IsInVehicle() && VehicleClassifier.IsVehicleOperational(captor.CurrentVehicle) && VehicleClassifier.IsEmergencyVehicle(captor.CurrentVehicle))
            {
                Vehicle currentCaptorVehicle = captor.CurrentVehicle;
                if (PedQuery.IsValidTransportVehicle(currentCaptorVehicle))
                {
                    interaction.TransportVehicle = currentCaptorVehicle;
                    interaction.TransportDriver = captor;
                    PedQuery.MarkAsLaw(currentCaptorVehicle);
                    DebugUtils.Log(config, "Using captor's current vehicle as transport.");
                    return currentCaptorVehicle;
                }
            }

            // Priority 4 takes an ally who is driving a stationary emergency vehicle with the
            // siren off. A speed of 1.5 qualifies and 2.0 does not. Vehicles where the ally is
            // only a passenger are skipped.
            if (interaction.AlliesA != null)
            {
                foreach (Ally ally in interaction.AlliesA)
                {
                    if (ally.Ped == null || !ally.Ped.Exists())
                        continue;

                    if (!ally.Ped.IsInVehicle())
                        continue;

                    Vehicle allyVehicle = ally.Ped.CurrentVehicle;
                    if (!VehicleClassifier.IsVehicleOperational(allyVehicle) ||
                        !VehicleClassifier.IsEmergencyVehicle(allyVehicle) ||
                        allyVehicle.IsSirenActive ||
                        allyVehicle.Speed >= 2f)
                    {
                        continue;
                    }

                    bool compatible = PedQuery.IsValidTransportVehicle(allyVehicle);
                    if (allyVehicle.Driver == ally.Ped && compatible)
                    {
                        interaction.TransportVehicle = allyVehicle;
                        interaction.TransportDriver = ally.Ped;
                        TransportAssigner.PrepareLawPed(ally.Ped);
                        PedQuery.MarkAsLaw(allyVehicle);
                        DebugUtils.Log(config, "Using active ally vehicle as transport.");
                        return allyVehicle;
                    }
                }
            }

            // Priority 5 takes the first ally's recorded vehicle that passes the checks, wherever
            // that ally is. The vehicle is returned whether or not a driver was assigned here.
            if (interaction.AlliesA != null)
            {
                foreach (Ally ally in interaction.AlliesA)
                {
                    Vehicle allyVehicle = ally.Vehicle;
                    if (allyVehicle == null || !allyVehicle.Exists() || allyVehicle.IsDead || !allyVehicle.IsDriveable)
                        continue;

                    if (!VehicleClassifier.IsVehicleOperational(allyVehicle) ||
                        !VehicleClassifier.IsEmergencyVehicle(allyVehicle))
                        continue;

                    if (!PedQuery.IsValidTransportVehicle(allyVehicle))
                        continue;

                    interaction.TransportVehicle = allyVehicle;
                    PedQuery.MarkAsLaw(allyVehicle);

                    // If the driver seat is free, the first living on-foot ally is sent to drive.
                    // If the seat is occupied, the seated driver is kept and prepared.
                    if (allyVehicle.IsSeatFree(VehicleSeat.Driver))
                    {
                        foreach (Ally driver in interaction.AlliesA)
                        {
                            if (driver.Ped == null || !driver.Ped.Exists() || !driver.Ped.IsAlive || driver.Ped.IsInVehicle())
                                continue;

                            interaction.TransportDriver = driver.Ped;
                            TransportAssigner.PrepareLawPed(driver.Ped);
                            driver.Ped.Task.EnterVehicle(allyVehicle, VehicleSeat.Driver, -1, 2f, EnterVehicleFlags.None);
                            break;
                        }

                        // The captor is used only when TransportDriver is still null after the
                        // loop, so a driver left from an earlier call stays in place.
                        if (interaction.TransportDriver == null && captor != null && captor.Exists() && captor.IsAlive)
                            interaction.TransportDriver = captor;
                    }
                    else if (allyVehicle.Driver != null && allyVehicle.Driver.Exists())
                    {
                        interaction.TransportDriver = allyVehicle.Driver;
                        TransportAssigner.PrepareLawPed(allyVehicle.Driver);
                    }

                    DebugUtils.Log(config, "Using ally's cruiser as eligible transport vehicle.");
                    return allyVehicle;
                }
            }

            // Priority 6 searches operational emergency vehicles within 60 units of LeaderB,
            // nearest first. The filter and sort run lazily when the loop enumerates them.
            Vector3 searchPos = target.Position;
            IEnumerable<Vehicle> nearbyCruisers = PedQuery.GetVehiclesNear(searchPos, 60f)
                .Where(delegate(Vehicle v)
                {
                    return v.Exists() &&
                           !v.IsDead &&
                           v.IsDriveable &&
                           VehicleClassifier.IsVehicleOperational(v) &&
                           VehicleClassifier.IsEmergencyVehicle(v);
                })
                .OrderBy(delegate(Vehicle v)
                {
                    return v.Position.DistanceTo(searchPos);
                });

            foreach (Vehicle nearbyCruiser in nearbyCruisers)
            {
                if (!PedQuery.IsValidTransportVehicle(nearbyCruiser))
                    continue;

                // With an empty driver seat, the first living on-foot side A ally is told to
                // drive. Without one, LeaderA is recorded as driver but given no enter task.
                if (nearbyCruiser.IsSeatFree(VehicleSeat.Driver))
                {
                    if (interaction.AlliesA != null)
                    {
                        foreach (Ally driver in interaction.AlliesA)
                        {
                            if (driver.Ped != null && driver.Ped.IsAlive && !driver.Ped.IsInVehicle())
                            {
                                interaction.TransportVehicle = nearbyCruiser;
                                interaction.TransportDriver = driver.Ped;
                                TransportAssigner.PrepareLawPed(driver.Ped);
                                driver.Ped.Task.EnterVehicle(nearbyCruiser, VehicleSeat.Driver, -1, 2f, EnterVehicleFlags.None);
                                PedQuery.MarkAsLaw(nearbyCruiser);
                                DebugUtils.Log(config, "Entered transport vehicle.");
                                return nearbyCruiser;
                            }
                        }
                    }

                    interaction.TransportVehicle = nearbyCruiser;
                    interaction.TransportDriver = interaction.LeaderA;
                    PedQuery.MarkAsLaw(nearbyCruiser);
                    DebugUtils.Log(config, "Assigned transport vehicle without driver.");
                    return nearbyCruiser;
                }

                // With an occupied seat, a living non-player driver is taken over. A player-driven
                // cruiser, or one whose driver is dead, is skipped and the next nearest is tried.
                Ped existingDriver = nearbyCruiser.Driver;
                if (existingDriver != null && existingDriver.Exists() && existingDriver.IsAlive && !existingDriver.IsPlayer)
                {
                    interaction.TransportVehicle = nearbyCruiser;
                    interaction.TransportDriver = existingDriver;
                    TransportAssigner.PrepareLawPed(existingDriver);
                    PedQuery.MarkAsLaw(nearbyCruiser);
                    DebugUtils.Log(config, "Assigned current driver of cruiser.");
                    return nearbyCruiser;
                }
            }

            DebugUtils.Log(config, "No transport vehicle found.");
            return null;
        }

        /// <summary>
        /// Candidates come from the entry, backup patrol and transport vehicles, then LeaderA's
        /// current and last vehicles, then each ally's recorded, current and last vehicles on both
        /// sides. The result is the one nearest searchPos, or null when none passes.
        /// </summary>
        public static Vehicle FindClosestVehicle(Interaction interaction, Vector3 searchPos)
        {
            if (interaction == null)
                return null;

            List<Vehicle> candidates = new List<Vehicle>();
            HashSet<int> seenHandles = new HashSet<int>();

            // Every check must pass. The handle set stops a vehicle reached through several
            // sources from being added twice.
            void TryAdd(Vehicle vehicle)
            {
                if (vehicle == null || !vehicle.Exists())
                    return;

                if (vehicle.IsDead || !vehicle.IsDriveable)
                    return;

                if (!VehicleClassifier.IsVehicleOperational(vehicle))
                    return;

                if (!VehicleClassifier.IsEmergencyVehicle(vehicle))
                    return;

                if (!PedQuery.IsValidTransportVehicle(vehicle))
                    return;

                int handle = vehicle.Handle;
                if (!seenHandles.Add(handle))
                    return;

                candidates.Add(vehicle);
            }

            TryAdd(interaction.CopEntryVehicle);
            TryAdd(interaction.BackupPatrolVehicle);
            TryAdd(interaction.TransportVehicle);

            if (interaction.LeaderA != null && interaction.LeaderA.Exists())
            {
                if (interaction.LeaderA.IsInVehicle())
                    TryAdd(interaction.LeaderA.CurrentVehicle);

                if (interaction.LeaderA.LastVehicle != null)
                    TryAdd(interaction.LeaderA.LastVehicle);
            }

            if (interaction.AlliesA != null)
            {
                foreach (Ally ally in interaction.AlliesA)
                {
                    if (ally == null)
                        continue;

                    TryAdd(ally.Vehicle);

                    if (ally.Ped != null && ally.Ped.Exists())
                    {
                        if (ally.Ped.IsInVehicle())
                            TryAdd(ally.Ped.CurrentVehicle);

                        if (ally.Ped.LastVehicle != null)
                            TryAdd(ally.Ped.LastVehicle);
                    }
                }
            }

            if (interaction.AlliesB != null)
            {
                foreach (Ally ally in interaction.AlliesB)
                {
                    if (ally == null)
                        continue;

                    TryAdd(ally.Vehicle);

                    if (ally.Ped != null && ally.Ped.Exists())
                    {
                        if (ally.Ped.IsInVehicle())
                            TryAdd(ally.Ped.CurrentVehicle);

                        if (ally.Ped.LastVehicle != null)
                            TryAdd(ally.Ped.LastVehicle);
                    }
                }
            }

            // OrderBy is stable, so on equal distances the first-added source wins.
            return candidates.OrderBy(delegate(Vehicle v)
                {
                    return v.Position.DistanceTo(searchPos);
                })
                .FirstOrDefault();
        }

        /// <summary>
        /// Used for a non-law captor, with no emergency or operational requirement. A still-valid
        /// TransportVehicle is kept. Otherwise the nearest vehicle of LeaderA or a side A ally is
        /// used, and AssignFallbackDriver picks its driver.
        /// </summary>
        public static Vehicle GetFallbackVehicle(Interaction interaction, Config config)
        {
            if (interaction == null)
                return null;

            Ped target = interaction.LeaderB;
            if (target == null || !target.Exists())
                return null;

            if (interaction.TransportVehicle != null &&
                interaction.TransportVehicle.Exists() &&
                !interaction.TransportVehicle.IsDead &&
                interaction.TransportVehicle.IsDriveable &&
                PedQuery.IsValidTransportVehicle(interaction.TransportVehicle))
            {
                PedQuery.MarkAsLaw(interaction.TransportVehicle);
                return interaction.TransportVehicle;
            }

            Vehicle allyVehicle = FindNearestAllyVehicle(interaction, target.Position);
            if (allyVehicle == null)
            {
                DebugUtils.Log(config, "No proper gang transport vehicle found.");
                return null;
            }

            interaction.TransportVehicle = allyVehicle;
            PedQuery.MarkAsLaw(allyVehicle);
            TransportAssigner.AssignFallbackDriver(interaction, allyVehicle);
            DebugUtils.Log(config, "Using ally's vehicle as eligible transport vehicle.");
            return allyVehicle;
        }

        /// <summary>
        /// De-duplicates by handle like FindClosestVehicle, but searches only LeaderA and side A
        /// and checks only transport validity, not emergency or operational status.
        /// </summary>
        public static Vehicle FindNearestAllyVehicle(Interaction interaction, Vector3 searchPos)
        {
            List<Vehicle> candidates = new List<Vehicle>();
            HashSet<int> seenHandles = new HashSet<int>();

            void TryAdd(Vehicle vehicle)
            {
                if (vehicle == null || !vehicle.Exists())
                    return;

                if (vehicle.IsDead || !vehicle.IsDriveable)
                    return;

                if (!PedQuery.IsValidTransportVehicle(vehicle))
                    return;

                if (!seenHandles.Add(vehicle.Handle))
                    return;

                candidates.Add(vehicle);
            }

            void AddPedVehicles(Ped ped)
            {
                if (ped == null || !ped.Exists())
                    return;

                if (ped.IsInVehicle())
                    TryAdd(ped.CurrentVehicle);

                if (ped.LastVehicle != null)
                    TryAdd(ped.LastVehicle);
            }

            AddPedVehicles(interaction.LeaderA);

            if (interaction.AlliesA != null)
            {
                foreach (Ally ally in interaction.AlliesA)
                {
                    if (ally == null)
                        continue;

                    TryAdd(ally.Vehicle);
                    AddPedVehicles(ally.Ped);
                }
            }

            return candidates.OrderBy(delegate(Vehicle v)
                {
                    return v.Position.DistanceTo(searchPos);
                })
                .FirstOrDefault();
        }

        /// <summary>
        /// Blocked only when the native query on the vehicle is non-zero and either no captor
        /// exists or the same query on the captor returns zero. A zero result for the vehicle never
        /// blocks.
        /// </summary>
        private static bool IsBlockedByCaptorState(Vehicle vehicle, Interaction interaction)
        {
            if (vehicle == null || !vehicle.Exists())
                return false;

            if (Function.Call<int>((Hash)0x2107BA504071A6BB, vehicle.Handle) == 0)
                return false;

            // LeaderA is checked before LeaderB here, matching GetTransportVehicle, where LeaderA
            // is the captor.
            Ped captor = (interaction != null ? interaction.LeaderA : null) ?? (interaction != null ? interaction.LeaderB : null);
            if (captor == null || !captor.Exists())
                return true;

            return Function.Call<int>((Hash)0x2107BA504071A6BB, captor.Handle) == 0;
        }

        /// <summary>
        /// A handle already in the queue is ignored, so marking it again does not renew it. The
        /// oldest entries are dropped once the count passes the limit.
        /// </summary>
        public static void MarkVehicleUsed(Vehicle vehicle, Config config)
        {
            if (vehicle == null || !vehicle.Exists())
                return;

            if (recentTargetVehicles.Contains(vehicle.Handle))
                return;

            recentTargetVehicles.Enqueue(vehicle.Handle);
            while (recentTargetVehicles.Count > RecentTargetLimit)
                recentTargetVehicles.Dequeue();

            DebugUtils.Log(config, $"Marked target vehicle {vehicle.Handle} as recently interacted.");
        }

        public static bool WasRecentlyUsed(Vehicle vehicle)
        {
            // Searches at most RecentTargetLimit handles.
            return vehicle != null &&
                   vehicle.Exists() &&
                   recentTargetVehicles.Contains(vehicle.Handle);
        }

        /// <summary>
        /// The recent-use and captor-state rejections apply even to the current TransportVehicle.
        /// After them, the current transport is accepted, and a law captor or null interaction
        /// accepts any emergency vehicle. Otherwise the vehicle must be linked to the interaction.
        /// </summary>
        public static bool CanUseVehicle(Interaction interaction, Config config, Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
                return false;

            if (WasRecentlyUsed(vehicle))
                return false;

            if (IsBlockedByCaptorState(vehicle, interaction))
                return false;

            if (interaction != null &&
                interaction.TransportVehicle != null &&
                interaction.TransportVehicle.Exists() &&
                interaction.TransportVehicle.Handle == vehicle.Handle)
            {
                return true;
            }

            if (interaction == null)
                return VehicleClassifier.IsEmergencyVehicle(vehicle);

            // IsCaptorLaw is evaluated here without storing the result on the interaction.
            if (PedQuery.IsCaptorLaw(config, interaction))
                return VehicleClassifier.IsEmergencyVehicle(vehicle);

            return IsVehicleLinkedToInteraction(interaction, vehicle);
        }

        /// <summary>
        /// Linked means the current transport, a vehicle LeaderA is in or last used, or an ally's
        /// recorded, current or last vehicle on side A. Side B is not consulted.
        /// </summary>
        public static bool IsVehicleLinkedToInteraction(Interaction interaction, Vehicle vehicle)
        {
            if (interaction == null || vehicle == null || !vehicle.Exists())
                return false;

            if (interaction.TransportVehicle != null &&
                interaction.TransportVehicle.Exists() &&
                interaction.TransportVehicle.Handle == vehicle.Handle)
            {
                return true;
            }

            if (IsPedInOrUsedVehicle(interaction.LeaderA, vehicle))
                return true;

            if (interaction.AlliesA != null)
            {
                foreach (Ally ally in interaction.AlliesA)
                {
                    if (ally == null)
                        continue;

                    if (ally.Vehicle != null &&
                        ally.Vehicle.Exists() &&
                        ally.Vehicle.Handle == vehicle.Handle)
                    {
                        return true;
                    }

                    if (IsPedInOrUsedVehicle(ally.Ped, vehicle))
                        return true;
                }
            }

            return false;
        }

        public static bool IsPedInOrUsedVehicle(Ped ped, Vehicle vehicle)
        {
            if (ped == null || !ped.Exists() || vehicle == null || !vehicle.Exists())
                return false;

            // Matching is by handle. The current vehicle is checked before the last vehicle, and a
            // last vehicle that no longer exists never matches.
            if (ped.IsInVehicle() && ped.CurrentVehicle != null && ped.CurrentVehicle.Handle == vehicle.Handle)
                return true;

            if (ped.LastVehicle != null && ped.LastVehicle.Exists() && ped.LastVehicle.Handle == vehicle.Handle)
                return true;

            return false;
        }

        /// <summary>
        /// An alive, drivable TransportVehicle is returned without the emergency or validity checks
        /// GetTransportVehicle applies. Otherwise the full search runs.
        /// </summary>
        public static Vehicle GetVehicleForPed(Interaction interaction, Config config, Ped captor)
        {
            if (interaction == null || captor == null || !captor.Exists())
                return null;

            Vehicle transport = interaction.TransportVehicle;
            if (transport != null &&
                transport.Exists() &&
                !transport.IsDead &&
                transport.IsDriveable)
            {
                return transport;
            }

            Vehicle resolvedVehicle = GetTransportVehicle(interaction, config);
            if (resolvedVehicle != null && resolvedVehicle.Exists())
                return resolvedVehicle;

            // A street vehicle is spawned for the captor when the full search finds nothing.
            return StreetVehicleSpawner.SpawnVehicle(interaction, captor, null, null);
        }
    }
}
