/*
 * Runs a gang drive-by as a timed state for the driver ped: the car closes on a rival gang member,
 * pauses briefly, then speeds off while passengers call out lines. Process is called each tick and
 * moves through Approach, Hold and Attack. Hold starts within 19 m of the target or after 35 s,
 * and Attack starts 1.6 s later. Each tick reasserts the seat lock and gives a dismounted bike
 * driver up to 18 s to remount; otherwise it ends the state once the car or driver is lost.
 * Targeting, drive orders, passenger combat and speech each run on their own timer fields, checked
 * against Game.GameTime.
 */
using System; using System.Drawing; using System.Collections.Generic;
using System.Runtime.CompilerServices; using GTA; using GTA.Math; using GTA.Native;
using Support; using Animations;
using Localization;
using InteractV.Configuration; using InteractV.Enums;
using InteractV.Helpers; using InteractV.Runtime;
namespace Interactions2
{
    internal partial class GangDriveBy : StateBase
    {
        public override string DisplayName
        {
            get { return StringTable.PooledText12890(); }
        }
        public override Color DebugColor
        {
            get { return Color.OrangeRed; }
        }
        /// <summary>
        /// Crew in the car. It may include the driver, who is told apart throughout by comparing
        /// handles with Ped.
        /// </summary>
        private readonly List<Ped> gangMembers;
        /// <summary>
        /// Reference point for the drive-by: the fallback destination when there is no live target,
        /// the base of the computed escape direction, and the point the 130 m end distance in
        /// Attack is measured from.
        /// </summary>
        private readonly Vector3 origin;
        /// <summary>
        /// Fixed escape point. Vector3.Zero means none is set, and GetEscapePosition then computes
        /// one.
        /// </summary>
        private readonly Vector3 escapePosition;
        private readonly Config config;
        /// <summary>
        /// Rival gang to attack. Candidates must report this id, and GangId.None turns targeting
        /// off.
        /// </summary>
        private readonly GangId gangId;
        private Ped target;
        private Vehicle vehicle;
        /// <summary>
        /// Destination of the last DriveTo call. It stays Zero until the first call, and while Zero
        /// UpdateTarget always reissues the drive.
        /// </summary>
        private Vector3 lastDriveTarget = Vector3.Zero;
        /// <summary>
        /// Game time the current phase began, checked against the 35 s Approach timeout and the 1.6
        /// s Hold.
        /// </summary>
        private int phaseStartTime;
        /// <summary>
        /// Earliest game time for the next passenger combat refresh; each refresh moves it 2.5 s
        /// later.
        /// </summary>
        private int nextCombatRefreshTime;
        /// <summary>
        /// Earliest game time for the next timed retarget. A lost or dead target bypasses it.
        /// </summary>
        private int nextRetargetTime;
        private int nextStuckCheckTime;
        /// <summary>
        /// Last stuck-check time at which the car had moved more than 8 m. CheckStuck compares it
        /// against 4.5 s.
        /// </summary>
        private int lastMovedTime;
        /// <summary>
        /// Set by StartAttackPhase. The Attack branch calls StartAttackPhase again while this is
        /// false.
        /// </summary>
        private bool attackStarted;
        /// <summary>
        /// Limits the approach taunt to one per state.
        /// </summary>
        private bool tauntSpoken;
        /// <summary>
        /// Makes ScheduleAttackLines run only once, so a repeated StartAttackPhase does not reset
        /// lines that are still pending.
        /// </summary>
        private bool linesScheduled;
        private Vector3 lastStuckCheckPosition = Vector3.Zero;
        /// <summary>
        /// Shared by all instances. It picks the speech delays and which attack line each member
        /// says.
        /// </summary>
        private static readonly Random random = new Random();
        private static readonly string[] attackLines = new string[] {
            StringTable.PooledText3976(),
            StringTable.PooledText4605(),
            StringTable.PooledText3975(),
            StringTable.PooledText11402()
        };
        /// <summary>
        /// Maps a ped handle to the game time its attack line is due. Each entry is removed once
        /// spoken.
        /// </summary>
        private readonly Dictionary<int, int> lineDueTimes = new Dictionary<int, int>();
        /// <summary>
        /// Native called in SetupGangMembers with each member and one of the two group values
        /// below, chosen by whether that member is the driver.
        /// </summary>
        private const ulong RelationshipGroupNative = 11152451949107533993UL;
        private const uint DriverRelationshipGroup = 3337513804U;
        private const uint PassengerRelationshipGroup = 3541198322U;
        /// <summary>
        /// Each id is set true on every live member in SetupGangMembers, before the driver-only and
        /// passenger-only settings are applied.
        /// </summary>
        private static readonly int[] CombatAttributes = new int[] {
            46,
            5,
            2,
            1,
            78,
            58,
            13,
            80,
            83,
            15,
            50
        };
        private const int PassengerCount = 3;
        /// <summary>
        /// Extra combat attribute set true for passengers only.
        /// </summary>
        private const int PassengerCombatAttribute = 52;
        /// <summary>
        /// Drive style flags, passed unchanged to the drive native in DriveTo.
        /// </summary>
        private const int DriveMode = 786478;
        /// <summary>
        /// Passed with each member's handle to a native in SetupGangMembers.
        /// </summary>
        private const int UpdateIntervalMs = 1000;
        private const float ApproachSpeed = 18f;
        private const float EscapeSpeed = 80f;
        private const float ApproachStopRange = 14f;
        private const float MinRange = 5f;
        private const float MaxRange = 85f;
        private const float RetargetDistance = 10f;
        private const float EscapeDistance = 130f;
        private const int HoldDurationMs = 1600;
        private const int ApproachTimeoutMs = 35000;
        private const int CombatRefreshMs = 2500;
        private const int RetargetIntervalMs = 1000;
        private const int StuckCheckMs = 3000;
        /// <summary>
        /// Process only moves forward through these phases and never returns to an earlier one.
        /// </summary>
        private enum Phase2
        {
            Approach,
            Hold,
            Attack
        }
        private Phase2 phase = Phase2.Approach;
        /// <summary>
        /// Game time the driver was first found off a bike; zero means no dismount has happened
        /// yet. It opens the 18 s remount window.
        /// </summary>
        private int bikeDeferStart;
        /// <summary>
        /// Earliest game time for the next remount order; orders are spaced 2.5 s apart.
        /// </summary>
        private int nextReseatTime;
        /// <summary>
        /// Turns true when Approach hands over to Hold, and is read through GetIsEngaged.
        /// </summary>
        private bool isEngaged;
        public bool GetIsEngaged()
        {
            return isEngaged;
        }

