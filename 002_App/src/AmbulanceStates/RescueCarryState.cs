/*
 * Plays an ambulance rescue in which a helper ped lifts a wounded victim and the victim walks off,
 * alongside weapon helpers for peds. RescueVictimState moves forward through RescueStage on each
 * Process tick. Approach loads clips and poses the victim. Position computes the helper's start
 * pose from the help-up clip's initial offsets and steers there. Lift runs both peds in a
 * synchronized scene, and Walk plays the victim's walk clip until a tuned time. Offsets, headings
 * and phases come from StateTuning values read when used. PedWeaponRestore re-equips NPCs holding
 * only unarmed or melee weapons, and WeaponClassifier sorts weapon hashes by their native
 * weapon-type group.
 */
namespace AmbulanceStates
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using GTA;
    using GTA.Math;
    using GTA.Native;
    using InteractV.Configuration;
    using InteractV.Helpers;
    using InteractV.Models;
    using InteractV.Runtime;

    /// <summary>
    /// Helps a wounded victim up from the ground.
    ///
    /// Pipeline
    /// 1. The victim is held in the rescue base pose.
    /// 2. The helper walks to the start position and heading of the help-up clip,
    ///    computed from the clip's initial offsets around the victim.
    /// 3. Both peds play the help-up clip as a synchronized scene.
    /// 4. The victim then plays the walk-to-friend clip until it reaches the
    ///    tuned finish time.
    /// </summary>
    [StateAction("RESCUE_VICTIM")]
    [EditorInfo("Rescue Victim", "Ambulance")]
    internal sealed class RescueVictimState : StateBase
    {
        /// <summary>
        /// Stages only move forward: Approach to Position in a single tick, Position to Lift in
        /// StartScene, Lift to Walk in StartWalk, and Walk to Finish in Finish.
        /// </summary>
        public enum RescueStage
        {
            Approach,
            Position,
            Lift,
            Walk,
            Finish
        }

        private const string BaseDictionary = "random@crash_rescue@wounded@base";
        private const string BaseClip = "base";
        private const string HelpDictionary = "random@crash_rescue@help_victim_up";
        private const string HelpVictimClip = "helping_victim_to_feet_victim";
        private const string HelpPlayerClip = "helping_victim_to_feet_player";
        private const string CarryDictionary = "random@crash_rescue@get_victim_to_friend";
        private const string CarryClip = "helping_friend_inside_victim";
        /// <summary>
        /// Horizontal distance in metres above which RunPosition pathfinds over the navmesh; at or
        /// below it, the helper walks straight to the spot.
        /// </summary>
        private const float NavMeshDistance = 2.0f;
        /// <summary>
        /// Passed as the last argument of the straight-walk task in RunPosition.
        /// </summary>
        private const float SlideDistance = 0.15f;
        /// <summary>
        /// Minimum gap in milliseconds between movement tasks, so a task is not reissued on every
        /// tick.
        /// </summary>
        private const int RepathIntervalMs = 700;
        /// <summary>
        /// Interval in milliseconds at which RunPosition recomputes the route from the victim's
        /// latest pose.
        /// </summary>
        private const int RepathRefreshMs = 1000;

        private readonly Ped _target;
        private readonly Interaction _interaction;
        private readonly Config _config;
        private RescueStage _phase = RescueStage.Approach;
        private bool _syncTaskIssued;
        /// <summary>
        /// Game time before which no new movement task is issued; it starts at 0, so the first
        /// Position tick issues one at once.
        /// </summary>
        private int _repathNextAt;
        /// <summary>
        /// Starts at 0, so the first Position tick recomputes the route again before moving.
        /// </summary>
        private int _offsetRefreshAt;
        private int _sceneStartedAt;
        private int _walkStartedAt;
        /// <summary>
        /// Origin and heading of the synchronized scene; the helper's own start pose is held in
        /// _rearTarget and _rearHeading.
        /// </summary>
        private Vector3 _syncSpawn;
        private float _syncHeading;
        private Vector3 _rearTarget;
        private float _rearHeading;
        /// <summary>
        /// Set once UpdateRearRoute has run; from then on, the debug distance in Process is
        /// measured to _rearTarget instead of to the victim.
        /// </summary>
        private bool _stabilized;
        private bool _playerAlignmentLogged;
        /// <summary>
        /// Victim pose at the last route computation; StartScene compares it with the current pose
        /// to log how far the victim drifted.
        /// </summary>
        private Vector3 _victimSnapshot;
        private float _victimSnapshotHeading;

        /// <summary>
        /// C# % keeps the sign of the left operand, so negative results are shifted up: -30 becomes
        /// 330, and 725 becomes 5.
        /// </summary>
        private static float NormalizeHeading(float heading)
        {
            heading %= 360.0f;
            return heading < 0.0f ? heading + 360.0f : heading;
        }

        /// <summary>
        /// Returns the smallest angle between two headings, from 0 to 180. For a=10 and b=350,
        /// a-b=-340 normalizes to 20; for a=350 and b=10, the 340 is folded to 20.
        /// </summary>
        private static float HeadingDelta(float a, float b)
        {
            float d = Math.Abs(NormalizeHeading(a - b));
            return d > 180.0f ? 360.0f - d : d;
        }

        public override string DisplayName => "Rescuing Victim";
        public override Color DebugColor => Color.MediumSpringGreen;

        /// <summary>
        /// Reports the victim's handle while the victim exists, and an empty collection once it is
        /// gone.
        /// </summary>
        public override IReadOnlyCollection<int> OwnedCrewHandles
        {
            get
            {
                if (_target == null || !_target.Exists())
                {
                    return Array.Empty<int>();
                }

                return new[] { _target.Handle };
            }
        }

        /// <summary>
        /// Synchronized scene id; it stays -1 until StartScene creates the scene.
        /// </summary>
        private int _playerScene = -1;

        public RescueVictimState(Ped npc, int holdSeconds, Ped target, Interaction interaction, Config config)
            : base(npc, holdSeconds)
        {
            _target = target;
            _interaction = interaction;
            _config = config;
            CurrentTarget = target;
        }

        /// <summary>
        /// Ends the state at once if either ped is missing. Otherwise it blocks events on both peds
        /// and disables ragdoll on the victim so the victim holds its poses; OnExit reverses the
        /// victim's ragdoll and both peds' event blocking. All three dictionaries are requested
        /// here, but RunApproach waits only for the base and help dictionaries.
        /// </summary>
        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists() || _target == null || !_target.Exists())
            {
                IsDone = true;
                return;
            }

            BlockPermanentEventsForState();
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, _target.Handle, true);
            Function.Call(Hash.SET_PED_CAN_RAGDOLL, _target.Handle, false);
            Function.Call(Hash.REQUEST_ANIM_DICT, BaseDictionary);
            Function.Call(Hash.REQUEST_ANIM_DICT, HelpDictionary);
            Function.Call(Hash.REQUEST_ANIM_DICT, CarryDictionary);
            Status = "Approaching victim";
            DebugUtils.Log(_config, $"RescueCarry Enter player={Ped.Handle} target={_target.Handle}");
        }

        public override void Process()
        {
            // The death of either ped also ends the state, whatever the stage.
            if (Ped == null || !Ped.Exists() || _target == null || !_target.Exists() || Ped.IsDead || _target.IsDead)
            {
                IsDone = true;
                return;
            }

            // Used only for the debug label: horizontal distance to the helper's target once the
            // route exists, otherwise to the victim.
            float routeDist = _stabilized
                ? new Vector2(Ped.Position.X - _rearTarget.X, Ped.Position.Y - _rearTarget.Y).Length()
                : new Vector2(Ped.Position.X - _target.Position.X, Ped.Position.Y - _target.Position.Y).Length();

            switch (_phase)
            {
                case RescueStage.Approach:
                    RunApproach();
                    break;
                case RescueStage.Position:
                    RunPosition();
                    break;
                case RescueStage.Lift:
                    RunLift();
                    break;
                case RescueStage.Walk:
                    RunWalk();
                    break;
                case RescueStage.Finish:
                    IsDone = true;
                    break;
            }

            DebugUtils.DrawDebugText(
                Ped,
                $"{DisplayName} {_phase} d={routeDist:0.0}",
                DebugColor,
                0f);
        }

        // -----------------------------------------------------------------
        // Phase: Approach
        // -----------------------------------------------------------------
        private void RunApproach()
        {
            // Each missing dictionary is requested again and the tick ends, so the stage waits
            // here until both are loaded.
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, BaseDictionary))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, BaseDictionary);
                return;
            }
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, HelpDictionary))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, HelpDictionary);
                return;
            }
            // The looping base clip (flag 1, duration -1) is issued once; the flag keeps later
            // ticks from restarting it.
            if (!_syncTaskIssued)
            {
                _target.Task.ClearAll();
                Function.Call(Hash.TASK_PLAY_ANIM,
                    _target.Handle,
                    BaseDictionary, BaseClip,
                    8.0f, -8.0f, -1, /*AF_LOOPING*/1, 0.0f, false, false, false);

                _syncTaskIssued = true;
                DebugUtils.Log(_config,
                    $"RescueCarry BaseIssue victim={_target.Handle} dict='{BaseDictionary}' clip='{BaseClip}'");
            }

            // The route is computed before switching to Position, so RunPosition has a valid
            // target on the next tick.
            UpdateRearRoute();
            _phase = RescueStage.Position;
        }

        /// <summary>
        /// Computes the scene origin and heading from the help-up clip's initial
        /// offsets around the victim, then the helper's start position and heading.
        /// </summary>
        private void UpdateRearRoute()
        {
            Vector3 victimPos = _target.Position;
            float victimHeading = _target.Heading;
            _victimSnapshot = victimPos;
            _victimSnapshotHeading = victimHeading;

            Vector3 victimRotation = Function.Call<Vector3>(
                Hash.GET_ANIM_INITIAL_OFFSET_ROTATION,
                HelpDictionary, HelpVictimClip,
                victimPos.X, victimPos.Y, victimPos.Z,
                0.0f, 0.0f, victimHeading, 0.0f, 2);
            // Mirrors the clip's rotation offset so that the victim's start heading lands on its
            // current heading. For example, heading 90 with a clip start rotation of 120 gives a
            // scene heading of 90 + (90 - 120) = 60.
            _syncHeading = NormalizeHeading(victimHeading + (victimHeading - victimRotation.Z));
            float extraHeading = StateTuning.Get("RESCUE_PLAYER_HEADING_OFFSET");
            _syncHeading = NormalizeHeading(_syncHeading + extraHeading);

            // Evaluated with the corrected scene heading, so the offset matches how the scene will
            // be oriented.
            Vector3 victimOffset = Function.Call<Vector3>(
                Hash.GET_ANIM_INITIAL_OFFSET_POSITION,
                HelpDictionary, HelpVictimClip,
                victimPos.X, victimPos.Y, victimPos.Z,
                0.0f, 0.0f, _syncHeading, 0.0f, 2);
            // Applies the same mirroring to position. If a scene placed at the victim would start
            // the victim 0.5 m east of where it lies, the origin moves 0.5 m west, so the victim's
            // clip start falls on its current spot.
            _syncSpawn = victimPos + (victimPos - victimOffset);

            float extraSide = StateTuning.Get("RESCUE_PLAYER_SIDE_OFFSET");
            float extraBack = StateTuning.Get("RESCUE_PLAYER_BACK_OFFSET");
            float extraZ = StateTuning.Get("RESCUE_PLAYER_Z_OFFSET");
            // Tuning nudges apply only when one of them exceeds 0.001 in size. They are measured
            // along the victim's right and forward vectors, not along the scene's axes.
            if (Math.Abs(extraSide) > 0.001f || Math.Abs(extraBack) > 0.001f || Math.Abs(extraZ) > 0.001f)
            {
                _syncSpawn += _target.RightVector * extraSide + _target.ForwardVector * extraBack + new Vector3(0.0f, 0.0f, extraZ);
            }

            // The helper's target is where the player clip starts in the scene built above; its
            // heading is that clip's initial Z rotation.
            _rearTarget = Function.Call<Vector3>(
                Hash.GET_ANIM_INITIAL_OFFSET_POSITION,
                HelpDictionary, HelpPlayerClip,
                _syncSpawn.X, _syncSpawn.Y, _syncSpawn.Z,
                0.0f, 0.0f, _syncHeading, 0.0f, 2);
            Vector3 playerRotation = Function.Call<Vector3>(
                Hash.GET_ANIM_INITIAL_OFFSET_ROTATION,
                HelpDictionary, HelpPlayerClip,
                _syncSpawn.X, _syncSpawn.Y, _syncSpawn.Z,
                0.0f, 0.0f, _syncHeading, 0.0f, 2);
            _rearHeading = NormalizeHeading(playerRotation.Z);

            float playerSide = StateTuning.Get("RESCUE_PLAYER_TARGET_SIDE_OFFSET");
            float playerForward = StateTuning.Get("RESCUE_PLAYER_TARGET_FORWARD_OFFSET");
            if (Math.Abs(playerSide) > 0.001f || Math.Abs(playerForward) > 0.001f)
            {
                _rearTarget += _target.RightVector * playerSide + _target.ForwardVector * playerForward;
            }
            _stabilized = true;

            // Logged only: how far the victim's clip start lands from where the victim currently
            // lies.
            Vector3 victimStart = Function.Call<Vector3>(
                Hash.GET_ANIM_INITIAL_OFFSET_POSITION,
                HelpDictionary, HelpVictimClip,
                _syncSpawn.X, _syncSpawn.Y, _syncSpawn.Z,
                0.0f, 0.0f, _syncHeading, 0.0f, 2);
            DebugUtils.Log(_config,
                $"RescueCarry Offsets victim={_target.Handle} pos={victimPos} z={victimPos.Z:0.00} heading={victimHeading:0.0}" +
                $" originDist={_syncSpawn.DistanceTo(victimPos):0.00}" +
                $" victimStartDist={victimStart.DistanceTo(victimPos):0.00}" +
                $" scene={_syncSpawn} sceneHeading={_syncHeading:0.0}" +
                $" player={_rearTarget} playerHeading={_rearHeading:0.0}");
        }

        // -----------------------------------------------------------------
        // Phase: Position
        // -----------------------------------------------------------------
        private void RunPosition()
        {
            // Builds a route if none exists yet; the timed refresh below then repeats it every
            // RepathRefreshMs, so the target follows a victim that shifts.
            if (!_stabilized)
            {
                UpdateRearRoute();
            }
            if (Game.GameTime >= _offsetRefreshAt)
            {
                _offsetRefreshAt = Game.GameTime + RepathRefreshMs;
                UpdateRearRoute();
            }

            float reachDist = StateTuning.Get("RESCUE_PLAYER_REACH_DIST");
            float headingTolerance = StateTuning.Get("RESCUE_PLAYER_HEADING_TOLERANCE");
            float moveSpeed = StateTuning.Get("RESCUE_PLAYER_MOVE_SPEED");

            // Only horizontal distance decides arrival; the height gap is kept for the log.
            Vector3 toTarget = _rearTarget - Ped.Position;
            float heightDiff = Math.Abs(toTarget.Z);
            toTarget.Z = 0.0f;
            float distance = toTarget.Length();
            float headingDiff = HeadingDelta(Ped.Heading, _rearHeading);

            // Once within reach and heading tolerance, the route is recomputed from the victim's
            // latest pose and checked again before committing to the scene.
            if (distance <= reachDist && headingDiff <= headingTolerance)
            {
                UpdateRearRoute();
                toTarget = _rearTarget - Ped.Position;
                heightDiff = Math.Abs(toTarget.Z);
                toTarget.Z = 0.0f;
                distance = toTarget.Length();
                headingDiff = HeadingDelta(Ped.Heading, _rearHeading);
                if (distance > reachDist || headingDiff > headingTolerance)
                {
                    // Resetting the throttle to the current time lets the next tick issue a fresh
                    // movement task at once.
                    _repathNextAt = Game.GameTime;
                    Status = $"Victim moved, realigning ({distance:0.00}m, {headingDiff:0.0}°)";
                    return;
                }

                // Clearing the helper's tasks removes any movement or turn task before both peds
                // are put into the scene.
                Ped.Task.ClearAll();
                DebugUtils.Log(_config,
                    $"RescueCarry Aligned player={Ped.Handle} dist={distance:0.00} dz={heightDiff:0.00}" +
                    $" headingDiff={headingDiff:0.0}");
                StartScene();
                return;
            }

            // While throttled, the current movement task keeps running.
            if (Game.GameTime < _repathNextAt)
            {
                Status = $"Positioning ({distance:0.00}m, {headingDiff:0.0}°)";
                return;
            }

            // The goal Z is the helper's own height, so only X and Y come from the route.
            _repathNextAt = Game.GameTime + RepathIntervalMs;
            float targetX = _rearTarget.X;
            float targetY = _rearTarget.Y;
            float targetZ = Ped.Position.Z;
            // With a reach of 0.2 m, a distance of 3 m selects the navmesh route and 1 m the
            // straight walk; at 0.1 m with a heading error beyond tolerance, the turn task is
            // used.
            if (distance > NavMeshDistance)
            {
                // No timeout (-1); the helper stops within reachDist and ends facing _rearHeading.
                Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                    Ped.Handle, targetX, targetY, targetZ,
                    moveSpeed, -1, reachDist, true, _rearHeading);
                Status = $"Approaching victim ({distance:0.0}m)";
                return;
            }

            if (distance > reachDist)
            {
                Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD,
                    Ped.Handle, targetX, targetY, targetZ,
                    moveSpeed, -1, _rearHeading, SlideDistance);
                Status = $"Stepping into position ({distance:0.00}m)";
                return;
            }

            // Turns in place toward the start heading, with a 1000 ms timeout.
            Function.Call(Hash.TASK_ACHIEVE_HEADING, Ped.Handle, _rearHeading, 1000);
            Status = $"Turning to victim ({headingDiff:0.0}°)";
        }

        private void StartScene()
        {
            Vector3 victimPos = _target.Position;
            // Drift is measured horizontally and is used only for the log.
            Vector3 drift = victimPos - _victimSnapshot;
            drift.Z = 0.0f;
            DebugUtils.Log(_config,
                $"RescueCarry SceneStart victim={victimPos} snapshot={_victimSnapshot}" +
                $" drift={drift.Length():0.00} dz={Math.Abs(victimPos.Z - _victimSnapshot.Z):0.00}" +
                $" heading={_target.Heading:0.0} snapshotHeading={_victimSnapshotHeading:0.0}" +
                $" playerDist={_rearTarget.DistanceTo(Ped.Position):0.00}");

            // The scene is built at the mirrored origin and heading, with victim and helper on
            // their matching clips, so each ped starts at its clip's initial offset.
            _playerScene = SyncSceneUtils.Create(_syncSpawn, _syncHeading, false);
            SyncSceneUtils.AddPed(_playerScene, _target, HelpDictionary, HelpVictimClip, 0, true);
            SyncSceneUtils.AddPed(_playerScene, Ped, HelpDictionary, HelpPlayerClip, 0, true);

            // A start phase is applied only above 0.001, so a value of zero starts the scene at
            // the beginning.
            float startPhase = StateTuning.Get("RESCUE_SCENE_START_PHASE");
            if (startPhase > 0.001f)
            {
                Function.Call(Hash.SET_SYNCHRONIZED_SCENE_PHASE, _playerScene, startPhase);
            }

            float rate = StateTuning.Get("RESCUE_PLAYER_RATE_SCALE");
            // A rate at or below 0.01, including zero or negative values, falls back to normal
            // speed 1.0.
            if (rate <= 0.01f)
            {
                rate = 1.0f;
            }
            Function.Call(Hash.SET_SYNCHRONIZED_SCENE_RATE, _playerScene, rate);

            _sceneStartedAt = Game.GameTime;
            _phase = RescueStage.Lift;
            Status = $"Lifting victim (scene {_playerScene})";
            DebugUtils.Log(_config,
                $"RescueCarry Scene id={_playerScene} origin={_syncSpawn} heading={_syncHeading:0.0} phase={startPhase:0.00} rate={rate:0.00}");
        }

        // -----------------------------------------------------------------
        // Phase: Lift
        // -----------------------------------------------------------------
        private void RunLift()
        {
            // Logged once per state: the helper's horizontal offset, split along the victim's
            // forward and right axes.
            if (!_playerAlignmentLogged)
            {
                _playerAlignmentLogged = true;
                Vector3 offset = Ped.Position - _target.Position;
                float dz = offset.Z;
                offset.Z = 0.0f;
                float flatDist = offset.Length();
                float forward = Vector3.Dot(offset, _target.ForwardVector);
                float right = Vector3.Dot(offset, _target.RightVector);
                DebugUtils.Log(_config,
                    $"RescueCarry LiftStart player={Ped.Position} victim={_target.Position}" +
                    $" flat={flatDist:0.00} dz={dz:0.00} forward={forward:0.00} right={right:0.00}" +
                    $" target={_rearTarget} targetDist={Ped.Position.DistanceTo(_rearTarget):0.00}");
            }

            float endPhase = StateTuning.Get("RESCUE_SCENE_HANDOFF_PHASE");
            float phase = SyncSceneUtils.GetPhase(_playerScene);
            // If neither ped is in a scene 800 ms after StartScene, the scene is treated as lost
            // and the walk starts anyway; the delay keeps this check from firing in the first
            // ticks after the scene starts.
            if (!(SyncSceneUtils.IsPedInScene(Ped) || SyncSceneUtils.IsPedInScene(_target)) && Game.GameTime - _sceneStartedAt > 800)
            {
                DebugUtils.Log(_config, $"RescueCarry SceneLost id={_playerScene}");
                StartWalk();
                return;
            }

            // With a handoff phase of 0.85, a scene phase of 0.86 hands off to the walk without
            // waiting for the scene to complete.
            if (phase >= endPhase || SyncSceneUtils.IsComplete(_playerScene))
            {
                DebugUtils.Log(_config, $"RescueCarry SceneDone id={_playerScene} phase={phase:0.00} end={endPhase:0.00}");
                StartWalk();
                return;
            }

            Status = $"Lifting victim ({phase:0.00}/{endPhase:0.00})";
        }

        private void StartWalk()
        {
            // The carry dictionary is requested again if it is missing, but the clip is issued in
            // this same call either way.
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, CarryDictionary))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, CarryDictionary);
            }

            _target.Task.ClearAll();
            // Flag 0 makes the walk clip play once rather than loop, so IS_ENTITY_PLAYING_ANIM in
            // RunWalk can turn false when it ends.
            Function.Call(Hash.TASK_PLAY_ANIM,
                _target.Handle,
                CarryDictionary, CarryClip,
                8.0f, -8.0f, -1, 0, 0.0f, false, false, false);

            float animSpeed = StateTuning.Get("RESCUE_VICTIM_RATE_SCALE");
            // A tuned speed is applied only when it is above 0.01 and differs from 1 by more than
            // 0.01.
            if (animSpeed > 0.01f && Math.Abs(animSpeed - 1.0f) > 0.01f)
            {
                Function.Call(Hash.SET_ENTITY_ANIM_SPEED, _target.Handle, CarryDictionary, CarryClip, animSpeed);
            }

            // The helper's tasks are cleared, and it watches the victim with no time limit until
            // OnExit clears the look-at.
            Ped.Task.ClearAll();
            Function.Call(Hash.TASK_LOOK_AT_ENTITY, Ped.Handle, _target.Handle, -1, 0, 2);

            _walkStartedAt = Game.GameTime;
            _phase = RescueStage.Walk;
            Status = "Victim walking";
            DebugUtils.Log(_config,
                $"RescueCarry Walk victim={_target.Handle} clip='{CarryClip}' speed={animSpeed:0.00}");
        }

        // -----------------------------------------------------------------
        // Phase: Walk
        // -----------------------------------------------------------------
        private void RunWalk()
        {
            float endTime = StateTuning.Get("RESCUE_WALK_END_TIME");
            float animTime = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, _target.Handle, CarryDictionary, CarryClip);
            // If the clip is not playing 500 ms after StartWalk, the walk is treated as stopped
            // and the state finishes; the delay gives the clip time to start.
            if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, _target.Handle, CarryDictionary, CarryClip, 3) && Game.GameTime - _walkStartedAt > 500)
            {
                DebugUtils.Log(_config, $"RescueCarry WalkStopped victim={_target.Handle}");
                Finish();
                return;
            }

            // Otherwise, the walk ends once the clip's current time reaches the tuned end time.
            if (animTime >= endTime)
            {
                DebugUtils.Log(_config, $"RescueCarry WalkDone time={animTime:0.00} end={endTime:0.00}");
                Finish();
                return;
            }

            Status = $"Victim walking ({animTime:0.00}/{endTime:0.00})";
        }

        private void Finish()
        {
            // Sets IsDone here so the state ends on this tick; the Finish case in Process also
            // sets it.
            _phase = RescueStage.Finish;
            Status = "Victim rescued";
            IsDone = true;
            DebugUtils.Log(_config, $"RescueCarry Finish player={Ped.Handle} target={_target.Handle}");
        }

        // ---------------------------------------------------------------
        // OnExit
        // ---------------------------------------------------------------
        public override void OnExit()
        {
            // Dictionaries are released, and the victim's ragdoll and both peds' event blocking
            // are restored only for peds that still exist.
            Function.Call(Hash.REMOVE_ANIM_DICT, BaseDictionary);
            Function.Call(Hash.REMOVE_ANIM_DICT, HelpDictionary);
            Function.Call(Hash.REMOVE_ANIM_DICT, CarryDictionary);
            if (_target != null && _target.Exists())
            {
                Function.Call(Hash.SET_PED_CAN_RAGDOLL, _target.Handle, true);
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, _target.Handle, false);
            }
            if (Ped != null && Ped.Exists())
            {
                Function.Call(Hash.TASK_CLEAR_LOOK_AT, Ped.Handle);
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, false);
            }
            // Ped?.Handle keeps the log call from throwing when the helper is gone.
            DebugUtils.Log(_config, $"RescueCarry Exit player={Ped?.Handle}");
        }
    }
}

