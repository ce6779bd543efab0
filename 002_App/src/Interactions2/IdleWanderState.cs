/*
 * Makes a ped stagger about under a movement clipset picked by panic level, with random chances to
 * trip into a ragdoll. OnEnter requests the clipset, and Process does nothing until it has loaded
 * and been applied. After that, each call either waits out a trip, sends the ped one initial step
 * forward, or, every 1.5 to 3 seconds, rolls for a trip or a short zig-zag step. OnExit resets
 * movement and releases the clipset if it was applied.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Runtime;
using System.Drawing;
using Localization;

namespace Interactions2
{
    internal class IdleWanderState : StateBase
    {
        private bool clipsetApplied = false;
        private bool initialMoveStarted = false;
        /// <summary>
        /// Static, so every instance draws from one shared generator.
        /// </summary>
        private static readonly Random Rng = new Random();
        /// <summary>
        /// Indexed by panicLevel together with TripChances. The constructor clamps only against
        /// this array's length, so both arrays must keep the same length.
        /// </summary>
        private static readonly string[] Clipsets = {
            StringTable.CachedText12385(),
            StringTable.CachedText12386(),
            StringTable.CachedText12387()
        };
        /// <summary>
        /// Percent chance of a trip per move decision: level 0 gives 5, level 1 gives 15, level 2
        /// gives 30.
        /// </summary>
        private static readonly int[] TripChances = { 5, 15, 30 };

        private bool isTripping = false;
        private string clipset;
        private int nextMoveTime = 0;
        private int recoverTime = 0;
        private int panicLevel;

        public override string DisplayName
        {
            get { return StringTable.CachedText12377(); }
        }

        public IdleWanderState(Ped ped, int duration, int panicLevel = 1)
          : base(ped, duration)
        {
            // Clamps into the array range. A panicLevel of 5 becomes 2, and -1 becomes 0.
            this.panicLevel = Math.Max(0, Math.Min(panicLevel, Clipsets.Length - 1));
            clipset = Clipsets[this.panicLevel];
        }

        public override Color DebugColor => Color.Salmon;

        public override void OnEnter()
        {
            Status = StringTable.CachedText12378();
            Function.Call(Hash.REQUEST_ANIM_SET, clipset);
        }

        public override void Process()
        {
            // The early return also skips the Duration check at the end, so the state cannot
            // finish until the clipset has loaded.
            if (!clipsetApplied)
            {
                if (Function.Call<bool>(Hash.HAS_ANIM_SET_LOADED, clipset))
                {
                    Function.Call(Hash.SET_PED_MOVEMENT_CLIPSET, Ped.Handle, clipset, 0.5f);
                    clipsetApplied = true;
                    Status = StringTable.CachedText12379();
                }
                else
                {
                    return;
                }
            }

            if (isTripping)
            {
                // recoverTime keeps moving to 1500 ms after the latest ragdoll tick, so the wait
                // counts from when the ped gets up.
                if (Function.Call<bool>(Hash.IS_PED_RAGDOLL, Ped.Handle))
                {
                    Status = StringTable.CachedText12380();
                    recoverTime = Game.GameTime + 1500;
                    return;
                }

                if (Game.GameTime < recoverTime)
                {
                    Status = StringTable.GetString12097();
                    return;
                }
                else
                {
                    // Reapplies the clipset once the ped recovers and waits 1000 ms before the
                    // next decision.
                    Function.Call(Hash.SET_PED_MOVEMENT_CLIPSET, Ped.Handle, clipset, 0.5f);
                    isTripping = false;
                    nextMoveTime = Game.GameTime + 1000;
                    Status = StringTable.CachedText12381();
                    return;
                }
            }

            if (!initialMoveStarted)
            {
                // Aims 4 units ahead plus a random horizontal offset of up to 2 units, and runs
                // once per state.
                Vector3 initialFleeTarget = Ped.Position + Ped.ForwardVector * 4f + Vector3.RandomXY() * 2.0f;
                Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, Ped.Handle, initialFleeTarget.X, initialFleeTarget.Y, initialFleeTarget.Z, 1.0f, -1, 0f, 0f);
                initialMoveStarted = true;
                nextMoveTime = Game.GameTime + 2000;
            }

            if (Game.GameTime > nextMoveTime)
            {
                int tripChance = TripChances[panicLevel];

                // Rng.Next(100) returns 0 to 99, so "< tripChance" succeeds tripChance percent of
                // the time.
                if (Rng.Next(100) < tripChance)
                {
                    Trip();
                    return;
                }

                // 60% of the non-trip decisions take a short zig-zag step. The rest only update
                // the status and let the ped carry on.
                if (Rng.Next(100) < 60)
                {
                    Vector3 zigZagTarget = Ped.Position + Ped.ForwardVector * 2f + Vector3.RandomXY() * 2.0f;
                    Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, Ped.Handle, zigZagTarget.X, zigZagTarget.Y, zigZagTarget.Z, 0.8f, -1, 0f, 0f);
                    Status = StringTable.CachedText12382();
                }
                else
                {
                    Status = StringTable.CachedText12383();
                }

                // The next decision comes between 1500 and 2999 ms later.
                nextMoveTime = Game.GameTime + 1500 + Rng.Next(1500);
            }

            if (Game.GameTime - StartTime > Duration)
            {
                IsDone = true;
            }
        }

        /// <summary>
        /// The fall direction is the ped's facing plus random sideways jitter, normalized. The
        /// ragdoll lasts 1000 + 500 * panicLevel ms, with a maximum 500 ms longer. Level 2, for
        /// example, gives 2000 and 2500 ms.
        /// </summary>
        private void Trip()
        {
            isTripping = true;
            Status = StringTable.CachedText12384();
            Vector3 fallDir = Ped.ForwardVector + Vector3.RandomXY() * 0.5f;
            fallDir.Normalize();

            int ragdollDuration = 1000 + (panicLevel * 500);

            Function.Call(Hash.SET_PED_TO_RAGDOLL_WITH_FALL, Ped.Handle, ragdollDuration, ragdollDuration + 500, 0, fallDir.X, fallDir.Y, fallDir.Z, 1.0f, 0f, 0f, 0f, 0f, 0f, 0f);
        }

        public override void OnExit()
        {
            Function.Call((Hash)0x95D2D383D5396B8A, Ped.Handle, false);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, Ped.Handle, 100, false);
            Function.Call(Hash.RESET_PED_MOVEMENT_CLIPSET, Ped.Handle, 0.25f);
            // The anim set is removed only if this state applied it.
            if (clipsetApplied)
            {
                Function.Call(Hash.REMOVE_ANIM_SET, clipset);
            }
        }
    }
}
