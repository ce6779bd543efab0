/*
 * Waits a random delay, engages the actor with the target through a native task, then watches for
 * one of two conditions that hand control to a caller-supplied handler. OnEnter picks the delay
 * from tuning values clamped to 1000..2000 ms and has the target speak. Before engagement, Process
 * counts down; afterwards it tries the handler when targetAggressive or chainBeyondMinNav holds. A
 * true result ends the state, and a false one retries after 500 ms. The state also ends when the
 * peds are more than 10 units apart, or when config flag WatchedConfigFlag is off after being seen
 * or after a 1500 ms grace.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace Interactions2
{
    internal sealed class PedWaitForTriggerState : StateBase
    {
        /// <summary>
        /// One Random is shared by every instance.
        /// </summary>
        private static readonly Random Rng = new Random();

        private const int WatchedConfigFlag = 183;
        private const int MinEngageMs = 1500;

        private const float MaxDistance = 10f;
        private const ulong EngageTaskHash = 1860469957888209150UL;

        private readonly Ped target;
        private readonly Func<Ped, Ped, bool> handler;
        private readonly Config config;

        private bool handlerExecuted;
        /// <summary>
        /// Game time before which the handler is not retried after it returns false.
        /// </summary>
        private int handlerCooldownUntil;
        private bool flagObserved;
        /// <summary>
        /// Time the flag was first seen. chainBeyondMinNav measures the tuned hold from here.
        /// </summary>
        private int flagObservedAt;
        private int waitMs;
        private int waitUntil;
        private int engagedAt;
        private bool engaged;

        public override string DisplayName
        {
            get { return StringTable.StateApproachingPed(); }
        }

        public override Color DebugColor
        {
            get { return Color.OrangeRed; }
        }
        public PedWaitForTriggerState(Ped actor, Ped targetPed, Func<Ped, Ped, bool> approachHandler, Config config = null)
            : base(actor, int.MaxValue)
        {
            target = targetPed;
            handler = approachHandler;
            this.config = config;
        }

        public override void OnEnter()
        {
            if (!BothAlive())
            {
                IsDone = true;
                return;
            }

            int navMin = ClampWait(StateTuning.GetInt(StringTable.StateTuningKeyNavMin()));
            int navMax = ClampWait(StateTuning.GetInt(StringTable.StateTuningKeyNavMax()));
            // A tuned maximum below the minimum collapses to it. Min 1800 and max 1200 give a
            // fixed 1800 ms wait.
            if (navMax < navMin)
            {
                navMax = navMin;
            }

            // Random.Next excludes its upper bound, so the +1 makes navMax reachable.
            waitMs = Rng.Next(navMin, navMax + 1);
            waitUntil = Game.GameTime + waitMs;

            // The speech is played on the target, not on the actor.
            PedSpeech.PlaySpeech(target, StringTable.AlertTriggered13(), StringTable.SpeechParams());
            Status = string.Format(StringTable.CachedText12466(), waitMs);

            DebugUtils.Log(config,
                string.Format(StringTable.CachedText12467(), target.Handle, Ped.Handle) + string.Format(StringTable.CachedText12468(), waitMs, navMin, navMax));
        }

        public override void Process()
        {
            if (!BothAlive())
            {
                IsDone = true;
                return;
            }

            if (!engaged)
            {
                if (Game.GameTime < waitUntil)
                {
                    Status = string.Format(StringTable.CachedText12469(), waitUntil - Game.GameTime);
                    return;
                }

                // The engaged flag below makes this call happen only once.
                Function.Call((Hash)EngageTaskHash, Ped.Handle, target.Handle);
                engaged = true;
                engagedAt = Game.GameTime;
                Status = StringTable.CachedText12470();

                DebugUtils.Log(config,
                    string.Format(StringTable.CachedText12471(), target.Handle, Ped.Handle) + string.Format(StringTable.CachedText12472(), waitMs));

                return;
            }

            int elapsed = Game.GameTime - engagedAt;
            // Reads false for the first 500 ms after engagement; short-circuiting skips the native
            // call then.
            bool targetAggressive = elapsed >= 500 && Function.Call<bool>((Hash)5140692576702410007UL, Ped.Handle, 7);
            // True once the flag has been held at least the tuned MinNavHold ms since it was first
            // seen. The tuning value is read every tick.
            bool chainBeyondMinNav = flagObserved && !(Game.GameTime - flagObservedAt < StateTuning.GetInt(StringTable.StateTuningKeyMinNavHold()));

            if ((targetAggressive || chainBeyondMinNav) && !handlerExecuted && Game.GameTime >= handlerCooldownUntil)
            {
                Status = targetAggressive ? StringTable.CachedText12474() : StringTable.CachedText12473();

                // A null handler yields null, which is not equal to true, so it is treated as a
                // failure and retried every 500 ms.
                if (handler?.Invoke(base.Ped, target) == true)
                {
                    handlerExecuted = true;
                    IsDone = true;
                    return;
                }

                handlerCooldownUntil = Game.GameTime + 500;
                Status = StringTable.CachedText12475();

                DebugUtils.LogState(config, string.Format(StringTable.CachedText12476(), base.Ped.Handle),
                    string.Format(StringTable.CachedText12477(), base.Ped.Handle) + string.Format(StringTable.CachedText12478(), targetAggressive, chainBeyondMinNav));
            }

            // Full 3D distance, compared against MaxDistance.
            float dist = ((Entity)Ped).Position.DistanceTo(((Entity)target).Position);

            // Failsafe: abort if we run unreasonably far away
            if (dist > MaxDistance)
            {
                Status = string.Format(StringTable.CachedText12479(), dist);

                DebugUtils.Log(config,
                    string.Format(StringTable.CachedText12480(), Ped.Handle) +
                    string.Format(StringTable.CachedText12481(), handlerExecuted, flagObserved, targetAggressive));

                IsDone = true;
                return;
            }

            // Logs the waiting state every tick in which neither trigger holds.
            if (!handlerExecuted && !targetAggressive && !chainBeyondMinNav)
            {
                DebugUtils.LogState(config, string.Format(StringTable.CachedText12482(), base.Ped.Handle),
                    string.Format(StringTable.CachedText12483(), base.Ped.Handle) +
                    string.Format(StringTable.CachedText12484(), targetAggressive, flagObserved) +
                    string.Format(StringTable.CachedText12485(), StateTuning.GetInt(StringTable.StateTuningKeyMinNavHold())));
            }

            // While the flag is set, the state keeps running and records only the first time it
            // was seen.
            if (Function.Call<bool>(Hash.GET_PED_CONFIG_FLAG, Ped.Handle, WatchedConfigFlag, true))
            {
                if (!this.flagObserved)
                {
                    this.flagObserved = true;
                    flagObservedAt = Game.GameTime;
                }

                Status = string.Format(StringTable.CachedText12486(), dist);
                return;
            }
            else
            {
                // Before the flag is ever seen, engagement gets MinEngageMs (1500 ms) for it to
                // appear. After that, or once a seen flag clears, the state ends.
                if (!this.flagObserved && elapsed < MinEngageMs)
                {
                    Status = StringTable.CachedText12487();
                    return;
                }

                Status = this.flagObserved ? StringTable.CachedText12489() : StringTable.CachedText12488();

                DebugUtils.Log(config,
                    string.Format(StringTable.CachedText12490(), base.Ped.Handle, Status) +
                    string.Format(StringTable.CachedText12491(), flagObserved, elapsed, dist));
                IsDone = true;
            }
        }

        // Light helper to verify both peds still exist
        private bool BothAlive()
        {
            return Ped != null && Ped.Exists()
                               && !Ped.IsDead
                               && target != null && target.Exists()
                               && !target.IsDead;
        }
        private static int ClampWait(int ms)
        {
            // Clamps to 1000..2000 ms, so 500 becomes 1000 and 3000 becomes 2000.
            return Math.Max(1000, Math.Min(2000, ms));
        }
    }
}
