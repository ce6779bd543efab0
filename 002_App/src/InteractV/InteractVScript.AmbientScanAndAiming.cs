/*
 * Drives the script's ambient reactions around the player. It scans nearby peds, starts police
 * callouts for gang peds in fights, and reacts when the player aims at or walks armed near gang
 * members. Two per-ped state stores are kept in step across calls: fallbackStateMachines is filled
 * by AssignCombatPursuit and drained by UpdateStateMachines, and debugTexts2 is filled by
 * LogConditionFailure and drained by UpdateDebugTexts. The file also holds helpers that find
 * street spawn points away from the camera, load and cache scene XML by file name, and classify
 * peds by gang profile. Cooldowns everywhere compare Game.GameTime ticks in milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GTA;
using GTA.Native;
using GTA.Math;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Helpers;
using InteractV.Configuration;
using InteractV.Enums;
using Support;
using Interactions2;
using Localization;
using LemonUI;
using LemonUI.Menus;
using iFruitAddon2;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Starts at most one police callout per call: the loop returns right after the first
        /// initiator that passes every filter. A candidate must be a live non-player ped in a
        /// fight. It must not already be arresting, run by a fallback state machine or part of a
        /// tracked interaction. Its gang must be outside None, Cop, Civil and Commercial. It needs
        /// at least one cop in the scan and must be off the callout cooldown. It must then be
        /// either low on health or in the "outnumbered" case.
        /// </summary>
        private void ProcessNearbyPeds()
        {
            // Nothing runs unless a police callout definition is configured, because its Cooldown
            // gates every trigger.
            InteractionDefinition policeCalloutInteraction = 
                FindInteractionDefinition(InteractionRegistry.PoliceCallout);
            if (policeCalloutInteraction == null)
            {
                return;
            }

            Ped player = Game.Player.Character;
            if ((player == null) || !player.Exists())
            {
                return;
            }

            // The scan radius comes from config. The same array serves both the initiator search
            // and the cop lookups below.
            Ped[] nearbyPeds = PedQuery.GetNearbyPeds_FAST(
                player.Position, config.PedScanRadius);
            if (nearbyPeds == null)
            {
                return;
            }

            foreach (Ped initiator in nearbyPeds)
            {
                if ((initiator == null) || !initiator.Exists() || initiator.IsDead || initiator.IsPlayer)
                {
                    continue;
                }

                if (!IsInFight(initiator)
                    || IsAlreadyArresting(initiator)
                    || fallbackStateMachines.ContainsKey(initiator.Handle)
                    || PedQuery.IsPedInTrackedInteraction(initiator, PedQuery.RunningInteractions))
                {
                    continue;
                }

                GangId initiatorGang = PedQuery.GetGangId(config, initiator);
                if ((initiatorGang == GangId.None)
                    || (initiatorGang == GangId.Cop)
                    || (initiatorGang == GangId.Civil)
                    || (initiatorGang == GangId.Commercial))
                {
                    continue;
                }

                // This checks the whole scan, not distance from the initiator, so a cop anywhere
                // within PedScanRadius lets the candidate through.
                if (!nearbyPeds.Any(IsCopPed))
                {
                    continue;
                }

                int lastTriggerTick;
                // Cooldown is per initiator handle and measured from the last trigger stored at
                // the end of the loop. For example, a cooldown of 30000 blocks the same ped for 30
                // seconds of game time.
                if (lastInteractionTime.TryGetValue(initiator.Handle, out lastTriggerTick)
                    && (Game.GameTime - lastTriggerTick) < policeCalloutInteraction.Cooldown)
                {
                    continue;
                }

                // Health ratio under 0.3 counts as low. For example, HealthFloat 50 with MaxHealth
                // 200 gives 0.25, so lowHealth is true. Math.Max keeps a zero MaxHealth from
                // dividing by zero.
                bool lowHealth =
                    (initiator.HealthFloat / Math.Max(1f, (float)initiator.MaxHealth)) < 0.3f;
                // Only evaluated when health is not low. It is true when CountNearbyGangMembers
                // returns 5 or fewer, a count that includes the initiator.
                bool outnumbered =
                    !lowHealth && !(CountNearbyGangMembers(initiator, initiatorGang) > 5);
                if (!lowHealth && !outnumbered)
                {
                    continue;
                }

                // A cop within 80 units of the initiator leads to a scripted callout interaction
                // with the cop as source. Otherwise the initiator gets a fallback pursuit state
                // machine instead.
                Ped cop = FindNearestCop(initiator, nearbyPeds, 80f, false);
                if (cop != null)
                {
                    Interaction interaction =
                        TryStartInteraction(
                            cop,
                            initiator,
                            GangId.Cop,
                            initiatorGang,
                            policeCalloutInteraction);
                    // For XML-scenario interactions whose executor is already running, the scene
                    // is pushed straight to its "CalloutDeploy" step.
                    if (interaction != null && interaction.UseXmlScenario && interaction.SceneExecutor != null && interaction.SceneExecutor.IsRunning)
                    {
                        interaction.SceneExecutor.TryForceStep("CalloutDeploy");
                    }
                    DebugUtils.Log(
                        config,
                        string.Format(
                            "Interaction Triggered: Direct police callout start. Initiator={0} Gang={1} Cop={2} LowHealth={3} Outnumbered={4}",
                            new object[] { initiator.Handle, initiatorGang, cop.Handle, lowHealth, outnumbered }));
                }
                else if (!PedQuery.IsPedEngaged(initiator))
                {
                    // The nearest living cop in the scan may be farther than 80 units, or null. It
                    // is handed to AssignCombatPursuit as the ped the responder reacts to.
                    Ped nearestCop = nearbyPeds
                        .Where(IsCopPedAlive)
                        .OrderBy(ped => ped.Position.DistanceTo(initiator.Position))
                        .FirstOrDefault();
                    AssignCombatPursuit(initiator, nearestCop);
                    DebugUtils.Log(
                        config,
                        string.Format(
                            "Interaction Triggered: Police callout without cop in range. Initiator={0} Gang={1} LowHealth={2} Outnumbered={3}",
                            new object[] { initiator.Handle, initiatorGang, lowHealth, outnumbered }));
                }

                // The timestamp is written even when neither branch acted, for example when the
                // initiator is already engaged. That ped then waits out the full cooldown before
                // being reconsidered.
                lastInteractionTime[initiator.Handle] = Game.GameTime;
                return;
            }
        }

        /// <summary>
        /// Counts living peds of the given gang within 40 units of the initiator. The count starts
        /// at 1 to include the initiator itself, which the loop skips by handle.
        /// </summary>
        private int CountNearbyGangMembers(Ped initiator, GangId gangId)
        {
            int memberCount = 1;
            Ped[] nearbyPeds = PedQuery.GetNearbyPeds_FAST(
                initiator.Position, 40f);
            foreach (Ped ped in nearbyPeds)
            {
                if ((ped == null) || !ped.Exists() || ped.IsDead || ped.Handle == initiator.Handle)
                {
                    continue;
                }

                if (PedQuery.GetGangId(config, ped) == gangId)
                {
                    memberCount++;
                }
            }

            return memberCount;
        }

        /// <summary>
        /// Puts the responder under a PedStateMachine running PoliceCombatFleeState toward the
        /// given ped, which may be null. It does nothing if a machine already exists for that
        /// handle. Permanent and non-temporary events are blocked so the game's own AI does not
        /// override the state. UpdateStateMachines lifts the block when the state finishes.
        /// </summary>
        private void AssignCombatPursuit(Ped responder, Ped initiator)
        {
            if (fallbackStateMachines.ContainsKey(responder.Handle))
            {
                return;
            }

            responder.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, responder.Handle, true);

            string npcGestureSetPack = null;
            GangId gangId = PedQuery.GetGangId(config, responder);
            // A gesture set pack is passed only for peds whose gang loadout has GroupType "Gang",
            // compared case-insensitively. It uses the GangId name, for example the enum member's
            // ToString. Other peds get null.
            if (gangId != GangId.None
                && config.GangLoadouts.TryGetValue(
                    gangId, out GangProfile profile)
                && string.Equals(
                    profile.GroupType,
                    "Gang",
                    StringComparison.OrdinalIgnoreCase))
            {
                npcGestureSetPack = gangId.ToString();
            }

            PedStateMachine machine = 
                new PedStateMachine(responder, null, "Police callout reaction");
            machine.SetState(
                new PoliceCombatFleeState(
                    responder,
                    config.PoliceCombatFleeVehicleDurationMs,
                    initiator,
                    npcGestureSetPack,
                    config));
            // Keyed by the responder's handle. ProcessNearbyPeds and this method both check this
            // key to avoid stacking a second machine on the same ped.
            fallbackStateMachines[responder.Handle] = machine;
        }

        /// <summary>
        /// Ticks every fallback state machine once per call and drops machines whose ped is gone,
        /// dead or whose state reports done.
        /// </summary>
        private void UpdateStateMachines()
        {
            if (fallbackStateMachines.Count == 0)
            {
                return;
            }

            // Iterates a copy of the keys because entries are removed inside the loop, and
            // removing while enumerating the dictionary itself would throw.
            foreach (int pedHandle in fallbackStateMachines.Keys.ToList().ToArray())
            {
                PedStateMachine machine = fallbackStateMachines[pedHandle];

                Ped ped = machine.Ped;
                if ((ped == null) || !ped.Exists() || ped.IsDead)
                {
                    // Machines for missing or dead peds are dropped without restoring event
                    // blocking, since there is no live ped left to restore.
                    fallbackStateMachines.Remove(pedHandle);
                    continue;
                }

                machine.Update(DebugUtils.IsActive);
                if (machine.IsStateDone())
                {
                    // On completion the event blocking set in AssignCombatPursuit is reversed so
                    // the ped returns to normal game AI.
                    fallbackStateMachines.Remove(pedHandle);
                    ped.BlockPermanentEvents = false;
                    Function.Call(
                        Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS,
                        ped.Handle,
                        false);
                }
            }
        }

        /// <summary>
        /// Primary Detection: Check if the player is actually engaged in combat.
        /// Reactions happen BEFORE the shot, when player first acquires the target for cinematic cutscene.
        /// </summary>
        private void HandlePlayerAiming()
        {
            // Throttled to one scan every 200 ms of game time via nextScanTick.
            if (Game.GameTime < nextScanTick)
            {
                return;
            }

            nextScanTick = Game.GameTime + 200;

            // Reset previous aiming state
            foreach (Interaction i in PedQuery.RunningInteractions)
                i.PlayerAimedAtHandle = 0;

            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead)
            {
                return;
            }

            Ped engagedPed = null;
            Ped[] nearbyPeds = PedQuery.GetNearbyPeds_FAST(
            player.Position, 50f);

            if (nearbyPeds == null)
            {
                return;
            }

            // The first non-player live ped in scan order that the player is free-aiming at
            // becomes the engaged ped. Later matches are ignored.
            foreach (Ped ped in nearbyPeds)
            {
                if ((ped == null) || !ped.Exists())
                {
                    continue;
                }

                if (ped.IsDead || ped.IsPlayer)
                {
                    continue;
                }

                if (Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY, Game.Player.Handle, ped.Handle))
                {
                    engagedPed = ped;
                    break;
                }
            }

            // With no aimed target, an armed player can still trigger a witness reaction through
            // ReactToNearbyBeef.
            if (engagedPed == null)
            {
                if (Function.Call<bool>(
                        Hash.IS_PED_ARMED, player.Handle, 6))
                {
                    ReactToNearbyBeef(player, nearbyPeds);
                }
                return;
            }

            bool engagedPedArmed = Function.Call<bool>(
                Hash.IS_PED_ARMED, engagedPed.Handle, 6);

            if (PedQuery.IsRegisteredLeader(config, engagedPed))
            {
                return;
            }

            // If the engaged ped is a leader or ally in a running interaction, only the first such
            // interaction is handled and the method returns. Ambient reactions below are skipped
            // for peds already in a scene.
            foreach (Interaction interaction in PedQuery.RunningInteractions)
            {
                bool isLeader = (interaction.LeaderA != null && interaction.LeaderA.Exists() && interaction.LeaderA.Handle == engagedPed.Handle)
                             || (interaction.LeaderB != null && interaction.LeaderB.Exists() && interaction.LeaderB.Handle == engagedPed.Handle);

                bool isAlly = false;
                if (!isLeader)
                {
                    foreach (Ally ally in interaction.AlliesA)
                    {
                        if (ally.Ped != null && ally.Ped.Exists() && ally.Ped.Handle == engagedPed.Handle)
                        {
                            isAlly = true;
                            break;
                        }
                    }
                    if (!isAlly)
                    {
                        foreach (Ally ally in interaction.AlliesB)
                        {
                            if (ally.Ped != null && ally.Ped.Exists() && ally.Ped.Handle == engagedPed.Handle)
                            {
                                isAlly = true;
                                break;
                            }
                        }
                    }
                }

                if (isLeader || isAlly)
                {
                    // DeferAimEscalationUntil opens a grace window, set to 4000 ms after an
                    // ambient start below. Within it, aiming neither marks nor escalates the
                    // interaction.
                    if (interaction.DeferAimEscalationUntil > Game.GameTime)
                    {
                        return;
                    }

                    interaction.PlayerAimedAtHandle = engagedPed.Handle;

                    // An unarmed aimed-at participant is only marked as aimed at. Escalation needs
                    // the ped to be armed.
                    if (!engagedPedArmed)
                    {
                        return;
                    }

                    // Blocking events and setting RequestAutoReactEscalation hands the reaction to
                    // the interaction logic. The ped is tasked to aim back at the player for 500
                    // ms only when the raw-hash native returns false.
                    engagedPed.BlockPermanentEvents = true;
                    interaction.RequestAutoReactEscalation = true;

                    if (!Function.Call<bool>((Hash)0x605F5A140F202491, engagedPed.Handle))
                    {
                        Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, engagedPed.Handle, player.Handle, 500, false);
                    }

                    return;
                }
            }

            // The remaining checks gate a new ambient reaction. The player must not be fighting or
            // shooting, there must be no hostiles within 60 units and no tracked interaction for
            // the player, and no active ambient threat.
            if (player.IsInCombat || player.IsShooting)
            {
                return;
            }

            if (gangRegistry.HasHostilesNear(engagedPed.Position, 60f))
            {
                return;
            }

            if (PedQuery.IsPedInTrackedInteraction(player, PedQuery.RunningInteractions))
            {
                return;
            }

            if (ambientDirector2 != null && ambientDirector2.IsThreatActive())
            {
                return;
            }

            if (!PedQuery.IsGangMember(config, engagedPed))
            {
                return;
            }

            GangId gangId = PedQuery.GetGangId(config, engagedPed);

            // The engaged ped must be a living gang member on foot, not in combat, not under a
            // registered ped state and not in a tracked interaction.
            if (!engagedPed.IsAlive || engagedPed.Health <= 0
                || Function.Call<bool>(
                    Hash.IS_PED_DEAD_OR_DYING, engagedPed.Handle, true)
                || engagedPed.IsInVehicle())
            {
                return;
            }

            if (engagedPed.IsInCombat)
            {
                return;
            }

            if (PedStateRegistry.TryGetStateName(engagedPed, out _, null))
            {
                return;
            }

            if (PedQuery.IsPedInTrackedInteraction(engagedPed, PedQuery.RunningInteractions))
            {
                return;
            }

            // beefCooldowns holds a per-ped tick, and a reaction within the last 10000 ms blocks a
            // new one. This method only reads it.
            if (beefCooldowns.TryGetValue(
                    engagedPed.Handle, out int lastGunpointReactionTick))
            {
                if ((Game.GameTime - lastGunpointReactionTick) < 10000)
                {
                    return;
                }
            }

            // TryStartAmbientInteraction is expected to register the new interaction so
            // FindRunningInteractionForPed can find it right after.
            if (!TryStartAmbientInteraction(engagedPed, player))
            {
                return;
            }

            Interaction engagedPedInteraction =
                PedQuery.FindRunningInteractionForPed(engagedPed);
            if (engagedPedInteraction != null)
            {
                // The 4000 ms deferral keeps the next 200 ms scan from escalating the interaction
                // just because the player is still aiming. PlayerInitiatedBeef records that the
                // player provoked it.
                engagedPedInteraction.DeferAimEscalationUntil =
                    Game.GameTime + 4000;
                engagedPedInteraction.PlayerInitiatedBeef = true;
            }

            DebugUtils.Log(
                config, string.Format("PlayerEngaged Reaction: {0} reacted to player aim (stops current behavior)", engagedPed.Handle, gangId));
        }

        /// <summary>
        /// Chooses the closest eligible gang ped within the PlayerArmedReaction definition's
        /// distance and starts an ambient interaction with it against the armed player. It runs
        /// under the same player-side gates as an aimed reaction.
        /// </summary>
        private void ReactToNearbyBeef(
            Ped player,
            Ped[] nearbyPeds)
        {
            if (player.IsInCombat || player.IsShooting)
            {
                return;
            }

            if (gangRegistry.HasHostilesNear(player.Position, 60f))
            {
                return;
            }

            if (PedQuery.IsPedInTrackedInteraction(
                    player, PedQuery.RunningInteractions))
            {
                return;
            }

            if (ambientDirector2 != null && ambientDirector2.IsThreatActive())
            {
                return;
            }

            // A missing definition or a non-positive PlayerArmedReactionDistance turns this
            // reaction off completely.
            var beefTreeDef =
                config?.Interactions?
                    .Find(inter => inter.Name == InteractionRegistry.PlayerArmedReaction);

            float gunpointDistance = beefTreeDef == null 
                ? 0.0f 
                : beefTreeDef.PlayerArmedReactionDistance;
            if (gunpointDistance <= 0f)
            {
                return;
            }

            Ped witness = null;
            // closestDistance starts at the configured limit and shrinks as closer candidates are
            // accepted. For example, with a limit of 15 and eligible peds at 12 then 8, the
            // witness ends up being the ped at 8. Because the comparison is strict, a ped at
            // exactly the current distance can also replace the current pick.
            float closestDistance = gunpointDistance;

            foreach (Ped ped in nearbyPeds)
            {
                if ((ped == null) || !ped.Exists() || ped.IsDead
                    || ped.Health <= 0 || ped.IsPlayer
                    || Function.Call<bool>(
                        Hash.IS_PED_DEAD_OR_DYING, ped.Handle, true)
                    || !Function.Call<bool>(
                        Hash.IS_PED_HUMAN, ped.Handle))
                {
                    continue;
                }

                if (ped.IsInVehicle())
                {
                    continue;
                }

                float distance = player.Position.DistanceTo(ped.Position);
                if (distance > closestDistance)
                {
                    continue;
                }

                if (PedQuery.IsRegisteredLeader(config, ped)
                    || !PedQuery.IsGangMember(config, ped))
                {
                    continue;
                }

                if (ped.IsInCombat)
                {
                    continue;
                }

                if (PedStateRegistry.TryGetStateName(ped, out _, null))
                {
                    continue;
                }

                // Peds that the scene target resolver has recorded as declared dead are skipped
                // and logged, even though their health and flags may still look alive.
                if (InteractV.Runtime.SceneTargetResolver.WasCorpseEmsDeclaredDead(ped.Handle))
                {
                    DebugUtils.Log(
                        config,
                        string.Format(
                            "PlayerArmedReaction skipped: corpse-EMS gunshot-declared dead (no combat flags, script-local), Handle={0}",
                            ped.Handle)
                        + string.Format(
                            ", Health={0}", ped.Health, PedQuery.GetGangId(config, ped))
                        + ", GunshotNativeFlags=true");
                    continue;
                }

                if (PedQuery.IsPedInTrackedInteraction(
                        ped, PedQuery.RunningInteractions))
                {
                    continue;
                }

                GangId gangId = PedQuery.GetGangId(config, ped);
                if (gangId == GangId.None)
                {
                    continue;
                }
                // Peds whose stored beefCooldowns tick is under 10000 ms old are passed over, so a
                // farther ped off cooldown can still be chosen.
                if (!beefCooldowns.TryGetValue(
                        ped.Handle, out int lastGunpointReactionTick)
                    || (Game.GameTime - lastGunpointReactionTick) >= 10000)
                {
                    witness = ped;
                    closestDistance = distance;
                }
            }

            if (witness == null)
            {
                return;
            }

            if (!TryStartAmbientInteraction(witness, player))
            {
                return;
            }

            Interaction witnessInteraction =
                PedQuery.FindRunningInteractionForPed(witness);
            if (witnessInteraction != null)
            {
                witnessInteraction.PlayerInitiatedBeef = true;
                // Same 4000 ms grace window as the aimed path, so an immediate aim does not
                // escalate the new witness interaction.
                witnessInteraction.DeferAimEscalationUntil =
                    Game.GameTime + 4000;
            }

            DebugUtils.Log(config, string.Format("PlayerArmedReaction: {0} reacted to armed player (aim not required), dist={1:F1}m ", witness.Handle, player.Position.DistanceTo(witness.Position)));
        }

        /// <summary>
        /// Logs why a condition blocked an interaction, only when logs are enabled. Output is
        /// throttled to once per 20000 ms for each interaction-name and condition-type pair. When
        /// the source ped exists, the message is also shown in-world above that ped for 6000 ms
        /// through debugTexts2.
        /// </summary>
        private void LogConditionFailure(
            InteractionDefinition interactionDefinition,
            ConditionDef conditionDefinition,
            Ped sourcePed,
            Ped targetPed)
        {
            if (config == null || !config.EnableLogs)
            {
                return;
            }

            if (interactionDefinition == null || conditionDefinition == null)
            {
                return;
            }

            var key = interactionDefinition.Name + "|" + conditionDefinition.Type;
            var now = Game.GameTime;
            // The throttle key ignores which peds failed, so two peds failing the same condition
            // share one 20-second window.
            if (logTimestamps.TryGetValue(key, out var lastLogTick) && (now - lastLogTick) < 20000)
            {
                return;
            }

            logTimestamps[key] = now;
            var details = BuildConditionDescription(conditionDefinition, sourcePed, targetPed);
            DebugUtils.Log(
                config,
                "Interaction failure: " + interactionDefinition.Name + " | Condition=" + conditionDefinition.Type + " | " + details);

            if (sourcePed == null || !sourcePed.Exists())
            {
                return;
            }

            // Stores the text together with its expiry tick. A newer failure for the same ped
            // overwrites the old text and extends its lifetime.
            debugTexts2[sourcePed.Handle] =
                (interactionDefinition.Name + " -> " + conditionDefinition.Type + details, now + 6000);
        }

        /// <summary>
        /// Draws pending condition-failure texts above their peds when the player is within 30
        /// units. It purges entries whose expiry tick has passed or whose ped no longer exists.
        /// </summary>
        private void UpdateDebugTexts()
        {
            if (debugTexts2.Count == 0)
            {
                return;
            }

            var playerPed = Game.Player?.Character;
            var now = Game.GameTime;
            List<int> expiredHandles = null;

            // Expired handles are collected and removed after the loop because removing from
            // debugTexts2 while enumerating it would throw.
            foreach (var pair in debugTexts2)
            {
                var sourcePed = Entity.FromHandle(pair.Key) as Ped;
                if (now >= pair.Value.Item2 || sourcePed == null || !sourcePed.Exists())
                {
                    (expiredHandles ?? (expiredHandles = new List<int>())).Add(pair.Key);
                    continue;
                }

                // A missing player ped only skips drawing. Entries are still kept until they
                // expire.
                if (playerPed == null || !playerPed.Exists())
                {
                    continue;
                }

                var distance = playerPed.Position.DistanceTo(sourcePed.Position);
                if (distance > 30f)
                {
                    continue;
                }

                DebugUtils.DrawDebugText(sourcePed, pair.Value.Item1, Color.Orange, 0f);
            }

            if (expiredHandles == null)
            {
                return;
            }

            foreach (var handle in expiredHandles)
            {
                debugTexts2.Remove(handle);
            }
        }

        /// <summary>
        /// Builds the detail suffix used in condition-failure logs. Vehicle-speed conditions report
        /// speed, living occupant count, a seat-count value and the subject's seat. Distance
        /// conditions report the distance between both peds. Every other type, and any missing ped
        /// or vehicle, falls back to a fixed NA string.
        /// </summary>
        private string BuildConditionDescription(
            ConditionDef conditionDefinition,
            Ped sourcePed,
            Ped targetPed)
        {
            // The type is lower-cased so the comparisons below ignore case. A null Type falls
            // through to the default string.
            var conditionType = conditionDefinition.Type?.ToLowerInvariant();
            if (conditionType == "targetvehiclemovingspeed")
            {
                var subject = string.Equals(
                    conditionDefinition.GetString("Subject", "Source"),
                    "Target",
                    StringComparison.OrdinalIgnoreCase)
                    ? sourcePed
                    : targetPed;

                if (subject == null || !subject.Exists())
                {
                    return "speed=NA, seat=NA, vehicle=NA";
                }

                if (!subject.IsInVehicle())
                {
                    return "speed=NA, seat=NA, vehicle=NA, reason=subject not in vehicle";
                }

                var vehicle = subject.CurrentVehicle;
                if (vehicle == null || !vehicle.Exists())
                {
                    return "speed=NA, seat=NA, vehicle=NA";
                }

                var occupantCount = vehicle.Occupants.Count(occupant => occupant != null && occupant.Exists() && !occupant.IsDead);
                var seatCount = Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, vehicle.Model.Hash);
                return string.Format(
                    "speed={0:F2}, occupants={1}, model=0x{2:X8}",
                    vehicle.Speed,
                    occupantCount,
                    seatCount)
                    + string.Format(
                        ", seat={0}",
                        subject.SeatIndex);
            }

            if (conditionType == StringTable.DistanceConditionType())
            {
                if (sourcePed == null || !sourcePed.Exists() || targetPed == null || !targetPed.Exists())
                {
                    return "speed=NA, seat=NA, vehicle=NA";
                }

                var distance = sourcePed.Position.DistanceTo(targetPed.Position);
                return string.Format(
                    "distance={0:F2} (threshold compare uses both endpoint refs)",
                    distance);
            }

            return "speed=NA, seat=NA, vehicle=NA";
        }

        /// <summary>
        /// Returns the last running interaction, in RunningInteractions order, whose two leaders
        /// are exactly these two peds in either order. It returns null if either ped is missing.
        /// </summary>
        private Interaction FindInteraction(
            Ped initiator,
            Ped target,
            string gangName)
        {
            if ((initiator == null) || !initiator.Exists()
                || (target == null) || !target.Exists())
            {
                return null;
            }

            return PedQuery.RunningInteractions.LastOrDefault(
                interaction =>
                    ((interaction.LeaderA != null)
                     && interaction.LeaderA.Exists()
                     && (interaction.LeaderA.Handle == initiator.Handle)
                     && (interaction.LeaderB != null)
                     && interaction.LeaderB.Exists()
                     && (interaction.LeaderB.Handle == target.Handle))
                    || ((interaction.LeaderA != null)
                        && interaction.LeaderA.Exists()
                        && (interaction.LeaderA.Handle == target.Handle)
                        && (interaction.LeaderB != null)
                        && interaction.LeaderB.Exists()
                        && (interaction.LeaderB.Handle == initiator.Handle)));
        }

        /// <summary>
        /// Tries up to 28 random points in a ring around the anchor and returns the first street
        /// position that is far enough from the player, near the anchor and out of the camera's
        /// forward view. On failure the output stays Vector3.Zero.
        /// </summary>
        private bool FindRandomStreetPosition(
            Vector3 anchor,
            float minSpawnDistance,
            float maxSpawnDistance,
            out Vector3 resolvedSpawnPosition)
        {
            resolvedSpawnPosition = Vector3.Zero;

            Ped playerPed = Game.Player.Character;
            if (playerPed == null || !playerPed.Exists())
            {
                return false;
            }

            OutputArgument safeCoordsOutput = new OutputArgument();
            OutputArgument normalOutput = new OutputArgument();
            Vector3 groundedAnchor = anchor;
            // The anchor is snapped to the closest vehicle node when one is found. Only the
            // distance check below uses this grounded point, while candidates are still offset
            // from the raw anchor.
            if (Function.Call<bool>(
                Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                anchor.X,
                anchor.Y,
                anchor.Z,
                safeCoordsOutput,
                normalOutput,
                1,
                3f,
                0))
            {
                groundedAnchor = safeCoordsOutput.GetResult<Vector3>();
            }
            // The ring is at least 20 units inside and 10 units wide. For example,
            // minSpawnDistance 10 and maxSpawnDistance 25 give safeMin 20 and safeMax 30.
            float safeMin = Math.Max(20f, minSpawnDistance);
            float safeMax = Math.Max(
                safeMin + 10f, maxSpawnDistance);

            for (int attempt = 0; attempt < 28; attempt++)
            {
                float candidateDistance =
                    safeMin + ((float)random.NextDouble() * (safeMax - safeMin));
                float angle =
                    (float)(random.NextDouble() * Math.PI * 2d);
                Vector3 candidatePosition =
                    anchor
                    + new Vector3(
                        (float)Math.Cos(angle) * candidateDistance,
                        (float)Math.Sin(angle) * candidateDistance,
                        0f);

                Vector3 candidateStreetPosition = Vector3.Zero;
                OutputArgument streetSafeCoordsOutput = new OutputArgument();
                OutputArgument streetNormalOutput = new OutputArgument();
                // Each candidate is snapped to a vehicle node. If that fails, the game's next
                // street position is used instead, and a zero result counts as failure for this
                // attempt.
                if (Function.Call<bool>(
                        Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                        candidatePosition.X,
                        candidatePosition.Y,
                        candidatePosition.Z,
                        streetSafeCoordsOutput,
                        streetNormalOutput,
                        1,
                        3f,
                        0))
                {
                    candidateStreetPosition =
                        streetSafeCoordsOutput.GetResult<Vector3>();
                }
                else
                {
                    candidateStreetPosition =
                        World.GetNextPositionOnStreet(candidatePosition, true);

                    if (candidateStreetPosition == Vector3.Zero)
                    {
                        continue;
                    }
                }

                // Rejects points closer to the player than 90 percent of safeMin, which is 18
                // units when safeMin is 20.
                if (candidateStreetPosition.DistanceTo(
                        playerPed.Position)
                    < (safeMin * 0.9f))
                {
                    continue;
                }

                // Snapping can move a point off the ring. Anything more than 35 units past safeMax
                // from the grounded anchor is dropped.
                if (candidateStreetPosition.DistanceTo(groundedAnchor)
                    > (safeMax + 35f))
                {
                    continue;
                }

                // Both vectors are flattened to the ground plane and normalized. A dot product
                // above 0.35, roughly within 69.5 degrees of the camera's heading, counts as on
                // screen and is rejected.
                Vector3 cameraPosition = GameplayCamera.Position;
                Vector3 cameraToCandidate =
                    candidateStreetPosition - cameraPosition;
                cameraToCandidate.Z = 0f;

                Vector3 cameraForward =
                    GameplayCamera.Direction;
                cameraForward.Z = 0f;

                if (cameraToCandidate.Length() > 0.1f)
                {
                    cameraToCandidate.Normalize();
                }

                if (cameraForward.Length() > 0.1f)
                {
                    cameraForward.Normalize();
                }

                if (Vector3.Dot(cameraForward, cameraToCandidate)
                    > 0.35f)
                {
                    continue;
                }

                resolvedSpawnPosition = candidateStreetPosition;
                return true;
            }

            return false;

        }

        /// <summary>
        /// Case-insensitive lookup by name. It returns null when config, the list or the name is
        /// missing or blank.
        /// </summary>
        private InteractionDefinition FindInteractionDefinition(string name)
        {
            if (config?.Interactions == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            return config.Interactions.FirstOrDefault(
                definition => string.Equals(definition.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Resolves the scene for a definition's ScenarioFile. It first tries the loaded cache by
        /// bare file name, exactly and then ignoring case. Otherwise it loads the first candidate
        /// file that exists and parses. sceneKey receives the cache key that was used, or stays
        /// empty on failure.
        /// </summary>
        private SceneDefinition ResolveScene(
            InteractionDefinition interactionDefinition,
            out string sceneKey)
        {
            sceneKey = string.Empty;
            if (interactionDefinition == null)
            {
                return null;
            }

            string scenarioFile = (interactionDefinition.ScenarioFile ?? string.Empty).Trim();
            string fileKey = Path.GetFileNameWithoutExtension(scenarioFile).Trim();
            SceneDefinition cachedScene;
            if (!string.IsNullOrEmpty(fileKey) && loadedScenes.TryGetValue(fileKey, out cachedScene))
            {
                sceneKey = fileKey;
                return cachedScene;
            }

            KeyValuePair<string, SceneDefinition> matchingScene =
                loadedScenes.FirstOrDefault(
                    pair => string.Equals(pair.Key, fileKey, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on a dictionary returns a default pair with a null Key when nothing
            // matches, so the key check detects a miss.
            if (!string.IsNullOrEmpty(matchingScene.Key) && matchingScene.Value != null)
            {
                sceneKey = matchingScene.Key;
                return matchingScene.Value;
            }

            List<string> candidateDirectories = new List<string>();
            if (!string.IsNullOrEmpty(scenarioFile))
            {
                string normalizedPath = scenarioFile
                    .Replace('/', Path.DirectorySeparatorChar)
                    .Replace('\\', Path.DirectorySeparatorChar);
                // A leading scene-folder segment is stripped so the relative path is not doubled
                // when combined with the primary scene directory. A rooted path is also tried as
                // given.
                string folderPrefix = StringTable.SceneFolderName() + Path.DirectorySeparatorChar.ToString();
                string relativePath = normalizedPath.StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase)
                    ? normalizedPath.Substring(folderPrefix.Length)
                    : normalizedPath;
                candidateDirectories.Add(Path.Combine(PathConfig.GetPrimarySceneDirectory(), relativePath));
                if (Path.IsPathRooted(normalizedPath))
                {
                    candidateDirectories.Add(normalizedPath);
                }
            }

            List<string> candidateFiles = new List<string>();
            foreach (string directory in candidateDirectories.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                candidateFiles.AddRange(EnumerateCandidateDirectories(directory));
            }

            foreach (string file in candidateFiles.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!File.Exists(file))
                {
                    continue;
                }

                // Load errors are logged and the next candidate is tried, so one broken file does
                // not stop resolution.
                try
                {
                    SceneDefinition scene = SceneDefinition.LoadFromXmlMultiFile(file);
                    if (scene == null)
                    {
                        continue;
                    }

                    string loadedKey = Path.GetFileNameWithoutExtension(file);
                    if (!string.IsNullOrEmpty(loadedKey))
                    {
                        // The scene is cached under both the loaded file's own name and the
                        // requested key, so later calls hit the cache under either.
                        loadedScenes[loadedKey] = scene;
                    }

                    if (!string.IsNullOrEmpty(fileKey))
                    {
                        loadedScenes[fileKey] = scene;
                    }

                    sceneKey = !string.IsNullOrEmpty(fileKey) ? fileKey : loadedKey;
                    return scene;
                }
                catch (Exception ex)
                {
                    DebugUtils.Log(config, "Failed to load scene " + file + ": " + ex.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// True only for a living human non-player ped that is not on a mission and whose gang
        /// profile has GroupType "Gang", compared case-insensitively.
        /// </summary>
        private bool IsHostileGangPed(Ped ped)
        {
            if ((ped == null) || !ped.Exists() || ped.IsDead || ped.IsPlayer)
            {
                return false;
            }

            if (!Function.Call<bool>(
                    Hash.IS_PED_HUMAN, ped.Handle))
            {
                return false;
            }

            if (PedQuery.OnMission(ped.Handle))
            {
                return false;
            }

            GangProfile gangProfile =
                PedQuery.GetGangProfile(config, ped);
            return (gangProfile != null)
                   && string.Equals(
                       gangProfile.GroupType,
                       "Gang",
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For a living human non-player ped, true when its profile's RefName is "BCIVILIAN", when
        /// its GroupType is "Civil", or when its gang id is Commercial. Any other ped gives false.
        /// </summary>
        private bool IsRivalGangPed(Ped ped)
        {
            if ((ped == null) || !ped.Exists() || ped.IsDead || ped.IsPlayer)
            {
                return false;
            }

            if (!Function.Call<bool>(
                    Hash.IS_PED_HUMAN, ped.Handle))
            {
                return false;
            }

            GangProfile profile =
                PedQuery.GetGangProfile(config, ped);
            if (profile != null
                && string.Equals(
                    profile.RefName,
                    "BCIVILIAN", 
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (profile != null
                && string.Equals(
                    profile.GroupType,
                    "Civil",
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return PedQuery.GetGangId(config, ped)
                   == GangId.Commercial;
        }
    }
}
