/*
 * Answers questions about gang spots from GangSpotStore: who owns them, how near they are, and
 * which gangs are rivals. Spot ownership comes from the injected owner delegate rather than from
 * the spot itself, and friendliness and gang activity are injected too. Most queries scan all
 * spots or only one zone's spots, keeping the strictly nearest match, so on equal distances the
 * first spot the store yields wins. The TryFindEnemySpot overloads narrow down to
 * TryFindEnemySpotInRange, which holds the search.
 */
using System;
using System.Collections.Generic;
using GTA.Math;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using Localization;

namespace ActionDispatch
{
    /// <summary>Looks up gang spots by ownership, distance and rivalry.</summary>
    internal sealed class GangSpotFinder
    {
        private readonly Config _config;
        /// <summary>
        /// Maps a spot id to its current owner; GangId.None means unowned.
        /// </summary>
        private readonly Func<string, GangId> _getSpotOwner;
        private readonly Func<GangId, GangId, bool> _areFriendly;
        private readonly Func<GangId, bool> _isGangActive;

        /// <summary>
        /// Read on every use, so config changes take effect on the next query.
        /// </summary>
        private TerritoryConfig Territory => _config.Territory;

        /// <summary>
        /// The three delegates are required and throw ArgumentNullException when null.
        /// </summary>
        public GangSpotFinder(Config config, Func<string, GangId> getSpotOwner, Func<GangId, GangId, bool> areFriendly, Func<GangId, bool> isGangActive)
        {
            _config = config;
            _getSpotOwner = getSpotOwner ?? throw new ArgumentNullException(StringTable.bbK());
            _areFriendly = areFriendly ?? throw new ArgumentNullException(StringTable.bbk());
            _isGangActive = isGangActive ?? throw new ArgumentNullException(StringTable.bbc());
        }

        private GangId OwnerOf(string spotId) => _getSpotOwner(spotId);

        private bool AreFriendly(GangId first, GangId second) => _areFriendly(first, second);

        private bool IsGangActive(GangId gang) => _isGangActive(gang);

