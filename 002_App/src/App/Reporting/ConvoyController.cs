/*
 * Turns localized command strings into orders for the peds in nearbyPeds, moves those followers
 * into a line or toward a target point, sends them against a hostile, and runs a gang recruitment
 * sequence. StartGangRecruitment finds a contact with FindNearestHostile, records LeaderPed,
 * RecruitGang, TargetGang and the recruited handles, then gives each available follower a greeting
 * or approach state. TickRecruitment does nothing until LeaderPed is set. After that, each run
 * checks the leader, the leash, the candidates and the timeout, hands the nearest recruit to
 * TryCompleteRecruitment, and re-aims the other recruits at most once every 2500 ms. Both the
 * success path and CancelRecruitment reset the same recruitment fields, so the next start sees no
 * leftover leader, gangs or handles.
 */
namespace App.Reporting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Animations;
    using App.Hostage;
    using App.MilitaryPatrols;
    using GTA;
    using GTA.Math;
    using GTA.UI;
    using InteractV.Configuration;
    using InteractV.Enums;
    using InteractV.Helpers;
    using InteractV.Runtime;
    using InteractV.Runtime.Economy;
    using Interactions2;
    using Localization;
    using Support;

    internal sealed partial class ConvoyController
    {
        /// <summary>
        /// In meters: the move commands target a point this far ahead of the player when there is
        /// no live FocusPed, and RunFollowersToTarget adds the padding value to each follower's
        /// current distance.
        /// </summary>
        private const float TargetAheadDistance = 20f;
        private const float TargetRadiusPadding = 25f;
        /// <summary>
        /// The recruitment tick applies matching literals: it cancels when the player is over 90 m
        /// from the leader, attempts completion when the nearest recruit is within 8 m, re-aims at
        /// most every 2500 ms, and times out after 60000 ms.
        /// </summary>
        private const float RecruitLeashDistance = 90f;
        private const float RecruitContactDistance = 8f;
        private const int RecruitRetaskIntervalMs = 2500;
        private const float RecruitRegroupTolerance = 8f;
        private const int RecruitTimeoutMs = 60000;
        /// <summary>
        /// The contact ped recruitment is aimed at. Non-null means a recruitment is running, and
        /// TickRecruitment returns at once while it is null.
        /// </summary>
        private Ped LeaderPed;
        /// <summary>
        /// Game.GameTime when the current recruitment began. TickRecruitment compares it against
        /// the 60000 ms timeout, and every reset sets it back to 0.
        /// </summary>
        private int CommandStartTime;
        /// <summary>
        /// Earliest Game.GameTime for the next re-aiming pass. A value of 0 lets the first tick
        /// after a start re-aim right away.
        /// </summary>
        private int NextCheckTime;
        private const float MaxDistance = 1000f;
        private const float FormationSpacing = 4f;
        private const float WalkSpeedFactor = 0.65f;
        private const float RunSpeed = 1.5f;
        private const int StateHash = 31086;
        private bool IsRecruiting;
        private Vector3 RecruitCenter;
        private float LastDistance;
        private float FollowDistance;
        private int FollowerCountLimit;
        private bool IsFormationActive;
        private bool IsCommandPending;
        private bool IsCrowdPaused;
        private bool IsWaitingForLeader;
        private int RetryCount;
        private int MaxRetries;
        private HostageState PathDirector;
        private bool IsSpeaking;
        private SpawnState Registry;
        private int WaveIndex;
        private ClubDefinition Coordinator;
        private PedRole ConfigState;
        private bool IsDispatchArmed;
        private GangTactic Dispatch;
        private GangId Gang;
        private const float FormationRadius = 40f;
        private const int PathCheckInterval = 400;
        private Ped CurrentTarget;
        private bool IsLocked;
        private int ChoiceIndex;
        private const float StopDistance = 6f;
        private const int ArrivalTimeoutMs = 4000;
        private Vector3 TargetPosition;
        private int PedCount;
        private int GroupSize;
        private const int RetreatDelayMs = 1400;
        private const int ReturnDelayMs = 4200;
        private const int SpawnSeed = 42;
        private const int ScanIntervalMs = 1500;
        private const int HoldTimeoutMs = 8000;
        private const float CloseRange = 9f;
        private const int CooldownMs = 2000;
        private Ped TargetPed;
        private int NextFileLogTime;
        private bool IsRetreating;
        private Vector3 LastKnownPosition;
        private int LostTicks;
        private int ActiveIndex;
        private bool IsCommandActive;
        private Action PendingAction;
        private int PendingActionTime;
        private int FailedCount;
        private bool IsDisposed;
        private readonly Config config;
        private readonly Func<Ped, bool> PedFilter;
        private readonly Func<bool> IsReadyCheck;
        private PedGroup Group;
        private int FollowerSlot;
        private bool IsEnabled;
        private int PriorityLevel;
        internal const int MaxFollowers = 4;
        private const float ReactionTime = 5f;
        private const int TalkCooldownMs = 2500;
        private const int ShortPauseMs = 500;
        private const float SpacingMeters = 2f;
        private const int MaxWaitMs = 10000;
        private const float ConeRange = 70f;
        private const int TickIntervalMs = 500;
        private int TickCounter;
        private Ped FocusPed;
        private bool IsFocused;
        private const int MinPeds = 2;
        private const int MaxPeds = 10;
        private const float WanderRadius = 2.2f;
        private const float MoneyDropChance = 0.35f;
        private const string MoneyPropModel = "bkr_prop_money_sorted_01";
        private const int MoneyPickupDelayMs = 2600;
        private Ped Boss;
        private uint CashPropHandle;
        private uint MoneyPropHandle;
        private int PickupStage;
        private Action OnMoneyDropped;
        private const float MoneyWeightBase = 0.042f;
        private const float MoneyWeightStep = 0.075f;
        private const float MoneyPerTick = 0.012f;
        private const float MoneyDecay = 0.02f;
        private const float MoneyBurst = 0.16f;
        private const float MoneyJitter = 0.012f;
        private const float MoneyDrift = 0.006f;
        private const float MoneyNoise = 0.004f;
        private const float MoneyRate = 0.28f;
        private const int PayoutSteps = 11;
        private const int PayoutDelayMs = 1500;
        private const int PayoutGraceMs = 250;
        private const int PayoutTimeoutMs = 2000;
        private bool IsPayingOut;
        private const float FleeRange = 15f;
        private const float FleeSpeed = 2.5f;
        private const int FleeTimeoutMs = 20000;
        private const int FleeTickMs = 1000;
        private const float HideRange = 30f;
        private const float SightRange = 90f;
        private const float SightAngle = 70f;
        private const int MaxHideSpots = 12;
        private const float CoverHeight = 26f;
        private const float CoverSearchRange = 40f;
        private const float PanicRange = 60f;
        private const float PanicRadius = 40f;
        private int FleeCount;
        private int HideCount;
        private int PanicCount;
        private int ScaredCount;
        private int EscapeCount;
        private PedActionMenu menu;
        private Func<Ped, Ped, bool> PairFilter;
        private Func<Ped, bool> CanFlee;
        private Func<Ped, bool> CanHide;
        private FactionEconomyService economy;
        private StreetCrowdTracker crowdTracker;
        private int TrackedCount;
        private string CurrentLabel;
        private int StepCounter;
        private int StreakCount;
        private int MissCount;
        private int HitCount;
        private int ScoreValue;
        private const int CheckTimeoutMs = 4000;
        private const int CheckIntervalMs = 1500;
        private const int CheckGraceMs = 250;
        private const int CheckCooldownMs = 2000;
        private const int CheckPauseMs = 250;
        private Ped Bystander;
        private int BystanderCount;
        private int WitnessCount;
        private bool IsShotQueued;
        private (Ped, Ped, WeaponHash, int)? PendingShot;
        private List<(string, string, Ped, Action)> ShotLog;
        private string LastMessage;
        private Func<Ped, Ped, bool> PedPairCheck;
        private PedPairMatcher PlanState;
        private Func<Ped, Ped, Step, bool> TargetCheck;
        private PedPairValidator ReactionState;
        private App.MilitaryPatrols.InteractionController Reaction;
        private const float ShotRange = 40f;
        private const int ShotCooldownMs = 2000;
        private int ShotCount;
        private CombatDirector ShotSource;
        private const float AimRange = 30f;
        private BoardAndCruiseState AimHandler;
        private const int AimTimeoutMs = 400;
        private const float AimDistance = 20f;
        private ConvoyDriveContext AimSettings;
        private Func<Ped, bool> CanAim;
        private Func<Ped, bool> CanFire;
        private Action<Ped, string> OnPedSpeech;
        private const float MaxSpeakRange = 75f;
        private const int SpeakIntervalMs = 1500;
        private const float ChatterRange = 600f;
        private const int ChatterTimeoutMs = 10000;
        private Vector3 LastPlayerPosition;
        private const int ChatterLimit = 20;
        private int ChatterCount;
        private int ChatterTurn;
        private int ChatterIndex;
        private bool IsChattering;
        private PhoneHandler ChatterSource;
        private Func<string> GetLine;
        private Func<bool> CanChatter;
        private Func<string> GetFallbackLine;
        private ApproachMode PendingCommand;
        private int CommandIndex;
        private int CommandCount;
        private string CommandLabel;
        private GangSearchCallback Sequencer;
        private VehicleSeatCallback Tracker;
        private PedGangCallback Pathing;
        private PedCheckCallback Roster;
        private const int LeaseMs = 90000;
        private const int LongLeaseMs = 240000;
        private const float LeaseDistance = 120f;
        private const int LeaseCheckMs = 2500;
        private PedTargetCallback Observer;
        private PedGroupCallback SelectionPolicy;
        private GangSearchCallback Dispatcher;
        private ConvoyPhase convoyPhase;
        private Vector3 Rally;
        private GangId RallyGang;
        private string RallyLabel;
        private int RallyCount;
        private Ped RallyLeader;
        private bool IsRallying;
        private int RallyTicks;
        private string LastAnimation;
        private Vector3? SeatTarget;
        private Vector3? ExitTarget;
        private int SeatIndex;
        private int ExitIndex;
        private (float, VehicleDrivingFlags)? DriveSettings;
        private const float DriveSpeed = 7f;
        private const float DriveDistance = 7f;
        private const float StopSearchRange = 40f;
        private const float ParkDistance = 5f;
        private const float ParkTolerance = 2f;
        private const int ParkTimeoutMs = 4000;
        private const int DriveTimeoutMs = 9000;
        private const int ExitDelayMs = 900;
        private const int BoardTimeoutMs = 8000;
        private int BoardCount;
        private const double BoardChance = 0.5;
        private const int BoardRange = 80;
        private const float BoardStopDistance = 8f;
        private int BoardIndex;
        private AlertLevel[] Seats;
        private int OccupiedSeats;
        private StateBase CurrentState;
        private bool IsBoarded;
        private const string GrabAnimDict = "anim@scripted@player@freemode@gen_grab@male@";
        private const string GrabAnimName = "low_multi";
        private const string CaseAnimDict = "anim@heists@money_grab@briefcase@";
        private const string CaseAnimName = "put_down_case";
        private const int CaseAnimTimeoutMs = 4500;
        private const int CaseHoldMs = 2000;
        private const int CaseReleaseMs = 3000;
        private PedRecord2? CaseState;
        private const int MaxCarriers = 60;
        private const int CaseLifetimeMs = 8000;
        private Ped Carrier;
        private int CarrierCount;
        private bool IsCarrying;
        private bool IsDropped;
        private int DropCount;
        private Vehicle convoyVehicle;
        private Ped convoyDriver;
        private int DriverSeat;
        private int PassengerCount;
        private int ArrivalTicks;
        private bool IsDriving;
        private bool IsParking;
        private bool IsWaitingDriver;
        private Vector3 DriveDestination;
        private AmbientScene DriveSource;
        private const int DriveCheckMs = 2000;
        private const int BoneIndex = 23;
        private const float ExitSpeed = 4.5f;
        private const float EntryRange = 12f;
        private const int EntryTimeoutMs = 8000;
        private const int WarpTimeoutMs = 8000;
        private const int WarpDelayMs = 1000;
        private const int MissionTimeoutMs = 60000;
        private const int DrivingFlagsAll = 786599;
        private const int DrivingFlagsSafe = 786484;
        private const VehicleDrivingFlags DrivingStyle = (VehicleDrivingFlags)35u;
        private const int RouteTimeoutMs = 12000;
        private const float RouteSpeed = 7f;
        private const int WaitSeats = 3;
        private const int TaskCode = 52;
        private const int ExitWaitMs = 800;
        private int ExitCount;
        private int TaskCount;
        private const int TaskTimeoutMs = 400;
        private const int TaskCooldownMs = 2000;
        private const uint SpawnHash = 3566389204u;

        /// <summary>
        /// True only when the player is alive and riding in convoyVehicle in a seat other than the
        /// driver's, while convoyDriver is in that same vehicle in the driver seat. Each reference
        /// is null-checked before Exists is called on it.
        /// </summary>
        public bool IsDriverAndPassengerSeated()
        {
            Ped player = Game.Player?.Character;
            return player != null && player.Exists() && !player.IsDead && convoyVehicle != null && convoyVehicle.Exists() && convoyDriver != null && convoyDriver.Exists() && player.IsInVehicle(convoyVehicle) && player.SeatIndex != VehicleSeat.Driver && convoyDriver.IsInVehicle(convoyVehicle) && convoyDriver.SeatIndex == VehicleSeat.Driver;
        }

        public bool IsActive()
        {
            // Depends only on HasRegisteredAssets. Follower and recruitment state play no part in
            // the result.
            return this.HasRegisteredAssets();
        }

        public int FollowerCount()
        {
            // Counts only existing, living entries in nearbyPeds. Null or despawned entries stay
            // in the list but are not counted, and peds in vehicles are included.
            return nearbyPeds.Count(p => p != null && p.Exists() && !p.IsDead);
        }

        public int IdleFollowerCount()
        {
            // Same count as FollowerCount, but any follower seated in a vehicle is left out.
            return nearbyPeds.Count(p => p != null && p.Exists() && !p.IsDead && !p.IsInVehicle());
        }

        /// <summary>
        /// Maps an exact, ordinal match against four string-table entries to combat-movement styles
        /// 0 to 3. The text must be the StringTable value itself.
        /// </summary>
        public void ApplyGroupOrder(string order)
        {
            int style;
            if (order == StringTable.TextSlot244())
            {
                style = 0;
            }
            else if (order == StringTable.TextSlot241())
            {
                style = 1;
            }
            else if (order == StringTable.TextSlot238())
            {
                style = 2;
            }
            else if (order == StringTable.TextSlot247())
            {
                style = 3;
            }
            else
            {
                // An unrecognized order changes nothing and posts no ticker.
                return;
            }

            MovementControl.ApplyCombatMovement(this.nearbyPeds, style);
            // The ticker language comes from config?.Language, so with a null config Pick receives
            // a null language.
            Notification.PostTicker(LocalizationUtils.Pick(StringTable.TextSlot5924(), StringTable.TextSlot5925(), this.config?.Language), false, true);
        }

        /// <summary>
        /// Translates a command string into an ApproachMode and hands its integer value to
        /// OnModeSelected. The entry mapped to style 0 in ApplyGroupOrder maps to ApproachMode.Zero
        /// here.
        /// </summary>
        public void DispatchCommand(string command)
        {
            if (command == null)
            {
                // Without this check a null command would fail every comparison and return at the
                // else branch anyway. The explicit return makes the null case visible.
                return;
            }

            ApproachMode mode;
            if (command == StringTable.TextSlot244())
            {
                mode = ApproachMode.Zero;
            }
            else if (command == StringTable.TextSlot299())
            {
                mode = ApproachMode.TwoAlt;
            }
            else if (command == StringTable.TextSlot301())
            {
                mode = ApproachMode.ThreeAlt;
            }
            else if (command == StringTable.TextSlot308())
            {
                mode = ApproachMode.ZeroAlt;
            }
            else if (command == StringTable.TextSlot310())
            {
                mode = ApproachMode.One;
            }
            else if (command == StringTable.TextSlot313())
            {
                mode = ApproachMode.Three;
            }
            else if (command == StringTable.TextSlot316())
            {
                mode = ApproachMode.Two;
            }
            else if (command == StringTable.TextSlot168())
            {
                mode = ApproachMode.OneAlt;
            }
            else
            {
                // Unknown text returns without calling OnModeSelected, so the current mode stays
                // as it is.
                return;
            }

            this.OnModeSelected((int)mode);
        }

        /// <summary>
        /// Releases every living follower from exclusion and clears its per-handle state. Followers
        /// on foot are told to follow the player again, while seated ones are only cleared.
        /// </summary>
        public void DismissFollowers()
        {
            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists())
            {
                return;
            }

            int dismissed = 0;
            // Iterates a copy, so changes made to nearbyPeds by ClearHandleState or StartFollowing
            // cannot break the enumeration.
            foreach (Ped follower in nearbyPeds.ToList())
            {
                if (follower == null || !follower.Exists() || follower.IsDead)
                {
                    continue;
                }

                ExcludedHandles.Remove(follower.Handle);
                this.ClearHandleState(follower.Handle);
                if (!follower.IsInVehicle())
                {
                    this.StartFollowing(follower, player);
                }

                // Followers in vehicles are counted here too, so the ticker also appears when all
                // of them are seated.
                dismissed++;
            }

            if (dismissed == 0)
            {
                return;
            }

            Notification.PostTicker(LocalizationUtils.Pick(StringTable.TextSlot5926(), StringTable.TextSlot5927(), config?.Language), false, true);
        }

        /// <summary>
        /// Counts only followers for which TryIssueOrder reports success. The ticker either
        /// reports none or gives that count.
        /// </summary>
        public void AttemptCommandOnFollowers()
        {
            int count = 0;
            // Only null entries are filtered out here. Whether a ped exists, lives or can obey is
            // left to TryIssueOrder.
            foreach (Ped follower in nearbyPeds.ToList())
            {
                if (follower == null)
                {
                    continue;
                }

                if (this.TryIssueOrder(follower, StringTable.TextSlot5928(), 0f, false))
                {
                    count++;
                }
            }

            if (count == 0)
            {
                Notification.PostTicker(LocalizationUtils.Pick(StringTable.TextSlot5929(), StringTable.TextSlot5930(), config?.Language), false, true);
                return;
            }

            // Example: with three followers, of which TryIssueOrder accepts two, the formatted
            // ticker and the debug log both receive the count 2.
            Notification.PostTicker(LocalizationUtils.Pick(string.Format(StringTable.TextSlot5931(), count), string.Format(StringTable.TextSlot5932(), count), config?.Language), false, true);
            DebugUtils.Log(config, string.Format(StringTable.TextSlot5933(), count));
        }

        /// <summary>
        /// Places available followers in a grid of three columns with 2 m spacing around center,
        /// using world axes rather than the player's heading.
        /// </summary>
        public void FormFollowerLine(Vector3 center)
        {
            int index = 0;
            foreach (Ped follower in nearbyPeds.ToList())
            {
                if (!this.IsAvailable(follower))
                {
                    continue;
                }

                // Only followers that pass IsAvailable advance index, so skipped peds leave no
                // gaps. Example: index 4 gives row 1, column 1, an offset of (0, -2, 0); index 0
                // gives (-2, 0, 0) and index 2 gives (2, 0, 0).
                int row = index / 3;
                int column = index % 3;
                Vector3 slot = center + new Vector3((column - 1) * 2f, row * -2f, 0f);
                this.AssignState(follower, new ApproachState(follower, slot, 1.5f, 2f));
                index++;
            }

            // With no available followers, no states are assigned and no ticker is posted.
            if (index == 0)
            {
                return;
            }

            Notification.PostTicker(LocalizationUtils.Pick(StringTable.TextSlot5934(), StringTable.TextSlot5935(), config?.Language), false, true);
        }

        public void MoveFollowersToTarget()
        {
            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists())
            {
                return;
            }

            // A live FocusPed wins. Otherwise the point is 20 m along the player's forward vector.
            // The position is copied into a Vector3 once, so later movement of FocusPed does not
            // move this target.
            Vector3 target = FocusPed != null && FocusPed.Exists() && !FocusPed.IsDead ? FocusPed.Position : player.Position + player.ForwardVector * 20f;
            int count = 0;
            foreach (Ped follower in nearbyPeds.ToList())
            {
                if (this.IsAvailable(follower))
                {
                    // Each available follower gets its own GoToPositionState toward the same fixed
                    // point.
                    this.AssignState(follower, new GoToPositionState(follower, target));
                    count++;
                }
            }

            if (count == 0)
            {
                return;
            }

            Notification.PostTicker(LocalizationUtils.Pick(StringTable.TextSlot5936(), StringTable.TextSlot5937(), config?.Language), false, true);
        }

        public void RunFollowersToTarget()
        {
            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists())
            {
                return;
            }

            // Target choice is the same as in MoveFollowersToTarget: a live FocusPed's position,
            // otherwise 20 m ahead of the player.
            Vector3 target = FocusPed != null && FocusPed.Exists() && !FocusPed.IsDead ? FocusPed.Position : player.Position + player.ForwardVector * 20f;
            int count = 0;
            foreach (Ped follower in nearbyPeds.ToList())
            {
                if (!this.IsAvailable(follower))
                {
                    continue;
                }

                // The radius grows with each follower's distance. Example: a follower 30 m from
                // the target gets 30 + 25 = 55, and one already at the target gets 25.
                float radius = follower.Position.DistanceTo(target) + 25f;
                this.AssignState(follower, new GoToPositionState(follower, target, radius));
                count++;
            }

            if (count == 0)
            {
                return;
            }

            Notification.PostTicker(LocalizationUtils.Pick(StringTable.TextSlot5938(), StringTable.TextSlot5939(), config?.Language), false, true);
        }

        /// <summary>
        /// Sends every available follower against the hostile ped that FindNearestHostile returns.
        /// Only the first gang id it reports is used, and only for the debug log.
        /// </summary>
        public void RecruitNearbyGang()
        {
            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists())
            {
                return;
            }

            GangId hostileGang;
            GangId otherGang;
            Ped target = this.FindNearestHostile(player, out hostileGang, out otherGang);
            if (target == null)
            {
                // With no hostile found, the ticker reports that and no follower state changes.
                Notification.PostTicker(LocalizationUtils.Pick(StringTable.TextSlot5940(), StringTable.TextSlot5941(), config?.Language), false, true);
                return;
            }

            int count = 0;
            foreach (Ped follower in nearbyPeds.ToList())
            {
                if (!this.IsAvailable(follower))
                {
                    continue;
                }

                // Combat mode is applied relative to the player before the chase state is set. The
                // state then receives the player as well as the target.
                this.ApplyCombatModeFor(follower, player);
                this.AssignFollowerState(follower, new ChaseAndFightState(follower, player, target));
                count++;
            }

            if (count == 0)
            {
                Notification.PostTicker(LocalizationUtils.Pick(StringTable.TextSlot5942(), StringTable.TextSlot5943(), config?.Language), false, true);
                return;
            }

            Notification.PostTicker(LocalizationUtils.Pick(StringTable.TextSlot5944(), StringTable.TextSlot5945(), config?.Language), false, true);
            DebugUtils.Log(config, string.Format(StringTable.TextSlot5946(), target.Handle, hostileGang, count));
        }

        public void StartGangRecruitment()
        {
            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists())
            {
                return;
            }

            GangId recruitGang;
            GangId targetGang;
            Ped contact = this.FindNearestHostile(player, out recruitGang, out targetGang);
            if (contact == null || recruitGang == GangId.None || targetGang == GangId.None)
            {
                // Fallback when there is no contact or either gang is None: one random available
                // follower plays a non-recruit greeting. Its state is set directly, without
                // AssignFollowerState, and it is not added to RecruitedHandles.
                List<Ped> idle = nearbyPeds.Where(IsAvailable).ToList();
                if (idle.Count > 0)
                {
                    Ped greeter = idle[random.Next(idle.Count)];
                    FollowerActive[greeter.Handle] = false;
                    this.GetOrCreateStateMachine(greeter).SetState(new GreetingSpeechState(greeter, false));
                    DebugUtils.Log(config, string.Format(StringTable.TextSlot5947(), greeter.Handle));
                    return;
                }

                DebugUtils.Log(config, StringTable.TextSlot5948());
                return;
            }

            // Clears any earlier recruitment first, so old recruits go back to following before
            // new ones are claimed. This reason is not among those that trigger speech in
            // CancelRecruitment.
            this.CancelRecruitment(StringTable.TextSlot5949());
            // LeaderPed must be set before CreateFollowState runs below, because that method reads
            // LeaderPed to choose the destination.
            this.LeaderPed = contact;
            this.RecruitGang = recruitGang;
            this.TargetGang = targetGang;
            // Starts the 60000 ms timeout measured in TickRecruitment, and NextCheckTime 0 allows
            // an immediate first re-aiming pass.
            this.CommandStartTime = Game.GameTime;
            this.NextCheckTime = 0;
            List<Ped> recruits = nearbyPeds.Where(IsAvailable).ToList();
            // One random recruit becomes the speaker and gets the recruit greeting. Every other
            // recruit approaches the leader's position as it was at this moment.
            Ped speaker = recruits.Count > 0 ? recruits[random.Next(recruits.Count)] : null;
            foreach (Ped recruit in recruits)
            {
                if (recruit.Handle == speaker?.Handle)
                {
                    this.AssignFollowerState(recruit, new GreetingSpeechState(recruit, true));
                }
                else
                {
                    this.AssignFollowerState(recruit, this.CreateFollowState(recruit));
                }

                this.RecruitedHandles.Add(recruit.Handle);
            }

            // With no recruits, this cancel finds LeaderPed set but no handles, so it only resets
            // the fields and logs. No speech plays for this reason.
            if (recruits.Count == 0)
            {
                this.CancelRecruitment(StringTable.TextSlot5950());
                DebugUtils.Log(config, StringTable.TextSlot5951());
                return;
            }

            DebugUtils.Log(config, string.Format(StringTable.TextSlot5952(), contact.Handle, recruitGang, recruits.Count, speaker?.Handle ?? -1, targetGang));
        }

        /// <summary>
        /// Runs one step of a recruitment and returns at once when none is active. Checks run in
        /// this order: leader state, player leash, candidates, contact or timeout, then the
        /// throttled re-aiming pass.
        /// </summary>
        private void TickRecruitment(Ped player)
        {
            Ped leader = this.LeaderPed;
            if (leader == null)
            {
                return;
            }

            if (!leader.Exists() || leader.IsDead || leader.IsPlayer)
            {
                // A despawned leader and a dead or player-controlled leader give different
                // reasons. CancelRecruitment plays speech for both.
                this.CancelRecruitment(!leader.Exists() ? StringTable.TextSlot1150() : StringTable.TextSlot1229());
                return;
            }

            // The leash is measured between the player and the leader, not the recruits. A missing
            // player skips this check.
            if (player != null && player.Exists() && player.Position.DistanceTo(leader.Position) > 90f)
            {
                this.CancelRecruitment(StringTable.TextSlot5953());
                return;
            }

            List<Ped> candidates = this.GetRecruitCandidates();
            if (candidates.Count == 0)
            {
                this.CancelRecruitment(StringTable.TextSlot5954());
                return;
            }

            // GetRecruitCandidates sorts by distance to the leader, so index 0 is the closest
            // recruit.
            Ped nearest = candidates[0];
            if (nearest.Position.DistanceTo(leader.Position) <= 8f)
            {
                // A failed completion attempt falls through to the re-aiming pass below, so
                // recruits keep converging and the attempt is repeated on later ticks.
                if (this.TryCompleteRecruitment(nearest, candidates, leader))
                {
                    return;
                }
            }
            else if (Game.GameTime - this.CommandStartTime > 60000)
            {
                this.CancelRecruitment(StringTable.TextSlot5955());
                return;
            }

            if (Game.GameTime < this.NextCheckTime)
            {
                return;
            }

            // Throttles re-aiming to once per 2500 ms of game time, independent of how often this
            // method is called.
            this.NextCheckTime = Game.GameTime + 2500;
            Vector3 leaderPosition = leader.Position;
            foreach (Ped candidate in candidates)
            {
                PedStateMachine machine = this.GetOrCreateStateMachine(candidate);
                InteractEngine.GTA.Fsm.StateBase current = machine?.CurrentState;
                // A recruit still speaking its greeting is not interrupted.
                if (current is GreetingSpeechState && !current.IsDone)
                {
                    continue;
                }

                // A recruit already approaching a point within 8 m of the leader's current
                // position keeps its state. Others are re-aimed, so the group follows a leader
                // that moves.
                if (current is ApproachState walk && walk.Destination.DistanceTo(leaderPosition) < 8f)
                {
                    continue;
                }

                // A new follow state reads LeaderPed's current position through CreateFollowState.
                machine?.SetState(this.CreateFollowState(candidate));
            }
        }

        /// <summary>
        /// Returns false without side effects unless a SelectionPolicy is set and both gangs are
        /// known. On success it releases all recruits and ends the recruitment.
        /// </summary>
        private bool TryCompleteRecruitment(Ped contactPed, List<Ped> candidates, Ped leader)
        {
            if (this.SelectionPolicy == null || this.TargetGang == GangId.None || this.RecruitGang == GangId.None)
            {
                return false;
            }

            // The squad is the other recruits on foot, excluding the contact ped itself and any
            // recruit already in RecruitGang.
            List<Ped> squad = candidates.Where(p => p != null && p.Exists() && !p.IsDead && !p.IsPlayer && !p.IsInVehicle() && p.Handle != contactPed.Handle && !PedQuery.GetGang(config, p).Equals(RecruitGang)).ToList();
            List<Ped> gangMembers = new List<Ped>();
            // Members of RecruitGang within 90 m of the leader who are on foot, alive, not the
            // leader and not in nearbyPeds are passed to the policy as the gang side.
            foreach (Ped ped in PedQuery.GetNearbyPeds(leader.Position, 90f))
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer || ped.IsInVehicle() || ped.Handle == leader.Handle || this.nearbyPeds.Contains(ped) || PedQuery.GetGang(config, ped) != this.RecruitGang)
                {
                    continue;
                }

                gangMembers.Add(ped);
            }

            // The gang ids are copied to locals before the reset below clears the fields, so the
            // final log still reports them.
            GangId targetGang = this.TargetGang;
            GangId recruitGang = this.RecruitGang;
            if (!this.SelectionPolicy.Invoke(contactPed, squad, leader, gangMembers, targetGang, recruitGang))
            {
                DebugUtils.Log(config, string.Format(StringTable.TextSlot5956(), contactPed.Handle, leader.Handle, squad.Count, gangMembers.Count));
                // A rejected attempt leaves all recruitment state in place, so TickRecruitment
                // keeps the run going.
                return false;
            }

            // Each recruited handle loses its per-handle state. Any ped still found in nearbyPeds
            // is handed to ForgetPed, so it stops being a follower.
            foreach (int handle in this.RecruitedHandles.ToList())
            {
                this.ClearHandleState(handle);
                Ped recruit = this.nearbyPeds.FirstOrDefault(p => p != null && p.Handle == handle);
                if (recruit != null)
                {
                    ForgetPed(recruit);
                }
            }

            this.RecruitedHandles.Clear();
            this.LeaderPed = null;
            this.RecruitGang = GangId.None;
            this.TargetGang = GangId.None;
            this.CommandStartTime = 0;
            this.NextCheckTime = 0;
            DebugUtils.Log(config, string.Format(StringTable.TextSlot5957(), targetGang, recruitGang));
            return true;
        }

        private void CancelRecruitment(string reason)
        {
            // Nothing is running: only the reason is logged, and only when it is non-empty.
            if (this.LeaderPed == null && this.RecruitedHandles.Count == 0)
            {
                if (!string.IsNullOrEmpty(reason))
                {
                    DebugUtils.Log(config, StringTable.TextSlot5958() + reason + StringTable.TextSlot7());
                }

                return;
            }

            foreach (int handle in this.RecruitedHandles.ToList())
            {
                Ped recruit = this.nearbyPeds.FirstOrDefault(p => p != null && p.Handle == handle);
                // Recruits that are gone, dead, seated or already allied keep their current state.
                // The rest are cleared and returned to following the player.
                if (recruit == null || !recruit.Exists() || recruit.IsDead || recruit.IsInVehicle() || this.IsAlreadyAllied(recruit))
                {
                    continue;
                }

                this.ClearHandleState(handle);
                this.StartFollowing(recruit, Game.Player?.Character);
            }

            this.RecruitedHandles.Clear();
            this.LeaderPed = null;
            this.RecruitGang = GangId.None;
            this.TargetGang = GangId.None;
            this.CommandStartTime = 0;
            this.NextCheckTime = 0;
            // Speech plays only for the five reasons raised by TickRecruitment: leader despawned,
            // leader dead or player, leash exceeded, no candidates, and timeout. Restarts and
            // empty starts stay silent.
            if (reason == StringTable.TextSlot1150() || reason == StringTable.TextSlot1229() || reason == StringTable.TextSlot5953() || reason == StringTable.TextSlot5954() || reason == StringTable.TextSlot5955())
            {
                // The speaker may be any living non-player ped in nearbyPeds, not only a recruit.
                // The pick is ordered by RollDice, with the first entry taken.
                Ped speaker = this.nearbyPeds
                        .Where(p => p != null && p.Exists() && !p.IsDead && !p.IsPlayer)
                        .OrderBy(RollDice)
                        .FirstOrDefault();
                if (speaker != null)
                {
                    PedSpeech.PlaySpeech(speaker, StringTable.TextSlot5959(), StringTable.TextSlot1102());
                }
            }

            DebugUtils.Log(config, StringTable.TextSlot5960() + reason + StringTable.TextSlot7());
        }

        /// <summary>
        /// Returns living recruits on foot that are not already allied, nearest to the leader
        /// first. The list is empty when there is no live leader.
        /// </summary>
        private List<Ped> GetRecruitCandidates()
        {
            List<Ped> candidates = new List<Ped>();
            Ped leader = this.LeaderPed;
            if (leader == null || !leader.Exists())
            {
                return candidates;
            }

            foreach (int handle in this.RecruitedHandles)
            {
                // Handles are resolved only through nearbyPeds, so a recruit no longer in that
                // list is skipped even though its handle stays in RecruitedHandles.
                Ped recruit = this.nearbyPeds.FirstOrDefault(p => p != null && p.Exists() && !p.IsDead && p.Handle == handle);
                if (recruit == null || !recruit.Exists() || recruit.IsDead || recruit.IsInVehicle() || this.IsAlreadyAllied(recruit))
                {
                    continue;
                }

                candidates.Add(recruit);
            }

            candidates.Sort((Ped first, Ped second) => first.Position.DistanceTo(leader.Position).CompareTo(second.Position.DistanceTo(leader.Position)));
            return candidates;
        }

        private ApproachState CreateFollowState(Ped ped)
        {
            // Without a leader, the ped's own position becomes the destination.
            Vector3 destination = this.LeaderPed?.Position ?? ped.Position;
            return new ApproachState(ped, destination, 1.5f, 2f);
        }

        /// <summary>
        /// Order matters here: old state is cleared and the ped leaves its group before it is
        /// marked tracked and excluded, flagged inactive as a follower, and given the new state.
        /// </summary>
        private void AssignFollowerState(Ped ped, StateBase state)
        {
            this.ClearHandleState(ped.Handle);
            this.ReleaseFromGroup(ped);
            this.TrackedHandles.Add(ped.Handle);
            this.ExcludedHandles.Add(ped.Handle);
            this.FollowerActive[ped.Handle] = false;
            this.GetOrCreateStateMachine(ped).SetState(state);
        }
    }
}
