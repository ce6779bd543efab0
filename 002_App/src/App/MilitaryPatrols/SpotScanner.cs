using GTA;
using GTA.Math;
using System;
using System.Collections.Generic;
using InteractV.Configuration;
using InteractV.Helpers;
using Localization;

namespace App.MilitaryPatrols
{
    /// <summary>
    /// Helpers for territory spot lookup and spawn clearance checks.
    /// </summary>
    internal sealed class SpotScanner
    {
        private readonly Func<Vector3, float, Ped[]> findPedsInRadius;
        private readonly float lookupRadius;
        private readonly float clearanceRadius;
        private readonly Action<string> marker;
        private int attempts;
        private int hostileBlocks;
        private int pedBlocks;
        /// <summary>
        /// Set once the warning is sent, so it fires at most once per scanner.
        /// </summary>
        private bool warned;

        // Log once if 90% of clearance attempts are blocked.
        private const float BlockedRatio = 0.90f;
        /// <summary>
        /// The ratio is not checked before 40 attempts. At exactly 40 attempts, 36 blocks (40 ×
        /// 0.9) is enough to warn.
        /// </summary>
        private const int MinAttempts = 40;

        public SpotScanner(Func<Vector3, float, Ped[]> FindPedsInRadius, float TerritoryLookupRadius, float PedClearanceRadius, Action<string> Marker)
        {
            findPedsInRadius = FindPedsInRadius ?? throw new ArgumentNullException(nameof(FindPedsInRadius));
            lookupRadius = TerritoryLookupRadius;
            clearanceRadius = PedClearanceRadius;
            marker = Marker ?? throw new ArgumentNullException(nameof(Marker));
        }

        /// <summary>
        /// Returns all spots whose center is within the lookup radius of origin. Optionally restrict
        /// to spots owned by ownerRefName (case-insensitive); pass null for any owner.
        /// Results are ordered closest first.
        /// </summary>
        public List<GangSpot> FindSpotsNear(Vector3 Origin, string OwnerRefName)
        {
            List<GangSpot> candidates = new List<GangSpot>();
            foreach (GangSpot spot in GangSpotStore.GetAllSpots())
            {
                if (spot == null || spot.Positions == null || spot.Positions.Count == 0)
                {
                    continue;
                }

                if (OwnerRefName != null && !string.Equals(spot.OwnerRefName, OwnerRefName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A center exactly at the lookup radius is kept.
                if (spot.GetCenter().DistanceTo(Origin) > lookupRadius)
                {
                    continue;
                }

                candidates.Add(spot);
            }

            // OrderBy is stable, so spots at equal distance keep their store order.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(candidates, spot => spot.GetCenter().DistanceTo(Origin)));
        }

        /// <summary>
        /// Returns whether a position is clear: not within the clearance radius of a hostile
        /// bucket center and free of living non-player peds outside the captured set.
        /// Blocked attempts are counted for the one-time saturation warning.
        /// </summary>
        public bool TryClaimArea(Vector3 Position, HashSet<int> CapturedHandleSet, List<Vector3> HostileBucketCenters)
        {
            // Every call counts, successes included, so the ratio is blocked calls over all calls.
            attempts++;
            // A null list skips the hostile check. A hostile hit returns before any ped query is
            // made.
            if (HostileBucketCenters != null && System.Linq.Enumerable.Any(HostileBucketCenters, center => center.DistanceTo(Position) <= clearanceRadius))
            {
                hostileBlocks++;
                WarnIfSaturated();
                return false;
            }

            Ped[] peds = findPedsInRadius(Position, clearanceRadius);
            foreach (Ped ped in peds)
            {
                // Dead peds, the player and peds that no longer exist never block a position.
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                {
                    continue;
                }

                // CapturedHandleSet must not be null once any ped reaches this check.
                if (CapturedHandleSet.Contains(ped.Handle))
                {
                    continue;
                }

                // The first blocking ped ends the scan and counts as one block.
                pedBlocks++;
                WarnIfSaturated();
                return false;
            }

            return true;
        }

        private void WarnIfSaturated()
        {
            if (warned || attempts < MinAttempts)
            {
                return;
            }

            int total = hostileBlocks + pedBlocks;
            if (total < attempts * BlockedRatio)
            {
                return;
            }

            warned = true;
            marker(string.Format(StringTable.bJs(), total, attempts) + string.Format(StringTable.bJT(), hostileBlocks, pedBlocks) + StringTable.bJt());
        }
    }
}
