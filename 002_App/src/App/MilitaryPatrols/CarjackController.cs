/*
 * Sets up a carjack-style attack for a ConquestMission. It finds the mission's getaway vehicle,
 * marks it with a flashing blip, and orders its driver through a brief temporary action and halt.
 * It then checks that the group vehicle and each squad vehicle have a living driver and armed
 * passengers, spawning gang peds into empty seats when needed. TryStartCarjack sets
 * mission.RouteIndex to the current game time, so the DriveAway call it makes issues the driver
 * order at once; later DriveAway calls only refresh driver settings until RouteIndex has passed.
 * BeginCarjack gathers the crews into VehicleCrew records and installs one PedStateMachine in
 * PursuitState on the first living driver, or calls the respond callback and marks the mission
 * aborted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using Interactions2;
using InteractV;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Support;
using VehicleCrew = Support.VehicleOccupancy;

namespace App.MilitaryPatrols
{
    internal sealed class CarjackController
    {
        private readonly InteractV.Configuration.Config _config;

        /// <summary>
        /// Passed unchanged to SET_DRIVE_TASK_DRIVING_STYLE for the getaway driver in DriveAway.
        /// </summary>
        private const int DrivingStyle = 262275;

        /// <summary>
        /// Appends a crew only when the vehicle exists, is alive and driveable, has at least one
        /// passenger seat, and the driver is alive; otherwise the list is left unchanged.
        /// Passengers go into a new list that drops nulls, dead peds and the driver's own handle,
        /// and a null passenger list becomes an empty one.
        /// </summary>
        private static void AddCrew(List<VehicleCrew> crews, GTA.Vehicle vehicle, GTA.Ped driver, List<GTA.Ped> passengers)
        {
            if (crews == null || vehicle == null || !vehicle.Exists() || vehicle.IsDead || !vehicle.IsDriveable || vehicle.PassengerCapacity <= 0 || driver == null || !driver.Exists() || driver.IsDead)
            {
                return;
            }
            var livePassengers = passengers?.Where(passenger => passenger != null && passenger.Exists() && !passenger.IsDead && passenger.Handle != driver.Handle).ToList() ?? new List<GTA.Ped>();
            crews.Add(new VehicleCrew
            {
                Vehicle = vehicle,
                Driver = driver,
                Passengers = livePassengers
            });
        }

        /// <summary>
        /// Runs the group vehicle and every squad vehicle through PrepareTeam, which may spawn gang
        /// peds into empty seats and add them to the members lists, so this check changes mission
        /// state as well as answering. Returns true only when at least one team was prepared and at
        /// least one leader or member is alive. Returns false at once when the gang has no model
        /// hashes, since no seat could be filled.
        /// </summary>
        public bool CanAttack(ConquestMission mission)
        {
            var profile = mission?.Profile;
            if (mission?.Event == null || profile == null)
            {
                return false;
            }

            var modelHashes = PedUtils.GetModelHashesForGang(_config, profile.GangId);
            if (modelHashes.Count == 0)
            {
                return false;
            }
            var teams = 0;
            var occupiedSeats = 0;
            var liveShooters = 0;
            const bool spawnMissing = true;

            if (PrepareTeam(mission.GroupVehicle, mission.Leader, mission.Members, profile, modelHashes, spawnMissing))
            {
                teams++;
                // The logged total adds each prepared vehicle's PassengerCapacity.
                occupiedSeats += mission.GroupVehicle.PassengerCapacity;
                liveShooters += CountLive(mission.Leader, mission.Members);
            }
            // ToList takes a copy, so the loop runs over the squads present when it starts.
            foreach (var squad in mission.Squads.ToList())
            {
                if (PrepareTeam(squad.Vehicle, squad.Leader, squad.Members, profile, modelHashes, spawnMissing))
                {
                    teams++;
                    occupiedSeats += squad.Vehicle.PassengerCapacity;
                    liveShooters += CountLive(squad.Leader, squad.Members);
                }
            }
            DebugUtils.Log(_config, string.Format("MountedAgainstWindow idle: teams={0} occupiedSeats={1} liveShooters={2} team slots={3} delayHorn=0", teams, occupiedSeats, liveShooters, 1 + mission.Squads.Count));
            return teams > 0 && liveShooters > 0;
        }

        /// <summary>
        /// The leader counts as one only when alive, plus the live members. For example, a dead
        /// leader with two of three members alive gives 2.
        /// </summary>
        private static int CountLive(GTA.Ped leader, IEnumerable<GTA.Ped> members)
        {
            int leaderCount;
            if (!(leader != null && leader.Exists() && !leader.IsDead))
            {
                leaderCount = 0;
            }
            else
            {
                leaderCount = 1;
            }
            return leaderCount + CountLive(members);
        }

        /// <summary>
        /// A null sequence counts as empty and gives 0.
        /// </summary>
        private static int CountLive(IEnumerable<GTA.Ped> peds) => (peds ?? Enumerable.Empty<GTA.Ped>()).Count(ped => ped != null && ped.Exists() && !ped.IsDead);

        /// <summary>
        /// Walks seat indices 0 to capacity-1, which are the passenger seats because VehicleSeat
        /// numbers the driver as -1. An empty or dead seat is filled through FillSeat when
        /// spawnMissing is set, and the new ped joins members. A live occupant who is neither the
        /// driver nor already a member is added and armed; listed members are not re-prepared.
        /// Returns whether any member is alive, so a vehicle whose seats stay empty and whose
        /// listed members are dead fails.
        /// </summary>
        private bool PrepareTeam(GTA.Vehicle vehicle, GTA.Ped driver, List<GTA.Ped> members, GangProfile profile, List<int> modelHashes, bool spawnMissing)
        {
            if (vehicle == null || !vehicle.Exists() || vehicle.IsDead || !vehicle.IsDriveable || driver == null || !driver.Exists() || driver.IsDead || members == null)
            {
                return false;
            }
            var capacity = vehicle.PassengerCapacity;
            if (capacity <= 0)
            {
                return false;
            }
            for (var seatIndex = 0; seatIndex < capacity; seatIndex++)
            {
                var seat = (VehicleSeat)seatIndex;
                var occupant = vehicle.GetPedOnSeat(seat);
                if (occupant == null || !occupant.Exists() || occupant.IsDead)
                {
                    if (spawnMissing)
                    {
                        var spawned = FillSeat(vehicle, seat, driver, profile, modelHashes);
                        if (spawned != null && !members.Contains(spawned))
                        {
                            members.Add(spawned);
                            DebugUtils.Log(_config, string.Format("MountedAgainstWindow seated pre-spawn Nara gangster {0} in seat {1} of {2}", spawned.Handle, seat, vehicle.Handle));
                        }
                    }
                    // The seat held no live ped, so the occupant checks below are skipped.
                    continue;
                }
                if (members.Contains(occupant) || occupant.Handle == driver.Handle)
                {
                    continue;
                }
                members.Add(occupant);
                PrepareShooter(occupant, profile);
            }
            return members.Any(member => member != null && member.Exists() && !member.IsDead);
        }

        /// <summary>
        /// If the seat already holds a live ped other than the driver, that ped is armed and
        /// returned; otherwise a gang ped is spawned there. Attempts number max(3, 2 × model count)
        /// and cycle through the hashes: one model gives 3 tries of that model, and two models give
        /// 4 tries alternating A, B, A, B. modelHashes must be non-empty, as CanAttack checks,
        /// because the index is attempt % modelHashes.Count. Returns null when every attempt fails.
        /// </summary>
        private GTA.Ped FillSeat(GTA.Vehicle vehicle, GTA.VehicleSeat seat, GTA.Ped driver, GangProfile profile, List<int> modelHashes)
        {
            var occupant = vehicle.GetPedOnSeat(seat);
            if (occupant != null && occupant.Exists() && !occupant.IsDead && occupant.Handle != driver.Handle)
            {
                PrepareShooter(occupant, profile);
                return occupant;
            }
            for (int attempts = Math.Max(3, modelHashes.Count * 2), attempt = 0; attempt < attempts; attempt++)
            {
                var modelHash = modelHashes[attempt % modelHashes.Count];
                var model = new Model(modelHash);
                // Waits up to 2000 ms for the model to load; on failure the model is released and
                // the next hash is tried.
                if (!model.Request(2000))
                {
                    model.MarkAsNoLongerNeeded();
                    continue;
                }

                GTA.Ped spawned = null;
                // An ArgumentException from CreatePedOnSeat is swallowed and counts as a failed
                // attempt. The finally block releases the model whether or not spawning succeeded.
                try
                {
                    spawned = vehicle.CreatePedOnSeat(seat, model);
                }
                catch (ArgumentException)
                {
                }
                finally
                {
                    model.MarkAsNoLongerNeeded();
                }
                if (spawned == null)
                {
                    continue;
                }
                PrepareShooter(spawned, profile);
                return spawned;
            }
            return null;
        }

        /// <summary>
        /// Marks the ped as a mission entity and blocks its event reactions so it does not respond
        /// to ambient events. It then applies the gang relationship, loadout, combat stats and gang
        /// combat attributes. A missing ped is ignored.
        /// </summary>
        private static void PrepareShooter(GTA.Ped ped, GangProfile profile)
        {
            if (ped == null || !ped.Exists())
            {
                return;
            }
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, ped.Handle, true, true);
            ped.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);
            PedUtils.ApplyGangRelationship(ped, profile);
            PedUtils.ApplyLoadout(ped, profile, false, null);
            // Chosen after ApplyLoadout so the loadout's weapons are present. The first present
            // weapon that is not unarmed, melee or thrown is put in hand; if none qualifies, the
            // current weapon stays.
            var weapon = ped.Weapons.FirstOrDefault(candidate => candidate != null && candidate.IsPresent && candidate.Hash != WeaponHash.Unarmed && candidate.Group != WeaponGroup.Unarmed && candidate.Group != WeaponGroup.Melee && candidate.Group != WeaponGroup.Thrown);
            if (weapon != null)
            {
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, ped.Handle, (uint)weapon.Hash, true);
            }
            PedUtils.ApplyCombatStats(ped, profile);
            InteractVScript.ApplyGangCombatAttributes(ped);
        }

        private readonly InteractV.Runtime.TerritoryEngine _territoryEngine;
        private readonly Action<ConquestMission> _onRespond;
        private readonly Func<ConquestMission, Vector3> _chooseDestination;
        private readonly Func<EventDefinition, GTA.Ped, bool> _eventProbe;

        /// <summary>
        /// The three callbacks are required and throw ArgumentNullException when null. Config and
        /// territoryEngine are stored as given; a null territory engine only skips the
        /// attack-context registration in BeginCarjack.
        /// </summary>
        public CarjackController(InteractV.Configuration.Config config, InteractV.Runtime.TerritoryEngine territoryEngine, Action<ConquestMission> onRespond, Func<ConquestMission, Vector3> chooseDestination, Func<EventDefinition, GTA.Ped, bool> eventProbe)
        {
            _config = config;
            _territoryEngine = territoryEngine;
            _onRespond = onRespond ?? throw new ArgumentNullException("onRespond");
            _chooseDestination = chooseDestination ?? throw new ArgumentNullException("chooseDestination");
            _eventProbe = eventProbe ?? throw new ArgumentNullException("eventProbe");
        }

        private void Respond(ConquestMission mission)
        {
            _onRespond(mission);
        }

        private Vector3 ChooseDestination(ConquestMission mission)
        {
            return _chooseDestination(mission);
        }

        private bool ProbeEvent(EventDefinition definition, GTA.Ped ped)
        {
            return _eventProbe(definition, ped);
        }

        /// <summary>
        /// Returns the fewest usable crews, taking the largest vehicles first, whose passenger
        /// seats cover the distinct live passengers, counted once per handle. Example: capacities
        /// 3, 1, 1 with 4 passengers give 3 seats, which is short, then 4 seats, so it returns 2.
        /// No live passengers returns 0, and if all seats together fall short it returns the usable
        /// crew count.
        /// </summary>
        private static int CountRequiredCrews(IEnumerable<VehicleCrew> crews)
        {
            var usable = (crews ?? Enumerable.Empty<VehicleCrew>()).Where(crew => crew?.Vehicle != null && crew.Vehicle.Exists() && !crew.Vehicle.IsDead && crew.Vehicle.IsDriveable && crew.Driver != null && crew.Driver.Exists() && !crew.Driver.IsDead && crew.Vehicle.PassengerCapacity > 0).OrderByDescending(crew => crew.Vehicle.PassengerCapacity).ToList();
            var passengerCount = usable.SelectMany(crew => crew.Passengers ?? Enumerable.Empty<GTA.Ped>()).Where(ped => ped != null && ped.Exists() && !ped.IsDead).Select(ped => ped.Handle).Distinct().Count();
            if (passengerCount == 0)
            {
                return 0;
            }
            var seats = 0;
            for (var i = 0; i < usable.Count; i++)
            {
                seats += usable[i].Vehicle.PassengerCapacity;
                if (seats >= passengerCount)
                {
                    return i + 1;
                }
            }
            return usable.Count;
        }

        /// <summary>
        /// Returns false when the event probe rejects the killer. The found vehicle is written to
        /// mission.Transport even when it is null or unusable. RouteIndex is set to gameTime so the
        /// DriveAway call below passes its time gate at once. On success the killer is reserved for
        /// 120000 ms, the vehicle gets a blip and the driver is ordered.
        /// </summary>
        public bool TryStartCarjack(ConquestMission mission, GTA.Ped killer, int gameTime)
        {
            if (mission == null)
            {
                return false;
            }

            if (!ProbeEvent(mission.Event, killer))
            {
                DebugUtils.Log(_config, "MountedAgainstWindow: killer=" + (killer != null && killer.Exists() ? killer.Handle.ToString() : "<null>") + " is not on a stock gang member model");
                return false;
            }
            var vehicle = FindVehicle(mission, killer);
            mission.Transport = vehicle;
            mission.RouteIndex = gameTime;
            if (vehicle == null || !vehicle.Exists() || vehicle.IsDead || !vehicle.IsDriveable)
            {
                DebugUtils.Log(_config, "MountedAgainstWindow: killer=" + (killer != null && killer.Exists() ? killer.Handle.ToString() : "<null>") + " has no visible/fresh gang getaway vehicle");
                return false;
            }
            if (killer != null && killer.Exists())
            {
                PedQuery.Reserve(killer.Handle, 120000);
            }
            AddTargetBlip(mission, vehicle, killer);
            DriveAway(mission, gameTime);
            DebugUtils.Log(_config, "MountedAgainstWindow responder assigned: killer=" + (killer != null && killer.Exists() ? killer.Handle.ToString() : "<null>") + " vehicle=" + (vehicle != null && vehicle.Exists() ? vehicle.Handle.ToString() : "<null>"));
            return true;
        }

        /// <summary>
        /// Safe to call repeatedly. Each call re-resolves the vehicle through FindVehicle, stores
        /// it as Transport and its position as RallyPoint, and reapplies event blocking, zero
        /// aggressiveness and the driving style to the vehicle's current driver. The temporary
        /// action and halt are issued only once gameTime reaches RouteIndex, which then moves 1600
        /// ms ahead. For example, an order at 10000 sets RouteIndex to 11600, and earlier calls
        /// return after refreshing settings.
        /// </summary>
        public void DriveAway(ConquestMission mission, int gameTime)
        {
            if (mission == null)
            {
                return;
            }
            var vehicle = FindVehicle(mission, mission.Driver);
            if (vehicle == null || !vehicle.Exists())
            {
                return;
            }
            mission.Transport = vehicle;
            mission.RallyPoint = vehicle.Position;
            var driver = vehicle.Driver;
            if (driver == null || !driver.Exists() || driver.IsDead)
            {
                return;
            }
            driver.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, driver.Handle, true);
            Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, driver.Handle, 0f);
            Function.Call(Hash.SET_DRIVE_TASK_DRIVING_STYLE, driver.Handle, DrivingStyle);
            if (gameTime < mission.RouteIndex)
            {
                return;
            }
            Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, driver.Handle, vehicle.Handle, 27, 2200);
            Function.Call(Hash.BRING_VEHICLE_TO_HALT, vehicle.Handle, 2f, 2, false);
            mission.RouteIndex = gameTime + 1600;
            PedQuery.Reserve(driver.Handle, 120000);
            DebugUtils.Log(_config, string.Format("MountedAgainstWindow driver order: killer={0} vehicle={1} speed={2:0.0}", driver.Handle, vehicle.Handle, vehicle.Speed));
        }

        /// <summary>
        /// Prefers mission.Transport while it exists, is alive and is driveable, then the ped's
        /// current vehicle, then the ped's last vehicle, each under the same test. Returns null
        /// when none passes or the ped is missing.
        /// </summary>
        private static GTA.Vehicle FindVehicle(ConquestMission mission, GTA.Ped ped)
        {
            var vehicle = mission?.Transport;
            if (vehicle != null && vehicle.Exists() && !vehicle.IsDead && vehicle.IsDriveable)
            {
                return vehicle;
            }
            if (ped != null && ped.Exists())
            {
                var currentVehicle = ped.IsInVehicle() ? ped.CurrentVehicle : null;
                if (currentVehicle != null && currentVehicle.Exists() && !currentVehicle.IsDead && currentVehicle.IsDriveable)
                {
                    return currentVehicle;
                }
                var lastVehicle = ped.LastVehicle;
                if (lastVehicle != null && lastVehicle.Exists() && !lastVehicle.IsDead && lastVehicle.IsDriveable)
                {
                    return lastVehicle;
                }
            }
            return null;
        }

        /// <summary>
        /// Blips the vehicle when it exists, otherwise the ped. If neither yields a blip, nothing
        /// is added; otherwise the red flashing blip is appended to mission.Blips.
        /// </summary>
        private static void AddTargetBlip(ConquestMission mission, GTA.Vehicle vehicle, GTA.Ped ped)
        {
            if (mission == null)
            {
                return;
            }
            Blip blip = null;
            if (vehicle != null && vehicle.Exists())
            {
                blip = vehicle.AddBlip();
            }
            else if (ped != null && ped.Exists())
            {
                blip = ped.AddBlip();
            }
            if (blip == null || !blip.Exists())
            {
                return;
            }
            blip.Sprite = (BlipSprite)270;
            blip.Color = BlipColor.Red;
            blip.Scale = 0.85f;
            Function.Call(Hash.SET_BLIP_FLASHES, blip.Handle, true);
            mission.Blips.Add(blip);
        }

        /// <summary>
        /// Each failed check calls the respond callback before setting CombatTask to Aborted. The
        /// guard is the vehicle's current driver, falling back to mission.Driver without a liveness
        /// check when that seat holds no live ped. CanAttack runs before the crews are built, so
        /// peds it spawns are already in the members lists that AddCrew reads.
        /// </summary>
        public void BeginCarjack(ConquestMission mission)
        {
            if (mission == null || mission.Event == null)
            {
                return;
            }

            var vehicle = FindVehicle(mission, mission.Driver);
            if (vehicle == null || !vehicle.Exists())
            {
                DebugUtils.Log(_config, "MountedAgainstWindow: " + mission.Event.Name + " abort - driver missing/dead/undrivable");
                Respond(mission);
                mission.CombatTask = Slot.Aborted;
                return;
            }
            var guard = vehicle.Driver;
            if (guard == null || !guard.Exists() || guard.IsDead)
            {
                guard = mission.Driver;
            }
            if (!CanAttack(mission))
            {
                DebugUtils.Log(_config, "MountedAgainstWindow: " + mission.Event.Name + " abort - no armed team vehicle passenger");
                Respond(mission);
                mission.CombatTask = Slot.Aborted;
                return;
            }
            var crews = new List<VehicleCrew>();
            AddCrew(crews, mission.GroupVehicle, mission.Leader, mission.Members);
            foreach (var squad in mission.Squads)
            {
                AddCrew(crews, squad.Vehicle, squad.Leader, squad.Members);
            }
            // AddCrew keeps only crews with a live driver, so this is the first crew's driver when
            // any crew was added.
            var leadDriver = crews.Select(crew => crew.Driver).FirstOrDefault(ped => ped != null && ped.Exists() && !ped.IsDead);
            var livePassengers = crews.Sum(crew => crew.Passengers == null ? 0 : crew.Passengers.Count(ped => ped != null && ped.Exists() && !ped.IsDead));
            var requiredCrews = CountRequiredCrews(crews);
            // Aborts when there is no lead driver, when fewer crews exist than CountRequiredCrews
            // asks for, or when no crew has a live passenger.
            if (leadDriver == null || crews.Count < requiredCrews || livePassengers < 1)
            {
                DebugUtils.Log(_config, string.Format("MountedAgainstWindow: {0} abort - stabilized shooter setup incomplete teams={1}/{2} capacity={3}", mission.Event.Name, crews.Count, requiredCrews, livePassengers));
                Respond(mission);
                mission.CombatTask = Slot.Aborted;
                return;
            }
            // Clears earlier machines so the new PursuitState machine is the only one on the
            // mission.
            mission.Machines.Clear();
            var destination = ChooseDestination(mission);
            // Duration is 25000 plus the carjack timeout plus the escort timeout plus 26000 ms,
            // clamped to 60000–115000. Timeouts of 20000 and 15000 give 86000, used as is. Both at
            // 0 give 51000, raised to 60000. Both at 40000 give 131000, cut to 115000.
            var plannedDuration = 25000 + mission.Event.MotoCarjackTimeoutMs + mission.Event.MotoCarjackEscortTimeoutMs + 26000;
            var duration = Math.Min(115000, Math.Max(60000, plannedDuration));
            var machine = new PedStateMachine(leadDriver, null, "MA_Driver");
            machine.SetState(new PursuitState(leadDriver, duration, crews, guard, vehicle, destination, _config, mission.Event.DriveSpeed, mission.Event.MotoCarjackStopDistance, mission.Event.MotoCarjackBlockPlacementTimeoutMs, mission.Event.MotoCarjackTimeoutMs, mission.Event.MotoCarjackEscortMinDistance, mission.Event.MotoCarjackEscortSpeed, mission.Event.MotoCarjackEscortClearDistance, mission.Event.MotoCarjackEscortTimeoutMs, mission.Reserves));
            mission.Machines.Add(machine);
            mission.CombatTask = Slot.Engaged;
            mission.Cooldown = Game.GameTime;
            // A null territory engine skips registration, and a missing profile registers with
            // GangId.None.
            _territoryEngine?.RegisterActiveAttackContext(mission.Profile?.GangId ?? GangId.None, mission.RivalGang, mission.RallyPoint, duration, mission.Event.Name);
            DebugUtils.Log(_config, string.Format("MountedAgainstWindow starting: {0} teams={1} aggregateCapacity={2} guard={3} stoppedMoto={4}", mission.Event.Name, crews.Count, livePassengers, guard != null && guard.Exists() ? guard.Handle.ToString() : "<null>", vehicle.Handle));
        }
    }
}
