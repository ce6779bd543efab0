/*
 * Runs one scripted step in which officer peds are gathered around a scene, paired with target
 * peds, and then taken through search, arrest, confront and transport stages. The constructor
 * collects candidate peds from the interaction, fixes the origin and runs the first positioning
 * calls. Tick must then be called repeatedly: it ticks both menus and refreshes groups before
 * dispatching on phase. While phase holds its default value the runner only recruits officers,
 * spawning backup up to a retry limit. After that, free officers are paired with candidates, and
 * RunStateMachine moves each PedTask through its AllyStance states using the shared assignment
 * table and fields such as anchorPed2, bystanderPed, hasBackup and isFinalPhase.
 */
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
        /// <summary>
        /// Each PedTask pairs an officer (owner, later possibly primaryPed or companionPed) with
        /// one target ped. RunStateMachine advances these pairs every tick, and a pair leaves this
        /// list through the release helpers.
        /// </summary>
        private readonly List<PedTask> suspects = new List<PedTask>();
        /// <summary>
        /// Filled once in Initialize from LeaderB followed by every AlliesB ped. A ped's index here
        /// is its slot, which TryEngageNearby turns into line and offset positions, so list order
        /// decides where each target is placed.
        /// </summary>
        private readonly List<Ped> candidatePeds = new List<Ped>();
        private readonly List<global::App.Reporting.VehicleGroup> groups = new List<global::App.Reporting.VehicleGroup>();
        /// <summary>
        /// TryEngageNearby skips any candidate whose handle is in this set, so a handle stored here
        /// is never paired again by that method.
        /// </summary>
        private readonly HashSet<int> assignedHandles = new HashSet<int>();
        /// <summary>
        /// Seeded from a fresh Guid hash so that runners created close together do not share a
        /// sequence; its values become each new pair's timeout.
        /// </summary>
        private readonly Random random = new Random(Guid.NewGuid().GetHashCode());
        /// <summary>
        /// Its default value means recruiting, and Tick returns right after UpdateRecruiting in
        /// that phase. CompleteAlt makes IsIdle true and stops Tick altogether.
        /// </summary>
        private TaskPhase phase;
        private Vector3 origin;
        private Vector3 focusPoint;
        private Vector3 facingDirection;
        private int retryCount;
        private bool warningShown;
        private FormationController formation;
        /// <summary>
        /// Starts at -1 so the first UpdateRecruiting call always logs, because no officer count
        /// can equal it. After that it logs only when the count changes.
        /// </summary>
        private int lastPedCount = -1;
        /// <summary>
        /// Adds one to the officer count UpdateRecruiting waits for. It also lets TryEngageNearby
        /// set aside the first officer left over after pairing as leadPed.
        /// </summary>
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

        /// <summary>
        /// Cap on failed searches per pair: in the PatrolAlt case a pair whose priority counter
        /// reaches this value is released instead of searched again.
        /// </summary>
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

        /// <summary>
        /// Initialize runs at the end of construction, so the candidate list, origin and first
        /// positioning already exist when the first Tick comes. A null context yields a null
        /// interaction, and Initialize then moves the runner straight to its idle phase.
        /// </summary>
        public StepRunner(SceneContext context, StepDefinition definition, Config config)
        {
            sceneContext = context;
            stepDefinition = definition;
            this.config = config;
            interaction = context?.Interaction;
            attackerTracker = new PromptMenu(config);
            completionHandle = new ConfirmMenu(config);
            pedAssignments = new PedAssignmentTable(config);
            // Must run after the menus and the assignment table are built, because the setup calls
            // it makes can rely on them.
            Initialize();
        }

        /// <summary>
        /// CompleteAlt is the phase Tick treats as finished. Callers can poll this to find out when
        /// the runner has nothing left to do.
        /// </summary>
        public bool IsIdle()
        {
            return phase == TaskPhase.CompleteAlt;
        }
        /// <summary>
        /// Gathers the candidate peds, fixes the origin and runs the first position, ally-state and
        /// follower updates, then logs the counts and starts the arrest area. With no interaction
        /// it only sets the idle phase, so Tick never runs any of the later stages.
        /// </summary>
        private void Initialize()
        {
            if (interaction == null)
            {
                phase = TaskPhase.CompleteAlt;
                return;
            }
            // LeaderB is added before the allies, so when it is present it holds slot 0 and the
            // first line position.
            AddPedIfMissing(candidatePeds, interaction.LeaderB);
            foreach (Ally ally in interaction.AlliesB)
            {
                AddPedIfMissing(candidatePeds, ally != null ? ally.Ped : null);
            }
            // Filtering happens after collection, so any candidate that no longer exists or has
            // died is dropped before any slot is worked out.
            candidatePeds.RemoveAll((Ped candidate) => !candidate.Exists() || candidate.IsDead);
            // Falls back in order: LeaderB's position if it still exists, then LeaderA's position,
            // then Vector3.Zero when LeaderA is null.
            origin = (interaction.LeaderB != null && interaction.LeaderB.Exists()) ? interaction.LeaderB.Position : interaction.LeaderA?.Position ?? Vector3.Zero;
            IsPositionBlocked(origin);
            UpdateTargetPosition();
            UpdatePlayerAllyState();
            RepositionFollowers();
            DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh64_ch, Encoding.en64_ch, config.Language), candidatePeds.Count, hasReservedPed) + string.Format(LocalizationUtils.Pick(Encoding.zh68_ch, Encoding.en68_ch, config.Language), GetActivePeds().Count, sceneContext.Definition?.Name ?? LocalizationUtils.Pick(Encoding.zh70_ch, Encoding.en70_ch, config.Language)));
            BeginArrestArea();
        }
        /// <summary>
        /// Runs once per frame. Shared upkeep (menus, ally state, dead or fleeing peds, groups)
        /// comes first, then recruiting or the phase pipeline. The phase checks are re-read after
        /// each step, so a transition made earlier in the same tick takes effect in the later
        /// checks.
        /// </summary>
        public void Tick()
        {
            // A disposed or idle runner, or one with no interaction, does no work at all, not even
            // menu ticks.
            if (disposed || IsIdle() || interaction == null)
            {
                return;
            }
            if (debugEnabled)
            {
                ArrestArea.UpdateArrestArea(config);
            }
            attackerTracker.Tick();
            completionHandle.Tick();
            UpdatePlayerAllyState();
            ProcessDeadOrFleeingPeds();
            UpdateGroups();
            // While recruiting, none of the pairing, arrest or transport steps run.
            // UpdateRecruiting alone decides when to move on.
            if (phase == default(TaskPhase))
            {
                UpdateRecruiting();
                return;
            }
            UpdateState2();
            // While in UnassignedAlt, officers that are not yet assigned are paired with any
            // candidates still free, so officers arriving late still get targets.
            if (phase == TaskPhase.UnassignedAlt)
            {
                TryEngageNearby(GetActivePeds().Where(IsNotAssigned).ToList());
            }
            UpdateState();
            RunStateMachine();
            // Arrest updates run only during the two pairing phases.
            if (phase == TaskPhase.UnassignedAlt || phase == TaskPhase.Pending)
            {
                UpdateArrest();
            }
            UpdateInteractions();
            ProcessApproach();
            AdvanceTargetAssignment();
            // Phase transitions: once all pairs are ready the interaction cycle starts, and once
            // every pair has finished while Pending the arrest phase begins.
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

        /// <summary>
        /// Compares the current officers with the number wanted and pairs free officers as they
        /// arrive. It leaves recruiting once enough officers are present, or once backup retries
        /// run out and the warning has been given.
        /// </summary>
        private void UpdateRecruiting()
        {
            List<Ped> officers = GetActivePeds();
            List<Ped> freeOfficers = officers.Where(IsFreePed).ToList();
            int eligibleCount = CountEligiblePeds();
            // Wanted is the living candidates plus one for the reserved ped. For example, three
            // living candidates with hasReservedPed true give 4.
            int wanted = candidatePeds.Count(IsValidLivingPed) + (hasReservedPed ? 1 : 0);
            bool engaged = TryEngageNearby(freeOfficers);
            if (officers.Count != lastPedCount)
            {
                lastPedCount = officers.Count;
                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh71_ch, Encoding.en71_ch, config.Language), officers.Count, eligibleCount) + string.Format(LocalizationUtils.Pick(Encoding.zh73_ch, Encoding.en73_ch, config.Language), hasReservedPed, wanted, engaged));
            }
            // With nothing wanted, or enough officers (say 4 of 4), the formation stops and the
            // runner moves to UnassignedAlt. UpdateState2 is called at once rather than waiting
            // for the next tick.
            if (wanted == 0 || officers.Count >= wanted)
            {
                formation?.Stop();
                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh74_ch, Encoding.en74_ch, config.Language), officers.Count, wanted) + string.Format(LocalizationUtils.Pick(Encoding.zh76_ch, Encoding.en76_ch, config.Language), suspects.Count, CountEligiblePeds()));
                phase = TaskPhase.UnassignedAlt;
                UpdateState2();
                return;
            }
            AssignFormation(officers);
            // While a backup group is still active, no retry is used up and nothing more is
            // spawned.
            if (HasActiveGroup())
            {
                return;
            }
            // Taken from a step parameter with a default of 3 and clamped to at least 1, so a zero
            // or negative setting still allows one backup attempt.
            int retryLimit = Math.Max(1, StepDefinitionLookup.GetIntParameter(stepDefinition, LocalizationUtils.Pick(Encoding.zh77_ch, Encoding.en77_ch, config.Language), 3));
            if (retryCount < retryLimit)
            {
                retryCount++;
                // Only the missing officers are spawned. For example, 4 wanted with 1 present
                // spawns groups for 3.
                int shortfall = wanted - officers.Count;
                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh78_ch, Encoding.en78_ch, config.Language), retryCount, retryLimit) + string.Format(LocalizationUtils.Pick(Encoding.zh80_ch, Encoding.en80_ch, config.Language), shortfall, officers.Count, wanted));
                SpawnBackupGroups(shortfall);
                return;
            }
            // warningShown keeps the speech and subtitle to one showing. The phase change below
            // happens on every call that reaches this point.
            if (!warningShown)
            {
                warningShown = true;
                PedSpeech.PlaySpeech(officers.FirstOrDefault(), Encoding.zh81_ch, Encoding.zhA8_ch);
                Screen.ShowSubtitle(LocalizationUtils.Pick(Encoding.zh84_ch, Encoding.en84_ch, config.Language), 5000);
                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh85_ch, Encoding.en85_ch, config.Language), retryLimit) + string.Format(LocalizationUtils.Pick(Encoding.zh87_ch, Encoding.en87_ch, config.Language), officers.Count, wanted));
            }
            // Once the retries run out, the runner carries on with however many officers it has
            // instead of waiting forever.
            formation?.Stop();
            phase = TaskPhase.UnassignedAlt;
            UpdateState2();
        }
        /// <summary>
        /// Builds the formation controller on first use from two string parameters of the step.
        /// Each later call passes it the current officers and the candidates that are still
        /// available.
        /// </summary>
        private void AssignFormation(List<Ped> officers)
        {
            if (formation == null)
            {
                formation = new FormationController(config, StepDefinitionLookup.GetStringParameter(stepDefinition, LocalizationUtils.Pick(Encoding.zh88_ch, Encoding.en88_ch, config.Language), Encoding.zhD89_ch), StepDefinitionLookup.GetStringParameter(stepDefinition, LocalizationUtils.Pick(Encoding.zh91_ch, Encoding.zhD92_ch, config.Language), Encoding.zh93_ch));
            }
            formation.Update(officers, candidatePeds.Where(IsAvailablePed));
        }

        /// <summary>
        /// Walks the candidates in list order and gives each eligible one the next free officer
        /// until officers run out. Returns true if at least one pair was created during this call.
        /// </summary>
        private bool TryEngageNearby(List<Ped> officers)
        {
            List<Ped> freeOfficers = officers.Where(IsLiveUnassignedPed).ToList();
            int used = 0;
            bool engagedAny = false;
            foreach (Ped candidate in candidatePeds)
            {
                // A candidate is skipped if its handle is already in assignedHandles or if it is
                // itself the active ped of an existing pair. Once used equals the number of free
                // officers, no further pairs are made.
                if (!assignedHandles.Contains(candidate.Handle) && used < freeOfficers.Count && !IsPedAssigned(candidate))
                {
                    // IndexOf returns the first match, and candidatePeds holds each ped once after
                    // AddPedIfMissing, so this is the candidate's slot.
                    int slot = candidatePeds.IndexOf(candidate);
                    PedTask task = new PedTask
                    {
                        owner = freeOfficers[used++],
                        targetPed = candidate,
                        state = AllyStance.Idle,
                        startPosition = GetLineSlot(slot),
                        destination = GetOffsetSlot(slot),
                        timeout = random.NextDouble()
                    };
                    task.primaryPed = task.owner;
                    // Recording the officer at Rank0 against the target handle marks it in the
                    // assignment table, which IsEngaged also consults.
                    pedAssignments.Assign(task.owner, Mode2.Rank0, task.targetPed.Handle);
                    // The target is placed into a surrender setup at its line slot with all three
                    // flags off. The Following case later rebuilds this with the first two flags
                    // on.
                    task.condition = ApplySurrenderState(task.targetPed, task.startPosition, false, false, false);
                    suspects.Add(task);
                    StartEngagement(task.GetActivePed(), task.targetPed);
                    engagedAny = true;
                    DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh95_ch, Encoding.en95_ch, config.Language), task.GetActivePed().Handle, task.targetPed.Handle, suspects.Count - 1));
                }
            }
            // After the loop, used is the number of officers used. The next free officer, if any,
            // becomes leadPed, and it is reassigned on every call.
            if (hasReservedPed && used < freeOfficers.Count)
            {
                leadPed = freeOfficers[used];
            }
            return engagedAny;
        }

        /// <summary>
        /// A ped counts as engaged if the assignment table holds it or if it is the active ped of
        /// any pair. Null or non-existent peds always give false.
        /// </summary>
        private bool IsEngaged(Ped ped)
        {
            return ped != null && ped.Exists() && (pedAssignments.IsAssigned(ped) || suspects.Any(task => task.GetActivePed() == ped));
        }

        /// <summary>
        /// Looks only at the pairs' active peds, not at the assignment table.
        /// </summary>
        private bool IsPedAssigned(Ped ped)
        {
            return ped != null && suspects.Any(task => task.GetActivePed() == ped);
        }

        /// <summary>
        /// Counts the candidates that are still available and not yet assigned. UpdateRecruiting
        /// uses this only for its log lines.
        /// </summary>
        private int CountEligiblePeds()
        {
            return candidatePeds.Count(IsAvailableUnassignedPed);
        }
        /// <summary>
        /// Advances each pair by one step of its stance. Idle leads to search or hands-up, and
        /// Patrol leads to arrest or search. A finished arrest or search goes through PatrolAlt,
        /// where the outcome picks a companion confront (Cover), a step-aside or FollowingAlt.
        /// Cover then ends in Dead, Waiting or Engaged, and Fleeing ends in WanderingAlt. Most
        /// cases wait with continue until the officer's state machine reports done.
        /// </summary>
        private void RunStateMachine()
        {
            // Iterates over a copy because ReleaseTask, ReleaseCompanion and ReassignCompanion can remove
            // pairs from suspects during the loop.
            foreach (PedTask task in suspects.ToList())
            {
                // Binds this runner and the pair for the confirm menu's attach and detach
                // callbacks, and for the IsCandidate test in FollowingAlt.
                CandidateAttachment attachment = new CandidateAttachment { Owner = this, Candidate = task };
                // Pairs in these four stances are skipped entirely: they are neither validated nor
                // released here.
                if (task.state != AllyStance.WanderingAlt && task.state != AllyStance.Waiting && task.state != AllyStance.Sitting && task.state != AllyStance.SittingAlt)
                {
                    if (!IsPairValid(task))
                    {
                        ReleaseTask(task, LocalizationUtils.Pick(Encoding.zh97_ch, Encoding.en97_ch, config.Language));
                        continue;
                    }
                    Ped activePed = task.GetActivePed();
                    // With backup present before the final phase, the search and arrest stances
                    // are driven through anchorPed2's state machine when that ped is set.
                    if (hasBackup && !isFinalPhase && (task.state == AllyStance.PatrolAlt || task.state == AllyStance.Following))
                    {
                        activePed = anchorPed2 ?? task.GetActivePed();
                    }
                    PedStateMachine machine = GetStateMachine(activePed);
                    // Without a state machine the pair simply waits and is tried again next tick.
                    if (machine == null)
                    {
                        continue;
                    }
                    switch (task.state)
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
                            // A completed pair goes straight to a weapon search by its active ped,
                            // skipping the hands-up step.
                            if (task.isCompleted)
                            {
                                task.searchState = new CopSearchSuspectState(task.GetActivePed(), 120000, task.targetPed, config, interaction, false, false, false);
                                machine.SetState(task.searchState);
                                task.state = AllyStance.PatrolAlt;
                                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh99_ch, Encoding.en99_ch, config.Language), task.targetPed.Handle, task.GetActivePed().Handle));
                            }
                            else if (AreAllEntriesDone())
                            {
                                Cleanup();
                                if (finisherReady)
                                {
                                    PrepareSchedule();
                                    string prompt;
                                    if (TryGetScheduleTime(task, out prompt))
                                    {
                                        task.behavior = new HandsUpState4(task.targetPed, 600000, config, ScenarioName(), ScenarioGroup(), ScenarioTag(), ScenarioLabel(), ScenarioNote(), ScenarioKind(), LocalizationUtils.Pick(Encoding.zh103_ch, Encoding.en103_ch, config.Language), task.GetActivePed());
                                        GetStateMachine(task.targetPed)?.SetState(task.behavior);
                                        task.state = AllyStance.IdleAlt;
                                        DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh104_ch, Encoding.en104_ch, config.Language), task.targetPed.Handle) + string.Format(LocalizationUtils.Pick(Encoding.zh107_ch, Encoding.zh76_ch, config.Language), task.GetActivePed().Handle, prompt));
                                    }
                                }
                            }
                            continue;
                        case AllyStance.IdleAlt:
                            // Moves on only when the target's hands-up state reports frozen. Until
                            // then, the pair stays in IdleAlt.
                            if (task.behavior?.IsFrozen() == true)
                            {
                                task.state = AllyStance.Patrol;
                                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh108_ch, Encoding.en108_ch, config.Language), task.targetPed.Handle));
                            }
                            continue;
                        case AllyStance.Patrol:
                            // Waits until no entries are pending. Until then the pair stays in
                            // Patrol without claiming the target.
                            if (!HasNoPendingEntries())
                            {
                                continue;
                            }
                            AssignTeam(task);
                            // Before the final phase, primaryPed is switched to anchorPed2
                            // whenever that ped exists.
                            if (!isFinalPhase && anchorPed2 != null && anchorPed2.Exists())
                            {
                                task.primaryPed = anchorPed2;
                            }
                            pedAssignments.Assign(task.GetActivePed(), Mode2.Rank1, task.targetPed.Handle);
                            // The Rank1 assignment is already made. If the claim fails, the pair
                            // stays in Patrol and claims again next tick.
                            if (!TryClaimTarget(task))
                            {
                                continue;
                            }
                            if (task.isCompleted)
                            {
                                task.searchState = new CopSearchSuspectState(task.GetActivePed(), 120000, task.targetPed, config, interaction, false, false, false);
                                machine.SetState(task.searchState);
                                task.state = AllyStance.PatrolAlt;
                                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh111_ch, Encoding.en111_ch, config.Language), task.targetPed.Handle) + string.Format(LocalizationUtils.Pick(Encoding.zh113_ch, Encoding.zh13_ch, config.Language), task.GetActivePed().Handle));
                                continue;
                            }
                            // Starts the arrest and tells the target's hands-up behaviour that it
                            // stopped, so the target is no longer held in that pose.
                            task.directive = new ArrestState2(task.GetActivePed(), 120000, task.targetPed, config, null, null, null, interaction);
                            machine.SetState(task.directive);
                            task.behavior?.ReportStopped();
                            task.state = AllyStance.Following;
                            DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh115_ch, Encoding.en115_ch, config.Language), task.targetPed.Handle) + string.Format(LocalizationUtils.Pick(Encoding.zh116_ch, Encoding.en116_ch, config.Language), task.GetActivePed().Handle, task.GetActivePed().Position.DistanceTo(task.targetPed.Position)));
                            continue;
                        case AllyStance.Following:
                            if (!machine.IsStateDone())
                            {
                                continue;
                            }
                            // An arrest that finished without restraining the target frees both
                            // the target and the pair.
                            if (task.directive?.IsRestrained != true)
                            {
                                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh118_ch, Encoding.zh19_ch, config.Language), task.targetPed.Handle, task.isActive) + string.Format(LocalizationUtils.Pick(Encoding.zh120_ch, Encoding.en120_ch, config.Language), task.GetActivePed().Handle));
                                ReleaseTarget(task);
                                ReleaseTask(task, LocalizationUtils.Pick(Encoding.zh21_ch, Encoding.en121_ch, config.Language));
                                continue;
                            }
                            // The follower group is rebuilt at the target's current position with
                            // the new flags, and the active peds are given to it as the officers
                            // it watches, so the restrained target is handled as part of the
                            // group.
                            task.condition = ApplySurrenderState(task.targetPed, task.targetPed.Position, true, true, false);
                            task.condition?.SetNearbyPeds(GetActivePeds());
                            task.searchState = new CopSearchSuspectState(task.GetActivePed(), 120000, task.targetPed, config, interaction, false, true, false);
                            machine.SetState(task.searchState);
                            task.state = AllyStance.PatrolAlt;
                            DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh123_ch, Encoding.en123_ch, config.Language), task.targetPed.Handle) + string.Format(LocalizationUtils.Pick(Encoding.zh125_ch, Encoding.en125_ch, config.Language), task.GetActivePed().Handle));
                            continue;
                        case AllyStance.PatrolAlt:
                            if (!machine.IsStateDone())
                            {
                                continue;
                            }
                            // A search that was not requested counts as a failed attempt. If
                            // priority starts at 0, the first two failures restart the search and
                            // the third reaches MaxRepeatAttempts and releases the pair.
                            if (task.searchState?.IsSearchRequested != true)
                            {
                                task.priority++;
                                if (task.priority >= MaxRepeatAttempts)
                                {
                                    DebugUtils.Log(config,
                                        string.Format(
                                            LocalizationUtils.Pick(Encoding.zh126_ch, Encoding.en126_ch, config.Language),
                                            task.targetPed.Handle,
                                            task.GetActivePed().Handle
                                        )
                                        + string.Format(
                                            LocalizationUtils.Pick(Encoding.zh130_ch, Encoding.en130_ch, config.Language),
                                            task.priority.ToString()
                                        )
                                    );
                                    this.ReleaseTask(task, LocalizationUtils.Pick(Encoding.zh32_ch, Encoding.en132_ch, config.Language));
                                    continue;
                                }
                                else
                                {
                                    DebugUtils.Log(config,
                                        string.Format(
                                            LocalizationUtils.Pick(Encoding.zh133_ch, Encoding.en133_ch, config.Language),
                                            task.GetActivePed().Handle,
                                            task.targetPed.Handle
                                        )
                                        + string.Format(
                                            LocalizationUtils.Pick(Encoding.zh135_ch, Encoding.en135_ch, config.Language),
                                            task.priority.ToString(),
                                            3
                                        )
                                    );
                                    // The second flag is on only for pairs that are not completed,
                                    // which matches the Following case, where non-completed pairs
                                    // also search with it on.
                                    task.searchState = new CopSearchSuspectState(
                                        task.GetActivePed(),
                                        120000,
                                        task.targetPed,
                                        config,
                                        interaction,
                                        false,
                                        !task.isCompleted,
                                        false
                                    );
                                    machine.SetState(task.searchState);
                                    continue;
                                }
                            }
                            // A found weapon is stored in isActive and starts an arrest request
                            // right away. Cover later reads the same flag.
                            task.isActive = task.searchState.IsWeaponFound;
                            if (task.isActive)
                            {
                                RequestArrest(task);
                            }
                            // Completed pairs hand over to a companion confront. Otherwise the
                            // final phase, backup state and secondary validity decide between
                            // step-aside and FollowingAlt.
                            if (task.isCompleted)
                            {
                                task.companionPed = task.GetActivePed();
                                pedAssignments.Assign(task.companionPed, Mode2.Rank1Alt, task.targetPed.Handle);
                                // The confront uses 0 and 0.35 as its timing arguments. Cover then
                                // watches this state on the companion's own machine.
                                task.stepBehavior = new ConfrontPedState(task.companionPed, 0, task.targetPed, config, 0.35f);
                                GetStateMachine(task.companionPed)?.SetState(task.stepBehavior);
                                task.state = AllyStance.Cover;
                                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh143_ch, Encoding.en143_ch, config.Language), task.companionPed.Handle));
                            }
                            else if (isFinalPhase)
                            {
                                StartStepAside(task);
                            }
                            else if (hasBackup)
                            {
                                ReleaseTarget(task);
                                if (!HasMatchingPair(task))
                                {
                                    // activePed may be anchorPed2 rather than the pair's own officer. It
                                    // is sent to pursue only when no other pair matches this one.
                                    StartPursuit(activePed);
                                    DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh61_ch, Encoding.zh21_ch, config.Language), activePed.Handle));
                                }
                                if (IsSecondaryStillValid())
                                {
                                    task.state = AllyStance.FollowingAlt;
                                    DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh145_ch, Encoding.zh21_ch, config.Language), task.targetPed.Handle, bystanderPed?.Handle ?? 0));
                                }
                                else
                                {
                                    StartStepAside(task);
                                }
                            }
                            else
                            {
                                StartStepAside(task);
                            }
                            continue;
                        case AllyStance.Cover:
                            // A missing or dead companion ends the confront and releases the
                            // companion.
                            if (task.companionPed == null || !task.companionPed.Exists() || task.companionPed.IsDead)
                            {
                                ReleaseCompanion(task, LocalizationUtils.Pick(Encoding.zh41_ch, Encoding.en149_ch, config.Language));
                                continue;
                            }
                            else
                            {
                                PedStateMachine companionMachine = GetStateMachine(task.companionPed);
                                if (companionMachine == null)
                                {
                                    ReleaseCompanion(task, LocalizationUtils.Pick(Encoding.zh43_ch, Encoding.en151_ch, config.Language));
                                    continue;
                                }
                                else if (task.stepBehavior != null && !task.stepBehavior.IsDone && companionMachine.CurrentState != task.stepBehavior)
                                {
                                    ReleaseCompanion(task, LocalizationUtils.Pick(Encoding.zh45_ch, Encoding.en153_ch, config.Language) + (companionMachine.CurrentState?.DisplayName ?? LocalizationUtils.Pick(Encoding.zh47_ch, Encoding.en155_ch, config.Language)));
                                    continue;
                                }
                                else if (task.stepBehavior == null || !task.stepBehavior.IsDone)
                                {
                                    continue;
                                }
                                else if (task.stepBehavior.GetSuppressed())
                                {
                                    ReleaseCompanion(task, LocalizationUtils.Pick(Encoding.zh49_ch, Encoding.en157_ch, config.Language) + (task.stepBehavior.GetFailureReason() ?? LocalizationUtils.Pick(Encoding.zh51_ch, Encoding.en159_ch, config.Language)));
                                    continue;
                                }
                                else
                                {
                                    // On a completed pair, the Rank1Alt hold is dropped first. A
                                    // weapon find ends in Dead and opens the confirm menu.
                                    // Otherwise the companion speaks and both officers pursue,
                                    // skipping the active ped when it is the companion, and player
                                    // control comes back.
                                    if (task.isCompleted)
                                    {
                                        pedAssignments.Release(task.companionPed, Mode2.Rank1Alt);
                                        if (task.isActive)
                                        {
                                            task.state = AllyStance.Dead;
                                            completionHandle.Show(attachment.Attach, attachment.Detach);
                                            DebugUtils.Log(config, LocalizationUtils.Pick(Encoding.zh155, Encoding.en8, config.Language));
                                            continue;
                                        }
                                        if (task.companionPed != null && task.companionPed.Exists())
                                        {
                                            PedSpeech.PlaySpeech(task.companionPed, Encoding.zhE159_ch, Encoding.zh159_ch);
                                            NotificationHelper.ShowLocalizedMessage(config, LocalizationUtils.Pick(Encoding.zh160_ch, Encoding.en160_ch, config.Language), LocalizationUtils.Pick(Encoding.zh161_ch, Encoding.en161_ch, config.Language), 3000);
                                            StartPursuit(task.companionPed);
                                        }
                                        if (task.GetActivePed() != null && task.GetActivePed().Exists() && task.GetActivePed() != task.companionPed)
                                        {
                                            StartPursuit(task.GetActivePed());
                                        }
                                        RestorePlayerControl();
                                        task.state = AllyStance.Waiting;
                                        DebugUtils.Log(config, LocalizationUtils.Pick(Encoding.zh120, Encoding.en1, config.Language));
                                    }
                                    else
                                    {
                                        // For a pair that is not completed, the companion moves on
                                        // to the nearest other candidate only if it is the primary
                                        // ped or two or fewer officers are active. Otherwise it
                                        // pursues, and either way the companion is reassigned.
                                        task.state = AllyStance.Engaged;
                                        if (!hasBackup)
                                        {
                                            ReleaseTarget(task);
                                        }
                                        if (task.companionPed != null && task.companionPed.Exists() && (isFinalPhase || !HasLockedEntry()))
                                        {
                                            if (IsPrimaryPed(task.companionPed) || GetActivePeds().Count <= 2)
                                            {
                                                Ped nextCandidate = FindNearestCandidate(task.companionPed);
                                                if (nextCandidate != null)
                                                {
                                                    StartEngagement(task.companionPed, nextCandidate);
                                                }
                                                else
                                                {
                                                    StartPursuit(task.companionPed);
                                                }
                                            }
                                            else
                                            {
                                                StartPursuit(task.companionPed);
                                            }
                                        }
                                        ReassignCompanion(task);
                                        DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh121, Encoding.en0, config.Language), task.targetPed.Handle) + string.Format(LocalizationUtils.Pick(Encoding.zh26, Encoding.zhA27_ch, config.Language), task.companionPed?.Handle ?? 0));
                                    }
                                }
                            }
                            continue;
                        case AllyStance.FollowingAlt:
                            // Because && binds tighter than ||, the pair keeps waiting when the
                            // bystander exists and some pair matches it, or when there is no
                            // bystander, backup is present and no free candidate is left. In every
                            // other case it steps aside.
                            if (bystanderPed != null && bystanderPed.Exists() && suspects.Any(attachment.IsCandidate) || bystanderPed == null && hasBackup && FindFreeCandidate(task) == null)
                            {
                                continue;
                            }
                            StartStepAside(task);
                            continue;
                        case AllyStance.EngagedAlt:
                            // After the state machine finishes, the pair is released.
                            if (!machine.IsStateDone())
                            {
                                continue;
                            }
                            ReleasePair(task);
                            continue;
                        case AllyStance.Fleeing:
                            if (!machine.IsStateDone())
                            {
                                continue;
                            }
                            // The pair's own transport vehicle is preferred over the interaction's
                            // shared one.
                            Vehicle transportVehicle = task.taskInteraction?.TransportVehicle ?? interaction?.TransportVehicle;
                            if (transportVehicle != null && transportVehicle.Exists())
                            {
                                // The seat is the target's current seat if it is already inside
                                // the vehicle, otherwise the seat its sequence assigned, and None
                                // if neither gives one.
                                VehicleSeat seat = task.targetPed.IsInVehicle(transportVehicle) ? task.targetPed.SeatIndex : VehicleSeat.None;
                                if (seat == VehicleSeat.None && task.sequence != null)
                                {
                                    seat = task.sequence.GetAssignedSeat();
                                }
                                SetPedState(task.targetPed, new PlaceInVehicleState(task.targetPed, 600000, transportVehicle, seat, config));
                                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh167, Encoding.zh2, config.Language), task.targetPed.Handle, transportVehicle.Handle) + string.Format(LocalizationUtils.Pick(Encoding.zh58, Encoding.en9, config.Language), task.GetActivePed().Handle, seat) + LocalizationUtils.Pick(Encoding.zh170, Encoding.zh3, config.Language));
                            }
                            else
                            {
                                DebugUtils.Log(config, string.Format(LocalizationUtils.Pick(Encoding.zh60, Encoding.en155_ch, config.Language), task.targetPed.Handle));
                            }
                            // Both branches end in WanderingAlt, which the outer check skips, so
                            // this pair is not processed again here.
                            task.state = AllyStance.WanderingAlt;
                            continue;
                    }
                }
            }
        }
    }
}
