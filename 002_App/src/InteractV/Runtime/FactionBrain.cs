/*
 * Keeps one float need per gang, keyed by gang reference name and by the need name that
 * StringTable.asy() returns; GetRespect reads that value as respect. The constructor loads saved
 * values from the faction state XML and fills a default for every configured gang. NotifyEvent
 * changes a gang's value through the configured event modifiers. Each change first passes through
 * LimitShift, so a gang moves at most 8 points in any 30 second window, and the result is clamped
 * to 0..100. Tick writes all values back on the configured interval, and GetAggression derives
 * aggression from respect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using GTA;
using GTA.UI;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using Localization;

namespace InteractV.Runtime
{
    /// <summary>
    /// Tracks each gang's respect need, applies event-driven changes with a
    /// rolling cap, derives aggression from respect and persists the state to XML.
    /// </summary>
    public class FactionBrain
    {
        private readonly Config _config;
        private FactionState _state;
        /// <summary>
        /// Starts at 0, so the first Tick call persists at once and later calls wait
        /// FactionProfile.TickInterval milliseconds.
        /// </summary>
        private int _nextPersistTime;
        /// <summary>
        /// LimitShift sums the absolute applied changes younger than 30000 ms of game time against
        /// the 8 point budget.
        /// </summary>
        private const int ShiftWindow = 30000;
        private const float MaxShiftPerWindow = 8f;
        /// <summary>
        /// Slope of GetAggression: each point of respect below 50 adds 0.6 aggression, and each
        /// point above 50 removes 0.6.
        /// </summary>
        private const float AggressionFactor = 0.6f;

        /// <summary>Recent respect changes per gang: game time → applied amount.</summary>
        private readonly Dictionary<string, List<KeyValuePair<int, float>>> _recentShifts =
            new Dictionary<string, List<KeyValuePair<int, float>>>(StringComparer.OrdinalIgnoreCase);

        public FactionBrain(Config config, TerritoryEngine territoryEngine, InteractVScript script)
        {
            _config = config;
            LoadState();
        }

        /// <summary>Loads saved needs and fills in defaults for every configured gang.</summary>
        private void LoadState()
        {
            string path = PathConfig.GetFactionStatePath();
            // A fresh state is set before reading, so a failure partway through the XML keeps the
            // factions read so far, and the default pass below still fills in the rest.
            _state = new FactionState();

            if (File.Exists(path))
            {
                try
                {
                    var serializer = new XmlSerializer(typeof(FactionStateXml));
                    using (var reader = new StreamReader(path))
                    {
                        var saved = (FactionStateXml)serializer.Deserialize(reader);
                        if (saved != null)
                        {
                            // Saved gangs are loaded even if the config no longer lists them. Only
                            // the need matching StringTable.asy() is kept, so any other saved need
                            // is dropped and is absent from the next PersistState.
                            foreach (var faction in saved.Factions)
                            {
                                var needs = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                                foreach (var need in faction.Needs)
                                {
                                    if (string.Equals(need.Name, StringTable.asy(), StringComparison.OrdinalIgnoreCase))
                                        needs[StringTable.asy()] = need.Value;
                                }
                                _state.Needs[faction.GangRef] = needs;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A load error only posts a ticker notification, and construction continues
                    // with whatever was read plus defaults.
                    Notification.PostTicker(StringTable.asZ() + ex.Message, true, true);
                }
            }

            // Each configured gang gets an entry. A value missing from the file starts at the
            // Default of the matching FactionNeeds record, or at 50 when the profile has none.
            foreach (var kv in _config.GangLoadouts)
            {
                var profile = kv.Value;
                if (!_state.Needs.ContainsKey(profile.RefName))
                    _state.Needs[profile.RefName] = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

                var needs = _state.Needs[profile.RefName];
                if (!needs.ContainsKey(StringTable.asy()))
                {
                    float value = 50f;
                    var def = profile.FactionNeeds.Find(n => string.Equals(n.Name, StringTable.asy(), StringComparison.OrdinalIgnoreCase));
                    if (def != null)
                        value = def.Default;
                    needs[StringTable.asy()] = value;
                }
            }

            DebugUtils.Log(_config, string.Format(StringTable.asz(), _state.Needs.Count,
                File.Exists(path) ? StringTable.aTa() : StringTable.aTA()));
        }

        /// <summary>Writes the current needs of all gangs to the faction state file.</summary>
        public void PersistState()
        {
            string path = PathConfig.GetFactionStatePath();
            try
            {
                var saved = new FactionStateXml();
                foreach (var kv in _state.Needs)
                {
                    var entry = new FactionEntryXml { GangRef = kv.Key };
                    foreach (var need in kv.Value)
                    {
                        entry.Needs.Add(new FactionNeedXml { Name = need.Key, Value = need.Value });
                    }
                    saved.Factions.Add(entry);
                }

                var serializer = new XmlSerializer(typeof(FactionStateXml));
                // StreamWriter replaces the whole file, so the saved file mirrors the full
                // in-memory state instead of merging with earlier contents.
                using (var writer = new StreamWriter(path))
                {
                    serializer.Serialize(writer, saved);
                }
            }
            catch (Exception ex)
            {
                Notification.PostTicker(StringTable.aTB() + ex.Message, true, true);
            }
        }

        /// <summary>Persists the state once per configured tick interval.</summary>
        public void Tick()
        {
            int now = Game.GameTime;
            if (now < _nextPersistTime)
                return;

            // The next deadline is counted from now, not from the previous deadline, so a late
            // tick pushes later saves back instead of catching up.
            _nextPersistTime = now + _config.FactionProfile.TickInterval;
            PersistState();
        }

        /// <summary>Applies the configured respect effects of an event to a gang.</summary>
        public void NotifyEvent(string gangRef, string eventType, float multiplier = 1f)
        {
            if (string.IsNullOrEmpty(gangRef))
                return;

            // Gangs that were neither loaded nor configured are ignored here, not created.
            if (!_state.Needs.TryGetValue(gangRef, out var needs))
                return;

            var modifier = _config.FactionProfile.EventModifiers.Find(
                m => string.Equals(m.EventType, eventType, StringComparison.OrdinalIgnoreCase));
            if (modifier == null)
                return;

            // Each matching effect goes through LimitShift on its own, so several effects of one
            // event share the same window budget.
            foreach (var effect in modifier.Effects)
            {
                if (!string.Equals(effect.Need, StringTable.asy(), StringComparison.OrdinalIgnoreCase))
                    continue;

                // The multiplier scales Add before the cap: Add 5 with multiplier 2 asks for 10,
                // which an empty window cuts to 8.
                float delta = LimitShift(gangRef, effect.Add * multiplier);
                if (Math.Abs(delta) < 0.01f)
                    continue;

                float before = needs.TryGetValue(StringTable.asy(), out var current) ? current : 50f;
                // The window budget is used up before clamping, so a gang at 100 that receives +5
                // stays at 100 but still spends 5 points of its window.
                float after = Math.Max(0f, Math.Min(100f, before + delta));
                needs[StringTable.asy()] = after;

                DebugUtils.Log(_config, string.Format(StringTable.aTb(), gangRef, eventType, before, after, delta));
            }
        }

        /// <summary>
        /// Limits a requested change so that the total change for a gang within
        /// the rolling window stays within the cap. Returns the amount to apply.
        /// </summary>
        private float LimitShift(string gangRef, float requested)
        {
            int now = Game.GameTime;
            if (!_recentShifts.TryGetValue(gangRef, out var shifts))
            {
                shifts = new List<KeyValuePair<int, float>>();
                _recentShifts[gangRef] = shifts;
            }

            // Entries older than the window are dropped on every call, so the budget refills as
            // old changes age out.
            shifts.RemoveAll(s => now - s.Key > ShiftWindow);

            float used = 0f;
            foreach (var s in shifts)
                used += Math.Abs(s.Value);

            float remaining = MaxShiftPerWindow - used;
            if (remaining <= 0f)
                return 0f;

            // Example: earlier shifts of +5 and -2 use 7 points, leaving 1, so a request of -4
            // returns -1. The sign is kept, and a request of 0 returns 0.
            float applied = Math.Sign(requested) * Math.Min(Math.Abs(requested), remaining);
            // Amounts below the 0.01 threshold, which NotifyEvent also skips, are not recorded.
            if (Math.Abs(applied) > 0.01f)
                shifts.Add(new KeyValuePair<int, float>(now, applied));

            return applied;
        }

        /// <summary>Returns a gang's respect, or the default when unknown.</summary>
        public float GetRespect(string gangRef, float defaultValue = 50f)
        {
            if (string.IsNullOrEmpty(gangRef))
                return defaultValue;

            if (_state.Needs.TryGetValue(gangRef, out var needs) && needs.TryGetValue(StringTable.asy(), out var respect))
                return respect;

            return defaultValue;
        }

        /// <summary>Aggression rises as respect falls below 50, clamped to 0..100.</summary>
        public float GetAggression(string gangRef)
        {
            float respect = GetRespect(gangRef, 50f);
            // Respect 20 gives 50 + 30 * 0.6 = 68, and respect 100 gives 20. Loaded values are
            // never clamped, so the final clamp can apply to them.
            float aggression = 50f + (50f - respect) * AggressionFactor;
            return Math.Max(0f, Math.Min(100f, aggression));
        }
    }
}
