/*
 * Holds per-variant dive tuning and runs a police state that moves a bystander away from a point.
 * DiveProfile seeds its targets and limits from its constructor arguments, and LoadTuning can
 * overwrite the tunable fields from StateTuning for a variant; Clone copies every field.
 * CopMoveBystanderState is ticked through Process, which checks that both peds are alive and the
 * target is inside the watch range, then steps a phase machine that goes Approach, then Engage,
 * then Monitor. It ends through Finish, which sets IsDone; the IsSucceeded and IsAbandoned flags
 * tell callers how it ended.
 */
using System;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Native;
using GTA.Math;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace Animations
{
    internal sealed class DiveProfile
    {
        public readonly string FirstPart;
        public readonly string SecondPart;
        public readonly string ThirdPart;
        public readonly string FourthPart;
        public readonly float BaseLow;
        public readonly float BaseHigh;
        public readonly float ResolvedLow;
        public readonly float ResolvedHigh;
        public float LowTarget;
        public float HighTarget;
        public float LowLimit;
        public float HighLimit;
        public bool AllowDive;
        public bool AllowSurface;
        public float Drag;
        public float Inertia;
        public float MaxSpeed;
        public float MaxAcceleration;
        public bool AllowRoll;
        public int Revision;

        /// <summary>
        /// Base values seed the targets, and resolved values (defaulting to base) seed the limits;
        /// e.g. baseLow 1 with resolvedLow 0.5 gives LowTarget 1 but LowLimit 0.5, while omitting
        /// resolvedLow gives both 1.
        /// </summary>
        public DiveProfile(
            string firstPart,
            string secondPart,
            string thirdPart,
            string fourthPart,
            float baseLow,
            float baseHigh,
            float? resolvedLow = null,
            float? resolvedHigh = null)
        {
            FirstPart = firstPart;
            SecondPart = secondPart;
            ThirdPart = thirdPart;
            FourthPart = fourthPart;
            BaseLow = baseLow;
            BaseHigh = baseHigh;
            LowTarget = baseLow;
            HighTarget = baseHigh;
            ResolvedLow = resolvedLow ?? baseLow;
            ResolvedHigh = resolvedHigh ?? baseHigh;
            LowLimit = ResolvedLow;
            HighLimit = ResolvedHigh;
            AllowDive = true;
            AllowSurface = true;
            Inertia = 0f;
            Drag = 0.45f;
            MaxSpeed = 2f;
            MaxAcceleration = 1.95f;
            AllowRoll = true;
            Revision = 1;
        }

        public string BuildKey
        {
            // C# concatenation turns a null part into an empty string, so parts "a", null, "c",
            // "d" give "a//c/d".
            get { return FirstPart + "/" + SecondPart + "/" + ThirdPart + "/" + FourthPart; }
        }

        /// <summary>
        /// Overwrites only the mutable tuning fields; the part strings, base and resolved values
        /// and Revision are left as constructed.
        /// </summary>
        public void LoadTuning(int variant)
        {
            // Boolean flags are stored as floats and count as true at 0.5 or more.
            AllowDive = StateTuning.Get(StateTuning.DiveVariantKey(variant, StringTable.DiveAllowDiveKey())) >= 0.5f;
            LowTarget = StateTuning.Get(StateTuning.DiveVariantKey(variant, StringTable.DiveLowTargetKey()));
            HighTarget = StateTuning.Get(StateTuning.DiveVariantKey(variant, StringTable.DiveHighTargetKey()));
            float low = StateTuning.Get(StateTuning.DiveVariantKey(variant, StringTable.DiveLowLimitKey()));
            float high = StateTuning.Get(StateTuning.DiveVariantKey(variant, StringTable.DiveHighLimitKey()));
            // Limits fall back to the targets unless at least one read limit is above 0.001; e.g.
            // low 0, high 0 copies LowTarget/HighTarget, while low 0, high 2 gives LowLimit 0 and
            // HighLimit 2.
            LowLimit = low > 0.001f || high > 0.001f ? low : LowTarget;
            HighLimit = low > 0.001f || high > 0.001f ? high : HighTarget;
            AllowSurface = StateTuning.Get(StateTuning.DiveVariantKey(variant, StringTable.DiveAllowSurfaceKey())) >= 0.5f;
            // Inertia and Drag are clamped to 0..1, while MaxSpeed and MaxAcceleration are only
            // floored at 0 and have no upper bound.
            Inertia = Clamp01(StateTuning.Get(StateTuning.DiveVariantKey(variant, StringTable.DiveInertiaKey())));
            Drag = Clamp01(StateTuning.Get(StateTuning.DiveVariantKey(variant, StringTable.DiveDragKey())));
            MaxSpeed = Math.Max(0f, StateTuning.Get(StateTuning.DiveVariantKey(variant, StringTable.DiveMaxSpeedKey())));
            MaxAcceleration = Math.Max(0f, StateTuning.Get(StateTuning.DiveVariantKey(variant, StringTable.DiveMaxAccelerationKey())));
            AllowRoll = StateTuning.Get(StateTuning.DiveVariantKey(variant, StringTable.DiveAllowRollKey())) >= 0.5f;
        }

        /// <summary>
        /// The constructor resets the mutable fields to defaults, so each one is copied back
        /// afterwards; without that the copy would lose any loaded tuning.
        /// </summary>
        public DiveProfile Clone()
        {
            DiveProfile profile = new DiveProfile(FirstPart, SecondPart, ThirdPart, FourthPart, BaseLow, BaseHigh, ResolvedLow, ResolvedHigh);
            profile.LowTarget = LowTarget;
            profile.HighTarget = HighTarget;
            profile.LowLimit = LowLimit;
            profile.HighLimit = HighLimit;
            profile.AllowDive = AllowDive;
            profile.AllowSurface = AllowSurface;
            profile.Inertia = Inertia;
            profile.Drag = Drag;
            profile.MaxSpeed = MaxSpeed;
            profile.MaxAcceleration = MaxAcceleration;
            profile.AllowRoll = AllowRoll;
            profile.Revision = Revision;
            return profile;
        }

        /// <summary>
        /// A NaN input fails both comparisons and is returned unchanged.
        /// </summary>
        private static float Clamp01(float value)
        {
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }
    }
}

