/*
 * Walks a ped up to a threat ped and has the two exchange one randomly chosen pair of spoken lines
 * once the ped is close. Each Process tick first ends the state if the threat is null, gone or
 * dead, or once Duration has passed since StartTime. While the ped is farther than
 * StandoffDistance, it reissues a navmesh move order at most every 500 ms and reports the distance
 * in Status. Within range, the hasSpoken flag limits the turn-and-speak exchange to a single time.
 * After that the state stays active until the timeout or the loss of the threat ends it.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Runtime;
using Localization;
using Support;

namespace Interactions
{
    internal class ApproachAndSpeakState : StateBase
    {
        /// <summary>
        /// Static, so every instance draws its greeting and reply choices from the same generator.
        /// </summary>
        private static readonly Random random = new Random();

        private readonly Ped threat;
        private readonly Config config;
        private bool hasSpoken;
        /// <summary>
        /// Zero until the first order, so the first tick out of range sends a move order as soon as
        /// game time exceeds 500 ms.
        /// </summary>
        private int lastMoveOrderTime;

        /// <summary>
        /// Used both as the arrival threshold and as the offset of the target point ahead of the
        /// threat.
        /// </summary>
        private const float StandoffDistance = 1.8f;

        public ApproachAndSpeakState(Ped ped, int duration, Ped threat, Config config) : base(ped, duration)
        {
            this.threat = threat;
            this.config = config;
        }

        public override string DisplayName => StringTable.ApproachAndSpeakTitle();
        public override Color DebugColor => Color.SteelBlue;

        public override void OnEnter()
        {
            // Process repeats this check on every tick, because the threat can also die or vanish
            // after entry.
            if (threat == null || !threat.Exists() || threat.IsDead)
            {
                IsDone = true;
                return;
            }
        }

        public override void Process()
        {
            if (threat == null || !threat.Exists() || threat.IsDead)
            {
                IsDone = true;
                return;
            }

            if (Game.GameTime - StartTime > Duration)
            {
                IsDone = true;
                return;
            }

            // Walk up to a point in front of the threat, then speak once.
            float distance = Ped.Position.DistanceTo(threat.Position);
            if (distance > StandoffDistance)
            {
                // Throttles move orders to one every 500 ms: after an order at 10000 ms, the next
                // one is sent on the first tick after 10500 ms.
                if (Game.GameTime - lastMoveOrderTime > 500)
                {
                    // The goal lies in front of the threat along its forward vector, and the final
                    // heading of the threat's heading plus 180 degrees leaves the ped facing it.
                    Vector3 standoff = threat.Position + threat.ForwardVector * StandoffDistance;
                    Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                        Ped.Handle, standoff.X, standoff.Y, standoff.Z, 1f, -1, 0.5f, true,
                        threat.Heading + 180f);
                    lastMoveOrderTime = Game.GameTime;
                }
                Status = string.Format(StringTable.GetString11976(), distance);
                return;
            }

            if (!hasSpoken)
            {
                // Set before speaking, so later ticks within range, which keep running until
                // timeout, skip the exchange.
                hasSpoken = true;
                // Clears the navigation task so the two 1500 ms turn tasks, which make each ped
                // face the other, take effect.
                Ped.Task.ClearAll();
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, threat.Handle, 1500);
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, threat.Handle, Ped.Handle, 1500);

                // The greeting and the reply are picked independently, giving nine possible
                // pairings.
                var greetings = new[] { StringTable.OfficerGreeting1(), StringTable.OfficerGreeting2(), StringTable.OfficerGreeting3() };
                var replies = new[] { StringTable.SuspectReply1(), StringTable.SuspectReply2(), StringTable.SharedSpeechLine() };
                PedSpeech.PlaySpeech(Ped, greetings[random.Next(greetings.Length)], StringTable.SpeechParameters());
                PedSpeech.PlaySpeech(threat, replies[random.Next(replies.Length)], StringTable.SpeechParameters());
                Status = StringTable.GetString11977();
            }
        }
    }
}
