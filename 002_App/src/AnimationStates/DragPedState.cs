/*
 * Drives one ped dragging another ped to a fixed world position, in one of three modes chosen by
 * the Step value. In Feet mode the target is a ground drag that is re-placed by hand each tick. In
 * Legs mode the target is attached to a bone of the dragger and a second helper ped joins in. In
 * Torso mode the drag is handed to PedDragger. OnEnter prepares the target and builds a
 * PedAligner, then Process runs each tick and advances the DragStage phase machine from aligning
 * through pick-up and dragging to put-down, setting Status as it goes and IsDone on success or
 * failure. Cleanup is spread over the finishing paths and repeated in OnExit, where a nulled
 * _pedDragger and a cleared _isDragAttached keep the drag from being ended or detached twice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ActionDispatch;
using Animations;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Features.Interactions;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;

namespace AnimationStates
{
    [StateAction("DRAG_PED")]
    [EditorInfo("Drag Ped", "Utility")]
    internal class DragPedState : StateBase
    {
        private const string BagDragToCar = "combat@drag_ped@";
        private const string BaseDragGetUpAnimationPlayer = "injured_pickup_back_plyr";
        private const string BaseDragGetUpAnimationPed = "injured_pickup_back_ped";
        private const string BaseDragAnimationPlayer = "injured_drag_plyr";
        private const string BaseDragAnimationPed = "injured_drag_ped";
        private const string BaseDragPutDownAnimationPlayer = "injured_putdown_plyr";
        private const string BaseDragPutDownAnimationPed = "injured_putdown_ped";
        private const int BagDragToCarLimbBone = 11816;
        /// <summary>
        /// 0.6 is the offset used while picking up and 0.5 the offset once dragging, applied either
        /// as the bone attachment Y offset or as the distance along the dragger's forward vector.
        /// </summary>
        private const float BagDragToCarSkeletonAttachmentOffset = 0.6f;
        private const float BaseDragSkeletonAttachmentOffset = 0.5f;
        /// <summary>
        /// How far behind the target's facing direction a spawned helper appears.
        /// </summary>
        private const float CarvPosDistance = 1.5f;
        /// <summary>
        /// The dragged ped; if it is null or gone, Process ends the state on its next tick.
        /// </summary>
        private readonly Ped _pedDrag;
        /// <summary>
        /// Destination; dragging stops once the dragger is within 1.5 units of it, measured in 3D.
        /// </summary>
        private readonly Vector3 _targetPosition;
        private readonly Config _config;
        private readonly Step _dragLimb;
        /// <summary>
        /// Created only in Torso and Legs modes and set back to null after EndDrag, so the
        /// finishing path and OnExit never end the same drag twice.
        /// </summary>
        private PedDragger _pedDragger;
        /// <summary>
        /// Second ped used only in Legs mode, either passed to the constructor or spawned by
        /// EnsureCombatHelper.
        /// </summary>
        private Ped _combatHelper;
        /// <summary>
        /// True only when EnsureCombatHelper spawned the helper; only then is it marked no longer
        /// needed, so a supplied helper is never released by this state.
        /// </summary>
        private bool _ownsCombatHelper;
        /// <summary>
        /// Starts at Aligning, the enum's default value, since nothing assigns it before the first
        /// Process call.
        /// </summary>
        private DragStage _phase;
        private PedAligner _pedAligner;
        /// <summary>
        /// Set only by AttachDragToCarvBone, so only Legs mode ever detaches the target.
        /// </summary>
        private bool _isDragAttached;
        /// <summary>
        /// Whether the target was dead at entry; ground drags resurrect the target first, so this
        /// flag is the only record of that.
        /// </summary>
        private bool _isPedDead;
        /// <summary>
        /// Game time before which SteerAtTarget won't reissue its go-straight task.
        /// </summary>
        private int _lastRotationUpdateTime;
        /// <summary>
        /// Game time at which the carry-mode wait for a limp target began; 0 means no wait is
        /// running.
        /// </summary>
        private int _animationReadyTime;
        /// <summary>
        /// The ped that StartDrag was called on, so that EndDrag is later called on the same ped.
        /// </summary>
        private Ped _dragOwner;

        private enum DragStage
        {
            Aligning,
            PickingUp,
            Approaching,
            PuttingDown
        }

        /// <summary>
        /// Legs and Torso have their own names; Feet and any other value use the generic name.
        /// </summary>
        public override string DisplayName => _dragLimb == Step.Legs ? StringTable.DragPedLegsName() : (_dragLimb == Step.Torso ? StringTable.DragPedTorsoName() : StringTable.DragPedName());

        public override Color DebugColor => Color.Purple;

        /// <summary>
        /// Reports the helper's handle whenever it exists, whether spawned here or supplied;
        /// otherwise an empty array.
        /// </summary>
        public override IReadOnlyCollection<int> OwnedCrewHandles => _combatHelper != null && _combatHelper.Exists() ? new[] { _combatHelper.Handle } : Array.Empty<int>();

        /// <summary>
        /// dragLimb defaults to Feet; combatHelper only matters in Legs mode.
        /// </summary>
        public DragPedState(Ped ped, int holdBackMs, Ped target, Vector3 targetPosition, Config config, Step dragLimb = Step.Feet, Ped combatHelper = null) : base(ped, holdBackMs)
        {
            _pedDrag = target;
            _targetPosition = targetPosition;
            _config = config;
            _dragLimb = dragLimb;
            _combatHelper = combatHelper;
        }

        public override void OnEnter()
        {
            // Requested here and again on each tick in ProcessApproach until DragLock.IsGranted
            // returns true; the pick-up never starts before that.
            DragLock.Request();
            if (_pedDrag != null && _pedDrag.Exists())
            {
                if (_dragLimb == Step.Torso || _dragLimb == Step.Legs)
                {
                    PrepareCarryTarget();
                }
                else
                {
                    PrepareGroundDragTarget();
                }
            }
            // Torso uses a follow distance of -0.8, the other modes -0.5. The aligner is built
            // even without a target because Process ends the state before the aligner is used.
            float followDistanceBehind = _dragLimb == Step.Torso ? -0.8f : -0.5f;
            _pedAligner = new PedAligner(base.Ped, _pedDrag, followDistanceBehind, false, 0f, 0f, true, 0f, 0f, 0f, false, true);
            // The helper has to exist before PrepareCarryDrag turns, drags and animates it.
            if (_dragLimb == Step.Legs)
            {
                EnsureCombatHelper();
            }
            Status = StringTable.DragPedStarting();
        }

        /// <summary>
        /// Makes the target a persistent mission entity with permanent and temporary event
        /// reactions blocked. Ragdoll stays enabled, and a living target is pushed into ragdoll
        /// because ProcessApproach waits until it is dead or ragdolled.
        /// </summary>
        private void PrepareCarryTarget()
        {
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, _pedDrag.Handle, true, true);
            _pedDrag.IsPersistent = true;
            _pedDrag.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, _pedDrag.Handle, true);
            Function.Call(Hash.SET_PED_CAN_RAGDOLL, _pedDrag.Handle, true);
            if (!_pedDrag.IsDead)
            {
                Function.Call(Hash.SET_PED_TO_RAGDOLL, _pedDrag.Handle, -1, -1, 0, false, false, false);
            }
            // Read after the ragdoll call, so a ragdolled living target still records false.
            _isPedDead = _pedDrag.IsDead;
            DebugUtils.Log(_config, string.Format(StringTable.DragPedCarryTargetLog(), Ped.Handle, _pedDrag.Handle, _dragLimb));
        }

        /// <summary>
        /// A dead target is resurrected and healed before any drag animation is played on it, then
        /// made invincible with ragdoll disabled. _isPedDead keeps the original state so that
        /// ProcessPutDown knows to release it.
        /// </summary>
        private void PrepareGroundDragTarget()
        {
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, _pedDrag.Handle, true, true);
            _pedDrag.IsPersistent = true;
            if (_pedDrag.IsDead)
            {
                Function.Call(Hash.RESURRECT_PED, _pedDrag.Handle);
                _pedDrag.Health = _pedDrag.MaxHealth;
                _isPedDead = true;
            }
            _pedDrag.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, _pedDrag.Handle, true);
            Function.Call(Hash.SET_ENTITY_INVINCIBLE, _pedDrag.Handle, true);
            Function.Call(Hash.SET_PED_CAN_RAGDOLL, _pedDrag.Handle, false);
            DebugUtils.Log(_config, string.Format(StringTable.DragPedGroundTargetLog(), Ped.Handle, _pedDrag.Handle, _isPedDead));
        }

        /// <summary>
        /// Moves the target distanceMultiplier units along the dragger's forward vector, one unit
        /// below the dragger's Z, with the dragger's heading. For example, a dragger at (10,5,20)
        /// facing +Y with 0.5 gives (10,5.5,19). Feet targets are never attached, so this runs on
        /// every drag tick.
        /// </summary>
        private void PositionTargetBehind(float distanceMultiplier)
        {
            if (_pedDrag == null || !_pedDrag.Exists())
            {
                return;
            }
            Vector3 ahead = Ped.Position + Ped.ForwardVector * distanceMultiplier;
            _pedDrag.Position = new Vector3(ahead.X, ahead.Y, Ped.Position.Z - 1f);
            _pedDrag.Heading = Ped.Heading;
        }

        /// <summary>
        /// Keeps an existing live helper. Otherwise it spawns one with the dragger's own model 1.5
        /// units behind the target's facing direction, turned opposite the dragger (a heading of
        /// 270 becomes 90), and tells it to face the target for 500 ms.
        /// </summary>
        private void EnsureCombatHelper()
        {
            if (_combatHelper == null || !_combatHelper.Exists() || !_combatHelper.IsAlive)
            {
                Vector3 spawnPosition = _pedDrag.Position - _pedDrag.ForwardVector * CarvPosDistance;
                Model model = Ped.Model;
                if (!model.IsLoaded)
                {
                    // Requests the model with a 1000 ms timeout; CreatePed runs whatever the
                    // result, and a null or missing ped just leaves Legs mode without a helper.
                    model.Request(1000);
                }
                _combatHelper = World.CreatePed(model, spawnPosition, 0f);
                if (_combatHelper != null && _combatHelper.Exists())
                {
                    _ownsCombatHelper = true;
                    _combatHelper.BlockPermanentEvents = true;
                    Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, _combatHelper.Handle, true);
                    _combatHelper.Heading = (Ped.Heading + 180f) % 360f;
                    Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, _combatHelper.Handle, _pedDrag.Handle, 500);
                }
            }
        }

        /// <summary>
        /// Runs every tick: a missing target ends the state at once; otherwise the current phase's
        /// handler runs and decides whether to advance _phase.
        /// </summary>
        public override void Process()
        {
            if (_pedDrag == null || !_pedDrag.Exists())
            {
                base.IsDone = true;
            }
            else
            {
                switch (_phase)
                {
                    case DragStage.Aligning:
                        ProcessApproach();
                        break;
                    case DragStage.PickingUp:
                        ProcessBeginAnimation();
                        break;
                    case DragStage.Approaching:
                        ProcessDragging();
                        break;
                    case DragStage.PuttingDown:
                        ProcessPutDown();
                        break;
                }
            }
        }

        /// <summary>
        /// Any aligner status other than Failed or Moving counts as arrived and lets the code below
        /// run.
        /// </summary>
        private void ProcessApproach()
        {
            switch (_pedAligner.Update())
            {
                case PedAligner.Status.Failed:
                    DebugUtils.Log(_config, string.Format(StringTable.DragPedAlignFailedLog(), Ped.Handle, _pedDrag.Handle));
                    base.IsDone = true;
                    return;
                case PedAligner.Status.Moving:
                    Status = string.Format(StringTable.DragPedAligning(), _pedAligner.DistanceToSpot);
                    return;
            }
            // Re-requested on each tick while not granted, which keeps the state in Aligning.
            if (!DragLock.IsGranted())
            {
                DragLock.Request();
                Status = StringTable.DragPedWaitingForLock();
                return;
            }
            // Carry modes wait for the target to be dead or ragdolled. For example, if the wait
            // starts at game time 10000 and the target is still standing at 14001 (4001 ms later),
            // the state ends.
            if (_dragLimb == Step.Torso || _dragLimb == Step.Legs)
            {
                if (!_pedDrag.IsDead && !_pedDrag.IsRagdoll)
                {
                    Status = StringTable.DragPedWaitingForTarget();
                    if (_animationReadyTime == 0)
                    {
                        _animationReadyTime = Game.GameTime;
                    }
                    else if (Game.GameTime - _animationReadyTime > 4000)
                    {
                        DebugUtils.Log(_config, string.Format(StringTable.DragPedTargetTimeoutLog(), Ped.Handle, _pedDrag.Handle, _dragLimb));
                        base.IsDone = true;
                    }
                    return;
                }
            }
            _animationReadyTime = 0;
            // Existing tasks are cleared before the turn tasks and the animations started by
            // PrepareCarryDrag are issued.
            Ped.Task.ClearAll();
            Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, _pedDrag.Handle, 500);
            if (_dragLimb == Step.Legs && _combatHelper != null && _combatHelper.Exists() && _combatHelper.IsAlive)
            {
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, _combatHelper.Handle, Ped.Handle, 500);
            }
            PrepareCarryDrag();
        }

        /// <summary>
        /// Torso mode starts PedDragger on the dragger and jumps straight to Approaching, ending
        /// the state if StartDrag returns false. Feet and Legs enter PickingUp instead: the target
        /// is placed at offset 0.6, attached to the bone in Legs mode or repositioned in Feet mode.
        /// Pick-up animations then start on the dragger, the target and, in Legs mode, a live
        /// helper.
        /// </summary>
        private void PrepareCarryDrag()
        {
            if (_dragLimb == Step.Torso)
            {
                DebugUtils.Log(_config, string.Format(StringTable.DragPedTorsoStartLog(), Ped.Handle, _pedDrag.Handle, _pedDrag.IsDead, _pedDrag.IsRagdoll));
                _dragOwner = Ped;
                _pedDragger = new PedDragger(_config);
                // Torso passes DragLimb.Feet to StartDrag.
                bool started = _pedDragger.StartDrag(Ped, _pedDrag, DragLimb.Feet);
                DebugUtils.Log(_config, string.Format(StringTable.DragPedTorsoResultLog(), Ped.Handle, started));
                if (!started)
                {
                    DebugUtils.Log(_config, string.Format(StringTable.DragPedTorsoFailedLog(), Ped.Handle, _pedDrag.Handle));
                    base.IsDone = true;
                }
                else
                {
                    _phase = DragStage.Approaching;
                    Status = StringTable.DragPedTorsoDragging();
                    DebugUtils.Log(_config, string.Format(StringTable.DragPedTorsoStartedLog(), Ped.Handle, _pedDrag.Handle));
                }
            }
            else
            {
                _phase = DragStage.PickingUp;
                Status = _dragLimb == Step.Legs ? StringTable.DragPedLegsPickingUp() : StringTable.DragPedPickingUp();
                if (_dragLimb == Step.Legs)
                {
                    _dragOwner = _combatHelper;
                    _pedDragger = new PedDragger(_config);
                    // A failed StartDrag on the helper is only logged and the pick-up goes on.
                    // Without a live helper StartDrag is skipped, but the PedDragger stays set, so
                    // cleanup calls EndDrag on _dragOwner, or on Ped when the helper is null.
                    if (_combatHelper != null && _combatHelper.Exists() && _combatHelper.IsAlive && !_pedDragger.StartDrag(_combatHelper, _pedDrag, DragLimb.Feet))
                    {
                        DebugUtils.Log(_config, string.Format(StringTable.DragPedHelperFailedLog(), Ped.Handle, _pedDrag.Handle));
                    }
                }
                if (_dragLimb == Step.Legs)
                {
                    AttachDragToCarvBone(BagDragToCarSkeletonAttachmentOffset);
                }
                else
                {
                    PositionTargetBehind(BagDragToCarSkeletonAttachmentOffset);
                }
                Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, StringTable.DragAnimDictionary(), StringTable.PickupPlayerAnim(), 8f, -8f, -1, 2, 0f, false, false, false);
                Function.Call(Hash.TASK_PLAY_ANIM, _pedDrag.Handle, StringTable.DragAnimDictionary(), StringTable.PickupPedAnim(), 8f, -8f, -1, 131082, 0f, false, false, false);
                if (_dragLimb == Step.Legs && _combatHelper != null && _combatHelper.Exists() && _combatHelper.IsAlive)
                {
                    Function.Call(Hash.TASK_PLAY_ANIM, _combatHelper.Handle, StringTable.DragAnimDictionary(), StringTable.PickupPlayerAnim(), 8f, -8f, -1, 2, 0f, false, false, false);
                }
                DebugUtils.Log(_config, string.Format(StringTable.DragPedPickupStartedLog(), Ped.Handle, _pedDrag.Handle, _dragLimb));
            }
        }

        /// <summary>
        /// Waits until the dragger's pick-up animation reaches 0.95 of its length. Then the target
        /// moves to offset 0.5, and the dragger and target switch to the drag animations.
        /// </summary>
        private void ProcessBeginAnimation()
        {
            if (!(Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, StringTable.DragAnimDictionary(), StringTable.PickupPlayerAnim()) < 0.95f))
            {
                if (_dragLimb == Step.Legs)
                {
                    AttachDragToCarvBone(BaseDragSkeletonAttachmentOffset);
                }
                else
                {
                    PositionTargetBehind(BaseDragSkeletonAttachmentOffset);
                }
                Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, StringTable.DragAnimDictionary(), StringTable.DragPlayerAnim(), 8f, -8f, -1, 49, 0f, false, false, false);
                Function.Call(Hash.TASK_PLAY_ANIM, _pedDrag.Handle, StringTable.DragAnimDictionary(), StringTable.DragPedAnim(), 8f, -8f, -1, 131081, 0f, false, false, false);
                // Collision between the helper and both other peds is switched off. The helper is
                // then attached to the dragger 1.85 units along its Y axis, rotated 180 degrees,
                // and plays the dragger's drag animation.
                if (_dragLimb == Step.Legs && _combatHelper != null && _combatHelper.Exists() && _combatHelper.IsAlive)
                {
                    Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, Ped.Handle, _combatHelper.Handle, false);
                    Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, _combatHelper.Handle, Ped.Handle, false);
                    Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, _pedDrag.Handle, _combatHelper.Handle, false);
                    Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, _combatHelper.Handle, _pedDrag.Handle, false);
                    Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, _combatHelper.Handle, Ped.Handle, 0, 0f, 1.85f, 0f, 0f, 0f, 180f, false, false, false, false, 2, true);
                    Function.Call(Hash.TASK_PLAY_ANIM, _combatHelper.Handle, StringTable.DragAnimDictionary(), StringTable.DragPlayerAnim(), 8f, -8f, -1, 1, 0f, false, false, false);
                }
                _phase = DragStage.Approaching;
                Status = ((_dragLimb == Step.Legs) ? StringTable.DragPedLegsDragging() : StringTable.DragPedDragging());
                DebugUtils.Log(_config, string.Format(StringTable.DragPedDraggingStartedLog(), Ped.Handle, _pedDrag.Handle, _dragLimb));
            }
        }

        /// <summary>
        /// Attaches the target to bone BagDragToCarLimbBone of the dragger at the given Y offset
        /// and sets the flag that DetachAndCleanupDragHelpers checks. Legs mode calls this twice,
        /// first with 0.6 at pick-up and then with 0.5 once dragging.
        /// </summary>
        private void AttachDragToCarvBone(float followDistanceBehind)
        {
            Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, _pedDrag.Handle, Ped.Handle, BagDragToCarLimbBone, 0f, followDistanceBehind, 0f, 0f, 0f, 0f, false, false, false, false, 2, false);
            _isDragAttached = true;
            DebugUtils.Log(_config, string.Format(StringTable.DragPedAttachedLog(), Ped.Handle, _pedDrag.Handle, BagDragToCarLimbBone, followDistanceBehind));
        }

        /// <summary>
        /// Finishes when the dragger is within 1.5 units of _targetPosition in 3D. For example, a
        /// dragger at (0,0,0) and a target at (1,1,0.5) are exactly 1.5 apart and finish. Otherwise
        /// it steers the dragger and keeps each mode's pieces in place.
        /// </summary>
        private void ProcessDragging()
        {
            float value = Ped.Position.DistanceTo(_targetPosition);
            if (value <= 1.5f)
            {
                FinishDrag();
                return;
            }
            SteerAtTarget(Ped, _targetPosition);
            if (_dragLimb == Step.Torso)
            {
                // In Torso mode this state only steers and calls ReleaseHold each tick; it touches
                // neither the target's position nor its animations.
                _pedDragger?.ReleaseHold(Ped);
                Status = string.Format(StringTable.DragPedTorsoProgress(), value);
                return;
            }
            if (_dragLimb == Step.Feet)
            {
                // Unattached Feet targets are re-placed at offset 0.5 every tick to follow the
                // dragger.
                PositionTargetBehind(BaseDragSkeletonAttachmentOffset);
            }
            // Restarts the target's drag animation if it stopped; the block below does the same
            // for a live helper in Legs mode.
            if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, _pedDrag.Handle, StringTable.DragAnimDictionary(), StringTable.DragPedAnim(), 3))
            {
                Function.Call(Hash.TASK_PLAY_ANIM, _pedDrag.Handle, StringTable.DragAnimDictionary(), StringTable.DragPedAnim(), 8f, -8f, -1, 131081, 0f, false, false, false);
            }
            if (_dragLimb == Step.Legs && _combatHelper != null && _combatHelper.Exists() && _combatHelper.IsAlive && !Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, _combatHelper.Handle, StringTable.DragAnimDictionary(), StringTable.DragPlayerAnim(), 3))
            {
                Function.Call(Hash.TASK_PLAY_ANIM, _combatHelper.Handle, StringTable.DragAnimDictionary(), StringTable.DragPlayerAnim(), 8f, -8f, -1, 1, 0f, false, false, false);
            }
            Status = ((_dragLimb == Step.Legs) ? string.Format(StringTable.DragPedLegsProgress(), value) : string.Format(StringTable.DragPedProgress(), value));
        }

        /// <summary>
        /// Turns pedInSteer toward a heading 180 degrees off the bearing to the target, by at most
        /// 140 degrees per second. For example, a target heading of 350 and a current heading of 10
        /// give 340, wrapped to -20; at a 0.0167 s frame the cap of about 2.33 degrees leaves the
        /// heading at 7.67. Targets under 0.1 units away horizontally are ignored.
        /// </summary>
        private void SteerAtTarget(Ped pedInSteer, Vector3 targetPosition)
        {
            Vector3 toTarget = targetPosition - pedInSteer.Position;
            toTarget.Z = 0f;
            if (toTarget.Length() < 0.1f)
            {
                return;
            }
            Vector3 normalized = toTarget.Normalized;
            float targetHeading = (VectorMath.BearingBetween(pedInSteer.Position, targetPosition) + 180f) % 360f;
            float currentHeading = pedInSteer.Heading;
            float turn = targetHeading - currentHeading;
            while (turn > 180f)
            {
                turn -= 360f;
            }
            while (turn < -180f)
            {
                turn += 360f;
            }
            float maxTurn = 140f * Game.LastFrameTime;
            if (Math.Abs(turn) > maxTurn)
            {
                turn = Math.Sign(turn) * maxTurn;
            }
            pedInSteer.Heading = currentHeading + turn;
            // Keeps the walk animation playing with its speed set to -1 on every call; the drag
            // animation below is re-applied if something stopped it.
            if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, pedInSteer.Handle, StringTable.WalkAnimDictionary(), StringTable.WalkAnim(), 3))
            {
                Function.Call(Hash.TASK_PLAY_ANIM, pedInSteer.Handle, StringTable.WalkAnimDictionary(), StringTable.WalkAnim(), 4f, -4f, -1, 1, 0f, false, false, false);
            }
            Function.Call(Hash.SET_ENTITY_ANIM_SPEED, pedInSteer.Handle, StringTable.WalkAnimDictionary(), StringTable.WalkAnim(), -1f);
            // Reissued at most every 450 ms, aiming 1.5 units ahead along the flattened direction
            // to the target at the ped's own height, with targetHeading as the final heading.
            if (Game.GameTime >= _lastRotationUpdateTime)
            {
                _lastRotationUpdateTime = Game.GameTime + 450;
                Vector3 goal = pedInSteer.Position + normalized * 1.5f;
                Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, pedInSteer.Handle, goal.X, goal.Y, goal.Z, 0.95f, -1, targetHeading, 0.1f);
            }
            if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, pedInSteer.Handle, StringTable.DragAnimDictionary(), StringTable.DragPlayerAnim(), 3))
            {
                Function.Call(Hash.TASK_PLAY_ANIM, pedInSteer.Handle, StringTable.DragAnimDictionary(), StringTable.DragPlayerAnim(), 8f, -8f, -1, 49, 0f, false, false, false);
            }
        }

        /// <summary>
        /// Stops the dragger's walk and drag animations. Carry modes end the state at once with no
        /// put-down animation. Feet mode plays put-down animations on both peds and enters
        /// PuttingDown, which waits for them to finish.
        /// </summary>
        private void FinishDrag()
        {
            Ped.Task.ClearAll();
            Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, StringTable.WalkAnimDictionary(), StringTable.WalkAnim(), -4f);
            Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, StringTable.DragAnimDictionary(), StringTable.DragPlayerAnim(), -4f);
            if (_dragLimb == Step.Torso || _dragLimb == Step.Legs)
            {
                PlayPlayerOnlyPutDown();
                return;
            }
            Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, StringTable.DragAnimDictionary(), StringTable.PutDownPlayerAnim(), 8f, -8f, -1, 0, 0f, false, false, false);
            Function.Call(Hash.TASK_PLAY_ANIM, _pedDrag.Handle, StringTable.DragAnimDictionary(), StringTable.PutDownPedAnim(), 8f, -8f, -1, 131082, 0f, false, false, false);
            _phase = DragStage.PuttingDown;
            Status = StringTable.DragPedPuttingDown();
        }

        /// <summary>
        /// Ends a Torso or Legs drag without any animation. It detaches the target and helper, ends
        /// PedDragger on the ped that started it, and releases the target whatever its state at
        /// entry. The helper is released only if it was spawned here, then the state ends.
        /// </summary>
        private void PlayPlayerOnlyPutDown()
        {
            DetachAndCleanupDragHelpers();
            if (_dragLimb == Step.Legs && _combatHelper != null && _combatHelper.Exists())
            {
                Function.Call(Hash.DETACH_ENTITY, _combatHelper.Handle, false, true);
            }
            if (_pedDragger != null)
            {
                _pedDragger.EndDrag(_dragOwner ?? Ped);
                _pedDragger = null;
            }
            if (_pedDrag != null && _pedDrag.Exists())
            {
                Function.Call(Hash.SET_ENTITY_INVINCIBLE, _pedDrag.Handle, false);
                _pedDrag.IsPersistent = false;
                Function.Call(Hash.SET_ENTITY_AS_NO_LONGER_NEEDED, _pedDrag.Handle);
            }
            if (_combatHelper != null && _combatHelper.Exists() && _ownsCombatHelper)
            {
                _combatHelper.MarkAsNoLongerNeeded();
            }
            base.IsDone = true;
            Status = StringTable.DragPedDone();
            DebugUtils.Log(_config, string.Format(StringTable.DragPedReleasedLog(), Ped.Handle, _pedDrag.Handle, _dragLimb));
        }

        /// <summary>
        /// Waits until the put-down animation reaches 0.9, then detaches the target and releases it
        /// only if it was dead at entry. It detaches the helper, releasing it if owned, and ends
        /// the state. A target alive at entry keeps its invincible and persistent flags here;
        /// OnExit clears those for any existing target.
        /// </summary>
        private void ProcessPutDown()
        {
            if (!(Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, StringTable.DragAnimDictionary(), StringTable.PutDownPlayerAnim()) < 0.9f))
            {
                DetachAndCleanupDragHelpers();
                if (_isPedDead && _pedDrag != null && _pedDrag.Exists())
                {
                    Function.Call(Hash.SET_ENTITY_INVINCIBLE, _pedDrag.Handle, false);
                    _pedDrag.IsPersistent = false;
                    Function.Call(Hash.SET_ENTITY_AS_NO_LONGER_NEEDED, _pedDrag.Handle);
                }
                if (_combatHelper != null && _combatHelper.Exists())
                {
                    Function.Call(Hash.DETACH_ENTITY, _combatHelper.Handle, false, true);
                    if (_ownsCombatHelper)
                    {
                        _combatHelper.MarkAsNoLongerNeeded();
                    }
                }
                base.IsDone = true;
                Status = StringTable.DragPedDone();
                DebugUtils.Log(_config, string.Format(StringTable.DragPedPutDownLog(), Ped.Handle, _pedDrag.Handle));
            }
        }

        /// <summary>
        /// Detaches only when AttachDragToCarvBone attached the target, then clears the flag, so
        /// the finishing paths and OnExit together detach the target at most once.
        /// </summary>
        private void DetachAndCleanupDragHelpers()
        {
            if (!_isDragAttached)
            {
                return;
            }
            if (_pedDrag != null && _pedDrag.Exists())
            {
                Function.Call(Hash.DETACH_ENTITY, _pedDrag.Handle, false, true);
            }
            _isDragAttached = false;
        }

        /// <summary>
        /// Repeats the cleanup however the state ended. It stops the dragger's animations, ends
        /// PedDragger if still set, detaches the helper and releases it if owned, then detaches and
        /// releases the target. EndDrag and the target detach don't run twice after a finishing
        /// path because _pedDragger and _isDragAttached were already cleared.
        /// </summary>
        public override void OnExit()
        {
            Ped.Task.ClearAll();
            Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, StringTable.WalkAnimDictionary(), StringTable.WalkAnim(), -4f);
            Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, StringTable.DragAnimDictionary(), StringTable.DragPlayerAnim(), -4f);
            if (_pedDragger != null)
            {
                _pedDragger.EndDrag(_dragOwner ?? Ped);
                _pedDragger = null;
            }
            if (_combatHelper != null && _combatHelper.Exists())
            {
                Function.Call(Hash.DETACH_ENTITY, _combatHelper.Handle, false, true);
                if (_ownsCombatHelper)
                {
                    _combatHelper.MarkAsNoLongerNeeded();
                }
            }
            DetachAndCleanupDragHelpers();
            if (_pedDrag != null && _pedDrag.Exists())
            {
                Function.Call(Hash.SET_ENTITY_INVINCIBLE, _pedDrag.Handle, false);
                _pedDrag.IsPersistent = false;
                Function.Call(Hash.SET_ENTITY_AS_NO_LONGER_NEEDED, _pedDrag.Handle);
            }
        }
    }
}