        private void SetIsEngaged(bool value)
        {
            isEngaged = value;
        }
        /// <summary>
        /// Created in OnEnter from the car and the crew. Process reasserts its lock each tick, and
        /// ReleaseGang and OnExit release it.
        /// </summary>
        private VehicleSeatGuard seatGuard;

        /// <summary>
        /// A null member list becomes an empty one, so the member loops need no null check.
        /// </summary>
        public GangDriveBy(Ped ped, int duration, List<Ped> members, Vector3 originPosition, Vector3 escapeTarget, Config settings, GangId gang) : base(ped, duration)
        {
            gangMembers = members ?? new List<Ped>();
            origin = originPosition;
            escapePosition = escapeTarget;
            config = settings;
            gangId = gang;
        }

        public override void OnEnter()
        {
            // Only a non-player ped already in a vehicle can drive; otherwise the state ends at
            // once.
            if (Ped == null || !Ped.Exists() || !Ped.IsInVehicle() || Ped.IsPlayer)
            {
                IsDone = true;
                return;
            }
            vehicle = Ped.CurrentVehicle;
            if (vehicle == null || !vehicle.Exists())
            {
                IsDone = true;
                return;
            }
            // The crew is configured before the seat guard is built. RefreshTarget runs before
            // TrySpeakTaunt and the first DriveTo because both need the target; with no target the
            // drive falls back to origin.
            SetupGangMembers();
            seatGuard = new VehicleSeatGuard(vehicle, gangMembers, config.DriveByBikeRagdollLowHealthFraction);
            seatGuard.EnforceSeatLock();
            RefreshTarget();
            TrySpeakTaunt();
            DriveTo(GetTargetPosition(), 18f, 14f);
            phaseStartTime = Game.GameTime;
            // First timed retarget is one second away. UpdateTarget runs sooner only if the target
            // is lost.
            nextRetargetTime = Game.GameTime + 1000;
            Status = StringTable.PooledText12891();
            DebugUtils.Log(config, string.Format(StringTable.PooledText12892(), new object[] { Ped.Handle, gangMembers.Count, gangId, origin }));
        }

