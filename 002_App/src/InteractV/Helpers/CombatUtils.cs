/*
 * Decides how an armed ped moves relative to its combat target, and works out who that target is.
 * ApplyTacticalPositioning sorts the ped by distance and line of sight into a panic retreat, a
 * static spacing band, an attacker approach or a defender retreat. It draws that label on every
 * call, but only issues a movement or aim task once the caller-held timer has expired, and then
 * pushes that timer forward. A static dictionary keyed by ped handle rate-limits a nearby location
 * event on its own schedule. GetCombatTarget tries several native queries in turn and turns
 * vehicles into their driver through ResolveTarget, while FindBestTarget lets a closer, visible
 * enemy ally replace the primary enemy.
 */
using GTA.Native;
using GTA.Math;
using InteractV.Configuration;
using InteractV.Models;
using System;
using GTA;

namespace InteractV.Helpers
{
    public static class CombatUtils
    {
        // 随机数生成器
        private static Random rnd = new Random();

        // 周边广播的冷却计时（按角色句柄）
        private static readonly System.Collections.Generic.Dictionary<int, int> _taskCooldowns = new System.Collections.Generic.Dictionary<int, int>();
        private const int THINK_INTERVAL = 1800; // 1.8秒内不重复广播

        /// <summary>
        /// 为角色分配阵位：
        /// - 近距离且有视线 -> 沿远离目标的方向撤退
        /// - 静态格斗 (static_combat) -> 维持特定距离
        /// - 攻击位 (attackers) -> 接近目标
        /// - 防御位 (defenders) -> 拉开距离
        /// </summary>
        /// <param name="config">配置实例</param>
        /// <param name="me">自身角色</param>
        /// <param name="target">当前战斗目标</param>
        /// <param name="isAttacker">是否为攻击者</param>
        /// <param name="isStatic">是否处于静态格斗状态</param>
        /// <param name="nextUpdateTimer">时间冷却计时器（传入并由函数维护）</param>
        /// <param name="labelPrefix">头顶显示标志前缀</param>
        public static void ApplyTacticalPositioning(Config config, Ped me, Ped target, bool isAttacker, bool isStatic, ref int nextUpdateTimer, string labelPrefix)
        {
            // Forwards to the full overload with TacticalConfig.Default, so callers without their
            // own tuning get the default thresholds, speeds and cooldowns.
            ApplyTacticalPositioning(config, me, target, isAttacker, isStatic, ref nextUpdateTimer, labelPrefix, TacticalConfig.Default);
        }

        /// <summary>
        /// The caller owns nextUpdateTimer and passes it by ref. This method reads it to gate task
        /// issuing and writes it only when it issues a task or an aim/spacing step. The debug label
        /// is still drawn on every call that has valid entities.
        /// </summary>
        public static void ApplyTacticalPositioning(Config config, Ped me, Ped target, bool isAttacker, bool isStatic, ref int nextUpdateTimer, string labelPrefix, TacticalConfig tactical)
        {
            // A missing ped or target returns before anything is drawn, and the timer is left
            // untouched.
            if (me == null || !me.Exists() || target == null || !target.Exists())
            {
                return;
            }

            // A null config falls back to the defaults, so none of the threshold reads below can
            // dereference null.
            if (tactical == null)
            {
                tactical = TacticalConfig.Default;
            }

            float dist = me.Position.DistanceTo(target.Position);
            // The same line-of-sight result drives both the label chosen here and the task chosen
            // after the timer gate. FindBestTarget uses the same flag value for its own check.
            bool hasLOS = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, me.Handle, target.Handle, 17);

            string positionLabel = labelPrefix + Localization.StringTable.alE();
            System.Drawing.Color textColor = System.Drawing.Color.LightGray;

