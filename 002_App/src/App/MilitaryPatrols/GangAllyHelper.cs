/*
 * Works out the player's group type and gang ties from a Config, and answers ally and hostility
 * questions for peds and interactions. GetPlayerGroupType and GetPlayerGangs are the base queries,
 * and most other methods build on them. GetGangRefNames and GetGangForGroupType branch on the
 * group type and fall back to the player's own gangs. GetInvolvementSide uses config flags,
 * interaction flags, the player's position and gang membership to pick a side. The class holds no
 * state of its own; it reads Game.Player.Character and Support.PedQuery on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractV;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Menu;
using InteractV.Models;
using InteractV.Services;

namespace App.MilitaryPatrols
{
    internal static class GangAllyHelper
    {
        /// <summary>
        /// Null config, a blank value or an unknown value all give the gang type. The input is
        /// trimmed and lowercased before the ordinal == checks, so a table entry with capitals
        /// could never match and would also fall back to gang.
        /// </summary>
        public static string GetPlayerGroupType(Config config)
        {
            string groupType = config?.PlayerGroupType;
            if (string.IsNullOrWhiteSpace(groupType))
            {
                return Localization.StringTable.GroupTypeGang();
            }

            groupType = groupType.Trim().ToLowerInvariant();
            if (groupType == Localization.StringTable.GroupTypeGang() || groupType == Localization.StringTable.GroupTypeCop() || groupType == Localization.StringTable.GroupTypeCivil() || groupType == Localization.StringTable.GroupTypeBum() || groupType == Localization.StringTable.GroupTypeCommercial())
            {
                return groupType;
            }

            return Localization.StringTable.GroupTypeGang();
        }

        /// <summary>
        /// Keeps first-seen order, skips GangId.None and drops repeats, so [B, None, A, B] becomes
        /// [B, A]. A null config or null affiliation list gives an empty list, never null.
        /// </summary>
        public static List<GangId> GetPlayerGangs(Config config)
        {
            List<GangId> gangs = new List<GangId>();
            if (config?.PlayerGangAffiliations == null)
            {
                return gangs;
            }

            HashSet<GangId> seen = new HashSet<GangId>();
            foreach (GangId gangId in config.PlayerGangAffiliations)
            {
                if (gangId == GangId.None)
                {
                    continue;
                }

                if (seen.Add(gangId))
                {
                    gangs.Add(gangId);
                }
            }

            return gangs;
        }

        /// <summary>
        /// Profiles come back in the order of GetPlayerGangs. Gangs with no loadout entry or a null
        /// profile are skipped, so the list can be shorter than the gang list. GangLoadouts is read
        /// without a null check.
        /// </summary>
        public static List<GangProfile> GetPlayerGangProfiles(Config config)
        {
            List<GangProfile> profiles = new List<GangProfile>();
            if (config == null)
            {
                return profiles;
            }

            foreach (GangId gangId in GetPlayerGangs(config))
            {
                GangProfile profile;
                if (config.GangLoadouts.TryGetValue(gangId, out profile) && profile != null)
                {
                    profiles.Add(profile);
                }
            }

            return profiles;
        }

        /// <summary>
        /// The set ignores case, and names are trimmed before adding, so " Foo" and "foo" count
        /// once.
        /// </summary>
        public static HashSet<string> GetGangRefNames(Config config)
        {
            HashSet<string> refNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string groupType = GetPlayerGroupType(config);
            // For the gang type, the result is the union of the ref names of every affiliated gang
            // that has a profile. It can be empty if no profile has a name.
            if (string.Equals(groupType, Localization.StringTable.GroupTypeGang(), StringComparison.OrdinalIgnoreCase))
            {
                foreach (GangProfile gangProfile in GetPlayerGangProfiles(config))
                {
                    if (!string.IsNullOrWhiteSpace(gangProfile.RefName))
                    {
                        refNames.Add(gangProfile.RefName.Trim());
                    }
                }

                return refNames;
            }

            // For the other types, the mapped gang's loadout wins when it exists, even if its
            // RefName is blank, which gives an empty set.
            GangId gangId = GetGangForGroupType(config);
            GangProfile profile;
            if (config != null && config.GangLoadouts.TryGetValue(gangId, out profile) && profile != null)
            {
                if (!string.IsNullOrWhiteSpace(profile.RefName))
                {
                    refNames.Add(profile.RefName.Trim());
                }

                return refNames;
            }

            // These built-in names are used only when no loadout exists for the mapped gang. The
            // plain == checks work because groupType is already normalized.
            if (groupType == Localization.StringTable.GroupTypeCop())
            {
                refNames.Add(Localization.StringTable.TextSlot330());
                refNames.Add(Localization.StringTable.TextSlot334());
                refNames.Add(Localization.StringTable.CopRefNameExtra());
            }
            else if (groupType == Localization.StringTable.GroupTypeCivil())
            {
                refNames.Add(Localization.StringTable.CivilRefName());
            }
            else if (groupType == Localization.StringTable.GroupTypeBum())
            {
                refNames.Add(Localization.StringTable.BumRefName());
            }
            else if (groupType == Localization.StringTable.GroupTypeCommercial())
            {
                refNames.Add(Localization.StringTable.CommercialRefName());
            }

            return refNames;
        }

        /// <summary>
        /// Returns default(GangId) when the player has no affiliations.
        /// </summary>
        public static GangId GetPrimaryGang(Config config)
        {
            return GetPlayerGangs(config).FirstOrDefault();
        }

        /// <summary>
        /// Non-gang types map to fixed ids. The gang type, including any unknown or blank config
        /// value, resolves to the first affiliated gang.
        /// </summary>
        public static GangId GetGangForGroupType(Config config)
        {
            string groupType = GetPlayerGroupType(config);
            if (groupType == Localization.StringTable.GroupTypeCop())
            {
                return GangId.Cop;
            }
            else if (groupType == Localization.StringTable.GroupTypeCivil())
            {
                return GangId.Civil;
            }
            else if (groupType == Localization.StringTable.GroupTypeBum())
            {
                return GangId.Bum;
            }
            else if (groupType == Localization.StringTable.GroupTypeCommercial())
            {
                return GangId.Commercial;
            }

            return GetPrimaryGang(config);
        }

        /// <summary>
        /// Null config, GangId.None and the player's own gangs are never hostile. Any other gang is
        /// hostile unless it has a non-null profile with PlayerHostile false, so gangs without a
        /// loadout count as hostile.
        /// </summary>
        public static bool IsHostileGang(Config config, GangId gangId)
        {
            if (config == null)
            {
                return false;
            }

            if (gangId == GangId.None)
            {
                return false;
            }

            if (GetPlayerGangs(config).Contains(gangId))
            {
                return false;
            }

            return !config.GangLoadouts.TryGetValue(gangId, out GangProfile profile) || profile == null || profile.PlayerHostile;
        }

        public static bool IsPedInPlayerGang(Config config, Ped ped)
        {
            if (config == null || ped == null || !ped.Exists())
            {
                return false;
            }

            // A ped whose gang resolves to None is never treated as a member, even if None were in
            // the config list, since GetPlayerGangs removes it.
            GangId gangId = Support.PedQuery.GetPedGang(config, ped);
            if (gangId == GangId.None)
            {
                return false;
            }

            return GetPlayerGangs(config).Contains(gangId);
        }

        /// <summary>
        /// Returns 1 for side A, 2 for side B and 0 for no involvement. The suppression flag and
        /// the config switch are checked before anything else.
        /// </summary>
        public static int GetInvolvementSide(Config config, Interaction interaction)
        {
            if (Support.PedQuery.InvolvementSuppressed)
            {
                return 0;
            }

            if (config == null || interaction == null || !config.EffectivePlayerInvolvement)
            {
                return 0;
            }

            // A virtual ally flag on exactly one side decides the result before any position or
            // gang check. If both flags are set, or neither, the later checks decide.
            if (interaction.PlayerVirtualAllyA && !interaction.PlayerVirtualAllyB)
            {
                return 1;
            }

            if (interaction.PlayerVirtualAllyB && !interaction.PlayerVirtualAllyA)
            {
                return 2;
            }

            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead)
            {
                return 0;
            }

            // If the player leads either side, they are a participant, not a joiner, so the result
            // is 0.
            if ((interaction.LeaderA != null && interaction.LeaderA.Exists() && interaction.LeaderA.Handle == player.Handle)
                || (interaction.LeaderB != null && interaction.LeaderB.Exists() && interaction.LeaderB.Handle == player.Handle))
            {
                return 0;
            }

            // Only the gang group type joins by nearness and membership. Other types end here with
            // 0.
            if (!string.Equals(GetPlayerGroupType(config), Localization.StringTable.GroupTypeGang(), StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            // Range has a floor of 5, so a PlayerInvolvementDist of 2 still uses 5.
            float range = Math.Max(5f, config.PlayerInvolvementDist);
            bool nearA = interaction.LeaderA != null && interaction.LeaderA.Exists() && interaction.LeaderA.Position.DistanceTo(player.Position) <= range;
            bool nearB = interaction.LeaderB != null && interaction.LeaderB.Exists() && interaction.LeaderB.Position.DistanceTo(player.Position) <= range;
            if (!nearA && !nearB)
            {
                return 0;
            }

            HashSet<GangId> playerGangs = new HashSet<GangId>(GetPlayerGangs(config));
            bool sideA = playerGangs.Contains(interaction.GangA);
            bool sideB = playerGangs.Contains(interaction.GangB);
            // Membership in exactly one side's gang decides the result outright. In that case it
            // does not matter which leader is near, as long as one is.
            if (sideA && !sideB)
            {
                return 1;
            }

            if (sideB && !sideA)
            {
                return 2;
            }

            if (!sideA && !sideB)
            {
                return 0;
            }

            // When the player belongs to both gangs, the nearer leader in range wins. An
            // out-of-range leader counts as float.MaxValue. For example, distA 8 and distB 20
            // gives 1, and if only B is in range the result is 2. Equal distances give 0.
            float distA = nearA && interaction.LeaderA != null && interaction.LeaderA.Exists()
                ? interaction.LeaderA.Position.DistanceTo(player.Position)
                : float.MaxValue;
            float distB = nearB && interaction.LeaderB != null && interaction.LeaderB.Exists()
                ? interaction.LeaderB.Position.DistanceTo(player.Position)
                : float.MaxValue;
            if (distA < distB)
            {
                return 1;
            }

            if (distB < distA)
            {
                return 2;
            }

            return 0;
        }
    }
}
