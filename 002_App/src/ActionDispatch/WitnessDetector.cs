/*
 * Decides whether peds count as witnesses or as available gang members, using the native ped type
 * and the group type, reference name and model lists of configured gang profiles. IsWitness and
 * IsAvailable forward to IsLawEnforcementPed and IsGangMember. IsGangMember relies on
 * MatchesGangGroup to pick which configured profiles qualify. IsPlayerInGang combines the
 * configured group type, the player's own profile and the native type check.
 */
using System;
using GTA;
using InteractV.Configuration;
using InteractV.Models;
using Localization;
using Support;
using Function = GTA.Native.Function;
using Hash = GTA.Native.Hash;

namespace ActionDispatch
{
    internal static class WitnessDetector
    {
        /// <summary>
        /// Reads the ped's native type code and accepts only codes 6 and 27; a null or
        /// no-longer-existing ped returns false before the native call is made.
        /// </summary>
        public static bool IsLawEnforcementPed(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            int pedType = Function.Call<int>(Hash.GET_PED_TYPE, ped.Handle);
            return pedType == 6 || pedType == 27;
        }

        /// <summary>
        /// Three tiers, checked in order, with the first hit winning: an exact case-insensitive
        /// GroupType match, then a substring of RefName, then a substring of any model name. For
        /// example, GroupType null with a RefName containing the Swat text in any letter case
        /// returns true at the second tier.
        /// </summary>
        public static bool MatchesGangGroup(GangProfile profile)
        {
            if (profile == null)
            {
                return false;
            }

            if (string.Equals(profile.GroupType, StringTable.Military(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(profile.GroupType, StringTable.Swat(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(profile.GroupType, StringTable.Police(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A null RefName is swapped for StringTable.Empty() so IndexOf is never called on
            // null.
            var refName = profile.RefName ?? StringTable.Empty();
            if (refName.IndexOf(StringTable.Swat(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                refName.IndexOf(StringTable.Blipnpc5(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                refName.IndexOf(StringTable.Blipnpc61(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (profile.Models != null)
            {
                foreach (var model in profile.Models)
                {
                    // Blank model entries are skipped, so they can never produce a match.
                    if (string.IsNullOrWhiteSpace(model))
                    {
                        continue;
                    }

                    if (model.IndexOf(StringTable.Blipnpc5(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                        model.IndexOf(StringTable.Blipnpc61(), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when the ped's model name exactly equals, ignoring case, a model in any
        /// loadout that MatchesGangGroup accepts. Otherwise it falls back to the profile PedQuery
        /// resolves for the ped. A null config skips the scan.
        /// </summary>
        public static bool IsGangMember(Ped ped, Config config)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            var pedModel = ped.Model.ToString();
            if (config != null && config.GangLoadouts != null)
            {
                foreach (var archetype in config.GangLoadouts)
                {
                    var profile = archetype.Value;
                    if (profile == null || !MatchesGangGroup(profile) || profile.Models == null)
                    {
                        continue;
                    }

                    foreach (var model in profile.Models)
                    {
                        if (!string.IsNullOrWhiteSpace(model) &&
                            string.Equals(model, pedModel, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }

            return MatchesGangGroup(PedQuery.GetProfile(config, ped));
        }

        public static bool HasPrimaryGroupType(GangProfile profile)
        {
            return profile != null && string.Equals(profile.GroupType, StringTable.PrimaryGroupType(), StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsPlayerInGang(Config config)
        {
            // The group type resolved from config is checked first, so the player ped is looked up
            // only when that check fails.
            if (string.Equals(PedQuery.GetGroupType(config), StringTable.PrimaryGroupType(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var player = Game.Player?.Character;
            if (player == null || !player.Exists())
            {
                return false;
            }

            // Either a primary-group profile or a qualifying native ped type is enough.
            return HasPrimaryGroupType(PedQuery.GetProfile(config, player)) || IsLawEnforcementPed(player);
        }

        /// <summary>Same as IsLawEnforcementPed.</summary>
        public static bool IsWitness(Ped ped) => IsLawEnforcementPed(ped);

        /// <summary>Same as IsGangMember.</summary>
        public static bool IsAvailable(Ped ped, Config config) => IsGangMember(ped, config);
    }
}
