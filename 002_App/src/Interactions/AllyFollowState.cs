/*
 * Drives one ped through a repeating push routine inside an interaction. It picks a target (a
 * preferred ped, a side-B ally or a calm bystander), walks to a spot in front of it, lines up and
 * plays a push. It then runs the target's recovery and a two-way spoken exchange before it
 * searches again. With no target, the ped holds either an assigned spot (optionally through a
 * rally slot handler) or a ring around the active leader, idling in scenarios and searching again
 * every two seconds. Process is a per-tick state machine whose phase lives in boolean flags and
 * GameTime deadlines, and ResetTarget returns them all to the search phase. Two static
 * collections, claimed handles and per-handle push counts, are shared by every instance, so
 * pushers skip each other's targets and repeated pushes lead to a leave or a CombatState fight.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Animations;
using ActionDispatch;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace Interactions
{
    /// <summary>
    /// Walks up to a nearby ally or bystander, shoves them and plays out both reactions.
    /// A target shoved too often may leave the interaction or fight back.
    /// </summary>
    internal class AllyFollowState : StateBase
    {
        private const int MaxPushesPerTarget = 4; // pushes a single ped accepts before it is skipped

        private GTA.Ped target; // ped being pushed

        /// <summary>
        /// Supplies the leaders and ally lists used for targets and leaders; when it is null,
        /// FindTarget returns without picking anything and ReturnAlly skips the list updates.
        /// </summary>
        protected readonly InteractV.Models.Interaction interaction;
        /// <summary>
        /// Passed on to logging, speech banks, gang checks and any CombatState started here.
        /// </summary>
        protected readonly InteractV.Configuration.Config config;
        private InteractV.Models.Ally targetAlly; // Ally model of the target, if it is an ally

        // Preferred target
        private readonly GTA.Ped preferredTarget;
        private readonly Action<GTA.Ped, int> onPreferredTargetPushed; // optional callback once the preferred target was pushed
        /// <summary>
        /// Fixed at construction; when true, pushes never start a fight and OnPushFinished ends the
        /// state after the first finished push, whichever ped was pushed.
        /// </summary>
        private readonly bool hasPreferredTarget;
        // Push progress
        private bool preferredTargetReported = false;
        /// <summary>
        /// Phase flags that Process reads in order: approachIssued, aligning, pushStarted,
        /// pushPlayed and reactionHandled track one push, while inAftermath, targetResponded and
        /// pusherResponded track the exchange after it; ResetTarget clears all of them.
        /// </summary>
        private bool pushStarted = false;
        private bool pushPlayed = false;
        private bool approachIssued = false;
        private bool aligning = false;
        private bool reactionHandled = false;
        private bool inAftermath = false;
        private bool allyWillLeave = false; // True when the pushed ally leaves the interaction afterwards
        private bool targetResponded = false;
        private bool pusherResponded = false;

        // Timing
        private int aftermathEndTime;
        /// <summary>
        /// Deadlines and timestamps in Game.GameTime milliseconds, compared against the current
        /// time each tick rather than counted down.
        /// </summary>
        private int pushStartTime;
        private int reactionCheckTime;
        private int alignStartTime;
        private int lastApproachTime;
        private int lastAdjustTime;
        private int enterTime;
        private int targetCount; // number of targets picked so far

        private CombatState fight; // fight started when a target was pushed too often
        /// <summary>
        /// Process only reports status until this time; ResetTarget and MoveToHoldPosition set it
        /// to space out searches and movement orders.
        /// </summary>
        private int nextSearchTime;
        private int pusherResponseTime;
        /// <summary>
        /// Earliest time the pushed ped may answer; PlayPushReaction sets it to the ragdoll length,
        /// or to one second when there is no fall.
        /// </summary>
        private int targetRecoverTime;
        private bool holding = false; // holding position next to the leader or the assigned spot
        private bool idling = false; // playing an idle scenario while holding
        /// <summary>
        /// Earliest time the holding branch checks facing again and may start an idle scenario.
        /// </summary>
        private int nextFaceTime;
        private int nextHoldSearchTime;
        /// <summary>
        /// Time at which the current idle scenario is cleared.
        /// </summary>
        private int idleEndTime;
        private string lastIdleScenario; // avoids the same idle scenario back-to-back
        private const int HoldSearchIntervalMs = 2000;
        private const int MinIdleMs = 8000;
        private const int MaxIdleMs = 14000;
        /// <summary>
        /// Target and its Ally model, saved by OnPushFinished when the ally is to leave; the end of
        /// the aftermath hands them to ReturnAlly, and OnExit unclaims the ped.
        /// </summary>
        private GTA.Ped leavingPed;
        private InteractV.Models.Ally leavingAlly;
        /// <summary>
        /// Requested in OnEnter and removed in OnExit; both the push clips and the target's
        /// reaction clips are played from this dictionary.
        /// </summary>
        private string animDict = StringTable.CIl();
        /// <summary>
        /// Clip chosen by StartPush; PlayPushReaction compares it with the first pushAnims entry to
        /// raise the fall chance.
        /// </summary>
        private string lastPushAnim;
        private string[] pushAnims = new string[] { StringTable.CIi(), StringTable.CIM(), StringTable.CIm() };
        /// <summary>
        /// Seeded from a fresh Guid, so instances created in the same tick do not draw the same
        /// random sequence.
        /// </summary>
        private Random random = new Random(Guid.NewGuid().GetHashCode());
        /// <summary>
        /// Handles currently targeted by any instance; because it is static, one pusher skips peds
        /// another has claimed. Entries are removed on reset, on exit, on ally return, and once the
        /// entity no longer exists.
        /// </summary>
        private static HashSet<int> claimedTargets = new HashSet<int>();
        /// <summary>
        /// Pushes received per ped handle across all instances, so pushes by different pushers add
        /// up; handles whose entity is gone are pruned.
        /// </summary>
        private static readonly Dictionary<int, int> pushCounts = new Dictionary<int, int>();
        /// <summary>
        /// Meters; the radius searched for allies, bystanders and the player.
        /// </summary>
        private const float SearchRadius = 8f;
        /// <summary>
        /// Beyond this distance from the leader the ped walks back; it is also the drift allowed
        /// while holding near a leader.
        /// </summary>
        private const float HoldRadius = 6f;
        /// <summary>
        /// Beyond this distance the walk order uses speed 2.0 instead of about 1.
        /// </summary>
        private const float RunDistance = 20f;
        /// <summary>
        /// A push that raises a ped's count to this value starts a fight instead, unless a
        /// preferred target is set.
        /// </summary>
        private const int FightBackPushCount = 3;
        /// <summary>
        /// At this count a pushed ally always leaves; below it, leaving depends on a 25% roll.
        /// </summary>
        private const int LeavePushCount = 4;
        /// <summary>
        /// True for the hold-position and fallback constructors, which makes GetCandidateAllies
        /// empty; only the preferred target, bystanders or the player are pushed then.
        /// </summary>
        private readonly bool excludeAllies = false;
        /// <summary>
        /// Used only after the fallback constructor; GetLeader then prefers the nearest living
        /// side-B ped and returns this one only when none is found.
        /// </summary>
        private readonly GTA.Ped fallbackLeader;
        private readonly bool usesFallbackLeader;
        /// <summary>
        /// Assigned spot and facing from the position constructor; when present, they replace the
        /// leader as the holding anchor.
        /// </summary>
        private readonly System.Nullable<GTA.Math.Vector3> holdPosition;
        private readonly System.Nullable<float> holdHeading;
        /// <summary>
        /// Optional slot coordinator: the slot is claimed in OnEnter and released in OnExit, and
        /// while it is set it supplies the holding status.
        /// </summary>
        private readonly ActionDispatch.IRallySlots slotHandler;
        private readonly int slotIndex = -1;
        /// <summary>
        /// Lets OnExit release the slot only when OnEnter claimed it.
        /// </summary>
        private bool slotClaimed;

        /// <summary>
        /// Base constructor; every other constructor chains through it.
        /// </summary>
        public AllyFollowState(GTA.Ped ped, int duration, InteractV.Models.Interaction interaction, InteractV.Configuration.Config config, bool excludeAllies = false) : base(ped, duration)
        {
            this.interaction = interaction;
            this.config = config;
            this.excludeAllies = excludeAllies;
        }

        /// <summary>
        /// Hold-at-position variant; it passes excludeAllies = true, and the slot handler and index
        /// are optional.
        /// </summary>
        internal AllyFollowState(GTA.Ped ped, int duration, InteractV.Models.Interaction interaction, InteractV.Configuration.Config config, GTA.Math.Vector3 position, float heading, ActionDispatch.IRallySlots slotHandler = null, int slotIndex = -1) : this(ped, duration, interaction, config, true)
        {
            holdPosition = position;
            holdHeading = heading;
            this.slotHandler = slotHandler;
            this.slotIndex = slotIndex;
        }

        /// <summary>
        /// Fallback-leader variant; it also excludes allies as targets.
        /// </summary>
        internal AllyFollowState(GTA.Ped ped, int duration, InteractV.Models.Interaction interaction, InteractV.Configuration.Config config, GTA.Ped fallbackLeader) : this(ped, duration, interaction, config, true)
        {
            usesFallbackLeader = true;
            this.fallbackLeader = fallbackLeader;
        }

        /// <summary>
        /// Preferred-target variant; a null preferredTarget leaves hasPreferredTarget false, and
        /// the callback is then never invoked.
        /// </summary>
        internal AllyFollowState(GTA.Ped ped, int duration, InteractV.Models.Interaction interaction, InteractV.Configuration.Config config, GTA.Ped preferredTarget, Action<GTA.Ped, int> onPreferredTargetPushed, bool excludeAllies = false) : this(ped, duration, interaction, config, excludeAllies)
        {
            this.preferredTarget = preferredTarget;
            this.onPreferredTargetPushed = onPreferredTargetPushed;
            hasPreferredTarget = preferredTarget != null;
        }

        public override string DisplayName => StringTable.CIL();

        public override Color DebugColor => Color.DarkBlue;

        public override bool IsBlocking => false;

        public override bool IsPassive => true;

        internal bool IsFallbackPed => usesFallbackLeader;

        internal bool HasTargetPosition => holdPosition.HasValue;

        internal bool IsUsingFallbackLeader => IsFallbackPed;

        /// <summary>
        /// True only between targets: no fight, no aftermath, no live target, and no approach,
        /// alignment or push under way. Holding does not prevent removal.
        /// </summary>
        internal bool CanBeRemoved
        {
            get
            {
                if (fight == null && !inAftermath)
                {
                    if (target == null || !target.Exists() || target.IsDead)
                    {
                        if (!pushStarted && !pushPlayed && !approachIssued)
                        {
                            return !aligning;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Builds a fresh instance with the same constructor variant, so all flags, timers and
        /// counters start over. The spot branch needs both position and heading, and the preferred
        /// target and its callback are not passed on.
        /// </summary>
        internal AllyFollowState Clone()
        {
            if (holdPosition.HasValue && holdHeading.HasValue)
            {
                return new AllyFollowState(Ped, Duration, interaction, config, holdPosition.Value, holdHeading.Value, slotHandler, slotIndex);
            }
            if (IsFallbackPed)
            {
                return new AllyFollowState(Ped, Duration, interaction, config, fallbackLeader);
            }
            return new AllyFollowState(Ped, Duration, interaction, config, excludeAllies);
        }

        public override void OnEnter()
        {
            // The dictionary is requested at entry so its clips can load before any push starts.
            Function.Call(Hash.REQUEST_ANIM_DICT, animDict);
            enterTime = Game.GameTime;
            nextHoldSearchTime = Game.GameTime + HoldSearchIntervalMs;
            if (slotHandler != null)
            {
                slotHandler.ClaimSlot(Ped, slotIndex);
                slotClaimed = true;
            }
            if (IsFallbackPed)
            {
                DebugUtils.Log(config, string.Format(StringTable.CIN(), Ped.Handle));
            }
            // Tries to pick a target at once; the branches below decide whether the ped starts
            // approaching, keeps its scenario as an idle hold, or moves to its holding anchor.
            FindTarget();
            if (target != null)
            {
                // A scenario the ped is playing is cleared so the approach tasks can run.
                if (Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, Ped.Handle))
                {
                    Ped.Task.ClearAll();
                }
                holding = false;
                idling = false;
                return;
            }
            // No target, but already in a scenario: this is taken as idle holding without moving.
            // Because idleEndTime is still zero, the first holding tick that reaches the idle
            // check clears the scenario and re-faces the ped.
            if (Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, Ped.Handle))
            {
                holding = true;
                idling = true;
                Status = StringTable.CIG();
                return;
            }
            // May also end the state when no leader is alive and no target can be found.
            MoveToHoldPosition();
        }

        public override void OnExit()
        {
            // Undoes what this instance registered in shared or native state: the slot, the claims
            // on the current and the leaving ped, and the dictionary. Push counts are kept, so
            // they carry over to later states.
            if (slotClaimed && slotHandler != null)
            {
                slotHandler.ReleaseSlot(Ped);
                slotClaimed = false;
            }
            if (target != null && target.Exists())
            {
                claimedTargets.Remove(target.Handle);
            }
            if (leavingPed != null && leavingPed.Exists())
            {
                claimedTargets.Remove(leavingPed.Handle);
            }
            Function.Call(Hash.REMOVE_ANIM_DICT, animDict);
        }

        /// <summary>
        /// One tick of the state machine. Branches are checked in priority order and each returns
        /// after acting: running fight, aftermath, holding, search cooldown, target validation,
        /// approach, alignment, then push playback and the reaction check.
        /// </summary>
        public override void Process()
        {
            // A fight replaces the push loop; when it finishes, a surviving ally target is
            // returned to its position and the state ends instead of searching again.
            if (fight != null)
            {
                if (!fight.IsDone)
                {
                    fight.Process();
                    Status = StringTable.CIV();
                    return;
                }
                fight.ExitState();
                fight = null;
                if (target != null && target.Exists() && !target.IsDead && targetAlly != null)
                {
                    int handle = target.Handle;
                    ReturnAlly(target, targetAlly);
                    DebugUtils.Log(config, string.Format(StringTable.CIv(), handle));
                }
                Status = StringTable.CIW();
                IsDone = true;
                return;
            }

            // Aftermath proceeds in timed steps: the target stands up and answers, the pusher
            // answers after pusherResponseTime, and the sequence ends at aftermathEndTime.
            if (inAftermath)
            {
                if (!targetResponded)
                {
                    bool recoverTimeReached = Game.GameTime >= targetRecoverTime;
                    // A target that is gone counts as standing, so the sequence still moves on.
                    bool targetStanding = target == null || !target.Exists() || (!target.IsRagdoll && !target.IsGettingUp);
                    if (recoverTimeReached && targetStanding)
                    {
                        TargetRespond();
                        return;
                    }
                    // Clamped at zero because the deadline can pass while the target is still
                    // ragdolling or getting up.
                    float recoverSeconds = Math.Max(0f, (targetRecoverTime - Game.GameTime) / 1000f);
                    Status = string.Format(StringTable.CIw(), targetCount, recoverSeconds);
                    return;
                }
                if (!pusherResponded)
                {
                    if (Game.GameTime >= pusherResponseTime)
                    {
                        PusherRespond();
                        return;
                    }
                    float responseSeconds = (pusherResponseTime - Game.GameTime) / 1000f;
                    Status = string.Format(StringTable.CIX(), targetCount, responseSeconds);
                    return;
                }
                // A leaving ally is removed only here, after both lines were spoken; everything
                // then resets for the next search.
                if (Game.GameTime >= aftermathEndTime)
                {
                    if (allyWillLeave && leavingPed != null && leavingAlly != null)
                    {
                        ReturnAlly(leavingPed, leavingAlly);
                    }
                    leavingPed = null;
                    leavingAlly = null;
                    inAftermath = false;
                    allyWillLeave = false;
                    targetResponded = false;
                    pusherResponded = false;
                    ResetTarget();
                    return;
                }
                float endSeconds = (aftermathEndTime - Game.GameTime) / 1000f;
                Status = string.Format(StringTable.CIx(), targetCount, endSeconds);
                return;
            }

            // Holding: the ped stays near its anchor until a target appears, turning to face and
            // idling between searches.
            if (holding)
            {
                GTA.Ped leader = GetActiveLeader();
                // With neither the leader nor the secondary leader alive, holding stops, and the
                // state ends unless a target is found at once.
                if (leader == null || !leader.Exists() || leader.IsDead)
                {
                    slotHandler?.SetHolding(Ped, false);
                    holding = false;
                    idling = false;
                    FindTarget();
                    if (target == null)
                    {
                        Status = StringTable.CIe();
                        IsDone = true;
                        return;
                    }
                    Ped.Task.ClearAll();
                    Status = string.Format(StringTable.CIY(), targetCount, target.Position.DistanceTo(Ped.Position));
                    return;
                }
                // Drift is measured from the fixed spot when one is set, otherwise from the
                // leader; a spot allows 2.5 m and a leader allows HoldRadius. Beyond that, the ped
                // is sent back through MoveToHoldPosition.
                float drift = holdPosition.HasValue ? Ped.Position.DistanceTo(holdPosition.Value) : Ped.Position.DistanceTo(leader.Position);
                float maxDrift = holdPosition.HasValue ? 2.5f : HoldRadius;
                if (drift > maxDrift)
                {
                    slotHandler?.SetHolding(Ped, false);
                    holding = false;
                    idling = false;
                    Ped.Task.ClearAll();
                    MoveToHoldPosition();
                    return;
                }
                // Before idling, the ped turns toward its assigned heading or the leader; each
                // turn order returns, and the check repeats after nextFaceTime, so the idle
                // scenario starts only once the ped is facing within tolerance.
                if (!idling && Game.GameTime >= nextFaceTime)
                {
                    if (holdPosition.HasValue && holdHeading.HasValue)
                    {
                        // Headings wrap at 360, so the raw difference is folded into 0..180; for
                        // example, 350 and 10 give 340, which folds to 20, inside the 35-degree
                        // tolerance.
                        float headingDiff = Math.Abs(Ped.Heading - holdHeading.Value);
                        if (headingDiff > 180f)
                        {
                            headingDiff = 360f - headingDiff;
                        }
                        if (headingDiff > 35f)
                        {
                            Function.Call(Hash.TASK_ACHIEVE_HEADING, Ped.Handle, holdHeading.Value, 1000);
                            nextFaceTime = Game.GameTime + 1000;
                            Status = StringTable.CIy();
                            return;
                        }
                    }
                    else if (leader.Exists())
                    {
                        // The same fold, against the heading from this ped toward the leader, with
                        // a looser 40-degree tolerance.
                        Vector3 toLeader = leader.Position - Ped.Position;
                        float headingToLeader = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, toLeader.X, toLeader.Y);
                        float headingDiff = Math.Abs(Ped.Heading - headingToLeader);
                        if (headingDiff > 180f)
                        {
                            headingDiff = 360f - headingDiff;
                        }
                        if (headingDiff > 40f)
                        {
                            Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, leader.Handle, 800);
                            nextFaceTime = Game.GameTime + 900;
                            Status = StringTable.CIZ();
                            return;
                        }
                    }
                    // PickNextIdleScenario avoids repeating the previous scenario when it can.
                    Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, Ped.Handle, PickNextIdleScenario(), 0, true);
                    idling = true;
                    // The upper bound of random.Next is exclusive, hence MaxIdleMs + 1: the idle
                    // lasts 8000 to 14000 ms inclusive.
                    idleEndTime = Game.GameTime + random.Next(MinIdleMs, MaxIdleMs + 1);
                }
                // When the idle ends, the scenario is cleared and the ped re-faces; a later tick
                // starts the next idle.
                if (idling && Game.GameTime >= idleEndTime)
                {
                    Ped.Task.ClearAll();
                    idling = false;
                    if (holdPosition.HasValue && holdHeading.HasValue)
                    {
                        Function.Call(Hash.TASK_ACHIEVE_HEADING, Ped.Handle, holdHeading.Value, 1000);
                        nextFaceTime = Game.GameTime + 1000;
                    }
                    else if (leader.Exists())
                    {
                        Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, leader.Handle, 800);
                        nextFaceTime = Game.GameTime + 900;
                    }
                    Status = StringTable.CIz();
                    return;
                }
                // Every HoldSearchIntervalMs the ped searches; if FindTarget finds nothing, the
                // player can be picked as a last resort.
                if (Game.GameTime >= nextHoldSearchTime)
                {
                    nextHoldSearchTime = Game.GameTime + HoldSearchIntervalMs;
                    FindTarget();
                    if (target == null)
                    {
                        GTA.Ped player = Game.Player.Character;
                        GTA.Ped currentLeader = GetLeader();
                        // The player is skipped when it is the current leader, when
                        // WitnessDetector reports it in a gang, or when it is out of SearchRadius,
                        // moving fast or in a vehicle. Unlike picks made by FindTarget, the player
                        // is not added to claimedTargets.
                        bool playerIsLeader = currentLeader != null && currentLeader.Exists() && player != null && currentLeader.Handle == player.Handle;
                        bool blocked = WitnessDetector.IsPlayerInGang(config);
                        if (blocked)
                        {
                            DebugUtils.LogState(config, StringTable.CiA() + Ped.Handle.ToString(), string.Format(StringTable.Cia(), Ped.Handle));
                        }
                        if (!playerIsLeader && !blocked && player != null && player.Exists() && !player.IsDead && IsEligiblePed(player))
                        {
                            if (player.Position.DistanceTo(Ped.Position) < SearchRadius && IsCalm(player) && !player.IsInVehicle())
                            {
                                target = player;
                                targetAlly = null;
                                targetCount++;
                            }
                        }
                    }
                    // A found target ends holding, clears the slot's holding flag and the ped's
                    // tasks, and the approach begins on the next tick.
                    if (target != null)
                    {
                        slotHandler?.SetHolding(Ped, false);
                        holding = false;
                        idling = false;
                        Ped.Task.ClearAll();
                        Status = string.Format(StringTable.CIY(), targetCount, target.Position.DistanceTo(Ped.Position));
                        return;
                    }
                }
                // With a slot handler, the handler runs the holding behaviour each tick and
                // supplies the status text.
                if (slotHandler != null)
                {
                    slotHandler.SetHolding(Ped, true);
                    slotHandler.TickHolding(Ped);
                    Status = slotHandler.GetHoldingStatus(Ped);
                    return;
                }
                Status = StringTable.CIG();
                return;
            }

            // Cooldown after a reset or a move order; nothing else runs until it expires.
            if (Game.GameTime < nextSearchTime)
            {
                Status = StringTable.CiB();
                return;
            }
            // A new target is picked when the current one is gone; if there is none, the ped falls
            // back to its holding anchor.
            if (target == null || !target.Exists() || target.IsDead)
            {
                FindTarget();
                if (target == null)
                {
                    MoveToHoldPosition();
                    return;
                }
            }
            // A target that has entered a scenario is dropped, and the next search is delayed.
            if (IsUsingScenario(target))
            {
                Status = string.Format(StringTable.Cib(), targetCount);
                ResetTarget();
                return;
            }

            // Distance is measured on the ground plane; a height gap over 0.5 m counts as a slope
            // and tightens every distance band.
            float flatDistance = new Vector2(Ped.Position.X - target.Position.X, Ped.Position.Y - target.Position.Y).Length();
            float heightDifference = Math.Abs(Ped.Position.Z - target.Position.Z);
            bool onSlope = heightDifference > 0.5f;
            float headingOffset = GetHeadingToTarget();
            // During alignment a push needs the flat distance between minPushDistance and
            // maxAlignedDistance; needsApproach uses the looser maxPushDistance.
            float maxPushDistance = onSlope ? 0.6f : 0.8f;
            float minPushDistance = onSlope ? 0.3f : 0.4f;
            float maxAlignedDistance = onSlope ? 0.7f : 0.8f;
            Vector3 fromTarget = Ped.Position - target.Position;
            Vector3 targetForward = target.ForwardVector;
            // Dot product of the unit direction from target to pusher with the target's forward
            // vector: 1 is straight ahead, 0 is beside, negative is behind; above 0.3 counts as in
            // front.
            float facing = Vector3.Dot(fromTarget.Normalized, targetForward);
            bool inFront = facing > 0.3f;
            bool needsApproach = flatDistance > maxPushDistance || !inFront;

            // Approach phase: a target that is walking, running or more than 10 m away is
            // abandoned, and the ped returns to its holding anchor.
            if (!pushStarted && !aligning && needsApproach)
            {
                bool targetMoving = target.IsWalking || target.IsRunning || target.IsSprinting;
                bool tooFar = flatDistance > 10f;
                if (targetMoving || tooFar)
                {
                    Status = string.Format(StringTable.CiC(), targetCount);
                    Ped.Task.ClearAll();
                    MoveToHoldPosition();
                    ResetTarget();
                    return;
                }
                // The goal is 0.8 m in front of the target, and the navmesh task ends facing
                // target.Heading + 180, toward the target. The order is repeated at most every 400
                // ms, so a target that shifts slightly is tracked without a new task every tick.
                Vector3 frontSpot = target.Position + targetForward * 0.8f;
                float spotDistance = Ped.Position.DistanceTo(frontSpot);
                Status = string.Format(StringTable.Cic(), targetCount, spotDistance);
                if (!approachIssued || Game.GameTime - lastApproachTime > 400)
                {
                    Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle, frontSpot.X, frontSpot.Y, frontSpot.Z, 1f, -1, onSlope ? 0.2f : 0.4f, true, target.Heading + 180f);
                    approachIssued = true;
                    lastApproachTime = Game.GameTime;
                }
                return;
            }

            // Close and in front: alignment begins once. If the dot product is below 0.6, a short
            // walk to 0.6 m in front fixes the angle; otherwise the ped only turns to face.
            if (!pushStarted && !needsApproach && !aligning)
            {
                Status = string.Format(StringTable.CiD(), targetCount);
                aligning = true;
                alignStartTime = Game.GameTime;
                lastAdjustTime = 0;
                approachIssued = false;
                if (facing < 0.6f)
                {
                    Vector3 closeSpot = target.Position + targetForward * 0.6f;
                    Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle, closeSpot.X, closeSpot.Y, closeSpot.Z, 1f, -1, 0.25f, false, target.Heading + 180f);
                    lastAdjustTime = Game.GameTime;
                    return;
                }
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, target.Handle, 800);
                return;
            }

            // Alignment leads to a push when the heading error is under 25 degrees, the dot
            // product is over 0.4, the flat distance is inside the push band and the height gap is
            // under 1.2 m. Adjustment walks start after 500 ms and are spaced 400 ms apart.
            if (aligning && !pushStarted)
            {
                int alignTimeout = onSlope ? 2000 : 1500;
                Vector3 offset = Ped.Position - target.Position;
                Vector3 forward = target.ForwardVector;
                float alignment = Vector3.Dot(offset.Normalized, forward);
                bool aligned = headingOffset < 25f && alignment > 0.4f;
                // After the timeout (1500 ms, or 2000 on a slope), a near miss still pushes:
                // within 1.2 m and 45 degrees the ped snaps to face and pushes, otherwise the
                // target is dropped. For example, 1.0 m at 30 degrees pushes, while 1.5 m drops.
                if (Game.GameTime - alignStartTime > alignTimeout)
                {
                    if (flatDistance < 1.2f && headingOffset < 45f)
                    {
                        Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, target.Handle, 300);
                        pushStarted = true;
                        // The target's reaction is scheduled 350 ms after StartPush.
                        pushStartTime = Game.GameTime + 350;
                        StartPush();
                        return;
                    }
                    ResetTarget();
                    return;
                }
                if (aligned && flatDistance >= minPushDistance && flatDistance <= maxAlignedDistance && heightDifference < 1.2f)
                {
                    pushStarted = true;
                    pushStartTime = Game.GameTime + 350;
                    StartPush();
                    return;
                }
                if (heightDifference > 1.2f)
                {
                    ResetTarget();
                    return;
                }
                if (!aligned && Game.GameTime - alignStartTime > 500 && Game.GameTime - lastAdjustTime > 400)
                {
                    Vector3 adjustSpot = target.Position + targetForward * 0.6f;
                    Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle, adjustSpot.X, adjustSpot.Y, adjustSpot.Z, 1f, -1, 0.3f, false, target.Heading + 180f);
                    lastAdjustTime = Game.GameTime;
                }
                return;
            }

            // The reaction plays once, after the delay; its outcome is checked 1300 ms later.
            if (pushStarted && !pushPlayed && Game.GameTime >= pushStartTime)
            {
                pushPlayed = true;
                reactionCheckTime = Game.GameTime + 1300;
                PlayPushReaction();
            }
            // While the target is down, falling or getting up, the outcome waits, but at most 5000
            // ms past the check time; reactionHandled stops the normal path from finishing the
            // same push twice.
            if (pushPlayed && Game.GameTime >= reactionCheckTime)
            {
                if (target.IsRagdoll || Function.Call<bool>(Hash.IS_PED_FALLING, target.Handle) || Function.Call<bool>(Hash.IS_PED_GETTING_UP, target.Handle))
                {
                    Status = string.Format(StringTable.Cid(), targetCount);
                    if (Game.GameTime > reactionCheckTime + 5000)
                    {
                        OnPushFinished();
                    }
                    return;
                }
                if (!reactionHandled)
                {
                    OnPushFinished();
                }
            }
        }

        // Decides what happens after the push has played out
        private void OnPushFinished()
        {
            // An instance with a preferred target ends here after any finished push. Players and
            // restrained peds get no aftermath. Any other target enters the aftermath.
            reactionHandled = true;
            if (target == null || !target.Exists() || target.IsDead)
            {
                ResetTarget();
                return;
            }
            if (hasPreferredTarget)
            {
                inAftermath = false;
                allyWillLeave = false;
                ResetTarget();
                Status = StringTable.Chz();
                IsDone = true;
                return;
            }
            bool restrained = HandcuffService.IsRestrained(target) || Function.Call<bool>(Hash.IS_PED_CUFFED, target.Handle);
            if (target.IsPlayer || restrained)
            {
                inAftermath = false;
                allyWillLeave = false;
                ResetTarget();
                return;
            }
            // Example: a count of 2 leaves only the 25% roll, while a count of 4 makes leaving
            // certain. Only allies can leave; a bystander takes part in the exchange but stays.
            bool allyLeaves = GetPushCount(target) >= LeavePushCount || random.Next(100) < 25;
            inAftermath = true;
            targetResponded = false;
            if (allyLeaves && targetAlly != null && interaction != null)
            {
                allyWillLeave = true;
                leavingPed = target;
                leavingAlly = targetAlly;
                return;
            }
            allyWillLeave = false;
        }

        // The pushed ped turns to the pusher and answers
        private void TargetRespond()
        {
            // Tasks are cleared only after the check, so a lost target still lets the aftermath
            // move on.
            if (target == null || !target.Exists() || target.IsDead)
            {
                targetResponded = true;
                return;
            }
            // The target faces the pusher for 2.5 s, and the pusher's reply is scheduled 2.5 to 4
            // s later. A leaving ally speaks one of three random lines, and any other target uses
            // a speech bank.
            target.Task.ClearAll();
            targetResponded = true;
            Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, target.Handle, Ped.Handle, 2500);
            pusherResponseTime = Game.GameTime + random.Next(2500, 4000);
            if (allyWillLeave)
            {
                Status = string.Format(StringTable.CIA(), targetCount);
                var phrases = new[] { StringTable.Pu(), StringTable.aLl(), StringTable.Blh() };
                PedSpeech.PlaySpeech(target, phrases[random.Next(phrases.Length)], StringTable.kF());
                return;
            }
            Status = string.Format(StringTable.CIa(), targetCount);
            PedSpeech.SpeakBank(target, config, StringTable.CIB());
        }

        // The pusher turns back to the target and answers
        private void PusherRespond()
        {
            // Set first, so the aftermath moves on even when the target is gone; its end is
            // scheduled 1.5 to 2.5 s from now.
            pusherResponded = true;
            if (target != null && target.Exists())
            {
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, target.Handle, 1000);
            }
            aftermathEndTime = Game.GameTime + random.Next(1500, 2500);
            // The pusher's line comes from a three-phrase set when the ally is leaving and from a
            // six-phrase set otherwise.
            if (allyWillLeave)
            {
                Status = string.Format(StringTable.CIb(), targetCount);
                var phrases = new[] { StringTable.aST(), StringTable.aSo(), StringTable.aMl() };
                PedSpeech.PlaySpeech(Ped, phrases[random.Next(phrases.Length)], StringTable.kF());
                return;
            }
            Status = string.Format(StringTable.CIC(), targetCount);
            var directPhrases = new[] { StringTable.aSl(), StringTable.aLm(), StringTable.aST(), StringTable.kI(), StringTable.ke(), StringTable.kE() };
            PedSpeech.PlaySpeech(Ped, directPhrases[random.Next(directPhrases.Length)], StringTable.kF());
        }

        // Removes the ally from the interaction and sends it back to its original position
        private void ReturnAlly(GTA.Ped allyPed, InteractV.Models.Ally ally)
        {
            // Null, missing or dead inputs do nothing; a restrained ally is left in place and only
            // logged.
            if (allyPed == null || !allyPed.Exists() || allyPed.IsDead || ally == null)
            {
                return;
            }
            if (HandcuffService.IsRestrained(allyPed) || Function.Call<bool>(Hash.IS_PED_CUFFED, allyPed.Handle))
            {
                DebugUtils.Log(config, string.Format(StringTable.CIc(), allyPed.Handle));
                return;
            }
            Status = string.Format(StringTable.CID(), targetCount);

            // Unclaimed and its blip deleted before being handed back, so claimedTargets no longer
            // holds the handle.
            claimedTargets.Remove(allyPed.Handle);

            if (allyPed.AttachedBlip != null)
            {
                allyPed.AttachedBlip.Delete();
            }

            // Removed from both sides' ally lists and recorded in DismissedPeds and ExitedActors.
            if (interaction != null)
            {
                interaction.AlliesA.Remove(ally);
                interaction.AlliesB.Remove(ally);
                interaction.DismissedPeds.Add(allyPed.Handle);
                interaction.ExitedActors.Add(allyPed.Handle);
            }

            // The ally is released with its original position and scenario flag, then its scene
            // state machine is dropped.
            PedQuery.ReleasePed(allyPed, ally.OriginalPos, ally.WasUsingScenario, false, null, null, VehicleSeat.None, false, false, false, false, false, false, null, false);

            RemoveSceneStateMachine(allyPed);
        }

        // Moves to the assigned spot or next to the leader and starts holding there
        private void MoveToHoldPosition()
        {
            GTA.Ped bLeader;
            float distToLeader;
            GTA.Math.Vector3 initPos;
            float distToPos;
            float heading;
            GTA.Math.Vector3 delta;
            // A != null comparison on a nullable checks HasValue. Beyond 1.5 m the ped walks, at
            // run speed past RunDistance, and searching pauses for 3 s. Within 1.5 m the ped
            // starts holding and turns to the assigned heading, or keeps its current heading when
            // none is set.
            if (holdPosition != null)
            {
                initPos = holdPosition.Value;
                delta = Ped.Position;
                distToPos = delta.DistanceTo(initPos);
                if (distToPos > 1.5f)
                {
                    Status = string.Format(StringTable.CId(), distToPos);
                    float tierSpeed = (distToPos > RunDistance) ? 2.0f : 1.1f;
                    float tierHeading = (holdHeading != null) ? holdHeading.Value : Ped.Heading;
                    GTA.Native.Function.Call(
                        Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                        Ped.Handle,
                        initPos.X,
                        initPos.Y,
                        initPos.Z,
                        tierSpeed,
                        -1,
                        0.5f,
                        false,
                        tierHeading);
                    nextSearchTime = Game.GameTime + 3000;
                    return;
                }
                Status = StringTable.CIE();
                holding = true;
                idling = false;
                nextHoldSearchTime = Game.GameTime + HoldSearchIntervalMs;
                heading = (holdHeading != null) ? holdHeading.Value : Ped.Heading;
                GTA.Native.Function.Call(Hash.TASK_ACHIEVE_HEADING, Ped.Handle, heading, 1000);
                nextFaceTime = Game.GameTime + 1000;
                return;
            }
            // Leader mode: with no living leader or secondary leader, one more search runs, and
            // the state ends if it finds nothing.
            bLeader = GetActiveLeader();
            if (bLeader == null || !bLeader.Exists() || bLeader.IsDead)
            {
                FindTarget();
                if (target == null)
                {
                    Status = StringTable.CIe();
                    IsDone = true;
                }
                return;
            }
            delta = Ped.Position;
            distToLeader = delta.DistanceTo(bLeader.Position);

            // Three bands around the leader: beyond HoldRadius the ped walks in, under 2 m it
            // steps out, and in between it holds. Both moves aim 3.5 m from the leader on the side
            // where the ped already stands, ending facing the leader.
            if (distToLeader > HoldRadius)
            {
                Status = string.Format(StringTable.CIF(), distToLeader);
                Vector3 away = Ped.Position - bLeader.Position;
                away.Z = 0f;
                GTA.Math.Vector3 assaultPos;
                float tierHeading;
                GTA.Math.Vector3 forward;
                float tierSpeed;
                if (away.Length() > 0.1f)
                {
                    away.Normalize();
                }
                else
                {
                    // If position overlaps, use a random direction
                    float randomAngle = random.Next(360) * (float)Math.PI / 180;
                    // Example: a roll of 90 gives 90 degrees and the direction (0, 1, 0).
                    away = new GTA.Math.Vector3((float)Math.Cos(randomAngle), (float)Math.Sin(randomAngle), 0);
                }
                // Calculate heading toward the leader
                forward = bLeader.Position - Ped.Position;
                tierHeading = GTA.Native.Function.Call<float>(GTA.Native.Hash.GET_HEADING_FROM_VECTOR_2D, forward.X, forward.Y);
                // Position stays ~3.5m away
                assaultPos = bLeader.Position + (away * 3.5f);
                // Run speed is used only when the leader is farther than RunDistance.
                tierSpeed = (distToLeader > RunDistance) ? 2.0f : 1.0f;
                GTA.Native.Function.Call(
                    Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                    Ped.Handle,
                    assaultPos.X,
                    assaultPos.Y,
                    assaultPos.Z,
                    tierSpeed,
                    -1,
                    0.5f,
                    false,
                    tierHeading);
                // Searching pauses 5 s after a walk-in and 2.5 s after a step-back.
                nextSearchTime = Game.GameTime + 5000;
            }
            else if (distToLeader < 2f)
            {
                Status = StringTable.CIf();
                // Step back away from the leader
                GTA.Math.Vector3 away = Ped.Position - bLeader.Position;
                away.Z = 0;
                away.Normalize();
                GTA.Math.Vector3 assaultPos = bLeader.Position + (away * 3.5f);
                GTA.Math.Vector3 forward = bLeader.Position - Ped.Position;
                float tierHeading = GTA.Native.Function.Call<float>(GTA.Native.Hash.GET_HEADING_FROM_VECTOR_2D, forward.X, forward.Y);
                GTA.Native.Function.Call(
                    Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                    Ped.Handle,
                    assaultPos.X,
                    assaultPos.Y,
                    assaultPos.Z,
                    1.0f,
                    -1,
                    0.5f,
                    false,
                    tierHeading);
                nextSearchTime = Game.GameTime + 2500;
            }
            else
            {
                Status = StringTable.CIG();
                // Close enough to the leader - hold position here
                holding = true;
                idling = false;
                nextHoldSearchTime = Game.GameTime + HoldSearchIntervalMs;
                GTA.Native.Function.Call(
                    Hash.TASK_TURN_PED_TO_FACE_ENTITY,
                    Ped.Handle,
                    bLeader.Handle,
                    800);
                // The hold branch's facing check resumes after this time.
                nextFaceTime = Game.GameTime + 900;
            }
        }

        // Angle between the pusher's heading and the direction to the target
        private float GetHeadingToTarget()
        {
            // Used as an absolute error: alignment compares it with 25 and 45 degrees.
            return VectorMath.HeadingDifference(Ped.Position, Ped.Heading, target.Position);
        }

        // Starts the push animation, or a fight once the target was pushed too often
        private void StartPush()
        {
            // Clears tasks and locks the look-at onto the target. The count is raised before the
            // check, so without a preferred target the third push on the same ped starts a
            // CombatState instead of a clip, and Process then drives that fight.
            Status = StringTable.CIg();
            Ped.Task.ClearAll();
            Ped.Task.LookAt(target, -1);
            int pushCount = IncrementPushCount(target);
            if (!hasPreferredTarget && pushCount >= FightBackPushCount)
            {
                fight = new CombatState(Ped, Duration, target, config, 1, 2);
                fight.OnEnter();
                DebugUtils.Log(config, string.Format(StringTable.CIH(), Ped.Handle, target.Handle, GetPushCount(target)));
                Status = StringTable.CIh();
                return;
            }
            // The pusher speaks one of three lines, and a random push clip plays for 1500 ms.
            var phrases = new[] { StringTable.aST(), StringTable.kI(), StringTable.aSl() };
            PedSpeech.PlaySpeech(Ped, phrases[random.Next(phrases.Length)], StringTable.kF());
            string pushAnim = pushAnims[random.Next(pushAnims.Length)];
            lastPushAnim = pushAnim;
            GTA.Native.Function.Call(
                Hash.TASK_PLAY_ANIM,
                Ped.Handle,
                animDict,
                pushAnim,
                8f,
                -8f,
                1500,
                0,
                0,
                false,
                false,
                false);
        }

        // Target reaction: hit animation, bystander reactions and a possible fall
        private void PlayPushReaction()
        {
            // Runs once per push from Process. In order: report the preferred target, target
            // speech, alert nearby peds, play the reaction clip, then possibly a ragdoll.
            Status = StringTable.CII();
            string reactionAnim = GetHitDirection();

            // The callback receives the count already raised by StartPush.
            if (!preferredTargetReported && preferredTarget != null && target != null && target.Handle == preferredTarget.Handle)
            {
                preferredTargetReported = true;
                onPreferredTargetPushed?.Invoke(target, GetPushCount(target));
            }

            PedSpeech.PlaySpeech(target, StringTable.kE(), StringTable.kF());

            // A shocking event is registered at the pusher, and peds within 25 m are tasked to
            // react, except the two participants, players, ped type 28, peds blocking events and
            // persistent peds.
            int shockingEvent = PedQuery.AddShockingEvent(108, Ped, 9000);
            foreach (GTA.Ped p in World.GetNearbyPeds(Ped.Position, 25f))
            {
                int pType = Function.Call<int>(Hash.GET_PED_TYPE, p.Handle);
                if (p.Handle != Ped.Handle && p.Handle != target.Handle &&
                    !p.IsPlayer && pType != 28 && // 28: animal
                    !p.BlockPermanentEvents && !p.IsPersistent)
                {
                    GTA.Native.Function.Call(
                        Hash.TASK_SHOCKING_EVENT_REACT,
                        p.Handle,
                        shockingEvent);
                }
            }

            GTA.Native.Function.Call(
                Hash.TASK_PLAY_ANIM,
                target.Handle,
                animDict,
                reactionAnim,
                8f,
                -8f,
                1500,
                0,
                0,
                false, false, false);

            // Fall odds: 30% on a slope, 70% on flat ground, and 90% on flat ground when the first
            // push clip was used. The ragdoll lasts 800 ms on a slope and 1500 ms otherwise, with
            // 500 ms more allowed as its upper limit.
            bool onSlope = Math.Abs(Ped.Position.Z - target.Position.Z) > 0.5f;
            int fallChance = onSlope ? 30 : 70;
            if (lastPushAnim == StringTable.CIi() && !onSlope)
            {
                fallChance = 90;
            }
            int ragdollTime = onSlope ? 800 : 1500;
            if (random.Next(0, 100) < fallChance)
            {
                GTA.Math.Vector3 pushDir = target.Position - Ped.Position;
                pushDir.Normalize();
                // Script.Wait pauses this script for 250 ms, so the fall begins after the reaction
                // clip has started.
                GTA.Script.Wait(250);
                GTA.Native.Function.Call(
                    Hash.SET_PED_TO_RAGDOLL_WITH_FALL,
                    target.Handle,
                    ragdollTime,
                    ragdollTime + 500,
                    0,
                    pushDir.X, pushDir.Y, pushDir.Z,
                    1.5f,
                    0f, 0f, 0f, 0f, 0f, 0f);
                // Recovery deadline for the aftermath; without a fall, the target may answer after
                // one second.
                targetRecoverTime = Game.GameTime + ragdollTime;
                return;
            }
            targetRecoverTime = Game.GameTime + 1000;
        }

        // Picks the reaction animation for the side the push comes from
        private string GetHitDirection()
        {
            // Angle of the pusher around the target relative to the target's facing, folded into
            // 0..360 and split into four 90-degree sectors centred on 0, 90, 180 and 270. Example:
            // a pusher straight ahead gives 0 and the first clip, and a pusher directly behind
            // gives 180 and the third.
            GTA.Math.Vector3 fromTarget = Ped.Position - target.Position;
            float angle = GTA.Native.Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, fromTarget.X, fromTarget.Y) - target.Heading;
            while (angle < 0f)
            {
                angle += 360f;
            }
            while (angle > 360f)
            {
                angle -= 360f;
            }
            if (angle > 315f || angle <= 45f)
            {
                return StringTable.CIJ();
            }
            if (angle > 45f && angle <= 135f)
            {
                return StringTable.CIj();
            }
            if (angle > 135f && angle <= 225f)
            {
                return StringTable.CIK();
            }
            if (angle > 225f && angle <= 315f)
            {
                return StringTable.CIk();
            }
            return StringTable.CIJ();
        }

        /// <summary>
        /// State machines are keyed by the handle as a string; any exception from the scene context
        /// is swallowed, so returning an ally does not throw from here.
        /// </summary>
        private void RemoveSceneStateMachine(GTA.Ped ped)
        {
            if (ped == null || interaction?.SceneExecutor == null)
            {
                return;
            }
            try
            {
                string key = ped.Handle.ToString();
                SceneContext context = interaction.SceneExecutor.GetContext();
                if (context?.StateMachines != null && context.StateMachines.ContainsKey(key))
                {
                    context.StateMachines.Remove(key);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Missing peds and unknown handles read as zero.
        /// </summary>
        private static int GetPushCount(GTA.Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return 0;
            }
            if (!pushCounts.TryGetValue(ped.Handle, out int count))
            {
                return 0;
            }
            return count;
        }

        /// <summary>
        /// Returns the new count; for a missing ped it returns 0 and records nothing.
        /// </summary>
        private static int IncrementPushCount(GTA.Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return 0;
            }
            int count = GetPushCount(ped) + 1;
            pushCounts[ped.Handle] = count;
            return count;
        }

        /// <summary>
        /// Stale keys are collected first because a Dictionary cannot be modified while it is
        /// enumerated.
        /// </summary>
        private static void PrunePushCounts()
        {
            if (pushCounts.Count == 0)
            {
                return;
            }
            var stale = new List<int>();
            foreach (KeyValuePair<int, int> entry in pushCounts)
            {
                if (!Function.Call<bool>(Hash.DOES_ENTITY_EXIST, entry.Key))
                {
                    stale.Add(entry.Key);
                }
            }
            foreach (int handle in stale)
            {
                pushCounts.Remove(handle);
            }
        }

        /// <summary>
        /// Returns to the search phase: unclaims the target, clears every push and aftermath flag
        /// and deadline, and delays the next search by 500 to 1499 ms. It leaves the holding, fight
        /// and leaving-ally fields unchanged.
        /// </summary>
        private void ResetTarget()
        {
            if (target != null && target.Exists())
            {
                claimedTargets.Remove(target.Handle);
            }
            target = null;
            targetAlly = null;
            pushStarted = false;
            pushPlayed = false;
            approachIssued = false;
            aligning = false;
            reactionHandled = false;
            pushStartTime = 0;
            reactionCheckTime = 0;
            alignStartTime = 0;
            lastApproachTime = 0;
            inAftermath = false;
            allyWillLeave = false;
            targetResponded = false;
            pusherResponded = false;
            pusherResponseTime = 0;
            targetRecoverTime = 0;
            aftermathEndTime = 0;
            nextSearchTime = Game.GameTime + random.Next(500, 1500);
        }

        private bool IsUsingScenario(GTA.Ped ped)
        {
            // A missing ped reports as not in a scenario.
            if (ped == null || !ped.Exists())
            {
                return false;
            }
            return Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, ped.Handle);
        }

        /// <summary>
        /// Calm means not running or sprinting and moving at no more than 2 m/s; a missing ped is
        /// not calm.
        /// </summary>
        private bool IsCalm(GTA.Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }
            if (ped.IsRunning || ped.IsSprinting)
            {
                return false;
            }
            if (ped.Velocity.Length() > 2f)
            {
                return false;
            }
            return true;
        }

        protected virtual string PickIdleLine()
        {
            // Night is 20:00 to 05:59. The first scenario is listed twice, so it has 2 of 4
            // chances by day or at a fixed spot, and 2 of 5 at night near a leader.
            int hour = Function.Call<int>(Hash.GET_CLOCK_HOURS);
            bool isNight = hour >= 20 || hour < 6;
            var scenarios = new List<string> { StringTable.aeN(), StringTable.aeN(), StringTable.aQs(), StringTable.aQR() };
            if (isNight && !holdPosition.HasValue)
            {
                scenarios.Add(StringTable.CIn());
            }
            return scenarios[random.Next(scenarios.Count)];
        }

        private string PickNextIdleScenario()
        {
            // Draws up to three more times to avoid repeating the last scenario; after that a
            // repeat is accepted.
            string scenario = PickIdleLine();
            for (int attempt = 0; attempt < 3 && scenario == lastIdleScenario; attempt++)
            {
                scenario = PickIdleLine();
            }
            lastIdleScenario = scenario;
            return scenario;
        }

        private void FindTarget()
        {
            // Search order: the preferred target, then eligible side-B allies, then the nearest
            // eligible bystander within SearchRadius. Each pick claims the handle and increments
            // targetCount. When nothing is picked, target keeps its previous value and the reason
            // is logged.
            if (interaction == null)
            {
                return;
            }
            // Stale claims and push counts are pruned before any check reads them.
            claimedTargets.RemoveWhere(handle => !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle));
            PrunePushCounts();
            if (preferredTarget != null && preferredTarget.Exists() && !preferredTarget.IsDead && IsEligiblePed(preferredTarget) && !claimedTargets.Contains(preferredTarget.Handle) && GetPushCount(preferredTarget) < MaxPushesPerTarget)
            {
                target = preferredTarget;
                targetAlly = null;
                claimedTargets.Add(target.Handle);
                targetCount++;
                Status = string.Format(StringTable.CIO(), targetCount);
                return;
            }

            // Allies must be alive, eligible, within SearchRadius, upright, not fleeing, calm, out
            // of scenarios, unclaimed and under MaxPushesPerTarget; the list is sorted nearest
            // first.
            List<Ally> candidates = GetCandidateAllies()
                .Where(ally => ally.Ped != null && ally.Ped.Exists() && !ally.Ped.IsDead)
                .Where(IsEligibleAlly)
                .Where(IsAllyInRange)
                .Where(ally => !ally.Ped.IsRagdoll && !ally.Ped.IsFleeing)
                .Where(IsAllyCalm)
                .Where(IsAllyNotInScenario)
                .Where(ally => !claimedTargets.Contains(ally.Ped.Handle))
                .Where(ally => GetPushCount(ally.Ped) < MaxPushesPerTarget)
                .OrderBy(GetAllyDistance)
                .ToList();
            if (candidates.Count > 0)
            {
                // 80% of picks take the nearest ally, and the rest take a uniformly random
                // candidate, which may also be the nearest.
                targetAlly = random.Next(100) < 80 ? candidates[0] : candidates[random.Next(candidates.Count)];
                target = targetAlly.Ped;
                claimedTargets.Add(target.Handle);
                targetCount++;
                Status = string.Format(StringTable.CIo(), targetCount, target.Position.DistanceTo(Ped.Position));
                return;
            }

            // Bystanders exclude this ped, the current leader, both interaction leaders and every
            // ally on either side.
            GTA.Ped leader = GetLeader();
            int leaderHandle = leader != null && leader.Exists() ? leader.Handle : -1;
            var excluded = new HashSet<int> { Ped.Handle };
            if (leaderHandle > 0)
            {
                excluded.Add(leaderHandle);
            }
            if (interaction.LeaderA != null && interaction.LeaderA.Exists())
            {
                excluded.Add(interaction.LeaderA.Handle);
            }
            if (interaction.LeaderB != null && interaction.LeaderB.Exists())
            {
                excluded.Add(interaction.LeaderB.Handle);
            }
            foreach (Ally ally in interaction.AlliesA)
            {
                if (ally.Ped != null && ally.Ped.Exists())
                {
                    excluded.Add(ally.Ped.Handle);
                }
            }
            foreach (Ally ally in interaction.AlliesB)
            {
                if (ally.Ped != null && ally.Ped.Exists())
                {
                    excluded.Add(ally.Ped.Handle);
                }
            }

            GTA.Ped[] nearby = World.GetNearbyPeds(Ped.Position, SearchRadius);
            GTA.Ped nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (GTA.Ped candidate in nearby)
            {
                if (candidate == null || !candidate.Exists() || candidate.IsDead || !IsEligiblePed(candidate) || candidate.IsPlayer || candidate.IsInVehicle() || excluded.Contains(candidate.Handle) || claimedTargets.Contains(candidate.Handle) || GetPushCount(candidate) >= MaxPushesPerTarget)
                {
                    continue;
                }
                int pedType = Function.Call<int>(Hash.GET_PED_TYPE, candidate.Handle);
                // Skip cops (6), medics (20) and firemen (21)
                if (pedType == 6 || pedType == 20 || pedType == 21)
                {
                    continue;
                }
                // Gang members and peds that are ragdolling, fleeing, moving fast or in a scenario
                // are skipped too.
                if (WitnessDetector.IsGangMember(candidate, config) || candidate.IsRagdoll || candidate.IsFleeing || !IsCalm(candidate) || IsUsingScenario(candidate))
                {
                    continue;
                }
                float distance = candidate.Position.DistanceTo(Ped.Position);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = candidate;
                }
            }
            if (nearest == null)
            {
                LogWhyNoTarget();
                return;
            }
            targetAlly = null;
            target = nearest;
            claimedTargets.Add(target.Handle);
            targetCount++;
            Status = string.Format(StringTable.CIP(), targetCount, nearestDistance);
        }

        private void LogWhyNoTarget()
        {
            // Runs only with logging enabled. It takes the nearest live candidate ally and reports
            // the first check it fails, in roughly the order FindTarget filters, with a generic
            // reason when none applies.
            if (config == null || !config.EnableLogs || interaction == null)
            {
                return;
            }
            Ally closest = GetCandidateAllies()
                .Where(ally => ally?.Ped != null && ally.Ped.Exists() && !ally.Ped.IsDead)
                .OrderBy(GetAllyDistanceForLog)
                .FirstOrDefault();
            if (closest == null)
            {
                return;
            }
            GTA.Ped ped = closest.Ped;
            float distance = ped.Position.DistanceTo(Ped.Position);
            string reason = distance >= SearchRadius ? string.Format(StringTable.CIs(), distance)
                : !IsEligiblePed(ped) ? StringTable.CIS()
                : ped.IsRagdoll ? StringTable.CIr()
                : Function.Call<bool>(Hash.IS_PED_GETTING_UP, ped.Handle) ? StringTable.CIR()
                : ped.IsFleeing ? StringTable.CIq()
                : !IsCalm(ped) ? string.Format(StringTable.CIQ(), ped.Velocity.Length())
                : IsUsingScenario(ped) ? StringTable.BeD()
                : claimedTargets.Contains(ped.Handle) ? StringTable.CIp()
                : StringTable.Jl();
            DebugUtils.Log(config, string.Format(StringTable.CIT(), Ped.Handle, ped.Handle, distance, reason));
        }

        protected virtual IEnumerable<Ally> GetCandidateAllies()
        {
            // Only side-B allies are candidates; excludeAllies, a missing interaction or a missing
            // list each give an empty sequence.
            if (excludeAllies)
            {
                return Enumerable.Empty<Ally>();
            }
            IEnumerable<Ally> allies = interaction?.AlliesB;
            return allies ?? Enumerable.Empty<Ally>();
        }

        protected virtual GTA.Ped GetLeader()
        {
            // Fallback peds follow the nearest living side-B ped, leader or ally, and use
            // fallbackLeader only when none is found; other instances follow LeaderB.
            if (IsFallbackPed)
            {
                return FindNearestOpponent() ?? fallbackLeader;
            }
            return interaction?.LeaderB;
        }

        private GTA.Ped FindNearestOpponent()
        {
            if (interaction == null)
            {
                return null;
            }
            GTA.Ped bestPed = null;
            float bestDistance = float.MaxValue;

            // Local function that updates the captured best distance and ped; null, missing or
            // dead entries are skipped.
            void Consider(GTA.Ped candidate)
            {
                if (candidate == null || !candidate.Exists() || candidate.IsDead)
                {
                    return;
                }
                float dist = candidate.Position.DistanceTo(Ped.Position);
                if (dist < bestDistance)
                {
                    bestDistance = dist;
                    bestPed = candidate;
                }
            }

            Consider(interaction.LeaderB);
            if (interaction.AlliesB != null)
            {
                foreach (Ally ally in interaction.AlliesB)
                {
                    Consider(ally != null ? ally.Ped : null);
                }
            }
            return bestPed;
        }

        protected virtual GTA.Ped GetSecondaryLeader()
        {
            return interaction?.LeaderA;
        }

        protected GTA.Ped GetActiveLeader()
        {
            // Returns the primary leader if alive, otherwise the secondary if alive, otherwise the
            // primary as it is, which may be null or dead, so callers check it again.
            GTA.Ped leader = GetLeader();
            if (leader != null && leader.Exists() && !leader.IsDead)
            {
                return leader;
            }
            GTA.Ped secondary = GetSecondaryLeader();
            if (secondary != null && secondary.Exists() && !secondary.IsDead)
            {
                return secondary;
            }
            return leader;
        }

        protected virtual bool IsEligiblePed(GTA.Ped ped)
        {
            // Rejects dead or missing peds, restrained or cuffed peds, and any ped
            // PedStateRegistry reports a state for, logging that state's name.
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return false;
            }
            if (HandcuffService.IsRestrained(ped) || Function.Call<bool>(Hash.IS_PED_CUFFED, ped.Handle))
            {
                return false;
            }
            if (PedStateRegistry.TryGetStateName(ped, out string stateName, null))
            {
                DebugUtils.LogState(config, StringTable.CIt() + stateName, StringTable.CIU() + stateName + StringTable.CIu());
                return false;
            }
            return true;
        }

        private bool IsEligibleAlly(Ally ally)
        {
            // Wrappers that let FindTarget's ally filters and ordering be written as method
            // groups.
            return IsEligiblePed(ally.Ped);
        }

        private bool IsAllyInRange(Ally ally)
        {
            return ally.Ped.Position.DistanceTo(Ped.Position) < SearchRadius;
        }

        private bool IsAllyCalm(Ally ally)
        {
            return IsCalm(ally.Ped);
        }

        private bool IsAllyNotInScenario(Ally ally)
        {
            return !IsUsingScenario(ally.Ped);
        }

        private float GetAllyDistance(Ally ally)
        {
            return ally.Ped.Position.DistanceTo(Ped.Position);
        }

        private float GetAllyDistanceForLog(Ally ally)
        {
            // Same distance as GetAllyDistance, used for the ordering in LogWhyNoTarget.
            return ally.Ped.Position.DistanceTo(Ped.Position);
        }
    }
}
