/*
 * Runs several guard behaviours on StateBase, each started by one OnEnter call and then driven by
 * Process on every tick until it sets IsDone, with OnExit for cleanup. The states move a guard ped
 * on foot or by vehicle relative to a leader, owner, target or fixed point, and they pick the
 * tick's action from the current distances. Most of them check their peds and vehicle again on
 * each tick and finish rather than act on a missing or dead entity. Most also throttle re-tasking
 * with GameTime deadlines kept in their own fields, so natives are not re-issued every frame.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Runtime;
using Localization;

namespace Interactions2
{
    /// <summary>
    /// Fights a target while staying leashed to the leader. Breaks off to return to the
    /// leader when too far away, and ends once the target strays far from the leader.
    /// </summary>
    internal class ChaseAndFightState : StateBase
    {
        /// <summary>
        /// Leash rules: the guard breaks off combat above 40 m from the leader and, once returning,
        /// only re-engages inside 12 m. The gap keeps a guard near 40 m from flipping between tasks
        /// on every tick.
        /// </summary>
        private const float LeashDistance = 40f;
        private const float ReengageDistance = 12f;
        private const float MaxTargetDistance = 65f;
        private const float ReturnSpeed = 2f;
        private const int RecheckIntervalMs = 1500;
        private const int ReturnRetaskMs = 1200;
        private const int MaxIdleChecks = 3;
        private const int ReturnTaskIndex = 178;
        private readonly Ped leader;
        /// <summary>
        /// GameTime after which Process next checks whether the guard is still fighting; Engage
        /// also pushes it forward.
        /// </summary>
        private int nextCheckTime;
        private int nextReturnTime;
        /// <summary>
        /// True while the guard is walking back to the leader; it makes Process skip all combat
        /// checks.
        /// </summary>
        private bool returning;
        /// <summary>
        /// Counts back-to-back combat checks that found the guard idle; it is reset as soon as one
        /// check finds the guard in combat.
        /// </summary>
        private int idleChecks;

        public Ped GetCurrentTarget() { return base.CurrentTarget; }

        public override string DisplayName => StringTable.PooledText12692();
        public override Color DebugColor => Color.OrangeRed;

        public ChaseAndFightState(Ped guard, Ped leader, Ped target)
            : base(guard, 86400000)
        {
            this.leader = leader;
            base.CurrentTarget = target;
        }

        public override void OnEnter()
        {
            // All three peds must be alive, otherwise the state ends at once without giving any
            // task.
            if (!IsAlive(this.Ped) || !IsAlive(this.leader) || !IsAlive(base.CurrentTarget)) { this.IsDone = true; return; }

            // Event blocking is lifted before the combat attributes and the first combat task are
            // applied, so the guard can react to combat events.
            this.Ped.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, this.Ped.Handle, false);
            global::InteractV.InteractVScript.ApplyGangCombatAttributes(this.Ped);
            this.Engage();
        }

        public override void Process()
        {
            if (this.IsDone) return;
            if (!IsAlive(this.Ped) || !IsAlive(this.leader) || !IsAlive(base.CurrentTarget)) { this.IsDone = true; return; }

            // The end rule is measured from the leader, not the guard: once the target is more
            // than 65 m from the leader the chase stops, wherever the guard is.
            if (base.CurrentTarget.Position.DistanceTo(this.leader.Position) > 65f) { this.IsDone = true; return; }

            float leaderDistance = this.Ped.Position.DistanceTo(this.leader.Position);

            if (this.returning)
            {
                // Example: a guard that broke off at 41 m keeps returning at 20 m and 13 m, and it
                // re-engages only at 12 m or closer.
                if (leaderDistance <= 12f)
                {
                    this.returning = false;
                    this.Engage();
                }
                else
                {
                    this.ReturnToLeader(leaderDistance);
                }
                return;
            }

            if (leaderDistance > 40f)
            {
                this.returning = true;
                // Setting nextReturnTime to 0 makes ReturnToLeader issue its move task on this
                // same tick and skip the active-task check.
                this.nextReturnTime = 0;
                this.ReturnToLeader(leaderDistance);
                return;
            }
            this.Status = string.Format(StringTable.PooledText12693(), leaderDistance);

            // Combat checks run at most once every 1500 ms.
            if (Game.GameTime < this.nextCheckTime) return;
            this.nextCheckTime = Game.GameTime + 1500;

            // A guard already in ranged or melee combat needs no new task, and the idle streak
            // resets.
            if (this.Ped.IsInCombat || this.Ped.IsInMeleeCombat) { this.idleChecks = 0; return; }

            // The pre-increment ends the state on the fourth idle check in a row. Example: idle at
            // 1.5 s, 3 s and 4.5 s re-engages each time, and the check at 6 s makes the count 4
            // and finishes. Checks one to three call Engage again instead.
            if (++this.idleChecks > 3) { this.Status = StringTable.PooledText12694(); this.IsDone = true; return; }
            this.Engage();
        }

        /// <summary>
        /// Gives the combat task against CurrentTarget. If the target is dead or MarkAsEnemy
        /// returns false, the state ends and no combat task is given.
        /// </summary>
        private void Engage()
        {
            if (!IsAlive(base.CurrentTarget)) { this.IsDone = true; return; }
            // Pushing the check deadline here gives a fresh combat task a full 1500 ms before
            // Process may count the guard as idle.
            this.nextCheckTime = Game.GameTime + 1500;

            if (!InteractV.Helpers.PedUtils.MarkAsEnemy(null, this.Ped, base.CurrentTarget, StringTable.PooledText12695())) { this.IsDone = true; return; }

            this.Status = StringTable.PooledText12696();
            this.Ped.Task.Combat(base.CurrentTarget, TaskCombatFlags.None, TaskThreatResponseFlags.AlwaysFightTarget);
        }

        /// <summary>
        /// Keeps the guard walking toward the leader while updating Status on every call. It only
        /// re-tasks at 1200 ms intervals.
        /// </summary>
        private void ReturnToLeader(float dist)
        {
            this.Status = string.Format(StringTable.PooledText12697(), dist);
            if (Game.GameTime < this.nextReturnTime) return;

            // After the first issue, a still-active task with index 178 only pushes the deadline,
            // so the walk is not restarted. When the task is no longer active, the move is issued
            // again.
            if (this.nextReturnTime > 0 && Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, this.Ped.Handle, 178)) { this.nextReturnTime = Game.GameTime + 1200; return; }

            this.nextReturnTime = Game.GameTime + 1200;
            // Move speed 2.0 matches ReturnSpeed, and -1 gives the task no time limit.
            Function.Call(Hash.TASK_GO_TO_ENTITY, this.Ped.Handle, this.leader.Handle, -1, 6.0f, 2.0f, 0x40000000, 0);
        }

        static bool IsAlive(Ped p) => p != null && p.Exists() && !p.IsDead;
        public override void OnExit() { }
    }
    /// <summary>
    /// Boards the guard into a vehicle, then drives after the leader. The target is the leader
    /// while on foot, or the leader's vehicle otherwise. The state ends when the guard gets out
    /// next to an on-foot leader, when boarding times out, or when an entity is lost.
    /// </summary>
    internal class ChaseByVehicleState : StateBase
    {
        private const float MinFollowSpeed = 8f;  // Lower bound for the following-speed derivation.
        private const float CatchUpFactor = 1.3f;  // 30% faster than the target — close in, then settle.
        private const float DriveToDistance = 60f;  // Re-issue plain DriveTo beyond this.
        private const float ArrivalRadius = 6f;
        private const int RetaskIntervalMs = 1000;
        private const int BoardingTimeoutMs = 15000;
        private const GTA.Native.Hash FollowVehicleNative = GTA.Native.Hash.TASK_VEHICLE_FOLLOW;
        private readonly Vehicle vehicle;
        private readonly Ped leader;
        private readonly Func<(float Speed, VehicleDrivingFlags Flags)> commandedDriveSpec; // Command's needed drive settings.
        private readonly Action onBoardingFailed;
        private bool boarded;
        /// <summary>
        /// Starts at 0, so the first Process tick after boarding retasks at once.
        /// </summary>
        private int lastRetaskTime;

        public override string DisplayName => StringTable.PooledText12698();
        public override Color DebugColor => Color.DarkOrange;

        // commandedDriveSpec, when supplied, overrides the catch-up speed/flags derived
        // below.
        public ChaseByVehicleState(Ped guard, Vehicle vehicle, Ped leader, Func<(float Speed, VehicleDrivingFlags Flags)> commandedDriveSpec = null, Action onBoardingFailed = null)
            : base(guard, 15000)
        {
            this.vehicle = vehicle;
            this.leader = leader;
            this.commandedDriveSpec = commandedDriveSpec;
            this.onBoardingFailed = onBoardingFailed;
        }

        public override void OnEnter()
        {
            // Without a live vehicle and leader there is nothing to board or follow.
            if (this.vehicle == null || !this.vehicle.Exists() || this.leader == null || !this.leader.Exists()) { this.IsDone = true; return; }

            // A guard already seated skips the enter task and starts following on the next tick.
            if (this.Ped.IsInVehicle(this.vehicle)) { this.boarded = true; this.Status = StringTable.PooledText12699(); }
            else
            {
                this.Status = StringTable.PooledText12700();
                // The 15000 ms task timeout matches the Duration given to the base class, which
                // Process uses as the boarding deadline.
                Function.Call(Hash.TASK_ENTER_VEHICLE, this.Ped.Handle, this.vehicle.Handle, 15000, -1, 2.0f, 1, 0);
            }
        }

        public override void Process()
        {
            if (this.Ped == null || !this.Ped.Exists() || this.Ped.IsDead) { this.IsDone = true; return; }
            if (this.vehicle == null || !this.vehicle.Exists() || this.leader == null || !this.leader.Exists()) { this.IsDone = true; return; }

            // Until boarded, Process only watches for the guard reaching the vehicle or for the
            // boarding time running out. No driving is done in this phase.
            if (!this.boarded)
            {
                if (this.Ped.IsInVehicle(this.vehicle))
                {
                    this.boarded = true;
                    this.Status = StringTable.PooledText12699();
                }
                else if (Game.GameTime - this.StartTime > this.Duration)
                {
                    // Boarding took longer than Duration (15000 ms from StartTime). IsDone is set
                    // before onBoardingFailed runs, so the callback sees a finished state.
                    this.Status = StringTable.PooledText12691();
                    this.IsDone = true;
                    this.onBoardingFailed?.Invoke();
                }
                return;
            }

            bool leaderOnFoot = !this.leader.IsInVehicle();
            float leaderDistance = this.Ped.Position.DistanceTo(this.leader.Position);

            // An on-foot leader within 9 m ends the chase: the guard is told to leave the vehicle
            // and the state finishes on the same tick.
            if (leaderOnFoot && leaderDistance <= 9.0f) { this.Status = StringTable.PooledText12701(); this.Ped.Task.LeaveVehicle(LeaveVehicleFlags.None); this.IsDone = true; return; }

            // Driving tasks are re-issued at most once per second.
            if (Game.GameTime - this.lastRetaskTime < 1000) return;
            this.lastRetaskTime = Game.GameTime;

            // The target is the leader's vehicle whenever the leader is in one, so the follow
            // native receives a vehicle handle in that case.
            GTA.Entity target = leaderOnFoot ? (GTA.Entity)this.leader : (GTA.Entity)this.leader.CurrentVehicle;
            float targetDistance = this.Ped.Position.DistanceTo(target.Position);
            float speed;
            VehicleDrivingFlags flags;
            if (this.commandedDriveSpec != null)
            {
                var spec = this.commandedDriveSpec();
                // Commanded speed is clamped to at least 1.0, so a zero or negative command still
                // moves the vehicle.
                speed = Math.Max(1.0f, spec.Speed);
                flags = spec.Flags;
            }
            else
            {
                // Derived speed matches the leader's speed but never drops below 8. Example: a
                // leader driving at 5 m/s gives 8, and one at 20 m/s gives 20.
                speed = Math.Max(this.leader.IsInVehicle() ? this.leader.CurrentVehicle.Speed : this.leader.Velocity.Length(), 8.0f);
                flags = VehicleDrivingFlags.StopForVehicles | VehicleDrivingFlags.StopForPeds | VehicleDrivingFlags.SteerAroundObjects;
            }

            // Far targets get a plain DriveTo toward their current position, and near ones get a
            // follow task. The 1.3 catch-up factor applies only to the far case. Example: at speed
            // 8 and 75 m away, the guard drives at 10.4 and stops within 6 m.
            if (targetDistance > 60.0f)
            {
                this.Status = string.Format(StringTable.PooledText12702(), targetDistance);
                this.Ped.Task.DriveTo(this.vehicle, target.Position, 6.0f, flags, speed * 1.3f);
            }
            else
            {
                this.Status = string.Format(StringTable.PooledText12703(), targetDistance, speed);
                // The follow native takes the flags as an int, and 6 is passed as its last
                // argument, the same value as the DriveTo arrival radius.
                Function.Call(FollowVehicleNative, this.Ped.Handle, this.vehicle.Handle, target.Handle, speed, (int)flags, 6);
            }
        }

        /// <summary>
        /// Before boarding, completion defers to the base class rule; after boarding, only IsDone
        /// counts.
        /// </summary>
        public override bool CheckCompletion() => !this.boarded ? base.CheckCompletion() : this.IsDone;
        public override void OnExit() { }
    }
    /// <summary>
    /// Walks the guard on foot to a point while the player is free aiming, re-issuing the move
    /// every 150 ms so destination changes take effect quickly.
    /// </summary>
    internal sealed class GoToLocationState : StateBase
    {
        private const int MoveTimeoutMs = 500;
        private const int RetaskIntervalMs = 150;
        private readonly Ped leader;
        private GTA.Math.Vector3 destination;
        private int nextRetaskTime;
        private bool issued;

        public override string DisplayName => StringTable.PooledText12704();
        public override Color DebugColor => Color.Goldenrod;

        public GoToLocationState(Ped guard, Ped leader, GTA.Math.Vector3 point)
            : base(guard, 86400000)
        {
            this.leader = leader;
            this.destination = point;
        }

        /// <summary>
        /// The new point is used by the next Retask, which comes within 150 ms.
        /// </summary>
        public void SetDestination(GTA.Math.Vector3 point)
        {
            this.destination = point;
        }

        public override void OnEnter()
        {
            // The state never starts for a guard in a vehicle or when either ped is not alive.
            if (!IsAlive(this.Ped) || !IsAlive(this.leader) || this.Ped.IsInVehicle()) { this.IsDone = true; return; }
            // Events stay blocked while walking so the guard keeps its move task; OnExit lifts the
            // block again.
            this.Ped.BlockPermanentEvents = true;
            GTA.Native.Function.Call(GTA.Native.Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, this.Ped.Handle, true);
            this.Retask();
        }

        public override void Process()
        {
            if (this.IsDone) return;
            // The walk lasts only while the player is free aiming and the guard is not in a
            // vehicle, fighting or shooting. Any of these ends the state on this tick.
            if (!IsAlive(this.Ped) || !IsAlive(this.leader) || this.Ped.IsInVehicle() || this.Ped.IsInCombat || this.Ped.IsInMeleeCombat || this.Ped.IsShooting || !GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_PLAYER_FREE_AIMING, Game.Player.Handle)) { this.IsDone = true; return; }
            if (Game.GameTime >= this.nextRetaskTime) this.Retask();
        }

        private void Retask()
        {
            this.nextRetaskTime = Game.GameTime + GoToLocationState.RetaskIntervalMs;
            this.Status = string.Format(StringTable.PooledText12705(), destination.X, destination.Y, destination.Z);
            // Passes the destination and a 500 ms value. The last argument is true only on the
            // first call, because issued is set right after.
            GTA.Native.Function.Call((GTA.Native.Hash)0x6671F3EEC681BDA1, this.Ped.Handle, this.destination.X, this.destination.Y, this.destination.Z, 500, false, !this.issued);
            this.issued = true;
        }

        static bool IsAlive(Ped p) => p != null && p.Exists() && !p.IsDead;

        /// <summary>
        /// Clears the guard's tasks and restores event handling, the reverse of what OnEnter set
        /// up.
        /// </summary>
        public override void OnExit()
        {
            if (this.Ped == null || !this.Ped.Exists()) return;
            this.Ped.Task.ClearAll();
            this.Ped.BlockPermanentEvents = false;
            GTA.Native.Function.Call(GTA.Native.Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, this.Ped.Handle, false);
        }
    }
    /// <summary>
    /// Stages a pickup in timed steps. The guard horns and speaks, both peds exchange speech, then
    /// onBoarded is signalled once and the state waits for the leader up to 20 s. Fail ends the
    /// state on the leader entering the vehicle, on any timeout or on a lost entity.
    /// </summary>
    internal sealed class BoardAndCruiseState : StateBase
    {
        private const int BoardWaitMs = 20000;
        private const int TimeoutMs = 26000;
        private readonly Ped leader;
        private readonly Vehicle vehicle;
        private readonly Action onBoarded;
        private readonly Action onEnterFailed;
        private readonly Func<bool> isRegroupActive;
        /// <summary>
        /// 0 before the speech exchange and 1 after it; the boarding signal is tracked separately
        /// by boardingSignalled.
        /// </summary>
        private int stage;
        private int nextStepTime;
        private bool boardingSignalled;
        private int boardDeadline;
        /// <summary>
        /// Mirrors the last value seen from isRegroupActive, so the hold-still cruise is issued
        /// only when a regroup starts.
        /// </summary>
        private bool frozen;

        public override string DisplayName => StringTable.PooledText12706();
        public override Color DebugColor => Color.LightGreen;

        public BoardAndCruiseState(Ped guard, Ped leader, Vehicle vehicle, Action onBoarded, Action onEnterFailed = null, Func<bool> isRegroupActive = null)
            : base(guard, 26000)
        {
            this.leader = leader;
            this.vehicle = vehicle;
            this.onBoarded = onBoarded;
            this.onEnterFailed = onEnterFailed;
            this.isRegroupActive = isRegroupActive;
        }

        public override void OnEnter()
        {
            if (!this.IsValid()) { this.IsDone = true; return; }

            // A cruise at speed 0 holds an AI driver in place during the pickup; a
            // player-controlled ped is not tasked.
            if (!this.Ped.IsPlayer) this.Ped.Task.CruiseWithVehicle(this.vehicle, 0f, VehicleDrivingFlags.StopForVehicles | VehicleDrivingFlags.StopForPeds | VehicleDrivingFlags.SteerAroundObjects);

            int hornMode = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_HASH_KEY, StringTable.PooledText12707());
            GTA.Native.Function.Call(GTA.Native.Hash.START_VEHICLE_HORN, this.vehicle.Handle, 500, hornMode, false);
            GTA.Native.Function.Call(GTA.Native.Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE, this.Ped.Handle, StringTable.aLG(), StringTable.aLn());
            // The leader, not the guard, is turned to face the guard for 1000 ms.
            GTA.Native.Function.Call(GTA.Native.Hash.TASK_TURN_PED_TO_FACE_ENTITY, this.leader.Handle, this.Ped.Handle, 1000);

            // The first scripted step runs 1000 ms after entry.
            this.nextStepTime = Game.GameTime + 1000;
            this.Status = StringTable.PooledText12708();
        }

        public override void Process()
        {
            if (this.IsDone) return;

            // Regroup in progress: hold still.
            bool regroup = this.isRegroupActive != null && this.isRegroupActive();
            // Acts only on a change. Entering a regroup re-issues the zero-speed cruise once, and
            // leaving it just clears the flag.
            if (regroup != this.frozen)
            {
                this.frozen = regroup;
                if (regroup && this.Ped != null && this.Ped.Exists() && this.Ped.IsInVehicle() && this.vehicle != null && this.vehicle.Exists())
                    this.Ped.Task.CruiseWithVehicle(this.vehicle, 0f, VehicleDrivingFlags.StopForVehicles | VehicleDrivingFlags.StopForPeds | VehicleDrivingFlags.SteerAroundObjects);
            }
            // While frozen, every check below is skipped. GameTime still advances, so time spent
            // frozen counts toward Duration and boardDeadline.
            if (this.frozen) return;

            if (!this.IsValid()) { this.Fail(); return; }
            // Overall limit of 26000 ms from StartTime, checked after the freeze.
            if (Game.GameTime - this.StartTime > this.Duration) { this.Fail(); return; }
            if (Game.GameTime < this.nextStepTime) return;

            // Stage 0: guard and leader each play a speech line, then 1100 ms pass before boarding
            // is signalled.
            if (this.stage == 0)
            {
                GTA.Native.Function.Call(GTA.Native.Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE, this.Ped.Handle, StringTable.amj(), StringTable.aLn());
                GTA.Native.Function.Call(GTA.Native.Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE, this.leader.Handle, StringTable.aLN(), StringTable.aLn());
                this.stage = 1;
                this.nextStepTime = Game.GameTime + 1100;
                this.Status = StringTable.PooledText12709();
                return;
            }

            if (!this.boardingSignalled)
            {
                this.boardingSignalled = true;
                // onBoarded runs exactly once, guarded by boardingSignalled, and it starts the
                // 20000 ms boarding window.
                this.onBoarded?.Invoke();
                this.boardDeadline = Game.GameTime + 20000;
                this.Status = StringTable.PooledText12710();
                this.nextStepTime = Game.GameTime + 400;
                return;
            }

            // The leader entering this vehicle ends the state through Fail, just like the deadline
            // passing.
            if (this.leader.IsInVehicle(this.vehicle)) { this.Fail(); return; }
            if (Game.GameTime > this.boardDeadline) { this.Fail(); return; }
            // Otherwise the state polls again in 300 ms.
            this.nextStepTime = Game.GameTime + 300;
        }

        // Failed/timed-out approach. The caller decides what that means; without a
        // callback, fall back to cruising the vehicle.
        private void Fail()
        {
            // The callback replaces the fallback: when onEnterFailed is set, no cruise task is
            // given here. IsDone is set in both branches.
            if (this.onEnterFailed != null)
            {
                this.onEnterFailed();
            }
            else if (this.Ped != null && this.Ped.Exists() && !this.Ped.IsPlayer && this.vehicle != null && this.vehicle.Exists())
                this.Ped.Task.CruiseWithVehicle(this.vehicle, 18f, VehicleDrivingFlags.StopForVehicles | VehicleDrivingFlags.StopForPeds | VehicleDrivingFlags.SteerAroundObjects);
            this.IsDone = true;
        }

        /// <summary>
        /// All three entities must exist, and neither ped may be dead.
        /// </summary>
        private bool IsValid() => this.Ped != null && this.Ped.Exists() && !this.Ped.IsDead && this.leader != null && this.leader.Exists() && !this.leader.IsDead && this.vehicle != null && this.vehicle.Exists();
    }
    /// <summary>
    /// Walks the guard to a point in front of the owner, turns the guard to face the owner and
    /// starts the named scenario. Once both are in scenarios, it plays four speech lines that
    /// alternate between the two peds.
    /// </summary>
    internal sealed class ApproachPedState : StateBase
    {
        private enum ApproachStep { Approaching, Aligning, Waiting, Completing, Failed }
        private const float StandOffDistance = 1.8f;
        private const float ArrivalRadius = 0.9f;   // arrival radius toward the owner
        private const float HeadingTolerance = 22.0f;   // heading tolerance for facing the owner
        private readonly Ped owner;
        private readonly string scenarioName;
        private readonly bool ownerSpeaksFirst;
        private GTA.Math.Vector3 standPoint;
        private ApproachStep step;
        /// <summary>
        /// Index of the current conversation line, 0 to 3; reaching 4 ends the talk.
        /// </summary>
        private int lineIndex;
        /// <summary>
        /// Set once the current line has been seen playing, so the conversation advances only after
        /// a line has started and then stopped.
        /// </summary>
        private bool speaking;
        /// <summary>
        /// Latches true once the owner is seen in a scenario, so the owner leaving it later aborts
        /// the approach.
        /// </summary>
        private bool ownerInScenario;

        public override string DisplayName => StringTable.PooledText12711();
        public override Color DebugColor => Color.LightGoldenrodYellow;

        public ApproachPedState(Ped guard, Ped owner, string prevAnimName, bool wasInDriverSeat)
            : base(guard, 0)
        {
            this.owner = owner;
            this.scenarioName = prevAnimName;
            this.ownerSpeaksFirst = wasInDriverSeat;
            this.CurrentTarget = owner;
        }

        public override void OnEnter()
        {
            if (!this.IsValid()) { this.IsDone = true; return; }
            // The stand point is 1.8 m along the owner's forward vector, which puts the guard in
            // front of the owner.
            this.standPoint = this.owner.Position + this.owner.ForwardVector * 1.8f;
            // Navigates at speed 1.0 with no time limit and stops within 0.9 m, the same radius
            // Process checks.
            GTA.Native.Function.Call(GTA.Native.Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, this.Ped.Handle, this.standPoint.X, this.standPoint.Y, this.standPoint.Z, 1.0f, -1, 0.9f, false, 0f);
            this.step = ApproachStep.Approaching;
            this.Status = StringTable.PooledText12712();
        }

        public override void Process()
        {
            if (!this.IsValid()) { this.Abort(); return; }

            bool ownerUsingScenario = GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_PED_USING_ANY_SCENARIO, this.owner.Handle);
            // An owner who has not yet started a scenario does not abort; only leaving one after
            // being seen in it does.
            if (ownerUsingScenario) this.ownerInScenario = true;
            else if (this.ownerInScenario) { this.Abort(); return; }

            switch (this.step)
            {
                case ApproachStep.Approaching:
                    // Waits until the guard is within 0.9 m of the stand point.
                    if (this.Ped.Position.DistanceTo(this.standPoint) > 0.9f) return;
                    GTA.Native.Function.Call(GTA.Native.Hash.TASK_TURN_PED_TO_FACE_ENTITY, this.Ped.Handle, this.owner.Handle, -1);
                    this.step = ApproachStep.Aligning;
                    this.Status = StringTable.PooledText12713();
                    break;
                case ApproachStep.Aligning:
                    // Waits for the turn to bring the guard within 22 degrees of the owner's
                    // direction.
                    if (!this.IsFacingOwner()) return;
                    GTA.Native.Function.Call(GTA.Native.Hash.TASK_START_SCENARIO_IN_PLACE, this.Ped.Handle, this.scenarioName, 0, true);
                    this.step = ApproachStep.Waiting;
                    this.Status = StringTable.PooledText12714();
                    break;
                case ApproachStep.Waiting:
                    // The conversation starts only when both the owner and the guard are in a
                    // scenario.
                    if (!ownerUsingScenario || !GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_PED_USING_ANY_SCENARIO, this.Ped.Handle)) return;
                    this.step = ApproachStep.Completing;
                    this.lineIndex = 0;
                    this.SpeakNextLine();
                    break;
                case ApproachStep.Completing:
                    this.UpdateConversation();
                    break;
            }
        }

        public override void OnExit()
        {
            if (this.Ped != null && this.Ped.Exists()) this.Ped.Task.ClearAll();
        }

        private void UpdateConversation()
        {
            Ped speaker = this.GetSpeaker();
            // While the current speaker is talking, the line is marked as started. If the speaker
            // is gone, the check falls through to advance.
            if (speaker != null && speaker.Exists() && GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_ANY_SPEECH_PLAYING, speaker.Handle))
            { this.speaking = true; return; }
            if (!this.speaking) return;
            // After the fourth line (index 3) finishes, step becomes Failed. The switch has no
            // case for it, so later ticks only run the validity and scenario checks.
            if (++this.lineIndex >= 4) { this.step = ApproachStep.Failed; this.Status = StringTable.PooledText12715(); return; }
            this.SpeakNextLine();
        }

        private void SpeakNextLine()
        {
            // Clears the started flag so UpdateConversation waits for this new line to begin
            // playing.
            this.speaking = false;
            Ped speaker = this.GetSpeaker();
            if (speaker == null || !speaker.Exists()) return;
            global::Support.PedSpeech.PlaySpeech(speaker, this.GetLineName(), StringTable.kF());
            this.Status = string.Format(StringTable.PooledText12716(), this.lineIndex + 1);
        }

        private Ped GetSpeaker()
        {
            bool ownerTurn = this.lineIndex == 0 || this.lineIndex == 2 ? this.ownerSpeaksFirst : !this.ownerSpeaksFirst;
            return ownerTurn ? this.owner : this.Ped;
        }

        private string GetLineName()
        {
            // Even-indexed lines use one speech name and odd-indexed lines another, so the two
            // speakers keep their own line types.
            return (this.lineIndex == 0 || this.lineIndex == 2) ? StringTable.aLN() : StringTable.aSv();
        }

        private bool IsFacingOwner()
        {
            GTA.Math.Vector3 toOwner = this.owner.Position - this.Ped.Position;
            // The height difference is dropped so only the flat direction is compared with the
            // heading.
            toOwner.Z = 0f;
            if (toOwner.Length() < 0.1f) return true;
            float heading = GTA.Native.Function.Call<float>(GTA.Native.Hash.GET_HEADING_FROM_VECTOR_2D, toOwner.X, toOwner.Y);
            float diff = Math.Abs(this.Ped.Heading - heading);
            // Wraps the difference to the short way round. Example: heading 350 against 10 gives
            // 340, which becomes 20 and passes the 22-degree check.
            if (diff > 180f) diff = 360f - diff;
            return diff <= 22f;
        }

        /// <summary>
        /// An owner who gets into a vehicle makes the state invalid, and Process then aborts.
        /// </summary>
        private bool IsValid() => this.Ped != null && this.Ped.Exists() && !this.Ped.IsDead && this.owner != null && this.owner.Exists() && !this.owner.IsDead && !this.owner.IsInVehicle();

        private void Abort()
        {
            if (this.Ped != null && this.Ped.Exists()) this.Ped.Task.ClearAll();
            this.IsDone = true;
        }
    }
    /// <summary>
    /// Moves the guard to a fixed point. With a radius given, the guard first leaves the area until
    /// at least that far from the destination, then navigates to it. The state finishes when the
    /// navigation native reports done.
    /// </summary>
    internal sealed class GoToPositionState : StateBase
    {
        private enum NavigationPhase { Departing, Navigating }
        private readonly GTA.Math.Vector3 destination;
        /// <summary>
        /// Null when built without a radius, and OnEnter then goes straight to navigation.
        /// </summary>
        private readonly float? walkOffRadius;
        private NavigationPhase phase;

        public override string DisplayName => StringTable.PooledText12717();
        public override Color DebugColor => Color.SlateGray;

        public GoToPositionState(Ped guard, GTA.Math.Vector3 destination) : base(guard, 0)
        {
            this.destination = destination;
        }

        public GoToPositionState(Ped guard, GTA.Math.Vector3 destination, float arrivalRadius) : base(guard, 0)
        {
            this.destination = destination;
            this.walkOffRadius = arrivalRadius;
        }

        public override void OnEnter()
        {
            if (this.Ped == null || !this.Ped.Exists() || this.Ped.IsDead) { this.IsDone = true; return; }
            // Departing first clears tasks and issues a native with the destination and radius.
            if (this.walkOffRadius.HasValue)
            {
                this.phase = NavigationPhase.Departing;
                global::Support.PedQuery.ClearTasks(this.Ped);
                GTA.Native.Function.Call((GTA.Native.Hash)0x94587F17E9C365D5, this.Ped.Handle, this.destination.X, this.destination.Y, this.destination.Z, this.walkOffRadius.Value, -1, false, false);
                this.Status = StringTable.PooledText12718();
            }
            else
            {
                this.StartNavigation();
            }
        }

        private void StartNavigation()
        {
            // phase starts at its default, Departing, so this branch also runs when OnEnter calls
            // StartNavigation without a radius.
            if (this.phase == NavigationPhase.Departing)
            {
                GTA.Native.Function.Call((GTA.Native.Hash)0x70A2D1137C8ED7C9, this.Ped.Handle, 2, false);
                GTA.Native.Function.Call((GTA.Native.Hash)0x9F7794730795E019, this.Ped.Handle, 58, true);
                this.Ped.Task.ClearAll();
            }
            this.phase = NavigationPhase.Navigating;
            // Sets phase to Navigating before issuing the move, so later ticks take the navigation
            // path.
            GTA.Native.Function.Call((GTA.Native.Hash)0x75AC2B60386D89F2, this.Ped.Handle, this.destination.X, this.destination.Y, this.destination.Z, -1, false);
            this.Status = StringTable.PooledText12719();
        }

        public override void Process()
        {
            if (this.Ped == null || !this.Ped.Exists() || this.Ped.IsDead) { this.IsDone = true; return; }

            if (this.phase == NavigationPhase.Departing)
            {
                float radius = this.walkOffRadius.Value;
                // Squared distances avoid a square root. Example: radius 5 with the guard 3 m away
                // compares 9 with 25 and keeps waiting; at 5 m or more navigation starts.
                if (this.Ped.Position.DistanceToSquared(this.destination) < radius * radius) return;
                this.StartNavigation();
                return;
            }

            // Polls each tick until this native returns true, then makes one more native call and
            // finishes.
            if (!GTA.Native.Function.Call<bool>((GTA.Native.Hash)0x60DFD0691A170B88, this.Ped.Handle, false)) return;

            GTA.Native.Function.Call((GTA.Native.Hash)0xE5DA8615A6180789, this.Ped.Handle);
            this.Status = StringTable.CeN();
            this.IsDone = true;
        }
    }
}
