/*
 * Spawns gang vehicle crews and on-foot responder groups, and moves a mission's peds onto gang
 * spots, all inside the GangRegistry partial class. SpawnGangVehicle loads a vehicle model,
 * falling back to other models if needed, and places the vehicle near a road. It fills the seats
 * in a first pass, refills empty ones through CreateSeatPed, and removes everything through
 * DeleteCrew when the crew cannot be accepted. SpawnResponders builds a ConquestMission whose peds
 * each get a PedStateMachine walking toward the target, and UpdateResponders ticks those machines
 * until all are done. SetupPursuers replaces a mission's machines with spot-approach machines at
 * zone points or pavement near gang spots. Everything here shares the class's random, config,
 * spawnedVehicleHandles and spawnLocator.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.Linq;
using App.MilitaryPatrols;
using Interactions2;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class GangRegistry
    {
        private static readonly PatrolTuning densityLimits = new PatrolTuning();
        private static readonly string[] callLines = new string[] { StringTable.CallLine1(), StringTable.CallLine2(), StringTable.CallLine3() };
        /// <summary>
        /// Despite the field name, these are scenario names: PickRandomModel draws one from this
        /// array and passes it as the scenario to AssignChaseState for pursuers placed on pavement.
        /// </summary>
        private static readonly string[] pedModelNames = new string[]
        {
            StringTable.ScenarioName1(), StringTable.ScenarioName2(), StringTable.ScenarioName3(), StringTable.ScenarioName4(),
            StringTable.ScenarioName5(), StringTable.ScenarioName6(), StringTable.ScenarioName7(), StringTable.ScenarioName8()
        };

        /// <summary>
        /// Returns a ConquestSquad with a live driver, or null when the position is zero, no model
        /// loads, creation fails or the crew is rejected. A crewSize of zero or less means strict
        /// fill: every seat must end up occupied, or the whole crew is deleted. keepExactPosition
        /// keeps the given position, but the heading from the road search is still used.
        /// </summary>
        private ConquestSquad SpawnGangVehicle(SpawnVehicleSpec spec, GangProfile profile, List<int> pedModels, Vector3 position,
            int crewSize, bool keepExactPosition = false, bool forDriveBy = false, LoadoutCursor loadout = null)
        {
            // Vector3.Zero is treated as "no position", so nothing is loaded or created.
            if (position == Vector3.Zero)
                return null;

            // A model named in the spec takes priority; otherwise one entry is picked at random
            // from the profile's vehicle list.
            string modelName = spec.Model;
            if (string.IsNullOrEmpty(modelName) && profile.Vehicles != null && profile.Vehicles.Count > 0)
                modelName = profile.Vehicles[random.Next(profile.Vehicles.Count)];
            if (string.IsNullOrEmpty(modelName))
            {
                DebugUtils.Log(config, string.Format(StringTable.NoVehicleModelFormat(), profile.GangId) + StringTable.NoVehicleModelSuffix());
                return null;
            }

            bool isSpecialVehicle = IsSpecialVehicleName(modelName);
            Model model = new Model(Function.Call<int>(Hash.GET_HASH_KEY, modelName));
            // Request runs only if the model is valid and in the CD image, because && stops at the
            // first false. Special vehicles get a 5000 ms wait and others get 1500 ms.
            bool loaded = model.IsValid && model.IsInCdImage && model.Request(isSpecialVehicle ? 5000 : 1500);
            bool usedGenericFallback = false;

            if (!loaded)
            {
                DebugUtils.Log(config, string.Format(StringTable.VehicleModelLoadFailedFormat(), modelName, position));
                // The failed request is released before any other model is tried, so it is not
                // left held.
                model.MarkAsNoLongerNeeded();

                // Alternatives are tried only when the profile lists more than one vehicle. The
                // name that just failed is skipped, compared without regard to case.
                if (profile.Vehicles != null && profile.Vehicles.Count > 1)
                {
                    foreach (string alternative in profile.Vehicles)
                    {
                        if (string.Equals(alternative, modelName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        Model alternativeModel = new Model(Function.Call<int>(Hash.GET_HASH_KEY, alternative));
                        if (alternativeModel.IsValid && alternativeModel.IsInCdImage && alternativeModel.Request(1000))
                        {
                            model = alternativeModel;
                            modelName = alternative;
                            loaded = true;
                            DebugUtils.Log(config, StringTable.AlternativeModelPrefix() + modelName + StringTable.ModelLogSuffix());
                            break;
                        }
                        alternativeModel.MarkAsNoLongerNeeded();
                    }
                }

                if (!loaded)
                {
                    // Last resort: built-in vehicle hashes, chosen by category, used when neither
                    // the chosen model nor any profile alternative loaded.
                    bool isLawGroup = string.Equals(profile.GroupType, StringTable.LawGroupType(), StringComparison.OrdinalIgnoreCase);
                    VehicleHash[] fallbackHashes;
                    if (isSpecialVehicle)
                    {
                        // A special vehicle whose name contains the keyword falls back to a fire
                        // truck; any other special vehicle falls back to an ambulance.
                        fallbackHashes = modelName.IndexOf(StringTable.SpecialVehicleKeyword(), StringComparison.OrdinalIgnoreCase) >= 0
                            ? new VehicleHash[] { VehicleHash.FireTruck }
                            : new VehicleHash[] { VehicleHash.Ambulance };
                    }
                    else if (isLawGroup)
                    {
                        fallbackHashes = new VehicleHash[] { VehicleHash.Police, VehicleHash.Police2, VehicleHash.Police3, VehicleHash.Sheriff, VehicleHash.FBI2 };
                    }
                    else
                    {
                        // The bike test runs on the name that originally failed, because modelName
                        // changes only when an alternative succeeds.
                        bool isBike = modelName.IndexOf(StringTable.BikeKeyword1(), StringComparison.OrdinalIgnoreCase) >= 0
                            || modelName.IndexOf(StringTable.BikeKeyword2(), StringComparison.OrdinalIgnoreCase) >= 0
                            || modelName.IndexOf(StringTable.BikeKeyword3(), StringComparison.OrdinalIgnoreCase) >= 0
                            || modelName.IndexOf(StringTable.BikeKeyword4(), StringComparison.OrdinalIgnoreCase) >= 0
                            || modelName.IndexOf(StringTable.BikeKeyword5(), StringComparison.OrdinalIgnoreCase) >= 0
                            || modelName.IndexOf(StringTable.BikeKeyword6(), StringComparison.OrdinalIgnoreCase) >= 0
                            || modelName.IndexOf(StringTable.BikeKeyword7(), StringComparison.OrdinalIgnoreCase) >= 0
                            || modelName.IndexOf(StringTable.BikeKeyword8(), StringComparison.OrdinalIgnoreCase) >= 0
                            || modelName.IndexOf(StringTable.BikeKeyword9(), StringComparison.OrdinalIgnoreCase) >= 0;
                        fallbackHashes = isBike
                            ? new VehicleHash[] { VehicleHash.Sanchez, VehicleHash.Daemon, VehicleHash.Bagger, VehicleHash.Bati, VehicleHash.Akuma }
                            : new VehicleHash[]
                            {
                                (VehicleHash)3609690755u, (VehicleHash)3144368207u, (VehicleHash)2817386317u, (VehicleHash)3005245074u,
                                (VehicleHash)1723137093u, (VehicleHash)75131841u, (VehicleHash)3612755468u, (VehicleHash)1507916787u,
                                (VehicleHash)1909141499u, (VehicleHash)1777363799u
                            };
                    }

                    // RandomSortKey gives each hash a random key, so the candidates are tried in
                    // shuffled order, each with a 1000 ms wait. Unlike the earlier tries,
                    // IsInCdImage is not checked here.
                    foreach (VehicleHash fallbackHash in fallbackHashes.OrderBy(RandomSortKey).ToArray())
                    {
                        Model fallbackModel = new Model(fallbackHash);
                        if (fallbackModel.IsValid && fallbackModel.Request(1000))
                        {
                            model = fallbackModel;
                            // From here on the log uses the enum name of the fallback hash, not
                            // the profile's model string.
                            modelName = fallbackHash.ToString();
                            loaded = true;
                            // This flag later switches the colour logic to random colours for
                            // non-law crews.
                            usedGenericFallback = true;
                            DebugUtils.Log(config, StringTable.FallbackModelPrefix()
                                + (isSpecialVehicle ? StringTable.SpecialVehicleLabel() : StringTable.StandardVehicleLabel())
                                + StringTable.FallbackModelInfix() + modelName + StringTable.ModelLogSuffix());
                            break;
                        }
                        fallbackModel.MarkAsNoLongerNeeded();
                    }
                }
            }

            if (!loaded)
            {
                DebugUtils.Log(config, string.Format(StringTable.NoVehicleModelLoadedFormat(), position));
                return null;
            }

            Vector3 spawnPosition = position;
            float heading = 0f;
            // If a road position is found it replaces the requested position, unless
            // keepExactPosition is set. The heading from the search is applied in every case.
            bool foundRoad = TryFindRoadPosition(position, out Vector3 roadPosition, out heading);
            if (foundRoad && !keepExactPosition)
                spawnPosition = roadPosition;

            Vehicle vehicle = null;
            // Creation is tried up to three times and stops at the first vehicle that is not null.
            for (int attempt = 0; attempt < 3 && vehicle == null; attempt++)
                vehicle = World.CreateVehicle(model, spawnPosition, heading);
            // The model is released once creation is finished, whether or not a vehicle was made.
            model.MarkAsNoLongerNeeded();

            if (vehicle == null)
            {
                DebugUtils.Log(config, string.Format(StringTable.VehicleCreateFailedFormat(), modelName, spawnPosition));
                return null;
            }
            if (!foundRoad)
                DebugUtils.Log(config, string.Format(StringTable.NoRoadPositionFormat(), modelName, position));

            vehicle.IsEngineRunning = true;
            vehicle.IsSirenActive = spec.UseSiren;
            // Making the vehicle a mission entity and recording its handle in
            // spawnedVehicleHandles lets the rest of the class track it and clean it up.
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, vehicle.Handle, true, true);
            spawnedVehicleHandles.Add(vehicle.Handle);
            PedQuery.PrepareVehicle(vehicle);

            bool isLaw = string.Equals(profile.GroupType, StringTable.LawGroupType(), StringComparison.OrdinalIgnoreCase);
            // Fallback vehicles of non-law groups get independent random primary and secondary
            // colours in 0..159. Every other vehicle gets the profile colour on both slots, and a
            // negative value keeps the default paint.
            if (usedGenericFallback && !isLaw)
            {
                int primaryColor = random.Next(0, 160);
                int secondaryColor = random.Next(0, 160);
                Function.Call(Hash.SET_VEHICLE_COLOURS, vehicle.Handle, primaryColor, secondaryColor);
            }
            else
            {
                int color = profile.ResolveVehicleColor();
                if (color >= 0)
                    Function.Call(Hash.SET_VEHICLE_COLOURS, vehicle.Handle, color, color);
            }

            ConquestSquad crew = new ConquestSquad { Vehicle = vehicle };
            // If the native reports zero or fewer seats, four is assumed.
            int seatCount = Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, vehicle.Model.Hash);
            if (seatCount <= 0)
                seatCount = 4;

            // The list holds the driver seat, then seats 0 to seatCount-2. For seatCount 4 that is
            // Driver, 0, 1, 2, so the list length equals seatCount.
            List<VehicleSeat> seats = new List<VehicleSeat> { VehicleSeat.Driver };
            for (int seat = 0; seat < seatCount - 1; seat++)
                seats.Add((VehicleSeat)seat);

            // Example: crewSize 2 with 4 seats gives seatsToFill 2, the driver and seat 0.
            // crewSize 0 gives 4 and turns on strict fill.
            bool fillAllSeats = crewSize <= 0;
            int seatsToFill = fillAllSeats ? seats.Count : Math.Min(crewSize, seats.Count);

            for (int seatIndex = 0; seatIndex < seatsToFill; seatIndex++)
            {
                // pedModels must hold at least one hash. A model that fails to load within 1500 ms
                // leaves the seat empty for the rescue pass below.
                int pedModelHash = pedModels[random.Next(pedModels.Count)];
                Model pedModel = new Model(pedModelHash);
                if (!pedModel.Request(1500))
                {
                    pedModel.MarkAsNoLongerNeeded();
                    continue;
                }

                // Any ped already sitting in the target seat is deleted so CreatePedOnSeat can put
                // the new ped there.
                if (!vehicle.IsSeatFree(seats[seatIndex]))
                {
                    Ped occupant = vehicle.GetPedOnSeat(seats[seatIndex]);
                    if (occupant != null && occupant.Exists())
                        occupant.Delete();
                }

                Ped ped;
                // An ArgumentException from seat creation skips the seat instead of aborting the
                // spawn, and the rescue pass gets another chance at it.
                try
                {
                    ped = vehicle.CreatePedOnSeat(seats[seatIndex], pedModel);
                }
                catch (ArgumentException)
                {
                    pedModel.MarkAsNoLongerNeeded();
                    continue;
                }
                pedModel.MarkAsNoLongerNeeded();
                if (ped == null)
                    continue;

                // Crew peds become mission entities and ignore non-temporary events, so they stay
                // with the vehicle until they are given tasks.
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, ped.Handle, true, true);
                bool isLawPed = profile.GroupType != null && profile.GroupType.Equals(StringTable.LawGroupType(), StringComparison.OrdinalIgnoreCase);
                ped.BlockPermanentEvents = true;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);
                PedUtils.ApplyGangRelationship(ped, profile);

                // Index 0 is always VehicleSeat.Driver, so the first ped becomes the driver. The
                // numeric native is called on the vehicle only when the profile sets
                // PilotCanUseVehicleWeapons to false.
                if (seatIndex == 0)
                {
                    crew.Driver = ped;
                    if (!profile.PilotCanUseVehicleWeapons)
                        Function.Call((Hash)1167633802770068714L, vehicle.Handle, true);
                }
                else
                {
                    crew.Passengers.Add(ped);
                }

                if (isLawPed)
                    PedUtils.SetupLawPed(ped);
            }

            // Rescue pass: every seat in range that is empty or holds a dead ped is refilled
            // through CreateSeatPed, which tries up to four random models.
            int rescuedCount = 0;
            for (int seatIndex = 0; seatIndex < seatsToFill; seatIndex++)
            {
                // The matcher holds the new ped, and its IsSameLivePedRef predicate is checked
                // against existing passengers so the same ped is not added twice.
                LivePedReferenceMatcher matcher = new LivePedReferenceMatcher();
                Ped occupant = vehicle.GetPedOnSeat(seats[seatIndex]);
                if (occupant != null && occupant.Exists() && !occupant.IsDead)
                    continue;

                matcher.Reference = CreateSeatPed(vehicle, seats[seatIndex], profile, pedModels);
                if (matcher.Reference == null)
                    continue;

                rescuedCount++;
                // A rescued driver replaces crew.Driver, and the same vehicle-weapon native is
                // applied again under the same condition.
                if (seats[seatIndex] == VehicleSeat.Driver)
                {
                    crew.Driver = matcher.Reference;
                    if (!profile.PilotCanUseVehicleWeapons)
                        Function.Call((Hash)1167633802770068714L, vehicle.Handle, true);
                }
                else if (!crew.Passengers.Any(matcher.IsSameLivePedRef))
                {
                    crew.Passengers.Add(matcher.Reference);
                }
            }

            // The final count looks only at the first seatsToFill seats, so seats beyond a partial
            // crew size are ignored.
            int filledCount = 0;
            for (int seatIndex = 0; seatIndex < seatsToFill; seatIndex++)
            {
                Ped occupant = vehicle.GetPedOnSeat(seats[seatIndex]);
                if (occupant != null && occupant.Exists() && !occupant.IsDead)
                    filledCount++;
            }

            // Status order: no driver; then strict fill with gaps (rejected); then partial; then
            // strict complete; then complete. Example: strict fill, 4 seats, 3 filled gives
            // missingCount 1 and the rejected status.
            int missingCount = Math.Max(0, seatsToFill - filledCount);
            string status = crew.Driver == null || !crew.Driver.Exists() ? StringTable.CrewNoDriverStatus()
                : fillAllSeats && missingCount > 0 ? StringTable.CrewIncompleteRejectedStatus()
                : missingCount > 0 ? StringTable.CrewPartialStatus()
                : fillAllSeats ? StringTable.CrewCompleteStrictStatus()
                : StringTable.CrewCompleteStatus();
            DebugUtils.Log(config, string.Format(StringTable.CrewSummaryFormat(), vehicle.Handle, modelName, seatsToFill)
                + string.Format(StringTable.CrewSeatsFormat(), seatCount, filledCount, missingCount)
                + string.Format(StringTable.CrewRescueFormat(), rescuedCount, fillAllSeats ? StringTable.StrictFillLabel() : StringTable.PartialFillLabel(), status));

            // A crew is rejected when strict fill left any seat empty or when there is no live
            // driver. Partial crews with a driver are kept.
            if ((fillAllSeats && missingCount > 0) || crew.Driver == null || !crew.Driver.Exists())
            {
                DeleteCrew(crew, vehicle);
                return null;
            }

            bool isLawGroupCrew = profile.GroupType != null && profile.GroupType.Equals(StringTable.LawGroupType(), StringComparison.OrdinalIgnoreCase);
            // This loop walks every seat of the vehicle, not just seatsToFill, and skips the
            // player. Each ped gets the next loadout from the cursor, or null when no cursor was
            // given.
            foreach (VehicleSeat seat in seats)
            {
                Ped occupant = vehicle.GetPedOnSeat(seat);
                if (occupant == null || !occupant.Exists() || occupant.IsDead || occupant.IsPlayer)
                    continue;

                PedUtils.ApplyGangRelationship(occupant, profile);
                PedUtils.ApplyLoadout(occupant, profile, false, loadout?.Next());
                // The best weapon is picked only after the loadout is applied, so it is chosen
                // from the weapons just given.
                GiveBestWeapon(occupant, vehicle, profile, forDriveBy);
                // Law crews get law setup instead of combat stats, loadout boosts and gang combat
                // attributes.
                if (isLawGroupCrew)
                {
                    PedUtils.SetupLawPed(occupant);
                }
                else
                {
                    PedUtils.ApplyCombatStats(occupant, profile);
                    loadout?.Loadout.ApplyBoosts(occupant, profile);
                    InteractV.InteractVScript.ApplyGangCombatAttributes(occupant);
                }
            }

            // This second driver check deletes the passengers one by one, logging any failure, and
            // then deletes the vehicle.
            if (crew.Driver == null || !crew.Driver.Exists())
            {
                foreach (Ped passenger in crew.Passengers)
                {
                    if (passenger == null || !passenger.Exists())
                        continue;
                    try
                    {
                        passenger.Delete();
                    }
                    catch (Exception exception)
                    {
                        DebugUtils.Log(config, string.Format(StringTable.PassengerDeleteFailedFormat(), passenger.Handle, exception.Message));
                    }
                }
                crew.Passengers.Clear();
                vehicle.Delete();
                return null;
            }

            return crew;
        }

        /// <summary>
        /// Equips the first weapon in the ped's inventory order that is present and is not unarmed,
        /// melee or thrown; this is the first match, not the strongest weapon. When none qualifies
        /// it only logs. forDriveBy appears only in the log messages.
        /// </summary>
        private void GiveBestWeapon(Ped ped, Vehicle vehicle, GangProfile profile, bool forDriveBy)
        {
            if (ped == null || !ped.Exists())
                return;

            Weapon best = null;
            foreach (Weapon weapon in ped.Weapons)
            {
                if (weapon != null && weapon.IsPresent && weapon.Hash != WeaponHash.Unarmed
                    && weapon.Group != WeaponGroup.Unarmed && weapon.Group != WeaponGroup.Melee && weapon.Group != WeaponGroup.Thrown)
                {
                    best = weapon;
                    break;
                }
            }

            if (best == null)
            {
                DebugUtils.Log(config, string.Format(StringTable.NoUsableWeaponFormat(), ped.Handle, vehicle?.Handle ?? 0, profile?.RefName, forDriveBy));
                return;
            }

            Function.Call(Hash.SET_CURRENT_PED_WEAPON, ped.Handle, (uint)best.Hash, true);
            // The ammo is read only so it can be included in the log message.
            int ammo = Function.Call<int>(Hash.GET_AMMO_IN_PED_WEAPON, ped.Handle, (uint)best.Hash);
            DebugUtils.Log(config, string.Format(StringTable.WeaponEquippedFormat(), ped.Handle, vehicle?.Handle ?? 0, profile?.RefName, best.Hash, ammo, forDriveBy));
        }

        /// <summary>
        /// Creates and prepares one ped in a given seat for the rescue pass. Returns null on
        /// missing inputs or after four failed attempts.
        /// </summary>
        private Ped CreateSeatPed(Vehicle vehicle, VehicleSeat seat, GangProfile profile, List<int> pedModels)
        {
            if (vehicle == null || !vehicle.Exists() || profile == null || pedModels == null || pedModels.Count == 0)
                return null;

            // Each attempt picks a fresh random model and waits up to 2000 ms for it to load.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                Model model = new Model(pedModels[random.Next(pedModels.Count)]);
                if (!model.Request(2000))
                {
                    model.MarkAsNoLongerNeeded();
                    continue;
                }

                Ped ped = null;
                try
                {
                    ped = vehicle.CreatePedOnSeat(seat, model);
                }
                catch (ArgumentException)
                {
                }
                finally
                {
                    // The model is released in finally, so it is freed whether creation succeeds,
                    // returns null or throws.
                    model.MarkAsNoLongerNeeded();
                }

                if (ped == null)
                    continue;

                // This applies the same per-ped setup as the first seat pass in SpawnGangVehicle,
                // so rescued peds match the others.
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, ped.Handle, true, true);
                bool isLawPed = string.Equals(profile.GroupType, StringTable.LawGroupType(), StringComparison.OrdinalIgnoreCase);
                ped.BlockPermanentEvents = true;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);
                PedUtils.ApplyGangRelationship(ped, profile);
                if (isLawPed)
                    PedUtils.SetupLawPed(ped);
                return ped;
            }
            return null;
        }

        /// <summary>
        /// Deletes every ped of the crew and then the vehicle. Either argument may be null, and a
        /// failed ped delete is logged, not thrown.
        /// </summary>
        private void DeleteCrew(ConquestSquad crew, Vehicle vehicle)
        {
            List<Ped> peds = new List<Ped>();
            if (crew?.Driver != null)
                peds.Add(crew.Driver);
            if (crew?.Passengers != null)
                peds.AddRange(crew.Passengers);

            // Peds are grouped by the cache's key selector and one ped is kept per group, so a ped
            // listed more than once is deleted only once.
            foreach (Ped ped in peds.GroupBy(PredicateCache2.Instance.GetPedHandleP).Select(PredicateCache2.Instance.FirstPedOfGroupF))
            {
                if (ped == null || !ped.Exists())
                    continue;
                try
                {
                    ped.Delete();
                }
                catch (Exception exception)
                {
                    DebugUtils.Log(config, string.Format(StringTable.CrewDeleteFailedFormat(), ped.Handle, exception.Message));
                }
            }

            // Passengers are cleared after deletion so the crew object no longer points at deleted
            // peds.
            if (crew != null)
                crew.Passengers?.Clear();
            if (vehicle != null && vehicle.Exists())
                vehicle.Delete();
        }

        /// <summary>
        /// Builds an on-foot responder mission around the target. Returns null if the gang has no
        /// ped models or if no ped could be created.
        /// </summary>
        private ConquestMission SpawnResponders(EventDefinition definition, GangProfile profile, Ped target, int cooldown)
        {
            List<int> modelHashes = PedUtils.GetModelHashesForGang(config, profile.GangId);
            if (modelHashes.Count == 0)
                return null;

            Vector3 targetPosition = target.Position;
            // Example: FootSpawnDistance 0 and StopDistance 5 give a spawn distance of 5*2+10 =
            // 20.
            float spawnDistance = definition.FootSpawnDistance > 0f ? definition.FootSpawnDistance : definition.StopDistance * 2f + 10f;
            Vector3 spawnCenter = FindSpawnPosition(targetPosition, spawnDistance);
            // The target is stored as the mission's Driver, and its position at spawn time becomes
            // both the rally point and the last known position.
            ConquestMission mission = new ConquestMission
            {
                Event = definition,
                CombatTask = Slot.Step0Alt,
                Driver = target,
                RallyPoint = targetPosition,
                LastPosition = targetPosition,
                RivalGang = PedQuery.ResolveGang(config, target),
                Cooldown = cooldown
            };

            // Each roll is one creation attempt. Models that fail to load or peds that come back
            // null reduce the final group size.
            int pedCount = definition.RollPedCount(random);
            for (int index = 0; index < pedCount; index++)
            {
                int modelHash = modelHashes[random.Next(modelHashes.Count)];
                Model model = new Model(modelHash);
                if (!model.Request(1500))
                {
                    model.MarkAsNoLongerNeeded();
                    continue;
                }

                // random.Next(-3, 3) returns -3 to 2, so each ped lands in a small square around
                // the spawn center, not centered on it.
                Vector3 offset = new Vector3(random.Next(-3, 3), random.Next(-3, 3), 0f);
                Ped ped = World.CreatePed(model, spawnCenter + offset, 0f);
                model.MarkAsNoLongerNeeded();
                if (ped == null)
                    continue;

                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, ped.Handle, true, true);
                PedUtils.ApplyGangRelationship(ped, profile);
                PedUtils.ApplyLoadout(ped, profile, false, null);
                if (profile.GroupType != null && profile.GroupType.Equals(StringTable.LawGroupType(), StringComparison.OrdinalIgnoreCase))
                {
                    PedUtils.SetupLawPed(ped);
                }
                else
                {
                    PedUtils.ApplyCombatStats(ped, profile);
                    InteractV.InteractVScript.ApplyGangCombatAttributes(ped);
                }

                PedStateMachine machine = new PedStateMachine(ped, null, StringTable.ResponderMachineName());
                // The foot responder source walks at speed 1; any other source uses 1.5.
                float moveSpeed = string.Equals(definition.ResponderSource, StringTable.FootResponderSource(), StringComparison.OrdinalIgnoreCase) ? 1f : 1.5f;
                machine.SetState(new ApproachState(ped, mission.RallyPoint, definition.StopDistance, moveSpeed));
                mission.Machines.Add(machine);

                // The first created ped becomes the leader and later ones become members; only the
                // leader gets a blip.
                if (mission.Leader == null)
                    mission.Leader = ped;
                else
                    mission.Members.Add(ped);
            }

            // Without a leader no ped was created, so no mission is returned.
            if (mission.Leader == null)
                return null;

            if (definition.BlipEnabled && mission.Leader.Exists())
            {
                Blip blip = CreateBlip(mission.Leader, definition);
                if (blip != null)
                    mission.Blips.Add(blip);
            }
            return mission;
        }

        /// <summary>
        /// Turns a mission's living non-player peds into pursuers at gang spots. Returns false when
        /// there is no profile, no eligible ped, or no ped got a state machine.
        /// </summary>
        private bool SetupPursuers(ConquestMission mission, HashSet<int> excludedHandles = null)
        {
            // The filter's fields are set before the null check. The filter's predicates and sort
            // keys read Center, TrackedHandles and Points, so these must be set before the query
            // below runs.
            ZoneTargetFilter filter = new ZoneTargetFilter();
            filter.ExcludedHandles = excludedHandles;
            filter.Owner = this;
            if (mission == null || mission.Profile == null)
                return false;

            // Peds are reduced to one per handle and filtered against excludedHandles before
            // placement.
            List<Ped> pursuers = PedExtensions.DistinctByHandle(mission.EnumeratePeds()
                .Where(PredicateCache2.Instance.IsLivingNonPlayerQ)
                .Where(filter.IsNotExcluded)).ToList();
            if (pursuers.Count == 0)
                return false;

            filter.TrackedHandles = new HashSet<int>(pursuers.Select(PredicateCache2.Instance.GetPedHandleQ));
            filter.Center = Game.Player.Character.Position;

            // The gang's own spots are preferred. If none are found, spots near the player with no
            // gang filter are used instead.
            List<GangSpot> spots = FindGangSpots(mission.Profile, filter.Center);
            bool usedOwnSpots = spots.Count > 0;
            if (!usedOwnSpots)
                spots = FindSpotsByName(filter.Center, null);

            filter.Points = new List<Vector3>();
            // Zone positions are sorted by distance to the zone center, then spots in a scenario
            // first, then by distance to the zone point, and finally kept only if inside the zone.
            List<SpotZoneBinding> zones = spots
                .SelectMany(PredicateCache2.Instance.GetZonePositionsForSpot)
                .OrderBy(filter.DistanceToZoneCenter)
                .ThenByDescending(PredicateCache2.Instance.IsSpotInScenario)
                .ThenBy(filter.DistanceToZonePoint)
                .Where(filter.IsInZone)
                .ToList();

            // Existing machines are discarded, so only the pursuit machines added below remain.
            mission.Machines.Clear();
            int zoneIndex = 0;
            int spotIndex = 0;
            foreach (Ped pursuer in pursuers)
            {
                // Each pursuer takes the next zone position in sorted order, facing its heading at
                // speed 1, until the zones run out.
                if (zoneIndex < zones.Count)
                {
                    SpotZoneBinding zone = zones[zoneIndex++];
                    Vector3 zonePoint = zone.ZonePosition.ToVector3();
                    filter.Points.Add(zonePoint);
                    AssignChaseState(mission, pursuer, zonePoint, zone.ZonePosition.Heading, null, true, 1f, null, true);
                }
                else if (spots.Count > 0 && TryFindPavementSpot(spots[Math.Min(spots.Count - 1, spotIndex)].GetCenter(),
                    filter.TrackedHandles, filter.Points, out Vector3 pavementPoint, out float pavementHeading))
                {
                    // Pavement spots cycle through the spot list by spotIndex, clamped to the last
                    // spot. A pursuer on pavement gets a random scenario name and speed 3.
                    spotIndex++;
                    filter.Points.Add(pavementPoint);
                    AssignChaseState(mission, pursuer, pavementPoint, pavementHeading, PickRandomModel(pedModelNames), false, 3f, null, true);
                }
                else
                {
                    // A pursuer with no zone and no pavement point gets no machine and is only
                    // handed to ManagePedBehaviour.
                    ManagePedBehaviour(pursuer, false, false, false);
                }
            }

            if (mission.Machines.Count == 0)
                return false;

            // After placement the mission's vehicles are released through PedQuery.
            foreach (Vehicle vehicle in mission.EnumerateVehicles())
            {
                if (vehicle != null && vehicle.Exists())
                    PedQuery.ReleaseVehicle(vehicle, null, null, false);
            }

            mission.CombatTask = Slot.Step5;
            DebugUtils.Log(config, string.Format(StringTable.PursuersPlacedFormat(), mission.Machines.Count, spots.Count)
                + string.Format(StringTable.PursuerPlacementFormat(), zoneIndex, spotIndex, usedOwnSpots ? StringTable.OwnSpotsLabel() : StringTable.AnySpotsLabel()));
            return true;
        }

        /// <summary>
        /// Advances every responder machine once per call. When all are finished, the mission moves
        /// to its next combat step.
        /// </summary>
        private void UpdateResponders(ConquestMission mission)
        {
            // A mission that already has a target gang releases its members before the machines
            // update.
            if (mission.TargetGang != GangId.None)
                ReleaseMembers(mission);

            // A machine counts as finished when its current state is null or done. An empty
            // machine list therefore finishes the mission on the first call.
            bool allDone = true;
            foreach (PedStateMachine machine in mission.Machines)
            {
                machine.Update(DebugUtils.IsActive);
                if (machine.CurrentState != null && !machine.CurrentState.IsDone)
                    allDone = false;
            }

            if (allDone)
                mission.CombatTask = Slot.Step8Alt;
        }

        /// <summary>
        /// The profile's RefName is used, falling back to GangId.Ref. If both are blank an empty
        /// list is returned, which makes SetupPursuers search for any spots instead.
        /// </summary>
        private List<GangSpot> FindGangSpots(GangProfile profile, Vector3 position)
        {
            string gangRef = profile.RefName;
            if (string.IsNullOrWhiteSpace(gangRef))
                gangRef = profile.GangId.Ref;
            if (string.IsNullOrWhiteSpace(gangRef))
                return new List<GangSpot>();
            return FindSpotsByName(position, gangRef);
        }

        /// <summary>
        /// Spot search and area claiming are handled by spawnLocator; these wrappers only pass the
        /// arguments through.
        /// </summary>
        private List<GangSpot> FindSpotsByName(Vector3 position, string gangRef)
        {
            return spawnLocator.FindSpotsNear(position, gangRef);
        }

        private bool TryLocateSpawn(Vector3 position, HashSet<int> ignoredHandles, List<Vector3> usedPoints)
        {
            return spawnLocator.TryClaimArea(position, ignoredHandles, usedPoints);
        }

        /// <summary>
        /// Searches for a pavement point around center that avoids ignoredHandles and usedPoints,
        /// passing fixed search parameters.
        /// </summary>
        private bool TryFindPavementSpot(Vector3 center, HashSet<int> ignoredHandles, List<Vector3> usedPoints, out Vector3 position, out float heading)
        {
            return PositionSearchUtils.TryFindPavementAround(center, random, ignoredHandles, usedPoints, out position, out heading, 2.5f, 6f, 4f, 4, 12);
        }

        /// <summary>
        /// Unlike the spawn code, this turns event blocking off so the ped reacts again, then
        /// queues a SpotApproachState in a new machine added to the mission.
        /// </summary>
        private void AssignChaseState(ConquestMission mission, Ped ped, Vector3 destination, float heading, string scenario,
            bool faceHeading, float moveSpeed, string exitScenario = null, bool keepScenario = true)
        {
            ped.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);
            PedStateMachine machine = new PedStateMachine(ped, null, StringTable.ResponderMachineName());
            machine.SetState(new SpotApproachState(ped, destination, heading, scenario, faceHeading, moveSpeed, 1.25f, keepScenario, exitScenario));
            mission.Machines.Add(machine);
        }

        /// <summary>
        /// Returns the default scenario when the array is null or empty; otherwise returns a
        /// uniformly random entry.
        /// </summary>
        private string PickRandomModel(string[] names)
        {
            if (names == null || names.Length == 0)
                return StringTable.DefaultScenario();
            return names[random.Next(names.Length)];
        }

        /// <summary>
        /// Both flag helpers forward to ManagePedBehaviour with the third flag set to false.
        /// </summary>
        private void ApplyPedFlags(Ped ped, bool first, bool second)
        {
            ManagePedBehaviour(ped, first, second, false);
        }

        private void LogMessage(string message)
        {
            DebugUtils.Log(config, message);
        }

        private void ApplyPedFlagsLower(Ped ped, bool first, bool second)
        {
            ManagePedBehaviour(ped, first, second, false);
        }

        /// <summary>
        /// Forwards to the longer FindSpawnPosition overload, adding a final argument of -1.
        /// </summary>
        private Vector3 FindPavementPoint(Vector3 origin, Vector3 forward, Vector3 side, float distance, int attempts, List<Vector3> usedPoints)
        {
            return FindSpawnPosition(origin, forward, side, distance, attempts, usedPoints, -1f);
        }

        /// <summary>
        /// Used as an OrderBy key. OrderBy reads each key once, so a new random number per element
        /// gives a consistent shuffle.
        /// </summary>
        private int RandomSortKey(VehicleHash hash)
        {
            return random.Next();
        }

        /// <summary>
        /// Carries a target position and a distance as public fields.
        /// </summary>
        private sealed class PedSpawnData
        {
            public Vector3 Target;
            public float Distance;
        }
    }
}
