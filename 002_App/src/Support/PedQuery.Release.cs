using System;
using System.Collections.Generic;
using System.Linq;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;

namespace Support
{
    /// <summary>
    /// Handing peds back to the game: dropping the script's holds, the last task they get and the
    /// deferred getaway while a fight goes on nearby.
    /// </summary>
    public static partial class PedQuery
    {
        /// <summary>A getaway waits while a ped fights within this radius of the released ped.</summary>
        private const float GetawayQuietRadius = 50f;
        private const float ScenarioSearchRadius = 20f;
        private const float ArrivalDistance = 1.5f;
        private const float CruiseSpeed = 20f;
        private const float WanderRadius = 40000f;

        /// <summary>The vehicle and seat a ped should go back to, kept when asked on release.</summary>
        private static readonly Dictionary<int, (Vehicle Vehicle, VehicleSeat Seat)> vehiclePreferences = new Dictionary<int, (Vehicle Vehicle, VehicleSeat Seat)>();

        /// <summary>
        /// Hands the ped back to the game. Its holds, tags, managed mark and seat claims go; a dead
        /// ped is only marked as no longer needed; the player only stops blocking events. Unless
        /// keepTasks, the ped (cuffs off, tasks cleared with clearTasks) gets one last task, in
        /// this order: board the given or remembered vehicle (searched unless
        /// suppressVehicleSearch) or drive on when already driving it; for a getaway, wait at a
        /// scenario (suppressVehicleSearch), go to its faction's spot or wander; resume a scenario
        /// at position; walk to position; wander. A getaway without releaseNow is deferred while
        /// a fight goes on nearby and handed back by ProcessPending once it is quiet.
        /// </summary>
        public static void ReleasePed(Ped ped, Vector3 position, bool resumeScenario, bool keepTasks, Config config,
            Vehicle vehicle, VehicleSeat seat, bool clearTasks, bool rememberVehiclePreference, bool suppressVehicleSearch,
            bool getaway, bool releaseNow, bool walkToPosition, Action<Ped> onReleased, bool wander)
        {
            if (!IsValid(ped))
            {
                return;
            }

            config = config ?? ActiveConfig;
            if (ped.IsPlayer)
            {
                ped.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);
                onReleased?.Invoke(ped);
                return;
            }

            if (!ped.IsDead && getaway && !releaseNow && IsCombatNear(ped.Position, GetawayQuietRadius))
            {
                PedTracker.TrackPed(ped, vehicle, seat);
                return;
            }

            int handle = ped.Handle;
            Vehicle target = IsValid(vehicle) && !vehicle.IsDead ? vehicle : null;
            VehicleSeat targetSeat = seat;
            if (target == null && !suppressVehicleSearch && vehiclePreferences.TryGetValue(handle, out var preferred)
                && IsValid(preferred.Vehicle) && !preferred.Vehicle.IsDead)
            {
                target = preferred.Vehicle;
                targetSeat = preferred.Seat;
            }

            if (rememberVehiclePreference && target != null)
            {
                vehiclePreferences[handle] = (target, targetSeat);
            }

            DropHolds(handle);
            UnmarkManaged(ped);
            ReleasePedSeat(ped, null, VehicleSeat.None);
            if (ped.IsDead)
            {
                ped.IsPersistent = false;
                ped.MarkAsNoLongerNeeded();
                onReleased?.Invoke(ped);
                return;
            }

            if (!keepTasks)
            {
                PedRegistry.Release(ped);
            }

            ped.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, handle, false);
            bool tasked = false;
            if (!keepTasks)
            {
                if (clearTasks)
                {
                    ped.Task.ClearAll();
                }

                tasked = GiveReleaseTask(ped, position, config, target, targetSeat, resumeScenario, suppressVehicleSearch, getaway, walkToPosition, wander);
            }

