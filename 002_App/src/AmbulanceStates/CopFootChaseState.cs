/*
 * Drives an officer ped through a foot chase by running one child state at a time and switching to
 * the next when the child reports done. Follow runs a pursuit child and Wait runs a dive-tackle
 * child. If the tackle holds a captive, the chase moves to Arrest (a combat child) and then
 * Release (a suspect get-up child); otherwise it loops back to Follow. After Release, the suspect
 * plays an idle animation, the officer aims a pistol at them, and the state marks itself done.
 * Walk-rate overrides for both peds come from shared tuning and are set back to 1.0 on finish or
 * exit.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Interactions;
using Interactions3;

namespace AmbulanceStates
{
    [StateAction("COP_FOOT_CHASE")]
    [EditorInfo("Cop Foot Chase", "Police")]
    internal class CopFootChaseState : StateBase
    {
        /// <summary>
        /// Complete has no child state in SetPhase; it is only assigned directly when the chase
        /// ends.
        /// </summary>
        private enum ChasePhase
        {
            Follow = 0,
            Wait = 1,
            Arrest = 2,
            Release = 3,
            Complete = 4
        }

        private readonly Ped _suspect;
        private readonly Config _cfg;

        private const string ArrestDict = "mp_arrest_paired";

        private const string FleeingIdleAnimation =
            "crook_p1_idle";

        private ChasePhase _phase;
        /// <summary>
        /// Active child state; it is null before OnEnter succeeds and after Finish, and Process
        /// does nothing while it is null.
        /// </summary>
        private StateBase _currentState;
        /// <summary>
        /// Kept apart from _currentState so AdvancePhase can still ask the tackle child about its
        /// captive; a new one is created on every entry to Wait.
        /// </summary>
        private CopDiveTackleAction _warningState;

        public override string DisplayName
            => "Cop Foot Chase";

        public override Color DebugColor
            => Color.MediumPurple;

        public CopFootChaseState(
            Ped ped,
            int duration,
            Ped suspect,
            Config cfg)
            : base(ped, duration)
        {
            _suspect = suspect;
            _cfg = cfg;
        }

        /// <summary>
        /// Last StateTuning revision loaded; RefreshPursuitTuning skips reloading while the
        /// revision is unchanged.
        /// </summary>
        private int _tuningRevision = -1;

        /// <summary>
        /// Defaults only until OnEnter forces the first tuning load.
        /// </summary>
        private float _pursuitWalkRate = 1.25f;
        private float _suspectInitialWalkRate = 1.0f;

        public override void OnEnter()
        {
            // On invalid peds no child state is created and IsDone is set, so Process exits at its
            // first check.
            if (Ped == null ||
                !Ped.Exists() ||
                _suspect == null ||
                !_suspect.Exists())
            {
                IsDone = true;
                Status = "Invalid pursuit targets";
                return;
            }

            // Forced so values load even if the current revision matches the cached one.
            RefreshPursuitTuning(true);
            SetOfficerWalkRate(_pursuitWalkRate);
            SetSuspectWalkRate(_suspectInitialWalkRate);

            SetPhase(ChasePhase.Follow);

            DebugUtils.Log(
                _cfg,
                $"Cop foot chase | Cop={Ped.Handle} | " +
                $"Suspect={_suspect.Handle}"
            );
        }

        public override void Process()
        {
            if (IsDone)
                return;

            // Unlike OnEnter, each tick also treats a dead officer or suspect as an end; Finish
            // exits the child and resets both walk rates.
            if (Ped == null ||
                !Ped.Exists() ||
                Ped.IsDead ||
                _suspect == null ||
                !_suspect.Exists() ||
                _suspect.IsDead)
            {
                Finish("Invalid pursuit targets");
                return;
            }

            if (_currentState == null)
                return;

            RefreshPursuitTuning();

            // Rates are reapplied every tick only in Follow and Wait; entering Arrest sets the
            // officer back to 1.0 and later phases leave rates alone.
            if (_phase == ChasePhase.Follow || _phase == ChasePhase.Wait)
            {
                SetOfficerWalkRate(_pursuitWalkRate);
                SetSuspectWalkRate(_suspectInitialWalkRate);
            }

            // The child runs first, and if it finishes on this tick, the next phase is set up in
            // the same tick.
            _currentState.Process();

            if (_currentState.IsDone)
                AdvancePhase();
        }

        private void AdvancePhase()
        {
            switch (_phase)
            {
                case ChasePhase.Follow:

                    SetPhase(ChasePhase.Wait);
                    break;

                // With a captive the chase goes to Arrest; without one it builds a fresh pursuit
                // child, and the Follow/Wait cycle has no retry limit.
                case ChasePhase.Wait:

                    if (_warningState != null &&
                        _warningState.HasCaptive())
                    {
                        SetOfficerWalkRate(1.0f);
                        SetPhase(ChasePhase.Arrest);
                    }
                    else
                    {
                        SetPhase(ChasePhase.Follow);
                    }
                    break;

                case ChasePhase.Arrest:

                    SetPhase(ChasePhase.Release);
                    break;

                // ExecuteFullPerpArrest sets IsDone, so no phase follows Release.
                case ChasePhase.Release:

                    ExecuteFullPerpArrest();
                    break;
            }
        }

        private void SetPhase(ChasePhase phase)
        {
            // The outgoing child must be exited before it is replaced, because nothing else keeps
            // a reference to it.
            if (_currentState != null)
                _currentState.ExitState();

            _phase = phase;

            switch (phase)
            {
                case ChasePhase.Follow:

                    _currentState =
                        new CopFootPursuitState(
                            Ped,
                            Duration,
                            _suspect,
                            _cfg,
                            false);
                    break;

                case ChasePhase.Wait:

                    _warningState =
                        new CopDiveTackleAction(
                            Ped,
                            Duration,
                            _suspect,
                            _cfg,
                            0,
                            true);

                    _currentState = _warningState;
                    break;

                case ChasePhase.Arrest:

                    _currentState =
                        new CombatState(
                            Ped,
                            Duration,
                            _suspect,
                            _cfg
                        );
                    break;

                case ChasePhase.Release:

                    _currentState =
                        new SuspectGetUpState(
                            _suspect,
                            Duration,
                            _cfg
                        );
                    break;
            }

            // Status takes the child's status right after OnEnter and is not refreshed on later
            // ticks here.
            _currentState.OnEnter();

            Status =
                $"{_phase}: " +
                $"{_currentState.Status}";
        }

        private void ExecuteFullPerpArrest()
        {
            // The suspect has already been checked as existing and alive earlier in this tick's
            // Process call.
            Function.Call(
                Hash.TASK_PLAY_ANIM,
                _suspect.Handle,
                ArrestDict,
                FleeingIdleAnimation,
                4f,
                -2f,
                -1,
                1,
                1f,
                false,
                false,
                false);

            // Only the officer is rechecked before being tasked to draw a pistol and aim at the
            // suspect.
            if (Ped != null && Ped.Exists())
            {
                Function.Call(
                    Hash.SET_CURRENT_PED_WEAPON,
                    Ped.Handle,
                    (uint)WeaponHash.Pistol,
                    true);

                Function.Call(
                    Hash.TASK_AIM_GUN_AT_ENTITY,
                    Ped.Handle,
                    _suspect.Handle,
                    -1,
                    false);
            }

            // IsDone is set directly instead of through Finish, so walk rates stay as they are
            // until OnExit resets them.
            _phase = ChasePhase.Complete;
            Status = "Full arrest from foot chase";

            IsDone = true;

            DebugUtils.Log(
                _cfg,
                $"Cop foot chase | Full arrest confirmed | " +
                $"Cop={Ped.Handle} | Suspect={_suspect.Handle}"
            );
        }


        /// <summary>
        /// Reloads the officer and suspect rates when the tuning revision changes or when force is
        /// true, and logs the new values.
        /// </summary>
        private void RefreshPursuitTuning(bool force = false)
        {
            int revision = StateTuning.Revision;
            if (!force && revision == _tuningRevision)
                return;

            _tuningRevision = revision;
            _pursuitWalkRate = StateTuning.Get("Pursuit Walk Rate");
            _suspectInitialWalkRate = StateTuning.Get("SuspectInitialWalkRate");
            DebugUtils.Log(
                _cfg,
                $"Cop foot chase | Pursuit tuning refresh rev={revision} | " +
                $"CopRate={_pursuitWalkRate:0.00} | " +
                $"SuspectRate={_suspectInitialWalkRate:0.00}"
            );
        }

        private void SetOfficerWalkRate(float rate)
        {
            if (Ped == null || !Ped.Exists())
                return;

            // The officer rate is capped, so a tuned 1.25 becomes 1.18, while 1.0 passes
            // unchanged.
            Function.Call(
                Hash.SET_PED_MOVE_RATE_OVERRIDE,
                Ped.Handle,
                Math.Min(rate, 1.18f));
        }


        private void SetSuspectWalkRate(float rate)
        {
            // The suspect rate has no cap, and a dead suspect is skipped, unlike the officer, who
            // is only checked for existence.
            if (_suspect == null || !_suspect.Exists() || _suspect.IsDead)
                return;

            Function.Call(
                Hash.SET_PED_MOVE_RATE_OVERRIDE,
                _suspect.Handle,
                rate);
        }

        /// <summary>
        /// Ends the chase without an arrest and returns both peds to the normal walk rate.
        /// </summary>
        private void Finish(string reason)
        {
            if (_currentState != null)
                _currentState.ExitState();

            _currentState = null;
            _phase = ChasePhase.Complete;

            SetOfficerWalkRate(1.0f);
            SetSuspectWalkRate(1.0f);

            Status = reason;
            IsDone = true;

            DebugUtils.Log(
                _cfg,
                $"Cop foot chase ended without arrest | {reason}"
            );
        }

        /// <summary>
        /// Resets both rates however the chase ended, but leaves any remaining child state
        /// untouched.
        /// </summary>
        public override void OnExit()
        {
            SetOfficerWalkRate(1.0f);
            SetSuspectWalkRate(1.0f);
        }
    }
}
