/*
 * Drives one ped through arresting a target ped in three phases chosen by _currentStage: navmesh
 * approach, alignment to a side point next to the target, then a synchronized restraint scene that
 * falls back to plain clip playback if the scene task never shows as active. Process runs every
 * tick; it keeps the arrest area updated, ends the state if either ped is gone or dead, and aborts
 * through the interaction's scene executor once the officer gets too far from the target. During
 * approach and alignment the target is kept ragdolled until the scene takes over. Completion
 * starts a held hands-up clip on the target, releases the arrest area once, and hands the target
 * to CopPickup.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using Animations;
using Localization;
using Support;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;

namespace Interactions
{
    internal class ArrestState2 : StateBase
    {
        /// <summary>
        /// Shared by all instances; align markers and debug text are drawn only when this and
        /// StateTuning.Enabled are both true.
        /// </summary>
        public static bool ShowDebug = false;
        private readonly Ped _targetPed;
        private readonly Config _config;
        private readonly Interaction _interaction;
        /// <summary>
        /// Distance in metres at which the navmesh approach stops and the side point is chosen.
        /// </summary>
        private const float ApproachStopDistance = 4f;
        private const float ArriveDistanceTolerance = 0.35f;
        private const float ArriveHeadingTolerance = 15f;
        private const float SideMoveSpeed = 1f;
        /// <summary>
        /// A new distance counts as progress only if it is more than this below the best distance
        /// so far, so jitter of a few centimetres does not reset the stall timer.
        /// </summary>
        private const float ProgressEpsilon = 0.05f;
        /// <summary>
        /// With MaxRetasks, this bounds alignment: up to three go-straight tasks, each given 3000
        /// ms without progress, before the scene is forced.
        /// </summary>
        private const int RetaskDelayMs = 3000;
        private const float SideSlideDistance = 0.05f;
        private const int MaxRetasks = 3;
        /// <summary>
        /// The approach navmesh task is re-issued at this interval so it follows a target that
        /// moves.
        /// </summary>
        private const int ApproachRetaskIntervalMs = 500;
        private const int TargetHoldAnimFlags = 49;
        private const float BlendInSpeed = 4.0f;
        private const float BlendOutSpeed = -4.0f;
        /// <summary>
        /// Officer clip time at which the fallback path may complete; the scene path uses
        /// SceneCompletePhase instead.
        /// </summary>
        private const float FallbackCompletePhase = 0.95f;
        /// <summary>
        /// Phase at which the target's looping hands-up clip starts, on both the scene and fallback
        /// paths.
        /// </summary>
        private const float TargetHoldPhase = 0.92f;
        private const float SceneCompletePhase = 0.99f;
        /// <summary>
        /// Window after the scene is created during which an inactive scene task is tolerated
        /// before switching to the fallback clips.
        /// </summary>
        private const int SceneStartGraceMs = 800;
        /// <summary>
        /// Task index polled with GET_IS_TASK_ACTIVE on both peds to tell whether the synchronized
        /// scene is still running.
        /// </summary>
        private const int SynchronizedSceneTaskIndex = 135;
        private static readonly string ArrestEnterClipDictionary = StringTable.ArrestEnter_AnimDict();
        /// <summary>
        /// This is the same dictionary as the default enter clips; OnEnter requests it on its own
        /// too, since a custom clip dictionary may replace the enter one.
        /// </summary>
        private static readonly string HandsUpClipDictionary = StringTable.ArrestEnter_AnimDict();
        private static readonly string HandsUpClipName = StringTable.HandsUp_AnimName();
        private static readonly AnimationSet ArrestAnimSetLeft = new AnimationSet() { Dictionary = StringTable.ArrestOfficer_1InLeft(), Clip = StringTable.ArrestTarget_1InLeft() };
        private static readonly AnimationSet ArrestAnimSetRight = new AnimationSet() { Dictionary = StringTable.ArrestOfficer_2InRight(), Clip = StringTable.ArrestTarget_2InRight() };

        /// <summary>
        /// Phases only move forward: Approach to Align in RunApproach, Align to Restrain in
        /// StartRestrainScene.
        /// </summary>
        private enum ArrestPhase
        {
            Approach,
            Align,
            Restrain
        }

        /// <summary>
        /// In this class Dictionary carries the officer clip name and Clip the target clip name;
        /// both are played from _arrestClipDictionary.
        /// </summary>
        private struct AnimationSet
        {
            public string Dictionary;
            public string Clip;
        }

        private ArrestPhase _currentStage = ArrestPhase.Approach;
        private AnimationSet _selectedAnimations;
        /// <summary>
        /// Set on the first AssignArrestSide call so the side and clips are picked only once.
        /// </summary>
        private bool _arrestApproachLocked;
        private string _arrestClipDictionary;
        private string _arrestClipOfficer;
        private string _arrestClipTarget;
        private Vector3 _sideTarget;
        private float _sideTargetHeading;
        private int _retaskCount;
        /// <summary>
        /// Best distance to the side point in the current retask cycle; float.MaxValue makes the
        /// first measurement count as progress.
        /// </summary>
        private float _bestDistanceToSide = float.MaxValue;
        private int _lastProgressTime;
        private int _lastApproachTaskTime;
        /// <summary>
        /// Stays -1 until StartRestrainScene creates a scene, so later hold-release calls skip when
        /// no scene exists.
        /// </summary>
        private int _syncSceneId = -1;
        private int _restrainStartTime;
        private bool _usingFallbackAnimations;
        /// <summary>
        /// Ensures the target's hands-up clip is started only once across RunRestrain and
        /// CompleteArrest.
        /// </summary>
        private bool _targetHoldStarted;
        /// <summary>
        /// Ensures the scene's hold-last-frame flag is cleared only once, whether at phase 0.99 or
        /// at completion.
        /// </summary>
        private bool _sceneHoldReleased;
        /// <summary>
        /// Once set, EnsureForceMoveTargetFreeze stops re-ragdolling the target so the scene can
        /// animate it.
        /// </summary>
        private bool _targetRagdollReleased;
        /// <summary>
        /// Guards ReleaseArrestArea so StopArrestArea runs once even though abort, completion and
        /// OnExit all call it.
        /// </summary>
        private bool _arrestAreaActive;

        public override string DisplayName => StringTable.QueueingState_ClosingGap();
        public override Color DebugColor => System.Drawing.Color.Blue;

        /// <summary>
        /// Set as soon as the restraint scene starts and handcuffs are enabled, before the
        /// animation finishes.
        /// </summary>
        public bool IsRestrained { get; private set; }

        public ArrestState2(
            Ped ped,
            int duration,
            Ped targetPed,
            Config config,
            string clipName = null,
            string clipOfficer = null,
            string clipTarget = null,
            Interaction interaction = null) : base(ped, duration)
        {
            _targetPed = targetPed;
            _config = config;
            _interaction = interaction;
            // An empty or null clipName keeps the default enter dictionary; clipOfficer and
            // clipTarget stay null until AssignArrestSide fills them from the left or right set.
            _arrestClipDictionary = string.IsNullOrEmpty(clipName) ? ArrestEnterClipDictionary : clipName;
            _arrestClipOfficer = clipOfficer;
            _arrestClipTarget = clipTarget;
        }

        /// <summary>
        /// Completion is whatever IsDone says; it is set on abort, on loss of either ped and after
        /// CompleteArrest.
        /// </summary>
        public override bool CheckCompletion() => IsDone;

        public override void OnEnter()
        {
            // The scene dictionary and the hands-up dictionary are requested here; nothing waits
            // for them to load before the clips are used later.
            Function.Call(Hash.REQUEST_ANIM_DICT, _arrestClipDictionary);
            Function.Call(Hash.REQUEST_ANIM_DICT, HandsUpClipDictionary);
            // The area is centred on the target's position at entry and stays active until
            // ReleaseArrestArea.
            ArrestArea.StartArrestArea(_targetPed.Position, _config.ArrestAreaBlockRadius, _config,
                DisplayName, null);
            _arrestAreaActive = true;
            Status = StringTable.QueueingState_Backtrack();
        }

        public override void Process()
        {
            // Runs before the existence checks, so the area is refreshed even on the tick that
            // ends the state.
            ArrestArea.UpdateArrestArea(_config);

            // Losing either ped only sets IsDone and does not release the arrest area here;
            // ReleaseArrestArea is left to OnExit.
            if (_targetPed == null || !_targetPed.Exists() || _targetPed.IsDead)
            {
                IsDone = true;
                return;
            }

            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            // An abort has already set IsDone and released the area, so no phase logic runs on
            // that tick.
            if (ShouldAbortForDistance())
                return;

            switch (_currentStage)
            {
                case ArrestPhase.Approach:
                    RunApproach();
                    break;

                case ArrestPhase.Align:
                    RunMoveToSide();
                    break;

                case ArrestPhase.Restrain:
                    RunRestrain();
                    break;
            }
        }

        /// <summary>
        /// Returns true and ends the state when the officer is farther from the target than the
        /// abandon distance; for example 50 m against the 45 m default aborts, 44 m does not.
        /// </summary>
        private bool ShouldAbortForDistance()
        {
            // 45 m applies only when there is no config at all.
            float maxBacktrackDist = _config?.ArrestAbandonDistance ?? 45f;
            float dist = Ped.Position.DistanceTo(_targetPed.Position);
            if (dist <= maxBacktrackDist) return false;

            DebugUtils.Log(_config,
                string.Format(StringTable.F_ArrestState2_TooFarAborting(), Ped.Handle, _targetPed.Handle, dist) +
                string.Format(StringTable.F_ArrestState2_ExceedsLimit(), maxBacktrackDist));
            _interaction?.SceneExecutor?.RequestAbort(
                string.Format(StringTable.F_ArrestState2_AbortReason(), _targetPed.Handle, dist));
            IsDone = true;
            ReleaseArrestArea();
            return true;
        }

        /// <summary>
        /// Moves the officer toward the target on foot until within 4 m, then picks the side point
        /// and switches to alignment with a fresh watchdog.
        /// </summary>
        private void RunApproach()
        {
            // Keeps the target ragdolled while the officer closes in, re-triggering only when it
            // is not already ragdolling.
            EnsureForceMoveTargetFreeze();

            float distanceToTarget = Ped.Position.DistanceTo(_targetPed.Position);
            // Checked before re-tasking, so the tick that arrives does not issue another navmesh
            // task.
            if (distanceToTarget <= ApproachStopDistance)
            {
                AssignArrestSide();
                _currentStage = ArrestPhase.Align;
                ResetMoveWatchdog();
                return;
            }

            // _lastApproachTaskTime starts at 0, so the first navmesh task goes out on the first
            // tick once game time exceeds 500 ms.
            if (Game.GameTime - _lastApproachTaskTime > ApproachRetaskIntervalMs)
            {
                _lastApproachTaskTime = Game.GameTime;
                Vector3 targetPosition = _targetPed.Position;
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)WeaponHash.Unarmed, true);
                Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle,
                    targetPosition.X, targetPosition.Y, targetPosition.Z,
                    2f, -1, 0.5f, true, 0f);
            }

            Status = string.Format(StringTable.F_ArrestState2_Approaching(), distanceToTarget);
        }

        /// <summary>
        /// Chooses the point beside the target nearest the officer, the matching clip set, and the
        /// heading the officer must face there.
        /// </summary>
        private void AssignArrestSide()
        {
            if (_arrestApproachLocked) return;
            _arrestApproachLocked = true;

            // Abs keeps the left point at negative X and the right at positive X even if the tuned
            // offset is negative.
            float sideOffset = Math.Abs(StateTuning.Get(StringTable.Tuning_ArrestSideOffset()));
            float forwardOffset = StateTuning.Get(StringTable.Tuning_ArrestForwardOffset());
            // Offsets are in the target's local space, X sideways and Y forward, so the points
            // turn with the target.
            Vector3 rawLeftTarget = _targetPed.GetOffsetPosition(new Vector3(-sideOffset, forwardOffset, 0f));
            Vector3 rawRightTarget = _targetPed.GetOffsetPosition(new Vector3(sideOffset, forwardOffset, 0f));
            float distanceToLeft = Ped.Position.DistanceTo(rawLeftTarget);
            float distanceToRight = Ped.Position.DistanceTo(rawRightTarget);
            // On an exact tie the right side is used.
            bool useLeftSide = distanceToLeft < distanceToRight;
            _sideTarget = useLeftSide ? rawLeftTarget : rawRightTarget;

            AnimationSet selectedClips =
                useLeftSide ? ArrestAnimSetLeft : ArrestAnimSetRight;

            // Caller-supplied clips override the side's defaults field by field; for example, a
            // given clipOfficer with no clipTarget keeps the side's target clip.
            _selectedAnimations = new AnimationSet()
            {
                Dictionary = string.IsNullOrEmpty(_arrestClipOfficer) ? selectedClips.Dictionary : _arrestClipOfficer,
                Clip = string.IsNullOrEmpty(_arrestClipTarget) ? selectedClips.Clip : _arrestClipTarget
            };
            // Written back so the scene and fallback playback read the resolved clip names.
            _arrestClipOfficer = _selectedAnimations.Dictionary;
            _arrestClipTarget = _selectedAnimations.Clip;

            // The heading of the vector from the side point to the target makes the officer face
            // the target, then the tuned adjust is added and the sum wrapped into 0 to 360.
            Vector3 rawOffsetVector = _targetPed.Position - _sideTarget;
            _sideTargetHeading = NormalizeHeading(Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, rawOffsetVector.X, rawOffsetVector.Y) + StateTuning.Get(StringTable.Tuning_ArrestSideHeadingAdjust()));

            DebugUtils.Log(_config, string.Format(StringTable.F_ArrestState2_ArrestApproachAssigned(), new object[]
            {
                Ped.Handle,
                useLeftSide ? StringTable.ActionResult_Left() : StringTable.ActionResult_Right(),
                _targetPed.Handle,
                _selectedAnimations.Dictionary,
                _selectedAnimations.Clip
            }));
        }

        /// <summary>
        /// Arrives when within 0.35 m and 15 degrees of the side heading; otherwise runs a stall
        /// watchdog that re-issues the go-straight task and, after three stalled retasks, starts
        /// the scene anyway.
        /// </summary>
        private void RunMoveToSide()
        {
            EnsureForceMoveTargetFreeze();
            DebugDrawAlignMarker(_sideTarget);

            float currentDistanceToSideTarget = Ped.Position.DistanceTo(_sideTarget);
            // Both position and heading must match; being on the spot but turned away keeps the
            // watchdog running.
            bool arrivedByPosition = currentDistanceToSideTarget <= ArriveDistanceTolerance;
            bool arrivedByHeading = AngleDelta(Ped.Heading, _sideTargetHeading) <= ArriveHeadingTolerance;

            if (arrivedByPosition && arrivedByHeading)
            {
                StartRestrainScene();
                return;
            }

            // Example: best 1.00 m and now 0.97 m is not progress (needs below 0.95), while 0.90 m
            // is and resets the stall timer.
            if (currentDistanceToSideTarget < _bestDistanceToSide - ProgressEpsilon)
            {
                _bestDistanceToSide = currentDistanceToSideTarget;
                _lastProgressTime = Game.GameTime;
            }

            // The first pass has _retaskCount 0 and tasks immediately; later passes wait until
            // 3000 ms pass without progress.
            bool retaskDelayElapsed = Game.GameTime - _lastProgressTime >= RetaskDelayMs;
            if (_retaskCount > 0 && !retaskDelayElapsed)
            {
                Status = string.Format(StringTable.QueueingState_ClosingGapNotComplete(),
                    currentDistanceToSideTarget);
                return;
            }

            // Reached on a stall after the third retask, so the scene starts from wherever the
            // officer stands.
            if (_retaskCount >= MaxRetasks)
            {
                DebugUtils.Log(_config, string.Format(StringTable.F_ArrestState2_ForceCloseToSideTarget(), Ped.Handle, currentDistanceToSideTarget, AngleDelta(Ped.Heading, _sideTargetHeading)));
                StartRestrainScene();
                return;
            }

            // Each retask starts a new progress window measured from the current distance.
            _retaskCount += 1;
            _bestDistanceToSide = currentDistanceToSideTarget;
            _lastProgressTime = Game.GameTime;

            Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, Ped.Handle,
                _sideTarget.X, _sideTarget.Y, _sideTarget.Z,
                SideMoveSpeed, -1, _sideTargetHeading, SideSlideDistance);

            Status = string.Format(StringTable.QueueingState_ClosingGapNotComplete(),
                currentDistanceToSideTarget);
        }

        /// <summary>
        /// Called when entering alignment so stall timing and the retask count start fresh.
        /// </summary>
        private void ResetMoveWatchdog()
        {
            _retaskCount = 0;
            _bestDistanceToSide = float.MaxValue;
            _lastProgressTime = Game.GameTime;
        }

        /// <summary>
        /// Switches to Restrain and starts one synchronized scene for both peds at the target's
        /// position, then marks the target handcuffed and restrained at once.
        /// </summary>
        private void StartRestrainScene()
        {
            _currentStage = ArrestPhase.Restrain;
            _restrainStartTime = Game.GameTime;
            Status = StringTable.QueueingState_SideReached();

            Ped.Task.ClearAll();
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)WeaponHash.Unarmed, true);
            PedSpeech.PlaySpeech(Ped, StringTable.ArrestSpeechName(), StringTable.ArrestSpeechParams());

            // The scene heading follows the target plus a tuned adjust, not the officer heading
            // computed during alignment.
            float sceneHeading = NormalizeHeading(_targetPed.Heading + StateTuning.Get(StringTable.Tuning_ArrestSceneHeadingAdjust()));
            Vector3 scenePosition = _targetPed.Position;
            _syncSceneId = Function.Call<int>(Hash.CREATE_SYNCHRONIZED_SCENE,
                scenePosition.X, scenePosition.Y, scenePosition.Z, 0f, 0f, sceneHeading, 2);
            // Holding the last frame keeps both peds in the end pose until RunRestrain or
            // CompleteArrest clears the flag.
            Function.Call(Hash.SET_SYNCHRONIZED_SCENE_HOLD_LAST_FRAME, _syncSceneId, true);

            // A ragdolling target gets SET_PED_TO_RAGDOLL with zero times before it is tasked into
            // the scene.
            if (Function.Call<bool>(Hash.IS_PED_RAGDOLL, _targetPed.Handle))
            {
                Function.Call(Hash.SET_PED_TO_RAGDOLL, _targetPed.Handle, 0, 0, 0, false, false, false);
            }

            // Both peds join the same scene id with the officer and target clips from the same
            // dictionary, so their motion stays in step.
            Function.Call(Hash.TASK_SYNCHRONIZED_SCENE, Ped.Handle, _syncSceneId, _arrestClipDictionary, _arrestClipOfficer,
                BlendInSpeed, BlendOutSpeed, 0, 0, 1000f, 0);
            Function.Call(Hash.TASK_SYNCHRONIZED_SCENE, _targetPed.Handle, _syncSceneId, _arrestClipDictionary, _arrestClipTarget,
                BlendInSpeed, BlendOutSpeed, 0, 0, 1000f, 0);
            // Set after the scene tasks so EnsureForceMoveTargetFreeze never re-ragdolls the
            // target from here on.
            _targetRagdollReleased = true;

            Function.Call(Hash.SET_ENABLE_HANDCUFFS, _targetPed.Handle, true);
            HandcuffService.Restrain(_targetPed);
            IsRestrained = true;

            DebugUtils.Log(_config, string.Format(StringTable.F_ArrestState2_SyncSceneStarted(), new object[]
            {
                Ped.Handle,
                _syncSceneId,
                _targetPed.Handle,
                _arrestClipOfficer,
                _arrestClipTarget
            }));
        }

        /// <summary>
        /// Polls the restraint each tick: on the scene path it reads the scene phase, on the
        /// fallback path the officer's clip time; both start the target hold at 0.92 and complete
        /// once the hold clip shows time or is playing.
        /// </summary>
        private void RunRestrain()
        {
            // The fallback path never returns to the scene path; the flag is only set in
            // StartFallbackAnimations.
            if (_usingFallbackAnimations)
            {
                float officerPhase = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle,
                    _arrestClipDictionary, _arrestClipOfficer);

                if (officerPhase >= TargetHoldPhase && !_targetHoldStarted && _targetPed != null && _targetPed.Exists())
                {
                    _targetHoldStarted = true;
                    Function.Call(Hash.TASK_PLAY_ANIM, _targetPed.Handle, HandsUpClipDictionary, HandsUpClipName,
                        BlendInSpeed, BlendOutSpeed, -1, TargetHoldAnimFlags, 0f, false, false, false);
                    DebugUtils.Log(_config,
                        string.Format(StringTable.F_ArrestState2_FallbackTargetHoldStarted(), Ped.Handle, _targetPed.Handle, officerPhase));
                }

                // Between 0.95 and the hold clip showing up, this branch returns without updating
                // Status.
                if (officerPhase >= FallbackCompletePhase)
                {
                    // A missing target yields 1, which lets completion go ahead instead of waiting
                    // forever.
                    float targetHoldTime = _targetPed != null && _targetPed.Exists()
                        ? Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, _targetPed.Handle, HandsUpClipDictionary, HandsUpClipName)
                        : 1f;
                    bool targetHoldPlaying = _targetPed != null && _targetPed.Exists() &&
                        Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, _targetPed.Handle, HandsUpClipDictionary, HandsUpClipName, 3);

                    // Either signal counts, since the hold clip can be reported as playing while
                    // its time still reads 0.
                    if (targetHoldTime > 0f || targetHoldPlaying)
                    {
                        DebugUtils.Log(_config, string.Format(StringTable.F_ArrestState2_CompletionCheck(), new object[]
                        {
                            Ped.Handle,
                            _targetPed?.Handle,
                            targetHoldTime,
                            targetHoldPlaying
                        }));
                        CompleteArrest(StringTable.ArrestState2_FallbackCompleteReason());
                        return;
                    }
                }
                else
                {
                    Status = string.Format(StringTable.QueueingState_SurrenderingUpperBody(), officerPhase);
                }
                return;
            }

            // The scene counts as running if either ped still has the scene task.
            bool sceneTaskActive =
                Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, Ped.Handle, SynchronizedSceneTaskIndex) ||
                Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, _targetPed.Handle, SynchronizedSceneTaskIndex);

            if (!sceneTaskActive)
            {
                // Within the first 800 ms an inactive task just waits; after that the fallback
                // clips take over.
                if (Game.GameTime - _restrainStartTime < SceneStartGraceMs) return;

                DebugUtils.Log(_config,
                    string.Format(StringTable.F_ArrestState2_SceneInactiveFallback(), Ped.Handle, _syncSceneId));
                StartFallbackAnimations();
                return;
            }

            // Read only while the scene task is active, so the phase comes from a live scene.
            float scenePhase = Function.Call<float>(Hash.GET_SYNCHRONIZED_SCENE_PHASE, _syncSceneId);

            // The hands-up hold is layered on the target near the scene's end so it is in place
            // when the scene releases.
            if (scenePhase >= TargetHoldPhase && !_targetHoldStarted && _targetPed != null && _targetPed.Exists())
            {
                _targetHoldStarted = true;
                Function.Call(Hash.TASK_PLAY_ANIM, _targetPed.Handle, HandsUpClipDictionary, HandsUpClipName,
                    BlendInSpeed, BlendOutSpeed, -1, TargetHoldAnimFlags, 0f, false, false, false);
                DebugUtils.Log(_config,
                    string.Format(StringTable.F_ArrestState2_SceneTargetHoldStarted(), Ped.Handle, _targetPed.Handle, scenePhase));
            }

            // At 0.99 the hold flag is cleared once, then completion waits on the target's hold
            // clip; a missing target completes through the 1f default.
            if (scenePhase >= SceneCompletePhase)
            {
                // _syncSceneId is never -1 here since the scene task was active, but the check
                // keeps this symmetric with CompleteArrest.
                if (!_sceneHoldReleased && _syncSceneId != -1)
                {
                    _sceneHoldReleased = true;
                    Function.Call(Hash.SET_SYNCHRONIZED_SCENE_HOLD_LAST_FRAME, _syncSceneId, false);
                    DebugUtils.Log(_config,
                        string.Format(StringTable.F_ArrestState2_SceneHoldReleased(), Ped.Handle, _targetPed.Handle, scenePhase));
                }

                float targetHoldTime = _targetPed != null && _targetPed.Exists()
                    ? Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, _targetPed.Handle, HandsUpClipDictionary, HandsUpClipName)
                    : 1f;
                bool targetHoldPlaying = _targetPed != null && _targetPed.Exists() &&
                    Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, _targetPed.Handle, HandsUpClipDictionary, HandsUpClipName, 3);

                if (targetHoldTime > 0f || targetHoldPlaying)
                {
                    DebugUtils.Log(_config, string.Format(StringTable.F_ArrestState2_CompletionCheck(), new object[]
                    {
                        Ped.Handle,
                        _targetPed?.Handle,
                        targetHoldTime,
                        targetHoldPlaying
                    }));
                    CompleteArrest(StringTable.ArrestState2_SceneCompleteReason());
                    return;
                }

                // Returning here keeps the scene path polling until the hold clip is seen.
                Status = StringTable.QueueingState_WaitingForTargetHold();
                return;
            }

            Status = string.Format(StringTable.QueueingState_SurrenderingUpperBody(), scenePhase);
        }

        /// <summary>
        /// Replaces the scene with ordinary clip playback on both peds from the same dictionary and
        /// clip names.
        /// </summary>
        private void StartFallbackAnimations()
        {
            _usingFallbackAnimations = true;

            Ped.Task.ClearAll();
            _targetPed.Task.ClearAll();

            // Clearing both peds' tasks first removes any half-started scene task before the clips
            // are played.
            Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, _arrestClipDictionary, _arrestClipOfficer,
                BlendInSpeed, BlendOutSpeed, -1, 2, 0f, false, false, false);
            Function.Call(Hash.TASK_PLAY_ANIM, _targetPed.Handle, _arrestClipDictionary, _arrestClipTarget,
                BlendInSpeed, BlendOutSpeed, -1, 2, 0f, false, false, false);
        }

        /// <summary>
        /// Finishes the arrest once: releases the scene hold, stops the officer's scene task, makes
        /// sure the target holds its hands-up clip, ends the state, frees the area and starts the
        /// pickup.
        /// </summary>
        private void CompleteArrest(string reason)
        {
            // Skipped on the fallback path and when RunRestrain already released the hold at phase
            // 0.99.
            if (!_usingFallbackAnimations && _syncSceneId != -1 && !_sceneHoldReleased)
            {
                _sceneHoldReleased = true;
                Function.Call(Hash.SET_SYNCHRONIZED_SCENE_HOLD_LAST_FRAME, _syncSceneId, false);
                DebugUtils.Log(_config,
                    string.Format(StringTable.F_ArrestState2_SceneReleasedOnFinish(), Ped.Handle, _targetPed.Handle));
            }

            // On the fallback path the officer's clip is left alone instead of being cleared.
            if (!_usingFallbackAnimations && Ped != null && Ped.Exists())
            {
                Ped.Task.ClearAll();
            }

            // Covers completion before the 0.92 hold point was seen, so the target always ends
            // holding the pose.
            if (!_targetHoldStarted && _targetPed != null && _targetPed.Exists())
            {
                _targetHoldStarted = true;
                Function.Call(Hash.TASK_PLAY_ANIM, _targetPed.Handle, HandsUpClipDictionary, HandsUpClipName,
                    BlendInSpeed, BlendOutSpeed, -1, TargetHoldAnimFlags, 0f, false, false, false);
                DebugUtils.Log(_config,
                    string.Format(StringTable.F_ArrestState2_TargetHoldOnFinish(), Ped.Handle, _targetPed.Handle));
            }

            Status = StringTable.ArrestState2_Completed();
            IsDone = true;
            // The area is released before the pickup starts; the flag keeps the later OnExit call
            // from stopping it twice.
            ReleaseArrestArea();
            CopPickup.TryStartCopPickup(_interaction, _targetPed, _config, DisplayName, null);

            DebugUtils.Log(_config,
                string.Format(StringTable.F_ArrestState2_ArrestCompleted(), Ped.Handle, _targetPed.Handle, reason));
        }

        /// <summary>
        /// Draws a green ring at the side point, a red ring at the officer and text with distance,
        /// heading error and officer clip, only in debug mode.
        /// </summary>
        private void DebugDrawAlignMarker(Vector3 targetPosition)
        {
            if (!StateTuning.Enabled || !ShowDebug || Ped == null || !Ped.Exists()) return;

            Vector3 size = new Vector3(0.35f, 0.35f, 0.02f);
            World.DrawMarker(MarkerType.HorizontalCircleSkinny, targetPosition, Vector3.Zero, Vector3.Zero, size,
                System.Drawing.Color.FromArgb(160, 0, 255, 0));
            World.DrawMarker(MarkerType.HorizontalCircleSkinny, Ped.Position, Vector3.Zero, Vector3.Zero, size,
                System.Drawing.Color.FromArgb(160, 255, 0, 0));
            DebugUtils.DrawDebugText(Ped,
                string.Format(StringTable.F_ArrestState2_SideTargetDebugInfo(), Ped.Position.DistanceTo(targetPosition),
                    AngleDelta(Ped.Heading, _sideTargetHeading), _arrestClipOfficer), DebugColor, 0f);
        }

        /// <summary>
        /// Smallest angle between two headings in degrees; for example 350 and 10 give 340, which
        /// wraps to 20.
        /// </summary>
        private static float AngleDelta(float a, float b)
        {
            float delta = Math.Abs(a - b) % 360f;
            return delta > 180f ? 360f - delta : delta;
        }

        /// <summary>
        /// Wraps any heading into [0, 360); for example -30 becomes 330 and 725 becomes 5.
        /// </summary>
        private static float NormalizeHeading(float heading)
        {
            while (heading < 0f) heading += 360f;
            while (heading >= 360f) heading -= 360f;
            return heading;
        }

        /// <summary>
        /// Keeps the target ragdolled during approach and alignment until the restraint scene has
        /// taken over.
        /// </summary>
        private void EnsureForceMoveTargetFreeze()
        {
            if (_targetPed == null || !_targetPed.Exists() || _targetPed.IsDead) return;
            if (_targetRagdollReleased) return;

            if (!Function.Call<bool>(Hash.IS_PED_RAGDOLL, _targetPed.Handle))
            {
                // Only issued when the target is not already ragdolling, so an existing ragdoll is
                // not restarted every tick.
                Function.Call(Hash.SET_PED_TO_RAGDOLL, _targetPed.Handle, 1500, 1500, 0, true, true, false);
            }
        }

        /// <summary>
        /// Idempotent; only the first call after OnEnter stops the arrest area.
        /// </summary>
        private void ReleaseArrestArea()
        {
            if (!_arrestAreaActive) return;
            _arrestAreaActive = false;
            ArrestArea.StopArrestArea(_config, DisplayName);
        }

        /// <summary>
        /// Covers exits that did not go through abort or completion, such as the loss of either
        /// ped.
        /// </summary>
        public override void OnExit()
        {
            ReleaseArrestArea();
        }
    }
}
