using System.Drawing;
using ActionDispatch;
using App.Hostage;
using GTA;
using GTA.Native;
using InteractAI.Models;
using InteractV.Configuration;
using InteractV.Models;
using Interactions2;
using FsmState = InteractEngine.GTA.Fsm.StateBase;

namespace InteractV.Runtime
{
    /// <summary>
    /// A ped that reacts on its own in a scene. A forced intent (a scene action type) runs first
    /// for its duration. After that the ped keeps its target in view and answers it through the
    /// speech chains of its behaviour profile, one <see cref="SpeakState"/> turn per think
    /// interval, until it is hurt or the target opens fire: then it fights the target. The state
    /// ends with Duration, or when the ped or its target is gone. Teammates that join later take
    /// over the phase it reacts in.
    /// </summary>
    internal sealed class StateReactiveAI : StateBase
    {
        /// <summary>Think interval of a behaviour intent (the AI library's default).</summary>
        private const int ThinkIntervalMs = 5000;
        private const int SpeakTurnMs = 4000;

        private readonly Ped target;
        private readonly Config config;
        private readonly Interaction interaction;
        private readonly BehaviorProfile profile;
        private readonly string forcedIntent;
        private readonly int forcedDurationMs;

        private FsmState subState;
        private bool forcedDone;
        private bool fighting;
        private int entryHealth;
        private int nextThinkTime;
        private int forcedUntil;

        public StateReactiveAI(Ped ped, int duration, Ped target, Config config, Interaction interaction, BehaviorProfile profile,
            string phase, string forcedIntent, int forcedDurationMs)
            : base(ped, duration)
        {
            this.target = target;
            this.config = config;
            this.interaction = interaction;
            this.profile = profile;
            this.forcedIntent = forcedIntent;
            this.forcedDurationMs = forcedDurationMs;
            CurrentPhase = phase;
            CurrentTarget = target;
        }

        /// <summary>The profile phase this ped reacts in; null when none was given.</summary>
        public string CurrentPhase { get; private set; }

        public override string DisplayName => "Reactive AI";

        public override Color DebugColor => fighting ? Color.Red : Color.Khaki;

        /// <summary>
        /// True while the ped holds off fighting (talking, or running a non-fight intent), so it
        /// is kept out of the fight groups.
        /// </summary>
        public bool IsHoldingOffFight()
        {
            return !IsDone && !fighting;
        }

        /// <summary>
        /// Asks a ped that holds a hostage to execute it, as its reflex when the police close in.
        /// True when the request was taken, i.e. the ped runs a hostage hold now.
        /// </summary>
        public bool RequestHostageReflexExecute()
        {
            HostageState hostage = subState as HostageState;
            if (IsDone || hostage == null || hostage.IsDone)
            {
                return false;
            }
            hostage.RequestResolution(HostageState.ResolutionKind.Execute);
            return true;
        }

        public override void OnEnter()
        {
            if (!IsAlive(Ped))
            {
                IsDone = true;
                return;
            }

            entryHealth = Ped.Health;
            forcedDone = string.IsNullOrEmpty(forcedIntent) || forcedDurationMs <= 0 || !StartForcedIntent();
            nextThinkTime = Game.GameTime;
            Status = forcedDone ? "Watching" : "Intent " + forcedIntent;
        }

        public override void Process()
        {
            if (IsDone)
            {
                return;
            }
            if (!IsAlive(Ped) || Game.GameTime - StartTime > Duration)
            {
                IsDone = true;
                return;
            }

            // The forced intent runs until it is done or its duration is up before the ped reacts
            // on its own.
            if (!forcedDone)
            {
                if (subState != null)
                {
                    subState.Process();
                    if (!subState.IsDone && Game.GameTime < forcedUntil)
                    {
                        return;
                    }
                    EndSubState();
                }
                forcedDone = true;
                nextThinkTime = Game.GameTime;
            }

            if (!IsAlive(target))
            {
                Status = "Target gone";
                IsDone = true;
                return;
            }

            if (!fighting && IsProvoked())
            {
                if (subState != null)
                {
                    EndSubState();
                }
                fighting = true;
                BlockPermanentEventsForState();
                Ped.Task.Combat(target);
                Status = "Fighting";
                return;
            }

            if (subState != null)
            {
                subState.Process();
                if (!subState.IsDone)
                {
                    return;
                }
                EndSubState();
            }

            if (fighting || Game.GameTime < nextThinkTime)
            {
                return;
            }

            nextThinkTime = Game.GameTime + ThinkIntervalMs;
            subState = new SpeakState(Ped, SpeakTurnMs, target, config, interaction, profile, IsTeamA());
            subState.OnEnter();
            Status = "Talking";
        }

        public override void OnExit()
        {
            if (subState != null)
            {
                EndSubState();
            }
        }

        /// <summary>
        /// Builds the forced intent as a scene action of that type for the forced duration. False
        /// when there is no running scene or no state for the type.
        /// </summary>
        private bool StartForcedIntent()
        {
            SceneContext scene = interaction?.SceneExecutor?.Context;
            if (scene == null)
            {
                return false;
            }

            ActorAction action = new ActorAction { Type = forcedIntent.ToUpperInvariant() };
            StepDefinition step = new StepDefinition { Name = StepName, Type = action.Type, Duration = forcedDurationMs };
            FsmState state = StateFactory.CreateState(Ped, target, action, step, scene, config, interaction.InteractionName, forcedDurationMs);
            if (state == null || state is StateReactiveAI)
            {
                return false;
            }
            subState = state;
            subState.StepName = StepName;
            forcedUntil = Game.GameTime + forcedDurationMs;
            subState.OnEnter();
            return true;
        }

        private void EndSubState()
        {
            FsmState ended = subState;
            subState = null;
            ended.ExitState();
        }

        /// <summary>Hurt since the state began, the target shooting, or the player target aiming at the ped.</summary>
        private bool IsProvoked()
        {
            if (Ped.Health < entryHealth)
            {
                return true;
            }
            if (Function.Call<bool>(Hash.IS_PED_SHOOTING, target.Handle))
            {
                return true;
            }
            return target.IsPlayer && Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY, Game.Player.Handle, Ped.Handle);
        }

        private bool IsTeamA()
        {
            if (interaction == null)
            {
                return true;
            }
            if (interaction.LeaderA != null && interaction.LeaderA.Handle == Ped.Handle)
            {
                return true;
            }
            return interaction.AlliesA.Exists(a => a != null && a.Ped != null && a.Ped.Handle == Ped.Handle);
        }

        private static bool IsAlive(Ped ped)
        {
            return ped != null && ped.Exists() && !ped.IsDead;
        }
    }
}
