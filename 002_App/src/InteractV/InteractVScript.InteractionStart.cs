/*
 * Decides whether two leader peds may start a scripted interaction, and if so builds it and starts
 * it. StartInteraction runs a chain of refusal checks, resolves a scene, fills an Interaction,
 * recruits vehicle passengers as allies, starts a SceneExecutor and records cooldowns.
 * TryBeginInteraction and CheckCopWeaponOffence reach StartInteraction through
 * TryStartInteraction, which applies a cap on parallel arrests first. Shared state includes
 * PedQuery.ActiveInteractions, the cooldown dictionaries and the arrest controller that RunPedScan
 * creates lazily and ShutdownPedScanner disposes.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using InteractV.Helpers;
using GTA;
using GTA.Native;
using GTA.UI;
using System.Windows.Forms;
using InteractV.Runtime;
using InteractV.Models;
using InteractV.Enums;
using System.Xml.Linq;
using Control = GTA.Control;
using NAudio.Wave;
using App.Reporting;
using Localization;
using Support;

namespace InteractV
{
    public partial class InteractVScript : Script
	{
/// <summary>
/// Returns null at the first failed check and logs the reason. Every check runs before any
/// Interaction is created, so a refused request leaves no blips, tags, allies or cooldowns behind.
/// </summary>
private Interaction StartInteraction(Ped leaderA, Ped leaderB, GangId gangA, GangId gangB, InteractionDefinition definition)
        {
            InteractionDefinition rule = definition;
            // A rule with AllowDeadLeaderB only needs leaderB to exist; otherwise leaderB must
            // pass IsPedUsable just like leaderA.
            bool allowDeadLeaderB = rule != null && rule.AllowDeadLeaderB;
            bool leaderBValid = allowDeadLeaderB ? leaderB != null && leaderB.Exists() : IsPedUsable(leaderB);
            if (!IsPedUsable(leaderA) || !leaderBValid)
            {
                DebugUtils.Log(config, string.Format(StringTable.TextSlot1477(), rule?.Name, leaderA?.Handle, leaderB?.Handle, allowDeadLeaderB));
                return null;
            }
            // Only the rule named by TextSlot1038 is refused for busy leaders. The same name later
            // triggers ambientDirector2.DispatchInteraction.
            if (string.Equals(rule?.Name, StringTable.TextSlot1038(), StringComparison.OrdinalIgnoreCase))
            {
                if (PedQuery.IsPedBusy(leaderA) || PedQuery.IsPedBusy(leaderB))
                {
                    DebugUtils.Log(config, StringTable.TextSlot1478() + string.Format(StringTable.TextSlot1479(), leaderA?.Handle, PedQuery.IsPedBusy(leaderA)) + string.Format(StringTable.TextSlot1480(), leaderB?.Handle, PedQuery.IsPedBusy(leaderB)));
                    return null;
                }
            }
            // While the ambient director reports active, no player squad member may be a leader in
            // any rule.
            if (ambientDirector2?.IsActive2() ?? false)
            {
                if (PedQuery.IsPlayerSquadMember(leaderA) || PedQuery.IsPlayerSquadMember(leaderB))
                {
                    DebugUtils.Log(config, StringTable.TextSlot1481() + rule?.Name + StringTable.TextSlot1482() + string.Format(StringTable.TextSlot1483(), leaderA?.Handle, leaderB?.Handle));
                    return null;
                }
            }
            // When the player is one of the leaders, the player's own ped must not already be in
            // an active interaction.
            if ((leaderA != null && leaderA.IsPlayer) || (leaderB != null && leaderB.IsPlayer))
            {
                if (PedQuery.IsInAnyInteraction(Game.Player.Character, PedQuery.ActiveInteractions))
                {
                    DebugUtils.Log(config, StringTable.TextSlot1484() + definition?.Name + StringTable.TextSlot1485());
                    return null;
                }
            }
            GangProfile gangProfileA = PedQuery.GetGangProfile(config, leaderA);
            GangProfile gangProfileB = PedQuery.GetGangProfile(config, leaderB);
            // A missing profile counts as not matching the TextSlot851 group type. Two leaders
            // that both match are refused.
            bool leaderAIsLaw = gangProfileA != null && string.Equals(gangProfileA.GroupType, StringTable.TextSlot851(), StringComparison.OrdinalIgnoreCase);
            bool leaderBIsLaw = gangProfileB != null && string.Equals(gangProfileB.GroupType, StringTable.TextSlot851(), StringComparison.OrdinalIgnoreCase);
            if (leaderAIsLaw & leaderBIsLaw)
            {
                DebugUtils.Log(config, string.Format(StringTable.TextSlot1486(), gangA, gangB));
                return null;
            }
            // Both parts must hold: the rule name ends with TextSlot1487 and the scenario file
            // name starts with TextSlot1488. Only such scenes refuse leaders who are already in
            // another interaction.
            bool exclusiveScene = rule != null
                && (rule.Name?.EndsWith(StringTable.TextSlot1487(), StringComparison.OrdinalIgnoreCase) ?? false)
                && Path.GetFileNameWithoutExtension(rule.ScenarioFile).StartsWith(StringTable.TextSlot1488(), StringComparison.OrdinalIgnoreCase);
            if (exclusiveScene)
            {
                if (PedQuery.IsInAnyInteraction(leaderA, PedQuery.ActiveInteractions) || PedQuery.IsInAnyInteraction(leaderB, PedQuery.ActiveInteractions))
                {
                    DebugUtils.Log(config, StringTable.TextSlot1489() + rule.Name + StringTable.TextSlot1490() + string.Format(StringTable.TextSlot1491(), leaderA?.Handle, leaderB?.Handle));
                    return null;
                }
            }
            // A TextSlot851-type leaderA facing a leaderB who sits in a vehicle cannot start any
            // rule that IsCombatInteractionName accepts.
            if (leaderAIsLaw && leaderB != null && leaderB.Exists() && leaderB.IsInVehicle())
            {
                if (IsCombatInteractionName(rule?.Name))
                {
                    DebugUtils.Log(config, StringTable.TextSlot1492() + rule?.Name + StringTable.TextSlot51() + string.Format(StringTable.TextSlot1493(), leaderA?.Handle, leaderB.Handle, leaderB.CurrentVehicle?.Handle));
                    return null;
                }
            }
            if (rule.RequireOnFoot)
            {
                if (leaderA.IsInVehicle() || leaderB.IsInVehicle())
                {
                    DebugUtils.Log(config, StringTable.TextSlot1494() + rule.Name + StringTable.TextSlot1495());
                    return null;
                }
            }
            if (rule.RequireLos)
            {
                // Line of sight is tested in both directions, and either direction failing refuses
                // the rule.
                bool aSeesB = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, leaderA.Handle, leaderB.Handle, 17);
                bool bSeesA = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, leaderB.Handle, leaderA.Handle, 17);
                if (!aSeesB || !bSeesA)
                {
                    DebugUtils.Log(config, StringTable.TextSlot1496() + rule.Name + StringTable.TextSlot1497());
                    return null;
                }
            }
            string sceneSource;
            // sceneSource is only used in the start log below. A null scene refuses the rule.
            SceneDefinition scene = ResolveScene(rule, out sceneSource);
            if (scene == null)
            {
                string scenarioFile = rule?.ScenarioFile ?? string.Empty;
                DebugUtils.Log(config, StringTable.TextSlot1498() + Path.GetFileNameWithoutExtension(scenarioFile) + StringTable.TextSlot1499() + rule?.Name + StringTable.TextSlot1500() + scenarioFile + StringTable.TextSlot1501());
                return null;
            }
            // From here on the interaction is committed and no path returns null.
            Interaction interaction = new Interaction();
            interaction.InteractionStartTime = Game.GameTime;
            // Distance and start position are snapshots taken at start time. StartPosition is
            // leaderB's position, not the midpoint.
            interaction.InitialLeaderDistance = leaderA.Position.DistanceTo(leaderB.Position);
            interaction.StartPosition = leaderB.Position;
            interaction.LeaderA = leaderA;
            interaction.LeaderB = leaderB;
            interaction.GangA = gangA;
            interaction.GangB = gangB;
            GangProfile combatProfileA = PedQuery.GetGangProfile(config, leaderA);
            GangProfile combatProfileB = PedQuery.GetGangProfile(config, leaderB);
            // Combat attributes depend on GroupType: TextSlot851 gets the law attributes,
            // TextSlot711 gets the gang attributes, and any other type gets neither.
            // ApplyCombatStats still runs for both leaders, even when a profile is null.
            if (combatProfileA != null && string.Equals(combatProfileA.GroupType, StringTable.TextSlot851(), StringComparison.OrdinalIgnoreCase))
            {
                PedUtils.ApplyLawCombatAttributes(leaderA);
            }
            else if (combatProfileA != null && string.Equals(combatProfileA.GroupType, StringTable.TextSlot711(), StringComparison.OrdinalIgnoreCase))
            {
                ApplyGangCombatAttributes(leaderA);
            }
            if (combatProfileB != null && string.Equals(combatProfileB.GroupType, StringTable.TextSlot851(), StringComparison.OrdinalIgnoreCase))
            {
                PedUtils.ApplyLawCombatAttributes(leaderB);
            }
            else if (combatProfileB != null && string.Equals(combatProfileB.GroupType, StringTable.TextSlot711(), StringComparison.OrdinalIgnoreCase))
            {
                ApplyGangCombatAttributes(leaderB);
            }
            PedUtils.ApplyCombatStats(leaderA, combatProfileA);
            PedUtils.ApplyCombatStats(leaderB, combatProfileB);
            interaction.InteractionName = rule.Name;
            interaction.RuleDef = rule;
            if (string.Equals(rule.Name, StringTable.TextSlot1096(), StringComparison.OrdinalIgnoreCase) || string.Equals(rule.Name, StringTable.TextSlot1502(), StringComparison.OrdinalIgnoreCase))
            {
                string groupTypeB = combatProfileB?.GroupType ?? StringTable.TextSlot959();
                string gangBText = gangB.ToString();
                DebugUtils.Log(config, string.Format(StringTable.TextSlot1503(), rule.Name, leaderA.Handle, leaderB.Handle, groupTypeB, gangBText));
            }
            interaction.IsTerritoryEvent = gangRegistry.IsOffensivePed(leaderA.Handle) || gangRegistry.IsOffensivePed(leaderB.Handle);
            interaction.PosA = interaction.LeaderA.Position;
            interaction.PosB = interaction.LeaderB.Position;
            interaction.ScenA = Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, leaderA.Handle);
            interaction.ScenB = Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, leaderB.Handle);
            // Original vehicle and seat are stored before allies are recruited, so the values
            // reflect each leader's seating at start.
            if (leaderA.IsInVehicle())
            {
                interaction.LeaderAOriginalVehicle = leaderA.CurrentVehicle;
                interaction.LeaderAOriginalSeat = leaderA.SeatIndex;
            }
            if (leaderB.IsInVehicle())
            {
                interaction.LeaderBOriginalVehicle = leaderB.CurrentVehicle;
                interaction.LeaderBOriginalSeat = leaderB.SeatIndex;
            }
            // Allies are recruited only from the leader's own vehicle, and never for the rule
            // named TextSlot1297.
            if (!string.Equals(rule.Name, StringTable.TextSlot1297(), StringComparison.OrdinalIgnoreCase))
            {
                RecruitNearbyAllies(interaction, interaction.LeaderA, interaction.AlliesA, interaction.GangA);
                RecruitNearbyAllies(interaction, interaction.LeaderB, interaction.AlliesB, interaction.GangB);
            }
            if (interaction.LeaderB.IsInVehicle())
            {
                // TransportVehicle is always leaderB's vehicle, even when leaderA is also in one.
                interaction.TransportVehicle = interaction.LeaderB.CurrentVehicle;
            }
            if (interaction.LeaderA != null && interaction.LeaderA.Exists() && interaction.LeaderA.IsInVehicle())
            {
                Vehicle leaderVehicle = interaction.LeaderA.CurrentVehicle;
                // CopEntryVehicle is set only when leaderA drives a live vehicle and the game
                // reports ped type 6. The vehicle is then marked as a mission entity.
                if (leaderVehicle != null && leaderVehicle.Exists() && !leaderVehicle.IsDead && interaction.LeaderA.SeatIndex == VehicleSeat.Driver && Function.Call<int>(Hash.GET_PED_TYPE, interaction.LeaderA.Handle) == 6)
                {
                    interaction.CopEntryVehicle = leaderVehicle;
                    Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, leaderVehicle.Handle, true, true);
                }
            }
            interaction.UseXmlScenario = true;
            interaction.ScenarioName = scene.Name;
            // Each interaction gets its own SceneExecutor. The scene addresses the two leaders by
            // the role keys TextSlot915 and TextSlot916.
            interaction.SceneExecutor = new SceneExecutor(config);
            Dictionary<string, Ped> actors = new Dictionary<string, Ped>();
            actors[StringTable.TextSlot915()] = interaction.LeaderA;
            actors[StringTable.TextSlot916()] = interaction.LeaderB;
            interaction.SceneExecutor.Start(scene, actors, interaction);
            DebugUtils.Log(config, StringTable.TextSlot1504() + scene.Name + StringTable.TextSlot1505() + rule.Name + StringTable.TextSlot1506() + sceneSource + StringTable.TextSlot7());
            // The two blip options are independent, so an interaction can carry zero, one or two
            // blips, both placed at leaderA's start position.
            if (config.ShowInteractionBlips)
            {
                interaction.EventBlip = World.CreateBlip(interaction.LeaderA.Position);
                interaction.EventBlip.Sprite = BlipSprite.Standard;
                interaction.EventBlip.Color = BlipColor.Blue;
                interaction.EventBlip.Scale = 0.65f;
                interaction.EventBlip.IsFlashing = true;
                Function.Call(Hash.SET_BLIP_AS_SHORT_RANGE, interaction.EventBlip.Handle, true);
            }
            if (config.ShowGameplayBlips)
            {
                interaction.Blip = World.CreateBlip(interaction.LeaderA.Position);
                interaction.Blip.Color = BlipColor.White;
                interaction.Blip.Scale = 0.7f;
            }
            // Only non-player leaders are tagged.
            if (interaction.LeaderA != null && interaction.LeaderA.Exists() && !interaction.LeaderA.IsPlayer)
            {
                PedQuery.TagPed(interaction.LeaderA, StringTable.TextSlot1507());
            }
            if (interaction.LeaderB != null && interaction.LeaderB.Exists() && !interaction.LeaderB.IsPlayer)
            {
                PedQuery.TagPed(interaction.LeaderB, StringTable.TextSlot1508());
            }
            // The interaction joins ActiveInteractions only after setup. Until then,
            // IsInAnyInteraction checks do not count these leaders.
            PedQuery.ActiveInteractions.Add(interaction);
            RecordAggressionCooldowns(interaction.LeaderA, interaction.LeaderB);
            if (string.Equals(interaction.InteractionName, StringTable.TextSlot1038(), StringComparison.OrdinalIgnoreCase))
            {
                ambientDirector2?.DispatchInteraction(interaction);
            }
            gangRegistry.ReinforceLeaders(interaction);
            if (config != null && config.EnableLogs)
            {
                string labelA = interaction.GetPedLabel(interaction.LeaderA.Handle);
                string labelB = interaction.GetPedLabel(interaction.LeaderB.Handle);
                // The zone name falls back to TextSlot815 when the native returns null.
                string zoneName = Function.Call<string>(Hash.GET_NAME_OF_ZONE, interaction.LeaderA.Position.X, interaction.LeaderA.Position.Y, interaction.LeaderA.Position.Z) ?? StringTable.TextSlot815();
                DebugUtils.FileLog(config, StringTable.TextSlot1509());
                DebugUtils.FileLog(config, StringTable.TextSlot1510() + interaction.InteractionName);
                DebugUtils.FileLog(config, StringTable.TextSlot1511() + labelA + StringTable.TextSlot1512() + labelB);
                DebugUtils.FileLog(config, string.Format(StringTable.TextSlot1513(), zoneName, interaction.InitialLeaderDistance, interaction.ScenarioName));
                DebugUtils.FileLog(config, StringTable.TextSlot1509());
            }
            // Both leaders share the same beef timestamp, and the rule name gets its own timestamp
            // in cooldowns.
            beefCooldowns[interaction.LeaderA.Handle] = Game.GameTime;
            beefCooldowns[interaction.LeaderB.Handle] = Game.GameTime;
            cooldowns[rule.Name] = Game.GameTime;
            // Stores at least 60000 for leaderA: a Cooldown of 30000 stores 60000, and a Cooldown
            // of 90000 stores 90000.
            cooldownEnds[interaction.LeaderA.Handle] = Math.Max(60000, rule.Cooldown);
            return interaction;
        }

/// <summary>
/// Case-insensitive match against four table names. A null name fails each comparison unless a
/// table entry is also null.
/// </summary>
private static bool IsCombatInteractionName(string interactionName)
        {
            return string.Equals(interactionName, StringTable.TextSlot1297(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(interactionName, StringTable.TextSlot1096(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(interactionName, StringTable.TextSlot1514(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(interactionName, StringTable.TextSlot1460(), StringComparison.OrdinalIgnoreCase);
        }

/// <summary>
/// Adds same-gang passengers of the leader's vehicle to the given ally list. It does nothing when
/// the leader is on foot or the vehicle is gone.
/// </summary>
private void RecruitNearbyAllies(Interaction interaction, Ped leader, List<Ally> allies, GangId gang) {
    if (interaction == null || leader == null || !leader.Exists() || !leader.IsInVehicle() || allies == null) {
        return;
    }
    Vehicle vehicle = leader.CurrentVehicle;
    if (vehicle == null || !vehicle.Exists()) {
        return;
    }
    // The seat count includes the driver, so a count of 1 or less leaves no passenger seats to
    // scan.
    int seatCount = Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, vehicle.Model.Hash);
    if (seatCount <= 1) {
        return;
    }
    int added = 0;
    // Seats are indexed from -1 (driver). With seatCount 4 the loop visits -1, 0, 1 and 2, which
    // is four seats.
    for (int seatIndex = -1; seatIndex < seatCount - 1; seatIndex++) {
        VehicleSeat seat = (VehicleSeat)seatIndex;
        Ped occupant = vehicle.GetPedOnSeat(seat);
        // Dead occupants, the player, this leader and the other interaction leader are skipped, so
        // leaders never become each other's allies.
        if (occupant == null || !occupant.Exists() || occupant.IsDead || occupant.IsPlayer || occupant.Handle == leader.Handle) {
            continue;
        }
        if (ReferenceEquals(interaction.LeaderA, null) == false && interaction.LeaderA.Exists() && occupant.Handle == interaction.LeaderA.Handle) {
            continue;
        }
        if (ReferenceEquals(interaction.LeaderB, null) == false && interaction.LeaderB.Exists() && occupant.Handle == interaction.LeaderB.Handle) {
            continue;
        }
        // Only occupants whose GangId equals the leader's gang join.
        if (PedQuery.GetGangId(config, occupant) != gang) {
            continue;
        }
        // Matches on handle to avoid adding a ped that is already in the list.
        if (allies.Any(ally => ally != null && ally.Ped != null && ally.Ped.Exists() && ally.Ped.Handle == occupant.Handle)) {
            continue;
        }
        bool isSquadMember = PedQuery.IsPlayerSquadMember(occupant);
        // Squad members are flagged both as squad origin and as staying in the vehicle. Every
        // recruit keeps its vehicle and seat.
        Ally newAlly = new Ally(occupant) { IsSquadOrigin = isSquadMember, StayInVehicle = isSquadMember };
        newAlly.Vehicle = vehicle;
        newAlly.OriginalSeat = seat;
        PedQuery.TagPed(occupant, StringTable.TextSlot1515());
        allies.Add(newAlly);
        added++;
    }
    if (added > 0) {
        DebugUtils.Log(config, string.Format(StringTable.TextSlot1516(), added, gang, vehicle.Handle));
    }
}

/// <summary>
/// Applies the parallel-arrest cap, then delegates to StartInteraction and logs success or failure.
/// </summary>
private Interaction TryStartInteraction(Ped leaderA, Ped leaderB, GangId gangA, GangId gangB, InteractionDefinition definition) {
    // The cap applies only to the TextSlot1297 rule when it counts toward the cap. It counts
    // active interactions flagged IsGangArrestActive, so with a maximum of 2 a third request is
    // refused.
    if (definition.CountsTowardCap && string.Equals(definition.Name, StringTable.TextSlot1297(), StringComparison.OrdinalIgnoreCase)) {
        int activeArrests = PedQuery.ActiveInteractions.Count(active => active != null && active.IsGangArrestActive);
        if (activeArrests >= config.MaxParallelCombatArrests) {
            DebugUtils.Log(config, string.Format(StringTable.TextSlot1517(), definition?.Name, activeArrests, config.MaxParallelCombatArrests));
            return null;
        }
    }
    Interaction interaction = StartInteraction(leaderA, leaderB, gangA, gangB, definition);
    DebugUtils.Log(config, interaction != null ? StringTable.TextSlot1519() + definition?.Name + StringTable.TextSlot748() : StringTable.TextSlot1518() + definition?.Name + StringTable.TextSlot748());
    return interaction;
}

/// <summary>
/// Builds the log text that TryBeginInteraction shows when the interaction cap is hit.
/// </summary>
private static string BuildInteractionNamesText() {
    // Keeps capped interactions with no player leader, removes duplicate names ignoring case, and
    // sorts them. An empty result becomes TextSlot1520.
    IEnumerable<string> names = PedQuery.ActiveInteractions
 .Where(active => active != null && active.RuleDef != null && active.RuleDef.CountsTowardCap)
 .Where(active => !(active.LeaderA != null && active.LeaderA.IsPlayer) && !(active.LeaderB != null && active.LeaderB.IsPlayer))
 .Select(active => active.InteractionName)
 .Distinct(StringComparer.OrdinalIgnoreCase)
 .OrderBy(name => name, StringComparer.OrdinalIgnoreCase);
    string text = string.Join(StringTable.TextSlot137(), names);
    return !string.IsNullOrEmpty(text) ? text : StringTable.TextSlot1520();
}

/// <summary>
/// Returns true only when an interaction of the TextSlot1523 rule actually started.
/// </summary>
private bool TryBeginInteraction(Ped leaderA, Ped leaderB, GangId gangA, GangId gangB)
        {
            if (leaderA == null || !leaderA.Exists() || leaderB == null || !leaderB.Exists()) return false;
            if (ambientDirector2?.IsActive2() ?? false)
            {
                DebugUtils.LogState(config, StringTable.TextSlot1521(), StringTable.TextSlot1522());
                return false;
            }
            // At most one TextSlot1523 interaction runs at a time.
            if (PedQuery.CountInteractions(StringTable.TextSlot1523()) >= 1)
            {
                DebugUtils.LogState(config, StringTable.TextSlot1524(), StringTable.TextSlot1525());
                return false;
            }
            // The general cap compares CountActiveInteractions(false) with MaxInteractions. The
            // log lists the running names from BuildInteractionNamesText.
            if (PedQuery.CountActiveInteractions(false) >= config.MaxInteractions)
            {
                DebugUtils.LogState(config, StringTable.TextSlot1526(), StringTable.TextSlot1527() + BuildInteractionNamesText() + StringTable.TextSlot816());
                return false;
            }
            // Either leader already in an interaction refuses silently, without a log.
            if (PedQuery.IsInAnyInteraction(leaderA, PedQuery.ActiveInteractions)) return false;
            if (PedQuery.IsInAnyInteraction(leaderB, PedQuery.ActiveInteractions)) return false;
            // The definition is built fresh on each call instead of loaded: Max 1, no cooldown,
            // EarlyCancelDistance 999, and one cancel condition whose parameters name the
            // TextSlot851 group type.
            InteractionDefinition definition = new InteractionDefinition
            {
                Name = StringTable.TextSlot1523(),
                ScenarioFile = StringTable.TextSlot1528(),
                Max = 1,
                Cooldown = 0,
                EarlyCancelDistance = 999f,
                CountsTowardCap = true,
                CancelConditions = new List<ConditionDef>
                {
                    new ConditionDef
                    {
                        Type = StringTable.TextSlot1256(),
                        Params = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            [StringTable.TextSlot1034()] = StringTable.TextSlot851(),
                            [StringTable.TextSlot1033()] = StringTable.TextSlot1529()
                        }
                    }
                }
            };
            return TryStartInteraction(leaderA, leaderB, gangA, gangB, definition) != null;
        }

/// <summary>
/// A ped counts as usable only when it exists, is not dead, has health above 0, and the game does
/// not report it as dead or dying.
/// </summary>
internal static bool IsPedUsable(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || ped.Health <= 0)
            {
                return false;
            }
            // The native also catches peds that are dying but still have health left.
            if (Function.Call<bool>(Hash.IS_PED_DEAD_OR_DYING, ped.Handle, true))
            {
                return false;
            }
            return true;
        }

/// <summary>
/// Unarmed and the listed harmless items never count. Any other weapon counts only while the ped is
/// meleeing, shooting, fleeing or in combat.
/// </summary>
private static bool IsArmedThreat(WeaponHash weapon, Ped ped)
        {
            if (weapon == WeaponHash.Unarmed) return false;
            switch (weapon)
            {
                case WeaponHash.FireExtinguisher:
                case WeaponHash.GolfClub:
                case WeaponHash.Flashlight:
                case WeaponHash.PoolCue:
                case WeaponHash.Parachute:
                    return false;
            }
            return Function.Call<bool>(Hash.IS_PED_IN_MELEE_COMBAT, ped.Handle)
                || Function.Call<bool>(Hash.IS_PED_SHOOTING, ped.Handle)
                || Function.Call<bool>(Hash.IS_PED_FLEEING, ped.Handle)
                || Function.Call<bool>(Hash.IS_PED_IN_COMBAT, ped.Handle, 0);
        }

/// <summary>
/// Looks for one armed, active non-law ped near the player and starts the TextSlot1297 rule with
/// the nearest qualifying cop. The feature flag and the rule definition must both be present.
/// </summary>
private void CheckCopWeaponOffence() {
    if (config == null || !config.CopWeaponOffence) {
        return;
    }
    InteractionDefinition definition = FindInteractionDefinition(StringTable.TextSlot1297());
    if (definition == null) {
        return;
    }
    Ped player = Game.Player.Character;
    if (player == null || !player.Exists()) {
        return;
    }
    Ped[] nearbyPeds = PedQuery.GetNearbyPeds(player.Position, config.PedScanRadius);
    if (nearbyPeds == null) {
        return;
    }
    for (int i = 0; i < nearbyPeds.Length; i++) {
        Ped suspect = nearbyPeds[i];
        // Suspects must be alive, human, non-player and on foot.
        if (suspect == null || !suspect.Exists() || suspect.IsDead || suspect.IsPlayer || !Function.Call<bool>(Hash.IS_PED_HUMAN, suspect.Handle) || suspect.IsInVehicle()) {
            continue;
        }
        GangId suspectGang = PedQuery.GetGangId(config, suspect);
        if (suspectGang == GangId.Cop) {
            continue;
        }
        GangProfile suspectProfile = PedQuery.GetGangProfile(config, suspect);
        if (suspectProfile != null && string.Equals(suspectProfile.GroupType, StringTable.TextSlot851(), StringComparison.OrdinalIgnoreCase)) {
            continue;
        }
        // Peds already in the squad, in an interaction, in an encounter, being arrested or holding
        // a behaviour entry are left alone.
        if (PedQuery.IsPlayerSquadMember(suspect) || PedQuery.IsInAnyInteraction(suspect, PedQuery.ActiveInteractions) || gangRegistry.IsPedInEncounter(suspect) || IsAlreadyArresting(suspect) || pedBehaviors.ContainsKey(suspect.Handle)) {
            continue;
        }
        int lastCheck;
        // The per-suspect wait reuses the rule's Cooldown: with Cooldown 20000, a suspect checked
        // 15000 ms ago is skipped.
        if (copCheckTimes.TryGetValue(suspect.Handle, out lastCheck) && Game.GameTime - lastCheck < definition.Cooldown) {
            continue;
        }
        WeaponHash weapon = (WeaponHash)Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, suspect.Handle);
        if (!IsArmedThreat(weapon, suspect)) {
            continue;
        }
        // The cop must be within 30 units of the suspect.
        Ped cop = FindNearestCop(suspect, nearbyPeds, 30f, true);
        if (cop == null) {
            continue;
        }
        float heightDifference = Math.Abs(suspect.Position.Z - cop.Position.Z);
        // A height gap over 3 units, such as a cop at Z 10 and a suspect at Z 14.5, is skipped as
        // a likely different floor.
        if (heightDifference > 3f) {
            DebugUtils.Log(config, string.Format(StringTable.TextSlot1530(), suspect.Handle, suspectGang) + string.Format(StringTable.TextSlot1531(), heightDifference, cop.Position.Z, suspect.Position.Z));
            continue;
        }
        // The suspect's check time is stored even if the start was refused, so it waits a full
        // cooldown. The break limits each call to one attempt.
        TryStartInteraction(cop, suspect, GangId.Cop, suspectGang, definition);
        copCheckTimes[suspect.Handle] = Game.GameTime;
        DebugUtils.Log(config, string.Format(StringTable.TextSlot1532(), cop.Handle, suspect.Handle, suspectGang) + string.Format(StringTable.TextSlot1533(), weapon) + string.Format(StringTable.TextSlot1534(), cop.Position.Z, suspect.Position.Z));
        break;
    }
}

/// <summary>
/// Runs one arrest-controller tick and returns its result. The controller is created on the first
/// call and kept until ShutdownPedScanner.
/// </summary>
private bool RunPedScan() {
    if (config == null) {
        return false;
    }
    if (arrestController == null) {
        arrestController = new ArrestController(config);
    }
    // The filter predicate is set before Tick, so peds the controller reports as engaged are
    // filtered during this tick.
    PedFilter.SetPredicate(arrestController.IsPedEngaged);
    bool handled = arrestController.Tick();
    // The session flag is published after Tick, so other code sees the state this tick produced.
    PedQuery.IsArrestSessionActive = arrestController.IsActive();
    ArrestController.TickCombatMonitor(config);
    return handled;
}

/// <summary>
/// Reverses RunPedScan's setup: disposes the controller, clears the predicate and the session flag,
/// so the next RunPedScan builds a new controller.
/// </summary>
private void ShutdownPedScanner() {
    arrestController?.Dispose();
    arrestController = null;
    PedFilter.SetPredicate(null);
    PedQuery.IsArrestSessionActive = false;
}
    }
}
