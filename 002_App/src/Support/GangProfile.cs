/*
 * Builds a cached, sorted list of human ped models from the PedHash enum and turns model names in
 * text into hashes. Entries are deduplicated by hash value keeping the first name, filtered to
 * valid human models, given a spaced display name and a prefixed lookup key, then sorted by
 * display name ignoring case. ParseHash accepts that prefixed form or any raw name, and hashes a
 * raw name with GET_HASH_KEY.
 */
using System.Collections.Generic;
using System.Linq;
using InteractV.Enums;
using System;
using GTA;
using Animations;
using Localization;

namespace Support
{
    internal sealed class PedEntry
    {
        public string DisplayName { get; set; }

        public string LookupKey { get; set; }

        public int Hash { get; set; }

        /// <summary>
        /// ToString returns a fixed fallback string when DisplayName is null.
        /// </summary>
        public override string ToString()
        {
            return this.DisplayName ?? StringTable.IQ();
        }
    }
}

namespace Support
{
    internal static class PedLookup
    {
        private const string PedHashPrefix = "pedhash:";

        /// <summary>
        /// Filled on the first GetEntries call; every later call returns the same list.
        /// </summary>
        private static IReadOnlyList<PedEntry> cachedEntries;

        public static IReadOnlyList<PedEntry> GetEntries()
        {
            if (cachedEntries != null)
            {
                return cachedEntries;
            }

            // GroupBy on the value keeps the first enum name when several names share one hash,
            // and names that are blank or hash to 0 are dropped earlier.
            cachedEntries = Enum.GetValues(typeof(PedHash)).Cast<PedHash>()
                .Select(hash => new Pair<string, int>(Enum.GetName(typeof(PedHash), hash), (int)hash))
                .Where(pair => !string.IsNullOrWhiteSpace(pair.First()) && pair.Second() != 0)
                .GroupBy(pair => pair.Second())
                .Select(group => group.First())
                .Where(pair =>
                {
                    Model model = new Model(pair.Second());
                    return model.IsValid && model.IsHumanPed;
                })
                .Select(pair => new PedEntry
                {
                    DisplayName = SplitCamelCase(pair.First()),
                    LookupKey = StringTable.aPN() + pair.First(),
                    Hash = pair.Second()
                })
                .OrderBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return cachedEntries;
        }

        /// <summary>
        /// Null is replaced by a fixed fallback before trimming. A prefixed name that is not a
        /// PedHash member, ignoring case, falls through and is hashed whole, prefix included. An
        /// empty trimmed name returns 0.
        /// </summary>
        public static int ParseHash(string name)
        {
            string trimmed = (name ?? StringTable.IQ()).Trim();
            if (trimmed.StartsWith(StringTable.aPN(), StringComparison.OrdinalIgnoreCase) && Enum.TryParse(trimmed.Substring(StringTable.aPN().Length), true, out PedHash pedHash))
            {
                return (int)pedHash;
            }

            if (!string.IsNullOrEmpty(trimmed))
            {
                return GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_HASH_KEY, new GTA.Native.InputArgument[] { trimmed });
            }

            return 0;
        }

        /// <summary>
        /// Unprefixed names come back trimmed but otherwise unchanged. Prefixed ones lose the
        /// prefix and are split at case changes, without checking that they are enum members.
        /// </summary>
        public static string NormalizeName(string name)
        {
            string trimmed = (name ?? StringTable.IQ()).Trim();
            if (!trimmed.StartsWith(StringTable.aPN(), StringComparison.OrdinalIgnoreCase))
            {
                return trimmed;
            }

            return SplitCamelCase(trimmed.Substring(StringTable.aPN().Length));
        }

        /// <summary>
        /// A space goes before an uppercase letter that follows a lowercase one, so
        /// "FreemodeMale01" becomes "Freemode Male01" and runs of capitals such as "ABCDef" stay
        /// joined.
        /// </summary>
        private static string SplitCamelCase(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return StringTable.IQ();
            }

            List<char> chars = new List<char>(text.Length + 8) { text[0] };
            for (int index = 1; index < text.Length; index++)
            {
                char current = text[index];
                if (char.IsUpper(current) && char.IsLower(text[index - 1]))
                {
                    chars.Add(' ');
                }

                chars.Add(current);
            }

            return new string(chars.ToArray());
        }
    }
}
