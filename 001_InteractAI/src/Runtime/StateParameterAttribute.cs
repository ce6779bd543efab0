using System;

namespace InteractAI.Runtime
{
    /// <summary>
    /// Defines a configurable parameter for a Brain State.
    /// Exposed to the UI/Editor to allow tweaking without code changes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
    public class StateParameterAttribute : Attribute
    {
        /// <summary>
        /// Parameter key shown in the editor.
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// Type is free text; nothing here checks it against the listed values.
        /// </summary>
        public string Type { get; } // "int", "float", "string", "bool", "enum"
        /// <summary>
        /// Stored as a string whatever the Type, so the consumer must parse it.
        /// </summary>
        public string DefaultValue { get; }
        public string Description { get; }

        public StateParameterAttribute(string name, string type = "string", string defaultValue = "", string description = "")
        {
            Name = name;
            Type = type;
            DefaultValue = defaultValue;
            Description = description;
        }
    }
}
