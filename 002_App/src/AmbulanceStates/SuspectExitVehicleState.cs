/*
 * Makes the ped passed as the cop leave its vehicle, and ends once that ped is on foot. OnEnter
 * ends the state at once if the cop is missing, dead or already on foot, and otherwise can block
 * events on both the state's ped and the cop. Process issues the leave-vehicle task, reissues it
 * every REISSUE_MS, and stops when the cop is out, on the base Duration, or TIMEOUT_MS after the
 * first issue. OnExit releases the cop's events when OnEnter blocked them.
 */
using System.Drawing;
using GTA;
using GTA.Native;
using L = Localization.StringTable;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;

namespace AmbulanceStates
{
    [StateAction("SUSPECT_EXIT_VEHICLE_ON_COMMAND")]
    [EditorInfo("Suspect Exit Vehicle", "Cop")]
    class SuspectExitVehicleState : StateBase
    {
        private readonly Ped _cop;
        private readonly Config _config;
        private readonly bool _manageSuspectControl;

        /// <summary>
        /// Polled with GET_IS_TASK_ACTIVE only to choose the status text.
        /// </summary>
        private const int VEHICLE_TASK_INDEX = 162;
        private const int TIMEOUT_MS = 10000;
        private const int REISSUE_MS = 3000;

        private bool _exitIssued;
        private int _nextIssueTime;
        /// <summary>
        /// Game time of the first leave-vehicle task; the TIMEOUT_MS window counts from it.
        /// </summary>
        private int _lostVehicleSinceTime;
        /// <summary>
        /// Records that OnEnter blocked the cop's events, so OnExit releases them only in that
        /// case.
        /// </summary>
        private bool _copEventsBlocked;

        public override string DisplayName => L.ObeyingPoliceExitVehicle();
        public override Color DebugColor => Color.OrangeRed;

        public SuspectExitVehicleState(Ped ped, int priority, Ped cop, Config config, bool manageSuspectControl = true)
            : base(ped, priority)
        {
            _cop = cop;
            _config = config;
            _manageSuspectControl = manageSuspectControl;
        }

        public override void OnEnter()
        {
            if (_cop == null || !_cop.Exists() || _cop.IsDead)
            {
                IsDone = true;
                return;
            }

            if (!_cop.IsInVehicle())
            {
                // Cop is on foot — nothing to obey yet, bail
                IsDone = true;
                return;
            }

            if (_manageSuspectControl)
            {
                BlockPermanentEventsForState();
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
                _cop.BlockPermanentEvents = true;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, _cop.Handle, true);
                _copEventsBlocked = true;
            }

            _nextIssueTime = Game.GameTime;
            Status = L.ObeyingCopExitVehicle();
        }

        public override void Process()
        {
            if (_cop == null || !_cop.Exists() || _cop.IsDead)
            {
                IsDone = true;
                return;
            }

            // Duration and StartTime come from the base state; a Duration of zero or less disables
            // this limit.
            if (Duration > 0 && (Game.GameTime - StartTime) > Duration)
            {
                FinishDueToTimeout(L.TimedOperation());
                return;
            }

            if (!_cop.IsInVehicle())
            {
                IsDone = true;
                DebugUtils.Log(_config, string.Format(L.ExitVehicleCopOutLog(), _cop.Handle));
                return;
            }

            int now = Game.GameTime;

            // Example: with the first issue at 20000 ms, a cop still seated at 30001 ms ends the
            // state; the _exitIssued check keeps the initial zero time from ending it before any
            // issue.
            if (now - _lostVehicleSinceTime > TIMEOUT_MS && _exitIssued)
            {
                FinishDueToTimeout(L.CopCouldNotReachVehicle());
                return;
            }

            if (now >= _nextIssueTime)
            {
                // If the cop has no vehicle at the first issue, the state ends; on later issues
                // that case is skipped silently.
                if (!_exitIssued)
                {
                    Vehicle vehicle = _cop.CurrentVehicle;
                    if (vehicle != null && vehicle.Exists())
                    {
                        PedUtils.TaskLeaveVehicle(_config, _cop, vehicle, 0,
                            L.SuspectObeysCopCommandToLeaveVehicle());
                        _exitIssued = true;
                        _lostVehicleSinceTime = now;
                        Status = L.PedActive();
                    }
                    else
                    {
                        IsDone = true;
                        return;
                    }
                }
                else
                {
                    // Re-issue in case native AI cleared the task
                    Vehicle vehicle = _cop.CurrentVehicle;
                    if (vehicle != null && vehicle.Exists())
                    {
                        PedUtils.TaskLeaveVehicle(_config, _cop, vehicle, 0,
                            L.SuspectObeysCopCommandToLeaveVehicle());
                    }
                }

                // Set after either branch, so the task is reissued every 3000 ms while the cop
                // stays seated.
                _nextIssueTime = now + REISSUE_MS;
            }

            if (Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, _cop.Handle, VEHICLE_TASK_INDEX))
            {
                Status = L.CopExitingVehicle();
            }
        }

        private void FinishDueToTimeout(string successStatus)
        {
            DebugUtils.Log(_config, string.Format(L.ExitVehicleGivingUpLog(), _cop.Handle, successStatus));
            IsDone = true;
        }

        public override void OnExit()
        {
            if (_cop == null || !_cop.Exists()) return;

            // Events are released whenever this state blocked them, however the state ended.
            if (_copEventsBlocked)
            {
                _cop.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, _cop.Handle, false);
            }
        }
    }
}
