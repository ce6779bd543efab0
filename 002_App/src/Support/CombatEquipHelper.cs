/*
 * Groups three combat helpers. AlignmentController forwards its calls to one PedShadowController
 * built for a ped and target. WeaponSurrender looks for a firearm the enemy carries, makes it the
 * enemy's current weapon and reports a successful claim, otherwise it announces a nearby pickup
 * and may add score; DropClaimedWeapon later makes a ped drop a claimed weapon and registers the
 * drop. CoverFinder picks a hiding spot: the far side of a blocking vehicle first, then angled
 * probe points around the centre, then a point 10 m away from the enemy.
 */
using System;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;

namespace Support
{
    /// <summary>
    /// Each method is a direct forward: IsAligned returns ShouldStayActive, Reset calls Tick,
    /// Advance calls Release, and GetAligner creates a new aligner each time it is called.
    /// </summary>
    internal sealed class AlignmentController
    {
        private readonly PedShadowController shadow;

        public AlignmentController(Ped ped, Ped target)
        {
            // The shadow controller is created once, with the ped and target fixed for this
            // instance's lifetime.
            shadow = new PedShadowController(ped, target, Options.A);
        }

        public PedAligner GetAligner()
        {
            return shadow.CreateAligner();
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsAligned()
        {
            return shadow.ShouldStayActive;
        }

        public void Reset()
        {
            shadow.Tick();
        }

        public void Advance()
        {
            shadow.Release();
        }

        /// <summary>
        /// A static copy of the shadow controller's AlignOffset, read once when the class is
        /// initialised.
        /// </summary>
        public static readonly Vector3 Offset = PedShadowController.AlignOffset;
    }

    internal static class WeaponSurrender
    {
        public const float AimRatioLow = 0.55f;
        public const float AimRatioHigh = 0.7f;
        public const float AimRatioMax = 0.95f;
        /// <summary>
        /// The score added when an enemy firearm is claimed, under the same key the pickup branch
        /// uses.
        /// </summary>
        private const float EnemyWeaponScore = 40f;
        /// <summary>
        /// The pickup branch adds PickupScore only when a separate stored score is at least this
        /// value.
        /// </summary>
        private const float AggressionThreshold = 35f;
        private const float PickupScore = 25f;

        /// <summary>
        /// 尝试夺取敌方身上的武器。若敌方没有可用武器，则查找附近可拾取的武器。
        /// </summary>
        public static WeaponClaim ResolveSurrender(Ped ped, Ped enemy, Config config, InteractV.Models.Interaction interaction, string logTag, bool announceFallback)
        {
            // 安全检查：如果敌人无效，清零状态并返回
            if (enemy == null || !enemy.Exists() || enemy.IsDead)
            {
                // The default claim has Success false, so DropClaimedWeapon does nothing with it.
                return default;
            }

            // 优先级 1：尝试查找敌方身上的战斗武器
            Weapon enemyWeapon = enemy.Weapons?.FirstOrDefault(w =>
                w != null && w.IsPresent &&
                w.Hash != WeaponHash.Unarmed && // 排除空手
                w.Group != WeaponGroup.Unarmed &&
                w.Group != WeaponGroup.Melee &&
                w.Group != WeaponGroup.Thrown); // 排除投掷类武器

            // The enemy weapon chosen is the first present one, in enumeration order, that is not
            // unarmed, melee or thrown.
            if (enemyWeapon != null)
            {
                // 确保敌人当前装备的是该武器
                if (enemy.Weapons?.Current?.Hash != enemyWeapon.Hash)
                {
                    // The weapon is made the enemy's current weapon only if it is not already
                    // held, so a weapon that is already equipped is not switched again.
                    Function.Call(Hash.SET_CURRENT_PED_WEAPON, enemy.Handle, (uint)enemyWeapon.Hash, true);
                }

                PedSpeech.SpeakBank(ped, config, Localization.StringTable.alm());

                // Score is added only when an interaction is given. A null interaction still leads
                // to a successful claim.
                interaction?.AddScore(Localization.StringTable.alN(), EnemyWeaponScore, 100f);
                DebugUtils.Log(config, string.Format(Localization.StringTable.aln(), logTag, ped?.Handle ?? 0, enemyWeapon.Hash, enemy.Handle, EnemyWeaponScore));

                // This is the only path that returns Success true. The pickup and fallback paths
                // return a failed claim.
                return new WeaponClaim
                {
                    Success = true,
                    ClaimedHash = enemyWeapon.Hash
                };
            }

            // 优先级 2：其次查找附近可拾取的武器
            if (App.Reporting.PickupLocator.TryFindPickupNear(enemy, out string modelName, out int handle))
            {
                PedSpeech.PlaySpeech(ped, Localization.StringTable.alO(), Localization.StringTable.kF());

                NotificationHelper.ShowLocalizedMessage(config, string.Format(Localization.StringTable.alo(), handle, modelName), string.Format(Localization.StringTable.alP(), handle, modelName), 5000);

                // The existing score is read under a different key. A null interaction or a
                // missing key counts as 0. For example, a stored 40 meets the threshold of 35 and
                // adds 25, while a stored 30 adds nothing.
                float existingScore = interaction != null && interaction.Scores.TryGetValue(Localization.StringTable.Pt(), out float storedScore) ? storedScore : 0f;
                bool isAggressive = existingScore >= AggressionThreshold;
                if (isAggressive)
                {
                    interaction?.AddScore(Localization.StringTable.alN(), PickupScore, 100f);
                }

                DebugUtils.Log(config, string.Format(Localization.StringTable.alp(), logTag, ped?.Handle ?? 0, handle, modelName, enemy.Handle) + string.Format(Localization.StringTable.alQ(), existingScore, isAggressive));

                // Finding a pickup only announces it, so the caller still gets a failed claim with
                // nothing to drop.
                return default;
            }

            // 优先级 3：既没有敌方武器也没有可拾取的武器，按需提示
            if (announceFallback)
            {
                PedSpeech.PlaySpeech(ped, Localization.StringTable.alq(), Localization.StringTable.kF());
                NotificationHelper.ShowLocalizedMessage(config, Localization.StringTable.alR(), Localization.StringTable.alr(), 5000);
            }

            // This log is written whether or not the fallback was announced.
            DebugUtils.Log(config, string.Format(Localization.StringTable.alS(), logTag, ped?.Handle ?? 0, enemy.Handle));
            return default;
        }