        public override void Process()
        {
            int now = Game.GameTime;
            if (seatGuard != null)
            {
                seatGuard.EnforceSeatLock();
            }
            // True when the car is still usable and the driver is alive but out of it. Only a
            // two-wheeler takes the remount path, and a true result ends this tick before the lost
            // check.
            bool driverDismounted = vehicle != null && vehicle.Exists() && vehicle.IsDriveable && Ped != null && Ped.Exists() && !Ped.IsDead && !Ped.IsInVehicle();
            if (driverDismounted && HandleBikeDismount(now))
            {
                return;
            }
            // Also reached when HandleBikeDismount returns false. A driver out of a car, or off a
            // bike for more than 18 s, therefore ends the state here after the passengers are
            // released.
            bool lost = vehicle == null || !vehicle.Exists() || !vehicle.IsDriveable || Ped == null || !Ped.Exists() || Ped.IsDead || !Ped.IsInVehicle();
            if (lost)
            {
                ReleaseGang();
                IsDone = true;
                return;
            }
            // The target is frozen once the escape begins.
            if (phase != Phase2.Attack)
            {
                UpdateTarget(now);
            }
            if (phase == Phase2.Approach)
            {
                UpdatePassengerCombat(now);
                // Example: a target 25 m away keeps Approach running; at 19 m or less, or 35 s
                // after the phase started, the state switches to Hold.
                if (vehicle.Position.DistanceTo(GetTargetPosition()) <= 19f || now - phaseStartTime > 35000)
                {
                    phase = Phase2.Hold;
                    phaseStartTime = now;
                    SetIsEngaged(true);
                    Status = StringTable.PooledText12893();
                }
            }
            else if (phase == Phase2.Hold)
            {
                UpdatePassengerCombat(now);
                // Hold lasts just over 1.6 s from its start before the escape drive is ordered.
                if (now - phaseStartTime > 1600)
                {
                    StartAttackPhase();
                }
            }
            else if (phase == Phase2.Attack)
            {
                if (!attackStarted)
                {
                    StartAttackPhase();
                }

                // The stuck check, the staggered lines and the 130 m limit from origin all run
                // only during Attack; crossing 130 m ends the state.
                CheckStuck(now);
                SpeakDueLines(now);
                if (vehicle.Position.DistanceTo(origin) > 130f)
                {
                    IsDone = true;
                    Status = StringTable.PooledText8271();
                }
            }

            // The overall time limit from the base state applies in every phase and can overwrite
            // the Attack status on the same tick.
            if (now - StartTime > Duration)
            {
                IsDone = true;
                Status = StringTable.PooledText12894();
            }
        }

        /// <summary>
        /// Returns the live target's position, or origin when there is none, so Approach always has
        /// somewhere to drive.
        /// </summary>
        private Vector3 GetTargetPosition()
        {
            if (target != null && target.Exists() && !target.IsDead)
            {
                return target.Position;
            }

            return origin;
        }

        /// <summary>
        /// Returns true while the bike remount window is open, so Process skips its lost check;
        /// returns false for non-bikes or after 18 s. Example: a first dismount at 10000 orders a
        /// remount then, and again at 12500, 15000 and so on, each only when the driver is not
        /// already entering or ragdolling, until 28000 has passed.
        /// </summary>
        private bool HandleBikeDismount(int now)
        {
            if (!PedVehicleActions.IsTwoWheeled(vehicle))
            {
                return false;
            }
            if (bikeDeferStart == 0)
            {
                bikeDeferStart = now;
                nextReseatTime = now;
                Status = StringTable.PooledText12883();
                DebugUtils.Log(config, string.Format(StringTable.PooledText12895(), (object)Ped.Handle, (object)vehicle.Handle));
            }

            if (now - bikeDeferStart > 18000)
            {
                return false;
            }

            if (now >= nextReseatTime && !PedVehicleActions.IsEnteringVehicle(Ped) && !PedVehicleActions.IsPedRagdolling(Ped))
            {
                nextReseatTime = now + 2500;
                PedVehicleActions.SeatPedInVehicle(Ped, vehicle, VehicleSeat.Driver, 60000, 2f);
                DebugUtils.Log(config, string.Format(StringTable.PooledText12896(), (object)Ped.Handle, (object)vehicle.Handle));
            }

            return true;
        }

