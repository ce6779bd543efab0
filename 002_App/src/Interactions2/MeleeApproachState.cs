/*
 * Runs one ped, the reactor, through a paired melee move against a target ped, one tick at a time.
 * Process first ends the state if either ped is gone, dead or more than 40 m apart, then
 * dispatches on _phase: Approach follows the target on the nav mesh, Align walks or turns the
 * reactor onto a standoff point in front of or behind the target, and Engage plays one
 * synchronized scene per ped and watches its phase. Per-kind tuning is copied at construction from
 * the static Profiles table, which lines up by position with InteractionKinds. The outcome mode
 * decides whether the target stays in its scene, is ragdolled, or is ragdolled and killed. The
 * flags shared by ProcessEngage, UpdateTargetOutcome, TryComplete and OnExit (_targetReleased,
 * _reactorSceneFinished, _finishHandled, _targetRagdollSeen) settle when the state is complete and
 * what OnExit must undo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace Interactions2
{
    /// <summary>
    /// Each instance owns one reactor and target pair and moves forward only: Approach, then Align,
    /// then Engage. It ends through IsDone, which is set by an early exit in Process, by Abort or
    /// by TryComplete.
    /// </summary>
    internal class MeleeApproachState : StateBase
    {
        /// <summary>
        /// Distance in metres at which Approach hands over to Align. It is below
        /// kApproachSlowRadius, so the last 1.5 m before arrival are covered at walking speed with
        /// no move animation.
        /// </summary>
        private const float kApproachArriveDistance = 3.5f;

        /// <summary>
        /// Used twice: as the stop range for the nav-mesh follow task, and as the radius within
        /// which Align counts the reactor as standing on the align point.
        /// </summary>
        private const float kApproachStopRadius = 0.4f;

        /// <summary>
        /// Degrees. Align starts the scene only when HeadingDelta between the reactor and
        /// _alignHeading is at or below this value, so 15 degrees passes and 25 degrees triggers a
        /// turn task.
        /// </summary>
        private const float kNoPoseTaskHeadingTolerance = 20f;

        /// <summary>
        /// Beyond this distance the reactor follows at kApproachRunSpeed with the approach move
        /// animation. At or inside it, the reactor follows at kApproachWalkSpeed and the animation
        /// is stopped.
        /// </summary>
        private const float kApproachSlowRadius = 5f;

        private const float kApproachWalkSpeed = 1.2f;

        private const float kApproachRunSpeed = 2.5f;

        /// <summary>
        /// Final slide distance passed to TASK_GO_STRAIGHT_TO_COORD when Align walks the reactor
        /// onto the align point.
        /// </summary>
        private const float kAlignSlideDistance = 0.05f;

        /// <summary>
        /// Shared by Approach and Align through _lastMoveTaskTime, so a movement task is re-issued
        /// at most once per 500 ms of game time and not on every tick.
        /// </summary>
        private const int kApproachTaskRefreshIntervalMs = 500;

        /// <summary>
        /// Standoff used when the entry's IsRepeatable is true, which places the reactor behind the
        /// target. The same value feeds both ComputeAlignPoint and the scene separation in
        /// StartScene.
        /// </summary>
        private const float kRearStandoffDistance = 0.8f;

        /// <summary>
        /// Standoff used when IsRepeatable is false, which places the reactor in front of the
        /// target.
        /// </summary>
        private const float kFrontStandoffDistance = 0.65f;

        /// <summary>
        /// Scene phase treated as the end of the reactor's scene. It also caps the release
        /// threshold, so a MinProgress above 0.99 still releases the target at 0.99.
        /// </summary>
        private const float kSceneEndPhase = 0.99f;

        /// <summary>
        /// Task index passed to GET_IS_TASK_ACTIVE to test whether each ped is still running its
        /// synchronized scene.
        /// </summary>
        private const int kSynchronizedSceneTaskIndex = 135;

        /// <summary>
        /// If the peds are farther apart than this, Process ends the state on any tick, whatever
        /// the phase.
        /// </summary>
        private const float kMaxTargetDistance = 40f;

        private const int kMoveAnimFlags = 49;

        private const string kUnarmedReactionDictionary = "melee@unarmed@streamed_background";

        private const int kPhaseRecoveryTimeoutMs = 1000;

        private const int kFallbackAnimationDurationMs = 30000;

        private readonly Ped _target;

        private readonly Config _configuration;

        private readonly InteractionKind _kind;

        private readonly InteractionCatalog.CatalogEntry _entry;

        /// <summary>
        /// Extra separation added to the standoff distance when the two scene origins are placed.
        /// </summary>
        private readonly float _baseOffset;

        /// <summary>
        /// Copied from the profile's LeftHeading and added to the reactor's scene heading.
        /// </summary>
        private readonly float _reactorHeadingOffset;

        /// <summary>
        /// Copied from the profile's RightHeading and added to the target's scene heading.
        /// </summary>
        private readonly float _targetHeadingOffset;

        /// <summary>
        /// Scene phase at which the target is released in the modes that release it. It is capped
        /// at kSceneEndPhase.
        /// </summary>
        private readonly float _minProgress;

        private readonly CompletionMode _outcome;

        /// <summary>
        /// Seconds. ReleaseTarget converts this to milliseconds for the fall-ragdoll duration, so
        /// 1.5 gives 1500 ms.
        /// </summary>
        private readonly float _actionDelay;

        /// <summary>
        /// Scale of the push applied at release. Values at or below 0.001 skip the push.
        /// </summary>
        private readonly float _forceScale;

        private readonly BodyPartKind _bodyPart;

        /// <summary>
        /// Seconds. In Mode2 this becomes the plain ragdoll duration in milliseconds.
        /// </summary>
        private readonly float _killDelay;

        private readonly WeaponSlot _weaponChoice;

        /// <summary>
        /// Set once the Mode0/Mode4 branch of UpdateTargetOutcome has ended the target's scene
        /// after the reactor finished. TryComplete waits on it in those modes, and OnExit leaves
        /// the target's tasks alone once it is set.
        /// </summary>
        private bool _finishHandled;

        private Phase2 _phase;

        /// <summary>
        /// World point the reactor must reach in Align. It is computed once, on arrival, from the
        /// target's position and facing at that moment.
        /// </summary>
        private Vector3 _alignPosition;

        /// <summary>
        /// Heading from the align point toward the target. The reactor must face within
        /// kNoPoseTaskHeadingTolerance of it before the scene starts.
        /// </summary>
        private float _alignHeading;

        /// <summary>
        /// False until Align issues its first walk or turn task. This makes the first task go out
        /// at once, without waiting for the refresh interval.
        /// </summary>
        private bool _alignTaskIssued;

        /// <summary>
        /// Game time in ms of the last issued movement task. It starts at 0, so the first Approach
        /// tick issues a follow task as soon as game time exceeds 500 ms.
        /// </summary>
        private int _lastMoveTaskTime;

        /// <summary>
        /// True once ReleaseTarget has detached the target from its scene and ragdolled it. After
        /// that, the target leaving its scene task no longer counts as an abort.
        /// </summary>
        private bool _targetReleased;

        /// <summary>
        /// Latched on the first tick after release on which the target is ragdolling. The outcome
        /// work in UpdateTargetOutcome runs only on that tick.
        /// </summary>
        private bool _targetRagdollSeen;

        /// <summary>
        /// Set when this state kills the target in Mode3, so Process's dead-target check does not
        /// end the state before TryComplete records completion.
        /// </summary>
        private bool _targetKilled;

        /// <summary>
        /// Set once by FinishReactorScene. From then on ProcessEngage skips its scene checks and
        /// only drives the outcome and completion.
        /// </summary>
        private bool _reactorSceneFinished;

        /// <summary>
        /// True once the target's damageable flag has been recorded and invincibility turned on.
        /// Restore does nothing without it.
        /// </summary>
        private bool _invincibilitySaved;

        /// <summary>
        /// Result of GET_ENTITY_CAN_BE_DAMAGED before the scene. Restore sets invincibility to its
        /// inverse.
        /// </summary>
        private bool _targetCouldBeDamaged;

        private bool _invincibilityRestored;

        /// <summary>
        /// Reactor's selected weapon before the scene, reselected by RestoreReactorWeapon.
        /// </summary>
        private WeaponHash _savedWeapon;

        private WeaponHash _sceneWeapon;

        private bool _hasSavedWeapon;

        /// <summary>
        /// True only when EquipSceneWeapon had to give the scene weapon, so RestoreReactorWeapon
        /// removes only a weapon this state added.
        /// </summary>
        private bool _gaveSceneWeapon;

        /// <summary>
        /// Move animation currently playing. Stop means none, and that is also the default, so
        /// StopMoveAnim does nothing until PlayMoveAnim has started a clip.
        /// </summary>
        private MoveKind _moveKind;

        /// <summary>
        /// Latches true the first time the reactor's scene task is seen active. Abort checks use it
        /// to tell a ped that has not yet entered the scene from one that has dropped out.
        /// </summary>
        private bool _sawReactorSceneTask;

        private bool _sawTargetSceneTask;

        /// <summary>
        /// Makes Abort run its work only once, even if ProcessEngage meets abort conditions on
        /// several ticks.
        /// </summary>
        private bool _aborted;

        /// <summary>
        /// Set only by TryComplete, never by Abort or an early exit. OnExit uses it to decide
        /// whether a Mode4 fight follows.
        /// </summary>
        private bool _completed;

        private float _reactorStartHeading;

        private float _targetStartHeading;

        /// <summary>
        /// Makes the heading log in ProcessEngage run only on the first tick on which both peds are
        /// in their scenes.
        /// </summary>
        private bool _loggedSceneHeadings;

        private bool _targetHeld;

        /// <summary>
        /// Target heading captured by HoldTarget. KeepTargetHeld re-applies it every Align tick.
        /// </summary>
        private float _targetHeldHeading;

        internal CompletionMode GetOutcome => _outcome;

        public override string DisplayName => StringTable.MeleeApproachDisplayName();

        public override Color DebugColor => Color.OrangeRed;

        /// <summary>
        /// Synchronized scene handle for the reactor, or -1 when there is none. Each ped gets its
        /// own scene so the target's can be ended on its own.
        /// </summary>
        private int _reactorScene = -1;

        /// <summary>
        /// Target's scene handle. It is reset to -1 once the scene is detached or let go, so later
        /// cleanup skips it.
        /// </summary>
        private int _targetScene = -1;

        /// <summary>
        /// Every tuning value is copied into readonly fields here. A later SyncProfiles updates
        /// Profiles but does not change a state that already exists.
        /// </summary>
        public MeleeApproachState(Ped ped, int duration, Ped target, Config configuration, InteractionKind kind = InteractionKind.Kind00) : base(ped, duration)
        {
            _target = target;
            _configuration = configuration;
            CurrentTarget = target;
            _kind = kind;
            // The catalog entry supplies the scene animation dictionary (Title), the two clip
            // names, IsRepeatable, which picks behind or in front, and Category.
            _entry = InteractionCatalog.GetEntry(_kind);
            KindSettings settings = GetSettings(_kind);
            _baseOffset = settings.BaseOffset;
            _reactorHeadingOffset = settings.LeftHeading;
            _targetHeadingOffset = settings.RightHeading;
            _minProgress = settings.MinProgress;
            _outcome = settings.Outcome;
            _actionDelay = settings.ActionDelay;
            _forceScale = settings.ForceScale;
            _bodyPart = settings.BodyPart;
            _killDelay = settings.KillDelay;
            _weaponChoice = settings.WeaponChoice;
        }

        /// <summary>
        /// The name is parsed without regard to case. A null, empty or unparsable name picks a
        /// random kind.
        /// </summary>
        public MeleeApproachState(Ped ped, int priority, Ped target, Config configuration, string kindName) : this(ped, priority, target, configuration, ParseKind(kindName))
        {
        }

        /// <summary>
        /// Indexes outside the range are clamped to the first or last kind, not rejected.
        /// </summary>
        public MeleeApproachState(Ped ped, int priority, Ped target, Config configuration, int kindIndex) : this(ped, priority, target, configuration, KindFromIndex(kindIndex))
        {
        }

        public override bool CheckCompletion()
        {
            return IsDone;
        }

        /// <summary>
        /// True only after a full, successful run. It stays false after an abort or an early exit
        /// in Process.
        /// </summary>
        internal bool IsCompleted => _completed;

        /// <summary>
        /// The scene dictionary is requested here so it can load during Approach and Align.
        /// StartScene checks and re-requests it, so a slow load only delays the scene.
        /// </summary>
        public override void OnEnter()
        {
            Function.Call(Hash.REQUEST_ANIM_DICT, _entry.Title);
            _phase = Phase2.Approach;
            if (UsesMoveAnims)
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.CachedText12581());
            }

            Status = _entry.IsRepeatable ? StringTable.CachedText12583() : StringTable.CachedText12582();
        }

        /// <summary>
        /// The existence and death checks run before the phase dispatch, so the phase methods can
        /// use Ped and _target without null checks.
        /// </summary>
        public override void Process()
        {
            if (_target == null || !_target.Exists())
            {
                IsDone = true;
                return;
            }

            // A dead target ends the state, unless this state killed it in Mode3. In that case
            // TryComplete must still see IsDead and mark the state completed.
            if (_target.IsDead && !_targetKilled)
            {
                DebugUtils.Log(_configuration, string.Format(StringTable.CachedText12584(), Ped?.Handle, _target.Handle) + string.Format(StringTable.CachedText12585(), _kind, _targetReleased));
                IsDone = true;
                return;
            }

            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            // Runs in every phase, including Engage, so a scene that moves the peds more than 40 m
            // apart also ends the state.
            if (AbortIfTooFar())
            {
                return;
            }

            switch (_phase)
            {
                case Phase2.Approach:
                    ProcessApproach();
                    return;
                case Phase2.Align:
                    ProcessAlign();
                    return;
                case Phase2.Engage:
                    ProcessEngage();
                    return;
            }
        }

        private bool AbortIfTooFar()
        {
            float distance = Ped.Position.DistanceTo(_target.Position);
            if (distance <= kMaxTargetDistance)
            {
                return false;
            }

            DebugUtils.Log(_configuration, string.Format(StringTable.CachedText12586(), Ped.Handle, _target.Handle, distance) + string.Format(StringTable.CachedText12587(), kMaxTargetDistance));
            IsDone = true;
            return true;
        }

        /// <summary>
        /// Freezes the target in place once, recording its heading so KeepTargetHeld can pin it. A
        /// dead or missing target is not held and is tried again on the next Align tick.
        /// </summary>
        private void HoldTarget()
        {
            if (_targetHeld)
            {
                return;
            }

            if (_target == null || !_target.Exists() || _target.IsDead)
            {
                return;
            }

            _targetHeld = true;
            _targetHeldHeading = _target.Heading;
            _target.BlockPermanentEvents = true;
            // Blocking non-temporary events keeps the target from reacting to the approaching
            // reactor before the scene starts.
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, _target.Handle, true);
            Function.Call(Hash.TASK_STAND_STILL, _target.Handle, -1);
            DebugUtils.Log(_configuration, string.Format(StringTable.CachedText12588(), Ped.Handle, _target.Handle) + string.Format(StringTable.CachedText12589(), Ped.Position.DistanceTo(_target.Position), _targetHeldHeading));
        }

        /// <summary>
        /// Pins the target's heading only before Engage. Once the scenes run, they set the headings
        /// themselves.
        /// </summary>
        private void KeepTargetHeld()
        {
            if (!_targetHeld)
            {
                HoldTarget();
                return;
            }

            if (_phase == Phase2.Engage)
            {
                return;
            }

            if (_target == null || !_target.Exists() || _target.IsDead)
            {
                return;
            }

            Function.Call(Hash.SET_ENTITY_HEADING, _target.Handle, _targetHeldHeading);
        }

        /// <summary>
        /// The band is picked from the current distance. At 8 m the reactor runs at 2.5 with the
        /// move animation, at 4 m it walks at 1.2 with the animation stopped, and at 3 m it
        /// switches to Align.
        /// </summary>
        private void ProcessApproach()
        {
            float distance = Ped.Position.DistanceTo(_target.Position);
            if (distance <= kApproachArriveDistance)
            {
                // Arrival order matters: the target is held before the align point is computed, so
                // the point uses the heading the target will be pinned to.
                StopMoveAnim();
                HoldTarget();
                ComputeAlignPoint();
                _phase = Phase2.Align;
                ResetAlignTask();
                return;
            }

            if (distance > kApproachSlowRadius)
            {
                PlayMoveAnim(MoveKind.Approach);
            }
            else
            {
                StopMoveAnim();
            }

            // The destination is the target's live position, so re-issuing every 500 ms keeps up
            // with a target that moves.
            if (Game.GameTime - _lastMoveTaskTime > kApproachTaskRefreshIntervalMs)
            {
                _lastMoveTaskTime = Game.GameTime;
                Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle, _target.Position.X, _target.Position.Y, _target.Position.Z, distance > kApproachSlowRadius ? kApproachRunSpeed : kApproachWalkSpeed, -1, kApproachStopRadius, true, _target.Heading);
            }

            Status = string.Format(StringTable.ApproachStatusFormat(), distance);
        }

        /// <summary>
        /// Example with a target at the origin facing +Y and IsRepeatable true: the point is (0,
        /// -0.8, 0) and toTarget is (0, 0.8, 0), so the reactor ends up behind the target facing
        /// the same way it does. With IsRepeatable false, the point is (0, 0.65, 0) and the reactor
        /// faces the target.
        /// </summary>
        private void ComputeAlignPoint()
        {
            float standoff = _entry.IsRepeatable ? kRearStandoffDistance : kFrontStandoffDistance;
            Vector3 direction = _entry.IsRepeatable ? -_target.ForwardVector : _target.ForwardVector;
            _alignPosition = _target.Position + direction * standoff;
            // Z is copied from the target so the go-straight task aims at ground level, not at a
            // height offset by the forward vector.
            _alignPosition.Z = _target.Position.Z;
            Vector3 toTarget = _target.Position - _alignPosition;
            _alignHeading = NormalizeHeading(Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, toTarget.X, toTarget.Y));
            DebugUtils.Log(_configuration, string.Format(StringTable.CachedText12590(), Ped.Handle, _kind) + string.Format(StringTable.CachedText12591(), _entry.IsRepeatable ? StringTable.BehindLabel() : StringTable.GetString11975(), _target.Handle));
        }

        /// <summary>
        /// Each tick holds the target, then starts the scene, turns the reactor or walks it,
        /// depending on whether it is in position and facing the right way.
        /// </summary>
        private void ProcessAlign()
        {
            KeepTargetHeld();
            DrawAlignDebug(_alignPosition);
            float distance = Ped.Position.DistanceTo(_alignPosition);
            bool inPosition = distance <= kApproachStopRadius;
            bool facing = HeadingDelta(Ped.Heading, _alignHeading) <= kNoPoseTaskHeadingTolerance;
            if (inPosition && facing)
            {
                StopMoveAnim();
                StartScene();
                return;
            }

            // When the reactor is in position but not facing the right way, it is turned in place
            // rather than walked again. The turn is re-issued at most every 500 ms.
            if (inPosition)
            {
                StopMoveAnim();
                if (!_alignTaskIssued || Game.GameTime - _lastMoveTaskTime > kApproachTaskRefreshIntervalMs)
                {
                    _alignTaskIssued = true;
                    _lastMoveTaskTime = Game.GameTime;
                    Function.Call(Hash.TASK_TURN_PED_TO_FACE_COORD, Ped.Handle, _target.Position.X, _target.Position.Y, _target.Position.Z, -1);
                }

                Status = string.Format(StringTable.CachedText12592(), HeadingDelta(Ped.Heading, _alignHeading));
                return;
            }

            // _alignTaskIssued is shared by the walk and the turn. Either task is re-issued at most
            // every 500 ms, so a walk that ends short or a drift after the turn is corrected.
            StopMoveAnim();
            if (!_alignTaskIssued || Game.GameTime - _lastMoveTaskTime > kApproachTaskRefreshIntervalMs)
            {
                _alignTaskIssued = true;
                _lastMoveTaskTime = Game.GameTime;
                Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, Ped.Handle, _alignPosition.X, _alignPosition.Y, _alignPosition.Z, kApproachWalkSpeed, -1, _alignHeading, kAlignSlideDistance);
            }

            Status = string.Format(StringTable.AlignStatusFormat(), distance);
        }

        private void ResetAlignTask()
        {
            _alignTaskIssued = false;
        }

        /// <summary>
        /// Only Category0 and Category3 entries use the approach move animation. For every other
        /// category, PlayMoveAnim and the move dictionary requests do nothing.
        /// </summary>
        private bool UsesMoveAnims => _entry.Category == ProfileKind.Category0 || _entry.Category == ProfileKind.Category3;

        /// <summary>
        /// Called on every Approach tick, so it returns early when the requested clip is already
        /// playing. If the move dictionary is not loaded, it requests it and leaves _moveKind
        /// unchanged, so a later call tries again.
        /// </summary>
        private void PlayMoveAnim(MoveKind kind)
        {
            if (!UsesMoveAnims || _moveKind == kind)
            {
                return;
            }

            if (kind == MoveKind.Stop)
            {
                StopMoveAnim();
                return;
            }

            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.CachedText12581()))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.CachedText12581());
                return;
            }

            // The old clip is stopped before the new one is recorded, so at most one move clip
            // stays active.
            if (_moveKind != MoveKind.Stop)
            {
                Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, StringTable.CachedText12581(), GetMoveClip(_moveKind), 2f);
            }

            _moveKind = kind;
            Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, StringTable.CachedText12581(), GetMoveClip(kind), 4f, -4f, -1, kMoveAnimFlags, 0f, false, false, false);
        }

        /// <summary>
        /// Any kind other than Approach maps to the stop clip.
        /// </summary>
        private static string GetMoveClip(MoveKind kind)
        {
            if (kind != MoveKind.Approach)
            {
                return StringTable.StopMoveClip();
            }

            return StringTable.ApproachMoveClip();
        }

        /// <summary>
        /// Does nothing when no move clip is playing, so calling it on every tick costs nothing.
        /// </summary>
        private void StopMoveAnim()
        {
            if (_moveKind == MoveKind.Stop || Ped == null || !Ped.Exists())
            {
                return;
            }

            Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, StringTable.CachedText12581(), GetMoveClip(_moveKind), 2f);
            _moveKind = MoveKind.Stop;
        }

        /// <summary>
        /// If the scene dictionary is still loading, it returns without changing phase, and Align
        /// calls it again on the next tick.
        /// </summary>
        private void StartScene()
        {
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, _entry.Title))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, _entry.Title);
                return;
            }

            _phase = Phase2.Engage;
            Status = string.Format(StringTable.CachedText12593(), _kind);
            // Both peds block events for the whole scene. OnExit turns this off again for each ped
            // that still exists.
            Ped.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            if (_target != null && _target.Exists())
            {
                _target.BlockPermanentEvents = true;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, _target.Handle, true);
                MakeTargetInvincible();
            }

            EquipSceneWeapon();
            // In Mode4 the target keeps its weapon, because a completed Mode4 leads into combat in
            // OnExit.
            if (_outcome != CompletionMode.Mode4)
            {
                DropTargetWeapon();
            }

            // If the peds stand almost on top of each other, the horizontal direction falls back
            // to the reactor's forward vector so that Normalize does not get a zero vector.
            Vector3 direction = _target.Position - Ped.Position;
            direction.Z = 0f;
            if (direction.LengthSquared() < 0.0001f)
            {
                direction = Ped.ForwardVector;
            }

            direction.Normalize();
            float facingYaw = SyncSceneUtils.FacingYaw(Ped.Position, _target.Position);
            float tuningOffset = StateTuning.Get(StringTable.HeadingOffsetKey());
            // Example: an in-front entry with BaseOffset 0.1 gives a separation of 0.65 + 0.1 =
            // 0.75 m between the two origins.
            float separation = (_entry.IsRepeatable ? kRearStandoffDistance : kFrontStandoffDistance) + _baseOffset;
            Vector3 reactorOrigin;
            Vector3 targetOrigin;
            float reactorHeading;
            float targetHeading;
            // In front: the reactor keeps its spot and the target's origin is placed ahead of it,
            // facing back by 180 degrees. With facingYaw 90 and zero offsets, the reactor gets 90
            // and the target 270. Behind: the target keeps its spot, the reactor is placed behind
            // it, and both share the same base heading.
            if (!_entry.IsRepeatable)
            {
                reactorOrigin = Ped.Position;
                reactorHeading = NormalizeHeading(facingYaw + tuningOffset + _reactorHeadingOffset);
                targetOrigin = Ped.Position + direction * separation;
                targetHeading = NormalizeHeading(facingYaw + 180f + tuningOffset + _targetHeadingOffset);
            }
            else
            {
                targetOrigin = _target.Position;
                targetHeading = NormalizeHeading(facingYaw + tuningOffset + _targetHeadingOffset);
                reactorOrigin = _target.Position - direction * separation;
                reactorHeading = NormalizeHeading(facingYaw + tuningOffset + _reactorHeadingOffset);
            }

            // Both origins use the reactor's Z, so the two scenes start on one height.
            reactorOrigin.Z = Ped.Position.Z;
            targetOrigin.Z = Ped.Position.Z;
            Function.Call(Hash.SET_ENTITY_HEADING, Ped.Handle, reactorHeading);
            if (_target != null && _target.Exists())
            {
                Function.Call(Hash.SET_ENTITY_HEADING, _target.Handle, targetHeading);
            }

            // Headings are read back after being set, giving the baseline that the first Engage
            // tick logs drift against.
            _reactorStartHeading = Ped.Heading;
            _targetStartHeading = _target.Heading;
            _loggedSceneHeadings = false;
            // Engage-tracking flags are reset here because they control abort detection from the
            // first Engage tick.
            _sawReactorSceneTask = false;
            _sawTargetSceneTask = false;
            _aborted = false;
            _reactorScene = SyncSceneUtils.Create(reactorOrigin, reactorHeading, true);
            SyncSceneUtils.AddPed(_reactorScene, Ped, _entry.Title, _entry.Subtitle, 0, false);
            _targetScene = SyncSceneUtils.Create(targetOrigin, targetHeading, true);
            SyncSceneUtils.AddPed(_targetScene, _target, _entry.Title, _entry.Message, 0, false);
            DebugUtils.Log(_configuration, string.Format(StringTable.CachedText12594(), Ped.Handle, _target.Handle)
                + string.Format(StringTable.CachedText12595(), _reactorScene, reactorHeading)
                + string.Format(StringTable.CachedText12596(), _targetScene, targetHeading, separation, _entry.IsRepeatable)
                + string.Format(StringTable.CachedText12597(), _baseOffset, tuningOffset)
                + string.Format(StringTable.CachedText12598(), _reactorHeadingOffset, _targetHeadingOffset)
                + string.Format(StringTable.CachedText12599(), _minProgress, _outcome)
                + string.Format(StringTable.CachedText12600(), _actionDelay, _forceScale, _bodyPart)
                + string.Format(StringTable.CachedText12601(), _killDelay, _weaponChoice)
                + StringTable.CachedText12602()
                + (_entry.IsRepeatable ? StringTable.ReversedLabel() : StringTable.CachedText12603())
                + StringTable.TextSlot51()
                + string.Format(StringTable.CachedText12604(), _reactorStartHeading, _targetStartHeading)
                + StringTable.ReactorClipLabel() + _entry.Subtitle
                + StringTable.TargetClipLabel() + _entry.Message
                + StringTable.TextSlot7());
        }

        /// <summary>
        /// Saves the current weapon, then equips the weapon the profile asks for. Choice5 keeps a
        /// stone hatchet or battle axe the reactor already holds and otherwise uses a hatchet.
        /// Choice0 and any value not listed mean unarmed, with no weapon given.
        /// </summary>
        private void EquipSceneWeapon()
        {
            if (Ped == null || !Ped.Exists())
            {
                return;
            }

            _savedWeapon = (WeaponHash)Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, Ped.Handle);
            _hasSavedWeapon = true;
            switch (_weaponChoice)
            {
                case WeaponSlot.Choice1:
                    _sceneWeapon = WeaponHash.Knife;
                    break;
                case WeaponSlot.Choice2:
                    _sceneWeapon = WeaponHash.SwitchBlade;
                    break;
                case WeaponSlot.Choice3:
                    _sceneWeapon = WeaponHash.Pistol;
                    break;
                case WeaponSlot.Choice4:
                    _sceneWeapon = WeaponHash.Machete;
                    break;
                case WeaponSlot.Choice5:
                    _sceneWeapon = (_savedWeapon == WeaponHash.StoneHatchet || _savedWeapon == WeaponHash.BattleAxe) ? _savedWeapon : WeaponHash.Hatchet;
                    break;
                default:
                    _sceneWeapon = WeaponHash.Unarmed;
                    break;
            }

            if (_sceneWeapon == WeaponHash.Unarmed)
            {
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)WeaponHash.Unarmed, true);
                return;
            }

            // A weapon is given only if the reactor lacks it. The flag records this, so the
            // restore later removes only what was added here.
            if (!Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON, Ped.Handle, (uint)_sceneWeapon, false))
            {
                Function.Call(Hash.GIVE_WEAPON_TO_PED, Ped.Handle, (uint)_sceneWeapon, 12, false, true);
                _gaveSceneWeapon = true;
            }

            Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)_sceneWeapon, true);
            Function.Call(Hash.SET_PED_CURRENT_WEAPON_VISIBLE, Ped.Handle, true, false, false, false);
        }

        /// <summary>
        /// Only an armed target drops its weapon. The weapon is registered with WeaponDropRegistry
        /// before the drop call.
        /// </summary>
        private void DropTargetWeapon()
        {
            if (_target == null || !_target.Exists())
            {
                return;
            }

            WeaponHash currentWeapon = (WeaponHash)Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, _target.Handle);
            if (currentWeapon != WeaponHash.Unarmed)
            {
                WeaponDropRegistry.Register(_target, currentWeapon, null);
                Function.Call(Hash.SET_PED_DROPS_WEAPON, _target.Handle);
            }
        }

        /// <summary>
        /// Works out the scene state from task activity and the reactor scene's phase, aborts on a
        /// broken scene, releases and finishes the target on time, then tries to complete. After
        /// the reactor's scene ends, only the outcome and completion checks run.
        /// </summary>
        private void ProcessEngage()
        {
            if (_reactorSceneFinished)
            {
                UpdateTargetOutcome();
                TryComplete();
                return;
            }

            bool reactorInScene = Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, Ped.Handle, kSynchronizedSceneTaskIndex);
            bool targetInScene = Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, _target.Handle, kSynchronizedSceneTaskIndex);
            // The phase comes from the reactor's scene alone, and it is used to time both peds,
            // including the target's release.
            float phase = Function.Call<float>(Hash.GET_SYNCHRONIZED_SCENE_PHASE, _reactorScene);
            if (reactorInScene)
            {
                _sawReactorSceneTask = true;
            }

            if (targetInScene)
            {
                _sawTargetSceneTask = true;
            }

            // A phase just above zero counts as started. Past that point, a ped that never showed
            // its scene task means the scene did not take.
            bool started = phase > 0.001f;
            // A ped that had its scene task and lost it before phase 0.99 has dropped out. The
            // target counts only until release, because ReleaseTarget detaches it on purpose.
            bool reactorDropped = _sawReactorSceneTask && !reactorInScene && phase < kSceneEndPhase;
            bool targetDropped = _sawTargetSceneTask && !targetInScene && !_targetReleased && phase < kSceneEndPhase;
            if ((started && (!_sawReactorSceneTask || !_sawTargetSceneTask)) || reactorDropped || targetDropped)
            {
                Abort(string.Format(StringTable.CachedText12605(), phase) + string.Format(StringTable.CachedText12606(), _sawReactorSceneTask, reactorInScene) + string.Format(StringTable.CachedText12607(), _sawTargetSceneTask, targetInScene));
                return;
            }

            if (!_loggedSceneHeadings && reactorInScene && targetInScene)
            {
                _loggedSceneHeadings = true;
                float relativeHeading = HeadingDelta(Ped.Heading, _target.Heading);
                DebugUtils.Log(_configuration, string.Format(StringTable.CachedText12608(), Ped.Handle) + string.Format(StringTable.CachedText12609(), HeadingDelta(_reactorStartHeading, Ped.Heading), _target.Handle) + string.Format(StringTable.CachedText12610(), HeadingDelta(_targetStartHeading, _target.Heading)) + string.Format(StringTable.CachedText12611(), relativeHeading));
            }

            // Release runs before UpdateTargetOutcome, so a release on this tick can be followed
            // by the ragdoll check on the same tick.
            ReleaseTargetIfReady(phase, StringTable.CachedText12612());
            UpdateTargetOutcome();
            // At phase 0.99 the reactor's scene is finished, and TryComplete below may complete on
            // the same tick.
            if (phase >= kSceneEndPhase)
            {
                FinishReactorScene(StringTable.CachedText12613());
            }
            else if (_outcome == CompletionMode.Mode0 || _outcome == CompletionMode.Mode4)
            {
                Status = string.Format(StringTable.CachedText12614(), _kind, phase);
            }
            else
            {
                Status = _targetReleased ? string.Format(StringTable.CachedText12616(), _kind, phase) : string.Format(StringTable.CachedText12615(), _kind, phase);
            }

            TryComplete();
        }

        /// <summary>
        /// Ends the state without setting _completed, so OnExit clears the reactor's tasks and no
        /// Mode4 fight starts. Repeated calls do nothing.
        /// </summary>
        private void Abort(string reason)
        {
            if (_aborted)
            {
                return;
            }

            _aborted = true;
            if (_reactorScene != -1)
            {
                Function.Call(Hash.SET_SYNCHRONIZED_SCENE_HOLD_LAST_FRAME, _reactorScene, false);
            }

            if (_targetScene != -1)
            {
                Function.Call(Hash.SET_SYNCHRONIZED_SCENE_HOLD_LAST_FRAME, _targetScene, false);
            }

            DebugUtils.Log(_configuration, string.Format(StringTable.CachedText12617(), Ped?.Handle, _target?.Handle) + string.Format(StringTable.CachedText12618(), _kind, _reactorScene, _targetScene, reason));
            Status = string.Format(StringTable.CachedText12619(), _kind);
            IsDone = true;
        }

        /// <summary>
        /// Runs once. The reactor's weapon is restored as soon as its scene ends, not only at exit.
        /// </summary>
        private void FinishReactorScene(string reason)
        {
            if (_reactorSceneFinished)
            {
                return;
            }

            if (_reactorScene != -1)
            {
                Function.Call(Hash.SET_SYNCHRONIZED_SCENE_HOLD_LAST_FRAME, _reactorScene, false);
            }

            RestoreReactorWeapon();
            _reactorSceneFinished = true;
            // For modes that release the target, release is forced here with phase kSceneEndPhase.
            // Since the threshold is at most 0.99, a target not yet released is always released by
            // this call.
            if (_outcome != CompletionMode.Mode0 && _outcome != CompletionMode.Mode4)
            {
                ReleaseTargetIfReady(kSceneEndPhase, StringTable.CachedText12620());
            }

            DebugUtils.Log(_configuration, string.Format(StringTable.CachedText12621(), Ped.Handle, _target?.Handle) + string.Format(StringTable.CachedText12622(), _kind, reason, _targetReleased));
        }

        /// <summary>
        /// Mode0 and Mode4 never release the target. For example, MinProgress 0.6 releases at phase
        /// 0.6, while MinProgress 1.2 gives a threshold of 0.99.
        /// </summary>
        private void ReleaseTargetIfReady(float phase, string reason)
        {
            if (_targetReleased)
            {
                return;
            }

            if (_outcome == CompletionMode.Mode0 || _outcome == CompletionMode.Mode4)
            {
                return;
            }

            float threshold = Math.Min(_minProgress, kSceneEndPhase);
            if (phase < threshold)
            {
                return;
            }

            ReleaseTarget(phase, threshold, reason);
        }

        /// <summary>
        /// Maps the profile body part to a bone id for GET_PED_BONE_INDEX. Any value not listed
        /// uses the same id as Part1.
        /// </summary>
        private static int GetBoneId(BodyPartKind bodyPart)
        {
            switch (bodyPart)
            {
                case BodyPartKind.Part0:
                    return 31086;
                case BodyPartKind.Part1:
                    return 24818;
                case BodyPartKind.Part2:
                    return 11816;
                case BodyPartKind.Part3:
                    return 58271;
                default:
                    return 24818;
            }
        }

        /// <summary>
        /// Marks the target released before anything else, then detaches and drops its scene,
        /// clears its tasks and ragdolls it. Mode2 uses a plain ragdoll. The other release modes
        /// use a fall ragdoll toward the direction away from the reactor, optionally pushed at a
        /// bone.
        /// </summary>
        private void ReleaseTarget(float phase, float threshold, string reason)
        {
            if (_target == null || !_target.Exists())
            {
                return;
            }

            _targetReleased = true;
            if (_targetScene != -1)
            {
                Function.Call(Hash.SET_SYNCHRONIZED_SCENE_HOLD_LAST_FRAME, _targetScene, false);
                Function.Call(Hash.DETACH_SYNCHRONIZED_SCENE, _targetScene);
                DebugUtils.Log(_configuration, string.Format(StringTable.PooledText12623(), Ped.Handle) + string.Format(StringTable.PooledText12624(), _target.Handle, _targetScene, phase));
                _targetScene = -1;
            }

            // Same zero-length fallback as StartScene, this time using the target's forward
            // vector, so Normalize gets a usable direction.
            Vector3 direction = _target.Position - Ped.Position;
            direction.Z = 0f;
            if (direction.LengthSquared() < 0.0001f)
            {
                direction = _target.ForwardVector;
            }

            direction.Normalize();
            _target.Task.ClearAll();
            if (_outcome == CompletionMode.Mode2)
            {
                // Example: a KillDelay of 2.5 s gives a 2500 ms ragdoll, used for both the minimum
                // and maximum time.
                int ragdollDuration = (int)(_killDelay * 1000f);
                Function.Call(Hash.SET_PED_TO_RAGDOLL, _target.Handle, ragdollDuration, ragdollDuration, 0, false, false, false);
                DebugUtils.Log(_configuration, string.Format(StringTable.PooledText12625(), Ped.Handle, _target.Handle) + string.Format(StringTable.PooledText12626(), _kind, phase, threshold) + string.Format(StringTable.PooledText12627(), ragdollDuration, reason));
                return;
            }

            // The maximum fall time is 500 ms longer than the minimum. For example, an ActionDelay
            // of 1.2 gives 1200 and 1700 ms.
            int fallDuration = (int)(_actionDelay * 1000f);
            Function.Call(Hash.SET_PED_TO_RAGDOLL_WITH_FALL, _target.Handle, fallDuration, fallDuration + 500, 0, direction.X, direction.Y, direction.Z, 1.5f, 0f, 0f, 0f, 0f, 0f, 0f);
            if (_forceScale > 0.001f)
            {
                int boneId = GetBoneId(_bodyPart);
                int boneIndex = Function.Call<int>(Hash.GET_PED_BONE_INDEX, _target.Handle, boneId);
                // The push is the horizontal unit direction times ForceScale, so a scale of 30
                // pushes with a magnitude of 30 along the floor plane.
                Vector3 force = direction * _forceScale;
                Function.Call(Hash.APPLY_FORCE_TO_ENTITY, _target.Handle, 1, force.X, force.Y, force.Z, 0f, 0f, 0f, boneIndex, false, true, true, false, true);
            }

            DebugUtils.Log(_configuration, string.Format(StringTable.PooledText12625(), Ped.Handle, _target.Handle) + string.Format(StringTable.PooledText12626(), _kind, phase, threshold) + string.Format(StringTable.PooledText12628(), _outcome, fallDuration, _forceScale, _bodyPart, reason));
        }

        /// <summary>
        /// Mode0 and Mode4 wait for the reactor's scene to finish, then let go of the target's
        /// scene and restore invincibility once. The other modes wait for the released target to
        /// ragdoll and then act on the outcome once, on the first ragdoll tick.
        /// </summary>
        private void UpdateTargetOutcome()
        {
            if (_outcome == CompletionMode.Mode0 || _outcome == CompletionMode.Mode4)
            {
                if (_finishHandled || _target == null || !_target.Exists())
                {
                    return;
                }

                if (_reactorSceneFinished)
                {
                    _finishHandled = true;
                    if (_targetScene != -1)
                    {
                        Function.Call(Hash.SET_SYNCHRONIZED_SCENE_HOLD_LAST_FRAME, _targetScene, false);
                        _targetScene = -1;
                    }

                    RestoreTargetInvincibility();
                    DebugUtils.Log(_configuration, StringTable.PooledText12629() + (_outcome == CompletionMode.Mode4 ? StringTable.PooledText12631() : StringTable.PooledText12630()) + StringTable.LogSeparator() + string.Format(StringTable.PooledText12632(), _target.Handle, _kind) + string.Format(StringTable.PooledText12633(), _target.Health, _target.IsDead));
                }

                return;
            }

            // Until release, or after the ragdoll has been seen once, there is nothing more to do
            // for the modes that release the target.
            if (!_targetReleased || _targetRagdollSeen || _target == null || !_target.Exists())
            {
                return;
            }

            if (!Function.Call<bool>(Hash.IS_PED_RAGDOLL, _target.Handle))
            {
                Status = string.Format(StringTable.PooledText12634(), _kind);
                return;
            }

            _targetRagdollSeen = true;
            // Mode3 turns invincibility off before setting health to 0. Restoring afterwards
            // applies the recorded damageable flag, and _targetKilled keeps Process from ending
            // the state early.
            if (_outcome == CompletionMode.Mode3)
            {
                Function.Call(Hash.SET_ENTITY_INVINCIBLE, _target.Handle, false);
                _target.Health = 0;
                _targetKilled = true;
                RestoreTargetInvincibility();
                DebugUtils.Log(_configuration, string.Format(StringTable.PooledText12635(), _target.Handle, _kind) + string.Format(StringTable.PooledText12636(), _target.Health, _target.IsDead));
                return;
            }

            if (_outcome == CompletionMode.Mode2)
            {
                RestoreTargetInvincibility();
                DebugUtils.Log(_configuration, string.Format(StringTable.PooledText12637(), _target.Handle, _kind) + string.Format(StringTable.PooledText12638(), (int)(_killDelay * 1000f)) + string.Format(StringTable.PooledText12633(), _target.Health, _target.IsDead));
                return;
            }

            RestoreTargetInvincibility();
            DebugUtils.Log(_configuration, string.Format(StringTable.PooledText12639(), _target.Handle, _kind) + string.Format(StringTable.PooledText12640(), (int)(_actionDelay * 1000f), _forceScale, _bodyPart) + string.Format(StringTable.PooledText12633(), _target.Health, _target.IsDead));
        }

        /// <summary>
        /// Completion needs the reactor's scene to be done. Mode0 and Mode4 also need
        /// _finishHandled, other modes need the target's ragdoll to have been seen, and Mode3
        /// further needs the target dead.
        /// </summary>
        private void TryComplete()
        {
            if (!_reactorSceneFinished)
            {
                return;
            }

            if (_outcome == CompletionMode.Mode0 || _outcome == CompletionMode.Mode4)
            {
                if (!_finishHandled)
                {
                    return;
                }
            }
            else
            {
                if (!_targetRagdollSeen)
                {
                    return;
                }

                if (_outcome == CompletionMode.Mode3 && (_target == null || !_target.Exists() || !_target.IsDead))
                {
                    return;
                }
            }

            Status = string.Format(StringTable.PooledText12641(), _kind);
            _completed = true;
            IsDone = true;
            DebugUtils.Log(_configuration, string.Format(StringTable.PooledText12642(), Ped?.Handle, _target?.Handle)
                + string.Format(StringTable.PooledText12643(), _kind, _outcome, _targetRagdollSeen)
                + string.Format(StringTable.TargetDeadFormat(), _target != null && _target.Exists() && _target.IsDead)
                + string.Format(StringTable.TargetHealthFormat(), (_target != null && _target.Exists()) ? _target.Health : -1));
        }

        /// <summary>
        /// Records the target's damageable flag only on the first call, so calling twice cannot
        /// overwrite the saved value with the invincible state set here.
        /// </summary>
        private void MakeTargetInvincible()
        {
            if (_invincibilitySaved || _target == null || !_target.Exists())
            {
                return;
            }

            _targetCouldBeDamaged = Function.Call<bool>(Hash.GET_ENTITY_CAN_BE_DAMAGED, _target.Handle);
            _invincibilitySaved = true;
            _invincibilityRestored = false;
            Function.Call(Hash.SET_ENTITY_INVINCIBLE, _target.Handle, true);
        }

        /// <summary>
        /// Applies the saved flag once. For example, a target that could be damaged before gets
        /// invincibility false back.
        /// </summary>
        private void RestoreTargetInvincibility()
        {
            if (!_invincibilitySaved || _invincibilityRestored || _target == null || !_target.Exists())
            {
                return;
            }

            Function.Call(Hash.SET_ENTITY_INVINCIBLE, _target.Handle, !_targetCouldBeDamaged);
            _invincibilityRestored = true;
        }

        /// <summary>
        /// Called from FinishReactorScene and from OnExit. Clearing both flags makes the second
        /// call leave the weapon alone.
        /// </summary>
        private void RestoreReactorWeapon()
        {
            if (Ped == null || !Ped.Exists())
            {
                return;
            }

            if (_gaveSceneWeapon && _sceneWeapon != WeaponHash.Unarmed)
            {
                Function.Call(Hash.REMOVE_WEAPON_FROM_PED, Ped.Handle, (uint)_sceneWeapon);
            }

            if (_hasSavedWeapon)
            {
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)_savedWeapon, true);
            }

            _gaveSceneWeapon = false;
            _hasSavedWeapon = false;
        }

        /// <summary>
        /// Draws only when both StateTuning.Enabled and the static DebugDraw flag are on: a green
        /// ring at the align point, a red ring at the reactor, and distance and heading text.
        /// </summary>
        private void DrawAlignDebug(Vector3 position)
        {
            if (!StateTuning.Enabled || !DebugDraw || Ped == null || !Ped.Exists())
            {
                return;
            }

            Vector3 markerScale = new Vector3(0.35f, 0.35f, 0.02f);
            World.DrawMarker(MarkerType.HorizontalCircleSkinny, position, Vector3.Zero, Vector3.Zero, markerScale, Color.FromArgb(160, 0, 255, 0), false, false, false, null, null, false);
            World.DrawMarker(MarkerType.HorizontalCircleSkinny, Ped.Position, Vector3.Zero, Vector3.Zero, markerScale, Color.FromArgb(160, 255, 0, 0), false, false, false, null, null, false);
            DebugUtils.DrawDebugText(Ped, string.Format(StringTable.PooledText12644(), Ped.Position.DistanceTo(position)) + string.Format(StringTable.PooledText12645(), HeadingDelta(Ped.Heading, _alignHeading)) + string.Format(StringTable.PooledText12646(), _kind), DebugColor, 0f);
        }

        /// <summary>
        /// Smallest angle between two headings, from 0 to 180. For example, 350 and 10 give |340| %
        /// 360 = 340, which is above 180, so the result is 20.
        /// </summary>
        private static float HeadingDelta(float first, float second)
        {
            float delta = Math.Abs(first - second) % 360f;
            if (!(delta > 180f))
            {
                return delta;
            }

            return 360f - delta;
        }

        /// <summary>
        /// Wraps into [0, 360) with loops. For example, -30 becomes 330 and 725 becomes 5.
        /// </summary>
        private static float NormalizeHeading(float heading)
        {
            while (heading < 0f)
            {
                heading += 360f;
            }

            while (heading >= 360f)
            {
                heading -= 360f;
            }

            return heading;
        }

        /// <summary>
        /// Enum.TryParse also accepts numeric strings, so "5" gives Kind05. A number that is not in
        /// InteractionKinds makes GetSettings fall back to profile 0.
        /// </summary>
        private static InteractionKind ParseKind(string kindName)
        {
            if (string.IsNullOrEmpty(kindName))
            {
                return InteractionKinds[new Random().Next(InteractionKinds.Length)];
            }

            if (Enum.TryParse<InteractionKind>(kindName, true, out InteractionKind kind))
            {
                return kind;
            }

            return InteractionKinds[new Random().Next(InteractionKinds.Length)];
        }

        /// <summary>
        /// Clamps to the array bounds, so -3 gives Kind00 and 99 gives Kind30.
        /// </summary>
        private static InteractionKind KindFromIndex(int index)
        {
            return InteractionKinds[Math.Max(0, Math.Min(index, InteractionKinds.Length - 1))];
        }

        internal static KindSettings GetProfileByIndex(int index)
        {
            int clamped = Math.Max(0, Math.Min(index, Profiles.Length - 1));
            return Profiles[clamped];
        }

        /// <summary>
        /// Profiles is matched to InteractionKinds by position. A kind that is not found uses
        /// profile 0.
        /// </summary>
        private static KindSettings GetSettings(InteractionKind kind)
        {
            int index = Array.IndexOf<InteractionKind>(InteractionKinds, kind);
            return GetProfileByIndex(index < 0 ? 0 : index);
        }

        /// <summary>
        /// Overwrites the existing profile objects in place, up to the shorter of the two arrays,
        /// so anything holding a profile reference sees the new values. States already built keep
        /// their copied fields.
        /// </summary>
        internal static void SyncProfiles()
        {
            KindSettings[] definitions = InteractionCatalog.BuildDefinitions();
            for (int i = 0; i < Profiles.Length && i < definitions.Length; i++)
            {
                Profiles[i].BaseOffset = definitions[i].BaseOffset;
                Profiles[i].LeftHeading = definitions[i].LeftHeading;
                Profiles[i].RightHeading = definitions[i].RightHeading;
                Profiles[i].MinProgress = definitions[i].MinProgress;
                Profiles[i].Outcome = definitions[i].Outcome;
                Profiles[i].ActionDelay = definitions[i].ActionDelay;
                Profiles[i].ForceScale = definitions[i].ForceScale;
                Profiles[i].BodyPart = definitions[i].BodyPart;
                Profiles[i].KillDelay = definitions[i].KillDelay;
                Profiles[i].WeaponChoice = definitions[i].WeaponChoice;
            }
        }

        internal static ProfileKind GetProfileKind(InteractionKind kind)
        {
            return InteractionCatalog.GetEntry(kind).Category;
        }

        internal static bool IsReversedKind(InteractionKind kind)
        {
            return InteractionCatalog.GetEntry(kind).IsRepeatable;
        }

        internal static CompletionMode GetOutcomeFor(InteractionKind kind)
        {
            return GetSettings(kind).Outcome;
        }

        /// <summary>
        /// Gathers every kind matching both the category and the behind flag, then picks one at
        /// random. If none match, it returns false and leaves kind as Kind00.
        /// </summary>
        internal static bool TryPickKind(ProfileKind category, bool reversed, Random random, out InteractionKind kind)
        {
            kind = InteractionKind.Kind00;
            List<InteractionKind> candidates = new List<InteractionKind>();
            foreach (InteractionKind candidate in InteractionKinds)
            {
                if (GetProfileKind(candidate) == category && IsReversedKind(candidate) == reversed)
                {
                    candidates.Add(candidate);
                }
            }

            if (candidates.Count == 0)
            {
                return false;
            }

            kind = candidates[random.Next(candidates.Count)];
            return true;
        }

        /// <summary>
        /// Runs on every exit, whether the state completed, aborted or was removed. Scenes are
        /// released, the reactor's weapon and event blocking are restored, and the target's
        /// invincibility is put back. A completed Mode4 keeps the reactor's tasks because the fight
        /// set up below replaces them.
        /// </summary>
        public override void OnExit()
        {
            // Each scene is let go only if its handle is still set. The target's handle is already
            // -1 after a release or a Mode0/Mode4 finish.
            if (_reactorScene != -1)
            {
                Function.Call(Hash.SET_SYNCHRONIZED_SCENE_HOLD_LAST_FRAME, _reactorScene, false);
            }

            if (_targetScene != -1)
            {
                Function.Call(Hash.SET_SYNCHRONIZED_SCENE_HOLD_LAST_FRAME, _targetScene, false);
            }

            if (Ped != null && Ped.Exists())
            {
                RestoreReactorWeapon();
                // The reactor's tasks are cleared in every case except a completed Mode4.
                if (_outcome != CompletionMode.Mode4 || !_completed)
                {
                    Ped.Task.ClearAll();
                }

                Ped.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, false);
            }

            if (_target != null && _target.Exists())
            {
                // A target that was released or finished keeps its tasks, so a ragdoll or the
                // Mode4 setup is not cut short. Only a target still held or mid-scene is cleared.
                if (!_targetReleased && !_finishHandled)
                {
                    _target.Task.ClearAll();
                }

                RestoreTargetInvincibility();
                _target.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, _target.Handle, false);
            }

            _targetHeld = false;
            // The fight starts only when Mode4 completed and both peds are alive. Each side is
            // tasked with combat only if MarkAsEnemy returns true for it.
            if (_completed && _outcome == CompletionMode.Mode4 && Ped != null && Ped.Exists() && !Ped.IsDead && _target != null && _target.Exists() && !_target.IsDead)
            {
                if (_targetScene != -1)
                {
                    Function.Call(Hash.SET_SYNCHRONIZED_SCENE_HOLD_LAST_FRAME, _targetScene, false);
                    Function.Call(Hash.DETACH_SYNCHRONIZED_SCENE, _targetScene);
                    DebugUtils.Log(_configuration, string.Format(StringTable.PooledText12647(), Ped.Handle, _target.Handle) + string.Format(StringTable.PooledText12648(), _targetScene));
                    _targetScene = -1;
                }

                if (PedUtils.MarkAsEnemy(_configuration, Ped, _target, StringTable.PooledText12649()))
                {
                    PedUtils.TaskCombatPed(_configuration, Ped, _target, 16, null, StringTable.PooledText12649());
                }

                if (PedUtils.MarkAsEnemy(_configuration, _target, Ped, StringTable.PooledText12649()))
                {
                    PedUtils.TaskCombatPed(_configuration, _target, Ped, 16, null, StringTable.PooledText12649());
                }

                DebugUtils.Log(_configuration, string.Format(StringTable.PooledText12650(), Ped.Handle, _target.Handle) + StringTable.PooledText12651());
            }

            // The animation dictionaries are released whatever the outcome, and the move
            // dictionary only for categories that requested it.
            Function.Call(Hash.REMOVE_ANIM_DICT, _entry.Title);
            if (UsesMoveAnims)
            {
                Function.Call(Hash.REMOVE_ANIM_DICT, StringTable.CachedText12581());
            }
        }

        /// <summary>
        /// Enum.GetValues returns the values sorted, so position i holds the kind with value i,
        /// from Kind00 to Kind30.
        /// </summary>
        internal static readonly InteractionKind[] InteractionKinds = (InteractionKind[])Enum.GetValues(typeof(InteractionKind));

        /// <summary>
        /// Built once when the type initializes. Its order must match InteractionKinds, because
        /// lookups go by position.
        /// </summary>
        internal static readonly KindSettings[] Profiles = InteractionCatalog.BuildDefinitions();

        /// <summary>
        /// Static, so turning it on enables align debug drawing for every instance.
        /// </summary>
        public static bool DebugDraw = false;

        /// <summary>
        /// The fields other than Kind are mutable so that SyncProfiles can refresh a profile in
        /// place.
        /// </summary>
        internal sealed class KindSettings
        {
            public readonly InteractionKind Kind;

            public float BaseOffset;

            public float LeftHeading;

            public float RightHeading;

            public float MinProgress;

            public CompletionMode Outcome;

            public float ActionDelay;

            public float ForceScale;

            public BodyPartKind BodyPart;

            public float KillDelay;

            public WeaponSlot WeaponChoice;

            public KindSettings(InteractionKind kind, float baseOffset, float leftHeading, float rightHeading, float minProgress, CompletionMode outcome, float actionDelay, float forceScale, BodyPartKind bodyPart, float killDelay, WeaponSlot weaponChoice)
            {
                Kind = kind;
                BaseOffset = baseOffset;
                LeftHeading = leftHeading;
                RightHeading = rightHeading;
                MinProgress = minProgress;
                Outcome = outcome;
                ActionDelay = actionDelay;
                ForceScale = forceScale;
                BodyPart = bodyPart;
                KillDelay = killDelay;
                WeaponChoice = weaponChoice;
            }
        }

        public enum InteractionKind
        {
            Kind00 = 0,
            Kind01 = 1,
            Kind02 = 2,
            Kind03 = 3,
            Kind04 = 4,
            Kind05 = 5,
            Kind06 = 6,
            Kind07 = 7,
            Kind08 = 8,
            Kind09 = 9,
            Kind10 = 10,
            Kind11 = 11,
            Kind12 = 12,
            Kind13 = 13,
            Kind14 = 14,
            Kind15 = 15,
            Kind16 = 16,
            Kind17 = 17,
            Kind18 = 18,
            Kind19 = 19,
            Kind20 = 20,
            Kind21 = 21,
            Kind22 = 22,
            Kind23 = 23,
            Kind24 = 24,
            Kind25 = 25,
            Kind26 = 26,
            Kind27 = 27,
            Kind28 = 28,
            Kind29 = 29,
            Kind30 = 30
        }

        public enum BodyPartKind
        {
            Part0 = 0,
            Part1 = 1,
            Part2 = 2,
            Part3 = 3
        }

        /// <summary>
        /// Stop is the default value, so a new state starts with no move clip recorded.
        /// </summary>
        private enum MoveKind
        {
            Stop = 0,
            Approach = 1
        }

        /// <summary>
        /// Mode0 and Mode4 keep the target in its scene with no release. Mode4 also keeps the
        /// target's weapon and starts combat on completion. Mode2 releases into a plain ragdoll.
        /// Mode3 releases and then kills once ragdolling. Mode1 releases into a fall ragdoll with
        /// an optional push.
        /// </summary>
        public enum CompletionMode
        {
            Mode0 = 0,
            Mode1 = 1,
            Mode2 = 2,
            Mode3 = 3,
            Mode4 = 4
        }

        /// <summary>
        /// Mapped to weapons in EquipSceneWeapon. Choice0 means unarmed.
        /// </summary>
        public enum WeaponSlot
        {
            Choice0 = 0,
            Choice1 = 1,
            Choice2 = 2,
            Choice3 = 3,
            Choice4 = 4,
            Choice5 = 5
        }

        /// <summary>
        /// Approach is the default value. OnEnter sets it again at the start.
        /// </summary>
        private enum Phase2
        {
            Approach = 0,
            Align = 1,
            Engage = 2
        }

        /// <summary>
        /// Category0 and Category3 turn on the approach move animation. TryPickKind filters
        /// candidates by this value.
        /// </summary>
        internal enum ProfileKind
        {
            Category0 = 0,
            Category1 = 1,
            Category2 = 2,
            Category3 = 3,
            Category4 = 4,
            Category5 = 5
        }
    }
}
