/*
 * Drives one ped through a high five with a partner. It walks the ped up until the two are within
 * range and level, waits for the animation dictionary, then plays both clips in one sync scene
 * anchored a tuned distance from this ped toward the partner. The scene's phase is polled until
 * the end. If neither ped is in the scene after 800 ms, both peds' tasks are cleared and the clips
 * play as plain animation tasks instead. OnExit unloads the dictionary and clears tasks on both
 * peds when they still exist.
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
    /// Standalone <c>HIGHFIVE</c>: walks over to a nearby ped and performs a high five with the
    /// <c>mp_ped_interaction</c> <c>_a</c> / <c>_b</c> clips using a two-ped sync scene. Falls
    /// back to plain animation tasks when the sync scene does not take hold.
    /// </summary>
    [StateAction("HIGHFIVE")]
    [EditorInfo("High Five", "Social")]
    class HighFiveState : StateBase
    {
        const string DictMpInteraction = "mp_ped_interaction";
        const string ClipMeGuy = "highfive_guy_a";
        const string ClipOtherGuy = "highfive_guy_b";
        /// <summary>
        /// Horizontal gap at or below which the walk-up ends; the walk target is also placed this
        /// far from the partner.
        /// </summary>
        const float HighFiveDistance = 1.2f;
        /// <summary>
        /// Throttles path requests and stuck checks to one every 400 ms or more.
        /// </summary>
        const int ChaseRepathMs = 400;
        /// <summary>
        /// Largest height difference allowed before the state gives up instead of walking.
        /// </summary>
        const float ChaseFaceSlack = 0.5f;

        readonly Ped _other;
        readonly InteractV.Configuration.Config _config;

        bool _animStarted;
        bool _fallbackPlaying;
        int _sceneId;
        /// <summary>
        /// Restarted when the fallback begins, so the fallback clip is timed from its own start.
        /// </summary>
        int _animStartedAt;
        int _lastMoveMs;
        bool _chasing;
        /// <summary>
        /// Marks one idle check; a second idle check in a row ends the state.
        /// </summary>
        bool _stuckNoted;

        public override string DisplayName => StringTable.bqm();

        public override Color DebugColor => Color.Gold;

        public HighFiveState(Ped me, int slot, Ped other, InteractV.Configuration.Config config) : base(me, slot)
        {
            _other = other;
            _config = config;
            CurrentTarget = other;
        }

        public override void OnEnter()
        {
            // Loading starts here so the dictionary can be ready by the time the walk-up finishes.
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.bqF());
            Status = StringTable.bqN();
        }

        public override void Process()
        {
            // Ends the state before any call that would read the partner's position.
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

            // Distance in the horizontal plane only; the height gap is tested separately.
            float distBF = new Vector2(Ped.Position.X - _other.Position.X, Ped.Position.Y - _other.Position.Y).Length();
            if (Math.Abs(Ped.Position.Z - _other.Position.Z) > ChaseFaceSlack)
            {
                Status = StringTable.bqG();
                IsDone = true;
                return;
            }

            if (distBF > HighFiveDistance)
            {
                ChaseTarget(distBF);
                return;
            }

            if (!InteractV.Helpers.AnimUtils.IsDictReady(StringTable.bqF()))
            {
                Status = StringTable.bqn();
                return;
            }

            StartScene();
        }

        void ChaseTarget(float dist)
        {
            Status = string.Format(StringTable.bqH(), dist);
            // Status refreshes every frame, while path requests are limited to one per
            // ChaseRepathMs.
            if (_chasing && Game.GameTime - _lastMoveMs <= ChaseRepathMs)
            {
                return;
            }

            // Nearly zero speed at a repath tick counts as idle; two idle ticks in a row end the
            // chase.
            if (_chasing && Ped.Speed < 0.1f)
            {
                if (_stuckNoted)
                {
                    InteractV.Helpers.DebugUtils.Log(_config, string.Format(StringTable.bqO(), Ped.Handle, _other.Handle, dist));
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
            // Prevents normalising a zero vector when both peds stand on the same spot.
            if (direction.LengthSquared() < 1e-4f)
            {
                direction = _other.ForwardVector;
            }
            direction.Normalize();

            // Goal lies HighFiveDistance from the partner along the approach direction; Process
            // stops chasing once the gap is within range.
            Vector3 target = _other.Position + direction * HighFiveDistance;
            float heading = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, direction.X, direction.Y);
            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle, target.X, target.Y, target.Z, 1.0f, -1, 0.3f, true, heading);
            _chasing = true;
            _lastMoveMs = Game.GameTime;
        }

        void StartScene()
        {
            // Set first so later frames route to UpdateScene whether or not the scene takes hold.
            _animStarted = true;
            _animStartedAt = Game.GameTime;
            Status = StringTable.bqo();

            Vector3 toPartner = _other.Position - Ped.Position;
            toPartner.Z = 0f;
            // With coincident positions, this ped's own forward vector is used instead of a zero
            // vector.
            if (toPartner.LengthSquared() < 1e-4f) { toPartner = Ped.ForwardVector; }
            toPartner.Normalize();
            // The scene origin sits on the line toward the partner, a tuned distance from this
            // ped; for example, a tuning of 0.6 with the partner due north puts it 0.6 m north of
            // this ped.
            Vector3 high5Anchor = Ped.Position + toPartner * StateTuning.Get(StringTable.azM());
            // Faces the scene from this ped toward the partner, adjusted by a tuned offset in
            // degrees.
            float sceneHeading = InteractV.Helpers.SyncSceneUtils.FacingYaw(Ped.Position, _other.Position) + StateTuning.Get(StringTable.azn());

            _sceneId = InteractV.Helpers.SyncSceneUtils.Create(high5Anchor, sceneHeading, false);
            InteractV.Helpers.SyncSceneUtils.AddPed(_sceneId, Ped, StringTable.bqF(), StringTable.bqP(), 0, true);
            InteractV.Helpers.SyncSceneUtils.AddPed(_sceneId, _other, StringTable.bqF(), StringTable.bqp(), 0, true);

            InteractV.Helpers.DebugUtils.Log(_config, string.Format(StringTable.bqQ(), Ped.Handle, _sceneId, _other.Handle));
        }

        void UpdateScene()
        {
            if (_fallbackPlaying)
            {
                // The fallback finishes once the clip is reported at 0.95 of its length.
                if (InteractV.Helpers.AnimUtils.IsAnimFinished(Ped, StringTable.bqF(), StringTable.bqP(), Game.GameTime - _animStartedAt, 0.95f))
                {
                    Status = StringTable.bqq();
                    IsDone = true;
                }
                return;
            }

            // Treated as failed only when both peds are out of the scene and 800 ms have passed
            // since it started.
            if (!InteractV.Helpers.SyncSceneUtils.IsPedInScene(Ped) && !InteractV.Helpers.SyncSceneUtils.IsPedInScene(_other))
            {
                if (Game.GameTime - _animStartedAt < 800)
                {
                    return;
                }
                InteractV.Helpers.DebugUtils.Log(_config, string.Format(StringTable.bqR(), Ped.Handle, _sceneId));
                StartFallback();
                return;
            }

            float phase = InteractV.Helpers.SyncSceneUtils.GetPhase(_sceneId);
            // Completes at phase 0.99 or higher instead of waiting for an exact 1.0.
            if (phase >= 0.99f)
            {
                Status = StringTable.bqq();
                IsDone = true;
                return;
            }

            Status = string.Format(StringTable.bqr(), phase);
        }

        void StartFallback()
        {
            // Set first so the next update skips the scene membership check.
            _fallbackPlaying = true;
            _animStartedAt = Game.GameTime;
            // Both peds are cleared before the plain clips start.
            Ped.Task.ClearAll();
            _other.Task.ClearAll();
            Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, StringTable.bqF(), StringTable.bqP(), 8f, -8f, -1, 2, 0f, false, false, false);
            Function.Call(Hash.TASK_PLAY_ANIM, _other.Handle, StringTable.bqF(), StringTable.bqp(), 8f, -8f, -1, 2, 0f, false, false, false);
        }

        public override void OnExit()
        {
            Function.Call(Hash.REMOVE_ANIM_DICT, StringTable.bqF());
            // Each ped is checked separately, so the cleanup still works if one of them has been
            // deleted.
            if (Ped != null && Ped.Exists()) Ped.Task.ClearAll();
            if (_other != null && _other.Exists()) _other.Task.ClearAll();
        }
    }
}
