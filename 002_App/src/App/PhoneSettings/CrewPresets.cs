/*
 * Loads named crew presets from an XML file once and looks them up by name. FindPreset calls
 * EnsureLoaded on every call, but only the first call reads the file. That read fills the shared
 * Presets list and, from an attribute on the root element, the default preset name.
 * GetDefaultPreset looks up that stored name through FindPreset. Each preset node supplies scalar
 * attributes, a loadout key normalised by LoadoutKindMapper and a trimmed member list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using App.Reporting;
using InteractV.Configuration;
using InteractV.Helpers;
using Localization;

namespace App.PhoneSettings
{
    /// <summary>
    /// EnsureLoaded overwrites every initializer except Members with its own parse defaults, so a
    /// loaded preset with no priority attribute gets 1, not 4.
    /// </summary>
    internal sealed class CrewPreset
    {
        public string Name = string.Empty;
        public int Priority = 4;
        public string Label = string.Empty;
        public bool IsLocked;
        public bool IsHidden;
        public int Tier = 2;
        public string Key = StringTable.BvE();
        public List<string> Members = new List<string>();
    }

    internal static class CrewPresetStore
    {
        private const string SectionName = "CrewPresets";
        private const string DefaultKey = "default";
        /// <summary>
        /// Nodes after the eighth kept preset are still parsed but not stored.
        /// </summary>
        private const int MaxPresets = 8;
        /// <summary>
        /// Holds the stored instances that lookups return, so an edit to a returned preset is seen
        /// by every caller.
        /// </summary>
        private static readonly List<CrewPreset> Presets = new List<CrewPreset>();
        private static string defaultPresetName = string.Empty;
        private static bool loaded;

        public static CrewPreset FindPreset(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            EnsureLoaded(null);
            foreach (CrewPreset preset in Presets)
            {
                // The query is trimmed and names were trimmed at load, so " Alpha " finds "alpha";
                // duplicate names resolve to the first in file order.
                if (string.Equals(preset.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)) return preset;
            }
            return null;
        }

        public static CrewPreset GetDefaultPreset()
        {
            return !string.IsNullOrWhiteSpace(defaultPresetName) ? FindPreset(defaultPresetName) : null;
        }

        private static void EnsureLoaded(Config config)
        {
            if (loaded) return;
            // Set before the file is read, so a missing or failing file is never retried; the
            // store keeps whatever was added before a failure.
            loaded = true;
            string path = PathConfig.GetCrewPresetsPath();
            if (!File.Exists(path)) return;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(path);
                defaultPresetName = doc.DocumentElement?.Attributes?[StringTable.TextSlot28()]?.Value ?? string.Empty;
                Presets.Clear();
                foreach (XmlNode presetNode in doc.SelectNodes(StringTable.bnT()))
                {
                    string kind = presetNode.Attributes?[StringTable.bnt()]?.Value;
                    if (string.IsNullOrWhiteSpace(kind))
                        kind = IsMarkerValue(presetNode.Attributes?[StringTable.bnU()]?.Value) ? StringTable.TextSlot100() : StringTable.Bvd();
                    // Missing priority gives 1; tier defaults to 2 and is clamped to 0..3, so "7"
                    // gives 3 and "-2" gives 0.
                    CrewPreset preset = new CrewPreset
                    {
                        Name = presetNode.Attributes?[StringTable.agG()]?.Value?.Trim() ?? string.Empty,
                        Priority = ParseInt(presetNode.Attributes?[StringTable.bnu()]?.Value, 1),
                        Label = presetNode.Attributes?[StringTable.TextSlot346()]?.Value ?? string.Empty,
                        IsLocked = ParseBool(presetNode.Attributes?[StringTable.aiC()]?.Value),
                        IsHidden = ParseBool(presetNode.Attributes?[StringTable.bnV()]?.Value),
                        Tier = Math.Max(0, Math.Min(3, ParseInt(presetNode.Attributes?[StringTable.bnv()]?.Value, 2))),
                        Key = LoadoutKindMapper.KindToName(LoadoutKindMapper.ParseKind(kind))
                    };
                    // Unnamed presets are dropped before their members are read, since FindPreset
                    // rejects blank names.
                    if (preset.Name.Length <= 0) continue;
                    foreach (XmlNode memberNode in presetNode.SelectNodes(StringTable.wt()))
                    {
                        if (!string.IsNullOrWhiteSpace(memberNode.InnerText)) preset.Members.Add(memberNode.InnerText.Trim());
                    }
                    if (Presets.Count < MaxPresets) Presets.Add(preset);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown; when the load comes from FindPreset, config is
                // null.
                DebugUtils.Log(config, StringTable.bnW() + ex.Message);
            }
        }

        private static int ParseInt(string text, int defaultValue)
        {
            return int.TryParse(text, out int value) ? value : defaultValue;
        }

        private static bool ParseBool(string text)
        {
            // Only "true" in any letter case gives true; anything else gives false.
            return bool.TryParse(text, out bool value) && value;
        }

        private static bool IsMarkerValue(string text)
        {
            return string.Equals(text, StringTable.aGT(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
