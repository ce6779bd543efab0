/*
 * Moves a ped to a point behind a target ped, strikes it, and then waits out the target's
 * recovery, all within one Process tick whose stage is chosen by boolean flags. The ped first
 * walks to the point from GetApproachPoint, then aligns until it faces the target or 650 ms pass,
 * and then plays the takedown clip. StrikeDelayMs later, ApplyHit calls natives on the target
 * along a direction away from the ped and starts bystander reactions. After 2600 ms of recovery
 * the state ends, unless the target is ragdolled or flagged by either of two native checks, in
 * which case it waits up to 4500 ms longer.
 */
namespace Interactions2
{
    internal class RearTakedownState : InteractV.Runtime.StateBase
    {
        private const string MeleeAnimDict = "melee@unarmed@streamed_variations";
        private const string TakedownClip = "plyr_takedown_rear_lefthook";
        private const int ApproachTimeoutMs = 7000;
        private const int StrikeDelayMs = 600;
        private const float ReachDistance = 0.72f;
        private readonly GTA.Ped target;
        private readonly InteractV.Configuration.Config config;
        private readonly InteractV.Helpers.BystanderReactionHelper bystanders = new InteractV.Helpers.BystanderReactionHelper();
        /// <summary>
        /// moveIssued and lastMoveTime limit the move command to once every 350 ms.
        /// </summary>
        private bool moveIssued;
        /// <summary>
        /// aligning, struck and hitApplied only ever turn from false to true, so the stages always
        /// run forward: approach, align, strike, hit.
        /// </summary>
        private bool aligning;
        private bool struck;
        private bool hitApplied;
        /// <summary>
        /// Start of the approach timeout, which no longer applies once struck is set.
        /// </summary>
        private int enterTime;
        private int alignStartTime;
        private int lastMoveTime;
        /// <summary>
        /// Game time of the strike plus StrikeDelayMs; the hit lands on the first tick at or after
        /// this value.
        /// </summary>
        private int hitTime;
        /// <summary>
        /// Game time of the hit plus 2600 ms; the grace period for a target that is still down runs
        /// 4500 ms beyond this value.
        /// </summary>
        private int recoveryEndTime;
        public override string DisplayName
        {
            get
            {
                return Localization.StringTable.CachedText12514();
            }
        }

        public override System.Drawing.Color DebugColor
        {
            get
            {
                return System.Drawing.Color.OrangeRed;
            }
        }

        public RearTakedownState(GTA.Ped ped, int duration, GTA.Ped target, InteractV.Configuration.Config config)
            : base(ped, duration)
        {
            this.target = target;
            this.config = config;
            CurrentTarget = target;
        }

        public override void OnEnter()
        {
            GTA.Native.Function.Call(
                unchecked((GTA.Native.Hash)(-3189321952077349130L)),
                (GTA.Native.InputArgument)Localization.StringTable.MeleeAnimDictText()
            );

            // Starts the approach timeout that Process checks.
            enterTime = GTA.Game.GameTime;
        }

