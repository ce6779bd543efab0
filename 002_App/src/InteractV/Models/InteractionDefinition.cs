using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using InteractV.Configuration;

namespace InteractV.Models
{
    /// <summary>
    /// A parsed interaction definition from XML.
    /// </summary>
    public class InteractionDefinition
    {
        public string Name { get; set; }

        /// <summary>Definitions are identified by their name.</summary>
        public string Id => Name;
        public string Description { get; set; }
        public string DescriptionFr { get; set; }
        public int Priority { get; set; }
        public int Cooldown { get; set; }
        public int Chance { get; set; } = 100;
        public int Max { get; set; } = 1;
        public int HourStart { get; set; } = -1;
        public int HourEnd { get; set; } = -1;

        public float PlayerArmedReactionDistance { get; set; }
        public string ScenarioFile { get; set; }

        public List<MatchRule> Matches { get; set; } = new List<MatchRule>();
        public List<ConditionDef> StartConditions { get; set; } = new List<ConditionDef>();

        // Nested AND/OR tree of start conditions.
        public List<ConditionGroup> StartConditionGroups { get; set; } = new List<ConditionGroup>();
        public List<ConditionDef> CancelConditions { get; set; } = new List<ConditionDef>();

        /// <summary>
        /// The actions this definition offers by type, such as a patrol or a pursuit; RunInteraction
        /// and TryStartInteraction pick a definition by one of these types.
        /// </summary>
        public List<ActorAction> ActionDefs { get; set; } = new List<ActorAction>();
        public PedModelFilter Filter { get; set; }

        public float EarlyCancelDistance { get; set; } = 10.0f;
        public float PlayerBackDownDistance { get; set; } = 18.0f;
        public int PlayerBackDownDelay { get; set; } = 4000;
        public int PlayerBackDownRunDelay { get; set; } = 1500;
        public float PlayerBackDownRetargetRadius { get; set; } = 12.0f;
        public bool AllowDeadLeaderB { get; set; }
        public bool CountsTowardCap { get; set; } = true;
        public bool AllowActiveCombat { get; set; }

        // Requires line of sight to the player. Default false.
        public bool RequireLos { get; set; }

        // Requires the player to be on foot. Default false.
        public bool RequireOnFoot { get; set; }

        /// <summary>
        /// Check if this definition's allowed hours contain the given current hour.
        /// If either start or end is &lt; 0, the definition is always active.
        /// If start &lt;= end (e.g. 8 to 16), it's active between start and end.
        /// If start &gt; end (e.g. 21 to 5), it's active from start to midnight, and from midnight to end.
        /// </summary>
        public bool IsActiveAtHour(int currentHour)
        {
            // A negative value on either end turns the hour window off, so the default of -1 means
            // always active.
            if (HourStart < 0 || HourEnd < 0)
                return true; // Always-on

            // Equal start and end gives an empty window, so the definition is never active at any
            // hour.
            if (HourStart <= HourEnd)
            {
                // The end hour is exclusive. For example, 8 to 16 accepts hours 8 through 15 and
                // rejects 16.
                return currentHour >= HourStart && currentHour < HourEnd;
            }
            else
            {
                // A window that wraps past midnight. For example, 21 to 5 accepts 21, 22, 23 and 0
                // through 4, and rejects 5.
                return currentHour >= HourStart || currentHour < HourEnd;
            }
        }

        /// <summary>
        /// Returns true if any start condition of the requested type exists — top-level entry
        /// in <see cref="StartConditions"/> or nested anywhere in the StartConditionGroups
        /// AND/OR tree.
        /// </summary>
        public bool HasStartCondition(string type)
        {
            // Top-level conditions are checked before the group tree, and type names match without
            // regard to case.
            foreach (var c in StartConditions)
                if (string.Equals(c.Type, type, StringComparison.OrdinalIgnoreCase))
                    return true;
            return HasStartConditionInGroups(StartConditionGroups, type);
        }

        /// <summary>
        /// Depth-first walk that returns on the first match. It does not check whether a group is
        /// AND or OR, only whether the type appears somewhere.
        /// </summary>
        private static bool HasStartConditionInGroups(IEnumerable<ConditionGroup> groups, string type)
        {
            foreach (var g in groups)
            {
                foreach (var c in g.Conditions)
                    if (string.Equals(c.Type, type, StringComparison.OrdinalIgnoreCase))
                        return true;
                if (HasStartConditionInGroups(g.Groups, type))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first start condition of the requested type, whether it lives at the top
        /// level or inside the nested AND/OR group tree.
        /// </summary>
        public ConditionDef GetStartCondition(string type)
        {
            foreach (var c in StartConditions)
                if (string.Equals(c.Type, type, StringComparison.OrdinalIgnoreCase))
                    return c;
            // Returns null when no condition of that type exists at any level.
            return FindConditionInGroups(StartConditionGroups, type);
        }

        /// <summary>
        /// Conditions directly in a group are searched before its subgroups, so a shallower match
        /// wins over a deeper one within the same branch.
        /// </summary>
        private static ConditionDef FindConditionInGroups(IEnumerable<ConditionGroup> groups, string type)
        {
            foreach (var g in groups)
            {
                foreach (var c in g.Conditions)
                    if (string.Equals(c.Type, type, StringComparison.OrdinalIgnoreCase))
                        return c;
                var nested = FindConditionInGroups(g.Groups, type);
                if (nested != null)
                    return nested;
            }
            return null;
        }

        /// <summary>
        /// Clone this definition. Each list is a fresh copy of the same shallow references,
        /// and the condition group tree is copied group by group; all other members are
        /// copied as they are.
        /// </summary>
        public InteractionDefinition Clone()
        {
            // MemberwiseClone shares the lists and Filter with the original, so each list is
            // replaced below. Without this, editing the copy's lists would change the original's.
            var copy = (InteractionDefinition)MemberwiseClone();
            copy.Matches = new List<MatchRule>(Matches);
            copy.StartConditions = new List<ConditionDef>(StartConditions);
            copy.CancelConditions = new List<ConditionDef>(CancelConditions);
            copy.ActionDefs = new List<ActorAction>(ActionDefs);
            // Groups are rebuilt recursively because a shallow list copy would still share the
            // nested Conditions and Groups lists. The ConditionDef objects themselves stay shared.
            copy.StartConditionGroups = CloneGroups(StartConditionGroups);
            return copy;
        }

        private static List<ConditionGroup> CloneGroups(List<ConditionGroup> src)
        {
            var copy = new List<ConditionGroup>(src.Count);
            foreach (var g in src)
            {
                copy.Add(new ConditionGroup
                {
                    Any = g.Any,
                    Conditions = new List<ConditionDef>(g.Conditions),
                    Groups = CloneGroups(g.Groups)
                });
            }
            return copy;
        }
    }
}