        /// <summary>
        /// Returns the nearest spot in the zone that has a recorded previous owner and a current
        /// owner, or null.
        /// </summary>
        public GangSpot NearestClaimedSpot(string zone, Vector3 position)
        {
            // A claim radius of zero or less turns this lookup off.
            if (Territory.SpotClaimRadius <= 0f)
                return null;

            GangSpot best = null;
            // Starting at the radius with a strict comparison means only spots closer than the
            // radius can win; a spot exactly at it is ignored.
            float bestDistance = Territory.SpotClaimRadius;
            foreach (GangSpot spot in GangSpotStore.GetSpotsForZone(zone))
            {
                if (!string.IsNullOrEmpty(spot.PreviousOwner) && OwnerOf(spot.SpotId) != GangId.None)
                {
                    float distance = spot.GetCenter().DistanceTo(position);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = spot;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// An empty zone or GangId.None gives 0 without scanning.
        /// </summary>
        public int CountSpotsInZone(string zone, GangId gang)
        {
            if (string.IsNullOrEmpty(zone) || gang == GangId.None)
                return 0;

            int count = 0;
            foreach (GangSpot spot in GangSpotStore.GetSpotsForZone(zone))
            {
                if (OwnerOf(spot.SpotId) == gang)
                    count++;
            }
            return count;
        }

        public int CountSpotsOwned(GangId gang)
        {
            if (gang == GangId.None)
                return 0;

            int count = 0;
            foreach (GangSpot spot in GangSpotStore.GetAllSpots())
            {
                if (OwnerOf(spot.SpotId) == gang)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Stops at the first owned spot instead of counting them all.
        /// </summary>
        public bool OwnsAnySpot(GangId gang)
        {
            if (gang == GangId.None)
                return false;

            foreach (GangSpot spot in GangSpotStore.GetAllSpots())
            {
                if (OwnerOf(spot.SpotId) == gang)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The two overloads below widen into TryFindEnemySpotInRange with minDistance 0 and no
        /// upper bound.
        /// </summary>
        public bool TryFindEnemySpotPosition(GangId gang, Vector3 origin, out Vector3 position)
        {
            return TryFindEnemySpot(gang, origin, out GangSpot _, out position);
        }

        public bool TryFindEnemySpot(GangId gang, Vector3 origin, out GangSpot spot, out Vector3 position)
        {
            return TryFindEnemySpotMinDistance(gang, origin, 0f, out spot, out position);
        }

        public bool TryFindEnemySpotMinDistance(GangId gang, Vector3 origin, float minDistance, out GangSpot spot, out Vector3 position)
        {
            return TryFindEnemySpotInRange(gang, origin, minDistance, float.MaxValue, out spot, out position);
        }

        /// <summary>
        /// An enemy spot here is any spot owned by a gang other than the given one; friendliness is
        /// not checked, unlike TryFindEnemySpotExcluding.
        /// </summary>
        public bool TryFindEnemySpotInRange(GangId gang, Vector3 origin, float minDistance, float maxDistance, out GangSpot spot, out Vector3 position)
        {
            spot = null;
            position = Vector3.Zero;
            float bestDistance = float.MaxValue;
            bool found = false;
            foreach (GangSpot candidate in GangSpotStore.GetAllSpots())
            {
                GangId owner = OwnerOf(candidate.SpotId);
                if (owner != GangId.None && owner != gang)
                {
                    float distance = candidate.GetCenter().DistanceTo(origin);
                    // Both bounds are inclusive. For example, with min 50 and max 200 and spots at
                    // 30, 120 and 90, the spot at 90 is chosen.
                    if (distance >= minDistance && distance <= maxDistance && distance < bestDistance)
                    {
                        bestDistance = distance;
                        spot = candidate;
                        position = candidate.GetCenter();
                        found = true;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Finds the nearest spot owned by a gang that is neither this gang nor friendly to it,
        /// skipping excluded ids. A null exclusion set skips nothing.
        /// </summary>
        public bool TryFindEnemySpotExcluding(GangId gang, Vector3 origin, ICollection<string> excludedSpotIds, out Vector3 position, out GangId owner, out string spotId)
        {
            position = Vector3.Zero;
            owner = GangId.None;
            spotId = null;
            float bestDistance = float.MaxValue;
            bool found = false;
            foreach (GangSpot spot in GangSpotStore.GetAllSpots())
            {
                GangId spotOwner = OwnerOf(spot.SpotId);
                if (spotOwner != GangId.None && spotOwner != gang && !AreFriendly(gang, spotOwner))
                {
                    if (excludedSpotIds == null || !excludedSpotIds.Contains(spot.SpotId))
                    {
                        float distance = spot.GetCenter().DistanceTo(origin);
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            position = spot.GetCenter();
                            owner = spotOwner;
                            spotId = spot.SpotId;
                            found = true;
                        }
                    }
                }
            }

            // Logs either the chosen spot or the size of the exclusion set.
            DebugUtils.Log(_config, found
                ? string.Format(StringTable.bbl(), spotId, owner, bestDistance)
                : string.Format(StringTable.bbL(), excludedSpotIds != null ? excludedSpotIds.Count : 0));
            return found;
        }

        /// <summary>
        /// Rivalry requires both gangs to be active and different.
        /// </summary>
        public bool HasRivalry(GangId first, GangId second)
        {
            if (!IsGangActive(first) || !IsGangActive(second) || first == second)
                return false;

            List<(string, string, int)> rivalries = Territory.RivalryDefaults;
            if (rivalries == null || rivalries.Count == 0)
                return false;

            string firstRef = first.Ref;
            string secondRef = second.Ref;
            foreach ((string, string, int) rivalry in rivalries)
            {
                // Entries with a third value of zero or less are ignored. The gang refs match
                // case-insensitively and in either order, so a pair listed as (X, Y) also matches
                // (Y, X).
                if (rivalry.Item3 > 0)
                {
                    bool forward = string.Equals(rivalry.Item1, firstRef, StringComparison.OrdinalIgnoreCase) && string.Equals(rivalry.Item2, secondRef, StringComparison.OrdinalIgnoreCase);
                    bool backward = string.Equals(rivalry.Item1, secondRef, StringComparison.OrdinalIgnoreCase) && string.Equals(rivalry.Item2, firstRef, StringComparison.OrdinalIgnoreCase);
                    if (forward || backward)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The radius check is inclusive, so a spot exactly at SpotMatchRadius passes here but is
        /// not picked by NearestOwnedSpot, which compares strictly.
        /// </summary>
        public bool HasOwnedSpotNearby(string zone, Vector3 position, GangId gang, float radius)
        {
            if (gang == GangId.None || radius <= 0f)
                return false;

            foreach (GangSpot spot in GangSpotStore.GetSpotsForZone(zone))
            {
                if (OwnerOf(spot.SpotId) == gang && spot.GetCenter().DistanceTo(position) <= radius)
                    return true;
            }
            return false;
        }

        public bool HasOwnedSpotWithinConfigRadius(string zone, Vector3 position, GangId gang)
        {
            return HasOwnedSpotNearby(zone, position, gang, Territory.SpotMatchRadius);
        }

        /// <summary>
        /// Ignores ownership entirely; returns null when the store has no spots.
        /// </summary>
        public string NearestSpotId(Vector3 position)
        {
            string best = null;
            float bestDistance = float.MaxValue;
            foreach (GangSpot spot in GangSpotStore.GetAllSpots())
            {
                float distance = spot.GetCenter().DistanceTo(position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = spot.SpotId;
                }
            }
            return best;
        }

        /// <summary>
        /// Returns null when the gang owns no spot in the zone closer than SpotMatchRadius.
        /// </summary>
        public GangSpot NearestOwnedSpot(string zone, Vector3 position, GangId gang)
        {
            if (gang == GangId.None)
                return null;

            GangSpot best = null;
            float bestDistance = Territory.SpotMatchRadius;
            foreach (GangSpot spot in GangSpotStore.GetSpotsForZone(zone))
            {
                if (OwnerOf(spot.SpotId) == gang)
                {
                    float distance = spot.GetCenter().DistanceTo(position);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = spot;
                    }
                }
            }
            return best;
        }
    }
}
