using System;
using System.Collections.Generic;
using System.Linq;
using ActionDispatch;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Models;

namespace Support
{
    /// <summary>
    /// Lookups over the running interactions: who takes part, counts, ending and handing off.
    /// </summary>
    public static partial class PedQuery
    {
        /// <summary>True when the ped is a leader or a current ally in one of the interactions.</summary>
        public static bool IsInInteraction(Ped ped, IEnumerable<Interaction> interactions)
        {
            return FindInteraction(ped, interactions) != null;
        }

        /// <summary>Same as IsInInteraction.</summary>
        public static bool IsInAnyInteraction(Ped ped, IEnumerable<Interaction> interactions) => IsInInteraction(ped, interactions);

        /// <summary>Same as IsInInteraction.</summary>
        public static bool IsPedInInteractions(Ped ped, IEnumerable<Interaction> interactions) => IsInInteraction(ped, interactions);

        /// <summary>Same as IsInInteraction.</summary>
        public static bool IsPedInTrackedInteraction(Ped ped, IEnumerable<Interaction> interactions) => IsInInteraction(ped, interactions);

        /// <summary>True when the ped is in none of the interactions and not reserved.</summary>
        public static bool IsPedFree(Ped ped, IEnumerable<Interaction> interactions)
        {
            return IsValid(ped) && !IsInInteraction(ped, interactions) && !IsPedReserved(ped);
        }

        /// <summary>The first running interaction that lists the ped, or null.</summary>
        public static Interaction FindInteraction(Ped ped) => FindInteraction(ped, ActiveInteractions);

        /// <summary>Same as FindInteraction.</summary>
        public static Interaction GetInteraction(Ped ped) => FindInteraction(ped);

        /// <summary>Same as FindInteraction.</summary>
        public static Interaction GetActiveInteraction(Ped ped) => FindInteraction(ped);

        /// <summary>Same as FindInteraction.</summary>
        public static Interaction GetCurrentPedInteraction(Ped ped) => FindInteraction(ped);

        /// <summary>Same as FindInteraction.</summary>
        public static Interaction FindInteractionForPed(Ped ped) => FindInteraction(ped);

        /// <summary>Same as FindInteraction.</summary>
        public static Interaction FindRunningInteractionForPed(Ped ped) => FindInteraction(ped);

        /// <summary>True when the ped leads a side of a running interaction.</summary>
        public static bool IsRegisteredLeader(Config config, Ped ped)
        {
            return IsValid(ped) && ActiveInteractions.Any(i => i != null
                && ((i.LeaderA != null && i.LeaderA.Handle == ped.Handle) || (i.LeaderB != null && i.LeaderB.Handle == ped.Handle)));
        }

        /// <summary>
        /// Counts running interactions. With includeUncapped false, only those whose rule counts
        /// toward the cap (an interaction without a rule counts).
        /// </summary>
        public static int CountInteractions(bool includeUncapped)
        {
            return ActiveInteractions.Count(i => i != null && (includeUncapped || i.RuleDef == null || i.RuleDef.CountsTowardCap));
        }

        /// <summary>Same as CountInteractions(bool).</summary>
        public static int CountActiveInteractions(bool includeUncapped) => CountInteractions(includeUncapped);

