/*
 * Keeps a static list of scenario positions read from an XML file and offers lookups by zone, by
 * zone and gang, and by horizontal distance. Load adds every position node that has a zone
 * attribute. AppendAndSave adds one position and rewrites the whole file from the in-memory list.
 * Load and save errors are shown as ticker notifications and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using GTA;
using GTA.Math;
using GTA.UI;
using InteractV.Helpers;
using Localization;

namespace InteractV.Configuration
{
    /// <summary>
    /// One saved spot with a heading, the zone it belongs to and an optional gang reference name.
    /// </summary>
    public sealed class ScenarioPosition
    {
        public float X;

        public float Y;

        public float Z;

        public float Heading;

        public string Zone;

        public string GangRefName;

        public Vector3 ToVector3()
        {
            return new Vector3(X, Y, Z);
        }
    }

    public static class ScenePositionStore
    {
        /// <summary>
        /// Public and mutable; both Load and AppendAndSave add to it, and SavePositions writes it
        /// out in list order.
        /// </summary>
        public static readonly List<ScenarioPosition> All = new List<ScenarioPosition>();

        public static void Load()
        {
            string scenePositionsPath = PathConfig.GetScenePositionsPath();
            // With no file, the list is left as it is and no notification is shown.
            if (!File.Exists(scenePositionsPath))
            {
                return;
            }

            try
            {
                XmlDocument document = new XmlDocument();
                document.Load(scenePositionsPath);
                XmlNodeList positionNodes = document.SelectNodes(StringTable.bQD());
                if (positionNodes == null)
                {
                    return;
                }

                foreach (XmlNode positionNode in positionNodes)
                {
                    // Missing or unparsable numbers become 0 here; unlike shop loading, a position
                    // is not skipped for having zero coordinates.
                    ScenarioPosition scenarioPosition = new ScenarioPosition
                    {
                        X = ScenePositionStore.ReadFloat(positionNode, StringTable.aWH()),
                        Y = ScenePositionStore.ReadFloat(positionNode, StringTable.BeX()),
                        Z = ScenePositionStore.ReadFloat(positionNode, StringTable.Bex()),
                        Heading = ScenePositionStore.ReadFloat(positionNode, StringTable.avK()),
                        Zone = ScenePositionStore.ReadString(positionNode, StringTable.BsW()),
                        GangRefName = ScenePositionStore.ReadString(positionNode, StringTable.gr())
                    };
                    // Only a missing zone attribute drops the node. A whitespace-only zone trims
                    // to an empty string and is kept, but the zone lookups never return it because
                    // they reject an empty query.
                    if (scenarioPosition.Zone != null)
                    {
                        All.Add(scenarioPosition);
                    }
                }
            }
            catch (Exception ex)
            {
                Notification.PostTicker(StringTable.bQd() + ex.Message, true, true);
            }
        }

        public static void AppendAndSave(ScenarioPosition pos)
        {
            // The position is added before saving, so it stays in memory even if the write fails.
            All.Add(pos);
            SavePositions();
        }

        public static List<ScenarioPosition> GetPositionsInZone(string zone)
        {
            List<ScenarioPosition> list = new List<ScenarioPosition>();
            // A null or empty zone returns an empty list; otherwise zones match ordinally,
            // ignoring case.
            if (string.IsNullOrEmpty(zone))
            {
                return list;
            }

            foreach (ScenarioPosition position in All)
            {
                if (string.Equals(position.Zone, zone, StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(position);
                }
            }

            return list;
        }

        public static List<ScenarioPosition> GetPositionsInZone(string zone, string gangRefName)
        {
            List<ScenarioPosition> list = new List<ScenarioPosition>();
            if (string.IsNullOrEmpty(zone))
            {
                return list;
            }

            foreach (ScenarioPosition position in All)
            {
                // Positions without a gang are shared by every gang, while a position with a gang
                // matches only that gang, ignoring case. Example: for query zone "A" and gang "x",
                // zone "a" with no gang or gang "X" matches, but gang "y" does not. A null gang
                // query matches only positions without a gang.
                if (string.Equals(position.Zone, zone, StringComparison.OrdinalIgnoreCase) && (string.IsNullOrEmpty(position.GangRefName) || string.Equals(position.GangRefName, gangRefName, StringComparison.OrdinalIgnoreCase)))
                {
                    list.Add(position);
                }
            }

            return list;
        }

        public static List<ScenarioPosition> GetPositionsNear(Vector3 center, float radius)
        {
            List<ScenarioPosition> list = new List<ScenarioPosition>();
            // Compare squared XY distance against squared radius.
            float radiusSquared = radius * radius;
            foreach (ScenarioPosition position in All)
            {
                float dx = position.X - center.X;
                float dy = position.Y - center.Y;
                // Z is ignored, and the boundary is inclusive: with radius 10, dx 6 and dy 8 give
                // 36 + 64 = 100, which is included.
                if (dx * dx + dy * dy <= radiusSquared)
                {
                    list.Add(position);
                }
            }

            return list;
        }

        private static void SavePositions()
        {
            string scenePositionsPath = PathConfig.GetScenePositionsPath();
            try
            {
                // The whole document is built in memory and written in one call, replacing the
                // file's previous contents.
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.AppendLine(StringTable.bPD());
                stringBuilder.AppendLine(StringTable.bQE());
                foreach (ScenarioPosition position in All)
                {
                    // The gang fragment is built only for a non-empty gang name; otherwise a
                    // separate table string is used.
                    string gangAttribute = ((!string.IsNullOrEmpty(position.GangRefName)) ? StringTable.bQe() + position.GangRefName + StringTable.agw() : StringTable.IQ());
                    // Invariant culture makes decimals in the output use the same format ReadFloat
                    // parses on load, whatever the system locale.
                    stringBuilder.AppendFormat(CultureInfo.InvariantCulture, StringTable.bQF(), position.X, position.Y, position.Z, position.Heading, position.Zone, gangAttribute, Environment.NewLine);
                }

                stringBuilder.AppendLine(StringTable.bQf());
                File.WriteAllText(scenePositionsPath, stringBuilder.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // On failure All already holds the new position, so memory and file now differ
                // until a later save succeeds.
                Notification.PostTicker(StringTable.bQG() + ex.Message, true, true);
            }
        }
        /// <summary>
        /// An absent or unparsable attribute reads as 0, with invariant-culture parsing.
        /// </summary>
        private static float ReadFloat(XmlNode node, string name)
        {
            string value = node.Attributes?[name]?.Value;
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
            {
                return 0f;
            }

            return result;
        }

        // Trimmed string (non-parsed) variant of the attribute read.
        private static string ReadString(XmlNode node, string name)
        {
            // Returns null for an absent attribute, which is how Load recognises a missing zone.
            string text = node.Attributes?[name]?.Value;
            return ((text == null) ? null : text.Trim());
        }

    }
}
