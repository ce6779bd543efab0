/*
 * Runs a stun-gun takedown for one follower ped against one target, as a state driven by OnEnter,
 * then repeated Process calls, then OnExit. Each tick, Process works through a fixed chain of
 * checks: target alive, stun gun in hand, target in range and in sight, target stunned, then how a
 * pending shot is going. Nearly every branch returns early, so usually only one step acts per
 * tick. The boolean fields carry the phase from tick to tick and are cleared together whenever the
 * follower goes back to approaching or a shot ends. IsDone is set when the target is missing or
 * dead, or by FinishStunned once the stun wears off.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace Interactions
{
    // Stun-gun takedown: the follower equips the stun gun, closes in on the target
    // until it is within range and in sight, fires, and finishes once the target
    // has been stunned.
    internal class SuspectCombatState : StateBase
    {
        public override string DisplayName => StringTable.SuspectCombatDisplayName();
        public override Color DebugColor => Color.Yellow;

        private Ped targetPed;
        private Config cfg;
        private bool isStunGunEquipped;
        /// <summary>
        /// True from the moment the shoot task is issued until the shot completes, times out or is
        /// aborted; while it is set, the approach and reposition branches are skipped.
        /// </summary>
        private bool isFiring;
        /// <summary>
        /// awaitingShot, shotStartTime, shotFired and weaponWasNotReady together track one shot;
        /// they are only meaningful while isFiring is true.
        /// </summary>
        private bool awaitingShot;
        private int shotStartTime;
        private bool shotFired;
        private bool weaponWasNotReady;
        /// <summary>
        /// Makes the bystander-disarm roll happen at most once per state instance, on the first
        /// firing decision.
        /// </summary>
        private bool aggressionRolled;
        private bool isAimingAtRagdoll;
        /// <summary>
        /// Set once a stun has been seen; after that, the first tick on which the stun check fails
        /// ends the state through FinishStunned.
        /// </summary>
        private bool isTargetStunned;
        private bool isAimingAtStunned;
        /// <summary>
        /// Passed by ref to ApplyTacticalPositioning, so that call can move it forward; it starts
        /// at 0, so the first approach tick repositions at once.
        /// </summary>
        private int lastCombatSetupTime;
        /// <summary>
        /// Throttles the pending-weapon log to at most one entry every 2000 ms of game time.
        /// </summary>
        private int nextWeaponLogTime;
        private bool hasLoggedEngageDiagnostics;
        private int aggressionChance;
        private float crowdRadius = 25f;
        /// <summary>
        /// Seeded from a fresh Guid hash rather than the clock; it drives the speech choices and
        /// the aggression roll.
        /// </summary>
        private Random random = new Random(Guid.NewGuid().GetHashCode());

        // How close the follower must be before it fires.
        private const float EngageDistance = 8.0f;

        public SuspectCombatState(Ped ped, int duration, Ped target, Config config, int aggressionPercent = 0, float crowdSearchRadius = 25f) : base(ped, duration)
        {
            targetPed = target;
            cfg = config;
            // Clamps the chance to 0..100, so 150 becomes 100 and -5 becomes 0; crowdSearchRadius
            // is stored without any check.
            aggressionChance = Math.Max(0, Math.Min(100, aggressionPercent));
            crowdRadius = crowdSearchRadius;
        }

        public override void OnEnter()
        {
            Status = StringTable.SuspectCombatEnterStatus();

            // Blocking events keeps ambient reactions from overriding the aim and shoot tasks this
            // state issues.
            BlockPermanentEventsForState();

            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            // Weapon switching stays off for the whole state so the stun gun stays selected;
            // OnExit turns it back on.
            Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, Ped.Handle, false);

            if (!Ped.Weapons.HasWeapon(WeaponHash.StunGun))
            {
                // The stun gun is only given, with 10 ammo, when the ped lacks one; an existing
                // stun gun is kept as it is.
                Ped.Weapons.Give(WeaponHash.StunGun, 10, true, true);
            }
            Ped.Weapons.Select(WeaponHash.StunGun);
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)WeaponHash.StunGun, true);

            string[] announcements = {
                StringTable.CombatAnnounceSpeech1(),
                StringTable.CombatAnnounceSpeech2(),
                StringTable.CombatAnnounceSpeech3()
            };
            // Picks one of the three announcement lines at random, each with equal chance.
            string selectedAnnouncement = announcements[random.Next(announcements.Length)];
            PedSpeech.PlaySpeech(Ped, selectedAnnouncement, StringTable.SpeechParams());
            DebugUtils.Log(cfg, string.Format(StringTable.SuspectCombatEnterLog(), Ped.Handle, targetPed.Handle) +
                               string.Format(StringTable.DistanceLog(), Ped.Position.DistanceTo(targetPed.Position)) +
                               string.Format(StringTable.WeaponLog(), Ped.Weapons.Current.Hash, Ped.Weapons.HasWeapon(WeaponHash.StunGun)) +
                               string.Format(StringTable.TargetStateLog(), targetPed.IsRagdoll, Function.Call<bool>(Hash.IS_PED_GETTING_UP, targetPed.Handle)));
        }

        public override void Process()
        {
            // Checked first on every tick; ending here skips FinishStunned, so no stunned speech
            // plays and no ragdoll is forced.
            if (targetPed == null || !targetPed.Exists() || targetPed.IsDead)
            {
                IsDone = true;
                return;
            }

            float distance = Ped.Position.DistanceTo(targetPed.Position);

            // Nothing happens until the stun gun is actually in hand.
            if (!isStunGunEquipped)
            {
                // The selection from OnEnter can take several ticks to show in Weapons.Current;
                // until it does, Process selects again and returns without moving or firing.
                if (Ped.Weapons.Current.Hash == WeaponHash.StunGun)
                {
                    isStunGunEquipped = true;
                    DebugUtils.Log(cfg, string.Format(StringTable.StunGunEquippedLog(), Ped.Handle, targetPed.Handle));
                }
                else
                {
                    if (Game.GameTime > nextWeaponLogTime)
                    {
                        DebugUtils.Log(cfg, string.Format(StringTable.StunGunPendingLog(), Ped.Handle, Ped.Weapons.Current.Hash) +
                                           string.Format(StringTable.HasStunGunLog(), Ped.Weapons.HasWeapon(WeaponHash.StunGun)));
                        nextWeaponLogTime = Game.GameTime + 2000;
                    }
                    Ped.Weapons.Select(WeaponHash.StunGun);
                    return;
                }
            }

            // Out of range: keep closing in.
            if (!isFiring && distance > EngageDistance)
            {
                // Positioning is only issued when game time has passed lastCombatSetupTime, so
                // calls are spaced out rather than repeated every tick.
                if (Game.GameTime > lastCombatSetupTime)
                {
                    DebugUtils.Log(cfg, string.Format(StringTable.ApproachingTargetLog(), Ped.Handle, targetPed.Handle, distance));
                    CombatUtils.ApplyTacticalPositioning(cfg, Ped, targetPed,
                        false, true, ref lastCombatSetupTime,
                        StringTable.SuspectCombatPositioningTag(), TacticalConfig.CopAggressive);
                }
                // Clearing the aim flags here means that when the target is next reachable, a
                // fresh aim task is issued instead of relying on an old one.
                isAimingAtRagdoll = false;
                isTargetStunned = false;
                isAimingAtStunned = false;
                return;
            }

            // Line of sight is only queried once the ped is within range, or is already firing,
            // because the approach branch returns first.
            bool hasLineOfSight = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, Ped.Handle, targetPed.Handle, 17);

            // In range but no clear line of sight: keep repositioning.
            if (!isFiring && distance <= EngageDistance && !hasLineOfSight)
            {
                if (Game.GameTime > lastCombatSetupTime)
                {
                    DebugUtils.Log(cfg, string.Format(StringTable.ApproachNoLineOfSightLog(), Ped.Handle, targetPed.Handle) +
                                       string.Format(StringTable.DistanceSuffixLog(), distance));
                    CombatUtils.ApplyTacticalPositioning(cfg, Ped, targetPed,
                        false, true, ref lastCombatSetupTime,
                        StringTable.SuspectCombatPositioningTag(), TacticalConfig.CopAggressive);
                }
                isAimingAtRagdoll = false;
                isTargetStunned = false;
                isAimingAtStunned = false;
                return;
            }

            bool isStunned = targetPed.IsBeingStunned;
            // Getting up is read on every tick, since it is what separates an ongoing stun from
            // one that is ending.
            bool isGettingUp = Function.Call<bool>(Hash.IS_PED_GETTING_UP, targetPed.Handle);

            // Target is stunned: hold aim on it until the stun wears off.
            if (isStunned && !(isTargetStunned && isGettingUp))
            {
                // Enters while the stun holds, unless a stun was already noted and the target is
                // now getting up. Example: on tick 1 the target is stunned, so the ped aims; on a
                // later tick the target is still flagged stunned but getting up, so control falls
                // through to FinishStunned.
                isTargetStunned = true;
                shotFired = true;
                if (!isAimingAtStunned)
                {
                    isAimingAtStunned = true;
                    // Issued once per stun, guarded by isAimingAtStunned, with -1 as the duration
                    // so the aim holds until tasks are cleared.
                    Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, Ped.Handle, targetPed.Handle, -1, false);
                    Status = StringTable.AimingAtStunnedStatus();
                    DebugUtils.Log(cfg, string.Format(StringTable.AimingAtStunnedLog(), Ped.Handle, targetPed.Handle) +
                                       string.Format(StringTable.RagdollSuffixLog(), targetPed.IsRagdoll));
                }
                return;
            }

            if (isTargetStunned)
            {
                // Reached only after a stun was seen and the check above failed, meaning the stun
                // is over or the target is getting up; this always ends the state.
                FinishStunned(isStunned);
                return;
            }

            // Lost range or sight while firing: abort the shot.
            if (isFiring && (distance > EngageDistance || !hasLineOfSight))
            {
                // This check comes before the shot tracking, so leaving range or losing sight
                // mid-shot drops the shot at once; with all flags cleared, the next tick returns
                // to approaching.
                Ped.Task.ClearAll();
                isFiring = false;
                awaitingShot = false;
                shotFired = false;
                weaponWasNotReady = false;
                isAimingAtRagdoll = false;
                isTargetStunned = false;
                isAimingAtStunned = false;
                Status = !hasLineOfSight ? StringTable.LostLineOfSightStatus() : StringTable.OutOfRangeStatus();
                DebugUtils.LogDetailed(cfg, string.Format(StringTable.FiringAbortedLog(), Ped.Handle, targetPed.Handle) +
                                           string.Format(StringTable.FiringAbortedDetailLog(), distance, hasLineOfSight));
                return;
            }

            if (isFiring)
            {
                bool weaponReady = Function.Call<bool>(Hash.IS_PED_WEAPON_READY_TO_SHOOT, Ped.Handle);
                // Reads both the managed property and the native, and treats either one as
                // shooting.
                bool shooting = Ped.IsShooting || Function.Call<bool>(Hash.IS_PED_SHOOTING, Ped.Handle);

                // A shot counts as fired once the ped is seen shooting, or once the
                // weapon went not-ready and became ready again.
                if (awaitingShot)
                {
                    // Example trace: one tick sees the weapon not ready, so weaponWasNotReady is
                    // set; a later tick sees it ready again, so shotFired is set even if shooting
                    // was never caught.
                    if (shooting)
                    {
                        shotFired = true;
                    }
                    else if (!weaponReady && !weaponWasNotReady)
                    {
                        weaponWasNotReady = true;
                    }
                    else if (weaponWasNotReady && weaponReady)
                    {
                        shotFired = true;
                    }
                }

                // A shot finishes only once the weapon is ready and the ped has stopped shooting.
                // Everything is reset, so the next tick can fire again if the target is still up
                // and not stunned.
                if (awaitingShot && shotFired && weaponReady && !shooting)
                {
                    awaitingShot = false;
                    shotFired = false;
                    weaponWasNotReady = false;
                    isFiring = false;
                    isAimingAtRagdoll = false;
                    isTargetStunned = false;
                    isAimingAtStunned = false;
                    Status = StringTable.ShotCompleteStatus();
                    DebugUtils.Log(cfg, string.Format(StringTable.ShotCompleteLog(), Ped.Handle, targetPed.Handle) + StringTable.ShotCompleteSuffix());
                    return;
                }

                // The timeout only applies while no shot has been detected. Example: if
                // shotStartTime is 10000, the task is cleared on the first tick where GameTime is
                // above 10800.
                if (awaitingShot && !shotFired && Game.GameTime - shotStartTime > 800)
                {
                    Ped.Task.ClearAll();
                    awaitingShot = false;
                    isFiring = false;
                    weaponWasNotReady = false;
                    isAimingAtRagdoll = false;
                    isTargetStunned = false;
                    isAimingAtStunned = false;
                    Status = StringTable.ShotTimeoutStatus();
                    DebugUtils.Log(cfg, string.Format(StringTable.ShotTimeoutLog(), Ped.Handle, targetPed.Handle) +
                                       string.Format(StringTable.ShotTimeoutElapsedLog(), Game.GameTime - shotStartTime));
                    return;
                }
            }

            // Reached only when the ped is not firing, or is firing and still waiting for its shot
            // to finish; the ragdoll and fire branches below both require !isFiring.
            bool isRagdoll = Function.Call<bool>(Hash.IS_PED_RAGDOLL, targetPed.Handle);

            // Target is on the ground: aim and wait instead of firing.
            if (!isFiring && hasLineOfSight && distance <= EngageDistance && isRagdoll)
            {
                // A downed target gets an aim task only once; after that, the ped waits without
                // firing until the target is up or stunned.
                if (!isAimingAtRagdoll)
                {
                    isAimingAtRagdoll = true;
                    DebugUtils.Log(cfg, string.Format(StringTable.AimingAtRagdollLog(), Ped.Handle, targetPed.Handle) +
                                       string.Format(StringTable.DistanceSuffixLog(), distance));
                    Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, Ped.Handle, targetPed.Handle, -1, false);
                    Status = StringTable.AimingAtRagdollStatus();
                }
                return;
            }

            if (!isFiring && hasLineOfSight && distance <= EngageDistance)
            {
                if (!aggressionRolled)
                {
                    // random.Next(100) gives 0..99, so a chance of 30 disarms on values 0..29, a
                    // chance of 0 never does, and a chance of 100 always does.
                    if (aggressionChance > 0 && random.Next(100) < aggressionChance)
                    {
                        DisarmBystanders();
                    }
                    aggressionRolled = true;
                }

                DebugUtils.Log(cfg, string.Format(StringTable.FiringDecisionLog(), Ped.Handle, targetPed.Handle) +
                                   string.Format(StringTable.FiringDecisionDetailLog(), distance, hasLineOfSight, isAimingAtRagdoll, isFiring));
                Status = StringTable.FiringStatus();
                isFiring = true;
                isAimingAtRagdoll = false;
                isTargetStunned = false;
                isAimingAtStunned = false;
                awaitingShot = true;
                // This timestamp is what the 800 ms shot timeout above is measured from.
                shotStartTime = Game.GameTime;
                weaponWasNotReady = false;

                PedSpeech.PlaySpeech(Ped, StringTable.FireWarningSpeech(), StringTable.SpeechParams());
                // Single-shot firing pattern.
                Function.Call(Hash.TASK_SHOOT_AT_ENTITY, Ped.Handle, targetPed.Handle, -1, 1566631136);
                DebugUtils.Log(cfg, string.Format(StringTable.ShootTaskLog(), Ped.Handle, targetPed.Handle) +
                                   string.Format(StringTable.ShootTaskDetailLog(), distance, Function.Call<bool>(Hash.IS_PED_WEAPON_READY_TO_SHOOT, Ped.Handle), hasLineOfSight));

                // The relationship, armed and combat diagnostics are only logged on the first
                // firing decision of this instance.
                if (!hasLoggedEngageDiagnostics)
                {
                    hasLoggedEngageDiagnostics = true;
                    DebugUtils.Log(cfg, string.Format(StringTable.EngageDiagnosticsLog(), Ped.Handle, targetPed.Handle) +
                                       string.Format(StringTable.RelationshipLog(), Function.Call<int>(Hash.GET_RELATIONSHIP_BETWEEN_PEDS, Ped.Handle, targetPed.Handle)) +
                                       string.Format(StringTable.InvincibleLog(), targetPed.IsInvincible) +
                                       string.Format(StringTable.ArmedLog(), Function.Call<bool>(Hash.IS_PED_ARMED, Ped.Handle, 7)) +
                                       string.Format(StringTable.InCombatLog(), Function.Call<bool>(Hash.IS_PED_IN_COMBAT, Ped.Handle, targetPed.Handle)) +
                                       string.Format(StringTable.WantedLog(), Game.Player.Wanted.WantedLevel, targetPed.IsPlayer));
                }
            }
        }

        // The stun has worn off: knock the target over and end the state.
        private void FinishStunned(bool stillStunned)
        {
            // Plays one of three stunned lines at random, chosen the same way as the entry
            // announcement.
            Status = StringTable.TargetStunnedStatus();
            string[] lines = {
                StringTable.StunnedSpeech1(),
                StringTable.StunnedSpeech2(),
                StringTable.StunnedSpeech3()
            };
            PedSpeech.PlaySpeech(Ped, lines[random.Next(lines.Length)], StringTable.SpeechParams());

            // A target that is not already ragdolled is knocked down for 1500 ms, so it is down
            // when the state ends.
            if (!Function.Call<bool>(Hash.IS_PED_RAGDOLL, targetPed.Handle))
            {
                Function.Call(Hash.SET_PED_TO_RAGDOLL, targetPed.Handle, 1500, 1500, 0, true, true, false);
            }

            DebugUtils.Log(cfg, string.Format(StringTable.TargetStunnedLog(), Ped.Handle, targetPed.Handle) +
                               string.Format(StringTable.TargetStunnedDetailLog(), stillStunned, targetPed.IsRagdoll, Function.Call<bool>(Hash.IS_PED_GETTING_UP, targetPed.Handle)) +
                               StringTable.TargetStunnedSuffix());
            IsDone = true;
        }

        // Makes armed non-cop bystanders around the follower drop their weapons.
        private void DisarmBystanders()
        {
            // Searches around the follower, not around the target, within the radius given to the
            // constructor.
            Ped[] nearby = World.GetNearbyPeds(Ped.Position, crowdRadius);
            int disarmed = 0;
            foreach (Ped bystander in nearby)
            {
                // Skips the player, the follower, the target, peds whose type is cop, and unarmed
                // peds; any other living armed ped is made to drop its weapon.
                if (bystander != null && bystander.Exists() && !bystander.IsDead && !bystander.IsPlayer
                    && bystander.Handle != Ped.Handle && bystander.Handle != targetPed.Handle
                    && Function.Call<int>(Hash.GET_PED_TYPE, bystander.Handle) != 6 // 6 = cop
                    && bystander.Weapons.Current.Hash != WeaponHash.Unarmed)
                {
                    Function.Call(Hash.SET_PED_DROPS_WEAPON, bystander.Handle);
                    // The count is only used to decide whether to log and what to log.
                    disarmed++;
                }
            }

            if (disarmed > 0)
            {
                DebugUtils.Log(cfg, string.Format(StringTable.BystandersDisarmedLog(), disarmed, crowdRadius));
            }
        }

        public override void OnExit()
        {
            // Weapon switching is only restored when the ped still exists.
            if (Ped != null && Ped.Exists())
            {
                Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, Ped.Handle, true);
            }
            Ped.Task.ClearAll();
        }
    }
}
