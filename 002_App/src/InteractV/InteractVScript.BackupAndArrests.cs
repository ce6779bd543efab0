/*
 * Runs the police-side helpers for interactions: it moves a backup patrol vehicle toward the
 * interaction leaders and unloads it once it has stopped, recruits nearby ambient police as allies
 * during an arrest, and turns throttled scans of nearby peds into combat arrests. ScanNearbyPeds
 * feeds ProcessCombatArrests. That method counts fighters, stops or trims arrests when the crowd
 * is too large, respects MaxParallelCombatArrests, and then pairs arresting peds with targets in
 * two passes using FindCombatTarget and FindNearestFreePed. Shared state includes
 * PedQuery.Interactions, timers stored on each Interaction, and fields that throttle the debug
 * logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.LLM;
using InteractV.Models;
using InteractV.Configuration;
using Support;
using ActionDispatch;
using App.PhoneSettings;
using Localization;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Called per interaction. It returns early when there is no live backup vehicle, or when
        /// the backup vehicle is the same handle as the transport vehicle, so the transport's
        /// occupants are never unloaded here.
        /// </summary>
        private void UpdateBackupVehicle(Interaction interaction)
        {
            Vehicle backupVehicle = interaction.BackupPatrolVehicle;
            if (backupVehicle == null || !backupVehicle.Exists() || backupVehicle.IsDead) return;
            if (interaction.TransportVehicle != null && interaction.TransportVehicle.Exists() && backupVehicle.Handle == interaction.TransportVehicle.Handle) return;

            // The target is LeaderB, then LeaderA. If neither exists it is the vehicle's own
            // position, which makes distToTarget zero and treats the vehicle as already arrived.
            Vector3 target = (interaction.LeaderB != null && interaction.LeaderB.Exists()) ? interaction.LeaderB.Position :
                            ((interaction.LeaderA != null && interaction.LeaderA.Exists()) ? interaction.LeaderA.Position : backupVehicle.Position);
            float distToTarget = backupVehicle.Position.DistanceTo(target);

            // Any speed above 1.5 resets the timer to -1. That sentinel means "moving", and the
            // first still tick afterwards stamps the start of the stop.
            bool isBackupMoving = backupVehicle.Speed > 1.5f;
            if (isBackupMoving)
            {
                interaction.BackupVehicleStationaryTime = -1;
                return;
            }
            else
            {
                if (interaction.BackupVehicleStationaryTime < 0)
                    interaction.BackupVehicleStationaryTime = Game.GameTime;
            }
            // Example: stopped since game time 10000 and now 14500 gives a stationaryDuration of
            // 4500 ms.
            int stationaryDuration = Game.GameTime - interaction.BackupVehicleStationaryTime;

            // If the vehicle is more than 25 m from the target and has been still for 4 s, the
            // driver is re-tasked. Restamping the timer means a re-task happens at most once every
            // 4 s while the vehicle stays stuck. With no usable driver, control falls through to
            // unloading the vehicle even though it is far away.
            if (distToTarget > 25f)
            {
                if (stationaryDuration < 4000) return;

                Ped driver = backupVehicle.Driver;
                if (driver != null && driver.Exists() && driver.IsAlive && driver.IsInVehicle())
                {
                    Vector3 offsetPos = target;
                    OutputArgument outPos = new OutputArgument();
                    OutputArgument outHeading = new OutputArgument();
                    // Snaps the destination to the closest vehicle node. If the lookup fails,
                    // offsetPos stays at the raw target position.
                    bool success = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                        target.X, target.Y, target.Z, outPos, outHeading, 1, 3.0f, 0);
                    if (success)
                    {
                        offsetPos = outPos.GetResult<Vector3>();
                    }

                    Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, driver.Handle, backupVehicle.Handle,
                        offsetPos.X, offsetPos.Y, offsetPos.Z, 18.0f, 0, backupVehicle.Model.Hash, 786599, 6.0f, true);
                    interaction.BackupVehicleStationaryTime = Game.GameTime;
                    return;
                }
            }
            else if (stationaryDuration < 800)
            {
                return;
            }

            // Seat index -1 is the driver seat, so the loop covers the driver plus every passenger
            // seat below PassengerCapacity.
            for (int seatIndex = -1; seatIndex < backupVehicle.PassengerCapacity; seatIndex++)
            {
                Ped seatOccupant = backupVehicle.GetPedOnSeat((VehicleSeat)seatIndex);
                // Peds for whom GET_IS_TASK_ACTIVE reports task 2 are skipped, and so is the
                // player. Everyone else has their tasks cleared, so the leave-vehicle order
                // replaces what they were doing.
                if (seatOccupant != null && seatOccupant.Exists() && seatOccupant.IsAlive && !Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, seatOccupant.Handle, 2) && !seatOccupant.IsPlayer)
                {
                    Function.Call(Hash.CLEAR_PED_TASKS, seatOccupant.Handle);
                    PedUtils.TaskLeaveVehicle(config, seatOccupant, backupVehicle, 0, StringTable.TextSlot1277());
                }
            }
        }

        /// <summary>
        /// Runs only while an arrest is in progress and not departing. It tries at most once every
        /// 3 s and stops once AlliesA holds 4 peds.
        /// </summary>
        private void RecruitAmbientCops(Interaction interaction)
        {
            if (interaction.ArrestState == ArrestState.None) return;
            if (interaction.ArrestState == ArrestState.Departing) return;

            if (Game.GameTime < interaction.NextAmbientCopRecruitTime) return;
            if (interaction.AlliesA.Count >= 4) return;

            {
                // The next attempt time is set before the leader check, so a missing leader still
                // waits the full 3 s before the next try.
                interaction.NextAmbientCopRecruitTime = Game.GameTime + 3000;

                Ped leader = interaction.LeaderA;
                if (leader == null || !leader.Exists()) return;

                Vector3 leaderPos = leader.Position;
                Ped[] nearbyPeds = PedQuery.GetCachedPeds(leaderPos, 30f);

                foreach (var candidate in nearbyPeds)
                {
                    // The cap is checked again for each candidate. With 2 allies already present,
                    // at most 2 more are added in one pass.
                    if (interaction.AlliesA.Count >= 4) break;
                    if (!CanRecruitPed(candidate, interaction)) continue;

                    var newAlly = new Ally(candidate);
                    // A recruit in a vehicle keeps it as its Vehicle. The siren is switched on,
                    // the vehicle is marked as a mission entity, and the recruit drives to the
                    // leader's position as sampled now; the destination is not updated afterwards.
                    if (candidate.IsInVehicle())
                    {
                        var veh = candidate.CurrentVehicle;
                        newAlly.Vehicle = veh;
                        veh.IsEngineRunning = true;
                        veh.IsSirenActive = true;

                        Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, veh.Handle, true, true);
                        Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, candidate.Handle, veh.Handle,
                            leaderPos.X, leaderPos.Y, leaderPos.Z, 15.0f, 0, veh.Model.Hash, 786603, 3.0f, true);
                    }

                    PedQuery.SetRelationshipGroup(candidate, StringTable.TextSlot1278());
                    interaction.AlliesA.Add(newAlly);
                    GangBlips.UpdateAllyBlip(newAlly, true, config);
                    DebugUtils.Log(config, string.Format(StringTable.TextSlot1279(), candidate.Handle, candidate.IsInVehicle()));
                }
            }
        }

        /// <summary>
        /// Checks run in this order: the ped is alive, not the player and not fighting; it is
        /// neither leader; it is not already an ally on either side and not dismissed; and it is
        /// using one of AmbientCopScenarios. The ped then passes a vehicle test or an on-foot
        /// ped-type test.
        /// </summary>
        private bool CanRecruitPed(Ped ped, Interaction interaction)
        {
            if (ped == null || !ped.Exists() || !ped.IsAlive || ped.IsPlayer) return false;
            if (ped.IsInCombat || ped.IsShooting || ped.IsInMeleeCombat) return false;
            // When a leader is null, ?.Handle yields null, and comparing an int with a null int?
            // is false, so a missing leader excludes nobody.
            if (ped.Handle == interaction.LeaderA?.Handle || ped.Handle == interaction.LeaderB?.Handle) return false;

            if (interaction.AlliesA.Any(a => a?.Ped != null && a.Ped.Handle == ped.Handle)) return false;
            if (interaction.AlliesB.Any(a => a?.Ped != null && a.Ped.Handle == ped.Handle)) return false;
            if (interaction.DismissedPeds.Contains(ped.Handle)) return false;

            if (!PedQuery.IsUsingScenario(ped, PedQuery.AmbientCopScenarios)) return false;

            if (ped.IsInVehicle())
            {
                Vehicle veh = ped.CurrentVehicle;
                // A vehicle whose siren is already on is rejected. So are helicopters and any
                // model outside the IsEmergencyVehicle list.
                if (veh == null || !veh.Exists() || veh.IsSirenActive) return false;
                if (veh.ClassType == VehicleClass.Helicopters) return false;
                if (!IsEmergencyVehicle(veh)) return false;
            }
            else
            {
                // On foot, the ped is accepted only when GET_PED_TYPE returns 6.
                if (Function.Call<int>(Hash.GET_PED_TYPE, ped.Handle) != 6) return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only for a live, driveable vehicle whose model is one of the twelve listed
        /// hashes. The cast through uint reinterprets the signed Model.Hash as the enum value.
        /// </summary>
        private static bool IsEmergencyVehicle(Vehicle veh)
        {
            if (veh == null || !veh.Exists() || veh.IsDead || !veh.IsDriveable) return false;
            VehicleHash model = (VehicleHash)(uint)veh.Model.Hash;
            switch (model)
            {
                case VehicleHash.PoliceT:
                case VehicleHash.Pranger:
                case VehicleHash.FBI:
                case VehicleHash.Police3:
                case VehicleHash.Sheriff2:
                case VehicleHash.Police:
                case VehicleHash.Police4:
                case VehicleHash.PoliceOld2:
                case VehicleHash.Sheriff:
                case VehicleHash.FBI2:
                case VehicleHash.Police2:
                case VehicleHash.PoliceOld1:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Passes each leader and every ally's Ped (null for a null ally) to CountOccupant. The
        /// CountHolder goes by ref so each call's changes accumulate, and the total is logged once
        /// at the end.
        /// </summary>
        private void LogInteractionPeds(Interaction interaction)
        {
            if (interaction == null) return;
            CountHolder aliveCounter;
            aliveCounter.Count = 0;
            CountOccupant(interaction.LeaderA, ref aliveCounter);
            CountOccupant(interaction.LeaderB, ref aliveCounter);
            if (interaction.AlliesA != null)
            {
                foreach (var ally in interaction.AlliesA)
                    CountOccupant(ally?.Ped, ref aliveCounter);
            }
            if (interaction.AlliesB != null)
            {
                foreach (var ally in interaction.AlliesB)
                    CountOccupant(ally?.Ped, ref aliveCounter);
            }
            DebugUtils.Log(config, string.Format(StringTable.TextSlot1280(), aliveCounter.Count) + StringTable.TextSlot1281());
        }

        /// <summary>
        /// Polls the dialogue manager only while it is processing. Tick may hand back one action
        /// for the current game time, and that action is performed only when its Target equals the
        /// TextSlot709 string, with the player's character passed in.
        /// </summary>
        private void ProcessLlmActions()
        {
            var mgr = LlmDialogueManager.Instance;
            if (!mgr.IsProcessing) return;

            ActionSpec nextAction = mgr.Tick(Game.GameTime);
            if (nextAction == null) return;

            if (nextAction.Target == StringTable.TextSlot709())
            {
                Ped civ = Game.Player.Character;
                if (civ != null && civ.Exists())
                    PerformLlmAction(nextAction.Action, civ);
            }
        }

        private void PerformLlmAction(string actionStr, Ped playerPed)
        {
            if (string.IsNullOrEmpty(actionStr))
                return;
        }

        /// <summary>
        /// Throttled to one scan every 200 ms. The next scan time is advanced before the validity
        /// checks, so a dead or missing player also waits the interval.
        /// </summary>
        private void ScanNearbyPeds()
        {
            int currentTime = Game.GameTime;
            if (currentTime < nextPedScanTime) return;
            nextPedScanTime = currentTime + 200;

            Ped player = Game.Player.Character;
            if (config == null || player == null || !player.Exists() || player.IsDead) return;

            // The radius is never below 30 m. For example, a PedScanRadius of 20 scans 30 m, and
            // 50 scans 50 m.
            Ped[] nearbyPeds = PedQuery.GetCachedPeds(player.Position, Math.Max(config.PedScanRadius, 30f));
            ProcessCombatArrests(nearbyPeds);
        }

        private static bool IsHostileGang(GangProfile profile)
        {
            return WitnessDetector.HasPrimaryGroupType(profile);
        }

        private bool IsHostilePed(Ped ped)
        {
            return WitnessDetector.IsGangMember(ped, config);
        }

        private static bool IsInFight(Ped ped)
        {
            // True for an existing, non-dead ped that is in combat, in melee or shooting.
            return ped != null && ped.Exists() && !ped.IsDead && (ped.IsInCombat || ped.IsInMeleeCombat || ped.IsShooting);
        }

        /// <summary>
        /// Returns a display label and sets isUnarmed. isUnarmed is true only when the current
        /// weapon is Unarmed, IS_PED_ARMED is false and the ped is not shooting. Otherwise the
        /// label is picked in priority order: a named weapon, then shooting, then the generic
        /// label. For example, fists equipped with IS_PED_ARMED true gives TextSlot1285.
        /// </summary>
        private static string GetWeaponStatus(Ped targetPed, out bool isUnarmed)
        {
            isUnarmed = false;
            if (targetPed == null || !targetPed.Exists() || targetPed.IsDead) return StringTable.TextSlot1282();

            WeaponHash currentWeapon = WeaponHash.Unarmed;
            if (targetPed.Weapons != null && targetPed.Weapons.Current != null)
                currentWeapon = targetPed.Weapons.Current.Hash;

            bool isArmed = Function.Call<bool>(Hash.IS_PED_ARMED, targetPed.Handle, 7);
            bool isShooting = Function.Call<bool>(Hash.IS_PED_SHOOTING, targetPed.Handle);
            isUnarmed = currentWeapon == WeaponHash.Unarmed && !isArmed && !isShooting;

            if (isUnarmed) return StringTable.TextSlot1283();
            if (currentWeapon != WeaponHash.Unarmed) return string.Format(StringTable.TextSlot1284(), currentWeapon);
            if (isShooting) return StringTable.TextSlot1286();
            return StringTable.TextSlot1285();
        }

        private static bool IsFriendlyGang(GangProfile profile)
        {
            return WitnessDetector.MatchesGangGroup(profile);
        }

        /// <summary>
        /// Delegates to WitnessDetector.IsLawEnforcementPed. Callers combine it with IsFriendlyGang
        /// to widen who qualifies.
        /// </summary>
        private static bool IsGangPed(Ped candidate)
        {
            return WitnessDetector.IsLawEnforcementPed(candidate);
        }

        private static bool IsValidTarget(Ped aggressorPed, Ped candidateTarget)
        {
            return aggressorPed != null && aggressorPed.Exists() && candidateTarget != null && candidateTarget.Exists()
                && candidateTarget.Handle != aggressorPed.Handle && !candidateTarget.IsDead;
        }

        /// <summary>
        /// Picks a target in four stages: the gunner's own combat target from the native, if valid
        /// (this can be the player); the best-scoring non-player within 30 m;
        /// CombatUtils.GetCombatTarget, if that is the player or within 12 m; and the nearest
        /// fighting ped within 12 m. reasonReport records which stage won, and the result is null
        /// with TextSlot104 when none applies.
        /// </summary>
        private Ped FindCombatTarget(Ped gunnerPed, Ped[] candidatePeds, out string reasonReport)
        {
            reasonReport = StringTable.TextSlot104();
            if (gunnerPed == null || !gunnerPed.Exists()) return null;

            Ped taskTarget = CombatUtils.ResolveTarget(Function.Call<Entity>(Hash.GET_PED_TARGET_FROM_COMBAT_PED, gunnerPed.Handle)) as Ped;
            if (IsValidTarget(gunnerPed, taskTarget))
            {
                reasonReport = StringTable.TextSlot1287();
                return taskTarget;
            }

            Ped bestScoredTarget = null;
            string bestScoredReason = StringTable.TextSlot104();
            int bestScore = int.MinValue;
            float bestScoredDist = float.MaxValue;
            Ped fallbackNearbyTarget = null;
            float fallbackNearbyDist = float.MaxValue;

            // A null candidate array returns here, skipping the later fallbacks as well as the
            // scoring.
            if (candidatePeds == null) return null;

            foreach (var pedestrian in candidatePeds)
            {
                if (!IsValidTarget(gunnerPed, pedestrian) || pedestrian.IsPlayer) continue;

                float dist = gunnerPed.Position.DistanceTo(pedestrian.Position);
                if (dist < 30f)
                {
                    // The flags are as called: gunner in combat with the pedestrian, the
                    // pedestrian in combat with the gunner, the pedestrian's combat target being
                    // the gunner, and damage in either direction.
                    bool isAimingAtMe = Function.Call<bool>(Hash.IS_PED_IN_COMBAT, gunnerPed.Handle, pedestrian.Handle);
                    bool isAimingAtTarget = Function.Call<bool>(Hash.IS_PED_IN_COMBAT, pedestrian.Handle, gunnerPed.Handle);
                    Ped theirTaskTarget = CombatUtils.ResolveTarget(Function.Call<Entity>(Hash.GET_PED_TARGET_FROM_COMBAT_PED, pedestrian.Handle)) as Ped;
                    bool isTargetingMe = theirTaskTarget != null && theirTaskTarget.Exists() && theirTaskTarget.Handle == gunnerPed.Handle;
                    bool hasCombatRelationship = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, pedestrian.Handle, gunnerPed.Handle, true);
                    bool underAimingFocus = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, gunnerPed.Handle, pedestrian.Handle, true);

                    int score = 0;
                    if (isAimingAtMe) score += 1000;
                    if (isAimingAtTarget) score += 900;
                    if (isTargetingMe) score += 800;
                    if (hasCombatRelationship) score += 500;
                    if (underAimingFocus) score += 500;
                    if (IsInFight(pedestrian)) score += 50;

                    // The score threshold is 500, so fighting alone (50) never qualifies, while a
                    // single damage flag does. For example, 900 + 50 = 950 beats a ped that was
                    // only damaged by the gunner (500). Equal scores go to the closer ped.
                    if (score >= 500)
                    {
                        if (score > bestScore || (score == bestScore && dist < bestScoredDist))
                        {
                            bestScoredTarget = pedestrian;
                            bestScore = score;
                            bestScoredDist = dist;
                            bestScoredReason = isAimingAtMe ? StringTable.TextSlot1290() : (isTargetingMe || isAimingAtTarget ? StringTable.TextSlot1289() : StringTable.TextSlot1288());
                        }
                    }

                    // The near fallback is tracked separately from scoring, so a fighting ped
                    // within 12 m is remembered even when its score is below 500.
                    if (dist < 12f && IsInFight(pedestrian) && dist < fallbackNearbyDist)
                    {
                        fallbackNearbyTarget = pedestrian;
                        fallbackNearbyDist = dist;
                    }
                }
            }

            if (bestScoredTarget != null)
            {
                reasonReport = bestScoredReason;
                return bestScoredTarget;
            }

            Entity combatTarget = CombatUtils.GetCombatTarget(gunnerPed);
            Ped fallbackCombatTarget = combatTarget as Ped;
            if (IsValidTarget(gunnerPed, fallbackCombatTarget))
            {
                // The player is accepted at any distance here, although the scoring loop skipped
                // players.
                if (fallbackCombatTarget.IsPlayer || gunnerPed.Position.DistanceTo(fallbackCombatTarget.Position) < 12f)
                {
                    reasonReport = StringTable.TextSlot1291();
                    return fallbackCombatTarget;
                }
            }

            if (fallbackNearbyTarget != null)
            {
                reasonReport = StringTable.TextSlot1292();
                return fallbackNearbyTarget;
            }

            return null;
        }

        private void ProcessCombatArrests(Ped[] nearbyPeds)
        {
            if (nearbyPeds == null || nearbyPeds.Length == 0) return;

            List<Ped> qualifiedGunnerCandidates = null;
            int totalFightersCount = 0;
            for (int i = 0; i < nearbyPeds.Length; i++)
            {
                Ped ped = nearbyPeds[i];
                if (ped == null || !ped.Exists() || ped.IsDead) continue;
                bool inCombat = ped.IsInCombat;
                bool shooting = ped.IsShooting;
                // Melee is counted only when the ped is neither in combat nor shooting. Melee-only
                // peds become candidates but do not add to totalFightersCount.
                bool inMelee = !inCombat && !shooting && ped.IsInMeleeCombat;
                if (inCombat || shooting) totalFightersCount++;
                if (inCombat || shooting || inMelee)
                {
                    (qualifiedGunnerCandidates ?? (qualifiedGunnerCandidates = new List<Ped>())).Add(ped);
                }
            }
            RecordCombatStats(nearbyPeds.Length, qualifiedGunnerCandidates?.Count ?? 0);

            bool hasAlliedRunningArrest = IsCombatScenarioRunning(nearbyPeds);
            // With too many gunfighters and no allied combat scenario running, crowded arrests are
            // torn down and nothing new starts. If an allied scenario is running, the overload is
            // only logged and processing continues.
            if (totalFightersCount > config.CombatArrestMaxNearbyFighters && !hasAlliedRunningArrest)
            {
                RemoveOverloadedArrests(nearbyPeds);
                LogThrottledMessage(string.Format(StringTable.TextSlot1293(), totalFightersCount, config.CombatArrestMaxNearbyFighters));
                return;
            }
            if (hasAlliedRunningArrest && totalFightersCount > config.CombatArrestMaxNearbyFighters)
            {
                DebugUtils.Log(config, StringTable.TextSlot1294() + string.Format(StringTable.TextSlot1295(), totalFightersCount, config.CombatArrestMaxNearbyFighters));
            }

            if (qualifiedGunnerCandidates == null || qualifiedGunnerCandidates.Count == 0) return;

            // Running arrests are counted by interaction name, case-insensitively. The count is
            // compared with MaxParallelCombatArrests and then incremented locally as arrests start
            // during this call.
            int runningArrests = PedQuery.Interactions.Count(i => i != null && string.Equals(i.InteractionName, StringTable.TextSlot1297(), StringComparison.OrdinalIgnoreCase));
            if (runningArrests >= config.MaxParallelCombatArrests)
            {
                LogThrottledMessage(string.Format(StringTable.TextSlot1296(), runningArrests, config.MaxParallelCombatArrests));
                return;
            }

            InteractionDefinition gunInteractDef = FindInteractionDefinition(StringTable.TextSlot1297());
            HashSet<int> runningArrestGunners = new HashSet<int>();
            HashSet<int> runningArrestTargets = new HashSet<int>();

            // First pass: each candidate acts as the arresting side. It must pass CanBeArrested,
            // be fighting, not already be in an arrest and be a friendly gang member, and its
            // FindCombatTarget result must be arrestable and not already claimed this tick.
            foreach (var gunner in qualifiedGunnerCandidates)
            {
                if (!CanBeArrested(gunner)) continue;
                if (!IsInFight(gunner)) continue;
                if (IsAlreadyArresting(gunner)) continue;
                if (!IsFriendlyGang(PedQuery.ResolveGangProfile(config, gunner)))
                {
                    LogInteractionStatus(gunner, null, StringTable.TextSlot104(), StringTable.TextSlot1298(), Color.Red);
                    continue;
                }

                string reasonRep;
                Ped preferredTarget = FindCombatTarget(gunner, nearbyPeds, out reasonRep);

                if (CanArrestPed(preferredTarget) && !runningArrestTargets.Contains(preferredTarget.Handle))
                {
                    // The cap is checked before every start. Hitting it returns from the method,
                    // which also skips the second pass.
                    if (runningArrests >= config.MaxParallelCombatArrests) return;
                    if (TryStartInteraction(gunner, preferredTarget, gunInteractDef, reasonRep, nearbyPeds, hasAlliedRunningArrest))
                    {
                        runningArrestGunners.Add(gunner.Handle);
                        runningArrestTargets.Add(preferredTarget.Handle);
                        runningArrests++;
                    }
                }
            }

            // Second pass: the remaining candidates become targets, taken highest GetThreatScore
            // first. Each gets the nearest free arresting ped from FindNearestFreePed, and the
            // reason passed is the fixed TextSlot1299.
            foreach (var candidateTarget in qualifiedGunnerCandidates.OrderByDescending(p => GetThreatScore(p)))
            {
                if (!CanArrestPed(candidateTarget)) continue;
                if (!IsInFight(candidateTarget)) continue;
                if (runningArrestTargets.Contains(candidateTarget.Handle)) continue;
                if (IsAlreadyArresting(candidateTarget)) continue;

                Ped nearestGunner = FindNearestFreePed(candidateTarget, nearbyPeds, runningArrestGunners, runningArrestTargets);
                if (nearestGunner == null) continue;

                if (runningArrests >= config.MaxParallelCombatArrests) return;
                if (TryStartInteraction(nearestGunner, candidateTarget, gunInteractDef, StringTable.TextSlot1299(), nearbyPeds, hasAlliedRunningArrest))
                {
                    runningArrestGunners.Add(nearestGunner.Handle);
                    runningArrestTargets.Add(candidateTarget.Handle);
                    runningArrests++;
                }
            }
        }

        /// <summary>
        /// Only active while debug logging is on. Each call adds one sample, sums the nearby and
        /// fighter counts, and keeps their maximums. crowdWaveIndex holds the next report time,
        /// with 0 meaning unset.
        /// </summary>
        private void RecordCombatStats(int nearbyCount, int fightersCount)
        {
            if (!DebugUtils.IsActive) return;
            crowdSpawnedCount++;
            crowdKilledCount += nearbyCount;
            crowdFledCount += fightersCount;
            crowdRecruitedCount = Math.Max(crowdRecruitedCount, nearbyCount);
            crowdArrestedCount = Math.Max(crowdArrestedCount, fightersCount);
            int now = Game.GameTime;
            // The first call only schedules the report 10 s ahead; its sample stays in the totals.
            if (crowdWaveIndex == 0)
            {
                crowdWaveIndex = now + 10000;
                return;
            }
            if (now < crowdWaveIndex) return;
            // Averages use integer division. For example, 50 samples with 600 nearby peds in total
            // reports 12. count is at least 1 because crowdSpawnedCount was just incremented.
            int count = System.Math.Max(1, crowdSpawnedCount);
            DebugUtils.Log(config, string.Format(StringTable.TextSlot1300(), count)
                + string.Format(StringTable.TextSlot1301(), crowdKilledCount / count, crowdRecruitedCount)
                + string.Format(StringTable.TextSlot1302(), crowdFledCount / count, crowdArrestedCount));
            crowdSpawnedCount = 0;
            crowdKilledCount = 0;
            crowdFledCount = 0;
            crowdRecruitedCount = 0;
            crowdArrestedCount = 0;
            crowdWaveIndex = now + 10000;
        }

        /// <summary>
        /// Iterates over a ToList snapshot because matching interactions are removed inside the
        /// loop. The leader is LeaderB if it exists, otherwise LeaderA.
        /// </summary>
        private void RemoveOverloadedArrests(Ped[] nearbyPeds)
        {
            if (nearbyPeds == null || nearbyPeds.Length == 0) return;
            foreach (var running in PedQuery.Interactions.Where(i => i != null && string.Equals(i.InteractionName, StringTable.TextSlot1297(), StringComparison.OrdinalIgnoreCase)).ToList())
            {
                Ped leader = (running.LeaderB != null && running.LeaderB.Exists()) ? running.LeaderB : running.LeaderA;
                if (leader == null || !leader.Exists()) continue;
                // Counts every live ped other than the leader within 22 m, not only fighters. For
                // example, with a limit of 6, seven peds nearby ends the arrest.
                int nearLeader = System.Linq.Enumerable.Count(nearbyPeds, p => p != null && p.Exists() && !p.IsDead && p.Handle != leader.Handle && p.Position.DistanceTo(leader.Position) <= 22f);
                if (nearLeader > config.CombatArrestMaxNearbyFighters)
                {
                    // A handle of 0 stands for a missing leader and is used only in the log line.
                    int runningGunnerHandle = (running.LeaderA != null && running.LeaderA.Exists()) ? running.LeaderA.Handle : 0;
                    int runningTargetHandle = (running.LeaderB != null && running.LeaderB.Exists()) ? running.LeaderB.Handle : 0;
                    DebugUtils.Log(config, StringTable.TextSlot1303() + running.InteractionName + StringTable.TextSlot51()
                        + string.Format(StringTable.TextSlot1304(), runningGunnerHandle, runningTargetHandle, nearLeader)
                        + string.Format(StringTable.TextSlot1305(), config.CombatArrestMaxNearbyFighters));
                    // A running XML scene is ended first. The interaction is then ended, its
                    // cooldowns cleared, forgotten and removed from PedQuery.Interactions, in that
                    // order.
                    if (running.UseXmlScenario && running.SceneExecutor != null && running.SceneExecutor.IsRunning)
                        running.SceneExecutor.End();
                    EndInteraction(running, false, true);
                    ClearInteractionCooldowns(running);
                    ForgetInteraction(running);
                    PedQuery.Interactions.Remove(running);
                }
            }
        }

        /// <summary>
        /// Decides who may perform an arrest. The ped must be a non-player human, must not be in a
        /// vehicle that IsInSuitableVehicle accepts, and must be a friendly gang member or pass
        /// IsGangPed.
        /// </summary>
        private bool CanBeArrested(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer) return false;
            if (!Function.Call<bool>(Hash.IS_PED_HUMAN, ped.Handle)) return false;
            if (IsInSuitableVehicle(ped)) return false;

            return IsFriendlyGang(PedQuery.ResolveGangProfile(config, ped)) || IsGangPed(ped);
        }

        /// <summary>
        /// Nearby handles go into a set first, so duplicates are checked once. The method is true
        /// when any interaction whose scenario file name, ignoring folder and extension and
        /// compared case-insensitively, equals TextSlot1110 lists one of those handles in
        /// CombatantList.
        /// </summary>
        private bool IsCombatScenarioRunning(Ped[] nearbyPeds)
        {
            if (nearbyPeds == null || nearbyPeds.Length == 0) return false;

            HashSet<int> nearbyHandles = new HashSet<int>();
            foreach (var ped in nearbyPeds)
            {
                if (ped != null && ped.Exists())
                    nearbyHandles.Add(ped.Handle);
            }

            foreach (var interaction in PedQuery.Interactions)
            {
                if (interaction == null) continue;
                string scenarioFile = interaction.RuleDef?.ScenarioFile;
                if (string.IsNullOrWhiteSpace(scenarioFile)) continue;
                if (!string.Equals(Path.GetFileNameWithoutExtension(scenarioFile), StringTable.TextSlot1110(), StringComparison.OrdinalIgnoreCase)) continue;

                foreach (int handle in nearbyHandles)
                {
                    if (CombatantList.Contains(interaction, handle))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Delegates to HostilityChecker. Its final argument is true when the ped is a friendly
        /// gang member or passes IsGangPed.
        /// </summary>
        private bool CanArrestPed(Ped ped)
        {
            GangProfile gangProfile = PedQuery.ResolveGangProfile(config, ped);
            return HostilityChecker.IsHostileToPlayer(config, ped, gangProfile, IsFriendlyGang(gangProfile) || IsGangPed(ped));
        }

        /// <summary>
        /// The same message is suppressed for 10 s, while a different message logs at once and
        /// restarts the window. For example: A at 0 is logged, A at 4000 is suppressed, B at 5000
        /// is logged, and A at 6000 is logged because the last label is B.
        /// </summary>
        private void LogThrottledMessage(string message)
        {
            int now = Game.GameTime;
            if (string.Equals(message, lastCrowdLabel, StringComparison.Ordinal) && now < crowdPedLimit) return;
            lastCrowdLabel = message;
            crowdPedLimit = now + 10000;
            DebugUtils.Log(config, StringTable.TextSlot1306() + message + StringTable.TextSlot1307());
        }

        /// <summary>
        /// True only when the ped's current interaction is the combat arrest by name. A ped in any
        /// other interaction returns false.
        /// </summary>
        private bool IsAlreadyArresting(Ped ped)
        {
            Interaction interaction = PedQuery.FindInteraction(ped);
            return interaction != null && string.Equals(interaction.InteractionName, StringTable.TextSlot1297(), StringComparison.OrdinalIgnoreCase);
        }

        private Ped FindNearestFreePed(Ped target, Ped[] nearbyPeds, HashSet<int> busyGunners, HashSet<int> busyTargets)
        {
            Ped nearest = null;
            // The starting value of 30 m acts as the search range. The comparison is strict, so a
            // ped exactly 30 m away is never picked, and ties keep the first ped found.
            float nearestDist = 30f;
            foreach (var candidate in nearbyPeds)
            {
                if (!CanBeArrested(candidate)) continue;
                if (busyGunners.Contains(candidate.Handle)) continue;
                if (IsAlreadyArresting(candidate)) continue;

                if (!IsFriendlyGang(PedQuery.ResolveGangProfile(config, candidate)))
                {
                    // A rejected non-friendly ped is logged only when IsGangPed is true; others
                    // are skipped silently.
                    if (IsGangPed(candidate))
                        LogInteractionStatus(candidate, target, StringTable.TextSlot1299(), StringTable.TextSlot1298(), Color.Red);
                    continue;
                }

                // A fighting candidate that already has its own different target, one not claimed
                // this tick and not in an arrest, is left for that target rather than pulled away.
                if (IsInFight(candidate))
                {
                    string reason;
                    Ped currentTarget = FindCombatTarget(candidate, nearbyPeds, out reason);
                    if (currentTarget != null && currentTarget.Exists() && currentTarget.Handle != target.Handle
                        && !busyTargets.Contains(currentTarget.Handle) && !IsAlreadyArresting(currentTarget))
                        continue;
                }

                float dist = candidate.Position.DistanceTo(target.Position);
                if (dist < nearestDist)
                {
                    nearest = candidate;
                    nearestDist = dist;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Adds 100 for shooting, 50 for armed and 20 for combat or melee, for a maximum of 170.
        /// For example, a ped in melee with nothing else scores 20.
        /// </summary>
        private static int GetThreatScore(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead) return 0;

            int score = 0;
            if (Function.Call<bool>(Hash.IS_PED_SHOOTING, ped.Handle)) score += 100;
            if (Function.Call<bool>(Hash.IS_PED_ARMED, ped.Handle, 7)) score += 50;
            if (ped.IsInCombat || ped.IsInMeleeCombat) score += 20;
            return score;
        }
    }
}
