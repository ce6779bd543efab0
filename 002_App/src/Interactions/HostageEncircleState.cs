/*
 * Places several peds on an evenly spaced ring around a hostage, then has one of them chosen as
 * the taker once the ring has settled. Each instance adds its ped to the interaction's shared
 * HostageEncirclers list in OnEnter. The ped's index in that list picks its slot, and every
 * instance recomputes slots from the same list on each Process call. A ped that is out of its slot
 * walks there. A ped in its slot runs a BystanderReaction or CombatTask sub-state against a nearby
 * defender or against the hostage. The state ends when the stored victim handle no longer matches
 * or this ped is stored as taker. OnExit unregisters the ped.
 */
using System;
using System.Drawing;
using App.Hostage;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Interactions2;
using Localization;
using Support;

namespace Interactions
{
    internal class HostageEncircleState : StateBase
    {
        private readonly Ped victim;
        private readonly Interaction interaction;
        private readonly Config config;
        /// <summary>
        /// True when IsHandleTeamA rejects the hostage, and also false when there is no
        /// interaction; FindNearestDefender uses it to pick the hostage's side.
        /// </summary>
        private readonly bool victimIsTeamB;
        private StateBase subState;
        /// <summary>
        /// Handle the current sub-state targets, 0 when there is none; a new target rebuilds the
        /// sub-state.
        /// </summary>
        private int subStateTargetHandle;
        /// <summary>
        /// Game time before which the walk task is not reissued.
        /// </summary>
        private int nextMoveTime;
        /// <summary>
        /// Set in OnEnter; OnExit removes the ped from the shared list only when it is true.
        /// </summary>
        private bool registered;
        private const float RingRadius = 2f;
        private const float SlotTolerance = 0.7f;
        private const float SettledSpeed = 0.6f;
        /// <summary>
        /// Defenders are searched for around the hostage, not around this ped.
        /// </summary>
        private const float DefenderSearchRadius = 3.6f;
        private const float EngageDistance = 1.3f;
        private const int MinEncirclers = 2;
        private const int MoveReissueIntervalMs = 500;

        public override string DisplayName => StringTable.GetString12225();
        public override Color DebugColor => Color.Gold;

        public HostageEncircleState(Ped ped, int duration, Ped hostage, Interaction activeInteraction, Config settings) : base(ped, duration)
        {
            victim = hostage;
            interaction = activeInteraction;
            config = settings;
            victimIsTeamB = activeInteraction != null && !activeInteraction.IsHandleTeamA(hostage.Handle);
        }

        public override void OnEnter()
        {
            BlockPermanentEventsForState();
            // The handle is added only if absent, so a ped holds a single slot.
            if (interaction != null && !interaction.HostageEncirclers.Contains(Ped.Handle))
            {
                interaction.HostageEncirclers.Add(Ped.Handle);
            }
            registered = true;
            DebugUtils.Log(config, string.Format(StringTable.GetString12226(), Ped.Handle, victim?.Handle ?? 0) + string.Format(StringTable.GetString12227(), interaction?.HostageEncirclers.Count ?? 0));
        }

        public override void Process()
        {
            // A missing, dead or ragdolling hostage ends the encircle for this ped.
            if (victim == null || !victim.Exists() || victim.IsDead || Function.Call<bool>(Hash.IS_PED_RAGDOLL, victim.Handle))
            {
                StopSubState();
                Status = StringTable.GetString12228();
                IsDone = true;
                return;
            }

            // A different victim stored on the interaction means this ring is no longer current.
            if (interaction == null || interaction.HostageEncircleVictimHandle != victim.Handle)
            {
                StopSubState();
                Status = StringTable.GetString12229();
                IsDone = true;
                return;
            }

            // The ped chosen as taker leaves the encircle state, while the others keep their
            // slots.
            if (interaction.HostageEncircleTakerHandle == Ped.Handle)
            {
                StopSubState();
                Status = StringTable.GetString12230();
                IsDone = true;
                return;
            }

            // The count is at least 1 and a missing entry falls back to slot 0, so a slot can
            // always be computed; slots shift whenever the list grows or shrinks, since both index
            // and count change.
            int encirclerCount = Math.Max(1, interaction.HostageEncirclers.Count);
            int slotIndex = interaction.HostageEncirclers.IndexOf(Ped.Handle);
            if (slotIndex < 0)
            {
                slotIndex = 0;
            }

            Vector3 slot = GetSlotPosition(slotIndex, encirclerCount, victim.Position);
            float distanceToSlot = Ped.Position.DistanceTo(slot);
            if (distanceToSlot > SlotTolerance)
            {
                // Any sub-state is dropped while walking, and the nav-mesh task is reissued at
                // most every 500 ms instead of on every call.
                StopSubState();
                if (Game.GameTime >= nextMoveTime)
                {
                    nextMoveTime = Game.GameTime + MoveReissueIntervalMs;
                    // The final heading passed to the walk task faces the hostage.
                    float heading = HeadingTowards(Ped.Position, victim.Position);
                    Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle, slot.X, slot.Y, slot.Z, 1.6f, -1, 0.35f, true, heading);
                }
                Status = string.Format(StringTable.GetString12231(), distanceToSlot);
                return;
            }

