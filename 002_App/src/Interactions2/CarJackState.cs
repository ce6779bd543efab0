/*
 * Runs one ped through stealing a vehicle: it picks the car, walks the ped to it, gets the driver
 * out or goes around them, seats the ped behind the wheel, then gives it a wander-drive task and
 * finishes. OnEnter picks the vehicle and the first stage. Each Process call checks the ped, the
 * vehicle and the time budget, then runs the update for the current Stage. The stages share
 * nextActionTime as a retry clock and stageStart as a per-stage timer, and most transitions reset
 * both. Driver cleanup goes through ReleaseDriver, Finish and OnExit, and driverReleased guards
 * it.
 */
using System.Drawing;
using GTA;
using GTA.Native;
using InteractEngine.GTA;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace Interactions2
{
    internal class CarJackState : StateBase
    {
        public override string DisplayName => StringTable.CarJackName();

        public override Color DebugColor => Color.DarkRed;
        private readonly Ped target;
        private readonly Vehicle requestedVehicle;
        private readonly Config config;
        private readonly bool forceful;
        /// <summary>
        /// The vehicle actually used, as chosen by ResolveVehicle in OnEnter; TargetVehicle returns
        /// null before OnEnter has run.
        /// </summary>
        private Vehicle vehicle;
        /// <summary>
        /// Set only when the resolved vehicle had a living driver at OnEnter; it stays null or dead
        /// when the takeover starts with an empty seat.
        /// </summary>
        private Ped driver;
        private Stage stage = Stage.Approach;
        private int stageStart;
        /// <summary>
        /// Shared retry clock: each stage re-issues its task only once GameTime reaches this value,
        /// and setting it to 0 makes the next update act at once.
        /// </summary>
        private int nextActionTime;
        /// <summary>
        /// Separate from nextActionTime so that holding the driver in place never delays the
        /// jacker's own tasks.
        /// </summary>
        private int nextHoldTime;
        private bool hasShouted;
        /// <summary>
        /// Set once by ReleaseDriver, so Finish and OnExit skip the unblock-and-release they would
        /// otherwise repeat.
        /// </summary>
        private bool driverReleased;
        private const float ApproachDistance = 3f;
        private const int AimTime = 1500;
        private const int ExitTimeout = 6000;
        private const int RetryInterval = 2500;
        private const float WalkSpeed = 2.5f;
        private const int MinDriveSpeed = 8;
        private const int HoldDrivingStyle = 262275;
        private const int EscapeDrivingStyle = 787252;
        private const float DriveSpeed = 30f;
        private const int DriveDelay = 1000;
        private const int ExtraTime = 5000;

        public Vehicle TargetVehicle()
        {
            return vehicle;
        }

        private bool succeeded;

        public bool Succeeded()
        {
            return succeeded;
        }

        private void SetSucceeded(bool value)
        {
            succeeded = value;
        }

        /// <summary>
        /// Both shorter constructors default to the forceful path, which skips aiming and goes
        /// straight for the driver seat.
        /// </summary>
        public CarJackState(Ped ped, int duration, Ped target, Config config = null)
            : this(ped, duration, target, null, config, true)
        {
        }

        public CarJackState(Ped ped, int duration, Ped target, Vehicle vehicle, Config config = null)
            : this(ped, duration, target, vehicle, config, true)
        {
        }

        public CarJackState(Ped ped, int duration, Ped target, Vehicle vehicle, Config config, bool forceful)
            : base(ped, duration)
        {
            this.target = target;
            requestedVehicle = vehicle;
            this.config = config;
            this.forceful = forceful;
            // CurrentTarget starts as the requested target and is switched to the actual driver in
            // OnEnter if one is found.
            CurrentTarget = target;
        }

        public override void OnEnter()
        {
            // If no usable vehicle resolves, the state finishes in OnEnter and Process returns
            // early on IsDone.
            vehicle = ResolveVehicle();
            if (!IsUsable(vehicle))
            {
                Finish(StringTable.PooledText12796());
                return;
            }

            driver = vehicle.Driver;
            // With no living driver there is nothing to hold or scare, so the state skips to the
            // seat-taking stage without reserving anyone.
            if (driver == null || !driver.Exists() || driver.IsDead)
            {
                EnsureWeapon();
                vehicle.LockStatus = VehicleLockStatus.Unlocked;
                StartTakeover();
                DebugUtils.Log(config, string.Format(StringTable.PooledText12797(), vehicle.Handle));
                return;
            }

            CurrentTarget = driver;
            // The reservation outlasts the state's own budget by ExtraTime; for example, a
            // Duration of 20000 reserves the driver for 25000 ms.
            PedQuery.ReservePed(driver.Handle, Duration + ExtraTime);
            if (forceful)
            {
                // Only forceful jacks block the driver's reactions during the approach;
                // ForceTakeover lifts this block on arrival.
                driver.BlockPermanentEvents = true;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, driver.Handle, true);
            }

            EnsureWeapon();
            vehicle.LockStatus = VehicleLockStatus.Unlocked;
            stage = Stage.Approach;
            stageStart = Game.GameTime;
            // Called before the first GoToVehicle so the car is held still from the first frame
            // rather than after the first retry interval.
            HoldDriver();
            GoToVehicle();
        }

        public override void Process()
        {
            if (IsDone)
                return;
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                Finish(StringTable.PooledText12798());
                return;
            }

            if (!IsUsable(vehicle))
            {
                Finish(StringTable.PooledText12799());
                return;
            }

            // StartTime and Duration come from the base; once the elapsed time passes Duration,
            // the attempt fails no matter which stage it is in.
            if (Game.GameTime - StartTime > Duration)
            {
                Finish(StringTable.PooledText12800());
                return;
            }

            switch (stage)
            {
                case Stage.Approach:
                    UpdateApproach();
                    break;
                case Stage.Aim:
                    UpdateAim();
                    break;
                case Stage.ExitVehicle:
                    UpdateExitVehicle();
                    break;
                case Stage.Recover:
                    // Recover is handled by UpdateTakeover; both StartTakeover and ForceTakeover
                    // lead here.
                    UpdateTakeover();
                    break;
                case Stage.Drive:
                    UpdateDrive();
                    break;
            }
        }

        private void UpdateApproach()
        {
            HoldDriver();
            // The literal 3f is the arrival radius. The approach task is re-issued every
            // RetryInterval until the ped is inside it.
            if (Ped.Position.DistanceTo(vehicle.Position) <= 3f)
            {
                if (forceful)
                {
                    ForceTakeover();
                    return;
                }

                stage = Stage.Aim;
                stageStart = Game.GameTime;
                // Zeroing the clock makes UpdateAim start aiming on its first call.
                nextActionTime = 0;
                Status = StringTable.PooledText12801();
                return;
            }

            if (Game.GameTime >= nextActionTime)
                GoToVehicle();
        }

        private void UpdateAim()
        {
            HoldDriver();
            if (driver == null || !driver.Exists() || driver.IsDead)
            {
                Finish(StringTable.PooledText12802());
                return;
            }

            if (Game.GameTime >= nextActionTime)
            {
                // Each aim task lasts 2250 ms but is renewed every 1500 ms, so the tasks overlap
                // by 750 ms and the aim does not lapse between renewals.
                Ped.Task.AimGunAtEntity(driver, 2250, false);
                nextActionTime = Game.GameTime + 1500;
            }

            if (!hasShouted)
            {
                hasShouted = true;
                PedSpeech.PlaySpeech(Ped, StringTable.CarJackShout(), StringTable.ShoutSpeechParams());
            }
            // The driver is only told to leave once the ped has aimed for 1500 ms since entering
            // the Aim stage; the shout above plays once, on the first call.
            if (Game.GameTime - stageStart < 1500)
                return;

            if (driver.IsInVehicle(vehicle))
                PedUtils.TaskLeaveVehicle(config, driver, vehicle, 0, StringTable.PooledText12803());
            stage = Stage.ExitVehicle;
            stageStart = Game.GameTime;
            // The first leave order was just given, so the next retry waits one full
            // RetryInterval.
            nextActionTime = Game.GameTime + RetryInterval;
            Status = StringTable.PooledText12804();
        }

        private void UpdateExitVehicle()
        {
            // A driver who is gone or already out of the car counts as a completed exit: they are
            // sent fleeing and the takeover begins.
            if (driver == null || !driver.Exists() || !driver.IsInVehicle(vehicle))
            {
                ReleaseDriver();
                StartTakeover();
                return;
            }

            if (Game.GameTime >= nextActionTime)
            {
                PedUtils.TaskLeaveVehicle(config, driver, vehicle, 0, StringTable.PooledText12805());
                nextActionTime = Game.GameTime + RetryInterval;
            }

            // The leave order is repeated every 2500 ms; with the 6000 ms limit that allows
            // retries at about 2500 and 5000 ms before the attempt fails.
            if (Game.GameTime - stageStart > ExitTimeout)
            {
                Finish(StringTable.PooledText12806());
            }
        }

        private void UpdateTakeover()
        {
            // Success is decided only here, when the ped is in this vehicle's driver seat; the
            // Drive stage then waits DriveDelay before issuing the drive task.
            if (Ped.IsInVehicle(vehicle) && Ped.SeatIndex == VehicleSeat.Driver)
            {
                SetSucceeded(true);
                PedQuery.ClaimVehicle(vehicle);
                // Records the driver if they still exist, else the original target, else 0.
                PedQuery.RegisterVictim((driver != null && driver.Exists()) ? driver.Handle : ((target != null) ? target.Handle : 0));
                ReleaseDriver();
                stage = Stage.Drive;
                stageStart = Game.GameTime;
                nextActionTime = Game.GameTime + DriveDelay;
                Status = StringTable.PooledText12807();
                return;
            }

            Ped currentDriver = vehicle.Driver;
            // Someone else is in the driver seat: the forceful path keeps re-issuing the enter
            // task (which can pull them out), while the non-forceful path only waits.
            if (currentDriver != null && currentDriver.Exists() && currentDriver.Handle != Ped.Handle)
            {
                if (forceful)
                {
                    if (Game.GameTime >= nextActionTime && !PedVehicleActions.IsEnteringVehicle(Ped) && !PedVehicleActions.IsPedRagdolling(Ped))
                    {
                        EnterDriverSeat();
                    }
                    Status = StringTable.PooledText12808();
                    return;
                }

                Status = StringTable.PooledText12809();
                return;
            }

            // With the seat empty, seating is retried every RetryInterval, but never while the ped
            // is already entering or ragdolling, which would interrupt that action.
            if (Game.GameTime >= nextActionTime && !PedVehicleActions.IsEnteringVehicle(Ped) && !PedVehicleActions.IsPedRagdolling(Ped))
            {
                PedVehicleActions.SeatPedInVehicle(Ped, vehicle, VehicleSeat.Driver, 12000, 2f);
                nextActionTime = Game.GameTime + RetryInterval;
                Status = StringTable.PooledText12810();
            }
        }

        private void UpdateDrive()
        {
            if (Game.GameTime < nextActionTime)
                return;
            if (!Ped.IsInVehicle(vehicle) || Ped.SeatIndex != VehicleSeat.Driver)
            {
                // If the ped has left the seat, the attempt fails once ExtraTime (5000 ms) has
                // passed since success; succeeded stays true either way.
                if (Game.GameTime - stageStart > ExtraTime)
                {
                    Finish(StringTable.PooledText12811());
                }

                return;
            }

            vehicle.IsEngineRunning = true;
            Function.Call(Hash.SET_DRIVER_ABILITY, Ped.Handle, 1f);
            Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, Ped.Handle, 1f);
            Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, Ped.Handle, vehicle.Handle, 30f, EscapeDrivingStyle);
            Function.Call(Hash.SET_DRIVE_TASK_DRIVING_STYLE, Ped.Handle, EscapeDrivingStyle);
            // Keep-task lets the escape drive carry on after this state ends, which the Finish
            // call right below does straight away.
            Function.Call(Hash.SET_PED_KEEP_TASK, Ped.Handle,
                true);
            Finish(StringTable.PooledText12812());
        }

        private void GoToVehicle()
        {
            // The task has no time limit (-1). It uses 2.5 as both the stop distance and the speed
            // and is refreshed every RetryInterval by UpdateApproach.
            Function.Call(Hash.TASK_GO_TO_ENTITY, Ped.Handle, vehicle.Handle, -1, 2.5f, 2.5f, 1073741824, 0);
            nextActionTime = Game.GameTime + RetryInterval;
            Status = StringTable.PooledText12813();
        }

        private void StartTakeover()
        {
            stage = Stage.Recover;
            stageStart = Game.GameTime;
            nextActionTime = 0;
            vehicle.LockStatus = VehicleLockStatus.Unlocked;
            Status = StringTable.PooledText12810();
        }

        /// <summary>
        /// Forceful arrival: it skips the Aim and ExitVehicle stages and unblocks the driver so
        /// they can react while the ped enters the driver seat.
        /// </summary>
        private void ForceTakeover()
        {
            stage = Stage.Recover;
            stageStart = Game.GameTime;
            nextActionTime = 0;
            vehicle.LockStatus = VehicleLockStatus.Unlocked;
            if (driver != null && driver.Exists())
            {
                driver.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, driver.Handle,
                    false);
            }

            EnterDriverSeat();
            Status = StringTable.PooledText12808();
            DebugUtils.Log(config,
                string.Format(StringTable.PooledText12814(), Ped.Handle, vehicle.Handle, driver != null ? driver.Handle.ToString() : StringTable.TextSlot104()));
        }

        private void EnterDriverSeat()
        {
            // Seat index -1 is the driver seat in these natives. The 12000 ms timeout gives the
            // ped time to pull out an occupant, and retries are paced by RetryInterval.
            Function.Call(Hash.TASK_ENTER_VEHICLE, Ped.Handle, vehicle.Handle, 12000, -1, 2f, 8, 0);
            nextActionTime = Game.GameTime + RetryInterval;
        }

        private void HoldDriver()
        {
            // Does nothing once the driver has died, left or is gone. Otherwise the 2200 ms temp
            // action is renewed every 1800 ms, overlapping by 400 ms.
            if (Game.GameTime < nextHoldTime || driver == null || !driver.Exists() || driver.IsDead || !driver.IsInVehicle(vehicle))
                return;
            Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, driver.Handle, vehicle.Handle, 27, 2200);
            Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, driver.Handle, 0f);
            Function.Call(Hash.SET_DRIVE_TASK_DRIVING_STYLE, driver.Handle, HoldDrivingStyle);
            nextHoldTime = Game.GameTime + 1800;
        }

        private void ReleaseDriver()
        {
            // Runs at most once per state: it unblocks the driver, sends them fleeing from the ped
            // within 150 units for 20000 ms, and drops the reservation.
            if (driverReleased)
                return;
            driverReleased = true;
            if (driver != null && driver.Exists() && !driver.IsDead)
            {
                driver.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, driver.Handle,
                    false);
                Function.Call(Hash.TASK_SMART_FLEE_PED, driver.Handle, Ped.Handle, 150f, 20000, false, false);
                PedQuery.ReleasePed(driver.Handle);
            }
        }

        private Vehicle ResolveVehicle()
        {
            // The requested vehicle wins if usable; otherwise the target's current car, then its
            // last car. Those two are checked only for existence here, and OnEnter applies
            // IsUsable afterwards.
            if (IsUsable(requestedVehicle))
            {
                return requestedVehicle;
            }

            if (target != null && target.Exists())
            {
                if (target.IsInVehicle())
                    return target.CurrentVehicle;
                if (target.LastVehicle != null && target.LastVehicle.Exists())
                    return target.LastVehicle;
            }

            return null;
        }

        private static bool IsUsable(Vehicle candidate)
        {
            return candidate != null && candidate.Exists() && !candidate.IsDead && candidate.IsDriveable;
        }

        private void EnsureWeapon()
        {
            Weapon current = Ped.Weapons.Current;
            // An existing firearm is kept. A null, unarmed or melee selection is replaced by a
            // pistol with 120 rounds, so the Aim stage always has a gun to point.
            if (current != null && current.Group != WeaponGroup.Unarmed && current.Group != WeaponGroup.Melee)
                return;
            Ped.Weapons.Give(WeaponHash.Pistol, 120, true, true);
            Ped.Weapons.Select(WeaponHash.Pistol);
        }

        private void Finish(string reason)
        {
            Status = reason;
            // Unlike ReleaseDriver, this does not make the driver flee; it only lifts the event
            // blocking and the reservation.
            if (!driverReleased && driver != null && driver.Exists())
            {
                driver.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, driver.Handle,
                    false);
                PedQuery.ReleasePed(driver.Handle);
            }

            IsDone = true;
            DebugUtils.Log(config, string.Format(StringTable.PooledText12815(), Ped != null ? Ped.Handle.ToString() : StringTable.TextSlot104(), reason, Succeeded()));
        }

        public override void OnExit()
        {
            // Repeats Finish's cleanup so the driver is unblocked and unreserved even when the
            // state is exited without passing through Finish.
            if (!driverReleased && driver != null && driver.Exists())
            {
                driver.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, driver.Handle,
                    false);
                PedQuery.ReleasePed(driver.Handle);
            }
        }

        /// <summary>
        /// Process handles the stages in this order. The non-forceful path goes through all of
        /// them; the forceful path and driverless vehicles skip from Approach or OnEnter straight
        /// to Recover.
        /// </summary>
        private enum Stage
        {
            Approach,
            Aim,
            ExitVehicle,
            Recover,
            Drive
        }
    }
}
