// Stand-in of the game host's script API (GTA.Native), written from this tree's callers; not the real library.
// Function.Call answers from the in-memory world where the tree needs an answer (see Natives.cs); any other
// native does nothing and returns the default of the asked type.
using System;
using GTA.Math;

namespace GTA.Native
{
    /// <summary>An argument passed to a native.</summary>
    public class InputArgument
    {
        /// <summary>Wraps a value.</summary>
        public InputArgument(object value)
        {
            Value = value;
        }

        /// <summary>The value passed.</summary>
        public object Value { get; protected set; }

        /// <summary>A boolean argument.</summary>
        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        /// <summary>A byte argument (passed as an integer).</summary>
        public static implicit operator InputArgument(byte value) => new InputArgument((int)value);
        /// <summary>An integer argument.</summary>
        public static implicit operator InputArgument(int value) => new InputArgument(value);
        /// <summary>An unsigned integer argument.</summary>
        public static implicit operator InputArgument(uint value) => new InputArgument(value);
        /// <summary>A long integer argument.</summary>
        public static implicit operator InputArgument(long value) => new InputArgument(value);
        /// <summary>An unsigned long integer argument.</summary>
        public static implicit operator InputArgument(ulong value) => new InputArgument(value);
        /// <summary>A float argument.</summary>
        public static implicit operator InputArgument(float value) => new InputArgument(value);
        /// <summary>A double argument (passed as float).</summary>
        public static implicit operator InputArgument(double value) => new InputArgument((float)value);
        /// <summary>A pointer argument (memory the caller prepared).</summary>
        public static implicit operator InputArgument(IntPtr value) => new InputArgument(value);
        /// <summary>A string argument.</summary>
        public static implicit operator InputArgument(string value) => new InputArgument(value);
        /// <summary>An entity argument (its handle).</summary>
        public static implicit operator InputArgument(Entity value) => new InputArgument(value);
        /// <summary>A model argument (its hash).</summary>
        public static implicit operator InputArgument(Model value) => new InputArgument(value.Hash);
        /// <summary>A native hash argument.</summary>
        public static implicit operator InputArgument(Hash value) => new InputArgument((ulong)value);
        /// <summary>A weapon argument.</summary>
        public static implicit operator InputArgument(WeaponHash value) => new InputArgument((uint)value);
        /// <summary>A vehicle model argument.</summary>
        public static implicit operator InputArgument(VehicleHash value) => new InputArgument((uint)value);
        /// <summary>A ped model argument.</summary>
        public static implicit operator InputArgument(PedHash value) => new InputArgument((uint)value);
        /// <summary>A control argument.</summary>
        public static implicit operator InputArgument(Control value) => new InputArgument((int)value);
        /// <summary>A seat argument.</summary>
        public static implicit operator InputArgument(VehicleSeat value) => new InputArgument((int)value);

        /// <inheritdoc />
        public override string ToString() => Value?.ToString() ?? "null";
    }

    /// <summary>An argument a native writes its answer into.</summary>
    public class OutputArgument : InputArgument
    {
        /// <summary>Creates an empty output argument.</summary>
        public OutputArgument() : base(null)
        {
        }

        /// <summary>Sets the answer (done by the native).</summary>
        internal void SetResult(object value)
        {
            Value = value;
        }

        /// <summary>The answer, converted to the asked type (the default when none was written).</summary>
        public T GetResult<T>() => Natives.Convert<T>(Value);
    }

    /// <summary>Calls natives.</summary>
    public static class Function
    {
        /// <summary>Calls a native for its effect.</summary>
        public static void Call(Hash hash, params InputArgument[] arguments)
        {
            Natives.Invoke(hash, arguments ?? Array.Empty<InputArgument>());
        }

        /// <summary>Calls a native and returns its answer.</summary>
        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            return Natives.Convert<T>(Natives.Invoke(hash, arguments ?? Array.Empty<InputArgument>()));
        }
    }
}
