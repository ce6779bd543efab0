using System.Collections.Generic;
using System.Linq;
using GTA;
using InteractV.Models;

namespace ActionDispatch
{
    /// <summary>
    /// Lists of the peds that take part in an interaction: the leader and allies of each side.
    /// Peds are compared by handle, so the same ped is never listed twice.
    /// </summary>
    internal static class CombatantList
    {
        /// <summary>
        /// The script's own usability check: the ped exists, is alive and is not dying.
        /// </summary>
        public static bool IsPedUsable(Ped ped)
        {
            return InteractV.InteractVScript.IsPedUsable(ped);
        }

        /// <summary>
        /// Adds the leader, then each ally's ped, to target; peds already in target and missing
        /// peds are skipped.
        /// </summary>
        public static void MergeAllies(List<Ped> target, Ped leader, IEnumerable<Ally> allies)
        {
            if (target == null)
            {
                return;
            }

            AddUnique(target, leader);
            if (allies == null)
            {
                return;
            }

            foreach (Ally ally in allies)
            {
                AddUnique(target, ally?.Ped);
            }
        }

        /// <summary>
        /// True when the ped is either leader or an ally of either side.
        /// </summary>
        public static bool IsInInteraction(Interaction interaction, Ped ped)
        {
            return ped != null && Contains(interaction, ped.Handle);
        }

        /// <summary>
        /// The usable peds of the list, in their order, each once.
        /// </summary>
        public static List<Ped> FilterValidPeds(IEnumerable<Ped> peds)
        {
            List<Ped> result = new List<Ped>();
            if (peds == null)
            {
                return result;
            }

            foreach (Ped ped in peds)
            {
                if (IsPedUsable(ped))
                {
                    AddUnique(result, ped);
                }
            }

            return result;
        }

        /// <summary>
        /// Adds to target each usable ped of source that target does not hold yet.
        /// </summary>
        public static void AddPedsFrom(List<Ped> target, List<Ped> source)
        {
            if (target == null || source == null)
            {
                return;
            }

            foreach (Ped ped in source)
            {
                if (IsPedUsable(ped))
                {
                    AddUnique(target, ped);
                }
            }
        }

        /// <summary>
        /// The living combatants of one side: its leader first, then its allies.
        /// </summary>
        public static List<Ped> Collect(Ped leader, List<Ally> allies)
        {
            List<Ped> result = new List<Ped>();
            MergeAllies(result, leader, allies);
            return FilterValidPeds(result);
        }

        /// <summary>
        /// True when the handle belongs to either leader or to an ally of either side.
        /// </summary>
        public static bool Contains(Interaction interaction, int handle)
        {
            if (interaction == null)
            {
                return false;
            }

            return IsHandle(interaction.LeaderA, handle)
                || IsHandle(interaction.LeaderB, handle)
                || HasAlly(interaction.AlliesA, handle)
                || HasAlly(interaction.AlliesB, handle);
        }

        /// <summary>
        /// True when the interaction lists the handle as one of its combatants.
        /// </summary>
        public static bool ContainsActor(Interaction interaction, int handle)
        {
            return Contains(interaction, handle);
        }

        private static bool HasAlly(List<Ally> allies, int handle)
        {
            return allies != null && allies.Any(ally => ally != null && IsHandle(ally.Ped, handle));
        }

        private static bool IsHandle(Ped ped, int handle)
        {
            return ped != null && ped.Handle == handle;
        }

        private static void AddUnique(List<Ped> target, Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return;
            }

            if (!target.Any(existing => existing != null && existing.Handle == ped.Handle))
            {
                target.Add(ped);
            }
        }
    }
}
