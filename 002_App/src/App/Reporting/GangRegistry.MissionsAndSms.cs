/*
 * Ends and cleans up gang missions, runs a timed list of map blips, lists and aborts missions for
 * a menu, sends faction SMS texts, and runs the per-tick mission update with its driving phase.
 * UpdateMission is called once per mission with the current game time. It checks the leader, the
 * timeout, driver replacement and cancel conditions, then hands the mission to one phase handler
 * chosen by CombatTask; UpdateDrivingMission is the Step0 handler. Ending runs through
 * CleanUpMission, after which the mission is set to Step8Alt, given a cooldown by event name and
 * taken out of activeEvents. Notify methods check config flags, the IsAssembling and IntelNotified
 * flags and gang affiliation, build text with BuildSmsMessage and pass it to cooldownStore. The
 * methods share activeEvents, cooldownUntil, blipEntries, nextAlertTime and several dictionaries
 * keyed by vehicle handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;
using MessagePriority = Support.DialogueQueue.MessagePriority;

namespace App.Reporting
{
    internal sealed partial class GangRegistry
    {
        /// <summary>
        /// Ends every active mission whose peds include any of the given peds, and returns how many
        /// were ended. Null or non-existent peds are ignored, and if none are left it returns 0
        /// without touching any mission.
        /// </summary>
        public int EndMissionsNearPeds(string reason, params Ped[] peds)
        {
            // Peds are matched by handle, so a mission counts as involved when any of its
            // enumerated peds has the same handle as a given ped.
            HashSet<int> handles = new HashSet<int>();
            if (peds != null)
            {
                foreach (Ped ped in peds)
                {
                    if (ped != null && ped.Exists())
                        handles.Add(ped.Handle);
                }
            }
            if (handles.Count == 0) return 0;

            int ended = 0;
            // Runs backwards because RemoveAt(i) shifts later entries down; a forward loop would
            // skip the mission after each removed one.
            for (int i = activeEvents.Count - 1; i >= 0; i--)
            {
                ConquestMission mission = activeEvents[i];
                // Null missions and missions already in Step8Alt count as ended and are left
                // alone.
                if (mission == null || mission.CombatTask == Slot.Step8Alt) continue;
                if (!mission.EnumeratePeds().Any(p => p != null && handles.Contains(p.Handle))) continue;

                // Machines are reset and cleared before CleanUpMission runs, so its own
                // machine-abort branch finds an empty list and does not log the abort message.
                foreach (PedStateMachine fsm in mission.Machines) fsm?.SetState(null);
                mission.Machines.Clear();
                DebugUtils.Log(config, StringTable.EndedNearPedsPrefix() + (mission.Event?.Name ?? StringTable.Unknown()) + StringTable.EndedNearPedsReason() + reason + StringTable.TextSlot7());
                CleanUpMission(mission);
                // Step8Alt is the ended marker; the check at the top of this loop skips missions
                // that carry it.
                mission.CombatTask = Slot.Step8Alt;
                // The cooldown is keyed by event name and overwrites any earlier entry; for
                // example, GameTime 100000 and Cooldown 60000 store 160000.
                if (mission.Event != null)
                    cooldownUntil[mission.Event.Name] = Game.GameTime + mission.Event.Cooldown;
                activeEvents.RemoveAt(i);
                ended++;
            }
            // Recounted once, after all removals, so the published count matches what is left in
            // activeEvents.
            PedQuery.ActiveEncounterCount = CountLiveEncounters();
            return ended;
        }

        /// <summary>
        /// Key for DebugUtils state entries; a null event name gives just "Faction.".
        /// </summary>
        private static string DebugTag(string evtName)
        {
            return "Faction." + evtName;
        }

        /// <summary>
        /// Releases what a mission holds: its debug state, state machines, registry states, blips,
        /// driver event blocking, bystander and ambush helpers, encounter, group, ped behaviour and
        /// per-vehicle bookkeeping. A null mission does nothing.
        /// </summary>
        private void CleanUpMission(ConquestMission situation)
        {
            if (situation == null) return;

            DebugUtils.ForgetState(DebugTag(situation.Event?.Name));

            if (situation.Machines.Count > 0)
            {
                DebugUtils.Log(config, string.Format(StringTable.TaskAbortedCleaningApproaching(), situation.Event?.Name ?? StringTable.Unknown(), situation.Machines.Count));
                foreach (PedStateMachine fsm in situation.Machines) fsm?.SetState(null);
                situation.Machines.Clear();
            }

            // Registry states are cleared by owner, and the owner is the mission object itself.
            PedStateRegistry.ClearStatesForOwner(situation);
            ClearBlips(situation);
            // Event blocking on the driver is undone and its handle released only when the mission
            // has a Transport and the driver still exists.
            if (situation.Transport != null && situation.Driver != null && situation.Driver.Exists())
            {
                situation.Driver.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, situation.Driver.Handle, false);
                PedQuery.ReleaseHandle(situation.Driver.Handle);
            }
            situation.Bystanders?.Cleanup();
            situation.Bystanders = null;
            situation.Ambush?.Cleanup();
            situation.Ambush = null;

            // Read before AbortEncounter runs, so ManagePedBehaviour gets the target-gang state as
            // it was when cleanup began.
            bool _wasActive = situation.TargetGang != GangId.None;
            AbortEncounter(situation);
            GroupFormationUtils.SafeDelete(situation.Group);
            situation.Group = null;
            foreach (Ped ped in situation.EnumeratePeds()) ManagePedBehaviour(ped, false, _wasActive, false);

            // The handle-keyed dictionaries are purged for every non-null vehicle, even one that
            // no longer exists. Only live vehicles get the siren switched off, a log line and
            // MarkMissionEntity.
            foreach (Vehicle veh in situation.EnumerateVehicles())
            {
                if (veh == null) continue;
                pedSpawnPositions.Remove(veh.Handle);
                spawnPositionPairs.Remove(veh.Handle);
                vehicleDestinations.Remove(veh.Handle);
                ParkingSpotFinder.ForgetVehicle(veh);

                if (!veh.Exists()) continue;

                veh.IsSirenActive = false;

                // The distance is logged as -1 when the player ped is missing.
                float dist = (Game.Player.Character != null && Game.Player.Character.Exists())
                    ? Game.Player.Character.Position.DistanceTo(veh.Position) : -1f;
                DebugUtils.Log(config,
                    string.Format(StringTable.CleanupVehicleList(), situation.Event.Name, veh.Handle, veh.DisplayName, veh.IsDead, dist));
                PedQuery.MarkMissionEntity(veh, config, null, false);
            }
        }

        /// <summary>
        /// Adds a flashing, non-short-range standard blip that RemoveExpiredBlips deletes 8 seconds
        /// later. Nothing is created when blips are disabled in config, and nothing is recorded
        /// when creation fails.
        /// </summary>
        private void CreateMissionBlip(Vector3 position, GangProfile profile, BlipColor color)
        {
            if (!GangBlips.AreBlipsEnabled(config)) return;

            Blip blip = World.CreateBlip(position);
            if (blip == null || !blip.Exists()) return;

            blip.Sprite = BlipSprite.Standard;
            blip.Color = color;
            blip.Scale = 0.85f;
            blip.IsShortRange = false;
            blip.IsFlashing = true;
            blip.Name = profile?.RefName ?? StringTable.UnknownGangBlipName();
            // SlotIndex holds the expiry game time: a blip created at 50000 expires at 58000.
            blipEntries.Add(new BlipEntry { Blip = blip, SlotIndex = Game.GameTime + 8000 });
        }

        /// <summary>
        /// Deletes entries whose expiry time has been reached. For example, an entry with SlotIndex
        /// 58000 goes when now is 58000 or more. The loop runs backwards so RemoveAt does not skip
        /// entries.
        /// </summary>
        private void RemoveExpiredBlips(int now)
        {
            for (int i = blipEntries.Count - 1; i >= 0; i--)
            {
                if (now < blipEntries[i].SlotIndex) continue;
                Blip blip = blipEntries[i].Blip;
                if (blip != null && blip.Exists()) blip.Delete();
                blipEntries.RemoveAt(i);
            }
        }

        /// <summary>
        /// Deletes every timed blip whether it has expired or not, then empties the list.
        /// CleanUpMission calls the overload that takes a mission, not this one.
        /// </summary>
        private void ClearBlips()
        {
            foreach (BlipEntry entry in blipEntries)
            {
                if (entry.Blip != null && entry.Blip.Exists()) entry.Blip.Delete();
            }
            blipEntries.Clear();
        }

        /// <summary>
        /// Gives the menu one entry per mission that passes IsSituationValid, pairing its
        /// EventCounter id with a display label.
        /// </summary>
        public List<(int id, string label)> ListActiveMissions()
        {
            return activeEvents
                .Where(IsSituationValid)
                .Select(s => (s.EventCounter, DescribeMission(s)))
                .ToList();
        }

        /// <summary>
        /// The label is the event name, followed by the gang name between text slots when that name
        /// is not blank. A mission with no event uses "Faction Hit!".
        /// </summary>
        private static string DescribeMission(ConquestMission s)
        {
            string name = s.Event?.Name ?? "Faction Hit!";
            string gangName = s.Profile?.RefName;
            if (!string.IsNullOrWhiteSpace(gangName))
                return name + StringTable.TextSlot6() + gangName + StringTable.TextSlot7();
            return name;
        }

        /// <summary>
        /// Ends the first mission whose EventCounter matches, with a fixed menu reason. Returns
        /// false when no mission matches.
        /// </summary>
        public bool AbortMissionByHandle(int counter)
        {
            ConquestMission s = activeEvents.FirstOrDefault(x => x.EventCounter == counter);
            if (s == null) return false;
            EndEvent(s, "Ended from menu.");
            return true;
        }

        /// <summary>
        /// The sender shown on the SMS comes from StringJoiner for the profile.
        /// </summary>
        private static string GetFactionPhone(GangProfile profile)
        {
            return StringJoiner.GetSenderName(profile);
        }

        /// <summary>
        /// Sends the launch SMS once per mission. IsAssembling is set after sending and makes later
        /// calls return at once. Missions without a profile are skipped.
        /// </summary>
        private void NotifyMissionLaunch(ConquestMission mission)
        {
            if (mission == null || mission.Profile == null) return;
            if (mission.IsAssembling) return;

            // Special missions skip the FactionSmsEnabled and affiliation checks and use their own
            // sender. Their fallback text is the event name plus a suffix.
            if (IsSpecialMission(mission))
            {
                string specialText = BuildSmsMessage(mission, mission.Profile.NotifyLaunchMessages,
                    (mission.Event?.Name ?? StringTable.SpecialMissionDefaultName()) + StringTable.SpecialMissionLaunchSuffix(),
                    config?.EffectiveFactionSmsLanguage);
                SendSms(GetFactionPhone(mission.Profile), StringTable.SpecialMissionSender(), specialText, mission.Profile.NotifyIcon, MessagePriority.Normal);
                mission.IsAssembling = true;
                return;
            }

            // A missing config counts as SMS enabled.
            if (!(config?.FactionSmsEnabled ?? true)) return;
            // Ordinary launch texts go only to factions that cooldownStore reports as affiliated.
            if (!CanNotifyFaction(mission.Profile)) return;

            string fallback = StringTable.LaunchDefaultMessage();
            string text = BuildSmsMessage(mission, mission.Profile.NotifyLaunchMessages, fallback, config?.EffectiveFactionSmsLanguage);
            SendSms(GetFactionPhone(mission.Profile), StringTable.FactionSender(), text, mission.Profile.NotifyIcon, MessagePriority.Normal);
            mission.IsAssembling = true;
        }

        /// <summary>
        /// A mission is special when its event name contains the marker string, ignoring case. A
        /// mission with no event name is never special.
        /// </summary>
        private static bool IsSpecialMission(ConquestMission mission)
        {
            if (mission?.Event?.Name == null) return false;
            return mission.Event.Name.IndexOf(StringTable.SpecialMissionMarker(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Abort texts are sent only for missions whose launch SMS went out, which is what
        /// IsAssembling marks. Reasons that StringJoiner treats as neutral send nothing. Otherwise
        /// the reason is mapped to fallback text and used when the profile has no abort line.
        /// </summary>
        private void NotifyMissionAbort(ConquestMission mission, string reason)
        {
            if (mission == null || !mission.IsAssembling || mission.Profile == null) return;
            if (!(config?.FactionSmsEnabled ?? true)) return;
            if (IsUnsetText(reason)) return;

            string fallback = ResolveSmsText(reason);
            string text = BuildSmsMessage(mission, mission.Profile.NotifyAbortMessages, fallback, config?.EffectiveFactionSmsLanguage);
            SendSms(GetFactionPhone(mission.Profile), StringTable.FactionSender(), text, mission.Profile.NotifyIcon, MessagePriority.Normal);
            mission.IsAssembling = true;
        }

        private bool CanNotifyFaction(GangProfile profile)
        {
            return cooldownStore.IsAffiliated(profile);
        }

        /// <summary>
        /// Warns the player's own gang, once per mission through IntelNotified, about a mission run
        /// by a faction that is not affiliated. It also needs the mission's rival gang to be one of
        /// the player's affiliations, the event to be non-silent and the player to be close.
        /// </summary>
        private void NotifyIntelFound(ConquestMission mission)
        {
            if (mission == null || mission.IntelNotified) return;
            if (mission.Event != null && mission.Event.IntelSilent) return;
            if (!config.FactionSmsEnabled) return;
            if (mission.Profile == null) return;
            // The opposite check from the launch SMS: an affiliated faction's mission returns
            // here.
            if (CanNotifyFaction(mission.Profile)) return;
            if (!IsPlayerGangMission(mission)) return;
            // The limit is 1.5 times the on-foot distance; for example, EventPlayerMaxDistFoot 100
            // allows up to 150 m from the rally point.
            if (Game.Player.Character.Position.DistanceTo(mission.RallyPoint) > config.EventPlayerMaxDistFoot * 1.5f) return;

            GangProfile intelProfile = GetIntelGangProfile();
            if (intelProfile == null) return;

            string text = BuildSmsMessage(mission, intelProfile.SmsIntelMessages, StringTable.IntelFoundDefaultMessage(), config.EffectiveFactionSmsLanguage);
            // Intel texts use Urgent priority; the other SMS paths in this part use Normal.
            SendSms(GetFactionPhone(intelProfile), StringTable.IntelSender(), text, intelProfile.NotifyIcon, MessagePriority.Urgent);
            mission.IntelNotified = true;
        }

        /// <summary>
        /// A follow-up for missions that already got the intel SMS. Both the SMS flag and the
        /// intel-abort flag must be on, and neutral reasons send nothing.
        /// </summary>
        private void NotifyIntelAbort(ConquestMission mission, string reason)
        {
            if (!config.FactionSmsEnabled) return;
            if (!config.FactionIntelAbortEnabled) return;
            if (mission == null || !mission.IntelNotified) return;
            if (IsUnsetText(reason)) return;

            GangProfile intelProfile = GetIntelGangProfile();
            if (intelProfile == null) return;

            string text = BuildSmsMessage(mission, intelProfile.SmsIntelAbortMessages, StringTable.IntelAbortDefaultMessage(), config.EffectiveFactionSmsLanguage);
            SendSms(GetFactionPhone(intelProfile), StringTable.IntelSender(), text, intelProfile.NotifyIcon, MessagePriority.Normal);
        }

        /// <summary>
        /// Missions with RivalGang None, or a config with no affiliation list, never count.
        /// </summary>
        private bool IsPlayerGangMission(ConquestMission mission)
        {
            if (mission == null || mission.RivalGang == GangId.None) return false;
            if (config?.PlayerGangAffiliations == null) return false;
            return config.PlayerGangAffiliations.Contains(mission.RivalGang);
        }

        /// <summary>
        /// The intel sender is whichever gang cooldownStore reports as the player's; when it
        /// returns null, no intel text is sent.
        /// </summary>
        private GangProfile GetIntelGangProfile()
        {
            return cooldownStore.GetPlayerGang();
        }

        /// <summary>
        /// Sends free text through cooldownStore's faction SMS path, with no token replacement.
        /// </summary>
        public void SayPhoneMessage(string text, MessagePriority priority = MessagePriority.Normal)
        {
            cooldownStore.SendFactionSms(text, priority);
        }

        /// <summary>
        /// Picks an event-specific line for the language, falling back to the given text when the
        /// pick is blank. It then replaces the rival, location, gang and description tokens.
        /// </summary>
        private string BuildSmsMessage(ConquestMission mission, Dictionary<string, List<string>> messages, string fallback, string language = null)
        {
            string text = ResolveEventMessage(messages, mission.Event, language);
            if (string.IsNullOrWhiteSpace(text))
                text = fallback;

            // An explicit language wins over the config's SMS language; either is normalized
            // before the gang names are localized.
            string lang = LocalizationUtils.Normalize(language ?? config?.EffectiveFactionSmsLanguage);
            string rivalName = LocalizeText(GetMissionGangName(mission), lang);
            string location = DescribeLocation2(mission.RallyPoint);
            string description = GetEventDescription(mission.Event);
            string gangName = LocalizeText(mission.Profile?.RefName ?? StringTable.UnknownGangName(), lang);
            // The replacements are chained in this order, so a token appearing inside an earlier
            // substituted value is replaced by a later step too.
            return text.Replace(StringTable.RivalGangToken(), rivalName)
                .Replace(StringTable.LocationToken(), location)
                .Replace(StringTable.GangToken(), gangName)
                .Replace(StringTable.DescriptionToken(), description);
        }

        private static string LocalizeText(string text, string language)
        {
            return StringJoiner.FormatLocalizedText(text, language);
        }

        private string ResolveEventMessage(Dictionary<string, List<string>> messages, EventDefinition evt, string language = null)
        {
            return cooldownStore.PickEventLine(messages, evt, language);
        }

        private string ResolveLocalizedMessage(Dictionary<string, List<string>> messages, string language)
        {
            return cooldownStore.PickLineForKey(messages, language);
        }

        private static string LocalizeKey(string key, string language)
        {
            return StringJoiner.BuildEventKey(language, key);
        }

        /// <summary>
        /// The rival name comes from the GangLoadouts entry for RivalGang. It falls back to the
        /// unknown-gang text when the gang is None, has no entry or has a blank name.
        /// </summary>
        private string GetMissionGangName(ConquestMission mission)
        {
            if (mission != null && mission.RivalGang != GangId.None)
            {
                GangProfile profile;
                if (config?.GangLoadouts != null && config.GangLoadouts.TryGetValue(mission.RivalGang, out profile) && !string.IsNullOrWhiteSpace(profile.RefName))
                    return profile.RefName;
            }
            return StringTable.UnknownGangName();
        }

        private string DescribeLocation2(Vector3 position)
        {
            return cooldownStore.DescribePlace(position);
        }

        private static string GetEventTitle(EventDefinition evt)
        {
            return StringJoiner.GetOperationName(evt);
        }

        private static string GetEventDescription(EventDefinition evt)
        {
            return StringJoiner.GetEventLabel(evt);
        }

        private static string ResolveSmsText(string text)
        {
            return StringJoiner.MapStrategyName(text);
        }

        private static bool IsUnsetText(string text)
        {
            return StringJoiner.IsNeutralStrategy(text);
        }

        private void SendSms(string phone, string sender, string text, string icon = null, MessagePriority priority = MessagePriority.Normal)
        {
            cooldownStore.SendNotification(phone, sender, text, icon, priority);
        }

        /// <summary>
        /// Logs the rally-point height against the street height on every call. nextAlertTime moves
        /// 45 seconds ahead only when the previous window has passed and the player is within 120 m
        /// of the rally point.
        /// </summary>
        private void UpdateAlertCooldown(ConquestMission mission, Vector3 streetPosition)
        {
            DebugUtils.LogState(config, StringTable.AlertLogKeyPrefix() + mission.Event.Name,
                StringTable.EventLogPrefix() + mission.Event.Name + StringTable.AlertLogInfix()
                + string.Format(StringTable.AlertHeightFormat(), mission.RallyPoint.Z, streetPosition.Z));

            int now = Game.GameTime;
            if (now < nextAlertTime) return;

            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists()) return;
            if (player.Position.DistanceTo(mission.RallyPoint) > 120f) return;

            // For example, now 200000 sets nextAlertTime to 245000, and calls before then return
            // after logging.
            nextAlertTime = now + 45000;
        }

        /// <summary>
        /// Advances one mission by one tick. Helper updates come first, then the leader check, the
        /// timeout, driver recovery and cancel conditions, and finally one phase handler chosen by
        /// CombatTask.
        /// </summary>
        private void UpdateMission(ConquestMission mission, int now)
        {
            mission.Bystanders?.Update();
            mission.Ambush?.Update();

            // Losing the leader ends the mission before anything else is checked.
            if (!TryRedirectToLeader(mission))
            {
                EndEvent(mission, StringTable.LeaderLostReason());
                return;
            }

            // Cooldown acts here as the mission's start time. A mission that is neither converging
            // (Step8) nor engaged (Step5Alt or Step6) ends 120 s after it; with Cooldown 10000, it
            // ends from now 130001 on.
            bool converging = mission.CombatTask == Slot.Step8;
            bool engaged = mission.CombatTask == Slot.Step5Alt || mission.CombatTask == Slot.Step6;
            if (!converging && !engaged && now - mission.Cooldown > 120000)
            {
                EndEvent(mission, StringTable.TimedOutReason());
                return;
            }

            string arrivalMode = GetArrivalMode(mission);
            bool onFoot = string.Equals(arrivalMode, StringTable.ArrivalModeFoot(), StringComparison.OrdinalIgnoreCase);
            bool mobile = IsMobileArrival(arrivalMode);

            // Direct arrival has no drive: Step0 and Step1 are pushed on through
            // AdvanceEncounterState each tick, before the dispatch below.
            if (string.Equals(arrivalMode, StringTable.ArrivalModeDirect(), StringComparison.OrdinalIgnoreCase))
            {
                if (mission.CombatTask == Slot.Step0 || mission.CombatTask == Slot.Step1)
                    AdvanceEncounterState(mission, now);
            }

            // Driver recovery is skipped for on-foot missions still in Step0. It is also skipped
            // in the listed later phases, for mobile arrivals and for completed missions.
            if (!onFoot || mission.CombatTask != Slot.Step0)
            {
                if (mission.CombatTask != Slot.Step3 && mission.CombatTask != Slot.Step3Alt
                    && mission.CombatTask != Slot.Step4 && mission.CombatTask != Slot.Step4Alt
                    && mission.CombatTask != Slot.Step7 && mission.CombatTask != Slot.Step7Alt
                    && mission.CombatTask != Slot.Step8 && mission.CombatTask != Slot.Step5
                    && mission.CombatTask != Slot.Step6 && !mobile && !mission.IsCompleted)
                {
                    if (mission.Driver == null || !mission.Driver.Exists() || mission.Driver.IsDead)
                    {
                        // Retries holds the next time a replacement search may run, so searches
                        // are 2.5 s apart. Timer counts failed searches, and the third failure
                        // ends the mission: failing at t, t+2500 and t+5000 ends it at t+5000.
                        if (now >= mission.Retries)
                        {
                            mission.Retries = now + 2500;
                            Ped replacement = FindNearestGangPed(mission);
                            if (replacement != null)
                            {
                                mission.Driver = replacement;
                                // The rally point jumps to the new driver so later target and
                                // distance checks start from there.
                                mission.RallyPoint = replacement.Position;
                                DebugUtils.Log(config, string.Format(StringTable.NewDriverFoundFormat(), mission.Event.Name, replacement.Handle, mission.RivalGang));
                            }
                            else
                            {
                                mission.Timer++;
                                DebugUtils.Log(config, string.Format(StringTable.DriverSearchFailedFormat(), mission.Event.Name, mission.Timer, 3));
                                if (mission.Timer >= 3)
                                {
                                    EndEvent(mission, StringTable.NoDriverReason());
                                    return;
                                }
                            }
                        }
                        // Without a live driver the rest of the tick is skipped, including the
                        // cancel check and the phase handler.
                        if (mission.Driver == null || !mission.Driver.Exists() || mission.Driver.IsDead)
                            return;
                    }
                }
            }

            // Cancel conditions are checked only in these phases and only more than 6 s after
            // Cooldown. A started interaction resets the mission instead of ending it; if none can
            // start, the mission ends.
            if (mission.CombatTask == Slot.Step0 || mission.CombatTask == Slot.Step0Alt
                || mission.CombatTask == Slot.Step7 || mission.CombatTask == Slot.Step7Alt
                || mission.CombatTask == Slot.Step8)
            {
                ConditionDef cancelCondition;
                if (now - mission.Cooldown > 6000 && FindCancelCondition(mission, out cancelCondition, onFoot))
                {
                    DebugUtils.Log(config, StringTable.EventLogPrefix() + mission.Event.Name + StringTable.CancelConditionSuffix());
                    if (TryStartInteraction(mission, cancelCondition))
                    {
                        ResetEvent(mission);
                        return;
                    }
                    EndEvent(mission, StringTable.CancelConditionReason());
                    return;
                }
            }

            // Each handler runs alone and returns. States with no case, such as Step8Alt, do
            // nothing.
            switch (mission.CombatTask)
            {
                case Slot.Step0:
                    UpdateDrivingMission(mission, now);
                    return;
                case Slot.Step0Alt:
                    UpdateStateMachines(mission, now);
                    return;
                case Slot.Step1:
                case Slot.Step1Alt:
                    UpdateInteraction(mission);
                    // Step1 runs the interaction once and then moves to Step8Alt. Step1Alt stays
                    // where it is and runs the interaction again each tick.
                    if (mission.CombatTask == Slot.Step1)
                        mission.CombatTask = Slot.Step8Alt;
                    return;
                case Slot.Step2:
                    UpdateDriveByPickup(mission, now);
                    return;
                case Slot.Step2Alt:
                    ApplySpawnResult(mission, now);
                    return;
                case Slot.Step3:
                    UpdateStateMachines2(mission, now);
                    return;
                case Slot.Step3Alt:
                    DriveGroupToTarget(mission, now);
                    return;
                case Slot.Step4:
                    HandleVehicleArrival(mission, now);
                    return;
                case Slot.Step4Alt:
                    HandleMountedGroup(mission, now);
                    return;
                case Slot.Step6Alt:
                    ProcessSpawnedEvent(mission, now);
                    return;
                case Slot.Step5:
                    UpdateResponders(mission);
                    return;
                case Slot.Step5Alt:
                    UpdateApproach(mission, now);
                    return;
                case Slot.Step6:
                    CompleteConquest(mission);
                    return;
                case Slot.Step7:
                    UpdateConquest(mission, now);
                    return;
                case Slot.Step7Alt:
                    TickConquest(mission, now);
                    return;
                case Slot.Step8:
                    UpdateConvoy(mission, now);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// The Step0 handler. It releases queued squads, keeps a drivable group vehicle with a
        /// driver, and steers toward a street-snapped target. It moves to Step1 on arrival, or
        /// retries and then ends when the vehicle stalls.
        /// </summary>
        private void UpdateDrivingMission(ConquestMission mission, int now)
        {
            // Strength is compared with game time as a due time. Only the head of the queue is
            // checked, so plans leave in queue order even if a later one is due sooner.
            while (mission.PendingActions.Count > 0 && now >= mission.PendingActions.Peek().Strength)
            {
                ConquestPlan plan = mission.PendingActions.Dequeue();
                // Plans without a profile or spot ids, and spawns that return null, are dropped
                // with no retry.
                if (plan.Profile == null || plan.SpotIds == null || plan.SpotIds.Count == 0) continue;

                ConquestSquad squad = SpawnGangVehicle(plan.Spec, plan.Profile, plan.SpotIds, plan.Origin, plan.Priority, false, false, mission.Formation);
                if (squad == null) continue;

                AddGroupMember(mission, squad);
                // Each squad gets its own stop distance and an offset of (Index + 1) * 8, so index
                // 0 gets 8 and index 2 gets 24.
                DriveTo(squad.Driver, squad.Vehicle, GetEventPosition(mission), GetMemberStopDistance(mission, squad.Index),
                    mission.Event.DriveSpeed, mission.Event.DrivingStyle, (squad.Index + 1) * 8f, HasExplicitPosition(mission));
                if (mission.Event.BlipEnabled && squad.Vehicle != null && squad.Vehicle.Exists())
                {
                    Blip blip = CreateBlip(squad.Vehicle, mission.Event);
                    if (blip != null)
                    {
                        mission.Blips.Add(blip);
                        squad.Blip = blip;
                    }
                }
            }

            // A missing, gone or dead group vehicle is replaced through AdvanceToNextSpawn; if
            // there is no next spawn, the mission ends.
            if (mission.GroupVehicle == null || !mission.GroupVehicle.Exists() || mission.GroupVehicle.IsDead)
            {
                if (!AdvanceToNextSpawn(mission))
                {
                    EndEvent(mission, StringTable.NoVehicleReason());
                    return;
                }
            }

            // If no driver can be found, the mission advances one spawn and tries once more before
            // ending.
            if (!AssignVehicleDriver(mission, mission.GroupVehicle, ref mission.Leader, mission.Members))
            {
                if (!AdvanceToNextSpawn(mission) || !AssignVehicleDriver(mission, mission.GroupVehicle, ref mission.Leader, mission.Members))
                {
                    EndEvent(mission, StringTable.NoDriverAvailableReason());
                    return;
                }
            }

            if (mission.IsEngaged)
                ShowPickupBlip(mission);
            SyncCombatState(mission);

            // Until completion, the rally point follows the driver, so the street snap below and
            // the timeout distance checks track the moving group.
            if (!mission.IsCompleted && mission.Driver != null && mission.Driver.Exists())
                mission.RallyPoint = mission.Driver.Position;

            bool mobile = IsMobileArrival(GetArrivalMode(mission));

            Vector3 destination;
            bool onStreet;
            // An explicit waypoint is used as is and treated as on-street. Otherwise the rally
            // point is snapped to a street. An off-street result updates the alert cooldown and
            // drops the height requirement.
            if (mission.Waypoint != Vector3.Zero)
            {
                destination = mission.Waypoint;
                onStreet = true;
            }
            else
            {
                destination = mission.RallyPoint;
                onStreet = true;
                Vector3 streetPosition;
                bool isStreet;
                if (TryFindStreetPositionFlag(mission.RallyPoint, out streetPosition, out isStreet))
                {
                    destination = streetPosition;
                    onStreet = isStreet;
                    if (!isStreet)
                        UpdateAlertCooldown(mission, streetPosition);
                }
            }

            Vector3 target = GetCachedTarget(mission.GroupVehicle, destination);
            float groundZ = mission.RallyPoint.Z;
            // Drift from the last position, or from the rally point when none is set, is used only
            // in the log line.
            Vector3 reference = mission.LastPosition != Vector3.Zero ? mission.LastPosition : mission.RallyPoint;
            float drift = target.DistanceTo(reference);
            DebugUtils.LogState(config, StringTable.ApproachLogKeyPrefix() + mission.Event.Name,
                string.Format(StringTable.ApproachTargetFormat(), mission.Event.Name, target, groundZ, target.Z - groundZ)
                + string.Format(StringTable.ApproachStreetFormat(), onStreet, GetSpawnStatus(mission, mission.GroupVehicle))
                + string.Format(StringTable.ApproachDistanceFormat(), drift, (mission.GroupVehicle?.Exists() ?? false) ? mission.GroupVehicle.Handle : -1));

            // The height requirement applies only on-street, where the vehicle must also be near
            // the rally point's Z.
            float? requiredZ = onStreet ? groundZ : (float?)null;

            // When UpdateVehicleApproach returns true, it has handled this tick and nothing
            // further runs.
            if (UpdateVehicleApproach(mission, now, target)) return;

            float stopDistance = GetTargetDistance(mission);
            // If the group vehicle has not arrived but a squad vehicle has, the first such squad
            // becomes the group through SwitchToSpawn, and the target is recomputed for the new
            // group vehicle.
            if (!IsVehicleNearTarget(mission.GroupVehicle, target, stopDistance, mobile, requiredZ))
            {
                foreach (ConquestSquad squad in mission.Squads)
                {
                    if (squad.Vehicle == null || !squad.Vehicle.Exists()) continue;
                    Vector3 squadTarget = GetCachedTarget(squad.Vehicle, destination);
                    if (IsVehicleNearTarget(squad.Vehicle, squadTarget, stopDistance, mobile, requiredZ))
                    {
                        SwitchToSpawn(mission, squad);
                        target = GetCachedTarget(mission.GroupVehicle, destination);
                        break;
                    }
                }
            }

            float distance = mission.GroupVehicle.Position.DistanceTo(target);
            // Arrival hands the mission to Step1, the interaction phase.
            if (IsVehicleNearTarget(mission.GroupVehicle, target, stopDistance, mobile, requiredZ))
            {
                mission.CombatTask = Slot.Step1;
                return;
            }

            // GroupSize is the time of the last drive order, so orders are sent at most every 2 s.
            // AssignVehicleDriver sets it to 0 so a new driver gets an order on the next pass.
            if (now - mission.GroupSize < 2000) return;

            bool urgent = CheckCallState(mission);
            // An urgent call raises the speed to at least 45, so 30 becomes 45 and 60 stays 60,
            // and uses a fixed driving style.
            float speed = urgent ? Math.Max(mission.Event.DriveSpeed, 45f) : mission.Event.DriveSpeed;
            int style = urgent ? 786484 : mission.Event.DrivingStyle;

            // Anchor and Stage track stalls: moving more than 1.5 m from the anchor restarts the 8
            // s stall timer.
            if (mission.GroupVehicle.Position.DistanceTo(mission.Anchor) > 1.5f)
            {
                mission.Anchor = mission.GroupVehicle.Position;
                mission.Stage = now;
            }

            // After 8 s without 1.5 m of movement, being within 2.5 times the stop distance counts
            // as arrival. For example, stop distance 10 allows 25 m, with height within 6 m when
            // on-street.
            if (now - mission.Stage > 8000)
            {
                bool heightOk = !onStreet || Math.Abs(mission.GroupVehicle.Position.Z - groundZ) <= 6f;
                if (distance <= stopDistance * 2.5f && heightOk)
                {
                    DebugUtils.Log(config, string.Format(StringTable.StuckCloseEnoughFormat(), mission.Event.Name, distance));
                    mission.CombatTask = Slot.Step1;
                    return;
                }

                // Rank counts recoveries: up to 4 stalls are recovered, and the fifth ends the
                // mission. Each recovery restarts the anchor, the stall timer and the drive-order
                // timer.
                if (mission.Rank < 4)
                {
                    mission.Rank++;
                    bool vehicleExists = mission.GroupVehicle != null && mission.GroupVehicle.Exists();
                    string vehicleState = vehicleExists
                        ? StringTable.EngineLabel() + (mission.GroupVehicle.IsEngineRunning ? StringTable.EngineOn() : StringTable.EngineOff())
                          + StringTable.UpsideDownLabel() + (mission.GroupVehicle.IsUpsideDown ? StringTable.Yes() : StringTable.No())
                          + StringTable.InWaterLabel() + (mission.GroupVehicle.IsInWater ? StringTable.Yes() : StringTable.No())
                        : StringTable.NoVehicle();
                    bool leaderSeated = mission.Leader != null && mission.Leader.IsInVehicle()
                        && mission.Leader.CurrentVehicle?.Handle == mission.GroupVehicle?.Handle;
                    DebugUtils.Log(config,
                        string.Format(StringTable.StuckRetryFormat(), mission.Event.Name, distance, mission.Rank, 4)
                        + string.Format(StringTable.StuckSpeedFormat(), vehicleExists ? mission.GroupVehicle.Speed : -1f, vehicleState,
                            (mission.Leader != null && mission.Leader.Exists()) ? mission.Leader.Handle : -1)
                        + string.Format(StringTable.DriverSeatedFormat(), leaderSeated));

                    // Recovery moves the vehicle with TryRelocateVehicle and clears the leader's
                    // tasks. It then re-issues the drive order if the leader was seated, or the
                    // driver-seat entry otherwise.
                    if (mission.Leader != null && mission.Leader.Exists())
                    {
                        bool seated = mission.Leader.IsInVehicle() && mission.Leader.CurrentVehicle?.Handle == mission.GroupVehicle.Handle;
                        TryRelocateVehicle(mission.GroupVehicle);
                        mission.Leader.Task.ClearAll();
                        if (seated)
                            DriveTo(mission.Leader, mission.GroupVehicle, GetEventPosition(mission), stopDistance, speed, style, 0f, HasExplicitPosition(mission));
                        else
                            PedVehicleActions.SeatPedInVehicle(mission.Leader, mission.GroupVehicle, VehicleSeat.Driver, 10000, 1f);
                    }

                    mission.Anchor = mission.GroupVehicle.Position;
                    mission.Stage = now;
                    mission.GroupSize = now;
                    return;
                }

                string status = (mission.GroupVehicle != null && mission.GroupVehicle.Exists())
                    ? string.Format(StringTable.StuckStatusFormat(), mission.GroupVehicle.Speed,
                        mission.GroupVehicle.IsEngineRunning ? StringTable.EngineOn() : StringTable.EngineOff(),
                        mission.GroupVehicle.IsUpsideDown ? StringTable.Yes() : StringTable.No())
                    : StringTable.NoVehicle();
                EndEvent(mission, string.Format(StringTable.StuckAbortFormat(), distance, status));
                return;
            }

            // A leader who is neither seated in the group vehicle nor running the task checked by
            // GET_IS_TASK_ACTIVE is sent to the driver seat. No new order is given while that task
            // runs.
            bool leaderInVehicle = mission.Leader != null && mission.Leader.Exists() && mission.Leader.IsInVehicle()
                && mission.Leader.CurrentVehicle?.Handle == mission.GroupVehicle.Handle;
            bool leaderEntering = !leaderInVehicle && mission.Leader != null && mission.Leader.Exists()
                && Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, mission.Leader.Handle, 160);
            if (leaderInVehicle)
                DriveTo(mission.Leader, mission.GroupVehicle, GetEventPosition(mission), stopDistance, speed, style, 0f, HasExplicitPosition(mission));
            else if (!leaderEntering && mission.Leader != null && mission.Leader.Exists())
                PedVehicleActions.SeatPedInVehicle(mission.Leader, mission.GroupVehicle, VehicleSeat.Driver, 10000, 1f);

            // Squads follow the same pattern. AssignVehicleDriver may first replace a squad's dead
            // driver with the nearest live passenger, and squads with no usable driver are
            // skipped.
            foreach (ConquestSquad squad in mission.Squads)
            {
                if (squad.Vehicle == null || !squad.Vehicle.Exists()) continue;
                if (!AssignVehicleDriver(mission, squad.Vehicle, ref squad.Driver, squad.Passengers)) continue;

                bool squadSeated = squad.Driver.IsInVehicle() && squad.Driver.CurrentVehicle?.Handle == squad.Vehicle.Handle;
                bool squadEntering = !squadSeated && Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, squad.Driver.Handle, 160);
                if (squadSeated)
                    DriveTo(squad.Driver, squad.Vehicle, GetEventPosition(mission), GetMemberStopDistance(mission, squad.Index),
                        speed, style, (squad.Index + 1) * 8f, HasExplicitPosition(mission));
                else if (!squadEntering)
                    PedVehicleActions.SeatPedInVehicle(squad.Driver, squad.Vehicle, VehicleSeat.Driver, 10000, 1f);
            }
            // Stamps the order time read by the 2 s throttle above.
            mission.GroupSize = now;
        }

        /// <summary>
        /// Makes sure driver refers to a live ped for a drivable vehicle, and returns false when
        /// the vehicle is unusable or no live candidate exists. A live driver is kept as is.
        /// Otherwise the nearest live candidate is taken off the list and sent to the driver seat,
        /// and a dead former driver is put on the list in its place.
        /// </summary>
        private bool AssignVehicleDriver(ConquestMission mission, Vehicle vehicle, ref Ped driver, List<Ped> candidates)
        {
            if (vehicle == null || !vehicle.Exists() || vehicle.IsDead || !vehicle.IsDriveable)
                return false;
            if (driver != null && driver.Exists() && !driver.IsDead)
                return true;

            // A dead ped in the driver seat is deleted, which frees the seat for the new driver.
            Ped seated = vehicle.GetPedOnSeat(VehicleSeat.Driver);
            if (seated != null && seated.Exists() && seated.IsDead)
                seated.Delete();

            Ped closest = null;
            float closestDistance = float.MaxValue;
            if (candidates != null)
            {
                foreach (Ped candidate in candidates)
                {
                    if (candidate == null || !candidate.Exists() || candidate.IsDead) continue;
                    float distance = candidate.Position.DistanceTo(vehicle.Position);
                    if (distance < closestDistance)
                    {
                        closestDistance = distance;
                        closest = candidate;
                    }
                }
            }
            if (closest == null) return false;

            // candidates cannot be null here, because closest could only come from it.
            candidates.Remove(closest);
            if (driver != null && driver.Exists() && driver.IsDead)
                candidates.Add(driver);

            driver = closest;
            driver.Task.ClearAll();
            PedVehicleActions.SeatPedInVehicle(driver, vehicle, VehicleSeat.Driver, 10000, 2f);
            // Resets the drive-order throttle and the stall timer, so the new driver gets an order
            // on the next pass and a full 8 s before counting as stuck.
            mission.GroupSize = 0;
            mission.Anchor = vehicle.Position;
            mission.Stage = Game.GameTime;
            DebugUtils.Log(config, string.Format(StringTable.DriverReassignedFormat(), mission.Event.Name, driver.Handle, vehicle.Handle));
            return true;
        }
    }
}
