/*
 * Runs the march-and-capture phase of a gang conquest. TickConquest is the per-tick driver. It
 * refreshes which rival or spot the formation heads for, updates each ped state machine, and waits
 * until enough members reach the origin or a deadline passes. It then hands off to HandleArrival,
 * which first tries to engage a nearby rival and, failing that, occupies a rival spot's positions
 * in pairs and fallback slots. IsValidTarget is the shared filter behind every target search. A
 * phone-proposal gate at the end uses canSpawn and conquestTick to block new proposals while one
 * is open and during a cooldown that can only be extended.
 */
namespace App.Reporting {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Animations;
    using App.MilitaryPatrols;
    using GTA;
    using GTA.Math;
    using GTA.Native;
    using InteractV.Configuration;
    using InteractV.Enums;
    using InteractV.Helpers;
    using InteractV.Models;
    using InteractV.Runtime;
    using Localization;
    using Support;

    internal sealed partial class GangRegistry {
        /// <summary>
        /// Returns the valid target closest to center, or null. A finite radius is used with a
        /// floor of 1, so 0.5 becomes 1. Passing float.MaxValue selects ConquestMaxMarchDistance
        /// instead, which is also floored at 1.
        /// </summary>
        private Ped FindNearestMarchTarget(
            ConquestMission conquest,
            Vector3 center,
            float radius) {
            if (conquest == null) {
                return null;
            }

            float searchRadius = radius < float.MaxValue
                ? Math.Max(
                    1f,
                    radius)
                : Math.Max(
                    1f,
                    this.config.ConquestMaxMarchDistance);

            // The query result is copied into a list so the player can be appended without
            // touching the query's own collection.
            List<Ped> nearby = new List<Ped>(
                PedQuery.GetNearbyPeds(
                    center,
                    searchRadius));

            Ped player = Game.Player.Character;
            // The player is added explicitly, and only when player involvement is on and the
            // player is alive within the search radius, since the nearby-ped query may not return
            // the player.
            if (this.config.EffectivePlayerInvolvement &&
                player != null &&
                player.Exists() &&
                !player.IsDead
                && player.Position.DistanceTo(center)
                <= searchRadius) {
                nearby.Add(player);
            }

            Ped nearest = null;
            float nearestDistance = float.MaxValue;
            // The player may now appear twice. Grouping by handle keeps the first entry for each
            // handle, so every ped is checked and measured once.
            IEnumerable<Ped> distinctNearby = nearby
                .Where(ped => ped != null && ped.Exists())
                .GroupBy(
                    ped => ped.Handle)
                .Select(group => group.First());
            foreach (Ped candidate in distinctNearby) {
                // Passing true lets the player count as a target, but IsValidTarget still rejects
                // the player unless involvement is enabled in config.
                if (!this.IsValidTarget(conquest, candidate, true)) {
                    continue;
                }

                float distance = center.DistanceTo(
                    candidate.Position);
                // The strict comparison keeps the earliest candidate when two are at exactly the
                // same distance.
                if (distance < nearestDistance) {
                    nearest = candidate;
                    nearestDistance = distance;
                }
            }

            return nearest;
        }

        private void TickConquest(
            ConquestMission conquest,
            int tick) {
            // Members and the encounter are released before the target refresh, so the refresh
            // sees the current roster and does not steer peds that were just let go.
            this.ReleaseMembers(conquest);
            this.ReleaseEncounter(conquest);
            this.RefreshEngagementTarget(
                conquest,
                tick);

            // State machines advance before positions are measured below, so the settle count
            // reflects this tick's movement orders.
            foreach (PedStateMachine machine in conquest.Machines) {
                machine.Update(DebugUtils.IsActive);
            }

            // The settle radius is the stop distance floored at 3, plus 2 m of slack. A stop
            // distance of 1 gives 5 m, and 10 gives 12 m.
            float settleRadius = Math.Max(
                3f,
                conquest.Event.StopDistance) + 2f;
            // Only living, non-player members are counted, nearest to the origin first, so the
            // first entry is the member closest to the anchor point.
            List<Ped> march = conquest.EnumeratePeds()
                .Where(ped => ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer)
                .OrderBy(ped => ped.Position.DistanceTo(conquest.Origin))
                .ToList();

            Ped anchor = march.FirstOrDefault();

            // With no origin set (a zero vector), nobody counts as settled, which also keeps
            // readyToCommit false below.
            int atAnchor = conquest.Origin == Vector3.Zero
                ? 0
                : march.Count(ped =>
                    ped.Position.DistanceTo(conquest.Origin)
                    <= settleRadius);

            // 65% of the marchers, rounded up and at least 1, must be within the settle radius.
            // With 4 marchers, ceil(2.6) gives 3. With none, 1 is still required, so an empty
            // march can never commit this way.
            int needed = Math.Max(
                1,
                (int)Math.Ceiling(march.Count * 0.65f));

            bool readyToCommit = conquest.Origin != Vector3.Zero
                                 && atAnchor >= needed;
            // conquest.Score acts as the deadline tick here. Before it passes, an unsettled march
            // simply keeps waiting.
            if (!readyToCommit
                && tick < conquest.Score) {
                return;
            }

            // Past the deadline, the march is still accepted if its closest member is within the
            // settle radius plus the configured late slack (negative slack counts as 0). Otherwise
            // the conquest is reset.
            if (!readyToCommit) {
                // With no marchers the anchor is null, so the distance becomes float.MaxValue and
                // the march is reset.
                float anchorDistance = anchor?.Position.DistanceTo(
                    conquest.Origin) ?? float.MaxValue;
                if (anchorDistance
                    > settleRadius
                    + Math.Max(
                        0f,
                        this.config.ConquestLateSettleSlack)) {
                    DebugUtils.Log(
                        this.config,
                        string.Format(
                            StringTable.Bps(),
                            conquest.Event.Name,
                            anchorDistance));
                    this.ResetConquest(
                        conquest);
                    return;
                }
            }

            this.HandleArrival(
                conquest);
        }

