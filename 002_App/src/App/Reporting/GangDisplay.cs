using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Models;

namespace App.Reporting
{
    /// <summary>
    /// The name a gang is shown under in messages.
    /// </summary>
    internal static class GangDisplay
    {
        /// <summary>
        /// The gang's RefName from its loadout; the enum name when it has no loadout or a blank
        /// RefName.
        /// </summary>
        public static string GetName(Config config, GangId gang)
        {
            if (config?.GangLoadouts != null && config.GangLoadouts.TryGetValue(gang, out GangProfile profile) && profile != null && !string.IsNullOrWhiteSpace(profile.RefName))
            {
                return profile.RefName;
            }

            return gang.ToString();
        }
    }
}