            UpdateEngagement();

            // Only a ped that sees a formed ring with no taker yet makes the pick; the stored
            // handle stops further picks.
            if (interaction.HostageEncircleTakerHandle == 0 && IsRingFormed())
            {
                Ped taker = PickTaker();
                if (taker != null && taker.Exists())
                {
                    interaction.HostageEncircleTakerHandle = taker.Handle;
                    DebugUtils.Log(config, string.Format(StringTable.GetString12232(), encirclerCount, taker.Handle) + StringTable.GetString12233());
                }
            }

            Status = StringTable.GetString12234();
        }

        private void UpdateEngagement()
        {
            Ped defender = FindNearestDefender();
            int defenderHandle = defender != null ? defender.Handle : 0;
            // A close-up reaction is used only when the defender is within 1.3 m and no other
            // encircler is closer, so one ped takes each defender up close.
            bool engageDefender = defender != null && Ped.Position.DistanceTo(defender.Position) <= EngageDistance && IsClosestEncircler(defender);

            if (engageDefender)
            {
                // The sub-state is rebuilt only when its type or target changes; otherwise the
                // existing one keeps running.
                if (!(subState is BystanderReaction) || subStateTargetHandle != defenderHandle)
                {
                    StopSubState();
                    subState = new BystanderReaction(Ped, 0, defender, config, false);
                    subState.OnEnter();
                    subStateTargetHandle = defenderHandle;
                }
            }
            else
            {
                // With no defender, the combat sub-state targets the hostage itself.
                Ped focus = defender ?? victim;
                int focusHandle = focus != null ? focus.Handle : 0;
                if (!(subState is CombatTask) || subStateTargetHandle != focusHandle)
                {
                    StopSubState();
                    ActorAction action = new ActorAction { Type = StringTable.CombatActionType() };
                    action.Parameters[StringTable.CombatActionParameterKey()] = StringTable.CombatActionParameterValue();
                    subState = new CombatTask(Ped, 0, focus, config, action, interaction);
                    subState.OnEnter();
                    subStateTargetHandle = focusHandle;
                }
            }

            if (subState != null)
            {
                subState.Process();
                // A finished sub-state is cleared here; the next call finds none and builds a
                // fresh one.
                if (subState.IsDone)
                {
                    StopSubState();
                }
            }
        }

        private void StopSubState()
        {
            if (subState != null)
            {
                // ExitState runs the sub-state's exit logic before it is dropped; the reset handle
                // forces the next engagement pass to rebuild.
                subState.ExitState();
                subState = null;
            }
            subStateTargetHandle = 0;
        }

