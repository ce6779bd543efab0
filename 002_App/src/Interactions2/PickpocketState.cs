/*
 * Drives one ped through a demand on a target ped, with Process picking the handler for the
 * current phase on each tick. BeginDemand asks RacketDemand for permission and opens a prompt
 * whose three callbacks (offer, refusal, surrender) move the state on; if no answer comes within
 * the wait window, the ped switches to a forced grab. An offer or a forced grab runs the shared
 * clip sequence in ProcessTaking, which charges a player target at most once and then ends the
 * state. Refusal or a failed demand hands control to a nested ThreatResponseState, and surrender
 * to a nested WatchState, each ticked from here until it reports done.
 */
namespace Interactions2
{
    internal class PickpocketState : InteractV.Runtime.StateBase
    {
        private const string GrabAnimDict = "anim@scripted@player@freemode@gen_grab@male@";
        private const string GrabIntroClip = "med_multi";
        private const string GrabClip = "grab";
        private const string ExitClip = "exit";
        private const int ResponseTimeoutMs = 5000;
        private const int AnimLoadTimeoutMs = 1500;
        private const int ClipStallTimeoutMs = 3000;
        private const int MinStolenAmount = 40;
        private const int MaxStolenAmount = 180;
        private readonly GTA.Ped target;
        private readonly InteractV.Configuration.Config config;
        private readonly InteractAI.Models.ActorAction action;
        private readonly string context;
        private readonly System.Random random = new System.Random();
        /// <summary>
        /// Starts at Begin, the enum's default value, so the first Process call runs BeginDemand.
        /// </summary>
        private PickpocketPhase phase;
        /// <summary>
        /// Game time when the current phase began; AwaitResponse measures its timeout from this
        /// value.
        /// </summary>
        private int phaseStartTime;
        /// <summary>
        /// Incremented on each permitted demand and passed to the prompt as its count.
        /// </summary>
        private int demandCount;
        /// <summary>
        /// Set by the first prompt callback so that any later or repeated callback is ignored and
        /// AwaitResponse stops timing.
        /// </summary>
        private bool responseReceived;
        /// <summary>
        /// Sum taken in the current take, either the amount offered by the target or a random roll
        /// for a forced grab.
        /// </summary>
        private int amount;
        private bool animStarted;
        /// <summary>
        /// Guards TakeMoney so the wallet is charged at most once per take, whichever of the three
        /// paths in ProcessTaking reaches it first.
        /// </summary>
        private bool moneyTaken;
        /// <summary>
        /// Name of the clip now playing in the take sequence; the starting value is the same one
        /// BeginTaking resets it to and ProcessTaking treats as the first step.
        /// </summary>
        private string currentClip = Localization.StringTable.CachedText12496();

        private enum PickpocketPhase : int
        {
            Begin,
            Waiting,
            Pursuing,
            Fleeing,
            Fallback,
            Cooperating
        }

        /// <summary>
        /// -1 means no failed dictionary check is being timed; ProcessTaking sets it on the first
        /// false result and resets it to -1 once the check passes.
        /// </summary>
        private int animLoadStartTime = -1;
        /// <summary>
        /// Set by PlayGrabClip; ProcessTaking uses it to give up on a clip whose progress stays
        /// under 0.9 for more than ClipStallTimeoutMs.
        /// </summary>
        private int clipStartTime;
        /// <summary>
        /// Nested state created by StartFallback; it is non-null only once the Fallback phase has
        /// been entered.
        /// </summary>
        private ThreatResponseState threatState;

        /// <summary>
        /// Nested state created by StartCooperating and ticked by ProcessCooperating.
        /// </summary>
        private WatchState watchState;
        public override string DisplayName
        {
            get
            { 
                // Only Cooperating and Fallback get labels of their own; the fallback label
                // appends the nested threat state's name, or an unknown-state text if it does not
                // exist yet.
                switch(phase)
                {
                    case PickpocketPhase.Cooperating:
                        return Localization.StringTable.CachedText12494();
                    case PickpocketPhase.Fallback:
                        return Localization.StringTable.CachedText12495() + (threatState?.DisplayName ?? Localization.StringTable.UnknownStateText());
                    default:
                        return Localization.StringTable.DefaultActionText();
                }
            }
        }

        public override System.Drawing.Color DebugColor
        {
            get
            {
                return System.Drawing.Color.DarkOrange;
            }
        }

