/*
 * Turns fixed, numbered entries into strings by decoding slices of one shared UTF-8 byte array and
 * keeping each result. Every public accessor hard-codes three numbers: its slot, a byte offset and
 * a byte length. It reads Cache at that slot and calls DecodeString only when the slot is null.
 * DecodeString decodes the byte range, writes the text into the same slot and returns it, so the
 * next call for that entry gets the stored string without reading the bytes. EncodedData is only
 * read and Cache is read and written; both are static state shared by every accessor and every
 * thread. Entries 0 to 363 here lie back to back from byte 0 to byte 5337, each starting where the
 * one before it ends.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Localization
{
	[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
	internal partial class StringTable
	{
		/// <summary>
		/// Holds every entry back to back with no separators, so each entry is found only by its
		/// byte position and byte length. The last entry starts at 392650 and runs 18 bytes, so this
		/// array must hold at least 392668 bytes. Any shorter array makes the later accessors throw
		/// instead of returning text. The entries' bytes are missing data: a zero-filled
		/// placeholder of that length stands in for them.
		/// </summary>
		internal static byte[] EncodedData = new byte[392668];

		/// <summary>
		/// One slot per entry number, so it needs at least 13488 elements (0 through 13487). A null
		/// slot means the entry has not been decoded yet. Any non-null value is returned as is,
		/// even an empty string. Both arrays must be assigned before the first accessor runs, or
		/// the accessor throws. The entries' text is missing data, so every slot starts as a blank
		/// placeholder (an empty string) and no entry is ever decoded from the placeholder bytes.
		/// </summary>
		internal static string[] Cache = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(string.Empty, 13488));

		/// <summary>
		/// Shared slow path for every accessor below. It decodes length bytes of EncodedData
		/// starting at offset and stores the text at Cache[index]. For entry 4 (offset 103, length
		/// 11) it reads bytes 103 through 113. It does no range checks of its own, so each caller
		/// must pass numbers that fit both arrays.
		/// </summary>
		private static string DecodeString(int index, int offset, int length)
		{
			// Encoding.UTF8.GetString throws ArgumentNullException when EncodedData is null. It
			// throws ArgumentOutOfRangeException when offset or length is negative, or when offset
			// + length runs past the end of the array. Malformed UTF-8 does not throw; each bad
			// sequence becomes U+FFFD. The result can also have fewer characters than length
			// whenever a character takes more than one byte.
			string text = Encoding.UTF8.GetString(StringTable.EncodedData, offset, length);
			// The slot is written only after a successful decode, so a throw above leaves it null
			// and a later call tries again. Two threads that both find the slot null may each
			// decode; both store text from the same bytes, and the later store wins. An index at
			// or past Cache.Length throws IndexOutOfRangeException here, after the decode work is
			// already done.
			StringTable.Cache[index] = text;
			// The method returns the reference it just stored, so the first call and later cached
			// calls give the same string object. The exception is when another thread replaced the
			// slot in between.
			return text;
		}

		/// <summary>
		/// Static and parameterless: callers write StringTable.TextSlot0() without an instance,
		/// because the slot number, offset and length are fixed in the body and not passed as
		/// arguments.
		/// </summary>
		public static string TextSlot0()
		{
			// The ?? calls DecodeString only when Cache[0] is null. Once the slot holds a string,
			// this entry's bytes are not read again, even if EncodedData is later reassigned.
			// Entry 0 covers bytes 0 through 27.
			return StringTable.Cache[0] ?? StringTable.DecodeString(0, 0, 28);
		}

		/// <summary>
		/// Same pattern as TextSlot0; only the three numbers change. In each accessor here, the
		/// slot number in the method name, the Cache index and DecodeString's first argument are
		/// the same value.
		/// </summary>
		public static string TextSlot1()
		{
			// Offset 28 is 0 + 28, the end of entry 0. Entry 1 covers bytes 28 through 71, and 28
			// + 44 = 72 is where entry 2 begins. Changing one length without shifting every later
			// offset would make neighbouring entries overlap or leave a gap between them.
			return StringTable.Cache[1] ?? StringTable.DecodeString(1, 28, 44);
		}

		public static string TextSlot2()
		{
			// A one-byte entry (byte 72 alone) decodes to exactly one character. If the byte is
			// below 0x80 it becomes that ASCII character. Otherwise it becomes U+FFFD, because a
			// lone byte at or above 0x80 is not a complete UTF-8 sequence.
			return StringTable.Cache[2] ?? StringTable.DecodeString(2, 72, 1);
		}

		public static string TextSlot3()
		{
			return StringTable.Cache[3] ?? StringTable.DecodeString(3, 73, 30);
		}

		public static string TextSlot4()
		{
			// Entry 4 spans bytes 103 to 113. Its start comes from entry 3 (73 + 30 = 103), and
			// 103 + 11 = 114 gives entry 5's start.
			return StringTable.Cache[4] ?? StringTable.DecodeString(4, 103, 11);
		}

		public static string TextSlot5()
		{
			return StringTable.Cache[5] ?? StringTable.DecodeString(5, 114, 24);
		}

		public static string TextSlot6()
		{
			// Bytes 138 and 139 decode to one character if they form a valid two-byte UTF-8
			// sequence and to two characters otherwise, so the returned Length is not always 2.
			return StringTable.Cache[6] ?? StringTable.DecodeString(6, 138, 2);
		}

		public static string TextSlot7()
		{
			return StringTable.Cache[7] ?? StringTable.DecodeString(7, 140, 1);
		}

		public static string TextSlot8()
		{
			return StringTable.Cache[8] ?? StringTable.DecodeString(8, 141, 7);
		}

		public static string TextSlot9()
		{
			// Entry 9 runs 45 bytes, 148 through 192. The string holds at most 45 characters, and
			// fewer whenever a character needs two to four UTF-8 bytes. The lengths in this table
			// are therefore byte counts, not character counts.
			return StringTable.Cache[9] ?? StringTable.DecodeString(9, 148, 45);
		}

		public static string TextSlot10()
		{
			return StringTable.Cache[10] ?? StringTable.DecodeString(10, 193, 7);
		}

		public static string TextSlot11()
		{
			return StringTable.Cache[11] ?? StringTable.DecodeString(11, 200, 37);
		}

		public static string TextSlot12()
		{
			// The first DecodeString argument must match the Cache index on the left. If it were
			// 13 instead of 12, the text would be stored in slot 13 and Cache[12] would stay null.
			// Every call here would then decode again, and TextSlot13 would return this entry's
			// text instead of its own.
			return StringTable.Cache[12] ?? StringTable.DecodeString(12, 237, 28);
		}

		public static string TextSlot13()
		{
			return StringTable.Cache[13] ?? StringTable.DecodeString(13, 265, 5);
		}

		public static string TextSlot14()
		{
			return StringTable.Cache[14] ?? StringTable.DecodeString(14, 270, 27);
		}

		public static string TextSlot15()
		{
			return StringTable.Cache[15] ?? StringTable.DecodeString(15, 297, 30);
		}

		public static string TextSlot16()
		{
			// Entries 15, 16 and 17 are all 30 bytes long, starting at 297, 327 and 357; 297 + 30
			// = 327 and 327 + 30 = 357. Equal lengths do not mean equal text; only the bytes
			// decide that.
			return StringTable.Cache[16] ?? StringTable.DecodeString(16, 327, 30);
		}

		public static string TextSlot17()
		{
			return StringTable.Cache[17] ?? StringTable.DecodeString(17, 357, 30);
		}

		public static string TextSlot18()
		{
			return StringTable.Cache[18] ?? StringTable.DecodeString(18, 387, 38);
		}

		public static string TextSlot19()
		{
			// Entry 19 starts at 425 because entry 18 covers 387 + 38. Its 37 bytes end at 461,
			// and 425 + 37 = 462 starts entry 20.
			return StringTable.Cache[19] ?? StringTable.DecodeString(19, 425, 37);
		}

		public static string TextSlot20()
		{
			return StringTable.Cache[20] ?? StringTable.DecodeString(20, 462, 20);
		}

		public static string TextSlot21()
		{
			return StringTable.Cache[21] ?? StringTable.DecodeString(21, 482, 32);
		}

		public static string TextSlot22()
		{
			return StringTable.Cache[22] ?? StringTable.DecodeString(22, 514, 27);
		}

		public static string TextSlot23()
		{
			return StringTable.Cache[23] ?? StringTable.DecodeString(23, 541, 6);
		}

		public static string TextSlot24()
		{
			return StringTable.Cache[24] ?? StringTable.DecodeString(24, 547, 34);
		}

		public static string TextSlot25()
		{
			return StringTable.Cache[25] ?? StringTable.DecodeString(25, 581, 20);
		}

		public static string TextSlot26()
		{
			return StringTable.Cache[26] ?? StringTable.DecodeString(26, 601, 4);
		}

		public static string TextSlot27()
		{
			return StringTable.Cache[27] ?? StringTable.DecodeString(27, 605, 8);
		}

		public static string TextSlot28()
		{
			return StringTable.Cache[28] ?? StringTable.DecodeString(28, 613, 7);
		}

		public static string TextSlot29()
		{
			return StringTable.Cache[29] ?? StringTable.DecodeString(29, 620, 4);
		}

		public static string TextSlot30()
		{
			// Entry 30 is 44 bytes, 624 through 667. It starts where entry 29 ends (620 + 4), and
			// 624 + 44 = 668 is entry 31's offset.
			return StringTable.Cache[30] ?? StringTable.DecodeString(30, 624, 44);
		}

		public static string TextSlot31()
		{
			return StringTable.Cache[31] ?? StringTable.DecodeString(31, 668, 38);
		}

		public static string TextSlot32()
		{
			return StringTable.Cache[32] ?? StringTable.DecodeString(32, 706, 23);
		}

		public static string TextSlot33()
		{
			return StringTable.Cache[33] ?? StringTable.DecodeString(33, 729, 15);
		}

		public static string TextSlot34()
		{
			return StringTable.Cache[34] ?? StringTable.DecodeString(34, 744, 13);
		}

		public static string TextSlot35()
		{
			return StringTable.Cache[35] ?? StringTable.DecodeString(35, 757, 37);
		}

		public static string TextSlot36()
		{
			return StringTable.Cache[36] ?? StringTable.DecodeString(36, 794, 20);
		}

		public static string TextSlot37()
		{
			return StringTable.Cache[37] ?? StringTable.DecodeString(37, 814, 5);
		}

		public static string TextSlot38()
		{
			return StringTable.Cache[38] ?? StringTable.DecodeString(38, 819, 29);
		}

		public static string TextSlot39()
		{
			return StringTable.Cache[39] ?? StringTable.DecodeString(39, 848, 40);
		}

		public static string TextSlot40()
		{
			return StringTable.Cache[40] ?? StringTable.DecodeString(40, 888, 27);
		}

		public static string TextSlot41()
		{
			return StringTable.Cache[41] ?? StringTable.DecodeString(41, 915, 12);
		}

		public static string TextSlot42()
		{
			return StringTable.Cache[42] ?? StringTable.DecodeString(42, 927, 32);
		}

		public static string TextSlot43()
		{
			return StringTable.Cache[43] ?? StringTable.DecodeString(43, 959, 38);
		}

		public static string TextSlot44()
		{
			return StringTable.Cache[44] ?? StringTable.DecodeString(44, 997, 7);
		}

		public static string TextSlot45()
		{
			return StringTable.Cache[45] ?? StringTable.DecodeString(45, 1004, 7);
		}

		public static string TextSlot46()
		{
			return StringTable.Cache[46] ?? StringTable.DecodeString(46, 1011, 6);
		}

		public static string TextSlot47()
		{
			return StringTable.Cache[47] ?? StringTable.DecodeString(47, 1017, 15);
		}

		public static string TextSlot48()
		{
			return StringTable.Cache[48] ?? StringTable.DecodeString(48, 1032, 39);
		}

		public static string TextSlot49()
		{
			// Entry 49 is 59 bytes, 1071 through 1129. Like every entry, it is decoded in one
			// GetString call and cached whole, so its length only affects the cost of the first
			// call.
			return StringTable.Cache[49] ?? StringTable.DecodeString(49, 1071, 59);
		}

		public static string TextSlot50()
		{
			return StringTable.Cache[50] ?? StringTable.DecodeString(50, 1130, 29);
		}

		public static string TextSlot51()
		{
			// Another one-byte entry, byte 1159 only. It sits between entry 50 (1130 + 29 = 1159)
			// and entry 52 at 1160.
			return StringTable.Cache[51] ?? StringTable.DecodeString(51, 1159, 1);
		}

		public static string TextSlot52()
		{
			return StringTable.Cache[52] ?? StringTable.DecodeString(52, 1160, 29);
		}

		public static string TextSlot53()
		{
			return StringTable.Cache[53] ?? StringTable.DecodeString(53, 1189, 25);
		}

		public static string TextSlot54()
		{
			return StringTable.Cache[54] ?? StringTable.DecodeString(54, 1214, 35);
		}

		public static string TextSlot55()
		{
			return StringTable.Cache[55] ?? StringTable.DecodeString(55, 1249, 12);
		}

		public static string TextSlot56()
		{
			return StringTable.Cache[56] ?? StringTable.DecodeString(56, 1261, 11);
		}

		public static string TextSlot57()
		{
			return StringTable.Cache[57] ?? StringTable.DecodeString(57, 1272, 28);
		}

		public static string TextSlot58()
		{
			return StringTable.Cache[58] ?? StringTable.DecodeString(58, 1300, 8);
		}

		public static string TextSlot59()
		{
			return StringTable.Cache[59] ?? StringTable.DecodeString(59, 1308, 26);
		}

		public static string TextSlot60()
		{
			return StringTable.Cache[60] ?? StringTable.DecodeString(60, 1334, 42);
		}

		public static string TextSlot61()
		{
			return StringTable.Cache[61] ?? StringTable.DecodeString(61, 1376, 5);
		}

		public static string TextSlot62()
		{
			return StringTable.Cache[62] ?? StringTable.DecodeString(62, 1381, 14);
		}

		public static string TextSlot63()
		{
			// One byte at 1395, right after entry 62 (1381 + 14 = 1395); entry 64 starts at 1396.
			return StringTable.Cache[63] ?? StringTable.DecodeString(63, 1395, 1);
		}

		public static string TextSlot64()
		{
			return StringTable.Cache[64] ?? StringTable.DecodeString(64, 1396, 31);
		}

		public static string TextSlot65()
		{
			return StringTable.Cache[65] ?? StringTable.DecodeString(65, 1427, 14);
		}

		public static string TextSlot66()
		{
			return StringTable.Cache[66] ?? StringTable.DecodeString(66, 1441, 25);
		}

		public static string TextSlot67()
		{
			return StringTable.Cache[67] ?? StringTable.DecodeString(67, 1466, 11);
		}

		public static string TextSlot68()
		{
			return StringTable.Cache[68] ?? StringTable.DecodeString(68, 1477, 21);
		}

		public static string TextSlot69()
		{
			return StringTable.Cache[69] ?? StringTable.DecodeString(69, 1498, 7);
		}

		public static string TextSlot70()
		{
			return StringTable.Cache[70] ?? StringTable.DecodeString(70, 1505, 18);
		}

		public static string TextSlot71()
		{
			return StringTable.Cache[71] ?? StringTable.DecodeString(71, 1523, 7);
		}

		public static string TextSlot72()
		{
			return StringTable.Cache[72] ?? StringTable.DecodeString(72, 1530, 6);
		}

		public static string TextSlot73()
		{
			return StringTable.Cache[73] ?? StringTable.DecodeString(73, 1536, 5);
		}

		public static string TextSlot74()
		{
			return StringTable.Cache[74] ?? StringTable.DecodeString(74, 1541, 13);
		}

		public static string TextSlot75()
		{
			return StringTable.Cache[75] ?? StringTable.DecodeString(75, 1554, 18);
		}

		public static string TextSlot76()
		{
			return StringTable.Cache[76] ?? StringTable.DecodeString(76, 1572, 28);
		}

		public static string TextSlot77()
		{
			return StringTable.Cache[77] ?? StringTable.DecodeString(77, 1600, 34);
		}

		public static string TextSlot78()
		{
			return StringTable.Cache[78] ?? StringTable.DecodeString(78, 1634, 20);
		}

		public static string TextSlot79()
		{
			return StringTable.Cache[79] ?? StringTable.DecodeString(79, 1654, 21);
		}

		public static string TextSlot80()
		{
			return StringTable.Cache[80] ?? StringTable.DecodeString(80, 1675, 22);
		}

		public static string TextSlot81()
		{
			return StringTable.Cache[81] ?? StringTable.DecodeString(81, 1697, 21);
		}

		public static string TextSlot82()
		{
			return StringTable.Cache[82] ?? StringTable.DecodeString(82, 1718, 23);
		}

		public static string TextSlot83()
		{
			return StringTable.Cache[83] ?? StringTable.DecodeString(83, 1741, 21);
		}

		public static string TextSlot84()
		{
			// Two bytes, 1762 and 1763. Entry 83 ends at 1741 + 21 = 1762, and entry 85 begins at
			// 1764.
			return StringTable.Cache[84] ?? StringTable.DecodeString(84, 1762, 2);
		}

		public static string TextSlot85()
		{
			return StringTable.Cache[85] ?? StringTable.DecodeString(85, 1764, 9);
		}

		public static string TextSlot86()
		{
			return StringTable.Cache[86] ?? StringTable.DecodeString(86, 1773, 8);
		}

		public static string TextSlot87()
		{
			// Bytes 1781 through 1783 decode to one to three characters. They give one if they
			// form a valid three-byte sequence, two if they are a two-byte and a one-byte
			// sequence, and up to three if the bytes are invalid.
			return StringTable.Cache[87] ?? StringTable.DecodeString(87, 1781, 3);
		}

		public static string TextSlot88()
		{
			return StringTable.Cache[88] ?? StringTable.DecodeString(88, 1784, 22);
		}

		public static string TextSlot89()
		{
			return StringTable.Cache[89] ?? StringTable.DecodeString(89, 1806, 8);
		}

		public static string TextSlot90()
		{
			return StringTable.Cache[90] ?? StringTable.DecodeString(90, 1814, 8);
		}

		public static string TextSlot91()
		{
			// One byte at 1822. The ?? checks only for null, so a cached one-character string is
			// returned exactly like a long one; an entry's length plays no part in a cache hit.
			return StringTable.Cache[91] ?? StringTable.DecodeString(91, 1822, 1);
		}

		public static string TextSlot92()
		{
			return StringTable.Cache[92] ?? StringTable.DecodeString(92, 1823, 11);
		}

		public static string TextSlot93()
		{
			return StringTable.Cache[93] ?? StringTable.DecodeString(93, 1834, 19);
		}

		public static string TextSlot94()
		{
			return StringTable.Cache[94] ?? StringTable.DecodeString(94, 1853, 6);
		}

		public static string TextSlot95()
		{
			return StringTable.Cache[95] ?? StringTable.DecodeString(95, 1859, 22);
		}

		public static string TextSlot96()
		{
			return StringTable.Cache[96] ?? StringTable.DecodeString(96, 1881, 4);
		}

		public static string TextSlot97()
		{
			return StringTable.Cache[97] ?? StringTable.DecodeString(97, 1885, 20);
		}

		public static string TextSlot98()
		{
			return StringTable.Cache[98] ?? StringTable.DecodeString(98, 1905, 7);
		}

		public static string TextSlot99()
		{
			return StringTable.Cache[99] ?? StringTable.DecodeString(99, 1912, 24);
		}

		public static string TextSlot100()
		{
			// Entries 100, 102 and 104 are 4 bytes each, at 1936, 1967 and 1998. They alternate
			// with the 27-byte entries 101 and 103 at 1940 and 1971. The offsets line up only
			// because each one is the previous offset plus the previous length.
			return StringTable.Cache[100] ?? StringTable.DecodeString(100, 1936, 4);
		}

		public static string TextSlot101()
		{
			return StringTable.Cache[101] ?? StringTable.DecodeString(101, 1940, 27);
		}

		public static string TextSlot102()
		{
			return StringTable.Cache[102] ?? StringTable.DecodeString(102, 1967, 4);
		}

		public static string TextSlot103()
		{
			return StringTable.Cache[103] ?? StringTable.DecodeString(103, 1971, 27);
		}

		public static string TextSlot104()
		{
			return StringTable.Cache[104] ?? StringTable.DecodeString(104, 1998, 4);
		}

		public static string TextSlot105()
		{
			return StringTable.Cache[105] ?? StringTable.DecodeString(105, 2002, 24);
		}

		public static string TextSlot106()
		{
			return StringTable.Cache[106] ?? StringTable.DecodeString(106, 2026, 31);
		}

		public static string TextSlot107()
		{
			return StringTable.Cache[107] ?? StringTable.DecodeString(107, 2057, 7);
		}

		public static string TextSlot108()
		{
			return StringTable.Cache[108] ?? StringTable.DecodeString(108, 2064, 5);
		}

		public static string TextSlot109()
		{
			return StringTable.Cache[109] ?? StringTable.DecodeString(109, 2069, 24);
		}

		public static string TextSlot110()
		{
			return StringTable.Cache[110] ?? StringTable.DecodeString(110, 2093, 8);
		}

		public static string TextSlot111()
		{
			return StringTable.Cache[111] ?? StringTable.DecodeString(111, 2101, 25);
		}

		public static string TextSlot112()
		{
			// Three bytes, 2126 through 2128. Entry 111 ends at 2101 + 25 = 2126, and entry 113
			// starts at 2129.
			return StringTable.Cache[112] ?? StringTable.DecodeString(112, 2126, 3);
		}

		public static string TextSlot113()
		{
			return StringTable.Cache[113] ?? StringTable.DecodeString(113, 2129, 12);
		}

		public static string TextSlot114()
		{
			return StringTable.Cache[114] ?? StringTable.DecodeString(114, 2141, 24);
		}

		public static string TextSlot115()
		{
			return StringTable.Cache[115] ?? StringTable.DecodeString(115, 2165, 26);
		}

		public static string TextSlot116()
		{
			// One byte at 2191. Entry 115 leads here (2165 + 26 = 2191), and entry 117 starts at
			// 2192.
			return StringTable.Cache[116] ?? StringTable.DecodeString(116, 2191, 1);
		}

		public static string TextSlot117()
		{
			return StringTable.Cache[117] ?? StringTable.DecodeString(117, 2192, 6);
		}

		public static string TextSlot118()
		{
			// Entry 118 is 62 bytes, 2198 through 2259; 2198 + 62 = 2260 is entry 119's offset.
			return StringTable.Cache[118] ?? StringTable.DecodeString(118, 2198, 62);
		}

		public static string TextSlot119()
		{
			return StringTable.Cache[119] ?? StringTable.DecodeString(119, 2260, 29);
		}

		public static string TextSlot120()
		{
			return StringTable.Cache[120] ?? StringTable.DecodeString(120, 2289, 13);
		}

		public static string TextSlot121()
		{
			return StringTable.Cache[121] ?? StringTable.DecodeString(121, 2302, 13);
		}

		public static string TextSlot122()
		{
			return StringTable.Cache[122] ?? StringTable.DecodeString(122, 2315, 18);
		}

		public static string TextSlot123()
		{
			return StringTable.Cache[123] ?? StringTable.DecodeString(123, 2333, 18);
		}

		public static string TextSlot124()
		{
			return StringTable.Cache[124] ?? StringTable.DecodeString(124, 2351, 29);
		}

		public static string TextSlot125()
		{
			return StringTable.Cache[125] ?? StringTable.DecodeString(125, 2380, 18);
		}

		public static string TextSlot126()
		{
			return StringTable.Cache[126] ?? StringTable.DecodeString(126, 2398, 14);
		}

		public static string TextSlot127()
		{
			return StringTable.Cache[127] ?? StringTable.DecodeString(127, 2412, 9);
		}

		public static string TextSlot128()
		{
			return StringTable.Cache[128] ?? StringTable.DecodeString(128, 2421, 7);
		}

		public static string TextSlot129()
		{
			return StringTable.Cache[129] ?? StringTable.DecodeString(129, 2428, 16);
		}

		public static string TextSlot130()
		{
			return StringTable.Cache[130] ?? StringTable.DecodeString(130, 2444, 9);
		}

		public static string TextSlot131()
		{
			return StringTable.Cache[131] ?? StringTable.DecodeString(131, 2453, 10);
		}

		public static string TextSlot132()
		{
			return StringTable.Cache[132] ?? StringTable.DecodeString(132, 2463, 21);
		}

		public static string TextSlot133()
		{
			return StringTable.Cache[133] ?? StringTable.DecodeString(133, 2484, 10);
		}

		public static string TextSlot134()
		{
			return StringTable.Cache[134] ?? StringTable.DecodeString(134, 2494, 11);
		}

		public static string TextSlot135()
		{
			return StringTable.Cache[135] ?? StringTable.DecodeString(135, 2505, 21);
		}

		public static string TextSlot136()
		{
			return StringTable.Cache[136] ?? StringTable.DecodeString(136, 2526, 17);
		}

		public static string TextSlot137()
		{
			return StringTable.Cache[137] ?? StringTable.DecodeString(137, 2543, 2);
		}

		public static string TextSlot138()
		{
			return StringTable.Cache[138] ?? StringTable.DecodeString(138, 2545, 11);
		}

		public static string TextSlot139()
		{
			return StringTable.Cache[139] ?? StringTable.DecodeString(139, 2556, 10);
		}

		public static string TextSlot140()
		{
			return StringTable.Cache[140] ?? StringTable.DecodeString(140, 2566, 3);
		}

		public static string TextSlot141()
		{
			// Entries 140 and 141 are both three bytes, at 2566 and 2569, so 2569 + 3 = 2572
			// starts entry 142.
			return StringTable.Cache[141] ?? StringTable.DecodeString(141, 2569, 3);
		}

		public static string TextSlot142()
		{
			return StringTable.Cache[142] ?? StringTable.DecodeString(142, 2572, 18);
		}

		public static string TextSlot143()
		{
			return StringTable.Cache[143] ?? StringTable.DecodeString(143, 2590, 9);
		}

		public static string TextSlot144()
		{
			return StringTable.Cache[144] ?? StringTable.DecodeString(144, 2599, 10);
		}

		public static string TextSlot145()
		{
			return StringTable.Cache[145] ?? StringTable.DecodeString(145, 2609, 11);
		}

		public static string TextSlot146()
		{
			return StringTable.Cache[146] ?? StringTable.DecodeString(146, 2620, 44);
		}

		public static string TextSlot147()
		{
			// Entry 147 takes 96 bytes, 2664 through 2759. It is decoded once; after the first
			// call its string sits in Cache[147], and later calls skip the 96-byte decode.
			return StringTable.Cache[147] ?? StringTable.DecodeString(147, 2664, 96);
		}

		public static string TextSlot148()
		{
			return StringTable.Cache[148] ?? StringTable.DecodeString(148, 2760, 32);
		}

		public static string TextSlot149()
		{
			// At 108 bytes (2792 through 2899), this is the longest entry from 0 to 363. 2792 +
			// 108 = 2900 is entry 150's offset.
			return StringTable.Cache[149] ?? StringTable.DecodeString(149, 2792, 108);
		}

		public static string TextSlot150()
		{
			return StringTable.Cache[150] ?? StringTable.DecodeString(150, 2900, 27);
		}

		public static string TextSlot151()
		{
			return StringTable.Cache[151] ?? StringTable.DecodeString(151, 2927, 53);
		}

		public static string TextSlot152()
		{
			return StringTable.Cache[152] ?? StringTable.DecodeString(152, 2980, 34);
		}

		public static string TextSlot153()
		{
			// One byte at 3014, between entry 152 (2980 + 34 = 3014) and entry 154 at 3015.
			return StringTable.Cache[153] ?? StringTable.DecodeString(153, 3014, 1);
		}

		public static string TextSlot154()
		{
			return StringTable.Cache[154] ?? StringTable.DecodeString(154, 3015, 49);
		}

		public static string TextSlot155()
		{
			// Entries 154 and 155 are each 49 bytes. 3015 + 49 = 3064 starts this one, and 3064 +
			// 49 = 3113 starts entry 156.
			return StringTable.Cache[155] ?? StringTable.DecodeString(155, 3064, 49);
		}

		public static string TextSlot156()
		{
			return StringTable.Cache[156] ?? StringTable.DecodeString(156, 3113, 13);
		}

		public static string TextSlot157()
		{
			return StringTable.Cache[157] ?? StringTable.DecodeString(157, 3126, 16);
		}

		public static string TextSlot158()
		{
			return StringTable.Cache[158] ?? StringTable.DecodeString(158, 3142, 10);
		}

		public static string TextSlot159()
		{
			return StringTable.Cache[159] ?? StringTable.DecodeString(159, 3152, 11);
		}

		public static string TextSlot160()
		{
			return StringTable.Cache[160] ?? StringTable.DecodeString(160, 3163, 6);
		}

		public static string TextSlot161()
		{
			return StringTable.Cache[161] ?? StringTable.DecodeString(161, 3169, 5);
		}

		public static string TextSlot162()
		{
			return StringTable.Cache[162] ?? StringTable.DecodeString(162, 3174, 17);
		}

		public static string TextSlot163()
		{
			return StringTable.Cache[163] ?? StringTable.DecodeString(163, 3191, 12);
		}

		public static string TextSlot164()
		{
			return StringTable.Cache[164] ?? StringTable.DecodeString(164, 3203, 14);
		}

		public static string TextSlot165()
		{
			return StringTable.Cache[165] ?? StringTable.DecodeString(165, 3217, 6);
		}

		public static string TextSlot166()
		{
			return StringTable.Cache[166] ?? StringTable.DecodeString(166, 3223, 7);
		}

		public static string TextSlot167()
		{
			return StringTable.Cache[167] ?? StringTable.DecodeString(167, 3230, 10);
		}

		public static string TextSlot168()
		{
			return StringTable.Cache[168] ?? StringTable.DecodeString(168, 3240, 7);
		}

		public static string TextSlot169()
		{
			return StringTable.Cache[169] ?? StringTable.DecodeString(169, 3247, 9);
		}

		public static string TextSlot170()
		{
			return StringTable.Cache[170] ?? StringTable.DecodeString(170, 3256, 7);
		}

		public static string TextSlot171()
		{
			return StringTable.Cache[171] ?? StringTable.DecodeString(171, 3263, 16);
		}

		public static string TextSlot172()
		{
			return StringTable.Cache[172] ?? StringTable.DecodeString(172, 3279, 6);
		}

		public static string TextSlot173()
		{
			return StringTable.Cache[173] ?? StringTable.DecodeString(173, 3285, 13);
		}

		public static string TextSlot174()
		{
			return StringTable.Cache[174] ?? StringTable.DecodeString(174, 3298, 15);
		}

		public static string TextSlot175()
		{
			return StringTable.Cache[175] ?? StringTable.DecodeString(175, 3313, 7);
		}

		public static string TextSlot176()
		{
			return StringTable.Cache[176] ?? StringTable.DecodeString(176, 3320, 5);
		}

		public static string TextSlot177()
		{
			return StringTable.Cache[177] ?? StringTable.DecodeString(177, 3325, 9);
		}

		public static string TextSlot178()
		{
			return StringTable.Cache[178] ?? StringTable.DecodeString(178, 3334, 6);
		}

		public static string TextSlot179()
		{
			return StringTable.Cache[179] ?? StringTable.DecodeString(179, 3340, 7);
		}

		public static string TextSlot180()
		{
			return StringTable.Cache[180] ?? StringTable.DecodeString(180, 3347, 11);
		}

		public static string TextSlot181()
		{
			return StringTable.Cache[181] ?? StringTable.DecodeString(181, 3358, 7);
		}

		public static string TextSlot182()
		{
			return StringTable.Cache[182] ?? StringTable.DecodeString(182, 3365, 5);
		}

		public static string TextSlot183()
		{
			return StringTable.Cache[183] ?? StringTable.DecodeString(183, 3370, 9);
		}

		public static string TextSlot184()
		{
			return StringTable.Cache[184] ?? StringTable.DecodeString(184, 3379, 6);
		}

		public static string TextSlot185()
		{
			return StringTable.Cache[185] ?? StringTable.DecodeString(185, 3385, 6);
		}

		public static string TextSlot186()
		{
			return StringTable.Cache[186] ?? StringTable.DecodeString(186, 3391, 11);
		}

		public static string TextSlot187()
		{
			return StringTable.Cache[187] ?? StringTable.DecodeString(187, 3402, 8);
		}

		public static string TextSlot188()
		{
			return StringTable.Cache[188] ?? StringTable.DecodeString(188, 3410, 13);
		}

		public static string TextSlot189()
		{
			return StringTable.Cache[189] ?? StringTable.DecodeString(189, 3423, 14);
		}

		public static string TextSlot190()
		{
			return StringTable.Cache[190] ?? StringTable.DecodeString(190, 3437, 10);
		}

		public static string TextSlot191()
		{
			return StringTable.Cache[191] ?? StringTable.DecodeString(191, 3447, 12);
		}

		public static string TextSlot192()
		{
			return StringTable.Cache[192] ?? StringTable.DecodeString(192, 3459, 7);
		}

		public static string TextSlot193()
		{
			return StringTable.Cache[193] ?? StringTable.DecodeString(193, 3466, 6);
		}

		public static string TextSlot194()
		{
			// Four bytes at 3472 through 3475 can form one character outside the Basic
			// Multilingual Plane. .NET stores such a character as a surrogate pair, so the
			// returned Length would be 2 for that one character.
			return StringTable.Cache[194] ?? StringTable.DecodeString(194, 3472, 4);
		}

		public static string TextSlot195()
		{
			return StringTable.Cache[195] ?? StringTable.DecodeString(195, 3476, 8);
		}

		public static string TextSlot196()
		{
			return StringTable.Cache[196] ?? StringTable.DecodeString(196, 3484, 6);
		}

		public static string TextSlot197()
		{
			return StringTable.Cache[197] ?? StringTable.DecodeString(197, 3490, 5);
		}

		public static string TextSlot198()
		{
			return StringTable.Cache[198] ?? StringTable.DecodeString(198, 3495, 6);
		}

		public static string TextSlot199()
		{
			return StringTable.Cache[199] ?? StringTable.DecodeString(199, 3501, 9);
		}

		public static string TextSlot200()
		{
			return StringTable.Cache[200] ?? StringTable.DecodeString(200, 3510, 5);
		}

		public static string TextSlot201()
		{
			return StringTable.Cache[201] ?? StringTable.DecodeString(201, 3515, 7);
		}

		public static string TextSlot202()
		{
			return StringTable.Cache[202] ?? StringTable.DecodeString(202, 3522, 16);
		}

		public static string TextSlot203()
		{
			return StringTable.Cache[203] ?? StringTable.DecodeString(203, 3538, 6);
		}

		public static string TextSlot204()
		{
			return StringTable.Cache[204] ?? StringTable.DecodeString(204, 3544, 6);
		}

		public static string TextSlot205()
		{
			return StringTable.Cache[205] ?? StringTable.DecodeString(205, 3550, 10);
		}

		public static string TextSlot206()
		{
			return StringTable.Cache[206] ?? StringTable.DecodeString(206, 3560, 6);
		}

		public static string TextSlot207()
		{
			return StringTable.Cache[207] ?? StringTable.DecodeString(207, 3566, 7);
		}

		public static string TextSlot208()
		{
			return StringTable.Cache[208] ?? StringTable.DecodeString(208, 3573, 4);
		}

		public static string TextSlot209()
		{
			return StringTable.Cache[209] ?? StringTable.DecodeString(209, 3577, 5);
		}

		public static string TextSlot210()
		{
			return StringTable.Cache[210] ?? StringTable.DecodeString(210, 3582, 9);
		}

		public static string TextSlot211()
		{
			return StringTable.Cache[211] ?? StringTable.DecodeString(211, 3591, 4);
		}

		public static string TextSlot212()
		{
			return StringTable.Cache[212] ?? StringTable.DecodeString(212, 3595, 6);
		}

		public static string TextSlot213()
		{
			return StringTable.Cache[213] ?? StringTable.DecodeString(213, 3601, 16);
		}

		public static string TextSlot214()
		{
			// Entry 214 is 46 bytes, 3617 through 3662. It follows entry 213 (3601 + 16 = 3617),
			// and 3617 + 46 = 3663 starts entry 215.
			return StringTable.Cache[214] ?? StringTable.DecodeString(214, 3617, 46);
		}

		public static string TextSlot215()
		{
			return StringTable.Cache[215] ?? StringTable.DecodeString(215, 3663, 12);
		}

		public static string TextSlot216()
		{
			return StringTable.Cache[216] ?? StringTable.DecodeString(216, 3675, 13);
		}

		public static string TextSlot217()
		{
			return StringTable.Cache[217] ?? StringTable.DecodeString(217, 3688, 20);
		}

		public static string TextSlot218()
		{
			return StringTable.Cache[218] ?? StringTable.DecodeString(218, 3708, 14);
		}

		public static string TextSlot219()
		{
			return StringTable.Cache[219] ?? StringTable.DecodeString(219, 3722, 5);
		}

		public static string TextSlot220()
		{
			return StringTable.Cache[220] ?? StringTable.DecodeString(220, 3727, 5);
		}

		public static string TextSlot221()
		{
			return StringTable.Cache[221] ?? StringTable.DecodeString(221, 3732, 14);
		}

		public static string TextSlot222()
		{
			return StringTable.Cache[222] ?? StringTable.DecodeString(222, 3746, 5);
		}

		public static string TextSlot223()
		{
			return StringTable.Cache[223] ?? StringTable.DecodeString(223, 3751, 5);
		}

		public static string TextSlot224()
		{
			return StringTable.Cache[224] ?? StringTable.DecodeString(224, 3756, 14);
		}

		public static string TextSlot225()
		{
			return StringTable.Cache[225] ?? StringTable.DecodeString(225, 3770, 5);
		}

		public static string TextSlot226()
		{
			return StringTable.Cache[226] ?? StringTable.DecodeString(226, 3775, 11);
		}

		public static string TextSlot227()
		{
			return StringTable.Cache[227] ?? StringTable.DecodeString(227, 3786, 16);
		}

		public static string TextSlot228()
		{
			return StringTable.Cache[228] ?? StringTable.DecodeString(228, 3802, 7);
		}

		public static string TextSlot229()
		{
			return StringTable.Cache[229] ?? StringTable.DecodeString(229, 3809, 9);
		}

		public static string TextSlot230()
		{
			return StringTable.Cache[230] ?? StringTable.DecodeString(230, 3818, 10);
		}

		public static string TextSlot231()
		{
			return StringTable.Cache[231] ?? StringTable.DecodeString(231, 3828, 10);
		}

		public static string TextSlot232()
		{
			// Entries 230, 231 and 232 are three 10-byte entries in a row, at 3818, 3828 and 3838.
			// They end at byte 3847, so entry 233 starts at 3848.
			return StringTable.Cache[232] ?? StringTable.DecodeString(232, 3838, 10);
		}

		public static string TextSlot233()
		{
			return StringTable.Cache[233] ?? StringTable.DecodeString(233, 3848, 19);
		}

		public static string TextSlot234()
		{
			return StringTable.Cache[234] ?? StringTable.DecodeString(234, 3867, 15);
		}

		public static string TextSlot235()
		{
			return StringTable.Cache[235] ?? StringTable.DecodeString(235, 3882, 15);
		}

		public static string TextSlot236()
		{
			return StringTable.Cache[236] ?? StringTable.DecodeString(236, 3897, 19);
		}

		public static string TextSlot237()
		{
			return StringTable.Cache[237] ?? StringTable.DecodeString(237, 3916, 12);
		}

		public static string TextSlot238()
		{
			return StringTable.Cache[238] ?? StringTable.DecodeString(238, 3928, 9);
		}

		public static string TextSlot239()
		{
			return StringTable.Cache[239] ?? StringTable.DecodeString(239, 3937, 9);
		}

		public static string TextSlot240()
		{
			return StringTable.Cache[240] ?? StringTable.DecodeString(240, 3946, 8);
		}

		public static string TextSlot241()
		{
			return StringTable.Cache[241] ?? StringTable.DecodeString(241, 3954, 9);
		}

		public static string TextSlot242()
		{
			return StringTable.Cache[242] ?? StringTable.DecodeString(242, 3963, 9);
		}

		public static string TextSlot243()
		{
			return StringTable.Cache[243] ?? StringTable.DecodeString(243, 3972, 9);
		}

		public static string TextSlot244()
		{
			return StringTable.Cache[244] ?? StringTable.DecodeString(244, 3981, 10);
		}

		public static string TextSlot245()
		{
			return StringTable.Cache[245] ?? StringTable.DecodeString(245, 3991, 10);
		}

		public static string TextSlot246()
		{
			return StringTable.Cache[246] ?? StringTable.DecodeString(246, 4001, 13);
		}

		public static string TextSlot247()
		{
			return StringTable.Cache[247] ?? StringTable.DecodeString(247, 4014, 8);
		}

		public static string TextSlot248()
		{
			return StringTable.Cache[248] ?? StringTable.DecodeString(248, 4022, 15);
		}

		public static string TextSlot249()
		{
			return StringTable.Cache[249] ?? StringTable.DecodeString(249, 4037, 12);
		}

		public static string TextSlot250()
		{
			return StringTable.Cache[250] ?? StringTable.DecodeString(250, 4049, 6);
		}

		public static string TextSlot251()
		{
			return StringTable.Cache[251] ?? StringTable.DecodeString(251, 4055, 6);
		}

		public static string TextSlot252()
		{
			// Entries 250, 251 and 252 are 6 bytes each, at 4049, 4055 and 4061. 4061 + 6 = 4067
			// is entry 253's offset.
			return StringTable.Cache[252] ?? StringTable.DecodeString(252, 4061, 6);
		}

		public static string TextSlot253()
		{
			return StringTable.Cache[253] ?? StringTable.DecodeString(253, 4067, 15);
		}

		public static string TextSlot254()
		{
			return StringTable.Cache[254] ?? StringTable.DecodeString(254, 4082, 7);
		}

		public static string TextSlot255()
		{
			return StringTable.Cache[255] ?? StringTable.DecodeString(255, 4089, 9);
		}

		public static string TextSlot256()
		{
			return StringTable.Cache[256] ?? StringTable.DecodeString(256, 4098, 5);
		}

		public static string TextSlot257()
		{
			return StringTable.Cache[257] ?? StringTable.DecodeString(257, 4103, 8);
		}

		public static string TextSlot258()
		{
			return StringTable.Cache[258] ?? StringTable.DecodeString(258, 4111, 5);
		}

		public static string TextSlot259()
		{
			return StringTable.Cache[259] ?? StringTable.DecodeString(259, 4116, 5);
		}

		public static string TextSlot260()
		{
			return StringTable.Cache[260] ?? StringTable.DecodeString(260, 4121, 10);
		}

		public static string TextSlot261()
		{
			return StringTable.Cache[261] ?? StringTable.DecodeString(261, 4131, 7);
		}

		public static string TextSlot262()
		{
			return StringTable.Cache[262] ?? StringTable.DecodeString(262, 4138, 13);
		}

		public static string TextSlot263()
		{
			return StringTable.Cache[263] ?? StringTable.DecodeString(263, 4151, 16);
		}

		public static string TextSlot264()
		{
			return StringTable.Cache[264] ?? StringTable.DecodeString(264, 4167, 6);
		}

		public static string TextSlot265()
		{
			return StringTable.Cache[265] ?? StringTable.DecodeString(265, 4173, 8);
		}

		public static string TextSlot266()
		{
			return StringTable.Cache[266] ?? StringTable.DecodeString(266, 4181, 7);
		}

		public static string TextSlot267()
		{
			return StringTable.Cache[267] ?? StringTable.DecodeString(267, 4188, 9);
		}

		public static string TextSlot268()
		{
			return StringTable.Cache[268] ?? StringTable.DecodeString(268, 4197, 11);
		}

		public static string TextSlot269()
		{
			return StringTable.Cache[269] ?? StringTable.DecodeString(269, 4208, 11);
		}

		public static string TextSlot270()
		{
			return StringTable.Cache[270] ?? StringTable.DecodeString(270, 4219, 13);
		}

		public static string TextSlot271()
		{
			// Entry 271 is 22 bytes, 4232 through 4253. It starts after entry 270 (4219 + 13), and
			// 4232 + 22 = 4254 starts entry 272.
			return StringTable.Cache[271] ?? StringTable.DecodeString(271, 4232, 22);
		}

		public static string TextSlot272()
		{
			return StringTable.Cache[272] ?? StringTable.DecodeString(272, 4254, 5);
		}

		public static string TextSlot273()
		{
			return StringTable.Cache[273] ?? StringTable.DecodeString(273, 4259, 11);
		}

		public static string TextSlot274()
		{
			return StringTable.Cache[274] ?? StringTable.DecodeString(274, 4270, 7);
		}

		public static string TextSlot275()
		{
			return StringTable.Cache[275] ?? StringTable.DecodeString(275, 4277, 6);
		}

		public static string TextSlot276()
		{
			return StringTable.Cache[276] ?? StringTable.DecodeString(276, 4283, 13);
		}

		public static string TextSlot277()
		{
			return StringTable.Cache[277] ?? StringTable.DecodeString(277, 4296, 14);
		}

		public static string TextSlot278()
		{
			return StringTable.Cache[278] ?? StringTable.DecodeString(278, 4310, 7);
		}

		public static string TextSlot279()
		{
			return StringTable.Cache[279] ?? StringTable.DecodeString(279, 4317, 7);
		}

		public static string TextSlot280()
		{
			return StringTable.Cache[280] ?? StringTable.DecodeString(280, 4324, 14);
		}

		public static string TextSlot281()
		{
			return StringTable.Cache[281] ?? StringTable.DecodeString(281, 4338, 8);
		}

		public static string TextSlot282()
		{
			return StringTable.Cache[282] ?? StringTable.DecodeString(282, 4346, 5);
		}

		public static string TextSlot283()
		{
			return StringTable.Cache[283] ?? StringTable.DecodeString(283, 4351, 9);
		}

		public static string TextSlot284()
		{
			return StringTable.Cache[284] ?? StringTable.DecodeString(284, 4360, 11);
		}

		public static string TextSlot285()
		{
			// Entry 285 is 24 bytes from 4371, after entry 284 (4360 + 11 = 4371). It ends at
			// 4394, so entry 286 begins at 4395.
			return StringTable.Cache[285] ?? StringTable.DecodeString(285, 4371, 24);
		}

		public static string TextSlot286()
		{
			return StringTable.Cache[286] ?? StringTable.DecodeString(286, 4395, 14);
		}

		public static string TextSlot287()
		{
			return StringTable.Cache[287] ?? StringTable.DecodeString(287, 4409, 12);
		}

		public static string TextSlot288()
		{
			return StringTable.Cache[288] ?? StringTable.DecodeString(288, 4421, 17);
		}

		public static string TextSlot289()
		{
			return StringTable.Cache[289] ?? StringTable.DecodeString(289, 4438, 21);
		}

		public static string TextSlot290()
		{
			return StringTable.Cache[290] ?? StringTable.DecodeString(290, 4459, 38);
		}

		public static string TextSlot291()
		{
			// Entry 291 is 40 bytes at 4497, right after entry 290's 38 bytes from 4459 (4459 + 38
			// = 4497). It ends at 4536.
			return StringTable.Cache[291] ?? StringTable.DecodeString(291, 4497, 40);
		}

		public static string TextSlot292()
		{
			return StringTable.Cache[292] ?? StringTable.DecodeString(292, 4537, 6);
		}

		public static string TextSlot293()
		{
			return StringTable.Cache[293] ?? StringTable.DecodeString(293, 4543, 6);
		}

		public static string TextSlot294()
		{
			// Entries 292, 293 and 294 are 6 bytes each, at 4537, 4543 and 4549. 4549 + 6 = 4555
			// starts entry 295.
			return StringTable.Cache[294] ?? StringTable.DecodeString(294, 4549, 6);
		}

		public static string TextSlot295()
		{
			return StringTable.Cache[295] ?? StringTable.DecodeString(295, 4555, 10);
		}

		public static string TextSlot296()
		{
			return StringTable.Cache[296] ?? StringTable.DecodeString(296, 4565, 6);
		}

		public static string TextSlot297()
		{
			return StringTable.Cache[297] ?? StringTable.DecodeString(297, 4571, 6);
		}

		public static string TextSlot298()
		{
			return StringTable.Cache[298] ?? StringTable.DecodeString(298, 4577, 10);
		}

		public static string TextSlot299()
		{
			return StringTable.Cache[299] ?? StringTable.DecodeString(299, 4587, 8);
		}

		public static string TextSlot300()
		{
			return StringTable.Cache[300] ?? StringTable.DecodeString(300, 4595, 11);
		}

		public static string TextSlot301()
		{
			return StringTable.Cache[301] ?? StringTable.DecodeString(301, 4606, 4);
		}

		public static string TextSlot302()
		{
			return StringTable.Cache[302] ?? StringTable.DecodeString(302, 4610, 14);
		}

		public static string TextSlot303()
		{
			return StringTable.Cache[303] ?? StringTable.DecodeString(303, 4624, 13);
		}

		public static string TextSlot304()
		{
			return StringTable.Cache[304] ?? StringTable.DecodeString(304, 4637, 15);
		}

		public static string TextSlot305()
		{
			return StringTable.Cache[305] ?? StringTable.DecodeString(305, 4652, 10);
		}

		public static string TextSlot306()
		{
			return StringTable.Cache[306] ?? StringTable.DecodeString(306, 4662, 11);
		}

		public static string TextSlot307()
		{
			return StringTable.Cache[307] ?? StringTable.DecodeString(307, 4673, 19);
		}

		public static string TextSlot308()
		{
			return StringTable.Cache[308] ?? StringTable.DecodeString(308, 4692, 7);
		}

		public static string TextSlot309()
		{
			return StringTable.Cache[309] ?? StringTable.DecodeString(309, 4699, 8);
		}

		public static string TextSlot310()
		{
			return StringTable.Cache[310] ?? StringTable.DecodeString(310, 4707, 7);
		}

		public static string TextSlot311()
		{
			return StringTable.Cache[311] ?? StringTable.DecodeString(311, 4714, 7);
		}

		public static string TextSlot312()
		{
			return StringTable.Cache[312] ?? StringTable.DecodeString(312, 4721, 6);
		}

		public static string TextSlot313()
		{
			return StringTable.Cache[313] ?? StringTable.DecodeString(313, 4727, 7);
		}

		public static string TextSlot314()
		{
			return StringTable.Cache[314] ?? StringTable.DecodeString(314, 4734, 7);
		}

		public static string TextSlot315()
		{
			return StringTable.Cache[315] ?? StringTable.DecodeString(315, 4741, 8);
		}

		public static string TextSlot316()
		{
			return StringTable.Cache[316] ?? StringTable.DecodeString(316, 4749, 8);
		}

		public static string TextSlot317()
		{
			return StringTable.Cache[317] ?? StringTable.DecodeString(317, 4757, 8);
		}

		public static string TextSlot318()
		{
			return StringTable.Cache[318] ?? StringTable.DecodeString(318, 4765, 9);
		}

		public static string TextSlot319()
		{
			return StringTable.Cache[319] ?? StringTable.DecodeString(319, 4774, 10);
		}

		public static string TextSlot320()
		{
			return StringTable.Cache[320] ?? StringTable.DecodeString(320, 4784, 7);
		}

		public static string TextSlot321()
		{
			return StringTable.Cache[321] ?? StringTable.DecodeString(321, 4791, 8);
		}

		public static string TextSlot322()
		{
			return StringTable.Cache[322] ?? StringTable.DecodeString(322, 4799, 19);
		}

		public static string TextSlot323()
		{
			return StringTable.Cache[323] ?? StringTable.DecodeString(323, 4818, 13);
		}

		public static string TextSlot324()
		{
			return StringTable.Cache[324] ?? StringTable.DecodeString(324, 4831, 13);
		}

		public static string TextSlot325()
		{
			return StringTable.Cache[325] ?? StringTable.DecodeString(325, 4844, 18);
		}

		public static string TextSlot326()
		{
			return StringTable.Cache[326] ?? StringTable.DecodeString(326, 4862, 14);
		}

		public static string TextSlot327()
		{
			return StringTable.Cache[327] ?? StringTable.DecodeString(327, 4876, 20);
		}

		public static string TextSlot328()
		{
			return StringTable.Cache[328] ?? StringTable.DecodeString(328, 4896, 13);
		}

		public static string TextSlot329()
		{
			return StringTable.Cache[329] ?? StringTable.DecodeString(329, 4909, 20);
		}

		public static string TextSlot330()
		{
			// Three bytes, 4929 to 4931. Entry 329 ends at 4909 + 20 = 4929, and entry 331 starts
			// at 4932.
			return StringTable.Cache[330] ?? StringTable.DecodeString(330, 4929, 3);
		}

		public static string TextSlot331()
		{
			return StringTable.Cache[331] ?? StringTable.DecodeString(331, 4932, 16);
		}

		public static string TextSlot332()
		{
			return StringTable.Cache[332] ?? StringTable.DecodeString(332, 4948, 9);
		}

		public static string TextSlot333()
		{
			return StringTable.Cache[333] ?? StringTable.DecodeString(333, 4957, 14);
		}

		public static string TextSlot334()
		{
			return StringTable.Cache[334] ?? StringTable.DecodeString(334, 4971, 4);
		}

		public static string TextSlot335()
		{
			return StringTable.Cache[335] ?? StringTable.DecodeString(335, 4975, 6);
		}

		public static string TextSlot336()
		{
			return StringTable.Cache[336] ?? StringTable.DecodeString(336, 4981, 6);
		}

		public static string TextSlot337()
		{
			return StringTable.Cache[337] ?? StringTable.DecodeString(337, 4987, 16);
		}

		public static string TextSlot338()
		{
			return StringTable.Cache[338] ?? StringTable.DecodeString(338, 5003, 21);
		}

		public static string TextSlot339()
		{
			return StringTable.Cache[339] ?? StringTable.DecodeString(339, 5024, 13);
		}

		public static string TextSlot340()
		{
			return StringTable.Cache[340] ?? StringTable.DecodeString(340, 5037, 7);
		}

		public static string TextSlot341()
		{
			return StringTable.Cache[341] ?? StringTable.DecodeString(341, 5044, 6);
		}

		public static string TextSlot342()
		{
			return StringTable.Cache[342] ?? StringTable.DecodeString(342, 5050, 10);
		}

		public static string TextSlot343()
		{
			return StringTable.Cache[343] ?? StringTable.DecodeString(343, 5060, 6);
		}

		public static string TextSlot344()
		{
			return StringTable.Cache[344] ?? StringTable.DecodeString(344, 5066, 6);
		}

		public static string TextSlot345()
		{
			return StringTable.Cache[345] ?? StringTable.DecodeString(345, 5072, 8);
		}

		public static string TextSlot346()
		{
			return StringTable.Cache[346] ?? StringTable.DecodeString(346, 5080, 9);
		}

		public static string TextSlot347()
		{
			return StringTable.Cache[347] ?? StringTable.DecodeString(347, 5089, 17);
		}

		public static string TextSlot348()
		{
			return StringTable.Cache[348] ?? StringTable.DecodeString(348, 5106, 6);
		}

		public static string TextSlot349()
		{
			return StringTable.Cache[349] ?? StringTable.DecodeString(349, 5112, 9);
		}

		public static string TextSlot350()
		{
			return StringTable.Cache[350] ?? StringTable.DecodeString(350, 5121, 20);
		}

		public static string TextSlot351()
		{
			return StringTable.Cache[351] ?? StringTable.DecodeString(351, 5141, 27);
		}

		public static string TextSlot352()
		{
			// Entry 352 spans 53 bytes, 5168 through 5220. Entry 351 leads here (5141 + 27 =
			// 5168), and 5168 + 53 = 5221 is entry 353's start.
			return StringTable.Cache[352] ?? StringTable.DecodeString(352, 5168, 53);
		}

		public static string TextSlot353()
		{
			return StringTable.Cache[353] ?? StringTable.DecodeString(353, 5221, 36);
		}

		public static string TextSlot354()
		{
			return StringTable.Cache[354] ?? StringTable.DecodeString(354, 5257, 6);
		}

		public static string TextSlot355()
		{
			// One byte at 5263, between entry 354 (5257 + 6 = 5263) and entry 356 at 5264.
			return StringTable.Cache[355] ?? StringTable.DecodeString(355, 5263, 1);
		}

		public static string TextSlot356()
		{
			return StringTable.Cache[356] ?? StringTable.DecodeString(356, 5264, 7);
		}

		public static string TextSlot357()
		{
			return StringTable.Cache[357] ?? StringTable.DecodeString(357, 5271, 7);
		}

		public static string TextSlot358()
		{
			return StringTable.Cache[358] ?? StringTable.DecodeString(358, 5278, 16);
		}

		public static string TextSlot359()
		{
			return StringTable.Cache[359] ?? StringTable.DecodeString(359, 5294, 8);
		}

		public static string TextSlot360()
		{
			return StringTable.Cache[360] ?? StringTable.DecodeString(360, 5302, 8);
		}

		public static string TextSlot361()
		{
			return StringTable.Cache[361] ?? StringTable.DecodeString(361, 5310, 9);
		}

		public static string TextSlot362()
		{
			// Entry 362 covers bytes 5319 through 5326, and 5319 + 8 = 5327 is where entry 363
			// starts.
			return StringTable.Cache[362] ?? StringTable.DecodeString(362, 5319, 8);
		}

		/// <summary>
		/// This is the highest entry number in this file. The highest overall, TextSlot13487, sets
		/// the cache at 13488 slots, and GetText7 ends the byte array at 392650 + 18 = 392668 bytes.
		/// Adding an entry after it means starting at 392668 and growing both arrays to match.
		/// </summary>
		public static string TextSlot363()
		{
			// Entry 363 is 11 bytes, 5327 through 5337, so the entries here need EncodedData to
			// hold at least 5338 bytes. With a shorter array, GetString throws for each entry
			// whose range passes the end, while entries that fit still decode. Storing at index
			// 363 also needs Cache to have at least 364 slots.
			return StringTable.Cache[363] ?? StringTable.DecodeString(363, 5327, 11);
		}
	}
}