        /// <summary>
        /// Picks where the formation should head this tick, in priority order. A living, valid
        /// driver comes first. Next is the spot stored in Reason, then the nearest rival spot to
        /// the leader. Each branch that moves the formation returns, so only one destination is
        /// issued per call.
        /// </summary>
        private void RefreshEngagementTarget(
            ConquestMission conquest,
            int tick) {
            if (conquest == null) {
                return;
            }

            Ped driver = conquest.Driver;
            // A driver that has died, vanished or stopped being a valid target is dropped, and the
            // rival gang is cleared with it. The trailing null check keeps an empty driver slot
            // from logging every tick.
            if (!(driver != null
                  && driver.Exists()
                  && !driver.IsDead
                  && this.IsValidTarget(conquest, driver, true))
                && driver != null) {
                DebugUtils.Log(
                    this.config,
                    StringTable.BpN() + conquest.Event.Name + StringTable.BpT());
                conquest.Driver = null;
                conquest.RivalGang = GangId.None;
            }

            // conquest.Budget holds the next tick at which a rival scan is allowed. Scans are
            // spaced by the configured interval, but never less than 250 ms apart, because
            // FindEngageTarget queries nearby peds each time.
            if (conquest.Driver == null && tick >= conquest.Budget) {
                conquest.Budget = tick + Math.Max(
                    250,
                    this.config.ConquestRivalScanIntervalMs);
                Ped target = this.FindEngageTarget(conquest);
                if (target != null) {
                    conquest.Driver = target;
                    // The rival gang comes from the player's configured gang when the target is
                    // the player, and from the ped's gang lookup otherwise.
                    conquest.RivalGang = target.IsPlayer
                        ? PedQuery.GetPlayerGang(this.config)
                        : PedQuery.GetGangId(this.config, target);
                    DebugUtils.Log(
                        this.config,
                        string.Format(
                            StringTable.Bpt(),
                            conquest.Event.Name,
                            target.Handle,
                            conquest.RivalGang));
                }
            }

            if (conquest.Driver != null
                && conquest.Driver.Exists()
                && !conquest.Driver.IsDead) {
                this.MoveFormationTo(
                    conquest,
                    conquest.Driver.Position);
                return;
            }

            // Reason holds a spot id. When it resolves to a stored spot, the formation keeps
            // marching there and the rival gang is taken from the spot's owner.
            GangSpot spot = !string.IsNullOrWhiteSpace(conquest.Reason)
                ? GangSpotStore.GetSpot(conquest.Reason)
                : null;
            if (spot != null) {
                conquest.RivalGang = GangProfile.MapRefNameToGangId(spot.OwnerRefName);
                this.MoveFormationTo(
                    conquest,
                    spot.GetCenter());
                return;
            }

            Ped leader = conquest.Leader;
            // The rival-spot search starts from a living leader and is limited to
            // ConquestMaxMarchDistance.
            if (this.territory != null
                && leader != null
                && leader.Exists()
                && !leader.IsDead
                && this.territory.TryGetNearestRivalSpot(
                    conquest.TargetGang,
                    leader.Position,
                    0f,
                    this.config.ConquestMaxMarchDistance,
                    out GangSpot rivalSpot,
                    out Vector3 rivalPosition)) {
                // Storing the found spot's id in Reason makes later ticks take the stored-spot
                // branch above instead of searching again.
                conquest.Reason = rivalSpot != null ? rivalSpot.SpotId : null;
                conquest.RivalGang = GangProfile.MapRefNameToGangId(
                    rivalSpot != null ? rivalSpot.OwnerRefName : null);
                this.MoveFormationTo(
                    conquest,
                    rivalPosition);
            }
        }

