using System.Collections.Generic;
using GTA.Math;
using InteractV.Helpers;
using InteractV.Models;
using System.Linq;
using System.Xml.Linq;
using App.PhoneSettings;

namespace InteractV.Runtime
{
    /// <summary>
    /// Loads a BehaviorProfile from an XML file or a parsed
    /// <see cref="XDocument"/>, and exposes the profile cache.
    /// </summary>
    public static class BehaviorProfileLoader
    {
        /// <summary>
        /// Count of cached profiles (diagnostics).
        /// </summary>
        public static int Count => ProfileCache.GetCount();

        /// <summary>
        /// Cache a profile by name.
        /// </summary>
        public static void Cache(string name, InteractAI.Models.BehaviorProfile profile)
            => ProfileCache.Set(name, profile);

        /// <summary>
        /// Look up a cached profile by name.
        /// </summary>
        public static InteractAI.Models.BehaviorProfile GetCached(string name)
            => ProfileCache.Get(name);

        /// <summary>
        /// Return the ally directives for the named phase of a cached profile.
        /// </summary>
        public static List<AllyDirective> GetPhaseAllies(string profileName, string phaseName)
            => ProfileCache.GetPhaseAllies(profileName, phaseName);

        /// <summary>
        /// Resolve the post-disperse flee end distance for a cached
        /// profile, or <paramref name="fallback"/> when none is known.
        /// </summary>
        public static float GetFleeNoTargetEndDistance(string profileName, float fallback)
            => ProfileCache.GetFleeNoTargetEndDistance(profileName, fallback);

        /// <summary>
        /// Clear the profile cache (emergency cleanup).
        /// </summary>
        public static void ClearCache()
            => ProfileCache.Clear();

        /// <summary>
        /// Load from a file path.
        /// </summary>
        public static InteractAI.Models.BehaviorProfile LoadFromXml(string xmlPath)
            => ProfileXmlReader.Load(xmlPath);

        /// <summary>
        /// Load from a parsed document (import entry point).
        /// </summary>
        public static InteractAI.Models.BehaviorProfile LoadFromXDocument(XDocument doc, string sourceName)
            => ProfileXmlReader.Load(doc, sourceName);
    }
}
