/*
 * Classifies peds and pushes them into behaviours through native calls: dog and bum checks by
 * model hash, gang and relationship-group setup, enemy marking that refuses to turn allies
 * hostile, weapon loadouts and preset combat attributes for law peds. Loadouts flow from
 * EquipWeapon, which picks a gang profile from the config, to ApplyLoadout, which hands it to one
 * shared LoadoutGiver and, for one group type, mounts flashlight components. TaskLeaveVehicle,
 * TaskCombatPed and MarkAsEnemy take an optional config and fall back to the static ActiveConfig
 * when it is null. PopGroupCache and the relationship-hash cache are static state shared by every
 * caller.
 */
using System;
using GTA;
using GTA.Native;
using InteractV.Enums;
using InteractV.Configuration;
using GTA.NaturalMotion;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using App.MilitaryPatrols;
using Localization;
using Support;

namespace InteractV.Helpers
{
    public static class PedUtils
    {
        public static void Face(Ped a, Ped b) => Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, a.Handle, b.Handle, -1);

        /// <summary>
        /// Keys are read as model hashes by GetModelHashesForGang, which falls back to them only
        /// when a gang's profile yields no models.
        /// </summary>
        public static Dictionary<int, GangId> PopGroupCache = new Dictionary<int, GangId>();

        /// <summary>
        /// Built once during type initialization from nine names hashed with AtHashValue; IsDog
        /// tests model hashes against it.
        /// </summary>
        private static readonly HashSet<uint> DogModels = BuildDogModelHashes();

        private const int ALLY_CONFIG_FLAG = 128;

        /// <summary>
        /// The config instance the hash set below was built from. The set is rebuilt only when a
        /// different instance, compared by reference, is passed, so later edits to the same
        /// config's GangLoadouts are not picked up.
        /// </summary>
        private static InteractV.Configuration.Config cachedGangRelConfig;

        private static HashSet<uint> cachedGangRelHashes;

        /// <summary>
        /// Component names are hashed with GET_HASH_KEY on each MountWeaponFlashlight call.
        /// </summary>
        private static readonly string[] FlashlightComponents = { StringTable.aPw(), StringTable.aPX() };

        private static HashSet<uint> BuildDogModelHashes()
        {
            string[] names =
            {
                StringTable.aPn(),
                StringTable.aPO(),
                StringTable.aPo(),
                StringTable.aPP(),
                StringTable.aPp(),
                StringTable.aPQ(),
                StringTable.aPq(),
                StringTable.aPR(),
                StringTable.aPr()
            };
            var set = new HashSet<uint>();
            foreach (string name in names)
            {
                // Cast to uint so it compares equal with the (uint)p.Model.Hash values tested in
                // IsDog.
                set.Add((uint)AtHashValue.FromString(name));
            }
            return set;
        }

        public static bool IsDog(Ped p)
        {
            if (p == null || !p.Exists()) return false;
            return DogModels.Contains((uint)p.Model.Hash);
        }

        /// <summary>
        /// Two specific dog models each get their own scenario; any other model, or a missing ped,
        /// gets the default. The name hashes are recomputed on every call.
        /// </summary>
        public static string GetDogBarkScenario(Ped dog)
        {
            if (dog == null || !dog.Exists()) return StringTable.aPS();
            uint modelHash = (uint)dog.Model.Hash;

            if (modelHash == (uint)AtHashValue.FromString(StringTable.aPQ())) return StringTable.aPs();
            if (modelHash == (uint)AtHashValue.FromString(StringTable.aPq())) return StringTable.aPT();
            return StringTable.aPS();
        }

        /// <summary>
        /// The gang is assigned and friendly attacks are switched off before the relationship-group
        /// check, so a profile without a group still gets both. With a group, the ped joins it and
        /// becomes immune to damage from that group and from a second group named by the same
        /// string plus a fixed suffix.
        /// </summary>
        public static void ApplyGangRelationship(Ped p, InteractV.Models.GangProfile profile)
        {
            if (p == null || !p.Exists() || profile == null) return;

            PedQuery.AssignGang(p, profile.GangId);
            Function.Call(Hash.SET_CAN_ATTACK_FRIENDLY, p.Handle, false, false);

            if (string.IsNullOrEmpty(profile.RelationshipGroup)) return;

            uint relGroup = (uint)AtHashValue.FromString(profile.RelationshipGroup);

            Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, p.Handle, relGroup);
            Function.Call(Hash.SET_ENTITY_CAN_BE_DAMAGED_BY_RELATIONSHIP_GROUP, p.Handle, false, relGroup);

