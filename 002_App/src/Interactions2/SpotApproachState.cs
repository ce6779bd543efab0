using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Runtime;

namespace Interactions2
{
    /// <summary>
    /// Walks a ped to a spot and settles it there: it starts the given scenario on the spot,
    /// facing the heading, or without a scenario turns to the heading when faceHeading is set. The
    /// state is done once the ped has settled, or after a minute of walking. When the state is
    /// left, a settled ped keeps its scenario only with keepScenario; otherwise its tasks are
    /// cleared so the next order starts clean. The label, when given, names the spot in the
    /// status line.
    /// </summary>
    internal sealed class SpotApproachState : StateBase
    {
        private const int TimeoutMs = 60000;
        private const int RetaskIntervalMs = 2000;
        private const float StuckDistance = 0.3f;

        private readonly Vector3 destination;
        private readonly float heading;
        private readonly string scenario;
        private readonly bool faceHeading;
        private readonly float moveSpeed;
        private readonly float arrivalRadius;
        private readonly bool keepScenario;
        private readonly string label;

        private bool settled;
        private int nextRetaskTime;
        private Vector3 lastPosition;

        public SpotApproachState(Ped ped, Vector3 destination, float heading, string scenario, bool faceHeading,
            float moveSpeed, float arrivalRadius, bool keepScenario, string label)
            : base(ped, TimeoutMs)
        {
            this.destination = destination;
            this.heading = heading;
            this.scenario = scenario;
            this.faceHeading = faceHeading;
            this.moveSpeed = moveSpeed;
            this.arrivalRadius = arrivalRadius;
            this.keepScenario = keepScenario;
            this.label = label;
        }

        /// <summary>The spot the ped is sent to.</summary>
        public Vector3 Destination => destination;

        public override string DisplayName => "Spot approach";

        public override Color DebugColor => Color.MediumSeaGreen;

        public override void OnEnter()
        {
            if (!IsPedAlive())
            {
                IsDone = true;
                return;
            }

            Ped.Task.ClearAll();
            IssueWalk();
        }

        public override void Process()
        {
            if (IsDone)
            {
                return;
            }
            if (!IsPedAlive())
            {
                IsDone = true;
                return;
            }

            float distance = Ped.Position.DistanceTo(destination);
            if (distance <= arrivalRadius)
            {
                Settle();
                return;
            }

            if (Game.GameTime - StartTime > Duration)
            {
                Status = Describe("Gave up");
                IsDone = true;
                return;
            }

            // A ped that barely moved since the last check is sent again, so a walk the game
            // dropped does not leave it standing short of the spot.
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

            Status = Describe(string.Format("{0:F1} m", distance));
        }

        public override void OnExit()
        {
            if (settled && !keepScenario && IsPedAlive())
            {
                Ped.Task.ClearAll();
            }
        }

        private void Settle()
        {
            if (!string.IsNullOrEmpty(scenario))
            {
                Function.Call(Hash.TASK_START_SCENARIO_AT_POSITION, Ped.Handle, scenario, destination.X, destination.Y, destination.Z, heading, 0, false, true);
            }
            else if (faceHeading)
            {
                Function.Call(Hash.TASK_ACHIEVE_HEADING, Ped.Handle, heading, 1000);
            }
            else
            {
                Function.Call(Hash.TASK_STAND_STILL, Ped.Handle, 1000);
            }

            if (keepScenario)
            {
                Function.Call(Hash.SET_PED_KEEP_TASK, Ped.Handle, true);
            }
            settled = true;
            Status = Describe("Settled");
            IsDone = true;
        }

        private void IssueWalk()
        {
            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle, destination.X, destination.Y, destination.Z, moveSpeed, -1, arrivalRadius, false, heading);
            lastPosition = Ped.Position;
            nextRetaskTime = Game.GameTime + RetaskIntervalMs;
        }

        private string Describe(string text)
        {
            return string.IsNullOrEmpty(label) ? text : label + ": " + text;
        }

        private bool IsPedAlive()
        {
            return Ped != null && Ped.Exists() && !Ped.IsDead;
        }
    }
}
