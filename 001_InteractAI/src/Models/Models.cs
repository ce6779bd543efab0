/*
 * Holds the data types a scene definition is read into, plus the settings for gang drive-bys.
 * StepDefinition.FromXml is the main parser: it turns a step element's attributes into typed
 * properties and a string Parameters map, and hands RECRUIT steps to RecruitConfig.FromXml. It
 * sends child elements to the FromXml methods of ActorAction, BranchOption, AllyDirective and
 * CrowdDefinition. The remaining classes are plain holders for phase scoring, speech, intents,
 * transitions and the situation an agent decides in, and DriveByGangEntry.IsHourAllowed is their
 * only logic. Numbers are parsed with invariant culture except in BranchOption.
 */
using System;
using System.Collections.Generic;

namespace InteractAI.Models
{
    public class ScheduledSpeech
    {
        public string BankName { get; set; }
        public int Delay { get; set; }
        public int Chance { get; set; }
    }

    /// <summary>
    /// Unless set otherwise, a file line is an mp3, plays at Chance 100 and is marked Cached.
    /// </summary>
    public class ScheduledFileSpeech
    {
        public string FileName { get; set; }
        public string FileType { get; set; } = "mp3";
        public int Delay { get; set; }
        public int Chance { get; set; } = 100;
        public string AnimDict { get; set; }
        public string AnimName { get; set; }
        public bool Cached { get; set; } = true;

        // TTS
        public bool IsTts { get; set; }
        public string TtsText { get; set; }
        public string Voice { get; set; }
        public string Fallback { get; set; }
    }

    /// <summary>
    /// Its lists and Parameters map start empty rather than null, so a state with no bonuses,
    /// conditions or effects can be iterated directly.
    /// </summary>
    public class PhaseState
    {
        public string StateType;
        public float BaseScore;
        public List<BonusEntry> Bonuses = new List<BonusEntry>();
        public List<StateCondition> Conditions = new List<StateCondition>();
        public List<ScoreEffect> OnExecute = new List<ScoreEffect>();
        public bool Once;
        public int Cooldown;
        public string Team;
        public int MinExternalPeds;
        public string ScenarioName;
        public Dictionary<string, string> Parameters = new Dictionary<string, string>();
        public string Target;
        public bool LeaderOnly;
    }

    public class BonusEntry
    {
        public string Trait;
        public float Amount;
        /// <summary>
        /// A bonus without its own curve settings uses the linear curve with CurveMax 100.
        /// </summary>
        public string Curve = "linear";
        public float CurveMax = 100f;
    }

    public class StateCondition
    {
        public string Param;
        public string Op;
        public float Value;
    }

    public class ScoreEffect
    {
        public string ScoreName;
        public float Add;
        public bool IsGrudge;
    }

    public class SpeechResponse
    {
        public string Speech;
        /// <summary>
        /// Chance starts at 100 and both lists start empty, so a bare speech entry carries no
        /// conditions or effects.
        /// </summary>
        public int Chance = 100;
        public List<StateCondition> Conditions = new List<StateCondition>();
        public List<ScoreEffect> Effects = new List<ScoreEffect>();
    }

    public class BehaviorIntent
    {
        public string Name;
        public int ThinkInterval = 5000;
        public List<StateCondition> Conditions = new List<StateCondition>();
        public List<IntentBias> Biases = new List<IntentBias>();
    }

    public class IntentBias
    {
        public string StateType;
        public float Add;
    }

    public class PhaseTransition
    {
        public string TargetPhase;
        public string Param;
        public string Op;
        public float Value;
        public int MinDwellMs;
    }

    /// <summary>
    /// A single line in an exchange sequence.
    /// </summary>
    public class ExchangeLine
    {
        public string File;
        public string Fallback;
        public int Delay;
        /// <summary>
        /// Speaker starts as self and Chance as 100.
        /// </summary>
        public string Speaker = "self";
        public int Chance = 100;
    }

    // ══════════════════════════════════════════════════════════════
    // Drive-By System
    // ══════════════════════════════════════════════════════════════

    public class DriveBySettings
    {
        public bool Enabled = true;
        public int ClusterScanIntervalMs = 20000; // 20s
        public float ClusterSearchRadius = 80f;
        public float ClusterRadius = 22f;
        public int ClusterMinGangsters = 3;
        public int MaxActiveDriveBys = 2;
        public float SpawnDistanceMin = 150f;
        public float SpawnDistanceMax = 250f;
        public float CleanupDistance = 350f;
        public int StuckTimeoutSeconds = 15;
        public float StuckThresholdMeters = 4f;
        public List<DriveByGangEntry> Gangs = new List<DriveByGangEntry>();
    }