        /// <summary>
        /// A conquest can acquire targets only when its profile's group type equals the
        /// StringTable.gr() value, ignoring case, and it resolves to a real gang. A null conquest
        /// or profile yields false.
        /// </summary>
        private bool IsConquestCapable(ConquestMission conquest) {
            if (conquest != null
                && string.Equals(
                    conquest.Profile?.GroupType,
                    StringTable.gr(),
                    StringComparison.OrdinalIgnoreCase)) {
                return GetConquestGang(conquest) != GangId.None;
            }

            return false;
        }

        /// <summary>
        /// Same throttled scan as in RefreshEngagementTarget, but it only runs for capable
        /// conquests with no living driver. A hit also clears IsCompleted and records the target's
        /// current position as the rally point.
        /// </summary>
        private void TryAcquireTarget(
            ConquestMission conquest,
            int tick) {
            if (!this.IsConquestCapable(conquest)) {
                return;
            }

            if (conquest.Driver != null
                && conquest.Driver.Exists()
                && !conquest.Driver.IsDead) {
                return;
            }

            // Shares the Budget timestamp with RefreshEngagementTarget, so the two paths together
            // still respect one scan interval.
            if (tick < conquest.Budget) {
                return;
            }

            conquest.Budget = tick + Math.Max(
                250,
                this.config.ConquestRivalScanIntervalMs);
            Ped target = this.FindEngageTarget(conquest);
            if (target == null) {
                return;
            }

            conquest.Driver = target;
            conquest.IsCompleted = false;
            conquest.RallyPoint = target.Position;
            conquest.RivalGang = target.IsPlayer
                ? PedQuery.GetPlayerGang(this.config)
                : PedQuery.GetGangId(this.config, target);
            DebugUtils.Log(
                this.config,
                string.Format(
                    StringTable.BpU(),
                    conquest.Event?.Name ?? StringTable.hr(),
                    target.Handle)
                + string.Format(
                    StringTable.Bpu(),
                    conquest.RivalGang));
        }

        /// <summary>
        /// Finds the valid target nearest to any living, non-player member, limited to the engage
        /// radius. Returns null when the conquest has no such members.
        /// </summary>
        private Ped FindEngageTarget(ConquestMission conquest) {
            List<Ped> members = PedExtensions.DistinctByHandle(
                    conquest.EnumeratePeds()
                        .Where(ped => ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer))
                .ToList();
            if (members.Count == 0) {
                return null;
            }

            // The leader anchors the search whenever it exists, even if dead. Otherwise the first
            // distinct member is used.
            Ped anchor = conquest.Leader != null && conquest.Leader.Exists()
                ? conquest.Leader
                : members[0];
            float engageRadius = Math.Max(
                8f,
                this.config.ConquestEngageRadius);
            // The search is widened by the farthest member's distance from the anchor, so rivals
            // near members at the edge of the formation are still found. For example, a 20 m
            // engage radius with a member 15 m out searches 35 m.
            float spread = members.Max(member => member.Position.DistanceTo(anchor.Position));
            float searchRadius = engageRadius + spread;

            List<Ped> nearby = new List<Ped>(
                PedQuery.GetNearbyPeds(
                    anchor.Position,
                    searchRadius));

            Ped player = Game.Player.Character;
            if (this.config.EffectivePlayerInvolvement &&
                player != null &&
                player.Exists() &&
                !player.IsDead
                && player.Position.DistanceTo(anchor.Position)
                <= searchRadius) {
                nearby.Add(player);
            }

            Ped best = null;
            float bestDistance = float.MaxValue;
            IEnumerable<Ped> distinctNearby = nearby
                .Where(ped => ped != null && ped.Exists())
                .GroupBy(
                    ped => ped.Handle)
                .Select(group => group.First());
            foreach (Ped candidate in distinctNearby) {
                if (!this.IsValidTarget(conquest, candidate, true)) {
                    continue;
                }

                // Distance is measured to the nearest member, not to the anchor, and must still be
                // within the engage radius. The widened query only gathers candidates.
                float distance = members.Min(member => member.Position.DistanceTo(candidate.Position));
                if (distance <= engageRadius && distance < bestDistance) {
                    best = candidate;
                    bestDistance = distance;
                }
            }

            return best;
        }

