/*
 * Sends a ped into a given vehicle seat with a 20-second limit and releases the seat claim if
 * entry fails. OnEnter ends at once when the vehicle is gone or the ped is already inside;
 * otherwise it blocks events. Process reissues TASK_ENTER_VEHICLE every 8000 ms, about three
 * attempts within the limit, and finishes on success, timeout, or vehicle loss. OnExit releases
 * the seat unless the ped is inside and always restores event handling for a living ped.
 */
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Support;

using ts = Localization.StringTable;

namespace Interactions2
{
    internal class EnterVehicleState : StateBase
    {
        private const int TimeoutMs = 20000;

        private readonly Vehicle vehicle;
        private readonly VehicleSeat seat;

        /// <summary>
        /// Guards ReleaseSeat so the seat is released at most once, even though Process and OnExit
        /// may both call it.
        /// </summary>
        private bool seatReleased;
        private int nextRetryTime;

        private const int RetryIntervalMs = 8000;
        public override string DisplayName
        {
            get { return ts.PooledText12688(); }
        }
        public override Color DebugColor
        {
            get { return Color.Orange; }
        }

        private bool taskIssued;

        public EnterVehicleState(Ped ped, Vehicle vehicle, VehicleSeat seat) : base(ped, TimeoutMs)
        {
            this.vehicle = vehicle;
            this.seat = seat;
        }

        public override void OnEnter()
        {
            if (vehicle == null || !vehicle.Exists())
            {
                IsDone = true;
                return;
            }

            if (Ped.IsInVehicle(vehicle))
            {
                IsDone = true;
                return;
            }

            Ped.BlockPermanentEvents = true;

            Function.Call(
                Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS,
                Ped.Handle,
                true
            );

            Status = ts.PooledText12689();
        }

        public override void Process()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            if (vehicle == null || !vehicle.Exists())
            {
                this.ReleaseSeat();
                IsDone = true;
                return;
            }

            // Success is checked before the timeout, so a ped that boards on the last tick still
            // counts as seated.
            if (Ped.IsInVehicle(vehicle))
            {
                Status = ts.PooledText12690();
                IsDone = true;
                return;
            }

            if (Game.GameTime - StartTime > Duration)
            {
                Status = ts.PooledText12691();
                this.ReleaseSeat();
                IsDone = true;
                return;
            }

            // The first tick always issues the task. Later issues happen only after
            // RetryIntervalMs passes, which re-sends a task that may have been interrupted.
            if (!taskIssued || Game.GameTime > nextRetryTime)
            {
                Function.Call(
                    Hash.TASK_ENTER_VEHICLE,
                    Ped.Handle,
                    vehicle.Handle,
                    TimeoutMs,
                    (int)seat,
                    2.0f,
                    1,
                    0
                );


                taskIssued = true;
                nextRetryTime = Game.GameTime + RetryIntervalMs;
            }
        }
        private void ReleaseSeat()
        {
            if (seatReleased || vehicle == null)
            {
                return;
            }

            seatReleased = true;
            PedQuery.ReleaseSeat(vehicle, seat);
        }

        public override void OnExit()
        {
            // The seat is kept only when the ped actually ended up inside this vehicle.
            if (vehicle == null || !vehicle.Exists() || !Ped.IsInVehicle(vehicle))
            {
                this.ReleaseSeat();
            }

            if (Ped != null && Ped.Exists())
            {
                Ped.BlockPermanentEvents = false;

                Function.Call(
                    Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS,
                    Ped.Handle,
                    false
                );
            }
        }
    }
}
