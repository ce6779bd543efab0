using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using ActionDispatch;
using AmbulanceStates;
using Animations;
using App.PhoneSettings;
using Interactions;
using Interactions2;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Support;

namespace App.Reporting
{
    internal sealed partial class StepRunner : IDisposable
    {
        private const int MaxLostRetries = 3;
        private readonly SceneContext sceneContext;
        private readonly StepDefinition stepDefinition;
        private readonly Config config;
        private readonly Interaction interaction;
        private readonly PromptMenu attackerTracker;
        private readonly ConfirmMenu completionHandle;
        private readonly PedAssignmentTable pedAssignments;
        private readonly List<PedTask> suspects = new List<PedTask>();
        private readonly List<Ped> candidatePeds = new List<Ped>();
        private readonly List<global::App.Reporting.VehicleGroup> groups = new List<global::App.Reporting.VehicleGroup>();
        private readonly HashSet<int> assignedHandles = new HashSet<int>();
        /// <summary>
        /// Seeded from a fresh Guid, so runners created within the same millisecond do not share
        /// the tick-count seed and pick different random values.
        /// </summary>
        private readonly Random random = new Random(Guid.NewGuid().GetHashCode());
        private TaskPhase phase;
        private Vector3 origin;
        private Vector3 focusPoint;
        private Vector3 facingDirection;
        private int retryCount;
        private bool warningShown;
        private FormationController formation;
        /// <summary>
        /// Starts at -1, which no ped count can equal, so the first recruiting tick always logs.
        /// </summary>
        private int lastPedCount = -1;
        private bool hasReservedPed;
        private bool isPaused;
        private bool isEscalated;
        private bool canSpawnBackup;
        private bool abandoned;
        private bool finished;
        private bool isPlayerTarget;
        private Ped leadPed;
        private int count;
        private AllyFollowState approachState;
        private AllyFollowState secondaryAgent;
        private bool hasEscaped;
        private bool disposed;
        private bool debugEnabled;
        private int idleTicks;
        private bool isCooldown;
        private CopMoveBystanderState activeBehavior;
        private AllyFollowState pursuitState;
        private Ped anchorPed;
        private Ped currentTarget;
        private int failureCount;
        private readonly Dictionary<int, float> damageByHandle = new Dictionary<int, float>();
        private const string AttackMoveNames = "SLAP,BACKSLAP,CROSS_R,UPPERCUT,LOW_PUNCH_FPS,ELBOW_FPS";
        private MeleeApproachState.InteractionKind[] enabledTaskTypes;
        private readonly Queue<PedTask> pendingBrawls = new Queue<PedTask>();
        private PedTask currentBrawl;
        private bool hasInitialized;
        private bool finisherReady;
        private readonly Queue<Ped> pendingPeds = new Queue<Ped>();
        private readonly HashSet<int> ignoredHandles = new HashSet<int>();
        private readonly Dictionary<int, int> attemptCounts = new Dictionary<int, int>();
        private BystanderReaction activeTask;
        private Ped targetPed;
        private Ped assistantPed;
        private AllyFollowState leaderAgent;
        private Ped anchorPed2;
        private Ped bystanderPed;
        private Ped primaryPed;
        private bool hasBackup;
        private bool isFinalPhase;
        private int lockedHandle;
        private bool isActive;
        private const int EngageTimeoutMs = 7000;
        private int engageTicks;

        private const float MaxEngageDistance = 3.5f;

        private const float MinEngageDistance = 2.6f;

        private const int MaxRepeatAttempts = 3;

        private const float ApproachSpeed = 2f;

        private const float RetreatSpeed = 2f;

        private const float StopDistance = 1.25f;

        private readonly Dictionary<int, float> pedDelays = new Dictionary<int, float>();
        private readonly List<IVehicleState> activeStates = new List<IVehicleState>();
        private readonly List<VehicleGroup> jobs = new List<VehicleGroup>();
        private Ped currentPed;
        private InvestigateState activeSequence;
        private readonly HashSet<int> excludedHandles = new HashSet<int>();
        private readonly List<int> orderedHandles = new List<int>();
        private bool arrestPending;
        private bool isSpawned;
        private readonly Dictionary<int, Ally> allyByHandle = new Dictionary<int, Ally>();
        private readonly HashSet<int> alliedHandles = new HashSet<int>();
        private CrowdSpawner crowdSpawner;
        private bool hasVehicle;
        private Vehicle spawnedVehicle;
        private Ped driverPed;
        private bool isInVehicle;
        private int spawnCount;
        private readonly Dictionary<int, Ally> allyBHandles = new Dictionary<int, Ally>();
        private int bystanderCount;
        private static bool sceneLocked;

