/*
 * Splits a dotted action type into a name, a suffix flag and a version number, and maps a few
 * names to chase, pursuit, tackle and get-up states. CreateState matches on the parsed name alone,
 * so extra dot segments do not change which state is chosen.
 */
using GTA;
using InteractV.Configuration;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using AmbulanceStates;
using Interactions3;

namespace ActionDispatch
{
    internal static class ActionRouter
    {
        public static ParsedAction Parse(string actionType)
        {
            var parsed = default(ParsedAction);
            // Null becomes an empty string, and Split always yields at least one element, so
            // parts[0] exists. Only the whole string is trimmed; inner segments keep their spaces.
            var parts = (actionType ?? string.Empty).ToUpperInvariant().Trim().Split('.');
            parsed.Name = parts[0];
            for (var i = 1; i < parts.Length; i++)
            {
                var part = parts[i];
                if (part == StringTable.TextSlot876())
                {
                    parsed.HasSuffix = true;
                }
                else if (part.Length >= 2 && part[0] == 'V' && int.TryParse(part.Substring(1), out var version))
                {
                    // A segment such as V2 sets Version to 2. A bare V, or a V followed by
                    // non-digits, is skipped, and a later version segment overwrites an earlier
                    // one.
                    parsed.Version = version;
                }
            }
            return parsed;
        }

        public static StateBase CreateState(Ped ped, Ped target, ActorAction action, StepDefinition stepDefinition, SceneContext context, Config config, string stepId, int durationMs)
        {
            var parsed = Parse(action.Type);
            var name = parsed.Name;

            if (name == StringTable.TextSlot3242())
                return new CopFootChaseState(ped, durationMs, target, config);

            if (name == StringTable.TextSlot989())
                return new CopFootChaseDuo(ped, durationMs, target, config, null, context, null, false, null, null);

            if (name == StringTable.TextSlot8344())
                return new CopFootPursuitState(ped, durationMs, target, config, false);

            if (name == StringTable.TextSlot890())
                return new CopDiveTackleAction(ped, durationMs, target, config, parsed.Version, true);

            if (name == StringTable.TextSlot3228())
                return new SuspectGetUpState(target, durationMs, config);

            return null;
        }

        public struct ParsedAction
        {
            public string Name;
            public bool HasSuffix;
            public int Version;
        }
    }
}
