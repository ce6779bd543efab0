/*
 * Builds the mod's Config by passing one new instance through a fixed series of loaders, and
 * writes selected settings back to the INI and territory files. LoadConfig runs general settings,
 * hospital spawns, the restriction gate, interactions, gang voice pools, speech banks, phone
 * tuning and events, then loads several stores and the faction profile, picks the territory source
 * and logs a summary. Any exception at any step ends the load, posts a ticker message and returns
 * null. The Save methods each reload the INI through ScriptSettings, set keys and save at once, so
 * no call order between them is needed. ShouldSkipExperimentalEntry is a standalone per-node check
 * for dropping experimental XML entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Linq;
using GTA;
using GTA.UI;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using Localization;

namespace App.PhoneSettings
{
    internal static class ConfigPersistence
    {
        /// <summary>
        /// Writes one debug line with the counts of interactions, events, gang loadouts and speech
        /// banks, each read null-safely so a null collection counts as 0, followed by the gang ids
        /// present in GangLoadouts.
        /// </summary>
        private static void LogLoadSummary(Config cfg)
        {
            if (cfg == null)
            {
                return;
            }

            // Gang ids are converted to strings and sorted so the logged order does not depend on
            // dictionary order; a null or empty map logs a fixed string instead of an empty join.
            string speechHosts = cfg.GangLoadouts == null || cfg.GangLoadouts.Count == 0
                ? StringTable.TextSlot9531()
                : string.Join(StringTable.TextSlot137(), cfg.GangLoadouts.Keys.Select(g => g.ToString()).OrderBy(s => s));

            DebugUtils.Log(cfg,
                string.Format(StringTable.TextSlot9532(), cfg.Interactions?.Count ?? 0) +
                string.Format(StringTable.TextSlot9533(), cfg.Events?.Count ?? 0) +
                string.Format(StringTable.TextSlot9534(), cfg.GangLoadouts?.Count ?? 0) +
                string.Format(StringTable.TextSlot9535(), cfg.SpeechBanks?.Count ?? 0) +
                StringTable.TextSlot9536() +
                speechHosts + StringTable.TextSlot816());
        }

        public static Config LoadConfig()
        {
            // One instance goes through every loader below, so each step can read what the earlier
            // steps wrote into it.
            Config cfg = new Config();
            try
            {
                LoadGeneralConfig(cfg);
                LoadHospitalSpawns(cfg);
                // Runs after the general settings and before interactions, gang profiles, speech
                // banks and events are read; the same gate later decides which territory settings
                // are used.
                Animations.RestrictionGate.ApplyRestrictions(cfg);
                LoadInteractions(cfg);
                ApplyGangVoicePools(PathConfig.GetGroupDirectories(), cfg);
                ApplySpeechBanksFromPath(PathConfig.GetSpeechBanksPath(), cfg);
                PhoneTuningLoader.LoadPhoneTuning(cfg);
                EventLoader.Load(cfg);
                ScenePositionStore.Load();
                GangSpotStore.Load();
                RobberyShopStore.Load();
                cfg.FactionProfile = FactionConfigLoader.LoadProfile(PathConfig.GetFactionProfilePath());
                // Territory settings come from their own file only while the restriction gate is
                // active, and WriteDefaultIfMissing is called on that path before Load; otherwise
                // a default TerritoryConfig replaces the one from the constructor.
                if (Animations.RestrictionGate.IsRestrictionActive())
                {
                    string tp = PathConfig.GetTerritoryConfigPath();
                    TerritoryConfig.WriteDefaultIfMissing(tp);
                    cfg.Territory = TerritoryConfig.Load(tp);
                }
                else
                {
                    cfg.Territory = new TerritoryConfig();
                }

                // Called after every loader, so it receives the fully populated Config.
                ElevenLabsTTS.ApplyFromConfig(cfg);
                LogLoadSummary(cfg);

                return cfg;
            }
            catch (Exception ex)
            {
                // The partial Config is discarded: the exception message is shown as a ticker
                // notification and null is returned, so callers of LoadConfig must handle a null
                // result.
                Notification.PostTicker(StringTable.TextSlot9537() + ex.Message, true, true);
                return null;
            }
        }

        /// <summary>Hospital spawn presets used by player-down respawn. Duplicate aliases (first wins) and non-finite numbers are skipped.</summary>
        private static void LoadHospitalSpawns(Config cfg)
        {
            string hospitalOverlay = PathConfig.GetPlayerDownHospitalsPath();
            // The overlay array is passed only when the player-down hospitals file exists;
            // otherwise null is passed to the merge.
            string[] overlays = File.Exists(hospitalOverlay) ? new[] { hospitalOverlay } : null;
            Dictionary<string, XmlDocument> merged = ResourceLoader.GetMergedXmls(StringTable.TextSlot9538(), overlays, cfg);
            // Clearing first means a repeated load replaces the list instead of appending to it.
            cfg.PlayerDownHospitals.Clear();
            // Aliases compare case-insensitively across all merged documents, so if two documents
            // define "North" and "NORTH", only the one enumerated first is kept.
            var seenAlias = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, XmlDocument> kv in merged)
            {
                XmlNode hr = kv.Value.SelectSingleNode(StringTable.TextSlot9539());
                // A document without the expected root node is logged by its key and skipped
                // rather than failing the whole load.
                if (hr == null)
                {
                    DebugUtils.Log(cfg, StringTable.TextSlot9540() + kv.Key + StringTable.TextSlot9541());
                    continue;
                }

                foreach (XmlNode hn in hr.SelectNodes(StringTable.TextSlot2673()))
                {
                    string alias = Animations.XmlAttributeReader.ReadString(hn, StringTable.TextSlot8011(), StringTable.TextSlot864()).Trim();
                    // Coordinates default to NaN, so an entry missing X, Y or Z fails the finite
                    // check below; heading defaults to 0 and may be omitted, but a non-finite
                    // heading is still rejected.
                    float hx = Animations.XmlAttributeReader.ReadFloat(hn, StringTable.TextSlot5006(), float.NaN);
                    float hy = Animations.XmlAttributeReader.ReadFloat(hn, StringTable.TextSlot5922(), float.NaN);
                    float hz = Animations.XmlAttributeReader.ReadFloat(hn, StringTable.TextSlot5923(), float.NaN);
                    float hhd = Animations.XmlAttributeReader.ReadFloat(hn, StringTable.TextSlot4960(), 0f);
                    if (alias.Length == 0 || float.IsNaN(hx) || float.IsInfinity(hx) || float.IsNaN(hy) || float.IsInfinity(hy) || float.IsNaN(hz) || float.IsInfinity(hz) || float.IsNaN(hhd) || float.IsInfinity(hhd))
                    {
                        DebugUtils.Log(cfg, StringTable.TextSlot9540() + kv.Key + StringTable.TextSlot9542());
                        continue;
                    }

                    // HashSet.Add returns false for an alias already seen, which is how later
                    // duplicates are skipped and logged.
                    if (!seenAlias.Add(alias))
                    {
                        DebugUtils.Log(cfg, StringTable.TextSlot9540() + kv.Key + StringTable.TextSlot9543() + alias + StringTable.TextSlot748());
                        continue;
                    }

                    cfg.PlayerDownHospitals.Add(new HospitalSpawnDefinition { Alias = alias, X = hx, Y = hy, Z = hz, Heading = hhd });
                }
            }

            DebugUtils.Log(cfg, string.Format(StringTable.TextSlot9544(), cfg.PlayerDownHospitals.Count));
        }

        private static void LoadGeneralConfig(Config config)
        {
            Animations.ConfigLoader.LoadConfig(config);
        }

        /// <summary>
        /// Writes one boolean key, then reloads the file from disk to read it back, logging the
        /// new, previous and read-back values with the path; both reads default to true when the
        /// key is absent. cfg is optional and only passed to the logger.
        /// </summary>
        public static void SaveIniFlagWithLog(bool value, Config cfg = null)
        {
            string iniPath = PathConfig.GetIniPath();
            var scriptSettings = ScriptSettings.Load(iniPath);
            bool previousValue = scriptSettings.GetValue<bool>(StringTable.TextSlot3659(), StringTable.TextSlot3693(), true);
            scriptSettings.SetValue<bool>(StringTable.TextSlot3659(), StringTable.TextSlot3693(), value);
            scriptSettings.Save();
            bool readBackValue = ScriptSettings.Load(iniPath).GetValue<bool>(StringTable.TextSlot3659(), StringTable.TextSlot3693(), true);
            DebugUtils.Log(cfg, string.Format(StringTable.TextSlot9545(), value, previousValue, readBackValue, iniPath));
        }

        public static void SaveMainFlag(bool value)
        {
            // Like the other single-flag savers, this loads the current INI before setting one
            // key, so keys not touched here are saved back as they were read.
            var scriptSettings = ScriptSettings.Load(PathConfig.GetIniPath());
            scriptSettings.SetValue<bool>(StringTable.TextSlot3715(), StringTable.TextSlot3722(), value);
            scriptSettings.Save();
        }

        public static void SaveMilitaryPatrolsEnabled(bool value)
        {
            var scriptSettings = ScriptSettings.Load(PathConfig.GetIniPath());
            scriptSettings.SetValue<bool>(StringTable.TextSlot3670(), StringTable.TextSlot3679(), value);
            scriptSettings.Save();
        }

        public static void SaveMilitarySubFlag(bool value)
        {
            var scriptSettings = ScriptSettings.Load(PathConfig.GetIniPath());
            scriptSettings.SetValue<bool>(StringTable.TextSlot3670(), StringTable.TextSlot3680(), value);
            scriptSettings.Save();
        }

        /// <summary>
        /// Forwards to SaveMilitaryPatrolsEnabled, so both methods write the same INI key.
        /// </summary>
        [Obsolete("Use SaveMilitaryPatrolsEnabled instead")]
        public static void SaveTerroristPatrolsEnabled(bool value) => SaveMilitaryPatrolsEnabled(value);

        public static void SavePatrolAltFlag(bool value)
        {
            var scriptSettings = ScriptSettings.Load(PathConfig.GetIniPath());
            scriptSettings.SetValue<bool>(StringTable.TextSlot3670(), StringTable.TextSlot3672(), value);
            scriptSettings.Save();
        }

        /// <summary>
        /// Persists the menu-editable display and messaging options from cfg; a null cfg writes
        /// nothing. The INI write and the territory write sit in separate try blocks, so a failure
        /// in the first is logged and the territory file is still attempted.
        /// </summary>
        public static void SaveGeneralSettings(Config cfg)
        {
            if (cfg == null)
            {
                return;
            }

            try
            {
                var scriptSettings = ScriptSettings.Load(PathConfig.GetIniPath());
                scriptSettings.SetValue<string>(StringTable.TextSlot3659(), StringTable.TextSlot2850(), cfg.Language);
                scriptSettings.SetValue<bool>(StringTable.TextSlot3659(), StringTable.TextSlot3699(), cfg.StreetCashHudEnabled);
                scriptSettings.SetValue<bool>(StringTable.TextSlot3659(), StringTable.TextSlot3700(), cfg.StreetCashFactionTreasuryEnabled);
                scriptSettings.SetValue<bool>(StringTable.TextSlot3659(), StringTable.TextSlot3701(), cfg.HelpTextEnabled);
                scriptSettings.SetValue<bool>(StringTable.TextSlot3659(), StringTable.TextSlot3702(), cfg.RpMessagesEnabled);
                scriptSettings.SetValue<bool>(StringTable.TextSlot3659(), StringTable.TextSlot3695(), cfg.ShowInteractionBlips);
                scriptSettings.SetValue<bool>(StringTable.TextSlot3659(), StringTable.TextSlot3697(), cfg.ShowGameplayBlips);
                scriptSettings.SetValue<bool>(StringTable.TextSlot3732(), StringTable.TextSlot3733(), cfg.PlayerCommandBlipsEnabled);
                scriptSettings.SetValue<bool>(StringTable.TextSlot3732(), StringTable.TextSlot3734(), cfg.PlayerCommandDestinationBlipEnabled);
                scriptSettings.SetValue<bool>(StringTable.TextSlot3732(), StringTable.TextSlot3735(), cfg.PlayerCommandHudEnabled);
                scriptSettings.SetValue<bool>(StringTable.TextSlot3728(), StringTable.TextSlot3729(), cfg.PhoneRideAlongPickupBlipEnabled);
                scriptSettings.SetValue<bool>(StringTable.TextSlot3728(), StringTable.TextSlot3730(), cfg.PhoneDriveByTargetBlipEnabled);
                scriptSettings.SetValue<bool>(StringTable.TextSlot3745(), StringTable.TextSlot2222(), cfg.FactionSmsEnabled);
                scriptSettings.Save();
            }
            catch (Exception ex)
            {
                DebugUtils.Log(cfg, StringTable.TextSlot9546() + ex.GetType().Name + StringTable.TextSlot763() + ex.Message);
            }

            // Mirrors LoadConfig: the territory file is written only while the restriction gate is
            // active, and only if Territory has not been set to null.
            if (Animations.RestrictionGate.IsRestrictionActive() && cfg.Territory != null)
            {
                try
                {
                    var terrSettings = ScriptSettings.Load(PathConfig.GetTerritoryConfigPath());
                    terrSettings.SetValue<bool>(StringTable.TextSlot2013(), StringTable.TextSlot9547(), cfg.Territory.ShowTerritoryBlips);
                    terrSettings.Save();
                }
                catch (Exception ex)
                {
                    DebugUtils.Log(cfg, StringTable.TextSlot9548() + ex.GetType().Name + StringTable.TextSlot763() + ex.Message);
                }
            }
        }

        internal static bool IsDisabledStub(bool value) => false;

        private static void LoadInteractions(Config cfg)
        {
            Animations.InteractionLoader.LoadInteractions(cfg);
        }

        /// <summary>
        /// Loads gang profiles from the given directories into cfg, then registers each profile's
        /// voice pool for the ped model hashes listed in its Models and SpawnModels; profiles with
        /// a null or empty voice pool are skipped.
        /// </summary>
        public static void ApplyGangVoicePools(
            IEnumerable<string> paths,
            Config cfg)
        {
            Animations.GangProfileLoader.LoadGangProfiles(paths, cfg);
            if (cfg?.GangLoadouts == null)
            {
                return;
            }

            foreach (GangProfile gp in cfg.GangLoadouts.Values)
            {
                if (gp == null || gp.VoicePool == null || gp.VoicePool.Count == 0)
                {
                    continue;
                }

                // A set, so a model named in both Models and SpawnModels is registered once; a
                // ParseHash result of 0 is treated as unparseable and left out.
                var targetHashes = new HashSet<int>();
                foreach (string model in gp.Models)
                {
                    int h = Support.PedLookup.ParseHash(model);
                    if (h != 0)
                    {
                        targetHashes.Add(h);
                    }
                }

                foreach (string model in gp.SpawnModels)
                {
                    int h = Support.PedLookup.ParseHash(model);
                    if (h != 0)
                    {
                        targetHashes.Add(h);
                    }
                }

                // When no model parsed, SetVoiceLines is not called for this profile.
                if (targetHashes.Count == 0)
                {
                    continue;
                }

                Support.PedSpeech.SetVoiceLines(targetHashes, gp.VoicePool);
                DebugUtils.Log(
                    cfg,
                    StringTable.TextSlot9549() + gp.RefName + StringTable.TextSlot9550() + string.Join(StringTable.TextSlot153(), (IEnumerable<string>)gp.VoicePool) +
                    StringTable.TextSlot51() + string.Format(StringTable.TextSlot9551(), (object)targetHashes.Count));
            }
        }

        public static void ApplySpeechBanksFromPath(string path, Config cfg)
        {
            Animations.SpeechBankLoader.LoadSpeechBanks(path, cfg);
        }

        internal static bool ShouldSkipExperimentalEntry(
            Config cfg,
            XmlNode node,
            bool placementExperimentalXml,
            string entryKind,
            string identityName)
        {
            // A null cfg or enabled experimental features never skip an entry.
            if (cfg == null || cfg.ExperimentalFeatures)
            {
                return false;
            }

            // With experimental features off, an entry is dropped when the caller marks the whole
            // placement XML as experimental or when the node's own flag attribute is true; a
            // missing attribute counts as false. Example: placementExperimentalXml false and
            // attribute absent returns false and keeps the entry; the same node with the attribute
            // true is logged and returns true.
            if (!placementExperimentalXml && !Animations.XmlAttributeReader.ReadBool(node, StringTable.TextSlot3553(), false))
            {
                return false;
            }

            DebugUtils.Log(
                cfg,
                StringTable.TextSlot3759() + entryKind + StringTable.TextSlot9552() + identityName + StringTable.TextSlot9553());
            return true;
        }
    }
}
