/*
 * Makes a ped flee from a threat. On entry it blocks other events, plays a speech line, adds the
 * ped to the interaction's fleeing and retreat sets, and fixes a ground-snapped destination 60 m
 * away. Process waits StartDelayMs and then issues a nav-mesh move to that point. The state ends
 * once the ped is SafeDistance from the threat or MaxFleeMs have passed since the move began. A
 * stationary ped gets the move re-issued at most every RetryIntervalMs, and OnExit restores the
 * two ped flags set on entry.
 */
using System.Drawing;
using GTA;
using GTA.Native;
using GTA.Math;
using InteractV.Runtime;
using InteractV.Models;
using InteractV.Configuration;
using Localization;
using Support;

namespace Interactions2
{
    internal class FleeState : StateBase
    {
        private Ped _threat;
        private Config _config;
        private Interaction _inter;
        private bool _moving;
        /// <summary>
        /// Game time the move was first issued. MaxFleeMs is measured from here rather than from
        /// StartTime, so the whole state can last about 1200 + 20000 ms.
        /// </summary>
        private int _moveStartTime;
        private int _nextRetryTime;

        private const float FleeMoveBlendRatio = 1.5f;
        private const int StartDelayMs = 1200;
        private const int RetryIntervalMs = 2500;
        private const float SafeDistance = 25f;
        private const int MaxFleeMs = 20000;

        /// <summary>
        /// Set once in OnEnter and reused for every retry, so the ped keeps heading for the same
        /// point.
        /// </summary>
        private Vector3 _destination = Vector3.Zero;

        public override string DisplayName => StringTable.CachedText12410();

        public override Color DebugColor => Color.LightGreen;

        public override bool IsBlocking => true;

        public FleeState(Ped self, int duration, Ped threat, Config cfg, Interaction inter = null)
            : base(self, duration)
        {
            _threat = threat;
            _config = cfg;
            _inter = inter;
        }

        public override void OnEnter()
        {
            Ped.BlockPermanentEvents = true;
            Ped.KeepTaskWhenMarkedAsNoLongerNeeded = true;
            Function.Call(Hash.STOP_CURRENT_PLAYING_AMBIENT_SPEECH, Ped.Handle);
            PedSpeech.PlaySpeech(Ped, StringTable.Pu(), StringTable.kF());

            _inter?.FleeingActors.Add(Ped.Handle);
            _inter?.VoluntaryRetreatActors.Add(Ped.Handle);

            // Run directly away from the threat, or forward if there is none.
            Vector3 direction = (_threat != null && _threat.Exists())
                ? Vector3.Normalize(Ped.Position - _threat.Position)
                : Ped.ForwardVector;
            // Example: a threat 10 m due south gives a normalised direction of due north, so the
            // target is 60 m north of the ped before ground snapping.
            Vector3 target = Ped.Position + direction * 60f;
            _destination = SnapToGround(target);

            Status = StringTable.CachedText12411();
        }

        public override void OnExit()
        {
            Ped.BlockPermanentEvents = false;
            Ped.KeepTaskWhenMarkedAsNoLongerNeeded = false;
        }

        public override void Process()
        {
            if (!_moving && Game.GameTime - StartTime > StartDelayMs)
            {
                _moveStartTime = Game.GameTime;
                _moving = true;
                IssueMove();
            }

            if (_moving)
            {
                float distance = (_threat != null && _threat.Exists())
                    ? Ped.Position.DistanceTo(_threat.Position)
                    : Ped.Position.DistanceTo(_destination);

                // The threat distance is re-measured every frame, so a moving threat is tracked
                // and the state ends as soon as 25 m separate the two peds.
                if (distance >= SafeDistance || Game.GameTime - _moveStartTime > MaxFleeMs)
                {
                    IsDone = true;
                    return;
                }

                // Re-issue the move when the ped got stuck.
                if (Game.GameTime >= _nextRetryTime)
                {
                    // Below 0.1 m/s the ped counts as stuck. A moving ped is not re-tasked, and
                    // only IssueMove pushes _nextRetryTime forward.
                    if (Ped.Velocity.Length() < 0.1f)
                        IssueMove();
                }
            }
        }

        public override bool CheckCompletion()
        {
            return IsDone;
        }

        private void IssueMove()
        {
            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle, _destination.X, _destination.Y, _destination.Z, FleeMoveBlendRatio, -1, 0.8f, 0, 0f);
            _nextRetryTime = Game.GameTime + RetryIntervalMs;
            Status = StringTable.CachedText12412();
        }

        private Vector3 SnapToGround(Vector3 position)
        {
            float groundZ;
            // If no ground height is found, the point is kept with its original Z.
            if (World.GetGroundHeight(position, out groundZ, GetGroundHeightMode.Normal))
                return new Vector3(position.X, position.Y, groundZ);
            return position;
        }
    }
}
