/*
 * Drives a police ped through a short arrest interaction with a target ped. It either cuffs the
 * target or, in the alternate variant, plays the same synchronized scene forward and then lets the
 * target go. Each Process tick dispatches on the phase field: the target turns to face the
 * officer, the officer is aligned to the clip's start spot by PedAligner (with at most one
 * reposition of the target when the height gap is large), the target's hands-up exit clip may
 * play, and then a synchronized scene runs until its phase reaches the far end. OnEnter starts an
 * arrest area and OnExit stops it and detaches any scene still held in sceneId.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Data;
using InteractV.Helpers;
using InteractV.Runtime;
using Animations;
using Localization;
using Support;
using System;
using System.Drawing;

namespace AmbulanceStates
{
    // Simplified cuff state. Keeps the SyncScene path and avoids foot contact,
    // pose repair, kneel/ground/on-feet sequencing and animation recovery.
    [StateAction("COP_CUFF_SIMPLE")]
    [EditorInfo("Cop Cuff Simple", "Police")]
    class CopCuffSimple : StateBase
    {
        /// <summary>
        /// Phases as Process dispatches them. Ground is the one-time reposition step. The usual
        /// flow is Approach, Align, optionally Ground and back to Align, Exit, Sync, then Release
        /// when cuffing or FollowUp in the alternate variant.
        /// </summary>
        private enum CuffPhase { Approach = 0, Align = 1, Ground = 2, Exit = 3, Sync = 4, Release = 5, FollowUp = 6 }

        /// <summary>
        /// Clip names resolved once when the type loads. The scene clips are the officer and
        /// suspect roles of one synchronized scene, and the idle clip is what the suspect is kept
        /// playing outside that scene.
        /// </summary>
        private static readonly string SceneDict = StringTable.qD();
        private static readonly string CopSceneAnim = StringTable.btg();
        private static readonly string SuspectSceneAnim = StringTable.btH();
        private static readonly string IdleDict = StringTable.qD();
        private static readonly string IdleAnim = StringTable.aLa();

        private readonly Ped suspect;
        private readonly Config settings;
        private readonly Mp3SpeechEngine speechEngine;

        /// <summary>
        /// Used as TASK_PLAY_ANIM flags for the idle loop by PlayIdleAnim.
        /// </summary>
        private const int IdleAnimFlags = 49;
        /// <summary>
        /// The ped config flag Finish reads.
        /// </summary>
        private const int HandcuffedConfigFlag = 120;
        /// <summary>
        /// Counts consecutive alignment failures that were not close enough to accept. It is reset
        /// when a near-miss is accepted, and reaching MaxAlignAttempts ends the state.
        /// </summary>
        private const int MaxAlignAttempts = 3;
        private int alignAttempts = 0;

        /// <summary>
        /// Upper bound on the officer-to-suspect distance while the aligner is still running;
        /// beyond it the state gives up.
        /// </summary>
        private const float MaxAlignDistance = 25f;
        /// <summary>
        /// How long UpdateReposition waits without measurable progress before it abandons the
        /// reposition and returns to Align.
        /// </summary>
        private int repositionTimeoutMs = 4000;
        private const int FaceTimeoutMs = 4000;
        private const int LookAtIntervalMs = 1500;

        /// <summary>
        /// The reposition target lies this far to the officer's right, and the suspect counts as
        /// arrived within RepositionTolerance of it horizontally. Progress only counts when the
        /// distance drops by more than RepositionProgressStep below the best seen so far.
        /// </summary>
        private const float RepositionOffset = 1.6f;
        private const float RepositionTolerance = 0.8f;
        private const float RepositionProgressStep = 0.1f;
        private Vector3 repositionTarget;
        /// <summary>
        /// Set on the first reposition and never cleared, so a second large height gap during
        /// alignment is not repositioned again.
        /// </summary>
        private bool repositionTried = false;
        /// <summary>
        /// Starts at float.MaxValue so the first UpdateReposition tick always counts as progress
        /// and starts the timeout clock.
        /// </summary>
        private float bestRepositionDistance = float.MaxValue;
        private int lastRepositionProgressTime;
        private const float FaceToleranceDegrees = 25f;

        private const float FollowUpMaxDistance = 7f;

        /// <summary>
        /// Current step in the flow; Process switches on it every tick.
        /// </summary>
        private CuffPhase phase = CuffPhase.Approach;
        /// <summary>
        /// -1 means no scene is held. DetachScene and StopSuspectScene reset it to -1 after
        /// detaching.
        /// </summary>
        private int sceneId = -1;
        /// <summary>
        /// Becomes true only once the scene phase has been seen at its start end (near 1 when
        /// cuffing, near 0 for the alternate). Ending is only checked after that.
        /// </summary>
        private bool sceneStarted;

        /// <summary>
        /// Officer pose captured just before the scene is created, so the first in-scene tick can
        /// log how far the scene snapped him.
        /// </summary>
        private Vector3 copSceneStartPosition;
        private float copSceneStartHeading;
        private bool sceneEntryLogged;

        private PedAligner aligner;
        /// <summary>
        /// GameTime when the current phase began. The facing timeout and the 800 ms scene-start
        /// grace both measure from it.
        /// </summary>
        private int phaseStartTime = 0;
        /// <summary>
        /// Shared throttle for look-at refreshes, used by both UpdateFacing and LookAtSuspect.
        /// </summary>
        private int nextLookAtTime = 0;
        /// <summary>
        /// Guards ApplyCuffs when cuffing. In the alternate variant ReleaseSuspect reuses it as its
        /// run-once guard, which is why IsCuffed also requires the non-alternate variant.
        /// </summary>
        private bool cuffApplied;
        /// <summary>
        /// Zero means no hands-up exit clip was started, so UpdateExit goes straight on to
        /// FinishAlign.
        /// </summary>
        private int exitAnimStartTime = 0;
        /// <summary>
        /// Snapshot of the scene id and phase taken before the scene is detached, so Finish can
        /// still report them after sceneId has been reset to -1.
        /// </summary>
        private int finalSceneId = -1;
        private float finalScenePhase = -1f;
        /// <summary>
        /// Guards Finish and ExitScene so the final cuff-and-finish sequence runs once.
        /// </summary>
        private bool finished;
        /// <summary>
        /// Chosen at construction and fixed for the state's life. It selects forward scene playback
        /// and release of the suspect instead of reverse playback and cuffing.
        /// </summary>
        private readonly bool isAlternate;
        /// <summary>
        /// Tracks whether StopArrestArea is still owed, so OnExit stops the area only once.
        /// </summary>
        private bool arrestAreaActive;

        /// <summary>
        /// Near-miss acceptance: when the aligner reports Failed but the officer is within 0.35 m
        /// of the spot and within 45 degrees of the suspect's heading, the alignment is treated as
        /// good enough.
        /// </summary>
        private const float AcceptDistance = .35f;
        private const float AcceptHeading = 45f;
        /// <summary>
        /// Throttles for FaceNeighbor (600 ms) and idle re-requests (250 ms). nextIdleRetryTime is
        /// shared by KeepIdleAnim and UpdateRelease.
        /// </summary>
        private const int NeighborFaceIntervalMs = 600;
        private int nextNeighborFaceTime = 0;
        private const int IdleRetryIntervalMs = 250;
        private int nextIdleRetryTime = 0;
        public bool IsAlternate() { return isAlternate; }
        /// <summary>
        /// True only for the cuffing variant once ApplyCuffs has run; the alternate variant sets
        /// cuffApplied without cuffing.
        /// </summary>
        public bool IsCuffed() { return !IsAlternate() && cuffApplied; }

        public override string DisplayName => IsAlternate() ? StringTable.bsS() : StringTable.bsr();
        public override Color DebugColor => IsAlternate() ? Color.MediumSeaGreen : Color.DarkOrange;

        /// <summary>
        /// isSuspect selects the alternate variant. speechEngine may be null, in which case the
        /// follow-up line uses PedSpeech directly.
        /// </summary>
        public CopCuffSimple(Ped ped, int accomplices, Ped target, Config config, bool isSuspect = false, Mp3SpeechEngine speechEngine = null)
            : base(ped, accomplices)
        {
            suspect = target;
            settings = config;
            isAlternate = isSuspect;
            this.speechEngine = speechEngine;
        }

        /// <summary>
        /// Idempotent through arrestAreaActive, so OnExit can call it whether or not the area is
        /// still running.
        /// </summary>
        void ReleaseArrestArea()
        {
            if (!arrestAreaActive) return;
            arrestAreaActive = false;
            ArrestArea.StopArrestArea(settings, StringTable.bss());
        }

        public override void OnEnter()
        {
            // Centres the arrest area on the suspect when one exists, otherwise on the officer.
            ArrestArea.StartArrestArea(suspect != null && suspect.Exists() ? suspect.Position : Ped.Position, settings.ArrestAreaBlockRadius, settings, StringTable.bss(), null);
            arrestAreaActive = true;
            // Both dictionaries are requested early. UpdateAlign still waits for SceneDict to load
            // before building the aligner.
            Function.Call(Hash.REQUEST_ANIM_DICT, SceneDict);
            Function.Call(Hash.REQUEST_ANIM_DICT, IdleDict);
            Status = IsAlternate() ? StringTable.bst() : StringTable.bsT();
            BlockPermanentEventsForState();
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            // The suspect is prepared only if present. Process ends the state on the next tick
            // anyway when the suspect is missing.
            if (suspect != null && suspect.Exists())
            {
                StartHandsUpIdle();
                if (IsAlternate()) PlayIdleAnim();
                suspect.BlockPermanentEvents = true;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, suspect.Handle, true);
            }
            phaseStartTime = Game.GameTime;
        }

        /// <summary>
        /// Cuffing variant only, and only when the hands-up dictionary is ready. It starts the
        /// hands-up helper and then stops one clip of that dictionary with a -4 blend.
        /// </summary>
        private void StartHandsUpIdle()
        {
            if (IsAlternate() || !AnimUtils.IsDictReady(StringTable.aLd())) return;
            AnimUtils.PlayHandsUpWalk(suspect);
            Function.Call(Hash.STOP_ANIM_TASK, suspect.Handle, StringTable.aLd(), StringTable.aLe(), -4f);
        }

        /// <summary>
        /// ArrestArea is updated before the validity checks, so it still ticks on the frame that
        /// ends the state because a ped is gone or dead.
        /// </summary>
        public override void Process()
        {
            if (IsDone) return;
            ArrestArea.UpdateArrestArea(settings);
            if (Ped == null || !Ped.Exists() || Ped.IsDead) { IsDone = true; return; }
            if (suspect == null || !suspect.Exists() || suspect.IsDead) { IsDone = true; return; }
            // In the alternate variant the suspect's idle loop is re-requested throughout the
            // pre-scene phases, since moving, turning or repositioning can interrupt it.
            if (IsAlternate())
            {
                if (phase == CuffPhase.Approach || phase == CuffPhase.Align || phase == CuffPhase.Ground || phase == CuffPhase.Exit) KeepIdleAnim();
            }
            switch (phase)
            {
                case CuffPhase.Approach: UpdateFacing(); break;
                case CuffPhase.Align: UpdateAlign(); break;
                case CuffPhase.Ground: UpdateReposition(); break;
                case CuffPhase.Exit: UpdateExit(); break;
                case CuffPhase.Sync: UpdateScene(); break;
                case CuffPhase.Release: UpdateRelease(); break;
                case CuffPhase.FollowUp: UpdateFollowUp(); break;
            }
        }

        /// <summary>
        /// Re-issues the idle clip only when the dictionary is loaded, the clip is not already
        /// playing, and at least 250 ms have passed since the last retry.
        /// </summary>
        private void KeepIdleAnim()
        {
            if (suspect == null || !suspect.Exists()) return;
            if (!AnimUtils.IsDictReady(IdleDict)) return;
            if (Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, suspect.Handle, IdleDict, IdleAnim, 3)) return;
            if (Game.GameTime < nextIdleRetryTime) return;
            nextIdleRetryTime = Game.GameTime + IdleRetryIntervalMs;
            PlayIdleAnim();
        }

        /// <summary>
        /// Turns the suspect toward the heading of the officer-to-suspect vector plus a tuned
        /// offset, refreshing a look-at every 1500 ms. The phase moves to Align when the heading is
        /// within 25 degrees or when 4000 ms have passed without reaching it. For example, a
        /// suspect heading of 100 against a target of 120 gives a delta of 20 and advances at once.
        /// </summary>
        private void UpdateFacing()
        {
            Vector3 copToSuspect = suspect.Position - Ped.Position;
            float targetHeading = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, new InputArgument[] { copToSuspect.X, copToSuspect.Y }) + StateTuning.Get(StringTable.awa());
            Function.Call(Hash.SET_PED_DESIRED_HEADING, suspect.Handle, targetHeading);
            int gameTime = Game.GameTime;
            if (gameTime >= nextLookAtTime)
            {
                Function.Call(Hash.TASK_LOOK_AT_ENTITY, suspect.Handle, Ped.Handle, 2000, 2048, 3);
                nextLookAtTime = gameTime + LookAtIntervalMs;
            }
            bool isFacing = HeadingDelta(suspect.Heading, targetHeading) <= FaceToleranceDegrees;
            bool timedOut = gameTime - phaseStartTime > FaceTimeoutMs;
            if (!isFacing && !timedOut)
            {
                Status = StringTable.bsT();
                return;
            }
            // Reaching this point through the timeout is logged but still proceeds, so a suspect
            // who never turns does not stall the state.
            if (timedOut && !isFacing) DebugUtils.Log(settings, string.Format(StringTable.bsU(), suspect.Handle));
            phase = CuffPhase.Align;
            phaseStartTime = gameTime;
        }

        /// <summary>
        /// Throttled to one call per 600 ms. It only acts when the suspect's state machine is
        /// currently in a SurrenderState.
        /// </summary>
        private void FaceNeighbor()
        {
            if (suspect == null || !suspect.Exists()) return;
            if (Game.GameTime < nextNeighborFaceTime) return;
            nextNeighborFaceTime = Game.GameTime + NeighborFaceIntervalMs;
            var handler = PedStateRegistry.GetStateMachine(suspect);
            (handler?.CurrentState as SurrenderState)?.TryFaceNeighbor(Ped);
        }

        /// <summary>
        /// The aligner is built lazily on the first tick with SceneDict loaded, using offsets
        /// derived from the scene clip. Setting it to null makes the next tick rebuild it with
        /// freshly computed offsets.
        /// </summary>
        private void UpdateAlign()
        {
            if (aligner == null)
            {
                if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, SceneDict))
                {
                    Function.Call(Hash.REQUEST_ANIM_DICT, SceneDict);
                    Status = StringTable.bsu();
                    return;
                }
                ComputeAlignTarget(out float lateralOffset, out float behindOffset);
                aligner = new PedAligner(Ped, suspect, behindOffset, !IsAlternate(), lateralOffset, StateTuning.Get(StringTable.aWx()), true, StateTuning.Get(StringTable.aWY()), 0f, 0f, false, false);
            }
            PedAligner.Status status = aligner.Update();
            // A zero status is handled below as still running. Failed is handled here, and any
            // other nonzero status falls through to BeginExit.
            if (status != 0)
            {
                if (status == PedAligner.Status.Failed)
                {
                    // A vertical gap over 0.4 m first triggers the single reposition of the
                    // suspect before any attempt is counted.
                    if (aligner.HeightGap > .40f && !repositionTried)
                    {
                        BeginReposition();
                        return;
                    }
                    float distanceToSpot = aligner.DistanceToSpot;
                    float headingDelta = HeadingDelta(Ped.Heading, suspect.Heading);
                    if (distanceToSpot <= AcceptDistance && headingDelta <= AcceptHeading)
                    {
                        DebugUtils.Log(settings, string.Format(StringTable.bsV(), Ped.Handle, distanceToSpot, headingDelta) + string.Format(StringTable.bsv(), suspect.Handle) + StringTable.BtF() + aligner.FailureReason + StringTable.bsW());
                        DebugUtils.Log(settings, string.Format(StringTable.bsw(), Ped.Handle, aligner.PoseReport()));
                        // An accepted near-miss resets the attempt count and falls through to
                        // BeginExit as if alignment had succeeded.
                        alignAttempts = 0;
                    }
                    else
                    {
                        float distanceTo = Ped.Position.DistanceTo(suspect.Position);
                        // With MaxAlignAttempts at 3, the first two far failures retry and the
                        // third ends the state. Each retry forces an immediate FaceNeighbor by
                        // clearing its throttle.
                        alignAttempts++;
                        if (alignAttempts < MaxAlignAttempts)
                        {
                            DebugUtils.Log(settings, string.Format(StringTable.bsX(), Ped.Handle, suspect.Handle) + string.Format(StringTable.bsx(), aligner.FailureReason, distanceTo) + string.Format(StringTable.bsY(), alignAttempts, MaxAlignAttempts));
                            DebugUtils.Log(settings, string.Format(StringTable.bsy(), Ped.Handle, aligner.PoseReport()));
                            nextNeighborFaceTime = 0;
                            FaceNeighbor();
                            aligner = null;
                            return;
                        }
                        DebugUtils.Log(settings, string.Format(StringTable.bsZ(), Ped.Handle, suspect.Handle) + string.Format(StringTable.bsz(), aligner.FailureReason, distanceTo, alignAttempts) + StringTable.bTA());
                        DebugUtils.Log(settings, string.Format(StringTable.bsy(), Ped.Handle, aligner.PoseReport()));
                        Status = StringTable.bTa();
                        IsDone = true;
                        return;
                    }
                }
            }
            else
            {
                float distanceTo2 = Ped.Position.DistanceTo(suspect.Position);
                // While aligning, an officer more than 25 m from the suspect is treated as lost
                // and the state ends.
                if (distanceTo2 > MaxAlignDistance)
                {
                    DebugUtils.Log(settings, string.Format(StringTable.bTB(), Ped.Handle, suspect.Handle, distanceTo2) + StringTable.bTb());
                    Status = StringTable.bTC();
                    IsDone = true;
                    return;
                }
                Status = string.Format(StringTable.bTc(), aligner.DistanceToSpot);
                return;
            }
            BeginExit();
        }

        /// <summary>
        /// Sets the phase to Exit first. The alternate variant, a missing suspect or an unloaded
        /// hands-up dictionary skip the exit clip and go straight to the scene through FinishAlign.
        /// </summary>
        private void BeginExit()
        {
            phase = CuffPhase.Exit;
            phaseStartTime = Game.GameTime;
            Status = StringTable.bTD();
            if (IsAlternate() || suspect == null || !suspect.Exists() || !AnimUtils.IsDictReady(StringTable.aLd()))
            {
                FinishAlign();
                return;
            }
            AnimUtils.PlayHandsUpExit(suspect);
            exitAnimStartTime = Game.GameTime;
            Function.Call(Hash.STOP_ANIM_TASK, suspect.Handle, StringTable.aLd(), StringTable.aLf(), -4f);
            DebugUtils.Log(settings, string.Format(StringTable.bTd(), suspect.Handle));
        }

        /// <summary>
        /// Waits until the hands-up exit clip reports 95 percent finished, measured from
        /// exitAnimStartTime, then starts the scene.
        /// </summary>
        private void UpdateExit()
        {
            if (exitAnimStartTime != 0 && !AnimUtils.IsAnimFinished(suspect, StringTable.aLd(), StringTable.aLF(), Game.GameTime - exitAnimStartTime, 0.95f))
            {
                return;
            }
            FinishAlign();
        }

        private void FinishAlign()
        {
            DebugUtils.Log(settings, string.Format(StringTable.bTE(), Ped.Handle, aligner.PoseReport()));
            StartScene();
        }

        /// <summary>
        /// Uses the same scene origin that StartScene will use to find where the officer clip
        /// begins. It converts that point into the suspect's local frame: X becomes the lateral
        /// offset, and Y plus a tuned adjustment becomes the behind offset for PedAligner.
        /// </summary>
        private void ComputeAlignTarget(out float lateralOffset, out float behindOffset)
        {
            // Phase argument for the clip-offset queries: 0 for the alternate variant, which plays
            // forward, and 1 for cuffing, which starts at the clip's end and runs backward.
            float turn = IsAlternate() ? 0f : 1f;
            float face = NormalizeHeading(suspect.Heading + StateTuning.Get(StringTable.awa()));
            Vector3 sceneOrigin = ComputeSceneOrigin(face, turn, out float sceneHeading, out _);
            Vector3 copStart = Function.Call<Vector3>(Hash.GET_ANIM_INITIAL_OFFSET_POSITION, SceneDict, CopSceneAnim, sceneOrigin.X, sceneOrigin.Y, sceneOrigin.Z, 0f, 0f, sceneHeading, turn, 2);
            Vector3 copStartOffset = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS, suspect.Handle, copStart.X, copStart.Y, copStart.Z);
            behindOffset = copStartOffset.Y + StateTuning.Get(StringTable.aWy());
            lateralOffset = copStartOffset.X;
            DebugUtils.Log(settings, string.Format(StringTable.bTe(), Ped.Handle, suspect.Handle, CopSceneAnim) + string.Format(StringTable.bTF(), lateralOffset, behindOffset) + string.Format(StringTable.bTf(), Ped.Position.DistanceTo(copStart)));
        }

        /// <summary>
        /// Moves the suspect 1.6 m toward the officer's right side, snapped to ground height when a
        /// ground hit is found. The aligner is dropped so Align rebuilds it against the suspect's
        /// new position.
        /// </summary>
        private void BeginReposition()
        {
            repositionTried = true;
            phase = CuffPhase.Ground;
            phaseStartTime = Game.GameTime;
            float heightGap = aligner?.HeightGap ?? 0f;
            aligner = null;
            Vector3 target = Ped.Position + Ped.RightVector * RepositionOffset;
            if (World.GetGroundHeight(target, out float groundZ)) target.Z = groundZ;
            repositionTarget = target;
            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, suspect.Handle, target.X, target.Y, target.Z, 1f, -1, 0.3f, true, 0f);
            DebugUtils.Log(settings, string.Format(StringTable.bTG(), Ped.Handle, suspect.Handle, heightGap));
            Status = StringTable.bTg();
        }

        /// <summary>
        /// Returns to Align once the suspect is within 0.4 m vertically and 0.8 m horizontally of
        /// the target. It also returns after 4000 ms without progress, and then the reposition is
        /// not tried again.
        /// </summary>
        private void UpdateReposition()
        {
            float heightGap = Math.Abs(suspect.Position.Z - Ped.Position.Z);
            float horizontalDistance = new Vector2(repositionTarget.X - suspect.Position.X, repositionTarget.Y - suspect.Position.Y).Length();
            if (heightGap <= 0.4f && horizontalDistance <= RepositionTolerance)
            {
                phase = CuffPhase.Align;
                phaseStartTime = Game.GameTime;
                Status = StringTable.bTH();
                return;
            }
            // Progress means beating the best distance by more than 0.1 m. For example, with a
            // best of 2.0, a reading of 1.95 does not reset the timeout but 1.85 does.
            if (horizontalDistance < bestRepositionDistance - RepositionProgressStep)
            {
                bestRepositionDistance = horizontalDistance;
                lastRepositionProgressTime = Game.GameTime;
                Status = string.Format(StringTable.bTh(), horizontalDistance);
                return;
            }
            if (Game.GameTime - lastRepositionProgressTime > repositionTimeoutMs)
            {
                DebugUtils.Log(settings, string.Format(StringTable.bTI(), Ped.Handle, suspect.Handle, horizontalDistance, heightGap));
                phase = CuffPhase.Align;
                phaseStartTime = Game.GameTime;
            }
        }

        /// <summary>
        /// Builds the synchronized scene at the computed origin and adds both peds. The cuffing
        /// variant starts at phase 1 with a negative rate so the clip plays in reverse, and the
        /// alternate starts at phase 0 with a positive rate.
        /// </summary>
        private void StartScene()
        {
            phase = CuffPhase.Sync;
            phaseStartTime = Game.GameTime;
            Status = IsAlternate() ? StringTable.bTJ() : StringTable.bTi();
            float startPhase = IsAlternate() ? 0f : 1f;
            float faceHeading = NormalizeHeading(suspect.Heading + StateTuning.Get(StringTable.awa()));
            Vector3 coord = ComputeSceneOrigin(faceHeading, startPhase, out float zRotation, out float offsetDiff);
            sceneId = SyncSceneUtils.Create(coord, zRotation, true);
            float sceneRate = StateTuning.Get(StringTable.awd());
            // A tuned rate at or below 0.01 would barely move or run the wrong way, so it falls
            // back to 1.
            if (sceneRate <= .01f) sceneRate = 1f;
            copSceneStartPosition = Ped.Position;
            copSceneStartHeading = Ped.Heading;
            SyncSceneUtils.AddPed(sceneId, suspect, SceneDict, SuspectSceneAnim, 0, true);
            SyncSceneUtils.AddPed(sceneId, Ped, SceneDict, CopSceneAnim, 0, true);
            // The alternate variant stops the suspect's idle loop here because KeepIdleAnim no
            // longer runs once the phase is Sync.
            if (IsAlternate()) Function.Call(Hash.STOP_ANIM_TASK, suspect.Handle, IdleDict, IdleAnim, -4f);
            Function.Call(Hash.SET_SYNCHRONIZED_SCENE_PHASE, sceneId, IsAlternate() ? 0f : 1f);
            Function.Call(Hash.SET_SYNCHRONIZED_SCENE_RATE, sceneId, IsAlternate() ? sceneRate : -sceneRate);
            DebugUtils.Log(settings, string.Format(StringTable.bTj(), Ped.Handle, IsAlternate() ? StringTable.bTk() : StringTable.bTK(), suspect.Handle) + string.Format(StringTable.bTL(), sceneId, CopSceneAnim, SuspectSceneAnim, IsAlternate() ? sceneRate : -sceneRate));
            // The rest of the method only logs heights, ground distance and alignment residuals
            // for the scene start.
            Vector3 position = suspect.Position;
            bool hasGround = World.GetGroundHeight(position, out float groundZ);
            DebugUtils.Log(settings, string.Format(StringTable.bTl(), sceneId, startPhase) + string.Format(StringTable.bTM(), suspect.Handle, position.Z, Ped.Handle, Ped.Position.Z) + string.Format(StringTable.bTm(), coord.Z, coord.DistanceTo(position)) + string.Format(StringTable.bTN(), offsetDiff, hasGround ? groundZ.ToString(StringTable.bTn()) : StringTable.Jl()) + StringTable.bTO() + (hasGround ? (position.Z - groundZ).ToString(StringTable.bTn()) : StringTable.Jl()) + StringTable.TextSlot51() + string.Format(StringTable.bTo(), Ped.Position.DistanceTo(position)) + string.Format(StringTable.bTP(), Ped.Position.DistanceTo(Function.Call<Vector3>(Hash.GET_ANIM_INITIAL_OFFSET_POSITION, SceneDict, CopSceneAnim, coord.X, coord.Y, coord.Z, 0f, 0f, zRotation, startPhase, 2))) + string.Format(StringTable.bTp(), HeadingDelta(Ped.Heading, suspect.Heading)));
            DebugUtils.Log(settings, string.Format(StringTable.bTQ(), Ped.Handle, suspect.Handle) + string.Format(StringTable.bTq(), Ped.Position.DistanceTo(suspect.Position)) + string.Format(StringTable.bTR(), suspect.Velocity.Length()) + string.Format(StringTable.bTr(), suspect.IsFleeing, suspect.IsInCombat));
        }

        /// <summary>
        /// Finds a scene origin and heading so that the suspect clip's start pose lands on the
        /// suspect. The heading is corrected by the clip's start rotation: heading 90 with a start
        /// rotation of 100 gives 80. The position is mirrored by the clip's start offset: a suspect
        /// at (0,0,0) with a start at (0.5,0,0) gives an origin of (-0.5,0,0). offsetDiff is the
        /// remaining distance between the re-queried clip start and the suspect.
        /// </summary>
        private Vector3 ComputeSceneOrigin(float heading, float zAngleFactor, out float outHeading, out float offsetDiff)
        {
            Vector3 position = suspect.Position;
            Vector3 startRotation = Function.Call<Vector3>(Hash.GET_ANIM_INITIAL_OFFSET_ROTATION, SceneDict, SuspectSceneAnim, position.X, position.Y, position.Z, 0f, 0f, heading, zAngleFactor, 2);
            outHeading = NormalizeHeading(heading + (heading - startRotation.Z));
            Vector3 worldCoord = Function.Call<Vector3>(Hash.GET_ANIM_INITIAL_OFFSET_POSITION, SceneDict, SuspectSceneAnim, position.X, position.Y, position.Z, 0f, 0f, outHeading, zAngleFactor, 2);
            Vector3 origin = position + (position - worldCoord);
            Vector3 clipStart = Function.Call<Vector3>(Hash.GET_ANIM_INITIAL_OFFSET_POSITION, SceneDict, SuspectSceneAnim, origin.X, origin.Y, origin.Z, 0f, 0f, outHeading, zAngleFactor, 2);
            offsetDiff = clipStart.DistanceTo(position);
            return origin;
        }

        /// <summary>
        /// Watches the scene until its phase reaches the far end. If neither ped is in the scene,
        /// or the phase is not seen at its start end, within 800 ms of the phase start, the scene
        /// is abandoned: cuffing ends through ExitScene and the alternate variant releases the
        /// suspect.
        /// </summary>
        private void UpdateScene()
        {
            if (!(SyncSceneUtils.IsPedInScene(suspect) || SyncSceneUtils.IsPedInScene(Ped)))
            {
                if (Game.GameTime - phaseStartTime < 800) return;
                DebugUtils.Log(settings, string.Format(StringTable.bTS(), Ped.Handle, sceneId) + string.Format(StringTable.bTs(), suspect.Handle));
                if (IsAlternate()) { ReleaseSuspect(); return; }
                ExitScene();
                return;
            }
            float scenePhase = SyncSceneUtils.GetPhase(sceneId);
            if (!sceneEntryLogged && SyncSceneUtils.IsPedInScene(Ped))
            {
                sceneEntryLogged = true;
                DebugUtils.Log(settings, string.Format(StringTable.bTT(), Ped.Handle, copSceneStartPosition.DistanceTo(Ped.Position)) + string.Format(StringTable.bTt(), HeadingDelta(copSceneStartHeading, Ped.Heading)) + StringTable.bTU());
            }
            if (!sceneStarted)
            {
                // Cuffing starts at phase 1 and the alternate at phase 0, so the start is
                // confirmed at 0.99 or higher, or at about 0.01 or lower, respectively.
                sceneStarted = !IsAlternate() ? (scenePhase >= .99f) : (scenePhase <= .00999999f);
                if (!sceneStarted)
                {
                    if (Game.GameTime - phaseStartTime >= 800)
                    {
                        DebugUtils.Log(settings, string.Format(StringTable.bTu(), Ped.Handle, sceneId) + string.Format(StringTable.bTV(), scenePhase, IsAlternate() ? StringTable.bTW() : StringTable.bTv()));
                        if (IsAlternate()) { ReleaseSuspect(); return; }
                        ExitScene();
                        return;
                    }
                    Status = IsAlternate() ? StringTable.bTJ() : StringTable.bTi();
                    return;
                }
            }
            // The end is the opposite extreme: about 0.01 for reversed cuffing and 0.99 for the
            // forward alternate.
            if (IsAlternate() ? (scenePhase >= .99f) : (scenePhase <= .00999999f)) { if (IsAlternate()) { ReleaseSuspect(); return; } BeginRelease(); return; }
            Status = IsAlternate() ? string.Format(StringTable.bTw(), scenePhase) : string.Format(StringTable.bSz(), scenePhase);
        }

        /// <summary>
        /// Guarded by the phase so it runs once. It snapshots the scene phase before cuffing and
        /// starting the idle loop that UpdateRelease waits on.
        /// </summary>
        private void BeginRelease()
        {
            if (phase == CuffPhase.Release) return;
            phase = CuffPhase.Release;
            CaptureScenePhase();
            ApplyCuffs();
            PlayIdleAnim();
            Status = StringTable.bsk();
        }

        /// <summary>
        /// Keeps re-requesting the idle clip every 250 ms while the suspect is still in the scene
        /// without it. As soon as the idle clip plays or the suspect has left the scene, the scene
        /// is stopped and the state finishes.
        /// </summary>
        private void UpdateRelease()
        {
            bool idlePlaying = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, suspect.Handle, IdleDict, IdleAnim, 3);
            bool inScene = SyncSceneUtils.IsPedInScene(suspect);
            if (!idlePlaying && inScene)
            {
                if (Game.GameTime >= nextIdleRetryTime)
                {
                    nextIdleRetryTime = Game.GameTime + IdleRetryIntervalMs;
                    PlayIdleAnim();
                }
                Status = StringTable.bsk();
                return;
            }
            StopSuspectScene(idlePlaying);
            StopCopSceneAnim();
            Finish(idlePlaying ? StringTable.bTx() : StringTable.bTX());
        }

        /// <summary>
        /// requested is true when the idle clip took over normally. Only the other case is logged,
        /// as a scene stopped without the idle in place.
        /// </summary>
        private void StopSuspectScene(bool requested)
        {
            if (sceneId >= 0) Function.Call(Hash.DETACH_SYNCHRONIZED_SCENE, sceneId);
            sceneId = -1;
            if (suspect == null || !suspect.Exists()) return;
            Function.Call(Hash.TASK_STAND_STILL, suspect.Handle, -1);
            Function.Call(Hash.STOP_ANIM_TASK, suspect.Handle, SceneDict, SuspectSceneAnim, -4f);
            if (!requested) DebugUtils.Log(settings, string.Format(StringTable.bTY(), suspect.Handle) + StringTable.bTy());
        }

        // Ends the state right away: no exit animation and no ground/kneel/on-feet sequencing.
        private void ExitScene()
        {
            // Shares the finished guard with Finish so it cannot run after a normal release.
            if (finished) return;
            CaptureScenePhase();
            ApplyCuffs();
            StopCopSceneAnim();
            DetachScene();
            PlayIdleAnim();
            Finish(StringTable.bTZ());
        }

        /// <summary>
        /// Runs once per state through cuffApplied and enables cuffs on the suspect before
        /// restraining them.
        /// </summary>
        private void ApplyCuffs()
        {
            if (cuffApplied) return;
            cuffApplied = true;
            Function.Call(Hash.SET_ENABLE_HANDCUFFS, suspect.Handle, true);
            HandcuffService.Restrain(suspect);
        }

        private void PlayIdleAnim()
        {
            if (suspect == null || !suspect.Exists()) return;
            Function.Call(Hash.TASK_PLAY_ANIM, suspect.Handle, IdleDict, IdleAnim, 8f, -8f, -1, IdleAnimFlags, 0f, false, false, false);
        }

        /// <summary>
        /// Must run before DetachScene or StopSuspectScene, since both reset sceneId to -1.
        /// </summary>
        private void CaptureScenePhase()
        {
            finalSceneId = sceneId;
            finalScenePhase = sceneId >= 0 ? SyncSceneUtils.GetPhase(sceneId) : -1f;
        }

        /// <summary>
        /// Marks the state done and logs the outcome. The scene counts as played only if a scene id
        /// was captured and its start was confirmed, and the handcuff flag is read back from the
        /// ped for the report.
        /// </summary>
        private void Finish(string suffix)
        {
            if (finished) return;
            finished = true;
            IsDone = true;
            Status = StringTable.bsk();
            bool scenePlayed = finalSceneId >= 0 && sceneStarted;
            bool isHandcuffed = Function.Call<bool>(Hash.GET_PED_CONFIG_FLAG, suspect.Handle, HandcuffedConfigFlag, true);
            DebugUtils.Log(settings, string.Format(StringTable.bTz(), suspect.Handle) + string.Format(StringTable.btA(), isHandcuffed) + (!scenePlayed ? finalSceneId < 0 ? StringTable.btb() : string.Format(StringTable.btB(), finalSceneId, finalScenePhase) : string.Format(StringTable.bta(), finalSceneId, finalScenePhase)) + suffix + StringTable.TextSlot51() + string.Format(StringTable.btC(), suspect.Velocity.Length(), suspect.IsFleeing));
        }

        /// <summary>
        /// Alternate-variant ending. It uses cuffApplied as a run-once guard, disables cuffs,
        /// clears both scene roles, returns event handling to the suspect, sets them wandering, and
        /// then starts the follow-up.
        /// </summary>
        private void ReleaseSuspect()
        {
            if (cuffApplied) return;
            cuffApplied = true;
            Function.Call(Hash.SET_ENABLE_HANDCUFFS, suspect.Handle, false);
            HandcuffService.Release(suspect);
            Function.Call(Hash.STOP_ANIM_TASK, suspect.Handle, SceneDict, SuspectSceneAnim, -4f);
            StopCopSceneAnim();
            DetachScene();
            suspect.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, suspect.Handle, false);
            Function.Call(Hash.TASK_WANDER_STANDARD, suspect.Handle, 10f, 10);
            DebugUtils.Log(settings, string.Format(StringTable.btc(), suspect.Handle));
            BeginFollowUp();
        }

        private void BeginFollowUp()
        {
            phase = CuffPhase.FollowUp;
            phaseStartTime = Game.GameTime;
            Status = StringTable.btD();
            SpeakFollowUpLine();
            LookAtSuspect();
        }

        /// <summary>
        /// Ends the follow-up when the suspect is gone or dead, or once they are at least 7 m from
        /// the officer. Until then the officer's look-at is refreshed on the 1500 ms throttle.
        /// </summary>
        private void UpdateFollowUp()
        {
            if (suspect == null || !suspect.Exists() || suspect.IsDead)
            {
                EndFollowUp(StringTable.btd());
                return;
            }
            float distance = suspect.Position.DistanceTo(Ped.Position);
            if (distance >= FollowUpMaxDistance)
            {
                EndFollowUp(string.Format(StringTable.btE(), distance));
                return;
            }
            if (Game.GameTime >= nextLookAtTime) LookAtSuspect();
            Status = string.Format(StringTable.bte(), distance);
        }

        private void LookAtSuspect()
        {
            if (Ped == null || !Ped.Exists() || suspect == null || !suspect.Exists()) return;
            // The look-at lasts 2000 ms but is renewed every 1500 ms, so the officer keeps
            // watching without a gap.
            Function.Call(Hash.TASK_LOOK_AT_ENTITY, Ped.Handle, suspect.Handle, 2000, 2048, 3);
            nextLookAtTime = Game.GameTime + LookAtIntervalMs;
        }

        /// <summary>
        /// Clears the officer's look-at before ending. When the suspect no longer exists, the log
        /// uses handle 0.
        /// </summary>
        private void EndFollowUp(string reason)
        {
            if (Ped != null && Ped.Exists()) Ped.Task.ClearLookAt();
            IsDone = true;
            Status = StringTable.btF();
            DebugUtils.Log(settings, string.Format(StringTable.btf(), suspect != null && suspect.Exists() ? suspect.Handle : 0) + StringTable.btG() + reason + StringTable.TextSlot7());
        }

        /// <summary>
        /// The MP3 engine is tried first when one was supplied and either no settings exist or MP3
        /// speech is enabled. Ped speech is the fallback whenever nothing was played.
        /// </summary>
        private void SpeakFollowUpLine()
        {
            if (Ped == null || !Ped.Exists()) return;

            bool spoken = false;
            if (speechEngine != null && (settings == null || settings.Mp3SpeechEnabled))
            {
                string voice = VoiceConfig.Resolve(Ped, null)?.FolderName;
                spoken = speechEngine.Play(Ped, StringTable.Bmy(), StringTable.aGw(), voice, null, null, true);
            }

            if (!spoken)
                PedSpeech.PlaySpeech(Ped, StringTable.Bmy(), StringTable.kF());
        }

        private void StopCopSceneAnim()
        {
            if (Ped == null || !Ped.Exists()) return;
            Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, SceneDict, CopSceneAnim, -4f);
        }

        /// <summary>
        /// Detaches the held scene and clears tasks only for peds still inside it. Resetting
        /// sceneId makes repeated calls do nothing.
        /// </summary>
        private void DetachScene()
        {
            if (sceneId < 0) return;
            Function.Call(Hash.DETACH_SYNCHRONIZED_SCENE, sceneId);
            if (Ped != null && Ped.Exists() && SyncSceneUtils.IsPedInScene(Ped)) Ped.Task.ClearAll();
            if (suspect != null && suspect.Exists() && SyncSceneUtils.IsPedInScene(suspect)) suspect.Task.ClearAll();
            sceneId = -1;
        }

        /// <summary>
        /// Wraps into [0, 360): -30 becomes 330 and 725 becomes 5.
        /// </summary>
        private static float NormalizeHeading(float value)
        {
            while (value < 0f) value += 360f;
            while (value >= 360f) value -= 360f;
            return value;
        }

        /// <summary>
        /// Smallest angle between two headings, in [0, 180]: 350 and 10 give |340| mod 360 = 340,
        /// which folds to 20.
        /// </summary>
        private static float HeadingDelta(float first, float second)
        {
            float delta = Math.Abs(first - second) % 360f;
            return (delta > 180f) ? (360f - delta) : delta;
        }

        /// <summary>
        /// Always stops the arrest area and the officer's scene clip. The suspect's event handling
        /// is restored unless the cuffing variant actually applied cuffs, so a cuffed suspect stays
        /// blocked.
        /// </summary>
        public override void OnExit()
        {
            ReleaseArrestArea();
            StopCopSceneAnim();
            DetachScene();
            if (suspect == null || !suspect.Exists()) return;
            if (!IsAlternate() && cuffApplied) return;
            suspect.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, suspect.Handle, false);
        }
    }
}
