/*
 * Turns INI settings into validated control bindings and classifies seat modes.
 * ControlBindings.Load reads an enabled flag, a hold mode and three input names. It parses each
 * name into a Control through a tolerant normalizer and repairs invalid or clashing choices with
 * fixed defaults, logging each repair and posting a ticker notice. It then stores a display label
 * for each control. A built instance cannot change, so new settings take effect only through
 * another Load. ModeResolver holds the seat-mode rules.
 */
using System;
using System.IO;
using System.Text;
using GTA;
using GTA.UI;
using InteractV.Configuration;
using InteractV.Helpers;
using Strings = Localization2.StringTable;

namespace App.PhoneSettings
{
    internal sealed class ControlBindings
    {
        /// <summary>
        /// Fixed input names kept beside the bindings. Load reads its defaults from the string
        /// table, not from these constants.
        /// </summary>
        internal const string CellphoneDownInputName = "INPUT_CELLPHONE_DOWN";
        internal const string WeaponSelectInputName = "INPUT_SELECT_WEAPON";
        internal const bool CellphoneInputEnabled = true;
        internal const bool WeaponSelectInputEnabled = true;
        internal const string HornInputName = "INPUT_VEH_HORN";

        private readonly bool enabled;
        private readonly Control primaryControl;
        private readonly string primaryLabel;
        private readonly Control secondaryControl;
        private readonly string secondaryLabel;
        private readonly bool holdMode;
        private readonly Control hornControl;
        private readonly string hornLabel;

        private ControlBindings(bool enabled, Control primaryControl, string primaryLabel, Control secondaryControl, string secondaryLabel, bool holdMode, Control hornControl, string hornLabel)
        {
            this.enabled = enabled;
            this.primaryControl = primaryControl;
            this.primaryLabel = primaryLabel;
            this.secondaryControl = secondaryControl;
            this.secondaryLabel = secondaryLabel;
            this.holdMode = holdMode;
            this.hornControl = hornControl;
            this.hornLabel = hornLabel;
        }

        public bool GetEnabled()
        {
            return enabled;
        }

        public Control GetPrimaryControl()
        {
            return primaryControl;
        }

        public string GetPrimaryLabel()
        {
            return primaryLabel;
        }

        public Control GetSecondaryControl()
        {
            return secondaryControl;
        }

        public string GetSecondaryLabel()
        {
            return secondaryLabel;
        }

        public bool GetHoldMode()
        {
            return holdMode;
        }

        public Control GetHornControl()
        {
            return hornControl;
        }

        public string GetHornLabel()
        {
            return hornLabel;
        }