        /// <summary>
        /// A null action is replaced by a default action, so StartFallback always has a non-null action
        /// to pass on.
        /// </summary>
        public PickpocketState(GTA.Ped ped, int duration, GTA.Ped target, InteractAI.Models.ActorAction action, string context, InteractV.Configuration.Config config)
            : base(ped, duration)
        {
            this.target = target;
            this.action = action ?? new InteractAI.Models.ActorAction 
            {
                Type = Localization.StringTable.DefaultActionText()
            };
            this.context = context;
            this.config = config;
        }

        public override void OnEnter()
        {
            GTA.Native.Function.Call(
                unchecked((GTA.Native.Hash)(-3189321952077349130L)),
                (GTA.Native.InputArgument)Localization.StringTable.GrabAnimDictText()
            );

            Ped.Task.ClearAll();

            GTA.Native.Function.Call(
                (GTA.Native.Hash)6544360553900626860L,
                (GTA.Native.InputArgument)((GTA.PoolObject)Ped).Handle,
                (GTA.Native.InputArgument)((GTA.PoolObject)target).Handle,
                (GTA.Native.InputArgument)800
            );

            global::Support.PedSpeech.SpeakBank(Ped, config , Localization.StringTable.DemandSpeechText());

            // BeginDemand sets this timestamp again, so the wait window counts from the demand,
            // not from entry.
            phaseStartTime = GTA.Game.GameTime;
            Status = Localization.StringTable.CachedText12497();
        }

        public override void Process()
        {
            // A missing or dead target ends the state in any phase, before any phase handler runs.
            if (target == null ||
                !target.Exists() ||
                target.IsDead)
            {
                IsDone = true;
                return;
            }

            switch (phase)
            {
                case PickpocketPhase.Begin:
                    BeginDemand();
                    return;
                case PickpocketPhase.Waiting:
                    AwaitResponse();
                    return;
                case PickpocketPhase.Pursuing:
                    ProcessHandover();
                    return;
                case PickpocketPhase.Fleeing:
                    ProcessForcedGrab();
                    return;
                case PickpocketPhase.Fallback:
                    ProcessFallback();
                    return;
                case PickpocketPhase.Cooperating:
                    ProcessCooperating();
                    return;
            }
        }

        private void BeginDemand()
        {
            string reason;

            // A refused demand is logged with its reason and goes straight to the fallback;
            // demandCount is not incremented in that case.
            if (!global::App.MilitaryPatrols.RacketDemand.TryDemandRacket(config, Ped, target, out reason))
            {
                InteractV.Helpers.DebugUtils.Log(
                    config,
                    string.Format(Localization.StringTable.CachedText12498(), (object)((GTA.PoolObject)Ped).Handle, (object)reason)
                );

                StartFallback();
                return;
            }

            demandCount++;

            responseReceived = false;

            phaseStartTime = GTA.Game.GameTime;

            // Without a registered prompt handler no callback can arrive, so the demand also falls
            // through to the fallback; by then demandCount has already been incremented, but
            // RecordDemand runs only when the prompt actually opens.
            if (global::Support.PedQuery.BeginPickpocketPrompt != null)
            {
                global::Support.PedQuery.BeginPickpocketPrompt(
                    Ped,
                    target,
                    demandCount,
                    HandleOffer,
                    HandleRefusal,
                    HandleSurrender
                );

                global::App.MilitaryPatrols.RacketDemand.RecordDemand(Ped);

                phase = PickpocketPhase.Waiting;

                Status = Localization.StringTable.CachedText12499();

                return;
            }

            StartFallback();
        }

        private void AwaitResponse()
        {
            // Once a callback has answered, this phase does nothing; the callback has either moved
            // the phase on or ended the state.
            if (responseReceived)
            {
                return;
            }

            // After 5000 ms without an answer, the prompt is closed, the ped speaks, a 5000 ms
            // message is shown and a forced grab begins. For example, a demand made at game time
            // 10000 times out on the first tick after 15000.
            if (GTA.Game.GameTime - phaseStartTime > 5000)
            {
                global::Support.PedQuery.EndPickpocketPrompt?.Invoke(Ped);

                global::Support.PedSpeech.PlaySpeech(
                    Ped,
                    Localization.StringTable.CachedText12500(),
                    Localization.StringTable.SpeechParamsText()
                );

                global::Support.NotificationHelper.ShowLocalizedMessage(
                    config,
                    Localization.StringTable.CachedText12501(),
                    Localization.StringTable.CachedText12502(),
                    5000
                );

                StartForcedGrab();
            }
        }

