using System;
using System.Collections.Generic;
using System.Linq;
using ActionDispatch;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractAI.Runtime;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;

namespace Support
{
    /// <summary>
    /// Gang resolution: which gang a ped belongs to, its loadout profile, and the player's side.
    /// </summary>
    public static partial class PedQuery
    {
        private const int PedTypeCop = 6;
        private const int PedTypeMedic = 20;
        private const int PedTypeFireman = 21;
        private const int PedTypeSwat = 27;
        private const int PedTypeArmy = 29;

        /// <summary>Gangs the script gave to peds; they win over every other rule.</summary>
        private static readonly Dictionary<int, GangId> assignedGangs = new Dictionary<int, GangId>();

        private static Config relationGroupConfig;
        private static Dictionary<uint, GangId> relationGroupGangs;

        /// <summary>
        /// The ped's gang, first rule that matches: the player's own gang for the player; a gang
        /// the script assigned; the loadout whose relationship group the ped is in; the loadout
        /// that lists the ped's model; law, army and medic ped types. Otherwise None.
        /// </summary>
        public static GangId GetGangId(Config config, Ped ped)
        {
            if (!IsValid(ped))
            {
                return GangId.None;
            }

            config = config ?? ActiveConfig;
            if (ped.IsPlayer)
            {
                return GetPlayerGang(config);
            }

            if (assignedGangs.TryGetValue(ped.Handle, out GangId assigned))
            {
                return assigned;
            }

            uint relationGroup = Function.Call<uint>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle);
            if (relationGroup != 0 && RelationGroupGangs(config).TryGetValue(relationGroup, out GangId byGroup))
            {
                return byGroup;
            }

            if (PedUtils.PopGroupCache != null && PedUtils.PopGroupCache.TryGetValue(ped.Model.Hash, out GangId byModel))
            {
                return byModel;
            }

            switch (Function.Call<int>(Hash.GET_PED_TYPE, ped.Handle))
            {
                case PedTypeCop:
                case PedTypeSwat:
                    return GangId.Cop;
                case PedTypeArmy:
                    return GangId.Army;
                case PedTypeMedic:
                    return GangId.Ambulance;
                default:
                    return GangId.None;
            }
        }

        /// <summary>Same as GetGangId.</summary>
        public static GangId GetPedGang(Config config, Ped ped) => GetGangId(config, ped);

        /// <summary>Same as GetGangId.</summary>
        public static GangId GetGang(Config config, Ped ped) => GetGangId(config, ped);

        /// <summary>Same as GetGangId.</summary>
        public static GangId GetPedGangId(Config config, Ped ped) => GetGangId(config, ped);

        /// <summary>Same as GetGangId.</summary>
        public static GangId GetGangOf(Config config, Ped ped) => GetGangId(config, ped);

        /// <summary>Same as GetGangId.</summary>
        public static GangId GetGangOfPed(Config config, Ped ped) => GetGangId(config, ped);

        /// <summary>Same as GetGangId.</summary>
        public static GangId ResolveGang(Config config, Ped ped) => GetGangId(config, ped);

        /// <summary>Same as GetGangId.</summary>
        public static GangId ResolveGangId(Config config, Ped ped) => GetGangId(config, ped);

        /// <summary>Same as GetGangId.</summary>
        public static GangId GetMissionGang(Config config, Ped ped) => GetGangId(config, ped);

        /// <summary>Same as GetGangId.</summary>
        public static GangId IdentifyGang(Config config, Ped ped) => GetGangId(config, ped);

        /// <summary>Same as GetGangId.</summary>
        public static GangId DetermineGang(Config config, Ped ped) => GetGangId(config, ped);

        /// <summary>Same as GetGangId.</summary>
        public static GangId DetermineGangForTurf(Config config, Ped ped) => GetGangId(config, ped);

        /// <summary>Same as GetGangId.</summary>
        public static GangId GetActorGangId(Config config, Ped ped) => GetGangId(config, ped);

