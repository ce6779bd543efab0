/*
 * Once, after a short delay, gives the ped a weapon whose hash is built from a configured name,
 * makes it look toward a target or a point ahead, and tasks a projectile throw at that spot. The
 * state then ends after a minimum run time. OnEnter arms the 350 ms delay and clears the one-shot
 * flag. Process does the throw once and checks the time limit on every tick.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Runtime;
using Localization;

namespace App.Hostage
{
    internal class LookAtGestureState : StateBase
    {
        private readonly GTA.Ped _target;
        private readonly string _lookAtBone;
        private bool _equipped;
        private int _nextFlickTime;
        public override string DisplayName => StringTable.StateIdle();
        public override Color DebugColor => Color.DarkKhaki;
        public LookAtGestureState(GTA.Ped ped, int duration, GTA.Ped? target, string? bone)
            : base(ped, duration)
        {
            _target = target;
            // A null, empty or whitespace-only bone name falls back to the StringTable default.
            // Otherwise the trimmed text is kept, and Process later hashes it with GET_HASH_KEY.
            _lookAtBone = string.IsNullOrWhiteSpace(bone) ? StringTable.DefaultThrowWeapon() : bone!.Trim();
        }
        public override void OnEnter()
        {
            _nextFlickTime = Game.GameTime + 350;
            _equipped = false;
            Status = StringTable.InvestigateStart();
        }
        public override void Process()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead) { IsDone = true; return; }
            // _equipped lets this block run at most once per entry, so the weapon is given and the
            // throw is tasked a single time.
            if (!_equipped && Game.GameTime >= _nextFlickTime)
            {
                int flame = Function.Call<int>(Hash.GET_HASH_KEY, _lookAtBone);
                // A zero hash skips only the give. The look and the throw are still tasked.
                if (flame != 0)
                    Function.Call(Hash.GIVE_WEAPON_TO_PED, Ped.Handle, flame, 1, false, true);
                // The default aim is 8 m ahead of the ped. It is replaced by the target's position
                // only while the target exists and is alive.
                var lookPos = Ped.Position + Ped.ForwardVector * 8f;
                if (_target != null && _target.Exists() && !_target.IsDead) lookPos = _target.Position;
                Ped.Task.LookAt(lookPos, 500);
                Function.Call(Hash.TASK_THROW_PROJECTILE, Ped.Handle, lookPos.X, lookPos.Y, lookPos.Z, 0, 0);
                _equipped = true;
                Status = StringTable.InvestigateFlick();
            }
            // The state lasts at least 1200 ms. A Duration of 500 still runs 1200 ms, while 3000
            // runs 3000 ms.
            if (Game.GameTime - StartTime >= Math.Max(1200, Duration)) IsDone = true;
        }
    }
}
