/*
 * Reads typed values out of XML node attributes. Each reader falls back to a caller-supplied
 * default when the node, its attribute collection or the attribute is missing, or when the text
 * does not parse. Numbers are parsed with the invariant culture, so the machine's locale never
 * changes the result. ReadBlipColor builds on the null-returning ReadString, while ParseRange
 * works on text the caller has already pulled out.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Animations
{
    internal static class XmlAttributeReader
    {
        public static string ReadString(XmlNode node, string name, string defaultValue)
        {
            if (node == null)
            {
                return defaultValue;
            }

            string value = node.Attributes?[name]?.Value;
            // Only a missing attribute yields the default; an attribute holding only whitespace
            // trims to an empty string, and that empty string is returned.
            return value?.Trim() ?? defaultValue;
        }

        /// <summary>Texto do atributo ou null se ausente.</summary>
        public static string ReadString(XmlNode node, string name)
        {
            if (node == null)
            {
                return null;
            }

            return node.Attributes?[name]?.Value?.Trim();
        }

        public static bool ReadBool(XmlNode node, string name, bool defaultValue)
        {
            // Discards the unrecognized raw text that the four-argument overload reports.
            return ReadBool(node, name, defaultValue, out _);
        }

        /// <summary>
        /// Lê um valor booleano. Se o valor não for reconhecido, <paramref name="raw"/>
        /// recebe o texto bruto para o chamador usar como nome de perfil.
        /// </summary>
        public static bool ReadBool(XmlNode node, string name, bool defaultValue, out string raw)
        {
            raw = null;
            if (node == null || node.Attributes == null || node.Attributes[name] == null)
            {
                return defaultValue;
            }

            string text = node.Attributes[name].Value.Trim();
            if (bool.TryParse(text, out bool parsed))
            {
                return parsed;
            }

            // Besides what bool.TryParse accepts, two string-table entries are matched ignoring
            // case, the first mapping to true and the second to false.
            if (string.Equals(text, Localization.StringTable.Oj(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(text, Localization.StringTable.TextSlot104(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Only unrecognized text fills raw. A missing attribute or a recognized value leaves
            // raw null.
            raw = text;
            return defaultValue;
        }

        public static int ReadInt(XmlNode node, string name, int defaultValue)
        {
            if (node == null || node.Attributes == null || node.Attributes[name] == null)
            {
                return defaultValue;
            }

            if (int.TryParse(node.Attributes[name].Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
            {
                return parsed;
            }

            return defaultValue;
        }

        /// <summary>
        /// "5" -&gt; (5,5) | "1-10" -&gt; (1,10) | inválido -&gt; (padrão mínimo, padrão máximo)
        /// </summary>
        public static System.ValueTuple<int, int> ParseRange(string text, int defaultMin, int defaultMax)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return new System.ValueTuple<int, int>(defaultMin, defaultMax);
            }

            // Splitting on every '-' means a leading minus breaks the range form. For "-5", parts
            // are "" and "5", the pair parse fails, and the single parse then returns (-5,-5).
            // "-5-3" gives three parts and fails both parses, so the defaults are returned.
            string[] parts = text.Split(new[] { '-' });
            if (parts.Length == 2 && int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int min) && int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int max))
            {
                // A reversed range is clamped rather than swapped, so "10-1" becomes (10,10).
                return new System.ValueTuple<int, int>(min, Math.Max(min, max));
            }

            if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int single))
            {
                return new System.ValueTuple<int, int>(single, single);
            }

            return new System.ValueTuple<int, int>(defaultMin, defaultMax);
        }

        /// <summary>
        /// Blip no XML: número direto (1, 147) ou nome do enum BlipColor.
        /// </summary>
        public static int ReadBlipColor(XmlNode node, string name, int defaultValue)
        {
            string text = ReadString(node, name);
            if (string.IsNullOrEmpty(text))
            {
                return defaultValue;
            }

            // A plain number is taken as the colour code before any enum-name lookup. Names are
            // then matched ignoring case.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
            {
                return number;
            }

            if (Enum.TryParse(text, true, out GTA.BlipColor color))
            {
                return (int)color;
            }

            return defaultValue;
        }

        public static float ReadFloat(XmlNode node, string name, float defaultValue)
        {
            if (node == null || node.Attributes == null || node.Attributes[name] == null)
            {
                return defaultValue;
            }

            // NumberStyles.Float also accepts exponents and surrounding signs, so "1e3" reads as
            // 1000.
            if (float.TryParse(node.Attributes[name].Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
            {
                return parsed;
            }

            return defaultValue;
        }
    }
}
