/*
 * Runs an NPC through a staged attack in the game world. It leaves its vehicle, the vehicle's
 * driver is sent to a set point, and the NPC walks to a target entity or fallback point. There it
 * plays a taunt and a scenario, and 1800 ms later an explosion is created at its position and its
 * health is set to zero. Companions have event reactions blocked on entry and unblocked on
 * detonation or timeout. Process runs one phase per call, and the smaller of Duration and
 * timeoutMs ends the state in any phase.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Runtime;
using InteractV.Models;
using Support;
using System.Collections.Generic;
using System.Drawing;
using InteractV.Helpers;
using InteractV.Configuration;
using Localization;

namespace App.Hostage
{
    /// <summary>
    /// Falso negócio kamikaze.
    /// Sai do veículo, vai até o alvo, inicia um cenário e explode.
    /// O motorista do veículo segue para o ponto de destino definido.
    /// </summary>
    [StateAction("DEAL_SUICIDE_BOMB")]
    [EditorInfo("Faux deal kamikaze", "Combat")]
    internal class SuicideBomberState : StateBase
    {
        /// <summary>
        /// Done is set only after detonation, and Process has no case for it, so later calls only
        /// run the checks above the switch.
        /// </summary>
        private enum BombPhase { ExitVehicle, Approach, Detonate, Done }

        private readonly List<Ped> companions;
        private readonly Entity target;
        private readonly Vector3 detonationPos;
        private readonly Vector3 driveToPos;
        private readonly Config config;
        private readonly float triggerDistance;
        private readonly int timeoutMs;
        private Vehicle vehicle;
        private BombPhase phase = BombPhase.ExitVehicle;
        private int nextMoveTime;
        private int detonateTime;
        private bool driverDispatched;

        public override string DisplayName => StringTable.SuicideBomb();
        public override Color DebugColor => Color.OrangeRed;

        public SuicideBomberState(Ped agressor, int actionDuration, List<Ped> targetPeds, Entity targetEntity, Vector3 boomPos, Vector3 getInPos, Config config, float triggerRadius = 6f, int fastForwardTimeoutMs = 30_000)
            : base(agressor, actionDuration)
        {
            companions = targetPeds ?? new List<Ped>();
            target = targetEntity;
            detonationPos = boomPos;
            driveToPos = getInPos;
            this.config = config;
            // Both values are clamped, so a radius of 1 becomes 2 and a timeout of 3000 becomes
            // 5000.
            triggerDistance = System.Math.Max(2f, triggerRadius);
            timeoutMs = System.Math.Max(5000, fastForwardTimeoutMs);
        }

        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            // Captured once; it is null when the ped starts on foot, which sends ExitVehicle
            // straight on to Approach.
            vehicle = Ped.CurrentVehicle;
            foreach (Ped ped in companions)
            {
                if (ped == null || !ped.Exists() || ped.IsDead)
                {
                    continue;
                }

                // Only ReleaseCompanions undoes this blocking.
                ped.BlockPermanentEvents = true;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);
            }

            Status = StringTable.StatusBoardingAndPreparing();
        }

        public override void Process()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            int now = Game.GameTime;
            // Example: Duration 60000 and timeoutMs 30000 end the state 30 s after it starts,
            // whatever the phase.
            if (now - StartTime > System.Math.Min(Duration, timeoutMs))
            {
                DebugUtils.Log(config, string.Format(StringTable.BomberTimeout(), Ped.Handle));
                ReleaseCompanions();
                IsDone = true;
                return;
            }

            switch (phase)
            {
                case BombPhase.ExitVehicle:
                    ExitVehicle(now);
                    break;

                case BombPhase.Approach:
                    Approach(now);
                    break;

                case BombPhase.Detonate:
                    Detonate(now);
                    break;
            }
        }

        private void ExitVehicle(int now)
        {
            // The leave task is issued again on each call until the ped is out.
            if (Ped.IsInVehicle() && vehicle != null && vehicle.Exists())
            {
                PedUtils.TaskLeaveVehicle(null, Ped, vehicle, 0, StringTable.LeaveVehicleReason());
                Status = StringTable.LeavingVehicle();
                return;
            }

            // The driver is dispatched only once the ped is out, so the vehicle does not leave
            // with it aboard.
            DispatchDriver();
            phase = BombPhase.Approach;
            // Zero makes the first Approach call issue a move task at once.
            nextMoveTime = 0;
        }

        private void Approach(int now)
        {
            Vector3 targetPos = GetDestination();
            // The distance is measured to the current destination on every call, so a moving
            // target is followed.
            if (Ped.Position.DistanceTo(targetPos) <= triggerDistance)
            {
                PedSpeech.PlaySpeech(Ped, StringTable.TauntLine2(), StringTable.SpeechParams());
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, Ped.Handle, StringTable.BomberScenario(), 0, true);

                // Detonation comes 1800 ms after reaching the trigger distance.
                detonateTime = now + 1800;
                phase = BombPhase.Detonate;
                Status = StringTable.BomberInPosition();
                return;
            }

            // Move tasks are re-issued at most every 1200 ms, so the path tracks a moving target
            // without restarting the task every frame.
            if (now >= nextMoveTime)
            {
                nextMoveTime = now + 1200;
                if (target != null && target.Exists())
                {
                    Function.Call(Hash.TASK_GO_TO_ENTITY, Ped.Handle, target.Handle, -1, triggerDistance, 1.2f, 1073741824, 0);
                }
                else
                {
                    Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle, targetPos.X, targetPos.Y, targetPos.Z, 1.2f, -1, triggerDistance, false, 0f);
                }

                Status = StringTable.ApproachingTargetStatus();
            }
        }

        private void Detonate(int now)
        {
            // Keeps the ped facing the destination during the countdown.
            Ped.Task.LookAt(GetDestination(), 500);
            if (now < detonateTime)
            {
                return;
            }

            // The explosion is placed at the ped's own position, not at the destination.
            Vector3 boom = Ped.Position;
            Function.Call(Hash.ADD_EXPLOSION, boom.X, boom.Y, boom.Z, 0, 8.0f, true, false, 1.0f);
            // Health is forced to zero so the ped is dead regardless of the blast.
            Ped.Health = 0;

            ReleaseCompanions();
            phase = BombPhase.Done;
            IsDone = true;
            Status = StringTable.BomberDetonated();
        }

        private void DispatchDriver()
        {
            if (driverDispatched)
            {
                return;
            }

            // The flag is set before the vehicle check, so a missing vehicle is never retried.
            driverDispatched = true;
            if (vehicle == null || !vehicle.Exists())
                return;

            // A companion in the driver seat is preferred; otherwise any companion still in the
            // vehicle is used, and the bomber itself is always excluded.
            Ped driver = null;
            foreach (Ped ped in companions)
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.Handle == Ped.Handle) continue;
                if (ped.IsInVehicle(vehicle) && ped.SeatIndex == VehicleSeat.Driver)
                {
                    driver = ped;
                    break;
                }
            }

            if (driver == null)
            {
                foreach (Ped ped in companions)
                {
                    if (ped == null || !ped.Exists() || ped.IsDead || ped.Handle == Ped.Handle) continue;
                    if (ped.IsInVehicle(vehicle))
                    {
                        driver = ped;
                        break;
                    }
                }
            }

            if (driver != null)
            {
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, driver.Handle, vehicle.Handle, driveToPos.X, driveToPos.Y, driveToPos.Z, 40f, 786603, 10f);
            }
        }

        private void ReleaseCompanions()
        {
            foreach (Ped ped in companions)
            {
                if (ped == null || !ped.Exists() || ped.IsDead) continue;
                ped.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);
            }
        }

        private Vector3 GetDestination()
        {
            // Uses the target's position first, then the configured point unless it is zero, and
            // otherwise a point 5 m ahead of the ped, recomputed from its current position and
            // facing on each call.
            if (target != null && target.Exists())
                return target.Position;
            if (detonationPos != Vector3.Zero)
                return detonationPos;
            return Ped.Position + Ped.ForwardVector * 5f;
        }
    }
}
