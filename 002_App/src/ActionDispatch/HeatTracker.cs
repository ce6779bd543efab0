/*
 * Keeps a heat value per zone (zone names match case-insensitively) that AddHeat raises up to a
 * cap and Decay lowers in proportion to elapsed game time. A zone whose heat reaches zero or less
 * is dropped, so ZoneCount only counts warm zones. Decay measures time from a stored baseline that
 * is set on first use and reset whenever the tracker empties.
 */
using System;
using System.Collections.Generic;
using Localization;

namespace ActionDispatch
{
    /// <summary>Per-zone heat that builds up on events and cools down over game time.</summary>
    internal sealed class HeatTracker
    {
        private const int MinDecayIntervalMs = 1000;
        private const float MsPerMinute = 60000f;

        private readonly Func<int> _getNow;
        private readonly Action<string> _logInfo;
        private readonly Dictionary<string, float> _zoneHeat = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A value of -1 means no baseline yet; the next Decay call sets it instead of cooling
        /// anything.
        /// </summary>
        private int _lastDecayAt = -1;

        public HeatTracker(Func<int> getNow, Action<string> logInfo)
        {
            _getNow = getNow ?? throw new ArgumentNullException(StringTable.BZL());
            _logInfo = logInfo ?? throw new ArgumentNullException(StringTable.aHx());
        }

        public int ZoneCount => _zoneHeat.Count;

        public float GetHeat(string zone)
        {
            if (string.IsNullOrEmpty(zone))
                return 0f;

            _zoneHeat.TryGetValue(zone, out float heat);
            return heat;
        }

        /// <summary>
        /// Heat is capped at maxHeat. For example, with 80 stored, adding 30 under a cap of 100
        /// gives 100. A value already above the cap is also pulled down to it.
        /// </summary>
        public void AddHeat(string zone, float amount, float maxHeat)
        {
            if (string.IsNullOrEmpty(zone) || amount <= 0f)
                return;

            // Adding to an empty tracker clears the baseline, so Decay starts timing from its next
            // call.
            if (_zoneHeat.Count == 0)
                _lastDecayAt = -1;

            float current = GetHeat(zone);
            float heat = Math.Min(maxHeat, current + amount);
            _zoneHeat[zone] = heat;
            _logInfo(string.Format(StringTable.bbM(), zone, amount, heat));
        }

        /// <summary>
        /// Lowers every zone by perMinute scaled by the time since the last decay.
        /// </summary>
        public void Decay(float perMinute)
        {
            // With no heat stored, the baseline is not advanced either. Adding heat to an empty
            // tracker resets the baseline, so the time spent empty is not counted.
            if (_zoneHeat.Count == 0)
                return;

            int now = _getNow();
            if (_lastDecayAt < 0)
            {
                _lastDecayAt = now;
                return;
            }

            int elapsed = now - _lastDecayAt;
            // Calls under a second apart return without moving the baseline, so the skipped time
            // is counted by the next qualifying call.
            if (elapsed < MinDecayIntervalMs)
                return;

            _lastDecayAt = now;
            // Linear in time: perMinute 6 over 30000 ms removes 3 from each zone.
            float amount = perMinute * (elapsed / MsPerMinute);
            if (amount <= 0f)
                return;

            List<string> cooled = null;
            // The keys are copied so values can be written during the loop; cooled zones are
            // removed only after it ends.
            foreach (string zone in new List<string>(_zoneHeat.Keys))
            {
                float heat = _zoneHeat[zone] - amount;
                if (heat <= 0f)
                {
                    if (cooled == null)
                        cooled = new List<string>();
                    cooled.Add(zone);
                }
                else
                {
                    _zoneHeat[zone] = heat;
                }
            }

            if (cooled != null)
            {
                foreach (string zone in cooled)
                    _zoneHeat.Remove(zone);
            }
        }

        public void Clear()
        {
            _zoneHeat.Clear();
            _lastDecayAt = -1;
        }
    }
}
