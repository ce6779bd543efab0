/*
 * Drives one ped through a headbutt on a given enemy as a per-frame state. Each Process call moves
 * through the phases in order: approach, alignment, the headbutt animation, a delayed hit, then a
 * settle wait. The state sets IsDone when the enemy is gone or dead, when a limit runs out, or
 * when the enemy recovers. Progress lives in the boolean flags and game-time stamps, which only
 * ever move forward, so each call picks up in the phase where the last one stopped. OnEnter must
 * run first to request the animation dictionary and start the timers. OnExit cleans up the
 * bystander helper, releases the dictionary and clears the ped's tasks.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Helpers;
using InteractV.Configuration;
using System;
using System.Drawing;

namespace Interactions2
{
    internal class HeadbuttTakedownState : InteractV.Runtime.StateBase
    {
        /// <summary>
        /// Counted from OnEnter and checked only until the headbutt starts; after _finished is set,
        /// the hit and settle phases keep their own timers.
        /// </summary>
        private const int MaxAttackWindowMs = 10000;
        /// <summary>
        /// Delay from starting the headbutt animation to applying the hit, and also the base of the
        /// alignment window in Process.
        /// </summary>
        private const int FinisherAimMs = 600;
        private readonly GTA.Ped _enemy;
        private readonly InteractV.Configuration.Config _config;
        /// <summary>
        /// Phase flags are set in this order: _retargetRequested while approaching,
        /// _finishingRequested once in range, _finished when the headbutt starts, and _hitApplied
        /// when the ragdoll is applied. None of them is ever cleared.
        /// </summary>
        private bool _retargetRequested;
        private bool _finishingRequested;
        private bool _finished;
        private bool _hitApplied;
        private int _noResultTime;
        private int _finisherStartTime;
        private int _lastRetargetTime;
        private int _nextSpeechTime;
        private int _hitTime;
        private int _settleTime;

        public override string DisplayName => Localization.StringTable.HeadbuttDisplayName();
        public override System.Drawing.Color DebugColor => System.Drawing.Color.OrangeRed;

        private readonly BystanderReactionHelper _reactionHelper = new BystanderReactionHelper();
        private readonly System.Random _random = new System.Random(Guid.NewGuid().GetHashCode());

        public HeadbuttTakedownState(
            GTA.Ped ped,
            int durationMs,
            GTA.Ped enemy,
            InteractV.Configuration.Config config) : base(ped, durationMs)
        {
            _enemy = enemy;
            _config = config;
            CurrentTarget = enemy;
        }

        public override void OnEnter()
        {
            GTA.Native.Function.Call(GTA.Native.Hash.REQUEST_ANIM_DICT, Localization.StringTable.TakedownAnimDict());

            _nextSpeechTime = GTA.Game.GameTime;
            _noResultTime = GTA.Game.GameTime;
        }

        public override void Process()
        {
            // Checked first on every frame and in every phase, even after the hit, so the later
            // _enemy.Position reads only run on a live ped.
            if (_enemy == null || !_enemy.Exists() || _enemy.IsDead)
            {
                IsDone = true;
                return;
            }

            // _noResultTime is set once in OnEnter and never moved, so the whole approach and
            // alignment must finish within 10 seconds of entering.
            if (!_finished && GTA.Game.GameTime - _noResultTime > MaxAttackWindowMs)
            {
                Status = Localization.StringTable.CachedText12422();
                IsDone = true;
                return;
            }

            float horizontalDistance = new Vector2(
                Ped.Position.X - _enemy.Position.X,
                Ped.Position.Y - _enemy.Position.Y).Length();

            float verticalDistance = System.Math.Abs(Ped.Position.Z - _enemy.Position.Z);
            // More than half a unit of height difference counts as a vertical target. This
            // tightens the numbers: a level target attacks from 0.6 with a hit band of 0.35 to
            // 0.7, while a vertical one uses 0.5 with a band of 0.25 to 0.6.
            bool verticalTarget = verticalDistance > 0.5f;
            float heading = GetRelativeHeading();
            float attackRange = verticalTarget ? 0.5f : 0.6f;
            float missedHitInnerLimit = verticalTarget ? 0.25f : 0.35f;
            float missedHitOuterLimit = verticalTarget ? 0.6f : 0.7f;

            if (!_finished && !_finishingRequested && horizontalDistance > attackRange)
            {
                Status = verticalTarget
                    ? string.Format(Localization.StringTable.CachedText12424(), verticalDistance)
                    : Localization.StringTable.CachedText12423();

                // Random.Next excludes its upper bound, so approach lines are spaced 1500 to 2999
                // ms apart.
                if (GTA.Game.GameTime >= _nextSpeechTime)
                {
                    Support.PedSpeech.SpeakBank(Ped, _config, Localization.StringTable.ApproachSpeechBank());
                    _nextSpeechTime = GTA.Game.GameTime + _random.Next(1500, 3000);
                }

                // The first approach frame always issues the nav-mesh task. After that it is
                // re-issued at most every 400 ms, so the path follows a moving enemy without
                // restarting the task on every frame.
                if (!_retargetRequested || GTA.Game.GameTime - _lastRetargetTime > 400)
                {
                    GTA.Native.Function.Call(
                        GTA.Native.Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                        Ped.Handle,
                        _enemy.Position.X,
                        _enemy.Position.Y,
                        _enemy.Position.Z,
                        1.0f,
                        -1,
                        verticalTarget ? 0.2f : 0.4f,
                        true,
                        _enemy.Heading);

                    _retargetRequested = true;
                    _lastRetargetTime = GTA.Game.GameTime;
                }

                return;
            }

            // Entering range clears the approach task, starts an 800 ms turn toward the enemy and
            // starts the finisher clock. It returns so that the alignment checks begin on the next
            // frame.
            if (!_finished && horizontalDistance <= attackRange && !_finishingRequested)
            {
                Status = verticalTarget
                    ? Localization.StringTable.CachedText12425()
                    : Localization.StringTable.InRangeStatus();

                _finishingRequested = true;
                _finisherStartTime = GTA.Game.GameTime;
                Ped.Task.ClearAll();
                GTA.Native.Function.Call(
                    GTA.Native.Hash.TASK_TURN_PED_TO_FACE_ENTITY,
                    Ped.Handle,
                    _enemy.Handle,
                    800);

                return;
            }

            if (_finishingRequested && !_finished)
            {
                // The window is 1000 ms for a level target and 1500 ms for a vertical one. When it
                // runs out, the headbutt starts whether or not the ped is aligned.
                int finisherWindowMs = verticalTarget ? FinisherAimMs + 900 : FinisherAimMs + 400;

                if (GTA.Game.GameTime - _finisherStartTime > finisherWindowMs)
                {
                    _finished = true;
                    _hitTime = GTA.Game.GameTime + FinisherAimMs;
                    StartHeadbutt();
                    return;
                }

                // A headbutt needs a relative heading under 30, a horizontal distance inside the
                // band and less than 1.2 of height difference. Example: a level enemy 0.5 away at
                // heading 12 starts the headbutt at once, with the hit scheduled 600 ms later.
                if (heading < 30f
                    && horizontalDistance >= missedHitInnerLimit
                    && horizontalDistance <= missedHitOuterLimit
                    && verticalDistance < 1.2f)
                {
                    _finished = true;
                    _hitTime = GTA.Game.GameTime + FinisherAimMs;
                    StartHeadbutt();
                    return;
                }

                Status = string.Format(
                    Localization.StringTable.CachedText12426(),
                    heading,
                    horizontalDistance,
                    verticalDistance);

                // Only a height difference above 1.2 ends the state without a headbutt; exactly
                // 1.2 passes neither this check nor the alignment check, so the ped keeps
                // adjusting.
                if (verticalDistance > 1.2f)
                {
                    Status = Localization.StringTable.OutOfVerticalReachStatus();
                    IsDone = true;
                    return;
                }

                // When too close, the ped steps 0.3 units straight away from the enemy along the
                // flattened line between them, keeping its current heading.
                if (horizontalDistance < missedHitInnerLimit)
                {
                    Vector3 retreatDirection = Ped.Position - _enemy.Position;
                    retreatDirection.Z = 0.0f;
                    retreatDirection.Normalize();

                    Vector3 retreatTarget = Ped.Position + retreatDirection * 0.3f;

                    GTA.Native.Function.Call(
                        GTA.Native.Hash.TASK_GO_STRAIGHT_TO_COORD,
                        Ped.Handle,
                        retreatTarget.X,
                        retreatTarget.Y,
                        retreatTarget.Z,
                        0.5f,
                        -1,
                        Ped.Heading,
                        0.1f);
                }
                else if (horizontalDistance > missedHitOuterLimit)
                {
                    // When too far, the ped walks straight toward the enemy at low speed. The turn
                    // task below then corrects its facing.
                    GTA.Native.Function.Call(
                        GTA.Native.Hash.TASK_GO_STRAIGHT_TO_COORD,
                        Ped.Handle,
                        _enemy.Position.X,
                        _enemy.Position.Y,
                        _enemy.Position.Z,
                        0.5f,
                        -1,
                        Ped.Heading,
                        verticalTarget ? 0.2f : 0.5f);
                }

                // The short turn is re-issued on every adjusting frame, so facing keeps being
                // corrected while the ped moves.
                GTA.Native.Function.Call(
                    GTA.Native.Hash.TASK_TURN_PED_TO_FACE_ENTITY,
                    Ped.Handle,
                    _enemy.Handle,
                    400);

                return;
            }

            // The hit lands once, at _hitTime. This returns so the settle checks start on the next
            // frame, 1300 ms after the hit.
            if (_finished && !_hitApplied && GTA.Game.GameTime >= _hitTime)
            {
                _hitApplied = true;
                ApplyHit();
                _settleTime = GTA.Game.GameTime + 1300;
                return;
            }

            // Only reached once the headbutt has started, so the bystander helper updates only
            // while waiting for the hit and during the settle phase.
            _reactionHelper.Update();

            // While the enemy is ragdolled, falling or getting up, the state keeps waiting. It
            // gives up 5000 ms past the settle time, which is 6300 ms after the hit.
            if (_hitApplied && GTA.Game.GameTime >= _settleTime)
            {
                if (_enemy.IsRagdoll ||
                    GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_PED_FALLING, _enemy.Handle) ||
                    GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_PED_GETTING_UP, _enemy.Handle))
                {
                    Status = Localization.StringTable.CachedText12427();

                    if (GTA.Game.GameTime > _settleTime + 5000)
                    {
                        Status = Localization.StringTable.CachedText12428();
                        IsDone = true;
                    }

                    return;
                }

                // A non-player enemy is turned to face the attacker for 2 seconds after
                // recovering; a player enemy is left under its own control.
                if (!_enemy.IsPlayer)
                {
                    GTA.Native.Function.Call(
                        GTA.Native.Hash.TASK_TURN_PED_TO_FACE_ENTITY,
                        _enemy.Handle,
                        Ped.Handle,
                        2000);
                }

                IsDone = true;
            }
        }

        private float GetRelativeHeading()
        {
            // The result feeds only the under-30 alignment test in Process, computed from the
            // ped's position and heading toward the enemy's position.
            return Animations.VectorMath.HeadingDifference(Ped.Position, Ped.Heading, _enemy.Position);
        }

        /// <summary>
        /// Clears the approach and turn tasks, makes the ped look at the enemy with no time limit
        /// (-1) and plays the takedown animation for 2400 ms. The dictionary used was requested in
        /// OnEnter.
        /// </summary>
        private void StartHeadbutt()
        {
            Status = Localization.StringTable.CachedText12429();
            Ped.Task.ClearAll();
            Ped.Task.LookAt(_enemy, -1);
            Support.PedSpeech.SpeakBank(Ped, _config, Localization.StringTable.CachedText12430());

            GTA.Native.Function.Call(
                GTA.Native.Hash.TASK_PLAY_ANIM,
                Ped.Handle,
                Localization.StringTable.TakedownAnimDict(),
                Localization.StringTable.TakedownAnimName(),
                8.0f,
                -8.0f,
                2400,
                0,
                0,
                false,
                false,
                false);
        }

        /// <summary>
        /// Runs once per headbutt. It plays the enemy's speech, triggers the bystander reaction,
        /// forces a drop if the enemy holds a weapon, then ragdolls the enemy along the flattened
        /// direction from attacker to enemy.
        /// </summary>
        private void ApplyHit()
        {
            Status = Localization.StringTable.HitLandedStatus();
            Support.PedSpeech.SpeakBank(_enemy, _config, Localization.StringTable.CachedText12431());

            _reactionHelper.TriggerReaction(_enemy, Ped, 108, 25f);

            WeaponHash attackerWeapon = (WeaponHash)GTA.Native.Function.Call<uint>(
                GTA.Native.Hash.GET_SELECTED_PED_WEAPON,
                _enemy.Handle);

            // Only a non-unarmed selection is recorded in WeaponDropRegistry before the ped is
            // made to drop it.
            if (attackerWeapon != WeaponHash.Unarmed)
            {
                WeaponDropRegistry.Register(_enemy, attackerWeapon, null);
                GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_DROPS_WEAPON, _enemy.Handle);
            }

            Vector3 direction = _enemy.Position - Ped.Position;

            // When the two peds overlap, the enemy's forward vector is used instead, so Normalize
            // gets a nonzero vector to work on.
            if (direction.Length() < 0.01f)
            {
                direction = _enemy.ForwardVector;
            }

            direction.Z = 0.0f;
            direction.Normalize();

            GTA.Native.Function.Call(
                GTA.Native.Hash.SET_PED_TO_RAGDOLL_WITH_FALL,
                _enemy.Handle,
                1500,
                2300,
                0,
                direction.X,
                direction.Y,
                0.28f,
                3.0f,
                0.0f,
                0.0f,
                0.0f,
                0.0f,
                0.0f,
                0.0f);
        }

        public override void OnExit()
        {
            // The bystander helper is cleaned up and the dictionary released even if the ped is
            // gone. Clearing tasks needs the ped to still exist.
            _reactionHelper.Cleanup();

            GTA.Native.Function.Call(GTA.Native.Hash.REMOVE_ANIM_DICT, Localization.StringTable.TakedownAnimDict());

            if (Ped != null && Ped.Exists())
            {
                Ped.Task.ClearAll();
            }
        }
    }
}
