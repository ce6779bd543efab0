/*
 * Chooses which vehicles and ped models to spawn for one side of an interaction.
 * ResolveGangProfile picks military, sheriff or police from keywords in the interaction's gang
 * reference and in a step text. When no keyword matches, it checks the leader's model as a last
 * resort. It builds the matching GangProfile2, then lets ApplyOverrides replace single entries
 * with values named in the step.
 */
using System;
using GTA;
using GTA.Native;
using App.Reporting;
using InteractV.Models;
using Strings = Localization2.StringTable;

namespace App.PhoneSettings
{
    /// <summary>
    /// Mutable holder filled by GangProfileResolver. ApplyOverrides may replace its arrays with
    /// one-element arrays.
    /// </summary>
    internal sealed class GangProfile2
    {
        /// <summary>
        /// Holds the matched keyword, or a separate string-table entry for the police profile.
        /// </summary>
        public string GroupName;
        /// <summary>The street-spawned transport's models.</summary>
        public VehicleHash[] PreferredVehicles;
        /// <summary>The models cycled for a transport spawned at a free spot.</summary>
        public VehicleHash[] BackupVehicles;
        /// <summary>The driver of a preferred vehicle.</summary>
        public PedHash PrimaryPedModel;
        /// <summary>The driver of a backup vehicle.</summary>
        public PedHash SecondaryPedModel;
    }

    internal static class GangProfileResolver
    {
        public static GangProfile2 ResolveGangProfile(Interaction interaction, StepDefinition step)
        {
            // Lowercased gang reference, or the default reference when there is no interaction or
            // no reference. It also serves as the fallback for the step text.
            string gangA = (interaction != null ? interaction.GangA.Ref : null)?.ToLowerInvariant() ?? Strings.DefaultGangReference();
            string text = StepDefinitionLookup.ResolveText(step, Strings.TextSlot356(), gangA).ToLowerInvariant();
            // Keywords are matched as substrings. The alternative military keyword is looked for
            // only in the step text.
            bool isSheriff = text.Contains(Strings.SheriffKeyword()) || gangA.Contains(Strings.SheriffKeyword());
            bool isMilitary = text.Contains(Strings.MilitaryKeyword()) || text.Contains(Strings.MilitaryAltKeyword()) || gangA.Contains(Strings.MilitaryKeyword());
            // Runs only when neither keyword matched and the leader exists. A leader with either
            // of the two model hashes marks the side as sheriff.
            if (!isMilitary && (!isSheriff && interaction?.LeaderA != null && interaction.LeaderA.Exists()))
            {
                uint leaderModel = (uint)interaction.LeaderA.Model.Hash;
                isSheriff = leaderModel == 2974087609u || leaderModel == 1096929346u;
            }

            GangProfile2 vehicleClassification;
            // Military wins over sheriff, and everything else gets the police profile. Each branch
            // builds fresh arrays, so overrides never touch another call's result.
            if (isMilitary)
            {
                vehicleClassification = new GangProfile2
                {
                    GroupName = Strings.MilitaryKeyword(),
                    PreferredVehicles = new VehicleHash[]
                    {
                        VehicleHash.Crusader,
                        VehicleHash.Insurgent2
                    },
                    BackupVehicles = new VehicleHash[]
                    {
                        VehicleHash.Valkyrie,
                        VehicleHash.Polmav
                    },
                    PrimaryPedModel = PedHash.Armymech01SMY,
                    SecondaryPedModel = PedHash.Armymech01SMY
                };
            }
            else if (isSheriff)
            {
                vehicleClassification = new GangProfile2
                {
                    GroupName = Strings.SheriffKeyword(),
                    PreferredVehicles = new VehicleHash[]
                    {
                        VehicleHash.Sheriff,
                        VehicleHash.Sheriff2,
                        VehicleHash.PoliceT
                    },
                    BackupVehicles = new VehicleHash[]
                    {
                        VehicleHash.Polmav
                    },
                    PrimaryPedModel = PedHash.Sheriff01SMY,
                    SecondaryPedModel = PedHash.Sheriff01SMY
                };
            }
            else
            {
                vehicleClassification = new GangProfile2
                {
                    GroupName = Strings.TextSlot335(),
                    PreferredVehicles = new VehicleHash[]
                    {
                        VehicleHash.PoliceT,
                        VehicleHash.Police,
                        VehicleHash.Police2,
                        VehicleHash.Police3
                    },
                    BackupVehicles = new VehicleHash[]
                    {
                        VehicleHash.Polmav
                    },
                    PrimaryPedModel = PedHash.Cop01SMY,
                    SecondaryPedModel = PedHash.Cop01SMY
                };
            }

            // Overrides are applied after the base profile is built, so they take precedence over
            // it.
            ApplyOverrides(vehicleClassification, step);
            return vehicleClassification;
        }

        /// <summary>
        /// Applies four independent overrides. A value that parses case-insensitively as a
        /// VehicleHash or PedHash replaces its field. A vehicle override leaves exactly one model
        /// in the array. A value that does not parse leaves the field unchanged.
        /// </summary>
        private static void ApplyOverrides(GangProfile2 classification, StepDefinition step)
        {
            string value = StepDefinitionLookup.ResolveText(step, Strings.VehicleOverrideKey(), Strings.DefaultGangReference());
            string value2 = StepDefinitionLookup.ResolveText(step, Strings.VehiclePedOverrideKey(), Strings.DefaultGangReference());
            string value3 = StepDefinitionLookup.ResolveText(step, Strings.BackupVehicleOverrideKey(), Strings.DefaultGangReference());
            string value4 = StepDefinitionLookup.ResolveText(step, Strings.BackupPedOverrideKey(), Strings.DefaultGangReference());

            VehicleHash result;
            // Enum.TryParse also accepts numeric strings, so a raw hash number written as text is
            // taken as well.
            if (Enum.TryParse(value, true, out result))
            {
                classification.PreferredVehicles = new VehicleHash[] { result };
            }

            PedHash result2;
            if (Enum.TryParse(value2, true, out result2))
            {
                classification.PrimaryPedModel = result2;
            }

            VehicleHash result3;
            if (Enum.TryParse(value3, true, out result3))
            {
                classification.BackupVehicles = new VehicleHash[] { result3 };
            }

            PedHash result4;
            if (Enum.TryParse(value4, true, out result4))
            {
                classification.SecondaryPedModel = result4;
            }
        }
    }
}