        /// <summary>
        /// Runs after the march commits. It tries to start an interaction with a nearby rival.
        /// Failing that, it occupies a rival spot, and if that fails too it resets the conquest.
        /// CombatTask records which branch succeeded.
        /// </summary>
        private void HandleArrival(ConquestMission conquest) {
            // Flag C makes the one-time arrival work (clearing blips, aborting the encounter,
            // logging and the bystander reaction) run once per conquest, even if HandleArrival is
            // reached again.
            if (!conquest.C) {
                ClearBlips(conquest);
                this.AbortEncounter(conquest);
                DebugUtils.Log(
                    this.config,
                    string.Format(
                        StringTable.BpV(),
                        conquest.Event.Name,
                        conquest.Origin));
                this.TriggerBystanderReaction(conquest);
                conquest.C = true;
            }

            // A zero origin falls back to the leader's position. If the leader is also gone, the
            // search runs around the zero vector.
            Vector3 center = conquest.Origin;
            if (center == Vector3.Zero
                && conquest.Leader != null
                && conquest.Leader.Exists()) {
                center = conquest.Leader.Position;
            }

            Ped target = this.FindNearestEngageTarget(
                conquest,
                center,
                true);
            if (target != null) {
                conquest.Driver = target;
                // The gang is taken from the ped lookup even when the target is the player.
                // TryAcquireTarget uses the player's configured gang in that case.
                conquest.RivalGang = PedQuery.GetGangId(this.config, target);
                // An empty arrival scenario file falls back to the StringTable.oK() default.
                string scenario = string.IsNullOrWhiteSpace(conquest.Event.ArrivalScenarioFile)
                    ? StringTable.oK()
                    : conquest.Event.ArrivalScenarioFile;
                if (this.TryCreateInteraction(conquest, scenario)) {
                    conquest.CombatTask = Slot.Step8Alt;
                    return;
                }
            }

            if (this.DeployToRivalSpot(conquest)) {
                conquest.CombatTask = Slot.Step5;
                return;
            }

            this.ResetConquest(conquest);
        }

        /// <summary>
        /// Nearest valid target within the engage radius (floored at 8 m) of center. The player is
        /// considered only when includePlayer is true, and that flag is also passed on to
        /// IsValidTarget.
        /// </summary>
        private Ped FindNearestEngageTarget(
            ConquestMission conquest,
            Vector3 center,
            bool includePlayer = false) {
            float radius = Math.Max(
                8f,
                this.config.ConquestEngageRadius);
            Ped nearest = null;
            float nearestDistance = float.MaxValue;
            List<Ped> nearby = new List<Ped>(
                PedQuery.GetNearbyPeds(
                    center,
                    radius));

            Ped player = Game.Player.Character;
            if (includePlayer &&
                this.config.EffectivePlayerInvolvement &&
                player != null &&
                player.Exists() &&
                !player.IsDead
                && player.Position.DistanceTo(center)
                <= radius) {
                nearby.Add(player);
            }

            IEnumerable<Ped> distinctNearby = nearby
                .Where(ped => ped != null && ped.Exists())
                .GroupBy(
                    ped => ped.Handle)
                .Select(group => group.First());
            foreach (Ped candidate in distinctNearby) {
                if (!this.IsValidTarget(conquest, candidate, includePlayer)) {
                    continue;
                }

                float distance = center.DistanceTo(
                    candidate.Position);
                if (distance < nearestDistance) {
                    nearestDistance = distance;
                    nearest = candidate;
                }
            }

            return nearest;
        }

        /// <summary>
        /// The conquest's explicit target gang wins. When it is None, the profile's gang is used. A
        /// null conquest or profile yields None.
        /// </summary>
        private static GangId GetConquestGang(ConquestMission conquest) {
            if (conquest == null) {
                return GangId.None;
            }

            if (conquest.TargetGang == GangId.None) {
                return conquest.Profile?.GangId ?? GangId.None;
            }

            return conquest.TargetGang;
        }

        /// <summary>
        /// Decides whether a ped may be attacked by this conquest. It rejects dead, missing or
        /// non-human peds, and the player when not allowed. It also rejects the conquest's own
        /// members, peds already held by a registered state or interaction, and peds outside a
        /// hostile gang of the right group type.
        /// </summary>
        private bool IsValidTarget(
            ConquestMission conquest,
            Ped target,
            bool allowPlayer) {
            if (conquest == null
                || target == null
                || !target.Exists()
                || target.IsDead
                || !target.IsAlive) {
                return false;
            }

            if (!Function.Call<bool>(Hash.IS_PED_HUMAN, target.Handle)) {
                return false;
            }

            if (target.IsPlayer
                && (!allowPlayer || !this.config.EffectivePlayerInvolvement)) {
                return false;
            }

            // Members are compared by handle, so a different Ped wrapper for the same entity is
            // still recognised as one of the conquest's own members.
            if (conquest.EnumeratePeds().Any(member =>
                    member != null
                    && member.Exists()
                    && member.Handle == target.Handle)) {
                return false;
            }

            // The key combines event name and handle, so each event/ped pair logs its busy reason
            // through LogState and is forgotten once the ped passes both busy checks.
            string stateKey = string.Format(
                StringTable.Bpv(),
                conquest.Event?.Name ?? StringTable.Jl(),
                target.Handle);
            // Peds already driven by a registered state machine are never taken over.
            if (PedStateRegistry.TryGetStateName(target, out string stateName, null)) {
                DebugUtils.LogState(
                    this.config,
                    stateKey,
                    string.Format(
                        StringTable.BpW(),
                        target.Handle,
                        stateName ?? StringTable.Jl()));
                return false;
            }

            Interaction interaction = PedQuery.FindInteraction(target);
            if (interaction != null) {
                DebugUtils.LogState(
                    this.config,
                    stateKey,
                    string.Format(
                        StringTable.Bpw(),
                        target.Handle)
                    + (interaction.InteractionName ?? StringTable.Jl()));
                return false;
            }

            DebugUtils.ForgetState(stateKey);
            GangId targetGang = target.IsPlayer
                ? PedQuery.GetPlayerGang(this.config)
                : PedQuery.GetGangId(this.config, target);
            GangId ownGang = GetConquestGang(conquest);
            // Unaffiliated peds and peds of the conquest's own gang never qualify.
            if (targetGang == GangId.None || targetGang == ownGang) {
                return false;
            }

            // The rival gang must have a loadout whose group type matches the same
            // StringTable.gr() value that IsConquestCapable requires.
            if (!this.config.GangLoadouts.TryGetValue(targetGang, out GangProfile profile)
                || !string.Equals(
                    profile?.GroupType,
                    StringTable.gr(),
                    StringComparison.OrdinalIgnoreCase)) {
                return false;
            }

            // Alliances are skipped when no territory manager is present, so in that case any
            // other qualifying gang is hostile.
            return this.territory == null || !this.territory.AreAllied(ownGang, targetGang);
        }

