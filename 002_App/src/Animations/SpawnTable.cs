/*
 * Holds a fixed table of eight DiveProfile entries, built once, and answers which of them cover a
 * given value and which one to pick at random. Each range query uses either the target bounds or
 * the limit bounds of each profile. Overloads without a list fall back to the shared table.
 * Lookups by id and the spawnable list return clones with per-id tuning loaded, while Entries and
 * the range queries use the shared profiles without LoadTuning.
 */
using System;
using GTA.Math;

namespace Animations
{
    internal static class SpawnTable
    {
        public const float UpperBoundOffset = 8f;
        public const float LowerBoundOffset = -8f;
        public const int SpawnFlags = 786432;
        public const int BlockFlags = 4194304;
        public const float DefaultHeadingOffset = 0.0f;
        public const float ShortStepLength = 0.45f;
        public const float WideRangeMax = 2f;
        public const float NarrowRangeMax = 1.95f;
        public const bool IsEnabledByDefault = true;
        public const int DefaultWeight = 1;

        /// <summary>
        /// Exposes the shared array itself as a read-only list, without tuning applied.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<DiveProfile> Entries
        {
            get { return entries; }
        }

        /// <summary>
        /// These overloads default to the target bounds and the shared table.
        /// </summary>
        public static bool IsInAnyRange(float value)
        {
            return IsInAnyRange(value, false, Entries);
        }

        public static bool IsInAnyRange(float value, bool useLimits)
        {
            return IsInAnyRange(value, useLimits, Entries);
        }

        public static bool IsInAnyRange(float value, System.Collections.Generic.IReadOnlyList<DiveProfile> profiles)
        {
            return IsInAnyRange(value, false, profiles);
        }

        /// <summary>
        /// Bounds are inclusive, and useLimits switches to LowLimit/HighLimit. An empty list
        /// returns false.
        /// </summary>
        public static bool IsInAnyRange(float value, bool useLimits, System.Collections.Generic.IReadOnlyList<DiveProfile> profiles)
        {
            for (int i = 0; i < profiles.Count; i++)
            {
                float min = useLimits ? profiles[i].LowLimit : profiles[i].LowTarget;
                float max = useLimits ? profiles[i].HighLimit : profiles[i].HighTarget;
                if (value >= min && value <= max) return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same defaults as IsInAnyRange: target bounds and the shared table unless others
        /// are given.
        /// </summary>
        public static DiveProfile PickWeightedEntry(float value, Random rng)
        {
            return PickWeightedEntry(value, false, rng, Entries);
        }

        public static DiveProfile PickWeightedEntry(float value, bool useLimits, Random rng)
        {
            return PickWeightedEntry(value, useLimits, rng, Entries);
        }

        public static DiveProfile PickWeightedEntry(float value, Random rng, System.Collections.Generic.IReadOnlyList<DiveProfile> profiles)
        {
            return PickWeightedEntry(value, false, rng, profiles);
        }

        /// <summary>
        /// Each matching profile is weighted by its Revision, counted as at least 1. A second pass
        /// subtracts weights from a random number below the total until it goes negative. For
        /// example, with matches weighted 1 and 3 the total is 4: a draw of 0 picks the first and 1
        /// to 3 pick the second. Returns null when nothing matches, including for an empty list.
        /// </summary>
        public static DiveProfile PickWeightedEntry(float value, bool useLimits, Random rng, System.Collections.Generic.IReadOnlyList<DiveProfile> profiles)
        {
            int totalWeight = 0;
            for (int i = 0; i < profiles.Count; i++)
            {
                float min = useLimits ? profiles[i].LowLimit : profiles[i].LowTarget;
                float max = useLimits ? profiles[i].HighLimit : profiles[i].HighTarget;
                if (value >= min && value <= max)
                {
                    totalWeight += Math.Max(1, profiles[i].Revision);
                }
            }

            if (totalWeight == 0) return null;
            int r = rng.Next(0, totalWeight);
            for (int i = 0; i < profiles.Count; i++)
            {
                float min = useLimits ? profiles[i].LowLimit : profiles[i].LowTarget;
                float max = useLimits ? profiles[i].HighLimit : profiles[i].HighTarget;
                if (value >= min && value <= max)
                {
                    r -= Math.Max(1, profiles[i].Revision);
                    if (r < 0) return profiles[i];
                }
            }
            return profiles[profiles.Count - 1];
        }

        /// <summary>
        /// Ids are 1-based, so the valid range is 1 to the entry count, and anything outside it
        /// returns null.
        /// </summary>
        public static DiveProfile GetEntryById(int id)
        {
            if (id >= 1 && id <= entries.Length) return CloneEntry(id);
            return null;
        }

        /// <summary>
        /// Builds a tuned clone of every entry and keeps those with AllowDive set, in table order.
        /// </summary>
        public static System.Collections.Generic.List<DiveProfile> GetSpawnableEntries()
        {
            System.Collections.Generic.List<DiveProfile> spawnable = new System.Collections.Generic.List<DiveProfile>(entries.Length);
            for (int i = 0; i < entries.Length; i++)
            {
                DiveProfile entry = CloneEntry(i + 1);
                if (entry.AllowDive) spawnable.Add(entry);
            }
            return spawnable;
        }

        /// <summary>
        /// The 1-based id maps to array index id - 1, and the same id is passed to LoadTuning.
        /// </summary>
        private static DiveProfile CloneEntry(int id)
        {
            DiveProfile entry = entries[id - 1].Clone();
            entry.LoadTuning(id);
            return entry;
        }

        private static DiveProfile[] CreateEntries()
        {
            return new[]
            {
                new DiveProfile(Localization.StringTable.aGf(), Localization.StringTable.aGG(), Localization.StringTable.aGg(), Localization.StringTable.aGH(), 0f, 1f, null, null),
                new DiveProfile(Localization.StringTable.aGh(), Localization.StringTable.aGI(), Localization.StringTable.aGi(), Localization.StringTable.aGJ(), 0.8f, 1.8f, null, null),
                new DiveProfile(Localization.StringTable.aGj(), Localization.StringTable.aGI(), Localization.StringTable.aGK(), Localization.StringTable.aGH(), 0.8f, 1.8f, null, null),
                new DiveProfile(Localization.StringTable.aGk(), Localization.StringTable.aGI(), Localization.StringTable.aGg(), Localization.StringTable.aGL(), 0.8f, 1.8f, null, null),
                new DiveProfile(Localization.StringTable.aGl(), Localization.StringTable.aGM(), Localization.StringTable.aGg(), Localization.StringTable.aGm(), 0.8f, 1.8f, null, null),
                new DiveProfile(Localization.StringTable.aGN(), Localization.StringTable.aGn(), Localization.StringTable.aGO(), Localization.StringTable.aGo(), 1f, 2f, null, null),
                new DiveProfile(Localization.StringTable.aGP(), Localization.StringTable.aGn(), Localization.StringTable.aGp(), Localization.StringTable.aGQ(), 1f, 2f, null, null),
                new DiveProfile(Localization.StringTable.aGq(), Localization.StringTable.aGn(), Localization.StringTable.aGg(), Localization.StringTable.aGo(), 1f, 2.2f, null, null)
            };
        }

        /// <summary>
        /// Built once when the type initializes, and ids follow this array order.
        /// </summary>
        private static readonly DiveProfile[] entries = CreateEntries();
    }
}