        /// <summary>
        /// Picks the rival gang member to attack: the nearest live one on foot between MinRange
        /// and MaxRange of the car. A live target in range is kept unless another stands more than
        /// RetargetDistance closer. Without a rival gang the current target stays.
        /// </summary>
        private void RefreshTarget()
        {
            if (gangId == GangId.None || vehicle == null || !vehicle.Exists())
            {
                return;
            }

            // Distances are measured from the car, so the 5 m minimum skips peds right beside it.
            Vector3 center = vehicle.Position;
            Ped best = null;
            float bestDistance = float.MaxValue;
            foreach (Ped candidate in World.GetNearbyPeds(center, MaxRange))
            {
                // Players, peds in vehicles, the crew itself and peds of any other gang are never
                // candidates.
                if (candidate == null || !candidate.Exists() || candidate.IsDead || candidate.IsPlayer || candidate.IsInVehicle()
                    || gangMembers.Exists(m => m != null && m.Handle == candidate.Handle)
                    || PedQuery.GetGangId(config, candidate) != gangId)
                {
                    continue;
                }
                float distance = center.DistanceTo(candidate.Position);
                if (distance >= MinRange && distance < bestDistance)
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }

            // Example: with the current target at 40 m and the best at 32 m, the current one
            // stays, since 32 is not under 30; a best at 28 m takes over. A current target beyond
            // 85 m is replaced, even by null.
            if (target != null && target.Exists() && !target.IsDead)
            {
                float current = center.DistanceTo(target.Position);
                if (current <= MaxRange && (best == null || bestDistance > current - RetargetDistance))
                {
                    return;
                }
            }
            target = best;
        }

        /// <summary>
        /// Runs at most once per second, but every tick while the target is missing or dead. The
        /// approach drive is reissued only when the target's position has moved more than 10 m from
        /// the last destination.
        /// </summary>
        private void UpdateTarget(int now)
        {
            bool targetLost = target == null || !target.Exists() || target.IsDead;
            if (now < nextRetargetTime && !targetLost)
            {
                return;
            }
            nextRetargetTime = now + 1000;
            RefreshTarget();
            TrySpeakTaunt();
            if (phase == Phase2.Approach)
            {
                Vector3 targetPosition = GetTargetPosition();
                // Example: a target that moved 12 m from the last destination gets a new drive
                // order; one that moved 8 m does not.
                if (lastDriveTarget == Vector3.Zero || targetPosition.DistanceTo(lastDriveTarget) > 10f)
                {
                    DriveTo(targetPosition, 18f, 14f);
                }
            }
        }
        // Speak a single taunt line from the first live passenger.
        private void TrySpeakTaunt()
        {
            if (tauntSpoken)
            {
                return;
            }
            if (target == null || !target.Exists() || target.IsDead)
            {
                return;
            }
            Ped speaker = FindFirstPassenger();
            if (speaker == null)
            {
                return;
            }
            // The flag is set before speaking, so the taunt counts as used whatever the speech
            // call does.
            tauntSpoken = true;
            PedSpeech.PlaySpeech(speaker, StringTable.PooledText6531(), StringTable.TextSlot1102());
        }

        /// <summary>
        /// Returns the first member, in list order, that exists, is alive and is not a player;
        /// returns null when there is none.
        /// </summary>
        private Ped FindFirstPassenger()
        {
            foreach (Ped member in gangMembers)
            {
                if (member == null || !member.Exists() || member.IsDead || member.IsPlayer)
                {
                    continue;
                }
                return member;
            }
            return null;
        }

        /// <summary>
        /// Prepares every live non-player member for combat, then splits by role. The driver blocks
        /// outside events and has attribute 3 turned off. Passengers keep reacting to events and
        /// gain attribute 52.
        /// </summary>
        private void SetupGangMembers()
        {
            foreach (Ped member in gangMembers)
            {
                if (member == null || !member.Exists() || member.IsDead || member.IsPlayer)
                {
                    continue;
                }
                bool isDriver = member.Handle == Ped.Handle;
                Function.Call((Hash)RelationshipGroupNative, member.Handle, isDriver ? DriverRelationshipGroup : PassengerRelationshipGroup);
                foreach (int attribute in CombatAttributes)
                {
                    Function.Call((Hash)11490816196028522521UL, member.Handle, attribute, true);
                }
                this.RestoreWeapon(member);
                Function.Call((Hash)7011436265342456540UL, member.Handle, UpdateIntervalMs);
                if (isDriver)
                {
                    member.BlockPermanentEvents = true;
                    Function.Call((Hash)11490816196028522521UL, member.Handle, 3, false);
                    // These are the same two natives that DriveTo applies to the driver before
                    // each drive order.
                    Function.Call((Hash)12796415013332960707UL, member.Handle, 1.0f);
                    Function.Call((Hash)12047680995803024956UL, member.Handle, 1.0f);
                }
                else
                {
                    member.BlockPermanentEvents = false;
                    Function.Call((Hash)11490816196028522521UL, member.Handle, PassengerCombatAttribute, true);
                }
            }
        }

