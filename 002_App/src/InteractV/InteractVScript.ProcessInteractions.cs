/*
 * Runs one update pass over every interaction in PedQuery.ActiveInteractions, walking the list
 * from the end so an entry can be removed in place without skipping the next one. For each
 * interaction it first repairs leadership by releasing backed-down leaders, promoting allies and
 * calling PromoteReplacementLeader. It then applies a chain of early exits, most of which end,
 * forget and remove the interaction: force stop, a lost leader, pursuit release, player tether
 * distance, active combat, separated request leaders and early separation. Interactions that
 * survive get ally, vehicle, cop and shot handling, then CancelEvaluator decides whether to
 * cancel, hand over to a replacement, start a follow-up request or resolve as neutralized.
 * Otherwise the blips follow the leader, a pending native-combat handoff times out, and the XML
 * scene executor is advanced. Two helpers color the marker by phase and stamp per-ped aggression
 * cooldowns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Support;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Raw numeric blip color used by ApplyBlipColor for the Approach phase.
        /// </summary>
        private const BlipColor PhaseApproachBlipColor = (BlipColor)66;
        /// <summary>
        /// Raw numeric blip color that ApplyBlipColor shares between the Menace and Aiming phases.
        /// </summary>
        private const BlipColor PhaseThreatBlipColor = (BlipColor)51;

        /// <summary>
        /// Must run on every script tick, because timers here (the 10000 ms strict-abort window and
        /// handoff fallback) are measured against Game.GameTime between calls.
        /// </summary>
        private void ProcessInteractions()
        {
            // Random events are updated before the loop, so any interaction they add to
            // ActiveInteractions can be seen in this same pass.
            UpdateRandomEvents();
            Ped player = Game.Player.Character;

            // Iterating backwards is what lets each exit path call RemoveAt(i) and continue;
            // entries at lower indices keep their positions.
            for (int i = PedQuery.ActiveInteractions.Count - 1; i >= 0; i--)
            {
                var interaction = PedQuery.ActiveInteractions[i];

                // A force stop skips all other checks and tears down at once, with no panic and no
                // ProcessLeaderInteraction call.
                if (interaction.ForceStopRequested)
                {
                    EndInteraction(interaction, false, false);
                    ClearInteractionCooldowns(interaction);
                    ForgetInteraction(interaction);
                    PedQuery.ActiveInteractions.RemoveAt(i);
                    continue;
                }

                // Detectar si los NPCs originales siguen vivos
                bool leaderA_Original_Vivo = interaction.LeaderA != null && interaction.LeaderA.Exists() && !interaction.LeaderA.IsDead && !interaction.ExitedActors.Contains(interaction.LeaderA.Handle);
                // A leader counts as present only if it still exists, is not dead and its handle
                // is not in ExitedActors; the player ped is not excluded here.
                bool leaderB_Original_Vivo = interaction.LeaderB != null && interaction.LeaderB.Exists() && !interaction.LeaderB.IsDead && !interaction.ExitedActors.Contains(interaction.LeaderB.Handle);

                // Dead-leader tolerance can come from either the rule definition or the running
                // scene's definition; either source is enough.
                bool allowDeadLeaderB = interaction.RuleDef != null && interaction.RuleDef.AllowDeadLeaderB
                    || interaction.SceneExecutor?.Definition?.AllowDeadLeaderB == true;
                // With tolerance on, a dead LeaderB that still exists, is not the player and has
                // not exited is treated as present, so the replacement logic below can swap it out
                // instead of ending the interaction.
                if (!leaderB_Original_Vivo && allowDeadLeaderB && interaction.LeaderB != null && interaction.LeaderB.Exists() && !interaction.LeaderB.IsPlayer && !interaction.ExitedActors.Contains(interaction.LeaderB.Handle))
                {
                    leaderB_Original_Vivo = true; // Tratar como vivo para permitir reemplazo
                }

                // TryBackDown runs between computing the presence flags and the exit checks below,
                // so a leader it marks as exited is handled in this same pass.
                TryBackDown(interaction);
                
                // The presence flag was computed while the handle was absent from ExitedActors, so
                // this block can only run when TryBackDown added LeaderA to that set during this
                // pass.
                if (leaderA_Original_Vivo && !interaction.TeamAResolved && interaction.LeaderA != null && interaction.ExitedActors.Contains(interaction.LeaderA.Handle))
                {
                    // The backed-down leader is released before a successor is chosen. The
                    // successor is the living on-foot ally nearest to LeaderB, because the search
                    // measures distance to the opposing leader.
                    ReleaseBackedDownActor(interaction, interaction.LeaderA, true);
                    
                    // Elegir al aliado más cercano como nuevo líder
                    var newLeaderA = interaction.AlliesA
                        .Where(a => a.Ped.Exists() && !a.Ped.IsDead && a.Ped.IsOnFoot)
                        .OrderBy(a => a.Ped.Position.DistanceTo(interaction.LeaderB.Position))
                        .FirstOrDefault();
                    
                    // A null result means no ally passed the exists, alive and on-foot filter,
                    // including when AlliesA is empty.
                    if (newLeaderA != null)
                    {
                        // Cleanup blip del nuevo líder
                        if (newLeaderA.Blip != null && newLeaderA.Blip.Exists())
                            newLeaderA.Blip.Delete();
                        // Both the ally's own blip and any blip attached to the ped are deleted,
                        // so the new leader is not shown as an ally marker.
                        if (newLeaderA.Ped.AttachedBlip != null)
                            newLeaderA.Ped.AttachedBlip.Delete();
                        
                        // StoreOriginalVehicle is called after LeaderA is reassigned, with true
                        // for team A.
                        interaction.LeaderA = newLeaderA.Ped;
                        StoreOriginalVehicle(interaction, newLeaderA, true);
                        
                        // Remover el nuevo líder de la lista de aliados
                        interaction.AlliesA.Remove(newLeaderA);
                        
                        // The scene executor is told about the new ped under the team A leader
                        // role, so a running scene keeps driving the right actor.
                        interaction.SceneExecutor?.TryReplaceActor(I18n.Get("runtime.actor_role_team_a_leader"), newLeaderA.Ped);
                        
                        // Marking the team present stops the leaderless-end path further down from
                        // firing for this side.
                        leaderA_Original_Vivo = true;
                        DebugUtils.Log(config, string.Format(I18n.Get("runtime.contrafase_nuevo_lider_a_promovido"), newLeaderA.Ped.Handle)
                    );
                    }
                    else
                    {
                        // No hay aliados disponibles, marcar el equipo como resuelto
                        interaction.TeamAResolved = true;
                        // With no successor, team A is marked resolved and counted as present, so
                        // the interaction goes on with team B alone instead of ending.
                        leaderA_Original_Vivo = true;
                        DebugUtils.Log(config, I18n.Get("runtime.trfase_no_hay_aliados_a_para_reemplazar_al_lider"));
                    }
                }
                
                // Mirror of the team A block: it only runs when TryBackDown has just added LeaderB
                // to ExitedActors.
                if (leaderB_Original_Vivo && !interaction.TeamBResolved && interaction.LeaderB != null && interaction.ExitedActors.Contains(interaction.LeaderB.Handle))
                {
                    // The successor for team B is the on-foot ally nearest to LeaderA.
                    ReleaseBackedDownActor(interaction, interaction.LeaderB, false);
                    
                    // Elegir al aliado más cercano como nuevo líder
                    var newLeaderB = interaction.AlliesB
                        .Where(a => a.Ped.Exists() && !a.Ped.IsDead && a.Ped.IsOnFoot)
                        .OrderBy(a => a.Ped.Position.DistanceTo(interaction.LeaderA.Position))
                        .FirstOrDefault();
                    
                    // A null result means no living on-foot ally of team B remains.
                    if (newLeaderB != null)
                    {
                        // Cleanup blip del nuevo líder
                        if (newLeaderB.Blip != null && newLeaderB.Blip.Exists())
                            newLeaderB.Blip.Delete();
                        // Clears any blip attached to the promoted ped as well as the ally's own
                        // blip.
                        if (newLeaderB.Ped.AttachedBlip != null)
                            newLeaderB.Ped.AttachedBlip.Delete();
                        
                        // LeaderB is reassigned before StoreOriginalVehicle runs with false for
                        // team B.
                        interaction.LeaderB = newLeaderB.Ped;
                        StoreOriginalVehicle(interaction, newLeaderB, false);
                        
                        // Remover el nuevo líder de la lista de aliados
                        interaction.AlliesB.Remove(newLeaderB);
                        
                        // The scene executor receives the new ped under the team B leader role.
                        interaction.SceneExecutor?.TryReplaceActor(I18n.Get("runtime.actor_role_team_b_leader"), newLeaderB.Ped);
                        
                        // Set so the leaderless-end check below does not fire for team B.
                        leaderB_Original_Vivo = true;
                        DebugUtils.Log(config, string.Format(I18n.Get("runtime.contrafase_nuevo_lider_b_promovido"), newLeaderB.Ped.Handle)
                    );
                    }
                    else
                    {
                        // No hay aliados disponibles, marcar el equipo como resuelto
                        interaction.TeamBResolved = true;
                        // Team B is marked resolved and counted as present, so the interaction
                        // keeps running for team A.
                        leaderB_Original_Vivo = true;
                        DebugUtils.Log(config, I18n.Get("runtime.contrafase_no_hay_aliados_b_para_reemplazar_al_lider"));
                    }
                }
                
                // Si un equipo ya está resuelto, marcarlo como "vivo" para esta verificación
                // (aunque no exista físicamente su líder original)
                if (interaction.TeamAResolved)
                    leaderA_Original_Vivo = true;
                // A resolved team never counts as leaderless, even if its original leader is gone.
                if (interaction.TeamBResolved)
                    leaderB_Original_Vivo = true;
                
                // PromoteReplacementLeader is only tried for a side that is still leaderless, and
                // its result becomes that side's presence flag.
                if (!leaderA_Original_Vivo)
                    leaderA_Original_Vivo = PromoteReplacementLeader(interaction, true);
                if (!leaderB_Original_Vivo)
                    leaderB_Original_Vivo = PromoteReplacementLeader(interaction, false);
                
                // Reached only when a side has no leader, no resolved flag and no replacement. The
                // log counts living allies per side for diagnosis.
                if (!leaderA_Original_Vivo || !leaderB_Original_Vivo)
                {
                    int remainingAlliesA = interaction.AlliesA.Count(a => a.Ped.Exists() && !a.Ped.IsDead);
                    int remainingAlliesB = interaction.AlliesB.Count(a => a.Ped.Exists() && !a.Ped.IsDead);
                    DebugUtils.Log(config, I18n.Get("runtime.interaccion_terminada_equipo_completamente_eliminado_a_d") + interaction.InteractionName + I18n.Get("runtime.e") + string.Format(I18n.Get("runtime.clider_vivo_distintalider_vivo_refuerzos_a_ref"), leaderA_Original_Vivo, remainingAlliesA, leaderB_Original_Vivo, remainingAlliesB)
                    + ". " + DescribeActorState(interaction, interaction.LeaderA, interaction.TeamAResolved) + " | " + DescribeActorState(interaction, interaction.LeaderB, interaction.TeamBResolved));

                    // While an XML scene is still running and driving a live ped, the end is
                    // deferred: an abort is requested and the interaction stays in the list.
                    if (interaction.UseXmlScenario
                        && interaction.SceneExecutor != null
                        && interaction.SceneExecutor.IsRunning
                        && interaction.SceneExecutor.DrivesAnyLivePed())
                    {
                        interaction.SceneExecutor.RequestAbort("leaderless_civilian_team_elimination");
                        // LeaderlessEndDeferred makes the deferral log appear once. Later passes
                        // still request the abort and continue until the executor stops driving
                        // live peds.
                        if (!interaction.LeaderlessEndDeferred)
                        {
                            interaction.LeaderlessEndDeferred = true;
                            DebugUtils.Log(config,
                                I18n.Get("runtime.contrafase_leaderless_end_defer_scene_step")
                                + interaction.SceneExecutor.CurrentStepName
                                + I18n.Get("runtime.bottom_leaderless_end_defer_scene_close")
                                + interaction.InteractionName
                                + I18n.Get("runtime.contrafase_leaderless_end_defer_pursue_says"));
                        }
                        // No removal here, so the interaction is checked again on the next call.
                        continue;
                    }

                    // Standard teardown order: resolve the leader outcome, end without panic,
                    // clear cooldowns, forget, then remove from the list.
                    ProcessLeaderInteraction(interaction);
                    EndInteraction(interaction, false, false);
                    ClearInteractionCooldowns(interaction);
                    ForgetInteraction(interaction);

                    PedQuery.ActiveInteractions.RemoveAt(i);
                    continue;
                }

                // ── Pursuit early release ─────────────────────────────────────
                if (interaction.IsPursuit && !interaction.TeamAResolved
                    && interaction.LeaderA != null && interaction.LeaderA.Exists())
                {
                    float pursuitDist = player.Position.DistanceTo(interaction.LeaderA.Position);
                    // Once the player is farther from LeaderA than config.PursuitReleaseDistance,
                    // the chase passes to SetupLawPursuit. This path does not call EndInteraction.
                    if (pursuitDist > config.PursuitReleaseDistance)
                    {
                        DebugUtils.Log(config, string.Format(I18n.Get("runtime.pursuit_early_release_dist_m0_00_m"), pursuitDist)
                            );
                        SetupLawPursuit(interaction);
                        ClearInteractionCooldowns(interaction);
                        ForgetInteraction(interaction);
                        PedQuery.ActiveInteractions.RemoveAt(i);
                        continue;
                    }
                }

                // The tether uses whichever interaction ped FindClosestToPlayer returns; when it
                // returns null, the tether check is skipped.
                Ped distWindowLead = FindClosestToPlayer(interaction);
                if (distWindowLead != null) {
                    float dTether = player.Position.DistanceTo(distWindowLead.Position);
                    // Example: if the closest participant is 130 from the player, 130 > 125 ends
                    // the interaction with EndInteraction's default arguments.
                    if (dTether > 125f) {
                        DebugUtils.Log(config, string.Format(I18n.Get("runtime.distancewindow_tether_player_too_far_m1_0f_m"), distWindowLead.Handle)
                            + string.Format(I18n.Get("runtime.distance_m_0_1f_m"), dTether)
                            );
                        EndInteraction(interaction);
                        ClearInteractionCooldowns(interaction);
                        ForgetInteraction(interaction);
                        PedQuery.ActiveInteractions.RemoveAt(i);
                        continue;
                    }
                }

                // Either the rule or the scene definition can allow active combat; in that case
                // the combat break below is skipped entirely.
                bool allowCombatBypass = (interaction.RuleDef != null && interaction.RuleDef.AllowActiveCombat)
                    || interaction.SceneExecutor?.Definition?.AllowActiveCombat == true;
                if (!allowCombatBypass && PedQuery.AreAnyNPCsInActiveCombat(interaction))
                {
                    bool meleeBreak = PedQuery.AreAnyNPCsInCloseMeleeRange(interaction);
                    // Mutually hostile teams fighting at range keep the interaction alive, with
                    // the skip logged once per interaction. Melee range, or combat that is not
                    // mutually hostile, ends it.
                    if (PedQuery.AreTeamsMutuallyHostile(interaction) && !meleeBreak) {
                        if (!interaction.CombatBreakMeleeSkipLogged) {
                            interaction.CombatBreakMeleeSkipLogged = true;
                            DebugUtils.Log(config,
                                I18n.Get("runtime.combatbreak_skip_symmetric_hostile_no_melee_a")
                                + interaction.InteractionName
                                + I18n.Get("runtime.combatbreak_skip_symmetric_hostile_no_melee_b"));
                        }
                    } else {
                        DebugUtils.Log(config, I18n.Get("runtime.combatbreak_allow_filter_diplomacy_combat_b")
                            + interaction.InteractionName
                            + I18n.Get("runtime.combatbreak_allow_filter_diplomacy_combat_c"));
                        EndInteraction(interaction);
                        ClearInteractionCooldowns(interaction);
                        ForgetInteraction(interaction);
                        PedQuery.ActiveInteractions.RemoveAt(i);
                        continue;
                    }
                }

                // Applies to both request variants, compared case-insensitively against localized
                // names.
                if (string.Equals(interaction.InteractionName, I18n.Get("interaction.request"), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(interaction.InteractionName, I18n.Get("interaction.request_solo"), StringComparison.OrdinalIgnoreCase))
                {
                    if (!interaction.TeamBResolved
                        && interaction.LeaderA != null && interaction.LeaderA.Exists()
                        && interaction.LeaderB != null && interaction.LeaderB.Exists())
                    {
                        float dAB = interaction.LeaderA.Position.DistanceTo(interaction.LeaderB.Position);
                        // Example: request leaders 85 apart exceed 80, so the interaction is
                        // resolved and removed. The check needs team B unresolved and both leaders
                        // present.
                        if (dAB > 80f)
                        {
                            DebugUtils.Log(config, string.Format(I18n.Get("runtime.bottom_request_separated_far_d1_0f_m"), dAB)
                                );
                            ProcessLeaderInteraction(interaction);
                            EndInteraction(interaction, false, false);
                            ClearInteractionCooldowns(interaction);
                            ForgetInteraction(interaction);
                            PedQuery.ActiveInteractions.RemoveAt(i);
                            continue;
                        }
                    }
                }

                // Ally processing, exited-ally release and confront-machine updates run before the
                // early-separation check, so that check sees the current ally lists.
                ProcessAllies(interaction);

                ReleaseExitedAllies(interaction);

                UpdateConfrontMachines(interaction);

                // Extra slack beyond the starting leader distance, taken from the rule; 25 is used
                // when there is no RuleDef.
                float earlyCancelMargin = interaction.RuleDef?.EarlyCancelDistance ?? 25f;

                // Strict separation checking applies only in the first 10000 ms after a recorded
                // start, once an initial distance exists (>= 0) and while both teams are
                // unresolved with both leaders present.
                bool strictAbort = interaction.InteractionStartTime > 0
                    && interaction.InitialLeaderDistance >= 0f
                    && !interaction.TeamAResolved && !interaction.TeamBResolved
                    && interaction.LeaderA != null && interaction.LeaderA.Exists()
                    && interaction.LeaderB != null && interaction.LeaderB.Exists()
                    && Game.GameTime - interaction.InteractionStartTime < 10000;

                if (strictAbort)
                {
                    float currentDist = interaction.LeaderA.Position.DistanceTo(interaction.LeaderB.Position);
                    // Example: initial distance 12 with the default margin gives 37 allowed; a
                    // current distance of 40 triggers the response below.
                    float allowedRadius = interaction.InitialLeaderDistance + earlyCancelMargin;
                    if (currentDist > allowedRadius)
                    {
                        // Try to replace BLeader with ally closest to LeaderA
                        var newLeaderB_PR = IsGangGroupType(interaction)
                            ? null
                            : interaction.AlliesB
                                .Where(a => a.Ped.Exists() && !a.Ped.IsDead)
                                .OrderBy(a => a.Ped.Position.DistanceTo(interaction.LeaderA.Position))
                                .FirstOrDefault();

                        // Gang groups never promote an ally here. For other groups this picks the
                        // living team B ally nearest to LeaderA, and on-foot is not required.
                        if (newLeaderB_PR != null)
                        {
                            if (newLeaderB_PR.Blip != null && newLeaderB_PR.Blip.Exists())
                                newLeaderB_PR.Blip.Delete();
                            if (newLeaderB_PR.Ped.AttachedBlip != null)
                                newLeaderB_PR.Ped.AttachedBlip.Delete();
                            interaction.LeaderB = newLeaderB_PR.Ped;
                            interaction.AlliesB.Remove(newLeaderB_PR);
                            // Unlike the back-down promotion, this path does not call
                            // StoreOriginalVehicle for the promoted ally.
                            interaction.SceneExecutor?.TryReplaceActor(I18n.Get("runtime.actor_role_team_b_leader"), newLeaderB_PR.Ped);
                            DebugUtils.Log(config, string.Format(I18n.Get("runtime.bottom_leaderb_backoff_ally_promoted_separation_d0"), currentDist, (currentDist - interaction.InitialLeaderDistance))
                                );
                        }
                        else if (!TryStartConfrontation(interaction, currentDist))
                        {
                            // When no ally can replace LeaderB and TryStartConfrontation declines,
                            // the interaction ends with the second flag set to true.
                            DebugUtils.Log(config, string.Format(I18n.Get("runtime.bottom_leaderb_backoff_legacy_cancel_no_replace_d"), currentDist, (currentDist - interaction.InitialLeaderDistance))
                                );
                            EndInteraction(interaction, false, true);
                            ClearInteractionCooldowns(interaction);
                            ForgetInteraction(interaction);
                            PedQuery.ActiveInteractions.RemoveAt(i);
                            continue;
                        }
                    }
                }

                // Missing allies are pruned before retargeting, backup vehicles, cop recruitment
                // and shot handling use the ally lists.
                PruneMissingAllies(interaction);

                if (string.Equals(interaction.InteractionName, I18n.Get("interaction.request"), StringComparison.OrdinalIgnoreCase))
                {
                    // Retargeting applies only to the plain request interaction, not to the solo
                    // variant.
                    UpdateRetarget(interaction);
                }

                UpdateBackupVehicle(interaction);

                RecruitAmbientCops(interaction);
                
                HandleShotNearLeader(interaction);

                // A null result means no cancel rule fired this pass; the matching definition
                // comes back through triggeredCancelDef.
                string triggeredCancel = CancelEvaluator.Check(interaction, config, out var triggeredCancelDef);

                // When IsValidInteraction still holds, a neutralized cancel is dropped so the
                // interaction keeps running.
                if (string.Equals(triggeredCancel, I18n.Get("interaction.neutralizado"), StringComparison.OrdinalIgnoreCase)
                    && IsValidInteraction(interaction))
                {
                    DebugUtils.Log(config,
                        I18n.Get("counterfact.reflex_preempts_neutralized_transition_branch")
                        + interaction.InteractionName + I18n.Get("counterfact.reflex_to_combat_d"));
                    triggeredCancel = null;
                }

                if (string.Equals(triggeredCancel, I18n.Get("interaction.neutralizado"), StringComparison.OrdinalIgnoreCase))
                {
                    // Without a hostage taker handle, any pending reflex flag is cleared, so a
                    // stale flag cannot hold the cancel back.
                    if (interaction.HostageTakerHandle == 0)
                        interaction.HostagePoliceReflexPending = false;
                    if (interaction.HostagePoliceReflexPending || interaction.HostageTakerHandle != 0)
                    {
                        var hostageTaker = interaction.HostageTakerHandle != 0
                            ? Entity.FromHandle(interaction.HostageTakerHandle) as Ped : null;
                        var takerSM = hostageTaker != null && hostageTaker.Exists() && !hostageTaker.IsDead
                            ? PedStateRegistry.GetStateMachine(hostageTaker) : null;
                        // The reflex can only be requested while the taker is alive and its state
                        // machine is in StateReactiveAI. In any other state the neutralized cancel
                        // goes ahead.
                        if (takerSM?.CurrentState is StateReactiveAI reacTaker)
                        {
                            // The reflex is requested at most once. While it stays pending, the
                            // neutralized cancel is suppressed on every pass.
                            if (!interaction.HostagePoliceReflexPending && reacTaker.RequestHostageReflexExecute())
                            {
                                interaction.HostagePoliceReflexPending = true;
                                DebugUtils.Log(config, $"[{interaction.InteractionName}] 🚨 Trigger reflex custody evaluation for hostageTakerHandle={interaction.HostageTakerHandle}");
                            }
                            if (interaction.HostagePoliceReflexPending)
                                triggeredCancel = null;
                        }
                    }
                }
                
                if (triggeredCancel != null) {
                    string stepName = I18n.Get("runtime.end_from_step_unknown");
                    if (interaction.UseXmlScenario && interaction.SceneExecutor != null && interaction.SceneExecutor.IsRunning) {
                        var ctx = interaction.SceneExecutor.Context;
                        // The step index is bounds-checked against the definition's step list;
                        // otherwise the log keeps the unknown-step text.
                        if (ctx?.Definition != null && ctx.CurrentStepIndex >= 0
                            && ctx.CurrentStepIndex < ctx.Definition.Steps.Count) {
                            stepName = ctx.Definition.Steps[ctx.CurrentStepIndex]?.Name ?? I18n.Get("runtime.unknown");
                        }
                    }
                    DebugUtils.Log(config, I18n.Get("runtime.cancel_") + interaction.InteractionName + I18n.Get("runtime.cancellation_trigger")
                        + triggeredCancel + I18n.Get("runtime.stage_scenepre_step")
                        + stepName + I18n.Get("runtime.d"));
                    // A non-empty replacement from the cancel block turns the cancel into a switch
                    // to another interaction instead of a plain end.
                    string replacement = GetConditionString(interaction, triggeredCancel, triggeredCancelDef);
                    if (!string.IsNullOrEmpty(replacement)) {
                        DebugUtils.Log(config, I18n.Get("runtime.opcancel_repla") + interaction.InteractionName + I18n.Get("runtime.with_within_the")
                            + triggeredCancel + I18n.Get("runtime.will_be_replaced_by_from_cancel_block_b")
                            + replacement + I18n.Get("runtime.continuing_within_the_xml_scenario"));
                        // Either an execute-before or execute-after key with a non-blank value
                        // selects the cross-family ordering below.
                        bool wantsCrossFamilyCombat =
                            !string.IsNullOrWhiteSpace(triggeredCancelDef?.GetString(
                                I18n.Get("cancel_rule.key.execute_rule_before"), I18n.Get("cancel_rule.key.default_value"))) ||
                            !string.IsNullOrWhiteSpace(triggeredCancelDef?.GetString(
                                I18n.Get("cancel_rule.key.execute_rule_after"), I18n.Get("cancel_rule.key.default_value")));
                        if (interaction.UseXmlScenario && interaction.SceneExecutor != null && interaction.SceneExecutor.IsRunning) {
                            interaction.SceneExecutor.End();
                        }
                        // Cross-family: the old interaction is ended and removed before the
                        // replacement starts. Otherwise the replacement starts while the old one
                        // is still listed, and only then is the old one ended and removed.
                        if (wantsCrossFamilyCombat) {
                            EndInteraction(interaction, false, true);
                            PedQuery.ActiveInteractions.RemoveAt(i);
                            TryStartInteraction(interaction, replacement, triggeredCancelDef);
                        } else {
                            TryStartInteraction(interaction, replacement, triggeredCancelDef);
                            EndInteraction(interaction, false, true);
                            PedQuery.ActiveInteractions.RemoveAt(i);
                        }
                    } else {
                        if (string.Equals(triggeredCancel, I18n.Get("interaction.neutralizado"), StringComparison.OrdinalIgnoreCase)) {
                            // Neutralized with no replacement has three outcomes: an idle scenario
                            // tries a follow-up request, a busy scenario resolves as busy, and
                            // anything else resolves normally.
                            bool isScenario = IsScenarioInteraction(interaction);
                            bool isBusy = isScenario && IsInteractionBusy(interaction);
                            if (isScenario && !isBusy) {
                                // Ally reactions are scheduled only when the 6000 ms pair cooldown
                                // is acquired. The reactor is a random ped within 45 of LeaderA,
                                // else of LeaderB, and may be null.
                                if (TryAcquirePairCooldown(interaction, 6000)) {
                                    Ped reactor = PickRandomNearbyPed(interaction.LeaderA, 45f) ?? PickRandomNearbyPed(interaction.LeaderB, 45f);
                                    ScheduleAllyReactions(interaction, reactor);
                                }
                                // With no nearby ped there is nothing to follow up with, so the
                                // interaction is tagged for 20000 and torn down.
                                if (!TryFindNearestPed(interaction, out Ped nearestPed, out float nearestDistance)) {
                                    DebugUtils.Log(config, I18n.Get("runtime.neutralized_no_nearby_ped_end"));
                                    if (interaction.UseXmlScenario && interaction.SceneExecutor != null && interaction.SceneExecutor.IsRunning)
                                        interaction.SceneExecutor.End();
                                    ApplyInteractionTags(interaction, 20000);
                                    ProcessLeaderInteraction(interaction);
                                    EndInteraction(interaction, false, true);
                                    ClearInteractionCooldowns(interaction);
                                    ForgetInteraction(interaction);
                                    PedQuery.ActiveInteractions.RemoveAt(i);
                                    continue;
                                }
                                // If the 1200 ms ally cooldown is not available, the interaction
                                // stays listed and the follow-up is tried again on a later pass.
                                if (!TryAcquireAllyCooldown(interaction, 1200))
                                    continue;
                                // Interactions whose names count as excluded get the solo request
                                // as follow-up; all others get the plain request.
                                string followUpName = IsExcludedInteractionName(interaction.InteractionName)
                                    ? I18n.Get("interaction.request_solo")
                                    : I18n.Get("interaction.request");
                                int followUpCount = RunInteraction(interaction, followUpName);
                                // A count of zero or less means no follow-up started; the current
                                // interaction is kept for another attempt.
                                if (followUpCount <= 0) {
                                    DebugUtils.Log(config, I18n.Get("runtime.neutralized_followup_not_started"));
                                    continue;
                                }
                                if (interaction.UseXmlScenario && interaction.SceneExecutor != null && interaction.SceneExecutor.IsRunning)
                                    interaction.SceneExecutor.End();
                                ProcessLeaderInteraction(interaction);
                                EndInteraction(interaction, false, true);
                                ClearInteractionCooldowns(interaction);
                                ForgetInteraction(interaction);
                                PedQuery.ActiveInteractions.RemoveAt(i);
                                DebugUtils.Log(config, string.Format(I18n.Get("runtime.neutralized_followup_started"), followUpCount));
                                continue;
                            }
                            if (isScenario && isBusy) {
                                if (interaction.UseXmlScenario && interaction.SceneExecutor != null && interaction.SceneExecutor.IsRunning)
                                    interaction.SceneExecutor.End();
                                // The boolean passed to ResolveNeutralized marks whether the
                                // scenario was busy.
                                PedQuery.ResolveNeutralized(config, interaction, true);
                                DebugUtils.Log(config, I18n.Get("runtime.neutralized_busy_scenario_resolved"));
                            } else {
                                if (interaction.UseXmlScenario && interaction.SceneExecutor != null && interaction.SceneExecutor.IsRunning)
                                    interaction.SceneExecutor.End();
                                PedQuery.ResolveNeutralized(config, interaction, false);
                                DebugUtils.Log(config, I18n.Get("runtime.neutralized_resolved"));
                            }
                            ProcessLeaderInteraction(interaction);
                            EndInteraction(interaction, false, true);
                            ClearInteractionCooldowns(interaction);
                            ForgetInteraction(interaction);
                        } else {
                            if (interaction.UseXmlScenario && interaction.SceneExecutor != null && interaction.SceneExecutor.IsRunning)
                                interaction.SceneExecutor.End();
                            // Peds are logged only for the tracked interaction ending through its
                            // own tracked cancel.
                            if (string.Equals(interaction.InteractionName, I18n.Get("interaction.tracked"), StringComparison.OrdinalIgnoreCase)
                                && string.Equals(triggeredCancel, I18n.Get("interaction.tracked_cancel"), StringComparison.OrdinalIgnoreCase)) {
                                LogInteractionPeds(interaction);
                            }
                            ProcessLeaderInteraction(interaction);
                            // Generic cancels end without panic and with the second flag false,
                            // unlike the neutralized paths, which pass true.
                            EndInteraction(interaction, false, false);
                            ClearInteractionCooldowns(interaction);
                            ForgetInteraction(interaction);
                            // The cancel reason is logged here only while the menu is locked.
                            if (isMenuLocked) {
                                DebugUtils.Log(config, I18n.Get("runtime.interaction_cancelled_by") + triggeredCancel + I18n.Get("runtime.d"));
                            }
                        }
                        // Shared removal for both neutralized resolutions and for generic cancels.
                        // The idle-scenario path has already removed or skipped the entry and
                        // continued.
                        PedQuery.ActiveInteractions.RemoveAt(i);
                    }
                } else {
                    // Update marker position to follow leader
                    var activeLeader = (interaction.LeaderA != null && interaction.LeaderA.Exists()) ? interaction.LeaderA
                                     : (interaction.LeaderB != null && interaction.LeaderB.Exists()) ? interaction.LeaderB : null;
                    
                    if (interaction.EventBlip != null && interaction.EventBlip.Exists() && activeLeader != null)
                    {
                        interaction.EventBlip.Position = activeLeader.Position;
                    }

                    if (interaction.Blip != null && interaction.Blip.Exists())
                    {
                        if (activeLeader != null) interaction.Blip.Position = activeLeader.Position;
                        // The color is refreshed on every pass, so phase changes show up on the
                        // map without any other call.
                        ApplyBlipColor(interaction);
                    }

                    if (interaction.HandoffToNativeCombat)
                    {
                        // The handoff clock starts on the first pass that sees the request, with 0
                        // meaning not yet started.
                        if (interaction.HandoffRequestedTime == 0) interaction.HandoffRequestedTime = Game.GameTime;
                        // Example: requested at 50000 ms, fallback fires once GameTime reaches
                        // 60000. The interaction is then released to native combat instead of
                        // ended.
                        if (Game.GameTime - interaction.HandoffRequestedTime >= 10000) // 10s Fallback
                        {
                            DebugUtils.Log(config, I18n.Get("runtime.counterfact_cross_family_combat_fallback_interaction_without")
                                + interaction.InteractionName + I18n.Get("runtime.counterfact_cross_family_combat_fallback_interaction_without_2"));
                            if (interaction.UseXmlScenario && interaction.SceneExecutor != null && interaction.SceneExecutor.IsRunning)
                                interaction.SceneExecutor.End();
                            PedQuery.ReleaseToNativeCombat(config, interaction);
                            ClearInteractionCooldowns(interaction);
                            ForgetInteraction(interaction);
                            PedQuery.ActiveInteractions.RemoveAt(i);
                            continue;
                        }
                    }

                    // Update state
                    try
                    {
                        // === XML DEFINITIONS PATH ===
                        if (interaction.UseXmlScenario)
                        {
                            if (interaction.SceneExecutor != null && interaction.SceneExecutor.IsRunning)
                            {
                                // The executor advances one step of its scene per pass; territory
                                // combat movement is ticked only while the scene runs.
                                interaction.SceneExecutor.Update(DebugUtils.IsActive);
                                territory?.TickInteractionCombatMovement(interaction);
                            }
                            else
                            {
                                // An XML interaction whose executor is missing or stopped is ended
                                // on the next pass.
                                DebugUtils.LogDetailed(config, I18n.Get("runtime.xml_scenario_executor_not_running_for_interaction") + interaction.ScenarioName);
                                EndInteraction(interaction);
                                ForgetInteraction(interaction);
                                PedQuery.ActiveInteractions.RemoveAt(i);
                                continue;
                            }
                        }
                        else
                        {
                            // Non-XML interactions that reach this point are resolved and removed
                            // in the same pass. ForcePanicOnEnd decides whether the end panics.
                            ProcessLeaderInteraction(interaction);
                            EndInteraction(interaction, interaction.ForcePanicOnEnd, false);
                            ForgetInteraction(interaction);

                            PedQuery.ActiveInteractions.RemoveAt(i);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the update ends and removes the interaction, so a
                        // failing interaction cannot throw again on later passes.
                        DebugUtils.Log(config, I18n.Get("runtime.interaccion_terminada_por_error_param_controller") + ex.Message);
                        DebugUtils.Log(config, ex.ToString());
                        ProcessLeaderInteraction(interaction);
                        EndInteraction(interaction, false, false);
                        ForgetInteraction(interaction);
                        PedQuery.ActiveInteractions.RemoveAt(i);
                    }
                }
            }
        }

        // ==================== PHASE MARKER (entity blip) CONTROL ====================

        /// <summary>
        /// Sets the interaction's marker color to reflect the current phase.
        /// Does nothing when the interaction has no blip.
        /// </summary>
        private void ApplyBlipColor(Interaction interaction)
        {
            if (interaction.Blip == null)
                return;

            // Unlisted phases fall back to white, the same as Fixation.
            switch (interaction.Phase)
            {
                case Phase.Fixation:
                    interaction.Blip.Color = BlipColor.White;
                    return;
                case Phase.Approach:
                    interaction.Blip.Color = PhaseApproachBlipColor;
                    return;
                case Phase.Verbal:
                    interaction.Blip.Color = BlipColor.Blue;
                    return;
                case Phase.Menace:
                case Phase.Aiming:
                    // Menace and Aiming share one color, so the map does not tell these two phases
                    // apart.
                    interaction.Blip.Color = PhaseThreatBlipColor;
                    return;
                case Phase.Combat:
                    interaction.Blip.Color = BlipColor.Red;
                    return;
                case Phase.Flee:
                    interaction.Blip.Color = BlipColor.Green;
                    return;
                default:
                    interaction.Blip.Color = BlipColor.White;
                    return;
            }
        }

// Track who provoked whom, with cooldown per pair
private void RecordAggressionCooldowns(Ped aggressor, Ped victim)
{
    // Cooldown entries are created on first use, keyed by ped handle.
    if (!PedQuery.PedCooldowns.ContainsKey(aggressor.Handle))
        PedQuery.PedCooldowns[aggressor.Handle] = new PedCooldown();
    // The aggressor entry gets only LastAsAggressorTime, and the victim entry gets only
    // LastInteractionTime, both set to the same GameTime.
    PedQuery.PedCooldowns[aggressor.Handle].LastAsAggressorTime = Game.GameTime;

    // If aggressor and victim are the same ped, one entry receives both timestamps.
    if (!PedQuery.PedCooldowns.ContainsKey(victim.Handle))
        PedQuery.PedCooldowns[victim.Handle] = new PedCooldown();
    PedQuery.PedCooldowns[victim.Handle].LastInteractionTime = Game.GameTime;
}
}
}