        /// <summary>
        /// 让角色丢下夺取到的武器
        /// </summary>
        public static WeaponHash DropClaimedWeapon(Ped ped, WeaponClaim claim)
        {
            // A failed claim or a missing or dead ped returns Unarmed and drops nothing.
            if (!claim.Success || ped == null || !ped.Exists() || ped.IsDead)
            {
                return WeaponHash.Unarmed;
            }

            WeaponHash heldWeapon = claim.ClaimedHash;
            // Ammo defaults to 30 when the ped does not carry the claimed weapon, and is otherwise
            // at least 1, so a weapon with no ammo still drops with one round.
            int ammoCount = 30;
            if (ped.Weapons != null && ped.Weapons[heldWeapon] != null)
            {
                ammoCount = Math.Max(1, ped.Weapons[heldWeapon].Ammo);
            }
            // The weapon is dropped at a small offset from the ped, carrying the computed ammo.
            Function.Call(Hash.SET_PED_DROPS_INVENTORY_WEAPON, ped.Handle, (uint)heldWeapon, 0.0f, 0.4f, 0.0f, ammoCount);
            // The weapon is removed after dropping, so the ped no longer holds the claimed weapon.
            ped.Weapons?.Remove(heldWeapon);

            // 登记已丢下的武器
            WeaponDropRegistry.Register(ped, heldWeapon, null);

            // Returning the hash lets the caller know which weapon was dropped. Unarmed means no
            // drop happened.
            return heldWeapon;
        }

        // 用于保存夺取敌人武器运算完成后的状态
        internal struct WeaponClaim
        {
            /// <summary>
            /// This is true only when an enemy firearm was found and claimed.
            /// </summary>
            public bool Success;
            /// <summary>
            /// This is set only on success. Otherwise it keeps the default WeaponHash value.
            /// </summary>
            public WeaponHash ClaimedHash;
        }
    }

    /// <summary>
    /// 掩体查找：优先选择载具背对敌人的一侧，其次在周围寻找被遮挡住敌人视线的位置
    /// </summary>
    internal static class CoverFinder
    {
        private const float VehicleSearchRadius = 25f;
        private const float EyeHeight = 1.5f;
        private const float ProbeHeight = 0.5f;

