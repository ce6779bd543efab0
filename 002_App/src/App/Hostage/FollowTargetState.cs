/*
 * Sends a ped to take cover from another ped's position and tracks its progress. OnEnter issues a
 * cover-seek task, and Process ends the state when the ped reaches cover, when the other ped is
 * gone, or when Duration has elapsed. Every 3 seconds the ped's position is compared with the last
 * sample. A move under 1.5 m in phase 0 calls Reposition and switches to phase 1, and a second
 * such stall in phase 1 ends the state.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Runtime;
using InteractV.Models;
using Support;
using Localization;
using System;
using System.Drawing;

namespace App.Hostage
{
    internal class FollowTargetState : StateBase
    {
        private Ped aggressor;
        /// <summary>
        /// 0 while seeking cover and 1 after the single reposition; no other values are ever set.
        /// </summary>
        private int phase;
        private Vector3 lastPosition;
        private int nextCheckTime;
        private const int CheckIntervalMs = 3000;
        private const float StuckDistance = 1.5f;

        public override string DisplayName => StringTable.MovingToAggressor();
        public override Color DebugColor => Color.DarkOrange;

        public FollowTargetState(Ped member, int durationMs, Ped target) : base(member, durationMs)
        {
            aggressor = target;
        }

        public override void OnEnter()
        {
            if (aggressor == null || !aggressor.Exists())
            {
                IsDone = true;
                return;
            }

            Ped.Task.ClearAll();
            
            lastPosition = Ped.Position;
            this.nextCheckTime = Game.GameTime + CheckIntervalMs;
            this.phase = 0; 

            // Duration is also passed as the cover task's time, so the task and the state's own
            // timeout share one length.
            Function.Call(Hash.TASK_SEEK_COVER_FROM_POS, Ped.Handle, aggressor.Position.X, aggressor.Position.Y, aggressor.Position.Z, Duration, false);

            this.Status = StringTable.ApproachingAggressor();
        }

        public override void Process()
        {
            if (aggressor == null || !aggressor.Exists())
            {
                IsDone = true;
                return;
            }

            if (Game.GameTime - StartTime > Duration)
            {
                IsDone = true;
                return;
            }

            // Reaching cover takes priority over the phase checks: the ped is told to stay there
            // and the state ends.
            if (Function.Call<bool>(Hash.IS_PED_IN_COVER, Ped.Handle, false))
            {
                this.Status = StringTable.EngagingAggressor();
                Function.Call(Hash.TASK_STAY_IN_COVER, Ped.Handle);
                IsDone = true;
                return;
            }

            switch (phase)
            {
                case 0: // Fase 1: Busca de cobertura
                    this.Status = StringTable.ApproachingAggressor();

                    // Checks run only once the interval has passed, and nothing changes between
                    // checks.
                    if (Game.GameTime <= nextCheckTime) break;

                    if (Ped.Position.DistanceTo(lastPosition) < StuckDistance)
                    {
                        Reposition();
                        phase = 1;
                        break;
                    }

                    lastPosition = Ped.Position;
                    nextCheckTime = Game.GameTime + CheckIntervalMs;
                    break;
                case 1: // Fase 2: Após o reposicionamento
                    Status = StringTable.RepositioningAroundAggressor();

                    if (Game.GameTime > this.nextCheckTime)
                    {
                        if (Ped.Position.DistanceTo(this.lastPosition) < StuckDistance)
                        {
                            this.Status = StringTable.AggressorCompleted();
                            IsDone = true;
                            return;
                        }
                        this.lastPosition = Ped.Position;
                        this.nextCheckTime = Game.GameTime + CheckIntervalMs;
                    }
                    break;
            }
        }

        private void Reposition()
        {
            Vector3 memberPos = Ped.Position;
            Vector3 targetPos = aggressor.Position;
            
            Vector3 direction = memberPos - targetPos;
            // If the two peds stand at almost the same spot, +X is used so that Normalize gets a
            // nonzero vector.
            if (direction.Length() < 0.1f)
            {
                direction = new Vector3(1f, 0f, 0f); 
            }
            direction.Normalize();

            // Seeding with the handle makes the angle and distance the same on every call for the
            // same ped.
            Random rnd = new Random(Ped.Handle);
            // The angle lies in [-0.5, 0.5) radians, about plus or minus 29 degrees.
            float angle = (float)(rnd.NextDouble() * 1.0 - 0.5);
            
            float cosAngle = (float)Math.Cos(angle);
            float sinAngle = (float)Math.Sin(angle);
            
            // Rotates the direction in the horizontal plane and drops Z.
            Vector3 newDirection = new Vector3(
                direction.X * cosAngle - direction.Y * sinAngle,
                direction.X * sinAngle + direction.Y * cosAngle,
                0f
            );

            // The distance is 8 to 15 m. Example: with the member at (10,0), the aggressor at the
            // origin, an angle of 0 and a roll of 0, the goal is (18,0), straight away from the
            // aggressor.
            float distance = 8.0f + (float)(rnd.NextDouble() * 7.0);
            
            Vector3 targetOffset = memberPos + (newDirection * distance);

            Ped.Task.ClearAll();
            Function.Call(Hash.TASK_GO_TO_COORD_ANY_MEANS, Ped.Handle, targetOffset.X, targetOffset.Y, targetOffset.Z, 2f, 0, 0, 786603, 0f);
            
            // The stall timer restarts here, so phase 1 gets a full interval before its first
            // check.
            lastPosition = Ped.Position;
            nextCheckTime = Game.GameTime + CheckIntervalMs; 
        }

        public override void OnExit()
        {
        }
    }
}