        /// <summary>Counts running interactions with the given name, ignoring case.</summary>
        public static int CountInteractions(string name)
        {
            return ActiveInteractions.Count(i => i != null && string.Equals(i.InteractionName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Same as CountInteractions(string).</summary>
        public static int CountInteractionsNamed(string name) => CountInteractions(name);

        /// <summary>
        /// False when all interactions are off, the definition is disabled by name or outside its
        /// hours, or, for a start with the player, when player involvement is off.
        /// </summary>
        public static bool IsInteractionEnabled(Config config, InteractionDefinition definition, bool withPlayer)
        {
            if (config == null || definition == null || config.AllInteractionsDisabled)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(definition.Name) && config.DisabledInteractionNames != null && config.DisabledInteractionNames.Contains(definition.Name))
            {
                return false;
            }

            if (withPlayer && !config.EffectivePlayerInvolvement)
            {
                return false;
            }

            return definition.IsActiveAtHour(Function.Call<int>(Hash.GET_CLOCK_HOURS));
        }

        /// <summary>
        /// Hands every participant back to the game: leaders and allies go back to where they
        /// started (their vehicle and seat when they had one) and the blips go. Players, peds run
        /// by a state, peds handed to other work and peds still in another interaction are left
        /// alone. With keepTasks the peds keep what they are doing. The list itself is not changed.
        /// </summary>
        public static void EndInteraction(Interaction interaction, bool keepTasks, Config config)
        {
            if (interaction == null)
            {
                return;
            }

            DeleteBlip(interaction.Blip);
            DeleteBlip(interaction.EventBlip);
            ReleaseParticipant(interaction, interaction.LeaderA, interaction.PosA, interaction.ScenA, interaction.LeaderAOriginalVehicle, interaction.LeaderAOriginalSeat, keepTasks, config);
            ReleaseParticipant(interaction, interaction.LeaderB, interaction.PosB, interaction.ScenB, interaction.LeaderBOriginalVehicle, interaction.LeaderBOriginalSeat, keepTasks, config);
            foreach (Ally ally in interaction.AlliesA.Concat(interaction.AlliesB).Where(a => a != null).ToList())
            {
                DeleteBlip(ally.Blip);
                ReleaseParticipant(interaction, ally.Ped, ally.OriginalPos, ally.WasUsingScenario, ally.Vehicle, ally.OriginalSeat, keepTasks, config);
            }
        }

        /// <summary>Ends the interaction and sends its peds back.</summary>
        public static void ReleaseInteraction(Config config, Interaction interaction) => EndInteraction(interaction, false, config);

        /// <summary>
        /// Ends an interaction one side of which is out; with busy the survivors keep their current
        /// task instead of walking back.
        /// </summary>
        public static void ResolveNeutralized(Config config, Interaction interaction, bool busy) => EndInteraction(interaction, busy, config);

        /// <summary>
        /// Leaves the fight to the game: every living participant stops being held, fights the
        /// peds it hates around it and keeps that task once it is no longer needed.
        /// </summary>
        public static void ReleaseToNativeCombat(Config config, Interaction interaction)
        {
            if (interaction == null)
            {
                return;
            }

            interaction.HandoffToNativeCombat = true;
            foreach (Ped ped in Participants(interaction).Where(p => !p.IsPlayer && !p.IsDead).ToList())
            {
                ForgetHandle(ped.Handle);
                ped.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);
                if (!ped.IsInCombat)
                {
                    ped.Task.CombatHatedTargetsAroundPed(50f);
                }

                ped.KeepTaskWhenMarkedAsNoLongerNeeded = true;
                ped.IsPersistent = false;
                ped.MarkAsNoLongerNeeded();
            }
        }

        /// <summary>True when a living non-player participant fights, melees or shoots.</summary>
        public static bool AreAnyNPCsInActiveCombat(Interaction interaction)
        {
            return Participants(interaction).Any(p => !p.IsPlayer && !p.IsDead && (p.IsInCombat || p.IsInMeleeCombat || p.IsShooting));
        }

        /// <summary>True when peds of opposite sides stand within melee reach and one of them melees.</summary>
        public static bool AreAnyNPCsInCloseMeleeRange(Interaction interaction)
        {
            if (interaction == null)
            {
                return false;
            }

            List<Ped> sideA = Side(interaction.LeaderA, interaction.AlliesA).Where(p => !p.IsDead).ToList();
            List<Ped> sideB = Side(interaction.LeaderB, interaction.AlliesB).Where(p => !p.IsDead).ToList();
            return sideA.Any(x => sideB.Any(y => (!x.IsPlayer || !y.IsPlayer)
                && (x.IsInMeleeCombat || y.IsInMeleeCombat)
                && x.Position.DistanceTo(y.Position) <= CloseMeleeRange));
        }

        /// <summary>True when both leaders dislike or hate each other, in both directions.</summary>
        public static bool AreTeamsMutuallyHostile(Interaction interaction)
        {
            if (interaction == null || !IsValid(interaction.LeaderA) || !IsValid(interaction.LeaderB))
            {
                return false;
            }

            int ab = Function.Call<int>(Hash.GET_RELATIONSHIP_BETWEEN_PEDS, interaction.LeaderA.Handle, interaction.LeaderB.Handle);
            int ba = Function.Call<int>(Hash.GET_RELATIONSHIP_BETWEEN_PEDS, interaction.LeaderB.Handle, interaction.LeaderA.Handle);
            return ab >= RelationshipDislike && ab <= RelationshipHate && ba >= RelationshipDislike && ba <= RelationshipHate;
        }

        /// <summary>True when the capturing side (leader A) is law: the Cop gang, a police profile or a law ped.</summary>
        public static bool IsCaptorLaw(Config config, Interaction interaction)
        {
            if (interaction == null)
            {
                return false;
            }

            if (interaction.GangA == GangId.Cop)
            {
                return true;
            }

            if (IsValid(interaction.TransportVehicle) && lawVehicles.Contains(interaction.TransportVehicle.Handle))
            {
                return true;
            }

            Ped captor = interaction.LeaderA;
            return IsValid(captor) && (WitnessDetector.IsLawEnforcementPed(captor) || IsPoliceProfile(GetGangProfile(config, captor)));
        }

        /// <summary>
        /// True when the player is not law and the shooting has law witnesses: a law side in the
        /// interaction or a law ped within WantedWitnessRadius of the player.
        /// </summary>
        public static bool CanApplyWantedLevel(Config config, Interaction interaction)
        {
            Ped player = Game.Player.Character;
            if (config == null || interaction == null || !IsValid(player) || player.IsDead)
            {
                return false;
            }

            if (GetPlayerGang(config) == GangId.Cop || WitnessDetector.IsLawEnforcementPed(player))
            {
                return false;
            }

            if (interaction.GangA == GangId.Cop || interaction.GangB == GangId.Cop)
            {
                return true;
            }

            return GetNearbyPeds(player.Position, WantedWitnessRadius).Any(p => IsValid(p) && !p.IsDead && !p.IsPlayer && IsLawPed(config, p));
        }

        /// <summary>
        /// True when a living member of either side's gang stands within radius of leader A (or
        /// the start position) without taking part yet.
        /// </summary>
        public static bool HasGangTargetNearby(Config config, Interaction interaction, float radius)
        {
            if (interaction == null)
            {
                return false;
            }

            Vector3 center = IsValid(interaction.LeaderA) ? interaction.LeaderA.Position : interaction.StartPosition;
            HashSet<int> taking = new HashSet<int>(Participants(interaction).Select(p => p.Handle));
            foreach (Ped ped in GetNearbyPeds(center, radius))
            {
                if (!IsValid(ped) || ped.IsDead || ped.IsPlayer || taking.Contains(ped.Handle) || IsExcludedPed(ped))
                {
                    continue;
                }

                GangId gang = GetGangId(config, ped);
                if (gang != GangId.None && (gang == interaction.GangA || gang == interaction.GangB))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The player's side in the interaction: 0 none, 1 side A, 2 side B.</summary>
        public static int GetInvolvementSide(Config config, Interaction interaction) => GangAllyHelper.GetInvolvementSide(config, interaction);

        /// <summary>True when the ped has left the interaction: dismissed, exited, fled, handed off or released.</summary>
        public static bool IsOutOfInteraction(Ped ped, Interaction interaction)
        {
            if (!IsValid(ped) || interaction == null)
            {
                return false;
            }

            int handle = ped.Handle;
            return interaction.DismissedPeds.Contains(handle) || interaction.ExitedActors.Contains(handle)
                || interaction.FleeingActors.Contains(handle) || interaction.HandedOffActors.Contains(handle)
                || interaction.ReleasedBackedDownActors.Contains(handle) || interaction.VoluntaryRetreatActors.Contains(handle);
        }

        private const float CloseMeleeRange = 3f;
        private const float WantedWitnessRadius = 50f;
        private const int RelationshipDislike = 4;
        private const int RelationshipHate = 5;

        private static Interaction FindInteraction(Ped ped, IEnumerable<Interaction> interactions)
        {
            if (!IsValid(ped) || interactions == null)
            {
                return null;
            }

            int handle = ped.Handle;
            return interactions.FirstOrDefault(i => i != null && !i.ExitedActors.Contains(handle)
                && ((i.LeaderA != null && i.LeaderA.Handle == handle) || (i.LeaderB != null && i.LeaderB.Handle == handle)
                    || i.AlliesA.Any(x => x?.Ped != null && x.Ped.Handle == handle) || i.AlliesB.Any(x => x?.Ped != null && x.Ped.Handle == handle)));
        }

        private static IEnumerable<Ped> Side(Ped leader, List<Ally> allies)
        {
            if (IsValid(leader))
            {
                yield return leader;
            }

            foreach (Ally ally in allies ?? new List<Ally>())
            {
                if (ally != null && IsValid(ally.Ped) && (leader == null || ally.Ped.Handle != leader.Handle))
                {
                    yield return ally.Ped;
                }
            }
        }

        private static IEnumerable<Ped> Participants(Interaction interaction)
        {
            if (interaction == null)
            {
                return Enumerable.Empty<Ped>();
            }

            return Side(interaction.LeaderA, interaction.AlliesA).Concat(Side(interaction.LeaderB, interaction.AlliesB))
                .GroupBy(p => p.Handle).Select(g => g.First());
        }

        private static void ReleaseParticipant(Interaction interaction, Ped ped, Vector3 origin, bool wasUsingScenario, Vehicle vehicle, VehicleSeat seat, bool keepTasks, Config config)
        {
            if (!IsValid(ped) || ped.IsPlayer || interaction.HandedOffActors.Contains(ped.Handle))
            {
                return;
            }

            if (PedStateRegistry.TryGetStateName(ped, out _, null)
                || ActiveInteractions.Any(other => other != null && other != interaction && FindInteraction(ped, new[] { other }) != null))
            {
                return;
            }

            ReleasePed(ped, origin, wasUsingScenario, keepTasks, config, vehicle, seat, !keepTasks, false, false, false, true, true, null, false);
        }

        private static void DeleteBlip(Blip blip)
        {
            if (blip != null && blip.Exists())
            {
                blip.Delete();
            }
        }
    }
}
