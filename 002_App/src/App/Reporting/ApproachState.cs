using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Runtime;

namespace App.Reporting
{
    /// <summary>
    /// Moves a ped on foot to a point and ends once it stands within the radius of it. The speed
    /// is the move blend ratio (1 walk, 2 run, 3 sprint). The walk is given again when the ped
    /// stops short, and the state gives up after a minute.
    /// </summary>
    internal sealed class ApproachState : StateBase
    {
        private const int TimeoutMs = 60000;
        private const int RetaskIntervalMs = 2000;
        private const float StuckDistance = 0.3f;

        private const float RetargetDistance = 1f;

        private readonly float radius;
        private readonly float speed;
        private int nextRetaskTime;
        private Vector3 lastPosition;
        private Vector3 destination;
        private Vector3 issuedDestination;

        public ApproachState(Ped ped, Vector3 destination, float radius, float speed) : base(ped, TimeoutMs)
        {
            this.destination = destination;
            this.radius = radius;
            this.speed = speed;
        }

        /// <summary>
        /// Where the ped is sent. A point moved by more than a metre from the one the walk was
        /// given for sends the ped to the new point on the next tick.
        /// </summary>
        public Vector3 Destination
        {
            get { return destination; }
            set { destination = value; }
        }

        public override string DisplayName => "Approach";

        public override Color DebugColor => Color.LightSkyBlue;

        public override bool IsBlocking => false;

        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            IssueWalk();
        }

        public override void Process()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            float distance = Ped.Position.DistanceTo(Destination);
            if (distance <= radius)
            {
                Function.Call(Hash.TASK_STAND_STILL, Ped.Handle, 1000);
                Status = "Arrived";
                IsDone = true;
                return;
            }

            if (issuedDestination.DistanceTo(destination) > RetargetDistance)
            {
                IssueWalk();
            }

            // A ped that barely moved since the last check is given the walk again, so a task the
            // game dropped does not leave it standing short of the point.
            if (Game.GameTime >= nextRetaskTime)
            {
                if (Ped.Position.DistanceTo(lastPosition) < StuckDistance)
                {
                    IssueWalk();
                }
                else
                {
                    lastPosition = Ped.Position;
                    nextRetaskTime = Game.GameTime + RetaskIntervalMs;
                }
            }

            Status = string.Format("{0:F1} m", distance);
        }

        private void IssueWalk()
        {
            issuedDestination = Destination;
            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle, Destination.X, Destination.Y, Destination.Z, speed, -1, radius, false, 0f);
            lastPosition = Ped.Position;
            nextRetaskTime = Game.GameTime + RetaskIntervalMs;
        }
    }
}
