using System;
using InteractAI.Models;
using InteractAI.Runtime;
using InteractV.Models;

namespace Interactions2
{
    /// <summary>
    /// Reads the conditions of a behaviour profile: the value a condition's param names and the
    /// test of its op against the condition's value.
    /// </summary>
    internal static class ConfigurableBrain
    {
        /// <summary>
        /// The value of a condition param. A param names a field of the situation (its
        /// SituationContext name, e.g. DistanceToTarget, MyHealth, TargetFleeing; true is 1), a
        /// personality trait (Aggression, Fear, Discipline), a sensor of the situation, or else a
        /// score of the interaction. Names ignore case; an unknown name reads 0.
        /// </summary>
        public static float ResolveParam(string param, SituationContext context, DecisionBrain.PersonalityTraits traits, Interaction interaction)
        {
            if (string.IsNullOrWhiteSpace(param))
            {
                return 0f;
            }

            string name = param.Trim();
            if (context != null)
            {
                switch (name.ToUpperInvariant())
                {
                    case "DISTANCETOTARGET": return context.DistanceToTarget;
                    case "ISTARGETARMED": return Flag(context.IsTargetArmed);
                    case "ISTARGETSHOOTING": return Flag(context.IsTargetShooting);
                    case "MYHEALTH": return context.MyHealth;
                    case "THREATLEVEL": return context.ThreatLevel;
                    case "AUTHORITYBALANCE": return context.AuthorityBalance;
                    case "ALLIESCOUNT": return context.AlliesCount;
                    case "ENEMIESCOUNT": return context.EnemiesCount;
                    case "NUMERICRATIO": return context.NumericRatio;
                    case "ISTEAMA": return Flag(context.IsTeamA);
                    case "ISLEADER": return Flag(context.IsLeader);
                    case "PERSONALVARIATION": return context.PersonalVariation;
                    case "EXTERNALPEDCOUNT": return context.ExternalPedCount;
                    case "TARGETFLEEING": return Flag(context.TargetFleeing);
                    case "TARGETSURRENDERING": return Flag(context.TargetSurrendering);
                    case "SELFDAMAGED": return Flag(context.SelfDamaged);
                    case "SELFINVEHICLE": return Flag(context.SelfInVehicle);
                    case "PHASETIMEMS": return context.PhaseTimeMs;
                }
            }

            switch (name.ToUpperInvariant())
            {
                case "AGGRESSION": return traits.Aggression;
                case "FEAR": return traits.Fear;
                case "DISCIPLINE": return traits.Discipline;
            }

            if (context != null && context.Sensors != null)
            {
                foreach (var sensor in context.Sensors)
                {
                    if (string.Equals(sensor.Key, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return sensor.Value;
                    }
                }
            }

            return interaction != null ? interaction.GetScore(name) : 0f;
        }

        /// <summary>
        /// Tests value against threshold. Ops are &gt;, &gt;=, &lt;, &lt;=, == (or =) and !=, or
        /// their XML-safe words gt, ge, lt, le, eq and ne (any case). An unknown op fails.
        /// </summary>
        public static bool EvaluateCondition(string op, float value, float threshold)
        {
            switch ((op ?? string.Empty).Trim().ToLowerInvariant())
            {
                case ">":
                case "gt":
                    return value > threshold;
                case ">=":
                case "ge":
                    return value >= threshold;
                case "<":
                case "lt":
                    return value < threshold;
                case "<=":
                case "le":
                    return value <= threshold;
                case "==":
                case "=":
                case "eq":
                    return Math.Abs(value - threshold) < 0.0001f;
                case "!=":
                case "ne":
                    return Math.Abs(value - threshold) >= 0.0001f;
                default:
                    return false;
            }
        }

        private static float Flag(bool value)
        {
            return value ? 1f : 0f;
        }
    }
}