namespace AmbulanceStates
{
    [StateAction("COP_CONTROL_CURIOUS")]
    [EditorInfo("Cop Move Bystander On", "Police")]
    internal sealed class CopMoveBystanderState : StateBase
    {
        private enum PursuitPhase { Approach, Engage, Monitor }

        /// <summary>
        /// The cop switches from approaching to aiming at 6 units or closer, and task calls are
        /// reissued at most every 1500 ms.
        /// </summary>
        private const float CloseDistance = 6.0f;
        private const int RetaskIntervalMs = 1500;
        private const int AimTaskIndex = 4;

        private readonly Ped target;          // bystander (target object)
        private readonly Config config;
        private readonly string speechLine;   // optional voice line
        private readonly float watchRange;
        private readonly float approachDone;
        private readonly Vector3 controlPoint;      // controlled position (target coords)
        /// <summary>
        /// Starts in Approach, the enum's first member, and nextTaskTime 0 makes the first tick
        /// issue a task at once.
        /// </summary>
        private PursuitPhase phase;
        private int nextTaskTime;                    // next call time
        private bool spoke;
        private bool aiming;                    // aim task seen active
        private bool fleeIssued;                    // flee order issued once
        private bool monitorStarted;

        // --- Needed properties for external checks ---
        public override string DisplayName => StringTable.CopMoveBystanderName();
        public override Color DebugColor => Color.Gold;
        public Ped GetBystander => target;
        public bool IsSucceeded { get; private set; }
        public bool IsAbandoned { get; private set; }

        public CopMoveBystanderState(Ped ped, int priority, Ped target, Vector3 controlPoint, Config cfg, string speechLine = null, float watchRange = 12.0f, float approachDone = 4.0f)
            : base(ped, priority)
        {
            this.target = target;
            this.controlPoint = controlPoint;
            config = cfg;
            this.speechLine = speechLine;
            this.watchRange = watchRange;
            // The approach-done radius is kept within [1, watchRange]; e.g. watchRange 12 with 20
            // gives 12, with 0.5 gives 1, and a watchRange below 1 still yields 1.
            this.approachDone = Math.Max(1.0f, Math.Min(watchRange, approachDone));
        }

        public override bool CheckCompletion() => IsDone;

        public override void OnEnter()
        {
            Status = StringTable.CopMoveBystanderStarting();
            DebugUtils.Log(config, $"CopMoveBystanderState: ped={Ped?.Handle ?? 0}, target={target?.Handle ?? 0}" + $" started\n  WatchRange={watchRange:F1} ApproachDone={approachDone:F1}");
        }