            ped.KeepTaskWhenMarkedAsNoLongerNeeded = keepTasks || tasked;
            ped.IsPersistent = false;
            ped.MarkAsNoLongerNeeded();
            onReleased?.Invoke(ped);
        }

        /// <summary>Same as ReleasePed.</summary>
        public static void RestoreAmbient(Ped ped, Vector3 position, bool resumeScenario, bool keepTasks, Config config,
            Vehicle vehicle, VehicleSeat seat, bool clearTasks, bool rememberVehiclePreference, bool suppressVehicleSearch,
            bool getaway, bool releaseNow, bool walkToPosition, Action<Ped> onReleased, bool wander)
            => ReleasePed(ped, position, resumeScenario, keepTasks, config, vehicle, seat, clearTasks, rememberVehiclePreference, suppressVehicleSearch, getaway, releaseNow, walkToPosition, onReleased, wander);

        /// <summary>Same as ReleasePed.</summary>
        public static void ReleaseToAmbient(Ped ped, Vector3 position, bool resumeScenario, bool keepTasks, Config config,
            Vehicle vehicle, VehicleSeat seat, bool clearTasks, bool rememberVehiclePreference, bool suppressVehicleSearch,
            bool getaway, bool releaseNow, bool walkToPosition, Action<Ped> onReleased, bool wander)
            => ReleasePed(ped, position, resumeScenario, keepTasks, config, vehicle, seat, clearTasks, rememberVehiclePreference, suppressVehicleSearch, getaway, releaseNow, walkToPosition, onReleased, wander);

        /// <summary>
        /// Sends the ped back to where it came from: into the vehicle, to its scenario or walking
        /// to origin, with its tasks cleared first unless keepTasks.
        /// </summary>
        public static void ReturnToOrigin(Ped ped, Vector3 origin, bool wasUsingScenario, bool keepTasks, Config config,
            Vehicle vehicle = null, bool rememberVehiclePreference = false, bool suppressVehicleSearch = false)
        {
            ReleasePed(ped, origin, wasUsingScenario, keepTasks, config, vehicle, VehicleSeat.Any, true, rememberVehiclePreference, suppressVehicleSearch,
                false, true, true, null, false);
        }

        /// <summary>Stops the script driving the ped (holds, tag, tasks) so another owner can take it over.</summary>
        public static void ReleasePedControl(Ped ped, string reason)
        {
            if (!IsValid(ped))
            {
                return;
            }

            DropHolds(ped.Handle);
            ped.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);
            ped.Task.ClearAll();
        }

        /// <summary>Keeps the ped for a mission: persistent, mission entity, deaf to events, keeping its tasks, tagged and managed.</summary>
        public static void HardenForMissionWork(Ped ped, string tag)
        {
            if (!IsValid(ped) || ped.IsPlayer)
            {
                return;
            }

            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, ped.Handle, true, true);
            ped.IsPersistent = true;
            ped.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);
            Function.Call(Hash.SET_PED_KEEP_TASK, ped.Handle, true);
            TagPed(ped, tag);
            MarkManaged(ped);
        }

        /// <summary>Clears the ped's tasks so the next one starts at once.</summary>
        public static void ClearTasks(Ped ped)
        {
            if (IsValid(ped) && !ped.IsDead)
            {
                ped.Task.ClearAll();
            }
        }

        private static bool GiveReleaseTask(Ped ped, Vector3 position, Config config, Vehicle vehicle, VehicleSeat seat,
            bool resumeScenario, bool suppressVehicleSearch, bool getaway, bool walkToPosition, bool wander)
        {
            if (vehicle != null)
            {
                if (!ped.IsInVehicle(vehicle))
                {
                    VehicleSeat wanted = seat == VehicleSeat.None ? VehicleSeat.Any : seat;
                    if (wanted == VehicleSeat.Any || IsSeatFree(vehicle, wanted))
                    {
                        ped.Task.EnterVehicle(vehicle, wanted);
                        return true;
                    }
                }
                else if (vehicle.Driver == ped)
                {
                    ped.Task.CruiseWithVehicle(vehicle, CruiseSpeed, CruiseFlags);
                    return true;
                }
                else
                {
                    return false;
                }
            }

            if ((getaway || wander) && ped.IsInVehicle() && ped.CurrentVehicle.Driver == ped)
            {
                ped.Task.CruiseWithVehicle(ped.CurrentVehicle, CruiseSpeed, CruiseFlags);
                return true;
            }

            if (getaway)
            {
                if (suppressVehicleSearch)
                {
                    Function.Call(Hash.TASK_USE_NEAREST_SCENARIO_TO_COORD, ped.Handle, position.X, position.Y, position.Z, ScenarioSearchRadius, -1);
                    return true;
                }

                GangId gang = GetGangId(config, ped);
                if (gang != GangId.None && gxu != null && gxu(ped, gang))
                {
                    return true;
                }

                ped.Task.Wander(WanderRadius, false);
                return true;
            }

            if (resumeScenario)
            {
                Function.Call(Hash.TASK_USE_NEAREST_SCENARIO_TO_COORD, ped.Handle, position.X, position.Y, position.Z, ScenarioSearchRadius, -1);
                return true;
            }

            if (walkToPosition && ped.Position.DistanceTo(position) > ArrivalDistance)
            {
                Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, ped.Handle, position.X, position.Y, position.Z, 1f, -1, ArrivalDistance, false, 0f);
                return true;
            }

            if (wander)
            {
                ped.Task.Wander(WanderRadius, false);
                return true;
            }

            return false;
        }

        private const VehicleDrivingFlags CruiseFlags = VehicleDrivingFlags.StopForVehicles | VehicleDrivingFlags.StopForPeds | VehicleDrivingFlags.SteerAroundObjects;

        /// <summary>Drops the script's holds on the handle; its gang and remembered vehicle stay.</summary>
        private static void DropHolds(int handle)
        {
            reservations.Remove(handle);
            pedTags.Remove(handle);
            stateTags.Remove(handle);
            assignedPeds.Remove(handle);
            victims.Remove(handle);
        }
    }
}
