using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using Localization;

namespace ActionDispatch
{
    /// <summary>
    /// Remembers where and when each ped was last seen so that repeat encounters can be skipped,
    /// and logs a summary of repeats and new records at most once per interval.
    /// </summary>
    internal sealed class EncounterTracker
    {
        private readonly Func<int> _getNow;
        private readonly Action<string> _logInfo;
        private int _totalSkips;
        private int _recordedCount;
        private int _nextSummaryAt;

        private const int SummaryIntervalMs = 60_000;

        private readonly Dictionary<int, (Vector3 Position, int Time)> _entries = new Dictionary<int, (Vector3 Position, int Time)>();

        /// <summary>
        /// Both delegates are required; a null one throws at construction rather than on the first
        /// encounter.
        /// </summary>
        public EncounterTracker(Func<int> getNow, Action<string> logInfo)
        {
            _getNow = getNow ?? throw new ArgumentNullException(nameof(getNow));
            _logInfo = logInfo ?? throw new ArgumentNullException(nameof(logInfo));
        }

        public int TrackedCount => _entries.Count;

        /// <param name="now">Current game time (ms).</param>
        /// <param name="windowMs">How long a recorded encounter counts as recent.</param>
        /// <param name="radius">How close the ped must still be to its recorded position.</param>
        public bool IsRecentEncounter(Ped ped, int now, int windowMs, float radius)
        {
            if (ped == null || !ped.Exists())
                return false;

            Vector3 position = ped.Position;
            // A ped counts as a repeat only if both tests hold: seen within the window and still
            // within the radius of where it was recorded. A ped that moved away is re-recorded
            // instead.
            if (_entries.TryGetValue(ped.Handle, out var entry) && now - entry.Time <= windowMs && entry.Position.DistanceTo(position) <= radius)
            {
                _totalSkips++;
                MaybeLogSummary(now);
                return true;
            }

            // Overwrites any older entry, so each handle keeps only its latest position and time,
            // and the window restarts from now.
            _entries[ped.Handle] = (position, now);
            _recordedCount++;
            MaybeLogSummary(now);
            return false;
        }

        public void Prune(int now, int maxAgeMs)
        {
            if (_entries.Count == 0)
                return;

            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, (Vector3 Position, int Time)> pair in _entries)
            {
                // Entries are dropped when too old or when the game no longer has an entity with
                // that handle, so a reused handle cannot match a ped that is gone.
                if (now - pair.Value.Time > maxAgeMs || !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, pair.Key))
                    stale.Add(pair.Key);
            }

            // Removal happens after the loop because a Dictionary cannot be changed while it is
            // being enumerated.
            foreach (int handle in stale)
                _entries.Remove(handle);
        }

        /// <summary>
        /// Leaves the summary schedule alone, so the next summary still comes at the time already
        /// set.
        /// </summary>
        public void Reset()
        {
            _entries.Clear();
            _totalSkips = 0;
            _recordedCount = 0;
        }

        private void MaybeLogSummary(int now)
        {
            // On the very first call _nextSummaryAt is 0, so the first summary is scheduled one
            // interval out rather than logged at once. If now is 0 or less this branch is skipped
            // and a summary is logged right away.
            if (now < _nextSummaryAt)
            {
                if (_nextSummaryAt == 0)
                    _nextSummaryAt = now + SummaryIntervalMs;
                return;
            }

            _nextSummaryAt = now + SummaryIntervalMs;
            _logInfo(string.Format(StringTable.bbJ(), _totalSkips) + string.Format(StringTable.bbj(), _recordedCount, _entries.Count));
            // The counters cover only the last interval; the tracked count in the summary is the
            // live total.
            _totalSkips = 0;
            _recordedCount = 0;
        }
    }
}
