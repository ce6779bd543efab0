using System;
using InteractEngine.GTA.Fsm;
using GTA;
using InteractV.Configuration;
using InteractV.Models;

namespace InteractV.Runtime
{
    /// <summary>
    /// Marker attribute associates a handler class with a reaction name (e.g. "HOLD").
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class StateActionAttribute : Attribute
    {
        /// <summary>
        /// Handlers are matched to reactions by this name, so it must equal the reaction's name
        /// exactly.
        /// </summary>
        private readonly string _name;
        /// <summary>Reaction name that selects this state.</summary>
        public string Name => _name;
        public StateActionAttribute(string name)
        {
            _name = name;
        }
    }

    /// <summary>
    /// Display name and category of a handler class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class EditorInfoAttribute : Attribute
    {
        /// <summary>
        /// Name and category shown for a handler in an editor listing; neither affects reaction
        /// selection.
        /// </summary>
        private readonly string _name;
        private readonly string _category;
        public string Name => _name;
        public string Category => _category;
        public EditorInfoAttribute(string name, string category)
        {
            _name = name;
            _category = category;
        }
    }

    /// <summary>
    /// Describes expected reaction parameters for a state.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
    public class StateParameterAttribute : Attribute
    {
        /// <summary>
        /// Every value is kept as text; the Type string tells readers how to parse DefaultValue,
        /// which defaults to an empty string.
        /// </summary>
        private readonly string _name;
        private readonly string _type;
        private readonly string _defaultValue;
        private readonly string _description;
        public string Name => _name;
        public string Type => _type;
        public string DefaultValue => _defaultValue;
        public string Description => _description;

        /// <summary>
        /// Type defaults to "string", and one class or property may carry several of these
        /// attributes.
        /// </summary>
        public StateParameterAttribute(string name, string type = "string", string defaultValue = "", string description = "")
        {
            _name = name;
            _type = type;
            _defaultValue = defaultValue;
            _description = description;
        }
    }

    /// <summary>
    /// Base class for ped state handlers.
    /// </summary>
    public abstract class StateBase : InteractEngine.GTA.Fsm.StateBase
    {
        /// <summary>
        /// Local base so handler classes in this namespace derive from the engine state with the
        /// same ped and int arguments.
        /// </summary>
        protected StateBase(Ped ped, int duration) : base(ped, duration) { }
    }
}
