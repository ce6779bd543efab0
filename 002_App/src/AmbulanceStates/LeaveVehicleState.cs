/*
 * Gets a ped out of a vehicle and ends once the ped is no longer in any vehicle, has gone or has
 * died. OnEnter issues the first leave task, and each Process tick polls the native task index in
 * LeaveVehicleTaskIndex. If that task was seen running and has then stopped while the ped is still
 * seated, the leave task is issued again.
 */
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
namespace AmbulanceStates
{
    /// <summary>
    /// Makes a suspect leave the vehicle, re-issuing the leave task if it gets interrupted.
    /// </summary>
    internal sealed class LeaveVehicleState : StateBase
    {
        private const int LeaveVehicleTaskIndex = 2;
        private readonly Vehicle _vehicle;
        private readonly Config _config;
        /// <summary>
        /// Set when the leave task is seen running. A later tick that finds it stopped with the ped
        /// still seated treats this as an interruption.
        /// </summary>
        private bool _leaveTaskActive;
        /// <summary>
        /// Stays false until the first task is issued, so the ped checks at the top of
        /// startLeaveSequence apply only to later calls.
        /// </summary>
        private bool _leaveIssued;

        public override string DisplayName => StringTable.TextSlot13484();
        public override Color DebugColor => Color.DarkOrange;

        public LeaveVehicleState(Ped ped, Vehicle vehicle, Config config)
            : base(ped, 0)
        {
            _vehicle = vehicle;
            _config = config;
        }

        public override void OnEnter()
        {
            BlockPermanentEventsForState();
            startLeaveSequence();
        }

        public override void Process()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead || !Ped.IsInVehicle())
            {
                IsDone = true;
                return;
            }

            if (Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, Ped.Handle, LeaveVehicleTaskIndex))
            {
                _leaveTaskActive = true;
                Status = StringTable.TextSlot13485();
                return;
            }

            // Re-issues only after the task was actually seen running. A task that never becomes
            // active is not retried.
            if (_leaveTaskActive)
            {
                _leaveTaskActive = false;
                DebugUtils.Log(_config, string.Format(StringTable.TextSlot13486(), Ped.Handle));
                startLeaveSequence();
            }
        }

        private void startLeaveSequence()
        {
            if (_leaveIssued && (Ped == null || !Ped.Exists() || !Ped.IsInVehicle()))
                return;

            Vehicle current = Ped?.CurrentVehicle;
            // Prefers the vehicle the ped is sitting in and falls back to the constructor's
            // vehicle. If neither exists, the state ends without issuing a task.
            Vehicle vehicle = current != null && current.Exists() ? current : _vehicle;
            if (vehicle == null || !vehicle.Exists())
            {
                IsDone = true;
                return;
            }

            PedUtils.TaskLeaveVehicle(_config, Ped, vehicle, 0, StringTable.TextSlot13487());
            _leaveIssued = true;
            Status = StringTable.TextSlot13485();
        }
    }
}
