/*
 * Runs an escort in which each crew ped drives its paired vehicle toward a shared, looping list of
 * waypoints. The constructor filters its inputs and clamps the tuning values, and OnEnter issues
 * the first drive orders. Process then ends the state if the leader dies or is aborted, and every
 * 200 ms checks each living crew and extra ped through a native call, aborting when any returns
 * true. It moves to the next waypoint once the state's own ped is within 15 m, and re-sends orders
 * every 4 s.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Runtime;
using InteractV.Helpers;
using Support;
using Localization;

namespace Interactions2
{
    internal sealed class PedEscortState : StateBase
    {
        /// <summary>
        /// Holds one crew ped and the vehicle it is ordered to drive. Pair 0's ped is treated as
        /// the leader.
        /// </summary>
        private sealed class EscortPair
        {
            public readonly Ped Ped;
            public readonly Vehicle Vehicle;

            public EscortPair(Ped ped, Vehicle vehicle)
            {
                this.Ped = ped;
                this.Vehicle = vehicle;
            }
        }

        private const int DrivingStyleFlags = 786475;
        private const int RepathIntervalMs = 4000; // Repath period (ms)
        private const int WaypointArrivalDistance = 15; // Waypoint arrival distance (m)
        private const int PoolCheckIntervalMs = 200; // Pool check period (ms)

        private readonly List<EscortPair> escortPairs = new List<EscortPair>();
        private readonly List<Ped> extraPeds = new List<Ped>();
        private readonly Vector3[] waypoints;
        private readonly float cruiseSpeed;
        private readonly float baseSpacing;
        private readonly float spacingStep;

        /// <summary>
        /// Index into waypoints. It wraps back to 0 after the last one, so the route loops.
        /// </summary>
        private int waypointIndex;
        private int lastRepathTime;
        private int lastPoolCheckTime;
        private bool aborted;

        public override string DisplayName => StringTable.CachedText12388();

        public override Color DebugColor => Color.DarkRed;

        public bool IsAborted() => this.aborted;
        public void SetAborted(bool value) => this.aborted = value;

        public PedEscortState(
            Ped ped,
            IEnumerable<Tuple<Ped, Vehicle>> pairs,
            IEnumerable<Ped> extras,
            IEnumerable<Vector3> route,
            float speed,
            float spacing,
            float spacingIncrement) : base(ped, 0)
        {
            // Pairs with a null ped or null vehicle are dropped. The order of the remaining pairs
            // sets the leader and each pair's spacing slot.
            foreach (Tuple<Ped, Vehicle> pair in pairs)
            {
                if (pair != null &&
                    pair.Item1 != null &&
                    pair.Item2 != null)
                {
                    this.escortPairs.Add(new EscortPair(
                        pair.Item1,
                        pair.Item2));
                }
            }

            if (extras != null)
            {
                foreach (Ped extra in extras)
                {
                    // Extras are kept only if they exist, are not this state's own ped, and are
                    // not already listed.
                    if (extra != null &&
                        extra.Exists() &&
                        extra.Handle != ped.Handle &&
                        !this.extraPeds.Contains(extra))
                    {
                        this.extraPeds.Add(extra);
                    }
                }
            }

            // With no usable pairs the state finishes at once. The empty waypoint array is never
            // read, because OnEnter and Process exit first.
            if (this.escortPairs.Count == 0)
            {
                this.waypoints = new Vector3[0];
                base.IsDone = true;
                return;
            }

            // Points equal to Vector3.Zero are treated as unset and dropped. If none are left, the
            // route becomes the ped's current position, so CurrentWaypoint always has an entry.
            this.waypoints = (route ?? Array.Empty<Vector3>())
                .Where(point => point != Vector3.Zero)
                .ToArray();
            if (this.waypoints.Length == 0)
            {
                this.waypoints = new Vector3[] { ped.Position };
            }

            // Clamps the inputs: a speed of 0.5 becomes 1, a spacing of 0 becomes 2, and a
            // negative increment becomes 0.
            this.cruiseSpeed = Math.Max(1f, speed);
            this.baseSpacing = Math.Max(2f, spacing);
            this.spacingStep = Math.Max(0f, spacingIncrement);
        }

        public override void OnEnter()
        {
            if (this.escortPairs.Count == 0 ||
                this.escortPairs[0].Ped == null ||
                !this.escortPairs[0].Ped.Exists())
            {
                base.IsDone = true;
                return;
            }

            // Clears event blocking on the state's ped through both the property and the native,
            // so it can react to events during the escort.
            Ped.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, base.Ped.Handle, false);
            this.IssueDriveOrders();
        }

        public override void Process()
        {
            if (this.IsAborted() ||
                this.escortPairs.Count == 0 ||
                !this.IsLeaderAlive())
            {
                base.IsDone = true;
                return;
            }

            // Throttles the per-ped native checks to once every 200 ms instead of every tick.
            if (Game.GameTime - this.lastPoolCheckTime >= 200)
            {
                this.lastPoolCheckTime = Game.GameTime;
                if (this.CrewTriggeredStop())
                {
                    DebugUtils.Log(null, StringTable.CachedText12389() +
                        string.Format(StringTable.CachedText12390(), escortPairs.Count, base.Ped.Handle));
                    this.SetAborted(true);
                    base.IsDone = true;
                    return;
                }
            }

            Vector3 waypoint = this.CurrentWaypoint();
            // Arrival is measured from the state's own ped, not from the leader. The orders are
            // re-issued only when the index actually moved.
            if (base.Ped.Position.DistanceTo(waypoint) <= 15f &&
                this.AdvanceWaypoint())
            {
                this.IssueDriveOrders();
            }

            // Periodic repath. IssueDriveOrders resets lastRepathTime, so this fires about 4 s
            // after the last order of any kind.
            if (Game.GameTime - this.lastRepathTime >= 4000)
            {
                this.IssueDriveOrders();
            }

            base.Status = string.Format(StringTable.CachedText12391(), waypointIndex + 1, waypoints.Length) +
                string.Format(StringTable.CachedText12392(), base.Ped.Position.DistanceTo(this.CurrentWaypoint()), cruiseSpeed);
        }

        /// <summary>
        /// Handles this state claims: the pair peds and the extras that still exist, excluding the
        /// state's own ped, with duplicates removed. Vehicles are not included.
        /// </summary>
        public override IReadOnlyCollection<int> OwnedCrewHandles
        {
            get
            {
                return escortPairs
                    .SelectMany(pair => new[] { pair.Ped })
                    .Where(IsOwnedCrewPed)
                    .Select(ped => ped.Handle)
                    .Concat(extraPeds.Where(IsOwnedExtraPed).Select(ped => ped.Handle))
                    .Distinct()
                    .ToList();
            }
        }

        private bool IsLeaderAlive()
        {
            Ped ped = escortPairs[0]?.Ped;
            return ped != null &&
                ped.Exists() &&
                !ped.IsDead;
        }

        /// <summary>
        /// Returns true as soon as any living, existing pair ped or extra gets true from the
        /// native. Dead or missing peds are skipped.
        /// </summary>
        private bool CrewTriggeredStop()
        {
            for (int i = 0; i < escortPairs.Count; i++)
            {
                EscortPair pair = escortPairs[i];
                if (pair.Ped != null &&
                    pair.Ped.Exists() &&
                    !pair.Ped.IsDead &&
                    Function.Call<bool>((Hash)0x605F5A140F202491, pair.Ped.Handle))
                {
                    return true;
                }
            }

            foreach (Ped extra in extraPeds)
            {
                if (extra != null &&
                    extra.Exists() &&
                    !extra.IsDead &&
                    Function.Call<bool>((Hash)0x605F5A140F202491, extra.Handle))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clamps the index to the last entry as a guard. It depends on waypoints holding at least
        /// one entry.
        /// </summary>
        private Vector3 CurrentWaypoint() => waypoints[Math.Min(waypointIndex, waypoints.Length - 1)];

        private bool AdvanceWaypoint()
        {
            // With a single waypoint there is nothing to move to, so arrival does not trigger new
            // orders.
            if (waypoints.Length <= 1)
            {
                return false;
            }

            // Example: with 3 waypoints, index 2 wraps to 0.
            waypointIndex = (waypointIndex + 1) % waypoints.Length;
            return true;
        }

        private void IssueDriveOrders()
        {
            // Stamped before the loop, so the repath timer restarts even if every pair is skipped.
            lastRepathTime = Game.GameTime;
            Vector3 waypoint = CurrentWaypoint();
            for (int i = 0; i < escortPairs.Count; i++)
            {
                EscortPair pair = escortPairs[i];
                // Pairs whose ped is dead or missing, or whose vehicle is missing, are skipped for
                // this round but kept for later rounds.
                if (pair.Ped == null ||
                    !pair.Ped.Exists() ||
                    pair.Ped.IsDead ||
                    pair.Vehicle == null ||
                    !pair.Vehicle.Exists())
                {
                    continue;
                }

                // Uses the list position i, so a skipped pair still holds its slot. Example: base
                // 4 and step 2 give pair 0 a spacing of 4 and pair 2 a spacing of 8.
                float spacing = baseSpacing + (i * spacingStep);
                RoadPositioning.SeatPedAtRoadNode(pair.Ped, pair.Vehicle, waypoint, spacing, cruiseSpeed, 786475, false);
            }
        }

        private bool IsOwnedCrewPed(Ped ped)
        {
            return ped != null &&
                ped.Exists() &&
                ped.Handle != base.Ped.Handle;
        }

        private bool IsOwnedExtraPed(Ped ped)
        {
            return ped != null &&
                ped.Exists() &&
                ped.Handle != base.Ped.Handle;
        }
    }
}
