/*
 * Runs a per-faction economy over territory spots. A timed income pass credits each spot's owner
 * with that spot's product income, adds a flat base income to every faction, and then caps each
 * treasury. Between passes, sales, spends, casualties and turf events change money, reserves,
 * poach counts and the current player's standing. Most changes only set a dirty flag; the flag is
 * flushed into an XML document queued to a state file on the next pass, or at once by the
 * auto-approve setter or a territory reset, and Shutdown writes synchronously. Spot products are
 * resolved lazily and cached in the per-spot records.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Animations;
using App.Reporting;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Features.Economy;
using InteractV.Helpers;
using InteractV.Models;
using Localization;
using Support;

namespace InteractV.Runtime.Economy
{
    /// <summary>
    /// Faction cash-flow loop.
    ///
    /// Each income tick, every faction earns its product's income
    /// (see EconomyProduct.SpotIncome) for every spot it owns, plus the base
    /// faction income, and is then held under its treasury cap.
    ///
    /// A spot's product comes from a resolution chain: the spot's own
    /// product, else the signature drug of its previous owner, else the
    /// signature drug of its current owner.
    /// </summary>
    public sealed class FactionEconomyService
    {
        /// <summary>
        /// Saved in the state document and restored by Load; the public setter writes the file as
        /// soon as the value changes.
        /// </summary>
        private bool autoApprovePlayerOperations;
        /// <summary>
        /// Built lazily by the Approval getter, which passes this service to it.
        /// </summary>
        private ContestationApprovalFlow approval;

        /// <summary>How often every faction is paid.</summary>
        private const int IncomeIntervalMs = 30000;

        /// <summary>
        /// Config and territory both feed IsEnabled, so a null config or territory sends most
        /// public operations to their disabled fallbacks.
        /// </summary>
        private readonly Configuration.Config config;
        private readonly TerritoryEngine territory;
        /// <summary>
        /// Loaded in the constructor before Load runs, because Load reads the starting reserve from
        /// it.
        /// </summary>
        private readonly EconomyTuning tuning;
        /// <summary>
        /// Game time in ms at which the next income pass may run; it starts at zero, so the first
        /// enabled Tick pays at once.
        /// </summary>
        private int nextIncomeTick;
        /// <summary>
        /// Set by MarkDirty and cleared by FlushIfDirty or Shutdown, so many changes between passes
        /// collapse into one file write.
        /// </summary>
        private bool movementDirty;
        /// <summary>
        /// Shared by poach detection and by the random product pick for a customer group.
        /// </summary>
        private readonly Random rng = new Random();

        /// <summary>
        /// Keyed by gang ref ignoring case, so "ABC" and "abc" share one record.
        /// </summary>
        private readonly Dictionary<string, FactionEconomyEntry> factions =
            new Dictionary<string, FactionEconomyEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds each spot's resolved product and poach count, keyed by spot id; records are
        /// created on demand by the income pass and the position lookups.
        /// </summary>
        private readonly Dictionary<string, SpotEconomyEntry> spots =
            new Dictionary<string, SpotEconomyEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cleared and refilled on every income pass and read by GetLastIncome.
        /// </summary>
        private readonly Dictionary<string, int> lastIncomeByFaction =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by StandingKey(player, gang), so a player keeps a separate standing with each
        /// gang.
        /// </summary>
        private readonly Dictionary<string, PlayerStandingEntry> standings =
            new Dictionary<string, PlayerStandingEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both notices in ResolveSignatureDrug use this one set, so at most one of them is logged
        /// per gang.
        /// </summary>
        private readonly HashSet<string> signatureFallbackNotices =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An owner stays in this set while short; a spot of that owner that pays without shortage
        /// removes it, so the notice can be logged again later.
        /// </summary>
        private readonly HashSet<string> reserveShortageNotices =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An owner leaves this set once its money is back within the cap, which lets the cap
        /// notice fire again.
        /// </summary>
        private readonly HashSet<string> treasuryCapNotices =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Takes the path provider. Writes go through QueueWrite, their outcome comes back through
        /// ConsumeStatus, and Shutdown uses WriteNow.
        /// </summary>
        private readonly StateFileStore stateFile =
            new StateFileStore(PathConfig.GetFactionEconomyStatePath);

        /// <summary>
        /// The order matters: tuning must exist before Load, and Load runs before seeding so saved
        /// records are kept and only missing trading gangs get created. Active then points at this
        /// instance.
        /// </summary>
        public FactionEconomyService(Configuration.Config config, TerritoryEngine territory)
        {
            this.config = config;
            this.territory = territory;
            this.tuning = EconomyTuning.Load(config);
            Load();
            SeedFactionsFromConfig();
            Active = this;
            DebugUtils.Log(config,
                $"[EconomyFaction] Enabled={IsEnabled}; records={factions.Count}");
        }

        internal Configuration.Config GetConfig() { return config; }

        public bool AutoApprovePlayerOperations
        {
            get { return autoApprovePlayerOperations; }
            set
            {
                // Assigning the current value again does nothing, so it triggers no write.
                if (autoApprovePlayerOperations == value) return;
                autoApprovePlayerOperations = value;
                // Forces a queued write now instead of waiting for the next income tick; Persist
                // still writes nothing while the service is disabled.
                MarkDirty();
                FlushIfDirty();
            }
        }

        public ContestationApprovalFlow Approval
        {
            // Created on first access and reused after that.
            get { return approval ?? (approval = new ContestationApprovalFlow(this)); }
        }

        /// <summary>The single live instance.</summary>
        public static FactionEconomyService Active { get; private set; }

        public bool IsEnabled
        {
            // All four conditions must hold, so turning off territory also turns off the economy.
            get { return config != null && config.EnableFactionEconomy && config.EnableTerritory && territory != null; }
        }

        public IEnumerable<string> KnownFactionRefs
        {
            // A live key view of the faction dictionary. As with any Dictionary, creating a
            // faction while this view is being enumerated throws.
            get { return factions.Keys; }
        }

        /// <summary>
        /// Pays income once per interval; persistence happens only when
        /// something actually changed.
        /// </summary>
        public void Tick()
        {
            if (!IsEnabled) return;

            int now = Game.GameTime;
            // Passes run at most once per IncomeIntervalMs. For example, after a pass at GameTime
            // 30000, a Tick at 45000 returns here and the next pass waits until 60000.
            if (now < nextIncomeTick) return;
            nextIncomeTick = now + IncomeIntervalMs;

            // Logs the outcome of the previous queued write, once per pass.
            ReportSaveStatus();

            // Marks from spends, sales or standing changes since the last pass are flushed here
            // along with the income changes.
            if (syncWorldFactions())
                MarkDirty();
            FlushIfDirty();
        }

        private void MarkDirty()
        {
            movementDirty = true;
        }

        private void FlushIfDirty()
        {
            if (!movementDirty) return;
            // The flag is cleared before writing, so any later MarkDirty schedules a fresh write.
            movementDirty = false;
            Persist();
        }

        /// <summary>
        /// Debug overlay: prints the money and product of the trading faction
        /// each nearby ped belongs to. Observation only.
        /// </summary>
        public void DrawDebugOverlay()
        {
            // Draws only while debug output is on.
            if (!IsEnabled || DebugUtils.Level == DebugLevel.Off) return;

            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists()) return;

            // Looks at a 60-unit radius around the player.
            Ped[] nearby = PedQuery.FindNearbyPedsByRange(player.Position, 60.0f);
            for (int i = 0; i < nearby.Length; i++)
            {
                Ped ped = nearby[i];
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer) continue;

                GangId gang = PedQuery.AssignThemeGangByPosition(config, ped);
                // Peds with no assigned gang, no faction record, or a non-trading gang are
                // skipped.
                if (gang == GangId.None) continue;
                // Uses TryGetValue rather than GetFaction, so drawing never creates records.
                if (!factions.TryGetValue(gang.Ref, out FactionEconomyEntry faction))
                    continue;

                if (!IsTradingFaction(gang.Ref))
                    continue;

                // Picks the gang's own spot nearest to this ped, with no distance limit.
                GangSpot nearestSpot = GangSpotStore.GetAllSpots()
                    .Where(spot => spot != null &&
                                   string.Equals(spot.OwnerRefName, gang.Ref,
                                       StringComparison.OrdinalIgnoreCase))
                    .OrderBy(spot => spot.GetCenter().DistanceTo(ped.Position))
                    .FirstOrDefault();
                // A stored spot product wins and may be null if it never resolved; that case shows
                // "No Product". With no owned spot or no record, the gang's signature drug is
                // shown.
                string signature = nearestSpot != null &&
                                   spots.TryGetValue(nearestSpot.SpotId,
                                       out SpotEconomyEntry spotState)
                    ? spotState.Product
                    : ResolveSignatureDrug(gang.Ref);
                DebugUtils.DrawDebugText(ped,
                    $"{gang.Ref} ${faction.Money} [{signature ?? "No Product"}]",
                    Color.Gold, 1f);
            }
        }

        public EconomyTuning Tuning
        {
            get { return tuning; }
        }

        /// <summary>True only when this gang's profile trades in product.</summary>
        public bool IsTradingFaction(string gangRef)
        {
            // The first profile whose RefName matches, ignoring case, decides; a missing config or
            // profile yields false.
            GangProfile profile = config?.GangLoadouts
                ?.Values.FirstOrDefault(candidate => candidate != null &&
                    string.Equals(candidate.RefName, gangRef,
                        StringComparison.OrdinalIgnoreCase));
            return string.Equals(profile?.GroupType, "trading", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A trading faction's signature drug: the profile's declared
        /// signature when the tuning table knows it, else the first listed
        /// product. Non-trading factions have none. Each fallback is logged
        /// once per gang.
        /// </summary>
        public string ResolveSignatureDrug(string gangRef)
        {
            GangProfile active = config?.GangLoadouts?.Values.FirstOrDefault(
                candidate => candidate != null && string.Equals(candidate.RefName, gangRef,
                    StringComparison.OrdinalIgnoreCase));
            // A non-trading gang gets no product, and the notice is logged once per gang.
            if (!IsTradingFaction(gangRef))
            {
                // Null refs share the empty key, so they are logged once together.
                string key = gangRef ?? "";
                if (signatureFallbackNotices.Add(key))
                    DebugUtils.Log(config,
                        $"[EconomyFaction] {key} groupType={active?.GroupType ?? "MISSING"} " +
                        "is not trading, displaying no product");
                return null;
            }

            // Reached only for trading factions, so the profile here is the one that passed
            // IsTradingFaction.
            string declaredSignature = active.Aptitude?.Signature;
            // The declared signature is used only when tuning has a product with that name.
            if (tuning.GetProduct(declaredSignature) != null) return declaredSignature;

            // Otherwise falls back to the first product in tuning order, or null when tuning lists
            // none.
            string firstListed = tuning.Products.FirstOrDefault()?.Name;
            string noticeKey = gangRef ?? "";
            if (signatureFallbackNotices.Add(noticeKey))
                DebugUtils.Log(config,
                    $"[EconomyFaction] {noticeKey} declares no known product - falling back " +
                    $"to {firstListed ?? "no product"}");
            return firstListed;
        }

        /// <summary>Returns the faction record, creating it when missing.</summary>
        public FactionEconomyEntry GetFaction(string gangRef)
        {
            // Blank refs return null instead of creating a record.
            if (string.IsNullOrWhiteSpace(gangRef)) return null;
            // Creates the record even while the economy is disabled, and marks the state dirty
            // when it does.
            EnsureFaction(gangRef);
            return factions[gangRef];
        }

        public int GetFactionMoney(string gangRef)
        {
            if (!IsEnabled || string.IsNullOrWhiteSpace(gangRef)) return 0;
            return GetFaction(gangRef)?.Money ?? 0;
        }

        /// <summary>Income paid to this faction on the last income tick.</summary>
        private int GetLastIncome(string gangRef)
        {
            if (!IsEnabled || string.IsNullOrWhiteSpace(gangRef)) return 0;
            // Before any income pass has run, this reports the base income, so a new faction shows
            // its floor rate.
            if (lastIncomeByFaction.TryGetValue(gangRef, out int income)) return income;
            return Math.Max(0, tuning?.BaseFactionIncome ?? 0);
        }

        public int GetFactionIncomePerGameDay(string gangRef)
        {
            int perTick = GetLastIncome(gangRef);
            // Reads the game's ms per game minute from the native, floored at 1.
            int msPerGameMinute = Math.Max(1, Function.Call<int>(Hash.GET_MILLISECONDS_PER_GAME_MINUTE));
            // Scales per-tick income to a 1440-minute game day. For example, 50 per tick at 2000
            // ms per minute gives 50*2000*1440/30000 = 4800. The math is done in long so it cannot
            // overflow before the clamp.
            long rawPerDay = (long)perTick * msPerGameMinute * 24L * 60L / IncomeIntervalMs;
            return (int)Math.Min(int.MaxValue, rawPerDay);
        }

        public int GetReserve(string gangRef)
        {
            if (!IsEnabled || string.IsNullOrWhiteSpace(gangRef)) return 0;
            return GetFaction(gangRef)?.Reserve ?? 0;
        }

        public bool HasReserveStock(string gangRef)
        {
            // When disabled or given a blank ref, stock counts as available, so supply shortage
            // never halves income.
            if (!IsEnabled || string.IsNullOrWhiteSpace(gangRef)) return true;
            return (GetFaction(gangRef)?.Reserve ?? 0) > 0;
        }

        public void CreditReserve(string gangRef, int units)
        {
            if (!IsEnabled || string.IsNullOrWhiteSpace(gangRef) || units <= 0) return;
            FactionEconomyEntry faction = GetFaction(gangRef);
            if (faction == null) return;
            // Saturates at int.MaxValue instead of wrapping.
            faction.Reserve = (int)Math.Min(int.MaxValue, (long)faction.Reserve + units);
        }

        public bool TrySpend(string gangRef, int amount)
        {
            // While disabled every spend succeeds without charging anything, and non-positive
            // amounts succeed for free.
            if (!IsEnabled) return true;
            if (amount <= 0) return true;
            FactionEconomyEntry faction = GetFaction(gangRef);
            // Blank refs and short funds fail and leave money untouched.
            if (faction == null || faction.Money < amount) return false;
            faction.Money -= amount;
            MarkDirty();
            return true;
        }

        public void Credit(string gangRef, int amount)
        {
            if (!IsEnabled || amount <= 0) return;
            FactionEconomyEntry faction = GetFaction(gangRef);
            if (faction == null) return;
            faction.Money += amount;
            MarkDirty();
        }

        /// <summary>
        /// Charges a faction CostPerLoss main money for every soldier it
        /// lost. Floored at zero.
        /// </summary>
        public void ChargeCasualties(string gangRef, int casualties)
        {
            if (!IsEnabled || casualties <= 0 || string.IsNullOrWhiteSpace(gangRef)) return;
            // A negative CostPerLoss counts as zero, and a zero cost charges nothing.
            int costPerLoss = Math.Max(0, tuning?.CostPerLoss ?? 0);
            if (costPerLoss <= 0) return;
            FactionEconomyEntry faction = GetFaction(gangRef);
            if (faction == null) return;
            int cost = costPerLoss * casualties;
            // For example, 50 per loss and 3 losses cost 150, so a faction holding 100 drops to 0
            // rather than -50.
            faction.Money = Math.Max(0, faction.Money - cost);
            MarkDirty();
            DebugUtils.Log(config,
                $"[EconomyFaction] {gangRef} lost {casualties} soldier(s), charged ${cost}, money=${faction.Money}");
        }

        public InteractV.Models.SpotEconomyEntry GetSpot(string spotId)
        {
            if (string.IsNullOrWhiteSpace(spotId)) return null;
            // Only looks the record up; unlike the position lookups, it never creates one.
            spots.TryGetValue(spotId, out SpotEconomyEntry s);
            return s;
        }

        /// <summary>
        /// Clears all spot products back to unresolved for a territory reset.
        /// Faction cash and reserves survive.
        /// </summary>
        public void ResetSpotProductsForTerritoryReset()
        {
            int count = spots.Count;
            // Drops products and poach counts together. Products re-resolve from spot owners on
            // the next lookup or income pass.
            spots.Clear();
            MarkDirty();
            // While disabled, the dirty flag stays set until a later flush.
            if (IsEnabled)
                FlushIfDirty();
            DebugUtils.Log(config,
                $"[EconomyFaction] Cleared {count} spot product(s) for territory reset");
        }

        public void Persist()
        {
            if (!IsEnabled) return;
            byte[] payload = BuildPersistBytes();
            // Null means serialization failed, and that failure was already logged.
            if (payload == null) return;
            WritePersistBytes(payload);
        }

        private byte[] BuildPersistBytes()
        {
            try
            {
                // Sorting gives a stable file order whatever the dictionary insertion order. A
                // value of -1 marks an unconfirmed wallet slot or unused street cash, and Load
                // restores only non-negative values.
                FactionEconomyDocument doc = new FactionEconomyDocument
                {
                    Factions = factions.Values.OrderBy(item => item.GangRef).ToList(),
                    Spots = spots.Values.OrderBy(item => item.SpotId).ToList(),
                    Standings = standings.Values
                        .OrderBy(item => item.PlayerId)
                        .ThenBy(item => item.GangRef)
                        .ToList(),
                    WalletSlot = PlayerWalletUtils.SlotConfirmed ? PlayerWalletUtils.KnownSlot : -1,
                    StreetCash = PlayerWalletUtils.UsingStreetCash ? PlayerWalletUtils.StreetCash : -1,
                    AutoApprovePlayerOperations = autoApprovePlayerOperations
                };
                XmlSerializer serializer = new XmlSerializer(typeof(FactionEconomyDocument));
                using (MemoryStream stream = new MemoryStream())
                {
                    // Uses UTF-8 without a byte order mark; disposing the writer flushes its
                    // buffer into the stream before ToArray.
                    using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
                    {
                        serializer.Serialize(writer, doc);
                    }
                    // MemoryStream.ToArray still returns the bytes after the writer has closed the
                    // stream.
                    return stream.ToArray();
                }
            }
            catch (Exception ex)
            {
                DebugUtils.Log(config, "[EconomyFaction] Persist failed: " + ex.Message);
                return null;
            }
        }

        private void WritePersistBytes(byte[] payload)
        {
            // The write is only queued; its result surfaces later through ReportSaveStatus.
            stateFile.QueueWrite(payload);
        }

        private void ReportSaveStatus()
        {
            string status = stateFile.ConsumeStatus();
            if (status != null)
                DebugUtils.Log(config, "[EconomyFaction] Save status: " + status);
        }

        /// <summary>
        /// Writes the current state synchronously on exit.
        /// </summary>
        public void Shutdown()
        {
            // Cleared because the synchronous write below covers every pending change.
            movementDirty = false;
            ReportSaveStatus();
            byte[] payload = BuildPersistBytes();
            // Writes whether or not the economy is enabled, unlike Persist.
            stateFile.WriteNow(payload);

            // Clears Active only if no other instance has replaced this one.
            if (ReferenceEquals(Active, this)) Active = null;
        }

        /// <summary>
        /// Reads the saved state. Saves older than version 9 keep their
        /// factions and standings but drop their spot products.
        /// </summary>
        private void Load()
        {
            string path = PathConfig.GetFactionEconomyStatePath();
            // With no file the state starts empty, and the constructor then seeds it from config.
            if (!File.Exists(path)) return;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(FactionEconomyDocument));
                // DTDs are rejected and no external resources are resolved while reading.
                XmlReaderSettings settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null
                };
                using (StreamReader reader = new StreamReader(path))
                using (XmlReader xmlReader = XmlReader.Create(reader, settings))
                {
                    FactionEconomyDocument doc =
                        (FactionEconomyDocument)serializer.Deserialize(xmlReader);
                    if (doc == null) return;

                    // The -1 values written by BuildPersistBytes leave the wallet helpers
                    // unchanged.
                    if (doc.WalletSlot >= 0) PlayerWalletUtils.KnownSlot = doc.WalletSlot;
                    if (doc.StreetCash >= 0) PlayerWalletUtils.AdoptStreetCash(doc.StreetCash);
                    autoApprovePlayerOperations = doc.AutoApprovePlayerOperations;

                    int defaultReserve = Math.Max(0, tuning?.SupplyStartingReserve ?? 0);
                    foreach (FactionEconomyEntry faction in doc.Factions ?? new List<FactionEconomyEntry>())
                    {
                        if (string.IsNullOrWhiteSpace(faction?.GangRef)) continue;
                        // Every loaded faction's saved reserve is replaced with the tuning's
                        // starting reserve.
                        faction.Reserve = defaultReserve;
                        // If a ref appears twice, the later entry overwrites the earlier one.
                        factions[faction.GangRef] = faction;
                    }

                    // Saves older than version 9 skip their spots, and the dirty mark rewrites the
                    // file in the current shape at the next flush.
                    if (doc.Version < 9)
                    {
                        int oldSpots = doc.Spots?.Count ?? 0;
                        MarkDirty();
                        DebugUtils.Log(config,
                            $"[EconomyFaction] Save version {doc.Version} is older than v9; " +
                            $"cleared {oldSpots} old spot(s)");
                    }
                    else
                        foreach (SpotEconomyEntry spot in doc.Spots ?? new List<SpotEconomyEntry>())
                        {
                            if (string.IsNullOrWhiteSpace(spot?.SpotId)) continue;
                            spots[spot.SpotId] = spot;
                        }

                    foreach (PlayerStandingEntry standing in doc.Standings ?? new List<PlayerStandingEntry>())
                    {
                        if (string.IsNullOrWhiteSpace(standing?.PlayerId) ||
                            string.IsNullOrWhiteSpace(standing.GangRef)) continue;
                        // The key is rebuilt from the entry's own fields; for duplicates, the last
                        // entry wins.
                        standings[StandingKey(standing.PlayerId, standing.GangRef)] = standing;
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure the three dictionaries are emptied, so seeding starts fresh.
                // Wallet and auto-approve values read before the failure stay applied.
                DebugUtils.Log(config, "[EconomyFaction] Load failed: " + ex.Message);
                factions.Clear();
                spots.Clear();
                standings.Clear();
            }
        }

        /// <summary>
        /// At boot, creates a record for every trading gang profile.
        /// </summary>
        private void SeedFactionsFromConfig()
        {
            if (config?.GangLoadouts == null) return;

            foreach (GangProfile gang in config.GangLoadouts.Values)
            {
                // Uses the same case-insensitive "trading" test as IsTradingFaction.
                if (gang == null || !string.Equals(gang.GroupType, "trading",
                    StringComparison.OrdinalIgnoreCase)) continue;
                EnsureFaction(gang.RefName);
            }
        }

        private bool EnsureFaction(string gangRef)
        {
            // Returns true only when it creates a record.
            if (string.IsNullOrWhiteSpace(gangRef) || factions.ContainsKey(gangRef)) return false;

            // Money is floored at 100: a null tuning gives 900, and a StartingFactionMoney of 50
            // gives 100.
            factions[gangRef] = new FactionEconomyEntry
            {
                GangRef = gangRef,
                Money = Math.Max(100, tuning?.StartingFactionMoney ?? 900),
                Reserve = Math.Max(0, tuning?.SupplyStartingReserve ?? 0)
            };
            MarkDirty();
            return true;
        }

        /// <summary>
        /// One income pass: every owned spot pays its product's income to its
        /// owner (halved while a supply-dependent product has no reserve),
        /// every faction gets the base income, and treasuries are capped.
        /// Returns true when anything changed.
        /// </summary>
        private bool syncWorldFactions()
        {
            bool changed = false;

            // Collects the spot count and summed spot income per owner for this pass; the cap step
            // below reuses it.
            var incomeEvidence = new Dictionary<string, SpotTally>(
                StringComparer.OrdinalIgnoreCase);
            foreach (GangSpot spot in GangSpotStore.GetAllSpots())
            {
                // Spots with no id or no owner pay nothing.
                if (spot == null || string.IsNullOrWhiteSpace(spot.SpotId) ||
                    string.IsNullOrWhiteSpace(spot.OwnerRefName)) continue;
                // An owner missing from config seeding gets a record on its first paid pass.
                EnsureFaction(spot.OwnerRefName);
                if (!spots.TryGetValue(spot.SpotId, out SpotEconomyEntry record))
                {
                    record = new SpotEconomyEntry { SpotId = spot.SpotId };
                    spots[spot.SpotId] = record;
                }
                // May write record.Product, and a spot with no resolvable product pays nothing and
                // is not counted.
                EconomyProduct product = ResolveProductForSpot(spot, record);
                if (product == null) continue;

                // Negative product incomes are treated as zero.
                int increment = Math.Max(0, product.SpotIncome);
                var faction = factions[spot.OwnerRefName];
                bool reserveShort = product.NeedsSupply &&
                    !HasReserveStock(spot.OwnerRefName);
                // For example, a SpotIncome of 25 becomes 12 through integer division.
                if (reserveShort)
                    increment /= 2;
                // Logs once per shortage. A spot of the same owner that pays without shortage
                // removes the owner from the set, so an owner whose spots mix supply needs can log
                // again on a later pass.
                if (reserveShort && reserveShortageNotices.Add(spot.OwnerRefName))
                    DebugUtils.Log(config,
                        $"[EconomyFaction] {spot.OwnerRefName} running low " +
                        "on wholesale reserve");
                else if (!reserveShort)
                    reserveShortageNotices.Remove(spot.OwnerRefName);
                faction.Money = (int)Math.Min(int.MaxValue, (long)faction.Money + increment);
                // SpotTally is a struct, so the copied value is edited and then stored back.
                if (!incomeEvidence.TryGetValue(spot.OwnerRefName, out SpotTally evidence))
                    evidence = default(SpotTally);
                evidence.Count++;
                evidence.Income += increment;
                incomeEvidence[spot.OwnerRefName] = evidence;
                // Counts as a change even when the increment is zero.
                changed = true;
            }

            int baseIncome = Math.Max(0, tuning?.BaseFactionIncome ?? 0);
            if (baseIncome > 0)
            {
                // Pays every faction, including factions that own no spots.
                foreach (var faction in factions.Values)
                {
                    if (faction == null) continue;
                    faction.Money = (int)Math.Min(int.MaxValue,
                        (long)faction.Money + baseIncome);
                }
                changed = true;
            }

            // Each faction's last income is rebuilt as its spot income plus base income.
            lastIncomeByFaction.Clear();
            foreach (var faction in factions.Values)
            {
                if (faction == null || string.IsNullOrWhiteSpace(faction.GangRef)) continue;
                int locationIncome = incomeEvidence.TryGetValue(faction.GangRef, out SpotTally evidence)
                    ? evidence.Income : 0;
                lastIncomeByFaction[faction.GangRef] = locationIncome + baseIncome;
            }

            // The cap is max(floor, TreasuryCapTicks × this pass's income). For example, 200 ticks
            // with 40 from spots and 10 base give 10000; a faction with no income at all is held
            // at StartingFactionMoney.
            int mainCap = Math.Max(1, tuning?.TreasuryCapTicks ?? 200);
            int mainFloor = Math.Max(0, tuning?.StartingFactionMoney ?? 0);
            foreach (var faction in factions.Values)
            {
                if (faction == null || string.IsNullOrWhiteSpace(faction.GangRef)) continue;
                int lastIncome = incomeEvidence.TryGetValue(faction.GangRef, out SpotTally evidence)
                    ? evidence.Income : 0;
                int cap = (int)Math.Min(int.MaxValue,
                    Math.Max((long)mainFloor, (long)mainCap * (lastIncome + baseIncome)));
                // Money at or under the cap stays as is and re-arms the cap notice.
                if (faction.Money <= cap)
                {
                    treasuryCapNotices.Remove(faction.GangRef);
                    continue;
                }
                faction.Money = cap;
                changed = true;
                if (treasuryCapNotices.Add(faction.GangRef))
                    DebugUtils.Log(config,
                        $"[EconomyFaction] {faction.GangRef} hit its main " +
                        $"treasury tuning cap ({cap})");
            }

            // Produces entries such as "ABC=+75(3)", meaning 75 earned from 3 spots.
            string evidenceSummary = string.Join(";",
                incomeEvidence.Select(pair => $"{pair.Key}=+{pair.Value.Income}({pair.Value.Count})"));
            DebugUtils.LogDetailed(config,
                $"[EconomyFaction] IncomeScopeEvidence - {evidenceSummary}");
            return changed;
        }

        /// <summary>
        /// The spot's own product when still valid; otherwise the signature
        /// drug of its previous owner, else of its current owner.
        /// </summary>
        private EconomyProduct ResolveProductForSpot(GangSpot spot, SpotEconomyEntry record)
        {
            // The stored product wins while tuning still knows its name; an unknown name falls
            // through to the owner chain.
            EconomyProduct product = tuning.GetProduct(record.Product);
            if (product != null) return product;

            // The previous owner is tried first, so an unresolved spot that changed hands takes
            // the former owner's signature drug.
            string ownerRef = !string.IsNullOrWhiteSpace(spot.PreviousOwner)
                ? spot.PreviousOwner
                : spot.OwnerRefName;
            string signature = ResolveSignatureDrug(ownerRef);
            product = tuning.GetProduct(signature);
            // Stores the resolved name, or null when nothing resolves, so the chain runs again on
            // the next call.
            record.Product = product != null ? product.Name : null;
            if (product != null)
                DebugUtils.Log(config,
                    $"[EconomyFaction] spot={spot.SpotId} resolvedFrom={ownerRef} " +
                    $"product={product.Name} income={product.SpotIncome}");
            return product;
        }

        private static string StandingKey(string playerId, string gangRef)
        {
            // Joins the ids with a separator from the string table; a null player id becomes
            // empty.
            return (playerId ?? string.Empty) + StringTable.TextSlot2() + gangRef;
        }

        private static float Clamp(float value, float min, float max)
        {
            // For example, Clamp(103, 0, 100) returns 100.
            return Math.Max(min, Math.Min(max, value));
        }

        public void OnSpotFlipped(GangId winner, GangId loser, string spotId)
        {
            if (!IsEnabled) return;
            GangSpot spot = GangSpotStore.GetSpot(spotId);
            if (spot != null)
            {
                if (!spots.TryGetValue(spotId, out SpotEconomyEntry record))
                {
                    record = new SpotEconomyEntry { SpotId = spotId };
                    spots[spotId] = record;
                }
                // A record that already has a valid product keeps it; only unresolved records pick
                // up an owner's signature here.
                ResolveProductForSpot(spot, record);
            }
            // Standing changes only when the current player's gang won or lost: +3 for a win, -2
            // for a loss.
            GangId active = PedQuery.GetActiveGangId(config);
            if (active == winner)
                AdjustCurrentPlayerStanding(winner.Ref, 3f, "FLIPPED A TURF");
            else if (active == loser)
                AdjustCurrentPlayerStanding(loser.Ref, -2f, "HAD A TURF STOLEN");
            // Marks the state dirty even when nothing was changed.
            MarkDirty();
        }

        public void OnSpotDefended(GangId winner, GangId loser, string spotId)
        {
            if (!IsEnabled) return;
            // Only the winner gains standing; the side that failed to take the spot loses nothing.
            if (PedQuery.GetActiveGangId(config) == winner)
                AdjustCurrentPlayerStanding(winner.Ref, 3f, "DEFENDED A TURF");
        }

        public float GetCurrentPlayerStanding(string gangRef)
        {
            if (!IsEnabled || string.IsNullOrWhiteSpace(gangRef)) return 0f;
            string playerId = ProtagonistUtils.ResolveCurrentPlayer().ToString();
            if (!standings.TryGetValue(StandingKey(playerId, gangRef), out var standing))
                return 0f;
            return standing.Value;
        }

        /// <summary>
        /// Derived display rank from the current player's standing.
        /// </summary>
        public int GetCurrentPlayerLevel(string gangRef)
        {
            // With street ranks off, the player counts as top level, so every capability check
            // passes.
            if (config != null && !config.EnableStreetRanks) return 5;
            float standing = GetCurrentPlayerStanding(gangRef);
            // For example, standing 50 gives 3, 9.9 gives 0, and 100 gives 5.
            int band = standing >= 95f ? 5 : standing >= 70f ? 4 :
                standing >= 45f ? 3 : standing >= 25f ? 2 :
                standing >= 10f ? 1 : 0;
            return band;
        }

        /// <summary>
        /// Single-writer path for the current player's standing, clamped to 0-100.
        /// </summary>
        public void AdjustCurrentPlayerStanding(string gangRef, float delta, string reason)
        {
            // Deltas smaller than 0.01 in either direction are ignored.
            if (!IsEnabled || string.IsNullOrWhiteSpace(gangRef) || Math.Abs(delta) < 0.01f) return;
            if (config != null && !config.EnableStreetRanks) return;

            string playerId = ProtagonistUtils.ResolveCurrentPlayer().ToString();
            string key = StandingKey(playerId, gangRef);
            if (!standings.TryGetValue(key, out var standing))
            {
                standing = new PlayerStandingEntry { PlayerId = playerId, GangRef = gangRef };
                standings[key] = standing;
            }
            float before = standing.Value;
            // For example, 98 + 3 is stored as 100.
            standing.Value = Clamp(before + delta, 0f, 100f);
            float after = standing.Value;
            DebugUtils.Log(config,
                $"[Reputation] player={playerId} gang={gangRef} before={before:0.0} after={after:0.0} reason={reason}");
            MarkDirty();
        }

        public bool CanUsePlayerCapability(string gangRef, int requiredLevel)
        {
            // A disabled economy allows every capability.
            return !IsEnabled || GetCurrentPlayerLevel(gangRef) >= requiredLevel;
        }

        public string ResolveCustomerGroupNear(Vector3 position, float maxDistance = 120f)
        {
            EconomyProduct product = ResolveProductNear(position, maxDistance);
            // Returns the first pipe-separated entry exactly as written, without trimming.
            return product?.Customers?.Split('|').FirstOrDefault();
        }

        public bool RecordDealerSale(string gangRef, Vector3 position)
        {
            if (!IsEnabled || string.IsNullOrWhiteSpace(gangRef)) return false;
            // Uses the nearest spot, and only if it lies within 100 units.
            SpotEconomyEntry state = currentSpotState(position, out GangSpot spot);
            if (state == null || spot == null) return false;

            // A spot with no owner is never counted as poached.
            bool poached = !string.IsNullOrWhiteSpace(spot.OwnerRefName) &&
                !string.Equals(spot.OwnerRefName, gangRef, StringComparison.OrdinalIgnoreCase);
            if (poached)
            {
                state.PoachedUnits++;
                applyProductOwnerHeat(gangRef, spot, position);
            }

            // A null product gives 0 cash; any other product gives at least 1.
            int cash = salePrice(state.Product, position);
            if (cash > 0) Credit(gangRef, cash);
            FactionEconomyEntry faction = GetFaction(gangRef);
            if (faction != null)
            {
                // Takes SaleLot units from the seller's reserve, floored at 0, whether or not cash
                // was paid.
                int units = Math.Max(1, tuning.GetProduct(state.Product)?.SaleLot ?? 1);
                faction.Reserve = Math.Max(0, faction.Reserve - units);
            }
            DebugUtils.LogDetailed(config,
                $"[EconomySale] seller={gangRef} spot={spot.SpotId} product={state.Product ?? "default"}" +
                (cash > 0 ? $" cash=+${cash}" : "") + (poached ? " poached" : ""));
            MarkDirty();
            return true;
        }

        private int salePrice(string productRef, Vector3 position)
        {
            if (string.IsNullOrWhiteSpace(productRef)) return 0;
            EconomyProduct product = tuning.GetProduct(productRef);
            int lot = Math.Max(1, product?.SaleLot ?? 1);
            // For example, a unit price of 20 and a lot of 5 sell for 100.
            return Math.Max(1, GetItemUnitPrice(position, productRef, false) * lot);
        }

        private SpotEconomyEntry currentSpotState(Vector3 position, out GangSpot spot)
        {
            spot = GangSpotStore.GetAllSpots().Where(candidate => candidate != null &&
                    !string.IsNullOrWhiteSpace(candidate.SpotId))
                .OrderBy(candidate => candidate.GetCenter().DistanceTo(position))
                .FirstOrDefault();
            // Spots farther than 100 units away are ignored.
            if (spot == null || spot.GetCenter().DistanceTo(position) > 100f) return null;
            // Creates the record without marking dirty; RecordDealerSale marks it afterward.
            if (!spots.TryGetValue(spot.SpotId, out var state))
            {
                state = new SpotEconomyEntry { SpotId = spot.SpotId };
                spots[spot.SpotId] = state;
            }
            ResolveProductForSpot(spot, state);
            return state;
        }

        /// <summary>
        /// Selling on a rival's spot: when the owner's people see it, the
        /// seller gains aggression, rivalry and zone heat.
        /// </summary>
        private void applyProductOwnerHeat(string sellerRefName, GangSpot spot, Vector3 position)
        {
            if (territory == null || string.IsNullOrWhiteSpace(spot?.OwnerRefName)) return;
            GangId seller = GangProfile.MapRefNameToGangId(sellerRefName);
            GangId productOwner = GangProfile.MapRefNameToGangId(spot.OwnerRefName);
            // Stops for unknown gangs and for a seller selling on its own spot.
            if (seller == GangId.None || productOwner == GangId.None || seller == productOwner) return;
            // Allied gangs raise no heat.
            if (territory.AreAllied(seller, productOwner)) return;
            // Counts living non-player peds within PoachDetectRadius that are assigned to the
            // owner's gang.
            int witnesses = PedQuery.FindNearbyPedsByRange(position, tuning.PoachDetectRadius)
                .Count(ped => ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer &&
                    PedQuery.AssignThemeGangByPosition(config, ped) == productOwner);
            if (witnesses <= 0) return;
            // Detection chance grows with the witness count, capped at 0.95. For example, 0.3 × 4
            // = 1.2 is capped at 0.95.
            if (rng.NextDouble() >= Math.Min(0.95f, tuning.PoachDetectChance * witnesses)) return;
            territory.RecordAggression(seller, productOwner);
            territory.AdjustRivalry(seller, productOwner, tuning.PoachRivalryDelta, spot.Zone,
                "stole trade");
            territory.AddZoneHeat(spot.Zone, tuning.PoachHeatAdd);
            DebugUtils.Log(config,
                $"[EconomyPoach] {sellerRefName} sold at {spot.SpotId} - " +
                $"zone={spot.Zone} owner={spot.OwnerRefName} witnesses={witnesses} rivalryWithOwner=+{tuning.PoachRivalryDelta:0}");
        }

        public int GetPoachedUnitsNear(Vector3 position, out string ownerRef, float maxDistance = 60f)
        {
            // Stays null when no spot lies within range.
            ownerRef = null;
            if (!IsEnabled) return 0;
            GangSpot best = GangSpotStore.GetAllSpots()
                .Where(spot => spot != null && !string.IsNullOrWhiteSpace(spot.SpotId))
                .OrderBy(spot => spot.GetCenter().DistanceTo(position))
                .FirstOrDefault();
            if (best == null || best.GetCenter().DistanceTo(position) > maxDistance) return 0;
            // Set even when the spot has no economy record yet, in which case the count returned
            // is 0.
            ownerRef = best.OwnerRefName;
            return spots.TryGetValue(best.SpotId, out var state) ? state.PoachedUnits : 0;
        }

        public void ClearPoachedUnitsNear(Vector3 position, float maxDistance = 60f)
        {
            if (!IsEnabled) return;
            GangSpot best = GangSpotStore.GetAllSpots()
                .Where(spot => spot != null && !string.IsNullOrWhiteSpace(spot.SpotId))
                .OrderBy(spot => spot.GetCenter().DistanceTo(position))
                .FirstOrDefault();
            if (best == null || best.GetCenter().DistanceTo(position) > maxDistance) return;
            // No dirty mark is set here; the reset is saved with the next flushed change.
            if (spots.TryGetValue(best.SpotId, out var state)) state.PoachedUnits = 0;
        }

        /// <summary>
        /// Derived display title for the current player's rank.
        /// </summary>
        public string GetCurrentPlayerTitle(string gangRef)
        {
            // Levels 0 and 1 share "Prospect" and levels 4 and 5 share "Capo"; with street ranks
            // off the level is 5, so the title is "Capo".
            switch (GetCurrentPlayerLevel(gangRef))
            {
                case 2:
                    return "Associate";
                case 3:
                    return "Made Man";
                case 4:
                case 5:
                    return "Capo";
                default:
                    return "Prospect";
            }
        }

        /// <summary>True when some product lists this group among its customers.</summary>
        public bool IsCustomerGroup(string groupRef)
        {
            if (!IsEnabled || string.IsNullOrWhiteSpace(groupRef)) return false;
            return tuning.Products.Any(product => customerListContains(product, groupRef));
        }

        /// <summary>Unit price of a weapon or product in the zone at this position.</summary>
        public int GetItemUnitPrice(Vector3 position, string item, bool weapons)
        {
            if (!IsEnabled) return 0;
            // Reads the zone name at the position from the native and uses it to look up zone
            // wealth.
            string zone = Function.Call<string>(
                Hash.GET_NAME_OF_ZONE,
                position.X,
                position.Y,
                position.Z);
            float zoneWealth = tuning.GetZoneWealth(zone);
            // Weapons are priced by item name; products are priced through the tuning lookup,
            // which may be null for an unknown name.
            int unitPrice = weapons
                ? PriceCalculator.WeaponUnitValue(tuning, zoneWealth, item)
                : PriceCalculator.ProductUnitValue(tuning, zoneWealth, tuning.GetProduct(item));
            return Math.Max(1, unitPrice);
        }

        /// <summary>Ammo-box price for a weapon.</summary>
        public int GetAmmoBoxPrice(string item)
        {
            if (!IsEnabled || string.IsNullOrWhiteSpace(item)) return 0;
            return tuning.GetWeaponAmmoPrice(item);
        }

        /// <summary>Unit price plus the trade margin.</summary>
        public int GetTradePrice(Vector3 position, string item, bool weapons)
        {
            int unitPrice = GetItemUnitPrice(position, item, weapons);
            // A negative margin counts as zero. For example, a unit price of 100 with a margin of
            // 0.25 gives 125.
            float margin = Math.Max(0f, tuning.TradeMargin);
            // While disabled the unit price is 0, so the result is 1.
            return Math.Max(1, (int)Math.Round(unitPrice * (1f + margin)));
        }

        /// <summary>A random product sold to this customer group.</summary>
        public string ResolveProductForCustomerGroup(string groupRef)
        {
            if (!IsEnabled || string.IsNullOrWhiteSpace(groupRef)) return null;
            List<EconomyProduct> matches = tuning.Products.Where(product =>
                customerListContains(product, groupRef)).ToList();
            // Picks uniformly at random among the matching products.
            return matches.Count == 0 ? null : matches[rng.Next(matches.Count)].Name;
        }

        public string DescribeUnit(string item, bool weapons)
        {
            // Weapons always use "packet"; products use their own unit when one is set.
            if (weapons) return "packet";
            EconomyProduct product = tuning.GetProduct(item);
            return string.IsNullOrWhiteSpace(product?.Unit) ? "packet" : product.Unit;
        }

        public string DescribeProductNear(Vector3 position, string fallback)
        {
            EconomyProduct product = ResolveProductNear(position);
            return string.IsNullOrWhiteSpace(product?.Name) ? fallback : product.Name;
        }

        public string ResolveProductForSeller(string gangRef, Vector3 position)
        {
            // Tries the nearest spot product within 100 units first, then the gang's signature
            // drug.
            return ResolveProductNear(position, 100f)?.Name ?? ResolveSignatureDrug(gangRef);
        }

        public EconomyProduct ResolveProductNear(Vector3 position, float maxDistance = 120f)
        {
            if (!IsEnabled) return null;
            GangSpot spot = GangSpotStore.GetAllSpots()
                .Where(candidate => candidate != null && !string.IsNullOrWhiteSpace(candidate.SpotId))
                .OrderBy(candidate => candidate.GetCenter().DistanceTo(position))
                .FirstOrDefault();
            if (spot == null || spot.GetCenter().DistanceTo(position) > maxDistance) return null;
            // Unlike currentSpotState, creating a record here marks the state dirty.
            if (!spots.TryGetValue(spot.SpotId, out SpotEconomyEntry record))
            {
                record = new SpotEconomyEntry { SpotId = spot.SpotId };
                spots[spot.SpotId] = record;
                MarkDirty();
            }
            return ResolveProductForSpot(spot, record);
        }

        private static bool customerListContains(EconomyProduct product, string groupRef)
        {
            if (product == null || string.IsNullOrWhiteSpace(product.Customers)) return false;
            // Entries are trimmed and compared ignoring case, so "ABC | XYZ" matches "xyz".
            return product.Customers.Split('|').Any(value => string.Equals(
                value.Trim(), groupRef, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Per-owner spot count and summed income, built during one income pass.
        /// </summary>
        private struct SpotTally
        {
            public int Count;
            public int Income;
        }
    }
}
