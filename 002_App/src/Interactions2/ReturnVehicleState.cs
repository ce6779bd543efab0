using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;

namespace Interactions2
{
    /// <summary>
    /// Sends a ped back into the vehicle it came in: the leader's original vehicle and seat
    /// recorded on the interaction, or the vehicle and seat of the ped's ally record. The ped
    /// takes its old seat while it is free, any free seat otherwise, and the state is done once it
    /// sits in that vehicle, or at once when it has no usable vehicle. A timed return also ends
    /// when Duration has passed; an untimed one keeps trying while the vehicle is usable.
    /// </summary>
    internal class ReturnVehicleState : StateBase
    {
        private const int EnterTaskIndex = 160;
        private const int RetaskIntervalMs = 3000;
        private const float EnterSpeed = 2f;

        private readonly Interaction interaction;
        private readonly Config config;
        private readonly bool timed;

        private Vehicle vehicle;
        private VehicleSeat seat = VehicleSeat.Any;
        private int nextRetaskTime;

        public ReturnVehicleState(Ped ped, int duration, Interaction interaction, Config config, bool timed)
            : base(ped, duration)
        {
            this.interaction = interaction;
            this.config = config;
            this.timed = timed;
        }

        public override string DisplayName => "Return to vehicle";

        public override Color DebugColor => Color.SteelBlue;

        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            FindOwnVehicle();
            if (Ped.IsInVehicle() && (vehicle == null || Ped.CurrentVehicle == vehicle))
            {
                Status = "Already seated";
                IsDone = true;
                return;
            }
            if (!IsVehicleUsable())
            {
                Status = "No vehicle";
                DebugUtils.Log(config, string.Format("[ReturnVehicle] ped {0} has no vehicle to return to", Ped.Handle));
                IsDone = true;
                return;
            }

            Ped.BlockPermanentEvents = true;
            IssueEnter();
        }

        public override void Process()
        {
            if (IsDone)
            {
                return;
            }
            if (Ped == null || !Ped.Exists() || Ped.IsDead || !IsVehicleUsable())
            {
                Status = "Vehicle lost";
                IsDone = true;
                return;
            }

            if (Ped.IsInVehicle() && Ped.CurrentVehicle == vehicle)
            {
                Status = "Seated";
                IsDone = true;
                return;
            }

            if (timed && Game.GameTime - StartTime > Duration)
            {
                Status = "Timed out";
                IsDone = true;
                return;
            }

            // The enter task is given again when the game dropped it, e.g. after the ped was
            // pushed or its seat was taken.
            if (Game.GameTime >= nextRetaskTime && !Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, Ped.Handle, EnterTaskIndex))
            {
                IssueEnter();
            }
            Status = string.Format("Returning {0:F1} m", Ped.Position.DistanceTo(vehicle.Position));
        }

        public override void OnExit()
        {
            if (Ped != null && Ped.Exists())
            {
                Ped.BlockPermanentEvents = false;
            }
        }

        private void FindOwnVehicle()
        {
            if (interaction == null)
            {
                return;
            }
            if (interaction.LeaderA != null && interaction.LeaderA.Handle == Ped.Handle)
            {
                vehicle = interaction.LeaderAOriginalVehicle;
                seat = interaction.LeaderAOriginalSeat;
                return;
            }
            if (interaction.LeaderB != null && interaction.LeaderB.Handle == Ped.Handle)
            {
                vehicle = interaction.LeaderBOriginalVehicle;
                seat = interaction.LeaderBOriginalSeat;
                return;
            }
            Ally ally = interaction.AlliesA.Find(a => a != null && a.Ped != null && a.Ped.Handle == Ped.Handle)
                ?? interaction.AlliesB.Find(a => a != null && a.Ped != null && a.Ped.Handle == Ped.Handle);
            if (ally != null)
            {
                vehicle = ally.Vehicle;
                seat = ally.OriginalSeat;
            }
        }

        private bool IsVehicleUsable()
        {
            return vehicle != null && vehicle.Exists() && !vehicle.IsDead && vehicle.IsDriveable;
        }

        private void IssueEnter()
        {
            // The old seat is kept while it is free; otherwise the ped takes any free seat (-2).
            int seatIndex = seat != VehicleSeat.None && vehicle.IsSeatFree(seat) ? (int)seat : (int)VehicleSeat.Any;
            Function.Call(Hash.TASK_ENTER_VEHICLE, Ped.Handle, vehicle.Handle, -1, seatIndex, EnterSpeed, 1, 0);
            nextRetaskTime = Game.GameTime + RetaskIntervalMs;
        }
    }
}
