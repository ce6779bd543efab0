/*
 * Handles how peds leave or are pulled out of running interactions. It can remove a ped from every
 * interaction it belongs to. A periodic scan disarms eligible peds and either releases them or
 * sends them fleeing. After an interaction ends, one surviving participant can be sent to search
 * the nearest corpse. Each disarm scan runs in two stages: UpdateInteractionTracking records
 * qualifying arrest-style interactions in blockedInteractions and releases eligible peds near
 * them, then a world scan disarms peds near armed combatants and registers a flee state machine
 * for each in fleeingPeds. The flee and looting machines are ticked by UpdateFleeingPeds and
 * UpdateLootingCorpses, which drop records whose ped is gone and undo per-ped flags when a machine
 * finishes. The rest supplies per-frame traffic density, random-event reporting, follower queries,
 * radial menu callbacks and static lookup tables.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ActionDispatch;
using AmbulanceStates;
using Animations;
using App.Reporting;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractEngine.GTA.Fsm;
using StateBase = InteractEngine.GTA.Fsm.StateBase;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Enums;
using Interactions;
using Interactions2;
using Localization;
using Support;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Detaches the ped from every active interaction that lists it as a leader or ally. Peds
        /// are matched by Handle, so any wrapper for the same game entity counts. Registry state is
        /// cleared before the loop, so the ped loses it even when it belongs to no interaction.
        /// </summary>
        private void RemovePedFromInteractions(Ped ped)
        {
            // A missing or deleted ped is ignored outright and its registry state is left
            // untouched.
            if (ped == null || !ped.Exists()) return;
            PedStateRegistry.ClearState(ped);

            foreach (var inter in PedQuery.ActiveInteractions)
            {
                if (inter == null) continue;

                // Scene detachment is requested on every interaction, including ones where the ped
                // is neither leader nor ally.
                inter.SceneExecutor?.DetachPed(ped);

                bool isLeaderA = inter.LeaderA != null && inter.LeaderA.Handle == ped.Handle;
                bool isLeaderB = inter.LeaderB != null && inter.LeaderB.Handle == ped.Handle;
                bool isAllyA = inter.AlliesA.Any(a => a != null && a.Ped?.Handle == ped.Handle);
                bool isAllyB = inter.AlliesB.Any(a => a != null && a.Ped?.Handle == ped.Handle);

                if (isLeaderA || isLeaderB || isAllyA || isAllyB)
                {
                    // Adding the handle to ExitedActors records that the ped has left this
                    // interaction.
                    inter.ExitedActors.Add(ped.Handle);

                    // The ped's confront machine is set to a null state and its entry removed, so
                    // this interaction stops driving it.
                    if (inter.ConfrontMachines.TryGetValue(ped.Handle, out var entry))
                    {
                        entry.Machine?.SetState(null);
                        inter.ConfrontMachines.Remove(ped.Handle);
                    }

                    // Walking backwards keeps indices valid while RemoveAt shrinks the list, and
                    // every matching entry is removed, not just the first. Each match exits its
                    // current state and loses both its own blip and the ped's attached blip before
                    // being dropped.
                    for (int i = inter.AlliesA.Count - 1; i >= 0; i--)
                    {
                        var a = inter.AlliesA[i];
                        if (a?.Ped != null && a.Ped.Handle == ped.Handle)
                        {
                            a.CurrentState?.ExitState();
                            a.CurrentState = null;

                            if (a.Blip != null && a.Blip.Exists())
                                a.Blip.Delete();

                            if (a.Ped.AttachedBlip != null && a.Ped.AttachedBlip.Exists())
                                a.Ped.AttachedBlip.Delete();

                            inter.AlliesA.RemoveAt(i);
                        }
                    }
                    // Same removal for side B, because the ped is checked against both sides.
                    for (int i = inter.AlliesB.Count - 1; i >= 0; i--)
                    {
                        var a = inter.AlliesB[i];
                        if (a?.Ped != null && a.Ped.Handle == ped.Handle)
                        {
                            a.CurrentState?.ExitState();
                            a.CurrentState = null;

                            if (a.Blip != null && a.Blip.Exists())
                                a.Blip.Delete();

                            if (a.Ped.AttachedBlip != null && a.Ped.AttachedBlip.Exists())
                                a.Ped.AttachedBlip.Delete();

                            inter.AlliesB.RemoveAt(i);
                        }
                    }

                    // The ally lists were already purged above, so the departing ped is in neither
                    // list when PromoteReplacementLeader runs. Only when promotion fails is the
                    // leader cleared and the side marked resolved; true selects side A and false
                    // side B.
                    if (isLeaderA && !PromoteReplacementLeader(inter, true))
                    {
                        inter.LeaderA = null;
                        inter.TeamAResolved = true;
                    }

                    if (isLeaderB && !PromoteReplacementLeader(inter, false))
                    {
                        inter.LeaderB = null;
                        inter.TeamBResolved = true;
                    }

                    // Once both sides are resolved, the interaction is flagged for a forced stop.
                    // For example, if leader A leaves with no replacement while side B is already
                    // resolved, this flag is set.
                    if (inter.TeamAResolved && inter.TeamBResolved)
                        inter.ForceStopRequested = true;
                }
            }
        }
        /// <summary>
        /// Entry point called each tick for the disarm feature. When config is missing or the
        /// option is off, every fleeing ped is restored through StopFleeing and the tracked set is
        /// emptied. Turning the option off mid-flee therefore leaves no living ped with events
        /// blocked.
        /// </summary>
        private void UpdatePoliceCombatDisarm()
        {
            if (config == null || !config.PoliceCombatDisarm)
            {
                ClearFleeingPeds();
                blockedInteractions.Clear();
                return;
            }

            UpdateFleeingPeds();

            int now = Game.GameTime;
            // nextDisarmScanTime holds the game time of the next allowed scan. With a 500 ms
            // interval at time 10000, the next scan runs at 10500 or later. Fleeing peds above are
            // still updated every tick regardless of this gate.
            if (now < nextDisarmScanTime) return;
            nextDisarmScanTime = now + config.PoliceCombatDisarmScanIntervalMs;

            // Interaction tracking runs only on scan ticks, and always before the world scan.
            UpdateInteractionTracking();

            // Each armed combatant found in the world becomes a source. Every eligible ped within
            // the configured radius of it is stripped of weapons and sent fleeing from that
            // source. StartFleeing ignores a handle that is already fleeing, so a ped near two
            // sources keeps its first machine and source.
            Ped[] allPeds = World.GetAllPeds();
            if (allPeds == null || allPeds.Length == 0) return;

            foreach (var source in allPeds)
            {
                if (!IsArmedCombatant(source)) continue;
                Ped[] nearby = PedQuery.GetNearbyPeds(source.Position, config.PoliceCombatDisarmRadius);
                if (nearby == null) continue;

                foreach (var police in nearby)
                {
                    if (!CanBeDisarmed(police)) continue;
                    Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, police.Handle, true);
                    StartFleeing(police, source);
                }
            }
        }
        /// <summary>
        /// Prunes interactions that are no longer active from blockedInteractions, then releases
        /// eligible peds around the leader of each qualifying interaction. Two lists are built.
        /// matchingInteractions holds the active, arrest-active interactions and is used by
        /// CanJoinDisarm to exclude their participants. candidateInteractions is the subset that
        /// passes IsInteractionAllowed and drives the release.
        /// </summary>
        private void UpdateInteractionTracking()
        {
            var activeInteractions = PedQuery.ActiveInteractions.Where(i => i != null).ToList();

            // Iterating over a copy allows entries to be removed from blockedInteractions inside
            // the loop.
            foreach (var trackedInteraction in blockedInteractions.ToList())
            {
                if (!activeInteractions.Contains(trackedInteraction))
                    blockedInteractions.Remove(trackedInteraction);
            }

            // IsInteractionActive returns true for anything already in blockedInteractions. A
            // tracked interaction therefore keeps matching on later scans for as long as the
            // arrest predicate still holds.
            var matchingInteractions = activeInteractions
                .Where(IsInteractionActive)
                .Where(PredicateCache.Instance.IsArrestActive)
                .ToList();

            var candidateInteractions = matchingInteractions
                .Where(IsInteractionAllowed)
                .ToList();

            if (candidateInteractions.Count == 0) return;

            foreach (var interaction in candidateInteractions)
            {
                // LeaderB is the preferred centre of the search. LeaderA is used when B is null or
                // no longer exists, and the interaction is skipped, and not tracked, when neither
                // exists.
                Ped sourcePed = interaction.LeaderB != null && interaction.LeaderB.Exists()
                    ? interaction.LeaderB
                    : interaction.LeaderA;

                if (sourcePed == null || !sourcePed.Exists()) continue;

                blockedInteractions.Add(interaction);
                DebugUtils.Log(config, StringTable.TextSlot1661() + (interaction.InteractionName ?? StringTable.TextSlot959()) + StringTable.TextSlot51() + string.Format(StringTable.TextSlot1662(), interaction.LeaderA?.Handle ?? 0, interaction.LeaderB?.Handle ?? 0) + string.Format(StringTable.TextSlot1663(), config.PoliceCombatDisarmRadius));

                Ped[] nearbyPeds = PedQuery.GetNearbyPeds(sourcePed.Position, config.PoliceCombatDisarmRadius);

                foreach (var ped in nearbyPeds)
                {
                    // Each eligible ped is marked as exited from whichever interaction holds it,
                    // has its registry state cleared, loses all weapons and is released through
                    // ReleasePed at its current position.
                    if (!CanJoinDisarm(ped, matchingInteractions)) continue;

                    var candidateInteraction = PedQuery.FindInteractionForPed(ped);
                    candidateInteraction?.ExitedActors.Add(ped.Handle);

                    PedStateRegistry.ClearState(ped);
                    Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, ped.Handle, true);
                    PedQuery.ReleasePed(ped, ped.Position, false, true, config, null, VehicleSeat.None, false, false, false, true, true, false, null, true);

                    DebugUtils.Log(config, string.Format(StringTable.TextSlot1664(), ped.Handle, PedQuery.GetPedGangId(config, ped)) + StringTable.TextSlot1665() + (candidateInteraction?.InteractionName ?? StringTable.TextSlot104()) + StringTable.TextSlot51() + string.Format(StringTable.TextSlot1666(), ped.Position.DistanceTo(sourcePed.Position)));
                }
            }
        }
        /// <summary>
        /// An interaction counts as active when it is already tracked, when its name equals one
        /// string-table entry ignoring case, or when any state machine in its scene context
        /// currently sits in a state accepted by IsTaskStateType. Without a scene executor, context
        /// or machine map it is inactive unless one of the first two checks holds.
        /// </summary>
        private bool IsInteractionActive(Interaction interaction)
        {
            if (interaction == null) return false;

            if (blockedInteractions.Contains(interaction)) return true;

            if (string.Equals(interaction.InteractionName, StringTable.TextSlot1297(), StringComparison.OrdinalIgnoreCase))
                return true;

            var context = interaction.SceneExecutor?.Context;

            if (context?.StateMachines == null) return false;

            return context.StateMachines.Values.Any(m => IsTaskStateType(m?.CurrentState));
        }
        /// <summary>
        /// Plain type checks against a fixed set of hands-up, cuffing, arrest, follow and transport
        /// state classes. A null state matches none of them, so it returns false.
        /// </summary>
        private static bool IsTaskStateType(StateBase state)
        {
            return state is HandsUpState || state is PassiveAnimationState || state is ArrestTransportState2
                || state is HandsUpState2 || state is CopCuffState || state is CopCuffSimple
                || state is ArrestState2 || state is AmbulanceStates.FollowState || state is VehicleTransportState || state is ArrestTransportState;
        }
        /// <summary>
        /// Decides whether a nearby ped is released by the tracking pass. The ped must be a living,
        /// non-player human that IsGangMember rejects and whose gang profile GroupType equals one
        /// string-table entry. It must also have no state-registry entry and be neither leader nor
        /// ally in any matching interaction. A ped with no profile is refused.
        /// </summary>
        private bool CanJoinDisarm(Ped ped, List<Interaction> activeInteractions)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer) return false;
            if (!Function.Call<bool>(Hash.IS_PED_HUMAN, ped.Handle)) return false;
            if (PedQuery.IsGangMember(ped)) return false;

            GangProfile profile = PedQuery.GetPedGangProfile(config, ped);
            if (profile == null || !string.Equals(profile.GroupType, StringTable.TextSlot711(), StringComparison.OrdinalIgnoreCase))
                return false;

            string stateMachine;
            // A ped already held by a named state machine is left alone, and that machine's name
            // is logged.
            if (PedStateRegistry.TryGetStateName(ped, out stateMachine, null))
            {
                DebugUtils.LogState(config, StringTable.TextSlot1667() + stateMachine, StringTable.TextSlot1668() + stateMachine + StringTable.TextSlot1669());
                return false;
            }

            // Excluding participants of the matching interactions keeps the pass from releasing
            // their leaders or allies, including the ped the search is centred on.
            bool isContextualInteractionActor = activeInteractions.Any(i =>
                i != null && (
                (i.LeaderA != null && i.LeaderA.Handle == ped.Handle) ||
                (i.LeaderB != null && i.LeaderB.Handle == ped.Handle) ||
                i.AlliesA.Any(a => a.Ped != null && a.Ped.Handle == ped.Handle) ||
                i.AlliesB.Any(a => a.Ped != null && a.Ped.Handle == ped.Handle)));

            return !isContextualInteractionActor;
        }
        /// <summary>
        /// Registers a ped as fleeing from source, ignoring a handle already in fleeingPeds.
        /// Permanent events are blocked and a native is called on the ped with true; StopFleeing
        /// reverses both with false. The gang tag passed to the flee state is the gang id's name
        /// only when that gang's loadout profile has the matching GroupType, and null otherwise.
        /// </summary>
        private void StartFleeing(Ped police, Ped source)
        {
            if (fleeingPeds.ContainsKey(police.Handle)) return;

            police.BlockPermanentEvents = true;
            Function.Call((Hash)0x9F8AA94D6D97DBF4, police.Handle, true);

            string gangTag = null;
            GangId policeGangId = PedQuery.GetPedGangId(config, police);
            if (policeGangId != GangId.None && config.GangLoadouts.TryGetValue(policeGangId, out GangProfile policeProfile)
                && string.Equals(policeProfile.GroupType, StringTable.TextSlot711(), StringComparison.OrdinalIgnoreCase))
                gangTag = policeGangId.ToString();

            // The machine belongs to this ped alone and is kept in fleeingPeds, where
            // UpdateFleeingPeds ticks it.
            var machine = new PedStateMachine(police, null, StringTable.TextSlot1670());
            machine.SetState(new PoliceCombatFleeState(police, config.PoliceCombatFleeVehicleDurationMs, source, gangTag, config));
            fleeingPeds[police.Handle] = new FleeingPedState { Ped = police, StateMachine = machine };
        }
        /// <summary>
        /// Ticks each flee machine once per call. A record whose ped is gone or dead is dropped
        /// directly, without the flag reset that StopFleeing does. A machine that reports done goes
        /// through StopFleeing. Keys are copied first because both paths remove entries from the
        /// dictionary.
        /// </summary>
        private void UpdateFleeingPeds()
        {
            foreach (var key in fleeingPeds.Keys.ToList())
            {
                var record = fleeingPeds[key];
                if (record.Ped == null || !record.Ped.Exists() || record.Ped.IsDead)
                {
                    fleeingPeds.Remove(key);
                    continue;
                }

                record.StateMachine.Update(DebugUtils.IsActive);

                if (record.StateMachine.IsStateDone())
                {
                    StopFleeing(key, record);
                }
            }
        }
        /// <summary>
        /// StopFleeing removes each record as it goes, so fleeingPeds is empty afterwards.
        /// </summary>
        private void ClearFleeingPeds()
        {
            foreach (var key in fleeingPeds.Keys.ToList())
            {
                StopFleeing(key, fleeingPeds[key]);
            }
        }
        /// <summary>
        /// The record is removed first, so a ped that no longer exists or is dead is still
        /// forgotten, even though its flags are not reset.
        /// </summary>
        private void StopFleeing(int key, FleeingPedState record)
        {
            fleeingPeds.Remove(key);
            if (record.Ped == null || !record.Ped.Exists() || record.Ped.IsDead) return;

            record.Ped.BlockPermanentEvents = false;
            Function.Call((Hash)0x9F8AA94D6D97DBF4, record.Ped.Handle, false);
        }
        /// <summary>
        /// A ped counts as a disarm source when it exists, is alive and human, reports ped type 6,
        /// is shooting or in combat, and is not in a vehicle. CanBeDisarmed rejects type 6, so a
        /// source can never also be chosen as a disarm target.
        /// </summary>
        private static bool IsArmedCombatant(Ped ped)
        {
            return ped != null && ped.Exists() && !ped.IsDead && Function.Call<bool>(Hash.IS_PED_HUMAN, ped.Handle)
                && Function.Call<int>(Hash.GET_PED_TYPE, ped.Handle) == 6
                && (ped.IsShooting || ped.IsInCombat)
                && !ped.IsInVehicle();
        }
        /// <summary>
        /// Disarm targets must be living, non-player humans whose ped type is not 6, who are not
        /// restrained according to HandcuffService, and who have no state-registry entry. The last
        /// two rejections are logged.
        /// </summary>
        private bool CanBeDisarmed(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer) return false;
            if (!Function.Call<bool>(Hash.IS_PED_HUMAN, ped.Handle)) return false;
            if (Function.Call<int>(Hash.GET_PED_TYPE, ped.Handle) == 6) return false;
            if (HandcuffService.IsRestrained(ped)) { DebugUtils.LogState(config, StringTable.TextSlot1671(), StringTable.TextSlot1672()); return false; }

            string stateMachine;
            if (PedStateRegistry.TryGetStateName(ped, out stateMachine, null))
            {
                DebugUtils.LogState(config, StringTable.TextSlot1667() + stateMachine, StringTable.TextSlot1668() + stateMachine + StringTable.TextSlot1673());
                return false;
            }

            return true;
        }
        /// <summary>
        /// After an interaction ends, picks one surviving participant to search a nearby corpse. It
        /// runs only when experimental features are on and the fight was neither a corpse-looting
        /// attack nor handed off to native combat; otherwise it logs the reason and stops.
        /// Survivors and corpses come from both sides plus the tracked dead actors, and the closest
        /// survivor–corpse pair under 6 units wins. The winning survivor gets a search machine in
        /// convoyContexts, which UpdateLootingCorpses ticks.
        /// </summary>
        private void ResolveAftermath(Interaction interaction, bool isCorpseLootingAttack)
        {
            if (config == null || interaction == null) return;

            if (!config.ExperimentalFeatures)
            {
                LogAftermathNote(interaction, StringTable.TextSlot1674());
                return;
            }

            if (isCorpseLootingAttack)
            {
                LogAftermathNote(interaction, StringTable.TextSlot1675());
                return;
            }
            if (interaction.HandoffToNativeCombat)
            {
                LogAftermathNote(interaction, StringTable.TextSlot1676());
                return;
            }

            // Each survivor carries what is needed to return it later: original position, scenario
            // flag, vehicle and seat.
            var survivors = new List<(Ped ped, Vector3 pos, bool isScen, Vehicle veh, VehicleSeat seat)>();
            var corpses = new List<Ped>();
            CollectSurvivors(interaction.LeaderA, interaction.PosA, interaction.ScenA, interaction.LeaderAOriginalVehicle, interaction.LeaderAOriginalSeat, interaction.AlliesA, survivors, corpses);
            CollectSurvivors(interaction.LeaderB, interaction.PosB, interaction.ScenB, interaction.LeaderBOriginalVehicle, interaction.LeaderBOriginalSeat, interaction.AlliesB, survivors, corpses);

            // seenHandles stops a corpse already collected from a side from being added a second
            // time from DeadActors.
            var seenHandles = new HashSet<int>();
            foreach (var c in corpses) seenHandles.Add(c.Handle);

            // A DeadActors entry is added only if it still exists, is dead, is not
            // weapon-protected and has not been seen yet.
            foreach (var trackedCorpse in interaction.DeadActors)
            {
                if (trackedCorpse == null || !trackedCorpse.Exists()) continue;
                if (!trackedCorpse.IsDead) continue;
                if (PedWeaponUtils.IsWeaponProtected(trackedCorpse)) continue;
                if (!seenHandles.Add(trackedCorpse.Handle)) continue;
                corpses.Add(trackedCorpse);
            }

            if (survivors.Count == 0 || corpses.Count == 0)
            {
                LogAftermathNote(interaction, string.Format(StringTable.TextSlot1677(), survivors.Count, corpses.Count));
                return;
            }

            // The strict less-than test against a starting limit of 6 means a pair must be closer
            // than 6. On ties the first pair scanned is kept, and side A survivors come first.
            // Example: distances of 4.2 and 3.9 from one survivor to two corpses pick the 3.9
            // pair, while a single pair at exactly 6.0 picks nothing.
            var bestSurvivor = default((Ped ped, Vector3 pos, bool isScen, Vehicle veh, VehicleSeat seat)?);
            Ped bestCorpse = null;
            float bestDistance = 6.0f;
            foreach (var survivor in survivors)
            {
                foreach (var corpse in corpses)
                {
                    float distance = survivor.ped.Position.DistanceTo(corpse.Position);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestSurvivor = survivor;
                        bestCorpse = corpse;
                    }
                }
            }

            // When no pair qualifies, the closest distance is computed again only so it can be
            // logged next to the 6 limit.
            if (!bestSurvivor.HasValue || bestCorpse == null)
            {
                float closestPair = float.MaxValue;
                foreach (var survivor in survivors)
                {
                    foreach (var corpse in corpses)
                    {
                        closestPair = Math.Min(closestPair, survivor.ped.Position.DistanceTo(corpse.Position));
                    }
                }

                LogAftermathNote(interaction, string.Format(StringTable.TextSlot1678(), 6f, closestPair));
                return;
            }

            var selected = bestSurvivor.Value;
            // The survivor's handle goes into LootingActors, and 7000 is passed to
            // StateSearchBody.ForCorpse along with the chosen corpse.
            interaction.LootingActors.Add(selected.ped.Handle);
            var machine = new PedStateMachine(selected.ped, null, StringTable.TextSlot1679());
            machine.SetState(StateSearchBody.ForCorpse(selected.ped, 7000, bestCorpse, config));
            // Stores the survivor's original position, vehicle and seat so ReleasePed can return
            // it there when the search ends; IsDriver takes the scenario flag. Any existing entry
            // for the same handle is overwritten.
            convoyContexts[selected.ped.Handle] = new ConvoyContext
            {
                Ped = selected.ped,
                StateMachine = machine,
                TargetPosition = selected.pos,
                IsDriver = selected.isScen,
                Vehicle = selected.veh,
                Seat = selected.seat
            };

            DebugUtils.Log(config, string.Format(StringTable.TextSlot1680(), selected.ped.Handle, bestCorpse.Handle));
        }
        /// <summary>
        /// Logs both gang ids, or nulls when the interaction itself is null, together with the
        /// reason.
        /// </summary>
        private void LogAftermathNote(Interaction interaction, string reason)
        {
            DebugUtils.Log(config, string.Format(StringTable.TextSlot1681(), interaction != null ? interaction.GangA : (GangId?)null, interaction != null ? interaction.GangB : (GangId?)null, reason));
        }
        /// <summary>
        /// Sorts one side's leader and allies into corpses and survivors, skipping missing or
        /// deleted peds. Dead peds become corpses unless weapon-protected. Living peds become
        /// survivors only when they are not the player, not gang members and not law enforcement.
        /// The leader is also checked with PedQuery.IsGangMember and uses the side-level position,
        /// scenario flag, vehicle and seat passed in. Each ally uses its own values, and allies
        /// marked IsSquadOrigin are never survivors.
        /// </summary>
        private void CollectSurvivors(Ped leader, Vector3 pos, bool isScen, Vehicle veh, VehicleSeat seat, List<Ally> allies, List<(Ped ped, Vector3 pos, bool isScen, Vehicle veh, VehicleSeat seat)> survivors, List<Ped> corpses)
        {
            if (leader != null && leader.Exists())
            {
                if (leader.IsDead && !PedWeaponUtils.IsWeaponProtected(leader))
                {
                    corpses.Add(leader);
                }
                else if (!leader.IsDead && !leader.IsPlayer && !PedQuery.IsGangMember(leader)
                         && !WitnessDetector.IsGangMember(leader, config) && !WitnessDetector.IsLawEnforcementPed(leader))
                {
                    survivors.Add((leader, pos, isScen, veh, seat));
                }
            }

            foreach (var ally in allies)
            {
                if (ally?.Ped == null || !ally.Ped.Exists()) continue;

                if (ally.Ped.IsDead && !PedWeaponUtils.IsWeaponProtected(ally.Ped))
                {
                    corpses.Add(ally.Ped);
                }
                else if (!ally.Ped.IsDead && !ally.Ped.IsPlayer && !ally.IsSquadOrigin
                         && !WitnessDetector.IsGangMember(ally.Ped, config) && !WitnessDetector.IsLawEnforcementPed(ally.Ped))
                {
                    survivors.Add((ally.Ped, ally.OriginalPos, ally.WasUsingScenario, ally.Vehicle, ally.OriginalSeat));
                }
            }
        }
        /// <summary>
        /// Ticks each looting machine in convoyContexts. A ped that no longer exists is simply
        /// dropped. A dead ped has its machine cleared, event blocking and persistence turned off,
        /// and is marked no longer needed. When the search finishes, the machine is cleared and the
        /// ped is released toward its stored position, vehicle and seat.
        /// </summary>
        private void UpdateLootingCorpses()
        {
            if (convoyContexts.Count == 0) return;

            // Keys are copied because entries are removed during the loop.
            foreach (var key in convoyContexts.Keys.ToList())
            {
                var record = convoyContexts[key];
                if (record.Ped == null || !record.Ped.Exists())
                {
                    convoyContexts.Remove(key);
                    continue;
                }

                if (record.Ped.IsDead)
                {
                    record.StateMachine?.SetState(null);
                    convoyContexts.Remove(key);
                    record.Ped.BlockPermanentEvents = false;
                    record.Ped.IsPersistent = false;
                    record.Ped.MarkAsNoLongerNeeded();
                    continue;
                }

                record.StateMachine.Update(DebugUtils.IsActive);

                if (record.StateMachine.IsStateDone())
                {
                    record.StateMachine.SetState(null);
                    convoyContexts.Remove(key);
                    PedQuery.ReleasePed(record.Ped, record.TargetPosition, record.IsDriver, true, config, record.Vehicle, record.Seat, false, false, false, true, false, false, null, false);
                }
            }
        }
        /// <summary>
        /// Creates the status reporter on first use, then refreshes it on every call with the
        /// suppression setting, the number of active interactions and whether the gang registry is
        /// busy. A null config or gangRegistry counts as false.
        /// </summary>
        private void UpdateRandomEvents()
        {
            if (statusReporter == null)
            {
                statusReporter = new StatusReporter(new Action<string>(LogMessage));
            }

            statusReporter.Refresh(config?.SuppressRandomEventsDuringActivity == true, PedQuery.ActiveInteractions.Count, gangRegistry?.IsBusy() == true);
        }
        /// <summary>
        /// Runs follower cleanup and two update passes on ambientDirector2 when it exists. Crew and
        /// trunk pruning run even when ambientDirector2 is null.
        /// </summary>
        private void ClearRuntimeState()
        {
            ambientDirector2?.CleanupFollowers();
            ambientDirector2?.Tick();
            ambientDirector2?.Update2();
            CrewCleanup.Prune(config);
            InteractV.Helpers.VehicleTrunkUtils.PruneDeadEntries(config);
        }
        /// <summary>
        /// A null ambientDirector2 means no ped is reported as tracked.
        /// </summary>
        private bool IsPedTracked(Ped ped)
        {
            return ambientDirector2?.IsFollower(ped) ?? false;
        }
        /// <summary>
        /// Returns null, not an empty list, when ambientDirector2 is missing.
        /// </summary>
        private IReadOnlyList<Ped> GetTrackedPeds()
        {
            return ambientDirector2?.GetFollowers();
        }
        /// <summary>
        /// Builds one density multiplier as the minimum of 1, the combat tracker's traffic scale
        /// and, while an interaction or encounter is active with the option on, the beef reduction
        /// and ArrestArea.MovementMultiplier. Example: a 40 percent reduction gives 0.6, and with a
        /// combat scale of 0.8 the result stays 0.6. The density natives act only on the current
        /// frame, so the reduction holds only while this runs every frame. At 1 or above nothing is
        /// called.
        /// </summary>
        private void ApplyTrafficReduction()
        {
            if (config == null) return;

            float ambientScale = 1.0f;
            if (config.ReduceTrafficDuringBeefs && config.BeefTrafficReductionPercent > 0.0f)
            {
                bool isActive = PedQuery.ActiveInteractions.Count > 0 || PedQuery.IsAnyEncounterActive();
                if (isActive)
                {
                    float policeScale = 1.0f - (config.BeefTrafficReductionPercent / 100.0f);
                    ambientScale = Math.Min(ambientScale, policeScale);
                    ambientScale = Math.Min(ambientScale, ArrestArea.MovementMultiplier);
                }
            }

            ambientScale = Math.Min(ambientScale, combatTracker?.GetTrafficScale() ?? 1.0f);
            if (ambientScale >= 1.0f) return;

            Function.Call(Hash.SET_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, ambientScale);
            Function.Call(Hash.SET_RANDOM_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, ambientScale);
            Function.Call(Hash.SET_PARKED_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, ambientScale);
        }
        /// <summary>
        /// Sixteen label strings, looked up from the string table once when the class is first
        /// used.
        /// </summary>
        private static readonly string[] fallbackLabels = {
            StringTable.TextSlot192(), StringTable.TextSlot195(), StringTable.TextSlot180(), StringTable.TextSlot183(), StringTable.TextSlot186(), StringTable.TextSlot168(),
            StringTable.TextSlot174(), StringTable.TextSlot177(), StringTable.TextSlot199(), StringTable.TextSlot205(), StringTable.TextSlot171(), StringTable.TextSlot210(),
            StringTable.TextSlot233(), StringTable.TextSlot337(), StringTable.TextSlot307(), StringTable.TextSlot213()
        };
        private static readonly string ExcludedName = StringTable.TextSlot1682();
        /// <summary>
        /// Compared with OrdinalIgnoreCase, so membership checks ignore letter case.
        /// </summary>
        private static readonly HashSet<string> excludedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            StringTable.TextSlot749(), StringTable.TextSlot1683(), StringTable.TextSlot1684(), StringTable.TextSlot1685(), StringTable.TextSlot1686(), StringTable.TextSlot1687(),
            StringTable.TextSlot1688(), StringTable.TextSlot1689(), StringTable.TextSlot1690(), StringTable.TextSlot1691(), StringTable.TextSlot1692(), StringTable.TextSlot1693(),
            StringTable.TextSlot1694(), StringTable.TextSlot1695(), StringTable.TextSlot1696(), StringTable.TextSlot1697(),
            StringTable.TextSlot1698(), StringTable.TextSlot1699(), StringTable.TextSlot1700(), StringTable.TextSlot1701(), StringTable.TextSlot1702(),
            StringTable.TextSlot1703(), StringTable.TextSlot1704(), StringTable.TextSlot1705(), StringTable.TextSlot1706(),
            StringTable.TextSlot1707(), StringTable.TextSlot1708(), StringTable.TextSlot1709(), StringTable.TextSlot1710(), StringTable.TextSlot1711(),
            StringTable.TextSlot1712(), StringTable.TextSlot1713(), StringTable.TextSlot1714(), StringTable.TextSlot1715(),
            StringTable.TextSlot1716(), StringTable.TextSlot1717(), StringTable.TextSlot1718(),
            StringTable.TextSlot1719(), StringTable.TextSlot1720(), StringTable.TextSlot1721()
        };
        /// <summary>
        /// Animation dictionary and clip name pairs, resolved once from the string table.
        /// </summary>
        private static readonly string defaultAnimDict = StringTable.TextSlot1722();
        private static readonly string defaultAnimName = StringTable.TextSlot1723();
        private static readonly string alternateAnimDict = StringTable.TextSlot1724();
        private static readonly string alternateAnimName = StringTable.TextSlot1725();
        /// <summary>
        /// Twelve fixed colours, so a valid index runs from 0 to 11.
        /// </summary>
        private static readonly Color[] gangColors = {
            Color.OrangeRed, Color.DeepSkyBlue, Color.Yellow, Color.LimeGreen, Color.Violet, Color.Cyan,
            Color.Salmon, Color.Gold, Color.MediumPurple, Color.SpringGreen, Color.HotPink, Color.Khaki
        };
        private static readonly PoliceReactionProfile defaultPoliceReaction = new PoliceReactionProfile
        {
            LookDuration = 3000,
            SpeechBank = StringTable.TextSlot864(),
            SpeechChance = 0
        };
        /// <summary>
        /// Vehicle model hashes stored as signed ints, so a model hash must be checked against this
        /// set as an int value.
        /// </summary>
        private static readonly HashSet<int> allowedVehicleHashes = new HashSet<int>
        {
            1181327175, 837858166, 295054921, 788747387, 745926877, -50547061, 1621617168, 1394036463,
            2025593404, -477831899, 744705981, 1949211328, -1984275979, -42959138, -1660661558, -82626025,
            -726768679, 1229411063, 1593933419, 1044954915, 710198397, -1671539132, -339587598, 1075432268,
            -1600252419, 1543134283, -1845487887, -365873403, -1523619738, -2118308144, 408970549, 1824333165,
            -150975354, -613725916, -307958377, -32878452, 368211810, -1958189855, -644710429, -901163259,
            970356638, -1007528109, 970385471, 1058115860, -1281684762, 621481054, -1214293858, -1746576111,
            -1763555241, 165154707, -749299473, 1565978651, -1295027632, 1036591958, -1386191424, -975345305,
            -392675425, -1214505995, -1700874274, 1692272545, -2122757008, 1981688531, 1043222410, -1673356438,
            1077420264, 1341619767, 447548909
        };
        /// <summary>
        /// Sends the message to the debug log under the current config.
        /// </summary>
        private void LogMessage2(string msg)
        {
            DebugUtils.Log(config, msg);
        }
        /// <summary>
        /// Reports the flow as running exactly when HasVehicleLink returns true.
        /// </summary>
        private bool IsFlowRunning()
        {
            return HasVehicleLink();
        }
        /// <summary>
        /// Returns null when controlBindings is not set.
        /// </summary>
        private string GetLabelText()
        {
            return controlBindings?.GetHornLabel();
        }
        /// <summary>
        /// Passes only the selected variant id on to OnCrowdPedConfirmed.
        /// </summary>
        private void OnRadialVariantSelected(RadialMenuUI.RadialMenuResult result)
        {
            OnCrowdPedConfirmed(result.VariantId);
        }
        /// <summary>
        /// Ignores the result and calls GoBack on the radial menu manager when one exists.
        /// </summary>
        private void OnRadialMenuAction(RadialMenuUI.RadialMenuResult _)
        {
            radialMenuManager?.GoBack();
        }
    }
}
