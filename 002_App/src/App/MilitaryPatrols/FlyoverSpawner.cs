/*
 * Spawns helicopter flyovers for an event definition near a target point, then moves each one
 * every tick through orbit, insertion and departure until it is removed. TrySpawnFlyover checks
 * the MaxFlyovers limit and a percent roll. SpawnFlyover then builds the helicopter, the pilot and
 * an optional crew and stores them as a ConquestUnit in _flyovers. UpdateFlyovers takes the
 * current game time and advances each unit, sending units with an insertion mode through rappel or
 * parachute drops. Blip creation and gang lookup go through injected callbacks, and the cooldowns
 * dictionary is shared with the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using Localization;
using Support;

namespace App.MilitaryPatrols
{
    /// <summary>
    /// ConquestUnit fields hold flyover state under their own names: Damage is the current phase
    /// deadline, Note the insertion mode, Ordinal the rolled ped count, Index the rappel
    /// reinforcements still owed, Seed the crew model hash, IsVisible the military flag, and
    /// IsHostile marks a unit that is already leaving.
    /// </summary>
    internal sealed class FlyoverSpawner
    {
        /// <summary>
        /// Orbit waypoints lie on a circle of this radius around the target, measured horizontally.
        /// </summary>
        private const float OrbitRadius = 40f;
        /// <summary>
        /// Once the helicopter is closer than this to its current waypoint, UpdateOrbit picks the
        /// next one.
        /// </summary>
        private const float OrbitReachDistance = 28f;
        /// <summary>
        /// Angle in radians added per waypoint, so a full circle takes about nine waypoints (2π /
        /// 0.7 ≈ 9).
        /// </summary>
        private const double OrbitStep = 0.7;
        /// <summary>
        /// A rappelled member starts flanking only after this many milliseconds have passed since
        /// its drop.
        /// </summary>
        private const int FlankDelayMs = 24000;
        /// <summary>
        /// After the first flanker starts, the remaining crew are released regardless of position
        /// once this much time has passed.
        /// </summary>
        private const int CrewReleaseMs = 30000;
        /// <summary>
        /// Serves both as the distance at which a flanker counts as arrived and as the stop radius
        /// of its navigation task.
        /// </summary>
        private const float RegroupDistance = 12f;

        private readonly Config _config;
        private readonly Random _random;
        /// <summary>
        /// Keyed by event name, with the game time before which that event should not fire again.
        /// Here it is written only for ped-only flyovers.
        /// </summary>
        private readonly Dictionary<string, int> _cooldowns;
        private readonly Func<Entity, EventDefinition, Blip> _createBlip;
        private readonly Func<EventDefinition, GangProfile> _resolveGang;
        /// <summary>
        /// Live units. UpdateFlyovers walks this list backwards so that RemoveAt does not skip
        /// entries.
        /// </summary>
        private readonly List<ConquestUnit> _flyovers = new List<ConquestUnit>();

        internal bool HasActiveFlyovers => _flyovers.Count > 0;

        public FlyoverSpawner(Config config, Random random, Dictionary<string, int> cooldowns, Func<Entity, EventDefinition, Blip> createBlip, Func<EventDefinition, GangProfile> resolveGang)
        {
            _config = config;
            _random = random;
            _cooldowns = cooldowns ?? throw new ArgumentNullException(StringTable.CooldownsParamName());
            _createBlip = createBlip ?? throw new ArgumentNullException(StringTable.BlipFactoryParamName());
            _resolveGang = resolveGang ?? throw new ArgumentNullException(StringTable.GangResolverParamName());
        }

        /// <summary>
        /// Matches by handle against the pilot and the Crew list. Parachuters held in Survivors are
        /// not checked.
        /// </summary>
        public bool ContainsPed(Ped ped)
        {
            if (ped == null || !ped.Exists())
                return false;

            foreach (ConquestUnit flyover in _flyovers)
            {
                if (flyover.Pedestrian != null && flyover.Pedestrian.Handle == ped.Handle)
                    return true;

                foreach (Ped member in flyover.Crew)
                {
                    if (member != null && member.Exists() && member.Handle == ped.Handle)
                        return true;
                }
            }
            return false;
        }

        private Blip CreateBlip(Entity entity, EventDefinition definition)
        {
            return _createBlip(entity, definition);
        }

        private GangProfile ResolveGang(EventDefinition definition)
        {
            return _resolveGang(definition);
        }

        private static bool HasFlyover(EventDefinition definition)
        {
            return !string.IsNullOrEmpty(definition.FlyoverModel);
        }

        /// <summary>
        /// Ped-only means a flyover model is set and the definition has no vehicles. Only these
        /// flyovers set the cooldown in TrySpawnFlyover.
        /// </summary>
        public static bool IsPedOnlyFlyover(EventDefinition definition)
        {
            return HasFlyover(definition) && definition.Vehicles.Count == 0;
        }

        /// <summary>
        /// Checks run in a fixed order: model present, capacity, chance roll, spawn. A failure at
        /// any step returns without setting a cooldown.
        /// </summary>
        public void TrySpawnFlyover(EventDefinition definition, Vector3 target, int now, Ped interactionPed = null)
        {
            if (!HasFlyover(definition))
                return;

            if (ActiveCount() >= _config.MaxFlyovers)
            {
                DebugUtils.LogState(_config, StringTable.FlyoverStateKey() + definition.Name, StringTable.FlyoverStatePrefix() + definition.Name + StringTable.FlyoverLimitText() + string.Format(StringTable.FlyoverLimitFormat(), _config.MaxFlyovers));
                return;
            }

            // Next(100) yields 0 to 99. A FlyoverChance of 30 therefore passes on rolls 0 to 29
            // (30%), 100 or more always passes, and 0 never does.
            if (_random.Next(100) >= definition.FlyoverChance)
                return;

            if (!SpawnFlyover(definition, target, interactionPed))
            {
                DebugUtils.LogState(_config, StringTable.FlyoverStateKey() + definition.Name, StringTable.FlyoverStatePrefix() + definition.Name + StringTable.FlyoverSpawnFailedText() + definition.FlyoverModel + StringTable.FlyoverSpawnFailedSuffix());
                return;
            }

            DebugUtils.LogState(_config, StringTable.FlyoverStateKey() + definition.Name, StringTable.FlyoverStatePrefix() + definition.Name + StringTable.FlyoverSpawnedText());

            // The cooldown is measured from the now passed in by the caller, not from
            // Game.GameTime.
            if (IsPedOnlyFlyover(definition))
                _cooldowns[definition.Name] = now + definition.Cooldown;
        }

        private int ActiveCount()
        {
            return _flyovers.Count;
        }

        private bool SpawnFlyover(EventDefinition definition, Vector3 target, Ped interactionPed = null)
        {
            // Waits up to 2000 ms for the model to load. On failure the request is released so the
            // model is not held.
            Model heliModel = new Model(Function.Call<int>(Hash.GET_HASH_KEY, definition.FlyoverModel));
            if (!heliModel.Request(2000))
            {
                heliModel.MarkAsNoLongerNeeded();
                return false;
            }

            bool rappel = string.Equals(definition.FlyoverInsertionMode, StringTable.InsertionModeRappel(), StringComparison.OrdinalIgnoreCase);
            // An explicit positive altitude wins. Otherwise rappel flights use 12 and every other
            // mode uses 20, so rappellers drop from lower.
            float altitude = definition.FlyoverAltitude > 0f ? definition.FlyoverAltitude : rappel ? 12f : 20f;
            float spawnDistance = definition.FlyoverSpawnDistance > 0f ? definition.FlyoverSpawnDistance : 180f;

            // Offsets the spawn point in a random horizontal direction. With the default 180, the
            // helicopter appears about 180 units from the target, raised to target.Z plus
            // altitude.
            Vector3 spawnPosition = target + Vector3.RandomXY() * spawnDistance;
            spawnPosition.Z = target.Z + altitude;

            Vehicle heli = World.CreateVehicle(heliModel, spawnPosition, 0f);
            heliModel.MarkAsNoLongerNeeded();
            if (heli == null)
                return false;

            // Marked as a mission entity so the game does not clean it up while this class still
            // tracks it.
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, heli.Handle, true, true);
            Function.Call(Hash.SET_HELI_BLADES_FULL_SPEED, heli.Handle);
            Function.Call(Hash.SET_VEHICLE_MOD_KIT, heli.Handle, 0);
            Function.Call(Hash.SET_VEHICLE_LIVERY, heli.Handle, 0);
            Function.Call(Hash.SET_VEHICLE_COLOURS, heli.Handle, 0, 0);

            Model pilotModel = GetPilotModel(definition);
            // The pilot is created only if its model loads within 1500 ms. Without a pilot the
            // helicopter is deleted, so no empty aircraft is left behind.
            Ped pilot = pilotModel.Request(1500) ? heli.CreatePedOnSeat(VehicleSeat.Driver, pilotModel) : null;
            PedUtils.SetupLawPed(pilot);
            pilotModel.MarkAsNoLongerNeeded();
            if (pilot == null)
            {
                heli.Delete();
                return false;
            }

            // Lets the pilot react to world events instead of ignoring them.
            pilot.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, pilot.Handle, false);

            GangProfile pilotGang = ResolveGang(definition);
            // Raw native call, made only when the resolved gang profile disallows pilot vehicle
            // weapons.
            if (pilotGang != null && !pilotGang.PilotCanUseVehicleWeapons)
                Function.Call((Hash)1167633802770068714L, heli.Handle, true);

            // Rolled once. Rappel uses it to size the crew and reinforcements, and parachute mode
            // stores it as Ordinal for the jumper count.
            int pedCount = definition.RollPedCount(_random);
            bool parachute = string.Equals(definition.FlyoverInsertionMode, StringTable.InsertionModeParachute(), StringComparison.OrdinalIgnoreCase);
            bool military = IsMilitaryModel(definition.FlyoverModel);
            // Resolved here only so its hash can be stored as Seed for rappel reinforcements.
            // GetCrewModel picks at random, so this can differ from the model SpawnCrew uses.
            Model crewModel = GetCrewModel(definition, military);
            // Parachute mode seats no crew; the jumpers are created next to the helicopter later
            // by SpawnParachuters.
            List<Ped> crew = parachute ? new List<Ped>() : SpawnCrew(definition, heli, pedCount);

            if (definition.FlyoverSearchlight)
                Function.Call(Hash.SET_VEHICLE_SEARCHLIGHT, heli.Handle, true, true);

            Blip blip = definition.BlipEnabled ? CreateBlip(heli, definition) : null;
            GangProfile gang = ResolveGang(definition);
            // Captured only when the flyover should last until the interaction ends.
            // UpdateFlyovers cuts the orbit short once this interaction leaves ActiveInteractions.
            Interaction interaction = definition.FlyoverUntilInteractionEnds && interactionPed != null && interactionPed.Exists() ? PedQuery.FindInteraction(interactionPed) : null;

            // Damage starts as the orbit deadline (FlyoverDurationMs, or 20000 ms). Index is the
            // rappel shortfall: for example, pedCount 5 with 2 seated leaves 3 reinforcements.
            _flyovers.Add(new ConquestUnit
            {
                Interaction = interaction,
                Vehicle = heli,
                Pedestrian = pilot,
                Crew = crew,
                Position = target,
                Altitude = altitude,
                IsLeader = definition.FlyoverMegaphone,
                Damage = Game.GameTime + (definition.FlyoverDurationMs > 0 ? definition.FlyoverDurationMs : 20000),
                Marker = blip,
                Note = definition.FlyoverInsertionMode,
                Goal = target,
                Ordinal = pedCount,
                Gang = gang?.GangId ?? GangId.None,
                Index = rappel ? Math.Max(0, pedCount - crew.Count) : 0,
                Seed = rappel ? crewModel.Hash : 0,
                IsVisible = military
            });

            DebugUtils.Log(_config, string.Format(StringTable.FlyoverCreatedFormat(), definition.Name, definition.FlyoverModel, target));
            return true;
        }

        /// <summary>
        /// Fallback order: explicit pilot model, then a random model from the resolved gang, then
        /// the default pilot model.
        /// </summary>
        private Model GetPilotModel(EventDefinition definition)
        {
            if (!string.IsNullOrEmpty(definition.FlyoverPilotModel))
                return new Model(Function.Call<int>(Hash.GET_HASH_KEY, definition.FlyoverPilotModel));

            GangProfile gang = ResolveGang(definition);
            if (gang != null)
            {
                List<int> models = PedUtils.GetModelHashesForGang(_config, gang.GangId);
                if (models.Count > 0)
                    return new Model(models[_random.Next(models.Count)]);
            }

            return new Model(Function.Call<int>(Hash.GET_HASH_KEY, StringTable.DefaultPilotModel()));
        }

        /// <summary>
        /// Releases crew and survivors to the game without deleting them, so they stay in the world
        /// until normal cleanup.
        /// </summary>
        private static void ReleaseCrew(ConquestUnit flyover)
        {
            if (flyover?.Crew == null)
                return;

            foreach (Ped member in flyover.Crew)
            {
                if (member != null && member.Exists())
                    member.MarkAsNoLongerNeeded();
            }

            foreach (Ped survivor in flyover.Survivors)
            {
                if (survivor != null && survivor.Exists())
                    survivor.MarkAsNoLongerNeeded();
            }
        }

        /// <summary>
        /// Uses the resolved gang, or Army for military helicopter models, or Cop otherwise. Falls
        /// back to the pilot model when that gang has no model hashes.
        /// </summary>
        private Model GetCrewModel(EventDefinition definition, bool military)
        {
            GangProfile gang = ResolveGang(definition);
            GangId gangId = gang != null ? gang.GangId : military ? GangId.Army : GangId.Cop;
            List<int> models = PedUtils.GetModelHashesForGang(_config, gangId);
            if (models.Count > 0)
                return new Model(models[_random.Next(models.Count)]);

            return GetPilotModel(definition);
        }

        /// <summary>
        /// A model counts as military if its name contains any of four keys, ignoring case.
        /// </summary>
        private static bool IsMilitaryModel(string model)
        {
            return !string.IsNullOrEmpty(model)
                && (model.IndexOf(StringTable.MilitaryModelKey1(), StringComparison.OrdinalIgnoreCase) >= 0
                    || model.IndexOf(StringTable.MilitaryModelKey2(), StringComparison.OrdinalIgnoreCase) >= 0
                    || model.IndexOf(StringTable.MilitaryModelKey3(), StringComparison.OrdinalIgnoreCase) >= 0
                    || model.IndexOf(StringTable.MilitaryModelKey4(), StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private List<Ped> SpawnCrew(EventDefinition definition, Vehicle heli, int requested)
        {
            List<Ped> crew = new List<Ped>();
            if (heli == null || !heli.Exists())
                return crew;

            bool military = IsMilitaryModel(definition.FlyoverModel);
            Model model = GetCrewModel(definition, military);
            if (!model.Request(1500))
            {
                model.MarkAsNoLongerNeeded();
                return crew;
            }

            // The seat count includes the driver, so a value of 1 or less means there is no seat
            // for crew.
            int seatCount = Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, heli.Model.Hash);
            if (seatCount <= 1)
            {
                model.MarkAsNoLongerNeeded();
                return crew;
            }

            bool rappel = string.Equals(definition.FlyoverInsertionMode, StringTable.InsertionModeRappel(), StringComparison.OrdinalIgnoreCase);
            // Rappel uses only the two rear seats. Other modes use seat indexes 0 to seatCount-2,
            // so a seatCount of 4 gives three non-driver seats.
            VehicleSeat[] seats = rappel
                ? new[] { VehicleSeat.LeftRear, VehicleSeat.RightRear }
                : Enumerable.Range(0, seatCount - 1).Select(i => (VehicleSeat)i).ToArray();

            // A request of zero or less fills every listed seat. Otherwise the request is capped
            // by the seats: requesting 5 with two rear seats yields at most 2.
            int wanted = requested > 0 ? Math.Min(requested, seats.Length) : seats.Length;
            for (int i = 0; i < seats.Length && crew.Count < wanted; i++)
            {
                VehicleSeat seat = seats[i];
                if (!heli.IsSeatFree(seat))
                    continue;

                Ped member;
                // A seat whose ped creation throws is skipped and the loop moves on to the next
                // seat.
                try
                {
                    member = heli.CreatePedOnSeat(seat, model);
                }
                catch
                {
                    continue;
                }

                if (member == null || !member.Exists())
                    continue;

                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, member.Handle, true, true);
                PedUtils.SetupLawPed(member);
                // Combat attribute 3 is switched off while seated and switched back on in
                // UpdateRappel as the member rappels.
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, member.Handle, 2, true);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, member.Handle, 3, false);
                member.CanBeDraggedOutOfVehicle = false;
                member.Armor = 100;

                // Military helicopter crews get sniper rifles and all other crews get carbines;
                // SpawnReinforcements repeats this choice through IsVisible.
                WeaponHash weapon = WeaponHash.CarbineRifle;
                if (military)
                {
                    weapon = WeaponHash.SniperRifle;
                }
                member.Weapons.Give(weapon, 999, true, true);
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, member.Handle, weapon, true);
                member.Weapons.Select(weapon);
                crew.Add(member);
            }

            // Rappel shortfalls are not logged because SpawnFlyover carries them in Index as
            // reinforcements.
            if (!rappel && requested > crew.Count)
                DebugUtils.Log(_config, string.Format(StringTable.CrewShortFormat(), requested, crew.Count));

            model.MarkAsNoLongerNeeded();
            return crew;
        }

        /// <summary>
        /// Height bounds come from the truncated target height: for z 32.7, the height is 32, the
        /// upper bound 47 and the lower bound max(10, 17) = 17.
        /// </summary>
        private static void TaskHeliTo(Ped pilot, Vehicle heli, float x, float y, float z, float speed)
        {
            int height = (int)z;
            Function.Call(Hash.TASK_HELI_MISSION, pilot.Handle, heli.Handle, 0, 0, x, y, z, 4, speed, 5f, -1f, height + 15, (int)Math.Max(10f, height - 15f), -1f, 0);
        }

        /// <summary>
        /// Expects the current game time on each call. Each unit goes through cleanup if dead, then
        /// insertion or orbit, then departure, then removal.
        /// </summary>
        public void UpdateFlyovers(int now)
        {
            for (int i = _flyovers.Count - 1; i >= 0; i--)
            {
                ConquestUnit flyover = _flyovers[i];

                // A missing or dead helicopter or pilot ends the unit at once. Blip, vehicle,
                // pilot and crew are released or dismissed rather than deleted.
                if (flyover.Vehicle == null || !flyover.Vehicle.Exists() || flyover.Vehicle.IsDead
                    || flyover.Pedestrian == null || !flyover.Pedestrian.Exists() || flyover.Pedestrian.IsDead)
                {
                    if (flyover.Marker != null && flyover.Marker.Exists())
                        flyover.Marker.Delete();

                    if (flyover.Vehicle != null && flyover.Vehicle.Exists())
                        PedQuery.DismissVehicle(flyover.Vehicle, null, null, false);

                    if (flyover.Pedestrian != null && flyover.Pedestrian.Exists())
                        flyover.Pedestrian.MarkAsNoLongerNeeded();

                    ReleaseCrew(flyover);
                    _flyovers.RemoveAt(i);
                    continue;
                }

                // A unit is inserting while an insertion mode is recorded and either HasWeapon is
                // still false (drops not finished) or parachuters are still in the air.
                bool inserting = flyover.Note != null && (!flyover.HasWeapon || flyover.Survivors.Count > 0);

                // Once the linked interaction ends, the deadline is set to now, so the departure
                // branch below runs in this same pass.
                if (!flyover.IsHostile && !inserting && flyover.Interaction != null && !PedQuery.ActiveInteractions.Contains(flyover.Interaction))
                {
                    DebugUtils.Log(_config, StringTable.InteractionEndedText() + string.Format(StringTable.InteractionEndedFormat(), Math.Max(0, flyover.Damage - now)));
                    flyover.Damage = now;
                }

                // While inserting, the deadline is ignored, so a long rappel can keep the unit
                // past Damage until HasWeapon is set.
                if (!flyover.IsHostile && (now < flyover.Damage || inserting))
                {
                    if (inserting)
                        UpdateInsertion(flyover, now);
                    else
                        UpdateOrbit(flyover, now);
                }
                else if (!flyover.IsHostile)
                {
                    Vector3 heliPosition = flyover.Vehicle.Position;
                    Vector3 exit = heliPosition + Vector3.RandomXY() * 900f;
                    TaskHeliTo(flyover.Pedestrian, flyover.Vehicle, exit.X, exit.Y, heliPosition.Z, 10f);
                    PedQuery.DismissVehicle(flyover.Vehicle, null, null, false);
                    flyover.Pedestrian.KeepTaskWhenMarkedAsNoLongerNeeded = true;
                    flyover.Pedestrian.MarkAsNoLongerNeeded();
                    ReleaseCrew(flyover);

                    if (flyover.Marker != null && flyover.Marker.Exists())
                        flyover.Marker.Delete();

                    // IsHostile marks the unit as leaving. It stays in the list for 15 more
                    // seconds so ContainsPed still matches its peds.
                    flyover.IsHostile = true;
                    flyover.Damage = now + 15000;
                }
                else if (now >= flyover.Damage)
                {
                    _flyovers.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Deletes the blip, crew, pilot and helicopter outright, unlike the release path in
        /// UpdateFlyovers. Survivors are left untouched.
        /// </summary>
        public void ClearFlyovers()
        {
            foreach (ConquestUnit flyover in _flyovers)
            {
                if (flyover == null)
                    continue;

                if (flyover.Marker != null && flyover.Marker.Exists())
                    flyover.Marker.Delete();

                if (flyover.Crew != null)
                {
                    foreach (Ped member in flyover.Crew)
                    {
                        if (member != null && member.Exists())
                            member.Delete();
                    }
                }

                if (flyover.Pedestrian != null && flyover.Pedestrian.Exists())
                    flyover.Pedestrian.Delete();

                if (flyover.Vehicle != null && flyover.Vehicle.Exists())
                    flyover.Vehicle.Delete();
            }
            _flyovers.Clear();
        }

        /// <summary>
        /// Ignores altitude, so a helicopter directly above the target counts as distance 0.
        /// </summary>
        private float HorizontalDistanceToTarget(ConquestUnit flyover)
        {
            float dx = flyover.Vehicle.Position.X - flyover.Position.X;
            float dy = flyover.Vehicle.Position.Y - flyover.Position.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Any Note other than the rappel or parachute mode does nothing here.
        /// </summary>
        private void UpdateInsertion(ConquestUnit flyover, int now)
        {
            if (string.Equals(flyover.Note, StringTable.InsertionModeRappel(), StringComparison.OrdinalIgnoreCase))
            {
                UpdateRappel(flyover, now);
                return;
            }

            if (string.Equals(flyover.Note, StringTable.InsertionModeParachute(), StringComparison.OrdinalIgnoreCase))
                UpdateParachute(flyover, now);
        }

        /// <summary>
        /// Sequence of 0 means the drop has not started. While more than 100 units away
        /// horizontally, the helicopter keeps orbiting, which brings it in.
        /// </summary>
        private void UpdateRappel(ConquestUnit flyover, int now)
        {
            if (flyover.Sequence == 0)
            {
                if (HorizontalDistanceToTarget(flyover) > 100f)
                {
                    UpdateOrbit(flyover, now);
                    return;
                }

                // The first drop waits 2.5 s so the helicopter can settle into the hover.
                flyover.Sequence = now;
                flyover.Count = now + 2500;
                // Two peds per wave, rounded up. Ordinal 5 gives 3 waves and a hold of 75000 ms,
                // and Ordinal 0 still gives 1 wave and 61000 ms. Max keeps any later deadline.
                int waves = Math.Max(1, (flyover.Ordinal + 1) / 2);
                int holdMs = 54000 + 7000 * waves;
                flyover.Damage = Math.Max(flyover.Damage, now + holdMs);
                DebugUtils.Log(_config, string.Format(StringTable.RappelStartFormat(), flyover.Ordinal, waves, flyover.Crew.Count, flyover.Index, holdMs, flyover.Vehicle.Position.Z - flyover.Position.Z));
            }

            HoldHover(flyover, now);

            // Reinforcements fill the rear seats only after every seated member has been dropped
            // (Level has reached the crew count) and some are still owed.
            if (flyover.Level >= flyover.Crew.Count && flyover.Index > 0)
            {
                int spawned = SpawnReinforcements(flyover);
                if (spawned > 0)
                {
                    // Makes sure the new arrivals get at least 1.5 s in their seats before the
                    // next drop.
                    flyover.Count = Math.Max(flyover.Count, now + 1500);
                    DebugUtils.Log(_config, string.Format(StringTable.ReinforcementsFormat(), spawned, flyover.Index));
                }
            }

            // Count holds the time of the next drop. Above speed 8 the drop is retried every
            // second until the hover steadies.
            if (flyover.Level < flyover.Crew.Count && now >= flyover.Count)
            {
                float speed = flyover.Vehicle.Speed;
                float height = flyover.Vehicle.Position.Z - flyover.Position.Z;
                if (speed > 8f)
                {
                    flyover.Count = now + 1000;
                    DebugUtils.Log(_config, string.Format(StringTable.HoverTooFastFormat(), speed, height));
                    return;
                }

                int dropped = 0;
                // Drops at most two live members per wave. Dead or missing entries still advance
                // Level but do not count toward the two.
                while (flyover.Level < flyover.Crew.Count && dropped < 2)
                {
                    Ped member = flyover.Crew[flyover.Level++];
                    if (member != null && member.Exists() && !member.IsDead)
                    {
                        member.CanBeDraggedOutOfVehicle = true;
                        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, member.Handle, 3, true);
                        Function.Call(Hash.TASK_RAPPEL_FROM_HELI, member.Handle, 10f);
                        // The drop time stored here is what UpdateFlankers measures FlankDelayMs
                        // from.
                        flyover.DamageByHandle[member.Handle] = now;
                        dropped++;
                    }
                }

                flyover.Count = now + 4500;
                flyover.Cost = now;
                DebugUtils.Log(_config, string.Format(StringTable.RappelDropFormat(), dropped, flyover.Level, flyover.Crew.Count, speed, height));
            }

            UpdateFlankers(flyover, now);
            ReleaseRappelledCrew(flyover, now);

            // Insertion ends only when everyone is dropped, no reinforcements are owed and
            // ReleaseRappelledCrew has emptied the crew. The unit then orbits for 30 s before
            // leaving.
            if (flyover.Level < flyover.Crew.Count)
                return;
            if (flyover.Index > 0)
                return;
            if (flyover.Crew.Count > 0)
                return;

            flyover.HasWeapon = true;
            flyover.Damage = now + 30000;
        }

        /// <summary>
        /// A dropped member qualifies once 24 s have passed since its drop. SeenHandles ensures
        /// each member is handled once, and the first qualifier starts the release timer in
        /// Lifetime.
        /// </summary>
        private void UpdateFlankers(ConquestUnit flyover, int now)
        {
            foreach (Ped member in flyover.Crew)
            {
                int droppedAt;
                if (member == null || !member.Exists() || member.IsDead
                    || flyover.SeenHandles.Contains(member.Handle)
                    || !flyover.DamageByHandle.TryGetValue(member.Handle, out droppedAt)
                    || now - droppedAt < FlankDelayMs)
                    continue;

                flyover.SeenHandles.Add(member.Handle);
                if (!flyover.IsFlanking)
                {
                    flyover.IsFlanking = true;
                    flyover.Lifetime = now;
                    flyover.Spawned = now;
                }

                member.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, member.Handle, false);
                member.Weapons.Give(WeaponHash.CarbineRifle, 999, true, true);
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, member.Handle, WeaponHash.CarbineRifle, true);
                member.KeepTaskWhenMarkedAsNoLongerNeeded = true;

                // Members still in the helicopter are marked as seen but are not sent;
                // ReleaseRappelledCrew handles them after the timeout.
                if (!member.IsInVehicle())
                    SendToTarget(member, flyover.Position);

                DebugUtils.Log(_config, string.Format(StringTable.FlankFormat(), member.Handle, now - droppedAt));
            }
        }

        /// <summary>
        /// Re-issues the hover task at most every 2 s, with Weight holding the time of the last
        /// issue.
        /// </summary>
        private void HoldHover(ConquestUnit flyover, int now)
        {
            if (flyover?.Vehicle == null || !flyover.Vehicle.Exists() || flyover.Pedestrian == null || !flyover.Pedestrian.Exists())
                return;

            if (now - flyover.Weight < 2000)
                return;

            // Hovers at least 10 above the target: Altitude 12 hovers at target.Z + 12, and
            // Altitude 6 is raised to target.Z + 10.
            float hoverZ = flyover.Position.Z + Math.Max(10f, flyover.Altitude);
            TaskHeliTo(flyover.Pedestrian, flyover.Vehicle, flyover.Position.X, flyover.Position.Y, hoverZ, 3f);
            flyover.Weight = now;
        }

        /// <summary>
        /// Fills free rear seats up to Index using the Seed model and subtracts the number spawned.
        /// For example, Index 3 with two free seats spawns 2 and leaves Index at 1.
        /// </summary>
        private int SpawnReinforcements(ConquestUnit flyover)
        {
            if (flyover?.Vehicle == null || !flyover.Vehicle.Exists() || flyover.Index <= 0 || flyover.Seed == 0)
                return 0;

            Model model = new Model(flyover.Seed);
            if (!model.Request(1000))
            {
                model.MarkAsNoLongerNeeded();
                return 0;
            }

            int spawned = 0;
            foreach (VehicleSeat seat in new[] { VehicleSeat.LeftRear, VehicleSeat.RightRear })
            {
                if (spawned >= flyover.Index)
                    break;

                if (!flyover.Vehicle.IsSeatFree(seat))
                    continue;

                Ped member;
                try
                {
                    member = flyover.Vehicle.CreatePedOnSeat(seat, model);
                }
                catch
                {
                    continue;
                }

                if (member == null || !member.Exists())
                    continue;

                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, member.Handle, true, true);
                PedUtils.SetupLawPed(member);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, member.Handle, 2, true);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, member.Handle, 3, false);
                member.CanBeDraggedOutOfVehicle = false;
                member.Armor = 100;

                WeaponHash weapon = flyover.IsVisible ? WeaponHash.SniperRifle : WeaponHash.CarbineRifle;
                member.Weapons.Give(weapon, 999, true, true);
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, member.Handle, weapon, true);
                member.Weapons.Select(weapon);

                flyover.Crew.Add(member);
                spawned++;
            }

            flyover.Index -= spawned;
            model.MarkAsNoLongerNeeded();
            return spawned;
        }

        /// <summary>
        /// The timeout starts 30 s after the first flanker. From then on every remaining member is
        /// released wherever it is.
        /// </summary>
        private void ReleaseRappelledCrew(ConquestUnit flyover, int now)
        {
            bool timedOut = flyover.IsFlanking && now - flyover.Lifetime > CrewReleaseMs;

            for (int i = flyover.Crew.Count - 1; i >= 0; i--)
            {
                Ped member = flyover.Crew[i];
                if (member == null || !member.Exists() || member.IsDead)
                {
                    // Removing an entry below Level moves Level down with it, so it still points
                    // at the next undropped member. For example, Level 2 becomes 1 after index 0
                    // is removed.
                    flyover.Crew.RemoveAt(i);
                    if (i < flyover.Level)
                        flyover.Level--;
                    continue;
                }

                if (!timedOut && !flyover.SeenHandles.Contains(member.Handle))
                    continue;

                if (member.IsInVehicle() && !timedOut)
                    continue;

                float distance = member.Position.DistanceTo(flyover.Position);
                // A flanker on foot farther than RegroupDistance is re-sent every 5 s. One within
                // range, or any member once timed out, is released and removed.
                if (!member.IsInVehicle() && distance > RegroupDistance && !timedOut)
                {
                    if (now - flyover.Spawned > 5000)
                        SendToTarget(member, flyover.Position);
                }
                else
                {
                    member.KeepTaskWhenMarkedAsNoLongerNeeded = true;
                    member.MarkAsNoLongerNeeded();
                    flyover.Crew.RemoveAt(i);
                    if (i < flyover.Level)
                        flyover.Level--;
                }
            }

            // Spawned throttles the re-send. It advances only after a 5 s gap, so every member is
            // re-sent in the same pass.
            if (now - flyover.Spawned > 5000)
                flyover.Spawned = now;

            if (timedOut && flyover.Crew.Count == 0)
                DebugUtils.Log(_config, StringTable.CrewReleasedText());
        }

        /// <summary>
        /// Clears current tasks so the navigation task takes over at once, with the stop radius set
        /// to RegroupDistance.
        /// </summary>
        private static void SendToTarget(Ped ped, Vector3 target)
        {
            Function.Call(Hash.CLEAR_PED_TASKS, ped.Handle);
            Function.Call(Hash.SET_PED_KEEP_TASK, ped.Handle, true);
            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, ped.Handle, target.X, target.Y, target.Z, 2f, -1, RegroupDistance, false, 0f);
        }

        /// <summary>
        /// Once the jumpers are spawned (HasWeapon set), each tick only releases the ones that have
        /// landed. Until then the helicopter orbits inward to within 100 units.
        /// </summary>
        private void UpdateParachute(ConquestUnit flyover, int now)
        {
            if (flyover.HasWeapon)
            {
                ReleaseLandedParachuters(flyover);
                return;
            }

            if (HorizontalDistanceToTarget(flyover) > 100f)
            {
                UpdateOrbit(flyover, now);
                return;
            }

            SpawnParachuters(flyover);
            flyover.HasWeapon = true;
            // All jumpers spawn in one pass, and the unit then orbits for 15 s. Because inserting
            // stays true while Survivors is non-empty, the unit is held until every jumper lands
            // or dies.
            flyover.Damage = now + 15000;
            DebugUtils.Log(_config, string.Format(StringTable.ParachuteDropFormat(), flyover.Ordinal));
        }

        private void SpawnParachuters(ConquestUnit flyover)
        {
            // Uses the gang stored on the unit, which is GangId.None when no gang resolved. With
            // no model hashes no one jumps, but HasWeapon is still set by the caller.
            List<int> models = PedUtils.GetModelHashesForGang(_config, flyover.Gang);
            if (models.Count == 0)
                return;

            Vector3 origin = flyover.Vehicle.Position;
            for (int i = 0; i < flyover.Ordinal; i++)
            {
                Model model = new Model(models[_random.Next(models.Count)]);
                if (!model.Request(1000))
                {
                    model.MarkAsNoLongerNeeded();
                    continue;
                }

                // Jumpers appear within ±5 units horizontally of the helicopter and aim for a
                // point within ±15 units of Goal.
                Vector3 spawnPosition = origin + new Vector3((float)((_random.NextDouble() - 0.5) * 10d), (float)((_random.NextDouble() - 0.5) * 10d), 0f);
                Ped jumper = World.CreatePed(model, spawnPosition, 0f);
                model.MarkAsNoLongerNeeded();
                if (jumper == null || !jumper.Exists())
                    continue;

                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, jumper.Handle, true, true);
                PedUtils.SetupLawPed(jumper);
                jumper.Armor = 100;
                jumper.Weapons.Give(WeaponHash.Parachute, 1, true, true);
                // The carbine is given without equipping it, so the parachute stays selected for
                // the fall.
                jumper.Weapons.Give(WeaponHash.CarbineRifle, 999, false, true);

                Vector3 landing = flyover.Goal + new Vector3((float)((_random.NextDouble() - 0.5) * 30d), (float)((_random.NextDouble() - 0.5) * 30d), 0f);
                Function.Call(Hash.TASK_PARACHUTE_TO_TARGET, jumper.Handle, landing.X, landing.Y, landing.Z);

                jumper.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, jumper.Handle, false);
                flyover.Survivors.Add(jumper);
            }
        }

        /// <summary>
        /// A jumper counts as landed once its height above ground is no greater than 2. It is then
        /// armed, released and dropped from Survivors.
        /// </summary>
        private void ReleaseLandedParachuters(ConquestUnit flyover)
        {
            for (int i = flyover.Survivors.Count - 1; i >= 0; i--)
            {
                Ped jumper = flyover.Survivors[i];
                if (jumper == null || !jumper.Exists() || jumper.IsDead)
                {
                    flyover.Survivors.RemoveAt(i);
                }
                else if (!(Function.Call<float>(Hash.GET_ENTITY_HEIGHT_ABOVE_GROUND, jumper.Handle) > 2f))
                {
                    jumper.Weapons.Give(WeaponHash.CarbineRifle, 999, true, true);
                    Function.Call(Hash.SET_CURRENT_PED_WEAPON, jumper.Handle, WeaponHash.CarbineRifle, true);
                    jumper.KeepTaskWhenMarkedAsNoLongerNeeded = true;
                    jumper.MarkAsNoLongerNeeded();
                    flyover.Survivors.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Advances the circling pattern around Position and plays megaphone lines when the unit is
        /// a leader.
        /// </summary>
        private void UpdateOrbit(ConquestUnit flyover, int now)
        {
            Vector3 heliPosition = flyover.Vehicle.Position;
            float dx = heliPosition.X - flyover.Position.X;
            float dy = heliPosition.Y - flyover.Position.Y;
            float distance = (float)Math.Sqrt(dx * dx + dy * dy);

            // The first megaphone line plays when a leader comes within 130 units. IsInCover then
            // records that it has spoken, and Ticks holds the time for the next line.
            if (flyover.IsLeader && !flyover.IsInCover && distance < 130f)
            {
                PedSpeech.PlayLine(flyover.Pedestrian, StringTable.MegaphoneSpeechA());
                flyover.IsInCover = true;
                flyover.Ticks = now + _random.Next(10000, 30000);
            }

            bool reached = heliPosition.DistanceTo(flyover.Heading) < OrbitReachDistance;
            // Kills holds the time of the last waypoint. A waypoint older than 7 s is replaced
            // even if it was never reached.
            bool stale = now - flyover.Kills > 7000;
            if (!flyover.IsAiming || reached || stale)
            {
                // Elapsed is the orbit angle in radians. At 0.7 the waypoint sits about (30.6,
                // 25.8) from the target center at radius 40.
                flyover.Elapsed += OrbitStep;
                flyover.Heading = new Vector3(
                    flyover.Position.X + (float)Math.Cos(flyover.Elapsed) * OrbitRadius,
                    flyover.Position.Y + (float)Math.Sin(flyover.Elapsed) * OrbitRadius,
                    flyover.Position.Z + flyover.Altitude);
                flyover.IsAiming = true;
                flyover.Kills = now;
                TaskHeliTo(flyover.Pedestrian, flyover.Vehicle, flyover.Heading.X, flyover.Heading.Y, flyover.Heading.Z, 20f);
            }

            if (flyover.IsInCover && now >= flyover.Ticks)
            {
                string speech = _random.Next(2) == 0 ? StringTable.MegaphoneSpeechA() : StringTable.MegaphoneSpeechB();
                PedSpeech.PlayLine(flyover.Pedestrian, speech);
                flyover.Ticks = now + _random.Next(10000, 30000);
            }
        }
    }
}
