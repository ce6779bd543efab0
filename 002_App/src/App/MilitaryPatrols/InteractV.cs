/*
 * Helpers for gang patrol missions: ped selection and checks, crew grouping, event cooldowns and
 * player-facing message text. PedTargeting's static methods read a ConquestMission and the config
 * and resolve gangs through Support.PedQuery. Peds are compared by pool Handle, not by reference.
 * EventCooldownTracker keeps a cooldown deadline per event and gang, set only when a strategy was
 * paid for in part. StringJoiner picks localized lines, builds labels and sends notifications, and
 * copes with a null config.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.MilitaryPatrols
{
    internal static class PedTargeting
    {
        /// <summary>
        /// Before the mission is engaged, the event's own stop distance is used; once engaged, the
        /// config's drive-by pickup distance takes over.
        /// </summary>
        public static float GetPickupStopDistance(InteractV.Configuration.Config config, ConquestMission mission)
        {
            if (!mission.IsEngaged)
            {
                return mission.Event.StopDistance;
            }
            return config.PhoneDriveByPickupStopDistance;
        }
        /// <summary>
        /// The strategy's TargetReaction wins when set; otherwise the event's value is used, and if
        /// neither is set (or the mission is null) the target counts as reactive.
        /// </summary>
        public static bool IsTargetReactive(ConquestMission mission)
        {
            System.Nullable<bool> strategyReaction = mission?.Strategy?.TargetReaction;
            if (!strategyReaction.HasValue)
            {
                System.Nullable<bool> eventReaction = mission?.Event?.TargetReaction;
                return eventReaction.GetValueOrDefault(true);
            }
            return strategyReaction.GetValueOrDefault();
        }
        /// <summary>
        /// Matching is by pool Handle, so a different wrapper for the same game ped still counts;
        /// null or vanished mission peds are skipped.
        /// </summary>
        public static bool ContainsPed(ConquestMission mission, GTA.Ped target)
        {
            foreach (GTA.Ped ped in mission.EnumeratePeds())
            {
                if (!((GTA.Entity)ped == (GTA.Entity)null) && ped.Exists() && ((GTA.PoolObject)ped).Handle == ((GTA.PoolObject)target).Handle)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// A ped with no gang always counts as alone. Otherwise one other existing ped of the same
        /// gang inside the radius is enough to return false. Dead peds are not excluded here.
        /// </summary>
        public static bool IsAloneInGang(InteractV.Configuration.Config config, GTA.Ped ped, float radius)
        {
            InteractV.Enums.GangId gang = global::Support.PedQuery.GetGangId(config, ped);
            if (gang == InteractV.Enums.GangId.None)
            {
                return true;
            }
            foreach (GTA.Ped other in global::Support.PedQuery.GetNearbyPeds(((GTA.Entity)ped).Position, radius))
            {
                if (!((GTA.Entity)other == (GTA.Entity)null) && other.Exists() && ((GTA.PoolObject)other).Handle != ((GTA.PoolObject)ped).Handle && global::Support.PedQuery.GetGangId(config, other) == gang)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// The leader's live position is used only when a target gang is set and the leader still
        /// exists. Otherwise LastPosition is used, with a fallback to RallyPoint when LastPosition
        /// is still the zero vector, the value meaning "not yet recorded".
        /// </summary>
        public static GTA.Math.Vector3 GetFocusPosition(ConquestMission mission)
        {
            if (mission.TargetGang != InteractV.Enums.GangId.None && (GTA.Entity)mission.Leader != (GTA.Entity)null && mission.Leader.Exists())
            {
                return ((GTA.Entity)mission.Leader).Position;
            }
            if (!(mission.LastPosition != GTA.Math.Vector3.Zero))
            {
                return mission.RallyPoint;
            }
            return mission.LastPosition;
        }
        /// <summary>
        /// Both driver and leader must exist and have a gang profile whose GroupType equals the
        /// same string-table value, ignoring case. A missing ped or profile gives false.
        /// </summary>
        public static bool AreBothInSameGroupType(InteractV.Configuration.Config config, ConquestMission mission)
        {
            if ((GTA.Entity)(mission != null ? mission.Driver : null) == (GTA.Entity)null || !mission.Driver.Exists())
            {
                return false;
            }
            if ((GTA.Entity)mission.Leader == (GTA.Entity)null || !mission.Leader.Exists())
            {
                return false;
            }
            InteractV.Models.GangProfile driverProfile = global::Support.PedQuery.GetGangProfile(config, mission.Driver);
            InteractV.Models.GangProfile leaderProfile = global::Support.PedQuery.GetGangProfile(config, mission.Leader);
            bool driverMatches = driverProfile != null && string.Equals(driverProfile.GroupType, Localization.StringTable.Ij(), System.StringComparison.OrdinalIgnoreCase);
            bool leaderMatches = leaderProfile != null && string.Equals(leaderProfile.GroupType, Localization.StringTable.Ij(), System.StringComparison.OrdinalIgnoreCase);
            return driverMatches && leaderMatches;
        }
        /// <summary>
        /// Each known state type is tested in turn and yields its own flag: exiting for a dismount,
        /// suppressed for a drive-by, engaged for a gang drive-by. Any other state, or null, gives
        /// false.
        /// </summary>
        public static bool RunStateCheck(InteractEngine.GTA.Fsm.StateBase state)
        {
            global::Interactions2.DismountAssaultState dismount = state as global::Interactions2.DismountAssaultState;
            if (dismount != null)
            {
                return dismount.IsExiting;
            }
            global::Interactions2.DriveByState driveBy = state as global::Interactions2.DriveByState;
            if (driveBy != null)
            {
                return driveBy.IsSuppressed;
            }
            global::Interactions2.GangDriveBy gangDriveBy = state as global::Interactions2.GangDriveBy;
            if (gangDriveBy != null)
            {
                return gangDriveBy.GetIsEngaged();
            }
            return false;
        }
        /// <summary>
        /// The mission's own peds are gathered first, so they are never chosen even if they carry
        /// the rival gang id.
        /// </summary>
        public static GTA.Ped FindNearestRivalPed(InteractV.Configuration.Config config, ConquestMission mission)
        {
            if (mission == null || mission.RivalGang == InteractV.Enums.GangId.None)
            {
                return null;
            }
            System.Collections.Generic.HashSet<int> ownHandles = new System.Collections.Generic.HashSet<int>();
            foreach (GTA.Ped ped in mission.EnumeratePeds())
            {
                if ((GTA.Entity)ped != (GTA.Entity)null && ped.Exists())
                {
                    ownHandles.Add(((GTA.PoolObject)ped).Handle);
                }
            }
            GTA.Ped nearest = null;
            float nearestDistance = float.MaxValue;
            // The search radius is the event's DetectRadius but never less than 25. A missing
            // event or a radius of 10 both give 25, and 40 gives 40.
            float searchRadius = System.Math.Max(25f, mission.Event?.DetectRadius ?? 0f);
            foreach (GTA.Ped candidate in global::Support.PedQuery.GetNearbyPeds(mission.RallyPoint, searchRadius))
            {
                // A candidate must exist, be alive, not be the player, not belong to the mission
                // and carry the rival gang id.
                if (!((GTA.Entity)candidate == (GTA.Entity)null) && candidate.Exists() && !((GTA.Entity)candidate).IsDead && !candidate.IsPlayer && !ownHandles.Contains(((GTA.PoolObject)candidate).Handle) && !(global::Support.PedQuery.GetGangId(config, candidate) != mission.RivalGang))
                {
                    float distance = ((GTA.Entity)candidate).Position.DistanceTo(mission.RallyPoint);
                    // Only a strictly smaller distance replaces the current best, so on a tie the
                    // ped found first is kept.
                    if (!(distance >= nearestDistance))
                    {
                        nearestDistance = distance;
                        nearest = candidate;
                    }
                }
            }
            return nearest;
        }
        /// <summary>
        /// Three filters run in order (faction, then groups, then group type), and the ped must
        /// pass each one that the spec sets.
        /// </summary>
        public static bool MatchesTargetSpec(InteractV.Configuration.Config config, GTA.Ped ped, InteractV.Models.TargetSpec spec, InteractV.Enums.GangId ownGang)
        {
            InteractV.Enums.GangId gangOfPed = global::Support.PedQuery.GetGangId(config, ped);
            // One faction value demands the ped's gang equal ownGang. Another demands a real gang
            // other than ownGang. Any other faction text puts no limit on the gang.
            if (string.Equals(spec.Faction, Localization.StringTable.bhh(), System.StringComparison.OrdinalIgnoreCase))
            {
                if (gangOfPed != ownGang)
                {
                    return false;
                }
            }
            else if (string.Equals(spec.Faction, Localization.StringTable.Bqs(), System.StringComparison.OrdinalIgnoreCase) && (gangOfPed == InteractV.Enums.GangId.None || gangOfPed == ownGang))
            {
                return false;
            }
            // An empty or null group list lets every gang through. Otherwise the gang's Ref must
            // be listed, or, for a ped with no gang, a special string-table entry must be listed.
            if (spec.Groups != null && spec.Groups.Count > 0)
            {
                bool matched = spec.Groups.Exists(group => string.Equals(group, gangOfPed.Ref, System.StringComparison.OrdinalIgnoreCase));
                if (!matched && gangOfPed == InteractV.Enums.GangId.None && spec.Groups.Exists(group => string.Equals(group, Localization.StringTable.Hi(), System.StringComparison.OrdinalIgnoreCase)))
                {
                    matched = true;
                }
                if (!matched)
                {
                    return false;
                }
            }
            if (!string.IsNullOrEmpty(spec.GroupType))
            {
                InteractV.Models.GangProfile profile;
                // A gang with no loadout entry, None included, is given the same string-table
                // value that stands for "no gang" in the group check.
                string groupType = config.GangLoadouts.TryGetValue(gangOfPed, out profile) ? profile.GroupType : Localization.StringTable.Hi();
                if (!string.Equals(groupType, spec.GroupType, System.StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }
    }
    /// <summary>
    /// Holds one vehicle crew: its vehicle, driver, passengers, a seat number, an active flag and a
    /// map blip.
    /// </summary>
    internal sealed class CrewState
    {
        public GTA.Vehicle Vehicle;
        public GTA.Ped Driver;
        public List<GTA.Ped> Passengers = new List<GTA.Ped>();
        public int SeatNumber;
        public bool IsActive;
        public GTA.Blip Marker;
        /// <summary>
        /// The driver comes first and only when not null. Passengers are yielded as stored, with no
        /// null or existence check.
        /// </summary>
        public IEnumerable<GTA.Ped> EnumerateOccupants()
        {
            if ((GTA.Entity)Driver != (GTA.Entity)null)
            {
                yield return Driver;
            }
            foreach (GTA.Ped passenger in Passengers)
            {
                yield return passenger;
            }
        }
    }
    /// <summary>
    /// Keeps, for each event and gang pair, the time at which an extra cooldown ends. Entries are
    /// overwritten but never removed.
    /// </summary>
    internal sealed class EventCooldownTracker : IEventCooldownCheck
    {
        private readonly System.Action<string> log;
        private readonly Dictionary<string, int> cooldownUntil = new Dictionary<string, int>();
        public EventCooldownTracker(System.Action<string> log)
        {
            this.log = log ?? throw new System.ArgumentNullException(Localization.StringTable.aHx());
        }
        /// <summary>
        /// The key is the event name, or a string-table fallback when the event or its name is
        /// null, then a separator, then the gang Ref. So events sharing a name share a cooldown per
        /// gang.
        /// </summary>
        private static string BuildKey(InteractV.Models.EventDefinition definition, InteractV.Enums.GangId gang)
        {
            string name = definition != null ? definition.Name : null;
            if (name == null)
            {
                name = Localization.StringTable.hr();
            }
            return name + Localization.StringTable.TextSlot2() + gang.Ref;
        }
        public bool TryGetRemainingCooldown(InteractV.Models.EventDefinition definition, InteractV.Enums.GangId gang, int now, out int remaining)
        {
            remaining = 0;
            // No entry, or a deadline already reached, reports no cooldown with remaining left at
            // 0.
            if (!cooldownUntil.TryGetValue(BuildKey(definition, gang), out int until))
            {
                return false;
            }
            if (now >= until)
            {
                return false;
            }
            remaining = until - now;
            return true;
        }
        /// <summary>
        /// Nothing is recorded for a null event, no gang, or a strategy with no positive cost.
        /// </summary>
        public void ApplyCooldown(InteractV.Models.EventDefinition definition, InteractV.Enums.GangId gang, InteractV.Models.StrategySpec strategy, int now, int paid, int maxExtra)
        {
            if (definition == null || gang == InteractV.Enums.GangId.None)
            {
                return;
            }
            if (strategy == null || strategy.Cost <= 0)
            {
                return;
            }
            // paid/cost is clamped to 0..1, and the unpaid share of maxExtra is the extra time.
            // For example, cost 100, paid 25 and maxExtra 60000 give ratio 0.25 and extra 45000,
            // so the deadline is now + Cooldown + 45000 and the log shows 45. Paying in full gives
            // extra 0, and then no cooldown is stored, not even the base one.
            float paidRatio = System.Math.Min(1f, System.Math.Max(0f, (float)paid / (float)strategy.Cost));
            int extra = (int)(System.Math.Max(0, maxExtra) * (1f - paidRatio));
            if (extra <= 0)
            {
                return;
            }
            cooldownUntil[BuildKey(definition, gang)] = now + definition.Cooldown + extra;
            log(string.Format(Localization.StringTable.bhI(), definition.Name, gang.Ref, extra / 1000, paidRatio));
        }
    }
    internal sealed class StringJoiner
    {
        private const string BlankIcon = "CHAR_BLANK_ENTRY";

        private readonly InteractV.Configuration.Config config;
        private readonly System.Random random;
        /// <summary>
        /// A null random is replaced by a new unseeded instance, but config may stay null, and the
        /// members below test it with null-conditional access.
        /// </summary>
        public StringJoiner(InteractV.Configuration.Config config, System.Random random)
        {
            this.config = config;
            this.random = random ?? new System.Random();
        }
        /// <summary>
        /// A profile's non-blank SMS sender name is used trimmed; otherwise its RefName is used;
        /// with no profile, a string-table default.
        /// </summary>
        public static string GetSenderName(InteractV.Models.GangProfile profile)
        {
            if (profile == null) { return Localization.StringTable.Pr(); }
            if (!string.IsNullOrWhiteSpace(profile.SmsSenderName)) { return profile.SmsSenderName.Trim(); }
            return profile.RefName;
        }
        public bool IsAffiliated(InteractV.Models.GangProfile profile)
        {
            if (profile != null)
            {
                return config?.PlayerGangAffiliations?.Contains(profile.GangId) == true;
            }
            return false;
        }
        /// <summary>
        /// Only the first entry of PlayerGangAffiliations decides the player's gang, and it must
        /// have a loadout entry.
        /// </summary>
        public InteractV.Models.GangProfile GetPlayerGang()
        {
            if (config?.PlayerGangAffiliations == null || config.PlayerGangAffiliations.Count == 0) { return null; }
            if (config.GangLoadouts == null || !config.GangLoadouts.TryGetValue(config.PlayerGangAffiliations[0], out InteractV.Models.GangProfile profile))
            {
                return null;
            }
            return profile;
        }

        /// <summary>
        /// Messages are sent when the config is missing or has faction SMS turned on. A blank
        /// message, or no resolvable player gang, sends nothing.
        /// </summary>
        public void SendFactionSms(string message, global::Support.DialogueQueue.MessagePriority priority = global::Support.DialogueQueue.MessagePriority.Normal)
        {
            if (!string.IsNullOrWhiteSpace(message) && (config?.FactionSmsEnabled ?? true))
            {
                InteractV.Models.GangProfile gang = GetPlayerGang();
                if (gang != null)
                {
                    SendNotification(GetSenderName(gang), Localization.StringTable.lh(), message, gang.NotifyIcon, priority);
                }
            }
        }
        /// <summary>
        /// Blank text becomes a string-table default before any other step. Only one normalized
        /// language value changes anything further. Text starting with one of four prefixes is kept
        /// as is, some exact lowercase forms map to fixed replacements, and anything else gets the
        /// first of those prefixes. So the output is left alone if it is formatted again.
        /// </summary>
        public static string FormatLocalizedText(string text, string language)
        {
            string value = string.IsNullOrWhiteSpace(text) ? Localization.StringTable.Ld() : text.Trim();
            if (!string.Equals(InteractV.Helpers.LocalizationUtils.Normalize(language), Localization.StringTable.LH(), System.StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
            string lower = value.ToLowerInvariant();
            if (lower.StartsWith(Localization.StringTable.bhi()) || lower.StartsWith(Localization.StringTable.bhJ()) || lower.StartsWith(Localization.StringTable.bhj()) || lower.StartsWith(Localization.StringTable.bhK()))
            {
                return value;
            }
            if (lower == Localization.StringTable.aKm())
            {
                return Localization.StringTable.bhm();
            }
            if (lower == Localization.StringTable.aKo())
            {
                return Localization.StringTable.bhN();
            }
            if (lower == Localization.StringTable.aKM() || lower == Localization.StringTable.aKn())
            {
                return Localization.StringTable.bhn();
            }
            if (lower == Localization.StringTable.LD())
            {
                return Localization.StringTable.bhO();
            }
            if (lower == Localization.StringTable.bhl() || lower == Localization.StringTable.aKO())
            {
                return Localization.StringTable.bho();
            }
            if (lower == Localization.StringTable.bhM() || lower == Localization.StringTable.aKN())
            {
                return Localization.StringTable.bhP();
            }
            if (lower == Localization.StringTable.bhk() || lower == Localization.StringTable.aKL())
            {
                return Localization.StringTable.bhp();
            }
            if (lower == Localization.StringTable.TextSlot335() || lower == Localization.StringTable.bhL() || lower == Localization.StringTable.aKp())
            {
                return Localization.StringTable.bhQ();
            }
            if (lower == Localization.StringTable.Ld())
            {
                return Localization.StringTable.LU();
            }
            return Localization.StringTable.bhi() + value;
        }
        /// <summary>
        /// With a language, four keys are tried in order: that language with the operation, that
        /// language with the default operation, then a fixed fallback language with each. Without a
        /// language, the bare operation name and then the bare default key are looked up.
        /// </summary>
        public string PickEventLine(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> lines, InteractV.Models.EventDefinition definition, string language = null)
        {
            if (lines == null || lines.Count == 0)
            {
                return null;
            }
            string operation = GetOperationName(definition);
            if (!string.IsNullOrWhiteSpace(language))
            {
                string normalized = InteractV.Helpers.LocalizationUtils.Normalize(language);
                string line = PickLineForKey(lines, BuildEventKey(normalized, operation));
                if (!string.IsNullOrWhiteSpace(line))
                {
                    return line;
                }
                line = PickLineForKey(lines, BuildEventKey(normalized, Localization.StringTable.ahN()));
                if (!string.IsNullOrWhiteSpace(line))
                {
                    return line;
                }
                line = PickLineForKey(lines, BuildEventKey(Localization.StringTable.lH(), operation));
                if (!string.IsNullOrWhiteSpace(line))
                {
                    return line;
                }
                line = PickLineForKey(lines, BuildEventKey(Localization.StringTable.lH(), Localization.StringTable.ahN()));
                if (!string.IsNullOrWhiteSpace(line))
                {
                    return line;
                }
                return null;
            }
            if (!string.IsNullOrWhiteSpace(operation) && lines.TryGetValue(operation, out System.Collections.Generic.List<string> operationLines) && operationLines.Count > 0)
            {
                return global::Support.DialogueQueue.PickVariant(operationLines, random, Localization.StringTable.bhq() + operation);
            }
            if (lines.TryGetValue(Localization.StringTable.ahN(), out System.Collections.Generic.List<string> defaultLines) && defaultLines.Count > 0)
            {
                return global::Support.DialogueQueue.PickVariant(defaultLines, random, Localization.StringTable.bhR());
            }
            return null;
        }
        /// <summary>
        /// The caller must pass a non-null dictionary. A blank key or an empty list gives null, and
        /// the key is passed on as a label for variant picking.
        /// </summary>
        public string PickLineForKey(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> lines, string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }
            if (lines.TryGetValue(key, out System.Collections.Generic.List<string> keyLines) && keyLines.Count > 0)
            {
                return global::Support.DialogueQueue.PickVariant(keyLines, random, Localization.StringTable.bhq() + key);
            }
            return null;
        }
        /// <summary>
        /// A blank operation becomes the default operation name, so a blank operation and an
        /// explicit default build the same key.
        /// </summary>
        public static string BuildEventKey(string language, string operation)
        {
            return InteractV.Helpers.LocalizationUtils.Normalize(language) + Localization.StringTable.TextSlot2() + (string.IsNullOrWhiteSpace(operation) ? Localization.StringTable.ahN() : operation.Trim());
        }
        public string DescribePlace(GTA.Math.Vector3 position)
        {
            // The place is described in one of two string-table variants chosen by the configured
            // language; a null config passes a null language.
            return InteractV.Helpers.PlaceNameUtils.Describe(position, InteractV.Helpers.LocalizationUtils.Pick(Localization.StringTable.lG(), Localization.StringTable.bhr(), config?.Language));
        }
        /// <summary>
        /// Puts the prefix in front of the trimmed text, unless the text already starts with it
        /// (ignoring case); a blank text gives the text unchanged.
        /// </summary>
        public static string EnsurePrefix(string text, string prefix)
        {
            // An empty prefix also returns the text as given, untrimmed.
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrEmpty(prefix))
            {
                return text;
            }
            string trimmed = text.Trim();
            return trimmed.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase) ? trimmed : prefix + trimmed;
        }
        /// <summary>
        /// The trimmed Operation is preferred, then the trimmed Name, then a string-table default
        /// when both are blank or the event is null.
        /// </summary>
        public static string GetOperationName(InteractV.Models.EventDefinition definition)
        {
            if (!string.IsNullOrWhiteSpace(definition != null ? definition.Operation : null))
            {
                return definition.Operation.Trim();
            }
            if (!string.IsNullOrWhiteSpace(definition != null ? definition.Name : null))
            {
                return definition.Name.Trim();
            }
            return Localization.StringTable.ahm();
        }
        public static string GetEventLabel(InteractV.Models.EventDefinition definition)
        {
            return GetOperationName(definition).Replace('_', ' ');
        }
        /// <summary>
        /// Null becomes a string-table default before lowercasing, and anything starting with one
        /// particular value collapses to exactly that value. Each known value maps to a display
        /// name, and all others map to one shared fallback.
        /// </summary>
        public static string MapStrategyName(string strategy)
        {
            string normalized = (strategy ?? Localization.StringTable.IQ()).Trim().ToLowerInvariant();
            if (normalized.StartsWith(Localization.StringTable.bhS()))
            {
                normalized = Localization.StringTable.bhS();
            }
            if (normalized == Localization.StringTable.Bre())
            {
                return Localization.StringTable.bhT();
            }
            if (normalized == Localization.StringTable.bhs())
            {
                return Localization.StringTable.bht();
            }
            if (normalized == Localization.StringTable.Brf())
            {
                return Localization.StringTable.bhU();
            }
            if (normalized == Localization.StringTable.BrG())
            {
                return Localization.StringTable.bhu();
            }
            if (normalized == Localization.StringTable.bhS())
            {
                return Localization.StringTable.bhV();
            }
            if (normalized == Localization.StringTable.BrD())
            {
                return Localization.StringTable.bhv();
            }
            return Localization.StringTable.bhW();
        }
        /// <summary>
        /// The same normalizing as MapStrategyName is applied, and exactly two of its known values
        /// count as neutral.
        /// </summary>
        public static bool IsNeutralStrategy(string strategy)
        {
            string normalized = (strategy ?? Localization.StringTable.IQ()).Trim().ToLowerInvariant();
            return normalized == Localization.StringTable.bhs() || normalized == Localization.StringTable.Bre();
        }
        public void SendNotification(string sender, string subject, string message, string icon, global::Support.DialogueQueue.MessagePriority priority = global::Support.DialogueQueue.MessagePriority.Normal)
        {
            // A null icon falls back to a string-table default.
            global::Support.MessageSplitter.Say(config, sender, subject, message, icon ?? Localization.StringTable.agE(), true, priority);
        }
    }
}
