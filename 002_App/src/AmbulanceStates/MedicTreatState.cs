/*
 * Runs an ambulance crew scene with a per-agent phase machine that Process drives on each tick.
 * The leader and each eligible ally move between idle, approach, CPR, transport boarding,
 * time-of-death declaration and cover or support. Shared collections pass work between agents:
 * used corpse handles, queued live patients, corpses waiting for a declaration, and corpses
 * already handed off. A single speech cooldown throttles the whole crew. While the drive stage is
 * Waiting, threats are checked and the scene runs; after CanDepart or a threat abort, the crew
 * boards the arrival vehicle and drives off. OnEnter must run first to build the agents, and
 * OnExit releases reservations, sub-states and the vehicle.
 */
#pragma warning disable GTA0007
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ActionDispatch;
using Animations;
using App.MilitaryPatrols;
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
    [StateAction("MEDIC_TREAT")]
    [EditorInfo("Medic Treat Scene", "Ambulance")]
    internal sealed class MedicTreatState : StateBase
    {
        /// <summary>
        /// Pool for support agents standing at the cover point while the leader's CPR is under way.
        /// A scenario is picked with equal odds through _random.Next(Length) and then held until
        /// facing or support conditions change.
        /// </summary>
        private static readonly string[] ArrivalWanderAnimations = new[] { StringTable.SupportScenarioPrimary(), StringTable.SupportScenarioSecondary(), StringTable.IdleScenarioPrimary(), StringTable.IdleScenarioSecondary() };
        /// <summary>
        /// Pool for standby agents that are not supporting treatment. Its entries also appear in
        /// the wander pool, so a support agent can get the same scenario.
        /// </summary>
        private static readonly string[] ArrivalLookAroundAnimations = new[] { StringTable.IdleScenarioPrimary(), StringTable.IdleScenarioSecondary() };
        private const string TimeOfDeathDialogueHashName = "CODE_HUMAN_MEDIC_TIME_OF_DEATH";
        /// <summary>
        /// One Random instance serves the support-line chance, the support-line choice and both
        /// animation picks.
        /// </summary>
        private readonly Random _random = new Random();
        private readonly Config _config;
        private readonly Interaction _interaction;
        private readonly PatrolTuning _sceneConfig;
        /// <summary>
        /// Holds the handles of corpses that ResetAgent marked as used. AcquireCorpseForCoverage
        /// gets this set as its exclusion list, and TryClaimInitialTarget rejects any handle in it,
        /// so a finished body is not worked again.
        /// </summary>
        private readonly HashSet<int> _usedCorpseHandles = new HashSet<int>();
        /// <summary>
        /// The leader is added first with isPrimary set and allies are appended after it. Only
        /// BuildAgents clears the list, so agents that die stay in it and each loop checks their
        /// state.
        /// </summary>
        private readonly List<TreatmentTarget> _agents = new List<TreatmentTarget>();
        /// <summary>
        /// Allies that failed the eligibility check once are skipped on later scans without being
        /// tested again, so the skip log appears once per ally.
        /// </summary>
        private readonly HashSet<int> _skippedAllyHandles = new HashSet<int>();
        /// <summary>
        /// A first-in, first-out queue of living patients waiting for a support agent to carry them
        /// to the vehicle. UpdateTreating fills it and ProcessSupportAgent drains it from the
        /// front.
        /// </summary>
        private readonly List<Ped> _pendingTransports = new List<Ped>();
        /// <summary>
        /// Corpses waiting for a time-of-death declaration. TryTakeQueuedCorpse assigns the head
        /// entry but leaves it in the list. It is removed when the declaration finishes or the
        /// corpse is handed off, and any entry here stops CanDepart.
        /// </summary>
        private readonly List<Ped> _corpsesAwaitingDeclaration = new List<Ped>();
        /// <summary>
        /// Records each corpse that has been handed off. HashSet.Add returns false on the second
        /// attempt, so a corpse is passed to a free agent at most once.
        /// </summary>
        private readonly HashSet<int> _handedOffCorpses = new HashSet<int>();
        /// <summary>
        /// Set on the first call to TryClaimInitialTarget, so the constructor's CurrentTarget is
        /// considered only once even if it is rejected.
        /// </summary>
        private bool _dialogueCorpseResolved;
        /// <summary>
        /// Once an approaching agent is within this many metres of its target, the approach ends
        /// and either CPR or a declaration begins.
        /// </summary>
        private const float TreatRange = 3f;
        /// <summary>
        /// Used both as the stop distance for navigation tasks and as the radius for reaching the
        /// planned approach point before switching to entity following.
        /// </summary>
        private const float ApproachStopDistance = 1.5f;
        private const float CorpseSearchRadius = 40f;
        private const int CorpseCoverageLimit = 1;
        private const int ApproachRetryMs = 6000;
        /// <summary>
        /// With the next constant, an agent has to close at least 0.15 m within 5000 ms. For
        /// example, if ProgressDistance is 10 and the agent stays at 9.9 m for more than 5 s, the
        /// move is issued again.
        /// </summary>
        private const int ApproachStuckMs = 5000;
        private const float ApproachProgressDelta = 0.15f;
        /// <summary>
        /// Gap between repeated leave-vehicle orders while an agent is still seated.
        /// </summary>
        private const int VehicleLeaveRetryMs = 2500;
        /// <summary>
        /// An agent within 0.9 m of the computed cover point counts as arrived and stops receiving
        /// navigation orders.
        /// </summary>
        private const float CoverArrivalDistance = 0.9f;
        private const float CoverOffset = 2f;
        /// <summary>
        /// The cover waypoint is sent again when the new cover point moves more than this many
        /// metres from the stored one.
        /// </summary>
        private const float CoverWaypointChange = 0.6f;
        /// <summary>
        /// Only direct entity approaches count stalls, and the third stall (StuckCount 3 &gt; 2)
        /// gives up on the target.
        /// </summary>
        private const int MaxApproachRetries = 2;
        /// <summary>
        /// Sets both the interval between the leader's corpse searches while in cover and the
        /// forced refresh of cover navigation orders.
        /// </summary>
        private const int CoverRefreshMs = 3500;
        private const int LookAtRefreshMs = 3000;
        /// <summary>
        /// Heading error in degrees that is still treated as facing. Above FacingResetAngle, a
        /// running support scenario is stopped so the ped can turn.
        /// </summary>
        private const float FacingTolerance = 15f;
        private const float FacingResetAngle = 45f;
        private const int CorpseTargetWaitMs = 3000;
        /// <summary>
        /// With EnterRetryMs, a ped ordered into the vehicle has to get 0.35 m closer than its best
        /// distance, or be entering, within 2500 ms, or the order is sent again.
        /// </summary>
        private const float EnterProgressDelta = 0.35f;
        private const int EnterRetryMs = 2500;
        /// <summary>
        /// During departure the vehicle is sampled every 2500 ms. Moving less than
        /// DriveStuckDistance between two samples ends the scene as stuck.
        /// </summary>
        private const int DriveCheckIntervalMs = 2500;
        private const float DriveStuckDistance = 3f;
        private const int BoardingStatusIntervalMs = 2500;
        private const int DriveStopRange = 10;
        /// <summary>
        /// A spoken line blocks all further speech from the crew for 2600 ms.
        /// </summary>
        private const int SpeechCooldownMs = 2600;
        /// <summary>
        /// TrySupportLine lets about 35% of calls through, since it returns whenever NextDouble()
        /// exceeds this value.
        /// </summary>
        private const float SupportLineChance = 0.35f;
        /// <summary>
        /// Starts at Waiting, the enum's first value, and moves forward only through BeginDeparture
        /// and UpdateBoardingVehicle.
        /// </summary>
        private DriveStage _driveStage;
        private Vehicle _arrivalVehicle;
        /// <summary>
        /// The leader's position when OnEnter runs. Departure drives away from it and measures the
        /// finishing distance from it.
        /// </summary>
        private Vector3 _initialEmsSpawnPosition;
        private int _nextBoardingStatusAt;
        /// <summary>
        /// Vector3.Zero here means no sample has been taken yet, so the first drive check treats
        /// the movement as unlimited.
        /// </summary>
        private Vector3 _arrivalVehicleLastPosition;
        private int _nextDriveCheckAt;
        private bool _driveIssued;
        /// <summary>
        /// One deadline shared by every agent, so two medics cannot speak over each other within
        /// the cooldown.
        /// </summary>
        private int _nextSpeechAt;
        /// <summary>
        /// Guards the area block so it is updated only while active and stopped only once in
        /// OnExit.
        /// </summary>
        private bool _areaBlockEnabled;
        private int _nextThreatCheckAt;
        public override string DisplayName => StringTable.MedicTreatDisplayName();

        public override Color DebugColor => Color.LightGreen;

        /// <summary>
        /// Collects the live non-player ally peds and the patients or corpses that agents currently
        /// target, then reduces them through LiveHandles. Agents themselves are counted only
        /// through the ally list.
        /// </summary>
        public override IReadOnlyCollection<int> OwnedCrewHandles
        {
            get
            {
                var handles = new List<Ped>();
                var crewSource = _interaction?.AlliesA;
                foreach (var ally in crewSource ?? Enumerable.Empty<Ally>())
                {
                    if (ally?.Ped != null && ally.Ped.Exists() && !ally.Ped.IsPlayer)
                        handles.Add(ally.Ped);
                }
                foreach (var agent in _agents)
                {
                    if (agent.Target != null && agent.Target.Exists() && !agent.Target.IsPlayer)
                        handles.Add(agent.Target);
                }
                return InteractEngine.GTA.Fsm.StateBase.LiveHandles(handles);
            }
        }
        /// <summary>
        /// A null sceneConfig falls back to a default PatrolTuning. currentTarget becomes the
        /// leader's first corpse candidate through TryClaimInitialTarget.
        /// </summary>
        public MedicTreatState(Ped ped, int stateHandle, Ped currentTarget, Interaction interaction, Config config, PatrolTuning sceneConfig = null) : base(ped, stateHandle)
        {
            _interaction = interaction;
            _config = config;
            _sceneConfig = sceneConfig ?? new PatrolTuning();
            CurrentTarget = currentTarget;
        }

        /// <summary>
        /// Drops the line, without queuing it, when the speaker is gone or dead or the shared
        /// cooldown has not passed. For example, speaking at 10000 ms blocks all speech until 12600
        /// ms. Urgent lines use the shouted parameters.
        /// </summary>
        private void Speak(Ped speaker, string line, bool urgent = false)
        {
            if (speaker == null || !speaker.Exists() || speaker.IsDead)
            {
                return;
            }

            if (Game.GameTime < _nextSpeechAt)
            {
                return;
            }

            _nextSpeechAt = Game.GameTime + SpeechCooldownMs;
            PedSpeech.PlaySpeech(speaker, line, urgent ? StringTable.SpeechParamsShouted() : StringTable.SpeechParamsStandard());
            TrySupportLine(speaker);
        }

        /// <summary>
        /// Gives a second crew member a chance to answer only after the primary has spoken. The
        /// first support agent that is alive and on foot gets one of two lines with equal odds and
        /// restarts the shared cooldown.
        /// </summary>
        private void TrySupportLine(Ped speaker)
        {
            if (speaker == null || !speaker.Exists())
            {
                return;
            }

            bool spokenByPrimary = false;
            foreach (var agent in _agents)
            {
                if (agent.IsPrimary && agent.Ped != null && agent.Ped == speaker)
                {
                    spokenByPrimary = true;
                    break;
                }
            }

            if (!spokenByPrimary)
            {
                return;
            }

            if (_random.NextDouble() > SupportLineChance)
            {
                return;
            }

            if (Game.GameTime < _nextSpeechAt)
            {
                return;
            }

            foreach (var agent in _agents)
            {
                if (!agent.IsPrimary && agent.Ped != null && agent.Ped.Exists() && !agent.Ped.IsDead && !agent.Ped.IsInVehicle())
                {
                    _nextSpeechAt = Game.GameTime + SpeechCooldownMs;
                    PedSpeech.PlaySpeech(agent.Ped, _random.Next(2) == 0 ? StringTable.SupportLineOne() : StringTable.SupportLineTwo(), StringTable.SpeechParamsShouted());
                    return;
                }
            }
        }

        /// <summary>
        /// A missing or dead leader ends the state immediately, before any agent, area block or
        /// vehicle is set up.
        /// </summary>
        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }
            // A seated leader keeps its vehicle task. ProcessAgentState later orders it out and
            // plays the arrival line once it is on foot.
            if (!Ped.IsInVehicle())
            {
                Ped.Task.ClearAll();
            }
            _initialEmsSpawnPosition = Ped.Position;

            // Agents must exist before Process runs, because UpdateScene, CanDepart and
            // OwnedCrewHandles all read _agents.
            BuildAgents();

            // The block is centred on the initial target if it exists, otherwise on the leader. It
            // uses the config's block radius and MaxRange.
            ArrestArea.StartArrestArea(
                CurrentTarget != null && CurrentTarget.Exists() ? CurrentTarget.Position : Ped.Position,
                _config.ArrestAreaBlockRadius,
                _config,
                StringTable.MedicSceneBlockReason(),
                _sceneConfig.MaxRange);
            _areaBlockEnabled = true;

            // If no vehicle is found here, that is only logged. BeginDeparture and the transport
            // paths call ResolveArrivalVehicle again later.
            var arrivalVehicle = ResolveArrivalVehicle();
            if (arrivalVehicle != null && arrivalVehicle.Exists())
            {
                PedQuery.PrepareVehicle(arrivalVehicle, _config, StringTable.AmbulanceOwnerTag());
                _arrivalVehicle = arrivalVehicle;
                DebugUtils.Log(_config, string.Format(StringTable.LogAmbulanceTracked(), arrivalVehicle.Handle));
            }
            else
            {
                DebugUtils.Log(_config, StringTable.LogAmbulanceNotFound());
            }
            DebugUtils.Log(_config, string.Format(StringTable.LogMedicLeaderCreated(), Ped.Handle, _agents.Count) + string.Format(StringTable.LogMedicMaxTargets(), _sceneConfig.MinUnits));
        }

        /// <summary>
        /// The leader is always the first entry and the only primary. Allies are added after it and
        /// again on later ticks.
        /// </summary>
        private void BuildAgents()
        {
            _agents.Clear();
            _agents.Add(new TreatmentTarget(Ped, true));
            AddSceneAllies();
        }

        /// <summary>
        /// Runs on every scene tick and during boarding, so allies that join later become crew.
        /// Dead, player, leader, previously skipped, ineligible and already listed peds are
        /// filtered out in that order.
        /// </summary>
        private void AddSceneAllies()
        {
            var crewSource = _interaction?.AlliesA;
            foreach (var ally in crewSource ?? Enumerable.Empty<Ally>())
            {
                if (ally?.Ped == null || !ally.Ped.Exists() || ally.Ped.IsDead || ally.Ped.IsPlayer)
                {
                    continue;
                }

                if (ally.Ped.Handle == Ped.Handle || _skippedAllyHandles.Contains(ally.Ped.Handle))
                {
                    continue;
                }

                if (!IsEligibleAlly(ally.Ped))
                {
                    // HashSet.Add succeeds only the first time, which keeps the skip log to one
                    // line per ally.
                    if (_skippedAllyHandles.Add(ally.Ped.Handle))
                    {
                        DebugUtils.Log(_config, string.Format(StringTable.LogAllySkipped(), ally.Ped.Handle) + StringTable.LogAllySkippedSuffix());
                    }
                    continue;
                }

                if (_agents.Exists(agent => agent.Ped != null && agent.Ped.Exists() && agent.Ped.Handle == ally.Ped.Handle))
                {
                    continue;
                }

                _agents.Add(new TreatmentTarget(ally.Ped, false));
                DebugUtils.Log(_config, string.Format(StringTable.LogCrewAdded(), ally.Ped.Handle, _agents.Count));
            }
        }

        private bool IsEligibleAlly(Ped ped)
        {
            return WitnessDetector.IsAvailable(ped, _config);
        }

        /// <summary>
        /// The area block is updated before the leader check, so it keeps ticking until OnExit
        /// stops it. A dead or missing leader ends the whole scene.
        /// </summary>
        public override void Process()
        {
            if (_areaBlockEnabled)
            {
                ArrestArea.UpdateArrestArea(_config);
            }

            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            if (IsDone)
            {
                return;
            }

            // Threats are checked only before departure, at most once per SpawnCooldownMs. A
            // detected threat aborts and starts departure on the same tick.
            if (_driveStage == DriveStage.Waiting && Game.GameTime >= _nextThreatCheckAt)
            {
                _nextThreatCheckAt = Game.GameTime + _sceneConfig.SpawnCooldownMs;
                if (TryDetectThreat(out string threat))
                {
                    AbortForThreat(threat);
                    return;
                }
            }

            if (_driveStage == DriveStage.Waiting)
            {
                UpdateScene();
                return;
            }

            UpdateDeparture();
        }

        /// <summary>
        /// Each tick picks up new allies, advances each living agent's phase, and then checks
        /// whether the scene can wrap up. Dead agents stay in the list but are skipped.
        /// </summary>
        private void UpdateScene()
        {
            AddSceneAllies();
            foreach (var agent in _agents)
            {
                if (agent.Ped != null && agent.Ped.Exists() && !agent.Ped.IsDead)
                {
                    ProcessAgentState(agent);
                }
            }

            if (CanDepart())
            {
                BeginDeparture();
            }
        }

        private void ProcessAgentState(TreatmentTarget agent)
        {
            // An agent still inside a vehicle is given a leave-vehicle order at most every 2500
            // ms, and nothing else runs for it until it is out.
            if (agent.Ped != null && agent.Ped.Exists() && !agent.Ped.IsDead && !agent.Ped.IsPlayer && agent.Ped.IsInVehicle())
            {
                Vehicle vehicle = agent.Ped.CurrentVehicle;
                if (vehicle != null && vehicle.Exists())
                {
                    if (Game.GameTime >= agent.NextLeaveTime)
                    {
                        // A NextLeaveTime of zero means no leave order has been given yet, so the
                        // vehicle-exit log appears only for the first order.
                        if (agent.NextLeaveTime == 0)
                        {
                            DebugUtils.Log(_config, string.Format(StringTable.LogLeavingVehicle(), AgentLabel(agent), vehicle.Handle));
                        }
                        agent.Ped.Task.LeaveVehicle(vehicle, LeaveVehicleFlags.None);
                        agent.NextLeaveTime = Game.GameTime + VehicleLeaveRetryMs;
                    }
                    return;
                }
            }

            // A non-zero NextLeaveTime on a ped that is now on foot marks the tick it got out. The
            // marker is cleared and the arrival line is spoken once. Agents that start on foot
            // skip this.
            if (agent.NextLeaveTime != 0)
            {
                agent.NextLeaveTime = 0;
                DebugUtils.Log(_config, StringTable.LogMedicPrefix() + AgentLabel(agent) + StringTable.LogOutOfVehicleSuffix());
                Speak(agent.Ped, StringTable.SpeechArrival(), false);
            }

            // Crew stay on the transport and cover path. Crew given a handed-off corpse run the
            // full phase switch like the leader until ResetAgent clears IsReassigned.
            if (IsSupportAgent(agent) && !agent.IsReassigned)
            {
                ProcessSupportAgent(agent);
                return;
            }

            switch (agent.Phase)
            {
                case TreatmentPhase.Idle:
                    UpdateIdle(agent);
                    break;
                case TreatmentPhase.Approaching:
                    UpdateApproach(agent);
                    break;
                case TreatmentPhase.Treating:
                    UpdateTreating(agent);
                    break;
                case TreatmentPhase.Boarding:
                    UpdateBoarding(agent);
                    break;
                case TreatmentPhase.Finishing:
                    UpdateFinishing(agent);
                    break;
                case TreatmentPhase.Cover:
                    UpdateCover(agent);
                    break;
            }
        }

        /// <summary>
        /// Every agent except the leader counts as support, including reassigned crew.
        /// </summary>
        private bool IsSupportAgent(TreatmentTarget agent)
        {
            return !agent.IsPrimary;
        }

        /// <summary>
        /// Returns the first other agent that is alive, non-player, on foot and has no sub-state or
        /// reassignment. It must also not be boarding or finishing and must have no live target.
        /// When the caller is crew, the result can be the leader.
        /// </summary>
        private TreatmentTarget FindFreeAgent(TreatmentTarget agent)
        {
            foreach (var candidate in _agents)
            {
                if (candidate != agent
                    && candidate.Ped != null
                    && candidate.Ped.Exists()
                    && !candidate.Ped.IsDead
                    && !candidate.Ped.IsPlayer
                    && !candidate.Ped.IsInVehicle()
                    && candidate.SubState == null
                    && !candidate.IsReassigned
                    && candidate.Phase != TreatmentPhase.Boarding
                    && candidate.Phase != TreatmentPhase.Finishing)
                {
                    if (candidate.Target == null || !candidate.Target.Exists())
                    {
                        return candidate;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// True if any crew member is alive, busy or not. UpdateTreating uses it to decide between
        /// queuing a patient and carrying it in person.
        /// </summary>
        private bool HasLivingCrew()
        {
            foreach (var agent in _agents)
            {
                if (!agent.IsPrimary && agent.Ped != null && agent.Ped.Exists() && !agent.Ped.IsDead)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A boarding agent keeps advancing its transport sub-state. Otherwise it takes the first
        /// living patient from the queue and discards missing or dead entries on the way.
        /// </summary>
        private void ProcessSupportAgent(TreatmentTarget agent)
        {
            if (agent.Phase == TreatmentPhase.Boarding)
            {
                UpdateBoarding(agent);
                return;
            }

            if (_pendingTransports.Count > 0)
            {
                Ped patient = null;
                while (_pendingTransports.Count > 0)
                {
                    Ped next = _pendingTransports[0];
                    _pendingTransports.RemoveAt(0);
                    if (next != null && next.Exists() && !next.IsDead)
                    {
                        patient = next;
                        break;
                    }
                }

                // If no transport starts, the patient has already left the queue, and
                // TryStartTransport released it when no vehicle was found.
                if (patient != null && TryStartTransport(agent, patient))
                {
                    return;
                }
            }

            // Agents with no transport job fall back to cover or support around the leader on the
            // same tick.
            if (agent.Phase != TreatmentPhase.Cover)
            {
                EnterCover(agent);
            }
            UpdateCover(agent);
        }

        /// <summary>
        /// Fails and releases the patient when no vehicle resolves. Otherwise the agent's phase
        /// becomes Boarding and a FollowState sub-state is started for the patient and vehicle.
        /// </summary>
        private bool TryStartTransport(TreatmentTarget agent, Ped patient)
        {
            Vehicle vehicle = ResolveArrivalVehicle();
            if (vehicle == null || !vehicle.Exists())
            {
                DebugUtils.Log(_config, string.Format(StringTable.LogNoTransportVehicle(), agent.Ped.Handle, patient.Handle) + StringTable.LogNoTransportVehicleSuffix());
                MedicCprState.ReleasePed(patient);
                return false;
            }

            _arrivalVehicle = vehicle;
            agent.Target = patient;
            agent.Phase = TreatmentPhase.Boarding;
            DebugUtils.Log(_config, string.Format(StringTable.LogTransportStarted(), agent.Ped.Handle, patient.Handle, vehicle.Handle));
            StartSubState(agent, new FollowState(agent.Ped, 0, patient, _interaction, _config, true, vehicle));
            return true;
        }

        /// <summary>
        /// Once ResetCount reaches MinUnits, the agent stops searching and only takes queued
        /// corpses or holds cover. For example, with MinUnits of 3, three counted resets end new
        /// searches.
        /// </summary>
        private void UpdateIdle(TreatmentTarget agent)
        {
            if (agent.ResetCount >= _sceneConfig.MinUnits)
            {
                if (TryTakeQueuedCorpse(agent))
                {
                    return;
                }
                EnterCover(agent);
                return;
            }

            bool corpseFound;
            // The leader's one-time claim on the constructor target comes first. Only if that
            // yields nothing does the coverage resolver search within 40 m, excluding used
            // handles.
            Ped corpse = TryClaimInitialTarget(agent);
            if (corpse != null)
            {
                corpseFound = true;
            }
            else
            {
                corpse = SceneTargetResolver.AcquireCorpseForCoverage(agent.Ped, _usedCorpseHandles, CorpseSearchRadius, CorpseCoverageLimit, out corpseFound, true);
            }

            // With no new corpse, a queued declaration takes priority. Otherwise IsIdle records
            // whether any corpse was seen at all, and the agent goes to cover.
            if (corpse == null)
            {
                if (TryTakeQueuedCorpse(agent))
                {
                    return;
                }
                SetIdle(agent, corpseFound);
                EnterCover(agent);
                return;
            }

            // The resolver's coverage claim is released when another treating agent is already
            // working within LookAhead of this corpse. The cover log is printed once until the
            // agent takes a target again.
            if (IsCoveredByOther(agent, corpse))
            {
                SceneTargetResolver.ReleaseCorpseCoverage(corpse.Handle, agent.Ped.Handle);
                if (!agent.CoverReported)
                {
                    agent.CoverReported = true;
                    DebugUtils.Log(_config, string.Format(StringTable.LogCorpseCovered(), AgentLabel(agent), corpse.Handle) + string.Format(StringTable.LogCorpseCoveredRange(), _sceneConfig.LookAhead));
                }
                EnterCover(agent);
                return;
            }

            // Claiming a corpse reserves it for EMS and sets TargetHandle to zero. The zero makes
            // UpdateApproach plan a fresh route on its next tick.
            agent.CoverReported = false;
            agent.IsIdle = false;
            StopIdleAnim(agent);
            agent.Target = corpse;
            SceneTargetResolver.SetCorpseEmsReserved(corpse.Handle, true);
            agent.Phase = TreatmentPhase.Approaching;
            agent.TargetHandle = 0;
            Status = string.Format(StringTable.StatusApproachingCorpse(), agent.IsPrimary ? StringTable.LeaderLabel() : agent.Ped.Handle.ToString(), corpse.Position.DistanceTo(agent.Ped.Position));
            DebugUtils.Log(_config, string.Format(StringTable.LogTargetAssigned(), agent.IsPrimary ? StringTable.LeaderName() : StringTable.CrewPrefix() + agent.Ped.Handle.ToString(), corpse.Handle, agent.ResetCount, _sceneConfig.MinUnits));
        }

        /// <summary>
        /// Only the leader runs this, and the flag is set before any check, so a missing, living,
        /// used or reserved initial target is not tried again. On success the target is reserved
        /// for EMS.
        /// </summary>
        private Ped TryClaimInitialTarget(TreatmentTarget agent)
        {
            if (_dialogueCorpseResolved || agent == null || !agent.IsPrimary)
            {
                return null;
            }

            _dialogueCorpseResolved = true;
            Ped target = CurrentTarget;
            if (target == null || !target.Exists())
            {
                DebugUtils.Log(_config, StringTable.LogInitialTargetMissing());
                return null;
            }

            if (!target.IsDead || _usedCorpseHandles.Contains(target.Handle))
            {
                DebugUtils.Log(_config, string.Format(StringTable.LogInitialTargetRejected(), target.Handle) + string.Format(StringTable.LogInitialTargetRejectedDetails(), target.IsDead, _usedCorpseHandles.Contains(target.Handle)));
                return null;
            }

            if (SceneTargetResolver.IsCorpseEmsReserved(target.Handle))
            {
                DebugUtils.Log(_config, string.Format(StringTable.LogInitialTargetReserved(), target.Handle));
                return null;
            }

            SceneTargetResolver.SetCorpseEmsReserved(target.Handle, true);
            DebugUtils.Log(_config, string.Format(StringTable.LogInitialTargetClaimed(), target.Handle) + string.Format(StringTable.LogInitialTargetDistance(), agent.Ped.Position.DistanceTo(target.Position), CorpseSearchRadius));
            return target;
        }

        private void UpdateApproach(TreatmentTarget agent)
        {
            // A target that no longer exists ends the approach without marking it used or counting
            // a reset.
            if (agent.Target == null || !agent.Target.Exists())
            {
                ResetAgent(agent, false, false);
                return;
            }

            // A handle mismatch means the route has not been planned for this target yet. Without
            // an approach point, the agent follows the entity directly with stall counting
            // enabled. With one, it navigates to the point first.
            if (agent.TargetHandle != agent.Target.Handle)
            {
                string label = agent.IsPrimary ? StringTable.LeaderName() : agent.Ped.Handle.ToString();
                if (!TryGetApproachPoint(agent.Target, out Vector3 approachPoint, out string reason))
                {
                    DebugUtils.Log(_config, StringTable.LogApproachPrefix() + label + StringTable.TextSlot51() + string.Format(StringTable.LogApproachDirect(), agent.Target.Handle, reason));
                    agent.MoveOrigin = agent.Target.Position;
                    agent.TargetHandle = agent.Target.Handle;
                    agent.MoveIssued = true;
                    agent.ProgressDistance = agent.Ped.Position.DistanceTo(agent.Target.Position);
                    agent.LastProgressTime = Game.GameTime;
                    agent.CanRetryMove = true;
                    GoToTarget(agent);
                    return;
                }

                agent.MoveOrigin = approachPoint;
                agent.TargetHandle = agent.Target.Handle;
                agent.MoveIssued = false;
                IssueApproachMove(agent);
                DebugUtils.Log(_config, StringTable.LogApproachPrefix() + label + StringTable.TextSlot51() + string.Format(StringTable.LogApproachPoint(), agent.Target.Handle, approachPoint) + string.Format(StringTable.LogApproachDistance(), agent.Ped.Position.DistanceTo(agent.Target.Position)));
                return;
            }

            // Progress is measured to the target itself, even while the agent is still heading for
            // the approach point.
            float distance = agent.Ped.Position.DistanceTo(agent.Target.Position);
            if (distance <= TreatRange)
            {
                // Agents sent to a queued corpse only declare time of death when they arrive.
                // Others start CPR in a MedicCprState sub-state.
                if (agent.IsTendingCorpse)
                {
                    DeclareTimeOfDeath(agent, distance);
                    return;
                }

                DebugUtils.Log(_config, string.Format(StringTable.LogReachedTarget(), AgentLabel(agent), agent.Target.Handle) + string.Format(StringTable.LogReachedTargetDistance(), distance));
                Speak(agent.Ped, StringTable.SpeechTreating(), false);
                agent.Phase = TreatmentPhase.Treating;
                StartSubState(agent, new MedicCprState(agent.Ped, 0, agent.Target, _interaction, _config, _sceneConfig, true));
                return;
            }

            // On reaching the approach point, the agent switches to entity following and starts
            // tracking progress from the current distance. CanRetryMove stays false on this path,
            // so stalls are retried without a limit.
            if (agent.Ped.Position.DistanceTo(agent.MoveOrigin) <= ApproachStopDistance && !agent.MoveIssued)
            {
                agent.MoveIssued = true;
                agent.ProgressDistance = distance;
                agent.LastProgressTime = Game.GameTime;
                GoToTarget(agent);
                DebugUtils.Log(_config, string.Format(StringTable.LogApproachSwitchToEntity(), AgentLabel(agent), agent.Target.Handle) + string.Format(StringTable.LogApproachSwitchDistance(), distance));
                return;
            }

            // While the agent is still heading for the approach point, the navigation order is
            // repeated every 6000 ms.
            if (!agent.MoveIssued && Game.GameTime >= agent.NextMoveTime)
            {
                IssueApproachMove(agent);
            }

            // Progress counts only when the distance drops by more than 0.15 m. After 5 s without
            // progress, the go-to is issued again. On direct approaches the third stall speaks a
            // line, marks the corpse used and resets without counting.
            if (agent.MoveIssued)
            {
                if (distance < agent.ProgressDistance - ApproachProgressDelta)
                {
                    agent.ProgressDistance = distance;
                    agent.LastProgressTime = Game.GameTime;
                }
                else if (Game.GameTime - agent.LastProgressTime > ApproachStuckMs)
                {
                    if (agent.CanRetryMove)
                    {
                        agent.StuckCount++;
                        if (agent.StuckCount > MaxApproachRetries)
                        {
                            DebugUtils.Log(_config, string.Format(StringTable.LogApproachGivingUp(), AgentLabel(agent), agent.Target.Handle) + string.Format(StringTable.LogApproachGivingUpDetails(), distance, agent.StuckCount));
                            SayPatientLost(agent);
                            ResetAgent(agent, true, false);
                            return;
                        }
                    }

                    agent.ProgressDistance = distance;
                    agent.LastProgressTime = Game.GameTime;
                    GoToTarget(agent);
                    DebugUtils.Log(_config, string.Format(StringTable.LogApproachRetry(), AgentLabel(agent), agent.Target.Handle) + string.Format(StringTable.LogApproachRetryDistance(), distance));
                }
            }

            Status = string.Format(StringTable.StatusApproaching(), distance);
        }

        /// <summary>
        /// Follows the target entity with ApproachStopDistance as the stop distance and the
        /// config's BurstDistance as the speed argument. It is used for direct approaches, retries
        /// and the switch after the approach point.
        /// </summary>
        private void GoToTarget(TreatmentTarget agent)
        {
            Function.Call(Hash.TASK_GO_TO_ENTITY, agent.Ped.Handle, agent.Target.Handle, -1, ApproachStopDistance, _sceneConfig.BurstDistance, 1073741824, 0);
        }

        /// <summary>
        /// Sends the agent along the nav mesh to MoveOrigin and schedules the next repeat 6000 ms
        /// later.
        /// </summary>
        private void IssueApproachMove(TreatmentTarget agent)
        {
            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, agent.Ped.Handle, agent.MoveOrigin.X, agent.MoveOrigin.Y, agent.MoveOrigin.Z, _sceneConfig.BurstDistance, -1, ApproachStopDistance, 32, 0f);
            agent.NextMoveTime = Game.GameTime + ApproachRetryMs;
        }

        /// <summary>
        /// Does nothing until the CPR sub-state finishes. A non-CPR sub-state counts as started.
        /// Treatment that never started resets the agent without marking the patient used.
        /// </summary>
        private void UpdateTreating(TreatmentTarget agent)
        {
            StateBase finished = ProcessSubState(agent);
            if (finished == null)
            {
                return;
            }

            MedicCprState cpr = finished as MedicCprState;
            bool started = cpr == null || cpr.HasStarted();
            bool patientAlive = started && agent.Target != null && agent.Target.Exists() && !agent.Target.IsDead && agent.Target.Health > 0;
            if (!started)
            {
                DebugUtils.Log(_config, string.Format(StringTable.LogTreatmentFailed(), AgentLabel(agent), agent.Target?.Handle ?? 0) + StringTable.LogTreatmentFailedSuffix());
                ResetAgent(agent, false, false);
                return;
            }

            // An interrupted CPR removes the corpse from the declaration queue and hands it once
            // to a free agent, who approaches it as reassigned crew. Without a free agent or after
            // an earlier handoff, this agent declares time of death itself.
            if (cpr != null && cpr.IsInterrupted() && agent.Target != null && agent.Target.Exists())
            {
                _corpsesAwaitingDeclaration.Remove(agent.Target);
                TreatmentTarget freeAgent = FindFreeAgent(agent);
                if (freeAgent != null && _handedOffCorpses.Add(agent.Target.Handle))
                {
                    Ped corpse = agent.Target;
                    DebugUtils.Log(_config, string.Format(StringTable.LogHandOff(), AgentLabel(agent), corpse.Handle) + StringTable.LogHandOffTo() + AgentLabel(freeAgent) + StringTable.LogHandOffSuffix());
                    ResetAgent(agent, false, false);
                    freeAgent.Target = corpse;
                    freeAgent.IsReassigned = true;
                    freeAgent.IsTendingCorpse = false;
                    freeAgent.Phase = TreatmentPhase.Approaching;
                    freeAgent.TargetHandle = 0;
                    freeAgent.MoveIssued = false;
                    StopIdleAnim(freeAgent);
                    return;
                }

                float distance = agent.Ped.Position.DistanceTo(agent.Target.Position);
                DebugUtils.Log(_config, string.Format(StringTable.LogDeclaringDeath(), AgentLabel(agent), agent.Target.Handle) + StringTable.LogDeclaringDeathMiddle() + (agent.IsReassigned ? StringTable.LogHandedOffMarker() : string.Empty) + StringTable.LogDeclaringDeathSuffix());
                agent.IsTendingCorpse = true;
                DeclareTimeOfDeath(agent, distance);
                return;
            }

            // A surviving patient is queued for crew transport when any crew member lives and this
            // agent is not reassigned. The agent takes a counted reset and marks the patient used.
            if (patientAlive && HasLivingCrew() && !agent.IsReassigned)
            {
                _pendingTransports.Add(agent.Target);
                DebugUtils.Log(_config, string.Format(StringTable.LogTransportQueued(), AgentLabel(agent), agent.Target.Handle) + StringTable.LogTransportQueuedSuffix());
                ResetAgent(agent, true, true);
                return;
            }

            // With no living crew, or when reassigned, the agent carries the patient itself.
            // Without a vehicle, the patient is released and the agent resets.
            if (patientAlive)
            {
                Vehicle vehicle = ResolveArrivalVehicle();
                if (vehicle == null || !vehicle.Exists())
                {
                    DebugUtils.Log(_config, string.Format(StringTable.LogTransportNoVehicle(), agent.Ped.Handle, agent.Target.Handle) + StringTable.LogTransportNoVehicleSuffix());
                    MedicCprState.ReleasePed(agent.Target);
                    ResetAgent(agent, true, true);
                    return;
                }

                _arrivalVehicle = vehicle;
                agent.Phase = TreatmentPhase.Boarding;
                StartSubState(agent, new FollowState(agent.Ped, 0, agent.Target, _interaction, _config, true, vehicle));
                return;
            }

            // A patient that died is queued once for a time-of-death declaration. The counted
            // reset keeps its EMS reservation because ResetAgent sees it in the queue.
            if (agent.Target != null && agent.Target.Exists() && !_corpsesAwaitingDeclaration.Contains(agent.Target))
            {
                _corpsesAwaitingDeclaration.Add(agent.Target);
            }
            Speak(agent.Ped, StringTable.SpeechPatientLost(), true);
            DebugUtils.Log(_config, string.Format(StringTable.LogPatientLost(), AgentLabel(agent), agent.Target?.Handle ?? 0) + string.Format(StringTable.LogPatientLostQueue(), _corpsesAwaitingDeclaration.Count));
            ResetAgent(agent, true, true);
        }

        /// <summary>
        /// Clears tasks, turns the agent to the body and starts the declaration scenario.
        /// ReleaseTime is set to PursuitTimeoutMs from now, and UpdateFinishing waits for it before
        /// closing the case.
        /// </summary>
        private void DeclareTimeOfDeath(TreatmentTarget agent, float distance)
        {
            agent.Ped.Task.ClearAll();
            Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, agent.Ped.Handle, agent.Target.Handle, 800);
            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, agent.Ped.Handle, StringTable.TimeOfDeathScenario(), 0, true);
            agent.ReleaseTime = Game.GameTime + _sceneConfig.PursuitTimeoutMs;
            agent.Phase = TreatmentPhase.Finishing;
            PedSpeech.PlayRandomLine(agent.Ped, PedSpeech.GetSpeeches(_config, StringTable.TimeOfDeathSpeechBank()));
            Speak(agent.Ped, StringTable.SpeechTimeOfDeath(), true);
            Status = StringTable.StatusTimeOfDeath();
            DebugUtils.Log(_config, string.Format(StringTable.LogTimeOfDeath(), AgentLabel(agent), agent.Target.Handle, distance));
        }

        /// <summary>
        /// When the FollowState ends, the patient is released unless it ended up seated. In either
        /// case the agent takes a counted reset that marks the patient used.
        /// </summary>
        private void UpdateBoarding(TreatmentTarget agent)
        {
            StateBase finished = ProcessSubState(agent);
            if (finished == null)
            {
                return;
            }

            FollowState transport = finished as FollowState;
            bool boarded = transport != null && transport.IsSuspectSeated();
            if (!boarded)
            {
                MedicCprState.ReleasePed(agent.Target);
            }
            ResetAgent(agent, true, true);
            Status = boarded ? StringTable.StatusTransportDone() : StringTable.StatusTransportFailed();
        }

        /// <summary>
        /// When ReleaseTime passes, the corpse leaves the queue, is killed if it is still alive,
        /// and is marked declared dead. The agent then takes a counted, marking reset.
        /// </summary>
        private void UpdateFinishing(TreatmentTarget agent)
        {
            if (agent.Ped == null || !agent.Ped.Exists() || agent.Ped.IsDead)
            {
                if (agent.Target != null)
                {
                    _corpsesAwaitingDeclaration.Remove(agent.Target);
                }
                agent.IsTendingCorpse = false;
                ResetAgent(agent, true, true);
                return;
            }

            if (Game.GameTime >= agent.ReleaseTime)
            {
                agent.Ped.Task.ClearAll();
                if (agent.Target != null)
                {
                    _corpsesAwaitingDeclaration.Remove(agent.Target);
                }
                agent.IsTendingCorpse = false;
                if (agent.Target != null && agent.Target.Exists())
                {
                    if (!agent.Target.IsDead)
                    {
                        DebugUtils.Log(_config, string.Format(StringTable.LogForcingDeath(), agent.Target.Handle) + string.Format(StringTable.LogForcingDeathHealth(), agent.Target.Health) + StringTable.LogForcingDeathSuffix());
                        agent.Target.Kill();
                    }
                    SceneTargetResolver.MarkCorpseEmsDeclaredDead(agent.Target.Handle);
                }
                DebugUtils.Log(_config, string.Format(StringTable.LogDeclarationFinished(), AgentLabel(agent), agent.Target?.Handle ?? 0));
                ResetAgent(agent, true, true);
            }
        }

        /// <summary>
        /// Drops missing corpses from the head of the queue. The first existing one is assigned for
        /// a declaration but left in the queue until its declaration finishes.
        /// </summary>
        private bool TryTakeQueuedCorpse(TreatmentTarget agent)
        {
            while (_corpsesAwaitingDeclaration.Count > 0)
            {
                Ped corpse = _corpsesAwaitingDeclaration[0];
                if (corpse == null || !corpse.Exists())
                {
                    _corpsesAwaitingDeclaration.RemoveAt(0);
                    continue;
                }

                StopIdleAnim(agent);
                agent.Target = corpse;
                agent.IsTendingCorpse = true;
                agent.Phase = TreatmentPhase.Approaching;
                agent.TargetHandle = 0;
                agent.MoveIssued = false;
                DebugUtils.Log(_config, StringTable.LogMedicPrefix() + AgentLabel(agent) + StringTable.LogTakingQueuedCorpse() + string.Format(StringTable.LogQueuedCorpseDetails(), corpse.Handle, _corpsesAwaitingDeclaration.Count));
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when another agent in Treating has a live target within LookAhead metres of this
        /// corpse. For example, with LookAhead at 5, a body 4 m from a treated patient counts as
        /// covered.
        /// </summary>
        private bool IsCoveredByOther(TreatmentTarget agent, Ped corpse)
        {
            if (corpse == null || !corpse.Exists())
            {
                return false;
            }

            foreach (var other in _agents)
            {
                if (other != agent && other.Phase == TreatmentPhase.Treating && other.Target != null && other.Target.Exists())
                {
                    if (other.Target.Position.DistanceTo(corpse.Position) <= _sceneConfig.LookAhead)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// IsIdle becomes true when the last search saw no corpse in range. The log is written only
        /// when that value changes.
        /// </summary>
        private void SetIdle(TreatmentTarget agent, bool corpseFound)
        {
            if (agent.IsIdle == !corpseFound)
            {
                return;
            }

            agent.IsIdle = !corpseFound;
            DebugUtils.Log(_config, corpseFound
                ? StringTable.LogMedicPrefix() + AgentLabel(agent) + StringTable.LogCorpsesFound()
                : StringTable.LogMedicPrefix() + AgentLabel(agent) + StringTable.LogNoCorpsesInRange() + string.Format(StringTable.LogSearchRadius(), CorpseSearchRadius));
        }

        /// <summary>
        /// The leader gets the leader name. Crew get the crew prefix plus their handle, or an
        /// unknown marker once the ped is gone.
        /// </summary>
        private static string AgentLabel(TreatmentTarget agent)
        {
            if (!agent.IsPrimary)
            {
                return StringTable.CrewPrefix() + (agent.Ped != null && agent.Ped.Exists() ? agent.Ped.Handle.ToString() : StringTable.UnknownHandle());
            }
            return StringTable.LeaderName();
        }

        /// <summary>
        /// Does nothing when no scenario is recorded, so tasks are not cleared on every tick.
        /// Otherwise it clears the animation fields and the ped's tasks.
        /// </summary>
        private void StopIdleAnim(TreatmentTarget agent)
        {
            if (agent.CurrentAnim == null)
            {
                return;
            }

            agent.CurrentAnim = null;
            agent.AnimActive = false;
            if (agent.Ped != null && agent.Ped.Exists())
            {
                agent.Ped.Task.ClearAll();
            }
            DebugUtils.Log(_config, string.Format(StringTable.LogIdleAnimStopped(), agent.Ped?.Handle ?? 0));
        }

        /// <summary>
        /// Resets the timers to the current time so the first cover update searches, moves and
        /// looks at once. The waypoint and animation state are cleared so a fresh cover point is
        /// computed.
        /// </summary>
        private void EnterCover(TreatmentTarget agent)
        {
            if (agent.Phase == TreatmentPhase.Cover)
            {
                return;
            }

            agent.Phase = TreatmentPhase.Cover;
            agent.CoverTime = Game.GameTime;
            agent.NextTurnTime = Game.GameTime;
            agent.NextFaceTime = Game.GameTime;
            agent.LastWaypointHandle = 0;
            agent.HasWaypoint = false;
            agent.CurrentAnim = null;
            agent.AnimActive = false;
            if (agent.Ped != null && agent.Ped.Exists())
            {
                agent.Ped.Task.ClearAll();
            }
        }

        private void UpdateCover(TreatmentTarget agent)
        {
            // Only the leader leaves cover for queued declarations and for new corpse searches,
            // which run every 3500 ms while it is under the reset limit.
            if (!IsSupportAgent(agent) && TryTakeQueuedCorpse(agent))
            {
                return;
            }

            if (!IsSupportAgent(agent) && Game.GameTime >= agent.CoverTime && agent.ResetCount < _sceneConfig.MinUnits)
            {
                agent.CoverTime = Game.GameTime + CoverRefreshMs;
                Ped corpse = SceneTargetResolver.AcquireCorpseForCoverage(agent.Ped, _usedCorpseHandles, CorpseSearchRadius, CorpseCoverageLimit, out bool corpseFound, true);
                SetIdle(agent, corpseFound);
                if (corpse != null && IsCoveredByOther(agent, corpse))
                {
                    SceneTargetResolver.ReleaseCorpseCoverage(corpse.Handle, agent.Ped.Handle);
                    corpse = null;
                }

                if (corpse != null)
                {
                    agent.CoverReported = false;
                    StopIdleAnim(agent);
                    agent.Target = corpse;
                    SceneTargetResolver.SetCorpseEmsReserved(corpse.Handle, true);
                    agent.Phase = TreatmentPhase.Approaching;
                    agent.TargetHandle = 0;
                    if (agent.Ped != null && agent.Ped.Exists())
                    {
                        agent.Ped.Task.ClearAll();
                    }
                    DebugUtils.Log(_config, string.Format(StringTable.LogCoverFoundCorpse(), agent.Ped.Handle, corpse.Handle));
                    return;
                }
            }

            TreatmentTarget primary = _agents.FirstOrDefault(candidate => candidate.IsPrimary);
            // Crew count as supporting only while the leader is treating a live patient in a CPR
            // phase that is neither pre-approach nor terminal.
            bool primaryTreating = primary != null
                && primary.Ped != null
                && primary.Ped.Exists()
                && primary.Phase == TreatmentPhase.Treating
                && primary.Target != null
                && primary.Target.Exists();
            MedicCprState primaryCpr = primaryTreating ? primary.SubState as MedicCprState : null;
            bool primaryFinishing = primaryCpr != null && primaryCpr.IsTerminalPhase();
            bool primaryPreApproach = primaryCpr != null && primaryCpr.IsPreApproach();
            bool supporting = !agent.IsPrimary && primaryTreating && !primaryPreApproach && !primaryFinishing;

            // Cover is measured from the leader if it exists, otherwise from this state's Ped.
            // With neither, the agent's tasks are cleared and it waits.
            Entity anchor = primary != null && primary.Ped != null && primary.Ped.Exists()
                ? primary.Ped
                : Ped != null && Ped.Exists() ? Ped : null;
            if (anchor == null)
            {
                if (agent.Ped != null && agent.Ped.Exists())
                {
                    agent.Ped.Task.ClearAll();
                }
                return;
            }

            int anchorHandle = anchor.Handle;
            Vector3 coverPoint;
            // While the leader has a live target, the cover point is 2 m beyond the patient on the
            // side away from the leader. For example, a leader at (0,0) and a patient at (3,0) put
            // the cover point at (5,0). Under 0.25 m of separation, the patient's right vector is
            // used instead.
            if (primary != null && primary.Target != null && primary.Target.Exists())
            {
                Vector3 patientPosition = primary.Target.Position;
                Vector3 direction = patientPosition - primary.Ped.Position;
                direction.Z = 0f;
                float length = direction.Length();
                direction = length < 0.25f ? primary.Target.RightVector : direction / length;
                direction.Z = 0f;
                coverPoint = patientPosition + Vector3.Normalize(direction) * CoverOffset;
                anchorHandle = primary.Target.Handle;
            }
            else
            {
                // Without a leader target, the agent is placed 2 m from the anchor on its own
                // side. The right vector is used when it stands on the anchor, as the leader does
                // when anchored to itself.
                Vector3 direction = agent.Ped.Position - anchor.Position;
                direction.Z = 0f;
                float length = direction.Length();
                direction = length < 0.25f ? anchor.RightVector : direction / length;
                direction.Z = 0f;
                coverPoint = anchor.Position + Vector3.Normalize(direction) * CoverOffset;
            }

            if (!supporting && agent.AnimActive)
            {
                StopIdleAnim(agent);
            }

            // A look-around scenario sets CurrentAnim without AnimActive. It is stopped here so a
            // wander scenario can replace it once support begins.
            if (supporting && agent.CurrentAnim != null && !agent.AnimActive)
            {
                StopIdleAnim(agent);
            }

            // Navigation is issued again when the anchor handle changes, the cover point moves
            // more than 0.6 m, or 3500 ms pass. The config's RamForce and CoverChance are passed
            // as the speed and stop arguments.
            if (agent.Ped.Position.DistanceTo(coverPoint) > CoverArrivalDistance)
            {
                bool waypointChanged = !agent.HasWaypoint || agent.Waypoint.DistanceTo(coverPoint) > CoverWaypointChange;
                if (agent.LastWaypointHandle != anchorHandle || waypointChanged || Game.GameTime >= agent.NextTurnTime)
                {
                    agent.LastWaypointHandle = anchorHandle;
                    agent.Waypoint = coverPoint;
                    agent.HasWaypoint = true;
                    agent.NextTurnTime = Game.GameTime + CoverRefreshMs;
                    agent.CurrentAnim = null;
                    agent.AnimActive = false;
                    agent.Ped.Task.ClearAll();
                    Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, agent.Ped.Handle, coverPoint.X, coverPoint.Y, coverPoint.Z, _sceneConfig.RamForce, -1, _sceneConfig.CoverChance, 32, 0f);
                }
                Status = supporting ? StringTable.StatusSupporting() : StringTable.StatusMovingToCover();
                return;
            }

            if (supporting)
            {
                agent.Waypoint = coverPoint;
                agent.HasWaypoint = true;
                Entity faceTarget = primary.Ped != null && primary.Ped.Exists() ? primary.Ped : primary.Target;
                if (Game.GameTime >= agent.NextFaceTime)
                {
                    agent.NextFaceTime = Game.GameTime + LookAtRefreshMs;
                    Function.Call(Hash.TASK_LOOK_AT_ENTITY, agent.Ped.Handle, faceTarget.Handle, 4200, 2048, 3);
                }

                float yaw = SyncSceneUtils.FacingYaw(agent.Ped.Position, faceTarget.Position);
                // Normalises the heading error into 0..180 degrees. For example, heading 350 and
                // yaw 10 give 340, which folds to 20.
                float headingDelta = Math.Abs(((agent.Ped.Heading - yaw) % 360f + 360f) % 360f);
                if (headingDelta > 180f)
                {
                    headingDelta = 360f - headingDelta;
                }

                // A support scenario that has fallen more than 45 degrees off is stopped so the
                // ped can turn first. A smaller error gets a heading task at most every 900 ms.
                if (agent.CurrentAnim != null && headingDelta > FacingResetAngle)
                {
                    StopIdleAnim(agent);
                    Status = StringTable.StatusTurning();
                    return;
                }

                if (headingDelta > FacingTolerance)
                {
                    if (Game.GameTime >= agent.NextTurnTime)
                    {
                        agent.NextTurnTime = Game.GameTime + 900;
                        Function.Call(Hash.TASK_ACHIEVE_HEADING, agent.Ped.Handle, yaw, 900);
                    }
                    Status = StringTable.StatusFacing();
                }
                else if (agent.CurrentAnim == null)
                {
                    agent.CurrentAnim = ArrivalWanderAnimations[_random.Next(ArrivalWanderAnimations.Length)];
                    agent.AnimActive = true;
                    agent.Ped.Task.ClearAll();
                    Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, agent.Ped.Handle, agent.CurrentAnim, 0, true);
                    Speak(agent.Ped, StringTable.SpeechTreating(), false);
                    DebugUtils.Log(_config, string.Format(StringTable.LogSupportAnim(), agent.Ped.Handle, primary.Target.Handle) + StringTable.LogSupportAnimName() + agent.CurrentAnim + StringTable.LogSupportAnimSuffix());
                }
                Status = StringTable.StatusSupportingTreatment();
                return;
            }

            // A standby agent starts one look-around scenario and looks at the anchor again every
            // 3000 ms.
            if (agent.CurrentAnim == null)
            {
                agent.CurrentAnim = ArrivalLookAroundAnimations[_random.Next(ArrivalLookAroundAnimations.Length)];
                if (agent.Ped != null && agent.Ped.Exists())
                {
                    agent.Ped.Task.ClearAll();
                    Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, agent.Ped.Handle, agent.CurrentAnim, 0, true);
                }
            }

            if (anchor != null && anchor.Exists() && Game.GameTime >= agent.NextFaceTime)
            {
                agent.NextFaceTime = Game.GameTime + LookAtRefreshMs;
                Function.Call(Hash.TASK_LOOK_AT_ENTITY, agent.Ped.Handle, anchor.Handle, 4200, 2048, 3);
            }
            Status = agent.IsPrimary ? StringTable.StatusLeaderStandby() : StringTable.StatusCrewStandby();
        }

        /// <summary>
        /// Departure waits for both queues to empty and for reassigned crew to finish, with the
        /// leader in Idle or Cover. The leader must also have reached the reset limit or found no
        /// corpse on its last search. Crew still boarding patients do not block it.
        /// </summary>
        private bool CanDepart()
        {
            if (_agents.Count == 0)
            {
                return true;
            }

            TreatmentTarget primary = _agents.FirstOrDefault(candidate => candidate.IsPrimary);
            if (primary == null)
            {
                return true;
            }

            if (_corpsesAwaitingDeclaration.Count > 0 || _pendingTransports.Count > 0)
            {
                return false;
            }

            // A living crew member working a handed-off corpse also holds the scene.
            if (_agents.Exists(candidate => candidate.IsReassigned && candidate.Ped != null && candidate.Ped.Exists() && !candidate.Ped.IsDead))
            {
                return false;
            }

            if (primary.Phase != TreatmentPhase.Idle && primary.Phase != TreatmentPhase.Cover)
            {
                return false;
            }

            return primary.ResetCount >= _sceneConfig.MinUnits || primary.IsIdle;
        }

        /// <summary>
        /// The sub-state is entered at once, so its first Process call happens on the next tick.
        /// </summary>
        private void StartSubState(TreatmentTarget agent, StateBase subState)
        {
            agent.SubState = subState;
            agent.SubState.OnEnter();
        }

        /// <summary>
        /// Returns the finished sub-state exactly once, after clearing the slot and calling
        /// ExitState. Null means there is none or it is still running.
        /// </summary>
        private StateBase ProcessSubState(TreatmentTarget agent)
        {
            if (agent.SubState == null)
            {
                return null;
            }

            agent.SubState.Process();
            if (!agent.SubState.IsDone)
            {
                return null;
            }

            StateBase finished = agent.SubState;
            agent.SubState = null;
            finished.ExitState();
            return finished;
        }

        private void SayPatientLost(TreatmentTarget agent)
        {
            Speak(agent.Ped, StringTable.SpeechPatientLost(), true);
        }

        /// <summary>
        /// Marking adds the target to the used set so searches skip it. The EMS reservation is kept
        /// only while the corpse is still queued for a declaration. countReset moves the agent
        /// toward the MinUnits limit that stops new searches.
        /// </summary>
        private void ResetAgent(TreatmentTarget agent, bool markUsed, bool countReset)
        {
            agent.IsReassigned = false;
            if (agent.Target != null)
            {
                if (markUsed && agent.Target.Exists())
                {
                    _usedCorpseHandles.Add(agent.Target.Handle);
                }

                if (!(agent.Target.Exists() && _corpsesAwaitingDeclaration.Contains(agent.Target)))
                {
                    SceneTargetResolver.SetCorpseEmsReserved(agent.Target.Handle, false);
                }
                SceneTargetResolver.ReleaseCorpseCoverage(agent.Target.Handle, agent.Ped.Handle);
            }

            agent.Target = null;
            agent.CanRetryMove = false;
            agent.StuckCount = 0;
            agent.MoveIssued = false;
            // MaxValue makes the first distance sample of the next approach count as progress.
            agent.ProgressDistance = float.MaxValue;
            if (countReset)
            {
                agent.ResetCount++;
            }
            agent.Phase = TreatmentPhase.Idle;
        }

        /// <summary>
        /// Looks for shooting within MinDistance of the leader, checking the player first and then
        /// nearby living non-player peds. A distance equal to the range still counts.
        /// </summary>
        private bool TryDetectThreat(out string threat)
        {
            threat = null;
            float range = _sceneConfig.MinDistance;
            Vector3 origin = Ped.Position;
            Ped player = Game.Player?.Character;
            if (player != null && player.Exists() && player.IsShooting)
            {
                if (player.Position.DistanceTo(origin) <= range)
                {
                    threat = string.Format(StringTable.LogPlayerShooting(), player.Position.DistanceTo(origin));
                    return true;
                }
            }

            Ped[] nearby = PedQuery.GetNearbyPeds(origin, range);
            if (nearby == null)
            {
                return false;
            }

            foreach (Ped shooter in nearby)
            {
                if (shooter != null && shooter.Exists() && !shooter.IsDead && !shooter.IsPlayer && shooter.IsShooting)
                {
                    float distance = shooter.Position.DistanceTo(origin);
                    if (!(distance > range))
                    {
                        threat = string.Format(StringTable.LogPedShooting(), shooter.Handle, distance);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Exits every sub-state, releases targets (patients being boarded are released as peds),
        /// and puts each agent in Cover with IsIdle set. Then it clears the queues and starts
        /// departure, after which scene updates stop.
        /// </summary>
        private void AbortForThreat(string reason)
        {
            DebugUtils.Log(_config, string.Format(StringTable.LogThreatAbort(), reason, _sceneConfig.MinDistance));
            PedSpeech.PlaySpeech(Ped, StringTable.SpeechLeaving(), StringTable.SpeechParamsStandard());
            foreach (var agent in _agents)
            {
                if (agent.SubState != null)
                {
                    agent.SubState.ExitState();
                    agent.SubState = null;
                }

                if (agent.Target != null)
                {
                    if (agent.Phase == TreatmentPhase.Boarding)
                    {
                        MedicCprState.ReleasePed(agent.Target);
                    }
                    SceneTargetResolver.SetCorpseEmsReserved(agent.Target.Handle, false);
                    SceneTargetResolver.ReleaseCorpseCoverage(agent.Target.Handle, agent.Ped.Handle);
                    agent.Target = null;
                }

                agent.IsIdle = true;
                agent.Phase = TreatmentPhase.Cover;
                if (agent.Ped != null && agent.Ped.Exists())
                {
                    agent.Ped.Task.ClearAll();
                }
            }
            ReleaseQueuedPatients();
            BeginDeparture();
        }

        /// <summary>
        /// Fails, keeping the corpse position, when the corpse is in a vehicle, lies inside the
        /// bounds of a vehicle within 8 m, or has no safe coord. It also fails when the safe coord
        /// lies more than TimeoutSeconds away horizontally or FleeMultiplier vertically. For
        /// example, limits of 2 and 1 reject a point 3 m away.
        /// </summary>
        private bool TryGetApproachPoint(Ped corpse, out Vector3 approachPoint, out string reason)
        {
            approachPoint = corpse.Position;
            reason = null;
            if (corpse.IsInVehicle())
            {
                reason = StringTable.LogCorpseInVehicle();
                return false;
            }

            foreach (Vehicle vehicle in PedQuery.GetNearbyVehicles(corpse.Position, 8f))
            {
                if (vehicle != null && vehicle.Exists() && IsInsideVehicleBounds(corpse.Position, vehicle))
                {
                    reason = string.Format(StringTable.LogCorpseUnderVehicle(), vehicle.Handle);
                    return false;
                }
            }

            var safeCoord = new OutputArgument();
            if (!Function.Call<bool>(Hash.GET_SAFE_COORD_FOR_PED, corpse.Position.X, corpse.Position.Y, corpse.Position.Z, false, safeCoord, 42))
            {
                reason = StringTable.LogNoSafeCoord();
                return false;
            }

            approachPoint = safeCoord.GetResult<Vector3>();
            float horizontal = new Vector3(approachPoint.X, approachPoint.Y, 0f).DistanceTo(new Vector3(corpse.Position.X, corpse.Position.Y, 0f));
            float vertical = Math.Abs(approachPoint.Z - corpse.Position.Z);
            if (horizontal > _sceneConfig.TimeoutSeconds || vertical > _sceneConfig.FleeMultiplier)
            {
                reason = string.Format(StringTable.LogSafeCoordTooFar(), horizontal, vertical);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Moves the position into the vehicle's local space and tests it against the model's
        /// dimension box, widened by SteerStrength on each axis. For example, with min.X -1, max.X
        /// 1 and a margin of 0.5, local X must lie within -1.5..1.5.
        /// </summary>
        private bool IsInsideVehicleBounds(Vector3 position, Vehicle vehicle)
        {
            Vector3 local = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS, vehicle.Handle, position.X, position.Y, position.Z);
            var minimum = new OutputArgument();
            var maximum = new OutputArgument();
            Function.Call(Hash.GET_MODEL_DIMENSIONS, vehicle.Model.Hash, minimum, maximum);
            Vector3 min = minimum.GetResult<Vector3>();
            Vector3 max = maximum.GetResult<Vector3>();
            float margin = _sceneConfig.SteerStrength;
            return local.X >= min.X - margin && local.X <= max.X + margin
                && local.Y >= min.Y - margin && local.Y <= max.Y + margin
                && local.Z >= min.Z - margin && local.Z <= max.Z + margin;
        }

        /// <summary>
        /// Runs only from Waiting, so a threat abort and CanDepart cannot start departure twice.
        /// Without a vehicle the scene ends immediately instead of boarding.
        /// </summary>
        private void BeginDeparture()
        {
            if (_driveStage != DriveStage.Waiting)
            {
                return;
            }

            _driveStage = DriveStage.Boarding;
            _arrivalVehicle = ResolveArrivalVehicle();
            _nextBoardingStatusAt = Game.GameTime;
            if (_arrivalVehicle == null || !_arrivalVehicle.Exists())
            {
                DebugUtils.Log(_config, StringTable.LogNoDepartureVehicle());
                IsDone = true;
                return;
            }

            Speak(Ped, StringTable.SpeechLeaving(), false);
            DebugUtils.Log(_config, string.Format(StringTable.LogBoarding(), _arrivalVehicle.Handle));
        }

        private void UpdateDeparture()
        {
            switch (_driveStage)
            {
                case DriveStage.Boarding:
                    UpdateBoardingVehicle();
                    return;
                case DriveStage.Driving:
                    UpdateDriving();
                    return;
            }
        }

        /// <summary>
        /// Each tick picks up new allies and checks who is not yet in the vehicle. Dead and player
        /// peds are ignored, and agents carrying a patient keep advancing their transport first.
        /// </summary>
        private void UpdateBoardingVehicle()
        {
            if (_arrivalVehicle == null || !_arrivalVehicle.Exists())
            {
                IsDone = true;
                return;
            }

            AddSceneAllies();
            bool allAboard = true;
            foreach (var agent in _agents)
            {
                if (agent.Ped == null || !agent.Ped.Exists() || agent.Ped.IsDead || agent.Ped.IsPlayer || agent.Ped.IsInVehicle(_arrivalVehicle))
                {
                    continue;
                }

                allAboard = false;
                if (agent.Phase == TreatmentPhase.Boarding)
                {
                    UpdateBoarding(agent);
                    continue;
                }

                // The leader drives and crew take any free seat.
                VehicleSeat seat = agent.IsPrimary ? VehicleSeat.Driver : VehicleSeat.Any;
                float distance = agent.Ped.Position.DistanceTo(_arrivalVehicle.Position);
                bool seated = PedVehicleActions.IsEnteringVehicle(agent.Ped);
                // Getting 0.35 m closer than the best distance, or being in the act of entering,
                // resets the stall timer.
                if (distance < agent.BestDistance - EnterProgressDelta || seated)
                {
                    agent.BestDistance = Math.Min(agent.BestDistance, distance);
                    agent.EnterTime = Game.GameTime;
                }

                // The entry order is sent on the first tick and again whenever 2500 ms pass
                // without progress. A retry resets the best distance to the current distance.
                bool enterStalled = agent.EnterOrdered && !seated && Game.GameTime - agent.EnterTime > EnterRetryMs;
                if (!agent.EnterOrdered || enterStalled)
                {
                    bool retry = agent.EnterOrdered;
                    agent.EnterOrdered = true;
                    agent.BestDistance = distance;
                    agent.EnterTime = Game.GameTime;
                    agent.Ped.Task.EnterVehicle(_arrivalVehicle, seat, -1, _sceneConfig.BurstDistance, EnterVehicleFlags.None);
                    DebugUtils.Log(_config, string.Format(StringTable.LogEnterVehicle(), AgentLabel(agent), _arrivalVehicle.Handle, seat) + string.Format(StringTable.LogEnterVehicleDistance(), distance) + (retry ? StringTable.LogEnterVehicleRetry() : string.Empty));
                }
            }

            // When everyone is aboard, the state switches to Driving. The position sample is
            // cleared and the first check is due at once.
            if (allAboard)
            {
                _driveStage = DriveStage.Driving;
                _driveIssued = false;
                _arrivalVehicleLastPosition = Vector3.Zero;
                _nextDriveCheckAt = Game.GameTime;
                return;
            }

            if (Game.GameTime >= _nextBoardingStatusAt)
            {
                _nextBoardingStatusAt = Game.GameTime + BoardingStatusIntervalMs;
                Status = StringTable.StatusBoarding();
            }
        }

        private void UpdateDriving()
        {
            if (_arrivalVehicle == null || !_arrivalVehicle.Exists() || _arrivalVehicle.Driver == null)
            {
                IsDone = true;
                return;
            }

            // On the first driving tick, a route is set about 250 m further along the line from
            // the spawn point to the vehicle and snapped to a road node. Under 0.1 m of offset, a
            // random direction is used. Driver ability and aggressiveness are set to their full
            // value.
            if (!_driveIssued)
            {
                _driveIssued = true;
                Vector3 direction = _arrivalVehicle.Position - _initialEmsSpawnPosition;
                direction.Z = 0f;
                if (direction.Length() < 0.1f)
                {
                    direction = Vector3.RandomXY();
                }

                Vector3 destination = GetRoadPosition(_arrivalVehicle.Position + direction.Normalized * 250f);
                Function.Call(Hash.SET_DRIVER_ABILITY, _arrivalVehicle.Driver.Handle, 1f);
                Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, _arrivalVehicle.Driver.Handle, 1f);
                _arrivalVehicle.IsEngineRunning = true;
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, _arrivalVehicle.Driver.Handle, _arrivalVehicle.Handle, destination.X, destination.Y, destination.Z, _sceneConfig.BlipRange, 0, _arrivalVehicle.Model.Hash, _sceneConfig.WantedFlags, DriveStopRange, true);
                Status = StringTable.StatusDriving();
                DebugUtils.Log(_config, string.Format(StringTable.LogDrivingAway(), _arrivalVehicle.Handle, _arrivalVehicle.Position.DistanceTo(_initialEmsSpawnPosition)));
                return;
            }

            if (Game.GameTime < _nextDriveCheckAt)
            {
                return;
            }

            // Every 2500 ms the scene finishes once the vehicle is SpawnRange from the spawn
            // point. Moving under 3 m since the last sample hands the driver a cruise task and
            // ends as stuck. The first sample counts as unlimited movement.
            _nextDriveCheckAt = Game.GameTime + DriveCheckIntervalMs;
            float moved = _arrivalVehicleLastPosition == Vector3.Zero ? float.MaxValue : _arrivalVehicle.Position.DistanceTo(_arrivalVehicleLastPosition);
            _arrivalVehicleLastPosition = _arrivalVehicle.Position;
            if (_arrivalVehicle.Position.DistanceTo(_initialEmsSpawnPosition) >= _sceneConfig.SpawnRange)
            {
                IsDone = true;
                Status = StringTable.StatusDepartedFar();
                return;
            }

            if (moved < DriveStuckDistance)
            {
                if (_arrivalVehicle.Driver != null && _arrivalVehicle.Driver.Exists())
                {
                    _arrivalVehicle.Driver.Task.CruiseWithVehicle(_arrivalVehicle, _sceneConfig.BlipRange, (VehicleDrivingFlags)_sceneConfig.WantedFlags);
                }
                IsDone = true;
                Status = StringTable.StatusDepartedStuck();
                DebugUtils.Log(_config, string.Format(StringTable.LogDepartedStuck(), _arrivalVehicle.Position.DistanceTo(_initialEmsSpawnPosition)));
            }
        }

        /// <summary>
        /// Resolves in order: the leader's original vehicle, the transport vehicle, the leader's
        /// last vehicle, then its current vehicle. Returns null when none exists.
        /// </summary>
        private Vehicle ResolveArrivalVehicle()
        {
            Vehicle vehicle = _interaction?.LeaderAOriginalVehicle;
            if (vehicle != null && vehicle.Exists())
            {
                return vehicle;
            }

            vehicle = _interaction?.TransportVehicle;
            if (vehicle != null && vehicle.Exists())
            {
                return vehicle;
            }

            if (Ped != null && Ped.Exists() && Ped.LastVehicle != null && Ped.LastVehicle.Exists())
            {
                return Ped.LastVehicle;
            }

            if (Ped != null && Ped.Exists() && Ped.CurrentVehicle != null && Ped.CurrentVehicle.Exists())
            {
                return Ped.CurrentVehicle;
            }
            return null;
        }

        /// <summary>
        /// Returns the closest vehicle node to the position, or the position unchanged when the
        /// lookup fails.
        /// </summary>
        private static Vector3 GetRoadPosition(Vector3 position)
        {
            var node = new OutputArgument();
            if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE, position.X, position.Y, position.Z, node, 1, 3f, 0))
            {
                return node.GetResult<Vector3>();
            }
            return position;
        }

        /// <summary>
        /// Releases every queued live patient and clears the EMS reservation on every queued
        /// corpse, then empties both queues.
        /// </summary>
        private void ReleaseQueuedPatients()
        {
            foreach (Ped patient in _pendingTransports)
            {
                if (patient != null && patient.Exists())
                {
                    MedicCprState.ReleasePed(patient);
                }
            }
            _pendingTransports.Clear();
            foreach (Ped corpse in _corpsesAwaitingDeclaration)
            {
                if (corpse != null)
                {
                    SceneTargetResolver.SetCorpseEmsReserved(corpse.Handle, false);
                }
            }
            _corpsesAwaitingDeclaration.Clear();
        }

        /// <summary>
        /// Stops the area block once, releases queued patients and the vehicle with its driver,
        /// then exits sub-states and releases each agent's target and coverage. Last, it clears
        /// each agent's tasks.
        /// </summary>
        public override void OnExit()
        {
            if (_areaBlockEnabled)
            {
                _areaBlockEnabled = false;
                ArrestArea.StopArrestArea(_config, StringTable.MedicSceneBlockReason());
            }
            ReleaseQueuedPatients();

            if (_arrivalVehicle != null && _arrivalVehicle.Exists())
            {
                PedQuery.ReleaseVehicle(_arrivalVehicle, _config, _arrivalVehicle.Driver, false);
            }

            foreach (var agent in _agents)
            {
                if (agent.SubState != null)
                {
                    agent.SubState.ExitState();
                    agent.SubState = null;
                }

                if (agent.Target != null)
                {
                    if (agent.Phase == TreatmentPhase.Boarding)
                    {
                        MedicCprState.ReleasePed(agent.Target);
                    }
                    SceneTargetResolver.SetCorpseEmsReserved(agent.Target.Handle, false);
                    SceneTargetResolver.ReleaseCorpseCoverage(agent.Target.Handle, agent.Ped.Handle);
                    agent.Target = null;
                }

                SceneTargetResolver.ReleaseAgentCoverage(agent.Ped.Handle);
                if (agent.Ped != null && agent.Ped.Exists())
                {
                    agent.Ped.Task.ClearAll();
                }
            }
        }

        /// <summary>
        /// Mutable per-agent record that the phase handlers read and write. Only the ped and the
        /// primary flag are fixed at construction.
        /// </summary>
        private sealed class TreatmentTarget
        {
            public readonly Ped Ped;
            public readonly bool IsPrimary;
            public TreatmentPhase Phase;
            public Ped Target;
            /// <summary>
            /// Counts completed jobs that asked for a counted reset. Reaching MinUnits stops the
            /// agent's new corpse searches.
            /// </summary>
            public int ResetCount;
            public StateBase SubState;
            public bool IsIdle;
            /// <summary>
            /// Zero means no leave-vehicle order is pending. A non-zero value lets
            /// ProcessAgentState detect the tick the agent got out.
            /// </summary>
            public int NextLeaveTime;
            /// <summary>
            /// Handle of the target the current approach was planned for. Zero forces
            /// UpdateApproach to plan again.
            /// </summary>
            public int TargetHandle;
            /// <summary>
            /// The approach point, or the target's position on a direct approach.
            /// </summary>
            public Vector3 MoveOrigin;
            public int NextMoveTime;
            /// <summary>
            /// True once the agent follows the entity directly. Until then, UpdateApproach repeats
            /// the navigation order to MoveOrigin.
            /// </summary>
            public bool MoveIssued;
            /// <summary>
            /// Only true on direct approaches, where StuckCount can exceed MaxApproachRetries and
            /// end the approach.
            /// </summary>
            public bool CanRetryMove;
            public int StuckCount;
            public int LastProgressTime;
            public bool CoverReported;
            /// <summary>
            /// True when the agent is only going to declare time of death, not to treat.
            /// </summary>
            public bool IsTendingCorpse;
            /// <summary>
            /// True while crew work a handed-off corpse through the full phase switch, which also
            /// holds off departure.
            /// </summary>
            public bool IsReassigned;
            public string CurrentAnim;
            /// <summary>
            /// True for support wander scenarios. False with CurrentAnim set marks a standby
            /// look-around scenario.
            /// </summary>
            public bool AnimActive;
            /// <summary>
            /// Set once the first vehicle entry order is sent during departure. After that, further
            /// orders are only retries.
            /// </summary>
            public bool EnterOrdered;
            public int EnterTime;
            public int ReleaseTime;
            public int CoverTime;
            public int NextTurnTime;
            public int NextFaceTime;
            public int LastWaypointHandle;
            public Vector3 Waypoint;
            public bool HasWaypoint;
            /// <summary>
            /// Both start at MaxValue so the first distance sample counts as progress.
            /// </summary>
            public float ProgressDistance = float.MaxValue;
            public float BestDistance = float.MaxValue;

            public TreatmentTarget(Ped ped, bool isPrimary)
            {
                Ped = ped;
                IsPrimary = isPrimary;
            }
        }

        /// <summary>
        /// Per-agent job phases that ProcessAgentState dispatches on. Idle is the default after
        /// construction and after each reset.
        /// </summary>
        private enum TreatmentPhase
        {
            Idle,
            Approaching,
            Treating,
            Boarding,
            Finishing,
            Cover
        }

        /// <summary>
        /// Scene-wide departure stages that only move forward. Only Waiting runs the scene and the
        /// threat checks.
        /// </summary>
        private enum DriveStage
        {
            Waiting,
            Boarding,
            Driving
        }
    }
}
#pragma warning restore GTA0007
