using System.Collections.Generic;
using GTA;

namespace Animations
{
    /// <summary>
    /// One action the developer menu asks the script to run: the rule to play, which handler
    /// takes it (Source), whether a test vehicle is added (Layer), an optional spawn command, the
    /// ped it targets, how long it may run, and its parameters.
    /// </summary>
    internal sealed class ActionRequest
    {
        /// <summary>Rule (action type) to run; a blank rule makes the request do nothing.</summary>
        public string Rule;

        /// <summary>Handler slot; some slots pass the rule to their own handler.</summary>
        public SlotKind Source;

        /// <summary>Scene layer; one layer adds the test vehicle.</summary>
        public LayerKind Layer;

        /// <summary>Command that spawns the actors instead of the test pair; null for none.</summary>
        public string SpawnCommand;

        public Ped TargetPed;

        /// <summary>Duration of the step the rule runs as, in milliseconds.</summary>
        public int TimeoutMs;

        /// <summary>Parameters of the action; null when the caller has none.</summary>
        public Dictionary<string, string> Parameters;
    }
}