            // This chain repeats the tests of the task chain below in the same order, with panic
            // first. For example, with dist 2, PanicDistance 3 and a clear view, the panic label
            // wins even when isStatic or isAttacker is true.
            if (dist < tactical.PanicDistance && hasLOS)
            {
                positionLabel = labelPrefix + Localization.StringTable.ale();
                textColor = System.Drawing.Color.DarkRed;
            }
            else if (isStatic)
            {
                // The static band uses distance only for the label. The task branch below also
                // treats a missing line of sight as too far.
                if (dist > tactical.StaticTooFarDistance)
                {
                    positionLabel = labelPrefix + Localization.StringTable.alF();
                    textColor = System.Drawing.Color.Cyan;
                }
                else if (dist < tactical.StaticTooCloseDistance)
                {
                    positionLabel = labelPrefix + Localization.StringTable.alf();
                    textColor = System.Drawing.Color.Teal;
                }
                else
                {
                    positionLabel = labelPrefix + Localization.StringTable.alG();
                    textColor = System.Drawing.Color.LightCyan;
                }
            }
            else if (isAttacker)
            {
                // An attacker is labelled as closing in when it is beyond AttackerEngageDistance
                // or cannot see the target, and as engaged otherwise.
                if (dist > tactical.AttackerEngageDistance || !hasLOS)
                {
                    positionLabel = labelPrefix + Localization.StringTable.alg();
                    textColor = System.Drawing.Color.Orange;
                }
                else
                {
                    positionLabel = labelPrefix + Localization.StringTable.alH();
                    textColor = System.Drawing.Color.Gold;
                }
            }
            else
            {
                // A defender is labelled as backing off when it is inside DefenderRetreatDistance
                // or cannot see the target.
                if (dist < tactical.DefenderRetreatDistance || !hasLOS)
                {
                    positionLabel = labelPrefix + Localization.StringTable.alh();
                    textColor = System.Drawing.Color.RoyalBlue;
                }
                else
                {
                    positionLabel = labelPrefix + Localization.StringTable.alI();
                    textColor = System.Drawing.Color.CornflowerBlue;
                }
            }

            // 调试显示：所有人任何时候都展示自己的战斗阵型与战斗类型。
            DebugUtils.DrawDebugText(me, positionLabel, textColor, 0f);

            var currentTime = Game.GameTime;
            // GameTime is in milliseconds. Because the label is drawn before this gate, it
            // refreshes on every call while tasks are only reissued after the cooldown runs out.
            if (currentTime < nextUpdateTimer) return;

            // 确保持枪
            PedUtils.EquipWeapon(config, me, false);

            // 核心变量控制
            bool changedTask = false;
            // Defender retreats and both static moves use WalkSpeed. Only the attacker approach
            // uses AttackerSpeed, and the panic retreat uses PanicSpeed.
            float retreatSpeed = tactical.WalkSpeed;
            float approachSpeed = tactical.AttackerSpeed;

            // 每 1800ms 在周围 8m 内广播一次
            {
                Vector3 thinkPos = me.Position;
                int broadcastEventType = 116;
                int now = Game.GameTime;
                int pedHandle = me.Handle;
                // A missing entry counts as ready. The stored value is the next allowed time, not
                // the last broadcast time, so nextBroadcastTime is compared directly against now.
                if (!_taskCooldowns.TryGetValue(pedHandle, out int nextBroadcastTime) || now >= nextBroadcastTime)
                {
                    Support.PedQuery.RegisterLocationEvent(broadcastEventType, thinkPos, 8.0f);
                    // The stored value is the next allowed time, and the dictionary is static, so
                    // every caller shares it per handle. For example, a broadcast at 10000 stores
                    // 11800, a call at 11000 skips, and a call at 11800 broadcasts again.
                    _taskCooldowns[pedHandle] = now + THINK_INTERVAL;
                }
            }

            // 【优先级 1】：近距离且有视线时，沿远离目标的方向撤退
            if (dist < tactical.PanicDistance && hasLOS)
            {
                // The panic label is replaced with the one for an issued retreat and drawn again,
                // so the display reflects the active move.
                positionLabel = labelPrefix + Localization.StringTable.ali();
                textColor = System.Drawing.Color.DarkRed;
                DebugUtils.DrawDebugText(me, positionLabel, textColor, 0f);

                if (Game.GameTime < nextUpdateTimer) return;

                // Only the panic branch clears existing tasks first, so the retreat replaces
                // whatever the ped was doing at once.
                me.Task.ClearAll();
                Vector3 retreatDir = me.Position - target.Position;
                retreatDir.Normalize();
                // The destination lies straight away from the target. For example, with me at
                // (0,0), the target at (3,0) and PanicRetreatDistance 10, the direction is (-1,0)
                // and the destination is (-10,0).
                Vector3 farRetreatPos = me.Position + retreatDir * tactical.PanicRetreatDistance;
                float farRetreatZ = farRetreatPos.Z;
                OutputArgument farRetOut = new OutputArgument();
                // Ground is probed from 50 m above the point so that raised terrain is found. If
                // the probe fails, the point's own height is kept.
                if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, farRetreatPos.X, farRetreatPos.Y, farRetreatPos.Z + 50f, farRetOut, false))
                {
                    farRetreatZ = farRetOut.GetResult<float>();
                }
                // A ground result of exactly zero is ignored, and the computed height stays.
                if (farRetreatZ != 0f) farRetreatPos.Z = farRetreatZ;