        private void HandleOffer(int offeredAmount)
        {
            // Both checks are needed: responseReceived blocks a second callback, and the phase
            // check blocks a callback that arrives after the timeout has already started a forced
            // grab.
            if (responseReceived || phase != PickpocketPhase.Waiting)
            {
                return;
            }

            responseReceived = true;
            BeginTaking(offeredAmount, false);
        }

        private void HandleRefusal()
        {
            if (responseReceived || phase != PickpocketPhase.Waiting)
            {
                return;
            }

            responseReceived = true;
            StartFallback();
        }

        private void HandleSurrender()
        {
            if (responseReceived || phase != PickpocketPhase.Waiting)
            {
                return;
            }

            responseReceived = true;

            // If an external surrender handler is registered and returns true, this state ends at
            // once; otherwise the ped stays with the target through a WatchState.
            if (global::Support.PedQuery.PickpocketSurrenderHandler != null &&
                global::Support.PedQuery.PickpocketSurrenderHandler.Invoke(Ped))
            {
                IsDone = true;
                return;
            }

            StartCooperating();
        }

        private void StartCooperating()
        {
            phase = PickpocketPhase.Cooperating;
            // The nested state is entered here and then ticked each frame by ProcessCooperating.
            watchState = new WatchState(Ped, target);
            watchState.OnEnter();
            Status = Localization.StringTable.CachedText12503();
        }

        private void ProcessCooperating()
        {
            // StartCooperating sets watchState before it sets the phase, so this check only ends
            // the state if that did not happen.
            if (watchState == null)
            {
                IsDone = true;
                return;
            }

            watchState.Process();

            if (!watchState.IsDone)
            {
                return;
            }

            // The ped speaks once when the watch finishes, and then the whole state ends.
            global::Support.PedSpeech.SpeakBank(Ped, config , Localization.StringTable.CachedText12430());

            IsDone = true;
        }

        /// <summary>
        /// forced selects a forced grab (Fleeing) rather than a handover (Pursuing). Every field of the
        /// animation sequence is reset here, so a new take starts from the intro clip with no money
        /// taken yet.
        /// </summary>
        private void BeginTaking(int takenAmount, bool forced)
        {
            amount = takenAmount;
            phase = forced
                ? PickpocketPhase.Fleeing
                : PickpocketPhase.Pursuing;
            phaseStartTime = GTA.Game.GameTime;
            animStarted = false;
            moneyTaken = false;
            currentClip = Localization.StringTable.CachedText12496();
            animLoadStartTime = -1;
            clipStartTime = 0;

            if (forced)
            {
                // Only a forced grab issues this native on the ped and target before the clips
                // start; ProcessTaking then waits until the ped is within 1.30 units of the
                // target.
                GTA.Native.Function.Call(
                    (GTA.Native.Hash)7640095384362883202L,
                    (GTA.Native.InputArgument)((GTA.PoolObject)Ped).Handle,
                    (GTA.Native.InputArgument)((GTA.PoolObject)target).Handle,
                    (GTA.Native.InputArgument)(-1),
                    (GTA.Native.InputArgument)1f,
                    (GTA.Native.InputArgument)2f,
                    (GTA.Native.InputArgument)(1 << 30),
                    (GTA.Native.InputArgument)0
                );

                Status = Localization.StringTable.CachedText12504();
            }
            else
            {
                Status = Localization.StringTable.CachedText12505();
            }
        }

        private void StartForcedGrab()
        {
            // Random.Next excludes its upper bound, so MaxStolenAmount + 1 makes the roll range
            // from 40 to 180 inclusive.
            BeginTaking(
                random.Next(
                    MinStolenAmount,
                    MaxStolenAmount + 1
                ),
                true
            );
        }

        private void ProcessHandover()
        {
            ProcessTaking(false);
        }

        private void ProcessForcedGrab()
        {
            ProcessTaking(true);
        }