        public override void Process()
        {
            // If either ped is missing or dead, the state ends at any stage, including during
            // recovery.
            if (!IsAlive(Ped) || !IsAlive(target))
            {
                IsDone = true;
                return;
            }

            // For example, if the state was entered at 1000 and the ped has not struck by 8001,
            // the state ends; once struck, this timeout never applies.
            if (!struck && GTA.Game.GameTime - enterTime > ApproachTimeoutMs)
            {
                Status = Localization.StringTable.CachedText12515();
                IsDone = true;
                return;
            }

            // The approach point is recomputed on every tick, so it follows the target as it moves
            // and turns.
            GTA.Math.Vector3 approachPoint = GetApproachPoint();
            float distance = ((GTA.Entity)Ped).Position.DistanceTo(approachPoint);

            // Before alignment, distance decides the step: beyond 0.72 units the ped keeps moving,
            // and within it alignment begins on that tick with nothing else done.
            if (!struck && !aligning && distance > ReachDistance)
            {
                MoveToApproachPoint(approachPoint);
                return;
            }

            if (!struck && !aligning)
            {
                BeginAlign();
                return;
            }

            if (aligning && !struck)
            {
                // Alignment ends in a strike as soon as the ped is within 35 degrees of facing the
                // target or 650 ms have passed; until then, the ped-and-target native is reissued
                // with 300 on every tick.
                if (GTA.Game.GameTime - alignStartTime > 650 || IsFacingTarget())
                {
                    Strike();
                    return;
                }
                Status = Localization.StringTable.CachedText12516();
                GTA.Native.Function.Call(
                    (GTA.Native.Hash)6544360553900626860L,
                    (GTA.Native.InputArgument)((GTA.PoolObject)Ped).Handle,
                    (GTA.Native.InputArgument)((GTA.PoolObject)target).Handle,
                    (GTA.Native.InputArgument)300
                );

                return;
            }

            // The hit is applied once, on the first tick at or after hitTime.
            bool shouldHit = struck && !hitApplied && GTA.Game.GameTime >= hitTime;

            if (shouldHit)
            {
                hitApplied = true;
                ApplyHit();
                recoveryEndTime = GTA.Game.GameTime + 2600;
                return;
            }

            // This runs on every tick from the strike onward, including the ticks before the hit
            // lands.
            bystanders.Update();

            // Nothing more happens until the hit has landed and recoveryEndTime has been reached.
            if (!(hitApplied && GTA.Game.GameTime >= recoveryEndTime))
            {
                return;
            }

            bool targetDown =
                target.IsRagdoll ||
                GTA.Native.Function.Call<bool>(
                    unchecked((GTA.Native.Hash)(-319015589571666013L)),
                    (GTA.Native.InputArgument)((GTA.PoolObject)target).Handle
                ) ||
                GTA.Native.Function.Call<bool>(
                    (GTA.Native.Hash)3059318355911511788L,
                    (GTA.Native.InputArgument)((GTA.PoolObject)target).Handle
                );

            // For example, with a hit at 5000, recovery ends at 7600 and a target that is still
            // down keeps the state alive until 12100; a target that is up at 7600 ends the state
            // at once.
            bool withinGrace = GTA.Game.GameTime < recoveryEndTime + 4500;

            if (targetDown && withinGrace)
            {
                Status = Localization.StringTable.CachedText12517();
                return;
            }

            IsDone = true;
        }

        private void MoveToApproachPoint(GTA.Math.Vector3 approachPoint)
        {
            Status = Localization.StringTable.CachedText12518();

            // The move command is repeated at most once every 350 ms; the first call always goes
            // through because moveIssued starts false.
            if (moveIssued && GTA.Game.GameTime - lastMoveTime <= 350)
            {
                return;
            }

            GTA.Native.Function.Call(
                (GTA.Native.Hash)1572784988947265811L,
                (GTA.Native.InputArgument)((GTA.PoolObject)Ped).Handle,
                (GTA.Native.InputArgument)approachPoint.X,
                (GTA.Native.InputArgument)approachPoint.Y,
                (GTA.Native.InputArgument)approachPoint.Z,
                (GTA.Native.InputArgument)1.25f,
                (GTA.Native.InputArgument)(-1),
                (GTA.Native.InputArgument)ReachDistance,
                (GTA.Native.InputArgument)true,
                (GTA.Native.InputArgument)((GTA.Entity)target).Heading
            );

            moveIssued = true;
            lastMoveTime = GTA.Game.GameTime;
        }

        private void BeginAlign()
        {
            Status = Localization.StringTable.CachedText12516();
            aligning = true;
            alignStartTime = GTA.Game.GameTime;

            // Clears the movement task before the native call with 650, which matches the
            // alignment timeout in Process.
            Ped.Task.ClearAll();

            GTA.Native.Function.Call(
                (GTA.Native.Hash)6544360553900626860L,
                (GTA.Native.InputArgument)((GTA.PoolObject)Ped).Handle,
                (GTA.Native.InputArgument)((GTA.PoolObject)target).Handle,
                (GTA.Native.InputArgument)650
            );
        }

        private void Strike()
        {
            Status = Localization.StringTable.CachedText12519();
            struck = true;
            // hitTime is fixed here, so the hit lands 600 ms after the clip starts, whatever the
            // clip's progress.
            hitTime = GTA.Game.GameTime + StrikeDelayMs;

            Ped.Task.ClearAll();
            Ped.Task.LookAt((GTA.Entity)target, -1);

            global::Support.PedSpeech.SpeakBank(Ped, config, Localization.StringTable.CachedText12430());

            GTA.Native.Function.Call(
                unchecked((GTA.Native.Hash)(-1565002832890405996L)),
                (GTA.Native.InputArgument)((GTA.PoolObject)Ped).Handle,
                (GTA.Native.InputArgument)Localization.StringTable.MeleeAnimDictText(),
                (GTA.Native.InputArgument)Localization.StringTable.TakedownClipText(),
                (GTA.Native.InputArgument)8f,
                (GTA.Native.InputArgument)(-8f),
                (GTA.Native.InputArgument)2400,
                (GTA.Native.InputArgument)0,
                (GTA.Native.InputArgument)0,
                (GTA.Native.InputArgument)false,
                (GTA.Native.InputArgument)false,
                (GTA.Native.InputArgument)false
            );
        }

