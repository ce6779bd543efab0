/*
 * Loads robbery shop definitions from XML into a static list and answers proximity queries against
 * them. Load clears the list and asks ResourceLoader for merged XML documents, passing the user
 * file path only when that file exists. Each shop node becomes a RobberyShop with clamped radii
 * and chance, plus the parking child nodes whose three coordinates all parse. FindNearest returns
 * the closest loaded shop within a distance cap. A shop's SelectParkingPosition picks one of its
 * parking spots relative to a caller position. Load errors appear as a ticker notification, and
 * shops added before the error stay in the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using GTA;
using GTA.Math;
using GTA.UI;
using InteractV.Helpers;
using Localization;

namespace InteractV.Configuration
{
    /// <summary>
    /// Mutable data for one shop; the coordinates are public fields, and Position builds a fresh
    /// vector from them on each access.
    /// </summary>
    public sealed class RobberyShop
    {
        /// <summary>Multiple candidate parking spots; the robbery picks one of them.</summary>
        public readonly List<Vector3> ParkingPositions = new List<Vector3>();

        /// <summary>Spots at most this much farther from the shop than the closest spot still qualify.</summary>
        private const float FarMarginOfError = 8.0f;

        public string Name;

        public float X;

        public float Y;

        public float Z;

        /// <summary>
        /// Load never sets this below 10, whatever the file says.
        /// </summary>
        public float SearchRadius = 35f;

        /// <summary>
        /// Load never sets this below 3.
        /// </summary>
        public float EntryRadius = 12f;

        /// <summary>0..100, clamped on load.</summary>
        public int ShopkeeperDefenseChance = 20;

        /// <summary>
        /// Computed on each access, so changes to X, Y or Z take effect at once.
        /// </summary>
        public Vector3 Position => new Vector3(X, Y, Z);

        /// <summary>
        /// Picks the parking spot to use for this call from <see cref="ParkingPositions"/>: among the spots
        /// that are at most <see cref="FarMarginOfError"/> farther from the shop than the closest spot,
        /// the one closest to <paramref name="from"/> wins.
        /// </summary>
        public Vector3 SelectParkingPosition(Vector3 from)
        {
            // A shop with no parking spots uses its own position as the parking position.
            if (ParkingPositions.Count == 0)
            {
                return Position;
            }

            Vector3 position = Position;
            // First pass: the distance from the shop to its nearest parking spot sets the baseline
            // for the margin test.
            float closestSpotDistance = float.MaxValue;
            foreach (Vector3 parkingPosition in ParkingPositions)
            {
                float spotDistance = parkingPosition.DistanceTo(position);
                if (spotDistance < closestSpotDistance)
                {
                    closestSpotDistance = spotDistance;
                }
            }

            // The spot closest to the shop always passes the margin test, so the loop always
            // replaces this initial value.
            Vector3 result = ParkingPositions[0];
            float bestDistanceFromCaller = float.MaxValue;
            foreach (Vector3 candidate in ParkingPositions)
            {
                // Example: spots 5, 10 and 20 units from the shop give a limit of 5 + 8 = 13, so
                // only the first two remain candidates; a spot exactly at the limit still counts.
                if (!(candidate.DistanceTo(position) > closestSpotDistance + FarMarginOfError))
                {
                    float distanceFromCaller = candidate.DistanceTo(from);
                    // A candidate must be strictly closer to the caller to win, so on a tie the
                    // earlier spot in the list is kept.
                    if (!(distanceFromCaller >= bestDistanceFromCaller))
                    {
                        result = candidate;
                        bestDistanceFromCaller = distanceFromCaller;
                    }
                }
            }

            return result;
        }
    }

    public static class RobberyShopStore
    {
        private static readonly List<RobberyShop> Shops = new List<RobberyShop>();

        /// <summary>
        /// Exposes the live list read-only; its contents change whenever Load runs.
        /// </summary>
        public static IReadOnlyList<RobberyShop> All => Shops;

        public static RobberyShop FindNearest(Vector3 pos, float maxDistance = 45f)
        {
            RobberyShop result = null;
            // Squared distances are compared so that no square root is needed; with the default of
            // 45 the limit is 2025. A shop exactly at maxDistance is excluded, an earlier shop
            // wins a tie, and null is returned when none is in range.
            float bestDistanceSquared = maxDistance * maxDistance;
            for (int i = 0; i < Shops.Count; i++)
            {
                RobberyShop robberyShop = Shops[i];
                float distanceSquared = pos.DistanceToSquared(robberyShop.Position);
                if (distanceSquared < bestDistanceSquared)
                {
                    bestDistanceSquared = distanceSquared;
                    result = robberyShop;
                }
            }

            return result;
        }

        public static void Load()
        {
            // Clearing first makes a reload replace the shops rather than add to them.
            Shops.Clear();
            string robberyShopsPath = PathConfig.GetRobberyShopsPath();
            // The user file is passed only when it exists; otherwise paths is null.
            string[] paths = (File.Exists(robberyShopsPath) ? new[] { robberyShopsPath } : null);
            try
            {
                foreach (KeyValuePair<string, XmlDocument> mergedXml in ResourceLoader.GetMergedXmls(StringTable.bQa(), paths, null))
                {
                    XmlNodeList shopNodes = mergedXml.Value.SelectNodes(StringTable.bQB());
                    if (shopNodes == null)
                    {
                        continue;
                    }

                    foreach (XmlNode shopNode in shopNodes)
                    {
                        float x = ReadFloat(shopNode, StringTable.aWH());
                        float y = ReadFloat(shopNode, StringTable.BeX());
                        float z = ReadFloat(shopNode, StringTable.Bex());
                        // A missing or unparsable coordinate reads as 0, so a shop node whose
                        // three coordinates are all zero or absent is skipped.
                        if (!(x == 0f) || !(y == 0f) || !(z == 0f))
                        {
                            // An absent name falls back to a formatted string with a 1-based count
                            // of the shops kept so far, so the third kept shop gets 3. A
                            // whitespace-only name trims to an empty string and does not fall
                            // back. Chance is clamped to 0..100, so 150 becomes 100 and -5 becomes
                            // 0.
                            RobberyShop robberyShop = new RobberyShop
                            {
                                Name = ReadString(shopNode, StringTable.agG()) ?? string.Format(StringTable.bQb(), Shops.Count + 1),
                                X = x,
                                Y = y,
                                Z = z,
                                SearchRadius = Math.Max(10f, ReadFloat(shopNode, StringTable.bdc(), 35f)),
                                EntryRadius = Math.Max(3f, ReadFloat(shopNode, StringTable.BEy(), 12f)),
                                ShopkeeperDefenseChance = Math.Max(0, Math.Min(100, ReadInt(shopNode, StringTable.bQC(), 20)))
                            };

                            foreach (XmlNode parkingNode in shopNode.SelectNodes(StringTable.bBi()))
                            {
                                // NaN is the fallback here, unlike for shops, so a parking spot
                                // missing any coordinate is dropped, while a real 0 coordinate is
                                // kept.
                                float parkingX = ReadFloat(parkingNode, StringTable.aWH(), float.NaN);
                                float parkingY = ReadFloat(parkingNode, StringTable.BeX(), float.NaN);
                                float parkingZ = ReadFloat(parkingNode, StringTable.Bex(), float.NaN);
                                if (!float.IsNaN(parkingX) && !float.IsNaN(parkingY) && !float.IsNaN(parkingZ))
                                {
                                    robberyShop.ParkingPositions.Add(new Vector3(parkingX, parkingY, parkingZ));
                                }
                            }

                            Shops.Add(robberyShop);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop, so any later shops and documents are not loaded.
                Notification.PostTicker(StringTable.bQc() + ex.Message, true, true);
            }
        }

        private static float ReadFloat(XmlNode node, string name, float fallback = 0f)
        {
            string value = node.Attributes?[name]?.Value;
            // Invariant culture makes "1.5" parse the same under any system locale; absent or bad
            // text returns the fallback.
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
            {
                return fallback;
            }

            return result;
        }

        // Reads a trimmed string attribute (null when missing).
        private static string ReadString(XmlNode node, string name)
        {
            // A whitespace-only value becomes an empty string, not null.
            string text = node.Attributes?[name]?.Value;
            return ((text == null) ? null : text.Trim());
        }

        private static int ReadInt(XmlNode node, string name, int fallback)
        {
            string value = node.Attributes?[name]?.Value;
            // Only whole numbers parse, so a value like "20.5" gives the fallback.
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
            {
                return fallback;
            }

            return result;
        }
    }
}