        /// <summary>
        /// Every 2.5 s, re-arms each passenger and points it at the live target. With no target, it
        /// lets the passenger fight hated peds within 35 m, but only when the native check with 1
        /// returns false.
        /// </summary>
        private void UpdatePassengerCombat(int now)
        {
            if (now < nextCombatRefreshTime)
            {
                return;
            }
            nextCombatRefreshTime = now + 2500;
            Ped currentTarget = target != null && target.Exists() && !target.IsDead ? target : null;
            foreach (Ped member in gangMembers)
            {
                // The driver is skipped, so its drive order is left alone.
                if (member == null || !member.Exists() || member.IsDead || member.IsPlayer || member.Handle == Ped.Handle)
                {
                    continue;
                }
                RestoreWeapon(member);
                if (currentTarget != null)
                {
                    PedUtils.TaskCombatPed(config, member, currentTarget, 16, null, StringTable.PooledText12886());
                }
                else
                {
                    Function.Call((Hash)10530246063284245758UL, member.Handle, 45f);
                    if (!Function.Call<bool>((Hash)12715354110265278805UL, member.Handle, 1))
                    {
                        member.Task.CombatHatedTargetsAroundPed(35f, TaskCombatFlags.None);
                    }
                }
            }
        }

        private void RestoreWeapon(Ped member)
        {
            PedWeaponRestore.RestoreWeapon(config, member);
        }

        /// <summary>
        /// Called from Hold after 1.6 s. It resets the phase clock, seeds the stuck check from the
        /// car's current position, schedules speech, and orders the escape at speed 80 with a 45 m
        /// stop range.
        /// </summary>
        private void StartAttackPhase()
        {
            phase = Phase2.Attack;
            attackStarted = true;
            phaseStartTime = Game.GameTime;
            nextStuckCheckTime = phaseStartTime + 3000;
            lastStuckCheckPosition = vehicle != null && vehicle.Exists() ? vehicle.Position : Vector3.Zero;
            lastMovedTime = phaseStartTime;
            ScheduleAttackLines(phaseStartTime);
            DriveTo(GetEscapePosition(), 80f, 45f);
            Status = StringTable.PooledText3890();
        }

        /// <summary>
        /// A set escape point wins. Otherwise the car heads 320 m further along the flat line from
        /// origin through its current position. Example: a car 30 m east and 40 m north of origin
        /// gives direction (0.6, 0.8) and a point 192 m east and 256 m north of the car. Within 0.1
        /// m of origin a random flat direction is used, and with no car the result is Zero.
        /// </summary>
        private Vector3 GetEscapePosition()
        {
            if (escapePosition != Vector3.Zero)
            {
                return escapePosition;
            }
            if (vehicle == null || !vehicle.Exists())
            {
                return escapePosition;
            }
            Vector3 direction = vehicle.Position - origin;
            direction.Z = 0f;
            if (direction.Length() < 0.1f && escapePosition != Vector3.Zero)
            {
                direction = escapePosition - origin;
            }

            direction.Z = 0f;
            direction = ((direction.Length() > 0.1f) ? direction.Normalized : Vector3.RandomXY());
            return vehicle.Position + direction * 320f;
        }

        /// <summary>
        /// Runs every 3 s. The car counts as moved when it is more than 8 m from the reference
        /// point. If the car is under speed 7 and has not moved for more than 4.5 s, the escape
        /// drive is reissued. Because movement is sampled only here, a stall is caught at the
        /// earliest on the check 6 s after the last move.
        /// </summary>
        private void CheckStuck(int now)
        {
            if (now < nextStuckCheckTime)
            {
                return;
            }
            nextStuckCheckTime = now + 3000;
            if (vehicle == null || !vehicle.Exists())
            {
                return;
            }
            // Zero means there is no reference yet, as when the car was missing at
            // StartAttackPhase.
            if (lastStuckCheckPosition == Vector3.Zero)
            {
                lastStuckCheckPosition = vehicle.Position;
                lastMovedTime = now;
            }
            else if (vehicle.Position.DistanceTo(lastStuckCheckPosition) > 8f)
            {
                lastStuckCheckPosition = vehicle.Position;
                lastMovedTime = now;
            }
            if (!(vehicle.Speed < 7f) || now - lastMovedTime <= 4500)
            {
                return;
            }

            DriveTo(GetEscapePosition(), 80f, 45f);
        }

