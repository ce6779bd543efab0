/*
 * Runs a suspect's escape attempt as a staged state machine. OnEnter marks the shared interaction
 * as a pursuit and picks an escape point 360 units from the leader, snapped to a road node when
 * one is found. Each Process tick then dispatches on `stage`. The suspect either boards the
 * closest usable nearby vehicle, or waits for a spawned gang vehicle with its own driver and then
 * boards it. Once someone is driving, that driver is sent toward the escape point. Dead-end
 * branches clear tasks, make the suspect flee and call Finish, and OnExit marks any held vehicle
 * and rescue driver as no longer needed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace Interactions
{
    [StateAction("ARREST_EXTRACTION_ESCAPE")]
    [EditorInfo("Arrest extraction escape", "Cop")]
    class ArrestExtractionEscape : StateBase
    {
        /// <summary>
        /// Shared by the weighted mode choice and the random picks of rescue vehicle model and
        /// driver model.
        /// </summary>
        private readonly Random random = new Random();
        private readonly Ped leader;
        private readonly Config config;
        private readonly Interaction interaction;
        /// <summary>
        /// Holds either the stolen nearby vehicle or the spawned rescue vehicle; every stage after
        /// SeekVehicle reads it.
        /// </summary>
        private Vehicle vehicle;
        /// <summary>
        /// Set only on the faction rescue path; it stays null when a nearby vehicle is stolen.
        /// </summary>
        private Ped rescueDriver;
        private GangProfile gangProfile;
        private GangId gangId = GangId.None;
        private PursuitStage stage = PursuitStage.SeekVehicle;
        /// <summary>
        /// Reset on every stage change, so the 18 s rescue, 16 s boarding and 5 s driving limits
        /// each count from the start of their own stage.
        /// </summary>
        private int stageStartTime;
        /// <summary>
        /// A value of 0 makes the next tick issue a task at once; after each issue it moves 2500 ms
        /// ahead.
        /// </summary>
        private int nextTaskTime;
        private Vector3 escapeTarget;

        private const string HandsUpDict = "missminuteman_1ig_2";
        private const string HandsUpAnim = "handsup_base";
        private const int DrivingStyle = 786468;
        private const int TaskRefreshMs = 2500;
        private const int RescueSpawnDistance = 90;
        private const int DriverWaitMs = 6000;
        /// <summary>
        /// Zero means the wait for a driver has not begun. It is never reset, so the 6000 ms window
        /// counts from the first tick the driver seat was seen empty.
        /// </summary>
        private int driverWaitStart;

        public override string DisplayName => StringTable.CHO();
        public override Color DebugColor => Color.DarkRed;

        /// <summary>
        /// The duration goes to the base; Process applies it as an overall limit when it is
        /// positive.
        /// </summary>
        public ArrestExtractionEscape(Ped ped, int duration, Ped leaderA, Config cfg, Interaction interaction)
            : base(ped, duration)
        {
            leader = leaderA;
            config = cfg;
            this.interaction = interaction;
        }

        public override void OnEnter()
        {
            stageStartTime = Game.GameTime;
            nextTaskTime = 0;
            if (interaction != null)
            {
                interaction.ArrestExtractionRequested = true;
                interaction.LastArrestExtractionTime = Game.GameTime;
                interaction.IsPursuit = true;
            }

            // Stops the animation, clears three config flags and lifts event blocking on the
            // suspect before any new task is given.
            ClearTasks();

            // When the gang has no loadout entry, `gangProfile` stays null and StartFactionRescue
            // returns false, leaving only nearby vehicles.
            gangId = PedQuery.GetGangId(config, Ped);
            if (config != null && config.GangLoadouts != null)
            {
                config.GangLoadouts.TryGetValue(gangId, out gangProfile);
            }

            // Falls back from the leader passed in, to interaction.LeaderA, to the player
            // character.
            Vector3 leaderPos = leader != null && leader.Exists() ? leader.Position : interaction != null && interaction.LeaderA != null && interaction.LeaderA.Exists() ? interaction.LeaderA.Position : Game.Player.Character.Position;
            Vector3 away = Ped.Position - leaderPos;
            away.Z = 0f;
            // The direction is flattened to the ground plane, and a random one is used when the
            // suspect is within 0.1 of the leader. Example: suspect (10,0), leader (0,0) gives
            // direction (1,0) and a target of (370,0) before road snapping.
            away = away.Length() > 0.1f ? away.Normalized : Vector3.RandomXY();
            escapeTarget = Ped.Position + away * 360f;
            Vector3 navPos;
            // If no road node is found, the raw target is kept.
            if (TryGetNavigablePosition(escapeTarget, out navPos))
            {
                escapeTarget = navPos;
            }

            stage = PursuitStage.SeekVehicle;
            Status = StringTable.CHo();
            DebugUtils.Log(config, string.Format(StringTable.CHP(), Ped.Handle, gangId));
        }

        public override void Process()
        {
            if (IsDone) return;
            int now = Game.GameTime;
            // A deleted or dead suspect ends the state without fleeing.
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                Finish();
                return;
            }

            switch (stage)
            {
                case PursuitStage.SeekVehicle:
                    DecideMode(now);
                    break;
                case PursuitStage.WaitForRescue:
                    MaintainRescue(now);
                    break;
                case PursuitStage.EnterVehicle:
                    EnterStolenVehicle(now);
                    break;
                case PursuitStage.DriveToEscape:
                    SpawnAndFacilitateVehicle(now);
                    break;
                case PursuitStage.Finished:
                    Finish();
                    break;
            }

            // The overall timeout is checked after the stage work. The IsDone guard stops a second
            // flee when a stage already finished this tick, and a Duration of zero or less
            // disables the limit.
            if (!IsDone && Duration > 0 && now - StartTime > Duration)
            {
                FailAndFlee(StringTable.amB());
                Finish();
            }
        }

        public override void OnExit()
        {
            ClearTasks();
            if (vehicle != null && vehicle.Exists())
            {
                vehicle.MarkAsNoLongerNeeded();
            }
            if (rescueDriver != null && rescueDriver.Exists())
            {
                rescueDriver.MarkAsNoLongerNeeded();
            }
        }

        /// <summary>
        /// Runs on a single tick, because every branch either changes the stage or finishes. With
        /// the default weights 40 and 60, random.Next(100) &lt; 40 tries a nearby vehicle first 40%
        /// of the time. A weight sum of zero or less always tries nearby first. If the preferred
        /// option fails, the other is tried, then nearby once more, before giving up.
        /// </summary>
        private void DecideMode(int now)
        {
            int nearbyWeight = config != null ? config.ArrestExtractionNearbyVehicleWeight : 40;
            int factionWeight = config != null ? config.ArrestExtractionFactionRescueWeight : 60;
            bool chooseNearby = nearbyWeight + factionWeight <= 0 || random.Next(Math.Max(1, nearbyWeight + factionWeight)) < nearbyWeight;
            if (chooseNearby && StartNearbyVehicleCheck(now))
            {
                return;
            }

            if (StartFactionRescue(now))
            {
                return;
            }

            if (StartNearbyVehicleCheck(now))
            {
                return;
            }

            FailAndFlee(StringTable.CHp());
            Finish();
        }

        /// <summary>
        /// Adopting a different vehicle releases the one held before, such as a rescue vehicle that
        /// was lost.
        /// </summary>
        private bool StartNearbyVehicleCheck(int now)
        {
            Vehicle found = GetNearbyUsableVehicle();
            if (found == null) return false;
            if (vehicle != null && vehicle.Exists() && vehicle.Handle != found.Handle)
            {
                vehicle.MarkAsNoLongerNeeded();
            }
            vehicle = found;
            stage = PursuitStage.EnterVehicle;
            stageStartTime = now;
            nextTaskTime = 0;
            Status = StringTable.CHQ();
            DebugUtils.Log(config, string.Format(StringTable.CHq(), vehicle.Handle));
            return true;
        }

        /// <summary>
        /// Spawns a random gang vehicle 90 units from the suspect on the side away from the player,
        /// then creates a gang driver inside it. Each model request waits up to 800 ms, and a model
        /// that is not loaded or is of the wrong kind aborts the rescue.
        /// </summary>
        private bool StartFactionRescue(int now)
        {
            if (gangProfile == null || gangProfile.Vehicles == null || gangProfile.Vehicles.Count == 0) return false;
            string modelName = gangProfile.Vehicles[random.Next(gangProfile.Vehicles.Count)];
            Vector3 spawn = GetRescueVehicleSpawnPosition();
            Model vehModel = new Model(Function.Call<int>(Hash.GET_HASH_KEY, modelName));
            vehModel.Request(800);
            if (!vehModel.IsLoaded || !vehModel.IsVehicle)
            {
                return false;
            }

            vehicle = World.CreateVehicle(vehModel, spawn, 0f);
            if (vehicle == null || !vehicle.Exists()) return false;
            vehicle.PlaceOnGround();
            vehicle.IsPersistent = true;

            List<int> hashes = PedUtils.GetModelHashesForGang(config, gangId);
            // Any return false from here on leaves the spawned persistent vehicle assigned to the
            // field; OnExit, or a later nearby vehicle check, releases it.
            if (hashes == null || hashes.Count == 0) return false;
            Model modelPed = new Model(hashes[random.Next(hashes.Count)]);
            modelPed.Request(800);
            if (!modelPed.IsLoaded || !modelPed.IsPed) return false;
            // Seat -1 is the driver seat for this native.
            int rescuedPedHandle = Function.Call<int>(Hash.CREATE_PED_INSIDE_VEHICLE, vehicle.Handle, 4, modelPed.Hash, -1, false, false);
            rescueDriver = rescuedPedHandle != 0 ? Entity.FromHandle(rescuedPedHandle) as Ped : null;
            if (rescueDriver == null || !rescueDriver.Exists()) return false;
            PedUtils.ApplyLoadout(rescueDriver, gangProfile, false, null);
            rescueDriver.BlockPermanentEvents = true;
            // Events are blocked on the driver both through the property and through the native,
            // so the drive task is not replaced by reactions to the surroundings.
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, rescueDriver.Handle, true);
            FollowRescueVehicle();
            stage = PursuitStage.WaitForRescue;
            stageStartTime = now;
            // FollowRescueVehicle was just issued, so the first refresh waits a full 2500 ms.
            nextTaskTime = now + 2500;
            Status = StringTable.CHR();
            DebugUtils.Log(config, string.Format(StringTable.CHr(), vehicle.Handle, rescueDriver.Handle));
            return true;
        }

        /// <summary>
        /// Keeps the rescue vehicle heading for the suspect. If the vehicle or its driver is lost,
        /// it falls back to stealing a nearby vehicle, or fails if none is found.
        /// </summary>
        private void MaintainRescue(int now)
        {
            if (!IsUsableVehicle(vehicle) || rescueDriver == null || !rescueDriver.Exists() || rescueDriver.IsDead)
            {
                if (!StartNearbyVehicleCheck(now))
                {
                    FailAndFlee(StringTable.CHS());
                    Finish();
                }

                return;
            }

            // The drive target is the suspect's position at the moment of the call, so it is
            // reissued every 2500 ms to follow a moving suspect.
            if (now >= nextTaskTime)
            {
                nextTaskTime = now + 2500;
                FollowRescueVehicle();
            }

            float arrivalDistance = config != null ? config.ArrestExtractionRescueArrivalDistance : 9f;
            // Boarding starts once the vehicle is within the arrival distance (default 9) or after
            // 18000 ms, wherever the vehicle is.
            if (vehicle.Position.DistanceTo(Ped.Position) <= arrivalDistance || now - stageStartTime > 18000)
            {
                stage = PursuitStage.EnterVehicle;
                stageStartTime = now;
                nextTaskTime = 0;
                Status = StringTable.CHs();
            }
        }

        private void EnterStolenVehicle(int now)
        {
            if (!IsUsableVehicle(vehicle))
            {
                FailAndFlee(StringTable.CHT());
                Finish();
                return;
            }

            // Once seated, each tick is handed to MaintainVehicleExtraction, which skips the 16000
            // ms boarding limit below.
            if (Ped.IsInVehicle(vehicle))
            {
                MaintainVehicleExtraction(now);
                return;
            }

            if (now >= nextTaskTime)
            {
                nextTaskTime = now + 2500;
                // Seats are tried driver first, then front passenger, then the rear seats.
                VehicleSeat seat = GetAvailableNativeSeat(vehicle);
                if (seat == VehicleSeat.None)
                {
                    FailAndFlee(StringTable.CHt());
                    Finish();
                    return;
                }

                vehicle.LockStatus = VehicleLockStatus.Unlocked;
                // The enter task gets a 12000 ms limit and is reissued every 2500 ms until the
                // suspect is inside.
                Function.Call(Hash.TASK_ENTER_VEHICLE, Ped.Handle, vehicle.Handle, 12000, (int)seat, 2.0f, 1, 0);
            }

            if (now - stageStartTime > 16000)
            {
                FailAndFlee(StringTable.CHU());
                Finish();
            }
        }

        /// <summary>
        /// Only keeps the current driver heading for the escape point at speed 80. The state ends
        /// once the vehicle is more than 120 units from the player or 5000 ms have passed. Finish
        /// does not clear the driver's task, so the drive continues after the state ends.
        /// </summary>
        private void SpawnAndFacilitateVehicle(int now)
        {
            if (!IsUsableVehicle(vehicle))
            {
                FailAndFlee(StringTable.CHu());
                Finish();
                return;
            }

            Ped driver = vehicle.Driver;
            if (driver != null && driver.Exists() && now >= nextTaskTime)
            {
                nextTaskTime = now + 2500;
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, driver.Handle, vehicle.Handle, escapeTarget.X, escapeTarget.Y, escapeTarget.Z, 80f, 0, vehicle.Model.Hash, 786468, 10f, false);
            }

            if (vehicle.Position.DistanceTo(Game.Player.Character.Position) > 120f || now - stageStartTime > 5000)
            {
                Finish();
            }
        }

        /// <summary>
        /// Runs while the suspect is inside the vehicle. With no live driver and an empty driver
        /// seat, the suspect is told every 2500 ms to shuffle seats, for up to 6000 ms. Once the
        /// suspect reaches the driver seat, vehicle.Driver is the suspect, and the stage moves on
        /// with the suspect driving.
        /// </summary>
        private void MaintainVehicleExtraction(int now)
        {
            Ped driver = vehicle.Driver;
            if (driver == null || !driver.Exists() || driver.IsDead)
            {
                if (vehicle.IsSeatFree(VehicleSeat.Driver))
                {
                    if (driverWaitStart == 0)
                    {
                        driverWaitStart = now;
                    }

                    if (now >= nextTaskTime)
                    {
                        nextTaskTime = now + 2500;
                        Function.Call(Hash.TASK_SHUFFLE_TO_NEXT_VEHICLE_SEAT, Ped.Handle, vehicle.Handle);
                        DebugUtils.Log(config, string.Format(StringTable.CHV(), vehicle.Handle));
                    }

                    if (now - driverWaitStart < 6000)
                    {
                        Status = StringTable.CEP();
                        return;
                    }

                    FailAndFlee(StringTable.CHv());
                    Finish();
                    return;
                }

            }

            // Reached when there is no driver, but the driver seat is not reported free.
            if (driver == null || !driver.Exists())
            {
                FailAndFlee(StringTable.CHW());
                Finish();
                return;
            }

            stage = PursuitStage.DriveToEscape;
            stageStartTime = now;
            nextTaskTime = 0;
            Status = StringTable.CHw();
            DebugUtils.Log(config, string.Format(StringTable.CHX(), vehicle.Handle, driver.Handle));
        }

        /// <summary>
        /// The flee point lies 5 units behind the suspect. Finish is not called here; every caller
        /// calls it right after.
        /// </summary>
        private void FailAndFlee(string reason)
        {
            ClearTasks();
            Ped.Task.ClearAll();
            Ped.Task.FleeFrom(Ped.Position - Ped.ForwardVector * 5f, -1);
            DebugUtils.Log(config, StringTable.CHx() + reason);
        }

        /// <summary>
        /// IsPursuit is set on the interaction on every end, failed or not.
        /// </summary>
        private void Finish()
        {
            if (interaction != null)
            {
                interaction.IsPursuit = true;
            }
            RequestEnd = true;
            IsDone = true;
            stage = PursuitStage.Finished;
            Status = StringTable.CHY();
        }

        private void ClearTasks()
        {
            // Guarded because OnExit can run after the suspect has been deleted.
            if (Ped == null || !Ped.Exists()) return;
            Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, StringTable.CHy(), StringTable.aLe(), -4f);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, Ped.Handle, 17, false);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, Ped.Handle, 184, false);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, Ped.Handle, 429, false);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, false);
            Ped.BlockPermanentEvents = false;
        }

        /// <summary>
        /// Returns the closest vehicle within the radius (default 45) that passes IsUsableVehicle,
        /// has a free front seat and is not the interaction's transport vehicle. Vehicles with only
        /// rear seats free are skipped, although boarding later accepts rear seats.
        /// </summary>
        private Vehicle GetNearbyUsableVehicle()
        {
            float radius = config != null ? config.ArrestExtractionNearbyVehicleRadius : 45f;
            return World.GetNearbyVehicles(Ped.Position, radius)
                .Where(IsUsableVehicle)
                .Where(v => v.IsSeatFree(VehicleSeat.Driver) || v.IsSeatFree(VehicleSeat.Passenger))
                .Where(IsNotCurrentArrestVehicle)
                .OrderBy(DistanceToSuspect)
                .FirstOrDefault();
        }

        private static bool IsUsableVehicle(Vehicle v)
        {
            // Requires a live, driveable vehicle that is not a cycle, boat, train, plane or
            // helicopter.
            return v != null && v.Exists() && !v.IsDead && v.IsDriveable &&
                   v.ClassType != VehicleClass.Cycles &&
                   v.ClassType != VehicleClass.Boats &&
                   v.ClassType != VehicleClass.Trains &&
                   v.ClassType != VehicleClass.Planes &&
                   v.ClassType != VehicleClass.Helicopters;
        }

        private static VehicleSeat GetAvailableNativeSeat(Vehicle v)
        {
            if (v == null || !v.Exists()) return VehicleSeat.None;
            if (v.IsSeatFree(VehicleSeat.Driver)) return VehicleSeat.Driver;
            if (v.IsSeatFree(VehicleSeat.Passenger)) return VehicleSeat.Passenger;
            if (v.IsSeatFree(VehicleSeat.LeftRear)) return VehicleSeat.LeftRear;
            if (v.IsSeatFree(VehicleSeat.RightRear)) return VehicleSeat.RightRear;
            return VehicleSeat.None;
        }

        private void FollowRescueVehicle()
        {
            if (rescueDriver == null || !rescueDriver.Exists() || !IsUsableVehicle(vehicle)) return;
            // Drives the rescue vehicle at speed 35 toward the suspect's current position, using
            // the same arrival distance as its stop range that MaintainRescue checks.
            Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, rescueDriver.Handle, vehicle.Handle, Ped.Position.X, Ped.Position.Y, Ped.Position.Z, 35f, 0, vehicle.Model.Hash, 786468, config != null ? config.ArrestExtractionRescueArrivalDistance : 9f, false);
        }

        /// <summary>
        /// Example: suspect at (0,0) and player at (0,-10) give direction (0,1) and a rough spawn
        /// at (0,90), which is then snapped to a road node if one is found.
        /// </summary>
        private Vector3 GetRescueVehicleSpawnPosition()
        {
            Vector3 awayFromPlayer = Ped.Position - Game.Player.Character.Position;
            awayFromPlayer.Z = 0f;
            awayFromPlayer = awayFromPlayer.Length() > 0.1f ? awayFromPlayer.Normalized : Vector3.RandomXY();
            Vector3 roughSpawn = Ped.Position + awayFromPlayer * 90f;
            Vector3 navSpawn;
            return TryGetNavigablePosition(roughSpawn, out navSpawn) ? navSpawn : roughSpawn;
        }

        /// <summary>
        /// On failure the input is returned unchanged with false, so callers can use the out value
        /// either way.
        /// </summary>
        private static bool TryGetNavigablePosition(Vector3 roughPosition, out Vector3 navigablePosition)
        {
            OutputArgument roadPosition = new OutputArgument();
            if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE, roughPosition.X, roughPosition.Y, roughPosition.Z, roadPosition, 1, 3.0f, 0))
            {
                navigablePosition = roadPosition.GetResult<Vector3>();
                return true;
            }

            navigablePosition = roughPosition;
            return false;
        }

        private bool IsNotCurrentArrestVehicle(Vehicle vehicle)
        {
            // With no transport vehicle the comparison is against handle 0, so every real vehicle
            // passes.
            return vehicle.Handle != (interaction?.TransportVehicle?.Handle ?? 0);
        }

        private float DistanceToSuspect(Vehicle vehicle)
        {
            return vehicle.Position.DistanceTo(Ped.Position);
        }

        /// <summary>
        /// Stages normally run SeekVehicle, then WaitForRescue (rescue path only), then
        /// EnterVehicle, then DriveToEscape, then Finished.
        /// </summary>
        private enum PursuitStage
        {
            SeekVehicle,
            WaitForRescue,
            EnterVehicle,
            DriveToEscape,
            Finished,
        }
    }
}
