/*
 * Tracks which side each ped of an interaction is on and which stance it takes, under a generation
 * counter that every Start advances. Start resets the state, pins the two leaders and resolves a
 * stance for each roster ped. Peds on leader A's side always Confront, while those on the other
 * side Confront only when a random roll falls below the clamped chance, and otherwise Approach.
 * Results are cached per handle, so a ped is rolled once per generation. MarkTriggered and
 * Deactivate ignore calls that carry an older generation.
 */
using GTA;
using InteractV.Models;
using Localization;
using System;
using System.Collections.Generic;

namespace Support
{
    internal sealed class InteractionTracker
    {
        private int _generation;
        private int _leaderAHandle;

        private int _leaderBHandle;
        private bool _isActive;
        private bool _isTriggered;
        private float _chance;

        public int GetGeneration() => _generation;
        private void SetGeneration(int value) => _generation = value;
        public int GetLeaderAHandle() => _leaderAHandle;
        private void SetLeaderAHandle(int value) => _leaderAHandle = value;

        public int GetLeaderBHandle() => _leaderBHandle;
        private void SetLeaderBHandle(int value) => _leaderBHandle = value;
        public bool GetIsActive() => _isActive;
        private void SetIsActive(bool value) => _isActive = value;
        public bool GetIsTriggered() => _isTriggered;
        private void SetIsTriggered(bool value) => _isTriggered = value;
        public float Chance() => _chance;
        private void SetChance(float value) => _chance = value;
    
        private readonly Dictionary<int, Preset> _handleStanceMap = new Dictionary<int, Preset>();
        private readonly Random _rng = new Random(Guid.NewGuid().GetHashCode());

        public void Start(Interaction interaction, int leaderAHandle, int leaderBHandle, float chance)
        {
            // The counter runs 1, 2, … and wraps from int.MaxValue back to 1, so Start never
            // produces 0 or a negative value.
            SetGeneration((GetGeneration() == int.MaxValue) ? 1 : GetGeneration() + 1);
            SetLeaderAHandle(leaderAHandle);
            SetLeaderBHandle(leaderBHandle);
            SetIsActive(true);
            SetIsTriggered(false);
            // Clamped to 0–100, so 150 becomes 100 and -5 becomes 0.
            SetChance(Math.Max(0f, Math.Min(100f, chance)));
            _handleStanceMap.Clear();
            // Leaders are stored before the roster pass, so ResolveStance finds them in the map
            // and returns LeaderA or LeaderB instead of rolling for them.
            _handleStanceMap[leaderAHandle] = Preset.LeaderA;
            _handleStanceMap[leaderBHandle] = Preset.LeaderB;

            if (interaction == null)
                return;

            foreach (Ped ped in EnumerateRoster(interaction))
                ResolveStance(interaction, ped?.Handle ?? 0, out _);
        }

        public Preset ResolveStance(Interaction interaction, int pedHandle, out bool changed)
        {
            changed = false;

            if (!GetIsActive() || interaction == null || pedHandle == 0)
                return Preset.None;

            // A cached stance is returned with changed left false, so no ped is rolled twice
            // before the next Start.
            if (_handleStanceMap.TryGetValue(pedHandle, out var existing))
                return existing;

            bool? isLeaderA = ResolveTeam(interaction, pedHandle);
            bool? initiatorIsA = ResolveTeam(interaction, GetLeaderAHandle());
            // A ped found on neither side is not cached, so a later call can still resolve it.
            if (!isLeaderA.HasValue || !initiatorIsA.HasValue)
                return Preset.None;

            Preset assigned;
            if (isLeaderA.Value == initiatorIsA.Value)
            {
                assigned = Preset.Confront;
            }
            else
            {
                // NextDouble is below 1, so chance 100 always gives Confront and chance 0 never
                // does; with chance 30, a draw of 0.25 gives 25 (Confront) and a draw of 0.5 gives
                // 50 (Approach).
                assigned = (_rng.NextDouble() * 100.0) < Chance()
                    ? Preset.Confront
                    : Preset.Approach;
            }

            _handleStanceMap[pedHandle] = assigned;
            changed = true;
            return assigned;
        }

        public void MarkTriggered(int generation)
        {
            if (!GetIsActive() || generation != GetGeneration())
                return;

            SetIsTriggered(true);
        }

        /// <summary>
        /// Only the generation is checked here; the stance map is kept, so Describe still counts
        /// the last run.
        /// </summary>
        public void Deactivate(int generation)
        {
            if (generation != GetGeneration())
                return;

            SetIsActive(false);
            SetIsTriggered(false);
        }

        /// <summary>
        /// Same side test as ResolveStance, but without the active check and without caching.
        /// </summary>
        public bool IsSameSide(Interaction interaction, int pedHandle)
        {
            bool? isLeaderA = ResolveTeam(interaction, pedHandle);
            bool? initiatorIsA = ResolveTeam(interaction, GetLeaderAHandle());
            return isLeaderA.HasValue && initiatorIsA.HasValue && isLeaderA.Value == initiatorIsA.Value;
        }

        public string Describe()
        {
            int confrontCount = 0;
            int approachCount = 0;

            // Leader entries are neither Confront nor Approach, so they fall outside both counts.
            foreach (var stance in _handleStanceMap.Values)
            {
                if (stance == Preset.Confront) confrontCount++;
                else if (stance == Preset.Approach) approachCount++;
            }

            return String.Format(StringTable.TrackerDebugPrefix(), GetGeneration(), GetLeaderAHandle(), GetLeaderBHandle())
                   + String.Format(StringTable.TrackerDebugSuffix(), confrontCount, approachCount, Chance());
        }

        /// <summary>
        /// Returns true for leader A's side, false for leader B's side, and null when the handle is
        /// 0 or not found. The order of checks means a handle listed on both sides counts as side
        /// A.
        /// </summary>
        private static bool? ResolveTeam(Interaction interaction, int pedHandle)
        {
            if (interaction == null || pedHandle == 0)
                return null;

            if (interaction.LeaderA != null && interaction.LeaderA.Handle == pedHandle)
                return true;

            if (interaction.LeaderB != null && interaction.LeaderB.Handle == pedHandle)
                return false;

            if (interaction.AlliesA != null)
            {
                foreach (Ally ally in interaction.AlliesA)
                {
                    if (ally?.Ped != null && ally.Ped.Handle == pedHandle)
                        return true;
                }
            }

            if (interaction.AlliesB != null)
            {
                foreach (Ally ally in interaction.AlliesB)
                {
                    if (ally?.Ped != null && ally.Ped.Handle == pedHandle)
                        return false;
                }
            }

            return null;
        }

        private static IEnumerable<Ped> EnumerateRoster(Interaction interaction)
        {
            // Handles already yielded are skipped, so a ped listed twice is resolved once; the
            // enumeration is lazy and builds its own set on each pass.
            var seen = new HashSet<int>();

            if (interaction.LeaderA != null && seen.Add(interaction.LeaderA.Handle))
                yield return interaction.LeaderA;

            if (interaction.LeaderB != null && seen.Add(interaction.LeaderB.Handle))
                yield return interaction.LeaderB;

            if (interaction.AlliesA != null)
            {
                foreach (Ally ally in interaction.AlliesA)
                {
                    if (ally?.Ped != null && seen.Add(ally.Ped.Handle))
                        yield return ally.Ped;
                }
            }

            if (interaction.AlliesB != null)
            {
                foreach (Ally ally in interaction.AlliesB)
                {
                    if (ally?.Ped != null && seen.Add(ally.Ped.Handle))
                        yield return ally.Ped;
                }
            }
        }
    }
}