    public class DriveByGangEntry
    {
        public string Name = "Unknown";
        public bool Enabled = true;
        public List<string> TargetGroups = new List<string>();
        public List<string> TriggerZones = new List<string>();
        public int TriggerChancePercent = 30;
        public bool RequireScenario = true;
        public int HourStart;
        public int HourEnd;
        public int CooldownMs;
        public float DriveSpeed = 15f;
        public int PauseAtTargetMs = 3000;
        public float EscapeSpeed = 25f;
        public float DriveToTargetRadius = 12f;
        public int EscortChance;
        public int Accuracy = 40;
        public int Health = 200;
        public int ShootRate = 1000;
        public bool FleeFromPolice = true;
        public float PoliceFleeRadius = 80f;
        public List<string> PedModels = new List<string>();
        public List<string> VehicleModels = new List<string>();
        public int VehiclePrimaryColor = -1;
        public int VehicleSecondaryColor = -1;
        public List<string> Weapons = new List<string> { "WEAPON_MICROSMG" };
        public bool BlipEnabled = true;
        public int BlipColor = 1;
        public string BlipName = "Gang Drive-By";
        public bool TargetBlipEnabled;
        public int TargetBlipColor = 1;
        public string RelationshipGroup = "";

        /// <summary>
        /// Both bounds at zero allow every hour. When HourStart &lt;= HourEnd the window is
        /// half-open, so 8 to 20 allows hours 8 through 19 but not 20. When HourStart is larger the
        /// window wraps past midnight, so 22 to 4 allows 22, 23 and 0 through 3.
        /// </summary>
        public bool IsHourAllowed(int currentHour)
        {
            if (HourStart == 0 && HourEnd == 0) return true;
            if (HourStart <= HourEnd)
                return currentHour >= HourStart && currentHour < HourEnd;
            return currentHour >= HourStart || currentHour < HourEnd;
        }
    }

    public class BranchOption
    {
        public string Condition { get; set; }
        public string TargetStepName { get; set; }
        public int Weight { get; set; }

        /// <summary>
        /// Returns null for a null element. A missing goto becomes UNKNOWN, a missing or
        /// non-integer chance becomes weight 0, and a missing requires leaves Condition null.
        /// </summary>
        public static BranchOption FromXml(System.Xml.Linq.XElement elem)
        {
            if (elem == null) return null;
            return new BranchOption
            {
                TargetStepName = elem.Attribute("goto")?.Value ?? "UNKNOWN",
                Weight = ParseInt(elem.Attribute("chance")?.Value),
                Condition = elem.Attribute("requires")?.Value
            };
        }

        /// <summary>
        /// Yields 0 for null or non-integer text. Unlike StepDefinition's parser it passes no
        /// culture or style, so the current culture applies.
        /// </summary>
        private static int ParseInt(string val)
        {
            if (int.TryParse(val, out int result))
                return result;
            return 0;
        }
    }

    public class StepDefinition
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
        public int Duration { get; set; }
        public string NextStep { get; set; }
        public Dictionary<string, ActorAction> ActorActions { get; set; } = new Dictionary<string, ActorAction>();

        // Support for branching logic and ally coordination
        public List<BranchOption> BranchOptions { get; set; } = new List<BranchOption>();
        public List<AllyDirective> AllyDirectives { get; set; } = new List<AllyDirective>();

        // Nested scenario support
        public string LinkedScenarioFile { get; set; }
        public string LinkedScenarioStartStep { get; set; }

        /// <summary>
        /// The actor named by the step's actor="" attribute, or null.
        /// </summary>
        public string Actor { get; set; }

        /// <summary>
        /// What the step's own actor does: its entry in ActorActions, or null without one.
        /// </summary>
        public ActorAction Action => Actor != null && ActorActions.TryGetValue(Actor, out var action) ? action : null;

        /// <summary>
        /// Set by triggerCarJack="true"; one such step makes the whole scene a carjack scene.
        /// </summary>
        public bool TriggerCarJack { get; set; }

        /// <summary>
        /// rivalryDelta="...": the rivalry change the interaction applies when it ends; null when unset.
        /// </summary>
        public int? RivalryDelta { get; set; }

        /// <summary>
        /// supplyUnits="...": the supply units the interaction delivers; null when unset.
        /// </summary>
        public int? SupplyUnits { get; set; }

