/*
 * Static helpers size and price phone-ordered reinforcement convoys. A vehicle spec is either a
 * prefixed model key, built by FormatSpawnKey and read back by TryParseVehicleSpec with one prefix
 * reserving a seat, or the name of one of the gang's vehicle classes; CountVehicles and
 * CalculateOpCost resolve a model key first, then a class name, then treat any other text as one
 * vehicle per four men. The cost adds a per-man base, the loadout price, optional crew surcharges
 * and a per-vehicle price, and is zero when the faction economy is off.
 */
using System;
using System.Collections.Generic;
using App.Reporting;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Models;
using InteractV.Runtime.Economy;
using Localization;

namespace Support
{
    /// <summary>
    /// Vehicle counts and operation costs for phone-ordered reinforcements.
    /// </summary>
    internal static class ReinforcementPlanner
    {
        public static string FormatSpawnKey(string model, bool reserveSeat = false)
        {
            string trimmed = (model ?? string.Empty).Trim();
            // Null, empty or whitespace models give null rather than a bare prefix.
            if (trimmed.Length == 0)
            {
                return null;
            }

            // The seat-reserving prefix is chosen when reserveSeat is set, so TryParseVehicleSpec
            // can recover both the model and the flag.
            return (reserveSeat ? StringTable.TextSlot4621() : StringTable.TextSlot4620()) + trimmed;
        }

