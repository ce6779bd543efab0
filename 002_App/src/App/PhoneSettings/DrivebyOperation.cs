/*
 * Collects what happens during an encounter whose steps are grouped into cycles, and watches the
 * fighting around the player. EncounterTracker gets one Record call per step. It keeps the handles
 * of vehicles it has seen and stores distinct positions in the list for its current phase. After
 * every CycleLength calls it advances the phase, and it clears both point lists when a cycle
 * wraps. CombatMonitor is started and then ticked. It counts fighting peds near the player on a
 * throttled schedule and turns itself off when the count drops to the threshold or the player is
 * gone. While it runs, it keeps clearing the wanted level through the injected callback.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using Strings = Localization2.StringTable;

namespace App.PhoneSettings
{
    /// <summary>
    /// Holds state for one encounter. Only the Idle wrap in Record resets anything, and that wrap
    /// clears the points but keeps the vehicle handles and the label.
    /// </summary>
    internal sealed class EncounterTracker
    {
        /// <summary>
        /// Number of Record calls per phase. With 2, calls one and two share a phase, and the
        /// second call advances it.
        /// </summary>
        public const int CycleLength = 2;

        /// <summary>
        /// Accumulates across all cycles and is never cleared here. GetVehicleHandles hands out
        /// this set itself, so callers can change it.
        /// </summary>
        private readonly HashSet<int> vehicleHandles = new HashSet<int>();
        /// <summary>
        /// Holds positions recorded while the phase is Primary. AddDistinct keeps them more than 12
        /// units apart, and the Idle transition empties the list.
        /// </summary>
        private readonly List<Vector3> primaryPoints = new List<Vector3>();
        private readonly List<Vector3> secondaryPoints = new List<Vector3>();
        private Lane phase;
        private int stepCount;
        /// <summary>
        /// Starts at 1 and goes up only when Record wraps a phase that is neither the default nor
        /// Primary.
        /// </summary>
        private int cycleCount = 1;
        private string label;
        private bool completed;

        public Lane GetPhase()
        {
            return phase;
        }

        public int GetStepCount()
        {
            return stepCount;
        }

        public int GetCycleCount()
        {
            return cycleCount;
        }

        public string GetLabel()
        {
            return label;
        }

        public bool IsCompleted()
        {
            return completed;
        }

        public ISet<int> GetVehicleHandles()
        {
            return vehicleHandles;
        }

        public IReadOnlyList<Vector3> GetPrimaryPoints()
        {
            return primaryPoints;
        }

        public IReadOnlyList<Vector3> GetSecondaryPoints()
        {
            return secondaryPoints;
        }

        public void Complete()
        {
            completed = true;
        }

        /// <summary>
        /// The label, vehicle and position are applied under the phase in force before this call.
        /// Only afterwards is the step counted and the phase possibly advanced.
        /// </summary>
        public void Record(Vehicle vehicle, Vector3 position, string name)
        {
            // A null, empty or whitespace name falls back to the default label. Any other name
            // replaces the earlier label.
            label = string.IsNullOrWhiteSpace(name) ? Strings.DefaultEncounterLabel() : name;
            if (vehicle != null && vehicle.Exists())
            {
                vehicleHandles.Add(vehicle.Handle);
            }

            // Vector3.Zero means no position. In any phase other than Primary or Secondary, the
            // position is dropped.
            if (position != Vector3.Zero)
            {
                if (phase == Lane.Secondary)
                {
                    AddDistinct(secondaryPoints, position, 8f);
                }
                else if (phase == Lane.Primary)
                {
                    AddDistinct(primaryPoints, position, 12f);
                }
            }

            stepCount++;
            if (stepCount < CycleLength)
            {
                return;
            }

            stepCount = 0;
            // Trace with CycleLength 2 from a fresh tracker. Calls 1 and 2 run at the default
            // phase, and the second moves to Primary. Calls 3 and 4 record primary points and move
            // to Secondary. Calls 5 and 6 record secondary points, then the phase becomes Idle and
            // cycleCount goes from 1 to 2.
            if (phase == default(Lane))
            {
                phase = Lane.Primary;
                return;
            }

            if (phase == Lane.Primary)
            {
                phase = Lane.Secondary;
                return;
            }

            // Every phase other than the default and Primary ends here. Both point lists start
            // empty for the next cycle, while the vehicle handles survive.
            phase = Lane.Idle;
            cycleCount++;
            primaryPoints.Clear();
            secondaryPoints.Clear();
        }

        /// <summary>
        /// Linear scan. A point within radius of any stored point, edge included, is ignored. With
        /// radius 12 and a stored point at (0,0,0), a new point at (10,0,0) is skipped and one at
        /// (13,0,0) is added.
        /// </summary>
        private static void AddDistinct(List<Vector3> points, Vector3 point, float radius)
        {
            foreach (Vector3 existing in points)
            {
                if (existing.DistanceTo(point) <= radius)
                {
                    return;
                }
            }

            points.Add(point);
        }
    }

    /// <summary>
    /// Tick does nothing until Start is called, and it does nothing again once the monitor has
    /// turned itself off.
    /// </summary>
    internal sealed class CombatMonitor
    {
        private const float ScanRadius = 80f;
        private const int CheckIntervalMs = 500;
        private const int ReportIntervalMs = 3000;
        private readonly Func<int> gameTime;
        private readonly Func<Vector3, float, Ped[]> nearbyPeds;
        private readonly Action clearWanted;
        private readonly Action<string> log;
        private bool active;
        private int nextCheckTime;
        private int nextReportTime;

        public CombatMonitor(Func<int> gameTime, Func<Vector3, float, Ped[]> nearbyPeds, Action clearWanted, Action<string> log)
        {
            this.gameTime = gameTime ?? throw new ArgumentNullException(Strings.GameTimeParameterName());
            this.nearbyPeds = nearbyPeds ?? throw new ArgumentNullException(Strings.NearbyPedsParameterName());
            this.clearWanted = clearWanted ?? throw new ArgumentNullException(Strings.ClearWantedParameterName());
            this.log = log ?? throw new ArgumentNullException(Strings.LogParameterName());
        }

        public bool IsActive()
        {
            return active;
        }

        public void Start()
        {
            if (active)
            {
                return;
            }

            active = true;
            // Zero makes the first Tick after Start count combatants at once instead of waiting
            // 500 ms. nextReportTime is not reset here.
            nextCheckTime = 0;
            log(Strings.CombatMonitorStarted());
        }

        public void Tick(int threshold)
        {
            if (!active)
            {
                return;
            }

            // A missing or dead player character stops the monitor immediately, before any count.
            Ped playerPed = Game.Player?.Character;
            if (playerPed == null || !playerPed.Exists() || playerPed.IsDead)
            {
                active = false;
                log(Strings.CombatMonitorPlayerLost());
                return;
            }

            int now = gameTime();
            // Counting runs at most once per CheckIntervalMs. Between checks, only the
            // wanted-level step below runs.
            if (now >= nextCheckTime)
            {
                nextCheckTime = now + CheckIntervalMs;
                int combatants = CountCombatants(playerPed);
                // The end test is inclusive: with threshold 2, two combatants stop the monitor and
                // three keep it running. Returning here also skips clearing the wanted level on
                // this tick.
                if (combatants <= threshold)
                {
                    active = false;
                    log(string.Format(Strings.CombatMonitorEndedFormat(), combatants, threshold));
                    return;
                }

                // Status is logged at most every 3000 ms, and only on ticks that also did a count.
                if (now >= nextReportTime)
                {
                    nextReportTime = now + ReportIntervalMs;
                    log(string.Format(Strings.CombatMonitorStatusFormat(), combatants, threshold));
                }
            }

            // Runs on every active tick, whether or not a count happened.
            if (Game.Player.Wanted.WantedLevel > 0)
            {
                clearWanted();
            }
        }

        private int CountCombatants(Ped playerPed)
        {
            int count = 0;
            foreach (Ped ped in nearbyPeds(playerPed.Position, ScanRadius))
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                {
                    continue;
                }

                // Counts any ped in combat or shooting, whoever the target is. Null, missing, dead
                // and player peds were skipped above.
                if (ped.IsInCombat || ped.IsShooting)
                {
                    count++;
                }
            }

            return count;
        }
    }
}
