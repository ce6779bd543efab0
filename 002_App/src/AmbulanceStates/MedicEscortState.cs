/*
 * Runs a medic ped through escorting a living patient ped to a rear seat of a transport vehicle
 * and getting the patient aboard, one step per tick. OnEnter checks both peds, finds the vehicle
 * and a free rear seat, and builds a shadow controller and aligner that pair medic with patient.
 * Process then moves through four stages: aligning, issuing movement tasks, approaching an embark
 * point behind the chosen door, and timed enter-vehicle attempts. Every tick first confirms that
 * both peds are alive and the vehicle exists, and it finishes as soon as the patient is in the
 * vehicle, in any stage. Each failure logs a reason and sets IsDone, and OnExit undoes the patient
 * setup unless the patient ended up in a vehicle.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using App.MilitaryPatrols;
using Support;

namespace AmbulanceStates
{
    [StateAction("MEDIC_ESCORT")]
    [EditorInfo("Medic Escort & Board Patient", "Ambulance")]
    internal sealed class MedicEscortState : StateBase
    {
        private readonly GTA.Ped patient;
        private readonly Interaction interaction;
        private readonly InteractV.Configuration.Config config;
        private readonly PatrolTuning tuning;

        private GTA.Vehicle vehicle;
        /// <summary>
        /// Stays None until OnEnter picks a rear seat. UpdateBoarding may replace it with the other
        /// rear seat, and it becomes None again when neither is free.
        /// </summary>
        private GTA.VehicleSeat seat = GTA.VehicleSeat.None;
        private BoardingStage stage = BoardingStage.Aligning;
        private PedShadowController shadowController;
        private PedAligner aligner;
        /// <summary>
        /// Set by StartMovingToSeat before the stage becomes Approaching, so UpdateApproach always
        /// measures against the point for the current seat.
        /// </summary>
        private GTA.Math.Vector3 embarkPoint;
        /// <summary>
        /// Game time in milliseconds of the last TryBoard call. Together with boardAttempts it
        /// paces and caps the boarding retries.
        /// </summary>
        private int lastBoardAttemptTime;
        private int boardAttempts;

        public override string DisplayName
        {
            get
            {
                return Localization.StringTable.MedicEscortDisplayName();
            }
        }

        public override Color DebugColor
        {
            get
            {
                return Color.Orange;
            }
        }

        /// <summary>
        /// The patient is the only ped passed to LiveHandles, so the medic itself is never listed
        /// here.
        /// </summary>
        public override IReadOnlyCollection<int> OwnedCrewHandles
        {
            get
            {
                return LiveHandles(new Ped[] { patient });
            }
        }

        public MedicEscortState(GTA.Ped paramPed, int paramStateHandle, GTA.Ped patientPed, Interaction paramInteraction, InteractV.Configuration.Config paramConfig, PatrolTuning paramTuning = null) : base(paramPed, paramStateHandle)
        {
            patient = patientPed;
            interaction = paramInteraction;
            config = paramConfig;
            // A null tuning falls back to a fresh default instance, so the stage methods can read
            // tuning without null checks.
            tuning = paramTuning ?? new PatrolTuning();
            CurrentTarget = patientPed;
        }

        /// <summary>
        /// The checks run in order: participants, then vehicle, then seat. If one fails, the state
        /// ends before events are blocked or a shadow controller exists, which is why OnExit must
        /// handle a null shadowController.
        /// </summary>
        public override void OnEnter()
        {
            if (!AreParticipantsValid())
            {
                DebugUtils.Log(config, string.Format(
                    Localization.StringTable.MedicEscortInvalidParticipants(),
                    Ped?.Handle ?? 0,
                    patient?.Handle ?? 0));

                IsDone = true;
                return;
            }

            vehicle = ResolveVehicle();

            if (vehicle == null ||
                !vehicle.Exists() ||
                !TryPickRearSeat(out seat))
            {
                LogAbort(Localization.StringTable.MedicEscortNoVehicleOrSeat());
                IsDone = true;
                return;
            }

            BlockPermanentEventsForState();

            Function.Call(
                Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS,
                patient.Handle,
                true);

            // The injured clipset is requested here, well before TryBoard applies it to the
            // patient.
            Function.Call(Hash.REQUEST_ANIM_SET,
                Localization.StringTable.InjuredMovementClipset());

            this.shadowController = new PedShadowController(
                this.Ped,
                this.patient,
                global::Support.Options.Default);

            aligner = shadowController.CreateAligner();
            stage = BoardingStage.Aligning;

            Status = Localization.StringTable.MedicEscortAligningStatus();

            DebugUtils.Log(
                config,
                string.Format(
                    Localization.StringTable.MedicEscortStartedLog(),
                    Ped.Handle,
                    patient.Handle,
                    vehicle.Handle,
                    seat));
        }

        /// <summary>
        /// The in-vehicle check comes before the stage switch. This lets a patient who gets in
        /// early end the state from any stage, not only from Boarding.
        /// </summary>
        public override void Process()
        {
            if (IsDone)
            {
                return;
            }

            if (!AreParticipantsValid())
            {
                LogAbort(Localization.StringTable.MedicEscortParticipantLost());

                IsDone = true;

                return;
            }

            if (vehicle == null ||
                !vehicle.Exists())
            {
                LogAbort(Localization.StringTable.MedicEscortVehicleLost());

                IsDone = true;

                return;
            }

            if (patient.IsInVehicle(vehicle))
            {
                CompleteBoarding();
                return;
            }

            switch (stage)
            {
                case BoardingStage.Aligning:
                    UpdateAligning();
                    break;

                case BoardingStage.MovingToSeat:
                    StartMovingToSeat();
                    break;

                case BoardingStage.Approaching:
                    UpdateApproach();
                    break;

                case BoardingStage.Boarding:
                    UpdateBoarding();
                    break;
            }
        }

        /// <summary>
        /// Any aligner status other than Moving or Failed counts as success. That result moves the
        /// state to MovingToSeat and clears both peds' tasks, so the next stage starts from idle
        /// peds.
        /// </summary>
        private void UpdateAligning()
        {
            PedAligner.Status alignStatus = aligner.Update();

            Status = string.Format(
                Localization.StringTable.MedicEscortAligningDistanceStatus(),
                aligner.DistanceToSpot);

            if (alignStatus == PedAligner.Status.Moving)
            {
                return;
            }

            if (alignStatus == PedAligner.Status.Failed)
            {
                LogAbort(Localization.StringTable.MedicEscortAlignFailed() + aligner.FailureReason);
                IsDone = true;
                return;
            }

            stage = BoardingStage.MovingToSeat;

            Ped.Task.ClearAll();
            patient.Task.ClearAll();
        }

        /// <summary>
        /// While the shadow controller reports that it should not stay active, the method returns
        /// and the stage stays MovingToSeat, so it is retried every tick. Once the controller is
        /// active, the tasks are issued once and the stage advances.
        /// </summary>
        private void StartMovingToSeat()
        {
            shadowController.Tick();
            Status = Localization.StringTable.MedicEscortAttachingStatus();

            if (!shadowController.ShouldStayActive)
            {
                return;
            }

            embarkPoint = GetEmbarkPoint(seat);

            Function.Call(
                Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                Ped.Handle,
                embarkPoint.X,
                embarkPoint.Y,
                embarkPoint.Z,
                tuning.Accuracy,
                -1,
                tuning.MoveSpeed,
                true,
                vehicle.Heading);

            // The patient is tasked to follow the medic rather than the embark point, so the
            // patient reaches the door by trailing the medic.
            Function.Call(
                Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY,
                patient.Handle,
                Ped.Handle,
                tuning.HealthThreshold,
                tuning.ArmourThreshold,
                tuning.ChaseSpeedFactor,
                tuning.Accuracy,
                -1,
                0.5f,
                true);

            stage = BoardingStage.Approaching;

            DebugUtils.Log(
                config,
                string.Format(
                    Localization.StringTable.MedicEscortMovingLog(),
                    Ped.Handle,
                    patient.Handle,
                    seat));
        }

        /// <summary>
        /// tuning.MoveSpeed serves as the arrival radius here, with 1.5 added for the trailing
        /// patient. For example, with MoveSpeed 2 the medic must be within 2 units of the embark
        /// point and the patient within 3.5 before boarding starts.
        /// </summary>
        private void UpdateApproach()
        {
            shadowController.Tick();

            float medicDistance = Ped.Position.DistanceTo(embarkPoint);
            float patientDistance = patient.Position.DistanceTo(embarkPoint);

            Status = string.Format(
                Localization.StringTable.MedicEscortMovingStatus(),
                medicDistance);

            if (medicDistance > tuning.MoveSpeed || patientDistance > tuning.MoveSpeed + 1.5f)
            {
                return;
            }

            // The pairing is released and both tasks are cleared before the enter task, so the
            // follow tasks do not compete with it. The first attempt happens on this same tick.
            shadowController.Release();

            Ped.Task.ClearAll();
            patient.Task.ClearAll();

            stage = BoardingStage.Boarding;

            TryBoard();
        }

        /// <summary>
        /// Retries wait while the patient is still in an enter animation, or until
        /// tuning.RespawnDelayMs has passed since the last attempt. The attempts are capped by
        /// tuning.ReserveUnits. For example, with a cap of 3, attempts 1 to 3 run and the next
        /// retry window aborts with boardAttempts at 3.
        /// </summary>
        private void UpdateBoarding()
        {
            Status = string.Format(
                Localization.StringTable.MedicEscortBoardingStatus(),
                boardAttempts,
                tuning.ReserveUnits);

            if (patient.IsInVehicle(vehicle))
            {
                CompleteBoarding();
                return;
            }

            if (Function.Call<bool>(
                    Hash.IS_PED_GETTING_INTO_A_VEHICLE,
                    patient.Handle) ||
                Game.GameTime - lastBoardAttemptTime < tuning.RespawnDelayMs)
            {
                return;
            }

            if (boardAttempts >= tuning.ReserveUnits)
            {
                LogAbort(string.Format(Localization.StringTable.MedicEscortTooManyAttempts(), boardAttempts));
                IsDone = true;
                return;
            }

            // If another ped has taken the chosen seat, TryPickRearSeat picks again and overwrites
            // seat. When both rear seats are taken, the state aborts.
            if (!vehicle.IsSeatFree(seat) &&
                !TryPickRearSeat(out seat))
            {
                LogAbort(Localization.StringTable.MedicEscortNoFreeSeat());
                IsDone = true;
                return;
            }

            TryBoard();
        }

        /// <summary>
        /// The counter and timestamp are updated before the task is issued, so the delay in
        /// UpdateBoarding counts from this call even if the task never starts.
        /// </summary>
        private void TryBoard()
        {
            boardAttempts++;
            lastBoardAttemptTime = Game.GameTime;

            Function.Call(
                Hash.SET_PED_MOVEMENT_CLIPSET,
                patient.Handle,
                Localization.StringTable.InjuredMovementClipset(),
                0.35f);

            patient.Task.EnterVehicle(
                vehicle,
                seat,
                -1,
                tuning.Accuracy,
                EnterVehicleFlags.None);

            DebugUtils.Log(
                config,
                string.Format(
                    Localization.StringTable.MedicEscortBoardAttemptLog(),
                    patient.Handle,
                    boardAttempts,
                    vehicle.Handle,
                    seat));
        }

        /// <summary>
        /// The patient keeps its task and its event blocking after boarding. OnExit skips its reset
        /// for a patient who is in a vehicle, so these settings stay in place.
        /// </summary>
        private void CompleteBoarding()
        {
            patient.KeepTaskWhenMarkedAsNoLongerNeeded = true;

            Function.Call(
                Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS,
                patient.Handle,
                true);

            DebugUtils.Log(
                config,
                string.Format(
                    Localization.StringTable.MedicEscortBoardedLog(),
                    patient.Handle,
                    vehicle.Handle,
                    seat));

            IsDone = true;
        }

        /// <summary>
        /// The interaction's transport vehicle wins if it exists. Otherwise the medic's current
        /// vehicle is used, then its last one, and null is returned when none of them exists.
        /// </summary>
        private GTA.Vehicle ResolveVehicle()
        {
            GTA.Vehicle candidate = interaction?.TransportVehicle;

            if (candidate != null && candidate.Exists())
            {
                return candidate;
            }

            candidate = Ped.CurrentVehicle ?? Ped.LastVehicle;
            if (candidate == null || !candidate.Exists())
            {
                return null;
            }
            return candidate;
        }

        // Prefer rear left, then rear right.
        private bool TryPickRearSeat(out GTA.VehicleSeat selected)
        {
            // The vehicle field must be set before this is called. Callers treat a false result as
            // a reason to abort.
            if (vehicle != null &&
                vehicle.Exists())
            {
                if (vehicle.IsSeatFree(GTA.VehicleSeat.LeftRear))
                {
                    selected = GTA.VehicleSeat.LeftRear;
                    return true;
                }

                if (vehicle.IsSeatFree(GTA.VehicleSeat.RightRear))
                {
                    selected = GTA.VehicleSeat.RightRear;
                    return true;
                }
            }

            selected = GTA.VehicleSeat.None;
            return false;
        }

        // Coordinated rear-left / rear-right embark points.
        private GTA.Math.Vector3 GetEmbarkPoint(GTA.VehicleSeat targetSeat)
        {
            // Any seat other than LeftRear, including RightRear, gets the right-hand offset.
            float sideOffset = targetSeat == GTA.VehicleSeat.LeftRear
                ? -1.15f
                :  1.15f;

            // The offset is in the vehicle's local space, with x to the right and y forward. So
            // LeftRear gives (-1.15, -1.65, 0): a point 1.15 to the left of centre and 1.65 behind
            // it, turned into world coordinates by GetOffsetPosition.
            return vehicle.GetOffsetPosition(
                new GTA.Math.Vector3(sideOffset, -1.65f, 0.0f));
        }

        /// <summary>
        /// Runs on entry and at the start of every Process tick. A missing or dead medic or patient
        /// ends the state.
        /// </summary>
        private bool AreParticipantsValid()
        {
            return Ped != null &&
                Ped.Exists() &&
                !Ped.IsDead &&
                patient != null &&
                patient.Exists() &&
                !patient.IsDead;
        }

        /// <summary>
        /// The handles fall back to 0 because this also runs after a ped has been lost.
        /// </summary>
        private void LogAbort(string why)
        {
            DebugUtils.Log(
                config,
                string.Format(
                    Localization.StringTable.MedicEscortAbortLog(),
                    Ped?.Handle ?? 0,
                    patient?.Handle ?? 0,
                    why));
        }

        /// <summary>
        /// shadowController is null when OnEnter ended early, hence the null-conditional. The event
        /// blocking and movement clipset are restored only for a patient who is not in any vehicle.
        /// </summary>
        public override void OnExit()
        {
            shadowController?.Release();

            if (patient != null &&
                patient.Exists() &&
                !patient.IsInVehicle())
            {
                Function.Call(
                    Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS,
                    patient.Handle,
                    false);

                Function.Call(
                    Hash.RESET_PED_MOVEMENT_CLIPSET,
                    patient.Handle,
                    0.25f);
            }
        }

        /// <summary>
        /// Process dispatches on this value. Stages only move forward, in this order, and leave
        /// through IsDone rather than by stepping back.
        /// </summary>
        private enum BoardingStage
        {
            Aligning = 0,
            MovingToSeat = 1,
            Approaching = 2,
            Boarding = 3
        }
    }
}
