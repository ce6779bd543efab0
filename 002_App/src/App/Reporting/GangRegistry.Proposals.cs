/*
 * Decides whether a phone conquest proposal can be offered, dispatches allied crews for assault,
 * drive-by or conquest, and organises a vehicle convoy for a conquest mission. All of these read
 * the shared config, territory and economy fields and the random generator. TryGetProposal works
 * outward from the player: it finds the nearest hostile ped, uses that ped's gang to find the
 * nearest spot that gang owns, and builds a ConquestProposal from that spot. The three Send
 * methods pass a mode name to DispatchEvent. DispatchEvent resolves an event template, builds
 * either vehicle specs or a fixed ped count, spawns the mission, marks it arrived and completed,
 * adds it to activeEvents and texts an acknowledgement. RunConvoy seats a mission's living members
 * in a nearby car and in spawned vehicles; if it cannot seat everyone, it falls back to
 * StartMarch.
 */
using ActionDispatch;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime.Economy;
using Localization;
using Support;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Reporting
{
    internal sealed partial class GangRegistry
    {
        /// <summary>
        /// Returns true only when every check passes, and only then is context non-null. On
        /// failure, result still carries a status: IdleLocked for missing config or territory, no
        /// usable player gang or no live player ped; Approach when the game is busy or encounters
        /// or quest peds are active; ApproachLocked when no hostile ped is near; Engage when that
        /// ped's gang is None, Civil or allied; EngageLocked when that gang has no spot within
        /// PhoneConquestProposalRivalSpotRadius.
        /// </summary>
        public bool TryGetProposal(out ConquestProposal context, out ConquestProposalDetails result, bool requireMoney = true)
        {
            // The out values are set first, so every early return leaves context null and result
            // defined.
            context = null;
            result = ConquestProposalDetails.IdleLocked;
            if (config == null || territory == null)
            {
                return false;
            }

            // A busy game reports Approach rather than the default IdleLocked.
            if (PedQuery.IsGameBusy())
            {
                result = ConquestProposalDetails.Approach;
                return false;
            }

            // GetPlayerGang returns None unless the player's group type is the gang group type, so
            // non-gang players stop here with IdleLocked.
            GangId playerGang = GetPlayerGang();
            if (playerGang == GangId.None || playerGang == GangId.Civil)
            {
                return false;
            }

            Ped playerPed = Game.Player.Character;
            if (playerPed == null || !playerPed.Exists() || playerPed.IsDead)
            {
                return false;
            }

            // With requireMoney false, only the encounter and quest-ped checks are skipped; every
            // location check below still runs.
            if (requireMoney)
            {
                // Any live encounter, or any ended one still counted, blocks a new proposal.
                if (LiveEncounterCount > 0 || EndedEncounterCount > 0)
                {
                    DebugUtils.Log(config, StringTable.ProposalBusyLog());
                    result = ConquestProposalDetails.Approach;
                    return false;
                }
                if (PedQuery.QuestPeds != null && PedQuery.QuestPeds.Count > 0)
                {
                    DebugUtils.Log(config, StringTable.ProposalQuestActiveLog());
                    result = ConquestProposalDetails.Approach;
                    return false;
                }
            }

            // The target gang is chosen by ped and not by spot: the nearest hostile ped decides
            // whose spots are searched, even if another gang's spot is closer.
            Ped enemyRef = FindNearestRivalPed(playerGang, playerPed.Position);
            if (enemyRef == null)
            {
                DebugUtils.Log(config, string.Format(StringTable.ProposalNoEnemyLog(), config.PhoneConquestProposalEnemyRadius));
                result = ConquestProposalDetails.ApproachLocked;
                return false;
            }

            // This repeats the None, Civil and alliance test that FindNearestRivalPed already
            // applies to the same ped through IdentifyGang.
            GangId defendingGang = PedQuery.IdentifyGang(config, enemyRef);
            if (defendingGang == GangId.None || defendingGang == GangId.Civil || territory.AreAllied(playerGang, defendingGang))
            {
                DebugUtils.Log(config, string.Format(StringTable.ProposalInvalidEnemyLog(), defendingGang, playerGang));
                result = ConquestProposalDetails.Engage;
                return false;
            }

            // FindNearestRivalSpot already returns null when the nearest owned spot is beyond
            // PhoneConquestProposalRivalSpotRadius.
            GangSpot targetSpot = FindNearestRivalSpot(defendingGang, playerPed.Position);
            if (targetSpot == null)
            {
                DebugUtils.Log(config, string.Format(StringTable.ProposalNoSpotLog(), defendingGang, config.PhoneConquestProposalRivalSpotRadius));
                result = ConquestProposalDetails.EngageLocked;
                return false;
            }

            // This measures with the same GetCenter point and the same radius as
            // FindNearestRivalSpot.
            Vector3 targetDestination = targetSpot.GetCenter();
            if (targetDestination.DistanceTo(playerPed.Position) > config.PhoneConquestProposalRivalSpotRadius)
            {
                result = ConquestProposalDetails.EngageLocked;
                return false;
            }

            result = ConquestProposalDetails.Idle;
            // Tag carries the spot id, Title a readable location, Label the gang's display name,
            // Notes the product name (null when the spot has none) and Count the spot income (0
            // when unknown).
            context = new ConquestProposal
            {
                Gang = defendingGang,
                Tag = targetSpot.SpotId,
                SpawnPosition = targetDestination,
                Title = DescribeLocation(targetDestination),
                Label = GetGangName(defendingGang),
                Notes = GetProductName(targetSpot.SpotId),
                Count = GetProductSpotIncome(targetSpot.SpotId)
            };
            return true;
        }

        /// <summary>
        /// Assault and drive-by clear the arrival scenario and pass no budget or vehicle model, so
        /// only a purchase can supply those values.
        /// </summary>
        public bool SendAssaultProposal(GangId attackerGang, Vector3 attackerPosition, GangId defendingGang, GangLoadout purchase = null)
        {
            return DispatchEvent(attackerGang, attackerPosition, defendingGang, StringTable.AssaultMode(), config?.PhoneAssaultEventName, config?.PhoneAssaultFallbackEventName, false, 0, null, purchase);
        }

        public bool SendDriveByProposal(GangId attackerGang, Vector3 attackerPosition, GangId defendingGang, GangLoadout purchase = null)
        {
            return DispatchEvent(attackerGang, attackerPosition, defendingGang, StringTable.DriveByMode(), config?.PhoneDriveByEventName, config?.PhoneDriveByFallbackEventName, false, 0, null, purchase);
        }

        /// <summary>
        /// Conquest is the only mode that keeps the event's arrival scenario and passes a caller
        /// budget and vehicle model.
        /// </summary>
        public bool SendConquestProposal(GangId attackerGang, Vector3 attackerPosition, GangId defendingGang, int actualBudget, string vehicleModel, GangLoadout purchase = null)
        {
            return DispatchEvent(attackerGang, attackerPosition, defendingGang, StringTable.ConquestMode(), config?.PhoneConquestEventName, config?.PhoneConquestFallbackEventName, true, actualBudget, vehicleModel, purchase);
        }

        /// <summary>
        /// Runs in this order: apply the purchase, derive a label, check events, loadout, crew
        /// membership and economy capability, resolve and adapt the event, spawn by vehicle or on
        /// foot, register and flag the mission, resolve combat for non-scenario modes, then text
        /// the acknowledgement. Each failure returns false and, for player-facing failures, sends a
        /// Normal-priority SMS.
        /// </summary>
        private bool DispatchEvent(GangId attackerGang, Vector3 attackerPosition, GangId defendingGang, string dispatchProductName, string eventNameOverride, string fallbackEventNameOverride, bool useArrivalScenario, int actualBudget = 0, string vehicleModel = null, GangLoadout purchase = null)
        {
            // A purchase overrides both caller values: its ItemCount becomes the ped budget and
            // its Label becomes the vehicle model.
            if (purchase != null)
            {
                actualBudget = purchase.ItemCount;
                vehicleModel = purchase.Label;
            }

            // The mode name is mapped case-insensitively to a label: conquest gives TextSlot316,
            // assault gives TextSlot310, and anything else gives DriveByMode. The label selects
            // the SMS texts below and helps decide whether vehicles are spawned.
            string purchaseLabel = string.Equals(dispatchProductName,
                StringTable.ConquestMode(),
                StringComparison.OrdinalIgnoreCase) ? StringTable.TextSlot316() : string.Equals(dispatchProductName,
                StringTable.AssaultMode(),
                StringComparison.OrdinalIgnoreCase) ? StringTable.TextSlot310() : StringTable.DriveByMode();

            DebugUtils.Log(config, string.Format(StringTable.DispatchStartLog(), attackerGang, purchaseLabel, defendingGang) +
                string.Format(StringTable.DispatchStartDetailLog(), attackerPosition, actualBudget, vehicleModel ?? StringTable.DefaultVehicleLabel()));

            if (config == null || config.Events == null)
            {
                DebugUtils.Log(config, StringTable.DispatchNoEventsLog());
                return false;
            }

            // Select gang-specific loadout
            if (!config.GangLoadouts.TryGetValue(attackerGang, out GangProfile profile) || profile == null)
            {
                DebugUtils.Log(config, string.Format(StringTable.DispatchNoLoadoutLog(), attackerGang));
                return false;
            }

            // Gangs that IsCrewGang rejects get the no-territory SMS in the faction language and
            // are not dispatched.
            if (!IsCrewGang(attackerGang))
            {
                SayPhoneMessage(LocalizationUtils.Pick(
                    StringTable.NoTerritorySms(),
                    StringTable.NoTerritorySmsAlt(),
                    config.EffectiveFactionSmsLanguage), DialogueQueue.MessagePriority.Normal);
                return false;
            }

            // The capability check and the notification take the same argument, 2; the check is
            // skipped entirely when economy is null.
            if (economy != null && !economy.CanUsePlayerCapability(attackerGang.Ref, 2))
            {
                NotifyFactionSms(attackerGang, 2);
                DebugUtils.Log(config, string.Format(StringTable.DispatchBlockedLog(), attackerGang));
                return false;
            }

            // The event's DrivingStyle and ped counts are changed only on the object returned by
            // FindEventDefinition, which is built by Clone. The config.Events entry itself is not
            // edited here.
            EventDefinition conquestEvent = FindEventDefinition(eventNameOverride, fallbackEventNameOverride, dispatchProductName, useArrivalScenario);
            if (conquestEvent == null)
            {
                SayPhoneMessage(PickNoTargetSms(profile, purchaseLabel), DialogueQueue.MessagePriority.Normal);
                DebugUtils.Log(config, StringTable.DispatchNoEventLog() + dispatchProductName + StringTable.DispatchNoEventLogSuffix());
                return false;
            }

            // A conquest dispatch needs the resolved event to name an arrival scenario file;
            // without one, it fails with only a log line and no SMS.
            if (useArrivalScenario && string.IsNullOrWhiteSpace(conquestEvent.ArrivalScenarioFile))
            {
                DebugUtils.Log(config, StringTable.DispatchNoScenarioLog());
                return false;
            }

            // The original style is kept for the summary log. Non-scenario modes replace the style
            // with ComputeTickInterval of it, so the log can show both values.
            int originalSrcDrivingStyle = conquestEvent.DrivingStyle;
            if (!useArrivalScenario)
            {
                conquestEvent.DrivingStyle = ComputeTickInterval(originalSrcDrivingStyle);
            }

            ConquestMission evt;
            string ackMessage;
            int enemiesInEvent;
            string convoyDetail;
            // Vehicles are used when a model is given or the label is the assault or drive-by one.
            // A conquest with no model therefore spawns on foot; for example, a budget of 6
            // becomes an event pinned to 6 peds.
            if (!string.IsNullOrWhiteSpace(vehicleModel) ||
                string.Equals(purchaseLabel, StringTable.TextSlot310(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(purchaseLabel, StringTable.DriveByMode(), StringComparison.OrdinalIgnoreCase))
            {
                bool driveBy = string.Equals(dispatchProductName, StringTable.DriveByMode(), StringComparison.OrdinalIgnoreCase);
                // Unlike the other comparisons here, the any-vehicle token is matched
                // case-sensitively.
                bool anyVehicle = string.Equals(vehicleModel, StringTable.AnyVehicleToken(), StringComparison.Ordinal);
                // A specific model goes through BuildVehicleSpecs. An empty model or the
                // any-vehicle token takes the profile's default spawns.
                List<SpawnVehicleSpec> convoyVehicles = !string.IsNullOrWhiteSpace(vehicleModel) && !anyVehicle
                    ? BuildVehicleSpecs(profile, actualBudget, vehicleModel, driveBy)
                    : BuildVehicleSpawns(profile, driveBy);
                // When a purchase names no specific model, the first default spec's model is
                // re-split so that the convoy carries exactly the purchased ped count.
                if (purchase != null && (string.IsNullOrWhiteSpace(vehicleModel) || anyVehicle))
                {
                    convoyVehicles = ExpandFirstVehicleSpec(convoyVehicles, actualBudget);
                }
                // Drive-by keeps only the specs that FilterVehicleSpecs accepts for the mode; if
                // none remain, the no-vehicles SMS is sent below.
                if (driveBy)
                {
                    convoyVehicles = FilterVehicleSpecs(convoyVehicles, dispatchProductName);
                }
                if (convoyVehicles.Count == 0)
                {
                    SayPhoneMessage(LocalizationUtils.Pick(
                        StringTable.NoVehiclesSms(),
                        StringTable.NoVehiclesSmsAlt(),
                        config.EffectiveFactionSmsLanguage), DialogueQueue.MessagePriority.Normal);
                    DebugUtils.Log(config, string.Format(StringTable.DispatchNoVehiclesLog(), attackerGang));
                    return false;
                }

                // The vehicle branch spawns at the attacker position and is stamped with the
                // current game time.
                evt = CreateEventSpawnAt(conquestEvent, profile, attackerPosition, defendingGang, Game.GameTime, convoyVehicles, null, false, purchase);
            }
            else
            {
                // On foot, the budget fixes the ped count, clamped to at least 1 by
                // CloneWithPedCount.
                conquestEvent = CloneWithPedCount(conquestEvent, actualBudget);
                evt = SpawnGangEvent(conquestEvent, profile, attackerPosition, Game.GameTime, purchase);
            }

            if (evt == null)
            {
                SayPhoneMessage(LocalizationUtils.Pick(
                    StringTable.NotStartedSms(),
                    StringTable.NotStartedSmsAlt(),
                    config.EffectiveFactionSmsLanguage), DialogueQueue.MessagePriority.Normal);
                DebugUtils.Log(config, StringTable.DispatchNotStartedLog());
                return false;
            }

            // Both branches get the same state: alerted, arrived and completed, with no driver and
            // with rally and last position at the attacker position. The mission is then tracked
            // in activeEvents.
            evt.Profile = profile;
            evt.IsAlerted = true;
            evt.HasArrived = true;
            evt.Driver = null;
            evt.RallyPoint = attackerPosition;
            evt.LastPosition = attackerPosition;
            evt.RivalGang = defendingGang;
            evt.IsCompleted = true;
            activeEvents.Add(evt);

            // Assault and drive-by resolve combat at once; conquest missions skip this step.
            if (!useArrivalScenario)
            {
                ResolveCombat(evt, attackerGang, defendingGang, attackerPosition, purchaseLabel);
            }

            // The acknowledgement is Urgent, while every failure message above is Normal.
            ackMessage = BuildStreetLabel(PickDispatchSms(profile, purchaseLabel), attackerPosition, ResponseMode.Passive);
            SayPhoneMessage(ackMessage, DialogueQueue.MessagePriority.Urgent);
            evt.IsAssembling = true;
            DebugUtils.Log(config, string.Format(StringTable.DispatchStartedLog(), evt.InstanceId, purchaseLabel) +
                string.Format(StringTable.DispatchDrivingStyleLog(), originalSrcDrivingStyle, conquestEvent.DrivingStyle) +
                string.Format(StringTable.DispatchDrivingFlagLog(), (conquestEvent.DrivingStyle & 128) != 0));

            // Counts the leader as 1, plus each member, each squad driver and each squad
            // passenger. For example, a leader, 3 members and two squads of a driver and 2
            // passengers give 1 + 3 + 2 × 3 = 10.
            enemiesInEvent = evt.Leader != null ? 1 : 0;
            enemiesInEvent += evt.Members.Count;
            foreach (ConquestSquad squad in evt.Squads)
            {
                if (squad.Driver != null)
                {
                    enemiesInEvent++;
                }
                enemiesInEvent += squad.Passengers.Count;
            }
            // The convoy part of the summary stays empty when no actions are pending.
            convoyDetail = evt.PendingActions.Count > 0 ? string.Format(StringTable.ConvoyCarsFormat(), evt.PendingActions.Count) : string.Empty;
            DebugUtils.Log(config, string.Format(StringTable.DispatchSummaryLog(), attackerGang, purchaseLabel, defendingGang) +
                string.Format(StringTable.DispatchSummaryDetailLog(), enemiesInEvent, convoyDetail));
            return true;
        }

        /// <summary>
        /// Looks up the primary name and then the fallback name, case-insensitively and skipping
        /// null entries; the first match wins. It returns null when neither name matches. The clone
        /// gets the mode name as ArrivalMode and has its scenario file cleared unless asked to keep
        /// it. Its Operation is the template name plus a fixed suffix.
        /// </summary>
        private EventDefinition FindEventDefinition(string eventName, string fallbackEventName, string arrivalMode, bool keepArrivalScenario)
        {
            EventDefinition template = null;
            if (!string.IsNullOrWhiteSpace(eventName))
            {
                template = config.Events.Find(e => e != null && string.Equals(e.Name, eventName, StringComparison.OrdinalIgnoreCase));
            }
            if (template == null && !string.IsNullOrWhiteSpace(fallbackEventName))
            {
                template = config.Events.Find(e => e != null && string.Equals(e.Name, fallbackEventName, StringComparison.OrdinalIgnoreCase));
            }
            if (template == null)
            {
                return null;
            }

            EventDefinition evt = template.Clone();
            evt.ArrivalMode = arrivalMode;
            if (!keepArrivalScenario)
            {
                evt.ArrivalScenarioFile = null;
            }
            evt.Operation = template.Name + StringTable.OperationSuffix();
            return evt;
        }

        /// <summary>
        /// Sets PedCount, PedCountMin and PedCountMax to the same value, so any spawn range
        /// collapses to one number. A budget of 0 or less becomes 1.
        /// </summary>
        private static EventDefinition CloneWithPedCount(EventDefinition selectedEvent, int pedCount)
        {
            int count = Math.Max(1, pedCount);
            EventDefinition evt = selectedEvent.Clone();
            evt.PedCount = count;
            evt.PedCountMin = count;
            evt.PedCountMax = count;
            return evt;
        }

        /// <summary>
        /// If vehicleModel parses as a vehicle spec, the parsed model must appear,
        /// case-insensitively, in the profile's Vehicles or in some VehicleClasses model list;
        /// otherwise the profile defaults are used. If it does not parse, it is treated as a
        /// vehicle class name.
        /// </summary>
        private List<SpawnVehicleSpec> BuildVehicleSpecs(GangProfile profile, int actualBudget, string vehicleModel, bool driveBy = false)
        {
            VehicleClassSpec vehicleClass;
            if (ReinforcementPlanner.TryParseVehicleSpec(vehicleModel, out string modelName, out _))
            {
                List<string> models = profile?.Vehicles ?? new List<string>();
                bool known;
                if (!models.Any(m => string.Equals(m, modelName, StringComparison.OrdinalIgnoreCase)))
                {
                    List<VehicleClassSpec> classes = profile?.VehicleClasses ?? new List<VehicleClassSpec>();
                    known = classes.Any(c => c?.Models != null && c.Models.Any(m => string.Equals(m, modelName, StringComparison.OrdinalIgnoreCase)));
                }
                else
                {
                    known = true;
                }

                if (known)
                {
                    // A known model is split by the seat count from ReinforcementPlanner, with
                    // siren off and the default spawn distance of 180.
                    return CreateVehicleSpecs(modelName, ReinforcementPlanner.GetModelSeats(modelName), actualBudget, false, 180f);
                }

                DebugUtils.Log(config, StringTable.VehicleModelMissingLog() + profile?.RefName + StringTable.VehicleModelMissingLogModel() + modelName + StringTable.VehicleFallbackLogSuffix());
                // An unknown model falls back with the caller's driveBy flag. An unknown class
                // falls back with false, and a class that cannot drive-by falls back with true.
                return BuildVehicleSpawns(profile, driveBy);
            }

            vehicleClass = PickVehicleClassByName(profile, vehicleModel);
            if (vehicleClass == null)
            {
                DebugUtils.Log(config, StringTable.VehicleClassMissingLog() + profile.RefName + StringTable.VehicleClassMissingLogClass() + vehicleModel + StringTable.VehicleFallbackLogSuffix());
                return BuildVehicleSpawns(profile, false);
            }

            if (driveBy && !vehicleClass.CanDriveBy())
            {
                DebugUtils.Log(config, StringTable.VehicleClassMissingLog() + profile.RefName + StringTable.ClassSeparator() + vehicleClass.Name + StringTable.VehicleNoDriveByLogSuffix());
                return BuildVehicleSpawns(profile, true);
            }

            // One model is drawn at random from the class, and the class seat count is clamped to
            // at least 1 before splitting.
            return CreateVehicleSpecs(vehicleClass.Models[random.Next(vehicleClass.Models.Count)], Math.Max(1, vehicleClass.Seats), actualBudget, false, 180f);
        }

        /// <summary>
        /// Only the first non-null spec is kept, and the others are dropped. Its seat count is read
        /// from the game by model hash, and 4 is used when the game reports 0 or less. Siren and
        /// spawn distance carry over from the original spec.
        /// </summary>
        private List<SpawnVehicleSpec> ExpandFirstVehicleSpec(List<SpawnVehicleSpec> specs, int pedCount)
        {
            SpawnVehicleSpec first = specs?.FirstOrDefault(s => s != null);
            if (first == null || string.IsNullOrWhiteSpace(first.Model))
            {
                return specs ?? new List<SpawnVehicleSpec>();
            }

            int modelHash = Function.Call<int>(Hash.GET_HASH_KEY, first.Model);
            int seats = Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, modelHash);
            if (seats <= 0)
            {
                seats = 4;
            }
            return CreateVehicleSpecs(first.Model, seats, pedCount, first.UseSiren, first.SpawnDistance);
        }

        /// <summary>
        /// Splits the peds into full vehicles plus at most one partly filled vehicle, so the list
        /// has 0 to 2 entries. For example, 10 peds and 4 seats give one spec of 2 vehicles with 4
        /// peds each and one spec of 1 vehicle with 2 peds. A count of 0 becomes 1 ped.
        /// </summary>
        private static List<SpawnVehicleSpec> CreateVehicleSpecs(string model, int seats, int pedCount, bool useSiren = false, float spawnDistance = 180f)
        {
            int totalPeds = Math.Max(1, pedCount);
            int perVehicle = Math.Max(1, seats);
            int fullVehicles = totalPeds / perVehicle;
            int remainder = totalPeds % perVehicle;
            var specs = new List<SpawnVehicleSpec>();
            if (fullVehicles > 0)
            {
                specs.Add(new SpawnVehicleSpec { Model = model, Count = fullVehicles, PedCount = perVehicle, UseSiren = useSiren, SpawnDistance = spawnDistance });
            }
            if (remainder > 0)
            {
                specs.Add(new SpawnVehicleSpec { Model = model, Count = 1, PedCount = remainder, UseSiren = useSiren, SpawnDistance = spawnDistance });
            }
            return specs;
        }

        /// <summary>
        /// Uses the first affiliation that is neither None nor Civil. When none qualifies,
        /// FirstOrDefault returns the default value of GangId.
        /// </summary>
        private GangId GetPlayerGang()
        {
            if (config == null || !string.Equals(config.PlayerGroupType, StringTable.GangGroupType(), StringComparison.OrdinalIgnoreCase)) return GangId.None;
            return (config.PlayerGangAffiliations ?? new List<GangId>()).FirstOrDefault(g => g != GangId.None && g != GangId.Civil);
        }

        /// <summary>
        /// The search radius is at least 20 m. Players, dead or non-human peds, protected peds,
        /// quest peds, peds with mission tasks, and peds of the player's own or an allied gang are
        /// skipped. The strict comparison keeps the first ped found among equal distances.
        /// </summary>
        private Ped FindNearestRivalPed(GangId playerGang, Vector3 playerPosition)
        {
            float searchRadius = Math.Max(20f, config.PhoneConquestProposalEnemyRadius);
            Ped closest = null;
            float closestDistance = float.MaxValue;

            foreach (Ped ped in PedQuery.FindPedsNear(playerPosition, searchRadius))
            {
                if (ped == null ||
                    !ped.Exists() ||
                    ped.IsDead ||
                    !ped.IsAlive ||
                    ped.IsPlayer ||
                    !ped.IsHuman ||
                    PedQuery.IsProtectedPed(ped) ||
                    PedQuery.IsQuestPed(ped, PedQuery.QuestPeds) ||
                    PedQuery.HasMissionTask(ped.Handle))
                {
                    continue;
                }

                GangId gang = PedQuery.IdentifyGang(config, ped);
                if (gang == GangId.None || gang == GangId.Civil || gang == playerGang || territory.AreAllied(playerGang, gang))
                {
                    continue;
                }

                float distance = ped.Position.DistanceTo(playerPosition);
                if (distance >= closestDistance)
                {
                    continue;
                }

                closestDistance = distance;
                closest = ped;
            }

            return closest;
        }

        /// <summary>
        /// Considers only spots with an id whose OwnerRefName matches the gang ref,
        /// case-insensitively, and measures to each spot's center.
        /// </summary>
        private GangSpot FindNearestRivalSpot(GangId defendingGang, Vector3 playerPosition)
        {
            GangSpot closestSpot = null;
            float closestDistance = float.MaxValue;

            foreach (GangSpot spot in GangSpotStore.GetAllSpots())
            {
                if (spot == null || string.IsNullOrWhiteSpace(spot.SpotId) || !string.Equals(spot.OwnerRefName, defendingGang.Ref, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Vector3 destination = spot.GetCenter();
                float distance = destination.DistanceTo(playerPosition);
                if (distance >= closestDistance)
                {
                    continue;
                }

                closestDistance = distance;
                closestSpot = spot;
            }

            // Returns null when the nearest owned spot lies beyond the proposal radius; a spot
            // exactly at the radius is accepted.
            if (closestSpot == null || !(closestDistance <= config.PhoneConquestProposalRivalSpotRadius))
            {
                return null;
            }

            return closestSpot;
        }

        /// <summary>
        /// When PlaceNameUtils gives a blank label, the game's zone name at the position is used
        /// instead.
        /// </summary>
        private string DescribeLocation(Vector3 position)
        {
            string zoneLabel = PlaceNameUtils.DescribeWithZone(position, StringTable.LocationFormat());
            return !string.IsNullOrWhiteSpace(zoneLabel)
                ? zoneLabel
                : Function.Call<string>(Hash.GET_NAME_OF_ZONE, position.X, position.Y, position.Z);
        }

        private string GetGangName(GangId gang)
        {
            return GangDisplay.GetName(config, gang);
        }

        /// <summary>
        /// Returns the economy product's Name when tuning knows the product and the raw product id
        /// otherwise. It returns null when the spot has no product or economy is null.
        /// </summary>
        private string GetProductName(string spotId)
        {
            string product = GetSpotProduct(spotId);
            if (string.IsNullOrWhiteSpace(product))
            {
                return null;
            }

            EconomyProduct econProduct = economy?.Tuning?.GetProduct(product);
            return econProduct == null ? product : econProduct.Name;
        }

        /// <summary>
        /// Income is clamped to zero or more, and is 0 when the product is missing or unknown to
        /// tuning.
        /// </summary>
        private int GetProductSpotIncome(string spotId)
        {
            string product = GetSpotProduct(spotId);
            if (string.IsNullOrWhiteSpace(product))
            {
                return 0;
            }

            EconomyProduct econProduct = economy?.Tuning?.GetProduct(product);
            return econProduct == null ? 0 : Math.Max(0, econProduct.SpotIncome);
        }

        private string GetSpotProduct(string spotId)
        {
            if (string.IsNullOrWhiteSpace(spotId) || economy == null)
            {
                return null;
            }
            return economy?.GetSpot(spotId)?.Product;
        }

        /// <summary>
        /// Looks first at the profile's per-language dispatch messages for this label, then at the
        /// config templates, then at a single default template. PickVariant receives a fallback
        /// text built from the label.
        /// </summary>
        private string PickDispatchSms(GangProfile profile, string purchaseLabel)
        {
            string message = LookupSmsByLanguage(profile?.SmsPhoneDispatchMessages, purchaseLabel);
            if (!string.IsNullOrWhiteSpace(message)) return message;

            string[] templates = config?.PhoneConquestDispatchSms;
            if (templates == null || templates.Length == 0)
            {
                templates = new[] { StringTable.DefaultDispatchSms() };
            }

            return DialogueQueue.PickVariant(templates, random, StringTable.DispatchSmsFallback() + purchaseLabel);
        }

        /// <summary>
        /// Uses the same order as the dispatch SMS without a random pick: the profile's messages,
        /// then the config text, then the default.
        /// </summary>
        private string PickNoTargetSms(GangProfile profile, string purchaseLabel)
        {
            string message = LookupSmsByLanguage(profile?.SmsPhoneNoTargetMessages, purchaseLabel);
            if (!string.IsNullOrWhiteSpace(message)) return message;

            if (!string.IsNullOrWhiteSpace(config?.PhoneConquestNoTargetSms))
            {
                return config.PhoneConquestNoTargetSms;
            }
            return StringTable.DefaultNoTargetSms();
        }

        /// <summary>
        /// A dead or missing leader, or no target, resets the conquest. A profile without vehicles
        /// marches on foot instead. Otherwise the leader drives a nearby car if there is one, and
        /// enough vehicles are spawned for the remaining members plus one reserved player seat. Any
        /// seating shortfall clears the convoy and falls back to marching.
        /// </summary>
        private void RunConvoy(ConquestMission mission, int gameTime)
        {
            mission.AssembleSession = null;
            Ped leader = mission.Leader;
            if (leader == null || !leader.Exists() || leader.IsDead)
            {
                ResetConquest(mission);
                return;
            }

            Vector3 pickupCenter = leader.Position;
            if (!TryFindConvoyTarget(mission, pickupCenter, out GangSpot targetSpot, out Vector3 destination))
            {
                DebugUtils.Log(config, StringTable.ConvoyLogPrefix() + mission.Event.Name + StringTable.ConvoyNoTargetLog());
                ResetConquest(mission);
                return;
            }

            // Convoy vehicles come from the mission gang's loadout; a missing profile or an empty
            // Vehicles list means a march with no convoy.
            config.GangLoadouts.TryGetValue(mission.TargetGang, out GangProfile profile);
            if (profile == null || profile.Vehicles == null || profile.Vehicles.Count == 0)
            {
                DebugUtils.Log(config, string.Format(StringTable.ConvoyNoVehiclesLog(), mission.Event.Name, mission.TargetGang));
                StartMarch(mission, gameTime);
                return;
            }

            // Only members that exist and are alive are seated; if none remain, the conquest
            // resets.
            List<Ped> members = mission.EnumeratePeds().Where(p => p != null && p.Exists() && !p.IsDead).ToList();
            if (members.Count == 0)
            {
                ResetConquest(mission);
                return;
            }

            // The encounter is aborted before the target fields are rewritten. Reason receives the
            // spot id, which lets TryFindConvoyTarget keep this target on a later run.
            AbortEncounter(mission);
            mission.Origin = destination;
            mission.Reason = targetSpot?.SpotId;
            mission.Driver = null;
            mission.RivalGang = GangId.None;
            mission.CombatTask = Slot.Step8;
            mission.Machines.Clear();
            var convoy = new ConquestVehicleConvoyContext { Destination = destination, PickupCenter = pickupCenter };
            mission.ConvoyContext = convoy;

            Ped playerPed = Game.Player.Character;
            // Forward is the flat direction from the player to the leader, and side is
            // perpendicular to it; both guide SpawnConvoyVehicle. Under 0.1 m apart, a random flat
            // direction is used.
            Vector3 forward = pickupCenter - playerPed.Position;
            forward.Z = 0f;
            if (forward.Length() < 0.1f)
            {
                forward = Vector3.RandomXY();
            }
            else
            {
                forward.Normalize();
            }
            Vector3 side = new Vector3(-forward.Y, forward.X, 0f);

            var usedSpawnPoints = new List<Vector3>();
            var waitingPeds = new List<Ped>(members);
            bool playerSeatReserved = false;
            // A nearby drivable car becomes the first slot. It is made a mission entity, unlocked
            // and reserved, the leader drives it, it holds the player seat, and it counts as
            // already arrived.
            Vehicle nearbyVehicle = FindNearestDrivableVehicle(pickupCenter);
            if (nearbyVehicle != null)
            {
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, nearbyVehicle.Handle, true, true);
                nearbyVehicle.LockStatus = VehicleLockStatus.Unlocked;
                PedQuery.ReserveVehicle(nearbyVehicle);
                var nearbySlot = new ConquestConvoyVehicleSlot
                {
                    Vehicle = nearbyVehicle,
                    Driver = leader,
                    ReservesPlayerSeat = true,
                    IsNearbyVehicle = true,
                    HasArrived = true,
                    PickupPosition = nearbyVehicle.Position
                };
                // The leader is removed from the waiting list because it drives this car;
                // SeatOccupants then fills the car while keeping 1 seat free.
                waitingPeds.RemoveAll(p => p == leader);
                SeatOccupants(nearbySlot, waitingPeds, 1);
                convoy.Slots.Add(nearbySlot);
                playerSeatReserved = true;
                CreatePickupBlip(mission, nearbySlot);
                DebugUtils.Log(config, StringTable.ConvoyNearbyVehicleLog() + nearbyVehicle.DisplayName + StringTable.TextSlot51() +
                    string.Format(StringTable.ConvoyNearbyVehicleDetailLog(), nearbyVehicle.Handle, GetVehicleSeatCount(nearbyVehicle)));
            }

            string vehicleModel = PickVehicleModel(profile, null);
            // One seat per vehicle goes to the driver, and the player counts as a rider until a
            // seat is reserved; the division rounds up. For example, 7 waiting peds and no nearby
            // car give 8 riders. A 4-seat model leaves 3 per vehicle, so (8 + 2) / 3 = 3 vehicles.
            int seatsPerVehicle = Math.Max(1, GetVehicleSeats(vehicleModel) - 1);
            int riders = waitingPeds.Count + (!playerSeatReserved ? 1 : 0);
            int vehiclesNeeded = riders <= 0 ? 0 : Math.Max(1, (riders + seatsPerVehicle - 1) / seatsPerVehicle);
            // Positions of existing slots are passed in, so pickup points are chosen away from the
            // nearby car.
            List<Vector3> occupiedPoints = convoy.Slots
                .Where(s => s.Vehicle != null && s.Vehicle.Exists())
                .Select(s => s.Vehicle.Position)
                .ToList();
            List<Vector3> pickupPoints = new List<Vector3>();
            // If pickup points cannot be found, vehiclesNeeded becomes 0 and with it maxAttempts,
            // so the spawn loop does not run. The convoy then survives only if the nearby car
            // already seated everyone.
            if (vehiclesNeeded > 0 && !FindPickupPoints(pickupCenter, vehiclesNeeded, occupiedPoints, out pickupPoints))
            {
                DebugUtils.Log(config, StringTable.ConvoyLogPrefix() + mission.Event.Name + StringTable.ConvoyNoPickupLog() +
                    string.Format(StringTable.ConvoyNoPickupDetailLog(), vehiclesNeeded));
                vehiclesNeeded = 0;
            }

            List<int> modelHashes = PedUtils.GetModelHashesForGang(config, mission.TargetGang);
            int attempts = 0;
            int spawned = 0;
            // Attempts are capped at vehicles needed times the configured attempts per vehicle, at
            // least 1 each. A failed vehicle spawn uses up an attempt.
            int attemptsPerVehicle = Math.Max(1, config.ConquestVehicleSpawnAttemptsPerVehicle);
            int maxAttempts = vehiclesNeeded * attemptsPerVehicle;
            while ((waitingPeds.Count > 0 || !playerSeatReserved) && spawned < vehiclesNeeded && attempts < maxAttempts)
            {
                Vehicle vehicle = SpawnConvoyVehicle(profile, vehicleModel, pickupCenter, forward, side, attempts, usedSpawnPoints);
                attempts++;
                if (vehicle == null)
                {
                    continue;
                }

                Ped driver = SpawnConvoyDriver(profile, modelHashes, vehicle);
                // When no driver spawns, the vehicle's handle is dropped from
                // spawnedVehicleHandles and the vehicle is deleted before the next attempt.
                if (driver == null)
                {
                    spawnedVehicleHandles.Remove(vehicle.Handle);
                    vehicle.Delete();
                    continue;
                }

                // The first spawned vehicle holds the player seat if the nearby car did not. Its
                // pickup point is taken in order by the count of vehicles spawned so far.
                var slot = new ConquestConvoyVehicleSlot
                {
                    Vehicle = vehicle,
                    Driver = driver,
                    ReservesPlayerSeat = !playerSeatReserved,
                    PickupPosition = pickupPoints[spawned]
                };
                SeatOccupants(slot, waitingPeds, slot.ReservesPlayerSeat ? 1 : 0);
                playerSeatReserved |= slot.ReservesPlayerSeat;
                convoy.Slots.Add(slot);
                // Spawned drivers join the mission members so they are tracked with the rest of
                // the crew.
                mission.Members.Add(driver);
                CreatePickupBlip(mission, slot);
                spawned++;
            }

            // Failure means no slots, no reserved player seat or any unseated member. The convoy
            // is cleared, a fallback SMS is sent, IsDone is reset and the mission marches from the
            // current game time.
            if (convoy.Slots.Count == 0 || !playerSeatReserved || waitingPeds.Count > 0)
            {
                DebugUtils.Log(config, StringTable.ConvoyLogPrefix() + mission.Event.Name + StringTable.ConvoyIncompleteLog() +
                    string.Format(StringTable.ConvoyIncompleteSeatedLog(), members.Count - waitingPeds.Count, members.Count) +
                    string.Format(StringTable.ConvoyIncompleteSlotsLog(), convoy.Slots.Count, vehiclesNeeded, attempts, maxAttempts) +
                    StringTable.ConvoyIncompleteLogSuffix());
                ClearConvoy(mission, convoy);
                SendFallbackSms(mission);
                mission.IsDone = false;
                StartMarch(mission, gameTime);
                return;
            }

            // The pickup deadline is at least 15 seconds after the current game time, even if the
            // configured timeout is shorter.
            convoy.PickupDeadline = Game.GameTime + Math.Max(15000, config.ConquestVehiclePickupTimeoutMs);
            CreateWaitMachines(mission, convoy, members, leader);
            // Only slots marked HasArrived begin boarding now; in this method, only the nearby-car
            // slot sets that flag.
            foreach (ConquestConvoyVehicleSlot slot in convoy.Slots)
            {
                if (slot.HasArrived)
                {
                    BeginBoarding(convoy, slot, Game.GameTime);
                }
            }
            DebugUtils.Log(config, string.Format(StringTable.ConvoyStartedLog(), mission.Event.Name, convoy.Slots.Count) +
                string.Format(StringTable.ConvoyStartedDetailLog(), members.Count, destination));
        }

        /// <summary>
        /// Keeps the mission's current Reason spot while it still exists and its owner is neither
        /// None, the mission gang nor an ally. Otherwise it asks territory for the nearest rival
        /// conquest spot, using the mission's GangTags, and fails if that spot id does not resolve
        /// in GangSpotStore.
        /// </summary>
        private bool TryFindConvoyTarget(ConquestMission mission, Vector3 fromPosition, out GangSpot targetSpot, out Vector3 destination)
        {
            targetSpot = null;
            destination = Vector3.Zero;
            if (territory == null || mission == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(mission.Reason))
            {
                GangSpot currentSpot = GangSpotStore.GetSpot(mission.Reason);
                if (currentSpot != null)
                {
                    GangId owner = territory.GetSpotOwner(currentSpot.SpotId);
                    if (owner != GangId.None && owner != mission.TargetGang && !territory.AreAllied(mission.TargetGang, owner))
                    {
                        targetSpot = currentSpot;
                        destination = currentSpot.GetCenter();
                        DebugUtils.Log(config, StringTable.ConvoyLogPrefix() + mission.Event.Name + StringTable.ConvoyKeepTargetLog() +
                            string.Format(StringTable.ConvoyKeepTargetDetailLog(), currentSpot.SpotId, fromPosition.DistanceTo(destination)));
                        return true;
                    }
                }
            }

            if (!territory.TryGetNearestRivalConquestSpot(mission.TargetGang, fromPosition, mission.GangTags, out destination, out GangId _, out string targetSpotId))
            {
                return false;
            }

            targetSpot = GangSpotStore.GetSpot(targetSpotId);
            return targetSpot != null;
        }

        /// <summary>
        /// Returns true only when the driver is alive inside the slot's own vehicle and at least
        /// 2000 ms have passed since the last recorded drive command; only then is the time
        /// recorded. A driver outside the vehicle is ordered to the driver seat, with a 10000 ms
        /// timeout and speed 1, when task 160 is not active, and the method returns false.
        /// </summary>
        private bool TryDriveConvoyVehicle(ConquestConvoyVehicleSlot slot, int gameTime)
        {
            if (slot?.Driver == null || !slot.Driver.Exists() || slot.Driver.IsDead)
            {
                return false;
            }

            if (slot.Vehicle == null || !slot.Vehicle.Exists())
            {
                return false;
            }

            // Because the time is recorded only on success, after the first 2000 ms this guard
            // does not throttle repeated seating orders.
            if (gameTime - slot.LastDriveCommandTime < 2000)
            {
                return false;
            }

            bool inOwnVehicle = slot.Driver.IsInVehicle() && slot.Driver.CurrentVehicle?.Handle == slot.Vehicle.Handle;
            if (!inOwnVehicle)
            {
                if (!Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, slot.Driver.Handle, 160))
                {
                    PedVehicleActions.SeatPedInVehicle(slot.Driver, slot.Vehicle, VehicleSeat.Driver, 10000, 1f);
                }
                return false;
            }

            slot.LastDriveCommandTime = gameTime;
            return true;
        }
    }
}
