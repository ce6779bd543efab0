/*
 * Each accessor returns the string held in the shared Cache at its own fixed index, and calls
 * DecodeString with that index, a start offset and a length only when that slot is null.
 */
using System;

namespace Localization {
    internal partial class StringTable
    {
        public static String GetText0()
        {
            // The ranges sit back to back: 392568 plus length 10 gives 392578, the next accessor's
            // start.
            return Cache[13296] ?? DecodeString(13296, 392568, 10);
        }

        public static String GetText1()
        {
            return Cache[13297] ?? DecodeString(13297, 392578, 10);
        }

        public static String GetText2()
        {
            return Cache[13298] ?? DecodeString(13298, 392588, 8);
        }

        public static String GetText3()
        {
            return Cache[13299] ?? DecodeString(13299, 392596, 11);
        }

        public static String GetText4()
        {
            return Cache[13300] ?? DecodeString(13300, 392607, 15);
        }

        public static String GetText5()
        {
            return Cache[13301] ?? DecodeString(13301, 392622, 10);
        }

        public static String GetText6()
        {
            return Cache[13302] ?? DecodeString(13302, 392632, 18);
        }

        public static String GetText7()
        {
            // The last range starts at 392650 and ends at 392668.
            return Cache[13303] ?? DecodeString(13303, 392650, 18);
        }
    }
}