        public static Vector3 FindCoverPosition(Vector3 center, Ped enemy, Ped partner = null)
        {
            // Without an enemy, the spot lies 10 m behind the partner's facing direction, or 10 m
            // to world south when there is no partner.
            if (enemy == null || !enemy.Exists())
            {
                // 回退：从中心往当前朝向的反方向去掩藏，避免出现超远点坐标
                Vector3 safeBack = partner != null && partner.Exists() ? -partner.ForwardVector : Vector3.WorldSouth;
                return SnapToGround(center + safeBack * 10.0f);
            }

            // 敌人视线高度 (人物位置上方 1.5m)
            Vector3 enemyEye = enemy.Position + Vector3.WorldUp * EyeHeight;

            // 载具寻找范围 25m 进行子弹隔离掩体判定
            Vehicle[] nearbyVehicles = PedQuery.GetNearbyVehicles(center, VehicleSearchRadius);

            // Among vehicles whose far-side point is blocked from the enemy's eye point, the one
            // whose point is closest to the centre wins.
            if (nearbyVehicles != null && nearbyVehicles.Length > 0)
            {
                Vehicle bestVeh = null;
                Vector3 bestShelter = Vector3.Zero;
                float closestDist = float.MaxValue;

                foreach (var veh in nearbyVehicles)
                {
                    if (veh == null || !veh.Exists() || !veh.IsAlive) continue;

                    Vector3 vPos = veh.Position;
                    Vector3 outwardDir = vPos - enemyEye;
                    outwardDir.Z = 0f;
                    // A vehicle within 0.5 m horizontally of the enemy's eye point has no usable
                    // far side and is skipped.
                    if (outwardDir.Length() < 0.5f) continue;
                    outwardDir.Normalize();

                    // 掩体位置：载具背对敌人一侧，半个车身长度再加 1.2m
                    var dimensions = veh.Model.Dimensions;
                    // The larger of the model's length and width is used. For example, bounds from
                    // -1 to 1 in X and -2.5 to 2.5 in Y give 5, so the point lies 2.5 + 1.2 = 3.7
                    // m beyond the vehicle's centre.
                    float length = Math.Max(Math.Abs(dimensions.Item2.Y - dimensions.Item1.Y), Math.Abs(dimensions.Item2.X - dimensions.Item1.X));
                    Vector3 candidateBase = vPos + outwardDir * (length * 0.5f + 1.2f);
                    candidateBase = SnapToGround(candidateBase);

                    // 检查敌人视线到该位置是否被遮挡
                    Vector3 candidateMid = candidateBase + Vector3.WorldUp * ProbeHeight;
                    var ray = World.Raycast(enemyEye, candidateMid, IntersectFlags.Map | IntersectFlags.Vehicles | IntersectFlags.Objects, null);
                    // A candidate is accepted only when the ray hits some entity. A hit on the map
                    // alone does not qualify.
                    if (ray.DidHit && (ray.HitEntity == veh || ray.HitEntity != null))
                    {
                        float distance = center.DistanceTo(candidateBase);
                        if (distance < closestDist)
                        {
                            closestDist = distance;
                            bestVeh = veh;
                            bestShelter = candidateBase;
                        }
                    }
                }

                if (bestVeh != null) return bestShelter;
            }

            // 没有合适载具：在背对敌人方向两侧按角度和半径扩散寻找被地形或物体遮挡的点
            Vector3 enemyDir = center - enemyEye;
            enemyDir.Z = 0f;
            // When the centre lies almost directly below the enemy's eye point, the partner's
            // reverse facing or world south is used instead.
            if (enemyDir.Length() < 0.1f)
            {
                enemyDir = partner != null && partner.Exists() ? -partner.ForwardVector : Vector3.WorldSouth;
            }
            enemyDir.Normalize();

            // Degrees are measured from +X toward +Y. For example, a direction of (0,1) gives 90.
            float baseAngle = (float)(Math.Atan2(enemyDir.Y, enemyDir.X) * (180.0 / Math.PI));

            float[] spreadRadii = { 8.0f, 12.0f, 16.0f };
            float[] angleOffsets = { 0f, 30f, -30f, 60f, -60f, 90f, -90f };

            // Up to 21 points are tried, with the nearest radius first and offsets alternating
            // sides. The first point hidden by map or objects is returned, and vehicles are not
            // counted in this test.
            foreach (float radius in spreadRadii)
            {
                foreach (float angOffset in angleOffsets)
                {
                    float candidateAngle = (float)((baseAngle + angOffset) * (Math.PI / 180.0));
                    Vector3 offsetDir = new Vector3((float)Math.Cos(candidateAngle), (float)Math.Sin(candidateAngle), 0f);
                    Vector3 candidate = center + offsetDir * radius;

                    candidate = SnapToGround(candidate);

                    // 敌人视线被地形或物体挡住时采用该点
                    Vector3 probe = candidate + Vector3.WorldUp * ProbeHeight;
                    if (World.Raycast(enemyEye, probe, IntersectFlags.Map | IntersectFlags.Objects, null).DidHit)
                    {
                        return candidate;
                    }
                }
            }

            // When no probe point is hidden, the spot lies 10 m straight away from the enemy.
            return SnapToGround(center + enemyDir * 10.0f);
        }

        private static Vector3 SnapToGround(Vector3 vector)
        {
            OutputArgument zOut = new OutputArgument();
            // The ground probe starts 20 m above the point. A failed probe, or a height within
            // 0.001 of zero, returns the point unchanged.
            if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, vector.X, vector.Y, vector.Z + 20f, zOut, false))
            {
                float z = zOut.GetResult<float>();
                // 排除返回 0 的无效高度
                if (Math.Abs(z) > 0.001f)
                {
                    return new Vector3(vector.X, vector.Y, z);
                }
            }
            return vector;
        }
    }
}
