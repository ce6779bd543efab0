using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Runtime;

namespace Interactions2
{
    /// <summary>
    /// A patrol of vehicles in a column: the leader drives its vehicle from waypoint to waypoint,
    /// back to the first after the last, at the cruise speed; every other driver escorts the
    /// vehicle ahead of it at the follow speed, keeping the follow distance. The patrol has
    /// finished (see <see cref="IsFinished"/>) once the leader or its vehicle is lost or a member starts
    /// fighting; its owner then releases the crews.
    /// </summary>
    internal sealed class VehiclePatrolState : StateBase
    {
        private const float ArrivalRadius = 15f;
        private const int DrivingStyle = 786603;
        private const int RetaskIntervalMs = 5000;
        private const float StuckDistance = 2f;
        private const int CombatCheckIntervalMs = 500;

        private readonly List<Tuple<Ped, Vehicle>> crews;
        private readonly List<Ped> members;
        private readonly Vector3[] waypoints;
        private readonly float cruiseSpeed;
        private readonly float followSpeed;
        private readonly float followDistance;

        private Vehicle leaderVehicle;
        private int index;
        private bool finished;
        private int nextRetaskTime;
        private int nextCombatCheck;
        private Vector3 lastPosition;

        public VehiclePatrolState(Ped leader, IEnumerable<Tuple<Ped, Vehicle>> crews, IEnumerable<Ped> members, IEnumerable<Vector3> waypoints,
            float cruiseSpeed, float followSpeed, float followDistance)
            : base(leader, 0)
        {
            this.crews = (crews ?? Enumerable.Empty<Tuple<Ped, Vehicle>>()).Where(c => c != null && c.Item1 != null && c.Item2 != null).ToList();
            this.members = (members ?? Enumerable.Empty<Ped>()).Where(p => p != null && p.Handle != leader.Handle).ToList();
            // Zero vectors are dropped; with nothing left the leader holds where it stands.
            this.waypoints = (waypoints ?? Enumerable.Empty<Vector3>()).Where(v => v != Vector3.Zero).ToArray();
            if (this.waypoints.Length == 0)
            {
                this.waypoints = new[] { leader.Position };
            }
            this.cruiseSpeed = cruiseSpeed;
            this.followSpeed = followSpeed;
            this.followDistance = followDistance;
        }

        public override string DisplayName => "Vehicle patrol";

        public override Color DebugColor => Color.DarkOliveGreen;

        public override IReadOnlyCollection<int> OwnedCrewHandles => InteractEngine.GTA.Fsm.StateBase.LiveHandles(members);

        /// <summary>True once the patrol has finished: leader or its vehicle lost, or a member fighting.</summary>
        public bool IsFinished()
        {
            return finished;
        }

        public override void OnEnter()
        {
            Tuple<Ped, Vehicle> own = crews.FirstOrDefault(c => c.Item1.Handle == Ped.Handle);
            leaderVehicle = own != null ? own.Item2 : (Ped != null && Ped.Exists() ? Ped.CurrentVehicle : null);
            if (!IsLeaderDriving())
            {
                Finish("Leader not driving");
                return;
            }

            IssueLeaderDrive();
            IssueEscorts();
        }

        public override void Process()
        {
            if (finished)
            {
                return;
            }
            if (!IsLeaderDriving())
            {
                Finish("Leader lost");
                return;
            }

            if (Game.GameTime >= nextCombatCheck)
            {
                nextCombatCheck = Game.GameTime + CombatCheckIntervalMs;
                if (IsAnyoneFighting())
                {
                    Finish("Engaged");
                    return;
                }
            }

            float distance = leaderVehicle.Position.DistanceTo(waypoints[index]);
            if (distance <= ArrivalRadius)
            {
                // With one waypoint the leader stays on it.
                if (waypoints.Length > 1)
                {
                    index = (index + 1) % waypoints.Length;
                    IssueLeaderDrive();
                    distance = leaderVehicle.Position.DistanceTo(waypoints[index]);
                }
            }
            // A column that stalled is sent again, escorts included.
            else if (Game.GameTime >= nextRetaskTime)
            {
                if (leaderVehicle.Position.DistanceTo(lastPosition) < StuckDistance)
                {
                    IssueLeaderDrive();
                    IssueEscorts();
                }
                else
                {
                    lastPosition = leaderVehicle.Position;
                    nextRetaskTime = Game.GameTime + RetaskIntervalMs;
                }
            }

            Status = string.Format("Waypoint {0}/{1} {2:F0} m", index + 1, waypoints.Length, distance);
        }

        private void Finish(string reason)
        {
            finished = true;
            IsDone = true;
            Status = reason;
        }

        private bool IsLeaderDriving()
        {
            return Ped != null && Ped.Exists() && !Ped.IsDead
                && leaderVehicle != null && leaderVehicle.Exists() && !leaderVehicle.IsDead && leaderVehicle.IsDriveable
                && Ped.IsInVehicle() && Ped.CurrentVehicle == leaderVehicle;
        }

        private bool IsAnyoneFighting()
        {
            if (Function.Call<bool>(Hash.IS_PED_IN_COMBAT, Ped.Handle, 0))
            {
                return true;
            }
            foreach (Ped member in members)
            {
                if (member.Exists() && !member.IsDead && Function.Call<bool>(Hash.IS_PED_IN_COMBAT, member.Handle, 0))
                {
                    return true;
                }
            }
            return false;
        }

        private void IssueLeaderDrive()
        {
            Vector3 target = waypoints[index];
            Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, Ped.Handle, leaderVehicle.Handle, target.X, target.Y, target.Z, cruiseSpeed, DrivingStyle, ArrivalRadius);
            lastPosition = leaderVehicle.Position;
            nextRetaskTime = Game.GameTime + RetaskIntervalMs;
        }

        /// <summary>
        /// Each following driver escorts the nearest vehicle ahead of it in the column (behind it,
        /// mode -1); a driver whose vehicle ahead is gone escorts the leader.
        /// </summary>
        private void IssueEscorts()
        {
            Vehicle ahead = leaderVehicle;
            foreach (Tuple<Ped, Vehicle> crew in crews)
            {
                Ped driver = crew.Item1;
                Vehicle vehicle = crew.Item2;
                if (driver.Handle == Ped.Handle)
                {
                    continue;
                }
                if (!driver.Exists() || driver.IsDead || !vehicle.Exists() || vehicle.IsDead || !driver.IsInVehicle() || driver.CurrentVehicle != vehicle)
                {
                    continue;
                }
                Function.Call(Hash.TASK_VEHICLE_ESCORT, driver.Handle, vehicle.Handle, ahead.Handle, -1, followSpeed, DrivingStyle, followDistance, 0, 20f);
                ahead = vehicle;
            }
        }
    }
}
