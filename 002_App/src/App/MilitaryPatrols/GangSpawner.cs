/*
 * Turns an existing driver and transport vehicle into a gang mission. It validates the gang
 * profile and its loadout, clones a template event, and builds per-vehicle spawn specs whose
 * models match the template seat counts. It then creates the mission through the injected factory
 * and starts it through the injected tryStart. The started mission joins the shared missions list,
 * and its peds are collected and armed. If the ped count differs from the specs' total or arming
 * fails, the mission is passed to cleanup and an empty list is returned, so callers get peds only
 * on full success.
 */
namespace App.MilitaryPatrols
{
    internal sealed class GangSpawner
    {
        private readonly InteractV.Configuration.Config config;
        private readonly System.Random random;
        private readonly System.Collections.Generic.List<ConquestMission> missions;
        private readonly System.Action<ConquestMission> cleanup;
        private readonly System.Func<ConquestMission, bool> tryStart;
        private readonly GangSpawner.SpawnEventFactory factory;

        public GangSpawner(InteractV.Configuration.Config config, System.Random random, System.Collections.Generic.List<ConquestMission> missions, System.Action<ConquestMission> cleanup, System.Func<ConquestMission, bool> tryStart, GangSpawner.SpawnEventFactory factory)
        {
            this.config = config;
            this.random = random;
            // Only the missions list is null-checked; the other dependencies are kept as passed.
            this.missions = missions ?? throw new System.ArgumentNullException(Localization.StringTable.TextSlot8863());
            this.cleanup = cleanup;
            this.tryStart = tryStart;
            this.factory = factory;
        }

        private void Cleanup(ConquestMission mission)
        {
            cleanup.Invoke(mission);
        }

        private bool TryStart(ConquestMission mission)
        {
            return tryStart.Invoke(mission);
        }

        private static int ResolveModelHash(string model)
        {
            return VehicleSpawnUtils.ResolveModelHash(model);
        }

        private static bool ModelHashAtLeast(string model, int seats)
        {
            return VehicleSpawnUtils.ModelHashAtLeast(model, seats);
        }

        private ConquestMission CreateMission(InteractV.Models.EventDefinition definition, InteractV.Models.GangProfile profile, GTA.Math.Vector3 position, InteractV.Enums.GangId gang, int startTime, System.Collections.Generic.List<InteractV.Models.SpawnVehicleSpec> vehicles = null, GTA.Ped driver = null, bool mobileResponders = false, global::App.Reporting.GangLoadout loadout = null)
        {
            return factory.Invoke(definition, profile, position, gang, startTime, vehicles, driver, mobileResponders, loadout);
        }

