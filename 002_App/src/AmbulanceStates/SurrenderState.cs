/*
 * Runs a ped through a surrender sequence each frame: wait out an optional delay, walk on the
 * navmesh to a spot, optionally turn to a heading, then hold an idle pose while looking at and
 * trading spoken lines with nearby officers. When the player gave the order the ped is handcuffed
 * and holds an arrest idle clip; otherwise it uses the hands-up enter, walk, base and exit clips
 * when enabled. Process drives the stages in order, returning early until movement, then turning,
 * is done before HoldPose runs. Outside callers supply officers with SetNearbyPeds, nudge the
 * heading with TryFaceNeighbor, and pause the loop with SetStatusOverride until
 * ClearStatusOverride recomputes arrival.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA.Math;
using GTA;
using GTA.Native;

using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Support;
using L = Localization.StringTable;

#endregion

namespace AmbulanceStates
{
    /// <summary>
    /// Suspect walks to an ordered spot, optionally turns to a heading and holds a surrender pose while talking with nearby officers.
    /// </summary>
    internal sealed class SurrenderState : StateBase
    {
        // Lines the suspect says toward the nearest officer
        private static readonly string[] CopDialogLines = new[]
        {
            L.CopDialogLine1(),
        L.CopDialogLine2(),
        L.CopDialogLine3(),
        L.CopDialogLine4(),
        L.CopDialogLine5(),
        L.CopDialogLine6(),
        L.CopDialogLine7(),
        L.CopDialogLine8(),
        L.CopDialogLine9(),
        L.CopDialogLine10(),
        L.CopDialogLine11(),
        L.CopDialogLine12(),
        };

        // Lines the officer answers with
        private static readonly string[] ArmedCopDialogLines = new[]
        {
            L.CopDialogLine12(),
        L.ArmedCopDialogLine2(),
        L.ArmedCopDialogLine3(),
        L.ArmedCopDialogLine4(),
        };

        /// <summary>
        /// Shared by every instance; used for picking dialog lines and for the randomized speech
        /// and reply delays.
        /// </summary>
        private static readonly Random Rng = new Random();

        // Default arrival radius, scale applied to the caller's radius, and the distance beyond which the pose is dropped
        private const float HandsUpStopProximity = 1.0f;
        private const float HandsUpTurnTolerance = 0.4f;
        private const float HandsUpProbeDistance = 2.5f;

        // Backing state for the speech and look-at exchange with nearby officers
        private int _nextRandomExclamationTime;
        /// <summary>
        /// Officer who owes a reply line; cleared once the reply time comes, whether or not the
        /// officer could still speak.
        /// </summary>
        private Ped _currentProbeTarget;
        /// <summary>
        /// Game time at which that officer's reply is due.
        /// </summary>
        private int _probeExpireTime;
        /// <summary>
        /// Null until SetNearbyPeds is called, which keeps all look-at and speech logic off.
        /// </summary>
        private List<Ped> _probeTargets;
        private int _nextProbeTime;
        /// <summary>
        /// When true, UpdateLookAtCop skips speech, look-at and facing altogether.
        /// </summary>
        private bool _dialogSuppressed;

        private Vector3 _targetPosition;
        private readonly bool _isPlayer;
        private readonly int _waitMs;
        private readonly float _arrivalRadius;
        private float _targetHeading;
        private readonly InteractV.Configuration.Config _config;
        private readonly bool _playExitAnim;
        private readonly bool _holdIfAlreadyThere;
        private readonly Action<Ped, string> _onDialog;
        private readonly bool _useHandsUpAnim;

        private bool _headingTaskIssued;
        /// <summary>
        /// True while the hands-up walk clip plays during a turn, so the base clip can be restored
        /// once the heading is reached.
        /// </summary>
        private bool _turnAnimPlaying;
        private bool _headingReached;
        /// <summary>
        /// Last game time the heading diff improved by over 1 degree; TASK_ACHIEVE_HEADING is
        /// reissued after HeadingRetryMs without such progress.
        /// </summary>
        private int _turnProgressTime;
        private const int HeadingRetryMs = 1500;
        private const float HeadingTolerance = 12f;

        private int _enterTime;
        private int _enterAnimStart;
        private bool _moveStarted;
        /// <summary>
        /// Last time the distance fell by more than ProgressEpsilon; StallTimeoutMs after it the
        /// walk is abandoned.
        /// </summary>
        private int _progressTime;
        /// <summary>
        /// Makes GiveUpWalking act only once for the life of the state, even across status
        /// overrides.
        /// </summary>
        private bool _gaveUp;
        private const int StallTimeoutMs = 5000;
        private const float ProgressEpsilon = 0.05f;
        private bool _arrivalLogged;
        private bool _baseAnimPlaying;
        /// <summary>
        /// Earliest time a stopped ped gets its navmesh task reissued; MoveToTarget sets it 4000 ms
        /// ahead.
        /// </summary>
        private int _nextMoveRetryTime;
        private bool _statusOverridden;
        private string _overrideReason;

        private const float NeighborHeadingTolerance = 12f;
        private const int NeighborFaceCooldownMs = 1200;
        private const float NeighborMinDistance = 2f;
        private const int MaxNeighborFaces = 2;
        private int _nextNeighborFaceTime;
        /// <summary>
        /// Neighbor the face count belongs to; a different handle resets the count, so the
        /// MaxNeighborFaces cap applies per consecutive neighbor.
        /// </summary>
        private int _neighborHandle;
        private int _neighborFaceCount;

        private const int FlagRefreshMs = 2000;
        /// <summary>
        /// Starts at zero, so the first RefreshPedFlags call applies the flags at once.
        /// </summary>
        private int _nextFlagRefreshTime;

        private static int LookAtDurationMs => StateTuning.GetInt(L.SuspectHandsUpLookAtMs());
        private static float FaceCopMinAngle => StateTuning.Get(L.SuspectHandsUpFaceCopMinAngle());
        /// <summary>
        /// Reads a min and max delay from tuning and swaps them if reversed; e.g. 3000 and 1000
        /// become Next(1000, 3000), giving 1000 to 2999 ms, while equal values return that value
        /// with no random pick.
        /// </summary>
        private static int GetRandomTuningDuration(Random random, string minKey, string maxKey)
        {
            int minMs = StateTuning.GetInt(minKey);
            int maxMs = StateTuning.GetInt(maxKey);
            if (maxMs < minMs)
            {
                int tmp = minMs;
                minMs = maxMs;
                maxMs = tmp;
            }

            return maxMs > minMs ? random.Next(minMs, maxMs) : minMs;
        }

        /// <summary>
        /// Best heading diff seen during the current turn; TryFaceNeighbor resets it so progress
        /// tracking restarts for a new heading.
        /// </summary>
        private float _bestHeadingDiff = float.MaxValue;
        /// <summary>
        /// Closest distance seen since walking began; the first Process after the move replaces
        /// MaxValue with the real distance.
        /// </summary>
        private float _bestDistance = float.MaxValue;

        /// <summary>
        /// Creates the state that walks the suspect to a spot and holds the surrender pose there.
        /// </summary>
        /// <param name="ped">The ped.</param>
        /// <param name="priority">The priority.</param>
        /// <param name="targetPosition">The spot to walk to.</param>
        /// <param name="isPlayer">true if the player gave the command; the suspect is cuffed and holds the arrest idle.</param>
        /// <param name="config">The configuration.</param>
        /// <param name="waitTimeSec">Delay before the suspect starts walking.</param>
        /// <param name="arrivalDistance">Caller's arrival distance; scaled and capped, or the default when zero.</param>
        /// <param name="targetHeading">Heading to turn to after arriving; negative for none.</param>
        /// <param name="playExitAnim">Whether the hands-up exit animation plays when the state ends.</param>
        /// <param name="holdIfAlreadyThere">Whether the suspect counts as arrived at once when already at the spot.</param>
        /// <param name="useHandsUpAnim">Whether the hands-up animations are used for non-player commands.</param>
        /// <param name="onAmbientDialog">Optional callback invoked when the suspect says a line.</param>
        public SurrenderState(Ped ped, int priority, Vector3 targetPosition, bool isPlayer, InteractV.Configuration.Config config,
                            float waitTimeSec = 0f, float arrivalDistance = 0f, float targetHeading = -1f,
                            bool playExitAnim = true, bool holdIfAlreadyThere = false, bool useHandsUpAnim = true,
                            Action<Ped, string> onAmbientDialog = null)
            : base(ped, priority)
        {
            _targetPosition = targetPosition;
            _isPlayer = isPlayer;
            _config = config;
            _targetHeading = targetHeading;
            _playExitAnim = playExitAnim;
            _holdIfAlreadyThere = holdIfAlreadyThere;
            _useHandsUpAnim = useHandsUpAnim;
            _onDialog = onAmbientDialog;

            // Store wait time as int milliseconds
            _waitMs = (int)(waitTimeSec * 1000f);

            // Worked: arrivalDistance 2 gives min(1.0, 0.8) = 0.8 m; 5 gives min(1.0, 2.0) = 1.0
            // m; zero or negative falls back to 1.0 m, so the radius never exceeds 1 m.
            _arrivalRadius = arrivalDistance > 0f ? Math.Min(HandsUpStopProximity, arrivalDistance * HandsUpTurnTolerance) : HandsUpStopProximity;
        }

        public override string DisplayName => _isPlayer ? L.ObeyingHandsUpPlayerCommand() : L.ObeyingHandsUpPolice();

        public override Color DebugColor => _isPlayer ? Color.DarkOrange : Color.LightGreen;

        public override bool IsPassive => true;

        /// <summary>
        /// Set on arrival within the radius, by the immediate hold in OnEnter, or by GiveUpWalking;
        /// ClearStatusOverride recomputes it from the current distance.
        /// </summary>
        public bool IsArrived { get; private set; }

        /// <summary>
        /// Follows _targetPosition, which GiveUpWalking moves to wherever the ped stands.
        /// </summary>
        public Vector3 GetAnchorPosition => _targetPosition;

        public bool IsCop => _isPlayer;

        public bool HasHandsUpAnim => _useHandsUpAnim;

        public override void OnEnter()
        {
            // Requested up front so the clip has time to load; later code rechecks and requests
            // again where needed.
            Function.Call(Hash.REQUEST_ANIM_DICT, _isPlayer ? L.ArrestIdleDict() : L.HandsUpDict());

            if (_isPlayer)
            {
                Function.Call(Hash.SET_ENABLE_HANDCUFFS, Ped.Handle, true);
                HandcuffService.Restrain(Ped);
            }
            BlockPermanentEventsForState();
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            RefreshPedFlags();
            _enterTime = Game.GameTime;
            _enterAnimStart = 0;
            _baseAnimPlaying = false;
            _moveStarted = false;

            // Being in range already skips the walk entirely; the pose clip starts now only if its
            // dictionary has loaded, otherwise HoldPose starts it on a later frame because
            // _baseAnimPlaying stays false.
            if (_holdIfAlreadyThere && GetDistanceToTarget() <= _arrivalRadius)
            {
                IsArrived = true;
                _arrivalLogged = true;
                if (_isPlayer && Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, L.ArrestIdleDict()))
                {
                    Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, L.ArrestIdleDict(), L.ArrestIdleClip(), 8f, -8f, -1, 49, 0f, false, false, false);
                    Function.Call(Hash.SET_PED_KEEP_TASK, Ped.Handle, true);
                    _baseAnimPlaying = true;
                }
                else if (!_isPlayer && _useHandsUpAnim && AnimUtils.IsDictReady(L.HandsUpDict()))
                {
                    AnimUtils.PlayHandsUpBase(Ped);
                    AnimUtils.StopHandsUpWalk(Ped);
                    Function.Call(Hash.SET_PED_KEEP_TASK, Ped.Handle, true);
                    _baseAnimPlaying = true;
                }
            }

            Status = L.Active();
        }

        public override void Process()
        {
            // Verify ped's validity
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            // While overridden nothing else runs: no movement, turning or pose upkeep, only the
            // status text.
            if (_statusOverridden)
            {
                Status = L.StatusOverridePrefix() + (_overrideReason ?? L.None()) + L.StatusOverrideSuffix();
                return;
            }

            // A ragdolling or rising ped skips the frame without touching arrival, movement or
            // pose state.
            if (Ped.IsRagdoll || Function.Call<bool>(Hash.IS_PED_GETTING_UP, Ped.Handle))
            {
                Status = L.InActiveInterruptWhenPedRagdoll();
                return;
            }

            RefreshPedFlags();
            float distance = GetDistanceToTarget();

            // Arrival is latched: moving away afterward never clears it here.
            if (!IsArrived && distance <= _arrivalRadius)
            {
                IsArrived = true;
                if (!_arrivalLogged)
                {
                    _arrivalLogged = true;
                    DebugUtils.Log(_config,
                        string.Format(L.SuspectTargetAnglesHandle(), Ped.Handle, _isPlayer) +
                        string.Format(L.SuspectTargetAnglesFacingAndPlayerPosition(), distance, _arrivalRadius) +
                        string.Format(L.SuspectTargetAngleCurrentTarget(), GetGroundHeightDifference()));
                }
            }

            if (!IsArrived)
            {
                // The chain below does one thing per frame: start the move, else record progress,
                // else give up after a stall, else reissue the task if the ped stopped short.
                // Example: after distance 6.0, a reading of 5.98 is not progress (it must drop
                // below 5.95), so 5000 ms of such creeping ends in GiveUpWalking.
                if (!_moveStarted)
                {
                    // Until the wait has passed since OnEnter the method returns without updating
                    // Status.
                    if (Game.GameTime - _enterTime < _waitMs) return;
                    _moveStarted = true;
                    _progressTime = Game.GameTime;
                    MoveToTarget(true);
                }
                else if (distance < _bestDistance - ProgressEpsilon)
                {
                    _bestDistance = distance;
                    _progressTime = Game.GameTime;
                }
                else if (Game.GameTime - _progressTime > StallTimeoutMs)
                {
                    GiveUpWalking(distance);
                }
                else if (distance > _arrivalRadius)
                {
                    // Reissue only when nearly stationary and at least 4000 ms after the last
                    // navmesh task, so a walking ped is not retasked every frame.
                    if (Ped.Velocity.Length() < 0.1f && Game.GameTime >= _nextMoveRetryTime)
                    {
                        DebugUtils.Log(_config,
                            string.Format(L.StateMachineHandsUpHandleRefacingAfterDrift(), Ped.Handle) +
                            string.Format(L.SuspectTargetAnglesFacingAndPlayerPosition(), distance, _arrivalRadius) +
                            string.Format(L.StateMachineHandsUpHeightDiff(), GetGroundHeightDifference()));
                        MoveToTarget(false);
                    }
                }
                Status = string.Format(L.FacingDiffButStillActiveState(), distance);
                return;
            }

            // The pose is held only once the heading is reached or when no heading was set.
            if (!TurnToTargetHeading())
            {
                Status = L.TurningToTargetHeading();
                return;
            }

            HoldPose();
            Status = _isPlayer ? L.HoldingHandsUpPlayer() : L.HoldingHandsUpPolice();
        }

        private void MoveToTarget(bool firstMove)
        {
            // Only the first move starts the hands-up walk clip; retries just reissue the navmesh
            // task.
            if (firstMove && !_isPlayer && _useHandsUpAnim)
            {
                AnimUtils.PlayHandsUpWalk(Ped);
            }
            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle, _targetPosition.X, _targetPosition.Y, _targetPosition.Z, 1f, -1, 0.5f, true, 0f);
            _nextMoveRetryTime = Game.GameTime + 4000;
        }

        private void GiveUpWalking(float distance)
        {
            if (_gaveUp) return;
            _gaveUp = true;
            DebugUtils.Log(_config,
                string.Format(L.HandsUpTurnRefacingInterrupt(), Ped.Handle, distance) +
                string.Format(L.GaveUpTimeoutDetails(), StallTimeoutMs, GetGroundHeightDifference()) +
                L.GaveUpHoldingHere());
            // The spot becomes the ped's current position, so arrival, distance checks and the
            // pose range all use it from here on.
            _targetPosition = Ped.Position;
            IsArrived = true;
            _arrivalLogged = true;
        }

        private float GetDistanceToTarget()
        {
            // Horizontal distance only, so height between ped and spot does not affect arrival;
            // the height gap is only logged.
            return new Vector2(_targetPosition.X - Ped.Position.X, _targetPosition.Y - Ped.Position.Y).Length();
        }

        private float GetGroundHeightDifference()
        {
            // Used only for log text; returns 0 if either ground probe fails.
            if (World.GetGroundHeight(Ped.Position, out float pedGround, GetGroundHeightMode.Normal)
                && World.GetGroundHeight(_targetPosition, out float targetGround, GetGroundHeightMode.Normal))
            {
                return Math.Abs(pedGround - targetGround);
            }
            return 0f;
        }

        private bool TurnToTargetHeading()
        {
            // A negative heading means none, and a reached heading stays reached until
            // TryFaceNeighbor sets a new one.
            if (_targetHeading < 0f || _headingReached) return true;

            float diff = AngleDifference(Ped.Heading, _targetHeading);
            if (diff <= HeadingTolerance)
            {
                _headingReached = true;
                // Leaving the turn clip: restore the hands-up base clip if its dictionary is
                // ready; otherwise clearing _baseAnimPlaying and _enterAnimStart lets
                // PlayTransitionIdleBase replay the enter clip.
                if (_turnAnimPlaying)
                {
                    _turnAnimPlaying = false;
                    if (!_useHandsUpAnim)
                    {
                        _baseAnimPlaying = false;
                    }
                    else if (AnimUtils.IsDictReady(L.HandsUpDict()))
                    {
                        AnimUtils.PlayHandsUpBase(Ped);
                        AnimUtils.StopHandsUpWalk(Ped);
                        Function.Call(Hash.SET_PED_KEEP_TASK, Ped.Handle, true);
                        _baseAnimPlaying = true;
                    }
                    else
                    {
                        _baseAnimPlaying = false;
                        _enterAnimStart = 0;
                    }
                    DebugUtils.Log(_config,
                        string.Format(L.HeadingReachedHandle(), Ped.Handle) +
                        string.Format(L.HeadingReachedDiff(), diff));
                }
                return true;
            }

            // Progress needs a gain of more than 1 degree over the best diff so far.
            if (diff < _bestHeadingDiff - 1f)
            {
                _bestHeadingDiff = diff;
                _turnProgressTime = Game.GameTime;
            }

            // For hands-up non-player peds the first turning frame only starts the walk clip and
            // returns; the heading task is issued on the next frame.
            if (!_isPlayer && _useHandsUpAnim && !_turnAnimPlaying && AnimUtils.IsDictReady(L.HandsUpDict()))
            {
                AnimUtils.PlayHandsUpWalk(Ped);
                _turnAnimPlaying = true;
                _baseAnimPlaying = false;
                _turnProgressTime = Game.GameTime;
                return false;
            }

            // Issue once, then reissue whenever HeadingRetryMs passes without progress; e.g. a
            // best diff stuck at 40 degrees for over 1500 ms triggers a new TASK_ACHIEVE_HEADING.
            if (!_headingTaskIssued || Game.GameTime - _turnProgressTime > HeadingRetryMs)
            {
                if (!_headingTaskIssued)
                {
                    _turnProgressTime = Game.GameTime;
                }
                _headingTaskIssued = true;
                Function.Call(Hash.TASK_ACHIEVE_HEADING, Ped.Handle, _targetHeading, -1);
            }
            return false;
        }

        /// <summary>
        /// Turns an arrived ped to face directly away from another ped. It is rejected during
        /// cooldown, when the two are under 2 m apart, after two turns for the same neighbor, or
        /// when the ped or its target heading is already within 12 degrees of the away heading. On
        /// success it swaps in the new heading and resets turn tracking so the next Process turns
        /// the ped.
        /// </summary>
        public void TryFaceNeighbor(Ped other)
        {
            if (IsDone || Ped == null || !Ped.Exists() || Ped.IsDead) return;
            if (other == null || !other.Exists() || other.IsDead) return;
            if (!IsArrived) return;
            if (Game.GameTime < _nextNeighborFaceTime) return;
            if (Ped.Position.DistanceTo(other.Position) < NeighborMinDistance) return;

            if (_neighborHandle != other.Handle)
            {
                _neighborHandle = other.Handle;
                _neighborFaceCount = 0;
            }
            if (_neighborFaceCount >= MaxNeighborFaces) return;

            float heading = GetHeadingAwayFrom(other);
            if (heading < 0f) return;
            if (AngleDifference(Ped.Heading, heading) <= NeighborHeadingTolerance) return;
            if (_targetHeading >= 0f && AngleDifference(_targetHeading, heading) <= NeighborHeadingTolerance) return;

            _nextNeighborFaceTime = Game.GameTime + NeighborFaceCooldownMs;
            _neighborFaceCount++;
            DebugUtils.Log(_config,
                string.Format(L.FacingNeighborHandle(), Ped.Handle, other.Handle) +
                string.Format(L.FacingNeighborCount(), _neighborFaceCount, MaxNeighborFaces, Ped.Position.DistanceTo(other.Position)) +
                string.Format(L.FacingNeighborHeadings(), Ped.Heading, heading, AngleDifference(Ped.Heading, heading)));

            _targetHeading = heading;
            _headingReached = false;
            _headingTaskIssued = false;
            _bestHeadingDiff = float.MaxValue;
            _turnProgressTime = Game.GameTime;
        }

        private float GetHeadingAwayFrom(Ped other)
        {
            Vector3 away = Ped.Position - other.Position;
            away.Z = 0f;
            // Peds almost on top of each other give no usable direction; -1 tells the caller to
            // skip.
            if (away.Length() < 0.1f) return -1f;
            return Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, away.X, away.Y);
        }

        private static float AngleDifference(float a, float b)
        {
            // Smallest angle between two headings, 0 to 180; e.g. 350 and 10 give 340, folded to
            // 20.
            float diff = Math.Abs(a - b) % 360f;
            return diff > 180f ? 360f - diff : diff;
        }

        public void SetNearbyPeds(IEnumerable<Ped> copTargets)
        {
            // Null input becomes an empty list, which still enables the speech loop but leaves no
            // one to look at.
            _probeTargets = copTargets?.Where(p => p != null && p.Exists()).ToList() ?? new List<Ped>();
        }

        public void SetStatusOverride(string reason)
        {
            // Only the first reason is kept until ClearStatusOverride.
            if (_statusOverridden) return;
            _statusOverridden = true;
            _overrideReason = reason;
            DebugUtils.Log(_config, string.Format(L.SuspectLookControllerSuppressedHandle(), Ped?.Handle ?? 0, reason ?? L.None()));
        }

        public void ClearStatusOverride()
        {
            if (!_statusOverridden) return;
            _statusOverridden = false;
            string reason = _overrideReason;
            _overrideReason = null;
            // Pose and movement state are reset so Process restarts them from the ped's current
            // position; the wait delay is not restarted because it is measured from _enterTime.
            _baseAnimPlaying = false;
            _enterAnimStart = 0;
            // If still inside the radius the walk counts as started; otherwise the next Process
            // begins a new move.
            IsArrived = GetDistanceToTarget() <= _arrivalRadius;
            _moveStarted = IsArrived;
            _bestDistance = float.MaxValue;
            _progressTime = Game.GameTime;
            _nextMoveRetryTime = 0;

            DebugUtils.Log(_config,
                string.Format(L.SuspectLookControllerResumedHandle(), Ped?.Handle ?? 0, reason ?? L.None()) +
                string.Format(L.SuspectLookControllerResumedFaceCompleteRagdoll(), IsArrived, Ped?.IsRagdoll ?? false));
        }

        /// <summary>
        /// Makes the suspect say a speech line once it holds its position.
        /// </summary>
        /// <returns>true if the line was played.</returns>
        public bool TryShout(string speech = "SHOUT_THREATEN_COP")
        {
            // Only an arrived, living ped outside an override speaks, and the callback receives
            // the same speech name.
            if (_statusOverridden || IsDone || !IsArrived || Ped == null || !Ped.Exists() || Ped.IsDead || string.IsNullOrEmpty(speech)) return false;
            PedSpeech.PlaySpeech(Ped, speech, L.SpeechParams());
            _onDialog?.Invoke(Ped, speech);
            return true;
        }

        public void SetSpeechSuppressed(bool suppressed)
        {
            _dialogSuppressed = suppressed;
            DebugUtils.Log(_config, string.Format(L.SpeechSuppressedLog(), Ped?.Handle ?? 0, suppressed));
        }

        private void UpdateLookAtCop()
        {
            // Speech runs on every call, but the look-at is reissued only once per
            // LookAtDurationMs.
            if (_probeTargets == null || _dialogSuppressed) return;
            UpdateAmbientSpeech();
            if (Game.GameTime < _nextProbeTime) return;

            Ped cop = FindNearest(_probeTargets);
            if (cop == null) return;

            _nextProbeTime = Game.GameTime + LookAtDurationMs;
            Function.Call(Hash.TASK_LOOK_AT_ENTITY, Ped.Handle, cop.Handle, LookAtDurationMs, 2048, 3);
            // Only the player-commanded ped also turns its body toward the nearest officer, and
            // only when off by at least FaceCopMinAngle; this turn leaves _targetHeading
            // unchanged.
            if (!_isPlayer || _dialogSuppressed) return;

            Vector3 toCop = cop.Position - Ped.Position;
            toCop.Z = 0f;
            if (toCop.Length() < 0.5f) return;

            float heading = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, toCop.X, toCop.Y);
            if (AngleDifference(Ped.Heading, heading) < FaceCopMinAngle) return;
            Function.Call(Hash.TASK_ACHIEVE_HEADING, Ped.Handle, heading, -1);
        }

        private void UpdateAmbientSpeech()
        {
            // A pending officer reply plays when its delay ends, if that officer still exists and
            // is alive.
            if (_currentProbeTarget != null && Game.GameTime >= _probeExpireTime)
            {
                if (_currentProbeTarget.Exists() && !_currentProbeTarget.IsDead)
                {
                    PedSpeech.PlaySpeech(_currentProbeTarget, ArmedCopDialogLines[Rng.Next(ArmedCopDialogLines.Length)], L.SpeechParams());
                }
                _currentProbeTarget = null;
            }

            // The first call only schedules the first line, so the suspect never speaks on the
            // first pose frame.
            if (_nextRandomExclamationTime == 0)
            {
                _nextRandomExclamationTime = Game.GameTime + GetRandomTuningDuration(Rng, L.SuspectHandsUpSpeechMinMs(), L.SuspectHandsUpSpeechMaxMs());
                return;
            }
            if (Game.GameTime < _nextRandomExclamationTime) return;

            // Each line schedules the next at a random tuned interval; the suspect speaks even
            // with no officer present, but only a found officer gets a look-at and a queued reply.
            _nextRandomExclamationTime = Game.GameTime + GetRandomTuningDuration(Rng, L.SuspectHandsUpSpeechMinMs(), L.SuspectHandsUpSpeechMaxMs());
            Ped cop = FindNearest(_probeTargets);
            string line = CopDialogLines[Rng.Next(CopDialogLines.Length)];
            PedSpeech.PlaySpeech(Ped, line, L.SpeechParams());
            _onDialog?.Invoke(Ped, line);
            if (cop == null) return;

            Function.Call(Hash.TASK_LOOK_AT_ENTITY, Ped.Handle, cop.Handle, LookAtDurationMs, 2048, 3);
            _currentProbeTarget = cop;
            _probeExpireTime = Game.GameTime + GetRandomTuningDuration(Rng, L.CopReplyDelayMinMs(), L.CopReplyDelayMaxMs());
        }

        /// <summary>
        /// Returns null for a null or empty list or when no candidate exists and is alive; on a tie
        /// the earlier entry is kept.
        /// </summary>
        private Ped FindNearest(List<Ped> peds)
        {
            if (peds == null) return null;
            Ped nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (Ped candidate in peds)
            {
                if (candidate == null || !candidate.Exists() || candidate.IsDead) continue;
                float distance = candidate.Position.DistanceTo(Ped.Position);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = candidate;
                }
            }
            return nearest;
        }

        private void RefreshPedFlags()
        {
            // Runs only for player-commanded or already restrained peds, at most once per
            // FlagRefreshMs, reasserting the handcuff flag and blocking ambient and gesture clips
            // that would fight the pose.
            if (!_isPlayer && !HandcuffService.IsRestrained(Ped)) return;
            if (Game.GameTime < _nextFlagRefreshTime) return;
            _nextFlagRefreshTime = Game.GameTime + FlagRefreshMs;
            Function.Call(Hash.SET_ENABLE_HANDCUFFS, Ped.Handle, true);
            Function.Call(Hash.SET_PED_CAN_PLAY_GESTURE_ANIMS, Ped.Handle, false);
            Function.Call(Hash.SET_PED_CAN_PLAY_AMBIENT_ANIMS, Ped.Handle, false);
            Function.Call(Hash.SET_PED_CAN_PLAY_AMBIENT_BASE_ANIMS, Ped.Handle, false);
            Function.Call(Hash.SET_PED_CAN_PLAY_VISEME_ANIMS, Ped.Handle, true, false);
        }

        private void HoldPose()
        {
            UpdateLookAtCop();
            if (_isPlayer)
            {
                HoldArrestIdle();
                return;
            }
            // Non-player peds without hands-up clips still get look-at and speech but no pose.
            if (!_useHandsUpAnim) return;
            PlayTransitionIdleBase();
        }

        private void HoldArrestIdle()
        {
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, L.ArrestIdleDict()))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, L.ArrestIdleDict());
                return;
            }

            // Beyond 2.5 m from the spot, or while ragdolling or falling, the clip is marked
            // stopped so it replays once the ped is back in range.
            if (Ped.IsRagdoll || Ped.IsFalling || GetDistanceToTarget() > HandsUpProbeDistance)
            {
                _baseAnimPlaying = false;
                return;
            }

            if (!_baseAnimPlaying)
            {
                Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, L.ArrestIdleDict(), L.ArrestIdleClip(), 8f, -8f, -1, 49, 0f, false, false, false);
                Function.Call(Hash.SET_PED_KEEP_TASK, Ped.Handle, true);
                _baseAnimPlaying = true;
            }
        }

        private void PlayTransitionIdleBase()
        {
            if (!AnimUtils.IsDictReady(L.HandsUpDict()))
            {
                AnimUtils.RequestHandsUp();
                return;
            }

            if (Ped.IsRagdoll || Ped.IsFalling || GetDistanceToTarget() > HandsUpProbeDistance)
            {
                _baseAnimPlaying = false;
                _enterAnimStart = 0;
                return;
            }

            if (_baseAnimPlaying) return;
            // Zero means the enter clip has not started; the value PlayHandsUpEnter returns is
            // then used as its start time.
            if (_enterAnimStart == 0)
            {
                _enterAnimStart = AnimUtils.PlayHandsUpEnter(Ped);
                return;
            }

            // The base clip takes over once the enter clip is 95 percent played, judged from the
            // time elapsed since it started.
            if (AnimUtils.IsAnimFinished(Ped, L.HandsUpDict(), L.HandsUpEnterClip(), Game.GameTime - _enterAnimStart, 0.95f))
            {
                AnimUtils.PlayHandsUpBase(Ped);
                AnimUtils.StopHandsUpWalk(Ped);
                Function.Call(Hash.SET_PED_KEEP_TASK, Ped.Handle, true);
                _baseAnimPlaying = true;
            }
        }

        public override void OnExit()
        {
            if (Ped == null || !Ped.Exists()) return;
            // Player-commanded peds only have the arrest clip stopped; the hands-up exit clip
            // plays only when enabled and its dictionary is ready.
            if (_isPlayer)
            {
                Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, L.ArrestIdleDict(), L.ArrestIdleClip(), -4f);
                return;
            }
            if (!_playExitAnim) return;
            if (_useHandsUpAnim && AnimUtils.IsDictReady(L.HandsUpDict()))
            {
                AnimUtils.PlayHandsUpExit(Ped);
            }
        }
    }
}