        private void ProcessTaking(bool forced)
        {
            // For a forced grab, nothing else happens until the ped is within 1.30 units of the
            // target. While the first clip has not started, each tick in range clears tasks and
            // repeats the ped-and-target native from OnEnter, here with 500.
            if (forced && !animStarted)
            {
                if (((GTA.Entity)Ped).Position.DistanceTo(((GTA.Entity)target).Position) > 1.30f)
                {
                    return;
                }

                Ped.Task.ClearAll();
                GTA.Native.Function.Call(
                    (GTA.Native.Hash)6544360553900626860L,
                    (GTA.Native.InputArgument)((GTA.PoolObject)Ped).Handle,
                    (GTA.Native.InputArgument)((GTA.PoolObject)target).Handle,
                    (GTA.Native.InputArgument)500
                );
            }

            bool hasTask = GTA.Native.Function.Call<bool>(
                unchecked((GTA.Native.Hash)(-3444786327252301684L)),
                (GTA.Native.InputArgument)Localization.StringTable.GrabAnimDictText()
            );

            // While the dictionary check fails, the dictionary call from OnEnter is reissued on
            // every tick, and the first failure starts a window of AnimLoadTimeoutMs.
            if (!hasTask)
            {
                if (animLoadStartTime < 0)
                {
                    animLoadStartTime = GTA.Game.GameTime;
                }

                GTA.Native.Function.Call(
                    unchecked((GTA.Native.Hash)(-3189321952077349130L)),
                    (GTA.Native.InputArgument)Localization.StringTable.GrabAnimDictText()
                );

                // For example, if the first failure is at 20000, ticks before 21500 only update
                // the status, and the first failing tick at or after 21500 gives up.
                if (GTA.Game.GameTime - animLoadStartTime < AnimLoadTimeoutMs)
                {
                    Status = Localization.StringTable.CachedText12506();
                    return;
                }

                InteractV.Helpers.DebugUtils.Log(
                    config,
                    string.Format(Localization.StringTable.CachedText12507(), (object)((GTA.PoolObject)Ped).Handle, (object)Localization.StringTable.GrabAnimDictText()) +
                    string.Format(Localization.StringTable.CachedText12508(), (object)1500, (object)amount)
                );

                // Giving up still completes the take: the money is charged if it has not been yet,
                // and the state ends without any clip playing.
                animStarted = true;

                if (!moneyTaken)
                {
                    moneyTaken = true;
                    TakeMoney();
                }

                FinishTaking();
                return;
            }

            // A passing check resets the timer, so a later failure starts a fresh window.
            animLoadStartTime = -1;

            // The first passing tick starts the first clip and returns; progress is read only from
            // the next tick on.
            if (!animStarted)
            {
                animStarted = true;
                Ped.Task.ClearAll();
                PlayGrabClip(
                    Localization.StringTable.CachedText12496()
                );
                return;
            }

            // Progress is read for currentClip, and a clip counts as finished once it reaches 0.9,
            // at which point the next clip starts.
            float clipProgress = GTA.Native.Function.Call<float>(
                (GTA.Native.Hash)3777817843249745730L,
                (GTA.Native.InputArgument)((GTA.PoolObject)Ped).Handle,
                (GTA.Native.InputArgument)Localization.StringTable.GrabAnimDictText(),
                (GTA.Native.InputArgument)currentClip
            );

            if (clipProgress < 0.9f)
            {
                // A clip below 0.9 is waited on for up to ClipStallTimeoutMs (3000 ms) from
                // PlayGrabClip; after that the take is cut short, but the money is still charged
                // first.
                if (GTA.Game.GameTime - clipStartTime <= ClipStallTimeoutMs)
                {
                    return;
                }

                InteractV.Helpers.DebugUtils.Log(
                    config,
                    string.Format(Localization.StringTable.CachedText12509(), (object)((GTA.PoolObject)Ped).Handle, (object)currentClip, (object)clipProgress)
                );

                if (!moneyTaken)
                {
                    moneyTaken = true;
                    TakeMoney();
                }

                FinishTaking();
                return;
            }

            // The clips advance from the starting clip to grab to exit, and the money is charged
            // at the moment the grab clip starts.
            if (currentClip == Localization.StringTable.CachedText12496())
            {
                currentClip = Localization.StringTable.GrabClipText();

                PlayGrabClip(Localization.StringTable.GrabClipText());

                if (!moneyTaken)
                {
                    moneyTaken = true;
                    TakeMoney();
                }

                return;
            }

            if (currentClip == Localization.StringTable.GrabClipText())
            {
                currentClip = Localization.StringTable.ExitClipText();

                PlayGrabClip(Localization.StringTable.ExitClipText());

                return;
            }

            // Reached when the exit clip passes 0.9, or when currentClip matches neither earlier
            // step; either way the take ends.
            FinishTaking();
        }

