/*
 * Declares an attribute, allowed only on classes, that attaches one name string to them.
 */
using System;
namespace InteractAI.Runtime;
[AttributeUsage(AttributeTargets.Class)]
public class StateActionAttribute : Attribute {
    public string Name { get; }
    public StateActionAttribute(string name) { Name = name; }
}
