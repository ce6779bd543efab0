using System;
using System.Collections.Generic;
using System.Linq;
using GTA;

namespace InteractV.Models
{
    /// <summary>
    /// Combat score tracking for a scene.
    /// </summary>
    public sealed class InteractionScoreboard
    {
        public Dictionary<string, float> Scores { get; set; } = new Dictionary<string, float>();

        public float GetScore(string name)
        {
            // A name with no entry scores 0.
            return Scores.TryGetValue(name, out var v) ? v : 0f;
        }

        public void AddScore(string name, float amount, float max = 100f)
        {
            var current = GetScore(name);
            // The result is clamped to 0 to max. For example, a score of 95 plus 10 with the
            // default max gives 100, and 5 minus 10 gives 0.
            Scores[name] = Math.Min(Math.Max(current + amount, 0f), max);
        }

        public void SetScore(string name, float value)
        {
            SetScore(name, value, 100f);
        }

        /// <summary>
        /// Clamps the value to the same 0 to max range that AddScore uses.
        /// </summary>
        public void SetScore(string name, float value, float max)
        {
            Scores[name] = Math.Min(Math.Max(value, 0f), max);
        }

        // Grudge tracking: "who has hurt me the most?" — stored per-team, keyed by ped handle.
        public Dictionary<int, float> GrudgeA { get; set; } = new Dictionary<int, float>();
        public Dictionary<int, float> GrudgeB { get; set; } = new Dictionary<int, float>();

        public IEnumerable<float> GrudgeAValues => GrudgeA.Values;
        public IEnumerable<float> GrudgeBValues => GrudgeB.Values;

        public void AddGrudge(bool isTeamA, int pedHandle, float amount)
        {
            // GrudgeA holds grudges against team A's attackers, and the same handle can appear in
            // both maps.
            var grudge = isTeamA ? GrudgeA : GrudgeB;
            // If the handle is absent, current stays 0. Grudges are not clamped and can go
            // negative if a negative amount is passed.
            grudge.TryGetValue(pedHandle, out var current);
            grudge[pedHandle] = current + amount;
        }

        /// <summary>
        /// Find the ped with the highest grudge against our team. If no grudge exists or
        /// the leader is the highest, returns the opposing team's leader as fallback.
        /// </summary>
        public Ped GetPriorityTarget(bool forTeamA, List<Ally> enemies, Ped enemyLeader)
        {
            var grudge = forTeamA ? GrudgeA : GrudgeB;
            if (grudge.Count == 0)
                return enemyLeader;

            int maxHandle = -1;
            // Starting at 0 means only positive grudges count, and on a tie the first entry in
            // dictionary order is kept.
            float maxValue = 0f;
            foreach (var kv in grudge)
            {
                if (kv.Value > maxValue)
                {
                    maxHandle = kv.Key;
                    maxValue = kv.Value;
                }
            }

            // Also covers the case where every grudge is 0 or below, because maxHandle stays -1.
            if (maxHandle <= 0)
                return enemyLeader;

            // Check if it's the leader
            if (enemyLeader != null && maxHandle == enemyLeader.Handle)
                return enemyLeader;

            // Find the ped with that handle
            var target = enemies?.Find(a => a.Ped != null && a.Ped.Exists() && a.Ped.Handle == maxHandle)?.Ped;
            // Falls back to the leader when the grudged ped is no longer among the enemies or no
            // longer exists.
            return target ?? enemyLeader;
        }
    }
}