        private void PlayGrabClip(string clip)
        {
            // Restarting the stall timer here gives each clip in the sequence its own 3000 ms
            // window.
            clipStartTime = GTA.Game.GameTime;

            GTA.Native.Function.Call(
                unchecked((GTA.Native.Hash)(-1565002832890405996L)),
                (GTA.Native.InputArgument)((GTA.PoolObject)Ped).Handle,
                (GTA.Native.InputArgument)Localization.StringTable.GrabAnimDictText(),
                (GTA.Native.InputArgument)clip,
                (GTA.Native.InputArgument)8f,
                (GTA.Native.InputArgument)(-8f),
                (GTA.Native.InputArgument)(-1),
                (GTA.Native.InputArgument)0,
                (GTA.Native.InputArgument)0f,
                (GTA.Native.InputArgument)false,
                (GTA.Native.InputArgument)false,
                (GTA.Native.InputArgument)false
            );
        }

        private void FinishTaking()
        {
            // Every completed or abandoned take ends here with one speech line before the state is
            // marked done.
            global::Support.PedSpeech.SpeakBank(Ped, config , Localization.StringTable.CachedText12430());

            IsDone = true;
        }

        private void TakeMoney()
        {
            // Only a player target loses money, and the deduction is capped at the wallet balance.
            // For example, an amount of 180 with 120 in the wallet adds -120.
            if (target.IsPlayer)
            {
                InteractV.Helpers.PlayerWalletUtils.AddMoney(
                    -System.Math.Min(
                        amount ,
                        InteractV.Helpers.PlayerWalletUtils.GetMoney()
                    )
                );

                // The extra notice is shown only for forced grabs (Fleeing), not for handovers.
                if (phase == PickpocketPhase.Fleeing)
                {
                    global::Support.NotificationHelper.ShowLocalizedMessage(
                        config,
                        Localization.StringTable.CachedText12510(),
                        Localization.StringTable.CachedText12511(),
                        5000
                    );
                }
            }

            // The log entry is written for every target, whether or not it is the player.
            InteractV.Helpers.DebugUtils.Log(
                config,
                string.Format(Localization.StringTable.CachedText12512(), (object)((GTA.PoolObject)Ped).Handle, (object)amount, (object)((GTA.PoolObject)target).Handle)
            );
        }

        private void StartFallback()
        {
            phase = PickpocketPhase.Fallback;

            // The nested threat state receives this state's duration, target, action, context and
            // config, along with a step definition that carries only the duration.
            var stepDef = new InteractAI.Models.StepDefinition()
            {
                Duration = Duration
            };

            threatState = new ThreatResponseState(
                Ped ,
                Duration ,
                target ,
                action ,
                stepDef ,
                context ,
                config
            );

            // The nested state is entered here and then ticked by ProcessFallback until it reports
            // done.
            threatState.OnEnter();

            Status = Localization.StringTable.CachedText12513();
        }

        private void ProcessFallback()
        {
            if (threatState == null)
            {
                IsDone = true;
                return;
            }

            threatState.Process();

            if (threatState.IsDone)
            {
                IsDone = true;
            }
        }

        public override void OnExit()
        {
            // The prompt is closed on every exit, including exits where it was never opened or
            // where the timeout had already closed it.
            global::Support.PedQuery.EndPickpocketPrompt?.Invoke(Ped);

            // Only the nested state that belongs to the final phase is exited; nothing moves the
            // phase out of Fallback or Cooperating once either is reached.
            if (phase == PickpocketPhase.Fallback)
            {
                threatState?.OnExit();
            }

            if (phase == PickpocketPhase.Cooperating)
            {
                watchState?.OnExit();
            }

            // This native runs on the grab dictionary on every exit, whatever phase ended the
            // state.
            GTA.Native.Function.Call(
                unchecked((GTA.Native.Hash)(-690633835676816890L)),
                (GTA.Native.InputArgument)Localization.StringTable.GrabAnimDictText()
            );
        }
    }
}