            uint enemyRelGroup = (uint)AtHashValue.FromString(profile.RelationshipGroup + StringTable.alA());
            Function.Call(Hash.SET_ENTITY_CAN_BE_DAMAGED_BY_RELATIONSHIP_GROUP, p.Handle, false, enemyRelGroup);
        }

        public static void ApplyPlayerAllyProtection(Ped p)
        {
            if (p == null || !p.Exists() || p.IsPlayer) return;
            Function.Call(Hash.SET_CAN_ATTACK_FRIENDLY, p.Handle, false, false);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, p.Handle, ALLY_CONFIG_FLAG, false);
        }

        public static Config ActiveConfig { get; set; }

        /// <summary>
        /// Shared by ApplyLoadout, GetPrimaryLoadout and GetLoadoutItems; its messages are logged
        /// with a null config.
        /// </summary>
        private static readonly LoadoutGiver LoadoutManager = new LoadoutGiver(message => DebugUtils.Log(null, message));

        /// <summary>
        /// Player peds are refused and logged with the vehicle handle and the caller's member name,
        /// which CallerMemberName fills in. Returns true only when the native task was issued.
        /// </summary>
        public static bool TaskLeaveVehicle(InteractV.Configuration.Config config, Ped ped, Vehicle vehicle, int flags, [CallerMemberName] string site = "")
        {
            if (ped == null || !ped.Exists() || vehicle == null || !vehicle.Exists()) return false;
            if (ped.IsPlayer)
            {
                DebugUtils.Log(config ?? ActiveConfig, string.Format(StringTable.aPt(), vehicle.Handle, site));
                return false;
            }
            Function.Call(Hash.TASK_LEAVE_VEHICLE, ped.Handle, vehicle.Handle, flags);
            return true;
        }

        public static void TaskCombatPed(InteractV.Configuration.Config config, Ped ped, Ped target, int flags, string stepName = null, [CallerMemberName] string site = "")
        {
            // Nothing is logged or issued if either ped is missing or dead; stepName falls back to
            // a fixed string in the log.
            if (ped == null || !ped.Exists() || ped.IsDead || target == null || !target.Exists() || target.IsDead) return;

            DebugUtils.LogDetailed(config ?? ActiveConfig,
                string.Format(StringTable.aPU(),
                    ped.Handle, target.Handle, flags, ped.IsInCombat, site, stepName ?? StringTable.hr()));

            Function.Call(Hash.TASK_COMBAT_PED, ped.Handle, target.Handle, 0, flags);
        }

        /// <summary>
        /// Four guards run in order, and any of them returns false without issuing
        /// SET_PED_AS_ENEMY: a gang ped aimed at the player while the player is affiliated with
        /// that gang, the player aimed at such a gang ped, two peds of the same non-None gang, and
        /// two peds in the same relationship group that some gang profile uses. For example, if
        /// PlayerGangAffiliations holds gang A, a gang A ped marking the player stops at the first
        /// guard. Returns true only when the enemy native is called.
        /// </summary>
        public static bool MarkAsEnemy(InteractV.Configuration.Config config, Ped self, Ped target, [CallerMemberName] string site = "")
        {
            if (self == null || !self.Exists() || target == null || !target.Exists()) return false;

            var effectiveConfig = config ?? ActiveConfig;
            GangId selfGang = PedQuery.GetGangId(effectiveConfig, self);
            GangId targetGang = PedQuery.GetGangId(effectiveConfig, target);

            if (target.IsPlayer && selfGang != GangId.None
                && effectiveConfig?.PlayerGangAffiliations != null
                && effectiveConfig.PlayerGangAffiliations.Contains(selfGang))
            {
                DebugUtils.Log(effectiveConfig, string.Format(StringTable.aPu(), selfGang, self.Handle, site));
                return false;
            }

            if (self.IsPlayer && targetGang != GangId.None
                && effectiveConfig?.PlayerGangAffiliations != null && effectiveConfig.PlayerGangAffiliations.Contains(targetGang))
            {
                DebugUtils.Log(effectiveConfig, string.Format(StringTable.aPV(), targetGang, target.Handle, site));
                return false;
            }

            if (selfGang != GangId.None && selfGang == targetGang)
            {
                DebugUtils.Log(effectiveConfig, string.Format(StringTable.aPv(), selfGang, self.Handle, targetGang, target.Handle, site));
                return false;
            }

            // This catches peds that share a gang's relationship group while their GangId differs
            // or is None. A group hash of 0 is excluded, so two peds that both read 0 are not
            // treated as allies.
            uint selfRel = Function.Call<uint>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, self.Handle);
            uint targetRel = Function.Call<uint>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, target.Handle);
            if (selfRel != 0 && selfRel == targetRel && IsGangRelationshipGroup(effectiveConfig, selfRel))
            {
                DebugUtils.Log(effectiveConfig, string.Format(StringTable.aPW(), selfRel, self.Handle, target.Handle, site));
                return false;
            }

            Function.Call(Hash.SET_PED_AS_ENEMY, self.Handle, target.Handle, true);
            return true;
        }

        /// <summary>
        /// Returns false when the config or its GangLoadouts is null. Otherwise it hashes each
        /// profile's non-empty RelationshipGroup into the cached set and tests relGroup against it.
        /// </summary>
        private static bool IsGangRelationshipGroup(InteractV.Configuration.Config config, uint relGroup)
        {
            if (config?.GangLoadouts == null) return false;
            if (!object.ReferenceEquals(cachedGangRelConfig, config) || cachedGangRelHashes == null)
            {
                cachedGangRelHashes = new HashSet<uint>();
                foreach (var profile in config.GangLoadouts.Values)
                {
                    if (profile == null || string.IsNullOrEmpty(profile.RelationshipGroup)) continue;
                    cachedGangRelHashes.Add((uint)AtHashValue.FromString(profile.RelationshipGroup));
                }
                cachedGangRelConfig = config;
            }
            return cachedGangRelHashes.Contains(relGroup);
        }

        /// <summary>
        /// Tasks are cleared and all weapons removed before EquipWeapon runs with forceMelee set,
        /// so the ped is left with only what that loadout gives. Combat is started only when the
        /// enemy exists and is alive.
        /// </summary>
        public static void EngageNativeMelee(InteractV.Configuration.Config config, Ped ped, Ped enemy)
        {
            if (ped == null || !ped.Exists() || ped.IsDead) return;
            ped.Task.ClearAll();
            Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, ped.Handle, true);
            EquipWeapon(config, ped, true);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, 20, true);
            int[] methods = new int[] { 58, 78, 50, 42, 13, 4, 43, 44, 41, 21 };
            foreach (int m in methods) Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, m, true);
            if (enemy != null && enemy.Exists() && !enemy.IsDead)
                Function.Call(Hash.TASK_COMBAT_PED, ped.Handle, enemy.Handle, 0, 16);
        }

        /// <summary>
        /// The profile is chosen by exact gang id, then the GangId.None entry, and if neither
        /// exists the ped keeps its weapons. config and its GangLoadouts are dereferenced without
        /// null checks, so callers must pass both non-null.
        /// </summary>
        public static void EquipWeapon(InteractV.Configuration.Config config, Ped p, bool forceMelee)
        {
            if (p == null || !p.Exists()) return;
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p.Handle, 0, true);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p.Handle, 58, true);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p.Handle, 78, true);

            GangId id = PedQuery.GetGangId(config, p);

            InteractV.Models.GangProfile profile = null;
            if (config.GangLoadouts.ContainsKey(id)) profile = config.GangLoadouts[id];
            else if (config.GangLoadouts.ContainsKey(GangId.None)) profile = config.GangLoadouts[GangId.None];

            if (profile == null) return;

            ApplyLoadout(p, profile, forceMelee);
        }

        /// <summary>
        /// The flashlight step runs after the loadout so it inspects whatever weapon the ped holds
        /// once the loadout is given; the group-type match ignores case.
        /// </summary>
        public static void ApplyLoadout(Ped p, InteractV.Models.GangProfile profile, bool forceMelee = false, InteractV.Models.LoadoutItem frozenPrimary = null)
        {
            LoadoutManager.GiveLoadout(p, profile, forceMelee, frozenPrimary);
            if (p != null && p.Exists() && profile != null && string.Equals(profile.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
            {
                MountWeaponFlashlight(p);
            }
        }

        /// <summary>Attaches every flashlight component that fits the ped's current weapon and is not yet attached.</summary>
        public static void MountWeaponFlashlight(Ped p)
        {
            if (p == null || !p.Exists()) return;
            uint weaponHash = (uint)p.Weapons.Current.Hash;
            // A current weapon hash of 0 leaves nothing to attach to.
            if (weaponHash == 0) return;
            foreach (string name in FlashlightComponents)
            {
                uint hash = Function.Call<uint>(Hash.GET_HASH_KEY, name);
                // A component is given only if the weapon accepts it and the ped lacks it, so
                // repeated calls don't give it twice.
                if (Function.Call<bool>(Hash.DOES_WEAPON_TAKE_WEAPON_COMPONENT, weaponHash, hash)
                    && !Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON_COMPONENT, p.Handle, weaponHash, hash))
                {
                    Function.Call(Hash.GIVE_WEAPON_COMPONENT_TO_PED, p.Handle, weaponHash, hash);
                }
            }
        }

        internal static InteractV.Models.LoadoutItem GetPrimaryLoadout(InteractV.Models.GangProfile profile)
        {
            return LoadoutManager.PickLoadoutItem(profile);
        }

        internal static IReadOnlyList<InteractV.Models.LoadoutItem> GetLoadoutItems(InteractV.Models.GangProfile profile)
        {
            return LoadoutManager.GetAllowedLoadout(profile);
        }

        /// <summary>
        /// Existence is checked through the DOES_ENTITY_EXIST native. A ped counts when its model
        /// is in WeaponData.BumModels or its native ped type matches the fixed value.
        /// </summary>
        public static bool IsBum(Ped p)
        {
            if (p == null || !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, p.Handle)) return false;
            uint baseModel = (uint)p.Model.Hash;
            if (InteractV.Data.WeaponData.BumModels.Contains(baseModel)) return true;
            return Function.Call<int>(Hash.GET_PED_TYPE, p.Handle) == 23;
        }

        /// <summary>
        /// SpawnModels is used when non-empty, else Models. Each name goes through
        /// PedLookup.ParseHash; blanks, zero hashes and duplicates are skipped while first-seen
        /// order is kept. For example, Models {"a", "a", " "} gives one hash. PopGroupCache keys
        /// mapped to the gang are used only when this yields nothing, and a null config returns an
        /// empty list.
        /// </summary>
        public static List<int> GetModelHashesForGang(InteractV.Configuration.Config config, InteractV.Enums.GangId gangId)
        {
            var result = new List<int>();
            if (config == null) return result;

            InteractV.Models.GangProfile profile;
            if (config.GangLoadouts != null && config.GangLoadouts.TryGetValue(gangId, out profile) && profile != null)
            {
                var src = (profile.SpawnModels != null && profile.SpawnModels.Count > 0) ? profile.SpawnModels : profile.Models;
                if (src != null)
                {
                    foreach (string m in src)
                    {
                        if (string.IsNullOrWhiteSpace(m)) continue;
                        int h = PedLookup.ParseHash(m);
                        if (h != 0 && !result.Contains(h)) result.Add(h);
                    }
                }
            }

            if (result.Count > 0) return result;

            foreach (var kv in PedUtils.PopGroupCache)
            {
                if (kv.Value != gangId) continue;
                if (!result.Contains(kv.Key)) result.Add(kv.Key);
            }
            return result;
        }

        /// <summary>
        /// Sets every listed combat attribute to true, then fixed range, movement and ability
        /// values.
        /// </summary>
        public static void ApplyLawCombatAttributes(Ped p)
        {
            if (p == null || !p.Exists()) return;
            int[] attributes = new int[] { 0, 3, 4, 5, 9, 13, 14, 15, 21, 22, 23, 24, 26, 27, 29, 31, 34, 35, 37, 39, 41, 42, 44, 45, 47, 50, 53, 54, 58, 60, 62, 67, 68, 71, 78, 79, 83 };
            foreach (int attribute in attributes) Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p.Handle, attribute, true);
            Function.Call(Hash.SET_PED_COMBAT_RANGE, p.Handle, 2);
            Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, p.Handle, 1);
            Function.Call(Hash.SET_PED_COMBAT_ABILITY, p.Handle, 2);
        }

        public static void SetupLawPed(Ped p)
        {
            if (p == null || !p.Exists()) return;
            // The ped is flagged as a cop before the law combat preset is applied.
            Function.Call(Hash.SET_PED_AS_COP, p.Handle, true);
            ApplyLawCombatAttributes(p);
        }

        public static void ApplyCombatStats(Ped p, InteractV.Models.GangProfile profile)
        {
            if (p == null || !p.Exists() || profile == null) return;

            Function.Call(Hash.SET_PED_ACCURACY, p.Handle, profile.CombatAccuracy);
        }
    }
}
