/*
 * Tracks which ped state machine currently drives each NPC, keyed by ped handle, together with its
 * owner object, state name, display label and start time. Registering a different machine for a
 * ped that already runs one stops the old machine. Removal is either conditional on the same
 * machine, forced, per owner, or done by a periodic sweep for stale entries. A second table,
 * rebuilt by each UpdateStates from the crew handles that current states report, lets name, label
 * and machine lookups fall back to the machine that occupies a crew member. UpdateStates sets ped
 * state tags through PedQuery and CleanupStaleStates removes them, and logging is throttled by
 * game time and skipped without an active config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using InteractEngine.GTA.Fsm;
using StateBase = InteractEngine.GTA.Fsm.StateBase;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;

namespace Support
{
    /// <summary>
    /// NPC 句柄 → 当前状态机的登记表：记录拥有者与状态名，供查询、清理与调试输出。
    /// </summary>
    internal static class PedStateRegistry
    {
        /// <summary>
        /// Minimum gap in game-time ms between per-ped debug state logs; LogStates returns early
        /// inside it.
        /// </summary>
        private const int LogIntervalMs = 2000;
        /// <summary>
        /// Minimum gap in ms between sweeps for stale entries; the summary log is written only when
        /// a sweep runs.
        /// </summary>
        private const int CleanupIntervalMs = 3000;

        private static Config _config;
        /// <summary>
        /// Both timers start at 0, so the first call after load runs immediately.
        /// </summary>
        private static int _nextLogTime;
        private static int _nextCleanupTime;

        // NPC 句柄 → 当前 FSM
        private static readonly Dictionary<int, StateEntry> _entries
            = new Dictionary<int, StateEntry>();

        // 随从句柄 → 占用它的状态所属条目（每次 UpdateStates 重建）
        private static readonly Dictionary<int, StateEntry> _crewEntries
            = new Dictionary<int, StateEntry>();

        /// <summary>
        /// A null config turns off LogStates and LogSummary; the same value is passed to PedQuery
        /// and DebugUtils.
        /// </summary>
        public static Config ActiveConfig
        {
            get { return _config; }
            set { _config = value; }
        }

        public static int TrackedCount
        {
            get { return _entries.Count; }
        }

        /// <summary>
        /// The label is the state name, or a string-table fallback when the name is empty, with the
        /// scene definition name appended only when the owner is a SceneContext that has one.
        /// </summary>
        private static string BuildLabel(object owner, string stateName)
        {
            string label = string.IsNullOrEmpty(stateName) ? StringTable.TextSlot959() : stateName;
            string sceneName = (owner as SceneContext)?.Definition?.Name;
            if (!string.IsNullOrEmpty(sceneName))
            {
                return label + StringTable.TextSlot520() + sceneName;
            }
            return label;
        }

        /// <summary>登记（或覆盖）某 NPC 的状态机；返回是否替换了另一个仍在运行的状态机。</summary>
        public static bool RegisterState(Ped ped, PedStateMachine machine, object owner, string stateName)
        {
            // Returns false without registering when the ped is missing or the machine is null;
            // the state tag is written before the check for replacement.
            if (ped == null || !ped.Exists() || machine == null)
                return false;

            PedQuery.UpdateStateTag(ped, ActiveConfig, stateName);
            string label = BuildLabel(owner, stateName);
            bool replaced = false;
            StateEntry previous;
            // Counts as a replacement only when the earlier machine is a different instance that
            // still has a current state; registering the same machine again just refreshes the
            // entry and its start time.
            if (_entries.TryGetValue(ped.Handle, out previous)
                && previous.Machine != null
                && previous.Machine != machine
                && previous.Machine.CurrentState != null)
            {
                replaced = true;
                bool sameOwner = owner != null && previous.Owner == owner;
                // The log includes how long the old state ran, computed as the current game time
                // minus its StartedAt.
                DebugUtils.Log(ActiveConfig,
                    StringTable.TextSlot4691()
                    + (sameOwner ? StringTable.TextSlot4692() : StringTable.TextSlot864())
                    + StringTable.TextSlot51()
                    + string.Format(StringTable.TextSlot4693(), ped.Handle, label)
                    + StringTable.TextSlot4694()
                    + (previous.DisplayLabel ?? previous.StateName ?? StringTable.TextSlot959())
                    + StringTable.TextSlot3962()
                    + string.Format(StringTable.TextSlot4695(), DescribeState(previous.Machine.CurrentState), Game.GameTime - previous.StartedAt));
                // Clearing the old machine's state stops it from driving the ped; its owner is not
                // notified here.
                previous.Machine.SetState(null);
            }

            _entries[ped.Handle] = new StateEntry
            {
                Machine = machine,
                Owner = owner,
                StateName = stateName,
                DisplayLabel = label,
                StartedAt = Game.GameTime
            };
            return replaced;
        }

        /// <summary>仅当条目仍是同一状态机时移除。</summary>
        public static void UnregisterState(Ped ped, PedStateMachine machine)
        {
            // The machine check keeps a late cleanup from an older machine from removing a newer
            // registration for the same ped. It neither stops the machine nor removes the PedQuery
            // tag.
            if (ped == null || machine == null) return;

            StateEntry entry;
            if (_entries.TryGetValue(ped.Handle, out entry) && entry.Machine == machine)
            {
                _entries.Remove(ped.Handle);
                DebugUtils.ForgetState(StateTag(ped.Handle));
            }
        }

        /// <summary>强制移除某 NPC 的条目并停止其状态机。</summary>
        public static void ClearState(Ped ped)
        {
            if (ped == null || !ped.Exists()) return;

            StateEntry entry;
            // Falls back to the crew table. In that case the entry belongs to the ped that
            // occupies this one, so clearing stops that owner's machine, while the owner's own
            // entry stays in the main table.
            if (!_entries.TryGetValue(ped.Handle, out entry) && !_crewEntries.TryGetValue(ped.Handle, out entry))
                return;

            DebugUtils.Log(ActiveConfig,
                string.Format(StringTable.TextSlot4696(), ped.Handle)
                + StringTable.TextSlot4697()
                + (entry.DisplayLabel ?? entry.StateName ?? StringTable.TextSlot959())
                + StringTable.TextSlot4698()
                + DescribeState(entry.Machine?.CurrentState)
                + StringTable.TextSlot4699());
            entry.Machine?.SetState(null);
            _entries.Remove(ped.Handle);
            _crewEntries.Remove(ped.Handle);
            DebugUtils.ForgetState(StateTag(ped.Handle));
        }

        /// <summary>移除某拥有者登记的全部条目。</summary>
        public static void ClearStatesForOwner(object owner)
        {
            // Owners are compared by reference. Unlike ClearState, the machines are only
            // forgotten, not stopped, and the keys are copied first because the dictionary cannot
            // change during enumeration.
            if (owner == null) return;

            List<int> toRemove = _entries.Where(kv => kv.Value.Owner == owner)
                                         .Select(kv => kv.Key).ToList();
            foreach (int handle in toRemove)
            {
                _entries.Remove(handle);
                DebugUtils.ForgetState(StateTag(handle));
            }
        }

        /// <summary>
        /// Checks only the ped's own entry, not crew occupancy, and returns false when its machine
        /// has no current state.
        /// </summary>
        public static bool MatchesState(Ped ped, Func<StateBase, bool> predicate)
        {
            if (ped == null || !ped.Exists() || predicate == null)
                return false;

            StateEntry entry;
            if (!_entries.TryGetValue(ped.Handle, out entry))
                return false;

            StateBase current = entry.Machine?.CurrentState;
            return current != null && predicate(current);
        }

        /// <summary>读取某 NPC（或被占用的随从）当前状态名；可排除指定状态机。</summary>
        public static bool TryGetStateName(Ped ped, out string stateName, PedStateMachine exclude = null)
        {
            // The ped's own entry wins when it has a running machine other than exclude; otherwise
            // the crew owner's entry is tried with the same checks. The raw StateName is returned,
            // and it can be null while the result is still true.
            stateName = null;
            if (ped == null || !ped.Exists())
                return false;

            StateEntry found = null;
            StateEntry entry;
            if (_entries.TryGetValue(ped.Handle, out entry)
                && entry.Machine != null
                && entry.Machine != exclude
                && entry.Machine.CurrentState != null)
            {
                found = entry;
            }
            else
            {
                StateEntry crewEntry;
                if (_crewEntries.TryGetValue(ped.Handle, out crewEntry)
                    && crewEntry.Machine != null
                    && crewEntry.Machine != exclude
                    && crewEntry.Machine.CurrentState != null)
                {
                    found = crewEntry;
                }
            }

            if (found == null)
                return false;

            stateName = found.StateName;
            return true;
        }

        /// <summary>
        /// Unlike TryGetStateName, this returns the display label with fallbacks and has no
        /// exclusion.
        /// </summary>
        public static string GetStateName(Ped ped)
        {
            if (ped == null || !ped.Exists())
                return null;

            StateEntry entry;
            if (_entries.TryGetValue(ped.Handle, out entry) && entry.Machine?.CurrentState != null)
            {
                return entry.DisplayLabel ?? entry.StateName ?? StringTable.TextSlot959();
            }

            StateEntry crewEntry;
            if (_crewEntries.TryGetValue(ped.Handle, out crewEntry) && crewEntry.Machine?.CurrentState != null)
            {
                return crewEntry.DisplayLabel ?? crewEntry.StateName ?? StringTable.TextSlot959();
            }

            return null;
        }

        /// <summary>
        /// Uses the same lookup order as GetStateName; a machine with no current state counts as
        /// absent.
        /// </summary>
        public static PedStateMachine GetStateMachine(Ped ped)
        {
            if (ped == null || !ped.Exists())
                return null;

            StateEntry entry;
            if (_entries.TryGetValue(ped.Handle, out entry) && entry.Machine?.CurrentState != null)
            {
                return entry.Machine;
            }

            StateEntry crewEntry;
            if (_crewEntries.TryGetValue(ped.Handle, out crewEntry) && crewEntry.Machine?.CurrentState != null)
            {
                return crewEntry.Machine;
            }

            return null;
        }

        /// <summary>每帧调用：重建随从占用表，刷新状态标签并输出调试状态。</summary>
        public static void UpdateStates()
        {
            // The crew table is rebuilt first, even when there are no entries, so the tag refresh
            // and later lookups this frame see the current crew.
            RebuildCrewEntries();
            if (_entries.Count == 0) return;

            foreach (StateEntry entry in _entries.Values)
            {
                Ped ped = entry.Machine?.Ped;
                if (ped != null && ped.Exists() && !ped.IsDead && entry.Machine.CurrentState != null)
                {
                    PedQuery.UpdateStateTag(ped, ActiveConfig, entry.StateName);
                }
            }

            foreach (var kvp in _crewEntries)
            {
                // Crew tags take the state name of the occupying entry, since crew peds have no
                // entry of their own.
                Ped crewPed = Entity.FromHandle(kvp.Key) as Ped;
                if (crewPed != null && crewPed.Exists() && !crewPed.IsDead)
                {
                    PedQuery.UpdateStateTag(crewPed, ActiveConfig, kvp.Value.StateName);
                }
            }

            LogStates();
        }

        /// <summary>
        /// Skips handles of zero or less, the machine's own ped and peds that run their own
        /// machine; when two states claim the same crew ped, the first entry enumerated keeps it.
        /// </summary>
        private static void RebuildCrewEntries()
        {
            _crewEntries.Clear();
            if (_entries.Count == 0) return;

            foreach (StateEntry entry in _entries.Values)
            {
                StateBase current = entry.Machine?.CurrentState;
                if (current == null) continue;

                IReadOnlyCollection<int> crew = current.OwnedCrewHandles;
                if (crew == null || crew.Count == 0) continue;

                int? ownHandle = entry.Machine.Ped?.Handle;
                foreach (int crewHandle in crew)
                {
                    if (crewHandle <= 0 || crewHandle == ownHandle) continue;

                    StateEntry crewOwnEntry;
                    if (_entries.TryGetValue(crewHandle, out crewOwnEntry)
                        && crewOwnEntry.Machine != null
                        && crewOwnEntry.Machine.CurrentState != null)
                        continue;

                    if (!_crewEntries.ContainsKey(crewHandle))
                    {
                        _crewEntries[crewHandle] = entry;
                    }
                }
            }
        }

        private static string DescribeState(StateBase state)
        {
            if (state == null)
                return StringTable.TextSlot104();

            try
            {
                // Falls back to the type name when DisplayName is null or throws.
                return state.DisplayName ?? state.GetType().Name;
            }
            catch
            {
                return state.GetType().Name;
            }
        }

        /// <summary>
        /// The same key is used for LogState and ForgetState, so a ped's debug line can be replaced
        /// or removed.
        /// </summary>
        private static string StateTag(int handle)
        {
            return StringTable.TextSlot4700() + handle.ToString();
        }

        private static void LogStates()
        {
            if (ActiveConfig == null || !DebugUtils.IsActive) return;

            int now = Game.GameTime;
            if (now < _nextLogTime) return;
            // For example, a call at 5000 ms logs and the next log happens at or after 7000 ms.
            _nextLogTime = now + LogIntervalMs;

            foreach (StateEntry entry in _entries.Values)
            {
                Ped ped = entry.Machine?.Ped;
                if (ped == null || !ped.Exists() || ped.IsDead || entry.Machine.CurrentState == null)
                    continue;

                string key = StateTag(ped.Handle);
                // A ped that is not debug-visible has its debug line dropped instead of logged.
                if (!PedQuery.IsDebugVisible(ped))
                {
                    DebugUtils.ForgetState(key);
                }
                else
                {
                    DebugUtils.LogState(ActiveConfig, key,
                        string.Format(StringTable.TextSlot4701(), ped.Handle, entry.DisplayLabel ?? entry.StateName ?? StringTable.TextSlot959())
                        + StringTable.TextSlot4702()
                        + DescribeState(entry.Machine.CurrentState)
                        + StringTable.TextSlot4703());
                }
            }
        }

        /// <summary>节流清理：移除 NPC 已消失或死亡的条目。</summary>
        public static void CleanupStaleStates()
        {
            if (_entries.Count == 0) return;

            int now = Game.GameTime;
            if (now < _nextCleanupTime) return;
            _nextCleanupTime = now + CleanupIntervalMs;

            // Staleness is judged from the machine's ped, not from the dictionary key: a missing
            // ped, one that no longer exists or a dead one qualifies. These entries are dropped
            // without stopping their machines.
            List<int> stale = _entries.Where(kv => kv.Value.Machine?.Ped == null
                                                   || !kv.Value.Machine.Ped.Exists()
                                                   || kv.Value.Machine.Ped.IsDead)
                                      .Select(kv => kv.Key).ToList();
            foreach (int handle in stale)
            {
                _entries.Remove(handle);
                PedQuery.RemoveStateTag(handle);
                DebugUtils.ForgetState(StateTag(handle));
            }

            // The summary is therefore written at most once per cleanup interval.
            LogSummary();
        }

        /// <summary>指定范围内是否有处于敌对状态的 NPC。</summary>
        public static bool IsHostileNear(Vector3 position, float radius)
        {
            // Matches state names against two string-table values, ignoring case, and a null name
            // is replaced by another table value first. Only the main table counts, not crew, the
            // player ped is excluded, and the loop returns at the first ped within the radius.
            foreach (StateEntry entry in _entries.Values)
            {
                Ped ped = entry != null ? entry.Machine?.Ped : null;
                if (ped == null || entry.Machine.CurrentState == null) continue;

                string name = entry.StateName ?? StringTable.TextSlot864();
                if (!string.Equals(name, StringTable.TextSlot3337(), StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(name, StringTable.TextSlot684(), StringComparison.OrdinalIgnoreCase))
                    continue;

                if (ped.Exists() && !ped.IsDead && !ped.IsPlayer
                    && ped.Position.DistanceTo(position) <= radius)
                {
                    return true;
                }
            }
            return false;
        }

        private static void LogSummary()
        {
            if (ActiveConfig == null || _entries.Count == 0) return;

            // Groups the entries by state name, largest group first, each shown with its count
            // formatted by FormatCount.
            IEnumerable<string> groups = _entries.Values
                .GroupBy(e => e.StateName ?? StringTable.TextSlot959())
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key + StringTable.TextSlot4918() + FormatCount(g.Count()));

            DebugUtils.LogState(ActiveConfig, StringTable.TextSlot4704(),
                StringTable.TextSlot4705() + FormatCount(_entries.Count)
                + StringTable.TextSlot4706() + string.Join(StringTable.TextSlot51(), groups));
        }

        private static string FormatCount(int count)
        {
            // Counts of 5 and above return a string-table text chosen by the thresholds 100, 50,
            // 25, 10 and 5, checked from the top: 30 gets the 25 text, 7 gets the 5 text, and 4 is
            // printed as 4.
            if (count >= 100) return StringTable.TextSlot4707();
            if (count >= 50) return StringTable.TextSlot4708();
            if (count >= 25) return StringTable.TextSlot4709();
            if (count >= 10) return StringTable.TextSlot4710();
            if (count >= 5) return StringTable.TextSlot4711();
            return count.ToString();
        }

        /// <summary>
        /// Empties only the main table: machines keep running, state tags and debug lines stay, and
        /// the crew table is rebuilt empty on the next UpdateStates.
        /// </summary>
        public static void ClearAll()
        {
            _entries.Clear();
        }

        /// <summary>
        /// One registration. DisplayLabel comes from BuildLabel, and StartedAt holds the game time
        /// of registration, used for the elapsed time in replacement logs.
        /// </summary>
        internal sealed class StateEntry
        {
            public PedStateMachine Machine;
            public object Owner;
            public string StateName;
            public string DisplayLabel;
            public int StartedAt;
        }
    }
}
