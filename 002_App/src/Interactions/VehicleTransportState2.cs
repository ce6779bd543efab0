/*
 * Keeps a ped positioned against a target until the target is dead, gone or seated in a rear seat,
 * then switches the ped to returning to a vehicle. Until then, Process uses CombatUtils tactical
 * positioning when a Config is present and otherwise aims at the target again every 2000 ms. The
 * switch creates a BackupVehicleState and enters it at once. From then on Process only drives that
 * sub-state and ends this state when it finishes. While the stored vehicle is missing, each tick
 * tries to replace it with the interaction's transport vehicle.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Runtime;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Enums;
using InteractV.Configuration;
using Support;
using System.Drawing;
using System.Linq;

namespace Interactions
{
    internal class VehicleTransportState2 : StateBase
    {
        private Vehicle _vehicle;
        private Ped _target;
        private Interaction _interaction;
        private Config _config;
        /// <summary>
        /// Set once by ActivateDepartureMode; afterwards Process only forwards to _subState.
        /// </summary>
        private bool _coverActivated;
        /// <summary>
        /// Next game time for a move or aim order; shared with CombatUtils through ref.
        /// </summary>
        private int _lastMoveTime;
        private BackupVehicleState _subState;
        /// <summary>
        /// A single CopAggressive profile shared by every instance.
        /// </summary>
        private static readonly TacticalConfig _cfg = TacticalConfig.CopAggressive;

        public override string DisplayName => LanguageManager.Get("STATE_COMBAT_COVER_DISPLAY");
        public override Color DebugColor => Color.Navy;
        public override bool IsBlocking => false;

        public VehicleTransportState2(Ped ped, int duration, Vehicle vehicle, Ped target, Interaction interaction, Config config = null) 
            : base(ped, duration)
        {
            _vehicle = vehicle;
            _target = target;
            _interaction = interaction;
            _config = config;
        }

        public override void OnEnter()
        {
            RefreshVehicleReference();

            // A ped already seated in the assigned vehicle finishes immediately.
            if (_vehicle != null && _vehicle.Exists() && Ped.IsInVehicle(_vehicle))
            {
                IsDone = true;
                return;
            }
            Status = LanguageManager.Get("STATE_COMBAT_COVER_STATUS");
        }

        public override void Process()
        {
            RefreshVehicleReference();

            if (_coverActivated)
            {
                ProcessSubState();
                return;
            }

            bool targetDead = _target == null || !_target.Exists() || _target.IsDead;
            
            // Hand over once the target is dead or seated in the back of a vehicle
            if ((!targetDead && _target.IsInVehicle() && (_target.SeatIndex == VehicleSeat.LeftRear || _target.SeatIndex == VehicleSeat.RightRear)) || targetDead)
            {
                ActivateDepartureMode();
                return;
            }

            Status = LanguageManager.Get("STATE_COMBAT_COVER_STATUS");

            if (_config != null)
            {
                CombatUtils.ApplyTacticalPositioning(_config, Ped, _target, false, true, ref _lastMoveTime, LanguageManager.Get("STATE_COMBAT_COVER_STATUS_REPOSITION"), _cfg);
            }
            else if (Game.GameTime >= _lastMoveTime)
            {
                _lastMoveTime = Game.GameTime + 2000;
                Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, Ped.Handle, _target.Handle, 2000, false);
            }
        }

        private void ActivateDepartureMode()
        {
            _coverActivated = true;
            Ped.Task.ClearAll();
            
            // May be null when no vehicle qualifies; the override below can still replace it.
            Vehicle fallback = GetCombatVehicle();
            
            // While the arrest is departing, prefer the assigned vehicle
            if (_interaction != null && _interaction.ArrestState == ArrestState.Departing && _vehicle != null && _vehicle.Exists())
            {
                fallback = _vehicle;
            }

            // The sub-state gets this state's full Duration, not the time that remains.
            _subState = new BackupVehicleState(Ped, Duration, fallback, _interaction, _config, false);
            _subState.OnEnter();
            Status = LanguageManager.Get("STATE_COMBAT_COVER_STATUS_RETURN_VEHICLE");
        }

        private void RefreshVehicleReference()
        {
            // Keeps a vehicle that still exists; otherwise it adopts the interaction's transport
            // vehicle if that exists, and leaves the missing reference in place when neither does.
            if (_vehicle != null && _vehicle.Exists()) return;
            if (_interaction?.TransportVehicle != null && _interaction.TransportVehicle.Exists())
            {
                _vehicle = _interaction.TransportVehicle;
            }
        }

        /// <summary>
        /// Checks in order: the transport vehicle if this ped drives it, then this ped's driveable
        /// vehicle from AlliesA or AlliesB, then its last vehicle and finally its current one if
        /// driveable and emergency (current: emergency only). Returns null when none qualifies.
        /// </summary>
        private Vehicle GetCombatVehicle()
        {
            if (_interaction == null) return null;
            
            if (_interaction.TransportDriver != null && _interaction.TransportDriver.Exists() && _interaction.TransportDriver.Handle == Ped.Handle &&
                _interaction.TransportVehicle != null && _interaction.TransportVehicle.Exists())
            {
                return _interaction.TransportVehicle;
            }
            
            // Allies are matched by handle; AlliesA is searched first, so an entry there wins.
            var selfAlly = _interaction.AlliesA.FirstOrDefault(a => a.Ped != null && a.Ped.Handle == Ped.Handle) ??
                           _interaction.AlliesB.FirstOrDefault(a => a.Ped != null && a.Ped.Handle == Ped.Handle);
                            
            if (selfAlly?.Vehicle != null && selfAlly.Vehicle.Exists() && selfAlly.Vehicle.IsDriveable)
            {
                return selfAlly.Vehicle;
            }
            
            if (Ped.LastVehicle != null && Ped.LastVehicle.Exists() && Ped.LastVehicle.IsDriveable && VehicleClassifier.IsEmergencyVehicle(Ped.LastVehicle))
            {
                return Ped.LastVehicle;
            }

            if (Ped.IsInVehicle() && VehicleClassifier.IsEmergencyVehicle(Ped.CurrentVehicle))
            {
                return Ped.CurrentVehicle;
            }

            return null;
        }

        private void ProcessSubState()
        {
            if (_subState == null)
            {
                IsDone = true;
                return;
            }

            _subState.Process();
            // The sub-state is exited and set to null here, so OnExit does not exit it a second
            // time.
            if (_subState.IsDone)
            {
                _subState.ExitState();
                _subState = null;
                IsDone = true;
            }
        }

        public override void OnExit()
        {
            if (_subState != null)
            {
                _subState.ExitState();
                _subState = null;
            }
            
            // Tasks are cleared only for a ped on foot, so a ped already in a vehicle keeps its
            // current task.
            if (!Ped.IsInVehicle())
            {
                Ped.Task.ClearAll();
            }
        }
    }
}
