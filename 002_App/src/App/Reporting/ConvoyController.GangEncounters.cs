/*
 * Handles gang and witness encounters around the convoy. A robbery check finds a shop and a
 * witness in the player's aim cone and starts an encounter if crew or gang members are near. The
 * main encounter moves through a state field: drive to the pickup, leave the vehicle and walk to
 * the drop point, then spawn gang members. Those members come from a pickup roll or from
 * per-checkpoint rolls, and are tracked in Entries. Aim-cone targeting, blips for nearby crew, and
 * helpers that lay out spawn formations support these flows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Hostage;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using Interactions2;
using InteractV;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class ConvoyController
    {
        /// <summary>
        /// Searches within a radius of max(3, min(tuning value, FollowDistance)) around the ped, or
        /// around RecruitCenter if the ped is missing. With preferVeryClose, returns only
        /// unattached props, nearest first. Otherwise drops every prop within the spacing distance
        /// of any attached prop. An attached prop is at distance 0 from itself, and spacing is at
        /// least 1, so attached props are dropped too.
        /// </summary>
        private List<Prop> FindNearbyProps(Ped ped, bool preferVeryClose)
        {
            Vector3 center = ped != null && ped.Exists() ? ped.Position : RecruitCenter;
            float searchRadius = Math.Max(3f, Math.Min(StateTuning.Get(StringTable.avD()), FollowDistance));
            var props = World.GetNearbyProps(center, searchRadius)
                .Where(prop => prop != null && prop.Exists())
                .ToList();
            if (preferVeryClose)
            {
                return props
                    .Where(prop => !prop.IsAttached())
                    .OrderBy(prop => prop.Position.DistanceTo(center))
                    .ToList();
            }

            var blockedProps = props.Where(prop => prop.IsAttached()).ToList();
            float spacing = Math.Max(1f, StateTuning.Get(StringTable.avd()));
            return props
                .Where(prop => !blockedProps.Any(blocked => blocked.Position.DistanceTo(prop.Position) < spacing))
                .OrderBy(prop => prop.Position.DistanceTo(center))
                .ToList();
        }

        /// <summary>
        /// Runs only for a living robber on foot who is inside some shop's SearchRadius; the first
        /// matching shop in store order wins.
        /// </summary>
        private void CheckRobberyWitness(Ped robber)
        {
            if (robber == null || !robber.Exists() || robber.IsDead || robber.IsInVehicle())
            {
                return;
            }

            RobberyShop shop = RobberyShopStore.All.FirstOrDefault(candidate => candidate.Position.DistanceTo(robber.Position) <= candidate.SearchRadius);
            if (shop == null)
            {
                return;
            }

            // The aim cone is tried first at 45 m. The 8 m closest-ped fallback is used only when
            // the vendor option is on.
            Ped witness = FindPedInAimCone(robber, 45f);
            if (witness == null && IsVendorEnabled())
            {
                witness = FindClosestPedTo(robber, 8f);
                if (witness != null)
                {
                    DebugUtils.Log(config, string.Format(StringTable.BfN(), witness.Handle) + string.Format(StringTable.Bfn(), 8f, shop.Name));
                }
            }

            // With no witness, nothing starts; ReportGangPresence only writes a log.
            if (witness == null)
            {
                ReportGangPresence(robber, shop);
                return;
            }

            GangId playerGang = PedQuery.GetPlayerGangId(config);
            // Crew counts within 45 m of the robber. Gang presence is looked up around the
            // witness, using the 18 m radius of FindNearestGangPed.
            bool crewNearby = nearbyPeds.Any(member => member != null && member.Exists() && !member.IsDead && member.Position.DistanceTo(robber.Position) <= 45f);
            bool gangNearby = FindNearestGangPed(witness, playerGang) != null;
            if (!crewNearby && !gangNearby)
            {
                DebugUtils.LogState(config, StringTable.BfO(), string.Format(StringTable.Bfo(), witness.Handle, shop.Name) + StringTable.BfP());
                return;
            }

            Vector3 shopPosition = shop.Position;
            float searchRadius = shop.SearchRadius;
            float entryRadius = shop.EntryRadius;
            int defenseChance = shop.ShopkeeperDefenseChance;
            // The encounter starts only when a witness exists and crew or gang is nearby. The
            // shop's radii and defense chance are passed through unchanged.
            Start(shopPosition, searchRadius, entryRadius, defenseChance);
            DebugUtils.Log(config, string.Format(StringTable.Bfp(), shop.Name, witness.Handle, crewNearby, gangNearby));
        }

        /// <summary>
        /// Diagnostic only: while the player is free-aiming, counts living non-player peds within
        /// 45 m of the robber and how many of them resolve to GangId.Commercial, then logs both
        /// counts.
        /// </summary>
        private void ReportGangPresence(Ped robber, RobberyShop shop)
        {
            if (shop == null)
            {
                return;
            }

            if (!Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player.Handle))
            {
                return;
            }

            int pedCount = 0;
            int commercialCount = 0;
            foreach (Ped ped in PedQuery.GetNearbyPeds(robber.Position, 45f))
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                {
                    continue;
                }

                pedCount++;
                if (PedQuery.GetGangId(config, ped) == GangId.Commercial)
                {
                    commercialCount++;
                }
            }

            DebugUtils.LogState(config, StringTable.BfQ() + commercialCount.ToString(), string.Format(StringTable.Bfq(), shop.Name, pedCount) + string.Format(StringTable.BfR(), commercialCount) + (commercialCount == 0 ? StringTable.BfS() : StringTable.Bfr()));
        }

        /// <summary>
        /// The pending flag is set before the chance roll, so a failed roll also blocks later calls
        /// while the flag stays set. The roll proceeds only when random.Next(100) is below
        /// FollowerCountLimit, which acts as a percentage: a limit of 30 passes on rolls 0 to 29.
        /// </summary>
        private void TriggerPedReaction(Ped leader, Ped target)
        {
            if (IsCommandPending)
            {
                return;
            }

            IsCommandPending = true;
            if (random.Next(100) >= FollowerCountLimit)
            {
                DebugUtils.Log(config, string.Format(StringTable.Bfs(), target.Handle));
                return;
            }

            // The attacker is whichever living, on-foot ped from the leader plus nearbyPeds stands
            // closest to the target; the leader is only a candidate, not a forced choice.
            Ped attacker = new[] { leader }.Concat(nearbyPeds)
                .Where(ped => ped != null && ped.Exists() && !ped.IsDead && !ped.IsInVehicle())
                .OrderBy(ped => ped.Position.DistanceTo(target.Position))
                .FirstOrDefault();
            if (attacker == null)
            {
                return;
            }

            var action = new ActorAction { Type = StringTable.kh() };
            action.Parameters[StringTable.wt()] = StringTable.BfT();
            action.Parameters[StringTable.Bft()] = StringTable.BfU();
            action.Parameters[StringTable.Bfu()] = StringTable.BfV();
            var stateMachine = new PedStateMachine(target, this, StringTable.Bfv());
            stateMachine.SetState(new ArmedCombatState(target, 0, attacker, action, config, null));
            PedStateRegistry.UnregisterState(target, stateMachine);
            DebugUtils.Log(config, string.Format(StringTable.BfW(), target.Handle, attacker.Handle));
        }

        private Ped FindGangPedNearby(Ped ped)
        {
            return FindNearestGangPed(ped, PedQuery.GetPlayerGangId(config));
        }

        /// <summary>
        /// Returns the closest living non-player ped within 18 m whose gang matches, excluding the
        /// anchor by handle. GangId.None never matches anything and returns null straight away.
        /// </summary>
        private Ped FindNearestGangPed(Ped anchor, GangId gangId)
        {
            if (anchor == null || !anchor.Exists() || gangId == GangId.None)
            {
                return null;
            }

            return PedQuery.GetNearbyPeds(anchor.Position, 18f)
                .Where(otherPed => otherPed != null && otherPed.Exists() && !otherPed.IsDead && !otherPed.IsPlayer
                    && otherPed.Handle != anchor.Handle
                    && PedQuery.GetGangId(config, otherPed) == gangId)
                .OrderBy(otherPed => otherPed.Position.DistanceTo(anchor.Position))
                .FirstOrDefault();
        }

        /// <summary>
        /// Searches LastDistance + 20 m around a point and keeps only Commercial-gang peds.
        /// LastDistance 10 gives a 30 m search.
        /// </summary>
        private Ped FindNearestPedAt(Vector3 position)
        {
            return PedQuery.GetNearbyPeds(position, LastDistance + 20f)
                .Where(ped => ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer
                    && PedQuery.GetGangId(config, ped) == GangId.Commercial)
                .OrderBy(ped => ped.Position.DistanceTo(position))
                .FirstOrDefault();
        }

        private Ped FindPedInRange(Ped ped)
        {
            float searchRadius = LastDistance + 20f;
            return FindPedInAimCone(ped, searchRadius);
        }

        /// <summary>
        /// Works only while the player is free-aiming. A candidate must be a living, on-foot,
        /// non-player Commercial ped with line of sight from the given ped. A candidate the player
        /// aims at directly is returned at once. Otherwise the candidate with the lowest penalty at
        /// or below 1 wins, so ties keep the first one found.
        /// </summary>
        private Ped FindPedInAimCone(Ped ped, float searchRadius)
        {
            if (ped == null || !ped.Exists() || !Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player.Handle))
            {
                return null;
            }

            Vector3 aimDirection = GameplayCamera.Direction;
            // A near-zero camera direction cannot be normalized meaningfully, so the search gives
            // up.
            if (aimDirection.Length() < 0.01f)
            {
                return null;
            }

            aimDirection.Normalize();
            Vector3 cameraPosition = GameplayCamera.Position;
            // While any peds are already alerted, the cone is widened by half, making follow-up
            // targets easier to pick.
            float tolerance = alertedPedHandles.Count > 0 ? 1.5f : 1f;
            Ped bestPed = null;
            float bestPenalty = float.MaxValue;
            foreach (Ped candidate in PedQuery.GetNearbyPeds(ped.Position, searchRadius))
            {
                if (candidate == null || !candidate.Exists() || candidate.IsDead || candidate.IsPlayer || candidate.IsInVehicle())
                {
                    continue;
                }

                if (PedQuery.GetGangId(config, candidate) != GangId.Commercial)
                {
                    continue;
                }

                if (!Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, ped.Handle, candidate.Handle, 17))
                {
                    continue;
                }

                if (Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY, Game.Player.Handle, candidate.Handle))
                {
                    return candidate;
                }

                Vector3 bodyPoint = candidate.Position + new Vector3(0f, 0f, 1f);
                Vector3 headPoint = Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS, candidate.Handle, 31086, 0f, 0f, 0f);
                // The better of two sample points is used, one 1 m above the ped's position and
                // one at headPoint, so aiming at either part of the body counts.
                float penalty = Math.Min(GetAimPenalty(cameraPosition, aimDirection, bodyPoint, tolerance), GetAimPenalty(cameraPosition, aimDirection, headPoint, tolerance));
                if (penalty <= 1f && penalty < bestPenalty)
                {
                    bestPed = candidate;
                    bestPenalty = penalty;
                }
            }

            return bestPed;
        }

        /// <summary>
        /// Projects the target onto the aim ray and compares its distance from the ray with an
        /// allowed offset. The allowed offset is the 4-degree cone radius at that depth, never
        /// below 0.65 m, scaled by tolerance. tan(4°) is about 0.07, so the 0.65 m floor applies up
        /// to about 9.3 m. At 20 m the cone radius is about 1.4 m, and a 0.7 m offset gives a
        /// penalty of 0.5. Targets behind the camera return float.MaxValue.
        /// </summary>
        private static float GetAimPenalty(Vector3 origin, Vector3 direction, Vector3 target, float tolerance)
        {
            float along = Vector3.Dot(target - origin, direction);
            if (along <= 0f)
            {
                return float.MaxValue;
            }

            Vector3 closestPoint = origin + direction * along;
            float offset = target.DistanceTo(closestPoint);
            float coneRadius = along * (float)Math.Tan(4.0 * Math.PI / 180.0);
            float allowedOffset = Math.Max(0.65f, coneRadius) * tolerance;
            return offset / allowedOffset;
        }

        private void ReleaseAlertedPeds(Ped leader)
        {
            // Iterates over a copy, so the loop is unaffected if the handle set changes during
            // StartFollowing or state changes.
            foreach (int handle in new List<int>(alertedPedHandles))
            {
                Ped ped = Entity.FromHandle(handle) as Ped;
                if (ped == null || !ped.Exists() || ped.IsDead)
                {
                    continue;
                }

                PedStateMachine stateMachine = GetOrCreateStateMachine(ped);
                // Only a running CombatTask is cleared; other states are left in place.
                if (stateMachine.CurrentState is CombatTask)
                {
                    stateMachine.SetState(null);
                }

                // Peds still fighting, shooting or in a vehicle keep their current activity and
                // are not told to follow.
                if (!ped.IsInVehicle() && !ped.IsInCombat && !ped.IsInMeleeCombat && !ped.IsShooting)
                {
                    StartFollowing(ped, leader);
                }
            }

            if (alertedPedHandles.Count > 0)
            {
                DebugUtils.Log(config, StringTable.Bfw());
            }

            // All handles are dropped, including dead or missing peds skipped above.
            alertedPedHandles.Clear();
        }

        /// <summary>
        /// When blips are disabled or config is null, existing blips are cleared. Otherwise one
        /// green friend blip is added per living nearby ped, keyed by handle; peds that already
        /// have a blip are skipped, so repeated calls do not duplicate them.
        /// </summary>
        private void UpdatePlayerBlips()
        {
            if (!(config != null && config.PlayerCommandBlipsEnabled))
            {
                if (pedBlips.Count > 0)
                {
                    ClearPlayerBlips();
                }

                return;
            }

            foreach (Ped ped in nearbyPeds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead || pedBlips.ContainsKey(ped.Handle))
                {
                    continue;
                }

                var blip = new Blip(Function.Call<int>(Hash.ADD_BLIP_FOR_ENTITY, ped.Handle));
                blip.Sprite = BlipSprite.Friend;
                blip.Color = BlipColor.Green;
                blip.Scale = 0.8f;
                blip.Name = LocalizationUtils.Pick(StringTable.aiG(), StringTable.BfX(), config?.Language);
                pedBlips[ped.Handle] = blip;
            }
        }

        /// <summary>
        /// Deletes the blip only if it still exists in the game, but removes the dictionary entry
        /// either way.
        /// </summary>
        private void RemovePlayerBlip(int handle)
        {
            if (pedBlips.TryGetValue(handle, out Blip blip))
            {
                if (blip != null && blip.Exists())
                {
                    blip.Delete();
                }

                pedBlips.Remove(handle);
            }
        }

        private void ClearPlayerBlips()
        {
            foreach (Blip blip in pedBlips.Values)
            {
                if (blip != null && blip.Exists())
                {
                    blip.Delete();
                }
            }

            pedBlips.Clear();
        }

        /// <summary>
        /// Default means no encounter is active; every encounter phase uses another PedRole value.
        /// </summary>
        private bool HasEncounterState => ConfigState != PedRole.Default;

        /// <summary>
        /// Loads the club definition on first use and returns false when it is unavailable or the
        /// vehicle is gone. Otherwise it resets state, enrolls the current occupants, blocks their
        /// permanent events and rolls the cooperation chance into lib. It then points the drive at
        /// the pickup and starts the movement anchor and both timers at the current game time.
        /// UpdateEncounter drives every later phase.
        /// </summary>
        private bool StartEncounter(Vehicle vehicle)
        {
            if (Coordinator == null)
            {
                Coordinator = ClubDefinition.Load(config);
            }

            if (Coordinator == null || vehicle == null || !vehicle.Exists())
            {
                return false;
            }

            ResetState(true);
            ConfigState = PedRole.DefaultAlt;
            ManagedPeds.AddRange(GetVehicleOccupants(vehicle));
            SetPermanentEventsBlocked(true);
            lib = RollChance(Coordinator.CooperationChance);
            DriveDestination = Coordinator.PickupPoint.Position;
            IsWaitingDriver = true;
            IsDriving = false;
            TargetPosition = vehicle.Position;
            PedCount = Game.GameTime;
            GroupSize = Game.GameTime;
            notifier.ShowPointDestination(DriveDestination, config, StringTable.BeK(), StringTable.BeK());
            DebugUtils.Log(config, string.Format(StringTable.Bfx(), DriveDestination, lib));
            return true;
        }

        /// <summary>
        /// Runs per update. The leash check is skipped while still driving to the pickup
        /// (DefaultAlt). After that, straying too far releases the vehicle, unless the SouthAlt
        /// tactic has live entries and TryConclude succeeds.
        /// </summary>
        private void UpdateEncounter(Ped player, Vehicle vehicle, Ped driver)
        {
            if (Coordinator == null || player == null || !player.Exists())
            {
                return;
            }

            UpdateTargeting(player);
            UpdateEntries();
            if (ConfigState != PedRole.DefaultAlt && IsBeyondLeashRange(player))
            {
                if (Dispatch == GangTactic.SouthAlt && Entries.Count > 0 && TryConclude(player, vehicle, driver))
                {
                    return;
                }

                ReleaseVehicle(vehicle);
                return;
            }

            switch (ConfigState)
            {
                case PedRole.DefaultAlt:
                {
                    // Arrival counts either inside the pickup radius, or within SpeedLimit metres
                    // while moving at most ChaseDistance. For example, with SpeedLimit 25 and
                    // ChaseDistance 2, a vehicle 20 m away at speed 1.5 counts as arrived even
                    // outside a 10 m radius.
                    float distance = vehicle.Position.DistanceTo(DriveDestination);
                    bool atPickup = distance <= Coordinator.PickupPoint.Radius;
                    bool slowNearPickup = distance <= Coordinator.SpeedLimit && vehicle.Speed <= Coordinator.ChaseDistance;
                    if (!atPickup && !slowNearPickup)
                    {
                        UpdateVehicleTracking(driver, vehicle, distance);
                        return;
                    }

                    IsWaitingDriver = false;
                    IsDriving = true;
                    ApplyDrivingTask(driver, vehicle);
                    HideSellerMenu();
                    // Occupants who boarded after StartEncounter are added here, matched by handle
                    // so nobody is listed twice.
                    foreach (Ped occupant in GetVehicleOccupants(vehicle))
                    {
                        if (!ManagedPeds.Any(ped => ped != null && ped.Handle == occupant.Handle))
                        {
                            ManagedPeds.Add(occupant);
                        }
                    }

                    SetPermanentEventsBlocked(true);
                    // HandledHandles is cleared so SetChaseTasks gives every ped a fresh approach
                    // task in the next phase.
                    HandledHandles.Clear();
                    foreach (Ped ped in ManagedPeds)
                    {
                        if (ped == null || !ped.Exists() || ped.IsDead || !ped.IsInVehicle())
                        {
                            continue;
                        }

                        combatPedHandles.Remove(ped.Handle);
                        // Each ped in a vehicle is removed from combat tracking, has its state
                        // cleared and is told to leave the vehicle.
                        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, 3, true);
                        GetOrCreateStateMachine(ped).SetState(null);
                        ped.Task.LeaveVehicle(LeaveVehicleFlags.None);
                    }

                    // Gang members spawn at the pickup only when the cooperation roll from
                    // StartEncounter succeeded.
                    if (lib)
                    {
                        SpawnGangMembers(driver, false);
                    }

                    PedSpeech.PlaySpeech(driver, StringTable.aMl(), StringTable.kF());
                    Screen.ShowSubtitle(LocalizationUtils.Pick(StringTable.BfY(), StringTable.Bfy(), config?.Language), 4000);
                    ConfigState = PedRole.Primary;
                    DebugUtils.Log(config, string.Format(StringTable.BfZ(), distance, vehicle.Speed) + string.Format(StringTable.Bfz(), atPickup, slowNearPickup) + string.Format(StringTable.BGA(), ManagedPeds.Count, Entries.Count));
                    return;
                }
                case PedRole.Primary:
                    SetChaseTasks();
                    // The phase advances only when at least one managed ped exists and all pass
                    // IsWithinTerritory, and the player is within the drop radius plus 8 m.
                    if (!AreAllPedsOnFoot() || player.Position.DistanceTo(Coordinator.DropPoint.Position) > Coordinator.DropPoint.Radius + 8f)
                    {
                        return;
                    }

                    foreach (Ped ped in GetActiveEncounterPeds())
                    {
                        StartFollowing(ped, player);
                    }

                    // If gang members already exist the encounter goes straight to Tertiary;
                    // otherwise PrimaryAlt waits for checkpoint rolls to spawn them.
                    ConfigState = Entries.Count > 0 ? PedRole.Tertiary : PedRole.PrimaryAlt;
                    SetPermanentEventsBlocked(false);
                    IsLocked = false;
                    CurrentTarget = null;
                    PendingCommand = ApproachMode.Zero;
                    IsWaitingDriver = false;
                    DebugUtils.Log(config, string.Format(StringTable.BGa(), ConfigState) + StringTable.BGB());
                    break;
                case PedRole.PrimaryAlt:
                    SpawnGangAtZone(player, driver);
                    break;
                case PedRole.Tertiary:
                    break;
            }

            if (Entries.Count > 0 && ShouldEngage(player))
            {
                TryConclude(player, vehicle, driver);
            }
        }

        /// <summary>
        /// Restarts the driver's task when the vehicle seems stuck. Moving 6 m or more from the
        /// anchor resets the anchor and its time. Nothing happens once IsDriving is set. A reissue
        /// needs both 4000 ms without movement and 4000 ms since the last reissue. At time 10000,
        /// anchor time 5500 and last reissue 5000, both gaps are at least 4000, so the task is
        /// reissued.
        /// </summary>
        private void UpdateVehicleTracking(Ped driver, Vehicle vehicle, float distance)
        {
            if (driver == null || !driver.Exists() || vehicle == null || !vehicle.Exists())
            {
                return;
            }

            int now = Game.GameTime;
            if (TargetPosition.DistanceTo(vehicle.Position) >= 6f)
            {
                TargetPosition = vehicle.Position;
                PedCount = now;
                return;
            }

            if (IsDriving)
            {
                return;
            }

            if (now - PedCount < 4000 || now - GroupSize < 4000)
            {
                return;
            }

            GroupSize = now;
            TargetPosition = vehicle.Position;
            PedCount = now;
            DriveDestination = Coordinator.PickupPoint.Position;
            IsWaitingDriver = true;
            ApplyDrivingTask(driver, vehicle);
            DebugUtils.Log(config, string.Format(StringTable.BGb(), distance) + string.Format(StringTable.BGC(), vehicle.Speed, 6f) + string.Format(StringTable.BGc(), 4) + string.Format(StringTable.BGD(), Coordinator.PickupPoint.Radius) + string.Format(StringTable.BGd(), Coordinator.SpeedLimit));
        }

        /// <summary>
        /// Covers only the later phases, PrimaryAlt and Tertiary. It is skipped while the ThreeAlt
        /// command is pending. It uses the stored convoy vehicle and driver rather than parameters.
        /// </summary>
        private void UpdateTargetPed(Ped player)
        {
            if (Coordinator == null || PendingCommand == ApproachMode.ThreeAlt)
            {
                return;
            }

            if (ConfigState != PedRole.PrimaryAlt && ConfigState != PedRole.Tertiary)
            {
                return;
            }

            if (player == null || !player.Exists() || player.IsDead)
            {
                return;
            }

            UpdateEntries();
            Vehicle vehicle = convoyVehicle;
            Ped driver = convoyDriver;
            if (IsBeyondLeashRange(player))
            {
                if (Dispatch == GangTactic.SouthAlt && Entries.Count > 0 && TryConclude(player, vehicle, driver))
                {
                    return;
                }

                ReleaseVehicle(vehicle);
                return;
            }

            if (ConfigState == PedRole.PrimaryAlt)
            {
                SpawnGangAtZone(player, driver);
            }

            if (Entries.Count > 0 && ShouldEngage(player))
            {
                TryConclude(player, vehicle, driver);
            }
        }

        /// <summary>
        /// HandledHandles.Add returns false for a handle already present, so each on-foot ped gets
        /// its approach task to the drop point once per cycle instead of on every update.
        /// </summary>
        private void SetChaseTasks()
        {
            foreach (Ped ped in GetActiveEncounterPeds())
            {
                if (ped.IsInVehicle() || !HandledHandles.Add(ped.Handle))
                {
                    continue;
                }

                GetOrCreateStateMachine(ped).SetState(new ApproachState(ped, Coordinator.DropPoint.Position, Coordinator.DropPoint.Radius, 1.15f));
                DebugUtils.Log(config, string.Format(StringTable.BGE(), ped.Handle));
            }
        }

        /// <summary>
        /// An empty list returns false, because All alone would be true for no peds.
        /// </summary>
        private bool AreAllPedsOnFoot()
        {
            var peds = GetActiveEncounterPeds();
            return peds.Count > 0 && peds.All(IsWithinTerritory);
        }

        private List<Ped> GetActiveEncounterPeds()
        {
            return ManagedPeds
                .Where(ped => ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer)
                .ToList();
        }

        /// <summary>
        /// ProcessedHandles holds checkpoint indices here, so each checkpoint rolls the reaction
        /// chance once. The loop stops at the first checkpoint whose roll and spawn both succeed,
        /// and the phase moves to Tertiary.
        /// </summary>
        private void SpawnGangAtZone(Ped player, Ped driver)
        {
            for (int i = 0; i < Coordinator.Checkpoints.Count; i++)
            {
                if (ProcessedHandles.Contains(i))
                {
                    continue;
                }

                SpawnPoint checkpoint = Coordinator.Checkpoints[i];
                if (player.Position.DistanceTo(checkpoint.Position) > checkpoint.Radius)
                {
                    continue;
                }

                ProcessedHandles.Add(i);
                bool reacts = RollChance(Coordinator.ReactionChance);
                DebugUtils.Log(config, string.Format(StringTable.BGe(), i, reacts));
                if (reacts && SpawnGangMembers(driver, true))
                {
                    ConfigState = PedRole.Tertiary;
                    return;
                }
            }
        }

        /// <summary>
        /// Only one gang group can exist: any existing entry makes this return false. The group
        /// size is drawn from MinPassengers to MaxPassengers inclusive. Members whose model fails
        /// to load within 1500 ms, or whose ped is not created, are skipped. Entries can therefore
        /// hold fewer than the drawn count, and the call fails only if none spawned.
        /// </summary>
        private bool SpawnGangMembers(Ped driver, bool reacting)
        {
            if (Entries.Count > 0 || driver == null || !driver.Exists())
            {
                return false;
            }

            GangId driverGang = PedQuery.ResolveGangId(config, driver);
            GangProfile profile = PickGangProfile(driverGang);
            if (profile == null)
            {
                DebugUtils.Log(config, string.Format(StringTable.BGF(), driverGang));
                return false;
            }

            List<int> modelHashes = PedUtils.GetModelHashesForGang(config, profile.GangId);
            if (modelHashes.Count == 0)
            {
                return false;
            }

            Dispatch = ChooseGangTactic(profile, reacting);
            // Null points are dropped and the rest are put in a random-roll order, so the first
            // members do not always use the same point.
            var spawnPoints = GetSpawnPoints(Dispatch)
                .Where(point => point != null)
                .OrderBy(RollForZone)
                .ToList();
            if (spawnPoints.Count == 0)
            {
                DebugUtils.Log(config, string.Format(StringTable.BGf(), Dispatch));
                return false;
            }

            int memberCount = random.Next(Coordinator.MinPassengers, Coordinator.MaxPassengers + 1);
            for (int i = 0; i < memberCount; i++)
            {
                // Members go round the spawn points in turn, and each full round moves outward one
                // ring. With 3 points and 7 members, members 0 to 2 use ring 0, 3 to 5 ring 1, and
                // member 6 ring 2 at the first point.
                SpawnPoint spawnPoint = OffsetSpawnPoint(spawnPoints[i % spawnPoints.Count], i / spawnPoints.Count);
                var model = new Model(modelHashes[random.Next(modelHashes.Count)]);
                if (!model.IsValid || !model.IsHumanPed || !model.Request(1500))
                {
                    model.MarkAsNoLongerNeeded();
                    continue;
                }

                Ped member = World.CreatePed(model, spawnPoint.Position, spawnPoint.Heading);
                model.MarkAsNoLongerNeeded();
                if (member == null || !member.Exists())
                {
                    continue;
                }

                PedQuery.TagPed(member, StringTable.BGG());
                member.BlockPermanentEvents = true;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, member.Handle, true);
                PedUtils.ApplyGangRelationship(member, profile);
                PedUtils.ApplyLoadout(member, profile, false, null);
                // After the loadout is applied, the member is switched to unarmed.
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, member.Handle, (uint)WeaponHash.Unarmed, true);
                PedUtils.ApplyCombatStats(member, profile);
                InteractVScript.ApplyGangCombatAttributes(member);
                var stateMachine = new PedStateMachine(member, syncLock, StringTable.BGG());
                List<SpawnPoint> waypoints = GetFormationPoints(Dispatch, spawnPoint);
                // Members under the South tactic use a pace of 1.2; all others use 1, which is
                // also stored as Progress.
                float pace = Dispatch == GangTactic.South ? 1.2f : 1f;
                stateMachine.SetState(CreateGangChaseState(member, waypoints[0], pace));
                Entries.Add(new ConvoyContext
                {
                    Leader = member,
                    StateMachine = stateMachine,
                    Waypoints = waypoints,
                    WaypointIndex = 0,
                    Progress = pace
                });
            }

            if (Entries.Count == 0)
            {
                return false;
            }

            Gang = profile.GangId;
            DebugUtils.Log(config, string.Format(StringTable.BGg(), Entries.Count, memberCount, Gang) + string.Format(StringTable.BGH(), Dispatch, reacting));
            return true;
        }

        /// <summary>
        /// A reacting spawn rolls RelationshipLevel to pick SouthAlt, otherwise South. A pickup
        /// spawn uses NorthAlt when the profile's gang is listed in Coordinator.Gangs, otherwise
        /// North.
        /// </summary>
        private GangTactic ChooseGangTactic(GangProfile profile, bool reacting)
        {
            if (reacting)
            {
                return RollChance(Coordinator.RelationshipLevel) ? GangTactic.SouthAlt : GangTactic.South;
            }

            return Coordinator.Gangs.Contains(profile.GangId) ? GangTactic.NorthAlt : GangTactic.North;
        }

        /// <summary>
        /// South and SouthAlt both fall to the default branch and use ParkedVehicleSpawns.
        /// </summary>
        private List<SpawnPoint> GetSpawnPoints(GangTactic tactic)
        {
            switch (tactic)
            {
                case GangTactic.North:
                    return Coordinator.DriverSpawns;
                case GangTactic.NorthAlt:
                    return Coordinator.PassengerSpawns;
                default:
                    return Coordinator.ParkedVehicleSpawns;
            }
        }

        /// <summary>
        /// Rings 1 to 8 place the point 0.85 m to the side, front or back, or diagonally, relative
        /// to the spawn heading. Ring 8 and above all use the default back-left offset. Forward is
        /// (-sin h, cos h) and right is (cos h, sin h), so at heading 0 ring 1 moves +0.85 on X.
        /// Heading, radius and height are kept.
        /// </summary>
        private static SpawnPoint OffsetSpawnPoint(SpawnPoint spawnPoint, int ring)
        {
            if (ring <= 0)
            {
                return spawnPoint;
            }

            float headingRadians = spawnPoint.Heading * (float)Math.PI / 180f;
            float forwardX = -(float)Math.Sin(headingRadians);
            float forwardY = (float)Math.Cos(headingRadians);
            float rightX = forwardY;
            float rightY = -forwardX;
            float sideOffset;
            float forwardOffset;
            switch (ring)
            {
                case 1:
                    sideOffset = 0.85f;
                    forwardOffset = 0f;
                    break;
                case 2:
                    sideOffset = -0.85f;
                    forwardOffset = 0f;
                    break;
                case 3:
                    sideOffset = 0f;
                    forwardOffset = 0.85f;
                    break;
                case 4:
                    sideOffset = 0f;
                    forwardOffset = -0.85f;
                    break;
                case 5:
                    sideOffset = 0.85f;
                    forwardOffset = 0.85f;
                    break;
                case 6:
                    sideOffset = -0.85f;
                    forwardOffset = 0.85f;
                    break;
                case 7:
                    sideOffset = 0.85f;
                    forwardOffset = -0.85f;
                    break;
                default:
                    sideOffset = -0.85f;
                    forwardOffset = -0.85f;
                    break;
            }

            return new SpawnPoint
            {
                Position = new Vector3(
                    spawnPoint.Position.X + rightX * sideOffset + forwardX * forwardOffset,
                    spawnPoint.Position.Y + rightY * sideOffset + forwardY * forwardOffset,
                    spawnPoint.Position.Z),
                Heading = spawnPoint.Heading,
                Radius = spawnPoint.Radius
            };
        }

        /// <summary>
        /// NorthAlt walks to VehicleSpawn, and South walks to PedSpawn then VehicleSpawn. Other
        /// tactics stay at their own spawn point, which becomes the only waypoint.
        /// </summary>
        private List<SpawnPoint> GetFormationPoints(GangTactic tactic, SpawnPoint spawnPoint)
        {
            switch (tactic)
            {
                case GangTactic.NorthAlt:
                    return new List<SpawnPoint> { Coordinator.VehicleSpawn };
                case GangTactic.South:
                    return new List<SpawnPoint> { Coordinator.PedSpawn, Coordinator.VehicleSpawn };
                default:
                    return new List<SpawnPoint> { spawnPoint };
            }
        }

        /// <summary>
        /// The spawn point's position and radius become the approach target and its arrival radius.
        /// </summary>
        private static ApproachState CreateGangChaseState(Ped ped, SpawnPoint target, float pace)
        {
            return new ApproachState(ped, target.Position, target.Radius, pace);
        }
    }
}