        /// <summary>
        /// Moves the members onto a rival spot's positions and claims the spot. Returns false when
        /// there is no usable spot, no members, or no state machine ends up created.
        /// </summary>
        private bool DeployToRivalSpot(ConquestMission conquest) {
            GangSpot spot = !string.IsNullOrWhiteSpace(conquest.Reason)
                ? GangSpotStore.GetSpot(conquest.Reason)
                : null;
            // Without a stored spot, the nearest rival spot is searched from the leader if it
            // exists, otherwise from the origin.
            if (spot == null && this.territory != null) {
                Vector3 searchCenter = conquest.Leader != null && conquest.Leader.Exists()
                    ? conquest.Leader.Position
                    : conquest.Origin;
                this.territory.TryGetNearestRivalSpot(
                    conquest.TargetGang,
                    searchCenter,
                    out spot,
                    out Vector3 spotPosition);
            }

            if (spot == null || spot.Positions == null || spot.Positions.Count == 0) {
                return false;
            }

            List<Ped> members = PedExtensions.DistinctByHandle(
                    conquest.EnumeratePeds()
                        .Where(ped => ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer))
                .ToList();
            if (members.Count == 0) {
                return false;
            }

            // Member handles are passed to the clearance checks so the conquest's own peds do not
            // count as blocking a position.
            HashSet<int> handles = new HashSet<int>(members.Select(ped => ped.Handle));
            List<Vector3> usedPoints = new List<Vector3>();
            List<PedSpawnData> slots = new List<PedSpawnData>();
            List<GangZonePosition> positions = spot.Positions
                .Where(position => position != null)
                .ToList();
            // Free positions are chosen once, before any points are added to usedPoints, and keep
            // the spot's order.
            List<GangZonePosition> freePositions = positions
                .Where(position => this.IsPositionClear(position.ToVector3(), handles, usedPoints))
                .ToList();
            // The current session is ended before any new chase states are assigned.
            this.EndSession(conquest, StringTable.BpX());

            // The first members each take one free position in list order. With 7 members and 3
            // free positions, members 0 to 2 are placed there and the other 4 go to
            // AssignPedsToZones.
            int assigned = Math.Min(members.Count, freePositions.Count);
            for (int index = 0; index < assigned; index++) {
                GangZonePosition position = freePositions[index];
                Vector3 point = position.ToVector3();
                usedPoints.Add(point);
                slots.Add(new PedSpawnData {
                    Target = point,
                    Distance = position.Heading
                });
                this.AssignChaseState(
                    conquest,
                    members[index],
                    point,
                    position.Heading,
                    this.PickIdleScenario(),
                    false,
                    1f,
                    string.Format(StringTable.Bpx(), index),
                    false);
            }

            List<Ped> remaining = members.Skip(assigned).ToList();
            if (remaining.Count > 0) {
                // The leftover members are spread over all of the spot's positions, not just the
                // free ones, and share usedPoints and slots so they avoid points already taken.
                this.AssignPedsToZones(
                    conquest,
                    remaining,
                    positions,
                    handles,
                    usedPoints,
                    slots);
            }

            // Success is judged by whether any state machine now exists on the conquest.
            if (conquest.Machines.Count == 0) {
                return false;
            }

            // The spot is claimed only after at least one member has a machine.
            this.territory?.ClaimSpotFromConquest(spot, conquest.TargetGang, members);
            DebugUtils.Log(
                this.config,
                string.Format(
                    StringTable.BpY(),
                    conquest.Event.Name,
                    spot.SpotId,
                    conquest.Machines.Count));
            return true;
        }

