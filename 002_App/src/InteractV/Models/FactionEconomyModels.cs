/*
 * Defines the XML shape of a saved faction economy, with per-faction money, spot products, player
 * standings and document-level wallet, cash and approval settings. The fields marked XmlIgnore
 * exist only in memory and are lost on a save and load. StockTotals works on any list of
 * StockEntry items. It matches item names without regard to case and keeps each total under a cap.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace InteractV.Models
{
    /// <summary>Stock keyed by item name.</summary>
    public sealed class StockEntry
    {
        [XmlAttribute("item")]
        public string Item;

        [XmlAttribute("qty")]
        public int Qty;
    }

    public sealed class FactionEconomyEntry
    {
        [XmlAttribute("gang")]
        public string GangRef;

        [XmlAttribute("money")]
        public int Money;

        /// <summary>
        /// Not serialized, so a freshly loaded entry always has Reserve 0.
        /// </summary>
        [XmlIgnore]
        public int Reserve;
    }

    /// <summary>Shared arithmetic for stock holdings.</summary>
    public static class StockTotals
    {
        /// <summary>
        /// A null list gives 0. Null entries and negative quantities add nothing, so quantities 5,
        /// -2 and 3 sum to 8.
        /// </summary>
        public static int Total(List<StockEntry> stock)
        {
            int total = 0;
            if (stock != null)
                foreach (var entry in stock)
                    total += Math.Max(0, entry != null ? entry.Qty : 0);

            return total;
        }

        /// <summary>
        /// Only the first entry that matches case-insensitively counts, so any later duplicate is
        /// ignored. A negative stored quantity is reported as 0.
        /// </summary>
        public static int Get(List<StockEntry> stock, string item)
        {
            if (stock == null || string.IsNullOrWhiteSpace(item)) return 0;
            foreach (var entry in stock)
            {
                if (entry != null && string.Equals(entry.Item, item, StringComparison.OrdinalIgnoreCase))
                    return Math.Max(0, entry.Qty);
            }

            return 0;
        }

        public static void Add(List<StockEntry> stock,
                               string item,
                               int qty,
                               int totalCap)
        {
            if (stock == null || string.IsNullOrWhiteSpace(item) || qty <= 0) return;
            // Clamps the add to the room left under totalCap. With a cap of 10, a current total of
            // 7 and a qty of 5, only 3 are added. At or over the cap, nothing changes.
            int add = Math.Min(qty, Math.Max(0, totalCap - Total(stock)));
            if (add <= 0) return;

            // Merges into the first match and keeps that entry's existing casing. Otherwise a new
            // entry is appended with the name as given.
            foreach (var entry in stock)
            {
                if (entry != null && string.Equals(entry.Item, item, StringComparison.OrdinalIgnoreCase))
                {
                    entry.Qty += add;
                    return;
                }
            }

            stock.Add(new StockEntry { Item = item, Qty = add });
        }

        public static bool Take(List<StockEntry> stock, string item, int qty)
        {
            if (stock == null || string.IsNullOrWhiteSpace(item) || qty <= 0) return false;
            for (int i = 0; i < stock.Count; i++)
            {
                var entry = stock[i];
                if (entry != null && string.Equals(entry.Item, item, StringComparison.OrdinalIgnoreCase))
                {
                    // All or nothing: if the first match holds fewer than qty, nothing is taken.
                    // Taking 4 from 4 empties the entry, and it is removed. RemoveAt is safe
                    // because the method returns straight after.
                    if (entry.Qty < qty) return false;
                    entry.Qty -= qty;
                    if (entry.Qty <= 0) stock.RemoveAt(i);
                    return true;
                }
            }

            // Also false when no entry has the item.
            return false;
        }
    }

    public sealed class SpotEconomyEntry
    {
        [XmlAttribute("id")]
        public string SpotId;

        [XmlAttribute("product")]
        public string Product;

        /// <summary>
        /// Not serialized, so it resets to 0 on every load.
        /// </summary>
        [XmlIgnore]
        public int PoachedUnits;
    }

    public sealed class PlayerStandingEntry
    {
        [XmlAttribute("player")]
        public string PlayerId;

        [XmlAttribute("gang")]
        public string GangRef;

        [XmlAttribute("value")]
        public float Value;
    }

    [XmlRoot("FactionEconomy")]
    public sealed class FactionEconomyDocument
    {
        public const int CurrentVersion = 9;

        /// <summary>
        /// New documents carry CurrentVersion, and a loaded document keeps the version attribute it
        /// was saved with. It stays 9 only when that attribute is absent.
        /// </summary>
        [XmlAttribute("version")]
        public int Version = CurrentVersion;

        [XmlElement("Faction")]
        public List<FactionEconomyEntry> Factions =
            new List<FactionEconomyEntry>();

        [XmlElement("Spot")]
        public List<SpotEconomyEntry> Spots =
            new List<SpotEconomyEntry>();

        [XmlElement("Standing")]
        public List<PlayerStandingEntry> Standings =
            new List<PlayerStandingEntry>();

        /// <summary>
        /// Stays -1 unless it is set or the attribute is present on load.
        /// </summary>
        [XmlAttribute("walletSlot")]
        public int WalletSlot = -1;

        [XmlAttribute("streetCash")]
        public int StreetCash = -1;

        /// <summary>
        /// False when the attribute is absent.
        /// </summary>
        [XmlAttribute("autoApproveOps")]
        public bool AutoApprovePlayerOperations;
    }
}
