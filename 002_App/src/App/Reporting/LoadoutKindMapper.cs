/*
 * Converts between kind names and Mood values, comparing names case-insensitively. Unknown or null
 * names parse to Mood.B, and values other than Mood.A and Mood.a map to StringTable.BvE().
 */
using System;
using Localization;
namespace App.Reporting
{
	internal static class LoadoutKindMapper
	{
		public static Mood ParseKind(string name)
		{
			if (string.Equals(name, StringTable.Bvd(), StringComparison.OrdinalIgnoreCase))
			{
				return Mood.A;
			}
			if (string.Equals(name, StringTable.TextSlot100(), StringComparison.OrdinalIgnoreCase))
			{
				return Mood.a;
			}
			return Mood.B;
		}

		public static string KindToName(Mood kind)
		{
			switch (kind)
			{
			case Mood.A:
				return StringTable.Bvd();
			case Mood.a:
				return StringTable.TextSlot100();
			default:
				return StringTable.BvE();
			}
		}
	}
}
