/*
 * Turns a requested head count into one or more police vehicles, each spawned on a road near an
 * event point and filled with armed, persistent officers. SpawnGroup reads its tuning values from
 * the step's Parameters through the Get*Parameter helpers and picks SWAT or patrol mode by
 * comparing the count with a threshold. It then calls CreateBackupVehicleWave once per planned
 * vehicle, at a distance that grows with the vehicle index. CreateBackupVehicleWave loads the
 * models, looks for a spawn point away from the player and out of view, creates the vehicle and
 * seats officers driver-first. Groups that end up with no occupants are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using AmbulanceStates;
using Localization;
using Support;

namespace App.Reporting
{
    /// <summary>
    /// 警车批次：一台已生成的车辆及坐入其中的警员。
    /// </summary>
    internal sealed class VehicleGroup
    {
        /// <summary>已生成的警车车辆句柄。</summary>
        public Vehicle Vehicle;

        /// <summary>是否为高强度警力批次（true=SWAT，false=常规巡逻）。</summary>
        public bool IsHostile;

        /// <summary>该批次生成时的威胁等级。</summary>
        public int Tier;

        /// <summary>
        /// Set to Stance.Primary when CreateBackupVehicleWave builds the group.
        /// </summary>
        public Stance Task;

        public VehicleDispatchState Tactics;

        /// <summary>
        /// 该批次已生成的警员列表（车内已坐入）。
        /// </summary>
        public readonly List<Ped> Occupants = new List<Ped>();

        /// <summary>
        /// 每名警员所属的车座位映射。键为 Ped.Handle，值为所在 VehicleSeat。
        /// 主驾为 VehicleSeat.Driver (-1)，副驾/后排依次为 FrontPassenger (0)、BackLeft (1)、BackRight (2)。
        /// </summary>
        public readonly Dictionary<int, VehicleSeat> SeatAssignments = new Dictionary<int, VehicleSeat>();
    }

    /// <summary>
    /// 警车批次的生成助手：
    /// - 按 remaining 数量拆分若干辆车（车辆数 = ceil(remaining / 每车载员)）
    /// - 每辆车尽量在玩家视野外、离玩家足够远的道路上生成
    /// - 坐入车内的警员统一设置并配发武器
    /// - 各车生成距离按 35m 递增错开
    /// </summary>
    internal static class StepDefinitionLookup
    {
        /// <summary>
        /// 根据剩余数量创建若干警车批次。
        /// </summary>
        /// <param name="remaining">要创建的警员数量。</param>
        /// <param name="spawnPos">应急事件的中心坐标。</param>
        /// <param name="gang">当前交互。</param>
        /// <param name="step">提供参数的步骤定义。</param>
        /// <param name="cfg">全局配置（含 EventMinDistFromPlayer）。</param>
        /// <param name="threatLevel">当前事件威胁等级（最小为 1）。</param>
        public static List<VehicleGroup> SpawnGroup(int remaining, Vector3 spawnPos, Interaction gang, StepDefinition step, Config cfg, int threatLevel = 1)
        {
            // The list is returned even when it is empty, so callers get an empty list rather than
            // null when the input is rejected or every vehicle fails.
            var waves = new List<VehicleGroup>();
            if (remaining <= 0 || gang == null)
            {
                return waves;
            }

            // The threshold is exclusive: with the default of 4, a count of 4 stays in patrol mode
            // and 5 switches to SWAT. Per-vehicle counts are clamped to at least 1, so the
            // division below can never be by zero.
            int swatThreshold = GetIntParameter(step, "SwatThresholdCount", 4);
            int normalPerUnit = Math.Max(1, GetIntParameter(step, "NormalPassengersPerCruiser", 2));
            int swatPerVeh    = Math.Max(1, GetIntParameter(step, "SwatPassengersPerVan",   8));
            bool useSwat      = remaining > swatThreshold;   // 人数够多时才用 SWAT 车
            int perVeh = useSwat ? swatPerVeh : normalPerUnit;

            // Vehicles needed, rounded up. For example, 3 officers at 2 per cruiser gives
            // ceil(1.5) = 2. 5 officers in SWAT mode at 8 per van gives 1, which the committed
            // minimum below then raises to 2.
            int vehCount = (int)Math.Ceiling(remaining / (double)perVeh);
            int committedCrewCount = GetIntParameter(step, "InitialCommittedCrewCount", useSwat ? 2 : 1);
            if (useSwat && vehCount < committedCrewCount)
            {
                vehCount = committedCrewCount;
            }

            // 车型：优先读列表参数 VehicleModels（逗号分隔），否则用单一 VehicleModel。
            string vehicleModelsCsv = GetStringParameter(step, "VehicleModels", StringTable.GetDefaultVehicleModelsCsv());
            string vehicleModelParam = GetStringParameter(step, "VehicleModel", StringTable.GetDefaultVehicleModel());
            var vehicleModels = new List<VehicleHash>();
            if (!string.IsNullOrWhiteSpace(vehicleModelsCsv))
            {
                // Commas, semicolons and spaces all separate entries. A name that does not parse
                // becomes VehicleHash.Riot rather than being skipped, so the list length always
                // equals the number of non-empty tokens.
                foreach (var part in vehicleModelsCsv.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    vehicleModels.Add(ParseEnum(part.Trim(), VehicleHash.Riot));
                }
            }
            if (vehicleModels.Count == 0)
            {
                // 兜底：至少保证有一个车型
                vehicleModels.Add(ParseEnum(vehicleModelParam, VehicleHash.Riot));
            }

            // In patrol mode every vehicle uses this single hash. In SWAT mode the vehicles cycle
            // through vehicleModels instead.
            var normalVehHash     = ParseEnum(GetStringParameter(step, useSwat ? "VehicleModel" : "BackupVehicleModel", useSwat ? StringTable.GetDefaultVehicleModel() : StringTable.GetDefaultNormalVehicleModel()), useSwat ? VehicleHash.Riot : VehicleHash.Police);
            var pedHash           = ParseEnum(GetStringParameter(step, useSwat ? StringTable.GetSwatPedModelKey() : "BackupPedModel", useSwat ? StringTable.GetDefaultSwatPedModel() : StringTable.GetDefaultNormalPedModel()), useSwat ? PedHash.Swat01SMY : PedHash.Cop01SMY);
            float spawnDistance   = GetFloatParameter(step, "EventSpawnDistance", 150f);

            // 按批次创建车辆
            int totalPedsSpawned = remaining;
            int waveCommitted = 0;
            // The loop stops once the requested officers are covered. In SWAT mode it still runs
            // for the first committedCrewCount vehicles, even when nobody is left to place. Each
            // vehicle is offered the full perVeh slots, so the total spawned can exceed remaining.
            for (int v = 0; v < vehCount && (totalPedsSpawned > 0 || (useSwat && v < committedCrewCount)); v++)
            {
                // Cycles through the model list by vehicle index. With 2 models, vehicles 0, 1 and
                // 2 use models 0, 1 and 0.
                var vehHash = useSwat ? vehicleModels[v % vehicleModels.Count] : normalVehHash;
                int slots = perVeh;

                var wave = CreateBackupVehicleWave(
                    vehHash,
                    pedHash,
                    slots,
                    spawnPos,
                    spawnDistance + v * 35f,
                    v,
                    useSwat,
                    gang,
                    cfg,
                    Math.Max(1, threatLevel));

                // A null group or one with no occupants contributes nothing and does not reduce
                // the outstanding count.
                if (wave != null && wave.Occupants.Count > 0)
                {
                    waves.Add(wave);
                    waveCommitted += wave.Occupants.Count;
                    // Clamped at zero because a full vehicle may seat more officers than were
                    // still needed.
                    totalPedsSpawned = Math.Max(0, totalPedsSpawned - wave.Occupants.Count);
                }
            }

            DebugUtils.Log(cfg,
                string.Format("[ObjectSpawnHelper] CreateBackupWaves: remaining={0}, mode={1}", remaining, useSwat ? "SWAT" : "Normal")
                + string.Format(", threat={0}, planned={1}, waves={2}", Math.Max(1, threatLevel), vehCount, waves.Count)
                + string.Format(", committed={0}, left={1}", waveCommitted, totalPedsSpawned));

            return waves;
        }

        /// <summary>
        /// 创建单个警车批次：生成车辆并坐入最多 spawnCount 名警员。
        /// </summary>
        private static VehicleGroup CreateBackupVehicleWave(VehicleHash vehHash, PedHash pedHash, int spawnCount,
                                                            Vector3 spawnPos, float spawnDistance, int waveIndex, bool useSwat, Interaction gang, Config cfg,
                                                            int threatLevel)
        {
            var vehModel = new Model(vehHash);
            var pedModel = new Model(pedHash);

            // Waits up to 3000 ms for each model. On failure both models are released before
            // returning null, so nothing stays requested.
            if (!vehModel.Request(3000) || !pedModel.Request(3000))
            {
                DebugUtils.Log(cfg, string.Format("[PedState] 警车批次#{0} 模型加载失败 veh={1} ped={2}", waveIndex, vehHash, pedHash));
                vehModel.MarkAsNoLongerNeeded();
                pedModel.MarkAsNoLongerNeeded();
                return null;
            }

            // 计算生成方向（相对于 eventPoint 离玩家更远的那一侧）
            Vector3 playerForFacing = Game.Player?.Character?.Position ?? spawnPos;
            // The direction runs from the player to the event point, so candidates lie on the far
            // side of the event from the player. Without a player both positions are equal, the
            // length is 0, and RelativeBack is used instead.
            Vector3 baseForward = spawnPos - playerForFacing;
            baseForward.Z = 0;
            if (baseForward.Length() < 0.1f)
            {
                baseForward = Vector3.RelativeBack;
            }
            else
            {
                baseForward.Normalize();
            }

            // 准备候选生成点（按批次与威胁等级旋转 baseForward）
            float sideOffset = waveIndex * 0.55f + (threatLevel - 1) * 1.15f;
            Vector3 side = new Vector3(
                baseForward.X * (float)Math.Cos(sideOffset) - baseForward.Y * (float)Math.Sin(sideOffset),
                baseForward.X * (float)Math.Sin(sideOffset) + baseForward.Y * (float)Math.Cos(sideOffset),
                0f);
            Vector3 targetPos = spawnPos + side * spawnDistance;
            // Snaps the raw target onto a road. Vector3.Zero is taken to mean no road was found,
            // and the unsnapped target is used instead.
            Vector3 spawnCandidate = World.GetNextPositionOnStreet(targetPos, true);
            if (spawnCandidate == Vector3.Zero)
            {
                spawnCandidate = targetPos;
            }

            {
                Ped player = Game.Player?.Character;
                // Falls back to 25 m when no config is supplied.
                float minDist = cfg != null ? cfg.EventMinDistFromPlayer : 25f;

                bool needsFallback = false;
                if (player != null && player.Exists())
                {
                    float distToPlayer = player.Position.DistanceTo(spawnCandidate);
                    // Tests whether an 8 m sphere around the candidate is visible on screen.
                    bool playerVisible = Function.Call<bool>(Hash.IS_SPHERE_VISIBLE, spawnCandidate.X, spawnCandidate.Y, spawnCandidate.Z, 8.0f);
                    
                    if (distToPlayer < minDist || playerVisible)
                    {
                        needsFallback = true;
                        DebugUtils.Log(cfg, string.Format("[PedState] 警车批次#{0} 候选点触发回退: 距离={1:F1}(<{2}), 是否可见={3}", waveIndex, distToPlayer, minDist, playerVisible));
                    }
                }

                // The fallback is only set when a player exists, so player is non-null inside this
                // block.
                if (needsFallback)
                {
                    // 绕圈遍历寻找远离玩家、且不可见的点
                    float[] angleOffsets = new float[] { 90f, -90f, 135f, -135f, 180f, 45f, -45f };

                    for (int i = 0; i < angleOffsets.Length; i++)
                    {
                        Vector3 fallbackForward = RotateVector(baseForward, angleOffsets[i]);
                        Vector3 fallbackTarget = spawnPos + fallbackForward * spawnDistance;
                        Vector3 fallbackCandidate = World.GetNextPositionOnStreet(fallbackTarget, true);

                        if (fallbackCandidate == Vector3.Zero)
                        {
                            continue;
                        }

                        float fallbackDist = player.Position.DistanceTo(fallbackCandidate);
                        bool fallbackVisible = Function.Call<bool>(Hash.IS_SPHERE_VISIBLE, fallbackCandidate.X, fallbackCandidate.Y, fallbackCandidate.Z, 8.0f);

                        if (fallbackDist >= minDist && !fallbackVisible)
                        {
                            spawnCandidate = fallbackCandidate;
                            DebugUtils.Log(cfg, string.Format("[PedState] 警车批次#{0} 已切换至避开玩家视野的生成角度 (偏移={1:F1}°)。距离={2:F1}", waveIndex, angleOffsets[i], fallbackDist));
                            break;
                        }
                    }
                }
            }

            // The vehicle is created at whatever candidate survived, including one that is still
            // close to or visible to the player.
            Vehicle backupVeh = World.CreateVehicle(vehModel, spawnCandidate);

            if (backupVeh == null || !backupVeh.Exists())
            {
                DebugUtils.Log(cfg,
                    string.Format("[PedState] 警车批次#{0} 生成失败 Veh={1} Dest={2}, 切换备用方案",
                                  waveIndex, vehHash, spawnCandidate));
                vehModel.MarkAsNoLongerNeeded();
                pedModel.MarkAsNoLongerNeeded();
                return null;
            }

            // Marking the vehicle persistent and a mission entity keeps the game from despawning
            // it while the group is in use.
            backupVeh.IsPersistent = true;
            backupVeh.IsEngineRunning = true;
            backupVeh.IsSirenActive = true;
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, backupVeh.Handle, true, true);
            PedQuery.SetVehicleLightsForCruise(backupVeh);

            var wave = new VehicleGroup
            {
                Vehicle = backupVeh,
                IsHostile = useSwat,
                Tier = threatLevel,
                Task = Stance.Primary
            };
            // PassengerCapacity excludes the driver, hence the +1. A request for 8 in a vehicle
            // with capacity 3 seats only 4 officers.
            int seatsCount = backupVeh.PassengerCapacity + 1; // 包含驾驶员的总席位数
            int actualSpawnCount = Math.Min(spawnCount, seatsCount);

            DebugUtils.Log(cfg,
                string.Format("[PedState] 警车批次#{0} 生成 Veh={1} Model={2}", waveIndex, backupVeh.Handle, vehHash)
                + string.Format(", 载员={0}, 座位容量={1}, 将生成={2}", spawnCount, seatsCount, actualSpawnCount));

            // 逐个座位生成警员：-1=主驾, 0=副驾, 1=后左, 2=后右
            for (int seatIndex = 0; seatIndex < actualSpawnCount; seatIndex++)
            {
                // Maps the loop index to seat numbers. Index 0 becomes Driver (-1), 1 becomes
                // FrontPassenger (0), and so on, so the driver seat is always filled first.
                VehicleSeat seat = (VehicleSeat)(seatIndex - 1);
                Ped spawnedPed = null;
                // Exceptions are logged and swallowed so the remaining seats are still attempted.
                try
                {
                    spawnedPed = backupVeh.CreatePedOnSeat(seat, pedModel);
                }
                catch (Exception ex)
                {
                    DebugUtils.Log(cfg, string.Format("[PedState] 警车 CreatePedOnSeat 异常 Veh={0} Seat={1} Err={2}",
                                                       backupVeh.Handle, seat, ex.Message));
                }

                // seatOk is only logged. A ped that exists is kept even if it did not land in the
                // intended seat, and SeatAssignments records the intended seat.
                bool seatOk = spawnedPed != null && spawnedPed.Exists() &&
                              spawnedPed.IsInVehicle(backupVeh) && spawnedPed.SeatIndex == seat;
                DebugUtils.Log(cfg,
                    string.Format("[PedState] 警车 Veh={0} Seat={1} CreatePedOnSeat PedHandle={2} 跳入成功={3}",
                                  backupVeh.Handle, seat,
                                  spawnedPed?.Handle ?? 0, seatOk));

                if (spawnedPed != null && spawnedPed.Exists())
                {
                    Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, spawnedPed.Handle, true, true);
                    spawnedPed.IsPersistent = true;
                    spawnedPed.BlockPermanentEvents = true;
                    Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, spawnedPed.Handle, true);
                    PedUtils.SetupLawPed(spawnedPed);
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, spawnedPed.Handle, 5, false);
                    GiveLawWeapons(spawnedPed, useSwat);
                    PedQuery.SetRelationshipGroup(spawnedPed, StringTable.GetBackupRelationshipGroup());

                    // Only peds that exist are added, so Occupants.Count can be lower than
                    // actualSpawnCount.
                    wave.Occupants.Add(spawnedPed);
                    wave.SeatAssignments[spawnedPed.Handle] = seat;
                }
            }

            int pedsInSeatsCounter = 0;
            // Counts peds actually sitting in seats -1 through PassengerCapacity-1, for the log
            // only.
            for (int i = -1; i < backupVeh.PassengerCapacity; i++)
            {
                Ped p = backupVeh.GetPedOnSeat((VehicleSeat)i);
                if (p != null && p.Exists()) pedsInSeatsCounter++;
            }
            DebugUtils.Log(cfg, string.Format("[PedState] 警车 Veh={0} 完成, 物理核实已坐入警员总数={1}/{2}, Wave内成功={3}",
                                               backupVeh.Handle, pedsInSeatsCounter, actualSpawnCount, wave.Occupants.Count));

            // The models are released only after every ped has been created from pedModel.
            vehModel.MarkAsNoLongerNeeded();
            pedModel.MarkAsNoLongerNeeded();

            return wave;
        }

        /// <summary>
        /// 配发警员武器：SWAT 使用卡宾步枪，常规警员使用战斗手枪，另配手电与警棍。
        /// </summary>
        private static void GiveLawWeapons(Ped ped, bool useSwat)
        {
            // SWAT officers get 180 rounds for the carbine, patrol officers 60 for the pistol. The
            // main weapon is selected last, so it stays in hand after the flashlight and
            // nightstick are given.
            WeaponHash mainWeapon = useSwat ? WeaponHash.CarbineRifle : WeaponHash.CombatPistol;
            ped.Weapons.Give(mainWeapon, useSwat ? 180 : 60, false, true);
            ped.Weapons.Give(WeaponHash.Flashlight, 1, false, false);
            ped.Weapons.Give(WeaponHash.Nightstick, 1, false, false);
            ped.Weapons.Select(mainWeapon);
        }

        /// <summary>
        /// 以 forward 为基向量，绕 Z 轴旋转 degrees 度。
        /// </summary>
        private static Vector3 RotateVector(Vector3 forward, float degrees)
        {
            // This is a standard counter-clockwise rotation about Z that drops the Z component.
            // Rotating (1,0,0) by 90 gives (0,1,0).
            float rad = degrees * (float)(Math.PI / 180.0);
            float cos = (float)Math.Cos(rad);
            float sin = (float)Math.Sin(rad);
            return new Vector3(
                forward.X * cos - forward.Y * sin,
                forward.X * sin + forward.Y * cos,
                0f);
        }

        /// <summary>
        /// 从 StepDefinition 的 Parameters 字典中提取字符串参数，不存在或为空则返回 fallback。
        /// </summary>
        internal static string GetStringParameter(StepDefinition step, string paraName, string fallback)
        {
            string val;
            // Whitespace-only values are treated the same as missing keys, and a null step or a
            // step without Parameters also yields the fallback.
            if (step?.Parameters == null || !step.Parameters.TryGetValue(paraName, out val) || string.IsNullOrWhiteSpace(val))
                return fallback;
            return val;
        }

        /// <summary>
        /// The step's text parameter, or the fallback when it is missing or blank; never null, so
        /// callers can lower-case or compare it directly.
        /// </summary>
        internal static string ResolveText(StepDefinition step, string paraName, string fallback)
        {
            return GetStringParameter(step, paraName, fallback) ?? string.Empty;
        }

        /// <summary>
        /// The fallback is turned into an invariant string and parsed back, so a missing key
        /// returns it unchanged. Text that is not an integer, such as "abc", also yields the
        /// fallback.
        /// </summary>
        internal static int GetIntParameter(StepDefinition step, string paraName, int fallback)
        {
            int val;
            if (!int.TryParse(GetStringParameter(step, paraName, fallback.ToString(CultureInfo.InvariantCulture)),
                              NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                return fallback;
            return val;
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" reads the same on every system locale.
        /// </summary>
        internal static float GetFloatParameter(StepDefinition step, string paraName, float fallback)
        {
            float val;
            if (!float.TryParse(GetStringParameter(step, paraName, fallback.ToString(CultureInfo.InvariantCulture)),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out val))
                return fallback;
            return val;
        }

        /// <summary>
        /// Matching is case-insensitive. Enum.TryParse also accepts numeric strings, so a number
        /// can produce a value that is not a named member.
        /// </summary>
        private static TEnum ParseEnum<TEnum>(string val, TEnum fallback) where TEnum : struct
        {
            TEnum result;
            if (!Enum.TryParse(val, true, out result))
                return fallback;
            return result;
        }
    }
}
