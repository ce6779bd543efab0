/*
 * Builds and arms patrol and gang units, and holds a single approval request for player-side
 * contestation operations. VehicleSpawnUtils copies spawn specs, resolves model hashes and finds
 * vehicle classes, and PatrolTuning carries default numbers in public fields.
 * ContestationApprovalFlow keeps at most one pending request, texts the responder's SMS and later
 * hands it to the caller's callback on approval, timeout or lost affiliation, or drops it on
 * refusal and starts a cooldown. RelationshipWriter and RelationshipLogFormatter set and read
 * relationship-group attitudes through natives. LoadoutGiver picks weapons by tier ceiling and
 * weighted chance and gives them to peds.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Economy;
using Support;
using ActionDispatch;
using App.MilitaryPatrols;
using App.PhoneSettings;
using Localization;

namespace App.MilitaryPatrols
{
    internal static class VehicleSpawnUtils
    {
        /// <summary>
        /// Builds a new list of new SpecVehicleSpec objects with every field copied, so edits to
        /// the copies leave the source specs alone. Null entries are skipped, so the result can be
        /// shorter than the source, and a null source list throws when the foreach starts.
        /// </summary>
        public static List<SpawnVehicleSpec> CloneSpawnSpecs(List<SpawnVehicleSpec> source)
        {
            List<SpawnVehicleSpec> cloned = new List<SpawnVehicleSpec>();
            foreach (SpawnVehicleSpec item in source)
            {
                if (item == null)
                {
                    continue;
                }

                cloned.Add(new SpawnVehicleSpec
                {
                    Model = item.Model,
                    GroupRef = item.GroupRef,
                    Count = item.Count,
                    CountMin = item.CountMin,
                    CountMax = item.CountMax,
                    SpawnDistance = item.SpawnDistance,
                    UseSiren = item.UseSiren,
                    SpawnDelay = item.SpawnDelay,
                    PedCount = item.PedCount
                });
            }

            return cloned;
        }

        /// <summary>
        /// A null, empty or whitespace name gives 0 without any native call. Otherwise the trimmed
        /// name is hashed with GET_HASH_KEY and that hash goes through a second native call, whose
        /// result is returned.
        /// </summary>
        public static int ResolveModelHash(string modelName)
        {
            if (string.IsNullOrWhiteSpace(modelName))
            {
                return 0;
            }

            int hash = Function.Call<int>(Hash.GET_HASH_KEY, modelName.Trim());
            return Function.Call<int>((Hash)3087559591220014500L, hash);
        }

        public static bool ModelHashAtLeast(string modelName, int limit)
        {
            // A blank name resolves to 0, so it passes only when limit is zero or negative.
            return ResolveModelHash(modelName) >= limit;
        }

        /// <summary>
        /// A negative spec count means the event's count is used: spec -1 with def.PedCount 4 gives
        /// 4. A spec count of 0 is returned as 0, so zero is a real count, not a fallback.
        /// </summary>
        public static int ResolvePedCount(SpawnVehicleSpec spec, EventDefinition def)
        {
            if (spec.PedCount < 0)
            {
                return def.PedCount;
            }

            return spec.PedCount;
        }

        /// <summary>
        /// Name match ignores case, and the first matching entry wins when names repeat. A null
        /// profile, a null class list or a blank name gives null, as does no match.
        /// </summary>
        public static VehicleClassSpec FindVehicleClass(GangProfile profile, string name)
        {
            if (profile?.VehicleClasses == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            foreach (VehicleClassSpec item in profile.VehicleClasses)
            {
                if (item != null && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Plain holder of mutable defaults. Nothing here checks ranges or links one field to another.
    /// </summary>
    internal sealed class PatrolTuning
    {
        public int CooldownMs = 900;

        public float SearchRadius = 400f;

        public int MaxUnits = 5;

        public int MinUnits = 2;

        public float ReinforceRange = 180f;

        public float ReinforceDelay = 90f;

        public float ArrivalRange = 145f;

        public float SightRange = 65f;

        public float CloseRange = 18f;

        public float FollowDistance = 24f;

        public float SpawnRange = 150f;

        public float BlipRange = 20f;

        public int WantedFlags = 786603;

        public int AccuracyPercent = 70;

        public int WantedLevel = 3;

        public int MaxWeaponTier = 7;

        public int ArmourPercent = 35;

        public int HealthPercent = 45;

        public float StuckSeconds = 5f;

        public float TurnRate = 8.5f;

        public int DespawnMs = 3000;

        public int SpawnCooldownMs = 500;

        public float TargetSpeed = 70f;

        public float MinDistance = 25f;

        public float TimeoutSeconds = 3f;

        public float FleeMultiplier = 1.5f;

        public float SteerStrength = 0.25f;

        public int PursuitTimeoutMs = 12000;

        public float LookAhead = 8f;

        public int EscapeTimeoutMs = 12000;

        public float Aggressiveness = 2.4f;

        public float BurstDistance = 4.5f;

        public float LookBehind = 2f;

        public float RamForce = 1.5f;

        public float CoverChance = 0.4f;

        public float Accuracy = 1f;

        public float MoveSpeed = 1.2f;

        public float HealthThreshold = 0.55f;

        public float ArmourThreshold = 0.35f;

        public int RespawnDelayMs = 800;

        public int ReserveUnits = 3;

        public float MaxRange = 65f;

        /// <summary>
        /// Has no initializer, so it starts at 0 unless a caller sets it.
        /// </summary>
        public float ChaseSpeedFactor;
    }
}

namespace InteractV.Features.Economy
{
    /// <summary>
    /// Holds at most one pending contestation request. InterceptContestation creates it. Tick,
    /// Approve and Refuse each clear it before they act on it. OnResolve is the caller's hook that
    /// starts the operation, and its bool result says whether the operation actually started.
    /// </summary>
    public sealed class ContestationApprovalFlow
    {
        private readonly FactionEconomyService _economy;

        private readonly Config _config;

        /// <summary>
        /// The one outstanding request, or null when none is waiting. The pending-state properties
        /// read from it and fall back to defaults when it is null.
        /// </summary>
        private PendingContestation _pending;

        /// <summary>
        /// Game time before which new requests are swallowed without being stored. Only Refuse sets
        /// it.
        /// </summary>
        private int _refusalCooldownUntil;

        private readonly Random _random = new Random();

        public bool HasPending => _pending != null;

        public int PendingCost => _pending?.Cost ?? 0;

        public string PendingTargetFaction => _pending?.TargetFaction ?? StringTable.IQ();

        public string PendingStreet => _pending?.Street ?? StringTable.IQ();

        internal ContestationApprovalFlow(FactionEconomyService economy)
        {
            _economy = economy;
            // Stays null when economy is null. IsPlayerAffiliated and the SMS senders then return
            // early.
            _config = economy?.GetConfig();
        }

        /// <summary>
        /// True means the request is held here, either queued now, absorbed by an existing one or
        /// blocked by the refusal cooldown. False means nothing was intercepted: economy off, null
        /// inputs, an event name that doesn't match, a non-positive strategy or operation cost, a
        /// responder not affiliated with the player, or auto-approve on.
        /// </summary>
        public bool InterceptContestation(EventDefinition def, GangProfile responderProfile, GangId targetGang, Vector3 targetPos, int now, StrategySpec strategy, int operationCost, Func<LieutenantPayer, bool> onResolve)
        {
            if (_economy == null || !_economy.IsEnabled)
            {
                return false;
            }

            if (def == null || responderProfile == null)
            {
                return false;
            }

            if (!string.Equals(def.Name, StringTable.dF(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (strategy == null || strategy.Cost <= 0)
            {
                return false;
            }

            if (operationCost <= 0)
            {
                return false;
            }

            if (!IsPlayerAffiliated(responderProfile.GangId))
            {
                return false;
            }

            if (_economy.AutoApprovePlayerOperations)
            {
                return false;
            }

            // A second request while one is pending is not stored, so its onResolve is never
            // called.
            if (_pending != null)
            {
                return true;
            }

            // Requests inside the refusal cooldown are swallowed the same way, with nothing stored
            // and no SMS.
            if (now < _refusalCooldownUntil)
            {
                return true;
            }

            // The timeout has a floor of 1000 ms: with ApprovalTimeoutMs 0 and now 50000,
            // ExpiresAt becomes 51000. CooldownMs is at least 1, so Refuse always moves the
            // cooldown forward.
            _pending = new PendingContestation
            {
                ResponderGang = responderProfile.GangId,
                Cost = operationCost,
                ExpiresAt = now + Math.Max(1000, _economy.Tuning.ApprovalTimeoutMs),
                CooldownMs = Math.Max(1, def.Cooldown),
                ResponderName = !string.IsNullOrWhiteSpace(responderProfile.SmsSenderName) ? responderProfile.SmsSenderName.Trim() : responderProfile.RefName,
                IconName = !string.IsNullOrWhiteSpace(responderProfile.NotifyIcon) ? responderProfile.NotifyIcon : StringTable.agE(),
                TargetFaction = GetFactionName(targetGang),
                Street = DescribeStreet(targetGang, targetPos),
                OnResolve = onResolve
            };

            // Must run after _pending is assigned, because the SMS reads the street, faction,
            // sender name and icon from it.
            SendRequestSms(targetGang, targetPos);
            DebugUtils.Log(_config, string.Format(StringTable.bKh(), responderProfile.GangId, _pending.Street) + string.Format(StringTable.bKI(), _pending.TargetFaction, operationCost) + string.Format(StringTable.bKi(), Math.Max(1000, _economy.Tuning.ApprovalTimeoutMs) / 1000));
            return true;
        }

        /// <summary>
        /// Expects the same clock as the now passed to InterceptContestation. If the responder gang
        /// has lost its affiliation, the request resolves at once with the Faction payer. Otherwise
        /// it waits for ExpiresAt and then resolves with the Faction payer too. The player is never
        /// charged on either path.
        /// </summary>
        public void Tick(int now)
        {
            if (_pending == null)
            {
                return;
            }

            if (!IsPlayerAffiliated(_pending.ResponderGang))
            {
                PendingContestation stale = _pending;
                // Cleared before the callback runs, so any new intercept started from inside the
                // callback finds no pending request and is not absorbed.
                _pending = null;
                bool autoStarted = TryResolve(stale, LieutenantPayer.Faction);
                DebugUtils.Log(_config, string.Format(StringTable.bKJ(), stale.ResponderGang, autoStarted));
                return;
            }

            if (now < _pending.ExpiresAt)
            {
                return;
            }

            PendingContestation expired = _pending;
            _pending = null;
            bool autoStartedOnTimeout = TryResolve(expired, LieutenantPayer.Faction);
            DebugUtils.Log(_config, string.Format(StringTable.bKj(), expired.ResponderGang, expired.Cost, autoStartedOnTimeout));
        }

        /// <summary>
        /// For the Player payer, a failed TrySpend posts a ticker and returns false while keeping
        /// the request pending, so the player can still pay later or refuse. After a successful
        /// spend, a callback that reports "not started" refunds the full cost. The Faction payer
        /// never touches the wallet. The approved SMS goes out only when the operation started.
        /// </summary>
        public bool Approve(LieutenantPayer payer)
        {
            PendingContestation pending = _pending;
            if (pending == null)
            {
                return false;
            }

            if (payer == LieutenantPayer.Player && pending.Cost > 0 && !PlayerWalletUtils.TrySpend(pending.Cost))
            {
                Notification.PostTicker(LocalizationUtils.Pick(StringTable.bKK(), StringTable.bKk(), _config?.Language), false, true);
                return false;
            }

            _pending = null;
            bool started = TryResolve(pending, payer);
            if (payer == LieutenantPayer.Player && !started && pending.Cost > 0)
            {
                PlayerWalletUtils.AddMoney(pending.Cost);
            }

            if (started)
            {
                SendApprovedSms(pending);
            }

            DebugUtils.Log(_config, string.Format(StringTable.bKL(), pending.ResponderGang, pending.Cost, payer, started));
            return started;
        }

        /// <summary>
        /// The callback is never invoked on refusal. The cooldown counts from Game.GameTime, not
        /// from a passed-in clock. For example, GameTime 100000 and CooldownMs 30000 block new
        /// requests until 130000.
        /// </summary>
        public bool Refuse()
        {
            PendingContestation pending = _pending;
            if (pending == null)
            {
                return false;
            }

            _pending = null;
            _refusalCooldownUntil = Game.GameTime + pending.CooldownMs;
            SendRefusedSms(pending);
            DebugUtils.Log(_config, string.Format(StringTable.bKl(), pending.ResponderGang, pending.Cost, pending.CooldownMs / 1000));
            return true;
        }

        private bool TryResolve(PendingContestation pending, LieutenantPayer payer)
        {
            // A null callback counts as "not started". In Approve this makes a Player payer get
            // the money back.
            return pending.OnResolve != null && pending.OnResolve(payer);
        }

        /// <summary>
        /// Affiliated only when config exists, the gang is neither None nor Civil, PlayerGroupType
        /// matches one configured value ignoring case, and the gang is in PlayerGangAffiliations.
        /// Any failure returns false, which makes InterceptContestation let the operation through.
        /// </summary>
        private bool IsPlayerAffiliated(GangId gang)
        {
            if (_config == null || gang == GangId.None || gang == GangId.Civil)
            {
                return false;
            }

            if (!string.Equals(_config.PlayerGroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            List<GangId> mine = _config.PlayerGangAffiliations;
            if (mine == null)
            {
                return false;
            }

            foreach (GangId g in mine)
            {
                if (g == gang)
                {
                    return true;
                }
            }

            return false;
        }

        private string GetFactionName(GangId gang)
        {
            return GangDebugMapper.GetGangRefName(_config, gang);
        }

        /// <summary>
        /// Prefers the centre of the nearest spot the gang owns and falls back to the given
        /// position. If the place description is blank, it uses the native zone code's name
        /// instead.
        /// </summary>
        private string DescribeStreet(GangId gang, Vector3 fallback)
        {
            GangSpot spot = FindNearestSpot(gang, fallback);
            Vector3 position = spot != null ? spot.GetCenter() : fallback;
            string place = PlaceNameUtils.DescribeWithZone(position, StringTable.IQ());
            if (!string.IsNullOrWhiteSpace(place))
            {
                return place;
            }

            return PlaceNameUtils.GetZoneNameFromCode(GetZoneCode(position));
        }

        /// <summary>
        /// Linear scan of every stored spot. It skips nulls, blank ids and spots whose owner ref
        /// differs from gang.Ref, ignoring case. The strict &lt; keeps the first spot on equal
        /// distances, and it returns null when the gang owns none.
        /// </summary>
        private GangSpot FindNearestSpot(GangId gang, Vector3 fallback)
        {
            GangSpot bestSpot = null;
            float bestDistance = float.MaxValue;
            foreach (GangSpot spot in GangSpotStore.GetAllSpots())
            {
                if (spot == null || string.IsNullOrWhiteSpace(spot.SpotId))
                {
                    continue;
                }

                if (!string.Equals(spot.OwnerRefName, gang.Ref, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                float distance = spot.GetCenter().DistanceTo(fallback);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestSpot = spot;
                }
            }

            return bestSpot;
        }

        private static string GetZoneCode(Vector3 position)
        {
            return Function.Call<string>(Hash.GET_NAME_OF_ZONE, position.X, position.Y, position.Z);
        }

        /// <summary>
        /// Two message variants are possible without a product and three with one, and one is
        /// picked at random. The zone placeholder gets the raw zone code at targetPos, not the
        /// nearest spot's centre that DescribeStreet uses.
        /// </summary>
        private void SendRequestSms(GangId targetGang, Vector3 targetPos)
        {
            if (_config == null || !_config.FactionSmsEnabled)
            {
                return;
            }

            string lang = _config.EffectiveFactionSmsLanguage;
            string product = GetSpotProductName(targetGang, targetPos);
            string street = _pending?.Street ?? StringTable.IQ();
            string zone = GetZoneCode(targetPos);
            string defendingFaction = _pending?.TargetFaction ?? StringTable.Ld();

            List<string> options = new List<string>();
            if (string.IsNullOrWhiteSpace(product))
            {
                options.Add(LocalizationUtils.Pick(StringTable.bKM(), StringTable.bKm(), lang));
                options.Add(LocalizationUtils.Pick(StringTable.bKN(), StringTable.bKn(), lang));
            }
            else
            {
                options.Add(LocalizationUtils.Pick(StringTable.bKO(), StringTable.bKo(), lang));
                options.Add(LocalizationUtils.Pick(StringTable.bKP(), StringTable.bKp(), lang));
                options.Add(LocalizationUtils.Pick(StringTable.bKQ(), StringTable.bKq(), lang));
            }

            // String.Replace with a null new value removes the placeholder. So when product is
            // null, any product token left in the chosen text is deleted rather than throwing.
            string body = global::Support.DialogueQueue.PickVariant(options, _random, StringTable.bKR())
                .Replace(StringTable.bKr(), street)
                .Replace(StringTable.bKS(), zone)
                .Replace(StringTable.bKs(), defendingFaction)
                .Replace(StringTable.bKT(), product);

            global::Support.MessageSplitter.Say(_config, _pending?.ResponderName ?? StringTable.Pr(), StringTable.BRg(), body, _pending?.IconName ?? StringTable.agE(), true, global::Support.DialogueQueue.MessagePriority.Normal);
        }

        /// <summary>
        /// Chain: nearest owned spot, then the economy's product id for that spot, then the product
        /// definition's display name. It returns the raw id when no definition exists and null when
        /// the spot or product is missing.
        /// </summary>
        private string GetSpotProductName(GangId gang, Vector3 fallback)
        {
            GangSpot spot = FindNearestSpot(gang, fallback);
            if (spot == null)
            {
                return null;
            }

            string product = _economy?.GetSpot(spot.SpotId)?.Product;
            if (string.IsNullOrWhiteSpace(product))
            {
                return null;
            }

            EconomyProduct def = _economy?.Tuning?.GetProduct(product);
            if (def == null)
            {
                return product;
            }

            return def.Name;
        }

        private void SendApprovedSms(PendingContestation pending)
        {
            if (_config == null || !_config.FactionSmsEnabled)
            {
                return;
            }

            global::Support.MessageSplitter.Say(_config, pending.ResponderName, StringTable.BRg(), LocalizationUtils.Pick(StringTable.bKt(), StringTable.bKU(), _config.EffectiveFactionSmsLanguage), pending.IconName, true, global::Support.DialogueQueue.MessagePriority.Normal);
        }

        private void SendRefusedSms(PendingContestation pending)
        {
            if (_config == null || !_config.FactionSmsEnabled)
            {
                return;
            }

            global::Support.MessageSplitter.Say(_config, pending.ResponderName, StringTable.BRg(), LocalizationUtils.Pick(StringTable.bKu(), StringTable.bKV(), _config.EffectiveFactionSmsLanguage), pending.IconName, true, global::Support.DialogueQueue.MessagePriority.Normal);
        }

        /// <summary>
        /// A snapshot taken at intercept time, so later SMS and logs use the names, street and cost
        /// as they were then.
        /// </summary>
        private sealed class PendingContestation
        {
            public GangId ResponderGang;

            public int Cost;

            public int ExpiresAt;

            public int CooldownMs;

            public string ResponderName;

            public string IconName;

            public string TargetFaction;

            public string Street;

            public Func<LieutenantPayer, bool> OnResolve;
        }
    }
}

namespace App.MilitaryPatrols
{
    /// <summary>
    /// Wraps the native relationship-group calls. It remembers the groups it has created, the pairs
    /// it has made hostile, and the last player attitude logged per group, all ignoring case.
    /// </summary>
    internal sealed class RelationshipWriter
    {
        /// <summary>
        /// Attitude values passed to SET_RELATIONSHIP_BETWEEN_GROUPS. RelationLevelName labels the
        /// same integer scale.
        /// </summary>
        private const int RespectRelation = 1;

        private const int NeutralRelation = 3;

        private const int HateRelation = 5;

        private readonly Action<string> _diagnostic;

        private readonly HashSet<string> _registeredGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly HashSet<string> _reportedPairs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, int> _playerRelations = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public RelationshipWriter(Action<string> diagnostic)
        {
            // Rejects a null sink here so later calls can invoke it without checks.
            _diagnostic = diagnostic ?? throw new ArgumentNullException(StringTable.aHx());
        }

        /// <summary>
        /// Acts only on the first call for a given child name, ignoring case. A later call with a
        /// different parent is ignored. The child group is created natively, then set to respect
        /// itself and, in both directions, the parent. The parent is only hashed, never created
        /// here.
        /// </summary>
        public void LinkGroups(string childGroup, string parentGroup)
        {
            if (!_registeredGroups.Add(childGroup))
            {
                return;
            }

            OutputArgument outArg = new OutputArgument();
            Function.Call(Hash.ADD_RELATIONSHIP_GROUP, childGroup, outArg);
            _diagnostic(StringTable.bKv() + childGroup + StringTable.HK());

            uint childHash = (uint)AtHashValue.FromString(childGroup);
            uint parentHash = (uint)AtHashValue.FromString(parentGroup);
            Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, RespectRelation, childHash, childHash);
            Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, RespectRelation, childHash, parentHash);
            Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, RespectRelation, parentHash, childHash);
        }

        /// <summary>
        /// Writes both directions to the native every time. Only the log line is deduplicated
        /// through _playerRelations. When respectPlayer is false the relation becomes neutral, not
        /// hate.
        /// </summary>
        public void SetGroupHostility(string childGroup, bool respectPlayer)
        {
            uint groupHash = (uint)AtHashValue.FromString(childGroup);
            uint playerHash = (uint)AtHashValue.FromString(StringTable.Hk());
            int relation = respectPlayer ? RespectRelation : NeutralRelation;
            Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, relation, groupHash, playerHash);
            Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, relation, playerHash, groupHash);
            if (_playerRelations.TryGetValue(childGroup, out int cached) && cached == relation)
            {
                return;
            }

            _playerRelations[childGroup] = relation;
            _diagnostic(StringTable.bKW() + childGroup + StringTable.bKw() + string.Format(StringTable.bKX(), respectPlayer ? StringTable.asy() : StringTable.bKx(), respectPlayer));
        }

        public void ReportRelationship(string groupA, string groupB)
        {
            // Ordering the two names by ordinal compare makes the key independent of argument
            // order, so (A,B) and (B,A) are reported once.
            string key = string.CompareOrdinal(groupA, groupB) <= 0 ? groupA + StringTable.TextSlot2() + groupB : groupB + StringTable.TextSlot2() + groupA;
            if (!_reportedPairs.Add(key))
            {
                return;
            }

            uint hashA = (uint)AtHashValue.FromString(groupA);
            uint hashB = (uint)AtHashValue.FromString(groupB);
            // Hate is set both ways, then the A-to-B attitude is read back so the log shows what
            // the game actually holds.
            Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, HateRelation, hashA, hashB);
            Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, HateRelation, hashB, hashA);
            int attitude = Function.Call<int>(Hash.GET_RELATIONSHIP_BETWEEN_GROUPS, hashA, hashB);
            _diagnostic(string.Format(StringTable.bKY(), groupA, groupB, attitude));
        }
    }

    internal sealed class LoadoutGiver
    {
        private readonly Action<string> _log;

        private readonly Random _random = new Random();

        private readonly HashSet<string> _loggedKeys = new HashSet<string>();

        public LoadoutGiver(Action<string> diagnostic)
        {
            _log = diagnostic ?? throw new ArgumentNullException(StringTable.aHx());
        }

        /// <summary>
        /// Order of cases: a missing ped returns at once, and an empty loadout logs once.
        /// forceEquip strips all weapons and gives one weighted melee item of tier 1 or lower. A
        /// ped already holding a firearm, with no forced loadout, keeps it and only gets its ammo
        /// reset. Otherwise the forced or picked gun is given and selected, and melee rolls follow.
        /// </summary>
        public void GiveLoadout(Ped ped, GangProfile profile, bool forceEquip = false, LoadoutItem forcedLoadout = null)
        {
            if ((ped == null) || !ped.Exists())
            {
                return;
            }

            if ((profile?.Loadout == null) || (profile.Loadout.Count == 0))
            {
                LogOnce(StringTable.bKy() + (profile?.RefName ?? StringTable.bKZ()), StringTable.bKz() + (profile?.RefName ?? StringTable.bKZ()) + StringTable.bkA());
                return;
            }

            if (forceEquip)
            {
                // Setting Unarmed after RemoveAll leaves the ped with no weapon selected if no
                // melee item qualifies.
                ped.Weapons.RemoveAll();
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, ped.Handle, WeaponHash.Unarmed, false);
                LoadoutItem eqItem = PickWeighted(profile.Loadout, melee: true, maxAllowedTier: 1);
                if (eqItem != null)
                {
                    GiveItem(ped, eqItem);
                    Function.Call(Hash.SET_CURRENT_PED_WEAPON, ped.Handle, eqItem.Hash, false);
                }
                else
                {
                    LogOnce(StringTable.bka() + profile.RefName, StringTable.bKz() + profile.RefName + StringTable.bkB());
                }

                return;
            }

            if (forcedLoadout == null && ped.Weapons.Current.Group != WeaponGroup.Melee && ped.Weapons.Current.Group != WeaponGroup.Unarmed && ped.Weapons.Current.Hash != WeaponHash.Unarmed)
            {
                ped.Weapons.Select(ped.Weapons.Current.Hash);
                // Random.Next excludes its upper bound, so the ammo is 6 to 29.
                int reMag = _random.Next(6, 30);
                Function.Call(Hash.SET_PED_AMMO, ped.Handle, ped.Weapons.Current.Hash, reMag);
                LogOnce(StringTable.bkb() + profile.RefName, StringTable.bKz() + profile.RefName + StringTable.bkC());
                return;
            }

            LoadoutItem gun = forcedLoadout ?? PickLoadoutItem(profile);
            if (gun != null)
            {
                GiveItem(ped, gun);
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, ped.Handle, gun.Hash, false);
                // Overrides the Ammo amount GiveItem just granted, so every gun starts with 6 to
                // 29 rounds.
                int mag = _random.Next(6, 30);
                Function.Call(Hash.SET_PED_AMMO, ped.Handle, gun.Hash, mag);
            }

            // Melee is a per-twin toss-up. Each melee entry in the loadout has
            // its own chance, computed independently of the firearm toss-up
            // (which is mutually exclusive — only one firearm wins per twin).
            // Melee weapons stack on top of the chosen firearm.
            foreach (LoadoutItem melee in profile.Loadout)
            {
                if (!melee.Melee)
                {
                    continue;
                }

                // NextDouble lies in [0,1), so a Chance of 0.3 passes about 30% of the time and a
                // Chance of 1 or more always passes. Melee items are not filtered by tier here.
                if (_random.NextDouble() > melee.Chance)
                {
                    continue;
                }

                GiveItem(ped, melee);
            }
        }

        /// <summary>
        /// The tier ceiling defaults to 4 when Aptitude is null and is raised to at least 1, so a
        /// WeaponTierCeiling of 0 becomes 1. Returns null for a null loadout, or when the weighted
        /// pick finds nothing.
        /// </summary>
        public LoadoutItem PickLoadoutItem(GangProfile profile)
        {
            if (profile?.Loadout == null)
            {
                return null;
            }

            int ceiling = Math.Max(1, profile.Aptitude?.WeaponTierCeiling ?? 4);

            // Priority 1 — this twin's designated carry weapon. The first non-melee entry with
            // EquipThisWeapon = true that is within the profile's tier ceiling auto-equips.
            foreach (LoadoutItem item in profile.Loadout)
            {
                if (item == null)
                {
                    continue;
                }

                if (item.Melee)
                {
                    continue;
                }

                if (!item.EquipThisWeapon)
                {
                    continue;
                }

                if (item.Tier > ceiling)
                {
                    continue;
                }

                return item;
            }

            // Fallback — no equip-flagged firearm in the loadout (or its tier exceeds this twin's
            // aptitude), so toss-up by weighted Chance among firearms within the tier ceiling.
            return PickWeighted(profile.Loadout, melee: false, maxAllowedTier: ceiling);
        }

        /// <summary>
        /// Uses the same firearm and tier filter as PickLoadoutItem but ignores EquipThisWeapon.
        /// The result is always a new list, empty for a null profile. An empty result is logged
        /// once per profile name and ceiling pair.
        /// </summary>
        public IReadOnlyList<LoadoutItem> GetAllowedLoadout(GangProfile profile)
        {
            List<LoadoutItem> result = new List<LoadoutItem>();
            if (profile?.Loadout == null)
            {
                return result;
            }

            int ceiling = Math.Max(1, profile.Aptitude?.WeaponTierCeiling ?? 4);
            foreach (LoadoutItem item in profile.Loadout)
            {
                if (item == null)
                {
                    continue;
                }

                if (item.Melee)
                {
                    continue;
                }

                if (item.Tier > ceiling)
                {
                    continue;
                }

                result.Add(item);
            }

            if (result.Count == 0)
            {
                LogOnce(StringTable.bkc() + profile?.RefName + StringTable.FA() + ceiling.ToString(), string.Format(StringTable.bkD(), profile?.RefName, ceiling) + StringTable.bkd());
            }

            return result;
        }

        /// <summary>
        /// Weighted pick among items matching the melee flag and tier, with negative chances
        /// counted as 0. Example: chances 0.5, 0.3, 0.2 give a total of 1.0. A roll of 0.65 leaves
        /// 0.15 after the first item and -0.15 after the second, so the second item wins. A total
        /// of 0 or less, including all-zero chances, returns null.
        /// </summary>
        private LoadoutItem PickWeighted(List<LoadoutItem> pool, bool melee, int maxAllowedTier = int.MaxValue)
        {
            float totalChance = 0f;
            foreach (LoadoutItem candidate in pool)
            {
                if (candidate.Melee == melee && candidate.Tier <= maxAllowedTier)
                {
                    totalChance += Math.Max(0f, candidate.Chance);
                }
            }

            if (totalChance <= 0f)
            {
                return null;
            }

            double roll = _random.NextDouble() * totalChance;
            foreach (LoadoutItem candidate in pool)
            {
                if (candidate.Melee != melee || candidate.Tier > maxAllowedTier)
                {
                    continue;
                }

                roll -= Math.Max(0f, candidate.Chance);
                if (roll <= 0)
                {
                    return candidate;
                }
            }

            // Covers float rounding that leaves the roll just above 0 after the last item, by
            // returning the last eligible item instead of null.
            LoadoutItem fallback = null;
            foreach (LoadoutItem candidate in pool)
            {
                if (candidate.Melee == melee && candidate.Tier <= maxAllowedTier)
                {
                    fallback = candidate;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Infinite ammo is switched on only for flagged items and is never switched off here.
        /// </summary>
        private void GiveItem(Ped ped, LoadoutItem item)
        {
            Function.Call(Hash.GIVE_WEAPON_TO_PED, ped.Handle, item.Hash, item.Ammo, false, false);
            if (item.InfiniteAmmo)
            {
                Function.Call(Hash.SET_PED_INFINITE_AMMO, ped.Handle, true, item.Hash);
            }
        }

        /// <summary>
        /// Keys compare case-sensitively and last for the lifetime of the instance, so each
        /// distinct message is written at most once.
        /// </summary>
        private void LogOnce(string key, string line)
        {
            if (!_loggedKeys.Add(key))
            {
                return;
            }

            _log(line);
        }
    }

    internal static class RelationshipLogFormatter
    {
        /// <summary>
        /// Hashes names the same way RelationshipWriter does. Attitudes are directional, so
        /// swapping a and b can give a different value.
        /// </summary>
        public static int GetRelationBetweenGroups(string a, string b)
        {
            uint ha = (uint)AtHashValue.FromString(a);
            uint hb = (uint)AtHashValue.FromString(b);
            return Function.Call<int>(Hash.GET_RELATIONSHIP_BETWEEN_GROUPS, ha, hb);
        }

        /// <summary>
        /// Values 0 to 5 get labels. Any other value is printed as its number plus a suffix.
        /// </summary>
        public static string RelationLevelName(int attitude)
        {
            switch (attitude)
            {
                case 0:
                    return StringTable.bkE();
                case 1:
                    return StringTable.bke();
                case 2:
                    return StringTable.bkF();
                case 3:
                    return StringTable.bkf();
                case 4:
                    return StringTable.bkG();
                case 5:
                    return StringTable.bkg();
                default:
                    return attitude.ToString() + StringTable.bkH();
            }
        }

        /// <summary>
        /// Writes one line with four directional attitudes: child to its faction and back, and the
        /// player faction to the player and back. A null log writes nothing and makes no native
        /// calls.
        /// </summary>
        public static void LogRelationMatrix(Action<string> log, string playerRef, string childRef, string childFaction, string playerFaction)
        {
            if (log == null)
            {
                return;
            }

            log(StringTable.bkh() + childRef + StringTable.bkI() + childFaction + StringTable.aVP() + RelationLevelName(GetRelationBetweenGroups(childRef, childFaction))
                + StringTable.TextSlot137() + childFaction + StringTable.bkI() + childRef + StringTable.aVP() + RelationLevelName(GetRelationBetweenGroups(childFaction, childRef))
                + StringTable.TextSlot137() + playerFaction + StringTable.bkI() + playerRef + StringTable.aVP() + RelationLevelName(GetRelationBetweenGroups(playerFaction, playerRef))
                + StringTable.TextSlot137() + playerRef + StringTable.bkI() + playerFaction + StringTable.aVP() + RelationLevelName(GetRelationBetweenGroups(playerRef, playerFaction))
                + StringTable.bki());
        }
    }
}
