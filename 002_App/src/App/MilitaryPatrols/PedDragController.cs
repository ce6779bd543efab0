/*
 * Moves the player to an incapacitated ped and then carries it or drags it, through a per-frame
 * state machine. Start checks the request, loads the drag animations through DragLock and enters
 * Approaching. After that, Update must be called every frame and goes through Approaching, then
 * Grabbing for carry mode only, then Dragging, then Releasing for carry mode only, and back to
 * Idle. A PedAligner walks the player into place, and either a PedCompanion (carry) or a
 * PedDragger (drag) handles the body. Finish resets the shared fields, and Stop or Abort end a run
 * early.
 */
using System;
using ActionDispatch;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Features.Interactions;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace App.MilitaryPatrols
{
    /// <summary>
    /// Lets the player pick up or drag an incapacitated ped: walks the player to the
    /// body, grabs it, moves backwards while the move input is held and puts the body
    /// down again on cancel.
    /// </summary>
    internal sealed class PedDragController
    {
        private readonly Config config;
        private readonly Func<bool> suppressCheck;
        /// <summary>
        /// Chosen in Start. Step.Carry uses the companion and the grab and release phases; any
        /// other value uses the dragger and goes straight to Dragging.
        /// </summary>
        private Step mode;
        private PedCompanion companion;
        private PedDragger dragger;
        private Ped currentDragTarget;
        private PedAligner aligner;
        /// <summary>
        /// True while move input is being turned into backward steps, so the backing animation is
        /// stopped only once when input ends.
        /// </summary>
        private bool backingUp;
        /// <summary>
        /// Game time in milliseconds before which no new backward step is issued. It is not reset
        /// between runs, so the first step after input resumes fires at once once the interval has
        /// passed.
        /// </summary>
        private int nextStepTime;
        private const int CancelControl = 202;
        /// <summary>
        /// Target distance limit. Start and Approaching allow AlignDistance + 2 = 6 m between
        /// player and target.
        /// </summary>
        private const float AlignDistance = 4.0f;

        private enum DragState
        {
            Approaching,
            Grabbing,
            Dragging,
            Releasing,
            Idle
        }

        private DragState state = DragState.Idle;

        public bool IsActive() => state != DragState.Idle;

        public Step GetMode() => mode;

        public Ped GetDraggedPed()
        {
            // The body is only reported during Dragging, not while approaching, grabbing or
            // releasing.
            if (state != DragState.Dragging)
            {
                return null;
            }
            return currentDragTarget;
        }

        public PedDragController(Config config, Func<bool> suppressCheck = null)
        {
            this.config = config;
            this.suppressCheck = suppressCheck;
        }

        /// <summary>
        /// Timed hint, used for one-off messages that stay for the given milliseconds (4000 at each
        /// call here).
        /// </summary>
        private static void ShowHelp(string text, int duration)
        {
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP, StringTable.TextSlot117());
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_HELP, 0, false, true, duration);
        }

        /// <summary>
        /// Hint without a duration, called every frame by the approach and drag phases to keep it
        /// on screen.
        /// </summary>
        private static void ShowHelp(string text)
        {
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP, StringTable.TextSlot117());
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_HELP, 0, false, false, -1);
        }

        /// <summary>
        /// Runs the checks in a fixed order and returns the first failure only, as a localized
        /// message chosen from a pair by the config language (null when config is null).
        /// </summary>
        public bool CanStart(Ped diver, Ped target, out string failureReason)
        {
            failureReason = null;
            if (IsActive())
            {
                failureReason = LocalizationUtils.Pick(StringTable.AlreadyDragging(), StringTable.AlreadyDraggingAlt(), this.config?.Language);
                return false;
            }
            if (suppressCheck != null && suppressCheck())
            {
                failureReason = LocalizationUtils.Pick(StringTable.SuppressedByKey(), StringTable.SuppressedByKeyAlt(), this.config?.Language);
                return false;
            }
            if (diver == null || !diver.Exists() || diver.IsDead || diver.IsInVehicle())
            {
                failureReason = LocalizationUtils.Pick(StringTable.InvalidPlayer(), StringTable.InvalidPlayerAlt(), this.config?.Language);
                return false;
            }
            if (target == null || !target.Exists() || target.IsPlayer)
            {
                failureReason = LocalizationUtils.Pick(StringTable.InvalidTarget(), StringTable.InvalidTargetAlt(), this.config?.Language);
                return false;
            }
            if (target.IsInVehicle())
            {
                failureReason = LocalizationUtils.Pick(StringTable.TargetInVehicle(), StringTable.TargetInVehicleAlt(), this.config?.Language);
                return false;
            }
            if (!IsIncapacitated(target))
            {
                failureReason = LocalizationUtils.Pick(StringTable.TargetNotIncapacitated(), StringTable.TargetNotIncapacitatedAlt(), this.config?.Language);
                return false;
            }
            if (diver.Position.DistanceTo(target.Position) > AlignDistance + 2f)
            {
                failureReason = LocalizationUtils.Pick(StringTable.TargetTooFar(), StringTable.TargetTooFarAlt(), this.config?.Language);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A dead ped counts as incapacitated, and a null or missing one does not. A living ped
        /// counts when writhing, or when ragdolled with health at most a quarter of its maximum,
        /// unless PedQuery reports someone holding it. With a maximum of 200, health 50 passes and
        /// 51 does not; a maximum of 0 or less always passes.
        /// </summary>
        internal static bool IsIncapacitated(Ped target)
        {
            if (target == null || !target.Exists() || target.IsDead)
            {
                // Reached for null, missing or dead peds alike, and true only for the dead case.
                return target != null && target.Exists() && target.IsDead;
            }
            if (Function.Call<bool>(Hash.IS_PED_IN_WRITHE, target.Handle))
            {
                return true;
            }
            if (PedQuery.GetHolder(target) != null)
            {
                return false;
            }
            if (!target.IsRagdoll && !Function.Call<bool>(Hash.IS_PED_RAGDOLL, target.Handle))
            {
                return false;
            }
            int maxHealth = target.MaxHealth;
            return maxHealth <= 0 || target.Health <= maxHealth * 0.25f;
        }

        public bool Start(Ped diver, Ped target, Step mode = Step.Carry)
        {
            if (!CanStart(diver, target, out string failureReason))
            {
                if (!string.IsNullOrEmpty(failureReason))
                {
                    ShowHelp(failureReason, 4000);
                }
                return false;
            }

            // Loading is requested before checking. When it is not ready yet, Start returns false
            // and the caller has to call again later.
            DragLock.Request();
            if (!DragLock.IsReady())
            {
                ShowHelp(LocalizationUtils.Pick(StringTable.AnimationsNotReady(), StringTable.AnimationsNotReadyAlt(), config?.Language), 4000);
                return false;
            }

            // Clears leftover helpers and help text before the new ones are made for this run.
            Stop();
            this.mode = mode;
            currentDragTarget = target;
            if (this.mode == Step.Carry)
            {
                companion = new PedCompanion(config);
                // The carry and drag aligners differ only in three arguments (-0.5 against -0.8,
                // 0.35 against 0.45, 25 against 35).
                aligner = new PedAligner(diver, target, -0.5f, false, 0f, 0.35f, true, 25f, 0f, 0f, false, true);
            }
            else
            {
                dragger = new PedDragger(config);
                aligner = new PedAligner(diver, target, -0.8f, false, 0f, 0.45f, true, 35f, 0f, 0f, false, true);
            }

            state = DragState.Approaching;
            DebugUtils.Log(config, string.Format(StringTable.DragStartLog(), this.mode, target.Handle, diver.Position.DistanceTo(target.Position)));
            return true;
        }

        public void Update()
        {
            if (state == DragState.Idle)
            {
                return;
            }

            Ped player = Game.Player.Character;
            // These checks run every frame in every active state, and each loss ends the run
            // through Stop.
            if (player == null || !player.Exists() || player.IsDead || currentDragTarget == null || !currentDragTarget.Exists())
            {
                DebugUtils.Log(config, StringTable.DragPedsLostLog());
                Stop();
                return;
            }

            if (player.IsInVehicle())
            {
                DebugUtils.Log(config, StringTable.DragPlayerInVehicleLog());
                Stop();
                return;
            }

            if (player.IsRagdoll || Function.Call<bool>(Hash.IS_PED_RAGDOLL, player.Handle))
            {
                DebugUtils.Log(config, StringTable.DragPlayerRagdollLog());
                Stop();
                return;
            }

            // Idle has no case because it returned at the top.
            switch (state)
            {
                case DragState.Approaching:
                    UpdateApproaching(player);
                    break;
                case DragState.Grabbing:
                    UpdateGrabbing(player);
                    break;
                case DragState.Dragging:
                    UpdateDragging(player);
                    break;
                case DragState.Releasing:
                    UpdateReleasing(player);
                    break;
            }
        }

        private void UpdateApproaching(Ped player)
        {
            if (IsCancelPressed())
            {
                DebugUtils.Log(config, StringTable.DragCancelledLog());
                Stop();
                return;
            }

            // The same 6 m limit as in CanStart, so a target that is moved away during the
            // approach ends the run.
            if (currentDragTarget == null || !currentDragTarget.Exists() || player.Position.DistanceTo(currentDragTarget.Position) > AlignDistance + 2f)
            {
                DebugUtils.Log(config, StringTable.DragTargetLostLog());
                Stop();
                return;
            }

            SuppressPlayerControls();
            // Failed aborts the run and Moving keeps the hint up. Aligned and any other status
            // proceed to the grab or the drag.
            switch (aligner.Update())
            {
                case PedAligner.Status.Failed:
                    DebugUtils.Log(config, StringTable.DragAlignFailedLog() + aligner.FailureReason);
                    Abort(player, aligner.FailureReason);
                    return;
                case PedAligner.Status.Moving:
                    ShowHelp(LocalizationUtils.Pick(StringTable.ApproachingHint(), StringTable.ApproachingHintAlt(), config?.Language));
                    return;
                case PedAligner.Status.Aligned:
                default:
                    // The drag animations may have been unloaded since Start, so they are
                    // requested again and the phase is retried next frame.
                    if (!DragLock.IsReady())
                    {
                        DragLock.Request();
                        return;
                    }

                    // Clearing tasks ends the aligner's movement before the 500 ms turn to face
                    // the target.
                    player.Task.ClearAll();
                    Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, player.Handle, currentDragTarget.Handle, 500);
                    if (mode == Step.Carry)
                    {
                        BeginGrab(player, currentDragTarget);
                        return;
                    }

                    BeginDrag(player, currentDragTarget);
                    return;
            }
        }

        private void BeginGrab(Ped player, Ped target)
        {
            Function.Call(Hash.CLEAR_ALL_HELP_MESSAGES);
            state = DragState.Grabbing;
            // State is set before attaching, and UpdateGrabbing then waits for the grab animation
            // to finish.
            companion.AttachCompanion(player, target);
            DebugUtils.Log(config, string.Format(StringTable.GrabStartLog(), target.Handle));
        }

        private void BeginDrag(Ped player, Ped target)
        {
            Function.Call(Hash.CLEAR_ALL_HELP_MESSAGES);
            if (dragger.StartDrag(player, target, DragLimb.Auto))
            {
                state = DragState.Dragging;
                backingUp = false;
                DebugUtils.Log(config, string.Format(StringTable.DragStartedLog(), target.Handle));
                return;
            }

            // A failed StartDrag ends the run at once with a hint, without entering Dragging.
            Abort(player, StringTable.DragStartFailed());
        }

        private void UpdateGrabbing(Ped player)
        {
            SuppressPlayerControls();
            Function.Call(Hash.CLEAR_ALL_HELP_MESSAGES);
            companion.FollowLeader(player);
            // Anim current time is a phase from 0 to 1, so the grab counts as done from 95 percent
            // on.
            if (Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, player.Handle, StringTable.GrabAnimDict(), StringTable.GrabAnimName()) < 0.95f)
            {
                return;
            }

            companion.EngageTarget(player);
            state = DragState.Dragging;
            backingUp = false;
            DebugUtils.Log(config, string.Format(StringTable.GrabFinishedLog(), currentDragTarget.Handle));
        }

        private void UpdateDragging(Ped player)
        {
            ShowHelp(LocalizationUtils.Pick(StringTable.DraggingHint(), StringTable.DraggingHintAlt(), config?.Language));
            if (IsCancelPressed())
            {
                DebugUtils.Log(config, string.Format(StringTable.DragReleaseRequestedLog(), mode, currentDragTarget.Handle));
                // Carry mode puts the body down through Releasing, while drag mode drops it at
                // once through Stop.
                if (mode == Step.Carry)
                {
                    BeginRelease(player);
                    return;
                }

                Stop();
                return;
            }

            // Backing up runs before the mode-specific hold update on every dragging frame.
            UpdateBackingUp(player);
            if (mode == Step.Carry)
            {
                companion?.ApproachAndWait(player);
                return;
            }

            dragger?.ReleaseHold(player);
        }

        private void UpdateBackingUp(Ped player)
        {
            // With no input, the only work is stopping the loop once on the frame input ends.
            if (!IsPlayerControlMoving())
            {
                if (backingUp)
                {
                    backingUp = false;
                    StopBackingAnimation(player);
                    DebugUtils.Log(config, StringTable.BackingUpStoppedLog());
                }
                return;
            }

            backingUp = true;
            // These two controls are blocked on groups 0 and 2, so only the stepped movement below
            // moves the player. IsPlayerControlMoving reads them through the disabled-control
            // natives so the input is still seen.
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 30, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 30, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 31, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 31, true);
            UpdateDragFacingGuard(player);
            PlayBackingAnimation(player);

            // Steps are throttled by game time. With a step distance of 0.5 and an interval of 250
            // ms, a new target 0.5 m behind is set every 250 ms.
            if (Game.GameTime < nextStepTime)
            {
                return;
            }

            nextStepTime = Game.GameTime + StepIntervalMs();
            Vector3 backward = -player.ForwardVector;
            Vector3 destination = player.Position + backward * StepDistance();
            // Walks to a point StepDistance behind along the player's flat facing, at WalkSpeed,
            // keeping the current heading.
            Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, player.Handle, destination.X, destination.Y, destination.Z, WalkSpeed(), -1, player.Heading, 0.1f);
        }

        private void PlayBackingAnimation(Ped player)
        {
            if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, player.Handle, StringTable.BackingAnimDict(), StringTable.BackingAnimName(), 3))
            {
                // The loop is only started when it is not already playing, so repeated calls don't
                // restart it.
                Function.Call(Hash.TASK_PLAY_ANIM, player.Handle, StringTable.BackingAnimDict(), StringTable.BackingAnimName(), 4f, -4f, -1, 1, 0f, false, false, false);
            }

            // Applied every frame, with the sign forced negative whatever the tuning value.
            Function.Call(Hash.SET_ENTITY_ANIM_SPEED, player.Handle, StringTable.BackingAnimDict(), StringTable.BackingAnimName(), -Math.Abs(BackingAnimSpeed()));
        }

        private void StopBackingAnimation(Ped player)
        {
            if (player == null || !player.Exists())
            {
                return;
            }

            Function.Call(Hash.STOP_ANIM_TASK, player.Handle, StringTable.BackingAnimDict(), StringTable.BackingAnimName(), -4f);
        }

        private static bool IsPlayerControlMoving()
        {
            // Only a positive reading above 0.35 on this axis counts; a reading the other way
            // alone does not start backing up.
            if (Function.Call<float>(Hash.GET_DISABLED_CONTROL_NORMAL, 0, 31) > 0.35f)
            {
                return true;
            }

            return Function.Call<bool>(Hash.IS_DISABLED_CONTROL_PRESSED, 0, 33);
        }

        private void UpdateDragFacingGuard(Ped player)
        {
            // The camera yaw in -180..180 is moved to 0..360 to match the ped heading.
            float cameraHeading = Function.Call<Vector3>(Hash.GET_GAMEPLAY_CAM_ROT, 2).Z;
            if (cameraHeading < 0f)
            {
                cameraHeading += 360f;
            }

            float beforeHeading = player.Heading;
            float delta = cameraHeading - beforeHeading;
            while (delta > 180f) { delta -= 360f; }
            // The difference is wrapped into -180..180 so the player turns the short way. For
            // example, camera 350 and heading 10 give 340 and then -20.
            while (delta < -180f) { delta += 360f; }

            // The turn is limited per frame. At 90 degrees per second and a 0.016 s frame, the -20
            // above becomes -1.44, so the heading goes from 10 to 8.56.
            float maxStep = TurnRate() * Game.LastFrameTime;
            if (Math.Abs(delta) > maxStep)
            {
                delta = Math.Sign(delta) * maxStep;
            }

            player.Heading = beforeHeading + delta;
        }

        private void BeginRelease(Ped player)
        {
            backingUp = false;
            StopBackingAnimation(player);
            Function.Call(Hash.CLEAR_ALL_HELP_MESSAGES);
            // Backing is stopped and the state set before RestoreCompanion, and UpdateReleasing
            // then waits on the release animation.
            state = DragState.Releasing;
            companion?.RestoreCompanion(player);
            DebugUtils.Log(config, string.Format(StringTable.ReleaseStartLog(), currentDragTarget?.Handle ?? 0));
        }

        private void UpdateReleasing(Ped player)
        {
            SuppressPlayerControls();
            Function.Call(Hash.CLEAR_ALL_HELP_MESSAGES);
            companion?.CatchUpWithPed(player);
            // Release ends at 90 percent of the release animation's phase; the body is then let go
            // and the run finished.
            if (Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, player.Handle, StringTable.GrabAnimDict(), StringTable.ReleaseAnimName()) < 0.9f)
            {
                return;
            }

            DebugUtils.Log(config, string.Format(StringTable.ReleaseFinishedLog(), currentDragTarget?.Handle ?? 0));
            companion?.ReleaseCompanion();
            currentDragTarget = null;
            Finish(player);
        }

        private static void SuppressPlayerControls()
        {
            // A control disable lasts one frame, so the callers run this every frame of the
            // approach, grab and release phases, on both control groups.
            foreach (int control in BlockedControls)
            {
                Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, control, true);
                Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, control, true);
            }
        }

        private static bool IsCancelPressed()
        {
            // Both the normal and the disabled just-pressed forms are read on both groups, so
            // cancel still registers when it is among the blocked controls.
            return Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, CancelControl)
                || Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 2, CancelControl)
                || Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, CancelControl)
                || Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 2, CancelControl);
        }

        /// <summary>
        /// Ends the run on a failure: helpers are let go, the target is cleared and the abort hint
        /// is shown for 4 s before the shared reset.
        /// </summary>
        private void Abort(Ped player, string reason)
        {
            DebugUtils.Log(config, string.Format(StringTable.DragAbortedLog(), currentDragTarget?.Handle ?? 0, reason));
            companion?.ReleaseCompanion();
            dragger?.EndDrag(player);
            currentDragTarget = null;
            ShowHelp(LocalizationUtils.Pick(StringTable.DragAbortedHint(), StringTable.DragAbortedHintAlt(), config?.Language), 4000);
            Finish(player);
        }

        /// <summary>
        /// Shared reset for every way a run ends. Hold and release animations and tasks are only
        /// cleared on a living player, but the fields and state are reset in every case.
        /// </summary>
        private void Finish(Ped player)
        {
            if (player != null && player.Exists() && !player.IsDead)
            {
                Function.Call(Hash.STOP_ANIM_TASK, player.Handle, StringTable.GrabAnimDict(), StringTable.HoldAnimName(), -4f);
                Function.Call(Hash.STOP_ANIM_TASK, player.Handle, StringTable.GrabAnimDict(), StringTable.ReleaseAnimName(), -4f);
                Function.Call(Hash.CLEAR_PED_TASKS, player.Handle);
            }

            companion = null;
            dragger = null;
            aligner = null;
            backingUp = false;
            state = DragState.Idle;
            Function.Call(Hash.CLEAR_ALL_HELP_MESSAGES);
        }

        public void Stop()
        {
            // Nothing is running, so only the help text is cleared.
            if (state == DragState.Idle && companion == null && dragger == null)
            {
                Function.Call(Hash.CLEAR_ALL_HELP_MESSAGES);
                return;
            }

            // Uses the current player character for EndDrag and Finish, which may differ from the
            // ped the run started with.
            Ped player = Game.Player.Character;
            companion?.ReleaseCompanion();
            dragger?.EndDrag(player);
            currentDragTarget = null;
            Finish(player);
        }

        /// <summary>
        /// The tuning getters below read StateTuning values and clamp them to a floor, so zero or
        /// negative settings still give usable movement.
        /// </summary>
        private static float WalkSpeed()
        {
            return Math.Max(0.1f, StateTuning.Get(StringTable.DragWalkSpeedKey()));
        }

        private static float BackingAnimSpeed()
        {
            return Math.Max(0.1f, StateTuning.Get(StringTable.DragAnimSpeedKey()));
        }

        private static float TurnRate()
        {
            return Math.Max(10f, StateTuning.Get(StringTable.DragTurnRateKey()));
        }

        private static float StepDistance()
        {
            return Math.Max(0.2f, StateTuning.Get(StringTable.DragStepDistanceKey()));
        }

        private static int StepIntervalMs()
        {
            // The value is truncated before the clamp, so 49.9 becomes 49 and then 50.
            return Math.Max(50, (int)StateTuning.Get(StringTable.DragStepIntervalKey()));
        }

        /// <summary>
        /// Blocked on groups 0 and 2 by SuppressPlayerControls during the approach, grab and
        /// release phases, but not while dragging.
        /// </summary>
        private static readonly int[] BlockedControls = { 30, 31, 21, 22, 23, 75, 24, 257, 25, 263, 140, 141, 142, 37, 13, 12 };
    }
}
