/*
 * Reads a sectioned key=value territory file into a TerritoryConfig, and can write out the
 * built-in default file. LoadConfig starts from a freshly constructed TerritoryConfig and walks
 * the file line by line, tracking the current section. RIVALRY lines go into a list of pairwise
 * seeds; every other line goes through a switch on "SECTION.KEY" that parses the value and floors
 * or caps it. Once the read loop ends, even if it failed partway, one cross-field rule is enforced
 * and a summary is logged. WriteDefaultConfig only creates the file when none exists, so it never
 * overwrites an operator's edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using InteractV.Configuration;

namespace Support
{
    /// <summary>
    /// Parser for the territory ini file.
    ///
    /// Parsing rules:
    ///   - Skips empty lines and comments (#, ;)
    ///   - Trims key/value whitespace
    ///   - Strips trailing inline comments (everything after the first ';')
    ///   - Logs each unknown key once and otherwise ignores it
    ///   - The rivalry section holds pairwise seed values
    ///
    /// All values are clamped to sane ranges so an author typo can't produce
    /// unplayable behavior (e.g. ScanRadius=0).
    /// </summary>
    internal static class TerritoryConfigFile
    {
        /// <summary>
        /// Parses the given path. Missing file returns defaults.
        /// </summary>
        public static TerritoryConfig LoadConfig(string path, Action<string> log)
        {
            // Starts from whatever the TerritoryConfig constructor sets; each recognised key that
            // parses overwrites one field, so absent or unparsable keys keep that starting value.
            var c = new TerritoryConfig();
            // A missing file returns right away, skipping the cross-field guard and the summary
            // log further down.
            if (!File.Exists(path))
            {
                log($"[TERRITORY] {path} not found - using defaults.");
                return c;
            }

            // Holds only "SECTION.KEY" strings that reached the default branch, so its final count
            // is the number of distinct unknown keys.
            var seenKeys = new System.Collections.Generic.HashSet<string>();

            // An exception inside the loop, such as an I/O failure reading the file, ends parsing;
            // fields already set keep their values and the method still returns the config.
            try
            {
                // The current section; it changes only when a bracketed header line is read.
                string section = "Settings";
                foreach (var raw in File.ReadAllLines(path))
                {
                    // The whole line is trimmed first, so indented headers and comment lines are
                    // still recognised.
                    string trimmed = raw.Trim();
                    if (string.IsNullOrEmpty(trimmed)) continue;
                    if (trimmed.StartsWith("#") || trimmed.StartsWith(";")) continue;

                    // A header needs both brackets; "[Rivalry" with no closing bracket is not a
                    // header and falls through to the key=value handling below.
                    if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                    {
                        // The inner text is trimmed and upper-cased, so "[ rivalry ]" becomes
                        // "RIVALRY" and header matching ignores case and padding.
                        section = trimmed.Substring(1, trimmed.Length - 2).Trim().ToUpperInvariant();
                        continue;
                    }

                    // Only the first '=' splits the line, so "A=B=C" gives key "A" and value
                    // "B=C".
                    int eq = trimmed.IndexOf('=');
                    // Lines without '=' are dropped silently, without the unknown-key log.
                    if (eq < 0) continue;

                    // Keys are upper-cased so matching ignores case; the value keeps its original
                    // case.
                    string key   = trimmed.Substring(0, eq).Trim().ToUpperInvariant();
                    string value = trimmed.Substring(eq + 1).Trim();
                    // Strip trailing inline comment after a ';'.
                    int semi = value.IndexOf(';');
                    // The cut happens before any parsing and in every section: "12 ; seed" leaves
                    // "12" for TryParse.
                    if (semi >= 0) value = value.Substring(0, semi).Trim();

                    // RIVALRY lines never reach the switch and are never logged as unknown, even
                    // when malformed.
                    if (section == "RIVALRY")
                    {
                        // Keys look like "GANG_A-GANG_B".
                        var parts = key.Split('-');
                        // Exactly one '-' is required: "a-b=-10" adds ("A", "B", -10) with
                        // upper-cased names. "A-B-C" or a non-integer value is dropped silently,
                        // and repeated pairs are appended as separate entries.
                        if (parts.Length == 2 && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seed))
                            c.RivalryDefaults.Add((parts[0], parts[1], seed));
                        continue;
                    }

                    // The switch key joins section and key, so a known key placed under any other
                    // section header matches no case and lands in default.
                    switch (section + "." + key)
                    {
                        // Each float case parses with the invariant culture and then floors the
                        // value; an unparsable value leaves the field unchanged. Example:
                        // MaxFireDistance=30 gives Math.Max(50, 30) = 50.
                        case "SETTINGS.MAXFIREDISTANCE":
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float mfd))
                                c.MaxFireDistance = Math.Max(50f, mfd);
                            break;
                        case "SETTINGS.PEDSKIPDISTANCE":
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float psd))
                                c.PedSkipDistance = Math.Max(0f, psd);
                            break;
                        case "SETTINGS.SCANRADIUS":
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float sr))
                                c.ScanRadius = Math.Max(20f, sr);
                            break;
                        case "SETTINGS.CLUSTERRADIUS":
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float cr))
                                c.ClusterRadius = Math.Max(5f, cr);
                            break;
                        case "SETTINGS.MINCLUSTERSIZE":
                            // A value of 0 or below becomes 1.
                            if (int.TryParse(value, out int mcs))
                                c.MinClusterSize = Math.Max(1, mcs);
                            break;
                        case "SETTINGS.SPOTCLAIMRADIUS":
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float scr))
                                c.SpotClaimRadius = Math.Max(0f, scr);
                            break;
                        case "SETTINGS.MAXSPOTPOSITIONS":
                            if (int.TryParse(value, out int msp))
                                c.MaxSpotPositions = Math.Max(1, msp);
                            break;
                        case "SETTINGS.SPOTMATCHRADIUS":
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float smr))
                                c.SpotMatchRadius = Math.Max(10f, smr);
                            break;
                        // Configured in whole seconds and stored in milliseconds: 3 gives 3000,
                        // which is raised to the 5000 floor, while 12 gives 12000.
                        case "SETTINGS.SCANCOOLDOWN":
                            if (int.TryParse(value, out int sc))
                                c.ScanCooldownMs = Math.Max(5000, sc * 1000);
                            break;
                        case "SETTINGS.REPLACEMENTINTERVAL":
                            // Fractional seconds are allowed here: 0.75 gives 750 ms, while 0.1
                            // gives 100 ms, which is raised to 250. The cast truncates, so 0.2509
                            // gives 250.
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float ri))
                                c.ReplacementIntervalMs = Math.Max(250, (int)(ri * 1000f));
                            break;
                        case "SETTINGS.REPLACEMENTPOSTFLIPDELAY":
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float pfd))
                                c.ReplacementPostFlipDelayMs = Math.Max(0, (int)(pfd * 1000f));
                            break;
                        case "SETTINGS.FLIPGAPTHRESHOLD":
                            if (int.TryParse(value, out int fgt))
                                c.FlipGapThreshold = Math.Max(1, fgt);
                            break;
                        // bool.TryParse accepts "true" or "false" in any letter case; anything
                        // else, such as "1" or "yes", leaves the field unchanged.
                        case "SETTINGS.SHOWTERRITORYBLIPS":
                            if (bool.TryParse(value, out bool stb))
                                c.ShowTerritoryBlips = stb;
                            break;
                        // Zero is the lowest accepted value; -3 becomes 0.
                        case "SETTINGS.DEATHCONQUESTTHRESHOLD":
                            if (int.TryParse(value, out int dct))
                                c.DeathConquestThreshold = Math.Max(0, dct);
                            break;
                        // Same seconds-to-milliseconds conversion and 5000 ms floor as
                        // ScanCooldown.
                        case "SETTINGS.DEATHCONQUESTWINDOW":
                            if (int.TryParse(value, out int dcw))
                                c.DeathConquestWindowMs = Math.Max(5000, dcw * 1000);
                            break;
                        case "SETTINGS.DEATHCONQUESTRADIUS":
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float dcr))
                                c.DeathConquestRadius = Math.Max(15f, dcr);
                            break;
                        case "SETTINGS.MULTISPOTCAPTURECOUNT":
                            if (int.TryParse(value, out int mscc))
                                c.MultiSpotCaptureCount = Math.Max(0, mscc);
                            break;
                        case "SETTINGS.MULTISPOTMAXRADIUS":
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float msmr))
                                c.MultiSpotMaxRadius = Math.Max(0f, msmr);
                            break;
                        case "SETTINGS.VEHICLEFLIPRADIUS":
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float vfr))
                                c.VehicleFlipRadius = Math.Max(0f, vfr);
                            break;
                        case "SETTINGS.PHYSICALCONTESTRADIUS":
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float pcr))
                                c.PhysicalContestRadius = Math.Max(5f, pcr);
                            break;
                        case "SETTINGS.COMBATMOVEMENTENABLED":
                            if (bool.TryParse(value, out bool cme))
                                c.CombatMovementEnabled = cme;
                            break;
                        case "SETTINGS.COMBATMOVEMENTDEFENSIVERATIO":
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float cmdr))
                                c.CombatMovementDefensiveRatio = Math.Max(0f, cmdr);
                            break;
                        // The suicidal ratio is floored at 1 and the defensive ratio at 0; no
                        // relation between the two is enforced here.
                        case "SETTINGS.COMBATMOVEMENTSUICIDALRATIO":
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float cmsr))
                                c.CombatMovementSuicidalRatio = Math.Max(1f, cmsr);
                            break;
                        // Same fractional-seconds conversion and 250 ms floor as
                        // ReplacementInterval.
                        case "SETTINGS.COMBATMOVEMENTREFRESH":
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float cmrr))
                                c.CombatMovementRefreshMs = Math.Max(250, (int)(cmrr * 1000f));
                            break;
                        case "SETTINGS.ZONEHEATENABLED":
                            if (bool.TryParse(value, out bool zhe))
                                c.ZoneHeatEnabled = zhe;
                            break;
                        case "SETTINGS.ZONEHEATPEREVENT":
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float zhpe))
                                c.ZoneHeatPerEvent = Math.Max(0f, zhpe);
                            break;
                        case "SETTINGS.ZONEHEATDECAYPERMIN":
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float zhdpm))
                                c.ZoneHeatDecayPerMin = Math.Max(0f, zhdpm);
                            break;
                        // The floor here is 1 rather than 0.
                        case "SETTINGS.ZONEHEATMAX":
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float zhm))
                                c.ZoneHeatMax = Math.Max(1f, zhm);
                            break;
                        case "SETTINGS.REINFORCECOUNTRADIUS":
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float rcr))
                                c.ReinforceCountRadius = Math.Max(5f, rcr);
                            break;
                        case "SETTINGS.REINFORCESPOTRADIUS":
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float rsr))
                                c.ReinforceSpotRadius = Math.Max(10f, rsr);
                            break;
                        case "SETTINGS.RIVALRYALLIANCEFLOOR":
                            // This value is capped rather than floored: Math.Min keeps it at or
                            // below zero, so 15 becomes 0 and -40 stays -40.
                            if (int.TryParse(value, out int maf))
                                c.RivalryAllianceFloor = Math.Min(0, maf);
                            break;
                        case "SETTINGS.RIVALRYHOSTILECAP":
                            // The mirror of the floor above: negative values become 0.
                            if (int.TryParse(value, out int mhc))
                                c.RivalryHostileCap = Math.Max(0, mhc);
                            break;
                        case "SETTINGS.RIVALRYALLIANCETHRESHOLD":
                            // Must be ≤ 0.
                            if (int.TryParse(value, out int ratMinus))
                                c.RivalryAllianceThreshold = Math.Min(0, ratMinus);
                            break;
                        case "SETTINGS.RIVALRYDELTAFLIPDEFENDED":
                            // The delta values are stored as written, with no clamp, so they may
                            // be positive or negative.
                            if (int.TryParse(value, out int rdfd))
                                c.RivalryDeltaFlipDefended = rdfd;
                            break;
                        case "SETTINGS.RIVALRYDELTADEATHCONQUEST":
                            if (int.TryParse(value, out int rddc))
                                c.RivalryDeltaDeathConquest = rddc;
                            break;
                        case "SETTINGS.RIVALRYDELTABATTLEDEFAULT":
                            if (int.TryParse(value, out int rdbd))
                                c.RivalryDeltaBattleDefault = rdbd;
                            break;
                        case "SETTINGS.RIVALRYBUSINESSTHRESHOLD":
                            // The business thresholds are stored unclamped here; their relative
                            // order is fixed after the loop.
                            if (int.TryParse(value, out int rbt))
                                c.RivalryBusinessThreshold = rbt;
                            break;
                        case "SETTINGS.RIVALRYBUSINESSHOSTILETHRESHOLD":
                            if (int.TryParse(value, out int rbht))
                                c.RivalryBusinessHostileThreshold = rbht;
                            break;
                        case "SETTINGS.RIVALRYDELTABUSINESSFORCED":
                            if (int.TryParse(value, out int rbfd))
                                c.RivalryDeltaBusinessForced = rbfd;
                            break;
                        default:
                            // HashSet.Add returns false for a key already seen, so repeated
                            // unknown keys are logged only on their first appearance.
                            if (seenKeys.Add(section + "." + key))
                                log("[TERRITORY] Ignoring unknown key (" + section + " / " + key + ")");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception's type name and message are logged; the failing line is not
                // reported.
                log($"[TERRITORY] parse error at {path}: {ex.GetType().Name}: {ex.Message}");
                // Besides the log entry, a ticker notification carrying the exception message is
                // posted through GTA.UI.Notification.
                GTA.UI.Notification.PostTicker($"{LoreConstants.Notifications.ConfigError} {ex.Message}", true, true);
            }

            // Cross-field sanity guard: the business hostile threshold is
            // raised so it never sits below the business threshold.
            int rbtPostParse = c.RivalryBusinessHostileThreshold;
            // Example: business threshold 30 and hostile threshold 10 give Math.Max(10, 30) = 30,
            // and the log below reports 10 raised to 30. With 30 and 40, nothing changes and
            // nothing is logged.
            c.RivalryBusinessHostileThreshold = Math.Max(c.RivalryBusinessHostileThreshold, c.RivalryBusinessThreshold);
            if (c.RivalryBusinessHostileThreshold != rbtPostParse)
            {
                // The message is built from three formatted pieces: the old value, the new value
                // and the business threshold that forced the change.
                log($"{string.Format(LoreConstants.LogMessages.BusinessThresholdRaised, rbtPostParse)}{string.Format(LoreConstants.LogMessages.RaisedTo, c.RivalryBusinessHostileThreshold)}{string.Format(LoreConstants.LogMessages.BecauseAlliance, c.RivalryBusinessThreshold)}");
            }

            // Reports the path, the number of rivalry seeds collected and the number of distinct
            // unknown keys, since seenKeys only ever receives those.
            log($"{string.Format(LoreConstants.LogMessages.LoadedTerritory, path, c.RivalryDefaults.Count)}{string.Format(LoreConstants.LogMessages.UniqueKeys, seenKeys.Count)}");
            return c;
        }

        /// <summary>
        /// Writes the canonical default file if one does not already exist —
        /// preserves operator edits and is idempotent across launches.
        /// </summary>
        public static void WriteDefaultConfig(string path, Action<string> log)
        {
            // An existing file is left untouched whatever its content, so calls after the first
            // successful write do nothing.
            if (File.Exists(path)) return;
            try
            {
                // The whole default text is written in one call, encoded as UTF-8.
                File.WriteAllText(path, LoreConstants.DefaultTerritoryIniContent, System.Text.Encoding.UTF8);
                // Logged only after the write returns without throwing.
                log(LoreConstants.LogMessages.DefaultTerritoryCreated + path + ")");
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the caller gets no signal; a later
                // LoadConfig on a still-missing path falls back to the constructor defaults.
                log(LoreConstants.LogMessages.DefaultTerritoryFailed + path + LoreConstants.LogMessages.ColonSep + ex.GetType().Name + LoreConstants.LogMessages.HyphenSep + ex.Message);
            }
        }
    }
}