        /// <summary>Same as GetGangId.</summary>
        public static GangId Of(Config config, Ped ped) => GetGangId(config, ped);

        /// <summary>
        /// Resolves the ped's gang and, when it has one, keeps it as the ped's assigned gang, so
        /// the ped stays in that gang wherever it walks.
        /// </summary>
        public static GangId AssignThemeGangByPosition(Config config, Ped ped)
        {
            GangId gang = GetGangId(config, ped);
            if (gang != GangId.None && !ped.IsPlayer)
            {
                assignedGangs[ped.Handle] = gang;
            }

            return gang;
        }

        /// <summary>The loadout profile of the ped's gang, or null when it has none.</summary>
        public static GangProfile GetGangProfile(Config config, Ped ped)
        {
            config = config ?? ActiveConfig;
            GangId gang = GetGangId(config, ped);
            if (gang == GangId.None || config?.GangLoadouts == null)
            {
                return null;
            }

            return config.GangLoadouts.TryGetValue(gang, out GangProfile profile) ? profile : null;
        }

        /// <summary>Same as GetGangProfile.</summary>
        public static GangProfile ResolveGangProfile(Config config, Ped ped) => GetGangProfile(config, ped);

        /// <summary>Same as GetGangProfile.</summary>
        public static GangProfile GetProfile(Config config, Ped ped) => GetGangProfile(config, ped);

        /// <summary>Same as GetGangProfile.</summary>
        public static GangProfile GetActorProfile(Config config, Ped ped) => GetGangProfile(config, ped);

        /// <summary>Same as GetGangProfile.</summary>
        public static GangProfile GetPedGangProfile(Config config, Ped ped) => GetGangProfile(config, ped);

        /// <summary>Same as GetGangProfile.</summary>
        public static GangProfile GetPedProfile(Config config, Ped ped) => GetGangProfile(config, ped);

        /// <summary>Same as GetGangProfile.</summary>
        public static GangProfile GetGangLoadout(Config config, Ped ped) => GetGangProfile(config, ped);

        /// <summary>The personality of the ped's gang; a gang-less ped gets a profile's defaults.</summary>
        public static DecisionBrain.PersonalityTraits GetPersonality(Config config, Ped ped)
        {
            GangProfile profile = GetGangProfile(config, ped);
            return profile != null ? profile.Personality : new DecisionBrain.PersonalityTraits { Aggression = 0f, Fear = 1f, Discipline = 0.5f };
        }

        /// <summary>The gang the player stands for: the first affiliation, or the group type's gang.</summary>
        public static GangId GetPlayerGang(Config config) => GangAllyHelper.GetGangForGroupType(config ?? ActiveConfig);

        /// <summary>Same as GetPlayerGang.</summary>
        public static GangId GetPlayerGangId(Config config) => GetPlayerGang(config);

        /// <summary>Same as GetPlayerGang.</summary>
        public static GangId GetEffectivePlayerGangId(Config config) => GetPlayerGang(config);

        /// <summary>Same as GetPlayerGang.</summary>
        public static GangId GetActiveGangId(Config config) => GetPlayerGang(config);

        /// <summary>The player's affiliations in order, without None or repeats.</summary>
        public static List<GangId> GetPlayerGangs(Config config) => GangAllyHelper.GetPlayerGangs(config ?? ActiveConfig);

        /// <summary>Every gang with a loaded profile.</summary>
        public static List<GangId> GetEnabledGangs(Config config)
        {
            config = config ?? ActiveConfig;
            return config?.GangLoadouts == null ? new List<GangId>() : config.GangLoadouts.Where(kv => kv.Value != null && kv.Key != GangId.None).Select(kv => kv.Key).ToList();
        }

        /// <summary>True when the gang is not None and has a loaded profile.</summary>
        public static bool IsGangActive(Config config, GangId gang)
        {
            config = config ?? ActiveConfig;
            return gang != GangId.None && config?.GangLoadouts != null && config.GangLoadouts.TryGetValue(gang, out GangProfile profile) && profile != null;
        }

