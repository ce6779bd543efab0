using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Arrest;
using Support;
using Localization;

namespace Interactions
{
    internal class ArrestState3 : StateBase
    {
        private Interaction _interaction;

        private Config _config;

        private bool _animStarted;

        private bool _backupCalled;

        private bool _backupOnly;

        private int _nextTime;

        public override string DisplayName
        {
            get
            {
                if (!_backupOnly)
                {
                    return StringTable.CiV();
                }
                return StringTable.Civ();
            }
        }

        public override Color DebugColor => Color.Orange;

        public ArrestState3(Ped ped, int duration, Interaction interaction, Config config, bool backupOnly = false)
            : base(ped, duration)
        {
            _interaction = interaction;
            _config = config;
            _backupOnly = backupOnly;
        }

        public override void OnEnter()
        {
            Ped.Weapons.Select(WeaponHash.Unarmed);
            BlockPermanentEventsForState();
            global::GTA.Native.Function.Call(global::GTA.Native.Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            _nextTime = global::GTA.Game.GameTime + 1500;
            Status = StringTable.CiW();
        }

        /// <summary>
        /// Runs every tick as a timed sequence: a 1500 ms wait from entry, then the speech and
        /// animation, 500 ms later the backup call, and 4200 ms after that the state ends.
        /// </summary>
        public override void Process()
        {
            if (!_animStarted && global::GTA.Game.GameTime < _nextTime)
            {
                Status = StringTable.Ciw();
                return;
            }
            if (!_animStarted)
            {
                PedSpeech.PlaySpeech(Ped, _backupOnly ? StringTable.BvD() : StringTable.bxm(), StringTable.kF());
                string label = StringTable.bxL();
                global::GTA.Native.Function.Call(global::GTA.Native.Hash.REQUEST_ANIM_DICT, label);
                if (global::GTA.Native.Function.Call<bool>(global::GTA.Native.Hash.HAS_ANIM_DICT_LOADED, label))
                {
                    global::GTA.Native.Function.Call(global::GTA.Native.Hash.TASK_PLAY_ANIM, Ped.Handle, label, StringTable.bxM(), 8f, -8f, 4113, 49, 0f, false, false, false);
                    _animStarted = true;
                    _nextTime = global::GTA.Game.GameTime + 500;
                    Status = StringTable.CiX();
                }
            }
            // Checked in the same tick the animation starts, but _nextTime was just pushed 500 ms
            // ahead, so the call can only happen on a later tick.
            if (_animStarted && !_backupCalled && global::GTA.Game.GameTime > _nextTime)
            {
                CallReinforcements();
                // In backup-only mode no transport is arranged; only reinforcements are requested.
                if (!_backupOnly)
                {
                    CallTransport();
                }
                // Set straight after the call so reinforcements and transport are requested once
                // per state, even if they found nothing.
                _backupCalled = true;
                _nextTime = global::GTA.Game.GameTime + 4200;
                Status = StringTable.Cix();
            }
            if (_backupCalled && global::GTA.Game.GameTime > _nextTime)
            {
                IsDone = true;
            }
        }

        /// <summary>
        /// Tries parked candidate vehicles near the suspect first, nearest first, and falls back to
        /// the leader's own vehicle only when none of them can be used.
        /// </summary>
        private void CallTransport()
        {
            if (_interaction == null)
            {
                return;
            }
            Vector3 position = _interaction.LeaderB.Position;
            List<Vehicle> candidates = GetCandidateVehicles(position);
            foreach (Vehicle candidate in candidates)
            {
                if (TryUseVehicle(candidate))
                {
                    return;
                }
            }
            if (TryGetLeaderVehicle(_interaction.LeaderA, out var vehicle, out var driver))
            {
                AssignTransport(vehicle, driver);
                DebugUtils.Log(_config, string.Format(StringTable.CiY(), vehicle.Position.DistanceTo(position)));
            }
            else
            {
                DebugUtils.Log(_config, StringTable.Ciy());
            }
        }

        /// <summary>
        /// Accepts the vehicle the leader is sitting in, or, when on foot, the vehicle the leader
        /// is using if it is still within 40 m. In both cases the leader becomes the driver.
        /// </summary>
        private bool TryGetLeaderVehicle(Ped leader, out Vehicle vehicle, out Ped driver)
        {
            vehicle = null;
            driver = null;
            if (leader == null || !leader.Exists())
            {
                return false;
            }
            if (leader.IsInVehicle() && VehicleClassifier.IsVehicleOperational(leader.CurrentVehicle) && VehicleClassifier.IsEmergencyVehicle(leader.CurrentVehicle) && HasSuspectSeat(leader.CurrentVehicle))
            {
                vehicle = leader.CurrentVehicle;
                driver = leader;
                return true;
            }
            if (!leader.IsInVehicle())
            {
                Vehicle usedVehicle = global::GTA.Native.Function.Call<Vehicle>(global::GTA.Native.Hash.GET_VEHICLE_PED_IS_USING, leader.Handle);
                if (usedVehicle != null && usedVehicle.Exists() && !usedVehicle.IsDead && usedVehicle.IsDriveable && VehicleClassifier.IsVehicleOperational(usedVehicle) && VehicleClassifier.IsEmergencyVehicle(usedVehicle) && HasSuspectSeat(usedVehicle) && leader.Position.DistanceTo(usedVehicle.Position) < 40f)
                {
                    vehicle = usedVehicle;
                    driver = leader;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only stationary vehicles (under 2 m/s) without a siren within 60 m qualify, so
        /// responding units are not pulled away as transport. The list is ordered nearest first.
        /// </summary>
        private static List<Vehicle> GetCandidateVehicles(Vector3 origin)
        {
            return World.GetNearbyVehicles(origin, 60f).Where((Vehicle v) => v.Exists() && !v.IsDead && v.IsDriveable && VehicleClassifier.IsVehicleOperational(v) && VehicleClassifier.IsEmergencyVehicle(v) && HasSuspectSeat(v) && !v.IsSirenActive && v.Speed < 2f).OrderBy((Vehicle v) => v.Position.DistanceTo(origin)).ToList();
        }

        /// <summary>
        /// With a free driver seat, the first living ally on foot is sent to drive. If there is
        /// none, the leader is recorded as driver without being given an enter task. An occupied
        /// vehicle is used only when its driver already belongs to this interaction.
        /// </summary>
        private bool TryUseVehicle(Vehicle vehicle)
        {
            if (vehicle.IsSeatFree(VehicleSeat.Driver))
            {
                foreach (Ally ally in _interaction.AlliesA)
                {
                    if (ally.Ped != null && ally.Ped.Exists() && ally.Ped.IsAlive && !ally.Ped.IsInVehicle())
                    {
                        _interaction.TransportVehicle = vehicle;
                        _interaction.TransportDriver = ally.Ped;
                        ally.Ped.Task.EnterVehicle(vehicle, VehicleSeat.Driver, -1, 2f, EnterVehicleFlags.None);
                        DebugUtils.Log(_config, StringTable.CiZ());
                        return true;
                    }
                }
                // Reached only when no ally on foot was found; the leader is not tasked here.
                _interaction.TransportVehicle = vehicle;
                _interaction.TransportDriver = _interaction.LeaderA;
                DebugUtils.Log(_config, StringTable.Ciz());
                return true;
            }
            Ped driver = vehicle.Driver;
            if (driver != null && driver.Exists() && driver.IsAlive && !driver.IsPlayer && IsInteractionPed(driver))
            {
                AssignTransport(vehicle, driver);
                DebugUtils.Log(_config, StringTable.CJA());
                return true;
            }
            return false;
        }

        /// <summary>
        /// True for either leader or any ally on either side, matched by handle. Used so that
        /// vehicles driven by outsiders are never taken over as transport.
        /// </summary>
        private bool IsInteractionPed(Ped ped)
        {
            if (_interaction == null || ped == null || !ped.Exists())
            {
                return false;
            }
            if (_interaction.LeaderA != null && _interaction.LeaderA.Exists() && _interaction.LeaderA.Handle == ped.Handle)
            {
                return true;
            }
            if (_interaction.LeaderB != null && _interaction.LeaderB.Exists() && _interaction.LeaderB.Handle == ped.Handle)
            {
                return true;
            }
            if (_interaction.AlliesA != null && _interaction.AlliesA.Any((Ally ally) => ally != null && ally.Ped != null && ally.Ped.Exists() && ally.Ped.Handle == ped.Handle))
            {
                return true;
            }
            if (_interaction.AlliesB != null && _interaction.AlliesB.Any((Ally ally) => ally != null && ally.Ped != null && ally.Ped.Exists() && ally.Ped.Handle == ped.Handle))
            {
                return true;
            }
            return false;
        }

        private static bool HasSuspectSeat(Vehicle vehicle)
        {
            return TransportSeatRegistry.HasSeatForSuspect(vehicle, 0);
        }

        /// <summary>
        /// Null inputs leave the interaction untouched. The leader as driver keeps its current
        /// task; any other driver is cleared and sent towards the suspect.
        /// </summary>
        private void AssignTransport(Vehicle vehicle, Ped driver)
        {
            if (vehicle == null || driver == null || _interaction == null)
            {
                return;
            }
            _interaction.TransportVehicle = vehicle;
            _interaction.TransportDriver = driver;
            AttachDriverVehicle(driver, vehicle);
            // The siren runs only when the vehicle is more than 80 m from the suspect, so close
            // pickups arrive quietly. If the suspect is gone the siren stays off.
            bool isSirenActive = _interaction.LeaderB != null && _interaction.LeaderB.Exists() && vehicle.Position.DistanceTo(_interaction.LeaderB.Position) > 80f;
            _interaction.TransportVehicle.IsSirenActive = isSirenActive;
            _interaction.TransportVehicle.IsEngineRunning = true;
            driver.BlockPermanentEvents = true;
            PedUtils.SetupLawPed(driver);
            global::GTA.Native.Function.Call(global::GTA.Native.Hash.SET_PED_COMBAT_ATTRIBUTES, driver.Handle, 5, false);
            if (driver != _interaction.LeaderA)
            {
                driver.Task.ClearAll();
                // The target is 15 m from the suspect on the side facing the vehicle, for example
                // a car 50 m east stops about 15 m east. If the car sits on top of the suspect,
                // the suspect's facing direction is used instead.
                Vector3 position = _interaction.LeaderB.Position;
                Vector3 direction = vehicle.Position - position;
                direction.Z = 0f;
                if (direction.Length() > 0.1f)
                {
                    direction.Normalize();
                }
                else
                {
                    direction = _interaction.LeaderB.ForwardVector;
                }
                Vector3 target = position + direction * 15f;
                // If no road node is found, the raw 15 m point is used as the destination.
                Vector3 destination = target;
                OutputArgument nodePosition = new OutputArgument();
                OutputArgument nodeHeading = new OutputArgument();
                if (global::GTA.Native.Function.Call<bool>(global::GTA.Native.Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, target.X, target.Y, target.Z, nodePosition, nodeHeading, 1, 3f, 0))
                {
                    destination = nodePosition.GetResult<Vector3>();
                }
                int drivingStyle = 786599;
                global::GTA.Native.Function.Call(global::GTA.Native.Hash.TASK_VEHICLE_DRIVE_TO_COORD, driver.Handle, vehicle.Handle, destination.X, destination.Y, destination.Z, 14f, 0, vehicle.Model.Hash, drivingStyle, 6f, true);
            }
        }

        /// <summary>
        /// The leader is never added as an ally. An existing ally only has its vehicle updated, and
        /// anyone else is recruited with this vehicle.
        /// </summary>
        private void AttachDriverVehicle(Ped ped, Vehicle vehicle)
        {
            if (ped == null || !ped.Exists() || !ped.IsAlive)
            {
                return;
            }
            if (_interaction == null)
            {
                return;
            }
            if (_interaction.LeaderA != null && _interaction.LeaderA.Exists() && _interaction.LeaderA.Handle == ped.Handle)
            {
                return;
            }
            if (_interaction.AlliesA.Any((Ally a) => a.Ped != null && a.Ped.Exists() && a.Ped.Handle == ped.Handle))
            {
                Ally ally = _interaction.AlliesA.FirstOrDefault((Ally a) => a.Ped != null && a.Ped.Exists() && a.Ped.Handle == ped.Handle);
                if (ally != null && vehicle != null && vehicle.Exists())
                {
                    ally.Vehicle = vehicle;
                }
            }
            else
            {
                RecruitAlly(ped, vehicle);
            }
        }

        /// <summary>
        /// Tops living allies up to ArrestReinforceCount (2 without a config). Each round first
        /// tries a nearby patrol and then a spawned one, and only counts allies actually gained.
        /// </summary>
        private void CallReinforcements()
        {
            if (_interaction == null || _interaction.LeaderB == null)
            {
                return;
            }
            Vector3 position = _interaction.LeaderB.Position;
            if (_backupOnly)
            {
                CallBackupOnly(position);
                return;
            }
            int livingAllies = CountLivingAllies();
            // Example: a target of 2 with 1 living ally leaves 1 to add; with 2 or more living
            // allies nothing is requested.
            int targetCount = ((_config != null) ? _config.ArrestReinforceCount : 2);
            int missing = targetCount - livingAllies;
            if (missing <= 0)
            {
                DebugUtils.Log(_config, string.Format(StringTable.CJa(), livingAllies, targetCount));
                return;
            }
            int added = 0;
            while (missing > 0)
            {
                int alliesBefore = CountLivingAllies();
                // The spawn distance grows 60 m for every ally already added (150 m, 210 m, ...),
                // so later spawns appear farther out.
                if (!DispatchNearbyPatrol(position) && !SpawnBackupPatrol(position, 150f + (float)added * 60f))
                {
                    break;
                }
                int gained = CountLivingAllies() - alliesBefore;
                // Stops when a dispatch or spawn reported success but added no living ally;
                // without this the loop could repeat forever.
                if (gained <= 0)
                {
                    break;
                }
                added += gained;
                missing = targetCount - livingAllies - added;
            }
            if (missing > 0)
            {
                DebugUtils.Log(_config, string.Format(StringTable.CJB(), added, targetCount - livingAllies, missing));
            }
        }

        private int CountLivingAllies()
        {
            return _interaction.AlliesA.Count((Ally ally) => ally.Ped != null && ally.Ped.Exists() && ally.Ped.IsAlive);
        }

        /// <summary>
        /// Does nothing when 2 or more outside cops are already within 35 m. Otherwise it makes at
        /// least 2 attempts even if fewer patrols are needed.
        /// </summary>
        private void CallBackupOnly(Vector3 position)
        {
            int nearbyCops = CountNearbyCops(position, 35f);
            if (nearbyCops >= 2)
            {
                DebugUtils.Log(_config, string.Format(StringTable.CJb(), nearbyCops));
                return;
            }
            int neededPatrols = GetNeededPatrols(position);
            if (neededPatrols <= 0)
            {
                DebugUtils.Log(_config, StringTable.CJC());
                return;
            }
            int attempts = Math.Max(2, neededPatrols);
            int successes = 0;
            for (int i = 0; i < attempts; i++)
            {
                // Gives up only if the very first attempt fails; after one success, later failures
                // are skipped and the loop keeps trying.
                if (!DispatchNearbyPatrol(position) && !SpawnBackupPatrol(position, 150f + (float)i * 60f))
                {
                    if (successes == 0)
                    {
                        break;
                    }
                }
                else
                {
                    successes++;
                }
            }
        }

        /// <summary>
        /// Allies and the leader are excluded, so only officers outside this interaction are
        /// counted.
        /// </summary>
        private int CountNearbyCops(Vector3 position, float radius)
        {
            int count = 0;
            foreach (Ped ped in World.GetNearbyPeds(position, radius))
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer || IsAlly(ped))
                {
                    continue;
                }
                if (ped.PedType == PedType.Cop || ped.PedType == PedType.Swat)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Counts the leader plus living allies, adds one for the suspect, and assumes 4 seats per
        /// law vehicle and 3 new seats per extra patrol. Example: 3 officers and no vehicles gives
        /// 3+1-0=4, so ceil(4/3)=2 patrols. With one vehicle it gives 0, but at least 1 patrol is
        /// still asked for when no vehicle has a suspect seat.
        /// </summary>
        private int GetNeededPatrols(Vector3 position)
        {
            int officers = 1 + CountLivingAllies();
            List<Vehicle> lawVehicles = CollectLawVehicles(position);
            int vehicleCount = lawVehicles.Count;
            bool anySuspectSeat = lawVehicles.Any(HasSuspectSeat);
            int seatsShort = officers + 1 - 4 * vehicleCount;
            int patrols = ((seatsShort > 0) ? ((int)Math.Ceiling((double)seatsShort / 3.0)) : 0);
            if (!anySuspectSeat)
            {
                patrols = Math.Max(patrols, 1);
            }
            DebugUtils.Log(_config, string.Format(StringTable.CJc(), officers, vehicleCount, seatsShort, patrols, anySuspectSeat));
            return patrols;
        }

        /// <summary>
        /// Gathers the transport, the backup patrol, the vehicles of the leader and allies, and
        /// in-scene law vehicles within 45 m. Handles are deduplicated, so one car is never counted
        /// twice.
        /// </summary>
        private List<Vehicle> CollectLawVehicles(Vector3 position)
        {
            List<Vehicle> vehicles = new List<Vehicle>();
            HashSet<int> handles = new HashSet<int>();
            AddLawVehicle(_interaction.TransportVehicle, ref vehicles, ref handles);
            AddLawVehicle(_interaction.BackupPatrolVehicle, ref vehicles, ref handles);
            if (_interaction.LeaderA != null && _interaction.LeaderA.Exists() && _interaction.LeaderA.IsInVehicle())
            {
                AddLawVehicle(_interaction.LeaderA.CurrentVehicle, ref vehicles, ref handles);
            }
            foreach (Ally ally in _interaction.AlliesA)
            {
                if (ally?.Vehicle != null)
                {
                    AddLawVehicle(ally.Vehicle, ref vehicles, ref handles);
                }
                if (ally?.Ped != null && ally.Ped.Exists() && ally.Ped.IsInVehicle())
                {
                    AddLawVehicle(ally.Ped.CurrentVehicle, ref vehicles, ref handles);
                }
            }
            foreach (Vehicle nearby in World.GetNearbyVehicles(position, 45f))
            {
                if (nearby != null && nearby.Exists() && IsLawVehicleInScene(nearby, position))
                {
                    AddLawVehicle(nearby, ref vehicles, ref handles);
                }
            }
            return vehicles;
        }

        /// <summary>
        /// The transport and backup patrol always count. Other emergency vehicles count if any seat
        /// holds an ally or a ped whose group type matches, or else only when within 40 m of the
        /// scene.
        /// </summary>
        private bool IsLawVehicleInScene(Vehicle vehicle, Vector3 position)
        {
            if (vehicle == null || !vehicle.Exists() || vehicle.IsDead || !vehicle.IsDriveable)
            {
                return false;
            }
            if (!VehicleClassifier.IsVehicleOperational(vehicle))
            {
                return false;
            }
            if (!VehicleClassifier.IsEmergencyVehicle(vehicle))
            {
                return false;
            }
            if ((_interaction.TransportVehicle != null && _interaction.TransportVehicle.Exists() && _interaction.TransportVehicle.Handle == vehicle.Handle) || (_interaction.BackupPatrolVehicle != null && _interaction.BackupPatrolVehicle.Exists() && _interaction.BackupPatrolVehicle.Handle == vehicle.Handle))
            {
                return true;
            }
            // Seat index -1 is the driver, so the loop covers the driver and every passenger seat.
            for (int i = -1; i < vehicle.PassengerCapacity; i++)
            {
                Ped pedOnSeat = vehicle.GetPedOnSeat((VehicleSeat)i);
                if (pedOnSeat == null || !pedOnSeat.Exists() || pedOnSeat.IsDead)
                {
                    continue;
                }
                if (IsAlly(pedOnSeat))
                {
                    return true;
                }
                GangProfile gangProfile = PedQuery.GetGangProfile(_config, pedOnSeat);
                if (gangProfile != null && string.Equals(gangProfile.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return position.DistanceTo(vehicle.Position) <= 40f;
        }

        /// <summary>
        /// Spawns a police car with up to crewSize officers at a road point `distance` metres past
        /// the scene on the side away from the player. It returns false and releases both models on
        /// every failure path.
        /// </summary>
        private bool SpawnBackupPatrol(Vector3 position, float distance = 180f, int crewSize = 2)
        {
            Model vehicleModel = new Model(VehicleHash.Police);
            Model copModel = new Model(PedHash.Cop01SMY);
            if (!vehicleModel.Request(3000) || !copModel.Request(3000))
            {
                vehicleModel.MarkAsNoLongerNeeded();
                copModel.MarkAsNoLongerNeeded();
                return false;
            }
            Vector3 awayFromPlayer = position - GTA.Game.Player.Character.Position;
            awayFromPlayer.Z = 0f;
            // If the player stands on the scene there is no direction, so a random horizontal one
            // is used.
            if (awayFromPlayer.Length() < 0.1f)
            {
                awayFromPlayer = Vector3.RandomXY();
            }
            else
            {
                awayFromPlayer.Normalize();
            }
            Vector3 spawnTarget = position + awayFromPlayer * distance;
            Vector3 spawnPosition = Vector3.Zero;
            OutputArgument nodePosition = new OutputArgument();
            OutputArgument nodeHeading = new OutputArgument();
            if (global::GTA.Native.Function.Call<bool>(global::GTA.Native.Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, spawnTarget.X, spawnTarget.Y, spawnTarget.Z, nodePosition, nodeHeading, 1, 3f, 0))
            {
                spawnPosition = nodePosition.GetResult<Vector3>();
            }
            else
            {
                spawnPosition = World.GetNextPositionOnStreet(spawnTarget, true);
            }
            // A zero position means neither the node lookup nor the street lookup found a spot.
            if (spawnPosition == Vector3.Zero)
            {
                vehicleModel.MarkAsNoLongerNeeded();
                copModel.MarkAsNoLongerNeeded();
                return false;
            }
            Vehicle vehicle = World.CreateVehicle(vehicleModel, spawnPosition);
            if (vehicle == null)
            {
                vehicleModel.MarkAsNoLongerNeeded();
                copModel.MarkAsNoLongerNeeded();
                return false;
            }
            vehicle.IsEngineRunning = true;
            vehicle.IsSirenActive = true;
            // A new vehicle may come with a ped already in the seat; it is deleted so the created
            // officer takes the seat.
            if (!vehicle.IsSeatFree(VehicleSeat.Driver))
            {
                Ped seatedDriver = vehicle.GetPedOnSeat(VehicleSeat.Driver);
                if (seatedDriver != null && seatedDriver.Exists())
                {
                    seatedDriver.Delete();
                }
            }
            Ped driver = vehicle.CreatePedOnSeat(VehicleSeat.Driver, copModel);
            Ped passenger = null;
            if (driver != null && crewSize >= 2)
            {
                if (!vehicle.IsSeatFree(VehicleSeat.Passenger))
                {
                    Ped seatedPassenger = vehicle.GetPedOnSeat(VehicleSeat.Passenger);
                    if (seatedPassenger != null && seatedPassenger.Exists())
                    {
                        seatedPassenger.Delete();
                    }
                }
                // A failed passenger creation only leaves a one-person crew; it does not abort the
                // spawn.
                try
                {
                    passenger = vehicle.CreatePedOnSeat(VehicleSeat.Passenger, copModel);
                }
                catch
                {
                    passenger = null;
                }
            }
            // Without a driver the car cannot reach the scene, so the passenger and vehicle are
            // deleted to avoid stranded entities.
            if (driver == null)
            {
                if (passenger != null)
                {
                    passenger.Delete();
                }
                vehicle.Delete();
                vehicleModel.MarkAsNoLongerNeeded();
                copModel.MarkAsNoLongerNeeded();
                return false;
            }
            Ped[] crew = ((passenger != null) ? new Ped[2] { driver, passenger } : new Ped[1] { driver });
            foreach (Ped officer in crew)
            {
                global::GTA.Native.Function.Call(global::GTA.Native.Hash.SET_ENTITY_AS_MISSION_ENTITY, officer.Handle, true, true);
                officer.BlockPermanentEvents = true;
                PedUtils.SetupLawPed(officer);
                global::GTA.Native.Function.Call(global::GTA.Native.Hash.SET_PED_COMBAT_ATTRIBUTES, officer.Handle, 5, false);
                global::GTA.Native.Function.Call(global::GTA.Native.Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, officer.Handle, true);
                officer.Weapons.Give(WeaponHash.CombatPistol, 60, equipNow: false, isAmmoLoaded: true);
                officer.Weapons.Give(WeaponHash.Flashlight, 1, equipNow: false, isAmmoLoaded: true);
                officer.Weapons.Give(WeaponHash.Nightstick, 1, equipNow: false, isAmmoLoaded: true);
                uint weaponHash = 1593441988u;
                uint componentHash = global::GTA.Native.Function.Call<uint>(global::GTA.Native.Hash.GET_HASH_KEY, StringTable.aPw());
                global::GTA.Native.Function.Call(global::GTA.Native.Hash.GIVE_WEAPON_COMPONENT_TO_PED, officer.Handle, weaponHash, componentHash);
                global::GTA.Native.Function.Call(global::GTA.Native.Hash.SET_CURRENT_PED_WEAPON, officer.Handle, weaponHash, true);
            }
            foreach (Ped officer in crew)
            {
                Ally ally = new Ally(officer);
                ally.Vehicle = vehicle;
                GangBlips.UpdateAllyBlip(ally, true, _config);
                PedQuery.TagPed(officer, StringTable.CJD());
                _interaction.AlliesA.Add(ally);
            }
            // The vehicle is marked mission-owned and persistent so the game does not remove it
            // while the arrest runs.
            _interaction.BackupPatrolVehicle = vehicle;
            global::GTA.Native.Function.Call(global::GTA.Native.Hash.SET_ENTITY_AS_MISSION_ENTITY, vehicle.Handle, true, true);
            vehicle.IsPersistent = true;
            PedQuery.HoldVehicle(vehicle);
            Vector3 direction = spawnPosition - position;
            direction.Z = 0f;
            if (direction.Length() > 0.1f)
            {
                direction.Normalize();
            }
            else
            {
                direction = Vector3.RandomXY();
            }
            // Drives to a road node about 4 m from the scene, on the side it spawned, so it stops
            // close to the suspect.
            Vector3 approachPoint = position + direction * 4f;
            Vector3 approachTarget = approachPoint;
            OutputArgument approachNode = new OutputArgument();
            OutputArgument approachHeading = new OutputArgument();
            if (global::GTA.Native.Function.Call<bool>(global::GTA.Native.Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, approachPoint.X, approachPoint.Y, approachPoint.Z, approachNode, approachHeading, 1, 3f, 0))
            {
                approachTarget = approachNode.GetResult<Vector3>();
            }
            int drivingStyle = 786599;
            global::GTA.Native.Function.Call(global::GTA.Native.Hash.TASK_VEHICLE_DRIVE_TO_COORD, driver.Handle, vehicle.Handle, approachTarget.X, approachTarget.Y, approachTarget.Z, 18f, 0, vehicle.Model.Hash, drivingStyle, 3f, true);
            vehicleModel.MarkAsNoLongerNeeded();
            copModel.MarkAsNoLongerNeeded();
            return true;
        }

        /// <summary>
        /// Takes the nearest emergency vehicle within 80 m whose siren is off and whose driver is
        /// free and not already an ally. The transport vehicle is skipped. Turning the siren on
        /// here keeps the same car from being picked again on a later call.
        /// </summary>
        private bool DispatchNearbyPatrol(Vector3 position)
        {
            foreach (Vehicle patrolCar in World.GetNearbyVehicles(position, 80f).Where((Vehicle v) => v != null && v.Exists() && !v.IsDead && v.IsDriveable && VehicleClassifier.IsVehicleOperational(v) && VehicleClassifier.IsEmergencyVehicle(v) && !v.IsSirenActive).OrderBy((Vehicle v) => v.Position.DistanceTo(position)))
            {
                if (_interaction.TransportVehicle != null && patrolCar.Handle == _interaction.TransportVehicle.Handle)
                {
                    continue;
                }
                Ped driver = patrolCar.Driver;
                if (!IsAvailable(driver) || IsAlly(driver))
                {
                    continue;
                }
                Ped passenger = patrolCar.GetPedOnSeat(VehicleSeat.Passenger);
                // The passenger is recruited only if free and not already an ally; the driver
                // alone is enough to dispatch.
                bool hasPassenger = IsAvailable(passenger) && !IsAlly(passenger);
                patrolCar.IsEngineRunning = true;
                patrolCar.IsSirenActive = true;
                PrepareLawPed(driver);
                RecruitAlly(driver, patrolCar);
                if (hasPassenger)
                {
                    PrepareLawPed(passenger);
                    RecruitAlly(passenger, patrolCar);
                }
                _interaction.BackupPatrolVehicle = patrolCar;
                global::GTA.Native.Function.Call(global::GTA.Native.Hash.SET_ENTITY_AS_MISSION_ENTITY, patrolCar.Handle, true, true);
                DriveToScene(driver, patrolCar, position);
                DebugUtils.Log(_config, hasPassenger ? StringTable.CJE() : StringTable.CJd());
                return true;
            }
            return false;
        }

        /// <summary>
        /// A ped busy fighting or shooting is not pulled off to join the arrest.
        /// </summary>
        private bool IsAvailable(Ped ped)
        {
            if (ped != null && ped.Exists() && ped.IsAlive && !ped.IsPlayer && !ped.IsInCombat && !ped.IsInMeleeCombat)
            {
                return !ped.IsShooting;
            }
            return false;
        }

        private bool IsAlly(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }
            if (_interaction.LeaderA != null && _interaction.LeaderA.Exists() && _interaction.LeaderA.Handle == ped.Handle)
            {
                return true;
            }
            return _interaction.AlliesA.Any((Ally ally) => ally.Ped != null && ally.Ped.Exists() && ally.Ped.Handle == ped.Handle);
        }

        private void PrepareLawPed(Ped ped)
        {
            global::GTA.Native.Function.Call(global::GTA.Native.Hash.SET_ENTITY_AS_MISSION_ENTITY, ped.Handle, true, true);
            ped.BlockPermanentEvents = true;
            PedUtils.SetupLawPed(ped);
            global::GTA.Native.Function.Call(global::GTA.Native.Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, 5, false);
            global::GTA.Native.Function.Call(global::GTA.Native.Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);
        }

        /// <summary>
        /// The leader and existing allies are never added twice. Peds that fail the PedQuery.IsPedFree
        /// check are skipped as well.
        /// </summary>
        private void RecruitAlly(Ped ped, Vehicle vehicle)
        {
            if (ped == null || !ped.Exists() || IsAlly(ped))
            {
                return;
            }
            if (!PedQuery.IsPedFree(ped, PedQuery.gyi))
            {
                return;
            }
            Ally ally = new Ally(ped);
            ally.Vehicle = vehicle;
            GangBlips.UpdateAllyBlip(ally, true, _config);
            PedQuery.TagPed(ped, StringTable.CJD());
            _interaction.AlliesA.Add(ally);
        }

        /// <summary>
        /// Drives to a road node about 8 m from the scene on the vehicle's own side, or to the raw
        /// point if no node is found.
        /// </summary>
        private void DriveToScene(Ped driver, Vehicle vehicle, Vector3 scene)
        {
            if (driver == null || !driver.Exists() || vehicle == null || !vehicle.Exists())
            {
                return;
            }
            Vector3 direction = vehicle.Position - scene;
            direction.Z = 0f;
            if (direction.Length() > 0.1f)
            {
                direction.Normalize();
            }
            else
            {
                direction = Vector3.RandomXY();
            }
            Vector3 target = scene + direction * 8f;
            Vector3 destination = target;
            OutputArgument nodePosition = new OutputArgument();
            OutputArgument nodeHeading = new OutputArgument();
            if (global::GTA.Native.Function.Call<bool>(global::GTA.Native.Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, target.X, target.Y, target.Z, nodePosition, nodeHeading, 1, 3f, 0))
            {
                destination = nodePosition.GetResult<Vector3>();
            }
            int drivingStyle = 786599;
            global::GTA.Native.Function.Call(global::GTA.Native.Hash.TASK_VEHICLE_DRIVE_TO_COORD, driver.Handle, vehicle.Handle, destination.X, destination.Y, destination.Z, 18f, 0, vehicle.Model.Hash, drivingStyle, 6f, true);
        }

        /// <summary>
        /// Only usable emergency vehicles are added. HashSet.Add returning false filters out a
        /// handle that is already in the list.
        /// </summary>
        private static void AddLawVehicle(Vehicle vehicle, ref List<Vehicle> vehicles, ref HashSet<int> handles)
        {
            if (!(vehicle == null) && vehicle.Exists() && !vehicle.IsDead && vehicle.IsDriveable && VehicleClassifier.IsVehicleOperational(vehicle) && VehicleClassifier.IsEmergencyVehicle(vehicle) && handles.Add(vehicle.Handle))
            {
                vehicles.Add(vehicle);
            }
        }
    }
}