        public StepRunner(SceneContext context, StepDefinition definition, Config config)
        {
            sceneContext = context;
            stepDefinition = definition;
            this.config = config;
            interaction = context?.Interaction;
            attackerTracker = new PromptMenu(config);
            completionHandle = new ConfirmMenu(config);
            pedAssignments = new PedAssignmentTable(config);
            Initialize();
        }

        public bool IsIdle()
        {
            // CompleteAlt is the only idle phase. It is also the phase set when the scene has no
            // interaction, so such a runner never ticks.
            return phase == TaskPhase.CompleteAlt;
        }
        private void Initialize()
        {
            if (interaction == null)
            {
                phase = TaskPhase.CompleteAlt;
                return;
            }
            AddPedIfMissing(candidatePeds, interaction.LeaderB);
            foreach (Ally ag in interaction.AlliesB)
            {
                AddPedIfMissing(candidatePeds, ag != null ? ag.Ped : null);
            }
            // Dead or vanished candidates are pruned before any pairing, so the slot indices taken
            // with IndexOf later refer to this pruned list.
            candidatePeds.RemoveAll((Ped am) => !am.Exists() || am.IsDead);
            // Uses LeaderB's position when LeaderB exists, otherwise LeaderA's, otherwise the
            // world origin.
            origin = (interaction.LeaderB != null && interaction.LeaderB.Exists()) ? interaction.LeaderB.Position : interaction.LeaderA?.Position ?? Vector3.Zero;
            IsPositionBlocked(origin);
            UpdateTargetPosition();
            UpdatePlayerAllyState();
            RepositionFollowers();
            DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh64_ch, Encoding.en64_ch, config.Language), candidatePeds.Count, hasReservedPed) + string.Format(LocalizationUtils.Pick(Encoding.zh68_ch, Encoding.en68_ch, config.Language), GetActivePeds().Count, sceneContext.Definition?.Name ?? LocalizationUtils.Pick(Encoding.zh70_ch, Encoding.en70_ch, config.Language)));
            BeginArrestArea();
        }
        public void Tick()
        {
            if (disposed || IsIdle() || interaction == null)
            {
                return;
            }
            if (debugEnabled)
            {
                ArrestArea.UpdateArrestArea(config);
            }
            // Both menus are ticked before any phase logic, so their input is handled in every
            // phase, including recruiting.
            attackerTracker.Tick();
            completionHandle.Tick();
            UpdatePlayerAllyState();
            ProcessDeadOrFleeingPeds();
            UpdateGroups();
            // The default TaskPhase value is the recruiting phase. While in it, nothing after
            // recruiting runs in this tick.
            if (phase == default(TaskPhase))
            {
                UpdateRecruiting();
                return;
            }
            UpdateState2();
            if (phase == TaskPhase.UnassignedAlt)
            {
                // Officers that arrive after recruiting ends still get paired with any candidate
                // left without an officer.
                List<Ped> af = GetActivePeds().Where(IsNotAssigned).ToList();
                TryEngageNearby(af);
            }
            UpdateState();
            RunStateMachine();
            if (phase == TaskPhase.UnassignedAlt || phase == TaskPhase.Pending)
            {
                UpdateArrest();
            }
            UpdateInteractions();
            ProcessApproach();
            AdvanceTargetAssignment();
            // These phase checks run in sequence, so a phase change made by one of them is seen by
            // the later checks in the same tick.
            if (phase == TaskPhase.UnassignedAlt && ArePairsReady())
            {
                BeginInteractionCycle();
            }
            if (phase == TaskPhase.Pending && AllPairsFinished())
            {
                BeginArrestPhase();
            }
            if (phase == TaskPhase.PendingAlt)
            {
                AdvanceInvestigation();
            }
            if (phase == TaskPhase.Complete)
            {
                UpdateTransports();
            }
        }

        private void UpdateRecruiting()
        {
            List<Ped> af = GetActivePeds();
            List<Ped> ag = af.Where(IsFreePed).ToList();
            int ah = CountEligiblePeds();
            // The number of officers wanted is the number of living candidates plus one for the
            // reserved ped. For example, 4 candidates and a reserved ped give 5.
            int ai = candidatePeds.Count(IsValidLivingPed) + (hasReservedPed ? 1 : 0);
            bool aj = TryEngageNearby(ag);
            // Logs only when the officer count changes, so the log is not repeated every tick.
            if (af.Count != lastPedCount)
            {
                lastPedCount = af.Count;
                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh71_ch, Encoding.en71_ch, config.Language), af.Count, ah) + string.Format(LocalizationUtils.Pick(Encoding.zh73_ch, Encoding.en73_ch, config.Language), hasReservedPed, ai, aj));
            }
            // Recruiting ends at once when there is nobody to pair or when there are already
            // enough officers.
            if (ai == 0 || af.Count >= ai)
            {
                formation?.Stop();
                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh74_ch, Encoding.en74_ch, config.Language), af.Count, ai) + string.Format(LocalizationUtils.Pick(Encoding.zh76_ch, Encoding.en76_ch, config.Language), suspects.Count, CountEligiblePeds()));
                phase = TaskPhase.UnassignedAlt;
                UpdateState2();
                return;
            }
            AssignFormation(af);
            // While a spawn is still pending, no retry is used up.
            if (HasActiveGroup())
            {
                return;
            }
            // The retry limit comes from the step definition, defaults to 3 and is never below 1.
            int ak = Math.Max(1, StepDefinitionLookup.GetIntParameter(stepDefinition, LocalizationUtils.Pick(Encoding.zh77_ch, Encoding.en77_ch, config.Language), 3));
            if (retryCount < ak)
            {
                retryCount++;
                // Requests only the shortfall. For example, 5 wanted and 2 present requests 3.
                int al = ai - af.Count;
                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh78_ch, Encoding.en78_ch, config.Language), retryCount, ak) + string.Format(LocalizationUtils.Pick(Encoding.zh80_ch, Encoding.en80_ch, config.Language), al, af.Count, ai));
                SpawnBackupGroups(al);
                return;
            }
            // The shortage warning is shown once per runner. After that, recruiting ends with
            // whatever officers are present.
            if (!warningShown)
            {
                warningShown = true;
                PedSpeech.PlaySpeech(af.FirstOrDefault(), Encoding.zh81_ch, Encoding.zhA8_ch);
                Screen.ShowSubtitle(LocalizationUtils.Pick(Encoding.zh84_ch, Encoding.en84_ch, config.Language), 5000);
                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh85_ch, Encoding.en85_ch, config.Language), ak) + string.Format(LocalizationUtils.Pick(Encoding.zh87_ch, Encoding.en87_ch, config.Language), af.Count, ai));
            }
            formation?.Stop();
            phase = TaskPhase.UnassignedAlt;
            UpdateState2();
        }
        private void AssignFormation(List<Ped> af)
        {
            // The formation is built once, from two string parameters of the step definition, and
            // is then updated on every recruiting tick.
            if (formation == null)
            {
                formation = new FormationController(config, StepDefinitionLookup.GetStringParameter(stepDefinition, LocalizationUtils.Pick(Encoding.zh88_ch, Encoding.en88_ch, config.Language), Encoding.zhD89_ch), StepDefinitionLookup.GetStringParameter(stepDefinition, LocalizationUtils.Pick(Encoding.zh91_ch, Encoding.zhD92_ch, config.Language), Encoding.zh93_ch));
            }
            formation.Update(af, candidatePeds.Where(IsAvailablePed));
        }

        private bool TryEngageNearby(List<Ped> af)
        {
            // Only live officers that are not yet assigned are handed out, in list order, one per
            // candidate.
            List<Ped> ag = af.Where(IsLiveUnassignedPed).ToList();
            int ah = 0;
            bool ai = false;
            foreach (Ped ak in candidatePeds)
            {
                // Pairing stops taking candidates once every free officer is used, so with fewer
                // officers some candidates stay unpaired.
                if (!assignedHandles.Contains(ak.Handle) && ah < ag.Count && !IsPedAssigned(ak))
                {
                    // Slots are keyed by the candidate's position in candidatePeds, so a candidate
                    // keeps the same slot even when earlier candidates are skipped.
                    int al = candidatePeds.IndexOf(ak);
                    PedTask am = new PedTask
                    {
                        owner = ag[ah++],
                        targetPed = ak,
                        state = AllyStance.Idle,
                        startPosition = GetLineSlot(al),
                        destination = GetOffsetSlot(al),
                        timeout = random.NextDouble()
                    };
                    am.primaryPed = am.owner;
                    // The officer is recorded at Rank0 against the target's handle before the
                    // engagement starts. The rank is raised at Patrol and again for the companion
                    // at search.
                    pedAssignments.Assign(am.owner, Mode2.Rank0, am.targetPed.Handle);
                    am.condition = ApplySurrenderState(am.targetPed, am.startPosition, false, false, false);
                    suspects.Add(am);
                    StartEngagement(am.GetActivePed(), am.targetPed);
                    ai = true;
                    DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh95_ch, Encoding.en95_ch, config.Language), am.GetActivePed().Handle, am.targetPed.Handle, suspects.Count - 1));
                }
            }
            // After the loop, ah is the number of officers used. The next free officer, if any,
            // becomes leadPed, and it is reassigned on every call.
            if (hasReservedPed && ah < ag.Count)
            {
                leadPed = ag[ah];
            }
            return ai;
        }

        /// <summary>
        /// Unlike IsPedAssigned, this also counts peds held in the assignment table, not only those
        /// active in a pair.
        /// </summary>
        private bool IsEngaged(Ped af)
        {
            return af != null && af.Exists() && (pedAssignments.IsAssigned(af) || suspects.Any(ag => ag.GetActivePed() == af));
        }

        private bool IsPedAssigned(Ped af)
        {
            return af != null && suspects.Any(ag => ag.GetActivePed() == af);
        }

        private int CountEligiblePeds()
        {
            return candidatePeds.Count(IsAvailableUnassignedPed);
        }
        private void RunStateMachine()
        {
            // Iterates over a copy because ReleaseTask, ReleaseCompanion and ReassignCompanion can remove
            // pairs from suspects during the loop.
            foreach (PedTask ag in suspects.ToList())
            {
                // One attachment per pair, so the menu callbacks and the FollowingAlt check refer
                // to this pair.
                CandidateAttachment attachment = new CandidateAttachment { Owner = this, Candidate = ag };
                // WanderingAlt, Waiting, Sitting and SittingAlt are end states. Pairs in them are
                // skipped entirely and are never validated or released here.
                if (ag.state != AllyStance.WanderingAlt && ag.state != AllyStance.Waiting && ag.state != AllyStance.Sitting && ag.state != AllyStance.SittingAlt)
                {
                    if (!IsPairValid(ag))
                    {
                        ReleaseTask(ag, LocalizationUtils.Pick(Encoding.zh97_ch, Encoding.en97_ch, config.Language));
                        continue;
                    }
                    Ped ah = ag.GetActivePed();
                    // While backup is present and the final phase has not started, the arrest and
                    // search steps are driven through anchorPed2's state machine, falling back to
                    // the pair's own active ped.
                    if (hasBackup && !isFinalPhase && (ag.state == AllyStance.PatrolAlt || ag.state == AllyStance.Following))
                    {
                        ah = anchorPed2 ?? ag.GetActivePed();
                    }
                    PedStateMachine ai = GetStateMachine(ah);
                    // A pair whose ped has no state machine is left as it is and retried on the
                    // next tick.
                    if (ai == null)
                    {
                        continue;
                    }
                    switch (ag.state)
                    {
                        case AllyStance.Wandering:
                            continue;
                        case AllyStance.WanderingAlt:
                            continue;
                        case AllyStance.Sitting:
                            continue;
                        case AllyStance.SittingAlt:
                            continue;
                        case AllyStance.Dead:
                            continue;
                        case AllyStance.Idle:
                            // A pair already marked completed skips the hands-up and arrest steps
                            // and goes straight to the search.
                            if (ag.isCompleted)
                            {
                                ag.searchState = new CopSearchSuspectState(ag.GetActivePed(), 120000, ag.targetPed, config, interaction, false, false, false);
                                ai.SetState(ag.searchState);
                                ag.state = AllyStance.PatrolAlt;
                                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh99_ch, Encoding.en99_ch, config.Language), ag.targetPed.Handle, ag.GetActivePed().Handle));
                            }
                            else if (AreAllEntriesDone())
                            {
                                Cleanup();
                                if (finisherReady)
                                {
                                    PrepareSchedule();
                                    string ak;
                                    // Without a schedule time the pair stays Idle and is tried
                                    // again on the next tick.
                                    if (TryGetScheduleTime(ag, out ak))
                                    {
                                        // Keeps the target's hands up for up to 600000 ms (10
                                        // minutes) while waiting to be arrested.
                                        ag.behavior = new HandsUpState4(ag.targetPed, 600000, config, ScenarioName(), ScenarioGroup(), ScenarioTag(), ScenarioLabel(), ScenarioNote(), ScenarioKind(), LocalizationUtils.Pick(Encoding.zh103_ch, Encoding.en103_ch, config.Language), ag.GetActivePed());
                                        GetStateMachine(ag.targetPed)?.SetState(ag.behavior);
                                        ag.state = AllyStance.IdleAlt;
                                        DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh104_ch, Encoding.en104_ch, config.Language), ag.targetPed.Handle) + string.Format(LocalizationUtils.Pick(Encoding.zh107_ch, Encoding.zh76_ch, config.Language), ag.GetActivePed().Handle, ak));
                                    }
                                }
                            }
                            continue;
                        case AllyStance.IdleAlt:
                            // The arrest only starts once the hands-up behaviour reports the
                            // target frozen.
                            if (ag.behavior?.IsFrozen() == true)
                            {
                                ag.state = AllyStance.Patrol;
                                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh108_ch, Encoding.en108_ch, config.Language), ag.targetPed.Handle));
                            }
                            continue;
                        case AllyStance.Patrol:
                            // Waits while other entries are still pending, so the arrests do not
                            // start early.
                            if (!HasNoPendingEntries())
                            {
                                continue;
                            }
                            AssignTeam(ag);
                            if (!isFinalPhase && anchorPed2 != null && anchorPed2.Exists())
                            {
                                ag.primaryPed = anchorPed2;
                            }
                            pedAssignments.Assign(ag.GetActivePed(), Mode2.Rank1, ag.targetPed.Handle);
                            // If the target cannot be claimed, the pair stays in Patrol and tries
                            // again on the next tick.
                            if (!TryClaimTarget(ag))
                            {
                                continue;
                            }
                            if (ag.isCompleted)
                            {
                                ag.searchState = new CopSearchSuspectState(ag.GetActivePed(), 120000, ag.targetPed, config, interaction, false, false, false);
                                ai.SetState(ag.searchState);
                                ag.state = AllyStance.PatrolAlt;
                                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh111_ch, Encoding.en111_ch, config.Language), ag.targetPed.Handle) + string.Format(LocalizationUtils.Pick(Encoding.zh113_ch, Encoding.zh13_ch, config.Language), ag.GetActivePed().Handle));
                                continue;
                            }
                            // The arrest gets 120000 ms (2 minutes), the same limit as each
                            // search.
                            ag.directive = new ArrestState2(ag.GetActivePed(), 120000, ag.targetPed, config, null, null, null, interaction);
                            ai.SetState(ag.directive);
                            ag.behavior?.ReportStopped();
                            ag.state = AllyStance.Following;
                            DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh115_ch, Encoding.en115_ch, config.Language), ag.targetPed.Handle) + string.Format(LocalizationUtils.Pick(Encoding.zh116_ch, Encoding.en116_ch, config.Language), ag.GetActivePed().Handle, ag.GetActivePed().Position.DistanceTo(ag.targetPed.Position)));
                            continue;
                        case AllyStance.Following:
                            if (!ai.IsStateDone())
                            {
                                continue;
                            }
                            // An arrest that ends without the target restrained frees both the
                            // target and the pair.
                            if (ag.directive?.IsRestrained != true)
                            {
                                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh118_ch, Encoding.zh19_ch, config.Language), ag.targetPed.Handle, ag.isActive) + string.Format(LocalizationUtils.Pick(Encoding.zh120_ch, Encoding.en120_ch, config.Language), ag.GetActivePed().Handle));
                                ReleaseTarget(ag);
                                ReleaseTask(ag, LocalizationUtils.Pick(Encoding.zh21_ch, Encoding.en121_ch, config.Language));
                                continue;
                            }
                            // The follower group is rebuilt at the target's current position with
                            // the new flags, and the active peds are given to it as the officers
                            // it watches, so the restrained target is handled as part of the
                            // group.
                            ag.condition = ApplySurrenderState(ag.targetPed, ag.targetPed.Position, true, true, false);
                            ag.condition?.SetNearbyPeds(GetActivePeds());
                            ag.searchState = new CopSearchSuspectState(ag.GetActivePed(), 120000, ag.targetPed, config, interaction, false, true, false);
                            ai.SetState(ag.searchState);
                            ag.state = AllyStance.PatrolAlt;
                            DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh123_ch, Encoding.en123_ch, config.Language), ag.targetPed.Handle) + string.Format(LocalizationUtils.Pick(Encoding.zh125_ch, Encoding.en125_ch, config.Language), ag.GetActivePed().Handle));
                            continue;
                        case AllyStance.PatrolAlt:
                            if (!ai.IsStateDone())
                            {
                                continue;
                            }
                            if (ag.searchState?.IsSearchRequested != true)
                            {
                                // Counts search rounds that ended without a search being
                                // requested. With MaxRepeatAttempts at 3, the first and second
                                // such rounds restart the search and the third releases the pair.
                                ag.priority++;
                                if (ag.priority >= MaxRepeatAttempts)
                                {
                                    DebugUtils.Log(config,
                                        string.Format(
                                            LocalizationUtils.Pick(Encoding.zh126_ch, Encoding.en126_ch, config.Language),
                                            ag.targetPed.Handle,
                                            ag.GetActivePed().Handle
                                        )
                                        + string.Format(
                                            LocalizationUtils.Pick(Encoding.zh130_ch, Encoding.en130_ch, config.Language),
                                            ag.priority.ToString()
                                        )
                                    );
                                    this.ReleaseTask(ag, LocalizationUtils.Pick(Encoding.zh32_ch, Encoding.en132_ch, config.Language));
                                    continue;
                                }
                                else
                                {
                                    DebugUtils.Log(config,
                                        string.Format(
                                            LocalizationUtils.Pick(Encoding.zh133_ch, Encoding.en133_ch, config.Language),
                                            ag.GetActivePed().Handle,
                                            ag.targetPed.Handle
                                        )
                                        + string.Format(
                                            LocalizationUtils.Pick(Encoding.zh135_ch, Encoding.en135_ch, config.Language),
                                            ag.priority.ToString(),
                                            3
                                        )
                                    );
                                    // The restarted search passes true as the second flag only for
                                    // pairs not marked completed.
                                    ag.searchState = new CopSearchSuspectState(
                                        ag.GetActivePed(),
                                        120000,
                                        ag.targetPed,
                                        config,
                                        interaction,
                                        false,
                                        !ag.isCompleted,
                                        false
                                    );
                                    ai.SetState(ag.searchState);
                                    continue;
                                }
                            }
                            // searchState is never null here, because the IsSearchRequested check
                            // above returned true on it.
                            ag.isActive = ag.searchState.IsWeaponFound;
                            if (ag.isActive)
                            {
                                RequestArrest(ag);
                            }
                            if (ag.isCompleted)
                            {
                                // The officer who searched becomes the companion and is raised to
                                // Rank1Alt against the target.
                                ag.companionPed = ag.GetActivePed();
                                pedAssignments.Assign(ag.companionPed, Mode2.Rank1Alt, ag.targetPed.Handle);
                                ag.stepBehavior = new ConfrontPedState(ag.companionPed, 0, ag.targetPed, config, 0.35f);
                                GetStateMachine(ag.companionPed)?.SetState(ag.stepBehavior);
                                ag.state = AllyStance.Cover;
                                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh143_ch, Encoding.en143_ch, config.Language), ag.companionPed.Handle));
                            }
                            else if (isFinalPhase)
                            {
                                StartStepAside(ag);
                            }
                            else if (hasBackup)
                            {
                                ReleaseTarget(ag);
                                if (!HasMatchingPair(ag))
                                {
                                    // ah may be anchorPed2 rather than the pair's own officer. It
                                    // is sent to pursue only when no other pair matches this one.
                                    StartPursuit(ah);
                                    DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh61_ch, Encoding.zh21_ch, config.Language), ah.Handle));
                                }
                                if (IsSecondaryStillValid())
                                {
                                    ag.state = AllyStance.FollowingAlt;
                                    DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh145_ch, Encoding.zh21_ch, config.Language), ag.targetPed.Handle, bystanderPed?.Handle ?? 0));
                                }
                                else
                                {
                                    StartStepAside(ag);
                                }
                            }
                            else
                            {
                                StartStepAside(ag);
                            }
                            continue;
                        case AllyStance.Cover:
                            // A missing or dead companion aborts the pair.
                            if (ag.companionPed == null || !ag.companionPed.Exists() || ag.companionPed.IsDead)
                            {
                                ReleaseCompanion(ag, LocalizationUtils.Pick(Encoding.zh41_ch, Encoding.en149_ch, config.Language));
                                continue;
                            }
                            else
                            {
                                PedStateMachine al = GetStateMachine(ag.companionPed);
                                if (al == null)
                                {
                                    ReleaseCompanion(ag, LocalizationUtils.Pick(Encoding.zh43_ch, Encoding.en151_ch, config.Language));
                                    continue;
                                }
                                else if (ag.stepBehavior != null && !ag.stepBehavior.IsDone && al.CurrentState != ag.stepBehavior)
                                {
                                    ReleaseCompanion(ag, LocalizationUtils.Pick(Encoding.zh45_ch, Encoding.en153_ch, config.Language) + (al.CurrentState?.DisplayName ?? LocalizationUtils.Pick(Encoding.zh47_ch, Encoding.en155_ch, config.Language)));
                                    continue;
                                }
                                else if (ag.stepBehavior == null || !ag.stepBehavior.IsDone)
                                {
                                    continue;
                                }
                                else if (ag.stepBehavior.GetSuppressed())
                                {
                                    ReleaseCompanion(ag, LocalizationUtils.Pick(Encoding.zh49_ch, Encoding.en157_ch, config.Language) + (ag.stepBehavior.GetFailureReason() ?? LocalizationUtils.Pick(Encoding.zh51_ch, Encoding.en159_ch, config.Language)));
                                    continue;
                                }
                                else
                                {
                                    if (ag.isCompleted)
                                    {
                                        // The companion's Rank1Alt hold is dropped before either
                                        // ending of a completed pair.
                                        pedAssignments.Release(ag.companionPed, Mode2.Rank1Alt);
                                        // When a weapon was found, the pair stops at Dead and
                                        // control passes to the confirm menu through the
                                        // attachment's callbacks.
                                        if (ag.isActive)
                                        {
                                            ag.state = AllyStance.Dead;
                                            completionHandle.Show(attachment.Attach, attachment.Detach);
                                            DebugUtils.Log(config, LocalizationUtils.Pick(Encoding.zh155, Encoding.en8, config.Language));
                                            continue;
                                        }
                                        if (ag.companionPed != null && ag.companionPed.Exists())
                                        {
                                            PedSpeech.PlaySpeech(ag.companionPed, Encoding.zhE159_ch, Encoding.zh159_ch);
                                            NotificationHelper.ShowLocalizedMessage(config, LocalizationUtils.Pick(Encoding.zh160_ch, Encoding.en160_ch, config.Language), LocalizationUtils.Pick(Encoding.zh161_ch, Encoding.en161_ch, config.Language), 3000);
                                            StartPursuit(ag.companionPed);
                                        }
                                        // The active ped is sent to pursue only when it is a
                                        // different ped from the companion, so the same ped is not
                                        // given pursuit twice.
                                        if (ag.GetActivePed() != null && ag.GetActivePed().Exists() && ag.GetActivePed() != ag.companionPed)
                                        {
                                            StartPursuit(ag.GetActivePed());
                                        }
                                        RestorePlayerControl();
                                        // Waiting is an end state, so this pair is not processed
                                        // again.
                                        ag.state = AllyStance.Waiting;
                                        DebugUtils.Log(config, LocalizationUtils.Pick(Encoding.zh120, Encoding.en1, config.Language));
                                    }
                                    else
                                    {
                                        ag.state = AllyStance.Engaged;
                                        // With backup present, the target was already released
                                        // when the search ended.
                                        if (!hasBackup)
                                        {
                                            ReleaseTarget(ag);
                                        }
                                        if (ag.companionPed != null && ag.companionPed.Exists() && (isFinalPhase || !HasLockedEntry()))
                                        {
                                            // The companion engages the nearest candidate only
                                            // when it is the primary ped or at most 2 officers are
                                            // active. Otherwise it goes to pursue.
                                            if (IsPrimaryPed(ag.companionPed) || GetActivePeds().Count <= 2)
                                            {
                                                Ped ao = FindNearestCandidate(ag.companionPed);
                                                if (ao != null)
                                                {
                                                    StartEngagement(ag.companionPed, ao);
                                                }
                                                else
                                                {
                                                    StartPursuit(ag.companionPed);
                                                }
                                            }
                                            else
                                            {
                                                StartPursuit(ag.companionPed);
                                            }
                                        }
                                        ReassignCompanion(ag);
                                        DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh121, Encoding.en0, config.Language), ag.targetPed.Handle) + string.Format(LocalizationUtils.Pick(Encoding.zh26, Encoding.zhA27_ch, config.Language), ag.companionPed?.Handle ?? 0));
                                    }
                                }
                            }
                            continue;
                        case AllyStance.FollowingAlt:
                            // && binds tighter than ||, so the pair keeps waiting in two cases.
                            // One is when the bystander exists and some pair matches this
                            // attachment. The other is when there is no bystander, backup is
                            // present and no partner ped is found. In every other case the officer
                            // steps aside.
                            if (bystanderPed != null && bystanderPed.Exists() && suspects.Any(attachment.IsCandidate) || bystanderPed == null && hasBackup && FindFreeCandidate(ag) == null)
                            {
                                continue;
                            }
                            StartStepAside(ag);
                            continue;
                        case AllyStance.EngagedAlt:
                            if (!ai.IsStateDone())
                            {
                                continue;
                            }
                            ReleasePair(ag);
                            continue;
                        case AllyStance.Fleeing:
                            if (!ai.IsStateDone())
                            {
                                continue;
                            }
                            // Prefers the pair's own transport vehicle and falls back to the
                            // scene's.
                            Vehicle cc = ag.taskInteraction?.TransportVehicle ?? interaction?.TransportVehicle;
                            if (cc != null && cc.Exists())
                            {
                                // Keeps the seat the target already holds in this vehicle,
                                // otherwise uses the sequence's seat. With neither, the seat stays
                                // VehicleSeat.None.
                                VehicleSeat ap = ag.targetPed.IsInVehicle(cc) ? ag.targetPed.SeatIndex : VehicleSeat.None;
                                if (ap == VehicleSeat.None && ag.sequence != null)
                                {
                                    ap = ag.sequence.GetAssignedSeat();
                                }
                                SetPedState(ag.targetPed, new PlaceInVehicleState(ag.targetPed, 600000, cc, ap, config));
                                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh167, Encoding.zh2, config.Language), ag.targetPed.Handle, cc.Handle) + string.Format(LocalizationUtils.Pick(Encoding.zh58, Encoding.en9, config.Language), ag.GetActivePed().Handle, ap) + LocalizationUtils.Pick(Encoding.zh170, Encoding.zh3, config.Language));
                            }
                            else
                            {
                                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh60, Encoding.en155_ch, config.Language), ag.targetPed.Handle));
                            }
                            // The pair ends whether or not a vehicle was found, since WanderingAlt
                            // is an end state.
                            ag.state = AllyStance.WanderingAlt;
                            continue;
                    }
                }
            }
        }
    }
}
