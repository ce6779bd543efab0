/*
 * Sorts vehicles by model hash into police and federal models, military models, and the union of
 * both, and checks whether a vehicle has all wheels on the ground. Null or non-existent vehicles
 * give false from every check.
 */
using GTA;
using GTA.Native;

namespace Support
{
    /// <summary>Classifies vehicles by model: police and federal units, and military units.</summary>
    internal static class VehicleClassifier
    {
        public static bool IsEmergencyVehicle(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return false;
            }

            // The model hash is reinterpreted as unsigned so it can be compared with the
            // VehicleHash values.
            switch ((VehicleHash)(uint)vehicle.Model.Hash)
            {
                case VehicleHash.PoliceT:
                case VehicleHash.Pranger:
                case VehicleHash.FBI:
                case VehicleHash.Police3:
                case VehicleHash.Sheriff2:
                case VehicleHash.Police:
                case VehicleHash.Police4:
                case VehicleHash.PoliceOld2:
                case VehicleHash.Sheriff:
                case VehicleHash.FBI2:
                case VehicleHash.Police2:
                case VehicleHash.PoliceOld1:
                    // Any of the twelve listed police, sheriff and FBI models counts; any other
                    // model returns false.
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsServiceVehicle(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return false;
            }

            switch ((VehicleHash)(uint)vehicle.Model.Hash)
            {
                case VehicleHash.Crusader:
                case VehicleHash.Barracks3:
                case VehicleHash.Barracks2:
                case VehicleHash.Insurgent2:
                case VehicleHash.Insurgent3:
                case VehicleHash.Insurgent:
                case VehicleHash.Barracks:
                    // Only the seven listed military models count.
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsRestrictedVehicle(Vehicle vehicle)
        {
            // True for a vehicle in either category.
            return IsEmergencyVehicle(vehicle) || IsServiceVehicle(vehicle);
        }

        public static bool IsVehicleOperational(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return false;
            }

            // Checks only that all wheels touch the ground, so a damaged or empty vehicle standing
            // upright still passes.
            return Function.Call<bool>(Hash.IS_VEHICLE_ON_ALL_WHEELS, vehicle.Handle);
        }
    }
}
