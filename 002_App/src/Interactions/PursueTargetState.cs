/*
 * Runs one ped's pursuit of a target entity, with Process called each tick after OnEnter, and ends
 * the state when the target is gone, is beyond 80 m, or Duration has passed. In a vehicle the
 * driver heads for a road point near the target while far away, then brakes and gets out once
 * close. On foot the ped runs toward a distant target; near a Ped target it switches between a
 * timed forced-aim mode, sidestepping overlapping peds, and CombatUtils.ApplyTacticalPositioning.
 * The ally and nearby lists come from SetBlockingPeds and SetNearbyPeds, and AssignTarget can
 * switch targets mid-pursuit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using GTA.Math;
using System.Drawing;
using InteractV.Runtime;
using InteractV.Models;
using InteractV.Configuration;
using InteractV.Helpers;
using Localization;
using Support;

namespace Interactions
{
    /// <summary>
    /// Pursuit state: chases the target.
    /// </summary>
    internal class PursueTargetState : InteractV.Runtime.StateBase
    {
        /// <summary>
        /// Used only for the random taunt roll and voice choice near the end of Process.
        /// </summary>
        private Random rng = new Random();
        private Entity target;
        private Config cfg;
        /// <summary>
        /// Passed by ref to CombatUtils.ApplyTacticalPositioning, so whatever it stores there
        /// carries over between ticks.
        /// </summary>
        private int lastOrderHandle;
        private string[] voiceNames;
        /// <summary>
        /// Once set, the shooting line in Process does not play again for this state instance.
        /// </summary>
        private bool askedForBacking = false;
        
        private readonly TacticalConfig _tactical;
        private readonly bool _isCloseChaseState;
        /// <summary>
        /// At least 20 m: a StaticTooFarDistance of 25 gives 30 m, while 10 gives only 15 and is
        /// raised to 20.
        /// </summary>
        private readonly float _closeChaseTrigger;
        private const float PedPursuitMaxDistance = 80f;

        /// <summary>
        /// Allies: within 1.5 m of the ped they cancel forced aiming, and they also rule out
        /// sidestep spots.
        /// </summary>
        private readonly List<Ped> _tacticalPeds = new List<Ped>();
        /// <summary>
        /// Nearby peds other than this one; the closest within 2 m is treated as an overlap and
        /// stepped away from.
        /// </summary>
        private readonly List<Ped> _nearbyThreatPeds = new List<Ped>();

        /// <summary>
        /// While true the ped holds TASK_AIM_GUN_AT_ENTITY on the target instead of using the
        /// tactical positioning.
        /// </summary>
        private bool _forcedPursuitMode;
        /// <summary>
        /// Has two uses: while forced mode is on it marks the end of the aim window, and after a
        /// timed exit it marks the end of the cooldown before forced mode may start again.
        /// </summary>
        private int _lastForceLeaveTick;
        private const int FORCE_LEAVE_COOLDOWN_MS = 4000;
        /// <summary>
        /// Lets forced aiming write a log line only when the aimed-at handle changes.
        /// </summary>
        private int _lastForcedTargetHandle;

        /// <summary>
        /// Game time after which the driving task may be sent again; it starts at 0, so the first
        /// eligible tick sends it at once.
        /// </summary>
        private int _lastDrivingTaskTick;
        private const int DRIVING_TASK_INTERVAL_MS = 3000;
        private const float DRIVING_STOP_RANGE = 6f;

        /// <summary>
        /// Set when the stun gun is handed out, so TryRestorePreferredPostCombat knows a re-equip
        /// is still pending.
        /// </summary>
        private bool _preferredWeaponApplied;
        private int _lastWeaponSwitchCheckTick = 0;
        private const int WEAPON_SWITCH_CHECK_INTERVAL_MS = 500;
        private const float NEARBY_SHOOTING_RADIUS = 40f;
        private readonly string _preferredWeapon;

        /// <summary>
        /// True while a long-range task (on-foot go-to or vehicle chase) is in effect; the first
        /// close-range tick on foot clears tasks once and resets it.
        /// </summary>
        private bool _isMaintainingCloseChase = false;

        /// <summary>
        /// Earliest game time for the next sidestep order; orders are spaced 1500 ms apart.
        /// </summary>
        private int _lastTacticalPositioningTick;

        public override string DisplayName => StringTable.Cjb();
        public override System.Drawing.Color DebugColor => System.Drawing.Color.DarkRed;
        public override bool IsBlocking => false;

        /// <summary>
        /// A null tactical config falls back to TacticalConfig.CopAggressive; a null or empty
        /// preferredWeapon makes OnEnter use the configured weapon distribution instead.
        /// </summary>
        public PursueTargetState(Ped ped, int duration, Entity target, Config cfg, string[] voices = null, string preferredWeapon = null, TacticalConfig tactical = null, bool isCloseChaseState = false) : base(ped, duration)
        {
            _tactical = tactical ?? TacticalConfig.CopAggressive;
            _isCloseChaseState = isCloseChaseState;
            _closeChaseTrigger = Math.Max(20f, _tactical.StaticTooFarDistance + 5f);

            this.target = target;
            this.cfg = cfg;
            this.voiceNames = voices;
            this._preferredWeapon = preferredWeapon;
        }

        /// <summary>
        /// Replaces the ally list with the live, non-null peds passed in; null just empties it.
        /// Entries can die later, so every user checks Exists and IsDead again.
        /// </summary>
        public void SetBlockingPeds(IEnumerable<Ped> allies)
        {
            _tacticalPeds.Clear();
            if (allies != null)
            {
                foreach (var p in allies)
                {
                    if (p != null && p.Exists() && !p.IsDead)
                    {
                        _tacticalPeds.Add(p);
                    }
                }
            }
        }

        /// <summary>
        /// Works like SetBlockingPeds but also drops this state's own ped by handle, so it never
        /// counts as overlapping itself.
        /// </summary>
        public void SetNearbyPeds(IEnumerable<Ped> enemies)
        {
            _nearbyThreatPeds.Clear();
            if (enemies != null)
            {
                foreach (var p in enemies)
                {
                    if (p != null && p.Exists() && !p.IsDead && p.Handle != Ped.Handle)
                    {
                        _nearbyThreatPeds.Add(p);
                    }
                }
            }
        }

        /// <summary>
        /// A null or missing ped is ignored and the old target kept. If forced aiming is active and
        /// the new ped is in clear view, the aim task is sent at once and the running aim window is
        /// kept; otherwise both mode flags are cleared, so the next Process re-evaluates, and a far
        /// target gets a new go-to task.
        /// </summary>
        public void AssignTarget(Ped p)
        {
            if (p == null || !p.Exists())
            {
                return;
            }
            target = p;

            bool hasClearLineOfSight = GTA.Native.Function.Call<bool>(GTA.Native.Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, Ped.Handle, p.Handle, 17);
            
            if (_forcedPursuitMode && hasClearLineOfSight) {
                GTA.Native.Function.Call(GTA.Native.Hash.TASK_AIM_GUN_AT_ENTITY, Ped.Handle, p.Handle, -1, false);
                _lastForcedTargetHandle = p.Handle;

                DebugUtils.Log(cfg, string.Format(StringTable.CjC(), Ped.Handle, Ped.Position, p.Handle));
                return;
            }
            
            _forcedPursuitMode = false;
            _isMaintainingCloseChase = false;
        }

        /// <summary>
        /// Returns the Handle of the current target (0 if None).
        /// </summary>
        public int GetTargetHandle() => target?.Exists() == true ? target.Handle : 0;

        /// <summary>
        /// Only peds whose gang profile RefName matches that StringTable entry (case-insensitive)
        /// get the stun gun, and only while they are not in combat and nobody nearby is shooting.
        /// </summary>
        private void EquipStunGunIfNeeded()
        {
            if (Ped == null || !Ped.Exists()) return;
            var profile = PedQuery.GetGangProfile(cfg, Ped);
            if (profile == null || !string.Equals(profile.RefName, StringTable.TextSlot330(), System.StringComparison.OrdinalIgnoreCase)) return;

            if (Ped.IsInCombat || IsAnyPursuitNearbyShooting()) return;

            Ped.Weapons.Give(WeaponHash.StunGun, 1, true, true);
            // Arms TryRestorePreferredPostCombat to switch back once fighting starts.
            _preferredWeaponApplied = true;
        }

        /// <summary>
        /// Runs at most every 500 ms. When the ped is in combat or any nearby ped is shooting, it
        /// re-equips through PedUtils.EquipWeapon and clears the flag, so the switch back happens
        /// only once.
        /// </summary>
        private void TryRestorePreferredPostCombat()
        {
            if (!_preferredWeaponApplied || Ped == null || !Ped.Exists()) return;
            if (Game.GameTime < _lastWeaponSwitchCheckTick) return;
            _lastWeaponSwitchCheckTick = Game.GameTime + WEAPON_SWITCH_CHECK_INTERVAL_MS;

            if (!Ped.IsInCombat && !IsAnyPursuitNearbyShooting()) return;

            _preferredWeaponApplied = false;
            InteractV.Helpers.PedUtils.EquipWeapon(cfg, Ped, true);
            InteractV.Helpers.DebugUtils.Log(cfg, string.Format(StringTable.Cjc(), Ped.Handle));
        }

        /// <summary>
        /// Counts any living ped the 40 m query returns that is shooting, whatever its side, so
        /// allies firing also count.
        /// </summary>
        private bool IsAnyPursuitNearbyShooting()
        {
            var nearby = World.GetNearbyPeds(Ped.Position, NEARBY_SHOOTING_RADIUS);
            foreach (var p in nearby)
            {
                if (p != null && p.Exists() && !p.IsDead && p.IsShooting)
                    return true;
            }
            return false;
        }

        public override void OnEnter()
        {
            // 1. Equip preferred weapon immediately if one was given
            if (!string.IsNullOrEmpty(_preferredWeapon))
            {
                // Resolve the weapon hash natively from its name
                uint weaponHashKey = (uint)GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_HASH_KEY, _preferredWeapon);
                // Gives 9999 rounds of the named weapon; the hash comes from GET_HASH_KEY on the
                // given name.
                Ped.Weapons.Give((WeaponHash)weaponHashKey, 9999, true, true);
            }
            else
            {
                // Fallback to the configured weapon distribution if no default was provided
                InteractV.Helpers.PedUtils.EquipWeapon(cfg, Ped, false);
                // The stun gun check runs only on the fallback path, so an explicit
                // preferredWeapon is never replaced by it.
                EquipStunGunIfNeeded();
            }

            base.BlockPermanentEventsForState();

            // Keep ambient events from overriding the pursuit tasks
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
        }

        public override void Process()
        {
            // Placed before every early return so the weapon switch back is checked on each tick.
            TryRestorePreferredPostCombat();

            if (target == null || !target.Exists()) 
            {
                IsDone = true;
                return;
            }

            // Distance culling: give up when the target goes out of range
            float distToTarget = Ped.Position.DistanceTo(target.Position);
            // Beyond 80 m the state finishes with a status message instead of continuing the
            // chase.
            if (distToTarget > PedPursuitMaxDistance)
            {
                Status = StringTable.CjD();
                IsDone = true;
                return;
            }

            // Pursuit behavior while in a vehicle
            if (Ped.IsInVehicle())
            {
                Vehicle veh = Ped.CurrentVehicle;
                if (veh == null || !veh.Exists())
                {
                    IsDone = true;
                    return;
                }

                // Ensure engine and sirens are active
                if (distToTarget > _closeChaseTrigger)
                {
                    _isMaintainingCloseChase = true;
                    veh.IsEngineRunning = true;
                    veh.IsSirenActive = true;

                    bool isDriver = veh.GetPedOnSeat(VehicleSeat.Driver) == Ped;
                    
                    // Rate limited driving re-assignment
                    if (isDriver && Game.GameTime >= _lastDrivingTaskTick)
                    {
                        // The destination is recomputed from the target's current position, and
                        // the order is sent again at most every 3 seconds.
                        _lastDrivingTaskTick = Game.GameTime + DRIVING_TASK_INTERVAL_MS;
                        Vector3 chaseDest = GetChaseDrivingDestination(veh);
                        
                        // DrivingStyle 786599
                        Function.Call(GTA.Native.Hash.TASK_VEHICLE_DRIVE_TO_COORD, Ped.Handle, veh.Handle, chaseDest.X, chaseDest.Y, chaseDest.Z, 
                            18.0f, 0, veh.Model.Hash, 786599, DRIVING_STOP_RANGE, true);
                    }

                    Status = isDriver ? 
                        string.Format(StringTable.CjE(), distToTarget) : 
                        string.Format(StringTable.Cjd(), distToTarget);
                    return;
                }
                else
                {
                    // Brake first, then leave the vehicle once stopped
                    if (veh != null && veh.Exists() && veh.Speed > 1.0f)
                    {
                        // Only the driver can brake; passengers wait here until the vehicle is at
                        // or below 1.0 speed before leaving it.
                        if (veh.GetPedOnSeat(VehicleSeat.Driver) == Ped) {
                            Function.Call(GTA.Native.Hash.TASK_VEHICLE_TEMP_ACTION, Ped.Handle, veh.Handle, 27, 1500);
                        }
                        Status = StringTable.Cje();
                    }
                    else
                    {
                        // Issued every tick while stopped, until the ped is out and the on-foot
                        // logic takes over.
                        Ped.Task.LeaveVehicle(veh, LeaveVehicleFlags.None);
                        Status = StringTable.CjF();
                    }
                    return;
                }
            }

            // Far from the target on foot: run towards it
            if (distToTarget > _closeChaseTrigger && !_isCloseChaseState)
            {
                // The go-to task follows the entity, so it is sent once and not again while the
                // flag stays set.
                if (!_isMaintainingCloseChase)
                {
                    _isMaintainingCloseChase = true;
                    GTA.Native.Function.Call(GTA.Native.Hash.TASK_GO_TO_ENTITY, Ped.Handle, target.Handle, -1, 8.0f, 3.0f, 0, 0);
                }

                Status = string.Format(StringTable.Cjf(), distToTarget);
                return;
            }
            else
            {
                if (_isMaintainingCloseChase)
                {
                    _isMaintainingCloseChase = false;
                    // Clears the long-range task once on coming back inside the trigger distance,
                    // so the close-range tasks below start from a clean slate.
                    Ped.Task.ClearAll();
                }
            }

            // Target is a Ped on foot
            Ped targetPed = target as Ped;
            // Non-Ped targets skip aiming and sidestepping and go straight to taunts and the
            // duration check.
            if (targetPed != null)
            {
                bool hasLineOfSight = GTA.Native.Function.Call<bool>(GTA.Native.Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, Ped.Handle, targetPed.Handle, 17);
                
                // Check for ally collisions and overlaps
                bool hasAllyCollision = false;
                if (_tacticalPeds.Count > 0)
                {
                    foreach (var ally in _tacticalPeds)
                    {
                        if (ally != null && ally.Exists() && !ally.IsDead)
                        {
                            float dFromAlly = Ped.Position.DistanceTo(ally.Position);
                            if (dFromAlly < 1.5f)
                            {
                                hasAllyCollision = true;
                                break;
                            }
                        }
                    }
                }

                // Find the closest overlapping nearby ped to step around
                Ped collidingGangMember = null;
                float minGangDist = float.MaxValue;
                if (_nearbyThreatPeds.Count > 0)
                {
                    foreach (var member in _nearbyThreatPeds)
                    {
                        if (member != null && member.Exists() && !member.IsDead)
                        {
                            float dFromMember = Ped.Position.DistanceTo(member.Position);
                            if (dFromMember < 2.0f && dFromMember < minGangDist)
                            {
                                minGangDist = dFromMember;
                                collidingGangMember = member;
                            }
                        }
                    }
                }
                bool hasGangOverlap = (collidingGangMember != null);

                // 1. Leave the forced aiming mode when conditions no longer hold
                if (_forcedPursuitMode)
                {
                    if (!hasLineOfSight)
                    {
                        _forcedPursuitMode = false;
                        DebugUtils.Log(cfg, string.Format(StringTable.CjG(), Ped.Handle, targetPed.Handle));
                    }
                    else if (hasAllyCollision)
                    {
                        _forcedPursuitMode = false;
                        DebugUtils.Log(cfg, string.Format(StringTable.Cjg(), Ped.Handle));
                    }
                    else if (hasGangOverlap)
                    {
                        _forcedPursuitMode = false;
                        DebugUtils.LogState(cfg, string.Format(StringTable.CjH(), Ped.Handle), string.Format(StringTable.Cjh(), Ped.Handle, collidingGangMember.Handle, minGangDist));
                    }
                    else
                    {
                        if (Game.GameTime < _lastForceLeaveTick)
                        {
                            // Sent again every tick while the window is open, which keeps the aim
                            // on the target.
                            GTA.Native.Function.Call(GTA.Native.Hash.TASK_AIM_GUN_AT_ENTITY, Ped.Handle, targetPed.Handle, -1, false);
                            if (_lastForcedTargetHandle != targetPed.Handle)
                            {
                                DebugUtils.Log(cfg, string.Format(StringTable.CjI(), Ped.Handle, Ped.Position, targetPed.Handle));
                                _lastForcedTargetHandle = targetPed.Handle;
                            }

                            Status = string.Format(StringTable.Cji(), targetPed.Handle);
                            return;
                        }
                        else
                        {
                            _forcedPursuitMode = false;
                            // Example: a timer exit at 10000 ms blocks re-entry until 14000 ms.
                            _lastForceLeaveTick = Game.GameTime + FORCE_LEAVE_COOLDOWN_MS;

                            DebugUtils.Log(cfg, string.Format(StringTable.CjJ(), Ped.Handle, targetPed.Handle, distToTarget));
                        }
                    }
                }

                // 2. Log overlaps, or enter forced aiming mode inside the ideal zone
                if (hasGangOverlap)
                {
                    DebugUtils.LogState(cfg, string.Format(StringTable.CjH(), Ped.Handle), string.Format(StringTable.Cjj(), Ped.Handle, collidingGangMember.Handle, minGangDist));
                }
                else
                {
                    // With StaticTooCloseDistance 3 and StaticIdealDistance 8, forced aiming can
                    // start at distances from 3 to 9 m. An exit in step 1 can't trigger re-entry
                    // in the same tick, because each exit either leaves a blocking condition or
                    // pushes the tick into the future.
                    float backOffThreshold = _tactical.StaticIdealDistance + 1.0f;
                    if (!_forcedPursuitMode && hasLineOfSight && !hasAllyCollision && Game.GameTime >= _lastForceLeaveTick &&
                        distToTarget >= _tactical.StaticTooCloseDistance && distToTarget <= backOffThreshold)
                    {
                        _forcedPursuitMode = true;
                        _lastForceLeaveTick = Game.GameTime + FORCE_LEAVE_COOLDOWN_MS;
                        _lastForcedTargetHandle = targetPed.Handle;
                        
                        GTA.Native.Function.Call(GTA.Native.Hash.TASK_AIM_GUN_AT_ENTITY, Ped.Handle, targetPed.Handle, -1, false);
                        
                        DebugUtils.Log(cfg, string.Format(StringTable.CjK(), Ped.Handle, Ped.Position, targetPed.Handle, distToTarget, _tactical.StaticIdealDistance));
                        Status = string.Format(StringTable.Cjk(), targetPed.Handle);
                        return;
                    }
                }

                // 3. Step aside from an overlapping ped while aiming at the target
                if (hasGangOverlap && Game.GameTime >= _lastTacticalPositioningTick)
                {
                    // The throttle is set even when no free spot turns up, so a boxed-in ped tries
                    // again after 1.5 seconds.
                    _lastTacticalPositioningTick = Game.GameTime + 1500;
                    
                    Vector3 tacticalPos = GetGangOverlapSafeSidestepDestination(collidingGangMember, targetPed);
                    // An unchanged position is how the sidestep helper signals that it found no
                    // free spot; in that case the tactical positioning below runs instead.
                    if (tacticalPos != Ped.Position)
                    {
                        GTA.Native.Function.Call(GTA.Native.Hash.TASK_GO_TO_COORD_WHILE_AIMING_AT_ENTITY, Ped.Handle, tacticalPos.X, tacticalPos.Y, tacticalPos.Z, targetPed.Handle, _tactical.SpacingSpeed, false, 0.1f, 4.0f, true, 0,
                            false, unchecked((int)0xC6EE6B4C), -1); // FiringPattern FullAuto
                        
                        DebugUtils.LogState(cfg, string.Format(StringTable.CjL(), Ped.Handle, collidingGangMember.Handle), string.Format(StringTable.Cjl(), Ped.Handle, collidingGangMember.Handle, minGangDist, tacticalPos));
                        Status = string.Format(StringTable.CjM(), collidingGangMember.Handle);
                        return;
                    }
                }

                // Tactical role-specific behaviors (Marksman and Melee)
                CombatUtils.ApplyTacticalPositioning(cfg, Ped, targetPed, false, true, ref lastOrderHandle, StringTable.Cjm(), _tactical);
            }

            // Taunts
            if (voiceNames != null && rng.Next(0, 1000) < 10)
            {
                var v = voiceNames[rng.Next(voiceNames.Length)];
                PedSpeech.PlaySpeech(Ped, v, StringTable.kF());
            }

            // Speak once when the ped starts shooting
            if (!askedForBacking && Ped.IsShooting)
            {
                askedForBacking = true;
                PedSpeech.SpeakBank(Ped, cfg, StringTable.CjN());
            }

            Status = StringTable.Cjn();

            // Ticks that returned early (vehicle, run-up, forced aim, sidestep) never reach this
            // check, so the duration is only tested on ticks that get here.
            if (Game.GameTime - StartTime > Duration)
                IsDone = true;
        }

        // Calculates a safe, non-overlapping tactical coordinate when two peds intersect
        private Vector3 GetGangOverlapSafeSidestepDestination(Ped overlappingMember, Ped target)
        {
            Vector3 away = Ped.Position - overlappingMember.Position;
            away.Z = 0;
            Vector3 sideStep;
            
            // When the two peds almost coincide, the away vector is too short to normalise, so the
            // step goes perpendicular to the line toward the target.
            if (away.Length() < 0.05f)
            {
                // If peds are perfectly intersecting, sidestep perpendicular to line of fire
                Vector3 toTgt = target.Position - Ped.Position;
                toTgt.Z = 0;
                if (toTgt.Length() > 0.01f)
                {
                    toTgt.Normalize();
                }
                else
                {
                    // If the target is also on the same spot, north is used, which makes the step
                    // direction (-1, 0).
                    toTgt = Vector3.WorldNorth;
                }
                // Example: a target straight along +X (1,0) gives a step direction of (0,1).
                sideStep = new Vector3(-toTgt.Y, toTgt.X, 0); // Perpendicular 90 deg
            }
            else
            {
                away.Normalize();
                // Step directly away from the overlapping ped
                sideStep = away; 
            }

            // Check 5 angles around the ped to find a spot free of allies
            float backOffDistance = 2.2f;
            Vector3[] candidates = new Vector3[]
            {
                sideStep,                            // Directly away from overlap
                Rotate(sideStep, 45f),               // Rotated 45 deg left
                Rotate(sideStep, -45f),              // Rotated 45 deg right
                Rotate(sideStep, 90f),               // Rotated 90 deg left
                Rotate(sideStep, -90f)               // Rotated 90 deg right
            };

            foreach (var dir in candidates)
            {
                // Example: a ped at (0,0) stepping along (1,0) tries (2.2, 0) first, then the 45°
                // and 90° turns.
                var candidateSpot = Ped.Position + (dir * backOffDistance);
                if (IsSpotSafeFromFriendlyOverlap(Ped.Position, candidateSpot))
                {
                    OutputArgument outZ = new OutputArgument();
                    // Probes the ground from 20 m above the spot; if no ground is found, the ped's
                    // current height is kept.
                    if (GTA.Native.Function.Call<bool>(GTA.Native.Hash.GET_GROUND_Z_FOR_3D_COORD, candidateSpot.X, candidateSpot.Y, candidateSpot.Z + 20f, outZ, false))
                    {
                        candidateSpot.Z = outZ.GetResult<float>();
                    }
                    return candidateSpot;
                }
            }
            
            return Ped.Position; // If boxed in, stay put
        }

        // Verify candidate spot doesn't collide with allies
        private bool IsSpotSafeFromFriendlyOverlap(Vector3 startPos, Vector3 destination)
        {
            if (_tacticalPeds == null || _tacticalPeds.Count == 0) return true;
            
            foreach (var member in _tacticalPeds)
            {
                if (member == null || !member.Exists() || member.IsDead) continue;
                Vector3 mPos = member.Position;
                if (destination.DistanceTo(mPos) < 1.5f) return false;
                Vector3 mid = (startPos + destination) * 0.5f;
                if (mid.DistanceTo(mPos) < 1.5f) return false;
            }
            return true;
        }

        // Rotates a 2D Z=0 vector around Z axis
        private static Vector3 Rotate(Vector3 v, float degrees)
        {
            float radians = degrees * ((float)Math.PI / 180.0f);
            float cos = (float)Math.Cos(radians);
            float sin = (float)Math.Sin(radians);
            return new Vector3(
                v.X * cos - v.Y * sin,
                v.X * sin + v.Y * cos,
                0
            );
        }

        // Calculates a driving destination near the target on the vehicle's side
        private Vector3 GetChaseDrivingDestination(Vehicle veh)
        {
            Vector3 targetPos = target.Position;
            Vector3 away = veh.Position - targetPos;
            away.Z = 0;
            
            // If the vehicle sits on the target, the target's forward vector is used; if that is
            // also too short, +X is used, so Normalize always gets a usable vector.
            if (away.Length() < 0.1f)
            {
                away = target.ForwardVector;
            }
            if (away.Length() < 0.1f)
            {
                away = new Vector3(1.0f, 0.0f, 0.0f);
            }
            away.Normalize();

            // Sideways offset derived from the vehicle handle
            float offsetAngle = (Math.Abs(veh.Handle) % 5 - 2) * 3.5f; 
            Vector3 sideDir = new Vector3(-away.Y, away.X, 0);
            
            // Example: target at the origin, vehicle at (30,0) and handle 13 give away (1,0), side
            // (0,1), and a point at (12, 3.5).
            Vector3 desiredPos = targetPos + (away * 12.0f) + (sideDir * offsetAngle);

            // Snap destination to the closest road node
            OutputArgument outCoord = new OutputArgument();
            OutputArgument outHeading = new OutputArgument();
            if (GTA.Native.Function.Call<bool>(GTA.Native.Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, desiredPos.X, desiredPos.Y, desiredPos.Z, outCoord, outHeading, 1, 3.0f, 0))
            {
                return outCoord.GetResult<Vector3>();
            }

            // If no road node is found, the raw offset point is used as the driving goal.
            return desiredPos;
        }
    }
}
