/*
 * Keeps an in-memory, case-insensitive table of gang spots keyed by spot id, and persists it to a
 * single XML file under the storage folder. Load replaces the whole table with the file's
 * contents, and SaveAll rewrites the file from the table. Between those calls, AddSpot,
 * AppendPositions and UpdateOwner change the table in memory only, so nothing reaches disk until
 * SaveAll runs. The lookup methods filter spots by zone and then by distance from either a spot's
 * center or its stored positions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using GTA;
using GTA.Math;
using GTA.UI;

namespace InteractV.Configuration
{
    /// <summary>
    /// Manages stored gang positions per zone.
    /// Each spot is associated with a zone name and stores a center point
    /// and a list of positions.
    /// </summary>
    public static class GangSpotStore
    {
        /// <summary>
        /// Keys compare case-insensitively, so "Grove0" and "grove0" are the same spot, both here
        /// and in GenerateSpotId.
        /// </summary>
        private static readonly Dictionary<string, GangSpot> _spots = new Dictionary<string, GangSpot>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set true only after a parse finishes with at least one spot; it stays false if the file
        /// is missing, empty or throws partway.
        /// </summary>
        public static bool WasLoadedFromDisk { get; private set; }

        // ── Load/Save ──

        public static void Clear()
        {
            _spots.Clear();
            WasLoadedFromDisk = false;
        }

        public static void Load()
        {
            // Clearing first means a missing or unreadable file leaves an empty table rather than
            // stale spots.
            Clear();

            var path = PathConfig.GetGangZonesPath();
            if (!File.Exists(path))
                return;

            try
            {
                var doc = new XmlDocument();
                doc.Load(path);

                // The "//" query matches GangSpot elements at any depth, so the
                // GangZones/GangSpots wrapper written by SaveAll is not required when reading.
                var nodes = doc.SelectNodes("//GangSpot");
                if (nodes == null || nodes.Count == 0)
                    return;

                foreach (XmlNode node in nodes)
                {
                    var spotId = GetAttribute(node, "SpotId");
                    var zone = GetAttribute(node, "Zone");
                    if (string.IsNullOrEmpty(spotId) || string.IsNullOrEmpty(zone))
                        continue;

                    // An empty PreviousOwner is read back as null, mirroring SaveAll, which writes
                    // null as an empty string.
                    var prevOwner = GetAttribute(node, "PreviousOwner");
                    var spot = new GangSpot
                    {
                        SpotId = spotId,
                        Zone = zone,
                        OwnerRefName = GetAttribute(node, "OwnerRefName") ?? string.Empty,
                        PreviousOwner = string.IsNullOrEmpty(prevOwner) ? null : prevOwner,
                        CenterX = GetFloatAttribute(node, "CenterX"),
                        CenterY = GetFloatAttribute(node, "CenterY"),
                        CenterZ = GetFloatAttribute(node, "CenterZ")
                    };

                    var posNodes = node.SelectNodes("Position");
                    if (posNodes != null)
                    {
                        foreach (XmlNode posNode in posNodes)
                        {
                            spot.Positions.Add(new GangZonePosition
                            {
                                X = GetFloatAttribute(posNode, "X"),
                                Y = GetFloatAttribute(posNode, "Y"),
                                Z = GetFloatAttribute(posNode, "Z"),
                                Heading = GetFloatAttribute(posNode, "Heading"),
                                InScenario = GetBoolAttribute(posNode, "InScenario")
                            });
                        }
                    }

                    // If two elements share a SpotId, the later one in the file replaces the
                    // earlier one.
                    _spots[spotId] = spot;
                }

                WasLoadedFromDisk = _spots.Count > 0;
            }
            catch (Exception ex)
            {
                // An exception here can leave the spots parsed before the failure in the table,
                // while WasLoadedFromDisk stays false.
                GTA.UI.Notification.PostTicker("[InteractV] Failed to load gang zones: " + ex.Message, true, true);
            }
        }

        public static void SaveAll()
        {
            var path = PathConfig.GetGangZonesPath();
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("<GangZones>");
                sb.AppendLine("  <GangSpots>");

                // Sorting by key keeps the file order stable from one save to the next;
                // InvariantCulture below makes floats always use '.' so GetFloatAttribute can
                // parse them back.
                foreach (var kvp in _spots.OrderBy(k => k.Key))
                {
                    var spot = kvp.Value;
                    sb.AppendFormat(CultureInfo.InvariantCulture,
                        "    <GangSpot SpotId=\"{0}\" Zone=\"{1}\" OwnerRefName=\"{2}\" PreviousOwner=\"{3}\" CenterX=\"{4}\" CenterY=\"{5}\" CenterZ=\"{6}\">{7}",
                        spot.SpotId,
                        spot.Zone,
                        spot.OwnerRefName ?? string.Empty,
                        spot.PreviousOwner ?? string.Empty,
                        spot.CenterX, spot.CenterY, spot.CenterZ,
                        Environment.NewLine);

                    foreach (var pos in spot.Positions)
                    {
                        sb.AppendFormat(CultureInfo.InvariantCulture,
                            "      <Position X=\"{0}\" Y=\"{1}\" Z=\"{2}\" Heading=\"{3}\" InScenario=\"{4}\" />{5}",
                            pos.X, pos.Y, pos.Z, pos.Heading,
                            pos.InScenario ? "true" : "false",
                            Environment.NewLine);
                    }

                    sb.AppendLine("    </GangSpot>");
                }

                sb.AppendLine("  </GangSpots>");
                sb.AppendLine("</GangZones>");
                // Overwrites the whole file with the current table; spots removed from memory
                // disappear from disk.
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                GTA.UI.Notification.PostTicker("[InteractV] Failed to save gang zones: " + ex.Message, true, true);
            }
        }

        // ── CRUD ──

        public static GangSpot GetSpot(string spotId)
        {
            if (string.IsNullOrEmpty(spotId))
                return null;
            GangSpot spot;
            _spots.TryGetValue(spotId, out spot);
            return spot;
        }

        public static IEnumerable<GangSpot> GetAllSpots()
        {
            // Returns the dictionary's live value collection, so adding a spot while a caller is
            // still enumerating it throws InvalidOperationException.
            return _spots.Values;
        }

        /// <summary>
        /// Lazy iterator: the zone test runs while the caller enumerates, and a null or empty zone
        /// yields nothing.
        /// </summary>
        public static IEnumerable<GangSpot> GetSpotsForZone(string zone)
        {
            if (string.IsNullOrEmpty(zone))
                yield break;
            foreach (var kvp in _spots)
            {
                if (string.Equals(kvp.Value.Zone, zone, StringComparison.OrdinalIgnoreCase))
                    yield return kvp.Value;
            }
        }

        /// <summary>Returns the nearest spot in the given zone to the reference position.</summary>
        public static GangSpot FindNearest(string zone, Vector3 pos, float maxDist)
        {
            GangSpot best = null;
            // Starting at maxDist makes it a hard limit, and the strict < excludes a spot exactly
            // at maxDist. Example: with maxDist 50 and centers at 30 and 20, the 20 spot is
            // returned; if both were over 50, the result is null.
            float bestDist = maxDist;
            foreach (var spot in GetSpotsForZone(zone))
            {
                float dist = spot.GetCenter().DistanceTo(pos);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = spot;
                }
            }
            return best;
        }

        public static GangSpot FindByCenter(string zone, Vector3 center, float matchRadius)
        {
            // Returns the first spot within matchRadius in enumeration order, not the closest one.
            foreach (var spot in GetSpotsForZone(zone))
            {
                if (spot.GetCenter().DistanceTo(center) <= matchRadius)
                    return spot;
            }
            return null;
        }

        public static void AddSpot(GangSpot spot)
        {
            if (spot == null || string.IsNullOrEmpty(spot.SpotId))
                return;
            // Preserve accumulated positions & metadata if the spot is registered again;
            // only the owner is updated.
            if (_spots.ContainsKey(spot.SpotId))
            {
                _spots[spot.SpotId].OwnerRefName = spot.OwnerRefName;
                return;
            }
            _spots[spot.SpotId] = spot;
        }

        /// <summary>
        /// Appends candidate positions to a spot's position list (deduplicated by proximity).
        /// Skips positions already within dedupeRadius of an existing entry.
        /// Respects the cap (stops adding when spot.Positions.Count >= cap).
        /// Returns the number actually appended.
        /// </summary>
        public static int AppendPositions(string spotId, IEnumerable<GangZonePosition> candidates, float dedupeRadius, int cap)
        {
            if (string.IsNullOrEmpty(spotId) || candidates == null)
                return 0;
            GangSpot spot;
            if (!_spots.TryGetValue(spotId, out spot))
                return 0;

            int added = 0;
            foreach (var cand in candidates)
            {
                if (cand == null)
                    break;
                // The cap is checked before each add, so a spot already at or over the cap gets
                // nothing. Example: cap 3 with 2 stored and 2 distinct candidates gives 1 added.
                if (spot.Positions.Count >= cap)
                    break;
                var candPos = cand.ToVector3();
                // Candidates accepted earlier in this same call are already in Positions, so they
                // also count as duplicates for later candidates.
                bool dup = spot.Positions.Any(p => p.ToVector3().DistanceTo(candPos) <= dedupeRadius);
                if (dup)
                    continue;
                spot.Positions.Add(cand);
                added++;
            }
            return added;
        }

        public static GangSpot FindSpotWithSlotNear(string zone, Vector3 pos, float radius)
        {
            GangSpot best = null;
            // Compares each stored position rather than spot centers, and <= lets a later spot
            // replace an earlier one at equal distance. Example: radius 10, spot A with a position
            // at 6 and spot B with one at 4 gives B.
            float bestDist = radius;
            foreach (var spot in GetSpotsForZone(zone))
            {
                foreach (var p in spot.Positions)
                {
                    float dist = p.ToVector3().DistanceTo(pos);
                    if (dist <= bestDist)
                    {
                        bestDist = dist;
                        best = spot;
                    }
                }
            }
            return best;
        }

        public static void UpdateOwner(string spotId, string ownerRefName)
        {
            if (string.IsNullOrEmpty(spotId))
                return;
            GangSpot spot;
            if (_spots.TryGetValue(spotId, out spot))
            {
                // A null owner is stored as empty; an unknown spot id is ignored.
                spot.OwnerRefName = ownerRefName ?? string.Empty;
            }
        }

        public static string GenerateSpotId(string zone)
        {
            int suffix = 0;
            // Picks the smallest free numeric suffix. Example: for zone "Grove" with Grove0 and
            // Grove1 taken, the result is "Grove2".
            while (_spots.ContainsKey(zone + suffix.ToString(CultureInfo.InvariantCulture)))
                suffix++;
            return zone + suffix.ToString(CultureInfo.InvariantCulture);
        }

        // ── XML helpers ──

        private static float GetFloatAttribute(XmlNode node, string name)
        {
            float v;
            var s = node.Attributes?[name]?.Value;
            // A missing or unparsable attribute becomes 0 instead of failing the whole load.
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return 0;
            return v;
        }

        private static bool GetBoolAttribute(XmlNode node, string name)
        {
            var s = node.Attributes?[name]?.Value;
            // Only the text "true", in any letter case, counts as true; a missing attribute, "1"
            // or "yes" are all false.
            return string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static string GetAttribute(XmlNode node, string name)
        {
            // Trimming makes an attribute that holds only whitespace come back empty, so Load's
            // IsNullOrEmpty checks reject it.
            return node.Attributes?[name]?.Value?.Trim();
        }
    }
}
