/*
 * Adds nearby peds to one side's ally list, up to a cap. The allowed gangs depend on who the
 * leader is: a police player may recruit any enabled non-civil gang, a police-faction leader may
 * recruit police-type gangs, and anyone else may recruit only the given gang. Each nearby ped goes
 * through a chain of filters that reject excluded, joined, non-candidate, vehicle-bound, locked,
 * wrong-gang, already-allied, dismissed, mission and unflagged peds. Survivors are sorted by
 * distance, so the closest are recruited first. Each recruit is marked as joined and appended. The
 * scene comes from an injected getter, which is re-read on each use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using InteractV;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Runtime;
using InteractV.Models;
using Support;
using PedUtils = InteractV.Helpers.PedUtils;

namespace ActionDispatch
{
    internal sealed class SquadRecruiter
    {
        private readonly Config config;
        private readonly Func<SceneContext> getSceneContext;
        private readonly Action<Ally, bool> attachAlly;
        private readonly Action<Interaction> notifyAlliesChanged;
        private readonly Func<bool> canRecruitSquadOrigin;
        /// <summary>
        /// Shared across all instances because it is static.
        /// </summary>
        private static readonly Random recruitRandom = new Random();
        private const int recruitLogThrottleMs = 5000;
        /// <summary>
        /// Game time of the last rejected-candidate log, used with the 5000 ms throttle.
        /// </summary>
        private int lastRecruitLogTime;

        public SquadRecruiter(
            Config config,
            Func<SceneContext> getSceneContext,
            Action<Ally, bool> attachAlly,
            Action<Interaction> notifyAlliesChanged,
            Func<bool> canRecruitSquadOrigin)
        {
            // config, notifyAlliesChanged and canRecruitSquadOrigin are not null-checked. The
            // first two are guarded where they are used, and a missing canRecruitSquadOrigin
            // counts as "no".
            this.config = config;
            this.getSceneContext = getSceneContext ?? throw new ArgumentNullException(nameof(getSceneContext));
            this.attachAlly = attachAlly ?? throw new ArgumentNullException(nameof(attachAlly));
            this.notifyAlliesChanged = notifyAlliesChanged;
            this.canRecruitSquadOrigin = canRecruitSquadOrigin;
        }

        private SceneContext Scene => getSceneContext();
        private void AttachAlly(Ally ally, bool isGroupSharedTarget) => attachAlly(ally, isGroupSharedTarget);

        /// <summary>
        /// Stores the range and notifies listeners before any recruiting. The exclude set holds ped
        /// handles to skip.
        /// </summary>
        public void RecruitNearbyPeds(Ped leader, List<Ally> allyList, GangId gang, int maxCount, float range, ISet<int> exclude = null)
        {
            if (leader == null || !leader.Exists() || allyList == null) return;
            if (Scene == null || Scene.Interaction == null)
            {
                DebugUtils.Log(config, "[AllyRecruitment] RecruitFromNearby: Scene/Interaction is NULL. Cannot store RecruitRange.");
                return;
            }
            // The list is matched to side A or B by reference. A list that belongs to neither side
            // stores no range.
            if (allyList == Scene.Interaction.AlliesA)
                Scene.Interaction.RecruitRangeA = range;
            else if (allyList == Scene.Interaction.AlliesB)
                Scene.Interaction.RecruitRangeB = range;
            // Listeners are notified even when the list is already full and nothing is recruited.
            notifyAlliesChanged?.Invoke(Scene.Interaction);
            // Example: with a maxCount of 4 and 1 existing ally, at most 3 peds can be added
            // below.
            if (allyList.Count >= maxCount) return;

            bool leaderIsPlayer = leader.IsPlayer;
            GangProfile leaderProfile = PedQuery.GetGangProfile(config, leader);
            bool isPolice = leaderProfile != null && string.Equals(leaderProfile.GroupType, PedQuery.FACTION_TYPE_POLICE, StringComparison.OrdinalIgnoreCase);
            bool playerPolice = leaderIsPlayer && config != null && string.Equals(PedQuery.GetPlayerGroupState(config), PedQuery.FACTION_TYPE_POLICE, StringComparison.OrdinalIgnoreCase);

            HashSet<GangId> allowedGangs = new HashSet<GangId>();
            if (playerPolice)
            {
                var enabled = PedQuery.GetEnabledGangs(config);
                if (enabled != null)
                {
                    foreach (var g in enabled)
                        if (g != GangId.None && g != GangId.Civil)
                            allowedGangs.Add(g);
                }
                // If no gang is enabled, Family is used as the default.
                if (allowedGangs.Count == 0)
                    allowedGangs.Add(GangId.Family);
            }
            else if (isPolice && config?.GangLoadouts != null)
            {
                foreach (var kvp in config.GangLoadouts)
                {
                    GangProfile profile = kvp.Value;
                    if (profile != null && string.Equals(profile.GroupType, PedQuery.FACTION_TYPE_POLICE, StringComparison.OrdinalIgnoreCase))
                        allowedGangs.Add(kvp.Key);
                }
                // If no loadout is police-type, the leader's own gang is used, unless it is None
                // or Civil.
                if (allowedGangs.Count == 0 && gang != GangId.None && gang != GangId.Civil)
                    allowedGangs.Add(gang);
            }
            else
            {
                // A non-police leader from None or Civil recruits nobody.
                if (gang == GangId.None || gang == GangId.Civil)
                    return;
                allowedGangs.Add(gang);
            }

            Ped[] nearby = PedQuery.GetNearbyPeds(leader.Position, range);
            if (nearby == null || nearby.Length == 0)
            {
                DebugUtils.Log(config, string.Format("[AllyRecruitment] No peds found near leader for gang {0}, range {1}", gang, range));
                return;
            }

            // The opposing side's list and leader are used below so that peds belonging to the
            // other side are skipped.
            List<Ally> otherList = (allyList == Scene.Interaction.AlliesA) ? Scene.Interaction.AlliesB : Scene.Interaction.AlliesA;
            Ped otherLeader = (allyList == Scene.Interaction.AlliesA) ? Scene.Interaction.LeaderB : Scene.Interaction.LeaderA;
            var candidates = new List<Tuple<Ped, float>>();
            int totalNearby = nearby.Length;
            int skippedNotEnemy = 0;
            int skippedWrongGang = 0;
            int enemyCandidateHandleCount = 0;
            int skippedAlreadyAllied = 0;
            List<string> sampleEnemyCandidateHandles = null;

            // Each rejected ped adds to one of the skip counters, which feed the diagnostic log
            // when no candidate remains. Rejections for leaders and players are not counted.
            foreach (Ped ped in nearby)
            {
                if (exclude != null && exclude.Contains(ped.Handle))
                { skippedAlreadyAllied++; continue; }
                string autoRole;
                // Peds already registered with the joined role are treated as allied.
                if (PedStateRegistry.TryGetStateName(ped, out autoRole, null) && autoRole == PedStateMachine.AUTO_ROLE_JOINED)
                { skippedAlreadyAllied++; continue; }
                // A non-candidate that still carries a target mark is counted, and up to 6 of them
                // are sampled as "handle:tag" strings for the log.
                if (!PedQuery.IsEnemyCandidate(ped, config, false, true))
                { if (PedQuery.IsPedMarkedAsTarget(ped.Handle)) { enemyCandidateHandleCount++; if (sampleEnemyCandidateHandles == null) sampleEnemyCandidateHandles = new List<string>(); if (sampleEnemyCandidateHandles.Count < 6) sampleEnemyCandidateHandles.Add(string.Format("{0}:{1}", ped.Handle, PedQuery.GetPedTag(ped.Handle))); } skippedNotEnemy++; continue; }
                // Peds in vehicles are skipped, unless the leader's profile is police and the
                // vehicle is an emergency vehicle.
                if (ped.IsInVehicle())
                {
                    Vehicle pedVeh = ped.CurrentVehicle;
                    bool emergencyVeh = isPolice && pedVeh != null && pedVeh.Exists() && VehicleClassifier.IsEmergencyVehicle(pedVeh);
                    if (!emergencyVeh)
                    { skippedAlreadyAllied++; continue; }
                }
                if (ped == leader || ped == otherLeader || ped.IsPlayer)
                    continue;
                // Squad-origin-locked peds can be recruited only when the injected check returns
                // true.
                if (PedQuery.IsSquadOriginLocked(ped))
                {
                    if (!(canRecruitSquadOrigin?.Invoke() ?? false))
                    { skippedAlreadyAllied++; continue; }
                }
                GangId pedGang2 = PedQuery.GetPedGang(config, ped);
                if (!allowedGangs.Contains(pedGang2))
                {
                    skippedWrongGang++; continue;
                }
                bool already = allyList.Any((Ally x) => x.Ped != null && x.Ped.Handle == ped.Handle)
                            || otherList.Any((Ally x) => x.Ped != null && x.Ped.Handle == ped.Handle);
                bool dismissed = Scene.Interaction.DismissedPeds.Contains(ped.Handle);
                bool mission = PedQuery.IsScriptMissionEntity(ped.Handle);
                // Peds that lack the external gang reset flags are skipped.
                bool hostileMark = !PedQuery.PedHasGangHostileFlags(ped, PedQuery.ExternalGangResetFlags);
                if (already || dismissed || hostileMark || mission)
                { skippedAlreadyAllied++; continue; }
                float dist = leader.Position.DistanceTo(ped.Position);
                candidates.Add(new Tuple<Ped, float>(ped, dist));
            }

            if (candidates.Count == 0)
            {
                string gangStr = string.Join(", ", allowedGangs.Select((GangId g) => g.ToString()));
                // Logged through LogState with a per-gang-set key. The method then continues, and
                // the loops below find nothing to add.
                DebugUtils.LogState(config, "recruit:" + gangStr, string.Format("Recruit (Gang {0}): No valid candidates near leader — total {1}", gangStr, totalNearby) + string.Format(", notEnemy {0}, wrongGang {1}, alreadyAllied {2}, enemyCandidateMark {3}", skippedNotEnemy, skippedWrongGang, skippedAlreadyAllied, enemyCandidateHandleCount));

                if (enemyCandidateHandleCount > 0)
                {
                    int now = Game.GameTime;
                    // Example: if the last log was at 10000 and now is 14000, the difference of
                    // 4000 is not above 5000, so nothing is logged. At 15001, the log is written.
                    if (now - lastRecruitLogTime > recruitLogThrottleMs)
                    {
                        lastRecruitLogTime = now;
                        string handleText = (sampleEnemyCandidateHandles != null && sampleEnemyCandidateHandles.Count > 0)
                            ? "[" + string.Join(", ", sampleEnemyCandidateHandles) + "]"
                            : "[]";
                        DebugUtils.Log(config, string.Format("Recruit: {0} enemy-candidate peds found but rejected (notTarget={1})", gangStr, enemyCandidateHandleCount) + ". Handles: " + handleText);
                    }
                }
            }

            // Sorting by ascending distance makes the closest peds fill the remaining slots first.
            candidates.Sort((Tuple<Ped, float> a, Tuple<Ped, float> b) => a.Item2.CompareTo(b.Item2));
            int added = 0;
            foreach (Tuple<Ped, float> tuple in candidates)
            {
                // The cap is checked against the list's current size, so existing allies use up
                // slots.
                if (allyList.Count >= maxCount) break;
                if (added >= maxCount) break;
                Ped ped = tuple.Item1;
                float _ = tuple.Item2;
                Ally ally = new Ally(ped);
                GangProfile ap = PedQuery.GetGangProfile(config, ped);
                if (ap != null) PedUtils.ApplyGangRelationship(ped, ap);
                // Marking the ped as joined makes later calls skip it at the registry check above.
                PedQuery.MarkPedAsTarget(ped, PedStateMachine.AUTO_ROLE_JOINED);
                // The squad-origin status moves onto the Ally, and the ped's lock is cleared once
                // it is recruited.
                if (PedQuery.IsSquadOriginLocked(ped))
                {
                    ally.IsSquadOrigin = true;
                    PedQuery.ClearSquadOriginLockAfterRecruit(ped);
                }
                allyList.Add(ally);
                added++;
            }
            if (added > 0)
            {
                string gangStr = string.Join(", ", allowedGangs.Select((GangId g) => g.ToString()));
                DebugUtils.Log(config, string.Format("[AllyRecruitment] {0} recruited {1}/{2} from {3} candidates", gangStr, added, maxCount, candidates.Count));
            }
        }
    }
}
