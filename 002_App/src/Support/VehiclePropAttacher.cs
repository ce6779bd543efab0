/*
 * Keeps at most one prop per vehicle handle and attaches props to vehicles. Registering a prop
 * deletes the prop already held for that vehicle. Taking a prop removes it from the registry
 * without deleting it, so the caller then owns it. Destroying a prop deletes it. Attaching first
 * detaches the prop, then places it at an offset based on the vehicle length plus values from
 * StateTuning.
 */
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Runtime;
using Localization;

namespace Support
{
    // Guarda um prop por veículo e o prende no veículo com ajuste fino.
    internal static class VehiclePropAttacher
    {
        public static void RegisterProp(Vehicle vehicle, Prop prop)
        {
            if (vehicle == null || !vehicle.Exists() || prop == null || !prop.Exists())
                return;

            // Any prop already held for this vehicle is deleted so the new one can replace it.
            DestroyProp(vehicle);
            Props[vehicle.Handle] = prop;
        }

        public static Prop TakeRegisteredProp(Vehicle vehicle, string modelName)
        {
            if (vehicle == null || !vehicle.Exists())
                return null;

            Prop prop;
            if (!Props.TryGetValue(vehicle.Handle, out prop))
                return null;

            // A stale entry whose prop is gone is dropped, and the result is null.
            if (prop == null || !prop.Exists())
            {
                Props.Remove(vehicle.Handle);
                return null;
            }

            // A different model gives null but leaves the prop registered.
            if (!string.IsNullOrEmpty(modelName))
            {
                if (prop.Model.Hash != new Model(modelName).Hash)
                    return null;
            }

            // Once removed, a later DestroyProp will not delete the prop the caller now holds.
            Props.Remove(vehicle.Handle);
            return prop;
        }

        public static void DestroyProp(Vehicle vehicle)
        {
            // There is no Exists check, so a prop can still be cleaned up after its vehicle is
            // gone, as long as the handle is readable.
            if (vehicle == null)
                return;

            Prop prop;
            if (Props.TryGetValue(vehicle.Handle, out prop))
            {
                if (prop != null && prop.Exists())
                {
                    prop.Delete();
                }
                Props.Remove(vehicle.Handle);
            }
        }

        public static void DestroyAllProps()
        {
            foreach (Prop prop in Props.Values)
            {
                if (prop != null && prop.Exists())
                {
                    prop.Delete();
                }
            }
            // The registry is emptied even for entries whose props no longer existed.
            Props.Clear();
        }

        public static void AttachPropToVehicle(Vehicle vehicle, Prop prop, float vehicleLength)
        {
            if (vehicle == null || !vehicle.Exists() || prop == null || !prop.Exists())
                return;

            // Detaching first lets a prop that is already attached be moved to the new offset.
            Function.Call(Hash.DETACH_ENTITY, prop.Handle, false, false);
            Vector3 offset = new Vector3(
                StateTuning.Get(StringTable.TextSlot4409()),
                StateTuning.Get(StringTable.TextSlot4410()),
                StateTuning.Get(StringTable.TextSlot4411())
            );
            Vector3 rotation = new Vector3(0f, 0f, StateTuning.Get(StringTable.TextSlot4412()));
            // The base offset is 0.6 times the length on the vehicle's Y axis and 0.45 up; a 5 m
            // vehicle gives Y = 3, before the tuning values are added.
            prop.AttachTo(vehicle, new Vector3(0f, vehicleLength * 0.6f, 0.45f) + offset, rotation);
        }

        private static readonly Dictionary<int, Prop> Props = new Dictionary<int, Prop>();
    }
}