        /// <summary>
        /// Builds a step in three passes: typed properties from attributes, then child elements,
        /// then an implied ActorAction for the actor attribute. Type is upper-cased, so
        /// type="recruit" still matches RECRUIT below, and it defaults to IDLE. A missing or
        /// non-integer duration becomes 5000, and triggerCarJack is true for any casing of true.
        /// </summary>
        public static StepDefinition FromXml(System.Xml.Linq.XElement elem)
        {
            var step = new StepDefinition
            {
                Name = elem.Attribute("name")?.Value,
                Type = elem.Attribute("type")?.Value?.ToUpper() ?? "IDLE",
                Duration = ParseInt(elem.Attribute("duration")?.Value, 5000),
                NextStep = elem.Attribute("next")?.Value,
                Actor = elem.Attribute("actor")?.Value,
                TriggerCarJack = string.Equals(elem.Attribute("triggerCarJack")?.Value, "true", StringComparison.OrdinalIgnoreCase),
                RivalryDelta = ParseNullableInt(elem.Attribute("rivalryDelta")?.Value),
                SupplyUnits = ParseNullableInt(elem.Attribute("supplyUnits")?.Value)
            };

            // max and range always exist in Parameters, defaulting to 5 and 30.0 when absent.
            // These defaults are separate from RecruitConfig's 3 and 15.0, which reads the
            // attributes itself.
            step.Parameters["max"] = elem.Attribute("max")?.Value ?? "5";
            step.Parameters["range"] = elem.Attribute("range")?.Value ?? "30.0";

            // Copies every attribute except type, duration and name under its local name, so
            // actor, next, target and the max and range set above also appear here as raw strings.
            foreach (var attr in elem.Attributes())
            {
                if (attr.Name != "type" && attr.Name != "duration" && attr.Name != "name")
                    step.Parameters[attr.Name.LocalName] = attr.Value;
            }

            // Only RECRUIT steps get RecruitSettings; for every other type it stays null.
            // RecruitConfig reads the Team children itself, which is why the child loop below
            // drops them.
            if (step.Type == "RECRUIT")
                step.RecruitSettings = RecruitConfig.FromXml(elem);

            // Each child is matched by name. Actor, Option, Allies, LinkScenario and Crowd go to
            // their own parsers, Team is skipped, and any other child's text goes into Parameters
            // under its name. A repeated LinkScenario or Crowd, or a repeated Actor id, keeps the
            // last one, and an unknown child overwrites an attribute of the same name.
            foreach (var childElem in elem.Elements())
            {
                if (childElem.Name == "Actor")
                {
                    var actorId = childElem.Attribute("id")?.Value;
                    // An Actor child without an id is ignored.
                    if (actorId != null)
                        step.ActorActions[actorId] = ActorAction.FromXml(childElem);
                }
                else if (childElem.Name == "Option")
                    step.BranchOptions.Add(BranchOption.FromXml(childElem));
                else if (childElem.Name == "Allies")
                    step.AllyDirectives.Add(AllyDirective.FromXml(childElem));
                else if (childElem.Name == "LinkScenario")
                {
                    step.LinkedScenarioFile = childElem.Attribute("file")?.Value;
                    step.LinkedScenarioStartStep = childElem.Attribute("startStep")?.Value;
                }
                else if (childElem.Name == "Crowd")
                    step.CrowdSettings = CrowdDefinition.FromXml(childElem);
                else if (childElem.Name != "Team")
                    step.Parameters[childElem.Name.LocalName] = childElem.Value;
            }

            // Auto-promote: an actor="" attribute on the step makes the step's type apply to that actor
            if (elem.Attribute("actor") != null && !step.ActorActions.ContainsKey(elem.Attribute("actor").Value))
            {
                // This runs after the child loop, so an explicit Actor child with the same id
                // wins. Otherwise the new action takes the step's type, its target attribute and a
                // copy of Parameters, so later changes to one dictionary do not reach the other.
                var actorId = elem.Attribute("actor").Value;
                var action = new ActorAction
                {
                    Type = step.Type,
                    Target = elem.Attribute("target")?.Value,
                    Parameters = new Dictionary<string, string>(step.Parameters)
                };
                step.ActorActions[actorId] = action;
            }

            return step;
        }

