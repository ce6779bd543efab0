/*
 * Handles weapons dropped by gang peds and sends rival gang peds to collect them, using
 * WeaponDropRegistry for drops and claims, activeTasks for the running pickup state machines,
 * intendedWeapons for the weapon each collector should end up holding, and claimCooldowns and
 * disarmCooldowns for retry delays. HandleDeadPedWeapon registers a drop and starts a pickup.
 * UpdateActiveTasks advances each pickup and frees the ped when it finishes, and
 * CheckTrackedWeapons later drops the weapon tracking. The same class tracks player speeding with
 * hysteresis and settles ended interactions (economy, territory, cooldowns, aftermath). It also
 * sends territory flip and defence SMS, either at once or through a debounced batch that
 * FlushSmsBatches sends when its time is due.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using GTA;
using GTA.Math;
using GTA.Native;

using InteractV.Models;
using InteractV.Runtime;
using InteractV.Enums;
using InteractV.Configuration;
using InteractV.Helpers;

using Animations;
using Interactions;
using Localization;
using Support;


namespace InteractV
{
    public partial class InteractVScript : Script
    {

        /// <summary>
        /// Living gang peds may be disarmed after a chance roll (<c>GangWeaponDisarmChancePct</c>, 0–100).
        /// The dropped weapon is registered and the nearest suitable rival gang ped is sent to recover it.
        /// For dead peds the drop is registered without a disarm roll.
        /// </summary>
        private void HandleDeadPedWeapon(Ped actor)
        {
            // A null or despawned actor has no position or weapon to read, so nothing is
            // registered.
            if (actor == null || !actor.Exists()) return;

            // The held weapon decides the path: an unarmed ped can only attract a rival to a drop
            // already lying at its feet, while an armed ped goes through the gang check and the
            // disarm roll below.
            WeaponHash weaponHash = PedWeaponUtils.GetCurrentWeapon(actor);
            if (weaponHash == WeaponHash.Unarmed)
            {
                // An unarmed ped can still draw a rival to a weapon already lying next to it
                GangId unarmedGangId = GetPedGang(actor);
                // PeekAt only reads the weapon of a drop within 3 units here. The claim is made
                // further down by TryClaimAt, and only once a rival qualifies, so a drop nobody
                // can use stays unclaimed.
                if (unarmedGangId != GangId.None && WeaponDropRegistry.PeekAt(actor.Position, out WeaponHash droppedWeaponHash, 3f) && droppedWeaponHash != WeaponHash.Unarmed)
                {
                    // The rival is screened against the unarmed ped's gang and the dropped weapon,
                    // so IsValidRivalTarget accepts it only if that weapon is an upgrade over what
                    // the rival holds.
                    Ped unarmedPickupActor = FindNearbyRivalPed(actor, unarmedGangId, droppedWeaponHash);
                    // The same 3-unit radius is used for the claim. The spot, weapon and prop
                    // returned by the claim are what the pickup uses, not the values seen by
                    // PeekAt.
                    if (unarmedPickupActor != null && WeaponDropRegistry.TryClaimAt(unarmedPickupActor, actor.Position, out Vector3 claimedUnarmedSpot, out WeaponHash claimedUnarmedWeaponHash, out Prop claimedUnarmedPickupProp, 3f))
                    {
                        // The unarmed ped is passed as the disarmed actor because the pickup
                        // happens at its position.
                        StartWeaponRecovery(unarmedPickupActor, actor, claimedUnarmedSpot, claimedUnarmedWeaponHash, claimedUnarmedPickupProp);
                        DebugUtils.Log(config, string.Format(StringTable.kN(), (object)actor.Handle, (object)claimedUnarmedWeaponHash) + string.Format(StringTable.kn(), (object)unarmedPickupActor.Handle));
                        return;
                    }
                }

                // Reached when the unarmed ped has no gang, no drop lies within 3 units, no rival
                // qualifies, or the claim fails.
                DebugUtils.Log(config, string.Format(StringTable.kO(), (object)actor.Handle));
                return;
            }
            GangId gangId = GetPedGang(actor);
            // Peds without a gang leave before any disarm roll or drop registration, so their
            // weapons are never tracked.
            if (gangId == GangId.None) { DebugUtils.Log(config, string.Format(StringTable.ko(), (object)actor.Handle, (object)weaponHash)); return; }

            // A living ped must pass the exclusion check and the disarm roll before its weapon
            // drops. A dead ped skips both and only has its killer logged.
            if (!actor.IsDead)
            {
                if (PedQuery.IsExcludedPed(actor)) { DebugUtils.Log(config, string.Format(StringTable.kP(), (object)actor.Handle, (object)weaponHash)); return; }
                // Disarm roll: failing it leaves the ped holding its weapon
                int disarmChancePct = Math.Max(0, Math.Min(100, config.GangWeaponDisarmChancePct));
                // random.Next(100) returns 0 to 99. With a chance of 30, draws 0 to 29 disarm and
                // 30 to 99 keep the weapon. A clamped value of 0 never disarms, and 100 always
                // disarms.
                if (random.Next(100) >= disarmChancePct)
                {
                    DebugUtils.Log(config, string.Format(StringTable.kp(), (object)actor.Handle, (object)weaponHash, (object)disarmChancePct));
                    return;
                }
                // After the drop native runs, the weapon is also removed from the inventory. The
                // fallback below depends on this, because it checks that GetPedWeapon now reports
                // Unarmed.
                Function.Call(Hash.SET_PED_DROPS_WEAPON, actor.Handle);

                actor.Weapons.Remove(weaponHash);
                DebugUtils.Log(config, string.Format(StringTable.kQ(), (object)actor.Handle, (object)weaponHash));
            }
            else
            {
                // Dead peds skip the roll; the gang and killer details are logged for diagnosis
                // only.
                DebugUtils.Log(config, string.Format(StringTable.kq(), (object)actor.Handle, (object)weaponHash));
                LogPedGangState(actor, gangId);
            }

            // Registration comes before the rival search, so the drop already exists when
            // TryClaimAt looks for it at the actor's position.
            WeaponDropRegistry.Register(actor, weaponHash, config);

            // Send the nearest rival gang ped to grab the weapon from the ground
            Ped pickupActor = FindNearbyRivalPed(actor, gangId, weaponHash);
            // With no rival available, a living ped that has just been disarmed may try to recover
            // a weapon for itself.
            if (pickupActor == null)
            {
                // The ped must be alive, now empty-handed, and still fighting (in combat or
                // shooting).
                if (!actor.IsDead && weaponHash != WeaponHash.Unarmed && GetPedWeapon(actor) == WeaponHash.Unarmed && (actor.IsInCombat || actor.IsShooting))
                {
                    // This self-recovery is only tried while the ped is ragdolled.
                    if (Function.Call<bool>(Hash.IS_PED_RAGDOLL, actor.Handle))
                    {
                        // claimCooldowns holds, per handle, the game time before which no new
                        // self-claim is allowed.
                        if (claimCooldowns.TryGetValue(actor.Handle, out var pickupCooldownEnd) && Game.GameTime < pickupCooldownEnd)
                        {
                            DebugUtils.Log(config, string.Format(StringTable.kR(), (object)actor.Handle, (object)10000));
                            return;
                        }
                        // TryClaimBestNear searches 5 units around the ped and ranks drops with
                        // ToWeaponScore, so the claimed weapon need not be the one this ped just
                        // dropped.
                        if (WeaponDropRegistry.TryClaimBestNear(actor, actor.Position, 5f, ToWeaponScore, out Vector3 unarmedDropPosition, out WeaponHash unarmedDropWeaponHash, out Prop unarmedDropPickupProp))
                        {
                            // The cooldown is set only after a successful claim. For example, a
                            // claim at GameTime 50000 blocks another self-claim until 60000.
                            claimCooldowns[actor.Handle] = Game.GameTime + 10000;
                            // The ped is passed as both collector and disarmed actor because it is
                            // recovering a weapon for itself.
                            StartWeaponRecovery(actor, actor, unarmedDropPosition, unarmedDropWeaponHash, unarmedDropPickupProp);
                            return;
                        }
                    }
                }
                DebugUtils.Log(config, string.Format(StringTable.kr(), (object)actor.Handle, (object)weaponHash));
                return;
            }

            // Claim the drop for the pickupActor so several peds can hold separate claims at once
            if (!WeaponDropRegistry.TryClaimAt(pickupActor, actor.Position, out Vector3 pickupPosition, out WeaponHash pickupWeaponHash, out Prop pickupProp, 3f))
            {
                // The claim can fail when no registered drop lies within 3 units of the disarmed
                // actor, for example when another collector already holds the claim.
                DebugUtils.Log(config, string.Format(StringTable.kS(), (object)pickupActor.Handle, (object)actor.Handle, (object)weaponHash));
                return;
            }
            // Only a successful claim reaches here, so each running pickup owns the drop it walks
            // to.
            StartWeaponRecovery(pickupActor, actor, pickupPosition, pickupWeaponHash, pickupProp);
        }


        /// <summary>
        /// Logs only: it looks up the ped's source of death, then logs both peds' gangs and
        /// relationship group hashes and whether the killer was from the same gang.
        /// </summary>
        private void LogPedGangState(Ped actor, GangId gangId)
        {
            int killerHandle = Function.Call<int>(Hash.GET_PED_SOURCE_OF_DEATH, actor.Handle);
            // A handle of 0 or less means no killer. A handle that is not a ped becomes null
            // through the `as` cast.
            Ped killer = (killerHandle > 0 ? Entity.FromHandle(killerHandle) : null) as Ped;
            // A missing or despawned killer reports GangId.None, and its group hash below is 0.
            GangId killerGangId = killer != null && killer.Exists() ? PedQuery.GetGangId(config, killer) : GangId.None;

            uint    groupHash         = Function.Call<uint>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, actor.Handle);
            uint    killerGroupHash   = killer != null && killer.Exists() ? Function.Call<uint>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, killer.Handle) : 0u;

            // The last flag is true only when the killer's gang is known and equals the victim's
            // gang, so two None gangs never count as a match.
            DebugUtils.Log(config,
                string.Format(StringTable.ks(),           (object)actor.Handle, (object)gangId, (object)groupHash) +
                string.Format(StringTable.kT(), (object)killerHandle, (object)killerGangId, (object)killerGroupHash) +
                string.Format(StringTable.kt(),     (object)(killerGangId != GangId.None && killerGangId == gangId))
            );
        }



        /// <summary>
        /// Picks the pickupActor for a weapon drop: the closest valid rival gang ped in range.
        /// </summary>
        private Ped FindNearbyRivalPed(Ped disarmedGangActor, GangId gangId, WeaponHash weaponHash)
        {
            // The radius is both the search range and the starting best distance, so a ped exactly
            // 50 units away is never chosen.
            const float radius = 50f;
            Ped       best    = null;
            float     bestD   = radius;

            // Every nearby ped must first pass IsValidRivalTarget; only then does its distance
            // count.
            foreach (Ped ped in PedQuery.GetNearbyPeds(disarmedGangActor.Position, radius))
            {
                if (!IsValidRivalTarget(ped, disarmedGangActor, gangId, weaponHash))
                    continue;

                float d = ped.Position.DistanceTo(disarmedGangActor.Position);
                // Because the test is `>=`, a tie keeps the earlier ped. With valid distances 12,
                // 8, 8, the first ped at 8 wins.
                if (d >= bestD) continue;

                bestD = d;
                best  = ped;
            }

            // Returns null when no ped passes the checks.
            return best;
        }


        /// <summary>
        /// Make sure we are a valid gang actor to pick it up
        /// </summary>
        private bool IsValidRivalTarget(Ped pickupActor, Ped disarmedGangActor, GangId gangId, WeaponHash weaponHash)
        {
            // Dead, despawned and player peds are never sent to collect a weapon.
            if (pickupActor == null || !pickupActor.Exists() || !pickupActor.IsAlive || pickupActor.IsPlayer) return false;
            // Same actor? Return false
            if (pickupActor.Handle == disarmedGangActor.Handle) return false;
            // disarmCooldowns is written by UpdateActiveTasks when a pickup ends, so a ped that
            // just finished a pickup is skipped for 10000 ms.
            if (disarmCooldowns.TryGetValue(pickupActor.Handle, out int retryUntil ) && Game.GameTime < retryUntil ) return false;

            // Rules out non-human peds such as animals.
            if (!Function.Call<bool>(Hash.IS_PED_HUMAN, pickupActor.Handle)) return false;

            // Should not be in a vehicle
            if (pickupActor.IsInVehicle()) return false;

            // A ragdolled ped is rejected because it can't start moving to the drop.
            if (Function.Call<bool>(Hash.IS_PED_RAGDOLL, pickupActor.Handle)) return false ;

            // Peds already driven by a state machine only qualify when unarmed and fighting
            if (PedStateRegistry.TryGetStateName(pickupActor, out _, null) && (GetPedWeapon(pickupActor) != WeaponHash.Unarmed || (!pickupActor.IsInCombat && !pickupActor.IsShooting)))
            {
                return false;
            }

            // The exclusion check comes after the state check, so both must pass.
            if (PedQuery.IsExcludedPed(pickupActor)) return false;


            // Actor should be in combat 
            if (!pickupActor.IsInCombat && !pickupActor.IsShooting) return false ;

            // Must belong to a different, real gang
            GangId actorGangId = PedQuery.GetGangId(config, pickupActor);
            // Rejects peds with no gang, the Civil gang, and members of the disarmed ped's own
            // gang, so only a different real gang can qualify.
            if (actorGangId == GangId.None || actorGangId == GangId.Civil || actorGangId == gangId) return false;

            // The rival's gang must also have a loadout profile with the gang group type.
            if (!HasGangGroupType(actorGangId)) return false;

            // If the offered weapon is not droppable and the candidate is armed, the candidate is
            // rejected whenever HasNearbyWeaponDrop reports a drop near it.
            if (!IsDroppableWeapon(weaponHash) && GetPedWeapon(pickupActor) != WeaponHash.Unarmed)
            {
                if (HasNearbyWeaponDrop(pickupActor))
                {
                    return false;
                }
            }
            // The upgrade check decides the result. Every earlier check can only reject.
            return IsWeaponUpgrade(GetPedWeapon(pickupActor), weaponHash);
        }


        /// <summary>
        /// Puts the collector under a new state machine running GroundWeaponPickupState and records
        /// it in activeTasks and intendedWeapons. UpdateActiveTasks drives it from then on.
        /// </summary>
        private void StartWeaponRecovery(Ped pickupActor, Ped disarmedGangActor, Vector3 pickupPosition, WeaponHash weaponHash, Prop pickupProp)
        {
            // The current weapon and distance are read before the state starts, so the log shows
            // the collector's state at the start.
            string      currentWeapon   = GetWeaponName(GetPedWeapon(pickupActor));
            float       distance        = pickupActor.Position.DistanceTo(pickupPosition);

            PedStateMachine stateMachine = new PedStateMachine(pickupActor, null, StringTable.kU());
            stateMachine.SetState(new GroundWeaponPickupState(pickupActor, 15000, disarmedGangActor, pickupPosition, weaponHash, pickupProp, config));

            // Assigning by handle replaces any earlier activeTasks entry for this ped.
            activeTasks[pickupActor.Handle] = new PedOwnerContext { Ped = pickupActor, StateMachine = stateMachine };

            // intendedWeapons holds the weapon the ped is meant to end up with. UpdateActiveTasks and
            // CheckTrackedWeapons compare against it.
            intendedWeapons[pickupActor.Handle] = weaponHash;
            // Both log parts are built from values captured above, so the log is not affected by
            // the state machine's first update.
            DebugUtils.Log(config, string.Format(StringTable.ku(), (object)pickupActor.Handle, (object)currentWeapon, (object)disarmedGangActor.Handle) + string.Format(StringTable.kV(), (object)GetWeaponName(weaponHash), (object)distance));

        }


        /// <summary>
        /// Advances every running weapon pickup and releases peds whose pickup finished.
        /// </summary>
        private void UpdateActiveTasks()
        {
            // Nothing to do
            if (activeTasks.Count == 0) return;

            // The keys are copied because entries are removed inside the loop; removing from a
            // Dictionary while enumerating its live Keys throws InvalidOperationException.
            var keys = activeTasks.Keys.ToList();
            foreach (int handle in keys)
            {
                var task = activeTasks[handle];
                // A vanished ped's intendedWeapons entry is left in place here. CheckTrackedWeapons removes it
                // once the handle no longer resolves to a living ped.
                if (task.Ped == null || !task.Ped.Exists()) { activeTasks.Remove(handle); continue; }

                // Actor cannot take weapon pickups if dead
                if (task.Ped.IsDead)
                {
                    // A dead collector's target weapon is dropped and its state machine cleared
                    // before the task entry is removed, so nothing stays tracked.
                    intendedWeapons.Remove(handle);
                    task.StateMachine?.SetState(null);
                    activeTasks.Remove(handle); continue;
                }
                // The machine is advanced once per call, with the current debug flag.
                var effectiveDebug = DebugUtils.IsActive;
                task.StateMachine.Update(effectiveDebug);

                // Only a finished state frees the ped. Until then the entry stays and is updated
                // again on the next call.
                if (task.StateMachine.IsStateDone())
                {
                    if (intendedWeapons.TryGetValue(handle, out WeaponHash intendedWeaponHash))
                    {
                        WeaponHash finalWeaponHash = GetPedWeapon(task.Ped);
                        // A mismatch between the weapon held and the weapon intended is only
                        // logged; nothing is done to correct it.
                        if (finalWeaponHash != intendedWeaponHash)
                        {
                            DebugUtils.Log(config,
                                string.Format(StringTable.kv(), (object)handle, (object)GetWeaponName(finalWeaponHash))
                                + StringTable.kW()
                                + GetWeaponName(intendedWeaponHash)
                                + StringTable.kw()
                            );
                        }

                        // The entry is removed here as well, so CheckTrackedWeapons never handles
                        // a finished pickup.
                        intendedWeapons.Remove(handle);
                    }

                    // The state is cleared and the machine unregistered, so PedStateRegistry no
                    // longer lists the ped and IsValidRivalTarget doesn't reject it for being
                    // driven by a state machine.
                    task.StateMachine.SetState(null);
                    PedStateRegistry.UnregisterState(task.Ped, task.StateMachine);

                    activeTasks.Remove(handle);
                    // If a pickup ends at GameTime 120000, the ped is rejected as a collector
                    // until 130000.
                    disarmCooldowns[handle] = Game.GameTime + 10000;
                }
                // The pickup is still on going
            }
        }


        /// <summary>
        /// Stops every running pickup at once. Each state machine is cleared and unregistered, and
        /// its entry removed from activeTasks.
        /// </summary>
        private void CancelAllTasks()
        { 
            if (activeTasks.Count == 0) return;
            
            // Uses the same key copy as UpdateActiveTasks. intendedWeapons and both cooldown maps are left
            // unchanged.
            var keys = activeTasks.Keys.ToList();
            foreach (int handle in keys)
            {
                var task = activeTasks[handle];
                // The null-conditional skips clearing when a task has no state machine, but
                // UnregisterState is still called with it.
                task.StateMachine?.SetState(null);

                PedStateRegistry.UnregisterState(task.Ped, task.StateMachine);
                activeTasks.Remove(handle);
            }
        }


        /// <summary>
        /// Stops tracking recovered weapons once their holder is gone, dead, or has switched to another weapon.
        /// Peds still running a pickup are skipped.
        /// </summary>
        private void CheckTrackedWeapons()
        { 
            // Nothing is tracked, so there is nothing to check.
            if (intendedWeapons.Count == 0) return;
            
            var keys = intendedWeapons.Keys.ToList();
            foreach (int handle in keys)
            {
                // Peds with a running pickup are skipped; UpdateActiveTasks owns them until the
                // pickup finishes.
                if (activeTasks.ContainsKey(handle))
                    continue;

                // The handle is resolved again on each pass. A handle that no longer maps to a ped
                // gives null and its entry is removed.
                Ped ped = Entity.FromHandle(handle) as Ped;
                if (ped == null || !ped.Exists() || ped.IsDead)
                {
                    intendedWeapons.Remove(handle);
                    continue;
                }
                        
                // The current weapon is read once and compared with the intended weapon below.
                WeaponHash weaponHash = GetPedWeapon(ped);
                if (intendedWeapons.TryGetValue(handle, out WeaponHash intendedWeaponHash))
                { 
                    // Switching weapons ends tracking. A ped still holding the intended weapon
                    // stays tracked until it switches, dies or despawns.
                    if(weaponHash != intendedWeaponHash)
                    { 
                        DebugUtils.Log(config, 
                            string.Format(StringTable.kX(), (object)handle, (object)GetWeaponName(intendedWeaponHash)) 
                            + StringTable.kx() 
                            + GetWeaponName(weaponHash) 
                            + StringTable.kY());

                        // Remove the handle since this weapon has been changed
                        intendedWeapons.Remove(handle);
                    }
                }
            }

        }


        /// <summary>
        /// Null-safe gang lookup; a missing or despawned ped reports GangId.None.
        /// </summary>
        private GangId GetPedGang(Ped ped)
        {
            if (ped != null && ped.Exists())
                return PedQuery.GetGangId(config, ped);
            return GangId.None;
        }
        /// <summary>
        /// Passes the same gang tests that IsValidRivalTarget uses for a rival: a known gang, not
        /// Civil, and with the gang group type.
        /// </summary>
        private bool IsHostileGangPed2(Ped ped)
        {
            var gangId = GetPedGang(ped);
            return gangId != GangId.None && gangId != GangId.Civil && HasGangGroupType(gangId);
        }

        private bool HasGangGroupType(GangId gangId)
        {
            // Returns false when config, the loadout map or the gang's profile is missing.
            // GroupType is compared to the gang group string ignoring case.
            return config?.GangLoadouts != null && config.GangLoadouts.TryGetValue(gangId, out var profile) && profile != null && string.Equals(profile.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Used as the ranking function for TryClaimBestNear when a ped recovers a weapon for
        /// itself.
        /// </summary>
        private static int ToWeaponScore(WeaponHash weaponHash)
        {
            return WeaponHashUtil.GetWeaponScore(weaponHash);
        }

        /// <summary>
        /// Argument order matters: held first, offered second, as IsValidRivalTarget passes them.
        /// </summary>
        internal static bool IsWeaponUpgrade(WeaponHash held, WeaponHash offered)
        {
            return WeaponHashUtil.IsBetterWeapon(held, offered);
        }

        internal static WeaponHash GetPedWeapon(Ped ped)
        {
            return WeaponHashUtil.GetCurrentWeapon(ped);
        }

        /// <summary>Same as GetPedWeapon.</summary>
        internal static WeaponHash GetWeaponState(Ped ped)
        {
            return GetPedWeapon(ped);
        }

        private static string GetWeaponName(WeaponHash weapon)
        {
            return WeaponHashUtil.GetWeaponName(weapon);
        }

        /// <summary>
        /// Returns true when the player is not speeding, so callers get false while the speeding
        /// state lasts.
        /// </summary>
        private bool UpdateSpeedingState()
        {
            Ped player = Game.Player.Character;
            // On foot, or with no player character, the speed counts as 0, so leaving the vehicle
            // starts the slowdown timer.
            float playerSpeed = player != null && player.Exists() && player.IsInVehicle()
                ? player.CurrentVehicle.Speed
                : 0f;

            // Vehicle speed uses hysteresis, in m/s as the ×3.6 in the log shows. The player
            // counts as speeding above 25 m/s (90 km/h) and is cleared only after staying below 15 m/s
            // (54 km/h) for 3000 ms.
            if (!isPlayerSpeeding && playerSpeed > 25f)
            {
                isPlayerSpeeding = true;
                // Entering the speeding state clears any slowdown timer left from before.
                slowdownStartTime = -1;
                DebugUtils.Log(config, string.Format(StringTable.ky(), playerSpeed * 3.6f));
            }
            else if (isPlayerSpeeding)
            {
                if (playerSpeed < 15f)
                {
                    // slowdownStartTime holds the game time at which the slowdown began, and -1
                    // while no timer is running.
                    if (slowdownStartTime < 0)
                    {
                        slowdownStartTime = Game.GameTime;
                    }

                    // Example: the speed falls below 15 at GameTime 1000, so the timer starts. At
                    // 3999 the player still counts as speeding, and at 4000 the state clears.
                    if (Game.GameTime - slowdownStartTime >= 3000)
                    {
                        isPlayerSpeeding = false;
                        slowdownStartTime = -1;
                        DebugUtils.Log(config, StringTable.kZ());
                    }
                }
                else
                {
                    // Any speed from 15 up to 25 resets the timer, so the 3000 ms slowdown must be
                    // continuous.
                    slowdownStartTime = -1;
                }
            }

            // The result is read after this call's update, so a change made above takes effect at
            // once.
            return !isPlayerSpeeding;
        }

        /// <summary>
        /// Closes an interaction in a fixed order: economy, territory, participant cooldowns,
        /// stopping a running scene, aftermath, and finally PedQuery.EndInteraction.
        /// </summary>
        private void EndInteraction(Interaction interaction, bool wait = false, bool endedInCombat = false)
        {
            // Economy is settled only when wait is false.
            if (!wait)
                this.ApplyInteractionEconomy(interaction);
            
            // An interaction that ended in combat cancels its temporary conquest rivalry; any
            // other end is reported to the territory as a normal end.
            if (!endedInCombat)
                territory?.OnInteractionEnded(interaction);
            else
                territory?.CancelTemporaryConquestRivalry(interaction);

            // Each non-player leader and ally gets the end time stored in beefCooldowns.
            // ExitedActors handles are stored without checking whether they exist or are the
            // player.
            int now = Game.GameTime;
            if (interaction.LeaderA != null && interaction.LeaderA.Exists() && !interaction.LeaderA.IsPlayer)
                beefCooldowns[interaction.LeaderA.Handle] = now;
            if (interaction.LeaderB != null && interaction.LeaderB.Exists() && !interaction.LeaderB.IsPlayer)
                beefCooldowns[interaction.LeaderB.Handle] = now;
            foreach (var a in interaction.AlliesA)
                if (a?.Ped != null && a.Ped.Exists() && !a.Ped.IsPlayer)
                    beefCooldowns[a.Ped.Handle] = now;
            foreach (var a in interaction.AlliesB)
                if (a?.Ped != null && a.Ped.Exists() && !a.Ped.IsPlayer)
                    beefCooldowns[a.Ped.Handle] = now;
            foreach (int exitedHandle in interaction.ExitedActors)
                beefCooldowns[exitedHandle] = now;

            // A running XML scenario is ended before the aftermath is resolved.
            if (interaction.UseXmlScenario && interaction.SceneExecutor != null && interaction.SceneExecutor.IsRunning)
            {
                DebugUtils.Log(config, StringTable.kz() + (interaction.InteractionName ?? StringTable.Jl()));
                interaction.SceneExecutor.End();
            }

            // The aftermath runs before PedQuery.EndInteraction, which is the last step.
            this.ResolveAftermath(interaction, wait);
            PedQuery.EndInteraction(interaction, wait, config);
        }


        /// <summary>
        /// Settles the economy for an ended interaction: player standing, dealer sales and supply deliveries.
        /// </summary>
        private void ApplyInteractionEconomy(Interaction interaction)
        {
            // Does nothing when the economy service is missing or disabled, or when no interaction
            // is given.
            if (economyService == null || !economyService.IsEnabled || interaction == null) return;
            // Standing is changed before the name checks, so every interaction type can affect it,
            // not only dealer or supply ones.
            this.ApplyStandingChange(interaction);
            string interactionName = interaction.InteractionName ?? StringTable.IQ();

            // Dealer interactions: record a sale for the dealer's gang at the dealer's position
            if (interactionName.IndexOf(StringTable.LA(), StringComparison.OrdinalIgnoreCase) >= 0 || interactionName.IndexOf(StringTable.kA(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Side A is the dealer if it can hold territory. Otherwise side B is, if it can.
                // Otherwise the gang is None and no sale is recorded.
                bool dealerIsSideA = CanGangHoldTerritory(interaction.GangA);

                var dealerGang  = dealerIsSideA ? interaction.GangA : (CanGangHoldTerritory(interaction.GangB) ? interaction.GangB : GangId.None);
                // The leader follows the same side choice. When neither gang qualifies, the None
                // gang check below stops the sale.
                var dealerActor = dealerIsSideA ? interaction.LeaderA : interaction.LeaderB;

                if (dealerGang != GangId.None && dealerActor != null && dealerActor.Exists())
                    economyService.RecordDealerSale(dealerGang.Ref, dealerActor.Position);
                // This return keeps a dealer interaction from also being treated as a supply one.
                return;
            }

            // Supply: the receiver pays the giver for the units delivered and gains reserve
            if (interactionName.IndexOf(StringTable.La(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // No delivered units means no payment and no reserve.
                if (interaction.SupplyDeliveryUnits <= 0) return;

                // Both sides must be territory gangs
                if (!CanGangHoldTerritory(interaction.GangA) || !CanGangHoldTerritory(interaction.GangB)) return;

                int units       = interaction.SupplyDeliveryUnits;
                // Example: 3 units at a unit price of 50 cost 150. If B can spend 150, A is
                // credited 150 and B's reserve grows by 3 times SupplyReservePerUnit. If TrySpend
                // fails, nothing changes.
                int totalCost   = units * economyService.Tuning.SupplyUnitPrice;
                if (economyService.TrySpend(interaction.GangB.Ref, totalCost))
                {
                    economyService.Credit(interaction.GangA.Ref, totalCost);
                    economyService.CreditReserve(interaction.GangB.Ref, units * economyService.Tuning.SupplyReservePerUnit);
                }
            }

        }


        /// <summary>
        /// Adjusts the player's standing with their gang: a loss of standing when the player backed down,
        /// a gain when the player led a fight and the rival side was wiped out.
        /// </summary>
        private void ApplyStandingChange(Interaction interaction)
        {
            // Without a player gang there is no standing to change.
            GangId pSideId = PedQuery.GetPlayerGang(config);

            if (pSideId == GangId.None)
                return;

            // Backing down always costs 4 standing and ends the method, so no gain is checked in
            // that case.
            if (interaction.PlayerBackedDown)
            {
                economyService.AdjustCurrentPlayerStanding(pSideId.Ref, -4f, StringTable.LB());
                return;
            }

            bool playerLeadsSideA = interaction.LeaderA != null && interaction.LeaderA.Exists() && interaction.LeaderA.IsPlayer;
            bool playerLeadsSideB = interaction.LeaderB != null && interaction.LeaderB.Exists() && interaction.LeaderB.IsPlayer;

            // A gain needs the interaction to have reached combat with the player as leader of one
            // side.
            if (!interaction.EverInCombat || (!playerLeadsSideA && !playerLeadsSideB))
                return;
            
            // The rival side is the side the player doesn't lead. If the player leads side A, side
            // B's leader and allies are checked.
            bool rivalAlive = playerLeadsSideA
                ? HasLiveGangMember(interaction.LeaderB, interaction.AlliesB)
                : HasLiveGangMember(interaction.LeaderA, interaction.AlliesA);

            // The gain of 2 applies only when no member of the rival side is still alive.
            if (!rivalAlive)
                economyService.AdjustCurrentPlayerStanding(pSideId.Ref, 2f, StringTable.Lb());
   
        }

        /// <summary>
        /// The leader is checked first. A null ally list counts as no live ally, and null allies or
        /// peds are skipped.
        /// </summary>
        private static bool HasLiveGangMember(Ped leader, IEnumerable<Ally> allies)
        {
            if (leader != null && leader.Exists() && leader.IsAlive)
                return true;

            return allies != null && allies.Any(a => a?.Ped != null && a.Ped.Exists() && a.Ped.IsAlive);
        }

        /// <summary>
        /// True when this gang has the territory group type and the territory engine lets it own territory.
        /// </summary>
        private bool CanGangHoldTerritory(GangId gangId)
        {
            // Uses the same profile and group type test as HasGangGroupType, and also rejects
            // None. It then asks the territory engine, which counts as allowed when territory is
            // null.
            return gangId != GangId.None
                && config?.GangLoadouts != null
                && config.GangLoadouts.TryGetValue(gangId, out var profile)
                && profile != null
                && string.Equals(profile.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase)
                && (territory?.CanOwnTerritory(gangId) ?? true);
        }

        /// <summary>
        /// The economy and the defender event are handled first, so they run even when faction SMS
        /// is off or the player is on neither side.
        /// </summary>
        private void NotifySpotFlipped(GangId from, GangId to, string territory)
        {
            economyService?.OnSpotFlipped(from, to, territory);
            this.NotifyDefenderNearby(from, to, territory);
            
            if (!config.FactionSmsEnabled) return ;
            if (config.PlayerGangAffiliations == null || config.PlayerGangAffiliations.Count == 0) return;
            // If the player is tied to both gangs, the won side takes precedence in each choice
            // below.
            bool lostSide = config.PlayerGangAffiliations.Contains(from);
            bool wonSide  = config.PlayerGangAffiliations.Contains(to);
            if (!lostSide && !wonSide) return;

            // The first affiliation's profile provides the message lists, the sender name and the
            // icon, whichever side the player is on.
            GangId primary = config.PlayerGangAffiliations[0];
            
            if (!config.GangLoadouts.TryGetValue(primary, out var profile)) return;

            // The won or lost message lists are chosen by outcome; ResolveLocalizedList receives
            // the per-language map and the plain list.
            var list = this.ResolveLocalizedList(wonSide ? profile.SmsFriendlyWonMessagesByLanguage : profile.SmsFriendlyLostMessagesByLanguage, wonSide ? profile.SmsFriendlyWonMessages : profile.SmsFriendlyLostMessages);
            if (list == null || list.Count == 0) return;

            // The key passed to PickVariant is built from the outcome and the primary gang.
            string message = DialogueQueue.PickVariant(list, random, StringTable.LC() + (wonSide ? StringTable.LD() : StringTable.Lc()) + StringTable.FA() + primary.ToString());

            // The counterparty gang the message is about
            GangId other = wonSide ? from : to;

            string language = LocalizationUtils.Normalize(config?.EffectiveFactionSmsLanguage);
            // When the other gang has no profile, a StringTable fallback string is used as the
            // tag.
            string otherTag = config.GangLoadouts.TryGetValue(other, out var otherProfile)
                ? otherProfile.RefName : StringTable.Ld();
            otherTag = JoinStrings(otherTag, language);

            string location = DescribeSpot(territory);
            string product = this.GetSpotProductName(territory);
            string locationDescription = this.DescribeSpotWithZone(territory);

            // A negative window is clamped to 0, which sends the message at once instead of
            // queuing it.
            int throttleMs = Math.Max(0, config.FactionSmsTerritoryBatchWindowMs);
            if (throttleMs > 0)
            {
                // Defer to a short debounced send so a burst of flips doesn't turn into a flood of messages
                this.QueueSmsBatch(wonSide ? StringTable.LD() : StringTable.Lc(), wonSide, primary, other, profile, otherTag, location, locationDescription, product, message, Game.GameTime + throttleMs);
                return;
            }

            // Placeholders are replaced in a fixed order. A null product name falls back to
            // GetDefaultSmsSender.
            string body = message
                .Replace(StringTable.LE(), otherTag)
                .Replace(StringTable.Le(), location)
                .Replace(StringTable.LF(), locationDescription)
                .Replace(StringTable.Lf(), product ?? GetDefaultSmsSender());
            this.SendNotification(profile.RefName, body, profile.NotifyIcon);
        }

        /// <summary>
        /// Sends an SMS only when the winner is one of the player's gangs. As in NotifySpotFlipped,
        /// the economy hook runs before the SMS checks.
        /// </summary>
        private void NotifySpotDefended(GangId winner, GangId loser, string territory)
        {           
            economyService?.OnSpotDefended(winner, loser, territory);
            if (!config.FactionSmsEnabled) return;
            if (config.PlayerGangAffiliations == null || !config.PlayerGangAffiliations.Contains(winner)) return;

            GangId primary = config.PlayerGangAffiliations[0];
            if (!config.GangLoadouts.TryGetValue(primary, out var profile)) return;

            // If the profile has no held messages, the won messages are used instead.
            var list = this.ResolveLocalizedList(profile.SmsFriendlyHeldMessagesByLanguage, profile.SmsFriendlyHeldMessages);
            if (list == null || list.Count == 0)
                list = this.ResolveLocalizedList(profile.SmsFriendlyWonMessagesByLanguage, profile.SmsFriendlyWonMessages);
            if (list == null || list.Count == 0) return;

            string message = DialogueQueue.PickVariant(list, random, StringTable.LG() + primary.ToString());

            // The rival that just lost the contested spot
            string language = LocalizationUtils.Normalize(config?.EffectiveFactionSmsLanguage);
            // As in NotifySpotFlipped, a loser with no profile gets the fallback tag.
            string otherTag = config.GangLoadouts.TryGetValue(loser, out var otherProfile)
                ? otherProfile.RefName : StringTable.Ld();
            otherTag = JoinStrings(otherTag, language);

            string spotLoc = DescribeSpot(territory);
            string product = this.GetSpotProductName(territory);
            string spotDestination = this.DescribeSpotWithZone(territory);

            int throttleMs = Math.Max(0, config.FactionSmsTerritoryBatchWindowMs);
            if (throttleMs > 0)
            {
                // This batch is queued with wonSide false, so it uses the same batch key as a loss
                // against the same gang. A later loss can then replace its outcome and template.
                this.QueueSmsBatch(StringTable.Lg(), false, primary, loser, profile, otherTag, spotLoc, spotDestination, product, message, Game.GameTime + throttleMs);
                return;
            }

            string body = message
                .Replace(StringTable.LE(), otherTag)
                .Replace(StringTable.Le(), spotLoc)
                .Replace(StringTable.LF(), spotDestination)
                .Replace(StringTable.Lf(), product ?? GetDefaultSmsSender());
            this.SendNotification(profile.RefName, body, profile.NotifyIcon);
        }

        /// <summary>
        /// Fallback text chosen by the normalized SMS language.
        /// </summary>
        private string GetDefaultSmsSender()
        {
            // Returns one of two StringTable strings, chosen by whether the normalized SMS
            // language equals StringTable.LH().
            string lang = LocalizationUtils.Normalize(config?.EffectiveFactionSmsLanguage);
            return lang == StringTable.LH()
                ? StringTable.LI()
                : StringTable.Lh();
        }

        /// <summary>
        /// Starts an event at the flipped spot with a nearby member of the gang that lost it.
        /// </summary>
        private void NotifyDefenderNearby(GangId from, GangId to, string territory)
        {
            // Exits when there is no gang registry, no winning gang, or no stored spot for the
            // territory.
            if (gangRegistry == null || to == GangId.None) return;
            var spot = GangSpotStore.GetSpot(territory);
            if (spot == null)   return;

            Vector3 center = spot.GetCenter();

            // The leader picked is the first ped in the list from the losing gang, not the nearest
            // one.
            var lead = PedQuery.GetNearbyPeds(center, 25f)
                .FirstOrDefault(p => GetPedGang(p) == from);
            if (lead == null) return;

            gangRegistry.StartEventWithOptions(StringTable.dF(), center, null, lead, false, StringTable.Li(), null);
        }

        /// <summary>
        /// Debounced stage for territory win/loss bursts, grouped by primary gang, counterparty and outcome.
        /// </summary>
        private void QueueSmsBatch(string outcome, bool wonSide, GangId primary, GangId other, GangProfile profile, string otherTag, string location, string locationDescription, string product, string messageTemplate, int sendAfterTimeMs)
        {
            // Every non-win outcome uses the same bucket, so losses and defences against the same
            // gang are merged into one batch.
            string bucket  = wonSide ? StringTable.LD() : StringTable.LJ();
            string batchKey = primary.ToString() + StringTable.TextSlot2() + other.ToString() + StringTable.TextSlot2() + bucket;
            if (!pendingSmsBatches.TryGetValue(batchKey, out var batch))
            {
                // GangLimit fields hold the batch: Name is the outcome, IsLocked is wonSide,
                // Description is the sender, Prefix is the icon, Body is the tag, Caption is the
                // place text, Note is the product, Suffix is the template, and Priority is the
                // send time.
                batch = new GangLimit
                {
                    Name                        = outcome,
                    IsLocked                    = wonSide,
                    Description                 = profile.RefName,
                    Prefix                      = profile.NotifyIcon,
                    Body                        = otherTag,
                    Caption                     = locationDescription,
                    Note                        = product,
                    Suffix                      = messageTemplate,
                    Priority                    = sendAfterTimeMs
                };
                pendingSmsBatches[batchKey] = batch;
            }
            else
            {
                // Each new event pushes the send time to the latest one. Flips at 10000 and 12000
                // with a 5000 window give one send at 17000.
                batch.Priority = Math.Max(batch.Priority, sendAfterTimeMs);

                // A loss outcome replaces the stored outcome and template once and then stays;
                // other outcomes never replace a stored loss.
                if (string.Equals(outcome, StringTable.Lc(), StringComparison.OrdinalIgnoreCase) && !string.Equals(batch.Name, StringTable.Lc(), StringComparison.OrdinalIgnoreCase))
                {
                    batch.Name = outcome;
                    batch.Suffix = messageTemplate;
                }
            }

            // Retries counts every event merged into the batch, the first one included.
            batch.Retries++;
            // Spot names are collected once each, ignoring case, and blank names are skipped. The
            // tag, place text and product keep their first values.
            if (!string.IsNullOrWhiteSpace(location) && !batch.Lines.Any(n => n.Equals(location, StringComparison.OrdinalIgnoreCase)))
                batch.Lines.Add(location);
        }

        private void FlushSmsBatches()
        {
            if (pendingSmsBatches.Count == 0)
                return;

            // If SMS got turned off mid-window, silently drop the queue
            if (!(config?.FactionSmsEnabled ?? true))
            {
                pendingSmsBatches.Clear();
                return;
            }

            int now = Game.GameTime;
            // Ready keys are collected into a list first, so removing entries inside the loop is
            // safe.
            var readyKeys = pendingSmsBatches
                .Where(kv => now >= kv.Value.Priority)
                .Select(kv => kv.Key)
                .ToList();

            foreach (string key in readyKeys)
            {
                if (!pendingSmsBatches.TryGetValue(key, out var batch))
                    continue;

                // Each batch is removed before it is sent, so it is sent only once.
                pendingSmsBatches.Remove(key);
                this.SendNotification(batch.Description, BuildMessage(batch), batch.Prefix);
            }
        }
    }
}