        /// <summary>
        /// Bad settings never reach the caller as exceptions here. A missing file, a read error or
        /// an unparsable name all end in usable controls.
        /// </summary>
        public static ControlBindings Load(Config config)
        {
            Control primary;
            Control secondary;
            Control horn;
            string primaryName = Strings.DefaultPrimaryInputName();
            string secondaryName = Strings.DefaultSecondaryInputName();
            bool isEnabled = true;
            bool isHoldMode = true;
            string hornName = Strings.DefaultHornInputName();
            string iniPath = PathConfig.GetIniPath();
            // Without the INI file, the string-table defaults are used unchanged.
            if (File.Exists(iniPath))
            {
                try
                {
                    ScriptSettings settings = ScriptSettings.Load(iniPath);
                    isEnabled = settings.GetValue(Strings.GeneralSectionName(), Strings.EnabledKey(), true);
                    // A null value becomes empty, which TryParseControl rejects, so the fallback
                    // below applies.
                    primaryName = (settings.GetValue(Strings.InputSectionName(), Strings.PrimaryInputKey(), Strings.DefaultPrimaryInputName()) ?? string.Empty).Trim();
                    secondaryName = (settings.GetValue(Strings.InputSectionName(), Strings.SecondaryInputKey(), Strings.DefaultSecondaryInputName()) ?? string.Empty).Trim();
                    isHoldMode = settings.GetValue(Strings.InputSectionName(), Strings.HoldModeKey(), true);
                    hornName = (settings.GetValue(Strings.InputSectionName(), Strings.HornInputKey(), Strings.DefaultHornInputName()) ?? string.Empty).Trim();
                }
                catch (Exception ex)
                {
                    // Any failure while reading restores every setting to its default, discarding
                    // values read before the exception.
                    DebugUtils.Log(config, Strings.IniReadFailedPrefix() + iniPath + Strings.TextSlot45() + ex.GetType().Name + Strings.IniReadFailedSuffix());
                    Notify(config, Strings.IniReadFailedNotice(), Strings.IniReadFailedNoticeLocalized());
                    primaryName = Strings.DefaultPrimaryInputName();
                    secondaryName = Strings.DefaultSecondaryInputName();
                    isEnabled = true;
                    isHoldMode = true;
                    hornName = Strings.DefaultHornInputName();
                }
            }

            // An invalid primary falls back to PhoneDown and an invalid secondary to SelectWeapon.
            // Each fallback writes a log line and posts a notice.
            if (!TryParseControl(primaryName, out primary))
            {
                DebugUtils.Log(config, Strings.InvalidPrimaryLogPrefix() + primaryName + Strings.InvalidPrimaryLogSuffix());
                Notify(config, Strings.InvalidPrimaryNoticePrefix() + primaryName + Strings.InvalidPrimaryNoticeSuffix(), Strings.InvalidPrimaryNoticePrefix() + primaryName + Strings.InvalidPrimaryNoticeLocalizedSuffix());
                primary = Control.PhoneDown;
                primaryName = Strings.DefaultPrimaryInputName();
            }

            if (!TryParseControl(secondaryName, out secondary))
            {
                DebugUtils.Log(config, Strings.InvalidSecondaryLogPrefix() + secondaryName + Strings.InvalidSecondaryLogSuffix());
                Notify(config, Strings.InvalidSecondaryNoticePrefix() + secondaryName + Strings.InvalidSecondaryNoticeSuffix(), Strings.InvalidSecondaryNoticePrefix() + secondaryName + Strings.InvalidSecondaryNoticeLocalizedSuffix());
                secondary = Control.SelectWeapon;
                secondaryName = Strings.DefaultSecondaryInputName();
            }

            // On a clash the secondary gives way first. Example: both are set to SelectWeapon. The
            // secondary is reset to SelectWeapon, still matches, so the primary drops to
            // PhoneDown.
            if (primary == secondary)
            {
                DebugUtils.Log(config, string.Format(Strings.ConflictLogFormat(), secondary) + Strings.ConflictLogSuffix());
                Notify(config, Strings.ConflictNotice(), Strings.ConflictNoticeLocalized());
                secondary = Control.SelectWeapon;
                secondaryName = Strings.DefaultSecondaryInputName();
                if (primary == secondary)
                {
                    primary = Control.PhoneDown;
                    primaryName = Strings.DefaultPrimaryInputName();
                }
            }

            // The horn is validated on its own and never compared with the other two, so it may
            // share a control with them.
            if (!TryParseControl(hornName, out horn))
            {
                DebugUtils.Log(config, Strings.InvalidHornLogPrefix() + hornName + Strings.InvalidHornLogSuffix());
                Notify(config, Strings.InvalidHornNoticePrefix() + hornName + Strings.InvalidHornNoticeSuffix(), Strings.InvalidHornNoticePrefix() + hornName + Strings.InvalidHornNoticeLocalizedSuffix());
                horn = Control.VehicleHorn;
                hornName = Strings.DefaultHornInputName();
            }

            // Labels are built from the final names, so a replaced input shows its default name.
            ControlBindings bindings = new ControlBindings(isEnabled, primary, FormatLabel(primaryName, primary), secondary, FormatLabel(secondaryName, secondary), isHoldMode, horn, FormatLabel(hornName, horn));
            DebugUtils.Log(config, string.Format(Strings.BindingsSummaryFormat(), isEnabled, primaryName, primary) + string.Format(Strings.BindingsSecondarySummaryFormat(), secondaryName, secondary, isHoldMode) + string.Format(Strings.BindingsHornSummaryFormat(), hornName, horn));
            return bindings;
        }

