/*
 * Reads the ride-along club settings from a merged XML resource into one ClubDefinition, which
 * Load builds from the RideAlongClubDefinitions element. Load turns child elements into SpawnPoint
 * objects through ReadPoint, and attributes into numbers through ReadInt and ReadFloat, which all
 * get raw attribute text from ReadString. A missing or unparsable number falls back to the default
 * given in its call, and a parsed number is clamped to a fixed range. Load returns null rather
 * than throwing when the document, its root, a required point or a required list is missing, or
 * when any step throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using GTA.Math;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;

namespace App.Reporting
{
    /// <summary>
    /// Plain data filled by ReadPoint; Radius comes from the preloadRadius attribute and is clamped
    /// to 0.5–200.
    /// </summary>
    internal sealed class SpawnPoint
    {
        public Vector3 Position;
        public float Heading;
        public float Radius;
    }

    /// <summary>
    /// The collection fields start empty and are readonly, so they are never null on a returned
    /// instance.
    /// </summary>
    internal sealed class ClubDefinition
    {
        public string Name;
        public readonly List<SpawnPoint> DriverSpawns = new List<SpawnPoint>();
        public readonly List<SpawnPoint> PassengerSpawns = new List<SpawnPoint>();
        public readonly List<SpawnPoint> ParkedVehicleSpawns = new List<SpawnPoint>();
        public readonly HashSet<GangId> Gangs = new HashSet<GangId>();
        public readonly List<SpawnPoint> Checkpoints = new List<SpawnPoint>();
        /// <summary>
        /// On an instance returned by Load, these four points are non-null.
        /// </summary>
        public SpawnPoint PickupPoint;
        public SpawnPoint DropPoint;
        public SpawnPoint VehicleSpawn;
        public SpawnPoint PedSpawn;
        public int CooperationChance;
        public int ReactionChance;
        public int RelationshipLevel;
        /// <summary>
        /// After Load both counts lie in 1–8 and MaxPassengers is at least MinPassengers.
        /// </summary>
        public int MinPassengers;
        public int MaxPassengers;
        public float DistanceToStart;
        public float ViewDistance;
        public float SpeedLimit;
        public float ChaseDistance;

        public static ClubDefinition Load(Config config)
        {
            try
            {
                string ridePath = PathConfig.GetRideAlongClubDefinitionPath();
                // Only an existing file is passed as an override path; otherwise null goes to
                // ResourceLoader.
                string[] paths = File.Exists(ridePath) ? new[] { ridePath } : null;
                Dictionary<string, XmlDocument> xmls =
                    ResourceLoader.GetMergedXmls("ride_along_club_definitions.xml", paths, config);

                XmlDocument doc;
                // Without this key in the merged set there is nothing to read, so the load ends
                // with a log entry.
                if (!xmls.TryGetValue("RideAlongClubDefinitions", out doc))
                {
                    DebugUtils.Log(config, "RideAlongClubDefinitions not found in merged XML.");
                    return null;
                }

                // The // XPath finds the first element of this name at any depth, not only at the
                // document root.
                XmlNode root = doc.SelectSingleNode("//RideAlongClubDefinitions");
                if (root == null)
                {
                    return null;
                }

                ClubDefinition definitions = new ClubDefinition();
                definitions.Name = ReadString(root, "name", "Ride Along Club");
                // Each single point has its own default preload radius for when preloadRadius is
                // absent; a missing element leaves the field null, which the check below rejects.
                definitions.PickupPoint = ReadPoint(root.SelectSingleNode("takeoffPoint"), 12f);
                definitions.DropPoint = ReadPoint(root.SelectSingleNode("teleportPoint"), 3f);
                definitions.VehicleSpawn = ReadPoint(root.SelectSingleNode("npcTeleportPoint"), 8f);
                definitions.PedSpawn = ReadPoint(root.SelectSingleNode("safehousePoint"), 3f);
                // CooperationChance is read from the transitionHoldDurationMs attribute,
                // defaulting to 35 and clamped to 0–100; each field below likewise takes the
                // attribute named in its call.
                definitions.CooperationChance =
                    ReadInt(root, "transitionHoldDurationMs", 35, 0, 100);
                definitions.ReactionChance =
                    ReadInt(root, "passengerLoadTimeoutMs", 25, 0, 100);
                definitions.RelationshipLevel =
                    ReadInt(root, "passengerExitDistance", 50, 0, 100);
                definitions.MinPassengers =
                    ReadInt(root, "minFollowerSpawnDistanceMeters", 3, 1, 8);
                definitions.MaxPassengers =
                    ReadInt(root, "followerSpawnDistanceMeters", 8, 1, 8);
                definitions.DistanceToStart =
                    ReadFloat(root, "followerSpeedKph", 18f, 5f, 50f);
                definitions.ViewDistance =
                    ReadFloat(root, "followDistanceMeters", 55f, 20f, 150f);
                definitions.SpeedLimit =
                    ReadFloat(root, "teleportFadeWaitMs", 20f, 10f, 40f);
                // For example, "0.05" becomes 0.1 and "abc" falls back to 1.5.
                definitions.ChaseDistance =
                    ReadFloat(root, "teleportFadeDurationMs", 1.5f, 0.1f, 5f);
                // Keeps the range ordered: a minimum of 5 and a maximum of 3 in the XML give
                // MaxPassengers 5.
                definitions.MaxPassengers =
                    Math.Max(definitions.MinPassengers, definitions.MaxPassengers);

                // Each point in these three lists gets default radius 2, and list order follows
                // document order.
                foreach (XmlNode node in root.SelectNodes("takeoffPoints/point"))
                {
                    definitions.DriverSpawns.Add(ReadPoint(node, 2f));
                }

                foreach (XmlNode node in root.SelectNodes("supplyPoints/point"))
                {
                    definitions.PassengerSpawns.Add(ReadPoint(node, 2f));
                }

                foreach (XmlNode node in root.SelectNodes("attackPoints/point"))
                {
                    definitions.ParkedVehicleSpawns.Add(ReadPoint(node, 2f));
                }

                foreach (XmlNode node in root.SelectNodes("targetedGangs/targetedGang"))
                {
                    // A targetedGang with no name attribute passes null to GangId; entries
                    // reporting IsNone are dropped, and the HashSet collapses duplicate names.
                    GangId gangId = new GangId(ReadString(node, "name", null));
                    if (!gangId.IsNone)
                    {
                        definitions.Gangs.Add(gangId);
                    }
                }

                // Checkpoints are optional: an empty list does not fail the load, unlike the three
                // lists above.
                foreach (XmlNode node in root.SelectNodes("safehousePoints/point"))
                {
                    definitions.Checkpoints.Add(ReadPoint(node, 4f));
                }

                // All four single points and the three spawn lists plus the gang set must be
                // present and non-empty, or the whole definition is rejected.
                if (definitions.PickupPoint == null || definitions.DropPoint == null ||
                    definitions.VehicleSpawn == null || definitions.PedSpawn == null ||
                    definitions.DriverSpawns.Count <= 0 || definitions.PassengerSpawns.Count <= 0 ||
                    definitions.ParkedVehicleSpawns.Count <= 0 ||
                    definitions.Gangs.Count <= 0)
                {
                    DebugUtils.Log(config, "RideAlongClubDefinitions is missing required ride-along sections.");
                    return null;
                }

                DebugUtils.Log(config,
                    string.Format("Loaded ride-along club defs: {0}, takeoff points {1}",
                        definitions.Name, definitions.DriverSpawns.Count) +
                    string.Format(", supply points {0}, attack points {1}",
                        definitions.PassengerSpawns.Count, definitions.ParkedVehicleSpawns.Count) +
                    string.Format(", targeted gangs {0}", definitions.Gangs.Count) +
                    string.Format(", min follower spawn distance {0}, follower spawn distance {1}, safehouse points {2}",
                        definitions.MinPassengers, definitions.MaxPassengers, definitions.Checkpoints.Count));
                return definitions;
            }
            catch (Exception ex)
            {
                // Any exception, including one from ResourceLoader or XPath, becomes a logged null
                // result, so callers handle null rather than exceptions.
                DebugUtils.Log(config, "LoadFromFiles error: " + ex.Message);
                return null;
            }
        }

        private static SpawnPoint ReadPoint(XmlNode node, float defaultPreloadRadius)
        {
            // Returning null lets Load's required-point check detect a missing element.
            if (node == null)
            {
                return null;
            }

            SpawnPoint point = new SpawnPoint();
            // Missing coordinates default to 0; x and y are clamped to ±10000, z to -1000–3000.
            point.Position = new Vector3(
                ReadFloat(node, "x", 0f, -10000f, 10000f),
                ReadFloat(node, "y", 0f, -10000f, 10000f),
                ReadFloat(node, "z", 0f, -1000f, 3000f));
            point.Heading = ReadFloat(node, "heading", 0f, 0f, 360f);
            point.Radius = ReadFloat(node, "preloadRadius", defaultPreloadRadius, 0.5f, 200f);
            return point;
        }

        private static string ReadString(XmlNode node, string name, string defaultValue)
        {
            string val = node == null ? null : (node.Attributes?[name]?.Value);
            return val ?? defaultValue;
        }

        private static int ReadInt(XmlNode node, string name, int defaultValue, int min, int max)
        {
            int val;
            // Parsing uses the invariant culture, so text reads the same on any system locale;
            // null text from a missing attribute fails TryParse and yields the default.
            if (!int.TryParse(ReadString(node, name, null),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out val))
            {
                // The default is returned unclamped, so it must lie within min–max by itself.
                return defaultValue;
            }

            // With min 0 and max 100, "150" yields 100 and "-4" yields 0.
            return Math.Max(min, Math.Min(max, val));
        }

        private static float ReadFloat(XmlNode node, string name, float defaultValue, float min, float max)
        {
            float val;
            // NumberStyles.Float accepts a sign, a decimal point and an exponent such as "1e2",
            // but not thousands separators.
            if (!float.TryParse(ReadString(node, name, null),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out val))
            {
                return defaultValue;
            }

            // Same clamp as ReadInt: "0.05" against a 0.1–5 range becomes 0.1.
            return Math.Max(min, Math.Min(max, val));
        }
    }
}
