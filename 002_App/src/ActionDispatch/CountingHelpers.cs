/*
 * Reads health, life and combat state from the game for the two sides of an Interaction and turns
 * it into counts, totals and yes-or-no answers. SnapshotHealth fills a handle-to-health
 * dictionary, and TotalHealth and CountEngagedAllies later read such a dictionary back through
 * LastKnownHealthA or LastKnownHealthB, so they only see what the last snapshot stored there.
 * Every side-based method uses the A collections when the side equals GangA and the B collections
 * for any other value. HasActiveCombat and IsInCombatPhase rely on IsFighting, which reads live
 * ped flags rather than stored state.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;
using InteractV.Enums;
using InteractV.Models;
using Localization;

namespace ActionDispatch
{
    internal static class CountingHelpers
    {
        /// <summary>
        /// Overwrites the entry for the leader and for each ally that still exists. Peds that no
        /// longer exist keep whatever value an earlier snapshot left, so the dictionary never
        /// shrinks here. The dictionary must not be null.
        /// </summary>
        public static void SnapshotHealth(Ped ped, List<Ally> allies, Dictionary<int, int> healthByHandle)
        {
            RecordHealth(ped);
            if (allies == null) return;
            foreach (Ally item in allies)
            {
                RecordHealth(item?.Ped);
            }

            void RecordHealth(Ped member)
            {
                if ((member == null) || !member.Exists())
                {
                    return;
                }
                // Dead peds store 0, and negative health is clamped to 0, so a member at -20
                // health is recorded as 0.
                healthByHandle[member.Handle] = (member.IsDead ? 0 : Math.Max(0, member.Health));
            }
        }

        /// <summary>
        /// Sums every stored value, including entries for peds that have since despawned; snapshots
        /// of 100, 0 and 50 give 150.
        /// </summary>
        public static int TotalHealth(Interaction interaction, GangId side)
        {
            Dictionary<int, int> dictionary = ((side == interaction.GangA)
                ? interaction.LastKnownHealthA
                : interaction.LastKnownHealthB);
            int num = 0;
            foreach (KeyValuePair<int, int> item in dictionary)
            {
                num += item.Value;
            }
            return num;
        }

        /// <summary>
        /// Counts the leader and allies that are down: dead right now, or recorded at 0 or less in
        /// the side's last snapshot, which also covers peds that no longer exist.
        /// </summary>
        public static int CountEngagedAllies(Interaction interaction, GangId side)
        {
            bool flag = side == interaction.GangA;
            List<Ally> list = (flag ? interaction.AlliesA : interaction.AlliesB);
            Ped ped = (flag ? interaction.LeaderA : interaction.LeaderB);
            Dictionary<int, int> lastKnownHealth = (flag ? interaction.LastKnownHealthA : interaction.LastKnownHealthB);
            int num = 0;
            if (IsDepleted(ped))
            {
                num++;
            }
            if (list != null)
            {
                foreach (Ally item in list)
                {
                    if ((item?.Ped) != null && IsDepleted(item.Ped))
                    {
                        num++;
                    }
                }
            }
            return num;

            bool IsDepleted(Ped member)
            {
                if (member == null)
                {
                    return false;
                }
                if (member.Exists() && member.IsDead)
                {
                    return true;
                }
                // A ped missing from the snapshot and not seen dead does not count as down.
                if (lastKnownHealth.TryGetValue(member.Handle, out var value))
                {
                    return value <= 0;
                }
                return false;
            }
        }

        /// <summary>
        /// Counts handles whose entity still exists and is not dead, asking the game natives
        /// directly by handle; a null set gives 0.
        /// </summary>
        public static int CountUnstableHandles(HashSet<int> hostileSet)
        {
            if (hostileSet == null) return 0;
            int num = 0;
            foreach (int item in hostileSet)
            {
                if (Function.Call<bool>(Hash.DOES_ENTITY_EXIST, item) && !Function.Call<bool>(Hash.IS_ENTITY_DEAD, item))
                {
                    num++;
                }
            }
            return num;
        }

        /// <summary>
        /// Any of the four listed phases returns true at once; every other phase falls back to
        /// checking live scores and ped flags.
        /// </summary>
        public static bool IsInCombatPhase(Interaction interaction)
        {
            var phase = interaction.Phase;
            if (phase == Phase.Approach || phase == Phase.InCombat || phase == Phase.Escalate || phase == Phase.Retreat)
            {
                return true;
            }
            return HasActiveCombat(interaction);
        }

        public static bool HasActiveCombat(Interaction interaction)
        {
            // Either of two named scores above 0.5 is enough. After that the leaders are checked,
            // then each ally list, and the first fighting ped ends the scan.
            if (interaction.GetScore(StringTable.aMk()) > 0.5f || interaction.GetScore(StringTable.aMK()) > 0.5f)
            {
                return true;
            }
            if (IsFighting(interaction.LeaderA) || IsFighting(interaction.LeaderB))
            {
                return true;
            }
            if (interaction.AlliesA != null)
            {
                foreach (Ally item in interaction.AlliesA)
                {
                    if ((item?.Ped) != null && IsFighting(item.Ped))
                    {
                        return true;
                    }
                }
            }
            if (interaction.AlliesB != null)
            {
                foreach (Ally item2 in interaction.AlliesB)
                {
                    if ((item2?.Ped) != null && IsFighting(item2.Ped))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static int CountLivingMembers(Interaction interaction, GangId side)
        {
            bool flag = side == interaction.GangA;
            List<Ally> list = (flag ? interaction.AlliesA : interaction.AlliesB);
            Ped ped = (flag ? interaction.LeaderA : interaction.LeaderB);
            int num = 0;
            // Only existence is tested, so a dead ped that still exists counts here, unlike in
            // CountAliveMembers, which also requires it to be alive.
            if ((ped != null) && ped.Exists())
            {
                num++;
            }
            if (list != null)
            {
                foreach (Ally item in list)
                {
                    if ((item?.Ped) != null && item.Ped.Exists())
                    {
                        num++;
                    }
                }
            }
            return num;
        }

        /// <summary>
        /// Only a strictly larger budget replaces the current winner. Ties keep the first key met
        /// in enumeration, and an empty map, or one with no budget above 0, returns GangId.None;
        /// {A:3, B:5} gives B.
        /// </summary>
        public static GangId StrongestGang(Dictionary<GangId, int> budgets)
        {
            var winner = GangId.None;
            int maxBudget = 0;
            foreach (var kv in budgets)
            {
                if (kv.Value > maxBudget)
                {
                    maxBudget = kv.Value;
                    winner = kv.Key;
                }
            }
            return winner;
        }

        public static int CountAliveMembers(Ped ped, List<Ally> allies)
        {
            int num = 0;
            if ((ped != null) && ped.Exists() && !ped.IsDead)
            {
                num++;
            }
            if (allies != null)
            {
                foreach (Ally item in allies)
                {
                    if ((item?.Ped) != null && item.Ped.Exists() && !item.Ped.IsDead)
                    {
                        num++;
                    }
                }
            }
            return num;
        }

        /// <summary>
        /// A ped counts as fighting only if it exists, is alive, and the game reports it in combat,
        /// in melee or shooting.
        /// </summary>
        internal static bool IsFighting(Ped ped)
        {
            return ped != null && ped.Exists() && !ped.IsDead
                && (ped.IsInCombat || ped.IsInMeleeCombat || ped.IsShooting);
        }
    }
}