        private Ped FindNearestDefender()
        {
            // Returns the living ped closest to the hostage within 3.6 m that is on the hostage's
            // side by IsHandleTeamA, leaving out the hostage, the player and all encirclers; null
            // if there is none.
            Ped player = Game.Player != null ? Game.Player.Character : null;
            Ped nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (Ped candidate in PedQuery.GetNearbyPeds(victim.Position, DefenderSearchRadius))
            {
                if (candidate == null || !candidate.Exists() || candidate.IsDead || candidate.Handle == victim.Handle)
                {
                    continue;
                }
                if (player != null && candidate.Handle == player.Handle)
                {
                    continue;
                }
                // With victimIsTeamB true, team-A peds are skipped; with it false, peds outside
                // team A are skipped, so only the hostage's side remains.
                if (interaction.HostageEncirclers.Contains(candidate.Handle) || interaction.IsHandleTeamA(candidate.Handle) == victimIsTeamB)
                {
                    continue;
                }

                float distance = candidate.Position.DistanceTo(victim.Position);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = candidate;
                }
            }
            return nearest;
        }

        private bool IsClosestEncircler(Ped target)
        {
            // True unless another living encircler is strictly closer to the target, so at equal
            // distances both count as closest.
            float ownDistance = Ped.Position.DistanceTo(target.Position);
            foreach (int handle in interaction.HostageEncirclers)
            {
                if (handle == Ped.Handle)
                {
                    continue;
                }
                Ped other = Entity.FromHandle(handle) as Ped;
                if (other != null && other.Exists() && !other.IsDead && other.Position.DistanceTo(target.Position) < ownDistance)
                {
                    return false;
                }
            }
            return true;
        }

        private bool IsRingFormed()
        {
            // The ring counts as formed only with at least 2 encirclers, each alive, within 1.05 m
            // of its slot and no faster than 0.6; the first failure returns false.
            int count = interaction.HostageEncirclers.Count;
            if (count < MinEncirclers)
            {
                return false;
            }

            for (int i = 0; i < count; i++)
            {
                Ped encircler = Entity.FromHandle(interaction.HostageEncirclers[i]) as Ped;
                if (encircler == null || !encircler.Exists() || encircler.IsDead)
                {
                    return false;
                }

                Vector3 slot = GetSlotPosition(i, count, victim.Position);
                if (encircler.Position.DistanceTo(slot) > 1.05f)
                {
                    return false;
                }

                if (encircler.Velocity.Length() > SettledSpeed)
                {
                    return false;
                }
            }
            return true;
        }

        private Ped PickTaker()
        {
            // The hostage's facing is flattened onto the ground plane, and normalizing is skipped
            // for a near-zero vector.
            Vector3 forward = victim.ForwardVector;
            forward.Z = 0f;
            if (forward.Length() > 0.001f)
            {
                forward.Normalize();
            }

            Ped best = null;
            float bestScore = float.MaxValue;
            foreach (int handle in interaction.HostageEncirclers)
            {
                Ped encircler = Entity.FromHandle(handle) as Ped;
                if (encircler == null || !encircler.Exists() || encircler.IsDead)
                {
                    continue;
                }

                Vector3 direction = encircler.Position - victim.Position;
                direction.Z = 0f;
                float distance = direction.Length();
                if (distance > 0.001f)
                {
                    direction.Normalize();
                }

                // Prefer the encircler standing behind the hostage
                float score = Vector3.Dot(forward, direction) + distance * 0.05f;
                // The dot product is 1 in front of the hostage and -1 behind it; a ped 2 m behind
                // scores -1 + 0.1 = -0.9 and one 2 m in front scores 1.1, and the lowest score
                // wins.
                if (score < bestScore)
                {
                    bestScore = score;
                    best = encircler;
                }
            }
            return best;
        }

        private Vector3 GetSlotPosition(int index, int count, Vector3 center)
        {
            // Slot i sits at angle 2πi/count on a 2 m circle at the center's height; with 4 peds,
            // slot 0 is offset +2 on X and slot 1 is offset +2 on Y.
            float angle = (float)(Math.PI * 2.0 * index / Math.Max(1, count));
            return center + new Vector3((float)Math.Cos(angle) * RingRadius, (float)Math.Sin(angle) * RingRadius, 0f);
        }

        private static float HeadingTowards(Vector3 from, Vector3 to)
        {
            return Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, to.X - from.X, to.Y - from.Y);
        }

        public override void OnExit()
        {
            StopSubState();
            // Unregisters only if OnEnter ran, and clears the shared victim handle once the list
            // is empty and no taker was chosen.
            if (registered && interaction != null)
            {
                interaction.HostageEncirclers.Remove(Ped.Handle);
                if (interaction.HostageEncirclers.Count == 0 && interaction.HostageEncircleTakerHandle == 0)
                {
                    interaction.HostageEncircleVictimHandle = 0;
                }
            }
            registered = false;
        }
    }
}
