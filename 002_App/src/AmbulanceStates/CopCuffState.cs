/*
 * Makes one ped handcuff another through a chain of paired arrest animations, moving through two
 * step counters that advance together on each tick. OnEnter checks both peds, opens an arrest area
 * around the suspect, requests the two animation dictionaries, blocks events and sets up weapons.
 * Each Process tick then moves the suspect through ArrestStage (kneel, then idle, then complete).
 * Once the suspect is complete, Process moves the cop through CuffPhase: walk to an aligned spot,
 * play an approach clip, then run both paired clips while the cop is pinned to the suspect's local
 * frame. Cuffs go on shortly before the paired clips end, and the state finishes when both clips
 * reach the end phase. OnExit releases the area, restores collision and, only for an uncuffed
 * suspect, hands event handling back and stops the suspect's clips.
 */
using System;
using System.Drawing;
using Animations;
using App.PhoneSettings;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace AmbulanceStates
{
    [StateAction("COP_CUFF")]
    [EditorInfo("Cop Cuff Suspect", "Police")]
    internal class CopCuffState : StateBase
    {
        private readonly Ped suspect;
        private readonly Config config;
        private const string ArrestDict = "mp_arrest_paired";
        private const string CopPairedAnim = "cop_p2_fwd_right";
        private const string CrookPairedAnim = "crook_p2_fwd_right";
        private const string CrookKneelAnim = "crook_p1_right";
        private const string CrookIdleAnim = "crook_p1_idle";
        private const string CopRightFootAnim = "cop_p1_rf_fwd_0";
        private const string CopLeftFootAnim = "cop_p1_lf_fwd_0";
        private const string CuffedDict = "mp_arresting";
        private const string CuffedIdleAnim = "idle";
        /// <summary>
        /// These flag values are passed as the flags argument of TASK_PLAY_ANIM: the paired clips,
        /// the plain kneel and approach clips, the suspect idle clip and the layered cuffed idle
        /// each use a different one.
        /// </summary>
        private const int PairedAnimFlags = 2;
        private const int DefaultAnimFlags = 0;
        private const int HoldLastFrameFlags = 1;
        private const int UpperBodyLoopFlags = 49;
        /// <summary>
        /// Normalized clip time at which the kneel and approach clips count as finished, so the
        /// next step starts without waiting for the last 5% of the clip.
        /// </summary>
        private const float ClipDonePhase = 0.95f;
        /// <summary>
        /// Largest gap allowed between either paired clip's time and the tuned start phase before
        /// both are seeked back to it. For example, with a start of 0.20 and the cop at 0.28, the
        /// gap of 0.08 forces a re-seek.
        /// </summary>
        private const float PhaseTolerance = 0.05f;
        private const float BlendInSpeed = 8f;
        private const float BlendOutSpeed = -8f;
        /// <summary>
        /// Cuffs are applied this far before the end phase. With the fallback end of 0.99, they go
        /// on when the suspect's paired clip reaches 0.92.
        /// </summary>
        private const float CuffPhaseLead = 0.07f;
        private const float IdleBlendInSpeed = 4f;
        private const float IdleBlendOutSpeed = -4f;
        /// <summary>
        /// Minimum wait between re-issuing a clip that the game has not started yet, so
        /// TASK_PLAY_ANIM is not sent again on every tick.
        /// </summary>
        private const int RetryDelayMs = 500;
        /// <summary>
        /// The suspect's progress through kneeling and idling. It gates the cop's CuffPhase, which
        /// stays Waiting until this reaches Complete.
        /// </summary>
        private ArrestStage arrestStage;
        private CuffPhase cuffPhase;
        /// <summary>
        /// Created lazily on the first Aligning tick and kept for the rest of the state, so its
        /// offsets are fixed once created.
        /// </summary>
        private PedAligner aligner;
        private string copApproachClip;
        /// <summary>
        /// Start positions and headings are snapshots taken when the paired clips begin. They are
        /// used only for the one-time drift and turn log.
        /// </summary>
        private Vector3 copStartPosition;
        private float copStartHeading;
        private Vector3 suspectStartPosition;
        private float suspectStartHeading;
        /// <summary>
        /// Anchor headings are also captured at the paired start. The suspect is held at its anchor
        /// plus the tuned suspect adjust.
        /// </summary>
        private float copAnchorHeading;
        private float suspectAnchorHeading;
        /// <summary>
        /// The cop's position in the suspect's local frame when the paired clips start (X is the
        /// side, Y is forward). HoldPairedPositions puts the cop back at this offset on every tick.
        /// </summary>
        private float copOffsetForward;
        private float copOffsetSide;
        /// <summary>
        /// Cop heading minus suspect heading at the paired start, wrapped to -180..180, so the cop
        /// keeps the same facing relative to the suspect as the suspect turns.
        /// </summary>
        private float relativeHeading;
        /// <summary>
        /// NaN means no adjust has been applied yet. It makes the next HoldPairedPositions treat
        /// the adjust as changed and set the heading.
        /// </summary>
        private float appliedCopHeadingAdjust = float.NaN;
        private float appliedSuspectHeadingAdjust = float.NaN;
        /// <summary>
        /// Game-time deadlines that limit the hold, paired-wait and approach-wait logs to about one
        /// per second, and clip re-issues to one per RetryDelayMs.
        /// </summary>
        private int nextHoldLogTime;
        private bool logPairedDrift;
        /// <summary>
        /// Becomes true once both paired clips are within PhaseTolerance of the start phase. After
        /// that, phase sync is not checked again.
        /// </summary>
        private bool pairedSynced;
        private bool syncLogged;
        private int nextPairedWaitLogTime;
        private int nextPairedRetryTime;
        private bool approachClipStarted;
        private int nextApproachWaitLogTime;
        private int nextApproachRetryTime;
        /// <summary>
        /// True once the cuffed idle clip has been issued. It stops the clip from being restarted
        /// on each tick and is reset when the paired clips begin.
        /// </summary>
        private bool idleStarted;
        /// <summary>
        /// Set at the moment cuffs are applied, which can be before IsDone. Once it is set, OnExit
        /// and RestoreCollisionAndStopPaired leave the suspect's clips and event blocking in place.
        /// </summary>
        private bool suspectCuffed;
        /// <summary>
        /// Tracks whether StartArrestArea ran, so ReleaseArrestArea stops the area at most once and
        /// never without a start.
        /// </summary>
        private bool arrestAreaActive;
        /// <summary>
        /// Recorded at entry so that, while the dictionaries load, a suspect who was already down
        /// can be held in ragdoll instead of standing up before the kneel clip.
        /// </summary>
        private bool suspectWasRagdolled;
        public override string DisplayName
        {
            get
            {
                return StringTable.CopCuffDisplayName();
            }
        }
        public override Color DebugColor
        {
            get
            {
                return Color.OrangeRed;
            }
        }
        /// <summary>
        /// Reports true from the tick the cuffs go on (at the cuff start phase), which comes before
        /// the state sets IsDone.
        /// </summary>
        public bool IsSuspectCuffed()
        {
            return suspectCuffed;
        }
        /// <summary>
        /// Stores the target and settings without checking them. OnEnter ends the state at once if
        /// either ped is missing.
        /// </summary>
        public CopCuffState(Ped ped, int index, Ped target, Config settings) : base(ped, index)
        {
            suspect = target;
            config = settings;
        }
        /// <summary>
        /// An early return here leaves arrestAreaActive false and copApproachClip null. OnExit
        /// copes with both.
        /// </summary>
        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists() || suspect == null || !suspect.Exists())
            {
                IsDone = true;
                return;
            }
            // The area is centred on where the suspect stands at entry. It is refreshed on each
            // Process tick and released only through ReleaseArrestArea.
            ArrestArea.StartArrestArea(suspect.Position, config.ArrestAreaBlockRadius, config, StringTable.CopCuffAreaOwner(), default(float?));
            arrestAreaActive = true;
            // A suspect who is getting up counts the same as one in ragdoll for the hold applied
            // during dictionary loading.
            suspectWasRagdolled = Function.Call<bool>(Hash.IS_PED_RAGDOLL, suspect.Handle) || Function.Call<bool>(Hash.IS_PED_GETTING_UP, suspect.Handle);
            // The dictionaries are only requested here. Process checks whether they have loaded
            // and requests them again on each tick until they have.
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.PairedArrestDict());
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.CuffedIdleDict());
            BlockPermanentEventsForState();
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            suspect.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, suspect.Handle, true);
            // Forces the suspect to unarmed so no weapon is held during the kneel and cuff clips.
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, suspect.Handle, (uint)WeaponHash.Unarmed, true);
            HolsterWeapon();
            // The approach side is chosen once, from where the cop stands at entry, and is not
            // picked again after alignment.
            copApproachClip = PickApproachClip();
            Status = StringTable.StatusStarting();
            DebugUtils.Log(config, string.Format(StringTable.LogEnterFormat(), Ped.Handle, suspect.Handle, copApproachClip) + StringTable.LogEnterClipPrefix() + copApproachClip + StringTable.LogEnterClipSuffix());
        }
        /// <summary>
        /// Runs on every tick. It keeps the arrest area alive, ends the state if either ped is gone
        /// or dead, waits for both dictionaries, then advances the suspect's stage before the cop's
        /// phase.
        /// </summary>
        public override void Process()
        {
            ArrestArea.UpdateArrestArea(config);
            if (Ped == null || !Ped.Exists() || Ped.IsDead || suspect == null || !suspect.Exists() || suspect.IsDead)
            {
                IsDone = true;
                return;
            }
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.PairedArrestDict()) || !Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.CuffedIdleDict()))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.PairedArrestDict());
                Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.CuffedIdleDict());
                // While the dictionaries load, a suspect who was down at entry is pushed back into
                // a 1500 ms ragdoll whenever it drops out, but only before the kneel clip has been
                // issued.
                if (suspectWasRagdolled && arrestStage == ArrestStage.Approach && !Function.Call<bool>(Hash.IS_PED_RAGDOLL, suspect.Handle))
                {
                    Function.Call(Hash.SET_PED_TO_RAGDOLL, suspect.Handle, 1500, 1500, 0, true, true, false);
                }
                Status = StringTable.StatusLoadingAnims();
                return;
            }
            // The suspect's stage moves first, so on the tick it reaches Complete the switch below
            // can move from Waiting to Aligning on the same tick.
            UpdateSuspectStage();
            if (IsDone)
            {
                return;
            }
            switch (cuffPhase)
            {
                case CuffPhase.Waiting:
                    if (arrestStage == ArrestStage.Complete)
                    {
                        cuffPhase = CuffPhase.Aligning;
                        Status = StringTable.StatusAligning();
                        DebugUtils.Log(config, string.Format(StringTable.LogSuspectReadyFormat(), suspect.Handle, StringTable.SuspectIdleClip()));
                    }
                    break;
                case CuffPhase.Aligning:
                    UpdateAlignment();
                    break;
                // Nothing happens here, because FinishCuffing has already set IsDone when it
                // entered this phase.
                case CuffPhase.Finishing:
                    break;
                case CuffPhase.Positioning:
                    UpdateApproachClip();
                    break;
                case CuffPhase.Holding:
                    UpdatePairedAnims();
                    break;
            }
        }
        /// <summary>
        /// The suspect's steps: Approach issues the kneel clip on the first tick after loading,
        /// Cuffing waits for that clip to reach 0.95 and issues the idle clip, and Secured waits
        /// for the idle clip to report playing.
        /// </summary>
        private void UpdateSuspectStage()
        {
            switch (arrestStage)
            {
                case ArrestStage.Approach:
                    // Any ragdoll is cancelled with a zero-time SET_PED_TO_RAGDOLL call before the
                    // kneel clip, which is issued on the same tick.
                    if (Function.Call<bool>(Hash.IS_PED_RAGDOLL, suspect.Handle))
                    {
                        Function.Call(Hash.SET_PED_TO_RAGDOLL, suspect.Handle, 0, 0, 0, false, false, false);
                    }
                    Function.Call(Hash.TASK_PLAY_ANIM, suspect.Handle, StringTable.PairedArrestDict(), StringTable.SuspectKneelClip(), BlendInSpeed, BlendOutSpeed, -1, DefaultAnimFlags, 0f, false, false, false);
                    arrestStage = ArrestStage.Cuffing;
                    Status = StringTable.StatusSuspectKneeling();
                    DebugUtils.Log(config, string.Format(StringTable.LogSuspectKneelFormat(), suspect.Handle, StringTable.SuspectKneelClip()));
                    break;
                case ArrestStage.Cuffing:
                    // If the kneel clip is not reported playing, the stage waits here. Nothing
                    // re-issues the kneel clip.
                    if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, suspect.Handle, StringTable.PairedArrestDict(), StringTable.SuspectKneelClip(), 3))
                    {
                        break;
                    }
                    if (Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, suspect.Handle, StringTable.PairedArrestDict(), StringTable.SuspectKneelClip()) < ClipDonePhase)
                    {
                        break;
                    }
                    Function.Call(Hash.TASK_PLAY_ANIM, suspect.Handle, StringTable.PairedArrestDict(), StringTable.SuspectIdleClip(), BlendInSpeed, BlendOutSpeed, -1, HoldLastFrameFlags, 0f, false, false, false);
                    arrestStage = ArrestStage.Secured;
                    DebugUtils.Log(config, string.Format(StringTable.LogSuspectIdleFormat(), suspect.Handle, StringTable.SuspectKneelClip(), StringTable.SuspectIdleClip()));
                    break;
                case ArrestStage.Secured:
                    if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, suspect.Handle, StringTable.PairedArrestDict(), StringTable.SuspectIdleClip(), 3))
                    {
                        break;
                    }
                    arrestStage = ArrestStage.Complete;
                    break;
            }
        }
        /// <summary>
        /// The aligner walks the cop to a spot in the suspect's frame at the base offsets plus
        /// tuned adjusts. For example, a side of -0.75 plus an adjust of 0.1 gives -0.65, with
        /// forward at 0.75. The cop stays here until the aligner reports Aligned or Failed.
        /// </summary>
        private void UpdateAlignment()
        {
            if (aligner == null)
            {
                float side = GetSideOffset() + GetSideAdjust();
                float forward = GetForwardOffset() + GetForwardAdjust();
                float tolerance = GetAlignTolerance();
                float limit = GetAlignLimit();
                float headingOffset = GetAlignHeadingOffset();
                aligner = new PedAligner(Ped, suspect, side, true, forward, tolerance, true, limit, headingOffset, 0f, true, false);
                DebugUtils.Log(config, string.Format(StringTable.LogAlignerStartFormat(), Ped.Handle, suspect.Handle) + string.Format(StringTable.LogAlignerOffsetFormat(), forward, side) + string.Format(StringTable.LogAlignerBaseFormat(), GetForwardOffset(), GetSideOffset()) + string.Format(StringTable.LogAlignerAdjustFormat(), GetForwardAdjust(), GetSideAdjust()) + string.Format(StringTable.LogAlignerToleranceFormat(), tolerance, limit, headingOffset));
            }
            switch (aligner.Update())
            {
                case PedAligner.Status.Failed:
                    // Alignment failure is the only path that calls Abort.
                    Abort(StringTable.AlignFailedPrefix() + aligner.FailureReason);
                    break;
                case PedAligner.Status.Moving:
                    Status = string.Format(StringTable.StatusMovingFormat(), aligner.DistanceToSpot);
                    break;
                case PedAligner.Status.Aligned:
                    // The cop is switched to unarmed just before the approach clip, after
                    // HolsterWeapon made a weapon visible at entry.
                    Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)WeaponHash.Unarmed, true);
                    BeginApproachClip();
                    break;
            }
        }
        private void BeginApproachClip()
        {
            PlayApproachClip();
            cuffPhase = CuffPhase.Positioning;
            Status = StringTable.StatusPlayingPrefix() + copApproachClip + StringTable.ClosingSuffix();
            DebugUtils.Log(config, string.Format(StringTable.LogCopApproachFormat(), Ped.Handle, copApproachClip));
        }
        /// <summary>
        /// Each issue resets approachClipStarted, so the rate is applied again once the re-issued
        /// clip shows as playing, and pushes the next retry 500 ms out.
        /// </summary>
        private void PlayApproachClip()
        {
            Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, StringTable.PairedArrestDict(), copApproachClip, BlendInSpeed, BlendOutSpeed, -1, DefaultAnimFlags, 0f, false, false, false);
            approachClipStarted = false;
            nextApproachRetryTime = Game.GameTime + RetryDelayMs;
        }
        private void UpdateApproachClip()
        {
            // Until the game reports the clip playing, the clip is re-issued every 500 ms, with a
            // log at most once per second.
            if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, StringTable.PairedArrestDict(), copApproachClip, 3))
            {
                Status = StringTable.StatusWaitingClipPrefix() + copApproachClip + StringTable.ClosingSuffix();
                if (Game.GameTime >= nextApproachRetryTime)
                {
                    PlayApproachClip();
                }
                if (Game.GameTime >= nextApproachWaitLogTime)
                {
                    nextApproachWaitLogTime = Game.GameTime + 1000;
                    DebugUtils.Log(config, string.Format(StringTable.LogWaitingClipFormat(), Ped.Handle, copApproachClip));
                }
                return;
            }
            float phase = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, StringTable.PairedArrestDict(), copApproachClip);
            // The rate is set only on the first tick the clip is seen playing, because
            // SET_ENTITY_ANIM_SPEED needs a running clip. A rate within 0.01 of 1 is left as it
            // is.
            if (!approachClipStarted)
            {
                approachClipStarted = true;
                float rate = GetAnimRate();
                if (Math.Abs(rate - 1f) > 0.01f)
                {
                    Function.Call(Hash.SET_ENTITY_ANIM_SPEED, Ped.Handle, StringTable.PairedArrestDict(), copApproachClip, rate);
                }
                DebugUtils.Log(config, string.Format(StringTable.LogClipStartedFormat(), Ped.Handle, copApproachClip) + string.Format(StringTable.LogClipRateFormat(), phase, rate));
            }
            // The cop goes into the paired clips at 0.95 of the approach clip, without waiting for
            // its final frames.
            if (phase < ClipDonePhase)
            {
                Status = string.Format(StringTable.StatusApproachProgressFormat(), phase);
                return;
            }
            BeginPairedAnims();
        }
        /// <summary>
        /// Freezes the cop-to-suspect geometry as it stands at the end of the approach clip.
        /// Pinning, heading and logging all use this geometry until the state ends.
        /// </summary>
        private void BeginPairedAnims()
        {
            copStartPosition = Ped.Position;
            copStartHeading = Ped.Heading;
            suspectStartPosition = suspect.Position;
            suspectStartHeading = suspect.Heading;
            copAnchorHeading = Ped.Heading;
            suspectAnchorHeading = suspect.Heading;
            // Gives the cop's position in the suspect's local space, with X as the side and Y as
            // forward. HoldPairedPositions turns it back into world space on each tick.
            Vector3 offset = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS, suspect.Handle, Ped.Position.X, Ped.Position.Y, Ped.Position.Z);
            copOffsetSide = offset.X;
            copOffsetForward = offset.Y;
            // Example: with the cop at 10 and the suspect at 350, (10 - 350) % 360 is -340, which
            // wraps to 20.
            relativeHeading = HeadingDelta(Ped.Heading, suspect.Heading);
            // Clearing the applied adjusts makes the forced hold below treat both headings as
            // unset.
            appliedCopHeadingAdjust = float.NaN;
            appliedSuspectHeadingAdjust = float.NaN;
            logPairedDrift = true;
            pairedSynced = false;
            syncLogged = false;
            idleStarted = false;
            // Collision between the two peds is turned off in both directions so the paired clips
            // can overlap them. It is turned off again on each hold and restored only through
            // RestoreCollisionAndStopPaired or OnExit.
            Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, Ped.Handle, suspect.Handle, false);
            Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, suspect.Handle, Ped.Handle, false);
            // The cop is pinned before the clips are issued, so both start from the recorded
            // offset.
            HoldPairedPositions(true);
            PlayPairedAnims(true, true);
            cuffPhase = CuffPhase.Holding;
            float startPhase = GetPairedStartPhase();
            float rate = GetAnimRate();
            Status = string.Format(StringTable.StatusPairedStartFormat(), startPhase);
            DebugUtils.Log(config, string.Format(StringTable.LogPairedStartFormat(), Ped.Handle, suspect.Handle) + string.Format(StringTable.LogPairedClipsFormat(), StringTable.CopPairedClip(), StringTable.SuspectPairedClip(), startPhase, rate) + string.Format(StringTable.LogDistanceFormat(), Ped.Position.DistanceTo(suspect.Position)) + string.Format(StringTable.LogHeadingsFormat(), Ped.Heading, suspect.Heading) + string.Format(StringTable.LogHeadingDeltaFormat(), PursuitGeometry.AngleDifference(Ped.Heading, suspect.Heading)) + string.Format(StringTable.LogOffsetFormat(), copOffsetForward, copOffsetSide) + StringTable.LogPairedStartSuffix());
        }
        /// <summary>
        /// Both clips start at the same tuned start phase and rate, so they play in step. Each ped
        /// can be re-issued on its own by a retry.
        /// </summary>
        private void PlayPairedAnims(bool playCop, bool playSuspect)
        {
            float startPhase = GetPairedStartPhase();
            float rate = GetAnimRate();
            if (playCop)
            {
                Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, StringTable.PairedArrestDict(), StringTable.CopPairedClip(), BlendInSpeed, BlendOutSpeed, -1, PairedAnimFlags, startPhase, false, false, false);
                if (Math.Abs(rate - 1f) > 0.01f)
                {
                    Function.Call(Hash.SET_ENTITY_ANIM_SPEED, Ped.Handle, StringTable.PairedArrestDict(), StringTable.CopPairedClip(), rate);
                }
            }
            if (playSuspect)
            {
                Function.Call(Hash.TASK_PLAY_ANIM, suspect.Handle, StringTable.PairedArrestDict(), StringTable.SuspectPairedClip(), BlendInSpeed, BlendOutSpeed, -1, PairedAnimFlags, startPhase, false, false, false);
                if (Math.Abs(rate - 1f) > 0.01f)
                {
                    Function.Call(Hash.SET_ENTITY_ANIM_SPEED, suspect.Handle, StringTable.PairedArrestDict(), StringTable.SuspectPairedClip(), rate);
                }
            }
            // The retry deadline is shared by both peds, so a partial re-issue also delays the
            // next retry for the other.
            nextPairedRetryTime = Game.GameTime + RetryDelayMs;
        }
        /// <summary>
        /// Each tick pins the cop, re-issues any paired clip that is not playing, seeks both clips
        /// to the start phase until they sync, applies cuffs at the cuff start phase, and finishes
        /// once both clips reach the end phase and the cuffed idle has started.
        /// </summary>
        private void UpdatePairedAnims()
        {
            HoldPairedPositions();
            bool copPlaying = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, StringTable.PairedArrestDict(), StringTable.CopPairedClip(), 3);
            bool suspectPlaying = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, suspect.Handle, StringTable.PairedArrestDict(), StringTable.SuspectPairedClip(), 3);
            if (!copPlaying || !suspectPlaying)
            {
                Status = string.Format(StringTable.StatusWaitingPairedFormat(), copPlaying, suspectPlaying);
                if (Game.GameTime >= nextPairedRetryTime)
                {
                    // Only the ped whose clip is missing is re-issued, so the one already playing
                    // is not restarted.
                    PlayPairedAnims(!copPlaying, !suspectPlaying);
                }
                if (Game.GameTime >= nextPairedWaitLogTime)
                {
                    nextPairedWaitLogTime = Game.GameTime + 1000;
                    DebugUtils.Log(config, string.Format(StringTable.LogWaitingPairedFormat(), copPlaying, suspectPlaying));
                }
                return;
            }
            if (logPairedDrift)
            {
                logPairedDrift = false;
                DebugUtils.Log(config, string.Format(StringTable.LogCopDriftFormat(), copStartPosition.DistanceTo(Ped.Position)) + string.Format(StringTable.LogCopTurnFormat(), PursuitGeometry.AngleDifference(copStartHeading, Ped.Heading)) + string.Format(StringTable.LogSuspectDriftFormat(), suspectStartPosition.DistanceTo(suspect.Position)) + string.Format(StringTable.LogSuspectTurnFormat(), PursuitGeometry.AngleDifference(suspectStartHeading, suspect.Heading)));
            }
            float copPhase = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, StringTable.PairedArrestDict(), StringTable.CopPairedClip());
            float suspectPhase = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, suspect.Handle, StringTable.PairedArrestDict(), StringTable.SuspectPairedClip());
            float startPhase = GetPairedStartPhase();
            float endPhase = GetCuffEndPhase();
            if (!pairedSynced)
            {
                // Both clips are seeked to the start phase, and the speed is set again, on every
                // tick until each is within 0.05 of it. Progress checks are skipped until then.
                if (Math.Abs(copPhase - startPhase) > PhaseTolerance || Math.Abs(suspectPhase - startPhase) > PhaseTolerance)
                {
                    Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, StringTable.PairedArrestDict(), StringTable.CopPairedClip(), startPhase);
                    Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, suspect.Handle, StringTable.PairedArrestDict(), StringTable.SuspectPairedClip(), startPhase);
                    Function.Call(Hash.SET_ENTITY_ANIM_SPEED, Ped.Handle, StringTable.PairedArrestDict(), StringTable.CopPairedClip(), GetAnimRate());
                    Function.Call(Hash.SET_ENTITY_ANIM_SPEED, suspect.Handle, StringTable.PairedArrestDict(), StringTable.SuspectPairedClip(), GetAnimRate());
                    Status = string.Format(StringTable.StatusSyncingFormat(), copPhase, suspectPhase, startPhase);
                    if (!syncLogged)
                    {
                        syncLogged = true;
                        DebugUtils.Log(config, string.Format(StringTable.LogSyncCopFormat(), copPhase) + string.Format(StringTable.LogSyncSuspectFormat(), suspectPhase, startPhase));
                    }
                    return;
                }
                pairedSynced = true;
                DebugUtils.Log(config, string.Format(StringTable.LogSyncedFormat(), copPhase, suspectPhase));
            }
            // Example: an end phase of 0.99 gives a cuff start of 0.92. The Max keeps the value at
            // 0 or above when the end phase is below the lead.
            float cuffStartPhase = Math.Max(0f, endPhase - CuffPhaseLead);
            // The cuffed idle is started with its own flags and blend speeds, while the suspect's
            // paired clip is still running.
            if (suspectPhase >= cuffStartPhase && !idleStarted && suspect != null && suspect.Exists())
            {
                idleStarted = true;
                Function.Call(Hash.SET_ENABLE_HANDCUFFS, suspect.Handle, true);
                HandcuffService.Restrain(suspect);
                suspectCuffed = true;
                Function.Call(Hash.TASK_PLAY_ANIM, suspect.Handle, StringTable.CuffedIdleDict(), StringTable.CuffedIdleClip(), IdleBlendInSpeed, IdleBlendOutSpeed, -1, UpperBodyLoopFlags, 0f, false, false, false);
                DebugUtils.Log(config, string.Format(StringTable.LogCuffAppliedFormat(), suspect.Handle, suspectPhase, cuffStartPhase, endPhase));
            }
            Status = string.Format(StringTable.StatusProgressFormat(), copPhase, suspectPhase, endPhase);
            // Both clips must reach the end phase. A slower ped keeps the state in Holding.
            if (copPhase < endPhase || suspectPhase < endPhase)
            {
                return;
            }
            // A missing suspect counts as phase 1 here, which lets the finish go ahead.
            float idlePhase = suspect != null && suspect.Exists() ? Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, suspect.Handle, StringTable.CuffedIdleDict(), StringTable.CuffedIdleClip()) : 1f;
            bool idlePlaying = suspect != null && suspect.Exists() && Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, suspect.Handle, StringTable.CuffedIdleDict(), StringTable.CuffedIdleClip(), 3);
            // Finishing waits until the cuffed idle shows progress or reports playing. Otherwise
            // the status shows a wait and the check runs again next tick.
            if (idlePhase > 0f || idlePlaying)
            {
                DebugUtils.Log(config, string.Format(StringTable.LogFinishFormat(), suspect?.Handle, idlePhase, idlePlaying, copPhase, suspectPhase));
                FinishCuffing(Math.Min(copPhase, suspectPhase));
                return;
            }
            Status = StringTable.StatusWaitingIdle();
        }
        /// <summary>
        /// Sets Finishing and IsDone. It makes sure cuffs and the cuffed idle are in place even if
        /// the cuff step did not run, then blends out both paired clips at -4.
        /// </summary>
        private void FinishCuffing(float phase)
        {
            // Returns early if this has already run with cuffs on, so a repeat call does not stop
            // the clips again.
            if (suspectCuffed && cuffPhase == CuffPhase.Finishing)
            {
                return;
            }
            cuffPhase = CuffPhase.Finishing;
            if (!suspectCuffed)
            {
                Function.Call(Hash.SET_ENABLE_HANDCUFFS, suspect.Handle, true);
                HandcuffService.Restrain(suspect);
                suspectCuffed = true;
            }
            if (!idleStarted && suspect != null && suspect.Exists())
            {
                idleStarted = true;
                Function.Call(Hash.TASK_PLAY_ANIM, suspect.Handle, StringTable.CuffedIdleDict(), StringTable.CuffedIdleClip(), IdleBlendInSpeed, IdleBlendOutSpeed, -1, UpperBodyLoopFlags, 0f, false, false, false);
            }
            if (suspect != null && suspect.Exists() && Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, suspect.Handle, StringTable.PairedArrestDict(), StringTable.SuspectPairedClip(), 3))
            {
                Function.Call(Hash.STOP_ANIM_TASK, suspect.Handle, StringTable.PairedArrestDict(), StringTable.SuspectPairedClip(), -4f);
            }
            if (Ped != null && Ped.Exists() && Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, StringTable.PairedArrestDict(), StringTable.CopPairedClip(), 3))
            {
                Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, StringTable.PairedArrestDict(), StringTable.CopPairedClip(), -4f);
            }
            IsDone = true;
            Status = StringTable.StatusCuffed();
            DebugUtils.Log(config, string.Format(StringTable.LogCuffedFormat(), suspect.Handle, GetCuffEndPhase()) + string.Format(StringTable.LogCuffedPhaseFormat(), phase));
        }
        /// <summary>
        /// Restores collision and stops any paired clips before the log. The cop speaks only if it
        /// still exists.
        /// </summary>
        private void Abort(string reason)
        {
            RestoreCollisionAndStopPaired();
            DebugUtils.Log(config, string.Format(StringTable.LogAbortFormat(), Ped?.Handle, suspect?.Handle, reason));
            if (Ped != null && Ped.Exists())
            {
                PedSpeech.PlaySpeech(Ped, StringTable.AbortSpeechName(), StringTable.StandardSpeechParams());
            }
            IsDone = true;
            Status = StringTable.StatusAborted();
        }
        /// <summary>
        /// Compares the suspect's facing vector with the direction to the cop. For example, a
        /// suspect at heading 0 faces (0,1). A cop at offset (1,0) gives a cross product of -1 and
        /// the left clip. A cop at (-1,0) gives +1 and the right clip. A cop straight ahead or
        /// behind gives 0, which also picks the right clip.
        /// </summary>
        private string PickApproachClip()
        {
            float headingRadians = suspect.Heading * 3.1415927f / 180f;
            Vector3 facing = new Vector3(-(float)Math.Sin((double)headingRadians), (float)Math.Cos((double)headingRadians), 0f);
            Vector3 toCop = Ped.Position - suspect.Position;
            facing.Z = 0f;
            toCop.Z = 0f;
            if (!(facing.X * toCop.Y - facing.Y * toCop.X < 0f))
            {
                return StringTable.CopRightApproachClip();
            }
            return StringTable.CopLeftApproachClip();
        }
        /// <summary>
        /// An unarmed cop is given a pistol with 60 rounds first. The current weapon is then made
        /// visible in either case.
        /// </summary>
        private void HolsterWeapon()
        {
            if (Ped.Weapons.Current.Hash == WeaponHash.Unarmed)
            {
                Ped.Weapons.Give(WeaponHash.Pistol, 60, true, true);
            }
            Function.Call(Hash.SET_PED_CURRENT_WEAPON_VISIBLE, Ped.Handle, true, false, false, false);
        }
        /// <summary>
        /// A tuned rate below 0.1 (including 0) is raised to 0.1, so the clips never stop or run
        /// backward.
        /// </summary>
        private static float GetAnimRate()
        {
            return Math.Max(0.1f, StateTuning.Get(StringTable.TuningAnimRate()));
        }
        private static float GetPairedStartPhase()
        {
            return Math.Max(0f, StateTuning.Get(StringTable.TuningPairedStartPhase()));
        }
        /// <summary>
        /// A tuned end phase of zero or below falls back to 0.99.
        /// </summary>
        private static float GetCuffEndPhase()
        {
            float value = StateTuning.Get(StringTable.TuningCuffEndPhase());
            if (!(value <= 0f))
            {
                return value;
            }
            return 0.99f;
        }
        /// <summary>
        /// The tolerance is floored at 0.05 and the limit at 2, whatever the tuning says.
        /// </summary>
        private static float GetAlignTolerance()
        {
            return Math.Max(0.05f, StateTuning.Get(StringTable.TuningAlignTolerance()));
        }
        private static float GetAlignLimit()
        {
            return Math.Max(2f, StateTuning.Get(StringTable.TuningAlignLimit()));
        }
        /// <summary>
        /// Only a negative tuned side offset is used. Zero or any positive value falls back to
        /// -0.75, which keeps the cop on that one side of the suspect.
        /// </summary>
        private static float GetSideOffset()
        {
            float value = StateTuning.Get(StringTable.TuningSideOffset());
            if (!(value >= 0f))
            {
                return value;
            }
            return -0.75f;
        }
        /// <summary>
        /// Any non-zero tuned forward offset, including a negative one, is used as is. Zero falls
        /// back to 0.75.
        /// </summary>
        private static float GetForwardOffset()
        {
            float value = StateTuning.Get(StringTable.TuningForwardOffset());
            if (value != 0f)
            {
                return value;
            }
            return 0.75f;
        }
        private static float GetAlignHeadingOffset()
        {
            return StateTuning.Get(StringTable.TuningAlignHeadingOffset());
        }
        private static float GetSideAdjust()
        {
            return StateTuning.Get(StringTable.TuningSideAdjust());
        }
        private static float GetForwardAdjust()
        {
            return StateTuning.Get(StringTable.TuningForwardAdjust());
        }
        private static float GetCopHeadingAdjust()
        {
            return StateTuning.Get(StringTable.TuningCopHeadingAdjust());
        }
        private static float GetSuspectHeadingAdjust()
        {
            return StateTuning.Get(StringTable.TuningSuspectHeadingAdjust());
        }
        /// <summary>
        /// The suspect's heading is re-set only when forced, on the first call, when the adjust
        /// moves by more than 0.01, or when the suspect drifts more than 0.5 degrees. The cop is
        /// teleported to the stored offset and heading on every call.
        /// </summary>
        private void HoldPairedPositions(bool force = false)
        {
            if (Ped == null || !Ped.Exists() || suspect == null || !suspect.Exists())
            {
                return;
            }
            float copAdjust = GetCopHeadingAdjust();
            float suspectAdjust = GetSuspectHeadingAdjust();
            float suspectHeading = NormalizeHeading(suspectAnchorHeading + suspectAdjust);
            bool suspectAdjustChanged = force || float.IsNaN(appliedSuspectHeadingAdjust) || Math.Abs(suspectAdjust - appliedSuspectHeadingAdjust) > 0.01f;
            if (suspectAdjustChanged || Math.Abs(PursuitGeometry.AngleDifference(suspect.Heading, suspectHeading)) > 0.5f)
            {
                Function.Call(Hash.SET_ENTITY_HEADING, suspect.Handle, suspectHeading);
                appliedSuspectHeadingAdjust = suspectAdjust;
            }
            // Example: with the suspect at 350, a relativeHeading of 20 and an adjust of 0, the
            // cop heading is 370, which normalizes to 10. The cop keeps its own Z so the ground
            // height is not taken from the suspect.
            Vector3 copPosition = suspect.GetOffsetPosition(new Vector3(copOffsetSide, copOffsetForward, 0f));
            copPosition.Z = Ped.Position.Z;
            float copHeading = NormalizeHeading(suspect.Heading + relativeHeading + copAdjust);
            bool copAdjustChanged = force || float.IsNaN(appliedCopHeadingAdjust) || Math.Abs(copAdjust - appliedCopHeadingAdjust) > 0.01f;
            Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET, Ped.Handle, copPosition.X, copPosition.Y, copPosition.Z, false, false, false);
            Function.Call(Hash.SET_ENTITY_HEADING, Ped.Handle, copHeading);
            if (copAdjustChanged)
            {
                appliedCopHeadingAdjust = copAdjust;
            }
            Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, Ped.Handle, suspect.Handle, false);
            Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, suspect.Handle, Ped.Handle, false);
            int now = Game.GameTime;
            // A forced call is not logged as a change, so the paired start does not produce an
            // extra change log.
            bool changed = (copAdjustChanged || suspectAdjustChanged) && !force;
            if (changed || now >= nextHoldLogTime)
            {
                nextHoldLogTime = now + 1000;
                LogHoldState(changed);
            }
        }
        /// <summary>
        /// Logging only. It reports the current headings, the signed tuned adjusts, the distance
        /// and the stored offsets. It does nothing if either ped is gone.
        /// </summary>
        private void LogHoldState(bool changed = false)
        {
            if (Ped == null || !Ped.Exists() || suspect == null || !suspect.Exists())
            {
                return;
            }
            float copHeading = Ped.Heading;
            float suspectHeading = suspect.Heading;
            float headingDelta = PursuitGeometry.AngleDifference(copHeading, suspectHeading);
            float distance = Ped.Position.DistanceTo(suspect.Position);
            float copAdjust = GetCopHeadingAdjust();
            float suspectAdjust = GetSuspectHeadingAdjust();
            string reason = changed ? StringTable.LogHoldReasonChanged() : StringTable.LogHoldReasonPeriodic();
            string copSign = copAdjust >= 0f ? StringTable.PositiveLabel() : StringTable.NegativeLabel();
            string suspectSign = suspectAdjust >= 0f ? StringTable.PositiveLabel() : StringTable.NegativeLabel();
            DebugUtils.Log(config, string.Format(StringTable.LogHoldCopFormat(), reason, copHeading, copSign, copAdjust) + string.Format(StringTable.LogHoldSuspectFormat(), suspectHeading, suspectSign, suspectAdjust) + string.Format(StringTable.LogHoldDeltaFormat(), headingDelta, distance) + string.Format(StringTable.LogHoldOffsetFormat(), copOffsetForward, copOffsetSide));
        }
        /// <summary>
        /// C#'s % keeps the sign of the dividend, so the two checks fold the result into the
        /// -180..180 range.
        /// </summary>
        private static float HeadingDelta(float from, float to)
        {
            float delta = (from - to) % 360f;
            if (delta > 180f)
            {
                delta -= 360f;
            }
            if (delta < -180f)
            {
                delta += 360f;
            }
            return delta;
        }
        /// <summary>
        /// For example, -30 stays -30 after %, and adding 360 gives 330. A heading of 725 gives 5.
        /// </summary>
        private static float NormalizeHeading(float heading)
        {
            float value = heading % 360f;
            if (!(value < 0f))
            {
                return value;
            }
            return value + 360f;
        }
        /// <summary>
        /// Collision is restored only when both peds exist. The paired clips are stopped only
        /// before cuffing, so a cuffed suspect's animations are left alone.
        /// </summary>
        private void RestoreCollisionAndStopPaired()
        {
            if (Ped != null && Ped.Exists() && suspect != null && suspect.Exists())
            {
                Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, Ped.Handle, suspect.Handle, true);
                Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, suspect.Handle, Ped.Handle, true);
            }
            if (!suspectCuffed && Ped != null && Ped.Exists() && Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, StringTable.PairedArrestDict(), StringTable.CopPairedClip(), 3))
            {
                Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, StringTable.PairedArrestDict(), StringTable.CopPairedClip(), -4f);
            }
            if (!suspectCuffed && suspect != null && suspect.Exists() && Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, suspect.Handle, StringTable.PairedArrestDict(), StringTable.SuspectPairedClip(), 3))
            {
                Function.Call(Hash.STOP_ANIM_TASK, suspect.Handle, StringTable.PairedArrestDict(), StringTable.SuspectPairedClip(), -4f);
            }
        }
        /// <summary>
        /// Clearing the flag before the stop call means a second call does nothing.
        /// </summary>
        private void ReleaseArrestArea()
        {
            if (!arrestAreaActive)
            {
                return;
            }
            arrestAreaActive = false;
            ArrestArea.StopArrestArea(config, StringTable.CopCuffAreaOwner());
        }
        /// <summary>
        /// A cuffed suspect keeps event blocking and its animations. An uncuffed one gets event
        /// handling back and has its kneel, idle and paired clips blended out.
        /// </summary>
        public override void OnExit()
        {
            ReleaseArrestArea();
            RestoreCollisionAndStopPaired();
            if (suspect != null && suspect.Exists() && !suspectCuffed)
            {
                suspect.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, suspect.Handle, false);
                Function.Call(Hash.STOP_ANIM_TASK, suspect.Handle, StringTable.PairedArrestDict(), StringTable.SuspectKneelClip(), -4f);
                Function.Call(Hash.STOP_ANIM_TASK, suspect.Handle, StringTable.PairedArrestDict(), StringTable.SuspectIdleClip(), -4f);
                Function.Call(Hash.STOP_ANIM_TASK, suspect.Handle, StringTable.PairedArrestDict(), StringTable.SuspectPairedClip(), -4f);
            }
            if (Ped != null && Ped.Exists())
            {
                // copApproachClip is null when OnEnter ended early, so no approach clip is stopped
                // in that case.
                if (!string.IsNullOrWhiteSpace(copApproachClip))
                {
                    Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, StringTable.PairedArrestDict(), copApproachClip, -4f);
                }
                Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, StringTable.PairedArrestDict(), StringTable.CopPairedClip(), -4f);
            }
            if (Ped != null && Ped.Exists() && suspect != null && suspect.Exists())
            {
                Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, Ped.Handle, suspect.Handle, true);
                Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, suspect.Handle, Ped.Handle, true);
            }
        }
        /// <summary>
        /// The suspect's own steps. They are advanced only by UpdateSuspectStage, in this order.
        /// </summary>
        private enum ArrestStage
        {
            Approach,
            Cuffing,
            Secured,
            Complete
        }
        /// <summary>
        /// The cop's steps in the order they run: Waiting, Aligning, Positioning, Holding and
        /// Finishing. Aligning can also end the state early through Abort.
        /// </summary>
        private enum CuffPhase
        {
            Waiting,
            Aligning,
            Positioning,
            Holding,
            Finishing
        }
    }
}