                Function.Call(Hash.TASK_GO_TO_COORD_WHILE_AIMING_AT_ENTITY, me.Handle, farRetreatPos.X, farRetreatPos.Y, farRetreatPos.Z, target.Handle, tactical.PanicSpeed, false, 0.5f, 2.0f, true, 0, false, unchecked((int)0xC6EE6B4C), -1);
                changedTask = true;
                // Every cooldown is measured from the moment the task is issued, not from the
                // previous timer value.
                nextUpdateTimer = Game.GameTime + tactical.PanicCooldown;
            }
            else if (!isStatic)
            {
                // 【优先级 2】：攻击位 / 防御位基于当前视线的接近与拉开距离
                if (isAttacker)
                {
                    // 【状态 1】：攻击位 - 拉近距离发起进攻
                    if (dist > tactical.AttackerEngageDistance || !hasLOS)
                    {
                        // With a clear view, the approach stops at AttackerStopDistance. Without
                        // one, it continues to within 1 m of the target.
                        float stopDist = hasLOS ? tactical.AttackerStopDistance : 1.0f;
                        Function.Call(Hash.TASK_GO_TO_ENTITY_WHILE_AIMING_AT_ENTITY, me.Handle, target.Handle, target.Handle, approachSpeed, false, stopDist, 4.0f, true, false, unchecked((int)0xC6EE6B4C));
                        changedTask = true;
                        // An attacker already inside the engage distance with a clear view issues
                        // no movement and falls through to the aim step below.
                        nextUpdateTimer = Game.GameTime + tactical.AttackerCooldown;
                    }
                }
                else
                {
                    // 【状态 2】：防御位 - 过近或没有视线时沿远离敌人的方向拉开距离
                    if (!isAttacker && (dist < tactical.DefenderRetreatDistance || !hasLOS))
                    {
                        Vector3 retreatDir = me.Position - target.Position;
                        retreatDir.Normalize();
                        // The defender moves one DefenderRetreatStepDistance step directly away
                        // from the target, using the same direction maths as the panic retreat.
                        Vector3 defendingPos = me.Position + retreatDir * tactical.DefenderRetreatStepDistance;
                        float defendingZ = defendingPos.Z;
                        OutputArgument defenderRetDefOut = new OutputArgument();
                        if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, defendingPos.X, defendingPos.Y, defendingPos.Z + 50f, defenderRetDefOut, false))
                        {
                            defendingZ = defenderRetDefOut.GetResult<float>();
                        }
                        defendingPos.Z = defendingZ;

                        Function.Call(Hash.TASK_GO_TO_COORD_WHILE_AIMING_AT_ENTITY, me.Handle, defendingPos.X, defendingPos.Y, defendingPos.Z, target.Handle, retreatSpeed, false, 0.5f, 4.0f, true, 0, false, unchecked((int)0xC6EE6B4C), -1);
                        changedTask = true;
                        // The step is repeated on later calls after DefenderCooldown, as long as
                        // the defender stays too close or cannot see the target.
                        nextUpdateTimer = Game.GameTime + tactical.DefenderCooldown;
                    }
                }
            }
            else if (isStatic)
            {
                // 【优先级 3】：静态格斗 - 维持特定理想距离的静态攻击阵型
                if (dist > tactical.StaticTooFarDistance || !hasLOS)
                {
                    // 距离过大或被完全挡在后面没有视线，静态靠近至理想距离
                    Function.Call(Hash.TASK_GO_TO_ENTITY_WHILE_AIMING_AT_ENTITY, me.Handle, target.Handle, target.Handle, retreatSpeed, false, tactical.StaticIdealDistance, 4.0f, true, false, unchecked((int)0xC6EE6B4C));
                    // A static ped that is too far or cannot see the target walks toward it and
                    // stops at StaticIdealDistance.
                    changedTask = true;
                    nextUpdateTimer = Game.GameTime + tactical.StaticFarCooldown;
                }
                else if (dist < tactical.StaticTooCloseDistance)
                {
                    // 极度过近距离，平缓静态撤退至理想的近战距离
                    Vector3 backVector = me.Position - target.Position;
                    // Flattening keeps the ideal point on a horizontal ring around the target. The
                    // point's height comes from the target's position.
                    backVector.Z = 0f;
                    // When the ped stands almost exactly above or on the target, its facing
                    // direction is used, so a near-zero vector is never normalised.
                    if (backVector.Length() < 0.01f) backVector = me.ForwardVector;
                    backVector.Normalize();

                    Vector3 idealPoint = target.Position + backVector * tactical.StaticIdealDistance;
                    Function.Call(Hash.TASK_GO_TO_COORD_WHILE_AIMING_AT_ENTITY, me.Handle, idealPoint.X, idealPoint.Y, idealPoint.Z, target.Handle, retreatSpeed, false, 0.5f, 4.0f, true, 0, false, unchecked((int)0xC6EE6B4C), -1);
                    changedTask = true;

                    // The cooldown covers the estimated walk time. For example, 3 m at speed 1.0
                    // gives 3000 ms, and the timer becomes now plus max(StaticCloseCooldown,
                    // 3000). Speeds below 0.5 are treated as 0.5 for this estimate.
                    float estimatedTime = me.Position.DistanceTo(idealPoint) / Math.Max(0.5f, retreatSpeed);
                    int estimatedTimeMs = (int)(estimatedTime * 1000);
                    nextUpdateTimer = Game.GameTime + Math.Max(tactical.StaticCloseCooldown, estimatedTimeMs);
                }
            }

            // When a task changed, the full log includes the remaining cooldown. Otherwise
            // LogState is given a key formatted from the handle together with the static band
            // values.
            if (changedTask)
            {
                DebugUtils.Log(config, string.Format(Localization.StringTable.alJ(), me.Handle, positionLabel, dist) + string.Format(Localization.StringTable.alj(), tactical.StaticTooCloseDistance, tactical.StaticTooFarDistance) + string.Format(Localization.StringTable.alK(), tactical.StaticIdealDistance, nextUpdateTimer - Game.GameTime));
            }
            else
            {
                DebugUtils.LogState(config, string.Format(Localization.StringTable.alk(), me.Handle), string.Format(Localization.StringTable.alL(), me.Handle, positionLabel) + string.Format(Localization.StringTable.all(), tactical.StaticTooCloseDistance, tactical.StaticTooFarDistance));
            }

            // Reached when no move was issued: a panic-free static ped inside its band with a
            // clear view, an engaged attacker, or a defender at range with a clear view.
            if (!changedTask)
            {
                // 如果当前没有进行位置挪动（处于视线内/理想距离），武器面向敌人方向并瞄准
                Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, me.Handle, target.Handle, -1, false);

                // 【优先级 4】：2m 内有其他存活角色时，向反方向横向跑位 3 米拉开间隔
                Ped friendToAvoid = System.Linq.Enumerable.FirstOrDefault(Support.PedQuery.GetNearbyPeds(me.Position, 2.0f), f => f != me && f.IsAlive);
                // Any other living ped found within 2 m by the nearby query triggers spacing,
                // whatever side it is on.
                if (friendToAvoid != null)
                {
                    Vector3 separationDir = me.Position - friendToAvoid.Position;
                    separationDir.Normalize();
                    // The step goes 3 m directly away from the nearby ped, not sideways relative
                    // to the target. For example, a ped 1 m east of me moves me 3 m west.
                    Vector3 sideStepPos = me.Position + separationDir * 3.0f; // 横向跑位3米达到充分距离
                    float sideStepZ = sideStepPos.Z;
                    OutputArgument sideRetOut = new OutputArgument();
                    if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, sideStepPos.X, sideStepPos.Y, sideStepPos.Z + 50f, sideRetOut, false))
                    {
                        sideStepZ = sideRetOut.GetResult<float>();
                    }
                    sideStepPos.Z = sideStepZ;
                    // This move replaces the aim task just issued, and the ped keeps aiming at the
                    // target while it moves.
                    Function.Call(Hash.TASK_GO_TO_COORD_WHILE_AIMING_AT_ENTITY, me.Handle, sideStepPos.X, sideStepPos.Y, sideStepPos.Z, target.Handle, tactical.SpacingSpeed, false, 0.1f, 4.0f, true, 0, false, unchecked((int)0xC6EE6B4C), -1);

                    DebugUtils.DrawDebugText(me, labelPrefix + Localization.StringTable.alM(), System.Drawing.Color.Magenta, 0f);
                    // Spacing and plain aiming use different cooldowns. Either way, the timer is
                    // always advanced here, so the next call waits.
                    nextUpdateTimer = Game.GameTime + tactical.SpacingCooldown;
                }
                else
                {
                    // 没有需要避让的角色时，按瞄准冷却等待下次调整
                    nextUpdateTimer = Game.GameTime + tactical.AimCooldown;
                }
            }
        }

        /// <summary>
        /// Tries each source in order and returns the first valid one. If a source returns an empty
        /// vehicle, ResolveTarget gives null and the later sources are not tried.
        /// </summary>
        public static Entity GetCombatTarget(Ped p)
        {
            if (p == null || !p.Exists()) return null;

            // 1. 查询战斗中的目标
            Entity target = Function.Call<Entity>(Hash.GET_PED_TARGET_FROM_COMBAT_PED, p.Handle);
            if (IsValidTargetEntity(target)) return ResolveTarget(target);

            // 2. 查询近战目标
            target = Function.Call<Entity>(Hash.GET_MELEE_TARGET_FOR_PED, p.Handle);
            if (IsValidTargetEntity(target)) return ResolveTarget(target);

            // 3. 备用查询
            target = Function.Call<Entity>((Hash)0x5486A79D9FBD342D, p.Handle);
            if (IsValidTargetEntity(target)) return ResolveTarget(target);

            // 4. 最终兜底 A：与玩家产生战斗则视玩家为目标
            if (Function.Call<bool>(Hash.IS_PED_IN_COMBAT, p.Handle, Game.Player.Character.Handle))
                return Game.Player.Character;

            // 5. 最终兜底 B：任务 4 激活时向前方射线探测
            if (Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, p.Handle, 4))
            {
                RaycastResult ray = World.Raycast(p.Position, p.Position + p.ForwardVector * 10.0f, IntersectFlags.Vehicles | IntersectFlags.Peds, null);
                // The 10 m forward ray counts only vehicles and peds, and hits on the ped itself
                // are ignored.
                if (ray.DidHit && ray.HitEntity != null && ray.HitEntity != p)
                {
                    return ResolveTarget(ray.HitEntity);
                }
            }

            return null;
        }

        public static bool IsValidTargetEntity(Entity e)
        {
            // Only peds and vehicles count as targets, so other entity types make GetCombatTarget
            // move on to its next source.
            return e != null && e.Exists() && (e.Model.IsPed || e.Model.IsVehicle);
        }

        /// <summary>
        /// A ped is returned unchanged and an occupied-driver vehicle becomes its driver. Anything
        /// else, including a vehicle with only passengers, gives null.
        /// </summary>
        public static Entity ResolveTarget(Entity e)
        {
            if (e == null || !e.Exists()) return null;

            // 角色目标直接返回
            if (Function.Call<bool>(Hash.IS_ENTITY_A_PED, e.Handle))
            {
                return e;
            }

            // 如果目标是载具，尝试返回载具的主驾驶 (seat -1) 角色作为准确的枪杀目标
            if (Function.Call<bool>(Hash.IS_ENTITY_A_VEHICLE, e.Handle))
            {
                Vehicle v = (Vehicle)e;
                if (!v.IsSeatFree(VehicleSeat.Driver))
                {
                    return v.Driver;
                }
            }
            return null;
        }

        /// <summary>
        /// Starts from the primary enemy and lets a visible ally take over when it is within 4 m,
        /// or at least 5 m closer than the current best. For example, with the primary at 20 m, an
        /// ally at 14 m takes over (14 &lt; 15) and one at 10 m then does not (10 is not &lt; 9).
        /// Because of the 4 m rule, the last visible ally under 4 m wins even if it is farther than
        /// the current best.
        /// </summary>
        public static Ped FindBestTarget(Ped me, Ped primaryEnemy, System.Collections.Generic.List<Ally> enemyAllies)
        {
            if (me == null || !me.Exists()) return null;
            if (primaryEnemy == null || !primaryEnemy.Exists()) return null;

            // 距离最近的那一个人作为优先选择目标
            Ped bestTarget = primaryEnemy;
            float closestDist = me.Position.DistanceTo(primaryEnemy.Position);

            foreach (var ally in enemyAllies)
            {
                // Missing or dead allies are skipped, so a list of only dead allies leaves the
                // primary enemy as the result.
                if (ally.Ped == null || !ally.Ped.Exists() || ally.Ped.IsDead) continue;

                float distA = me.Position.DistanceTo(ally.Ped.Position);
                // 在距离近且视线无遮挡时优先，或者距离极其邻近 (4m以内) 时仇恨转换
                if (distA < 4.0f || distA < closestDist - 5.0f)
                {
                    if (Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, me.Handle, ally.Ped.Handle, 17))
                    {
                        closestDist = distA;
                        bestTarget = ally.Ped;
                    }
                }
            }
            return bestTarget;
        }
    }
}
