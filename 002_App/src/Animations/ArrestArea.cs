/*
 * Takes temporary control of nearby ambient traffic around an arrest scene and thins traffic while
 * the area is active. StartArrestArea and StopArrestArea keep a reference count, so nested callers
 * share one area whose center and radius come from the first start. UpdateArrestArea has to run
 * every frame. It applies the density multipliers on every frame, and every 500 ms it revisits
 * tracked vehicles and scans for newly approaching drivers. A driver it takes over is either sent
 * to a staging point or held with a calmer driving style, and ReleaseVehicle hands the driver back
 * to wandering AI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using Support;

namespace Animations
{
    internal static class ArrestArea
    {
        /// <summary>
        /// Number of StartArrestArea calls not yet matched by StopArrestArea. The area is live
        /// while this is above zero.
        /// </summary>
        private static int activeCount;
        private static Vector3 center;
        private static float radius;
        /// <summary>
        /// Traffic reduction as a percentage, clamped to 0..100. Later starts can only raise it.
        /// </summary>
        private static float densityReduction;
        private const int UpdateIntervalMs = 500;
        private static int nextUpdateTime;
        /// <summary>
        /// Maps each controlled vehicle handle to true once the vehicle has reached the protected
        /// inner zone, or false while it is still being sent to staging.
        /// </summary>
        private static readonly Dictionary<int, bool> trackedVehicles = new Dictionary<int, bool>();
        /// <summary>
        /// Keeps each tracked vehicle's driver, so the driver can still be marked as no longer
        /// needed after the vehicle is gone.
        /// </summary>
        private static readonly Dictionary<int, Ped> trackedDrivers = new Dictionary<int, Ped>();
        private static readonly AreaSettings settings = new AreaSettings();
        /// <summary>
        /// Vehicles are taken within OuterRadius but only released beyond it plus this margin. With
        /// the minimum outer radius of 70, release happens past 85.
        /// </summary>
        private const float ReleaseMargin = 15f;
        private const float MinOuterRadius = 70f;
        private const float MinSpeed = 1f;
        private const float MaxLateralOffset = 30f;
        private const float MaxArrivalSeconds = 8f;
        private const float StagingSpeed = 15f;
        private const int WanderDrivingStyle = 786603;
        private const int StagingDriveMode = 60;
        private const int ProtectedDrivingStyle = 262275;
        private const float WanderSpeed = 15f;
        private const float StagingDistance = 80f;
        private const int ControlConfigFlag = 229;
        private const float MinAreaRadius = 6f;
        private const float RoadMargin = 14f;
        private const float OffRoadMargin = 6f;

        /// <summary>
        /// Returns 1 when no area is active. Otherwise it is one minus the reduction fraction, so a
        /// 65 percent reduction gives 0.35.
        /// </summary>
        internal static float MovementMultiplier
        {
            get
            {
                if (activeCount <= 0) return 1f;
                return 1f - densityReduction / 100f;
            }
        }

        /// <summary>
        /// The scan radius for new vehicles never drops below 70. A radius of 20 still scans 70.
        /// </summary>
        private static float OuterRadius
        {
            get { return radius > MinOuterRadius ? radius : MinOuterRadius; }
        }

        /// <summary>
        /// For a radius of 20 the protected zone reaches 32, which is smaller than the outer scan
        /// radius of 70.
        /// </summary>
        private static float InnerRadius
        {
            get { return radius + 12f; }
        }

        private static string GetStateKey(int handle)
        {
            return "ARREST_BLOCK:" + handle;
        }

        private static void ForgetVehicleState(int handle)
        {
            DebugUtils.ForgetState(GetStateKey(handle));
            trackedDrivers.Remove(handle);
        }

        /// <summary>
        /// The center is the middle of the points' X/Y bounding box, with Z taken as the mean. The
        /// radius is half the box diagonal plus 14 if any point lies on a road (6 otherwise), and
        /// never less than 6. For example, points (0,0) and (6,8) give a half diagonal of 5, so the
        /// radius is 19 on road or 11 off road. Null or empty input returns false with zeroed
        /// outputs.
        /// </summary>
        internal static bool TryGetAreaBounds(IEnumerable<Vector3> points, out Vector3 areaCenter, out float areaRadius, out bool onRoad)
        {
            areaCenter = Vector3.Zero;
            areaRadius = 0;
            onRoad = false;
            if (points == null) return false;
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            float sumZ = 0;
            int count = 0;
            foreach (Vector3 point in points)
            {
                if (point.X < minX) minX = point.X;
                if (point.X > maxX) maxX = point.X;
                if (point.Y < minY) minY = point.Y;
                if (point.Y > maxY) maxY = point.Y;
                sumZ += point.Z;
                count++;
                if (!onRoad && Function.Call<bool>(Hash.IS_POINT_ON_ROAD, point.X, point.Y, point.Z, 0)) onRoad = true;
            }
            if (count == 0) return false;
            float width = maxX - minX;
            float depth = maxY - minY;
            float halfDiagonal = (float)Math.Sqrt(width * width + depth * depth) * 0.5f;
            areaCenter = new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, sumZ / count);
            areaRadius = Math.Max(MinAreaRadius, halfDiagonal + (onRoad ? RoadMargin : OffRoadMargin));
            return true;
        }

        /// <summary>
        /// Only the first active caller sets center and radius. A later caller counts only through
        /// its reduction, and only if that reduction is higher. With no reduction given,
        /// settings.BaseRadius (65) is used as the percentage. Each call that passes the config
        /// check must be matched by a StopArrestArea call.
        /// </summary>
        internal static void StartArrestArea(Vector3 position, float areaRadius, Config config, string tag = "ARREST_BLOCK", float? reduction = null)
        {
            if (config == null || !config.ArrestAreaBlock) return;
            float minReduction = 0f;
            float maxReduction = 100f;
            float clamped = Math.Max(minReduction, Math.Min(maxReduction, reduction ?? settings.BaseRadius));
            if (activeCount == 0)
            {
                center = position;
                radius = areaRadius;
                densityReduction = clamped;
                nextUpdateTime = 0;
                DebugUtils.Log(config, tag + ": blocking Enemy_Driving revert within " + OuterRadius.ToString("F1") + " at " + position + " radius=" + areaRadius.ToString("F1") + " reduction=" + densityReduction.ToString("F0"));
            }
            else if (clamped > densityReduction)
            {
                densityReduction = clamped;
            }

            activeCount++;
        }

        /// <summary>
        /// Density and debug drawing run every frame. The vehicle pass below runs at most once
        /// every 500 ms.
        /// </summary>
        internal static void UpdateArrestArea(Config config)
        {
            if (activeCount <= 0 || config == null || !config.ArrestAreaBlock) return;
            ApplyDensityMultipliers();
            DrawDebug();
            if (Game.GameTime < nextUpdateTime) return;
            nextUpdateTime = Game.GameTime + UpdateIntervalMs;
            // Keys are copied with ToList because entries are removed inside the loop. A vehicle
            // that has lost its driver is dropped without ReleaseVehicle; only the recorded driver
            // is marked as no longer needed.
            foreach (int handle in trackedVehicles.Keys.ToList())
            {
                Vehicle tracked = Entity.FromHandle(handle) as Vehicle;
                if (tracked == null || !tracked.Exists() || tracked.Driver == null || !tracked.Driver.Exists() || tracked.Driver.IsDead)
                {
                    Ped lostDriver;
                    if (trackedDrivers.TryGetValue(handle, out lostDriver) && lostDriver != null && lostDriver.Exists()) lostDriver.MarkAsNoLongerNeeded();
                    trackedVehicles.Remove(handle);
                    ForgetVehicleState(handle);
                    continue;
                }
                float trackedDistance = tracked.Position.DistanceTo(center);
                if (trackedDistance > OuterRadius + ReleaseMargin)
                {
                    ReleaseVehicle(tracked);
                    trackedVehicles.Remove(handle);
                    ForgetVehicleState(handle);
                }
                else if (tracked.Speed <= MinSpeed && !IsPointedAtCenter(tracked))
                {
                    ReleaseVehicle(tracked);
                    trackedVehicles.Remove(handle);
                    ForgetVehicleState(handle);
                    DebugUtils.LogState(config, GetStateKey(handle), "Enemy_Driving " + handle + " at " + trackedDistance.ToString("F1") + " settled nearby: revert AI");
                }
                else if (trackedVehicles[handle] || trackedDistance <= InnerRadius)
                {
                    bool wasProtected = trackedVehicles[handle];
                    HoldInProtection(tracked);
                    trackedVehicles[handle] = true;
                    if (!wasProtected) DebugUtils.LogState(config, GetStateKey(handle), "Enemy_Driving " + handle + " entered protected zone: keep controlled");
                }
            }

            // Inside InnerRadius, a vehicle that is merely facing the center is enough to take
            // control. Farther out, the vehicle's velocity has to show a real approach.
            foreach (Vehicle candidate in PedQuery.GetNearbyVehicles(center, OuterRadius))
            {
                if (candidate == null || !candidate.Exists() || trackedVehicles.ContainsKey(candidate.Handle) || !IsControllableVehicle(candidate)) continue;
                float distance = candidate.Position.DistanceTo(center);
                if (distance <= InnerRadius)
                {
                    if (IsApproaching(candidate, out _) || IsFacingCenter(candidate))
                    {
                        TakeControl(candidate, config);
                        continue;
                    }

                    LogSkip(candidate, distance, "very close but not approaching", config);
                    continue;
                }

                if (!IsApproaching(candidate, out _))
                {
                    LogSkip(candidate, distance, "slow/unclear approach", config);
                    continue;
                }

                TakeControl(candidate, config);
            }
        }

        /// <summary>
        /// These density multipliers last only one frame, which is why this runs outside the 500 ms
        /// throttle.
        /// </summary>
        private static void ApplyDensityMultipliers()
        {
            float multiplier = MovementMultiplier;
            Function.Call(Hash.SET_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, multiplier);
            Function.Call(Hash.SET_RANDOM_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, multiplier);
            Function.Call(Hash.SET_PARKED_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, multiplier);
        }

        /// <summary>
        /// The key combines the reason with the distance in 10-unit buckets (34.7 gives 3), so a
        /// new key appears only when the reason or bucket changes.
        /// </summary>
        private static void LogSkip(Vehicle vehicle, float distance, string reason, Config config)
        {
            DebugUtils.LogState(config, "arrest-driving:skip:" + reason + ":" + ((int)(distance / 10f)).ToString(), "Enemy_Driving skip: " + reason + " distance=" + distance.ToString("F1") + " speed=" + vehicle.Speed.ToString("F1"));
        }

        private static bool IsFacingCenter(Vehicle vehicle)
        {
            Vector3 toCenter = center - vehicle.Position;
            toCenter.Z = 0;
            if (toCenter.LengthSquared() < 0.01f) return true;
            float headingRad = vehicle.Heading * (float)Math.PI / 180.0f;
            // Heading is converted to a forward vector (-sin, cos); a dot above 0.2 means roughly
            // within 78 degrees of the center direction.
            return Vector3.Dot(new Vector3(-(float)Math.Sin(headingRad), (float)Math.Cos(headingRad), 0f), Vector3.Normalize(toCenter)) > 0.2f;
        }

        /// <summary>
        /// Draws the inner zone in orange and the outer scan zone in faint blue, and labels each
        /// tracked driver as protected or staging. Exceptions are caught and ignored.
        /// </summary>
        private static void DrawDebug()
        {
            if (DebugUtils.Level == DebugLevel.Off) return;
            try
            {
                float innerSize = InnerRadius * 2f;
                World.DrawMarker(MarkerType.VerticalCylinder, center, Vector3.Zero, Vector3.Zero, new Vector3(innerSize, innerSize, 0.6f), Color.FromArgb(45, 255, 165, 0));
                float outerSize = OuterRadius * 2f;
                World.DrawMarker(MarkerType.VerticalCylinder, center, Vector3.Zero, Vector3.Zero, new Vector3(outerSize, outerSize, 0.3f), Color.FromArgb(20, 0, 150, 255));
                foreach (KeyValuePair<int, bool> entry in trackedVehicles)
                {
                    Vehicle vehicle = Entity.FromHandle(entry.Key) as Vehicle;
                    if (vehicle == null || !vehicle.Exists()) continue;
                    Ped driver = vehicle.Driver;
                    if (driver == null || !driver.Exists()) continue;
                    bool isProtected = entry.Value;
                    DebugUtils.DrawDebugText(driver, isProtected ? "arrest-block" : "staging", isProtected ? Color.Orange : Color.Yellow, 0.3f);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses horizontal velocity as the travel direction. Below 1 unit per second the vehicle
        /// does not count as approaching.
        /// </summary>
        private static bool IsApproaching(Vehicle vehicle, out Vector3 direction)
        {
            direction = vehicle.Velocity;
            direction.Z = 0;
            float speed = direction.Length();
            if (speed < MinSpeed) return false;
            direction.Normalize();
            return IsHeadingTowardCenter(vehicle.Position, direction, speed);
        }

        /// <summary>
        /// Returns true immediately if the position is within the raw radius. Otherwise the center
        /// must lie ahead, within 30 units of the travel line, and be reached within 8 seconds. For
        /// example, a center 50 away with 40 of that along the path leaves a lateral offset of 30,
        /// which passes, and at speed 10 the arrival takes 4 seconds. A speed under 1 skips the
        /// time check.
        /// </summary>
        private static bool IsHeadingTowardCenter(Vector3 position, Vector3 direction, float speed)
        {
            Vector3 toCenter = center - position;
            toCenter.Z = 0;
            float distance = toCenter.Length();
            if (distance <= radius) return true;
            float along = Vector3.Dot(toCenter, direction);
            if (along <= 0) return false;
            float lateralSquared = distance * distance - along * along;
            if ((float)Math.Sqrt(Math.Max(0, lateralSquared)) > MaxLateralOffset) return false;
            return speed < 1f || along / speed <= MaxArrivalSeconds;
        }

        /// <summary>
        /// This is the velocity test applied to the body's forward vector instead. Passing speed 0
        /// drops the arrival-time limit.
        /// </summary>
        private static bool IsPointedAtCenter(Vehicle vehicle)
        {
            Vector3 forward = vehicle.ForwardVector;
            forward.Z = 0;
            if (forward.Length() < 0.0001f) return false;
            return IsHeadingTowardCenter(vehicle.Position, Vector3.Normalize(forward), 0f);
        }

        /// <summary>
        /// Accepts only moving ambient traffic: a living non-player driver that is not excluded by
        /// ped type, is not persistent and has no PedStateRegistry state, in a vehicle that is not
        /// emergency or military and has no player aboard. Drivers already made persistent by
        /// TakeControl fail this check.
        /// </summary>
        private static bool IsControllableVehicle(Vehicle vehicle)
        {
            Ped driver = vehicle.Driver;
            if (driver == null || !driver.Exists() || driver.IsDead || driver.IsPlayer) return false;
            if (vehicle.Speed < MinSpeed) return false;
            if (vehicle.ClassType == VehicleClass.Emergency || vehicle.ClassType == VehicleClass.Military) return false;
            int pedType = Function.Call<int>(Hash.GET_PED_TYPE, driver.Handle);
            if (pedType == 6 || pedType == 27 || pedType == 29) return false;
            if (driver.IsPersistent) return false;
            string stateName;
            if (PedStateRegistry.TryGetStateName(driver, out stateName, null)) return false;
            foreach (Ped occupant in vehicle.Occupants)
            {
                if (occupant != null && occupant.Exists() && occupant.IsPlayer) return false;
            }

            return true;
        }

        /// <summary>
        /// Relies on IsControllableVehicle having checked that a driver exists. The driver is
        /// calmed, shielded from events and made persistent, and ReleaseVehicle reverses each of
        /// these settings.
        /// </summary>
        private static void TakeControl(Vehicle vehicle, Config config)
        {
            Ped driver = vehicle.Driver;
            Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, driver.Handle, 0f);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, driver.Handle, ControlConfigFlag, true);
            driver.BlockPermanentEvents = true;
            Function.Call((Hash)0x9F8AA94D6D97DBF4, driver.Handle, true);
            driver.IsPersistent = true;
            bool inside = vehicle.Position.DistanceTo(center) <= InnerRadius;
            trackedVehicles[vehicle.Handle] = inside;
            trackedDrivers[vehicle.Handle] = driver;
            if (inside) HoldInProtection(vehicle);
            else SendToStaging(vehicle);
            DebugUtils.LogState(config, GetStateKey(vehicle.Handle), "Enemy_Driving " + vehicle.Handle + " controlled at " + vehicle.Position.DistanceTo(center).ToString("F1") + (inside ? " inside protection" : " approaching staging"));
        }

        /// <summary>
        /// Sends the vehicle 80 units against its horizontal velocity at speed 15, stopping within
        /// 5 of the target. Below 1 unit per second the direction comes from the heading instead.
        /// </summary>
        private static void SendToStaging(Vehicle vehicle)
        {
            Ped driver = vehicle.Driver;
            if (driver == null || !driver.Exists() || driver.IsDead) return;
            Vector3 velocity = vehicle.Velocity;
            velocity.Z = 0;
            Vector3 away;
            if (velocity.Length() >= 1f)
            {
                velocity.Normalize();
                away = -velocity;
            }
            else
            {
                float headingRad = vehicle.Heading * (float)Math.PI / 180.0f;
                away = new Vector3(-(float)Math.Sin(headingRad), -(float)Math.Cos(headingRad), 0f);
            }

            Vector3 target = vehicle.Position + away * StagingDistance;
            Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, driver.Handle, vehicle.Handle, target.X, target.Y, target.Z, StagingSpeed, StagingDriveMode, 5f);
        }

        /// <summary>
        /// Assigns no new task. It only restyles the current drive task, and each 500 ms pass
        /// reapplies it.
        /// </summary>
        private static void HoldInProtection(Vehicle vehicle)
        {
            Ped driver = vehicle.Driver;
            if (driver == null || !driver.Exists() || driver.IsDead) return;
            Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, driver.Handle, 0f);
            Function.Call(Hash.SET_DRIVE_TASK_DRIVING_STYLE, driver.Handle, ProtectedDrivingStyle);
        }

        /// <summary>
        /// Clears tasks, undoes TakeControl's settings, starts a wander task and drops persistence.
        /// It does nothing if the driver is missing or dead.
        /// </summary>
        private static void ReleaseVehicle(Vehicle vehicle)
        {
            Ped driver = vehicle.Driver;
            if (driver == null || !driver.Exists() || driver.IsDead) return;
            driver.Task.ClearAll();
            Function.Call(Hash.SET_PED_CONFIG_FLAG, driver.Handle, ControlConfigFlag, false);
            driver.BlockPermanentEvents = false;
            Function.Call((Hash)0x9F8AA94D6D97DBF4, driver.Handle, false);
            Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, driver.Handle, vehicle.Handle, WanderSpeed, WanderDrivingStyle);
            driver.MarkAsNoLongerNeeded();
        }

        /// <summary>
        /// Only the call that brings the count to zero releases the tracked vehicles and resets
        /// center, radius and reduction. Handles whose vehicle is gone are forgotten without being
        /// counted as released.
        /// </summary>
        internal static void StopArrestArea(Config config, string tag = "ARREST_BLOCK")
        {
            if (activeCount <= 0) return;
            activeCount--;
            if (activeCount > 0) return;
            int released = 0;
            foreach (int handle in trackedVehicles.Keys.ToList())
            {
                Vehicle vehicle = Entity.FromHandle(handle) as Vehicle;
                if (vehicle != null && vehicle.Exists())
                {
                    ReleaseVehicle(vehicle);
                    released++;
                }

                ForgetVehicleState(handle);
            }

            trackedVehicles.Clear();
            DebugUtils.Log(config, tag + ": released " + released + " forced enemy driver controls");
            center = Vector3.Zero;
            radius = 0;
            densityReduction = 0;
        }

        /// <summary>
        /// Restores road and ped path nodes within 600 units along each axis of the position. The
        /// config is used only for logging.
        /// </summary>
        internal static void ClearAreaEntities(Vector3 position, Config config)
        {
            Function.Call(Hash.SET_ROADS_BACK_TO_ORIGINAL, position.X - 600f, position.Y - 600f, position.Z - 600f, position.X + 600f, position.Y + 600f, position.Z + 600f);
            Function.Call(Hash.SET_PED_PATHS_BACK_TO_ORIGINAL, position.X - 600f, position.Y - 600f, position.Z - 600f, position.X + 600f, position.Y + 600f, position.Z + 600f);
            DebugUtils.Log(config, "ArrestArea: cleared vehicles+peds in " + 600f + " AABB around " + position + ", next spawn pass pending");
        }

        /// <summary>
        /// Setting the count to one makes the following stop end the area however many starts are
        /// outstanding.
        /// </summary>
        internal static void ForceStopArrestArea(Config config, string tag = "ARREST_BLOCK")
        {
            if (activeCount <= 0) return;
            activeCount = 1;
            StopArrestArea(config, tag);
        }

        /// <summary>
        /// BaseRadius is the default reduction percentage used by StartArrestArea.
        /// </summary>
        private sealed class AreaSettings
        {
            public float BaseRadius = 65;
        }
    }
}