        public override void Process()
        {
            // Finish only marks the state done, so each failure path returns to skip the phase
            // step for this tick; a lost target or incapacitated cop ends with both result flags
            // false.
            if (target == null || !target.Exists() || target.IsDead) { Finish("Target lost"); return; }
            if (Ped == null || !Ped.Exists() || Ped.IsDead) { Finish("I am incapacitated"); return; }
            // Checked on every tick before the phase step. Leaving the area after the flee order
            // ends the state as succeeded; otherwise it ends as abandoned in any phase.
            if (target.Position.DistanceTo(controlPoint) > watchRange)
            {
                if (fleeIssued) { IsSucceeded = true; Finish("Target left the control area after the order"); return; }
                IsAbandoned = true; Finish("Target moved away from the control area -> Stop"); return;
            }
            switch (phase)
            {
                case PursuitPhase.Approach: ProcessApproach(); break;
                case PursuitPhase.Engage: ProcessEngage(); break;
                case PursuitPhase.Monitor: ProcessMonitor(); break;
            }
        }
        /// <summary>
        /// Reissues the go-to task on the retask interval until within CloseDistance, then moves to
        /// Engage and zeroes nextTaskTime so the aim task is issued on the very next tick.
        /// </summary>
        private void ProcessApproach()
        {
            float distance = Ped.Position.DistanceTo(target.Position);
            if (distance <= CloseDistance)
            {
                phase = PursuitPhase.Engage;
                nextTaskTime = 0;
                return;
            }
            if (Game.GameTime >= nextTaskTime)
            {
                // E.g. GameTime 10000 schedules the next go-to at 11500.
                nextTaskTime = Game.GameTime + RetaskIntervalMs;
                Function.Call(Hash.TASK_GO_TO_ENTITY, Ped.Handle, target.Handle, -1, 5.0f, 2.0f, 1073741824, 0x0);
            }
            Status = $"Cop: Locating bribe target... (Distance: {distance:F1})";
        }
        private void ProcessEngage()
        {
            if (Game.GameTime >= nextTaskTime)
            {
                nextTaskTime = Game.GameTime + RetaskIntervalMs;
                Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, Ped.Handle, target.Handle, -1, false);
            }
            // The flag is latched with OR, so once the aim task has been seen active, later ticks
            // continue even if it stops reporting active.
            aiming |= Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, Ped.Handle, AimTaskIndex);
            if (!aiming) { Status = StringTable.CopMoveBystanderAiming(); return; }
            // The spoke guard runs this block once; the log entry is written even when no speech
            // line was given.
            if (!spoke)
            {
                spoke = true;
                if (!string.IsNullOrEmpty(speechLine)) // speak only if a line was provided
                    PedSpeech.PlaySpeech(Ped, speechLine, StringTable.DefaultSpeechParam());
                DebugUtils.Log(config, $"Cop {Ped.Handle} spoke to ped {target.Handle}" + StringTable.CopMoveBystanderSpokeSuffix());
            }
            // A player target is never told to flee: the state stays in Engage, re-aiming every
            // interval, until the player stands within approachDone of controlPoint; e.g.
            // approachDone 4 and the player 3.5 away ends it as succeeded.
            if (target.IsPlayer)
            {
                if (target.Position.DistanceTo(controlPoint) <= approachDone) { IsSucceeded = true; Finish(StringTable.CopMoveBystanderTargetInPlace()); return; }
                Status = StringTable.CopMoveBystanderWaitingForPlayer(); return;
            }
            // A non-player target gets the flee order once, and the phase moves to Monitor on the
            // same tick.
            if (!fleeIssued)
            {
                fleeIssued = true;
                // The flee radius scales with the watch area, e.g. watchRange 12 gives 30, so a
                // fleeing ped ends up well beyond watchRange, where Process ends the state as
                // succeeded.
                Function.Call(Hash.TASK_SMART_FLEE_COORD, target.Handle, controlPoint.X, controlPoint.Y, controlPoint.Z, watchRange * 2.5f, -1, 0, 0);
            }
            phase = PursuitPhase.Monitor;
            Status = StringTable.CopMoveBystanderTargetLeaving();
        }
        /// <summary>
        /// On the first tick where the target is neither running the checked task nor fleeing, it
        /// only sets monitorStarted; a later such tick ends it as succeeded. If the target had been
        /// fleeing first, monitorStarted is already true, so the first non-fleeing tick finishes.
        /// Leaving the watch range, checked earlier in Process, also ends it as succeeded.
        /// </summary>
        private void ProcessMonitor()
        {
            float distance = target.Position.DistanceTo(controlPoint);
            int taskStatus = Function.Call<int>(Hash.GET_SCRIPT_TASK_STATUS, target.Handle, 3921896917u);

            // While the flee task is pending or running, or the target is fleeing, keep waiting
            if (taskStatus == 0 || taskStatus == 1 || taskStatus == 2 || Function.Call<bool>(Hash.IS_PED_FLEEING, target.Handle))
            {
                monitorStarted = true;
                Status = $"Target ignored or walked off (Distance: {distance:F1})";
                return;
            }

            if (!monitorStarted)
            {
                monitorStarted = true;
                Status = $"Target approaching... (Distance: {distance:F1})";
                return;
            }

            IsSucceeded = true;
            // The finish message includes the last task status read, which is useful in the debug
            // log.
            Finish($"Guard recognized player presence. (Bribe: {taskStatus})");
        }
        /// <summary>
        /// Callers set IsSucceeded or IsAbandoned before calling, so the log line records the final
        /// outcome flags alongside the reason.
        /// </summary>
        private void Finish(string result)
        {
            DebugUtils.Log(config, $"CopMoveBystanderState: ped={Ped?.Handle ?? 0}, target={target?.Handle ?? 0}" + $" finished, result={result}, stop={IsAbandoned}, compliant={IsSucceeded}");
            IsDone = true;
        }
    }
}
