/*
 * Holds the economy's tuning values, each with a built-in default. Load merges the XML documents,
 * including the override file when it exists, and applies each document's root in turn, so later
 * documents overwrite only the attributes they contain. Apply reads the scalar settings, clamping
 * some of them, and fills the zone, product, weapon-name and weapon tables. The lookup methods
 * fall back to defaults for unknown keys and log each missing key once per instance through the
 * warned sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using InteractV.Configuration;
using InteractV.Helpers;
using Localization;

namespace InteractV.Runtime.Economy
{
    public sealed class EconomyProduct
    {
        public string Name;
        public int SpotIncome;
        public bool NeedsSupply => !string.IsNullOrWhiteSpace(SuppliedBy);
        public float PriceMult = 1f;
        public string Customers = StringTable.Bve();
        public string Unit = StringTable.BvF();
        public int SaleLot = 1;
        public string SuppliedBy = StringTable.IQ();
    }

    public sealed class EconomyZone
    {
        public float Wealth;
    }

    public sealed class EconomyWeaponName
    {
        public string En;
        public string Fr;
    }

    public sealed class EconomyWeapon
    {
        public string Name;
        public float PriceMult = 1f;
        public int AmmoPrice = 6;
    }

    public sealed class EconomyTuning
    {
        public int CrowdCap = 5;
        public int CrowdTimeoutMs = 75000;
        public float CrowdMaxPlayerDist = 45f;
        public int InboundBuyerCooldownMs = 60000;
        public int InboundBuyerMaxConcurrent = 2;
        public int InboundWaveMinSize = 2;
        public int InboundWaveMaxSize = 3;
        public int InboundWaveGapMinMs = 10000;
        public int InboundWaveGapMaxMs = 15000;
        public int InboundBuyerTimeoutMs = 90000;
        public float TradeMargin = 0.25f;
        public float WeaponPriceMult = 1.75f;
        public int DefaultAmmoPrice = 6;
        public const int AmmoBoxRounds = 10;
        public float HandoffPropTransferPhase = 0.55f;
        public int BasePrice = 9;
        public float ReferralStanding = 2f;
        public float PoachDetectRadius = 90f;
        public float PoachDetectChance = 0.45f;
        public int PoachRivalryDelta = 2;
        public float PoachHeatAdd = 1.5f;
        public float PoachPriceMultiplier = 1.35f;
        public float DefaultZoneWealth = 45f;
        /// <summary>
        /// A product defined again in a later document is removed and then re-added at the end of
        /// the list.
        /// </summary>
        public readonly List<EconomyProduct> Products = new List<EconomyProduct>();
        /// <summary>
        /// Keys are names normalized by NormalizeWeaponKey and compared case-insensitively.
        /// </summary>
        private readonly Dictionary<string, EconomyWeapon> weapons = new Dictionary<string, EconomyWeapon>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each warned set records keys already logged as missing, so repeated lookups log only
        /// once.
        /// </summary>
        private readonly HashSet<string> warnedWeapons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, EconomyZone> zones = new Dictionary<string, EconomyZone>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> warnedZones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, EconomyWeaponName> weaponNames = new Dictionary<string, EconomyWeaponName>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> warnedWeaponNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Config config;
        public int MenPerSpot = 3;
        public int StartingFactionMoney = 900;
        public int BaseFactionIncome = 1;
        public int CostPerLoss = 150;
        public int SlowCooldownMs = 300000;
        public int TreasuryCapTicks = 200;

        public int SupplyUnitPrice = 12;
        public int SupplyReservePerUnit = 1;
        public int SupplyStartingReserve = 400;

        public int ApprovalTimeoutMs = 35000;

        /// <summary>
        /// When the override file is absent, overrides stays null and only the bundled documents
        /// are merged. A document without the root node is logged and skipped. Each Read falls back
        /// to the current field value, so if the first document sets BasePrice to 12 and the second
        /// omits it, BasePrice stays 12.
        /// </summary>
        public static EconomyTuning Load(Config config)
        {
            EconomyTuning tuning = new EconomyTuning
            {
                config = config
            };
            string overridePath = PathConfig.GetFactionEconomyTuningPath();
            string[] overrides = File.Exists(overridePath) ? new string[] { overridePath } : null;
            foreach (KeyValuePair<string, XmlDocument> item in ResourceLoader.GetMergedXmls(StringTable.Bvf(), overrides, config))
            {
                XmlNode root = item.Value.SelectSingleNode(StringTable.BvG());
                if (root == null)
                {
                    DebugUtils.Log(config, StringTable.Bvg() + item.Key + StringTable.BvH());
                    continue;
                }
                tuning.Apply(root);
            }
            DebugUtils.Log(config, string.Format(StringTable.Bvh(), tuning.zones.Count, tuning.Products.Count, tuning.weaponNames.Count, tuning.weapons.Count));
            return tuning;
        }

        /// <summary>
        /// A missing section yields a null node, and Read then returns the fallback, so that
        /// section's fields stay unchanged. Values without a Math.Max guard, such as the trade,
        /// poach, crowd and inbound settings, are taken as written, including zero or negative
        /// numbers.
        /// </summary>
        private void Apply(XmlNode economy)
        {
            XmlNode player = economy.SelectSingleNode(StringTable.BvI());
            TradeMargin = Read(player, StringTable.Bvi(), TradeMargin);
            WeaponPriceMult = Read(player, StringTable.BvJ(), WeaponPriceMult);
            BasePrice = Read(player, StringTable.Bvj(), BasePrice);

            XmlNode handoff = economy.SelectSingleNode(StringTable.BvK());
            HandoffPropTransferPhase = Read(handoff, StringTable.Bvk(), HandoffPropTransferPhase);

            XmlNode standing = economy.SelectSingleNode(StringTable.BvL());
            ReferralStanding = Read(standing, StringTable.Bvl(), ReferralStanding);

            XmlNode poach = economy.SelectSingleNode(StringTable.BvM());
            PoachDetectRadius = Read(poach, StringTable.Bvm(), PoachDetectRadius);
            PoachDetectChance = Read(poach, StringTable.BvN(), PoachDetectChance);
            PoachRivalryDelta = Read(poach, StringTable.agI(), PoachRivalryDelta);
            PoachHeatAdd = Read(poach, StringTable.Bvn(), PoachHeatAdd);
            PoachPriceMultiplier = Read(poach, StringTable.BvO(), PoachPriceMultiplier);

            XmlNode faction = economy.SelectSingleNode(StringTable.Bvo());
            // These values are floored: MenPerSpot and TreasuryCapTicks at 1, and the money, loss
            // and cooldown values at 0, so a configured -50 becomes 0.
            MenPerSpot = Math.Max(1, Read(faction, StringTable.BvP(), MenPerSpot));
            StartingFactionMoney = Math.Max(0, Read(faction, StringTable.Bvp(), StartingFactionMoney));
            BaseFactionIncome = Math.Max(0, Read(faction, StringTable.BvQ(), BaseFactionIncome));
            CostPerLoss = Math.Max(0, Read(faction, StringTable.Bvq(), CostPerLoss));
            SlowCooldownMs = Math.Max(0, Read(faction, StringTable.BvR(), SlowCooldownMs));
            TreasuryCapTicks = Math.Max(1, Read(faction, StringTable.Bvr(), TreasuryCapTicks));

            XmlNode approval = economy.SelectSingleNode(StringTable.BvS());
            // Any value under 1000 ms is raised to 1000; for example, 500 becomes 1000.
            ApprovalTimeoutMs = Math.Max(1000, Read(approval, StringTable.aIP(), ApprovalTimeoutMs));

            XmlNode supply = economy.SelectSingleNode(StringTable.Bvs());
            SupplyUnitPrice = Math.Max(1, Read(supply, StringTable.BvT(), SupplyUnitPrice));
            SupplyReservePerUnit = Math.Max(1, Read(supply, StringTable.Bvt(), SupplyReservePerUnit));
            SupplyStartingReserve = Math.Max(0, Read(supply, StringTable.BvU(), SupplyStartingReserve));

            XmlNode crowd = economy.SelectSingleNode(StringTable.agn());
            CrowdCap = Read(crowd, StringTable.Bvu(), CrowdCap);
            // The attribute name StringTable.aIP() is read separately in the approval, crowd and
            // inbound sections, and each gives its own timeout.
            CrowdTimeoutMs = Read(crowd, StringTable.aIP(), CrowdTimeoutMs);
            CrowdMaxPlayerDist = Read(crowd, StringTable.BvV(), CrowdMaxPlayerDist);
            XmlNode inbound = economy.SelectSingleNode(StringTable.Bvv());
            InboundBuyerCooldownMs = Read(inbound, StringTable.BvW(), InboundBuyerCooldownMs);
            InboundBuyerMaxConcurrent = Read(inbound, StringTable.Bvw(), InboundBuyerMaxConcurrent);
            InboundWaveMinSize = Read(inbound, StringTable.BvX(), InboundWaveMinSize);
            InboundWaveMaxSize = Read(inbound, StringTable.Bvx(), InboundWaveMaxSize);
            InboundWaveGapMinMs = Read(inbound, StringTable.BvY(), InboundWaveGapMinMs);
            InboundWaveGapMaxMs = Read(inbound, StringTable.Bvy(), InboundWaveGapMaxMs);
            InboundBuyerTimeoutMs = Read(inbound, StringTable.aIP(), InboundBuyerTimeoutMs);

            XmlNode zoneRoot = economy.SelectSingleNode(StringTable.BvZ());
            if (zoneRoot != null)
            {
                // The default is read before the zone rows, so rows in the same document that lack
                // a wealth attribute use the new default.
                DefaultZoneWealth = Read(zoneRoot, StringTable.TextSlot28(), DefaultZoneWealth);
                foreach (XmlNode zone in zoneRoot.SelectNodes(StringTable.aEj()))
                {
                    // Names are trimmed, blank or missing names are skipped, and a repeated name
                    // overwrites the earlier row case-insensitively.
                    string name = Read(zone, StringTable.agG(), StringTable.IQ()).Trim();
                    if (name.Length > 0)
                    {
                        // Wealth is clamped to 0..100, so 130 is stored as 100 and -5 as 0;
                        // DefaultZoneWealth itself is not clamped.
                        zones[name] = new EconomyZone
                        {
                            Wealth = Clamp(Read(zone, StringTable.Bvz(), DefaultZoneWealth), 0f, 100f)
                        };
                    }
                }
            }

            XmlNode productRoot = economy.SelectSingleNode(StringTable.BWA());
            if (productRoot != null)
            {
                foreach (XmlNode product in productRoot.SelectNodes(StringTable.BWa()))
                {
                    string name = Read(product, StringTable.agG(), StringTable.IQ()).Trim();
                    if (name.Length == 0)
                    {
                        continue;
                    }
                    // Removing by name first leaves one product per case-insensitive name.
                    // Unspecified attributes of the replacement take the fixed fallbacks, not the
                    // old entry's values: SpotIncome 1, PriceMult 1 and SaleLot 1.
                    Products.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                    Products.Add(new EconomyProduct
                    {
                        Name = name,
                        SpotIncome = Math.Max(0, Read(product, StringTable.BWB(), 1)),
                        PriceMult = Read(product, StringTable.BWb(), 1f),
                        Customers = Read(product, StringTable.BWC(), StringTable.Bve()).Trim(),
                        Unit = Read(product, StringTable.BWc(), StringTable.BvF()).Trim(),
                        SaleLot = Math.Max(1, Read(product, StringTable.BWD(), 1)),
                        SuppliedBy = Read(product, StringTable.BWd(), StringTable.IQ()).Trim()
                    });
                }
            }

            XmlNode weaponNameRoot = economy.SelectSingleNode(StringTable.BWE());
            if (weaponNameRoot != null)
            {
                // The weapon price section below is read whether or not the name section is
                // present.
                foreach (XmlNode weaponNameNode in weaponNameRoot.SelectNodes(StringTable.wt()))
                {
                    // Name rows are keyed by the trimmed attribute as written, without the prefix
                    // stripping applied to weapon rows.
                    string weaponKey = Read(weaponNameNode, StringTable.TextSlot87(), StringTable.IQ()).Trim();
                    if (weaponKey.Length == 0)
                    {
                        continue;
                    }
                    weaponNames[weaponKey] = new EconomyWeaponName
                    {
                        En = Read(weaponNameNode, StringTable.lH(), StringTable.IQ()).Trim(),
                        Fr = Read(weaponNameNode, StringTable.LH(), StringTable.IQ()).Trim()
                    };
                }
            }

            XmlNode weaponRoot = economy.SelectSingleNode(StringTable.Bgi());
            if (weaponRoot != null)
            {
                // This is read before the weapon rows, so rows without their own ammo price
                // inherit it; both values are at least 1.
                DefaultAmmoPrice = Math.Max(1, Read(weaponRoot, StringTable.BWe(), DefaultAmmoPrice));
                foreach (XmlNode wep in weaponRoot.SelectNodes(StringTable.wt()))
                {
                    string name = Read(wep, StringTable.agG(), StringTable.IQ()).Trim();
                    if (name.Length == 0)
                    {
                        continue;
                    }
                    // Prefixed and unprefixed spellings reach the same row, while Name keeps the
                    // text as written.
                    string key = NormalizeWeaponKey(name);
                    // A listed weapon without its own multiplier gets 1, not the global
                    // WeaponPriceMult.
                    weapons[key] = new EconomyWeapon
                    {
                        Name = name,
                        PriceMult = Read(wep, StringTable.BWb(), 1f),
                        AmmoPrice = Math.Max(1, Read(wep, StringTable.BWF(), DefaultAmmoPrice))
                    };
                }
            }
        }

        /// <summary>
        /// A null or blank zone returns the default without logging; an unknown zone returns the
        /// default and is logged the first time it is asked for.
        /// </summary>
        public float GetZoneWealth(string zone)
        {
            string key = (zone ?? StringTable.IQ()).Trim();
            if (key.Length == 0)
            {
                return DefaultZoneWealth;
            }
            if (zones.TryGetValue(key, out EconomyZone row))
            {
                return row.Wealth;
            }
            if (warnedZones.Add(key))
            {
                DebugUtils.Log(config, string.Format(StringTable.BWf(), key, DefaultZoneWealth));
            }
            return DefaultZoneWealth;
        }

        /// <summary>
        /// A linear, case-insensitive search that returns the first match, or null for a blank name
        /// or no match.
        /// </summary>
        public EconomyProduct GetProduct(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            return Products.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Unlisted weapons use the global multiplier: with the defaults, an unknown weapon gets
        /// 1.75 while a listed one without its own value gets 1.
        /// </summary>
        public float GetWeaponPriceMult(string weaponName)
        {
            EconomyWeapon row = GetWeapon(weaponName);
            return row != null ? row.PriceMult : WeaponPriceMult;
        }

        public int GetWeaponAmmoPrice(string weaponName)
        {
            EconomyWeapon row = GetWeapon(weaponName);
            return Math.Max(1, row != null ? row.AmmoPrice : DefaultAmmoPrice);
        }

        /// <summary>
        /// A blank name returns null without logging. An unlisted name returns null and is logged
        /// once per normalized key, so prefixed and plain spellings share one warning.
        /// </summary>
        public EconomyWeapon GetWeapon(string weaponName)
        {
            string key = NormalizeWeaponKey(weaponName);
            if (key.Length == 0)
            {
                return null;
            }
            if (weapons.TryGetValue(key, out EconomyWeapon row))
            {
                return row;
            }
            if (warnedWeapons.Add(key))
            {
                DebugUtils.Log(config, StringTable.BWG() + key + StringTable.BWg());
            }
            return null;
        }

        /// <summary>
        /// Trims the input and removes one leading StringTable.BHj() prefix, compared
        /// case-insensitively.
        /// </summary>
        private static string NormalizeWeaponKey(string raw)
        {
            string value = (raw ?? StringTable.IQ()).Trim();
            if (value.StartsWith(StringTable.BHj(), StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(StringTable.BHj().Length);
            }
            return value;
        }

        /// <summary>
        /// Tries, in order: the table name picked for language, nativeFallback when it is not
        /// identifier-like, a name derived from the key, and a generic label picked for language.
        /// The warning is logged once per key, including when a row exists but its picked name is
        /// blank.
        /// </summary>
        public string GetWeaponDisplayName(string key, string nativeFallback, string language)
        {
            string k = (key ?? StringTable.IQ()).Trim();
            if (k.StartsWith(StringTable.BHj(), StringComparison.OrdinalIgnoreCase))
            {
                k = k.Substring(StringTable.BHj().Length);
            }
            if (weaponNames.TryGetValue(k, out EconomyWeaponName row))
            {
                string name = LocalizationUtils.Pick(row.En, row.Fr, language);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    return name;
                }
            }
            if (warnedWeaponNames.Add(k))
            {
                DebugUtils.Log(config, StringTable.BWG() + k + StringTable.BWH());
            }

            // Null or blank counts as identifier-like, so this branch returns only non-blank text
            // and Trim never sees null.
            if (!IsNativeWeaponId(nativeFallback))
            {
                return nativeFallback.Trim();
            }
            string readable = DeriveWeaponNameFromKey(k);
            if (!string.IsNullOrWhiteSpace(readable))
            {
                return readable;
            }

            return LocalizationUtils.Pick(StringTable.wt(), StringTable.wU(), language);
        }

        /// <summary>
        /// Text counts as identifier-like when it is blank, starts with StringTable.BHj() or
        /// StringTable.BWh() case-insensitively, or is all digits after trimming, as with "12345".
        /// </summary>
        private static bool IsNativeWeaponId(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return true;
            }
            string t = name.Trim();
            if (t.StartsWith(StringTable.BHj(), StringComparison.OrdinalIgnoreCase)
                || t.StartsWith(StringTable.BWh(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return t.All(char.IsDigit);
        }

        /// <summary>
        /// Underscores become spaces. A space is then inserted before an uppercase letter that
        /// follows a lowercase one or ends an uppercase run before a lowercase letter, and before
        /// the first digit of a digit run. Tracing SMGMk2: SMG stays together, a space goes before
        /// M because k follows it, and another before 2, giving SMG Mk 2.
        /// </summary>
        private static string DeriveWeaponNameFromKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return StringTable.IQ();
            }
            string spaced = key.Replace('_', ' ').Trim();
            var sb = new StringBuilder(spaced.Length + 8);
            for (int i = 0; i < spaced.Length; i++)
            {
                char c = spaced[i];
                char prev = i > 0 ? spaced[i - 1] : '\0';
                char next = i + 1 < spaced.Length ? spaced[i + 1] : '\0';
                // The check prev != ' ' prevents a double space where an underscore has already
                // split the words.
                if (i > 0 && prev != ' ' && ((char.IsUpper(c) && (char.IsLower(prev) || (char.IsUpper(prev) && char.IsLower(next)))) || (char.IsDigit(c) && !char.IsDigit(prev))))
                {
                    sb.Append(' ');
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static float Clamp(float v, float lo, float hi)
        {
            return Math.Max(lo, Math.Min(hi, v));
        }

        /// <summary>
        /// The fallback is returned only when the node, its attributes or the attribute is missing;
        /// a present but empty attribute returns an empty string.
        /// </summary>
        private static string Read(XmlNode n, string attr, string fallback)
        {
            return n?.Attributes?[attr]?.Value ?? fallback;
        }

        /// <summary>
        /// Parses with the invariant culture; missing text, non-integer text or a value outside the
        /// int range yields the fallback, which keeps the previous setting.
        /// </summary>
        private static int Read(XmlNode n, string attr, int fallback)
        {
            return int.TryParse(Read(n, attr, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback;
        }

        /// <summary>
        /// Under the invariant culture a decimal point is required: 0.5 parses, while 0,5 yields
        /// the fallback.
        /// </summary>
        private static float Read(XmlNode n, string attr, float fallback)
        {
            return float.TryParse(Read(n, attr, null), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
        }
    }
}
