/*
 * A static registry keyed by rule name holds context rules, and RegisterDefaults fills it with six
 * of them, each writing named scores into an Interaction through the shared Evaluate(actor,
 * target, interaction) call. NumericAdvantageRule sets CombatWin and CombatWinB outright, while
 * FactionMoraleRule shifts whatever values are already there, so the morale shift only survives if
 * it is evaluated after numeric advantage. EnvironmentRule throttles its scans and
 * GrudgeMemoryRule runs once per interaction, both keeping per-interaction state keyed by the
 * interaction's InteractionStartTime.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using Support;

namespace InteractV.Runtime
{
    /// <summary>
    /// Contextual Rule Registry to decouple evaluation logic from the Arbiter.
    /// </summary>
    public static class ContextRuleRegistry
    {
        /// <summary>
        /// Keyed by each rule's Name; registering a second rule with the same name replaces the
        /// first rather than throwing.
        /// </summary>
        private static readonly Dictionary<string, IContextRule> _rules = new Dictionary<string, IContextRule>();

        public static void Register(IContextRule rule)
        {
            _rules[rule.Name] = rule;
        }

        public static IContextRule Get(string name)
        {
            // A missing name leaves rule at its default, so callers get null and must check for
            // it.
            _rules.TryGetValue(name, out IContextRule rule);
            return rule;
        }

        /// <summary>
        /// Builds a fresh instance of each default rule; calling it again replaces the earlier
        /// instances and drops the per-interaction state they held, such as scan times and
        /// processed grudges.
        /// </summary>
        public static void RegisterDefaults(Configuration.Config config, TerritoryEngine engine, FactionBrain brain)
        {
            Register(new NumericAdvantageRule());
            Register(new WeaponDetectionRule());
            Register(new TerritoryRule(config, engine));
            Register(new EnvironmentRule(config));
            Register(new GrudgeMemoryRule());
            Register(new FactionMoraleRule(brain));
        }
    }

    /// <summary>
    /// Applies influence based on faction Respect and Aggression levels.
    /// </summary>
    public class FactionMoraleRule : IContextRule
    {
        public string Name => "Faction Morale Influence";

        private readonly FactionBrain _brain;

        public FactionMoraleRule(FactionBrain brain)
        {
            _brain = brain;
        }

        public void Evaluate(Ped actor, Ped target, Interaction interaction)
        {
            if (interaction == null || _brain == null)
            {
                return;
            }

            // The GangId's string form is the faction key the brain is queried with.
            string factionA = interaction.GangA.ToString();
            string factionB = interaction.GangB.ToString();

            // Apply respect bonus to CombatWin/Legitimacy
            float respectA = _brain.GetRespect(factionA, 50f) - 50f; // Range [-50, 50]
            // Unknown factions default to respect 50, which shifts to zero and leaves the combat
            // scores unchanged.
            float respectB = _brain.GetRespect(factionB, 50f) - 50f;

            float currentCombatA = interaction.GetScore("CombatWin");
            // Clamped to 0..100: with CombatWin 60 and respect 70 the shift is +20, giving 80;
            // with CombatWin 90 the same shift gives 110, clamped to 100.
            interaction.SetScore("CombatWin", Math.Min(Math.Max(currentCombatA + respectA, 0f), 100f));

            float currentCombatB = interaction.GetScore("CombatWinB");
            interaction.SetScore("CombatWinB", Math.Min(Math.Max(currentCombatB + respectB, 0f), 100f));

            // Apply aggression influence to aggressiveness scores
            interaction.SetScore("AggressionA", _brain.GetAggression(factionA));
            // Aggression values replace any earlier AggressionA and AggressionB scores instead of
            // being added to them.
            interaction.SetScore("AggressionB", _brain.GetAggression(factionB));
        }
    }

    /// <summary>
    /// Adjusts combat probability based on the numeric advantage (allies count).
    /// </summary>
    public class NumericAdvantageRule : IContextRule
    {
        public string Name => "Numeric Advantage";

        public void Evaluate(Ped actor, Ped target, Interaction interaction)
        {
            if (interaction == null)
            {
                return;
            }

            // Each side counts its leader plus its allies.
            int countA = 1 + interaction.AlliesA.Count;
            int countB = 1 + interaction.AlliesB.Count;
            int difference = countA - countB;

            // Each extra man is worth 15 points, clamped to 10..90, and the two scores always sum
            // to 100: with 3 against 1 the difference is 2, giving 80 and 20; with 5 against 1 it
            // is 4, giving 110 and -10, clamped to 90 and 10.
            float scoreA = Math.Min(Math.Max(50f + difference * 15f, 10f), 90f);
            float scoreB = Math.Min(Math.Max(50f - difference * 15f, 10f), 90f);

            // Both scores are set, not added, so any adjustment written to them before this rule
            // runs is lost.
            interaction.SetScore("CombatWin", scoreA);
            interaction.SetScore("CombatWinB", scoreB);
        }
    }

    /// <summary>
    /// Adjusts aggressiveness based on detection of weapons.
    /// </summary>
    public class WeaponDetectionRule : IContextRule
    {
        public string Name => "Weapon Detection";

        public void Evaluate(Ped actor, Ped target, Interaction interaction)
        {
            // Only the target is checked; a missing or deleted target leaves Aggressiveness
            // untouched.
            if (interaction == null || target == null || !target.Exists())
            {
                return;
            }
            // Check if target is holding any weapon (not unarmed)
            if (target.Weapons.Current.Hash != WeaponHash.Unarmed)
            {
                // Any weapon other than bare hands, melee included, adds 0.3 to Aggressiveness;
                // AddScore also receives 100 as its last argument.
                interaction.AddScore("Aggressiveness", 0.3f, 100f);
            }
        }
    }

    /// <summary>
    /// Computes environmental pressure from the ambient peds near the actor that
    /// do not belong to the involved factions, and scores the time of day.
    /// </summary>
    public class EnvironmentRule : IContextRule
    {
        public string Name => "Environmental Pressure";

        private readonly Configuration.Config _config;
        /// <summary>
        /// Maps an interaction's start time to the earliest game time of its next scan.
        /// </summary>
        private readonly Dictionary<int, int> _lastScanTimes = new Dictionary<int, int>();
        private const int ScanIntervalMs = 2500;
        private const float ScanRadius = 50f;

        public EnvironmentRule(Configuration.Config config)
        {
            _config = config;
        }

        public void Evaluate(Ped actor, Ped target, Interaction interaction)
        {
            if (interaction == null || actor == null || !actor.Exists())
            {
                return;
            }

            int interactionId = interaction.InteractionStartTime;
            // Between scans the method returns without writing, so this rule does not rewrite
            // Territory or TimeOfDay until the interval has passed.
            if (_lastScanTimes.TryGetValue(interactionId, out int nextScanTime) && Game.GameTime < nextScanTime)
            {
                return;
            }

            // The next scan time is stored before scanning, so a scan that finds nobody still
            // waits the full 2.5 s interval.
            _lastScanTimes[interactionId] = Game.GameTime + ScanIntervalMs;

            Vector3 actorPos = actor.Position;
            // Leaders and allies of both sides are excluded by handle so the participants never
            // count as ambient presence.
            HashSet<int> excludedHandles = new HashSet<int>();
            if (interaction.LeaderA != null && interaction.LeaderA.Exists())
            {
                excludedHandles.Add(interaction.LeaderA.Handle);
            }
            if (interaction.LeaderB != null && interaction.LeaderB.Exists())
            {
                excludedHandles.Add(interaction.LeaderB.Handle);
            }
            foreach (Ally ally in interaction.AlliesA)
            {
                if (ally.Ped != null && ally.Ped.Exists())
                {
                    excludedHandles.Add(ally.Ped.Handle);
                }
            }
            foreach (Ally ally in interaction.AlliesB)
            {
                if (ally.Ped != null && ally.Ped.Exists())
                {
                    excludedHandles.Add(ally.Ped.Handle);
                }
            }

            // None and Civil are not treated as factions, so civilians near the actor who are not
            // participants count as presence.
            HashSet<GangId> factionGangs = new HashSet<GangId>();
            if (interaction.GangA != GangId.None && interaction.GangA != GangId.Civil)
            {
                factionGangs.Add(interaction.GangA);
            }
            if (interaction.GangB != GangId.None && interaction.GangB != GangId.Civil)
            {
                factionGangs.Add(interaction.GangB);
            }

            int presenceCount = 0;
            var nearbyPeds = PedQuery.FindPedsInRange(actorPos, ScanRadius);
            if (nearbyPeds != null)
            {
                foreach (Ped ped in nearbyPeds)
                {
                    if (ped == null || !ped.Exists() || ped.IsDead)
                    {
                        continue;
                    }

                    if (excludedHandles.Contains(ped.Handle))
                    {
                        continue;
                    }

                    // With no faction gangs or no config the gang lookup is skipped and every
                    // living non-participant in range counts.
                    if (factionGangs.Count > 0 && _config != null)
                    {
                        GangId pedGang = PedQuery.GetGangOfPed(_config, ped);
                        if (factionGangs.Contains(pedGang))
                        {
                            continue; // Belongs to one of the involved factions, not ambient presence
                        }
                    }

                    presenceCount++;
                }
            }

            // Presence saturates at 15 peds: 6 peds give 0.4, and 15 or more give 1.0.
            float territoryScore = Math.Min(Math.Min(presenceCount / 15f, 1.0f), 1.0f);
            interaction.SetScore("Territory", territoryScore);

            DebugUtils.Log(_config, string.Format(
                "[ENV] scan {0}: men {1}, pressure {2}",
                interactionId, presenceCount, territoryScore));

            // Hours 8 to 16 score 1.0, hours 6-7 and 17-18 score 0.5, and all other hours score
            // 0.0.
            int hour = Function.Call<int>(Hash.GET_CLOCK_HOURS);
            float timeOfDayScore;
            if (hour >= 8 && hour < 17)
            {
                timeOfDayScore = 1.0f; // daylight
            }
            else if ((hour >= 6 && hour < 8) || (hour >= 17 && hour < 19))
            {
                timeOfDayScore = 0.5f; // dawn / dusk
            }
            else
            {
                timeOfDayScore = 0.0f; // night
            }
            interaction.SetScore("TimeOfDay", timeOfDayScore);
        }
    }

    /// <summary>
    /// Checks historical grudges/favors between gang leaders.
    /// Updates Aggressiveness based on personal memory.
    /// </summary>
    public class GrudgeMemoryRule : IContextRule
    {
        public string Name => "Grudge Memory";

        /// <summary>
        /// Start times of interactions this rule has already evaluated.
        /// </summary>
        private readonly HashSet<int> _processedInteractions = new HashSet<int>();

        public void Evaluate(Ped actor, Ped target, Interaction interaction)
        {
            if (interaction == null)
            {
                return;
            }

            int interactionId = interaction.InteractionStartTime;
            if (_processedInteractions.Contains(interactionId))
            {
                return; // One-shot rule per interaction
            }

            // The id is recorded before the leader check, so an interaction with a missing leader
            // is not retried later.
            _processedInteractions.Add(interactionId);

            // A missing leader yields handle 0, which ends evaluation.
            int handleA = interaction.LeaderA?.Handle ?? 0;
            int handleB = interaction.LeaderB?.Handle ?? 0;

            if (handleA == 0 || handleB == 0)
            {
                return;
            }

            float relationScore = PedQuery.GetStoredRelation(handleA, handleB);
            // Only positive stored relations matter; zero and negative values add nothing, and a
            // relation of 40 adds 20 to Aggressiveness.
            if (relationScore > 0f)
            {
                // Positive relation (grudge) increases aggressiveness
                interaction.AddScore("Aggressiveness", relationScore * 0.5f, 100f);
            }
        }
    }
}