        private bool IsPositionClear(
            Vector3 point,
            HashSet<int> handles,
            List<Vector3> usedPoints) {
            return EventPositioning.IsAreaClear(point, handles, usedPoints);
        }

        private bool IsFormationComplete(ConquestMission conquest) {
            return EventPositioning.HasEnoughNearbyPeds(conquest);
        }

        private void MoveFormationTo(
            ConquestMission conquest,
            Vector3 point) {
            EventPositioning.MoveEventTo(conquest, point);
        }

        /// <summary>
        /// Distributes peds over zones round-robin, ped i to zone i mod the zone count. With 4 peds
        /// and 3 zones, zone 0 gets peds 0 and 3, and zones 1 and 2 get one each. Within each zone
        /// it places facing pairs in rows, and any ped that cannot be paired goes through
        /// AssignPedToSlot.
        /// </summary>
        private void AssignPedsToZones(
            ConquestMission conquest,
            List<Ped> peds,
            List<GangZonePosition> positions,
            HashSet<int> handles,
            List<Vector3> usedPoints,
            List<PedSpawnData> slots) {
            List<Ped>[] groups = new List<Ped>[positions.Count];
            for (int zone = 0; zone < positions.Count; zone++) {
                groups[zone] = new List<Ped>();
            }

            for (int index = 0; index < peds.Count; index++) {
                groups[index % positions.Count].Add(peds[index]);
            }

            for (int zone = 0; zone < positions.Count; zone++) {
                List<Ped> group = groups[zone];
                if (group.Count == 0) {
                    continue;
                }

                GangZonePosition position = positions[zone];
                Vector3 center = position.ToVector3();
                // The zone heading is in degrees. forward is the unit vector along it, and side is
                // forward rotated 90 degrees. A heading of 90 gives forward of about (0,1,0) and
                // side of about (-1,0,0).
                float radians = position.Heading * 3.1415927f / 180f;
                Vector3 forward = new Vector3(
                    (float)Math.Cos(radians),
                    (float)Math.Sin(radians),
                    0f);
                Vector3 side = new Vector3(
                    -(float)Math.Sin(radians),
                    (float)Math.Cos(radians),
                    0f);
                int row = 0;
                int index = 0;
                while (index < group.Count) {
                    // Each completed pair moves the next row 1.6 m sideways. A single placement
                    // does not advance the row.
                    Vector3 offset = side * (row * 1.6f);
                    Vector3 front = Vector3.Zero;
                    Vector3 back = Vector3.Zero;
                    // A pair needs at least two peds left and clear ground at both 1.15 m in front
                    // of and behind the row point. Because of short-circuiting, the back point is
                    // not probed when the front fails.
                    bool paired = index + 1 < group.Count
                                  && this.TryFindGroundPoint(center + forward * 1.15f + offset, handles, usedPoints, out front)
                                  && this.TryFindGroundPoint(center - forward * 1.15f + offset, handles, usedPoints, out back);
                    if (paired) {
                        // Each ped in a pair gets the bearing toward its partner, so the two face
                        // each other.
                        float frontHeading = MeasureSeparation(front, back);
                        float backHeading = MeasureSeparation(back, front);
                        usedPoints.Add(front);
                        usedPoints.Add(back);
                        slots.Add(new PedSpawnData {
                            Target = front,
                            Distance = frontHeading
                        });
                        slots.Add(new PedSpawnData {
                            Target = back,
                            Distance = backHeading
                        });
                        string label = string.Format(
                            StringTable.Bpy(),
                            position.X,
                            position.Y);
                        this.AssignChaseState(
                            conquest,
                            group[index],
                            front,
                            frontHeading,
                            this.PickIdleScenario(),
                            false,
                            1f,
                            label,
                            false);
                        this.AssignChaseState(
                            conquest,
                            group[index + 1],
                            back,
                            backHeading,
                            this.PickIdleScenario(),
                            false,
                            1f,
                            label,
                            false);
                        index += 2;
                        row++;
                    }
                    else {
                        this.AssignPedToSlot(
                            conquest,
                            group[index],
                            center + offset,
                            handles,
                            usedPoints,
                            slots);
                        index++;
                    }
                }
            }
        }

        /// <summary>
        /// Drops the point onto the ground and then checks clearance. When no ground height is
        /// found, it returns false with the unchanged point.
        /// </summary>
        private bool TryFindGroundPoint(
            Vector3 point,
            HashSet<int> handles,
            List<Vector3> usedPoints,
            out Vector3 result) {
            if (!World.GetGroundHeight(point, out float height, GetGroundHeightMode.Normal)) {
                result = point;
                return false;
            }

            result = new Vector3(point.X, point.Y, height);
            return this.IsPositionClear(result, handles, usedPoints);
        }