        public System.Collections.Generic.List<GTA.Ped> SpawnGangEvent(InteractV.Enums.GangId gang, GTA.Ped driver, GTA.Vehicle transport, System.Collections.Generic.IEnumerable<GTA.Ped> reserves)
        {
            System.Collections.Generic.List<GTA.Ped> spawned = new System.Collections.Generic.List<GTA.Ped>();
            if (config == null || config.Events == null)
            {
                return spawned;
            }
            if (transport == null || !transport.Exists())
            {
                return spawned;
            }
            if (driver == null || !driver.Exists() || driver.IsDead)
            {
                return spawned;
            }
            if (gang.IsNone)
            {
                return spawned;
            }
            InteractV.Models.GangProfile profile;
            if (!config.GangLoadouts.TryGetValue(gang, out profile) || profile == null)
            {
                InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.TextSlot8864(), gang));
                return spawned;
            }
            if (!HasUsableLoadout(profile))
            {
                InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.TextSlot8865(), gang));
                return spawned;
            }
            InteractV.Models.EventDefinition template = FindEventTemplate();
            if (template == null)
            {
                InteractV.Helpers.DebugUtils.Log(config, Localization.StringTable.TextSlot8866());
                return spawned;
            }
            System.Collections.Generic.List<InteractV.Models.SpawnVehicleSpec> specs = BuildVehicleSpecs(template, profile);
            if (specs.Count == 0)
            {
                InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.TextSlot8867(), gang));
                return spawned;
            }
            // The mission is created at the transport's position with the current game time and
            // GangId.None instead of the requested gang; the profile is assigned right after.
            ConquestMission mission = CreateMission(template, profile, transport.Position, InteractV.Enums.GangId.None, GTA.Game.GameTime, specs, driver, false, null);
            if (mission == null)
            {
                InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.TextSlot8868(), gang));
                return spawned;
            }
            mission.Profile = profile;
            // A mission that fails to start is cleaned up and never added to missions.
            if (!TryStart(mission))
            {
                InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.TextSlot8869(), gang));
                Cleanup(mission);
                return spawned;
            }
            // Arrival, driver and transport are set only after a successful start.
            mission.HasArrived = true;
            mission.Driver = driver;
            mission.Transport = transport;
            System.Collections.Generic.IEnumerable<GTA.Ped> aliveReserves = System.Linq.Enumerable.Where(reserves ?? System.Linq.Enumerable.Empty<GTA.Ped>(), ped => ped != null && ped.Exists() && !ped.IsDead);
            // Reserves keep only existing living peds, de-duplicated by handle with the first
            // occurrence kept; a null argument yields an empty list.
            mission.Reserves = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.GroupBy(aliveReserves, ped => ped.Handle), group => System.Linq.Enumerable.First(group)));
            mission.RallyPoint = transport.Position;
            mission.LastPosition = transport.Position;
            // The mission is registered before its peds are verified, so on the failure path below
            // it is already in missions when cleanup runs.
            missions.Add(mission);
            CollectPeds(mission, spawned);
            // The expected total sums PedCount over all specs, treating negatives as zero; e.g.
            // specs with 2, 2 and 4 peds expect 8. Any mismatch, either a shortfall or an excess,
            // or any ped that cannot be armed, aborts the whole event.
            int expected = System.Linq.Enumerable.Sum(specs, spec => System.Math.Max(0, spec.PedCount));
            if (spawned.Count != expected || !ArmPeds(profile, spawned))
            {
                InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.TextSlot8870(), gang, expected, spawned.Count));
                Cleanup(mission);
                spawned.Clear();
                return spawned;
            }
            InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.TextSlot8871(), gang, transport.Handle) + string.Format(Localization.StringTable.TextSlot8872(), driver.Handle, spawned.Count));
            return spawned;
        }

        /// <summary>
        /// For each template vehicle, the model pool is the profile's class with the same seat
        /// count, else the profile's general vehicle list, and the drive-by pickup list is tried
        /// when the first pool has no seat match. Each roll from RollCount adds one spec with Count
        /// 1 and a random model from the matches, copying the template's other settings.
        /// </summary>
        private System.Collections.Generic.List<InteractV.Models.SpawnVehicleSpec> BuildVehicleSpecs(InteractV.Models.EventDefinition template, InteractV.Models.GangProfile profile)
        {
            System.Collections.Generic.List<InteractV.Models.SpawnVehicleSpec> specs = new System.Collections.Generic.List<InteractV.Models.SpawnVehicleSpec>();
            System.Collections.Generic.List<InteractV.Models.SpawnVehicleSpec> templates = template?.Vehicles ?? new System.Collections.Generic.List<InteractV.Models.SpawnVehicleSpec>();
            foreach (InteractV.Models.SpawnVehicleSpec spec in templates)
            {
                if (spec == null)
                {
                    continue;
                }
                int seats = spec.PedCount;
                System.Collections.Generic.List<InteractV.Models.VehicleClassSpec> classes = profile?.VehicleClasses ?? new System.Collections.Generic.List<InteractV.Models.VehicleClassSpec>();
                // The first class with exactly this seat count and a non-empty model list wins.
                InteractV.Models.VehicleClassSpec vehicleClass = System.Linq.Enumerable.FirstOrDefault(classes, c => c != null && c.Seats == seats && c.Models != null && c.Models.Count > 0);
                System.Collections.Generic.List<string> pool;
                if (vehicleClass == null)
                {
                    pool = profile?.Vehicles ?? new System.Collections.Generic.List<string>();
                }
                else
                {
                    pool = vehicleClass.Models;
                }
                System.Collections.Generic.List<string> models = SelectModels(pool, seats);
                if (models.Count == 0 && profile?.DriveByPickupVehicles != null)
                {
                    models = SelectModels(profile.DriveByPickupVehicles, seats);
                    if (models.Count > 0)
                    {
                        InteractV.Helpers.DebugUtils.Log(config, Localization.StringTable.TextSlot8873() + profile.RefName + Localization.StringTable.TextSlot8874() + string.Format(Localization.StringTable.TextSlot8875(), seats));
                    }
                }
                if (models.Count == 0)
                {
                    // One unfillable template entry empties the result, discarding specs already
                    // built for earlier entries; the caller treats that as failure.
                    return new System.Collections.Generic.List<InteractV.Models.SpawnVehicleSpec>();
                }
                // A negative roll is treated as zero and adds no spec.
                int count = System.Math.Max(0, spec.RollCount(random));
                for (int i = 0; i < count; i++)
                {
                    specs.Add(new InteractV.Models.SpawnVehicleSpec
                    {
                        Model = models[random.Next(models.Count)],
                        GroupRef = spec.GroupRef,
                        Count = 1,
                        SpawnDistance = spec.SpawnDistance,
                        UseSiren = spec.UseSiren,
                        SpawnDelay = spec.SpawnDelay,
                        PedCount = spec.PedCount
                    });
                }
            }
            return specs;
        }

        /// <summary>
        /// Blank names and case-insensitive duplicates are dropped before the seat filter, keeping
        /// the first spelling.
        /// </summary>
        private static System.Collections.Generic.List<string> SelectModels(System.Collections.Generic.IEnumerable<string> models, int seats)
        {
            System.Collections.Generic.IEnumerable<string> named = System.Linq.Enumerable.Where(models, model => !string.IsNullOrWhiteSpace(model));
            System.Collections.Generic.IEnumerable<string> distinct = System.Linq.Enumerable.Distinct(named, System.StringComparer.OrdinalIgnoreCase);
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(distinct, model => HasMatchingSeats(model, seats)));
        }

        private static bool HasMatchingSeats(string model, int seats)
        {
            // A seat count of one or less accepts any model passing ModelHashAtLeast(model, 2);
            // larger counts need ResolveModelHash to equal the seat count exactly.
            if (seats <= 1)
            {
                return ModelHashAtLeast(model, 2);
            }
            return ResolveModelHash(model) == seats;
        }

        /// <summary>
        /// Applies the profile loadout to each ped and selects its first usable weapon. The first
        /// missing, dead or unarmable ped ends the loop with false, leaving earlier peds already
        /// armed. A null sequence counts as success.
        /// </summary>
        private static bool ArmPeds(InteractV.Models.GangProfile profile, System.Collections.Generic.IEnumerable<GTA.Ped> peds)
        {
            foreach (GTA.Ped ped in peds ?? System.Linq.Enumerable.Empty<GTA.Ped>())
            {
                if (ped == null || !ped.Exists() || ped.IsDead)
                {
                    return false;
                }
                InteractV.Helpers.PedUtils.ApplyLoadout(ped, profile, false, null);
                GTA.Weapon weapon = System.Linq.Enumerable.FirstOrDefault<GTA.Weapon>(ped.Weapons, IsUsableWeapon);
                if (weapon == null)
                {
                    return false;
                }
                ped.Weapons.Select(weapon.Hash);
            }
            return true;
        }

        private static bool IsUsableWeapon(GTA.Weapon weapon)
        {
            // A weapon qualifies only if present and not unarmed, and its group is not unarmed,
            // melee or thrown.
            return weapon != null && weapon.IsPresent && weapon.Hash != GTA.WeaponHash.Unarmed && weapon.Group != GTA.WeaponGroup.Unarmed && weapon.Group != GTA.WeaponGroup.Melee && weapon.Group != GTA.WeaponGroup.Thrown;
        }

        private static bool HasUsableLoadout(InteractV.Models.GangProfile profile)
        {
            if (profile?.Loadout == null)
            {
                return false;
            }
            // The tier ceiling defaults to 4 without an aptitude value and is raised to at least
            // 1; e.g. a ceiling of 0 still allows tier-1 items. One non-melee, named item within
            // the ceiling is enough.
            int maxTier = System.Math.Max(1, profile.Aptitude?.WeaponTierCeiling ?? 4);
            return System.Linq.Enumerable.Any(profile.Loadout, item => item != null && !item.Melee && item.Tier <= maxTier && !string.IsNullOrWhiteSpace(item.Weapon));
        }

        private static void CollectPeds(ConquestMission mission, System.Collections.Generic.List<GTA.Ped> peds)
        {
            // Adds each existing ped once, skipping any already in the list: the leader first,
            // then members, then each squad's leader and members.
            void AddPed(GTA.Ped ped)
            {
                if (ped != null && ped.Exists() && !peds.Contains(ped))
                {
                    peds.Add(ped);
                }
            }

            AddPed(mission.Leader);
            if (mission.Members != null)
            {
                foreach (GTA.Ped member in mission.Members)
                {
                    AddPed(member);
                }
            }
            if (mission.Squads == null)
            {
                return;
            }
            foreach (ConquestSquad squad in mission.Squads)
            {
                if (squad != null)
                {
                    AddPed(squad.Leader);
                    if (squad.Members != null)
                    {
                        foreach (GTA.Ped member in squad.Members)
                        {
                            AddPed(member);
                        }
                    }
                }
            }
        }

        private InteractV.Models.EventDefinition FindEventTemplate()
        {
            // Looks up the template first by a fixed name, then by arrival mode, both ignoring
            // case.
            InteractV.Models.EventDefinition template = config.Events.Find(definition => string.Equals(definition.Name, Localization.StringTable.TextSlot13240(), System.StringComparison.OrdinalIgnoreCase));
            if (template == null)
            {
                template = config.Events.Find(definition => string.Equals(definition.ArrivalMode, Localization.StringTable.TextSlot381(), System.StringComparison.OrdinalIgnoreCase));
            }
            if (template == null)
            {
                return null;
            }
            // The clone, not the configured definition, receives the overwritten arrival mode and
            // operation.
            InteractV.Models.EventDefinition copy = template.Clone();
            copy.ArrivalMode = Localization.StringTable.TextSlot381();
            copy.Operation = Localization.StringTable.TextSlot8876();
            return copy;
        }

        /// <summary>
        /// Mission factory signature; CreateMission forwards every argument to it unchanged.
        /// </summary>
        internal delegate ConquestMission SpawnEventFactory(InteractV.Models.EventDefinition definition, InteractV.Models.GangProfile profile, GTA.Math.Vector3 position, InteractV.Enums.GangId gang, int startTime, System.Collections.Generic.List<InteractV.Models.SpawnVehicleSpec> vehicles, GTA.Ped driver, bool mobileResponders, global::App.Reporting.GangLoadout loadout);
    }
}
