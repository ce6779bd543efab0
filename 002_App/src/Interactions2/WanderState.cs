using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Runtime;

namespace Interactions2
{
    /// <summary>
    /// Lets the ped go its own way: it wanders the area on foot until Duration has passed. It
    /// blocks nothing, so any later order replaces it.
    /// </summary>
    internal class WanderState : StateBase
    {
        public WanderState(Ped ped, int duration)
            : base(ped, duration)
        {
        }

        public override string DisplayName => "Wander";

        public override Color DebugColor => Color.LightGray;

        public override bool IsBlocking => false;

        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            // A ped held by a scene must react to the world again while it wanders off.
            Ped.BlockPermanentEvents = false;
            Ped.Task.ClearAll();
            Function.Call(Hash.TASK_WANDER_STANDARD, Ped.Handle, 10f, 10);
            Status = "Wandering";
        }

        public override void Process()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead || Game.GameTime - StartTime > Duration)
            {
                IsDone = true;
            }
        }
    }
}
