/*
 * Keeps a ped standing beside a client ped as a bodyguard, on the threat's side of the client.
 * OnEnter works out a guard point from the client and threat positions and sends the ped there.
 * Every 2 s, Process either turns the ped toward the client when it is within 2 m of that point,
 * or recomputes the point and sends the ped again. The state ends when the threat or the client no
 * longer exists, or when the duration has passed. Side and offsets come from the ped's handle, so
 * guards with different handles spread out around the same client.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Runtime;
using Localization;

namespace Interactions
{
    internal class BodyguardState : StateBase
    {
        /// <summary>
        /// Only positions are read from the threat; its removal ends the state.
        /// </summary>
        private Ped _threat;
        private Ped _client;
        private Config _config;
        /// <summary>
        /// Recomputed only when the ped is 2 m or more away from it at a check, so a standing guard
        /// keeps a fixed target.
        /// </summary>
        private Vector3 _guardPos;
        /// <summary>
        /// Starts at 0, so the first Process tick runs a check at once.
        /// </summary>
        private int _nextCheckTime;
        private int _side;
        private float _sideOffset;
        private float _backOffset;

        public override string DisplayName => StringTable.CachedText12350();
        public override Color DebugColor => Color.Magenta;

        public BodyguardState(Ped ped, int duration, Ped threat, Ped client, Config cfg)
            : base(ped, duration)
        {
            _threat = threat;
            _client = client;
            _config = cfg;
            // Even handles stand on the right of the threat-to-client line, odd handles on the
            // left.
            _side = ped.Handle % 2 == 0 ? 1 : -1;
            // Seeded with the handle, so the same ped always gets the same offsets.
            var rng = new Random(ped.Handle);
            // Next(30, 60) gives 30..59, so the side offset is 3.0 to 5.9 m.
            _sideOffset = rng.Next(30, 60) / 10f;
            // Gives -3.0 to 2.9 m, so the term 2 + _backOffset in ComputeGuardPosition ranges from
            // -1.0 to 4.9 m.
            _backOffset = rng.Next(-30, 30) / 10f;
        }

        public override void OnEnter()
        {
            _guardPos = ComputeGuardPosition();
            MoveToGuardPosition();
            Status = StringTable.CachedText12351();
        }

        public override void Process()
        {
            if (_threat == null || !_threat.Exists())
            {
                IsDone = true;
                return;
            }
            if (_client == null || !_client.Exists())
            {
                IsDone = true;
                return;
            }

            if (Game.GameTime > _nextCheckTime)
            {
                float dist = Ped.Position.DistanceTo(_guardPos);
                if (dist < 2f)
                {
                    Status = StringTable.CachedText12352();
                    // TurnTo is issued only while the native reports task 225 inactive, so it is
                    // not restarted at every check.
                    if (!Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, Ped.Handle, 225))
                    {
                        Ped.Task.TurnTo(_client, -1);
                    }
                }
                else
                {
                    _guardPos = ComputeGuardPosition();
                    MoveToGuardPosition();
                    Status = string.Format(StringTable.CachedText12353(), dist);
                }
                // Throttles both the arrival check and any re-issue of the move to once every 2000
                // ms.
                _nextCheckTime = Game.GameTime + 2000;
            }

            // Uses a strict comparison, so the state ends on the first tick after the duration has
            // passed.
            if (Game.GameTime - StartTime > Duration)
            {
                IsDone = true;
            }
        }

        private void MoveToGuardPosition()
        {
            float moveSpeed = 1f;
            // Look-at with -1 keeps the ped facing the client with no time limit while it moves.
            Function.Call(Hash.TASK_LOOK_AT_ENTITY, Ped.Handle, _client.Handle, -1, 2048, 2);
            Function.Call(Hash.TASK_GO_TO_COORD_ANY_MEANS, Ped.Handle, _guardPos.X, _guardPos.Y, _guardPos.Z,
                moveSpeed, 0, 0, 786603, 1f);
        }

        // Se place à côté du client, légèrement en retrait vers la menace
        private Vector3 ComputeGuardPosition()
        {
            Vector3 clientPos = _client.Position;
            Vector3 threatPos = _threat.Position;
            // Unit vector pointing from the threat to the client.
            Vector3 forward = (clientPos - threatPos).Normalized;
            // Horizontal unit vector at right angles to the threat-client line.
            Vector3 right = Vector3.Cross(forward, Vector3.WorldUp).Normalized;
            // Subtracting forward moves the point toward the threat. For example, _side 1,
            // _sideOffset 4 and _backOffset 1 give a point 4 m to the right of the client and 3 m
            // back toward the threat. A negative back term, down to -1 m, puts the point beyond
            // the client instead.
            Vector3 pos = clientPos + right * _side * _sideOffset - forward * (2f + _backOffset);

            float groundZ;
            // When ground is found the point is snapped to it. Otherwise the raw point is kept,
            // which has the client's height.
            if (World.GetGroundHeight(pos, out groundZ, GetGroundHeightMode.Normal))
            {
                return new Vector3(pos.X, pos.Y, groundZ);
            }
            return pos;
        }
    }
}
