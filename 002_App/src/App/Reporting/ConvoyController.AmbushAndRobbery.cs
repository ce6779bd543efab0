/*
 * Runs the convoy's ambush, vehicle-hijack and shop-robbery behaviour. It picks the behaviour from
 * PendingCommand, builds a crew from the vehicle's occupants and places the resulting state object
 * on the driver's state machine. UpdateAmbush is a phase machine driven by repeated calls. It
 * moves convoyPhase from Ready (choose a spot or target) to ReadyAlt (drive there) to Busy (crew
 * on foot until SelectionPolicy succeeds or a deadline passes), then back to Ready. The phases
 * share the Rally fields, ambushCrew, doneKeys (spot labels to skip), CommandIndex (earliest time
 * for the next Dispatcher try) and LastAnimation (the last territory signature seen).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Interactions2;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class ConvoyController
    {
        /// <summary>
        /// True only when the ped exists and its state machine's current state is unfinished and is
        /// one of the four ambush or robbery state types; a finished state of those types counts as
        /// false.
        /// </summary>
        private bool IsInAmbushState(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            InteractEngine.GTA.Fsm.StateBase state = GetOrCreateStateMachine(ped).CurrentState;
            return state != null && !state.IsDone &&
                   (state is DriveByState
                    || state is DismountAssaultState
                    || state is BoardAndCruiseState
                    || state is ShopRobbery);
        }

        /// <summary>
        /// Routes on PendingCommand: OneAlt goes to the hijack path and Three to the shop robbery,
        /// before Sequencer is even checked. Every other mode needs Sequencer to supply a live
        /// target, and only ZeroAlt and One build a state. Crew relations and the speech roll run
        /// before the mode switch, so a mode that reaches the default case has already had them
        /// applied when false is returned.
        /// </summary>
        private bool TryStartAmbush(Ped leader, Vehicle vehicle, Ped driver)
        {
            if (PendingCommand == ApproachMode.OneAlt)
            {
                return TryStartVehicleHijack(vehicle, driver);
            }

            if (PendingCommand == ApproachMode.Three)
            {
                return TryStartShopRobbery(vehicle, driver);
            }

            if (Sequencer == null)
            {
                return false;
            }

            // Uses the leader's gang, or the first player affiliation when the leader has none, as
            // the attacking side passed to Sequencer.
            GangId gang = GetPedGangOrDefault(leader);
            // Sequencer reports both the victim and its gang; a false result or a dead or missing
            // victim ends the attempt before any crew member is touched.
            if (!Sequencer(gang, vehicle.Position, out Ped target, out GangId targetGang))
            {
                return false;
            }

            if (target == null || !target.Exists() || target.IsDead)
            {
                return false;
            }

            List<Ped> crew = GetVehicleOccupants(vehicle);
            if (crew.Count == 0)
            {
                return false;
            }

            ApplyAmbushRelations(crew);
            MaybeSpeakLine(crew);

            // A point 120 units from the target on the vehicle's side, e.g. vehicle at (30,0,0)
            // and target at the origin gives (120,0,0).
            Vector3 destination = GetRetreatPosition(vehicle, target);
            StateBase state;
            switch (PendingCommand)
            {
                case ApproachMode.ZeroAlt:
                    state = new DriveByState(driver, 90000, crew, target, destination, config, targetGang,
                        IsRunning, GetDrivingSpeed);
                    break;
                case ApproachMode.One:
                    state = new DismountAssaultState(driver, 90000, crew, target, destination, config, targetGang,
                        25f, 50f, DismountAssaultState.AmbushStance.Default, StringTable.AssaultScenarioName(), 0f,
                        IsRunningFlag, GetDrivingFlags);
                    break;
                default:
                    return false;
            }

            // Only the driver's machine receives the state; the crew list and target are handed to
            // that state rather than to each member.
            GetOrCreateStateMachine(driver).SetState(state);
            DebugUtils.Log(config, string.Format(StringTable.AmbushAssignedLog(), PendingCommand, target.Handle, targetGang));
            return true;
        }

        /// <summary>
        /// Needs the same Tracker that TryExecuteRobbery later calls to hand the crew off, so
        /// without it no robbery is started at all.
        /// </summary>
        private bool TryStartShopRobbery(Vehicle vehicle, Ped driver)
        {
            if (Tracker == null)
            {
                return false;
            }

            RobberyShop shop = FindNearestShop(vehicle.Position);
            if (shop == null)
            {
                return false;
            }

            List<Ped> crew = GetVehicleOccupants(vehicle);
            if (crew.Count == 0)
            {
                return false;
            }

            ApplyAmbushRelations(crew);
            MaybeSpeakLine(crew);

            // Clears every passenger's own state so the ShopRobbery on the driver is the only
            // state steering the crew it is given.
            foreach (Ped member in crew)
            {
                if (member.Handle != driver.Handle)
                {
                    GetOrCreateStateMachine(member).SetState(null);
                }
            }

            // FindBestAmbushPed is passed as a callback so the robbery state can pick a victim
            // near a position and radius of its choosing.
            GetOrCreateStateMachine(driver).SetState(new ShopRobbery(
                driver,
                240000,
                crew,
                shop,
                vehicle,
                config,
                FindBestAmbushPed,
                IsRunningState,
                GetDrivingSnapshot));

            // Remembering the shop name lets FindNearestShop skip this shop next time when another
            // one is available.
            CommandLabel = shop.Name;
            DebugUtils.Log(config, string.Format(StringTable.ShopRobberyAssignedLog(), shop.Name, shop.Position));
            return true;
        }

        /// <summary>
        /// Nearest shop to the position, ignoring shops at Vector3.Zero. When more than one shop
        /// exists, any shop named like CommandLabel (case-insensitive) is excluded. For example,
        /// with last shop A at 10 units and B at 50, B is returned. With only one shop, it is
        /// returned even if it was the last one. The result is null when the store is null or
        /// empty.
        /// </summary>
        private RobberyShop FindNearestShop(Vector3 position)
        {
            IReadOnlyList<RobberyShop> shops = RobberyShopStore.All;
            if (shops == null || shops.Count == 0)
            {
                return null;
            }

            IEnumerable<RobberyShop> candidates = shops;
            if (shops.Count > 1 && !string.IsNullOrEmpty(CommandLabel))
            {
                candidates = shops.Where(shop => !string.Equals(shop.Name, CommandLabel, StringComparison.OrdinalIgnoreCase));
            }

            return candidates
                .Where(shop => shop != null && shop.Position != Vector3.Zero)
                .OrderBy(shop => shop.Position.DistanceTo(position))
                .FirstOrDefault();
        }

        /// <summary>
        /// Filters candidates to non-player peds on foot that are alive, not in nearbyPeds, in the
        /// Commercial gang, not reserved and not handle-locked. It tracks two winners: the nearest
        /// candidate overall and the nearest one for which the native check returns true. The
        /// second is preferred, e.g. A at 5 units failing the check and B at 12 passing gives B; if
        /// none pass, A is returned.
        /// </summary>
        private Ped FindBestAmbushPed(Vector3 position, float radius)
        {
            Ped bestVisible = null;
            Ped nearest = null;
            float bestVisibleDistance = float.MaxValue;
            float nearestDistance = float.MaxValue;

            // A null result from GetPedsNear is treated as no peds, so the method returns null.
            foreach (Ped ped in PedQuery.GetPedsNear(position, radius) ?? new Ped[0])
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer || ped.IsInVehicle()) continue;
                if (nearbyPeds.Contains(ped)) continue;
                if (PedQuery.GetPedGang(config, ped) != GangId.Commercial) continue;
                if (PedQuery.IsReserved(ped, PedQuery.ReservationTag)) continue;
                if (PedQuery.IsHandleLocked(ped.Handle)) continue;

                float distance = position.DistanceTo(ped.Position);
                if (distance < nearestDistance)
                {
                    nearest = ped;
                    nearestDistance = distance;
                }

                if (Function.Call<bool>((Hash)0xE659E47AF827484BUL, ped.Handle) && distance < bestVisibleDistance)
                {
                    bestVisible = ped;
                    bestVisibleDistance = distance;
                }
            }

            return bestVisible ?? nearest;
        }

        /// <summary>
        /// Hands a finished robbery's crew to Tracker. It does nothing unless the robbery reports
        /// IsReadyToFinish and Tracker is set, and it only counts living non-player crew.
        /// </summary>
        private bool TryExecuteRobbery(ShopRobbery robbery, Ped leader)
        {
            if (robbery == null || !robbery.IsReadyToFinish || Tracker == null)
            {
                return false;
            }

            List<Ped> crew = robbery.GetCrewPeds
                .Where(p => p != null && p.Exists() && !p.IsDead && !p.IsPlayer)
                .ToList();
            if (crew.Count == 0 || leader == null || !leader.Exists() || leader.IsDead)
            {
                return false;
            }

            GangId gang = PedQuery.GetPedGang(config, leader);
            // The leader's state is cleared before Tracker is called, so if Tracker refuses, the
            // method returns false with the leader already out of its previous state.
            GetOrCreateStateMachine(leader).SetState(null);

            List<Ped> followers = crew.Where(p => p.Handle != leader.Handle).ToList();
            // Tracker gets the leader separately from the other crew, plus the robbery's victim,
            // getaway vehicle and seat mapping.
            if (!Tracker(leader, followers, robbery.GetTargetPed, gang, robbery.GetGetawayVehicle, robbery.GetSeatsByHandle))
            {
                return false;
            }

            // After a successful handoff the robbery is cancelled and every crew member is removed
            // from Group and forgotten, so the convoy stops managing them.
            robbery.CancelRobbery();
            GetOrCreateStateMachine(leader).SetState(null);

            foreach (Ped member in crew)
            {
                GroupFormationUtils.RemoveMember(Group, member);
                ForgetPed(member);
            }

            Notification.PostTicker(LocalizationUtils.Pick(StringTable.RobberyHandoffTicker(), StringTable.RobberyHandoffTickerLocalized(), config?.Language), false, true);
            FinishAmbush(false);

            // Falls back to a fixed text when the robbery has no target ped to log.
            string victimHandle = robbery.GetTargetPed?.Handle.ToString() ?? StringTable.TextSlot104();
            DebugUtils.Log(config, string.Format(StringTable.RobberyHandoffLog(), victimHandle, crew.Count));
            return true;
        }

        /// <summary>
        /// Looks for a free seat only while nearbyPeds holds fewer than 4 peds. With no seat it
        /// posts a ticker, switches PendingCommand to Zero and resumes driving, returning true
        /// because the command was handled rather than failed.
        /// </summary>
        private bool TryStartVehicleHijack(Vehicle vehicle, Ped driver)
        {
            VehicleSeat seat = nearbyPeds.Count < 4 ? FindFreeSeat(vehicle) : VehicleSeat.None;
            if (seat == VehicleSeat.None)
            {
                Notification.PostTicker(LocalizationUtils.Pick(StringTable.VehicleFullTicker(), StringTable.VehicleFullTickerLocalized(), config?.Language), false, true);
                PendingCommand = ApproachMode.Zero;
                ApplyDrivingTask(driver, vehicle);
                return true;
            }

            Ped recruit = FindNearestGangPed(vehicle.Position);
            if (recruit == null)
            {
                // The seat picked above is given back through ReleaseSeat when no recruit is
                // found.
                PedQuery.ReleaseSeat(vehicle, seat);
                return false;
            }

            // The first callback re-checks that recruit and vehicle still exist when it runs,
            // because the state may invoke it later. It sends the recruit to the seat captured
            // here. The second callback restores the driver's driving task.
            GetOrCreateStateMachine(driver).SetState(new BoardAndCruiseState(
                driver,
                recruit,
                vehicle,
                () =>
                {
                    if (recruit.Exists() && !recruit.IsDead && vehicle.Exists())
                    {
                        recruit.Task.EnterVehicle(vehicle, seat);
                    }
                },
                () => ApplyDrivingTask(driver, vehicle),
                () => IsRunningState()));

            DebugUtils.Log(config, string.Format(StringTable.HijackAssignedLog(), recruit.Handle));
            return true;
        }

        /// <summary>
        /// Returns the nearest ped of any player-affiliated gang on foot. The 25-unit cap comes
        /// from nearestDistance's start value and applies in both passes. The first pass uses spots
        /// owned by the first affiliation within 100 units, nearest spot first. It scans 20 units
        /// around each zone position and still measures distance from the given position, so a ped
        /// found at a zone 40 units away is skipped. It returns at the first zone that yields a
        /// ped.
        /// </summary>
        private Ped FindNearestGangPed(Vector3 position)
        {
            Ped nearest = null;
            float nearestDistance = 25f;

            if (config?.PlayerGangAffiliations != null && config.PlayerGangAffiliations.Count > 0)
            {
                GangId gang = config.PlayerGangAffiliations[0];
                string gangRef = gang.Ref;
                if (!string.IsNullOrEmpty(gangRef))
                {
                    var spots = new List<(GangSpot Spot, float Distance)>();
                    foreach (GangSpot spot in GangSpotStore.GetAllSpots())
                    {
                        if (!string.Equals(spot.OwnerRefName, gangRef, StringComparison.OrdinalIgnoreCase)) continue;

                        float spotDistance = spot.GetCenter().DistanceTo(position);
                        if (spotDistance < 100f)
                        {
                            spots.Add((spot, spotDistance));
                        }
                    }

                    spots.Sort((x, y) => x.Distance.CompareTo(y.Distance));

                    foreach (var entry in spots)
                    {
                        foreach (GangZonePosition zone in entry.Spot.Positions)
                        {
                            foreach (Ped ped in PedQuery.GetPedsNear(new Vector3(zone.X, zone.Y, zone.Z), 20f))
                            {
                                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer || ped.IsInVehicle()) continue;
                                if (nearbyPeds.Contains(ped)) continue;

                                GangId pedGang = PedQuery.GetPedGang(config, ped);
                                // config is non-null here because of the outer check on
                                // PlayerGangAffiliations.
                                if (!config.PlayerGangAffiliations.Contains(pedGang)) continue;

                                float distance = ped.Position.DistanceTo(position);
                                if (distance < nearestDistance)
                                {
                                    nearestDistance = distance;
                                    nearest = ped;
                                }
                            }

                            if (nearest != null)
                            {
                                return nearest;
                            }
                        }
                    }
                }
            }

            // Fallback pass around the position itself, reached when no zone produced a ped or no
            // affiliations are configured.
            foreach (Ped ped in PedQuery.GetPedsNear(position, 25f))
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer || ped.IsInVehicle()) continue;
                if (nearbyPeds.Contains(ped)) continue;

                GangId pedGang = PedQuery.GetPedGang(config, ped);
                // Without configured affiliations no ped qualifies, so the fallback returns null.
                if (config?.PlayerGangAffiliations == null || !config.PlayerGangAffiliations.Contains(pedGang)) continue;

                float distance = ped.Position.DistanceTo(position);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = ped;
                }
            }

            return nearest;
        }

        private GangId GetPedGangOrDefault(Ped ped)
        {
            var gang = PedQuery.GetPedGang(config, ped);
            if (gang == GangId.None && config?.PlayerGangAffiliations != null && config.PlayerGangAffiliations.Count > 0)
                gang = config.PlayerGangAffiliations.First();
            return gang;
        }

        /// <summary>
        /// Driver first, then the other occupants, excluding dead peds and the player. The seen
        /// handle set stops the driver from being added twice, since the driver can also appear in
        /// Occupants. A null or missing vehicle gives an empty list.
        /// </summary>
        private static List<Ped> GetVehicleOccupants(Vehicle vehicle)
        {
            var occupants = new List<Ped>();
            if (vehicle == null || !vehicle.Exists())
            {
                return occupants;
            }

            var seen = new HashSet<int>();
            Ped driver = vehicle.Driver;
            if (driver != null && driver.Exists() && !driver.IsDead && !driver.IsPlayer && seen.Add(driver.Handle))
            {
                occupants.Add(driver);
            }

            foreach (Ped occupant in vehicle.Occupants)
            {
                if (occupant != null && occupant.Exists() && !occupant.IsDead && !occupant.IsPlayer && seen.Add(occupant.Handle))
                {
                    occupants.Add(occupant);
                }
            }

            return occupants;
        }

        /// <summary>
        /// For each living ped, applies its gang relationship when a gang profile exists, then
        /// always applies player-ally protection and the combat stance.
        /// </summary>
        private void ApplyAmbushRelations(IEnumerable<Ped> peds)
        {
            foreach (Ped ped in peds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead) continue;

                GangProfile profile = PedQuery.GetGangProfile(config, ped);
                if (profile != null)
                {
                    PedUtils.ApplyGangRelationship(ped, profile);
                }

                PedUtils.ApplyPlayerAllyProtection(ped);
                ApplyCombatStance(ped, true);
            }
        }

        /// <summary>
        /// With at least one living non-player ped, plays one random key from messageKeysTertiary
        /// on one random speaker half of the time. An empty list returns before any random number
        /// is drawn.
        /// </summary>
        private void MaybeSpeakLine(IReadOnlyList<Ped> peds)
        {
            List<Ped> speakers = peds
                .Where(p => p != null && p.Exists() && !p.IsDead && !p.IsPlayer)
                .ToList();
            if (speakers.Count == 0)
            {
                return;
            }

            if (random.NextDouble() < 0.5)
            {
                PedSpeech.PlaySpeech(
                    speakers[random.Next(speakers.Count)],
                    messageKeysTertiary[random.Next(messageKeysTertiary.Length)],
                    StringTable.SpeechParams());
            }
        }

        private static Vector3 GetRetreatPosition(Vehicle vehicle, Ped target)
        {
            Vector3 offset = vehicle.Position - target.Position;
            if (offset.Length() < 1f)
            {
                return vehicle.Position;
            }

            return target.Position + offset.Normalized * 120f;
        }

        /// <summary>
        /// Default mode or null ped means not involved. Under Two, ambushCrew is checked, and under
        /// ThreeAlt, ManagedPeds, both by handle. A miss there still falls through to the convoy
        /// driver's unfinished state and its OwnedCrewHandles.
        /// </summary>
        private bool IsPedInvolvedInAmbush(Ped ped)
        {
            if (PendingCommand == default(ApproachMode) || ped == null)
            {
                return false;
            }

            if (PendingCommand == ApproachMode.Two && ambushCrew.Any(p => p != null && p.Handle == ped.Handle))
            {
                return true;
            }

            if (PendingCommand == ApproachMode.ThreeAlt && ManagedPeds.Any(p => p != null && p.Handle == ped.Handle))
            {
                return true;
            }

            if (convoyDriver == null || !convoyDriver.Exists())
            {
                return false;
            }

            InteractEngine.GTA.Fsm.StateBase state = GetOrCreateStateMachine(convoyDriver).CurrentState;
            return state != null && !state.IsDone && state.OwnedCrewHandles.Contains(ped.Handle);
        }

        /// <summary>
        /// ZeroAlt and unknown modes return the same title whatever alternate is; the other modes
        /// pick the alternate text when asked.
        /// </summary>
        private static string GetModeTitle(ApproachMode mode, bool alternate)
        {
            switch (mode)
            {
                case ApproachMode.ZeroAlt:
                    return StringTable.ZeroAltTitle();
                case ApproachMode.One:
                    return alternate ? StringTable.OneTitleAlternate() : StringTable.OneTitle();
                case ApproachMode.OneAlt:
                    return alternate ? StringTable.OneAltTitleAlternate() : StringTable.OneAltTitle();
                case ApproachMode.Two:
                    return alternate ? StringTable.TwoTitleAlternate() : StringTable.TwoTitle();
                case ApproachMode.TwoAlt:
                    return alternate ? StringTable.TwoAltTitleAlternate() : StringTable.TwoAltTitle();
                case ApproachMode.Three:
                    return alternate ? StringTable.ThreeTitleAlternate() : StringTable.ThreeTitle();
                case ApproachMode.ThreeAlt:
                    return alternate ? StringTable.ThreeAltTitleAlternate() : StringTable.ThreeAltTitle();
                default:
                    return StringTable.UnknownModeTitle();
            }
        }

        /// <summary>
        /// Every case, including default, honours alternate; any mode without a case gets the
        /// unknown description.
        /// </summary>
        private static string GetModeDescription(ApproachMode mode, bool alternate)
        {
            switch (mode)
            {
                case ApproachMode.TwoAlt:
                    return alternate ? StringTable.TwoAltDescriptionAlternate() : StringTable.TwoAltDescription();
                case ApproachMode.ZeroAlt:
                    return alternate ? StringTable.ZeroAltDescriptionAlternate() : StringTable.ZeroAltDescription();
                case ApproachMode.One:
                    return alternate ? StringTable.OneDescriptionAlternate() : StringTable.OneDescription();
                case ApproachMode.Three:
                    return alternate ? StringTable.ThreeDescriptionAlternate() : StringTable.ThreeDescription();
                case ApproachMode.ThreeAlt:
                    return alternate ? StringTable.ThreeAltDescriptionAlternate() : StringTable.ThreeAltDescription();
                case ApproachMode.OneAlt:
                    return alternate ? StringTable.OneAltDescriptionAlternate() : StringTable.OneAltDescription();
                case ApproachMode.Two:
                    return alternate ? StringTable.TwoDescriptionAlternate() : StringTable.TwoDescription();
                default:
                    return alternate ? StringTable.UnknownModeDescriptionAlternate() : StringTable.UnknownModeDescription();
            }
        }

        /// <summary>
        /// Returns to the Ready phase and clears every rally field, the crew, the skipped spots and
        /// LastAnimation. Nulling LastAnimation makes the next Ready pass treat the territory
        /// signature as changed.
        /// </summary>
        private void ResetAmbush()
        {
            ReleaseProtection();
            HideSellerMenu();
            StopSpeech();
            convoyPhase = ConvoyPhase.Ready;
            RallyLabel = null;
            RallyGang = GangId.None;
            RallyCount = 0;
            ambushCrew.Clear();
            RallyLeader = null;
            doneKeys.Clear();
            LastAnimation = null;
            ResetTracking();
        }

        /// <summary>
        /// Signature of the territory: IDs of spots not owned by the gang, sorted
        /// case-insensitively and joined with a separator. It is empty when no territory engine is
        /// active or the gang is None. UpdateAmbush compares it between calls to detect ownership
        /// changes.
        /// </summary>
        private string GetTerritorySpotNames(GangId gang)
        {
            TerritoryEngine territory = TerritoryEngine.Active;
            if (territory == null || gang == GangId.None)
            {
                return string.Empty;
            }

            return string.Join(
                StringTable.TextSlot2(),
                GangSpotStore.GetAllSpots()
                    .Where(spot => !string.Equals(spot.OwnerRefName, gang.Ref, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(spot => spot.SpotId, StringComparer.OrdinalIgnoreCase)
                    .Select(spot => spot.SpotId));
        }

        /// <summary>
        /// Called repeatedly; protection is refreshed on every call. While IsDriving is set, only
        /// the Busy phase proceeds, since IsDriving is switched on as the crew dismounts.
        /// </summary>
        private void UpdateAmbush(Ped leader, Vehicle vehicle, Ped driver)
        {
            RefreshProtection();
            if (IsDriving && convoyPhase != ConvoyPhase.Busy)
            {
                return;
            }

            GangId gang = GetPedGangOrDefault(leader);
            switch (convoyPhase)
            {
                case ConvoyPhase.Ready:
                {
                    // Without registered assets the ambush is dropped: PendingCommand returns to
                    // Zero, the ambush state resets and normal driving resumes.
                    if (!HasRegisteredAssets())
                    {
                        PendingCommand = ApproachMode.Zero;
                        ResetAmbush();
                        ApplyDrivingTask(driver, vehicle);
                        return;
                    }

                    string spotNames = GetTerritorySpotNames(gang);
                    // A changed signature clears doneKeys, so spots skipped earlier become
                    // eligible again after territory ownership changes.
                    if (!string.Equals(spotNames, LastAnimation, StringComparison.Ordinal))
                    {
                        LastAnimation = spotNames;
                        doneKeys.Clear();
                    }

                    // Observer writes Rally, RallyGang and RallyLabel straight into the fields
                    // through out parameters, so they are overwritten whatever it returns.
                    if (!Observer(gang, vehicle.Position, doneKeys, out Rally, out RallyGang, out RallyLabel))
                    {
                        // CommandIndex throttles Dispatcher to one try per 2500 ms, e.g. a try at
                        // 10000 blocks further tries until 12500.
                        if (Game.GameTime < CommandIndex)
                        {
                            return;
                        }

                        CommandIndex = Game.GameTime + 2500;
                        // When Dispatcher is missing or finds nothing, any skipped spots are
                        // cleared, so the next round can choose among all spots again.
                        if (Dispatcher == null || !Dispatcher(gang, vehicle.Position, out Ped target, out GangId targetGang))
                        {
                            if (doneKeys.Count > 0)
                            {
                                DebugUtils.Log(config, string.Format(StringTable.SkippedSpotsLog(), doneKeys.Count) + StringTable.SkippedSpotsResetNote());
                                doneKeys.Clear();
                                ResetTracking();
                            }

                            DebugUtils.Log(config, StringTable.NoAmbushTargetLog());
                            return;
                        }

                        // Target mode: RallyLeader holds the victim and RallyLabel is null, so
                        // abandoning this target later marks no spot as done.
                        RallyLeader = target;
                        Rally = target.Position;
                        RallyGang = targetGang;
                        RallyLabel = null;
                        ShowSellerMenu(Rally);
                        ResetTracking();
                        DebugUtils.Log(config, StringTable.AmbushTargetPrefix() + string.Format(StringTable.AmbushTargetLog(), target.Handle, targetGang));
                        Notification.PostTicker(LocalizationUtils.Pick(StringTable.AmbushTargetTicker(), StringTable.AmbushTargetTickerLocalized(), config?.Language), false, true);
                        convoyPhase = ConvoyPhase.ReadyAlt;
                        UpdateVehicleEscort(driver, vehicle, target.Position, 5f);
                        return;
                    }

                    // Spot mode: RallyLeader is null, which tells ReadyAlt to treat a missing
                    // target as an empty spot rather than a lost victim.
                    RallyLeader = null;
                    ShowSellerMenu(Rally);
                    ResetTracking();
                    DebugUtils.Log(config, string.Format(StringTable.AmbushSpotLog(), RallyLabel, RallyGang, Rally));
                    Notification.PostTicker(LocalizationUtils.Pick(StringTable.AmbushSpotTicker(), StringTable.AmbushSpotTickerLocalized(), config?.Language), false, true);
                    convoyPhase = ConvoyPhase.ReadyAlt;
                    ScheduleApproach(driver, vehicle);
                    return;
                }
                case ConvoyPhase.ReadyAlt:
                {
                    // ReadyAlt drives toward the spot or target until within 7 units of its
                    // road-snapped position.
                    Ped target = GetTargetPed(vehicle);
                    if (target == null)
                    {
                        // A victim chosen by Dispatcher has gone, so the phase returns to Ready
                        // without marking any spot.
                        if (RallyLeader != null)
                        {
                            DebugUtils.Log(config, StringTable.AmbushTargetLostLog());
                            HideSellerMenu();
                            RallyLeader = null;
                            RallyGang = GangId.None;
                            convoyPhase = ConvoyPhase.Ready;
                            ResetTracking();
                            return;
                        }

                        // Spot mode with no target: keep approaching until within 7 units of the
                        // road point nearest Rally, then mark the spot done and return to Ready.
                        Vector3 spotRoadPoint = RoadPositioning.SnapToRoad(Rally, false);
                        if (vehicle.Position.DistanceTo(spotRoadPoint) > 7f)
                        {
                            ScheduleApproach(driver, vehicle);
                            return;
                        }

                        PedSpeech.PlaySpeech(driver, StringTable.ArrivalSpeech(), StringTable.SpeechParams());
                        // The 40 is only a value formatted into the log text.
                        DebugUtils.Log(config, string.Format(StringTable.SpotEmptyLog(), RallyLabel, 40f));
                        if (!string.IsNullOrEmpty(RallyLabel))
                        {
                            doneKeys.Add(RallyLabel);
                        }

                        HideSellerMenu();
                        RallyLabel = null;
                        StopSpeech();
                        convoyPhase = ConvoyPhase.Ready;
                        ResetTracking();
                        return;
                    }

                    // The road-snapped target position is used so a target off the road can still
                    // be reached within the 7-unit threshold.
                    Vector3 targetRoadPoint = RoadPositioning.SnapToRoad(target.Position, false);
                    float distance = vehicle.Position.DistanceTo(targetRoadPoint);
                    if (distance > 7f)
                    {
                        UpdateVehicleEscort(driver, vehicle, target.Position, 5f);
                        return;
                    }

                    DebugUtils.Log(config, string.Format(StringTable.AmbushArrivedLog(), target.Handle, distance));
                    // The crew is frozen here in ambushCrew, so peds joining the vehicle later are
                    // not part of this ambush.
                    ambushCrew = GetVehicleOccupants(vehicle);
                    CollectConvoyOccupants(ambushCrew);
                    ProtectPeds(ambushCrew);
                    ApplyAmbushRelations(ambushCrew);
                    HideSellerMenu();
                    // IsDriving is set before the phase becomes Busy, so later calls skip Ready
                    // and ReadyAlt through the early return.
                    IsDriving = true;
                    ApplyDrivingTask(driver, vehicle);
                    PedSpeech.PlaySpeech(driver, StringTable.DismountSpeech(), StringTable.SpeechParams());
                    convoyPhase = ConvoyPhase.Busy;
                    EjectPedsFromVehicles();
                    // RallyCount becomes the Busy deadline, 9000 ms from now, e.g. GameTime 10000
                    // gives 19000.
                    RallyCount = Game.GameTime + 9000;
                    return;
                }
                case ConvoyPhase.Busy:
                {
                    List<Ped> crew = ambushCrew
                        .Where(p => p != null && p.Exists() && !p.IsDead)
                        .ToList();

                    // If any crew member is already allied, the ambush ends at once instead of
                    // running SelectionPolicy.
                    Ped alliedMember = crew.FirstOrDefault(IsAlreadyAllied);
                    if (alliedMember != null)
                    {
                        DebugUtils.Log(config, string.Format(StringTable.CrewAlreadyAlliedLog(), alliedMember.Handle));
                        ReleaseAmbushCrew(true);
                        FinishAmbush(false);
                        return;
                    }

                    // The first crew member out of a vehicle acts as leader for SelectionPolicy.
                    Ped crewLeader = crew.FirstOrDefault(p => !p.IsInVehicle());
                    Ped target = GetTargetPed(vehicle);
                    // Losing the target marks the spot done, when there is a label, and returns to
                    // Ready.
                    if (target == null)
                    {
                        DebugUtils.Log(config, StringTable.SpotAbandonedPrefix() + RallyLabel + StringTable.NoTargetSuffix());
                        if (!string.IsNullOrEmpty(RallyLabel))
                        {
                            doneKeys.Add(RallyLabel);
                        }

                        HideSellerMenu();
                        RallyLabel = null;
                        StopSpeech();
                        convoyPhase = ConvoyPhase.Ready;
                        RallyLeader = null;
                        ResetTracking();
                        return;
                    }

                    List<Ped> recruits = FindNearbyRecruits(vehicle, target);
                    ProtectPed(target);
                    ProtectPeds(recruits);

                    // allOnFoot is false for an empty crew. Before the deadline a crew still
                    // partly in vehicles waits. A crew fully on foot also waits while GameTime is
                    // before RallyTicks. For example, with a deadline of 19000 and RallyTicks of
                    // 14000, an all-on-foot crew proceeds at 15000; after 19000 both waits end.
                    bool allOnFoot = crew.Count > 0 && crew.All(p => !p.IsInVehicle());
                    if (!allOnFoot && Game.GameTime <= RallyCount)
                    {
                        return;
                    }

                    if (allOnFoot && Game.GameTime < RallyTicks && Game.GameTime <= RallyCount)
                    {
                        return;
                    }

                    if (allOnFoot && crewLeader != null)
                    {
                        List<Ped> others = crew.Where(p => p.Handle != crewLeader.Handle).ToList();
                        // On success the crew is released and forgotten, a ticker is posted and
                        // the ambush is both finished and reset.
                        if (SelectionPolicy(crewLeader, others, target, recruits, gang, RallyGang))
                        {
                            ReleaseAmbushCrew(true);
                            foreach (Ped member in crew)
                            {
                                ForgetPed(member);
                            }

                            Notification.PostTicker(LocalizationUtils.Pick(StringTable.AmbushSuccessTicker(), StringTable.AmbushSuccessTickerLocalized(), config?.Language), false, true);
                            FinishAmbush(false);
                            ResetAmbush();
                            return;
                        }

                        // A failed SelectionPolicy is only logged; later calls try again until the
                        // deadline.
                        DebugUtils.Log(config, string.Format(StringTable.AmbushFailedLog(), crewLeader.Handle, target.Handle, others.Count, recruits.Count));
                    }
                    else if (allOnFoot)
                    {
                        DebugUtils.Log(config, StringTable.NoLeaderOnFootLog());
                    }

                    // Past the deadline the spot is marked done and the phase returns to Ready,
                    // whether or not a policy attempt was made on this call.
                    if (Game.GameTime > RallyCount)
                    {
                        DebugUtils.Log(config, StringTable.SpotAbandonedPrefix() + RallyLabel + StringTable.TimeoutSuffix());
                        if (!string.IsNullOrEmpty(RallyLabel))
                        {
                            doneKeys.Add(RallyLabel);
                        }

                        HideSellerMenu();
                        RallyLabel = null;
                        StopSpeech();
                        convoyPhase = ConvoyPhase.Ready;
                        RallyLeader = null;
                        ResetTracking();
                    }

                    return;
                }
                default:
                    return;
            }
        }

        /// <summary>
        /// Approaches the rally spot with 8 as the last escort argument, where target pursuit uses
        /// 5.
        /// </summary>
        private void ScheduleApproach(Ped driver, Vehicle vehicle)
        {
            UpdateVehicleEscort(driver, vehicle, Rally, 8f);
        }
    }
}
