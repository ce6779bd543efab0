using System.Collections.Generic;
using GTA;
using InteractAI.Models;
using InteractV.Models;
using Localization;

namespace InteractV.Runtime
{
    /// <summary>
    /// The live state of one running scene: its definition and interaction, the actors by id and
    /// their state machines, the current step, and the ally bookkeeping the step runners share.
    /// </summary>
    public class SceneContext
    {
        public SceneDefinition Definition { get; set; }
        public Interaction Interaction { get; set; }
        /// <summary>Scene actors by actor id (e.g. "A", "B").</summary>
        public Dictionary<string, Ped> Actors { get; set; } = new Dictionary<string, Ped>();
        /// <summary>Machines by actor id, and by ped handle (as text) for allies.</summary>
        public Dictionary<string, PedStateMachine> StateMachines { get; set; } = new Dictionary<string, PedStateMachine>();
        /// <summary>Starts before the first step; -1 until the executor advances.</summary>
        public int CurrentStepIndex { get; set; } = -1;
        public int StepStartTime { get; set; }
        public bool IsRunning { get; set; }
        /// <summary>Set once; a non-empty reason ends the scene on its next update.</summary>
        public string AbortReason { get; set; }
        /// <summary>Name of the last branch step a decision was taken at.</summary>
        public string LastDecisionStep { get; set; }

        /// <summary>The recruit settings of the last RECRUIT step, or null.</summary>
        public RecruitConfig RecruitConfig { get; set; }
        public int NextRecruitScan { get; set; }
        public List<PendingAllyRecruitment> PendingAllyRecruitments { get; } = new List<PendingAllyRecruitment>();
        public int PendingRecruitNextCheck { get; set; }
        public List<PendingAutoReactJoin> PendingAutoReactJoins { get; } = new List<PendingAutoReactJoin>();
        public int NextAutoReactJoinTimeA { get; set; }
        public int NextAutoReactJoinTimeB { get; set; }

        private readonly Dictionary<AllyDirective, Dictionary<AllyReactionType, int>> allyReactionUsage =
            new Dictionary<AllyDirective, Dictionary<AllyReactionType, int>>();

        /// <summary>
        /// Takes over the definition, a copy of the actor table and the interaction, gives every
        /// living non-player actor its own state machine, and starts the scene before its first step.
        /// </summary>
        public void Initialize(SceneDefinition definition, Dictionary<string, Ped> actors, Interaction interaction)
        {
            Definition = definition;
            Interaction = interaction;
            Actors = actors != null ? new Dictionary<string, Ped>(actors) : new Dictionary<string, Ped>();
            StateMachines.Clear();
            foreach (var pair in Actors)
            {
                Ped ped = pair.Value;
                if (ped == null || !ped.Exists() || ped.IsPlayer)
                    continue;
                StateMachines[pair.Key] = new PedStateMachine(ped, this, StringTable.aGe());
            }
            CurrentStepIndex = -1;
            AbortReason = null;
            IsRunning = true;
        }

        /// <summary>The actor with this id, or null.</summary>
        public Ped GetActor(string actorId)
        {
            return actorId != null && Actors != null && Actors.TryGetValue(actorId, out var ped) ? ped : null;
        }

        /// <summary>The machine with this key, or null.</summary>
        public PedStateMachine GetMachine(string key)
        {
            return key != null && StateMachines.TryGetValue(key, out var machine) ? machine : null;
        }

        /// <summary>
        /// How often each reaction of this directive has been handed out in this scene; the same
        /// table is returned for the same directive, so its caps hold across calls.
        /// </summary>
        public Dictionary<AllyReactionType, int> GetAllyReactionUsageCounts(AllyDirective directive)
        {
            if (directive == null)
                return new Dictionary<AllyReactionType, int>();
            if (!allyReactionUsage.TryGetValue(directive, out var counts))
            {
                counts = new Dictionary<AllyReactionType, int>();
                allyReactionUsage[directive] = counts;
            }
            return counts;
        }
    }

    /// <summary>
    /// An ally who is to get a directive once it can reach its leader; dropped when the step moves on.
    /// </summary>
    public class PendingAllyRecruitment
    {
        public Ally Ally { get; set; }
        public AllyDirective Directive { get; set; }
        public Ped Leader { get; set; }
        /// <summary>The step the directive belongs to.</summary>
        public int StepIndex { get; set; }
    }

    /// <summary>
    /// An ally waiting for its turn to join an auto-react step on its team's side.
    /// </summary>
    public class PendingAutoReactJoin
    {
        public Ally Ally { get; set; }
        public bool IsTeamA { get; set; }
    }
}