        /// <summary>
        /// Parses with invariant culture and returns the default for missing or invalid text, so
        /// duration="abc" gives 5000.
        /// </summary>
        private static int ParseInt(string value, int defaultValue)
        {
            if (int.TryParse(value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// Returns null when the text is missing or not an integer. A leading sign is accepted, so
        /// rivalryDelta="-2" gives -2.
        /// </summary>
        private static int? ParseNullableInt(string value)
        {
            return int.TryParse(value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int result) ? result : (int?)null;
        }

        /// <summary>
        /// CrowdSettings stays null unless the step has a Crowd child.
        /// </summary>
        public RecruitConfig RecruitSettings { get; set; }
        public CrowdDefinition CrowdSettings { get; set; }
    }

    public class RecruitConfig
    {
        public bool Continuous { get; set; }
        public int Interval { get; set; } = 5000;
        public int TeamAMax { get; set; } = 3;
        public float TeamARange { get; set; } = 15.0f;
        public int TeamBMax { get; set; } = 2;
        public float TeamBRange { get; set; } = 10.0f;

        /// <summary>
        /// Starts from the step-level max and range, defaults 3 and 15.0, and applies them to both
        /// teams. Team children can then override them per team, and interval is read last.
        /// continuous is true only for any casing of true.
        /// </summary>
        public static RecruitConfig FromXml(System.Xml.Linq.XElement stepElem)
        {
            var config = new RecruitConfig();
            var continuousAttr = stepElem.Attribute("continuous")?.Value;
            config.Continuous = !string.IsNullOrEmpty(continuousAttr) && continuousAttr.ToLower() == "true";

            var maxStr = stepElem.Attribute("max")?.Value ?? "3";
            var rangeStr = stepElem.Attribute("range")?.Value ?? "15.0";

            int max = 3;
            float range = 15f;
            // TryParse writes 0 to its out variable on failure, so a non-numeric max or range
            // yields 0 rather than the preset 3 or 15.
            int.TryParse(maxStr, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out max);
            float.TryParse(rangeStr, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out range);

            config.TeamAMax = config.TeamBMax = max;
            config.TeamARange = config.TeamBRange = range;

            // Team ids are upper-cased, so id="b" selects team B. Ids other than A and B are
            // ignored, and a team without its own max or range keeps the step-level value.
            // Example: max="4" with Team id="b" range="8" gives A 4 and 15.0, and B 4 and 8.0. A
            // team value that fails to parse becomes 0 in the same way.
            foreach (var teamElem in stepElem.Elements("Team"))
            {
                var teamId = teamElem.Attribute("id")?.Value?.ToUpper();
                int teamMax = max;
                float teamRange = range;

                var teamMaxAttr = teamElem.Attribute("max")?.Value;
                if (!string.IsNullOrEmpty(teamMaxAttr))
                    int.TryParse(teamMaxAttr, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out teamMax);

                var teamRangeAttr = teamElem.Attribute("range")?.Value;
                if (!string.IsNullOrEmpty(teamRangeAttr))
                    float.TryParse(teamRangeAttr, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out teamRange);

                if (teamId == "A")
                {
                    config.TeamAMax = teamMax;
                    config.TeamARange = teamRange;
                }
                else if (teamId == "B")
                {
                    config.TeamBMax = teamMax;
                    config.TeamBRange = teamRange;
                }
            }

            // Interval keeps 5000 unless interval is a valid integer, since the parsed value goes
            // to a separate variable.
            var intervalStr = stepElem.Attribute("interval")?.Value;
            if (!string.IsNullOrEmpty(intervalStr) && int.TryParse(intervalStr, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int interval))
                config.Interval = interval;

            return config;
        }
    }

    public class CrowdDefinition
    {
        public float Radius { get; set; } = 10.0f;
        public List<CrowdReactionDef> Reactions { get; set; } = new List<CrowdReactionDef>();

        /// <summary>
        /// Reads an optional radius and one CrowdReactionDef per Reaction child, in document order.
        /// </summary>
        public static CrowdDefinition FromXml(System.Xml.Linq.XElement elem)
        {
            var def = new CrowdDefinition();

            var radiusAttr = elem.Attribute("radius");
            float radius = 10.0f;
            if (radiusAttr != null)
                float.TryParse(radiusAttr.Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out radius);
            // A failed parse leaves radius at 0, so unparsable, zero and negative radii all fall
            // back to 10.
            def.Radius = radius > 0 ? radius : 10.0f;

            // A Reaction without a team or type gets NEUTRAL or WATCH.
            foreach (var reactionElem in elem.Elements("Reaction"))
            {
                def.Reactions.Add(new CrowdReactionDef
                {
                    Team = reactionElem.Attribute("team")?.Value ?? "NEUTRAL",
                    Type = reactionElem.Attribute("type")?.Value ?? "WATCH"
                });
            }

            return def;
        }
    }

    public class CrowdReactionDef
    {
        public string Team;
        public string Type;
    }

    /// <summary>
    /// AuthorityBalance starts at 0.5 and Sensors starts empty; every other field takes its type's
    /// default until filled in.
    /// </summary>
    public class SituationContext
    {
        public float DistanceToTarget;
        public bool IsTargetArmed;
        public bool IsTargetShooting;
        public int MyHealth;
        public float ThreatLevel;
        public float AuthorityBalance = 0.5f;

        public int AlliesCount;
        public int EnemiesCount;
        public float NumericRatio;

        public bool IsTeamA;
        public bool IsLeader;
        public float PersonalVariation;

        public int ExternalPedCount;

        public System.Collections.Generic.Dictionary<string, float> Sensors = new System.Collections.Generic.Dictionary<string, float>();

        public bool TargetFleeing;
        public bool TargetSurrendering;
        public bool SelfDamaged;
        public bool SelfInVehicle;
        public float PhaseTimeMs;
    }
}
