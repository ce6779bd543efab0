/*
 * Keeps the rivalry bookkeeping between gangs in two independent parts. One part is a set of
 * reference-counted hostile pairs: each tracked interaction, group id, or group-id-plus-pair
 * source key adds one reference to an order-free GangPair, and the pair counts as rivals while any
 * reference remains. The first reference and the last release report heat through the
 * addRivalryHeat callback and push a snapshot through relaySnapshot. The other part is directed
 * score maps, one global and one per label, whose values are clamped to the configured floor and
 * cap and removed when they reach 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;

namespace ActionDispatch
{
    /// <summary>
    /// An unordered pair of gangs. The constructor sorts the two by Ref, compared ordinally
    /// ignoring case with null treated as empty, so GangPair(a, b) and GangPair(b, a) are equal,
    /// hash alike and act as one dictionary key.
    /// </summary>
    internal struct GangPair : IEquatable<GangPair>
    {
        public readonly GangId First;
        public readonly GangId Second;

        public GangPair(GangId left, GangId right)
        {
            if (StringComparer.OrdinalIgnoreCase.Compare(left.Ref ?? "", right.Ref ?? "") <= 0)
            {
                this.First = left;
                this.Second = right;
            }
            else
            {
                this.First = right;
                this.Second = left;
            }
        }

        public bool Equals(GangPair other)
        {
            if (First == other.First)
            {
                return Second == other.Second;
            }
            return false;
        }

        public override bool Equals(object obj)
        {
            if (obj is GangPair other)
            {
                return Equals(other);
            }
            return false;
        }

        public override int GetHashCode()
        {
            int num = StringComparer.OrdinalIgnoreCase.GetHashCode(First.Ref ?? "");
            int num2 = StringComparer.OrdinalIgnoreCase.GetHashCode(Second.Ref ?? "");
            // Multiplying by 397 before the XOR makes the hash depend on which gang is First, and
            // the constructor's sort fixes that.
            return num * 397 ^ num2;
        }

        public override string ToString()
        {
            // This text becomes part of the source keys built below, so changing its format
            // changes those keys.
            return $"{First} <-> {Second}";
        }
    }

    internal sealed class RivalryTable
    {
        /// <summary>
        /// References per unordered pair; a pair is present only while its count is 1 or more.
        /// </summary>
        private readonly Dictionary<GangPair, int> hostilityCounts = new Dictionary<GangPair, int>();

        /// <summary>
        /// This map and the two below record which interaction, group id or source key added a
        /// reference. Each key adds at most one reference and releases only the one it added.
        /// </summary>
        private readonly Dictionary<Interaction, GangPair> interactionPairs = new Dictionary<Interaction, GangPair>();

        private readonly Dictionary<string, GangPair> labelPairs = new Dictionary<string, GangPair>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, GangPair> sourcePairs = new Dictionary<string, GangPair>(StringComparer.OrdinalIgnoreCase);

        private readonly Func<GangId, bool> isValidKey;

        private readonly Action<GangId, GangId, int> addRivalryHeat;

        private readonly Action relaySnapshot;

        private readonly Config config;

        /// <summary>
        /// Directed scores keyed by (killer, victim), as SetScore and AddScore store them; a
        /// missing key reads as 0.
        /// </summary>
        private readonly Dictionary<(GangId left, GangId right), int> scores = new Dictionary<(GangId, GangId), int>();

        private readonly Dictionary<string, Dictionary<(GangId victim, GangId killer), int>> labelScores =
            new Dictionary<string, Dictionary<(GangId, GangId), int>>(StringComparer.OrdinalIgnoreCase);

        private TerritoryConfig Territory => config.Territory;

        public IEnumerable<KeyValuePair<(GangId left, GangId right), int>> Scores => scores;

        public int CountScores()
        {
            return scores.Count;
        }

        public void SetScore(GangId killer, GangId victim, int pressure)
        {
            scores[(killer, victim)] = pressure;
        }

        /// <summary>
        /// Increments and returns the new count, so the first call for a pair returns 1. Unlike
        /// ApplyScoreDelta, no clamp is applied.
        /// </summary>
        public int AddScore(GangId killer, GangId victim)
        {
            scores.TryGetValue((killer, victim), out var value);
            scores[(killer, victim)] = value + 1;
            return value + 1;
        }

        public void ClearScores()
        {
            scores.Clear();
        }

        /// <summary>
        /// Calls keep for each source key over a copy of the keys and passes each rejected one to
        /// onRemove. The copy lets the callback change sourcePairs during the loop. Nothing is
        /// removed here, so the callback has to call UntrackSource for the reference to be
        /// released.
        /// </summary>
        public void PruneSources(Func<string, GangPair, bool> keep, Action<string, GangPair> onRemove)
        {
            foreach (string key in sourcePairs.Keys.ToList())
            {
                GangPair pair = sourcePairs[key];
                if (!keep(key, pair) && onRemove != null)
                {
                    onRemove(key, pair);
                }
            }
        }

        /// <summary>
        /// Each callback is required, and a null one throws ArgumentNullException. Config is read
        /// later through Territory for the score limits.
        /// </summary>
        public RivalryTable(Config config, Func<GangId, bool> isValidKey, Action<GangId, GangId, int> addRivalryHeat, Action relaySnapshot)
        {
            this.config = config;
            this.isValidKey = isValidKey ?? throw new ArgumentNullException("isValidKey");
            this.addRivalryHeat = addRivalryHeat ?? throw new ArgumentNullException("addRivalryHeat");
            this.relaySnapshot = relaySnapshot ?? throw new ArgumentNullException("relaySnapshot");
        }

        private bool IsValidGang(GangId gang)
        {
            return isValidKey(gang);
        }

        private void AddRivalryHeat(GangId offender, GangId victim, int delta)
        {
            addRivalryHeat(offender, victim, delta);
        }

        private void RelaySnapshot()
        {
            relaySnapshot();
        }

        /// <summary>
        /// Scans entries whose victim matches and returns the killer with the highest score above
        /// 0. Ties keep the first entry met, and with none above 0 the result is GangId.None. (A,
        /// V)=2 and (B, V)=4 give B.
        /// </summary>
        public GangId StrongestRivalOf(GangId victim)
        {
            GangId result = GangId.None;
            int num = 0;
            foreach (KeyValuePair<(GangId, GangId), int> item in scores)
            {
                if (!(item.Key.Item2 != victim) && item.Value > num)
                {
                    num = item.Value;
                    result = item.Key.Item1;
                }
            }
            return result;
        }

        /// <summary>
        /// Adds both directions, so (A, B)=2 and (B, A)=3 give 5; missing entries count as 0.
        /// </summary>
        public int ScoreBetween(GangId gangA, GangId gangB)
        {
            int num = 0;
            scores.TryGetValue((gangA, gangB), out var value);
            int num2 = num + value;
            scores.TryGetValue((gangB, gangA), out var value2);
            return num2 + value2;
        }

        /// <summary>
        /// Clamps the new value between RivalryAllianceFloor and RivalryHostileCap and drops
        /// entries that land on 0, so an absent key still means 0. With a cap of 10, a stored 9
        /// plus 5 stores 10, and 4 minus 4 removes the entry.
        /// </summary>
        public void ApplyScoreDelta(GangId killer, GangId victim, int delta)
        {
            scores.TryGetValue((killer, victim), out var value);
            int num = Math.Max(Territory.RivalryAllianceFloor, Math.Min(Territory.RivalryHostileCap, value + delta));
            if (num == 0)
            {
                scores.Remove((killer, victim));
            }
            else
            {
                scores[(killer, victim)] = num;
            }
        }

        public bool AreRivals(GangId gangA, GangId gangB)
        {
            if (!IsValidGang(gangA) || !IsValidGang(gangB) || gangA == gangB)
            {
                return false;
            }
            return hostilityCounts.ContainsKey(new GangPair(gangA, gangB));
        }

        /// <summary>
        /// Adds one reference to the pair. Only the step from 0 to 1 adds 5 heat, relays a snapshot
        /// and logs, so further sources for an already hostile pair only raise the count.
        /// </summary>
        public void BeginHostility(GangId gangA, GangId gangB, string source)
        {
            if (!IsValidGang(gangA) || !IsValidGang(gangB) || gangA == gangB)
            {
                return;
            }
            GangPair key = new GangPair(gangA, gangB);
            hostilityCounts.TryGetValue(key, out var value);
            hostilityCounts[key] = value + 1;
            if (value == 0)
            {
                AddRivalryHeat(gangA, gangB, 5);
                RelaySnapshot();
                DebugUtils.Log(config, $"TERRITORY: Sacred truce {key} ({source})");
            }
        }

        /// <summary>
        /// Releases one reference, and a pair never begun is ignored. Only removing the last
        /// reference adds 3 heat, relays a snapshot and logs, so two sources on one pair need two
        /// calls before that happens.
        /// </summary>
        public void EndHostility(GangId gangA, GangId gangB, string source)
        {
            if (!IsValidGang(gangA) || !IsValidGang(gangB) || gangA == gangB)
            {
                return;
            }
            GangPair key = new GangPair(gangA, gangB);
            if (!hostilityCounts.TryGetValue(key, out var value))
            {
                return;
            }
            if (value > 1)
            {
                hostilityCounts[key] = value - 1;
                return;
            }
            hostilityCounts.Remove(key);
            AddRivalryHeat(gangA, gangB, 3);
            RelaySnapshot();
            DebugUtils.Log(config, $"TERRITORY: Sacred truce ended {key} ({source})");
        }

        /// <summary>
        /// Drops every reference and all three tracking maps at once. With pairs present, each pair
        /// gets 3 heat once however many references it held, one snapshot is relayed, and the log
        /// reports counts taken before clearing. With no pairs, the maps are emptied without heat,
        /// relay or log.
        /// </summary>
        public void ClearAllHostilities(string source)
        {
            if (hostilityCounts.Count == 0)
            {
                interactionPairs.Clear();
                labelPairs.Clear();
                sourcePairs.Clear();
            }
            else
            {
                int count = interactionPairs.Count;
                int count2 = labelPairs.Count;
                int count3 = sourcePairs.Count;
                int num = hostilityCounts.Values.Sum();
                List<GangPair> list = hostilityCounts.Keys.ToList();
                foreach (GangPair item in list)
                {
                    AddRivalryHeat(item.First, item.Second, 3);
                }
                hostilityCounts.Clear();
                interactionPairs.Clear();
                labelPairs.Clear();
                sourcePairs.Clear();
                RelaySnapshot();
                DebugUtils.Log(config, "TERRITORY: Cleared sacred truces (" + source + "): truces=" + list.Count + " refs=" + num + " attackerKeys=" + count + " deathKeys=" + count2 + " pairKeys=" + count3);
            }
        }

        /// <summary>
        /// Removes both directions from the global scores and from every label map, deleting label
        /// maps left empty. Hostility references are not touched.
        /// </summary>
        public void RemoveRivalryPair(GangId gangA, GangId gangB)
        {
            scores.Remove((gangA, gangB));
            scores.Remove((gangB, gangA));
            foreach (string key in labelScores.Keys.ToList())
            {
                Dictionary<(GangId, GangId), int> dictionary = labelScores[key];
                dictionary.Remove((gangA, gangB));
                dictionary.Remove((gangB, gangA));
                if (dictionary.Count == 0)
                {
                    labelScores.Remove(key);
                }
            }
        }

        /// <summary>
        /// An interaction adds its reference only the first time, and later calls for it are
        /// ignored even with other gangs. The pair is recorded even when BeginHostility rejects it,
        /// and EndHostility rejects it the same way on release.
        /// </summary>
        public void TrackInteraction(Interaction interaction, GangId gangA, GangId gangB)
        {
            if (interaction != null && !interactionPairs.ContainsKey(interaction))
            {
                GangPair pair = new GangPair(gangA, gangB);
                interactionPairs[interaction] = pair;
                BeginHostility(gangA, gangB, "combat start");
            }
        }

        public void UntrackInteraction(Interaction interaction, string source)
        {
            if (interaction == null || !interactionPairs.TryGetValue(interaction, out var value))
            {
                return;
            }
            interactionPairs.Remove(interaction);
            EndHostility(value.First, value.Second, source);
        }

        public void TrackLabel(string groupId, GangId gangA, GangId gangB)
        {
            if (string.IsNullOrEmpty(groupId) || labelPairs.ContainsKey(groupId))
            {
                return;
            }
            GangPair value = new GangPair(gangA, gangB);
            labelPairs[groupId] = value;
            BeginHostility(gangA, gangB, "death");
        }

        public void UntrackLabel(string groupId, string source)
        {
            if (string.IsNullOrEmpty(groupId) || !labelPairs.TryGetValue(groupId, out var value))
            {
                return;
            }
            labelPairs.Remove(groupId);
            EndHostility(value.First, value.Second, source);
        }

        /// <summary>
        /// The key combines the group id with the normalised pair, so gang order does not change
        /// it. The '|' separator lets a reader take the group id back from the part before it.
        /// </summary>
        private string BuildSourceKey(string attackerGroupId, GangId gangA, GangId gangB)
        {
            return attackerGroupId + "|" + new GangPair(gangA, gangB).ToString();
        }

        /// <summary>
        /// The key holds both the group id and the pair, so one group can hold references on
        /// several pairs, but only one per pair.
        /// </summary>
        public void TrackSource(string attackerGroupId, GangId gangA, GangId gangB)
        {
            if (string.IsNullOrEmpty(attackerGroupId))
            {
                return;
            }
            string key = BuildSourceKey(attackerGroupId, gangA, gangB);
            if (!sourcePairs.ContainsKey(key))
            {
                GangPair value = new GangPair(gangA, gangB);
                sourcePairs[key] = value;
                BeginHostility(gangA, gangB, "interaction");
            }
        }

        public void UntrackSource(string sourceKey, string source)
        {
            if (string.IsNullOrEmpty(sourceKey))
            {
                return;
            }
            if (!sourcePairs.TryGetValue(sourceKey, out var value))
            {
                return;
            }
            sourcePairs.Remove(sourceKey);
            EndHostility(value.First, value.Second, source);
        }

        /// <summary>
        /// Rebuilds the key from the region and the two gangs. The pair is order-free, so victim
        /// and killer may come in either order, but the region must equal the group id given to
        /// TrackSource for a match.
        /// </summary>
        public void EndSourceFeud(string region, GangId victim, GangId killer, string source)
        {
            UntrackSource(BuildSourceKey(region, victim, killer), source);
        }

        /// <summary>
        /// Creates the label's map on first use and applies the delta to both directions. Both
        /// directions start at 0 and are written and removed together, so they always hold the same
        /// value.
        /// </summary>
        public void ApplyLabelScore(string region, GangId victim, GangId killer, int delta)
        {
            if (string.IsNullOrEmpty(region))
            {
                return;
            }
            if (!labelScores.TryGetValue(region, out var value))
            {
                value = new Dictionary<(GangId, GangId), int>();
                labelScores[region] = value;
            }

            ApplyPairDelta(value, victim, killer, delta);
            ApplyPairDelta(value, killer, victim, delta);
        }

        private void ApplyPairDelta(Dictionary<(GangId, GangId), int> pairs, GangId target, GangId seeing, int delta)
        {
            pairs.TryGetValue((target, seeing), out var value);
            int num = Math.Max(Territory.RivalryAllianceFloor, Math.Min(Territory.RivalryHostileCap, value + delta));
            if (num == 0)
            {
                pairs.Remove((target, seeing));
            }
            else
            {
                pairs[(target, seeing)] = num;
            }
        }

        /// <summary>
        /// Runs the same scan as StrongestRivalOf within one label's map; an empty or unknown label
        /// gives GangId.None. Because label scores are symmetric, the result is the gang sharing
        /// the highest score with the victim.
        /// </summary>
        public GangId StrongestRivalForLabel(string region, GangId victim)
        {
            if (string.IsNullOrEmpty(region) || !labelScores.TryGetValue(region, out var value))
            {
                return GangId.None;
            }
            GangId result = GangId.None;
            int num = 0;
            foreach (KeyValuePair<(GangId, GangId), int> item in value)
            {
                if (!(item.Key.Item2 != victim) && item.Value > num)
                {
                    num = item.Value;
                    result = item.Key.Item1;
                }
            }
            return result;
        }
    }
}
