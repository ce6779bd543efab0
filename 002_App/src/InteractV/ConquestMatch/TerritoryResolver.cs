using System;
using System.Linq;
using InteractV.Configuration;
using InteractV.Enums;

namespace InteractV.ConquestMatch
{
    /// <summary>
    /// Finds a gang's territory: the zone in which it owns the most spots, ties going to the zone
    /// name first in order.
    /// </summary>
    public sealed class TerritoryResolver
    {
        private readonly Config config;

        public TerritoryResolver(Config config)
        {
            this.config = config;
        }

        /// <summary>False, with territory null, for None, Civil or a gang that owns no spot in a zone.</summary>
        public bool TryResolve(GangId gang, out string territory)
        {
            territory = null;
            if (gang.IsNone || gang == GangId.Civil)
                return false;
            territory = GangSpotStore.GetAllSpots()
                .Where(spot => spot != null && !string.IsNullOrWhiteSpace(spot.Zone)
                    && string.Equals(spot.OwnerRefName, gang.Ref, StringComparison.OrdinalIgnoreCase))
                .GroupBy(spot => spot.Zone.Trim(), StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Key)
                .FirstOrDefault();
            return territory != null;
        }
    }
}
