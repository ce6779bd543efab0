using System.Collections.Generic;

namespace InteractAI.Models
{
    /// <summary>
    /// A named behaviour: the scores it starts an interaction with, the scores each step type adds,
    /// its phases and the speech chains its actors answer with.
    /// </summary>
    public class BehaviorProfile
    {
        public string Name { get; set; }
        /// <summary>
        /// How long, in ms, a heard line stays an answerable trigger.
        /// </summary>
        public int SilenceTimeout { get; set; }
        public List<ScoreDefault> ScoreDefaults { get; set; } = new List<ScoreDefault>();
        public List<ScoreMappingEntry> ScoreMapping { get; set; } = new List<ScoreMappingEntry>();
        public List<SpeechChain> SpeechChains { get; set; } = new List<SpeechChain>();
        public Dictionary<string, BehaviorPhase> Phases { get; set; } = new Dictionary<string, BehaviorPhase>();

        /// <summary>
        /// The phase of that name, or null when the profile has none.
        /// </summary>
        public BehaviorPhase GetPhase(string name)
        {
            return name != null && Phases.TryGetValue(name, out var phase) ? phase : null;
        }
    }

    public class BehaviorPhase
    {
        public string Name { get; set; }
    }

    public class ScoreDefault
    {
        public string Name { get; set; }
        public float Default { get; set; }
    }

    /// <summary>
    /// Score and grudge added when a step of StepType starts.
    /// </summary>
    public class ScoreMappingEntry
    {
        public string StepType { get; set; }
        public string ScoreName { get; set; }
        public float Add { get; set; }
        public float GrudgeAdd { get; set; }
    }

    /// <summary>
    /// The responses an actor picks from after hearing the Trigger line ("SILENT" when none).
    /// </summary>
    public class SpeechChain
    {
        public string Trigger { get; set; }
        public List<SpeechResponse> Responses { get; set; } = new List<SpeechResponse>();
    }
}
