/*
 * Holds a ped in an agitated action against a target with no time limit, since the base duration
 * is int.MaxValue. The state ends when either ped is missing or dead, or when they are over 25 m
 * apart. Once MinWatchMs has passed, it also ends on the first frame AgitatedConfigFlag reads
 * false.
 */
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Runtime;
using Localization;

namespace Interactions2
{
    internal sealed class WatchState : StateBase
    {
        private readonly Ped _target;

        private const int AgitatedConfigFlag = 183;
        private const int MinWatchMs = 1800;
        private const float MaxWatchDistance = 25f;

        public override string DisplayName => StringTable.CachedText12418();

        public override Color DebugColor => Color.Gold;

        public WatchState(Ped self, Ped target)
            : base(self, int.MaxValue)
        {
            _target = target;
        }

        public override void OnEnter()
        {
            if (!BothAlive())
            {
                IsDone = true;
                return;
            }
            Function.Call(Hash.TASK_AGITATED_ACTION, Ped.Handle, _target.Handle);
            Status = StringTable.CachedText12419();
        }

        public override void Process()
        {
            if (!BothAlive() || Ped.Position.DistanceTo(_target.Position) > MaxWatchDistance)
            {
                IsDone = true;
                return;
            }

            // For the first 1800 ms only the liveness and range checks run, so the state cannot
            // end on the flag alone.
            if (Game.GameTime - StartTime < MinWatchMs)
                return;

            bool agitated = Function.Call<bool>(Hash.GET_PED_CONFIG_FLAG, Ped.Handle, AgitatedConfigFlag, true);
            Status = agitated ? StringTable.CachedText12421() : StringTable.CachedText12420();
            if (!agitated)
                IsDone = true;
        }

        private bool BothAlive()
        {
            return Ped != null && Ped.Exists() && !Ped.IsDead
                && _target != null && _target.Exists() && !_target.IsDead;
        }
    }
}
