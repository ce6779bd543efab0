using System;
using System.Text;

namespace Localization2
{
    /// <summary>
    /// Second table of hidden strings, read by the phone settings through the alias Strings. It
    /// shares the byte array of Localization.StringTable. The TextSlot numbers are cache positions;
    /// the other names take free positions. Offsets and lengths of these entries are unknown, so
    /// each reads an empty slice (offset 0, length 0).
    /// </summary>
    internal static class StringTable
    {
        /// <summary>
        /// One slot per entry number, so it needs 357 elements (0 through 356). A null slot means the
        /// entry has not been decoded yet.
        /// </summary>
        internal static string[] Cache = new string[357];

        /// <summary>
        /// Decodes one entry from the shared byte array and stores it under its number, so later
        /// calls skip decoding.
        /// </summary>
        private static string DecodeString(int index, int offset, int length)
        {
            string text = Encoding.UTF8.GetString(Localization.StringTable.EncodedData, offset, length);
            Cache[index] = text;
            return text;
        }

        public static String BackupPedOverrideKey() { return Cache[0] ?? DecodeString(0, 0, 0); }
        public static String BackupVehicleOverrideKey() { return Cache[1] ?? DecodeString(1, 0, 0); }
        public static String BindingsHornSummaryFormat() { return Cache[2] ?? DecodeString(2, 0, 0); }
        public static String BindingsSecondarySummaryFormat() { return Cache[3] ?? DecodeString(3, 0, 0); }
        public static String BindingsSummaryFormat() { return Cache[4] ?? DecodeString(4, 0, 0); }
        public static String ClearWantedParameterName() { return Cache[5] ?? DecodeString(5, 0, 0); }
        public static String CombatMonitorEndedFormat() { return Cache[6] ?? DecodeString(6, 0, 0); }
        public static String CombatMonitorPlayerLost() { return Cache[7] ?? DecodeString(7, 0, 0); }
        public static String CombatMonitorStarted() { return Cache[8] ?? DecodeString(8, 0, 0); }
        public static String CombatMonitorStatusFormat() { return Cache[9] ?? DecodeString(9, 0, 0); }
        public static String ConflictLogFormat() { return Cache[10] ?? DecodeString(10, 0, 0); }
        public static String ConflictLogSuffix() { return Cache[11] ?? DecodeString(11, 0, 0); }
        public static String ConflictNotice() { return Cache[12] ?? DecodeString(12, 0, 0); }
        public static String ConflictNoticeLocalized() { return Cache[13] ?? DecodeString(13, 0, 0); }
        public static String ControlAlias1() { return Cache[14] ?? DecodeString(14, 0, 0); }
        public static String ControlAlias1Target() { return Cache[15] ?? DecodeString(15, 0, 0); }
        public static String ControlAlias2() { return Cache[16] ?? DecodeString(16, 0, 0); }
        public static String ControlAlias2Target() { return Cache[17] ?? DecodeString(17, 0, 0); }
        public static String ControlAlias3() { return Cache[18] ?? DecodeString(18, 0, 0); }
        public static String ControlAlias3Target() { return Cache[19] ?? DecodeString(19, 0, 0); }
        public static String ControlAlias4() { return Cache[20] ?? DecodeString(20, 0, 0); }
        public static String ControlAlias4Target() { return Cache[21] ?? DecodeString(21, 0, 0); }
        public static String ControlAliasExclusion() { return Cache[22] ?? DecodeString(22, 0, 0); }
        public static String ControlAliasPrefix() { return Cache[23] ?? DecodeString(23, 0, 0); }
        public static String ControlAliasReplacement() { return Cache[24] ?? DecodeString(24, 0, 0); }
        public static String DefaultEncounterLabel() { return Cache[25] ?? DecodeString(25, 0, 0); }
        public static String DefaultGangReference() { return Cache[26] ?? DecodeString(26, 0, 0); }
        public static String DefaultHornInputName() { return Cache[27] ?? DecodeString(27, 0, 0); }
        public static String DefaultPrimaryInputName() { return Cache[28] ?? DecodeString(28, 0, 0); }
        public static String DefaultSecondaryInputName() { return Cache[29] ?? DecodeString(29, 0, 0); }
        public static String EnabledKey() { return Cache[30] ?? DecodeString(30, 0, 0); }
        public static String GameTimeParameterName() { return Cache[31] ?? DecodeString(31, 0, 0); }
        public static String GeneralSectionName() { return Cache[32] ?? DecodeString(32, 0, 0); }
        public static String HoldModeKey() { return Cache[33] ?? DecodeString(33, 0, 0); }
        public static String HornInputKey() { return Cache[34] ?? DecodeString(34, 0, 0); }
        public static String IniReadFailedNotice() { return Cache[35] ?? DecodeString(35, 0, 0); }
        public static String IniReadFailedNoticeLocalized() { return Cache[36] ?? DecodeString(36, 0, 0); }
        public static String IniReadFailedPrefix() { return Cache[37] ?? DecodeString(37, 0, 0); }
        public static String IniReadFailedSuffix() { return Cache[38] ?? DecodeString(38, 0, 0); }
        public static String InputPrefix() { return Cache[39] ?? DecodeString(39, 0, 0); }
        public static String InputSectionName() { return Cache[40] ?? DecodeString(40, 0, 0); }
        public static String InputSeparator() { return Cache[41] ?? DecodeString(41, 0, 0); }
        public static String InvalidHornLogPrefix() { return Cache[42] ?? DecodeString(42, 0, 0); }
        public static String InvalidHornLogSuffix() { return Cache[43] ?? DecodeString(43, 0, 0); }
        public static String InvalidHornNoticeLocalizedSuffix() { return Cache[44] ?? DecodeString(44, 0, 0); }
        public static String TextSlot45() { return Cache[45] ?? DecodeString(45, 0, 0); }
        public static String InvalidHornNoticePrefix() { return Cache[46] ?? DecodeString(46, 0, 0); }
        public static String InvalidHornNoticeSuffix() { return Cache[47] ?? DecodeString(47, 0, 0); }
        public static String InvalidPrimaryLogPrefix() { return Cache[48] ?? DecodeString(48, 0, 0); }
        public static String InvalidPrimaryLogSuffix() { return Cache[49] ?? DecodeString(49, 0, 0); }
        public static String InvalidPrimaryNoticeLocalizedSuffix() { return Cache[50] ?? DecodeString(50, 0, 0); }
        public static String InvalidPrimaryNoticePrefix() { return Cache[51] ?? DecodeString(51, 0, 0); }
        public static String InvalidPrimaryNoticeSuffix() { return Cache[52] ?? DecodeString(52, 0, 0); }
        public static String InvalidSecondaryLogPrefix() { return Cache[53] ?? DecodeString(53, 0, 0); }
        public static String InvalidSecondaryLogSuffix() { return Cache[54] ?? DecodeString(54, 0, 0); }
        public static String InvalidSecondaryNoticeLocalizedSuffix() { return Cache[55] ?? DecodeString(55, 0, 0); }
        public static String InvalidSecondaryNoticePrefix() { return Cache[56] ?? DecodeString(56, 0, 0); }
        public static String InvalidSecondaryNoticeSuffix() { return Cache[57] ?? DecodeString(57, 0, 0); }
        public static String LabelControlPrefix() { return Cache[58] ?? DecodeString(58, 0, 0); }
        public static String LabelControlReplacement() { return Cache[59] ?? DecodeString(59, 0, 0); }
        public static String LabelStart() { return Cache[60] ?? DecodeString(60, 0, 0); }
        public static String LabelWrapper() { return Cache[61] ?? DecodeString(61, 0, 0); }
        public static String LogParameterName() { return Cache[62] ?? DecodeString(62, 0, 0); }
        public static String MilitaryAltKeyword() { return Cache[63] ?? DecodeString(63, 0, 0); }
        public static String MilitaryKeyword() { return Cache[64] ?? DecodeString(64, 0, 0); }
        public static String NearbyPedsParameterName() { return Cache[65] ?? DecodeString(65, 0, 0); }
        public static String PrimaryInputKey() { return Cache[66] ?? DecodeString(66, 0, 0); }
        public static String SecondaryInputKey() { return Cache[67] ?? DecodeString(67, 0, 0); }
        public static String SheriffKeyword() { return Cache[68] ?? DecodeString(68, 0, 0); }
        public static String SpotSearchFailed() { return Cache[69] ?? DecodeString(69, 0, 0); }
        public static String SpotSearchResultFormat() { return Cache[70] ?? DecodeString(70, 0, 0); }
        public static String VehicleOverrideKey() { return Cache[71] ?? DecodeString(71, 0, 0); }
        public static String VehiclePedOverrideKey() { return Cache[72] ?? DecodeString(72, 0, 0); }
        public static String TextSlot335() { return Cache[335] ?? DecodeString(335, 0, 0); }
        public static String TextSlot356() { return Cache[356] ?? DecodeString(356, 0, 0); }
    }
}
