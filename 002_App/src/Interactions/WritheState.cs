/*
 * Forces a ped into writhe. On entry it clears the ped's tasks, ragdolls it and issues
 * TASK_WRITHE. Process then re-ragdolls the ped and reissues the writhe task every 600 ms until
 * the native reports it in writhe, it dies, or it stops existing. Status shows which of these
 * applies on each tick.
 */
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;

namespace Interactions
{
    [StateAction("WRITHE")]
    [EditorInfo("Writhe (collapse)", "Combat")]
    internal sealed class WritheState : InteractV.Runtime.StateBase
    {
        private readonly Config _config;

        private const int RagdollTimeMs = 1500;
        private const int CalmRefreshMs = 600;
        private int _nextRefreshTime;

        public override string DisplayName => StringTable.StateWrithe();
        public override Color DebugColor => Color.DarkRed;

        /// <summary>
        /// The default of 600000 ms is handed to the base as the duration. Nothing in this class
        /// checks elapsed time against it.
        /// </summary>
        public WritheState(GTA.Ped ped, Config config, int maxDurationMs = 600000)
            : base(ped, maxDurationMs)
        {
            _config = config;
        }

        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            Status = StringTable.StateWritheInitiating();
            Ped.Task.ClearAll();
            ApplyRagdollTrigger();
            CauseReaction();
            DebugUtils.Log(_config, string.Format(StringTable.DebugWritheOnEnter(), Ped.Handle, Ped.Health, Ped.MaxHealth));
        }

        public override void Process()
        {
            // Stops further work once the state is done, including after OnEnter's early exit.
            if (IsDone) return;
            if (Ped == null || !Ped.Exists())
            {
                IsDone = true;
                return;
            }

            if (Ped.IsDead)
            {
                IsDone = true;
                Status = StringTable.StateWritheFinishedKilled();
                return;
            }

            // Once the native reports writhe, refreshes stop and the state stays active. The only
            // exits here are death or the ped no longer existing.
            if (Function.Call<bool>(Hash.IS_PED_IN_WRITHE, Ped.Handle))
            {
                Status = StringTable.StateWritheInWrithe();
                return;
            }

            // _nextRefreshTime starts at 0, so the first tick after entry refreshes immediately.
            if (Game.GameTime >= _nextRefreshTime)
            {
                _nextRefreshTime = Game.GameTime + CalmRefreshMs;
                // A new ragdoll is applied only when neither the wrapper property nor the native
                // reports one, so an ongoing fall is not restarted.
                if (!Ped.IsRagdoll && !Function.Call<bool>(Hash.IS_PED_RAGDOLL, Ped.Handle))
                {
                    ApplyRagdollTrigger();
                }
                CauseReaction();
            }

            Status = StringTable.StateWrithePanic();
        }

        private void ApplyRagdollTrigger()
        {
            // Ragdolling is enabled first. The 1500 ms value is passed as both the minimum and
            // maximum ragdoll time.
            Function.Call(Hash.SET_PED_CAN_RAGDOLL, Ped.Handle, true);
            Function.Call(
                Hash.SET_PED_TO_RAGDOLL,
                Ped.Handle,
                RagdollTimeMs,
                RagdollTimeMs,
                0,
                true,
                true,
                false);
        }

        private void CauseReaction()
        {
            // The ped is passed as both the one writhing and the task's target ped, with -1 as the
            // time argument.
            Function.Call(Hash.TASK_WRITHE, Ped.Handle, Ped.Handle, -1, 0);
        }
    }
}
