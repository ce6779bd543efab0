/*
 * Keeps a ped shooting at a point tied to a target ped, reissuing the shot at random 1.8–2.8 s
 * intervals. It stops when the target entity no longer exists or Duration has elapsed. The mode
 * string, upper-cased in the constructor, chooses between a point 1.5 m in front of the target and
 * one 8 m above it. Each shot also writes the mode into Status.
 */
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Runtime;
using Localization;

namespace Interactions
{
    internal class PedFollowState : StateBase
    {
        private GTA.Ped? _target;
        private string _ambushMode;
        private int _nextSpeakTime;

        public override string DisplayName => StringTable.StateAmbush();
        public override Color DebugColor => Color.OrangeRed;
        private System.Random _rand = new System.Random();

        public PedFollowState(GTA.Ped ped, int duration, GTA.Ped? target, string? ambushMode)
            : base(ped, duration)
        {
            _target = target;
            // Upper-casing lets the mode match StringTable.AmbushModeFront() whatever case was
            // passed in. A null or empty mode uses the StringTable default.
            _ambushMode = !string.IsNullOrEmpty(ambushMode) ? ambushMode.ToUpper() : StringTable.AmbushModeDefault();
        }

        public override void OnEnter()
        {
            // A duration of -1 keeps the look-at running with no time limit. No look-at is set
            // when there is no target.
            if (_target != null) Ped.Task.LookAt(_target, -1);
            Status = StringTable.AmbushStart();
        }

        public override void Process()
        {
            if (_target == null || !Function.Call<bool>(GTA.Native.Hash.DOES_ENTITY_EXIST, _target.Handle))
            {
                IsDone = true;
                return;
            }

            // _nextSpeakTime starts at 0, so the first Process tick always fires.
            if (Game.GameTime > _nextSpeakTime)
            {
                Vector3 anchor;
                // Any mode other than the front value falls through to the overhead point.
                if (_ambushMode == StringTable.AmbushModeFront())
                {
                    anchor = _target.Position + (_target.ForwardVector * 1.5f);
                }
                else
                {
                    anchor = _target.Position + new Vector3(0, 0, 8.0f);
                }
                Function.Call(GTA.Native.Hash.TASK_SHOOT_AT_COORD, Ped.Handle, anchor.X, anchor.Y, anchor.Z, 700, -957453492);

                // Random.Next excludes its upper bound, so the gap is 1800 to 2799 ms.
                _nextSpeakTime = Game.GameTime + _rand.Next(1800, 2800);
                Status = StringTable.AmbushMessage() + _ambushMode;
            }

            if (Game.GameTime - StartTime > Duration)
            {
                IsDone = true;
            }
        }
    }
}
