/*
 * Seats a ped in a rear seat of a given vehicle and keeps the ped there disarmed and cuffed.
 * Process has two phases. Until the ped is first found inside the vehicle, SeatPedTick issues
 * rate-limited enter-vehicle tasks; after that, BeginSeated runs once and the seated anim and
 * cuffs are reasserted at a fixed interval. If the ped later ends up outside the vehicle, the
 * state waits while an enter task is active, plus a grace count of ticks, before issuing entry
 * again. It ends only when the ped or the vehicle is gone or dead.
 */
using System.Collections.Generic;
using System.Drawing;
using App.PhoneSettings;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;
namespace AmbulanceStates
{
    /// <summary>
    /// Suspect placed in a rear passenger seat, disarmed, cuffed and kept seated.
    /// </summary>
    internal sealed class PlaceInVehicleState : StateBase
    {
        private readonly Vehicle _vehicle;
        private readonly Config _config;
        /// <summary>
        /// VehicleSeat.None means the seat is chosen lazily by ResolveTargetSeat on the first
        /// seating tick.
        /// </summary>
        private VehicleSeat _targetSeat;
        private const int EnterVehicleTaskIndex = 160;
        private const float EnterSpeed = 1f;
        private const int EnterFlags = 1;
        /// <summary>
        /// Minimum gap between enter-task issues, so the task is not restarted every tick while it
        /// is still starting up.
        /// </summary>
        private const int SeatingDebounceMs = 2000;
        /// <summary>
        /// Consecutive ticks the ped must spend outside the vehicle with no enter task active
        /// before entry is issued again.
        /// </summary>
        private const int SeatEntryGraceTicks = 20;

        private const string DragDictName = "mp_arresting";
        private const string DragAnimName = "sit";
        private const int DragFlag = 49; // looping | upper body | secondary
        /// <summary>
        /// Holds the game time of the next reassert rather than a count. Starting at 0 makes the
        /// first seated tick reassert at once.
        /// </summary>
        private int _tickCounter;
        private const int ReassertIntervalMs = 1200;
        /// <summary>
        /// Limits the seat-lost log to once per episode. It is cleared again on any tick where the
        /// ped is inside.
        /// </summary>
        private bool _entering;
        /// <summary>
        /// Set once in BeginSeated and never cleared. It separates first entry, which has no grace
        /// count, from recovery after leaving the seat.
        /// </summary>
        private bool _seatEntrySettled;
        private int _seatPollGraceCount;
        /// <summary>
        /// Game time before which SeatPedTick will not issue another enter task.
        /// </summary>
        private int _debounceUntil;

        public override string DisplayName => StringTable.TextSlot13474();
        public override Color DebugColor => Color.DarkSlateGray;

        public override bool IsBlocking => true;

        public override IReadOnlyCollection<int> OwnedCrewHandles =>
            InteractEngine.GTA.Fsm.StateBase.LiveHandles(new[] { Ped });

        public PlaceInVehicleState(
            Ped ped,
            int priority,
            Vehicle vehicle,
            VehicleSeat targetSeat,
            Config config)
            : base(ped, priority)
        {
            _vehicle = vehicle;
            _targetSeat = targetSeat;
            _config = config;
        }

        public override void OnEnter()
        {
            Status = StringTable.TextSlot13475();
            // Requested early so the dictionary is likely loaded by the first BeginDrag. BeginDrag
            // skips the anim while it is not loaded.
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.TextSlot1774());

            ApplyInVehicleFlags();
            DebugUtils.Log(_config,
                string.Format(StringTable.TextSlot13476(), Ped.Handle, _vehicle?.Handle ?? 0, _targetSeat));
        }

        public override void Process()
        {
            if (IsDone)
                return;

            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            if (_vehicle == null || !_vehicle.Exists() || _vehicle.IsDead)
            {
                IsDone = true;
                return;
            }

            bool inVehicle = Ped.IsInVehicle(_vehicle);

            // First-entry phase: once the ped is inside, BeginSeated runs a single time; until
            // then, entry is re-attempted each tick, subject to the debounce.
            if (!_seatEntrySettled)
            {
                if (inVehicle)
                {
                    BeginSeated();
                    return;
                }

                SeatPedTick();
                Status = StringTable.TextSlot13477();
                return;
            }

            if (inVehicle)
            {
                _seatPollGraceCount = 0;
                _entering = false;
                Status = StringTable.TextSlot13475();

                // Reasserts every ReassertIntervalMs. For example, at GameTime 10000 with
                // _tickCounter at 0, BeginDrag runs and the next run is due at 11200.
                if (Game.GameTime >= _tickCounter)
                {
                    _tickCounter = Game.GameTime + ReassertIntervalMs;
                    BeginDrag();
                }

                return;
            }

            // The ped is outside, but an enter task is running, so the grace count restarts
            // instead of piling up.
            if (Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, Ped.Handle, EnterVehicleTaskIndex))
            {
                _seatPollGraceCount = 0;
                Status = StringTable.TextSlot13478();
                return;
            }

            // With SeatEntryGraceTicks at 20, ticks 1 through 19 only wait. The 20th consecutive
            // tick falls through to re-issue entry.
            if (++_seatPollGraceCount < SeatEntryGraceTicks)
            {
                Status = StringTable.TextSlot13478();
                return;
            }

