using GTA;
using GTA.Math;
using GTA.Native;
using InteractEngine.GTA.Fsm;
using Localization;

namespace InteractEngine.GTA.States
{
    /// <summary>
    /// Blocking flee: the ped flees fleeDistance from the threat, or from the spot where it stood
    /// when there is no threat. The state ends once the ped is safeDistance clear of it, once
    /// Duration has passed (a Duration of 0 or less sets no limit), or when the ped is gone.
    /// </summary>
    public class StateFlee : StateBase
    {
        private readonly Ped threat;
        private readonly string fleeStyle;
        private readonly float fleeDistance;
        private readonly float safeDistance;
        private readonly bool blockPermanentEvents;
        private Vector3 origin;

        /// <summary>
        /// The style is reported to reactions as the variant and shown as the status.
        /// </summary>
        public StateFlee(Ped ped, int duration, Ped threat, string fleeStyle, float fleeDistance, float safeDistance, bool blockPermanentEvents)
            : base(ped, duration)
        {
            this.threat = threat;
            this.fleeStyle = fleeStyle;
            this.fleeDistance = fleeDistance;
            this.safeDistance = safeDistance;
            this.blockPermanentEvents = blockPermanentEvents;
            CurrentTarget = threat;
        }

        /// <summary>
        /// Without a duration the flee has no time limit.
        /// </summary>
        public StateFlee(Ped ped, Ped threat, string fleeStyle, float fleeDistance, float safeDistance, bool blockPermanentEvents)
            : this(ped, 0, threat, fleeStyle, fleeDistance, safeDistance, blockPermanentEvents)
        {
        }

        public override string DisplayName => "FLEE";

        /// <summary>
        /// The flee speech policy recognises flee states by this key.
        /// </summary>
        protected override string ReactionStateKey => StringTable.FleeStateKey();

        protected override string ReactionVariantKey => fleeStyle;

        /// <summary>
        /// Only the flee's own checks end it; Duration is checked in Process.
        /// </summary>
        public override bool CheckCompletion()
        {
            return IsDone;
        }

        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            if (blockPermanentEvents)
            {
                BlockPermanentEventsForState();
            }
            origin = Ped.Position;
            Flee();
            Status = fleeStyle;
        }

        public override void Process()
        {
            if (IsDone) return;
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            Vector3 danger = threat != null && threat.Exists() ? threat.Position : origin;
            if (Ped.Position.DistanceTo(danger) >= safeDistance || (Duration > 0 && Game.GameTime - StartTime > Duration))
            {
                IsDone = true;
                return;
            }

            // A flee task that ended before the ped was clear is given again.
            if (!Ped.IsFleeing)
            {
                Flee();
            }
        }

        private void Flee()
        {
            if (threat != null && threat.Exists())
            {
                Function.Call(Hash.TASK_SMART_FLEE_PED, Ped.Handle, threat.Handle, fleeDistance, -1, false, false);
            }
            else
            {
                Function.Call(Hash.TASK_SMART_FLEE_COORD, Ped.Handle, origin.X, origin.Y, origin.Z, fleeDistance, -1, false, false);
            }
        }
    }
}
