/*
 * Tracks gang conquest encounters: the missions in progress, the vehicles the registry spawned,
 * and sets of peds marked offensive or allied. It also runs the per-frame Tick that advances and
 * retires those missions. The constructor hands each helper controller delegates that point back
 * into this registry, so helpers call in here instead of holding the registry. Tick runs a fixed
 * order each frame: economy approval, pruning, a throttled vehicle sweep and corpse release,
 * mission state updates, time-gated spawning, then a backward pass over activeEvents. That pass
 * removes missions in state Step8Alt after releasing their vehicles and recording a cooldown.
 * CleanupArea, ResetAll and the sweeps delete or release entities only when no active mission or
 * interaction still references them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Economy;
using InteractV.UI;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class GangRegistry
    {
        /// <summary>
        /// Missions this registry is running. The same list instance is passed into GangSpawner and
        /// GangOperationManager, so they add and remove missions in this list too. Tick walks it
        /// from the end so that RemoveAt(i) does not skip the next mission.
        /// </summary>
        private readonly List<ConquestMission> activeEvents = new List<ConquestMission>();

        /// <summary>
        /// Event name mapped to the game time, in ms, at which its cooldown ends. Tick writes now +
        /// Cooldown when a mission retires. The same dictionary is shared with FlyoverSpawner.
        /// </summary>
        private readonly Dictionary<string, int> cooldownUntil = new Dictionary<string, int>();

        private readonly Dictionary<string, int> lastRunTimes = new Dictionary<string, int>();

        /// <summary>
        /// Handles of peds that belonged to missions whose event is Offensive. Tick adds to it
        /// every frame and prunes it only once it holds more than 200 entries.
        /// </summary>
        private readonly HashSet<int> offensivePeds = new HashSet<int>();

        /// <summary>
        /// Handles of vehicles this registry tracks for cleanup. Each method that drains it first
        /// collects handles into a separate list and removes them after the loop, because removing
        /// from a HashSet during foreach throws.
        /// </summary>
        private readonly HashSet<int> spawnedVehicleHandles = new HashSet<int>();

        private readonly List<(Ped Ped, Vehicle Vehicle, VehicleSeat Seat)> leavingVehiclePeds = new List<(Ped, Vehicle, VehicleSeat)>();

        private readonly List<(Ped Ped, int Time)> deadPeds = new List<(Ped, int)>();

        /// <summary>
        /// IsPedAllied matches against this list by ped handle only; the Time element plays no part
        /// in that check.
        /// </summary>
        private readonly List<(Ped Ped, int Time)> allyPeds = new List<(Ped, int)>();

        private readonly HashSet<int> handledCorpses = new HashSet<int>();

        private readonly Dictionary<int, Vector3> pedSpawnPositions = new Dictionary<int, Vector3>();

        private readonly Dictionary<int, Vector3> vehicleDestinations = new Dictionary<int, Vector3>();

        private readonly Dictionary<int, KeyValuePair<Vector3, Vector3>> spawnPositionPairs = new Dictionary<int, KeyValuePair<Vector3, Vector3>>();

        private readonly List<BlipEntry> blipEntries = new List<BlipEntry>();

        private readonly Dictionary<int, string> lastLogMessages = new Dictionary<int, string>();

        private string defaultLabel = StringTable.NoneLabel();

        private readonly List<PhoneCallState> conquestRecords = new List<PhoneCallState>();

        /// <summary>
        /// Built with a ped lookup and a logging callback, both taken from
        /// PredicateCache2.Instance.
        /// </summary>
        private readonly SpotScanner spawnLocator = new SpotScanner(new Func<Vector3, float, Ped[]>(PredicateCache2.Instance.FindPedsNear), 85f, 2.5f, new Action<string>(PredicateCache2.Instance.LogMessage));

        /// <summary>
        /// The static instance is set before anything else, so GetInstance returns the most
        /// recently constructed registry. cooldownStore and cooldowns are created before the
        /// helpers that take them as arguments (ConquestTracker and GangResponseController), so
        /// these lines must keep their order.
        /// </summary>
        public GangRegistry(Config config, Random random, TerritoryEngine territoryEngine, FactionBrain factionBrain, FactionEconomyService factionEconomy, StreetCrowdTracker streetCrowdTracker, Func<Ped, Ped, GangId, GangId, InteractionDefinition, Interaction> createInteraction, Func<int> gameTime = null)
        {
            SetInstance(this);
            this.config = config;
            this.random = random;
            cooldownStore = new StringJoiner(this.config, random);
            combatTasks = new EventTaskPlanner(config, new Func<ConquestMission, Vector3>(ChooseEscapeDestination), new Action<ConquestMission>(TryAddBlip));
            driveTasks = new AttackCoordinator(config, territoryEngine, new Func<ConquestMission, Vector3>(ChooseEscapeDestination), new Action<ConquestMission>(TryAddBlip), new Func<ConquestMission, float>(GetShootRange));
            encounterRunner = new PursuitSearch(config, new PursuitSearch.PedStateAction(ApplyPedFlags));
            activeBlip = new ConquestTracker(config, territoryEngine, cooldownStore, new Func<GangId, Vector3, GangSpot>(FindNearestRivalSpot), new Func<ConquestMission, Ped>(FindNearestGangPed));
            cooldowns = new EventCooldownTracker(new Action<string>(LogMessage));
            hugService = new GangResponseController(config, random, territoryEngine, factionEconomy, factionBrain, cooldowns, new Func<EventDefinition, Ped, int>(CountNearbyWitnesses), new GangResponseController.StrategySelector(PickStrategy), new LieutenantDispatcher(config, random, territoryEngine, factionEconomy, new LieutenantDispatcher.SpawnGroupHandler(TrySpawnGroup)));
            eventDirector = new ConquestSpawner(config, random, territoryEngine, new ConquestSpawner.SpawnMarchersDelegate(StartAssembly), new ConquestSpawner.ReleasePedDelegate(ApplyPedFlagsLower), new Func<Vector3, float, Vector3>(FindSpawnPosition));
            gangCrowdBuilder = new GangSpawner(config, random, activeEvents, new Action<ConquestMission>(CleanUpMission), new Func<ConquestMission, bool>(CanEncounterProceed), new GangSpawner.SpawnEventFactory(CreateEventSpawnAt));
            ambientDirector = new FlyoverSpawner(config, random, cooldownUntil, new Func<Entity, EventDefinition, Blip>(CreateBlip), new Func<EventDefinition, GangProfile>(FindResponderGang));
            encounterDispatcher = new GangOperationManager(config, random, activeEvents, new Action<ConquestMission, ConquestSquad>(AddGroupMember), new Func<Entity, EventDefinition, Blip>(CreateBlip), new Action<ConquestMission>(CleanUpMission), new Func<Vector3, Vector3, Vector3, float, int, List<Vector3>, Vector3>(FindPavementPoint), new Func<ConquestMission, int, float>(GetMemberStopDistance), new Func<int, bool>(IsVehicleInEncounter), new GangOperationManager.PedIntoVehicleAction(DriveTo), new GangOperationManager.VehicleReadyCheck(TryRelocateVehicle), new GangOperationManager.SpawnVehicleFunc(SpawnGangVehicle));
            convoyController = new CarjackController(config, territoryEngine, new Action<ConquestMission>(CleanUpMission), new Func<ConquestMission, Vector3>(ChooseEscapeDestination), new Func<EventDefinition, Ped, bool>(MeetsVehicleRequirements));
            territory = territoryEngine;
            this.factionBrain = factionBrain;
            economy = factionEconomy;
            crowdTracker = streetCrowdTracker;
            interactionFactory = createInteraction;
            gameTimeSource = gameTime;
            // maxConcurrentConquests holds the construction time, and Tick measures spawn gates
            // from it. Example: built at game time 10000, rallies may start from 55000 (45 s
            // later) and phone reinforcements from 100000 (90 s later).
            maxConcurrentConquests = Game.GameTime;
            nextConquestTick = maxConcurrentConquests + 90000;
        }

        /// <summary>
        /// Returns whatever registry SetInstance last stored. Constructing a second registry
        /// replaces the first one here.
        /// </summary>
        public static GangRegistry GetInstance()
        {
            return Instance;
        }

        private static void SetInstance(GangRegistry value)
        {
            Instance = value;
        }

        /// <summary>
        /// Both counts are recomputed by scanning activeEvents on every read.
        /// </summary>
        public int LiveEncounterCount => CountLiveEncounters();

        public int EndedEncounterCount => CountEndedEncounters();

        /// <summary>
        /// Moves a vehicle convoy relative to the player, and does nothing while the player is
        /// missing or dead. Near the destination it stops following and switches to driving. If the
        /// player is on foot, every driver just cruises. Otherwise each convoy vehicle whose slot
        /// passes TryDriveConvoyVehicle is tasked to follow the player's current vehicle.
        /// </summary>
        private void SteerConvoy(ConquestMission mission, ConquestVehicleConvoyContext convoy, int gameTime)
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead)
            {
                return;
            }
            // Floor of 8 m: a configured radius of 5 still gives 8, while 20 stays 20.
            float engageRadius = Math.Max(8f, config.ConquestEngageRadius);
            if (player.Position.DistanceTo(convoy.Destination) <= engageRadius)
            {
                convoy.FollowingPlayer = false;
                convoy.Driving = true;
                return;
            }
            if (!player.IsInVehicle())
            {
                CruiseAllDrivers(convoy);
                return;
            }
            // Only slots for which TryDriveConvoyVehicle returns true get a new follow task this
            // call.
            foreach (ConquestConvoyVehicleSlot slot in convoy.Slots)
            {
                if (TryDriveConvoyVehicle(slot, gameTime))
                {
                    Function.Call(Hash.TASK_VEHICLE_FOLLOW, slot.Driver.Handle, slot.Vehicle.Handle, player.CurrentVehicle.Handle, mission.Event.DriveSpeed, mission.Event.DrivingStyle, 8f);
                }
            }
        }

        /// <summary>
        /// Turns a marching mission into a live Interaction between its leader and a defender ped.
        /// The mission is reset if the leader is dead, if no target can be found or rerouted to, if
        /// the conquest interaction definition is absent, or if the factory returns null. On
        /// success the mission is set to Step8Alt, the state in which the Tick loop releases the
        /// mission and removes it from activeEvents, leaving the interaction in charge of the peds.
        /// </summary>
        private void StartEncounter(ConquestMission mission)
        {
            if (mission.Leader == null || !mission.Leader.Exists() || mission.Leader.IsDead)
            {
                ResetConquest(mission);
                return;
            }
            // The stored driver is preferred as the target. If that ped is gone or dead, the
            // nearest engage target around mission.Origin is searched instead.
            Ped target = mission.Driver;
            if (target == null || !target.Exists() || target.IsDead)
            {
                target = FindNearestEngageTarget(mission, mission.Origin, false);
            }
            if (target == null)
            {
                // A convoy mission with no target is rerouted to another rival spot instead of
                // being reset, and returns here with its new destination.
                if (RelocateRivalSpot(mission))
                {
                    return;
                }
                DebugUtils.Log(config, StringTable.EventLogPrefix() + mission.Event.Name + StringTable.NoDriverSuffix());
                ResetConquest(mission);
                return;
            }
            InteractionDefinition definition = FindInteractionDefinition(StringTable.ConquestInteractionName());
            if (definition == null)
            {
                DebugUtils.Log(config, StringTable.EventLogPrefix() + mission.Event.Name + StringTable.NoInteractionSuffix());
                ResetConquest(mission);
                return;
            }
            // The attacking side is taken from mission.TargetGang. The defending side comes from
            // the gang resolved for the target ped.
            GangId attackerGang = mission.TargetGang;
            GangId defenderGang = PedQuery.GetPedGang(config, target);
            Interaction interaction = interactionFactory(mission.Leader, target, attackerGang, defenderGang, definition);
            if (interaction == null)
            {
                ResetConquest(mission);
                return;
            }
            mission.IsRunning = true;
            // Recruitment happens only after IsRunning is set, so the mission no longer counts as
            // live in CountLiveEncounters.
            RecruitPedsIntoInteraction(interaction, mission.Members, attackerGang, true, true);
            if (mission.IsHolding)
            {
                interaction.PlayerVirtualAllyA = true;
            }
            mission.CombatTask = Slot.Step8Alt;
            DebugUtils.Log(config, string.Format(StringTable.ConquestStartedFormat(), mission.Event.Name, defenderGang));
        }

        /// <summary>
        /// Picks the nearest rival conquest spot for a convoy mission and retargets it. It returns
        /// false for missions without a convoy or when the spot search finds nothing. Each previous
        /// spot name is added to GangTags, which is passed to the search, so the visited names
        /// build up across reroutes.
        /// </summary>
        private bool RelocateRivalSpot(ConquestMission mission)
        {
            ConquestVehicleConvoyContext convoy = mission.ConvoyContext;
            if (convoy == null)
            {
                return false;
            }
            string previousSpot = mission.Reason;
            if (!string.IsNullOrEmpty(previousSpot))
            {
                mission.GangTags.Add(previousSpot);
            }
            Ped leader = mission.Leader;
            // The search starts from the leader if it still exists, otherwise from the current
            // mission origin.
            Vector3 searchOrigin = leader != null && leader.Exists() ? leader.Position : mission.Origin;
            Vector3 spotPosition;
            string spotName;
            GangId spotOwner;
            if (!territory.TryGetNearestRivalConquestSpot(mission.TargetGang, searchOrigin, mission.GangTags, out spotPosition, out spotOwner, out spotName))
            {
                return false;
            }
            mission.Origin = spotPosition;
            mission.Reason = spotName;
            // The driver and rival gang are cleared so the next StartEncounter searches for a
            // target at the new spot.
            mission.Driver = null;
            mission.RivalGang = GangId.None;
            // Score receives a deadline in game time, at least 15000 ms away. Example: with
            // ConquestMarchTimeoutMs = 10000 at time 50000, Score becomes 65000; with 30000 it
            // becomes 80000.
            mission.Score = Game.GameTime + Math.Max(15000, config.ConquestMarchTimeoutMs);
            convoy.Destination = spotPosition;
            DebugUtils.Log(config, string.Format(StringTable.RerouteFormat(), mission.Event.Name, previousSpot ?? StringTable.NoneLabel(), spotName, spotPosition));
            return true;
        }

        /// <summary>
        /// True only when the gang has a loadout profile with a non-null, non-empty vehicle list. A
        /// missing profile or a null profile gives false.
        /// </summary>
        private bool GangHasVehicles(GangId gang)
        {
            GangProfile profile;
            if (config.GangLoadouts.TryGetValue(gang, out profile))
            {
                if (profile?.Vehicles != null)
                {
                    return profile.Vehicles.Count > 0;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first configured interaction that InteractionNameMatcher.HasName accepts for
        /// the given name. It returns null when config or its interaction list is null, or when the
        /// name is blank or whitespace.
        /// </summary>
        private InteractionDefinition FindInteractionDefinition(string name)
        {
            InteractionNameMatcher matcher = new InteractionNameMatcher();
            matcher.TargetName = name;
            if (config?.Interactions == null || string.IsNullOrWhiteSpace(matcher.TargetName))
            {
                return null;
            }
            return config.Interactions.FirstOrDefault(new Func<InteractionDefinition, bool>(matcher.HasName));
        }

        /// <summary>
        /// With a null config this still runs; only an explicit AutoClearCorpses = false turns it
        /// off. Runs at most once every 5000 ms, releasing gang corpses that are at least 60 m from
        /// the player.
        /// </summary>
        private void ClearCorpsesIfDue(int now)
        {
            if (config != null && !config.AutoClearCorpses)
            {
                return;
            }
            if (now < nextCorpseClearTick)
            {
                return;
            }
            nextCorpseClearTick = now + 5000;
            int released = ReleaseDeadPeds(true, true);
            if (released > 0)
            {
                DebugUtils.Log(config, string.Format(StringTable.CorpsesReleasedFormat(), released));
            }
        }

        /// <summary>
        /// Player-triggered cleanup within 120 m. It deletes managed peds and tracked vehicles that
        /// nothing else uses, removes decals, and clears blood from living or dead peds in range.
        /// It returns the number of peds plus vehicles deleted, or 0 if the player ped is missing.
        /// </summary>
        public int CleanupArea()
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists())
            {
                return 0;
            }
            // A single snapshot of all peds is used for both the deletion pass and the blood pass.
            // Peds deleted in the first pass fail Exists() and are skipped in the second.
            Ped[] peds = World.GetAllPeds() ?? new Ped[0];
            int aliveCount, deadCount;
            int removedPeds = DeleteHostilePeds(player, peds, out deadCount, out aliveCount);
            int removedVehicles = DeleteStrandedVehicles(player);
            Function.Call(Hash.REMOVE_DECALS_IN_RANGE, player.Position.X, player.Position.Y, player.Position.Z, 120f);
            foreach (Ped ped in peds)
            {
                if (ped != null && ped.Exists())
                {
                    if (!(ped.Position.DistanceTo(player.Position) > 120f))
                    {
                        Function.Call(Hash.CLEAR_PED_BLOOD_DAMAGE, ped.Handle);
                    }
                }
            }
            DebugUtils.Log(config, string.Format(StringTable.CleanupFormat(), aliveCount, deadCount, removedVehicles, 120f));
            return removedPeds + removedVehicles;
        }

        public int CleanupAreaNow()
        {
            return CleanupArea();
        }

        /// <summary>
        /// Deletes mission-entity peds that the registry manages, by handle or by decorator, unless
        /// they are protected, in an encounter or interaction, reserved, or tracked by a territory
        /// spot. Peds sitting in the player's own vehicle are also kept. deadCount and aliveCount
        /// split the deletions by whether the ped was dead at the time, and the return value is
        /// their sum.
        /// </summary>
        private int DeleteHostilePeds(Ped player, Ped[] peds, out int deadCount, out int aliveCount)
        {
            deadCount = 0;
            aliveCount = 0;
            foreach (Ped ped in peds)
            {
                if (ped != null && ped.Exists() && !ped.IsPlayer && Function.Call<bool>(Hash.IS_ENTITY_A_MISSION_ENTITY, ped.Handle))
                {
                    if ((PedQuery.IsManagedHandle(ped.Handle) || Function.Call<bool>(Hash.DECOR_EXIST_ON, ped.Handle, PedQuery.ManagedDecorator)) && !PedQuery.IsProtectedPed(ped) && !IsPedInEncounter(ped) && !PedQuery.IsPedInInteractions(ped, PedQuery.ActiveInteractions) && !PedQuery.IsReservedHandle(ped.Handle))
                    {
                        if (territory == null || !territory.IsTrackedSpotPed(ped.Handle))
                        {
                            // A living ped is deleted if it is on foot or riding in a vehicle
                            // other than the player's. Dead peds are deleted regardless of
                            // vehicle.
                            if (ped.IsDead || !ped.IsInVehicle() || !player.IsInVehicle(ped.CurrentVehicle))
                            {
                                try
                                {
                                    // The dead flag and handle are read before Delete() so the ped
                                    // can be counted and its handle forgotten after the entity is
                                    // gone. If any step throws, the ped is left uncounted and the
                                    // loop moves on.
                                    bool wasDead = ped.IsDead;
                                    int handle = ped.Handle;
                                    ped.Delete();
                                    PedQuery.ForgetHandle(handle);
                                    PedQuery.ForgetPed(ped);
                                    if (wasDead)
                                    {
                                        deadCount = deadCount + 1;
                                    }
                                    else
                                    {
                                        aliveCount = aliveCount + 1;
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
            return deadCount + aliveCount;
        }

        /// <summary>
        /// Deletes tracked vehicles that the player is not in and no encounter or interaction uses,
        /// and drops handles whose entity no longer exists. The player's vehicle and vehicles still
        /// in use stay tracked. A vehicle whose deletion throws also stays tracked, for a later
        /// pass.
        /// </summary>
        private int DeleteStrandedVehicles(Ped player)
        {
            int deleted = 0;
            List<int> staleHandles = new List<int>();
            foreach (int handle in spawnedVehicleHandles)
            {
                if (!Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle))
                {
                    staleHandles.Add(handle);
                }
                else
                {
                    Vehicle vehicle = Entity.FromHandle(handle) as Vehicle;
                    if (vehicle == null || !vehicle.Exists())
                    {
                        staleHandles.Add(handle);
                    }
                    else if (!player.IsInVehicle(vehicle) && !IsVehicleInEncounter(handle) && !IsVehicleInInteraction(handle))
                    {
                        try
                        {
                            vehicle.Delete();
                            deleted++;
                            staleHandles.Add(handle);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            foreach (int handle in staleHandles)
            {
                spawnedVehicleHandles.Remove(handle);
            }
            return deleted;
        }

        /// <summary>
        /// Releases dead mission-entity peds to the game, clearing persistence and marking them no
        /// longer needed, instead of deleting them. skipNearPlayer leaves corpses within 60 m of
        /// the player. gangOnly keeps peds whose resolved gang is None. Peds still referenced by
        /// encounters, interactions, reservations or territory spots are never released. Returns
        /// how many were released, or 0 without a player or ped list.
        /// </summary>
        private int ReleaseDeadPeds(bool skipNearPlayer, bool gangOnly)
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists())
            {
                return 0;
            }
            Vector3 playerPosition = player.Position;
            Ped[] peds = World.GetAllPeds();
            if (peds == null)
            {
                return 0;
            }
            int released = 0;
            foreach (Ped ped in peds)
            {
                if (ped != null && ped.Exists() && !ped.IsPlayer && ped.IsDead)
                {
                    if (!skipNearPlayer || !(playerPosition.DistanceTo(ped.Position) < 60f))
                    {
                        if (!gangOnly || !(PedQuery.ResolveGang(config, ped) == GangId.None))
                        {
                            if (Function.Call<bool>(Hash.IS_ENTITY_A_MISSION_ENTITY, ped.Handle) && !IsPedInEncounter(ped) && !PedQuery.IsPedInInteractions(ped, PedQuery.ActiveInteractions) && !PedQuery.IsReservedHandle(ped.Handle))
                            {
                                if (territory == null || !territory.IsTrackedSpotPed(ped.Handle))
                                {
                                    try
                                    {
                                        ped.IsPersistent = false;
                                        ped.MarkAsNoLongerNeeded();
                                        released++;
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return released;
        }

        /// <summary>
        /// This wrapper and the three below it forward to the ConquestSpawner held in eventDirector
        /// and add no logic of their own.
        /// </summary>
        private bool CanRunEvent(EventDefinition definition, GangId gang, Ped ped)
        {
            return eventDirector.CanStartConquest(definition, gang, ped);
        }

        private ConquestMission StartEvent(EventDefinition definition, GangProfile profile, Ped ped, int now)
        {
            return eventDirector.CreateMarchSquad(definition, profile, ped, now);
        }

        /// <summary>
        /// Forwards to UpdateMarchSquad, not a release method.
        /// </summary>
        private void ReleaseEncounter(ConquestMission mission)
        {
            eventDirector.UpdateMarchSquad(mission);
        }

        private void AbortEncounter(ConquestMission mission)
        {
            eventDirector.DisbandMarchSquad(mission);
        }

        /// <summary>
        /// Forwards to GangSpawner.SpawnGangEvent and returns that method's list unchanged.
        /// </summary>
        public List<Ped> CollectGangPeds(GangId gang, Ped ped, Vehicle vehicle, IEnumerable<Ped> candidates)
        {
            return gangCrowdBuilder.SpawnGangEvent(gang, ped, vehicle, candidates);
        }

        /// <summary>
        /// True when FlyoverSpawner classifies the definition as a ped-only flyover.
        /// </summary>
        private static bool IsEventEligible(EventDefinition definition)
        {
            return FlyoverSpawner.IsPedOnlyFlyover(definition);
        }

        private void SpawnEventEntities(EventDefinition definition, Vector3 position, int now, Ped target = null)
        {
            ambientDirector.TrySpawnFlyover(definition, position, now, target);
        }

        /// <summary>
        /// Called every frame from Tick; it runs the flyover update on ambientDirector.
        /// </summary>
        private void RemoveEventBlip(int now)
        {
            ambientDirector.UpdateFlyovers(now);
        }

        public void ClearEventBlips()
        {
            ambientDirector.ClearFlyovers();
        }

        /// <summary>
        /// Public entry point for starting a gang operation from outside; it forwards to
        /// GangOperationManager.StartGangOperation.
        /// </summary>
        public void RegisterConvoy(GangId attacker, GangId defender, Vector3 position, IReadOnlyCollection<int> pedHandles, IReadOnlyCollection<int> vehicleHandles)
        {
            encounterDispatcher.StartGangOperation(attacker, defender, position, pedHandles, vehicleHandles);
        }

        private void ApplySpawnResult(ConquestMission mission, int now)
        {
            encounterDispatcher.TickOperation(mission, now);
        }

        private void ProcessEncounterSpawn(ConquestMission mission)
        {
            encounterDispatcher.UpdateOperation(mission);
        }

        private void SetEncounterActive(ConquestMission mission, bool active)
        {
            encounterDispatcher.ClearOperationState(mission, active);
        }

        /// <summary>
        /// This wrapper and the three below it forward to the CarjackController held in
        /// convoyController. CanEncounterProceed is also handed to GangSpawner as its attack check.
        /// </summary>
        private bool TryAssignPed(ConquestMission mission, Ped ped, int now)
        {
            return convoyController.TryStartCarjack(mission, ped, now);
        }

        private void AdvanceEncounterState(ConquestMission mission, int now)
        {
            convoyController.DriveAway(mission, now);
        }

        private void ResetEncounter(ConquestMission mission)
        {
            convoyController.BeginCarjack(mission);
        }

        private bool CanEncounterProceed(ConquestMission mission)
        {
            return convoyController.CanAttack(mission);
        }

        public void SetLeadershipMenu(ConquestLeadershipMenuController menu)
        {
            leadershipMenu = menu;
        }

        public void SetCompletionCallback(Action callback)
        {
            completionCallback = callback;
        }

        /// <summary>
        /// The three SetAllyPedCollector overloads differ only by delegate type, and each stores
        /// into a different field. An untyped lambda with one parameter can match both
        /// single-argument overloads, so callers need an explicit parameter type or a cast.
        /// </summary>
        public void SetAllyPedCollector(Func<ConquestVehicleConvoyContext, bool> filter)
        {
            convoyFilter = filter;
        }

        public void SetAllyPedCollector(Func<List<Ped>, Interaction, HashSet<int>> collector)
        {
            allyPedCollector = collector;
        }

        public void SetAllyPedCollector(Func<Ped, bool> filter)
        {
            pedFilter = filter;
        }

        /// <summary>
        /// A mission counts as live when it is not terminal, not at Step8Alt and not yet running as
        /// an interaction. Missions whose event has CountsTowardCap = false are excluded, while
        /// missions with a null event are included. Tick publishes this value to
        /// PedQuery.ActiveEventCount.
        /// </summary>
        private int CountLiveEncounters()
        {
            int count = 0;
            for (int i = 0; i < activeEvents.Count; i++)
            {
                ConquestMission mission = activeEvents[i];
                if (!IsTerminalState(mission.CombatTask) && mission.CombatTask != Slot.Step8Alt && !mission.IsRunning)
                {
                    if (mission.Event == null || mission.Event.CountsTowardCap)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Counts missions in a terminal state, using the same cap filter as CountLiveEncounters.
        /// </summary>
        private int CountEndedEncounters()
        {
            int count = 0;
            for (int i = 0; i < activeEvents.Count; i++)
            {
                ConquestMission mission = activeEvents[i];
                if (IsTerminalState(mission.CombatTask))
                {
                    if (mission.Event == null || mission.Event.CountsTowardCap)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Full reset. Each mission is cleaned up before the list is cleared, then call records,
        /// blips, dead and persistent peds, and every tracked vehicle are released or deleted.
        /// </summary>
        public void ResetAll()
        {
            foreach (ConquestMission mission in activeEvents)
            {
                CleanupEvent(mission);
            }
            activeEvents.Clear();
            conquestRecords.Clear();
            ClearEventBlips();
            ClearBlips();
            ReleaseDeadPeds();
            ReleasePersistentPeds();
            ClearTrackedVehicles();
        }

        /// <summary>
        /// Unlike DeleteStrandedVehicles, this deletes every existing tracked vehicle, including
        /// the player's current vehicle and any still in use, and then forgets all handles.
        /// </summary>
        private void ClearTrackedVehicles()
        {
            foreach (int handle in spawnedVehicleHandles)
            {
                if (Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle))
                {
                    Vehicle vehicle = Entity.FromHandle(handle) as Vehicle;
                    if (vehicle != null && vehicle.Exists())
                    {
                        vehicle.Delete();
                    }
                }
            }
            spawnedVehicleHandles.Clear();
        }

        /// <summary>
        /// lastScanMs holds the next time a sweep is allowed, so sweeps run at most every 5000 ms.
        /// The throttle advances even when there is nothing to sweep. Vehicles that no mission or
        /// interaction uses are handed back through PedQuery.ReleaseVehicle instead of deleted, and
        /// then untracked.
        /// </summary>
        private void SweepTrackedVehicles(int now)
        {
            if (now < lastScanMs)
            {
                return;
            }
            lastScanMs = now + 5000;
            if (spawnedVehicleHandles.Count == 0)
            {
                return;
            }
            List<int> staleHandles = new List<int>();
            foreach (int handle in spawnedVehicleHandles)
            {
                if (!Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle))
                {
                    staleHandles.Add(handle);
                }
                else
                {
                    Vehicle vehicle = Entity.FromHandle(handle) as Vehicle;
                    if (vehicle == null || !vehicle.Exists())
                    {
                        staleHandles.Add(handle);
                    }
                    else if (!IsVehicleInEncounter(handle) && !IsVehicleInInteraction(handle))
                    {
                        PedQuery.ReleaseVehicle(vehicle, null, null, false);
                        staleHandles.Add(handle);
                        DebugUtils.Log(config, string.Format(StringTable.VehicleReleasedFormat(), handle));
                    }
                }
            }
            foreach (int handle in staleHandles)
            {
                spawnedVehicleHandles.Remove(handle);
            }
        }

        /// <summary>
        /// A vehicle counts as used by an interaction if it matches, by handle, either leader's
        /// original vehicle, the transport, backup patrol or cop entry vehicle, or any ally vehicle
        /// on either side. Entities that no longer exist never match.
        /// </summary>
        private static bool IsVehicleInInteraction(int handle)
        {
            foreach (Interaction interaction in PedQuery.ActiveInteractions)
            {
                if (interaction != null)
                {
                    if (interaction.LeaderAOriginalVehicle != null && interaction.LeaderAOriginalVehicle.Exists() && interaction.LeaderAOriginalVehicle.Handle == handle)
                    {
                        return true;
                    }
                    if (interaction.LeaderBOriginalVehicle != null && interaction.LeaderBOriginalVehicle.Exists() && interaction.LeaderBOriginalVehicle.Handle == handle)
                    {
                        return true;
                    }
                    if (interaction.TransportVehicle != null && interaction.TransportVehicle.Exists() && interaction.TransportVehicle.Handle == handle)
                    {
                        return true;
                    }
                    if (interaction.BackupPatrolVehicle != null && interaction.BackupPatrolVehicle.Exists() && interaction.BackupPatrolVehicle.Handle == handle)
                    {
                        return true;
                    }
                    if (interaction.CopEntryVehicle != null && interaction.CopEntryVehicle.Exists() && interaction.CopEntryVehicle.Handle == handle)
                    {
                        return true;
                    }
                    foreach (Ally ally in interaction.AlliesA)
                    {
                        if (ally?.Vehicle != null && ally.Vehicle.Exists() && ally.Vehicle.Handle == handle)
                        {
                            return true;
                        }
                    }
                    foreach (Ally ally in interaction.AlliesB)
                    {
                        if (ally?.Vehicle != null && ally.Vehicle.Exists() && ally.Vehicle.Handle == handle)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Missions at Step8Alt are ignored because Tick is about to remove them, so their vehicles
        /// become eligible for sweeping and cleanup.
        /// </summary>
        private bool IsVehicleInEncounter(int handle)
        {
            foreach (ConquestMission mission in activeEvents)
            {
                if (mission.CombatTask != Slot.Step8Alt)
                {
                    foreach (Vehicle vehicle in mission.EnumerateVehicles())
                    {
                        if (vehicle != null && vehicle.Exists() && vehicle.Handle == handle)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Membership is checked by handle across all missions not at Step8Alt, and then across the
        /// peds managed by ambientDirector's flyovers.
        /// </summary>
        public bool IsPedInEncounter(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }
            foreach (ConquestMission mission in activeEvents)
            {
                if (mission.CombatTask != Slot.Step8Alt)
                {
                    foreach (Ped member in mission.EnumeratePeds())
                    {
                        if (member != null && member.Exists() && member.Handle == ped.Handle)
                        {
                            return true;
                        }
                    }
                }
            }
            if (ambientDirector.ContainsPed(ped))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Linear scan of allyPeds by handle. Entries whose ped no longer exists never match.
        /// </summary>
        public bool IsPedAllied(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }
            foreach ((Ped Ped, int Time) entry in allyPeds)
            {
                if (entry.Ped != null && entry.Ped.Exists() && entry.Ped.Handle == ped.Handle)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// default(Slot) is included, so a mission whose CombatTask was never set counts as
        /// terminal. Step8Alt is not terminal; it is the hand-off state that Tick removes.
        /// </summary>
        private static bool IsTerminalState(Slot state)
        {
            return state == default(Slot) || state == Slot.Step0Alt || state == Slot.Step7 || state == Slot.Step7Alt || state == Slot.Step8;
        }

        private static bool IsOffensiveEvent(EventDefinition definition)
        {
            if (definition == null)
            {
                return false;
            }
            return definition.Offensive;
        }

        /// <summary>
        /// Handles stay in the set until Tick prunes it, which happens only once the count passes
        /// 200.
        /// </summary>
        public bool IsOffensivePed(int handle)
        {
            return offensivePeds.Contains(handle);
        }

        /// <summary>
        /// A per-event distance overrides the config default only when it is greater than zero, and
        /// the vehicle or foot value is chosen by whether the player is in a vehicle. Example: on
        /// foot with PlayerMaxDistFoot = 0, config.EventPlayerMaxDistFoot is returned.
        /// </summary>
        private float GetPlayerMaxDistance(EventDefinition definition)
        {
            Ped player = Game.Player.Character;
            if (player != null && player.Exists() && player.IsInVehicle())
            {
                if (definition == null || !(definition.PlayerMaxDistVehicle > 0f))
                {
                    return config.EventPlayerMaxDistVehicle;
                }
                return definition.PlayerMaxDistVehicle;
            }
            if (definition == null || !(definition.PlayerMaxDistFoot > 0f))
            {
                return config.EventPlayerMaxDistFoot;
            }
            return definition.PlayerMaxDistFoot;
        }

        /// <summary>
        /// Returns the IS_SPHERE_VISIBLE native's result for a sphere at the position, with a 6 m
        /// radius unless given.
        /// </summary>
        private static bool IsPointClear(Vector3 position, float radius = 6f)
        {
            return Function.Call<bool>(Hash.IS_SPHERE_VISIBLE, position.X, position.Y, position.Z, radius);
        }

        public void Tick(bool allowSpawns = true)
        {
            // Nothing runs, not even pruning or cleanup, when no events are configured.
            if (config?.Events == null || config.Events.Count == 0)
            {
                return;
            }
            int now = Game.GameTime;
            if (economy?.IsEnabled ?? false)
            {
                economy.Approval.Tick(now);
            }
            PruneSeatedPeds();
            PruneDeadPeds();
            PrunePersistentPeds();
            SweepTrackedVehicles(now);
            ClearCorpsesIfDue(now);
            UpdateEventStates(now);
            UpdateEvents();
            RemoveExpiredBlips(now);
            RemoveEventBlip(now);
            TickReinforcements(now);
            // With allowSpawns false, pruning, cleanup and mission updates still run, but phone
            // reinforcements and rallies do not.
            if (allowSpawns && now - maxConcurrentConquests >= 90000)
            {
                TryPhoneReinforce(now);
            }
            // lastRallyMs is the next time a rally is allowed, so after the 45 s warm-up this
            // block runs at most every 3000 ms.
            if (allowSpawns && now - maxConcurrentConquests >= 45000 && now >= lastRallyMs)
            {
                lastRallyMs = now + 3000;
                UpdateEvents(now);
            }
            for (int i = activeEvents.Count - 1; i >= 0; i--)
            {
                ConquestMission mission = activeEvents[i];
                UpdateMission(mission, now);
                DisengageCombat(mission);
                if (IsOffensiveEvent(mission.Event))
                {
                    foreach (Ped ped in mission.EnumeratePeds())
                    {
                        if (ped != null && ped.Exists())
                        {
                            offensivePeds.Add(ped.Handle);
                        }
                    }
                }
                // Step8Alt missions are torn down and removed here, either after StartEncounter
                // has handed them to an interaction or after some other path set that state.
                // Removing at index i is safe because the loop runs backwards.
                if (mission.CombatTask == Slot.Step8Alt)
                {
                    ReleaseTemporaryHostility(mission);
                    mission.Bystanders?.Cleanup();
                    mission.Bystanders = null;
                    ClearBlips(mission);
                    PedStateRegistry.ClearStatesForOwner(mission);
                    foreach (Vehicle vehicle in mission.EnumerateVehicles())
                    {
                        PedQuery.ReleaseVehicle(vehicle, null, null, false);
                    }
                    // Example: a mission retiring at 200000 with Cooldown 60000 stores 260000
                    // under its event name.
                    cooldownUntil[mission.Event.Name] = now + mission.Event.Cooldown;
                    if (MatchesConquestEvent(mission.Event))
                    {
                        StartProposalCooldown(StringTable.ProposalCooldownPrefix() + mission.Event.Name);
                    }
                    activeEvents.RemoveAt(i);
                }
            }
            // RemoveWhere drops every handle for which IsNotNativeFlagged returns true.
            if (offensivePeds.Count > 200)
            {
                offensivePeds.RemoveWhere(new Predicate<int>(PredicateCache2.Instance.IsNotNativeFlagged));
            }
            PedQuery.ActiveEventCount = CountLiveEncounters();
        }

        /// <summary>
        /// Sends a faction text only when the economy is enabled, the gang is not None, the player
        /// is affiliated with it, faction texts are on, and the gang has a profile. A current
        /// player level of 0 or below selects the no-level wording. Each wording has a primary and
        /// an alternate string, and LocalizationUtils.Pick chooses between them using the effective
        /// language setting.
        /// </summary>
        private void NotifyFactionSms(GangId gang, int now)
        {
            if (economy == null || !economy.IsEnabled || gang == GangId.None)
            {
                return;
            }
            if (config?.PlayerGangAffiliations == null || !config.PlayerGangAffiliations.Contains(gang))
            {
                return;
            }
            if (!config.FactionSmsEnabled)
            {
                return;
            }
            GangProfile profile;
            if (!config.GangLoadouts.TryGetValue(gang, out profile) || profile == null)
            {
                return;
            }
            int level = economy.GetCurrentPlayerLevel(gang.Ref);
            string primaryText = level <= 0 ? StringTable.FactionSmsNoLevel() : StringTable.FactionSmsLevel();
            string alternateText = level <= 0 ? StringTable.FactionSmsNoLevelAlt() : StringTable.FactionSmsLevelAlt();
            SendSms(profile.RefName, StringTable.FactionSmsSubject(), LocalizationUtils.Pick(primaryText, alternateText, config.EffectiveFactionSmsLanguage), profile.NotifyIcon, DialogueQueue.MessagePriority.Normal);
        }

        /// <summary>
        /// Handles only missions in a terminal state. Those with living members get a rival-spot
        /// update on throttled passes. A terminal mission with no living members ends when the
        /// player is near an interaction and the mission is not held, aborted or spawned; otherwise
        /// it too gets a throttled spot update.
        /// </summary>
        private void UpdateEventStates(int now)
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists())
            {
                return;
            }
            Vector3 playerPosition = player.Position;
            bool nearInteraction = HasNearbyInteraction(playerPosition, false);
            // The hostile check runs only when some interaction is nearby at all, so
            // nearHostileInteraction implies nearInteraction.
            bool nearHostileInteraction = nearInteraction && HasNearbyInteraction(playerPosition, true);
            // lastLeaderCheckMs is the next allowed spot check, so rival spots are re-evaluated at
            // most every 5000 ms.
            bool checkSpots = now >= lastLeaderCheckMs;
            if (checkSpots)
            {
                lastLeaderCheckMs = now + 5000;
            }
            for (int i = activeEvents.Count - 1; i >= 0; i--)
            {
                ConquestMission mission = activeEvents[i];
                if (IsTerminalState(mission.CombatTask))
                {
                    if (HasLivingMembers(mission))
                    {
                        if (checkSpots)
                        {
                            UpdateRivalSpot(mission, playerPosition, now);
                        }
                    }
                    else if (!mission.HoldUntil.HasValue && !mission.IsAborted && !mission.IsSpawned && (mission.TargetGang == GangId.None ? nearInteraction : nearHostileInteraction))
                    {
                        string reason = mission.TargetGang == GangId.None ? StringTable.NeutralEndReason() : StringTable.HostileEndReason();
                        EndEvent(mission, reason);
                    }
                    else if (checkSpots)
                    {
                        UpdateRivalSpot(mission, playerPosition, now);
                    }
                }
            }
        }
    }
}
