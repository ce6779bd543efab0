/*
 * Puts allies that join a scene into reactive combat, a follow state or a directed reaction.
 * ActivateAllyReaction equips the ally from its team's gang loadout and makes sure it has a state
 * machine keyed by ped handle. It then queues the ally for the auto-react step, hands it to the
 * first matching ally directive, or gives it a follow state. The queue is drained by
 * ProcessPendingJoins, which must be called repeatedly. Each call admits at most one ally per
 * team, the nearest with line of sight to its leader, and starts reactive combat for it. Per-team
 * join timers live in the scene context, while the leader-cue cooldown is held on this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using InteractAI.Models;
using InteractV.Constants;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Interactions;
using Interactions2;
using Support;

namespace ActionDispatch
{
    /// <summary>
    /// Brings allies that join a scene into combat, follow or directed reactions.
    /// </summary>
    internal sealed class AllyReactionController
    {
        /// <summary>
        /// One generator shared by every instance; it only adds random spacing between auto-react
        /// joins.
        /// </summary>
        private static readonly Random random = new Random();

        private readonly Config config;
        private readonly Func<SceneContext> contextProvider;
        /// <summary>
        /// Game time before which no new leader cue is triggered. It starts at 0, so the first cue
        /// fires at once, and then it is set 10000 ms ahead after each cue.
        /// </summary>
        private int nextCueTime;

        public AllyReactionController(Config config, Func<SceneContext> contextProvider)
        {
            this.config = config;
            this.contextProvider = contextProvider ?? throw new ArgumentNullException(nameof(contextProvider));
        }

        /// <summary>
        /// The provider is called on every access and nothing is cached, so each read returns
        /// whatever scene context the provider gives at that moment.
        /// </summary>
        private SceneContext Context
        {
            get { return contextProvider(); }
        }

        public void ProcessPendingJoins()
        {
            List<PendingAutoReactJoin> pending = Context.PendingAutoReactJoins;
            if (pending.Count == 0)
                return;

            // Dropping joins whose ped is null, gone or dead first lets JoinNearestPending and
            // StartReactiveCombat dereference join.Ally.Ped without further checks.
            pending.RemoveAll(j => j.Ally?.Ped == null || !j.Ally.Ped.Exists() || j.Ally.Ped.IsDead);
            if (pending.Count == 0)
                return;

            StepDefinition step = Context.CurrentStepIndex >= 0 && Context.CurrentStepIndex < Context.Definition.Steps.Count
                ? Context.Definition.Steps[Context.CurrentStepIndex]
                : null;
            // If the scene is not on an auto-react step, or the step index is out of range, all
            // queued joins are discarded rather than kept for a later step.
            if (step == null || step.Type != InteractConstants.STEP_TYPE_AUTO_REACT)
            {
                pending.Clear();
                return;
            }

            // Team A is handled before team B, but each team has its own timer, so both can admit
            // one ally in the same call.
            JoinNearestPending(pending, true);
            JoinNearestPending(pending, false);
        }

        /// <summary>
        /// Waits for the team's join timer and a living leader. Allies in vehicles and allies
        /// without clear line of sight to the leader are skipped. The comparison is strict, so on
        /// equal distances the first join found wins.
        /// </summary>
        private void JoinNearestPending(List<PendingAutoReactJoin> pending, bool isTeamA)
        {
            int nextJoinTime = isTeamA ? Context.NextAutoReactJoinTimeA : Context.NextAutoReactJoinTimeB;
            if (Game.GameTime < nextJoinTime)
                return;

            Interaction interaction = Context.Interaction;
            Ped leader = isTeamA ? interaction?.LeaderA : interaction?.LeaderB;
            if (leader == null || !leader.Exists() || leader.IsDead)
                return;

            PendingAutoReactJoin nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (PendingAutoReactJoin join in pending)
            {
                if (join.IsTeamA != isTeamA || join.Ally.Ped.IsInVehicle())
                    continue;

                float distance = join.Ally.Ped.Position.DistanceTo(leader.Position);
                // The distance test is evaluated first, so the line-of-sight native only runs for
                // candidates closer than the best found so far.
                if (distance < nearestDistance &&
                    Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, join.Ally.Ped.Handle, leader.Handle, 17))
                {
                    nearest = join;
                    nearestDistance = distance;
                }
            }

            if (nearest == null)
                return;

            // The join is removed before combat starts, so it cannot be picked again even if
            // StartReactiveCombat returns early.
            pending.Remove(nearest);
            StartReactiveCombat(nearest.Ally, isTeamA);

            // Next(0, 2001) gives 0 to 2000, so joins are spaced 2000 to 4000 ms apart; a roll of
            // 1500 delays the team's next join by 3500 ms.
            int delay = 2000 + random.Next(0, 2001);
            if (isTeamA)
                Context.NextAutoReactJoinTimeA = Game.GameTime + delay;
            else
                Context.NextAutoReactJoinTimeB = Game.GameTime + delay;
        }

        /// <summary>
        /// Reads the current step without a bounds check, so it relies on the caller having already
        /// confirmed that the step is in range, as ProcessPendingJoins does.
        /// </summary>
        private void StartReactiveCombat(Ally ally, bool isTeamA)
        {
            if (ally?.Ped == null || !ally.Ped.Exists())
                return;

            Interaction interaction = Context.Interaction;
            if (interaction == null)
                return;

            string key = ally.Ped.Handle.ToString();
            if (!Context.StateMachines.ContainsKey(key))
                Context.StateMachines[key] = new PedStateMachine(ally.Ped, Context, InteractConstants.ACTOR_ROLE_ALLY);

            PedStateMachine machine = Context.StateMachines[key];
            StepDefinition step = Context.Definition.Steps[Context.CurrentStepIndex];

            string phase = null;
            string profileName = null;
            // On each pass profileName is overwritten with that action's profile parameter, and
            // phase is taken from that actor's machine if it is in StateReactiveAI. The loop stops
            // at the first non-empty profile name, so phase can only come from actors up to and
            // including that one.
            foreach (KeyValuePair<string, ActorAction> kv in step.ActorActions)
            {
                profileName = kv.Value.GetParam(InteractConstants.PARAM_BEHAVIOR_PROFILE, InteractConstants.DEFAULT_BEHAVIOR_PROFILE);
                StateReactiveAI reactive = Context.GetMachine(kv.Key)?.CurrentState as StateReactiveAI;
                if (reactive != null)
                    phase = reactive.CurrentPhase;

                if (!string.IsNullOrEmpty(profileName))
                    break;
            }

            // Inherit the combat phase from a teammate that is already reacting.
            if (string.IsNullOrEmpty(phase))
            {
                foreach (Ally teammate in isTeamA ? interaction.AlliesA : interaction.AlliesB)
                {
                    if (teammate.Ped == ally.Ped)
                        continue;

                    PedStateMachine teammateMachine;
                    if (Context.StateMachines.TryGetValue(teammate.Ped.Handle.ToString(), out teammateMachine))
                    {
                        StateReactiveAI reactive = teammateMachine.CurrentState as StateReactiveAI;
                        if (reactive != null)
                        {
                            phase = reactive.CurrentPhase;
                            break;
                        }
                    }
                }
            }

            // With no profile name the reactive state gets a null profile.
            BehaviorProfile profile = !string.IsNullOrEmpty(profileName) ? BehaviorProfileLoader.GetCached(profileName) : null;
            Ped opponent = isTeamA ? interaction.LeaderB : interaction.LeaderA;
            // The combat lasts for what remains of the step, with a floor of 5000 ms. For example,
            // a 30000 ms step started 27000 ms ago leaves 3000, which is raised to 5000.
            int duration = Math.Max(5000, step.Duration - (Game.GameTime - Context.StepStartTime));

            machine.SetState(new StateReactiveAI(ally.Ped, duration, opponent, config, interaction, profile, phase, null, 0));
            GangBlips.UpdateAllyBlip(ally, isTeamA, config);
        }

        /// <summary>
        /// The two leaders are never handled here. Their handles are compared, and a match only
        /// logs and returns.
        /// </summary>
        public void ActivateAllyReaction(Ally ally, bool isTeamA)
        {
            if (ally?.Ped == null || !ally.Ped.Exists() || Context == null)
                return;

            Interaction interaction = Context.Interaction;
            if (interaction != null &&
                (ally.Ped.Handle == interaction.LeaderA?.Handle || ally.Ped.Handle == interaction.LeaderB?.Handle))
            {
                DebugUtils.Log(config, string.Format(InteractConstants.LOG_LEADER_REACTION_SKIPPED, ally.Ped.Handle));
                return;
            }

            // The loadout is looked up by the gang name of the ally's team. A loadout whose group
            // type is neither law nor gang still gets combat stats, just no extra attribute set.
            GangProfile loadout = null;
            GangProfile found;
            if (interaction != null && config?.GangLoadouts != null &&
                config.GangLoadouts.TryGetValue(isTeamA ? interaction.GangA : interaction.GangB, out found))
            {
                loadout = found;
            }

            if (loadout != null)
            {
                if (string.Equals(loadout.GroupType, InteractConstants.GROUP_TYPE_LAW, StringComparison.OrdinalIgnoreCase))
                    PedUtils.ApplyLawCombatAttributes(ally.Ped);
                else if (string.Equals(loadout.GroupType, InteractConstants.GROUP_TYPE_GANG, StringComparison.OrdinalIgnoreCase))
                    InteractV.InteractVScript.ApplyGangCombatAttributes(ally.Ped);

                PedUtils.ApplyCombatStats(ally.Ped, loadout);
            }

            string key = ally.Ped.Handle.ToString();
            // The machine is created before the vehicle check, so allies still in vehicles already
            // have one when they later get a state.
            if (!Context.StateMachines.ContainsKey(key))
                Context.StateMachines[key] = new PedStateMachine(ally.Ped, Context, InteractConstants.ACTOR_ROLE_ALLY);

            // Allies in vehicles get no state or queue entry here; they only receive a loadout and
            // a machine.
            if (ally.Ped.IsInVehicle())
                return;

            PedStateMachine machine = Context.StateMachines[key];
            StepDefinition step = Context.Definition.Steps[Context.CurrentStepIndex];

            if (step.Type == InteractConstants.STEP_TYPE_AUTO_REACT)
            {
                // Queue entries are deduplicated by ped handle, so a repeated activation neither
                // queues the ally twice nor replays the look-at and cue.
                if (Context.PendingAutoReactJoins.Any(j => j.Ally?.Ped != null && j.Ally.Ped.Handle == ally.Ped.Handle))
                    return;

                Context.PendingAutoReactJoins.Add(new PendingAutoReactJoin { Ally = ally, IsTeamA = isTeamA });

                Ped leader = isTeamA ? interaction?.LeaderA : interaction?.LeaderB;
                if (leader != null && leader.Exists())
                {
                    Function.Call(Hash.TASK_LOOK_AT_ENTITY, ally.Ped.Handle, leader.Handle, 4000, 2048, 3);
                    // The cooldown is shared by both teams on this instance, so at most one leader
                    // cue fires every 10000 ms no matter how many allies join.
                    if (Game.GameTime >= nextCueTime)
                    {
                        nextCueTime = Game.GameTime + 10000;
                        PedQuery.TriggerCue(108, leader, 9000);
                    }
                }
                return;
            }

            if (step.AllyDirectives != null && step.AllyDirectives.Count > 0)
            {
                string team = isTeamA ? InteractConstants.ACTOR_LEADER_A : InteractConstants.ACTOR_LEADER_B;
                // Only the first directive for the ally's team that has options is used. The
                // method returns after TryReact regardless of its outcome, so no follow state is
                // applied afterwards.
                foreach (AllyDirective directive in step.AllyDirectives)
                {
                    if (directive.Team == team && directive.Options != null && directive.Options.Count > 0)
                    {
                        AllyDirector.TryReact(ally, directive, Context, config);
                        return;
                    }
                }
            }

            if (interaction != null)
            {
                int duration = 15000;
                StateBase state = null;

                GangProfile teamAProfile;
                GangProfile teamALoadout = config?.GangLoadouts != null && config.GangLoadouts.TryGetValue(interaction.GangA, out teamAProfile) ? teamAProfile : null;
                string teamAGroupType = teamALoadout?.GroupType;

                // Team A's group type decides the branch for both teams. When A is law, team A
                // allies use AllyFollowState, and everyone else follows LeaderB with LeaderA as
                // the opponent.
                if (teamAGroupType == InteractConstants.GROUP_TYPE_LAW)
                {
                    if (isTeamA && ally.Ped != interaction.LeaderA)
                        state = new AllyFollowState(ally.Ped, duration, interaction, config, false);
                    else
                        state = new FollowTargetState(ally.Ped, duration, interaction.LeaderB, interaction.LeaderA, config);
                }
                else
                {
                    // In every other case an ally follows its own leader and treats the other
                    // leader as the opponent.
                    Ped followTarget = isTeamA ? interaction.LeaderA : interaction.LeaderB;
                    Ped opponent = isTeamA ? interaction.LeaderB : interaction.LeaderA;
                    state = new FollowTargetState(ally.Ped, duration, followTarget, opponent, config);
                }

                if (state != null)
                {
                    machine.SetState(state);
                    GangBlips.UpdateAllyBlip(ally, isTeamA, config);
                }
            }
        }
    }
}
