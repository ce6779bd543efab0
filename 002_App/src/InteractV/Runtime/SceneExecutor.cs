/*
 * Runs a scene definition as an ordered list of steps, driving each actor ped through a per-actor
 * PedStateMachine held in a SceneContext. Start builds the context and calls AdvanceToNextStep,
 * which moves CurrentStepIndex forward, resolves branch, embedded-scenario and recruiting steps,
 * and gives each actor a state built by ReactionStateFactory. Update is meant to run once per
 * tick: it applies aborts and the combat guard, recruits and reactivates allies, ticks every state
 * machine and the speech engine, then decides whether the current step is complete and either
 * jumps or ends. Every jump uses the same pattern: set CurrentStepIndex to the target index minus
 * one, then call AdvanceToNextStep, which increments it. The recruiting, ally, vehicle-exit and
 * ally-reaction helpers are created lazily and read the live context through GetContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using GTA;
using InteractEngine.GTA.Fsm;
using InteractV.Enums;
using InteractV.Configuration;
using InteractV.Models;
using InteractV.Helpers;
using Localization;
using Support;
using ActionDispatch;
using App.Reporting;
using Interactions2;

namespace InteractV.Runtime
{
    /// <summary>
    /// 脚本执行器 - 负责执行 Scene 定义的脚本
    /// </summary>
    public class SceneExecutor
    {
        /// <summary>
        /// 90000 ms, that is 90 seconds of game time since StepStartTime. LogStalledStepIfOverdue
        /// stays silent until a step has run at least this long without its actors finishing.
        /// </summary>
        private const int StalledStepLogThresholdMs = 90000;

        /// <summary>
        /// One generator shared by every executor instance. It picks speech lines, rolls speech
        /// chances and adds timing jitter in ScheduleActionSpeech.
        /// </summary>
        private static readonly Random _rng = new Random();
        /// <summary>
        /// Step type that marks an embedded-scenario step. IsEmbeddedScenarioStep compares it
        /// case-insensitively.
        /// </summary>
        private static readonly string ScenarioTypeEmbeddedStep = StringTable.aVr();

        /// <summary>
        /// Created on the first ChooseWeightedBranch call and reused for every later branch choice.
        /// </summary>
        private BranchSelector _branchSelector;
        /// <summary>
        /// Created on the first GetAbortRuleResult call. It reads context and config through
        /// lambdas, so it keeps seeing the current _context after Start replaces it.
        /// </summary>
        private InteractionConditions2 _interactionConditions;
        /// <summary>
        /// Null before Start and after End. Almost every public member checks this first and
        /// returns false, null or nothing when it is missing.
        /// </summary>
        private SceneContext _context;
        private Config _config;
        /// <summary>
        /// Profiles keyed by actor id. The field stays null when the scene names none or none could
        /// be loaded, and that null check gates all score and grudge mapping.
        /// </summary>
        private Dictionary<string, InteractAI.Models.BehaviorProfile> _actorProfiles;
        /// <summary>
        /// Non-null only while the current step is a StepRunner step. BeginStepRunner and
        /// DisposeStepRunner keep at most one alive.
        /// </summary>
        private StepRunner _stepRunner;
        private SquadRecruiter _squadRecruiter;
        private AllyManager _allyManager;
        /// <summary>
        /// The interaction for which the hostage-hold message was last logged. Keeping it means the
        /// hold start and release are each logged once per interaction, not on every tick.
        /// </summary>
        private Interaction _hostageHoldLoggedInteraction;
        private VehicleExitController _vehicleExitController;
        private AllyReactionController _allyReactionController;

        /// <summary>
        /// Returns the target step name from the weighted options, or null or empty when nothing is
        /// chosen. Callers treat that as no branch. Option conditions are checked through
        /// GetAbortRuleResult with the detail text discarded.
        /// </summary>
        private string ChooseWeightedBranch(List<BranchOption> options)
        {
            if (_branchSelector == null)
            {
                _branchSelector = new BranchSelector(new Random(), se => GetAbortRuleResult(se, out _), message => DebugUtils.Log(_config, message));
            }

            return _branchSelector.PickBranch(options);
        }

        /// <summary>
        /// Evaluates a condition script against the current context and config. detail receives
        /// whatever explanation the validator produces, and the bool is its verdict.
        /// </summary>
        private bool GetAbortRuleResult(string abortScript, out string detail)
        {
            if (_interactionConditions == null)
            {
                _interactionConditions = new InteractionConditions2(
                    () => _context,
                    () => _config);
            }

            return _interactionConditions.TryValidateConditions(abortScript, out detail);
        }

        /// <summary>
        /// Exposes the same engine that ScheduleActionSpeech attaches to each actor's state
        /// machine, so outside callers can control the scene's speech.
        /// </summary>
        public Mp3SpeechEngine AudioEngine => _audioEngine;

        private readonly Mp3SpeechEngine _audioEngine = new Mp3SpeechEngine();
        /// <summary>
        /// Rebuilt on every Update by RefreshOwnedCrewHandles. The ally loops skip any ped in this
        /// set, because a running actor state already claims it.
        /// </summary>
        private readonly HashSet<int> _ownedByPedFsmHandles = new HashSet<int>();

        public SceneExecutor(Config config)
        {
            _config = config;
        }

        public SceneContext GetContext() => _context;

        public SceneDefinition Definition => _context?.Definition;

        /// <summary>
        /// Order matters here. The context is built first, the interaction gets a back-reference to
        /// this executor, and InteractionStartTime is set only when it is still 0, so an existing
        /// start time survives. Profiles are applied before the first step so their score defaults
        /// exist before that step's score mappings add to them. AdvanceToNextStep then increments
        /// the index Initialize left and enters that step.
        /// </summary>
        public void Start(SceneDefinition definition, Dictionary<string, GTA.Ped> actors, Interaction inter)
        {
            _context = new SceneContext();
            _context.Initialize(definition, actors, inter);
            if (inter != null)
            {
                inter.SceneExecutor = this;
            }

            if (inter != null && inter.InteractionStartTime == 0)
            {
                inter.InteractionStartTime = Game.GameTime;
            }
            ApplyScenarioBehaviorProfiles(definition, inter);

            AdvanceToNextStep();
        }

        /// <summary>
        /// 从 SceneDefinition 读取 actor-profile，加载并将 ScoreDefault 注入到当前交互（已有分值优先）。
        /// </summary>
        private void ApplyScenarioBehaviorProfiles(SceneDefinition definition, Interaction inter)
        {
            // Reset first so profiles from a previous scene never carry into this one, including
            // when the new definition has none.
            _actorProfiles = null;
            if (definition.ActorProfiles == null || definition.ActorProfiles.Count == 0)
            {
                return;
            }

            _actorProfiles = new Dictionary<string, InteractAI.Models.BehaviorProfile>();
            foreach (var pair in definition.ActorProfiles)
            {
                // Profiles come from the loader's cache. A name that resolves to null is skipped
                // without logging, so a bad profile name only removes that actor's mappings.
                var profile = BehaviorProfileLoader.GetCached(pair.Value);
                if (profile == null)
                {
                    continue;
                }

                _actorProfiles[pair.Key] = profile;
                if (inter != null)
                {
                    // Existing scores take priority. A score already present in inter.Scores keeps
                    // its value, and only names that are missing receive the profile's Default.
                    // For example, a score already at 5 stays 5 even if the profile default is 0.
                    foreach (var scoreDefault in profile.ScoreDefaults)
                    {
                        if (!inter.Scores.ContainsKey(scoreDefault.Name))
                        {
                            inter.Scores[scoreDefault.Name] = scoreDefault.Default;
                        }
                    }
                }
            }

            // Collapse to null when every lookup failed, so the null checks in AdvanceToNextStep
            // and ApplyStepScoreMappingsAndGrudges skip all mapping work.
            if (_actorProfiles.Count == 0)
            {
                _actorProfiles = null;
            }
        }

        /// <summary>
        /// 按已加载 Profile 的 ScoreMapping 匹配当前 StepType，加分并对本步 Actor 增加仇恨。
        /// </summary>
        private void ApplyStepScoreMappingsAndGrudges(StepDefinition stepDef)
        {
            // Both profiles and an interaction are required, since scores and grudges are stored
            // on the interaction.
            if (_actorProfiles == null || _context?.Interaction == null)
            {
                return;
            }

            // The step type is upper-cased and compared with != (ordinal), so a mapping's StepType
            // only matches if it is stored in upper case.
            string stepType = stepDef.Type?.ToUpperInvariant() ?? StringTable.IQ();
            var inter = _context.Interaction;
            // Mappings from every loaded profile are applied. If two actors' profiles both map the
            // same step type, both additions happen on that step.
            foreach (var profilePair in _actorProfiles)
            {
                foreach (var mapping in profilePair.Value.ScoreMapping)
                {
                    if (mapping.StepType != stepType)
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(mapping.ScoreName) && mapping.Add != 0f)
                    {
                        inter.AddScore(mapping.ScoreName, mapping.Add, 100f);
                    }

                    if (mapping.GrudgeAdd != 0f)
                    {
                        // The grudge is added once for each existing actor that has an action in
                        // this step, not only for the actor owning the profile.
                        foreach (var actionPair in stepDef.ActorActions)
                        {
                            GTA.Ped actor = _context.GetActor(actionPair.Key);
                            if (actor != null && actor.Exists())
                            {
                                // A ped counts as team A if it is LeaderA or the Ped of any entry
                                // in AlliesA. Everyone else is treated as not team A, and
                                // AddGrudge receives the negated flag.
                                bool isTeamA = actor == inter.LeaderA || inter.AlliesA.Exists(candidate => candidate.Ped == actor);
                                inter.AddGrudge(!isTeamA, actor.Handle, mapping.GrudgeAdd);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True from BeginStepRunner on a runner step until the next DisposeStepRunner, which runs
        /// on every step change and in End.
        /// </summary>
        internal bool HasActiveStepRunner => _stepRunner != null;

        private static bool IsStepRunnerStep(StepDefinition stepDef)
        {
            return stepDef != null && string.Equals(stepDef.Type, StringTable.auF(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The previous runner is always disposed first, even when the new step is not a runner
        /// step, so a runner never outlives its own step.
        /// </summary>
        private void BeginStepRunner(StepDefinition stepDef)
        {
            DisposeStepRunner();
            if (!IsStepRunnerStep(stepDef) || _context == null)
            {
                return;
            }

            _stepRunner = new StepRunner(_context, stepDef, _config);
        }

        /// <summary>
        /// Ticks the runner only while the current step is a runner step. Other step types leave
        /// any runner untouched.
        /// </summary>
        private void UpdateStepRunner(StepDefinition stepDef)
        {
            if (!IsStepRunnerStep(stepDef))
            {
                return;
            }

            _stepRunner?.Tick();
        }

        /// <summary>
        /// A runner step counts as complete when its runner is idle or absent, for example when
        /// there was no context at BeginStepRunner. Non-runner steps always return false here.
        /// </summary>
        private bool IsStepRunnerComplete(StepDefinition stepDef)
        {
            return IsStepRunnerStep(stepDef) && (_stepRunner == null || _stepRunner.IsIdle());
        }

        private void DisposeStepRunner()
        {
            _stepRunner?.Dispose();
            _stepRunner = null;
        }

        /// <summary>
        /// The recruiter and AllyManager refer to each other only through lambdas, which are
        /// evaluated at call time. Constructing one therefore does not construct the other until a
        /// callback actually runs.
        /// </summary>
        private SquadRecruiter Recruiter
        {
            get
            {
                return _squadRecruiter ?? (_squadRecruiter = new SquadRecruiter(
                    _config,
                    GetContext,
                    ActivateAllyReaction,
                    inter => AllyManagerService.UpdatePlayerVirtualAlly(inter),
                    () => AllyManagerService.IsPlayerNearTeamB()));
            }
        }

        /// <summary>
        /// Lazily created. Its recruit delegate forwards to Recruiter.RecruitNearbyPeds with every
        /// argument unchanged.
        /// </summary>
        private AllyManager AllyManagerService
        {
            get
            {
                return _allyManager ?? (_allyManager = new AllyManager(
                    _config,
                    GetContext,
                    ActivateAllyReaction,
                    (leader, allies, gang, max, range, reservedHandles) => Recruiter.RecruitNearbyPeds(leader, allies, gang, max, range, reservedHandles)));
            }
        }

        private void RecruitNearbyPeds(GTA.Ped leader, List<Ally> allies, GangId gang, int max, float range, ISet<int> reservedHandles = null)
        {
            Recruiter.RecruitNearbyPeds(leader, allies, gang, max, range, reservedHandles);
        }

        /// <summary>
        /// Returns whatever count AllyManager.ActivateNewAllies reports. The reserved handles are
        /// passed through as given, including null.
        /// </summary>
        public int RecruitImmediateLawTeamA(int max, float range, ISet<int> reservedResponderHandles = null)
        {
            return AllyManagerService.ActivateNewAllies(max, range, reservedResponderHandles);
        }

        /// <summary>
        /// 将原玩家 Ped 招入同伴。
        /// </summary>
        public bool EnrollFormerPlayerAsAlly(GTA.Ped ped, GangId gang)
        {
            return AllyManagerService.TryRecruit(ped, gang);
        }

        private void UpdatePlayerVirtualAlly(Interaction inter)
        {
            AllyManagerService.UpdatePlayerVirtualAlly(inter);
        }

        /// <summary>
        /// 根据 StepDefinition 创建并设置 PedState
        /// </summary>
        private InteractEngine.GTA.Fsm.StateBase CreatePedStateFromDefinition(GTA.Ped actorPed, GTA.Ped targetPed, ActorAction action,
            StepDefinition stepDef, string actorId)
        {
            try
            {
                var state = ReactionStateFactory.CreateStateForAction(
                    actorPed,
                    targetPed,
                    action,
                    stepDef,
                    _context,
                    _config);
                if (state != null)
                {
                    state.StepName = stepDef.Name;
                }
                else
                {
                    var typeStr = action?.Type ?? StringTable.apB();
                    var targetStr = targetPed != null && targetPed.Exists() ? targetPed.Handle.ToString() : StringTable.apB();
                    DebugUtils.Log(_config, StringTable.auf() + actorId + StringTable.auG() + typeStr + StringTable.aug() + stepDef?.Name + StringTable.auH() + targetStr);
                }
                return state;
            }
            catch (Exception ex)
            {
                // The exception is logged as a short message plus the full exception text, then
                // swallowed. One failing action therefore skips only its own actor, and the step
                // loop keeps running.
                var typeStr = action?.Type ?? StringTable.apB();
                var targetStr = targetPed != null && targetPed.Exists() ? targetPed.Handle.ToString() : StringTable.apB();
                DebugUtils.Log(_config, StringTable.auh() + actorId + StringTable.auG() + typeStr + StringTable.aug() + stepDef?.Name + StringTable.auH() + targetStr + StringTable.TextSlot45() + ex.Message);
                DebugUtils.Log(_config, ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// 记录中断原因，由下一次 Update 安全结束场景。
        /// </summary>
        public void RequestAbort(string reason)
        {
            // Ignored when no scene is running.
            if (_context == null || !_context.IsRunning)
            {
                return;
            }

            // The first reason wins. Later requests do nothing until the abort is handled, because
            // Update ends the scene at the start of its next tick when AbortReason is set.
            if (!string.IsNullOrEmpty(_context.AbortReason))
            {
                return;
            }

            // An empty or null reason is replaced with a fixed fallback text, so AbortReason is
            // never empty once an abort is requested.
            _context.AbortReason = string.IsNullOrEmpty(reason) ? StringTable.auI() : reason;
        }

        /// <summary>
        /// Tears the scene down in order: runner, audio, dropped weapons, attached vehicle props,
        /// then every actor state. The context is released last. Callers inside AdvanceToNextStep
        /// and Update return right after calling End, because _context is null from then on.
        /// </summary>
        public void End()
        {
            if (_context == null)
                return;

            DisposeStepRunner();
            _audioEngine.StopAll();
            WeaponDropRegistry.CleanupSceneDrops(_context.Interaction);
            VehiclePropAttacher.DestroyAllProps();
            // Clears the state of every machine, both actor-id and handle-keyed ally machines, so
            // no state keeps driving its ped after the scene ends.
            foreach (var machine in _context.StateMachines.Values)
            {
                machine.SetState(null);
            }

            // Set before the reference is dropped, so code still holding the context object (for
            // example from GetContext) sees the scene as stopped.
            _context.IsRunning = false;

            _context = null;
        }

        /// <summary>
        /// Returns the same fallback string when there is no context, the index is out of range or
        /// the step has no name, so log lines always have a value.
        /// </summary>
        private string GetCurrentStepName()
        {
            if (_context == null || _context.Definition == null)
            {
                return StringTable.kf();
            }

            if (_context.CurrentStepIndex < 0 || _context.CurrentStepIndex >= _context.Definition.Steps.Count)
            {
                return StringTable.kf();
            }

            return _context.Definition.Steps[_context.CurrentStepIndex]?.Name ?? StringTable.kf();
        }

        /// <summary>
        /// Builds a log description with one formatted entry per option (target, weight and
        /// condition), using a placeholder when the condition is empty and a fixed text when there
        /// are no options.
        /// </summary>
        private static string DescribeBranchOptions(List<BranchOption> options)
        {
            if (options == null || options.Count == 0)
            {
                return StringTable.TextSlot104();
            }

            return string.Join(StringTable.Ub(), options.Select(o => string.Format(
                StringTable.CEZ(),
                o.TargetStepName,
                o.Weight,
                string.IsNullOrEmpty(o.Condition) ? StringTable.TextSlot116() : o.Condition)));
        }

        /// <summary>
        /// Applies each non-null ally directive of the step through AllyDirector. AdvanceToNextStep
        /// calls this after every actor has received its state.
        /// </summary>
        private void ApplyVirtualAreaToInteraction(StepDefinition stepDef)
        {
            if (stepDef == null || stepDef.AllyDirectives == null || stepDef.AllyDirectives.Count == 0)
            {
                return;
            }

            if (_context == null || _context.Interaction == null)
            {
                return;
            }

            foreach (var d in stepDef.AllyDirectives)
            {
                if (d == null)
                {
                    continue;
                }

                AllyDirector.Apply(d, _context, _config, PedQuery.gyi);
            }
        }

        public void StopAudio()
        {
            _audioEngine.StopAll();
        }

        public void PauseAudio()
        {
            _audioEngine.PauseAll();
        }

        public void ResumeAudio()
        {
            _audioEngine.ResumeAll();
        }

        /// <summary>
        /// Jumps to a named step, matching the name case-insensitively. It returns false when no
        /// scene is running or the name is unknown. It returns true without restarting anything
        /// when that step is already current.
        /// </summary>
        public bool TryForceStep(string stepName)
        {
            if (_context == null || !_context.IsRunning || _context.Definition == null || string.IsNullOrWhiteSpace(stepName))
            {
                return false;
            }

            int index = _context.Definition.Steps.FindIndex(step => step != null && string.Equals(step.Name, stepName, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return false;
            }

            if (index == _context.CurrentStepIndex)
            {
                return true;
            }

            // All states are cleared first so nothing from the interrupted step keeps running
            // while the forced step is set up.
            foreach (var machine in _context.StateMachines.Values)
            {
                machine?.SetState(null);
            }

            // Uses the minus-one pattern: for target index 4, the index becomes 3 and
            // AdvanceToNextStep increments it back to 4 before entering it.
            _context.CurrentStepIndex = index - 1;
            AdvanceToNextStep();
            return true;
        }

        /// <summary>
        /// Swaps the ped behind an actor id in the middle of a step. It returns false when no scene
        /// is running, the id is blank, or the replacement is missing, gone or dead.
        /// </summary>
        public bool TryReplaceActor(string actorId, GTA.Ped replacement)
        {
            if (_context == null || !_context.IsRunning || string.IsNullOrWhiteSpace(actorId) || replacement == null || !replacement.Exists() || replacement.IsDead)
            {
                return false;
            }

            // The old ped's state is cleared so it stops following the scene script.
            if (_context.StateMachines.TryGetValue(actorId, out var previousMachine))
            {
                previousMachine?.SetState(null);
            }

            // Ally machines are keyed by the handle string. If the replacement was an ally, its
            // handle-keyed machine is cleared and removed, so only the actor-id machine drives it
            // afterwards.
            string handleKey = replacement.Handle.ToString();
            if (_context.StateMachines.TryGetValue(handleKey, out var handleMachine))
            {
                handleMachine?.SetState(null);
                _context.StateMachines.Remove(handleKey);
            }

            // Pending auto-react joins for the replacement are dropped so it is not later pulled
            // into an ally reaction.
            _context.PendingAutoReactJoins.RemoveAll(join => join?.Ally?.Ped != null && join.Ally.Ped.Exists() && join.Ally.Ped.Handle == replacement.Handle);
            _context.Actors[actorId] = replacement;
            // A fresh machine replaces the old one under the same actor id.
            var machine = new PedStateMachine(replacement, _context, StringTable.aGe());
            _context.StateMachines[actorId] = machine;

            // When the current step has an action for this actor id, the state is rebuilt with its
            // target resolved by actor id. Otherwise the new machine stays idle until the next
            // step.
            if (_context.Definition != null && _context.CurrentStepIndex >= 0 && _context.CurrentStepIndex < _context.Definition.Steps.Count)
            {
                var stepDef = _context.Definition.Steps[_context.CurrentStepIndex];
                if (stepDef != null && stepDef.ActorActions.TryGetValue(actorId, out var action))
                {
                    GTA.Ped targetPed = string.IsNullOrWhiteSpace(action.Target) ? null : _context.GetActor(action.Target);
                    var state = CreatePedStateFromDefinition(replacement, targetPed, action, stepDef, actorId);
                    if (state == null)
                    {
                        DebugUtils.Log(_config, string.Format(StringTable.aui(), actorId, replacement.Handle, stepDef.Name));
                        // On failure the ped is already mapped and its machine installed, but the
                        // machine has no state, and false is returned.
                        return false;
                    }

                    machine.SetState(state);
                }
            }

            DebugUtils.Log(_config, string.Format(StringTable.auJ(), actorId, replacement.Handle, GetCurrentStepName()));
            return true;
        }

        /// <summary>
        /// Restores scene behaviour for a ped after it has calmed down. A scripted actor gets its
        /// current step's state rebuilt; otherwise, if the ped is an ally, its handle-keyed machine
        /// is cleared and the ally reaction is activated again.
        /// </summary>
        public bool TryRetargetAfterCalm(GTA.Ped ped)
        {
            if (_context == null || !_context.IsRunning || ped == null || !ped.Exists() || ped.IsDead)
            {
                return false;
            }

            // Finds the first actor id whose ped has the same handle. Null means the ped is not a
            // scripted actor.
            string actorId = _context.Actors
                .Where(pair => pair.Value != null && pair.Value.Exists() && pair.Value.Handle == ped.Handle)
                .Select(pair => pair.Key)
                .FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(actorId) && _context.Definition != null && _context.CurrentStepIndex >= 0 && _context.CurrentStepIndex < _context.Definition.Steps.Count)
            {
                var stepDef = _context.Definition.Steps[_context.CurrentStepIndex];
                // Both an action in the current step and an existing machine are needed. Without
                // them the code falls through to the ally path.
                if (stepDef != null && stepDef.ActorActions.TryGetValue(actorId, out var action) && _context.StateMachines.TryGetValue(actorId, out var machine))
                {
                    GTA.Ped targetPed = string.IsNullOrWhiteSpace(action.Target) ? null : _context.GetActor(action.Target);
                    var state = CreatePedStateFromDefinition(ped, targetPed, action, stepDef, actorId);
                    if (state == null)
                    {
                        return false;
                    }

                    machine.SetState(state);
                    DebugUtils.Log(_config, string.Format(StringTable.auj(), actorId, ped.Handle, targetPed?.Handle ?? 0));
                    return true;
                }
            }

            // AlliesA is searched first, and isTeamA is fixed before AlliesB is searched, so a ped
            // found only in AlliesB is activated as team B.
            var ally = _context.Interaction?.AlliesA.FirstOrDefault(candidate => candidate?.Ped != null && candidate.Ped.Exists() && candidate.Ped.Handle == ped.Handle);
            bool isTeamA = ally != null;
            if (ally == null)
            {
                ally = _context.Interaction?.AlliesB.FirstOrDefault(candidate => candidate?.Ped != null && candidate.Ped.Exists() && candidate.Ped.Handle == ped.Handle);
            }

            if (ally == null)
            {
                return false;
            }

            string handleKey = ped.Handle.ToString();
            if (_context.StateMachines.TryGetValue(handleKey, out var allyMachine))
            {
                allyMachine.SetState(null);
            }

            ActivateAllyReaction(ally, isTeamA);
            DebugUtils.Log(_config, string.Format(StringTable.auK(), ped.Handle, isTeamA ? StringTable.ip() : StringTable.iQ()));
            return true;
        }

        /// <summary>
        /// Removes a ped from all of the scene's bookkeeping: every actor id that maps to it, their
        /// machines, its handle-keyed ally machine, and its pending recruitments and joins. States
        /// are cleared before the machines are removed.
        /// </summary>
        public void DetachPed(GTA.Ped ped)
        {
            if (_context == null || ped == null)
            {
                return;
            }

            // Ids are collected first because removing entries from a Dictionary while enumerating
            // it throws InvalidOperationException.
            var actorIds = new List<string>();
            foreach (var pair in _context.Actors)
            {
                if (pair.Value != null && pair.Value.Exists() && pair.Value.Handle == ped.Handle)
                {
                    actorIds.Add(pair.Key);
                }
            }

            foreach (var actorId in actorIds)
            {
                _context.Actors.Remove(actorId);
                if (_context.StateMachines.TryGetValue(actorId, out var machine))
                {
                    machine?.SetState(null);
                    _context.StateMachines.Remove(actorId);
                }
            }

            string handleKey = ped.Handle.ToString();
            if (_context.StateMachines.TryGetValue(handleKey, out var handleMachine))
            {
                handleMachine?.SetState(null);
                _context.StateMachines.Remove(handleKey);
            }

            _context.PendingAllyRecruitments.RemoveAll(recruitment => recruitment?.Ally?.Ped != null && recruitment.Ally.Ped.Handle == ped.Handle);
            _context.PendingAutoReactJoins.RemoveAll(join => join?.Ally?.Ped != null && join.Ally.Ped.Handle == ped.Handle);
        }

        /// <summary>
        /// True when any machine for this ped has a current or pending state. The ped does not have
        /// to be alive, only to exist.
        /// </summary>
        public bool DrivesPed(GTA.Ped ped)
        {
            if (_context == null || !_context.IsRunning || ped == null || !ped.Exists())
            {
                return false;
            }

            foreach (var pair in _context.StateMachines)
            {
                var machine = pair.Value;
                if (machine?.CurrentState != null || machine?.HasPendingState == true)
                {
                    GTA.Ped machinePed = machine.Ped;
                    if (machinePed != null && machinePed.Handle == ped.Handle)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Stricter than DrivesPed: false while an abort is pending, and true only for a machine
        /// with a current or pending state whose ped exists and is not dead.
        /// </summary>
        public bool DrivesAnyLivePed()
        {
            if (_context == null || !_context.IsRunning)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(_context.AbortReason))
            {
                return false;
            }

            foreach (var pair in _context.StateMachines)
            {
                var machine = pair.Value;
                if (machine == null)
                {
                    continue;
                }

                if (machine.CurrentState != null || machine.HasPendingState)
                {
                    GTA.Ped machinePed = machine.Ped;
                    if (machinePed != null && machinePed.Exists() && !machinePed.IsDead)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>Same as DrivesAnyLivePed: the scene is busy with live peds of its own.</summary>
        public bool IsBusyWithLivePeds()
        {
            return DrivesAnyLivePed();
        }

        public bool IsRunning => _context != null && _context.IsRunning;

        public string CurrentStepName => GetCurrentStepName();

        public SceneContext Context => _context;

        /// <summary>
        /// Case-insensitive comparison against the embedded-step type read once at class load.
        /// </summary>
        private static bool IsEmbeddedScenarioStep(StepDefinition stepDef)
        {
            return stepDef != null && string.Equals(stepDef.Type, ScenarioTypeEmbeddedStep, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Enters the step after CurrentStepIndex, or ends the scene when that index passes the
        /// last step. Branch steps choose a target and call this method again, so a chain of branch
        /// steps recurses once per hop. Embedded steps swap in a linked definition, and recruiting
        /// steps recruit both teams. Every surviving step then gives each live non-player actor its
        /// state and speech.
        /// </summary>
        private void AdvanceToNextStep()
        {
            // The old runner is disposed before the index moves, so it never ticks against the new
            // step.
            DisposeStepRunner();
            _context.CurrentStepIndex++;
            if (_context.CurrentStepIndex >= _context.Definition.Steps.Count)
            {
                End();
                return;
            }

            var stepDef = _context.Definition.Steps[_context.CurrentStepIndex];
            // Score and grudge mappings are skipped for the branch-choosing type, embedded steps
            // and the recruiting type. Only steps that actually act trigger profile scores.
            if (_actorProfiles != null && stepDef.Type != StringTable.auk() && !IsEmbeddedScenarioStep(stepDef) && stepDef.Type != StringTable.TextSlot320())
            {
                ApplyStepScoreMappingsAndGrudges(stepDef);
            }

            // The step name is recorded as LastDecisionStep before the branch is chosen, so it is
            // set even when the choice fails and the scene ends.
            if (stepDef.Type == StringTable.auk())
            {
                _context.LastDecisionStep = stepDef.Name;
                string targetStepName = ChooseWeightedBranch(stepDef.BranchOptions);
                if (!string.IsNullOrEmpty(targetStepName))
                {
                    // Exact ordinal name match, unlike TryForceStep, which ignores case.
                    int targetIndex = _context.Definition.Steps.FindIndex(step => step.Name == targetStepName);
                    if (targetIndex != -1)
                    {
                        // Extra score information is added to the log only for one specific
                        // decision step name. For all others it stays the fallback value.
                        string scoreInfo = StringTable.IQ();
                        if (string.Equals(stepDef.Name, StringTable.auL(), StringComparison.OrdinalIgnoreCase) && _context.Interaction != null)
                        {
                            float firstScore = _context.Interaction.GetScore(StringTable.alN());
                            float secondScore = _context.Interaction.GetScore(StringTable.Pt());
                            scoreInfo = string.Format(StringTable.aul(), firstScore, secondScore);
                        }

                        DebugUtils.Log(_config, StringTable.auM() + stepDef.Name + StringTable.Ih() + targetStepName + scoreInfo);
                        // Same minus-one pattern as every other jump. The recursive call
                        // increments the index onto the target.
                        _context.CurrentStepIndex = targetIndex - 1;
                        AdvanceToNextStep();
                        return;
                    }

                    DebugUtils.Log(_config, StringTable.aum() + targetStepName);
                    // A chosen name that matches no step ends the scene rather than continuing in
                    // order.
                    End();
                    return;
                }

                // When no branch is chosen, the options are logged so the failed conditions and
                // weights can be seen, and the scene ends.
                DebugUtils.Log(_config, StringTable.auN() + stepDef.Name + StringTable.aun() + DescribeBranchOptions(stepDef.BranchOptions) + StringTable.TextSlot7());
                End();
                return;
            }

            if (IsEmbeddedScenarioStep(stepDef))
            {
                if (!string.IsNullOrEmpty(stepDef.LinkedScenarioFile))
                {
                    // The linked file is resolved against the current definition's
                    // SourceDirectory. If it is not on disk, it is looked up in the cache by file
                    // name without extension; for example, a linked file of sub/foo.xml uses the
                    // key foo.
                    string linkedPath = Path.Combine(_context.Definition.SourceDirectory, stepDef.LinkedScenarioFile);
                    SceneDefinition linkedDefinition = null;
                    if (File.Exists(linkedPath))
                    {
                        linkedDefinition = SceneDefinition.LoadFromXmlMultiFile(linkedPath);
                        if (linkedDefinition == null)
                        {
                            DebugUtils.LogDetailed(_config, StringTable.auO() + linkedPath + StringTable.HK());
                        }
                    }
                    else
                    {
                        string cacheKey = Path.GetFileNameWithoutExtension(stepDef.LinkedScenarioFile);
                        if (!SceneDefinition.TryGetCached(cacheKey, out linkedDefinition))
                        {
                            DebugUtils.LogDetailed(_config, StringTable.auo() + stepDef.LinkedScenarioFile + StringTable.auP() + cacheKey + StringTable.aup());
                        }
                    }

                    if (linkedDefinition != null)
                    {
                        DebugUtils.LogDetailed(_config, string.Format(StringTable.auQ(), stepDef.LinkedScenarioFile, linkedDefinition.Steps.Count, stepDef.LinkedScenarioStartStep));
                        // The definition is replaced in place. From here on, this call and every
                        // later step, index and NextStep lookup use the linked definition.
                        _context.Definition = linkedDefinition;
                        // An explicit LinkedScenarioStartStep takes precedence over the linked
                        // definition's StartStep. A name that is not found falls back to index 0.
                        // stepDef is replaced, so the rest of this method sets up the linked step.
                        string startStepName = !string.IsNullOrWhiteSpace(stepDef.LinkedScenarioStartStep) ? stepDef.LinkedScenarioStartStep : linkedDefinition.StartStep;
                        int startIndex = _context.Definition.Steps.FindIndex(step => step.Name == startStepName);
                        _context.CurrentStepIndex = startIndex >= 0 ? startIndex : 0;
                        stepDef = _context.Definition.Steps[_context.CurrentStepIndex];
                    }
                    else
                    {
                        // When loading fails, the scene is marked not running and the method
                        // returns. Update's first check then skips all work, while _context stays
                        // set.
                        _context.IsRunning = false;
                        return;
                    }
                }
                else
                {
                    DebugUtils.LogDetailed(_config, StringTable.auq() + stepDef.Name + StringTable.auR());
                    _context.IsRunning = false;
                    return;
                }
            }

            // The latest entered step that carries a value overwrites the interaction's value, so
            // only the last one set before the interaction ends applies.
            if (stepDef.RivalryDelta.HasValue && _context.Interaction != null)
            {
                _context.Interaction.RivalryDeltaOnEnd = stepDef.RivalryDelta.Value;
            }

            if (stepDef.SupplyUnits.HasValue && _context.Interaction != null)
            {
                _context.Interaction.SupplyDeliveryUnits = stepDef.SupplyUnits.Value;
            }

            // The recruiting step needs both leaders. Without them it only logs and continues with
            // normal step setup.
            if (stepDef.Type == StringTable.TextSlot320())
            {
                if (_context != null && _context.Interaction != null && _context.Interaction.LeaderA != null && _context.Interaction.LeaderB != null)
                {
                    int teamAMax;
                    int teamBMax;
                    float teamARange;
                    float teamBRange;
                    if (stepDef.RecruitSettings != null)
                    {
                        teamAMax = stepDef.RecruitSettings.TeamAMax;
                        teamARange = stepDef.RecruitSettings.TeamARange;
                        teamBMax = stepDef.RecruitSettings.TeamBMax;
                        teamBRange = stepDef.RecruitSettings.TeamBRange;
                        // In continuous mode, the settings are stored on the context and the first
                        // scan is scheduled Interval ms from now. Update repeats the scan whenever
                        // game time passes NextRecruitScan.
                        if (stepDef.RecruitSettings.Continuous)
                        {
                            _context.RecruitConfig = stepDef.RecruitSettings;
                            _context.NextRecruitScan = Game.GameTime + stepDef.RecruitSettings.Interval;
                        }
                    }
                    else
                    {
                        // Fallback path: one max and one range from the step Parameters apply to
                        // both teams. The range is parsed with the invariant culture, so a dot is
                        // the decimal separator whatever the system locale.
                        teamAMax = int.Parse(stepDef.Parameters[StringTable.OJ()]);
                        teamARange = float.Parse(stepDef.Parameters[StringTable.agj()], CultureInfo.InvariantCulture);
                        teamBMax = teamAMax;
                        teamBRange = teamARange;
                    }

                    RecruitNearbyPeds(_context.Interaction.LeaderA, _context.Interaction.AlliesA, _context.Interaction.GangA, teamAMax, teamARange);
                    RecruitNearbyPeds(_context.Interaction.LeaderB, _context.Interaction.AlliesB, _context.Interaction.GangB, teamBMax, teamBRange);
                    DebugUtils.Log(_config, StringTable.aur());
                }
                else
                {
                    DebugUtils.Log(_config, StringTable.auS());
                }
            }

            // StepStartTime is set here and later used by the stall log to measure how long the
            // step has run.
            BeginStepRunner(stepDef);
            _context.StepStartTime = Game.GameTime;
            DebugUtils.LogDetailed(_config, string.Format(StringTable.aus(), stepDef.Name, stepDef.Type, stepDef.Duration));
            if (stepDef.ActorActions.Count == 0)
            {
                DebugUtils.LogDetailed(_config, StringTable.auT() + stepDef.Name + StringTable.aut());
            }

            foreach (var actionPair in stepDef.ActorActions)
            {
                string actorId = actionPair.Key;
                var action = actionPair.Value;
                GTA.Ped actorPed = _context.GetActor(actorId);
                // Missing or dead actors are skipped with a log line. Player peds are skipped
                // silently, so the script never gives a player ped a state or speech.
                if (actorPed == null || !actorPed.Exists() || actorPed.IsDead)
                {
                    DebugUtils.LogDetailed(_config, StringTable.auT() + stepDef.Name + StringTable.auU() + actorId + StringTable.auu());
                    continue;
                }

                if (actorPed.IsPlayer)
                {
                    continue;
                }

                GTA.Ped targetPed = null;
                if (!string.IsNullOrEmpty(action.Target))
                {
                    targetPed = _context.GetActor(action.Target);
                }

                var machine = _context.GetMachine(actorId);
                if (machine == null)
                {
                    DebugUtils.LogDetailed(_config, StringTable.auT() + stepDef.Name + StringTable.auV() + actorId + StringTable.auv());
                    continue;
                }

                // Whether or not a state is created, speech for the action is still scheduled
                // below.
                var state = CreatePedStateFromDefinition(actorPed, targetPed, action, stepDef, actorId);
                DebugUtils.LogDetailed(_config, StringTable.auT() + stepDef.Name + StringTable.auW() + actorId + StringTable.auw() + action.Type + StringTable.auX() + (state?.DisplayName ?? StringTable.apB()));
                if (state != null)
                {
                    // For one step type, actors whose id has a particular prefix and no explicit
                    // delay start 200 ms late through SetStateDelayed. For example, Delay 0
                    // becomes 200 ms, and Delay 500 stays 500 ms.
                    int delay = action.Delay;
                    if (delay == 0 && stepDef.Type == StringTable.adJ() && actorId.StartsWith(StringTable.iQ(), StringComparison.OrdinalIgnoreCase))
                    {
                        delay = 200;
                    }

                    if (delay > 0)
                    {
                        machine.SetStateDelayed(state, delay);
                    }
                    else
                    {
                        machine.SetState(state);
                    }
                }

                // Speech timing uses the action's own Delay, not the 200 ms default applied to the
                // state.
                ScheduleActionSpeech(machine, action, action.Delay);
            }

            // Ally directives are applied after all actor states have been assigned.
            ApplyVirtualAreaToInteraction(stepDef);
        }

        /// <summary>
        /// Attaches this executor's engine and config to the machine and clears its queue, so lines
        /// from an earlier step never carry over. Speech has three sources: one random line from
        /// the action's parameter options at baseDelay, bank lines and file speeches.
        /// </summary>
        private void ScheduleActionSpeech(PedStateMachine machine, ActorAction action, int baseDelay = 0)
        {
            if (action == null || machine == null)
            {
                return;
            }

            machine.AudioEngine = _audioEngine;
            machine.SpeechConfig = _config;
            machine.ClearSpeechQueue();

            string[] lines = action.GetParamOptions(StringTable.aGV());
            if (lines.Length != 0)
            {
                // One line is picked uniformly from the options and queued at baseDelay, with no
                // chance roll and no jitter.
                machine.AddSpeech(baseDelay, lines[_rng.Next(lines.Length)]);
            }

            foreach (var speech in action.SpeechSchedule)
            {
                // The roll is 0 to 99, so Chance is a percentage: 30 passes on rolls 0 to 29, 0
                // never passes, and 100 or more always passes.
                if (_rng.Next(0, 100) < speech.Chance)
                {
                    string[] bank = PedSpeech.GetSpeeches(_config, speech.BankName);
                    if (bank != null && bank.Length != 0)
                    {
                        string line = bank[_rng.Next(bank.Length)];
                        // Jitter of 0 to 1499 ms is added. For example, baseDelay 200,
                        // speech.Delay 1000 and jitter 700 queue the line at 1900 ms. An empty or
                        // missing bank queues nothing.
                        int jitter = _rng.Next(0, 1500);
                        machine.AddSpeech(baseDelay + speech.Delay + jitter, line);
                    }
                }
            }

            foreach (var fileSpeech in action.FileSpeechSchedule)
            {
                if (_rng.Next(0, 100) < fileSpeech.Chance)
                {
                    // File speeches use the same percentage roll but a smaller jitter of 0 to 499
                    // ms.
                    int jitter = _rng.Next(0, 500);
                    machine.AddFileSpeech(baseDelay + fileSpeech.Delay + jitter, fileSpeech);
                }
            }
        }

        /// <summary>
        /// Rebuilt from scratch each tick as the union of OwnedCrewHandles over every machine's
        /// current state, so handles drop out as soon as the owning state ends.
        /// </summary>
        private void RefreshOwnedCrewHandles()
        {
            _ownedByPedFsmHandles.Clear();
            foreach (var machine in _context.StateMachines.Values)
            {
                var handles = machine?.CurrentState?.OwnedCrewHandles;
                if (handles == null || handles.Count == 0)
                {
                    continue;
                }

                foreach (int handle in handles)
                {
                    _ownedByPedFsmHandles.Add(handle);
                }
            }
        }

        /// <summary>
        /// Per-tick driver. Ordering: abort, combat guard, continuous recruiting, pending
        /// recruitments and joins, virtual ally and vehicle exits, ally reactivation, machine
        /// updates, audio, RequestEnd, escalation, branch, nearby-gang check, then completion and
        /// the move to the next step. Any branch that ends or jumps returns at once.
        /// </summary>
        public void Update(bool showDebug)
        {
            if (_context == null || !_context.IsRunning)
            {
                return;
            }

            // Abort requests from RequestAbort take effect here, at the start of the next tick:
            // the scene name, step and reason are logged, and then End runs.
            if (!string.IsNullOrEmpty(_context.AbortReason))
            {
                DebugUtils.Log(_config, StringTable.aux() + (_context.Definition?.Name ?? StringTable.kf()) + StringTable.auY() + GetCurrentStepName() + StringTable.auy() + _context.AbortReason);
                End();
                return;
            }

            // The scene ends when neither the rule nor the scene allows active combat and some NPC
            // is fighting, unless the teams are mutually hostile and no NPC is in close melee
            // range. Distant fighting between hostile teams is allowed to continue.
            if (_context.Interaction != null
                && !(_context.Interaction.RuleDef?.AllowActiveCombat ?? false)
                && !(_context.Definition?.AllowActiveCombat ?? false)
                && PedQuery.AreAnyNPCsInActiveCombat(_context.Interaction)
                && (!PedQuery.AreTeamsMutuallyHostile(_context.Interaction) || PedQuery.AreAnyNPCsInCloseMeleeRange(_context.Interaction)))
            {
                DebugUtils.Log(_config, StringTable.auZ() + (_context.Definition?.Name ?? StringTable.kf()) + StringTable.auz());
                End();
                return;
            }

            // Continuous recruiting runs only when enabled, when the arrest state is not
            // Departing, and once game time passes NextRecruitScan. The next scan is scheduled
            // first; for example, with Interval 5000 at time 12000 the next scan is after 17000.
            if (_context.RecruitConfig != null && _context.RecruitConfig.Continuous && _context.Interaction != null
                && _context.Interaction.ArrestState != ArrestState.Departing && Game.GameTime > _context.NextRecruitScan)
            {
                _context.NextRecruitScan = Game.GameTime + _context.RecruitConfig.Interval;
                var recruitConfig = _context.RecruitConfig;
                var recruitInteraction = _context.Interaction;
                // The old counts mark where new entries start. With 3 allies before and 5 after,
                // indices 3 and 4 are activated as new allies.
                int previousCountA = recruitInteraction.AlliesA.Count;
                int previousCountB = recruitInteraction.AlliesB.Count;
                if (recruitInteraction.LeaderA != null && recruitInteraction.LeaderA.Exists())
                {
                    RecruitNearbyPeds(recruitInteraction.LeaderA, recruitInteraction.AlliesA, recruitInteraction.GangA, recruitConfig.TeamAMax, recruitConfig.TeamARange);
                }

                if (recruitInteraction.LeaderB != null && recruitInteraction.LeaderB.Exists())
                {
                    RecruitNearbyPeds(recruitInteraction.LeaderB, recruitInteraction.AlliesB, recruitInteraction.GangB, recruitConfig.TeamBMax, recruitConfig.TeamBRange);
                }

                for (int indexA = previousCountA; indexA < recruitInteraction.AlliesA.Count; indexA++)
                {
                    ActivateAllyReaction(recruitInteraction.AlliesA[indexA], true);
                }

                for (int indexB = previousCountB; indexB < recruitInteraction.AlliesB.Count; indexB++)
                {
                    ActivateAllyReaction(recruitInteraction.AlliesB[indexB], false);
                }
            }

            // Pending recruitments, joins, the virtual ally and vehicle exits are handled before
            // any machine updates, so the machines see this tick's ally lists.
            AllyDirector.ProcessPendingRecruitments(_context, _config);
            ProcessPendingJoins();
            var interaction = _context.Interaction;
            UpdatePlayerVirtualAlly(interaction);
            ProcessVehicleExits(interaction);
            // True while the current step has the type that ShouldReactivateFollower needs.
            // Compared ordinally, unlike the case-insensitive check in the hostage hold below.
            bool isBranchStep = _context.CurrentStepIndex >= 0
                && _context.CurrentStepIndex < _context.Definition.Steps.Count
                && _context.Definition.Steps[_context.CurrentStepIndex].Type == StringTable.aVA();
            // Refreshed before the ally loops so peds claimed by an actor state are left alone.
            RefreshOwnedCrewHandles();

            // Team A allies get a reaction when they have no handle-keyed machine, when the
            // machine is idle with nothing pending, or when ShouldReactivateFollower asks for it.
            // Peds in vehicles, the leader and owned peds are skipped.
            foreach (var allyA in interaction.AlliesA)
            {
                if (allyA.Ped == null || !allyA.Ped.Exists() || allyA.Ped.IsInVehicle())
                {
                    continue;
                }

                if (allyA.Ped.Handle == interaction.LeaderA?.Handle || _ownedByPedFsmHandles.Contains(allyA.Ped.Handle))
                {
                    continue;
                }

                string key = allyA.Ped.Handle.ToString();
                if (!_context.StateMachines.TryGetValue(key, out var allyMachine)
                    || (allyMachine.CurrentState == null && !allyMachine.HasPendingState)
                    || ShouldReactivateFollower(allyA, allyMachine, isBranchStep))
                {
                    ActivateAllyReaction(allyA, true);
                }
            }

            // Same rules for team B, passing false as the team flag.
            foreach (var allyB in interaction.AlliesB)
            {
                if (allyB.Ped == null || !allyB.Ped.Exists() || allyB.Ped.IsInVehicle())
                {
                    continue;
                }

                if (allyB.Ped.Handle == interaction.LeaderB?.Handle || _ownedByPedFsmHandles.Contains(allyB.Ped.Handle))
                {
                    continue;
                }

                string key = allyB.Ped.Handle.ToString();
                if (!_context.StateMachines.TryGetValue(key, out var allyMachine)
                    || (allyMachine.CurrentState == null && !allyMachine.HasPendingState)
                    || ShouldReactivateFollower(allyB, allyMachine, isBranchStep))
                {
                    ActivateAllyReaction(allyB, false);
                }
            }

            // Iterates over a snapshot so machines can be added or removed during updates without
            // breaking enumeration. A machine that throws is logged and its state is cleared, and
            // the other machines still update.
            foreach (var machinePair in _context.StateMachines.ToList())
            {
                string actorId = machinePair.Key;
                var machine = machinePair.Value;
                try
                {
                    machine.Update(showDebug);
                }
                catch (Exception ex)
                {
                    string stepName = GetCurrentStepName();
                    string stateName = machine?.CurrentState?.DisplayName ?? StringTable.apB();
                    DebugUtils.Log(_config, StringTable.aVa() + actorId + StringTable.aug() + stepName + StringTable.mx() + stateName + StringTable.TextSlot45() + ex.Message);
                    DebugUtils.Log(_config, ex.ToString());
                    machine?.SetState(null);
                }
            }

            // Ticked after the machines so speech queued during this tick's updates is handled
            // now.
            _audioEngine.Update();

            // A single state requesting an end stops the whole scene, not only its own actor.
            foreach (var machine in _context.StateMachines.Values)
            {
                if (machine.CurrentState != null && machine.CurrentState.RequestEnd)
                {
                    DebugUtils.Log(_config, StringTable.aVB() + machine.CurrentState.DisplayName + StringTable.aVb() + GetCurrentStepName() + StringTable.aTj());
                    End();
                    return;
                }
            }

            // Guards the step lookup below. A missing or empty step list ends the scene instead of
            // throwing.
            if (_context.Definition == null || _context.Definition.Steps == null || _context.Definition.Steps.Count == 0)
            {
                DebugUtils.Log(_config, StringTable.aVC());
                End();
                return;
            }

            if (_context.CurrentStepIndex < 0 || _context.CurrentStepIndex >= _context.Definition.Steps.Count)
            {
                DebugUtils.Log(_config, string.Format(StringTable.aVc(), _context.CurrentStepIndex, _context.Definition.Steps.Count));
                End();
                return;
            }

            var currentStep = _context.Definition.Steps[_context.CurrentStepIndex];
            UpdateStepRunner(currentStep);

            // The escalation flag is consumed every time it is seen, even when no jump follows.
            // When not already on such a step, the scene jumps to the first step of the escalation
            // type; if none exists, the flag is simply dropped.
            if (_context.Interaction != null && _context.Interaction.RequestAutoReactEscalation)
            {
                _context.Interaction.RequestAutoReactEscalation = false;
                if (currentStep.Type != StringTable.aVA())
                {
                    int branchIndex = _context.Definition.Steps.FindIndex(step => step != null && step.Type == StringTable.aVA());
                    if (branchIndex != -1)
                    {
                        DebugUtils.Log(_config, StringTable.aVD() + currentStep.Name + StringTable.aVd());
                        _context.CurrentStepIndex = branchIndex - 1;
                        AdvanceToNextStep();
                        return;
                    }
                }
            }

            // AdvanceToNextStep resolves branch steps on entry, but a branch step can still be
            // current here, for example as the start step of an embedded scenario, which is set up
            // without branch resolution. It is resolved here without logging, and failure ends the
            // scene.
            if (currentStep.Type == StringTable.auk())
            {
                string targetStepName = ChooseWeightedBranch(currentStep.BranchOptions);
                if (!string.IsNullOrEmpty(targetStepName))
                {
                    int targetIndex = _context.Definition.Steps.FindIndex(step => step.Name == targetStepName);
                    if (targetIndex != -1)
                    {
                        _context.CurrentStepIndex = targetIndex - 1;
                        AdvanceToNextStep();
                        return;
                    }
                }

                End();
                return;
            }

            // Null when GangA has no loadout. A null profile passes the group-type check below.
            GangProfile gangProfile = _config.GangLoadouts.TryGetValue(_context.Interaction.GangA, out var loadout) ? loadout : null;
            string interactionName = _context.Interaction?.InteractionName ?? string.Empty;
            string sceneName = _context.Definition?.Name ?? string.Empty;
            // Four interaction names, matched case-insensitively, and one scene-name prefix are
            // exempt from the nearby-gang check.
            bool isExemptFromRecruitCheck = string.Equals(interactionName, StringTable.kC(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(interactionName, StringTable.OX(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(interactionName, StringTable.My(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(interactionName, StringTable.oD(), StringComparison.OrdinalIgnoreCase)
                || sceneName.StartsWith(StringTable.aVE(), StringComparison.OrdinalIgnoreCase);

            if (_context.Interaction != null && !isExemptFromRecruitCheck && gangProfile?.GroupType != StringTable.Ij())
            {
                string stepType = currentStep.Type?.ToUpperInvariant() ?? StringTable.IQ();
                // Only these eight step types are watched. The type is upper-cased first, so the
                // comparisons use upper-case values.
                bool isWatchedStepType = stepType == StringTable.adC() || stepType == StringTable.kG() || stepType == StringTable.adD()
                    || stepType == StringTable.kh() || stepType == StringTable.kI() || stepType == StringTable.ki()
                    || stepType == StringTable.kg() || stepType == StringTable.kH();
                // A gang target within 35 of the interaction sends the scene to the first step
                // with either of two fixed names. If neither exists, the scene ends.
                if (isWatchedStepType && PedQuery.HasGangTargetNearby(_config, _context.Interaction, 35f))
                {
                    int recruitIndex = _context.Definition.Steps.FindIndex(step => step.Name == StringTable.CEz() || step.Name == StringTable.CeA());
                    if (recruitIndex != -1)
                    {
                        DebugUtils.Log(_config, StringTable.aVe() + currentStep.Name + StringTable.aVF());
                        _context.CurrentStepIndex = recruitIndex - 1;
                        AdvanceToNextStep();
                        return;
                    }

                    DebugUtils.Log(_config, StringTable.aVe() + currentStep.Name + StringTable.aVf());
                    End();
                    return;
                }
            }

            // Counts blocking actions, leaving out player actors and machines that are currently
            // passive. An action counts as done when its machine reports IsStateDone.
            int blockingCount = 0;
            int blockingDone = 0;
            foreach (var actionPair in currentStep.ActorActions)
            {
                if (!actionPair.Value.IsBlocking)
                {
                    continue;
                }

                GTA.Ped actor = _context.GetActor(actionPair.Key);
                if (actor != null && actor.Exists() && actor.IsPlayer)
                {
                    continue;
                }

                var machine = _context.GetMachine(actionPair.Key);
                if (machine != null && machine.IsPassiveNow)
                {
                    continue;
                }

                blockingCount++;
                if (machine != null && machine.IsStateDone())
                {
                    blockingDone++;
                }
            }

            // Completion rule: with any blocking actions, all of them must be done and special
            // completion is ignored. A runner step completes only through special completion.
            // Otherwise either special completion or all actors done is enough. For example, with
            // 3 blocking and 2 done, the step stays open.
            bool stepComplete;
            bool specialComplete = IsSpecialCompletionMet(currentStep);
            if (blockingCount > 0)
            {
                stepComplete = blockingDone == blockingCount;
            }
            else if (IsStepRunnerStep(currentStep))
            {
                stepComplete = specialComplete;
            }
            else
            {
                stepComplete = specialComplete || AreAllActorsDone(currentStep);
            }

            string holdReason = null;
            // While a hostage hold is active on the escalation step type, the step cannot
            // complete. The hold start is logged once per interaction.
            if (string.Equals(currentStep.Type, StringTable.aVA(), StringComparison.OrdinalIgnoreCase) && IsHostageHoldActive(out holdReason))
            {
                if (_hostageHoldLoggedInteraction != _context.Interaction)
                {
                    _hostageHoldLoggedInteraction = _context.Interaction;
                    DebugUtils.Log(_config, StringTable.aVG() + currentStep.Name + StringTable.amh() + holdReason + StringTable.aVg());
                }

                stepComplete = false;
            }
            else if (_hostageHoldLoggedInteraction != null)
            {
                if (_hostageHoldLoggedInteraction == _context.Interaction)
                {
                    DebugUtils.Log(_config, StringTable.aVH() + currentStep.Name + StringTable.aVh());
                }

                _hostageHoldLoggedInteraction = null;
            }

            // For this step type, an incomplete step completes once LeaderA exists and no living
            // team B leader or ally is within 30 of LeaderA. For example, leader B at 45 and
            // allies at 31 and 50 count as out of range. LeaderA itself does not need to be alive.
            if (!stepComplete && currentStep.Type == StringTable.adJ() && _context.Interaction != null)
            {
                GTA.Ped leaderA = _context.Interaction.LeaderA;
                GTA.Ped leaderB = _context.Interaction.LeaderB;
                if (leaderA != null && leaderA.Exists())
                {
                    bool teamBOutOfRange = true;
                    if (leaderB != null && leaderB.Exists() && leaderB.IsAlive && leaderA.Position.DistanceTo(leaderB.Position) < 30f)
                    {
                        teamBOutOfRange = false;
                    }

                    if (teamBOutOfRange)
                    {
                        foreach (var teamBAlly in _context.Interaction.AlliesB)
                        {
                            if (teamBAlly.Ped != null && teamBAlly.Ped.Exists() && teamBAlly.Ped.IsAlive
                                && leaderA.Position.DistanceTo(teamBAlly.Ped.Position) < 30f)
                            {
                                teamBOutOfRange = false;
                                break;
                            }
                        }
                    }

                    if (teamBOutOfRange)
                    {
                        stepComplete = true;
                    }
                }
            }

            if (stepComplete)
            {
                // The reason is used only in logs: blocking counts such as 2/2, special
                // completion, or all actors done.
                string completionReason = blockingCount > 0
                    ? string.Format(StringTable.aVJ(), blockingDone, blockingCount)
                    : specialComplete ? StringTable.aVi() : StringTable.aVI();
                // A completed step moves only to its NextStep, found by exact name. An unknown
                // name, or no NextStep at all, ends the scene instead of falling through to the
                // following index.
                if (!string.IsNullOrEmpty(currentStep.NextStep))
                {
                    int nextIndex = _context.Definition.Steps.FindIndex(step => step.Name == currentStep.NextStep);
                    if (nextIndex != -1)
                    {
                        DebugUtils.LogDetailed(_config, StringTable.aVj() + currentStep.Name + StringTable.TextSlot6() + completionReason + StringTable.aVK() + currentStep.NextStep);
                        _context.CurrentStepIndex = nextIndex - 1;
                        AdvanceToNextStep();
                        return;
                    }

                    DebugUtils.Log(_config, StringTable.aVk() + currentStep.NextStep + StringTable.aVL());
                    End();
                    return;
                }

                DebugUtils.Log(_config, StringTable.aVl() + currentStep.Name + StringTable.aVM() + completionReason + StringTable.aVm());
                End();
            }
        }

        /// <summary>
        /// Three checks, in order, each using 0 to mean unset: an active hostage taker, a pending
        /// release-shove victim, then a standoff end time still in the future. The first match sets
        /// the reason and returns true.
        /// </summary>
        private bool IsHostageHoldActive(out string reason)
        {
            reason = null;
            var inter = _context?.Interaction;
            if (inter == null)
            {
                return false;
            }

            if (inter.HostageTakerHandle != 0)
            {
                reason = string.Format(StringTable.aVN(), inter.HostageTakerHandle, inter.HostageVictimHandle);
                return true;
            }

            if (inter.HostageReleaseShoveVictimHandle != 0)
            {
                reason = string.Format(StringTable.aVn(), inter.HostageReleaseShoveVictimHandle);
                return true;
            }

            if (inter.HostageStandoffUntil != 0 && Game.GameTime < inter.HostageStandoffUntil)
            {
                reason = string.Format(StringTable.aVO(), inter.HostageStandoffUntil);
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only on the escalation step type, for an ally whose machine has no pending state
        /// and is currently in FollowTargetState, and who has no pending auto-react join. The
        /// Update loops then hand such followers to ActivateAllyReaction again.
        /// </summary>
        private bool ShouldReactivateFollower(Ally ally, PedStateMachine machine, bool isBranchStep)
        {
            if (!isBranchStep || ally?.Ped == null || machine == null)
            {
                return false;
            }

            if (machine.HasPendingState || !(machine.CurrentState is FollowTargetState))
            {
                return false;
            }

            return !_context.PendingAutoReactJoins.Any(join => join.Ally?.Ped != null && join.Ally.Ped.Handle == ally.Ped.Handle);
        }

        /// <summary>
        /// True for an empty action list. Missing, dead and player actors are ignored, and an actor
        /// without a machine does not hold the step back. The first unfinished machine triggers the
        /// stall check and returns false.
        /// </summary>
        private bool AreAllActorsDone(StepDefinition stepDef)
        {
            if (stepDef == null || stepDef.ActorActions.Count == 0)
            {
                return true;
            }

            foreach (var actionPair in stepDef.ActorActions)
            {
                GTA.Ped actor = _context.GetActor(actionPair.Key);
                if (actor == null || !actor.Exists() || actor.IsDead || actor.IsPlayer)
                {
                    continue;
                }

                var machine = _context.GetMachine(actionPair.Key);
                if (machine != null && !machine.IsStateDone())
                {
                    LogStalledStepIfOverdue(stepDef);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs on every tick that a step is unfinished, but logs only after 90 seconds. Elapsed
        /// time is shown in whole seconds, for example 95400 ms shows as 95. Each unfinished actor
        /// is listed with its state's type name, or a placeholder when it has no state.
        /// </summary>
        private void LogStalledStepIfOverdue(StepDefinition stepDef)
        {
            int elapsed = Game.GameTime - _context.StepStartTime;
            if (elapsed < StalledStepLogThresholdMs)
            {
                return;
            }

            var pendingActors = new List<string>();
            foreach (var actionPair in stepDef.ActorActions)
            {
                var machine = _context.GetMachine(actionPair.Key);
                if (machine != null && !machine.IsStateDone())
                {
                    string stateName = machine.CurrentState == null ? StringTable.aVo() : machine.CurrentState.GetType().Name;
                    pendingActors.Add(actionPair.Key + StringTable.aVP() + stateName);
                }
            }

            // The first argument combines the scene and step names, and the second holds the full
            // message with the elapsed seconds and the pending actors.
            DebugUtils.LogState(
                _config,
                StringTable.aVp() + _context.Definition?.Name + StringTable.TextSlot2() + stepDef.Name,
                StringTable.aVQ() + _context.Definition?.Name + StringTable.aVq() + stepDef.Name + StringTable.aMF()
                    + string.Format(StringTable.aVR(), elapsed / 1000, string.Join(StringTable.TextSlot137(), pendingActors)));
        }

        /// <summary>
        /// A finished runner counts first. Otherwise, only the one special step type completes, and
        /// it does so when LeaderB is missing, gone, dead or in a vehicle.
        /// </summary>
        private bool IsSpecialCompletionMet(StepDefinition stepDef)
        {
            if (IsStepRunnerComplete(stepDef))
            {
                return true;
            }

            if (stepDef == null || !string.Equals(stepDef.Type, StringTable.aFe(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            GTA.Ped leaderB = _context?.Interaction?.LeaderB;
            return leaderB == null || !leaderB.Exists() || leaderB.IsDead || leaderB.IsInVehicle();
        }

        /// <summary>
        /// Created on first use and reused. It reads the current context through GetContext.
        /// </summary>
        private VehicleExitController VehicleExitService
        {
            get
            {
                return _vehicleExitController ?? (_vehicleExitController = new VehicleExitController(_config, GetContext));
            }
        }

        private void ProcessVehicleExits(Interaction inter)
        {
            VehicleExitService.ProcessInteraction(inter);
        }

        /// <summary>
        /// One lazily created controller handles every ally activation: the Update loops,
        /// continuous recruiting, the recruiter and ally-manager callbacks, and
        /// TryRetargetAfterCalm.
        /// </summary>
        private AllyReactionController AllyReactionService
        {
            get
            {
                return _allyReactionController ?? (_allyReactionController = new AllyReactionController(_config, GetContext));
            }
        }

        /// <summary>
        /// Called each tick before the ally loops, so the ShouldReactivateFollower check sees join
        /// processing that has already happened this tick.
        /// </summary>
        private void ProcessPendingJoins()
        {
            AllyReactionService.ProcessPendingJoins();
        }

        private void ActivateAllyReaction(Ally ally, bool isTeamA)
        {
            AllyReactionService.ActivateAllyReaction(ally, isTeamA);
        }
    }
}
