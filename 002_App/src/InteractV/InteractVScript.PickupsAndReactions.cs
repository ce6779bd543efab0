/*
 * Starts paired and ambient ped interactions, runs the ground weapon pickup system, plays timed
 * police reactions, and keeps per-pair cooldowns. Each tick, UpdateWeaponDrops first advances the
 * per-ped pickup state machines in _weaponPickupMachines, then at a throttled rate scans every
 * ped: it records death drops once per handle in blipPedIds and sends eligible peds to nearby
 * drops. Peds sent while not hostile are also kept in dismissedPedIds, which decides how they are
 * handed back when their machine finishes. Police reactions live in pedBehaviors, pairing a
 * look-then-react state machine with a speech time and an expiry time that UpdateReactionStates
 * checks. Cooldowns are keyed by an order-independent hash of the two leader handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ActionDispatch;
using Animations;
using Interactions;
using Interactions2;
using InteractEngine.GTA.Fsm;
using StateBase = InteractEngine.GTA.Fsm.StateBase;
using GTA;
using GTA.Native;
using GTA.Math;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace InteractV
{
    public partial class InteractVScript : GTA.Script
    {
        /// <summary>
        /// Starts the interaction found under a fixed definition name between two leaders, with
        /// gangA on one side and GangId.Commercial on the other. It returns false without changing
        /// either ped when one is unusable, in a vehicle, already in an interaction, or when no
        /// definition is found.
        /// </summary>
        internal bool StartPairInteraction(Ped leaderA, Ped leaderB, GangId gangA, bool trackCooldowns)
        {
            if (!IsPedUsable2(leaderA) || !IsPedUsable2(leaderB) || leaderA.IsInVehicle() || leaderB.IsInVehicle())
            {
                return false;
            }

            if (PedQuery.IsInInteraction(leaderA, PedQuery.ActiveInteractions) || PedQuery.IsInInteraction(leaderB, PedQuery.ActiveInteractions))
            {
                return false;
            }

            InteractionDefinition definition = FindInteractionDefinition(StringTable.TextSlot1044());
            if (definition == null)
            {
                return false;
            }

            // Both leaders get their tasks cleared and event blocking switched off before
            // TryStartInteraction. If that start then returns null, this reset is not undone.
            leaderA.Task.ClearAll();
            leaderA.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, leaderA.Handle, false);
            leaderB.Task.ClearAll();
            leaderB.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, leaderB.Handle, false);

            Interaction interaction = TryStartInteraction(leaderA, leaderB, gangA, GangId.Commercial, definition);
            if (interaction == null)
            {
                return false;
            }

            // Adds the same entry to both the evaluated and the dispatched event lists, so the
            // interaction begins with that event already present in each.
            if (trackCooldowns)
            {
                interaction.EvaluatedActiveInteractionEvents.Add(StringTable.TextSlot1048());
                interaction.DispatchedActiveInteractionEvents.Add(StringTable.TextSlot1048());
            }

            DebugUtils.Log(config, string.Format(StringTable.TextSlot1049(), leaderA.Handle, leaderB.Handle, gangA));
            return true;
        }

        /// <summary>
        /// Starts an ambient interaction with speaker as leader A, in its gang or Civil, and
        /// listener as leader B, in the player's gang or Civil. Every rejection path returns
        /// whatever LogPedHandleState returns, using the shared context that holds this script and
        /// the speaker.
        /// </summary>
        internal bool TryStartAmbientInteraction(Ped speaker, Ped listener)
        {
            OwnerPed context = default;
            context.Owner = this;
            context.Ped = speaker;

            if (!IsPedUsable2(context.Ped))
            {
                return LogPedHandleState(StringTable.TextSlot1050(), ref context);
            }

            if (listener == null || !listener.Exists() || listener.IsDead)
            {
                return LogPedHandleState(StringTable.TextSlot1051(), ref context);
            }

            if (PedQuery.IsInInteraction(listener, PedQuery.ActiveInteractions))
            {
                return LogPedHandleState(StringTable.TextSlot1052(), ref context);
            }

            if (PedQuery.IsInInteraction(context.Ped, PedQuery.ActiveInteractions))
            {
                return LogPedHandleState(StringTable.TextSlot1053(), ref context);
            }

            // A speaker with no gang is treated as Civil, which always passes the group check
            // below.
            GangId gangA = PedQuery.GetPedGangId(config, context.Ped);
            if (gangA == GangId.None)
            {
                gangA = GangId.Civil;
            }

            GangProfile profile;
            config.GangLoadouts.TryGetValue(gangA, out profile);
            // The speaker qualifies in either of two cases. Its group is civil-type, or its
            // profile's group type matches a second category and its gang is not one of the
            // player's gangs. A gang with no loaded profile qualifies only when it is Civil.
            bool isCivilGroup = gangA == GangId.Civil || profile != null && string.Equals(profile.GroupType, StringTable.TextSlot745(), StringComparison.OrdinalIgnoreCase);
            bool isOtherGroup = profile != null && string.Equals(profile.GroupType, StringTable.TextSlot711(), StringComparison.OrdinalIgnoreCase) && !PedQuery.GetPlayerGangs(config).Contains(gangA);
            if (!isCivilGroup && !isOtherGroup)
            {
                return LogPedHandleState(string.Format(StringTable.TextSlot1054(), gangA, profile?.GroupType ?? StringTable.TextSlot104()), ref context);
            }

            GangId gangB = PedQuery.GetPlayerGangId(config);
            if (gangB == GangId.None)
            {
                gangB = GangId.Civil;
            }

            InteractionDefinition definition = FindInteractionDefinition(StringTable.TextSlot1038());
            if (definition == null)
            {
                DebugUtils.Log(config, string.Format(StringTable.TextSlot1055(), context.Ped.Handle, gangA));
                return false;
            }

            // Missions near both peds are ended before StartInteraction runs, so they stay ended
            // even if the start fails. A null gangRegistry counts as zero ended missions.
            int endedMissions = gangRegistry?.EndMissionsNearPeds(StringTable.TextSlot1056(), new Ped[] { context.Ped, listener }) ?? 0;
            if (StartInteraction(context.Ped, listener, gangA, gangB, definition) == null)
            {
                return LogPedHandleState(string.Format(StringTable.TextSlot1057(), gangA, gangB), ref context);
            }

            // The ended-mission count is appended to the log only when at least one mission was
            // ended.
            DebugUtils.Log(config, string.Format(StringTable.TextSlot1058(), context.Ped.Handle, gangA, definition.Name) + (endedMissions > 0 ? string.Format(StringTable.TextSlot1059(), endedMissions) : StringTable.TextSlot864()));
            return true;
        }

        /// <summary>
        /// Runs once per tick. When the option is off, or config is null, it switches drop lifetime
        /// back and drops every pickup machine. When the option is on, it advances the active
        /// machines every tick, but rescans the world no more than once every 700 ms.
        /// </summary>
        private void UpdateWeaponDrops()
        {
            if (config == null || !config.GangAmbientWeaponPickup)
            {
                WeaponDropRegistry.SetPersistentLifetime(false);
                ClearAllPickupStates();
                return;
            }

            WeaponDropRegistry.SetPersistentLifetime(true);
            UpdateActivePickupStates();

            int now = Game.GameTime;
            // nextPickupScanTime holds the game time of the next allowed scan, so scans run at most
            // once every 700 ms.
            if (now < nextPickupScanTime)
            {
                return;
            }

            nextPickupScanTime = now + 700;
            Ped[] peds = World.GetAllPeds();
            if (peds == null)
            {
                return;
            }

            RegisterDeathDrops(peds);
            UpdatePedPickups(peds);
        }

        /// <summary>
        /// Gives each dead, non-player ped at most one death drop. The handle is added to
        /// blipPedIds before the vehicle and weapon checks, so a dead ped that was skipped because
        /// it sat in a vehicle or was unarmed is never retried. Handles of peds that no longer
        /// exist are pruned first so the set does not keep growing.
        /// </summary>
        private void RegisterDeathDrops(Ped[] peds)
        {
            if (blipPedIds.Count > 0)
            {
                blipPedIds.RemoveWhere(PredicateCache.Instance.IsPedHandleGone);
            }

            foreach (Ped ped in peds)
            {
                // Add is evaluated last and returns false for a handle already in the set. That
                // makes this check both the once-per-ped guard and the point where the handle is
                // recorded.
                if (ped == null || !ped.Exists() || !ped.IsDead || ped.IsPlayer || !blipPedIds.Add(ped.Handle))
                {
                    continue;
                }

                if (ped.IsInVehicle())
                {
                    continue;
                }

                WeaponHash weaponHash = PedWeaponUtils.GetCurrentWeapon(ped);
                if (weaponHash == WeaponHash.Unarmed)
                {
                    continue;
                }

                WeaponDropRegistry.RegisterDeathDrop(ped, weaponHash);
                DebugUtils.Log(config, string.Format(StringTable.TextSlot1060(), ped.Handle, weaponHash));
            }
        }

        /// <summary>
        /// For each ped that can collect a weapon and is not near a fighting law-enforcement ped,
        /// this picks a weapon filter and either sends the ped to a registered drop or, for hostile
        /// peds with no drop, starts a search for a ground pickup. The list of law-enforcement peds
        /// is built only once per scan, when the first eligible ped is reached.
        /// </summary>
        private void UpdatePedPickups(Ped[] peds)
        {
            CheckTrackedWeapons();

            List<Ped> nearbyFighters = null;
            foreach (Ped ped in peds)
            {
                // A fresh instance per ped, so the IsSameWeapon method group below is bound to
                // that ped's held weapon.
                PickupSearchState pickupState = new PickupSearchState();

                if (!CanCollectWeapon(ped))
                {
                    continue;
                }

                if (nearbyFighters == null)
                {
                    nearbyFighters = new List<Ped>(4);
                    foreach (Ped other in peds)
                    {
                        if (other == null || !other.Exists() || !other.IsAlive || other.IsPlayer)
                        {
                            continue;
                        }

                        if (!IsPickupAllowed(other))
                        {
                            continue;
                        }

                        nearbyFighters.Add(other);
                    }
                }

                // Only living, non-player law-enforcement peds within 25 units count as threats,
                // and only while they are in combat or shooting.
                if (IsAnyThreatNearby(ped.Position, 25f, nearbyFighters))
                {
                    if (DebugUtils.IsActive)
                    {
                        DebugUtils.Log(config, string.Format(StringTable.TextSlot1061(), ped.Handle));
                    }
                    continue;
                }

                pickupState.Weapon = GetPedWeapon(ped);

                // A ped already holding a firearm only looks for drops of that same weapon. Any
                // other ped gets GetWeaponFilter, which returns IsDroppableWeapon when a firearm
                // drop is near it and null otherwise.
                Predicate<WeaponHash> filter = IsDroppableWeapon(pickupState.Weapon)
                    ? new Predicate<WeaponHash>(pickupState.IsSameWeapon)
                    : GetWeaponFilter(ped);
                bool isHostile = IsHostileGangPed2(ped);
                int maxDistance = isHostile ? 0 : 45000;
                // Non-hostile law-enforcement peds are never sent to pickups. Hostile peds
                // continue whatever their type.
                if (!isHostile && IsPickupAllowed(ped))
                {
                    continue;
                }

                // Peek only checks for a match. The drop is actually claimed later, inside
                // SendPedToWeaponPickup, with the same filter and distance.
                if (!WeaponDropRegistry.PeekNearest(ped, filter, maxDistance, out Vector3 _, out WeaponHash _, out Prop _))
                {
                    if (isHostile)
                    {
                        AssignGroundPickupSearch(ped);
                    }
                    continue;
                }

                SendPedToWeaponPickup(ped, pickupState.Weapon, filter, maxDistance, isHostile);
            }
        }

        private static bool IsPickupAllowed(Ped ped)
        {
            return WitnessDetector.IsLawEnforcementPed(ped);
        }

        /// <summary>
        /// Compares squared distances, so no square root is taken. With radius 25, a candidate
        /// counts when its squared distance is at most 625.
        /// </summary>
        private static bool IsAnyThreatNearby(Vector3 pos, float radius, List<Ped> nearbyCandidates)
        {
            float radiusSquared = radius * radius;
            foreach (Ped candidate in nearbyCandidates)
            {
                if (candidate == null || !candidate.Exists() || !candidate.IsAlive)
                {
                    continue;
                }

                if (candidate.Position.DistanceToSquared(pos) > radiusSquared)
                {
                    continue;
                }

                if (candidate.IsInCombat || candidate.IsShooting)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts only living, existing, human, non-player peds that are on foot and not
        /// ragdolled, fleeing or entering a vehicle. The ped must also not be reserved, already
        /// running a scripted task, or already in a pickup machine.
        /// </summary>
        private bool CanCollectWeapon(Ped ped)
        {
            if (ped == null || !ped.Exists() || !ped.IsAlive || ped.IsPlayer)
            {
                return false;
            }

            if (!Function.Call<bool>(Hash.IS_PED_HUMAN, ped.Handle))
            {
                return false;
            }

            if (ped.IsInVehicle())
            {
                return false;
            }

            if (Function.Call<bool>(Hash.IS_PED_RAGDOLL, ped.Handle))
            {
                return false;
            }

            // A ped fighting while armed is rejected. A ped fighting while unarmed stays eligible,
            // and this same pair of flags also lets it past the state-registry check below.
            bool inCombat = ped.IsInCombat || ped.IsInMeleeCombat || ped.IsShooting;
            if (inCombat && GetPedWeapon(ped) != WeaponHash.Unarmed)
            {
                return false;
            }

            if (ped.IsFleeing)
            {
                return false;
            }

            if (PedVehicleActions.IsEnteringVehicle(ped))
            {
                return false;
            }

            // A ped with a registered state is rejected unless it is unarmed and in combat.
            if (PedStateRegistry.TryGetStateName(ped, out string _, null) && !(GetPedWeapon(ped) == WeaponHash.Unarmed && inCombat))
            {
                return false;
            }

            // Mission entities are accepted only when the active territory engine tracks them as
            // spot peds, or when PedQuery manages their handle.
            if (Function.Call<bool>(Hash.IS_ENTITY_A_MISSION_ENTITY, ped.Handle))
            {
                if (!(TerritoryEngine.Active?.IsTrackedSpotPed(ped.Handle) ?? false) && !PedQuery.IsManagedHandle(ped.Handle))
                {
                    return false;
                }
            }

            if (PedQuery.IsPedReserved(ped))
            {
                return false;
            }

            if (activeTasks.ContainsKey(ped.Handle))
            {
                return false;
            }

            if (_weaponPickupMachines.ContainsKey(ped.Handle))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Used for hostile peds with no registry drop in range. It looks for any pickup prop
        /// within 12 units, claims the ped, and runs a 9000 ms ground-pickup search toward it with
        /// WeaponHash.Unarmed as the weapon. These peds are not added to dismissedPedIds, so on
        /// success they go through SendPedBackToGroup.
        /// </summary>
        private void AssignGroundPickupSearch(Ped ped)
        {
            if (_weaponPickupMachines.ContainsKey(ped.Handle))
            {
                return;
            }

            Prop pickup = StateSearchBody.FindNearestPickup(ped.Position, 12f);
            if (pickup == null)
            {
                return;
            }

            PedQuery.ClaimPed(ped, StringTable.TextSlot1062());
            PedStateMachine machine = new PedStateMachine(ped, null, StringTable.TextSlot1062());
            machine.SetState(StateSearchBody.ForGroundPickup(ped, 9000, pickup.Position, WeaponHash.Unarmed, config, true, false, pickup, 5f, false));
            _weaponPickupMachines[ped.Handle] = machine;
            DebugUtils.Log(config, string.Format(StringTable.TextSlot1063(), ped.Handle) + string.Format(StringTable.TextSlot1064(), pickup.Position.DistanceTo(ped.Position)));
        }

        /// <summary>
        /// Claims the nearest matching drop in the registry and starts a 9000 ms pickup machine
        /// toward it. When the claimed drop has no live prop, it falls back to any pickup within 3
        /// units of the drop position. If none is found, it releases the claim so the drop can be
        /// claimed again later.
        /// </summary>
        private void SendPedToWeaponPickup(Ped ped, WeaponHash originalWeapon, Predicate<WeaponHash> filter, int maxDistance, bool claimed)
        {
            Vector3 pos;
            WeaponHash currentWeapon;
            Prop droppedWeapon;
            if (!WeaponDropRegistry.TryClaimNearest(ped, filter, maxDistance, out pos, out currentWeapon, out droppedWeapon))
            {
                return;
            }

            if (droppedWeapon == null || !droppedWeapon.Exists())
            {
                Prop prop = StateSearchBody.FindNearestPickup(pos, 3f);
                if (prop == null || !prop.Exists())
                {
                    // Failure logs are limited to one per 1500 ms across all peds, because
                    // lastFailLogTime is shared.
                    if (Game.GameTime - lastFailLogTime >= 1500)
                    {
                        lastFailLogTime = Game.GameTime;
                        DebugUtils.Log(config, string.Format(StringTable.TextSlot1065(), ped.Handle, currentWeapon));
                    }
                    WeaponDropRegistry.ReleaseClaim(ped);
                    return;
                }

                droppedWeapon = prop;
                pos = prop.Position;
            }

            PedStateMachine machine = new PedStateMachine(ped, null, StringTable.TextSlot1066());
            machine.SetState(StateSearchBody.ForGroundPickup(ped, 9000, pos, currentWeapon, config, true, false, droppedWeapon, 5f, true));
            _weaponPickupMachines[ped.Handle] = machine;
            // The flag carries the hostile result from UpdatePedPickups. Non-hostile peds are
            // added to dismissedPedIds, which later routes a successful pickup to
            // ResumeFollowingPlayer.
            if (!claimed)
            {
                dismissedPedIds.Add(ped.Handle);
            }
            DebugUtils.Log(
                config,
                string.Format(StringTable.TextSlot1067(), ped.Handle, GetWeaponName(originalWeapon)) +
                GetWeaponName(currentWeapon) +
                StringTable.TextSlot1068() +
                (claimed ? StringTable.TextSlot864() : StringTable.TextSlot1069()) +
                StringTable.TextSlot51() +
                string.Format(StringTable.TextSlot1070(), ped.Position.DistanceTo(pos))
            );
        }

        /// <summary>
        /// Advances each pickup machine and resolves it once. A dead or missing ped, or one that
        /// starts fleeing, enters a vehicle or fights, loses its machine at once. A finished
        /// machine is removed and the ped is handed off according to success and to its
        /// dismissedPedIds entry. Keys are copied to a list because entries are removed during the
        /// loop.
        /// </summary>
        private void UpdateActivePickupStates()
        {
            if (_weaponPickupMachines.Count == 0)
            {
                return;
            }

            foreach (int handle in _weaponPickupMachines.Keys.ToList())
            {
                PedStateMachine machine = _weaponPickupMachines[handle];
                Ped ped = Entity.FromHandle(handle) as Ped;
                if (ped == null || !ped.Exists() || ped.IsDead)
                {
                    machine?.SetState(null);
                    _weaponPickupMachines.Remove(handle);
                    dismissedPedIds.Remove(handle);
                    continue;
                }

                bool isOccupationPending = PedVehicleActions.IsEnteringVehicle(ped);
                if (ped.IsFleeing || isOccupationPending || ped.IsInVehicle() || ped.IsInCombat || ped.IsInMeleeCombat || ped.IsShooting)
                {
                    string reason = ped.IsInVehicle() || isOccupationPending
                        ? StringTable.TextSlot1073()
                        : ped.IsFleeing ? StringTable.TextSlot1072() : StringTable.TextSlot1071();
                    DebugUtils.Log(config, string.Format(StringTable.TextSlot1074(), handle, reason));
                    dismissedPedIds.Remove(handle);
                    machine.SetState(null);
                    PedStateRegistry.UnregisterState(ped, machine);
                    _weaponPickupMachines.Remove(handle);
                    continue;
                }

                machine.Update(DebugUtils.IsActive);
                if (machine.IsStateDone())
                {
                    // Success is read from the current state before SetState(null) clears it.
                    // Remove returns whether the handle was in dismissedPedIds, and the entry is
                    // dropped in the same step.
                    bool succeededWithTarget = (machine.CurrentState as StateSearchBody)?.WeaponPickupSucceeded ?? false;
                    bool wasReequipPending = dismissedPedIds.Remove(handle);
                    string ownerKind = machine.OwnerKind ?? StringTable.TextSlot1066();
                    machine.SetState(null);
                    PedStateRegistry.UnregisterState(ped, machine);
                    _weaponPickupMachines.Remove(handle);

                    // Any successful pickup alerts bystanders first. After that, exactly one of
                    // the three hand-offs below runs.
                    if (succeededWithTarget)
                    {
                        AlertNearbyPeds(ped);
                    }

                    if (wasReequipPending && succeededWithTarget)
                    {
                        ResumeFollowingPlayer(ped);
                    }
                    else if (succeededWithTarget)
                    {
                        SendPedBackToGroup(ped, ownerKind);
                    }
                    else
                    {
                        ReleasePedFromPickup(ped);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing if the ped is gone, has a registered state, is in an interaction or is
        /// reserved. Otherwise it unblocks events, tasks the ped to smart-flee from the player's
        /// character within 150 units for 30000 ms, and marks it no longer needed while letting it
        /// keep that task.
        /// </summary>
        private void ResumeFollowingPlayer(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }

            if (PedStateRegistry.TryGetStateName(ped, out string _, null))
            {
                return;
            }

            if (PedQuery.IsInInteraction(ped, PedQuery.ActiveInteractions))
            {
                return;
            }

            if (PedQuery.IsPedReserved(ped))
            {
                return;
            }

            ped.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);
            ped.KeepTaskWhenMarkedAsNoLongerNeeded = true;
            Function.Call(Hash.TASK_SMART_FLEE_PED, ped.Handle, Game.Player.Character.Handle, 150f, 30000, false, false);
            ped.MarkAsNoLongerNeeded();
            DebugUtils.Log(config, string.Format(StringTable.TextSlot1075(), ped.Handle));
        }

        /// <summary>
        /// Hands a ped that picked up a weapon back to the game through PedQuery.ReleasePed at its
        /// current position. It logs and stops instead when another state, an interaction or a
        /// reservation still owns the ped. ownerKind is used only in the log text.
        /// </summary>
        private void SendPedBackToGroup(Ped ped, string ownerKind)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }

            if (PedStateRegistry.TryGetStateName(ped, out string blockReason, null))
            {
                DebugUtils.Log(config, string.Format(StringTable.TextSlot1076(), ped.Handle, ownerKind, blockReason ?? StringTable.TextSlot959()));
                return;
            }

            if (PedQuery.IsInInteraction(ped, PedQuery.ActiveInteractions) || PedQuery.IsPedReserved(ped))
            {
                DebugUtils.Log(config, string.Format(StringTable.TextSlot1077(), ped.Handle, ownerKind));
                return;
            }

            DebugUtils.Log(config, string.Format(StringTable.TextSlot1078(), ped.Handle, ownerKind));
            PedQuery.ReleasePed(ped, ped.Position, false, true, config, null, VehicleSeat.None, false, false, false, true, false, false, null, false);
            DebugUtils.Log(config, string.Format(StringTable.TextSlot1079(), ped.Handle, ownerKind));
        }

        /// <summary>
        /// Used after a failed pickup, with the same ownership checks as the other two hand-offs.
        /// It calls ReleasePed with a different set of flags from SendPedBackToGroup and logs
        /// nothing when it returns early.
        /// </summary>
        private void ReleasePedFromPickup(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }

            if (PedStateRegistry.TryGetStateName(ped, out string _, null))
            {
                return;
            }

            if (PedQuery.IsInInteraction(ped, PedQuery.ActiveInteractions))
            {
                return;
            }

            if (PedQuery.IsPedReserved(ped))
            {
                return;
            }

            PedQuery.ReleasePed(ped, ped.Position, false, false, config, null, VehicleSeat.None, true, false, false, false, false, false, null, false);
            DebugUtils.Log(config, string.Format(StringTable.TextSlot1080(), ped.Handle));
        }

        /// <summary>
        /// Adds a 9000 ms shocking event at the ped and tasks at most 5 nearby peds within 25 units
        /// to react to it. Peds that block events, are persistent, are in a vehicle or are of a
        /// given ped type are skipped, and skipped peds do not count toward the 5.
        /// </summary>
        private void AlertNearbyPeds(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return;
            }

            int eventHandle = PedQuery.AddShockingEvent(116, ped, 9000);

            Ped[] nearbyPeds = PedQuery.GetNearbyPeds(ped.Position, 25f);
            if (nearbyPeds == null)
            {
                return;
            }

            int helped = 0;
            foreach (Ped other in nearbyPeds)
            {
                if (helped >= 5)
                {
                    break;
                }

                if (other == null || !other.Exists() || other.IsDead || other.IsPlayer || other.Handle == ped.Handle)
                {
                    continue;
                }

                if (other.BlockPermanentEvents || other.IsPersistent || other.IsInVehicle() || Function.Call<int>(Hash.GET_PED_TYPE, other.Handle) == 28)
                {
                    continue;
                }

                Function.Call(Hash.TASK_SHOCKING_EVENT_REACT, other.Handle, eventHandle);
                helped++;
            }
        }

        /// <summary>
        /// Drops every pickup machine and dismissed entry without running any hand-off. Keys are
        /// copied because entries are removed while iterating.
        /// </summary>
        private void ClearAllPickupStates()
        {
            if (_weaponPickupMachines.Count == 0)
            {
                dismissedPedIds.Clear();
                return;
            }

            foreach (int handle in _weaponPickupMachines.Keys.ToList())
            {
                _weaponPickupMachines[handle]?.SetState(null);
                _weaponPickupMachines.Remove(handle);
            }

            dismissedPedIds.Clear();
        }

        internal static bool IsDroppableWeapon(WeaponHash weapon)
        {
            return WeaponClassifier.IsFirearm(weapon);
        }

        /// <summary>
        /// Uses the PeekNearest overload that takes no distance argument, and accepts any firearm
        /// drop.
        /// </summary>
        internal static bool HasNearbyWeaponDrop(Ped ped)
        {
            return WeaponDropRegistry.PeekNearest(ped, IsDroppableWeapon, out Vector3 _, out WeaponHash _, out Prop _);
        }

        /// <summary>Same as IsDroppableWeapon.</summary>
        internal static bool HasUsableWeapon(WeaponHash weapon)
        {
            return IsDroppableWeapon(weapon);
        }

        /// <summary>Same as GetWeaponFilter.</summary>
        internal static Predicate<WeaponHash> GetPickupFilter(Ped ped)
        {
            return GetWeaponFilter(ped);
        }

        /// <summary>
        /// Returns null when no firearm drop is near the ped, so callers must accept a null filter.
        /// </summary>
        internal static Predicate<WeaponHash> GetWeaponFilter(Ped ped)
        {
            if (!HasNearbyWeaponDrop(ped))
            {
                return null;
            }

            return IsDroppableWeapon;
        }

        /// <summary>
        /// For each entry, it plays the pending speech once its time arrives, advances the machine,
        /// and removes the entry once its expiry time is reached. Index holds the speech time,
        /// where -1 means none or already spoken, and Priority holds the expiry. Keys are copied so
        /// removal inside the loop is allowed.
        /// </summary>
        private void UpdateReactionStates()
        {
            if (pedBehaviors.Count == 0)
            {
                return;
            }

            int now = Game.GameTime;
            foreach (int handle in pedBehaviors.Keys.ToList())
            {
                // A new context per handle binds HasLeaderOrAllyHandle to this handle for the Any
                // call below.
                ExpiryContext expiry = new ExpiryContext();
                expiry.Handle = handle;
                PedBehaviorState state = pedBehaviors[expiry.Handle];
                if (state.Index > 0 && now >= state.Index)
                {
                    if (state.Ped != null && state.Ped.Exists() && !state.Ped.IsDead)
                    {
                        PedSpeech.SpeakBank(state.Ped, config, state.Label);
                    }
                    state.Index = -1;
                }

                // The machine is still updated on the tick the entry expires, before it is
                // removed.
                state.StateMachine.Update(DebugUtils.IsActive);
                if (now >= state.Priority)
                {
                    pedBehaviors.Remove(expiry.Handle);
                    // Event blocking is lifted only when no active interaction lists the ped as a
                    // leader or an ally, so a ped still in an interaction stays blocked.
                    if (state.Ped != null && state.Ped.Exists() && !state.Ped.IsDead && !PedQuery.ActiveInteractions.Any(expiry.HasLeaderOrAllyHandle))
                    {
                        state.Ped.BlockPermanentEvents = false;
                        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, expiry.Handle, false);
                    }
                }
            }
        }

        /// <summary>
        /// A roulette pick weighted by each entry's Chance. For chances 30 and 70, the roll falls
        /// in 0 to 99: a roll of 45 passes the first cumulative total of 30 and stops at 100, so
        /// the second entry's StateType is returned. An empty list, a null list or a non-positive
        /// total returns a fixed default name.
        /// </summary>
        private string PickWeightedReaction(List<PoliceReactionStateEntry> entries)
        {
            if (entries == null || entries.Count == 0)
            {
                return StringTable.TextSlot1081();
            }

            int totalChance = entries.Sum(entry => entry.Chance);
            if (totalChance <= 0)
            {
                return StringTable.TextSlot1081();
            }

            int roll = random.Next(totalChance);
            int cumulative = 0;
            foreach (PoliceReactionStateEntry entry in entries)
            {
                cumulative += entry.Chance;
                if (roll < cumulative)
                {
                    return entry.StateType;
                }
            }

            // Reached only if no cumulative total exceeds the roll, and then the last entry is
            // used.
            return entries[entries.Count - 1].StateType;
        }

        /// <summary>
        /// Matches the upper-cased type name against four names and builds a 12000 ms state. Types
        /// that need a target fall back to a state without one when the target is missing, and an
        /// unknown name gives a CountdownState.
        /// </summary>
        private StateBase CreateReactionState(Ped ped, Ped target, string stateType)
        {
            string key = stateType.ToUpperInvariant();
            if (key == StringTable.TextSlot1082())
            {
                if (target != null && target.Exists())
                {
                    return new Support.FleeState(ped, 12000, target, config);
                }
                return new WanderState(ped, 12000);
            }

            if (key == StringTable.TextSlot1083())
            {
                return new WanderState(ped, 12000);
            }

            if (key == StringTable.TextSlot1084())
            {
                return new HandsUpState3(ped, 12000);
            }

            if (key == StringTable.TextSlot1085())
            {
                if (target != null && target.Exists())
                {
                    return new StareState(ped, 12000, target, config, false);
                }
                return new CountdownState(ped, 12000, false);
            }

            return new CountdownState(ped, 12000, false);
        }

        /// <summary>
        /// Starts a police reaction only once per ped, and only when a living target is within 20
        /// units with a clear line of sight, or when there is no living target at all. The ped
        /// first looks, by staring at the target or just counting down, for LookDuration. The
        /// weighted reaction is then set with a delay of lookDuration plus delay.
        /// </summary>
        private void StartPoliceReaction(Ped ped, Ped target, PoliceReactionProfile profile, int delay)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }

            if (pedBehaviors.ContainsKey(ped.Handle))
            {
                return;
            }

            if (target != null && target.Exists() && !target.IsDead)
            {
                if (ped.Position.DistanceTo(target.Position) > 20f)
                {
                    return;
                }

                if (!Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, target.Handle, ped.Handle, 17))
                {
                    return;
                }
            }

            // Tasks are cleared and events blocked so the scripted states are not overridden.
            // UpdateReactionStates lifts the block when the entry expires.
            ped.Task.ClearAll();
            ped.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);

            int lookDuration = profile.LookDuration;
            StateBase lookState;
            if (target == null || !target.Exists())
            {
                lookState = new CountdownState(ped, lookDuration, false);
            }
            else
            {
                lookState = new StareState(ped, lookDuration, target, config, false);
            }

            PedStateMachine machine = new PedStateMachine(ped, null, StringTable.TextSlot1086());
            machine.SetState(lookState);
            string reactionType = PickWeightedReaction(profile.States);
            StateBase reactionState = CreateReactionState(ped, target, reactionType);
            machine.SetStateDelayed(reactionState, lookDuration + delay);

            int speechAt = -1;
            // The speech time is set only when a bank is given and the percentage roll passes. 300
            // ms after the delay, speech comes before the look would end unless the look is
            // shorter.
            if (!string.IsNullOrEmpty(profile.SpeechBank) && random.Next(100) < profile.SpeechChance)
            {
                speechAt = Game.GameTime + delay + 300;
            }

            // The whole reaction lasts the delay plus the look plus the 12000 ms reaction state.
            // For example, delay 500 and look 3000 expire 15500 ms after the start.
            int expiresAt = Game.GameTime + delay + lookDuration + 12000;
            pedBehaviors[ped.Handle] = new PedBehaviorState
            {
                StateMachine = machine,
                Ped = ped,
                Priority = expiresAt,
                Index = speechAt,
                Label = profile.SpeechBank
            };
        }

        /// <summary>
        /// Passes both leaders and every ally's ped, null for a null ally, through ReleasePedHandle
        /// with one shared holder carrying index.
        /// </summary>
        private void ApplyInteractionTags(Interaction interaction, int index)
        {
            IndexHolder holder = default;
            holder.Index = index;

            ReleasePedHandle(interaction.LeaderA, ref holder);
            ReleasePedHandle(interaction.LeaderB, ref holder);
            foreach (Ally ally in interaction.AlliesA)
            {
                ReleasePedHandle(ally?.Ped, ref holder);
            }

            foreach (Ally ally in interaction.AlliesB)
            {
                ReleasePedHandle(ally?.Ped, ref holder);
            }
        }

        /// <summary>
        /// Leaders react at once. Each ally waits 500 ms times its position in the list plus a
        /// random 0 to 999 ms, so the first ally waits 500 to 1499 ms and the third waits 1500 to
        /// 2499 ms. Each team's list starts again from the first step.
        /// </summary>
        private void ScheduleAllyReactions(Interaction interaction, Ped target)
        {
            AllyScheduleContext context = default;
            context.Owner = this;
            context.Ped = target;

            ApplyPoliceReaction(interaction.LeaderA, 0, ref context);
            ApplyPoliceReaction(interaction.LeaderB, 0, ref context);

            for (int i = 0; i < interaction.AlliesA.Count; i++)
            {
                ApplyPoliceReaction(
                    interaction.AlliesA[i]?.Ped,
                    500 * (i + 1) + random.Next(0, 1000),
                    ref context);
            }

            for (int i = 0; i < interaction.AlliesB.Count; i++)
            {
                ApplyPoliceReaction(
                    interaction.AlliesB[i]?.Ped,
                    500 * (i + 1) + random.Next(0, 1000),
                    ref context);
            }
        }

        /// <summary>
        /// Leaders that are missing count as handle 0, and the two handles are sorted, so the key
        /// is the same whichever leader is A. For handles 10 and 3, the sort gives 3 and 10, and (3
        /// * 397) ^ 10 equals 1191 ^ 10, which is 1197. The multiplication binds before the XOR.
        /// </summary>
        private int GetInteractionKey(Interaction interaction)
        {
            if (interaction == null)
            {
                return 0;
            }

            int handleA = interaction.LeaderA != null && interaction.LeaderA.Exists() ? interaction.LeaderA.Handle : 0;
            int handleB = interaction.LeaderB != null && interaction.LeaderB.Exists() ? interaction.LeaderB.Handle : 0;
            if (handleA > handleB)
            {
                (handleA, handleB) = (handleB, handleA);
            }

            return handleA * 397 ^ handleB;
        }

        /// <summary>
        /// A zero key, for example when both leaders are gone, always succeeds and stores nothing.
        /// Otherwise it fails while the stored ready time is still ahead. On success it stores now
        /// plus at least 500 ms, so a cooldown of 200 still blocks for 500 ms.
        /// </summary>
        private bool TryAcquirePairCooldown(Interaction interaction, int cooldown)
        {
            int key = GetInteractionKey(interaction);
            if (key == 0)
            {
                return true;
            }

            int now = Game.GameTime;
            if (pairCooldowns.TryGetValue(key, out int readyAt) && now < readyAt)
            {
                return false;
            }

            pairCooldowns[key] = now + Math.Max(500, cooldown);
            return true;
        }

        /// <summary>
        /// The same rule as TryAcquirePairCooldown, but kept in allyCooldowns, so pair and ally
        /// cooldowns for one interaction run independently.
        /// </summary>
        private bool TryAcquireAllyCooldown(Interaction interaction, int cooldown)
        {
            int key = GetInteractionKey(interaction);
            if (key == 0)
            {
                return true;
            }

            int now = Game.GameTime;
            if (allyCooldowns.TryGetValue(key, out int readyAt) && now < readyAt)
            {
                return false;
            }

            allyCooldowns[key] = now + Math.Max(500, cooldown);
            return true;
        }

        /// <summary>
        /// Removes both cooldowns for the interaction's key, so the next acquire of either kind
        /// succeeds at once.
        /// </summary>
        private void ClearInteractionCooldowns(Interaction interaction)
        {
            int key = GetInteractionKey(interaction);
            if (key == 0)
            {
                return;
            }

            pairCooldowns.Remove(key);
            allyCooldowns.Remove(key);
        }

        private bool IsHelicopter(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists() || vehicle.IsDead)
            {
                return false;
            }

            return vehicle.ClassType == VehicleClass.Helicopters;
        }

        /// <summary>
        /// Returns true for a living, non-player human ped whose gang profile has a given group
        /// type, or whose native ped type is one of four listed values.
        /// </summary>
        private bool IsFriendlyPed(Ped cop)
        {
            if (cop == null || !cop.Exists() || cop.IsDead || cop.IsPlayer)
            {
                return false;
            }

            if (!Function.Call<bool>(Hash.IS_PED_HUMAN, cop.Handle))
            {
                return false;
            }

            GangProfile gangProfile = PedQuery.GetPedGangProfile(config, cop);
            if (gangProfile != null && string.Equals(gangProfile.GroupType, StringTable.TextSlot851(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            int pedType = Function.Call<int>(Hash.GET_PED_TYPE, cop.Handle);
            switch (pedType)
            {
                case 6:
                case 27:
                case 28:
                case 29:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The weapon a ped held when the pickup scan reached it.</summary>
        private sealed class PickupSearchState
        {
            public WeaponHash Weapon;

            /// <summary>Accepts only drops of the held weapon.</summary>
            internal bool IsSameWeapon(WeaponHash weapon)
            {
                return weapon == Weapon;
            }
        }

        /// <summary>The ped handle whose reaction UpdateReactionStates is expiring.</summary>
        private sealed class ExpiryContext
        {
            public int Handle;

            /// <summary>True when the interaction lists the handle as a leader or ally.</summary>
            internal bool HasLeaderOrAllyHandle(Interaction interaction)
            {
                return CombatantList.Contains(interaction, Handle);
            }
        }
    }
}
