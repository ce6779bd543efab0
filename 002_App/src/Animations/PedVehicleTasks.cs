using GTA;
using GTA.Math;
using GTA.Native;

namespace Animations
{
    /// <summary>Vehicle tasks shared by the transport and helicopter states.</summary>
    internal static class PedVehicleTasks
    {
        /// <summary>Heli mission type of a plain flight to a point.</summary>
        private const int MissionGoTo = 4;

        /// <summary>Heli mission type of a landing after which the aircraft waits on the ground.</summary>
        private const int MissionLandAndWait = 20;

        /// <summary>Heli mission flag that sets the aircraft down once it arrives.</summary>
        private const int LandOnArrival = 32;

        /// <summary>
        /// Readies a vehicle for its crew: engine running and doors unlocked; a helicopter also gets
        /// its rotors to full speed.
        /// </summary>
        public static void PrepareVehicle(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return;
            }
            vehicle.IsEngineRunning = true;
            vehicle.LockStatus = VehicleLockStatus.Unlocked;
            if (vehicle.ClassType == VehicleClass.Helicopters)
            {
                Function.Call(Hash.SET_HELI_BLADES_FULL_SPEED, vehicle.Handle);
            }
        }

        /// <summary>
        /// Flies the pilot's aircraft to <paramref name="target"/> at <paramref name="speed"/>,
        /// keeping within 15 m of <paramref name="altitude"/> and never below 10 m.
        /// </summary>
        public static void FlyTo(Ped pilot, Vehicle aircraft, Vector3 target, float speed, float altitude)
        {
            if (pilot == null || !pilot.Exists() || aircraft == null || !aircraft.Exists())
            {
                return;
            }
            int height = (int)altitude;
            Function.Call(Hash.TASK_HELI_MISSION, pilot.Handle, aircraft.Handle, 0, 0, target.X, target.Y, target.Z,
                MissionGoTo, speed, 5f, -1f, height + 15, System.Math.Max(10, height - 15), -1f, 0);
        }

        /// <summary>
        /// Lands the pilot's aircraft within <paramref name="radius"/> of <paramref name="position"/>
        /// at <paramref name="speed"/>, and keeps it on the ground there.
        /// </summary>
        public static void LandAt(Ped pilot, Vehicle aircraft, Vector3 position, float radius, float speed)
        {
            if (pilot == null || !pilot.Exists() || aircraft == null || !aircraft.Exists())
            {
                return;
            }
            Function.Call(Hash.TASK_HELI_MISSION, pilot.Handle, aircraft.Handle, 0, 0, position.X, position.Y, position.Z,
                MissionLandAndWait, speed, radius, -1f, 0, 0, -1f, LandOnArrival);
        }
    }
}