        public static bool TryParseVehicleSpec(string spec, out string model, out bool reserveSeat)
        {
            model = null;
            reserveSeat = false;
            if (string.IsNullOrWhiteSpace(spec))
            {
                return false;
            }

            // The seat-reserving prefix is tested first and matching ignores case; a prefix with
            // nothing after it fails.
            if (spec.StartsWith(StringTable.TextSlot4621(), StringComparison.OrdinalIgnoreCase))
            {
                model = spec.Substring(StringTable.TextSlot4621().Length).Trim();
                reserveSeat = true;
                return model.Length > 0;
            }

            if (!spec.StartsWith(StringTable.TextSlot4620(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            model = spec.Substring(StringTable.TextSlot4620().Length).Trim();
            return model.Length > 0;
        }

        public static int CalculateOpCost(Config config, GangId gang, int men, string vehicleSpec,
            IReadOnlyList<LoadoutItem> items = null, int vehicleCount = 0, bool premiumCrew = false, bool eliteCrew = false)
        {
            if (config == null)
            {
                return 0;
            }

            // With no active or enabled economy every order is free.
            if (!(FactionEconomyService.Active?.IsEnabled ?? false))
            {
                return 0;
            }

            int crew = Math.Max(0, men);
            GangProfile profile = GetGangProfile(config, gang);
            // Totals accumulate in a long and are clamped to int.MaxValue at the end; a negative
            // crew or base cost counts as zero.
            long total = (long)crew * Math.Max(0, config.PhoneOpManBaseCost);
            total += LoadoutPricing.GetLoadoutCost(profile, crew, items);
            if (premiumCrew)
            {
                // Premium and elite surcharges are per man and stack: 4 men with both add 10000
                // plus 20000.
                total += crew * 2500L;
            }
            if (eliteCrew)
            {
                total += crew * 5000L;
            }

            // The class found by name is replaced when the spec is a model key, by the gang class
            // listing that model, or by null when none does.
            VehicleClassSpec vehicleClass = FindVehicleClass(config, gang, vehicleSpec);
            int vehicles;
            if (TryParseVehicleSpec(vehicleSpec, out string model, out bool reserveSeat))
            {
                vehicles = VehiclesForSeats(crew, GetModelSeats(model), reserveSeat);
                vehicleClass = FindVehicleClassByModel(config, gang, model);
            }
            else if (vehicleClass != null)
            {
                vehicles = vehicleClass.VehiclesFor(crew);
            }
            else if (!string.IsNullOrWhiteSpace(vehicleSpec))
            {
                // Unrecognised text means one vehicle per four men, at least one: 9 men need 3,
                // and 0 men still need 1.
                vehicles = Math.Max(1, (int)Math.Ceiling(Math.Max(1, crew) / 4d));
            }
            else
            {
                // With no spec the caller's vehicle count is used, negatives becoming 0.
                vehicles = Math.Max(0, vehicleCount);
            }

            // The class may be null here; the configured fallback cost is passed alongside it.
            int perVehicle = LoadoutPricing.GetVehicleCost(vehicleClass, config.PhoneOpVehicleFallbackCost);
            total += (long)perVehicle * vehicles;
            if (total <= 0L)
            {
                return 0;
            }

            return total < int.MaxValue ? (int)total : int.MaxValue;
        }

        public static int CountVehicles(Config config, GangId gang, int men, string vehicleSpec, int fallbackCount = 0)
        {
            // Resolution order matches CalculateOpCost: model key, then class name, then any other
            // text, then the caller's count.
            if (TryParseVehicleSpec(vehicleSpec, out string model, out bool reserveSeat))
            {
                return VehiclesForSeats(Math.Max(0, men), GetModelSeats(model), reserveSeat);
            }

            VehicleClassSpec vehicleClass = FindVehicleClass(config, gang, vehicleSpec);
            if (vehicleClass != null)
            {
                return vehicleClass.VehiclesFor(men);
            }

            if (!string.IsNullOrWhiteSpace(vehicleSpec))
            {
                return Math.Max(1, (int)Math.Ceiling(Math.Max(1, men) / 4d));
            }

            return Math.Max(0, fallbackCount);
        }

        public static int GetFallbackCost(Config config, GangId gang, string vehicleSpec)
        {
            VehicleClassSpec vehicleClass = FindVehicleClass(config, gang, vehicleSpec);
            // A model key overrides the name lookup, as in CalculateOpCost.
            if (TryParseVehicleSpec(vehicleSpec, out string model, out _))
            {
                vehicleClass = FindVehicleClassByModel(config, gang, model);
            }

            return LoadoutPricing.GetVehicleCost(vehicleClass, config != null ? config.PhoneOpVehicleFallbackCost : 0);
        }

        public static int GetModelSeats(string model)
        {
            if (string.IsNullOrWhiteSpace(model))
            {
                return 4;
            }

            // The model name is hashed with the game's GET_HASH_KEY and its seat count queried;
            // models reporting zero or fewer seats fall back to 4.
            int modelHash = Function.Call<int>(Hash.GET_HASH_KEY, model.Trim());
            int seats = Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, modelHash);
            if (seats <= 0)
            {
                return 4;
            }

            return seats;
        }

        private static int VehiclesForSeats(int men, int seats, bool reserveSeat)
        {
            // Zero or negative crews still need one vehicle, and seat counts below 1 count as 1.
            int crew = Math.Max(1, men);
            int capacity = Math.Max(1, seats);
            if (!reserveSeat)
            {
                // Without a reserved seat, 7 men in 4-seat vehicles need 2.
                return Math.Max(1, (int)Math.Ceiling((double)crew / capacity));
            }

            // With a reserved seat the first vehicle carries one man fewer: 7 men and 4 seats put
            // 3 in the first and 4 in one more, 2 in total, while 8 men need 3.
            int firstLoad = Math.Max(1, capacity - 1);
            int remaining = Math.Max(0, crew - firstLoad);
            return 1 + (remaining == 0 ? 0 : (int)Math.Ceiling((double)remaining / capacity));
        }

        public static IReadOnlyList<VehicleClassSpec> GetGangVehicleClasses(Config config, GangId gang)
        {
            if (config?.GangLoadouts == null || gang == GangId.None)
            {
                // None, unknown gangs and missing profiles give an empty list instead of null.
                return new List<VehicleClassSpec>();
            }

            if (!config.GangLoadouts.TryGetValue(gang, out GangProfile profile) || profile == null)
            {
                return new List<VehicleClassSpec>();
            }

            return profile.VehicleClasses;
        }

        private static VehicleClassSpec FindVehicleClass(Config config, GangId gang, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // The first class whose name matches, ignoring case, wins.
            foreach (VehicleClassSpec spec in GetGangVehicleClasses(config, gang))
            {
                if (spec != null && string.Equals(spec.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return spec;
                }
            }
            return null;
        }

        private static VehicleClassSpec FindVehicleClassByModel(Config config, GangId gang, string model)
        {
            if (string.IsNullOrWhiteSpace(model))
            {
                return null;
            }

            foreach (VehicleClassSpec spec in GetGangVehicleClasses(config, gang))
            {
                if (spec?.Models == null)
                {
                    continue;
                }

                // The first class listing the model, ignoring case, wins.
                foreach (string candidate in spec.Models)
                {
                    if (string.Equals(candidate, model, StringComparison.OrdinalIgnoreCase))
                    {
                        return spec;
                    }
                }
            }
            return null;
        }

        private static GangProfile GetGangProfile(Config config, GangId gang)
        {
            if (config?.GangLoadouts == null || gang == GangId.None)
            {
                return null;
            }

            if (!config.GangLoadouts.TryGetValue(gang, out GangProfile profile))
            {
                return null;
            }

            return profile;
        }
    }
}
