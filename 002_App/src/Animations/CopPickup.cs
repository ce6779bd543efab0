/*
 * Sends the closest free ally or leader of an interaction to pick up a claimed weapon drop, then
 * has that ped pursue the target or follow the interaction. TryStartCopPickup picks the ped
 * through FindNearestPickupPed and IsAvailableForPickup and claims the drop in WeaponDropRegistry.
 * It then drives the ped through a state machine taken from PedStateRegistry or created in the
 * scene context.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractAI;
using InteractEngine.GTA.Fsm;
using StateBase = InteractEngine.GTA.Fsm.StateBase;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Support;
using Interactions;
using AmbulanceStates;

namespace Animations
{
    internal static class CopPickup
    {
        private const int PursueTimeoutMs = 60000;

        /// <summary>
        /// Returns false with no side effects if no ped or no drop is found. If a drop is claimed
        /// but no state machine can be obtained, the claim is released again. A new machine is
        /// stored in the scene context under the ped's handle as text, and an existing entry there
        /// is reused.
        /// </summary>
        internal static bool TryStartCopPickup(Interaction interaction, Ped target, Config config, string tag = "COP_PICKUP", Ped excluded = null)
        {
            if (interaction == null || target == null || !target.Exists()) return false;
            Ped pickupPed = FindNearestPickupPed(interaction, target, excluded);
            if (pickupPed == null) return false;
            Vector3 dropPosition;
            WeaponHash weapon;
            Prop dropProp;
            if (!WeaponDropRegistry.TryClaimNearest(pickupPed, out dropPosition, out weapon, out dropProp)) return false;
            PedStateMachine stateMachine = PedStateRegistry.GetStateMachine(pickupPed);
            SceneContext context = interaction.SceneExecutor?.GetContext();
            if (stateMachine == null && context != null)
            {
                string key = pickupPed.Handle.ToString();
                if (!context.StateMachines.ContainsKey(key)) context.StateMachines[key] = new PedStateMachine(pickupPed, null, nameof(CopPickup));
                stateMachine = context.StateMachines[key];
            }

            if (stateMachine == null)
            {
                WeaponDropRegistry.ReleaseClaim(pickupPed);
                return false;
            }

            StateSearchBody search = StateSearchBody.ForGroundPickup(pickupPed, 9000, dropPosition, weapon, config, true, true, dropProp, 5f, false);
            // Once the pickup finishes, a living target is pursued for up to 60000 ms. Otherwise
            // the ped returns to following the interaction.
            search.OnComplete = delegate
            {
                if (target != null && target.Exists() && !target.IsDead) stateMachine.SetState(new PursueTargetState(pickupPed, PursueTimeoutMs, target, config, null, null, null, false));
                else stateMachine.SetState(new AllyFollowState(pickupPed, 120000, interaction, config, true));
            };
            stateMachine.SetState(search);
            DebugUtils.Log(config, tag + ": sent ped " + pickupPed.Handle + " to sealed bag at " + weapon);
            return true;
        }

        /// <summary>
        /// The ped must be alive, on foot and not the excluded ped, and must have either no current
        /// state or none of the listed states. An AllyFollowState blocks the ped only when it is
        /// marked as a fallback ped.
        /// </summary>
        internal static bool IsAvailableForPickup(Ped ped, Interaction interaction, Ped excluded = null)
        {
            if (ped == null || !ped.Exists() || !ped.IsAlive || ped.IsInVehicle()) return false;
            if (excluded != null && ped.Handle == excluded.Handle) return false;
            StateBase state = PedStateRegistry.GetStateMachine(ped)?.CurrentState;
            if (state == null) return true;
            if (state is CopSearchSuspectState) return false;
            if (state is ArrestState2) return false;
            if (state is ConfrontPedState) return false;
            if (state is ArrestState3) return false;
            if (state is AmbulanceStates.FollowState) return false;
            if (state is CopCuffSimple) return false;
            if (state is StateSearchBody) return false;
            if (state is AllyFollowState follow && follow.IsFallbackPed) return false;
            return true;
        }

        /// <summary>
        /// Allies are checked first, and the leader wins only when strictly closer, so ties go to
        /// the ally. Returns null when nobody is available.
        /// </summary>
        private static Ped FindNearestPickupPed(Interaction interaction, Ped target, Ped excluded = null)
        {
            Ped nearest = null;
            float nearestDistance = float.MaxValue;
            if (interaction.AlliesA != null)
            {
                foreach (Ally ally in interaction.AlliesA)
                {
                    Ped allyPed = ally?.Ped;
                    if (!IsAvailableForPickup(allyPed, interaction, excluded)) continue;
                    float distance = allyPed.Position.DistanceTo(target.Position);
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = allyPed;
                    }
                }
            }

            Ped leader = interaction.LeaderA;
            if (IsAvailableForPickup(leader, interaction, excluded))
            {
                float leaderDistance = leader.Position.DistanceTo(target.Position);
                if (leaderDistance < nearestDistance)
                {
                    nearestDistance = leaderDistance;
                    nearest = leader;
                }
            }

            return nearest;
        }
    }
}