        /// <summary>The player's group type (gang, cop, civil, ...).</summary>
        public static string GetPlayerGroupType(Config config) => GangAllyHelper.GetPlayerGroupType(config ?? ActiveConfig);

        /// <summary>Same as GetPlayerGroupType.</summary>
        public static string GetGroupType(Config config) => GetPlayerGroupType(config);

        /// <summary>Same as GetPlayerGroupType.</summary>
        public static string GetPlayerGroupState(Config config) => GetPlayerGroupType(config);

        /// <summary>The reference names of the player's gangs, ignoring case.</summary>
        public static HashSet<string> GetPlayerGroupNames(Config config) => GangAllyHelper.GetGangRefNames(config ?? ActiveConfig);

        /// <summary>True when the ped belongs to one of the player's gangs.</summary>
        public static bool IsInPlayerGang(Config config, Ped ped) => GangAllyHelper.IsPedInPlayerGang(config ?? ActiveConfig, ped);

        /// <summary>
        /// True when the ped's gang is a street gang: a loaded gang other than the law, army,
        /// medic, civil, commercial and bum groups.
        /// </summary>
        public static bool IsGangMember(Config config, Ped ped)
        {
            GangId gang = GetGangId(config, ped);
            return gang != GangId.None && gang != GangId.Cop && gang != GangId.Army && gang != GangId.Ambulance
                && gang != GangId.Civil && gang != GangId.Commercial && gang != GangId.Bum && !IsPoliceProfile(GetGangProfile(config, ped));
        }

        /// <summary>True when the ped follows the player's squad.</summary>
        public static bool IsGangMember(Ped ped) => IsPlayerSquadMember(ped);

        /// <summary>True when the player stands for the law and the ped is not law itself.</summary>
        public static bool IsPlayerCop(Config config, Ped ped)
        {
            Ped player = Game.Player.Character;
            bool playerIsLaw = GetPlayerGang(config) == GangId.Cop || (IsValid(player) && WitnessDetector.IsLawEnforcementPed(player));
            return playerIsLaw && !(IsValid(ped) && IsLawPed(config, ped));
        }

        /// <summary>True when a living non-player ped of that group type stands within radius.</summary>
        public static bool IsGroupTypeNear(Config config, Vector3 position, string groupType, float radius)
        {
            return GetNearbyPeds(position, radius).Any(p => IsValid(p) && !p.IsDead && !p.IsPlayer
                && string.Equals(GetGangProfile(config, p)?.GroupType, groupType, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>True for law, medic and fire peds, who answer calls.</summary>
        public static bool IsResponderPed(Ped ped)
        {
            if (!IsValid(ped) || ped.IsPlayer)
            {
                return false;
            }

            int type = Function.Call<int>(Hash.GET_PED_TYPE, ped.Handle);
            GangId gang = GetGangId(ActiveConfig, ped);
            return type == PedTypeCop || type == PedTypeSwat || type == PedTypeMedic || type == PedTypeFireman
                || gang == GangId.Cop || gang == GangId.Ambulance;
        }

        /// <summary>Records the ped's gang; nothing else about the ped changes.</summary>
        public static void AssignGang(Ped ped, GangId gang)
        {
            if (!IsValid(ped) || ped.IsPlayer)
            {
                return;
            }

            if (gang == GangId.None)
            {
                assignedGangs.Remove(ped.Handle);
            }
            else
            {
                assignedGangs[ped.Handle] = gang;
            }
        }

        /// <summary>Puts the ped in the gang: records it and applies the gang's relationship group.</summary>
        public static void AssignPedToGang(Ped ped, GangId gang)
        {
            if (!IsValid(ped))
            {
                return;
            }

            AssignGang(ped, gang);
            Config config = ActiveConfig;
            if (gang != GangId.None && !ped.IsPlayer && config?.GangLoadouts != null && config.GangLoadouts.TryGetValue(gang, out GangProfile profile) && profile != null)
            {
                PedUtils.ApplyGangRelationship(ped, profile);
            }
        }

        /// <summary>Same as AssignPedToGang.</summary>
        public static void SetPedCombatGang(Ped ped, GangId gang) => AssignPedToGang(ped, gang);

        /// <summary>Same as AssignPedToGang.</summary>
        public static void SetPedFactionGroup(Ped ped, GangId gang) => AssignPedToGang(ped, gang);

        /// <summary>Same as AssignPedToGang.</summary>
        public static void AssignToGang(Ped ped, GangId gang) => AssignPedToGang(ped, gang);

        /// <summary>Puts the ped in the gang and keeps it as the script's mission ped.</summary>
        public static void PrepareMissionPed(Ped ped, GangId gang)
        {
            if (!IsValid(ped) || ped.IsPlayer)
            {
                return;
            }

            AssignPedToGang(ped, gang);
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, ped.Handle, true, true);
            ped.IsPersistent = true;
            MarkManaged(ped);
        }

        /// <summary>Puts the ped in the named relationship group.</summary>
        public static void SetRelationshipGroup(Ped ped, string groupName)
        {
            if (IsValid(ped) && !string.IsNullOrEmpty(groupName))
            {
                Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle, (uint)AtHashValue.FromString(groupName));
            }
        }

        /// <summary>True when the ped is in the named relationship group.</summary>
        public static bool IsInRelationshipGroup(Ped ped, string groupName)
        {
            return IsValid(ped) && !string.IsNullOrEmpty(groupName)
                && Function.Call<uint>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle) == (uint)AtHashValue.FromString(groupName);
        }

