using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using InteractV.Runtime;

namespace Support
{
    /// <summary>
    /// Finds props of a few tracked models near a point and plans attachments for them.
    /// </summary>
    internal static class PropSearch
    {
        // Tracked prop models.
        public static readonly HashSet<int> PropModelHashes = new HashSet<int>
        {
            (int)(uint)AtHashValue.FromString("v_ret_lm_mug01"),
            (int)(uint)AtHashValue.FromString("p_banknote_onedollar_s"),
            (int)(uint)AtHashValue.FromString("imp_prop_ship_01b_cargo_b")
        };

        /// <summary>Picks a random delay between the StateTuning min/max (inclusive).</summary>
        public static int PickRandomDelay(Random rng)
        {
            // The minimum is floored at 1 and the maximum at the minimum, so Next never gets an
            // inverted range; e.g. min 200, max 100 gives 200.
            int min = Math.Max(1, StateTuning.GetInt("interiorKitMinDelayMs"));
            int max = Math.Max(min, StateTuning.GetInt("interiorKitMaxDelayMs"));
            // Adding 1 makes the maximum reachable, since Random.Next excludes its upper bound.
            return rng.Next(min, max + 1);
        }

        /// <summary>
        /// Valid props near a point, probed within the StateTuning &quot;interiorKitProbeRange&quot;
        /// (capped by the given range). With needsCluster, returns the tracked-model props; otherwise
        /// returns the other props lying within &quot;interiorKitClusterRadius&quot; of a tracked one.
        /// Results are sorted by distance to the point.
        /// </summary>
        public static List<Prop> FindNearbyProps(Vector3 around, float range, bool needsCluster)
        {
            // The probe radius is the smaller of the tuning value and range, but never below 3;
            // e.g. tuning 10, range 2 gives 3.
            float probe = Math.Max(3f, Math.Min(StateTuning.Get("interiorKitProbeRange"), range));

            var nearby = World.GetNearbyProps(around, probe)
                .Where(p => p != null && p.Exists())
                .ToList();

            if (needsCluster)
            {
                return nearby
                    .Where(p => PropModelHashes.Contains(p.Model.Hash))
                    .OrderBy(p => p.Position.DistanceTo(around))
                    .ToList();
            }

            // Props near any tracked prop qualify, so with no tracked prop nearby the result is
            // empty.
            var kit = nearby.Where(p => PropModelHashes.Contains(p.Model.Hash)).ToList();
            // Radius floored at 1 so a zero or negative setting still matches neighbours.
            float clusterRadius = Math.Max(1f, StateTuning.Get("interiorKitClusterRadius"));
            return nearby
                .Where(p => !PropModelHashes.Contains(p.Model.Hash) && kit.Any(k => p.Position.DistanceTo(k.Position) <= clusterRadius))
                .OrderBy(p => p.Position.DistanceTo(around))
                .ToList();
        }

        /// <summary>
        /// Plans prop attachments around the target, up to the StateTuning &quot;interiorKitWarningKitCount&quot;:
        /// first the tracked-model props near the target (with a random timeout), then the other
        /// clustered props, ordered by distance to the actor (or the target when there is no actor).
        /// </summary>
        public static List<PropAttachment> BuildTargetList(Ped actor, Ped aimTarget, float range, Random rng)
        {
            var plan = new List<PropAttachment>();
            if (aimTarget == null || !aimTarget.Exists()) return plan;

            Vector3 b = aimTarget.Position;
            // At least one attachment is always allowed, even if the setting is zero or negative.
            int warningLimit = Math.Max(1, StateTuning.GetInt("interiorKitWarningKitCount"));

            var kit = FindNearbyProps(b, range, true);
            var clustered = FindNearbyProps(b, range, false);

            foreach (Prop p in kit.Take(warningLimit))
            {
                PropAttachment cue = new PropAttachment();
                cue.SetAttachedProp(p);
                // The prop handle doubles as the slot index and is used below to avoid planning
                // the same prop twice.
                cue.SetSlotIndex(p.Handle);
                cue.SetOffset(p.Position);
                // Timeout is drawn from 500 to 5000 ms inclusive; only tracked-model props get
                // one.
                cue.SetTimeoutMs(rng.Next(500, 5001));
                cue.SetRetryCount(PickRandomDelay(rng));
                plan.Add(cue);
            }

            // Clustered props are ranked by distance to the actor when one exists, otherwise to
            // the target.
            Vector3 anchor = (actor != null && actor.Exists()) ? actor.Position : b;

            foreach (Prop p in clustered.OrderBy(p => p.Position.DistanceTo(anchor)))
            {
                // Tracked props fill the plan first; clustered ones only use remaining slots.
                if (plan.Count >= warningLimit) break;
                if (plan.Any(pl => pl.GetSlotIndex() == p.Handle)) continue;
                PropAttachment cue = new PropAttachment();
                cue.SetAttachedProp(p);
                cue.SetSlotIndex(p.Handle);
                cue.SetOffset(p.Position);
                cue.SetRetryCount(PickRandomDelay(rng));
                plan.Add(cue);
            }

            return plan;
        }
    }
}
