using System;
using System.Collections.Generic;
using InteractAI.Models;

namespace InteractV.Runtime
{
    /// <summary>
    /// The loaded behaviour profiles by name (ignoring case), behind <see cref="BehaviorProfileLoader"/>.
    /// </summary>
    public static class ProfileCache
    {
        private static readonly Dictionary<string, BehaviorProfile> profiles =
            new Dictionary<string, BehaviorProfile>(StringComparer.OrdinalIgnoreCase);

        public static int GetCount()
        {
            return profiles.Count;
        }

        /// <summary>A later profile of the same name replaces the earlier one; a blank name or a null profile is ignored.</summary>
        public static void Set(string name, BehaviorProfile profile)
        {
            if (string.IsNullOrWhiteSpace(name) || profile == null)
                return;
            profiles[name] = profile;
        }

        /// <summary>The profile of that name, or null.</summary>
        public static BehaviorProfile Get(string name)
        {
            return name != null && profiles.TryGetValue(name, out var profile) ? profile : null;
        }

        /// <summary>
        /// The ally directives of the named phase of the named profile; empty when either is unknown.
        /// </summary>
        public static List<AllyDirective> GetPhaseAllies(string profileName, string phaseName)
        {
            var phase = Get(profileName)?.GetPhase(phaseName);
            return phase != null ? new List<AllyDirective>(phase.Allies) : new List<AllyDirective>();
        }

        /// <summary>The profile's flee end distance when it sets a positive one, otherwise fallback.</summary>
        public static float GetFleeNoTargetEndDistance(string profileName, float fallback)
        {
            var profile = Get(profileName);
            return profile != null && profile.FleeNoTargetEndDistance > 0f ? profile.FleeNoTargetEndDistance : fallback;
        }

        public static void Clear()
        {
            profiles.Clear();
        }
    }
}
