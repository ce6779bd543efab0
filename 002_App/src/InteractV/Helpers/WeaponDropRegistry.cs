/*
 * Keeps a static list of weapons dropped by peds so that other peds can find and claim them. Each
 * registration records the drop position, the weapon, a nearby matching pickup prop if one is
 * found, the game time, and an optional owning Interaction and expected claimant. Claim methods
 * choose an entry by distance, or by rank and then distance, and stamp it with the claimant's
 * handle. Peek methods report the same kind of result without stamping. ReleaseClaim clears a
 * ped's claims and CompleteClaim drops its entries. Most lookups call PruneEntries first, so
 * expiry happens lazily during queries. The cleanup methods also delete the pickup props.
 */
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Models;

namespace InteractV.Helpers
{
    public static class WeaponDropRegistry
    {
        /// <summary>
        /// Unclaimed ordinary drops older than this are removed while persistent lifetime is off.
        /// </summary>
        private const int PickupLifetimeMs = 8000;

        /// <summary>
        /// Maximum distance from the claimant that TryPickClaimable searches, for both claim and
        /// peek variants.
        /// </summary>
        private const float TutorialPickupProbeRadius = 12f;

        /// <summary>
        /// Radius around a drop position used to find a matching pickup prop.
        /// </summary>
        private const float PickupProbeRadius = 2.5f;

        /// <summary>
        /// When true, ordinary drops skip the fixed lifetime and are kept for as long as a pickup
        /// prop can be found for them.
        /// </summary>
        private static bool _persistentLifetimeEnabled;

        /// <summary>
        /// Age before persistent and death drops begin checking that their pickup still exists.
        /// </summary>
        private const int PersistentGraceMs = 2500;

        private sealed class DropEntry
        {
            public Vector3 Position;

            public WeaponHash Weapon;

            public Prop Pickup;

            public int SpawnTime;

            /// <summary>
            /// Zero means unclaimed; otherwise the handle of the ped holding the claim.
            /// </summary>
            public int ClaimantHandle;

            public Interaction Owner;

            /// <summary>
            /// Zero lets any ped claim the drop; otherwise only the ped with this handle can claim
            /// it.
            /// </summary>
            public int ExpectedClaimantHandle;

            public bool IsSceneDrop;

            public bool IsDeathDrop;
        }

        private static readonly List<DropEntry> Entries = new List<DropEntry>();

        public static void Register(Ped droppedBy, WeaponHash weapon, Config config = null)
        {
            // Only this entry point forwards a config, so the no-pickup log line is written for
            // ordinary drops only.
            if (droppedBy == null || !droppedBy.Exists()) return;
            if (weapon == WeaponHash.Unarmed) return;
            Register(droppedBy, weapon, null, null, false, config);
        }

        public static void RegisterSceneDrop(Interaction owner, Ped droppedBy, WeaponHash weapon, Ped expectedClaimant)
        {
            if (owner == null) return;
            if (droppedBy == null || !droppedBy.Exists()) return;
            if (weapon == WeaponHash.Unarmed) return;
            // isSceneDrop = true so the idle TTL never removes the entry.
            Register(droppedBy, weapon, owner, expectedClaimant, true);
        }

        public static void RegisterDeathDrop(Ped deadPed, WeaponHash weapon)
        {
            if (deadPed == null || !deadPed.Exists()) return;
            if (weapon == WeaponHash.Unarmed) return;
            // Death drops take the grace-and-pickup check in PruneEntries whatever the persistent
            // setting is.
            Register(deadPed, weapon, null, null, false, null, true);
        }

        private static void Register(
            Ped droppedBy,
            WeaponHash weapon,
            Interaction owner,
            Ped expectedClaimant,
            bool isSceneDrop,
            Config config = null,
            bool isDeathDrop = false)
        {
            // The search runs before the new entry is added, so only pickups already held by
            // earlier entries are excluded.
            Prop foundPickup = FindNearbyWeaponPickup(droppedBy.Position, weapon);

            if (foundPickup == null || !foundPickup.Exists())
            {
                if (config != null)
                {
                    DebugUtils.Log(config,
                        string.Format(InteractVStrings.WeaponDropRegistryNoPickupFound,
                            droppedBy.Handle, weapon));
                }

                // Register even without a pickup handle.
            }

            // The entry is added even with a null pickup. Position comes from the dropping ped,
            // not from the prop.
            Entries.Add(new DropEntry
            {
                Position = droppedBy.Position,
                Weapon = weapon,
                Pickup = foundPickup,
                SpawnTime = Game.GameTime,
                ClaimantHandle = 0,
                Owner = owner,
                ExpectedClaimantHandle = expectedClaimant != null && expectedClaimant.Exists() ? expectedClaimant.Handle : 0,
                IsSceneDrop = isSceneDrop,
                IsDeathDrop = isDeathDrop,
            });
        }

