/*
 * Adapts AllyFollowState so a ped targets the opposing side of an interaction. The constructor
 * works out once whether the ped belongs to team A. The overrides then return the other team's
 * allies and leader as candidates, and the ped's own leader as the secondary leader. Idle lines
 * come from a cleaned list of supplied animation names. The eligibility check screens out peds of
 * the ped's own gang.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Models;
using Interactions;
using Localization;
using Support;

namespace Taunts
{
    internal sealed class TauntState : AllyFollowState
    {
        private readonly string[] interactiveCrimeIdleAnimations;
        private readonly System.Random interactiveCrimeRandom;
        private readonly bool isPedInTeamA;
        private readonly GangId pedGang;

        public override string DisplayName => StringTable.GetText7();
        public override Color DebugColor => Color.DarkOrange;
        public TauntState(Ped ped, int delay, Interaction activeInteraction, Config settings, IEnumerable<string> crimeIdleAnimations) : base(ped, delay, activeInteraction, settings, false)
        {
            // Null input gives an empty array; otherwise blank entries are dropped, names trimmed
            // and case-insensitive duplicates removed, so " Wave", "wave" and "" leave one entry
            // "Wave".
            interactiveCrimeIdleAnimations = crimeIdleAnimations?
                .Where(animation => !string.IsNullOrWhiteSpace(animation))
                .Select(animation => animation.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray() ?? Array.Empty<string>();
            // The seed mixes the ped handle with a fresh Guid hash, so instances differ even when
            // created together.
            interactiveCrimeRandom = new System.Random(ped.Handle ^ Guid.NewGuid().GetHashCode());
            // A ped that is neither leader A nor among allies A counts as team B, which includes
            // the case with no interaction.
            isPedInTeamA = IsPedInTeam(ped, activeInteraction != null ? activeInteraction.LeaderA : null, activeInteraction != null ? activeInteraction.AlliesA : null);
            // GangId.None when there is no interaction.
            pedGang = isPedInTeamA ? (activeInteraction != null ? activeInteraction.GangA : GangId.None) : (activeInteraction != null ? activeInteraction.GangB : GangId.None);
        }
        protected override string PickIdleLine()
        {
            // With no usable names, the default line is returned.
            if(interactiveCrimeIdleAnimations.Length == 0)
            {
                return StringTable.DefaultTauntLine();
            }

            return interactiveCrimeIdleAnimations[interactiveCrimeRandom.Next(interactiveCrimeIdleAnimations.Length)];
        }
        protected override IEnumerable<Ally> GetCandidateAllies()
        {
            if(interaction == null)
            {
                return Enumerable.Empty<Ally>();
            }
            // Candidates come from the opposing team, as does GetLeader; GetSecondaryLeader
            // returns the ped's own team leader.
            return isPedInTeamA ? interaction.AlliesB : interaction.AlliesA;
        }
        protected override Ped GetLeader()
        {
            if(interaction == null)
            {
                return null;
            }
            return isPedInTeamA ? interaction.LeaderB : interaction.LeaderA;
        }
        protected override Ped GetSecondaryLeader()
        {
            if(interaction == null)
            {
                return null;
            }
            return isPedInTeamA ? interaction.LeaderA : interaction.LeaderB;
        }
        protected override bool IsEligiblePed(Ped p)
        {
            if(p == null || !p.Exists())
            {
                return false;
            }

            if(p.IsPlayer)
            {
                // A player is eligible unless its gangs include this ped's gang.
                return !PedQuery.GetPlayerGangs(config).Contains(pedGang);
            }

            GangId pedGangId = PedQuery.GetGangId(config, p);
            // A non-player with no gang is always eligible; otherwise only a different gang
            // qualifies.
            return pedGangId == GangId.None || pedGangId != pedGang;
        }
        private static bool IsPedInTeam(Ped ped, Ped leader, IEnumerable<Ally> allies)
        {
            if(ped == null || !ped.Exists())
            {
                return false;
            }

            if(leader != null && leader.Exists() && leader.Handle == ped.Handle)
            {
                return true;
            }

            // Matches by handle and skips allies whose ped is null or gone.
            return allies != null && allies.Any(ally => ally.Ped != null && ally.Ped.Exists() && ally.Ped.Handle == ped.Handle);
        }
    }
}
