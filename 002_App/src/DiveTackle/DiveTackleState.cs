/*
 * Runs one ped through a chase-then-dive tackle on a target ped, moving forward only through three
 * stages: Approach, Lunge and Restrain. OnEnter reads tuning, switches the ped's weapon and then
 * either dives at once or starts a go-to-entity chase; on each call, Process runs the update for
 * the current stage until IsDone is set. During the approach, a dive profile is picked by flat
 * distance and by whether the target is running, and its animation dictionary is loaded; Launch
 * then plays the animation and sets the velocity. The lunge steers toward the target and looks for
 * contact, and ResolveLunge ragdolls and disarms the victim and may attach the diver to it. A
 * static dictionary counts critical-hit locks per ped handle, so overlapping tackles restore the
 * flag only when the last holder releases it.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Animations;
using Support;
using Localization;

namespace DiveTackle
{
    [StateAction("DIVE_TACKLE")]
    [EditorInfo("Dive Tackle", "Combat")]
    internal class DiveTackleState : StateBase
    {
        private const string ArrestAnimDict = "mp_arrest_paired";
        private const string ArrestAnimName = "cop_p1_rf_fwd_0";
        /// <summary>
        /// Lower bound for the lunge end phase taken from profile.Drag, which UpdateLunge clamps to
        /// the range 0.05 to 0.95.
        /// </summary>
        private const float MinEndPhase = 0.05f;
        private const int UnusedDelay = 200;
        private const float DefaultMoveRate = 1.25f;
        private const float MinChaseSpeed = 8f;
        /// <summary>
        /// Move rate GetMoveRate returns during the approach when the target is alive and the
        /// profile allows surface or roll; otherwise the tuned moveRate is used.
        /// </summary>
        private const float ChaseMoveRate = 1.18f;
        private const float DefaultLeapSpeed = 3f;
        /// <summary>
        /// Launch speed is max(leapSpeed, target flat speed + 0.6), capped at MaxLeapSpeed. With
        /// leapSpeed 2.5, a target at 6 m/s gives 6.6 and a target at 9 m/s gives 8.5.
        /// </summary>
        private const float LeapSpeedBonus = 0.6f;
        private const float MaxLeapSpeed = 8.5f;
        private const float DefaultContactRadius = 0.5f;
        private const int AttachBone = 11816;
        private const float AttachOffsetX = 0f;
        private const float AttachOffsetY = 0.3f;
        private const float AttachOffsetZ = 0f;
        private const int AttachVertexIndex = 2;
        /// <summary>
        /// Passed through to logging and to WeaponDropRegistry when weapons are dropped.
        /// </summary>
        private readonly Config config;
        private readonly bool overrideMoveRates;
        /// <summary>
        /// Cleared in ResolveLunge when the player drops a weapon, so neither UpdateRestrain nor
        /// OnExit re-equips a weapon that was removed.
        /// </summary>
        private bool restoreWeapon;
        /// <summary>
        /// When set, OnEnter dives straight away without a chase, and the alive-target checks in
        /// OnEnter and Process are skipped, so the dive can run with no live target.
        /// </summary>
        private readonly bool launchImmediately;
        /// <summary>
        /// A value above zero overrides the tuned profile id in RefreshTuning.
        /// </summary>
        private readonly int forcedProfileId;
        private readonly string logTag;
        /// <summary>
        /// Holds at most the constructor's target; FindContact searches this list when a target is
        /// set and falls back to a nearby-ped query when it is not.
        /// </summary>
        private readonly List<GTA.Ped> targets;
        private GTA.Ped target;
        /// <summary>
        /// The ped actually contacted. It is set once on first contact and can differ from target
        /// only when no target was given.
        /// </summary>
        private GTA.Ped tackledPed;
        private TackleStage stage;
        /// <summary>
        /// One-shot flag that lets the first lunge call log whether the animation started and at
        /// what phase.
        /// </summary>
        private bool justLaunched;
        /// <summary>
        /// Stays null during the approach until a profile matches the distance; while it is null,
        /// UpdateApproach retries selection on each call.
        /// </summary>
        private DiveProfile profile;
        private List<DiveProfile> profiles;
        private bool hasContact;
        /// <summary>
        /// This instance holds at most one lock in pedLocks, and lockedHandle records which ped it
        /// belongs to so ReleaseLock can find it after the ped is gone.
        /// </summary>
        private bool holdsLock;
        private int lockedHandle;
        private int profileId;
        /// <summary>
        /// Tuned chase range. A change to it during the approach re-issues the chase task, and
        /// UpdateChaseTask may widen it into currentChaseRange.
        /// </summary>
        private float chaseRange;
        private int chaseStartTime;
        /// <summary>
        /// Game time of the last "no profile" debug line, used to limit that line to one per 1000
        /// ms.
        /// </summary>
        private int lastDebugTime;
        private float currentChaseRange;
        /// <summary>
        /// Weapon held on entry, restored after the tackle unless it was dropped.
        /// </summary>
        private GTA.WeaponHash savedWeapon;
        private bool attached;
        /// <summary>
        /// Absolute game time in ms at which an attached diver lets go.
        /// </summary>
        private int detachTime;
        private float attachDuration;
        /// <summary>
        /// Flat unit direction of the dive, reused by ApplyRecoil so the recoil pushes along the
        /// dive line.
        /// </summary>
        private GTA.Math.Vector3 launchDirection;
        /// <summary>
        /// Shared by every instance and keyed by ped handle, so two tackles on the same ped share
        /// one record and one count.
        /// </summary>
        private static readonly Dictionary<int, PedLock> pedLocks = new Dictionary<int, PedLock>();

        private readonly Random random = new Random();
        /// <summary>
        /// Ordinal set, so each dictionary is requested and logged at most once per instance; Add
        /// returning false marks a repeat.
        /// </summary>
        private readonly HashSet<string> loadedDicts = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Starts at -1 so that the first comparison with StateTuning.Revision differs; OnEnter
        /// also forces the refresh.
        /// </summary>
        private int tuningRevision = -1;
        /// <summary>
        /// These defaults hold only until RefreshTuning overwrites them from StateTuning in
        /// OnEnter.
        /// </summary>
        private float moveRate = DefaultMoveRate;
        private float targetMoveRate = 1f;
        private float leapSpeed = 2.5f;
        private float leapLift = 0.7f;
        private float leadTime = 0.18f;
        private float contactRadius = 1.2f;
        private float steering = 0.25f;
        /// <summary>
        /// Last chase range written to the log; -1 makes the first widened range get logged.
        /// </summary>
        private float lastLoggedRange = -1f;

        /// <summary>
        /// targetPed may be null. Without launchNow, OnEnter then ends the state at once as
        /// invalid; with launchNow, the dive runs against whatever FindContact finds nearby.
        /// </summary>
        public DiveTackleState(GTA.Ped ped, int stateId, GTA.Ped targetPed, Config settings, int profileOverride = 0, bool overrideRates = false, bool keepWeapon = true, string tag = "DIVE", bool launchNow = false)
            : base(ped, stateId)
        {
            config = settings;
            target = targetPed;
            forcedProfileId = profileOverride;
            overrideMoveRates = overrideRates;
            restoreWeapon = keepWeapon;
            logTag = tag;
            launchImmediately = launchNow;
            targets = new List<GTA.Ped>(1);
            if (targetPed != null)
            {
                targets.Add(targetPed);
            }
        }

        /// <summary>
        /// Becomes true on first contact and stays true even if the peds separate before the lunge
        /// resolves.
        /// </summary>
        public bool HasCaptive()
        {
            return hasContact;
        }

        /// <summary>
        /// Null until contact is made.
        /// </summary>
        public GTA.Ped GetTackled()
        {
            return tackledPed;
        }

        public override string DisplayName
        {
            get { return StringTable.DiveTackleDisplayName(); }
        }

        public override Color DebugColor
        {
            get { return Color.OrangeRed; }
        }

        public override bool CheckCompletion()
        {
            return IsDone;
        }

        public override void OnEnter()
        {
            // The diver must be alive, and unless the dive is immediate the target must be too;
            // otherwise the state finishes without doing anything.
            if (!IsAlive(Ped) || (!launchImmediately && !IsAlive(target)))
            {
                IsDone = true;
                Status = StringTable.InvalidPedsStatus();
                return;
            }

            // Forced refresh loads profileId, the tuning values and the profiles list before
            // anything below reads them.
            RefreshTuning(true);
            // The weapon is saved before the switch so that UpdateRestrain and OnExit can restore
            // it; the native call switches the ped to the weapon given by that hash.
            savedWeapon = Ped.Weapons.Current.Hash;
            GTA.Native.Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, 0xA2719263, true);

            if (launchImmediately)
            {
                // Every spawnable dictionary is requested up front, because Launch runs in this
                // same call and does not wait for IsDictReady.
                PreloadProfiles();
                GTA.Math.Vector3 direction;
                float approachDistance = 0f;
                bool running = false;
                if (IsAlive(target))
                {
                    // The dive direction is the flat unit vector to the target. Distance and
                    // running state feed profile selection the same way they do in the approach.
                    GTA.Math.Vector3 toTarget = target.Position - Ped.Position;
                    toTarget.Z = 0f;
                    approachDistance = toTarget.Length();
                    if (approachDistance > 0.01f) toTarget.Normalize();
                    direction = toTarget;
                    running = IsMovingFast(target);
                }
                else
                {
                    // With no live target, the diver keeps its own flat heading of travel if it is
                    // moving faster than 0.5, otherwise it dives where it faces.
                    direction = Ped.Velocity;
                    direction.Z = 0f;
                    if (direction.Length() > 0.5f) direction.Normalize();
                    else direction = Flatten(Ped.ForwardVector, Ped);
                }
                // Fallback chain: a matching or random profile, then the first spawnable profile,
                // then entry id 1.
                profile = SelectLaunchProfile(approachDistance, running);
                if (profile == null)
                {
                    profile = profiles != null && profiles.Count > 0 ? profiles[0] : SpawnTable.GetEntryById(1);
                }
                if (profile != null)
                {
                    LoadDict(profile.ThirdPart);
                    Launch(direction);
                    return;
                }
            }

            // Chase path: the move-rate overrides are applied, a named animation task is stopped
            // with a 2.0 blend-out, and a go-to-entity task is issued.
            ApplyMoveRates();
            Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, StringTable.StopAnimDict(), StringTable.StopAnimName(), 2.0f);
            StartChase();
            stage = TackleStage.Approach;
            Status = StringTable.ApproachStatus();
            Log(string.Format(StringTable.ApproachStartLog(), target?.Handle ?? 0));
        }

        public override void Process()
        {
            if (IsDone) return;
            if (!IsAlive(Ped) || (!launchImmediately && !IsAlive(target)))
            {
                IsDone = true;
                Status = StringTable.InvalidPedsStatus();
                return;
            }

            // Tuning, move rates and the sprint blend are refreshed only while approaching; the
            // lunge and restrain stages run with the values in force at launch.
            if (stage == TackleStage.Approach)
            {
                RefreshTuning();
                ApplyMoveRates();
                ApplySprintBlend();
            }

            switch (stage)
            {
                case TackleStage.Approach:
                    UpdateApproach();
                    break;
                case TackleStage.Lunge:
                    UpdateLunge();
                    break;
                case TackleStage.Restrain:
                    UpdateRestrain();
                    break;
            }
        }

        /// <summary>
        /// Running means flat speed at or above the tuned threshold (2.5 when the setting is 0.001
        /// or less) or a native running or sprinting flag. With the default, a target at 3 m/s
        /// counts as running.
        /// </summary>
        private bool IsMovingFast(GTA.Ped ped)
        {
            if (!IsAlive(ped)) return false;
            float threshold = StateTuning.Get(StringTable.RunningSpeedKey());
            if (threshold <= 0.001f) threshold = 2.5f;
            if (FlatSpeed(ped) >= threshold) return true;
            if (GTA.Native.Function.Call<bool>(Hash.IS_PED_RUNNING, ped.Handle)) return true;
            if (GTA.Native.Function.Call<bool>(Hash.IS_PED_SPRINTING, ped.Handle)) return true;
            return false;
        }

        private void UpdateApproach()
        {
            // Distances and speeds here are horizontal only, so height differences such as stairs
            // do not affect profile ranges.
            float distance = FlatDistance(Ped.Position, target.Position);
            float speed = FlatSpeed(Ped);
            float targetSpeed = FlatSpeed(target);
            bool runningTarget = IsMovingFast(target);
            string poseName = runningTarget ? StringTable.RunningPoseLabel() : StringTable.StandingPoseLabel();
            // A manual profile (profileId above zero) gives the min/max pair shown in the status:
            // limit values when the target runs, target values when it stands.
            DiveProfile manual = profileId > 0 ? SpawnTable.GetEntryById(profileId) : null;
            float manualMin = manual == null ? 0f : runningTarget ? manual.LowLimit : manual.LowTarget;
            float manualMax = manual == null ? 0f : runningTarget ? manual.HighLimit : manual.HighTarget;
            string modeText = manual == null ? StringTable.AutoModePrefix() + poseName + StringTable.AutoModeSuffix() : string.Format(StringTable.ManualModeFormat(), manual.BuildKey, poseName, manualMin, manualMax);
            Status = string.Format(StringTable.ApproachStatusFormat(), profile == null ? StringTable.WaitingLabel() : StringTable.ReadyLabel(), distance, modeText, speed, GetMoveRate(), targetSpeed, targetMoveRate);
            // While no profile is selected, a reason is logged at most once a second. The checks
            // go in order: no manual profile, dive disabled, too far, too close, otherwise no
            // match.
            if (profile == null && Game.GameTime - lastDebugTime >= 1000)
            {
                lastDebugTime = Game.GameTime;
                string reason;
                if (manual == null)
                {
                    reason = StringTable.NoManualProfileReason();
                }
                else if (!manual.AllowDive)
                {
                    reason = StringTable.ManualDiveDisabledReason();
                }
                else if (distance > manualMax)
                {
                    reason = string.Format(StringTable.TooFarReasonFormat(), manualMax);
                }
                else if (distance < manualMin)
                {
                    reason = string.Format(StringTable.TooCloseReasonFormat(), manualMin);
                }
                else
                {
                    reason = StringTable.NoMatchReason();
                }
                Log(string.Format(StringTable.ApproachDebugFormat(), distance, speed, targetSpeed, poseName, currentChaseRange, modeText, reason));
            }
            // Once a profile is chosen it is kept, so later calls skip selection and only wait for
            // its dictionary.
            if (profile == null)
            {
                profile = SelectProfileInRange(distance, runningTarget);
                if (profile == null)
                {
                    return;
                }
                LoadDict(profile.ThirdPart);
                float rangeMin = runningTarget ? profile.LowLimit : profile.LowTarget;
                float rangeMax = runningTarget ? profile.HighLimit : profile.HighTarget;
                Log(string.Format(StringTable.ProfileSelectedFormat(), profile.BuildKey, poseName, distance, rangeMin, rangeMax, AnimUtils.IsDictReady(profile.ThirdPart)));
            }
            // The dive waits until the animation dictionary has loaded; the chase continues in the
            // meantime.
            if (!AnimUtils.IsDictReady(profile.ThirdPart)) return;
            // Aims at where the target will be after leadTime seconds. A target at x=10 moving 5
            // m/s along X with leadTime 0.18 gives an aim point of x=10.9.
            GTA.Math.Vector3 futureTarget = target.Position + target.Velocity * leadTime;
            Launch(Flatten(futureTarget - Ped.Position, Ped));
        }

        /// <summary>
        /// The manual profile is used when it exists and allows diving; otherwise a weighted pick
        /// is made. Either way, the result must contain the distance in the range for the target's
        /// pose.
        /// </summary>
        private DiveProfile SelectProfileInRange(float distance, bool running)
        {
            DiveProfile result;
            if (profileId > 0)
            {
                result = SpawnTable.GetEntryById(profileId);
                if (result == null || !result.AllowDive)
                {
                    result = SpawnTable.PickWeightedEntry(distance, running, random, profiles);
                }
            }
            else
            {
                result = SpawnTable.PickWeightedEntry(distance, running, random, profiles);
            }
            if (result == null) return null;
            // Example: a standing target 3.0 away with LowTarget 2 and HighTarget 4 is accepted;
            // at 5.0 the method returns null and the approach tries again on the next call.
            float min = running ? result.LowLimit : result.LowTarget;
            float max = running ? result.HighLimit : result.HighTarget;
            if (distance < min || distance > max) return null;
            return result;
        }

        /// <summary>
        /// Unlike SelectProfileInRange this applies no range check, so an immediate launch always
        /// gets some profile if one exists. The weighted pick is skipped when there is no live
        /// target or the distance is 0.1 or less.
        /// </summary>
        private DiveProfile SelectLaunchProfile(float distance, bool running)
        {
            if (profileId > 0)
            {
                DiveProfile manual = SpawnTable.GetEntryById(profileId);
                if (manual != null && manual.AllowDive) return manual;
            }
            if (IsAlive(target) && distance > 0.1f)
            {
                DiveProfile matched = SpawnTable.PickWeightedEntry(distance, running, random, profiles);
                if (matched != null) return matched;
            }
            if (profiles != null && profiles.Count > 0)
            {
                return profiles[random.Next(profiles.Count)];
            }
            return SpawnTable.GetEntryById(1);
        }

        /// <summary>
        /// Requests every profile's dictionary; LoadDict skips blanks and repeats.
        /// </summary>
        private void PreloadProfiles()
        {
            if (profiles == null) return;
            for (int i = 0; i < profiles.Count; i++)
            {
                LoadDict(profiles[i].ThirdPart);
            }
        }

        private void LoadDict(string dict)
        {
            // Blank names and dictionaries already requested by this instance are ignored.
            if (string.IsNullOrWhiteSpace(dict) || !loadedDicts.Add(dict)) return;
            AnimUtils.LoadAnimDict(dict);
            Log(StringTable.AnimDictLoadPrefix() + dict);
        }

        /// <summary>
        /// Turns the ped to face the direction, starts the profile animation, sets the dive
        /// velocity and moves to the Lunge stage. Nothing happens if there is no profile or the
        /// direction is under 0.01 long.
        /// </summary>
        private void Launch(GTA.Math.Vector3 direction)
        {
            if (profile == null || direction.Length() < 0.01f) return;
            launchDirection = direction;
            GTA.Native.Function.Call(Hash.SET_ENTITY_HEADING, Ped.Handle, HeadingFrom(direction));
            int flag = 786432;
            GTA.Native.Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, profile.ThirdPart, profile.FourthPart, 8f, -8f, -1, flag, 0f, false, false, false);
            float blend = profile.Inertia;
            // A profile Inertia above 0.001 is used as the starting phase of the animation,
            // skipping its opening part.
            if (blend > 0.001f) GTA.Native.Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, profile.ThirdPart, profile.FourthPart, blend);
            float targetSpeed = IsAlive(target) ? FlatSpeed(target) : 0f;
            float launchSpeed = System.Math.Min(MaxLeapSpeed, System.Math.Max(leapSpeed, targetSpeed + LeapSpeedBonus));
            // leapLift is added straight to the vertical component, so the dive gets the same
            // upward push at any speed.
            GTA.Math.Vector3 veloc = direction * launchSpeed + new GTA.Math.Vector3(0f, 0f, leapLift);
            GTA.Native.Function.Call(Hash.SET_ENTITY_VELOCITY, Ped.Handle, veloc.X, veloc.Y, veloc.Z);
            // Clears the minimum move blend ratio that ApplySprintBlend sets during the approach.
            ResetSprintBlend();
            stage = TackleStage.Lunge;
            justLaunched = true;
            Status = StringTable.LungeStatus();
            float launchDistance = IsAlive(target) ? FlatDistance(Ped.Position, target.Position) : 0f;
            Log(string.Format(StringTable.LungeStartFormat(), profile.BuildKey, target?.Handle ?? 0, launchDistance));
        }

        private void UpdateLunge()
        {
            // With no profile there is no animation phase to wait for, so the lunge resolves at
            // once.
            if (profile == null)
            {
                ResolveLunge();
                return;
            }
            if (justLaunched)
            {
                justLaunched = false;
                bool playing = GTA.Native.Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, profile.ThirdPart, profile.FourthPart, 3);
                float startPhase = GTA.Native.Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, profile.ThirdPart, profile.FourthPart);
                Log(string.Format(StringTable.LungeCheckFormat(), profile.BuildKey, playing) + string.Format(StringTable.LungePhaseFormat(), startPhase, FlatSpeed(Ped)) + string.Format(StringTable.LungeEventsFormat(), Ped.BlockPermanentEvents));
            }

            SteerTowardTarget();
            // Steering runs before the contact search so that the search uses the updated heading.
            GTA.Ped midFall = FindContact();
            // Only the first contact is kept; later candidates never replace tackledPed.
            if (!hasContact && midFall != null)
            {
                hasContact = true;
                tackledPed = midFall;
            }

            // A hit needs the contacted ped to still be alive and touching right now, not just
            // contacted earlier.
            bool hit = hasContact && IsAlive(tackledPed) && IsTouching(tackledPed);
            float phase = GTA.Native.Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, profile.ThirdPart, profile.FourthPart);
            float endPhase = profile.Drag;
            // The lunge ends on a hit or when the phase reaches Drag clamped to 0.05..0.95. Drag
            // 0.02 ends at 0.05, and Drag 1.0 ends at 0.95.
            if (hit || phase >= Clamp(endPhase, MinEndPhase, 0.95f))
            {
                // A phase of 0.001 or less is treated as "animation not running yet", and the
                // lunge keeps waiting.
                if (phase > 0.001f)
                {
                    ResolveLunge();
                    return;
                }
            }
        }

        private bool IsTouching(GTA.Ped ped)
        {
            // Counts as touching on native entity contact or a flat distance of 0.5 or less.
            return GTA.Native.Function.Call<bool>(Hash.IS_ENTITY_TOUCHING_ENTITY, Ped.Handle, ped.Handle) || FlatDistance(Ped.Position, ped.Position) <= 0.5f;
        }

        /// <summary>
        /// Bends horizontal velocity toward the led target at the current speed by the steering
        /// fraction, and turns the heading by the same fraction. Vertical velocity is kept so lift
        /// and falling are unaffected.
        /// </summary>
        private void SteerTowardTarget()
        {
            if (!IsAlive(target) || steering <= 0.001f) return;
            GTA.Math.Vector3 desired = target.Position + target.Velocity * leadTime - Ped.Position;
            desired.Z = 0f;
            if (desired.Length() < 0.01f) return;
            desired.Normalize();
            GTA.Math.Vector3 v = Ped.Velocity;
            GTA.Math.Vector3 horizontal = v;
            horizontal.Z = 0f;
            float speed = horizontal.Length();
            // A nearly stopped diver is given leapSpeed so that steering can still push it toward
            // the target.
            if (speed < 0.01f) speed = leapSpeed;
            // Example with steering 0.25: velocity (4,0) and desired direction (0,1) at speed 4
            // lerp to (3,1).
            horizontal = GTA.Math.Vector3.Lerp(horizontal, desired * speed, System.Math.Min(1f, System.Math.Max(0f, steering)));
            float heading = BlendHeading(Ped.Heading, HeadingFrom(desired));
            GTA.Native.Function.Call(Hash.SET_ENTITY_HEADING, Ped.Handle, heading);
            GTA.Math.Vector3 steered = horizontal;
            steered.Z = v.Z;
            GTA.Native.Function.Call(Hash.SET_ENTITY_VELOCITY, Ped.Handle, steered.X, steered.Y, steered.Z);
        }

        /// <summary>
        /// Returns the first candidate the native check reports as touching. Otherwise it returns
        /// the nearest candidate within contactRadius that is not behind the diver.
        /// </summary>
        private GTA.Ped FindContact()
        {
            GTA.Ped best = null;
            float bestDistance = contactRadius;
            GTA.Math.Vector3 forward = Ped.ForwardVector;
            forward.Z = 0f;
            if (forward.Length() > 0.01f) forward.Normalize();
            IReadOnlyList<GTA.Ped> candidates = targets;
            if (target == null)
            {
                // With no target, any live ped within contactRadius + 1.2 is a candidate; if the
                // query finds nothing, the empty targets list is searched.
                GTA.Ped[] nearby = PedQuery.GetNearbyPeds(Ped.Position, contactRadius + 1.2f);
                if (nearby != null && nearby.Length > 0) candidates = nearby;
            }
            for (int i = 0; i < candidates.Count; i++)
            {
                GTA.Ped candidate = candidates[i];
                if (!IsAlive(candidate) || candidate.Handle == Ped.Handle) continue;
                if (GTA.Native.Function.Call<bool>(Hash.IS_ENTITY_TOUCHING_ENTITY, Ped.Handle, candidate.Handle)) return candidate;
                GTA.Math.Vector3 toCandidate = candidate.Position - Ped.Position;
                toCandidate.Z = 0f;
                float distance = toCandidate.Length();
                // Shrinking bestDistance to each accepted candidate keeps the nearest one.
                // Candidates at zero flat distance are skipped because they cannot be normalized.
                if (distance > bestDistance || distance < 0.001f) continue;
                toCandidate.Normalize();
                // A dot product below -0.15 means the candidate lies more than about 98.6 degrees
                // off the flat forward direction, and it is skipped.
                if (FlatDot(forward, toCandidate) < -0.15f) continue;
                best = candidate;
                bestDistance = distance;
            }
            return best;
        }

        /// <summary>
        /// Applies the tackle result to the victim, either attaches the diver or ragdolls it, drops
        /// the player's weapon if there is one, and moves to Restrain. A profile MaxSpeed above
        /// 0.01 is read as the attach time in seconds.
        /// </summary>
        private void ResolveLunge()
        {
            bool hit = hasContact && IsAlive(tackledPed) && IsTouching(tackledPed);
            bool shouldAttach = hit && profile != null && profile.MaxSpeed > 0.01f;
            if (hasContact && IsAlive(tackledPed))
            {
                // The victim's critical-hit lock, disarm and ragdoll apply on contact even when
                // the peds are no longer touching.
                LockCriticalHits(tackledPed);
                DisarmPed(tackledPed);
                GTA.Native.Function.Call(Hash.SET_PED_CAN_RAGDOLL, tackledPed.Handle, true);
                GTA.Math.Vector3 hitDirection = Flatten(tackledPed.Position - Ped.Position, Ped);
                GTA.Native.Function.Call(Hash.SET_PED_TO_RAGDOLL_WITH_FALL, tackledPed.Handle, 650, 900, 0, hitDirection.X, hitDirection.Y, 0.15f, tackledPed.Position.Z, 0f, 0f, 0f, 0f, 0f, 0f);
                GTA.Math.Vector3 victimVelocity = Ped.Velocity;
                // The victim takes 90% of the diver's horizontal velocity and 35% of its vertical
                // velocity, with at least 0.1 upward. A diver at (5,0,-1) gives the victim
                // (4.5,0,0.1).
                GTA.Native.Function.Call(Hash.SET_ENTITY_VELOCITY, tackledPed.Handle, victimVelocity.X * 0.9f, victimVelocity.Y * 0.9f, System.Math.Max(victimVelocity.Z * 0.35f, 0.1f));
            }
            if (shouldAttach)
            {
                attached = true;
                attachDuration = profile.MaxSpeed;
                // Example: MaxSpeed 1.5 sets detachTime to the current game time plus 1500 ms.
                detachTime = Game.GameTime + (int)(attachDuration * 1000f);
                GTA.Native.Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, Ped.Handle, tackledPed.Handle, 11816, 0f, 0.3f, 0f, 0f, 0f, 0f, false, false, false, false, 2, true);
                Log(string.Format(StringTable.AttachFormat(), tackledPed.Handle, 11816, (object)0f, 0.3f, (object)0f, attachDuration));
            }
            else
            {
                // Without an attach, the diver falls into its own ragdoll and gets recoil only if
                // it made contact.
                GTA.Native.Function.Call(Hash.SET_PED_TO_RAGDOLL, Ped.Handle, 0x384, 0x4E2, 0, true, true, false);
                if (hasContact) ApplyRecoil();
            }
            // Only the player character loses its saved weapon. It is first made current so that
            // SET_PED_DROPS_WEAPON drops that weapon; it is then removed and registered with
            // WeaponDropRegistry.
            if (Ped.Handle == GTA.Game.Player.Character?.Handle && savedWeapon != GTA.WeaponHash.Unarmed)
            {
                GTA.WeaponHash droppedWeapon = savedWeapon;
                savedWeapon = GTA.WeaponHash.Unarmed;
                restoreWeapon = false;
                GTA.Native.Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)droppedWeapon, true);
                GTA.Native.Function.Call(Hash.SET_PED_DROPS_WEAPON, Ped.Handle);
                Ped.Weapons.Remove(droppedWeapon);
                WeaponDropRegistry.Register(Ped, droppedWeapon, config);
                Log(string.Format(StringTable.PlayerWeaponDropFormat(), droppedWeapon));
            }
            stage = TackleStage.Restrain;
            Status = hasContact ? string.Format(StringTable.TackledStatusFormat(), tackledPed?.Handle ?? 0) : StringTable.MissedStatus();
            float resultHorizontalDistance = hit && tackledPed != null ? FlatDistance(Ped.Position, tackledPed.Position) : 0f;
            Log(string.Format(StringTable.LungeResultFormat(), hasContact, tackledPed?.Handle ?? 0, shouldAttach, resultHorizontalDistance));
        }

        /// <summary>
        /// Holds while attached until detachTime or until the victim dies, keeps the victim
        /// ragdolled, and finishes only after the diver has stopped ragdolling.
        /// </summary>
        private void UpdateRestrain()
        {
            if (attached)
            {
                if (Game.GameTime < detachTime && IsAlive(tackledPed))
                {
                    return;
                }
                Detach();
            }
            // Re-ragdolls the victim on each call in which it has got up, until the diver
            // recovers.
            if (hasContact && IsAlive(tackledPed) && !GTA.Native.Function.Call<bool>(Hash.IS_PED_RAGDOLL, tackledPed.Handle))
            {
                GTA.Native.Function.Call(Hash.SET_PED_TO_RAGDOLL, tackledPed.Handle, 0x578, 0x578, 0, true, true, false);
            }
            if (!attached && !GTA.Native.Function.Call<bool>(Hash.IS_PED_RAGDOLL, Ped.Handle))
            {
                // The saved weapon is re-equipped only if it was not dropped in ResolveLunge.
                if (restoreWeapon && savedWeapon != GTA.WeaponHash.Unarmed && IsAlive(Ped))
                {
                    GTA.Native.Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)savedWeapon, true);
                }
                IsDone = true;
                Status = hasContact ? StringTable.TackleDoneStatus() : StringTable.MissedStatus();
            }
        }

        private void Detach()
        {
            // Whether the victim was gone is captured before detaching, for the log line.
            bool missing = !IsAlive(tackledPed);
            GTA.Native.Function.Call(Hash.DETACH_ENTITY, Ped.Handle, false, true);
            if (IsAlive(Ped))
            {
                GTA.Native.Function.Call(Hash.SET_PED_TO_RAGDOLL, Ped.Handle, 0x384, 0x4E2, 0, true, true, false);
                ApplyRecoil();
            }
            attached = false;
            Log(string.Format(StringTable.DetachFormat(), attachDuration, missing));
        }

        private void ApplyRecoil()
        {
            // A profile MaxAcceleration of 0.001 or less turns recoil off. Because launchDirection
            // is flat, the force is horizontal only: direction (0,1) with 20 gives (0,20,0).
            if (profile == null || profile.MaxAcceleration <= 0.001f || !IsAlive(Ped)) return;
            GTA.Math.Vector3 impulse = launchDirection;
            if (impulse.Length() < 0.01f)
            {
                impulse = Flatten(Ped.ForwardVector, Ped);
            }
            if (impulse.Length() < 0.01f) return;
            GTA.Math.Vector3 force = impulse * profile.MaxAcceleration;
            GTA.Native.Function.Call(Hash.APPLY_FORCE_TO_ENTITY, Ped.Handle, 1, force.X, force.Y, force.Z, 0f, 0f, 0f, 0, false, true, true, false, true);
            Log(string.Format(StringTable.RecoilForceFormat(), profile.BuildKey, profile.MaxAcceleration, impulse.X, impulse.Y));
        }

        private void DisarmPed(GTA.Ped ped)
        {
            // A victim that is unarmed is left as is; otherwise its selected weapon is dropped,
            // removed from its inventory and registered.
            GTA.WeaponHash currentWeapon = (GTA.WeaponHash)GTA.Native.Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, ped.Handle);
            if (currentWeapon == GTA.WeaponHash.Unarmed) return;
            GTA.Native.Function.Call(Hash.SET_PED_DROPS_WEAPON, ped.Handle);
            ped.Weapons.Remove(currentWeapon);
            WeaponDropRegistry.Register(ped, currentWeapon, config);
            Log(string.Format(StringTable.TargetWeaponDropFormat(), ped.Handle, currentWeapon));
        }

        /// <summary>
        /// Takes this instance's single share of the ped's lock. The first holder for a handle
        /// records the config flag that ReleaseLock restores from; critical hits are turned off on
        /// every acquire.
        /// </summary>
        private void LockCriticalHits(GTA.Ped ped)
        {
            if (holdsLock || !IsAlive(ped)) return;
            int handle = ped.Handle;
            PedLock tracker;
            if (!pedLocks.TryGetValue(handle, out tracker))
            {
                PedLock created = new PedLock();
                created.LockedPed = ped;
                created.WasRagdollAllowed = GTA.Native.Function.Call<bool>(Hash.GET_PED_CONFIG_FLAG, handle, 2, true);
                tracker = created;
                pedLocks[handle] = tracker;
            }
            tracker.LockCount++;
            GTA.Native.Function.Call(Hash.SET_PED_SUFFERS_CRITICAL_HITS, handle, false);
            lockedHandle = handle;
            holdsLock = true;
        }

        /// <summary>
        /// Gives up this instance's share. Only the last holder removes the record and sets the
        /// critical-hit flag from the stored value, and only if the ped still exists.
        /// </summary>
        private void ReleaseLock()
        {
            if (!holdsLock) return;
            holdsLock = false;
            PedLock tracker;
            if (!pedLocks.TryGetValue(lockedHandle, out tracker)) return;
            tracker.LockCount--;
            if (tracker.LockCount > 0) return;
            pedLocks.Remove(lockedHandle);
            if (tracker.LockedPed != null && tracker.LockedPed.Exists())
            {
                GTA.Native.Function.Call(Hash.SET_PED_SUFFERS_CRITICAL_HITS, tracker.LockedPed.Handle, !tracker.WasRagdollAllowed);
            }
        }

        private void StartChase()
        {
            chaseStartTime = Game.GameTime;
            UpdateChaseTask();
        }

        /// <summary>
        /// When the profile allows surface or roll and the target is alive, the range is raised to
        /// at least 8 and to 1.25 times the target's speed. With chaseRange 5, a target at 10 m/s
        /// gives 12.5.
        /// </summary>
        private void UpdateChaseTask()
        {
            float runtimeRange = chaseRange;
            if (AllowsSurface() || AllowsRoll())
            {
                if (IsAlive(target))
                {
                    runtimeRange = System.Math.Max(runtimeRange, System.Math.Max(8f, FlatSpeed(target) * 1.25f));
                    // The widened range is logged only when it moves by 0.75 or more since the
                    // last logged value.
                    if (System.Math.Abs(runtimeRange - lastLoggedRange) >= 0.75f)
                    {
                        lastLoggedRange = runtimeRange;
                        Log(string.Format(StringTable.ChaseRangeFormat(), FlatSpeed(Ped), FlatSpeed(target), runtimeRange, FlatDistance(Ped.Position, target.Position)));
                    }
                }
            }
            currentChaseRange = runtimeRange;
            // target must be non-null here; OnEnter reaches this path only after confirming the
            // target is alive.
            GTA.Native.Function.Call(Hash.TASK_GO_TO_ENTITY, Ped.Handle, target.Handle, -1, 0.05f, runtimeRange, 1073741824, 0);
        }

        /// <summary>
        /// The chosen profile decides. Before one is chosen, no manual id or a manual id with no
        /// entry counts as allowed.
        /// </summary>
        private bool AllowsSurface()
        {
            if (profile != null) return profile.AllowSurface;
            if (profileId <= 0) return true;
            DiveProfile manual = SpawnTable.GetEntryById(profileId);
            return manual == null || manual.AllowSurface;
        }

        private bool AllowsRoll()
        {
            if (profile != null) return profile.AllowRoll;
            if (profileId <= 0) return true;
            DiveProfile manual = SpawnTable.GetEntryById(profileId);
            return manual == null || manual.AllowRoll;
        }

        /// <summary>
        /// Re-reads all tuning only when StateTuning.Revision has changed, unless forced. The
        /// profile list is reloaded and preloaded each time it runs.
        /// </summary>
        private void RefreshTuning(bool force = false)
        {
            int revision = StateTuning.Revision;
            if (!force && revision == tuningRevision) return;
            float previousRange = chaseRange;
            tuningRevision = revision;
            profileId = forcedProfileId > 0 ? forcedProfileId : StateTuning.GetInt(StringTable.ProfileIdKey());
            chaseRange = StateTuning.Get(StringTable.ChaseRangeKey());
            moveRate = StateTuning.Get(StringTable.MoveRateKey());
            targetMoveRate = StateTuning.Get(StringTable.TargetMoveRateKey());
            leapSpeed = StateTuning.Get(StringTable.LeapSpeedKey());
            leapLift = StateTuning.Get(StringTable.LeapLiftKey());
            leadTime = StateTuning.Get(StringTable.LeadTimeKey());
            contactRadius = StateTuning.Get(StringTable.ContactRadiusKey());
            steering = StateTuning.Get(StringTable.SteeringKey());
            profiles = SpawnTable.GetSpawnableEntries();
            PreloadProfiles();
            // A changed chase range re-issues the chase during the approach. A forced refresh
            // skips this because OnEnter starts the chase itself.
            if (!force && stage == TackleStage.Approach && System.Math.Abs(previousRange - chaseRange) >= 0.0001f)
            {
                StartChase();
            }
            // The log shows the chosen profile's Drag formatted with the invariant culture, or a
            // placeholder text when no profile is chosen.
            string selected = profile != null ? profile.Drag.ToString(StringTable.DecimalFormat(), CultureInfo.InvariantCulture) : StringTable.TextSlot116();
            Log(string.Format(StringTable.TuningLogFormat(), revision, profileId, chaseRange, leapSpeed, leapLift, leadTime, contactRadius, steering, selected));
        }

        private void ApplyMoveRates()
        {
            // Move-rate overrides are applied to both peds only when the constructor asked for
            // them; OnExit resets both to 1.
            if (!overrideMoveRates) return;
            if (IsAlive(Ped))
            {
                GTA.Native.Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, Ped.Handle, GetMoveRate());
            }
            if (IsAlive(target))
            {
                GTA.Native.Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, target.Handle, targetMoveRate);
            }
        }

        private void ApplySprintBlend()
        {
            if (!IsAlive(Ped)) return;
            // Sets a minimum move blend ratio of 3.0 while the profile allows roll, otherwise 0.
            GTA.Native.Function.Call(Hash.SET_PED_MIN_MOVE_BLEND_RATIO, Ped.Handle, (AllowsRoll() ? 3.0f : 0f));
        }

        private void ResetSprintBlend()
        {
            if (IsAlive(Ped))
            {
                GTA.Native.Function.Call(Hash.SET_PED_MIN_MOVE_BLEND_RATIO, Ped.Handle, 0f);
            }
        }

        private float GetMoveRate()
        {
            return stage == TackleStage.Approach && IsAlive(target) && (AllowsSurface() || AllowsRoll()) ? ChaseMoveRate : moveRate;
        }

        /// <summary>
        /// Undoes everything the state may have set, whichever stage it ends in: attach,
        /// critical-hit lock, move blend, move rates and weapon.
        /// </summary>
        public override void OnExit()
        {
            if (attached)
            {
                if (IsAlive(Ped))
                {
                    GTA.Native.Function.Call(Hash.DETACH_ENTITY, Ped.Handle, false, true);
                }
                attached = false;
            }
            ReleaseLock();
            ResetSprintBlend();
            if (overrideMoveRates)
            {
                if (IsAlive(Ped))
                {
                    GTA.Native.Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, Ped.Handle, 1f);
                }
                if (IsAlive(target))
                {
                    GTA.Native.Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, target.Handle, 1f);
                }
            }
            // The weapon is re-equipped only if the ped still owns it.
            if (restoreWeapon && IsAlive(Ped) && savedWeapon != GTA.WeaponHash.Unarmed && Ped.Weapons.HasWeapon(savedWeapon))
            {
                GTA.Native.Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)savedWeapon, true);
            }
        }

        private void Log(string message)
        {
            DebugUtils.Log(config, string.Format(StringTable.LogFormat(), logTag, Ped?.Handle ?? 0, message));
        }

        private static bool IsAlive(GTA.Ped ped)
        {
            return ped != null && ped.Exists() && !ped.IsDead;
        }

        /// <summary>
        /// Removes height and normalizes. A near-zero vector is replaced by the fallback ped's flat
        /// forward direction; if that is also near zero, a zero vector is returned unnormalized.
        /// </summary>
        private static GTA.Math.Vector3 Flatten(GTA.Math.Vector3 vector, GTA.Ped fallback)
        {
            vector.Z = 0f;
            if (vector.Length() < 0.01f && fallback != null && fallback.Exists())
            {
                vector = fallback.ForwardVector;
                vector.Z = 0f;
            }
            if (vector.Length() > 0.01f) vector.Normalize();
            return vector;
        }

        /// <summary>
        /// Converts a flat direction to a heading in degrees within 0..360. (0,1) gives 0, (-1,0)
        /// gives 90, and (1,0) gives atan2(-1,0) = -90, which wraps to 270.
        /// </summary>
        private static float HeadingFrom(GTA.Math.Vector3 direction)
        {
            double heading = System.Math.Atan2(-direction.X, direction.Y) * 180.0 / System.Math.PI;
            return (float)(heading < 0 ? heading + 360.0 : heading);
        }

        /// <summary>
        /// Turns by the steering fraction along the shorter way round. From 350 to 10 the delta is
        /// 20, so steering 0.25 gives 355; from 10 to 350 the delta is -20, giving 5.
        /// </summary>
        private float BlendHeading(float from, float to)
        {
            float delta = to - from;
            while (delta > 180f) delta -= 360f;
            while (delta < -180f) delta += 360f;
            float current = from + delta * System.Math.Min(1f, System.Math.Max(0f, steering));
            current %= 360f;
            if (current < 0f) current += 360f;
            return current;
        }

        private static float FlatDistance(GTA.Math.Vector3 a, GTA.Math.Vector3 b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            return (float)System.Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Horizontal speed only, so falling or jumping does not count toward running or chase
        /// thresholds.
        /// </summary>
        private static float FlatSpeed(GTA.Ped ped)
        {
            GTA.Math.Vector3 v = ped.Velocity;
            return (float)System.Math.Sqrt(v.X * v.X + v.Y * v.Y);
        }

        private static float FlatDot(GTA.Math.Vector3 a, GTA.Math.Vector3 b)
        {
            return a.X * b.X + a.Y * b.Y;
        }

        private static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        /// <summary>
        /// One record per locked ped handle; LockCount is the number of instances currently holding
        /// the lock.
        /// </summary>
        private sealed class PedLock
        {
            public GTA.Ped LockedPed;
            public int LockCount;
            public bool WasRagdollAllowed;
        }
        /// <summary>
        /// Stages only move forward: Launch sets Lunge and ResolveLunge sets Restrain.
        /// </summary>
        private enum TackleStage { Approach = 0, Lunge = 1, Restrain = 2 }
    }
}
