using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Models;

namespace App.MilitaryPatrols
{
    /// <summary>
    /// Names a gang for messages and logs.
    /// </summary>
    internal static class GangDebugMapper
    {
        /// <summary>
        /// The gang profile's reference name, or the gang's own reference when the config lists
        /// no profile (or one without a name) for it.
        /// </summary>
        public static string GetGangRefName(Config config, GangId gang)
        {
            GangProfile profile = null;
            if (config?.GangLoadouts != null && config.GangLoadouts.TryGetValue(gang, out profile)
                && !string.IsNullOrWhiteSpace(profile?.RefName))
            {
                return profile.RefName.Trim();
            }

            return gang.Ref ?? string.Empty;
        }
    }
}
