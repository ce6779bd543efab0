/*
 * Sends an NPC to board the vehicle its target is in or last used, preferring a free rear seat.
 * OnEnter applies an injured walk style and finds the vehicle once. Process then runs each tick:
 * it ends the state when the NPC or the vehicle is gone, when the NPC is seated, or when neither
 * rear seat is free, and otherwise issues one enter-vehicle task.
 */
namespace AmbulanceStates
{
    using System.Drawing;
    using GTA;
    using GTA.Math;
    using GTA.Native;
    using InteractV.Configuration;
    using InteractV.Helpers;
    using InteractV.Models;
    using InteractV.Runtime;

    [StateAction("PATIENT_BOARD")]
    [EditorInfo("Patient Board", "Ambulance")]
    internal class PatientBoardState : StateBase
    {
        /// <summary>
        /// Set once in OnEnter and left null if the target was missing then, which makes Process
        /// end the state on its first tick.
        /// </summary>
        private Vehicle _vehicle;
        private readonly Ped _target;
        /// <summary>
        /// Ensures the enter task is issued once rather than every tick; after that Process only
        /// waits for the NPC to be seated.
        /// </summary>
        private bool _issuedEnter;
        private VehicleSeat _seat;
        public override string DisplayName => "Boarding Patient";
        public override Color DebugColor => Color.Yellow;
        public PatientBoardState(Ped npc, int holdSeconds, Ped target)
            : base(npc, holdSeconds)
        {
            _target = target;
        }
        public override void OnEnter()
        {
            Function.Call(Hash.SET_PED_MOVEMENT_CLIPSET, Ped.Handle, "move_m@injured", 1.0f);
            if (_target != null && _target.Exists())
            {
                _vehicle = _target.CurrentVehicle ?? _target.LastVehicle;
            }
        }
        public override void Process()
        {
            if (Ped == null || !Ped.Exists() || _vehicle == null || !_vehicle.Exists())
            {
                IsDone = true;
                return;
            }
            if (Ped.IsInVehicle(_vehicle))
            {
                Ped.KeepTaskWhenMarkedAsNoLongerNeeded = true;
                IsDone = true;
                return;
            }
            if (!_issuedEnter)
            {
                if (!TryGetSeat(out _seat))
                {
                    IsDone = true;
                    return;
                }
                Ped.Task.EnterVehicle(_vehicle, _seat, -1, 1.0f, EnterVehicleFlags.None);
                _issuedEnter = true;
            }
        }
        /// <summary>
        /// Left rear is tried before right rear; when this returns false, the Passenger value is
        /// ignored because Process ends the state.
        /// </summary>
        private bool TryGetSeat(out VehicleSeat seat)
        {
            if (_vehicle.IsSeatFree(VehicleSeat.LeftRear))
            {
                seat = VehicleSeat.LeftRear;
                return true;
            }
            if (_vehicle.IsSeatFree(VehicleSeat.RightRear))
            {
                seat = VehicleSeat.RightRear;
                return true;
            }
            seat = VehicleSeat.Passenger;
            return false;
        }
    }
}
