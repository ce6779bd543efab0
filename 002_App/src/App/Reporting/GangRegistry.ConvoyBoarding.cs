/*
 * Builds and runs a vehicle convoy for a conquest mission: it finds road anchors, spawns or
 * reclaims vehicles, spawns gang drivers, shares crew out across seats, and moves peds through
 * waiting and boarding state machines. Crew first get wait machines, kept in context.WaitMachines
 * by ped handle. BeginBoarding takes a ped out of that map before giving it an EnterVehicleState
 * machine in slot.BoardingMachines. UpdateSlotReadiness then ticks those machines and sets
 * IsReady. ClearConvoy undoes the setup: it stops every machine, deletes pickup blips, releases
 * vehicles from spawnedVehicleHandles and removes drivers from mission.Members.
 */
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using Interactions;
using Interactions2;
using InteractV;
using InteractV.Helpers;
using InteractV.Runtime;
using Support;
using System;
using System.Collections.Generic;
using System.Linq;
using Helpers = InteractV.Helpers;
using Models = InteractV.Models;
using Runtime = InteractV.Runtime;

namespace App.Reporting
{
    internal sealed partial class GangRegistry
    {
        private Vehicle SpawnConvoyVehicle(Models.GangProfile profile, string model, Vector3 center, Vector3 heading, Vector3 around, int index, List<Vector3> reservedSpawns)
        {
            // Each early return below yields null and logs the slot as one-based (index 0 shows as
            // slot 1), so callers must handle a missing vehicle per slot.
            if (string.IsNullOrEmpty(model))
            {
                Helpers.DebugUtils.Log(config, $"Conquest vehicle slot {index + 1} skipped: no configured vehicle model.");
                return null;
            }

            // FindSpawnPosition reports failure as Vector3.Zero, which is why the next check
            // compares against Zero rather than null.
            Vector3 spawnPosition = FindSpawnPosition(center, heading, around, 70f, index, reservedSpawns, -1f);
            if (spawnPosition == Vector3.Zero)
            {
                Helpers.DebugUtils.Log(config, $"Conquest vehicle slot {index + 1} skipped for '{model}': no vehicle spawn was available.");
                return null;
            }

            if (IsNearUsedPoint(spawnPosition, reservedSpawns))
            {
                Helpers.DebugUtils.Log(config, $"Conquest vehicle slot {index + 1} skipped: spawn was too close to another reserved convoy spawn ({spawnPosition}).");
                return null;
            }

            // The point is reserved before the model loads, so a later load or create failure
            // still keeps other slots away from this spot.
            RecordSpawnPoint(reservedSpawns, spawnPosition);

            Model vehicleModel = new Model(Function.Call<int>(Hash.GET_HASH_KEY, model));
            // Waits up to 1500 ms for the model; the model is released on both paths so it is
            // never left requested.
            if (!vehicleModel.Request(1500))
            {
                vehicleModel.MarkAsNoLongerNeeded();
                Helpers.DebugUtils.Log(config, $"Conquest vehicle slot {index + 1} failed: model '{model}' could not load.");
                return null;
            }

            Vehicle vehicle = World.CreateVehicle(vehicleModel, spawnPosition, 0f);
            vehicleModel.MarkAsNoLongerNeeded();
            if (vehicle == null)
            {
                Helpers.DebugUtils.Log(config, $"Conquest vehicle slot {index + 1} failed: game could not create '{model}'.");
                return null;
            }

            OutputArgument outHeading = new OutputArgument();
            OutputArgument outPosition = new OutputArgument();
            // Snaps the vehicle onto the closest vehicle node and takes that node's heading; if no
            // node is found it keeps the raw spawn point and heading 0 from CreateVehicle.
            if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, spawnPosition.X, spawnPosition.Y, spawnPosition.Z, outPosition, outHeading, 1, 3f, 0))
            {
                vehicle.Position = outPosition.GetResult<Vector3>();
                vehicle.Heading = outHeading.GetResult<float>();
            }

