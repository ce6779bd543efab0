/*
 * Small helpers for lists of ped position tuples: converting them to zone positions, finding the
 * most common label among chosen entries, and averaging positions.
 */
using System.Collections.Generic;
using GTA.Math;
using InteractV.Configuration;

namespace ActionDispatch
{
    /// <summary>Small helpers for groups of ped positions.</summary>
    internal static class GroupMath
    {
        /// <summary>
        /// Copies the position and heading of each entry; the tuple's bool is ignored and
        /// InScenario is always set to true.
        /// </summary>
        public static List<GangZonePosition> ToZonePositions(List<(Vector3, float, bool)> peds)
        {
            List<GangZonePosition> positions = new List<GangZonePosition>(peds.Count);
            foreach ((Vector3, float, bool) entry in peds)
            {
                Vector3 position = entry.Item1;
                float heading = entry.Item2;
                positions.Add(new GangZonePosition { X = position.X, Y = position.Y, Z = position.Z, Heading = heading, InScenario = true });
            }
            return positions;
        }

        /// <summary>
        /// Counts the labels at the given indices and returns the most frequent one. For example,
        /// labels a, b, a give a. On a tie, the label reached first while enumerating the
        /// dictionary wins.
        /// </summary>
        public static string MajorityLabel(List<int> indices, List<(Vector3, float, string, bool)> peds)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (int index in indices)
            {
                string label = peds[index].Item3;
                counts.TryGetValue(label, out int count);
                counts[label] = count + 1;
            }

            // The starting value is replaced on the first loop pass, since every counted label has
            // at least 1. The indexing still requires indices to be non-empty.
            string best = peds[indices[0]].Item3;
            int bestCount = 0;
            foreach (KeyValuePair<string, int> pair in counts)
            {
                if (pair.Value > bestCount)
                {
                    bestCount = pair.Value;
                    best = pair.Key;
                }
            }
            return best;
        }

        /// <summary>
        /// Takes the arithmetic mean of the positions, ignoring heading and the bool. An empty list
        /// returns Vector3.Zero instead of dividing by zero.
        /// </summary>
        public static Vector3 Centroid(List<(Vector3, float, bool)> peds)
        {
            if (peds.Count == 0)
                return Vector3.Zero;

            float sumX = 0f;
            float sumY = 0f;
            float sumZ = 0f;
            foreach ((Vector3, float, bool) entry in peds)
            {
                sumX += entry.Item1.X;
                sumY += entry.Item1.Y;
                sumZ += entry.Item1.Z;
            }
            return new Vector3(sumX / peds.Count, sumY / peds.Count, sumZ / peds.Count);
        }
    }
}
