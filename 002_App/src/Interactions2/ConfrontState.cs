/*
 * Keeps a ped facing off against a target. CreateState builds an agitated ConfrontState only when
 * ConfrontOnFleeEnabled is set and the target is alive, and otherwise returns a ScriptedAnimState.
 * In agitated mode OnEnter issues TASK_AGITATED_ACTION once, and Process ends the state when
 * AgitatedConfigFlag drops after having been seen set. Both modes run a once-per-second range
 * check that ends the state beyond 25 m. Non-agitated mode re-issues the action each second while
 * the flag is unset and ends after Duration.
 */
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Runtime;
using InteractV.Configuration;
using Localization;
using Support;

namespace Interactions2
{
    internal class ConfrontState : StateBase
    {
        private Ped _target;
        /// <summary>
        /// Game time after which the next range check runs. It is seeded to the entry time, so the
        /// first check happens on the first later frame.
        /// </summary>
        private int _nextRangeCheck;
        private int _nextReissue;
        private readonly bool _agitated;
        /// <summary>
        /// Set once AgitatedConfigFlag has been seen true, so a flag that is still false just after
        /// entry is not taken as the confrontation ending.
        /// </summary>
        private bool _wasAgitated;

        private const float MaxConfrontDistance = 25f;
        private const int AgitatedConfigFlag = 183;

        public override string DisplayName => StringTable.CachedText12413();

        public override Color DebugColor => Color.OrangeRed;

        public ConfrontState(Ped self, int duration, Ped target, bool agitated = false)
            : base(self, duration)
        {
            _target = target;
            _agitated = agitated;
        }

        /// <summary>
        /// endTime is passed straight through as the new state's duration.
        /// </summary>
        public static StateBase CreateState(Ped self, Ped target, int endTime, string animDict, string animName, string label, Config cfg)
        {
            bool enabled = cfg != null && cfg.ConfrontOnFleeEnabled;
            bool targetAlive = target != null && target.Exists() && !target.IsDead;
            if (enabled & targetAlive)
                return new ConfrontState(self, endTime, target, true);
            return new ScriptedAnimState(self, endTime, animDict, animName, label, target);
        }

        public override void OnEnter()
        {
            Ped.Task.ClearAll();
            _nextRangeCheck = Game.GameTime;
            _nextReissue = Game.GameTime;

            if (_agitated)
            {
                if (_target == null || !_target.Exists() || _target.IsDead)
                {
                    IsDone = true;
                    return;
                }
                Function.Call(Hash.TASK_AGITATED_ACTION, Ped.Handle, _target.Handle);
                Status = StringTable.CachedText12414();
                return;
            }

            Status = StringTable.CachedText12415();
        }

        public override void Process()
        {
            if (_target == null)
            {
                IsDone = true;
                return;
            }

            if (Game.GameTime > _nextRangeCheck)
            {
                _nextRangeCheck = Game.GameTime + 1000;
                if (PedPairRange.IsApart(Ped, _target, MaxConfrontDistance))
                {
                    IsDone = true;
                    return;
                }
            }

            // Agitated mode returns before the Duration check below. It therefore ends only on
            // range, a missing target or the flag clearing.
            if (_agitated)
            {
                if (Function.Call<bool>(Hash.GET_PED_CONFIG_FLAG, Ped.Handle, AgitatedConfigFlag, true))
                {
                    _wasAgitated = true;
                    Status = StringTable.CPU();
                    return;
                }
                if (_wasAgitated)
                {
                    Status = StringTable.CachedText12417();
                    IsDone = true;
                }
                return;
            }

            if (Game.GameTime > _nextReissue)
            {
                _nextReissue = Game.GameTime + 1000;
                if (!Function.Call<bool>(Hash.GET_PED_CONFIG_FLAG, Ped.Handle, AgitatedConfigFlag, true))
                {
                    Function.Call(Hash.TASK_AGITATED_ACTION, Ped.Handle, _target.Handle);
                }
            }

            if (Game.GameTime > StartTime + Duration)
            {
                IsDone = true;
            }
        }
    }
}