            vehicle.IsEngineRunning = true;
            // Marked as a mission entity and tracked in spawnedVehicleHandles so ClearConvoy can
            // find it and release it later.
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, vehicle.Handle, true, true);
            spawnedVehicleHandles.Add(vehicle.Handle);
            PedQuery.RegisterVehicle(vehicle);
            // A negative colour index leaves the model's own colours; otherwise the same index is
            // used for primary and secondary.
            int r = profile.ResolveVehicleColor();
            if (r >= 0)
                Function.Call(Hash.SET_VEHICLE_COLOURS, vehicle.Handle, r, r);
            return vehicle;
        }

        private bool FindPickupPoints(Vector3 center, int vehicleCount, IEnumerable<Vector3> reservedSpawns, out List<Vector3> reservedConvoySpawns)
        {
            // Output list is always created, even on failure, so callers get the partial anchors
            // whatever the return value is.
            reservedConvoySpawns = new List<Vector3>(Math.Max(0, vehicleCount));
            // Spacing is at least 4 m and the search radius is never below spacing; e.g. a
            // configured spacing of 2 and radius of 3 become 4 and 4.
            float spacing = Math.Max(4f, config.ConquestVehiclePickupSpacing);
            float maximumDistance = Math.Max(spacing, config.ConquestVehiclePickupMaxRoadDistance);
            // Tries a fixed budget of nth-closest nodes: 3 vehicles gives max(36, 24) = 36
            // attempts, 1 vehicle gives the floor of 24.
            int attempts = Math.Max(vehicleCount * 12, 24);
            for (int attempt = 1; attempt <= attempts && reservedConvoySpawns.Count < vehicleCount; attempt++)
            {
                OutputArgument headingOutput = new OutputArgument();
                OutputArgument positionOutput = new OutputArgument();
                OutputArgument flagsOutput = new OutputArgument();
                if (!Function.Call<bool>(
                    Hash.GET_NTH_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                    center.X,
                    center.Y,
                    center.Z,
                    attempt,
                    positionOutput,
                    headingOutput,
                    flagsOutput,
                    1,
                    3f,
                    0f))
                    continue;

                Vector3 candidate = positionOutput.GetResult<Vector3>();
                // A zero vector is treated as no node, and nodes past the radius are skipped but
                // still use up an attempt.
                if (candidate == Vector3.Zero || candidate.DistanceTo(center) > maximumDistance)
                    continue;

                // Rejects candidates within spacing of any externally reserved point and, below,
                // of anchors already picked in this call, so all kept anchors are pairwise at
                // least spacing apart.
                if (reservedSpawns != null && reservedSpawns.Any(reserved => reserved.DistanceTo(candidate) < spacing))
                    continue;

                if (reservedConvoySpawns.Any(reserved => reserved.DistanceTo(candidate) < spacing))
                    continue;

                reservedConvoySpawns.Add(candidate);
            }

            Helpers.DebugUtils.Log(
                config,
                $"Conquest vehicle convoy reserved {reservedConvoySpawns.Count}/{vehicleCount} unique pickup anchors with {spacing:F1}m minimum spacing and {maximumDistance:F1}m maximum road distance.");

            // True only when every vehicle got an anchor; a shortfall returns false with the
            // partial list still in the out parameter.
            return reservedConvoySpawns.Count == vehicleCount;
        }

        private Vehicle FindNearestDrivableVehicle(Vector3 playerPosition)
        {
            Vehicle bestVehicle = null;
            // The search radius doubles as the starting best distance, so only vehicles strictly
            // closer than the radius can be picked.
            float bestDistance = Math.Max(5f, config.ConquestNearbyVehicleSearchRadius);
            // Vehicles with fewer than four seats are never picked, whatever the config says.
            int minimumSeats = Math.Max(4, config.ConquestNearbyVehicleMinSeats);
            Ped player = Game.Player.Character;

            foreach (Vehicle vehicle in PedQuery.GetNearbyVehicles(playerPosition, bestDistance))
            {
                if (vehicle == null || !vehicle.Exists() || vehicle.IsDead || !vehicle.IsDriveable)
                    continue;

                // Never reclaim a vehicle the player is currently using.
                if (player != null && player.Exists() && player.IsInVehicle(vehicle))
                    continue;

                // Exclude vehicles that NPCs should never be pulled out of.
                if (vehicle.ClassType == VehicleClass.Emergency
                    || vehicle.ClassType == VehicleClass.Cycles
                    || vehicle.ClassType == VehicleClass.Boats
                    || vehicle.ClassType == VehicleClass.Trains
                    || vehicle.ClassType == VehicleClass.Planes
                    || vehicle.ClassType == VehicleClass.Helicopters
                    || Function.Call<bool>(Hash.IS_ENTITY_A_MISSION_ENTITY, vehicle.Handle))
                    continue;

                // The seat count includes the driver seat, so a four-seat sedan has a driver and
                // three passenger seats.
                int seatCount = GetVehicleSeatCount(vehicle);
                if (seatCount < minimumSeats)
                    continue;

                // The vehicle must be fully empty: driver seat plus passenger seats 0 to
                // seatCount-2; e.g. seatCount 4 checks Driver, 0, 1 and 2, and the loop stops at
                // the first occupied seat.
                bool hasFreeSeats = PedQuery.IsSeatClear(vehicle, VehicleSeat.Driver);
                for (int seat = 0; hasFreeSeats && seat < seatCount - 1; seat++)
                    hasFreeSeats = PedQuery.IsSeatClear(vehicle, (VehicleSeat)seat);

                if (!hasFreeSeats)
                    continue;

                // Keeps the closest vehicle that passes every filter; null means none qualified.
                float distance = vehicle.Position.DistanceTo(playerPosition);
                if (distance < bestDistance)
                {
                    bestVehicle = vehicle;
                    bestDistance = distance;
                }
            }

            return bestVehicle;
        }

        private static int GetVehicleSeatCount(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
                return 0;

            // Negative native results are clamped to 0, so callers' seatCount - 1 loops simply do
            // not run.
            return Math.Max(0, Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, vehicle.Model.Hash));
        }

        /// <summary>
        /// Moves peds from the front of pool into slot.Occupants, one per passenger seat from
        /// firstSeat up to seatCount-2, consuming the pool in order.
        /// </summary>
        private static void SeatOccupants(Models.ConquestConvoyVehicleSlot slot, List<Ped> pool, int firstSeat)
        {
            if (slot?.Vehicle == null || !slot.Vehicle.Exists() || pool == null)
                return;

            int seatCount = GetVehicleSeatCount(slot.Vehicle);
            // Negative firstSeat is clamped to 0; e.g. seatCount 4 with firstSeat 1 takes seats 1
            // and 2, so two peds leave the pool.
            int cap = Math.Max(0, firstSeat);
            for (int seat = cap; seat < seatCount - 1 && pool.Count > 0; seat++)
            {
                slot.Occupants.Add(pool[0]);
                pool.RemoveAt(0);
            }
        }

        private void CreatePickupBlip(ConquestMission mission, Models.ConquestConvoyVehicleSlot slot)
        {
            // No blip is made when the event has blips disabled or the vehicle is gone; the blip
            // is added to mission.Blips so mission-wide cleanup sees it too.
            if (mission?.Event == null || slot?.Vehicle == null || !slot.Vehicle.Exists() || !mission.Event.BlipEnabled)
                return;

            slot.PickupBlip = CreateBlip(slot.Vehicle, mission.Event);
            if (slot.PickupBlip != null)
                mission.Blips.Add(slot.PickupBlip);
        }

        private Ped SpawnConvoyDriver(Models.GangProfile profile, List<int> pedModels, Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists() || pedModels == null || pedModels.Count == 0)
            {
                Helpers.DebugUtils.Log(config, $"Conquest driver not spawned: vehicleValid={vehicle != null && vehicle.Exists()} pedCount={pedModels?.Count ?? 0}");
                return null;
            }

            // Picks a random model from the gang list; a load timeout of 1500 ms returns null
            // without creating anything.
            Model pedModel = new Model(pedModels[random.Next(pedModels.Count)]);
            if (!pedModel.Request(1500))
            {
                pedModel.MarkAsNoLongerNeeded();
                Helpers.DebugUtils.Log(config, $"Conquest driver model failed to load for vehicle {vehicle.Handle}.");
                return null;
            }

            // Seat -1 is the driver seat in the game's seat numbering, so the ped is created
            // already driving the vehicle.
            int rawPed = Function.Call<int>(Hash.CREATE_PED_INSIDE_VEHICLE, vehicle.Handle, 4, pedModel.Hash, -1, false, false);
            pedModel.MarkAsNoLongerNeeded();
            // A zero handle means creation failed; the cast also guards against the handle not
            // resolving to a ped.
            Ped driver = rawPed != 0 ? Entity.FromHandle(rawPed) as Ped : null;
            if (driver == null || !driver.Exists())
            {
                Helpers.DebugUtils.Log(config, $"Conquest driver creation failed for vehicle {vehicle.Handle}.");
                return null;
            }

            // Mission-entity status plus the gang relationship, loadout and combat settings make
            // the driver a profile-styled member of the gang.
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, driver.Handle, true, true);
            PedUtils.ApplyGangRelationship(driver, profile);
            PedUtils.ApplyLoadout(driver, profile, false, null);
            PedUtils.ApplyCombatStats(driver, profile);
            InteractVScript.ApplyGangCombatAttributes(driver);
            return driver;
        }

        private void ClearConvoy(ConquestMission mission, Models.ConquestVehicleConvoyContext context)
        {
            if (mission == null || context == null)
                return;

            // Wait machines are stopped first so no ped keeps a waiting task while the convoy is
            // torn down.
            ClearWaitStates(mission, context);
            HashSet<int> candidateHandles = new HashSet<int>();
            foreach (Models.ConquestConvoyVehicleSlot slot in context.Slots)
            {
                // Setting each boarding machine to a null state ends its current state before the
                // list is cleared.
                foreach (Runtime.PedStateMachine machine in slot.BoardingMachines)
                    machine.SetState(null);

                slot.BoardingMachines.Clear();

                Ped driver = slot.Driver;
                if (driver != null && driver.Exists())
                {
                    // Driver handles are collected so they can be dropped from mission.Members
                    // after the loop in one pass.
                    candidateHandles.Add(driver.Handle);
                    ManagePedBehaviour(driver, false, true, false);
                }

                Vehicle vehicle = slot.Vehicle;
                if (slot.PickupBlip != null)
                {
                    // The blip is deleted from the game and also removed from mission.Blips so no
                    // stale reference stays in the mission.
                    if (slot.PickupBlip.Exists()) slot.PickupBlip.Delete();
                    mission.Blips.Remove(slot.PickupBlip);
                    slot.PickupBlip = null;
                }

                if (vehicle != null && vehicle.Exists())
                {
                    // Untracked before release so spawnedVehicleHandles no longer lists a vehicle
                    // this class has given up.
                    spawnedVehicleHandles.Remove(vehicle.Handle);
                    PedQuery.ReleaseVehicle(vehicle, config, null, false);
                }
            }

            if (candidateHandles.Count > 0)
                mission.Members.RemoveAll(driver => driver != null && driver.Exists() && candidateHandles.Contains(driver.Handle));

            // Clearing the slots and nulling mission.ConvoyContext leaves the mission with no
            // convoy, so a second call returns at the null check.
            context.Slots.Clear();
            mission.ConvoyContext = null;
        }

        private void SendFallbackSms(ConquestMission mission)
        {
            SendFactionSms(mission, config.ConquestVehicleFallbackSmsEn, config.ConquestVehicleFallbackSmsFr);
        }

        private void SendPartialDepartureSms(ConquestMission mission)
        {
            SendFactionSms(mission, config.ConquestVehiclePartialDepartureSmsEn, config.ConquestVehiclePartialDepartureSmsFr);
        }

        private void SendFactionSms(ConquestMission mission, string enMessage, string frMessage)
        {
            if (!(config?.FactionSmsEnabled ?? true) || mission == null)
                return;

            // When the mission has no profile, the gang's loadout entry is looked up; if that also
            // fails, the sender falls back to the gang's ToString name and no icon.
            Models.GangProfile profile = mission.Profile;
            if (profile == null)
                config.GangLoadouts?.TryGetValue(mission.TargetGang, out profile);

            // The English or French text is chosen by the configured language.
            string message = Helpers.LocalizationUtils.Pick(enMessage, frMessage, config.Language);
            SendSms(profile?.RefName ?? mission.TargetGang.ToString(), "CELL_SMS", message, profile?.NotifyIcon, DialogueQueue.MessagePriority.Normal);
        }

        private void CreateWaitMachines(ConquestMission mission, Models.ConquestVehicleConvoyContext context, List<Ped> crew, Ped playerGangMember)
        {
            // Both the mission's own machines and any earlier wait machines are dropped, so only
            // the crew passed in here end up waiting.
            mission.Machines.Clear();
            context.WaitMachines.Clear();
            foreach (Ped ped in crew)
            {
                if (ped == null || !ped.Exists() || ped.IsDead)
                    continue;

                Runtime.PedStateMachine waitMachine = new Runtime.PedStateMachine(ped, null, "conquest-vehicle-wait");
                // The flag tells the wait state whether this ped is the player's gang member; dead
                // or missing peds get no machine.
                waitMachine.SetState(new ConquestVehicleWaitState(ped, config, ped.Handle == playerGangMember.Handle, random));
                // Keyed by handle, so a ped listed twice keeps only its last machine.
                context.WaitMachines[ped.Handle] = waitMachine;
            }
        }

        /// <summary>
        /// Stopping each machine with a null state before clearing ends its active state; with no
        /// context only the mission's machines are cleared.
        /// </summary>
        private static void ClearWaitStates(ConquestMission mission, Models.ConquestVehicleConvoyContext context = null)
        {
            foreach (Runtime.PedStateMachine machine in mission.Machines)
                machine.SetState(null);

            mission.Machines.Clear();

            if (context == null)
                return;

            foreach (Runtime.PedStateMachine machine in context.WaitMachines.Values)
                machine.SetState(null);

            context.WaitMachines.Clear();
        }

        private static void UpdateWaitMachines(Models.ConquestVehicleConvoyContext context)
        {
            // Iterates a copy of the values, so the dictionary may change while machines update
            // without breaking the loop.
            foreach (var machine in context.WaitMachines.Values.ToList())
            {
                machine.Update(Helpers.DebugUtils.IsActive);
            }
        }

        private static void RemoveWaitMachine(Models.ConquestVehicleConvoyContext context, Ped ped)
        {
            // Missing context, null ped or no machine for the ped's handle is a no-op.
            if (context == null || ped == null || !context.WaitMachines.TryGetValue(ped.Handle, out Runtime.PedStateMachine machine))
                return;

            machine.SetState(null);
            context.WaitMachines.Remove(ped.Handle);
        }

        private void BeginBoarding(Models.ConquestVehicleConvoyContext context, Models.ConquestConvoyVehicleSlot slot, int nowMs)
        {
            // BoardingStarted makes this run at most once per slot; slots without a live vehicle
            // never start.
            if (slot == null || slot.BoardingStarted || slot.Vehicle == null || !slot.Vehicle.Exists())
                return;

            // Runs before BoardingStarted is set, because ReassignPlayerSeat looks at which slots
            // have already started boarding.
            ReassignPlayerSeat(context, slot);
            slot.BoardingStarted = true;
            // Boarding gets a 20000 ms window from nowMs; e.g. nowMs 50000 gives a deadline of
            // 70000.
            slot.BoardingDeadline = nowMs + 20000;
            // Cruising at speed 0 keeps the driver in place with the vehicle engaged while others
            // board.
            slot.Driver?.Task.CruiseWithVehicle(slot.Vehicle, 0f, VehicleDrivingFlags.StopForVehicles | VehicleDrivingFlags.StopForPeds);

            // The player's seat is picked before any occupant seat, and FindFreeSeat(slot) later
            // skips it while the slot reserves it.
            slot.PlayerSeat = slot.ReservesPlayerSeat ? FindFreeSeat(slot.Vehicle) : VehicleSeat.None;
            // For a reclaimed nearby vehicle the driver is outside, so its wait machine is swapped
            // for a machine that walks it into the driver seat, but only if that seat is free.
            if (slot.IsNearbyVehicle && slot.Driver != null && slot.Driver.Exists())
            {
                RemoveWaitMachine(context, slot.Driver);
                if (PedQuery.IsSeatFree(slot.Vehicle, VehicleSeat.Driver))
                {
                    Runtime.PedStateMachine driverMachine = new Runtime.PedStateMachine(slot.Driver, null, "conquest-vehicle-wait");
                    driverMachine.SetState(new EnterVehicleState(slot.Driver, slot.Vehicle, VehicleSeat.Driver));
                    slot.BoardingMachines.Add(driverMachine);
                }
            }

            // Sorts farthest first (b is compared to a), so peds with the longest walk claim seats
            // before nearer ones.
            slot.Occupants.Sort((a, b) => DistanceToVehicle(b, slot.Vehicle).CompareTo(DistanceToVehicle(a, slot.Vehicle)));
            slot.OccupantSeats.Clear();
            // Every occupant adds one entry to OccupantSeats, even dead peds or those without a
            // seat (None), so its indexes match Occupants.
            for (int index = 0; index < slot.Occupants.Count; index++)
            {
                Ped occupant = slot.Occupants[index];
                VehicleSeat seat = occupant != null && occupant.Exists() && !occupant.IsDead
                    ? FindFreeSeat(slot)
                    : VehicleSeat.None;
                slot.OccupantSeats.Add(seat);

                // Peds with no seat keep their wait machine; only seated peds have it replaced by
                // a boarding machine.
                if (occupant == null || !occupant.Exists() || occupant.IsDead || seat == VehicleSeat.None)
                    continue;

                RemoveWaitMachine(context, occupant);
                Runtime.PedStateMachine occupantMachine = new Runtime.PedStateMachine(occupant, null, "conquest-vehicle-wait");
                occupantMachine.SetState(new EnterVehicleState(occupant, slot.Vehicle, seat));
                slot.BoardingMachines.Add(occupantMachine);
            }

            Helpers.DebugUtils.Log(config, $"Conquest convoy vehicle {slot.Vehicle.Handle} departing; peds boarding {slot.BoardingMachines.Count}, playerSeat={slot.PlayerSeat}");
        }

        private void ReassignPlayerSeat(Models.ConquestVehicleConvoyContext context, Models.ConquestConvoyVehicleSlot slot)
        {
            // Runs only for a slot that does not already hold the player reservation.
            if (context == null || slot == null || slot.ReservesPlayerSeat)
                return;

            Models.ConquestConvoyVehicleSlot playerSlot = context.Slots.FirstOrDefault(candidate => candidate.ReservesPlayerSeat && !candidate.BoardingStarted);
            if (playerSlot == null)
                return;

            // The reservation stays put once any reserving slot has begun boarding, so the
            // player's seat never moves away from a vehicle already loading.
            if (context.Slots.Any(candidate => candidate.ReservesPlayerSeat && candidate.BoardingStarted))
                return;

            // The farthest living occupant of the departing slot is moved to the old player slot,
            // freeing a seat here for the player; e.g. occupants 5 m and 20 m away move the 20 m
            // ped.
            Ped promotedOccupant = slot.Occupants
                .Where(ped => ped != null && ped.Exists() && !ped.IsDead)
                .OrderByDescending(ped => DistanceToVehicle(ped, slot.Vehicle))
                .FirstOrDefault();

            if (promotedOccupant != null)
            {
                slot.Occupants.Remove(promotedOccupant);
                playerSlot.Occupants.Add(promotedOccupant);
            }

            // Flags are swapped even when nobody was moved, so exactly one of the two slots
            // reserves the player seat afterwards.
            playerSlot.ReservesPlayerSeat = false;
            slot.ReservesPlayerSeat = true;
            Helpers.DebugUtils.Log(config, $"Conquest convoy moved player seat to vehicle {slot.Vehicle.Handle}; previousVehicle={playerSlot.Vehicle?.Handle} occupant={promotedOccupant?.Handle}");
        }

        private static float DistanceToVehicle(Ped ped, Vehicle vehicle)
        {
            if (ped == null || !ped.Exists() || vehicle == null || !vehicle.Exists())
                return float.MaxValue;

            return ped.Position.DistanceTo(vehicle.Position);
        }

        private static VehicleSeat FindFreeSeat(Models.ConquestConvoyVehicleSlot slot)
        {
            if (slot?.Vehicle == null || !slot.Vehicle.Exists())
                return VehicleSeat.None;

            int seatCount = GetVehicleSeatCount(slot.Vehicle);
            // Passenger seats run 0 to seatCount-2 because the count includes the driver; the
            // first seat that is not reserved, not already assigned and free is returned.
            for (int rawSeat = 0; rawSeat < seatCount - 1; rawSeat++)
            {
                VehicleSeat seat = (VehicleSeat)rawSeat;
                if (slot.ReservesPlayerSeat && seat == slot.PlayerSeat)
                    continue;

                // OccupantSeats holds seats already handed out in this boarding pass, which keeps
                // two occupants from getting the same seat.
                if (slot.OccupantSeats.Contains(seat))
                    continue;

                if (PedQuery.IsSeatFree(slot.Vehicle, seat))
                    return seat;
            }

            return VehicleSeat.None;
        }

        private static void UpdateSlotReadiness(Models.ConquestConvoyVehicleSlot slot)
        {
            // Boarding machines are ticked here, so readiness depends on this running each frame
            // while boarding.
            foreach (Runtime.PedStateMachine machine in slot.BoardingMachines)
                machine.Update(Helpers.DebugUtils.IsActive);

            // A missing or dead driver means the slot never becomes ready.
            bool driverReady = slot.Driver != null && slot.Driver.Exists() && !slot.Driver.IsDead && slot.Driver.IsInVehicle(slot.Vehicle);
            // Dead or vanished occupants count as ready so they cannot hold the vehicle; an empty
            // occupant list is ready as soon as the driver is in.
            bool occupantsReady = slot.Occupants.All(ped => ped == null || !ped.Exists() || ped.IsDead || ped.IsInVehicle(slot.Vehicle));
            slot.IsReady = driverReady && occupantsReady;
        }
    }
}
