/*
 * Defines two plain data carriers. StateTrack is a mutable count with a last time, and BrainResult
 * bundles a chosen state type, phase, score effects and context.
 */
using System.Collections.Generic;
using InteractAI.Interfaces;
using InteractAI.Models;

namespace InteractAI.Runtime
{
    public class StateTrack
    {
        public int Count;
        public int LastTime;
    }

    public struct BrainResult
    {
        public string StateType;
        public string NewPhase;
        public List<ScoreEffect> Effects;
        public string DebugInfo;
        public string ScenarioName;
        public string Target;
        public Dictionary<string, string> Parameters;

        /// <summary>
        /// Each read builds a new value with its own empty Effects list.
        /// </summary>
        public static BrainResult Empty => new BrainResult
        {
            StateType = null,
            NewPhase = null,
            Effects = new List<ScoreEffect>(),
            DebugInfo = "No candidates"
        };
    }
}
