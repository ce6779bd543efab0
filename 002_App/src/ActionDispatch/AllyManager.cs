/*
 * Recruits and activates allies for the two sides of the running interaction, and decides each
 * tick which side, if any, the player counts as backing. Scene state is read through the context
 * delegate on every access, and recruiting itself is handed to the injected handler, which appends
 * to the side's ally list. ActivateNewAllies and TryRecruit add members; UpdatePlayerVirtualAlly
 * and IsPlayerNearTeamB only read the sides and set flags on the Interaction. Every distance test
 * goes through DistanceToSide, which measures to the nearest live member of a side.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace ActionDispatch
{
    /// <summary>Recruits and activates allies for both sides of an interaction and decides which side the player backs.</summary>
    internal sealed class AllyManager
    {
        private readonly Config _config;
        private readonly Func<SceneContext> _getContext;
        /// <summary>
        /// Called with the new ally and true for side A or false for side B, after the ally is
        /// already in its list.
        /// </summary>
        private readonly Action<Ally, bool> _onAllyAdded;
        /// <summary>
        /// Expected to append recruits to the list it is given; ActivateNewAllies relies on new
        /// entries landing after the existing ones.
        /// </summary>
        private readonly AllyRecruitHandler _recruit;

        /// <summary>
        /// Used only by IsPlayerNearTeamB.
        /// </summary>
        private const float TeamBProximityRange = 20f;
        /// <summary>
        /// Radius used by the back-down rejoin logic: the player must first move past it, then come
        /// back within it to rejoin.
        /// </summary>
        private const float RejoinRange = 15f;

        internal delegate void AllyRecruitHandler(Ped leader, List<Ally> allies, GangId gang, int count, float radius, ISet<int> excludedHandles);

        /// <summary>
        /// The three delegates are required and throw ArgumentNullException when null.
        /// </summary>
        public AllyManager(Config config, Func<SceneContext> getContext, Action<Ally, bool> onAllyAdded, AllyRecruitHandler recruit)
        {
            _config = config;
            _getContext = getContext ?? throw new ArgumentNullException(StringTable.bbQ());
            _onAllyAdded = onAllyAdded ?? throw new ArgumentNullException(StringTable.bbq());
            _recruit = recruit ?? throw new ArgumentNullException(StringTable.bbR());
        }

        /// <summary>
        /// Each access calls the delegate again, so repeated uses within one method may see
        /// different contexts.
        /// </summary>
        private SceneContext Context => _getContext();

        private void NotifyAllyAdded(Ally ally, bool isTeamA)
        {
            _onAllyAdded(ally, isTeamA);
        }

        private void Recruit(Ped leader, List<Ally> allies, GangId gang, int count, float radius, ISet<int> excludedHandles = null)
        {
            _recruit(leader, allies, gang, count, radius, excludedHandles);
        }

        /// <summary>
        /// Returns how many newly recruited side-A peds were activated, or 0 when no interaction is
        /// running or LeaderA is gone.
        /// </summary>
        public int ActivateNewAllies(int count, float radius, ISet<int> excludedHandles = null)
        {
            Interaction interaction = Context?.Interaction;
            if (Context == null || !Context.IsRunning || interaction == null || interaction.LeaderA == null || !interaction.LeaderA.Exists())
                return 0;

            // The loop below starts at this count, so only peds appended by this recruit call are
            // touched. For example, with 3 allies before and 2 appended, i runs over 3 and 4; if
            // one of them is dead, the result is 1.
            int before = interaction.AlliesA.Count;
            Recruit(interaction.LeaderA, interaction.AlliesA, interaction.GangA, count, radius, excludedHandles);

            int activated = 0;
            List<int> handles = new List<int>();
            for (int i = before; i < interaction.AlliesA.Count; i++)
            {
                Ally ally = interaction.AlliesA[i];
                Ped ped = ally?.Ped;
                if (ped != null && ped.Exists() && !ped.IsDead)
                {
                    // Newly activated peds lose their current tasks and stop reacting to ambient
                    // events, which leaves them free to take orders straight away.
                    ally.ImmediateActor = true;
                    ped.Task.ClearAllImmediately();
                    ped.BlockPermanentEvents = true;
                    Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);
                    handles.Add(ped.Handle);
                    activated++;
                }
            }

            DebugUtils.Log(_config, string.Format(StringTable.bbr(), activated)
                + StringTable.bbS() + (handles.Count > 0 ? string.Join(StringTable.TextSlot153(), handles) : StringTable.TextSlot104())
                + StringTable.bbs() + (excludedHandles != null && excludedHandles.Count > 0 ? string.Join(StringTable.TextSlot153(), excludedHandles) : StringTable.TextSlot104())
                + StringTable.TextSlot51() + string.Format(StringTable.bbT(), radius));
            return activated;
        }

        /// <summary>
        /// Adds a ped as an ally to whichever side owns the given gang, returning false on every
        /// rejection.
        /// </summary>
        public bool TryRecruit(Ped ped, GangId gang)
        {
            if (Context == null || !Context.IsRunning || Context.Interaction == null)
                return false;

            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                return false;

            Interaction interaction = Context.Interaction;
            if (interaction.ExitedActors != null && interaction.ExitedActors.Contains(ped.Handle))
                return false;

            bool isTeamA = interaction.GangA == gang;
            bool isTeamB = interaction.GangB == gang;
            // Catches both a gang that matches neither side and one that matches both (GangA equal
            // to GangB), since the side would be ambiguous in either case.
            if (isTeamA == isTeamB)
                return false;

            if ((interaction.LeaderA != null && interaction.LeaderA.Handle == ped.Handle) || (interaction.LeaderB != null && interaction.LeaderB.Handle == ped.Handle))
                return false;

            List<Ally> allies = isTeamA ? interaction.AlliesA : interaction.AlliesB;
            if (allies.Any(ally => ally?.Ped != null && ally.Ped.Exists() && ally.Ped.Handle == ped.Handle))
                return false;

            // The cap applies only when a recruit config exists; for example, a TeamAMax of 4
            // rejects a fifth side-A ally.
            if (Context.RecruitConfig != null)
            {
                int max = isTeamA ? Context.RecruitConfig.TeamAMax : Context.RecruitConfig.TeamBMax;
                if (allies.Count >= max)
                    return false;
            }

            GangProfile profile = PedQuery.GetGangProfile(_config, ped);
            if (profile != null)
                PedUtils.ApplyGangRelationship(ped, profile);

            PedQuery.TagPed(ped, StringTable.bbt());
            Ally newAlly = new Ally(ped);
            allies.Add(newAlly);
            NotifyAllyAdded(newAlly, isTeamA);
            DebugUtils.Log(_config, string.Format(StringTable.bbU(), ped.Handle) + string.Format(StringTable.bbu(), isTeamA ? StringTable.ip() : StringTable.iQ(), gang));
            return true;
        }

        /// <summary>
        /// Sets PlayerVirtualAllyA and PlayerVirtualAllyB so that at most one is true.
        /// </summary>
        public void UpdatePlayerVirtualAlly(Interaction interaction)
        {
            if (interaction == null)
                return;

            // Both flags are cleared first, so every early return below leaves the player backing
            // no side.
            interaction.PlayerVirtualAllyA = false;
            interaction.PlayerVirtualAllyB = false;
            if (_config == null || !_config.EffectivePlayerInvolvement)
                return;

            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead)
                return;

            // A player who is one of the leaders already takes part directly and gets no virtual
            // side.
            if ((interaction.LeaderA != null && interaction.LeaderA.Exists() && interaction.LeaderA.Handle == player.Handle)
                || (interaction.LeaderB != null && interaction.LeaderB.Exists() && interaction.LeaderB.Handle == player.Handle))
                return;

            // The code treats PlayerBackDownTeam 1 as side A and 2 as side B. Once it is set, the
            // player can only rejoin that side, and gang ownership is not checked.
            if (interaction.PlayerBackDownTeam != 0)
            {
                // Distance to the nearer of the two sides; float.MaxValue when neither has a live
                // member.
                float distance = Math.Min(DistanceToSide(player, interaction.LeaderA, interaction.AlliesA), DistanceToSide(player, interaction.LeaderB, interaction.AlliesB));
                if (interaction.PlayerRejoinWaitingForExit)
                {
                    // While the wait flag is set, the player must first get beyond RejoinRange.
                    // Clearing the flag here lets a later call rejoin once they come back within
                    // range.
                    if (distance > RejoinRange)
                    {
                        interaction.PlayerRejoinWaitingForExit = false;
                        DebugUtils.Log(_config, string.Format(StringTable.bbV(), RejoinRange));
                        return;
                    }
                    DebugUtils.DrawDebugText(player, string.Format(StringTable.bbv(), distance, RejoinRange), Color.Gold, 0f);
                    return;
                }

                if (distance > RejoinRange)
                {
                    DebugUtils.DrawDebugText(player, string.Format(StringTable.bbW(), RejoinRange, distance), Color.LightSkyBlue, 0f);
                    return;
                }

                // No rejoin once the backed side is resolved.
                bool teamStillFighting = interaction.PlayerBackDownTeam == 1 ? !interaction.TeamAResolved : !interaction.TeamBResolved;
                if (!teamStillFighting)
                    return;

                interaction.PlayerVirtualAllyA = interaction.PlayerBackDownTeam == 1;
                interaction.PlayerVirtualAllyB = interaction.PlayerBackDownTeam == 2;
                // Takes the player off the exited list, because TryRecruit and similar checks
                // treat listed handles as out of the fight.
                interaction.ExitedActors.Remove(player.Handle);
                // The flag makes the rejoin log appear once; the virtual ally flags are still set
                // again on every call.
                if (!interaction.PlayerRejoinedAfterBackDown)
                {
                    interaction.PlayerRejoinedAfterBackDown = true;
                    DebugUtils.Log(_config, string.Format(StringTable.bbw(), interaction.PlayerBackDownTeam == 1 ? StringTable.ip() : StringTable.iQ(), distance));
                }
                return;
            }

            // Outside back-down, only players whose group type matches this value can back a side.
            if (!string.Equals(PedQuery.GetPlayerGroupType(_config), StringTable.gr(), StringComparison.OrdinalIgnoreCase))
                return;

            HashSet<GangId> playerGangs = new HashSet<GangId>(PedQuery.GetPlayerGangs(_config));
            bool ownsA = playerGangs.Contains(interaction.GangA);
            bool ownsB = playerGangs.Contains(interaction.GangB);
            if (!ownsA && !ownsB)
                return;

            // The involvement distance is floored at 5 units.
            float range = Math.Max(5f, _config.PlayerInvolvementDist);
            float distanceA = DistanceToSide(player, interaction.LeaderA, interaction.AlliesA);
            float distanceB = DistanceToSide(player, interaction.LeaderB, interaction.AlliesB);
            bool nearA = distanceA <= range;
            bool nearB = distanceB <= range;

            // A side wins outright when the player owns it and is near it, and the other side does
            // not also meet both conditions.
            if (ownsA && nearA && !(ownsB && nearB))
            {
                interaction.PlayerVirtualAllyA = true;
                return;
            }

            if (ownsB && nearB && !(ownsA && nearA))
            {
                interaction.PlayerVirtualAllyB = true;
                return;
            }

            // When both sides qualify, the nearer one wins: with distanceA 6 and distanceB 9, side
            // A is chosen. On an exact tie, neither flag is set.
            if (ownsA && nearA && ownsB && nearB)
            {
                if (distanceA < distanceB)
                {
                    interaction.PlayerVirtualAllyA = true;
                    return;
                }
                if (distanceB < distanceA)
                    interaction.PlayerVirtualAllyB = true;
            }
        }

        /// <summary>
        /// Returns float.MaxValue when the side has no live leader or allies, so an empty side
        /// never falls within any range.
        /// </summary>
        private float DistanceToSide(Ped player, Ped leader, List<Ally> allies)
        {
            float best = float.MaxValue;
            if (leader != null && leader.Exists() && !leader.IsDead)
                best = Math.Min(best, player.Position.DistanceTo(leader.Position));

            if (allies != null)
            {
                foreach (Ally ally in allies)
                {
                    if (ally?.Ped != null && ally.Ped.Exists() && !ally.Ped.IsDead)
                    {
                        float distance = player.Position.DistanceTo(ally.Ped.Position);
                        if (distance < best)
                            best = distance;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// True only when LeaderA's gang profile has the matching group type and the player is
        /// within TeamBProximityRange of a live member of side B.
        /// </summary>
        public bool IsPlayerNearTeamB()
        {
            Interaction interaction = Context?.Interaction;
            if (interaction?.LeaderA == null || !interaction.LeaderA.Exists())
                return false;

            GangProfile profile = PedQuery.GetGangProfile(_config, interaction.LeaderA);
            if (profile == null || !string.Equals(profile.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
                return false;

            Ped player = Game.Player.Character;
            if (player == null || !player.Exists())
                return false;

            return DistanceToSide(player, interaction.LeaderB, interaction.AlliesB) <= TeamBProximityRange;
        }
    }
}
