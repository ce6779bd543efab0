/*
 * Fills a shared Config object from the mod's INI file, or applies a small set of standalone
 * defaults when that file is absent. When the file exists, LoadConfig reads each setting through
 * ScriptSettings, clamps numeric values into ranges and passes strings through helper parsers for
 * keys, controls, gang lists, group types and string lists. Many reads use the Config's current
 * value as their default, so anything already set on the object survives a missing key.
 * Per-character affiliations are read after the player-wide group type, which they fall back on,
 * and one value is read by a separate line-by-line scan of the same file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.PhoneSettings;
using GTA;
using GTA.UI;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using Keys = System.Windows.Forms.Keys;

namespace Animations
{
    internal static class ConfigLoader
    {
        /// <summary>
        /// Call with the Config to fill; the INI path comes from PathConfig, and whether that file
        /// exists decides which branch runs.
        /// </summary>
        public static void LoadConfig(Config modSettings)
        {
            string inifile = PathConfig.GetIniPath();

            // Without the file, only the twelve fields below are assigned, and every other field
            // keeps the value the Config instance already had.
            if (!File.Exists(inifile))
            {
                Notification.PostTicker("Interact-V: no Interact_V.ini found — a template will be created on next F9. Standalone defaults applied.", true, true);

                // Some of these values differ from the INI defaults further down:
                // PlayerInvolvement and ShowGameplayBlips are true here but default to false when
                // read from the file.
                modSettings.MaxInteractions = 1;
                modSettings.PlayerInvolvement = true;
                modSettings.PlayerDiveEnabled = true;
                modSettings.PlayerInvolvementDist = 15f;
                modSettings.PlayerInsultSpeechBank = "GENERIC_INSULT_MINOR";
                modSettings.PlayerGroupType = "gang";
                modSettings.PlayerGangAffiliations = new List<GangId> { GangId.Family };
                modSettings.ShowGameplayBlips = true;
                modSettings.EnableLogs = false;
                modSettings.DisableDuringMissions = true;
                modSettings.SuppressRandomEventsDuringActivity = true;
                modSettings.ModEnabled = true;
            }
            else
            {
                // ScriptSettings.GetValue returns the supplied default when the key is absent, so
                // every read below has a fallback.
                ScriptSettings config = ScriptSettings.Load(inifile);
                modSettings.MaxInteractions                = config.GetValue("PLAYER_PROFILE", "MaxParallel", 1);
                // The default is the value already on modSettings, so an absent key keeps it, and
                // Math.Max sets a floor, e.g. MaxConcurrentCombatArrests=0 becomes 1; the next two
                // lines work the same way with floors of 2 and 1.
                modSettings.MaxParallelCombatArrests       = Math.Max(1, config.GetValue("PLAYER_PROFILE", "MaxConcurrentCombatArrests", modSettings.MaxParallelCombatArrests));
                modSettings.CombatArrestMaxNearbyFighters  = Math.Max(2, config.GetValue("PLAYER_PROFILE", "CombatArrestMaxNearbyFighters", modSettings.CombatArrestMaxNearbyFighters));
                modSettings.ArrestReinforceCount           = Math.Max(1, config.GetValue("PLAYER_PROFILE", "ArrestReinforceCount", modSettings.ArrestReinforceCount));
                // A radius below 10 is raised to 10, e.g. 4 becomes 10; an absent key gives 100.
                modSettings.PedScanRadius                  = Math.Max(10f, config.GetValue("PLAYER_PROFILE", "ScanRadius", 100f));
                modSettings.ReduceTrafficDuringBeefs       = config.GetValue("BEEFS", "ReduceTrafficDuringBeefs", true);
                // Clamped to 0..100: 150 becomes 100 and -20 becomes 0.
                modSettings.BeefTrafficReductionPercent    = Math.Min(100f, Math.Max(0f, config.GetValue("BEEFS", "BeefTrafficReductionPercent", 50f)));
                modSettings.ArrestAreaBlock                = config.GetValue("BEEFS", "ArrestAreaBlock", true);
                modSettings.ArrestAreaBlockRadius          = Math.Max(5f, config.GetValue("BEEFS", "ArrestAreaBlockRadius", 25f));
                modSettings.PlayerInvolvement              = config.GetValue("PLAYER_INTERACTIONS", "PlayerInvolvement", false);
                modSettings.PlayerDiveEnabled              = config.GetValue("PLAYER_INTERACTIONS", "PlayerDiveEnabled", true);
                modSettings.PlayerInvolvementDist          = config.GetValue("PLAYER_INTERACTIONS", "PlayerInvolvementInitialDist", 15f);
                modSettings.PlayerInsultTension            = Math.Max(0f, config.GetValue("PLAYER_INTERACTIONS", "PlayerInsultTension", 2f));
                // Trimmed before splitting; an empty value ends up as an empty array rather than
                // null.
                string playerInsultSpeechesRaw             = config.GetValue("PLAYER_INTERACTIONS", "PlayerInsultSpeeches", "").Trim();
                // Splitting drops empty pieces and the Where drops whitespace-only ones, e.g. ' a,
                // ,b ' trims to 'a, ,b', splits into 'a', ' ', 'b' and gives ['a','b'].
                modSettings.PlayerInsultSpeeches           = playerInsultSpeechesRaw
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0)
                    .ToArray();
                modSettings.PlayerInsultSpeechBank         = config.GetValue("PLAYER_INTERACTIONS", "PlayerInsultSpeechBank", "GENERIC_INSULT_MINOR").Trim();
                modSettings.DownedWritheEnabled            = config.GetValue("PLAYER_INTERACTIONS", "DownedWritheEnabled", true);
                // This value is used only as the default for MilitaryPatrolEnabled, so a file that
                // sets just PlayerFactionOffendsPolice still controls patrols.
                bool legacyPlayerFactionOffendsPolice      = config.GetValue("PLAYER_INTERACTIONS", "PlayerFactionOffendsPolice", true);
                modSettings.MilitaryPatrolsEnabled         = config.GetValue("PLAYER_INTERACTIONS", "MilitaryPatrolEnabled", legacyPlayerFactionOffendsPolice);
                modSettings.MilitaryAttacksEnabled         = config.GetValue("PLAYER_INTERACTIONS", "MilitaryAttacksEnabled", true);
                modSettings.RobberyVendorActorEnabled      = config.GetValue("PLAYER_INTERACTIONS", "RobberyVendorActorEnabled", true);
                // Distances have floors: both maximum distances are at least 1 and the minimum
                // distance is at least 0.
                modSettings.EventPlayerMaxDistFoot         = Math.Max(1f, config.GetValue("ENGINE_EVENTS", "PlayerMaxDist", 180f));
                modSettings.EventPlayerMaxDistVehicle      = Math.Max(1f, config.GetValue("ENGINE_EVENTS", "PlayerMaxDistVehicle", 300f));
                modSettings.EventMinDistFromPlayer         = Math.Max(0f, config.GetValue("ENGINE_EVENTS", "MinDistFromPlayer", 25f));
                // Must be assigned before LoadCharacterAffiliations, which uses it when a
                // character section has no GroupType.
                modSettings.PlayerGroupType                = NormalizeGroupType(config.GetValue("PLAYER_PROFILE", "PlayerGroupType", "gang"));
                string playerGang                          = config.GetValue("PLAYER_PROFILE", "PlayerGangAffiliations", "None");
                // The comparison with "None" is exact and case-sensitive; when it matches, the
                // list falls back to Family and PlayerAffiliationExplicit records that no list was
                // given.
                bool explicitPlayerAffiliation             = playerGang != "None";
                modSettings.PlayerGangAffiliations         = ParsePlayerGangs(explicitPlayerAffiliation ? playerGang : "Family");
                modSettings.PlayerAffiliationExplicit      = explicitPlayerAffiliation;
                // Rebuilds the per-character map; it has to run after PlayerGroupType is set, for
                // the fallback described above.
                LoadCharacterAffiliations(config, modSettings);
                modSettings.PlayerGangChangeRespawnAtSamePosition = config.GetValue("PLAYER_PROFILE", "PlayerGangChangeRespawnAtSamePosition", false);
                modSettings.PlayerLoadoutOnFactionChange   = config.GetValue("PLAYER_PROFILE", "PlayerLoadoutOnFactionChange", false);
                modSettings.DisableDuringMissions          = config.GetValue("PLAYER_PROFILE", "DisableDuringMissions", true);
                modSettings.SuppressRandomEventsDuringActivity = config.GetValue("PLAYER_PROFILE", "SuppressRandomEventsDuringActivity", true);
                modSettings.ModEnabled                     = config.GetValue("PLAYER_PROFILE", "Enabled", true);
                modSettings.RequirePlayerLos               = config.GetValue("PLAYER_PROFILE", "RequirePlayerLoS", false);
                // The inner read supplies the default, so ShowMapBlips applies only when
                // ShowInteractionBlips is absent; the next line pairs ShowSpecialBlips with
                // ShowGameplayBlips the same way.
                modSettings.ShowInteractionBlips           = config.GetValue("PLAYER_PROFILE", "ShowInteractionBlips", config.GetValue("PLAYER_PROFILE", "ShowMapBlips", true));
                modSettings.ShowGameplayBlips              = config.GetValue("PLAYER_PROFILE", "ShowGameplayBlips", config.GetValue("PLAYER_PROFILE", "ShowSpecialBlips", false));
                modSettings.StreetCashHudEnabled           = config.GetValue("PLAYER_PROFILE", "StreetCashHudEnabled", true);
                modSettings.StreetCashFactionTreasuryEnabled = config.GetValue("PLAYER_PROFILE", "StreetCashFactionTreasuryEnabled", true);
                modSettings.HelpTextEnabled                = config.GetValue("PLAYER_PROFILE", "HelpTextEnabled", true);
                modSettings.RpMessagesEnabled              = config.GetValue("PLAYER_PROFILE", "RpMessagesEnabled", true);
                modSettings.EnableLogs                     = config.GetValue("PLAYER_PROFILE", "EnableLogs", false);
                modSettings.BugReportEnabled               = config.GetValue("BUGREPORT", "Enabled", true);
                // Read with the raw line scanner instead of ScriptSettings; a missing section, a
                // missing key or a read error gives an empty string.
                modSettings.BugReportWebhookUrl            = ReadBugReportIniString(inifile, "BUGREPORT", "WebhookURL").Trim();
                // An unparseable value gives F5 from ParseMenuKey, not the F9 default passed here.
                modSettings.BugReportKey                   = ParseMenuKey(config.GetValue("BUGREPORT", "Key", "F9"));
                DebugUtils.Log(modSettings, $"Config.Load: ModEnabled={modSettings.ModEnabled}, iniPath={inifile}");
                // The stored flag is whatever ConfigPersistence.IsDisabledStub returns for the INI
                // value, not the raw value itself.
                modSettings.DeveloperMode                  = ConfigPersistence.IsDisabledStub(config.GetValue("PLAYER_PROFILE", "DeveloperMode", false));
                modSettings.Language                       = LocalizationUtils.Normalize(config.GetValue("PLAYER_PROFILE", "Language", LocalizationUtils.DefaultLanguage));
                modSettings.NotifyEditionOnLoad            = config.GetValue("PLAYER_PROFILE", "NotifyEditionOnLoad", true);
                modSettings.MenuKey                        = ParseMenuKey(config.GetValue("PLAYER_PROFILE", "MenuKey", "F5"));
                modSettings.AutoClearCorpses = config.GetValue("PLAYER_PROFILE", "AutoClearCorpses", true);
                modSettings.PlayerDownEnabled              = config.GetValue("PLAYER_DOWN", "Enabled", true);
                modSettings.EnableTerritory                = config.GetValue("GANG_BEHAVIOUR", "EnableTerritory", true);
                modSettings.PoliceCombatDisarm             = config.GetValue("GANG_BEHAVIOUR", "PoliceCombatDisarm", false);
                modSettings.GangWeaponSwap                 = config.GetValue("GANG_BEHAVIOUR", "GangWeaponSwap", false);
                modSettings.GangAmbientWeaponPickup        = config.GetValue("GANG_BEHAVIOUR", "GangAmbientWeaponPickup", false);
                modSettings.CopWeaponOffence               = config.GetValue("GANG_BEHAVIOUR", "CopWeaponOffence", false);
                modSettings.ExperimentalFeatures           = config.GetValue("GANG_BEHAVIOUR", "EnableExperimentalFeatures", false);
                modSettings.EnableFactionEconomy           = config.GetValue("GANG_BEHAVIOUR", "EnableFactionEconomy", false);
                modSettings.EnableStreetRanks              = config.GetValue("GANG_BEHAVIOUR", "EnableStreetRanks", false);
                modSettings.ConfrontOnFleeEnabled          = config.GetValue("GANG_BEHAVIOUR", "ConfrontOnFleeEnabled", false);
                // Percent chances are clamped to 0..100, e.g. 140 becomes 100; the next line does
                // the same.
                modSettings.BystanderCopCallChance         = Math.Max(0, Math.Min(100, config.GetValue("GANG_BEHAVIOUR", "BystanderCopCallChance", 25)));
                modSettings.GangReinforceChance            = Math.Max(0, Math.Min(100, config.GetValue("GANG_BEHAVIOUR", "GangReinforceChance", 30)));
                modSettings.PhoneReinforceEnabled               = config.GetValue("PHONE", "Enabled", true);
                modSettings.PhoneRideAlongPickupBlipEnabled     = config.GetValue("PHONE", "RideAlongPickupBlipEnabled", true);
                modSettings.PhoneDriveByTargetBlipEnabled       = config.GetValue("PHONE", "DriveByTargetBlipEnabled", true);
                modSettings.PhoneDriveByTargetBlipFlashes       = config.GetValue("PHONE", "DriveByTargetBlipFlashes", true);
                // The command feature defaults to off, while its sub-options below default to on.
                modSettings.PlayerCommandEnabled = config.GetValue("PLAYER_COMMAND", "Enabled", false);
                modSettings.PlayerCommandBlipsEnabled = config.GetValue("PLAYER_COMMAND", "BlipsEnabled", true);
                modSettings.PlayerCommandDestinationBlipEnabled = config.GetValue("PLAYER_COMMAND", "DestinationBlipEnabled", true);
                modSettings.PlayerCommandHudEnabled = config.GetValue("PLAYER_COMMAND", "HudEnabled", true);
                modSettings.PlayerCommandInteractIndicators = config.GetValue("PLAYER_COMMAND", "InteractIndicatorsEnabled", true);
                modSettings.PlayerCommandDefaultEngagementMode = config.GetValue("PLAYER_COMMAND", "DefaultEngagementMode", "tactical").Trim();
                // The default string is the current scenario array joined with ', ', and
                // ParseStringList returns that same array when the value leaves no usable entries.
                modSettings.PlayerCommandIdleScenarios = ParseStringList(config.GetValue("PLAYER_COMMAND", "IdleScenarios", string.Join(", ", modSettings.PlayerCommandIdleScenarios)), modSettings.PlayerCommandIdleScenarios);
                modSettings.PlayerCommandRecruitControl = config.GetValue("PLAYER_COMMAND", "RecruitControl", "Control175").Trim();
                // TryParseControl writes the field directly through out; on failure Enum.TryParse
                // leaves it at the enum's default value, which is why the fallback below assigns
                // PhoneRight again.
                if (!TryParseControl(modSettings.PlayerCommandRecruitControl, out modSettings.PlayerCommandRecruitControlParsed))
                {
                    modSettings.PlayerCommandRecruitControlParsed = Control.PhoneRight;
                    DebugUtils.Log(modSettings, "Invalid [PLAYER_COMMAND] RecruitControl (use e.g. Control510 or F175): " + modSettings.PlayerCommandRecruitControl + " — using Control175");
                }
                // A negative cost becomes 0; an absent key keeps the existing value.
                modSettings.SquadRecruitCostPerMember = Math.Max(0, config.GetValue("PLAYER_COMMAND", "SquadRecruitCostPerMember", modSettings.SquadRecruitCostPerMember));
                modSettings.FactionSmsEnabled = config.GetValue("FACTION_NEWS", "Enabled", true);
                modSettings.FactionIntelAbortEnabled = config.GetValue("FACTION_NEWS", "EnableIntelToSmsAbort", true);
                // A negative batch window becomes 0; the default is 8000 ms.
                modSettings.FactionSmsTerritoryBatchWindowMs = Math.Max(0, config.GetValue("FACTION_NEWS", "TerritoryFlipBatchWindowMs", 8000));
                modSettings.ElevenLabsApiKey               = config.GetValue("VOICE", "ApiKey", "");
                modSettings.ElevenLabsModelId              = config.GetValue("VOICE", "ModelId", "eleven_multilingual_v2");
                modSettings.ElevenLabsDefaultVoiceId       = config.GetValue("VOICE", "DefaultVoiceId", "");
                // Both voice tuning values are clamped to 0..1, e.g. 1.3 becomes 1 and -0.2
                // becomes 0.
                modSettings.ElevenLabsStability            = Math.Max(0f, Math.Min(1f, config.GetValue("VOICE", "Stability", 0.5f)));
                modSettings.ElevenLabsSimilarityBoost      = Math.Max(0f, Math.Min(1f, config.GetValue("VOICE", "SimilarityBoost", 0.75f)));
                // Read from its own section, separate from the other voice keys above.
                modSettings.Mp3SpeechEnabled               = config.GetValue("ELEVENLABS", "Mp3SpeechEnabled", true);
            }
        }

        /// <summary>
        /// Parses the trimmed text as a Keys name, ignoring case; blank input, an unknown name or
        /// Keys.None all return F5, and Enum.TryParse also accepts a numeric string.
        /// </summary>
        private static Keys ParseMenuKey(string raw)
        {
            if (!string.IsNullOrWhiteSpace(raw) && Enum.TryParse(raw.Trim(), true, out Keys key) && key != Keys.None)
                return key;
            return Keys.F5;
        }

        /// <summary>
        /// Returns the value of the first matching key in the named section, comparing both names
        /// without regard to case.
        /// </summary>
        private static string ReadBugReportIniString(string inifile, string section, string key)
        {
            try
            {
                // Stays null until the first header, so key lines above any header never match.
                string currentSection = null;
                foreach (string rawLine in File.ReadAllLines(inifile))
                {
                    string line = rawLine.Trim();
                    // Skips blank lines and lines starting with # or ;.
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)
                        || line.StartsWith(";", StringComparison.Ordinal))
                        continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]"))
                    {
                        // A header such as '[ BUGREPORT ]' gives 'BUGREPORT' after the inner trim.
                        currentSection = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    if (!string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase))
                        continue;

                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' (index -1) and lines with an empty key (index 0).
                    if (eq <= 0)
                        continue;
                    string k = line.Substring(0, eq).Trim();
                    if (!string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Everything after the first '=' is kept, so a value may itself contain '=';
                    // surrounding quotes are stripped, e.g. Key = "a=b" returns a=b.
                    return line.Substring(eq + 1).Trim().Trim('"');
                }
            }
            catch (Exception)
            {
                // fall through
            }
            // Reached when the key is not found or when reading throws.
            return "";
        }

        /// <summary>
        /// Turns a comma-separated gang list into distinct GangIds in input order; empty input, or
        /// input with no usable piece, gives [Family].
        /// </summary>
        private static List<GangId> ParsePlayerGangs(string value)
        {
            List<GangId> result = new List<GangId>();
            HashSet<GangId> seen = new HashSet<GangId>();
            if (string.IsNullOrWhiteSpace(value))
            {
                result.Add(GangId.Family);
                return result;
            }

            // For example, 'Ballas, vagos, BALLAS' gives [Ballas, Vagos]: both Ballas spellings
            // map to GangId.Ballas, and the HashSet rejects the second.
            foreach (string piece in value.Split(','))
            {
                if (TryParseGangId(piece, out GangId gang) && seen.Add(gang))
                    result.Add(gang);
            }

            // TryParseGangId accepts any non-blank piece, so this fallback applies only when every
            // piece is blank, e.g. ', ,'.
            if (result.Count == 0)
                result.Add(GangId.Family);

            return result;
        }

        /// <summary>
        /// Returns fallback for blank input or when no entry remains; otherwise it returns the
        /// trimmed entries with duplicates removed regardless of case, keeping the first spelling,
        /// e.g. 'Sit, sit ,Lean' gives ['Sit','Lean'].
        /// </summary>
        private static string[] ParseStringList(string value, string[] fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;

            string[] parsed = value
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            return parsed.Length == 0 ? fallback : parsed;
        }

        /// <summary>
        /// Known names map to predefined ids regardless of case; any other non-blank text becomes a
        /// new GangId built from the trimmed text, so only blank input returns false.
        /// </summary>
        private static bool TryParseGangId(string value, out GangId gang)
        {
            gang = GangId.None;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            switch (value.Trim().ToLowerInvariant())
            {
                case "family":
                case "families":
                    gang = GangId.Family;
                    return true;
                case "ballas":
                    gang = GangId.Ballas;
                    return true;
                case "vagos":
                    gang = GangId.Vagos;
                    return true;
                case "salva":
                    gang = GangId.Salva;
                    return true;
                case "lost":
                    gang = GangId.Lost;
                    return true;
                case "korean":
                    gang = GangId.Korean;
                    return true;
                case "armenian":
                    gang = GangId.Armenian;
                    return true;
                case "cop":
                    gang = GangId.Cop;
                    return true;
                case "commercial":
                    gang = GangId.Commercial;
                    return true;
                case "bum":
                    gang = GangId.Bum;
                    return true;
                case "civil":
                    gang = GangId.Civil;
                    return true;
                default:
                    gang = new GangId(value.Trim());
                    return true;
            }
        }

        /// <summary>
        /// Strips an optional leading 'Control' and every '_Key', maps the aliases Shift and Ctrl,
        /// then parses what remains as a Control name or number, e.g. 'ControlSprint' and 'Shift'
        /// both give Sprint.
        /// </summary>
        private static bool TryParseControl(string value, out Control control)
        {
            control = Control.PhoneRight;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string cleaned = value.Trim();
            if (cleaned.StartsWith("Control", StringComparison.OrdinalIgnoreCase))
                cleaned = cleaned.Substring("Control".Length);
            // Replace is case-sensitive, so '_key' is left in place.
            cleaned = cleaned.Replace("_Key", "");

            if (string.Equals(cleaned, "Shift", StringComparison.OrdinalIgnoreCase))
                cleaned = "Sprint";
            else if (string.Equals(cleaned, "Ctrl", StringComparison.OrdinalIgnoreCase))
                cleaned = "DuckToDive";

            // Numeric text also parses, e.g. 'Control175' is reduced to '175', which Enum.TryParse
            // accepts as a number.
            return Enum.TryParse(cleaned, true, out control);
        }

        private static void LoadCharacterAffiliations(GTA.ScriptSettings inicfg, Config iniconfig)
        {
            // Cleared first, so a later call leaves no entry for a section that no longer sets
            // either key.
            iniconfig.CharacterAffiliations.Clear();
            LoadCharacterAffiliation(inicfg, iniconfig, Protagonist.Franklin, "FRANKLIN_PROFILE");
            LoadCharacterAffiliation(inicfg, iniconfig, Protagonist.Michael, "MICHAEL_PROFILE");
            LoadCharacterAffiliation(inicfg, iniconfig, Protagonist.Trevor, "TREVOR_PROFILE");
            LoadCharacterAffiliation(inicfg, iniconfig, Protagonist.MPMale, "MPMALE_PROFILE");
            LoadCharacterAffiliation(inicfg, iniconfig, Protagonist.MPFemale, "MPFEMALE_PROFILE");
        }

        /// <summary>
        /// Adds an entry only when the section sets GroupType or GangAffiliations; non-gang groups
        /// get an empty list, e.g. GroupType=civil gives civil with [], while
        /// GangAffiliations=Ballas alone under a player group type of gang gives gang with
        /// [Ballas].
        /// </summary>
        private static void LoadCharacterAffiliation(GTA.ScriptSettings inicfg, Config iniconfig,
            Protagonist protagonist, string section)
        {
            string characterGroup = inicfg.GetValue(section, "GroupType", "None");
            string characterGangs = inicfg.GetValue(section, "GangAffiliations", "None");
            bool hasCharacterGroup = characterGroup != "None";
            bool hasCharacterGangs = characterGangs != "None";
            if (!hasCharacterGroup && !hasCharacterGangs)
                return;

            // A section without GroupType inherits the player-wide type, normalized again.
            string groupType = NormalizeGroupType(hasCharacterGroup ? characterGroup : iniconfig.PlayerGroupType);
            List<GangId> affiliations = string.Equals(groupType, "gang", StringComparison.OrdinalIgnoreCase)
                ? ParsePlayerGangs(hasCharacterGangs ? characterGangs : "Family")
                : new List<GangId>();
            iniconfig.CharacterAffiliations[protagonist] = new CharacterAffiliation
            {
                GroupType = groupType,
                Affiliations = affiliations
            };
        }

        /// <summary>
        /// Lower-cases and trims the text, keeping only gang, executive, civil, bum or commercial;
        /// blank or any other text, e.g. 'biker', becomes gang.
        /// </summary>
        private static string NormalizeGroupType(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "gang";

            string normalized = value.Trim().ToLowerInvariant();
            return normalized == "gang" || normalized == "executive" || normalized == "civil"
                || normalized == "bum" || normalized == "commercial"
                ? normalized
                : "gang";
        }
    }
}
