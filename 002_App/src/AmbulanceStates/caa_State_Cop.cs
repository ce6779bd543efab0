/*
 * Two police states drive a ped through searches, advanced by repeated Process calls between
 * OnEnter and OnExit. The pat-down state holds an arrest area for its whole life and aligns the
 * ped on the suspect. It then plays one frisk clip forward and backward, and only on the last
 * sweep asks WeaponSurrender for a weapon, drops it at the sweep's end, and hands it to a cop
 * pickup or runs a nested ground-pickup state to its end. The trunk search moves through a fixed
 * phase order, and its findings step either moves the subject's weapon into the vehicle or gives
 * back one stowed earlier. Both states undo their own effects in OnExit: the arrest area and clips
 * for the pat-down, the boot for the trunk search.
 */
using System;
using System.Drawing;
using Animations;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace AmbulanceStates
{
    /// <summary>
    /// Pat-down of a surrendered suspect: the searching ped lines up on the suspect, plays the
    /// frisk clip forward and back for a number of sweeps and resolves any weapon that turns up.
    /// </summary>
    [StateAction("COP_SEARCH")]
    [EditorInfo("Cop Search Suspect", "Police")]
    internal class CopSearchSuspectState : StateBase
    {
        /// <summary>
        /// One frisk clip with its timing.
        /// </summary>
        private sealed class SearchAnimProfile
        {
            /// <summary>
            /// The three strings are a log label, an animation dictionary and a clip name; the
            /// dictionary and clip pair is passed to every animation native below.
            /// </summary>
            public readonly string Label, Dictionary, Animation;
            /// <summary>
            /// All four of MinAngle, MaxAngle, CycleLength and StartPhase are clip times compared
            /// against GET_ENTITY_ANIM_CURRENT_TIME: StartPhase is where the clip begins, MinAngle
            /// where the weapon check fires, MaxAngle where a found weapon drops and CycleLength
            /// where a forward sweep turns around.
            /// </summary>
            public readonly float MinAngle, MaxAngle, CycleLength, StartPhase, PlaybackSpeed;
            /// <summary>
            /// Number of sweeps (forward or backward passes) the frisk plays; the weapon check and
            /// drop only happen on the last one.
            /// </summary>
            public readonly int SwingLimit;
            public SearchAnimProfile(string label, string dictionary, string animation, float minAngle, float maxAngle, float cycleLength, float startPhase = 0f, float playbackSpeed = 1f, int swingLimit = 1)
            {
                Label = label;
                Dictionary = dictionary;
                Animation = animation;
                MinAngle = minAngle;
                MaxAngle = maxAngle;
                CycleLength = cycleLength;
                StartPhase = startPhase;
                PlaybackSpeed = playbackSpeed;
                // Clamped so at least one sweep runs; 0 or a negative value becomes 1.
                SwingLimit = swingLimit < 1 ? 1 : swingLimit;
            }
        }

        /// <summary>
        /// Untuned fallback with one sweep: starting from time 0 at normal speed, the check fires
        /// at 0.55, the drop at 0.70 and the clip ends at 0.99.
        /// </summary>
        private static readonly SearchAnimProfile DefaultProfile = new SearchAnimProfile(StringTable.bwJ(), StringTable.bwj(), StringTable.bwK(), 0.55f, 0.70f, 0.99f);
        /// <summary>
        /// Shared by every instance; used both to pick between the default and tuned profile and to
        /// roll the sweep count.
        /// </summary>
        private static readonly Random Rng = new Random();
        /// <summary>
        /// Builds a profile whose timings and sweep count come from StateTuning, so each call can
        /// yield a different sweep count.
        /// </summary>
        private static SearchAnimProfile CreateTunedProfile()
        {
            return new SearchAnimProfile(
                StringTable.bWM(), StringTable.bWm(), StringTable.bWN(),
                StateTuning.Get(StringTable.awv()), StateTuning.Get(StringTable.awX()),
                StateTuning.Get(StringTable.awp()), StateTuning.Get(StringTable.awO()), StateTuning.Get(StringTable.awR()), RollSwingLimit());
        }

        /// <summary>
        /// Returns a random sweep count between two tuned bounds, inclusive at both ends.
        /// </summary>
        private static int RollSwingLimit()
        {
            int lo = StateTuning.GetInt(StringTable.aws());
            int hi = StateTuning.GetInt(StringTable.awU());
            // Bounds given in the wrong order are swapped rather than rejected, so 4 and 2 become
            // the range 2 to 4.
            if (hi < lo)
            {
                int swap = lo;
                lo = hi;
                hi = swap;
            }
            // The lower bound is raised to 1, and when the upper bound does not exceed it the
            // lower bound is returned as is: bounds 0 and 0 give 1. Bounds 2 and 4 call Next(2,
            // 5), which yields 2, 3 or 4 because the upper argument of Random.Next is exclusive.
            if (lo < 1) lo = 1;
            return hi > lo ? Rng.Next(lo, hi + 1) : lo;
        }

        public override string DisplayName { get { return StringTable.bWn(); } }
        public override Color DebugColor { get { return Color.Yellow; } }

        /// <summary>
        /// Ped being frisked; it may be the player, in which case the hands-up handling and speech
        /// suppression skip it.
        /// </summary>
        private readonly Ped suspect;
        private readonly Config config;
        private readonly Interaction interaction;
        private readonly bool cancelIfPlayerMoves;
        /// <summary>
        /// When set, OnExit leaves the suspect's hands-up pose alone instead of ending it.
        /// </summary>
        private readonly bool isExternal;
        /// <summary>
        /// Forces the tuned profile; otherwise each profile roll picks it with even odds.
        /// </summary>
        private readonly bool forceTunedProfile;

        private const string CutsceneDictionary = "car_steal_3_mcs_3-4";
        /// <summary>
        /// Chosen when the aligner is created in Process and reused by every frisk step and by
        /// OnExit to stop the clip; it stays null if the state exits before alignment begins.
        /// </summary>
        private SearchAnimProfile profile;
        /// <summary>
        /// Set once the start-phase seek and speed change have taken effect, so UpdateFrisk stops
        /// adjusting playback.
        /// </summary>
        private bool playbackPrepared;

        private const int StallCheckDelayMs = 400;
        /// <summary>
        /// Game time at which to check that the clip moved after a reversal; 0 means no check is
        /// pending.
        /// </summary>
        private int stallCheckTime;
        /// <summary>
        /// Clip time at the moment of reversal, the baseline for that check.
        /// </summary>
        private float stallCheckAnimTime;
        private const float AlignOffset = -0.6f;
        private const float AlignHeadingOffset = 45f;
        /// <summary>
        /// Fallback thresholds for accepting a failed alignment: within 2 of the suspect and a
        /// HeadingDifference bearing of at least 120.
        /// </summary>
        private const float FallbackMaxDistance = 2f, FallbackMinBearing = 120f;
        /// <summary>
        /// A failed approach is retried once; the second rejected failure aborts the search.
        /// </summary>
        private const int MaxAlignRetries = 2;
        private const string IntroContextName = "CopControlPoliceIntro";
        private int alignRetries;
        private PedAligner aligner;
        /// <summary>
        /// friskStarted switches Process over to UpdateFrisk; animStarted records that the clip has
        /// been seen playing at least once, which the stop detection depends on.
        /// </summary>
        private bool friskStarted;
        private bool animStarted;
        /// <summary>
        /// searchRequested makes the WeaponSurrender call happen once, weaponDropped makes the drop
        /// happen once, and pickupHandedOff records that a cop pickup or the nested ground pickup
        /// has taken over the dropped weapon.
        /// </summary>
        private bool searchRequested;
        private bool weaponDropped;
        private bool pickupHandedOff;
        /// <summary>
        /// Nested state for picking a dropped weapon off the ground; while it is set, Process only
        /// forwards to it.
        /// </summary>
        private StateSearchBody pickupState;
        private WeaponSurrender.WeaponClaim weaponClaim;
        /// <summary>
        /// Tracks whether StartArrestArea is outstanding so the area is stopped only once.
        /// </summary>
        private bool arrestAreaActive;

        private const int FaceNudgeIntervalMs = 600;
        /// <summary>
        /// Earliest game time for the next nudge; set to 0 to force an immediate one.
        /// </summary>
        private int nextFaceNudgeTime;

        /// <summary>
        /// sweepCount starts at 1 for the first forward pass and grows at each reversal;
        /// playingForward gives the direction of the current sweep.
        /// </summary>
        private int sweepCount = 1;
        private bool playingForward = true;

        internal bool IsSearchRequested { get { return searchRequested; } }
        /// <summary>
        /// True only after the weapon check ran and reported a successful claim.
        /// </summary>
        internal bool IsWeaponFound { get { return searchRequested && weaponClaim.Success; } }

        public CopSearchSuspectState(Ped ped, int id, Ped suspect, Config cfg, Interaction interaction = null,
            bool cancelIfPlayerMoves = false, bool isExternal = false, bool forceTunedProfile = false)
            : base(ped, id)
        {
            this.suspect = suspect;
            config = cfg;
            this.interaction = interaction;
            this.cancelIfPlayerMoves = cancelIfPlayerMoves;
            this.isExternal = isExternal;
            this.forceTunedProfile = forceTunedProfile;
        }

        /// <summary>
        /// The flag is cleared before the stop, so a second call does nothing.
        /// </summary>
        private void ReleaseArrestArea()
        {
            if (!arrestAreaActive) return;
            arrestAreaActive = false;
            ArrestArea.StopArrestArea(config, StringTable.bWO());
        }

        public override void OnEnter()
        {
            // The arrest area is centred on the suspect when it exists and on the searching ped
            // otherwise.
            ArrestArea.StartArrestArea((suspect != null && suspect.Exists() ? suspect.Position : Ped.Position), config.ArrestAreaBlockRadius, config,
                StringTable.bWO(), null);
            arrestAreaActive = true;
            // Both possible frisk dictionaries are requested up front because the profile is not
            // chosen until alignment starts.
            Function.Call(Hash.REQUEST_ANIM_DICT, DefaultProfile.Dictionary);
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.bWm());
            AnimUtils.RequestHandsUp();

            if (suspect != null && !suspect.IsPlayer)
                PedSpeech.PlayRandomLine(Ped, PedSpeech.GetSpeeches(config, StringTable.bWo()));
            // The suspect stays quiet for the whole search; OnExit lifts this.
            SetSuspectSpeechSuppressed(true);
            Status = StringTable.bWP();
        }

        public override void Process()
        {
            // Kept updated on every tick, even while a nested pickup runs.
            ArrestArea.UpdateArrestArea(config);
            // A vanished or dead suspect ends the state at once, including any nested pickup,
            // whose exit is then left to OnExit.
            if (suspect == null || !suspect.Exists() || suspect.IsDead)
            {
                IsDone = true;
                return;
            }

            // A ground pickup handed off after a find runs to its end, then the search is over.
            if (pickupState != null)
            {
                pickupState.Process();
                if (pickupState.IsDone)
                {
                    pickupState.OnExit();
                    pickupState = null;
                    IsDone = true;
                }
                return;
            }

            // Once the clip has been started, alignment is never revisited.
            if (friskStarted)
            {
                UpdateFrisk();
                return;
            }

            // The aligner is null on the first tick and again after each rejected alignment
            // failure, so a retry builds a fresh aligner and rolls the profile again.
            if (aligner == null)
            {
                aligner = new PedAligner(Ped, suspect, AlignOffset, false, 0f, 0f, true, AlignHeadingOffset, 0f, 0f, false, false);
                // Without forceTunedProfile, Rng.Next(2) returns 0 or 1, so the default profile is
                // used half the time.
                profile =
                    forceTunedProfile || Rng.Next(2) != 0
                        ? CreateTunedProfile()
                        : DefaultProfile;
                DebugUtils.Log(config, string.Format(
                    StringTable.bWp(),
                    Ped.Handle, profile.Label, suspect.Handle) +
                    StringTable.bWQ() +
                    (forceTunedProfile ? StringTable.bWR() : StringTable.bWq()) +
                    StringTable.TextSlot51() + string.Format(StringTable.bWr(), profile.StartPhase, profile.MinAngle, profile.MaxAngle) +
                    string.Format(StringTable.bWS(), profile.CycleLength, profile.PlaybackSpeed) +
                    string.Format(StringTable.bWs(), profile.SwingLimit));

                // The sweep logic expects StartPhase < MinAngle and MaxAngle < CycleLength; a
                // profile out of that order is only logged and still used. The default passes,
                // since 0 < 0.55 and 0.70 < 0.99.
                if (profile.StartPhase >= profile.MinAngle || profile.MaxAngle >= profile.CycleLength)
                {
                    DebugUtils.Log(config, string.Format(StringTable.bWT(), Ped.Handle, profile.Label) +
                        string.Format(StringTable.bWt(), profile.StartPhase, profile.MinAngle) +
                        string.Format(StringTable.bWU(), profile.MaxAngle, profile.CycleLength) +
                        StringTable.bWu());
                }
            }

            bool alignmentFailed = false;
            PedAligner.Status alignment = aligner.Update();
            // While the ped is still walking, the remaining distance is shown and nothing else
            // happens this tick.
            if (alignment == PedAligner.Status.Moving)
            {
                Status = string.Format(StringTable.bTc(), aligner.DistanceToSpot);
                return;
            }

            if (alignment == PedAligner.Status.Failed)
            {
                // A failed approach can still be close enough to frisk from.
                if (!TryAcceptFailedAlignment()) return;
                // An accepted fallback skips the pose log below, since the aligner has already
                // been discarded.
                alignmentFailed = true;
            }

            if (!alignmentFailed)
            {
                DebugUtils.Log(config, string.Format(StringTable.bWV(), Ped.Handle, suspect.Handle, aligner.PoseReport()));
            }

            KeepSuspectHandsUp();
            // The searcher takes the suspect's heading, so both face the same way.
            Ped.Heading = suspect.Heading;

            // The frisk waits here, re-requesting on each tick, until the chosen dictionary is
            // loaded.
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, profile.Dictionary))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, profile.Dictionary);
                Status = StringTable.bWv();
                return;
            }

            BeginFrisk();
        }

        /// <summary>
        /// Re-applies the suspect's hands-up pose when it has stopped, and leaves players alone; if
        /// the dictionary is not ready it only requests it, and a later call tries again.
        /// </summary>
        private void KeepSuspectHandsUp()
        {
            if (suspect == null || !suspect.Exists() || suspect.IsDead || suspect.IsPlayer) return;
            if (!AnimUtils.IsDictReady(StringTable.aLd()))
            {
                AnimUtils.RequestHandsUp();
                return;
            }
            if (Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, suspect.Handle, StringTable.aLd(), StringTable.aLe(), 3)) return;
            AnimUtils.PlayHandsUpBase(suspect);
        }

        /// <summary>
        /// friskStarted is set first so every later Process tick goes straight to UpdateFrisk. The
        /// searcher's tasks are cleared and it is unarmed before the clip starts with a duration of
        /// -1, so the sweep logic, not a timer, decides when the frisk ends.
        /// </summary>
        private void BeginFrisk()
        {
            friskStarted = true;
            Status = StringTable.bWW();
            SetSuspectSpeechSuppressed(true);
            KeepSuspectHandsUp();
            Ped.Task.ClearAll();
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)WeaponHash.Unarmed, true);
            Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, profile.Dictionary, profile.Animation, 8f, -8f, -1, 2, 0f, false, false, false);
            DebugUtils.Log(config, string.Format(StringTable.bWw(), Ped.Handle, suspect.Handle));
        }

        /// <summary>
        /// Drives the frisk from the clip time read on each tick. Each sweep runs between
        /// StartPhase and CycleLength in the current direction, and at an end the speed sign flips
        /// to reverse until SwingLimit sweeps have run. On the last sweep the weapon check fires
        /// when the clip passes the check point, and a found weapon drops when it passes the drop
        /// point.
        /// </summary>
        private void UpdateFrisk()
        {
            // Read before any seek below, so every decision on this tick uses the pre-seek time.
            float time0 = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, profile.Dictionary, profile.Animation);
            bool poses = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, profile.Dictionary, profile.Animation, 3);
            // animStarted latches true, while poses itself falls back to false when the clip
            // stops.
            if (poses) animStarted = true;

            // Skip to the start phase and set the playback speed once the clip is running.
            if (!playbackPrepared && animStarted && (profile.StartPhase > 0f || profile.PlaybackSpeed != 1f))
            {
                float time = Function.Call<float>(
                    Hash.GET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, profile.Dictionary, profile.Animation);
                // The seek repeats on each tick until the read time reaches StartPhase, and only
                // then is playback marked prepared. With StartPhase 0 and a non-default speed, the
                // else branch runs on the first tick and just sets the speed.
                if (profile.StartPhase > 0f && time < profile.StartPhase)
                {
                    Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, profile.Dictionary, profile.Animation, profile.StartPhase);
                    if (profile.PlaybackSpeed != 1f)
                        Function.Call(Hash.SET_ENTITY_ANIM_SPEED, Ped.Handle, profile.Dictionary, profile.Animation, profile.PlaybackSpeed);
                }
                else
                {
                    playbackPrepared = true;
                    if (profile.StartPhase > 0f) DebugUtils.Log(config, string.Format(
                        StringTable.bWX(),
                        Ped.Handle, profile.Animation, profile.StartPhase, time));
                    if (profile.PlaybackSpeed != 1f)
                    {
                        Function.Call(Hash.SET_ENTITY_ANIM_SPEED, Ped.Handle, profile.Dictionary, profile.Animation, profile.PlaybackSpeed);
                        DebugUtils.Log(config, string.Format(
                            StringTable.bWx(),
                            Ped.Handle, profile.PlaybackSpeed, profile.Animation));
                    }
                }
            }

            // atMiddle is true only on the final sweep; with the default SwingLimit of 1 it is
            // true from the start.
            bool atMiddle = sweepCount >= profile.SwingLimit;
            // Backward sweeps mirror the check and drop points across the clip span. For the
            // default profile, forward checks at 0.55 and drops at 0.70, while backward would use
            // 0 + 0.99 - 0.55 = 0.44 and 0.99 - 0.70 = 0.29, reached as the time falls.
            float sweepStartT = playingForward ? profile.MinAngle : profile.StartPhase + profile.CycleLength - profile.MinAngle;
            float sweepEndT = playingForward ? profile.MaxAngle : profile.StartPhase + profile.CycleLength - profile.MaxAngle;
            bool pastStart = playingForward ? time0 >= sweepStartT : time0 <= sweepStartT;
            bool endingSweep = playingForward ? time0 >= sweepEndT : time0 <= sweepEndT;

            // The non-short-circuit & evaluates every operand but gives the same result; the check
            // runs at most once because searchRequested is set first.
            if (!searchRequested & atMiddle & pastStart)
            {
                searchRequested = true;
                weaponClaim = WeaponSurrender.ResolveSurrender(Ped, suspect, config, interaction,
                    StringTable.bWY(), cancelIfPlayerMoves);
            }

            // The drop happens once, on the final sweep past the drop point, and only for a
            // successful claim.
            if ((weaponClaim.Success && !weaponDropped) & atMiddle & endingSweep)
            {
                weaponDropped = true;
                WeaponHash found = WeaponSurrender.DropClaimedWeapon(suspect, weaponClaim);
                DebugUtils.Log(config, string.Format(StringTable.bWy(), Ped.Handle, found, suspect.Handle));
                // Offered to a cop pickup at once; if that is declined, the ground pickup is tried
                // when the clip ends.
                TryHandOffPickup();
            }

            // At either end of the clip: reverse for another sweep, or finish.
            if (playingForward ? time0 >= profile.CycleLength : time0 <= profile.StartPhase)
            {
                // Forward sweeps end at CycleLength and backward ones at StartPhase. With
                // SwingLimit 3: forward to CycleLength, reverse (sweep 2), backward to StartPhase,
                // reverse (sweep 3), then forward again with the check and drop, finishing at
                // CycleLength.
                if (!atMiddle)
                {
                    sweepCount++;
                    playingForward = !playingForward;
                    // A negative speed plays the clip backwards, which reverses it without
                    // restarting.
                    Function.Call(Hash.SET_ENTITY_ANIM_SPEED, Ped.Handle, profile.Dictionary, profile.Animation, playingForward ? profile.PlaybackSpeed : -profile.PlaybackSpeed);
                    // Arms the stall check 400 ms ahead, with the current clip time as the
                    // baseline.
                    stallCheckTime = Game.GameTime + StallCheckDelayMs;
                    stallCheckAnimTime = time0;
                    DebugUtils.Log(config, string.Format(StringTable.bWZ(),
                        Ped.Handle, sweepCount, profile.SwingLimit, suspect.Handle) + string.Format(StringTable.bWz(),
                        playingForward ? StringTable.bwa() : StringTable.bwA(), time0));
                    return;
                }

                // A dropped weapon that nobody took starts the nested ground pickup; if nothing
                // can be claimed, the state just finishes.
                if (weaponDropped && !pickupHandedOff && TryStartGroundPickup())
                    return;

                IsDone = true;
                return;
            }

            // Shortly after a reversal, log if the clip has not moved in the new direction.
            if (stallCheckTime > 0 && Game.GameTime >= stallCheckTime)
            {
                // A stall is only logged; the sweep keeps waiting for the clip to reach its end.
                bool progressed = playingForward ? time0 > stallCheckAnimTime : time0 < stallCheckAnimTime;
                if (!progressed)
                {
                    DebugUtils.Log(config, string.Format(
                        StringTable.bwB(),
                        Ped.Handle, sweepCount) +
                        string.Format(StringTable.bwb(),
                        playingForward ? StringTable.bwa() : StringTable.bwA(), stallCheckAnimTime) +
                        string.Format(StringTable.bwC(), time0, StallCheckDelayMs));
                }
                // Cleared so the check runs once per reversal.
                stallCheckTime = 0;
            }

            // The clip stopped on its own: settle any pending weapon drop and finish.
            if (animStarted && !poses)
            {
                // If the clip stopped before the drop point, a successful claim is still dropped
                // here and offered for pickup.
                if ((searchRequested && weaponClaim.Success && !weaponDropped))
                {
                    WeaponSurrender.DropClaimedWeapon(suspect, weaponClaim);
                    weaponDropped = true;
                    TryHandOffPickup();
                }

                DebugUtils.Log(config, string.Format(StringTable.bwc(), Ped.Handle, time0));
                if (weaponDropped && !pickupHandedOff && TryStartGroundPickup())
                    return;
                IsDone = true;
            }
        }

        /// <summary>
        /// Hands the dropped weapon to CopPickup unless it was already handed off, no interaction
        /// is set, the scene executor is busy with live peds, or AlliesB holds more than one entry.
        /// In those cases pickupHandedOff stays false and the ground pickup remains the fallback.
        /// </summary>
        private void TryHandOffPickup()
        {
            if (pickupHandedOff || interaction == null || suspect == null || !suspect.Exists()) return;
            if ((interaction.SceneExecutor != null && interaction.SceneExecutor.IsBusyWithLivePeds())
                || (interaction.AlliesB != null && interaction.AlliesB.Count > 1))
            {
                DebugUtils.Log(config, string.Format(StringTable.bwD(), Ped.Handle));
                return;
            }
            if (CopPickup.TryStartCopPickup(interaction, suspect, config, StringTable.bWY(), Ped))
                pickupHandedOff = true;
        }

        /// <summary>
        /// Claims the nearest registered dropped weapon for this ped and runs a ground-pickup
        /// StateSearchBody nested inside this state, which Process forwards to until it finishes.
        /// Returns false when the ped is gone or nothing could be claimed.
        /// </summary>
        private bool TryStartGroundPickup()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead) return false;
            if (WeaponDropRegistry.TryClaimNearest(Ped, out Vector3 spot, out WeaponHash held, out Prop prop))
            {
                pickupState = StateSearchBody.ForGroundPickup(Ped, 9000, spot, held, config, true, true, prop, 5f, false);
                // OnEnter is called here because this state drives the nested one directly from
                // Process and OnExit.
                pickupState.OnEnter();
                pickupHandedOff = true;
                Status = StringTable.bwd();
                DebugUtils.Log(config, string.Format(
                    StringTable.bwE(), Ped.Handle, held));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Asks the suspect's SurrenderState, if that is its current state, to turn toward the
        /// searcher, at most once every 600 ms.
        /// </summary>
        private void NudgeSuspectToFace()
        {
            if (suspect == null || !suspect.Exists()) return;
            if (Game.GameTime < nextFaceNudgeTime) return;
            nextFaceNudgeTime = Game.GameTime + FaceNudgeIntervalMs;
            (PedStateRegistry.GetStateMachine(suspect)?.CurrentState as SurrenderState)?.TryFaceNeighbor(Ped);
        }

        /// <summary>
        /// Forwards to the suspect's SurrenderState; it does nothing for a player suspect or for
        /// one in another state.
        /// </summary>
        private void SetSuspectSpeechSuppressed(bool suppressed)
        {
            if (suspect == null || !suspect.Exists() || suspect.IsPlayer) return;
            (PedStateRegistry.GetStateMachine(suspect)?.CurrentState as SurrenderState)?.SetSpeechSuppressed(suppressed);
        }

        /// <summary>
        /// Decides whether a failed approach is close enough to frisk anyway: a distance of 1.5
        /// with a bearing of 150 is accepted. Otherwise it nudges the suspect to face the searcher,
        /// counts a retry and returns false. The first rejection leaves the retry to the next
        /// Process tick; the second aborts.
        /// </summary>
        private bool TryAcceptFailedAlignment()
        {
            float distance = Ped.Position.DistanceTo(suspect.Position);
            float bearing = VectorMath.HeadingDifference(
                suspect.Position, suspect.Heading, Ped.Position);
            // The failure reason is read before the aligner is discarded below.
            string reason = aligner?.FailureReason ?? StringTable.Jl();
            if (aligner != null)
                DebugUtils.Log(config, string.Format(
                    StringTable.bwe(),
                    Ped.Handle, suspect.Handle, aligner.PoseReport()));
            // Clearing the aligner makes Process build a new one, which is how a retry starts.
            aligner = null;

            if (distance <= FallbackMaxDistance && bearing >= FallbackMinBearing)
            {
                DebugUtils.Log(config, string.Format(
                    StringTable.bwF(),
                    Ped.Handle, reason, distance) +
                               string.Format(StringTable.bwf(),
                    suspect.Handle, bearing));
                // Resets the retry count once a fallback is accepted.
                alignRetries = 0;
                return true;
            }

            // Close but at the wrong angle: this is logged separately before falling through to
            // the retry path.
            if (distance <= FallbackMaxDistance)
            {
                DebugUtils.Log(config, string.Format(
                        StringTable.bwG(),
                        Ped.Handle, reason, distance) +
                               string.Format(StringTable.bwg(),
                        suspect.Handle, bearing, FallbackMinBearing) +
                               StringTable.bwH());
            }

            // Zeroing the timer bypasses the 600 ms limit so the nudge happens now.
            nextFaceNudgeTime = 0;
            NudgeSuspectToFace();
            alignRetries++;
            if (alignRetries >= MaxAlignRetries)
            {
                AbortSearch(string.Format(StringTable.bwh(), reason, distance, alignRetries));
                return false;
            }
            DebugUtils.Log(config, string.Format(
                StringTable.bwI(),
                Ped.Handle, reason, distance, alignRetries, MaxAlignRetries));
            return false;
        }

        /// <summary>
        /// Ends the state with a spoken line and leaves cleanup to OnExit.
        /// </summary>
        private void AbortSearch(string reason)
        {
            DebugUtils.Log(config, string.Format(StringTable.bwi(), Ped.Handle, suspect.Handle, reason));
            PedSpeech.PlaySpeech(Ped, StringTable.bsm(), StringTable.kF());
            IsDone = true;
        }

        /// <summary>
        /// Runs from whatever point was reached. A nested pickup still running is exited and its
        /// registry claim released; one that finished normally was already exited in Process. The
        /// frisk clip is stopped only if a profile was chosen.
        /// </summary>
        public override void OnExit()
        {
            ReleaseArrestArea();
            if (pickupState != null)
            {
                pickupState.OnExit();
                pickupState = null;
                WeaponDropRegistry.ReleaseClaim(Ped);
            }
            SetSuspectSpeechSuppressed(false);
            if (Ped != null && Ped.Exists() && profile != null)
                Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, profile.Dictionary, profile.Animation, -4f);

            // The suspect's hands-up pose is ended unless isExternal; if the dictionary is not
            // loaded, only a request is made and no exit clip plays.
            if (!isExternal && suspect != null && suspect.Exists())
            {
                if (AnimUtils.IsDictReady(StringTable.aLd()))
                    AnimUtils.PlayHandsUpExit(suspect);
                else
                    AnimUtils.RequestHandsUp();
            }
        }
    }

    /// <summary>
    /// Trunk search: the ped walks to the rear of a nearby searchable vehicle, opens the boot,
    /// searches it, then stows the target's weapon there or hands back one stowed earlier.
    /// </summary>
    [StateAction("COP_SEARCH_VEHICLE")]
    [EditorInfo("Cop Search Vehicle Trunk", "Police")]
    internal class CopSearchVehicleState : StateBase
    {
        /// <summary>
        /// RealignTolerance is the largest distance from the rear standing spot accepted after
        /// alignment; FindScore is added to the interaction when a weapon is stowed.
        /// </summary>
        private const float RealignTolerance = 2f, FindScore = 40f;

        public override string DisplayName { get { return StringTable.bwk(); } }
        public override Color DebugColor { get { return Color.Gold; } }

        private readonly Ped subject;
        private readonly Config config;
        private readonly Interaction interaction;
        private readonly float searchRadius;

        /// <summary>
        /// Computed once per vehicle and used for both the aligner and the standing-spot check, so
        /// the two agree.
        /// </summary>
        private float rearOffset;
        /// <summary>
        /// Matches the 4000 ms scenario started when searching begins.
        /// </summary>
        private const int SearchDurationMs = 4000;
        private SearchPhase phase = SearchPhase.Approach;
        private Vehicle vehicle;
        private PedAligner aligner;
        private VehicleTrunkUtils.BootMotion bootMotion;
        /// <summary>
        /// Time the current phase began; Searching measures its length from it.
        /// </summary>
        private int phaseStartTime;
        /// <summary>
        /// Next game time at which the door is re-opened during the search.
        /// </summary>
        private int nextDoorNudgeTime;

        private static readonly string SearchScenario = StringTable.bwt();

        private enum SearchPhase
        {
            Approach,
            Opening,
            Searching,
            Closing,
            Finished
        }

        public CopSearchVehicleState(Ped ped, int id, Ped subject, Config cfg, Interaction interaction = null, float radius = 15f)
            : base(ped, id)
        {
            this.subject = subject;
            config = cfg;
            this.interaction = interaction;
            // A non-positive radius falls back to 15.
            searchRadius = radius > 0f ? radius : 15f;
        }

        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            VehicleTrunkUtils.RequestAnims();
            // The vehicle is sought around the subject, or around the ped when there is no
            // subject.
            Vector3 searchFrom = subject != null && subject.Exists() ? subject.Position : Ped.Position;
            vehicle = VehicleTrunkUtils.FindSearchableVehicle(searchFrom, searchRadius, config);
            // No searchable vehicle in range ends the state straight away.
            if (vehicle == null)
            {
                DebugUtils.Log(config, string.Format(
                    StringTable.bwL(),
                    Ped.Handle, searchRadius));
                IsDone = true;
                return;
            }

            rearOffset = VehicleTrunkUtils.RearStandOffset(vehicle);
            aligner = new PedAligner(Ped, vehicle, rearOffset, false, 0f, 0.45f, true, 0f, 0f, 0f, false, false);

            phaseStartTime = Game.GameTime;
            nextDoorNudgeTime = 0;
            Status = StringTable.bwl();

            DebugUtils.Log(config, string.Format(
                StringTable.bwM(),
                Ped.Handle, vehicle.Handle) +
                string.Format(StringTable.bwm(), vehicle.DisplayName, rearOffset));
        }

        public override void Process()
        {
            // A lost or destroyed vehicle aborts the search in any phase, including mid-close.
            if (vehicle == null || !vehicle.Exists() || vehicle.IsDead)
            {
                Abort(StringTable.bRN());
                return;
            }

            // Overall timeout taken from the base Duration and StartTime; a Duration of 0 or less
            // disables it.
            if (Duration > 0 && Game.GameTime - StartTime > Duration)
            {
                Abort(StringTable.agg());
                return;
            }

            // Phases only move forward, from Approach through Opening, Searching and Closing to
            // Finished.
            switch (phase)
            {
                case SearchPhase.Approach:
                    UpdateApproach();
                    break;
                case SearchPhase.Opening:
                    AdvanceAfterMotion(SearchPhase.Searching, StringTable.bwN());
                    break;
                case SearchPhase.Searching:
                    UpdateSearching();
                    break;
                case SearchPhase.Closing:
                    AdvanceAfterMotion(SearchPhase.Finished, null);
                    break;
                case SearchPhase.Finished:
                    IsDone = true;
                    break;
            }
        }

        /// <summary>
        /// Waits for the aligner, then requires the ped to stand within 2 of the rear standing
        /// spot; a failed or off-target alignment aborts rather than retrying. Opening starts only
        /// once the trunk animations are loaded.
        /// </summary>
        private void UpdateApproach()
        {
            PedAligner.Status alignment = aligner.Update();
            if (alignment == PedAligner.Status.Moving)
            {
                Status = string.Format(StringTable.bRO(), aligner.DistanceToSpot);
                return;
            }

            if (alignment == PedAligner.Status.Failed)
            {
                Abort(StringTable.bRn() + aligner.FailureReason + StringTable.TextSlot7());
                return;
            }

            if (Ped.Position.DistanceTo(VehicleTrunkUtils.StandingSpot(vehicle, rearOffset)) > RealignTolerance)
            {
                Abort(StringTable.bRo());
                return;
            }

            if (!VehicleTrunkUtils.AnimsReady())
            {
                VehicleTrunkUtils.RequestAnims();
                Status = StringTable.bRP();
                return;
            }

            bootMotion = VehicleTrunkUtils.BeginOpen(Ped, vehicle);

            phase = SearchPhase.Opening;
            phaseStartTime = Game.GameTime;
            Status = StringTable.brM();
        }

        /// <summary>
        /// Waits for the running boot motion to finish, then moves on to the next phase.
        /// </summary>
        private void AdvanceAfterMotion(SearchPhase next, string status)
        {
            // A null motion counts as finished, so the phase advances at once.
            bootMotion?.Update();
            if (bootMotion != null && !bootMotion.IsFinished)
                return;

            bootMotion = null;
            phase = next;
            phaseStartTime = Game.GameTime;
            if (next == SearchPhase.Searching)
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, Ped.Handle, SearchScenario, 4000, true);
            if (status != null)
                Status = status;
        }

        private void UpdateSearching()
        {
            // For the first 4000 ms of the phase, the door is re-opened every 500 ms. After that,
            // findings are resolved and closing begins on the same tick, so the findings run only
            // once.
            if (Game.GameTime - phaseStartTime < SearchDurationMs)
            {
                // Keep the boot open while the search plays.
                if (Game.GameTime >= nextDoorNudgeTime && vehicle != null && vehicle.Exists())
                {
                    Function.Call(Hash.SET_VEHICLE_DOOR_OPEN, vehicle.Handle, 5, false, false);
                    nextDoorNudgeTime = Game.GameTime + 500;
                }
                return;
            }

            ResolveFindings();
            BeginClosing();
        }

        /// <summary>
        /// Stows the target's held weapon in the trunk; otherwise gives back a weapon stowed
        /// there earlier; otherwise reports an empty trunk.
        /// </summary>
        private void ResolveFindings()
        {
            // Target is null when the subject is missing or dead, so such a subject neither loses
            // nor receives a weapon.
            Ped target = subject != null && subject.Exists() && !subject.IsDead ? subject : null;
            Weapon held = target != null ? target.Weapons?.Current : null;
            // Unarmed and thrown weapons are not stowed; in that case the trunk is checked for an
            // earlier weapon instead.
            if (held != null && held.Group != WeaponGroup.Unarmed && held.Group != WeaponGroup.Thrown)
            {
                // The hash is captured before removal, so the stowed value is the held weapon's.
                uint hash = (uint)held.Hash;
                target.Weapons.Remove(held.Hash);
                VehicleTrunkUtils.StowWeapon(vehicle, hash);
                PedSpeech.PlaySpeech(Ped, StringTable.bwn(), StringTable.kF());
                interaction?.AddScore(StringTable.alN(), FindScore, 100f);
                NotificationHelper.ShowLocalizedMessage(config, StringTable.bwO(), StringTable.bwo(), 5000);
                DebugUtils.Log(config, string.Format(
                    StringTable.bwP(),
                    Ped.Handle, held.Hash, subject.Handle) +
                    string.Format(StringTable.bwp(), vehicle.Handle, FindScore));
                return;
            }

            if (VehicleTrunkUtils.TakeStowedWeapon(vehicle, out uint taken))
            {
                // Only a living subject receives the weapon, with 30 rounds of ammunition.
                if (target != null) Function.Call(Hash.GIVE_WEAPON_TO_PED, subject.Handle, taken, 30, false, false);
                NotificationHelper.ShowLocalizedMessage(config, StringTable.bwQ(), StringTable.bwq(), 5000);
                DebugUtils.Log(config, string.Format(
                    StringTable.bwR(),
                    Ped.Handle, taken, vehicle.Handle));
                return;
            }

            NotificationHelper.ShowLocalizedMessage(config, StringTable.bwr(), StringTable.bwS(), 5000);
            DebugUtils.Log(config, string.Format(StringTable.bws(), Ped.Handle, vehicle.Handle));
        }

        /// <summary>
        /// The close is animated when the animations are loaded; otherwise the door is shut
        /// directly and the state jumps to Finished.
        /// </summary>
        private void BeginClosing()
        {
            if (VehicleTrunkUtils.AnimsReady())
            {
                bootMotion = VehicleTrunkUtils.BeginClose(Ped, vehicle, null);
                phase = SearchPhase.Closing;
                phaseStartTime = Game.GameTime;
                Status = StringTable.bRp();
            }
            else
            {
                Function.Call(Hash.SET_VEHICLE_DOOR_SHUT, vehicle.Handle, 5, false);
                phase = SearchPhase.Finished;
            }
        }

        /// <summary>
        /// Ends the search early, shutting the boot unless a close is already under way.
        /// </summary>
        private void Abort(string status)
        {
            DebugUtils.Log(config, string.Format(StringTable.bwT(), Ped.Handle, status));

            // During Closing the running close motion is left to finish rather than being cut
            // short by a direct shut.
            if (phase != SearchPhase.Closing)
                ShutBootIfOpen();

            IsDone = true;
        }

        private void ShutBootIfOpen()
        {
            if (vehicle == null || !vehicle.Exists()) return;
            if (!VehicleTrunkUtils.IsBootOpen(vehicle)) return;
            Function.Call(Hash.SET_VEHICLE_DOOR_SHUT, vehicle.Handle, 5, false);
        }

        /// <summary>
        /// Shuts the boot unless a close motion is still running. For a living ped it stops one
        /// trunk animation once the phase is past Opening, and another unless a close is still
        /// running.
        /// </summary>
        public override void OnExit()
        {
            // closing is true only while a close motion is unfinished; a finished or absent motion
            // lets OnExit shut the door itself.
            bool closing = phase == SearchPhase.Closing && bootMotion != null && !bootMotion.IsFinished;
            if (!closing)
                ShutBootIfOpen();

            if (Ped != null && Ped.Exists() && !Ped.IsDead)
            {
                if (phase != SearchPhase.Approach && phase != SearchPhase.Opening)
                {
                    Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, StringTable.aRI(), StringTable.aRJ(), -4f);
                }

                if (!closing)
                    Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, StringTable.aRi(), StringTable.aRj(), -4f);
            }
        }
    }
}