        /// <summary>
        /// Places a single ped. It first tries 1.3 m ahead of, then behind, the existing slot
        /// nearest to the point, copying that slot's heading. Next it tries a spread point around
        /// the point. As a last resort it hands the ped back to default behaviour without any slot.
        /// </summary>
        private void AssignPedToSlot(
            ConquestMission conquest,
            Ped ped,
            Vector3 point,
            HashSet<int> handles,
            List<Vector3> usedPoints,
            List<PedSpawnData> slots) {
            // With no slots recorded yet, nearest is null and the slot-relative attempt is
            // skipped.
            PedSpawnData nearest = slots
                .OrderBy(slot => slot.Target.DistanceTo(point))
                .FirstOrDefault();
            if (nearest != null) {
                float radians = nearest.Distance * 3.1415927f / 180f;
                Vector3 forward = new Vector3(
                    (float)Math.Cos(radians),
                    (float)Math.Sin(radians),
                    0f);
                for (int side = 0; side < 2; side++) {
                    Vector3 candidate = nearest.Target + forward * 1.3f * (side == 0 ? 1f : -1f);
                    if (this.TryFindGroundPoint(candidate, handles, usedPoints, out Vector3 ground)) {
                        usedPoints.Add(ground);
                        slots.Add(new PedSpawnData {
                            Target = ground,
                            Distance = nearest.Distance
                        });
                        this.AssignChaseState(
                            conquest,
                            ped,
                            ground,
                            nearest.Distance,
                            this.PickIdleScenario(),
                            false,
                            1f,
                            StringTable.BpZ(),
                            false);
                        return;
                    }
                }
            }

            // Index 0 with count 1 gives a single slice, so the ring search starts at angle 0.
            if (this.TryFindSpreadPoint(point, 0, 1, handles, usedPoints, out Vector3 spread, out float spreadHeading)) {
                usedPoints.Add(spread);
                slots.Add(new PedSpawnData {
                    Target = spread,
                    Distance = spreadHeading
                });
                this.AssignChaseState(
                    conquest,
                    ped,
                    spread,
                    spreadHeading,
                    this.PickIdleScenario(),
                    false,
                    3f,
                    StringTable.Bpz(),
                    false);
                return;
            }

            this.ManagePedBehaviour(ped, false, true, false);
        }

        /// <summary>
        /// Tries a pavement spot first. Otherwise it walks outward over 4 rings at 4.5, 6.5, 8.5
        /// and 10.5 m, rotating each ring by a further 0.3 rad from the slice angle. It takes the
        /// first grounded point that is at least 1.2 m from every used point and has no living
        /// non-player outsider within 2.5 m.
        /// </summary>
        private bool TryFindSpreadPoint(
            Vector3 center,
            int index,
            int count,
            HashSet<int> handles,
            List<Vector3> usedPoints,
            out Vector3 result,
            out float heading) {
            if (this.TryFindPavementSpot(center, handles, usedPoints, out result, out heading)) {
                return true;
            }

            // count is floored at 1 so the slice angle is never divided by zero.
            int slices = Math.Max(1, count);
            double step = 6.283185307179586 / slices;
            double baseAngle = index * step;
            for (int ring = 0; ring < 4; ring++) {
                float distance = 4.5f + ring * 2f;
                float angle = (float)(baseAngle + ring * 0.3);
                Vector3 candidate = center + new Vector3(
                    (float)Math.Cos(angle) * distance,
                    (float)Math.Sin(angle) * distance,
                    0f);
                if (!World.GetGroundHeight(candidate, out float height, GetGroundHeightMode.Normal)) {
                    continue;
                }

                candidate = new Vector3(candidate.X, candidate.Y, height);
                if (usedPoints != null
                    && usedPoints.Any(used => used.DistanceTo(candidate) < 1.2f)) {
                    continue;
                }

                bool occupied = false;
                // Only living non-player peds outside the conquest block a candidate. Members and
                // the player never do.
                foreach (Ped nearby in PedQuery.GetNearbyPeds(candidate, 2.5f)) {
                    if (nearby != null
                        && nearby.Exists()
                        && !nearby.IsDead
                        && !nearby.IsPlayer
                        && !handles.Contains(nearby.Handle)) {
                        occupied = true;
                        break;
                    }
                }

                if (!occupied) {
                    result = candidate;
                    // The heading faces back toward the center.
                    heading = MeasureSeparation(candidate, center);
                    return true;
                }
            }

            // On failure, result falls back to the center and the heading to 0 so both out values
            // are assigned.
            result = center;
            heading = 0f;
            return false;
        }

        private static float MeasureSeparation(
            Vector3 from,
            Vector3 to) {
            return VectorMath.BearingBetween(from, to);
        }

