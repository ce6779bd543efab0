/*
 * Walks a ped to the rear of a vehicle and opens its boot through a three-step machine ticked by
 * Process. Align drives a PedAligner until the ped stands at the rear spot. Opening updates the
 * boot motion from VehicleTrunkUtils.BeginOpen until it finishes, and Done ends the state on the
 * next tick. OnEnter ends at once if the ped or vehicle is unusable or the boot is already open;
 * otherwise it may spawn a prop on the vehicle. Failures go through FailOut, which logs, destroys
 * the vehicle's registered prop and shuts an open boot. OnExit stops the trunk anim.
 */
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;

namespace AnimationStates
{
    [StateAction("OPEN_TRUNK")]
    [EditorInfo("Open Trunk", "Economy")]
    internal class OpenTrunkState : StateBase
    {
        private readonly Config _config;
        private readonly string _propModelName;
        private readonly bool _spawnProp;
        /// <summary>
        /// Largest allowed distance, in world units, between the ped and the stand spot once the
        /// aligner stops moving.
        /// </summary>
        private const float ESCAPE_DISTANCE = 4f;

        private enum TrunkStep
        {
            Align,
            Opening,
            Done
        }

        /// <summary>
        /// Starts as Align, the enum's first member, so the first Process tick begins aligning
        /// without explicit setup.
        /// </summary>
        private TrunkStep _phase;
        /// <summary>
        /// Computed once in OnEnter and reused for the aligner target, the distance check and the
        /// prop attachment, so all three agree.
        /// </summary>
        private float _standOffset;
        private Vehicle _activeTrunkVehicle;
        private PedAligner _aligner;
        private VehicleTrunkUtils.BootMotion _bootMotion;

        public override string DisplayName { get { return StringTable.OpenTrunkDisplayName(); } }
        public override Color DebugColor { get { return Color.Orange; } }

        public OpenTrunkState(Ped p, int budget, Vehicle v, Config cfg, string propModel = "") : base(p, budget)
        {
            _activeTrunkVehicle = v;
            _config = cfg;
            // A null prop name becomes blank. A prop is spawned only when the name has
            // non-whitespace text.
            _propModelName = propModel ?? StringTable.BlankText();
            _spawnProp = !string.IsNullOrWhiteSpace(_propModelName);
        }

        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead) { IsDone = true; return; }

            // Re-check on entry in case the state was queued with a stale ref.
            if (_activeTrunkVehicle == null || !_activeTrunkVehicle.Exists() || _activeTrunkVehicle.IsDead)
            {
                DebugUtils.Log(_config, string.Format(StringTable.TrunkNoVehicleLog(), Ped?.Handle));
                IsDone = true;
                return;
            }

            // Requested early; TickAlign keeps requesting until the anims report ready.
            VehicleTrunkUtils.RequestAnims();

            if (VehicleTrunkUtils.IsBootOpen(_activeTrunkVehicle))
            {
                // Boot already open -- skip the anim entirely.
                IsDone = true;
                return;
            }

            _standOffset = VehicleTrunkUtils.RearStandOffset(_activeTrunkVehicle);
            _aligner = new PedAligner(
                Ped,
                _activeTrunkVehicle,
                _standOffset,
                false, 0f, 0.45f, false, 0f, 0f, 0f, false, false);
            // The prop is placed only after the boot is confirmed closed. If the model fails to
            // load or create, this only logs and the state carries on.
            SpawnReturnProp();
            Status = StringTable.TrunkApproachStatus();