namespace Animations
{
    using GTA;
    using GTA.Native;
    using InteractV.Configuration;
    using InteractV.Helpers;

    /// <summary>
    /// Leaves players, dead peds and any NPC holding a weapon outside the unarmed and melee groups
    /// alone. For other peds, PedUtils.EquipWeapon runs, and whatever weapon is then current is
    /// selected unless it is unarmed.
    /// </summary>
    internal static class PedWeaponRestore
    {
        public static void RestoreWeapon(Config config, Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer) return;
            var current = ped.Weapons.Current;
            if (current != null && current.Group != WeaponGroup.Unarmed &&
                current.Group != WeaponGroup.Melee &&
                current.Hash != WeaponHash.Unarmed)
            {
                return;
            }
            PedUtils.EquipWeapon(config, ped, false);
            current = ped.Weapons.Current;
            if (current != null && current.Hash != WeaponHash.Unarmed)
            {
                ped.Weapons.Select(current.Hash);
            }
        }
    }
    /// <summary>
    /// The group constants are compared with the result of GET_WEAPONTYPE_GROUP; each method
    /// queries the native again.
    /// </summary>
    internal static class WeaponClassifier
    {
        private const uint NativeHandsUp = 2685387236u;
        private const uint NativeUnarmed = 3566412244u;
        private const uint NativeMeleeMisc = 1548507267u;
        private const uint NativeMeleeUnarmed = 1595662460u;
        private const uint NativeMeleeHammer = 4257178988u;
        private const uint NativeMeleeKnife = 3539449195u;
        private const uint NativeMeleeSledgehammer = 1175761940u;
        private const uint NativeMeleeClub = 3759491383u;
        private const uint NativeMeleeBatByte = 3493187224u;
        private const uint NativeMeleeUnusedByte = 431593103u;
        public const uint PistolGroupHashA = 860033945u;
        public const uint PistolGroupHashB = 970310034u;
        public const uint SmgGroupHash = 3082541095u;
        public const uint RifleGroupHash = 1159398588u;

        public static bool IsPedWeaponless(Ped ped)
        {
            // A null, missing or dead ped counts as weaponless, as does a current weapon that is
            // null or in the unarmed group.
            if (ped == null || !ped.Exists() || ped.IsDead) return true;
            var current = ped.Weapons?.Current;
            return current == null || current.Group == WeaponGroup.Unarmed;
        }

        public static bool IsFirearm(WeaponHash hash)
        {
            if (hash == WeaponHash.Unarmed) return false;
            // The native returns an int; casting it to uint lets values above int.MaxValue match
            // the uint constants.
            uint group = (uint)Function.Call<int>(Hash.GET_WEAPONTYPE_GROUP, (uint)hash);
            // Any group outside these ten, including a group not listed anywhere, counts as a
            // firearm.
            if (group == NativeHandsUp ||
                group == NativeUnarmed ||
                group == NativeMeleeMisc ||
                group == NativeMeleeUnarmed ||
                group == NativeMeleeHammer ||
                group == NativeMeleeKnife ||
                group == NativeMeleeSledgehammer ||
                group == NativeMeleeClub ||
                group == NativeMeleeBatByte ||
                group == NativeMeleeUnusedByte)
            {
                return false;
            }
            return true;
        }

        public static bool IsSpecialWeapon(WeaponHash hash)
        {
            if (hash == WeaponHash.Unarmed) return false;
            uint group = (uint)Function.Call<int>(Hash.GET_WEAPONTYPE_GROUP, (uint)hash);
            return group == PistolGroupHashA ||
                   group == PistolGroupHashB ||
                   group == SmgGroupHash ||
                   group == RifleGroupHash;
        }

        public static bool IsSpecificWeapon(WeaponHash hash)
        {
            if (hash == WeaponHash.Unarmed) return false;
            return (uint)Function.Call<int>(Hash.GET_WEAPONTYPE_GROUP, (uint)hash) == PistolGroupHashA;
        }

        /// <summary>
        /// The weapon must pass IsFirearm and must not belong to the second pistol group,
        /// the SMG group or the rifle group.
        /// </summary>
        public static bool IsUsableWeapon(WeaponHash hash)
        {
            if (hash == WeaponHash.Unarmed) return false;
            if (!IsFirearm(hash)) return false;
            // Groups that pass are PistolGroupHashA and any other group not excluded here; the
            // native is called again after the query inside IsFirearm.
            uint weaponGroup = (uint)Function.Call<int>(Hash.GET_WEAPONTYPE_GROUP, (uint)hash);
            return weaponGroup != PistolGroupHashB &&
                   weaponGroup != SmgGroupHash &&
                   weaponGroup != RifleGroupHash;
        }
    }
}