        /// <summary>
        /// Fully unwinds a conquest. The assemble and march contexts are dropped, the encounter
        /// aborted and the session ended. States owned by the conquest are cleared before each
        /// member is handed back to default behaviour.
        /// </summary>
        private void ResetConquest(ConquestMission conquest) {
            conquest.AssembleSession = null;
            conquest.MarchContext = null;
            this.AbortEncounter(conquest);
            this.EndSession(conquest, StringTable.BQA());
            PedStateRegistry.ClearStatesForOwner(conquest);
            foreach (Ped member in conquest.EnumeratePeds()) {
                this.ManagePedBehaviour(member, false, true, false);
            }

            conquest.CombatTask = Slot.Step8Alt;
        }

        private static int ComputeTickInterval(int value) {
            return ConquestTracker.ClearPendingFlag(value);
        }

        private int ResolveCombat(
            ConquestMission conquest,
            GangId ownGang,
            GangId rivalGang,
            Vector3 position,
            string reason) {
            return this.activeBlip.StartConquest(conquest, ownGang, rivalGang, position, reason);
        }

        private void DisengageCombat(ConquestMission conquest) {
            this.activeBlip.UpdateConquest(conquest);
        }

        private void SyncCombatState(ConquestMission conquest) {
            this.activeBlip.RefreshProposal(conquest);
        }

        /// <summary>
        /// Returns true when a new phone proposal is blocked, with a reason: either one is already
        /// open (canSpawn) or the tick is before the cooldown end stored in conquestTick. Returns
        /// false with a null reason when a proposal may start.
        /// </summary>
        internal bool CheckProposalCooldown(
            int tick,
            out string reason) {
            if (this.canSpawn) {
                reason = StringTable.BQa();
                return true;
            }

            if (tick < this.conquestTick) {
                reason = string.Format(StringTable.BQB(), this.conquestTick);
                return true;
            }

            reason = null;
            return false;
        }

        /// <summary>
        /// Idempotent: a second call while a proposal is open neither logs again nor changes state.
        /// </summary>
        internal void BeginPhoneProposal() {
            if (this.canSpawn) {
                return;
            }

            this.canSpawn = true;
            DebugUtils.Log(this.config, StringTable.BQb());
        }

        /// <summary>
        /// Only closes an open proposal, and every close starts the cooldown.
        /// </summary>
        internal void EndPhoneProposal(string reason) {
            if (!this.canSpawn) {
                return;
            }

            this.canSpawn = false;
            this.StartProposalCooldown(StringTable.BQC() + (reason ?? StringTable.BQc()));
        }

        /// <summary>
        /// A negative configured cooldown, or a null config, gives 0. The end time only moves
        /// forward. At GameTime 100000 with a 30000 ms cooldown, the end becomes 130000 unless it
        /// is already later.
        /// </summary>
        private void StartProposalCooldown(string reason) {
            int cooldown = Math.Max(0, this.config?.PhoneConquestProposalCooldownMs ?? 0);
            int until = Game.GameTime + cooldown;
            if (until > this.conquestTick) {
                this.conquestTick = until;
            }

            // Cooldown seconds use integer division, so 2500 ms logs as 2.
            DebugUtils.Log(
                this.config,
                string.Format(
                    StringTable.BQD(),
                    reason,
                    cooldown / 1000,
                    this.conquestTick));
        }

        /// <summary>
        /// Decides whether an event definition counts as the phone conquest event. The configured
        /// name (or its fallback) matches the definition's name directly, or both share the same
        /// operation key, where an empty Operation falls back to Name. All comparisons ignore case.
        /// </summary>
        private bool MatchesConquestEvent(EventDefinition definition) {
            if (definition == null || this.config?.Events == null) {
                return false;
            }

            string eventName = !string.IsNullOrWhiteSpace(this.config.PhoneConquestEventName)
                ? this.config.PhoneConquestEventName
                : this.config.PhoneConquestFallbackEventName;
            if (string.IsNullOrWhiteSpace(eventName)) {
                return false;
            }

            if (string.Equals(definition.Name, eventName, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            // When the configured name has no matching event definition, only the direct name
            // match above can succeed.
            EventDefinition configured = this.config.Events.Find(
                candidate => string.Equals(candidate.Name, eventName, StringComparison.OrdinalIgnoreCase));
            if (configured == null) {
                return false;
            }

            string operation = string.IsNullOrWhiteSpace(configured.Operation)
                ? configured.Name
                : configured.Operation;
            return string.Equals(
                string.IsNullOrWhiteSpace(definition.Operation) ? definition.Name : definition.Operation,
                operation,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the active proposal through TryGetProposal with its flag set to true, and discards
        /// the details.
        /// </summary>
        public bool TryGetActiveProposal(out ConquestProposal proposal) {
            return this.TryGetProposal(out proposal, out ConquestProposalDetails details, true);
        }
    }
}
