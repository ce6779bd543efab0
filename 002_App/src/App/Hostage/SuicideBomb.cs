/*
 * Runs a ped through a timed bomb run. On entry the ped is given a weapon, made to leave any
 * vehicle, and stops reacting to events, as do the gang members; each Process tick then either
 * steers the ped toward the target or counts down to the explosion. The phase lives in _stage,
 * which moves from Approaching to Armed to Detonated, and 冲击时间点 holds the armed deadline. Both
 * ways out, detonation and timeout, call 触发逃跑, which sends the captured vehicle's driver to a
 * getaway point and makes on-foot gang members flee.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using GTA;
using GTA.Math;
using GTA.Native;

namespace App.Hostage
{
    [StateAction("SUICIDE_BOMB")]
    [EditorInfo("Kamikaze explosif", "Combat")]
    internal class SuicideBomb : StateBase
    {
        /// <summary>
        /// Entity chased by the ped; when it is null or gone, 获取目标位置 falls back to 后备位置.
        /// </summary>
        private readonly Entity 目标实体;
        private readonly Vector3 后备位置;
        /// <summary>
        /// Getaway destination for the driver; Vector3.Zero means 计算逃跑方向 picks one.
        /// </summary>
        private readonly Vector3 逃跑目标;
        private readonly Config _Config;
        private readonly List<Ped> _gangMembers;
        private readonly string _weaponModel;
        private readonly float _triggerRadius;
        private readonly int _maxApproachTime;
        private Vehicle 车辆;
        private BombPhase _stage = BombPhase.Approaching;
        /// <summary>
        /// Throttles re-tasking during approach; reset to 0 in OnEnter so the first eligible tick
        /// issues a task.
        /// </summary>
        private int _nextApproachUpdate;
        private int 冲击时间点;
        public override string DisplayName { get { return Localization.StringTable.afL(); } }
        public override Color DebugColor => Color.OrangeRed;
        private const int cCountdownMs = 700;

        public SuicideBomb(Ped ped, int duration, List<Ped> gangMembers, Entity targetEntity, Vector3 fallbackPos, Vector3 explodeTarget, Config config, string weaponModel = "WEAPON_STICKYBOMB", float triggerRadius = 2.5f, int maxApproachTime = 30000)
            : base(ped, duration)
        {
            _gangMembers = gangMembers ?? new List<Ped>();
            目标实体 = targetEntity;
            后备位置 = fallbackPos;
            逃跑目标 = explodeTarget;
            _Config = config;
            // A blank weapon name is replaced with a string table value; anything else is trimmed.
            _weaponModel = string.IsNullOrWhiteSpace(weaponModel) ? Localization.StringTable.afl() : weaponModel.Trim();
            // Clamps inputs: a trigger radius of 0.5 becomes 1.5, and an approach time of 1000 ms
            // becomes 3000 ms.
            _triggerRadius = Math.Max(1.5f, triggerRadius);
            _maxApproachTime = Math.Max(3000, maxApproachTime);
        }

        public override void OnEnter()
        {
            // A missing or dead ped ends the state at once, before any setup.
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            // Captured before the ped leaves the vehicle so 触发逃跑 can still find the driver later.
            车辆 = Ped.CurrentVehicle;

            BlockPermanentEventsForState();
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);

            int 武器哈希 = Function.Call<int>(Hash.GET_HASH_KEY, _weaponModel);
            // A zero hash skips giving the weapon.
            if (武器哈希 != 0)
            {
                Function.Call(Hash.GIVE_WEAPON_TO_PED, Ped.Handle, 武器哈希, 1, false, true);
            }

            if (Ped.IsInVehicle() && 车辆 != null && 车辆.Exists())
            {
                PedUtils.TaskLeaveVehicle(null, Ped, 车辆, 0, Localization.StringTable.Cfi());
            }

            foreach (Ped member in _gangMembers)
            {
                // Skips the bomber so only the other members are changed here.
                if (member == null || !member.Exists() || member.IsDead || member.Handle == Ped.Handle) continue;
                member.BlockPermanentEvents = true;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, member.Handle, true);
            }

            _nextApproachUpdate = 0;
            Status = Localization.StringTable.CfJ();
        }

        public override void Process()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            int now = Game.GameTime;
            switch (_stage)
            {
                case BombPhase.Approaching:
                    冲向目标对象(now);
                    break;
                case BombPhase.Armed:
                    倒计时(now);
                    break;
            }

            // The limit is the smaller of Duration and _maxApproachTime; with 60000 and 30000 the
            // run gives up after 30 s and the crew flees without an explosion. This also covers
            // the Armed phase, and Detonated is excluded so 触发逃跑 does not run twice.
            if (_stage != BombPhase.Detonated && now - StartTime > Math.Min(Duration, _maxApproachTime))
            {
                DebugUtils.Log(_Config, string.Format(Localization.StringTable.Cfj(), Ped.Handle));
                触发逃跑();
                IsDone = true;
            }
        }

        private void 冲向目标对象(int now)
        {
            Vector3 目标 = 获取目标位置();

            // With a 2.5 radius, a distance of 2.4 m arms the bomb, and it goes off 700 ms later.
            if (Ped.Position.DistanceTo(目标) <= _triggerRadius)
            {
                Support.PedSpeech.PlaySpeech(Ped, Localization.StringTable.aSo(), Localization.StringTable.kF());
                冲击时间点 = now + cCountdownMs;
                _stage = BombPhase.Armed;
                Status = Localization.StringTable.CfK();
                return;
            }

            // Re-tasks every 1200 ms and only on foot, so the leave-vehicle task from OnEnter is
            // not overridden.
            if (now >= _nextApproachUpdate && !Ped.IsInVehicle())
            {
                _nextApproachUpdate = now + 1200;
                if (目标实体 != null && 目标实体.Exists())
                {
                    // The stop distance is 60% of the radius with a floor of 1: radius 2.5 gives
                    // 1.5 m, well inside the trigger distance, and 1.5 gives 1.0.
                    Function.Call(Hash.TASK_GO_TO_ENTITY, Ped.Handle, 目标实体.Handle, -1, Math.Max(1f, _triggerRadius * 0.6f), 3.0f, 1073741824, 0);
                }
                else
                {
                    Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                        Ped.Handle,
                        目标.X, 目标.Y, 目标.Z,
                        3.0f,
                        -1,
                        Math.Max(1f, _triggerRadius * 0.6f),
                        false,
                        0f);
                }
            }
        }

        private void 倒计时(int now)
        {
            // Keeps the ped looking at the target; distance is not checked again, so the blast
            // happens wherever the ped stands.
            Ped.Task.LookAt(获取目标位置(), 400);
            if (now < 冲击时间点) return;

            执行冲击();
        }

        private void 执行冲击()
        {
            Vector3 冲击位置 = Ped.Position;
            // The explosion is centred on the bomber, not the target.
            Function.Call(Hash.ADD_EXPLOSION, 冲击位置.X, 冲击位置.Y, 冲击位置.Z, 0, 8f, true, false, 1.0f);

            Ped.Health = 0;

            触发逃跑();
            // Setting Detonated after 触发逃跑 keeps the timeout check in Process from firing again on
            // this tick.
            _stage = BombPhase.Detonated;
            IsDone = true;
            Status = Localization.StringTable.Cer();
        }

        private void 触发逃跑()
        {
            Vector3 逃跑方向 = 逃跑目标 != Vector3.Zero
                ? 逃跑目标
                : 计算逃跑方向();

            Ped 司机 = 车辆 != null && 车辆.Exists() ? 车辆.GetPedOnSeat(VehicleSeat.Driver) : null;
            // The driver must still be alive and seated in the captured vehicle.
            if (司机 != null && 司机.Exists() && !司机.IsDead && 司机.IsInVehicle(车辆))
            {
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, 司机.Handle, 车辆.Handle, 逃跑方向.X, 逃跑方向.Y, 逃跑方向.Z, 45f, 786603, 12f);
            }

            foreach (Ped member in _gangMembers)
            {
                if (member == null || !member.Exists() || member.IsDead) continue;
                member.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, member.Handle, false);

                // Members in vehicles only get their event blocking lifted and are not given a
                // flee task.
                if (!member.IsInVehicle())
                {
                    Function.Call(Hash.TASK_SMART_FLEE_COORD,
                        member.Handle,
                        Ped.Position.X,
                        Ped.Position.Y,
                        Ped.Position.Z,
                        100f,
                        12000,
                        false,
                        false);
                }
            }
        }

        private Vector3 获取目标位置()
        {
            if (目标实体 != null && 目标实体.Exists())
                return 目标实体.Position;
            if (后备位置 != Vector3.Zero)
                return 后备位置;
            // With no entity and a zero fallback, the target is 5 m ahead of the ped and is
            // recomputed on every call.
            return Ped.Position + Ped.ForwardVector * 5f;
        }

        private Vector3 计算逃跑方向()
        {
            // Flattened direction from the target to the ped: ped (10,0) and target (0,0) give
            // (1,0), so the result is (130,0) at the ped's height. A length under 0.1 falls back
            // to a random horizontal direction.
            Vector3 离开方向 = Ped.Position - 获取目标位置();
            离开方向.Z = 0f;
            if (离开方向.Length() < 0.1f)
                离开方向 = Vector3.RandomXY();
            else
                离开方向.Normalize();
            return Ped.Position + 离开方向 * 120f;
        }

        private enum BombPhase
        {
            Approaching,
            Armed,
            Detonated
        }
    }
}
