/*
 * Runs a kidnapping scene as a state machine that Process advances once per tick by dispatching on
 * phase. Before each stage tick, Process routes to defence if a nearby ped attacks the crew, and
 * to abort if the victim or a usable driver is lost. The normal path runs in this order: the crew
 * leave the car and start combat tasks aimed at the victim, the captor runs a hostage sub-state
 * and then a reaction, the victim is seated in the back, the crew board, and the car drives to
 * destination while kidnappers and victim trade spoken lines. Each Begin method sets phase and
 * issues one-time tasks, and the matching Tick method polls until its exit condition and then
 * calls the next Begin. Child states (combat tasks, hostage, reaction, watchers) are owned here:
 * each phase change and OnExit calls ExitState on them and nulls the fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Runtime;
using InteractV.Models;
using InteractV.Configuration;
using InteractV.Helpers;
using App.Hostage;
using Localization;
using Support;

namespace Interactions2
{
    /// <summary>
    /// Three gang members stop the victim's vehicle, pull the victim out, seat them
    /// in the back and drive to a destination. Peds that attack the gang are fought;
    /// the scene aborts when the victim or the vehicle is lost.
    /// </summary>
    [StateAction("GANG_KIDNAPPING"), EditorInfo("Gang Kidnapping", "Vehicles")]
    internal sealed class GangKidnappingState : StateBase
    {
        /// <summary>
        /// Stage values are used as stored. Intercept is the hostage step, Seating is the captor
        /// reaction, Driving is the victim's seating, Unloading is the crew boarding, Releasing is
        /// the drive, Ransom is the defence against an attacker, and Aborting is the retreat.
        /// DisplayName shows the raw value.
        /// </summary>
        private enum KidnapStage
        {
            Approach,
            Intercept,
            Seating,
            Driving,
            Unloading,
            Releasing,
            Ransom,
            Aborting
        }

        /// <summary>
        /// Holds every ped passed in, whether alive or not. Checks call IsValidPed each time, so
        /// dead members stay in the list and are skipped.
        /// </summary>
        private readonly List<Ped> kidnappers;
        private readonly Ped victim;
        private readonly Vehicle vehicle;
        /// <summary>
        /// Target of every drive order. A 2D distance under 20 from this point ends both the drive
        /// stage and the abort stage.
        /// </summary>
        private readonly Vector3 destination;
        private readonly Config config;
        private readonly float leaveRepairRadius;
        /// <summary>
        /// Clamped to at least 20. Passed in the same argument position of every
        /// TASK_VEHICLE_DRIVE_TO_COORD call and written to the drive log.
        /// </summary>
        private readonly float pointingRadius;
        private readonly float triggerRadius;
        private Ped driver, frontPassenger, captor;       // Ped1, Ped2, Ped3 (mapped at init)
        /// <summary>
        /// Starts at its default value, Approach. BeginApproach then sets it explicitly, and
        /// DisplayName reads it for the HUD label.
        /// </summary>
        private KidnapStage phase;
        /// <summary>
        /// Combat task of the driver against the victim. TickApproach creates it once the driver is
        /// on foot, and BeginBoarding or a defence or abort stops it.
        /// </summary>
        private CombatTask primaryCombat;
        /// <summary>
        /// Same as primaryCombat, but only for a frontPassenger that is a different ped from the
        /// driver.
        /// </summary>
        private CombatTask secondaryCombat;
        /// <summary>
        /// Melee-only combat task of the captor against the victim, alive only while the victim is
        /// being seated.
        /// </summary>
        private CombatTask captorCombat;
        private HostageState hostageState;
        private BystanderReaction captorReaction;
        private bool victimPleaded;
        private bool victimSpoke;
        /// <summary>
        /// GameTime stamp of the victim's first line. The look-at and the plead both wait
        /// PressureWaveIntervalMs after it.
        /// </summary>
        private int victimSpokeAt;
        private int victimPleadedAt;
        /// <summary>
        /// Start time of the 20000 ms seating timeout checked in TickSeating.
        /// </summary>
        private int seatingStartedAt;
        private bool victimSeated;
        /// <summary>
        /// Set by TryPromoteDriver during the drive stage. TickDrive consumes it once the new
        /// driver sits in the driver seat.
        /// </summary>
        private bool driveOrderPending;
        /// <summary>
        /// Passed as the driving-mode argument of every drive order in this class.
        /// </summary>
        private const int VehicleDrivingFlagsAvoidingCars = 786478;
        /// <summary>
        /// A player farther than this in 2D from the vehicle ends the drive stage and the abort
        /// stage.
        /// </summary>
        private const float ClashRadius = 150.0f;
        /// <summary>
        /// Search radius around the vehicle for peds that attack the crew.
        /// </summary>
        private const float BackupArrivalRadius = 35.0f;
        /// <summary>
        /// During defence, the attacker dying or moving beyond this 2D distance from the vehicle
        /// switches the scene to abort.
        /// </summary>
        private const float WarpGuardRadius = 60.0f;
        private Ped interferer;
        /// <summary>
        /// Holds one ArmedCombatState per live kidnapper, created by StartDefense and torn down by
        /// StartAbort or OnExit.
        /// </summary>
        private List<ArmedCombatState> watchers;
        /// <summary>
        /// One-shot guards in TickAbort, reset by StartAbort so that the re-entry orders and the
        /// drive order each go out once.
        /// </summary>
        private bool abortReentryIssued;
        private bool abortDriveIssued;
        /// <summary>
        /// Set by both defence and abort. From then on the victim is left out of OwnedCrewHandles.
        /// </summary>
        private bool victimReleased;
        private bool threatSpoken;
        /// <summary>
        /// pressureActive gates TickPressure. awaitingReply switches between waiting for the
        /// victim's reply and waiting for the next kidnapper line. replyAt and nextPressureAt are
        /// GameTime deadlines.
        /// </summary>
        private bool pressureActive;
        private int pressureLinesLeft;
        private int pressureIndex;
        private int nextPressureAt;
        private bool awaitingReply;
        private int replyAt;

        // --- Pressure timeline ---
        private const int PressureWaveDelayMs = 800;
        /// <summary>
        /// Also reused in TickApproach as the 1800 ms wait after the victim first speaks.
        /// </summary>
        private const int PressureWaveIntervalMs = 1800;
        /// <summary>
        /// Next(min, max + 1) makes both ends inclusive, so a reply comes 1300 to 2600 ms after a
        /// kidnapper line.
        /// </summary>
        private const int ReplyDelayMinMs = 1300;
        private const int ReplyDelayMaxMs = 2600;
        /// <summary>
        /// Gap after a victim reply before the next kidnapper line, from 1000 to 2100 ms inclusive.
        /// </summary>
        private const int PressureJitterMinMs = 1000;
        private const int PressureJitterMaxMs = 2100;
        /// <summary>
        /// Line budget per ped: three live kidnappers give 6 kidnapper lines in total.
        /// </summary>
        private const int PressureLinesPerPed = 2;

        /// <summary>
        /// BeginSeating resets these to the same values. The seating and boarding enter orders read
        /// them.
        /// </summary>
        private GTA.VehicleSeat victimSeat = GTA.VehicleSeat.LeftRear;
        private GTA.VehicleSeat captorSeat = GTA.VehicleSeat.RightRear;
        /// <summary>
        /// Snapshot of the live kidnappers taken in StartPressure. The speaker rotation indexes
        /// into it.
        /// </summary>
        private readonly List<Ped> _pressurePeds = new List<Ped>();

        /// <summary>
        /// One generator shared by every instance of this state. It picks lines and delays.
        /// </summary>
        private static readonly Random _pressureRng = new Random();
        /// <summary>
        /// TickPressure indexes this uniformly at random for each kidnapper line.
        /// </summary>
        private static readonly string[] PressureKidnapperLines = new string[] {
            StringTable.aSN(),
            StringTable.kI(),
            StringTable.aSo(),
            StringTable.aMl()
        };
        /// <summary>
        /// TickPressure indexes this uniformly at random for each victim reply.
        /// </summary>
        private static readonly string[] PressureVictimLines = new string[] {
            StringTable.Pu(),
            StringTable.bfD(),
            StringTable.kd()
        };

        public GangKidnappingState(
            Ped ped, int duration,
            List<Ped> kidnappers,
            Ped victim,
            Vehicle vehicle,
            Vector3 destination,
            Config config,
            float leaveRepairRadius = 16.0f,
            float pointingRadius = 32.0f,
            float triggerRadius = 10.0f)
            : base(ped, duration)
        {
            // A null list becomes empty so later loops need no null checks; role mapping then
            // falls back to driver alone.
            this.kidnappers = kidnappers ?? new List<Ped>();
            this.victim = victim;
            this.vehicle = vehicle;
            this.destination = destination;
            this.config = config;
            // Example clamps: a passed leaveRepairRadius of 5 becomes 8, a pointingRadius of 10
            // becomes 20, and a triggerRadius of 4 becomes 6. Larger values pass through
            // unchanged.
            this.leaveRepairRadius = Math.Max(8.0f, leaveRepairRadius);
            this.pointingRadius = Math.Max(20.0f, pointingRadius);
            this.triggerRadius = Math.Max(6.0f, triggerRadius);

            // Roles are fixed here from the peds alive at construction. Afterwards only
            // TryPromoteDriver changes a role, and only the driver's.
            this.MapKidnappersToRoles(ped);
            this.CurrentTarget = victim;
        }

        /// <summary>
        /// Roles: driver drives, frontPassenger takes the front passenger seat, captor guards the
        /// victim in the back.
        /// With fewer than three live peds, roles share one ped, so role checks compare handles to
        /// avoid tasking the same ped twice.
        /// </summary>
        private void MapKidnappersToRoles(Ped ped)
        {
            // ped is the driver.
            this.driver = ped;
            // Excludes driver by handle so the driver is never counted twice when the passed list also
            // holds it.
            var alive = this.kidnappers
                .Where(k => k != null && k.Exists() && !k.IsDead && k.Handle != driver.Handle)
                .ToList();

            // Example: with kidnappers [A, B, C] and A as ped, alive is [B, C], so B becomes
            // frontPassenger and C becomes captor. Live peds beyond the first two get no role and
            // appear only in loops over kidnappers.
            if (alive.Count >= 2)
            {
                this.frontPassenger = alive[0];
                this.captor = alive[1];
            }
            else if (alive.Count == 1)
            {
                // Fallback: driver doubles as passenger, single captor.
                this.frontPassenger = driver;
                // Example: with kidnappers [A, B] and A as ped, frontPassenger is A and captor is
                // B.
                this.captor = alive[0];
            }
            else
            {
                // Last resort: the driver fills every role.
                this.frontPassenger = driver;
                this.captor = driver;
            }
        }

        /// <summary>State title shown in HUD labels, including the current stage.</summary>
        public override string DisplayName => string.Format(StringTable.PooledText12957(), phase);

        /// <summary>Debug overlay colour for this state type.</summary>
        public override Color DebugColor => Color.DarkRed;

        /// <summary>Handles of the live kidnappers, plus the victim until released.</summary>
        public override IReadOnlyCollection<int> OwnedCrewHandles
        {
            get
            {
                // Rebuilt on each read, so it reflects deaths since the last call. A released
                // victim is left out even while still alive.
                var result = new List<int>();
                foreach (Ped p in kidnappers)
                {
                    if (IsValidPed(p))
                    {
                        result.Add(p.Handle);
                    }
                }
                if (!victimReleased && IsValidPed(victim))
                {
                    result.Add(victim.Handle);
                }
                return result;
            }
        }

        #region Helper methods

        /// <summary>
        /// Null- and death-safe ped validity check.
        /// </summary>
        private static bool IsValidPed(Ped p)
        {
            // Requires IsAlive as well as existence, so a dead body counts as absent in every role
            // check.
            return p != null && p.Exists() && p.IsAlive;
        }

        /// <summary>
        /// Null- and existence-safe vehicle validity check. Same rationale as <see cref="IsValidPed"/>.
        /// </summary>
        private static bool IsValidVehicle(Vehicle v)
        {
            // Also requires IsDriveable, so a wrecked vehicle fails this check and makes TickAbort
            // give up.
            return v != null && v.Exists() && v.IsDriveable;
        }

        /// <summary>
        /// 2D XY distance between two world positions.
        /// </summary>
        private static float Dist2D(Vector3 a, Vector3 b)
        {
            // Height is ignored. Points 3 apart in X, 4 in Y and 50 in Z give a distance of 5.
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Finish and Fail both log the reason and set IsDone. They differ only in the logged
        /// prefix.
        /// </summary>
        private void Finish(string reason)
        {
            InteractV.Helpers.DebugUtils.Log(config, StringTable.PooledText12958() + reason);
            IsDone = true;
        }

        private void Fail(string reason)
        {
            InteractV.Helpers.DebugUtils.Log(config, StringTable.PooledText12959() + reason);
            IsDone = true;
        }

        /// <summary>
        /// Chooses a reason suffix from the victim's condition: missing, dead, or neither of these.
        /// </summary>
        private string PickConnectTargetName()
        {
            if (victim == null || !victim.Exists()) return StringTable.bXS();
            if (victim.IsDead) return StringTable.lq();
            return StringTable.aML();
        }

        private InteractAI.Models.ActorAction BuildCombatAction()
        {
            // Derived values: single is at least 1, reg is at least single + 0.5, end is at least
            // 1, and the last numeric parameter is single - 1 but never below 0.1. Example: single
            // tuned to 0.4 becomes 1.0, so reg is at least 1.5 and the derived value is 0.1.
            float single = Math.Max(1.0f, StateTuning.Get(StringTable.aYi()));
            float reg = Math.Max(single + 0.5f, StateTuning.Get(StringTable.aYK()));
            float end = Math.Max(1.0f, StateTuning.Get(StringTable.aYl()));
            // InvariantCulture keeps the decimal separator a dot on any locale, so values are
            // written as 1.5 and never as 1,5.
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            return new InteractAI.Models.ActorAction {
                Type = StringTable.kg(),
                Parameters = {
                    [StringTable.BFu()] = reg.ToString(culture),
                    [StringTable.BFv()] = single.ToString(culture),
                    [StringTable.BfA()] = end.ToString(culture),
                    [StringTable.BFZ()] = end.ToString(culture),
                    [StringTable.BFt()] = Math.Max(0.1f, single - 1.0f).ToString(culture),
                    [StringTable.CcT()] = StringTable.adV()
                }
            };
        }

        /// <summary>
        /// Same action type as BuildCombatAction, but it carries only the one shared parameter and
        /// no tuned values.
        /// </summary>
        private static InteractAI.Models.ActorAction BuildMeleeAction()
        {
            return new InteractAI.Models.ActorAction {
                Type = StringTable.kg(),
                Parameters = {
                    [StringTable.CcT()] = StringTable.adV()
                }
            };
        }

        #endregion

        #region Lifecycle

        public override void OnEnter()
        {
            // A missing actor or an undriveable vehicle ends the state at once, before any ped is
            // tasked.
            if (!IsValidPed(Ped) || !IsValidPed(victim) || vehicle == null || !vehicle.Exists() || !vehicle.IsDriveable)
            {
                Fail(StringTable.CuG());
                return;
            }

            BlockPermanentEventsForState();
            ArmKidnappers();

            // If the vehicle is still moving faster than 1.5, its driver first gets a 2000 ms
            // TASK_VEHICLE_TEMP_ACTION with action code 27.
            if (vehicle.Speed > 1.5f && IsValidPed(driver))
            {
                Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, driver.Handle, vehicle.Handle, 27, 2000);
            }

            BeginApproach();
            InteractV.Helpers.DebugUtils.Log(config,
                string.Format(StringTable.Cug(), driver?.Handle, frontPassenger?.Handle, captor?.Handle) +
                string.Format(StringTable.CuH(), victim?.Handle, vehicle?.Handle));
        }

        private void ArmKidnappers()
        {
            // Each live kidnapper has permanent events blocked so that ambient reactions do not
            // replace the scene's tasks.
            foreach (Ped kidnapper in kidnappers)
            {
                if (!IsValidPed(kidnapper)) continue;

                kidnapper.BlockPermanentEvents = true;
                // captor is always given the pistol; other kidnappers only get it when their equipped
                // weapon is unarmed or melee.
                if (kidnapper.Handle == captor?.Handle)
                {
                    // When roles collapse onto one ped, captor equals driver, so that ped takes
                    // this branch and gets the pistol with 99 rounds.
                    uint pistol = 453432689u;
                    Function.Call(Hash.GIVE_WEAPON_TO_PED, kidnapper.Handle, pistol, 99, false, true);
                    Function.Call(Hash.SET_CURRENT_PED_WEAPON, kidnapper.Handle, pistol, true);
                }
                else
                {
                    InteractV.Helpers.PedUtils.EquipWeapon(config, kidnapper, false);
                    if (kidnapper.Weapons.Current.Group == WeaponGroup.Unarmed || kidnapper.Weapons.Current.Group == WeaponGroup.Melee)
                    {
                        uint pistol = 453432689u;
                        Function.Call(Hash.GIVE_WEAPON_TO_PED, kidnapper.Handle, pistol, 99, false, true);
                        Function.Call(Hash.SET_CURRENT_PED_WEAPON, kidnapper.Handle, pistol, true);
                    }
                }
            }
        }

        public override void Process()
        {
            // Ransom and Aborting return before any other check. Once defence or abort starts,
            // victim loss and new attackers are no longer examined.
            if (IsDone) return;

            if (phase == KidnapStage.Ransom)
            {
                TickDefense();
                return;
            }

            if (phase == KidnapStage.Aborting)
            {
                TickAbort();
                return;
            }

            // A lost victim leads to defence if someone nearby is attacking the crew, and to abort
            // otherwise. Both reasons carry the victim's condition.
            if (!IsValidPed(victim))
            {
                string reason = PickConnectTargetName();
                Ped attacker = FindInterferer();
                if (attacker != null)
                {
                    StartDefense(attacker, StringTable.Cuh() + reason);
                    return;
                }
                StartAbort(StringTable.Cuh() + reason);
                return;
            }

            // TryPromoteDriver only runs when driver is invalid; if no replacement exists or the
            // vehicle is undriveable, the scene aborts.
            if (!IsValidPed(driver) && !TryPromoteDriver())
            {
                StartAbort(StringTable.CuI());
                return;
            }

            // Interference is checked on every tick before the stage tick, so an attack during any
            // normal stage switches to defence.
            Ped interfering = FindInterferer();
            if (interfering != null)
            {
                StartDefense(interfering, StringTable.Cui());
                return;
            }

            // Each stage value maps to one tick method, as listed on the enum. Ransom and Aborting
            // never reach this switch.
            switch (phase)
            {
                case KidnapStage.Approach:
                    TickApproach();
                    return;
                case KidnapStage.Intercept:
                    TickHostage();
                    return;
                case KidnapStage.Seating:
                    TickReaction();
                    return;
                case KidnapStage.Driving:
                    TickSeating();
                    return;
                case KidnapStage.Unloading:
                    TickBoarding();
                    return;
                case KidnapStage.Releasing:
                    TickDrive();
                    return;
            }
        }

        public override void OnExit()
        {
            // Tears down whichever child states are live. Each field is null-checked, so this
            // works from any stage, including after a failed OnEnter.
            primaryCombat?.ExitState();
            primaryCombat = null;
            secondaryCombat?.ExitState();
            secondaryCombat = null;
            captorCombat?.ExitState();
            captorCombat = null;
            if (hostageState != null)
            {
                hostageState.ExitState();
                hostageState = null;
            }
            if (captorReaction != null)
            {
                captorReaction.ExitState();
                captorReaction = null;
            }
            if (watchers != null)
            {
                foreach (ArmedCombatState watcher in watchers)
                {
                    watcher.ExitState();
                }
                watchers = null;
            }
            pressureActive = false;
            awaitingReply = false;

            // Every kidnapper that still exists, dead or alive, gets events unblocked and is
            // handed back to the game.
            foreach (Ped kidnapper in kidnappers)
            {
                if (kidnapper != null && kidnapper.Exists())
                {
                    kidnapper.BlockPermanentEvents = false;
                    kidnapper.MarkAsNoLongerNeeded();
                }
            }

            if (victim != null && victim.Exists())
            {
                // The victim's tasks are cleared before release, which also ends any cower or flee
                // task issued earlier.
                Function.Call(Hash.CLEAR_PED_TASKS, victim.Handle);
                victim.BlockPermanentEvents = false;
                victim.MarkAsNoLongerNeeded();
            }

            if (vehicle != null && vehicle.Exists())
            {
                vehicle.MarkAsNoLongerNeeded();
            }

            InteractV.Helpers.DebugUtils.Log(config, StringTable.CVD());
        }

        #endregion

        #region Kidnap stages

        private void BeginApproach()
        {
            // Only kidnappers already in a vehicle get leave orders here. TickApproach reissues
            // the orders on each tick for any role still inside.
            phase = KidnapStage.Approach;
            Status = StringTable.CuJ();
            foreach (Ped kidnapper in kidnappers)
            {
                if (IsValidPed(kidnapper) && kidnapper.IsInVehicle())
                {
                    InteractV.Helpers.PedUtils.TaskLeaveVehicle(config, kidnapper, vehicle, 0, StringTable.Cuj());
                }
            }
            InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.CuK(), vehicle.Handle));
        }

        private void TickApproach()
        {
            // When frontPassenger is the same ped as driver, frontPassenger is treated as already
            // out so the stage does not wait on a second exit.
            bool frontPassengerDistinct = IsValidPed(frontPassenger) && frontPassenger.Handle != driver?.Handle;
            // A dead or missing role counts as out, so the stage never waits on it.
            bool driverOut = !IsValidPed(driver) || !driver.IsInVehicle();
            bool frontPassengerOut = frontPassengerDistinct ? !frontPassenger.IsInVehicle() : true;
            bool captorOut = !IsValidPed(captor) || !captor.IsInVehicle();

            if (!driverOut && IsValidPed(driver))
            {
                InteractV.Helpers.PedUtils.TaskLeaveVehicle(config, driver, vehicle, 0, StringTable.Cuk());
            }
            if (!frontPassengerOut && IsValidPed(frontPassenger) && frontPassenger.Handle != driver?.Handle)
            {
                InteractV.Helpers.PedUtils.TaskLeaveVehicle(config, frontPassenger, vehicle, 0, StringTable.Cuk());
            }
            if (!captorOut && IsValidPed(captor))
            {
                InteractV.Helpers.PedUtils.TaskLeaveVehicle(config, captor, vehicle, 0, StringTable.Cuk());
            }

            // Each combat task is created the first time its ped is on foot and is then ticked on
            // every call. It keeps running through the hostage and reaction stages.
            if (driverOut && IsValidPed(driver))
            {
                if (primaryCombat == null)
                {
                    primaryCombat = new CombatTask(driver, -1, victim, config, BuildCombatAction(), null);
                    primaryCombat.OnEnter();
                }
                primaryCombat.Process();
            }

            if (frontPassengerOut && IsValidPed(frontPassenger) && frontPassenger.Handle != driver?.Handle)
            {
                if (secondaryCombat == null)
                {
                    secondaryCombat = new CombatTask(frontPassenger, -1, victim, config, BuildCombatAction(), null);
                    secondaryCombat.OnEnter();
                }
                secondaryCombat.Process();
            }

            // The threat line plays once, only after driver and frontPassenger are both on foot.
            if (!threatSpoken && driverOut && frontPassengerOut && IsValidPed(driver))
            {
                threatSpoken = true;
                PedSpeech.PlaySpeech(driver, StringTable.Bkp(), StringTable.kF());
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.CuL(), driver.Handle, victim.Handle));
            }

            // On every tick of this stage the victim is held with a stand-still task and blocked
            // events.
            if (IsValidPed(victim))
            {
                victim.BlockPermanentEvents = true;
                Function.Call(Hash.TASK_STAND_STILL, victim.Handle, -1);

                // The victim's first line plays once, when driver and frontPassenger are both out,
                // and stamps victimSpokeAt.
                if (driverOut && frontPassengerOut && !victimSpoke)
                {
                    victimSpoke = true;
                    victimSpokeAt = Game.GameTime;
                    PedSpeech.PlaySpeech(victim, StringTable.kE(), StringTable.kF());
                    InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.Cul(), victim.Handle));
                }

                Ped lookTarget = IsValidPed(frontPassenger) && frontPassenger.Handle != driver?.Handle ? frontPassenger : driver;
                // Example: if the victim spoke at game time 10000 ms, the look-at and the plead
                // become due from 11800 ms.
                if (lookTarget != null && Game.GameTime >= victimSpokeAt + PressureWaveIntervalMs)
                {
                    Function.Call(Hash.TASK_LOOK_AT_ENTITY, victim.Handle, lookTarget.Handle, -1, 0, 2);
                }

                // The plead plays once, and only after the driver's threat line.
                if (!victimPleaded && threatSpoken && Game.GameTime >= victimSpokeAt + PressureWaveIntervalMs)
                {
                    victimPleaded = true;
                    victimPleadedAt = Game.GameTime;
                    PedSpeech.PlaySpeech(victim, StringTable.Pu(), StringTable.kF());
                    InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.CuM(), victim.Handle));
                }
            }

            // Moving to the hostage stage needs captor valid, so if captor is dead the scene stays in
            // Approach until a defence or abort takes over.
            if (driverOut && frontPassengerOut && captorOut && IsValidPed(captor))
            {
                BeginHostage();
            }
        }

        private void BeginHostage()
        {
            phase = KidnapStage.Intercept;
            Status = StringTable.Cum();
            // The captor runs the hostage sub-state against the victim and the vehicle with a
            // Release resolution. All other arguments are fixed values or null.
            hostageState = new HostageState(
                captor, -1, victim, vehicle, config, null,
                HostageState.ResolutionKind.Release, StringTable.BfJ(), 25,
                null, null, null, null, null, null, null, null, null, null, null,
                2.5f,
                null, null, null, null, null, null,
                false, null, false);
            hostageState.OnEnter();

            // Excluded handles are the kidnappers alive at this moment. The list is not refreshed
            // later.
            var excluded = new List<int>();
            foreach (Ped kidnapper in kidnappers)
            {
                if (IsValidPed(kidnapper))
                {
                    excluded.Add(kidnapper.Handle);
                }
            }
            hostageState.SetExcludedHandles(excluded);
            InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.CuN(), captor.Handle, victim.Handle));
        }

        private void TickHostage()
        {
            // Driver and frontPassenger combat tasks keep running alongside the hostage state.
            primaryCombat?.Process();
            secondaryCombat?.Process();
            if (hostageState == null) return;

            hostageState.Process();
            // Completion of the hostage sub-state is the only way forward from this stage. It is
            // exited before the reaction starts.
            if (hostageState.IsDone)
            {
                hostageState.ExitState();
                hostageState = null;
                BeginReaction();
            }
        }

        private void BeginReaction()
        {
            phase = KidnapStage.Seating;
            Status = StringTable.Cun();
            // The captor's reaction towards the victim, created with a duration of 0 and a true
            // flag.
            captorReaction = new BystanderReaction(captor, 0, victim, config, true);
            captorReaction.OnEnter();
            InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.CuO(), captor.Handle, victim.Handle));
        }

        private void TickReaction()
        {
            primaryCombat?.Process();
            secondaryCombat?.Process();
            if (captorReaction != null)
            {
                captorReaction.Process();
            }
            // A null reaction also advances, so this stage cannot stall on a reaction that does
            // not exist.
            if (captorReaction == null || captorReaction.IsDone)
            {
                captorReaction?.ExitState();
                captorReaction = null;
                BeginSeating();
            }
        }

        private void BeginSeating()
        {
            phase = KidnapStage.Driving;
            Status = StringTable.Cuo();
            if (IsValidPed(captor))
            {
                // The captor switches to a melee-only combat task while the victim is ordered into
                // the rear seat.
                captorCombat = new CombatTask(captor, -1, victim, config, BuildMeleeAction(), null);
                captorCombat.OnEnter();
            }

            victimSeat = GTA.VehicleSeat.LeftRear;
            captorSeat = GTA.VehicleSeat.RightRear;
            victim.BlockPermanentEvents = true;
            seatingStartedAt = Game.GameTime;
            // Enter order with a 20000 ms limit, which matches the timeout in TickSeating.
            Function.Call(Hash.TASK_ENTER_VEHICLE, victim.Handle, vehicle.Handle, 20000, (int)victimSeat, 1.5f, 1, 0);
            InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.CuP(), victim.Handle, victimSeat));
        }

        private void TickSeating()
        {
            primaryCombat?.Process();
            secondaryCombat?.Process();
            captorCombat?.Process();

            // Waits every tick until the victim is in this vehicle; once the enter task's 20000 ms
            // limit has passed without it (no free seat, say), the scene aborts as for a lost victim.
            if (!victim.IsInVehicle(vehicle))
            {
                if (Game.GameTime - seatingStartedAt > 20000) StartAbort(StringTable.Cuh() + PickConnectTargetName());
                return;
            }

            // One-time setup once the victim is seated: events blocked, ragdoll off, look at the
            // captor. Boarding then starts in the same tick.
            if (!victimSeated)
            {
                victimSeated = true;
                victim.BlockPermanentEvents = true;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, victim.Handle, true);
                Function.Call(Hash.SET_PED_CAN_RAGDOLL, victim.Handle, false);
                if (IsValidPed(captor))
                {
                    Function.Call(Hash.TASK_LOOK_AT_ENTITY, victim.Handle, captor.Handle, -1, 0, 2);
                }
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.Cup(), victim.Handle, vehicle.Handle));
            }
            BeginBoarding();
        }

        private void BeginBoarding()
        {
            phase = KidnapStage.Unloading;
            Status = StringTable.CuQ();
            // All combat tasks stop first so the crew is free to take enter orders.
            primaryCombat?.ExitState();
            primaryCombat = null;
            secondaryCombat?.ExitState();
            secondaryCombat = null;
            captorCombat?.ExitState();
            captorCombat = null;

            if (IsValidPed(captor))
            {
                Function.Call(Hash.TASK_ENTER_VEHICLE, captor.Handle, vehicle.Handle, 20000, (int)captorSeat, 2f, 1, 0);
            }
            // A frontPassenger that is the same ped as the driver gets only the driver-seat order.
            if (IsValidPed(frontPassenger) && frontPassenger.Handle != driver?.Handle)
            {
                Function.Call(Hash.TASK_ENTER_VEHICLE, frontPassenger.Handle, vehicle.Handle, 20000, 0, 2f, 1, 0);
            }
            if (IsValidPed(driver))
            {
                Function.Call(Hash.TASK_ENTER_VEHICLE, driver.Handle, vehicle.Handle, 20000, -1, 2f, 1, 0);
            }
            InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.Cuq(), captorSeat));
        }

        private void TickBoarding()
        {
            bool driverIn = !IsValidPed(driver) || driver.IsInVehicle(vehicle);
            // A frontPassenger that shares driver's handle counts as boarded, matching the approach check.
            bool frontPassengerIn = IsValidPed(frontPassenger) && frontPassenger.Handle != driver?.Handle ? frontPassenger.IsInVehicle(vehicle) : true;
            bool captorIn = !IsValidPed(captor) || captor.IsInVehicle(vehicle);
            // There is no time limit here. The state waits until every live role is in the
            // vehicle, unless an interferer or a lost victim diverts it first.
            if (driverIn && frontPassengerIn && captorIn)
            {
                BeginDrive();
            }
        }

        private void BeginDrive()
        {
            phase = KidnapStage.Releasing;
            Status = StringTable.CuR();
            if (IsValidPed(driver) && vehicle != null && vehicle.Exists())
            {
                // Ability and aggressiveness set to 1, engine on, then the drive order. TickDrive
                // repeats this sequence for a promoted driver, and TickAbort repeats it for the
                // retreat.
                Function.Call(Hash.SET_DRIVER_ABILITY, driver.Handle, 1f);
                Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, driver.Handle, 1f);
                vehicle.IsEngineRunning = true;
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, driver.Handle, vehicle.Handle,
                    destination.X, destination.Y, destination.Z, pointingRadius, 0,
                    vehicle.Model.Hash, VehicleDrivingFlagsAvoidingCars, 15f, true);
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.Cur(), destination.X, destination.Y, pointingRadius));
            }

            // A tuned value of 0.5 or more makes the victim cower for the drive. Below that, only
            // a log line is written.
            if (StateTuning.Get(StringTable.aYH()) >= 0.5f && IsValidPed(victim))
            {
                Function.Call(Hash.TASK_COWER, victim.Handle, -1);
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.CuS(), victim.Handle));
            }
            else
            {
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.Cus(), victim.Handle));
            }

            // Pressure lines start right after the drive order, and the first one is due 800 ms
            // later.
            StartPressure();
            InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.CuT(), _pressurePeds.Count, pressureLinesLeft));
        }

        private void TickDrive()
        {
            TickPressure();

            // A promoted driver gets the drive order once it sits in the driver seat.
            if (driveOrderPending && IsValidPed(driver) && IsValidVehicle(vehicle) &&
                vehicle.Driver == driver)
            {
                driveOrderPending = false;
                vehicle.IsEngineRunning = true;
                Function.Call(Hash.SET_DRIVER_ABILITY, driver.Handle, 1f);
                Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, driver.Handle, 1f);
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, driver.Handle, vehicle.Handle,
                    destination.X, destination.Y, destination.Z, pointingRadius, 0,
                    vehicle.Model.Hash, VehicleDrivingFlagsAvoidingCars, 15f, true);
            }

            Ped player = Game.Player.Character;
            // A missing player gives float.MaxValue, which exceeds ClashRadius and ends the state.
            // A missing vehicle gives destDist 0, which also ends it.
            float playerDist = player != null && player.Exists() && vehicle != null && vehicle.Exists()
                ? Dist2D(vehicle.Position, player.Position)
                : float.MaxValue;
            float destDist = vehicle != null && vehicle.Exists() ? Dist2D(vehicle.Position, destination) : 0f;
            Status = string.Format(StringTable.Cut(), playerDist);
            // Example: a player 160 away in 2D ends the scene, and so does the vehicle coming
            // within 20 of destination.
            if (playerDist > ClashRadius || destDist < 20f)
            {
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.CuU(), playerDist, destDist));
                Finish(StringTable.Cuu());
            }
        }

        #endregion

        #region In-car pressure lines

        private void StartPressure()
        {
            _pressurePeds.Clear();
            foreach (Ped kidnapper in kidnappers)
            {
                if (IsValidPed(kidnapper))
                {
                    _pressurePeds.Add(kidnapper);
                }
            }
            // Starting pressureIndex at -1 makes the first rotation step land on index 0.
            pressureIndex = -1;
            // At least one line is budgeted. With no live kidnappers, however, pressureActive
            // stays false, so nothing plays.
            pressureLinesLeft = Math.Max(1, _pressurePeds.Count * PressureLinesPerPed);
            pressureActive = _pressurePeds.Count > 0 && IsValidPed(victim);
            awaitingReply = false;
            nextPressureAt = Game.GameTime + PressureWaveDelayMs;
        }

        private void TickPressure()
        {
            if (!pressureActive) return;

            // Each cycle is a kidnapper line, then a victim reply after 1300 to 2600 ms, then a
            // gap of 1000 to 2100 ms before the next line.
            if (awaitingReply)
            {
                if (Game.GameTime < replyAt) return;

                awaitingReply = false;
                // The reply is skipped if the victim is dead or out of the vehicle, but the gap to
                // the next line is still scheduled.
                if (IsValidPed(victim) && victim.IsInVehicle(vehicle))
                {
                    string reply = PressureVictimLines[_pressureRng.Next(PressureVictimLines.Length)];
                    PedSpeech.PlaySpeech(victim, reply, StringTable.kF());
                    InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.CuV(), victim.Handle, reply));
                }
                nextPressureAt = Game.GameTime + _pressureRng.Next(PressureJitterMinMs, PressureJitterMaxMs + 1);
                return;
            }

            if (Game.GameTime < nextPressureAt) return;

            // Once the line budget is spent, pressure stops for the rest of the drive.
            if (pressureLinesLeft <= 0)
            {
                pressureActive = false;
                return;
            }

            // Tries each pressure ped once, starting after the last speaker, and only a ped in
            // this vehicle may speak. Example with three peds and last index 0: tries 1, then 2,
            // then 0.
            for (int i = 0; i < _pressurePeds.Count; i++)
            {
                pressureIndex = (pressureIndex + 1) % _pressurePeds.Count;
                Ped speaker = _pressurePeds[pressureIndex];
                if (IsValidPed(speaker) && speaker.IsInVehicle(vehicle))
                {
                    string line = PressureKidnapperLines[_pressureRng.Next(PressureKidnapperLines.Length)];
                    PedSpeech.PlaySpeech(speaker, line, StringTable.kF());
                    InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.Cuv(), speaker.Handle, line));
                    pressureLinesLeft--;
                    awaitingReply = true;
                    replyAt = Game.GameTime + _pressureRng.Next(ReplyDelayMinMs, ReplyDelayMaxMs + 1);
                    return;
                }
            }

            // If no eligible speaker is found in a whole rotation, pressure ends for the rest of
            // the drive.
            pressureActive = false;
        }

        #endregion

        #region Interference and abort

        /// <summary>
        /// Finds a ped near the vehicle that has damaged a kidnapper or is in combat with one.
        /// </summary>
        private Ped FindInterferer()
        {
            // The search centres on the vehicle, or on the state's ped if the vehicle is gone,
            // within BackupArrivalRadius.
            Ped[] nearby = PedQuery.GetNearbyPeds(vehicle != null && vehicle.Exists() ? vehicle.Position : Ped.Position, BackupArrivalRadius);
            if (nearby == null || nearby.Length == 0) return null;

            var crew = new HashSet<int>();
            foreach (Ped kidnapper in kidnappers)
            {
                if (IsValidPed(kidnapper))
                {
                    crew.Add(kidnapper.Handle);
                }
            }

            foreach (Ped p in nearby)
            {
                // Crew members and the victim are never treated as interferers.
                if (p == null || !p.Exists() || p.IsDead || crew.Contains(p.Handle)) continue;
                if (IsValidPed(victim) && p.Handle == victim.Handle) continue;

                // Returns the first nearby ped, in query order, that has damaged a live kidnapper
                // or whose combat target is a crew member.
                foreach (Ped kidnapper in kidnappers)
                {
                    if (IsValidPed(kidnapper) &&
                        Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, kidnapper.Handle, p.Handle, true))
                    {
                        return p;
                    }
                }

                if (p.IsInCombat)
                {
                    Entity target = InteractV.Helpers.CombatUtils.GetCombatTarget(p);
                    if (target != null && target.Exists() && crew.Contains(target.Handle))
                    {
                        return p;
                    }
                }
            }
            return null;
        }

        private void StartDefense(Ped attacker, string reason)
        {
            // Entered once: a second call while already defending is ignored.
            if (phase == KidnapStage.Ransom) return;
            phase = KidnapStage.Ransom;
            interferer = attacker;
            Status = StringTable.CuW() + reason + StringTable.TextSlot7();
            InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.Cuw(), attacker.Handle, reason));

            primaryCombat?.ExitState();
            primaryCombat = null;
            secondaryCombat?.ExitState();
            secondaryCombat = null;
            captorCombat?.ExitState();
            captorCombat = null;
            if (hostageState != null)
            {
                hostageState.ExitState();
                hostageState = null;
            }
            if (captorReaction != null)
            {
                captorReaction.ExitState();
                captorReaction = null;
            }
            pressureActive = false;
            awaitingReply = false;
            // From here on the victim is dropped from the owned crew, even while still seated in
            // the car.
            victimReleased = true;

            // Only a victim on foot is let go to flee from the attacker. A victim already in a
            // vehicle keeps its current tasks.
            if (IsValidPed(victim) && !victim.IsInVehicle())
            {
                victim.BlockPermanentEvents = false;
                Function.Call(Hash.CLEAR_PED_TASKS, victim.Handle);
                Function.Call(Hash.TASK_SMART_FLEE_PED, victim.Handle, attacker.Handle, 150f, -1, false, false);
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.CuX(), victim.Handle));
            }

            // Each live kidnapper has events unblocked and gets its own ArmedCombatState aimed at
            // the attacker.
            watchers = new List<ArmedCombatState>();
            foreach (Ped kidnapper in kidnappers)
            {
                if (IsValidPed(kidnapper))
                {
                    kidnapper.BlockPermanentEvents = false;
                    var watcher = new ArmedCombatState(kidnapper, 0, attacker,
                        new InteractAI.Models.ActorAction { Type = StringTable.kh() }, config, null);
                    watcher.OnEnter();
                    watchers.Add(watcher);
                }
            }
        }

        private void TickDefense()
        {
            // No live kidnapper left ends the state.
            if (!kidnappers.Any(p => IsValidPed(p)))
            {
                Finish(StringTable.Cux());
                return;
            }

            if (watchers != null)
            {
                // Every watcher is ticked on each call, in reverse list order. No entries are
                // removed.
                for (int i = watchers.Count - 1; i >= 0; i--)
                {
                    watchers[i].Process();
                }
            }

            Vector3 center = vehicle != null && vehicle.Exists() ? vehicle.Position : Ped.Position;
            // The attacker dying, or moving more than 60 from the vehicle (or from the state's ped
            // if the vehicle is gone), moves the scene to abort.
            if (!IsValidPed(interferer) || Dist2D(center, interferer.Position) > WarpGuardRadius)
            {
                InteractV.Helpers.DebugUtils.Log(config, StringTable.CuY());
                StartAbort(StringTable.Cuy());
            }
        }

        private void StartAbort(string reason)
        {
            // Entered once. Defence can hand over to abort, but abort never returns to defence
            // because Process exits early while Aborting.
            if (phase == KidnapStage.Aborting) return;
            phase = KidnapStage.Aborting;
            Status = StringTable.CuZ() + reason + StringTable.TextSlot7();
            InteractV.Helpers.DebugUtils.Log(config, StringTable.Cuz() + reason);

            primaryCombat?.ExitState();
            primaryCombat = null;
            secondaryCombat?.ExitState();
            secondaryCombat = null;
            captorCombat?.ExitState();
            captorCombat = null;
            if (hostageState != null)
            {
                hostageState.ExitState();
                hostageState = null;
            }
            if (captorReaction != null)
            {
                captorReaction.ExitState();
                captorReaction = null;
            }
            if (watchers != null)
            {
                foreach (ArmedCombatState watcher in watchers)
                {
                    watcher.ExitState();
                }
                watchers.Clear();
                watchers = null;
            }
            pressureActive = false;
            awaitingReply = false;
            victimReleased = true;

            // A victim on foot flees from the player, or wanders if there is no player character.
            if (IsValidPed(victim) && !victim.IsInVehicle())
            {
                victim.BlockPermanentEvents = false;
                Function.Call(Hash.CLEAR_PED_TASKS, victim.Handle);
                Ped player = Game.Player.Character;
                if (player != null && player.Exists())
                {
                    Function.Call(Hash.TASK_SMART_FLEE_PED, victim.Handle, player.Handle, 150f, -1, false, false);
                }
                else
                {
                    Function.Call(Hash.TASK_WANDER_STANDARD, victim.Handle, 10f, 10);
                }
            }

            // Guards are reset so that TickAbort issues the re-entry orders and the drive order
            // once each.
            abortReentryIssued = false;
            abortDriveIssued = false;
            // Promotion is tried here as well, because Process can start an abort for a lost
            // victim without checking the driver.
            if (!IsValidPed(driver))
            {
                TryPromoteDriver();
            }
        }

        private void TickAbort()
        {
            if (!kidnappers.Any(p => IsValidPed(p)))
            {
                Finish(StringTable.Cux());
                return;
            }

            // A missing or undriveable vehicle ends the abort: every live kidnapper has events
            // unblocked and flees from the player, when there is one.
            if (!IsValidVehicle(vehicle))
            {
                foreach (Ped kidnapper in kidnappers)
                {
                    if (!IsValidPed(kidnapper)) continue;
                    kidnapper.BlockPermanentEvents = false;
                    Ped player = Game.Player.Character;
                    if (player != null && player.Exists())
                    {
                        Function.Call(Hash.TASK_SMART_FLEE_PED, kidnapper.Handle, player.Handle, 150f, -1, false, false);
                    }
                }
                Finish(StringTable.CVA());
                return;
            }

            // Re-entry orders go out once, each role to its own seat index: -1 for the driver, 0
            // for the front passenger, 2 for the captor.
            if (!abortReentryIssued)
            {
                abortReentryIssued = true;
                if (IsValidPed(driver))
                {
                    Function.Call(Hash.TASK_ENTER_VEHICLE, driver.Handle, vehicle.Handle, 20000, -1, 2f, 1, 0);
                }
                if (IsValidPed(frontPassenger) && frontPassenger.Handle != driver?.Handle)
                {
                    Function.Call(Hash.TASK_ENTER_VEHICLE, frontPassenger.Handle, vehicle.Handle, 20000, 0, 2f, 1, 0);
                }
                // captor is skipped when it shares a handle with driver or frontPassenger so a shared
                // ped gets only one seat order.
                if (IsValidPed(captor) && captor.Handle != driver?.Handle && captor.Handle != frontPassenger?.Handle)
                {
                    Function.Call(Hash.TASK_ENTER_VEHICLE, captor.Handle, vehicle.Handle, 20000, 2, 2f, 1, 0);
                }
                InteractV.Helpers.DebugUtils.Log(config, StringTable.CVa());
            }

            // The drive order waits until driver is actually in the car and is issued only once.
            if (!abortDriveIssued && IsValidPed(driver) && driver.IsInVehicle(vehicle))
            {
                abortDriveIssued = true;
                vehicle.IsEngineRunning = true;
                Function.Call(Hash.SET_DRIVER_ABILITY, driver.Handle, 1f);
                Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, driver.Handle, 1f);
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, driver.Handle, vehicle.Handle,
                    destination.X, destination.Y, destination.Z, pointingRadius, 0,
                    vehicle.Model.Hash, VehicleDrivingFlagsAvoidingCars, 15f, true);
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.CVB(), driver.Handle));
            }

            Ped playerNow = Game.Player.Character;
            float playerDist = playerNow != null && playerNow.Exists() && vehicle != null && vehicle.Exists()
                ? Dist2D(vehicle.Position, playerNow.Position)
                : float.MaxValue;
            float destDist = vehicle != null && vehicle.Exists() ? Dist2D(vehicle.Position, destination) : 0f;
            // Same finish rule as TickDrive: the player beyond ClashRadius, or the vehicle within
            // 20 of destination.
            if (playerDist > ClashRadius || destDist < 20f)
            {
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.CVb(), playerDist, destDist));
                Finish(StringTable.CVC());
            }
        }

        /// <summary>
        /// Hands the driver role to another live kidnapper when the driver is lost.
        /// </summary>
        private bool TryPromoteDriver()
        {
            // No promotion into a missing or undriveable vehicle. The callers then abort or carry
            // on without a driver.
            if (vehicle == null || !vehicle.Exists() || !vehicle.IsDriveable) return false;

            // Picks the first live kidnapper in list order, which may already be frontPassenger or
            // captor, so one ped can end up holding two roles.
            Ped replacement = kidnappers.FirstOrDefault(k => k != null && k.Exists() && !k.IsDead && k.Handle != driver?.Handle);
            if (replacement == null) return false;

            // Only the driver role changes. frontPassenger and captor keep their peds even if the
            // replacement is one of them.
            driver = replacement;
            InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.CVc(), replacement.Handle));
            // Only in the drive stage does the new driver get an enter order plus a pending drive
            // order for TickDrive. During abort, TickAbort's own re-entry covers it.
            if (phase == KidnapStage.Releasing)
            {
                Function.Call(Hash.TASK_ENTER_VEHICLE, replacement.Handle, vehicle.Handle, 20000, -1, 2f, 1, 0);
                driveOrderPending = true;
            }
            return true;
        }

        #endregion
    }
}
