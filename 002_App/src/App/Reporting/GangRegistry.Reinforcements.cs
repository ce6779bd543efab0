/*
 * Decides when gang members get backup, and launches that backup as ConquestMission entries in
 * activeEvents. ReinforceLeaders hands each encounter leader to TryReinforce. TryReinforce queues
 * a PhoneCallState in conquestRecords when the leader is not outnumbering rivals, stands near an
 * own-gang spot and passes a random roll. TickReinforcements advances those calls and passes
 * finished ones to StartReinforcement, which spawns the gang event at the call origin. StartEvent,
 * StartDriveBy and StartPhoneAssault spawn events directly; the last two share StartDispatch,
 * which resolves a target, an event definition and vehicle specs, then answers by phone message
 * using the SMS and vehicle-picking helpers below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.MilitaryPatrols;
using GTA.Math;
using GTA.Native;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class GangRegistry
    {
        /// <summary>
        /// Gives each side of the encounter a chance to call for backup. LeaderA is passed with
        /// true and LeaderB with false; that flag becomes IsEnabled on the queued call and later
        /// IsPaused on the spawned mission. A null config stops here because TryReinforce reads
        /// radii and the chance from it.
        /// </summary>
        public void ReinforceLeaders(InteractV.Models.Interaction encounter)
        {
            if (encounter == null || this.config == null)
            {
                return;
            }
            GTA.Ped ped = encounter.LeaderA;
            InteractV.Enums.GangId gangA = encounter.GangA;
            InteractV.Enums.GangId gangB = encounter.GangB;
            InteractV.Models.Interaction interaction = encounter;
            this.TryReinforce(ped, gangA, gangB, interaction, true);
            this.TryReinforce(encounter.LeaderB, encounter.GangB, encounter.GangA, encounter, false);
        }

        /// <summary>
        /// Queues a call only for a live, non-player leader whose own gang and rival gang both pass
        /// IsCrewGang. A leader already in conquestRecords is skipped. Each later check (head
        /// count, nearby spot, random roll) can end the method without queuing anything.
        /// </summary>
        private void TryReinforce(GTA.Ped leader, InteractV.Enums.GangId ownGang, InteractV.Enums.GangId rivalGang, InteractV.Models.Interaction interaction, bool isLeaderA)
        {
            if (leader == null || !leader.Exists() || leader.IsDead)
            {
                return;
            }
            if (leader.IsPlayer)
            {
                return;
            }
            if (!IsCrewGang(ownGang) || !IsCrewGang(rivalGang))
            {
                return;
            }
            // Matching is by ped Handle, so a leader already on a pending call is not queued again
            // when another encounter names the same ped.
            using (List<PhoneCallState>.Enumerator enumerator = this.conquestRecords.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    PhoneCallState current = enumerator.Current;
                    if (current.Ped != null && current.Ped.Handle == leader.Handle)
                    {
                        return;
                    }
                }
            }
            // num counts living peds of the leader's own gang and num2 counts the rival gang, both
            // within ReinforceCountRadius; peds of any third gang are ignored.
            int num = 0;
            int num2 = 0;
            foreach (GTA.Ped other in PedQuery.GetNearbyPeds(leader.Position, this.config.Territory.ReinforceCountRadius))
            {
                if (!(other == null) && other.Exists() && !other.IsDead)
                {
                    InteractV.Enums.GangId gangId = PedQuery.GetGangId(this.config, other);
                    if (gangId == ownGang)
                    {
                        num++;
                    }
                    else if (gangId == rivalGang)
                    {
                        num2++;
                    }
                }
            }
            // Backup is only considered when the own side does not outnumber the rivals. For
            // example, 3 against 3 or 2 against 5 continues, while 4 against 3 returns.
            if (num > num2)
            {
                return;
            }
            // flag becomes true if any spot position of the own gang lies within
            // ReinforceSpotRadius of the leader. With no territory engine it stays false, so
            // nothing is queued.
            bool flag = false;
            if (this.territory != null)
            {
                foreach (GTA.Math.Vector3 v in this.territory.GetSpotPositions(ownGang))
                {
                    if (v.DistanceTo(leader.Position) <= this.config.Territory.ReinforceSpotRadius)
                    {
                        flag = true;
                        break;
                    }
                }
            }
            if (!flag)
            {
                return;
            }
            // random.Next(100) yields 0 to 99, so GangReinforceChance acts as a percentage. A
            // value of 30 passes on rolls 0 to 29, 0 never passes, and 100 or more always passes.
            if (this.random.Next(100) >= this.config.GangReinforceChance)
            {
                return;
            }
            // The choreography gets a random 900 to 1799 value, fixed 2200 and 1700 values, and
            // 7500 plus 0 to 1499. Origin stores the leader's position at call time, and
            // StartReinforcement spawns there even if the leader later moves.
            this.conquestRecords.Add(new PhoneCallState
            {
                Choreography = new InteractV.Helpers.PhoneCallChoreography(leader, GangRegistry.callLines, this.random.Next(900, 1800), 2200, 7500 + this.random.Next(1500), 1700, true),
                Ped = leader,
                Interaction = interaction,
                Gang = ownGang,
                IsEnabled = isLeaderA,
                Origin = leader.Position
            });
            // Logs the calling gang with both head counts that allowed the call.
            InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.Buf(), ownGang, num, num2));
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt(i) does not shift an unvisited entry into index i.
        /// A call leaves the list once its Tick returns true. It starts a reinforcement only if the
        /// choreography is not Faulted and its interaction is still contained in PedQuery.gyi;
        /// otherwise it is dropped silently.
        /// </summary>
        private void TickReinforcements(int gameTime)
        {
            for (int i = this.conquestRecords.Count - 1; i >= 0; i--)
            {
                PhoneCallState item = this.conquestRecords[i];
                if (item.Choreography.Tick(gameTime))
                {
                    this.conquestRecords.RemoveAt(i);
                    if (!item.Choreography.Faulted && item.Interaction != null && PedQuery.gyi.Contains(item.Interaction))
                    {
                        this.StartReinforcement(item);
                    }
                }
            }
        }

        /// <summary>
        /// Spawns the event matched by IsNamedEventC at the call origin, with no loadout. It stops
        /// silently if that event is missing, the gang has no profile, or SpawnGangEvent returns
        /// null. The mission inherits the call's interaction, and its IsPaused carries the
        /// leader-side flag from ReinforceLeaders.
        /// </summary>
        private void StartReinforcement(PhoneCallState call)
        {
            InteractV.Models.EventDefinition eventDefinition = this.config.Events.Find(PredicateCache2.Instance.IsNamedEventC);
            if (eventDefinition == null)
            {
                return;
            }
            InteractV.Models.GangProfile gangProfile;
            if (!this.config.GangLoadouts.TryGetValue(call.Gang, out gangProfile) || gangProfile == null)
            {
                return;
            }
            ConquestMission mission = this.SpawnGangEvent(eventDefinition, gangProfile, call.Origin, GTA.Game.GameTime, null);
            if (mission == null)
            {
                return;
            }
            mission.Profile = gangProfile;
            mission.IsCompleted = true;
            mission.PendingInteraction = call.Interaction;
            mission.IsPaused = call.IsEnabled;
            this.activeEvents.Add(mission);
            InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.BuG(), call.Gang, mission.Machines.Count));
        }

        /// <summary>
        /// Spawns a gang event at position for gangs accepted by IsCrewOrAltGang. The event
        /// definition comes from IsNamedEventD, falling back to IsNamedEventE. Each failure (no
        /// config or events, wrong gang, no profile, no definition, spawn failed) is logged and
        /// returns false.
        /// </summary>
        public bool StartEvent(InteractV.Enums.GangId gang, GTA.Math.Vector3 position, int pedCount = 0, GangLoadout loadout = null)
        {
            if (this.config == null || this.config.Events == null)
            {
                return false;
            }
            if (!this.IsCrewOrAltGang(gang))
            {
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.Bug(), gang));
                return false;
            }
            InteractV.Models.GangProfile gangProfile;
            if (!this.config.GangLoadouts.TryGetValue(gang, out gangProfile) || gangProfile == null)
            {
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.BuH(), gang));
                return false;
            }
            InteractV.Models.EventDefinition eventDefinition = this.config.Events.Find(PredicateCache2.Instance.IsNamedEventD);
            if (eventDefinition == null)
            {
                eventDefinition = this.config.Events.Find(PredicateCache2.Instance.IsNamedEventE);
            }
            InteractV.Models.EventDefinition eventDefinition2 = eventDefinition;
            if (eventDefinition2 == null)
            {
                InteractV.Helpers.DebugUtils.Log(this.config, StringTable.Buh());
                return false;
            }
            if (pedCount > 0)
            {
                // Cloning keeps the shared entry in config.Events unchanged. Writing the same
                // value to PedCount, PedCountMin and PedCountMax fixes the size, so pedCount 5
                // gives exactly 5.
                eventDefinition2 = eventDefinition2.Clone();
                eventDefinition2.PedCount = pedCount;
                eventDefinition2.PedCountMin = pedCount;
                eventDefinition2.PedCountMax = pedCount;
            }
            float detectRadius = eventDefinition2.DetectRadius;
            // Search radius for the nearest interaction: DetectRadius when positive, otherwise 60,
            // and never below 30. DetectRadius 20 gives 30, 0 gives 60, and 90 gives 90.
            float num = System.Math.Max(30f, ((detectRadius > 0f) ? detectRadius : 60f));
            bool flag = default(bool);
            // The interaction may be null; the mission still spawns, and the final log reports
            // which case applied. The out flag becomes the mission's IsPaused.
            InteractV.Models.Interaction interaction = this.FindNearestInteraction(gang, position, num, out flag);
            ConquestMission mission = this.SpawnGangEvent(eventDefinition2, gangProfile, position, GTA.Game.GameTime, loadout);
            if (mission == null)
            {
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.BuI(), gang));
                return false;
            }
            mission.Profile = gangProfile;
            mission.IsCompleted = true;
            mission.PendingInteraction = interaction;
            mission.IsPaused = flag;
            mission.IsAborted = true;
            // Without a loadout, one is set to Mood.Secondary and IsSpawned is false. With a
            // loadout, one takes loadout.Kind and IsSpawned takes IsPrimaryKind.
            mission.one = new Mood?((loadout != null) ? loadout.Kind : Mood.Secondary);
            mission.IsSpawned = (loadout != null && loadout.IsPrimaryKind);
            this.activeEvents.Add(mission);
            // The faction message goes to the profile's faction phone. Its text is a
            // language-picked template passed through BuildStreetLabel with the spawn position and
            // ResponseMode.Aggressive.
            if (this.config.FactionSmsEnabled && gangProfile != null)
            {
                this.SendSms(GetFactionPhone(gangProfile), StringTable.BRg(), this.BuildStreetLabel(InteractV.Helpers.LocalizationUtils.Pick(StringTable.Bui(), StringTable.BuJ(), this.config.EffectiveFactionSmsLanguage), position, ResponseMode.Aggressive), gangProfile.NotifyIcon, DialogueQueue.MessagePriority.Normal);
            }
            InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.Buj(), gang, mission.Machines.Count, (interaction != null) ? StringTable.BuK() : StringTable.TextSlot104()));
            return true;
        }

        /// <summary>
        /// Both wrappers read their event names from config, or pass null when config is missing,
        /// in which case StartDispatch returns false at its config check. StartDriveBy passes
        /// StringTable.TG() as the arrival mode.
        /// </summary>
        public bool StartDriveBy(InteractV.Enums.GangId gang, GTA.Math.Vector3 position, bool pickup, bool quiet = false, GangLoadout loadout = null)
        {
            return this.StartDispatch(gang, position, pickup, quiet, StringTable.TG(), (this.config != null) ? this.config.PhoneDriveByEventName : null, (this.config != null) ? this.config.PhoneDriveByFallbackEventName : null, loadout);
        }

        /// <summary>
        /// A phone assault is never a pickup and never quiet, so it always looks up a target and
        /// always sends the confirmation message.
        /// </summary>
        public bool StartPhoneAssault(InteractV.Enums.GangId gang, GTA.Math.Vector3 position, GangLoadout loadout = null)
        {
            return this.StartDispatch(gang, position, false, false, StringTable.dg(), (this.config != null) ? this.config.PhoneAssaultEventName : null, (this.config != null) ? this.config.PhoneAssaultFallbackEventName : null, loadout);
        }

        /// <summary>
        /// Dispatch pipeline: validate the gang and economy, pick a target, resolve the event,
        /// build vehicle specs, create the mission at the target or the player, then confirm by
        /// phone. text is the SMS kind used for message lookup: TextSlot319 for pickups,
        /// TextSlot310 when arrivalMode matches dg ignoring case, otherwise TG.
        /// </summary>
        private bool StartDispatch(InteractV.Enums.GangId gang, GTA.Math.Vector3 position, bool pickup, bool quiet, string arrivalMode, string eventName, string fallbackEventName, GangLoadout loadout = null)
        {
            string text = pickup ? StringTable.TextSlot319() : (string.Equals(arrivalMode, StringTable.dg(), StringComparison.OrdinalIgnoreCase) ? StringTable.TextSlot310() : StringTable.TG());
            InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.Buk(), new object[] { gang, arrivalMode, pickup, quiet }));
            if (this.config == null || this.config.Events == null)
            {
                InteractV.Helpers.DebugUtils.Log(this.config, StringTable.BuL());
                return false;
            }
            InteractV.Models.GangProfile gangProfile;
            if (!this.config.GangLoadouts.TryGetValue(gang, out gangProfile) || gangProfile == null)
            {
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.Bul(), gang));
                return false;
            }
            // A gang that fails IsCrewGang gets a language-picked refusal message and false,
            // before any economy check runs.
            if (!this.IsCrewGang(gang))
            {
                this.SayPhoneMessage(InteractV.Helpers.LocalizationUtils.Pick(StringTable.BQI(), StringTable.BQi(), this.config.EffectiveFactionSmsLanguage), DialogueQueue.MessagePriority.Normal);
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.BuM(), gang, gangProfile.GroupType));
                return false;
            }
            // Capability level 1 for a pickup and 2 otherwise, checked for gang.Ref. With no
            // economy the check is skipped. quiet suppresses only the faction SMS here; the log is
            // still written.
            int num = pickup ? 1 : 2;
            if (this.economy != null && !this.economy.CanUsePlayerCapability(gang.Ref, num))
            {
                if (!quiet)
                {
                    this.NotifyFactionSms(gang, num);
                }
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.Bum(), gang, num));
                return false;
            }
            // A non-quiet pickup targets the requested position itself, with Gang None and no
            // Target ped, so its IsActive is always true. Quiet pickups and all other dispatches
            // search through FindTargetResult, which can fail.
            GangTargetState state;
            if (pickup && !quiet)
            {
                GangTargetState pickupState = new GangTargetState();
                pickupState.IsActive = true;
                pickupState.Position = position;
                pickupState.Gang = InteractV.Enums.GangId.None;
                state = pickupState;
            }
            else
            {
                state = this.FindTargetResult(gang, position);
            }
            GangTargetState target = state;
            if (!target.IsActive)
            {
                this.SayPhoneMessage(this.FindNoTargetSms(gangProfile, text), DialogueQueue.MessagePriority.Normal);
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.BuN(), gang));
                return false;
            }
            if (pickup && !quiet)
            {
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.Bun(), position));
            }
            // Event lookup tries eventName, then fallbackEventName. A definition with a different
            // ArrivalMode comes back as a retargeted clone; a null result sends the no-target
            // message.
            InteractV.Models.EventDefinition eventDefinition = this.FindEventByArrival(arrivalMode, eventName, fallbackEventName);
            if (eventDefinition == null)
            {
                this.SayPhoneMessage(this.FindNoTargetSms(gangProfile, text), DialogueQueue.MessagePriority.Normal);
                InteractV.Helpers.DebugUtils.Log(this.config, StringTable.BuO() + arrivalMode + StringTable.BQK());
                return false;
            }
            // flag is true only when arrivalMode equals TG ignoring case, which is the mode
            // StartDriveBy passes. flag2 records whether the loadout label parsed into a vehicle
            // model.
            bool flag = string.Equals(arrivalMode, StringTable.TG(), StringComparison.OrdinalIgnoreCase);
            string model = null;
            bool flag3;
            bool flag2 = loadout != null && ReinforcementPlanner.TryParseVehicleSpec(loadout.Label, out model, out flag3);
            // In that mode, a missing parsed model or one for which GetVehicleSeats returns under
            // 4 is replaced by PickDriveByVehicle. If that finds nothing, flag2 turns false and
            // the code below falls back to the event's vehicles. The log shows the chosen model,
            // the crew size (ItemCount or 4) and the replaced model.
            if (flag && (!flag2 || GangRegistry.GetVehicleSeats(model) < 4))
            {
                string text2 = model;
                model = this.PickDriveByVehicle(gangProfile);
                flag2 = !string.IsNullOrWhiteSpace(model);
                if (flag2)
                {
                    InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.Buo(), model, GangRegistry.GetVehicleSeats(model)) + string.Format(StringTable.BuP(), (loadout != null) ? loadout.ItemCount : 4, text2 ?? StringTable.aLk()));
                }
            }
            // Spec source, in order: an explicit model builds specs for ItemCount (or 4) members
            // at spawn distance 180. Otherwise the event's own vehicles are copied, except in TG
            // mode where an empty list is used. If the event lists no vehicles, BuildVehicleSpawns
            // builds them from the profile.
            List<InteractV.Models.SpawnVehicleSpec> list = flag2 ? GangRegistry.CreateVehicleSpecs(model, ReinforcementPlanner.GetModelSeats(model), (loadout != null) ? loadout.ItemCount : 4, false, 180f) : ((eventDefinition.Vehicles.Count > 0) ? (flag ? new List<InteractV.Models.SpawnVehicleSpec>() : GangRegistry.CopyVehicleSpecs(eventDefinition.Vehicles)) : this.BuildVehicleSpawns(gangProfile, flag));
            // A loadout without a usable model resizes the first spec through
            // ExpandFirstVehicleSpec to the loadout's ItemCount.
            if (loadout != null && !flag2)
            {
                list = this.ExpandFirstVehicleSpec(list, loadout.ItemCount);
            }
            // TG-mode dispatches that are not pickups keep their vehicles but carry no passengers,
            // because FilterVehicleSpecs zeroes each PedCount.
            if (flag && !pickup)
            {
                list = GangRegistry.FilterVehicleSpecs(list, arrivalMode);
            }
            // An empty list ends the dispatch with a language-picked message. In TG mode this also
            // happens when no model was found and the event has vehicles, since that branch yields
            // an empty list.
            if (list.Count == 0)
            {
                this.SayPhoneMessage(InteractV.Helpers.LocalizationUtils.Pick(StringTable.BQL(), StringTable.BQl(), this.config.EffectiveFactionSmsLanguage), DialogueQueue.MessagePriority.Normal);
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.Bup(), gang));
                return false;
            }
            // A pickup discards the specs built above and rebuilds them for ItemCount (or 3)
            // members, preferring the parsed model. FillVehicleSpecs clears the list when no model
            // qualifies, which the next check reports.
            if (pickup)
            {
                this.FillVehicleSpecs(list, eventDefinition, gangProfile, (loadout != null) ? loadout.ItemCount : 3, flag2 ? model : null);
            }
            if (pickup && list.Count == 0)
            {
                this.SayPhoneMessage(this.GetNoSpawnSms(), DialogueQueue.MessagePriority.Normal);
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.BuQ(), gang, 2));
                return false;
            }
            // Then only the first pickup vehicle's crew is capped to its seats minus one, leaving
            // a seat for the player.
            if (pickup)
            {
                GangRegistry.ClampPedCounts(list, eventDefinition);
            }
            // Logs the first vehicle's model, its seat value, the requested and assigned crew, and
            // the crew summed over all specs.
            if (pickup && list.Count > 0)
            {
                InteractV.Models.SpawnVehicleSpec spawnVehicleSpec = list[0];
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.Buq(), spawnVehicleSpec.Model, GangRegistry.GetVehicleSeats(spawnVehicleSpec.Model)) + string.Format(StringTable.BuR(), (loadout != null) ? loadout.ItemCount : 3, spawnVehicleSpec.PedCount) + string.Format(StringTable.Bur(), list.Sum((InteractV.Models.SpawnVehicleSpec v) => v.PedCount)));
            }
            // A pickup spawns relative to the player's character. Otherwise the target ped is
            // used; when the target came from a rival spot there is no ped, so the
            // position-and-gang overload is used instead.
            GTA.Ped character = pickup ? GTA.Game.Player.Character : target.Target;
            ConquestMission mission = ((character != null) ? this.CreateEventSpawnAt(eventDefinition, gangProfile, character, GTA.Game.GameTime, list, false, loadout, default(GTA.Math.Vector3)) : this.CreateEventSpawnAt(eventDefinition, gangProfile, target.Position, target.Gang, GTA.Game.GameTime, list, null, false, loadout));
            if (mission == null)
            {
                this.SayPhoneMessage(InteractV.Helpers.LocalizationUtils.Pick(StringTable.BQm(), StringTable.BQN(), this.config.EffectiveFactionSmsLanguage), DialogueQueue.MessagePriority.Normal);
                InteractV.Helpers.DebugUtils.Log(this.config, StringTable.BuS());
                return false;
            }
            mission.Profile = gangProfile;
            // IsAlerted mirrors IsPending, which FindTargetResult sets only for rival-spot
            // targets.
            mission.IsAlerted = target.IsPending;
            mission.HasArrived = true;
            if (!pickup)
            {
                mission.Driver = target.Target;
                mission.RallyPoint = target.Position;
                mission.LastPosition = target.Position;
                mission.RivalGang = target.Gang;
                mission.IsCompleted = target.IsPending;
            }
            // For a pickup, the player is both Target and Driver and the rally point is the
            // player's current position. Destination and LastPosition take the target position,
            // RivalGang is set to the dispatching gang, and existing blips are cleared before the
            // pickup blip is shown.
            if (pickup)
            {
                mission.IsEngaged = true;
                mission.IsRetreating = quiet;
                mission.IsCleanedUp = true;
                mission.Target = GTA.Game.Player.Character;
                mission.Backup = target.Target;
                mission.Destination = target.Position;
                mission.AllyGang = target.Gang;
                mission.Driver = GTA.Game.Player.Character;
                mission.RallyPoint = GTA.Game.Player.Character.Position;
                mission.LastPosition = target.Position;
                mission.RivalGang = gang;
                ClearBlips(mission);
                this.ShowPickupBlip(mission);
            }
            this.activeEvents.Add(mission);
            // The confirmation message is placed at the requested position with PassiveLocked for
            // pickups, and at the target position with Passive otherwise.
            if (!quiet)
            {
                this.SayPhoneMessage(this.BuildStreetLabel(this.FindDispatchSms(gangProfile, text), pickup ? position : target.Position, pickup ? ResponseMode.PassiveLocked : ResponseMode.Passive), DialogueQueue.MessagePriority.Normal);
            }
            InteractV.Helpers.DebugUtils.Log(this.config, string.Format(StringTable.Bus(), new object[] { gang, arrivalMode, mission.IsEngaged, mission.IsAlerted, target.Gang, target.Position }));
            return true;
        }

        /// <summary>
        /// Text lookup order: the profile's per-language dispatch messages for this kind, then the
        /// config array for the kind, then a one-element built-in default. The final pick uses a
        /// variant key made from BQV plus the kind.
        /// </summary>
        private string FindDispatchSms(InteractV.Models.GangProfile profile, string kind)
        {
            string text = this.LookupSmsByLanguage((profile != null) ? profile.SmsPhoneDispatchMessages : null, kind);
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
            // The kind decides the array: TextSlot319 picks the pickup array, TextSlot310 the
            // assault array, and any other kind the drive-by array. A null config or an empty
            // array falls through to the defaults.
            string[] array = (kind == StringTable.TextSlot319()) ? this.config?.PhoneDriveByPickupDispatchSms : ((kind == StringTable.TextSlot310()) ? this.config?.PhoneAssaultDispatchSms : this.config?.PhoneDriveByDispatchSms);
            if (array == null || array.Length == 0)
            {
                array = ((kind == StringTable.TextSlot319()) ? new string[] { StringTable.BuU() } : ((kind == StringTable.TextSlot310()) ? new string[] { StringTable.But() } : new string[] { StringTable.BuT() }));
            }
            return DialogueQueue.PickVariant(array, this.random, StringTable.BQV() + kind);
        }

        /// <summary>
        /// Same order as FindDispatchSms, but config offers one string per kind: the assault text
        /// for TextSlot310 and the drive-by text for every other kind, pickups included. A blank
        /// value falls to BQv.
        /// </summary>
        private string FindNoTargetSms(InteractV.Models.GangProfile profile, string kind)
        {
            string text = this.LookupSmsByLanguage((profile != null) ? profile.SmsPhoneNoTargetMessages : null, kind);
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
            string text2 = (kind == StringTable.TextSlot310()) ? this.config?.PhoneAssaultNoTargetSms : this.config?.PhoneDriveByNoTargetSms;
            if (!string.IsNullOrWhiteSpace(text2))
            {
                return text2;
            }
            return StringTable.BQv();
        }

        /// <summary>
        /// Language pick between two fixed texts; a null config passes a null language to Pick.
        /// </summary>
        private string GetNoSpawnSms()
        {
            return InteractV.Helpers.LocalizationUtils.Pick(StringTable.Buu(), StringTable.BuV(), (this.config != null) ? this.config.EffectiveFactionSmsLanguage : null);
        }

        /// <summary>
        /// Tries four keys in order and returns the first non-blank pick: normalized language with
        /// separator and kind, language with Buv, Bit with kind, then BuW alone. A blank kind is
        /// replaced by ahN. A null or empty dictionary returns null right away.
        /// </summary>
        private string LookupSmsByLanguage(Dictionary<string, List<string>> messages, string kind)
        {
            if (messages == null || messages.Count == 0)
            {
                return null;
            }
            string text = InteractV.Helpers.LocalizationUtils.Normalize((this.config != null) ? this.config.EffectiveFactionSmsLanguage : null);
            string text2 = string.IsNullOrWhiteSpace(kind) ? StringTable.ahN() : kind.Trim();
            string text3 = this.PickSmsForKey(messages, text + StringTable.TextSlot2() + text2);
            if (!string.IsNullOrWhiteSpace(text3))
            {
                return text3;
            }
            text3 = this.PickSmsForKey(messages, text + StringTable.Buv());
            if (!string.IsNullOrWhiteSpace(text3))
            {
                return text3;
            }
            text3 = this.PickSmsForKey(messages, StringTable.Bit() + text2);
            if (!string.IsNullOrWhiteSpace(text3))
            {
                return text3;
            }
            return this.PickSmsForKey(messages, StringTable.BuW());
        }

        /// <summary>
        /// A missing key or a null or empty list returns null, so LookupSmsByLanguage moves on to
        /// its next key.
        /// </summary>
        private string PickSmsForKey(Dictionary<string, List<string>> messages, string key)
        {
            List<string> list;
            if (messages.TryGetValue(key, out list) && list != null && list.Count > 0)
            {
                return DialogueQueue.PickVariant(list, this.random, StringTable.Buw() + key);
            }
            return null;
        }

        /// <summary>
        /// Accepts only a ped target: a rival-spot result from FindTargetResult has no Target, so
        /// it returns false, as do dead or vanished peds.
        /// </summary>
        public bool TryFindTarget(InteractV.Enums.GangId gang, GTA.Math.Vector3 position, out GTA.Ped targetPed, out InteractV.Enums.GangId targetGang)
        {
            targetPed = null;
            targetGang = InteractV.Enums.GangId.None;
            if (this.config == null)
            {
                return false;
            }
            GangTargetState target = this.FindTargetResult(gang, position);
            if (!target.IsActive || target.Target == null || !target.Target.Exists() || target.Target.IsDead)
            {
                return false;
            }
            targetPed = target.Target;
            targetGang = target.Gang;
            return true;
        }

        /// <summary>
        /// Unlike FindTargetResult, this search skips peds in vehicles and gangs the territory
        /// engine reports as allied, and never falls back to spots. The gang is read again from the
        /// ped, and the result is true only when that gang is not None.
        /// </summary>
        public bool TryFindDriveByTarget(InteractV.Enums.GangId gang, GTA.Math.Vector3 position, out GTA.Ped targetPed, out InteractV.Enums.GangId targetGang)
        {
            targetPed = null;
            targetGang = InteractV.Enums.GangId.None;
            if (this.config == null)
            {
                return false;
            }
            targetPed = this.FindNearestHostilePed(gang, position, this.config?.PhoneDriveByTargetRadius ?? 0f, true, true);
            targetGang = ((targetPed != null && targetPed.Exists()) ? PedQuery.GetGangId(this.config, targetPed) : InteractV.Enums.GangId.None);
            return targetPed != null && targetPed.Exists() && !targetPed.IsDead && targetGang != InteractV.Enums.GangId.None;
        }

        /// <summary>
        /// A hostile ped within PhoneDriveByTargetRadius wins; peds in vehicles and allied gangs
        /// count here. Otherwise a rival spot is used: IsPending is true, there is no Target ped,
        /// and the position comes from PickSpotPosition. With neither, the default value is
        /// returned.
        /// </summary>
        private GangTargetState FindTargetResult(InteractV.Enums.GangId gang, GTA.Math.Vector3 position)
        {
            GTA.Ped ped = this.FindNearestHostilePed(gang, position, this.config.PhoneDriveByTargetRadius, false, false);
            if (ped != null)
            {
                return new GangTargetState
                {
                    IsActive = true,
                    Target = ped,
                    Position = ped.Position,
                    Gang = PedQuery.GetGangId(this.config, ped)
                };
            }
            InteractV.Configuration.GangSpot gangSpot = this.FindRivalSpot(gang, position, out InteractV.Enums.GangId gangId);
            if (gangSpot == null || gangId == InteractV.Enums.GangId.None)
            {
                return default(GangTargetState);
            }
            return new GangTargetState
            {
                IsActive = true,
                IsPending = true,
                Position = this.PickSpotPosition(gangSpot),
                Gang = gangId
            };
        }

        /// <summary>
        /// Name matches ignore case, and the fallback name is tried only when the primary finds
        /// nothing. A definition whose ArrivalMode already matches is returned as is.
        /// </summary>
        private InteractV.Models.EventDefinition FindEventByArrival(string arrivalMode, string eventName, string fallbackEventName)
        {
            InteractV.Models.EventDefinition eventDefinition = null;
            if (!string.IsNullOrWhiteSpace(eventName))
            {
                eventDefinition = this.config.Events.Find((InteractV.Models.EventDefinition x) => x.Name.Equals(eventName, StringComparison.OrdinalIgnoreCase));
            }
            if (eventDefinition == null && !string.IsNullOrWhiteSpace(fallbackEventName))
            {
                eventDefinition = this.config.Events.Find((InteractV.Models.EventDefinition x) => x.Name.Equals(fallbackEventName, StringComparison.OrdinalIgnoreCase));
            }
            if (eventDefinition == null)
            {
                return null;
            }
            if (string.Equals(eventDefinition.ArrivalMode, arrivalMode, StringComparison.OrdinalIgnoreCase))
            {
                return eventDefinition;
            }
            // For a different mode, a clone takes the requested mode, drops its scenario file and
            // gets the source name plus BQR as Operation, so the shared config entry stays
            // unchanged.
            InteractV.Models.EventDefinition eventDefinition2 = eventDefinition.Clone();
            eventDefinition2.ArrivalMode = arrivalMode;
            eventDefinition2.ArrivalScenarioFile = null;
            eventDefinition2.Operation = eventDefinition.Name + StringTable.BQR();
            InteractV.Helpers.DebugUtils.Log(this.config, StringTable.BuX() + eventDefinition.Name + StringTable.Bux() + arrivalMode + StringTable.BuY());
            return eventDefinition2;
        }

        private static List<InteractV.Models.SpawnVehicleSpec> CopyVehicleSpecs(List<InteractV.Models.SpawnVehicleSpec> specs)
        {
            return VehicleSpawnUtils.CloneSpawnSpecs(specs);
        }

        /// <summary>
        /// Only TG mode gets a copied list with each PedCount set to 0. Other modes return the
        /// input list itself, or a new empty list for null.
        /// </summary>
        private static List<InteractV.Models.SpawnVehicleSpec> FilterVehicleSpecs(List<InteractV.Models.SpawnVehicleSpec> specs, string arrivalMode)
        {
            if (!string.Equals(arrivalMode, StringTable.TG(), StringComparison.OrdinalIgnoreCase))
            {
                return specs ?? new List<InteractV.Models.SpawnVehicleSpec>();
            }
            List<InteractV.Models.SpawnVehicleSpec> list = GangRegistry.CopyVehicleSpecs(specs ?? new List<InteractV.Models.SpawnVehicleSpec>());
            foreach (InteractV.Models.SpawnVehicleSpec spawnVehicleSpec in list)
            {
                spawnVehicleSpec.PedCount = 0;
            }
            return list;
        }

        /// <summary>
        /// Only the first spec changes. Seats from GetVehicleSeats, with 4 when not positive. The
        /// wanted crew is the spec's PedCount when 0 or more, else the definition's PedCount, and
        /// seats when still not positive. The result is kept between 1 and seats minus one. Seats 4
        /// with PedCount 0 gives min(4,3)=3; seats 2 gives 1.
        /// </summary>
        private static void ClampPedCounts(List<InteractV.Models.SpawnVehicleSpec> specs, InteractV.Models.EventDefinition definition)
        {
            if (specs == null || specs.Count == 0 || definition == null)
            {
                return;
            }
            InteractV.Models.SpawnVehicleSpec spawnVehicleSpec = specs[0];
            int num = GangRegistry.GetVehicleSeats(spawnVehicleSpec.Model);
            if (num <= 0)
            {
                num = 4;
            }
            int num2 = ((spawnVehicleSpec.PedCount >= 0) ? spawnVehicleSpec.PedCount : definition.PedCount);
            if (num2 <= 0)
            {
                num2 = num;
            }
            spawnVehicleSpec.PedCount = System.Math.Max(1, System.Math.Min(num2, num - 1));
        }

        /// <summary>
        /// Replaces the list with a fresh plan for pedTotal members, or clears it when no model
        /// qualifies. Spawn distance is 80 unless the definition's first vehicle has a positive
        /// SpawnDistance.
        /// </summary>
        private void FillVehicleSpecs(List<InteractV.Models.SpawnVehicleSpec> specs, InteractV.Models.EventDefinition definition, InteractV.Models.GangProfile profile, int pedTotal, string preferredModel = null)
        {
            string text = this.PickVehicleModel(profile, preferredModel);
            if (string.IsNullOrWhiteSpace(text))
            {
                specs.Clear();
                return;
            }
            float num = 80f;
            float? num2 = ((definition != null && definition.Vehicles != null) ? definition.Vehicles.FirstOrDefault<InteractV.Models.SpawnVehicleSpec>()?.SpawnDistance : null);
            float valueOrDefault = num2.GetValueOrDefault();
            if ((num2 == null || !(valueOrDefault > 0f)) ? false : true)
            {
                num = definition.Vehicles.First<InteractV.Models.SpawnVehicleSpec>().SpawnDistance;
            }
            float num3 = num;
            int num4 = GangRegistry.GetVehicleSeats(text);
            if (num4 <= 0)
            {
                num4 = 4;
            }
            // At least one member. The first vehicle takes min(total, seats minus one), and the
            // rest go to CreateVehicleSpecs. pedTotal 7 with 4 seats puts 3 in the first vehicle
            // and passes the remaining 4 on.
            int num5 = System.Math.Max(1, pedTotal);
            int num6 = System.Math.Min(num5, System.Math.Max(1, num4 - 1));
            specs.Clear();
            specs.Add(new InteractV.Models.SpawnVehicleSpec
            {
                Model = text,
                Count = 1,
                SpawnDistance = num3,
                PedCount = num6
            });
            int num7 = num5 - num6;
            if (num7 > 0)
            {
                specs.AddRange(GangRegistry.CreateVehicleSpecs(text, num4, num7, false, num3));
            }
        }

        /// <summary>
        /// Candidates come from DriveByPickupVehicles when non-empty, otherwise Vehicles. Blank
        /// names are dropped and duplicates removed ignoring case.
        /// </summary>
        private string PickVehicleModel(InteractV.Models.GangProfile profile, string preferredModel = null)
        {
            List<string> list = new List<string>();
            if (((profile != null) ? profile.DriveByPickupVehicles : null) != null && profile.DriveByPickupVehicles.Count > 0)
            {
                list.AddRange(profile.DriveByPickupVehicles);
            }
            else if (((profile != null) ? profile.Vehicles : null) != null)
            {
                list.AddRange(profile.Vehicles);
            }
            list = list.Where((string x) => !string.IsNullOrWhiteSpace(x) && !string.IsNullOrWhiteSpace(x.Trim())).Distinct(StringComparer.OrdinalIgnoreCase).ToList<string>();
            // A preferred model must be in the list (trimmed, ignoring case) and pass
            // IsVehicleSuitable with 2; otherwise the result is null, with no fallback to the
            // random pick.
            if (!string.IsNullOrWhiteSpace(preferredModel))
            {
                string text = list.FirstOrDefault((string x) => x.Trim().Equals(preferredModel.Trim(), StringComparison.OrdinalIgnoreCase));
                if (text == null || !GangRegistry.IsVehicleSuitable(text, 2))
                {
                    return null;
                }
                return text;
            }
            else
            {
                // Without a preference, the HasCodeFour matches are used first, then
                // HasCodeFourAlt, then HasCodeTwo, and a random entry is taken from the first
                // non-empty group.
                List<string> list2 = list.Where(PredicateCache2.Instance.HasCodeFour).ToList<string>();
                List<string> list3 = list.Where(PredicateCache2.Instance.HasCodeFourAlt).ToList<string>();
                List<string> list4 = ((list2.Count > 0) ? list2 : ((list3.Count > 0) ? list3 : list.Where(PredicateCache2.Instance.HasCodeTwo).ToList<string>()));
                if (list4.Count == 0)
                {
                    return null;
                }
                return list4[this.random.Next(list4.Count)];
            }
        }

        /// <summary>
        /// Same sources as PickVehicleModel, but names are trimmed before removing duplicates, and
        /// only models passing HasCodeAtLeastFour remain. Returns a random one, or null when none
        /// pass.
        /// </summary>
        private string PickDriveByVehicle(InteractV.Models.GangProfile profile)
        {
            List<string> list;
            if (((profile != null) ? profile.DriveByPickupVehicles : null) != null && profile.DriveByPickupVehicles.Count > 0)
            {
                list = profile.DriveByPickupVehicles;
            }
            else
            {
                list = ((profile != null) ? profile.Vehicles : null);
                if (list == null)
                {
                    list = new List<string>();
                }
            }
            List<string> list2 = list;
            List<string> list3 = (from x in list2
                where !string.IsNullOrWhiteSpace(x)
                select x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Where(PredicateCache2.Instance.HasCodeAtLeastFour).ToList<string>();
            if (list3.Count == 0)
            {
                return null;
            }
            return list3[this.random.Next(list3.Count)];
        }

        /// <summary>
        /// Callers compare this value against 4 and replace values of 0 or less with 4.
        /// </summary>
        private static int GetVehicleSeats(string model)
        {
            return VehicleSpawnUtils.ResolveModelHash(model);
        }

        private static bool IsVehicleSuitable(string model, int seats)
        {
            return VehicleSpawnUtils.ModelHashAtLeast(model, seats);
        }

        /// <summary>
        /// Returns the closest ped to origin within radius that is alive, not the player, human by
        /// the IS_PED_HUMAN native and accepted by IsEligiblePed. Its gang must not be None, Civil,
        /// the caller's own gang or a player affiliation, and must have a profile whose GroupType
        /// equals gr and which is PlayerHostile. Returns null when no ped qualifies.
        /// </summary>
        private GTA.Ped FindNearestHostilePed(InteractV.Enums.GangId gang, GTA.Math.Vector3 origin, float radius, bool onFootOnly = false, bool skipAllies = false)
        {
            GTA.Ped ped = null;
            float num = float.MaxValue;
            // Affiliations go into a set once per call; a null affiliation list gives an empty
            // set.
            HashSet<InteractV.Enums.GangId> hashSet = new HashSet<InteractV.Enums.GangId>(this.config.PlayerGangAffiliations ?? new List<InteractV.Enums.GangId>());
            foreach (GTA.Ped ped2 in PedQuery.GetNearbyPeds(origin, radius))
            {
                if (!(ped2 == null) && ped2.Exists() && !ped2.IsDead && !ped2.IsPlayer)
                {
                    if (!onFootOnly || !ped2.IsInVehicle())
                    {
                        if (Function.Call<bool>(Hash.IS_PED_HUMAN, new GTA.Native.InputArgument[] { ped2.Handle }))
                        {
                            if (PedQuery.IsEligiblePed(ped2, this.config, false, false))
                            {
                                InteractV.Enums.GangId gangId = PedQuery.GetGangId(this.config, ped2);
                                if (gangId != InteractV.Enums.GangId.None && gangId != InteractV.Enums.GangId.Civil && gangId != gang && !hashSet.Contains(gangId))
                                {
                                    // The ally check needs a territory engine; without one, allied
                                    // gangs are not skipped.
                                    if (skipAllies)
                                    {
                                        InteractV.Runtime.TerritoryEngine territoryEngine = this.territory;
                                        if (territoryEngine != null && territoryEngine.AreAllied(gang, gangId))
                                        {
                                            continue;
                                        }
                                    }
                                    InteractV.Models.GangProfile gangProfile;
                                    if (this.config.GangLoadouts.TryGetValue(gangId, out gangProfile) && string.Equals(gangProfile.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase) && gangProfile.PlayerHostile)
                                    {
                                        float num2 = origin.DistanceTo(ped2.Position);
                                        if (num2 < num)
                                        {
                                            ped = ped2;
                                            num = num2;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return ped;
        }
    }
}