            if (!_entering)
            {
                _entering = true;
                DebugUtils.Log(_config,
                    string.Format(StringTable.TextSlot13479(), Ped.Handle, _vehicle.Handle)
                    + string.Format(StringTable.TextSlot13480(), _seatPollGraceCount));
            }

            SeatPedTick();
            Status = StringTable.TextSlot13481();
        }

        /// <summary>Once seated: disarm, cuff, start the seated loop and snap to the target seat if needed.</summary>
        private void BeginSeated()
        {
            _seatEntrySettled = true;
            _seatPollGraceCount = 0;
            // Disarming and blocking drag-out come before cuffing.
            Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, Ped.Handle, true);
            Ped.CanBeDraggedOutOfVehicle = false;
            PassengerSecurity.SecurePassenger(Ped);
            Function.Call(Hash.SET_ENABLE_HANDCUFFS, Ped.Handle, true);
            HandcuffService.Restrain(Ped);
            BeginDrag();
            // If the ped entered a different seat than the target, it is warped into the target
            // seat.
            if (_targetSeat != VehicleSeat.None)
            {
                Ped occupant = _vehicle.GetPedOnSeat(_targetSeat);
                if (occupant == null || !occupant.Exists() || occupant.Handle != Ped.Handle)
                    Function.Call(Hash.SET_PED_INTO_VEHICLE, Ped.Handle, _vehicle.Handle, (int)_targetSeat);
            }
            Status = StringTable.TextSlot13475();
            DebugUtils.Log(_config,
                string.Format(StringTable.TextSlot13482(), Ped.Handle, _vehicle.Handle, Ped.SeatIndex));
        }

        public override void OnExit()
        {
            // Tasks are cleared only if the ped is outside a vehicle, so a seated ped's tasks are
            // left intact on exit.
            if (Ped != null && Ped.Exists() && !Ped.IsInVehicle())
                Ped.Task.ClearAll();
            // Releases the dictionary requested in OnEnter and BeginDrag.
            Function.Call(Hash.REMOVE_ANIM_DICT, StringTable.TextSlot1774());
        }

        /// <summary>
        /// Called once from OnEnter. It sets a combat attribute and several config flags by raw
        /// index, then blocks events and drag-out.
        /// </summary>
        private void ApplyInVehicleFlags()
        {
            if (Ped == null || !Ped.Exists())
                return;

            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, Ped.Handle, 3, false);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, Ped.Handle, 184, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, Ped.Handle, 429, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, Ped.Handle, 402, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, Ped.Handle, 17, true);
            Ped.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            Ped.CanBeDraggedOutOfVehicle = false;
        }

        /// <summary>
        /// Runs at seating and on every reassert interval. Cuffs are reapplied on every call, but
        /// the anim starts only when the dictionary is loaded and the clip is not already playing,
        /// so repeated calls do not restart the loop.
        /// </summary>
        private void BeginDrag()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
                return;

            Function.Call(Hash.SET_ENABLE_HANDCUFFS, Ped.Handle, true);
            HandcuffService.Restrain(Ped);

            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.TextSlot1774()))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.TextSlot1774());
                return;
            }

            if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, StringTable.TextSlot1774(), StringTable.TextSlot13070(), 3))
            {
                Function.Call(
                    Hash.TASK_PLAY_ANIM,
                    Ped.Handle,
                    StringTable.TextSlot1774(),
                    StringTable.TextSlot13070(),
                    4f,
                    -4f,
                    -1,
                    DragFlag,
                    0f,
                    false,
                    false,
                    false);
            }
        }

        private void SeatPedTick()
        {
            // Once a seat is resolved it stays in _targetSeat. If both rear seats are taken, None
            // stays and is retried on the next call.
            if (_targetSeat == VehicleSeat.None)
                _targetSeat = ResolveTargetSeat(_vehicle);
            if (_targetSeat == VehicleSeat.None)
            {
                Status = StringTable.TextSlot13483();
                return;
            }

            if (Game.GameTime < _debounceUntil)
                return;

            // An enter task that is already running is left alone rather than re-issued.
            if (Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, Ped.Handle, EnterVehicleTaskIndex))
                return;

            // For example, an issue at GameTime 5000 blocks further issues until 7000.
            _debounceUntil = Game.GameTime + SeatingDebounceMs;
            // The vehicle is unlocked before every entry attempt.
            _vehicle.LockStatus = VehicleLockStatus.Unlocked;
            Function.Call(
                Hash.TASK_ENTER_VEHICLE,
                Ped.Handle,
                _vehicle.Handle,
                20000,
                (int)_targetSeat,
                EnterSpeed,
                EnterFlags,
                0);
        }

        /// <summary>
        /// Checks native seat 1 and then seat 2, mapping them to LeftRear and RightRear, and
        /// returns None when both are taken. The seat is not reserved, so another ped can still
        /// take it.
        /// </summary>
        private static VehicleSeat ResolveTargetSeat(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
                return VehicleSeat.None;

            if (Function.Call<bool>(Hash.IS_VEHICLE_SEAT_FREE, vehicle.Handle, 1))
                return VehicleSeat.LeftRear;

            if (Function.Call<bool>(Hash.IS_VEHICLE_SEAT_FREE, vehicle.Handle, 2))
                return VehicleSeat.RightRear;

            return VehicleSeat.None;
        }
    }
}
