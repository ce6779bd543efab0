using System;

namespace InteractAI.Runtime
{
    /// <summary>
    /// Marks a State class as a Brain State for the Editor UI.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class EditorInfoAttribute : Attribute
    {
        /// <summary>
        /// Label under which the state appears in the editor.
        /// </summary>
        public string Name { get; }
        public string Category { get; }

        public EditorInfoAttribute(string name, string category)
        {
            Name = name;
            Category = category;
        }
    }
}
