/*
 * Runs the per-tick bookkeeping for conquest missions held in activeEvents: it announces missions
 * and places their rally blips, answers "is an event near here" queries, starts scripted
 * interactions between two ped groups, manages blips, hands the lead role to another squad
 * vehicle, routes vehicles along roads, evaluates cancel conditions, and tears missions down.
 * Routing state is shared through the handle-keyed dictionaries pedSpawnPositions,
 * spawnPositionPairs and vehicleDestinations, which DriveTo, GetVehicleRoute and
 * TryRelocateVehicle all read and write. Setting CombatTask to Slot.Step8Alt marks a mission as
 * finished, and UpdateEvents and TryFindNearbyEvent skip missions in that state. EndEvent
 * therefore runs its notifications and cleanup first and sets that marker last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Support;
namespace App.Reporting
{
    internal sealed partial class GangRegistry
    {
        /// <summary>
        /// Walks the active missions and runs the launch and intel notifications for each live one.
        /// A rally blip is created only on the tick when IsAnnounced goes from false to true, so
        /// each mission gets that blip once, not once per tick.
        /// </summary>
        private void UpdateEvents()
        {
            for (int index = 0; index < activeEvents.Count; index++)
            {
                ConquestMission mission = activeEvents[index];
                // Finished missions, including those marked Step8Alt by EndEvent or ResetEvent,
                // get no further notifications.
                if (IsTerminalState(mission.CombatTask) || mission.CombatTask == Slot.Step8Alt)
                {
                    continue;
                }

                // A mission that is still assembling and has already been announced has nothing
                // new to report.
                if (mission.IsAssembling && mission.IsAnnounced)
                {
                    continue;
                }

                // Captured before the notifications run, so the check below can tell whether
                // IsAnnounced changed during these two calls.
                bool wasAnnounced = mission.IsAnnounced;
                NotifyMissionLaunch(mission);
                NotifyIntelFound(mission);
                if (wasAnnounced || !mission.IsAnnounced)
                {
                    continue;
                }

                // Missions without an Event fall back to the fixed colour value cast here.
                CreateMissionBlip(mission.RallyPoint, mission.Profile, mission.Event?.BlipColor ?? (BlipColor)51);
            }
        }

        /// <summary>
        /// Counts a mission as alive while any of its peds or vehicles still exists in the world.
        /// IsDead is not checked, so a dead ped that has not been deleted still counts. A null
        /// mission returns false.
        /// </summary>
        private static bool HasLivingMembers(ConquestMission mission)
        {
            if (mission == null)
            {
                return false;
            }
            foreach (Ped ped in mission.EnumeratePeds())
            {
                if (ped != null && ped.Exists())
                {
                    return true;
                }
            }
            foreach (Vehicle vehicle in mission.EnumerateVehicles())
            {
                if (vehicle != null && vehicle.Exists())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the largest of 35, DetectRadius and four times StopDistance. For example,
        /// DetectRadius 20 and StopDistance 15 give max(35, max(20, 60)) = 60. A null definition
        /// gives the 35 floor.
        /// </summary>
        private static float GetSearchRadius(EventDefinition definition)
        {
            if (definition == null)
            {
                return 35f;
            }
            return Math.Max(35f, Math.Max(definition.DetectRadius, definition.StopDistance * 4f));
        }

        /// <summary>
        /// Returns the first qualifying mission in list order, not the closest one, measuring from
        /// its RallyPoint. Missions without an Event, finished ones, running ones, and those whose
        /// entities are all gone are ignored. On false, eventName stays null and distance stays 0.
        /// </summary>
        public bool TryFindNearbyEvent(Vector3 position, out string eventName, out float distance)
        {
            eventName = null;
            distance = 0f;
            foreach (ConquestMission mission in activeEvents)
            {
                // HasLivingMembers runs last, so its entity scans only happen for missions that
                // passed the cheaper field checks.
                if (mission == null || mission.Event == null || mission.CombatTask == Slot.Step8Alt || mission.IsRunning || !HasLivingMembers(mission))
                {
                    continue;
                }
                float range = mission.RallyPoint.DistanceTo(position);
                if (range > GetSearchRadius(mission.Event))
                {
                    continue;
                }
                eventName = mission.Event.Name;
                distance = range;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reports whether any active interaction has a leader within 80 m of the position. Because
        /// &amp;&amp; binds tighter than ||, an interaction is skipped when it is null, when it has
        /// a RuleDef that does not count toward the cap, or when gangOnly is set and IsGangInvolved
        /// is false. Interactions with no RuleDef at all are still considered.
        /// </summary>
        private bool HasNearbyInteraction(Vector3 position, bool gangOnly = false)
        {
            foreach (Interaction interaction in PedQuery.ActiveInteractions)
            {
                if (interaction == null || interaction.RuleDef != null && !interaction.RuleDef.CountsTowardCap || gangOnly && !IsGangInvolved(interaction))
                {
                    continue;
                }
                Ped leaderA = interaction.LeaderA;
                Ped leaderB = interaction.LeaderB;
                if (leaderA != null && leaderA.Exists() && position.DistanceTo(leaderA.Position) <= 80f)
                {
                    return true;
                }
                if (leaderB != null && leaderB.Exists() && position.DistanceTo(leaderB.Position) <= 80f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any arrest state other than None counts as gang involvement. Otherwise the result is
        /// true only if GangA's or GangB's loadout profile has GroupType "criminal", compared
        /// case-insensitively. A missing config or GangLoadouts returns false, but only after the
        /// arrest check has run.
        /// </summary>
        private bool IsGangInvolved(Interaction interaction)
        {
            if (interaction == null)
            {
                return false;
            }
            if (interaction.ArrestState != InteractV.Enums.ArrestState.None)
            {
                return true;
            }
            if (config?.GangLoadouts == null)
            {
                return false;
            }
            if (config.GangLoadouts.TryGetValue(interaction.GangA, out GangProfile profileA) && string.Equals(profileA?.GroupType, "criminal", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return config.GangLoadouts.TryGetValue(interaction.GangB, out GangProfile profileB) && string.Equals(profileB?.GroupType, "criminal", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Moves a mission's claim target to the nearest rival spot of its TargetGang. Reason holds
        /// the current spot id, so the same spot is never re-applied. A different spot whose
        /// position lies under 25 m from the current non-zero Origin is also ignored, which keeps
        /// the mission from flipping between neighbouring spots.
        /// </summary>
        private void UpdateRivalSpot(ConquestMission mission, Vector3 position, int gameTime)
        {
            if (territory == null)
            {
                return;
            }
            if (mission.TargetGang == GangId.None)
            {
                return;
            }
            if (!territory.TryGetNearestRivalSpot(mission.TargetGang, position, 0f, out GangSpot spot, out Vector3 spotPosition) || spot == null)
            {
                return;
            }
            if (string.Equals(spot.SpotId, mission.Reason, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (mission.Origin != Vector3.Zero && mission.Origin.DistanceTo(spotPosition) < 25f)
            {
                return;
            }
            // Origin, Reason and RallyPoint are updated together, so the rally blip position, the
            // spot-id check and the 25 m test stay consistent on the next call.
            mission.Origin = spotPosition;
            mission.Reason = spot.SpotId;
            mission.RallyPoint = spotPosition;
            // A new drive order is issued only when the leader is alive and the group vehicle
            // exists. Otherwise only the stored target changes. This line relies on mission.Event
            // being non-null for StopDistance.
            if (mission.Leader != null && mission.Leader.Exists() && !mission.Leader.IsDead && mission.GroupVehicle != null && mission.GroupVehicle.Exists())
            {
                DriveTo(mission.Leader, mission.GroupVehicle, spotPosition, mission.Event.StopDistance, 25f);
            }
            DebugUtils.Log(config, "Event [" + mission.Event.Name + "] claim station retargeted to " + spot.SpotId + ".");
        }

        /// <summary>
        /// Starts the interaction named by the condition's EventId, using peds chosen by the SpawnA
        /// and SpawnB selectors. The first ped of each side becomes its leader and the rest are
        /// recruited. On success the result is stored in CurrentInteraction. A null condition gives
        /// a null EventId, so the method returns false before condition is used again.
        /// </summary>
        private bool TryStartInteraction(ConquestMission mission, ConditionDef condition)
        {
            string text = condition?.GetString("EventId", "");
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            // The "REMOVEALL" id is refused while any interaction that counts toward the event cap
            // is still active.
            if (string.Equals(text, "REMOVEALL", StringComparison.OrdinalIgnoreCase) && PedQuery.ActiveInteractions.Any((Interaction interaction) => interaction != null && interaction.CountsTowardEventCap))
            {
                DebugUtils.Log(config, "EventStarter [" + mission.Event.Name + "] skipping event '" + text + "' while other event-counting interactions are still active.");
                return false;
            }
            InteractionDefinition definition = config.Interactions.FirstOrDefault((InteractionDefinition candidate) => string.Equals(candidate.Id, text, StringComparison.OrdinalIgnoreCase));
            if (definition == null)
            {
                DebugUtils.Log(config, "! EventStarter references unknown EventId '" + text + "' from event " + mission.Event.Name + ".");
                return false;
            }
            string spawnA = condition.GetString("SpawnA", "");
            string spawnB = condition.GetString("SpawnB", "");
            List<Ped> groupA = GatherPeds(mission, condition, spawnA);
            List<Ped> groupB = GatherPeds(mission, condition, spawnB);
            // Any ped already on side A is dropped from side B, so no ped leads or joins both
            // sides. For example, if A resolves to 4 peds and B to 3 with one shared, B keeps 2.
            var handles = new HashSet<int>(groupA.Select((Ped ped) => ped.Handle));
            groupB.RemoveAll((Ped ped) => handles.Contains(ped.Handle));
            Ped leaderA = groupA.FirstOrDefault();
            Ped leaderB = groupB.FirstOrDefault();
            // An empty group yields a null leader, so both selectors must resolve to at least one
            // valid ped or nothing starts.
            if (!IsValidPed(leaderA) || !IsValidPed(leaderB))
            {
                DebugUtils.Log(config, "EventStarter [" + mission.Event.Name + "] skipped: " + spawnA + " or " + spawnB + " did not resolve usable ped sets.");
                return false;
            }
            GangId gangA = PedQuery.GetGangId(config, leaderA);
            GangId gangB = PedQuery.GetGangId(config, leaderB);
            Interaction interactionStarted = interactionFactory(leaderA, leaderB, gangA, gangB, definition);
            if (interactionStarted == null)
            {
                return false;
            }
            // Skip(1) leaves out the leaders, who were already passed to interactionFactory. In
            // the 4/2 example, 3 and 1 peds are recruited. The logged counts below include the
            // leaders.
            RecruitPedsIntoInteraction(interactionStarted, groupA.Skip(1).ToList(), gangA, true, true);
            RecruitPedsIntoInteraction(interactionStarted, groupB.Skip(1).ToList(), gangB, true, false);
            mission.CurrentInteraction = interactionStarted;
            DebugUtils.Log(config, $"EventStarter [{mission.Event.Name}] triggered '{text}' with {groupA.Count} GangA peds and {groupB.Count} GangB peds.");
            return true;
        }

        /// <summary>
        /// Turns a selector string into a list of valid, distinct peds. The selector is trimmed and
        /// lowercased. "all" and "group" take the mission's own peds, "leader" takes
        /// mission.Driver, "nearest" takes every matching nearby ped, and "firstnearest" takes only
        /// the one closest to RallyPoint. Any other value, including null or empty, yields an empty
        /// list.
        /// </summary>
        private List<Ped> GatherPeds(ConquestMission mission, ConditionDef condition, string selector)
        {
            IEnumerable<Ped> candidates = Enumerable.Empty<Ped>();
            string key = (selector ?? string.Empty).Trim().ToLowerInvariant();
            switch (key)
            {
                case "all":
                case "group":
                    candidates = mission.EnumeratePeds();
                    break;
                case "leader":
                    candidates = new Ped[1] { mission.Driver };
                    break;
                case "nearest":
                    candidates = EnumeratePeds(mission, condition);
                    break;
                case "firstnearest":
                    candidates = EnumeratePeds(mission, condition).OrderBy((Ped ped) => ped.Position.DistanceTo(mission.RallyPoint)).Take(1);
                    break;
            }
            // Grouping by handle keeps the first occurrence of each ped in its original order, so
            // a ped listed twice is used once and the first ped stays first for leader selection.
            return (from ped in candidates
                    where IsValidPed(ped)
                    group ped by ped.Handle).Select((IGrouping<int, Ped> group) => group.First()).ToList();
        }

        /// <summary>
        /// Lazily yields non-player living peds within Radius (default 35) of the RallyPoint that
        /// are not already part of the mission. The condition's "GangId" text is compared against
        /// each ped's profile GroupType. Peds without a profile match only when that text is
        /// "criminal" and their native ped type is 6 or 27.
        /// </summary>
        private IEnumerable<Ped> EnumeratePeds(ConquestMission mission, ConditionDef condition)
        {
            string text = condition.GetString("GangId", "").Trim().ToLowerInvariant();
            float num = condition.GetFloat("Radius", 35f);
            // The mission's own handles are taken once, before the loop, so the exclusion does not
            // change while the iterator is consumed.
            HashSet<int> excluded = new HashSet<int>(mission.EnumeratePeds().Where(IsValidPed).Select((Ped ped) => ped.Handle));
            foreach (Ped val in PedQuery.GetNearbyPeds(mission.RallyPoint, num))
            {
                if (!IsValidPed(val) || excluded.Contains(val.Handle))
                {
                    continue;
                }
                GangProfile gangProfile = PedQuery.GetGangProfile(config, val);
                if (gangProfile != null)
                {
                    if (string.Equals(gangProfile.GroupType, text, StringComparison.OrdinalIgnoreCase))
                    {
                        yield return val;
                    }
                    continue;
                }
                if (text != "criminal")
                {
                    continue;
                }
                int pedType = Function.Call<int>(Hash.GET_PED_TYPE, val.Handle);
                if (pedType == 6 || pedType == 27)
                {
                    yield return val;
                }
            }
        }

        /// <summary>
        /// A usable ped must exist, be alive and not be the player. GatherPeds, EnumeratePeds and
        /// the leader checks all rely on this rule.
        /// </summary>
        private static bool IsValidPed(Ped ped)
        {
            if (ped != null && ped.Exists() && !ped.IsDead)
            {
                return !ped.IsPlayer;
            }
            return false;
        }

        /// <summary>
        /// Returns a mission to the finished state without deleting its peds or vehicles. It
        /// removes blips, cleans up bystanders and ambush, and marks the mission Step8Alt.
        /// CleanupEvent is the path that also deletes entities.
        /// </summary>
        private void ResetEvent(ConquestMission mission)
        {
            ClearBlips(mission);
            mission.Bystanders?.Cleanup();
            mission.Bystanders = null;
            mission.Ambush?.Cleanup();
            mission.Ambush = null;
            mission.CombatTask = Slot.Step8Alt;
        }

        /// <summary>
        /// Returns null when blips are turned off in config, so every caller must null-check the
        /// result. Scale is clamped to at least 0.1, and the blip is not short-range.
        /// </summary>
        private Blip CreateBlip(Entity entity, EventDefinition definition)
        {
            if (!GangBlips.AreBlipsEnabled(config))
            {
                return null;
            }
            Blip result = entity.AddBlip();
            result.Sprite = definition.BlipSprite;
            result.Color = definition.BlipColor;
            result.Scale = Math.Max(0.1f, definition.BlipScale);
            result.IsShortRange = false;
            DebugUtils.Log(config, $"AddEventBlip sprite={definition.BlipSprite} color={definition.BlipColor} intColor={(int)definition.BlipColor} handle={entity.Handle}");
            return result;
        }

        /// <summary>
        /// Does nothing unless the definition enables blips. The group vehicle's blip becomes
        /// MapBlip, and each existing squad vehicle's blip is stored on its squad. Every created
        /// blip is also added to mission.Blips so ClearBlips can delete it later.
        /// </summary>
        private void AddEventBlips(ConquestMission mission, EventDefinition definition)
        {
            if (!definition.BlipEnabled)
            {
                return;
            }
            if (mission.GroupVehicle != null && mission.GroupVehicle.Exists())
            {
                Blip blip = CreateBlip(mission.GroupVehicle, definition);
                if (blip != null)
                {
                    mission.Blips.Add(blip);
                    mission.MapBlip = blip;
                }
            }
            foreach (ConquestSquad candidate in mission.Squads)
            {
                if (candidate.Vehicle != null && candidate.Vehicle.Exists())
                {
                    Blip blip = CreateBlip(candidate.Vehicle, definition);
                    if (blip != null)
                    {
                        mission.Blips.Add(blip);
                        candidate.Blip = blip;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes only the blips tracked in mission.Blips. It then clears MapBlip and every
        /// squad's Blip reference so no stale reference survives.
        /// </summary>
        private static void ClearBlips(ConquestMission mission)
        {
            foreach (Blip blip in mission.Blips)
            {
                if (blip != null && blip.Exists())
                {
                    blip.Delete();
                }
            }
            mission.Blips.Clear();
            mission.MapBlip = null;
            foreach (ConquestSquad candidate in mission.Squads)
            {
                candidate.Blip = null;
            }
        }

        /// <summary>
        /// Takes the field by ref so the caller's MapBlip or squad field becomes null. The blip is
        /// removed from mission.Blips even when it no longer exists in the world.
        /// </summary>
        private static void RemoveBlip(ConquestMission mission, ref Blip blip)
        {
            if (blip == null)
            {
                return;
            }
            if (blip.Exists())
            {
                blip.Delete();
            }
            mission.Blips.Remove(blip);
            blip = null;
        }

        /// <summary>
        /// Releases the current lead vehicle, its leader and its members, then promotes the first
        /// squad whose vehicle and driver both exist and are alive. Returns false when no squad
        /// qualifies. In that case MapBlip is already null and the other lead fields are left
        /// unchanged.
        /// </summary>
        private bool AdvanceToNextSpawn(ConquestMission mission)
        {
            if (mission.Leader != null)
            {
                ManagePedBehaviour(mission.Leader, false, false, false);
            }
            if (mission.Members != null)
            {
                foreach (Ped member in mission.Members)
                {
                    ManagePedBehaviour(member, false, false, false);
                }
            }
            // The routing caches are keyed by vehicle handle, so they are cleared before the
            // vehicle is released. Otherwise stale targets could later attach to a reused handle.
            if (mission.GroupVehicle != null)
            {
                pedSpawnPositions.Remove(mission.GroupVehicle.Handle);
                spawnPositionPairs.Remove(mission.GroupVehicle.Handle);
                vehicleDestinations.Remove(mission.GroupVehicle.Handle);
                ParkingSpotFinder.ForgetVehicle(mission.GroupVehicle);
            }
            PedQuery.ReleaseVehicle(mission.GroupVehicle, null, null, false);
            RemoveBlip(mission, ref mission.MapBlip);
            for (int index = 0; index < mission.Squads.Count; index++)
            {
                ConquestSquad candidate = mission.Squads[index];
                if (candidate.Vehicle != null && candidate.Vehicle.Exists() && !candidate.Vehicle.IsDead && candidate.Driver != null && candidate.Driver.Exists() && !candidate.Driver.IsDead)
                {
                    // RemoveAt is followed immediately by return, so the index shift cannot skip
                    // an element.
                    mission.Squads.RemoveAt(index);
                    mission.GroupVehicle = candidate.Vehicle;
                    mission.Leader = candidate.Driver;
                    mission.Members = candidate.Members;
                    mission.MapBlip = candidate.Blip;
                    // Runs the same phone-call and pickup-blip steps as SwitchToSpawn after the
                    // lead changes.
                    if (mission.IsEngaged)
                    {
                        EndPhoneCall(mission);
                        ShowPickupBlip(mission);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Swaps the current lead group with a chosen squad. The current lead is snapshotted into a
        /// squad record before its fields are overwritten. It goes back to the pool through
        /// AddGroupMember only if its vehicle still exists.
        /// </summary>
        private void SwitchToSpawn(ConquestMission mission, ConquestSquad next)
        {
            var candidate = new ConquestSquad
            {
                Vehicle = mission.GroupVehicle,
                Driver = mission.Leader,
                Members = mission.Members,
                Blip = mission.MapBlip
            };
            // next is taken out of Squads before promotion, so a group is never both the lead and
            // a pooled squad.
            mission.Squads.Remove(next);
            if (candidate.Vehicle != null && candidate.Vehicle.Exists())
            {
                AddGroupMember(mission, candidate);
            }
            mission.GroupVehicle = next.Vehicle;
            mission.Leader = next.Driver;
            mission.Members = next.Members;
            mission.MapBlip = next.Blip;
            if (mission.IsEngaged)
            {
                EndPhoneCall(mission);
                ShowPickupBlip(mission);
            }
            DebugUtils.Log(config, "Event [" + mission.Event.Name + "] switched to pooled vehicle handoff.");
        }

        /// <summary>
        /// Toggles a drive-wander detour for a vehicle. If one is already pending it is cleared and
        /// false is returned. Otherwise the method probes a street point 8 m to the right and 5 m
        /// ahead and stores it in vehicleDestinations for DriveTo to follow. For example, a vehicle
        /// at the origin facing +Y with right +X probes (8, 5, 0).
        /// </summary>
        private bool TryRelocateVehicle(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return false;
            }
            if (vehicleDestinations.Remove(vehicle.Handle))
            {
                DebugUtils.Log(config, $"Road-fix: pooled vehicle {vehicle.Handle} was misclassified as air — correcting it from driverless air task to road drive-wander.");
                return false;
            }
            if (vehicle.IsUpsideDown || vehicle.IsInWater)
            {
                return false;
            }
            Vector3 val = World.GetNextPositionOnStreet(vehicle.Position + vehicle.RightVector * 8f + vehicle.ForwardVector * 5f, true);
            // A zero result means no street position was found. A point within 2 m of the vehicle
            // would not move it.
            if (val == Vector3.Zero || val.DistanceTo(vehicle.Position) < 2f)
            {
                return false;
            }
            vehicleDestinations[vehicle.Handle] = val;
            DebugUtils.Log(config, $"Road-fix: pooled vehicle {vehicle.Handle} classified as air (helicopter/plane) despite being on the street — using driverless road drive-wander to ({val}).");
            return true;
        }

        /// <summary>
        /// Resolves where a vehicle should actually drive. Exact requests return the road-snapped
        /// point. Otherwise a parking spot cached for a target within 10 m of this one is reused.
        /// If there is none, a spot within 30 m is searched for and cached, with the snapped point
        /// as the fallback. For example, a new target 6 m from the cached one reuses the spot,
        /// while one 12 m away triggers a new search.
        /// </summary>
        private Vector3 GetVehicleRoute(Vehicle vehicle, Vector3 target, bool exact)
        {
            Vector3 val = RoadPositioning.SnapToRoad(target, exact);
            if (exact)
            {
                return val;
            }
            if (vehicle == null || !vehicle.Exists())
            {
                return val;
            }
            if (spawnPositionPairs.TryGetValue(vehicle.Handle, out var value) && value.Key.DistanceTo(target) <= 10f)
            {
                return value.Value;
            }
            if (!ParkingSpotFinder.FindParkingSpot(target, 30f, vehicle, config, out var value2, out var text))
            {
                return val;
            }
            spawnPositionPairs[vehicle.Handle] = new KeyValuePair<Vector3, Vector3>(target, value2);
            DebugUtils.Log(config, $"Road-fix: pooled vehicle {vehicle.Handle} drive-to target snapped to a drivable {text} node ({value2.DistanceTo(target):0.0}m from requested target).");
            return value2;
        }

        /// <summary>
        /// Returns the last route point DriveTo stored for this vehicle, or the fallback when none
        /// is cached or the vehicle is gone.
        /// </summary>
        private Vector3 GetCachedTarget(Vehicle vehicle, Vector3 fallback)
        {
            if (vehicle != null && vehicle.Exists() && pedSpawnPositions.TryGetValue(vehicle.Handle, out Vector3 value))
            {
                return value;
            }
            return fallback;
        }

        /// <summary>
        /// Classifies how the mission is positioned. A non-zero Waypoint gives "dispatch", or
        /// "dispatch_alley" when ParkInAlley is set. Otherwise a vehicle with a cached parking pair
        /// from GetVehicleRoute gives "dispatch_drive", and anything else gives "wander".
        /// </summary>
        private string GetSpawnStatus(ConquestMission mission, Vehicle vehicle)
        {
            if (((mission != null) ? new Vector3?(mission.Waypoint) : null) != Vector3.Zero)
            {
                if (!(mission.Event?.ParkInAlley ?? false))
                {
                    return "dispatch";
                }
                return "dispatch_alley";
            }
            if (vehicle != null && vehicle.Exists() && spawnPositionPairs.ContainsKey(vehicle.Handle))
            {
                return "dispatch_drive";
            }
            return "wander";
        }

        /// <summary>
        /// Vector3.Zero means no waypoint is set, so the RallyPoint is used instead.
        /// </summary>
        private static Vector3 GetEventPosition(ConquestMission mission)
        {
            if (!(mission.Waypoint != Vector3.Zero))
            {
                return mission.RallyPoint;
            }
            return mission.Waypoint;
        }

        private static bool HasExplicitPosition(ConquestMission mission)
        {
            return mission.Waypoint != Vector3.Zero;
        }

        /// <summary>
        /// Issues a road-aware drive order. A pending drive-wander detour from TryRelocateVehicle
        /// takes priority over the requested target until the vehicle is within 3 m of it. After
        /// that the detour is dropped and normal routing resumes on the same call. The route point
        /// is cached per vehicle for GetCachedTarget.
        /// </summary>
        private void DriveTo(Ped driver, Vehicle vehicle, Vector3 target, float stopRange, float speed = 25f, int drivingStyle = 786603, float jitter = 0f, bool exact = false)
        {
            if (driver == null || !driver.Exists() || vehicle == null || !vehicle.Exists())
            {
                return;
            }
            if (vehicle.ClassType == VehicleClass.Motorcycles || vehicle.ClassType == VehicleClass.Cycles)
            {
                // Two-wheeled vehicle classes get extra driving-style bits OR'd onto whatever
                // style was passed in.
                drivingStyle |= 0x14;
            }
            if (vehicleDestinations.TryGetValue(vehicle.Handle, out var value))
            {
                if (vehicle.Position.DistanceTo(value) <= 3f)
                {
                    vehicleDestinations.Remove(vehicle.Handle);
                    DebugUtils.Log(config, $"Road-fix: pooled vehicle {vehicle.Handle} reached its drive-wander target; resuming normal drive-to routing.");
                }
                else
                {
                    RoadPositioning.SeatPedAtRoadNode(driver, vehicle, value, 3f, speed, drivingStyle, true);
                    return;
                }
            }
            if (jitter > 0f)
            {
                // Adds a random horizontal direction scaled by jitter, so several vehicles sent to
                // one target spread out.
                target += Vector3.RandomXY() * jitter;
            }
            Vector3 val = GetVehicleRoute(vehicle, target, exact);
            // Logs only when there was no cached route point or it moved by more than 2 m, so
            // repeated per-tick calls toward the same target stay quiet.
            if (!pedSpawnPositions.TryGetValue(vehicle.Handle, out var value2) || value2.DistanceTo(val) > 2f)
            {
                DebugUtils.Log(config, $"Road-fix: pooled vehicle {vehicle.Handle} drive-to target snapped to nearest drivable node {val} (drivingStyle={drivingStyle}, cruiseSpeed={speed}, muteHorn={stopRange}).");
            }
            pedSpawnPositions[vehicle.Handle] = val;
            RoadPositioning.SeatPedAtRoadNode(driver, vehicle, val, stopRange, speed, drivingStyle, true);
        }

        /// <summary>
        /// A boolean wrapper over FindCancelCondition for callers that do not need the matched
        /// condition.
        /// </summary>
        private bool HasCancelCondition(ConquestMission mission, bool ignoreDistance = false)
        {
            return FindCancelCondition(mission, out var _, ignoreDistance);
        }

        /// <summary>
        /// Checks the event's cancel conditions in order and returns the first that fires. Types
        /// are matched lowercased, and unknown or null types never fire. The mission's own existing
        /// ped handles are collected first and passed to the threat checks, so the mission's
        /// members are never counted as a threat to it.
        /// </summary>
        private bool FindCancelCondition(ConquestMission mission, out ConditionDef matched, bool ignoreDistance = false)
        {
            matched = null;
            if (mission.Event.CancelConditions.Count == 0)
            {
                return false;
            }
            HashSet<int> handles = new HashSet<int>((from ped in mission.EnumeratePeds()
                                                     where ped != null && ped.Exists()
                                                     select ped.Handle).ToArray());
            foreach (ConditionDef condition in mission.Event.CancelConditions)
            {
                switch (condition.Type?.ToLowerInvariant())
                {
                    // "threat" fires when a ped of the configured GroupType is near the
                    // RallyPoint. "nothreat" fires when none is. With an empty GroupType,
                    // HasGangMembersNear returns false, so "threat" never fires and "nothreat"
                    // always does.
                    case "threat":
                        if (!CheckGangCondition(condition, mission, handles))
                        {
                            continue;
                        }
                        matched = condition;
                        return true;
                    case "nothreat":
                        if (CheckGangCondition(condition, mission, handles))
                        {
                            continue;
                        }
                        matched = condition;
                        return true;
                    case "distance":
                        {
                            if (ignoreDistance)
                            {
                                continue;
                            }
                            // The default is 125 m. For example, a player standing 130 m from the
                            // pickup position cancels the event. ignoreDistance lets callers skip
                            // this check.
                            float @float = condition.GetFloat("MaxDistance", 125f);
                            if (Game.Player.Character.Position.DistanceTo(GetPickupPosition(mission)) <= @float)
                            {
                                continue;
                            }
                            matched = condition;
                            return true;
                        }
                    case "alert":
                        {
                            // With a target gang the alert is centred on the pickup position,
                            // otherwise on the RallyPoint. The default radius is 80 m.
                            Vector3 center = ((mission.TargetGang != GangId.None) ? GetPickupPosition(mission) : mission.RallyPoint);
                            if (!HasHostilesNear(center, condition.GetFloat("Radius", 80f)))
                            {
                                continue;
                            }
                            matched = condition;
                            return true;
                        }
                    case "playeraggression":
                        if (IsPlayerAggressive(mission))
                        {
                            matched = condition;
                            return true;
                        }
                        break;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks for hostiles around a position before any mission exists. The radius comes from
        /// the first "alert" cancel condition, falling back to 80 m. The check runs with that
        /// radius even when the definition has no alert condition.
        /// </summary>
        private bool IsCancelledNearby(EventDefinition definition, Vector3 position)
        {
            float radius = 80f;
            foreach (ConditionDef cancelCondition in definition.CancelConditions)
            {
                if (string.Equals(cancelCondition.Type, "alert", StringComparison.OrdinalIgnoreCase))
                {
                    radius = cancelCondition.GetFloat("Radius", 80f);
                    break;
                }
            }
            return HasHostilesNear(position, radius);
        }

        /// <summary>
        /// Returns false while the player ped is missing or dead. Otherwise it is true when
        /// CancelEvaluator reports aggression between the player and any of the mission's peds.
        /// </summary>
        private bool IsPlayerAggressive(ConquestMission mission)
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead)
            {
                return false;
            }
            foreach (Ped ped in mission.EnumeratePeds())
            {
                if (CancelEvaluator.PlayerAggressionWith(ped, player))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries three checks in order and stops at the first that reports trouble. First is a
        /// native query given a box of plus or minus radius in X and Y and plus or minus 10 in Z;
        /// for example, radius 80 at (100, 200, 30) gives (20, 120, 20) to (180, 280, 40). Next are
        /// living non-player peds in combat or shooting within the radius. Last is any active
        /// interaction nearby.
        /// </summary>
        public bool HasHostilesNear(Vector3 position, float radius)
        {
            if (Function.Call<bool>(unchecked((Hash)(-6857901281004458923L)), new InputArgument[8]
            {
                position.X - radius,
                position.Y - radius,
                position.Z - 10f,
                position.X + radius,
                position.Y + radius,
                position.Z + 10f,
                true,
                true
            }))
            {
                return true;
            }
            Ped[] array = PedQuery.GetNearbyPeds(position, radius);
            foreach (Ped val in array)
            {
                if (val == null || !val.Exists() || val.IsDead || val.IsPlayer)
                {
                    continue;
                }
                if (val.IsInCombat || val.IsShooting)
                {
                    return true;
                }
            }
            return InteractionChecks.HasActiveInteractionNear(position, radius);
        }

        /// <summary>
        /// Always centres the gang search on the mission's RallyPoint, excluding the given handles.
        /// </summary>
        private bool CheckGangCondition(ConditionDef condition, ConquestMission mission, HashSet<int> excluded)
        {
            return HasGangMembersNear(condition, mission.RallyPoint, excluded);
        }

        /// <summary>
        /// Looks for a ped of the condition's GroupType within Radius (default 20). Peds with a
        /// profile must match that GroupType exactly, ignoring case. Peds without a profile count
        /// only for "criminal" and only with native ped type 6 or 27, the same rule EnumeratePeds
        /// uses. An empty GroupType always returns false.
        /// </summary>
        private bool HasGangMembersNear(ConditionDef condition, Vector3 position, HashSet<int> excluded)
        {
            string @string = condition.GetString("GroupType", "");
            float @float = condition.GetFloat("Radius", 20f);
            if (string.IsNullOrEmpty(@string))
            {
                return false;
            }
            bool flag = string.Equals(@string, "criminal", StringComparison.OrdinalIgnoreCase);
            Ped[] array = PedQuery.GetNearbyPeds(position, @float);
            foreach (Ped val in array)
            {
                if (val == null || !val.Exists() || val.IsDead || val.IsPlayer || excluded != null && excluded.Contains(val.Handle))
                {
                    continue;
                }
                GangProfile gangProfile = PedQuery.GetGangProfile(config, val);
                if (gangProfile != null)
                {
                    if (string.Equals(gangProfile.GroupType, @string, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    continue;
                }
                if (!flag)
                {
                    continue;
                }
                int value = Function.Call<int>(Hash.GET_PED_TYPE, val.Handle);
                if (value == 6 || value == 27)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ends a mission through the normal path: it logs, sends the abort notifications,
        /// deactivates the encounter, runs cleanup, and marks the mission Step8Alt last so update
        /// loops skip it from then on.
        /// </summary>
        private void EndEvent(ConquestMission mission, string reason = "unknown")
        {
            DebugUtils.Log(config, "Event [" + mission.Event.Name + "] ended: " + reason);
            // When the player is engaged, the waiting message is sent once and IsHelperActive
            // blocks repeats. It is not sent when the mission ended because an interaction took
            // over.
            if (mission.IsEngaged && !mission.IsHelperActive && !string.Equals(reason, "interaction_start", StringComparison.OrdinalIgnoreCase))
            {
                SayPhoneMessage(GetWaitingText(), DialogueQueue.MessagePriority.Normal);
                mission.IsHelperActive = true;
            }
            NotifyMissionAbort(mission, reason);
            NotifyIntelAbort(mission, reason);
            SetEncounterActive(mission, false);
            CleanUpMission(mission);
            mission.CombatTask = Slot.Step8Alt;
        }

        /// <summary>
        /// Fully dismantles a mission. It exits each state machine's current state, removes blips,
        /// bystanders and ambush, restores and releases the driver, deletes the group and escorts,
        /// then deletes the mission's peds and vehicles. Each exit and delete is wrapped in try so
        /// one failing entity does not stop the rest. CombatTask is not changed here.
        /// </summary>
        private void CleanupEvent(ConquestMission mission)
        {
            if (mission == null)
            {
                return;
            }
            foreach (PedStateMachine item in mission.Machines)
            {
                try
                {
                    item?.CurrentState?.ExitState();
                }
                catch
                {
                }
            }
            mission.Machines.Clear();
            ClearBlips(mission);
            mission.Bystanders?.Cleanup();
            mission.Bystanders = null;
            mission.Ambush?.Cleanup();
            mission.Ambush = null;
            if (mission.Driver != null && mission.Driver.Exists())
            {
                // The driver's event blocking is switched off and the ped released before the bulk
                // deletion below.
                mission.Driver.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, mission.Driver.Handle, false);
                PedQuery.ReleasePed(mission.Driver.Handle);
            }
            GroupFormationUtils.SafeDelete(mission.Group);
            mission.Group = null;
            foreach (Ped ped in mission.Escorts)
            {
                if (ped != null && ped.Exists() && !ped.IsPlayer)
                {
                    ped.Delete();
                }
            }
            mission.Escorts.Clear();
            // A ped can appear in more than one mission collection, so peds are grouped by handle
            // to delete each one once. The player is always excluded.
            Ped[] array = (from ped in mission.EnumeratePeds()
                           where ped != null && ped.Exists() && !ped.IsPlayer
                           group ped by ped.Handle).Select((IGrouping<int, Ped> group) => group.First()).ToArray();
            foreach (Ped val in array)
            {
                try
                {
                    val.Delete();
                }
                catch
                {
                }
            }
            Vehicle[] array2 = (from vehicle in mission.EnumerateVehicles()
                                where vehicle != null && vehicle.Exists()
                                group vehicle by vehicle.Handle).Select((IGrouping<int, Vehicle> group) => group.First()).ToArray();
            foreach (Vehicle val2 in array2)
            {
                // The handle is dropped from spawnedVehicleHandles before deletion, so that set no
                // longer tracks the vehicle.
                spawnedVehicleHandles.Remove(val2.Handle);
                try
                {
                    val2.Delete();
                }
                catch
                {
                }
            }
            DebugUtils.Log(config, "E_DEACT: deactivated event " + (mission.Event?.Name ?? "unknown") + ".");
        }

        /// <summary>
        /// Passes both peds and the fixed "DECOR_SET_INT" string to EndMissionsNearPeds and returns
        /// its result.
        /// </summary>
        public int EndMissionsAroundPeds(Ped first, Ped second)
        {
            return EndMissionsNearPeds("DECOR_SET_INT", new Ped[2] { first, second });
        }
    }
}
