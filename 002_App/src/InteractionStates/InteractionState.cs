/*
 * Drives one ped toward a target ped in one of two stances. For Confront, it calls
 * PedUtils.EquipWeapon if the ped's current weapon is Unarmed and then tasks the ped to aim at the
 * target. For Approach, it keeps closing on the target through a TargetPursuit. The state is bound
 * to the InteractionTracker generation it was built with, and it sets IsDone once the tracker
 * moves to a newer generation, goes inactive, is marked triggered, or either ped is missing or
 * dead. OnEnter sets up tasks once, Process re-checks and refreshes Status every tick, and OnExit
 * releases pursuit tasks.
 */
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;
using System;
using System.Drawing;

namespace InteractionStates
{
    internal sealed class InteractionState : StateBase
    {
        private readonly Interaction _interaction;
        private readonly InteractionTracker _tracker;
        /// <summary>
        /// Tracker generation at the time this state was built; Process ends the state as soon as
        /// the tracker's current generation differs from it.
        /// </summary>
        private readonly int _generation;
        private readonly Preset _stance;

        private readonly Ped _target;
        private readonly Config _config;
        private readonly TargetPursuit _pursuit;

        public int Generation() => _generation;
        public Preset Stance() => _stance;
        public override string DisplayName => _stance != Preset.Confront
            ? StringTable.InteractionStateApproachName()
            : StringTable.InteractionStateConfrontName();
        public override Color DebugColor => _stance != Preset.Confront ? Color.LightYellow : Color.Orange;

        public InteractionState(Ped ped, Ped target, Interaction interaction, InteractionTracker tracker, int generation, Preset stance, Config config) : base(ped, 0)
        {
            _target = target;
            _interaction = interaction;
            _tracker = tracker;
            _generation = generation;
            _stance = stance;
            _config = config;
            _pursuit = new TargetPursuit(target, false);
        }
        public override void OnEnter()
        {
            // A missing ped, missing target or null tracker finishes the state before any event
            // blocking or task is applied.
            if (!IsPedUsable(Ped) || !IsPedUsable(_target) || _tracker == null)
            {
                IsDone = true;
                return;
            }

            base.BlockPermanentEventsForState();
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            // Confront returns early, so the pursuit is never started for it.
            if(_stance == Preset.Confront)
            {
                if (Ped.Weapons.Current.Hash == WeaponHash.Unarmed)
                {
                    PedUtils.EquipWeapon(_config, Ped, false);
                }
                Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, Ped.Handle, _target.Handle, -1, false);
                Status = String.Format(StringTable.InteractionStateConfrontStatus(), _target.Handle);
                return;
            }

            // Approach first tasks the ped to stand still, then resets the pursuit cooldown before
            // the first PursueTarget call.
            Function.Call(Hash.TASK_STAND_STILL, Ped.Handle, -1);
            _pursuit.ResetCooldown();
            _pursuit.PursueTarget(Ped);
            Status = String.Format(StringTable.InteractionStateApproachStatus(), _target.Handle);
        }
        public override void Process()
        {
            // A tracker that was restarted with a new generation, deactivated or marked triggered
            // ends this state, so a state left from an earlier run stops acting on the current
            // one.
            if (!IsPedUsable(Ped) || _tracker == null || _tracker.GetGeneration() != _generation || !_tracker.GetIsActive() || _tracker.GetIsTriggered())
            {
                IsDone = true;
                return;
            }

            if (!IsPedUsable(_target))
            {
                    IsDone = true;
                    return;
            }
            if (_stance == Preset.Approach)
            {
                // A false result from PursueTarget ends the state.
                if (!_pursuit.PursueTarget(Ped))
                {
                    IsDone = true;
                    return;
                }
                Status = String.Format(StringTable.InteractionStateApproachStatus(), _target.Handle);
            }
            else
            {
                Status = String.Format(StringTable.InteractionStateConfrontStatus(), _target.Handle);
            }
        }
        public override bool CheckCompletion() => IsDone;
        public override void OnExit()
        {
            // Only the Approach stance releases the ped's tasks on exit.
            if (_stance == Preset.Approach)
            {
                TargetPursuit.ReleaseFromTasks(Ped);
            }
        }

        private static bool IsPedUsable(Ped ped) => ped != null && ped.Exists() && !ped.IsDead;
    }

}
