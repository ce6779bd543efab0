/*
 * Decides whether one ped may start an interaction with another, ends any interactions already
 * holding either ped, starts the new one, and records why each attempt was allowed or refused.
 * TryStartInteraction reads every count it needs first: helpers from CountAssistants, suspects
 * from CountMatchingPeds, and pairings from SelectPedsToHandOff. It then requires FindInteraction
 * to resolve to the requested definition, frees both peds through EndActiveInteractions, and calls
 * StartInteraction. ProcessNearbyPeds runs a long chain of filters over snapshots of nearby peds
 * and starts at most one interaction with the player per call. LogInteractionStatus keeps one
 * debug entry per initiator handle, which DrawDebugTexts draws and drops once it has gone 3000 ms
 * without a refresh. The methods share the cooldown dictionaries, pedDialogueKeys and
 * PedQuery.ActiveInteractions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Support;
using ActionDispatch;
using Localization;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Greedily pairs each fighting ped with at most one helper from the second list and
        /// returns the chosen helpers' handles. A helper is claimed at most once, so later threats
        /// can only pick from what is left.
        /// </summary>
        private HashSet<int> SelectPedsToHandOff(
            Ped initiator,
            Ped participant,
            Ped[] nearPeds)
        {
            var context = new HandOffFilterContext();
            context.Owner = this;
            context.Leader = participant;
            context.Ped = initiator;
            var freed = new HashSet<int>();
            // A null array yields an empty set, so callers can still read batch.Count and join its
            // contents.
            if (nearPeds == null) return freed;

            // Sorting by GetThreatScore, highest first, lets the highest-scoring threats claim the
            // best helpers before the others.
            var actorOneC = new List<Ped>(
                nearPeds
                    .Where(context.IsNearbyThreat)
                    .OrderByDescending(GetThreatScore));

            var actorTwoC = new List<Ped>(
                nearPeds.Where(context.IsNearbyThreatAlt));

            // For example, threat A might have helper L1 at 10 m aiming elsewhere and helper L2 at
            // 20 m whose combat target is A. L2 scores 1 and L1 scores 0, so L2 is picked even
            // though it is farther away.
            foreach (Ped actorOne in actorOneC)
            {
                Ped bestActorTwo = null;
                int bestScore = int.MinValue;
                float bestDist = float.MaxValue;

                foreach (Ped actorTwo in actorTwoC)
                {
                    // Skipping handles already in freed keeps the rule of one helper per threat.
                    if (freed.Contains(actorTwo.Handle)) continue;

                    float dist = actorTwo.Position.DistanceTo(actorOne.Position);
                    string ignore;
                    // Helpers 30 m or more away are never considered, so a threat with no helper
                    // in range gets no entry.
                    if (dist >= 30f) continue;
                    Ped currentTarget = FindCombatTarget(actorTwo, nearPeds, out ignore);
                    // The score is binary: 1 only when the helper's current combat target is this
                    // threat, otherwise 0. The out string from FindCombatTarget is discarded.
                    int score = currentTarget != null && currentTarget.Exists()
                        && currentTarget.Handle == actorOne.Handle ? 1 : 0;
                    // bestScore starts at int.MinValue, so the first helper in range always wins
                    // at first. After that, a higher score wins, and on equal scores the shorter
                    // distance wins.
                    if (score > bestScore || (score == bestScore && dist < bestDist))
                    {
                        bestActorTwo = actorTwo;
                        bestScore = score;
                        bestDist = dist;
                    }
                }

                if (bestActorTwo != null)
                    freed.Add(bestActorTwo.Handle);
            }

            return freed;
        }

        /// <summary>
        /// Returns 0 when the ped is missing or nearPeds is null. Otherwise it returns 1 plus the
        /// number of matching nearby peds, where the 1 counts the passed ped itself. For example,
        /// two qualifying neighbours give 3.
        /// </summary>
        private int CountAssistants(Ped initiator, Ped[] nearPeds)
        {
            var counter = new AssistantCounter();
            counter.Owner = this;
            counter.Ped = initiator;
            if (counter.Ped == null || !counter.Ped.Exists() || nearPeds == null) return 0;
            return 1 + nearPeds.Count(counter.IsNearbyThreatB);
        }

        /// <summary>
        /// Unlike CountAssistants, no extra 1 is added, so a ped with no qualifying neighbours
        /// gives 0.
        /// </summary>
        private int CountMatchingPeds(Ped initiator, Ped[] nearPeds)
        {
            var counter = new MatchingPedCounter();
            counter.Owner = this;
            counter.Ped = initiator;
            if (counter.Ped == null || !counter.Ped.Exists() || nearPeds == null) return 0;
            return nearPeds.Count(counter.IsNearbyFreePed);
        }

        /// <summary>
        /// Returns true only when every check passes and StartInteraction yields an interaction.
        /// Every refusal is reported through LogInteractionStatus with its own reason, except an
        /// EndActiveInteractions refusal, which that method logs itself.
        /// </summary>
        private bool TryStartInteraction(
            Ped initiator, Ped participant,
            InteractionDefinition def,
            string condition, Ped[] nearPeds,
            bool bypassGlobalCap = false)
        {
            // When either ped is already arresting, the initiator alone gets a cooldownTicks
            // deadline 10000 ms ahead of the current game time.
            if (IsAlreadyArresting(initiator) || IsAlreadyArresting(participant))
            {
                LogInteractionStatus(initiator, participant, condition,
                    StringTable.TextSlot1308(),
                    Color.LimeGreen);
                cooldownTicks[initiator.Handle]
                    = Game.GameTime + 10000;
                return false;
            }

            // The distance limit applies only while the player exists and is alive. With a dead or
            // missing player, this check is skipped.
            Ped player = Game.Player.Character;
            if (player != null && player.Exists() && !player.IsDead
                && player.Position.DistanceTo(participant.Position) > 70f)
            {
                LogInteractionStatus(initiator, participant, condition,
                    string.Format(StringTable.TextSlot1309(), 70f), Color.OrangeRed);
                return false;
            }

            if (def == null)
            {
                LogInteractionStatus(initiator, participant, condition,
                    StringTable.TextSlot1310(), Color.Red);
                return false;
            }

            // All of these values are read before EndActiveInteractions and the task changes below
            // alter ped state, so they describe the scene as it was before the start.
            var initGang = PedQuery.GetPedGang(config, initiator);
            var partGang = PedQuery.GetPedGang(config, participant);
            var initLoadout = PedQuery.GetGangLoadout(config, initiator);
            var partLoadout = PedQuery.GetGangLoadout(config, participant);

            // isLawB chooses the law path later on: StopNearbyAttackers, scene recruitment, and
            // the stricter dispatch rule. The returned string is used only in the debug log.
            string lawTeamA = GetWeaponStatus(participant, out var isLawB);
            int freeLaw = CountAssistants(participant, nearPeds);
            int crimsNearB = CountMatchingPeds(participant, nearPeds);
            var batch = SelectPedsToHandOff(initiator, participant, nearPeds);

            // The pairing must resolve on its own to the same definition name, compared
            // case-insensitively. If it resolves to something else or to nothing, the start is
            // refused.
            var resolved = FindInteraction(
                initLoadout, partLoadout,
                initiator, participant,
                true, null, null);

            // The resolution check is skipped only when bypassGlobalCap is set and the requested
            // definition is the one named by TextSlot1297. Every other definition always needs a
            // match.
            if (!(bypassGlobalCap && string.Equals(def.Name, StringTable.TextSlot1297(),
                StringComparison.OrdinalIgnoreCase)))
            {
                if (resolved == null || !string.Equals(resolved.Name, def.Name, StringComparison.OrdinalIgnoreCase))
                {
                    LogInteractionStatus(initiator, participant, condition,
                        GetBlockReason(), Color.Red);
                    return false;
                }
            }

            // When this returns false, nothing has been ended or changed, and the refusal is
            // already logged there.
            if (!EndActiveInteractions(initiator, participant))
                return false;

            // Both peds get their tasks cleared and their event blocking set, so they do not react
            // to surroundings before StartInteraction gives them new tasks. The participant's
            // combat ability is set to 0.
            initiator.Task.ClearAll();
            initiator.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, initiator.Handle, true);
            participant.Task.ClearAll();
            participant.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, participant.Handle, true);
            Function.Call(Hash.SET_PED_COMBAT_ABILITY, participant.Handle, 0);

            // Nearby attackers are stopped only for a law participant. The count is used only in
            // the debug log.
            int participantPerceptionFixed = isLawB
                ? StopNearbyAttackers(initiator, participant) : 0;

            var executedInteraction =
                StartInteraction(initiator, participant,
                    initGang, partGang, def);
            // When StartInteraction fails, the event blocking set above is turned off again for
            // both peds before the refusal is logged.
            if (executedInteraction == null)
            {
                initiator.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, initiator.Handle, false);
                participant.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, participant.Handle, false);
                LogInteractionStatus(initiator, participant, condition,
                    StringTable.TextSlot1311(), Color.Red);
                return false;
            }

            bool forcedExtraContact = false;
            int recruitedExtraLaw = 0;
            bool forcedImportantLawMinimum = false;
            // Recruitment and the forced step run only for a law participant whose interaction
            // runs an XML scene that is already running. The batch from SelectPedsToHandOff is
            // passed in, and both results are only logged.
            if (isLawB && executedInteraction.UseXmlScenario
                && executedInteraction.SceneExecutor != null
                && executedInteraction.SceneExecutor.IsRunning)
            {
                recruitedExtraLaw = executedInteraction.SceneExecutor
                    .RecruitImmediateLawTeamA(10, 50f, batch);
                forcedExtraContact = executedInteraction.SceneExecutor.TryForceStep(StringTable.TextSlot1312());
            }

            // Dispatch is tried only when free law matches or outnumbers the nearby criminals. Law
            // participants also need more than one free. For example, with freeLaw 1, crimsNearB 0
            // and a law participant, nothing is dispatched. With freeLaw 2 and crimsNearB 2,
            // dispatch is tried. A null gangRegistry counts as not forced.
            if (freeLaw > 0 && freeLaw >= crimsNearB)
            {
                if (freeLaw > 1 || !isLawB)
                    forcedImportantLawMinimum = gangRegistry?.TryDispatchInteraction(executedInteraction, freeLaw, crimsNearB) ?? false;
            }

            // Both peds are stamped with the current time. ProcessNearbyPeds compares the player's
            // stamp against definition.Cooldown, so a start involving the player delays its next
            // player interaction.
            beefCooldowns[initiator.Handle] = Game.GameTime;
            beefCooldowns[participant.Handle] = Game.GameTime;

            LogInteractionStatus(initiator, participant, condition,
                isLawB
                    ? string.Format(StringTable.TextSlot1314(), forcedExtraContact)
                    : StringTable.TextSlot1313(),
                Color.LimeGreen);

            // An empty batch prints the TextSlot104 placeholder instead of an empty join.
            DebugUtils.Log(config,
                string.Format(StringTable.TextSlot1315(), freeLaw)
                + string.Format(StringTable.TextSlot1316(), crimsNearB, initiator.Handle, participant.Handle)
                + StringTable.TextSlot1317()
                + (batch.Count > 0 ? string.Join(StringTable.TextSlot153(), batch) : StringTable.TextSlot104())
                + StringTable.TextSlot51()
                + string.Format(StringTable.TextSlot1318(), forcedImportantLawMinimum));
            DebugUtils.Log(config,
                string.Format(StringTable.TextSlot1319(), initiator.Handle)
                + string.Format(StringTable.TextSlot1320(), participant.Handle, condition)
                + string.Format(StringTable.TextSlot1321(), initiator.Position.DistanceTo(participant.Position))
                + StringTable.TextSlot1322() + lawTeamA
                + StringTable.TextSlot51()
                + string.Format(StringTable.TextSlot1323(), forcedExtraContact)
                + string.Format(StringTable.TextSlot1324(), recruitedExtraLaw)
                + string.Format(StringTable.TextSlot1325(), participantPerceptionFixed));

            return true;
        }

        /// <summary>
        /// Within 30 m of the participant, each ped passing CanBeArrested that is fighting the
        /// participant has its tasks cleared at once and is then told to aim at the participant for
        /// 3000 ms. The initiator is also cleared but gets no aim task. The returned count includes
        /// the initiator when it qualifies.
        /// </summary>
        private int StopNearbyAttackers(Ped initiator, Ped participant)
        {
            int count = 0;
            foreach (Ped ped in PedQuery.GetAllPedsInArea(participant.Position, 30f))
            {
                if (!CanBeArrested(ped))
                    continue;

                // Two tests are used. The first is the native in-combat check against the
                // participant. The second, used only if the first is false, resolves the ped's
                // combat target and compares handles.
                bool targeting = Function.Call<bool>(Hash.IS_PED_IN_COMBAT, ped.Handle, participant.Handle);
                if (!targeting)
                {
                    Ped target = CombatUtils.ResolveTarget(
                        Function.Call<Entity>(Hash.GET_PED_TARGET_FROM_COMBAT_PED, ped.Handle)) as Ped;
                    targeting = target != null && target.Exists() && target.Handle == participant.Handle;
                }

                if (targeting || ped.Handle == initiator.Handle)
                {
                    ped.Task.ClearAllImmediately();
                    if (ped.Handle != initiator.Handle)
                        Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, ped.Handle, participant.Handle, 3000, false);
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// This is all or nothing. The TextSlot1297 check runs over the whole list before anything
        /// is ended, so one such interaction refuses the start and leaves every interaction
        /// running. Returns true even when nothing overlapped.
        /// </summary>
        private bool EndActiveInteractions(Ped initiator, Ped participant)
        {
            var context = new ActorPairContext();
            context.Handles = new HashSet<int> { initiator.Handle, participant.Handle };
            // ToList copies the matches because the loop below removes them from
            // PedQuery.ActiveInteractions, which cannot be changed while it is being enumerated.
            // Distinct stops one interaction from being torn down twice.
            List<Interaction> overlapping = PedQuery.ActiveInteractions
                .Where(context.HasHandleInSet)
                .Distinct()
                .ToList();

            foreach (Interaction interaction in overlapping)
            {
                if (string.Equals(interaction.InteractionName, StringTable.TextSlot1297(), StringComparison.OrdinalIgnoreCase))
                {
                    LogInteractionStatus(initiator, participant, StringTable.TextSlot1326(),
                        StringTable.TextSlot1327(), Color.OrangeRed);
                    return false;
                }
            }

            // A null gangRegistry counts as zero missions released.
            int released = gangRegistry?.EndMissionsAroundPeds(initiator, participant) ?? 0;

            // Each interaction first records which of the two handles it held as handed off. It
            // then stops a running scene, ends, clears its cooldowns, is forgotten, and finally
            // leaves the active list.
            foreach (Interaction interaction in overlapping)
            {
                foreach (int handle in context.Handles)
                {
                    if (CanHandOffActor(interaction, handle))
                        interaction.HandedOffActors.Add(handle);
                }

                if (interaction.UseXmlScenario && interaction.SceneExecutor != null
                    && interaction.SceneExecutor.IsRunning)
                    interaction.SceneExecutor.End();

                DebugUtils.Log(config,
                    StringTable.TextSlot1328() + (interaction.InteractionName ?? StringTable.TextSlot959())
                    + StringTable.TextSlot51()
                    + string.Format(StringTable.TextSlot1329(), initiator.Handle, participant.Handle));
                EndInteraction(interaction, false, true);
                ClearInteractionCooldowns(interaction);
                ForgetInteraction(interaction);
                PedQuery.ActiveInteractions.Remove(interaction);
            }

            // Claims on both peds are cleared even when no interaction overlapped.
            PedQuery.ClearPedClaim(initiator.Handle);
            PedQuery.ClearPedClaim(participant.Handle);

            // A status line is written only when something was actually ended or released.
            if (overlapping.Count > 0 || released > 0)
            {
                LogInteractionStatus(initiator, participant, StringTable.TextSlot1326(),
                    string.Format(StringTable.TextSlot1330(), overlapping.Count, released), Color.Yellow);
            }
            return true;
        }

        private static bool CanHandOffActor(Interaction interaction, int handle)
        {
            return CombatantList.ContainsActor(interaction, handle);
        }

        /// <summary>
        /// Always inspects the TextSlot1297 definition, not the one a caller asked for. The checks
        /// run in a fixed order and the first that applies wins, so a disabled definition reports
        /// disabled even when the cap is also reached. TextSlot1336 is returned when none apply.
        /// </summary>
        private string GetBlockReason()
        {
            InteractionDefinition definition = FindInteractionDefinition(StringTable.TextSlot1297());
            if (definition == null)
                return StringTable.TextSlot1310();
            if (config.AllInteractionsDisabled || config.DisabledInteractionNames.Contains(definition.Name))
                return StringTable.TextSlot1331();
            // The cap is tested only for definitions with CountsTowardCap, against
            // CountActiveInteractions.
            if (definition.CountsTowardCap && CountActiveInteractions() >= config.MaxInteractions)
                return StringTable.TextSlot1332();
            if (!definition.IsActiveAtHour(Function.Call<int>(Hash.GET_CLOCK_HOURS)))
                return StringTable.TextSlot1333();
            if (PedQuery.CountInteractionsNamed(definition.Name) >= definition.Max)
                return StringTable.TextSlot1334();
            // For example, with lastRun 10000, GameTime 12000 and Cooldown 5000, the elapsed 2000
            // is below 5000, so the cooldown reason is returned.
            if (cooldowns.TryGetValue(definition.Name, out int lastRun) && Game.GameTime - lastRun < definition.Cooldown)
                return StringTable.TextSlot1335();
            return StringTable.TextSlot1336();
        }

        /// <summary>
        /// Does nothing for a missing initiator. Otherwise it updates or creates the debug entry
        /// for that handle, and writes a log line only when the subtitle differs from the stored
        /// one.
        /// </summary>
        private void LogInteractionStatus(Ped initiator, Ped participant, string condition, string reason, Color color)
        {
            if (initiator == null || !initiator.Exists())
                return;

            string targetInfo = participant != null && participant.Exists()
                ? string.Format(StringTable.TextSlot1337(), participant.Handle, initiator.Position.DistanceTo(participant.Position))
                : StringTable.TextSlot104();
            string combatInfo = string.Format(StringTable.TextSlot1338(),
                initiator.IsInCombat ? 1 : 0,
                initiator.IsInMeleeCombat ? 1 : 0,
                initiator.IsShooting ? 1 : 0);
            string weaponInfo = GetWeaponStatus(participant, out bool _);

            string title = string.Format(StringTable.TextSlot1339(), initiator.Handle) + combatInfo
                + StringTable.TextSlot1340() + targetInfo
                + StringTable.TextSlot6() + (condition ?? StringTable.TextSlot104())
                + StringTable.TextSlot1341() + weaponInfo
                + StringTable.TextSlot1342() + reason;
            // The subtitle is a compact string of participant handle, condition, weapon status and
            // reason. It serves as the change key for repeated reports, and a missing participant
            // shows as 0.
            string subtitle = string.Format(StringTable.TextSlot1343(),
                participant?.Handle ?? 0, condition, weaponInfo, reason);

            // Entries are keyed by handle, and the Ped reference is reassigned below, so a
            // recreated ped object with the same handle takes over the entry.
            if (!debugTexts.TryGetValue(initiator.Handle, out DebugTextEntry entry))
            {
                entry = new DebugTextEntry { Ped = initiator };
                debugTexts[initiator.Handle] = entry;
            }

            bool changed = !string.Equals(entry.Subtitle, subtitle, StringComparison.Ordinal);
            entry.Ped = initiator;
            entry.Title = title;
            entry.Subtitle = subtitle;
            entry.Tint = color;
            // Width holds the time of the last update. DrawDebugTexts uses it to expire entries.
            entry.Width = Game.GameTime;

            if (changed)
            {
                // A changed report whose reason is the cooldown text is not logged within 5000 ms
                // of the last logged cooldown report, whose time is kept in Height. For example,
                // if one is logged at 10000, a change at 13000 is skipped and one at 15500 is
                // logged.
                if (string.Equals(reason, StringTable.TextSlot1335(), StringComparison.OrdinalIgnoreCase)
                    && Game.GameTime - entry.Height < 5000)
                {
                    entry.Subtitle = subtitle;
                    entry.Width = Game.GameTime;
                    return;
                }

                DebugUtils.Log(config,
                    string.Format(StringTable.TextSlot1344(), initiator.Handle, combatInfo)
                    + StringTable.TextSlot1345() + targetInfo
                    + StringTable.TextSlot27() + (condition ?? StringTable.TextSlot104())
                    + StringTable.TextSlot1346() + weaponInfo
                    + StringTable.TextSlot1347() + reason);

                if (string.Equals(reason, StringTable.TextSlot1335(), StringComparison.OrdinalIgnoreCase))
                    entry.Height = Game.GameTime;
            }
        }

        /// <summary>
        /// Draws each live entry above its ped. Entries whose ped is gone, or that have not been
        /// refreshed for more than 3000 ms, are collected and removed after the loop, because a
        /// Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private void DrawDebugTexts()
        {
            if (!DebugUtils.IsActive || debugTexts.Count == 0)
                return;

            int now = Game.GameTime;
            var stale = new List<int>();
            foreach (KeyValuePair<int, DebugTextEntry> pair in debugTexts)
            {
                DebugTextEntry entry = pair.Value;
                // For example, an entry last updated at 40000 is still drawn at 43000 and removed
                // at 43001.
                if (entry == null || entry.Ped == null || !entry.Ped.Exists() || now - entry.Width > 3000)
                    stale.Add(pair.Key);
                else
                    DebugUtils.DrawDebugText(entry.Ped, entry.Title, entry.Tint, 0.75f);
            }

            foreach (int handle in stale)
                debugTexts.Remove(handle);
        }

        /// <summary>
        /// These two counters differ only in the flag passed to PedQuery.CountInteractions.
        /// GetBlockReason compares the false form against config.MaxInteractions.
        /// </summary>
        private int CountActiveInteractions()
        {
            return PedQuery.CountInteractions(false);
        }

        private int CountAllInteractions()
        {
            return PedQuery.CountInteractions(true);
        }

        /// <summary>
        /// Returns false unless the ped is sitting in an existing vehicle. Helicopters and planes
        /// qualify by class alone, and any other vehicle qualifies only when its model hash is in
        /// allowedVehicleHashes.
        /// </summary>
        private static bool IsInSuitableVehicle(Ped ped)
        {
            if (ped == null || !ped.Exists() || !ped.IsSittingInVehicle())
                return false;

            Vehicle vehicle = ped.CurrentVehicle;
            if (vehicle == null || !vehicle.Exists())
                return false;

            VehicleClass vehicleClass = vehicle.ClassType;
            if (vehicleClass == VehicleClass.Helicopters || vehicleClass == VehicleClass.Planes)
                return true;

            return allowedVehicleHashes.Contains(vehicle.Model.Hash);
        }

        /// <summary>
        /// A ped qualifies only while gangRegistry reports it in an encounter and not allied.
        /// </summary>
        private bool IsEligibleForInteraction(Ped ped)
        {
            return gangRegistry.IsPedInEncounter(ped) && !gangRegistry.IsPedAllied(ped);
        }

        /// <summary>
        /// Only writes a debug line. It runs for the TextSlot851 group type only, which uses an
        /// exact == comparison, when the two peds are at most 12 m apart and the participant
        /// belongs to a gang.
        /// </summary>
        private void ReportNearbyGangEvent(
            Ped initiator,
            string groupType,
            Ped participant,
            string interactionName)
        {
            if (groupType != StringTable.TextSlot851())
                return;
            if (initiator == null || !initiator.Exists()
                || participant == null || !participant.Exists())
                return;

            float d = initiator.Position.DistanceTo(participant.Position);
            if (d > 12f) return;
            if (PedQuery.GetPedGang(config, participant) == GangId.None)
                return;

            int now = Game.GameTime;
            // Rate limit per participant: once a line is logged, that participant is silent for
            // 5000 ms.
            if (cooldownUntil.TryGetValue(
                participant.Handle, out int until)
                && now < until) return;

            cooldownUntil[participant.Handle]
                = now + 5000;

            DebugUtils.Log(config,
                string.Format(StringTable.TextSlot1348(), initiator.Handle, participant.Handle)
                + string.Format(StringTable.TextSlot1349(), d, interactionName)
                + StringTable.TextSlot1350());
        }

        /// <summary>
        /// Returns false for no gang, a missing ped, no active territory engine, or a gang the
        /// engine says cannot own territory. It also returns false for a gang listed in the
        /// player's affiliations. Otherwise the result depends on the player's gang.
        /// </summary>
        private bool CanClaimTerritory(Ped ped, GangId gang)
        {
            if (gang == GangId.None || ped == null || !ped.Exists()) return false;
            var territoryEngine = TerritoryEngine.Active;
            if (territoryEngine == null || !territoryEngine.CanOwnTerritory(gang))
                return false;

            if (config?.PlayerGangAffiliations != null && config.PlayerGangAffiliations.Contains(gang))
                return false;

            // The first affiliation passing IsRealGang is taken as the player's gang. With none,
            // every remaining gang may claim. With one, only gangs not allied to it may claim.
            GangId playerGang = (config?.PlayerGangAffiliations ?? new List<GangId>()).FirstOrDefault(PredicateCache.Instance.IsRealGang);
            if (playerGang == GangId.None) return true;

            return !territoryEngine.AreAllied(playerGang, gang);
        }

        /// <summary>
        /// Requires a living ped with native config flag 183 set. ProcessNearbyPeds calls this
        /// after the chance roll and before the 3000 ms wait.
        /// </summary>
        private static bool CanBeApproached(Ped ped)
        {
            return ped != null && ped.Exists()
                && ped.IsAlive
                && Function.Call<bool>(Hash.GET_PED_CONFIG_FLAG, ped.Handle, 183, false);
        }

        /// <summary>
        /// Starts at most one interaction between a nearby ped and the player per call, returning
        /// right after it. Every ped that reaches the checks is recorded for the prune calls. The
        /// snapshots array must have at least nearPeds.Length entries, and the ped itself is read
        /// from the snapshot.
        /// </summary>
        private void ProcessNearbyPeds(
            Ped[] nearPeds, Ped player, bool lawOnly,
            PedSnapshot[] snapshots, bool flaggedOnly)
        {
            // When the player cannot take part, both per-ped dictionaries are cleared, so stored
            // dialogue keys and moods do not outlive the pause.
            if (!config.EffectivePlayerInvolvement || player == null || !player.Exists() || player.IsDead
                || PedQuery.IsPedInInteractions(player, PedQuery.ActiveInteractions) || PedQuery.IsPlayerBusy())
            {
                pedDialogueKeys.Clear();
                pedMoodStates.Clear();
                return;
            }

            var labelledHandles = new HashSet<int>();
            var trackedHandles = new HashSet<int>();

            for (int i = 0; i < nearPeds.Length; i++)
            {
                PedSnapshot snapshot = snapshots[i];
                Ped ped = snapshot.Ped;
                if (ped == null || !ped.Exists() || ped.IsPlayer || !ped.IsAlive
                    || !Function.Call<bool>(Hash.IS_PED_HUMAN, ped.Handle) || snapshot.IsTracked)
                    continue;

                GangId gang = PedQuery.GetPedGang(config, ped);
                // A ped passes when its gang is active, or when its gang may claim territory per
                // CanClaimTerritory.
                if (!PedQuery.IsGangActive(config, gang) && !CanClaimTerritory(ped, gang))
                    continue;

                float distance = ped.Position.DistanceTo(player.Position);
                bool isEligible = snapshot.IsEligible;

                // Pair tracking runs for every ped within PlayerInvolvementDist, before the
                // vehicle, eligibility and idle filters. Those filters only block starting an
                // interaction.
                if (distance <= config.PlayerInvolvementDist)
                {
                    trackedHandles.Add(ped.Handle);
                    UpdatePedPairInteraction(ped, player, gang, distance, isEligible);
                }

                if (snapshot.IsInSuitableVehicle || isEligible)
                    continue;

                // With flaggedOnly, the snapshot's IsCandidate flag replaces the CanPedInteract
                // test.
                if (flaggedOnly)
                {
                    if (!snapshot.IsCandidate)
                        continue;
                }
                else if (!PedQuery.CanPedInteract(ped, config, false, false))
                {
                    continue;
                }

                if (!PedQuery.IsPedFree(ped, PedQuery.ActiveInteractions) || !PedQuery.IsPedIdle(ped))
                    continue;

                // A ped too far away still feeds pair tracking above, but it only records a reason
                // here.
                if (distance > config.PlayerInvolvementDist)
                {
                    SetLastPedGroup(string.Format(StringTable.TextSlot1351(), config.PlayerInvolvementDist));
                    continue;
                }

                GangProfile profile = gang != GangId.None
                    ? (config.GangLoadouts.TryGetValue(gang, out GangProfile found) ? found : null) : null;
                // Without a gang profile, the group type falls back to TextSlot745, so lawOnly
                // then skips the ped.
                string groupType = profile?.GroupType ?? StringTable.TextSlot745();

                if (lawOnly && !string.Equals(groupType, StringTable.TextSlot851(), StringComparison.OrdinalIgnoreCase))
                {
                    SetLastPedGroup(StringTable.TextSlot1352());
                    continue;
                }

                InteractionDefinition definition = FindInteractionForPed(profile, ped, player, false, snapshot);
                if (definition == null)
                    continue;

                if (definition.RequireOnFoot && (ped.IsInVehicle() || player.IsInVehicle()))
                {
                    SetLastPedGroup(string.Format(StringTable.TextSlot1353(), definition.Name, ped.Handle));
                    continue;
                }

                if (Math.Abs(ped.Position.Z - player.Position.Z) > 3f)
                {
                    SetLastPedGroup(string.Format(StringTable.TextSlot1354(), definition.Name, ped.Handle));
                    continue;
                }

                // Uses the player's stamp set by TryStartInteraction. MarkPedChecked is called
                // only on some refusals: cooldown, nearby combat, nearby event and a failed chance
                // roll, plus after a start.
                if (beefCooldowns.ContainsKey(player.Handle)
                    && Game.GameTime - beefCooldowns[player.Handle] < definition.Cooldown)
                {
                    PedQuery.MarkPedChecked(ped.Handle);
                    SetLastPedGroup(StringTable.TextSlot748() + definition.Name + StringTable.TextSlot1355());
                    continue;
                }

                ConditionDef startCondition = definition.GetStartCondition(StringTable.TextSlot1356());
                // The start condition sets range, watch time, angle and facing, with defaults of
                // 30, 5000, 60 and true when the condition or a key is absent.
                float range = startCondition?.GetFloat(StringTable.TextSlot1357(), 30f) ?? 30f;
                if (distance > range)
                {
                    SetLastPedGroup(string.Format(StringTable.TextSlot1358(), definition.Name, range));
                    continue;
                }

                int watchMs = startCondition?.GetInt(StringTable.TextSlot1359(), 5000) ?? 5000;
                float angle = startCondition?.GetFloat(StringTable.TextSlot1360(), 60f) ?? 60f;
                bool requireFacing = startCondition?.GetBool(StringTable.TextSlot1361(), true) ?? true;
                // A watchMs of 0 or less skips the watching requirement entirely.
                if (watchMs > 0 && !PedQuery.HasWatchedLongEnough(ped, player, watchMs, range, angle, requireFacing))
                    continue;

                // Peds whose group type is not TextSlot851 are refused when any other ped within
                // 50 m, other than this ped and the player, is in combat or shooting.
                if (!string.Equals(groupType, StringTable.TextSlot851(), StringComparison.OrdinalIgnoreCase))
                {
                    bool combatNearby = false;
                    foreach (Ped other in PedQuery.GetAllPedsInArea(ped.Position, 50f))
                    {
                        if (other == null || !other.Exists() || other == ped || other == player)
                            continue;
                        if (other.IsInCombat || other.IsInMeleeCombat || other.IsShooting)
                        {
                            combatNearby = true;
                            break;
                        }
                    }

                    if (combatNearby)
                    {
                        PedQuery.MarkPedChecked(ped.Handle);
                        SetLastPedGroup(string.Format(StringTable.TextSlot1362(), definition.Name, ped.Handle));
                        continue;
                    }
                }

                // Line of sight must hold in both directions, and each native call is made with
                // flag 17.
                if (definition.RequireLos)
                {
                    bool pedSeesPlayer = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, ped.Handle, player.Handle, 17);
                    bool playerSeesPed = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, player.Handle, ped.Handle, 17);
                    if (!pedSeesPlayer || !playerSeesPed)
                    {
                        SetLastPedGroup(string.Format(StringTable.TextSlot1363(), definition.Name, ped.Handle, distance));
                        continue;
                    }
                }

                if (gangRegistry.TryFindNearbyEvent(ped.Position, out string eventName, out float _))
                {
                    PedQuery.MarkPedChecked(ped.Handle);
                    SetLastPedGroup(StringTable.TextSlot748() + definition.Name + StringTable.TextSlot1364()
                        + eventName + StringTable.TextSlot1365());
                    continue;
                }

                // A ped is added here even when the chance roll below fails, so it still counts as
                // labelled for PruneLabelledPeds.
                labelledHandles.Add(ped.Handle);
                // The roll happens once per definition name. A ped whose stored key matches the
                // name skips it, and a new name discards the old key and rolls again.
                if (!pedDialogueKeys.TryGetValue(ped.Handle, out string dialogueKey)
                    || !string.Equals(dialogueKey, definition.Name, StringComparison.OrdinalIgnoreCase))
                {
                    pedDialogueKeys.Remove(ped.Handle);
                    // random.Next(100) gives 0 to 99. With Chance 40, values 40 to 99 fail, which
                    // is 60 out of 100. A failed roll stores no key, so a later call on the same
                    // ped rolls again.
                    if (definition.Chance < 100 && random.Next(100) >= definition.Chance)
                    {
                        PedQuery.MarkPedChecked(ped.Handle);
                        SetLastPedGroup(string.Format(StringTable.TextSlot1366(), definition.Name, ped.Handle));
                        continue;
                    }
                    pedDialogueKeys[ped.Handle] = definition.Name;
                }

                if (!CanBeApproached(ped))
                    continue;

                // The first time a ped reaches this point, its time is stored. The entry is
                // removed only on a start, so for example a ped first seen at 20000 can start from
                // 23000 on.
                if (!combatStartTimes.TryGetValue(ped.Handle, out int since))
                {
                    since = Game.GameTime;
                    combatStartTimes[ped.Handle] = since;
                }

                int elapsed = Game.GameTime - since;
                if (elapsed < 3000)
                {
                    SetLastPedGroup(string.Format(StringTable.TextSlot1367(), definition.Name, elapsed, 3000, ped.Handle));
                    continue;
                }

                // StartInteraction is called directly, without TryStartInteraction's checks, and
                // its result is ignored.
                GangId playerGang = PedQuery.GetPlayerGang(config);
                StartInteraction(ped, player, gang, playerGang, definition);
                PedQuery.MarkPedChecked(ped.Handle);
                combatStartTimes.Remove(ped.Handle);
                pedDialogueKeys.Remove(ped.Handle);
                // On this early return, both sets hold only the peds visited before this one.
                PruneLabelledPeds(labelledHandles);
                PrunePedTrackers(trackedHandles);
                return;
            }

            PruneLabelledPeds(labelledHandles);
            PrunePedTrackers(trackedHandles);
        }

        /// <summary>
        /// The two sides SelectPedsToHandOff pairs up around an arrest: fighting suspects, and
        /// law peds free to keep them busy. Ped is the arresting officer, Leader the suspect.
        /// </summary>
        private sealed class HandOffFilterContext
        {
            public InteractVScript Owner;

            public Ped Leader;

            public Ped Ped;

            /// <summary>A fighting ped, other than the pair, that law may arrest.</summary>
            internal bool IsNearbyThreat(Ped ped)
            {
                return IsOther(ped) && IsInFight(ped) && Owner.CanArrestPed(ped) && !Owner.IsAlreadyArresting(ped);
            }

            /// <summary>A law ped, other than the pair, that is not arresting anyone yet.</summary>
            internal bool IsNearbyThreatAlt(Ped ped)
            {
                return IsOther(ped) && Owner.CanBeArrested(ped) && !Owner.IsAlreadyArresting(ped);
            }

            private bool IsOther(Ped ped)
            {
                // A null Ped or Leader excludes nobody on that side, but the candidate itself must
                // exist and be alive.
                return ped != null && ped.Exists() && !ped.IsDead
                    && (Ped == null || ped.Handle != Ped.Handle) && (Leader == null || ped.Handle != Leader.Handle);
            }
        }

        /// <summary>Counts the free law peds within 30 m of Ped.</summary>
        private sealed class AssistantCounter
        {
            public Ped Ped;

            public InteractVScript Owner;

            internal bool IsNearbyThreatB(Ped ped)
            {
                // Ped is never null here because CountAssistants returns before counting when it
                // is.
                return ped != null && ped.Exists() && ped.Handle != Ped.Handle && ped.Position.DistanceTo(Ped.Position) <= 30f
                    && Owner.CanBeArrested(ped) && !Owner.IsAlreadyArresting(ped);
            }
        }

        /// <summary>Counts the fighting suspects within 30 m of Ped that no arrest holds yet.</summary>
        private sealed class MatchingPedCounter
        {
            public Ped Ped;

            public InteractVScript Owner;

            internal bool IsNearbyFreePed(Ped ped)
            {
                return ped != null && ped.Exists() && !ped.IsDead && ped.Handle != Ped.Handle && ped.Position.DistanceTo(Ped.Position) <= 30f
                    && IsInFight(ped) && Owner.CanArrestPed(ped) && !Owner.IsAlreadyArresting(ped);
            }
        }

        /// <summary>Finds the interactions that hold either ped of a pair.</summary>
        private sealed class ActorPairContext
        {
            public HashSet<int> Handles;

            internal bool HasHandleInSet(Interaction interaction)
            {
                // A null interaction never matches. Otherwise a single handle of the set found in
                // its combatant list is enough.
                return interaction != null && Handles.Any(handle => CombatantList.Contains(interaction, handle));
            }
        }
    }
}
