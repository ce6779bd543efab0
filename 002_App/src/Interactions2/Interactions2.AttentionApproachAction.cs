/*
 * Keeps a ped following an offset point beside a target ped until either one enters combat or
 * disappears. OnEnter blocks the ped's non-temporary events and issues the first follow task.
 * Process then alternates between holding, which means facing the target once it is stationary and
 * the ped has reached the offset, and re-issuing the follow at most once per second. Event
 * blocking is rechecked every 500 ms and lifted while the target is aggressive or the player is
 * within 40 units. OnExit and every abort path unblock events.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Support;

using ts = Localization.StringTable;

namespace Interactions2
{
    internal class FollowPedState : StateBase
    {
        public override string DisplayName
        {
            get { return ts.PooledText12681(); }
        }

        public override Color DebugColor
        {
            get { return Color.CornflowerBlue; }
        }

        private const float MinMoveSpeed = 1.0f;
        private const float SlowDistance = 3.0f;
        private const float StopRange = 2.0f;
        private const float FastDistance = 15.0f;
        private const int FollowRefreshMs = 1000;
        private const int FaceRefreshMs = 1500;
        private const float HoldDistance = 5.5f;
        private const float StationarySpeed = 0.35f;
        private const float CombatAbortDistance = 25.0f;
        private const float PlayerNearDistance = 40.0f;
        private const int BlockCheckMs = 500;
        private const float ArriveDistance = 1.5f;

        /// <summary>
        /// The offsets are in the target's local frame, so the follow point moves and turns with
        /// the target.
        /// </summary>
        private readonly Ped target;
        private readonly float offsetX;
        private readonly float offsetY;

        /// <summary>
        /// Set by both FollowTarget and FaceTarget. Leaving a hold may therefore delay the next
        /// follow by up to 1000 ms.
        /// </summary>
        private int lastFollowTime;
        private int nextFaceTime;
        private int nextBlockCheckTime;
        private bool isHolding;
        /// <summary>
        /// Caches the last applied blocking value so SetEventsBlocked only calls natives when the
        /// value changes.
        /// </summary>
        private bool eventsBlocked;

        public FollowPedState(Ped ped, Ped targetPed, float offsetX, float offsetY)
            : base(ped, 86400000)
        {
            target = targetPed;
            this.offsetX = offsetX;
            this.offsetY = offsetY;
        }

        public override void OnEnter()
        {
            if (target == null || !target.Exists())
            {
                IsDone = true;
                return;
            }

            if (Ped.IsInCombat || Ped.IsInMeleeCombat || Ped.IsShooting)
            {
                IsDone = true;
                return;
            }

            if (Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, Ped.Handle))
            {
                Ped.Task.ClearAll();
            }

            Status = ts.PooledText12682();
            // Forcing the cache to false first ensures the following true call really applies the
            // natives. nextBlockCheckTime of 0 makes the first Process tick recheck blocking
            // immediately.
            eventsBlocked = false;
            this.SetEventsBlocked(true);
            nextBlockCheckTime = 0;
            this.FollowTarget();
        }

        public override void Process()
        {
            if (IsDone)
            {
                return;
            }

            if (Ped == null || !Ped.Exists() || Ped.IsDead || target == null || !target.Exists())
            {
                if (Ped != null && Ped.Exists())
                {
                    this.SetEventsBlocked(false);
                }

                IsDone = true;
                return;
            }

            bool isPedInCombat = Ped.IsInCombat
                || Ped.IsInMeleeCombat
                || Ped.IsShooting;

            // Target combat only aborts when the target is within 25 units. Combat by the ped
            // itself aborts at any distance.
            bool isTargetInCombat = (target.IsInCombat
                || target.IsInMeleeCombat
                || target.IsShooting) &&
                Ped.Position.DistanceTo(target.Position) < CombatAbortDistance;

            if (isPedInCombat || isTargetInCombat)
            {
                this.SetEventsBlocked(false);
                Ped.Task.ClearAll();
                IsDone = true;
                Status = ts.PooledText12683();
                return;
            }

            this.UpdateEventBlocking();

            float distanceToOfficer = Ped.Position.DistanceTo(target.Position);
            bool isOfficerStationary = target.Velocity.Length() <= StationarySpeed;
            bool isInPosition = Ped.Position.DistanceTo(this.GetTargetOffsetPosition()) <= ArriveDistance;

            // Holding needs both a target moving at 0.35 or less and the ped within 1.5 units of
            // the offset point. Tasks are cleared only on entering the hold, and nextFaceTime of 0
            // makes the first face call run at once.
            if (isOfficerStationary && isInPosition)
            {
                if (!isHolding)
                {
                    isHolding = true;
                    Ped.Task.ClearAll();
                    nextFaceTime = 0;
                }

                this.FaceTarget(distanceToOfficer);
                return;
            }

            isHolding = false;


            if (Game.GameTime - lastFollowTime > FollowRefreshMs)
            {
                this.FollowTarget();
            }
        }

        private Vector3 GetTargetOffsetPosition()
        {
            return Function.Call<Vector3>(
                Hash.GET_OFFSET_FROM_ENTITY_IN_WORLD_COORDS,
                target.Handle,
                offsetX,
                offsetY,
                0.0f
            );
        }

        /// <summary>
        /// Throttled to one turn task every 1500 ms. Each one asks for 900 ms of turning.
        /// </summary>
        private void FaceTarget(float distanceToOfficer)
        {
            if (Game.GameTime < nextFaceTime)
            {
                return;
            }

            nextFaceTime = Game.GameTime + FaceRefreshMs;
            lastFollowTime = Game.GameTime;

            Status = string.Format(ts.PooledText12684(), distanceToOfficer);

            Function.Call(
                Hash.TASK_TURN_PED_TO_FACE_ENTITY,
                Ped.Handle,
                target.Handle,
                900
            );
        }

        private void UpdateEventBlocking()
        {
            if (Game.GameTime < nextBlockCheckTime)
            {
                return;
            }

            nextBlockCheckTime = Game.GameTime + BlockCheckMs;

            bool isOfficerAggressive = target.IsInCombat
                || target.IsInMeleeCombat
                || target.IsShooting;

            bool isPlayerCloseEnough = PedQuery.IsPlayerNear(
                InteractV.Helpers.PedUtils.ActiveConfig,
                Ped.Position,
                PlayerNearDistance
            );

            // Events stay blocked only while the target is calm and the player is farther than 40
            // units.
            this.SetEventsBlocked(!isOfficerAggressive && !isPlayerCloseEnough);
        }

        private void SetEventsBlocked(bool value)
        {
            if (eventsBlocked == value)
            {
                return;
            }

            eventsBlocked = value;
            Ped.BlockPermanentEvents = value;

            Function.Call(
                Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS,
                Ped.Handle,
                value
            );
        }

        private void FollowTarget()
        {
            lastFollowTime = Game.GameTime;

            float currentDistance = Ped.Position.DistanceTo(target.Position);

            // Speed rises linearly from 1.0 at 3 units to 2.0 at 15 units and is clamped outside
            // that range. For example, 9 units gives progress 0.5 and speed 1.5.
            float speedProgress = Math.Max(
                0.0f,
                Math.Min(1.0f, (currentDistance - 3.0f) / 12.0f)
            );

            float moveSpeed = 1.0f + 1.0f * speedProgress;

            Status = string.Format(
                ts.PooledText12685(),
                currentDistance,
                moveSpeed
            );

            Ped.Task.FollowToOffsetFromEntity(
                target,
                new Vector3(offsetX, offsetY, 0.0f),
                moveSpeed,
                -1,
                2.0f,
                true
            );

            Function.Call(
                Hash.SET_PED_PATH_CAN_USE_CLIMBOVERS,
                Ped.Handle,
                true
            );

            Function.Call(
                Hash.SET_PED_PATH_CAN_USE_LADDERS,
                Ped.Handle,
                true
            );

            // Config flags 218 and 184 are set on every follow refresh together with the path
            // options above.
            Ped.SetConfigFlag(218, true);
            Ped.SetConfigFlag(184, true);
        }

        public override void OnExit()
        {
            if (Ped != null && Ped.Exists())
            {
                this.SetEventsBlocked(false);
            }
        }
    }
}
