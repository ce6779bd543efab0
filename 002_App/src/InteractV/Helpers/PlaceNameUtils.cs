/*
 * Turns world positions into display text through game natives: a street name for each position,
 * cached on an 8-metre grid, and a zone code. The zone code is mapped to a readable area name or
 * tested against fixed rural and military code sets. Describe and DescribeWithZone combine the two
 * lookups, trying the street first, then the zone, then a caller fallback. ClearUnknown turns
 * blank or unknown native results into the TextSlot864 placeholder, and length checks on the
 * cleaned results decide which name is returned. Only street names are cached; zone lookups call
 * the game each time.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using Localization;

namespace InteractV.Helpers
{
    /// <summary>
    /// Converts world coordinates into player-facing text names:
    /// street names (e.g. "Davis Quartz") and coarse area names (e.g. "Davis").
    /// </summary>
    public static class PlaceNameUtils
    {
        // Positions are quantized to this grid so nearby lookups share a cached name.
        private const int GridMeters = 8;
        /// <summary>
        /// Upper bound on cached street names. When it is reached the whole cache is emptied rather
        /// than single entries evicted, so memory stays bounded but the next lookups are all cold.
        /// </summary>
        private const int CacheLimit = 512;
        /// <summary>
        /// Maps a grid key from CacheKey to a street name. The placeholder stored after a failed or
        /// unknown lookup is kept too, so a failed position is not asked again until the cache is
        /// cleared.
        /// </summary>
        private static readonly Dictionary<long, string> cache = new Dictionary<long, string>();
        /// <summary>
        /// Zone codes treated as rural. They are compared ignoring case against the trimmed,
        /// upper-cased code from GetZoneCode.
        /// </summary>
        private static readonly HashSet<string> runtimeRuralZones = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            StringTable.TextSlot4319(),
            StringTable.TextSlot4320(),
            StringTable.TextSlot4321(),
            StringTable.TextSlot4322(),
            StringTable.TextSlot4323(),
            StringTable.TextSlot4324(),
            StringTable.TextSlot4325(),
            StringTable.TextSlot4326(),
            StringTable.TextSlot4327(),
            StringTable.TextSlot4328(),
            StringTable.TextSlot4329(),
            StringTable.TextSlot4330(),
            StringTable.TextSlot4331(),
            StringTable.TextSlot4332(),
            StringTable.TextSlot4333(),
            StringTable.TextSlot4334(),
            StringTable.TextSlot4335(),
            StringTable.TextSlot4336(),
            StringTable.TextSlot4337(),
            StringTable.TextSlot4338(),
            StringTable.TextSlot4339(),
            StringTable.TextSlot4340(),
            StringTable.TextSlot4341(),
            StringTable.TextSlot4342()
        };
        /// <summary>
        /// Zone codes treated as military; IsUrbanZone counts any code found in neither set as
        /// urban.
        /// </summary>
        private static readonly HashSet<string> runtimeMilitaryZones = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            StringTable.TextSlot4343(),
            StringTable.TextSlot4344()
        };

        public static string GetStreetName(Vector3 position)
        {
            // Positions that round to the same 8-metre cell share one key, so a point a few metres
            // away reuses the cached name without a native call.
            long key = CacheKey(position);
            if (cache.TryGetValue(key, out string cached))
            {
                return cached;
            }

            string typed = StringTable.TextSlot864();
            try
            {
                OutputArgument streetHash = new OutputArgument();
                OutputArgument crossingHash = new OutputArgument();
                // Fills the hash of the road at the point and of a crossing road; only the first
                // hash is turned into text below.
                Function.Call(Hash.GET_STREET_NAME_AT_COORD,
                    position.X, position.Y, position.Z, streetHash, crossingHash);

                string resolved = Function.Call<string>(Hash.GET_STREET_NAME_FROM_HASH_KEY,
                    streetHash.GetResult<uint>());
                // A blank name or the game's unknown-street text is replaced by the placeholder,
                // which callers test by length.
                typed = ClearUnknown(resolved);
            }
            catch (Exception)
            {
                // Any native failure also yields the placeholder, and that result is still cached
                // below.
                typed = StringTable.TextSlot864();
            }

            // Clears everything at 512 entries, so the next lookups all go back to the game.
            if (cache.Count >= CacheLimit)
            {
                cache.Clear();
            }
            cache[key] = typed;
            return typed;
        }

        /// <summary>
        /// Coarse area name (e.g. "Davis", "Vespucci", "Sandy Shores") for the zone at a position.
        /// </summary>
        public static string GetZoneName(Vector3 position)
        {
            string code = Function.Call<string>(Hash.GET_NAME_OF_ZONE, position.X, position.Y, position.Z);
            return GetZoneNameFromCode(code);
        }

        /// <summary>Raw GTA V zone code, upper-cased.</summary>
        public static string GetZoneCode(Vector3 position)
        {
            string code = Function.Call<string>(Hash.GET_NAME_OF_ZONE, position.X, position.Y, position.Z);
            // Blank codes become the placeholder; other codes are trimmed and upper-cased so set
            // lookups and callers see one spelling.
            return string.IsNullOrWhiteSpace(code) ? StringTable.TextSlot864() : code.Trim().ToUpperInvariant();
        }

        public static bool IsRuralZone(Vector3 position)
        {
            return runtimeRuralZones.Contains(GetZoneCode(position));
        }

        public static bool IsMilitaryZone(Vector3 position)
        {
            return runtimeMilitaryZones.Contains(GetZoneCode(position));
        }

        public static bool IsUrbanZone(Vector3 position)
        {
            string code = GetZoneCode(position);
            // Anything that is neither rural nor military counts as urban, including the
            // placeholder returned for a blank code.
            return !runtimeRuralZones.Contains(code) && !runtimeMilitaryZones.Contains(code);
        }

        public static string GetZoneNameFromCode(string zoneCode)
        {
            if (string.IsNullOrWhiteSpace(zoneCode))
            {
                return StringTable.TextSlot864();
            }
            // Asks the game for the text of the zone's label. If the cleaned result has no
            // characters, the raw code is returned instead, so a non-blank code always gives some
            // text.
            string name = Function.Call<string>(Hash.GET_FILENAME_FOR_AUDIO_CONVERSATION, zoneCode);
            name = ClearUnknown(name);
            return name.Length > 0 ? name : zoneCode;
        }

        /// <summary>
        /// Best-effort readable label for a point: street name when the road is known,
        /// otherwise the zone name, otherwise <paramref name="fallback"/>.
        /// </summary>
        public static string Describe(Vector3 position, string fallback = "")
        {
            string streetName = GetStreetName(position);
            if (streetName.Length > 0)
            {
                return streetName;
            }
            string zoneName = GetZoneName(position);
            return zoneName.Length > 0 ? zoneName : fallback;
        }

        /// <summary>
        /// Like <see cref="Describe"/>, but also appends the zone to a street name when they
        /// differ.
        /// </summary>
        public static string DescribeWithZone(Vector3 position, string fallback = "")
        {
            string streetName = GetStreetName(position);
            string zoneName = GetZoneName(position);

            if (streetName.Length > 0 && zoneName.Length > 0
                && !string.Equals(streetName, zoneName, StringComparison.OrdinalIgnoreCase))
            {
                // Both names are present and differ ignoring case, so they are joined with the
                // TextSlot137 separator; when they match, only the street name is returned below.
                return streetName + StringTable.TextSlot137() + zoneName;
            }

            return streetName.Length > 0 ? streetName : (zoneName.Length > 0 ? zoneName : fallback);
        }

        private static string ClearUnknown(string name)
        {
            if (string.IsNullOrWhiteSpace(name) ||
                string.Equals(name, StringTable.TextSlot4318(), StringComparison.OrdinalIgnoreCase))
            {
                return StringTable.TextSlot864();
            }
            return name.Trim();
        }

        private static long CacheKey(Vector3 position)
        {
            // Divides by the grid size and rounds to the nearest cell, sending .5 to the even
            // cell. For example, X 13 gives 1.625 and cell 2, X 12 gives 1.5 and cell 2, and X 4
            // gives 0.5 and cell 0.
            long gx = (long)Math.Round(position.X / GridMeters);
            long gy = (long)Math.Round(position.Y / GridMeters);
            // Shifts the X cell 20 bits up and XORs in the Y cell. Z is ignored, so points stacked
            // vertically share one name.
            return (gx << 20) ^ gy;
        }
    }
}
