/*
 * Drives one ped through a handshake with a partner. Each Process call first walks the ped toward
 * the partner. Once the two are close, level and the animation dictionary is loaded, it starts one
 * shared sync scene for both and follows its phase to the end. If neither ped is in the scene 800
 * ms after it starts, both peds' tasks are cleared and the two clips play as plain animation tasks
 * instead. _animStarted separates the walk-up stage from the playback stage, and OnExit unloads
 * the dictionary and clears tasks on whichever peds still exist.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Native;
using GTA.Math;
using InteractV.Runtime;
using Localization;

namespace AnimationStates
{
    /// <summary>
    /// Standalone <c>HANDSHAKE</c>: walks over to a nearby ped and performs the <c>mp_ped_interaction</c> handshake
    /// with the <c>_a</c> / <c>_b</c> clips in one two-ped sync scene. Falls back to plain animation tasks when the
    /// sync scene does not take hold.
    /// </summary>
    [StateAction("HANDSHAKE")]
    [EditorInfo("Handshake", "Social")]
    class HandshakeState : StateBase
    {
        const string DictMpInteraction = "mp_ped_interaction";
        const string ClipMeGuy = "handshake_guy_a";
        const string ClipOtherGuy = "handshake_guy_b";
        /// <summary>
        /// Horizontal gap at or below which the walk-up stops and the scene starts; the walk target
        /// is also placed this far from the partner.
        /// </summary>
        const float HandshakeDistance = 1.3f;
        /// <summary>
        /// Minimum gap in ms between path requests; it also spaces out the stuck checks, so giving
        /// up takes two idle checks in a row.
        /// </summary>
        const int ChaseRepathMs = 400;
        /// <summary>
        /// Largest height difference allowed between the two peds; above it the state ends instead
        /// of walking.
        /// </summary>
        const float ChaseFaceSlack = 0.5f;

        readonly Ped _other;
        readonly InteractV.Configuration.Config _config;

        bool _animStarted;
        bool _fallbackPlaying;
        int _sceneId;
        /// <summary>
        /// Set when the sync scene starts and reset when the fallback starts, so each stage is
        /// timed from its own start.
        /// </summary>
        int _animStartedAt;
        int _lastMoveMs;
        bool _chasing;
        /// <summary>
        /// The first idle check sets this, a second idle check in a row ends the state, and any
        /// check that sees movement clears it.
        /// </summary>
        bool _stuckNoted;
        /// <summary>
        /// Captured at scene start so the drift log can report how far each ped has moved after 800
        /// ms.
        /// </summary>
        Vector3 _mePosAtStart;
        Vector3 _otherPosAtStart;
        bool _driftLogged;

        public override string DisplayName => StringTable.adL();

        public override Color DebugColor => Color.CornflowerBlue;

        public HandshakeState(Ped me, int slot, Ped other, InteractV.Configuration.Config config) : base(me, slot)
        {
            _other = other;
            _config = config;
            CurrentTarget = other;
        }

        public override void OnEnter()
        {
            // Requested here so the dictionary can load during the walk-up; Process waits on
            // IsDictReady before it starts the scene.
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.bqF());
            Status = StringTable.bqf();
        }

        public override void Process()
        {
            // Checked first so no later step reads the position or tasks of a missing or dead
            // partner.
            if (_other == null || !_other.Exists() || _other.IsDead)
            {
                IsDone = true;
                return;
            }

            if (_animStarted)
            {
                UpdateScene();
                return;
            }

            // Only X and Y count toward the distance, because height is checked on its own against
            // ChaseFaceSlack. For example, peds 1.0 m apart on flat ground skip the chase and go
            // to the dictionary check.
            float distBF = new Vector2(Ped.Position.X - _other.Position.X, Ped.Position.Y - _other.Position.Y).Length();
            if (Math.Abs(Ped.Position.Z - _other.Position.Z) > ChaseFaceSlack)
            {
                Status = StringTable.bqG();
                IsDone = true;
                return;
            }

            if (distBF > HandshakeDistance)
            {
                ChaseTarget(distBF);
                return;
            }

            if (!InteractV.Helpers.AnimUtils.IsDictReady(StringTable.bqF()))
            {
                Status = StringTable.bqg();
                return;
            }

            StartScene();
        }

        void ChaseTarget(float dist)
        {
            Status = string.Format(StringTable.bqH(), dist);
            // Status is updated every frame, but a new path is requested only after ChaseRepathMs
            // has passed since the last one.
            if (_chasing && Game.GameTime - _lastMoveMs <= ChaseRepathMs)
            {
                return;
            }

            // A ped that is still chasing but nearly stationary at a repath tick counts as idle;
            // two such ticks in a row end the state.
            if (_chasing && Ped.Speed < 0.1f)
            {
                if (_stuckNoted)
                {
                    InteractV.Helpers.DebugUtils.Log(_config, string.Format(StringTable.bqh(), Ped.Handle, _other.Handle, dist));
                    Status = StringTable.bqI();
                    IsDone = true;
                    return;
                }

                _stuckNoted = true;
            }
            else
            {
                _stuckNoted = false;
            }

            Vector3 direction = _other.Position - Ped.Position;
            direction.Z = 0f;
            // Keeps a zero vector from being normalised when the peds overlap by using the
            // partner's forward vector as the direction.
            if (direction.LengthSquared() < 1e-4f)
            {
                direction = _other.ForwardVector;
            }
            direction.Normalize();

            // The target lies HandshakeDistance from the partner along the approach direction, and
            // the final heading points the same way. Process stops calling this as soon as the gap
            // drops to HandshakeDistance or below.
            Vector3 target = _other.Position + direction * HandshakeDistance;
            float heading = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, direction.X, direction.Y);
            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle, target.X, target.Y, target.Z, 1.0f, -1, 0.3f, true, heading);
            _chasing = true;
            _lastMoveMs = Game.GameTime;
        }

        void StartScene()
        {
            // Set first so every later frame goes to UpdateScene, even if the scene never takes
            // hold; the fallback handles that case.
            _animStarted = true;
            _animStartedAt = Game.GameTime;
            Status = StringTable.bqi();

            // The scene heading is the yaw from this ped to the partner plus a tuned offset in
            // degrees.
            float sceneHeading = InteractV.Helpers.SyncSceneUtils.FacingYaw(Ped.Position, _other.Position) + StateTuning.Get(StringTable.azl());
            InteractV.Helpers.SyncSceneUtils.PairedOrigin stage = InteractV.Helpers.SyncSceneUtils.ResolvePairedOrigin(
                Ped, StringTable.bqF(), StringTable.bqJ(), _other, StringTable.bqF(), StringTable.bqj(), sceneHeading, 0f);
            float offset = StateTuning.Get(StringTable.azL());
            if (offset != 0f)
            {
                // Converts degrees to a horizontal unit vector in the game's heading convention:
                // heading 0 gives (0, 1, 0) and heading 90 gives (-1, 0, 0). The meeting point is
                // then shifted along it by the tuned offset.
                float rad = sceneHeading * (float)Math.PI / 180f;
                Vector3 fwd = new Vector3(-(float)Math.Sin(rad), (float)Math.Cos(rad), 0f);
                stage.Meet += fwd * offset;
            }
            _mePosAtStart = Ped.Position;
            _otherPosAtStart = _other.Position;

            // Both partners join the same scene, so they start on the same frame from the same origin.
            _sceneId = InteractV.Helpers.SyncSceneUtils.Create(stage.Meet, sceneHeading, false);
            InteractV.Helpers.SyncSceneUtils.AddPed(_sceneId, Ped, StringTable.bqF(), StringTable.bqJ(), 0, true);
            InteractV.Helpers.SyncSceneUtils.AddPed(_sceneId, _other, StringTable.bqF(), StringTable.bqj(), 0, true);

            InteractV.Helpers.DebugUtils.Log(_config, string.Format(StringTable.bqK(), Ped.Handle, _sceneId, stage.PositionGapM, _other.Handle));
        }

        void UpdateScene()
        {
            if (_fallbackPlaying)
            {
                // The fallback ends once IsAnimFinished reports the clip at 0.95 of its length,
                // given the milliseconds since the fallback began.
                if (InteractV.Helpers.AnimUtils.IsAnimFinished(Ped, StringTable.bqF(), StringTable.bqJ(), Game.GameTime - _animStartedAt, 0.95f))
                {
                    Status = StringTable.bqk();
                    IsDone = true;
                }
                return;
            }

            // The scene counts as failed only when both peds are outside it, and only after 800
            // ms, which covers the frames right after it is created.
            if (!InteractV.Helpers.SyncSceneUtils.IsPedInScene(Ped) && !InteractV.Helpers.SyncSceneUtils.IsPedInScene(_other))
            {
                if (Game.GameTime - _animStartedAt < 800)
                {
                    return;
                }
                InteractV.Helpers.DebugUtils.Log(_config, string.Format(StringTable.bqL(), Ped.Handle, _sceneId));
                StartFallback();
                return;
            }

            float phase = InteractV.Helpers.SyncSceneUtils.GetPhase(_sceneId);
            // Finishes just short of phase 1.0; for example, a reported 0.995 ends the state.
            if (phase >= 0.99f)
            {
                Status = StringTable.bqk();
                IsDone = true;
                return;
            }

            // Logged once per scene, and only while at least one ped is still in it.
            if (!_driftLogged && Game.GameTime - _animStartedAt >= 800)
            {
                if (InteractV.Helpers.SyncSceneUtils.IsPedInScene(Ped) || InteractV.Helpers.SyncSceneUtils.IsPedInScene(_other))
                {
                    _driftLogged = true;
                    InteractV.Helpers.DebugUtils.Log(_config, string.Format(StringTable.bql(), Ped.Handle, Ped.Position.DistanceTo(_mePosAtStart), _other.Handle, _other.Position.DistanceTo(_otherPosAtStart)));
                }
            }

            Status = string.Format(StringTable.bqM(), phase);
        }

        void StartFallback()
        {
            // Set first so the next UpdateScene goes straight to the fallback branch instead of
            // checking scene membership again.
            _fallbackPlaying = true;
            _animStartedAt = Game.GameTime;
            Ped.Task.ClearAll();
            _other.Task.ClearAll();
            Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, StringTable.bqF(), StringTable.bqJ(), 8f, -8f, -1, 2, 0f, false, false, false);
            Function.Call(Hash.TASK_PLAY_ANIM, _other.Handle, StringTable.bqF(), StringTable.bqj(), 8f, -8f, -1, 2, 0f, false, false, false);
        }

        public override void OnExit()
        {
            Function.Call(Hash.REMOVE_ANIM_DICT, StringTable.bqF());
            // The guards let the state exit cleanly after either ped has been deleted.
            if (Ped != null && Ped.Exists()) Ped.Task.ClearAll();
            if (_other != null && _other.Exists()) _other.Task.ClearAll();
        }
    }
}