            DebugUtils.Log(_config, string.Format(StringTable.TrunkEnterLog(), Ped.Handle, _activeTrunkVehicle.Handle, _activeTrunkVehicle.DisplayName)
                + string.Format(StringTable.TrunkStandOffsetLog(), _standOffset));
        }

        public override void Process()
        {
            // If the vehicle we were standing at died or got removed mid-interaction,
            // bail out rather than tick the timer down on a stale ref.
            if (_activeTrunkVehicle == null || !_activeTrunkVehicle.Exists() || _activeTrunkVehicle.IsDead)
            {
                FailOut(StringTable.TrunkVehicleLostReason());
                return;
            }

            switch (_phase)
            {
                case TrunkStep.Align:
                    TickAlign();
                    break;
                case TrunkStep.Opening:
                    TickOpen();
                    break;
                case TrunkStep.Done:
                    IsDone = true;
                    break;
            }
        }

        private void TickAlign()
        {
            if (_aligner == null) { IsDone = true; return; }

            // Moving keeps the state in Align and reports the remaining distance. Failed ends
            // through FailOut. Any other status falls through to the distance and anim checks.
            var aligned = _aligner.Update();
            if (aligned == PedAligner.Status.Moving)
            {
                Status = string.Format(StringTable.TrunkAligningStatus(), _aligner.DistanceToSpot);
                return;
            }
            if (aligned == PedAligner.Status.Failed)
            {
                FailOut(StringTable.TrunkAlignFailedPrefix() + _aligner.FailureReason + StringTable.TextSlot7());
                return;
            }

            // Guards against the aligner reporting done while the ped is out of reach. Example: 5
            // units from the spot is above 4, so the state fails.
            float d = Ped.Position.DistanceTo(VehicleTrunkUtils.StandingSpot(_activeTrunkVehicle, _standOffset));
            if (d > ESCAPE_DISTANCE) { FailOut(StringTable.TrunkTooFarReason()); return; }
            // Missing anims do not fail the state; it stays in Align and re-requests them every
            // tick.
            if (!VehicleTrunkUtils.AnimsReady())
            {
                VehicleTrunkUtils.RequestAnims();
                Status = StringTable.TrunkLoadingAnimsStatus();
                return;
            }

            // A null motion is treated by TickOpen as already finished.
            _bootMotion = VehicleTrunkUtils.BeginOpen(Ped, _activeTrunkVehicle);
            _phase = TrunkStep.Opening;
            Status = StringTable.TrunkOpeningStatus();
        }

        private void TickOpen()
        {
            // The state stays in Opening while the motion reports unfinished. Done is set here,
            // and IsDone follows on the next Process tick.
            _bootMotion?.Update();
            if (_bootMotion != null && !_bootMotion.IsFinished) return;

            _bootMotion = null;
            _phase = TrunkStep.Done;
            Status = StringTable.TrunkOpenedStatus();
        }

        private void FailOut(string why)
        {
            DebugUtils.Log(_config, string.Format(StringTable.TrunkFailLog(), Ped.Handle, why));
            // Removes the prop registered for this vehicle in SpawnReturnProp, so a failed attempt
            // leaves no prop behind.
            Support.VehiclePropAttacher.DestroyProp(_activeTrunkVehicle);
            CloseBootIfForced();
            IsDone = true;
        }

        private void SpawnReturnProp()
        {
            if (!_spawnProp || Ped == null || !Ped.Exists()) return;

            Model m = new Model(_propModelName);
            // Waits up to 500 ms for the model; if it is still not loaded, the prop is skipped.
            m.Request(500);
            if (!m.IsLoaded)
            {
                DebugUtils.Log(_config, string.Format(StringTable.TrunkPropLoadFailLog(), Ped.Handle, _propModelName));
                m.MarkAsNoLongerNeeded();
                return;
            }

            Prop prop = World.CreateProp(m, _activeTrunkVehicle.Position, false, false);
            // The model is released as soon as creation was tried, whether or not the prop exists.
            m.MarkAsNoLongerNeeded();
            if (prop == null || !prop.Exists())
            {
                DebugUtils.Log(_config, string.Format(StringTable.TrunkPropCreateFailLog(), Ped.Handle, _propModelName));
                return;
            }

            Support.VehiclePropAttacher.AttachPropToVehicle(_activeTrunkVehicle, prop, _standOffset);
            // Registration ties the prop to the vehicle, which lets FailOut find and destroy it
            // later.
            Support.VehiclePropAttacher.RegisterProp(_activeTrunkVehicle, prop);
            DebugUtils.Log(_config, string.Format(StringTable.TrunkPropSpawnedLog(), Ped.Handle, _propModelName, _activeTrunkVehicle.Handle));
        }

        private void CloseBootIfForced()
        {
            if (_activeTrunkVehicle == null || !_activeTrunkVehicle.Exists()) return;
            if (!VehicleTrunkUtils.IsBootOpen(_activeTrunkVehicle)) return;

            // Door index 5 is the boot. The door is only shut when it is open, which covers a boot
            // that opened partway through a failure.
            Function.Call(Hash.SET_VEHICLE_DOOR_SHUT, _activeTrunkVehicle.Handle, 5, false);
        }

        public override void OnExit()
        {
            // Stops the trunk anim with a -4 blend out, only on a live ped. The boot is left as it
            // is on a normal exit.
            if (Ped != null && Ped.Exists() && !Ped.IsDead)
            {
                Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle,
                    StringTable.TrunkAnimDict(), StringTable.TrunkAnimName(), -4f);
            }
        }
    }
}