        // Pickups already tracked by another entry are skipped.
        private static Prop FindNearbyWeaponPickup(Vector3 dropPosition, WeaponHash weapon)
        {
            if (weapon == WeaponHash.Unarmed) return null;

            // When the model lookup yields 0, the model filter below is skipped and any pickup
            // object in range can match.
            uint modelHash = (uint)Function.Call<int>(Hash.GET_WEAPONTYPE_MODEL, (uint)weapon);

            Prop[] probe = World.GetNearbyPickupObjects(dropPosition, PickupProbeRadius);

            Prop best = null;
            // Starting at the probe radius discards anything farther away. With `>`, an equal
            // distance replaces the current best, so the later candidate wins a tie.
            float bestDist = PickupProbeRadius;
            foreach (Prop candidate in probe)
            {
                if (candidate == null || !candidate.Exists()) continue;

                if (modelHash != 0 && candidate.Model.Hash != (int)modelHash) continue;
                if (IsEntryDropPickup(candidate)) continue;

                float dist = candidate.Position.DistanceTo(dropPosition);
                if (dist > bestDist) continue;

                bestDist = dist;
                best = candidate;
            }

            return best;
        }

        /// <summary>
        /// Linear scan comparing handles with every entry's live pickup.
        /// </summary>
        private static bool IsEntryDropPickup(Prop candidate)
        {
            if (candidate == null || !candidate.Exists()) return false;
            foreach (DropEntry entry in Entries)
            {
                if (entry.Pickup != null && entry.Pickup.Exists()
                    && entry.Pickup.Handle == candidate.Handle)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsPickupClaimedByOtherPed(Prop pick, Ped claimant)
        {
            // Returns true only when a tracked entry for this prop is claimed by a different ped.
            // With a null claimant the id is 0, so any claimed entry counts.
            if (pick == null || !pick.Exists()) return false;
            int claimantId = claimant != null && claimant.Exists() ? claimant.Handle : 0;
            foreach (DropEntry entry in Entries)
            {
                if (entry.Pickup == null || !entry.Pickup.Exists()) continue;
                if (entry.Pickup.Handle != pick.Handle) continue;
                if (entry.ClaimantHandle == 0 || entry.ClaimantHandle == claimantId) continue;
                return true;
            }
            return false;
        }

        public static bool TryClaimNearest(Ped claimant, out Vector3 position, out WeaponHash weapon, out Prop pickup)
        {
            return TryClaimNearest(claimant, null, 0, out position, out weapon, out pickup);
        }

        public static bool TryClaimNearest(Ped claimant, System.Predicate<WeaponHash> weaponFilter, out Vector3 position, out WeaponHash weapon, out Prop pickup)
        {
            return TryClaimNearest(claimant, weaponFilter, 0, out position, out weapon, out pickup);
        }

        // minEntryAgeMs skips drops younger than this.
        public static bool TryClaimNearest(Ped claimant, System.Predicate<WeaponHash> weaponFilter, int minEntryAgeMs, out Vector3 position, out WeaponHash weapon, out Prop pickup)
        {
            // The claim is stamped only after a candidate is found. Claims this ped already holds
            // are not released, so one ped can hold several claims.
            if (!TryPickClaimable(claimant, weaponFilter, minEntryAgeMs, out DropEntry best, out position, out weapon, out pickup))
            {
                return false;
            }

            best.ClaimantHandle = claimant.Handle;
            return true;
        }

        // Non-claiming variants: inspect the best candidate without claiming it.
        public static bool PeekNearest(Ped claimant, out Vector3 position, out WeaponHash weapon, out Prop pickup)
        {
            // The chosen entry is discarded, so nothing is stamped.
            return TryPickClaimable(claimant, null, 0, out _, out position, out weapon, out pickup);
        }

        public static bool PeekNearest(Ped claimant, System.Predicate<WeaponHash> weaponFilter, out Vector3 position, out WeaponHash weapon, out Prop pickup)
        {
            return PeekNearest(claimant, weaponFilter, 0, out position, out weapon, out pickup);
        }

        public static bool PeekNearest(Ped claimant, System.Predicate<WeaponHash> weaponFilter, int minEntryAgeMs, out Vector3 position, out WeaponHash weapon, out Prop pickup)
        {
            return TryPickClaimable(claimant, weaponFilter, minEntryAgeMs, out _, out position, out weapon, out pickup);
        }

        // Targeted claim for a specific point rather than the nearest drop.
        public static bool TryClaimAt(Ped claimant, Vector3 position, out Vector3 dropPosition, out WeaponHash weapon, out Prop pickup, float radius = 3f)
        {
            // Distance is measured from the given point, not from the claimant, within a radius
            // that defaults to 3.
            dropPosition = Vector3.Zero;
            weapon = WeaponHash.Unarmed;
            pickup = null;

            if (claimant == null || !claimant.Exists()) return false;
            PruneEntries();

            DropEntry best = null;
            float bestDist = radius;
            foreach (DropEntry entry in Entries)
            {
                if (!IsClaimableFor(entry, claimant)) continue;
                float dist = position.DistanceTo(entry.Position);
                if (dist > bestDist) continue;
                bestDist = dist;
                best = entry;
            }

            if (best == null) return false;

            best.ClaimantHandle = claimant.Handle;
            dropPosition = best.Position;
            weapon = best.Weapon;
            pickup = best.Pickup;
            return true;
        }

        // Non-claiming peek: what's the unclaimed weapon nearest a point, if any?
        public static bool PeekAt(Vector3 position, out WeaponHash weapon, float radius = 3f)
        {
            // Considers only unclaimed entries and ignores ExpectedClaimantHandle, so it can
            // report a drop reserved for another ped.
            weapon = WeaponHash.Unarmed;
            PruneEntries();

            DropEntry best = null;
            float bestDist = radius;
            foreach (DropEntry entry in Entries)
            {
                if (entry == null || entry.ClaimantHandle != 0) continue;
                float dist = position.DistanceTo(entry.Position);
                if (dist > bestDist) continue;
                bestDist = dist;
                best = entry;
            }

            if (best == null) return false;
            weapon = best.Weapon;
            return true;
        }

        /// <summary>
        /// Shared by the claim and peek variants. It searches within 12 of the claimant, and a null
        /// filter accepts every weapon.
        /// </summary>
        private static bool TryPickClaimable(Ped claimant, System.Predicate<WeaponHash> weaponFilter, int minEntryAgeMs, out DropEntry best, out Vector3 position, out WeaponHash weapon, out Prop pickup)
        {
            best = null;
            position = Vector3.Zero;
            weapon = WeaponHash.Unarmed;
            pickup = null;

            if (claimant == null || !claimant.Exists()) return false;

            PruneEntries();

            int now = Game.GameTime;
            DropEntry candidate = null;
            float bestDist = TutorialPickupProbeRadius;
            foreach (DropEntry entry in Entries)
            {
                if (!IsClaimableFor(entry, claimant)) continue;
                // With a minimum age of 1000, an entry spawned at 9500 is skipped at time 10200
                // because its age is 700.
                if (minEntryAgeMs > 0 && now - entry.SpawnTime < minEntryAgeMs) continue;
                if (weaponFilter != null && !weaponFilter(entry.Weapon)) continue;

                float dist = claimant.Position.DistanceTo(entry.Position);
                if (dist > bestDist) continue;

                bestDist = dist;
                candidate = entry;
            }

            if (candidate == null) return false;

            best = candidate;
            position = candidate.Position;
            weapon = candidate.Weapon;
            pickup = candidate.Pickup;
            return true;
        }

        /// <summary>
        /// Clears every claim stamped with this handle without checking Exists, so claims held by a
        /// deleted ped can still be released.
        /// </summary>
        public static void ReleaseClaim(Ped claimant)
        {
            if (claimant == null) return;

            int claimantId = claimant.Handle;

            foreach (DropEntry entry in Entries)
            {
                if (entry.ClaimantHandle != claimantId) continue;
                entry.ClaimantHandle = 0;
            }
        }

        public static void CompleteClaim(Ped claimant)
        {
            if (claimant == null) return;

            int claimantId = claimant.Handle;

            // Entries are removed without deleting their props, since the claimant is expected to
            // have taken the pickup.
            Entries.RemoveAll(e => e.ClaimantHandle == claimantId);
        }

        /// <summary>
        /// Each entry's own prop is deleted if it still exists. Otherwise a nearby search runs, and
        /// because the list is still full at that point, that search can only return props no entry
        /// tracks.
        /// </summary>
        public static void CleanupAll()
        {
            foreach (DropEntry entry in Entries)
            {
                Prop toDelete = (entry.Pickup != null && entry.Pickup.Exists())
                    ? entry.Pickup
                    : FindNearbyWeaponPickup(entry.Position, entry.Weapon);

                if (toDelete != null && toDelete.Exists()) toDelete.Delete();
            }
            Entries.Clear();
        }

        // Removes and deletes only this owner's drops.
        public static void CleanupSceneDrops(Interaction owner)
        {
            if (owner == null) return;

            // Iterates backward so that RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                DropEntry entry = Entries[i];
                if (!ReferenceEquals(entry.Owner, owner)) continue;

                Prop toDelete = (entry.Pickup != null && entry.Pickup.Exists())
                    ? entry.Pickup
                    : FindNearbyWeaponPickup(entry.Position, entry.Weapon);

                if (toDelete != null && toDelete.Exists()) toDelete.Delete();

                Entries.RemoveAt(i);
            }
        }

        private static bool IsClaimableFor(DropEntry entry, Ped claimant)
        {
            // An entry is claimable when it is unclaimed or already claimed by this ped, and when
            // it has no expected claimant or this ped is that claimant.
            if (entry == null || claimant == null || !claimant.Exists()) return false;
            if (entry.ClaimantHandle != 0 && entry.ClaimantHandle != claimant.Handle) return false;
            if (entry.ExpectedClaimantHandle != 0 && entry.ExpectedClaimantHandle != claimant.Handle) return false;
            return true;
        }

        // Nearest claimable drop in radius, scored by weaponRank (higher wins) with distance as the
        // tiebreak. Doesn't release other claims.
        public static bool TryClaimBestNear(Ped claimant, Vector3 position, float radius,
            System.Func<WeaponHash, int> weaponRank,
            out Vector3 dropPosition, out WeaponHash weapon, out Prop pickup)
        {
            dropPosition = Vector3.Zero;
            weapon = WeaponHash.Unarmed;
            pickup = null;

            // Rank outranks distance: a rank-3 drop at 2.0 beats a rank-1 drop at 0.5, and between
            // equal ranks the nearer one wins. A null rank function scores every entry 0, which
            // gives a plain nearest search.
            if (claimant == null || !claimant.Exists()) return false;

            PruneEntries();

            DropEntry best = null;
            int bestRank = int.MinValue;
            float bestDist = radius;
            foreach (DropEntry entry in Entries)
            {
                if (!IsClaimableFor(entry, claimant)) continue;
                float dist = position.DistanceTo(entry.Position);
                if (dist > radius) continue;

                int rank = weaponRank != null ? weaponRank(entry.Weapon) : 0;
                if (rank > bestRank || (rank == bestRank && dist < bestDist))
                {
                    bestRank = rank;
                    bestDist = dist;
                    best = entry;
                }
            }

            if (best == null) return false;

            best.ClaimantHandle = claimant.Handle;
            dropPosition = best.Position;
            weapon = best.Weapon;
            pickup = best.Pickup;
            return true;
        }

        public static void SetPersistentLifetime(bool enabled)
        {
            // Takes effect at the next PruneEntries call and applies to entries that already
            // exist.
            _persistentLifetimeEnabled = enabled;
        }

        private static void PruneEntries()
        {
            // Claimed entries and scene drops are never pruned here; scene drops leave only
            // through CompleteClaim or the cleanup methods.
            int now = Game.GameTime;

            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                DropEntry entry = Entries[i];

                if (entry.ClaimantHandle != 0) continue;
                if (entry.IsSceneDrop) continue;

                if (!_persistentLifetimeEnabled && !entry.IsDeathDrop)
                {
                    // With a spawn time of 1000, the entry survives at 9000 (age 8000) and is
                    // removed at 9001.
                    if (now - entry.SpawnTime > PickupLifetimeMs)
                    {
                        Entries.RemoveAt(i);
                    }
                    continue;
                }

                // During the first 2500 ms, persistent and death entries are kept whether or not a
                // pickup exists.
                if (now - entry.SpawnTime >= PersistentGraceMs)
                {
                    if (entry.Pickup == null || !entry.Pickup.Exists())
                    {
                        // A lost prop is replaced by any untracked pickup of the same model within
                        // 2.5, which may be a different object.
                        entry.Pickup = FindNearbyWeaponPickup(entry.Position, entry.Weapon);
                    }

                    // An entry that still has no pickup after the grace period is removed.
                    if (entry.Pickup == null || !entry.Pickup.Exists())
                    {
                        Entries.RemoveAt(i);
                    }
                }
            }
        }
    }
}
