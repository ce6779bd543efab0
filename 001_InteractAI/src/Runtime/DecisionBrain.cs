/*
 * Groups three float personality traits, aggression, fear and discipline, inside the static
 * DecisionBrain class.
 */
using InteractAI.Enums;
using InteractAI.Models;

namespace InteractAI.Runtime
{
    public static class DecisionBrain
    {
        public struct PersonalityTraits
        {
            public float Aggression;
            public float Fear;
            public float Discipline;
        }
    }
}
