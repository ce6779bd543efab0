/*
 * Moves a leader and its followers as a regiment: the leader follows the navmesh to the shared
 * context destination, while each follower holds a slot offset from the leader that depends on its
 * member index. Process ends the state when the leader is gone or dead, when the leader comes
 * within ArrivalDistance of the destination, or when the leader is more than 220 m from it. Orders
 * are re-issued on timers and only when needed, and followers get no new follow order while
 * fighting. Randomised timers drive look-at barks and occasional greeting speech. Speech is
 * rate-limited for each ped and across the regiment through the context's LastGlobalSpeechAt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace Interactions
{
    internal sealed class ConquestMarchState : StateBase
    {
        private const int LeaderReissueMs = 2500;
        private const int FollowRefreshMs = 500;
        private const int FollowHoldMs = 5000;
        private const int GreetingIntervalMs = 4500;
        private const int BarkIntervalMs = 3200;
        private const float MaxLeaderDistance = 220f;
        private const float DestinationChangeThreshold = 3f;
        private readonly ConquestMarchContext context;
        private readonly Config config;
        private readonly bool isLeader;
        private readonly int memberIndex;
        private readonly float offsetRight;
        private readonly float offsetBehind;
        private readonly System.Random rng;
        /// <summary>
        /// While this is Vector3.Zero the 3 m change test is skipped, so the next leader order is
        /// always issued.
        /// </summary>
        private Vector3 lastDestination = Vector3.Zero;
        private int lastOrderAt;
        private int nextGreetingAt;
        /// <summary>
        /// Starts at -1 so the first follow speed always counts as changed.
        /// </summary>
        private float lastFollowSpeed = -1f;
        private int lastSpeechAt;
        private int nextBarkAt;
        private int nextFollowAt;
        private bool followIssued;
        private int followHoldUntil;

        public override string DisplayName => isLeader ? StringTable.GetString12212() : StringTable.GetString12211();
        public override Color DebugColor => Color.Orange;

        public ConquestMarchState(Ped ped, ConquestMarchContext context, Config config, bool isLeader, int memberIndex, System.Random rng) : base(ped, 0)
        {
            this.context = context;
            this.config = config;
            this.isLeader = isLeader;
            this.memberIndex = memberIndex;
            this.rng = rng ?? new System.Random();
            // Slot offsets are fixed for the life of the state; a changed member index needs a new
            // state.
            ComputeOffset(memberIndex, out this.offsetRight, out this.offsetBehind);
        }

        public override void OnEnter()
        {
            if (!Ped.Exists() || Ped.IsDead || context?.Leader == null || !context.Leader.Exists())
            {
                IsDone = true;
                return;
            }

            Ped.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, false);
            lastOrderAt = 0;
            // Random first delays keep members from barking and greeting in lockstep.
            nextGreetingAt = Game.GameTime + rng.Next(2000, 5500);
            nextBarkAt = Game.GameTime + rng.Next(800, 2000);
            if (isLeader) IssueLeaderMarch(true);
            else IssueFormationFollow(true);
        }

        public override void Process()
        {
            if (!Ped.Exists() || Ped.IsDead || context?.Leader == null || !context.Leader.Exists() || context.Leader.IsDead)
            {
                IsDone = true;
                return;
            }

            if (isLeader)
            {
                if (HasArrivedAtDestination())
                {
                    IsDone = true;
                    Ped.Task.ClearAll();
                    return;
                }

                // Leader only: a leader farther than 220 m from the destination ends the state
                // without clearing its tasks.
                if (Ped.Position.DistanceTo(context.Destination) > 220f)
                {
                    IsDone = true;
                    return;
                }
            }

            if (isLeader)
            {
                // Runs every 2.5 s, but IssueLeaderMarch may still skip the native call.
                if (Game.GameTime - lastOrderAt >= 2500) IssueLeaderMarch(false);
            }
            else if (!Ped.IsInCombat && !Ped.IsInMeleeCombat && !Ped.IsShooting && Game.GameTime >= nextFollowAt)
            {
                // Followers are re-checked every 500 ms, and not at all while in combat or
                // shooting.
                nextFollowAt = Game.GameTime + 500;
                IssueFormationFollow(false);
            }

            if (Game.GameTime >= nextBarkAt)
            {
                TryLeaderBark();
                // rng.Next(-400, 600) yields -400 to 599, so the next bark comes 2800 to 3799 ms
                // later.
                nextBarkAt = Game.GameTime + 3200 + rng.Next(-400, 600);
            }

            if (Game.GameTime >= nextGreetingAt)
            {
                TryGreetingExchange();
                // The next greeting attempt comes 4500 to 6999 ms later.
                nextGreetingAt = Game.GameTime + 4500 + rng.Next(0, 2500);
            }
        }

        public override bool CheckCompletion() => IsDone;

        private void IssueLeaderMarch(bool forceRefresh)
        {
            // Set before the early returns, so the 2.5 s cadence counts attempts rather than
            // issued orders.
            lastOrderAt = Game.GameTime;
            if (!isLeader) return;
            Vector3 dest = context.Destination;
            // A destination that moved less than 3 m keeps the current navmesh task.
            if (!forceRefresh && lastDestination != Vector3.Zero && dest.DistanceTo(lastDestination) < 3f) return;
            // Speed is floored at 0.8 and defaults to 1 without a config.
            float speed = Math.Max(0.8f, config?.ConquestLeaderMarchSpeed ?? 1f);
            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle, dest.X, dest.Y, dest.Z, speed, -1, context.ArrivalDistance, false, 0f);
            lastDestination = dest;
            Status = string.Format(StringTable.GetString12213(), Ped.Position.DistanceTo(context.Destination));
        }

        private void IssueFormationFollow(bool forceRefresh)
        {
            float distance = Ped.Position.DistanceTo(context.Leader.Position);
            float near = Math.Max(0f, config?.ConquestFollowDistNear ?? 6f);
            float far = Math.Max(near, config?.ConquestFollowDistFar ?? 25f);
            // There are three speed tiers, each floored at 1; with near 6 and far 25, a distance
            // of 30 gives 2, 10 gives 1.5 and 4 gives 1. far is forced to be at least near.
            float speed = distance > far ? Math.Max(1f, config?.ConquestFollowSpeedVeryFar ?? 2f) : distance > near ? Math.Max(1f, config?.ConquestFollowSpeedFar ?? 1.5f) : Math.Max(1f, config?.ConquestFollowSpeedNear ?? 1f);
            bool speedChanged = Math.Abs(speed - lastFollowSpeed) > 0.01f;
            // An unchanged tier is re-issued only after the 5 s hold; a tier change is picked up
            // on the next 500 ms check.
            if (!forceRefresh && followIssued && !speedChanged && Game.GameTime < followHoldUntil) return;

            // The last distance argument is the formation separation times 0.4, floored at 1; the
            // default 3 gives 1.2.
            Function.Call(Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY, Ped.Handle, context.Leader.Handle, offsetRight, offsetBehind, 0f, speed, -1, Math.Max(1f, (config?.ConquestFormationSeparation ?? 3f) * 0.4f), true);
            Ped.SetConfigFlag(218, true);
            Ped.SetConfigFlag(184, true);
            followIssued = true;
            lastFollowSpeed = speed;
            followHoldUntil = Game.GameTime + 5000;
            lastOrderAt = Game.GameTime;
            Status = string.Format(StringTable.GetString12214(), distance, speed);
        }

        private bool HasArrivedAtDestination()
        {
            return Ped.Position.DistanceTo(context.Destination) <= context.ArrivalDistance;
        }

        /// <summary>
        /// Only a look-at: the leader looks at a random member, a follower looks at the leader, and
        /// a ped never looks at itself.
        /// </summary>
        private void TryLeaderBark()
        {
            Ped speaker = null;
            if (isLeader)
                speaker = GetRandomRegimentMember();
            else
                speaker = context.Leader;
            if (speaker != null && speaker.Exists() && speaker.Handle != Ped.Handle)
            {
                Function.Call(Hash.TASK_LOOK_AT_ENTITY, Ped.Handle, speaker.Handle, 3600, 2048, 3);
            }
        }

        private Ped GetRandomRegimentMember()
        {
            if (context?.Members == null || context.Members.Count == 0)
                return null;

            // IsMemberValid also drops this ped, so a leader never picks itself.
            List<Ped> validMembers = context.Members.Where(IsMemberValid).ToList();
            if (validMembers.Count == 0)
                return null;

            return validMembers[rng.Next(validMembers.Count)];
        }

        private void TryGreetingExchange()
        {
            if (config == null || context == null) return;
            // Limits speech to once per 5 s for this ped and once per 2.2 s across the regiment.
            if (Game.GameTime - lastSpeechAt < 5000) return;
            if (Game.GameTime - context.LastGlobalSpeechAt < 2200) return;
            // Values 0 to 30 pass, so about 31 in 100 attempts go ahead.
            if (rng.Next(100) > 30) return;

            string[] greetingPool = config.ConquestMarchSpeeches;
            if (greetingPool == null || greetingPool.Length == 0) return;

            Ped partner = GetRandomRegimentMember();
            // With no valid partner the speech still plays, just without the mutual look.
            if (partner != null && partner.Exists())
            {
                Function.Call(Hash.TASK_LOOK_AT_ENTITY, Ped.Handle, partner.Handle, 2600, 2048, 3);
                Function.Call(Hash.TASK_LOOK_AT_ENTITY, partner.Handle, Ped.Handle, 2600, 2048, 3);
            }

            // Play speech
            PedSpeech.PlaySpeech(Ped, greetingPool[rng.Next(greetingPool.Length)], StringTable.MarchSpeechParams());

            lastSpeechAt = Game.GameTime;
            context.LastGlobalSpeechAt = Game.GameTime;
        }

        /// <summary>
        /// Even indexes go left (negative right) and odd ones right, with each pair one ring
        /// further out; index 0 gives (-1.0, -1.8), index 1 gives (1.0, -1.8) and index 3 gives
        /// ring 1, (1.3, -3.3).
        /// </summary>
        private static void ComputeOffset(int memberIndex, out float right, out float behind)
        {
            int ring = memberIndex / 2;
            bool left = memberIndex % 2 == 0;
            right = left ? -1.0f - ring * 0.3f : 1.0f + ring * 0.3f;
            behind = -1.8f - ring * 1.5f;
        }

        private bool IsMemberValid(Ped p)
        {
            return p != null && p.Exists() && !p.IsDead && p.Handle != Ped.Handle;
        }
    }
}
