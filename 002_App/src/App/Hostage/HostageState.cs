/*
 * Runs one ped's attempt to take another ped hostage as a per-tick state. OnEnter registers the
 * taker on the shared Interaction, picks a reaction mode, arms the taker and chooses a first step.
 * Process checks each tick that both peds are still usable, then dispatches on step_. In Standard
 * mode step_ moves through Approach or Align and Countdown into Follow and Hold; Cautious and
 * Panicked skip the countdown. Outcomes lead to Executing, Escort or Combat. Other code can queue
 * an outcome through RequestResolution, and OnExit undoes attachment, collision changes, event
 * blocking and asset requests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ActionDispatch;
using Animations;
using GTA;
using GTA.Math;
using GTA.Native;
using Interactions2;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace App.Hostage
{
    /// <summary>
    /// Tagged with the action key TAKE_HOSTAGE and an editor label in the Combat group. Each
    /// instance covers one hostage attempt. It is over once IsDone is set by Finish, by Abort or by
    /// a hand-off to another state, and CheckCompletion reports that flag.
    /// </summary>
    [InteractV.Runtime.StateAction("TAKE_HOSTAGE")]
    [InteractV.Runtime.EditorInfo("Take Hostage", "Combat")]
    internal sealed class HostageState : StateBase
    {
        /// <summary>
        /// Fallback flags for the looping hold clip, returned by HoldAnimFlags when the tuned value
        /// is zero or negative. Every victim hold-clip request in this class passes this value
        /// directly.
        /// </summary>
        private const int AnimFlagUpperBodyLoop = 49;
        /// <summary>
        /// Fallback flags for the countdown clip, returned by CountdownAnimFlags when its tuned
        /// value is zero or negative. That clip is then held at a fixed time by SetPerpPhase rather
        /// than left to play freely.
        /// </summary>
        private const int AnimFlagUpperBodyHold = 50;
        /// <summary>
        /// Bone id for GET_PED_BONE_COORDS. GetMuzzleAimOrigin uses it, with a small offset, when
        /// the taker has no weapon entity.
        /// </summary>
        private const int BoneRightHand = 57005;
        /// <summary>
        /// Phase tolerance. The countdown ends once phase_ comes within this of HoldPhase, and
        /// blending stops within this of ReleasePhase. A frame step that never lands exactly on the
        /// target still finishes.
        /// </summary>
        private const float BlendEpsilon = 0.005f;
        /// <summary>
        /// Height added to the taker's position as the origin of retreat raycasts. The probe also
        /// reaches this much past the candidate point, so a wall right behind the point still
        /// counts as blocking.
        /// </summary>
        private const float ChestHeight = 0.6f;
        /// <summary>
        /// Local Y of the taker in the victim's frame above which the taker counts as standing in
        /// front. A taker in front must flank before aligning.
        /// </summary>
        private const float FrontThreshold = 0.5f;
        /// <summary>
        /// Once the flanking taker's local Y in the victim's frame falls below this, the taker is
        /// behind the victim and ProcessApproach hands over to the aligner.
        /// </summary>
        private const float BehindThreshold = -0.3f;
        /// <summary>
        /// Sideways distance of the flank point in the victim's frame, multiplied by flankSide_.
        /// With flankSide_ = -1 and FlankBackOffset the point is (-1.8, -0.6, 0) relative to the
        /// victim.
        /// </summary>
        private const float FlankSideOffset = 1.8f;
        /// <summary>
        /// Backward offset of the flank point in the victim's frame. Negative Y puts the point
        /// slightly behind the victim's shoulder line.
        /// </summary>
        private const float FlankBackOffset = -0.6f;
        /// <summary>
        /// Distance to the flank point at which flanking counts as done and alignment starts, even
        /// if the taker is not yet behind the victim.
        /// </summary>
        private const float FlankArrivalRange = 1.3f;
        /// <summary>
        /// Minimum milliseconds between re-issuing the flank go-to task. The target moves with the
        /// victim, but re-tasking every tick would keep restarting the task.
        /// </summary>
        private const int FlankRetaskMs = 900;
        /// <summary>
        /// Flat distance between taker and victim under which TryFreezeVictim stops the victim in
        /// place.
        /// </summary>
        private const float GrabRange = 3.5f;
        /// <summary>
        /// Milliseconds between look-at re-tasks for a frozen victim. Each look request lasts 2300
        /// ms, so consecutive looks overlap slightly.
        /// </summary>
        private const int LookRetaskMs = 1800;
        /// <summary>
        /// Radius around the victim searched for armed peds that the frozen victim glances at.
        /// </summary>
        private const float ThreatScanRadius = 15f;
        /// <summary>
        /// Number of counted speech cycles in Hold before ConsiderResolution may roll for an
        /// outcome. Cycles are counted in UpdateSpeech, not in frames.
        /// </summary>
        private const int MinTicksBeforeDecision = 3;
        /// <summary>
        /// Flat distance at which a gang-aware taker gives up holding and starts the execution
        /// because an enemy ped is this close.
        /// </summary>
        private const float CloseThreatRange = 0.9f;
        /// <summary>
        /// Extra detection range while a tracked threat is still alive. With ThreatDetectRange 8 a
        /// current threat stays tracked out to 8.75 m, so it does not flicker in and out at the
        /// boundary.
        /// </summary>
        private const float RetargetHysteresis = 0.75f;

        /// <summary>
        /// The hostage. Every step reads it, and Process ends the state when it disappears, dies,
        /// ragdolls or takes damage outside Executing and Combat.
        /// </summary>
        private readonly Ped victim_;
        /// <summary>
        /// Destination the taker walks the hostage to. It may be null or gone, in which case
        /// StartFollowVehicle resolves on the spot.
        /// </summary>
        private readonly Entity vehicle_;
        private readonly Config config_;
        private readonly ResolutionKind resolution_;
        /// <summary>
        /// Weapon model name, trimmed, or StringTable.DefaultWeaponModel when the argument is
        /// blank. A firearm the taker already holds takes precedence in OnEnter.
        /// </summary>
        private readonly string weaponModel_;
        /// <summary>
        /// Clamped to at least 1 by the constructor.
        /// </summary>
        private readonly int requiredShots_;
        private readonly Interaction interaction_;
        /// <summary>
        /// Nullable tuning overrides from the constructor. A null value makes Tuned read the
        /// matching StateTuning key on every access. A non-null value, including zero, is used as
        /// is.
        /// </summary>
        private readonly float? approachStopRange_;
        private readonly float? approachMaxForwardVelocity_;
        private readonly float? approachSeekSpeed_;
        private readonly float? releaseChance_;
        /// <summary>
        /// Enables the gang rules: enemy peds within CloseThreatRange, or an Interaction that has
        /// ever been in combat, force an execution, and ConsiderResolution always picks Release or
        /// Execute.
        /// </summary>
        private readonly bool gangAware_;
        private readonly float? gangScanRange_;
        private readonly float? approachBlendIn_;
        private readonly float? holdOffsetX_;
        private readonly float? holdOffsetY_;
        private readonly float? holdOffsetZ_;
        private readonly float? countdownStartPhase_;
        private readonly float? phaseRate_;
        private readonly float? holdPhase_;
        private readonly float? followSpeed_;
        private readonly float? followStopDistance_;
        private readonly float? victimWalkThreshold_;
        private readonly float? victimWalkReferenceSpeed_;
        private readonly float? executionOffsetX_;
        private readonly float? executionOffsetY_;
        private readonly float? executionOffsetZ_;
        /// <summary>
        /// When false, RetreatFromThreat never moves the taker away from threats and instead clears
        /// any retreat in progress.
        /// </summary>
        private readonly bool combatIfNearby_;

        /// <summary>
        /// Positioning helper, created only when the taker starts behind the victim or has finished
        /// flanking. ProcessAlign aborts if it is missing.
        /// </summary>
        private PedAligner aligner_;
        /// <summary>
        /// Side to flank on, +1 or -1, taken in OnEnter from the sign of the taker's local X in the
        /// victim's frame.
        /// </summary>
        private float flankSide_;
        private int flankRetaskAt_;
        /// <summary>
        /// Set once the victim has been stopped in place. After that UpdateVictimFreeze pins the
        /// heading until the hold starts.
        /// </summary>
        private bool victimFrozen_;
        /// <summary>
        /// Victim heading captured at the freeze and re-applied every tick before the hold, so the
        /// victim keeps facing away while the taker moves around.
        /// </summary>
        private float frozenHeading_;
        private int lookAroundAt_;
        /// <summary>
        /// Round-robin counter into the armed-ped list. It is never reset, so consecutive looks
        /// cycle through whoever is currently armed nearby.
        /// </summary>
        private int lookTargetIndex_;
        /// <summary>
        /// Normalized time of the taker's countdown clip. It decreases from the start phase to
        /// HoldPhase during Countdown and increases from HoldPhase to ReleasePhase during Escort
        /// and Combat.
        /// </summary>
        private float phase_;
        private uint weaponHash_;
        /// <summary>
        /// Offset and rotation used at the last attach. KeepVictimAttached compares them to the
        /// live tuned values each tick and re-attaches when either changes.
        /// </summary>
        private Vector3 attachedOffset_;
        private float attachedRotation_;
        private bool pedWalkAnimActive_;
        /// <summary>
        /// True once the countdown clip has been seen playing. UpdatePerpAnim restarts that clip
        /// only after this is set, so it does not fight a request that has not started yet.
        /// </summary>
        private bool perpAnimStarted_;
        /// <summary>
        /// Game time of the next speech slot. Zero means UpdateSpeech has never run, and that first
        /// call only schedules without speaking.
        /// </summary>
        private int nextSpeechAt_;
        private bool speechDisabledLogged_;
        private int victimSuccessAt_;
        private bool victimSuccessPlayed_;
        /// <summary>
        /// Victim position in the taker's local frame at the moment of the grab. It is the start
        /// point for SlideVictimIntoPlace.
        /// </summary>
        private Vector3 countdownStartOffset_;
        /// <summary>
        /// Tracks whether collision between taker and victim is switched off, so ReleaseVictim
        /// restores it exactly once.
        /// </summary>
        private bool collisionDisabled_;
        /// <summary>
        /// Phase distance the countdown covers, floored at 0.01 so SlideVictimIntoPlace never
        /// divides by zero.
        /// </summary>
        private float countdownSpan_;
        /// <summary>
        /// Count of taker clip restarts since the last diagnostics line. LogDiagnostics resets it
        /// after each log.
        /// </summary>
        private int perpAnimRestarts_;
        private int nextDiagnosticsAt_;
        /// <summary>
        /// Set when the grab or cautious hold begins. OnExit uses it to decide whether to stop the
        /// taker's clips and whether the victim should be marked for a shove.
        /// </summary>
        private bool holdStarted_;
        private bool victimAttached_;
        private bool victimWalking_;
        /// <summary>
        /// True while a go-to-vehicle task is issued. Retreat clears it so ProcessFollow re-issues
        /// the task once the threat is gone.
        /// </summary>
        private bool followingVehicle_;
        private bool waitingForStopLogged_;
        private bool bystanderReactionTriggered_;
        /// <summary>
        /// Earliest game time at which KeepVictimAttached may re-attach a victim who has come
        /// loose.
        /// </summary>
        private int nextReattachAt_;
        private int nextShotAt_;
        private int nextRetreatAt_;
        private int nextAlertAt_;
        /// <summary>
        /// Threat currently retreated from. It widens FindNearestThreat's range by the hysteresis
        /// and lets RetreatFromThreat tell a new threat from a known one.
        /// </summary>
        private Ped threatPed_;
        private Vector3 retreatTarget_;
        private bool retreating_;
        /// <summary>
        /// Handles that FindNearestThreat never treats as threats. Set from outside through
        /// SetExcludedHandles.
        /// </summary>
        private HashSet<int> excludedHandles_;
        /// <summary>
        /// Outcome queued by RequestResolution and consumed by ApplyPendingResolution on the next
        /// Follow or Hold tick.
        /// </summary>
        private ResolutionKind? pendingResolution_;
        private int shotsFired_;
        private bool finishLogged_;
        /// <summary>
        /// Reaction mode from HostageController.PickMode. It selects the animation dictionary,
        /// clips, hold and execution offsets, attach rotation and whether a countdown happens.
        /// </summary>
        private HostageController.ReactionMode mode_;
        private bool victimShoved_;
        private bool combatStarted_;
        /// <summary>
        /// Victim health at the previous tick. A drop since then counts as damage in Process.
        /// </summary>
        private int lastVictimHealth_;
        /// <summary>
        /// Last logged presence of gang backup. Null until the first check, so the first result is
        /// always logged and later ones only on change.
        /// </summary>
        private bool? lastGangBackup_;
        /// <summary>
        /// Set when the state passes the peds on to another outcome, so OnExit does not also mark
        /// the victim for a shove.
        /// </summary>
        private bool handedOff_;
        /// <summary>
        /// Speech cycles counted while holding. ConsiderResolution waits for MinTicksBeforeDecision
        /// of them.
        /// </summary>
        private int holdTicks_;

        private HostageStep step_ = HostageStep.Align;
        /// <summary>
        /// Reused buffer for FindArmedPedsNearVictim. The returned list is this field, so a caller
        /// must not keep it across calls.
        /// </summary>
        private readonly List<Ped> nearbyArmedPeds_ = new List<Ped>();
        /// <summary>
        /// Starts at -1 so the first UpdatePistolSelection with any other tuned index does the
        /// selection work.
        /// </summary>
        private int pistolIndex_ = -1;
        /// <summary>
        /// Camera offset chosen in BeginExecution. DefaultCameraOffset returns it when the tuned
        /// choice is 2, and it starts as the back offset.
        /// </summary>
        private Vector3 randomCameraOffset_ = PositionHelper.CameraOffsetBack;
        /// <summary>
        /// Seeded from a new Guid's hash rather than the clock, so instances created in the same
        /// tick draw different sequences.
        /// </summary>
        private readonly Random random_ = new Random(Guid.NewGuid().GetHashCode());
        /// <summary>
        /// Updated at the top of every Process call, even after IsDone, so a reaction triggered on
        /// the last tick keeps running.
        /// </summary>
        private readonly BystanderReactionHelper bystanderReactions_ = new BystanderReactionHelper();

        internal bool IsGangAware { get { return gangAware_; } }

        /// <summary>
        /// Tuned properties read StateTuning on every access, so edits apply at once. The Math.Max
        /// floors keep values usable: a tuned stop range of 0.1 becomes 0.4 here.
        /// </summary>
        private float ApproachStopRange { get { return Math.Max(0.4f, Tuned(approachStopRange_, StringTable.KeyApproachStopRange())); } }
        private float ApproachSeekSpeed { get { return Tuned(approachSeekSpeed_, StringTable.KeyApproachSeekSpeed()); } }
        /// <summary>
        /// Tuning values at or above 0.5 are read as true, here and in the other boolean switches
        /// below.
        /// </summary>
        private bool InterpolateCountdown { get { return StateTuning.Get(StringTable.KeyCountdownSlideVictim()) >= 0.5f; } }
        private int VictimSuccessDelayMs { get { return Math.Max(0, (int)StateTuning.Get(StringTable.KeyVictimSuccessDelay())); } }
        private float ApproachMaxForwardVelocity { get { return Math.Max(0.1f, Tuned(approachMaxForwardVelocity_, StringTable.KeyApproachMaxForwardVelocity())); } }
        private float ApproachBlendIn { get { return Math.Max(2f, Tuned(approachBlendIn_, StringTable.KeyApproachBlendIn())); } }
        private float ApproachMoveSpeed { get { return Math.Max(0f, StateTuning.Get(StringTable.KeyApproachMoveSpeed())); } }

        /// <summary>
        /// Cautious and Panicked read their own tuning keys and ignore the constructor overrides.
        /// Only the default Standard branch honours holdOffsetX..Z. KeepVictimAttached re-attaches
        /// whenever this value changes.
        /// </summary>
        private Vector3 HoldOffset
        {
            get
            {
                switch (mode_)
                {
                    case HostageController.ReactionMode.Cautious:
                        return new Vector3(StateTuning.Get(StringTable.KeyCautiousHoldOffsetX()), StateTuning.Get(StringTable.KeyCautiousHoldOffsetY()), StateTuning.Get(StringTable.KeyCautiousHoldOffsetZ()));
                    case HostageController.ReactionMode.Panicked:
                        return new Vector3(StateTuning.Get(StringTable.KeyPanickedHoldOffsetX()), StateTuning.Get(StringTable.KeyPanickedHoldOffsetY()), StateTuning.Get(StringTable.KeyPanickedHoldOffsetZ()));
                    default:
                        return new Vector3(Tuned(holdOffsetX_, StringTable.KeyHoldOffsetX()), Tuned(holdOffsetY_, StringTable.KeyHoldOffsetY()), Tuned(holdOffsetZ_, StringTable.KeyHoldOffsetZ()));
                }
            }
        }

        /// <summary>
        /// Clamped into [0, 0.99]. A tuned 1.3 becomes 0.99 and a negative value becomes 0.
        /// </summary>
        private float CountdownStartPhase { get { return ClampPhase(Tuned(countdownStartPhase_, StringTable.KeyCountdownStartPhase())); } }
        /// <summary>
        /// Floored at 0.05 phase units per second so the countdown and release always progress.
        /// </summary>
        private float PhaseRate { get { return Math.Max(0.05f, Tuned(phaseRate_, StringTable.KeyPhaseRate())); } }

        private int CountdownAnimFlags
        {
            get
            {
                int flags = (int)StateTuning.Get(StringTable.KeyCountdownAnimFlags());
                if (flags <= 0)
                {
                    return AnimFlagUpperBodyHold;
                }
                return flags;
            }
        }

        private float HoldPhase { get { return ClampPhase(Tuned(holdPhase_, StringTable.KeyHoldPhase())); } }
        private float FollowSpeed { get { return Math.Max(0.1f, Tuned(followSpeed_, StringTable.KeyFollowSpeed())); } }
        private float FollowStopDistance { get { return Math.Max(0.5f, Tuned(followStopDistance_, StringTable.KeyFollowStopDistance())); } }
        private float VictimWalkThreshold { get { return Math.Max(0.01f, Tuned(victimWalkThreshold_, StringTable.KeyVictimWalkThreshold())); } }
        private float VictimWalkReferenceSpeed { get { return Math.Max(0.1f, Tuned(victimWalkReferenceSpeed_, StringTable.KeyVictimWalkReferenceSpeed())); } }

        /// <summary>
        /// Same mode split as HoldOffset: only Standard uses the constructor's executionOffsetX..Z
        /// overrides.
        /// </summary>
        private Vector3 ExecutionOffset
        {
            get
            {
                switch (mode_)
                {
                    case HostageController.ReactionMode.Cautious:
                        return new Vector3(StateTuning.Get(StringTable.KeyCautiousExecutionOffsetX()), StateTuning.Get(StringTable.KeyCautiousExecutionOffsetY()), StateTuning.Get(StringTable.KeyCautiousExecutionOffsetZ()));
                    case HostageController.ReactionMode.Panicked:
                        return new Vector3(StateTuning.Get(StringTable.KeyPanickedExecutionOffsetX()), StateTuning.Get(StringTable.KeyPanickedExecutionOffsetY()), StateTuning.Get(StringTable.KeyPanickedExecutionOffsetZ()));
                    default:
                        return new Vector3(Tuned(executionOffsetX_, StringTable.KeyExecutionOffsetX()), Tuned(executionOffsetY_, StringTable.KeyExecutionOffsetY()), Tuned(executionOffsetZ_, StringTable.KeyExecutionOffsetZ()));
                }
            }
        }

        /// <summary>
        /// Rounds the tuned choice: 1.4 gives 1 (low offset), 1.6 gives 2 (the offset picked in
        /// BeginExecution), and anything else gives the back offset.
        /// </summary>
        private Vector3 DefaultCameraOffset()
        {
            int choice = (int)Math.Round((double)StateTuning.Get(StringTable.KeyCameraOffsetChoice()));
            if (choice == 1)
            {
                return PositionHelper.CameraOffsetLow;
            }
            if (choice == 2)
            {
                return randomCameraOffset_;
            }
            return PositionHelper.CameraOffsetBack;
        }

        /// <summary>
        /// Only an exact zero vector counts as unset and falls back to the camera offset. A tiny
        /// non-zero offset is used as given.
        /// </summary>
        private Vector3 EffectiveExecutionOffset
        {
            get
            {
                Vector3 offset = ExecutionOffset;
                if (offset == Vector3.Zero)
                {
                    return DefaultCameraOffset();
                }
                return offset;
            }
        }

        /// <summary>
        /// Casts the tuned integer straight to PlacementMode, so the tuning value must match one of
        /// the enum's numbers.
        /// </summary>
        private PositionHelper.PlacementMode PlacementModeSetting { get { return (PositionHelper.PlacementMode)StateTuning.GetInt(StringTable.KeyPlacementMode()); } }
        private float PlacementValueA { get { return StateTuning.Get(StringTable.KeyPlacementValueA()); } }
        private float PlacementValueB { get { return StateTuning.Get(StringTable.KeyPlacementValueB()); } }

        private int HoldAnimFlags
        {
            get
            {
                int flags = (int)StateTuning.Get(StringTable.KeyHoldAnimFlags());
                if (flags <= 0)
                {
                    return AnimFlagUpperBodyLoop;
                }
                return flags;
            }
        }

        /// <summary>
        /// Percentage, not a fraction. ConsiderResolution clamps it to 0..100 on the gang path and
        /// treats zero or less as no chance on the other path.
        /// </summary>
        private float ReleaseChancePercent { get { return Tuned(releaseChance_, StringTable.KeyReleaseChance()); } }
        /// <summary>
        /// Has no StateTuning fallback: it is the constructor value, or 20 m when none was given,
        /// floored at zero.
        /// </summary>
        private float GangScanRange { get { return Math.Max(0f, gangScanRange_.GetValueOrDefault(20f)); } }
        private bool SpeechEnabled { get { return StateTuning.Get(StringTable.KeySpeechEnabled()) >= 0.5f; } }
        private int SpeechMinIntervalMs { get { return Math.Max(1000, (int)StateTuning.Get(StringTable.KeySpeechMinInterval())); } }
        /// <summary>
        /// UpdateSpeech also raises this to at least the minimum plus 500 ms, so the random range
        /// is never empty.
        /// </summary>
        private int SpeechMaxIntervalMs { get { return Math.Max(1500, (int)StateTuning.Get(StringTable.KeySpeechMaxInterval())); } }
        private int FirstShotDelayMs { get { return Math.Max(0, (int)StateTuning.Get(StringTable.KeyFirstShotDelay())); } }

        /// <summary>
        /// Chooses the rotation key by mode, mirroring HoldOffset. AttachVictim passes it as the Z
        /// rotation of the attachment.
        /// </summary>
        private float AttachRotation
        {
            get
            {
                return StateTuning.Get(mode_ == HostageController.ReactionMode.Cautious ? StringTable.KeyCautiousAttachRotation() : mode_ == HostageController.ReactionMode.Panicked ? StringTable.KeyPanickedAttachRotation() : StringTable.KeyAttachRotation());
            }
        }

        /// <summary>
        /// Truncated to int. UpdatePistolSelection validates it against WeaponData.Pistols before
        /// use.
        /// </summary>
        private int PistolIndex { get { return (int)StateTuning.Get(StringTable.KeyPistolIndex()); } }
        private bool RetreatTurnEnabled { get { return StateTuning.Get(StringTable.KeyRetreatTurn()) >= 0.5f; } }
        private float RetreatAnimRate { get { return Math.Max(0.1f, StateTuning.Get(StringTable.KeyRetreatAnimRate())); } }
        private float TurnRateDegrees { get { return Math.Max(10f, StateTuning.Get(StringTable.KeyTurnRate())); } }
        private float ThreatDetectRange { get { return Math.Max(1f, StateTuning.Get(StringTable.KeyThreatDetectRange())); } }
        private float RetreatDistance { get { return Math.Max(0.5f, StateTuning.Get(StringTable.KeyRetreatDistance())); } }
        private float RetreatSpeed { get { return Math.Max(0.1f, StateTuning.Get(StringTable.KeyRetreatSpeed())); } }
        private int RetreatRetaskMs { get { return Math.Max(200, (int)StateTuning.Get(StringTable.KeyRetreatRetaskInterval())); } }
        private bool RetreatFacingThreat { get { return StateTuning.Get(StringTable.KeyRetreatFaceThreat()) >= 0.5f; } }

        /// <summary>
        /// A tuned value at or below 0.001 counts as unset and falls back to CountdownStartPhase.
        /// Unset with a start phase of 0.6 means release blends back up to 0.6.
        /// </summary>
        private float ReleasePhase
        {
            get
            {
                float value = StateTuning.Get(StringTable.KeyReleasePhase());
                return ClampPhase(value <= 0.001f ? CountdownStartPhase : value);
            }
        }

        /// <summary>
        /// Operator precedence groups this as (interaction name matches or ForceEnabled) and the
        /// tuning switch is on. Both halves must hold.
        /// </summary>
        private bool CombatAfterRelease
        {
            get
            {
                return (interaction_ != null && string.Equals(interaction_.InteractionName, StringTable.InteractionNameHostage(), StringComparison.OrdinalIgnoreCase) || HostageController.ForceEnabled) && StateTuning.Get(StringTable.KeyCombatAfterRelease()) >= 0.5f;
            }
        }

        private int AlertMode { get { return (int)StateTuning.Get(StringTable.KeyAlertMode()); } }
        private int AlertIntervalMs { get { return Math.Max(1000, (int)StateTuning.Get(StringTable.KeyAlertInterval())); } }
        private int ShotIntervalMs { get { return Math.Max(100, (int)StateTuning.Get(StringTable.KeyShotInterval())); } }

        /// <summary>
        /// A supplied override wins even when it is zero. Only a null value falls through to
        /// StateTuning.
        /// </summary>
        private static float Tuned(float? value, string key)
        {
            if (!value.HasValue)
            {
                return StateTuning.Get(key);
            }
            return value.GetValueOrDefault();
        }

        public override string DisplayName { get { return StringTable.DisplayNameHostage(); } }
        public override Color DebugColor { get { return Color.OrangeRed; } }

        /// <summary>
        /// Cautious and Panicked each have their own dictionary, and every other mode uses the
        /// standard one. PerpClip and VictimClip follow the same split.
        /// </summary>
        private string AnimDict
        {
            get
            {
                if (mode_ != HostageController.ReactionMode.Cautious)
                {
                    if (mode_ != HostageController.ReactionMode.Panicked)
                    {
                        return StringTable.AnimDictStandard();
                    }
                    return StringTable.AnimDictPanicked();
                }
                return StringTable.AnimDictCautious();
            }
        }

        private string PerpClip
        {
            get
            {
                if (mode_ != HostageController.ReactionMode.Cautious)
                {
                    if (mode_ != HostageController.ReactionMode.Panicked)
                    {
                        return StringTable.PerpClipStandard();
                    }
                    return StringTable.PerpClipPanicked();
                }
                return StringTable.PerpClipCautious();
            }
        }

        private string VictimClip
        {
            get
            {
                if (mode_ != HostageController.ReactionMode.Cautious)
                {
                    if (mode_ != HostageController.ReactionMode.Panicked)
                    {
                        return StringTable.VictimClipStandard();
                    }
                    return StringTable.VictimClipPanicked();
                }
                return StringTable.VictimClipCautious();
            }
        }

        /// <summary>
        /// Stores the spawn arguments and makes the victim the current target. The weapon model and
        /// shot count are normalized here; all other overrides are kept raw and floored where they
        /// are read.
        /// </summary>
        public HostageState(Ped ped, int curhandle, Ped victim, Entity vehicle, Config cfg, Interaction interaction, ResolutionKind resolution, string weaponModel, int requiredShots,
            float? approachStopRange = null, float? approachSeekSpeed = null, float? approachMaxForwardVelocity = null, float? approachBlendIn = null,
            float? holdOffsetX = null, float? holdOffsetY = null, float? holdOffsetZ = null,
            float? countdownStartPhase = null, float? phaseRate = null, float? holdPhase = null,
            float? followSpeed = null, float? followStopDistance = null, float? victimWalkThreshold = null, float? victimWalkReferenceSpeed = null,
            float? executionOffsetX = null, float? executionOffsetY = null, float? executionOffsetZ = null,
            float? releaseChance = null, bool gangAware = false, float? gangScanRange = null, bool combatIfNearby = true)
            : base(ped, curhandle)
        {
            victim_ = victim;
            vehicle_ = vehicle;
            config_ = cfg;
            interaction_ = interaction;
            resolution_ = resolution;
            weaponModel_ = string.IsNullOrWhiteSpace(weaponModel) ? StringTable.DefaultWeaponModel() : weaponModel.Trim();
            requiredShots_ = Math.Max(1, requiredShots);
            approachStopRange_ = approachStopRange;
            approachMaxForwardVelocity_ = approachMaxForwardVelocity;
            approachSeekSpeed_ = approachSeekSpeed;
            approachBlendIn_ = approachBlendIn;
            holdOffsetX_ = holdOffsetX;
            holdOffsetY_ = holdOffsetY;
            holdOffsetZ_ = holdOffsetZ;
            countdownStartPhase_ = countdownStartPhase;
            phaseRate_ = phaseRate;
            holdPhase_ = holdPhase;
            followSpeed_ = followSpeed;
            followStopDistance_ = followStopDistance;
            victimWalkThreshold_ = victimWalkThreshold;
            victimWalkReferenceSpeed_ = victimWalkReferenceSpeed;
            executionOffsetX_ = executionOffsetX;
            executionOffsetY_ = executionOffsetY;
            executionOffsetZ_ = executionOffsetZ;
            releaseChance_ = releaseChance;
            gangAware_ = gangAware;
            gangScanRange_ = gangScanRange;
            combatIfNearby_ = combatIfNearby;

            CurrentTarget = victim;
        }

        /// <summary>
        /// Completion is driven entirely by IsDone, set by Finish, Abort or a hand-off in
        /// BeginRelease and ProcessRelease.
        /// </summary>
        public override bool CheckCompletion() => IsDone;

        public override void OnEnter()
        {
            if (!IsAlive(Ped) || !IsAlive(victim_))
            {
                Abort(StringTable.AbortInvalidPeds());
                return;
            }
            // Baseline for the per-tick health comparison in Process.
            lastVictimHealth_ = victim_.Health;
            // A non-zero HostageTakerHandle that belongs to another ped means that ped already
            // holds a hostage on this Interaction, so this attempt aborts.
            if (interaction_ != null && interaction_.HostageTakerHandle != 0 && interaction_.HostageTakerHandle != Ped.Handle)
            {
                Abort(string.Format(StringTable.AbortOtherTaker(), interaction_.HostageTakerHandle) + StringTable.AbortOtherTakerSuffix());
                return;
            }
            // Clears the victim's damage records so the damage checks in Process react only to
            // damage dealt from now on.
            Function.Call(Hash.CLEAR_PED_LAST_WEAPON_DAMAGE, victim_.Handle);
            Function.Call(Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY, victim_.Handle);
            if (interaction_ != null)
            {
                interaction_.HostageTakerHandle = Ped.Handle;
                interaction_.HostageVictimHandle = victim_ != null && victim_.Exists() ? victim_.Handle : 0;
                DebugUtils.Log(config_, string.Format(StringTable.LogTakerRegistered(), Ped.Handle, interaction_.HostageVictimHandle));
            }
            // The mode must be picked before AnimDict is read, because the dictionary and clips
            // depend on mode_.
            mode_ = HostageController.PickMode(Ped, victim_);
            string dict = AnimDict;
            if (!Function.Call<bool>(Hash.DOES_ANIM_DICT_EXIST, dict))
            {
                Abort(StringTable.AbortMissingDictPrefix() + dict + StringTable.AbortMissingDictSuffix());
                return;
            }
            // Dictionary requests are asynchronous. ProcessAlign waits for the mode dictionary to
            // finish loading before grabbing.
            Function.Call(Hash.REQUEST_ANIM_DICT, dict);
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.AnimDictMove());
            weaponHash_ = Function.Call<uint>(Hash.GET_HASH_KEY, weaponModel_);
            // A firearm the taker already holds overrides the configured model. A zero hash from
            // the model name falls back to the pistol.
            uint held = (uint)(Ped.Weapons?.Current?.Hash ?? WeaponHash.Unarmed);
            if (held != (uint)WeaponHash.Unarmed && WeaponClassifier.IsFirearm((WeaponHash)held))
            {
                weaponHash_ = held;
                DebugUtils.Log(config_, string.Format(StringTable.LogKeepHeldWeapon(), Ped.Handle) + string.Format(StringTable.LogKeepHeldWeaponDetail(), held, weaponModel_));
            }
            else if (weaponHash_ == 0u)
            {
                weaponHash_ = (uint)WeaponHash.Pistol;
                DebugUtils.Log(config_, string.Format(StringTable.LogFallbackPistol(), Ped.Handle, weaponModel_) + StringTable.LogFallbackPistolSuffix());
            }
            Function.Call(Hash.REQUEST_WEAPON_ASSET, weaponHash_, 31, 0);
            Function.Call(Hash.GIVE_WEAPON_TO_PED, Ped.Handle, weaponHash_, 12, false, true);
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, weaponHash_, true);
            Function.Call((Hash)514998932744280688L, Ped.Handle, true, false, false, false);
            // Both peds ignore ambient events from here on, so the game's own reactions do not
            // replace the scripted tasks.
            BlockPermanentEventsForState();
            BlockVictimEvents();
            // Cautious mode skips approach and countdown: the victim is attached and the taker
            // heads for the vehicle at once.
            if (mode_ == HostageController.ReactionMode.Cautious)
            {
                StartCautiousHold();
                SpeakRandom(Ped, PerpGrabLines);
                SpeakRandom(victim_, VictimGrabLines);
                DebugUtils.Log(config_, string.Format(StringTable.LogCautiousStart(), Ped.Handle, victim_.Handle)
                    + string.Format(StringTable.LogCautiousWeapon(), weaponModel_, weaponHash_, HoldPhase)
                    + string.Format(StringTable.LogStartFollow(), FollowSpeed, FollowStopDistance, combatIfNearby_)
                    + string.Format(StringTable.LogStartGang(), gangAware_, GangScanRange));
            }
            else
            {
                // Taker position in the victim's local frame, with +Y ahead of the victim. Local
                // (-0.8, 1.2) is in front, so flankSide_ becomes -1 and flanking starts. Local
                // (0.3, -1.0) goes straight to Align.
                Vector3 local = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS, victim_.Handle, Ped.Position.X, Ped.Position.Y, Ped.Position.Z);
                if (local.Y > FrontThreshold)
                {
                    flankSide_ = local.X >= 0f ? 1f : -1f;
                    flankRetaskAt_ = 0;
                    step_ = HostageStep.Approach;
                    Status = StringTable.StatusFlanking();
                }
                else
                {
                    CreateAligner();
                    step_ = HostageStep.Align;
                    Status = StringTable.StatusAligning();
                }
                DebugUtils.Log(config_, string.Format(StringTable.LogStart(), Ped.Handle, victim_.Handle)
                    + string.Format(StringTable.LogStartVehicle(), vehicle_ != null ? vehicle_.Handle : 0, resolution_)
                    + string.Format(StringTable.LogStartApproach(), weaponModel_, weaponHash_, ApproachStopRange)
                    + string.Format(StringTable.LogStartSeek(), ApproachSeekSpeed, InterpolateCountdown)
                    + string.Format(StringTable.LogStartMoveSpeed(), ApproachMoveSpeed)
                    + string.Format(StringTable.LogStartHoldOffset(), HoldOffset.X, HoldOffset.Y, HoldOffset.Z)
                    + string.Format(StringTable.LogStartPhases(), CountdownStartPhase, PhaseRate, HoldPhase)
                    + string.Format(StringTable.LogStartFollow(), FollowSpeed, FollowStopDistance, combatIfNearby_)
                    + string.Format(StringTable.LogStartGang(), gangAware_, GangScanRange));
            }
            // A missing vehicle is only logged here. StartFollowVehicle later resolves on the spot
            // instead of walking.
            if (vehicle_ == null || !vehicle_.Exists())
            {
                DebugUtils.Log(config_, string.Format(StringTable.LogNoVehicle(), Ped.Handle) + StringTable.LogNoVehicleSuffix());
            }
        }

        /// <summary>
        /// Sets up the hold directly. Collision is switched off both ways before attaching, so the
        /// peds do not push each other apart. The Hold step set here is replaced by Follow, or by
        /// an outcome, when StartFollowVehicle runs.
        /// </summary>
        private void StartCautiousHold()
        {
            Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, victim_.Handle, Ped.Handle, false);
            Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, Ped.Handle, victim_.Handle, false);
            collisionDisabled_ = true;
            AttachVictim();
            Function.Call(Hash.CLEAR_PED_TASKS, victim_.Handle);
            BlockVictimEvents();
            Function.Call(Hash.TASK_PLAY_ANIM, victim_.Handle, AnimDict, VictimClip, 8f, -8f, -1, AnimFlagUpperBodyLoop, 0f, false, false, false);
            Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, AnimDict, PerpClip, 8f, -8f, -1, HoldAnimFlags, 0f, false, false, false);
            step_ = HostageStep.Hold;
            phase_ = HoldPhase;
            holdStarted_ = true;
            UpdateHoldVisuals();
            StartFollowVehicle();
        }

        /// <summary>
        /// Runs once per tick. Taker and victim health checks come before the step switch, so every
        /// step handler can rely on both peds existing.
        /// </summary>
        public override void Process()
        {
            bystanderReactions_.Update();
            if (IsDone)
            {
                return;
            }
            // A ragdolled taker ends the hostage the same way as a dead one. The victim is
            // released with ragdoll enabled.
            bool takerRagdoll = Ped.IsRagdoll || Function.Call<bool>(Hash.IS_PED_RAGDOLL, Ped.Handle);
            if (!IsAlive(Ped) || takerRagdoll)
            {
                DebugUtils.Log(config_, string.Format(StringTable.LogTakerDown(), Ped.Handle, Ped.IsDead, takerRagdoll));
                ReleaseVictim(true, false);
                Finish(StringTable.FinishTakerDown());
                return;
            }
            // The victim is gone, so there is nothing to release and the state aborts instead of
            // finishing.
            if (victim_ == null || !victim_.Exists())
            {
                Abort(StringTable.AbortVictimGone());
                return;
            }

            // Damage counts from a health drop since the last tick or from the engine's damage
            // flags cleared in OnEnter. The baseline is updated every tick, so one hit is reported
            // once by the health test.
            int victimHealth = victim_.Health;
            bool victimDamaged = victimHealth < lastVictimHealth_ || victim_.HasBeenDamagedByAnyWeapon() || Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ANY_PED, victim_.Handle);
            lastVictimHealth_ = victimHealth;

            bool victimRagdoll = victim_.IsRagdoll || Function.Call<bool>(Hash.IS_PED_RAGDOLL, victim_.Handle);
            // Executing and Combat are exempt because the victim is expected to be shot or shoved
            // there. Those handlers deal with death themselves.
            if ((victim_.IsDead || victimRagdoll || victimDamaged) && step_ != HostageStep.Executing && step_ != HostageStep.Combat)
            {
                DebugUtils.Log(config_, string.Format(StringTable.LogVictimNeutralised(), victim_.Handle, victim_.IsDead, victimRagdoll, victimDamaged));
                ReleaseVictim(true, false);
                Function.Call(Hash.SET_PED_TO_RAGDOLL, victim_.Handle, 3000, 5000, 0, false, false, false);
                Finish(string.Format(StringTable.FinishVictimNeutralised(), victim_.IsDead, victimRagdoll, victimDamaged));
                return;
            }
            switch (step_)
            {
                case HostageStep.Approach:
                    ProcessApproach();
                    return;
                case HostageStep.Align:
                    ProcessAlign();
                    return;
                case HostageStep.Countdown:
                    ProcessCountdown();
                    return;
                case HostageStep.Follow:
                    ProcessFollow();
                    return;
                case HostageStep.Hold:
                    ProcessHold();
                    return;
                case HostageStep.Executing:
                    ProcessExecution();
                    return;
                case HostageStep.Escort:
                    ProcessRelease();
                    return;
                case HostageStep.Combat:
                    ProcessCombatRelease();
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// The aligner receives the negated stop range together with the seek, velocity, blend and
        /// move tuning. Its Update reports Moving, Failed or another status when done.
        /// </summary>
        private void CreateAligner()
        {
            aligner_ = new PedAligner(Ped, victim_, -ApproachStopRange, true, ApproachSeekSpeed, ApproachMaxForwardVelocity, true, ApproachBlendIn, 0f, ApproachMoveSpeed, true, false);
        }

        /// <summary>
        /// The flank point is recomputed every tick from the victim's current pose, and the go-to
        /// task is refreshed only every FlankRetaskMs. Reaching the point, or getting behind the
        /// victim, switches to Align.
        /// </summary>
        private void ProcessApproach()
        {
            UpdateVictimFreeze();
            Vector3 flankPoint = victim_.GetOffsetPosition(new Vector3(flankSide_ * FlankSideOffset, FlankBackOffset, 0f));
            Vector3 local = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS, victim_.Handle, Ped.Position.X, Ped.Position.Y, Ped.Position.Z);
            float distance = Ped.Position.DistanceTo(flankPoint);
            if (local.Y < BehindThreshold || distance < FlankArrivalRange)
            {
                CreateAligner();
                step_ = HostageStep.Align;
                DebugUtils.Log(config_, string.Format(StringTable.LogFlankFallback(), Ped.Handle, victim_.Handle)
                    + string.Format(StringTable.LogFlankFallbackDetail(), local.X, local.Y, distance, flankSide_)
                    + StringTable.LogFlankFallbackSuffix());
                return;
            }
            if (Game.GameTime >= flankRetaskAt_)
            {
                flankRetaskAt_ = Game.GameTime + FlankRetaskMs;
                Function.Call(Hash.TASK_GO_TO_COORD_WHILE_AIMING_AT_ENTITY, Ped.Handle, flankPoint.X, flankPoint.Y, flankPoint.Z, victim_.Handle, ApproachMoveSpeed, false, 0.5f, 4f, true, 0, true, 0, -1);
            }
            Status = string.Format(StringTable.StatusFlankingDistance(), distance);
        }

        /// <summary>
        /// Freezes the victim once, when the taker first comes within GrabRange on the ground
        /// plane. The heading is recorded and lookAroundAt_ reset, so the first look happens on the
        /// next update.
        /// </summary>
        private void TryFreezeVictim()
        {
            if (victimFrozen_)
            {
                return;
            }
            if (victim_ == null || !victim_.Exists() || victim_.IsDead)
            {
                return;
            }
            if (FlatDistance(Ped.Position, victim_.Position) > GrabRange)
            {
                return;
            }
            victimFrozen_ = true;
            frozenHeading_ = victim_.Heading;
            lookAroundAt_ = 0;
            BlockVictimEvents();
            Function.Call(Hash.TASK_STAND_STILL, victim_.Handle, -1);
            SpeakRandom(victim_, VictimGrabLines);
            DebugUtils.Log(config_, string.Format(StringTable.LogVictimFrozen(), Ped.Handle, victim_.Handle)
                + string.Format(StringTable.LogVictimFrozenDistance(), FlatDistance(Ped.Position, victim_.Position))
                + string.Format(StringTable.LogVictimFrozenHeading(), victim_.Heading));
        }

        /// <summary>
        /// Before the hold starts, the frozen victim is turned back to the recorded heading every
        /// tick and looks around. After the hold starts, the attachment controls the victim's pose
        /// instead.
        /// </summary>
        private void UpdateVictimFreeze()
        {
            if (!victimFrozen_)
            {
                TryFreezeVictim();
                return;
            }
            if (holdStarted_)
            {
                return;
            }
            if (victim_ == null || !victim_.Exists() || victim_.IsDead)
            {
                return;
            }
            Function.Call(Hash.SET_ENTITY_HEADING, victim_.Handle, frozenHeading_);
            UpdateVictimLook();
        }

        /// <summary>
        /// Looks cycle through armed peds near the victim. With three armed peds and
        /// lookTargetIndex_ at 4 the victim looks at entry 1. With none the victim looks at the
        /// taker.
        /// </summary>
        private void UpdateVictimLook()
        {
            if (Game.GameTime < lookAroundAt_)
            {
                return;
            }
            lookAroundAt_ = Game.GameTime + LookRetaskMs;
            List<Ped> armed = FindArmedPedsNearVictim();
            Ped lookAt = Ped;
            if (armed.Count > 0)
            {
                lookAt = armed[lookTargetIndex_ % armed.Count];
                lookTargetIndex_++;
            }
            if (lookAt == null || !lookAt.Exists())
            {
                return;
            }
            Function.Call(Hash.TASK_LOOK_AT_ENTITY, victim_.Handle, lookAt.Handle, 2300, 2048, 3);
        }

        /// <summary>
        /// Collects living, armed peds other than the taker and the victim within ThreatScanRadius
        /// of the victim, into the shared buffer.
        /// </summary>
        private List<Ped> FindArmedPedsNearVictim()
        {
            nearbyArmedPeds_.Clear();
            foreach (Ped ped in PedQuery.GetNearbyPeds(victim_.Position, ThreatScanRadius))
            {
                if (ped != null && ped.Exists() && !ped.IsDead && ped.Handle != victim_.Handle && ped.Handle != Ped.Handle && Function.Call<bool>(Hash.IS_PED_ARMED, ped.Handle, 7))
                {
                    nearbyArmedPeds_.Add(ped);
                }
            }
            return nearbyArmedPeds_;
        }

        /// <summary>
        /// Grabs only after the aligner stops reporting Moving and the mode's dictionary has
        /// loaded. A Failed status aborts the whole state with the aligner's reason.
        /// </summary>
        private void ProcessAlign()
        {
            if (aligner_ == null)
            {
                Abort(StringTable.AbortNoAligner());
                return;
            }
            UpdateVictimFreeze();
            PedAligner.Status status = aligner_.Update();
            if (status == PedAligner.Status.Failed)
            {
                Abort(StringTable.AbortAlignerFailed() + aligner_.FailureReason);
                return;
            }
            if (status == PedAligner.Status.Moving)
            {
                Status = string.Format(StringTable.StatusAligningDistance(), aligner_.DistanceToSpot);
                return;
            }
            string dict = AnimDict;
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, dict);
                Status = StringTable.StatusLoadingAnims();
                return;
            }
            BeginGrab();
        }

        /// <summary>
        /// Panicked mode goes straight to the attached hold like Cautious. Only Standard reaches
        /// the countdown set-up below, so the standard dictionary and clips used there match
        /// AnimDict.
        /// </summary>
        private void BeginGrab()
        {
            if (mode_ == HostageController.ReactionMode.Panicked)
            {
                SpeakRandom(Ped, PerpGrabLines);
                SpeakRandom(victim_, VictimGrabLines);
                StartCautiousHold();
                Status = StringTable.StatusHolding();
                DebugUtils.Log(config_, string.Format(StringTable.LogPanickedGrab(), Ped.Handle, victim_.Handle) + StringTable.LogPanickedGrabSuffix());
                return;
            }
            step_ = HostageStep.Countdown;
            SpeakRandom(Ped, PerpGrabLines);
            SpeakRandom(victim_, VictimGrabLines);
            // Taking the larger of the two phases means the countdown never starts below
            // HoldPhase. Start 0.6 and hold 0.25 give phase_ 0.6 and a span of 0.35.
            phase_ = Math.Max(CountdownStartPhase, HoldPhase);
            perpAnimStarted_ = false;
            // Victim position in the taker's frame, captured now, so the slide starts exactly
            // where the victim stands.
            countdownStartOffset_ = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS, Ped.Handle, victim_.Position.X, victim_.Position.Y, victim_.Position.Z);
            countdownSpan_ = Math.Max(0.01f, phase_ - HoldPhase);
            Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, victim_.Handle, Ped.Handle, false);
            Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, Ped.Handle, victim_.Handle, false);
            collisionDisabled_ = true;
            Function.Call(Hash.CLEAR_PED_TASKS, victim_.Handle);
            BlockVictimEvents();
            Function.Call(Hash.TASK_PLAY_ANIM, victim_.Handle, StringTable.AnimDictStandard(), StringTable.VictimClipStandard(), 8f, -8f, -1, 1, 0f, false, false, false);
            // An armed victim is registered with the drop registry and then made to drop the
            // weapon before being held.
            WeaponHash victimWeapon = (WeaponHash)Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, victim_.Handle);
            if (victimWeapon != WeaponHash.Unarmed)
            {
                WeaponDropRegistry.Register(victim_, victimWeapon, null);
                Function.Call(Hash.SET_PED_DROPS_WEAPON, victim_.Handle);
                DebugUtils.Log(config_, string.Format(StringTable.LogVictimDisarmed(), victim_.Handle, victimWeapon));
            }
            // The countdown clip is started and then pinned by SetPerpPhase. ProcessCountdown
            // moves it frame by frame instead of letting it play.
            Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, StringTable.AnimDictStandard(), StringTable.CountdownClip(), 8f, -8f, -1, CountdownAnimFlags, 0f, false, false, false);
            SetPerpPhase(phase_);
            holdStarted_ = true;
            Status = StringTable.StatusGrabbing();
            DebugUtils.Log(config_, string.Format(StringTable.LogGrab(), Ped.Handle, victim_.Handle)
                + string.Format(StringTable.LogGrabPose(), aligner_.PoseReport(), phase_, HoldPhase)
                + string.Format(StringTable.LogGrabStartOffset(), countdownStartOffset_.X, countdownStartOffset_.Y, countdownStartOffset_.Z)
                + string.Format(StringTable.LogGrabTargetOffset(), HoldOffset.X, HoldOffset.Y, HoldOffset.Z));
        }

        /// <summary>
        /// Each frame phase_ falls by PhaseRate times the frame time. At rate 0.2 and 16 ms frames
        /// that is 0.0032 per frame, so 0.6 down to 0.25 takes about 109 frames.
        /// </summary>
        private void ProcessCountdown()
        {
            phase_ -= PhaseRate * Game.LastFrameTime;
            // At the end the phase snaps to HoldPhase, the victim is attached at the hold offset,
            // and the hold clip starts. Control then passes to following the vehicle.
            if (phase_ <= HoldPhase + BlendEpsilon)
            {
                phase_ = HoldPhase;
                SetPerpPhase(phase_);
                AttachVictim();
                EnterHold();
                UpdateHoldVisuals();
                StartFollowVehicle();
                return;
            }
            SetPerpPhase(phase_);
            // With interpolation on, the victim is placed along the slide every frame. Otherwise
            // the victim is attached at the hold offset once and stays there.
            if (InterpolateCountdown)
            {
                SlideVictimIntoPlace();
            }
            else if (!victimAttached_)
            {
                AttachVictim();
            }
            UpdatePerpAnim();
            UpdateVictimAnim();
            Status = string.Format(StringTable.StatusCountdown(), phase_);
        }

        /// <summary>
        /// Plays the mode's hold clip, replacing the countdown clip, and sends the first nearby
        /// alert. The caller then moves the step on to Follow.
        /// </summary>
        private void EnterHold()
        {
            step_ = HostageStep.Hold;
            Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, AnimDict, PerpClip, 8f, -8f, -1, HoldAnimFlags, 0f, false, false, false);
            UpdateAlert();
            DebugUtils.Log(config_, string.Format(StringTable.LogHoldEntered(), Ped.Handle, victim_.Handle) + string.Format(StringTable.LogHoldAnim(), PerpClip, HoldAnimFlags));
        }

        /// <summary>
        /// t runs from 0 at the start phase to 1 at HoldPhase. With phase 0.425, hold 0.25 and span
        /// 0.35, t is 0.5 and the victim sits halfway between the captured start offset and
        /// HoldOffset. The victim's heading copies the taker's.
        /// </summary>
        private void SlideVictimIntoPlace()
        {
            float t = 1f - (phase_ - HoldPhase) / countdownSpan_;
            if (t < 0f)
            {
                t = 0f;
            }
            if (t > 1f)
            {
                t = 1f;
            }
            Vector3 target = HoldOffset;
            Vector3 local = new Vector3(countdownStartOffset_.X + (target.X - countdownStartOffset_.X) * t, countdownStartOffset_.Y + (target.Y - countdownStartOffset_.Y) * t, countdownStartOffset_.Z + (target.Z - countdownStartOffset_.Z) * t);
            Vector3 world = Ped.GetOffsetPosition(local);
            Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET, victim_.Handle, world.X, world.Y, world.Z, true, true, false);
            victim_.Heading = Ped.Heading;
        }

        /// <summary>
        /// step_ is set to Follow first, so an outcome chosen inside ResolveAtVehicle can replace
        /// it.
        /// </summary>
        private void StartFollowVehicle()
        {
            step_ = HostageStep.Follow;
            if (vehicle_ == null || !vehicle_.Exists())
            {
                ResolveAtVehicle(StringTable.ReasonNoVehicle());
                return;
            }
            Function.Call(Hash.TASK_GO_TO_ENTITY, Ped.Handle, vehicle_.Handle, -1, FollowStopDistance, FollowSpeed, 0f, 0);
            followingVehicle_ = true;
            Status = StringTable.StatusFollowing();
            DebugUtils.Log(config_, string.Format(StringTable.LogFollowStart(), Ped.Handle, vehicle_.Handle)
                + string.Format(StringTable.LogFollowParams(), FollowSpeed, FollowStopDistance)
                + string.Format(StringTable.LogFollowDistance(), FlatDistance(Ped.Position, vehicle_.Position)));
        }

        /// <summary>
        /// Priority each tick: a queued outcome, an enemy too close, retreating from a threat, then
        /// walking to the vehicle. Only once none of these applies does distance to the vehicle
        /// matter.
        /// </summary>
        private void ProcessFollow()
        {
            UpdateHoldVisuals();
            if (ApplyPendingResolution())
            {
                return;
            }
            if (CheckThreatTooClose())
            {
                return;
            }
            if (RetreatFromThreat())
            {
                return;
            }
            if (vehicle_ == null || !vehicle_.Exists())
            {
                ResolveAtVehicle(StringTable.ReasonVehicleGone());
                return;
            }
            float distance = FlatDistance(Ped.Position, vehicle_.Position);
            // The go-to task is only issued when none is active. After a retreat cleared
            // followingVehicle_, this is where walking resumes.
            if (distance > FollowStopDistance)
            {
                if (!followingVehicle_)
                {
                    Function.Call(Hash.TASK_GO_TO_ENTITY, Ped.Handle, vehicle_.Handle, -1, FollowStopDistance, FollowSpeed, 0f, 0);
                    followingVehicle_ = true;
                    DebugUtils.Log(config_, string.Format(StringTable.LogFollowRetask(), Ped.Handle, vehicle_.Handle)
                        + string.Format(StringTable.LogFollowRetaskDetail(), FollowSpeed, FollowStopDistance, distance)
                        + StringTable.LogFollowRetaskSuffix());
                }
                Status = string.Format(StringTable.StatusFollowDistance(), distance);
                return;
            }
            // The taker is within range but still moving, so the outcome waits until speed drops
            // to 0.5 or below.
            if (Ped.Speed > 0.5f)
            {
                if (!waitingForStopLogged_)
                {
                    waitingForStopLogged_ = true;
                    DebugUtils.Log(config_, string.Format(StringTable.LogWaitStop(), Ped.Handle, victim_.Handle) + string.Format(StringTable.LogWaitStopDetail(), distance, Ped.Speed));
                }
                Status = string.Format(StringTable.StatusWaitStop(), distance);
                return;
            }
            ResolveAtVehicle(string.Format(StringTable.ReasonArrived(), distance));
        }

        /// <summary>
        /// Replaces any go-to with standing still, then branches on the outcome fixed at
        /// construction. None leaves the taker in Hold, where ConsiderResolution or
        /// RequestResolution can decide later.
        /// </summary>
        private void ResolveAtVehicle(string reason)
        {
            if (followingVehicle_)
            {
                Function.Call(Hash.TASK_STAND_STILL, Ped.Handle, -1);
                followingVehicle_ = false;
            }
            DebugUtils.Log(config_, string.Format(StringTable.LogResolve(), Ped.Handle, victim_.Handle) + string.Format(StringTable.LogResolveDetail(), resolution_, reason));
            switch (resolution_)
            {
                case ResolutionKind.Execute:
                    BeginExecution();
                    return;
                case ResolutionKind.Release:
                    BeginRelease();
                    return;
                case ResolutionKind.Shove:
                    BeginCombatRelease();
                    return;
                default:
                    step_ = HostageStep.Hold;
                    Status = StringTable.StatusHoldingVictim();
                    return;
            }
        }

        /// <summary>
        /// UpdateSpeech runs before ApplyPendingResolution, so an outcome rolled by
        /// ConsiderResolution during the speech update takes effect in the same tick.
        /// </summary>
        private void ProcessHold()
        {
            UpdateHoldVisuals();
            UpdateSpeech();
            if (ApplyPendingResolution())
            {
                return;
            }
            if (CheckThreatTooClose())
            {
                return;
            }
            if (CheckCombatEscalation())
            {
                return;
            }
            if (RetreatFromThreat())
            {
                return;
            }
            Status = StringTable.StatusHoldingVictim();
        }

        /// <summary>
        /// Gang-aware takers execute the victim when the nearest enemy is within CloseThreatRange
        /// on the ground plane. A queued outcome takes priority and blocks this check.
        /// </summary>
        private bool CheckThreatTooClose()
        {
            if (!gangAware_)
            {
                return false;
            }
            if (step_ == HostageStep.Executing || step_ == HostageStep.Escort || step_ == HostageStep.Combat)
            {
                return false;
            }
            if (pendingResolution_.HasValue)
            {
                return false;
            }
            Ped threat = FindNearestThreat();
            if (threat == null)
            {
                return false;
            }
            float distance = FlatDistance(Ped.Position, threat.Position);
            if (distance > CloseThreatRange)
            {
                return false;
            }
            DebugUtils.Log(config_, string.Format(StringTable.LogThreatClose(), Ped.Handle, victim_.Handle, threat.Handle) + string.Format(StringTable.LogThreatCloseDetail(), distance, CloseThreatRange));
            StopRetreat();
            BeginExecution();
            return true;
        }

        /// <summary>
        /// Gang-aware takers execute once the Interaction has ever been in combat, unless an
        /// outcome is already queued.
        /// </summary>
        private bool CheckCombatEscalation()
        {
            if (!gangAware_)
            {
                return false;
            }
            if (step_ == HostageStep.Executing || step_ == HostageStep.Escort || step_ == HostageStep.Combat)
            {
                return false;
            }
            if (pendingResolution_.HasValue)
            {
                return false;
            }
            if (interaction_ == null || !interaction_.EverInCombat)
            {
                return false;
            }
            DebugUtils.Log(config_, string.Format(StringTable.LogCombatEscalation(), Ped.Handle, victim_.Handle));
            StopRetreat();
            BeginExecution();
            return true;
        }

        /// <summary>
        /// Consumes the queued outcome before acting, so it applies once. Any retreat is stopped
        /// first, and None drops back to Hold.
        /// </summary>
        private bool ApplyPendingResolution()
        {
            if (!pendingResolution_.HasValue)
            {
                return false;
            }
            ResolutionKind resolution = pendingResolution_.Value;
            pendingResolution_ = null;
            StopRetreat();
            if (resolution == ResolutionKind.Execute)
            {
                BeginExecution();
                return true;
            }
            if (resolution == ResolutionKind.Release)
            {
                BeginRelease();
                return true;
            }
            if (resolution == ResolutionKind.Shove)
            {
                BeginCombatRelease();
                return true;
            }
            step_ = HostageStep.Hold;
            return true;
        }

        /// <summary>
        /// Returns true while a threat drives the taker, so the caller skips its own movement. It
        /// keeps the current retreat until the taker is within 0.5 m of the target, then waits out
        /// the retask interval for the same threat. A new threat is re-tasked at once.
        /// </summary>
        private bool RetreatFromThreat()
        {
            if (!combatIfNearby_)
            {
                StopRetreat();
                return false;
            }
            Ped threat = FindNearestThreat();
            if (threat == null)
            {
                StopRetreat();
                return false;
            }
            float distance = FlatDistance(Ped.Position, threat.Position);
            Status = string.Format(StringTable.StatusThreatRetreat(), threat.Handle, distance);
            // Both switches must be on for the taker to turn toward the threat and play the walk
            // clip while retreating.
            if (RetreatTurnEnabled && RetreatFacingThreat)
            {
                TurnTowards(threat);
                PlayRetreatWalk();
            }
            if (threatPed_ == threat && retreating_)
            {
                if (FlatDistance(Ped.Position, retreatTarget_) > 0.5f)
                {
                    return true;
                }
                retreating_ = false;
            }
            if (Game.GameTime < nextRetreatAt_ && threatPed_ == threat)
            {
                return true;
            }
            nextRetreatAt_ = Game.GameTime + RetreatRetaskMs;
            bool newThreat = threatPed_ != threat;
            threatPed_ = threat;
            // Flat direction away from the threat. If the two positions coincide, the taker's own
            // backward direction is used with unit length.
            Vector3 away = Ped.Position - threat.Position;
            away.Z = 0f;
            float length = away.Length();
            if (length < 0.01f)
            {
                away = Ped.ForwardVector * -1f;
                length = 1f;
            }
            Vector3 target = FindRetreatPoint(away / length);
            retreatTarget_ = target;
            retreating_ = true;
            float headingToThreat = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, threat.Position.X - Ped.Position.X, threat.Position.Y - Ped.Position.Y);
            float headingAway = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, away.X, away.Y);
            // The final heading either faces the threat or faces away from it, depending on
            // RetreatFacingThreat. Issuing this task ends any vehicle go-to, hence the flag reset.
            float heading = RetreatFacingThreat ? headingToThreat : headingAway;
            Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, Ped.Handle, target.X, target.Y, target.Z, RetreatSpeed, -1, heading, 0.1f);
            followingVehicle_ = false;
            if (newThreat)
            {
                DebugUtils.Log(config_, string.Format(StringTable.LogRetreat(), Ped.Handle, threat.Handle)
                    + string.Format(StringTable.LogRetreatDetail(), distance, ThreatDetectRange, RetreatDistance)
                    + string.Format(StringTable.LogRetreatFlags(), RetreatFacingThreat, RetreatTurnEnabled));
            }
            return true;
        }

        /// <summary>
        /// Tries RetreatAngles in order, keeping the first direction whose chest-height ray hits no
        /// map geometry. With RetreatDistance 3 each ray is 3.6 m long. If every direction is
        /// blocked, the point straight away is used anyway.
        /// </summary>
        private Vector3 FindRetreatPoint(Vector3 direction)
        {
            float distance = RetreatDistance;
            Vector3 origin = Ped.Position + new Vector3(0f, 0f, ChestHeight);
            for (int i = 0; i < RetreatAngles.Length; i++)
            {
                float angle = RetreatAngles[i];
                Vector3 candidateDirection = angle == 0f ? direction : RotateAroundZ(direction, angle);
                Vector3 candidate = Ped.Position + candidateDirection * distance;
                Vector3 probeEnd = origin + candidateDirection * (distance + ChestHeight);
                if (!World.Raycast(origin, probeEnd, IntersectFlags.Map, Ped).DidHit)
                {
                    if (i > 0)
                    {
                        DebugUtils.Log(config_, string.Format(StringTable.LogRetreatAngle(), Ped.Handle) + string.Format(StringTable.LogRetreatAngleDetail(), angle));
                    }
                    return candidate;
                }
            }
            DebugUtils.Log(config_, string.Format(StringTable.LogRetreatBlocked(), Ped.Handle) + string.Format(StringTable.LogRetreatBlockedDetail(), RetreatAngles.Length, distance));
            return Ped.Position + direction * distance;
        }

        /// <summary>
        /// Rotates in the XY plane and keeps Z. Rotating (1, 0, 0) by 90 degrees gives (0, 1, 0).
        /// </summary>
        private static Vector3 RotateAroundZ(Vector3 direction, float degrees)
        {
            double radians = degrees * Math.PI / 180d;
            float cos = (float)Math.Cos(radians);
            float sin = (float)Math.Sin(radians);
            return new Vector3(direction.X * cos - direction.Y * sin, direction.X * sin + direction.Y * cos, direction.Z);
        }

        /// <summary>
        /// Wraps the heading difference into [-180, 180] and caps it at TurnRateDegrees per second.
        /// From 350 toward 10 the difference is +20, and at 90 degrees per second with 0.05 s
        /// frames the heading moves to 354.5.
        /// </summary>
        private void TurnTowards(Ped target)
        {
            float desired = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, target.Position.X - Ped.Position.X, target.Position.Y - Ped.Position.Y);
            float current = Ped.Heading;
            float delta = desired - current;
            while (delta > 180f)
            {
                delta -= 360f;
            }
            while (delta < -180f)
            {
                delta += 360f;
            }
            float maxStep = TurnRateDegrees * Game.LastFrameTime;
            if (Math.Abs(delta) > maxStep)
            {
                delta = Math.Sign(delta) * maxStep;
            }
            Ped.Heading = current + delta;
        }

        /// <summary>
        /// Starts the walk clip if it is not playing, then sets its speed to the negated
        /// RetreatAnimRate on every call.
        /// </summary>
        private void PlayRetreatWalk()
        {
            if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, StringTable.AnimDictMove(), StringTable.AnimClipWalk(), 3))
            {
                Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, StringTable.AnimDictMove(), StringTable.AnimClipWalk(), 4f, -4f, -1, 1, 0f, false, false, false);
                pedWalkAnimActive_ = true;
                UpdatePerpAnim();
            }
            Function.Call(Hash.SET_ENTITY_ANIM_SPEED, Ped.Handle, StringTable.AnimDictMove(), StringTable.AnimClipWalk(), -RetreatAnimRate);
        }

        /// <summary>
        /// The walk clip is stopped whenever it was started. Logging and clearing the threat happen
        /// only when a threat was actually tracked.
        /// </summary>
        private void StopRetreat()
        {
            if (pedWalkAnimActive_)
            {
                Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, StringTable.AnimDictMove(), StringTable.AnimClipWalk(), -4f);
                pedWalkAnimActive_ = false;
            }
            if (threatPed_ == null)
            {
                return;
            }
            DebugUtils.Log(config_, string.Format(StringTable.LogRetreatEnded(), Ped.Handle) + string.Format(StringTable.LogRetreatEndedThreat(), threatPed_.Handle));
            threatPed_ = null;
            retreating_ = false;
        }

        /// <summary>
        /// Returns the closest living ped within range on the ground plane, skipping taker, victim
        /// and excluded handles. With an Interaction present, peds on the taker's own team side are
        /// skipped too. Without one, any ped qualifies.
        /// </summary>
        private Ped FindNearestThreat()
        {
            bool hasThreat = threatPed_ != null && threatPed_.Exists() && !threatPed_.IsDead;
            float range = ThreatDetectRange + (hasThreat ? RetargetHysteresis : 0f);
            Ped[] peds = PedQuery.GetNearbyPeds(Ped.Position, range);
            if (peds == null)
            {
                return null;
            }
            bool takerTeamA = interaction_ != null && interaction_.IsHandleTeamA(Ped.Handle);
            Ped nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (Ped ped in peds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.Handle == Ped.Handle || ped.Handle == victim_.Handle)
                {
                    continue;
                }
                if (excludedHandles_ != null && excludedHandles_.Contains(ped.Handle))
                {
                    continue;
                }
                if (interaction_ != null && interaction_.IsHandleTeamA(ped.Handle) == takerTeamA)
                {
                    continue;
                }
                float distance = FlatDistance(Ped.Position, ped.Position);
                if (distance > range || distance >= nearestDistance)
                {
                    continue;
                }
                nearest = ped;
                nearestDistance = distance;
            }
            return nearest;
        }

        /// <summary>
        /// Acts only when the tuned index changes. An out-of-range index is logged once and
        /// remembered. A held firearm is kept. Otherwise the chosen pistol is given and equipped,
        /// and the previous weapon asset is released.
        /// </summary>
        private void UpdatePistolSelection()
        {
            int index = PistolIndex;
            if (index == pistolIndex_)
            {
                return;
            }
            if (index < 0 || index >= InteractV.Data.WeaponData.Pistols.Count)
            {
                DebugUtils.Log(config_, string.Format(StringTable.LogPistolIndexInvalid(), Ped.Handle, index) + string.Format(StringTable.LogPistolIndexRange(), InteractV.Data.WeaponData.Pistols.Count - 1));
                pistolIndex_ = index;
                return;
            }
            uint held = (uint)(Ped.Weapons?.Current?.Hash ?? WeaponHash.Unarmed);
            if (held != (uint)WeaponHash.Unarmed && WeaponClassifier.IsFirearm((WeaponHash)held))
            {
                pistolIndex_ = index;
                DebugUtils.Log(config_, string.Format(StringTable.LogPistolKeepHeld(), Ped.Handle) + string.Format(StringTable.LogPistolKeepHeldDetail(), held, index));
                return;
            }
            uint previous = weaponHash_;
            pistolIndex_ = index;
            weaponHash_ = (uint)InteractV.Data.WeaponData.Pistols[index];
            Function.Call(Hash.REQUEST_WEAPON_ASSET, weaponHash_, 31, 0);
            Function.Call(Hash.GIVE_WEAPON_TO_PED, Ped.Handle, weaponHash_, 12, false, true);
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, weaponHash_, true);
            Function.Call((Hash)514998932744280688L, Ped.Handle, true, false, false, false);
            if (previous != 0u && previous != weaponHash_)
            {
                Function.Call(Hash.REMOVE_WEAPON_ASSET, previous);
            }
            DebugUtils.Log(config_, string.Format(StringTable.LogPistolChanged(), Ped.Handle, index, weaponHash_));
        }

        /// <summary>
        /// Speech slots come at random intervals. With a tuned minimum 3000 and maximum 3200, the
        /// maximum becomes 3500 and the next slot falls 3000 to 3499 ms later. The first call only
        /// schedules.
        /// </summary>
        private void UpdateSpeech()
        {
            if (Game.GameTime < nextSpeechAt_)
            {
                return;
            }
            bool firstTick = nextSpeechAt_ == 0;
            int minMs = SpeechMinIntervalMs;
            int maxMs = Math.Max(minMs + 500, SpeechMaxIntervalMs);
            nextSpeechAt_ = Game.GameTime + random_.Next(minMs, maxMs);
            if (firstTick)
            {
                return;
            }
            if (SpeechEnabled)
            {
                // Each slot gives an even chance of a taker threat or a victim plea.
                if (random_.Next(2) == 0)
                {
                    SpeakRandom(Ped, PerpThreatLines);
                }
                else
                {
                    SpeakRandom(victim_, VictimPleadLines);
                }
            }
            else if (!speechDisabledLogged_)
            {
                speechDisabledLogged_ = true;
                DebugUtils.Log(config_, string.Format(StringTable.LogSpeechDisabled(), Ped.Handle, victim_.Handle));
            }
            // Counted whether or not speech is enabled, so disabling speech does not stop outcomes
            // from being rolled.
            holdTicks_++;
            ConsiderResolution();
        }

        /// <summary>
        /// Only rolls in Hold and after MinTicksBeforeDecision slots. The gang path decides every
        /// time: chance 30 sends rolls 0 to 29 to Release and 30 to 99 to Execute. The other path
        /// only ever queues Release, on rolls below the chance, and otherwise keeps holding.
        /// </summary>
        private void ConsiderResolution()
        {
            if (step_ != HostageStep.Hold)
            {
                return;
            }
            if (holdTicks_ < MinTicksBeforeDecision)
            {
                return;
            }
            float releaseChance;
            if (gangAware_)
            {
                int backup = CountGangBackup();
                bool hasBackup = backup > 0;
                if (!lastGangBackup_.HasValue || lastGangBackup_.Value != hasBackup)
                {
                    lastGangBackup_ = hasBackup;
                    DebugUtils.Log(config_, string.Format(StringTable.LogGangBackup(), Ped.Handle, victim_.Handle) + string.Format(StringTable.LogGangBackupDetail(), hasBackup, backup, GangScanRange));
                }
                float chance = Math.Max(0f, Math.Min(100f, ReleaseChancePercent));
                int roll = random_.Next(100);
                ResolutionKind kind = roll < chance ? ResolutionKind.Release : ResolutionKind.Execute;
                DebugUtils.Log(config_, string.Format(StringTable.LogGangDecision(), Ped.Handle, hasBackup, holdTicks_, roll) + string.Format(StringTable.LogGangDecisionDetail(), chance, kind));
                RequestResolution(kind);
                return;
            }
            releaseChance = ReleaseChancePercent;
            if (releaseChance <= 0f || random_.Next(100) >= releaseChance)
            {
                return;
            }
            DebugUtils.Log(config_, string.Format(StringTable.LogReleaseRoll(), Ped.Handle, releaseChance, holdTicks_));
            RequestResolution(ResolutionKind.Release);
        }

        /// <summary>
        /// Counts living peds of the taker's gang within GangScanRange, excluding taker and victim.
        /// A taker with no gang has zero backup.
        /// </summary>
        private int CountGangBackup()
        {
            if (!IsAlive(Ped) || config_ == null)
            {
                return 0;
            }
            GangId gang = PedQuery.GetGang(config_, Ped);
            if (gang == GangId.None)
            {
                return 0;
            }
            Ped[] peds = PedQuery.GetNearbyPeds(Ped.Position, GangScanRange);
            if (peds == null || peds.Length == 0)
            {
                return 0;
            }
            int count = 0;
            foreach (Ped ped in peds)
            {
                if (!IsAlive(ped) || ped.Handle == Ped.Handle)
                {
                    continue;
                }
                if (victim_ != null && ped.Handle == victim_.Handle)
                {
                    continue;
                }
                if (ped.Position.DistanceTo(Ped.Position) > GangScanRange)
                {
                    continue;
                }
                if (PedQuery.GetGang(config_, ped) == gang)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Picks a random line and plays it with the shared speech parameters. It does nothing when
        /// speech is off, the ped is unusable or the list is empty.
        /// </summary>
        private void SpeakRandom(Ped ped, string[] lines)
        {
            if (!SpeechEnabled)
            {
                return;
            }
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }
            if (lines == null || lines.Length == 0)
            {
                return;
            }
            string line = lines[random_.Next(lines.Length)];
            PedSpeech.PlaySpeech(ped, line, StringTable.SpeechParams());
            DebugUtils.Log(config_, string.Format(StringTable.LogSpeech(), ped.Handle, line));
        }

        /// <summary>
        /// Alerts nearby peds every AlertIntervalMs. Each alert lasts one second longer than the
        /// interval, so consecutive alerts overlap rather than leave gaps.
        /// </summary>
        private void UpdateAlert()
        {
            if (Game.GameTime < nextAlertAt_)
            {
                return;
            }
            int interval = AlertIntervalMs;
            nextAlertAt_ = Game.GameTime + interval;
            PedQuery.AlertNearby(AlertMode, Ped, interval + 1000);
        }

        /// <summary>
        /// Sets the standoff score to 0, adds the execution score and records the taker as the
        /// aggressor. The camera offset for this execution is fixed here, and the first shot waits
        /// FirstShotDelayMs.
        /// </summary>
        private void BeginExecution()
        {
            step_ = HostageStep.Executing;
            if (interaction_ != null)
            {
                interaction_.SetScore(StringTable.ScoreStandoff(), 0f, 1f);
                interaction_.HostageStandoffUntil = 0;
                interaction_.AddScore(StringTable.ScoreExecution(), 100f, 100f);
                interaction_.ExecutionAggressorHandle = Ped.Handle;
                DebugUtils.Log(config_, string.Format(StringTable.LogExecutionStart(), Ped.Handle, victim_.Handle) + StringTable.LogExecutionStartSuffix());
            }
            SpeakRandom(victim_, VictimExecutionLines);
            SpeakRandom(Ped, PerpExecutionLines);
            int choice = (int)Math.Round((double)StateTuning.Get(StringTable.KeyCameraOffsetChoice()));
            if (choice == 1)
            {
                randomCameraOffset_ = PositionHelper.CameraOffsetLow;
            }
            else if (choice == 2)
            {
                randomCameraOffset_ = random_.Next(2) == 0 ? PositionHelper.CameraOffsetBack : PositionHelper.CameraOffsetLow;
            }
            else
            {
                randomCameraOffset_ = PositionHelper.CameraOffsetBack;
            }
            nextShotAt_ = Game.GameTime + FirstShotDelayMs;
            Status = StringTable.StatusExecuting();
        }

        /// <summary>
        /// Fires the bystander reaction once per state, whichever outcome reaches it first.
        /// </summary>
        private void TriggerBystanderReaction()
        {
            if (bystanderReactionTriggered_)
            {
                return;
            }
            bystanderReactionTriggered_ = true;
            bystanderReactions_.TriggerReaction(victim_, Ped, 108, 25f);
        }

        /// <summary>
        /// Fires at the resolved target every ShotIntervalMs until the victim dies. Once dead, the
        /// victim is released, one last shot is aimed at the head, bystanders react and the state
        /// finishes.
        /// </summary>
        private void ProcessExecution()
        {
            UpdateHoldVisuals();
            Vector3 target;
            string placement;
            if (victim_.IsDead)
            {
                ReleaseVictim(true, false);
                if (Ped != null && Ped.Exists())
                {
                    Vector3 head = PositionHelper.GetHeadPosition(victim_);
                    Function.Call(Hash.SET_PED_SHOOTS_AT_COORD, Ped.Handle, head.X, head.Y, head.Z, false);
                }
                TriggerBystanderReaction();
                Finish(string.Format(StringTable.FinishExecuted(), shotsFired_));
                return;
            }
            if (Game.GameTime < nextShotAt_)
            {
                return;
            }
            // The target starts from the victim's head and is shifted by the tuned placement mode,
            // execution offset and values. The placement text is kept for the log.
            target = PositionHelper.ResolveTargetPosition(victim_, PositionHelper.GetHeadPosition(victim_), PlacementModeSetting, EffectiveExecutionOffset, PlacementValueA, PlacementValueB, Ped, out placement);
            Function.Call(Hash.SET_PED_SHOOTS_AT_COORD, Ped.Handle, target.X, target.Y, target.Z, true);
            ApplyImpactEffects(target);
            shotsFired_++;
            nextShotAt_ = Game.GameTime + ShotIntervalMs;
            DebugUtils.Log(config_, string.Format(StringTable.LogShot(), Ped.Handle, victim_.Handle, shotsFired_)
                + string.Format(StringTable.LogShotTarget(), target.X, target.Y, target.Z, placement, weaponHash_)
                + string.Format(StringTable.LogShotArmed(), Function.Call<bool>(Hash.IS_PED_ARMED, Ped.Handle, 7), requiredShots_)
                + string.Format(StringTable.LogShotHealth(), victim_.Health));
        }

        /// <summary>
        /// Releases the victim at once and starts the victim's success clip, either now or after
        /// VictimSuccessDelayMs. ProcessCombatRelease then shoves and attacks the victim. Only
        /// Standard mode replays the countdown clip to blend back up.
        /// </summary>
        private void BeginCombatRelease()
        {
            step_ = HostageStep.Combat;
            if (interaction_ != null)
            {
                interaction_.SetScore(StringTable.ScoreStandoff(), 0f, 1f);
                interaction_.HostageStandoffUntil = 0;
                interaction_.AddScore(StringTable.ScoreExecution(), 100f, 100f);
            }
            SpeakRandom(victim_, VictimExecutionLines);
            SpeakRandom(Ped, PerpExecutionLines);
            phase_ = HoldPhase;
            perpAnimStarted_ = false;
            victimSuccessAt_ = Game.GameTime + VictimSuccessDelayMs;
            victimSuccessPlayed_ = VictimSuccessDelayMs <= 0;
            ReleaseVictim(true, victimSuccessPlayed_);
            StopRetreat();
            handedOff_ = true;
            if (mode_ == HostageController.ReactionMode.Standard)
            {
                Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, StringTable.AnimDictStandard(), StringTable.CountdownClip(), 8f, -8f, -1, CountdownAnimFlags, 0f, false, false, false);
                SetPerpPhase(phase_);
            }
            victimShoved_ = false;
            combatStarted_ = false;
            Status = StringTable.StatusCombatRelease();
            DebugUtils.Log(config_, string.Format(StringTable.LogCombatRelease(), Ped.Handle, victim_.Handle) + string.Format(StringTable.LogCombatReleasePhases(), HoldPhase, ReleasePhase));
        }

        /// <summary>
        /// Works in two parts. Until the shove, the phase blends toward ReleasePhase and the shove
        /// waits for the success clip. After it, combat against the victim starts once, and the
        /// state ends only when the victim dies or disappears.
        /// </summary>
        private void ProcessCombatRelease()
        {
            if (!victimSuccessPlayed_ && Game.GameTime >= victimSuccessAt_)
            {
                PlayVictimSuccess();
            }
            if (!victimShoved_)
            {
                if (victim_ == null || !victim_.Exists())
                {
                    Finish(StringTable.FinishVictimGone());
                    return;
                }
                if (victim_.IsDead)
                {
                    TriggerBystanderReaction();
                    Finish(StringTable.FinishVictimDied());
                    return;
                }
                float releasePhase = ReleasePhase;
                if (phase_ < releasePhase - BlendEpsilon)
                {
                    phase_ = Math.Min(phase_ + PhaseRate * Game.LastFrameTime, releasePhase);
                    SetPerpPhase(phase_);
                    UpdatePerpAnim();
                }
                if (!victimSuccessPlayed_)
                {
                    Status = string.Format(StringTable.StatusWaitingSuccess(), VictimSuccessDelayMs);
                    return;
                }
                // The push points from taker to victim. When they are within 0.1 m the push falls
                // back to world +Y.
                Vector3 push = victim_.Position - Ped.Position;
                if (push.Length() > 0.1f)
                {
                    push.Normalize();
                }
                else
                {
                    push = new Vector3(0f, 1f, 0f);
                }
                Function.Call(Hash.SET_PED_TO_RAGDOLL_WITH_FALL, victim_.Handle, 1000, 1500, 0, push.X, push.Y, push.Z, 1.5f, 0f, 0f, 0f, 0f, 0f, 0f);
                victimShoved_ = true;
                DebugUtils.Log(config_, string.Format(StringTable.LogVictimShoved(), Ped.Handle, victim_.Handle));
                return;
            }
            if (victim_.IsDead)
            {
                TriggerBystanderReaction();
                Finish(string.Format(StringTable.FinishVictimKilled(), shotsFired_));
                return;
            }
            if (victim_ == null || !victim_.Exists())
            {
                Finish(StringTable.FinishVictimLost());
                return;
            }
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                return;
            }
            if (combatStarted_)
            {
                return;
            }
            combatStarted_ = true;
            Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, StringTable.AnimDictStandard(), StringTable.CountdownClip(), -4f);
            Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, AnimDict, PerpClip, -4f);
            PedUtils.TaskCombatPed(config_, Ped, victim_, 16, StringTable.CombatReasonTag(), StringTable.CombatReasonDetail());
            DebugUtils.Log(config_, string.Format(StringTable.LogCombatStarted(), Ped.Handle, victim_.Handle));
        }

        /// <summary>
        /// Extra hit effects on the victim, used only when the impact-effects switch is on. The
        /// decal goes just above the ground under the shot target, or at the victim's height when
        /// no ground is found.
        /// </summary>
        private void ApplyImpactEffects(Vector3 target)
        {
            if (victim_ == null || !victim_.Exists())
            {
                return;
            }
            if (StateTuning.Get(StringTable.KeyImpactEffects()) < 0.5f)
            {
                return;
            }
            Function.Call(unchecked((Hash)(-9119954714307594949L)), victim_.Handle, 0, 100f, 100f, 0);
            Function.Call((Hash)4142248062138081155L, victim_.Handle, 1, 0f, 0f, 0f, 1f, 1f, 0, true, StringTable.ImpactDamageTag());
            Function.Call(unchecked((Hash)(-8937428522558383578L)), victim_.Handle, 3, 0f, 0f, 0f, StringTable.ImpactDamageTag());
            float groundZ = target.Z;
            OutputArgument groundOut = new OutputArgument();
            if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, target.X, target.Y, target.Z, groundOut, false))
            {
                groundZ = groundOut.GetResult<float>();
            }
            else
            {
                groundZ = victim_.Position.Z;
            }
            Function.Call(Hash.ADD_DECAL, 1010, target.X, target.Y, groundZ + 0.02f, 0f, 0f, -1f, 0f, 1f, 0f, 1.4f, 1.4f, 0.9f, 0f, 0f, 0.9f, -1, 0, 0, 0);
        }

        /// <summary>
        /// Returns the taker's current weapon entity, or null when there is none.
        /// </summary>
        private Entity GetWeaponEntity()
        {
            int handle = Function.Call<int>(Hash.GET_CURRENT_PED_WEAPON_ENTITY_INDEX, Ped.Handle);
            Entity weapon = handle != 0 ? Entity.FromHandle(handle) : null;
            if (weapon == null || !weapon.Exists())
            {
                return null;
            }
            return weapon;
        }

        /// <summary>
        /// Moves the origin 0.1 m toward the target, so a marker drawn from it starts just ahead of
        /// the muzzle. Targets within 0.2 m keep the raw origin to avoid a near-zero direction.
        /// </summary>
        private Vector3 GetMuzzleAimOrigin(Vector3 target)
        {
            Entity weapon = GetWeaponEntity();
            Vector3 origin = weapon != null ? weapon.Position : Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS, Ped.Handle, BoneRightHand, 0.12f, 0.02f, 0f);
            Vector3 toTarget = target - origin;
            float length = toTarget.Length();
            if (!(length > 0.2f))
            {
                return origin;
            }
            return origin + toTarget / length * 0.1f;
        }

        /// <summary>
        /// The flag is set before the alive check, so the success clip is attempted only once even
        /// if the victim has died.
        /// </summary>
        private void PlayVictimSuccess()
        {
            victimSuccessPlayed_ = true;
            if (!IsAlive(victim_))
            {
                return;
            }
            Function.Call(Hash.TASK_PLAY_ANIM, victim_.Handle, StringTable.AnimDictStandard(), StringTable.VictimSuccessClip(), 8f, -8f, -1, 0, 0f, false, false, false);
            DebugUtils.Log(config_, string.Format(StringTable.LogVictimSuccess(), victim_.Handle, StringTable.VictimSuccessClip()) + string.Format(StringTable.LogVictimSuccessDelay(), VictimSuccessDelayMs));
        }

        /// <summary>
        /// Opens a 7 s standoff window on the Interaction. Cautious and Panicked takers let go at
        /// once and switch to a BystanderReaction when this state is current, or finish otherwise.
        /// Standard takers enter Escort and blend the countdown clip back up.
        /// </summary>
        private void BeginRelease()
        {
            if (interaction_ != null)
            {
                interaction_.SetScore(StringTable.ScoreStandoff(), 1f, 1f);
                interaction_.HostageStandoffUntil = Game.GameTime + 7000;
                DebugUtils.Log(config_, string.Format(StringTable.LogStandoff(), Ped.Handle, victim_.Handle) + string.Format(StringTable.LogStandoffUntil(), interaction_.HostageStandoffUntil));
            }
            if (mode_ != HostageController.ReactionMode.Standard)
            {
                ReleaseVictim(true, false);
                StopRetreat();
                PedStateMachine machine = PedStateRegistry.GetStateMachine(Ped);
                bool isCurrent = machine != null && ReferenceEquals(machine.CurrentState, this);
                DebugUtils.Log(config_, string.Format(StringTable.LogHandOff(), Ped.Handle, victim_.Handle, mode_) + string.Format(StringTable.LogHandOffDetail(), isCurrent));
                if (isCurrent)
                {
                    handedOff_ = true;
                    machine.SetState(new BystanderReaction(Ped, 0, victim_, config_, true));
                    IsDone = true;
                    return;
                }
                Finish(StringTable.FinishReleasedNoMachine());
                return;
            }
            step_ = HostageStep.Escort;
            phase_ = HoldPhase;
            perpAnimStarted_ = false;
            victimSuccessAt_ = Game.GameTime + VictimSuccessDelayMs;
            victimSuccessPlayed_ = VictimSuccessDelayMs <= 0;
            ReleaseVictim(true, victimSuccessPlayed_);
            StopRetreat();
            Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, StringTable.AnimDictStandard(), StringTable.CountdownClip(), 8f, -8f, -1, CountdownAnimFlags, 0f, false, false, false);
            SetPerpPhase(phase_);
            Status = StringTable.StatusReleasing();
            DebugUtils.Log(config_, string.Format(StringTable.LogRelease(), Ped.Handle, victim_.Handle) + string.Format(StringTable.LogReleasePhases(), HoldPhase, ReleasePhase));
        }

        /// <summary>
        /// Raises the phase toward ReleasePhase each frame. Once there, and after the success clip,
        /// the taker either hands off to a BystanderReaction, marks the victim for a shove and
        /// finishes, or targets the nearest threat (else the victim) when CombatAfterRelease is on.
        /// </summary>
        private void ProcessRelease()
        {
            if (!victimSuccessPlayed_ && Game.GameTime >= victimSuccessAt_)
            {
                PlayVictimSuccess();
            }
            float releasePhase = ReleasePhase;
            phase_ += PhaseRate * Game.LastFrameTime;
            if (phase_ >= releasePhase - BlendEpsilon)
            {
                phase_ = releasePhase;
                SetPerpPhase(phase_);
                if (!victimSuccessPlayed_)
                {
                    Status = string.Format(StringTable.StatusWaitingSuccess(), VictimSuccessDelayMs);
                    return;
                }
                Ped target;
                if (!CombatAfterRelease)
                {
                    PedStateMachine machine = PedStateRegistry.GetStateMachine(Ped);
                    if (machine != null && ReferenceEquals(machine.CurrentState, this) && victim_ != null && victim_.Exists() && !victim_.IsDead)
                    {
                        handedOff_ = true;
                        machine.SetState(new BystanderReaction(Ped, 0, victim_, config_, true));
                        IsDone = true;
                        return;
                    }
                    handedOff_ = true;
                    MarkVictimForShove();
                    Finish(string.Format(StringTable.FinishReleased(), releasePhase));
                    return;
                }
                target = FindNearestThreat() ?? victim_;
                Function.Call(unchecked((Hash)(-7254248491340026029L)), Ped.Handle, target.Handle, -1, false);
                handedOff_ = true;
                Finish(string.Format(StringTable.FinishReleasedCombat(), releasePhase, target.Handle));
                return;
            }
            SetPerpPhase(phase_);
            UpdatePerpAnim();
            Status = string.Format(StringTable.StatusReleasePhase(), phase_);
        }

        /// <summary>
        /// Per-tick upkeep for attached steps. It keeps the victim attached, refreshes alerts and
        /// pistol choice, draws the aim marker, keeps both clips and the victim's walk running, and
        /// logs diagnostics. A dead or missing victim skips all of it.
        /// </summary>
        private void UpdateHoldVisuals()
        {
            if (!IsAlive(victim_))
            {
                return;
            }
            KeepVictimAttached();
            UpdateAlert();
            UpdatePistolSelection();
            DrawAimDebug();
            UpdatePerpAnim();
            UpdateVictimAnim();
            UpdateVictimWalk();
            LogDiagnostics();
        }

        /// <summary>
        /// Shows the predicted shot target and a subtitle describing placement and camera choice.
        /// It runs only for the hostage interaction, a forced controller or the aim-debug switch,
        /// and only in Hold, Follow or Executing.
        /// </summary>
        private void DrawAimDebug()
        {
            bool enabled = interaction_ != null && string.Equals(interaction_.InteractionName, StringTable.InteractionNameHostage(), StringComparison.OrdinalIgnoreCase)
                || HostageController.ForceEnabled
                || StateTuning.Get(StringTable.KeyAimDebug()) >= 0.5f;
            if (!enabled)
            {
                return;
            }
            if (step_ != HostageStep.Hold && step_ != HostageStep.Follow && step_ != HostageStep.Executing)
            {
                return;
            }
            if (victim_ == null || !victim_.Exists())
            {
                return;
            }
            Vector3 head = PositionHelper.GetHeadPosition(victim_);
            Vector3 origin = GetMuzzleAimOrigin(head);
            Vector3 target;
            string placement;
            target = PositionHelper.ResolveTargetPosition(victim_, origin, PlacementModeSetting, EffectiveExecutionOffset, PlacementValueA, PlacementValueB, Ped, out placement);
            Function.Call(Hash.DRAW_MARKER, 28, target.X, target.Y, target.Z, 0f, 0f, 0f, 0f, 0f, 0f, 0.015f, 0.015f, 0.015f, 255, 0, 0, 255, false, false, 2, false, 0, 0, false);
            int choice = (int)Math.Round((double)StateTuning.Get(StringTable.KeyCameraOffsetChoice()));
            string cameraLabel;
            switch (choice)
            {
                case 2:
                    cameraLabel = StringTable.CameraLabelRandom();
                    break;
                case 1:
                    cameraLabel = StringTable.CameraLabelLow();
                    break;
                default:
                    cameraLabel = StringTable.CameraLabelBack();
                    break;
            }
            PositionHelper.PlacementMode mode = PlacementModeSetting;
            string placementLabel;
            if (mode == PositionHelper.PlacementMode.Raycast)
            {
                placementLabel = placement != null && placement.Contains(StringTable.RaycastHitMarker()) ? StringTable.PlacementLabelRaycastHit() : StringTable.PlacementLabelRaycastMiss();
            }
            else if (mode == PositionHelper.PlacementMode.Flat)
            {
                placementLabel = string.Format(StringTable.PlacementLabelFlat(), PlacementValueA, PlacementValueB);
            }
            else
            {
                Vector3 offset = EffectiveExecutionOffset;
                placementLabel = string.Format(StringTable.PlacementLabelFixed(), offset.X, offset.Y, offset.Z);
            }
            GTA.UI.Screen.ShowSubtitle(StringTable.AimDebugPrefix() + placementLabel + StringTable.AimDebugSeparator() + cameraLabel, 1);
        }

        /// <summary>
        /// Logs taker state, attachment, offsets, speed and vehicle distance at most once per
        /// second, then resets the clip restart counter.
        /// </summary>
        private void LogDiagnostics()
        {
            if (Game.GameTime < nextDiagnosticsAt_)
            {
                return;
            }
            nextDiagnosticsAt_ = Game.GameTime + 1000;
            Vector3 holdOffset = HoldOffset;
            Vector3 victimOffset = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS, Ped.Handle, victim_.Position.X, victim_.Position.Y, victim_.Position.Z);
            Vector3 velocity = Ped.Velocity;
            float speed = (float)Math.Sqrt((double)(velocity.X * velocity.X + velocity.Y * velocity.Y));
            float vehicleDistance = vehicle_ != null && vehicle_.Exists() ? FlatDistance(Ped.Position, vehicle_.Position) : -1f;
            DebugUtils.Log(config_, string.Format(StringTable.LogDiagState(), Ped.Handle, step_, resolution_)
                + string.Format(StringTable.LogDiagAttached(), Function.Call<bool>(Hash.IS_ENTITY_ATTACHED_TO_ENTITY, victim_.Handle, Ped.Handle))
                + string.Format(StringTable.LogDiagHoldOffset(), holdOffset.X, holdOffset.Y, holdOffset.Z)
                + string.Format(StringTable.LogDiagVictimOffset(), victimOffset.X, victimOffset.Y, victimOffset.Z)
                + string.Format(StringTable.LogDiagSpeed(), speed, victimWalking_, vehicleDistance)
                + string.Format(StringTable.LogDiagFollow(), FollowStopDistance, perpAnimRestarts_));
            perpAnimRestarts_ = 0;
        }

        /// <summary>
        /// Detaches before attaching, so changing the offset or rotation replaces the old
        /// attachment instead of stacking. The values used are stored so KeepVictimAttached can
        /// spot later tuning changes.
        /// </summary>
        private void AttachVictim()
        {
            Vector3 offset = HoldOffset;
            float rotation = AttachRotation;
            bool softPinning = StateTuning.Get(StringTable.KeyAttachSoftPinning()) >= 0.5f;
            bool collision = StateTuning.Get(StringTable.KeyAttachCollision()) >= 0.5f;
            Function.Call(Hash.DETACH_ENTITY, victim_.Handle, false, false);
            Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, victim_.Handle, Ped.Handle, -1, offset.X, offset.Y, offset.Z, 0f, 0f, rotation, false, softPinning, collision, true, 2, true);
            victimAttached_ = true;
            attachedOffset_ = offset;
            attachedRotation_ = rotation;
            nextReattachAt_ = Game.GameTime + (int)StateTuning.Get(StringTable.KeyReattachInterval());
        }

        /// <summary>
        /// A change in tuned offset or rotation re-attaches at once. A ragdolled victim is left
        /// alone. A victim who has come loose is re-attached only after the reattach interval.
        /// </summary>
        private void KeepVictimAttached()
        {
            Vector3 offset = HoldOffset;
            if (offset.DistanceTo(attachedOffset_) > 0.001f || Math.Abs(AttachRotation - attachedRotation_) > 0.01f)
            {
                DebugUtils.Log(config_, string.Format(StringTable.LogOffsetChanged(), Ped.Handle)
                    + string.Format(StringTable.LogOffsetOld(), attachedOffset_.X, attachedOffset_.Y, attachedOffset_.Z)
                    + string.Format(StringTable.LogOffsetNew(), offset.X, offset.Y, offset.Z));
                AttachVictim();
                return;
            }
            if (victim_.IsRagdoll || Function.Call<bool>(Hash.IS_PED_RAGDOLL, victim_.Handle))
            {
                return;
            }
            if (Function.Call<bool>(Hash.IS_ENTITY_ATTACHED_TO_ENTITY, victim_.Handle, Ped.Handle))
            {
                return;
            }
            if (Game.GameTime < nextReattachAt_)
            {
                return;
            }
            DebugUtils.Log(config_, string.Format(StringTable.LogReattach(), Ped.Handle, victim_.Handle) + string.Format(StringTable.LogReattachStep(), step_));
            AttachVictim();
        }

        /// <summary>
        /// Standard mode shows the countdown clip during Countdown, Escort and Combat until the
        /// shove, and the hold clip otherwise. A stopped clip is restarted, except a countdown clip
        /// that has never been seen playing. The countdown clip stays pinned to phase_, while the
        /// hold clip takes the tuned rate.
        /// </summary>
        private void UpdatePerpAnim()
        {
            if (!IsAlive(Ped))
            {
                return;
            }
            bool countdownAnim = mode_ == HostageController.ReactionMode.Standard && (step_ == HostageStep.Countdown || step_ == HostageStep.Escort || step_ == HostageStep.Combat && !victimShoved_);
            string clip = countdownAnim ? StringTable.CountdownClip() : PerpClip;
            int flags = countdownAnim ? CountdownAnimFlags : HoldAnimFlags;
            string dict = countdownAnim ? StringTable.AnimDictStandard() : AnimDict;
            bool playing = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, dict, clip, 3);
            if (playing)
            {
                perpAnimStarted_ = true;
            }
            if (!playing)
            {
                if (!countdownAnim || perpAnimStarted_)
                {
                    Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, dict, clip, 8f, -8f, -1, flags, 0f, false, false, false);
                    perpAnimRestarts_++;
                }
            }
            if (countdownAnim)
            {
                SetPerpPhase(phase_);
                return;
            }
            float rate = StateTuning.Get(StringTable.KeyPerpAnimRate());
            if (Math.Abs(rate - 1f) > 0.01f)
            {
                Function.Call(Hash.SET_ENTITY_ANIM_SPEED, Ped.Handle, dict, clip, rate);
            }
        }

        /// <summary>
        /// Moves the standard countdown clip to the given time and sets its speed to 0, so it stays
        /// frozen on that frame until the next call.
        /// </summary>
        private void SetPerpPhase(float phase)
        {
            Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, StringTable.AnimDictStandard(), StringTable.CountdownClip(), phase);
            Function.Call(Hash.SET_ENTITY_ANIM_SPEED, Ped.Handle, StringTable.AnimDictStandard(), StringTable.CountdownClip(), 0f);
        }

        /// <summary>
        /// Keeps the victim's hold clip playing and applies the tuned rate. Rates within 0.01 of 1
        /// are left untouched.
        /// </summary>
        private void UpdateVictimAnim()
        {
            string dict = AnimDict;
            string clip = VictimClip;
            float rate = StateTuning.Get(StringTable.KeyVictimAnimRate());
            if (Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, victim_.Handle, dict, clip, 3))
            {
                if (Math.Abs(rate - 1f) > 0.01f)
                {
                    Function.Call(Hash.SET_ENTITY_ANIM_SPEED, victim_.Handle, dict, clip, rate);
                }
                return;
            }
            Function.Call(Hash.TASK_PLAY_ANIM, victim_.Handle, dict, clip, 8f, -8f, -1, AnimFlagUpperBodyLoop, 0f, false, false, false);
            if (Math.Abs(rate - 1f) > 0.01f)
            {
                Function.Call(Hash.SET_ENTITY_ANIM_SPEED, victim_.Handle, dict, clip, rate);
            }
        }

        /// <summary>
        /// The walk clip follows the taker's ground speed divided by the reference speed, clamped
        /// to 0.7..2.2. Speeds 1.5, 0.5 and 3 with reference 1 give 1.5, 0.7 and 2.2. It stops when
        /// speed falls to the threshold.
        /// </summary>
        private void UpdateVictimWalk()
        {
            Vector3 velocity = Ped.Velocity;
            float speed = (float)Math.Sqrt((double)(velocity.X * velocity.X + velocity.Y * velocity.Y));
            if (speed > VictimWalkThreshold)
            {
                if (!victimWalking_)
                {
                    victimWalking_ = true;
                    Function.Call(Hash.TASK_PLAY_ANIM, victim_.Handle, StringTable.AnimDictMove(), StringTable.AnimClipWalk(), 4f, -4f, -1, 1, 0f, false, false, false);
                    UpdateVictimAnim();
                }
                float rate = speed / VictimWalkReferenceSpeed;
                if (rate < 0.7f)
                {
                    rate = 0.7f;
                }
                if (rate > 2.2f)
                {
                    rate = 2.2f;
                }
                Function.Call(Hash.SET_ENTITY_ANIM_SPEED, victim_.Handle, StringTable.AnimDictMove(), StringTable.AnimClipWalk(), rate);
                return;
            }
            if (!victimWalking_)
            {
                return;
            }
            victimWalking_ = false;
            Function.Call(Hash.STOP_ANIM_TASK, victim_.Handle, StringTable.AnimDictMove(), StringTable.AnimClipWalk(), -4f);
        }

        /// <summary>
        /// A dead or missing victim is skipped. UnblockVictimEvents below only skips a missing one,
        /// so events are restored even on a dead victim.
        /// </summary>
        private void BlockVictimEvents()
        {
            if (victim_ == null || !victim_.Exists() || victim_.IsDead)
            {
                return;
            }
            victim_.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, victim_.Handle, true);
        }

        private void UnblockVictimEvents()
        {
            if (victim_ == null || !victim_.Exists())
            {
                return;
            }
            victim_.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, victim_.Handle, false);
        }

        /// <summary>
        /// Undoes the hold: detaches and stops the victim's clips. Tasks are cleared only for a
        /// victim frozen before any hold began. Ragdoll and events are re-enabled and collision
        /// with the taker is restored if it had been switched off.
        /// </summary>
        private void ReleaseVictim(bool enableRagdoll, bool playSuccess = false)
        {
            if (victim_ == null || !victim_.Exists())
            {
                return;
            }
            Function.Call(Hash.DETACH_ENTITY, victim_.Handle, false, true);
            Function.Call(Hash.STOP_ANIM_TASK, victim_.Handle, StringTable.AnimDictMove(), StringTable.AnimClipWalk(), -4f);
            Function.Call(Hash.STOP_ANIM_TASK, victim_.Handle, AnimDict, VictimClip, -4f);
            if (victimFrozen_ && !holdStarted_)
            {
                Function.Call(Hash.CLEAR_PED_TASKS, victim_.Handle);
            }
            victimFrozen_ = false;
            if (enableRagdoll)
            {
                Function.Call(Hash.SET_PED_CAN_RAGDOLL, victim_.Handle, true);
            }
            UnblockVictimEvents();
            if (playSuccess)
            {
                PlayVictimSuccess();
            }
            if (collisionDisabled_)
            {
                Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, victim_.Handle, Ped.Handle, true);
                Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, Ped.Handle, victim_.Handle, true);
                collisionDisabled_ = false;
            }
            victimAttached_ = false;
            victimWalking_ = false;
        }

        /// <summary>
        /// Records the living victim on the Interaction as the one to shove after release.
        /// </summary>
        private void MarkVictimForShove()
        {
            if (interaction_ == null)
            {
                return;
            }
            if (victim_ == null || !victim_.Exists() || victim_.IsDead)
            {
                return;
            }
            interaction_.HostageReleaseShoveVictimHandle = victim_.Handle;
            DebugUtils.Log(config_, string.Format(StringTable.LogShoveMarked(), Ped.Handle, victim_.Handle));
        }

        /// <summary>
        /// Logs only the first finish, while Status takes the latest reason and IsDone is set every
        /// time.
        /// </summary>
        private void Finish(string reason)
        {
            if (!finishLogged_)
            {
                finishLogged_ = true;
                DebugUtils.Log(config_, string.Format(StringTable.LogFinish(), Ped?.Handle ?? 0, victim_?.Handle ?? 0)
                    + string.Format(StringTable.LogFinishState(), resolution_, step_, shotsFired_)
                    + string.Format(StringTable.LogFinishResult(), victim_ != null && victim_.Exists() && victim_.IsDead, reason));
            }
            Status = reason;
            IsDone = true;
        }

        private void Abort(string reason)
        {
            DebugUtils.Log(config_, string.Format(StringTable.LogAbort(), Ped?.Handle ?? 0, victim_?.Handle ?? 0)
                + string.Format(StringTable.LogAbortState(), step_, holdStarted_, victimAttached_, reason));
            Status = StringTable.StatusAbortedPrefix() + reason;
            IsDone = true;
        }

        /// <summary>
        /// Always releases the victim and drops the shared dictionaries and weapon asset. If this
        /// ped is still the registered taker, the registration is cleared, and a victim still held
        /// alive without a hand-off is first marked for a shove.
        /// </summary>
        public override void OnExit()
        {
            ReleaseVictim(true, false);
            if (Ped != null && Ped.Exists() && holdStarted_)
            {
                Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, StringTable.AnimDictStandard(), StringTable.CountdownClip(), -4f);
                Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, AnimDict, PerpClip, -4f);
                if (mode_ != HostageController.ReactionMode.Standard)
                {
                    Function.Call(Hash.REMOVE_ANIM_DICT, AnimDict);
                }
            }
            Function.Call(Hash.REMOVE_ANIM_DICT, StringTable.AnimDictStandard());
            Function.Call(Hash.REMOVE_ANIM_DICT, StringTable.AnimDictMove());
            if (weaponHash_ != 0u)
            {
                Function.Call(Hash.REMOVE_WEAPON_ASSET, weaponHash_);
            }
            if (interaction_ != null && interaction_.HostageTakerHandle == Ped.Handle)
            {
                if (!handedOff_ && IsAlive(Ped) && holdStarted_ && IsAlive(victim_))
                {
                    MarkVictimForShove();
                }
                interaction_.HostageTakerHandle = 0;
                interaction_.HostageVictimHandle = 0;
                DebugUtils.Log(config_, string.Format(StringTable.LogTakerCleared(), Ped.Handle));
            }
        }

        /// <summary>
        /// Copies the handles into a new set, so later changes to the caller's collection have no
        /// effect. Null clears the exclusions.
        /// </summary>
        public void SetExcludedHandles(IEnumerable<int> handles)
        {
            if (handles == null)
            {
                excludedHandles_ = null;
                return;
            }
            excludedHandles_ = new HashSet<int>(handles);
        }

        /// <summary>
        /// Accepted only in Hold, Follow or Countdown. A newer request overwrites an unapplied
        /// older one. From Countdown it waits until Follow or Hold applies it.
        /// </summary>
        public void RequestResolution(ResolutionKind resolution)
        {
            if (IsDone)
            {
                return;
            }
            if (step_ != HostageStep.Hold && step_ != HostageStep.Follow && step_ != HostageStep.Countdown)
            {
                DebugUtils.Log(config_, string.Format(StringTable.LogResolutionIgnored(), Ped?.Handle ?? 0, resolution, step_));
                return;
            }
            pendingResolution_ = resolution;
            DebugUtils.Log(config_, string.Format(StringTable.LogResolutionQueued(), Ped?.Handle ?? 0, resolution, step_));
        }

        /// <summary>
        /// Null becomes StringTable.EmptyText before trimming. The text is upper-cased and compared
        /// exactly to the three resolution names, and anything else maps to None.
        /// </summary>
        public static ResolutionKind ParseResolution(string text)
        {
            string value = (text ?? StringTable.EmptyText()).Trim().ToUpperInvariant();
            if (value == StringTable.ResolutionExecute())
            {
                return ResolutionKind.Execute;
            }
            if (value == StringTable.ResolutionRelease())
            {
                return ResolutionKind.Release;
            }
            if (value == StringTable.ResolutionShove())
            {
                return ResolutionKind.Shove;
            }
            return ResolutionKind.None;
        }

        private static bool IsAlive(Ped ped)
        {
            return ped != null && ped.Exists() && !ped.IsDead;
        }

        /// <summary>
        /// Keeps phases in [0, 0.99]: 1.2 becomes 0.99 and -0.1 becomes 0.
        /// </summary>
        private static float ClampPhase(float phase)
        {
            return Math.Max(0f, Math.Min(0.99f, phase));
        }

        /// <summary>
        /// Ground-plane distance that ignores Z. A ped one floor up directly above counts as 0 m
        /// away.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            return (float)Math.Sqrt((double)(dx * dx + dy * dy));
        }

        /// <summary>
        /// Line pools for SpeakRandom, built once per process. Victim pools share several lines, so
        /// pleading can repeat the grab reactions.
        /// </summary>
        private static readonly string[] PerpGrabLines = new string[] { StringTable.SpeechPerpGrab1(), StringTable.SpeechPerpGeneric1(), StringTable.SpeechPerpGrab2(), StringTable.SpeechPerpThreat1() };
        private static readonly string[] VictimGrabLines = new string[] { StringTable.SpeechVictimScared1(), StringTable.SpeechVictimScared2(), StringTable.SpeechVictimBeg1(), StringTable.SpeechVictimScared3(), StringTable.SpeechVictimBeg2(), StringTable.SpeechVictimScared4(), StringTable.SpeechVictimScared5() };
        private static readonly string[] VictimPleadLines = new string[] { StringTable.SpeechVictimPlead1(), StringTable.SpeechVictimPlead2(), StringTable.SpeechVictimPlead3(), StringTable.SpeechVictimScared1(), StringTable.SpeechVictimScared2(), StringTable.SpeechVictimBeg1(), StringTable.SpeechVictimScared3(), StringTable.SpeechVictimBeg2(), StringTable.SpeechVictimScared4(), StringTable.SpeechVictimScared5() };
        private static readonly string[] PerpThreatLines = new string[] { StringTable.SpeechPerpGeneric1(), StringTable.SpeechPerpThreat1(), StringTable.SpeechPerpThreat2(), StringTable.SpeechPerpThreat3() };
        private static readonly string[] VictimExecutionLines = new string[] { StringTable.SpeechVictimBeg1(), StringTable.SpeechVictimBeg2(), StringTable.SpeechVictimDying() };
        private static readonly string[] PerpExecutionLines = new string[] { StringTable.SpeechPerpGeneric1(), StringTable.SpeechPerpExecute1(), StringTable.SpeechPerpExecute2(), StringTable.SpeechPerpThreat2(), StringTable.SpeechPerpThreat3() };
        /// <summary>
        /// Retreat directions in degrees, tried in order from straight away outward, alternating
        /// sides, up to 130 degrees.
        /// </summary>
        private static readonly float[] RetreatAngles = new float[] { 0f, 30f, -30f, 60f, -60f, 90f, -90f, 130f, -130f };

        /// <summary>
        /// Outcome of a hold, set at construction or requested later. None keeps holding without
        /// deciding.
        /// </summary>
        internal enum ResolutionKind
        {
            None = 0,
            Execute = 1,
            Release = 2,
            Shove = 3,
        }

        /// <summary>
        /// Steps dispatched by Process. Executing, Escort and Combat are terminal paths that end
        /// through Finish or a hand-off.
        /// </summary>
        private enum HostageStep
        {
            Approach = 0,
            Align = 1,
            Countdown = 2,
            Follow = 3,
            Hold = 4,
            Executing = 5,
            Escort = 6,
            Combat = 7,
        }
    }
}