        /// <summary>
        /// Normalizes free-form input before Enum.TryParse. It trims the text, strips the input
        /// prefix case-insensitively and deletes every separator. It rewrites the alias prefix
        /// unless the excluded prefix is present, then maps four whole-name aliases.
        /// </summary>
        private static bool TryParseControl(string text, out Control control)
        {
            // Only the early return for blank text relies on this value. On every other path
            // Enum.TryParse overwrites it, with the default Control when parsing fails.
            control = Control.PhoneDown;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string name = text.Trim();
            if (name.StartsWith(Strings.InputPrefix(), StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(Strings.InputPrefix().Length);
            }

            name = name.Replace(Strings.InputSeparator(), string.Empty);
            if (name.StartsWith(Strings.ControlAliasPrefix(), StringComparison.OrdinalIgnoreCase) && !name.StartsWith(Strings.ControlAliasExclusion(), StringComparison.OrdinalIgnoreCase))
            {
                name = string.Concat(Strings.ControlAliasReplacement(), name.Substring(Strings.ControlAliasPrefix().Length));
            }

            if (string.Equals(name, Strings.ControlAlias1(), StringComparison.OrdinalIgnoreCase))
            {
                name = Strings.ControlAlias1Target();
            }
            else if (string.Equals(name, Strings.ControlAlias2(), StringComparison.OrdinalIgnoreCase))
            {
                name = Strings.ControlAlias2Target();
            }
            else if (string.Equals(name, Strings.ControlAlias3(), StringComparison.OrdinalIgnoreCase))
            {
                name = Strings.ControlAlias3Target();
            }
            else if (string.Equals(name, Strings.ControlAlias4(), StringComparison.OrdinalIgnoreCase))
            {
                name = Strings.ControlAlias4Target();
            }

            // Matching is case-insensitive, and as with any Enum.TryParse, a numeric string is
            // accepted too.
            return Enum.TryParse(name, true, out control);
        }

        /// <summary>
        /// Text that already carries the input prefix is shown upper-cased between two LabelWrapper
        /// strings. Otherwise the label is derived from the enum name of the control.
        /// </summary>
        private static string FormatLabel(string text, Control control)
        {
            string trimmed = text?.Trim();
            if (!string.IsNullOrWhiteSpace(trimmed) && trimmed.StartsWith(Strings.InputPrefix(), StringComparison.OrdinalIgnoreCase))
            {
                return string.Concat(Strings.LabelWrapper(), trimmed.ToUpperInvariant(), Strings.LabelWrapper());
            }

            string name = control.ToString();
            if (name.StartsWith(Strings.LabelControlPrefix(), StringComparison.Ordinal))
            {
                name = string.Concat(Strings.LabelControlReplacement(), name.Substring(Strings.LabelControlPrefix().Length));
            }

            StringBuilder builder = new StringBuilder(Strings.LabelStart());
            // Converts camel case to upper snake case. An underscore goes before each upper-case
            // letter whose predecessor is not upper-case. In this loop VehicleHorn becomes
            // VEHICLE_HORN, while a run of capitals such as HUDMode stays joined as HUDMODE.
            for (int i = 0; i < name.Length; i++)
            {
                char current = name[i];
                if (i > 0 && char.IsUpper(current) && !char.IsUpper(name[i - 1]))
                {
                    builder.Append('_');
                }

                builder.Append(char.ToUpperInvariant(current));
            }

            builder.Append('~');
            return builder.ToString();
        }

        private static void Notify(Config config, string text, string localizedText)
        {
            // Chooses between the plain and the localized text by the configured language. A null
            // config passes a null language to LocalizationUtils.Pick.
            Notification.PostTicker(LocalizationUtils.Pick(text, localizedText, config != null ? config.Language : null), true, true);
        }
    }

    internal static class ModeResolver
    {
        /// <summary>
        /// Ignores config and always returns Disabled.
        /// </summary>
        public static Seat GetDefaultMode(Config config)
        {
            return Seat.Disabled;
        }

        /// <summary>
        /// Only Standard and Strict count as active, and Strict alone counts as strict.
        /// </summary>
        public static bool IsActiveMode(Seat mode)
        {
            return mode == Seat.Standard || mode == Seat.Strict;
        }

        public static bool IsStrictMode(Seat mode)
        {
            return mode == Seat.Strict;
        }
    }
}