        /// <summary>
        /// After the player takes over another body: the body stops being one of the script's
        /// peds, and law peds already fighting nearby turn on it while the player is wanted.
        /// </summary>
        public static void EnsurePlayerRelationshipToWantedPeds(Ped player)
        {
            if (!IsValid(player))
            {
                return;
            }

            ForgetHandle(player.Handle);
            assignedGangs.Remove(player.Handle);
            if (Game.Player.Wanted.WantedLevel <= 0)
            {
                return;
            }

            foreach (Ped ped in GetNearbyPeds(player.Position, WantedPursuitRadius))
            {
                if (IsValid(ped) && !ped.IsDead && !ped.IsPlayer && ped.IsInCombat && IsLawPed(ActiveConfig, ped))
                {
                    ped.Task.Combat(player);
                }
            }
        }

        private const float WantedPursuitRadius = 100f;

        private static bool IsLawPed(Config config, Ped ped)
        {
            return WitnessDetector.IsLawEnforcementPed(ped) || GetGangId(config, ped) == GangId.Cop || IsPoliceProfile(GetGangProfile(config, ped));
        }

        private static bool IsPoliceProfile(GangProfile profile)
        {
            return profile != null && !string.IsNullOrEmpty(FACTION_TYPE_POLICE)
                && string.Equals(profile.GroupType, FACTION_TYPE_POLICE, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Relationship-group hash to gang, rebuilt when another config is passed.</summary>
        private static Dictionary<uint, GangId> RelationGroupGangs(Config config)
        {
            if (config?.GangLoadouts == null)
            {
                return new Dictionary<uint, GangId>();
            }

            if (!ReferenceEquals(relationGroupConfig, config) || relationGroupGangs == null)
            {
                relationGroupGangs = new Dictionary<uint, GangId>();
                foreach (KeyValuePair<GangId, GangProfile> entry in config.GangLoadouts)
                {
                    if (entry.Value != null && !string.IsNullOrEmpty(entry.Value.RelationshipGroup))
                    {
                        uint hash = (uint)AtHashValue.FromString(entry.Value.RelationshipGroup);
                        if (!relationGroupGangs.ContainsKey(hash))
                        {
                            relationGroupGangs[hash] = entry.Key;
                        }
                    }
                }

                relationGroupConfig = config;
            }

            return relationGroupGangs;
        }
    }
}
