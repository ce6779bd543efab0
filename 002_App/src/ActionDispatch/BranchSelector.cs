/*
 * Chooses the target step name for a branch from a list of options. It keeps the options whose
 * condition is empty or passes the injected evaluator, then makes a weighted random pick among
 * them. If no option qualifies, it falls back to the first option without a condition, or returns
 * null. The no-match and fallback outcomes are logged, but only when the outcome differs from the
 * last one recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InteractV.Models;

namespace ActionDispatch
{
    internal sealed class BranchSelector
    {
        private readonly Random random;
        private readonly Func<string, bool> evaluateCondition;
        private readonly Action<string> logAction;
        /// <summary>
        /// Holds the last logged outcome key, such as "fallback:X" or "none:…", so the same outcome
        /// is not logged again.
        /// </summary>
        private string lastChosenBranchTarget;

        public BranchSelector(Random random, Func<string, bool> evaluateCondition, Action<string> logAction)
        {
            this.random = random ?? throw new ArgumentNullException(nameof(random));
            this.evaluateCondition = evaluateCondition ?? throw new ArgumentNullException(nameof(evaluateCondition));
            this.logAction = logAction ?? throw new ArgumentNullException(nameof(logAction));
        }

        public string PickBranch(List<BranchOption> options)
        {
            // A null or empty list yields no branch, without logging.
            if (options == null || options.Count == 0) return null;

            var eligible = new List<BranchOption>();
            foreach (var opt in options)
            {
                if (string.IsNullOrEmpty(opt.Condition) || evaluateCondition(opt.Condition))
                    eligible.Add(opt);
            }
            if (eligible.Count == 0)
            {
                var unconditional = options.FirstOrDefault(opt => string.IsNullOrEmpty(opt.Condition));
                if (unconditional == null)
                {
                    SetLastChosenBranchTarget("none:" + string.Join(", ", options.Select(opt => opt.Condition)), "Branch: No eligible options (conditions: " + string.Join(", ", options.Select(opt => opt.Condition)));
                    return null;
                }
                SetLastChosenBranchTarget("fallback:" + unconditional.TargetStepName, "Branch: Conditions unmet, fallback to target=" + unconditional.TargetStepName + ")");
                return unconditional.TargetStepName;
            }

            // Non-positive total weight, for example when every weight is zero, switches to a
            // uniform random pick.
            int totalWeight = eligible.Sum(opt => opt.Weight);
            if (totalWeight <= 0)
                return eligible[random.Next(eligible.Count)].TargetStepName;

            // Worked example: for weights 2 and 3, the total is 5 and the roll is 0–4. A roll of
            // 0–1 picks the first option and 2–4 picks the second.
            int roll = random.Next(0, totalWeight);
            int accum = 0;
            foreach (var opt in eligible)
            {
                accum += opt.Weight;
                if (roll < accum)
                    return opt.TargetStepName;
            }
            // Reached only when the running sum never exceeds the roll.
            return eligible.Last().TargetStepName;
        }

        private void SetLastChosenBranchTarget(string target, string logMessage)
        {
            // A repeated outcome returns here before logging, so a branch that keeps failing the
            // same way logs once.
            if (lastChosenBranchTarget == target) return;
            lastChosenBranchTarget = target;
            logAction(logMessage);
        }
    }
}
