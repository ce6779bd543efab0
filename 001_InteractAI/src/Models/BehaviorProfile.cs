using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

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
        /// How far, in metres, an actor of this profile flees once it has no one left to flee from;
        /// 0 when the profile does not say.
        /// </summary>
        public float FleeNoTargetEndDistance { get; set; }

        /// <summary>
        /// The phase of that name, or null when the profile has none.
        /// </summary>
        public BehaviorPhase GetPhase(string name)
        {
            return name != null && Phases.TryGetValue(name, out var phase) ? phase : null;
        }

        /// <summary>
        /// Reads &lt;BehaviorProfile name="..." silenceTimeout="8000" fleeNoTargetEndDistance="60"&gt;
        /// with ScoreDefault, ScoreMapping, SpeechChain and Phase children. A missing name leaves
        /// Name null, a missing or bad silenceTimeout gives 10000 ms, and a later phase or score
        /// default of the same name replaces the earlier one.
        /// </summary>
        public static BehaviorProfile FromXml(XElement elem)
        {
            var profile = new BehaviorProfile
            {
                Name = elem.Attribute("name")?.Value,
                SilenceTimeout = ParseInt(elem.Attribute("silenceTimeout")?.Value, 10000),
                FleeNoTargetEndDistance = ParseFloat(elem.Attribute("fleeNoTargetEndDistance")?.Value, 0f)
            };
            foreach (var child in elem.Elements())
            {
                switch (child.Name.LocalName)
                {
                    case "ScoreDefault":
                        string scoreName = child.Attribute("name")?.Value;
                        if (string.IsNullOrEmpty(scoreName)) break;
                        profile.ScoreDefaults.RemoveAll(d => d.Name == scoreName);
                        profile.ScoreDefaults.Add(new ScoreDefault { Name = scoreName, Default = ParseFloat(child.Attribute("default")?.Value, 0f) });
                        break;
                    case "ScoreMapping":
                        profile.ScoreMapping.Add(new ScoreMappingEntry
                        {
                            StepType = child.Attribute("stepType")?.Value,
                            ScoreName = child.Attribute("score")?.Value,
                            Add = ParseFloat(child.Attribute("add")?.Value, 0f),
                            GrudgeAdd = ParseFloat(child.Attribute("grudgeAdd")?.Value, 0f)
                        });
                        break;
                    case "SpeechChain":
                        profile.SpeechChains.Add(SpeechChain.FromXml(child));
                        break;
                    case "Phase":
                        var phase = BehaviorPhase.FromXml(child);
                        if (phase.Name != null) profile.Phases[phase.Name] = phase;
                        break;
                }
            }
            return profile;
        }

        internal static int ParseInt(string value, int defaultValue)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : defaultValue;
        }

        internal static float ParseFloat(string value, float defaultValue)
        {
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float result) ? result : defaultValue;
        }
    }

    /// <summary>
    /// A named phase of a profile and the ally directives that apply while it runs.
    /// </summary>
    public class BehaviorPhase
    {
        public string Name { get; set; }
        public List<AllyDirective> Allies { get; set; } = new List<AllyDirective>();

        /// <summary>
        /// Reads &lt;Phase name="..."&gt; and its &lt;Allies team="..."&gt; children.
        /// </summary>
        public static BehaviorPhase FromXml(XElement elem)
        {
            var phase = new BehaviorPhase { Name = elem.Attribute("name")?.Value };
            foreach (var allies in elem.Elements("Allies"))
                phase.Allies.Add(AllyDirective.FromXml(allies));
            return phase;
        }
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

        /// <summary>
        /// Reads &lt;SpeechChain trigger="..."&gt; with &lt;Response speech="..." chance="..."&gt; children,
        /// each holding &lt;Condition param op value/&gt; and &lt;Effect score add grudge/&gt; elements. A
        /// missing trigger means "SILENT"; triggers are kept as written.
        /// </summary>
        public static SpeechChain FromXml(XElement elem)
        {
            var chain = new SpeechChain { Trigger = elem.Attribute("trigger")?.Value ?? "SILENT" };
            foreach (var responseElem in elem.Elements("Response"))
            {
                var response = new SpeechResponse
                {
                    Speech = responseElem.Attribute("speech")?.Value,
                    Chance = BehaviorProfile.ParseInt(responseElem.Attribute("chance")?.Value, 100)
                };
                foreach (var condition in responseElem.Elements("Condition"))
                {
                    response.Conditions.Add(new StateCondition
                    {
                        Param = condition.Attribute("param")?.Value,
                        Op = condition.Attribute("op")?.Value,
                        Value = BehaviorProfile.ParseFloat(condition.Attribute("value")?.Value, 0f)
                    });
                }
                foreach (var effect in responseElem.Elements("Effect"))
                {
                    response.Effects.Add(new ScoreEffect
                    {
                        ScoreName = effect.Attribute("score")?.Value,
                        Add = BehaviorProfile.ParseFloat(effect.Attribute("add")?.Value, 0f),
                        IsGrudge = string.Equals(effect.Attribute("grudge")?.Value, "true", StringComparison.OrdinalIgnoreCase)
                    });
                }
                chain.Responses.Add(response);
            }
            return chain;
        }
    }
}
