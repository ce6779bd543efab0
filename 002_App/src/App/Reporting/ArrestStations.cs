/*
 * Loads arrest stations from XML once, caches them in a static list, and answers nearest-station
 * and list queries from that cache. Both public methods call EnsureLoaded first, so the config
 * passed on the first call decides the load and later calls reuse the list. Each document's
 * arrest_station nodes go through TryParseStation, and invalid or repeated ids are logged and left
 * out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using App.Reporting;
using GTA.Math;
using InteractV.Configuration;
using InteractV.Helpers;

namespace App.Reporting;

internal static class ArrestStations
{
    private const string ResourcePrefix = ".definitions.locations.player_arrest_stations.";

    private static List<ArrestStation> stations;

    public static ArrestStation FindNearest(Vector3 origin, Config config)
    {
        EnsureLoaded(config);
        // Sorts by distance in X and Y only, so height is ignored: from origin (0,0,50), a station
        // at (3,4,0) is 5 away. OrderBy is stable, so on a tie the station loaded first wins, and
        // an empty list gives null.
        return Enumerable.FirstOrDefault(Enumerable.OrderBy(stations, (ArrestStation station) => DistanceXY(origin, station.GetPosition())));
    }

    public static IReadOnlyList<ArrestStation> GetStations(Config config)
    {
        EnsureLoaded(config);
        return stations;
    }

    private static void EnsureLoaded(Config config)
    {
        if (stations != null)
        {
            return;
        }
        stations = new List<ArrestStation>();
        // Ids compare ignoring case, so "A1" and "a1" collide; a repeated id is logged and
        // skipped, which keeps the entry met first.
        HashSet<string> seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string localPath = PathConfig.GetPlayerArrestStationsPath();
        // The local file is passed as the only extra file when it exists on disk; otherwise null
        // is passed.
        string[] localFiles = File.Exists(localPath) ? new string[1] { localPath } : null;
        string[] extraFiles = localFiles;
        foreach (KeyValuePair<string, XmlDocument> document in ResourceLoader.GetMergedXmls("definitions/locations/player_arrest_stations/", extraFiles, config))
        {
            XmlNode root = document.Value.SelectSingleNode("definitions/locations/player_arrest_stations");
            if (root == null)
            {
                continue;
            }
            foreach (XmlNode node in root.SelectNodes("arrest_station"))
            {
                if (!TryParseStation(node, out var station))
                {
                    DebugUtils.Log(config, ".definitions.locations.player_arrest_stations." + document.Key + ".xml: invalid <arrest_station> (id/x/y/z/access_z required, numbers finite)");
                }
                else if (!seenIds.Add(station.GetName()))
                {
                    DebugUtils.Log(config, "player arrest stations: duplicate id '" + station.GetName() + "' — later entry replaces earlier");
                }
                else
                {
                    stations.Add(station);
                }
            }
        }
        DebugUtils.Log(config, string.Format("Loaded {0} player arrest station(s)", stations.Count));
    }

    private static bool TryParseStation(XmlNode node, out ArrestStation station)
    {
        station = null;
        string id = GetAttribute(node, "id");
        float x;
        float y;
        float z;
        float dispatchX;
        float dispatchY;
        float dispatchZ;
        float accessZ;
        // The id and all of x, y, z, dispatch_x, dispatch_y, dispatch_z and access_z must be
        // present and finite; evaluation stops at the first failure.
        if (string.IsNullOrWhiteSpace(id) || !TryGetFloat(node, "x", out x) || !TryGetFloat(node, "y", out y) || !TryGetFloat(node, "z", out z) || !TryGetFloat(node, "dispatch_x", out dispatchX) || !TryGetFloat(node, "dispatch_y", out dispatchY) || !TryGetFloat(node, "dispatch_z", out dispatchZ) || !TryGetFloat(node, "access_z", out accessZ))
        {
            return false;
        }
        bool hasHoldX = TryGetFloat(node, "hold_x", out var holdX);
        bool hasHoldY = TryGetFloat(node, "hold_y", out var holdY);
        bool hasHoldZ = TryGetFloat(node, "hold_z", out var holdZ);
        // A hold position is used only when all three hold coordinates parse; with hold_x and
        // hold_y but no hold_z, the exit falls back to (x, y, z) and the heading to access_z.
        bool hasHold = hasHoldX && hasHoldY && hasHoldZ;
        // Optional; a missing or unparseable value leaves it 0.
        TryGetFloat(node, "hold_z_offset", out var holdZOffset);
        station = new ArrestStation();
        station.SetName(id.Trim());
        station.SetPosition(new Vector3(x, y, z));
        station.SetExitPosition(hasHold ? new Vector3(holdX, holdY, holdZ) : new Vector3(x, y, z));
        station.SetHeading(hasHold ? holdZOffset : accessZ);
        station.SetDestination(new Vector3(dispatchX, dispatchY, dispatchZ));
        station.SetRadius(accessZ);
        return true;
    }

    private static string GetAttribute(XmlNode node, string name)
    {
        // Gives an empty string for a null node, a node without attributes or a missing attribute,
        // and TryGetFloat then rejects that.
        return node?.Attributes?[name]?.Value ?? string.Empty;
    }

    private static bool TryGetFloat(XmlNode node, string name, out float value)
    {
        // Invariant culture means "1.5" parses under any system locale and "1,5" does not; NaN and
        // Infinity parse but are rejected.
        return float.TryParse(GetAttribute(node, name), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value);
    }

    private static float DistanceXY(Vector3 from, Vector3 to)
    {
        float dx = from.X - to.X;
        float dy = from.Y - to.Y;
        return (float)Math.Sqrt(dx * dx + dy * dy);
    }
}
