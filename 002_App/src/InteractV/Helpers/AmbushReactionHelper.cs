/*
 * Sets up reactions for the peds around an attack on a gang. TriggerReactions scans a 60 m radius
 * around the scene once and sorts each eligible ped into a member of the target gang or a
 * bystander. Each chosen ped gets its own PedStateMachine with a fight, flee or follow state aimed
 * at the attacker. Those machines live in _activeStates: Update must run every tick to drive them
 * and to release each ped when its state ends, and Cleanup releases every ped still held.
 */
using System;
using System.Collections.Generic;
using App.Hostage;
using GTA;
using GTA.Math;
using InteractEngine.GTA.Fsm;
using StateBase = InteractEngine.GTA.Fsm.StateBase;
using InteractV;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace InteractV.Helpers
{
    /// <summary>
    /// Dispara la reacción de los peds cercanos cuando una banda es atacada.
    /// Los miembros de la banda eligen según los pesos de su perfil
    /// (pelea/huida/cobertura); los civiles reaccionan con cierta probabilidad.
    /// </summary>
    public class AmbushReactionHelper
    {
        private const float NearbyReactionRadius = 60f;
        private const int SupportCheckDurationMs = 15000;
        private const int ForeignReactionChancePercent = 15;
        private const int ForeignManouverChancePercent = 35;

        /// <summary>
        /// Running state machines. The two Setup methods fill this list, and Update and Cleanup
        /// drain it.
        /// </summary>
        private readonly List<PedStateMachine> _activeStates = new List<PedStateMachine>();
        /// <summary>
        /// Handles of peds already given a reaction, so a ped that appears twice in the query
        /// result gets only one state machine.
        /// </summary>
        private readonly HashSet<int> _processedPeds = new HashSet<int>();
        private readonly Random _random = new Random();

        /// <summary>
        /// Set on the first accepted call and never cleared in this class, not even by Cleanup, so
        /// each instance does its scan at most once.
        /// </summary>
        private bool _triggered;

        public void TriggerReactions(Config config, GangId targetGang, Ped attacker, Vector3 scenePos)
        {
            // A call for GangId.None returns before _triggered is set, so a later call with a real
            // gang still runs.
            if (_triggered || targetGang == GangId.None)
            {
                return;
            }
            _triggered = true;

            Ped[] nearbyPeds = PedQuery.GetAllPeds(scenePos, NearbyReactionRadius);
            if (nearbyPeds == null)
            {
                return;
            }

            foreach (Ped ped in nearbyPeds)
            {
                // Players, missing or dead peds, peds in vehicles, security guards and handles
                // already processed get no reaction.
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer ||
                    ped.IsInVehicle() || _processedPeds.Contains(ped.Handle) ||
                    PedQuery.IsPedSecurity(ped, PedQuery.scenarioSecurityGuard))
                {
                    continue;
                }

                GangId pedGang = PedQuery.GetPedGang(config, ped);

                if (pedGang == targetGang)
                {
                    SetupGangMemberReaction(config, ped, attacker);
                    _processedPeds.Add(ped.Handle);
                    continue;
                }

                // Peds of any other gang fail both checks and are left untouched. Unaffiliated
                // peds are treated as civilians.
                if (pedGang == GangId.None || pedGang == GangId.Civil)
                {
                    SetupCivilReaction(config, ped, attacker);
                    _processedPeds.Add(ped.Handle);
                }
            }
        }

        /// <summary>
        /// Gang member near the scene: picks fight, flee or cover by the
        /// weights of its gang profile.
        /// </summary>
        private void SetupGangMemberReaction(Config config, Ped ped, Ped attacker)
        {
            GangProfile profile = PedQuery.GetGangProfile(config, ped);
            // Each weight is floored at 0.01, so the total is never zero and every branch stays
            // reachable. Without a profile the defaults 0.4, 0.4 and 0.2 sum to 1.0.
            float fightWeight = Math.Max(0.01f, profile?.AmbushFightWeight ?? 0.4f);
            float fleeWeight = Math.Max(0.01f, profile?.AmbushFleeWeight ?? 0.4f);
            float takeCoverWeight = Math.Max(0.01f, profile?.AmbushCoverWeight ?? 0.2f);

            float totalWeight = fightWeight + fleeWeight + takeCoverWeight;
            // The roll is uniform in [0, total). With the defaults, 0.3 fights, 0.65 flees (0.4 ≤
            // roll < 0.8) and 0.9 takes the third branch.
            float roll = (float)_random.NextDouble() * totalWeight;

            StateBase nextState;
            if (roll < fightWeight)
            {
                nextState = new ArmedCombatState(ped, SupportCheckDurationMs, attacker, new ActorAction(), config, null);
            }
            else if (roll < fightWeight + fleeWeight)
            {
                nextState = new FleeState(ped, SupportCheckDurationMs, attacker, config);
            }
            else
            {
                // The third weight is cover: FollowTargetState seeks cover from the attacker.
                nextState = new FollowTargetState(ped, SupportCheckDurationMs, attacker);
            }

            // The timed state is handed to a fresh machine through SetState, and Update ticks that
            // machine from then on.
            PedStateMachine stateMachine = new PedStateMachine(
                ped, null, StringTable.AmbushReactionContext());
            stateMachine.SetState(nextState);
            _activeStates.Add(stateMachine);
        }

        /// <summary>
        /// Bystander near the scene: 15 % follow the attacker, 35 % flee.
        /// Otherwise no reaction.
        /// </summary>
        private void SetupCivilReaction(Config config, Ped ped, Ped attacker)
        {
            // A roll of 0–14 follows, 15–49 flees and 50–99 returns without a machine. The caller
            // still marks that handle as processed.
            int roll = _random.Next(100);

            StateBase nextState;
            if (roll < ForeignReactionChancePercent)
            {
                nextState = new FollowTargetState(ped, SupportCheckDurationMs, attacker);
            }
            else if (roll < ForeignReactionChancePercent + ForeignManouverChancePercent)
            {
                nextState = new FleeState(ped, SupportCheckDurationMs, attacker, config);
            }
            else
            {
                return;
            }

            PedStateMachine stateMachine = new PedStateMachine(
                ped, null, StringTable.AmbushReactionContext());
            stateMachine.SetState(nextState);
            _activeStates.Add(stateMachine);
        }

        public void Update()
        {
            // Iterating backwards means RemoveAt(i) never shifts entries that are still to be
            // visited.
            for (int i = _activeStates.Count - 1; i >= 0; i--)
            {
                PedStateMachine smState = _activeStates[i];

                // A finished state gives its ped back to the game before removal. When the state
                // is null, the ped cannot be reached and the machine is only dropped from the
                // list.
                if (smState.CurrentState == null || smState.CurrentState.IsDone)
                {
                    Ped ped = smState.CurrentState?.Ped;
                    if (ped != null && ped.Exists() && !ped.IsDead)
                    {
                        ped.BlockPermanentEvents = false;
                        ped.MarkAsNoLongerNeeded();
                    }
                    _activeStates.RemoveAt(i);
                    continue;
                }

                smState.Update(DebugUtils.IsActive);
            }
        }

        public void Cleanup()
        {
            // Same release as in Update, but applied to every remaining machine, finished or not,
            // before the list is emptied.
            foreach (PedStateMachine smState in _activeStates)
            {
                Ped ped = smState.CurrentState?.Ped;
                if (ped != null && ped.Exists() && !ped.IsDead)
                {
                    ped.BlockPermanentEvents = false;
                    ped.MarkAsNoLongerNeeded();
                }
            }
            _activeStates.Clear();
        }
    }
}