        private void ScheduleAttackLines(int now)
        {
            if (linesScheduled)
            {
                return;
            }
            linesScheduled = true;
            lineDueTimes.Clear();
            int delay = 0;
            foreach (Ped member in gangMembers)
            {
                if (member == null || !member.Exists() || member.IsDead || member.IsPlayer)
                {
                    continue;
                }
                delay += random.Next(350, 1300);
                lineDueTimes[member.Handle] = now + delay;
            }
        }

        /// <summary>
        /// Each tick, speaks for every member whose time has passed and removes their entry, so
        /// each member speaks at most once. Entries of members who died stay unspoken.
        /// </summary>
        private void SpeakDueLines(int now)
        {
            if (lineDueTimes.Count == 0)
            {
                return;
            }
            foreach (Ped member in gangMembers)
            {
                if (member == null || !member.Exists() || member.IsDead || member.IsPlayer || !lineDueTimes.TryGetValue(member.Handle, out var dueTime) || now < dueTime)
                {
                    continue;
                }

                lineDueTimes.Remove(member.Handle);
                PedSpeech.PlaySpeech(member, attackLines[random.Next(attackLines.Length)], StringTable.TextSlot1102());
            }
        }

        /// <summary>
        /// Orders the driver to a point at the given speed and stop range, after two per-driver
        /// natives and starting the engine. Only a non-player driver still in a car is ordered, and
        /// the destination is stored for the 10 m comparison in UpdateTarget.
        /// </summary>
        private void DriveTo(Vector3 position, float cruiseSpeed, float stopRange)
        {
            if (Ped == null || !Ped.Exists() || !Ped.IsInVehicle() || Ped.IsPlayer || vehicle == null || !vehicle.Exists())
            {
                return;
            }

            Function.Call((Hash)12796415013332960707UL, Ped.Handle, 1f);
            Function.Call((Hash)12047680995803024956UL, Ped.Handle, 1f);
            vehicle.IsEngineRunning = true;
            Function.Call((Hash)16330802319343843239UL, Ped.Handle, vehicle.Handle, position.X, position.Y, position.Z, cruiseSpeed, 0, vehicle.Model.Hash, DriveMode, stopRange, true);
            lastDriveTarget = position;
        }

        /// <summary>
        /// Called when the car or driver is lost. It unlocks the seats; then each live passenger
        /// other than the driver stops blocking events, gets out if inside, has a native applied
        /// with the player, and is released to the game.
        /// </summary>
        private void ReleaseGang()
        {
            if (seatGuard != null)
            {
                seatGuard.ReleaseLocks();
            }
            Ped player = Game.Player.Character;
            foreach (Ped member in gangMembers)
            {
                if (member == null || !member.Exists() || member.IsDead || member.IsPlayer || member.Handle == Ped.Handle)
                {
                    continue;
                }
                member.BlockPermanentEvents = false;
                if (member.IsInVehicle())
                {
                    PedUtils.TaskLeaveVehicle(config, member, member.CurrentVehicle, 4096, StringTable.PooledText12866());
                }

                if (player != null && player.Exists())
                {
                    Function.Call((Hash)2499727468660491277UL, member.Handle, player.Handle, 150f, 20000, false, false);
                }

                member.MarkAsNoLongerNeeded();
            }
        }

        /// <summary>
        /// Unlike ReleaseGang, this also covers dead members and the driver, and releases the car.
        /// Seat locks may be released a second time after ReleaseGang.
        /// </summary>
        public override void OnExit()
        {
            if (seatGuard != null)
            {
                seatGuard.ReleaseLocks();
            }
            foreach (Ped member in gangMembers)
            {
                if (member == null || !member.Exists() || member.IsPlayer)
                {
                    continue;
                }
                member.BlockPermanentEvents = false;
                member.MarkAsNoLongerNeeded();
            }

            if (vehicle != null && vehicle.Exists())
            {
                vehicle.MarkAsNoLongerNeeded();
            }
        }
    }
}