        private void ApplyHit()
        {
            Status = Localization.StringTable.HitStatusText();

            global::Support.PedSpeech.SpeakBank(target, config, Localization.StringTable.CachedText12431());

            bystanders.TriggerReaction(target, Ped, 108, 25f);

            // The direction runs from the ped to the target; if the two are nearly at the same
            // point (under 0.01 units apart), the target's forward vector is used instead so that
            // Normalize gets a non-zero vector.
            GTA.Math.Vector3 pushDirection = ((GTA.Entity)target).Position - ((GTA.Entity)Ped).Position;

            if (pushDirection.Length() < 0.01f)
            {
                pushDirection = ((GTA.Entity)target).ForwardVector;
            }

            // Z is cleared before normalizing so the direction is horizontal; both natives below
            // use this unit direction, and the second scales it by 3.25.
            pushDirection.Z = 0f;
            pushDirection.Normalize();

            GTA.Native.Function.Call(
                unchecked((GTA.Native.Hash)(-2925594997685655864L)),
                (GTA.Native.InputArgument)((GTA.PoolObject)target).Handle,
                (GTA.Native.InputArgument)1500,
                (GTA.Native.InputArgument)2300,
                (GTA.Native.InputArgument)0,
                (GTA.Native.InputArgument)pushDirection.X,
                (GTA.Native.InputArgument)pushDirection.Y,
                (GTA.Native.InputArgument)0.28f,
                (GTA.Native.InputArgument)3f,
                (GTA.Native.InputArgument)0f,
                (GTA.Native.InputArgument)0f,
                (GTA.Native.InputArgument)0f,
                (GTA.Native.InputArgument)0f,
                (GTA.Native.InputArgument)0f,
                (GTA.Native.InputArgument)0f
            );

            GTA.Native.Function.Call(
                (GTA.Native.Hash)unchecked((long)(2060884443309461871uL)),
                (GTA.Native.InputArgument)((GTA.PoolObject)target).Handle,
                (GTA.Native.InputArgument)(pushDirection.X * 3.25f),
                (GTA.Native.InputArgument)(pushDirection.Y * 3.25f),
                (GTA.Native.InputArgument)0.9f
            );
        }

        /// <summary>
        /// The point is 0.65 units behind the target, against its forward vector. It is set to the target's
        /// height, so the reach check measures only ground distance.
        /// </summary>
        private GTA.Math.Vector3 GetApproachPoint()
        {
            GTA.Math.Vector3 point = ((GTA.Entity)target).Position -
                                  ((GTA.Entity)target).ForwardVector * 0.65f;

            point.Z = ((GTA.Entity)target).Position.Z;

            return point;
        }

        private bool IsFacingTarget()
        {
            GTA.Math.Vector3 toTarget = ((GTA.Entity)target).Position - ((GTA.Entity)Ped).Position;
            // The heading toward the target comes from the x/y offset, and its difference from the
            // ped's heading is folded into 0 to 180. For example, 350 against 10 gives 340, which
            // folds to 20 and counts as facing because it is under 35.
            float headingToTarget = GTA.Native.Function.Call<float>(
                (GTA.Native.Hash)3457474934040373542L,
                (GTA.Native.InputArgument)toTarget.X,
                (GTA.Native.InputArgument)toTarget.Y
            );
            float headingDelta = System.Math.Abs(((GTA.Entity)Ped).Heading - headingToTarget);

            if (headingDelta > 180f)
            {
                headingDelta = 360f - headingDelta;
            }

            return headingDelta < 35f;
        }

        private static bool IsAlive(GTA.Ped ped)
        {
            return ped != null && ped.Exists() && ((GTA.Entity)ped).IsAlive;
        }

        public override void OnExit()
        {
            // Bystander cleanup and the dictionary call run on every exit, but tasks are cleared
            // only if the ped still exists.
            bystanders.Cleanup();

            GTA.Native.Function.Call(
                unchecked((GTA.Native.Hash)(-690633835676816890L)),
                (GTA.Native.InputArgument)Localization.StringTable.MeleeAnimDictText()
            );

            if ((GTA.Entity)Ped != (GTA.Entity)null && Ped.Exists())
            {
                Ped.Task.ClearAll();
            }
        }
    }
}
