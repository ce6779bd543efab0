/*
 * Evaluates comma-separated condition strings against the current scene and config.
 * TryValidateConditions trims each item and passes it to EvaluateSingleCondition. That method
 * first tries a relationship-score comparison, then matches the upper-cased text against named
 * condition constants. Most named checks forward to a lazily built InteractionConditions that
 * shares the same two accessors. Day and night checks read the game clock, and arrival checks pick
 * a betrayal strategy once per interaction by weighted random choice and store it on the
 * interaction. Scene and config are fetched through delegates on each use, so every evaluation
 * sees what the accessors currently return.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using InteractV;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;

namespace ActionDispatch
{
    internal sealed class InteractionConditions2
    {
        /// <summary>
        /// Invoked on every lookup rather than captured once, so a replaced scene is seen at once.
        /// </summary>
        private readonly Func<SceneContext> sceneContextAccessor;
        private readonly Func<Config> configAccessor;
        /// <summary>
        /// Null until the first named check needs it; see GetInteractionConditions.
        /// </summary>
        private InteractionConditions interactionConditions;
        /// <summary>
        /// Static, so every instance draws its weighted picks from one shared sequence.
        /// </summary>
        private static readonly Random WeightedRandom = new Random();

        public InteractionConditions2(Func<SceneContext> sceneContextAccessor, Func<Config> configAccessor)
        {
            // Both accessors are required; a null one throws here instead of failing later during
            // evaluation.
            this.sceneContextAccessor = sceneContextAccessor ?? throw new ArgumentNullException(nameof(sceneContextAccessor));
            this.configAccessor = configAccessor ?? throw new ArgumentNullException(nameof(configAccessor));
        }

        private SceneContext GetSceneContext()
        {
            return sceneContextAccessor();
        }

        private Config GetConfig()
        {
            return configAccessor();
        }

        private InteractionConditions GetInteractionConditions()
        {
            // Built on first use from the accessors themselves, not their current values, so the
            // helper also reads live scene and config.
            return interactionConditions ?? (interactionConditions = new InteractionConditions(sceneContextAccessor, configAccessor));
        }

        /// <summary>
        /// AND logic over comma-separated items. A null or empty string passes and leaves
        /// failedCond null. On failure, failedCond holds the trimmed text of the first unmet item;
        /// later items are not evaluated. Example: "LeadersClose, A &gt; 50" is checked as
        /// "LeadersClose" then "A &gt; 50".
        /// </summary>
        public bool TryValidateConditions(string cond, out string failedCond)
        {
            failedCond = null;
            if (string.IsNullOrEmpty(cond)) return true; // No conditions = always pass

            // Split by comma and check each condition (AND logic)
            foreach (string conditionItem in cond.Split(','))
            {
                string singleCondition = conditionItem.Trim();
                // Blank items, as in "X,,Y" or a trailing comma, are skipped rather than failing
                // the list.
                if (!string.IsNullOrEmpty(singleCondition) && !EvaluateSingleCondition(singleCondition))
                {
                    failedCond = singleCondition;
                    return false; // Fail fast on first unmet condition
                }
            }

            return true; // All conditions met
        }

        /// <summary>
        /// A score pattern whose comparison is false also returns false from the first check, so it
        /// falls through to the switch and normally ends in the default branch.
        /// </summary>
        private bool EvaluateSingleCondition(string condition)
        {
            // Check for relationship score comparison patterns (e.g., "A > 42", "B < 35", "A = 50")
            if (EvaluateRelationshipScoreCondition(condition))
            {
                return true; // It was handled by the relationship score logic
            }

            // The switch compares the upper-cased text, so only constants written in upper case
            // can match.
            string upper = condition.ToUpper();
            switch (upper)
            {
                // Vehicles and leader positions
                case CorePlugin.Conditions.FreeVehicleNearLeader: return HasFreeVehicleNearLeader();
                case CorePlugin.Conditions.LeaderBInDriveableVehicle: return IsLeaderBInDriveableVehicle();
                case CorePlugin.Conditions.LeaderBOnFoot: return IsLeaderBOnFoot();
                case CorePlugin.Conditions.LeaderAInVehicle: return IsLeaderAInVehicle();
                case CorePlugin.Conditions.LeaderANotInVehicle: return !IsLeaderAInVehicle();
                case CorePlugin.Conditions.LeadersApart: return AreLeadersApart();
                case CorePlugin.Conditions.LeadersClose: return AreLeadersClose();
                case CorePlugin.Conditions.LeadersNotApart: return !AreLeadersApart();
                case CorePlugin.Conditions.LeaderBHasDriveableVehicle: return LeaderBHasDriveableVehicle();
                case CorePlugin.Conditions.NeedsMoreVehicles: return NeedsMoreVehicles();
                case CorePlugin.Conditions.LeaderBStateMatched: return IsLeaderBStateMatched();
                case CorePlugin.Conditions.LeaderBInPrimaryGroup: return IsLeaderBInGroup(CorePlugin.Shared.PrimaryGroup);
                case CorePlugin.Conditions.LeaderBInSecondaryGroup: return IsLeaderBInGroup(CorePlugin.Shared.SecondaryGroup);

                // Targets
                case CorePlugin.Conditions.TargetDead: return IsTargetDead();
                case CorePlugin.Conditions.TargetAlive: return IsTargetAlive();
                case CorePlugin.Conditions.GangTargetNearby: return IsGangTargetNearby();
                case CorePlugin.Conditions.NoGangTargetNearby: return !IsGangTargetNearby();
                case CorePlugin.Conditions.ArsonNearLeader: return CanArsonNearLeader();
                case CorePlugin.Conditions.NoArsonNearLeader: return !CanArsonNearLeader();

                // Actors and allies
                case CorePlugin.Conditions.ActorAInSeat: return IsActorInSeat(CorePlugin.Shared.SideA);
                case CorePlugin.Conditions.ActorBInSeat: return IsActorInSeat(CorePlugin.Shared.SideB);
                case CorePlugin.Conditions.AllyAdvantageA: return HasAllyAdvantage(CorePlugin.Shared.SideA);
                case CorePlugin.Conditions.AllyAdvantageB: return HasAllyAdvantage(CorePlugin.Shared.SideB);
                case CorePlugin.Conditions.EqualAllies: return HaveEqualAllies();
                case CorePlugin.Conditions.NoAlliesA: return HasNoAlliesA();
                case CorePlugin.Conditions.FewerAlliesA: return HasFewerAlliesA();

                // Arrival strategy conditions
                case CorePlugin.Conditions.Conflict: return GetBetrayalArrival() == CorePlugin.Strategies.Conflict;
                case CorePlugin.Conditions.Ambush: return GetBetrayalArrival() == CorePlugin.Strategies.Ambush;
                case CorePlugin.Conditions.Trade: return GetBetrayalArrival() == CorePlugin.Strategies.Trade;
                case CorePlugin.Conditions.Night:
                    // The hour comes from the game clock. With no config, both Night and Day are
                    // false.
                    return GetConfig() != null && GetConfig().IsNightHour(GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_HOURS)); // Night = current time is night
                case CorePlugin.Conditions.Day:
                    return GetConfig() != null && !GetConfig().IsNightHour(GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_HOURS)); // Day = current time is not night

                // Arrests
                case CorePlugin.Conditions.ArrestingCriticalCriminal:
                    {
                        // With no interaction, this check is false and the NotArresting check
                        // below is true, so the pair stays complementary.
                        return GetSceneContext()?.Interaction != null && GetSceneContext().Interaction.ArrestExtractionRequested;
                    }
                case CorePlugin.Conditions.NotArrestingCriticalCriminal:
                    {
                        return GetSceneContext()?.Interaction == null || !GetSceneContext().Interaction.ArrestExtractionRequested;
                    }
                default:
                    // An unknown or misspelled name is logged and fails, which makes the whole
                    // list in TryValidateConditions fail.
                    DebugUtils.Log(GetConfig(), "Unhandled condition: " + condition);
                    return false; // Unhandled condition always evaluates to false
            }
        }

        /// <summary>
        /// Returns false both when the text is not a score pattern and when the comparison does not
        /// hold. Without an interaction, every item skips this path.
        /// </summary>
        private bool EvaluateRelationshipScoreCondition(string condition)
        {
            if (GetSceneContext()?.Interaction == null) return false;

            // Tokens are split on spaces, so "A>50" is one token and is not recognized; "A > 50"
            // gives three.
            string[] result = condition.Trim().Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
            if (result.Length != 3) return false; // Pattern must be exactly "A > 50" (3 parts)

            string lead = result[0];
            // The operator is lower-cased before comparison with the operator constants.
            string op = result[1].ToLower();
            if (op != CorePlugin.Conditions.GreaterThan && op != CorePlugin.Conditions.LessThan && op != CorePlugin.Conditions.Equals && op != CorePlugin.Conditions.GreaterThanOrEqual && op != CorePlugin.Conditions.LessThanOrEqual)
                return false; // Invalid operator

            // The value is parsed with invariant culture, so "42.5" works regardless of system
            // locale.
            if (!float.TryParse(result[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float val))
                return false; // Invalid target value

            // Get the current relationship score
            float score = GetSceneContext().Interaction.GetScore(lead);

            if (op == CorePlugin.Conditions.GreaterThan) return score > val;
            if (op == CorePlugin.Conditions.LessThan) return score < val;
            // Equality uses a tolerance of 0.01. A score of 49.995 equals 50, but 50.02 does not.
            if (op == CorePlugin.Conditions.Equals) return System.Math.Abs(score - val) < 0.01f; // Account for floating-point precision
            if (op == CorePlugin.Conditions.GreaterThanOrEqual) return score >= val;
            if (op == CorePlugin.Conditions.LessThanOrEqual) return score <= val;

            return false; // Unhandled operator
        }

        /// <summary>
        /// Returns the interaction's stored strategy if one is set, otherwise selects and stores
        /// one. With no interaction it returns Trade and stores nothing.
        /// </summary>
        private string GetBetrayalArrival()
        {
            var primaryActivity = GetSceneContext()?.Interaction;
            if (primaryActivity == null)
                return CorePlugin.Strategies.Trade; // Default fallback

            // If already determined, return it
            if (!string.IsNullOrEmpty(primaryActivity.BetrayalArrival))
                return primaryActivity.BetrayalArrival;

            // Case-insensitive set. It filters configured entries and supplies the canonical
            // spelling of the chosen one.
            var supportedStrategies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                CorePlugin.Strategies.Conflict,
                CorePlugin.Strategies.Trade,
                CorePlugin.Strategies.Ambush,
            };

            // Trade remains the result when gang A has no profile or betrayal list, or when no
            // entry is eligible.
            string selectedStrategy = CorePlugin.Strategies.Trade;
            if (GetConfig()?.GangLoadouts != null &&
                GetConfig().GangLoadouts.TryGetValue(primaryActivity.GangA, out var gangProfile) &&
                gangProfile?.Strategies != null &&
                gangProfile.Strategies.TryGetValue(CorePlugin.StrategyJsonFields.BetrayalsJsonField, out var betrayalStrategies) &&
                betrayalStrategies != null)
            {
                // Read once so every entry is tested against the same hour.
                int currentHour = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_HOURS);
                var eligible = betrayalStrategies
                    .Where(spec => spec != null
                        && spec.IsActiveAtHour(currentHour)
                        && supportedStrategies.Contains(spec.Betrayal?.Trim() ?? CorePlugin.Shared.EmptyString))
                    .ToList();

                if (eligible.Count > 0)
                {
                    // Weights below 1 count as 1, so each eligible entry can be chosen. Example:
                    // weights 3, 0 and 2 become 3, 1 and 2, for a total of 6. A pick of 4 goes
                    // 4-3=1, 1-1=0, 0-2=-2, which selects the third entry.
                    int totalWeight = eligible.Sum(spec => Math.Max(1, spec.Weight));
                    int pick = WeightedRandom.Next(Math.Max(1, totalWeight));
                    foreach (var spec in eligible)
                    {
                        pick -= Math.Max(1, spec.Weight);
                        if (pick < 0)
                        {
                            // Takes the set's spelling rather than the entry's raw text, so "
                            // ambush" and "Ambush" both yield the constant that the arrival
                            // conditions compare with ==.
                            selectedStrategy = supportedStrategies.First(s => string.Equals(s, spec.Betrayal.Trim(), StringComparison.OrdinalIgnoreCase));
                            break;
                        }
                    }
                }
            }

            // Cache the result
            primaryActivity.BetrayalArrival = selectedStrategy;
            // The strategy is stored just above, so later Conflict, Ambush and Trade checks in the
            // same interaction agree with this pick.
            DebugUtils.Log(GetConfig(), $"Arrival scenario for {primaryActivity.GangA} = {selectedStrategy}");
            return selectedStrategy;
        }

        /// <summary>
        /// This and the following private helpers forward unchanged to the lazily built
        /// InteractionConditions, so its methods decide those conditions.
        /// </summary>
        private bool LeaderBHasDriveableVehicle()
        {
            return GetInteractionConditions().LeaderBHasDriveableVehicle();
        }

        private bool IsLeaderBOnFoot()
        {
            return GetInteractionConditions().IsLeaderBOnFoot();
        }

        private bool IsLeaderAInVehicle()
        {
            return GetInteractionConditions().IsLeaderAInVehicle();
        }

        private bool AreLeadersApart()
        {
            return GetInteractionConditions().AreLeadersApart();
        }

        private bool AreLeadersClose()
        {
            return GetInteractionConditions().AreLeadersClose();
        }

        private bool IsTargetDead()
        {
            return GetInteractionConditions().IsTargetDead();
        }

        private bool IsTargetAlive()
        {
            return GetInteractionConditions().IsTargetAlive();
        }

        private bool IsGangTargetNearby()
        {
            return GetInteractionConditions().IsGangTargetNearby();
        }

        /// <summary>
        /// The side constant from the switch is passed through unchanged.
        /// </summary>
        private bool IsActorInSeat(string side)
        {
            return GetInteractionConditions().IsActorInSeat(side);
        }

        private bool HasAllyAdvantage(string side)
        {
            return GetInteractionConditions().HasAllyAdvantage(side);
        }

        private bool HaveEqualAllies()
        {
            return GetInteractionConditions().HaveEqualAllies();
        }

        private bool HasNoAlliesA()
        {
            return GetInteractionConditions().HasNoAlliesA();
        }

        private bool HasFewerAlliesA()
        {
            return GetInteractionConditions().HasFewerAlliesA();
        }

        private bool NeedsMoreVehicles()
        {
            return GetInteractionConditions().NeedsMoreVehicles();
        }

        private bool IsLeaderBStateMatched()
        {
            return GetInteractionConditions().IsLeaderBStateMatched();
        }

        private bool HasFreeVehicleNearLeader()
        {
            return GetInteractionConditions().HasFreeVehicleNearLeader();
        }

        /// <summary>
        /// Receives the primary or secondary group constant chosen in the switch.
        /// </summary>
        private bool IsLeaderBInGroup(string group)
        {
            return GetInteractionConditions().IsLeaderBInGroup(group);
        }

        private bool IsLeaderBInDriveableVehicle()
        {
            return GetInteractionConditions().IsLeaderBInDriveableVehicle();
        }

        private bool CanArsonNearLeader()
        {
            return GetInteractionConditions().CanArsonNearLeader();
        }
    }
}
