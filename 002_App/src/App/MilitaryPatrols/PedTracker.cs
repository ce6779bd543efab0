using System.Collections.Generic;
using System.Linq;

using GTA;

using InteractV.Configuration;
using InteractV.Helpers;

using Localization;
using Support;

namespace App.MilitaryPatrols
{
    /// <summary>
    /// Static state shared by every caller: a set of excluded handles and a queue of peds waiting
    /// to be handed back to PedQuery.ReleasePed. ClearAll empties both.
    /// </summary>
    internal static class PedTracker
    {
        private const int RespawnIntervalMs = 500;

        private const int MaxElapsedMs = 45000;

        private static readonly HashSet<int> _excludedHandles = new HashSet<int>();

        /// <summary>
        /// The vehicle and seat are passed back to PedQuery.ReleasePed with the ped. QueuedTime is only used
        /// in the log; LastNearbyTime drives expiry.
        /// </summary>
        private static readonly List<(Ped Ped, Vehicle Vehicle, VehicleSeat Seat, int QueuedTime, int LastNearbyTime)> _queue =
            new List<(Ped Ped, Vehicle Vehicle, VehicleSeat Seat, int QueuedTime, int LastNearbyTime)>();

        public static void TrackPed(Ped ped, Vehicle vehicle = null, VehicleSeat seat = VehicleSeat.None)
        {
            // Dead peds, the player and peds rejected by PedQuery.IsExcludedPed never enter the queue.
            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer || PedQuery.IsExcludedPed(ped))
                return;

            int now = Game.GameTime;

            // Don't double-queue the same handle
            for (int i = 0; i < _queue.Count; i++)
            {
                if (_queue[i].Ped.Handle == ped.Handle)
                    return;
            }

            // Both timestamps start at now, so the entry becomes eligible at least
            // RespawnIntervalMs after queueing.
            _queue.Add((ped, vehicle, seat, now, now));
        }

        public static bool IsTracked(int handle)
        {
            if (handle <= 0)
                return false;

            // An excluded handle counts as tracked even when it is not in the queue.
            if (_excludedHandles.Contains(handle))
                return true;

            // Check in deletion queue
            for (int i = _queue.Count - 1; i >= 0; i--)
            {
                // Invalid entries are pruned during the lookup. Walking backwards keeps the
                // indices valid after RemoveAt.
                if (_queue[i].Ped == null || !_queue[i].Ped.Exists() || _queue[i].Ped.IsDead)
                {
                    _queue.RemoveAt(i);
                    continue;
                }

                if (_queue[i].Ped.Handle == handle)
                    return true;
            }

            return false;
        }

        public static void AddHandles(IEnumerable<int> handles)
        {
            if (handles == null)
                return;

            foreach (int handle in handles)
            {
                if (handle <= 0)
                    continue;

                // Add to exclusion list
                _excludedHandles.Add(handle);
            }
        }

        public static void ReleaseHandles(IEnumerable<int> handles, Config config, bool ignoreRoadDistance = false)
        {
            if (handles == null)
                return;

            // Create a lookup set for fast access
            var lookup = new HashSet<int>(handles.Where(h => h > 0));
            if (lookup.Count == 0)
                return;

            // Remove from deletion queue
            for (int i = _queue.Count - 1; i >= 0; i--)
            {
                var entry = _queue[i];
                // A null ped maps to 0, and the lookup never holds 0 because only handles above
                // zero were added.
                int handle = entry.Ped != null ? entry.Ped.Handle : 0;
                if (!lookup.Contains(handle))
                    continue;

                _queue.RemoveAt(i);
                // Excluded handles are removed here and again in the loop below, so handles that
                // were never queued are released too.
                _excludedHandles.Remove(handle);

                // Only living peds are handed back; dead or missing ones are just dropped from the
                // queue.
                if (entry.Ped == null || !entry.Ped.Exists() || entry.Ped.IsDead)
                    continue;

                PedQuery.ReleasePed(entry.Ped, entry.Ped.Position, false, false, config, entry.Vehicle, entry.Seat,
                    false, false, ignoreRoadDistance, true, true, false, null, false);
            }

            // Remove from persistent exclusion list
            foreach (int handle in lookup)
            {
                _excludedHandles.Remove(handle);
            }
        }

        public static void UntrackHandle(int handle)
        {
            if (handle <= 0)
                return;

            _excludedHandles.Remove(handle);

            for (int i = _queue.Count - 1; i >= 0; i--)
            {
                if (_queue[i].Ped != null && _queue[i].Ped.Handle == handle)
                    _queue.RemoveAt(i);
            }
        }

        /// <summary>
        /// Per-frame watcher.
        /// </summary>
        public static void ExpireStaleEntries(int gameTime, Config config = null)
        {
            // Walks backwards because entries are removed during the loop.
            for (int i = _queue.Count - 1; i >= 0; i--)
            {
                var entry = _queue[i];
                Ped ped = entry.Ped;
                if (ped == null || !ped.Exists() || ped.IsDead)
                {
                    _queue.RemoveAt(i);
                    continue;
                }

                // Time since the ped was last near. Example: gameTime 100000 and LastNearbyTime
                // 50000 give 50000, which is over 45000, so the entry is forced out.
                bool maxElapsed = gameTime - entry.LastNearbyTime > MaxElapsedMs;

                // A ped within 50 of the check resets its timer, unless the maximum has already
                // passed.
                if (!maxElapsed && PedQuery.IsCombatNear(ped.Position, 50f))
                {
                    entry.LastNearbyTime = gameTime;
                    // The queue holds value tuples, so the modified copy must be written back or
                    // the new time is lost.
                    _queue[i] = entry;
                    continue;
                }

                // Example: LastNearbyTime 1000 and gameTime 1600 give 600, which is at least 500,
                // so the entry is processed.
                if (maxElapsed || gameTime - entry.LastNearbyTime >= RespawnIntervalMs)
                {
                    // Check if it's in list again
                    if (!maxElapsed && _excludedHandles.Contains(ped.Handle))
                    {
                        continue;
                    }

                    _queue.RemoveAt(i);
                    _excludedHandles.Remove(ped.Handle);

                    DebugUtils.Log(config, string.Format(StringTable.bfJ(), ped.Handle,
                        maxElapsed ? StringTable.alC() : StringTable.bfj(), gameTime - entry.QueuedTime));

                    // maxElapsed is passed through, so forced expiry calls PedQuery.ReleasePed differently
                    // from a normal one.
                    PedQuery.ReleasePed(ped, ped.Position, false, false, config, entry.Vehicle, entry.Seat,
                        false, false, false, true, maxElapsed, false, null, false);
                }
            }
        }

        /// <summary>
        /// Returns the number of entries removed from queue and exclusion list combined.
        /// </summary>
        public static int RemoveHandle(int handle)
        {
            // Counts every queue match plus one if the handle was also excluded.
            int removed = 0;

            // Remove from queue
            for (int i = _queue.Count - 1; i >= 0; i--)
            {
                if (_queue[i].Ped != null && _queue[i].Ped.Handle == handle)
                {
                    _queue.RemoveAt(i);
                    removed++;
                }
            }

            if (_excludedHandles.Remove(handle))
                removed++;

            return removed;
        }

        public static void ClearAll()
        {
            _excludedHandles.Clear();
            _queue.Clear();
        }
    }
}
